// Stand-in for the maker's ZalnoRel.Report.Client library (binary log part), which no registry
// serves: written from XZip's calls alone, with only the members XZip uses.
using System.IO.Compression;
using System.Text;

namespace ZalnoRel.Report.Client;

public enum BinaryLogLevel
{
    Information,
    Error,
    Critical,
}

/// <summary>
/// Writes log records with a BinaryWriter into a GZip stream over the log file.
/// </summary>
public sealed class BinaryLogWriter : IDisposable
{
    readonly BinaryWriter _writer;

    public BinaryLogWriter(string path, CompressionLevel compressionLevel)
        : this(path, compressionLevel, FileMode.Create)
    {
    }

    internal BinaryLogWriter(string path, CompressionLevel compressionLevel, FileMode mode)
    {
        // FileShare.Read lets the log be read while it is still being written.
        var file = new FileStream(path, mode, FileAccess.Write, FileShare.Read);
        _writer = new BinaryWriter(new GZipStream(file, compressionLevel), Encoding.UTF8);
    }

    public void Write(
        BinaryLogLevel level,
        int eventId,
        string category,
        string message,
        IReadOnlyDictionary<string, string>? properties)
    {
        _writer.Write(DateTime.UtcNow.Ticks);
        _writer.Write((int)level);
        _writer.Write(eventId);
        _writer.Write(category);
        _writer.Write(message);
        _writer.Write(properties?.Count ?? 0);
        if (properties is not null)
        {
            foreach (KeyValuePair<string, string> property in properties)
            {
                _writer.Write(property.Key);
                _writer.Write(property.Value);
            }
        }
    }

    /// <summary>
    /// Pushes the records written so far through the GZip stream into the file.
    /// </summary>
    public void Flush() => _writer.Flush();

    /// <summary>
    /// Completes the GZip stream and closes the file.
    /// </summary>
    public void Dispose() => _writer.Dispose();
}

public static class CriticalLogFile
{
    /// <summary>
    /// Appends one Critical record as a GZip member of its own; it runs in crash handlers, so I/O
    /// failures return false instead of throwing.
    /// </summary>
    public static bool TryWrite(string path, string context, Exception? exception)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            using var writer = new BinaryLogWriter(path, CompressionLevel.Optimal, FileMode.Append);
            writer.Write(BinaryLogLevel.Critical, 0, context, exception?.Message ?? string.Empty, null);
            return true;
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}
