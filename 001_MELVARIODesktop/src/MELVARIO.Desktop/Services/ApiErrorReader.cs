using System.Net.Http.Json;
using System.Text.Json;

namespace MELVARIO.Desktop.Services;

/// <summary>
/// Reads the MELVARIO API's error body, <c>{"error": code, "message": text}</c>.
/// </summary>
public static class ApiErrorReader
{
    /// <summary>
    /// The body's <c>message</c>, or <paramref name="fallback"/> when the body carries none.
    /// </summary>
    public static async Task<string> MessageAsync(HttpResponseMessage response, string fallback)
    {
        try
        {
            var body = await response.Content.ReadFromJsonAsync<JsonElement>();
            return body.ValueKind == JsonValueKind.Object
                && body.TryGetProperty("message", out var message)
                && message.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(message.GetString())
                ? message.GetString()!
                : fallback;
        }
        catch (Exception)
        {
            // Not JSON, or not ours.
            return fallback;
        }
    }
}
