using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Brushes = System.Windows.Media.Brushes;
using Key = System.Windows.Input.Key;

namespace TelneVia.Controls;

/// <summary>The left navigation rail: a brand mark, a back button, one radio item
/// per section and Settings at the foot. Items can carry a signal dot or a count.</summary>
public partial class NavRail : System.Windows.Controls.UserControl
{
    /// <summary>The back gesture named in the back button's tooltip.</summary>
    public const string BackShortcut = "Alt+Left";

    /// <summary>Back gesture: Alt+Left, or the keyboard's browser-back key.</summary>
    public static bool IsBackKey(Key key, Key systemKey, ModifierKeys modifiers)
        => (key == Key.System && systemKey == Key.Left && modifiers == ModifierKeys.Alt)
        || key == Key.BrowserBack;

    /// <summary>XButton1 = mouse back.</summary>
    public static bool IsBackMouseButton(MouseButton button) => button == MouseButton.XButton1;

    // SectionSelected: an item became checked by the user. SectionReselected: the
    // already-checked item was clicked again.
    public event Action<string>? SectionSelected;
    /// <summary>
    /// Raised only when the checked item is clicked again; Item_Click uses _selectedThisClick to
    /// tell this apart from a click that just selected the item.
    /// </summary>
    public event Action<string>? SectionReselected;
    public event Action? BackRequested;

    public static readonly IReadOnlyList<string> Sections =
        new[] { "Home", "Boost", "Games", "Network", "Maintain", "Protect", "Recover",
                "Guardian", "History", "Settings" };

    /// <summary>
    /// Returns the first checked section key, or null when none is checked. Setting an unknown or
    /// null key unchecks every item.
    /// </summary>
    public string? Active
    {
        get
        {
            foreach (var key in Sections)
                if (Button(key) is { IsChecked: true }) return key;
            return null;
        }
        set
        {
            var key = value is null ? null : Canonical(value);
            // Programmatic checks set here must not raise SectionSelected, so Item_Checked ignores
            // them while this flag is set.
            _syncing = true;
            try
            {
                foreach (var k in Sections)
                    if (Button(k) is { } b) b.IsChecked = k == key;
            }
            finally
            {
                _syncing = false;
            }
        }
    }

    /// <summary>
    /// Items are named "Rail" plus the section key, so any casing of a known key finds its button.
    /// Returns null for an unknown key.
    /// </summary>
    public RadioButton? Button(string section)
        => FindName("Rail" + Canonical(section)) as RadioButton;

    public void SetVisible(string section, bool visible)
    {
        // Hides the wrapping Grid rather than the button, so the item's dot or count and its
        // bottom gap go with it.
        if (Button(section)?.Parent is FrameworkElement item)
            item.Visibility = visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetCount(string section, int count)
    {
        // Only Maintain has a count chip, so other sections return here without any change.
        if (FindName("Count" + Canonical(section)) is not Border chip) return;
        if (FindName("Count" + Canonical(section) + "Text") is TextBlock text)
            text.Text = count > 9 ? "9+" : count.ToString();
        chip.Visibility = count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Shows the section's dot painted with the given brush resource, or
    /// hides it when the key is null.</summary>
    public void SetDot(string section, string? brushKey)
    {
        // Home, Boost, Recover and History have no dot, so calls for them do nothing.
        if (FindName("Dot" + Canonical(section)) is not Border dot) return;
        if (brushKey is null)
        {
            dot.Visibility = Visibility.Collapsed;
            return;
        }
        // A resource reference rather than a fixed brush, so the dot repaints when the theme swaps
        // the resource.
        dot.SetResourceReference(Border.BackgroundProperty, brushKey);
        dot.Visibility = Visibility.Visible;
    }

    /// <summary>The rail tooltip carries the signal in words, not only colour
    /// (the dot is extra reinforcement, never the sole carrier).</summary>
    public void SetSignalTip(string section, string? signal)
    {
        if (Button(section) is not { } button) return;
        // Uses the accessible name as the plain label, so the tooltip never builds on a signal
        // added by an earlier call.
        var label = AutomationProperties.GetName(button);
        button.ToolTip = string.IsNullOrWhiteSpace(signal) ? label : label + " · " + signal;
        // Null clears the item status to an empty string.
        AutomationProperties.SetItemStatus(button, signal ?? "");
    }

    public void SetBrandTip(string text) => BrandMark.ToolTip = text;

    /// <summary>Enables the back button only when there is a destination and names
    /// that destination in its tooltip and accessible name.</summary>
    public void SetBack(string? destination)
    {
        // A null, empty or blank destination disables the button and leaves the name as just
        // "Back".
        var enabled = !string.IsNullOrWhiteSpace(destination);
        var name = enabled ? "Back to " + destination : "Back";
        BackButton.IsEnabled = enabled;
        BackButton.ToolTip = name + " (" + BackShortcut + ")";
        AutomationProperties.SetName(BackButton, name);
    }

    private void Back_Click(object sender, RoutedEventArgs e) => BackRequested?.Invoke();

    private bool _syncing, _selectedThisClick;

    private void Item_Checked(object sender, RoutedEventArgs e)
    {
        if (_syncing || sender is not RadioButton r || !r.Name.StartsWith("Rail", StringComparison.Ordinal)) return;
        // On a user click WPF raises Checked before Click, so this flag tells the Click handler
        // that the click selected the item. The key is the name after its "Rail" prefix.
        _selectedThisClick = true;
        SectionSelected?.Invoke(r.Name.Substring(4));
    }

    private void Item_Click(object sender, RoutedEventArgs e)
    {
        // The flag is read and cleared on every click, so a stale value cannot suppress a later
        // reselect.
        var selected = _selectedThisClick;
        _selectedThisClick = false;
        if (selected || sender is not RadioButton r || !r.Name.StartsWith("Rail", StringComparison.Ordinal)) return;
        SectionReselected?.Invoke(r.Name.Substring(4));
    }

    /// <summary>Case-insensitive match against the section keys; an unknown key
    /// passes through unchanged.</summary>
    private static string Canonical(string key)
    {
        foreach (var s in Sections)
            if (string.Equals(s, key, StringComparison.OrdinalIgnoreCase)) return s;
        return key;
    }

    // Applies the spacing to the named rail parts; the last item gets no gap below it.
    internal static void ApplySpacing(FrameworkElement rail, RailSpacing s)
    {
        if (rail.FindName("Column") is FrameworkElement column)
            column.Margin = new Thickness(0, s.Edge, 0, s.Edge);
        if (rail.FindName("BrandMark") is FrameworkElement brand)
            brand.Margin = new Thickness(0, 0, 0, s.BrandGap);
        if (rail.FindName("BackButton") is FrameworkElement back)
            back.Margin = new Thickness(0, 0, 0, s.BackGap);
        // The last of the nine items gets no bottom gap, which matches the (gaps - 1) * ItemGap
        // term in NaturalHeight.
        if (rail.FindName("Items") is Panel items)
            for (var i = 0; i < items.Children.Count; i++)
                if (items.Children[i] is FrameworkElement item)
                    item.Margin = new Thickness(0, 0, 0, i < items.Children.Count - 1 ? s.ItemGap : 0);
    }

    public NavRail()
    {
        InitializeComponent();
        // Spacing follows the rail's own height, so it is recomputed on every resize.
        SizeChanged += (_, e) => ApplySpacing(this, RailSpacing.For(e.NewSize.Height));
    }
}

/// <summary>
/// The height-adaptive rail spacing. Comfortable spacing is used while every item
/// fits; on a shorter rail it steps down to Compact.
/// </summary>
internal readonly record struct RailSpacing(
    double Edge, double BrandGap, double BackGap, double ItemGap)
{
    public const double BrandHeight = 40, TileHeight = 48, FloorGap = 6;

    public static readonly RailSpacing Comfortable = new(20, 6, 10, 6);
    public static readonly RailSpacing Compact = new(12, 4, 6, 3);

    /// <summary>Height the rail needs to show every item at this spacing.</summary>
    public double NaturalHeight
    {
        get
        {
            // There are 10 sections. Settings sits outside the scroller, which leaves 9 tiles and
            // 8 item gaps inside it.
            var gaps = NavRail.Sections.Count - 1;
            // Brand, back button, 9 tiles, 8 gaps, then Settings. Comfortable gives
            // 40+40+6+48+10+432+48+48 = 672, and Compact gives 626.
            return 2 * Edge + BrandHeight + BrandGap
                 + TileHeight + BackGap + gaps * TileHeight + (gaps - 1) * ItemGap
                 + TileHeight;
        }
    }

    /// <summary>
    /// Compact applies below 678 (672 + 6). A height of 0 or less, as before layout, keeps
    /// Comfortable.
    /// </summary>
    public static RailSpacing For(double height) =>
        height > 0 && height < Comfortable.NaturalHeight + 6
            ? Compact : Comfortable;
}
