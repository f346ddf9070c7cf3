/*
 * Exercises the zip engine end to end: creating from folders and files, listing, extracting with
 * progress, limits and conflicts that must fail before any write, overwrite, pausing, cancellation
 * and batch creation. Pausing is driven by a gate whose task the test completes, and progress by a
 * relay that collects each report into a list.
 */
using XZip.Abstractions;
using XZip.Core;
using XZip.Shell;

namespace XZip.Tests;

public sealed class ZipArchiveEngineTests : TempFolder
{
    [Fact]
    public async Task CreatedArchiveListsAndExtractsTheSameTree()
    {
        string nested = WriteFile("Docs/sub/b.txt", "bee");
        Directory.CreateDirectory(At("Docs/empty"));
        string loose = WriteFile("a.txt", "hello");
        // ZIP keeps local time to two seconds.
        var stamp = new DateTime(2020, 5, 6, 7, 8, 10);
        File.SetLastWriteTime(nested, stamp);
        string archive = At("out.zip");

        // The folder keeps its name as the entry prefix and the loose file sits at the root. The
        // empty folder becomes its own entry, with a trailing slash and length 0.
        await ZipArchiveEngine.CreateAsync(archive, [At("Docs"), loose], new ArchiveCreationOptions(), default);

        IReadOnlyList<ArchiveEntryInfo> entries = ZipArchiveEngine.List(archive);
        Assert.Equal(
            [("Docs/empty/", true, 0L), ("Docs/sub/b.txt", false, 3L), ("a.txt", false, 5L)],
            entries.Select(entry => (entry.Name, entry.IsDirectory, entry.Length)).OrderBy(entry => entry.Name, StringComparer.Ordinal));

        var reports = new List<ArchiveProgress>();
        await ZipArchiveEngine.ExtractAsync(
            archive, At("x"), new ExtractionOptions { Progress = new RelayProgress<ArchiveProgress>(reports.Add) }, default);

        Assert.Equal("bee", File.ReadAllText(At("x/Docs/sub/b.txt")));
        Assert.Equal("hello", File.ReadAllText(At("x/a.txt")));
        Assert.True(Directory.Exists(At("x/Docs/empty")));
        Assert.Equal(stamp, File.GetLastWriteTime(At("x/Docs/sub/b.txt")));
        // The final report shows 3 of 3 entries and 8 of 8 bytes (bee 3 plus hello 5). The current
        // entry is copied from the report itself, since it is not pinned.
        Assert.Equal(new ArchiveProgress(3, 3, 8, 8, reports[^1].CurrentEntry), reports[^1]);
    }

    [Fact]
    public async Task ExtractionRefusesBeforeWritingAnything()
    {
        string archive = WriteZip("in.zip", ("a.txt", "12345"), ("b.txt", "12345"));
        string escape = WriteZip("escape.zip", ("../evil.txt", "x"));
        string destination = At("out");

        // Both entries hold 5 bytes, 10 in all, so each limit sits one under: count 1 of 2, entry
        // 4 of 5, total 9 of 10. The escape archive fails on its ../ name.
        foreach ((string path, ExtractionOptions options) in new[]
        {
            (archive, new ExtractionOptions { MaxEntryCount = 1 }),
            (archive, new ExtractionOptions { MaxEntryBytes = 4 }),
            (archive, new ExtractionOptions { MaxTotalBytes = 9 }),
            (escape, new ExtractionOptions()),
        })
        {
            await Assert.ThrowsAsync<InvalidDataException>(() => ZipArchiveEngine.ExtractAsync(path, destination, options, default));
            // The destination must not even be created, so every check runs before any write.
            Assert.False(Directory.Exists(destination));
        }

        Assert.False(File.Exists(At("evil.txt")));

        WriteFile("out/b.txt", "old");
        IOException exists = await Assert.ThrowsAsync<IOException>(
            () => ZipArchiveEngine.ExtractAsync(archive, destination, new ExtractionOptions(), default));
        Assert.Contains("b.txt", exists.Message);
        // a.txt has no conflict yet is not written, so conflicts are found up front and the old
        // b.txt is left untouched.
        Assert.False(File.Exists(At("out/a.txt")));
        Assert.Equal("old", File.ReadAllText(At("out/b.txt")));

        await ZipArchiveEngine.ExtractAsync(archive, destination, new ExtractionOptions { Overwrite = true }, default);
        Assert.Equal("12345", File.ReadAllText(At("out/b.txt")));
    }

    [Fact]
    public async Task PausedExtractionWaitsAndCancelledCreationLeavesNoArchive()
    {
        string archive = WriteZip("in.zip", ("a.txt", "a"));
        var pause = new Gate();
        Task extraction = ZipArchiveEngine.ExtractAsync(archive, At("out"), new ExtractionOptions { Pause = pause }, default);
        // Extraction is held at the gate, so after 200 ms nothing may exist. Completing Resume
        // lets it finish.
        await Task.Delay(200);
        Assert.False(File.Exists(At("out/a.txt")));
        pause.Resume.SetResult();
        await extraction;
        Assert.True(File.Exists(At("out/a.txt")));

        // A token cancelled from the start must stop creation and leave no partial archive.
        // ThrowsAnyAsync also accepts derived exceptions.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => ZipArchiveEngine.CreateAsync(
            At("new.zip"), [At("out/a.txt")], new ArchiveCreationOptions(), new CancellationToken(canceled: true)));
        Assert.False(File.Exists(At("new.zip")));
    }

    [Fact]
    public async Task CreateManyWritesEachArchiveAndCompletesTheBatch()
    {
        string first = WriteFile("one.txt", "1");
        WriteFile("two/t.txt", "22");
        var reports = new List<ArchiveBatchProgress>();

        await ZipArchiveEngine.CreateManyAsync(
            [new ArchiveCreationRequest(At("one.zip"), first, 1), new ArchiveCreationRequest(At("two.zip"), At("two"), 2)],
            new ArchiveCreationOptions(),
            new RelayProgress<ArchiveBatchProgress>(reports.Add),
            default);

        Assert.Equal("one.txt", ZipArchiveEngine.List(At("one.zip")).Single().Name);
        Assert.Equal("two/t.txt", ZipArchiveEngine.List(At("two.zip")).Single().Name);
        ArchiveBatchProgress last = reports[^1];
        // The third arguments, 1 and 2, match the source sizes and sum to the 3 bytes in the final
        // report.
        Assert.Equal((2, 2, 3L, 3L), (last.CompletedArchives, last.TotalArchives, last.CompletedBytes, last.TotalBytes));
    }

    private sealed class Gate : IExtractionPause
    {
        internal TaskCompletionSource Resume { get; } = new();

        /// <summary>
        /// The wait ends when the test completes Resume, or ends in cancellation if the token fires
        /// first.
        /// </summary>
        public ValueTask WaitWhilePausedAsync(CancellationToken cancellationToken)
            => new(Resume.Task.WaitAsync(cancellationToken));
    }
}
