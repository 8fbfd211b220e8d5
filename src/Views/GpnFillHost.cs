using System;
using System.Windows;
using System.Windows.Controls;

namespace TelneVia.Views
{
    /// <summary>
    /// Host that never reports more height than it is offered. When the offered height is
    /// unbounded, <see cref="Floor"/> caps the reported height instead.
    /// </summary>
    public sealed class GpnFillHost : Decorator
    {
        public static readonly DependencyProperty FloorProperty =
            DependencyProperty.Register(nameof(Floor), typeof(double), typeof(GpnFillHost),
                new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsMeasure));

        /// <summary>Height cap used when the offered height is unbounded.</summary>
        public double Floor
        {
            get => (double)GetValue(FloorProperty);
            set => SetValue(FloorProperty, value);
        }

        protected override Size MeasureOverride(Size constraint)
        {
            // With no child the host takes no space.
            if (Child is not UIElement child) return new Size(0, 0);
            // The child is measured with the full offer, so it can lay out as if unconstrained
            // before its height is clipped.
            child.Measure(constraint);
            var want = child.DesiredSize;
            // Never demand more than has been offered; with an unbounded offer, Floor is the cap.
            return new Size(want.Width, Math.Min(want.Height,
                double.IsInfinity(constraint.Height) ? Floor : constraint.Height));
        }

        /// <summary>
        /// The child is arranged to the host's final size, which may be shorter than the child's
        /// own desired height.
        /// </summary>
        protected override Size ArrangeOverride(Size arrangeSize)
        {
            // Width is passed through; only height is capped.
            Child?.Arrange(new Rect(arrangeSize));
            return arrangeSize;
        }
    }
}
