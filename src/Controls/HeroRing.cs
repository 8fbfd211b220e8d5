using System.Windows;

namespace TelneVia.Controls;

/// <summary>
/// The ring at the head of a page, with its number laid over the middle by the page. It is the
/// <see cref="RingGauge"/> instrument with a Value that is already a fraction (0..1) and the arc
/// and track named as the pages name them.
/// </summary>
public class HeroRing : RingGauge
{
    /// <summary>The value arc's brush (the gauge's <see cref="RingGauge.Stroke"/>).</summary>
    public static readonly DependencyProperty ArcBrushProperty = StrokeProperty;

    /// <summary>The track's brush (the gauge's <see cref="RingGauge.Track"/>).</summary>
    public static readonly DependencyProperty TrackBrushProperty = TrackProperty;

    static HeroRing()
    {
        // Callers hand over ratios, e.g. score / 100.0, so a full ring is 1.
        MaximumProperty.OverrideMetadata(typeof(HeroRing),
            new FrameworkPropertyMetadata(1.0, FrameworkPropertyMetadataOptions.AffectsRender));
    }

    public HeroRing()
    {
        // Most pages never tint their ring, so it follows the theme until a page says otherwise.
        SetResourceReference(ArcBrushProperty, "AccentBrush");
        SetResourceReference(TrackBrushProperty, "BorderBrush");
    }
}
