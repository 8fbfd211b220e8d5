/*
 * Builds a latency-test screen with one card per server region, grouped under category headers,
 * then runs a ping test over all of them when the button is clicked. BuildServerList creates each
 * card's controls and stores them in _rows by region. TestAll_Click then hands the same server
 * list to PingTester along with a progress callback. That callback finds the matching row and
 * recolors it. _cts marks a run in progress: it blocks a second click and lets unloading the view
 * cancel the run.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

public partial class PingTestView : UserControl
{
    private List<PingResult> _servers = new();
    /// <summary>
    /// Keyed by region, so two servers with the same region share one entry and updates only reach
    /// the card built last.
    /// </summary>
    private readonly Dictionary<string, (TextBlock LatBlock, ProgressBar Bar, TextBlock ResultBlock)> _rows = new();
    private System.Threading.CancellationTokenSource? _cts;

    public PingTestView()
    {
        InitializeComponent();
        // Loaded can fire again when the view is re-shown, so the list is built only the first
        // time.
        Loaded += (_, _) => { if (_rows.Count == 0) BuildServerList(); };
        // Cancel on an already disposed source throws, so any exception here is swallowed.
        Unloaded += (_, _) => { try { _cts?.Cancel(); } catch { } };
    }

    private void BuildServerList()
    {
        _servers = PingTester.GetServerList();
        ServerList.Children.Clear();
        _rows.Clear();

        string? currentCategory = null;
        foreach (var server in _servers)
        {
            // A header is added only when the category changes from the previous server, so
            // categories that are not adjacent in the list get repeated headers.
            if (server.Category != currentCategory)
            {
                currentCategory = server.Category;
                var catBlock = new TextBlock
                {
                    Text = server.Category, FontSize = 11, FontWeight = FontWeights.Bold,
                    Foreground = (Brush)FindResource("TextDimBrush"),
                    Margin = new Thickness(0, currentCategory == "ASIA" ? 0 : 16, 0, 6)
                };
                ServerList.Children.Add(catBlock);
            }

            var card = new Border { Style = (Style)FindResource("Card"), Margin = new Thickness(0, 0, 0, 6), Padding = new Thickness(14, 10, 14, 10) };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(180) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(80) });

            var nameText = new TextBlock { Text = server.Region, FontSize = 12, Foreground = (Brush)FindResource("TextBrush"), VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(nameText, 0);

            // The 300 maximum matches the clamp applied in the progress callback, so any latency
            // of 300 ms or more fills the bar.
            var bar = new ProgressBar
            {
                Minimum = 0, Maximum = 300, Value = 0, Height = 6,
                Background = (Brush)FindResource("NetSoftBrush"),
                Foreground = (Brush)FindResource("NetBrush"),
                BorderThickness = new Thickness(0),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(10, 0, 10, 0)
            };
            Grid.SetColumn(bar, 1);

            var resultText = new TextBlock
            {
                Text = "—", FontSize = 12, FontFamily = (FontFamily)FindResource("MonoFont"),
                Foreground = (Brush)FindResource("TextDimBrush"), HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(resultText, 2);

            grid.Children.Add(nameText);
            grid.Children.Add(bar);
            grid.Children.Add(resultText);
            card.Child = grid;

            ServerList.Children.Add(card);
            _rows[server.Region] = (nameText, bar, resultText);
        }
    }

    private async void TestAll_Click(object sender, RoutedEventArgs e)
    {
        // A non-null _cts means a run is still active, so a repeated click is ignored.
        if (!IsLoaded || _cts is not null) return;

        BtnTest.IsEnabled = false;
        BtnTest.Content = "Testing...";
        BestPanel.Visibility = Visibility.Collapsed;

        foreach (var row in _rows.Values)
        {
            row.Bar.Value = 0; row.ResultBlock.Text = "..."; row.ResultBlock.Foreground = (Brush)FindResource("TextDimBrush");
        }

        var progress = new Action<PingResult>(result =>
        {
            // BeginInvoke queues the update onto the UI thread, so the callback can be invoked
            // from any thread without touching controls directly.
            Dispatcher.BeginInvoke(() =>
            {
                // Results for a region with no card are dropped.
                if (!_rows.ContainsKey(result.Region)) return;
                var row = _rows[result.Region];
                if (result.IsTesting)
                { row.ResultBlock.Text = "testing..."; return; }
                // A negative latency is shown as a timeout with an empty bar.
                if (result.LatencyMs < 0)
                {
                    row.ResultBlock.Text = "Timeout"; row.ResultBlock.Foreground = (Brush)FindResource("RedBrush");
                    row.Bar.Value = 0; return;
                }

                row.ResultBlock.Text = $"{result.LatencyMs} ms";
                row.Bar.Value = Math.Min(result.LatencyMs, 300);
                // Example: 150 ms shows amber with the bar half full, 250 ms shows red, and 450 ms
                // shows red with the bar clamped to full.
                if (result.LatencyMs < 100)
                { var b = (Brush)FindResource("NetBrush"); row.ResultBlock.Foreground = b; row.Bar.Foreground = b; }
                else if (result.LatencyMs < 200)
                { var b = new SolidColorBrush(Color.FromRgb(0xFB, 0xBF, 0x24)); row.ResultBlock.Foreground = b; row.Bar.Foreground = b; }
                else
                { var b = (Brush)FindResource("RedBrush"); row.ResultBlock.Foreground = b; row.Bar.Foreground = b; }
            });
        });

        _cts = new System.Threading.CancellationTokenSource();
        var ct = _cts.Token;

        try
        {
            await PingTester.TestAllAsync(_servers, progress, ct);

            // A run can end by cancellation without throwing, so rows still pending are put back
            // to the idle dash instead of showing a best server.
            if (ct.IsCancellationRequested)
            {
                foreach (var row in _rows.Values)
                    if (row.ResultBlock.Text is "..." or "testing...")
                    { row.ResultBlock.Text = "—"; row.ResultBlock.Foreground = (Brush)FindResource("TextDimBrush"); row.Bar.Value = 0; }
                return;
            }

            //  Show best
            var best = _servers.Where(s => s.LatencyMs > 0).OrderBy(s => s.LatencyMs).FirstOrDefault();
            if (best is not null)
            {
                BestServer.Text = best.Region;
                BestLatency.Text = $"{best.LatencyMs} ms — Connect to this server in PUBG for lowest ping";
                BestPanel.Visibility = Visibility.Visible;
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            // Runs on success, cancellation or error, clearing _cts so the button works again.
            try { _cts?.Dispose(); } catch { }
            _cts = null;
            BtnTest.IsEnabled = true;
            BtnTest.Content = "🌐 Test All Regions";
        }
    }
}
