/*
 * Validates a DSL config tree strictly and returns its output type and expression.
 * ParseFromConfigJson checks the wrapper fields and then walks the expression recursively. Operand
 * descends into a child field with a dotted path and compares the child's type with what the
 * parent needs. ParseNode switches on kind, validates that node's own fields, and returns Bool or
 * Numeric. The Require helpers share one error form, "path: message", so the first fault met in
 * depth-first order is the one reported.
 */
using System.Text.Json;

namespace BestBackTester;

/// <summary>
/// Strict parse of a canonical DSL config (see SYSAFEN_DslIntentGuidance): checks every node's kind,
/// fields and operand types and throws a FormatException naming the JSON path of the first fault.
/// </summary>
public sealed class BBT_DslSpec
{
    /// <summary>
    /// The only two types the checker tracks. Decimal and Int output types both accept Numeric.
    /// </summary>
    private enum NodeType { Bool, Numeric }

    public string OutputType { get; }
    public JsonElement Expression { get; }

    private BBT_DslSpec(string outputType, JsonElement expression)
    {
        OutputType = outputType;
        Expression = expression;
    }

    /// <summary>
    /// Throws FormatException for any schema fault. Malformed JSON fails in JsonDocument.Parse with
    /// that parser's own exception.
    /// </summary>
    public static BBT_DslSpec ParseFromConfigJson(string configJson)
    {
        using var document = JsonDocument.Parse(configJson);
        var root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object || !root.TryGetProperty("dslSpec", out var spec) || spec.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("dslSpec", "must be an object");
        }

        // engineVersion must be the string "1". A numeric 1 is rejected here.
        RequireOneOf(spec, "dslSpec", "engineVersion", "1");
        var outputType = RequireOneOf(spec, "dslSpec", "outputType", "Bool", "Decimal", "Int");
        // Passing null accepts either type at the root. The type is checked against outputType
        // below.
        var type = Operand(spec, "dslSpec", "expression", null);

        // Bool needs a Bool expression; Int and Decimal take any numeric one.
        if ((outputType == "Bool") != (type == NodeType.Bool))
        {
            throw Invalid("dslSpec.expression", $"is {type} but outputType is {outputType}");
        }

        // The document is disposed when the method returns, so the expression is cloned to stay
        // usable afterwards.
        return new BBT_DslSpec(outputType, spec.GetProperty("expression").Clone());
    }

    /// <summary>
    /// Returns the node's result type after checking it and all its children. The path grows by
    /// field name, such as "dslSpec.expression.left.expr".
    /// </summary>
    private static NodeType ParseNode(JsonElement node, string path)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            throw Invalid(path, "must be an object");
        }

        // A missing or non-string kind becomes null, which reaches the default branch as unknown
        // kind ''.
        var kind = node.TryGetProperty("kind", out var kindEl) && kindEl.ValueKind == JsonValueKind.String ? kindEl.GetString() : null;
        switch (kind)
        {
            case "const":
                // A missing value maps to Undefined, so it gets the same error as a string or a
                // null value.
                var value = node.TryGetProperty("value", out var valueEl) ? valueEl.ValueKind : JsonValueKind.Undefined;
                return value switch
                {
                    JsonValueKind.True or JsonValueKind.False => NodeType.Bool,
                    JsonValueKind.Number => NodeType.Numeric,
                    _ => throw Invalid(path + ".value", "must be a boolean or a number")
                };

            case "source":
                // data_source must be a non-blank string. field must be one of the five price and
                // volume fields.
                if (node.TryGetProperty("data_source", out var sourceEl) && sourceEl.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(sourceEl.GetString()))
                {
                    RequireOneOf(node, path, "field", "open", "high", "low", "close", "volume");
                    return NodeType.Numeric;
                }
                throw Invalid(path + ".data_source", "must be a non-blank string");

            case "unary":
                var unaryOp = RequireOneOf(node, path, "op", "not", "neg", "abs");
                // not works on and gives Bool. neg and abs work on and give Numeric.
                var unaryType = unaryOp == "not" ? NodeType.Bool : NodeType.Numeric;
                Operand(node, path, "expr", unaryType);
                return unaryType;

            case "binary":
                var binaryOp = RequireOneOf(node, path, "op", "gt", "gte", "lt", "lte", "eq", "neq", "and", "or", "add", "sub", "mul", "div");
                // eq and neq need both sides to have the same type, whichever type the left side
                // has, and always give Bool.
                if (binaryOp is "eq" or "neq")
                {
                    Operand(node, path, "right", Operand(node, path, "left", null));
                    return NodeType.Bool;
                }

                // and and or take Bool operands. Comparisons and arithmetic take Numeric ones.
                // Only add, sub, mul and div give Numeric.
                var operandType = binaryOp is "and" or "or" ? NodeType.Bool : NodeType.Numeric;
                Operand(node, path, "left", operandType);
                Operand(node, path, "right", operandType);
                return binaryOp is "add" or "sub" or "mul" or "div" ? NodeType.Numeric : NodeType.Bool;

            case "if":
                Operand(node, path, "condition", NodeType.Bool);
                // The then branch fixes the type, else must match it, and the node takes that
                // type. For example, true then and 0 else fails at ".else: must be Bool but is
                // Numeric".
                return Operand(node, path, "else", Operand(node, path, "then", null));

            case "shift":
            case "pct_change":
                // offset.minutes must be a positive integer for both kinds.
                RequirePositiveInt(RequireObject(node, path, "offset"), path + ".offset", "minutes");
                break;

            case "rolling":
                RequireOneOf(node, path, "op", "sum", "avg", "min", "max");
                var window = RequireObject(node, path, "window");
                // minute is the only window unit accepted.
                RequireOneOf(window, path + ".window", "unit", "minute");
                RequirePositiveInt(window, path + ".window", "size");
                break;

            case "ema":
                // The period is checked before expr, so an ema with period 0 reports the period
                // first.
                RequirePositiveInt(node, path, "period");
                break;

            case "opening_range":
                RequirePositiveInt(node, path, "minutes");
                RequireOneOf(node, path, "mode", "percent_of_open", "absolute");
                break;

            case "session_value":
                RequireOneOf(node, path, "at", "open", "close");
                break;

            // Any unlisted kind, such as sma or crossover, ends here.
            default:
                throw Invalid(path + ".kind", $"unknown kind '{kind}'");
        }

        // Every indicator kind takes a numeric expr and gives a numeric value.
        Operand(node, path, "expr", NodeType.Numeric);
        return NodeType.Numeric;
    }

    private static NodeType Operand(JsonElement node, string path, string field, NodeType? expected)
    {
        // A missing child is reported at the child's own path.
        if (!node.TryGetProperty(field, out var child))
        {
            throw Invalid($"{path}.{field}", "is missing");
        }

        var type = ParseNode(child, $"{path}.{field}");
        // A null expected type accepts either type. This is how eq, neq and the then branch let
        // the first operand set the type.
        if (expected is not null && type != expected)
        {
            throw Invalid($"{path}.{field}", $"must be {expected} but is {type}");
        }

        return type;
    }

    private static string RequireOneOf(JsonElement node, string path, string field, params string[] allowed)
    {
        var value = node.TryGetProperty(field, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;
        // The match is case-sensitive. "bool" does not match "Bool".
        if (value is null || !allowed.Contains(value))
        {
            // The message lists the allowed values joined by "|", such as "must be one of
            // sum|avg|min|max".
            throw Invalid($"{path}.{field}", "must be one of " + string.Join("|", allowed));
        }

        return value;
    }

    private static JsonElement RequireObject(JsonElement node, string path, string field)
    {
        if (!node.TryGetProperty(field, out var el) || el.ValueKind != JsonValueKind.Object)
        {
            throw Invalid($"{path}.{field}", "must be an object");
        }

        return el;
    }

    private static void RequirePositiveInt(JsonElement node, string path, string field)
    {
        // TryGetInt32 also rejects fractions such as 1.5 and numbers beyond Int32 range, such as
        // 3000000000. Zero and negatives fail the final check.
        if (!node.TryGetProperty(field, out var el) || el.ValueKind != JsonValueKind.Number || !el.TryGetInt32(out var value) || value <= 0)
        {
            throw Invalid($"{path}.{field}", "must be a positive integer");
        }
    }

    /// <summary>
    /// Every fault produces the message "path: message". The tests match its start against the
    /// path.
    /// </summary>
    private static FormatException Invalid(string path, string message) => new($"{path}: {message}");
}
