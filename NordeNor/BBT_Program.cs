/*
 * Runs a prompt-evaluation suite from the command line. It discovers test cases in the suite
 * directory, narrows them to one test if asked, and creates a per-run directory holding
 * run_meta.json, an events.jsonl stream, and the final summary.json and report.md. Each selected
 * test goes through one of two executors, chosen by the pipeline mode, and the evaluator scores
 * its result. The events writer and artifact store are shared by the executors and by Main, which
 * writes run_start first and run_end last.
 */
using System.Net.Http;
using System.Text.Json;

namespace NordeNor;

public static class BBT_Program
{
    /// <summary>
    /// Help and test listing return 0 before any run directory exists. An empty selection, a
    /// rejected pipeline mode or any failed test returns 1.
    /// </summary>
    public static async Task<int> Main(string[] args)
    {
        var parsed = NordeNorArgs.Parse(args);
        if (parsed.ShowHelp)
        {
            Console.WriteLine(NordeNorArgs.GetHelpText());
            return 0;
        }

        if (parsed.ListTests)
        {
            // Names are sorted case-insensitively only for this listing; a run keeps the order
            // that discovery returns.
            var tests = SYSAFEN_PromptEvalTestDiscovery.DiscoverTests(parsed.SuiteDirectory);
            foreach (var test in tests.OrderBy(static value => value.TestName, StringComparer.OrdinalIgnoreCase))
            {
                Console.WriteLine(test.TestName);
            }
            return 0;
        }

        var suiteTests = SYSAFEN_PromptEvalTestDiscovery.DiscoverTests(parsed.SuiteDirectory);
        IReadOnlyList<SYSAFEN_PromptEvalTestCase> selected = suiteTests;
        if (!string.IsNullOrWhiteSpace(parsed.SingleTestName))
        {
            // The requested name is trimmed and case is ignored, so " MyTest " selects "mytest".
            // Where keeps discovery order, and every test sharing that name is selected.
            selected = suiteTests.Where(t => string.Equals(t.TestName, parsed.SingleTestName.Trim(), StringComparison.OrdinalIgnoreCase)).ToArray();
        }

        if (selected.Count == 0)
        {
            Console.Error.WriteLine("No tests selected.");
            return 1;
        }

        var runId = SYSAFEN_PromptEvalRunId.NewRunId();
        var runDirectory = SYSAFEN_PromptEvalPaths.EnsureRunDirectory(parsed.OutputDirectory, runId);
        var eventsPath = Path.Combine(runDirectory, "events.jsonl");

        // await using disposes the writer on every return below this point, including the early
        // error returns.
        await using var events = new SYSAFEN_PromptEvalJsonlEventWriter(runId, eventsPath);
        var artifacts = new SYSAFEN_PromptEvalArtifactStore(runDirectory);

        // The same anonymous object feeds both run_meta.json and the run_start event, so both
        // record the same start time and test list.
        var meta = new
        {
            runId = runId,
            startedUtc = DateTimeOffset.UtcNow.ToString("O"),
            suiteDirectory = parsed.SuiteDirectory,
            outputDirectory = parsed.OutputDirectory,
            tests = selected.Select(t => t.TestName).ToArray()
        };

        await File.WriteAllTextAsync(Path.Combine(runDirectory, "run_meta.json"), JsonSerializer.Serialize(meta, new JsonSerializerOptions { WriteIndented = true }));
        await events.WriteEventAsync("run_start", meta);

        Console.WriteLine($"RunId: {runId}");
        Console.WriteLine($"RunDir: {runDirectory}");
        Console.WriteLine($"Tests: {selected.Count}");

        // A null mode becomes "intent", and trimming plus lowercasing lets " Website " select the
        // website pipeline.
        var pipelineMode = (parsed.PipelineMode ?? "intent").Trim().ToLowerInvariant();
        var validationMode = parsed.ValidationMode;
        var evaluator = new SYSAFEN_PromptEvalEvaluator();

        SYSAFEN_OpenAiConfig openAiConfig = null;
        SYSAFEN_PromptEvalTestExecutor intentExecutor = null;
        SYSAFEN_WebsitePromptEvalTestExecutor websiteExecutor = null;
        HttpClient websiteHttpClient = null;
        HttpClient openAiHttpClient = null;

        if (pipelineMode == "intent")
        {
            // This is checked before OpenAI settings are loaded, so the rejected combination fails
            // even without the environment variables.
            if (validationMode == SYSAFEN_PromptEvalValidationMode.PersistRoundtrip)
            {
                Console.Error.WriteLine("Validation mode 'persist_roundtrip' is not supported for pipeline 'intent' yet. Use --pipeline website, or use --validation-mode validate_only.");
                return 1;
            }

            // Throws if OPENAI_API_KEY or OPENAI_MODEL is missing; nothing here catches it, so the
            // run ends.
            openAiConfig = SYSAFEN_OpenAiConfig.LoadFromEnvironment();
            openAiHttpClient = new HttpClient();
            var openAi = new SYSAFEN_OpenAiResponsesClient(openAiHttpClient, openAiConfig);
            var builder = new SYSAFEN_StrategySpecBuilderFromIntent();
            var validator = new SYSAFEN_StrategySpecValidationPipeline();
            intentExecutor = new SYSAFEN_PromptEvalTestExecutor(openAi, builder, validator, events, artifacts, openAiConfig);
        }
        else if (pipelineMode == "website")
        {
            var websiteConfig = SYSAFEN_WebsiteEvalConfig.Load(parsed);
            websiteHttpClient = SYSAFEN_WebsiteAiChatClient.CreateHttpClientWithCookies();
            var client = new SYSAFEN_WebsiteAiChatClient(websiteHttpClient, websiteConfig);
            websiteExecutor = new SYSAFEN_WebsitePromptEvalTestExecutor(client, validationMode, events, artifacts);
        }
        else
        {
            // By this point run_meta.json and the run_start event already exist, so the run
            // directory is left without a run_end event.
            Console.Error.WriteLine("Unknown pipeline mode: " + parsed.PipelineMode + " (expected: intent|website)");
            return 1;
        }

        var failed = 0;
        var results = new List<object>();

        foreach (var test in selected)
        {
            // Tests run one at a time. The mode check above guarantees that the executor for the
            // chosen mode was created.
            var exec = pipelineMode == "website"
                ? await websiteExecutor.ExecuteAsync(test)
                : await intentExecutor.ExecuteAsync(test);

            var eval = evaluator.Evaluate(test, exec);
            await events.WriteEventAsync("eval_result", new
            {
                test = test.TestName,
                pass = eval.Pass,
                failedChecks = eval.FailedChecks,
                preflightOk = exec.PreflightOk,
                preflightErrorCode = exec.PreflightErrorCode,
                preflightErrorMessage = exec.PreflightErrorMessage
            });

            // A null Pipeline yields empty lists, while the two counts come straight from the
            // execution result.
            results.Add(new
            {
                test = test.TestName,
                pass = eval.Pass,
                failedChecks = eval.FailedChecks,
                attempt = exec.Attempt,
                preflightOk = exec.PreflightOk,
                preflightErrorCode = exec.PreflightErrorCode,
                preflightErrorMessage = exec.PreflightErrorMessage,
                canonicalizations = exec.Pipeline?.Canonicalizations ?? Array.Empty<string>(),
                autoRepairs = exec.Pipeline?.AutoRepairs ?? Array.Empty<string>(),
                canonicalizationCount = exec.CanonicalizationCount,
                autoRepairCount = exec.AutoRepairCount
            });

            if (!eval.Pass)
            {
                failed++;
            }
        }

        // Model and temperature are null in website mode because openAiConfig is only loaded for
        // intent. Example: 5 tests with 2 failures give failedTests 2, passedTests 3 and exit code
        // 1.
        var summary = new
        {
            runId = runId,
            pipelineMode = pipelineMode,
            model = openAiConfig?.Model,
            temperature = openAiConfig?.Temperature,
            totalTests = selected.Count,
            failedTests = failed,
            passedTests = selected.Count - failed,
            results = results
        };

        await artifacts.WriteTextAsync("summary.json", JsonSerializer.Serialize(summary, new JsonSerializerOptions { WriteIndented = true }));
        await artifacts.WriteTextAsync("report.md", SYSAFEN_PromptEvalReportWriter.BuildReportMarkdown(summary));

        await events.WriteEventAsync("run_end", new { status = failed == 0 ? "ok" : "failed", failed = failed });
        openAiHttpClient?.Dispose();
        websiteHttpClient?.Dispose();

        return failed == 0 ? 0 : 1;
    }
}
