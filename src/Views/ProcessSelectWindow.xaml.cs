using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using TelneVia.Services;

namespace TelneVia.Views;

public partial class ProcessSelectWindow : Window
{
    private static readonly string ExclusionsFile =
        Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "BRUTAL", "process_exclusions.json");

    private readonly bool _isPro;
    private readonly ListKind _kind;
    private readonly List<(CheckBox cb, string name, string tier)> _items = new();
    private GuardianListModel? _guardian;

    /// <summary>
    /// Saved is set only after a write attempt that did not report refusal. Cancel leaves it false.
    /// </summary>
    public bool Saved { get; private set; }
    public HashSet<string> Exclusions { get; private set; } =
        new(System.StringComparer.OrdinalIgnoreCase);

    // Two lists, one window. Boost's is "off means excluded". The Guardian's is
    // the inverse: a tick means "close this".
    internal enum ListKind { Boost, GuardianInGame }
    internal sealed record GuardianListModel(
        NeverCloseList.Snapshot Saved,
        IReadOnlyList<(string Name, bool Checked)> Rows)
    {
        // The one touch point with the disk. Which file IS on disk is the question the
        // whole correctness case turns on, so the model decides it, not the window.
        internal static GuardianListModel Open(System.Func<NeverCloseList.Snapshot> load)
        {
            var saved = load();
            // With no readable saved list (Known false), every row starts unticked, so nothing is
            // set to close until the file can be read. A readable list ticks every name it doesn't
            // keep.
            var rows = ProcessWatchdog.Closable(GuardianService.BloatProcesses)
                .Select(n => (n, Checked: saved.Known && !saved.Keeps(n)))
                .ToList();
            return new GuardianListModel(saved, rows);
        }

        internal string Subtitle => GuardianSubtitle(Saved.State);

        // Unticked rows are the ones left running, and those are what gets saved.
        // Rows the window was never shown travel underneath it, else this would
        // quietly drop entries the user never saw.
        internal IReadOnlyList<string> ToSave(IEnumerable<(string Name, bool Checked)> leftAs)
            => NamesToSave(leftAs.Where(r => !r.Checked).Select(r => r.Name),
                Rows.Select(r => r.Name), Saved).ToList();
    }

    public ProcessSelectWindow(bool isPro) : this(isPro, ListKind.Boost) { }

    internal ProcessSelectWindow(bool isPro, ListKind kind)
    {
        InitializeComponent();
        _isPro = isPro;
        _kind = kind;
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Says out loud which optimizer owns this list — the command centre shows both.
        ScopeNote.Text = ScopeSentence(_kind);

        // The Guardian list never reads or writes the Boost exclusions file. Its rows and saving
        // go through the model alone.
        if (_kind == ListKind.GuardianInGame) { LoadGuardianList(); UpdateCount(); return; }

        Exclusions = LoadExclusions();

        // Lite sections are always added, and Pro extras only when _isPro. Each section reads
        // Exclusions, so Exclusions has to be loaded first.
        AddSection("PROCESSES", pro: false, BoostRows(RegistryOptimizer.LiteProcessTargets));
        if (_isPro) AddSection("PROCESSES", pro: true, BoostRows(RegistryOptimizer.ProProcessExtras));
        AddSection("SERVICES", pro: false, BoostRows(RegistryOptimizer.LiteServiceTargets));
        if (_isPro) AddSection("SERVICES", pro: true, BoostRows(RegistryOptimizer.ProServiceTargets));

        UpdateCount();
    }

    private void LoadGuardianList()
    {
        // NeverCloseList.Load is passed as a delegate, so the model alone decides which file is
        // read.
        _guardian = GuardianListModel.Open(NeverCloseList.Load);
        Title = "BRUTAL Optimizer — Apps Guardian closes";
        HeaderTitle.Text = "Apps Guardian closes during a game";
        HeaderSubtitle.Text = _guardian.Subtitle;
        FooterNote.Text = "One-way · Guardian doesn't reopen what it closes";
        ResetButton.ToolTip = $"Tick everything again — the default is to close every listed app";
        AddSection("WHILE AN EMULATOR GAME RUNS", pro: true, _guardian.Rows);
    }

    private IEnumerable<(string Name, bool Checked)> BoostRows(string[] items)
        => BoostRowsFor(items, Exclusions, GameBarGate.LeavesGameBarAlone());

    internal static IEnumerable<(string Name, bool Checked)> BoostRowsFor(
        IEnumerable<string> items, ISet<string> exclusions, bool leaveGameBar)
        => items
            .Select(n => (Name: n, Checked: !exclusions.Contains(n)))
            // With the Game Bar gate, the Game Bar's own processes are not optimised
            // — no row for them means no checkbox, no exclusion entry, nothing written.
            .Where(r => !leaveGameBar || !GameBarGate.IsGameBarProcess(r.Name));

    /// What Save writes: every unticked row, plus anything excluded that was never
    /// shown to this window — merging into the file, since quietly dropping an
    /// exclusion that was never offered would be a regression this window caused.
    internal static HashSet<string> ExclusionsToSave(
        IEnumerable<string> saved, IEnumerable<(string Name, bool Checked)> rows)
    {
        var rowList = rows.ToList();
        // Names are matched case-insensitively, so "Foo.exe" and "foo.exe" count as one entry.
        // This matches how Exclusions itself is compared.
        var visible = new HashSet<string>(rowList.Select(r => r.Name), System.StringComparer.OrdinalIgnoreCase);
        // A visible name's old entry is dropped first so that re-ticking it removes the exclusion.
        // Only the unticked rows below add names back.
        var merged = new HashSet<string>(saved.Where(n => !visible.Contains(n)), System.StringComparer.OrdinalIgnoreCase);
        foreach (var r in rowList)
            if (!r.Checked) merged.Add(r.Name);
        return merged;
    }

    /// The one line under the guardian window's header — the one place the user is
    /// told, before choosing, which file the window will replace and why its
    /// defaults are what they are. Pulled out to be testable on its own.
    internal static string GuardianSubtitle(NeverCloseList.ReadState state) => state switch
    {
        NeverCloseList.ReadState.Absent or NeverCloseList.ReadState.Loaded
            => "Untick any app you want left running · kept when you save",
        NeverCloseList.ReadState.Corrupt
            => "Your saved list couldn't be read, so Guardian closes none of these. Saving keeps the old file next to the new one.",
        _ => "Your saved list couldn't be opened, so Guardian closes none of these until it can be.",
    };

    // One line per reason rather than a blanket "try again", which would misdiagnose a
    // held file or a concurrent change as something a second click could fix.
    internal static string SaveRefusal(NeverCloseList.SaveOutcome outcome) => outcome switch
    {
        NeverCloseList.SaveOutcome.CantOpenExisting => "Your saved list can't be opened, so it wasn't replaced.",
        NeverCloseList.SaveOutcome.ChangedSinceShown => "Your saved list changed since this window opened, so it wasn't replaced. Close this and open it again.",
        _ => "Couldn't save · try again",
    };

    /// The scope line under the header — says which optimizer owns the list shown.
    internal static string ScopeSentence(ListKind kind)
        => kind == ListKind.GuardianInGame
            ? "Guardian only — Boost has its own list"
            : "Boost only — Guardian has its own list";

    private void AddSection(string header, bool pro,
        IEnumerable<(string Name, bool Checked)> rows)
    {
        // Only the first section gets the smaller top margin, because _items is still empty at
        // that point.
        var label = new StackPanel { Orientation = Orientation.Horizontal,
            Margin = new Thickness(0, _items.Count > 0 ? 18 : 4, 0, 10) };
        label.Children.Add(new TextBlock
        {
            Text = header,
            Style = (Style)FindResource("DsMicro")
        });
        if (pro)
            label.Children.Add(new ContentControl
            {
                Content = "PRO",
                Style = (Style)FindResource("DsTierTag"),
                Margin = new Thickness(8, 0, 0, 0)
            });
        ItemsPanel.Children.Add(label);

        var wrap = new WrapPanel();
        foreach (var (name, isChecked) in rows)
        {
            var text = new TextBlock
            {
                Text = name,
                FontSize = 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = name
            };
            text.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");

            var cb = new CheckBox
            {
                Content = text,
                IsChecked = isChecked,
                Style = (Style)FindResource("DsCheck"),
                Width = 220,
                Margin = new Thickness(0, 0, 8, 10),
            };
            cb.Checked += (_, _) => UpdateCount();
            cb.Unchecked += (_, _) => UpdateCount();
            wrap.Children.Add(cb);
            // The tier string records the section header plus a "(PRO)" suffix, for example
            // "SERVICES (PRO)".
            _items.Add((cb, name, pro ? header + " (PRO)" : header));
        }

        ItemsPanel.Children.Add(wrap);
    }

    private void UpdateCount()
    {
        var total = _items.Count;
        // A null IsChecked, the indeterminate state, counts as unticked. Save reads it the same
        // way.
        var checkedCount = _items.Count(i => i.cb.IsChecked ?? false);
        var @unchecked = total - checkedCount;
        // Unticked is the normal state here — not a problem to surface.
        CountText.Text = _kind == ListKind.GuardianInGame
            ? $"{checkedCount} of {total} · {@unchecked} left running"
            : $"{checkedCount} of {total} · {@unchecked} excluded";
    }

    private void SelectAll_Click(object sender, RoutedEventArgs e)
    {
        // These handlers do nothing before Loaded, because _items and the Guardian model are
        // filled only in OnLoaded.
        if (!IsLoaded) return;
        foreach (var item in _items) item.cb.IsChecked = true;
    }

    private void DeselectAll_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        foreach (var item in _items) item.cb.IsChecked = false;
    }

    private void ResetDefaults_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // "All checked" is the default for both lists: Boost excludes nothing and
        // the Guardian closes every listed app.
        foreach (var item in _items) item.cb.IsChecked = true;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        if (_kind == ListKind.GuardianInGame)
        {
            // Replace is given the state seen at open time, so it can refuse to overwrite a file
            // that was unreadable or has changed since then.
            var outcome = _guardian is null ? NeverCloseList.SaveOutcome.NotSaved
                : NeverCloseList.Replace(_guardian.ToSave(
                    _items.Select(i => (i.name, i.cb.IsChecked ?? false))),
                    _guardian.Saved.State);
            if (outcome != NeverCloseList.SaveOutcome.Saved)
            {
                // Refusing to write is the feature — Replace only writes a file it can
                // say it read first. Writing JSON over an unreadable one, or replacing
                // a file that changed since this window opened (another Settings
                // instance), would throw away exactly what this was built to protect.
                // Say so and stay open; one message per reason, not a generic failure.
                HeaderSubtitle.Text = SaveRefusal(outcome);
                // Saved stays false and the window stays open, so the caller sees no change and
                // the user can read the reason.
                return;
            }
            Saved = true;
            Close();
            return;
        }

        // Rows shown here replace their saved entries, and saved names never shown are carried
        // over. So an exclusion made under Pro survives a save made without Pro, where those rows
        // are absent.
        Exclusions = ExclusionsToSave(Exclusions, _items
            .Select(i => (i.name, i.cb.IsChecked ?? false)));
        SaveExclusions(Exclusions);
        Saved = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        Close();
    }

    internal static IEnumerable<string> NamesToSave(
        IEnumerable<string> unticked, IEnumerable<string> shown, NeverCloseList.Snapshot? saved)
    {
        // What was shown wins where the two overlap, and everything else from the
        // existing file comes back.
        var rows = new HashSet<string>(shown, System.StringComparer.OrdinalIgnoreCase);
        // With no saved snapshot, only the unticked rows are written. Otherwise saved names not
        // shown come back, so a name both shown and saved is written only if it is still unticked.
        var carried = saved is null ? Enumerable.Empty<string>()
                                    : saved.Names.Where(n => !rows.Contains(n));
        // The result may hold duplicates if the same name was unticked twice. No set is built
        // here, unlike the Boost path.
        return unticked.Concat(carried).ToList();
    }

    public static HashSet<string> LoadExclusions()
    {
        try
        {
            if (!File.Exists(ExclusionsFile)) return new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            var json = File.ReadAllText(ExclusionsFile);
            // A null deserialise, meaning a JSON "null" file, gives an empty set just like a
            // missing file. Any read or parse failure does the same, in the catch below.
            var list = JsonSerializer.Deserialize<List<string>>(json, SecurityHelper.SafeJsonOptions);
            return (list != null) ? new HashSet<string>(list, System.StringComparer.OrdinalIgnoreCase) : new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
        }
        catch { return new HashSet<string>(System.StringComparer.OrdinalIgnoreCase); }
    }

    public static void SaveExclusions(HashSet<string> exclusions)
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ExclusionsFile)!);
            var json = JsonSerializer.Serialize(exclusions.ToList(),
                new JsonSerializerOptions { WriteIndented = true });
            // Failures are swallowed, so Save_Click still sets Saved and closes even when nothing
            // was written.
            File.WriteAllText(ExclusionsFile, json);
        }
        catch { }
    }
}
