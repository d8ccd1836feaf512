/*
 * Checks SYSAFEN_DslPreflight.TryValidateAndNormalize on DSL configs built from JSON fragments.
 * The string helpers nest node JSON into larger nodes and finally into the dslSpec wrapper, so
 * each test case reads as an expression tree. Valid recipes must pass. A bare body using "type"
 * fields must come back in the wrapped, "kind"-based form. Invalid trees must fail with an error
 * that begins with the JSON path of the fault.
 */
using NordeNor;

namespace NordeNor.Tests;

public class DslPreflightTests
{
    /// <summary>
    /// A numeric source node that reads the close field. Ema8 and Ema21 nest it as their expr.
    /// </summary>
    private const string Close = """{"kind":"source","data_source":"SPX_MINUTE","field":"close"}""";
    private const string Ema8 = """{"kind":"ema","expr":""" + Close + ""","period":8}""";
    private const string Ema21 = """{"kind":"ema","expr":""" + Close + ""","period":21}""";

    /// <summary>
    /// Wraps expr in a shift node with a one-minute offset. For example, Shift(Ema8) gives
    /// {"kind":"shift","expr":&lt;Ema8&gt;,"offset":{"minutes":1}}.
    /// </summary>
    private static string Shift(string expr) => """{"kind":"shift","expr":""" + expr + ""","offset":{"minutes":1}}""";
    private static string Binary(string op, string left, string right) => "{\"kind\":\"binary\",\"op\":\"" + op + "\",\"left\":" + left + ",\"right\":" + right + "}";
    /// <summary>
    /// Builds the canonical wrapper. engineVersion is written as the string "1", and outputType is
    /// one of Bool, Decimal or Int.
    /// </summary>
    private static string Wrap(string outputType, string expression) => "{\"dslSpec\":{\"engineVersion\":\"1\",\"outputType\":\"" + outputType + "\",\"expression\":" + expression + "}}";

    /// <summary>
    /// Each recipe's outputType matches its root: the and node is Bool, div is numeric for Decimal,
    /// and the if node with numeric branches is numeric for Int.
    /// </summary>
    public static TheoryData<string> GuidanceRecipes => new()
    {
        // CROSS ABOVE: AND( LTE(SHIFT(A,1), SHIFT(B,1)), GT(A,B) )
        Wrap("Bool", Binary("and", Binary("lte", Shift(Ema8), Shift(Ema21)), Binary("gt", Ema8, Ema21))),
        // SMA over 40 minutes: DIV( ROLLING_SUM(SOURCE_CLOSE, window=40min), CONST(40) )
        Wrap("Decimal", Binary("div", """{"kind":"rolling","op":"sum","expr":""" + Close + ""","window":{"unit":"minute","size":40}}""", """{"kind":"const","value":40}""")),
        // Pulse 0/1
        Wrap("Int", """{"kind":"if","condition":""" + Binary("gt", Close, Ema8) + ""","then":{"kind":"const","value":1},"else":{"kind":"const","value":0}}"""),
    };

    [Theory]
    [MemberData(nameof(GuidanceRecipes))]
    public void GuidanceRecipesPass(string dsl)
    {
        // The error string is passed as the assertion message, so a failing recipe reports why
        // preflight rejected it.
        Assert.True(SYSAFEN_DslPreflight.TryValidateAndNormalize(dsl, out _, out var error), error);
    }

    [Fact]
    public void BareBodyAndTypeFieldAreNormalizedToTheCanonicalWrapper()
    {
        // The input has no dslSpec wrapper, a numeric engineVersion and "type" in place of "kind".
        // Each of these must be rewritten.
        var dsl = """{"engineVersion":1,"outputType":"Bool","expression":{"type":"binary","op":"gt","left":""" + Close + ""","right":{"type":"const","value":5000}}}""";

        Assert.True(SYSAFEN_DslPreflight.TryValidateAndNormalize(dsl, out var normalized, out var error), error);
        // Parses the normalized output to confirm the rewrites reach nested nodes as well as the
        // root.
        using var document = System.Text.Json.JsonDocument.Parse(normalized);
        var dslSpec = document.RootElement.GetProperty("dslSpec");
        Assert.Equal("1", dslSpec.GetProperty("engineVersion").GetString());
        Assert.Equal("binary", dslSpec.GetProperty("expression").GetProperty("kind").GetString());
        Assert.Equal("const", dslSpec.GetProperty("expression").GetProperty("right").GetProperty("kind").GetString());
    }

    /// <summary>
    /// Traces: sma is not a known kind; ema fails on period 0 before its expr is checked; const 1
    /// is Numeric under Bool; and needs a Bool right side but gets 2; else must match the Bool then
    /// branch, and it fails before outputType Int is ever compared.
    /// </summary>
    [Theory]
    [InlineData("""{"kind":"sma","expr":{"kind":"const","value":1}}""", "Decimal", "dslSpec.expression.kind")]
    [InlineData("""{"kind":"ema","expr":{"kind":"const","value":1},"period":0}""", "Decimal", "dslSpec.expression.period: must be a positive integer")]
    [InlineData("""{"kind":"const","value":1}""", "Bool", "dslSpec.expression: is Numeric but outputType is Bool")]
    [InlineData("""{"kind":"binary","op":"and","left":{"kind":"const","value":true},"right":{"kind":"const","value":2}}""", "Bool", "dslSpec.expression.right: must be Bool")]
    [InlineData("""{"kind":"if","condition":{"kind":"const","value":true},"then":{"kind":"const","value":true},"else":{"kind":"const","value":0}}""", "Int", "dslSpec.expression.else: must be Bool")]
    public void InvalidDslFailsNamingThePath(string expression, string outputType, string expectedError)
    {
        Assert.False(SYSAFEN_DslPreflight.TryValidateAndNormalize(Wrap(outputType, expression), out _, out var error));
        // Only the prefix is compared. The rest of the message, such as the found type, can vary.
        Assert.StartsWith(expectedError, error);
    }
}
