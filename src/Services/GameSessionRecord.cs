using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace TelneVia.Services;

/// <summary>
/// A game session is accounting. It answers "what did the Optimizer do for this
/// game": how long the game ran, what was raised, what was refused, what was
/// skipped, what background writes were observed, and the FPS measured for the
/// same window.
/// </summary>
internal sealed class GameSessionRecord
{
    /// <summary>Shape version of this record.</summary>
    public int V { get; set; } = 1;
    /// <summary>
    /// A new record gets a fresh 32-character hex id with no dashes; a record read from JSON
    /// replaces it with the stored one.
    /// </summary>
    public string Id { get; set; } = System.Guid.NewGuid().ToString("N");

    /// <summary>
    /// Identifier of the frame-capture run for the window [StartUtc, EndUtc).
    /// Empty when there was no run in that window.
    /// </summary>
    public string RunId { get; set; } = "";

    public System.DateTime StartUtc { get; set; }
    /// <summary>
    /// Null until the session ends.
    /// </summary>
    public System.DateTime? EndUtc { get; set; }
    public System.DateTime LastUpdatedUtc { get; set; }

    public SessionKind Kind { get; set; } = SessionKind.Unknown;
    public string Emulator { get; set; } = "";
    public string Title { get; set; } = "";
    public IdentitySource Identity { get; set; } = IdentitySource.NotIdentified;

    /// <summary>Launcher-pattern detection: the session is counted, nothing is acted on.</summary>
    public bool DetectionOnly { get; set; }

    /// <summary>
    /// Counts without "Peak" in the name are totals over the session; the "Peak" fields are the
    /// highest value seen.
    /// </summary>
    public int EmulatorRaised { get; set; }
    /// <summary>
    /// Peaks, not totals: for counts that track a standing condition, the peak
    /// over the session is the honest measure.
    /// </summary>
    public int EmulatorRefusedPeak { get; set; }
    public int EmulatorReverted { get; set; }
    public bool TimerHeld { get; set; }
    public bool TimerKept { get; set; }

    public int IoRaisedPeak { get; set; }
    public int IoRefusedPeak { get; set; }
    public int UnthrottledPeak { get; set; }
    public int WorkingSetLocked { get; set; }
    public bool NativeReverted { get; set; }

    public int AppsDemotedPeak { get; set; }
    public int AppsRestored { get; set; }
    public int BloatDemotedPeak { get; set; }
    public int BloatRestored { get; set; }
    public int BloatClosed { get; set; }
    public int ServicesRestarted { get; set; }
    public List<string> ServicesStopped { get; set; } = new();

    public int RulesAppliedPeak { get; set; }
    public int ProtectedSkipsPeak { get; set; }
    public int UpdateWaits { get; set; }

    public List<HitchEvidenceCount> HitchEvidence { get; set; } = new();

    public FrameMeasurement? Frames { get; set; }
    public List<BackgroundWriteResult>? BackgroundWrites { get; set; }

    /// <summary>
    /// Whether capture ran at all for this session. Distinct from "captured
    /// nothing".
    /// </summary>
    public bool FramesTracked { get; set; }
    /// <summary>
    /// FrameCount through HitchesUnreadable only mean something when FramesTracked is true; the
    /// nullable FPS figures stay null when there were no frames to compute them from.
    /// </summary>
    public long FrameCount { get; set; }
    public double MeasuredSeconds { get; set; }
    public double? AvgFps { get; set; }
    public double? OnePercentLowFps { get; set; }
    public double? PointOneLowFps { get; set; }
    public double? StutterPercent { get; set; }
    public FrameGap? FramesGap { get; set; }
    public int Hitches { get; set; }
    public int HitchesRead { get; set; }
    public int HitchesPartlyRead { get; set; }
    public int HitchesUnreadable { get; set; }

    /// <summary>
    /// Field-version tolerance: a reader never drops a field it doesn't know,
    /// and the next rewrite carries it forward.
    /// </summary>
    [JsonExtensionData]
    public Dictionary<string, JsonElement>? Extra { get; set; }

    /// <summary>
    /// Unlike ChangedAnything, this counts refusals as acting and leaves out RulesAppliedPeak, so a
    /// session where the only thing done was refusing a raise still counts.
    /// </summary>
    public bool GuardianActedForAGame =>
        EmulatorRaised > 0 || TimerHeld || IoRaisedPeak > 0 || UnthrottledPeak > 0 ||
        WorkingSetLocked > 0 || AppsDemotedPeak > 0 || BloatDemotedPeak > 0 ||
        BloatClosed > 0 || ServicesStopped.Count > 0 ||
        EmulatorRefusedPeak > 0 || IoRefusedPeak > 0;

    /// <summary>Did the Optimizer actually change something during the session?</summary>
    public bool ChangedAnything =>
        EmulatorRaised > 0 || TimerHeld || IoRaisedPeak > 0 || UnthrottledPeak > 0 ||
        WorkingSetLocked > 0 || AppsDemotedPeak > 0 || BloatDemotedPeak > 0 ||
        BloatClosed > 0 || ServicesStopped.Count > 0 || RulesAppliedPeak > 0;

    /// <summary>Has anything Reports would say something about happened at all?</summary>
    public bool ReportsAnything =>
        ChangedAnything || EmulatorRefusedPeak > 0 || IoRefusedPeak > 0 ||
        ProtectedSkipsPeak > 0 || UpdateWaits > 0;

    /// <summary>Field-wise copy with its own lists.</summary>
    public GameSessionRecord Clone()
    {
        // MemberwiseClone copies every field shallowly, so the copy starts out sharing the lists,
        // Frames, FramesGap and Extra with this record; the lines below give it its own lists.
        var copy = (GameSessionRecord)MemberwiseClone();
        copy.ServicesStopped = new List<string>(ServicesStopped);
        // Null stays null here, so the copy keeps the difference between "no background writes
        // recorded" and an empty list.
        copy.BackgroundWrites = BackgroundWrites is null ? null : new List<BackgroundWriteResult>(BackgroundWrites);
        // Each evidence entry is rebuilt rather than shared, so changing a count on the copy
        // leaves this record alone. A null list becomes an empty one on the copy.
        copy.HitchEvidence = (HitchEvidence ?? new List<HitchEvidenceCount>()).Select(e => new HitchEvidenceCount { Kind = e.Kind, Count = e.Count }).ToList();
        return copy;
    }
}

/// <summary>Reports-facing label/value pair.</summary>
internal readonly record struct SessionRow(string Label, string Value);
