/*
 * A WPF decorator that caps its one child's height, falling back to NaturalHeight when layout
 * offers unlimited height, plus a helper that shows only the leading panel children whose stacked
 * heights fit the host's current size and collapses the rest.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TelneVia.Views
{
    public sealed class CardListHost : Decorator
    {
        public static readonly DependencyProperty NaturalHeightProperty =
            DependencyProperty.Register(nameof(NaturalHeight), typeof(double), typeof(CardListHost),
                new FrameworkPropertyMetadata(150.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        public double NaturalHeight
        {
            get => (double)this.GetValue(NaturalHeightProperty);
            set => this.SetValue(NaturalHeightProperty, value);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            var child = this.Child;
            if (child is null) return default;
            child.Measure(constraint);
            var d = child.DesiredSize;

            // An infinite constraint, as inside a ScrollViewer, has no height to cap to, so
            // NaturalHeight (default 150) is used: a 400-high child then reports 150.
            double height = double.IsPositiveInfinity(constraint.Height)
                ? NaturalHeight
                : constraint.Height;
            return new Size(d.Width, Math.Min(d.Height, height));
        }

        protected override Size ArrangeOverride(Size arrangeSize)
        {
            this.Child?.Arrange(new Rect(arrangeSize));
            return arrangeSize;
        }

        public static void FitWholeRows(FrameworkElement host, Panel list)
        {
            double h = host.ActualHeight, w = host.ActualWidth;
            // Before the first layout pass ActualHeight and ActualWidth are 0, so nothing is
            // changed.
            if (h <= 0 || w <= 0) return;

            double heightUsed = 0;
            bool overflowed = false;
            foreach (var child in list.Children)
            {
                if (child is not FrameworkElement fe) continue;
                // Making the child visible first matters because a collapsed element measures to
                // zero height and would always seem to fit.
                fe.Visibility = Visibility.Visible;
                fe.Measure(new Size(w, double.PositiveInfinity));
                // After one child fails to fit, every later child collapses too, so shown rows
                // stay contiguous; the .5 absorbs rounding, so rows summing 100.4 still fit a
                // 100-high host.
                if (overflowed || heightUsed + fe.DesiredSize.Height > h + .5)
                {
                    overflowed = true;
                    fe.Visibility = Visibility.Collapsed;
                }
                else
                {
                    heightUsed += fe.DesiredSize.Height;
                }
            }
        }
    }
}
