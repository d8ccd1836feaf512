/*
 * Checks a structurally parsed spec against content rules in a fixed order: the strategy symbol,
 * duplicate keys, DSL indicators, trigger-to-indicator references and then weekday trigger
 * schedules. The first failing rule ends the run and becomes the result's error. Missing schedule
 * dates only add warnings, which Validate collects in two parallel lists passed into FindError.
 * Error turns (path, value) pairs into "replace" operations.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NordeNor;

namespace SYSAFEN_McpServer.Specs.Validation;

/// <summary>
/// Server-side preflight of a parsed spec. The first failing rule gives the error; its details are
/// {path, fix_suggestions}, where fix_suggestions holds JSON-Patch style replacements given only
/// where the fix is certain.
/// </summary>
public sealed class SYSAFEN_StrategySpecPreflightValidator
{
    /// <summary>
    /// This is strict 24-hour HH:mm with a two-digit hour, so "09:30" passes and "9:30" does not.
    /// </summary>
    private static readonly Regex TimeOfDay = new(@"^([01]\d|2[0-3]):[0-5]\d$");
    /// <summary>
    /// This accepts near-misses: a one-digit hour with ":" or ".", or four digits with no
    /// separator. For example, "9.05" gives h=9 and m=05, and "0930" gives h=09 and m=30.
    /// </summary>
    private static readonly Regex LooseTimeOfDay = new(@"^(?<h>[01]?\d|2[0-3])[:.](?<m>[0-5]\d)$|^(?<h>[01]\d|2[0-3])(?<m>[0-5]\d)$");

    public sealed class SYSAFEN_PreflightResult
    {
        /// <summary>
        /// IsOk depends only on ErrorCode, so a passing result can still carry warnings.
        /// </summary>
        public bool IsOk => ErrorCode is null;
        public string? ErrorCode { get; init; }
        public string? ErrorMessage { get; init; }
        public object? ErrorDetails { get; init; }
        public IReadOnlyList<string> Warnings { get; init; } = Array.Empty<string>();
        /// <summary>
        /// This holds the same warnings as Warnings, in the same order, with a code and a path
        /// added to each.
        /// </summary>
        public IReadOnlyList<object> WarningObjects { get; init; } = Array.Empty<object>();
    }

    private sealed record PreflightError(string Code, string Message, string Path, JsonArray Fixes);

    public SYSAFEN_PreflightResult Validate(SYSAFEN_StrategySpecV1 spec)
    {
        var warnings = new List<string>();
        var warningObjects = new List<object>();
        // Warnings from weekday triggers checked before a failing rule are kept in the result
        // alongside the error.
        var error = FindError(spec.RootRaw, warnings, warningObjects);

        return new SYSAFEN_PreflightResult
        {
            ErrorCode = error?.Code,
            ErrorMessage = error?.Message,
            ErrorDetails = error is null ? null : new JsonObject { ["path"] = error.Path, ["fix_suggestions"] = error.Fixes },
            Warnings = warnings,
            WarningObjects = warningObjects
        };
    }

    private static PreflightError? FindError(JsonElement root, List<string> warnings, List<object> warningObjects)
    {
        // GetProperty throws if "strategy" is absent, so this relies on the spec having passed the
        // parser's shape check.
        var symbol = SYSAFEN_StrategySpecV1.ReadString(root.GetProperty("strategy"), "symbol");
        // The value is trimmed and compared case-insensitively, so " unknown " is rejected as
        // missing.
        if (string.IsNullOrWhiteSpace(symbol) || symbol.Trim().Equals("UNKNOWN", StringComparison.OrdinalIgnoreCase))
            return Error("STRATEGY_SYMBOL_MISSING", "strategy.symbol is missing: name the traded symbol.", "/strategy/symbol");

        var indicators = Items(root, "indicators");
        var triggers = Items(root, "triggers");

        foreach (var (items, name, code) in new[] { (indicators, "indicators", "DUPLICATE_INDICATOR_KEY"), (triggers, "triggers", "DUPLICATE_TRIGGER_KEY") })
        {
            // Keys are compared case-insensitively, so "RSI" and "rsi" clash. The path points at
            // the later entry, and indicators are checked in full before triggers.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < items.Length; i++)
            {
                // The null-forgiving operator relies on the parser having required a non-blank key
                // on every indicator and trigger.
                var key = SYSAFEN_StrategySpecV1.ReadString(items[i], "key")!;
                if (!seen.Add(key))
                    return Error(code, $"Duplicate key '{key}' in {name}.", $"/{name}/{i}/key");
            }
        }

        for (var i = 0; i < indicators.Length; i++)
        {
            if (!string.Equals(SYSAFEN_StrategySpecV1.ReadString(indicators[i], "kind"), "dsl", StringComparison.OrdinalIgnoreCase))
                continue;

            // dsl_json may be the DSL object itself or a JSON string holding it.
            var dsl = indicators[i].TryGetProperty("dsl_json", out var dslEl) ? dslEl : default;
            // A string gives its contents and an object gives its raw JSON. Any other kind,
            // including a missing dsl_json, gives null and is passed on as an empty string. The
            // normalized output is discarded.
            var rawDsl = dsl.ValueKind == JsonValueKind.String ? dsl.GetString() : dsl.ValueKind == JsonValueKind.Object ? dsl.GetRawText() : null;
            if (!SYSAFEN_DslPreflight.TryValidateAndNormalize(rawDsl ?? string.Empty, out _, out var dslError))
            {
                var key = SYSAFEN_StrategySpecV1.ReadString(indicators[i], "key");
                return Error("DSL_INVALID", $"Indicator '{key}': {dslError}", $"/indicators/{i}/dsl_json");
            }
        }

        var indicatorKeys = indicators.Select(x => SYSAFEN_StrategySpecV1.ReadString(x, "key")!).ToHashSet(StringComparer.OrdinalIgnoreCase);
        for (var i = 0; i < triggers.Length; i++)
        {
            foreach (var field in new[] { "indicator_key", "dependent_indicator_key" })
            {
                var reference = SYSAFEN_StrategySpecV1.ReadString(triggers[i], field);
                // A missing or blank reference is allowed. Each trigger checks indicator_key
                // before dependent_indicator_key.
                if (!string.IsNullOrWhiteSpace(reference) && !indicatorKeys.Contains(reference))
                    return Error("UNKNOWN_INDICATOR_KEY", $"Trigger '{SYSAFEN_StrategySpecV1.ReadString(triggers[i], "key")}' references unknown indicator '{reference}'.", $"/triggers/{i}/{field}");
            }
        }

        for (var i = 0; i < triggers.Length; i++)
        {
            var trigger = triggers[i];
            if (!string.Equals(SYSAFEN_StrategySpecV1.ReadString(trigger, "type"), "weekday", StringComparison.OrdinalIgnoreCase))
                continue;

            var path = $"/triggers/{i}";
            var key = SYSAFEN_StrategySpecV1.ReadString(trigger, "key");

            // The value must be a JSON number that fits an int and lies between 1 and 127, so 0,
            // 128, 3.5 and "62" all fail. The suggested fix is always 62, whatever the input was.
            if (!(trigger.TryGetProperty("weekday_bitmask", out var mask) && mask.ValueKind == JsonValueKind.Number && mask.TryGetInt32(out var bits) && bits is >= 1 and <= 127))
                return Error("INVALID_WEEKDAY_BITMASK", $"Trigger '{key}': weekday_bitmask must be 1..127 (62 = Mon..Fri).", path + "/weekday_bitmask", (path + "/weekday_bitmask", 62));

            var times = Items(trigger, "times_of_day");
            // A times_of_day that is missing, not an array or empty fails here, with no fix
            // offered.
            if (times.Length == 0)
                return Error("INVALID_TIME_OF_DAY", $"Trigger '{key}': times_of_day must list at least one HH:mm time.", path + "/times_of_day");

            for (var j = 0; j < times.Length; j++)
            {
                // A non-string entry gets null text, so it fails and receives no fix.
                var text = times[j].ValueKind == JsonValueKind.String ? times[j].GetString()! : null;
                if (text is not null && TimeOfDay.IsMatch(text))
                    continue;

                var timePath = $"{path}/times_of_day/{j}";
                var loose = text is null ? Match.Empty : LooseTimeOfDay.Match(text);
                // The fix zero-pads the hour, so "9:05" becomes "09:05". An entry such as "25:00"
                // matches neither pattern and gets an empty fix list.
                var fix = loose.Success
                    ? new[] { (timePath, (JsonNode?)$"{int.Parse(loose.Groups["h"].Value):00}:{loose.Groups["m"].Value}") }
                    : Array.Empty<(string, JsonNode?)>();
                return Error("INVALID_TIME_OF_DAY", $"Trigger '{key}': times_of_day entry {times[j].GetRawText()} is not HH:mm.", timePath, fix);
            }

            // A null or blank date counts as missing, as the builder leaves it when the intent has none.
            var dates = new Dictionary<string, DateOnly?>();
            foreach (var field in new[] { "from_date", "to_date" })
            {
                dates[field] = null;
                // A date that is missing, null or blank stays null and is not validated.
                if (!trigger.TryGetProperty(field, out var dateEl) || dateEl.ValueKind == JsonValueKind.Null || (dateEl.ValueKind == JsonValueKind.String && string.IsNullOrWhiteSpace(dateEl.GetString())))
                    continue;

                // A number also fails, as does text with a single-digit month or day, because the
                // format must match exactly.
                if (dateEl.ValueKind != JsonValueKind.String || !DateOnly.TryParseExact(dateEl.GetString(), "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
                    return Error("INVALID_DATE", $"Trigger '{key}': {field} {dateEl.GetRawText()} is not yyyy-MM-dd.", $"{path}/{field}");
                dates[field] = date;
            }

            if (dates["from_date"] is { } from && dates["to_date"] is { } to)
            {
                // Equal dates are allowed. The fix swaps the two values.
                if (from > to)
                    return Error("INVALID_DATE_RANGE", $"Trigger '{key}': from_date is after to_date.", path,
                        (path + "/from_date", to.ToString("yyyy-MM-dd")), (path + "/to_date", from.ToString("yyyy-MM-dd")));
            }
            else
            {
                // The warning fires when either date is missing, not only when both are.
                var message = $"Trigger '{key}' has no from_date/to_date; the schedule is less reproducible.";
                warnings.Add(message);
                warningObjects.Add(new { code = "SCHEDULE_DATES_MISSING", path, message });
            }
        }

        return null;
    }

    /// <summary>
    /// Returns an empty array when the property is missing or is not an array, so callers can loop
    /// over the result without checks.
    /// </summary>
    private static JsonElement[] Items(JsonElement obj, string property) =>
        obj.TryGetProperty(property, out var array) && array.ValueKind == JsonValueKind.Array ? array.EnumerateArray().ToArray() : Array.Empty<JsonElement>();

    /// <summary>
    /// Each fix becomes {"op":"replace","path":…,"value":…}, and no fixes gives an empty array.
    /// </summary>
    private static PreflightError Error(string code, string message, string path, params (string Path, JsonNode? Value)[] fixes) =>
        new(code, message, path, new JsonArray(fixes.Select(f => (JsonNode?)new JsonObject { ["op"] = "replace", ["path"] = f.Path, ["value"] = f.Value }).ToArray()));
}
