using System;
using System.Windows;
using System.Windows.Controls;

namespace TelneVia.Views;

// Sizes its single child (the startup list's ItemsPresenter) to fill the height
// it is arranged in — and measures 0 height, so that filling the row never
// changes how tall the list grid reports it is. The width still comes from the
// incoming constraint whenever one is given.
public sealed class StartupFillHost : Decorator
{
    /// <summary>
    /// NaN means no measure has happened yet, and the first arrange always measures the child.
    /// </summary>
    private double _measuredHeight = double.NaN;

    // An infinite height constraint is measured as 0; the height used is
    // remembered, so arrange only measures again when the real height differs.
    protected override Size MeasureOverride(Size constraint)
    {
        if (Child is null) return default;
        double height = double.IsInfinity(constraint.Height) ? 0 : constraint.Height;
        _measuredHeight = height;
        // Measure the child at the height it will really be given, so wrapping
        // and vertical alignment inside it settle against that same number.
        Child.Measure(new Size(constraint.Width, height));
        // The height reported is always 0, whatever the child wants.
        return new Size(double.IsInfinity(constraint.Width)
            ? Child.DesiredSize.Width : constraint.Width, 0);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (Child is null) return arrangeSize;
        // A difference of half a pixel or less counts as the same height, so rounding noise does
        // not cause a second measure on every arrange.
        if (double.IsNaN(_measuredHeight) || Math.Abs(_measuredHeight - arrangeSize.Height) > 0.5)
        {
            _measuredHeight = arrangeSize.Height;
            // Measuring again at the arranged size lets the child settle against the height it
            // really gets, which may differ from the height measure was given.
            Child.Measure(arrangeSize);
        }
        Child.Arrange(new Rect(arrangeSize));
        return arrangeSize;
    }
}
