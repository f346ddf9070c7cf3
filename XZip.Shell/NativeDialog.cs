using System.Runtime.InteropServices;

namespace XZip.Shell;

/// <summary>
/// User32.MessageBox P/Invoke 를 LibraryImport 로 선언.
/// </summary>
internal static partial class NativeDialog
{
    /// <summary>
    /// UTF-16 marshalling matches the wide-character MessageBoxW entry point, and the DLL search is
    /// limited to System32.
    /// </summary>
    [LibraryImport("user32.dll", EntryPoint = "MessageBoxW", StringMarshalling = StringMarshalling.Utf16)]
    [DefaultDllImportSearchPaths(DllImportSearchPath.System32)]
    private static partial int MessageBox(nint window, string text, string caption, uint type);

    private const uint Ok = 0x00000000u;
    /// <summary>
    /// Flags are OR-combined: the button set occupies the low bits and the icon the next group,
    /// e.g. YesNoCancel | IconQuestion = 0x23.
    /// </summary>
    private const uint YesNoCancel = 0x00000003u;
    private const uint IconError = 0x00000010u;
    private const uint IconInformation = 0x00000040u;
    private const uint IconQuestion = 0x00000020u;

    internal static DialogChoice Ask(string message)
    {
        int result = MessageBox(
            nint.Zero,
            message,
            "XZip 셸 메뉴",
            YesNoCancel | IconQuestion);
        // The raw Win32 button ID is cast directly, so DialogChoice values must equal those IDs; a
        // failed call returns zero.
        return (DialogChoice)result;
    }

    internal static void ShowInfo(string message)
        => MessageBox(nint.Zero, message, "XZip", Ok | IconInformation);

    internal static void ShowError(string message)
        => MessageBox(nint.Zero, message, "XZip 오류", Ok | IconError);
}
