/*
 * Checks a DSL JSON string by parsing it, normalizing it and then parsing the result as a DSL
 * spec. Any exception message is reported as the error instead of being thrown.
 */
using System.Text.Json;
using BBT_McpServer.Specs;
using BestBackTester;

namespace NordeNor;

public static class SYSAFEN_DslPreflight
{
    public static bool TryValidateAndNormalize(string dslJson, out string normalizedDslJson, out string error)
    {
        normalizedDslJson = dslJson ?? string.Empty;
        error = null;
        if (string.IsNullOrWhiteSpace(dslJson))
        {
            error = "dsl_json is empty.";
            return false;
        }

        try
        {
            using var document = JsonDocument.Parse(dslJson);
            // Cloned so the element stays usable after the JsonDocument is disposed.
            var clone = document.RootElement.Clone();

            // If the spec parse below fails, the out value already holds this normalized text
            // rather than the input.
            normalizedDslJson = BBT_DslConfigNormalizer.NormalizeDslConfigJson(clone);

            // Throws if invalid.
            BBT_DslSpec.ParseFromConfigJson(normalizedDslJson);
            return true;
        }
        catch (Exception ex)
        {
            error = ex.Message;
            return false;
        }
    }
}
