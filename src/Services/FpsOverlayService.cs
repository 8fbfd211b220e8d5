using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using TelneVia.Views;

namespace TelneVia.Services;

/// <summary>
/// The one in-game overlay every page drives: shows and hides the <see cref="OverlayWindow"/>,
/// carries its appearance, stats and corner across hides, and toggles it on Ctrl+Shift+F.
/// </summary>
public sealed class FpsOverlayService : IDisposable
{
    private const int HotkeyId = 0x4650;
    private const uint ModControl = 0x0002, ModShift = 0x0004, ModNoRepeat = 0x4000;
    private const uint VkF = 0x46;
    private const int WmHotkey = 0x0312;

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint modifiers, uint vk);

    [DllImport("user32.dll")]
    private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

    private OverlayWindow? _window;
    private HwndSource? _hotkeySource;
    private OverlayWindow.OverlayPosition _position;
    // What the pages last set; null until one has.
    private (System.Windows.Media.Color color, double size, double opacity)? _appearance;
    private (bool fps, bool cpu, bool gpu, bool ram, bool temps)? _stats;

    /// <summary>Whether Ctrl+Shift+F is ours; false when another app holds it.</summary>
    public bool HotkeyRegistered { get; private set; }

    public bool IsVisible => _window?.IsVisible == true;

    public OverlayWindow.OverlayPosition Position
    {
        get => _position;
        set
        {
            _position = value;
            if (_window == null) return;
            _window.Position = value;
            _window.ApplyPosition();
        }
    }

    /// <param name="bgOpacity">0 to 1.</param>
    public void ApplyAppearance(System.Windows.Media.Color fontColor, double fontSize, double bgOpacity)
    {
        _appearance = (fontColor, fontSize, bgOpacity);
        if (_window != null) Paint(_window);
    }

    public void SetStatVisibility(bool fps, bool cpu, bool gpu, bool ram, bool temps)
    {
        _stats = (fps, cpu, gpu, ram, temps);
        _window?.SetStatVisibility(fps, cpu, gpu, ram, temps);
    }

    /// <summary>Registers Ctrl+Shift+F on the owner's window; once.</summary>
    public void RegisterHotkey(Window owner)
    {
        if (HotkeyRegistered || owner == null) return;
        var hwnd = new WindowInteropHelper(owner).EnsureHandle();
        _hotkeySource = HwndSource.FromHwnd(hwnd);
        _hotkeySource?.AddHook(HotkeyHook);
        HotkeyRegistered = RegisterHotKey(hwnd, HotkeyId, ModControl | ModShift | ModNoRepeat, VkF);
    }

    private IntPtr HotkeyHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WmHotkey && wParam.ToInt32() == HotkeyId)
        {
            Toggle();
            handled = true;
        }
        return IntPtr.Zero;
    }

    public void ShowOverlay()
    {
        if (_window == null)
        {
            var window = new OverlayWindow();
            window.Closed += (_, _) => { if (_window == window) _window = null; };
            _window = window;
            // Until a page has applied the full settings, the saved ones are read; ApplyToOverlay
            // comes back through this service's setters.
            if (_stats is not { } s) OverlaySettings.Load().ApplyToOverlay();
            else
            {
                Paint(window);
                window.SetStatVisibility(s.fps, s.cpu, s.gpu, s.ram, s.temps);
                window.Position = _position;
            }
        }
        _window.Show();
    }

    public void Toggle()
    {
        if (IsVisible) _window!.Hide();
        else ShowOverlay();
    }

    private void Paint(OverlayWindow window)
    {
        if (_appearance is not { } a) return;
        window.ApplyFontColor(a.color);
        window.ApplyFontSize(a.size);
        window.ApplyBackgroundOpacity(a.opacity);
    }

    public void Dispose()
    {
        if (HotkeyRegistered && _hotkeySource != null)
        {
            try { UnregisterHotKey(_hotkeySource.Handle, HotkeyId); } catch { }
            HotkeyRegistered = false;
        }
        try { _hotkeySource?.RemoveHook(HotkeyHook); } catch { }
        _hotkeySource = null;
        try { _window?.Close(); } catch { }
        _window = null;
    }
}
