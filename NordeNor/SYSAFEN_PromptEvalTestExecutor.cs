/*
 * Runs one prompt-eval test case: asks the OpenAI client for a strategy intent as JSON, checks and
 * normalizes each DSL indicator locally, builds a strategy spec from the intent and hands it to
 * the validation pipeline. At most three model calls are made, the first with an initial prompt
 * and later ones with a repair prompt that feeds back the previous intent and its errors. Each
 * attempt's request, response, intent and spec go into a per-test folder, and progress is written
 * as named events. The loop stops at the first attempt passing parse and preflight, on an
 * unparseable intent, or after the third attempt.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;

namespace NordeNor;

public sealed class SYSAFEN_PromptEvalTestExecutor
{
    /// <summary>
    /// All six collaborators are required, set once in the constructor and shared by every
    /// ExecuteAsync call.
    /// </summary>
    private readonly SYSAFEN_OpenAiResponsesClient _openAi;
    private readonly SYSAFEN_StrategySpecBuilderFromIntent _builder;
    private readonly SYSAFEN_StrategySpecValidationPipeline _validator;
    private readonly SYSAFEN_PromptEvalJsonlEventWriter _events;
    private readonly SYSAFEN_PromptEvalArtifactStore _artifacts;
    private readonly SYSAFEN_OpenAiConfig _openAiConfig;

    public SYSAFEN_PromptEvalTestExecutor(
        SYSAFEN_OpenAiResponsesClient openAi,
        SYSAFEN_StrategySpecBuilderFromIntent builder,
        SYSAFEN_StrategySpecValidationPipeline validator,
        SYSAFEN_PromptEvalJsonlEventWriter events,
        SYSAFEN_PromptEvalArtifactStore artifacts,
        SYSAFEN_OpenAiConfig openAiConfig)
    {
        // A null dependency fails at construction rather than partway through a test run.
        _openAi = openAi ?? throw new ArgumentNullException(nameof(openAi));
        _builder = builder ?? throw new ArgumentNullException(nameof(builder));
        _validator = validator ?? throw new ArgumentNullException(nameof(validator));
        _events = events ?? throw new ArgumentNullException(nameof(events));
        _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        _openAiConfig = openAiConfig ?? throw new ArgumentNullException(nameof(openAiConfig));
    }

    /// <summary>
    /// Runs a single prompt-eval test case with bounded retries on Preflight failures.
    /// </summary>
    /// <param name="test">The test case to run.</param>
    /// <returns>The final execution result, including the last pipeline result (if any).</returns>
    public async Task<SYSAFEN_PromptEvalTestExecutionResult> ExecuteAsync(
        SYSAFEN_PromptEvalTestCase test)
    {
        if (test == null)
        {
            throw new ArgumentNullException(nameof(test));
        }

        // The folder key is the slugged test name, e.g. "My Test #1" becomes "my_test_1", and a
        // blank or all-punctuation name falls back to "test"; names differing only in case or
        // punctuation share a folder.
        string testFolder = SYSAFEN_Slug.ToKey(test.TestName, "test");

        await _events.WriteEventAsync("test_start", new { test_name = test.TestName });

        await _artifacts.WriteTextAsync($"{testFolder}/prompt.txt", test.Prompt);

        // We'll keep the last outputs for reporting even if retries exhaust.
        string? lastIntentJsonText = null;
        string? lastSpecJson = null;
        SYSAFEN_SpecPipelineResult? lastPipelineResult = null;
        int lastAttempt = 0;
        // These hold the latest attempt's outputs so the repair prompt and the failure result can
        // use them after the loop.
        List<string> lastDslPreflightErrors = new List<string>();

        // The schema is fetched once per test and passed unchanged to every model call.
        JsonElement schema = SYSAFEN_StrategyIntentV1Schema.GetSchema();

        // Attempt 0 uses the initial prompt and attempts 1 and 2 use the repair prompt, so at most
        // three calls are made.
        for (int attempt = 0; attempt <= 2; attempt++)
        {
            lastAttempt = attempt;

            // The non-null assertion relies on the loop: an attempt only continues after its
            // output parsed, and parsing rejects null or blank text, so any attempt after 0 has a
            // non-empty previous intent.
            string llmPrompt = attempt == 0
                ? BuildInitialIntentPrompt(test.Prompt)
                : BuildRepairIntentPrompt(test.Prompt, lastIntentJsonText!, lastPipelineResult, lastDslPreflightErrors);

            await _events.WriteEventAsync("llm_call", new
            {
                test_name = test.TestName,
                attempt = attempt,
                model = _openAiConfig.Model,
                temperature = _openAiConfig.Temperature
            });

            SYSAFEN_OpenAiIntentCallResult call = await _openAi.CreateIntentAsync(llmPrompt, schema);

            // Artifact names carry the attempt index, so later attempts do not overwrite earlier
            // ones.
            await _artifacts.WriteTextAsync($"{testFolder}/llm_attempt_{attempt}_request.json", call.RequestJson);
            await _artifacts.WriteTextAsync($"{testFolder}/llm_attempt_{attempt}_response.json", call.ResponseJson);
            await _artifacts.WriteTextAsync($"{testFolder}/intent_attempt_{attempt}.json", call.OutputText);

            // A null output is logged with length 0.
            await _events.WriteEventAsync("llm_response", new
            {
                test_name = test.TestName,
                attempt = attempt,
                started_utc = call.StartedUtc.ToString("O"),
                ended_utc = call.EndedUtc.ToString("O"),
                output_text_length = (call.OutputText ?? string.Empty).Length
            });

            // The raw text is kept before parsing so a later repair prompt quotes exactly what the
            // model returned.
            lastIntentJsonText = call.OutputText;

            SYSAFEN_StrategyIntentV1? intent;
            string? intentError;

            // A parse failure ends the loop at once, even with attempts left, and falls through to
            // the failed result.
            if (!TryParseIntent(call.OutputText ?? string.Empty, out intent, out intentError))
            {
                await _events.WriteEventAsync("pipeline_step", new
                {
                    test_name = test.TestName,
                    step = "intent_parse_error",
                    attempt = attempt,
                    error = intentError
                });

                // No point calling the validator if we cannot even build a spec.
                break;
            }

            // DSL preflight + canonicalization (TEST-SIDE)
            List<string> dslPreflightErrors = new List<string>();
            List<SYSAFEN_StrategyIntentDslIndicatorV1> normalized = new List<SYSAFEN_StrategyIntentDslIndicatorV1>();

            // Each indicator's DSL is checked on its own; an error on one indicator is recorded
            // and the rest are still checked, so the repair prompt lists every failing key.
            foreach (SYSAFEN_StrategyIntentDslIndicatorV1 di in intent!.DslIndicators)
            {
                string key = (di.Key ?? string.Empty).Trim();

                // The DSL may arrive as a JSON string holding the DSL text or as inline JSON; a
                // string is unwrapped with GetString, anything else is taken as its raw JSON text.
                string rawDsl = di.DslJson.ValueKind == JsonValueKind.String
                    ? (di.DslJson.GetString() ?? string.Empty)
                    : di.DslJson.GetRawText();

                if (!SYSAFEN_DslPreflight.TryValidateAndNormalize(rawDsl, out string normalizedDsl, out string dslError))
                {
                    dslPreflightErrors.Add($"Indicator '{key}': {dslError}");
                    // The unchanged indicator is kept only to fill the list; the list is used
                    // solely when no indicator failed.
                    normalized.Add(di);
                    continue;
                }

                using JsonDocument nd = JsonDocument.Parse(normalizedDsl);

                // Clone detaches the element from the JsonDocument, which the using declaration
                // disposes at the end of this iteration; the stored DslJson would otherwise refer
                // to a disposed document.
                normalized.Add(new SYSAFEN_StrategyIntentDslIndicatorV1
                {
                    Key = (di.Key ?? string.Empty).Trim(),
                    Name = (di.Name ?? string.Empty).Trim(),
                    Expect = di.Expect,
                    DslJson = nd.RootElement.Clone()
                });
            }

            // With any DSL error the spec is not built and the validator is not run; the loop
            // moves on to a repair attempt, or ends as failed after attempt 2. lastPipelineResult
            // then keeps whatever an earlier attempt left, or stays null.
            if (dslPreflightErrors.Count > 0)
            {
                await _events.WriteEventAsync("pipeline_step", new
                {
                    test_name = test.TestName,
                    step = "dsl_preflight_failed",
                    attempt = attempt,
                    errors = dslPreflightErrors
                });

                lastDslPreflightErrors = dslPreflightErrors;
                // Force the repair loop to run with DSL guidance.
                // We do NOT accept/execute this attempt.
            }
            else
            {
                // Clearing the errors keeps a later repair prompt from repeating DSL errors that
                // this attempt already fixed.
                lastDslPreflightErrors = new List<string>();
                // The intent is rebuilt because its properties are init-only; only DslIndicators
                // changes, to the normalized list with trimmed keys and names.
                intent = new SYSAFEN_StrategyIntentV1
                {
                    StrategyName = intent.StrategyName,
                    Symbol = intent.Symbol,
                    BacktestStartDate = intent.BacktestStartDate,
                    BacktestEndDate = intent.BacktestEndDate,
                    Schedule = intent.Schedule,
                    DslIndicators = normalized,
                    Assumptions = intent.Assumptions,
                    Unknowns = intent.Unknowns
                };


                (string specJson, IReadOnlyList<string> notes) = _builder.Build(intent);

                lastSpecJson = specJson;

                await _artifacts.WriteTextAsync($"{testFolder}/spec_attempt_{attempt}.json", specJson);
                await _artifacts.WriteTextAsync(
                    $"{testFolder}/builder_notes_attempt_{attempt}.txt",
                    string.Join(Environment.NewLine, notes));

                await _events.WriteEventAsync("pipeline_step", new
                {
                    test_name = test.TestName,
                    step = "spec_built",
                    attempt = attempt,
                    notes = notes
                });

                // The validator receives the same event writer, artifact store and folder, so its
                // output lands alongside this attempt's files.
                lastPipelineResult = await _validator.ExecuteWithLoggingAsync(
                    specJson: specJson,
                    testFolder: testFolder,
                    events: _events,
                    artifacts: _artifacts);

                // Success needs both the spec parse and the preflight to pass; any other result
                // goes on to the next attempt.
                if (lastPipelineResult.ParseOk && lastPipelineResult.PreflightOk)
                {
                    await _events.WriteEventAsync("test_end", new
                    {
                        test_name = test.TestName,
                        status = "ok",
                        attempt = attempt
                    });

                    return new SYSAFEN_PromptEvalTestExecutionResult(
                        TestName: test.TestName,
                        TestFolder: testFolder,
                        PreflightOk: true,
                        Attempt: attempt,
                        SpecJson: lastSpecJson,
                        Pipeline: lastPipelineResult,
                        PreflightErrorCode: lastPipelineResult.PreflightErrorCode,
                        PreflightErrorMessage: lastPipelineResult.PreflightErrorMessage,
                        CanonicalizationCount: lastPipelineResult.Canonicalizations.Count,
                        AutoRepairCount: lastPipelineResult.AutoRepairs.Count);
                }
            }
        }

        await _events.WriteEventAsync("test_end", new
        {
            test_name = test.TestName,
            status = "failed",
            preflight_ok = lastPipelineResult?.PreflightOk ?? false,
            preflight_error_code = lastPipelineResult?.PreflightErrorCode,
            preflight_error_message = lastPipelineResult?.PreflightErrorMessage
        });

        // Reached on a parse error, on DSL errors or a failing pipeline at attempt 2; counts fall
        // back to 0 when no pipeline ever ran.
        return new SYSAFEN_PromptEvalTestExecutionResult(
            TestName: test.TestName,
            TestFolder: testFolder,
            PreflightOk: false,
            Attempt: lastAttempt,
            SpecJson: lastSpecJson,
            Pipeline: lastPipelineResult,
            PreflightErrorCode: lastPipelineResult?.PreflightErrorCode,
            PreflightErrorMessage: lastPipelineResult?.PreflightErrorMessage,
            CanonicalizationCount: lastPipelineResult?.Canonicalizations.Count ?? 0,
            AutoRepairCount: lastPipelineResult?.AutoRepairs.Count ?? 0);
    }

    /// <summary>
    /// Fails on blank text, on a JSON null literal and on any deserialization exception, whose
    /// message becomes the error; property names match case-insensitively.
    /// </summary>
    private static bool TryParseIntent(
        string intentJsonText,
        out SYSAFEN_StrategyIntentV1? intent,
        out string? error)
    {
        intent = null;
        error = null;

        if (string.IsNullOrWhiteSpace(intentJsonText))
        {
            error = "Intent JSON was empty.";
            return false;
        }

        try
        {
            intent = JsonSerializer.Deserialize<SYSAFEN_StrategyIntentV1>(
                intentJsonText,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });

            if (intent == null)
            {
                error = "Intent JSON deserialized to null.";
                return false;
            }

            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Builds the attempt 0 prompt: fixed instructions asking for schema-conforming JSON only, then
    /// the shared DSL guidance, then the user's prompt last.
    /// </summary>
    private static string BuildInitialIntentPrompt(string prompt)
    {
        return
            "Erzeuge ein JSON-Objekt gemäß Schema (Intent IR). " +
            "Antworte ausschließlich mit JSON (kein Markdown, keine Erklärungen). " +
            "Wenn Informationen fehlen, schreibe sie in unknowns[] und assumptions[].\n\n" +
            SYSAFEN_DslIntentGuidance.GetGuidanceText() +
            "\nPrompt:\n" + prompt;
    }

    private static string BuildRepairIntentPrompt(
        string originalPrompt,
        string previousIntentJson,
        SYSAFEN_SpecPipelineResult? lastPipeline,
        IReadOnlyList<string> dslPreflightErrors)
    {
        // The error falls back from preflight to parse fields, then to fixed placeholders, which
        // are used when no pipeline has run yet, e.g. after DSL errors at attempt 0.
        string errorCode = lastPipeline?.PreflightErrorCode ?? lastPipeline?.ParseErrorCode ?? "UNKNOWN_ERROR";
        string errorMessage = lastPipeline?.PreflightErrorMessage ?? lastPipeline?.ParseErrorMessage ?? "Unknown error.";

        string details = "";
        // A serialization failure is swallowed, leaving details empty, so the details section is
        // omitted from the prompt.
        try
        {
            if (lastPipeline?.PreflightErrorDetails != null)
            {
                details = JsonSerializer.Serialize(
                    lastPipeline.PreflightErrorDetails,
                    new JsonSerializerOptions { WriteIndented = true });
            }
        }
        catch
        {
            // ignore
        }

        // Sections in order: repair instructions, DSL guidance, original prompt, previous intent,
        // DSL errors when any exist, the preflight error line, then details when non-empty.
        return
            "Repariere den folgenden Intent so, dass die daraus gebaute Strategy-Spec den Server-Preflight besteht. " +
            "Du darfst Annahmen machen, aber schreibe sie in assumptions[]. " +
            "Antworte ausschließlich mit JSON (Intent IR), kein Markdown.\n\n" +
            SYSAFEN_DslIntentGuidance.GetGuidanceText() +
            "\nOriginal Prompt:\n" + originalPrompt +
            "\n\nVorheriger Intent (JSON):\n" + previousIntentJson +
            (dslPreflightErrors.Count > 0
                ? "\n\nDSL-Fehler (müssen behoben werden, indem du dsl_json auf SYSAFEN DSL umstellst):\n- " + string.Join("\n- ", dslPreflightErrors)
                : "") +
            "\n\nPreflight-Fehler:\n" + errorCode + ": " + errorMessage +
            "\n\n" + (details.Length > 0 ? "Preflight-Details (JSON):\n" + details + "\n\n" : "");
    }
}
