/*
 * Runs a privacy page with three separate sections: privacy toggles read and written through
 * MainWindow.PrivacySvc, a DNS mode switch that coordinates the hosts-block and DoH services, and
 * an audit of apps allowed camera, microphone or location. Each section reads state off the UI
 * thread with Task.Run. It then repaints from the stored or re-read state rather than from the
 * click, so a refused write shows what really happened. OnLoaded re-reads everything each time the
 * page is shown, and several handlers re-check IsLoaded after awaiting. Busy flags keep
 * overlapping runs within a section apart, and toggle and DNS clicks that arrive while busy are
 * put back to the stored state. Caution settings are counted apart and are never touched by Apply
 * recommended.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

public partial class PrivacyCenterView : UserControl, IFixedCanvasPage
{
    // Communications: things Windows sends home. Privacy: who may look over your shoulder.
    // Caution rows are telemetry-shaped but have a real downside, so they live on their own.
    private static readonly (string Id, string Label, string Sub)[] TelemetryMap =
    {
        ("telemetry", "Limit diagnostic data", null),
        ("activity", "Stop activity history", null),
        ("feedback", "Stop feedback requests", null),
        ("typing", "Stop typing & inking collection", null),
        ("wer", "Don't auto-send error reports", "Still recorded on this PC"),
        ("ceip", "Leave Customer Experience Program", null),
        ("edgetelemetry", "Stop Edge usage metrics", null),
        ("search", "Keep Start search local", null),
    };

    /// <summary>
    /// Map order is the on-screen row order within each panel, and a null Sub means the row has no
    /// second line. GroupOf checks this map before TelemetryMap, so an Id listed here counts toward
    /// Tracking &amp; ads whatever its Category says.
    /// </summary>
    private static readonly (string Id, string Label, string Sub)[] TrackingMap =
    {
        ("advertising", "Turn off advertising ID", null),
        ("tailored", "Stop tailored experiences", null),
        ("apptrack", "Stop app launch tracking", null),
        ("suggestions", "Hide suggestions, tips & ads", null),
        ("consumerfeatures", "Block promoted app installs", null),
        ("lockscreenads", "Hide lock screen ads", null),
    };

    /// <summary>
    /// Rows here are placed only when the service marks the setting Caution. A setting listed here
    /// but returned with Caution false falls through to the leftover loop in BuildRows and lands by
    /// its Category instead.
    /// </summary>
    private static readonly (string Id, string Label, string Sub)[] CautionMap =
    {
        ("location", "Deny location access", "Maps and weather use it"),
        ("recall", "Block Windows Recall", "Copilot+ PCs only"),
    };

    public double MinCanvasHeight => 700;

    /// <summary>
    /// Replaced wholesale by OnLoaded. The PrivacySetting objects in it are the same ones held in
    /// each toggle's Tag, so updating Applied on one changes what PaintCounts counts.
    /// </summary>
    private List<PrivacySetting> _settings = new();
    /// <summary>
    /// Both dictionaries are keyed by setting Id and rebuilt by BuildRows. RunBulk repaints toggles
    /// through _toggles, and Toggle_Click finds its warning line through _rowErrors.
    /// </summary>
    private readonly Dictionary<string, CheckBox> _toggles = new();
    private readonly Dictionary<string, TextBlock> _rowErrors = new();
    /// <summary>
    /// True while RunBulk writes. Toggle_Click snaps individual clicks back to the stored state,
    /// and PaintCounts keeps Apply recommended disabled.
    /// </summary>
    private bool _bulkBusy;

    // ── DNS ──
    private enum DnsMode { Off, Block, Encrypted, Both }
    /// <summary>
    /// Set for the whole of ApplyDnsModeAsync. PaintDns reads it to keep every DNS control
    /// disabled, and the click handlers use it to refuse new changes.
    /// </summary>
    private bool _dnsBusy;
    /// <summary>
    /// Also used as a marker: PaintDns hides DnsStatus only while it still shows this line, so a
    /// failure message painted afterwards stays visible.
    /// </summary>
    private const string DnsChangingLine = "Changing DNS…";
    /// <summary>
    /// Remembered provider index into DohService.Resolvers, starting at 0. It is what the provider
    /// radios show outside Encrypted mode and the fallback in SelectedResolver when no radio is
    /// checked.
    /// </summary>
    private int _resolverIdx;

    public PrivacyCenterView()
    {
        InitializeComponent();
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Runs on every Loaded, not only the first, so the checkbox, DNS section, permission summary
    /// and settings list are all refreshed. An earlier permission scan is repeated here, reopening
    /// the app list if it was open when the page was left.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        // State is re-read every time the page opens.
        if (!IsLoaded) return;
        ChkHardenDuringBoost.IsChecked = PrivacyService.HardenDuringBoost;
        // Not awaited: the DNS read proceeds in the background while the settings are built below,
        // and it paints the DNS section itself when done.
        RenderDnsAsync();
        PaintPermissions();
        if (_permsScanned) RunPermAuditAsync(PermsReview.Visibility == Visibility.Visible);

        List<PrivacySetting> loaded;
        // BuildSettings runs off the UI thread. Any exception yields an empty list, which
        // PaintCounts shows as the unknown state rather than "0 of 0".
        try { loaded = await Task.Run(() => MainWindow.PrivacySvc.BuildSettings()); }
        catch { loaded = new List<PrivacySetting>(); }
        // The page may have been unloaded during the read; then the result is dropped and no
        // controls are touched.
        if (!IsLoaded) return;
        _settings = loaded;
        BuildRows();
        PaintCounts();
    }

    /// <summary>
    /// Looks the key up through the element tree and application resources; FindResource throws
    /// when the key is missing.
    /// </summary>
    private Style S(string key) => (Style)FindResource(key);

    private void HardenDuringBoost_Toggled(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Anything but a true check, including an indeterminate null, stores false.
        PrivacyService.HardenDuringBoost = ChkHardenDuringBoost.IsChecked == true;
    }

    // ── Build ──

    private void BuildRows()
    {
        // Clearing the panels and both dictionaries first keeps a rebuild on a later load from
        // duplicating rows or leaving entries that point at discarded checkboxes.
        TelemetryRows.Children.Clear();
        TrackingRows.Children.Clear();
        CautionRows.Children.Clear();
        _toggles.Clear();
        _rowErrors.Clear();

        // ToDictionary throws on a repeated Id, so the service's settings must have unique Ids.
        var byId = _settings.ToDictionary(s => s.Id, s => s);
        // Ids placed through a map; the loop after the three Place calls uses it to find settings
        // that no map row matched.
        var placed = new HashSet<string>();

        // Adds rows in map order. It skips map entries the service did not return or whose Caution
        // flag disagrees with the panel, so a caution setting never lands among the recommended
        // rows.
        void Place(StackPanel panel, (string Id, string Label, string Sub)[] rows, bool caution)
        {
            foreach (var (id, label, sub) in rows)
            {
                if (!byId.TryGetValue(id, out var setting) || setting.Caution != caution) continue;
                panel.Children.Add(BuildRow(setting, label, sub));
                placed.Add(setting.Id);
            }
        }

        Place(TelemetryRows, TelemetryMap, false);
        Place(TrackingRows, TrackingMap, false);
        Place(CautionRows, CautionMap, true);

        // A setting not in any map still gets a row, so nothing silently disappears.
        foreach (var setting in _settings.Where(s => !placed.Contains(s.Id)))
            (setting.Caution ? CautionRows :
             setting.Category == "Tracking & ads" ? TrackingRows : TelemetryRows)
                .Children.Add(BuildRow(setting, setting.Name, null));
    }

    /// <summary>
    /// Builds one row: the toggle docked right, and the label, optional secondary line and a
    /// collapsed warning line on the left. The setting's description becomes the row tooltip, and
    /// Tag carries the setting so the click handler needs no lookup.
    /// </summary>
    private Border BuildRow(PrivacySetting s, string label, string? secondary)
    {
        var border = new Border { Style = S("DsRow"), ToolTip = s.Description };
        var grid = new DockPanel();

        var toggle = new CheckBox
        {
            Style = S("DsToggle"),
            IsChecked = s.Applied,
            Tag = s,
            Margin = new Thickness(12, 0, 0, 0),
        };
        // No bare checkbox ever speaks alone.
        AutomationProperties.SetName(toggle, label + (s.Caution ? ", caution" : ""));
        // Click rather than Checked or Unchecked, so setting IsChecked from code in RunBulk or
        // Toggle_Click does not re-enter the handler.
        toggle.Click += Toggle_Click;
        DockPanel.SetDock(toggle, Dock.Right);
        grid.Children.Add(toggle);
        // A repeated Id replaces the earlier entry, leaving only the last row reachable from
        // RunBulk's repaint.
        _toggles[s.Id] = toggle;

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Style = S("DsBody"), Text = label });
        if (secondary != null)
            text.Children.Add(new TextBlock { Style = S("DsSmall"), Text = secondary });

        // Per-row failure reason: policy-locked keys need an explanation,
        // not an empty toggle.
        var rowErr = new TextBlock { Style = S("DsWarnText"), Visibility = Visibility.Collapsed };
        text.Children.Add(rowErr);
        _rowErrors[s.Id] = rowErr;

        grid.Children.Add(text);
        border.Child = grid;
        return border;
    }

    // ── Counts & group chips ──

    private void PaintCounts()
    {
        // Caution settings stay out of the ring, headline and Apply button; they only feed the
        // caution chip and CautionCount.
        var nonCaution = _settings.Where(s => !s.Caution).ToList();
        var caution = _settings.Where(s => s.Caution).ToList();
        // GroupOf splits the non-caution settings into exactly two groups. So telemetryOff plus
        // trackingOff always equals off below.
        var telemetry = nonCaution.Where(s => GroupOf(s) == 0).ToList();
        var tracking = nonCaution.Where(s => GroupOf(s) == 1).ToList();

        int applied = nonCaution.Count(s => s.Applied);
        int total = nonCaution.Count;
        int telOn = telemetry.Count(s => s.Applied);
        int trackOn = tracking.Count(s => s.Applied);
        int cautionOn = caution.Count(s => s.Applied);

        if (total == 0)
        {
            // No setting read = unknown. Never show "All of 0 on".
            Ring.IsUnknown = true;
            RingValue.Text = "—";
            RingUnit.Text = "";
            Headline.Text = "Couldn't read these settings";
            GroupChips.Children.Clear();
            // With nothing read there is nothing to apply, so the button is disabled whatever
            // _bulkBusy says.
            BtnHardenAll.IsEnabled = false;
            BtnHardenAllText.Text = "Apply recommended";
            return;
        }

        Ring.IsUnknown = false;
        // A fraction in 0..1. For example, 10 applied of 14 gives about 0.714, shown as "10" with
        // the unit "of 14 on". total is non-zero past the early return above.
        Ring.Value = (double)applied / total;
        RingValue.Text = applied.ToString(CultureInfo.InvariantCulture);
        RingUnit.Text = $"of {total} on";

        int telemetryOff = telemetry.Count - telOn;
        int trackingOff = tracking.Count - trackOn;
        int off = total - applied;

        // The headline names a group only when every off setting is in it. With telemetry 3 off
        // and tracking 0 off it reads "3 telemetry & search settings are off". With 2 and 1 it
        // reads "3 recommended settings are off". Exactly 1 off uses the singular "is".
        Headline.Text = off == 0 ? $"All {total} recommended settings are on" :
                        telemetryOff > 0 && trackingOff == 0 ? $"{telemetryOff} telemetry & search setting{(telemetryOff == 1 ? " is" : "s are")} off" :
                        trackingOff > 0 && telemetryOff == 0 ? $"{trackingOff} tracking & ads setting{(trackingOff == 1 ? " is" : "s are")} off" :
                        $"{off} recommended setting{(off == 1 ? " is" : "s are")} off";

        GroupChips.Children.Clear();
        GroupChips.Children.Add(GroupChip("Telemetry & search", telOn, telemetry.Count));
        GroupChips.Children.Add(GroupChip("Tracking & ads", trackOn, tracking.Count));
        // The caution chip appears only when caution settings exist, and it keeps the plain chip
        // style and dim text whatever count is on.
        if (caution.Count > 0)
        {
            var cautionChip = new StackPanel { Orientation = Orientation.Horizontal };
            cautionChip.Children.Add(new Icon
            {
                Size = 12,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Data = System.Windows.Media.Geometry.Parse("M 12 3 l 10 18 H 2 z M 12 10 v 5 M 12 18 h 0.01"),
            });
            cautionChip.Children.Add(new TextBlock
            {
                Text = $"Caution {cautionOn}/{caution.Count} · manual",
                VerticalAlignment = VerticalAlignment.Center,
            });
            var chip = new ContentControl
            {
                Style = S("DsChip"),
                Content = cautionChip,
                Margin = new Thickness(0, 0, 8, 6),
                ToolTip = "Only you switch these — never Apply recommended, never a one-click run",
            };
            chip.SetResourceReference(Control.ForegroundProperty, "TextDimBrush");
            GroupChips.Children.Add(chip);
        }

        SetGroupCount(TelemetryCount, telOn, telemetry.Count, false);
        SetGroupCount(TrackingCount, trackOn, tracking.Count, false);
        SetGroupCount(CautionCount, cautionOn, caution.Count, true);

        // Apply recommended is re-enabled here rather than in RunBulk, which only clears
        // _bulkBusy. Once everything recommended is on, the button stays disabled with a done
        // caption.
        BtnHardenAll.IsEnabled = off > 0 && !_bulkBusy;
        BtnHardenAllText.Text = off > 0 ? $"Apply {off} recommended" : "All recommended on";
    }

    /// <summary>
    /// Map membership wins over Category, and TrackingMap is checked first. Settings in neither map
    /// fall back to Category, which matches where BuildRows put their leftover rows.
    /// </summary>
    private static int GroupOf(PrivacySetting s)
    {
        if (TrackingMap.Any(r => r.Id == s.Id)) return 1;
        if (TelemetryMap.Any(r => r.Id == s.Id)) return 0;
        return s.Category == "Tracking & ads" ? 1 : 0;
    }

    /// <summary>
    /// A group with every setting on gets a dot and the plain chip; otherwise it gets a warning
    /// icon and the warn chip. An empty group, 0/0, counts as all on.
    /// </summary>
    private ContentControl GroupChip(string label, int on, int total)
    {
        bool allOn = on == total;
        var stack = new StackPanel { Orientation = Orientation.Horizontal };
        if (allOn)
        {
            var dot = new System.Windows.Shapes.Ellipse { Style = S("DsDot") };
            stack.Children.Add(dot);
        }
        else
        {
            stack.Children.Add(new Icon
            {
                Size = 12,
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Data = System.Windows.Media.Geometry.Parse("M 12 3 l 10 18 H 2 z M 12 10 v 5 M 12 18 h 0.01"),
            });
        }
        var tb = new TextBlock { Text = $"{label} {on}/{total}", VerticalAlignment = VerticalAlignment.Center };
        if (allOn) tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrightBrush");
        stack.Children.Add(tb);
        return new ContentControl
        {
            Style = S(allOn ? "DsChip" : "DsChipWarn"),
            Content = stack,
            Margin = new Thickness(0, 0, 8, 6),
        };
    }

    /// <summary>
    /// Caution counts are always dim; the others turn to the success brush only when every setting
    /// in the group is on. A resource reference lets a brush swap recolour the text.
    /// </summary>
    private static void SetGroupCount(TextBlock tb, int on, int total, bool caution)
    {
        tb.Text = $"{on} of {total} on";
        tb.SetResourceReference(TextBlock.ForegroundProperty,
            caution ? "TextDimBrush" : on == total ? "SuccessBrush" : "WarnTextBrush");
    }

    // ── Per-setting toggle ──

    private async void Toggle_Click(object sender, RoutedEventArgs e)
    {
        // Tag was set in BuildRow; a checkbox without a setting is ignored.
        if (!IsLoaded || sender is not CheckBox cb || cb.Tag is not PrivacySetting setting) return;
        // During a bulk run the click has already flipped the box, so it is put back to the stored
        // state instead of writing.
        if (_bulkBusy) { cb.IsChecked = setting.Applied; return; }

        bool desired = cb.IsChecked == true;
        // Disabling the box keeps a second click from starting another write for the same setting
        // while this one runs.
        cb.IsEnabled = false;
        _rowErrors.TryGetValue(setting.Id, out var err);
        if (err != null) err.Visibility = Visibility.Collapsed;

        bool ok; bool actual;
        try
        {
            (ok, actual) = await Task.Run(() =>
            {
                bool writeOk = MainWindow.PrivacySvc.SetApplied(setting, desired);
                // After a refused write the real state is read back, since part of the change may
                // have gone through; after a good write, desired is taken as the state. For
                // example, asking for true on a policy-locked key gives ok false and actual is
                // whatever ReadApplied reports.
                return (writeOk, writeOk ? desired : MainWindow.PrivacySvc.ReadApplied(setting));
            });
        }
        catch { ok = false; actual = setting.Applied; }

        // Updated before the IsLoaded check, so the shared setting object stays accurate even when
        // the page has gone.
        setting.Applied = actual;
        if (!IsLoaded) return;
        cb.IsEnabled = true;
        cb.IsChecked = actual;
        if (!ok && err != null)
        {
            // The wording follows the direction asked for, not the state that resulted.
            err.Text = desired ? "Couldn't fully apply" : "Couldn't fully restore";
            err.ToolTip = "Group Policy or a locked key refused part of this change";
            err.Visibility = Visibility.Visible;
        }

        // Recounts every group and the headline, since one row changed.
        PaintCounts();
    }

    // ── Bulk ──

    private async void HardenAll_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _bulkBusy) return;
        // Never flips a caution setting.
        var todo = _settings.Where(x => !x.Caution && !x.Applied).ToList();
        // Nothing off means nothing to write, and the earlier result message is left as it is.
        if (todo.Count == 0) return;
        int failed = await RunBulk(todo, apply: true);
        if (!IsLoaded) return;
        // A null message hides any earlier result line; otherwise the failure count picks "it" or
        // "them".
        ShowBulkResult(failed == 0 ? null :
            $"Couldn't apply {failed} — policy may block {(failed == 1 ? "it" : "them")}");
    }

    private async void RevertAll_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _bulkBusy) return;
        // Anything but Yes cancels with no change.
        if (MessageBox.Show("Restore all these privacy settings to their Windows defaults? Caution settings are included.",
                "Restore defaults", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // Unlike Apply recommended, this includes caution settings: every setting currently on is
        // set back.
        var todo = _settings.Where(x => x.Applied).ToList();
        // With nothing on, the stale message is cleared and no write runs.
        if (todo.Count == 0) { ShowBulkResult(null); return; }
        int failed = await RunBulk(todo, apply: false);
        if (!IsLoaded) return;
        ShowBulkResult(failed == 0 ? null :
            $"Couldn't restore {failed} — policy may block {(failed == 1 ? "it" : "them")}");
    }

    private async Task<int> RunBulk(List<PrivacySetting> todo, bool apply)
    {
        _bulkBusy = true;
        // Both buttons are disabled for the run. Revert is re-enabled in finally, and Apply by
        // PaintCounts depending on what is still off.
        BtnHardenAll.IsEnabled = false;
        BtnRevertAll.IsEnabled = false;

        int failed = 0;
        try
        {
            failed = await Task.Run(() =>
            {
                int f = 0;
                // Writes run one after another in list order, and a refusal does not stop the
                // rest.
                foreach (var s in todo)
                    if (!MainWindow.PrivacySvc.SetApplied(s, apply))
                    {
                        f++;
                        // A failed item's state is read back. SetApplied itself updates the
                        // Applied value of successful items, which the toggles are repainted from.
                        s.Applied = MainWindow.PrivacySvc.ReadApplied(s);
                    }
                return f;
            });
        }
        catch { /* the repaint below shows whatever state the settings hold */ }
        finally
        {
            _bulkBusy = false;
            BtnRevertAll.IsEnabled = true;
        }

        // One repaint pass at the end, not per item.
        foreach (var s in _settings)
            if (_toggles.TryGetValue(s.Id, out var cb)) cb.IsChecked = s.Applied;
        // Every per-row warning from earlier single toggles is hidden; the bulk result line now
        // covers the run.
        foreach (var err in _rowErrors.Values) err.Visibility = Visibility.Collapsed;
        PaintCounts();
        return failed;
    }

    /// <summary>
    /// A null text hides the result line; any string shows it.
    /// </summary>
    private void ShowBulkResult(string? text)
    {
        BulkResult.Text = text ?? "";
        BulkResult.Visibility = text == null ? Visibility.Collapsed : Visibility.Visible;
    }

    // ── DNS ──
    // One segment always states the truth. Both active at once (a hosts-block change
    // plus an encrypted resolver) shows as Both; clicking any segment collapses it to one
    // state, so DNS changes never stack.
    //
    // Mode is inferred from two independent reads. A crash between a resolver apply and
    // the hosts revert leaves both true and the next pick reverts everything first, so
    // the condition heals instead of persisting.

    private DnsMode CurrentMode()
    {
        // Both reads happen synchronously on the calling thread. Hosts only gives Block, DoH only
        // gives Encrypted, both give Both, and neither gives Off.
        bool hosts = MainWindow.HostsSvc.IsApplied();
        bool doh = MainWindow.DohSvc.IsApplied();
        if (hosts && doh) return DnsMode.Both;
        if (hosts) return DnsMode.Block;
        return doh ? DnsMode.Encrypted : DnsMode.Off;
    }

    /// <summary>
    /// Considers only adapters that are up, not loopback, and have an IPv4 gateway other than
    /// 0.0.0.0. Their IPv4 DNS addresses are merged into one set. ReadOk is false when no adapter
    /// qualifies or the read throws, and PaintDns treats that as unconfirmed.
    /// </summary>
    private static (string? Alias, HashSet<string> Servers, bool ReadOk) ReadAdapterDns()
    {
        try
        {
            var adapters = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up
                         && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Select(n => (Nic: n, Props: n.GetIPProperties()))
                .Where(x => x.Props.GatewayAddresses.Any(g =>
                    g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any)))
                .ToList();
            // The adapter is named only when exactly one adapter has an IPv4 gateway.
            string? alias = adapters.Count == 1 ? adapters[0].Nic.Name : null;
            // For example, a wireless and a wired adapter that both have gateways give a null
            // alias and the union of both adapters' IPv4 servers.
            var servers = adapters
                .SelectMany(x => x.Props.DnsAddresses)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork)
                .Select(a => a.ToString())
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            return (alias, servers, adapters.Count > 0);
        }
        catch { return (null, new HashSet<string>(), false); }
    }

    /// <summary>
    /// Reads the adapters' DNS servers off the UI thread and repaints when done.
    /// </summary>
    private async Task RenderDnsAsync()
    {
        // The mode is read on the caller's thread before the await; only the adapter query moves
        // off it.
        var mode = CurrentMode();
        var (alias, servers, readOk) = await Task.Run(ReadAdapterDns);
        // Nothing is painted if the page was unloaded during the read.
        if (!IsLoaded) return;
        PaintDns(mode, alias, servers, readOk);
    }

    /// <summary>Paints the DNS section from state already read.</summary>
    private void PaintDns(DnsMode mode, string? alias, HashSet<string> servers, bool readOk)
    {
        // Empty when no adapter or more than one adapter qualified.
        DnsAdapter.Text = alias ?? "";
        SegOff.IsChecked = mode == DnsMode.Off;
        SegBlock.IsChecked = mode == DnsMode.Block;
        SegEncrypted.IsChecked = mode == DnsMode.Encrypted;
        // Both is no segment's state. Leaving Off checked while DNS is in fact changed
        // would assert the opposite. Choosing Off from here still reverts both.
        if (mode == DnsMode.Both)
        {
            SegOff.IsChecked = false;
            SegBlock.IsChecked = false;
            SegEncrypted.IsChecked = false;
        }

        // Support decides both the Encrypted segment and the provider bar; while busy, every
        // segment is disabled regardless.
        bool dohOk = MainWindow.DohSvc.IsSupported();
        SegEncrypted.IsEnabled = dohOk && !_dnsBusy;
        SegEncrypted.ToolTip = dohOk
            ? "DNS-over-HTTPS through Cloudflare, Google or Quad9"
            : "Needs Windows 11 or 10 22H2";
        SegOff.IsEnabled = SegBlock.IsEnabled = !_dnsBusy;

        BlockChips.Visibility = mode == DnsMode.Block ? Visibility.Visible : Visibility.Collapsed;
        AdultRow.Visibility = mode == DnsMode.Block ? Visibility.Visible : Visibility.Collapsed;
        // The provider bar shows in Off and Encrypted only; in Block and Both, picking a provider
        // has nothing to act on.
        ResolverBar.Visibility = dohOk && mode is DnsMode.Off or DnsMode.Encrypted
            ? Visibility.Visible : Visibility.Collapsed;
        ResolverBar.ToolTip = mode == DnsMode.Encrypted
            ? "The encrypted DNS provider in use. Switching keeps your earlier DNS on record for Off."
            : "The provider Encrypted will use. Picking one changes nothing until Encrypted is on.";

        // Outside Encrypted, the provider radios show the remembered pick.
        if (mode != DnsMode.Encrypted) CheckResolver(_resolverIdx);
        // Reflects the stored category selection, not what the hosts block last wrote.
        ChkPorn.IsChecked = MainWindow.HostsSvc.GetSelectedCategories().HasFlag(HostsCategory.Porn);
        ChkPorn.IsEnabled = !_dnsBusy;
        if (!_dnsBusy && DnsStatus.Text == DnsChangingLine) DnsStatus.Visibility = Visibility.Collapsed;

        // Stays true unless the check for the current mode finds that the adapter's servers don't
        // fit it.
        bool expected = true;
        DnsSubLine.ToolTip = null;
        DnsSubLine.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
        switch (mode)
        {
            case DnsMode.Off:
                DnsSubLine.Text = "BRUTAL leaves your DNS as it is";
                break;
            case DnsMode.Block:
                DnsSubLine.Text = "AdGuard DNS · Off restores your earlier servers";
                DnsSubLine.ToolTip = "AdGuard's filtering DNS. Off writes back the servers recorded before this change.";
                // Block counts as confirmed when any adapter server passes IsFilterDnsServer; an
                // unreadable adapter counts as unconfirmed.
                expected = readOk && servers.Any(HostsBlockService.IsFilterDnsServer);
                break;
            case DnsMode.Encrypted:
                DnsSubLine.Text = "DNS-over-HTTPS · plain DNS only as fallback";
                DnsSubLine.ToolTip = "Windows falls back to unencrypted lookups if the resolver's HTTPS endpoint fails. " +
                                     "Off puts back the DNS recorded before this change (automatic DNS if your network assigns addresses).";
                // Finds the first resolver whose primary or secondary address is among the
                // adapter's servers. If none matches, idx is -1: all three provider radios are
                // unchecked, _resolverIdx keeps its old value, and the unconfirmed note shows.
                int idx = Array.FindIndex(DohService.Resolvers,
                    r => servers.Contains(r.Primary) || servers.Contains(r.Secondary));
                expected = readOk && idx >= 0;
                if (idx >= 0) _resolverIdx = idx;
                CheckResolver(idx);
                break;
            case DnsMode.Both:
                DnsSubLine.Text = "Two DNS changes are active — Off undoes both";
                DnsSubLine.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
                // Not a mismatch to confirm: Off is the repair.
                expected = true;
                break;
        }

        // Shown when the adapter's servers don't match the active mode.
        DnsUnconfirmed.Visibility = expected ? Visibility.Collapsed : Visibility.Visible;

        // ApplyDnsModeAsync disables the provider radios, and this repaint is what re-enables them
        // once _dnsBusy is cleared.
        foreach (var rb in new[] { ResCloudflare, ResGoogle, ResQuad9 })
            rb.IsEnabled = !_dnsBusy;
    }

    private async void DnsMode_Click(object sender, RoutedEventArgs e)
    {
        // The segment's Tag names its mode; any other tag is taken as Off.
        if (!IsLoaded || sender is not RadioButton rb || rb.Tag is not string tag) return;
        var target = tag switch
        {
            "Block" => DnsMode.Block,
            "Encrypted" => DnsMode.Encrypted,
            _ => DnsMode.Off,
        };
        // While a change is running, a click only restores the radios to the real state.
        if (_dnsBusy) { await RenderDnsAsync(); return; }
        // Clicking the segment that already matches does nothing. In Both no segment matches, so
        // any click proceeds.
        if (target == CurrentMode()) return;
        // SelectedResolver is passed for every target, but only the Encrypted path uses it.
        await ApplyDnsModeAsync(target, SelectedResolver());
    }

    private async void Resolver_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _dnsBusy || sender is not RadioButton rb) return;
        string? tag = rb.Tag as string;
        // The Tag is parsed and range-checked against Resolvers; a bad tag leaves _resolverIdx
        // unchanged.
        if (tag != null && int.TryParse(tag, out int idx) && idx >= 0 && idx < DohService.Resolvers.Length)
            _resolverIdx = idx;

        // Picking a provider does not start encrypting anything: only an explicit Encrypted
        // click writes DoH. Re-applying here would silently switch the network from ad
        // blocking to encrypted DNS the moment the user picked a provider.
        if (CurrentMode() != DnsMode.Encrypted) return;
        // Re-runs the Encrypted path, which calls doh.ApplyAsync with the newly chosen resolver.
        await ApplyDnsModeAsync(DnsMode.Encrypted, SelectedResolver());
    }

    private DohService.DohResolver SelectedResolver()
    {
        // A checked radio wins, tested in the order 0, 1, 2; with none checked, the remembered
        // index is used. For example, in Encrypted mode with unmatched servers no radio is
        // checked, so _resolverIdx decides.
        int i = ResCloudflare.IsChecked == true ? 0
              : ResGoogle.IsChecked == true ? 1
              : ResQuad9.IsChecked == true ? 2
              : _resolverIdx;
        return DohService.Resolvers[i];
    }

    private void CheckResolver(int idx)
    {
        // Any index outside 0..2, such as -1, unchecks all three.
        ResCloudflare.IsChecked = idx == 0;
        ResGoogle.IsChecked = idx == 1;
        ResQuad9.IsChecked = idx == 2;
    }

    /// <summary>
    /// Carries out one DNS mode change from start to finish. It locks the DNS controls, captures
    /// the services' log lines, undoes the other engine before writing, and paints a status line
    /// from the outcome. Exceptions are caught, so it always ends with RenderDnsAsync, which
    /// re-reads the real mode and re-enables the controls.
    /// </summary>
    private async Task ApplyDnsModeAsync(DnsMode target, DohService.DohResolver resolver)
    {
        _dnsBusy = true;
        foreach (var c in new Control[] { SegOff, SegBlock, SegEncrypted, ResCloudflare, ResGoogle, ResQuad9, ChkPorn })
            c.IsEnabled = false;
        DnsStatus.Visibility = Visibility.Visible;
        DnsStatus.SetResourceReference(TextBlock.ForegroundProperty, "TextDimBrush");
        DnsStatus.Text = DnsChangingLine;
        DnsStatus.ToolTip = null;
        // The unconfirmed note is hidden for the run, since the adapter's servers are about to
        // change.
        DnsUnconfirmed.Visibility = Visibility.Collapsed;

        // Services log why a step refused; the latest line wins.
        string? lastLog = null;
        // Unsubscribed in finally, so later operations don't keep writing into this call's
        // lastLog.
        void Capture(string m) => lastLog = m;
        MainWindow.HostsSvc.OnLog += Capture;
        MainWindow.DohSvc.OnLog += Capture;

        string? failure = null;
        try
        {
            var hosts = MainWindow.HostsSvc;
            var doh = MainWindow.DohSvc;

            // Entering either system undoes the other first and only then writes: two DNS
            // changes are never active at once.
            if (target == DnsMode.Off || CurrentMode() == DnsMode.Both)
            {
                // After a failed revert, no apply is attempted.
                if (!await RevertAllDnsAsync()) failure = "Couldn't undo every DNS change";
            }

            if (failure == null && target == DnsMode.Block)
            {
                // Undo before write: a failed undo leaves DNS untouched.
                bool undidOther = false;
                // In Block, DoH is reverted first; if that fails, the hosts write is skipped and
                // DNS stays as it was.
                if (doh.IsApplied())
                {
                    if (!await doh.RevertAsync()) failure = "Couldn't undo encrypted DNS — nothing else changed";
                    else undidOther = true;
                }
                if (failure == null
                    && !await hosts.ApplyAsync(hosts.GetSelectedCategories(), System.Threading.CancellationToken.None))
                    failure = RefusalLine(lastLog, undidOther);
            }
            else if (failure == null && target == DnsMode.Encrypted)
            {
                // Both engines write the adapter's servers: undo the other one first.
                bool undidOther = false;
                if (hosts.IsApplied())
                {
                    // hosts.Revert is synchronous, so it runs through Task.Run to keep the UI
                    // thread free.
                    if (!await Task.Run(() => hosts.Revert()))
                        failure = "Couldn't undo ad-blocking DNS — nothing else changed";
                    else undidOther = true;
                }
                // resolver is the one chosen before this call began, not one picked while it runs.
                if (failure == null && !await doh.ApplyAsync(resolver))
                    failure = RefusalLine(lastLog, undidOther);
            }
        }
        catch (Exception ex) { failure = "Couldn't change DNS: " + ex.Message; }
        finally
        {
            MainWindow.HostsSvc.OnLog -= Capture;
            MainWindow.DohSvc.OnLog -= Capture;
            // Cleared before the repaint below, so PaintDns re-enables the controls.
            _dnsBusy = false;
        }

        if (failure == null)
        {
            // Success leaves no status text; the repainted segments show the result.
            DnsStatus.Visibility = Visibility.Collapsed;
        }
        else
        {
            // Hover reveals the service's own line.
            DnsStatus.Text = failure;
            // The tooltip holds the raw last log line, or null if no service logged.
            DnsStatus.ToolTip = lastLog;
            DnsStatus.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
        }
        await RenderDnsAsync();
    }

    /// <summary>
    /// Undo everything from both engines, newest snapshot first. True only when every
    /// applied engine actually reverted.
    /// </summary>
    private async Task<bool> RevertAllDnsAsync()
    {
        var hosts = MainWindow.HostsSvc;
        var doh = MainWindow.DohSvc;
        bool ok = true;
        if (hosts.IsApplied() && doh.IsApplied())
        {
            bool hostsNewer = (hosts.SnapshotTimeUtc ?? DateTime.MinValue) >= (doh.SnapshotTimeUtc ?? DateTime.MinValue);
            // Both reverts always run, even when the first one fails.
            if (hostsNewer)
            {
                // &= on bool does not short-circuit, so the second revert runs even when the first
                // returned false.
                ok &= await Task.Run(() => hosts.Revert());
                ok &= await doh.RevertAsync();
            }
            else
            {
                ok &= await doh.RevertAsync();
                ok &= await Task.Run(() => hosts.Revert());
            }
        }
        else
        {
            // With at most one engine applied, order does not matter; with neither applied, ok
            // stays true.
            if (hosts.IsApplied()) ok &= await Task.Run(() => hosts.Revert());
            if (doh.IsApplied()) ok &= await doh.RevertAsync();
        }
        return ok;
    }

    /// <summary>
    /// Turns a service's refusal line into a short reason: a managed PC, no active
    /// adapter, or an OS that cannot do DoH.
    /// </summary>
    private static string RefusalLine(string? log, bool undidOther)
    {
        // Checks run in order and the first match wins, so a line mentioning both a managed PC and
        // an adapter gives "Managed PC". The tail says whether another engine had already been
        // undone. For example, a null log with undidOther true gives "Couldn't change DNS — DNS is
        // back to Off".
        string tail = undidOther ? " — DNS is back to Off" : " — DNS left unchanged";
        string l = log ?? "";
        if (l.Contains("managed by an organization", StringComparison.OrdinalIgnoreCase)
            || l.Contains("domain-joined", StringComparison.OrdinalIgnoreCase))
            return "Managed PC" + tail;
        if (l.Contains("active network adapter", StringComparison.OrdinalIgnoreCase))
            return "No active adapter" + tail;
        if (l.Contains("Windows 11", StringComparison.OrdinalIgnoreCase))
            return "Needs Windows 11 or 10 22H2" + tail;
        return "Couldn't change DNS" + tail;
    }

    /// <summary>Adult-content category is selectable before DNS block is on.</summary>
    private async void HostsCategory_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var hosts = MainWindow.HostsSvc;
        // Guard before persisting, so a rejected click can't leave a list the DNS block hasn't applied.
        if (_dnsBusy) { ChkPorn.IsChecked = hosts.GetSelectedCategories().HasFlag(HostsCategory.Porn); return; }

        // Only the adult category is offered, so the selection is either that one flag or None.
        var chosen = (ChkPorn.IsChecked == true ? HostsCategory.Porn : HostsCategory.None);
        // Stored even when no block is active, so the choice is ready when Block is turned on.
        hosts.SetSelectedCategories(chosen);
        // Re-applied only in plain Block mode. In Both or Encrypted the new selection waits, and
        // in Off it is only stored.
        if (hosts.IsApplied() && !MainWindow.DohSvc.IsApplied())
            await ApplyDnsModeAsync(DnsMode.Block, SelectedResolver());
    }

    // ── Apps with location, microphone & camera access ──

    private bool _permsScanned;
    /// <summary>
    /// Keeps two audits from overlapping, whether started by the button or by OnLoaded.
    /// </summary>
    private bool _permsBusy;
    /// <summary>
    /// The last good scan, sorted for display; a failed scan leaves it in place.
    /// </summary>
    private List<PermissionEntry> _perms = new();

    /// <summary>
    /// Repaints the summary from _permsScanned and _perms, and is called after every scan,
    /// permission change and view switch. Before any scan the counts read as a dash rather than
    /// zero.
    /// </summary>
    private void PaintPermissions()
    {
        // The app list and the summary swap places, and the timestamp gives way to the Done button
        // while the list is open.
        bool showingList = PermsReview.Visibility == Visibility.Visible;
        BtnPermsDone.Visibility = showingList ? Visibility.Visible : Visibility.Collapsed;
        PermsWhen.Visibility = showingList ? Visibility.Collapsed : Visibility.Visible;

        if (!_permsScanned)
        {
            // Nothing is known, so nothing is claimed.
            PermsWhen.Text = "Not scanned";
            foreach (var tb in new[] { CamCount, MicCount, LocCount })
            {
                tb.Text = "—";
                tb.SetResourceReference(TextBlock.ForegroundProperty, "TextMutedBrush");
            }
            BtnAuditPermsText.Text = "Scan permissions";
            BtnAuditPerms.Visibility = Visibility.Visible;
            PermEmpty.Visibility = Visibility.Collapsed;
            return;
        }

        SetPermCount(CamCount, CapabilityKind.Webcam);
        SetPermCount(MicCount, CapabilityKind.Microphone);
        SetPermCount(LocCount, CapabilityKind.Location);

        // When a scan found nothing, the button offers a rescan.
        BtnAuditPermsText.Text = _perms.Count == 0 ? "Scan again" : "Review apps";
        BtnAuditPerms.Visibility = Visibility.Visible;
        PermEmpty.Visibility = _perms.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private void SetPermCount(TextBlock tb, CapabilityKind kind)
    {
        // Counts only entries currently allowed; denied entries of the same kind are left out.
        tb.Text = _perms.Count(p => p.Kind == kind && p.Allowed).ToString(CultureInfo.InvariantCulture);
        tb.SetResourceReference(TextBlock.ForegroundProperty, "TextBrightBrush");
    }

    private async void AuditPerms_Click(object sender, RoutedEventArgs e)
    {
        // The first click only scans and shows counts. After a scan that found entries, the same
        // button rescans and opens the list.
        if (!IsLoaded) return;
        // The action reads "Review apps" once something is scanned, so it opens the
        // list after scanning again.
        await RunPermAuditAsync(openReview: _permsScanned && _perms.Count > 0);
    }

    /// <summary>
    /// _permsBusy and the button are released before the IsLoaded check, so an unload during the
    /// scan does not leave the guard set.
    /// </summary>
    private async Task RunPermAuditAsync(bool openReview)
    {
        if (_permsBusy) return;
        _permsBusy = true;
        BtnAuditPerms.IsEnabled = false;

        bool ok = true;
        List<PermissionEntry> rows;
        try
        {
            // Sorted by kind label, then allowed before denied, then app name. For example, two
            // camera entries, one denied, list the allowed one first.
            rows = await Task.Run(() => MainWindow.PermAuditSvc.Audit()
                .OrderBy(x => x.KindDisplay).ThenByDescending(x => x.Allowed)
                .ThenBy(x => x.AppDisplay).ToList());
        }
        catch { rows = new List<PermissionEntry>(); ok = false; }

        _permsBusy = false;
        BtnAuditPerms.IsEnabled = true;
        if (!IsLoaded) return;

        // A failed scan must not replace a good one already on screen.
        if (!ok) { if (!_permsScanned) PermsWhen.Text = "Couldn't read"; return; }

        _perms = rows;
        _permsScanned = true;
        // Local time in 24-hour form, such as "Scanned 14:07".
        PermsWhen.Text = "Scanned " + DateTime.Now.ToString("HH:mm", CultureInfo.InvariantCulture);
        // The list opens only when asked for and the scan found something; otherwise the summary
        // is shown and repainted.
        if (openReview && _perms.Count > 0) ShowPermList();
        else { PermsReview.Visibility = Visibility.Collapsed; PermsSummary.Visibility = Visibility.Visible; PaintPermissions(); }
    }

    private void ShowPermList()
    {
        // Every row is rebuilt from _perms, so the list always reflects the latest scan.
        PermList.Children.Clear();
        foreach (var p in _perms) PermList.Children.Add(BuildPermRow(p));
        PermsSummary.Visibility = Visibility.Collapsed;
        PermsReview.Visibility = Visibility.Visible;
        PaintPermissions();
    }

    private void PermsDone_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Returns to the summary; the counts are repainted from the same entries the list changed.
        PermsReview.Visibility = Visibility.Collapsed;
        PermsSummary.Visibility = Visibility.Visible;
        PaintPermissions();
    }

    /// <summary>
    /// The button's Tag holds the entry and its caption is the entry's status text;
    /// PermToggle_Click repaints from that same object.
    /// </summary>
    private Border BuildPermRow(PermissionEntry p)
    {
        var border = new Border { Style = S("DsRow"), MinHeight = 44 };
        var grid = new DockPanel();
        var btn = new Button
        {
            Style = S("DsButton"), Height = 28, MinWidth = 72,
            Padding = new Thickness(10, 0, 10, 0),
            Content = p.StatusDisplay, Tag = p, Margin = new Thickness(10, 0, 0, 0),
            ToolTip = p.Allowed ? "Allowed — click to deny" : "Denied — click to allow",
        };
        btn.Click += PermToggle_Click;
        DockPanel.SetDock(btn, Dock.Right);
        grid.Children.Add(btn);

        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(new TextBlock { Style = S("DsSecondary"), Text = p.AppDisplay, ToolTip = p.AppDisplay });
        text.Children.Add(new TextBlock { Style = S("DsMuted"),
            Text = p.KindDisplay + " · " + p.LastUsedDisplay });
        grid.Children.Add(text);
        border.Child = grid;
        return border;
    }

    private async void PermToggle_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || sender is not Button btn || btn.Tag is not PermissionEntry pe) return;
        btn.IsEnabled = false;
        // The requested state is the opposite of what the entry reports now.
        bool want = !pe.Allowed;
        bool ok;
        // If the call throws, ok is false and the tooltip reports a refusal.
        try { ok = await Task.Run(() => MainWindow.PermAuditSvc.SetAppPermission(pe, want)); }
        catch { ok = false; }
        if (!IsLoaded) return;
        btn.IsEnabled = true;

        // Repaint from the entry's state, never from the clicked intent.
        btn.Content = pe.StatusDisplay;
        // On failure the tooltip gives the reason instead of the usual hint.
        btn.ToolTip = ok
            ? (pe.Allowed ? "Allowed — click to deny" : "Denied — click to allow")
            : "Windows refused that change";
        // Counts come from _perms, which holds the same entry objects as the rows, so the summary
        // follows this change.
        PaintPermissions();
    }
}
