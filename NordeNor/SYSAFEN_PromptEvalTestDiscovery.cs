/*
 * Loads test cases from the top-level *.json files of a suite directory, and returns an empty list
 * when the directory does not exist. Each file is deserialized, and its name and prompt are
 * trimmed. Files lacking either are skipped. Invalid JSON throws and stops discovery. Duplicate
 * names, compared ignoring case, keep the first file in enumeration order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace NordeNor;

public static class SYSAFEN_PromptEvalTestDiscovery
{
    public static IReadOnlyList<SYSAFEN_PromptEvalTestCase> DiscoverTests(string suiteDirectory)
    {
        if (string.IsNullOrWhiteSpace(suiteDirectory))
        {
            throw new ArgumentException("suiteDirectory is required.", nameof(suiteDirectory));
        }

        var directory = Path.GetFullPath(suiteDirectory);
        if (!Directory.Exists(directory))
        {
            return Array.Empty<SYSAFEN_PromptEvalTestCase>();
        }

        var items = new List<SYSAFEN_PromptEvalTestCase>();

        foreach (var file in Directory.EnumerateFiles(directory, "*.json", SearchOption.TopDirectoryOnly))
        {
            var json = File.ReadAllText(file);
            var tc = JsonSerializer.Deserialize<SYSAFEN_PromptEvalTestCase>(json, new JsonSerializerOptions
            {
                PropertyNameCaseInsensitive = true
            });

            // A file containing only the literal null deserializes to null and is skipped.
            if (tc == null)
            {
                continue;
            }

            var testName = (tc.TestName ?? string.Empty).Trim();
            var prompt = (tc.Prompt ?? string.Empty).Trim();
            if (testName.Length == 0 || prompt.Length == 0)
            {
                continue;
            }

            items.Add(new SYSAFEN_PromptEvalTestCase
            {
                TestName = testName,
                Prompt = prompt,
                Checks = tc.Checks ?? new Dictionary<string, object?>(StringComparer.OrdinalIgnoreCase)
            });
        }

        // Unique by test_name (first wins).
        var unique = new Dictionary<string, SYSAFEN_PromptEvalTestCase>(StringComparer.OrdinalIgnoreCase);
        foreach (var tc in items)
        {
            if (!unique.ContainsKey(tc.TestName))
            {
                unique[tc.TestName] = tc;
            }
        }

        return unique.Values.ToArray();
    }
}
