/*
 * Sends one prompt to the OpenAI Responses endpoint and returns the raw request and response JSON,
 * the extracted output text, and start and end times. The request asks for strict JSON-schema
 * output against a caller-supplied schema, so the reply is expected as JSON inside an output_text
 * part. Transport failures are retried with growing delays. An HTTP error status is not retried;
 * it is thrown together with the response body. TryExtractOutputJsonText is static and needs no
 * client instance.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace NordeNor;

/// <summary>
/// StartedUtc and EndedUtc span all attempts, including retry delays.
/// </summary>
public sealed record SYSAFEN_OpenAiIntentCallResult(
    string RequestJson,
    string ResponseJson,
    string OutputText,
    DateTimeOffset StartedUtc,
    DateTimeOffset EndedUtc);

public sealed class SYSAFEN_OpenAiResponsesClient
{
    private readonly HttpClient _httpClient;
    private readonly SYSAFEN_OpenAiConfig _config;

    public SYSAFEN_OpenAiResponsesClient(HttpClient httpClient, SYSAFEN_OpenAiConfig config)
    {
        _httpClient = httpClient ?? throw new ArgumentNullException(nameof(httpClient));
        _config = config ?? throw new ArgumentNullException(nameof(config));
    }

    public async Task<SYSAFEN_OpenAiIntentCallResult> CreateIntentAsync(string prompt, JsonElement intentJsonSchema)
    {
        if (string.IsNullOrWhiteSpace(prompt))
        {
            throw new ArgumentException("prompt is required.", nameof(prompt));
        }

        // The prompt travels as a single user message, and text.format requests strict structured
        // output validated against the given schema.
        var request = new
        {
            model = _config.Model,
            temperature = _config.Temperature,
            input = new object[]
            {
                new
                {
                    role = "user",
                    content = new object[]
                    {
                        new { type = "input_text", text = prompt }
                    }
                }
            },
            text = new
            {
                format = new
                {
                    type = "json_schema",
                    name = "BBT_StrategyIntentV1",
                    schema = intentJsonSchema,
                    strict = true
                }
            }
        };

        // Serialized once so every retry sends identical text, and the same string is returned in
        // the result.
        var requestJson = JsonSerializer.Serialize(request, new JsonSerializerOptions { WriteIndented = false });

        var started = DateTimeOffset.UtcNow;
        Exception lastException = null;
        HttpResponseMessage response = null;
        string responseJson = "";

        // Makes up to three attempts, and only HttpRequestException is retried. Each failure waits
        // 2^(attempt-1) seconds, so attempts 1, 2 and 3 wait 1000, 2000 and 4000 ms, 7 seconds in
        // all. Other exception types leave the method at once.
        for (var attempt = 1; attempt <= 3; attempt++)
        {
            // A new message is built for each attempt because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var httpRequest = new HttpRequestMessage(HttpMethod.Post, _config.BaseUrl + "/responses");
            httpRequest.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _config.ApiKey);
            httpRequest.Content = new StringContent(requestJson, Encoding.UTF8, "application/json");

            try
            {
                response = await _httpClient.SendAsync(httpRequest);
                responseJson = await response.Content.ReadAsStringAsync();
                lastException = null;
                break;
            }
            catch (HttpRequestException ex)
            {
                lastException = ex;
                var delayMs = (int)Math.Pow(2, attempt - 1) * 1000;
                await Task.Delay(delayMs);
            }
        }

        var ended = DateTimeOffset.UtcNow;

        if (lastException != null)
        {
            throw new InvalidOperationException("OpenAI request failed after retries.", lastException);
        }

        if (response == null)
        {
            throw new InvalidOperationException("OpenAI request failed (no response).");
        }

        if (!response.IsSuccessStatusCode)
        {
            throw new InvalidOperationException($"OpenAI Responses API error: HTTP {(int)response.StatusCode} {response.ReasonPhrase}. Body: {responseJson}");
        }

        // The extraction result and error are dropped here. When extraction fails, OutputText
        // holds no usable JSON text.
        TryExtractOutputJsonText(responseJson, out var outputText, out var error);
        return new SYSAFEN_OpenAiIntentCallResult(requestJson, responseJson, outputText, started, ended);
    }

    /// <summary>
    /// Returns the first non-blank output_text part in document order. For example, with output
    /// [{"type":"reasoning"}, {"content":[{"type":"output_text","text":"{}"}]}], the first item has
    /// no content array and is skipped, and "{}" is returned. Malformed JSON is reported through
    /// error rather than thrown.
    /// </summary>
    public static bool TryExtractOutputJsonText(string responsesApiJson, out string outputJsonText, out string error)
    {
        outputJsonText = string.Empty;
        error = null;
        if (string.IsNullOrWhiteSpace(responsesApiJson))
        {
            error = "responsesApiJson is empty.";
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(responsesApiJson);
            var root = document.RootElement;

            if (!root.TryGetProperty("output", out var output) || output.ValueKind != JsonValueKind.Array)
            {
                error = "Missing 'output' array in Responses API payload.";
                return false;
            }

            foreach (var item in output.EnumerateArray())
            {
                if (!item.TryGetProperty("content", out var content) || content.ValueKind != JsonValueKind.Array)
                {
                    continue;
                }

                foreach (var part in content.EnumerateArray())
                {
                    var partType = part.TryGetProperty("type", out var typeEl) && typeEl.ValueKind == JsonValueKind.String
                        ? typeEl.GetString()
                        : null;

                    if (!string.Equals(partType, "output_text", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    if (part.TryGetProperty("text", out var textEl) && textEl.ValueKind == JsonValueKind.String)
                    {
                        outputJsonText = textEl.GetString() ?? string.Empty;
                        // Blank parts are skipped so a later part can still supply the text. If
                        // none does, the method returns false and the out value may keep this
                        // blank text.
                        if (outputJsonText.Trim().Length == 0)
                        {
                            continue;
                        }
                        return true;
                    }
                }
            }

            error = "No output_text.text found in Responses API payload.";
            return false;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
