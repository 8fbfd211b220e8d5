using System.Globalization;

namespace TelneVia.Services;

/// <summary>
/// The wording for the session frame figures, in one place.
/// </summary>
internal static class SessionFrameText
{
    /// <summary>A share below 0.1% shows as "&lt;0.1%", so it is not rounded down to zero.</summary>
    public static string Percent(double p) =>
        p <= 0 ? "0%" : p < 0.1 ? "<0.1%" : p.ToString("0.0", CultureInfo.InvariantCulture) + "%";

    /// <summary>
    /// The raw percent goes through Percent, so 0.05 shows as "Stutter &lt;0.1% this session".
    /// </summary>
    public static string TileStutter(double percent) => $"Stutter {Percent(percent)} this session";
}
