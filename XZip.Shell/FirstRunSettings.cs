using XZip.Shell.Diagnostics;

namespace XZip.Shell;

/// <summary>
/// Keeps whether the first-run guide has been shown, as a marker file in the same "xzip" folder as
/// the diagnostics logs.
/// </summary>
internal static class FirstRunSettings
{
    private static readonly string MarkerPath = Path.Combine(
        Path.GetDirectoryName(XZipDiagnostics.CriticalLogPath)!, "first-run-shown");

    internal static bool ShouldShow => !File.Exists(MarkerPath);

    internal static void MarkShown()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(MarkerPath)!);
        File.WriteAllBytes(MarkerPath, []);
    }
}
