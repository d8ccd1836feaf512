/*
 * Runs one prompt-evaluation test case against the website chat endpoint and turns the reply into
 * a pass or fail result. ExecuteAsync saves the prompt and sends it through the chat client. It
 * saves the raw reply, then scans its function_calls for apply_strategy_spec (verdict, error and
 * counts) and export_strategy_spec (the spec). An exported spec is dry-run through the MCP tools
 * endpoint by DryRunApplyStrategySpecAsync, and that verdict replaces the website's; without one,
 * PersistRoundtrip mode fails the test. Website call, reply parsing and dry-run failures are
 * folded into the returned result rather than thrown.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace NordeNor
{
    public sealed class SYSAFEN_WebsitePromptEvalTestExecutor
    {
        /// <summary>
        /// Besides sending prompts, the client's Config supplies the MCP URL, schema and API key
        /// used by the dry run.
        /// </summary>
        private readonly SYSAFEN_WebsiteAiChatClient _client;
        /// <summary>
        /// Only compared against PersistRoundtrip, and only when no spec was exported, so any other
        /// value behaves like ValidateOnly.
        /// </summary>
        private readonly SYSAFEN_PromptEvalValidationMode _validationMode;
        private readonly SYSAFEN_PromptEvalJsonlEventWriter _events;
        private readonly SYSAFEN_PromptEvalArtifactStore _artifacts;

        /// <summary>
        /// The mode is an enum and needs no null check; the three reference dependencies are
        /// required.
        /// </summary>
        public SYSAFEN_WebsitePromptEvalTestExecutor(
            SYSAFEN_WebsiteAiChatClient client,
            SYSAFEN_PromptEvalValidationMode validationMode,
            SYSAFEN_PromptEvalJsonlEventWriter events,
            SYSAFEN_PromptEvalArtifactStore artifacts)
        {
            _client = client ?? throw new ArgumentNullException(nameof(client));
            _validationMode = validationMode;
            _events = events ?? throw new ArgumentNullException(nameof(events));
            _artifacts = artifacts ?? throw new ArgumentNullException(nameof(artifacts));
        }

        public async Task<SYSAFEN_PromptEvalTestExecutionResult> ExecuteAsync(SYSAFEN_PromptEvalTestCase test)
        {
            if (test == null) throw new ArgumentNullException(nameof(test));

            // Every artifact path below is prefixed with this key, so two tests whose names map to
            // the same key write into the same paths.
            var testFolder = SYSAFEN_Slug.ToKey(test.TestName, fallback: "test");
            await _events.WriteEventAsync("test_start", new { test = test.TestName, target = "website" });
            // Written before the website call so the prompt is kept even when the call fails.
            await _artifacts.WriteTextAsync($"{testFolder}/prompt.txt", test.Prompt);

            string responseText;
            try
            {
                await _events.WriteEventAsync("pipeline_step", new { test = test.TestName, step = "website_call_start" });
                responseText = await _client.SendPromptAsync(test.Prompt);
                await _events.WriteEventAsync("pipeline_step", new { test = test.TestName, step = "website_call_done", chars = responseText.Length });
            }
            catch (Exception ex)
            {
                await _events.WriteEventAsync("pipeline_step", new { test = test.TestName, step = "website_call_failed", message = ex.Message });
                // The call failure is returned as a result, not thrown, so one failing test does
                // not stop the run. Attempt stays 0 on every path: the website makes one attempt.
                return new SYSAFEN_PromptEvalTestExecutionResult(
                    TestName: test.TestName,
                    TestFolder: testFolder,
                    PreflightOk: false,
                    Attempt: 0,
                    SpecJson: null,
                    Pipeline: null,
                    PreflightErrorCode: "WEBSITE_CALL_FAILED",
                    PreflightErrorMessage: ex.Message,
                    CanonicalizationCount: 0,
                    AutoRepairCount: 0);
            }

            // Saved before parsing, so the raw reply survives even if it turns out not to be valid
            // JSON.
            await _artifacts.WriteTextAsync($"{testFolder}/website_response.json", responseText);

            // Parse websiteResponse.function_calls[*]: apply_strategy_spec for the verdict, export_strategy_spec for details.spec.
            bool verdictOk = false;
            // These stay null unless a failing apply_strategy_spec call carries an error object or
            // a later step sets them.
            string? preflightErrorCode = null;
            string? preflightErrorMessage = null;

            // Both counts stay 0 when no apply_strategy_spec call carries the matching details
            // arrays.
            int canonicalizations = 0;
            int autoRepairs = 0;

            string? exportedSpecJson = null;

            try
            {
                using var doc = JsonDocument.Parse(responseText);
                var root = doc.RootElement;

                // With no function_calls array nothing is read and verdictOk stays false; in
                // ValidateOnly mode with no spec the test then fails with a null error code.
                if (root.TryGetProperty("function_calls", out var calls) && calls.ValueKind == JsonValueKind.Array)
                {
                    foreach (var call in calls.EnumerateArray())
                    {
                        // Entries without a string name are skipped rather than treated as errors.
                        if (!call.TryGetProperty("name", out var nameEl) || nameEl.ValueKind != JsonValueKind.String)
                        {
                            continue;
                        }

                        var name = nameEl.GetString() ?? "";
                        // A call without an object result is skipped, whatever its name.
                        if (!call.TryGetProperty("result", out var resultEl) || resultEl.ValueKind != JsonValueKind.Object)
                        {
                            continue;
                        }

                        // Names match case-insensitively. With several apply calls, each
                        // overwrites the fields it carries, so the last one wins field by field.
                        if (string.Equals(name, "apply_strategy_spec", StringComparison.OrdinalIgnoreCase))
                        {
                            if (resultEl.TryGetProperty("ok", out var okEl) && (okEl.ValueKind == JsonValueKind.True || okEl.ValueKind == JsonValueKind.False))
                            {
                                // A missing or non-boolean ok leaves the previous value, false at
                                // the start, so a later call without ok does not reset an earlier
                                // true.
                                verdictOk = okEl.GetBoolean();
                            }

                            // On failure without an error object, any code and message from an
                            // earlier call remain.
                            if (!verdictOk)
                            {
                                if (resultEl.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
                                {
                                    preflightErrorCode = err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String ? c.GetString() : null;
                                    preflightErrorMessage = err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString() : null;
                                }
                            }
                            else
                            {
                                // A successful apply call clears errors left by an earlier failing
                                // one.
                                preflightErrorCode = null;
                                preflightErrorMessage = null;
                            }

                            if (resultEl.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Object)
                            {
                                if (details.TryGetProperty("canonicalizations", out var canonArr) && canonArr.ValueKind == JsonValueKind.Array)
                                {
                                    // The count is the array length: a canonicalizations array
                                    // with three entries gives 3.
                                    canonicalizations = canonArr.GetArrayLength();
                                }

                                if (details.TryGetProperty("auto_repairs", out var repairArr) && repairArr.ValueKind == JsonValueKind.Array)
                                {
                                    // Same as above: a missing auto_repairs array keeps the
                                    // earlier count rather than resetting it to 0.
                                    autoRepairs = repairArr.GetArrayLength();
                                }
                            }
                        }

                        // An export call never also matches the apply branch above, since the
                        // names differ.
                        if (string.Equals(name, "export_strategy_spec", StringComparison.OrdinalIgnoreCase))
                        {
                            // export_strategy_spec may not include ok=true/false; we infer success from details.spec presence.
                            if (resultEl.TryGetProperty("details", out var details) && details.ValueKind == JsonValueKind.Object)
                            {
                                if (details.TryGetProperty("spec", out var spec) && spec.ValueKind == JsonValueKind.Object)
                                {
                                    // GetRawText copies the spec as a string so it outlives the
                                    // disposed document; a later export call replaces an earlier
                                    // spec.
                                    exportedSpecJson = spec.GetRawText();
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Preserve raw response artifact, surface website-side parse failure as a round-trip failure.
                preflightErrorCode ??= "WEBSITE_RESPONSE_PARSE_FAILED";
                // ??= keeps any error already read from an apply call; verdictOk keeps whatever
                // value it had when the exception occurred.
                preflightErrorMessage ??= ex.Message;
            }

            // An exported spec takes priority in both modes: the dry-run verdict below replaces
            // the website verdict completely.
            if (!string.IsNullOrWhiteSpace(exportedSpecJson))
            {
                await _artifacts.WriteTextAsync($"{testFolder}/exported_spec.json", exportedSpecJson);

                // Real preflight: dry-run the exported spec through the MCP tools endpoint.
                try
                {
                    await _events.WriteEventAsync("pipeline_step", new { test = test.TestName, step = "mcp_dry_run_apply_strategy_spec_start" });
                    var dryRun = await DryRunApplyStrategySpecAsync(exportedSpecJson);
                    // The raw dry-run body is saved even when it could not be parsed, since the
                    // tuple always carries it.
                    await _artifacts.WriteTextAsync($"{testFolder}/dry_run_apply_strategy_spec.json", dryRun.rawResponseText);
                    await _events.WriteEventAsync("pipeline_step", new { test = test.TestName, step = "mcp_dry_run_apply_strategy_spec_done", ok = dryRun.ok });

                    // The website's ok value is discarded here; only the dry run decides.
                    verdictOk = dryRun.ok;
                    if (!verdictOk)
                    {
                        // Fallback codes fill in when the tool reports failure without an error
                        // object.
                        preflightErrorCode = dryRun.errorCode ?? "DRY_RUN_PREFLIGHT_FAILED";
                        preflightErrorMessage = dryRun.errorMessage ?? "dry_run_apply_strategy_spec failed.";
                    }
                    else
                    {
                        preflightErrorCode = null;
                        preflightErrorMessage = null;
                    }
                }
                catch (Exception ex)
                {
                    // Reached on a non-success HTTP status, a timeout or another transport error
                    // from the dry run.
                    verdictOk = false;
                    preflightErrorCode = "MCP_DRY_RUN_FAILED";
                    preflightErrorMessage = ex.Message;
                }
            }
            else
            {
                // In ValidateOnly mode without a spec, the verdict and errors parsed from the
                // website reply stand unchanged.
                if (_validationMode == SYSAFEN_PromptEvalValidationMode.PersistRoundtrip)
                {
                    verdictOk = false;
                    preflightErrorCode = "PERSIST_ROUNDTRIP_NO_EXPORTED_SPEC";
                    preflightErrorMessage = "persist_roundtrip requires exported_spec, but the website response did not include export_strategy_spec(details.spec).";
                }
            }

            // Logged only after every verdict decision, so it matches the returned result.
            await _events.WriteEventAsync("test_end", new
            {
                test = test.TestName,
                verdict = verdictOk ? "ok" : "failed",
                ok = verdictOk,
                errorCode = preflightErrorCode,
                errorMessage = preflightErrorMessage
            });

            // SpecJson is null when nothing was exported; the counts come only from
            // apply_strategy_spec details.
            return new SYSAFEN_PromptEvalTestExecutionResult(
                TestName: test.TestName,
                TestFolder: testFolder,
                PreflightOk: verdictOk,
                Attempt: 0,
                SpecJson: exportedSpecJson,
                Pipeline: null,
                PreflightErrorCode: preflightErrorCode,
                PreflightErrorMessage: preflightErrorMessage,
                CanonicalizationCount: canonicalizations,
                AutoRepairCount: autoRepairs);
        }

        // Calls the MCP tools endpoint directly with dry_run_apply_strategy_spec.
        private async Task<(bool ok, string? errorCode, string? errorMessage, string rawResponseText)> DryRunApplyStrategySpecAsync(string specJson)
        {
            // The caller already checks this, so the guard only matters for other callers.
            if (string.IsNullOrWhiteSpace(specJson)) throw new ArgumentException("Spec JSON must not be empty.", nameof(specJson));

            // A new client per call with a 30-second limit; a timeout throws and the caller
            // records MCP_DRY_RUN_FAILED.
            using var client = new System.Net.Http.HttpClient();
            client.Timeout = TimeSpan.FromSeconds(30);

            // Call dry_run_apply_strategy_spec
            var bodyObj = new
            {
                name = "dry_run_apply_strategy_spec",
                arguments = new { spec_json = specJson, use_local_vectors = false }
            };

            // Serialises to
            // {"name":"dry_run_apply_strategy_spec","arguments":{"spec_json":"...","use_local_vectors":false}},
            // so the spec travels as a JSON string, not a nested object.
            var body = JsonSerializer.Serialize(bodyObj);
            using var req = new HttpRequestMessage(HttpMethod.Post, _client.Config.McpToolsCallUrl);
            req.Content = new StringContent(body, Encoding.UTF8, "application/json");

            // TryAddWithoutValidation adds these headers without format checks.
            req.Headers.TryAddWithoutValidation("X-SYSAFEN-Schema", _client.Config.Schema);
            req.Headers.TryAddWithoutValidation("X-SYSAFEN-ApiKey", _client.Config.McpApiKey);

            using var resp = await client.SendAsync(req);
            var respText = await resp.Content.ReadAsStringAsync();
            // The body is put in the exception message, so the caller's error message shows what
            // the endpoint returned.
            if (!resp.IsSuccessStatusCode)
            {
                throw new InvalidOperationException($"MCP dry_run_apply_strategy_spec HTTP {(int)resp.StatusCode} {resp.StatusCode}. Body: {respText}");
            }

            // Parse nested tool JSON output when present:
            // - the endpoint may return result_json as an object
            // - or result_text as a JSON string
            try
            {
                // Shapes are tried in order: result_json object, result_text holding a JSON
                // object, then result as an object or JSON string; the first match wins.
                using var doc = JsonDocument.Parse(respText);
                var root = doc.RootElement;

                if (root.TryGetProperty("result_json", out var resultJsonEl) && resultJsonEl.ValueKind == JsonValueKind.Object)
                {
                    return ParseToolResultObject(resultJsonEl, respText);
                }

                if (root.TryGetProperty("result_text", out var resultTextEl) && resultTextEl.ValueKind == JsonValueKind.String)
                {
                    var resultText = resultTextEl.GetString() ?? string.Empty;
                    // If result_text is not a JSON object, the code falls through to the result
                    // checks instead of failing.
                    if (TryParseJsonObject(resultText, out var toolResultObj))
                    {
                        return ParseToolResultObject(toolResultObj, respText);
                    }
                }

                // Fallback: some adapters may already return the tool JSON object directly (or as a string)
                if (root.TryGetProperty("result", out var resultEl))
                {
                    if (resultEl.ValueKind == JsonValueKind.Object)
                    {
                        return ParseToolResultObject(resultEl, respText);
                    }
                    if (resultEl.ValueKind == JsonValueKind.String)
                    {
                        var raw = resultEl.GetString() ?? string.Empty;
                        if (TryParseJsonObject(raw, out var toolObj))
                        {
                            return ParseToolResultObject(toolObj, respText);
                        }
                    }
                }
            }
            catch
            {
                // ignored, handled below
            }

            // Reached when the body is not JSON or matches none of the shapes; the raw text is
            // still returned so it can be saved.
            return (false, "MCP_DRY_RUN_PARSE_FAILED", "Could not parse MCP dry_run_apply_strategy_spec response.", respText);
        }

        private static (bool ok, string? errorCode, string? errorMessage, string rawResponseText) ParseToolResultObject(JsonElement resultObj, string rawJson)
        {
            // ok is true only when the property holds the JSON literal true; a missing value or a
            // string "true" counts as failure.
            var ok = resultObj.TryGetProperty("ok", out var okEl) &&
                     (okEl.ValueKind == JsonValueKind.True || okEl.ValueKind == JsonValueKind.False) &&
                     okEl.GetBoolean();

            string? errorCode = null;
            string? errorMessage = null;

            // Error details are read only on failure, so a successful result always has null code
            // and message.
            if (!ok && resultObj.TryGetProperty("error", out var err) && err.ValueKind == JsonValueKind.Object)
            {
                errorCode = err.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String
                    ? c.GetString()
                    : null;
                errorMessage = err.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String
                    ? m.GetString()
                    : null;
            }

            // rawJson is the whole HTTP body, not just the nested tool object.
            return (ok, errorCode, errorMessage, rawJson);
        }

        private static bool TryParseJsonObject(string text, out JsonElement obj)
        {
            // Callers get a default element whenever the method returns false.
            obj = default;
            if (string.IsNullOrWhiteSpace(text)) return false;

            try
            {
                using var doc = JsonDocument.Parse(text);
                // Arrays and scalars are rejected, so only objects reach ParseToolResultObject.
                if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;

                // Clone is required because the document is disposed on return; the clone stays
                // valid after that.
                obj = doc.RootElement.Clone();
                return true;
            }
            catch
            {
                // Invalid JSON gives false instead of an exception, letting the caller try the
                // next shape.
                return false;
            }
        }

    }
}
