/*
 * Posts a single chat prompt as JSON to the configured chat URL and returns the raw response body,
 * throwing when the status is not a success. The config supplies the URL, schema, timeout and an
 * optional test header. CreateHttpClientWithCookies builds a client whose cookie container carries
 * cookies from one request to the next.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NordeNor;

public sealed class SYSAFEN_WebsiteAiChatClient
{
    private readonly HttpClient _httpClient;
    private readonly SYSAFEN_WebsiteEvalConfig _config;

    public SYSAFEN_WebsiteAiChatClient(HttpClient httpClient, SYSAFEN_WebsiteEvalConfig config)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));

        // HttpClient rejects a Timeout change once it has sent a request, so the client passed in
        // must be unused. The timeout then applies to every caller that shares this client.
        _httpClient.Timeout = TimeSpan.FromSeconds(_config.WebsiteTimeoutSeconds);
    }

    public SYSAFEN_WebsiteEvalConfig Config => _config;

    public async Task<string> SendPromptAsync(string prompt)
    {
        if (string.IsNullOrWhiteSpace(prompt))
            throw new ArgumentException("Prompt must not be empty.", nameof(prompt));

        var payload = new Dictionary<string, object?>
        {
            ["message"] = prompt,
            ["strategy_context"] = null,
            ["schema"] = _config.Schema,
            ["include_export_spec"] = true
        };

        var body = JsonSerializer.Serialize(payload);
        using var request = new HttpRequestMessage(HttpMethod.Post, _config.AiChatUrl)
        {
            Content = new StringContent(body, Encoding.UTF8, "application/json")
        };

        if (!string.IsNullOrWhiteSpace(_config.TestBypassKey))
        {
            request.Headers.TryAddWithoutValidation("X-SYSAFEN-Test-Bypass", _config.TestBypassKey);
        }

        using var response = await _httpClient.SendAsync(request);
        // The body is read before the status check so that the error message can include it.
        var responseBody = await response.Content.ReadAsStringAsync();

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException(
                $"Website ai_chat.php returned HTTP {(int)response.StatusCode} {response.StatusCode}. Body: {Truncate(responseBody, 800)}");
        }

        return responseBody;
    }

    /// <summary>
    /// Responses on this client can set cookies, and the container sends them on later requests, so
    /// a session lasts across several prompts.
    /// </summary>
    public static HttpClient CreateHttpClientWithCookies()
    {
        var handler = new HttpClientHandler
        {
            CookieContainer = new CookieContainer(),
            AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate
        };

        return new HttpClient(handler);
    }

    private static string Truncate(string? value, int maxChars)
    {
        if (value is null)
            return string.Empty;

        // A 1000-character body keeps its first 800 characters and gets the "...(truncated)"
        // suffix; a body of 800 or fewer is returned unchanged.
        return value.Length <= maxChars ? value : value[..maxChars] + "...(truncated)";
    }
}
