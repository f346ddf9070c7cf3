/*
 * Routes the command line at startup: multi-path shell commands are first merged across processes,
 * the four registration keywords change the Explorer menu and exit, and any other input starts a
 * WPF application with one window. Startup and registration failures are logged through
 * XZipDiagnostics and shown in an error dialog, and unhandled WPF and AppDomain exceptions are
 * logged as they occur. RegistrationPrompts asks the yes/no/cancel questions for the menu and for
 * the Explorer-wide context menu style.
 */
using System.Runtime.Versioning;
using System.Windows;
using System.Windows.Threading;
using XZip.Shell.Diagnostics;

namespace XZip.Shell;

[SupportedOSPlatform("windows10.0.19041")]
internal static class Program
{
    [STAThread]
    private static void Main(string[] args)
    {
        // Stays null on the early-return paths, so the finally block only disposes an instance
        // created for the WPF run.
        XZipDiagnostics? diagnostics = null;
        try
        {
            // Batchable commands need at least two arguments, so the single-word registration
            // commands never reach the batcher. A null result means this process forwarded its
            // paths to a collector and exits without UI; otherwise args becomes the command
            // followed by every collected path.
            if (ShellInvocationBatcher.IsBatchable(args))
            {
                var collectedPaths = ShellInvocationBatcher.CollectOrForward(args);
                if (collectedPaths is null)
                {
                    return;
                }

                args = collectedPaths;
            }

            // The silent forms change the registration without any dialog; the plain forms below
            // do the same and then confirm in an info dialog.
            if (args.Length == 1 && args[0].Equals("register-silent", StringComparison.OrdinalIgnoreCase))
            {
                ShellMenuRegistration.Register();
                return;
            }

            if (args.Length == 1 && args[0].Equals("unregister-silent", StringComparison.OrdinalIgnoreCase))
            {
                ShellMenuRegistration.Unregister();
                return;
            }

            if (args.Length == 1 && args[0].Equals("register", StringComparison.OrdinalIgnoreCase))
            {
                ShellMenuRegistration.Register();
                NativeDialog.ShowInfo("XZip 우클릭 메뉴를 추가했습니다.");
                return;
            }

            if (args.Length == 1 && args[0].Equals("unregister", StringComparison.OrdinalIgnoreCase))
            {
                ShellMenuRegistration.Unregister();
                NativeDialog.ShowInfo("XZip 우클릭 메뉴를 제거했습니다.");
                return;
            }

            diagnostics = new XZipDiagnostics();
            Application application = new()
            {
                ShutdownMode = ShutdownMode.OnLastWindowClose
            };
            application.DispatcherUnhandledException += OnDispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
            // Example: one argument naming an existing archive.ZIP opens the main window on it,
            // since the extension check ignores case, while no argument opens it empty and a
            // missing or non-zip path falls through to the operation window.
            Window shell = args.Length switch
            {
                0 => new MainWindow(diagnostics, null),
                1 when File.Exists(args[0]) && Path.GetExtension(args[0]).Equals(".zip", StringComparison.OrdinalIgnoreCase) => new MainWindow(diagnostics, args[0]),
                _ => new OperationWindow(args)
            };
            application.Run(shell);
        }
        catch (Exception exception)
        {
            XZipDiagnostics.WriteCritical("Program.Main", exception);
            NativeDialog.ShowError(exception.Message);
        }
        finally
        {
            diagnostics?.Dispose();
        }
    }

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e)
        => XZipDiagnostics.WriteCritical("WPF.Dispatcher", e.Exception);

    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
        => XZipDiagnostics.WriteCritical("AppDomain", e.ExceptionObject as Exception);
}

internal static class RegistrationPrompts
{
    internal static void ShowShellMenuPrompt()
    {
        // Yes adds the menu, No removes it, and any other choice, Cancel included, changes nothing
        // and shows no further dialog.
        DialogChoice choice = NativeDialog.Ask(
            "탐색기 우클릭 메뉴를 설정합니다.\n\n" +
            "[예] 추가    [아니요] 제거    [취소] 변경 없음");
        if (choice == DialogChoice.Yes)
        {
            ShellMenuRegistration.Register();
            NativeDialog.ShowInfo("우클릭 메뉴를 추가했습니다.");
        }
        else if (choice == DialogChoice.No)
        {
            ShellMenuRegistration.Unregister();
            NativeDialog.ShowInfo("우클릭 메뉴를 제거했습니다.");
        }
    }

    internal static void ShowContextMenuStylePrompt()
    {
        DialogChoice choice = NativeDialog.Ask(
            "'더 많은 옵션 표시'를 기본 메뉴로 사용하시겠습니까?\n" +
            "이 설정은 탐색기 전체에 적용됩니다.\n\n" +
            "[예] 클래식 메뉴    [아니요] Windows 기본값    [취소] 변경 없음");
        // Yes and No each save a setting and then show the same notice.
        if (choice == DialogChoice.Yes)
        {
            ClassicContextMenuSettings.Enable();
            NativeDialog.ShowInfo(
                "설정을 저장했습니다. 적용하려면 로그아웃하거나 Windows 탐색기를 다시 시작하세요.\n" +
                "Windows 11 24H2 이후 일부 빌드에서는 이 호환 설정이 적용되지 않을 수 있습니다.");
        }
        else if (choice == DialogChoice.No)
        {
            ClassicContextMenuSettings.RestoreWindowsDefault();
            NativeDialog.ShowInfo(
                "설정을 저장했습니다. 적용하려면 로그아웃하거나 Windows 탐색기를 다시 시작하세요.\n" +
                "Windows 11 24H2 이후 일부 빌드에서는 이 호환 설정이 적용되지 않을 수 있습니다.");
        }
    }
}
