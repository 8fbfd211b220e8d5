using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Whether this machine has been <i>positively</i> identified, and the only sanctioned way to act on that.
/// Identity decisions read a finished answer and answer "cannot decide" until detection has produced one.
/// </summary>
public static class MachineIdentity
{
    /// <summary>Raw ids the detector emits when it genuinely identifies nothing. Compared exactly — never as a
    /// substring, because a real id can contain one of these words.</summary>
    public static readonly System.Collections.Generic.IReadOnlyList<string> PlaceholderRawIds = new[]
    {
        "", "UNKNOWN", "UNKNOWN-Default", "UNKNOWN-", "-Default", "-"
    };

    /// <summary>The neutral value to compute a non-licence hash from while the machine is not yet identified.</summary>
    public const string NeutralPlaceholderRaw = "UNKNOWN";

    /// <summary>
    /// Shown when a wait returns null, meaning the identity decision cannot be made yet.
    /// </summary>
    public const string NotIdentifiedYetMessage = "Still identifying this PC — try again in a moment.";

    /// <summary>How long detection is given before the UI stops waiting for it.</summary>
    public static readonly System.TimeSpan DetectionWait = System.TimeSpan.FromSeconds(15);

    /// <summary>How often a wait re-reads the detected id.</summary>
    internal static readonly System.TimeSpan PollInterval = System.TimeSpan.FromMilliseconds(200);

    /// <summary>
    /// Precomputed once from the same hash function the rest of the app uses; compared ignoring
    /// case so upper- and lower-case hex forms both match.
    /// </summary>
    private static readonly HashSet<string> PlaceholderHashes = new(
        PlaceholderRawIds.Select(SecurityHelper.HashMachineId), StringComparer.OrdinalIgnoreCase);

    /// <summary>True when the value is a real raw id, not empty and not one the detector emits when it identified
    /// nothing.</summary>
    public static bool TryGetRaw(string? candidate, out string raw)
    {
        // Exact, case-sensitive match against the placeholder list; "unknown" in lower case is
        // therefore accepted as a real id.
        if (string.IsNullOrWhiteSpace(candidate) ||
            PlaceholderRawIds.Contains(candidate, StringComparer.Ordinal))
        {
            // raw is left empty on failure, so callers must go by the return value and not by raw.
            raw = "";
            return false;
        }

        raw = candidate;
        return true;
    }

    /// <summary>True when the live detection has produced a real raw id; false while it is in flight or when it
    /// genuinely found nothing. Reads <c>MainWindow.SysInfo</c>.</summary>
    public static bool TryGetRaw(out string raw)
        => TryGetRaw(MainWindow.SysInfo?.MachineId, out raw);

    /// <summary>True when a hash is the hash of one of the placeholder raw ids. A hash of a machine id cannot be
    /// inverted, so this is only ever meaningful when the hash was computed here in the first place.</summary>
    public static bool IsPlaceholderHash(string? hash)
        => !string.IsNullOrWhiteSpace(hash) && PlaceholderHashes.Contains(hash.Trim());

    /// <summary>Wait for a <i>real</i> raw id — never a placeholder — until <paramref name="timeout"/> or
    /// cancellation. Returns the raw id, or <c>null</c> on timeout or cancellation, which the caller must treat as
    /// "cannot decide".
    ///
    /// <para><paramref name="read"/> is how the raw is obtained; a read that throws counts as no id yet. Polls at
    /// <see cref="PollInterval"/>.</para></summary>
    public static async Task<string?> WaitForRawAsync(
        System.Func<string?> read, System.TimeSpan timeout,
        CancellationToken ct = default)
    {
        var clock = Stopwatch.StartNew();
        while (true)
        {
            string? candidate;
            // A throwing reader is treated like an absent id, so the poll continues until timeout
            // instead of failing.
            try { candidate = read(); }
            catch { candidate = null; }

            if (TryGetRaw(candidate, out var raw))
                return raw;

            // The id is read once more before giving up, so an id that appears right at the
            // deadline is still returned.
            if (clock.Elapsed >= timeout || ct.IsCancellationRequested) return null;

            // Cancelling during the delay ends the wait with null instead of letting the exception
            // escape to the caller.
            try { await Task.Delay(PollInterval, ct); }
            catch (OperationCanceledException) { return null; }
        }
    }

    /// <summary>
    /// Bounded by DetectionWait, so with no cancellation this resolves to null after about 15
    /// seconds if no real id appears.
    /// </summary>
    public static Task<string?> WaitForRawAsync(CancellationToken ct = default)
        => WaitForRawAsync(() => MainWindow.SysInfo?.MachineId, DetectionWait, ct);

    /// <summary>The hash to compute for a NON-licence purpose — a ban, a report, a device id. Computed from the
    /// real raw id once detection has produced one, and from the neutral <c>UNKNOWN</c> until then.</summary>
    public static string HashForNonLicenceUse()
        => SecurityHelper.HashMachineId(TryGetRaw(out var raw) ? raw : NeutralPlaceholderRaw);

}
