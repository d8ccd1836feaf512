/*
 * Creates the folder for one run under the output root, creating the root first. Both calls
 * succeed when the folders already exist. A relative root resolves against the current working
 * directory.
 */
using System;
using System.IO;

namespace NordeNor;

public static class SYSAFEN_PromptEvalPaths
{
    public static string EnsureRunDirectory(string outputRoot, string runId)
    {
        if (string.IsNullOrWhiteSpace(outputRoot))
        {
            throw new ArgumentException("outputRoot is required.", nameof(outputRoot));
        }

        if (string.IsNullOrWhiteSpace(runId))
        {
            throw new ArgumentException("runId is required.", nameof(runId));
        }

        var resolvedRoot = Path.GetFullPath(outputRoot);
        Directory.CreateDirectory(resolvedRoot);

        var runDir = Path.Combine(resolvedRoot, runId);
        Directory.CreateDirectory(runDir);

        return runDir;
    }
}
