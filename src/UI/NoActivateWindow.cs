using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Belsavel.Native;

namespace Belsavel.UI;

/// <summary>
/// Base of the badge and the suggestion card: a borderless, transparent, topmost window with no
/// taskbar button that never takes focus from the app being checked, so clicking it does not
/// end the very field it is about.
/// </summary>
public class NoActivateWindow : Window
{
    public NoActivateWindow()
    {
        // Set here so a subclass's XAML only needs its size; XAML that sets them again wins.
        WindowStyle = WindowStyle.None;
        AllowsTransparency = true;
        Background = Brushes.Transparent;
        ShowInTaskbar = false;
        Topmost = true;
        ResizeMode = ResizeMode.NoResize;
        ShowActivated = false;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // ShowActivated only covers Show(); WS_EX_NOACTIVATE also keeps clicks from activating it,
        // and WS_EX_TOOLWINDOW keeps it out of Alt+Tab.
        var handle = new WindowInteropHelper(this).Handle;
        var style = NativeMethods.GetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE).ToInt64();
        NativeMethods.SetWindowLongPtr(handle, NativeMethods.GWL_EXSTYLE,
            new IntPtr(style | NativeMethods.WS_EX_NOACTIVATE | NativeMethods.WS_EX_TOOLWINDOW));
    }
}
