using System.Text.Json;

namespace NordeNor;

/// <summary>
/// JSON schema of SYSAFEN_StrategyIntentV1 in the form structured-output strict mode requires:
/// every object lists all its properties as required and allows no others, and a field the IR lets
/// be null is typed [T, "null"].
/// </summary>
public static class SYSAFEN_StrategyIntentV1Schema
{
    private const string SchemaJson = """
    {
      "type": "object",
      "additionalProperties": false,
      "required": ["strategy_name", "symbol", "backtest_start_date", "backtest_end_date", "schedule", "dsl_indicators", "assumptions", "unknowns"],
      "properties": {
        "strategy_name": { "type": "string" },
        "symbol": { "type": "string" },
        "backtest_start_date": { "type": ["string", "null"] },
        "backtest_end_date": { "type": ["string", "null"] },
        "schedule": {
          "type": ["object", "null"],
          "additionalProperties": false,
          "required": ["from_date", "to_date", "weekday_bitmask", "schedule", "fire_type", "times_of_day"],
          "properties": {
            "from_date": { "type": ["string", "null"] },
            "to_date": { "type": ["string", "null"] },
            "weekday_bitmask": { "type": ["integer", "null"] },
            "schedule": { "type": ["string", "null"] },
            "fire_type": { "type": ["integer", "null"] },
            "times_of_day": { "type": "array", "items": { "type": "string" } }
          }
        },
        "dsl_indicators": {
          "type": "array",
          "items": {
            "type": "object",
            "additionalProperties": false,
            "required": ["key", "name", "expect", "dsl_json"],
            "properties": {
              "key": { "type": "string" },
              "name": { "type": "string" },
              "expect": { "type": ["boolean", "null"] },
              "dsl_json": { "type": "string" }
            }
          }
        },
        "assumptions": { "type": "array", "items": { "type": "string" } },
        "unknowns": { "type": "array", "items": { "type": "string" } }
      }
    }
    """;

    /// <summary>
    /// The element is cloned, so it outlives the document it was parsed from.
    /// </summary>
    public static JsonElement GetSchema()
    {
        using var document = JsonDocument.Parse(SchemaJson);
        return document.RootElement.Clone();
    }
}
