namespace XZip.Abstractions;

/// <summary>
/// Progress across a set of archive creation requests.
/// </summary>
public readonly record struct ArchiveBatchProgress(
    int CompletedArchives,
    int TotalArchives,
    string? ArchivePath,
    long CompletedBytes,
    long TotalBytes);
