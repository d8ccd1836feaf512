/*
 * Renders a run summary as Markdown: a header list of run metadata, then one table row per result.
 * The summary is serialized to JSON and reparsed, so any object shape can be read by property
 * name. Default options keep member names as declared, so the summary must expose properties named
 * exactly runId, model, temperature, totalTests, passedTests, failedTests and results. Missing
 * properties fall back to empty text, zero or "no".
 */
using System.Linq;
using System.Text;
using System.Text.Json;

namespace NordeNor;

public static class SYSAFEN_PromptEvalReportWriter
{
    public static string BuildReportMarkdown(object summary)
    {
        var json = JsonSerializer.Serialize(summary, new JsonSerializerOptions { WriteIndented = false });
        using var doc = JsonDocument.Parse(json);

        var root = doc.RootElement;

        var runId = root.TryGetProperty("runId", out var runIdEl) && runIdEl.ValueKind == JsonValueKind.String ? runIdEl.GetString() ?? "" : "";
        var model = root.TryGetProperty("model", out var modelEl) && modelEl.ValueKind == JsonValueKind.String ? modelEl.GetString() ?? "" : "";
        // The element's own text is used, so any JSON kind prints. For example, the number 0.2
        // prints as 0.2.
        var temperature = root.TryGetProperty("temperature", out var tempEl) ? tempEl.ToString() : "";
        var total = root.TryGetProperty("totalTests", out var totalEl) && totalEl.TryGetInt32(out var totalVal) ? totalVal : 0;
        var failed = root.TryGetProperty("failedTests", out var failedEl) && failedEl.TryGetInt32(out var failedVal) ? failedVal : 0;
        var passed = root.TryGetProperty("passedTests", out var passedEl) && passedEl.TryGetInt32(out var passedVal) ? passedVal : 0;

        var sb = new StringBuilder();
        sb.AppendLine("## Prompt Eval Report");
        sb.AppendLine();
        sb.AppendLine($"- **run_id**: `{runId}`");
        sb.AppendLine($"- **model**: `{model}`");
        sb.AppendLine($"- **temperature**: `{temperature}`");
        sb.AppendLine($"- **total**: {total}");
        sb.AppendLine($"- **passed**: {passed}");
        sb.AppendLine($"- **failed**: {failed}");
        sb.AppendLine();
        sb.AppendLine("| test_name | pass | attempt | failed_checks | preflight_ok | preflight_error_code |");
        // The trailing colons right-align the numeric and yes/no columns.
        sb.AppendLine("|---|---:|---:|---|---:|---|");

        if (root.TryGetProperty("results", out var resultsEl) && resultsEl.ValueKind == JsonValueKind.Array)
        {
            foreach (var item in resultsEl.EnumerateArray())
            {
                var testName = item.TryGetProperty("test", out var tnEl) && tnEl.ValueKind == JsonValueKind.String ? tnEl.GetString() ?? "" : "";
                // Only a JSON true counts as "yes". An absent or non-boolean value prints "no".
                var pass = item.TryGetProperty("pass", out var passEl) && (passEl.ValueKind == JsonValueKind.True || passEl.ValueKind == JsonValueKind.False) && passEl.GetBoolean();
                var attempt = item.TryGetProperty("attempt", out var attEl) && attEl.TryGetInt32(out var attVal) ? attVal : 0;
                var preflightOk = item.TryGetProperty("preflightOk", out var poEl) && (poEl.ValueKind == JsonValueKind.True || poEl.ValueKind == JsonValueKind.False) && poEl.GetBoolean();
                var preflightCode = item.TryGetProperty("preflightErrorCode", out var pcEl) && pcEl.ValueKind == JsonValueKind.String ? pcEl.GetString() ?? "" : "";

                var failedChecks = "";
                if (item.TryGetProperty("failedChecks", out var fcEl) && fcEl.ValueKind == JsonValueKind.Array)
                {
                    // Non-string entries are dropped, and the remaining names are joined with ",
                    // ".
                    failedChecks = string.Join(", ", fcEl.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()));
                }

                sb.AppendLine($"| {EscapePipe(testName)} | {(pass ? "yes" : "no")} | {attempt} | {EscapePipe(failedChecks)} | {(preflightOk ? "yes" : "no")} | {EscapePipe(preflightCode)} |");
            }
        }

        sb.AppendLine();
        // This is a fixed footer pointing to the per-test artefact folders in the run directory.
        sb.AppendLine("Artefakte pro Test findest du im Run-Ordner unter `<testFolder>/...` (intent/spec/canonical/repaired).");
        return sb.ToString();
    }

    /// <summary>
    /// Backslash-escapes pipes so that a value cannot split a table cell. For example, "a|b"
    /// becomes "a\|b".
    /// </summary>
    private static string EscapePipe(string value)
    {
        return (value ?? string.Empty).Replace("|", "\\|");
    }
}
