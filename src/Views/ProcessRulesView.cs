using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

// Process Rules. Content only, no titlebar, because the fixed sidebar host draws
// its own chrome: MinCanvasHeight plus plain cards.
//
// Rules here are CANDIDATES until Guardian finds a process under one of the
// names. Guardian is the only thing that ever applies a rule. The view just calls
// MainWindow.ProcessRules.Upsert and GuardianService picks it up on its next cycle.
public partial class ProcessRulesView : UserControl, IFixedCanvasPage
{
    // Shapes Process Rules needs of its own. Leaf and the half-pencil aren't
    // interchangeable: the leaf means "EcoQoS on", the half-pencil means "rule
    // exists, edit it".
    private const string LeafIcon =
        "M 11 20 A 7 7 0 0 1 9.8 6.1 C 15.5 5 17 4.5 19 2 c 1 2 2 4.2 2 8 0 5.5 -4.8 10 -10 10 z" +
        " M 2 21 c 0 -3 1.9 -5.4 5.1 -6";
    private const string PlusIcon   = "M 12 5 v 14 M 5 12 h 14";
    private const string PencilIcon = "M 12 20 h 9 M 16.5 3.5 a 2.1 2.1 0 0 1 3 3 L 7 19 l -4 1 1 -4 z";

    private static readonly string[] RulePriorityLabels = { "Idle", "Below normal", "Normal", "Above normal", "High" };

    public double MinCanvasHeight => 700;

    private bool   _procRefreshing;

    // Last list SnapshotTopProcesses returned. Null until the first fetch
    // finishes, so the "Show all N" toggle has a list to draw from without
    // taking a fresh snapshot.
    private List<ProcessRulesService.ProcInfo>? _procs;
    private bool _procsExpanded;

    // -------- editor state --------

    private bool    _editorOpen;
    private bool    _editingEnabled = true;
    private string? _editingOriginalName;   // null while drafting a new rule
    private List<int> _editingExtraCores = new();   // saved core numbers with no chip on this PC
    private readonly List<ToggleButton> _threadChips = new();   // ordered by core number

    // The running anti-cheat service the rule rows and the editor note were last drawn with.
    private string? _renderedRunningAntiCheat;
    private string? _editorRunningAntiCheat;

    private DispatcherTimer? _statusTimer;

    public ProcessRulesView()
    {
        InitializeComponent();

        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        IsVisibleChanged += OnVisibleChanged;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // A deferred caller can run this after the view has been unloaded again.
        // Skip the whole body, so no timer gets started past Unloaded.
        if (!IsLoaded) return;

        // Paint the seeded rule list right away, before the process snapshot awaits
        RenderRules();
        StartStatusTimer();
        // Awaited last. Rules and status are already drawn while the snapshot runs off the UI
        // thread.
        await RefreshProcessesAsync();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e) => StopStatusTimer();

    private void OnVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (IsVisible && IsLoaded)
        {
            RefreshStatus();
            RefreshRuntimeRefusals();
            StartStatusTimer();
        }
        else StopStatusTimer();
    }

    // Refreshes the Guardian readout and the anti-cheat notes every 30s while the
    // page is shown. The tick still checks IsLoaded in case it fires after the view
    // has left the tree.
    private void StartStatusTimer()
    {
        // Loaded and visibility changes can both call this. The null check keeps it to a single
        // timer.
        if (_statusTimer is not null) return;
        _statusTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(30) };
        _statusTimer.Tick += (_, _) => { if (IsLoaded) { RefreshStatus(); RefreshRuntimeRefusals(); } };
        _statusTimer.Start();
    }

    private void StopStatusTimer()
    {
        _statusTimer?.Stop();
        _statusTimer = null;
    }

    private void RenderHero(IReadOnlyList<ProcessRule> rules, string? runningAntiCheat)
    {
        int total = rules.Count;
        // The licence is passed as true on purpose. The no-Pro case is handled below, where the
        // number counts saved rules instead.
        int applying = rules.Count(r => RuleInEffect(true, r.Enabled,
            GameProcessPolicy.StandingOf(r.ExeName), runningAntiCheat));
        RulesRing.IsUnknown = false; // reset rather than assume, in case it'd been left unknown elsewhere
        if (!RulesApply())
        {
            // Without Pro nothing applies: the ring stays empty and the number
            // counts the saved rules.
            RulesRing.Value = 0;
            RingValue.Text = total.ToString();
            RingCaption.Text = total == 0 ? "rules" : "saved";
        }
        else
        {
            // Fraction of saved rules in effect. For example, 3 of 4 gives a ring at 0.75. Zero
            // rules gives 0, never a divide by zero.
            RulesRing.Value = total == 0 ? 0.0 : (double)applying / total;
            RingValue.Text = (total == 0 ? 0 : applying).ToString();
            RingCaption.Text = total == 0 ? "rules" : $"of {total} on";
        }
        RefreshStatus();
    }

    private static bool RulesApply() => MainWindow.LicMgr?.License?.IsPro == true;

    /// Whether a rule's actually moving its process right now, i.e. enabled,
    /// licensed, and nothing refuses the game. Kept separate from the refusal
    /// texts (RulePermanentRefusal / RuleRuntimeRefusal) so the page can name
    /// *why* a rule's off, not just that it is.
    internal static bool RuleInEffect(bool rulesApply, bool enabled,
        GameProcessPolicy.RuleStanding standing, string? runningAntiCheat = null) =>
        rulesApply && enabled
        && RulePermanentRefusal(standing) == null
        && RuleRuntimeRefusal(standing, runningAntiCheat) == null;

    // A refusal that doesn't depend on what's running: a game that can't be
    // confirmed to run without an anti-cheat, or a part of a game's anti-cheat.
    internal static string? RulePermanentRefusal(GameProcessPolicy.RuleStanding standing) => standing switch
    {
        GameProcessPolicy.RuleStanding.ProtectedGame =>
            "Not applied — BRUTAL can't confirm this game runs without an anti-cheat",
        GameProcessPolicy.RuleStanding.AntiCheatProcess =>
            "Not applied — this is part of a game's anti-cheat",
        _ => null,
    };

    /// A rule on a game with no anti-cheat is refused only while an anti-cheat
    /// service is actually running, or while that couldn't be checked.
    internal static string? RuleRuntimeRefusal(GameProcessPolicy.RuleStanding standing,
        string? runningAntiCheat) => standing switch
    {
        GameProcessPolicy.RuleStanding.NoAntiCheat when runningAntiCheat != null =>
            runningAntiCheat == "(could not check)"
                ? "Not applied right now — couldn't check for anti-cheat services"
                : $"Not applied right now — an anti-cheat service is running ({runningAntiCheat})",
        _ => null,
    };

    /// The permanent reason first, then the runtime one (only for a rule that's
    /// enabled and applying). Null means nothing's being refused, so the caller
    /// draws no note and no brush swap at all.
    internal static string? RuleNotAppliedText(GameProcessPolicy.RuleStanding standing,
        string? runningAntiCheat, bool enabledAndApplying)
    {
        string? permanent = RulePermanentRefusal(standing);
        if (permanent != null) return permanent;
        // The runtime refusal is only reported for an enabled, licensed rule. A disabled rule
        // isn't trying to apply, so it gets no note.
        return enabledAndApplying ? RuleRuntimeRefusal(standing, runningAntiCheat) : null;
    }

    /// The toggle's own rendering decision for one rule row, kept out of the WPF
    /// element-construction code below it so it's unit-testable without a live
    /// Application. When rules can't apply (no Pro, or a permanent refusal) the
    /// toggle shows unchecked and disabled, with a tooltip saying the rule is
    /// still saved; ShowOnDisabled keeps that tooltip reachable.
    internal readonly record struct ToggleView(
        bool IsChecked, bool IsEnabled, string? ToolTip, bool ShowOnDisabled);

    internal static ToggleView RuleToggle(bool rulesApply, bool enabled,
        GameProcessPolicy.RuleStanding standing, string? runningAntiCheat)
    {
        // The no-Pro check comes first, so a protected game without Pro shows the licence tooltip,
        // not the anti-cheat one.
        if (!rulesApply)
            return new ToggleView(false, false, "Rules apply with Pro. This one is saved.", ShowOnDisabled: true);
        string? permanent = RulePermanentRefusal(standing);
        if (permanent != null)
            return new ToggleView(false, false, $"{permanent}. This rule is saved.", ShowOnDisabled: true);
        // An enabled rule that's refused at runtime keeps its toggle on and enabled. The tooltip
        // says why it isn't applying now.
        return new ToggleView(enabled, true, RuleNotAppliedText(standing, runningAntiCheat, enabled), ShowOnDisabled: false);
    }

    /// The editor's note under a rule's name. Null for the cases that have none.
    ///
    /// `runningAntiCheat` only changes NoAntiCheat's text ("couldn't check" /
    /// "service running"); null there means probed and nothing found, and
    /// `enabledAndApplying` controls whether that note appears at all.
    internal static string? RuleStandingNote(GameProcessPolicy.RuleStanding standing,
        string? runningAntiCheat, bool enabledAndApplying) => standing switch
    {
        GameProcessPolicy.RuleStanding.ProtectedGame =>
            "Not applied — BRUTAL can't confirm this game runs without an anti-cheat. It keeps the rule but won't change this game's process.",
        GameProcessPolicy.RuleStanding.AntiCheatProcess =>
            "Not applied — this is part of a game's anti-cheat. BRUTAL keeps the rule but won't change it.",
        GameProcessPolicy.RuleStanding.Unrecognised =>
            "BRUTAL can't tell whether this program uses an anti-cheat. Changing a protected game's priority or affinity can get you kicked.",
        GameProcessPolicy.RuleStanding.SharedName =>
            "More than one program runs under this name, including a game BRUTAL knows. Each running copy is checked by where it runs from: inside that game's install folder it follows the game's anti-cheat rules, outside it's treated like any other program, and until a scan has found the game it isn't applied.",
        GameProcessPolicy.RuleStanding.NoAntiCheat when enabledAndApplying =>
            runningAntiCheat switch
            {
                "(could not check)" =>
                    "Not applied right now — couldn't check for anti-cheat services. BRUTAL applies this rule only while it can see that none is running.",
                { } svc =>
                    $"Not applied right now — an anti-cheat service is running ({svc}). It applies again once that service stops.",
                null => "Applied only while no anti-cheat service is running on this PC.",
            },
        _ => null,
    };

    /// Probes for a running anti-cheat service only when some rule could be
    /// refused by one. The probe is passed in so the decision is testable
    /// without the real service query.
    internal static string? RunningAntiCheatFor(IEnumerable<GameProcessPolicy.RuleStanding> standings,
        Func<string?> probe) =>
        standings.Any(s => s == GameProcessPolicy.RuleStanding.NoAntiCheat) ? probe() : null;

    private static string? RunningAntiCheatFor(IEnumerable<string> exeNames) =>
        RunningAntiCheatFor(exeNames.Select(GameProcessPolicy.StandingOf),
                            GameProcessPolicy.RunningAntiCheatService);

    /// RefreshRuntimeRefusals' redraw decision, pulled out pure so it's testable
    /// without WPF's dispatcher: redraw the rows, or the open editor's note, only
    /// when the probe result they were drawn with changed.
    internal static (bool RowsChanged, bool EditorNoteChanged) RuntimeRedraw(
        string? rowsNow, string? rowsDrawn, bool editorOpen, string? editorNow, string? editorDrawn) =>
        (!string.Equals(rowsNow, rowsDrawn, StringComparison.Ordinal),
         editorOpen && !string.Equals(editorNow, editorDrawn, StringComparison.Ordinal));

    /// Re-probes the running anti-cheat service and redraws the rule rows or the
    /// editor note only where the result changed. Only rules under "no anti-cheat"
    /// depend on this probe.
    private void RefreshRuntimeRefusals()
    {
        // The rows and the editor each probe with their own names. That way the editor's note
        // updates for a drafted name that isn't a saved rule yet.
        string? rowsNow = RunningAntiCheatFor(MainWindow.ProcessRules.Rules.Select(r => r.ExeName));
        // While the editor is closed its value stays null, and RuntimeRedraw ignores it anyway.
        string? editorNow = _editorOpen
            ? RunningAntiCheatFor(new[] { NormalizeName(RuleExe.Text) })
            : null;
        var (rowsChanged, editorNoteChanged) =
            RuntimeRedraw(rowsNow, _renderedRunningAntiCheat, _editorOpen, editorNow, _editorRunningAntiCheat);
        // Redraws only when the probe text changed (compared ordinally). On an unchanged 30s tick
        // the rows aren't rebuilt, so focus and hover aren't lost.
        if (rowsChanged) RenderRules();
        if (editorNoteChanged) UpdateRuleExeNote();
    }

    // Guardian's "last ran" readout.
    private void RefreshStatus()
    {
        // Off until there's something for Guardian to do: without Pro the rules
        // are only saved.
        bool on = RulesApply();
        GuardianService? guardian = MainWindow.Guardian;
        bool running = guardian?.IsRunning == true;
        if (!on)
        {
            VerdictText.Text = "Saved, not applied";
            RanChip.Visibility = Visibility.Collapsed;
            GuardianOffLink.Visibility = Visibility.Collapsed;
        }
        else if (!running)
        {
            // Don't advertise a loop that isn't running.
            VerdictText.Text = "Guardian stopped";
            RanChip.Visibility = Visibility.Collapsed;
            GuardianOffLink.Visibility = Visibility.Visible;
        }
        else
        {
            VerdictText.Text = "Re-checked every 3 min";
            GuardianOffLink.Visibility = Visibility.Collapsed;
            RanChip.Visibility = Visibility.Visible;
            // running is only true when guardian is non-null, which makes the null-forgiving
            // access safe to rely on here.
            if (guardian!.LastCycleTime is { } t)
            {
                RanChipText.Text = "Guardian ran ";
                RanChipTime.Text = t.ToString("HH:mm");
            }
            else
            {
                // Before Guardian's first cycle has finished. Without this, the chip
                // would settle on an empty clock time rather than saying something honest.
                RanChipText.Text = "Guardian starting…";
                RanChipTime.Text = "";
            }
        }
    }

    private void GuardianOff_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        MainWindow.Instance?.NavigateTo("NavGuardian");
    }

    private void GuardianLog_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        MainWindow.Instance?.NavigateTo("NavGuardian", "log");
    }

    // -------- process rules · candidate list --------

    private void RenderRules()
    {
        IReadOnlyList<ProcessRule> all = MainWindow.ProcessRules.Rules;
        var rules = all.OrderBy(r => r.ExeName, StringComparer.OrdinalIgnoreCase).ToList();

        RulesPanel.Children.Clear();
        NoRulesRow.Visibility = rules.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The probe uses the unsorted list. It only looks at standings, so the order doesn't
        // matter.
        string? runningAntiCheat = RunningAntiCheatFor(all.Select(r => r.ExeName));
        _renderedRunningAntiCheat = runningAntiCheat;
        // Each row knows whether the one above it is selected, so it can drop its
        // separator against the selected row's raised background.
        bool prevSelected = false;
        foreach (ProcessRule r in rules)
        {
            // Only a saved rule can be selected. A new draft (null original name) highlights no
            // row.
            bool selected = _editorOpen && _editingOriginalName != null
                         && string.Equals(r.ExeName, _editingOriginalName, StringComparison.OrdinalIgnoreCase);
            RulesPanel.Children.Add(MakeRuleRow(r, selected, prevSelected, runningAntiCheat));
            prevSelected = selected;
        }

        RenderHero(all, runningAntiCheat);
    }

    // Keep the column header aligned with the rows while the list's scrollbar takes up room.
    private void RulesScroll_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (!IsLoaded) return;
        bool scrollable = RulesScroll.ComputedVerticalScrollBarVisibility == Visibility.Visible;
        // The 12px right margin matches the room the vertical scrollbar takes.
        RulesHead.Margin = new Thickness(0, 12, scrollable ? 12 : 0, 8);
    }

    /// The row is a `Border` holding a real `Button` (the whole row opens the
    /// editor) and the enable toggle, so both stay reachable with Tab.
    private Border MakeRuleRow(ProcessRule rule, bool selected, bool prevSelected, string? runningAntiCheat)
    {
        var row = new Border { Style = (Style)Resources["RuleRow"] };
        if (selected)
        {
            row.SetResourceReference(Border.BackgroundProperty, "SurfaceRaisedBrush");
            row.CornerRadius = new CornerRadius(10);
            row.BorderBrush = Brushes.Transparent; // match the hairline's footprint so the row jumps 1px less
        }
        else if (prevSelected)
        {
            // The row under the selected one drops its separator so it doesn't
            // draw against the selected row's background.
            row.BorderBrush = Brushes.Transparent;
        }

        // The row always renders; only whether Guardian applies it changes.
        bool rulesApply = RulesApply();
        GameProcessPolicy.RuleStanding standing = GameProcessPolicy.StandingOf(rule.ExeName);
        // Runtime refusals are only shown when the rule is both enabled and licensed, which
        // matches RuleToggle's tooltip.
        string? notAppliedText = RuleNotAppliedText(standing, runningAntiCheat, rulesApply && rule.Enabled);
        bool applying = RuleInEffect(rulesApply, rule.Enabled, standing, runningAntiCheat);
        string nameKey = applying ? "TextBrightBrush" : "TextDimBrush";
        // Inactive text on the selected row is one step brighter, so it still reads against the
        // raised background.
        string offKey = selected ? "TextDimBrush" : "TextMutedBrush";
        string valueKey = applying ? "TextBrush" : offKey;
        string quietKey = applying ? "TextDimBrush" : offKey;

        // The whole row opens the editor.
        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(56) });

        var cells = new Grid { MinHeight = 50 };
        cells.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        cells.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(152) });
        cells.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(188) });
        cells.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(108) });

        var nameBlock = new TextBlock
        {
            FontSize = 14,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        nameBlock.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
        var nameRun = new Run(rule.ExeName) { FontWeight = FontWeights.Medium };
        nameRun.SetResourceReference(TextElement.ForegroundProperty, nameKey);
        var exeSuffix = new Run(".exe");
        exeSuffix.SetResourceReference(TextElement.ForegroundProperty, offKey);
        nameBlock.Inlines.Add(nameRun);
        nameBlock.Inlines.Add(exeSuffix);
        if (notAppliedText != null)
        {
            var note = new TextBlock
            {
                Text = notAppliedText,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 0),
            };
            note.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
            note.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
            var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            nameStack.Children.Add(nameBlock);
            nameStack.Children.Add(note);
            cells.Children.Add(nameStack);
        }
        else
        {
            cells.Children.Add(nameBlock);
        }

        // A priority outside the five known levels is clamped, so the label lookup below can never
        // index out of range. For example, Normal (2) becomes glyph level 3.
        int priLevel = Math.Clamp((int)rule.Priority, 0, 4) + 1;   // PriorityGlyph wants 1-5
        var priorityCell = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Margin = new Thickness(12, 0, 0, 0),
            VerticalAlignment = VerticalAlignment.Center
        };
        priorityCell.Children.Add(PriorityGlyph(priLevel, valueKey, true));
        priorityCell.Children.Add(Label(RulePriorityLabels[priLevel - 1], 13, valueKey,
            new Thickness(8, 0, 0, 0)));
        Grid.SetColumn(priorityCell, 1);
        cells.Children.Add(priorityCell);

        FrameworkElement threadsCell = ThreadsCell(rule, valueKey, quietKey);
        threadsCell.Margin = new Thickness(12, 0, 0, 0);
        Grid.SetColumn(threadsCell, 2);
        cells.Children.Add(threadsCell);
        FrameworkElement efficiencyCell;
        if (rule.EfficiencyMode)
        {
            var leaf = new Icon { Size = 16, Data = Geo(LeafIcon), VerticalAlignment = VerticalAlignment.Center };
            leaf.SetResourceReference(Icon.ForegroundProperty, applying ? "TextBrush" : offKey);
            leaf.ToolTip = "EcoQoS on";
            // Without this the control speaks its own two resource strings.
            AutomationProperties.SetName(leaf, "Efficiency mode on");
            efficiencyCell = leaf;
        }
        else
        {
            var none = (FrameworkElement)Label("—", 13, offKey);
            none.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
            none.ToolTip = "Windows decides";
            efficiencyCell = none;
        }
        efficiencyCell.Margin = new Thickness(12, 0, 0, 0);
        efficiencyCell.HorizontalAlignment = HorizontalAlignment.Left;
        Grid.SetColumn(efficiencyCell, 3);
        cells.Children.Add(efficiencyCell);

        // Inert content: the automation name carries the command.
        var editButton = new Button
        {
            Style = (Style)Resources["BareButton"],
            Content = cells,
        };
        AutomationProperties.SetName(editButton, notAppliedText is null
            ? $"Edit the {rule.ExeName} rule"
            : $"Edit the {rule.ExeName} rule. {notAppliedText}");
        if (notAppliedText is not null) editButton.ToolTip = notAppliedText;
        // Captures the rule as drawn. The toggle writes by this name, and every toggle click
        // redraws the rows.
        var captured = rule;
        editButton.Click += (_, _) => { if (IsLoaded) OpenEditor(captured, existing: true); };
        content.Children.Add(editButton);

        ToggleView toggleView = RuleToggle(rulesApply, rule.Enabled, standing, runningAntiCheat);
        var toggle = new CheckBox { Style = (Style)FindResource("DsToggle"), IsChecked = toggleView.IsChecked };
        toggle.IsEnabled = toggleView.IsEnabled;
        if (toggleView.ToolTip is not null) toggle.ToolTip = toggleView.ToolTip;
        if (toggleView.ShowOnDisabled) ToolTipService.SetShowOnDisabled(toggle, true);
        toggle.HorizontalAlignment = HorizontalAlignment.Right;
        AutomationProperties.SetName(toggle, $"{rule.ExeName}.exe rule");
        toggle.Click += (_, _) =>
        {
            if (!IsLoaded) return;
            bool enabled = toggle.IsChecked == true;
            MainWindow.ProcessRules.SetEnabled(captured.ExeName, enabled);
            // Keeps an open editor for the same rule in step with the row's toggle. Otherwise a
            // later Save would write back the old enabled state.
            if (_editorOpen && _editingOriginalName != null
                && string.Equals(_editingOriginalName, captured.ExeName, StringComparison.OrdinalIgnoreCase))
            {
                _editingEnabled = enabled;
                UpdateRuleExeNote();
            }
            RenderRules();
        };
        Grid.SetColumn(toggle, 1);
        content.Children.Add(toggle);

        row.Child = content;
        return row;
    }

    // Show which threads a rule pins, not just how many: a range label plus one
    // chip per thread, the picked ones lit. Only the first 64 threads get chips,
    // Windows' own 64-thread-per-group affinity mask limit.
    private FrameworkElement ThreadsCell(ProcessRule rule, string valueKey, string quietKey)
    {
        const int maxChips = 64;

        int count = Math.Min(Environment.ProcessorCount, maxChips);
        // Picked threads are deduplicated and kept only if they exist on this PC (0 to count-1).
        // With 12 threads, a saved [3,1,1,40] gives picked [1,3].
        var picked = rule.AffinityCores.Where(c => c >= 0 && c < count).Distinct().OrderBy(c => c).ToList();
        // Saved threads this PC doesn't have are counted separately so the tooltip can report
        // them. The same example gives offBox 1, for thread 40.
        int offBox = rule.AffinityCores.Distinct().Count(c => c < 0 || c >= count);
        // An empty core list means the rule leaves affinity alone, so the rule's own display text
        // is shown. A non-empty list with nothing on this PC says "Affinity unchanged", because
        // Guardian can't pin to threads that aren't there.
        string quietLabel = rule.AffinityCores.Count == 0 ? rule.AffinityDisplay : "Affinity unchanged";

        if (picked.Count == 0)
        {
            var quietTextOnly = Label(quietLabel, 13, quietKey);
            quietTextOnly.VerticalAlignment = VerticalAlignment.Center;
            if (rule.AffinityCores.Count > 0) quietTextOnly.ToolTip = "Picked threads don't exist on this PC";
            return quietTextOnly;
        }

        var cell = new Grid { VerticalAlignment = VerticalAlignment.Center };
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        cell.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        FrameworkElement? indicator = ThreadBar(count, new HashSet<int>(picked), valueKey);
        if (indicator is not null) cell.Children.Add(indicator);

        var label = Label(FormatRange(picked), 13, valueKey, new Thickness(indicator is not null ? 8 : 0, 0, 0, 0));
        label.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
        Grid.SetColumn(label, 1);
        cell.Children.Add(label);

        cell.ToolTip = offBox > 0
            ? $"Threads {FormatRange(picked)} of {count} · +{offBox} not on this PC"
            : $"Threads {FormatRange(picked)} of {count}";
        AutomationProperties.SetName(cell, $"Threads {FormatRange(picked)} of {count}");
        return cell;
    }

    // One chip per thread across a fixed-width bar. Null when the chips would be
    // too thin to tell apart; the range label then does the job alone.
    private static FrameworkElement? ThreadBar(int count, HashSet<int> picked, string valueKey)
    {
        const int barWidth = 124;
        // Thinner gaps past 16 threads leave more of the fixed width for the chips themselves.
        double gap = count <= 16 ? 2 : 1;
        // Chip width is what's left of the 124px bar after the gaps, capped at 8. For 16 threads:
        // (124 - 2*15)/16 = 5.875. For 64 threads: (124 - 63)/64 ≈ 0.95, which is under 1.5, so no
        // bar is drawn.
        double chip = Math.Min(8, (barWidth - gap * (count - 1)) / count);
        // 1.5px is the narrowest chip kept.
        if (chip < 1.5) return null; // nothing to be picked out at any width: leave the name text doing the job alone

        // StackPanel keeps every chip on one line at the fixed bar width.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        for (int i = 0; i < count; i++)
        {
            var chipBox = new Border
            {
                Width = chip,
                Height = 14,
                CornerRadius = new CornerRadius(Math.Min(2, chip / 2)),
                Margin = new Thickness(i == 0 ? 0 : gap, 0, 0, 0)
            };
            chipBox.SetResourceReference(Border.BackgroundProperty, picked.Contains(i) ? "SuccessBrush" : "ControlBorderBrush");
            bar.Children.Add(chipBox);
        }
        return bar;
    }

    /// "0-7", "0-2,4,8-11", not just "count of chips", because how a set's
    /// scattered is the whole reason this display exists.
    /// Single leftovers stay single rather than becoming nonsense ranges.
    internal static string FormatRange(IReadOnlyList<int> sorted)
    {
        var parts = new List<string>();
        for (int i = 0; i < sorted.Count;)
        {
            int j = i;
            while (j + 1 < sorted.Count && sorted[j + 1] == sorted[j] + 1) j++;
            // Only runs of three or more collapse into a range. Two neighbours stay as "4,5", not
            // "4–5". For example, [0,1,2,4,5,8] gives "0–2,4,5,8".
            if (j - i >= 2) parts.Add($"{sorted[i]}–{sorted[j]}");
            else for (int k = i; k <= j; k++) parts.Add(sorted[k].ToString());
            // Skips past the run just emitted. An empty list gives "".
            i = j + 1;
        }
        return string.Join(",", parts);
    }

    // Five bars of rising height; the first `level` are filled with fillKey, the
    // rest with ControlBorderBrush. `big` is the rule-row size, the small one sits
    // in the running-process list.
    private static FrameworkElement PriorityGlyph(int level, string fillKey, bool big)
    {
        var wrap = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        double barWidth = big ? 4 : 3;
        double baseHeight = big ? 6 : 2;
        double gap = 2;
        // Reserves the full glyph height whatever the level is.
        double bottom = big ? 14 : 10;
        wrap.Height = bottom;
        for (int i = 0; i < 5; i++)
        {
            var bar = new Border
            {
                Width = barWidth,
                Height = baseHeight + gap * i,
                CornerRadius = new CornerRadius(1),
                VerticalAlignment = VerticalAlignment.Bottom,
                Margin = new Thickness(i == 0 ? 0 : (big ? 2 : 1), 0, 0, 0)
            };
            bar.SetResourceReference(Border.BackgroundProperty, i < level ? fillKey : "ControlBorderBrush");
            wrap.Children.Add(bar);
        }
        return wrap;
    }

    private static TextBlock Label(string text, double size, string brushKey,
        Thickness? margin = null)
    {
        var tb = new TextBlock
        {
            Text = text,
            FontSize = size,
            VerticalAlignment = VerticalAlignment.Center,
            TextTrimming = TextTrimming.CharacterEllipsis
        };
        if (margin is Thickness m) tb.Margin = m;
        tb.SetResourceReference(TextBlock.FontFamilyProperty, "MainFont");
        tb.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        return tb;
    }

    private static Geometry Geo(string d)
    {
        var g = Geometry.Parse(d);
        g.Freeze();
        return g;
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        await RefreshProcessesAsync();
    }

    // SnapshotTopProcesses runs off the UI thread and can take long enough that
    // another load gets kicked off while one is still in flight. `_procRefreshing`
    // guards against overlapping runs interleaving their results; the disabled
    // Refresh button shows it rather than a silent, unexplained no-op click.
    private async Task RefreshProcessesAsync()
    {
        // A second call while one is running returns at once and doesn't queue up.
        if (_procRefreshing) return;

        _procRefreshing = true;
        BtnRefresh.IsEnabled = false;
        try
        {
            var list = await Task.Run(() => MainWindow.ProcessRules.SnapshotTopProcesses(30));
            // The finally block still runs after this early return, so the guard flag is always
            // cleared.
            if (!IsLoaded) return; // navigated away (or Unloaded while awaiting)
            _procs = list;
            RenderProcesses();
        }
        finally
        {
            _procRefreshing = false;
            BtnRefresh.IsEnabled = true;
        }
    }

    private void ShowAll_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        _procsExpanded = !_procsExpanded;
        RenderProcesses();
    }

    private void RenderProcesses()
    {
        if (_procs is null) return;
        var list = _procs;

        ProcGrid.Children.Clear();
        ProcGrid.RowDefinitions.Clear();
        ProcGrid.ColumnDefinitions.Clear();

        if (list.Count == 0)
        {
            ProcStatusText.Text = "Couldn't list processes";
            ProcStatusText.Visibility = Visibility.Visible;
            ProcScroll.Visibility = Visibility.Collapsed;
            BtnShowAll.Visibility = Visibility.Collapsed;
            return;
        }
        ProcStatusText.Visibility = Visibility.Collapsed;
        ProcScroll.Visibility = Visibility.Visible;
        BtnShowAll.Visibility = list.Count > 4 ? Visibility.Visible : Visibility.Collapsed;
        ShowAllText.Text = _procsExpanded ? "Show fewer" : $"Show all {list.Count}";
        // Chevron-up while expanded, chevron-down while collapsed.
        ShowAllChevron.Data = Geo(_procsExpanded ? "M 6 15 l 6 -6 6 6" : "M 6 9 l 6 6 6 -6");
        AutomationProperties.SetName(BtnShowAll, _procsExpanded
            ? "Show fewer running processes" : $"Show all {list.Count} running processes");

        // Collapsed, only the first four processes are shown. That matches the threshold above for
        // showing the toggle.
        var shown = _procsExpanded ? list : list.Take(4).ToList();

        // Expanded, the process card takes a share of the column; collapsed, it sizes to its rows.
        LeftColumn.RowDefinitions[1].Height = _procsExpanded
            ? new GridLength(1.2, GridUnitType.Star)
            : GridLength.Auto;
        // ScrollToTop runs only when collapsing. Expanding keeps the current position.
        if (!_procsExpanded) ProcScroll.ScrollToTop(); // a shorter height with the old offset left it showing past the end

        // Two columns; the first half of the list fills the left one.
        int half = (shown.Count + 1) / 2;
        ProcGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        ProcGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(28) });
        ProcGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        for (int i = 0; i < half; i++)
            ProcGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        // Snapshot the ruleset once per render, not once per row.
        IReadOnlyList<ProcessRule> rules = MainWindow.ProcessRules.Rules;
        for (int i = 0; i < shown.Count; i++)
        {
            Border row = MakeProcRow(shown[i], rules);
            // Items past half wrap to the top of the right column. With 5 items, item 3 goes to
            // row 0 in column 2.
            Grid.SetRow(row, i % half);
            Grid.SetColumn(row, i < half ? 0 : 2);
            ProcGrid.Children.Add(row);
        }
    }

    private Border MakeProcRow(ProcessRulesService.ProcInfo p, IReadOnlyList<ProcessRule> rules)
    {
        var row = new Border
        {
            MinHeight = 50,
            BorderThickness = new Thickness(0, 1, 0, 0)
        };
        row.SetResourceReference(Border.BorderBrushProperty, "DividerBrush");

        var content = new Grid();
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        content.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 6, 12, 6) };
        nameStack.Children.Add(Label(p.Name, 14, "TextBrightBrush"));

        var priorityRow = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 3, 0, 0) };
        int priLevel = ProcPriorityLevel(p.Priority, out string priLabel);
        if (priLevel > 0)
        {
            priorityRow.Children.Add(PriorityGlyph(priLevel, "TextDimBrush", false));
            priorityRow.Children.Add(Label(priLabel, 12, "TextDimBrush", new Thickness(6, 0, 0, 0)));
        }
        else
        {
            var none = (FrameworkElement)Label("—", 12, "TextDimBrush");
            none.SetResourceReference(TextBlock.FontFamilyProperty, "MonoFont");
            none.ToolTip = "Priority not readable";
            priorityRow.Children.Add(none);
        }
        nameStack.Children.Add(priorityRow);
        content.Children.Add(nameStack);

        var existing = rules.FirstOrDefault(r => string.Equals(GameProcessPolicy.BareName(r.ExeName), p.Name, StringComparison.OrdinalIgnoreCase));
        var actionStack = new StackPanel { Orientation = Orientation.Horizontal };
        // Half-pencil + "Edit" if a rule already exists for this exact name,
        // Plus + "Rule" if not.
        actionStack.Children.Add(new Icon
        {
            Size = 13,
            Data = Geo(existing != null ? PencilIcon : PlusIcon),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center
        });
        actionStack.Children.Add(new TextBlock { Text = existing != null ? "Edit" : "Rule", VerticalAlignment = VerticalAlignment.Center });

        var actionBtn = new Button
        {
            Style = (Style)FindResource("DsButton"),
            Height = 32,
            Padding = new Thickness(12, 0, 12, 0),
            Content = actionStack,
            VerticalAlignment = VerticalAlignment.Center
        };
        AutomationProperties.SetName(actionBtn, existing != null
            ? $"Edit the {p.Name} rule" : $"Add a rule for {p.Name}");
        string capturedName = p.Name;
        actionBtn.Click += (_, _) =>
        {
            if (!IsLoaded) return;
            // Look this up fresh at click time rather than capturing MakeProcRow's own snapshot:
            // a rule may have been added or removed since the row was drawn.
            ProcessRule? current = MainWindow.ProcessRules.Rules.FirstOrDefault(r =>
                string.Equals(GameProcessPolicy.BareName(r.ExeName), capturedName, StringComparison.OrdinalIgnoreCase));
            if (current != null) OpenEditor(current, existing: true);
            else OpenEditor(new ProcessRule { ExeName = capturedName }, existing: false);
        };
        Grid.SetColumn(actionBtn, 1);
        content.Children.Add(actionBtn);
        row.Child = content;
        return row;
    }

    // 1=Idle ... 5=High/Realtime; 0 (a dash, no glyph) when the priority couldn't be read.
    private static int ProcPriorityLevel(string pri, out string label)
    {
        switch (pri)
        {
            case "Idle":         label = "Idle";         return 1;
            case "BelowNormal":  label = "Below normal"; return 2;
            case "Normal":       label = "Normal";       return 3;
            case "AboveNormal":  label = "Above normal";  return 4;
            case "High":         label = "High";         return 5;
            // A rule can't set Realtime; it only shows up for a process already running at it.
            case "RealTime":     label = "Realtime";     return 5;
            default:             label = "—";            return 0;
        }
    }

    private void NewRule_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        OpenEditor(new ProcessRule(), existing: false);   // empty draft, editing an unsaved row
        RuleExe.Focus();
    }

    // -------- editor flow --------

    private void OpenEditor(ProcessRule rule, bool existing)
    {
        _editorOpen = true;
        _editingOriginalName = existing ? rule.ExeName : null;
        _editingEnabled = existing ? rule.Enabled : true;

        EditorTitle.Text = existing ? "Edit rule" : "New rule";
        BtnDeleteRule.Visibility = existing ? Visibility.Visible : Visibility.Collapsed;

        RuleExe.Text = rule.ExeName;
        RuleExeError.Visibility = Visibility.Collapsed;
        UpdateRuleExeNote();

        // Same clamp as the rule row, so an out-of-range priority selects Idle or High, never no
        // radio at all.
        int levelIdx = Math.Clamp((int)rule.Priority, 0, 4);
        foreach (RadioButton rb in PriorityBar.Children.OfType<RadioButton>())
            rb.IsChecked = rb.Tag is string tag && tag == levelIdx.ToString();

        BuildThreadChips(rule.AffinityCores);
        RuleEfficiency.IsChecked = rule.EfficiencyMode;

        EditorIdle.Visibility = Visibility.Collapsed;
        EditorCard.Visibility = Visibility.Visible;
        RenderRules();
    }

    private void CloseEditor()
    {
        _editorOpen = false;
        _editingOriginalName = null;
        _editingExtraCores = new List<int>();
        EditorCard.Visibility = Visibility.Collapsed;
        EditorIdle.Visibility = Visibility.Visible;
        RenderRules();
    }

    private void CancelRule_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        CloseEditor();
    }

    private void DeleteRule_Click(object sender, RoutedEventArgs e)
    {
        // Needs an original name, because a new draft has nothing saved to remove.
        if (!IsLoaded || _editingOriginalName == null) return;   // defensive: button is only visible in edit mode anyway
        MainWindow.ProcessRules.Remove(_editingOriginalName);
        CloseEditor();
        // Deleting only changes the rules, so the process list is redrawn from its cached snapshot
        // rather than a new one.
        RenderProcesses();   // the process list's "Edit"/"Rule" buttons can flip now
    }

    private void RuleExe_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!IsLoaded) return;   // XAML's Text="..." fires this before the page has loaded

        // Hide the validation error as soon as the user starts typing again, it's
        // stale once there's anything in the box again (SaveRule_Click re-shows it
        // if the name's still empty/duplicate, this only handles the clear side).
        if (!string.IsNullOrWhiteSpace(RuleExe.Text)) RuleExeError.Visibility = Visibility.Collapsed;
        UpdateRuleExeNote();
    }

    private void UpdateRuleExeNote()
    {
        // The drafted name's standing plus whether an anti-cheat service is running
        // decide the note; an empty name gets none.
        string name = NormalizeName(RuleExe.Text);
        GameProcessPolicy.RuleStanding standing = GameProcessPolicy.StandingOf(name);
        string? runningAntiCheat = RunningAntiCheatFor(new[] { name });
        _editorRunningAntiCheat = runningAntiCheat;
        bool enabledAndApplying = RulesApply() && _editingEnabled;
        // An empty name shows no note, but refusedNow below still picks the style. The hidden
        // note's style doesn't matter then.
        string? note = name.Length == 0 ? null : RuleStandingNote(standing, runningAntiCheat, enabledAndApplying);
        RuleExeNote.Text = note ?? "";
        RuleExeNote.Visibility = note == null ? Visibility.Collapsed : Visibility.Visible;
        bool refusedNow = RuleNotAppliedText(standing, runningAntiCheat, enabledAndApplying) != null;
        RuleExeNote.Style = (Style)FindResource(refusedNow ? "DsWarnText" : "DsSmall");
    }

    // -------- thread chips (one per logical CPU, toggle = pin here) --------

    private void BuildThreadChips(IEnumerable<int> cores)
    {
        // Same 64-thread cap as ThreadsCell, so the editor and the row count the same chips.
        int count = Math.Min(Environment.ProcessorCount, 64);
        var picked = new HashSet<int>(cores);
        // Saved threads past this PC's chips are kept aside so saving doesn't drop them.
        _editingExtraCores = picked.Where(c => c < 0 || c >= count).OrderBy(c => c).ToList();

        ThreadGrid.Children.Clear();
        _threadChips.Clear();
        // Six columns up to 12 threads, eight beyond, so every chip stays visible.
        ThreadGrid.Columns = count <= 12 ? 6 : 8;
        var style = (Style)Resources["ThreadChip"];
        for (int i = 0; i < count; i++)
        {
            var chip = new ToggleButton
            {
                Style = style,
                Content = i.ToString(),
                IsChecked = picked.Contains(i),
                Tag = i
            };
            AutomationProperties.SetName(chip, $"Thread {i}");
            chip.Click += (_, _) =>
            {
                if (!IsLoaded) return;
                UpdateThreadCount();
            };
            _threadChips.Add(chip);
            ThreadGrid.Children.Add(chip);
        }

        UpdateThreadCount();
    }

    private void UpdateThreadCount()
    {
        // The extra cores are left out on purpose. The number counts only chips on this PC, and
        // the extras are shown separately below.
        int picked = _threadChips.Count(c => c.IsChecked == true);
        ThreadCountText.Inlines.Clear();
        var n = new Run(picked.ToString());
        n.SetResourceReference(TextElement.FontFamilyProperty, "MonoFont");
        n.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        var sep = new Run(" of ");
        var total = new Run(_threadChips.Count.ToString());
        total.SetResourceReference(TextElement.FontFamilyProperty, "MonoFont");
        total.SetResourceReference(TextElement.ForegroundProperty, "TextBrush");
        ThreadCountText.Inlines.Add(n);
        ThreadCountText.Inlines.Add(sep);
        ThreadCountText.Inlines.Add(total);
        if (_editingExtraCores.Count > 0)
        {
            // These threads aren't on this PC, so they can't be in the number up there either.
            var off = new Run($" · +{_editingExtraCores.Count} not on this PC");
            off.SetResourceReference(TextElement.ForegroundProperty, "WarnTextBrush");
            ThreadCountText.Inlines.Add(off);
        }
    }

    private void ClearThreads_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        foreach (ToggleButton chip in _threadChips) chip.IsChecked = false;
        // Clear also drops the saved threads that aren't on this PC. Chip clicks leave them alone.
        _editingExtraCores.Clear();   // Clear means "pin nothing": the threads that weren't on this PC go too
        UpdateThreadCount();
    }

    // -------- save --------

    private void SaveRule_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;

        string exe = NormalizeName(RuleExe.Text);
        if (string.IsNullOrWhiteSpace(exe))
        {
            ShowNameError("Enter an app name");
            return;
        }
        // Keeping the rule's own name while editing isn't a duplicate. Any other existing match,
        // ignoring case, is a duplicate. This check must run before the Remove/Upsert below, or a
        // rename could overwrite another rule.
        if (!(_editingOriginalName != null
              && string.Equals(exe, GameProcessPolicy.BareName(_editingOriginalName), StringComparison.OrdinalIgnoreCase))
            && MainWindow.ProcessRules.Rules.Any(r => string.Equals(GameProcessPolicy.BareName(r.ExeName), exe, StringComparison.OrdinalIgnoreCase)))
        {
            ShowNameError("A rule for " + exe + ".exe already exists");
            return;
        }

        // If no radio is checked or its Tag isn't a number, the level falls back to Normal.
        int level = 2;   // "Normal"
        foreach (RadioButton rb in PriorityBar.Children.OfType<RadioButton>())
        {
            if (rb.IsChecked != true) continue;
            if (rb.Tag is string tag && int.TryParse(tag, out int i)) level = i;
        }

        // The chips this PC has, plus the saved ones it doesn't: losing those would fix
        // the display, not the pin, and editing a rule must never silently un-pin it.
        var affinity = _threadChips.Where(c => c.IsChecked == true).Select(c => (int)c.Tag).Concat(_editingExtraCores)
            .Distinct().OrderBy(x => x).ToList();
        var rule = new ProcessRule
        {
            ExeName = exe,
            Priority = (RulePriority)level,
            AffinityCores = affinity,
            EfficiencyMode = RuleEfficiency.IsChecked == true,
            // A brand-new rule starts enabled. Editing an existing rule keeps
            // whatever its toggle was already set to, not silently re-enabling it.
            Enabled = _editingOriginalName != null ? _editingEnabled : true,
        };

        // Renamed: the old key goes so the list stays one row per process.
        if (_editingOriginalName != null
            && !string.Equals(_editingOriginalName, exe, StringComparison.OrdinalIgnoreCase))
            MainWindow.ProcessRules.Remove(_editingOriginalName);

        MainWindow.ProcessRules.Upsert(rule);

        // Stay in edit mode after saving, don't collapse back to the idle hint.
        _editingOriginalName = rule.ExeName;
        _editingEnabled = rule.Enabled;
        EditorTitle.Text = "Edit rule";
        BtnDeleteRule.Visibility = Visibility.Visible;
        // Setting Text fires TextChanged, which refreshes the note for the saved name.
        RuleExe.Text = rule.ExeName;   // normalize what's displayed (strips a pasted ".exe" suffix)

        RenderRules();
        RenderProcesses();
    }

    private void ShowNameError(string text)
    {
        RuleExeError.Text = text;
        RuleExeError.Visibility = Visibility.Visible;
        RuleExe.Focus();
    }

    private static string NormalizeName(string? s)
    {
        s = (s ?? "").Trim();
        // Strips one trailing ".exe" in any case, then trims again so "game .exe" gives "game".
        // Null or whitespace gives "".
        if (s.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) s = s[..^4].Trim();
        return s;
    }
}
