/*
 * Builds a fixed instruction text for the strategy DSL. It covers the required dslSpec wrapper
 * with engineVersion, outputType and expression, the use of "kind" as the node field, and the
 * allowed node kinds. It also gives worked recipes for common indicators written as nested JSON
 * nodes. The text mixes German and English and is built from no inputs or state.
 */
using System.Text;

namespace NordeNor;

public static class SYSAFEN_DslIntentGuidance
{
    public static string GetGuidanceText()
    {
        // Lines end with explicit "\n" rather than AppendLine, so the text is identical on every
        // platform. In the cross-above recipe, A crosses above B when SHIFT(A,1) <= SHIFT(B,1) and
        // A > B; for example, A goes 99 then 101 while B stays at 100. The SMA recipe divides a
        // 40-minute rolling sum by CONST(40), so the constant has to follow the window size.
        return new StringBuilder()
            .Append("BBT DSL FORMAT (STRICT):\n")
            .Append("- dsl_json MUSS ein JSON-String sein, der diese Canonical Wrapper Struktur hat:\n")
            .Append("  {\"dslSpec\":{\"engineVersion\":\"1\",\"outputType\":\"Bool|Decimal|Int\",\"expression\":{...}}}\n")
            .Append("- In expression gilt: Feldname ist 'kind' (nicht 'type').\n")
            .Append("- Erlaubte kind (Auszug): const, source, unary, binary, if, shift, pct_change, rolling, ema, opening_range, session_value.\n")
            .Append("- source: {\"kind\":\"source\",\"data_source\":\"SPX_MINUTE\",\"field\":\"close\"}\n")
            .Append("- binary: {\"kind\":\"binary\",\"op\":\"gt|gte|lt|lte|eq|neq|and|or|add|sub|mul|div\",\"left\":...,\"right\":...}\n")
            .Append("- if: {\"kind\":\"if\",\"condition\":(Bool),\"then\":(Expr),\"else\":(Expr)}\n")
            .Append("\n")
            .Append("REZEPT: EMA(period)\n")
            .Append("- {\"kind\":\"ema\",\"expr\":SOURCE_CLOSE,\"period\":8}\n")
            .Append("\n")
            .Append("REZEPT: CROSS ABOVE (A kreuzt B nach oben) als Bool\n")
            .Append("- AND( LTE(SHIFT(A,1), SHIFT(B,1)), GT(A,B) )\n")
            .Append("- SHIFT(X,1): {\"kind\":\"shift\",\"expr\":X,\"offset\":{\"minutes\":1}}\n")
            .Append("\n")
            .Append("REZEPT: CROSS BELOW (A kreuzt B nach unten) als Bool\n")
            .Append("- AND( GTE(SHIFT(A,1), SHIFT(B,1)), LT(A,B) )\n")
            .Append("\n")
            .Append("REZEPT: SMA over N minutes (z.B. 40min) als Decimal\n")
            .Append("- DIV( ROLLING_SUM(SOURCE_CLOSE, window=40min), CONST(40) )\n")
            .Append("- rolling sum: {\"kind\":\"rolling\",\"op\":\"sum\",\"expr\":SOURCE_CLOSE,\"window\":{\"unit\":\"minute\",\"size\":40}}\n")
            .Append("\n")
            .Append("REZEPT: pct_change letzte 10 Minuten (Bruch)\n")
            .Append("- {\"kind\":\"pct_change\",\"expr\":SOURCE_CLOSE,\"offset\":{\"minutes\":10}}\n")
            .Append("\n")
            .Append("REZEPT: opening range erste 15 Minuten (Bruch)\n")
            .Append("- {\"kind\":\"opening_range\",\"expr\":SOURCE_CLOSE,\"minutes\":15,\"mode\":\"percent_of_open\"}\n")
            .Append("\n")
            .Append("PULSE 0/1:\n")
            .Append("- Wenn du ein 0/1 Signal willst: outputType=\"Int\" und expression ist if(... then const(1) else const(0)).\n")
            .ToString();
    }
}
