using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordeNor;

/// <summary>
/// Deserialization target for the model's intent JSON. List properties default to empty arrays so
/// callers can iterate them without null checks when a field is omitted.
/// </summary>
public sealed class SYSAFEN_StrategyIntentV1
{
    [JsonPropertyName("strategy_name")]
    public string StrategyName { get; init; } = string.Empty;

    [JsonPropertyName("symbol")]
    public string Symbol { get; init; } = string.Empty;

    [JsonPropertyName("backtest_start_date")]
    public string? BacktestStartDate { get; init; }

    [JsonPropertyName("backtest_end_date")]
    public string? BacktestEndDate { get; init; }

    /// <summary>
    /// Optional schedule.
    /// </summary>
    [JsonPropertyName("schedule")]
    public SYSAFEN_StrategyIntentScheduleV1? Schedule { get; init; }

    /// <summary>
    /// An explicit JSON null here is read as an empty list, like an omitted field.
    /// </summary>
    [JsonPropertyName("dsl_indicators")]
    public IReadOnlyList<SYSAFEN_StrategyIntentDslIndicatorV1> DslIndicators { get; init => field = value ?? System.Array.Empty<SYSAFEN_StrategyIntentDslIndicatorV1>(); }
        = System.Array.Empty<SYSAFEN_StrategyIntentDslIndicatorV1>();

    // Optional in the LLM JSON. Defaults to empty lists when omitted.
    [JsonPropertyName("assumptions")]
    public IReadOnlyList<string> Assumptions { get; init; }
        = System.Array.Empty<string>();

    [JsonPropertyName("unknowns")]
    public IReadOnlyList<string> Unknowns { get; init; }
        = System.Array.Empty<string>();
}

public sealed class SYSAFEN_StrategyIntentScheduleV1
{
    [JsonPropertyName("from_date")]
    public string? FromDate { get; init; }

    [JsonPropertyName("to_date")]
    public string? ToDate { get; init; }

    /// <summary>
    /// Carried through as given. No range or bit meaning is checked in this type.
    /// </summary>
    [JsonPropertyName("weekday_bitmask")]
    public int? WeekdayBitmask { get; init; }

    [JsonPropertyName("schedule")]
    public string? Schedule { get; init; }

    [JsonPropertyName("fire_type")]
    public int? FireType { get; init; }

    /// <summary>
    /// Defaults to empty when omitted. Time strings are passed on without parsing here.
    /// </summary>
    [JsonPropertyName("times_of_day")]
    public IReadOnlyList<string> TimesOfDay { get; init; } = System.Array.Empty<string>();
}

/// <summary>
/// One DSL indicator of the intent. DslJson holds either a JSON string with the DSL or inline JSON;
/// the executor and the builder accept both.
/// </summary>
public sealed class SYSAFEN_StrategyIntentDslIndicatorV1
{
    [JsonPropertyName("key")]
    public string Key { get; init; } = string.Empty;

    [JsonPropertyName("name")]
    public string Name { get; init; } = string.Empty;

    /// <summary>
    /// Copied to the spec's indicator only when it has a value.
    /// </summary>
    [JsonPropertyName("expect")]
    public bool? Expect { get; init; }

    [JsonPropertyName("dsl_json")]
    public JsonElement DslJson { get; init; }
}
