using System;
using System.Windows;
using System.Windows.Controls;

namespace TelneVia.Views
{
    /// <summary>
    /// Stacks its rows top to bottom and shows only the rows that fit whole in its height, so a
    /// fixed-height card never shows half of a wrapped row.
    /// </summary>
    public sealed class WholeRowsPanel : Panel
    {
        protected override Size MeasureOverride(Size availableSize)
        {
            double width = 0, height = 0;
            foreach (UIElement child in InternalChildren)
            {
                child.Measure(new Size(availableSize.Width, double.PositiveInfinity));
                // The first row that does not fit ends the count, as it does in the arrange pass.
                if (height + child.DesiredSize.Height > availableSize.Height + .5) break;
                height += child.DesiredSize.Height;
                width = Math.Max(width, child.DesiredSize.Width);
            }
            return new Size(width, height);
        }

        protected override Size ArrangeOverride(Size finalSize)
        {
            double y = 0;
            bool overflowed = false;
            foreach (UIElement child in InternalChildren)
            {
                double h = child.DesiredSize.Height;
                // The half-pixel slack keeps rounding noise from hiding a row that exactly fits;
                // once one row overflows, every later row is hidden too, so no gap is filled by a
                // shorter row.
                if (overflowed || y + h > finalSize.Height + .5)
                {
                    overflowed = true;
                    // An empty slot clips the row away without touching its Visibility.
                    child.Arrange(new Rect(0, 0, 0, 0));
                    continue;
                }
                child.Arrange(new Rect(0, y, finalSize.Width, h));
                y += h;
            }
            return finalSize;
        }
    }
}
