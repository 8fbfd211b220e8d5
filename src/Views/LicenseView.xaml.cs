using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using TelneVia.Models;
using TelneVia.Services;
using TelneVia.Controls;

namespace TelneVia.Views
{
    /// <summary>
    /// License &amp; Subscription: everything that pertains to one licence on one machine. Status
    /// band (kept-offline and not-verified chips), plan status (term ring, tier/founder tags, term
    /// headline, key chip, engage chip), the lapse ladder, the action column (account, renew, key
    /// entry, sign-in repair), Your plan (plan columns + subscribe) and the footer (move/remove
    /// and cancel links).
    ///
    /// One instance serves every navigation: load/unload handlers gate refresh, and
    /// ActivateWithKey (deep links) fills and activates in the same instance.
    /// </summary>
    public partial class LicenseView : System.Windows.Controls.UserControl, IFixedCanvasPage
    {
    private const string UltraCheckoutUrl = "https://vendor-site.example/renew?plan=ultra";
    internal const string AccountUrl = "https://vendor-site.example/account";
    // mailto: copies carry no page URL.
    internal const string CancelMailto = "mailto:support@vendor-site.example";
    internal const string PlaySubscriptionsUrl = "https://play.google.com/store/account/subscriptions";
    internal const double CanvasFloor = 772;

    private static readonly CultureInfo En = CultureInfo.GetCultureInfo("en-US");

    private bool _keyPanelRequested;

    // Module counts are derived from the recommendation function itself, so the plan columns
    // cannot drift from what the customer gets. The HIGH tier emits the standard set on every
    // machine.
    internal static (int free, int all) ModuleCounts()
    {
        var free = TelneVia.Services.OneClickOptimizer
            .SelectModules(TelneVia.Models.HardwareTier.HIGH, false, true, false).Count;
        var all = TelneVia.Services.OneClickOptimizer
            .SelectModules(TelneVia.Models.HardwareTier.HIGH, true, true, false).Count;
        return (free, all);
    }

    // ---- IFixedCanvasPage: the minimum canvas height this page is laid out for.
    public double MinCanvasHeight => CanvasFloor;

    public LicenseView()
    {
        InitializeComponent();
        PaintModuleCounts();
        Loaded += async (_, _) =>
        {
            RefreshStatus();
            // This first paint uses the cached geo answer. Awaiting detection first would leave
            // the prices blank until it returns.
            ApplyGeoPrice();   // instant from the cached answer; corrected on fresh detection
            await GeoPrice.DetectAsync();
            // The view may have unloaded while detection ran. Writing prices then would touch a
            // torn-down page.
            if (IsLoaded) ApplyGeoPrice();  // detection landed after the first paint
        };
        // Navigating away keeps what the user typed; only the open key panel request and the
        // status line reset, unless an activation is in flight.
        Unloaded += (_, _) =>
        {
            // While an activation is in flight, the status and panel request belong to
            // DoActivateAsync, which finishes them itself.
            if (!BtnActivate.IsEnabled) return;     // an activation is in flight
            _keyPanelRequested = false;
            // Clear the status, or an old failure would still show when the user comes back.
            SetActivateStatus("", "TextDimBrush");  // else the failure reads as fresh on return
        };
    }

    private void PaintModuleCounts()
    {
        var (free, all) = ModuleCounts();
        FreeModuleCount.Text = free.ToString(CultureInfo.InvariantCulture);
        AllModuleCountFree.Text = all.ToString(CultureInfo.InvariantCulture);
        AllModuleCountPro.Text = all.ToString(CultureInfo.InvariantCulture);
    }

    // Region geo-pricing: the table shows the regional amount; outside India the tooltip on each
    // displayed price discloses the checkout currency.
    private void ApplyGeoPrice()
    {
        bool india = GeoPrice.IsIndia;
        FreePrice.Text = india ? "₹0" : "$0";
        ProPrice.Text = PriceAmount(GeoPrice.ProYearly);
        UltraPrice.Text = PriceAmount(GeoPrice.UltraYearly);
        string? disclosure = india ? null : "Shown in US dollars. Checkout charges in Indian rupees (INR).";
        ProPriceText.ToolTip = disclosure;
        UltraPriceText.ToolTip = disclosure;
    }

    // "$3/mo · $36/yr" or "₹189/mo · ₹1,890/yr" → the "$3" / "₹189" headline amount.
    internal static string PriceAmount(string yearly)
    {
        int slash = yearly.IndexOf('/');
        // Only text before the first '/' is kept. Input with no slash, or one at index 0, is
        // returned unchanged.
        return slash > 0 ? yearly[..slash] : yearly;
    }

    private void RefreshStatus()
    {
        var lic = MainWindow.LicMgr?.License;
        DateTime now = DateTime.UtcNow;
        var gpn = MainWindow.Gpn;
        bool gpnEnabled = gpn?.GpnEnabled ?? false;
        bool gpnFreeForPro = gpn?.GpnFreeForPro ?? false;
        bool gpnEngages = gpn?.CanEngage ?? false;
        // The store edition sells through the website only: the subscription family is hidden there.
        bool isStore = AppEdition.IsStore;

        var tier = TierOf(lic);

        // ---- status band chips ----
        bool offline = lic?.Type == LicenseType.Offline;
        bool offlineLapsed = IsOfflineLapsed(lic);
        bool paid = tier == PlanTier.Pro || tier == PlanTier.Ultra;
        bool hasHeldKey = paid || offlineLapsed;
        // The kept-offline chip shows for a raw Pro flag on any non-offline type, so it can appear
        // alongside an expired type.
        OfflineKeptChip.Visibility = lic is { IsProRaw: true } && !offline ? Visibility.Visible : Visibility.Collapsed;
        OfflineKeptText.Text = "Paid features kept 7 days offline";
        NotVerifiedChip.Visibility = offline || offlineLapsed ? Visibility.Visible : Visibility.Collapsed;
        if (offline || offlineLapsed)
            NotVerifiedText.Text = NotVerifiedLine(lic!, now);

        PaintRing(lic, now, TermRing, RingNumber, RingLabel, RingCenter, FreeTile);
        PaintTierTags(lic, TierTag, FounderTag);

        TermHeadline.Text = TermHeadlineText(lic, now, compact: false);
        TermHeadline.SetResourceReference(TextBlock.ForegroundProperty,
            lic is { IsInGrace: true } or { Type: LicenseType.Expired } ? "WarnTextBrush" : "TextBrightBrush");

        bool hasKey = !string.IsNullOrWhiteSpace(lic?.SubscriptionId);
        KeyChip.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
        KeyChipText.Text = hasKey ? MaskKey(lic!.SubscriptionId!) : "";
        KeyChip.ToolTip = hasKey ? KeyChipToolTip(lic!.SubscriptionId!) : null;

        PaintEngageChip(lic, EngageChip, EngageDot, EngageText);

        BuildLadder(LapseLadder(lic, now));
        bool renewSoon = RenewSoon(lic, now);
        // Someone holding no key always sees the key form. A holder sees it only after asking.
        bool showKeyPanel = !hasHeldKey || _keyPanelRequested;
        BtnRenew.Visibility = paid && renewSoon ? Visibility.Visible : Visibility.Collapsed;
        BtnUseKey.Visibility = hasHeldKey && !_keyPanelRequested ? Visibility.Visible : Visibility.Collapsed;
        KeyPanel.Visibility = showKeyPanel ? Visibility.Visible : Visibility.Collapsed;
        // An offline-lapsed holder is laid out as paid, so the key form goes last for them too.
        LayoutActions(paid: hasHeldKey, renewSoon);

        // ---- Your plan: one column per tier, the held one marked ----
        FreeYourPlan.Visibility = tier == PlanTier.Free ? Visibility.Visible : Visibility.Collapsed;
        ProYourPlan.Visibility = tier == PlanTier.Pro ? Visibility.Visible : Visibility.Collapsed;
        UltraYourPlan.Visibility = tier == PlanTier.Ultra ? Visibility.Visible : Visibility.Collapsed;
        // Checkmark rows by tier: owned rows read as included, the others as available.
        PaintRows(FreeRows, owned: true);
        PaintRows(ProRows, owned: paid);
        PaintRows(UltraRows, owned: tier == PlanTier.Ultra);

        // ---- Your plan: subscribe row + footer ----
        PaintEdition(isStore, tier);
        UltraBetaText.Visibility = gpnEnabled && gpnFreeForPro && !isStore ? Visibility.Visible : Visibility.Collapsed;
        bool showGetPro = !hasHeldKey && !offlineLapsed;
        bool ultraCardShown = SellsUltra(isStore) && tier != PlanTier.Ultra;
        // An engaging gate hides Ultra pricing, and so does an offline-lapsed licence.
        bool showUltraPricing = ultraCardShown && gpnEnabled && !gpnEngages && !offlineLapsed;
        BtnGetPro.Visibility = showGetPro ? Visibility.Visible : Visibility.Collapsed;
        BtnUltraPricing.Visibility = showUltraPricing ? Visibility.Visible : Visibility.Collapsed;
        UltraPricingText.Text = tier == PlanTier.Pro ? "Upgrade" : "Get Ultra";
        bool showFooterRenew = showGetPro || showUltraPricing;
        FooterText.Text = showFooterRenew
            ? "Checkout on vendor-site.example via Razorpay · opens your browser"
            : "One PC per paid key · 2 moves per 90 days";
        FooterIcon.Visibility = showFooterRenew ? Visibility.Collapsed : Visibility.Visible;
        FooterText.ToolTip = MachineIdentity.TryGetRaw(out var fpRaw)
            ? $"This PC's ID: {SecurityHelper.HashMachineId(fpRaw!)[..16]}…"
            : null;

        BtnRemove.Visibility = hasKey ? Visibility.Visible : Visibility.Collapsed;
        BtnRemove.Content = MoveButtonLabel(lic);
        BtnRemove.ToolTip = MoveButtonToolTip(lic);
        var cancelRoute = CancelRouteFor(lic);
        BtnCancel.Visibility = cancelRoute == CancelRoute.None ? Visibility.Collapsed : Visibility.Visible;
        BtnCancel.Content = cancelRoute == CancelRoute.GooglePlay ? "Cancel in Google Play" : "Cancel by email";
        // The separator needs both links, or a lone "·" would be left in the footer.
        FooterSeparator.Visibility = hasKey && cancelRoute != CancelRoute.None ? Visibility.Visible : Visibility.Collapsed;
    }

    // The store build does not sell Ultra.
    internal static bool SellsUltra(bool isStore) => !isStore;

    // A held Ultra key still gets its Your plan column on the store build.
    internal static bool UltraCardShown(bool isStore, PlanTier tier) =>
        !isStore || tier == PlanTier.Ultra;

    private void PaintEdition(bool store, PlanTier tier)
    {
        var website = store ? Visibility.Collapsed : Visibility.Visible;
        FreeRowSmartRoute.Visibility = website;
        UltraRowRelay.Visibility = website;
        UltraRowAuto.Visibility = AutoRowShown(store, AutoTitleCount()) ? Visibility.Visible : Visibility.Collapsed;
        ApplyUltraCard(UltraCard, PlanGrid, UltraCardShown(store, tier));
    }

    // The game auto-detection row shows only when the catalog lists titles, and never on the
    // store edition.
    internal static bool AutoRowShown(bool isStore, int autoTitles) => !isStore && autoTitles > 0;

    // A missing or unreadable catalog reads zero.
    private static int AutoTitleCount()
    {
        // Any exception while reading the catalog counts as no titles, which hides the auto row.
        try { return MainWindow.GameCat?.AutoCandidates.Count ?? 0; }
        catch { return 0; }
    }

    // A hidden Ultra card also gives up its columns, so the remaining cards fill the width.
    internal static void ApplyUltraCard(UIElement card, Grid planGrid, bool shown)
    {
        card.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // Columns 3 and 4 are the gap and the star column holding the Ultra card. Collapsing both
        // to 0 lets the Free and Pro stars share the width.
        planGrid.ColumnDefinitions[3].Width = new GridLength(shown ? 16 : 0);
        planGrid.ColumnDefinitions[4].Width = shown ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
    }

    // The held licence and the key form share one column: for a paid holder the key form goes
    // last, otherwise first.
    private void LayoutActions(bool paid, bool renewSoon)
    {
        var kids = ActionColumn.Children;
        // KeyPanel is one of the children, so Count - 1 is the last slot once it is placed there.
        int keyIndex = paid ? kids.Count - 1 : 0;
        if (kids.IndexOf(KeyPanel) != keyIndex)
        {
            kids.Remove(KeyPanel);
            // Remove and then re-add so the panel keeps a single parent. A freshly added panel
            // lands last, and one inserted at 0 lands first.
            if (paid) kids.Add(KeyPanel); else kids.Insert(0, KeyPanel);
        }
        _layoutPaid = paid;
        _layoutRenewSoon = renewSoon;
        PaintActionStyles();
        // For a paid holder, Activate moves up next to the field in row 0. Otherwise it takes the
        // full width of row 3 under the status line.
        Grid.SetRow(BtnActivate, paid ? 0 : 3);
        Grid.SetColumn(BtnActivate, paid ? 1 : 0);
        Grid.SetColumnSpan(BtnActivate, paid ? 1 : 2);
        BtnActivate.Margin = paid ? new Thickness(8, 0, 0, 0) : new Thickness(0, 10, 0, 0);
        BtnActivate.HorizontalAlignment = paid ? HorizontalAlignment.Left : HorizontalAlignment.Stretch;
    }

    // Held in fields so the action styles can be repainted from any callback.
    private bool _layoutPaid, _layoutRenewSoon;

    // The key for which the sign-in repair is offered; armed only while its status line shows.
    private string? _signInRepairKey;

    private void PaintActionStyles()
    {
        bool paid = _layoutPaid;
        bool repair = _signInRepairKey != null;
        // The account button is primary for a paid holder outside the renew window.
        bool accountIsPrimary = paid && !_layoutRenewSoon;
        BtnAccount.SetResourceReference(System.Windows.FrameworkElement.StyleProperty,
            accountIsPrimary ? "DsPrimaryButtonLarge" : "DsButtonLarge");
        AccountIcon.Size = accountIsPrimary ? 16 : 14;
        AccountIcon.StrokeWidth = accountIsPrimary ? 2.2 : 2.0;
        BtnAccount.Margin = new Thickness(0, paid ? 0 : 10, 0, 0);
        // While the repair is armed it takes the account button's place, and the two never show
        // together.
        BtnAccount.Visibility = repair ? Visibility.Collapsed : Visibility.Visible;
        BtnSignInRepair.Visibility = repair ? Visibility.Visible : Visibility.Collapsed;
        BtnSignInRepair.SetResourceReference(System.Windows.FrameworkElement.StyleProperty,
            accountIsPrimary || !paid ? "DsPrimaryButtonLarge" : "DsButtonLarge");
        BtnSignInRepair.Margin = BtnAccount.Margin;
        BtnSignInRepair.ToolTip = repair ? PlaceholderSignInMessage : null;
        BtnActivate.SetResourceReference(System.Windows.FrameworkElement.StyleProperty,
            paid ? "DsButton" : (repair ? "DsButtonLarge" : "DsPrimaryButtonLarge"));
    }

    // Ladder steps: now, when, and what the lapse moment changes. Engine: LicenseState.ComputeProState.
    internal enum StepState { Current, CurrentWarn, Done, Next, Warn, Final }

    private void BuildLadder(IReadOnlyList<LadderStep> steps)
    {
        Ladder.Children.Clear();
        Ladder.ColumnDefinitions.Clear();
        Ladder.RowDefinitions.Clear();
        // A single step has no "if not renewed" path to draw, so fewer than two steps hides the
        // ladder.
        if (steps.Count < 2) { Ladder.Visibility = Visibility.Collapsed; return; }
        Ladder.Visibility = Visibility.Visible;

        // Dots joined by 2 px chains, with the step texts underneath.
        for (int i = 0; i < steps.Count; i++)
        {
            // Columns alternate step, 6 px gap, step. Step i sits in column 2i. Example: 3 steps
            // give 5 columns, at 0, 2 and 4.
            if (i > 0) Ladder.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(6) });
            Ladder.ColumnDefinitions.Add(
                new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }
        Ladder.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Ladder.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        Ladder.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Ladder.RowDefinitions.Add(new RowDefinition { Height = new GridLength(8) });
        Ladder.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

        var header = new TextBlock { Text = "IF NOT RENEWED" };
        header.SetResourceReference(FrameworkElement.StyleProperty, "DsMicro");
        // The header starts over the second step and spans to the last, so it sits above the lapse
        // steps and not over "now". Example: 3 steps give column 2, span 4.
        Grid.SetColumn(header, 2);
        Grid.SetColumnSpan(header, steps.Count * 2 - 2);
        Ladder.Children.Add(header);

        for (int i = 0; i < steps.Count; i++)
        {
            var step = steps[i];
            int c = i * 2;

            var node = new Grid();
            node.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            node.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            var dot = new Ellipse { Width = 10, Height = 10, VerticalAlignment = VerticalAlignment.Center };
            (string fill, string? stroke) = step.State switch
            {
                StepState.Current => ("SuccessBrush", (string?)null),     // now, running
                StepState.CurrentWarn => ("WarnTextBrush", null),          // now, lapsing
                StepState.Done => ("TextMutedBrush", null),                // what is gone
                StepState.Warn => ("WarnChipBrush", "WarnTextBrush"),      // what lapses
                StepState.Next => ("BgBrush", "SuccessBrush"),             // what continues
                _ => ("BgBrush", "ControlBorderBrush"),                    // Free
            };
            dot.SetResourceReference(Shape.FillProperty, fill);
            if (stroke != null)
            {
                dot.SetResourceReference(Shape.StrokeProperty, stroke);
                dot.StrokeThickness = 2;
            }
            node.Children.Add(dot);
            // The last dot has no chain, because nothing follows it.
            if (i < steps.Count - 1)
            {
                var chain = new Border { Height = 2, CornerRadius = new CornerRadius(1), Margin = new Thickness(6, 0, 0, 0) };
                chain.SetResourceReference(Border.BackgroundProperty, "BorderBrush");
                Grid.SetColumn(chain, 1);
                node.Children.Add(chain);
            }
            // Row 2 holds the dots and row 4 the texts. Rows 1 and 3 are 8 px spacers, and row 0
            // holds the header.
            Grid.SetRow(node, 2);
            Grid.SetColumn(node, c);
            Ladder.Children.Add(node);

            var stack = new StackPanel();
            var title = new TextBlock { Text = step.Title, FontSize = 13, FontWeight = FontWeights.Medium };
            title.SetResourceReference(FrameworkElement.StyleProperty, "DsText");
            var when = new TextBlock
            {
                Text = step.When,
                Margin = new Thickness(0, 2, 0, 0)
            };
            when.SetResourceReference(FrameworkElement.StyleProperty, "DsMonoSmall");
            when.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            stack.Children.Add(title);
            // A step with an empty When shows its title only, and the tooltip drops the
            // parentheses for it.
            if (step.When.Length > 0) stack.Children.Add(when);
            Grid.SetRow(stack, 4);
            Grid.SetColumn(stack, c);
            Ladder.Children.Add(stack);
        }

        Ladder.ToolTip = string.Join(" → ", steps.Select(s =>
            s.When.Length > 0 ? $"{s.Title} ({s.When})" : s.Title));
    }

    // Owned rows get a check, the others a plus, on the row's leading icon.
    private static void PaintRows(Panel rows, bool owned)
    {
        foreach (var border in rows.Children.OfType<Border>())
        {
            // Rows whose first child is not an Icon are skipped and keep their look.
            if (border.Child is not Panel panel || panel.Children.Count == 0) continue;
            if (panel.Children[0] is not Icon icon) continue;
            icon.Data = Geometry.Parse(owned ? "M 5 12 l 5 5 9 -10" : "M 12 5 v 14 M 5 12 h 14");
            icon.SetResourceReference(Icon.ForegroundProperty, owned ? "SuccessBrush" : "TextMutedBrush");
        }
    }

    // ---- data truth ----
    internal enum PlanTier { Unknown, Free, Pro, Ultra }

    /// <summary>Pro+GPN = Ultra, Pro alone = Pro, anything else = Free; no licence read = Unknown.
    /// The ring and both tags come from this one computation, so they can never disagree.</summary>
    internal static PlanTier TierOf(LicenseInfo? lic)
    {
        if (lic is null) return PlanTier.Unknown;
        // IsPro decides paid versus Free, and HasGpn adds Ultra on top of Pro. A licence with
        // HasGpn but not IsPro is still Free.
        return !lic.IsPro ? PlanTier.Free : !lic.HasGpn ? PlanTier.Pro : PlanTier.Ultra;
    }

    /// <summary>The current term's end, UTC: the GPN grant's end when there is one, else the
    /// key's own expiry.</summary>
    internal static DateTime? CurrentTermEndUtc(LicenseInfo lic)
    {
        // An unparsable GPN end falls back to the key's own expiry instead of showing no end.
        if (lic.HasGpn && ParseIsoUtc(lic.GpnUntil) is { } gpnEnd) return gpnEnd;
        return lic.ExpiresAtUtc;
    }

    /// <summary>The server's ISO timestamps, read as UTC.</summary>
    internal static DateTime? ParseIsoUtc(string? iso)
    {
        return string.IsNullOrWhiteSpace(iso)
               || !DateTime.TryParse(iso, CultureInfo.InvariantCulture,
                   DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var utc)
            ? null
            : utc;
    }

    /// <summary>Whole days (ceil) from now to the current term's end; null when lifetime.</summary>
    internal static int? TermDaysLeft(LicenseInfo lic, DateTime nowUtc) =>
        CurrentTermEndUtc(lic) is { } end ? (int)Math.Ceiling((end - nowUtc).TotalDays) : null;

    /// <summary>Renewal window opens 30 days before the term's end, or during grace.</summary>
    internal static bool RenewSoon(LicenseInfo? lic, DateTime nowUtc) =>
        lic is { IsPro: true } && !TermIsGooglePlay(lic) &&
        (lic.IsInGrace || TermDaysLeft(lic, nowUtc) is { } d && d <= 30);

    // A Play-billed holder renews inside Google Play, so no renew window is offered here.
    internal static bool TermIsGooglePlay(LicenseInfo lic) =>
        lic.HasGpn && string.Equals(lic.GpnSource, "play", StringComparison.Ordinal);

    /// <summary>The one-line answer under the ring's number. "No time limit" is the Free tier's
    /// headline only.</summary>
    internal static string TermHeadlineText(LicenseInfo? lic, DateTime nowUtc, bool compact)
    {
        if (lic is null) return "License not read yet";
        if (compact && lic.Type == LicenseType.Offline) return NotVerifiedLine(lic, nowUtc, compact: true);
        if (IsOfflineLapsed(lic)) return compact ? NotVerifiedLine(lic, nowUtc, compact: true) : OfflineLapsedLine(lic, nowUtc);

        if (!lic.IsPro)
        {
            return lic.Type == LicenseType.Expired
                ? (compact ? "Expired · on Free" : "Expired · now on Free · settings kept")
                : "Free · no time limit";
        }

        if (lic.IsInGrace && lic.ExpiresAtUtc is { } paidEnd)
        {
            if (compact && lic.GraceUntilUtc is { } compactGrace)
                return $"Grace until {Day(compactGrace)}";
            return lic.GraceUntilUtc is { } grace
                ? $"Term ended {Day(paidEnd)} · grace until {Day(grace)}"
                : $"Term ended {Day(paidEnd)}";
        }

        return CurrentTermEndUtc(lic) is { } end
            ? $"{(compact ? "Term ends" : "Current term ends")} {end.ToLocalTime().ToString("MMM d, yyyy", En)}"
            : "No end date";
    }

    /// <summary>The "last verified" age in whole days. The licence keeps working; only the age
    /// display degrades.</summary>
    internal static string NotVerifiedLine(LicenseInfo lic, DateTime nowUtc, bool compact = false)
    {
        // Sub-day ages read as "today" instead of a rendered zero.
        int? days = lic.LastVerifiedUtc is { } seen
            ? (int?)Math.Floor((nowUtc - seen).TotalDays) : null;
        // The compact form never shows "0d". A zero or negative age, such as from a clock ahead of
        // now, reads as offline.
        if (compact) return days is > 0 and var d ? $"Not verified · {d}d ago" : "Not verified · offline";
        // A negative age from clock skew reads as "today" here too.
        return days is { } n
            ? (n <= 0 ? "Not verified · last check today" : $"Not verified · last check {n}d ago")
            : "Not verified · offline";
    }

    // A key the offline-lapse handler stamped Expired carries this status marker, which sets it
    // apart from one the server revoked.
    internal const string OfflineLapsedStatus = "OFFLINE EXPIRED";

    internal static bool IsOfflineLapsed(LicenseInfo? lic) =>
        lic is { Type: LicenseType.Expired }
        && string.Equals(lic.Status, OfflineLapsedStatus, StringComparison.Ordinal);

    // The day count is the gap since the last successful verification.
    internal static string OfflineLapsedLine(LicenseInfo lic, DateTime nowUtc) =>
        lic.LastVerifiedUtc is { } seen && (int)Math.Floor((nowUtc - seen).TotalDays) is var d && d > 0
            ? $"Not verified for {d}d · connect to restore"
            : "Not verified · connect to restore";

    private static string Day(DateTime utc) => utc.ToLocalTime().ToString("MMM d", En);

    // ---- key chip ----
    internal static string KeyChipToolTip(string key) => (key ?? "").Trim() + "\nClick to copy the full key";

    internal static void CopyHeldKey()
    {
        var key = MainWindow.LicMgr?.License?.SubscriptionId?.Trim();
        // With no held key there is nothing to copy and no toast.
        if (string.IsNullOrEmpty(key)) return;
        try
        {
            Clipboard.SetText(key);
            MainWindow.Instance?.ShowToast("Key copied", MainWindow.ToastType.Success);
        }
        catch (Exception)
        {
            // The clipboard is locked by another process: the copy stays the user's to retry.
            MainWindow.Instance?.ShowToast("Couldn't copy the key — the clipboard is busy. Try again.",
                MainWindow.ToastType.Warning);
        }
    }

    // Shows the prefix and the last four characters: "sub_••••WXYZ".
    internal static string MaskKey(string key)
    {
        string k = (key ?? "").Trim();
        if (k.Length == 0) return "";
        int underscore = k.IndexOf('_');
        // The prefix runs up to and including the first underscore. A key with no underscore has
        // no prefix and is masked whole.
        string prefix = underscore >= 0 ? k[..(underscore + 1)] : "";
        string rest = underscore >= 0 ? k[(underscore + 1)..] : k;
        // Keys whose part after the prefix is shorter than 8 characters show no tail at all.
        // Example: "sub_ABCDEFGHWXYZ" becomes "sub_••••WXYZ", and "sub_ABC" becomes "sub_••••".
        return prefix + "••••" + (rest.Length >= 8 ? rest[^4..] : "");
    }

    // Cancel route: Play-billed subscriptions cancel in Google Play, other expiring paid keys by
    // email; founder and lifetime keys have nothing to cancel.
    internal enum CancelRoute { None, Email, GooglePlay }

    internal static CancelRoute CancelRouteFor(LicenseInfo? lic)
    {
        // A licence that is not paid, or a founder licence, never offers cancel. A paid key with
        // no expiry also gets none.
        if (lic is not { IsPro: true } || lic.IsFounder) return CancelRoute.None;
        if (TermIsGooglePlay(lic)) return CancelRoute.GooglePlay;
        return lic.ExpiresAtUtc.HasValue ? CancelRoute.Email : CancelRoute.None;
    }

    // The shrink-back chain: the GPN grant runs out, Pro stays on through the grace window, then
    // Free shows with settings kept.
    internal sealed record LadderStep(string Title, string When, StepState State);

    /// <summary>Pure over the license and the injected clock. Ordered steps, now-marker first.</summary>
    internal static IReadOnlyList<LadderStep> LapseLadder(LicenseInfo? lic, DateTime nowUtc)
    {
        var steps = new List<LadderStep>();
        if (lic is not { IsPro: true }) return steps;

        DateTime? paidEnd = lic.ExpiresAtUtc;
        DateTime? graceEnd = lic.GraceUntilUtc;

        DateTime? gpnEnd = lic.HasGpn ? ParseIsoUtc(lic.GpnUntil) : null;
        if (gpnEnd is { } gpnUntil)
        {
            steps.Add(new LadderStep("Ultra", $"until {Day(gpnUntil)}", nowUtc < gpnUntil ? StepState.Current : StepState.Done));
            // When the key's paid end is later than the grant, Pro continues after Ultra.
            if (paidEnd is { } proEnd && proEnd > gpnUntil)
            {
                steps.Add(new LadderStep("Pro", $"until {Day(proEnd)}", StepState.Next));
                AddGraceAndFree(steps, proEnd, graceEnd, nowUtc);
                return steps;
            }
            // Otherwise the engine decides what the moment after the grant ends looks like.
            if (paidEnd is not { } start) return steps;
            // Ask the engine about the state one second after the grant ends, with no paid-end
            // rule of its own. The ladder then follows whatever LicenseState decides: grace,
            // expired, or neither, in which case no further step is added.
            var at = LicenseState.ComputeProState(gpnUntil.AddSeconds(1), false, paidEnd, graceEnd, false);
            if (at == LicenseType.ProGrace && graceEnd is { } g)
            {
                steps.Add(new LadderStep("Grace · Pro stays on", Range(gpnUntil, g), StepState.Warn));
                steps.Add(new LadderStep("Free · settings kept", $"from {Day(g)}", StepState.Final));
            }
            else if (at == LicenseType.Expired)
            {
                steps.Add(new LadderStep("Free · settings kept", $"from {Day(gpnUntil)}", StepState.Final));
            }
            return steps;
        }

        // A lifetime key has no paid end, so the list stays empty and BuildLadder hides the
        // ladder.
        if (paidEnd is not { } end) return steps;                       // lifetime: no rail
        steps.Add(new LadderStep("Pro", $"until {Day(end)}", nowUtc < end ? StepState.Current : StepState.Done));
        AddGraceAndFree(steps, end, graceEnd, nowUtc);
        return steps;
    }

    private static void AddGraceAndFree(List<LadderStep> steps, DateTime start, DateTime? graceEnd, DateTime nowUtc)
    {
        // A grace end on or before the paid end is ignored, and Free starts at the paid end.
        if (graceEnd is { } g && g > start)
        {
            // Grace is "now" only inside the half-open range [start, grace end).
            bool now = nowUtc >= start && nowUtc < g;
            steps.Add(new LadderStep("Grace · Pro stays on", Range(start, g),
                now ? StepState.CurrentWarn : StepState.Warn));
            steps.Add(new LadderStep("Free · settings kept", $"from {Day(g)}", StepState.Final));
        }
        else
        {
            steps.Add(new LadderStep("Free · settings kept", $"from {Day(start)}", StepState.Final));
        }
    }

    private static string Range(DateTime fromUtc, DateTime toUtc)
    {
        var from = fromUtc.ToLocalTime();
        var to = toUtc.ToLocalTime();
        // The month is repeated only when the range crosses a month or year boundary. Example:
        // "Mar 3 – 17", but "Mar 28 – Apr 4".
        return from.Month != to.Month || from.Year != to.Year
            ? $"{from.ToString("MMM d", En)} – {to.ToString("MMM d", En)}"
            : $"{from.ToString("MMM d", En)} – {to.Day}";
    }

    // ---- ring ----
    // Free shows its tile instead of the ring; grace days fill against 14 days, term days
    // against 365.
    internal static void PaintRing(LicenseInfo? lic, DateTime nowUtc,
        HeroRing ring, TextBlock number, TextBlock label, FrameworkElement center, FrameworkElement freeTile)
    {
        bool free = TierOf(lic) == PlanTier.Free;
        freeTile.Visibility = free ? Visibility.Visible : Visibility.Collapsed;
        ring.Visibility = free ? Visibility.Collapsed : Visibility.Visible;
        center.Visibility = free ? Visibility.Collapsed : Visibility.Visible;
        // Reset everything the lifetime and unknown branches change, because the ring is repainted
        // on every refresh and a previous state could leave a small font or a hidden label behind.
        number.FontSize = 38;
        label.Visibility = Visibility.Visible;
        ring.IsUnknown = false;
        ring.SetResourceReference(HeroRing.TrackBrushProperty, "BorderBrush");
        if (free) return;
        // No license read at all: unknown, never falsely free.
        if (lic is null)
        {
            ring.IsUnknown = true;
            ring.SetResourceReference(HeroRing.TrackBrushProperty, "ControlBorderBrush");
            number.Text = "—";
            label.Text = "not read";
            return;
        }

        // Gauge tinted by license state: muted offline, amber renew-soon, green otherwise.
        string arcBrush = lic.Type == LicenseType.Offline ? "TextMutedBrush"
            : RenewSoon(lic, nowUtc) ? "WarnTextBrush" : "SuccessBrush";
        ring.SetResourceReference(HeroRing.ArcBrushProperty, arcBrush);
        if (lic.IsInGrace && lic.GraceUntilUtc is { } grace)
        {
            // Grace days are clamped at 0 so an overdue grace never shows a negative count.
            // Example: 7 days left fills half the ring against 14.
            int d = Math.Max(0, (int)Math.Ceiling((grace - nowUtc).TotalDays));
            ring.Value = Math.Clamp(d / 14.0, 0, 1);   // days remaining out of 14
            number.Text = d.ToString(CultureInfo.InvariantCulture);
            label.Text = d == 1 ? "grace day" : "grace days";
            return;
        }

        if (TermDaysLeft(lic, nowUtc) is not { } daysLeft)
        {
            ring.Value = 0;                    // lifetime: no arc
            number.Text = "Lifetime";
            number.FontSize = 20;              // fits inside the ring
            label.Visibility = Visibility.Collapsed;
            return;
        }

        // A term that has already ended shows 0 rather than a negative number. Example: 73 days
        // fills 0.2 of the ring against 365.
        daysLeft = Math.Max(0, daysLeft);
        ring.Value = Math.Clamp(daysLeft / 365.0, 0, 1);
        number.Text = daysLeft.ToString(CultureInfo.InvariantCulture);
        label.Text = daysLeft == 1 ? "day left" : "days left";
    }

    // ---- tags ----
    internal static void PaintTierTags(LicenseInfo? lic, ContentControl tierTag, ContentControl founderTag)
    {
        var tier = TierOf(lic);
        tierTag.Content = tier switch
        {
            PlanTier.Ultra => "ULTRA", PlanTier.Pro => "PRO", PlanTier.Free => "FREE", _ => "—",
        };
        tierTag.Visibility = tier == PlanTier.Unknown ? Visibility.Collapsed : Visibility.Visible;
        tierTag.SetResourceReference(FrameworkElement.StyleProperty,
            tier == PlanTier.Ultra || tier == PlanTier.Pro ? "DsTierTag" : "DsTagNeutral");

        bool founder = lic?.HasFounderBadge ?? false;
        founderTag.Visibility = founder ? Visibility.Visible : Visibility.Collapsed;
        // A founder number of zero or less, or none at all, shows the bare tag. Otherwise N0 adds
        // group separators, as in "FOUNDER #1,024".
        founderTag.Content = founder && lic!.FounderNo is { } n && n > 0
            ? "FOUNDER #" + n.ToString("N0", CultureInfo.InvariantCulture)
            : "FOUNDER";
    }

    // ---- engage chip ----
    // Smart Route is a website-build surface: the store edition hides the chip.
    internal static void PaintEngageChip(LicenseInfo? lic, ContentControl chip, Ellipse dot, TextBlock text)
    {
        if (AppEdition.IsStore) { chip.Visibility = Visibility.Collapsed; return; }
        var gpn = MainWindow.Gpn;            // one read of the gate's inputs
        bool gpnEnabled = gpn?.GpnEnabled ?? false;
        bool gpnEngaging = gpn?.CanEngage ?? false;
        // The chip shows only with a grant or an engage gate. An offline licence never shows it.
        if (lic is null || !(lic.HasGpn || gpnEngaging) || lic.Type == LicenseType.Offline)
        {
            chip.Visibility = Visibility.Collapsed;
            return;
        }

        chip.Visibility = Visibility.Visible;
        if (!gpnEnabled)
        {
            chip.SetResourceReference(FrameworkElement.StyleProperty, "DsChipWarn");
            dot.SetResourceReference(Shape.FillProperty, "WarnTextBrush");
            text.SetResourceReference(TextBlock.ForegroundProperty, "WarnTextBrush");
            text.Text = "Routing paused";
            chip.ToolTip = "Smart Route is paused from our side. Measuring and receipts still work; routing returns automatically.";
            return;
        }

        chip.SetResourceReference(FrameworkElement.StyleProperty, "DsChip");
        dot.SetResourceReference(Shape.FillProperty, gpnEngaging ? "SuccessBrush" : "TextMutedBrush");
        text.SetResourceReference(TextBlock.ForegroundProperty, "TextBrightBrush");
        text.Text = gpnEngaging ? "Smart Route can engage" : "Smart Route can't engage";
        chip.ToolTip = gpnEngaging ? "Engaging a relay is unlocked on this PC." : null;
    }

    // ---- action handlers ----
    private void Account_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        OpenUrl(AccountUrl);
    }

    private void Cancel_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        OpenCancel(MainWindow.LicMgr?.License);
    }

    private void KeyChip_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        CopyHeldKey();
    }

    // The cancel route, one body for every cancel entry point.
    internal static void OpenCancel(LicenseInfo? lic)
    {
        switch (CancelRouteFor(lic))
        {
            case CancelRoute.Email:
                OpenUrl(CancelMailto);
                break;
            case CancelRoute.GooglePlay:
                OpenUrl(PlaySubscriptionsUrl);
                break;
        }
    }

    // Secondary path: the held key may have expired, or the user may want to switch.
    private void UseKey_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        _keyPanelRequested = true;
        RefreshStatus();
        // One deferred focus move lands the caret in the revealed field.
        Dispatcher.BeginInvoke(new Action(() => { if (IsLoaded) KeyInput.Focus(); }),
            System.Windows.Threading.DispatcherPriority.Input);
    }

    private void KeyInput_TextChanged(object sender, TextChangedEventArgs e)
        => KeyPlaceholderText.Visibility = string.IsNullOrEmpty(KeyInput.Text) ? Visibility.Visible : Visibility.Collapsed;

    private void Renew_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        OpenRenewForHeldKey();
    }

    // Renewal opener: the verified record's renew URL when it carries one; without it and
    // without configured checkout, the purchase page opens with the held key riding along.
    internal static void OpenRenewForHeldKey()
    {
        var advertised = MainWindow.LicMgr?.License?.RenewUrl;
        // The fallback runs only when there is neither an advertised renew URL nor configured
        // checkout. Otherwise MainWindow.OpenRenewUrl gets the URL, which may be empty.
        if (string.IsNullOrWhiteSpace(advertised) && !CheckoutConfigured)
        {
            MainWindow.Instance?.ShowToast("Opening checkout in your browser.", MainWindow.ToastType.Info);
            OpenUrl(CheckoutUrlForHeldKey(MainWindow.PurchaseUrl,
                MainWindow.LicMgr?.License?.SubscriptionId));
            return;
        }
        MainWindow.OpenRenewUrl(advertised);
    }

    // Upgrade/Ultra buy links carry the held key so it need not be re-typed. Ultra is not sold
    // on the store edition.
    private void UltraPricing_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || !SellsUltra(AppEdition.IsStore)) return;
        OpenUrl(CheckoutUrlForHeldKey(UltraCheckoutUrl, MainWindow.LicMgr?.License?.SubscriptionId));
    }

    private static bool CheckoutConfigured => MainWindow.CheckoutConfigured;

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        // Replacing a held key asks first; a first key on a free PC has nothing to replace.
        var manual = ManualKeySwitchPrompt(MainWindow.LicMgr?.License, KeyInput.Text);
        // The prompt comes first. Declining leaves the field as typed and sends nothing to the
        // server.
        if (manual is not null &&
            MessageBox.Show(manual.Message, manual.Title, MessageBoxButton.YesNo,
                manual.Image, manual.DefaultResult) != MessageBoxResult.Yes)
            return;
        await DoActivateAsync();
    }

    /// <summary>Entry point for deep links. Fills the key input and runs the same activation the
    /// button does. A link naming a key other than the held one asks first, so a link the user
    /// did not open cannot repoint the machine at another key.</summary>
    public async void ActivateWithKey(string key)
    {
        key = (key ?? "").Trim();
        var prompt = DeepLinkPrompt(MainWindow.LicMgr?.License?.SubscriptionId, key);
        if (prompt is not null &&
            MessageBox.Show(prompt.Message, prompt.Title, MessageBoxButton.YesNo, prompt.Image,
                prompt.DefaultResult) != MessageBoxResult.Yes)
            return;
        // Setting the text fails on a torn-down view. Exit quietly before the activation starts.
        try { KeyInput.Text = key; }
        catch (Exception) { return; }   // torn-down view: quiet exit
        await DoActivateAsync();
    }

    /// <summary>Wording for a deep link that would activate or replace the key on this PC.
    /// null when the link names the held key.</summary>
    internal static DeepLinkPromptSpec? DeepLinkPrompt(string? heldKey, string linkKey)
    {
        string held = (heldKey ?? "").Trim(), link = (linkKey ?? "").Trim();
        // A link naming the held key activates without asking.
        if (!DeepLinkNeedsConfirmation(held, link)) return null;
        // No held key, so nothing is replaced: the prompt defaults to Yes. Replacing a held key
        // defaults to No.
        if (!DeepLinkWouldReplaceHeldKey(held, link))
            return new DeepLinkPromptSpec(
                "Activate license?",
                "A link asked BRUTAL Optimizer to activate a license key on this PC.\n\n"
                + $"From the link:  {link}\n\n"
                + "Continue only if you opened this link yourself — for example from your purchase email or "
                + "your account page.",
                MessageBoxImage.Question, MessageBoxResult.Yes);
        return new DeepLinkPromptSpec(
            "Switch license?",
            "A link asked BRUTAL Optimizer to switch this PC to a different license key.\n\n"
            + $"On this PC now:  {held}\n"
            + $"From the link:  {link}\n\n"
            + "Continue only if you opened this link yourself — for example from your purchase email or "
            + "your account page.",
            MessageBoxImage.Warning, MessageBoxResult.No);
    }

    // The typed key goes through the same replacement check a deep link does.
    internal static DeepLinkPromptSpec? ManualKeySwitchPrompt(LicenseInfo? heldLicence, string typedKey)
    {
        string held = (heldLicence?.SubscriptionId ?? "").Trim();
        string entered = (typedKey ?? "").Trim();
        // Invalid typed keys get no prompt here. DoActivateAsync then shows the format error
        // instead.
        if (!App.IsValidActivationKey(entered) || !DeepLinkWouldReplaceHeldKey(held, entered))
            return null;
        // A key with an expiry counts as possibly subscribed even when it is not Pro now.
        bool paid = heldLicence is not null && (heldLicence.IsPro || heldLicence.ExpiresAtUtc.HasValue);
        return new DeepLinkPromptSpec(
            "Switch license?",
            "Replace the license key on this PC?\n\n"
            + $"On this PC now:  {held}\n"
            + $"You entered:  {entered}"
            + (paid ? "\n\nIf the current key is on a subscription, switching does not cancel it." : ""),
            paid ? MessageBoxImage.Warning : MessageBoxImage.Question,
            MessageBoxResult.No);
    }

    internal sealed record DeepLinkPromptSpec(
        string Title, string Message, MessageBoxImage Image, MessageBoxResult DefaultResult);

    internal static bool DeepLinkNeedsConfirmation(string? heldKey, string linkKey) =>
        !string.Equals((heldKey ?? "").Trim(), (linkKey ?? "").Trim(), StringComparison.Ordinal);

    internal static bool DeepLinkWouldReplaceHeldKey(string? heldKey, string linkKey) =>
        !string.IsNullOrWhiteSpace(heldKey)
        && !string.Equals(heldKey.Trim(), (linkKey ?? "").Trim(), StringComparison.Ordinal);

    // Checkout opens with the held key on the site's ?key= parameter when it is a valid key.
    internal static string CheckoutUrlForHeldKey(string renewPageUrl, string? heldKey)
    {
        string key = (heldKey ?? "").Trim();
        // An invalid key is never appended, and the page opens bare.
        if (!App.IsValidActivationKey(key)) return renewPageUrl;
        // Keep any #plan fragment last.
        int hash = renewPageUrl.IndexOf('#');
        string head = hash >= 0 ? renewPageUrl[..hash] : renewPageUrl;
        string frag = hash >= 0 ? renewPageUrl[hash..] : "";
        // Example: "…/renew?plan=ultra" with key K becomes "…/renew?plan=ultra&key=K". With a
        // "#pro" fragment, the fragment comes after the key.
        return head + (head.Contains('?') ? "&" : "?") + "key=" + Uri.EscapeDataString(key) + frag;
    }

    private async Task DoActivateAsync()
    {
        _keyPanelRequested = true;
        // Repaint only when the key panel was not already showing.
        if (KeyPanel.Visibility != Visibility.Visible) RefreshStatus();
        string key = KeyInput.Text.Trim();
        if (string.IsNullOrEmpty(key)) { SetActivateStatus("Please enter a license key.", "DangerBrush"); return; }
        if (!App.HasKnownLicenseKeyPrefix(key))
        { SetActivateStatus($"Invalid format. Keys start with {App.LicenseKeyPrefixList}.", "DangerBrush"); return; }
        if (!App.IsValidActivationKey(key))
        { SetActivateStatus("Invalid key format.", "DangerBrush"); return; }

        // Disabled while the request runs. The unload handler reads this to know an activation is
        // in flight.
        BtnActivate.IsEnabled = false;
        // The machine id may still be computing in the background: wait for it, and name a
        // timeout instead of guessing.
        if (!MachineIdentity.TryGetRaw(out string? identity))
        {
            SetActivateStatus("Identifying this PC…", "TextDimBrush");
            var awaited = await MachineIdentity.WaitForRawAsync();
            if (awaited is null)
            {
                // Enable again before returning, or the button would stay disabled after a
                // timeout.
                BtnActivate.IsEnabled = true;
                SetActivateStatus("Still identifying this PC — try again in a moment.", "DangerBrush");
                return;
            }
            identity = awaited;
        }
        SetActivateStatus("Verifying with server…", "TextDimBrush");
        // If LicMgr is null here, this throws. The earlier checks do not test it.
        var result = await MainWindow.LicMgr.ActivateAsync(key, identity, MainWindow.SysInfo?.LegacyMachineId);
        var (success, message) = result;

        BtnActivate.IsEnabled = true;
        if (success)
        {
            // An empty status also disarms any earlier repair.
            SetActivateStatus("", "TextDimBrush");
            KeyInput.Text = "";
            // Collapse the panel on success.
            _keyPanelRequested = false;
            (Window.GetWindow(this) as MainWindow)?.UpdateBadge();
            MainWindow.Instance?.ShowToast(message, MainWindow.ToastType.Success);
        }
        else if (OffersSignInRepair(result))
        {
            // Set the status before arming, because SetActivateStatus clears _signInRepairKey.
            SetActivateStatus(PlaceholderSignInMessage, "TextBrush");
            // Arm the repair with the key just tried, so the sign-in can be checked against it
            // afterwards.
            _signInRepairKey = key;
            PaintActionStyles();
            if (IsLoaded)
                MainWindow.Instance?.ShowToast(PlaceholderSignInMessage, MainWindow.ToastType.Info);
        }
        else
        {
            SetActivateStatus(message, "DangerBrush");
        }
        // The view may have unloaded during the await, so repaint only while it is loaded.
        if (IsLoaded) RefreshStatus();
    }

    /// <summary>Offered when the server reports the key is held by a placeholder seat under
    /// another email: signing in with the key's email moves it to this PC.</summary>
    internal const string PlaceholderSignInMessage =
        "Sign in with the email on this key to move it to this PC. This key was registered by an older version " +
        "of BRUTAL Optimizer, and moving it this way doesn't use one of your moves.";

    /// <summary>Said when the sign-in moved the very key the repair was armed under.</summary>
    internal const string SignInRepairDoneToast =
        "Signed in. Your license is on this PC now.";

    internal static bool SignInMovedTheKey(LicenseInfo? heldNow, string? movingKey)
    {
        string moving = (movingKey ?? "").Trim();
        return moving.Length > 0
               && string.Equals((heldNow?.SubscriptionId ?? "").Trim(), moving, StringComparison.Ordinal);
    }

    internal static bool OffersSignInRepair(ActivationResult result) =>
        !result.Success
        && string.Equals(result.Code, "PLACEHOLDER_BOUND", StringComparison.Ordinal)
        && string.Equals(result.Remedy, "account", StringComparison.Ordinal);

    // Signing in replaces a different key already held on this PC, so that case asks first.
    internal static DeepLinkPromptSpec? SignInOverHeldKeyPrompt(LicenseInfo? heldLicence, string? repairKey)
    {
        string held = (heldLicence?.SubscriptionId ?? "").Trim();
        string repair = (repairKey ?? "").Trim();
        // No held key, or signing in for the same key, replaces nothing and gets no prompt.
        if (held.Length == 0 || string.Equals(held, repair, StringComparison.Ordinal)) return null;
        bool paid = heldLicence is not null && (heldLicence.IsPro || heldLicence.ExpiresAtUtc.HasValue);
        return new DeepLinkPromptSpec(
            "Sign in on this PC?",
            "Signing in puts the license of the email you sign in with on this PC, in place of the key it holds now.\n\n"
            + $"On this PC now:  {held}\nThe key you entered:  {repair}\n\n"
            + "Use the email on the key you entered to move that key here."
            + (paid ? "\n\nIf the current key is on a subscription, signing in does not cancel it." : ""),
            paid ? MessageBoxImage.Warning : MessageBoxImage.Question,
            MessageBoxResult.No);
    }

    private void SignInRepair_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var mgr = MainWindow.LicMgr;
        string? key = _signInRepairKey;
        if (mgr is null || key is null) return;
        var owner = Window.GetWindow(this);
        bool signedIn = SignInWindow.ShowNow(mgr, MainWindow.SysInfo?.MachineId ?? "",
            _ => ConfirmSignInOverHeldKey(owner, mgr.License, key), owner, key);
        // A cancelled sign-in, or an unloaded view, leaves the status and the armed key as they
        // were.
        if (!IsLoaded || !signedIn) return;
        (owner as MainWindow)?.UpdateBadge();
        // The sign-in may have loaded a different account's licence. Success counts only when the
        // held key now equals the repair key.
        if (!SignInMovedTheKey(mgr.License, key))
        {
            ShowSignInDidNotMoveKey(key);
            return;
        }
        SetActivateStatus("", "TextDimBrush");
        KeyInput.Text = "";
        _keyPanelRequested = false;
        MainWindow.Instance?.ShowToast(SignInRepairDoneToast, MainWindow.ToastType.Success);
        RefreshStatus();
    }

    private void ShowSignInDidNotMoveKey(string key)
    {
        // The status is set first, and that disarms the repair. Arming again right after keeps the
        // repair button available for another try.
        SetActivateStatus("That email isn't the one on this key, so nothing changed. Sign in with the email address on the key you entered.", "DangerBrush");
        _signInRepairKey = key;
        PaintActionStyles();
        RefreshStatus();
    }

    private static bool ConfirmSignInOverHeldKey(Window? owner, LicenseInfo? held, string key)
    {
        var prompt = SignInOverHeldKeyPrompt(held, key);
        return prompt is null
               || Ask(owner, prompt.Message, prompt.Title, MessageBoxButton.YesNo, prompt.Image,
                   prompt.DefaultResult) == MessageBoxResult.Yes;
    }

    // Any new status line disarms the sign-in repair; an error also raises a toast while loaded.
    private void SetActivateStatus(string text, string brushKey)
    {
        // Disarm before painting, so a new message never leaves a stale repair button.
        if (_signInRepairKey != null)
        {
            _signInRepairKey = null;
            PaintActionStyles();
        }
        bool shown = !string.IsNullOrEmpty(text);
        ActivateStatus.Text = text;
        ActivateStatus.ToolTip = shown ? text : null;
        ActivateStatus.SetResourceReference(TextBlock.ForegroundProperty, brushKey);
        ActivateStatus.Visibility = shown ? Visibility.Visible : Visibility.Collapsed;
        // The format hint and the status line share space. Only one shows at a time.
        KeyFormatHint.Visibility = shown ? Visibility.Collapsed : Visibility.Visible;
        // Only danger-coloured lines raise a toast, and only while the page is loaded.
        if (shown && brushKey == "DangerBrush" && IsLoaded)
            MainWindow.Instance?.ShowToast(text, MainWindow.ToastType.Warning);
    }

    private async void RemoveLicense_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        bool changed = await MoveLicenseToAnotherPcAsync(Window.GetWindow(this), BtnRemove);
        if (!IsLoaded) return;
        // Only a change that really took effect collapses the key form. A declined or failed move
        // keeps the user's choice.
        if (changed) _keyPanelRequested = false;
        RefreshStatus();
    }

    // One move at a time, app-wide: a second code would invalidate the first.
    private static int _moveInFlight;

    // A key that is inactive on the server cannot be moved; removal is local only.
    internal const string InactiveKeyNote =
        "This key isn't active on our server right now, so it can't be moved. Removing it takes it off this PC only.";

    internal static readonly MoveCopy NoEmailCopy = new(false,
        "Moving a license needs the email address it's linked to, and this PC doesn't have it on " +
        "file.\n\n" +
        "Sign in at vendor-site.example/account with that email to move it from there, or email " +
        "support@vendor-site.example and we'll help.",
        "Move license", OfferAccountPage: true, OfferLocalRemoval: true);

    internal const string InactiveRemovalConfirmMessage =
        "Remove this license from this PC?\n\n" +
        "This key isn't active on our server right now, so it can't be moved. " +
        "Removing it takes it off this PC only.";

    internal const string SignOutTruth =
        "Signing out removes this key from this PC. Nothing on our server ties it to this PC, so it's free " +
        "to use on another PC.";
    internal const string SignedOutToast =
        "Signed out of this PC. Nothing on our server ties the key to it.";
    internal const string KeyInactiveToast =
        "This key is no longer active, so it's been removed from this PC.";

    internal const string LocalRemovalConfirmMessage =
        "Remove the license from this PC only?\n\n" +
        "This only removes the key from this PC. If our server still has it tied to this PC, another PC " +
        "won't be able to use it until it's released at vendor-site.example/account (or by " +
        "support@vendor-site.example).";

    internal const string LocalRemovalToast = "The license was removed from this PC only.";

    internal const string ReleasedMessage =
        "License moved. This PC is on Free now — activate your key on the other PC.";
    internal const string ReleasedFreeMessage =
        "License moved. This PC is on Free now — activate your key on the other PC. " +
        "This didn't use one of your moves.";
    internal const string UnknownMessage =
        "We didn't get an answer, so we can't tell whether the move went through. Your license is still " +
        "on this PC. Try again and we'll tell you.";

    internal sealed record MoveCopy(
        bool ClearsLocal, string Message, string? DialogTitle, bool OfferAccountPage,
        bool OfferLocalRemoval = false, string? LocalRemovalConfirm = null);

    internal static bool IsNeverMachineBound(LicenseInfo? lic) =>
        lic is not null && lic.MachineBound == false;

    internal static bool IsInactiveButBound(LicenseInfo? lic) =>
        lic is { KeyInactive: true } && lic.MachineBound != false;

    // The footer button: "Sign out of this PC" when no server binding exists, "Remove from this PC"
    // for an inactive key still bound, otherwise "Move to another PC".
    internal static string MoveButtonLabel(LicenseInfo? lic)
        => IsNeverMachineBound(lic) ? "Sign out of this PC"
            : IsInactiveButBound(lic) ? "Remove from this PC"
            : "Move to another PC";

    internal static string MoveButtonToolTip(LicenseInfo? lic)
        => IsInactiveButBound(lic) ? InactiveKeyNote
            : IsNeverMachineBound(lic)
                ? (lic is { KeyInactive: false }
                    ? "Nothing on our server ties this key to this PC. Signing out removes it from here."
                    : "This key is no longer active on our server. Signing out removes it from this PC.")
                : "Release this license from this PC so you can activate the same key on another PC. We email you a code to confirm it's you.";

    internal static async Task<bool> MoveLicenseToAnotherPcAsync(Window? owner, ContentControl? trigger)
    {
        var mgr = MainWindow.LicMgr;
        if (mgr is null || mgr.License is not { IsRegistered: true } lic) return false;
        // Only one move runs at a time across the whole app. Another click while one is in flight
        // returns false at once and changes nothing. The flag is cleared in the outer finally, so
        // every return path after this point releases it, including a declined prompt.
        if (Interlocked.CompareExchange(ref _moveInFlight, 1, 0) != 0) return false;
        try
        {
            string email = (lic.RegisteredEmail ?? "").Trim();

            // A key the server never bound to this PC takes the short sign-out path.
            if (IsNeverMachineBound(lic))
            {
                if (Ask(owner, SignOutConfirmMessage(lic),
                        "Sign out of this PC", MessageBoxButton.YesNo, MessageBoxImage.Question,
                        MessageBoxResult.No) != MessageBoxResult.Yes)
                    return false;
                // Choose the wording before RemoveLicense runs, because removal may clear the
                // KeyInactive flag this reads.
                string done = lic.KeyInactive ? KeyInactiveToast : SignedOutToast;
                mgr.RemoveLicense();
                MainWindow.Instance?.UpdateBadge();
                MainWindow.Instance?.ShowToast(done, MainWindow.ToastType.Info);
                return true;
            }
            // An inactive key that is still bound cannot be released on the server, so it only
            // gets a confirmed local removal.
            if (IsInactiveButBound(lic))
                return ConfirmAndRemoveLocalOnly(owner, mgr, InactiveRemovalConfirmMessage,
                    "Remove from this PC");

            // Without a registered email no code can be sent. The no-email copy offers the account
            // page and local-only removal instead.
            if (email.Length == 0)
                return Present(owner, mgr, NoEmailCopy, released: false);

            if (Ask(owner, MoveConfirmMessage(lic, email),
                    "Move license", MessageBoxButton.YesNo, MessageBoxImage.Question, MessageBoxResult.No) != MessageBoxResult.Yes)
                return false;

            // Keep the original content here so the finally block can put it back after "Moving…".
            object? label = trigger?.Content;
            if (trigger is not null) { trigger.IsEnabled = false; trigger.Content = "Moving…"; }
            MoveCopy? notSent = null;
            bool cantGetCode = false;
            TelneVia.Services.UnbindResult? result;
            try
            {
                // The id the server bound this license to, read at click time; if the background
                // machine-id read has not finished yet, wait for it before sending a code.
                string? rawId = await MoveScopeRawIdAsync(lic, () => MainWindow.SysInfo?.MachineId,
                    () => MachineIdentity.WaitForRawAsync());
                if (rawId is null)
                {
                    notSent = NotIdentifiedCopy;
                    result = null;
                }
                else
                {
                    var (started, startMessage) = await mgr.StartAuthAsync(email);
                    if (!started)
                    {
                        notSent = CodeNotSentCopy(startMessage);
                        result = null;
                    }
                    else
                    {
                    // The dialog shows the masked email, so the customer can tell which inbox holds the code.
                    var code = new MoveCodeWindow(MaskEmail(email),
                        entered => mgr.UnbindAsync(email, entered, rawId),
                        () => mgr.StartAuthAsync(email));
                    if (owner is not null) code.Owner = owner;
                    else code.WindowStartupLocation = WindowStartupLocation.CenterScreen;
                    code.ShowDialog();
                    result = code.Result;
                    // "This PC can't get the code" routes to local removal.
                    cantGetCode = code.RemoveLocalRequested;
                    }
                }
            }
            finally
            {
                // Restore the trigger's label and enable it again on every path, including an
                // exception thrown from the await or from the dialog.
                if (trigger is not null) { trigger.Content = label; trigger.IsEnabled = true; }
            }

            // Check "no code was sent" before anything else. In that case result is null and no
            // dialog ran, so the later branches have nothing to read.
            if (notSent is not null) return Present(owner, mgr, notSent, released: false);
            // The user said this PC can't get the code, so the licence is removed locally with no
            // server call and no second confirmation.
            if (cantGetCode) return RemoveLocalOnly(mgr);
            // The dialog can close without producing a result. When it does, nothing changed and
            // nothing is shown.
            if (result is not { } moveResult) return false;

            var copy = MoveCopyFor(moveResult, email);
            // The inactive mark is written before the result copy is presented. Once it is set,
            // later repaints label the footer button "Remove from this PC" (IsInactiveButBound).
            if (moveResult.Outcome == UnbindOutcome.KeyNotActive)
                mgr.MarkKeyInactive();
            // Only a server-confirmed outcome empties the local licence.
            if (copy.ClearsLocal) { mgr.RemoveLicense(); MainWindow.Instance?.UpdateBadge(); }
            // Return true when the local licence was cleared, even if the result dialog's choice
            // returns false, so the caller collapses the key panel.
            return Present(owner, mgr, copy, released: moveResult.Outcome == UnbindOutcome.Released)
                   || copy.ClearsLocal;
        }
        finally
        {
            Interlocked.Exchange(ref _moveInFlight, 0);
        }
    }

    // A copy without a dialog title is a toast; otherwise the result dialog offers the account
    // page and/or local removal as the copy allows.
    private static bool Present(Window? owner, LicenseManager mgr, MoveCopy copy, bool released)
    {
        if (copy.DialogTitle is null)
        {
            MainWindow.Instance?.ShowToast(copy.Message,
                released ? MainWindow.ToastType.Success : MainWindow.ToastType.Warning);
            // A toast result never reports a change. The caller counts a cleared licence through
            // copy.ClearsLocal instead.
            return false;
        }
        switch (MoveResultWindow.Show(owner, copy))
        {
            // The `when` guards mean a choice the copy did not offer falls through to return false
            // and does nothing.
            case MoveResultChoice.OpenAccountPage when copy.OfferAccountPage:
                OpenUrl(AccountUrl);
                return false;
            case MoveResultChoice.RemoveLocalOnly when copy.OfferLocalRemoval:
                // The title depends on whether the copy carries its own confirm text. The
                // inactive-key copy does, and uses the shorter "Remove from this PC".
                return ConfirmAndRemoveLocalOnly(owner, mgr, LocalRemovalConfirmFor(copy),
                    copy.LocalRemovalConfirm is null ? "Remove from this PC only" : "Remove from this PC");
        }
        return false;
    }

    private static bool ConfirmAndRemoveLocalOnly(Window? owner, LicenseManager mgr, string message, string title)
    {
        if (Ask(owner, message, title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            return false;
        return RemoveLocalOnly(mgr);
    }

    private static bool RemoveLocalOnly(LicenseManager mgr)
    {
        mgr.RemoveLicense();
        MainWindow.Instance?.UpdateBadge();
        MainWindow.Instance?.ShowToast(LocalRemovalToast, MainWindow.ToastType.Info);
        return true;
    }

    private static MessageBoxResult Ask(Window? owner, string text, string title,
        MessageBoxButton buttons, MessageBoxImage image, MessageBoxResult defaultResult)
    {
        return owner is null
            ? MessageBox.Show(text, title, buttons, image, defaultResult)
            : MessageBox.Show(owner, text, title, buttons, image, defaultResult);
    }

    // "j•••@domain": the first character and the domain only.
    internal static string MaskEmail(string? email)
    {
        string e = (email ?? "").Trim();
        int at = e.IndexOf('@');
        // A missing '@' or one in first place never shows the text, only "•••". Empty input stays
        // empty.
        if (at <= 0) return e.Length == 0 ? "" : "•••";
        return e[0] + "•••" + e[at..];
    }

    private static bool LooksPaid(LicenseInfo lic) =>
        lic.IsPro || lic.ExpiresAtUtc.HasValue
        || (lic.SubscriptionId ?? "").StartsWith("sub_", StringComparison.Ordinal);

    internal static string MoveConfirmMessage(LicenseInfo lic, string email)
    {
        string what = TierOf(lic) switch
        {
            PlanTier.Pro => "the Pro license",
            PlanTier.Ultra => "the Ultra license",
            _ => "this license",
        };
        return "Move " + what + " to another PC?\n\n" +
               "This PC goes back to Free, and you can then activate the same key on your other PC.\n\n" +
               "To confirm it's you, we'll email a 6-digit code to " + MaskEmail(email) + ".\n\n" +
               "A license can be moved to a new PC twice every 90 days." +
               (LooksPaid(lic) ? "\n\nThis does not cancel a subscription." : "");
    }

    internal static string SignOutConfirmMessage(LicenseInfo lic) =>
        lic.KeyInactive
            ? "Remove this license from this PC?\n\nThis key is no longer active on our server."
            : "Sign out of this PC?\n\n" + SignOutTruth;

    internal static string LocalRemovalConfirmFor(MoveCopy copy) =>
        copy.LocalRemovalConfirm ?? LocalRemovalConfirmMessage;

    // The machine id the move is scoped to: the current read when it matches the licence's
    // binding, else the awaited background read, else null (not identified yet).
    internal static async Task<string?> MoveScopeRawIdAsync(LicenseInfo lic, Func<string?> readRaw,
        Func<Task<string?>> waitForRaw)
    {
        string? raw = readRaw();
        // A non-null scope means the id read now matches the licence's binding, and that read is
        // used. A null read that still scopes comes back as an empty string, so a null result
        // keeps meaning "not identified yet".
        if (LicenseManager.ScopeMachineId(lic.MachineId, raw) != null) return raw ?? "";
        raw = await waitForRaw();
        // The second try uses the awaited background read. If that read is still not in scope, the
        // move stops with null, and the caller shows NotIdentifiedCopy without sending a code.
        return LicenseManager.ScopeMachineId(lic.MachineId, raw) != null ? raw : null;
    }

    internal static readonly MoveCopy NotIdentifiedCopy = new(false,
        "Still identifying this PC — try again in a moment.", null, false);

    internal static MoveCopy CodeNotSentCopy(string? serverMessage) => new(false,
        "We couldn't send the code, so nothing has changed: the license is still on this PC." +
        (string.IsNullOrWhiteSpace(serverMessage) ? "" : "\n\n" + serverMessage.Trim()) +
        "\n\nPlease try again in a few minutes.",
        "License not moved", false, OfferLocalRemoval: true);

    /// <summary>The customer-facing result of a move attempt, per server outcome.</summary>
    internal static MoveCopy MoveCopyFor(UnbindResult result, string email)
    {
        switch (result.Outcome)
        {
            case UnbindOutcome.Released:
                return new MoveCopy(
                    ClearsLocal: true,
                    Message: result.Charged == false ? ReleasedFreeMessage : ReleasedMessage,
                    DialogTitle: null, OfferAccountPage: false);
            case UnbindOutcome.NothingBound:
                // The server holds no binding, so clearing the local copy matches the server's
                // view.
                return new MoveCopy(true,
                    "This license isn't tied to any PC on our server, so it's ready for your other PC. We've removed it from this one.",
                    null, false);
            case UnbindOutcome.NotThisPc:
                // The key is bound to another PC. This PC's copy is removed, and the other PC
                // keeps its binding.
                return new MoveCopy(true,
                    "This license is active on another PC, so there was nothing to move from this one, and nothing changed on that PC. We've removed the license from this PC.",
                    DialogTitle: "Already on another PC", OfferAccountPage: false);
            case UnbindOutcome.KeyGone:
                return new MoveCopy(true,
                    "This license key no longer exists on our server, so it's been removed from this PC.",
                    DialogTitle: "License removed", OfferAccountPage: false);
            case UnbindOutcome.LimitReached:
                // With no next-available stamp, the copy falls back to the support-only wording
                // and names no date.
                string? when = result.NextAvailableUtc is { } next
                    ? NextMoveDate(next, TimeZoneInfo.Local).ToString("MMMM d, yyyy", En)
                    : null;
                return new MoveCopy(false,
                    when is null
                        ? "This license has used both of its moves for now, so it stays on this PC. Nothing has changed.\n\nIf you need it moved, email support@vendor-site.example and we'll help."
                        : "This license has used both of its moves for now (a license can move to a new PC twice every 90 days), so it stays on this PC. Nothing has changed.\n\nYou can move it again from " + when + ".\n\nNeed it moved sooner, for example after a hardware change? Email support@vendor-site.example and we'll help.",
                    DialogTitle: "License not moved", OfferAccountPage: false, OfferLocalRemoval: true);
            case UnbindOutcome.KeyNotLinked:
                return new MoveCopy(false,
                    "This license key isn't linked to " + MaskEmail(email) + ", so nothing has changed and the license stays on this PC.\n\n" +
                    "Email support@vendor-site.example and we'll help you move it.",
                    DialogTitle: "License not moved", OfferAccountPage: false, OfferLocalRemoval: true);
            case UnbindOutcome.KeyNotActive:
                return new MoveCopy(false,
                    InactiveKeyNote.Replace(" Removing it takes it off this PC only.", "") +
                    " Nothing has changed.\n\n" +
                    "You can remove it from this PC only, or email support@vendor-site.example and we'll help.",
                    DialogTitle: "License not moved", OfferAccountPage: false,
                    OfferLocalRemoval: true, LocalRemovalConfirm: InactiveRemovalConfirmMessage);
            case UnbindOutcome.OnHold:
                return new MoveCopy(false,
                    "This license can't be moved right now while a payment question is being resolved. " +
                    "It keeps working on this PC, and nothing has changed.\n\n" +
                    "support@vendor-site.example can help sort it out.",
                    DialogTitle: "License not moved", OfferAccountPage: false, OfferLocalRemoval: true);
            case UnbindOutcome.NotChanged:
                return new MoveCopy(false,
                    "Nothing changed: the license is still on this PC.\n\n" +
                    "Please try again in a few minutes. If it keeps happening, email support@vendor-site.example.",
                    DialogTitle: "License not moved", OfferAccountPage: false, OfferLocalRemoval: true);
            case UnbindOutcome.BadCode:
                return new MoveCopy(false,
                    "That code didn't match, so nothing has changed: the license is still on this PC. " +
                    "Try again for a new code.",
                    DialogTitle: "License not moved", OfferAccountPage: false);
            case UnbindOutcome.Locked:
                return new MoveCopy(false,
                    "That code had too many tries, so nothing has changed: the license is still on this PC. " +
                    "Try again for a new code.",
                    DialogTitle: "License not moved", OfferAccountPage: false);
            // Any outcome not listed, including a new server value, reads as unknown. The licence
            // stays, and local removal is offered.
            default:
                return new MoveCopy(false, UnknownMessage, DialogTitle: "Move not confirmed",
                    OfferAccountPage: false, OfferLocalRemoval: true);
        }
    }

    /// <summary>Server clock to local calendar date: a stamp at local midnight names that day;
    /// any other stamp reads ahead to the next local day.</summary>
    internal static DateTime NextMoveDate(DateTime nextUtc, TimeZoneInfo zone)
    {
        var local = TimeZoneInfo.ConvertTimeFromUtc(
            nextUtc.Kind == DateTimeKind.Utc ? nextUtc : DateTime.SpecifyKind(nextUtc, DateTimeKind.Utc), zone);
        // Example: a stamp of 15:30 UTC that falls at 09:30 local on Mar 3 reads as Mar 4. A stamp
        // that lands exactly at 00:00 local on Mar 3 reads as Mar 3.
        return local.TimeOfDay == TimeSpan.Zero ? local.Date : local.Date.AddDays(1);
    }

    // ---- Your plan: the Pro "Subscribe" entry point ----
    private void Subscribe_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        if (!CheckoutConfigured)
        {
            MainWindow.Instance?.ShowToast("Opening checkout in your browser.", MainWindow.ToastType.Info);
            OpenUrl(CheckoutUrlForHeldKey(MainWindow.PurchaseUrl,
                MainWindow.LicMgr?.License?.SubscriptionId));
            return;
        }
        OpenUrl(MainWindow.PurchaseUrl);
    }

    // ---- helpers ----
    // Every URL passes through the edition rewrite before it opens in the browser.
    internal static void OpenUrl(string url)
    {
        // The edition rewrite can change the target, so the URL opened may differ from the one
        // passed in. Failures to start the browser are ignored.
        url = EditionCopy.CheckoutUrl(url, AppEdition.IsStore);
        try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = url, UseShellExecute = true }); }
        catch (Exception) { /* best effort */ }
    }
    }
}
