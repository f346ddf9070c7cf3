/*
 * Records this process's diagnostics in a binary log file under local application data and prunes
 * older logs by age, count and size. Construction prunes old logs, opens a new session file and
 * logs a start event. RotateForUpload closes that file for sending and continues in a new one, and
 * Dispose logs a stop event and closes the writer.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using ZalnoRel.Report.Client;

namespace XZip.Shell.Diagnostics;

/// <summary>진단 로그 파일과 파일 보존 정책.</summary>
internal sealed class XZipDiagnostics : IDisposable
{
    internal static string LogDirectory { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xzip", "logs");

    internal static string CriticalLogPath { get; } = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "xzip", "critical.xlogb");

    static readonly TimeSpan MaximumAge = TimeSpan.FromDays(14);

    const int MaximumFiles = 5;

    const long MaximumTotalBytes = 20 * 1024 * 1024;

    BinaryLogWriter _writer;

    internal string CurrentLogPath { get; private set; }

    internal XZipDiagnostics()
    {
        Directory.CreateDirectory(LogDirectory);
        try
        {
            // Pruning runs before this session's file is created. An I/O or access error ends
            // pruning but not construction.
            Cleanup(LogDirectory, DateTime.UtcNow);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // 오래된 파일 정리는 계측 초기화를 막지 않는다.
        }

        (CurrentLogPath, _writer) = CreateWriter();
        Write(BinaryLogLevel.Information, 1000, "Process.Lifecycle", "Application started");
    }

    internal void Write(
        BinaryLogLevel level,
        int eventId,
        string category,
        string message,
        IReadOnlyDictionary<string, string>? properties = null)
    {
        _writer.Write(level, eventId, category, message, properties);
        // Error and higher levels are flushed immediately, so they reach disk without waiting for
        // buffering.
        if (level >= BinaryLogLevel.Error)
        {
            _writer.Flush();
        }
    }

    /// <summary>
    /// Only the exception's type name and its HResult in eight hex digits reach the critical log,
    /// for example "Unhandled IOException (80070020)". The message and stack trace are dropped.
    /// </summary>
    internal static void WriteCritical(string context, Exception? exception) =>
        CriticalLogFile.TryWrite(
            CriticalLogPath,
            context,
            exception is null
                ? null
                : new InvalidOperationException(
                    string.Create(
                        CultureInfo.InvariantCulture,
                        $"Unhandled {exception.GetType().Name} ({exception.HResult:X8})")));

    /// <summary>현재 로그를 닫아 전송 대상으로 넘기고 새 로그 파일에 계측을 계속한다.</summary>
    internal string RotateForUpload()
    {
        Write(BinaryLogLevel.Information, 1002, "Process.Lifecycle", "Diagnostic log snapshot created");
        // Closing the writer before returning the path leaves the snapshot file complete. Event
        // 1002 ends the old file and event 1003 starts the new one.
        _writer.Dispose();
        var snapshotPath = CurrentLogPath;
        (CurrentLogPath, _writer) = CreateWriter();
        Write(BinaryLogLevel.Information, 1003, "Process.Lifecycle", "Logging resumed after snapshot");
        return snapshotPath;
    }

    internal static void Cleanup(string directory, DateTime utcNow)
    {
        var files = new DirectoryInfo(directory)
            .EnumerateFiles("*.xlogb", SearchOption.TopDirectoryOnly)
            .OrderByDescending(static file => file.LastWriteTimeUtc)
            .ToList();
        long total = 0;
        for (var index = 0; index < files.Count; index++)
        {
            var file = files[index];
            // Files are ranked newest first. A file stays only if its position is below five, it
            // is at most 14 days old and it fits within the 20 MiB total of kept files. For
            // example, 8, 8, 8 and 3 MiB files keep the first two, delete the third (24 MiB) and
            // keep the fourth (19 MiB).
            var retained = index < MaximumFiles
                && utcNow - file.LastWriteTimeUtc <= MaximumAge
                && total + file.Length <= MaximumTotalBytes;
            if (retained)
            {
                total += file.Length;
            }
            else
            {
                file.Delete();
            }
        }
    }

    public void Dispose()
    {
        Write(BinaryLogLevel.Information, 1001, "Process.Lifecycle", "Application stopped");
        _writer.Dispose();
    }

    static (string Path, BinaryLogWriter Writer) CreateWriter()
    {
        // Putting the UTC time to seven fractional digits and the process id in the name separates
        // files across rotations and concurrent processes.
        var path = Path.Combine(
            LogDirectory,
            $"session-{DateTime.UtcNow:yyyyMMdd-HHmmss-fffffff}-{Environment.ProcessId}.xlogb");
        return (path, new BinaryLogWriter(path, CompressionLevel.Optimal));
    }
}
