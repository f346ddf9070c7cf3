/*
 * Runs the Explorer extract and compress commands on top of ZipArchiveEngine. The three extract
 * entry points differ only in how each archive's destination is chosen and all share
 * ExtractManyAsync, which lists every archive first, then extracts the readable ones in order with
 * one combined byte progress, and finally throws one summary error for all failures. Compression
 * either packs the whole selection into one archive or makes one archive per item, at the fastest
 * level and with names made unique so no existing file or folder is overwritten.
 */
using System.Globalization;
using XZip.Abstractions;
using XZip.Core;

namespace XZip.Shell;

internal static class ShellArchiveCommands
{
    /// <summary>
    /// Entries go straight into the archive's own folder, so C:\Down\a.zip extracts into C:\Down;
    /// ExtractToNamedFolderAsync below would use C:\Down\a instead.
    /// </summary>
    internal static Task ExtractHereAsync(
        string[] archivePaths,
        IProgress<ShellExtractionProgress>? progress = null,
        IExtractionPause? pause = null,
        CancellationToken cancellationToken = default)
        => ExtractManyAsync(
            archivePaths,
            (archivePath, _) => GetParent(archivePath),
            progress,
            pause,
            cancellationToken);

    internal static Task ExtractToNamedFolderAsync(
        string[] archivePaths,
        IProgress<ShellExtractionProgress>? progress = null,
        IExtractionPause? pause = null,
        CancellationToken cancellationToken = default)
        => ExtractManyAsync(
            archivePaths,
            (archivePath, _) => GetNamedDestination(archivePath),
            progress,
            pause,
            cancellationToken);

    internal static Task AutoExtractAsync(
        string[] archivePaths,
        IProgress<ShellExtractionProgress>? progress = null,
        IExtractionPause? pause = null,
        CancellationToken cancellationToken = default)
        => ExtractManyAsync(archivePaths, GetAutoDestination, progress, pause, cancellationToken);

    /// <summary>
    /// Example: entries proj/, proj/a.txt and proj/src/b.cs share the root proj, so
    /// C:\Down\proj.zip extracts into C:\Down and still yields C:\Down\proj; entries a.txt and
    /// b.txt have no single root and go into C:\Down\proj.
    /// </summary>
    private static string GetAutoDestination(
        string archivePath, IReadOnlyList<ArchiveEntryInfo> entries)
    {
        // A single shared root folder already forms the archive folder itself,
        // so extracting beside it preserves the natural tree without duplication.
        return FindSingleRoot(entries) is not null
            ? GetParent(archivePath)
            : GetNamedDestination(archivePath);
    }

    internal static Task ExtractAsync(
        string archivePath,
        string destinationPath,
        IProgress<ArchiveProgress>? progress = null,
        IExtractionPause? pause = null,
        CancellationToken cancellationToken = default)
        => ZipArchiveEngine.ExtractAsync(
            archivePath,
            destinationPath,
            new ExtractionOptions { Progress = progress, Pause = pause },
            cancellationToken);

    /// <summary>
    /// Throws ArgumentException on an empty list before any work. Only IO, invalid-data, access and
    /// argument exceptions are collected per archive; cancellation and anything else, including an
    /// OverflowException from the checked byte sums, end the whole batch at once.
    /// </summary>
    private static async Task ExtractManyAsync(
        string[] archivePaths,
        Func<string, IReadOnlyList<ArchiveEntryInfo>, string> getDestination,
        IProgress<ShellExtractionProgress>? progress,
        IExtractionPause? pause,
        CancellationToken cancellationToken)
    {
        if (archivePaths.Length == 0)
        {
            throw new ArgumentException("압축을 풀 파일이 선택되지 않았습니다.", nameof(archivePaths));
        }

        var failures = new List<string>();
        var archiveBytes = new long[archivePaths.Length];
        var destinations = new string[archivePaths.Length];
        var skipped = new bool[archivePaths.Length];
        long totalBatchBytes = 0;
        // Preflight before extracting anything: the total batch size must be
        // known up front for a single progress window, so every archive is
        // listed first and damaged ones are skipped rather than silently
        // shrinking that total.
        for (int index = 0; index < archivePaths.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                IReadOnlyList<ArchiveEntryInfo> entries = ZipArchiveEngine.List(archivePaths[index]);
                long bytes = 0;
                for (int entryIndex = 0; entryIndex < entries.Count; entryIndex++)
                {
                    if (!entries[entryIndex].IsDirectory)
                    {
                        // Only file entries count, so empty folders add nothing; files of 100 and
                        // 50 bytes give 150.
                        bytes = checked(bytes + entries[entryIndex].Length);
                    }
                }

                archiveBytes[index] = bytes;
                // The destination is chosen from this listing, so a path whose parent cannot be
                // resolved is skipped as a failure just like a damaged archive.
                destinations[index] = getDestination(archivePaths[index], entries);
                totalBatchBytes = checked(totalBatchBytes + bytes);
            }
            catch (Exception exception) when (IsArchiveFailure(exception))
            {
                skipped[index] = true;
                failures.Add(Path.GetFileName(archivePaths[index]) + ": " + exception.Message);
            }
        }

        long completedBatchBytes = 0;
        for (int index = 0; index < archivePaths.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (skipped[index])
            {
                continue;
            }

            string archivePath = archivePaths[index];
            // The 1-based number is the position in the original list, so skipped archives leave
            // gaps instead of renumbering the rest.
            int archiveNumber = index + 1;
            // Copied to a local so the callback keeps this archive's fixed offset rather than
            // seeing completedBatchBytes change later. Example: archives of 100 and 50 bytes total
            // 150; 20 bytes into the second one the batch reports 120 of 150.
            long completedBeforeArchive = completedBatchBytes;
            var archiveProgress = new RelayProgress<ArchiveProgress>(value => progress?.Report(
                new ShellExtractionProgress(
                    archiveNumber,
                    archivePaths.Length,
                    archivePath,
                    value,
                    completedBeforeArchive + value.CompletedBytes,
                    totalBatchBytes)));
            try
            {
                await ExtractAsync(
                    archivePath,
                    destinations[index],
                    archiveProgress,
                    pause,
                    cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (IsArchiveFailure(exception))
            {
                failures.Add(Path.GetFileName(archivePath) + ": " + exception.Message);
            }

            // The full preflight size is added even when extraction failed partway, so later
            // archives start at the offset the total assumed.
            completedBatchBytes = checked(completedBatchBytes + archiveBytes[index]);
        }

        // Reported only after every remaining archive has been tried: one InvalidDataException
        // giving the failed count out of all selected and one line per failure, preflight failures
        // included.
        if (failures.Count > 0)
        {
            var message = new System.Text.StringBuilder();
            message.Append(archivePaths.Length)
                .Append("개 중 ")
                .Append(failures.Count)
                .AppendLine("개를 풀지 못했습니다. 나머지는 풀었습니다.");
            for (int index = 0; index < failures.Count; index++)
            {
                message.Append("- ").AppendLine(failures[index]);
            }

            throw new InvalidDataException(message.ToString());
        }
    }

    private static bool IsArchiveFailure(Exception exception)
        => exception is IOException or InvalidDataException or UnauthorizedAccessException or ArgumentException;

    /// <summary>
    /// The archive goes in the parent of the first selection. A single file is named after itself
    /// without extension (C:\Docs\notes.txt gives notes.zip), a single folder keeps its full name,
    /// and several items get a name stamped with the local time to the second. No progress is
    /// reported.
    /// </summary>
    internal static async Task CompressAsync(
        string[] selectedPaths, CancellationToken cancellationToken = default)
    {
        if (selectedPaths.Length == 0)
        {
            throw new ArgumentException("압축할 파일이 선택되지 않았습니다.", nameof(selectedPaths));
        }

        string selectedFullPath = Path.GetFullPath(selectedPaths[0]);
        string destinationDirectory = Directory.Exists(selectedFullPath)
            ? Directory.GetParent(selectedFullPath)?.FullName ?? GetParent(selectedFullPath)
            : GetParent(selectedFullPath);
        // A folder keeps its whole name, dots included, as CreateUniqueArchivePath does.
        string baseName = selectedPaths.Length == 1
            ? Directory.Exists(selectedFullPath)
                ? Path.GetFileName(Path.TrimEndingDirectorySeparator(selectedFullPath))
                : Path.GetFileNameWithoutExtension(selectedFullPath)
            : "압축파일 " + DateTime.Now.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
        // An existing file of that name, the selected archive itself included, gets a numbered
        // name as in CompressEachAsync instead of a failed or overwritten archive.
        string archivePath = CreateUniqueArchivePath(Path.Combine(destinationDirectory, baseName + ".zip"));
        await ZipArchiveEngine.CreateAsync(archivePath, selectedPaths,
            new ArchiveCreationOptions { CompressionLevel = System.IO.Compression.CompressionLevel.Fastest },
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// All names and sizes are fixed before the engine starts, so a missing input throws
    /// FileNotFoundException from MeasureBytes before any archive is written.
    /// </summary>
    internal static async Task CompressEachAsync(
        string[] selectedPaths,
        IProgress<ShellExtractionProgress>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (selectedPaths.Length == 0)
        {
            throw new ArgumentException("압축할 파일이 선택되지 않았습니다.", nameof(selectedPaths));
        }

        var requests = new ArchiveCreationRequest[selectedPaths.Length];
        // Case-insensitive like Windows paths: notes.txt and notes.csv in one folder become
        // notes.zip and notes (2).zip.
        var claimed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int index = 0; index < selectedPaths.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            string selectedFullPath = Path.GetFullPath(selectedPaths[index]);
            requests[index] = new ArchiveCreationRequest(
                CreateUniqueArchivePath(selectedFullPath, claimed),
                selectedFullPath,
                MeasureBytes(selectedFullPath));
        }

        // Batch progress is recast into the extraction progress shape, with a per-archive part
        // built from fixed ones, the batch byte counts and the archive's file name.
        var relay = progress is null ? null : new RelayProgress<ArchiveBatchProgress>(value => progress.Report(
            new ShellExtractionProgress(
                value.CompletedArchives,
                value.TotalArchives,
                value.ArchivePath,
                new ArchiveProgress(
                    1,
                    1,
                    value.CompletedBytes,
                    value.TotalBytes,
                    Path.GetFileName(value.ArchivePath)),
                value.CompletedBytes,
                value.TotalBytes)));
        await ZipArchiveEngine.CreateManyAsync(
            requests,
            new ArchiveCreationOptions { CompressionLevel = System.IO.Compression.CompressionLevel.Fastest },
            relay,
            cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Tries base.zip, then base (2).zip, base (3).zip and so on beside the selection. An empty
    /// base name, as for a drive root or a file named .gitignore, or a path without a parent throws
    /// ArgumentException.
    /// </summary>
    internal static string CreateUniqueArchivePath(string selectedPath, HashSet<string>? claimed = null)
    {
        // Trimming the trailing separator lets C:\Docs\Reports\ yield the base name Reports rather
        // than an empty string.
        string selectedFullPath = Path.TrimEndingDirectorySeparator(Path.GetFullPath(selectedPath));
        string baseName = Directory.Exists(selectedFullPath)
            ? Path.GetFileName(selectedFullPath)
            : Path.GetFileNameWithoutExtension(selectedFullPath);
        if (string.IsNullOrEmpty(baseName)
            || Path.GetDirectoryName(selectedFullPath) is not { } destinationDirectory)
        {
            throw new ArgumentException("각각 압축할 수 없는 경로입니다: " + selectedPath, nameof(selectedPath));
        }

        string archivePath = Path.Combine(destinationDirectory, baseName + ".zip");
        int suffix = 2;
        // A name taken by an earlier item of this same batch counts as occupied
        // too, so suffixes do not repeat when two selections share a basename.
        while (IsTaken(archivePath, claimed))
        {
            archivePath = Path.Combine(destinationDirectory, $"{baseName} ({suffix}).zip");
            suffix++;
        }

        claimed?.Add(archivePath);
        return archivePath;
    }

    private static bool IsTaken(string candidate, HashSet<string>? claimed)
        => (claimed is not null && claimed.Contains(candidate))
           || File.Exists(candidate)
           || Directory.Exists(candidate);

    /// <summary>
    /// Returns a file's length or the checked sum of every file below a folder, subfolders
    /// included; a path that is neither throws.
    /// </summary>
    private static long MeasureBytes(string path)
    {
        if (File.Exists(path))
        {
            return new FileInfo(path).Length;
        }

        if (!Directory.Exists(path))
        {
            throw new FileNotFoundException("입력 경로를 찾을 수 없습니다.", path);
        }

        long total = 0;
        foreach (FileInfo file in new DirectoryInfo(path).EnumerateFiles("*", SearchOption.AllDirectories))
        {
            total = checked(total + file.Length);
        }

        return total;
    }

    /// <summary>
    /// Example: proj/, proj/a.txt and PROJ/src/b.cs give proj, since roots compare
    /// case-insensitively; a top-level file, a second root such as other/c.txt, or folder entries
    /// with no file beneath give null.
    /// </summary>
    private static string? FindSingleRoot(IReadOnlyList<ArchiveEntryInfo> entries)
    {
        string? root = null;
        bool hasNestedContent = false;
        for (int index = 0; index < entries.Count; index++)
        {
            ArchiveEntryInfo entry = entries[index];
            // Backslashes and leading slashes are normalized, so a\b.txt and /a/b.txt both have
            // the root a.
            string normalized = entry.Name.Replace('\\', '/').TrimStart('/');
            int slash = normalized.IndexOf('/', StringComparison.Ordinal);
            if (slash <= 0)
            {
                // A top-level file (or empty) means several roots must be
                // distributed.
                if (!entry.IsDirectory)
                {
                    return null;
                }

                continue;
            }

            hasNestedContent |= !entry.IsDirectory;
            string entryRoot = normalized[..slash];
            if (root is null)
            {
                root = entryRoot;
            }
            else if (!root.Equals(entryRoot, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
        }

        return hasNestedContent ? root : null;
    }

    private static string GetNamedDestination(string archivePath)
        => Path.Combine(GetParent(archivePath), Path.GetFileNameWithoutExtension(archivePath));

    private static string GetParent(string path)
        => Path.GetDirectoryName(Path.GetFullPath(path))
            ?? throw new ArgumentException("상위 폴더가 없는 경로입니다.", nameof(path));
}

/// <summary>
/// ArchiveIndex is the 1-based position among ArchiveCount, Archive is the current archive's own
/// progress, and the byte counts cover the whole batch.
/// </summary>
internal readonly record struct ShellExtractionProgress(
    int ArchiveIndex,
    int ArchiveCount,
    string ArchivePath,
    ArchiveProgress Archive,
    long CompletedBatchBytes,
    long TotalBatchBytes);
