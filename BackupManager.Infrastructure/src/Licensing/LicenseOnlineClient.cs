/*
 * Sends the license service's three requests (trial key, paid key and center check-in) as JSON
 * POSTs through one shared helper. Each public method only builds an anonymous body and a readable
 * label. PostAsync posts the body, reads the whole response as text, and then does one of two
 * things. On a non-success status it throws, explaining the status with ServiceMessage and
 * Describe. Otherwise it deserializes the text into the answer type. Network, status and parse
 * failures all become LicenseOnlineException, and caller cancellation is not wrapped. The
 * HttpClient is disposed only when this instance created it.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using BackupManager.Core;
using BackupManager.Core.Licensing;

namespace BackupManager.Infrastructure.Licensing;

/// <summary>
/// Клиент сервиса лицензий — тонкая обёртка над его HTTP API: пробный ключ, оплаченный ключ
/// и отметка центра.
/// </summary>
public sealed class LicenseOnlineClient : ILicenseOnlineService, IDisposable
{
    private readonly HttpClient _http;
    /// <summary>
    /// True only for the client made by the parameterless constructor; Dispose checks it before
    /// releasing the HttpClient.
    /// </summary>
    private readonly bool _ownsClient;

    /// <summary>У приложения — свой короткий таймаут и свой клиент.</summary>
    public LicenseOnlineClient() : this(new HttpClient
    {
        Timeout = TimeSpan.FromSeconds(20),
        // Ответ сайта — небольшой JSON; потолок буфера защищает от чужой страницы вместо ответа.
        MaxResponseContentBufferSize = 64 * 1024,
    }, new Uri("https://licenses.example/"), ownsClient: true)
    {
    }

    /// <summary>
    /// Sets BaseAddress on the given client, so the client must not have sent a request yet,
    /// because HttpClient rejects later changes. The relative paths in PostAsync resolve against
    /// this address.
    /// </summary>
    public LicenseOnlineClient(HttpClient http, Uri baseAddress, bool ownsClient = false)
    {
        _http = http;
        _http.BaseAddress = baseAddress;
        _ownsClient = ownsClient;
    }

    /// <summary>Имена полей в стиле Web, пустые поля опускаются.</summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <inheritdoc />
    public Task<OnlineKeyAnswer> RequestTrialAsync(SiteProduct product, string code,
        string appVersion, CancellationToken cancellationToken) =>
        PostAsync<OnlineKeyAnswer>("api/v1/trial",
            new { product = DralaRexSite.ProductKey(product), code, appVersion },
            $"пробный ключ ({DralaRexSite.ProductKey(product)}, код {code})", cancellationToken);

    /// <inheritdoc />
    public Task<OnlineKeyAnswer> FindPaidKeyAsync(SiteProduct product, string code,
        string appVersion, CancellationToken cancellationToken) =>
        PostAsync<OnlineKeyAnswer>("api/v1/keys",
            new { product = DralaRexSite.ProductKey(product), code, appVersion },
            $"оплаченный ключ ({DralaRexSite.ProductKey(product)}, код {code})", cancellationToken);

    /// <inheritdoc />
    public Task<HubCheckinAnswer> CheckinAsync(string centerCode,
        string licenseNumber, string token, string appVersion, CancellationToken cancellationToken) =>
        PostAsync<HubCheckinAnswer>("api/v1/hub/checkin",
            new { centerCode, licenseNumber, token, appVersion },
            $"отметка центра (код {centerCode}, лицензия {licenseNumber})", cancellationToken);

    /// <summary>
    /// POST на сайт с одинаковой обработкой отказов: «сеть недоступна», «сервис отказал»
    /// и «ответ, который не разобран как JSON».
    /// </summary>
    private async Task<T> PostAsync<T>(string path, object body, string what, CancellationToken cancellationToken) where T : class
    {
        // Used only in messages; the request uses the relative path, resolved the same way, so a
        // base address needs a trailing '/' or its last segment is replaced.
        var address = new Uri(_http.BaseAddress!, path);

        HttpResponseMessage response;
        try
        {
            // The filter applies the cancellation check to both exception types, so when the
            // caller's token is cancelled either exception propagates unwrapped.
            response = await _http.PostAsJsonAsync(path, body, Json, cancellationToken);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                   && !cancellationToken.IsCancellationRequested)
        {
            // Собственный таймаут клиента приходит как TaskCanceledException, а не HttpRequestException.
            throw new LicenseOnlineException(
                $"Сервис лицензий {address} не ответил на запрос «{what}»: {ex.GetType().Name}: {ex.Message}", innerException: ex);
        }

        using (response)
        {
            // The body is read before the status check so that a refusal can quote the service's
            // own message.
            var text = await response.Content.ReadAsStringAsync(cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                // The status goes into the exception so callers can tell refusals such as 400 or
                // 429 apart from network failures, which pass no status here.
                throw new LicenseOnlineException(
                    $"Сервис лицензий {address} отказал на запрос «{what}»: HTTP {(int)response.StatusCode} {Describe(response.StatusCode)} — {ServiceMessage(text)}",
                    (int)response.StatusCode);
            }

            try
            {
                // A body that is the literal null deserializes to null and is reported as an empty
                // answer instead of being returned.
                var result = JsonSerializer.Deserialize<T>(text, Json);
                return result ?? throw new LicenseOnlineException(
                    $"Сервис лицензий {address} вернул пустой ответ на «{what}».", (int)response.StatusCode);
            }
            catch (JsonException ex)
            {
                // The status is kept even here, for example 200 with an HTML page instead of JSON,
                // and the first 300 characters are quoted.
                throw new LicenseOnlineException(
                    $"Сервис лицензий {address} вернул ответ, который не разобран, на «{what}»: {ex.Message}. " +
                    $"Начало ответа: {Shorten(text)}",
                    (int)response.StatusCode, ex);
            }
        }
    }

    /// <summary>
    /// Читаемая причина из тела ответа: поле <c>message</c>, если оно есть.
    /// Начало ответа выдаётся, когда разобрать не вышло.
    /// </summary>
    private static string ServiceMessage(string text)
    {
        try
        {
            // Only a top-level object with a string message field yields that text; arrays, a
            // non-string message, empty or unparsable text fall back to Shorten.
            using var json = JsonDocument.Parse(text);
            var root = json.RootElement;
            if (root.ValueKind == JsonValueKind.Object)
            {
                if (root.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String)
                    return message.GetString() ?? Shorten(text);
            }
        }
        catch (JsonException)
        {
            // Разобрать как JSON не вышло — ниже отдаётся начало ответа.
        }
        return Shorten(text);
    }

    /// <summary>Человеческое пояснение статуса.</summary>
    private static string Describe(HttpStatusCode code) => code switch
    {
        HttpStatusCode.BadRequest => "(запрос отклонён)",
        HttpStatusCode.TooManyRequests => "(слишком часто, позже)",
        var _ when (int)code >= 500 => "(сбой сервиса)",
        _ => string.Empty,
    };

    /// <summary>
    /// Caps quoted text at 300 characters plus '…', so a 400-character body shows its first 300;
    /// blank or whitespace-only text becomes a placeholder.
    /// </summary>
    private static string Shorten(string text) =>
        string.IsNullOrWhiteSpace(text) ? "(пусто)" : text.Length <= 300 ? text : text[..300] + "…";

    /// <summary>
    /// Injected clients are left to their owner.
    /// </summary>
    public void Dispose()
    {
        if (_ownsClient)
            _http.Dispose();
    }
}
