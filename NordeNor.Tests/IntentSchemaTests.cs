/*
 * Checks that the JSON schema from SYSAFEN_StrategyIntentV1Schema matches the intent classes field
 * for field. Reflection collects each class's JsonPropertyName names. At the root, at schedule and
 * at the dsl_indicators item level, the schema must list exactly those names as properties and as
 * required, with no additional properties allowed.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using NordeNor;

namespace NordeNor.Tests;

public class IntentSchemaTests
{
    /// <summary>
    /// The null-forgiving operator means every public property must carry JsonPropertyName. A
    /// property without it fails the test with an exception.
    /// </summary>
    private static string[] JsonNames(Type type) =>
        type.GetProperties().Select(p => p.GetCustomAttribute<JsonPropertyNameAttribute>()!.Name).Order().ToArray();

    /// <summary>
    /// All three name sets are sorted before comparing, so the schema's property order doesn't
    /// matter.
    /// </summary>
    private static void AssertObjectMatches(JsonElement schema, Type type)
    {
        Assert.False(schema.GetProperty("additionalProperties").GetBoolean());
        Assert.Equal(JsonNames(type), schema.GetProperty("properties").EnumerateObject().Select(p => p.Name).Order().ToArray());
        // Required must equal the full field list, so a nullable field still appears here rather
        // than being left out.
        Assert.Equal(JsonNames(type), schema.GetProperty("required").EnumerateArray().Select(r => r.GetString()!).Order().ToArray());
    }

    [Fact]
    public void SchemaListsExactlyTheIrFieldsAsRequiredAtEachLevel()
    {
        var schema = SYSAFEN_StrategyIntentV1Schema.GetSchema();
        var properties = schema.GetProperty("properties");

        AssertObjectMatches(schema, typeof(SYSAFEN_StrategyIntentV1));
        AssertObjectMatches(properties.GetProperty("schedule"), typeof(SYSAFEN_StrategyIntentScheduleV1));
        // dsl_indicators is an array, so its item schema is the object compared with the indicator
        // class.
        AssertObjectMatches(properties.GetProperty("dsl_indicators").GetProperty("items"), typeof(SYSAFEN_StrategyIntentDslIndicatorV1));
    }
}
