/*
 * Merges paths from several processes started with the same multi-path command into one process.
 * The first to take the named mutex for that command collects: it listens on a per-session pipe,
 * adds each forwarded path list to its own, and stops once 250 ms pass with no connection,
 * returning the command followed by every unique absolute path. Other processes send their paths
 * over the pipe and return null; one that cannot reach the collector keeps its own arguments.
 */
using System.Diagnostics;
using System.IO.Pipes;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text;

namespace XZip.Shell;

[SupportedOSPlatform("windows10.0.19041")]
internal static class ShellInvocationBatcher
{
    private const int CollectionDelayMilliseconds = 250;
    private const int ClientConnectTimeoutMilliseconds = 2000;
    private const string MutexPrefix = @"Local\XZip.ShellBatch.";
    private const string PipePrefix = "XZip.ShellBatch.";

    internal static bool IsBatchable(string[] args)
        => args.Length >= 2 && IsBatchableCommand(args[0]);

    internal static string[]? CollectOrForward(string[] args)
    {
        // Case and hyphen are normalized, so Extract-Here and extract-here share one mutex and
        // pipe.
        string command = args[0].ToUpperInvariant().Replace('-', '_');
        // Pipe names are machine-wide, unlike the Local\ mutex, so the session id keeps each
        // logged-on session's batch to its own collector.
        string pipeName = PipePrefix + Process.GetCurrentProcess().SessionId + "." + command;
        using var mutex = new Mutex(false, MutexPrefix + command);
        bool acquired;
        try
        {
            // A zero timeout never blocks; an abandoned mutex still grants ownership, so a
            // collector that died does not stop later batches.
            acquired = mutex.WaitOne(0);
        }
        catch (AbandonedMutexException)
        {
            acquired = true;
        }

        if (!acquired)
        {
            return TryForward(pipeName, args[1..]) ? null : args;
        }

        try
        {
            var paths = new List<string>(args.Length - 1);
            AddUnique(paths, args[1..]);
            Collect(pipeName, paths);
            var combined = new string[paths.Count + 1];
            combined[0] = args[0];
            paths.CopyTo(combined, 1);
            return combined;
        }
        finally
        {
            mutex.ReleaseMutex();
        }
    }

    /// <summary>
    /// The pipe allows one instance, so each pass serves one client and waits at most 250 ms;
    /// collection continues while clients arrive within that window. A count outside 0 to 1,000,000
    /// throws out to the caller.
    /// </summary>
    private static void Collect(string pipeName, List<string> paths)
    {
        while (true)
        {
            using var server = new NamedPipeServerStream(
                pipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous);
            using var timeout = new CancellationTokenSource(CollectionDelayMilliseconds);
            try
            {
                server.WaitForConnectionAsync(timeout.Token).GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                return;
            }

            using var reader = new BinaryReader(server, Encoding.UTF8, leaveOpen: true);
            try
            {
                // Format written by TryForward: an Int32 count, then that many length-prefixed
                // UTF-8 strings.
                int count = reader.ReadInt32();
                if (count is < 0 or > 1_000_000)
                {
                    throw new InvalidDataException("탐색기 선택 항목 수가 올바르지 않습니다.");
                }

                for (int index = 0; index < count; index++)
                {
                    AddUnique(paths, reader.ReadString());
                }
            }
            catch (EndOfStreamException)
            {
                // A client that disconnects before sending everything is ignored.
            }
        }
    }

    private static bool TryForward(string pipeName, string[] paths)
    {
        try
        {
            using var client = new NamedPipeClientStream(".", pipeName, PipeDirection.Out);
            // If the collector no longer listens, this times out after 2000 ms and the process
            // runs its own paths alone.
            client.Connect(ClientConnectTimeoutMilliseconds);
            using var writer = new BinaryWriter(client, Encoding.UTF8, leaveOpen: true);
            writer.Write(paths.Length);
            for (int index = 0; index < paths.Length; index++)
            {
                // Relative paths are resolved here, against this process's own working directory,
                // before the collector sees them.
                writer.Write(Path.GetFullPath(paths[index]));
            }

            writer.Flush();
        }
        catch (TimeoutException)
        {
            return false;
        }
        catch (IOException)
        {
            return false;
        }

        return true;
    }

    private static void AddUnique(List<string> paths, string[] candidates)
    {
        for (int index = 0; index < candidates.Length; index++)
        {
            AddUnique(paths, candidates[index]);
        }
    }

    private static void AddUnique(List<string> paths, string candidate)
    {
        // Forwarders send absolute paths, so this only resolves the collector's own paths against
        // its own working directory.
        string path = Path.GetFullPath(candidate);
        // Duplicates are dropped case-insensitively, keeping the first spelling and arrival order.
        if (!paths.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            paths.Add(path);
        }
    }

    private static bool IsBatchableCommand(string command)
        => command.Equals("auto-extract", StringComparison.OrdinalIgnoreCase)
            || command.Equals("extract-here", StringComparison.OrdinalIgnoreCase)
            || command.Equals("extract-to", StringComparison.OrdinalIgnoreCase)
            || command.Equals("compress-each", StringComparison.OrdinalIgnoreCase);
}
