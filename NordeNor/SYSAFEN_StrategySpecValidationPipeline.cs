/*
 * Runs a spec JSON string through four stages: parse, a fixed sequence of canonicalizer rewrites,
 * preflight validation, and up to two rounds of automatic repair. Every rewrite and every repair
 * is parsed again, and the parsed spec replaces the current one only if that parse succeeds. The
 * outcome is a result object that separates parse failure from preflight failure.
 * ExecuteWithLoggingAsync wraps Execute with event logging and, after a successful parse, writes
 * the canonical and repaired spec files.
 */
using SYSAFEN_McpServer.Specs;
using SYSAFEN_McpServer.Specs.Validation;

namespace NordeNor;

/// <summary>
/// Holds one parser and one preflight validator, created with the instance and used by every call
/// to Execute.
/// </summary>
public sealed class SYSAFEN_StrategySpecValidationPipeline
{
    private readonly SYSAFEN_StrategySpecParser _parser = new();
    private readonly SYSAFEN_StrategySpecPreflightValidator _preflightValidator = new();

    public SYSAFEN_SpecPipelineResult Execute(string specJson)
    {
	        // Blank input is reported as a parse error with the same code the parser uses, instead
	        // of being passed to the parser.
	        if (string.IsNullOrWhiteSpace(specJson))
	            return SYSAFEN_SpecPipelineResult.ParseError("SPEC_PARSE_ERROR", "spec_json darf nicht leer sein.", null);

        // Only this first parse reports the parser's own code, message and details; later parse
        // failures use fixed codes or end a step quietly.
        if (!_parser.TryParseV1(specJson, out var spec, out var parseCode, out var parseMessage, out var parseDetails))
            return SYSAFEN_SpecPipelineResult.ParseError(parseCode ?? "SPEC_PARSE_ERROR", parseMessage ?? "Spec parse failed.", parseDetails);

        var canonicalizations = new List<string>();
        var autoRepairs = new List<string>();

        // canonicalRaw always matches the spec that was last parsed successfully, so it is the
        // text each canonicalizer receives.
        string canonicalRaw = spec.RootRaw.GetRawText();
        try
        {
            // The four rewrites run in a fixed order, and each sees the output of the ones before
            // it. Changing the order can change which rewrites match.
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantGateIndicators(canonicalRaw, out var gateJson, out var gateNotes))
            {
                canonicalizations.AddRange(gateNotes);
	                if (!_parser.TryParseV1(gateJson, out spec, out _, out _, out _))
	                    return SYSAFEN_SpecPipelineResult.ParseError("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (gate).", null);
                // Taking the text back from the parsed spec, not gateJson, keeps canonicalRaw
                // and spec in step for the next step.
                canonicalRaw = spec.RootRaw.GetRawText();
            }

            // If any canonicalizer throws, the catch below keeps spec and canonicalRaw from the
            // last step that completed, and the later steps are skipped.
            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(canonicalRaw, out var scheduleNameJson, out var scheduleNameNotes))
            {
                canonicalizations.AddRange(scheduleNameNotes);
	                if (!_parser.TryParseV1(scheduleNameJson, out spec, out _, out _, out _))
	                    return SYSAFEN_SpecPipelineResult.ParseError("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (schedule name).", null);
                canonicalRaw = spec.RootRaw.GetRawText();
            }

            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeRedundantScheduleHosts(canonicalRaw, out var scheduleHostJson, out var scheduleHostNotes))
            {
                canonicalizations.AddRange(scheduleHostNotes);
	                if (!_parser.TryParseV1(scheduleHostJson, out spec, out _, out _, out _))
	                    return SYSAFEN_SpecPipelineResult.ParseError("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (schedule host).", null);
                canonicalRaw = spec.RootRaw.GetRawText();
            }

            if (SYSAFEN_StrategySpecCanonicalizer.TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(canonicalRaw, out var exitTimeJson, out var exitTimeNotes))
            {
                canonicalizations.AddRange(exitTimeNotes);
	                if (!_parser.TryParseV1(exitTimeJson, out spec, out _, out _, out _))
	                    return SYSAFEN_SpecPipelineResult.ParseError("SPEC_CANONICALIZE_FAILED", "Canonicalizer produced invalid spec (exit time).", null);
                canonicalRaw = spec.RootRaw.GetRawText();
            }
        }
        catch
        {
            // Canonicalizer is best-effort; preflight may still pass without it.
        }

        // Preflight runs on the canonicalized spec, or on the original if no rewrite applied.
        var preflight = _preflightValidator.Validate(spec);
        string? repairedSpecJson = null;

        if (!preflight.IsOk)
        {
            // The loop runs at most two rounds. It stops as soon as preflight passes, when no fix
            // suggestion applies, or when the repaired text fails to parse, and the last validated
            // spec is kept.
            const int maxAutoRepairRounds = 2;
            for (var round = 1; round <= maxAutoRepairRounds && !preflight.IsOk; round++)
            {
                if (!SYSAFEN_StrategySpecAutoRepair.TryApplyFixSuggestions(spec, preflight, out var repaired, out var notes))
                    break;

                autoRepairs.AddRange(notes);
	                if (!_parser.TryParseV1(repaired, out var repairedSpec, out _, out _, out _))
	                    break;

                // spec and repairedSpecJson change only after the repaired text parses, so the
                // returned repaired JSON always belongs to the last preflight result.
                spec = repairedSpec;
                repairedSpecJson = repaired;
                preflight = _preflightValidator.Validate(spec);
            }
        }

        // A preflight failure still produces a success result with ParseOk true; callers check
        // PreflightOk. Notes are de-duplicated ignoring case, keeping their first spelling.
        return SYSAFEN_SpecPipelineResult.FromSuccess(
            canonicalRaw,
	            repairedSpecJson ?? canonicalRaw,
            canonicalizations.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            autoRepairs.Distinct(StringComparer.OrdinalIgnoreCase).ToArray(),
            preflight);
    }

    /// <summary>
    /// Event writes happen before and after Execute, and artifacts are written only when parsing
    /// succeeded. Without any repair, both files hold the same canonical text.
    /// </summary>
    public async Task<SYSAFEN_SpecPipelineResult> ExecuteWithLoggingAsync(
        string specJson,
        string testFolder,
        SYSAFEN_PromptEvalJsonlEventWriter events,
        SYSAFEN_PromptEvalArtifactStore artifacts)
    {
        if (events is null) throw new ArgumentNullException(nameof(events));
        if (artifacts is null) throw new ArgumentNullException(nameof(artifacts));

        await events.WriteEventAsync("pipeline_step", new { test = testFolder, step = "spec_parse_start" });
        var result = Execute(specJson);
        // A parse failure logs the error and returns early, so no spec files are written for that
        // test.
        if (!result.ParseOk)
        {
            await events.WriteEventAsync("pipeline_step", new
            {
                test = testFolder,
                step = "spec_parse_error",
                error_code = result.ParseErrorCode,
                error = result.ParseErrorMessage,
                details = result.ParseErrorDetails
            });
            return result;
        }

        await artifacts.WriteTextAsync($"{testFolder}/canonical_spec.json", result.CanonicalSpecJson ?? string.Empty);
        await artifacts.WriteTextAsync($"{testFolder}/repaired_spec.json", result.RepairedSpecJson ?? string.Empty);
        await events.WriteEventAsync("pipeline_step", new
        {
            test = testFolder,
            step = "spec_pipeline_done",
            preflight_ok = result.PreflightOk,
            canonicalizations = result.Canonicalizations,
            auto_repairs = result.AutoRepairs,
            preflight_error_code = result.PreflightErrorCode,
            preflight_error = result.PreflightErrorMessage
        });

        return result;
    }
}

/// <summary>
/// Settable only through its two factory methods, so each instance is either a parse error or a
/// parse success carrying preflight data.
/// </summary>
public sealed class SYSAFEN_SpecPipelineResult
{
    public bool ParseOk { get; private init; }
    public string? ParseErrorCode { get; private init; }
    public string? ParseErrorMessage { get; private init; }
    public object? ParseErrorDetails { get; private init; }

    public string? CanonicalSpecJson { get; private init; }
    public string? RepairedSpecJson { get; private init; }

    public IReadOnlyList<string> Canonicalizations { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<string> AutoRepairs { get; private init; } = Array.Empty<string>();
    public bool PreflightOk { get; private init; }
    public string? PreflightErrorCode { get; private init; }
    public string? PreflightErrorMessage { get; private init; }
    public object? PreflightErrorDetails { get; private init; }
    public IReadOnlyList<string> PreflightWarnings { get; private init; } = Array.Empty<string>();
    public IReadOnlyList<object> PreflightWarningObjects { get; private init; } = Array.Empty<object>();

    /// <summary>
    /// Spec JSON fields stay null and the lists stay empty, which is why the logging path coalesces
    /// them to empty strings.
    /// </summary>
    public static SYSAFEN_SpecPipelineResult ParseError(string errorCode, string errorMessage, object? errorDetails) =>
        new()
        {
            ParseOk = false,
            ParseErrorCode = errorCode,
            ParseErrorMessage = errorMessage,
            ParseErrorDetails = errorDetails
        };

    /// <summary>
    /// The warning collections are copied with ToArray, so the result keeps its own lists apart
    /// from the preflight object.
    /// </summary>
    public static SYSAFEN_SpecPipelineResult FromSuccess(
        string canonicalSpecJson,
        string repairedSpecJson,
        IReadOnlyList<string> canonicalizations,
        IReadOnlyList<string> autoRepairs,
        SYSAFEN_StrategySpecPreflightValidator.SYSAFEN_PreflightResult preflight) =>
        new()
        {
            ParseOk = true,
            CanonicalSpecJson = canonicalSpecJson,
            RepairedSpecJson = repairedSpecJson,
            Canonicalizations = canonicalizations,
            AutoRepairs = autoRepairs,
            PreflightOk = preflight.IsOk,
            PreflightErrorCode = preflight.ErrorCode,
            PreflightErrorMessage = preflight.ErrorMessage,
            PreflightErrorDetails = preflight.ErrorDetails,
            PreflightWarnings = preflight.Warnings.ToArray(),
            PreflightWarningObjects = preflight.WarningObjects.ToArray()
        };
}
