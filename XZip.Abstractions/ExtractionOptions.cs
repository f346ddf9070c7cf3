/*
 * Init-only extraction settings: parallelism, overwrite, entry and byte limits, and optional
 * progress and pause hooks.
 */
namespace XZip.Abstractions;

public sealed record ExtractionOptions
{
    public const int DefaultMaxEntryCount = 1_000_000;
    /// <summary>
    /// 20 GiB; the 20L keeps the product in long, since 21,474,836,480 exceeds the int range.
    /// </summary>
    public const long DefaultMaxEntryBytes = 20L * 1024 * 1024 * 1024;
    public const long DefaultMaxTotalBytes = 100L * 1024 * 1024 * 1024;

    /// <summary>
    /// The processor count is capped at four: 16 cores gives 4, and 2 cores gives 2.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Min(Environment.ProcessorCount, 4);

    public bool Overwrite { get; init; } = false;

    public int MaxEntryCount { get; init; } = DefaultMaxEntryCount;

    public long MaxEntryBytes { get; init; } = DefaultMaxEntryBytes;

    public long MaxTotalBytes { get; init; } = DefaultMaxTotalBytes;

    public IProgress<ArchiveProgress>? Progress { get; init; }

    public IExtractionPause? Pause { get; init; }
}
