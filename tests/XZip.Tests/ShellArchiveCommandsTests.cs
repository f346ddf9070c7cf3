/*
 * Exercises the shell verbs that extract and compress selected paths, checking where the output
 * lands and how archives are named. Each verb takes a path array. Archives are built with the base
 * class's WriteZip and read back with the engine's List.
 */
using XZip.Core;
using XZip.Shell;

namespace XZip.Tests;

public sealed class ShellArchiveCommandsTests : TempFolder
{
    [Fact]
    public async Task ExtractionVerbsChooseTheirDestinations()
    {
        string oneRoot = WriteZip("auto1/one.zip", ("root/a.txt", "a"));
        // With one top-level folder, the contents land beside the archive. With two top-level
        // entries, they go into a folder named after the archive, here two.
        string twoRoots = WriteZip("auto2/two.zip", ("a.txt", "a"), ("b/c.txt", "c"));
        await ShellArchiveCommands.AutoExtractAsync([oneRoot, twoRoots]);
        Assert.True(File.Exists(At("auto1/root/a.txt")));
        Assert.True(File.Exists(At("auto2/two/a.txt")));
        Assert.True(File.Exists(At("auto2/two/b/c.txt")));

        await ShellArchiveCommands.ExtractHereAsync([WriteZip("here/h.zip", ("h.txt", "h"))]);
        Assert.True(File.Exists(At("here/h.txt")));

        await ShellArchiveCommands.ExtractToNamedFolderAsync([WriteZip("named/n.zip", ("n.txt", "n"))]);
        Assert.True(File.Exists(At("named/n/n.txt")));
    }

    [Fact]
    public async Task BatchExtractsTheGoodArchiveAndCountsTheDamagedOne()
    {
        string good = WriteZip("good.zip", ("g.txt", "g"));
        string damaged = WriteFile("damaged.zip", "not a zip");

        // The batch still extracts the good archive, then throws with a message that carries the
        // counts and the damaged file's name.
        InvalidDataException failure = await Assert.ThrowsAsync<InvalidDataException>(
            () => ShellArchiveCommands.ExtractHereAsync([good, damaged]));

        Assert.Contains("2개 중 1개", failure.Message);
        Assert.Contains("damaged.zip", failure.Message);
        Assert.True(File.Exists(At("g.txt")));
    }

    [Fact]
    public async Task CompressNamesTheArchiveAfterTheSelection()
    {
        WriteFile("photos.2024/p.txt", "p");
        await ShellArchiveCommands.CompressAsync([At("photos.2024")]);
        Assert.Equal("photos.2024/p.txt", ZipArchiveEngine.List(At("photos.2024.zip")).Single().Name);
        // Compressing photos.2024.zip drops its .zip, giving photos.2024.zip again. That name
        // exists, so " (2)" is appended.
        await ShellArchiveCommands.CompressAsync([At("photos.2024.zip")]);
        Assert.Equal("photos.2024.zip", ZipArchiveEngine.List(At("photos.2024 (2).zip")).Single().Name);

        await ShellArchiveCommands.CompressAsync([WriteFile("files/x.txt", "x"), WriteFile("files/y.txt", "y")]);
        // Several files get one archive in their own folder, found here by its fixed name prefix,
        // with entries stored by bare file name.
        string archive = Assert.Single(Directory.GetFiles(At("files"), "압축파일 *.zip"));
        Assert.Equal(["x.txt", "y.txt"], ZipArchiveEngine.List(archive).Select(entry => entry.Name).Order(StringComparer.Ordinal));

        await Assert.ThrowsAsync<ArgumentException>(() => ShellArchiveCommands.CompressAsync([]));
    }

    [Fact]
    public async Task CompressEachGivesEveryItemItsOwnArchive()
    {
        WriteFile("a.txt", "file");
        WriteFile("a/inner.txt", "folder");
        var reports = new List<ShellExtractionProgress>();

        await ShellArchiveCommands.CompressEachAsync(
            [At("a.txt"), At("a")], new RelayProgress<ShellExtractionProgress>(reports.Add));

        Assert.Equal("a.txt", ZipArchiveEngine.List(At("a.zip")).Single().Name);
        Assert.Equal("a/inner.txt", ZipArchiveEngine.List(At("a (2).zip")).Single().Name);
        ShellExtractionProgress last = reports[^1];
        // The byte totals sum the inputs: file (4) plus folder (6) gives 10. The first item took
        // a.zip, so the folder got a (2).zip.
        Assert.Equal((2, 2, 10L, 10L), (last.ArchiveIndex, last.ArchiveCount, last.CompletedBatchBytes, last.TotalBatchBytes));
    }
}
