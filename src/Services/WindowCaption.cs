using System.Runtime.InteropServices;

namespace TelneVia.Services;

/// <summary>
/// Paint the title bar to match the theme (DWM immersive dark mode + explicit caption,
/// text and border colours). Applied when a window's handle exists and again on
/// theme change, so the chrome does not stay stale while the body theme changes.
/// </summary>
public static class WindowCaption
{
    /// <summary>
    /// Attribute 19 is also set because some Windows builds recognise only the older value for dark
    /// mode; a build that does not know it just returns an error.
    /// </summary>
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE_OLD = 19;
    private const int DWMWA_USE_IMMERSIVE_DARK_MODE = 20;
    /// <summary>
    /// The caption, text and border attributes are not supported on older Windows builds, where the
    /// call fails without throwing and the default chrome stays.
    /// </summary>
    private const int DWMWA_BORDER_COLOR = 34;       // 'COLORREF'
    private const int DWMWA_CAPTION_COLOR = 35;
    private const int DWMWA_TEXT_COLOR = 36;

    /// <summary>
    /// PreserveSig keeps HRESULT failures as return values, which are ignored, so an unsupported
    /// attribute never throws.
    /// </summary>
    [DllImport("dwmapi.dll", PreserveSig = true)]
    private static extern int DwmSetWindowAttribute(nint hwnd, int attr, ref int value, int size);

    /// <summary>
    /// A <see cref="System.Windows.Media.Color"/> as the little-endian 0x00BBGGRR
    /// 'COLORREF' DWM expects.
    /// </summary>
    public static int ToColorRef(System.Windows.Media.Color c) => c.R | (c.G << 8) | (c.B << 16);

    // Live theme palette, resolved by key, so the caption follows the current palette.
    private static System.Windows.Media.Color? ThemeColor(string key)
        => (System.Windows.Application.Current?.TryFindResource(key)
            as System.Windows.Media.SolidColorBrush)?.Color;

    public static void Apply(System.Windows.Window w)
    {
        // Before the window is shown its handle is zero and nothing is painted, so this must be
        // called again once the handle exists.
        if (w is null) return;
        try
        {
            var hwnd = new System.Windows.Interop.WindowInteropHelper(w).Handle;
            if (hwnd == System.IntPtr.Zero) return;

            // Dark mode is set first so that, where the explicit colours are not supported, the
            // frame still matches the theme.
            int dark = App.IsDarkTheme ? 1 : 0;
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE, ref dark, sizeof(int));
            DwmSetWindowAttribute(hwnd, DWMWA_USE_IMMERSIVE_DARK_MODE_OLD, ref dark, sizeof(int));

            // Caption background → BgBrush; caption text → TextBrush; accent border → BorderBrush.
            if (ThemeColor("BgBrush") is { } bg)
            {
                int col = ToColorRef(bg);
                DwmSetWindowAttribute(hwnd, DWMWA_CAPTION_COLOR, ref col, sizeof(int));
            }
            if (ThemeColor("TextBrush") is { } fg)
            {
                int col = ToColorRef(fg);
                DwmSetWindowAttribute(hwnd, DWMWA_TEXT_COLOR, ref col, sizeof(int));
            }
            if (ThemeColor("BorderBrush") is { } border)
            {
                int col = ToColorRef(border);
                DwmSetWindowAttribute(hwnd, DWMWA_BORDER_COLOR, ref col, sizeof(int));
            }
        }
        catch { }
    }

    /// <summary>
    /// Re-paint the caption of every open window. Called when the theme changes, so a
    /// window opened in another theme joins it as well.
    /// </summary>
    public static void ApplyToAllOpenWindows()
    {
        try
        {
            // This is null when no WPF Application is running, such as during shutdown or outside
            // the app.
            var windows = System.Windows.Application.Current?.Windows;
            if (windows is null) return;
            // Apply swallows its own errors, so one failing window does not stop the rest from
            // being repainted.
            foreach (System.Windows.Window w in windows) Apply(w);
        }
        catch { }
    }
}
