using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>A driver install whose version really moved: <see cref="FromVersion"/> before it,
/// <see cref="ToVersion"/> read back after it.</summary>
public sealed record VerifiedDriverInstall(DriverInfo Driver, string FromVersion, string ToVersion)
{
    public string Name => Driver.DeviceName;
}

/// <summary>Splits the drivers a run attempted into the installs that can be proved.</summary>
internal static class DriverVerification
{
    /// <summary>
    /// The attempted drivers whose installed version, as read back after the install (the
    /// installer stores it in <see cref="DriverInfo.CurrentVersion"/> only when it changed),
    /// differs from the version before. A driver already current when the run started
    /// (<paramref name="startingCurrent"/>, by <see cref="DriverInfo.ToJsonKey"/>) is left out:
    /// whatever moved it, this run did not install it.
    /// </summary>
    internal static List<VerifiedDriverInstall> PartitionAttempted(
        IReadOnlyList<(DriverInfo Driver, string FromVersion)> attempted, HashSet<string> startingCurrent)
    {
        var verified = new List<VerifiedDriverInstall>();
        foreach (var (d, from) in attempted)
        {
            var to = d.CurrentVersion;
            if (string.IsNullOrEmpty(to) || string.Equals(to, from, StringComparison.OrdinalIgnoreCase)) continue;
            if (startingCurrent.Contains(d.ToJsonKey())) continue;
            verified.Add(new VerifiedDriverInstall(d, from, to));
        }
        return verified;
    }
}
