/*
 * Works out, for each active Windows display, whether variable refresh is supported and in use, by
 * asking NVIDIA's NVAPI or AMD's ADL through interfaces handed in by the caller. It also turns the
 * result into row text, tooltips and a one-line summary. Evaluate splits display positions by
 * vendor, and ReadNvidia and ReadAmd each open their driver once and write into one shared verdict
 * array; any display still without a verdict gets a fallback. FromNvapi and FromAdl map raw driver
 * codes and bits to a Verdict without touching a driver. Read runs Evaluate under a lock and
 * publishes the result with a timestamp, which MainDisplayForAdvice trusts only while fresh and
 * WarmInBackground renews on a pool task.
 */
using System.Threading;

namespace TelneVia.Services;

/// <summary>
/// Reads, for every active display, whether the graphics driver behind it
/// reports variable refresh (G-SYNC / FreeSync) as supported and in use.
/// Each display goes to the driver of the card it is connected to; displays
/// on other cards are listed with the reason they were not read.
/// </summary>
internal static class VariableRefreshCheck
{
    /// <summary>
    /// Set from the PCI vendor id by VendorFromDeviceId. Only Nvidia and Amd displays are queried;
    /// every other value leads to a NotAsked verdict.
    /// </summary>
    internal enum GpuVendor { Unknown, Nvidia, Amd, Intel, Other }

    /// <summary>
    /// Unnamed means the driver gave no specific label, and KindText then falls back to a name
    /// based on the vendor.
    /// </summary>
    internal enum Kind { Unnamed, GSync, GSyncCompatible, FreeSync, FreeSyncPremium, FreeSyncPremiumPro, AdaptiveSync, HdmiVrr }

    /// <summary>
    /// Consulted only when the state is Unknown. Verdicts with a known state pass ReadFailed here,
    /// and ValueText and Summary ignore it for them.
    /// </summary>
    internal enum UnknownCause
    {
        /// <summary>The driver answered with an error, or the call failed.</summary>
        ReadFailed,
        /// <summary>The driver does not offer the query for this display.</summary>
        NotReported,
        /// <summary>NVIDIA reports variable refresh not in use and does not say whether it is switched on.</summary>
        NotWhileUnused,
        /// <summary>The driver's answer was not one we recognise.</summary>
        Unrecognised,
        /// <summary>The display is on a card whose driver is not read.</summary>
        NotAsked
    }

    /// <summary>
    /// NVAPI status codes that the code compares against or names in NvapiStatusText; other codes
    /// only appear as numbers in its fallback text.
    /// </summary>
    internal const int NvapiOk = 0;
    internal const int NvapiNoImplementation = -3;
    internal const int NvapiIncompatibleStructVersion = -9;
    internal const int NvapiNotSupported = -104;
    internal const int NvapiInvalidDisplayId = -187;
    /// <summary>
    /// Bits of the flags word from VrrInfo. FromNvapi counts either Enabled or InVrrMode as "on";
    /// Possible and Requested only appear in the raw text.
    /// </summary>
    internal const uint NvVrrEnabled = 0x1;
    internal const uint NvVrrPossible = 0x2;
    internal const uint NvVrrRequested = 0x4;
    internal const uint NvVrrIndicator = 0x8;
    internal const uint NvVrrInVrrMode = 0x10;
    /// <summary>
    /// Bits of the capability byte from MonitorCaps, trusted only when NvCaps.Usable is true.
    /// </summary>
    internal const byte NvCapsSupportVrr = 0x1;
    internal const byte NvCapsIsTrueGsync = 0x4;
    internal const byte NvCapsCurrentlyCapable = 0x10;

    /// <summary>
    /// ADL codes: any negative return is treated as failure and zero or above as success; only this
    /// one maps to NotReported.
    /// </summary>
    internal const int AdlErrNotSupported = -8;
    /// <summary>
    /// Use-case bits of the current FreeSync state. Only the gaming bit makes a verdict On; the
    /// other two only name what it is used for.
    /// </summary>
    internal const int AdlFreeSyncUseCaseStatic = 0x1;
    internal const int AdlFreeSyncUseCaseVideo = 0x2;
    internal const int AdlFreeSyncUseCaseGaming = 0x4;
    /// <summary>
    /// Capability bits: the Supported bit decides support, and the other three only choose the
    /// wording when it is clear.
    /// </summary>
    internal const int AdlFreeSyncCapSupported = 0x1;
    internal const int AdlFreeSyncCapGpuSupported = 0x2;
    internal const int AdlFreeSyncCapDisplaySupported = 0x4;
    internal const int AdlFreeSyncCapCurrentModeSupported = 0x8;
    /// <summary>
    /// A display from ADL is matched only when both of these bits are set in its info value.
    /// </summary>
    internal const int AdlDisplayConnected = 0x1;
    internal const int AdlDisplayMapped = 0x2;

    /// <summary>
    /// Built only by RangeFromMicroHz, which guarantees 1 &lt;= MinHz &lt; MaxHz &lt;= 1000.
    /// </summary>
    internal readonly record struct HzRange(int MinHz, int MaxHz);

    internal const string NotSupportedHint =
        "Whether a display offers variable refresh can depend on its own on-screen Adaptive-Sync / " +
        "FreeSync setting, on the connection, and on the graphics card: some cards use it over " +
        "DisplayPort only.";

    /// <summary>
    /// Up to this many displays get one row each; with more, Rows folds them into exactly this many
    /// rows.
    /// </summary>
    internal const int MaxRows = 3;

    internal const string RelationLine =
        "Microsoft: Windows' Variable refresh setting (Windowed games card) adds to this driver setting and doesn't replace it.";

    /// <summary>
    /// What the driver said for one display. When <paramref name="State"/> is unknown,
    /// <paramref name="Cause"/> says why.
    /// </summary>
    internal sealed record Verdict(VrrState State, UnknownCause Cause, Kind Kind, bool? Supported, HzRange? Range, string Detail);

    /// <param name="GdiName">Exactly as Windows names the device for GDI, for example "\\\\.\\DISPLAY1".</param>
    /// <param name="MonitorName">The panel's own name, empty when Windows does not hand one over.</param>
    internal sealed record WindowsDisplay(
        string GdiName, string MonitorName, bool IsPrimary, GpuVendor Vendor, string AdapterName,
        string? Connection = null, int MonitorCount = 1);

    internal sealed record DisplayRow(WindowsDisplay Display, Verdict Verdict);

    /// <summary>
    /// DisplaysRead false means the display list itself couldn't be got, which is not the same as
    /// an empty list from Windows; Summary words the two cases differently.
    /// </summary>
    internal sealed record Reading(IReadOnlyList<DisplayRow> Displays, bool DisplaysRead)
    {
        /// <summary>The primary display, else the first one listed.</summary>
        internal DisplayRow? Main => Displays.FirstOrDefault(d => d.Display.IsPrimary) ?? Displays.FirstOrDefault();
    }

    /// <summary>
    /// Status is MonitorCaps' return code, Valid the driver's own validity flag, and Caps the raw
    /// capability byte.
    /// </summary>
    internal readonly record struct NvCaps(int Status, bool Valid, byte Caps)
    {
        /// <summary>
        /// Used when VrrInfo failed or MonitorCaps threw; its status isn't OK, so Usable is false
        /// and no capability bit is believed.
        /// </summary>
        internal static readonly NvCaps None = new(NvapiNoImplementation, false, 0);

        internal bool Usable { get => Status == NvapiOk && Valid; }
    }

    /// <summary>
    /// The range arrives in micro-hertz, so 48,000,000 stands for 48 Hz.
    /// </summary>
    internal readonly record struct AdlCaps(int Caps, int MinMicroHz, int MaxMicroHz, byte LabelIndex);

    /// <summary>
    /// The reading and its time travel in one object, so a single Volatile.Read always sees a
    /// matching pair.
    /// </summary>
    private sealed record Published(Reading Reading, DateTime AtUtc);

    /// <summary>The vendor out of a PCI device id's "VEN_xxxx" part.</summary>
    internal static GpuVendor VendorFromDeviceId(string? deviceId)
    {
        // Blank input gives Unknown, and a "VEN_" without four characters after it gives Other.
        // For "PCI\VEN_10DE&DEV_…", at is 4, the check needs at + 8 <= length, and the substring
        // "10DE" maps to Nvidia. Lower-case "ven_10de" works too, because of the ignore-case
        // search and the upper-casing.
        if (string.IsNullOrWhiteSpace(deviceId)) return GpuVendor.Unknown;
        int at = deviceId.IndexOf("VEN_", StringComparison.OrdinalIgnoreCase);
        if (at < 0 || at + 8 > deviceId.Length) return GpuVendor.Other;
        return deviceId.Substring(at + 4, 4).ToUpperInvariant() switch
        {
            "10DE" => GpuVendor.Nvidia,
            "1002" => GpuVendor.Amd,
            "8086" => GpuVendor.Intel,
            _ => GpuVendor.Other
        };
    }

    /// <summary>The connection's name from Windows' output technology value, or null when it has none worth showing.</summary>
    internal static string? ConnectionText(int outputTechnology) => outputTechnology switch
    {
        0 => "VGA",
        4 => "DVI",
        5 => "HDMI",
        10 => "DisplayPort",
        12 => "UDI",
        15 => "Miracast",
        18 => "DisplayPort over USB",
        6 or 11 or 13 or int.MinValue => "the built-in panel",
        _ => null
    };

    /// <summary>
    /// The driver's own bits for one NVIDIA display, turned into a verdict.
    /// </summary>
    internal static Verdict FromNvapi(int status, uint flags, NvCaps caps)
    {
        // Any non-OK status returns before the flags are looked at.
        if (status != NvapiOk) return NvapiFailure(status, "to the variable refresh query");

        bool active = (flags & NvVrrEnabled) != 0;
        bool inVrrMode = (flags & NvVrrInVrrMode) != 0;
        // Without usable caps, G-SYNC can't be told apart from G-SYNC Compatible, so the kind
        // stays Unnamed and KindText shows "G-SYNC" for NVIDIA.
        Kind kind = caps.Usable
            ? (caps.Caps & NvCapsIsTrueGsync) != 0 ? Kind.GSync : Kind.GSyncCompatible
            : Kind.Unnamed;
        // null means the display's capability is unknown, which is kept apart from false, meaning
        // the driver said it isn't supported.
        bool? capable = caps.Usable ? (caps.Caps & NvCapsSupportVrr) != 0 : null;
        string raw = " " + NvapiRawText(flags, caps);

        // This check comes first, so an active flag gives On with Supported true even when the
        // caps byte lacks the support bit.
        if (active || inVrrMode)
            return new(VrrState.On, UnknownCause.ReadFailed, kind, true, null,
                $"NVIDIA's driver reports variable refresh in use on this display.{raw}");

        // Reached only when not in use; the kind is dropped because nothing is supported to name.
        if (capable == false)
            return new(VrrState.NotSupported, UnknownCause.ReadFailed, Kind.Unnamed, false, null,
                $"This display doesn't report variable refresh support to NVIDIA's driver.{raw}");

        // Example: flags 0x2 (possible) with usable caps 0x1 gives Unknown/NotWhileUnused, kind
        // GSyncCompatible because bit 0x4 is clear, and Supported true.
        return new(VrrState.Unknown, UnknownCause.NotWhileUnused, kind, capable, null,
            "NVIDIA's driver doesn't report variable refresh in use on this display, and it " +
            "doesn't say whether it's switched on while nothing is using it." + raw);
    }

    /// <summary>The raw bits, in words.</summary>
    internal static string NvapiRawText(uint flags, NvCaps caps)
    {
        // For flags 0x3 this reads "possible yes · requested no · active yes · in VRR mode no".
        string driver = "Driver report: possible " + YesNo((flags & NvVrrPossible) != 0) +
            " · requested " + YesNo((flags & NvVrrRequested) != 0) +
            " · active " + YesNo((flags & NvVrrEnabled) != 0) +
            " · in VRR mode " + YesNo((flags & NvVrrInVrrMode) != 0);
        // The capability part is added only when the caps can be trusted; otherwise it says they
        // weren't reported.
        return caps.Usable
            ? driver + " · display supports VRR " + YesNo((caps.Caps & NvCapsSupportVrr) != 0) +
              " · currently capable " + YesNo((caps.Caps & NvCapsCurrentlyCapable) != 0) + "."
            : driver + " · display capabilities not reported.";
    }

    /// <summary>
    /// Maps ADL's label index to a kind; 0 and anything above 5 give Unnamed, which KindText shows
    /// as "FreeSync" on AMD.
    /// </summary>
    internal static Kind AdlKind(byte labelIndex) => labelIndex switch
    {
        1 => Kind.FreeSync,
        2 => Kind.AdaptiveSync,
        3 => Kind.HdmiVrr,
        4 => Kind.FreeSyncPremium,
        5 => Kind.FreeSyncPremiumPro,
        _ => Kind.Unnamed,
    };

    /// <summary>
    /// Min and max refresh, rounded to whole hertz; null when the range is not plausible.
    /// </summary>
    internal static HzRange? RangeFromMicroHz(int minMicroHz, int maxMicroHz)
    {
        // Zero or negative values are rejected before any division.
        if (minMicroHz <= 0 || maxMicroHz <= 0) return null;
        // Math.Round rounds midpoints to even, so 47,950,000 gives 48 and 48,500,000 gives 48.
        int minHz = (int)Math.Round(minMicroHz / 1000000.0);
        int maxHz = (int)Math.Round(maxMicroHz / 1000000.0);
        // 48,000,000 and 144,000,000 give 48–144 Hz. A minimum of 400,000 rounds to 0, and equal
        // or reversed ends fail the check, so both return null.
        return minHz >= 1 && minHz < maxHz && maxHz <= 1000 ? new HzRange(minHz, maxHz) : null;
    }

    internal static Verdict FromAdl(int capRc, AdlCaps cap, int stateRc, int current, int stateMinMicroHz, int stateMaxMicroHz)
    {
        // ADL counts any non-negative code as success, so a positive return is not a failure.
        bool capOk = capRc >= 0;
        bool stateOk = stateRc >= 0;
        Kind kind = capOk ? AdlKind(cap.LabelIndex) : Kind.Unnamed;
        // The capability range is preferred, and the state query's range only fills in when that
        // one is missing or unusable.
        HzRange? range = capOk ? RangeFromMicroHz(cap.MinMicroHz, cap.MaxMicroHz) : null;
        range ??= stateOk ? RangeFromMicroHz(stateMinMicroHz, stateMaxMicroHz) : null;

        // Only a successful capability query can give NotSupported; a failed one never rules
        // support out.
        if (capOk && (cap.Caps & AdlFreeSyncCapSupported) == 0)
        {
            // Names the first missing part in order: card, display, then current mode. Caps 0x2
            // gives the display wording, and caps 0xE gives the general one because only the
            // Supported bit is clear.
            string reason = (cap.Caps & AdlFreeSyncCapGpuSupported) == 0
                ? "AMD's driver doesn't report FreeSync support for this graphics card."
                : (cap.Caps & AdlFreeSyncCapDisplaySupported) == 0
                    ? "AMD's driver doesn't report FreeSync support for this display."
                    : (cap.Caps & AdlFreeSyncCapCurrentModeSupported) == 0
                        ? "AMD's driver doesn't report FreeSync support in this display's current mode."
                        : "AMD's driver doesn't report FreeSync support on this display.";
            return new(VrrState.NotSupported, UnknownCause.ReadFailed, kind, false, null, reason);
        }

        // Checked before the failure branches, so gaming use reported by the state query gives On
        // even when the capability query failed; the kind is then Unnamed.
        if (stateOk && (current & AdlFreeSyncUseCaseGaming) != 0)
            return new(VrrState.On, UnknownCause.ReadFailed, kind, true, range,
                "AMD's driver reports FreeSync on for games on this display.");

        // A failed capability query leaves Supported null. A failed state query after a good
        // capability query passes true, because reaching this line means the Supported bit was
        // set.
        if (!capOk) return AdlFailure(capRc, "to the FreeSync capability query", null, kind, range);
        if (!stateOk) return AdlFailure(stateRc, "to the FreeSync state query", supported: true, kind, range);

        // Zero use flags with support confirmed means off. Any other value without the gaming bit
        // falls through, so current 0x2 gives "0x2 (video)".
        if (current == 0)
            return new(VrrState.Off, UnknownCause.ReadFailed, kind, true, range,
                "AMD's driver reports FreeSync supported and off for this display.");

        // On, but for the desktop or for video rather than games.
        return new(VrrState.Unknown, UnknownCause.Unrecognised, kind, true, range,
            $"AMD's driver reported FreeSync use flags 0x{current:X} ({UseCases(current)}), without the gaming flag.");
    }

    /// <summary>The non-gaming use flags, as words.</summary>
    private static string UseCases(int current)
    {
        // Bits other than static and video are not named, so 0x8 on its own gives "unlisted".
        var words = new List<string>();
        if ((current & AdlFreeSyncUseCaseStatic) != 0) words.Add("static screen");
        if ((current & AdlFreeSyncUseCaseVideo) != 0) words.Add("video");
        return words.Count > 0 ? string.Join(", ", words) : "unlisted";
    }

    private static string YesNo(bool b) => b ? "yes" : "no";

    /// <summary>
    /// The three codes meaning the driver lacks the query or the display give NotReported, which
    /// shows as "Not reported by the driver"; every other code is ReadFailed.
    /// </summary>
    internal static Verdict NvapiFailure(int status, string what) =>
        new(VrrState.Unknown,
            status == NvapiInvalidDisplayId || status == NvapiNotSupported || status == NvapiNoImplementation
                ? UnknownCause.NotReported
                : UnknownCause.ReadFailed,
            Kind.Unnamed, null, null,
            $"NVIDIA's driver answered {status} ({NvapiStatusText(status)}) {what}.");

    /// <summary>
    /// Only ADL's not-supported code gives NotReported. Kind, range and supported are passed
    /// through, so what the other query did learn stays in the verdict.
    /// </summary>
    internal static Verdict AdlFailure(int rc, string what, bool? supported = null, Kind kind = Kind.Unnamed, HzRange? range = null) =>
        new(VrrState.Unknown,
            rc == AdlErrNotSupported ? UnknownCause.NotReported : UnknownCause.ReadFailed,
            kind, supported, range,
            $"AMD's driver answered {rc} ({AdlStatusText(rc)}) {what}.");

    /// <summary>
    /// Gives the status a name in Detail; any code not listed still shows its number beside
    /// "unlisted status".
    /// </summary>
    internal static string NvapiStatusText(int status) => status switch
    {
        NvapiOk => "NVAPI_OK",
        -1 => "NVAPI_ERROR",
        -2 => "NVAPI_LIBRARY_NOT_FOUND",
        NvapiNoImplementation => "NVAPI_NO_IMPLEMENTATION",
        -4 => "NVAPI_API_NOT_INITIALIZED",
        -5 => "NVAPI_INVALID_ARGUMENT",
        -6 => "NVAPI_NVIDIA_DEVICE_NOT_FOUND",
        -8 => "NVAPI_INVALID_HANDLE",
        NvapiIncompatibleStructVersion => "NVAPI_INCOMPATIBLE_STRUCT_VERSION",
        -14 => "NVAPI_INVALID_POINTER",
        NvapiNotSupported => "NVAPI_NOT_SUPPORTED",
        NvapiInvalidDisplayId => "NVAPI_INVALID_DISPLAY_ID",
        -210 => "NVAPI_NVIDIA_DISPLAY_NOT_FOUND",
        -108 => "NVAPI_DEVICE_BUSY",
        _ => "unlisted status"
    };

    internal static string AdlStatusText(int rc) => rc switch
    {
        -1 => "ADL_ERR",
        -2 => "ADL_ERR_NOT_INIT",
        -3 => "ADL_ERR_INVALID_PARAM",
        -5 => "ADL_ERR_INVALID_ADL_IDX",
        -7 => "ADL_ERR_INVALID_DIPLAY_IDX",
        AdlErrNotSupported => "ADL_ERR_NOT_SUPPORTED",
        -9 => "ADL_ERR_NULL_POINTER",
        -10 => "ADL_ERR_DISABLED_ADAPTER",
        _ => "unlisted ADL code"
    };

    /// <summary>The verdict for a display on a card whose driver is not read.</summary>
    internal static Verdict NotAsked(GpuVendor vendor, string? adapterName)
    {
        // The adapter's own name is used for Nvidia and Amd as well as Other, though Evaluate only
        // calls this for displays on other vendors.
        string card = vendor switch
        {
            GpuVendor.Unknown => "graphics Windows didn't name",
            GpuVendor.Intel => "Intel graphics",
            _ => string.IsNullOrWhiteSpace(adapterName) ? "another graphics adapter" : adapterName.Trim()
        };
        return new Verdict(VrrState.Unknown, UnknownCause.NotAsked, Kind.Unnamed, null, null,
            "This display runs on " + card + ". BRUTAL reads this from NVIDIA and AMD drivers.");
    }

    /// <summary>
    /// EntryPointNotFoundException means the driver library loaded but lacks the function, so this
    /// counts as NotReported rather than a failed read.
    /// </summary>
    private static Verdict MissingExport(string vendor, Exception ex) =>
        new(VrrState.Unknown, UnknownCause.NotReported, Kind.Unnamed, null, null,
            $"This {vendor} driver doesn't offer the query ({ex.GetType().Name}).");

    // ---- evaluation ---------------------------------------------------------

    /// <summary>
    /// All the work this feature does, with the drivers passed in. One read of
    /// each driver serves every active display behind it.
    /// </summary>
    internal static Reading Evaluate(
        IReadOnlyList<WindowsDisplay>? displays, Func<INvapiDisplays> nvapi, Func<IAdlDisplays> adl)
    {
        // A null list gives DisplaysRead false. An empty list goes on and gives DisplaysRead true
        // with no rows, which Summary reports as no active display.
        if (displays is null) return new Reading(Array.Empty<DisplayRow>(), false);

        // Parallel to displays; null marks a display no driver has answered for yet.
        var verdicts = new Verdict?[displays.Count];
        // Positions are collected rather than displays, so each driver reader can write its
        // verdict back to the right slot.
        var onNvidia = Enumerable.Range(0, displays.Count).Where(i => displays[i].Vendor == GpuVendor.Nvidia).ToList();
        var onAmd = Enumerable.Range(0, displays.Count).Where(i => displays[i].Vendor == GpuVendor.Amd).ToList();

        // A driver factory is called only when at least one display needs it, so a machine with no
        // AMD display never opens ADL.
        if (onNvidia.Count > 0) ReadNvidia(displays, onNvidia, nvapi, verdicts);
        if (onAmd.Count > 0) ReadAmd(displays, onAmd, adl, verdicts);

        var rows = new List<DisplayRow>(displays.Count);
        // A vendor display still null after its reader ran gets "didn't finish"; every other
        // display gets NotAsked.
        for (int i = 0; i < displays.Count; i++)
            rows.Add(new DisplayRow(displays[i], verdicts[i] ?? (displays[i].Vendor is GpuVendor.Nvidia or GpuVendor.Amd
                ? new Verdict(VrrState.Unknown, UnknownCause.ReadFailed, Kind.Unnamed, null, null, "The driver read didn't finish.")
                : NotAsked(displays[i].Vendor, displays[i].AdapterName))));
        return new Reading(rows, true);
    }

    private static void Fill(Verdict?[] verdicts, IEnumerable<int> indices, Verdict v)
    {
        // Sets only empty slots, so a whole-driver failure never replaces a verdict already
        // written for one display.
        foreach (int i in indices) verdicts[i] ??= v;
    }

    private static void ReadNvidia(IReadOnlyList<WindowsDisplay> displays, List<int> indices, Func<INvapiDisplays> factory, Verdict?[] verdicts)
    {
        // Unload runs only when this is true, and it is set only after Initialize returned OK, so
        // an interface that never started is not unloaded.
        INvapiDisplays? drv = null;
        bool initialized = false;
        try
        {
            drv = factory();
            int init = drv.Initialize();
            // A failed start gives the same failure verdict to every NVIDIA display and skips the
            // loop.
            if (init != NvapiOk) { Fill(verdicts, indices, NvapiFailure(init, "when starting its interface")); return; }
            initialized = true;

            // Each display has its own try, so one failing display doesn't stop the rest from
            // being read.
            foreach (int i in indices)
            {
                try
                {
                    // NVAPI works on its own display ids, found here from the exact GDI name
                    // Windows gave.
                    int idRc = drv.DisplayIdByName(displays[i].GdiName, out uint displayId);
                    if (idRc != NvapiOk) { verdicts[i] = NvapiFailure(idRc, "when asked for this display"); continue; }

                    int vrrRc = drv.VrrInfo(displayId, out uint flags);
                    var caps = NvCaps.None;
                    // Caps are asked only after VrrInfo succeeded and have their own catch, so a
                    // caps failure falls back to None and FromNvapi still uses the VRR flags.
                    if (vrrRc == NvapiOk)
                        try
                        {
                            int capRc = drv.MonitorCaps(displayId, out bool capsValid, out byte capsByte);
                            caps = new NvCaps(capRc, capsValid, capsByte);
                        }
                        catch { caps = NvCaps.None; }
                    verdicts[i] = FromNvapi(vrrRc, flags, caps);
                }
                catch (EntryPointNotFoundException epnf)
                {
                    verdicts[i] = MissingExport("NVIDIA", epnf);
                }
                catch (Exception ex)
                {
                    verdicts[i] = new Verdict(VrrState.Unknown, UnknownCause.ReadFailed, Kind.Unnamed, null, null,
                        $"The call into NVIDIA's driver failed ({ex.GetType().Name}).");
                }
            }
        }
        catch (DllNotFoundException)
        {
            // Raised by the factory or Initialize when the library can't be loaded, and applied to
            // every NVIDIA display still without a verdict.
            Fill(verdicts, indices, new Verdict(VrrState.Unknown, UnknownCause.ReadFailed, Kind.Unnamed, null, null,
                "NVIDIA's driver library (nvapi64.dll) wasn't found in System32."));
        }
        catch (EntryPointNotFoundException epnf)
        {
            Fill(verdicts, indices, MissingExport("NVIDIA", epnf));
        }
        catch (Exception ex)
        {
            Fill(verdicts, indices, new Verdict(VrrState.Unknown, UnknownCause.ReadFailed, Kind.Unnamed, null, null,
                $"NVIDIA's driver interface couldn't be opened ({ex.GetType().Name})."));
        }
        finally
        {
            // Errors while unloading are swallowed, so cleanup can't replace the verdicts already
            // written.
            if (initialized) { try { drv!.Unload(); } catch { } }
        }
    }

    private static void ReadAmd(IReadOnlyList<WindowsDisplay> displays, List<int> indices, Func<IAdlDisplays> factory, Verdict?[] verdicts)
    {
        IAdlDisplays? drv = null;
        // Same role as initialized in ReadNvidia: Close runs only after Open succeeded.
        bool opened = false;
        try
        {
            drv = factory();
            int open = drv.Open();
            if (open < 0) { Fill(verdicts, indices, AdlFailure(open, "when starting its interface")); return; }
            opened = true;

            // The adapter list is fetched once and reused for every AMD display.
            int rc = drv.Adapters(out var adapters);
            if (rc < 0) { Fill(verdicts, indices, AdlFailure(rc, "when listing its adapters")); return; }

            foreach (int i in indices)
            {
                try
                {
                    // Matches by GDI name among present adapters, ignoring case, with the driver's
                    // name trimmed first.
                    var adapter = adapters.FirstOrDefault(a => a.Present &&
                        string.Equals(a.GdiName.Trim(), displays[i].GdiName, StringComparison.OrdinalIgnoreCase));
                    if (adapter is null) { verdicts[i] = new Verdict(VrrState.Unknown, UnknownCause.NotReported, Kind.Unnamed, null, null,
                        "AMD's driver didn't list this display."); continue; }

                    rc = drv.Displays(adapter.Index, out var displayList);
                    if (rc < 0) { verdicts[i] = AdlFailure(rc, "when listing this adapter's displays"); continue; }

                    // Takes the first display that is both connected and mapped on this adapter,
                    // so a mirrored desktop is answered for one of its monitors, which Tip warns
                    // about.
                    var disp = displayList.FirstOrDefault(d =>
                        (d.InfoValue & (AdlDisplayConnected | AdlDisplayMapped)) == (AdlDisplayConnected | AdlDisplayMapped) &&
                        d.LogicalAdapterIndex == adapter.Index);
                    if (disp is null) { verdicts[i] = new Verdict(VrrState.Unknown, UnknownCause.NotReported, Kind.Unnamed, null, null,
                        "AMD's driver didn't report a connected display on this output."); continue; }

                    // Both queries run even if the first fails; FromAdl decides from the pair of
                    // return codes.
                    int capRc = drv.FreeSyncCap(adapter.Index, disp.LogicalIndex, out var cap);
                    int stateRc = drv.FreeSyncState(adapter.Index, disp.LogicalIndex, out int current, out int min, out int max);
                    verdicts[i] = FromAdl(capRc, cap, stateRc, current, min, max);
                }
                catch (EntryPointNotFoundException epnf)
                {
                    verdicts[i] = MissingExport("AMD", epnf);
                }
                catch (Exception ex)
                {
                    verdicts[i] = new Verdict(VrrState.Unknown, UnknownCause.ReadFailed, Kind.Unnamed, null, null,
                        $"The call into AMD's driver failed ({ex.GetType().Name}).");
                }
            }
        }
        catch (DllNotFoundException)
        {
            Fill(verdicts, indices, new Verdict(VrrState.Unknown, UnknownCause.ReadFailed, Kind.Unnamed, null, null,
                "AMD's driver library (atiadlxx.dll) wasn't found."));
        }
        catch (EntryPointNotFoundException epnf)
        {
            Fill(verdicts, indices, MissingExport("AMD", epnf));
        }
        catch (Exception ex)
        {
            Fill(verdicts, indices, new Verdict(VrrState.Unknown, UnknownCause.ReadFailed, Kind.Unnamed, null, null,
                $"AMD's driver interface couldn't be opened ({ex.GetType().Name})."));
        }
        finally
        {
            if (opened) { try { drv!.Close(); } catch { } }
        }
    }

    // ---- wording ------------------------------------------------------------

    /// <summary>The technology's name.</summary>
    internal static string KindText(Kind k, GpuVendor v) => k switch
    {
        Kind.GSync => "G-SYNC",
        Kind.GSyncCompatible => "G-SYNC Compatible",
        Kind.FreeSync => "FreeSync",
        Kind.FreeSyncPremium => "FreeSync Premium",
        Kind.FreeSyncPremiumPro => "FreeSync Premium Pro",
        Kind.AdaptiveSync => "Adaptive-Sync",
        Kind.HdmiVrr => "HDMI VRR",
        _ => v == GpuVendor.Amd ? "FreeSync" : v == GpuVendor.Nvidia ? "G-SYNC" : "Variable refresh"
    };

    /// <summary>
    /// Shows the range as "48–144 Hz", with an en dash.
    /// </summary>
    internal static string RangeText(HzRange r) => $"{r.MinHz}–{r.MaxHz} Hz";

    /// <summary>What one row's right side says.</summary>
    internal static string ValueText(Verdict v, GpuVendor vendor) => v.State switch
    {
        VrrState.On => KindText(v.Kind, vendor) + ": on" + (v.Range is { } r ? " (" + RangeText(r) + ")" : ""),
        VrrState.Off => KindText(v.Kind, vendor) + ": off",
        VrrState.NotSupported => "Not reported as supported",
        _ => v.Cause switch
        {
            UnknownCause.NotAsked => "Not read",
            UnknownCause.NotReported => "Not reported by the driver",
            UnknownCause.NotWhileUnused => KindText(v.Kind, vendor) + ": not reported while unused",
            UnknownCause.Unrecognised => "Couldn't tell",
            _ => "Couldn't read"
        }
    };

    /// <summary>Windows' display number out of a GDI device name, for a panel with no name of its own.</summary>
    internal static string DisplayNumber(string gdiName) =>
        gdiName.StartsWith(@"\\.\DISPLAY", StringComparison.OrdinalIgnoreCase) &&
        int.TryParse(gdiName[@"\\.\DISPLAY".Length..], out int n) ? $"Display {n}" : "Display";

    /// <summary>
    /// "Main · " is added only when several displays are listed. A primary panel with no name on
    /// \\.\DISPLAY2 becomes "Main · Display 2", or "Main · Mirrored · Display 2" when it is shown
    /// on more than one monitor.
    /// </summary>
    internal static string Label(WindowsDisplay d, bool several)
    {
        string p = several && d.IsPrimary ? "Main · " : "";
        string mirrored = d.MonitorCount > 1 ? "Mirrored · " : "";
        string name = string.IsNullOrWhiteSpace(d.MonitorName) ? DisplayNumber(d.GdiName) : d.MonitorName.Trim();
        return p + mirrored + name;
    }

    /// <summary>
    /// What the hover tooltip says: which graphics card, what connection,
    /// and what the driver said.
    /// </summary>
    internal static string Tip(DisplayRow d)
    {
        // Parts are joined with spaces, and empty ones are dropped, so an empty Detail leaves no
        // double space.
        var parts = new List<string>();
        if (!string.IsNullOrWhiteSpace(d.Display.AdapterName)) parts.Add(d.Display.AdapterName.Trim() + ".");
        if (d.Display.MonitorCount > 1)
            parts.Add($"This desktop is mirrored to {d.Display.MonitorCount} monitors. The driver answered once for it, and " +
                      "the answer may describe only one of these monitors.");
        if (d.Display.Connection is not null) parts.Add("Connected over " + d.Display.Connection + ".");
        parts.Add(d.Verdict.Detail);
        // The range is added here only when the state isn't On, because ValueText already shows it
        // for On.
        if (d.Verdict.Range is { } r && d.Verdict.State != VrrState.On) parts.Add("Display range: " + RangeText(r) + ".");
        // The hint about on-screen settings and connections is added only when support was ruled
        // out.
        if (d.Verdict.State == VrrState.NotSupported) parts.Add(NotSupportedHint);
        return string.Join(" ", parts.Where(p => p.Length > 0));
    }

    /// <summary>
    /// One row per display; beyond <see cref="MaxRows"/>, the main display and
    /// one other keep a row and the rest fold into one.
    /// </summary>
    internal static IReadOnlyList<VirtualizationCheck.Row> Rows(Reading r)
    {
        // Controls whether Label adds the "Main · " prefix.
        bool several = r.Displays.Count > 1;
        if (r.Displays.Count <= MaxRows) return r.Displays.Select(d => new VirtualizationCheck.Row(
            Label(d.Display, several), ValueText(d.Verdict, d.Display.Vendor), Tip(d))).ToList();

        // ReferenceEquals picks the exact main row; value equality on records could also match
        // another row holding identical values.
        var main = r.Main;
        var ordered = r.Displays.Where(d => ReferenceEquals(d, main))
            .Concat(r.Displays.Where(d => !ReferenceEquals(d, main))).ToList();
        // With five displays and the primary third, this gives the primary, then the first
        // display, then "+3 more displays" with their values joined by " · ". That row's tooltip
        // lists all five, main first, one per line.
        var rows = ordered.Take(2)
            .Select(d => new VirtualizationCheck.Row(Label(d.Display, several), ValueText(d.Verdict, d.Display.Vendor), Tip(d))).ToList();
        var others = ordered.Skip(2).ToList();
        rows.Add(new VirtualizationCheck.Row($"+{others.Count} more displays",
            string.Join(" · ", others.Select(d => ValueText(d.Verdict, d.Display.Vendor))),
            string.Join("\n", ordered.Select(d => Label(d.Display, several) + ": " + ValueText(d.Verdict, d.Display.Vendor)))));
        return rows;
    }

    /// <summary>
    /// The panel's second line, describing the main display.
    /// </summary>
    internal static string Summary(Reading r)
    {
        // A failed listing and an empty list get different sentences.
        if (!r.DisplaysRead) return "We couldn't list this PC's displays.";
        var main = r.Main;
        if (main is null) return "Windows lists no active display.";

        var v = main.Verdict;
        var vendor = main.Display.Vendor;
        string kind = KindText(v.Kind, vendor);
        string subject = r.Displays.Count > 1 ? "your main display" : "this display";
        // Where to change the setting is added only to the Off sentence.
        string elsewhere = WhereSet(vendor);

        return v.State switch
        {
            VrrState.On => kind + " is on for " + subject + (v.Range is { } range ? ", " + RangeText(range) + "." : "."),
            VrrState.Off => kind + " is off for " + subject + "." + elsewhere,
            VrrState.NotSupported => "The driver doesn't report variable refresh as supported on " + subject + ".",
            _ when v.Cause == UnknownCause.NotAsked =>
                Cap(subject) + (vendor == GpuVendor.Intel
                    ? " runs on Intel graphics. This card reads NVIDIA and AMD drivers."
                    : " isn't on an NVIDIA or AMD graphics card, which is where this is read."),
            _ when v.Cause == UnknownCause.NotReported => "The graphics driver doesn't report this for " + subject + ".",
            _ when v.Cause == UnknownCause.NotWhileUnused =>
                $"The driver doesn't say if {kind} is on for {subject} while nothing uses it.",
            _ when v.Cause == UnknownCause.Unrecognised => "The driver's answer for " + subject + " wasn't one we recognise.",
            _ => "We couldn't read this from the graphics driver for " + subject + "."
        };
    }

    /// <summary>
    /// Turns "this display" into "This display" to start a sentence; an empty string comes back
    /// unchanged.
    /// </summary>
    private static string Cap(string s) => s.Length > 0 ? char.ToUpperInvariant(s[0]) + s[1..] : s;

    /// <summary>Where the setting is changed, for the vendor's own software.</summary>
    private static string WhereSet(GpuVendor v)
    {
        return v switch
        {
            GpuVendor.Amd => " It's set in AMD Software.",
            GpuVendor.Nvidia => " It's set in the NVIDIA Control Panel.",
            _ => ""
        };
    }

    // ---- the last reading, for the Game Gear panel --------------------------

    private static readonly object Gate = new();
    /// <summary>
    /// Written only under Gate, but read without the lock through Volatile.Read.
    /// </summary>
    private static Published? _latest;
    /// <summary>
    /// 1 while a background read is queued or running, 0 otherwise; changed only through
    /// Interlocked and Volatile.
    /// </summary>
    private static int _warming;

    /// <summary>
    /// Used by MainStateIfFresh: a reading older than this, or stamped later than now, counts as
    /// Unknown.
    /// </summary>
    internal static readonly TimeSpan AdviceMaxAge = TimeSpan.FromMinutes(10);

    /// <summary>Reads the machine and publishes it. Never throws: a failed read comes back as a reading that says so.</summary>
    internal static Reading Read()
    {
        // The lock keeps two reads from opening the drivers at once. A foreground Read waits here
        // even while a background one runs.
        lock (Gate)
        {
            Reading reading;
            // Any exception from listing displays or from Evaluate becomes a reading with
            // DisplaysRead false, so callers always get a reading.
            try { reading = Evaluate(VariableRefreshDrivers.ReadWindowsDisplays(), () => new VariableRefreshDrivers.NvapiDisplays(), () => new VariableRefreshDrivers.AdlDisplays()); }
            catch { reading = new Reading(Array.Empty<DisplayRow>(), false); }
            // Even a failed reading is published with its time, so it counts as fresh for advice
            // and for warming.
            Volatile.Write(ref _latest, new Published(reading, DateTime.UtcNow));
            return reading;
        }
    }

    /// <summary>The main display's state, if the last read is recent enough.</summary>
    internal static VrrState MainDisplayForAdvice() =>
        Volatile.Read(ref _latest) is { } p ? MainStateIfFresh(p.Reading, p.AtUtc, DateTime.UtcNow) : VrrState.Unknown;

    /// <returns>The main display's state, or <see cref="VrrState.Unknown"/> when there is none or it is too old.</returns>
    internal static VrrState MainStateIfFresh(Reading? r, DateTime readAtUtc, DateTime nowUtc) =>
        r is not null && nowUtc - readAtUtc <= AdviceMaxAge && nowUtc >= readAtUtc
            ? r.Main?.Verdict.State ?? VrrState.Unknown
            : VrrState.Unknown;

    /// <summary>
    /// Refreshes the reading in the background at most once a minute; never
    /// runs two reads at once.
    /// </summary>
    internal static void WarmInBackground()
    {
        // Skips when the last reading is under a minute old: a reading published 40 seconds ago
        // returns here without starting a task.
        if (Volatile.Read(ref _latest) is { } p && DateTime.UtcNow - p.AtUtc < TimeSpan.FromMinutes(1)) return;
        // Exchange sets the flag and returns the old value; 1 means a task is already queued or
        // running, so none is added.
        if (Interlocked.Exchange(ref _warming, 1) == 1) return;
        // Runs without being awaited; Read still takes Gate, so it waits behind any foreground
        // read.
        _ = Task.Run(() =>
        {
            // The finally clears the flag even if Read throws, so a later call can warm again.
            try { Read(); }
            catch { }
            finally { Volatile.Write(ref _warming, 0); }
        });
    }
}
