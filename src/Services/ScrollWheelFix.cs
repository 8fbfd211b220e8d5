using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TelneVia.Services;

/// <summary>
/// A list or box that scrolls inside a scrolling page keeps the mouse wheel even when it cannot
/// move any further, so the page under the pointer stops scrolling. Installed once for every
/// <see cref="ScrollViewer"/> in the app: when the scroller under the pointer is already at its end
/// in the wheel's direction (or cannot scroll at all), the wheel goes to the element around it.
/// </summary>
internal static class ScrollWheelFix
{
    internal static void Install() =>
        EventManager.RegisterClassHandler(typeof(ScrollViewer), UIElement.PreviewMouseWheelEvent,
            new MouseWheelEventHandler(OnPreviewMouseWheel));

    private static void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (e.Handled || sender is not ScrollViewer sv) return;
        // The preview tunnels from the outermost scroller inwards; only the one nearest the
        // pointer decides, or an outer page at its end would take the wheel from a list that can
        // still scroll.
        if (!ReferenceEquals(NearestScrollViewer(e.OriginalSource as DependencyObject), sv)) return;

        bool atEnd = e.Delta > 0 ? sv.VerticalOffset <= 0 : sv.VerticalOffset >= sv.ScrollableHeight;
        if (!atEnd) return;
        if (VisualTreeHelper.GetParent(sv) is not UIElement parent) return;

        // Handling the preview keeps this scroller from swallowing the wheel; the same wheel is then
        // raised from its parent, so it bubbles up to the next scroller out.
        e.Handled = true;
        parent.RaiseEvent(new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
            Source = sv,
        });
    }

    private static ScrollViewer? NearestScrollViewer(DependencyObject? d)
    {
        // A Run inside a TextBlock is not a Visual, so its way up is the logical tree.
        while (d != null && d is not ScrollViewer)
            d = d is Visual ? VisualTreeHelper.GetParent(d) : LogicalTreeHelper.GetParent(d);
        return d as ScrollViewer;
    }
}
