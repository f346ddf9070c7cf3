namespace XZip.Abstractions;

/// <summary>
/// One archive to create, paired with its disk input.
/// </summary>
public readonly record struct ArchiveCreationRequest(string ArchivePath, string InputPath, long InputBytes);
