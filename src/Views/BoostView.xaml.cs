using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// Boost: the mode (Balanced, Aggressive, Extreme) and the one-click run. Every run is shown
/// as its preview first and starts only on Yes. Extreme is Pro: a Free licence sees its preview.
/// </summary>
public partial class BoostView : UserControl, INavigationTarget
{
    private bool _running;
    // Set while the radios are moved from code, so that does not count as the user's choice.
    private bool _syncingMode;

    public BoostView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        ExtremeProTag.Text = MainWindow.LicMgr?.License?.IsPro == true ? "" : " PRO";
        if (!_running) SyncMode(BoostPreference.Current.Mode);
    }

    /// <summary>
    /// Home's Tune now hands over the mode it shows, which starts a run in that mode. Without a
    /// mode (Home during a run, History) the page only opens.
    /// </summary>
    public void OnNavigatedTo(object? arg)
    {
        if (_running) return;
        if (arg is BoostMode mode)
        {
            SyncMode(mode);
            StartRun(mode);
        }
        else
        {
            SyncMode(BoostPreference.Current.Mode);
        }
    }

    private BoostMode SelectedMode =>
        ModeAggressive.IsChecked == true ? BoostMode.Aggressive
        : ModeExtreme.IsChecked == true ? BoostMode.Extreme
        : BoostMode.Balanced;

    private void SyncMode(BoostMode mode)
    {
        _syncingMode = true;
        (mode == BoostMode.Aggressive ? ModeAggressive
            : mode == BoostMode.Extreme ? ModeExtreme
            : ModeBalanced).IsChecked = true;
        _syncingMode = false;
    }

    private void Mode_Checked(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _syncingMode) return;
        // The preference owns persistence and tells Home; this page only sets it.
        BoostPreference.Current.Set(SelectedMode);
    }

    private void Run_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        StartRun(SelectedMode);
    }

    private void ExcludeApps_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        bool pro = MainWindow.LicMgr?.License?.IsPro == true;
        try { new ProcessSelectWindow(pro) { Owner = Window.GetWindow(this) }.ShowDialog(); }
        catch { /* non-fatal */ }
    }

    private void ChooseModules_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        MainWindow.Instance?.NavigateTo("NavOptimize");
    }

    /// <summary>
    /// Shows the run's preview, and on Yes runs it: Balanced and Aggressive through
    /// OneClickOptimizer, Extreme through ExtremeOptimizer, which refuses a Free licence.
    /// </summary>
    private async void StartRun(BoostMode mode)
    {
        if (_running) return;
        // A run started elsewhere (Choose modules, History) would refuse this one after its preview.
        if (MainWindow.RegOpt.RunInProgress)
        {
            ShowResult("Already optimizing", "Another optimization is already running.", new List<string>());
            return;
        }
        _running = true;
        RunButton.IsEnabled = false;
        try
        {
            SystemInfo? sys = MainWindow.SysInfo;
            HardwareTier tier = sys?.Tier ?? HardwareTier.MID;
            bool isLaptop = sys?.IsLaptop ?? false;
            bool isPro = MainWindow.LicMgr?.License?.IsPro == true;
            var answers = SetupAnswers.Current.Snapshot;
            // What earlier runs did is read off the UI thread; nothing is known of them when it
            // can't be read.
            SetupAnswers.EarlierRun? earlier;
            try { earlier = await Task.Run(() => SetupAnswers.ReadEarlierRun(MainWindow.RegOpt)); }
            catch { earlier = null; }

            if (mode == BoostMode.Extreme)
            {
                var extreme = new ExtremeOptimizer();
                var preview = extreme.Scan(earlier);
                string message = ExtremeOptimizer.BuildPreviewMessage(preview, forApply: true);
                // Free is shown what Extreme would do, and nothing runs.
                if (!preview.IsPro)
                {
                    MessageBox.Show(message, "Extreme Mode", MessageBoxButton.OK, MessageBoxImage.Information);
                    return;
                }
                if (MessageBox.Show(message, "Extreme Mode", MessageBoxButton.YesNo,
                        MessageBoxImage.Warning) != MessageBoxResult.Yes)
                    return;
                extreme.OnProgress += ShowProgress;
                ShowProgress("Starting…", 0);
                var r = await extreme.ApplyAsync(ProcessSelectWindow.LoadExclusions(), preview);
                ShowResult(r.Success ? "Extreme Mode complete" : "Extreme Mode stopped", r.FailureReason, r.Chips);
            }
            else
            {
                bool aggressive = mode == BoostMode.Aggressive;
                string message = OneClickOptimizer.BuildPreviewMessage(tier, isPro, isLaptop, aggressive, answers, earlier);
                if (MessageBox.Show(message, aggressive ? "Aggressive optimization" : "Boost",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                    return;
                var one = new OneClickOptimizer();
                one.OnProgress += ShowProgress;
                ShowProgress("Starting…", 0);
                // Module 11 runs only when the preview named it, which is the same computation.
                bool mitigationsNamed = OneClickOptimizer.IncludesMitigationModule(tier, isPro, aggressive, isLaptop, answers);
                var r = await one.RunAsync(ProcessSelectWindow.LoadExclusions(), aggressive, mitigationsNamed, answers);
                ShowResult(r.Refused ? "Already optimizing" : r.Success ? "Boost complete" : "Boost stopped",
                    r.Refused ? "" : r.FailureReason, r.Chips);
            }
        }
        catch (Exception ex)
        {
            ShowResult("Boost stopped", SecurityHelper.SanitizeError(ex), new List<string>());
        }
        finally
        {
            _running = false;
            RunButton.IsEnabled = true;
            ProgressPanel.Visibility = Visibility.Collapsed;
        }
    }

    private void ShowProgress(string step, int pct)
    {
        if (!Dispatcher.CheckAccess())
        {
            Dispatcher.BeginInvoke(new Action(() => ShowProgress(step, pct)));
            return;
        }
        ProgressPanel.Visibility = Visibility.Visible;
        RunProgress.Value = pct;
        ProgressText.Text = step;
    }

    private void ShowResult(string title, string reason, List<string> chips)
    {
        ResultCard.Visibility = Visibility.Visible;
        ResultTitle.Text = title;
        ResultReason.Text = reason;
        // A stopped Extreme run already carries its reason as a chip.
        ResultReason.Visibility = string.IsNullOrWhiteSpace(reason) || chips.Contains(reason)
            ? Visibility.Collapsed : Visibility.Visible;
        ResultChips.ItemsSource = chips;
    }
}
