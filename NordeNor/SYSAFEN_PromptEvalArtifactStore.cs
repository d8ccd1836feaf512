/*
 * Writes text artifacts under one run directory, which is resolved to an absolute path and created
 * when the store is built. Subdirectories named in a file name are created on demand.
 */
namespace NordeNor;

public sealed class SYSAFEN_PromptEvalArtifactStore
{
    private readonly string _runDirectory;

    public SYSAFEN_PromptEvalArtifactStore(string runDirectory)
    {
        if (string.IsNullOrWhiteSpace(runDirectory))
        {
            throw new ArgumentException("runDirectory is required.", nameof(runDirectory));
        }

        _runDirectory = Path.GetFullPath(runDirectory);
        Directory.CreateDirectory(_runDirectory);
    }

    public async Task WriteTextAsync(string relativeName, string content)
    {
        if (string.IsNullOrWhiteSpace(relativeName))
        {
            throw new ArgumentException("relativeName is required.", nameof(relativeName));
        }

        // Leading slashes are dropped because Path.Combine returns a rooted second path on its
        // own, which would discard the run directory. For example, "/logs\\a.txt" becomes
        // "logs/a.txt".
        var safeName = relativeName.Replace('\\', '/').TrimStart('/');
        var fullPath = Path.Combine(_runDirectory, safeName);
        var dir = Path.GetDirectoryName(fullPath);
        if (!string.IsNullOrWhiteSpace(dir))
        {
            Directory.CreateDirectory(dir);
        }

        // Null content writes an empty file, and an existing file is overwritten.
        await File.WriteAllTextAsync(fullPath, content ?? string.Empty);
    }
}
