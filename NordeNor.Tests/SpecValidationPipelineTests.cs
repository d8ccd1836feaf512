/*
 * Runs SYSAFEN_StrategySpecValidationPipeline on specs made by
 * SYSAFEN_StrategySpecBuilderFromIntent, edited as JsonNode trees. The pipeline parses the spec,
 * canonicalizes it, applies only certain auto-repairs, and then preflights it. The tests check
 * each stage's outputs: parse and preflight error codes, canonicalization and repair notes,
 * warnings, and the canonical and repaired JSON.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using NordeNor;

namespace NordeNor.Tests;

public class SpecValidationPipelineTests
{
    /// <summary>
    /// A minimal valid Bool DSL. Every gate indicator built here uses it.
    /// </summary>
    private const string ConstTrue = """{"dslSpec":{"engineVersion":"1","outputType":"Bool","expression":{"kind":"const","value":true}}}""";

    private readonly SYSAFEN_StrategySpecValidationPipeline _pipeline = new();

    /// <summary>
    /// Builds a one-trigger schedule from the given dates and time. Each gate key adds an indicator
    /// with the const-true DSL. With no keys, the builder falls back to its default gate, which the
    /// later tests refer to as gate_all.
    /// </summary>
    private static JsonObject BuiltSpec(string from = "2024-01-02", string to = "2024-06-28", string time = "10:30", string symbol = "SPY", params string[] gateKeys)
    {
        var (specJson, _) = new SYSAFEN_StrategySpecBuilderFromIntent().Build(new SYSAFEN_StrategyIntentV1
        {
            StrategyName = "Pipeline test",
            Symbol = symbol,
            Schedule = new SYSAFEN_StrategyIntentScheduleV1 { FromDate = from, ToDate = to, TimesOfDay = new[] { time } },
            DslIndicators = gateKeys.Select(key => new SYSAFEN_StrategyIntentDslIndicatorV1
            {
                Key = key,
                Name = key,
                DslJson = JsonSerializer.SerializeToElement(ConstTrue)
            }).ToArray()
        });
        // Returned as a mutable object so tests can edit fields before serializing again.
        return JsonNode.Parse(specJson)!.AsObject();
    }

    [Fact]
    public void CleanBuilderSpecPassesWithoutChanges()
    {
        var specJson = BuiltSpec().ToJsonString();

        var result = _pipeline.Execute(specJson);

        Assert.True(result.ParseOk && result.PreflightOk, result.PreflightErrorMessage);
        Assert.Empty(result.Canonicalizations);
        Assert.Empty(result.AutoRepairs);
        // With nothing to change, the repaired JSON equals the input string exactly.
        Assert.Equal(specJson, result.RepairedSpecJson);
    }

    /// <summary>
    /// Each row fails at parse, before preflight: an unsupported version, a blank strategy key,
    /// triggers given as an object rather than an array, or a dsl indicator with no dsl_json.
    /// </summary>
    [Theory]
    [InlineData("{not json", "SPEC_PARSE_ERROR")]
    [InlineData("""{"version":"2","strategy":{"key":"s"}}""", "SPEC_VERSION_UNSUPPORTED")]
    [InlineData("""{"version":"1","strategy":{"key":" "}}""", "SPEC_PARSE_ERROR")]
    [InlineData("""{"version":"1","strategy":{"key":"s"},"triggers":{}}""", "SPEC_PARSE_ERROR")]
    [InlineData("""{"version":"1","strategy":{"key":"s"},"indicators":[{"kind":"dsl"}]}""", "SPEC_PARSE_ERROR")]
    public void UnparsableSpecsFailWithTheirCode(string specJson, string expectedCode)
    {
        var result = _pipeline.Execute(specJson);

        Assert.False(result.ParseOk);
        Assert.Equal(expectedCode, result.ParseErrorCode);
    }

    [Theory]
    [InlineData("strategy", "symbol", "\"UNKNOWN\"", "STRATEGY_SYMBOL_MISSING")]
    [InlineData("triggers", "indicator_key", "\"no_such_indicator\"", "UNKNOWN_INDICATOR_KEY")]
    [InlineData("triggers", "times_of_day", "[]", "INVALID_TIME_OF_DAY")]
    [InlineData("triggers", "times_of_day", "[\"25:00\"]", "INVALID_TIME_OF_DAY")]
    [InlineData("triggers", "from_date", "\"02.01.2024\"", "INVALID_DATE")]
    [InlineData("indicators", "dsl_json", """{"dslSpec":{"engineVersion":"1","outputType":"Bool","expression":{"kind":"ema"}}}""", "DSL_INVALID")]
    public void PreflightFailuresWithoutCertainFixAreNotRepaired(string section, string field, string valueJson, string expectedCode)
    {
        var spec = BuiltSpec();
        // Sections that are arrays are edited at their first item. strategy is edited directly.
        var target = spec[section] is JsonArray items ? items[0]! : spec[section]!;
        // Each value is wrong with no single right correction, such as an unknown symbol, an empty
        // or out-of-range time, a dd.MM.yyyy date, or an ema missing period and expr. So the
        // pipeline must fail rather than repair.
        target[field] = JsonNode.Parse(valueJson);

        var result = _pipeline.Execute(spec.ToJsonString());

        Assert.False(result.PreflightOk);
        Assert.Equal(expectedCode, result.PreflightErrorCode);
        Assert.Empty(result.AutoRepairs);
    }

    [Fact]
    public void DuplicateKeysFailIgnoringCase()
    {
        var spec = BuiltSpec();
        // GATE_ALL differs from the builder's gate_all only in case. It must still count as a
        // duplicate.
        spec["indicators"]!.AsArray().Add(JsonNode.Parse("""{"key":"GATE_ALL","kind":"dsl","dsl_json":{"dslSpec":{"engineVersion":"1","outputType":"Bool","expression":{"kind":"const","value":false}}}}"""));

        var result = _pipeline.Execute(spec.ToJsonString());

        Assert.Equal("DUPLICATE_INDICATOR_KEY", result.PreflightErrorCode);
    }

    /// <summary>
    /// Each row has one certain fix: pad the hour, insert the colon, or swap reversed dates. The
    /// note records the JSON pointer, the old value and the new one.
    /// </summary>
    [Theory]
    [InlineData("2024-01-02", "2024-06-28", "9:30", "INVALID_TIME_OF_DAY: /triggers/0/times_of_day/0 '9:30' -> '09:30'")]
    [InlineData("2024-01-02", "2024-06-28", "1545", "INVALID_TIME_OF_DAY: /triggers/0/times_of_day/0 '1545' -> '15:45'")]
    [InlineData("2024-06-28", "2024-01-02", "10:30", "INVALID_DATE_RANGE: /triggers/0/from_date '2024-06-28' -> '2024-01-02'")]
    public void CertainFixesAreAutoRepairedAndThenPass(string from, string to, string time, string expectedNote)
    {
        var result = _pipeline.Execute(BuiltSpec(from, to, time).ToJsonString());

        Assert.True(result.PreflightOk, result.PreflightErrorMessage);
        Assert.Contains(expectedNote, result.AutoRepairs);
        // Repairs come after canonicalization, so the repaired JSON differs from the canonical
        // one.
        Assert.NotEqual(result.CanonicalSpecJson, result.RepairedSpecJson);
    }

    [Fact]
    public void MissingScheduleDatesWarnButPass()
    {
        // Empty from and to dates produce one SCHEDULE_DATES_MISSING warning, not an error.
        var result = _pipeline.Execute(BuiltSpec(from: "", to: "").ToJsonString());

        Assert.True(result.PreflightOk);
        Assert.Single(result.PreflightWarnings);
        Assert.Contains("SCHEDULE_DATES_MISSING", JsonSerializer.Serialize(result.PreflightWarningObjects));
    }

    [Fact]
    public void RedundantGateIndicatorsAreMergedIntoTheFirst()
    {
        // Two gates with the same const-true DSL are redundant. The second, gate_b, is merged into
        // the first.
        var result = _pipeline.Execute(BuiltSpec("2024-01-02", "2024-06-28", "10:30", "SPY", "gate_a", "gate_b").ToJsonString());

        Assert.True(result.PreflightOk, result.PreflightErrorMessage);
        Assert.Contains("gate_b", Assert.Single(result.Canonicalizations));
        var spec = JsonNode.Parse(result.CanonicalSpecJson!)!;
        Assert.Equal("gate_a", Assert.Single(spec["indicators"]!.AsArray())!["key"]!.GetValue<string>());
        // The trigger at index 1 now refers to gate_a as well.
        Assert.Equal("gate_a", spec["triggers"]![1]!["indicator_key"]!.GetValue<string>());
    }

    /// <summary>
    /// Rows: an every_minute trigger is turned into a weekday trigger at 15:45. Times 15:00 and
    /// 10:30 end up sorted, and t_entry_2 no longer counts as a separate trigger. An exit trigger
    /// at 15:45 fills early_exit_time only on the leg group that lacks one, and then t_exit is
    /// removed.
    /// </summary>
    [Theory]
    [InlineData("""{"triggers":[{"key":"entry_15_45","type":"every_minute","indicator_key":"gate_all"}]}""",
        "entry_15_45", """{"key":"entry_15_45","type":"weekday","indicator_key":"gate_all","times_of_day":["15:45"],"weekday_bitmask":62}""", 2)]
    [InlineData("""{"triggers":[{"key":"t_entry_2","type":"weekday","indicator_key":"gate_all","from_date":"2024-01-02","to_date":"2024-06-28","weekday_bitmask":62,"times_of_day":["15:00","10:30"],"fire_type":3}]}""",
        "t_entry_2", "\"times_of_day\":[\"10:30\",\"15:00\"]", 1)]
    [InlineData("""{"leg_groups":[{"key":"lg1"},{"key":"lg2","early_exit_time":"15:00"}],"triggers":[{"key":"t_exit","type":"weekday","indicator_key":"gate_all","weekday_bitmask":62,"times_of_day":["15:45"],"fire_type":2}]}""",
        "t_exit", """{"key":"lg1","early_exit_time":"15:45"},{"key":"lg2","early_exit_time":"15:00"}]""", 1)]
    public void ScheduleCanonicalizersRewriteTheSpec(string additions, string changedKey, string expectedFragment, int expectedTriggerCount)
    {
        var spec = BuiltSpec();
        // Appends each listed item to the matching array. The builder's spec already has triggers
        // and leg_groups arrays to add to.
        foreach (var (section, items) in JsonNode.Parse(additions)!.AsObject())
        {
            // DeepClone is needed because a JsonNode can have only one parent.
            foreach (var item in items!.AsArray())
                spec[section]!.AsArray().Add(item!.DeepClone());
        }

        var result = _pipeline.Execute(spec.ToJsonString());

        Assert.True(result.PreflightOk, result.PreflightErrorMessage);
        Assert.Contains(changedKey, Assert.Single(result.Canonicalizations));
        Assert.Contains(expectedFragment, result.CanonicalSpecJson);
        // Checks whether the canonicalizer added to or removed from the built spec's triggers.
        Assert.Equal(expectedTriggerCount, JsonNode.Parse(result.CanonicalSpecJson!)!["triggers"]!.AsArray().Count);
    }
}
