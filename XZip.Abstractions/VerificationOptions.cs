/*
 * Init-only verification settings: parallelism capped at four processors by default, plus an
 * optional progress sink.
 */
namespace XZip.Abstractions;

public sealed record VerificationOptions
{
    public int MaxDegreeOfParallelism { get; init; } = Math.Min(Environment.ProcessorCount, 4);

    public IProgress<ArchiveProgress>? Progress { get; init; }
}
