using System;
using System.Windows;
using System.Windows.Controls;

namespace TelneVia.Controls;

/// <summary>
/// PageTabs — a row of tabs that switches between sibling screens.
///
/// Items format: "Label=/target; Label2=/target2". The tab whose target equals
/// Active is checked; checking another tab navigates to its target. Targets the
/// edition does not offer are skipped, and the row hides when fewer than two
/// tabs remain.
/// </summary>
public sealed class PageTabs : Border
{
    /// <summary>
    /// A change to either Items or Active rebuilds the whole row.
    /// </summary>
    public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register(
        nameof(Items), typeof(string), typeof(PageTabs),
        new PropertyMetadata("", (d, _) => ((PageTabs)d).Rebuild()));

    public static readonly DependencyProperty ActiveProperty = DependencyProperty.Register(
        nameof(Active), typeof(string), typeof(PageTabs),
        new PropertyMetadata("", (d, _) => ((PageTabs)d).Rebuild()));

    public string Items
    {
        get => (string)GetValue(ItemsProperty);
        set => SetValue(ItemsProperty, value);
    }

    public string Active
    {
        get => (string)GetValue(ActiveProperty);
        set => SetValue(ActiveProperty, value);
    }

    private readonly StackPanel _row = new() { Orientation = Orientation.Horizontal };
    /// <summary>
    /// A unique group per instance keeps two tab rows from unchecking each other's tabs.
    /// </summary>
    private readonly string _group = "PageTabs" + Guid.NewGuid().ToString("N");

    public PageTabs()
    {
        // Styled through a resource reference so theme changes apply here too.
        SetResourceReference(StyleProperty, "DsSegmentBar");
        Child = _row;
        VerticalAlignment = VerticalAlignment.Bottom;
        // Rebuilds on load as well, because tabs built earlier still show a Checked guard that
        // ignores unloaded radios.
        Loaded += (_, _) => Rebuild();
    }

    private void Rebuild()
    {
        _row.Children.Clear();
        foreach (var entry in (Items ?? "").Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            var eq = entry.IndexOf('=');
            // Entries with no '=' or an empty label (an '=' at index 0) are skipped.
            if (eq <= 0) continue;
            var label = entry.Substring(0, eq).Trim();
            var target = entry.Substring(eq + 1).Trim();
            // Skip screens this edition does not offer.
            if (!EditionNav.IsOffered(target)) continue;
            var btn = new RadioButton
            {
                Content = label,
                GroupName = _group,
                IsChecked = string.Equals(target, Active, StringComparison.Ordinal),
                Tag = target
            };
            btn.SetResourceReference(StyleProperty, "DsPageTab");
            btn.Checked += (s, _) =>
            {
                // IsLoaded guard — a radio checked during build/teardown
                // does not navigate.
                if (s is RadioButton r && r.IsLoaded && r.Tag is string t && t != Active)
                    MainWindow.Instance?.NavigateTo(t);
            };
            _row.Children.Add(btn);
        }
        // A lone tab offers no choice — hide the row below two.
    Visibility = _row.Children.Count >= 2 ? Visibility.Visible : Visibility.Collapsed;
    }
}
