using System.Windows;

namespace TelneVia.Controls;

/// <summary>
/// Attached state the sidebar nav button template binds to to show an unread-count
/// badge (e.g. Messages).
/// </summary>
public static class NavBadge
{
    // The default of 0 means no badge.
    public static readonly DependencyProperty CountProperty =
        DependencyProperty.RegisterAttached("Count", typeof(int), typeof(NavBadge), new PropertyMetadata(0));
    /// <summary>
    /// Any int is stored as given; the template decides how zero or negative counts look.
    /// </summary>
    public static void SetCount(DependencyObject element, int value) => element.SetValue(CountProperty, value);
    /// <summary>
    /// Elements never set return the default 0.
    /// </summary>
    public static int GetCount(DependencyObject element) => (int)element.GetValue(CountProperty);
}
