/*
 * Parses spec JSON text and checks only its structure. On success it returns a
 * SYSAFEN_StrategySpecV1 that wraps the root element; on failure it returns an error code, a
 * message and a {path} object. TryParseV1 first parses the text, then FindShapeError applies its
 * rules in a fixed order and stops at the first one that fails. The path it reports is a JSON
 * Pointer into the spec, with "" meaning the whole document.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json;

namespace SYSAFEN_McpServer.Specs;

/// <summary>
/// Checks the shape of a spec v1 (the one SYSAFEN_StrategySpecBuilderFromIntent writes); what the
/// values mean is the preflight validator's part.
/// </summary>
public sealed class SYSAFEN_StrategySpecParser
{
    /// <summary>
    /// These top-level fields are optional, but any that is present must be a JSON array.
    /// </summary>
    private static readonly string[] ArrayFields =
    {
        "leg_groups", "legs", "indicators", "triggers", "delete_indicators", "delete_triggers", "delete_leg_groups", "delete_legs"
    };

    /// <summary>
    /// On failure errorDetails is {path} with the JSON Pointer of the faulty part.
    /// </summary>
    public bool TryParseV1(
        string specJson,
        [NotNullWhen(true)] out SYSAFEN_StrategySpecV1? spec,
        out string? errorCode,
        out string? errorMessage,
        out object? errorDetails)
    {
        // Every out value is cleared up front, so each return path leaves all four defined.
        spec = null;
        errorCode = null;
        errorMessage = null;
        errorDetails = null;

        JsonElement root;
        try
        {
            using var document = JsonDocument.Parse(specJson);
            // The clone is required because the document is disposed when the using block ends,
            // and elements of a disposed JsonDocument throw when read.
            root = document.RootElement.Clone();
        }
        catch (JsonException ex)
        {
            (errorCode, errorMessage, errorDetails) = ("SPEC_PARSE_ERROR", "Spec is not valid JSON: " + ex.Message, new { path = "" });
            return false;
        }

        if (FindShapeError(root) is { } error)
        {
            (errorCode, errorMessage, errorDetails) = (error.Code, error.Message, new { path = error.Path });
            return false;
        }

        spec = new SYSAFEN_StrategySpecV1(root);
        return true;
    }

    private static (string Code, string Message, string Path)? FindShapeError(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
            return ("SPEC_PARSE_ERROR", "Spec root must be a JSON object.", "");

        if (SYSAFEN_StrategySpecV1.ReadString(root, "version") != "1")
            return ("SPEC_VERSION_UNSUPPORTED", "Only spec version \"1\" is supported.", "/version");

        if (!root.TryGetProperty("strategy", out var strategy) || string.IsNullOrWhiteSpace(SYSAFEN_StrategySpecV1.ReadString(strategy, "key")))
            return ("SPEC_PARSE_ERROR", "strategy must be an object with a non-blank key.", "/strategy");

        foreach (var field in ArrayFields)
        {
            // A field present as null fails here too, since Null is not Array; for example "legs":
            // null gives the path "/legs".
            if (root.TryGetProperty(field, out var array) && array.ValueKind != JsonValueKind.Array)
                return ("SPEC_PARSE_ERROR", $"{field} must be an array.", "/" + field);
        }

        // Only entries of these two arrays must have keys. The array check above has already run,
        // so EnumerateArray cannot fail on a present field. For example, a third trigger with no
        // key gives the path "/triggers/2/key".
        foreach (var field in new[] { "indicators", "triggers" })
        {
            if (!root.TryGetProperty(field, out var items))
                continue;

            var index = 0;
            foreach (var item in items.EnumerateArray())
            {
                if (string.IsNullOrWhiteSpace(SYSAFEN_StrategySpecV1.ReadString(item, "key")))
                    return ("SPEC_PARSE_ERROR", $"Every entry of {field} needs a non-blank key.", $"/{field}/{index}/key");
                index++;
            }
        }

        // Null means the shape is acceptable, and TryParseV1 then builds the spec.
        return null;
    }
}
