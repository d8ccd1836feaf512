/*
 * Scores one executed test case against the optional checks map of its test case. Evaluate applies
 * six fixed checks in order and appends the check's key to a failure list when a limit is exceeded
 * or an expected value is missing. An absent check is skipped, except must_preflight_ok, which
 * defaults to true. Check values arrive as raw objects, usually JsonElement, so the Read helpers
 * accept native values or JSON elements and return null for anything unusable. The spec helpers
 * reparse SpecJson for each check and treat unparsable JSON as absent data.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace NordeNor;

public sealed class SYSAFEN_PromptEvalEvaluator
{
    public SYSAFEN_PromptEvalEvalResult Evaluate(
        SYSAFEN_PromptEvalTestCase testCase,
        SYSAFEN_PromptEvalTestExecutionResult execution)
    {
        if (testCase == null) throw new ArgumentNullException(nameof(testCase));
        if (execution == null) throw new ArgumentNullException(nameof(execution));

        var failed = new List<string>();

        // The default of true means a test without this key still fails when preflight did not
        // succeed. It must be set to false explicitly to be disabled.
        var mustPreflightOk = ReadBool(testCase.Checks, "must_preflight_ok") ?? true;
        if (mustPreflightOk && !execution.PreflightOk)
        {
            failed.Add("must_preflight_ok");
        }

        var maxAutoRepairs = ReadInt(testCase.Checks, "max_auto_repairs");
        // The comparison is strictly greater. With max 2, two repairs pass and three fail.
        if (maxAutoRepairs != null && execution.AutoRepairCount > maxAutoRepairs.Value)
        {
            failed.Add("max_auto_repairs");
        }

        var maxCanonicalizations = ReadInt(testCase.Checks, "max_canonicalizations");
        if (maxCanonicalizations != null && execution.CanonicalizationCount > maxCanonicalizations.Value)
        {
            failed.Add("max_canonicalizations");
        }

        var mustMatchSymbol = ReadString(testCase.Checks, "must_match_symbol");
        // An expected symbol that is whitespace-only disables this check.
        if (!string.IsNullOrWhiteSpace(mustMatchSymbol))
        {
            var actualSymbol = TryReadSpecStrategySymbol(execution.SpecJson);
            // Both sides are trimmed and compared ignoring case. A missing spec, strategy or
            // symbol yields null, which never equals a non-empty expected value, so the check
            // fails.
            if (!string.Equals(actualSymbol?.Trim(), mustMatchSymbol.Trim(), StringComparison.OrdinalIgnoreCase))
            {
                failed.Add("must_match_symbol");
            }
        }

        var minIndicators = ReadInt(testCase.Checks, "min_indicators");
        if (minIndicators != null)
        {
            // A missing or unreadable spec counts as 0 entries. Any minimum above 0 then fails,
            // while a minimum of 0 always passes.
            var actualCount = TryReadSpecArrayLength(execution.SpecJson, "indicators");
            if (actualCount < minIndicators.Value)
            {
                failed.Add("min_indicators");
            }
        }

        var minTriggers = ReadInt(testCase.Checks, "min_triggers");
        if (minTriggers != null)
        {
            var actualCount = TryReadSpecArrayLength(execution.SpecJson, "triggers");
            if (actualCount < minTriggers.Value)
            {
                failed.Add("min_triggers");
            }
        }

        // Pass is derived from the list, so adding a check only requires appending its name.
        return new SYSAFEN_PromptEvalEvalResult(failed.Count == 0, failed);
    }

    /// <summary>
    /// A string such as "true" or "False" is parsed with bool.TryParse. A number such as 1 yields
    /// null, which leaves must_preflight_ok at its default.
    /// </summary>
    private static bool? ReadBool(Dictionary<string, object?>? checks, string key)
    {
        if (checks == null || !checks.TryGetValue(key, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is bool b)
        {
            return b;
        }

        if (raw is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.True) return true;
            if (je.ValueKind == JsonValueKind.False) return false;
            if (je.ValueKind == JsonValueKind.String && bool.TryParse(je.GetString(), out var bb)) return bb;
        }

        return null;
    }

    /// <summary>
    /// A numeric string such as "3" is accepted. A JSON number with a fraction or outside the Int32
    /// range yields null, which disables the check.
    /// </summary>
    private static int? ReadInt(Dictionary<string, object?>? checks, string key)
    {
        if (checks == null || !checks.TryGetValue(key, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is int i)
        {
            return i;
        }

        if (raw is long l)
        {
            return (int)l;
        }

        if (raw is JsonElement je)
        {
            if (je.ValueKind == JsonValueKind.Number && je.TryGetInt32(out var ii)) return ii;
            if (je.ValueKind == JsonValueKind.String && int.TryParse(je.GetString(), out var ss)) return ss;
        }

        return null;
    }

    /// <summary>
    /// A non-string value, such as a JSON number, yields null, so a numeric symbol disables
    /// must_match_symbol.
    /// </summary>
    private static string? ReadString(Dictionary<string, object?>? checks, string key)
    {
        if (checks == null || !checks.TryGetValue(key, out var raw) || raw == null)
        {
            return null;
        }

        if (raw is string s)
        {
            return s;
        }

        if (raw is JsonElement je && je.ValueKind == JsonValueKind.String)
        {
            return je.GetString();
        }

        return null;
    }

    /// <summary>
    /// Returns a value only for a root object holding a "strategy" object with a string "symbol". A
    /// root that is not an object makes TryGetProperty throw, and the catch turns that into null,
    /// as it does for parse errors.
    /// </summary>
    private static string? TryReadSpecStrategySymbol(string? specJson)
    {
        if (string.IsNullOrWhiteSpace(specJson))
        {
            return null;
        }

        try
        {
            using var doc = JsonDocument.Parse(specJson);

            if (!doc.RootElement.TryGetProperty("strategy", out var strategy) || strategy.ValueKind != JsonValueKind.Object)
            {
                return null;
            }

            if (!strategy.TryGetProperty("symbol", out var symbolEl) || symbolEl.ValueKind != JsonValueKind.String)
            {
                return null;
            }

            return symbolEl.GetString();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Mirrors the symbol reader and returns 0 instead of null for every missing, mistyped or
    /// unparsable case.
    /// </summary>
    private static int TryReadSpecArrayLength(string? specJson, string arrayName)
    {
        if (string.IsNullOrWhiteSpace(specJson))
        {
            return 0;
        }

        try
        {
            using var doc = JsonDocument.Parse(specJson);

            if (!doc.RootElement.TryGetProperty(arrayName, out var arr) || arr.ValueKind != JsonValueKind.Array)
            {
                return 0;
            }

            return arr.GetArrayLength();
        }
        catch
        {
            return 0;
        }
    }
}
