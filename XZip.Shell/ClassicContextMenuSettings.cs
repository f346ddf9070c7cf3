using Microsoft.Win32;

namespace XZip.Shell;

/// <summary>
/// The current user's Explorer setting that makes Windows 11 show the classic context menu first.
/// </summary>
internal static class ClassicContextMenuSettings
{
    private const string ClassKey = @"Software\Classes\CLSID\{86ca1aa0-34aa-4e8b-a509-50c905bae2a2}";

    /// <summary>
    /// An empty default value under InprocServer32 is what switches the classic menu on.
    /// </summary>
    internal static void Enable()
    {
        using var key = Registry.CurrentUser.CreateSubKey(ClassKey + @"\InprocServer32", writable: true);
        key.SetValue(null, string.Empty, RegistryValueKind.String);
    }

    /// <summary>
    /// A key that was never written leaves nothing to delete, so this returns quietly.
    /// </summary>
    internal static void RestoreWindowsDefault()
        => Registry.CurrentUser.DeleteSubKeyTree(ClassKey, throwOnMissingSubKey: false);
}
