using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Threading;
using TelneVia.Controls;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// Customer help-center search. Queries the support search service and shows the published
/// article links; clicking one opens that article in the user's browser.
/// </summary>
public partial class HelpSearchWindow : Window
{
    private const string SupportSiteUrl = "https://telnevia.com/support";

    private static readonly string[] SupportHosts = new[] { "telnevia.com" };

    private static readonly Regex SlugPattern =
        new(@"^[a-z0-9-]{1,80}$", RegexOptions.Compiled);

    // Search-only HTTP client: 8-second timeout for an interactive query, 1 MiB response cap.
    private static readonly HttpClient _http = SecurityHelper.CreateApiHttpClient(
        8, false, 1024 * 1024, true, false);

    // Debounce interval and result cap — no magic numbers.
    private const int DebounceMs = 350;
    private const int MaxResults = 8;
    private const int MinQueryLength = 2;

    // Empty-state wording. "Nothing matched" is a different fact from "we don't have an article"
    // and from "search isn't available" — each gets its own title and words.
    private const string IdleTitle = "Search our help articles";
    private const string IdleBody = "Type a few words above. Only the guides we've published in the Help Center are searched, and a match opens in your browser.";
    private const string NoCoverageTitle = "We don't have an article covering that";
    private const string NoCoverageBody = "Nothing in our published documentation matches “{0}”, and we'd rather say so than guess. Try other words, or send it to us — a person reads every report, and it is how the missing articles get written.";
    private const string NoneShownTitle = "No articles here match that";
    private const string NoneShownBody = "No help articles here match “{0}”. Try other words.";
    private const string UnavailableTitle = "Search isn't available right now";
    private const string UnavailableBody = "We couldn't search just now, so nothing was searched. The Help Center still works in your browser, and nothing else in the app is affected.";
    private const string BadQueryTitle = "Those words are too common to search on";
    private const string BadQueryBody = "Search skips very common words (“how”, “the”, “do”) and anything under two characters — so a bare version number finds nothing too. “{0}” is only those, so nothing was looked up, which says nothing about what we've written. Try a word from the problem: {1} — or send it to us; a person reads every report.";

    // The example words printed in the bad-query body must fit what the user can search in this
    // edition; only the {1} examples swap here.
    internal static string ExampleWords(bool isStore)
    {
        // These words must stay things the edition's filter lets through, or the advice in the
        // bad-query state would itself find nothing.
        if (!isStore) return "overlay, undo, Smart Route";
        return "overlay, undo, drivers";
    }

    // The store-edition result filter: whether one published article may be shown at all —
    // articles that name the internet controls the storefront build removed are left out.
    internal static bool EditionShows(string title, string category, string summary, bool isStore) =>
        !isStore || (!EditionCopy.NamesRouting(title)
                  && !EditionCopy.NamesRouting(category)
                  && !EditionCopy.NamesRouting(summary));

    private readonly DispatcherTimer _debounce;
    // Cancelled when a new search starts, when search is cleared, and when the window closes.
    private CancellationTokenSource? _cts;
    private bool _closed;

    public HelpSearchWindow()
    {
        InitializeComponent();
        // The store hint drops Smart Route for a topic that edition can show, keeping it in step
        // with ExampleWords.
        if (AppEdition.IsStore)
            HintText.Text = "Try: overlay not showing · undo a module · driver updates · start with Windows";
        // The window fits its height within the screen's work area.
        Height = Math.Max(MinHeight, Math.Min(Height, SystemParameters.WorkArea.Height - 24));
        _debounce = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(DebounceMs) };
        // The timer is one-shot: it stops itself before searching so each pause in typing triggers
        // exactly one search.
        _debounce.Tick += (_, _) => { _debounce.Stop(); RunSearch(); };
        ShowState(IdleTitle, IdleBody, showReport: false);
        Loaded += (_, _) => QueryBox.Focus();
    }

    private void Query_Changed(object sender, TextChangedEventArgs e)
    {
        // TextChanged can fire while InitializeComponent sets up the box, before the debounce
        // timer exists.
        if (!IsLoaded) return;
        _debounce.Stop();
        var query = (QueryBox.Text ?? "").Trim();
        // Below two trimmed characters the pending search is cancelled and the idle state restored
        // at once, so a cleared box never shows a late result.
        if (query.Length < MinQueryLength)
        {
            CancelInFlight();
            StatusText.Text = "";
            ShowState(IdleTitle, IdleBody, showReport: false);
        }
        else
        {
            _debounce.Start();
        }
    }

    private void Query_KeyDown(object sender, KeyEventArgs e)
    {
        if (!IsLoaded) return;
        // Enter skips the debounce and searches now; the stopped timer can't fire a second,
        // duplicate search.
        if (e.Key == Key.Enter) { _debounce.Stop(); RunSearch(); }
    }

    private async void RunSearch()
    {
        if (!IsLoaded || _closed) return;
        var query = (QueryBox.Text ?? "").Trim();
        // Enter on a too-short query does nothing, matching the typed path.
        if (query.Length < MinQueryLength) return;

        CancelInFlight();
        var cts = new CancellationTokenSource();
        _cts = cts;
        var token = cts.Token;

        StatusText.Text = "Searching our documentation…";

        try
        {
            var result = await FetchAsync(query, token);
            // A reply that lands after a newer search started, after the query was cleared or
            // after close is thrown away, so a stale answer never overwrites the current state or
            // touches a closed window.
            if (_closed || !IsLoaded || token.IsCancellationRequested) return;
            Render(query, result);
        }
        finally
        {
            // Only the search that still owns _cts clears and disposes it; a newer search has
            // already replaced it, and CancelInFlight disposed this one, so touching it again
            // would dispose the newer source.
            if (ReferenceEquals(_cts, cts)) { _cts = null; cts.Dispose(); }
        }
    }

    private void CancelInFlight()
    {
        // Clears the field before cancelling so RunSearch's finally no longer sees this source as
        // its own and leaves disposal to this method.
        var old = _cts;
        _cts = null;
        if (old != null)
        {
            // Cancel and Dispose are each guarded so a source already disposed or failing to
            // cancel never stops teardown.
            try { old.Cancel(); } catch { }
            try { old.Dispose(); } catch { }
        }
    }

    // ── Worker call ────────────────────────────────────────────────────────

    private static async Task<SearchResult> FetchAsync(string query, CancellationToken ct)
    {
        var result = new SearchResult();
        try
        {
            var url = "https://api.telnevia.com/support/search?q=" + Uri.EscapeDataString(query);
            using var resp = await _http.GetAsync(url, ct).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
            {
                // The one 400 we treat as a customer fact, not an outage: the worker refuses to
                // run a query with nothing left to search on and says so in its body. Only that
                // body's error code counts — any other failure is "isn't available".
                if (resp.StatusCode == HttpStatusCode.BadRequest &&
                    await IsQueryProblemAsync(resp, ct).ConfigureAwait(false))
                    result.Outcome = SearchOutcome.BadQuery;
                // Every non-success reply except the recognised 400 stays at the default
                // Unavailable outcome.
                return result;
            }
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            return Interpret(body, AppEdition.IsStore);
        }
        catch (OperationCanceledException) { return result; }
        catch { return result; } // any other failure → honest "isn't available" empty state
    }

    /// <summary>Parses the worker's envelope into a categorised outcome. Only the expected fields
    /// are read; anything else is dropped. A null/empty/unparsable envelope or a malformed payload
    /// yields Unavailable; a body flagged <c>no_coverage</c> means the worker searched cleanly and
    /// found nothing (NoCoverage). Articles whose text names the internet controls the storefront
    /// build removed (<paramref name="isStore"/>) are rejected and counted, so a list where every
    /// match was cut reads as NoneShown.</summary>
    internal static SearchResult Interpret(string? json, bool isStore)
    {
        var result = new SearchResult();
        try
        {
            SecurityHelper.ValidateJsonSize(json, 1024 * 1024);
            using var doc = JsonDocument.Parse(json, SecurityHelper.SafeJsonDocOptions);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return result;
            // Only a literal JSON true counts; a missing "ok", "ok": false, or "ok": "true" all
            // leave the outcome Unavailable.
            if (!root.TryGetProperty("ok", out var okEl) ||
                okEl.ValueKind != JsonValueKind.True) return result;
            var noCoverage = root.TryGetProperty("no_coverage", out var ncEl) &&
                             ncEl.ValueKind == JsonValueKind.True;
            var hasList = root.TryGetProperty("results", out var rEl) &&
                          rEl.ValueKind == JsonValueKind.Array;
            // An ok envelope with neither a results array nor the no_coverage flag is malformed
            // and stays Unavailable.
            if (!hasList && !noCoverage) return result;
            var dropped = 0;
            if (hasList)
            {
                foreach (var el in rEl.EnumerateArray())
                {
                    if (el.ValueKind != JsonValueKind.Object) continue;
                    var slug = Str(el, "slug");
                    // A slug that fails the pattern is skipped before counting, so it never
                    // reaches the built URL and never counts as an edition cut.
                    if (!SlugPattern.IsMatch(slug)) continue;
                    // The cap check sits after slug validation and before the edition filter, so
                    // invalid rows don't use up a slot, but rows past the eighth valid one are
                    // neither shown nor counted as dropped.
                    if (result.Articles.Count >= MaxResults) break;
                    // Edition-cut rejections are counted, not silently dropped.
                    var title = Str(el, "title");
                    // With a full list, NoneShown can only come out when every valid match before
                    // the cap was cut; one shown article makes it Results.
                    if (!EditionShows(title, Str(el, "category"), Str(el, "summary"), isStore))
                    { dropped++; continue; }
                    result.Articles.Add(new HelpArticle
                    {
                        Slug = slug,
                        Title = Truncate(title.Length > 0 ? title : slug, 140),
                        Category = Truncate(Str(el, "category"), 40),
                        Summary = Truncate(Str(el, "summary"), 300),
                        Url = "https://telnevia.com/support/" + slug
                    });
                }
            }
            // The worker's no-coverage flag wins, then results, then "results existed but all
            // were cut".
            result.Outcome = noCoverage
                ? SearchOutcome.NoCoverage
                : result.Articles.Count > 0 ? SearchOutcome.Results
                : dropped > 0 ? SearchOutcome.NoneShown
                : SearchOutcome.NoCoverage;
            return result;
        }
        catch { return new SearchResult(); } // malformed/oversized → honest "isn't available"
    }

    /// <summary>Whether a non-success reply carries the worker's 400 refusal for a query with
    /// nothing left to search on. Only the two query-problem codes count; anything else — or a
    /// body that cannot be read or parsed — is not that fact.</summary>
    private static async Task<bool> IsQueryProblemAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var body = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            SecurityHelper.ValidateJsonSize(body, 1024 * 1024);
            using var doc = JsonDocument.Parse(body, SecurityHelper.SafeJsonDocOptions);
            if (doc.RootElement.ValueKind != JsonValueKind.Object) return false;
            var error = Str(doc.RootElement, "error");
            // Any other error code, including other 400 bodies, is treated as an outage, not a bad
            // query.
            return error == "no_searchable_terms" || error == "empty_query";
        }
        catch { return false; }
    }

    private static string Str(JsonElement el, string name)
    {
        // A missing field, a non-string value or JSON null all become "", so callers never handle
        // null.
        if (!el.TryGetProperty(name, out var p) || p.ValueKind != JsonValueKind.String) return "";
        return p.GetString() ?? "";
    }

    private static string Truncate(string s, int max)
    {
        var t = (s ?? "").Trim();
        // The ellipsis is added after cutting, so a clamped string is max + 1 characters: a
        // 300-character summary limit yields up to 301.
        return t.Length > max ? t.Substring(0, max) + "…" : t;
    }

    // ── Rendering ──────────────────────────────────────────────────────────

    private void Render(string query, SearchResult result)
    {
        if (result.Outcome == SearchOutcome.Results)
        {
            ResultsList.ItemsSource = result.Articles;
            ResultsCard.Visibility = Visibility.Visible;
            ResultsScroller.ScrollToTop();
            StatePanel.Visibility = Visibility.Collapsed;
            StatusText.Text = result.Articles.Count == 1
                ? "Showing the closest match."
                : $"Showing the closest {result.Articles.Count} matches.";
        }
        else
        {
            StatusText.Text = "";
            var (title, body, showReport) = StateFor(result.Outcome, query, AppEdition.IsStore);
            ShowState(title, body, showReport);
        }
    }

    /// <summary>Which empty state a categorised outcome shows. Pure and static, so the
    /// no-coverage words and a failure's words cannot be the same state.</summary>
    internal static (string Title, string Body, bool ShowReport) StateFor(
        SearchOutcome outcome, string query, bool isStore) => outcome switch
    {
        // A dead end gains a way to ask.
        SearchOutcome.NoCoverage => (NoCoverageTitle, string.Format(NoCoverageBody, query), true),
        // Everything found was cut from this edition.
        SearchOutcome.NoneShown => (NoneShownTitle, string.Format(NoneShownBody, query), false),
        // The worker refused the query itself: the state names the fact and words that work.
        SearchOutcome.BadQuery => (BadQueryTitle, string.Format(BadQueryBody, query, ExampleWords(isStore)), true),
        _ => (UnavailableTitle, UnavailableBody, false),
    };

    private void ShowState(string title, string body, bool showReport)
    {
        ResultsList.ItemsSource = null;
        ResultsCard.Visibility = Visibility.Collapsed;
        StateTitle.Text = title;
        StateBody.Text = body;
        BtnStateReport.Visibility = showReport ? Visibility.Visible : Visibility.Collapsed;
        StatePanel.Visibility = Visibility.Visible;
    }

    // Each result row is a button carrying its article; clicking it opens that article.
    private void Result_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        if (sender is not Button btn || btn.Tag is not HelpArticle article) return;
        OpenUrl(article.Url);
    }

    private void HelpCenter_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        OpenUrl(SupportSiteUrl);
    }

    /// <summary>Opens in-app Feedback &amp; support: licensed users land on Pro support, everyone
    /// else on a bug report.</summary>
    private void Report_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded) return;
        var isPro = false;
        // A license lookup that throws falls back to a bug report, not a failed click.
        try { isPro = MainWindow.LicMgr?.License?.IsPro == true; } catch { }
        try
        {
            var win = new FeedbackWindow(isPro ? FeedbackKind.Support : FeedbackKind.Bug)
            {
                Owner = this
            };
            win.ShowDialog();
        }
        catch (Exception ex)
        {
            StatusText.Text = "Couldn't open Feedback & support: " + SecurityHelper.SanitizeError(ex);
        }
    }

    private void OpenUrl(string url)
    {
        try
        {
            // Only open the trusted support origin over HTTPS — never an arbitrary URL.
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
                uri.Scheme != Uri.UriSchemeHttps ||
                !SecurityHelper.IsHostTrusted(uri.Host, SupportHosts))
            {
                StatusText.Text = "That article link didn't look right, so it wasn't opened.";
                return;
            }
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = uri.AbsoluteUri,
                UseShellExecute = true
            });
        }
        catch (Exception ex)
        {
            StatusText.Text = "Couldn't open your browser: " + SecurityHelper.SanitizeError(ex);
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosed(EventArgs e)
    {
        // Setting _closed first makes a search that completes during teardown return without
        // rendering.
        _closed = true;
        _debounce.Stop();
        CancelInFlight();
        base.OnClosed(e);
    }

    /// <summary>The categorised outcome of one search and the articles it may show.</summary>
    internal sealed class SearchResult
    {
        /// <summary>
        /// A fresh result defaults to Unavailable, so every early return and catch means "isn't
        /// available" unless an outcome is set.
        /// </summary>
        public SearchOutcome Outcome = SearchOutcome.Unavailable;
        public List<HelpArticle> Articles = new List<HelpArticle>();
    }

    internal enum SearchOutcome
    {
        Results = 0,
        NoCoverage = 1,
        NoneShown = 2,
        BadQuery = 3,
        Unavailable = 4,
    }
}

/// <summary>One help-center article result, populated from the worker's fields with a validated
/// slug and clamped text.</summary>
public sealed class HelpArticle
{
    public string Slug { get; set; } = "";
    public string Title { get; set; } = "";
    public string Category { get; set; } = "";
    public string Summary { get; set; } = "";
    public string Url { get; set; } = "";
    public Visibility CategoryVisibility =>
        string.IsNullOrWhiteSpace(Category) ? Visibility.Collapsed : Visibility.Visible;
    public Visibility SummaryVisibility =>
        string.IsNullOrWhiteSpace(Summary) ? Visibility.Collapsed : Visibility.Visible;
    // Names the destination for screen readers.
    public string OpenHint => "Opens " + Url + " in your browser";
}
