using System.Collections.Concurrent;
using System.IO.Compression;
using XZip.Abstractions;

namespace XZip.Core;

/// <summary>
/// Lists, extracts and creates ZIP (and ZIP64) archives on System.IO.Compression.
/// </summary>
public static class ZipArchiveEngine
{
    public static IReadOnlyList<ArchiveEntryInfo> List(string archivePath)
    {
        using ZipArchive archive = ZipFile.OpenRead(archivePath);
        var entries = new List<ArchiveEntryInfo>(archive.Entries.Count);
        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            entries.Add(new ArchiveEntryInfo(
                entry.FullName, entry.CompressedLength, entry.Length, entry.LastWriteTime, IsDirectoryName(entry.FullName)));
        }

        return entries;
    }

    public static async Task ExtractAsync(
        string archivePath, string destinationPath, ExtractionOptions options, CancellationToken cancellationToken)
    {
        string root = Path.GetFullPath(destinationPath);
        // Every limit, path and existing file is checked before anything is written, so a refused
        // archive leaves the destination untouched.
        List<PlannedEntry> plan = PlanExtraction(archivePath, root, options, out long totalBytes);
        Directory.CreateDirectory(root);

        var gate = new object();
        int completedEntries = 0;
        long completedBytes = 0;
        // ZipArchive is not thread-safe, so each concurrent body takes a reader of its own and
        // hands it back for the next entry.
        var readers = new ConcurrentBag<ZipArchive>();
        try
        {
            await Parallel.ForEachAsync(
                plan,
                new ParallelOptions { MaxDegreeOfParallelism = options.MaxDegreeOfParallelism, CancellationToken = cancellationToken },
                async (planned, token) =>
                {
                    if (options.Pause is { } pause)
                    {
                        await pause.WaitWhilePausedAsync(token).ConfigureAwait(false);
                    }

                    token.ThrowIfCancellationRequested();
                    if (planned.IsDirectory)
                    {
                        Directory.CreateDirectory(planned.TargetPath);
                    }
                    else
                    {
                        if (!readers.TryTake(out ZipArchive? reader))
                        {
                            reader = ZipFile.OpenRead(archivePath);
                        }

                        try
                        {
                            Directory.CreateDirectory(Path.GetDirectoryName(planned.TargetPath)!);
                            // This also sets the file's last-write time from the entry.
                            await reader.Entries[planned.Index]
                                .ExtractToFileAsync(planned.TargetPath, options.Overwrite, token).ConfigureAwait(false);
                        }
                        finally
                        {
                            readers.Add(reader);
                        }
                    }

                    lock (gate)
                    {
                        completedEntries++;
                        completedBytes += planned.Length;
                        options.Progress?.Report(new ArchiveProgress(
                            completedEntries, plan.Count, completedBytes, totalBytes, planned.Name));
                    }
                }).ConfigureAwait(false);
        }
        finally
        {
            foreach (ZipArchive reader in readers)
            {
                reader.Dispose();
            }
        }
    }

    public static Task CreateAsync(
        string archivePath, IReadOnlyList<string> inputPaths, ArchiveCreationOptions options, CancellationToken cancellationToken)
        => WriteArchiveAsync(archivePath, inputPaths, options, null, cancellationToken);

    public static async Task CreateManyAsync(
        IReadOnlyList<ArchiveCreationRequest> requests,
        ArchiveCreationOptions options,
        IProgress<ArchiveBatchProgress>? progress,
        CancellationToken cancellationToken)
    {
        long totalBytes = 0;
        foreach (ArchiveCreationRequest request in requests)
        {
            totalBytes = checked(totalBytes + request.InputBytes);
        }

        var gate = new object();
        int completedArchives = 0;
        long completedBytes = 0;
        // Called under gate, so each report sees both counts from the same moment.
        void Report(string archivePath) => progress?.Report(new ArchiveBatchProgress(
            completedArchives, requests.Count, archivePath, completedBytes, totalBytes));

        // Parallel.ForEachAsync stops starting new archives after the first failure and rethrows
        // it; archives cancelled on the way are deleted by WriteArchiveAsync.
        await Parallel.ForEachAsync(
            requests,
            new ParallelOptions { MaxDegreeOfParallelism = options.MaxDegreeOfParallelism, CancellationToken = cancellationToken },
            async (request, token) =>
            {
                await WriteArchiveAsync(request.ArchivePath, [request.InputPath], options, fileBytes =>
                {
                    lock (gate)
                    {
                        completedBytes += fileBytes;
                        Report(request.ArchivePath);
                    }
                }, token).ConfigureAwait(false);
                lock (gate)
                {
                    completedArchives++;
                    Report(request.ArchivePath);
                }
            }).ConfigureAwait(false);
    }

    private static List<PlannedEntry> PlanExtraction(
        string archivePath, string root, ExtractionOptions options, out long totalBytes)
    {
        string rootPrefix = Path.EndsInDirectorySeparator(root) ? root : root + Path.DirectorySeparatorChar;
        using ZipArchive archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > options.MaxEntryCount)
        {
            throw new InvalidDataException($"항목 수({archive.Entries.Count:N0})가 허용 한도({options.MaxEntryCount:N0})를 넘습니다.");
        }

        var plan = new List<PlannedEntry>(archive.Entries.Count);
        totalBytes = 0;
        for (int index = 0; index < archive.Entries.Count; index++)
        {
            ZipArchiveEntry entry = archive.Entries[index];
            bool isDirectory = IsDirectoryName(entry.FullName);
            long length = isDirectory ? 0 : entry.Length;
            if (length > options.MaxEntryBytes)
            {
                throw new InvalidDataException($"항목이 허용 크기를 넘습니다: {entry.FullName}");
            }

            totalBytes = checked(totalBytes + length);
            if (totalBytes > options.MaxTotalBytes)
            {
                throw new InvalidDataException("압축을 푼 전체 크기가 허용 한도를 넘습니다.");
            }

            // A "../" segment or a rooted name resolves outside the destination folder.
            string targetPath = Path.GetFullPath(Path.Combine(root, entry.FullName));
            if (!targetPath.StartsWith(rootPrefix, StringComparison.Ordinal))
            {
                throw new InvalidDataException($"대상 폴더 밖을 가리키는 항목입니다: {entry.FullName}");
            }

            if (!isDirectory && !options.Overwrite && File.Exists(targetPath))
            {
                throw new IOException($"이미 있는 파일입니다: {targetPath}");
            }

            plan.Add(new PlannedEntry(index, entry.FullName, targetPath, isDirectory, length));
        }

        return plan;
    }

    private static async Task WriteArchiveAsync(
        string archivePath,
        IReadOnlyList<string> inputPaths,
        ArchiveCreationOptions options,
        Action<long>? fileAdded,
        CancellationToken cancellationToken)
    {
        var sources = new List<PlannedSource>();
        foreach (string inputPath in inputPaths)
        {
            string fullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(inputPath));
            if (File.Exists(fullPath))
            {
                sources.Add(new PlannedSource(fullPath, Path.GetFileName(fullPath), false));
            }
            else if (Directory.Exists(fullPath))
            {
                AddFolder(sources, fullPath, Path.GetFileName(fullPath));
            }
            else
            {
                throw new FileNotFoundException($"입력 경로를 찾을 수 없습니다: {inputPath}", inputPath);
            }
        }

        string fullArchivePath = Path.GetFullPath(archivePath);
        // CreateNew fails with IOException on an existing archive; it is opened before the try, so
        // that failure never deletes the file that was already there.
        var stream = new FileStream(
            fullArchivePath, options.Overwrite ? FileMode.Create : FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None);
        try
        {
            await using (stream.ConfigureAwait(false))
            {
                using var archive = new ZipArchive(stream, ZipArchiveMode.Create);
                foreach (PlannedSource source in sources)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (source.IsDirectory)
                    {
                        archive.CreateEntry(source.EntryName, options.CompressionLevel);
                        continue;
                    }

                    // This keeps the file's last-write time on the entry.
                    await archive.CreateEntryFromFileAsync(
                        source.Path, source.EntryName, options.CompressionLevel, cancellationToken).ConfigureAwait(false);
                    fileAdded?.Invoke(new FileInfo(source.Path).Length);
                }
            }
        }
        catch
        {
            // A half-written archive would block the next try, which does not overwrite.
            File.Delete(fullArchivePath);
            throw;
        }
    }

    /// <summary>
    /// Example: folder "Docs" gives "Docs/a.txt", "Docs/sub/b.txt" and "Docs/empty/" for an empty
    /// subfolder, so extraction rebuilds the same tree.
    /// </summary>
    private static void AddFolder(List<PlannedSource> sources, string folder, string entryName)
    {
        bool empty = true;
        foreach (string file in Directory.EnumerateFiles(folder))
        {
            sources.Add(new PlannedSource(file, entryName + "/" + Path.GetFileName(file), false));
            empty = false;
        }

        foreach (string subfolder in Directory.EnumerateDirectories(folder))
        {
            AddFolder(sources, subfolder, entryName + "/" + Path.GetFileName(subfolder));
            empty = false;
        }

        if (empty)
        {
            sources.Add(new PlannedSource(folder, entryName + "/", true));
        }
    }

    private static bool IsDirectoryName(string name) => name.EndsWith('/') || name.EndsWith('\\');

    private readonly record struct PlannedEntry(int Index, string Name, string TargetPath, bool IsDirectory, long Length);

    private readonly record struct PlannedSource(string Path, string EntryName, bool IsDirectory);
}
