using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using NordeNor;

namespace SYSAFEN_McpServer.Specs;

/// <summary>
/// Rewrites that bring equivalent specs to one canonical form. Each returns true only when it
/// changed something, with one note per change naming the keys it changed.
/// </summary>
public static class SYSAFEN_StrategySpecCanonicalizer
{
    // A time of day inside a key or name: "t_1030", "entry_10_30", "exit 15:45".
    private static readonly Regex TimeInName = new(@"(?<!\d)([01]?\d|2[0-3])[:_]?([0-5]\d)(?!\d)");

    /// <summary>
    /// Of several gates (dsl indicators whose expression is the constant true), the first stays;
    /// the others are deleted and triggers that used them point at the first.
    /// </summary>
    public static bool TryCanonicalizeRedundantGateIndicators(string specJson, out string canonicalJson, out IReadOnlyList<string> notes) =>
        Rewrite(specJson, out canonicalJson, out notes, (root, changes) =>
        {
            var indicators = Items(root, "indicators");
            var gates = indicators.Where(IsGate).ToList();
            var kept = Text(gates.FirstOrDefault()?["key"]);
            foreach (var gate in gates.Skip(1))
            {
                var key = Text(gate!["key"]);
                indicators.Remove(gate);
                foreach (var trigger in Items(root, "triggers").OfType<JsonObject>())
                {
                    foreach (var field in new[] { "indicator_key", "dependent_indicator_key" })
                    {
                        if (string.Equals(Text(trigger[field]), key, StringComparison.OrdinalIgnoreCase))
                            trigger[field] = kept;
                    }
                }
                changes.Add($"Removed redundant gate indicator '{key}'; its triggers now use '{kept}'.");
            }
        });

    /// <summary>
    /// An every_minute trigger named like a time of day becomes a weekday trigger at that time.
    /// </summary>
    public static bool TryCanonicalizeEveryMinuteScheduleNamedLikeTimeToWeekdayPoint(string specJson, out string canonicalJson, out IReadOnlyList<string> notes) =>
        Rewrite(specJson, out canonicalJson, out notes, (root, changes) =>
        {
            foreach (var trigger in Items(root, "triggers").OfType<JsonObject>())
            {
                if (!string.Equals(Text(trigger["type"]), "every_minute", StringComparison.OrdinalIgnoreCase))
                    continue;

                var match = new[] { Text(trigger["key"]), Text(trigger["name"]) }
                    .Select(name => TimeInName.Match(name ?? string.Empty))
                    .FirstOrDefault(m => m.Success);
                if (match is null)
                    continue;

                var time = $"{int.Parse(match.Groups[1].Value):00}:{match.Groups[2].Value}";
                trigger["type"] = "weekday";
                trigger["times_of_day"] = new JsonArray(time);
                trigger["weekday_bitmask"] ??= 62;
                changes.Add($"Trigger '{Text(trigger["key"])}': every_minute named like a time became a weekday trigger at {time}.");
            }
        });

    /// <summary>
    /// Weekday triggers that differ only in their times merge into the first, which takes the union
    /// of their times in order of first appearance.
    /// </summary>
    public static bool TryCanonicalizeRedundantScheduleHosts(string specJson, out string canonicalJson, out IReadOnlyList<string> notes) =>
        Rewrite(specJson, out canonicalJson, out notes, (root, changes) =>
        {
            var triggers = Items(root, "triggers");
            var hosts = new Dictionary<string, JsonObject>();
            foreach (var trigger in triggers.OfType<JsonObject>().Where(IsWeekday).ToList())
            {
                var identity = string.Join("|", new[] { "indicator_key", "from_date", "to_date", "weekday_bitmask", "fire_type" }
                    .Select(field => trigger[field]?.ToJsonString() ?? "null"));
                if (!hosts.TryGetValue(identity, out var host))
                {
                    hosts[identity] = trigger;
                    continue;
                }

                if (host["times_of_day"] is not JsonArray times)
                    host["times_of_day"] = times = new JsonArray();
                foreach (var time in Items(trigger, "times_of_day"))
                {
                    if (!times.Any(t => t?.ToJsonString() == time?.ToJsonString()))
                        times.Add(time?.DeepClone());
                }

                triggers.Remove(trigger);
                changes.Add($"Merged schedule trigger '{Text(trigger["key"])}' into '{Text(host["key"])}'.");
            }
        });

    /// <summary>
    /// Where the spec has leg groups, a weekday exit trigger with one time is removed and that time
    /// becomes the early_exit_time of each leg group that has none.
    /// </summary>
    public static bool TryCanonicalizeExitTimeTriggersToLegGroupEarlyExit(string specJson, out string canonicalJson, out IReadOnlyList<string> notes) =>
        Rewrite(specJson, out canonicalJson, out notes, (root, changes) =>
        {
            var legGroups = Items(root, "leg_groups").OfType<JsonObject>().ToList();
            if (legGroups.Count == 0)
                return;

            var triggers = Items(root, "triggers");
            foreach (var trigger in triggers.OfType<JsonObject>().Where(IsWeekday).ToList())
            {
                var key = Text(trigger["key"]) ?? string.Empty;
                var times = Items(trigger, "times_of_day");
                if (times.Count != 1 || !(key.StartsWith("exit", StringComparison.OrdinalIgnoreCase) || key.StartsWith("t_exit", StringComparison.OrdinalIgnoreCase)))
                    continue;

                triggers.Remove(trigger);
                var groups = legGroups.Where(g => g["early_exit_time"] is null).ToList();
                foreach (var group in groups)
                    group["early_exit_time"] = times[0]?.DeepClone();
                changes.Add($"Exit trigger '{key}' at {Text(times[0])} became early_exit_time of leg groups [{string.Join(", ", groups.Select(g => Text(g["key"])))}].");
            }
        });

    private static bool Rewrite(string specJson, out string canonicalJson, out IReadOnlyList<string> notes, Action<JsonObject, List<string>> rewrite)
    {
        var changes = new List<string>();
        var root = JsonNode.Parse(specJson) as JsonObject;
        if (root is not null)
            rewrite(root, changes);

        notes = changes;
        canonicalJson = changes.Count > 0 ? root!.ToJsonString() : specJson;
        return changes.Count > 0;
    }

    private static bool IsGate(JsonNode? indicator)
    {
        if (!string.Equals(Text(indicator?["kind"]), "dsl", StringComparison.OrdinalIgnoreCase))
            return false;

        // Only a DSL that passes preflight counts; its normalized form has the expression at a fixed place.
        var dsl = indicator!["dsl_json"];
        if (!SYSAFEN_DslPreflight.TryValidateAndNormalize(Text(dsl) ?? dsl?.ToJsonString() ?? string.Empty, out var normalized, out _))
            return false;

        var expression = JsonNode.Parse(normalized)?["dslSpec"]?["expression"];
        return Text(expression?["kind"]) == "const" && expression?["value"]?.GetValueKind() == JsonValueKind.True;
    }

    private static bool IsWeekday(JsonObject trigger) =>
        string.Equals(Text(trigger["type"]), "weekday", StringComparison.OrdinalIgnoreCase);

    private static JsonArray Items(JsonObject obj, string property) =>
        obj[property] as JsonArray ?? new JsonArray();

    private static string? Text(JsonNode? node) =>
        node is JsonValue value && value.TryGetValue<string>(out var text) ? text : null;
}
