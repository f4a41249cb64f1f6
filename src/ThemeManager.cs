/*
 * Switches the application between two colour palettes and keeps open windows and their title bars
 * in step. Apply stores the mode in IsDark and replaces every named brush in the application
 * resources, so DynamicResource references pick up the new colours. It then sets each open
 * window's background, foreground and title bar, and because ApplyTitleBar reads IsDark, the mode
 * must be stored first.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

namespace MusikdateienSyncer;

internal static class ThemeManager
{
    public static bool IsDark { get; private set; }

    private static readonly Dictionary<string, string> Light = new()
    {
        ["WindowBrush"] = "#F4F7FB", ["CardBrush"] = "#FFFFFF", ["RaisedBrush"] = "#F8FAFD",
        ["LineBrush"] = "#DCE4EE", ["TextBrush"] = "#172033", ["MutedBrush"] = "#68758A",
        ["AccentBrush"] = "#3979F6", ["AccentSoftBrush"] = "#EAF1FF", ["SuccessBrush"] = "#18855F",
        ["WarningBrush"] = "#B86A18", ["GridLineBrush"] = "#E9EEF5", ["RowAltBrush"] = "#F9FBFD",
        ["HeaderBrush"] = "#EEF3F9", ["OverlayBrush"] = "#CCEEF2F7"
    };

    private static readonly Dictionary<string, string> Dark = new()
    {
        ["WindowBrush"] = "#101722", ["CardBrush"] = "#182231", ["RaisedBrush"] = "#202C3D",
        ["LineBrush"] = "#334258", ["TextBrush"] = "#F2F5FA", ["MutedBrush"] = "#A1AEC0",
        ["AccentBrush"] = "#6C9CFF", ["AccentSoftBrush"] = "#263B5D", ["SuccessBrush"] = "#4DCCA0",
        ["WarningBrush"] = "#F2AD62", ["GridLineBrush"] = "#2A384C", ["RowAltBrush"] = "#1C2838",
        ["HeaderBrush"] = "#223147", ["OverlayBrush"] = "#E6101722"
    };

    public static void Apply(bool isDark)
    {
        IsDark = isDark;
        // Both palettes use the same keys, so switching replaces every brush instead of leaving
        // some from the previous palette.
        foreach (var (key, value) in isDark ? Dark : Light)
        {
            Application.Current.Resources[key] = new SolidColorBrush(
                (Color)ColorConverter.ConvertFromString(value));
        }
        foreach (Window window in Application.Current.Windows)
        {
            window.Background = (Brush)Application.Current.Resources["WindowBrush"];
            window.Foreground = (Brush)Application.Current.Resources["TextBrush"];
            ApplyTitleBar(window);
        }
    }

    public static void ApplyTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        // Windows that have no handle yet are left alone; ThemedDialog calls this again once its
        // handle exists.
        if (handle == IntPtr.Zero) return;
        var enabled = IsDark ? 1 : 0;
        // Passes 1 in dark mode and 0 otherwise; the returned status is not checked.
        DwmSetWindowAttribute(handle, 20, ref enabled, sizeof(int));
    }

    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attribute, ref int value, int size);
}
