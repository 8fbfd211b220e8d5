using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using TelneVia.Models;
using TelneVia.Services;
using static TelneVia.Services.SetupAnswers;

namespace TelneVia.Views
{
    /// <summary>
    /// Asks four questions before Boost runs. Each answer leaves out the Boost steps
    /// that would harm something the user said they need, and the window shows the
    /// resulting plan before it is saved.
    /// </summary>
    public partial class SetupWindow : Window
    {
        /// <summary>The saved answers when the window opens.</summary>
        private readonly Answers _start;
        private readonly bool _isLaptop;
        /// <summary>
        /// What Boost did on earlier runs. Null until it has been read, or when it could
        /// not be read.
        /// </summary>
        private EarlierRun? _earlier;
        private bool _earlierRead;

        public SetupWindow() : this(null) { }

        /// <param name="mode">The mode already chosen on the Boost page, or null to default to Balanced.</param>
        public SetupWindow(BoostMode? mode)
        {
            InitializeComponent();

            // The saved answers are read again on every open, so a file repaired or replaced since
            // the last read is what the questions start from.
            SetupAnswers.Current.ReReadForWindow();
            _start = SetupAnswers.Current.Snapshot;
            _isLaptop = MainWindow.SysInfo?.IsLaptop ?? false;

            // Shows the current answers in the questions themselves.
            SetForm(_start);

            RenderReadNotice();
            (mode == BoostMode.Aggressive ? PlanAggressive
                : mode == BoostMode.Extreme ? PlanExtreme
                : PlanBalanced).IsChecked = true;

            // The app count and the plan are drawn once the window has loaded.
            Loaded += OnLoaded;
        }

        /// <summary>
        /// Draws the app count and the plan, then reads the earlier runs off the UI thread
        /// and draws the plan again with them.
        /// </summary>
        private async void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire after the window has been closed; nothing is drawn into a window
            // that is no longer loaded.
            if (!IsLoaded) return;
            RenderAppsCount();
            RenderPlan();

            // Read off the UI thread. Nothing is known about earlier runs if it can't be read.
            try
            {
                var earlier = await System.Threading.Tasks.Task.Run(
                    () => SetupAnswers.ReadEarlierRun(MainWindow.RegOpt));
                _earlier = earlier;
            }
            catch { _earlier = null; }
            // Set even when the read failed, so the plan stops waiting on it and shows no
            // earlier-run note rather than a pending one.
            _earlierRead = true;
            // The read can finish after the window closed, so the plan is only redrawn while it is
            // still loaded.
            if (IsLoaded) RenderPlan();
        }

        /// <summary>Shows saved answers in the questions themselves.</summary>
        private void SetForm(Answers a)
        {
            (a.UsesVirtualization ? VirtYes : VirtNo).IsChecked = true;
            (a.KeepPointerPrecision ? PointerYes : PointerNo).IsChecked = true;
            (a.KeepAnimations ? AnimYes : AnimNo).IsChecked = true;
            (a.StreamsWithDiscord ? DiscordYes : DiscordNo).IsChecked = true;
        }

        /// <summary>
        /// What to tell the user when their saved answers could not be read. Null when they
        /// could, which is the normal case. Kept apart from RenderReadNotice so it can be
        /// tested without a window.
        /// </summary>
        internal static string? ReadNoticeFor(LoadState state)
        {
            var problem = SetupAnswers.ReadProblem(state);
            if (problem is null) return null;
            string outcome = state switch
            {
                LoadState.Corrupt => "If you save, the damaged file is kept beside the new one as setup_answers.json.bad.",
                LoadState.NewerSchema => "What you choose here applies until you close the app; that file is left as it is.",
                _ => "Saving reads the file again first.",
            };
            return $"Your saved Boost preferences couldn't be read. {problem} The questions below don't show them. {outcome}";
        }

        private void RenderReadNotice()
        {
            var note = ReadNoticeFor(SetupAnswers.Current.State);
            ReadNotice.Visibility = note is null ? Visibility.Collapsed : Visibility.Visible;
            ReadNoticeText.Text = note ?? "";
        }

        private Answers Current() => new()
        {
            UsesVirtualization = VirtYes.IsChecked == true,
            KeepPointerPrecision = PointerYes.IsChecked == true,
            KeepAnimations = AnimYes.IsChecked == true,
            StreamsWithDiscord = DiscordYes.IsChecked == true,
        };

        private BoostMode PlanMode =>
            PlanAggressive.IsChecked == true ? BoostMode.Aggressive
            : PlanExtreme.IsChecked == true ? BoostMode.Extreme
            : BoostMode.Balanced;

        private void Answer_Checked(object sender, RoutedEventArgs e)
        {
            // Checking the default radio buttons in the constructor raises Checked before the
            // window loads; those early events are ignored so the plan is drawn once, from
            // OnLoaded.
            if (!IsLoaded) return;
            StatusText.Text = "";
            RenderPlan();
        }

        private void PlanMode_Checked(object sender, RoutedEventArgs e)
        {
            // Choosing the starting mode in the constructor raises this before load, so it is
            // ignored until then.
            if (!IsLoaded) return;
            RenderPlan();
        }

        // --- plan -------------------------------------------------------------

        /// <summary>
        /// The modules `mode` runs for this machine and these answers.
        /// </summary>
        internal static List<int> RunsFor(HardwareTier tier, bool isPro, bool isLaptop, BoostMode mode, Answers? answers) =>
            mode == BoostMode.Extreme
                ? ExtremeOptimizer.RunModules(tier, isPro, isLaptop, answers)
                : OneClickOptimizer.ConfirmedRunModules(
                    tier, isPro, aggressive: mode == BoostMode.Aggressive, isLaptop, answers);

        /// <summary>
        /// What Boost will do and what it will leave out, in lines a person can read.
        /// A non-Pro licence is shown what Extreme would run with Pro.
        /// </summary>
        internal static (string count, List<string> left, List<string> earlier) DescribePlan(
            HardwareTier tier, bool isPro, bool isLaptop, BoostMode mode, Answers answers,
            EarlierRun? earlier = null, bool earlierRead = false)
        {
            // The total is every module the most capable tier could run, so "X of Y" uses the same
            // Y on every machine and mode.
            const HardwareTier allTools = HardwareTier.ULTRA;
            int total = OneClickOptimizer.SelectModules(allTools, isPro: true, aggressive: true, false).Count;
            // Extreme on a non-Pro licence is previewed as if Pro were held, so the user sees what
            // they would get instead of an empty plan.
            bool proNotHeld = mode == BoostMode.Extreme && !isPro;

            // The plan without answers is what the skipped lines are measured against: a step is
            // only listed as left out if it would have run without the answers.
            var runsNow = RunsFor(tier, isPro || proNotHeld, isLaptop, mode, answers: null);
            var runsWith = RunsFor(tier, isPro || proNotHeld, isLaptop, mode, answers);

            string count = proNotHeld
                ? $"Extreme is Pro: on this licence it previews only. With Pro, {runsWith.Count} of {total} would run."
                : $"{runsWith.Count} of {total} modules will run in {mode} on this PC.";

            // Example line: "Disable Hyper-V — because you use virtual machines."
            var left = SetupAnswers.SkipsFor(answers, runsNow).Select(s => $"{s.What} — because {s.Because}.").ToList();

            // Nothing when nothing carried over, or when the plan is shown before the
            // earlier run has been read.
            string? carried = earlierRead ? SetupAnswers.EarlierRunNote(answers, earlier) : null;
            // At most one earlier-run line; an empty list means none is shown.
            return (count, left, carried is null ? new List<string>() : new List<string> { carried });
        }

        private void RenderPlan()
        {
            var si = MainWindow.SysInfo;
            bool isPro = MainWindow.LicMgr?.License?.IsPro == true;
            var (count, left, earlier) = DescribePlan(
                si?.Tier ?? HardwareTier.MID, isPro, _isLaptop, PlanMode, Current(), _earlier, _earlierRead);

            PlanCount.Text = count;
            // Everything is rebuilt on each call, so repeated redraws never stack lines.
            PlanLines.Children.Clear();

            if (left.Count == 0)
            {
                PlanLines.Children.Add(PlanLine("Nothing is left out. Boost runs exactly as it does today.", null));
            }
            else
            {
                PlanLines.Children.Add(Micro("BOOST WON'T DO THESE, BECAUSE OF YOUR ANSWERS"));
                foreach (var line in left)
                    PlanLines.Children.Add(PlanLine(line, "TextDimBrush"));
            }

            if (earlier.Count > 0)
            {
                PlanLines.Children.Add(Micro("FROM EARLIER RUNS"));
                foreach (var line in earlier)
                    PlanLines.Children.Add(PlanLine(line, "WarnTextBrush"));
            }
        }

        private TextBlock Micro(string text) => new()
        {
            Text = text,
            Style = (Style)FindResource("DsMicro"),
            Margin = new Thickness(0, 8, 0, 6),
        };

        private FrameworkElement PlanLine(string text, string? dotKey)
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 6) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            if (dotKey is not null)
            {
                var dot = new Ellipse
                {
                    Width = 6, Height = 6,
                    Margin = new Thickness(2, 7, 10, 0),
                    VerticalAlignment = VerticalAlignment.Top,
                };
                // A resource reference keeps the dot colour following theme changes.
                dot.SetResourceReference(Shape.FillProperty, dotKey);
                row.Children.Add(dot);
            }

            var body = new TextBlock { Text = text, Style = (Style)FindResource("PlanLine") };
            // The style also sets the column; this keeps the text in the second column even if the
            // style changes.
            Grid.SetColumn(body, 1);
            row.Children.Add(body);

            return row;
        }

        // --- the one exclusion list -------------------------------------------

        private void ChooseApps_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            var pro = MainWindow.LicMgr?.License?.IsPro == true;
            var dlg = new ProcessSelectWindow(pro) { Owner = this };
            dlg.ShowDialog();
            // Once true it stays true, even if a later pass through the list is cancelled.
            if (dlg.Saved) ExclusionsSaved = true;
            RenderAppsCount();
        }

        /// <summary>
        /// True once the exclusion list has been saved from this window.
        /// </summary>
        internal bool ExclusionsSaved { get; private set; }

        private void RenderAppsCount()
        {
            int count;
            try { count = ProcessSelectWindow.LoadExclusions().Count; }
            catch { count = -1; }

            // Example: 1 gives "1 app or service is left alone now", 3 gives "3 apps and services
            // are".
            AppsEffect.Text = count > 0
                ? $"Boost closes background apps first. {count} {(count == 1 ? "app or service is" : "apps and services are")} left alone now. It is the same list as Exclude apps on the Boost page."
                : "Boost closes background apps first. Untick anything you need kept open. It is the same list as Exclude apps on the Boost page.";
        }

        // --- save / cancel ----------------------------------------------------

        /// <summary>
        /// What to tell the user after saving, above all when the answers were NOT kept.
        /// Null when nothing needs saying.
        /// </summary>
        internal static string? SaveOutcomeMessage(SaveOutcome outcome) => outcome switch
        {
            SaveOutcome.Saved => null,
            SaveOutcome.ReloadedFromFile => null, // handled separately: it is a re-check, not an outcome
            SaveOutcome.SavedOldFileKeptAside =>
                "Saved. The Boost preferences file that couldn't be read was kept beside the new one as setup_answers.json.bad.",
            SaveOutcome.KeptNewerFile =>
                "Your answers apply until you close BRUTAL Optimizer, but they were not saved. Your saved Boost preferences come from a newer version of BRUTAL Optimizer, so that file was left exactly as it is rather than overwritten. After a restart Boost uses no answers while that file can't be read.",
            _ =>
                "Your answers apply until you close BRUTAL Optimizer, but they could not be saved. After a restart Boost goes back to the answers you saved before, or to none if you had not saved any.",
        };

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            // Saving mid-Boost would change which modules the current run executes.
            if (MainWindow.RegOpt?.RunInProgress == true)
            {
                StatusText.Text = "A Boost is running. Save once it finishes.";
                return;
            }
            // Save may refuse to write and instead reload the file; the outcome says which
            // happened.
            var outcome = SetupAnswers.Current.Save(Current());

            // OK pressed while the file could not be read: these answers would overwrite
            // saved choices that simply were not on screen. Re-read into the questions and
            // stop, so the press saves what the user actually sees.
            if (outcome == SaveOutcome.ReloadedFromFile)
            {
                // The reloaded answers replace what was on screen, so the next press saves the
                // answers now shown.
                SetForm(SetupAnswers.Current.Snapshot);
                RenderReadNotice();
                RenderPlan();
                // The window stays open here; only a second press saves.
                StatusText.Text = "Your saved answers could be read now and are shown above. Check them, then press Save again.";
                return;
            }

            var message = SaveOutcomeMessage(outcome);
            if (message is not null)
            {
                MessageBox.Show(this, message, "Boost preferences",
                    MessageBoxButton.OK, MessageBoxImage.Information);
            }
            // Close even when the write failed; the message above says what was kept.
            CloseWith(true);
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            if (!IsLoaded) return;
            CloseWith(false);
        }

        private void CloseWith(bool result)
        {
            try
            {
                // Setting DialogResult also closes the window, and throws when the window was not
                // shown with ShowDialog.
                DialogResult = result;
            }
            catch (InvalidOperationException)
            {
                // Shown with Show() rather than ShowDialog(): there is no dialog result
                // to set, so just close.
                Close();
            }
        }
    }
}
