using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace XZip.Shell;

/// <summary>
/// Closes the window when Escape is held for about a second. A single tap does nothing, so a
/// stray key press does not close the window.
/// </summary>
internal sealed class EscapeHoldBehavior
{
    private readonly Window _window;
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(1) };

    internal EscapeHoldBehavior(Window window)
    {
        _window = window;
        _timer.Tick += OnHeld;
        window.PreviewKeyDown += OnKeyDown;
        window.PreviewKeyUp += OnKeyUp;
    }

    private void OnKeyDown(object sender, KeyEventArgs e)
    {
        // A held key repeats KeyDown; only the first press starts the timer, so repeats do not
        // restart the hold.
        if (e.Key == Key.Escape && !e.IsRepeat)
        {
            _timer.Start();
        }
    }

    private void OnKeyUp(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Escape)
        {
            _timer.Stop();
        }
    }

    private void OnHeld(object? sender, EventArgs e)
    {
        _timer.Stop();
        _window.Close();
    }
}
