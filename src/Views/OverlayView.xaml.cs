using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using TelneVia.Controls;
using TelneVia.Services;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;

namespace TelneVia.Views;

/// <summary>
/// FPS Overlay configure view. A top-right switch turns the overlay on/off
/// <b>immediately</b> via <c>FpsOverlayService.Toggle()</c>, exactly like the Home tile —
/// both drive the one static <see cref="FpsOverlayService"/>. The settings UI round-trips
/// through the shared <see cref="OverlaySettings"/> keys, so the Home tile and this page
/// always agree. All controls restore on load and persist on change.
/// </summary>
public partial class OverlayView : UserControl, IFixedCanvasPage, IPageCleanup
{
    // The custom panel has a natural floor (header + preview + the controls card) so the
    // master Show-overlay switch and the legend Relay row are never pushed clear below the
    // card's non-scrolling edge, whatever the window size.
    public double MinCanvasHeight => 700;

    // The live settings record — keys, clamps and parse helpers live there so the overlay
    // reads exactly what this page writes.
    private OverlaySettings _s = new();

    // Round-trip guard: programmatic slider/colour selection must not read as a user
    // change and write looping Save()s.
    private bool _syncing;
    private bool _disposed;

    // 1Hz live status readout (Showing/Hidden + hotkey state).
    private readonly System.Windows.Threading.DispatcherTimer _statusTick;

    // Debounces slider SETTING saves while dragging: without it every ValueChanged fires a
    // synchronous Save() on the UI thread. At 400ms idle it writes exactly the same final
    // state, and any lifecycle event flushes immediately so a drag can't lose its tail.
    private readonly System.Windows.Threading.DispatcherTimer _saveDebounce;

    public OverlayView()
    {
        InitializeComponent();

        // Store build: the overlay has no discount legend. Collapse the Relay row rather
        // than showing an em dash where a number would otherwise be.
        if (AppEdition.IsStore)
        {
            // Collapsed, not Hidden, so the row takes no space and the controls below move up.
            LegendRelayRow.Visibility = Visibility.Collapsed;
        }

        BuildSwatches();

        // The preview stage takes the sidebar look from the shared palette tokens.
        HudPalette.Paint(Stage, Border.BackgroundProperty, "SidebarBgBrush");
        HudPalette.Paint(Stage, Border.BorderBrushProperty, "BorderBrush");

        _statusTick = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _statusTick.Tick += (_, _) =>
        {
            // Loaded-gate: a tick already queued before Stop can still fire after unload.
            if (IsLoaded)
            {
                RefreshStatus();
            }
        };

        _saveDebounce = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(400),
        };
        _saveDebounce.Tick += (_, _) =>
        {
            // Stopping inside the tick makes this a one-shot save per idle period rather than a
            // save every 400ms.
            _saveDebounce.Stop();
            _s.Save();
        };

        Loaded += OnLoaded;
        Unloaded += (_, _) =>
        {
            // Belt-and-braces: Unloaded can fire during navigation before Cleanup runs.
            _statusTick.Stop();
            // Flushing here as well as in Cleanup means a drag that ends just before navigation is
            // still saved, whichever event comes first.
            FlushSave();
        };
        IsVisibleChanged += (_, _) =>
        {
            // Visibility changes before Loaded are ignored because OnLoaded starts the tick itself
            // once the controls are restored.
            if (!IsLoaded || _disposed) return;
            if (IsVisible)
            {
                _statusTick.Start();
            }
            else
            {
                _statusTick.Stop();
            }
        };
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Once Cleanup has run, a later Loaded is ignored, so the timers never restart on a
        // torn-down page.
        if (_disposed) return;

        // Restore from the shared keys on every load (returning to the page re-reads),
        // clamping a stored value into the slider's range.
        _s = OverlaySettings.Load();
        // Raised before any control is assigned: setting the slider fires ValueChanged and
        // checking a swatch fires Checked, and without the guard those handlers would treat the
        // restore as a user edit and save it back.
        _syncing = true;
        try
        {
            // Clamped to the slider range so a stored size outside it can't push the
            // thumb past the end of the track.
            FontSizeSlider.Value = Math.Clamp(
                _s.FontSize,
                FontSizeSlider.Minimum,
                FontSizeSlider.Maximum);
            CustomColorBox.Text = _s.FontColorHex.TrimStart('#');
            CustomColorError.Visibility = Visibility.Collapsed;
            SyncSwatches();
        }
        finally { _syncing = false; }

        // The cast truncates; the slider snaps to whole ticks, so it only matters for a stored
        // fractional size, e.g. 14.7 reads "14".
        FontSizeText.Text = ((int)_s.FontSize).ToString();
        ColorHexText.Text = _s.FontColorHex;

        ApplyPreview();
        SyncAutoShow(OverlayAutoShow.Read());
        RefreshStatus();

        // Push the restored colour/size/background live only when the overlay is already
        // up, which covers a window that was open before navigation.
        if (MainWindow.Overlay.IsVisible)
        {
            _s.ApplyToOverlay();
        }

        // The tick starts only if the page is actually visible at load; IsVisibleChanged handles
        // showing and hiding afterwards.
        if (IsVisible)
        {
            _statusTick.Start();
        }
    }

    /// <summary>
    /// IPageCleanup: stop the 1Hz tick and flush a pending colour/size save. Switch/combo
    /// PROPERTY handlers are left attached (they check IsLoaded); only handlers on objects
    /// that OUTLIVE the page — none here — would need detaching.
    /// </summary>
    public void Cleanup()
    {
        if (_disposed) return;
        try
        {
            _statusTick.Stop();
            FlushSave();
        }
        catch
        {
            // resource gone during teardown — nothing to do
        }
        // Set after the try, so even a failed flush still marks the page finished and a second
        // Cleanup does nothing.
        _disposed = true;
    }

    // ------------------------------------------------------------------
    // Overlay — master switch (immediate)
    // ------------------------------------------------------------------

    private void Toggle_Click(object sender, RoutedEventArgs e)
    {
        // Loaded-gate: ignore clicks that arrive before the page is loaded.
        if (!IsLoaded) return;
        // IsVisible is read after Toggle, so it reflects the new state: the appearance is pushed
        // only when this click showed the overlay.
        var fps = MainWindow.Overlay;
        fps.Toggle();                    // same call as the Home tile — one static service

        // Showing: push the restored colour/size/background into the live window.
        if (fps.IsVisible)
        {
            _s.ApplyToOverlay();
        }

        RefreshStatus();
    }

    /// <summary>
    /// Updates the overlay-state readout + the hotkey hint pair via the one static
    /// service the toggle button drives — nothing re-derives state.
    /// </summary>
    private void RefreshStatus()
    {
        var fps = MainWindow.Overlay;
        var visible = fps.IsVisible;

        var toggleText = visible ? "Hide overlay" : "Show overlay";
        // Compared first so the 1Hz tick does not reassign unchanged text every second.
        if (ToggleText.Text != toggleText) ToggleText.Text = toggleText;
        StatusText.Text = visible ? "Showing" : "Hidden";
        StatusDot.SetResourceReference(System.Windows.Shapes.Shape.FillProperty,
            visible ? "SuccessBrush" : "TextMutedBrush");

        // Hint when the hotkey is registered; the missing note otherwise.
        var registered = fps.HotkeyRegistered;
        HotkeyHint.Visibility = registered ? Visibility.Visible : Visibility.Collapsed;
        HotkeyMissing.Visibility = registered ? Visibility.Collapsed : Visibility.Visible;
    }

    // ------------------------------------------------------------------
    // Overlay — auto show rules
    // ------------------------------------------------------------------

    // The returned state is the source of truth: the boxes repaint from what
    // OverlayAutoShow reports rather than from what the user last clicked.
    private void SyncAutoShow((bool OnGameDetect, bool AtLaunch) state)
    {
        ChkOnGame.IsChecked = state.OnGameDetect;
        ChkAtLaunch.IsChecked = state.AtLaunch;
    }

    private void OnGame_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // IsChecked == true maps a null (indeterminate) state to false.
        SyncAutoShow(OverlayAutoShow.SetOnGameDetect(ChkOnGame.IsChecked == true));
    }

    private void AtLaunch_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        SyncAutoShow(OverlayAutoShow.SetAtLaunch(ChkAtLaunch.IsChecked == true));
    }

    // ------------------------------------------------------------------
    // Font size
    // ------------------------------------------------------------------

    private void FontSize_Changed(
        object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        if (!IsLoaded || _syncing) return;
        _s.FontSize = FontSizeSlider.Value;
        FontSizeText.Text = ((int)_s.FontSize).ToString();
        ApplyPreview();

        // Live-apply the new size to the overlay.
        MainWindow.Overlay.ApplyAppearance(_s.FontColor, _s.FontSize, _s.BgOpacity / 100.0);

        // Persist on the debounce timer — the value is already applied live above; the
        // flush-on-lifecycle handlers cover the pending tail.
        _saveDebounce.Stop();
        _saveDebounce.Start();
    }

    // ------------------------------------------------------------------
    // Font color — swatches + custom hex
    // ------------------------------------------------------------------

    // Eight fixed presets, theme-independent (the overlay is an always-on-top HUD, not
    // chassis UI). Built in code so each swatch can carry its own tooltip.
    private static readonly (string Hex, string Name)[] Presets =
    [
        ("#7BE63B", "Green"),
        ("#42C6FF", "Cyan"),
        ("#F0F0F8", "White"),
        ("#FBBF24", "Yellow"),
        ("#FB923C", "Orange"),
        ("#EF4444", "Red"),
        ("#EC4899", "Pink"),
        ("#A855F7", "Purple"),
    ];

    private static readonly Color LabelColor = Color.FromArgb(96, 255, 255, 255);
    private static readonly Color SeparatorColor = Color.FromArgb(48, 255, 255, 255);
    private static readonly Color TempColor = Color.FromRgb(255, 179, 71);

    private void BuildSwatches()
    {
        foreach (var (hex, name) in Presets)
        {
            var swatch = new RadioButton
            {
                Tag = hex,
                Background = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(hex)),
                ToolTip = name,
            };

            // A resource reference rather than a lookup, so each swatch picks up the style again
            // if the resource is replaced.
            swatch.SetResourceReference(StyleProperty, "OvSwatch");
            System.Windows.Automation.AutomationProperties.SetName(swatch, name);
            swatch.Checked += Swatch_Checked;
            Swatches.Children.Add(swatch);
        }
    }

    // Reflect the current colour in the swatch selection (custom colours match none).
    private void SyncSwatches()
    {
        var current = _s.FontColorHex;
        foreach (var child in Swatches.Children)
        {
            if (child is RadioButton swatch)
            {
                // A custom colour equal to no preset unchecks every swatch, so no radio button
                // shows as selected.
                swatch.IsChecked = string.Equals(
                    swatch.Tag as string, current, StringComparison.OrdinalIgnoreCase);
            }
        }
    }

    private void Swatch_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _syncing) return;
        if (sender is RadioButton { Tag: string hex })
        {
            SetColor(hex);
        }
    }

    private void CustomColor_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        ApplyCustomColor();
    }

    private void CustomColorBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (!IsLoaded || e.Key != Key.Enter) return;
        ApplyCustomColor();
        e.Handled = true;
    }

    private void ApplyCustomColor()
    {
        var hex = CustomColorBox.Text.Trim().TrimStart('#');
        // Exactly six hex digits after any leading '#' is accepted; three-digit shorthand and
        // alpha forms are rejected. The box's MaxLength of 7 leaves room for '#' plus six digits.
        bool ok = hex.Length == 6 && IsHex(hex);
        CustomColorError.Visibility = ok ? Visibility.Collapsed : Visibility.Visible;
        if (!ok) return;

        // The hex is passed on in a single form, '#' plus upper-case digits. The swatch comparison
        // is case-insensitive in any case.
        SetColor("#" + hex.ToUpperInvariant());
        // SyncSwatches may check a preset whose hex matches the custom entry, which raises
        // Checked; the guard stops Swatch_Checked from calling SetColor and saving a second time.
        _syncing = true;
        try { SyncSwatches(); } finally { _syncing = false; }
    }

    private static bool IsHex(string s)
    {
        foreach (var c in s)
        {
            if (!Uri.IsHexDigit(c)) return false;
        }
        return true;
    }

    private void SetColor(string hex)
    {
        try
        {
            // ConvertFromString throws on a string it can't parse; the catch leaves the previous
            // colour, preview and saved record exactly as they were.
            _s.FontColor = (Color)ColorConverter.ConvertFromString(hex);
        }
        catch
        {
            return;                  // guard: leave the colour untouched
        }

        ColorHexText.Text = _s.FontColorHex;
        CustomColorBox.Text = _s.FontColorHex.TrimStart('#');
        CustomColorError.Visibility = Visibility.Collapsed;
        ApplyPreview();

        // Live push, like the size handler; the colour persists immediately.
        MainWindow.Overlay.ApplyAppearance(
            _s.FontColor, _s.FontSize, _s.BgOpacity / 100.0);
        // Colour changes are discrete clicks, so they save at once rather than through the
        // debounce; a size save still pending on the timer writes the same record later.
        _s.Save();
    }

    // Flushes a pending debounced settings save (no-op when nothing is pending). Called
    // from Unloaded + Cleanup, and the colour handler Saves first — so the persisted
    // record is exactly current at every lifecycle boundary.
    private void FlushSave()
    {
        // The debounce timer is enabled only while a save is pending, so this check is what makes
        // the flush a no-op otherwise.
        if (!_saveDebounce.IsEnabled) return;
        _saveDebounce.Stop();
        _s.Save();
    }

    // ------------------------------------------------------------------
    // Preview — repaint one colour into every live-style stat, size them to
    // the font-size setting (smallest-readable 6px floor), and preview the
    // background tint over a fixed dark stat row.
    // ------------------------------------------------------------------

    private void ApplyPreview()
    {
        // Recolour + resize the preview stats to mirror the overlay: values take the
        // current colour (the FPS sub-line at half alpha), labels a neutral dim and the
        // game row faint; temperature keeps its amber tertiary; both separators use a
        // fixed low-alpha white.
        var cur = _s.FontColor;
        // Each brush is frozen once and shared by several elements; frozen brushes are immutable
        // and can be shared this way.
        var brush = FrozenBrush(cur);
        // Alpha 128 of 255 is roughly half opacity, and 96 in the next line about 38%, so the
        // sub-line and the game row fade with the chosen colour.
        var dim = FrozenBrush(Color.FromArgb(128, cur.R, cur.G, cur.B));
        var faint = FrozenBrush(Color.FromArgb(96, cur.R, cur.G, cur.B));
        var labelBrush = FrozenBrush(LabelColor);
        var tempBrush = FrozenBrush(TempColor);
        var sepBrush = FrozenBrush(SeparatorColor);

        var size = _s.FontSize;
        PvFpsVal.Foreground = brush;
        // The FPS number sits four points above the base size, e.g. size 14 gives 18 for the value
        // and 13 for the " FPS" sub-line.
        PvFpsVal.FontSize = size + 4;
        PvFpsSub.Foreground = dim;
        // The 6 floor applies only when size - 1 falls below it; at the slider minimum of 9 the
        // sub-line is 8.
        PvFpsSub.FontSize = Math.Max(6, size - 1);

        foreach (var (lbl, val) in new[]
        {
            (PvFtLabel, PvFtVal), (PvLowLabel, PvLowVal), (PvCpuLabel, PvCpuVal),
            (PvGpuLabel, PvGpuVal), (PvRamLabel, PvRamVal), (PvPingLabel, PvPingVal),
        })
        {
            lbl.Foreground = labelBrush;
            lbl.FontSize = size;
            val.Foreground = brush;
            val.FontSize = size;
        }

        PvGame.Foreground = faint;
        PvGame.FontSize = Math.Max(6, size - 1);

        // Temperature stays amber (the overlay's tertiary) — colour-independent — and
        // disappears outright when temps are toggled off.
        foreach (var temp in new[] { PvCpuTemp, PvGpuTemp })
        {
            temp.Foreground = tempBrush;
            temp.FontSize = size;
            temp.Visibility = _s.ShowTemps ? Visibility.Visible : Visibility.Collapsed;
        }

        PvSep1.Background = sepBrush;
        PvSep2.Background = sepBrush;

        // A percentage is mapped to a byte alpha, e.g. 40% gives 0.4 * 255 = 102. The clamp keeps
        // an out-of-range stored value from wrapping in the byte cast.
        var bgAlpha = (byte)Math.Clamp(_s.BgOpacity / 100.0 * 255.0, 0, 255);
        Strip.Background = FrozenBrush(Color.FromArgb(bgAlpha, 10, 12, 15));
        Strip.BorderBrush = FrozenBrush(Color.FromArgb(48, cur.R, cur.G, cur.B));

        // Element visibility — hidden stats collapse and the containing panel shrinks to
        // what's visible. The middle separator shows only when both groups are visible;
        // the last one whenever either group is.
        PvFps.Visibility = _s.ShowFps ? Visibility.Visible : Visibility.Collapsed;
        PvFt.Visibility = _s.ShowFrametime ? Visibility.Visible : Visibility.Collapsed;
        PvLow.Visibility = _s.ShowLow1 ? Visibility.Visible : Visibility.Collapsed;
        PvCpu.Visibility = _s.ShowCpu ? Visibility.Visible : Visibility.Collapsed;
        PvGpu.Visibility = _s.ShowGpu ? Visibility.Visible : Visibility.Collapsed;
        PvRam.Visibility = _s.ShowRam ? Visibility.Visible : Visibility.Collapsed;
        PvPing.Visibility = _s.ShowPing ? Visibility.Visible : Visibility.Collapsed;

        var fpsGroup = _s.ShowFps || _s.ShowFrametime || _s.ShowLow1;
        var hwGroup = _s.ShowCpu || _s.ShowGpu || _s.ShowRam || _s.ShowPing;
        // The first separator sits between the FPS group and the hardware group, so it needs both;
        // the trailing one needs only one group.
        PvSep1.Visibility = fpsGroup && hwGroup ? Visibility.Visible : Visibility.Collapsed;
        PvSep2.Visibility = fpsGroup || hwGroup ? Visibility.Visible : Visibility.Collapsed;

        // Preview corner — mirrors the live strip's four-corner snap: the panel pins to the
        // chosen corner like the real window, and the label reads the chosen corner.
        var pos = _s.Position;
        var right = pos == OverlayWindow.OverlayPosition.TopRight
            || pos == OverlayWindow.OverlayPosition.BottomRight;
        var bottom = pos == OverlayWindow.OverlayPosition.BottomLeft
            || pos == OverlayWindow.OverlayPosition.BottomRight;
        Strip.HorizontalAlignment = right
            ? System.Windows.HorizontalAlignment.Right
            : System.Windows.HorizontalAlignment.Left;
        Strip.VerticalAlignment = bottom
            ? System.Windows.VerticalAlignment.Bottom
            : System.Windows.VerticalAlignment.Top;
        // The default arm covers TopLeft and any other value, matching the Left/Top alignment
        // chosen above.
        var placement = pos switch
        {
            OverlayWindow.OverlayPosition.TopRight => "Top right",
            OverlayWindow.OverlayPosition.BottomLeft => "Bottom left",
            OverlayWindow.OverlayPosition.BottomRight => "Bottom right",
            _ => "Top left",
        };
        // The int cast truncates, e.g. 62.5 shows as "62% background".
        PreviewMeta.Text = $"{placement} · {(int)_s.BgOpacity}% background";
    }

    // A frozen solid brush for the preview stats.
    internal static System.Windows.Media.Brush FrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        // Frozen brushes cannot be changed later, so any recolour must build a new brush as
        // ApplyPreview does.
        brush.Freeze();
        return brush;
    }
}
