/*
 * Sends Bot API calls over one cached HttpClient, rebuilt only when the target address or the
 * pinned certificate thumbprint changes. CallAsync picks the relay address or the direct one and
 * gets the client under a semaphore. It then posts to bot{token}/{method} with a per-call timeout
 * linked to the caller's token. Timeouts and network errors become BackupManagerException, and the
 * body, with the token masked, is turned into a TelegramApiResponse. Dispose releases the current
 * client and the semaphore.
 */
using System.Net.Http.Json;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using BackupManager.Core.Errors;
using BackupManager.Core.Model;
using BackupManager.Core.Security;
using Microsoft.Extensions.Logging;

namespace BackupManager.Infrastructure.Notifications;

/// <summary>
/// Транспорт к Telegram Bot API — прямому или через ретранслятор. Единственное место, где существует
/// HTTP-клиент для Telegram.
/// </summary>
public sealed class TelegramTransport : IDisposable
{
    /// <summary>Прямой адрес Telegram — запасной, если ретранслятор пуст.</summary>
    public const string DirectApiBase = "https://api.telegram.org";

    private readonly ILogger<TelegramTransport> _logger;
    private readonly SemaphoreSlim _clientLock = new(1, 1);
    /// <summary>
    /// The current client, the address it was built for and its normalized thumbprint are read and
    /// written only under _clientLock.
    /// </summary>
    private HttpClient? _httpClient;
    private string _clientBaseUrl = string.Empty;
    private string? _clientThumbprint;

    public TelegramTransport(ILogger<TelegramTransport> logger) => _logger = logger;

    /// <summary>
    /// Вызов метода Bot API.
    /// </summary>
    public async Task<TelegramApiResponse> CallAsync(
        string baseUrl,
        string? certificateThumbprint,
        string token,
        string method,
        object? payload,
        TimeSpan timeout,
        CancellationToken cancellationToken)
    {
        // A blank baseUrl means the direct API. A trailing '/' is trimmed, so an address with and
        // without it shares one client and builds the same path.
        var address = string.IsNullOrWhiteSpace(baseUrl) ? DirectApiBase : baseUrl.TrimEnd('/');
        var client = await GetClientAsync(address, certificateThumbprint, cancellationToken);
        // The token sits in the request path, and the error texts below name only the method and
        // the address, never this path.
        using var request = new HttpRequestMessage(HttpMethod.Post, $"{address}/bot{token}/{method}")
        {
            Content = payload is null ? null : JsonContent.Create(payload),
        };
        // A linked source rather than HttpClient.Timeout gives each call its own limit on the
        // shared client; the client's default 100-second timeout still applies on top.
        using var timeoutSource = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        HttpResponseMessage response;
        try
        {
            response = await client.SendAsync(request, timeoutSource.Token);
        }
        catch (TaskCanceledException ex) when (!cancellationToken.IsCancellationRequested)
        {
            // Reached when a timeout fired but the caller did not cancel; caller cancellation
            // propagates unchanged.
            throw new BackupManagerException(ErrorCategory.Timeout,
                "Telegram не ответил в отведённое время.",
                $"Запрос {method} к {address} превысил {timeout.TotalSeconds:0} с.", ex);
        }
        catch (HttpRequestException ex)
        {
            // Вместе с внутренней причиной: верхний слой исключения обычно её не называет.
            throw new BackupManagerException(ErrorCategory.Network,
                "Не удалось связаться с Telegram: проверьте подключение к сети и адрес ретранслятора.",
                $"Запрос {method} к {address} не выполнен: {ex.GetType().Name}: {ex.Message}"
                + (ex.InnerException is null ? string.Empty : " → " + ex.InnerException.Message), ex);
        }
        using (response)
        {
            // SendAsync by default buffers the whole body within the timeout, so this read
            // normally comes from memory and uses only the caller's token.
            var body = await ReadBodySafelyAsync(response, token, cancellationToken);
            // A success status still goes through FromBody, which honours ok=false in the body;
            // FromFailure forces Ok to false.
            return response.IsSuccessStatusCode
                ? TelegramApiResponse.FromBody(body, response.StatusCode)
                : TelegramApiResponse.FromFailure(body, response.StatusCode);
        }
    }

    /// <summary>
    /// Клиент переиспользуется и пересоздаётся лишь при смене адреса или закреплённого сертификата.
    /// </summary>
    private async Task<HttpClient> GetClientAsync(string baseUrl, string? thumbprint, CancellationToken cancellationToken)
    {
        // The lock covers only choosing or building the client and is released before the request
        // is sent.
        await _clientLock.WaitAsync(cancellationToken);
        try
        {
            // The cache key is the normalized value; a null result means no pinning at all.
            var normalized = CertificateThumbprint.Normalize(thumbprint);
            if (_httpClient is not null
                && string.Equals(_clientBaseUrl, baseUrl, StringComparison.Ordinal)
                && string.Equals(_clientThumbprint, normalized, StringComparison.Ordinal))
                return _httpClient;

            // The previous client is disposed before a replacement is built for the new address or
            // thumbprint.
            _httpClient?.Dispose();
            // A ten-minute lifetime makes pooled connections reopen periodically, so a changed DNS
            // entry for the address is picked up.
            var handler = new SocketsHttpHandler { PooledConnectionLifetime = TimeSpan.FromMinutes(10) };
            if (normalized is not null)
            {
                // Без закреплённого отпечатка действует обычная проверка доверия; с ним сертификат,
                // не прошедший её, принимается лишь при совпадении отпечатка.
                handler.SslOptions.RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                    AcceptCertificate(certificate, errors, normalized, baseUrl);
            }
            _httpClient = new HttpClient(handler);
            _clientBaseUrl = baseUrl;
            _clientThumbprint = normalized;
            return _httpClient;
        }
        finally
        {
            _clientLock.Release();
        }
    }

    private bool AcceptCertificate(X509Certificate? certificate, SslPolicyErrors errors, string expectedThumbprint, string baseUrl)
    {
        // Any policy error, such as a name mismatch or an untrusted chain, falls through to the
        // thumbprint comparison.
        if (errors == SslPolicyErrors.None)
            return true;

        if (certificate is null)
        {
            _logger.LogError("Ретранслятор {BaseUrl} не предъявил сертификат", baseUrl);
            return false;
        }

        var actual = CertificateThumbprint.Compute(certificate);
        if (CertificateThumbprint.Matches(expectedThumbprint, actual))
            return true;

        _logger.LogError(
            "Сертификат ретранслятора {BaseUrl} не совпал с разрешённым: ожидался {Expected}, получен {Actual} ({Errors})",
            baseUrl,
            CertificateThumbprint.ForDisplay(expectedThumbprint),
            CertificateThumbprint.ForDisplay(actual),
            errors);
        // Rejecting aborts the TLS handshake, which reaches CallAsync as HttpRequestException and
        // is reported as a Network error with its inner message.
        return false;
    }

    private static async Task<string> ReadBodySafelyAsync(
        HttpResponseMessage response, string token, CancellationToken cancellationToken)
    {
        try
        {
            // Every occurrence of the token in the body is replaced, and caller cancellation is
            // not caught here.
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            // Токен не должен попасть в лог.
            return body.Replace(token, "***", StringComparison.Ordinal);
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException)
        {
            // Соединение, оборванное на полпути: пустое тело, чтобы ответ разобрался как неудачный по статусу.
            return string.Empty;
        }
    }

    /// <summary>
    /// After this, a further CallAsync fails with ObjectDisposedException from the semaphore.
    /// </summary>
    public void Dispose()
    {
        _httpClient?.Dispose();
        _clientLock.Dispose();
    }
}
