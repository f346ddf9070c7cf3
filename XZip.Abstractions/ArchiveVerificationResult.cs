namespace XZip.Abstractions;

/// <summary>
/// One structural or integrity defect discovered while verifying an archive.
/// </summary>
/// <param name="EntryName">Name of the entry the defect applies to; may be empty for defects in the archive as a whole.</param>
/// <param name="Reason">Human-readable description of the defect.</param>
public readonly record struct ArchiveDefect(string EntryName, string Reason);

/// <summary>
/// Outcome of archive verification: the entries and bytes checked and the defects found.
/// </summary>
public sealed record ArchiveVerificationResult(int CheckedEntries, long CheckedBytes, IReadOnlyList<ArchiveDefect> Defects)
{
    /// <summary>
    /// True when no defects were found.
    /// </summary>
    public bool IsIntact => Defects.Count == 0;
}
