using System.Text.Json.Nodes;
using SYSAFEN_McpServer.Specs.Validation;

namespace SYSAFEN_McpServer.Specs;

/// <summary>
/// Applies the fix_suggestions of a failed preflight ({op: "replace", path: JSON Pointer, value})
/// to the spec.
/// </summary>
public static class SYSAFEN_StrategySpecAutoRepair
{
    /// <summary>
    /// False when preflight is ok or no suggestion applies; each applied change adds one note such as
    /// "INVALID_TIME_OF_DAY: /triggers/0/times_of_day/0 '9:30' -> '09:30'".
    /// </summary>
    public static bool TryApplyFixSuggestions(
        SYSAFEN_StrategySpecV1 spec,
        SYSAFEN_StrategySpecPreflightValidator.SYSAFEN_PreflightResult preflight,
        out string repairedSpecJson,
        out IReadOnlyList<string> notes)
    {
        repairedSpecJson = spec.RootRaw.GetRawText();
        var applied = new List<string>();
        notes = applied;

        if (preflight.IsOk || preflight.ErrorDetails is not JsonObject details || details["fix_suggestions"] is not JsonArray fixes)
            return false;

        var root = JsonNode.Parse(repairedSpecJson)!;
        foreach (var fix in fixes)
        {
            var path = fix?["path"]?.GetValue<string>();
            if (fix?["op"]?.GetValue<string>() != "replace" || path is null || !path.StartsWith('/'))
                continue;

            // JSON Pointer: "/"-separated segments, with ~1 for "/" and ~0 for "~".
            var segments = path[1..].Split('/').Select(s => s.Replace("~1", "/").Replace("~0", "~")).ToArray();
            var parent = root;
            foreach (var segment in segments[..^1])
                parent = parent is JsonArray items ? items[int.Parse(segment)] : parent?[segment];

            var value = fix["value"]?.DeepClone();
            JsonNode? old;
            if (parent is JsonArray array)
            {
                var index = int.Parse(segments[^1]);
                old = array[index]?.DeepClone();
                array[index] = value;
            }
            else if (parent is JsonObject obj)
            {
                old = obj[segments[^1]]?.DeepClone();
                obj[segments[^1]] = value;
            }
            else
            {
                continue;
            }

            applied.Add($"{preflight.ErrorCode}: {path} {Show(old)} -> {Show(value)}");
        }

        if (applied.Count == 0)
            return false;

        repairedSpecJson = root.ToJsonString();
        return true;
    }

    private static string Show(JsonNode? value) =>
        value is JsonValue v && v.TryGetValue<string>(out var text) ? $"'{text}'" : value?.ToJsonString() ?? "null";
}
