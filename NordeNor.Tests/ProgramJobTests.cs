/*
 * Runs BBT_Program.Main end to end for each job kind. Each test gets a temporary suite folder of
 * test-case JSON files, sets the endpoint environment variables, often to a FakeHttpServer, and
 * captures console output. It then reads summary.json, report.md and events.jsonl from the single
 * run folder. The tests cover help and argument errors, listing and selecting tests, and the
 * intent pipeline with DSL repair and a default gate. They also cover the website pipeline, whose
 * verdict comes from an MCP dry run. Dispose clears the variables and deletes the temp root, so
 * tests don't leak state into one another.
 */
using System.Globalization;
using System.Text.Json;
using NordeNor;

namespace NordeNor.Tests;

/// <summary>
/// Tests in this collection never run in parallel with each other, because they change Console and
/// environment variables for the whole process.
/// </summary>
[CollectionDefinition("Process environment", DisableParallelization = true)]
public class ProcessEnvironmentCollection
{
}

/// <summary>
/// The program's jobs through BBT_Program.Main, on a temp suite and out folder. Console and
/// environment variables are process-wide, so these tests run alone.
/// </summary>
[Collection("Process environment")]
public class ProgramJobTests : IDisposable
{
    /// <summary>
    /// Passes preflight: close &gt; EMA 21 is a Bool comparison of two numeric nodes.
    /// </summary>
    private const string ValidDsl = """{"dslSpec":{"engineVersion":"1","outputType":"Bool","expression":{"kind":"binary","op":"gt","left":{"kind":"source","data_source":"SPY_MINUTE","field":"close"},"right":{"kind":"ema","expr":{"kind":"source","data_source":"SPY_MINUTE","field":"close"},"period":21}}}}""";
    /// <summary>
    /// Fails preflight because "crossover" is not a known kind. The intent test uses it to force a
    /// repair round.
    /// </summary>
    private const string UnknownKindDsl = """{"dslSpec":{"engineVersion":"1","outputType":"Bool","expression":{"kind":"crossover"}}}""";

    /// <summary>
    /// Every variable a test may set. Dispose resets each to null.
    /// </summary>
    private static readonly string[] EnvironmentNames =
        { "OPENAI_API_KEY", "OPENAI_MODEL", "OPENAI_BASE_URL", "OPENAI_TEMPERATURE", "SYSAFEN_MCP_URL", "SYSAFEN_MCP_API_KEY" };

    /// <summary>
    /// A fresh folder per test instance. The suite and all out folders sit inside it, so a single
    /// recursive delete removes everything.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("nordenor_").FullName;

    private string Suite => Path.Combine(_root, "suite");

    public ProgramJobTests()
    {
        Directory.CreateDirectory(Suite);
    }

    public void Dispose()
    {
        foreach (var name in EnvironmentNames)
            Environment.SetEnvironmentVariable(name, null);
        Directory.Delete(_root, recursive: true);
    }

    /// <summary>
    /// The file name swaps spaces for underscores, and name and prompt are JSON-serialized so
    /// quotes and spaces stay valid JSON. checksJson goes in raw.
    /// </summary>
    private void WriteTest(string name, string prompt, string checksJson = "{}") =>
        File.WriteAllText(Path.Combine(Suite, name.Replace(' ', '_') + ".json"),
            $$"""{"test_name":{{JsonSerializer.Serialize(name)}},"prompt":{{JsonSerializer.Serialize(prompt)}},"checks":{{checksJson}}}""");

    /// <summary>
    /// Console is redirected only for the duration of Main. The finally block restores it even when
    /// Main throws, as the argument-error cases expect.
    /// </summary>
    private static async Task<(int Exit, string Out, string Err)> Run(params string[] args)
    {
        var (stdout, stderr) = (new StringWriter(), new StringWriter());
        var (oldOut, oldErr) = (Console.Out, Console.Error);
        Console.SetOut(stdout);
        Console.SetError(stderr);
        try
        {
            return (await BBT_Program.Main(args), stdout.ToString(), stderr.ToString());
        }
        finally
        {
            Console.SetOut(oldOut);
            Console.SetError(oldErr);
        }
    }

    /// <summary>
    /// Every run here must create exactly one run folder under its out directory.
    /// </summary>
    private static string RunFolder(string outDirectory) => Assert.Single(Directory.GetDirectories(outDirectory));

    private static JsonElement Summary(string runFolder) =>
        JsonDocument.Parse(File.ReadAllText(Path.Combine(runFolder, "summary.json"))).RootElement;

    /// <summary>
    /// Builds a response body whose output[0].content[0].text holds the intent JSON. A null dsl
    /// makes dsl_indicators null. Otherwise one indicator carries the DSL as an escaped string in
    /// dsl_json.
    /// </summary>
    private static string IntentReply(string? dsl) => JsonSerializer.Serialize(new
    {
        output = new[]
        {
            new
            {
                type = "message",
                content = new[]
                {
                    new
                    {
                        // The symbol is lower-case "spy", while the check must_match_symbol uses
                        // "SPY".
                        type = "output_text",
                        text = $$"""{"strategy_name":"EMA cross","symbol":"spy","backtest_start_date":"2024-01-02","backtest_end_date":"2024-06-28","schedule":{"from_date":null,"to_date":null,"weekday_bitmask":null,"schedule":null,"fire_type":null,"times_of_day":["10:30"]},"dsl_indicators":{{(dsl is null ? "null" : "[{\"key\":\"close_above_ema\",\"name\":\"Close above EMA 21\",\"expect\":null,\"dsl_json\":" + JsonSerializer.Serialize(dsl) + "}]")}},"assumptions":[],"unknowns":[]}"""
                    }
                }
            }
        }
    });

    /// <summary>
    /// For both --help and an unknown flag, the expected exit code is 0 with usage on stdout. A
    /// flag with no value, or an unrecognized --validation-mode value, throws instead of returning.
    /// </summary>
    [Fact]
    public async Task HelpIsShownForHelpAndUnknownFlagsAndMissingValuesAreErrors()
    {
        var help = await Run("--help");
        var unknown = await Run("--bogus");

        Assert.Equal(0, help.Exit);
        Assert.Contains("Usage:", help.Out);
        Assert.Equal(0, unknown.Exit);
        Assert.Contains("Unknown argument: --bogus", unknown.Err);
        Assert.Contains("Usage:", unknown.Out);
        await Assert.ThrowsAsync<ArgumentException>(() => Run("--suite"));
        await Assert.ThrowsAsync<ArgumentException>(() => Run("--validation-mode", "later"));
    }

    [Fact]
    public async Task ListPrintsTestNamesSortedWithoutARunFolder()
    {
        WriteTest("zeta test", "Prompt Z");
        WriteTest("Alpha test", "Prompt A");
        // The whitespace-only prompt is expected to be left out of the listing.
        WriteTest("no prompt", " ");
        var outDirectory = Path.Combine(_root, "runs");

        var (exit, output, _) = await Run("--list", "--suite", Suite, "--out", outDirectory);

        Assert.Equal(0, exit);
        // Names come out sorted, one per line. Only the two tests with prompts appear.
        Assert.Equal(new[] { "Alpha test", "zeta test" }, output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
        // Listing must not create the out directory.
        Assert.False(Directory.Exists(outDirectory));
    }

    [Fact]
    public async Task TestNameWithoutMatchSelectsNothing()
    {
        WriteTest("Alpha test", "Prompt A");

        var (exit, _, error) = await Run("--suite", Suite, "--out", Path.Combine(_root, "runs"), "--test", "beta test");

        // An unmatched --test filter means exit code 1 and a message on stderr.
        Assert.Equal(1, exit);
        Assert.Contains("No tests selected.", error);
    }

    [Fact]
    public async Task IntentRunRepairsFailedDslPreflightAndWritesTheRunFolder()
    {
        var requests = new List<string>();
        using var server = new FakeHttpServer((request, body) =>
        {
            requests.Add(body);
            // Only /v1/responses with the expected bearer key gets a real reply. This checks that
            // OPENAI_BASE_URL with a trailing "v1/" and OPENAI_API_KEY are used as sent.
            if (request.Url!.AbsolutePath != "/v1/responses" || request.Headers["Authorization"] != "Bearer test-key")
                return (404, "{}");
            // The first call gets the invalid DSL and any later call the valid one, so exactly one
            // repair round is needed.
            return (200, IntentReply(requests.Count == 1 ? UnknownKindDsl : ValidDsl));
        });
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("OPENAI_MODEL", "test-model");
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", server.BaseUrl + "v1/");
        Environment.SetEnvironmentVariable("OPENAI_TEMPERATURE", "0.2");
        WriteTest("EMA cross", "Buy SPY when close is above EMA 21 at 10:30.", """{"must_match_symbol":"SPY","min_indicators":1,"min_triggers":1}""");
        WriteTest("Other test", "Not selected.");
        var outDirectory = Path.Combine(_root, "runs");
        // de-DE writes decimals with a comma. The "0.2" asserted in report.md shows the
        // temperature is written independent of the current culture.
        CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");

        // The filter "ema CROSS" must select "EMA cross" regardless of case, leaving "Other test"
        // unrun.
        var (exit, output, _) = await Run("--suite", Suite, "--out", outDirectory, "--test", "ema CROSS");

        Assert.Equal(0, exit);
        Assert.Equal(2, requests.Count);
        // The repair request must carry the rejected DSL, whose unknown kind is "crossover".
        Assert.Contains("crossover", requests[1]);
        var runFolder = RunFolder(outDirectory);
        var summary = Summary(runFolder);
        var runId = summary.GetProperty("runId").GetString()!;
        Assert.Contains("RunId: " + runId, output);
        Assert.Equal(1, summary.GetProperty("totalTests").GetInt32());
        var result = Assert.Single(summary.GetProperty("results").EnumerateArray());
        // Attempts count from 0, as spec_attempt_0.json in the next test shows, so 1 is the
        // repaired reply.
        Assert.Equal(1, result.GetProperty("attempt").GetInt32());
        Assert.True(result.GetProperty("pass").GetBoolean());
        var report = File.ReadAllText(Path.Combine(runFolder, "report.md"));
        Assert.Contains($"- **run_id**: `{runId}`", report);
        Assert.Contains("- **model**: `test-model`", report);
        Assert.Contains("- **temperature**: `0.2`", report);
        Assert.Contains("- **total**: 1", report);
        Assert.Contains("- **passed**: 1", report);
        // The failed-checks and error-code cells stay empty for a passing test.
        Assert.Contains("| EMA cross | yes | 1 |  | yes |  |", report);
        // The first attempt's preflight failure is logged as an event even though the test passed.
        Assert.Contains("dsl_preflight_failed", File.ReadAllText(Path.Combine(runFolder, "events.jsonl")));
        Assert.True(File.Exists(Path.Combine(runFolder, "run_meta.json")));
        Assert.True(File.Exists(Path.Combine(runFolder, "ema_cross", "repaired_spec.json")));
    }

    [Fact]
    public async Task IntentRunBuildsTheDefaultGateWhenDslIndicatorsIsNull()
    {
        // Every call returns an intent with dsl_indicators null. The base URL has no trailing
        // slash.
        using var server = new FakeHttpServer((_, _) => (200, IntentReply(null)));
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("OPENAI_MODEL", "test-model");
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", server.BaseUrl + "v1");
        WriteTest("EMA cross", "Buy SPY at 10:30.");

        var (exit, _, _) = await Run("--suite", Suite, "--out", Path.Combine(_root, "runs"));

        Assert.Equal(0, exit);
        // With no DSL indicators given, the built spec must contain the default gate indicator
        // keyed gate_all.
        Assert.Contains("\"key\":\"gate_all\"", File.ReadAllText(Path.Combine(RunFolder(Path.Combine(_root, "runs")), "ema_cross", "spec_attempt_0.json")));
    }

    [Fact]
    public async Task IntentRunRefusesPersistRoundtripBeforeAnyCall()
    {
        // Would answer 500, but the test expects it never to be called.
        using var server = new FakeHttpServer((_, _) => (500, "{}"));
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
        Environment.SetEnvironmentVariable("OPENAI_MODEL", "test-model");
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", server.BaseUrl + "v1");
        WriteTest("EMA cross", "Buy SPY.");

        var (exit, _, error) = await Run("--suite", Suite, "--out", Path.Combine(_root, "runs"), "--validation-mode", "persist");

        Assert.Equal(1, exit);
        Assert.Contains("'persist_roundtrip' is not supported for pipeline 'intent'", error);
        // The mode check must happen before any HTTP call.
        Assert.Equal(0, server.RequestCount);
    }

    [Fact]
    public async Task WebsiteRunTakesTheVerdictFromTheMcpDryRunAndPersistRoundtripNeedsAnExportedSpec()
    {
        // The spec the chat reply exports. The validate run must pass exactly this string to the
        // MCP dry run.
        const string ExportedSpec = """{"version":"1","strategy":{"key":"s","symbol":"SPY"},"indicators":[{"key":"gate_all"}],"triggers":[{"key":"t"}]}""";
        var dryRunSpecs = new List<string>();
        using var server = new FakeHttpServer((request, body) =>
        {
            if (request.Url!.AbsolutePath == "/mcp/tools/call")
            {
                // Requests without the MCP key header are refused, which checks that
                // SYSAFEN_MCP_API_KEY is sent as X-SYSAFEN-ApiKey.
                if (request.Headers["X-SYSAFEN-ApiKey"] != "mcp-key")
                    return (401, "{}");
                // Keeps the spec_json argument of each dry-run call, so the test can count the
                // calls and compare the spec.
                dryRunSpecs.Add(JsonDocument.Parse(body).RootElement.GetProperty("arguments").GetProperty("spec_json").GetString()!);
                return (200, """{"result_json":{"ok":true}}""");
            }

            // The chat reply reports its own apply failure with one canonicalization. The export
            // call is left out when the prompt asks for "without export".
            var apply = """{"name":"apply_strategy_spec","result":{"ok":false,"error":{"code":"CHAT_SIDE_ERROR","message":"m"},"details":{"canonicalizations":["c"],"auto_repairs":[]}}}""";
            var export = """,{"name":"export_strategy_spec","result":{"details":{"spec":""" + ExportedSpec + "}}}";
            return (200, """{"function_calls":[""" + apply + (body.Contains("without export") ? "" : export) + "]}");
        });
        Environment.SetEnvironmentVariable("SYSAFEN_MCP_URL", server.BaseUrl + "mcp/tools/call");
        Environment.SetEnvironmentVariable("SYSAFEN_MCP_API_KEY", "mcp-key");
        // One canonicalization in the reply stays within max_canonicalizations 1.
        WriteTest("exported", "Buy SPY at 10:30.", """{"must_match_symbol":"SPY","max_canonicalizations":1}""");
        WriteTest("no export", "Buy SPY at 10:30, without export.");
        var website = new[] { "--suite", Suite, "--pipeline", "website", "--website-url", server.BaseUrl + "sysafen_dev_edit/ai_chat.php?action=chat" };

        var validate = await Run(website.Concat(new[] { "--out", Path.Combine(_root, "validate"), "--test", "exported" }).ToArray());
        var persist = await Run(website.Concat(new[] { "--out", Path.Combine(_root, "persist"), "--test", "no export", "--validation-mode", "persist_roundtrip" }).ToArray());

        Assert.Equal(0, validate.Exit);
        // Only one dry run happened in total, so the persist run without an exported spec made no
        // MCP call.
        Assert.Equal(ExportedSpec, Assert.Single(dryRunSpecs));
        var passed = Summary(RunFolder(Path.Combine(_root, "validate"))).GetProperty("results")[0];
        // The chat's own CHAT_SIDE_ERROR is not the verdict. The MCP dry run's ok:true decides, so
        // preflight is ok and no error code is set.
        Assert.True(passed.GetProperty("preflightOk").GetBoolean());
        Assert.Equal(JsonValueKind.Null, passed.GetProperty("preflightErrorCode").ValueKind);

        // persist_roundtrip with no exported spec fails the run with exit code 1, and
        // must_preflight_ok is the only failed check.
        Assert.Equal(1, persist.Exit);
        var runFolder = RunFolder(Path.Combine(_root, "persist"));
        var failed = Summary(runFolder).GetProperty("results")[0];
        Assert.Equal("PERSIST_ROUNDTRIP_NO_EXPORTED_SPEC", failed.GetProperty("preflightErrorCode").GetString());
        Assert.Equal("must_preflight_ok", Assert.Single(failed.GetProperty("failedChecks").EnumerateArray()).GetString());
        Assert.Contains("| no export | no | 0 | must_preflight_ok | no | PERSIST_ROUNDTRIP_NO_EXPORTED_SPEC |", File.ReadAllText(Path.Combine(runFolder, "report.md")));
        Assert.Contains("\"failedChecks\":[\"must_preflight_ok\"]", File.ReadAllText(Path.Combine(runFolder, "events.jsonl")));
    }
}
