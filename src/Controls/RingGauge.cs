using System;
using System.Windows;
using System.Windows.Media;

namespace TelneVia.Controls;

/// <summary>
/// The New-Engine instrument ring. Two arcs opening from the lower-left (-135°) sweeping 270° clockwise,
/// the convention used for temperature and frequency instruments. Arcs, never full circles. WPF counts
/// angles clockwise from straight up, and the arc endpoint is computed in its own coordinates; there is
/// no y-flip to remember.
/// </summary>
public class RingGauge : FrameworkElement
{
    private const double StartAngleDeg = -135;   // open at the lower-left
    private const double SweepDeg = 270;         // clockwise to the lower-right

    public static readonly DependencyProperty ValueProperty =
        DependencyProperty.Register(nameof(Value), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty MaximumProperty =
        DependencyProperty.Register(nameof(Maximum), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(100.0, FrameworkPropertyMetadataOptions.AffectsRender));

    /// <summary>No reading: draw the underlying track only, no value arc. An honest blank, never a zero.</summary>
    public static readonly DependencyProperty IsUnknownProperty =
        DependencyProperty.Register(nameof(IsUnknown), typeof(bool), typeof(RingGauge),
            new FrameworkPropertyMetadata(false, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty StrokeProperty =
        DependencyProperty.Register(nameof(Stroke), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty TrackProperty =
        DependencyProperty.Register(nameof(Track), typeof(Brush), typeof(RingGauge),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));

    public static readonly DependencyProperty ThicknessProperty =
        DependencyProperty.Register(nameof(Thickness), typeof(double), typeof(RingGauge),
            new FrameworkPropertyMetadata(9.0, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Value { get => (double)GetValue(ValueProperty); set => SetValue(ValueProperty, value); }
    public double Maximum { get => (double)GetValue(MaximumProperty); set => SetValue(MaximumProperty, value); }
    public bool IsUnknown { get => (bool)GetValue(IsUnknownProperty); set => SetValue(IsUnknownProperty, value); }
    public Brush? Stroke { get => (Brush?)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public Brush? Track { get => (Brush?)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }
    public double Thickness { get => (double)GetValue(ThicknessProperty); set => SetValue(ThicknessProperty, value); }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // A control not yet laid out has zero size; drawing then would produce degenerate
        // geometry.
        if (w <= 0 || h <= 0) return;

        double t = Math.Max(1, Thickness);
        // Example: a 120×100 control with thickness 9 gets radius (100 − 9) / 2 = 45.5, so the
        // stroke's outer edge lands exactly on the shorter side.
        double radius = (Math.Min(w, h) - t) / 2.0;   // inset by half the stroke so it never clips
        if (radius <= 0) return;
        var center = new Point(w / 2.0, h / 2.0);

        // Square caps end the arc on a flat edge rather than stopping in a round blob, which is what keeps
        // the line weight in step with the rest of the Brutal surface.
        Brush track = Track ?? new SolidColorBrush(Color.FromArgb(0x1C, 0xFF, 0xFF, 0xFF));
        var trackPen = new Pen(track, t) { StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square };
        if (IsUnknown)   // a dashed track, so no reading never looks like an empty one
        {
            // Dash lengths are in multiples of the pen thickness: at thickness 9 each dash is
            // about 2.2 DIPs with a 6.5 DIP gap.
            trackPen.DashStyle = new DashStyle(new double[] { 0.24, 0.72 }, 0);
            // Square caps would extend every dash by half the thickness on each end and close the
            // gaps, so all caps go flat here.
            trackPen.DashCap = PenLineCap.Flat; trackPen.StartLineCap = PenLineCap.Flat; trackPen.EndLineCap = PenLineCap.Flat;
        }
        dc.DrawGeometry(null, trackPen, Arc(center, radius, StartAngleDeg, SweepDeg));

        if (IsUnknown) return;

        // A zero or negative maximum would divide by zero or invert the fraction, so it falls back
        // to 100.
        double max = Maximum <= 0 ? 100.0 : Maximum;
        // Example: Value 60 of Maximum 80 gives 0.75, a 202.5° arc; readings above the maximum pin
        // the arc full, and NaN or negative readings draw nothing.
        double fraction = Math.Clamp(Value / max, 0, 1);
        // A zero-sweep arc with square caps would still paint a small square at the start, which
        // would read as a value.
        if (fraction <= 0) return;

        var pen = new Pen(Stroke, t) { StartLineCap = PenLineCap.Square, EndLineCap = PenLineCap.Square };
        dc.DrawGeometry(null, pen, Arc(center, radius, StartAngleDeg, SweepDeg * fraction));
    }

    /// <summary>
    /// An arc from <paramref name="startDeg"/> sweeping <paramref name="sweepDeg"/> clockwise.
    /// Clockwise from the top of a circle has x = sin, y = -cos, so the endpoint needs no trig flip.
    /// Above a half-circle the arc goes the long way round, which <c>isLargeArc</c> must say.
    /// </summary>
    private static Geometry Arc(Point c, double r, double startDeg, double sweepDeg)
    {
        Point P(double deg)
        {
            double rad = deg * Math.PI / 180.0;
            // Example: -135° gives sin = -0.707 and -cos = +0.707, a point left of and below the
            // centre, the lower-left opening.
            return new Point(c.X + r * Math.Sin(rad), c.Y - r * Math.Cos(rad));
        }

        var g = new StreamGeometry();
        using (var ctx = g.Open())
        {
            ctx.BeginFigure(P(startDeg), isFilled: false, isClosed: false);
            // Without the large-arc flag, a sweep over 180° between the same endpoints would draw
            // the short way round instead.
            ctx.ArcTo(P(startDeg + sweepDeg), new Size(r, r), 0, sweepDeg > 180.0,
                      SweepDirection.Clockwise, isStroked: true, isSmoothJoin: false);
        }
        // Frozen geometry is read-only and cheaper to render; a new one is built on every render
        // pass.
        g.Freeze();
        return g;
    }
}
