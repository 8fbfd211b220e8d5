using System;
using System.Windows;
using System.Windows.Controls;

namespace TelneVia.Views;

// The startup-item list's custom header strip: a notch column first, then the
// column headers side by side at their desired widths. A stock StackPanel would
// hand the headers infinite width and let the last one spill past the list's
// right edge; here the strip never reports more width than it is offered.
public sealed class StartupStripPanel : Panel
{
    /// <summary>
    /// Every child is measured with unbounded width, so each header reports its natural width; only
    /// the total is clamped to what the strip is offered.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
    {
        double total = 0, tallest = 0;
        var childSize = new Size(double.PositiveInfinity, availableSize.Height);
        foreach (UIElement child in InternalChildren)
        {
            child.Measure(childSize);
            total += child.DesiredSize.Width;
            tallest = Math.Max(tallest, child.DesiredSize.Height);
        }
        // Report what was needed, but never more than the width offered.
        return new Size(double.IsInfinity(availableSize.Width)
            ? total : Math.Min(total, availableSize.Width), tallest);
    }

    protected override Size ArrangeOverride(Size finalSize)
    {
        double fixedWidth = 0;
        // Index 0 is the notch, so it is left out of the fixed sum: every later header keeps its
        // full desired width and the notch absorbs any shortfall.
        for (int i = 1; i < InternalChildren.Count; i++)
            fixedWidth += InternalChildren[i].DesiredSize.Width;

        double x = 0;
        for (int i = 0; i < InternalChildren.Count; i++)
        {
            var child = InternalChildren[i];
            // Example: offered 300, headers summing 260, notch wanting 60 gives the notch 40; if
            // the headers alone exceed 300, the notch gets 0 and the headers run past the edge.
            double w = i == 0
                // The notch takes exactly its desired width while the window
                // allows; only a window narrower than that crops it.
                ? Math.Max(0, Math.Min(child.DesiredSize.Width,
                    finalSize.Width - fixedWidth))
                : child.DesiredSize.Width;
            // Each child is given the full arranged height, so headers of different desired
            // heights line up top and bottom.
            child.Arrange(new Rect(x, 0, w, finalSize.Height));
            x += w;
        }
        return finalSize;
    }
}
