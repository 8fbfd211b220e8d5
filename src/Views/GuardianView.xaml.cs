using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// The Guardian page: whether Guardian runs, what it last saw, and its log. Guardian runs for
/// everyone; without Pro it only detects games, and tuning while you play is Pro.
/// </summary>
public partial class GuardianView : UserControl, INavigationTarget
{
    // The page shows the log's last lines; older ones stay in the file.
    private const int LogLines = 300;

    private bool _guardianHooked;
    private int _refreshQueued;
    private int _logRead;
    private bool _showLogPending;

    public GuardianView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
    }

    /// <summary>INavigationTarget. A "log" argument brings the log into view.</summary>
    public void OnNavigatedTo(object? arg)
    {
        if (arg is not "log") return;
        // The log is shown once it has been read; before load, OnLoaded reads it.
        _showLogPending = true;
        if (IsLoaded) RefreshLog();
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // The flag keeps the handler from being added twice; OnUnloaded removes it so the static
        // Guardian does not keep this page alive.
        if (!_guardianHooked)
        {
            MainWindow.Guardian.OnLog += OnGuardianLog;
            _guardianHooked = true;
        }
        Refresh();
    }

    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        if (!_guardianHooked) return;
        MainWindow.Guardian.OnLog -= OnGuardianLog;
        _guardianHooked = false;
    }

    // Guardian logs often, so only the first log after a repaint queues the next one.
    private void OnGuardianLog(string _)
    {
        if (Interlocked.CompareExchange(ref _refreshQueued, 1, 0) != 0) return;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            // Cleared before painting, so a log that arrives during the repaint queues another.
            Interlocked.Exchange(ref _refreshQueued, 0);
            if (IsLoaded) Refresh();
        }));
    }

    private void Refresh()
    {
        var g = MainWindow.Guardian;
        bool running = g.IsRunning;
        bool pro = MainWindow.LicMgr?.License?.IsPro ?? false;
        DateTime? last = g.LastCycleTime;

        // Same states and words as Home's Guardian pill.
        int state = !running ? 0 : pro ? 2 : 1;
        string brush = state == 0 ? "TextMutedBrush" : state == 2 ? "SuccessBrush" : "TextDimBrush";
        StateText.Text = state == 0 ? "Off" : state == 1 ? "Monitoring" : "Active";
        StateText.SetResourceReference(TextBlock.ForegroundProperty, brush);
        StateDot.SetResourceReference(Shape.FillProperty, brush);
        string sweep = last is null ? "No sweep yet" : $"Last sweep {last.Value:HH:mm}";
        SummaryText.Text = !running ? "Guardian is off · no game detection"
            : pro ? sweep
            : sweep + " · detection only, tuning is Pro";

        string emu = g.LastActiveEmulator;
        string game = g.LastDetectedGame;
        if (running && g.IsGamingNow)
        {
            // The game itself, not the emulator it runs in, as on Game Mode.
            string title = GameModeView.HasValue(game) ? game.Replace(" (PC)", "")
                : GameModeView.HasValue(emu) ? emu : "Game detected";
            string where = GameModeView.HasValue(emu)
                ? (GameModeView.HasValue(game) ? "running in " + emu : "emulator")
                : "native PC game";
            GameText.Text = $"Playing {title} · {where} · " + (pro ? "tuning on" : "detection only");
        }
        else
            GameText.Text = running ? "No game running" : "Nothing is being watched";

        AutoCleanText.Text = g.AutoCleanEnabled
            ? "Safe junk is cleaned daily"
            : "Daily junk clean is off · turn it on in Maintain";

        BtnStartStop.Content = running ? "Stop Guardian" : "Start Guardian";
        BtnRunNow.IsEnabled = running;
        RefreshLog();
    }

    private void RefreshLog()
    {
        // The log is a file; it is read off the UI thread, and only the newest read is shown.
        int read = Interlocked.Increment(ref _logRead);
        _ = Task.Run(() =>
        {
            string text;
            try
            {
                var lines = MainWindow.Guardian.ReadLog().TrimEnd().Split('\n');
                text = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - LogLines)).Select(l => l.TrimEnd('\r')));
            }
            catch { text = ""; }
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!IsLoaded || read != Volatile.Read(ref _logRead)) return;
                LogText.Text = text.Length > 0 ? text : "Nothing logged yet.";
                LogScroller.ScrollToEnd();
                if (!_showLogPending) return;
                _showLogPending = false;
                // After layout, so the page's scroller knows where the filled log sits.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    if (IsLoaded) LogBorder.BringIntoView();
                }), DispatcherPriority.Loaded);
            }));
        });
    }

    private async void StartStop_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var g = MainWindow.Guardian;
        bool stop = g.IsRunning;
        BtnStartStop.IsEnabled = false;
        try
        {
            if (stop) await g.StopAsync();
            else g.Start();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Couldn't {(stop ? "stop" : "start")} Guardian: " + SecurityHelper.SanitizeError(ex),
                "Guardian", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            BtnStartStop.IsEnabled = true;
        }
        if (IsLoaded) Refresh();
    }

    private void RunNow_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var g = MainWindow.Guardian;
        if (g.IsRunning) g.RunNow();
        Refresh();
    }
}
