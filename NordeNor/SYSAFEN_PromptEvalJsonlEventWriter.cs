/*
 * Appends event records to a JSON Lines file, one compact JSON object per line. The constructor
 * creates the parent directory and opens the file in append mode, so a second writer on the same
 * path adds to the existing log. Each WriteEventAsync call wraps the details in an envelope with
 * UTC time, run id and event type, then flushes the line. DisposeAsync closes the stream once, and
 * later writes throw ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace NordeNor;

public sealed class SYSAFEN_PromptEvalJsonlEventWriter : IAsyncDisposable
{
    private readonly string _runId;
    private readonly StreamWriter _writer;
    private bool _disposed;

    public SYSAFEN_PromptEvalJsonlEventWriter(string runId, string eventsFilePath)
    {
        if (string.IsNullOrWhiteSpace(runId))
        {
            throw new ArgumentException("runId is required.", nameof(runId));
        }

        if (string.IsNullOrWhiteSpace(eventsFilePath))
        {
            throw new ArgumentException("eventsFilePath is required.", nameof(eventsFilePath));
        }

        _runId = runId;

        // Resolving the full path first guarantees a directory part even for a bare file name.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(eventsFilePath))!);

        // FileShare.Read lets other processes read the log while this writer holds it open.
        var fs = new FileStream(eventsFilePath, FileMode.Append, FileAccess.Write, FileShare.Read);
        _writer = new StreamWriter(fs);
    }

    public async Task WriteEventAsync(string eventType, object? details)
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(SYSAFEN_PromptEvalJsonlEventWriter));
        }

        if (string.IsNullOrWhiteSpace(eventType))
        {
            throw new ArgumentException("eventType is required.", nameof(eventType));
        }

        var envelope = new Dictionary<string, object?>
        {
            ["ts_utc"] = DateTimeOffset.UtcNow.ToString("O"),
            ["run_id"] = _runId,
            ["event_type"] = eventType.Trim(),
            ["details"] = details
        };

        // Non-indented output keeps each event on a single line, as the line-per-record format
        // requires. Details typed as object are serialized by their runtime type.
        var json = JsonSerializer.Serialize(envelope, new JsonSerializerOptions { WriteIndented = false });

        await _writer.WriteLineAsync(json);
        await _writer.FlushAsync();
    }

    public async ValueTask DisposeAsync()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        await _writer.DisposeAsync();
    }
}
