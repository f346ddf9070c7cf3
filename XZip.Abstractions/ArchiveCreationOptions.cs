using System.IO.Compression;

namespace XZip.Abstractions;

/// <summary>
/// Controls archive creation behavior.
/// </summary>
public sealed record ArchiveCreationOptions
{
    /// <summary>
    /// Compression applied to each entry. The default favors speed.
    /// </summary>
    public CompressionLevel CompressionLevel { get; init; } = CompressionLevel.Fastest;

    /// <summary>
    /// Overwrites an existing archive when true.
    /// </summary>
    public bool Overwrite { get; init; }

    /// <summary>
    /// Upper bound on parallel work, at most the processor count and never above 8 by default.
    /// </summary>
    public int MaxDegreeOfParallelism { get; init; } = Math.Min(Environment.ProcessorCount, 8);
}
