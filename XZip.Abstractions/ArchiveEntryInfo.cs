namespace XZip.Abstractions;

/// <summary>
/// Metadata for one entry within an archive.
/// </summary>
/// <param name="Name">Path of the entry inside the archive, relative to its root.</param>
/// <param name="CompressedLength">Bytes the entry occupies inside the archive.</param>
/// <param name="Length">Bytes of the entry as reconstituted by extraction.</param>
/// <param name="LastWriteTime">Content modification timestamp recorded for the entry.</param>
/// <param name="IsDirectory">Whether the entry is a directory.</param>
public sealed record ArchiveEntryInfo(string Name, long CompressedLength, long Length, DateTimeOffset LastWriteTime, bool IsDirectory);
