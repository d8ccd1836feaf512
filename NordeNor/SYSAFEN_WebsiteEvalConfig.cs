/*
 * Immutable settings for the website evaluation. They are built only by Load, which reads the chat
 * URL, schema and test header value from command-line arguments, then the environment, then
 * defaults. The MCP URL, MCP key and timeout come only from the environment or defaults. Load
 * throws when the MCP URL is not absolute or when the MCP key is missing, so a config that exists
 * always has both.
 */
namespace NordeNor;

public sealed class SYSAFEN_WebsiteEvalConfig
{
    public string AiChatUrl { get; }
    public string Schema { get; }
    public string? TestBypassKey { get; }

    public Uri McpToolsCallUrl { get; }
    public string McpApiKey { get; }

    public int WebsiteTimeoutSeconds { get; }

    private SYSAFEN_WebsiteEvalConfig(
        string aiChatUrl,
        string schema,
        string? testBypassKey,
        Uri mcpToolsCallUrl,
        string mcpApiKey,
        int websiteTimeoutSeconds)
    {
        AiChatUrl = aiChatUrl;
        Schema = schema;
        TestBypassKey = testBypassKey;
        McpToolsCallUrl = mcpToolsCallUrl;
        McpApiKey = mcpApiKey;
        WebsiteTimeoutSeconds = websiteTimeoutSeconds;
    }

    /// <summary>
    /// Each value is trimmed before its empty check, so an argument of only whitespace falls
    /// through to the environment and then to the default.
    /// </summary>
    public static SYSAFEN_WebsiteEvalConfig Load(NordeNorArgs args)
    {
        if (args is null) throw new ArgumentNullException(nameof(args));

        // Website URL: CLI > env > default
        var aiChatUrl = (args.WebsiteAiChatUrl ?? string.Empty).Trim();
        if (aiChatUrl.Length == 0)
        {
            aiChatUrl = (Environment.GetEnvironmentVariable("SYSAFEN_WEBSITE_AI_CHAT_URL") ?? string.Empty).Trim();
        }
        if (aiChatUrl.Length == 0)
        {
            aiChatUrl = "http://localhost/sysafen_dev_edit/ai_chat.php?action=chat";
        }

        // Schema
        var schema = (args.WebsiteSchema ?? string.Empty).Trim();
        if (schema.Length == 0)
        {
            schema = (Environment.GetEnvironmentVariable("SYSAFEN_WEBSITE_SCHEMA") ?? string.Empty).Trim();
        }
        if (schema.Length == 0)
        {
            schema = "user_demo";
        }

        // Test bypass
        var bypass = (args.WebsiteTestBypassKey ?? string.Empty).Trim();
        if (bypass.Length == 0)
        {
            bypass = (Environment.GetEnvironmentVariable("SYSAFEN_WEBSITE_TEST_BYPASS_KEY") ?? string.Empty).Trim();
        }
        // An empty value becomes null, which tells the chat client to send no test header at all.
        string? testBypassKey = bypass.Length == 0 ? null : bypass;

        // MCP
        var mcpUrlRaw = (Environment.GetEnvironmentVariable("SYSAFEN_MCP_URL") ?? string.Empty).Trim();
        if (mcpUrlRaw.Length == 0)
        {
            mcpUrlRaw = "http://localhost:5099/mcp/tools/call";
        }

        // Only an absolute URI is accepted; a relative path such as "mcp/tools/call" throws here.
        if (!Uri.TryCreate(mcpUrlRaw, UriKind.Absolute, out var mcpToolsCallUrl))
        {
            throw new ArgumentException($"Invalid SYSAFEN_MCP_URL: '{mcpUrlRaw}'.");
        }

        var mcpApiKey = (Environment.GetEnvironmentVariable("SYSAFEN_MCP_API_KEY") ?? string.Empty).Trim();
        // No default is provided; the variable must be set, or loading fails before any request is
        // made.
        if (mcpApiKey.Length == 0)
        {
            throw new InvalidOperationException("Missing SYSAFEN_MCP_API_KEY environment variable (required for website eval MCP calls).");
        }

        var timeoutSecondsRaw = (Environment.GetEnvironmentVariable("SYSAFEN_WEBSITE_TIMEOUT_SECONDS") ?? string.Empty).Trim();
        var websiteTimeoutSeconds = 300;
        // Values that do not parse or are not positive keep 300: "0" and "abc" give 300, while
        // "60" gives 60.
        if (timeoutSecondsRaw.Length > 0 && int.TryParse(timeoutSecondsRaw, out var parsedTimeout) && parsedTimeout > 0)
        {
            websiteTimeoutSeconds = parsedTimeout;
        }

        return new SYSAFEN_WebsiteEvalConfig(
            aiChatUrl,
            schema,
            testBypassKey,
            mcpToolsCallUrl,
            mcpApiKey,
            websiteTimeoutSeconds);
    }
}
