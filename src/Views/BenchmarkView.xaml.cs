using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>How the receipt's read-back checks came out. Of is the checks that claimed a value.</summary>
internal readonly record struct ReadBackTally(int Match, int Drift, int Unreadable, int NotClaimed, int Of);

/// <summary>
/// The optimization receipt: what was changed and what this PC reports for it now, plus a
/// before / after snapshot whose saved comparison the receipt is built from.
/// </summary>
public partial class BenchmarkView : UserControl
{
    private readonly BenchmarkService _bench = new();
    private SystemSnapshot? _before;
    private Receipt? _receipt;
    private bool _busy;

    public BenchmarkView()
    {
        InitializeComponent();
        // The service logs from the capture thread; the last line is the progress shown.
        _bench.OnLog += line => Dispatcher.BeginInvoke(new Action(() => SnapshotStatus.Text = line.Trim()));
        Loaded += OnLoaded;
    }

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_busy) return;
        SetBusy(true);
        try
        {
            BenchmarkResult? latest = await Task.Run(() => _bench.LoadLatestResult());
            SummaryText.Text = latest?.Summary ?? "No comparison saved yet.";
            // Each visit reads the changes back again, so the receipt says what the PC reports now.
            RenderReceipt(await BuildReceiptAsync(latest));
        }
        finally { SetBusy(false); }
    }

    private static async Task<Receipt?> BuildReceiptAsync(BenchmarkResult? latest)
    {
        try
        {
            return await Task.Run(() => new OptimizationReceipt().Build(latest, false, false));
        }
        catch
        {
            // A receipt that can't be built leaves the stored one on show rather than none.
            return OptimizationReceipt.Latest;
        }
    }

    private void RenderReceipt(Receipt? r)
    {
        _receipt = r;
        SaveStatus.Text = "";
        if (r == null)
        {
            ReceiptTime.Text = "";
            ReceiptHeadline.Text = "No receipt could be read back.";
            ReceiptOutcome.Text = ReceiptTally.Text = ReceiptBody.Text = "";
            return;
        }
        ReceiptTime.Text = "Read back " + ShortStamp(r.GeneratedAt);
        ReceiptHeadline.Text = r.Headline;
        ReceiptOutcome.Text = r.OutcomeLine;
        var tally = CountReadBacks(r.Checks);
        int noSpot = NoSpotCheckModules(r).Count;
        var parts = new List<string>
        {
            tally.Of == 0 ? "Nothing to read back" : $"{tally.Match} of {tally.Of} read-backs match",
        };
        if (tally.Drift > 0) parts.Add($"{tally.Drift} changed");
        if (tally.Unreadable > 0) parts.Add($"{tally.Unreadable} couldn't be read");
        if (noSpot > 0) parts.Add($"{noSpot} modules with no spot-check");
        ReceiptTally.Text = string.Join(" · ", parts);
        ReceiptBody.Text = r.ToBodyText();
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        BeforeButton.IsEnabled = !busy;
        AfterButton.IsEnabled = !busy && _before != null;
        SaveButton.IsEnabled = !busy && _receipt != null;
    }

    private async void Before_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy) return;
        SetBusy(true);
        try
        {
            _before = await Task.Run(() => _bench.CaptureSnapshot("Before"));
            SnapshotStatus.Text = $"Before snapshot taken at {_before.Timestamp}. Boost, then take the after snapshot.";
        }
        finally { SetBusy(false); }
    }

    private async void After_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy || _before is not SystemSnapshot before) return;
        SetBusy(true);
        try
        {
            SystemSnapshot after = await Task.Run(() => _bench.CaptureSnapshot("After"));
            BenchmarkResult result = _bench.Compare(before, after);
            await Task.Run(() => _bench.SaveResult(result));
            SummaryText.Text = result.Summary;
            SnapshotStatus.Text = $"Compared with the snapshot from {before.Timestamp} and saved.";
            RenderReceipt(await BuildReceiptAsync(result));
        }
        finally { SetBusy(false); }
    }

    /// <summary>
    /// Saves the receipt as text under the receipts folder, where History lists saved receipts
    /// by the time in their name.
    /// </summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _receipt is not Receipt r) return;
        try
        {
            string path = OptimizationReceipt.Save(r);
            SaveStatus.Text = "Saved as " + Path.GetFileName(path);
        }
        catch (Exception ex)
        {
            SaveStatus.Text = "Couldn't save: " + SecurityHelper.SanitizeError(ex);
        }
    }

    /// <summary>
    /// Tallies the read-back checks by verdict. A verdict this page does not know counts as
    /// unreadable, as its glyph does; Of leaves out the checks that claimed nothing.
    /// </summary>
    internal static ReadBackTally CountReadBacks(IEnumerable<ReceiptCheck> checks)
    {
        int match = 0, drift = 0, unreadable = 0, notClaimed = 0;
        foreach (var c in checks)
        {
            switch (c.Verdict)
            {
                case CheckVerdict.Holding: match++; break;
                case CheckVerdict.NotHolding: drift++; break;
                case CheckVerdict.NotClaimed: notClaimed++; break;
                default: unreadable++; break;
            }
        }
        return new ReadBackTally(match, drift, unreadable, notClaimed, match + drift + unreadable);
    }

    /// <summary>Applied modules that no read-back check covers, in the receipt's order.</summary>
    internal static List<int> NoSpotCheckModules(Receipt r) =>
        r.AppliedModules.Where(m => !r.SpotCheckedModules.Contains(m)).ToList();

    /// <summary>
    /// The receipt's local stamp as "today 14:05" or "Mar 3, 14:05"; a stamp that doesn't read
    /// is shown as it stands.
    /// </summary>
    internal static string ShortStamp(string generatedAt)
    {
        if (LocalStamp.Read(generatedAt) is not DateTime at) return generatedAt;
        return at.Date == DateTime.Today
            ? "today " + at.ToString("HH:mm", CultureInfo.InvariantCulture)
            : at.ToString("MMM d, HH:mm", CultureInfo.InvariantCulture);
    }

    /// <summary>A modal list of lines with a Close button, over the owner's window.</summary>
    internal static void ShowDetailsDialog(DependencyObject owner, string title, List<string> lines)
    {
        var list = new StackPanel { Margin = new Thickness(20) };
        foreach (var line in lines)
        {
            var text = new TextBlock { Text = line, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 6) };
            text.SetResourceReference(FrameworkElement.StyleProperty, "DsText");
            list.Children.Add(text);
        }
        // IsCancel closes a dialog on click and on Esc.
        var close = new Button
        {
            Content = "Close",
            IsCancel = true,
            IsDefault = true,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20, 0, 20, 20),
        };
        close.SetResourceReference(FrameworkElement.StyleProperty, "DsButton");
        var root = new DockPanel();
        DockPanel.SetDock(close, Dock.Bottom);
        root.Children.Add(close);
        root.Children.Add(new ScrollViewer { Content = list, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        var window = new Window
        {
            Title = title,
            Content = root,
            Width = 560,
            MaxHeight = 640,
            SizeToContent = SizeToContent.Height,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
        };
        window.SetResourceReference(Control.BackgroundProperty, "BgBrush");
        Window? ownerWindow = Window.GetWindow(owner);
        if (ownerWindow != null) window.Owner = ownerWindow;
        else window.WindowStartupLocation = WindowStartupLocation.CenterScreen;
        window.ShowDialog();
    }
}
