/*
 * Adds and removes context-menu commands for the current user by writing verb keys under
 * HKEY_CURRENT_USER Software\Classes. Register writes extract commands for zip files under three
 * class roots and two compress commands for all file-system objects, each pointing at the running
 * executable. Unregister deletes those same eleven verb keys. Both then tell the shell that
 * associations changed.
 */
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace XZip.Shell;

/// <summary>
/// Windows 11 우클릭 메뉴에 XZip 명령을 현재 사용자 범위로 등록한다.
/// 기존 Windows 압축 폴더 연관은 변경하지 않고 명확히 구분되는 고유 명령만 추가한다.
/// </summary>
internal static class ShellMenuRegistration
{
    const string ZipShellRoot = @"Software\Classes\SystemFileAssociations\.zip\shell";
    const string ZipExtensionShellRoot = @"Software\Classes\.zip\shell";
    const string CompressedFolderShellRoot = @"Software\Classes\CompressedFolder\shell";
    const string AllItemsShellRoot = @"Software\Classes\AllFilesystemObjects\shell";
    const string AutoExtractVerb = "XZip.AutoExtract";
    const string ExtractHereVerb = "XZip.ExtractHere";
    const string ExtractToVerb = "XZip.ExtractTo";
    const string CompressVerb = "XZip.Compress";
    const string CompressEachVerb = "XZip.CompressEach";
    /// <summary>
    /// These are the shell change-notification values passed to SHChangeNotify: an association
    /// change, delivered with a flush.
    /// </summary>
    const uint AssociationChanged = 0x08000000;
    const uint FlushNow = 0x00001000;

    [DllImport("shell32.dll", ExactSpelling = true)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    static extern void SHChangeNotify(uint eventId, uint flags, nint item1, nint item2);

    internal static void Register()
    {
        // The commands embed this path, so registering from a different copy of the executable
        // repoints every verb to that copy.
        var executable = Environment.ProcessPath
            ?? throw new InvalidOperationException("실행 파일 경로를 확인할 수 없습니다.");

        RegisterZipVerbs(ZipShellRoot, executable);
        RegisterZipVerbs(ZipExtensionShellRoot, executable);
        RegisterZipVerbs(CompressedFolderShellRoot, executable);
        RegisterVerb(AllItemsShellRoot, CompressVerb, "XZip으로 압축하기", executable,
            "compress \"%1\"", false);
        RegisterVerb(AllItemsShellRoot, CompressEachVerb, "XZip으로 각각 압축하기", executable,
            "compress-each \"%1\"", true);
        NotifyExplorer();
    }

    /// <summary>
    /// The verb names here must match those written by Register, or a removed command stays in the
    /// menu.
    /// </summary>
    internal static void Unregister()
    {
        DeleteVerb(ZipShellRoot, AutoExtractVerb);
        DeleteVerb(ZipShellRoot, ExtractHereVerb);
        DeleteVerb(ZipShellRoot, ExtractToVerb);
        DeleteVerb(ZipExtensionShellRoot, AutoExtractVerb);
        DeleteVerb(ZipExtensionShellRoot, ExtractHereVerb);
        DeleteVerb(ZipExtensionShellRoot, ExtractToVerb);
        DeleteVerb(CompressedFolderShellRoot, AutoExtractVerb);
        DeleteVerb(CompressedFolderShellRoot, ExtractHereVerb);
        DeleteVerb(CompressedFolderShellRoot, ExtractToVerb);
        DeleteVerb(AllItemsShellRoot, CompressVerb);
        DeleteVerb(AllItemsShellRoot, CompressEachVerb);
        NotifyExplorer();
    }

    static void RegisterZipVerbs(string root, string executable)
    {
        RegisterVerb(root, AutoExtractVerb, "XZip으로 알아서 풀기", executable,
            "auto-extract \"%1\"", multiSelect: true);
        RegisterVerb(root, ExtractHereVerb, "XZip으로 현재 폴더에 풀기", executable,
            "extract-here \"%1\"", multiSelect: true);
        RegisterVerb(root, ExtractToVerb, "XZip으로 폴더에 풀기", executable,
            "extract-to \"%1\"", multiSelect: true);
    }

    static void RegisterVerb(
        string root,
        string verb,
        string title,
        string executable,
        string arguments,
        bool multiSelect)
    {
        // CreateSubKey also opens an existing key, so registering again overwrites the title, icon
        // and command in place.
        using var verbKey = Registry.CurrentUser.CreateSubKey($@"{root}\{verb}", writable: true);
        // The unnamed default value is the menu text, and Icon uses the executable's first icon
        // resource.
        verbKey.SetValue(null, title, RegistryValueKind.String);
        verbKey.SetValue("Icon", $"{executable},0", RegistryValueKind.String);
        verbKey.SetValue("MultiSelectModel", multiSelect ? "Player" : "Single", RegistryValueKind.String);
        using var commandKey = verbKey.CreateSubKey("command", writable: true);
        // The executable is quoted so that paths with spaces survive, and the shell replaces %1
        // with the selected item's path. The result looks like "<exe>" auto-extract "<item path>".
        commandKey.SetValue(null, $"\"{executable}\" {arguments}", RegistryValueKind.String);
    }

    static void DeleteVerb(string root, string verb)
    {
        using var rootKey = Registry.CurrentUser.OpenSubKey(root, writable: true);
        if (rootKey is null)
        {
            return;
        }

        // A missing root or verb is skipped, so unregistering when nothing was registered does
        // nothing.
        rootKey.DeleteSubKeyTree(verb, throwOnMissingSubKey: false);
    }

    static void NotifyExplorer() =>
        SHChangeNotify(AssociationChanged, FlushNow, 0, 0);
}
