using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Holds back driver offers whose date or version can't be right for an update: dated before
/// <see cref="SanityFloorYear"/>, dated before the driver already installed, or (same provider)
/// a lower version than the installed one. Windows Update does offer such builds (a 2010 OEM
/// battery driver over a current one), and an unattended install would take them at their word.
/// </summary>
internal static class DriverVersionSanity
{
    /// <summary>Windows 10's year: a driver dated earlier predates the driver model every
    /// supported Windows runs.</summary>
    internal const int SanityFloorYear = 2015;

    /// <summary>The offered updates in <paramref name="drivers"/> that fail the checks above.
    /// Drivers with no offer are never dubious.</summary>
    internal static List<DriverInfo> FilterDubious(IEnumerable<DriverInfo> drivers)
        => drivers.Where(IsDubious).ToList();

    private static bool IsDubious(DriverInfo d)
    {
        if (d.Status is not (DriverUpdateStatus.UpdateAvailable or DriverUpdateStatus.VendorDriverAvailable))
            return false;
        if (d.NewDriverDate is { } offered)
        {
            if (offered.Year < SanityFloorYear) return true;
            if (d.CurrentDate is { } installed && offered.Date < installed.Date) return true;
        }
        // A vendor driver replacing a generic one is on another version scale, so only a
        // same-provider update is compared by number.
        return d.Status == DriverUpdateStatus.UpdateAvailable
            && Version.TryParse(d.NewVersion, out var newer)
            && Version.TryParse(d.CurrentVersion, out var current)
            && newer < current;
    }
}
