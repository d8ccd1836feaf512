/*
 * Describes one test file's JSON shape. Checks values deserialize as JsonElement, and the default
 * map ignores key case.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace NordeNor;

public sealed class SYSAFEN_PromptEvalTestCase
{
    [JsonPropertyName("test_name")]
    public string TestName { get; init; } = string.Empty;

    [JsonPropertyName("prompt")]
    public string Prompt { get; init; } = string.Empty;

    [JsonPropertyName("checks")]
    public Dictionary<string, object?> Checks { get; init; } = new(StringComparer.OrdinalIgnoreCase);
}
