using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Globalization;
using System.IO;
using TelneVia.Models;

namespace TelneVia.Services;

public sealed class ReceiptCheck
{
    public string Subject { get; set; } = "";
    public string Asked { get; set; } = "";
    public string Reports { get; set; } = "";
    public string VerifyIt { get; set; } = "";
    public CheckVerdict Verdict { get; set; }
    /// <summary>The structured state of the check.</summary>
    public ReceiptCheckKind Kind { get; set; }
    /// <summary>The module whose change this check proves.</summary>
    public int Module { get; set; }
    /// <summary>Where the checked value lives.</summary>
    public string KeyPath { get; set; } = "";
    public string ValueName { get; set; } = "";
    /// <summary>The value that was asked for.</summary>
    public string AskedValue { get; set; } = "";
    /// <summary>
    /// What the value was judged against. Not printed in the receipt body.
    /// </summary>
    public string? Had { get; set; }
    public string? NowValue { get; set; }

    /// <summary>
    /// Maps the verdict to the mark printed before each check's subject. Any verdict not listed
    /// below falls to "?".
    /// </summary>
    public string Glyph => Verdict switch
    {
        CheckVerdict.Holding => "✓",
        CheckVerdict.NotHolding => "✗",
        CheckVerdict.NotClaimed => "·",
        _ => "?",
    };
}

public sealed class ReceiptMetric
{
    public string Name { get; set; } = "";
    public string Before { get; set; } = "";
    public string After { get; set; } = "";
    public string Delta { get; set; } = "";
    /// <summary>Sentence or two explaining what this is and what would move it.</summary>
    public string Note { get; set; } = "";
    /// <summary>True if this line of evidence counted toward the verdict.</summary>
    public bool Scored { get; set; }
    /// <summary>Plain-English read of this one line: improved, regressed, no change or not comparable.</summary>
    public MeasuredOutcome Outcome { get; set; }
}

public sealed class ReceiptObservation
{
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
    /// <summary>Why this is here and why it does not count toward the verdict.</summary>
    public string Note { get; set; } = "";
}

/// <summary>
/// The frame measurement the receipt was handed, with the context needed to interpret it.
/// </summary>
public sealed class FrameObservation
{
    public string CapturedAt { get; set; } = "";
    public string GameLabel { get; set; } = "";
    public double Fps { get; set; }
    public double FrametimeMs { get; set; }
    public double OnePercentLowFps { get; set; }
    // Null when the source was not recorded; SourceOrLegacy treats that as DisplayOnly.
    public FrameSource? Source { get; set; }
    /// <summary>
    /// Treats a missing Source as DisplayOnly, so a measurement with no recorded source reads as
    /// display-only.
    /// </summary>
    public FrameSource SourceOrLegacy => Source ?? FrameSource.DisplayOnly;
    public int RefreshCapHz { get; set; }
    public bool AtCap { get; set; }
    public List<int> ActiveRefreshRatesHz { get; set; }
    public string ModulesSignature { get; set; } = "";
    public double PlaneFactorK { get; set; }
    public string GameKey { get; set; } = "";
}

public sealed class Receipt
{
    public string GeneratedAt { get; set; } = "";
    public string AppVersion { get; set; } = "";
    public string HardwareTier { get; set; } = "";
    public ReceiptVerdict Verdict { get; set; }
    public string Headline { get; set; } = "";
    /// <summary>
    /// The measured outcome stated as a sentence; printed under the headline when non-empty.
    /// </summary>
    public string OutcomeLine { get; set; } = "";
    public MeasuredOutcome Outcome { get; set; }
    public FrameObservation? Frames { get; set; }
    public List<ReceiptCheck> Checks { get; } = new();
    public List<int> AppliedModules { get; } = new();
    public List<int> UndoableModules { get; } = new();
    public List<int> SpotCheckedModules { get; } = new();
    public List<ReceiptMetric> Metrics { get; } = new();
    public List<ReceiptObservation> Observations { get; } = new();
    /// <summary>Non-empty when a game was still up at capture time.</summary>
    public string GameLiveWarning { get; set; } = "";
    public string SavedPath { get; set; } = "";

    /// <summary>
    /// Whether to show how to roll back: only for a regression with at least one undoable module.
    /// </summary>
    public bool ShowUndoPath =>
        Verdict == ReceiptVerdict.Regressed && UndoableModules.Count > 0;

    /// <summary>
    /// The whole receipt as plain text: title, verdict and the body sections.
    /// </summary>
    public string ToPlainText()
    {
        // Builds the full receipt: title, a stamp line, the verdict, then the body from
        // ToBodyText. The body goes in only when it is non-empty, so a receipt with nothing to
        // report ends at the verdict with no trailing blank line.
        var sb = new StringBuilder();
        sb.AppendLine("BRUTAL OPTIMIZER — OPTIMIZATION RECEIPT");
        sb.AppendLine($"{GeneratedAt} · app v{AppVersion} · hardware tier {HardwareTier}");
        sb.AppendLine();
        sb.AppendLine("VERDICT");
        sb.AppendLine("  " + Headline);
        if (!string.IsNullOrEmpty(OutcomeLine))
        {
            sb.AppendLine("  " + OutcomeLine);
        }

        var bodyText = ToBodyText();
        if (bodyText.Length > 0)
        {
            sb.AppendLine();
            sb.Append(bodyText);
        }

        return sb.ToString();
    }

    /// <summary>
    /// The checks, modules, measurements and observations without the title and verdict lines —
    /// for a host that draws the verdict in its own style.
    /// </summary>
    public string ToBodyText()
    {
        var sb = new StringBuilder();
        bool first = true;

        // Writes a blank line before every section header except the first, so sections are
        // separated by exactly one empty line. The output never starts with a blank line,
        // whichever sections happen to be present.
        void Header(string title)
        {
            if (!first) sb.AppendLine();
            first = false;
            sb.AppendLine(title);
        }

        // Each section prints only when it has content, so an empty list or empty string leaves no
        // header behind. The order of the blocks below is the order they appear in the text.
        if (Checks.Count > 0)
        {
            Header("WHAT WE CHANGED — AND WHAT THIS PC REPORTS RIGHT NOW");
            foreach (var c in Checks)
            {
                sb.AppendLine($"  {c.Glyph} {c.Subject}");
                sb.AppendLine($"      we asked   {c.Asked}");
                sb.AppendLine($"      now reads  {c.Reports}");
                sb.AppendLine($"      check it   {c.VerifyIt}");
            }
        }

        if (AppliedModules.Count > 0)
        {
            Header("MODULES THIS PC HAS RUN (from the signed rollback manifests)");
            foreach (var g in AppliedModules)
            {
                // A module that appears in AppliedModules but not in UndoableModules gets no undo
                // note. A module missing from SpotCheckedModules is flagged instead. Both lookups
                // are linear Contains calls on lists, so each applied module costs one scan of
                // each list.
                var note = UndoableModules.Contains(g) ? "  - undo available" : "";
                var spot = SpotCheckedModules.Contains(g) ? "" : "  - no spot-check";
                sb.AppendLine($"  [{g}] {OptimizationReceipt.ModuleLabel(g)}{note}{spot}");
            }
            // This explanatory paragraph is printed once, after the module list, and only when at
            // least one module was applied.
            sb.AppendLine("  Each module above is spot-checked on ONE registry value, listed in the");
            sb.AppendLine("  section before this one with what it reads right now. A module marked");
            sb.AppendLine("  \"no spot-check\" changes things per-device, per-tier or by command, where");
            sb.AppendLine("  one fixed check could only ever be wrong. Its rollback manifest still");
            sb.AppendLine("  records every change it made, and that is what Undo reads.");
        }

        if (Metrics.Count > 0)
        {
            Header("MEASURED BEFORE / AFTER");
            foreach (var m in Metrics)
            {
                // "[shown] " carries a trailing space so it is the same width as "[scored]" and
                // the metric names line up. Unscored lines get no outcome read, because they do
                // not feed the verdict.
                var basis = m.Scored ? "[scored]" : "[shown] ";
                var read = m.Scored ? "  → " + Describe(m.Outcome) : "";
                sb.AppendLine($"  {basis} {m.Name}: {m.Before} → {m.After}  ({m.Delta}){read}");
                if (!string.IsNullOrEmpty(m.Note)) sb.AppendLine($"      {m.Note}");
            }
        }

        if (Observations.Count > 0)
        {
            Header("OBSERVED, NOT SCORED — none of this affects the verdict above");
            foreach (var o in Observations)
            {
                sb.AppendLine($"  {o.Name}: {o.Value}");
                if (!string.IsNullOrEmpty(o.Note)) sb.AppendLine($"      {o.Note}");
            }
        }

        if (!string.IsNullOrEmpty(GameLiveWarning))
        {
            Header("NOTE");
            sb.AppendLine("  " + GameLiveWarning);
        }

        // The undo section appears only when the verdict is Regressed and at least one module can
        // be undone, as decided by ShowUndoPath. For any other verdict, or when there is nothing
        // undoable, the receipt gives no rollback directions.
        if (ShowUndoPath)
        {
            Header("IF YOU WANT OUT");
            sb.AppendLine("  Boost → Choose modules (or History → Applied modules) → the module's Undo");
            sb.AppendLine("  button. Every module listed above with \"undo available\" has a signed");
            sb.AppendLine("  rollback manifest on this PC. We do not run it for you.");
        }

        return sb.ToString();
    }

    /// <summary>
    /// Any outcome not listed below, including future enum members, reads as "not comparable".
    /// </summary>
    private static string Describe(MeasuredOutcome outcome) => outcome switch
    {
        MeasuredOutcome.Improved => "improved",
        MeasuredOutcome.Regressed => "regressed",
        MeasuredOutcome.NoMeasurableChange => "no measurable change",
        _ => "not comparable",
    };
}

/// <summary>
/// Builds the Optimization Receipt: each module on record (from the signed rollback manifests),
/// one registry value of each read back against what the PC had before the module ran, the
/// last benchmark's before/after snapshot, and the verdict those give.
/// </summary>
internal sealed class OptimizationReceipt
{
    /// <summary>The receipt built last in this session; null until one is built.</summary>
    internal static Receipt? Latest { get; private set; }

    /// <summary>The module's name, as the engine logs it; a number outside 1–22 reads as "Module n".</summary>
    internal static string ModuleLabel(int module)
        => module >= 1 && module < RegistryOptimizer.ModuleNames.Length ? RegistryOptimizer.ModuleNames[module] : $"Module {module}";

    /// <summary>
    /// Builds the receipt now. <paramref name="gameRunning"/> adds the note that a game was up at
    /// capture time; <paramref name="save"/> also writes it as <c>receipts\receipt_&lt;stamp&gt;.txt</c>,
    /// where History finds it. A missing benchmark leaves the measured section out.
    /// </summary>
    internal Receipt Build(BenchmarkResult? latest, bool gameRunning, bool save)
    {
        var r = new Receipt
        {
            GeneratedAt = LocalStamp.Now(),
            AppVersion = MainWindow.VERSION,
            HardwareTier = MainWindow.SysInfo?.Tier.ToString() ?? "",
        };

        var opt = MainWindow.RegOpt;
        if (opt.TryListBackupModules(out var modules))
        {
            // The Boost modules only: the integrity fixes' records (90–99) are not modules.
            foreach (int m in modules.Where(m => m >= 1 && m < RegistryOptimizer.ModuleNames.Length).OrderBy(m => m))
            {
                r.AppliedModules.Add(m);
                try { if (opt.HasValidBackup(m)) r.UndoableModules.Add(m); } catch { }
                ModuleBackup? record = null;
                try { if (opt.ReadVerifiedRecord(m, out var read) == RegistryOptimizer.RecordLoad.Ok) record = read; }
                catch { }
                // A module that only ran commands or changed per-device keys has no single value to
                // read back.
                var entry = record?.Entries.FirstOrDefault(e => e.Path.StartsWith("HK", StringComparison.OrdinalIgnoreCase));
                if (entry is null) continue;
                r.Checks.Add(SpotCheck(m, entry, Module11Record.ReadReg(entry.Path, entry.Name)));
                r.SpotCheckedModules.Add(m);
            }
        }

        if (latest is not null) r.Metrics.AddRange(MetricsOf(latest));
        if (gameRunning)
            r.GameLiveWarning = "A game was still running when this was read, so its load is in the measured numbers.";
        Judge(r);

        if (save)
        {
            try { Save(r); }
            catch { }
        }
        Latest = r;
        return r;
    }

    /// <summary>
    /// Writes the receipt as <c>receipts\receipt_&lt;stamp&gt;.txt</c>, where History lists saved
    /// receipts by the time in their name, and returns the path. Throws when it can't be written.
    /// </summary>
    internal static string Save(Receipt r)
    {
        var dir = Path.Combine(Path.GetDirectoryName(BoostPreference.DefaultPath)!, "receipts");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "receipt_" + LocalStamp.Now(LocalStamp.FileFormat) + ".txt");
        File.WriteAllText(path, r.ToPlainText());
        r.SavedPath = path;
        return path;
    }

    /// <summary>
    /// The value is judged against what it held before the module ran: still that value (or still
    /// absent) means the change no longer holds.
    /// </summary>
    internal static ReceiptCheck SpotCheck(int module, BackupEntry entry, Module11Record.RegRead now)
    {
        string had = entry.Existed ? entry.IntValue?.ToString(CultureInfo.InvariantCulture) ?? entry.StringValue ?? "" : "absent";
        string? nowValue = now.Ok ? Show(now.Value) : null;
        return new ReceiptCheck
        {
            Module = module,
            Kind = ReceiptCheckKind.Indicator,
            Subject = $"{ModuleLabel(module)}: {entry.Name}",
            Asked = $"a change from {had}",
            Reports = nowValue ?? "couldn't read",
            VerifyIt = $"regedit → {entry.Path} → {entry.Name}",
            KeyPath = entry.Path,
            ValueName = entry.Name,
            Had = had,
            NowValue = nowValue,
            Verdict = nowValue is null ? CheckVerdict.Unreadable
                : nowValue == had ? CheckVerdict.NotHolding : CheckVerdict.Holding,
        };
    }

    private static string Show(object? value) => value switch
    {
        null => "absent",
        // As the record keeps it, so an unchanged binary value compares equal.
        byte[] b => Convert.ToBase64String(b),
        string[] s => string.Join(" ", s),
        IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
        _ => value.ToString() ?? "",
    };

    /// <summary>
    /// The snapshot lines. Available RAM and the counts of running processes and services are
    /// what Boost moves on purpose, so they are scored; the rest swing with whatever is running
    /// and are shown only.
    /// </summary>
    private static IEnumerable<ReceiptMetric> MetricsOf(BenchmarkResult b)
    {
        yield return Line("Available RAM", b.Before.AvailableRamMB, b.After.AvailableRamMB, " MB", true,
            Math.Max(64, b.Before.AvailableRamMB * 0.02), "Memory Windows can hand to a game at once; closing background apps frees it.");
        yield return Line("Running processes", b.Before.RunningProcesses, b.After.RunningProcesses, "", false, 2,
            "Fewer processes means less competing for the CPU while you play.");
        yield return Line("Running services", b.Before.RunningServices, b.After.RunningServices, "", false, 1,
            "Services Boost sets to manual stop running once nothing needs them.");
        yield return Line("CPU usage", b.Before.CpuUsagePercent, b.After.CpuUsagePercent, "%", null, 0,
            "A one-second sample; it follows whatever runs at that moment.");
        yield return Line("Threads", b.Before.ThreadCount, b.After.ThreadCount, "", null, 0, "");
        yield return Line("Context switches", b.Before.ContextSwitchesPerSec, b.After.ContextSwitchesPerSec, "/sec", null, 0, "");
    }

    /// <param name="higherIsBetter">Null for a line that is shown but not scored.</param>
    /// <param name="margin">The smallest change that counts as measurable.</param>
    private static ReceiptMetric Line(string name, double before, double after, string unit,
        bool? higherIsBetter, double margin, string note)
    {
        double delta = after - before;
        var outcome = higherIsBetter is not bool up ? MeasuredOutcome.NotComparable
            : Math.Abs(delta) < margin ? MeasuredOutcome.NoMeasurableChange
            : (delta > 0) == up ? MeasuredOutcome.Improved : MeasuredOutcome.Regressed;
        string F(double v) => v.ToString("0.#", CultureInfo.InvariantCulture) + unit;
        return new ReceiptMetric
        {
            Name = name, Before = F(before), After = F(after),
            Delta = (delta > 0 ? "+" : "") + F(delta),
            Note = note, Scored = higherIsBetter is not null, Outcome = outcome,
        };
    }

    /// <summary>
    /// A scored number that moved the wrong way outranks everything; then a value back where it
    /// was before; then at least one value that reads back as changed.
    /// </summary>
    private static void Judge(Receipt r)
    {
        var scored = r.Metrics.Where(m => m.Scored).ToList();
        r.Outcome = scored.Any(m => m.Outcome == MeasuredOutcome.Regressed) ? MeasuredOutcome.Regressed
            : scored.Any(m => m.Outcome == MeasuredOutcome.Improved) ? MeasuredOutcome.Improved
            : scored.Any(m => m.Outcome == MeasuredOutcome.NoMeasurableChange) ? MeasuredOutcome.NoMeasurableChange
            : MeasuredOutcome.NotComparable;
        r.OutcomeLine = scored.Count == 0 ? ""
            : "Measured: " + string.Join("; ", scored.Select(m => $"{m.Name.ToLowerInvariant()} {m.Before} → {m.After}")) + ".";

        int drift = r.Checks.Count(c => c.Verdict == CheckVerdict.NotHolding);
        int holding = r.Checks.Count(c => c.Verdict == CheckVerdict.Holding);
        (r.Verdict, r.Headline) =
            r.Outcome == MeasuredOutcome.Regressed
                ? (ReceiptVerdict.Regressed, "A measured number moved the wrong way since the last benchmark.")
            : drift > 0
                ? (ReceiptVerdict.PartiallyHolding, $"Some of what we changed reads back as it was before: {drift} of {drift + holding} values.")
            : holding > 0
                ? (ReceiptVerdict.Holding, "Every change we can read back is still in place.")
                : (ReceiptVerdict.NothingToVerify, "Nothing to verify yet: no module's change can be read back on this PC.");
    }
}
