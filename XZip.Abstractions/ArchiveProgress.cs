namespace XZip.Abstractions;

/// <summary>
/// Progress of an archive operation, measured in entries and bytes against their totals.
/// </summary>
public readonly record struct ArchiveProgress(int CompletedEntries, int TotalEntries, long CompletedBytes, long TotalBytes, string CurrentEntry);
