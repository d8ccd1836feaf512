/*
 * Turns a strategy intent into a compact merge-mode policy spec JSON string. It also returns notes
 * that record each default it applied and each dsl_json string it parsed or could not parse. Build
 * normalizes the name and symbol and collects the DSL indicators, falling back to a single
 * always-true gate indicator when none are usable. It then passes the first indicator's key to
 * BuildScheduleTrigger and adds one condition trigger for every later indicator. The notes list is
 * shared with BuildScheduleTrigger, so it receives schedule notes as well.
 */
using System.Text;
using System.Text.Json;

namespace NordeNor;

/// <summary>
/// Deterministic, non-LLM builder: SYSAFEN_StrategyIntentV1 -> SYSAFEN_StrategySpecV1 (MCP enterprise policy v1 apply JSON).
/// </summary>
public sealed class SYSAFEN_StrategySpecBuilderFromIntent
{
    /// <summary>
    /// Never returns a null spec: every missing input is replaced by a default and recorded in
    /// Notes instead of being rejected. The only throw is for a null intent.
    /// </summary>
    public (string SpecJson, IReadOnlyList<string> Notes) Build(SYSAFEN_StrategyIntentV1 intent)
    {
        if (intent is null) throw new ArgumentNullException(nameof(intent));

        var notes = new List<string>();

        // Trimming comes before the empty check, so a name of only spaces also falls back to
        // "Strategy".
        var name = (intent.StrategyName ?? string.Empty).Trim();
        if (name.Length == 0)
        {
            name = "Strategy";
            notes.Add("Defaulted strategy_name to 'Strategy' because intent.strategy_name was empty.");
        }

        var symbol = (intent.Symbol ?? string.Empty).Trim();
        if (symbol.Length == 0)
        {
            symbol = "UNKNOWN";
            notes.Add("Defaulted symbol to 'UNKNOWN' because intent.symbol was empty.");
        }
        // Uppercasing runs after the default, so " abc " becomes "ABC" and the fallback stays
        // "UNKNOWN".
        symbol = symbol.ToUpperInvariant();

        var strategyKey = SYSAFEN_Slug.ToKey(name, "s1");

        var indicators = new List<Dictionary<string, object?>>();
        var lengthGatedIndicatorKey = "gate_all";

        // Indicator order matters: the first accepted indicator becomes the key that the schedule
        // trigger and every condition trigger depend on.
        if (intent.DslIndicators.Count > 0)
        {
            foreach (var ind in intent.DslIndicators)
            {
                var key = (ind.Key ?? string.Empty).Trim();
                var inName = (ind.Name ?? string.Empty).Trim();
                // Entries whose key is empty after trimming are dropped without a note. A dropped
                // entry never becomes the gate.
                if (key.Length == 0)
                    continue;
                if (inName.Length == 0)
                    inName = key;

                var dsl = ind.DslJson;
                // A dsl_json given as a JSON string holding an object, such as "{\"dslSpec\":{}}",
                // is parsed so the spec carries a nested object rather than an escaped string.
                if (dsl.ValueKind == JsonValueKind.String)
                {
                    var raw = dsl.GetString();
                    if (!string.IsNullOrWhiteSpace(raw))
                    {
                        try
                        {
                            using var doc = JsonDocument.Parse(raw);
                            // Clone is required because the JsonDocument is disposed when this
                            // block ends, and its root element would then be unusable during
                            // serialization.
                            dsl = doc.RootElement.Clone();
                            notes.Add($"Parsed dsl_indicators[].dsl_json for key='{key}' from string to JSON object.");
                        }
                        catch
                        {
                            // Bad JSON text does not stop the build; the original string element
                            // goes into the spec unchanged.
                            notes.Add($"Failed to parse dsl_indicators[].dsl_json for key='{key}' as JSON. Keeping string value.");
                        }
                    }
                }

                var specIndicator = new Dictionary<string, object?>
                {
                    ["key"] = key,
                    ["kind"] = "dsl",
                    ["name"] = inName,
                    ["dsl_json"] = dsl
                };

                // "expect" is written only when the intent sets it, so it never appears as a null
                // field.
                if (ind.Expect.HasValue)
                    specIndicator["expect"] = ind.Expect.Value;

                indicators.Add(specIndicator);
            }

            // Reached when dsl_indicators had entries but every key was blank, so the spec still
            // gets exactly one gate indicator.
            if (indicators.Count == 0)
            {
                notes.Add("dsl_indicators was present but no valid keys were provided; falling back to default gate indicator.");
                lengthGatedIndicatorKey = "gate_all";
                indicators.Add(BuildDefaultGateIndicator(lengthGatedIndicatorKey));
            }
            else
            {
                // The key was stored as a string in the loop above, so the cast cannot fail here.
                lengthGatedIndicatorKey = (string)indicators[0]["key"]!;
            }
        }
        else
        {
            lengthGatedIndicatorKey = "gate_all";
            indicators.Add(BuildDefaultGateIndicator(lengthGatedIndicatorKey));
        }

        // With indicators a, b and c, the triggers are t_entry_schedule on a, plus cond_b and
        // cond_c, each depending on a. Duplicate indicator keys are not merged, so they yield
        // condition triggers with the same key.
        var triggers = new List<Dictionary<string, object?>>();

        // Main schedule trigger
        triggers.Add(BuildScheduleTrigger(intent, lengthGatedIndicatorKey, notes));

        // Length condition triggers: indicator_key == true -> fire
        foreach (var ind in indicators.Skip(1))
        {
            var indKey = (string)ind["key"]!;
            triggers.Add(new Dictionary<string, object?>
            {
                ["key"] = $"cond_{indKey}",
                ["type"] = "condition",
                ["indicator_key"] = indKey,
                ["dependent_indicator_key"] = lengthGatedIndicatorKey,
                ["condition"] = "Equals",
                ["compare_to_value"] = true,
                ["target_value"] = 1,
                ["fire_type"] = 1
            });
        }

        // The leg and delete collections are always empty, so in merge mode this spec only adds or
        // updates the strategy, its indicators and its triggers.
        var spec = new Dictionary<string, object?>
        {
            ["version"] = "1",
            ["apply_mode"] = "merge",
            ["enterprise_policy"] = new Dictionary<string, object?> { ["version"] = 1 },
            ["strategy"] = new Dictionary<string, object?>
            {
                ["key"] = strategyKey,
                ["name"] = name,
                ["symbol"] = symbol,
                ["backtest_start_date"] = intent.BacktestStartDate,
                ["backtest_end_date"] = intent.BacktestEndDate
            },
            ["leg_groups"] = Array.Empty<object>(),
            ["legs"] = Array.Empty<object>(),
            ["indicators"] = indicators,
            ["triggers"] = triggers,
            ["delete_indicators"] = Array.Empty<string>(),
            ["delete_triggers"] = Array.Empty<string>(),
            ["delete_leg_groups"] = Array.Empty<string>(),
            ["delete_legs"] = Array.Empty<string>()
        };

        // JsonElement values, such as a parsed dsl_json, are written as their raw JSON. Null
        // backtest dates come out as JSON null.
        var specJson = JsonSerializer.Serialize(spec, new JsonSerializerOptions { WriteIndented = false });
        return (specJson, notes);
    }

    /// <summary>
    /// The fallback indicator is a Bool DSL whose expression is the constant true, so a trigger
    /// gated on it is never held back by an indicator.
    /// </summary>
    private static Dictionary<string, object?> BuildDefaultGateIndicator(string key) =>
        new Dictionary<string, object?>
        {
            ["key"] = key,
            ["kind"] = "dsl",
            ["name"] = "Gate",
            ["dsl_json"] = new Dictionary<string, object?>
            {
                ["dslSpec"] = new Dictionary<string, object?>
                {
                    ["engineVersion"] = "1",
                    ["outputType"] = "Bool",
                    ["expression"] = new Dictionary<string, object?>
                    {
                        ["kind"] = "const",
                        ["value"] = true
                    }
                }
            }
        };

    private static Dictionary<string, object?> BuildScheduleTrigger(
        SYSAFEN_StrategyIntentV1 intent,
        string indicatorKey,
        List<string> notes)
    {
        var schedule = intent.Schedule;

        // Each schedule field falls back on its own: a schedule with only times_of_day still takes
        // its dates from the backtest range and uses the default bitmask and fire type.
        var from = schedule?.FromDate ?? intent.BacktestStartDate;
        var to = schedule?.ToDate ?? intent.BacktestEndDate;
        var bitmask = schedule?.WeekdayBitmask ?? 62; // Mon..Fri
        var fireType = schedule?.FireType ?? 3;
        IReadOnlyList<string> times = schedule?.TimesOfDay ?? Array.Empty<string>();
        if (times.Count == 0)
        {
            times = new[] { "10:30" };
            notes.Add("Defaulted schedule.times_of_day to ['10:30'] because none was provided.");
        }

        // Missing dates only add a note; the trigger is still built with null or blank from_date
        // and to_date.
        if (string.IsNullOrWhiteSpace(from) || string.IsNullOrWhiteSpace(to))
        {
            notes.Add("schedule.from_date/to_date missing; Preflight may allow it, but the spec is less reproducible.");
        }

        return new Dictionary<string, object?>
        {
            ["key"] = "t_entry_schedule",
            ["type"] = "weekday",
            ["indicator_key"] = indicatorKey,
            ["from_date"] = from,
            ["to_date"] = to,
            ["weekday_bitmask"] = bitmask,
            ["times_of_day"] = times,
            ["fire_type"] = fireType
        };
    }
}
