using System.Windows;

namespace TelneVia.Controls;

/// <summary>
/// A page laid out on a fixed-height canvas, which owns its own scroll region and can therefore say
/// what height it needs.
/// </summary>
public interface IFixedCanvasPage
{
    /// <summary>The design height the page was laid out at: below this nothing on it is useful.</summary>
    double MinCanvasHeight { get; }
}
