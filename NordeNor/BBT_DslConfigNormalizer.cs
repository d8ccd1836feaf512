using System.Text.Json;
using System.Text.Json.Nodes;

namespace BBT_McpServer.Specs;

/// <summary>
/// Lenient first step of DSL preflight: brings a dsl_json into the canonical wrapper
/// {"dslSpec":{"engineVersion":"1","outputType":...,"expression":{...}}}. Whatever it does not
/// recognise passes through unchanged, for BBT_DslSpec to judge.
/// </summary>
public static class BBT_DslConfigNormalizer
{
    // The fields of an expression node that hold child nodes.
    private static readonly string[] ChildFields = { "expr", "left", "right", "condition", "then", "else" };

    public static string NormalizeDslConfigJson(JsonElement config)
    {
        if (JsonNode.Parse(config.GetRawText()) is not JsonObject root)
        {
            return config.GetRawText();
        }

        // A root without a dslSpec object but with an expression is the dslSpec body itself.
        if (root["dslSpec"] is not JsonObject dslSpec)
        {
            if (!root.ContainsKey("expression"))
            {
                return root.ToJsonString();
            }

            dslSpec = root;
            root = new JsonObject { ["dslSpec"] = dslSpec };
        }

        var engineVersion = dslSpec["engineVersion"];
        if (engineVersion is null || (engineVersion.GetValueKind() == JsonValueKind.Number && engineVersion.GetValue<decimal>() == 1))
        {
            dslSpec["engineVersion"] = "1";
        }

        NormalizeNode(dslSpec["expression"]);
        return root.ToJsonString();
    }

    /// <summary>
    /// A node written with "type" and no "kind" gets that value as its "kind".
    /// </summary>
    private static void NormalizeNode(JsonNode? node)
    {
        if (node is not JsonObject obj)
        {
            return;
        }

        if (!obj.ContainsKey("kind") && obj["type"] is JsonNode type)
        {
            obj.Remove("type");
            obj["kind"] = type;
        }

        foreach (var field in ChildFields)
        {
            NormalizeNode(obj[field]);
        }
    }
}
