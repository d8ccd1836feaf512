/*
 * Reads OpenAI connection settings from environment variables into an immutable object. The
 * constructor is private, so LoadFromEnvironment is the only way to build one, and it throws when
 * the API key or model is missing.
 */
namespace NordeNor;

public sealed class SYSAFEN_OpenAiConfig
{
    public string ApiKey { get; }
    public string BaseUrl { get; }
    public string Model { get; }
    public decimal Temperature { get; }

    private SYSAFEN_OpenAiConfig(string apiKey, string baseUrl, string model, decimal temperature)
    {
        ApiKey = apiKey;
        BaseUrl = baseUrl;
        Model = model;
        Temperature = temperature;
    }

    public static SYSAFEN_OpenAiConfig LoadFromEnvironment()
    {
        var apiKey = (Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? string.Empty).Trim();
        if (apiKey.Length == 0)
        {
            throw new InvalidOperationException("Missing OPENAI_API_KEY environment variable.");
        }

        // Trailing slashes are removed so that appending "/responses" yields exactly one slash. A
        // value of only whitespace falls back to the default URL.
        var baseUrl = (Environment.GetEnvironmentVariable("OPENAI_BASE_URL") ?? "https://api.openai.com/v1").Trim().TrimEnd('/');
        if (baseUrl.Length == 0)
        {
            baseUrl = "https://api.openai.com/v1";
        }

        var model = (Environment.GetEnvironmentVariable("OPENAI_MODEL") ?? string.Empty).Trim();
        if (model.Length == 0)
        {
            throw new InvalidOperationException("Missing OPENAI_MODEL environment variable (e.g. a Responses-capable model).");
        }

        // This value is used when OPENAI_TEMPERATURE is unset or blank.
        var temperature = 0.7m;
        var temperatureRaw = (Environment.GetEnvironmentVariable("OPENAI_TEMPERATURE") ?? string.Empty).Trim();
        // Parsing uses the invariant culture, so "0.2" reads the same under any locale; an
        // unparseable value silently keeps 0.7.
        if (temperatureRaw.Length > 0 && decimal.TryParse(temperatureRaw, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed))
        {
            temperature = parsed;
        }

        return new SYSAFEN_OpenAiConfig(apiKey, baseUrl, model, temperature);
    }
}
