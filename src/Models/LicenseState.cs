/*
 * Decides a Pro license's state from the clock, an offline-grace flag and two optional deadlines,
 * in priority order: expired offline grace first, then a passed grace deadline, then a passed
 * expiry date.
 */
namespace TelneVia.Models
{
    /// <summary>
    /// Pure license-state computation.
    /// </summary>
    public static class LicenseState
    {
        public static LicenseType ComputeProState(
            DateTime nowUtc,
            bool offlineGraceExpired,
            DateTime? expiresAtUtc,
            DateTime? graceUntilUtc,
            bool hasGpn)
        {
            if (offlineGraceExpired) return LicenseType.Expired;
            // A true hasGpn skips both date checks, so being past both dates with hasGpn still
            // yields Pro.
            if (graceUntilUtc.HasValue && nowUtc > graceUntilUtc.Value && !hasGpn) return LicenseType.Expired;
            if (expiresAtUtc.HasValue && nowUtc > expiresAtUtc.Value && !hasGpn) return LicenseType.ProGrace;
            return LicenseType.Pro;
        }
    }
}
