using System.Net;
using System.Text.Json;

namespace BackupManager.Infrastructure.Notifications;

/// <summary>
/// Ответ Bot API в том виде, какой он есть. Telegram сообщает об ошибке не только кодом,
/// но и внутри ответа (<c>ok=false</c>, <c>error_code</c>, <c>description</c>), поэтому
/// считать успехом одно только 2xx нельзя.
/// </summary>
public sealed record TelegramApiResponse
{
    /// <summary>
    /// Only a literal true in "ok" counts as success; a missing field reads as failure.
    /// </summary>
    public required bool Ok { get; init; }

    /// <summary>
    /// Содержимое <c>result</c>. Разбор конкретного метода делается там, где он вызывается.
    /// </summary>
    public JsonElement Result { get; init; }

    public int? ErrorCode { get; init; }

    public string Description { get; init; } = string.Empty;

    /// <summary>Код HTTP-ответа.</summary>
    public HttpStatusCode StatusCode { get; init; }

    public static TelegramApiResponse FromBody(string body, HttpStatusCode statusCode)
    {
        try
        {
            // The document is disposed on return, so Result is cloned to stay readable after it.
            using var document = JsonDocument.Parse(body);
            var root = document.RootElement;
            return new TelegramApiResponse
            {
                Ok = root.TryGetProperty("ok", out var ok) && ok.GetBoolean(),
                Result = root.TryGetProperty("result", out var result) ? result.Clone() : default,
                ErrorCode = root.TryGetProperty("error_code", out var code) ? code.GetInt32() : null,
                Description = root.TryGetProperty("description", out var description)
                    ? description.GetString() ?? string.Empty
                    : string.Empty,
                StatusCode = statusCode,
            };
        }
        catch (JsonException ex)
        {
            // A body that is not JSON, such as an HTML error page from a proxy, still yields a
            // failed response instead of an exception.
            return new TelegramApiResponse
            {
                Ok = false,
                Description = $"ответ не разобран как JSON: {ex.Message}. Начало ответа: {Shorten(body)}",
                StatusCode = statusCode,
            };
        }
    }

    /// <summary>
    /// Для неудачного ответа: разобранное тело может и не содержать описания, и тогда остаётся
    /// сама причина — код и начало ответа.
    /// </summary>
    public static TelegramApiResponse FromFailure(string body, HttpStatusCode statusCode)
    {
        var parsed = FromBody(body, statusCode);
        // ErrorCode and Result from the parsed body are kept; only Ok and an empty Description are
        // overridden.
        return parsed with
        {
            Ok = false,
            Description = string.IsNullOrWhiteSpace(parsed.Description)
                ? $"HTTP {(int)statusCode}. Ответ: {Shorten(body)}"
                : parsed.Description,
        };
    }

    /// <summary>
    /// Example: a 1000-character body becomes its first 300 characters plus an ellipsis.
    /// </summary>
    private static string Shorten(string text) =>
        text.Length <= 300 ? text : text[..300] + "…";
}
