/*
 * Scans for supported PC games, lists them as cards, and applies or removes an optimization
 * profile for the installed game the user picks. Scan_Click runs the shared scanner off the UI
 * thread, stores its results in _games, and marks each one from the profile manager. BuildGameList
 * then turns _games into clickable cards. Clicking a card calls SelectGame, which sets
 * _selectedGame and fills the detail panel. Apply_Click and Remove_Click pass _selectedGame to the
 * manager in a background task and stream its log events through AppendLog. The click handlers,
 * SelectGame and the log callback check IsLoaded, so work that finishes after the view unloads
 * leaves the controls alone.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

public partial class PcGameView : UserControl
{
    /// <summary>
    /// Results of the last successful scan, null until one completes. The field lives as long as
    /// the control, so the Loaded handler can rebuild the cards without rescanning.
    /// </summary>
    private List<PcGameProfile>? _games;
    /// <summary>
    /// Set only by SelectGame and read by the apply and remove handlers, so those handlers act on
    /// whatever game was last shown in the detail panel.
    /// </summary>
    private PcGameProfile? _selectedGame;

    public PcGameView()
    {
        InitializeComponent();
        // Loaded can fire again when the view is shown again, and rebuilding here re-creates the
        // cards from the stored results.
        Loaded += (_, _) =>
        {
            if (_games != null && _games.Count > 0)
                BuildGameList();
        };
    }

    private async void Scan_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Disabling the button prevents a second scan from starting while this one is still
        // awaited.
        BtnScan.IsEnabled = false;
        BtnScan.Content = "Scanning...";
        ScanStatus.Text = "Scanning Steam, Epic, GOG, Riot...";

        var scanner = MainWindow.PcScanner;
        // The handler is attached only for this scan and detached in finally whether the scan
        // succeeds or throws, so repeated scans never stack duplicate handlers.
        scanner.OnLog += AppendLog;
        try
        {
            // The scan runs on a thread-pool thread so the window stays responsive, and the await
            // resumes on the UI thread. If the scan throws, the assignment never happens and
            // _games keeps its previous value.
            _games = await Task.Run(() => scanner.ScanInstalledGames());
        }
        catch (Exception ex)
        {
            if (!IsLoaded) return;
            BtnScan.IsEnabled = true;
            BtnScan.Content = "Rescan";
            ScanStatus.Text = $"Scan failed: {ex.Message}";
            return;
        }
        finally
        {
            scanner.OnLog -= AppendLog;
        }

        if (!IsLoaded || _games == null) return;

        var mgr = MainWindow.PcGameMgr;
        // Each IsOptimized flag is refreshed from the manager, so profiles applied before this
        // scan still show as optimized.
        foreach (var game in _games)
            game.IsOptimized = mgr.IsOptimized(game.Id);

        // For example, 12 results with 3 installed read "Found 3 of 12 supported games installed".
        // NoGamesText appears only when the installed count is 0.
        var installed = _games.Count(g => g.IsInstalled);
        ScanStatus.Text = $"Found {installed} of {_games.Count} supported games installed";

        BuildGameList();
        BtnScan.IsEnabled = true;
        BtnScan.Content = "Rescan";
        NoGamesText.Visibility = installed > 0 ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>
    /// Clears every card and recreates one per game. It is called after scans, applies and removes
    /// so the status column is redrawn from current data.
    /// </summary>
    private void BuildGameList()
    {
        GameList.Children.Clear();
        if (_games == null) return;

        // Descending on a bool puts installed games (true) first, and each group is then sorted
        // alphabetically by name.
        var sorted = _games.OrderByDescending(g => g.IsInstalled).ThenBy(g => g.Name);

        foreach (var game in sorted)
        {
            // Uninstalled games are dimmed to 45% opacity and, further down, get no click handler.
            var item = new Border
            {
                Style = (Style)FindResource("Card"),
                Margin = new Thickness(0, 0, 0, 6),
                Cursor = Cursors.Hand,
                Opacity = game.IsInstalled ? 1.0 : 0.45,
            };

            var grid = new Grid();
            // The three columns are the auto-sized icon, the name block taking the remaining
            // width, and the auto-sized status text.
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var iconText = new TextBlock
            {
                Text = game.Icon,
                FontSize = 20,
                FontFamily = new System.Windows.Media.FontFamily("Segoe UI Emoji"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 12, 0),
            };
            Grid.SetColumn(iconText, 0);

            var nameStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            nameStack.Children.Add(new TextBlock
            {
                Text = game.Name,
                FontSize = 13,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextBrightBrush"),
            });
            // The meta line joins the launcher, the anti-cheat type when it is not None, and "Not
            // installed" with bullet separators.
            var metaParts = new List<string> { game.Launcher.ToString() };
            if (game.AntiCheat != AntiCheatType.None) metaParts.Add(game.AntiCheat.ToString());
            if (!game.IsInstalled) metaParts.Add("Not installed");
            nameStack.Children.Add(new TextBlock
            {
                Text = string.Join(" • ", metaParts),
                FontSize = 10,
                Foreground = game.IsInstalled
                    ? (System.Windows.Media.Brush)FindResource("TextDimBrush")
                    : (System.Windows.Media.Brush)FindResource("TextDimBrush"),
                Margin = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(nameStack, 1);

            // Optimized takes priority over installed, and uninstalled games show a dash.
            var statusText = game.IsOptimized ? "✅ Optimized" :
                             game.IsInstalled ? "Optimize ▶" : "—";
            var statusColor = game.IsOptimized
                ? (System.Windows.Media.Brush)FindResource("AccentBrush")
                : (System.Windows.Media.Brush)FindResource("TextDimBrush");
            var statusBlock = new TextBlock
            {
                Text = statusText,
                FontSize = 11,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = statusColor,
            };
            Grid.SetColumn(statusBlock, 2);

            grid.Children.Add(iconText);
            grid.Children.Add(nameStack);
            grid.Children.Add(statusBlock);
            item.Child = grid;

            // Only installed cards are clickable, so SelectGame never receives an uninstalled game
            // from this list.
            if (game.IsInstalled)
            {
                var captured = game;
                item.MouseLeftButtonUp += (_, _) => SelectGame(captured);
            }

            GameList.Children.Add(item);
        }
    }

    private void SelectGame(PcGameProfile game)
    {
        if (!IsLoaded) return;
        _selectedGame = game;

        DetailName.Text = $"{game.Icon} {game.Name}";
        DetailLauncher.Text = game.Launcher.ToString();
        DetailProcess.Text = string.Join(", ", game.ProcessNames);
        DetailAntiCheat.Text = game.AntiCheat == Models.AntiCheatType.None ? "None" : game.AntiCheat.ToString();
        // Empty port arrays show "N/A" instead of a blank field.
        DetailTcp.Text = game.TcpPorts.Length > 0 ? string.Join(", ", game.TcpPorts) : "N/A";
        DetailUdp.Text = game.UdpPorts.Length > 0 ? string.Join(", ", game.UdpPorts) : "N/A";
        DetailPath.Text = !string.IsNullOrEmpty(game.InstallPath) ? $"Path: {game.InstallPath}" : "";

        // One anti-cheat type gets a message saying that kernel-level tweaks are skipped, any
        // other non-None type gets a general message, and None hides the warning.
        if (game.AntiCheat == Models.AntiCheatType.Vanguard)
        {
            AntiCheatWarning.Visibility = Visibility.Visible;
            AntiCheatWarningText.Text = "⚠ Vanguard anti-cheat detected. Kernel-level tweaks (VBS/HVCI, bcdedit) are skipped. Only safe optimizations (QoS, priority, GPU preference, power plan) are applied.";
        }
        else if (game.AntiCheat != Models.AntiCheatType.None)
        {
            AntiCheatWarning.Visibility = Visibility.Visible;
            AntiCheatWarningText.Text = $"⚠ {game.AntiCheat} anti-cheat detected. All optimizations are safe and compatible — only Windows-level settings are modified.";
        }
        else
        {
            AntiCheatWarning.Visibility = Visibility.Collapsed;
        }

        BuildSettingsRecs(game);

        // The running state is read once at selection, and the badge is not refreshed afterwards.
        var running = PcGameProfileManager.IsGameRunning(game);
        RunningBadge.Visibility = running ? Visibility.Visible : Visibility.Collapsed;

        // Button states mirror IsOptimized: when the game is optimized, apply is disabled and
        // remove is shown.
        if (game.IsOptimized)
        {
            BtnApply.Content = "✅ Optimized";
            BtnApply.IsEnabled = false;
            BtnRemove.Visibility = Visibility.Visible;
        }
        else
        {
            BtnApply.Content = "⚡ Optimize Game";
            BtnApply.IsEnabled = true;
            BtnRemove.Visibility = Visibility.Collapsed;
        }

        DetailPanel.Visibility = Visibility.Visible;
    }

    private void BuildSettingsRecs(PcGameProfile game)
    {
        SettingsRecPanel.Children.Clear();

        // Without system info, the tier falls back to MID and the GPU vendor to an empty string,
        // which the meta line shows as "GPU".
        var tier = MainWindow.SysInfo?.Tier ?? HardwareTier.MID;
        var gpu = MainWindow.SysInfo?.GpuVendor ?? "";
        var genre = PcGameSettingsRecommender.GenreFor(game.Id);
        SettingsRecMeta.Text = $"{PcGameSettingsRecommender.GenreLabel(genre)} · {tier} tier · {(string.IsNullOrEmpty(gpu) ? "GPU" : gpu)}";

        var recs = PcGameSettingsRecommender.Recommend(game, tier, gpu);
        var labelBrush = (System.Windows.Media.Brush)FindResource("TextDimBrush");
        var valueBrush = (System.Windows.Media.Brush)FindResource("TextBrush");

        // Each recommendation becomes a two-column row, with a fixed 150-unit label column and a
        // wrapping, semibold value column.
        foreach (var (setting, value) in recs)
        {
            var row = new Grid { Margin = new Thickness(0, 1, 0, 1) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(150) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            var sLabel = new TextBlock
            {
                Text = setting, FontSize = 11, Foreground = labelBrush,
                VerticalAlignment = VerticalAlignment.Top,
            };
            Grid.SetColumn(sLabel, 0);

            var sValue = new TextBlock
            {
                Text = value, FontSize = 11, Foreground = valueBrush,
                TextWrapping = TextWrapping.Wrap, FontWeight = FontWeights.SemiBold,
            };
            Grid.SetColumn(sValue, 1);

            row.Children.Add(sLabel);
            row.Children.Add(sValue);
            SettingsRecPanel.Children.Add(row);
        }
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _selectedGame == null) return;
        // A null licence manager or licence counts as not Pro. The check runs before any control
        // changes, so the button stays enabled after the message.
        if (MainWindow.LicMgr?.License?.IsPro != true)
        {
            MessageBox.Show("PC Game Optimization is a Pro feature. Activate your license first.",
                "Pro Required", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        BtnApply.IsEnabled = false;
        BtnApply.Content = "Applying...";
        ShowLog();

        var mgr = MainWindow.PcGameMgr;
        mgr.OnLog += AppendLog;
        try
        {
            // Copying the selection to a local keeps the background call and the completion
            // message on the same game, even if another card is clicked while the task runs.
            var game = _selectedGame;
            await Task.Run(() => mgr.ApplyProfile(game));
            if (!IsLoaded) return;
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Done! {game.Name} is now optimized.");
            BtnApply.Content = "✅ Optimized";
            BtnRemove.Visibility = Visibility.Visible;
            BuildGameList();
        }
        catch (Exception ex)
        {
            if (!IsLoaded) return;
            // On failure the button returns to its original state so the user can retry.
            BtnApply.IsEnabled = true;
            BtnApply.Content = "⚡ Optimize Game";
            AppendLog($"  Error: {ex.Message}");
        }
        finally
        {
            mgr.OnLog -= AppendLog;
        }
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _selectedGame == null) return;
        var confirm = MessageBox.Show(
            $"Remove optimization for \"{_selectedGame.Name}\"?\n\nIFEO priority, QoS policies, and GPU preferences will be removed.",
            "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Question);
        // Any answer other than Yes cancels without touching the log or the buttons.
        if (confirm != MessageBoxResult.Yes) return;

        ShowLog();
        var mgr = MainWindow.PcGameMgr;
        mgr.OnLog += AppendLog;
        try
        {
            var game = _selectedGame;
            // An exception from RemoveProfile is caught below and written to the log; finally
            // detaches the logger.
            await Task.Run(() => mgr.RemoveProfile(game));
            if (!IsLoaded) return;
            AppendLog($"[{DateTime.Now:HH:mm:ss}] Optimization removed for {game.Name}.");
            BtnApply.Content = "⚡ Optimize Game";
            BtnApply.IsEnabled = true;
            BtnRemove.Visibility = Visibility.Collapsed;
            // The list is rebuilt so the card's status column reflects the removal.
            BuildGameList();
        }
        catch (Exception ex)
        {
            if (!IsLoaded) return;
            AppendLog($"  Error: {ex.Message}");
        }
        finally
        {
            mgr.OnLog -= AppendLog;
        }
    }

    /// <summary>
    /// Replaces any earlier log text with a single start line, so each apply or remove shows only
    /// its own output.
    /// </summary>
    private void ShowLog()
    {
        LogHeader.Visibility = Visibility.Visible;
        LogBorder.Visibility = Visibility.Visible;
        LogText.Text = $"[{DateTime.Now:HH:mm:ss}] Starting...\n";
    }

    /// <summary>
    /// Posts to the UI dispatcher because manager and scanner log events can arrive on the
    /// thread-pool thread running the work. BeginInvoke does not block that thread, and the
    /// IsLoaded check drops messages that arrive after the view unloads.
    /// </summary>
    private void AppendLog(string msg)
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded) return;
            LogText.Text += msg + "\n";
            LogScroller.ScrollToEnd();
        });
    }
}
