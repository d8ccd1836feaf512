// Stand-in for the language model behind the OpenAI Responses API and the website chat: no model can
// run here, so the intent is derived from the prompt's own text by plain rules.
using System.Text.Json;
using System.Text.RegularExpressions;
using NordeNor;

internal static class StubIntentRules
{
    /// <summary>
    /// The user's own text: what follows the last "Prompt:" line (in a repair prompt, "Original
    /// Prompt:") up to the next blank-line section.
    /// </summary>
    public static string UserText(string prompt)
    {
        var start = prompt.LastIndexOf("Prompt:\n", StringComparison.Ordinal);
        var text = start < 0 ? prompt : prompt[(start + "Prompt:\n".Length)..];
        var end = text.IndexOf("\n\n", StringComparison.Ordinal);
        return (end < 0 ? text : text[..end]).Trim();
    }

    /// <summary>
    /// Symbol: the first word of 3-6 capitals other than EMA and SMA. Two "EMA n" give an EMA cross,
    /// one gives close above that EMA. Every HH:mm is a schedule time, the first two dates are the
    /// backtest range, and the first line is the strategy name.
    /// </summary>
    public static SYSAFEN_StrategyIntentV1 FromText(string text)
    {
        var symbol = Regex.Matches(text, @"\b[A-Z]{3,6}\b").Select(m => m.Value).FirstOrDefault(w => w is not ("EMA" or "SMA")) ?? string.Empty;
        var periods = Regex.Matches(text, @"\bEMA\s*(\d+)").Select(m => int.Parse(m.Groups[1].Value)).ToList();
        var times = Regex.Matches(text, @"\b([01]\d|2[0-3]):[0-5]\d\b").Select(m => m.Value).ToArray();
        var dates = Regex.Matches(text, @"\b\d{4}-\d{2}-\d{2}\b").Select(m => m.Value).ToArray();

        var close = new { kind = "source", data_source = symbol + "_MINUTE", field = "close" };
        object Ema(int period) => new { kind = "ema", expr = close, period };
        object Shift(object expr) => new { kind = "shift", expr, offset = new { minutes = 1 } };
        object Binary(string op, object left, object right) => new { kind = "binary", op, left, right };

        var indicators = periods.Count switch
        {
            0 => Array.Empty<SYSAFEN_StrategyIntentDslIndicatorV1>(),
            1 => new[] { Indicator("close_above_ema", $"Close above EMA {periods[0]}", Binary("gt", close, Ema(periods[0]))) },
            // CROSS ABOVE as in the DSL guidance: AND( LTE(SHIFT(A,1), SHIFT(B,1)), GT(A,B) ).
            _ => new[]
            {
                Indicator("ema_cross", $"EMA {periods[0]} crosses above EMA {periods[1]}", Binary("and",
                    Binary("lte", Shift(Ema(periods[0])), Shift(Ema(periods[1]))),
                    Binary("gt", Ema(periods[0]), Ema(periods[1]))))
            }
        };

        return new SYSAFEN_StrategyIntentV1
        {
            StrategyName = text.Split('\n')[0].Trim(),
            Symbol = symbol,
            BacktestStartDate = dates.ElementAtOrDefault(0),
            BacktestEndDate = dates.ElementAtOrDefault(1),
            Schedule = times.Length > 0 ? new SYSAFEN_StrategyIntentScheduleV1 { TimesOfDay = times } : null,
            DslIndicators = indicators
        };
    }

    // dsl_json is written as a JSON string holding the canonical wrapper, as the guidance asks.
    private static SYSAFEN_StrategyIntentDslIndicatorV1 Indicator(string key, string name, object expression) => new()
    {
        Key = key,
        Name = name,
        DslJson = JsonSerializer.SerializeToElement(JsonSerializer.Serialize(new { dslSpec = new { engineVersion = "1", outputType = "Bool", expression } }))
    };
}
