// Stand-in for the three servers the prompt-eval runner calls and that can't be reached here: the
// OpenAI Responses API (POST /v1/responses), the product website's chat
// (POST /sysafen_dev_edit/ai_chat.php?action=chat) and the MCP server's tool endpoint
// (POST /mcp/tools/call). No language model runs here: intents come from StubIntentRules, and
// specs go through the project's own builder and validation pipeline.
using System.Text.Json;
using System.Text.Json.Nodes;
using NordeNor;

var app = WebApplication.CreateBuilder(args).Build();
var pipeline = new SYSAFEN_StrategySpecValidationPipeline();
var websiteBypassKey = (Environment.GetEnvironmentVariable("SYSAFEN_WEBSITE_TEST_BYPASS_KEY") ?? string.Empty).Trim();
var mcpApiKey = (Environment.GetEnvironmentVariable("SYSAFEN_MCP_API_KEY") ?? string.Empty).Trim();

app.MapPost("/v1/responses", async (HttpRequest request) =>
{
    var authorization = request.Headers.Authorization.ToString();
    // Any non-blank Bearer token is accepted here, unlike the OpenAI API, which rejects an
    // unrecognized key with 401.
    if (!authorization.StartsWith("Bearer ", StringComparison.Ordinal) || authorization[7..].Trim().Length == 0)
        return Results.Unauthorized();

    using var body = await JsonDocument.ParseAsync(request.Body);
    // Only input[0].content[0].text is read, so a plain-string input, which the real Responses API
    // accepts, throws here.
    var prompt = body.RootElement.GetProperty("input")[0].GetProperty("content")[0].GetProperty("text").GetString() ?? string.Empty;
    var intentJson = JsonSerializer.Serialize(StubIntentRules.FromText(StubIntentRules.UserText(prompt)));
    // The reply carries only output with one message; the real Responses API also returns fields
    // such as id, model, status and usage.
    return Results.Json(new { output = new[] { new { type = "message", content = new[] { new { type = "output_text", text = intentJson } } } } });
});

app.MapPost("/sysafen_dev_edit/ai_chat.php", async (HttpRequest request) =>
{
    if (request.Query["action"] != "chat")
        return Results.NotFound();
    if (websiteBypassKey.Length > 0 && request.Headers["X-SYSAFEN-Test-Bypass"] != websiteBypassKey)
        return Results.StatusCode(StatusCodes.Status403Forbidden);

    using var body = await JsonDocument.ParseAsync(request.Body);
    var message = body.RootElement.GetProperty("message").GetString() ?? string.Empty;
    var (specJson, _) = new SYSAFEN_StrategySpecBuilderFromIntent().Build(StubIntentRules.FromText(message));
    var result = pipeline.Execute(specJson);
    var (ok, error) = Verdict(result);

    var calls = new List<object>
    {
        new { name = "apply_strategy_spec", result = new { ok, error, details = new { canonicalizations = result.Canonicalizations, auto_repairs = result.AutoRepairs } } }
    };
    if (body.RootElement.TryGetProperty("include_export_spec", out var export) && export.ValueKind == JsonValueKind.True && result.RepairedSpecJson is not null)
        calls.Add(new { name = "export_strategy_spec", result = new { details = new { spec = JsonNode.Parse(result.RepairedSpecJson) } } });

    return Results.Json(new { function_calls = calls });
});

app.MapPost("/mcp/tools/call", async (HttpRequest request) =>
{
    if (mcpApiKey.Length == 0 || request.Headers["X-SYSAFEN-ApiKey"] != mcpApiKey)
        return Results.Unauthorized();

    using var body = await JsonDocument.ParseAsync(request.Body);
    if (body.RootElement.GetProperty("name").GetString() != "dry_run_apply_strategy_spec")
        return Results.BadRequest(new { error = "Unknown tool." });

    var specJson = body.RootElement.GetProperty("arguments").GetProperty("spec_json").GetString() ?? string.Empty;
    var (ok, error) = Verdict(pipeline.Execute(specJson));
    return Results.Json(new { result_json = new { ok, error } });
});

app.Run();

static (bool Ok, object Error) Verdict(SYSAFEN_SpecPipelineResult result) =>
    (result.ParseOk && result.PreflightOk,
     new { code = result.PreflightErrorCode ?? result.ParseErrorCode, message = result.PreflightErrorMessage ?? result.ParseErrorMessage });
