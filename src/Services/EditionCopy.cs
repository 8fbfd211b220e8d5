using System.Linq;
using System.Text.RegularExpressions;

namespace TelneVia;

/// <summary>
/// Edition rules for text and links that come from outside the build (announcements, help
/// articles, route verdicts, checkout links). The Store edition does not contain Smart Route
/// relay routing and does not sell Ultra, so it shows nothing that names the one and opens no
/// sale of the other.
/// </summary>
internal static class EditionCopy
{
    /// <summary>Show the announcement with its button, show it without the button, or hide it.</summary>
    internal enum AnnouncementVerdict { Show, ShowWithoutCta, Hide }

    // Words for the routing feature, matched on word starts so "router" or "route trace" pass;
    // separators let the same words match inside links ("/smart-route").
    private static readonly Regex Routing = new(
        @"smart[\s_-]*route|\brelay|\bgpn\b|wireguard|\btunnel|\bre-?rout|\broute[\s_-]+around",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Whether <paramref name="text"/> names relay routing (Smart Route, relays, GPN,
    /// tunnels, rerouting).</summary>
    internal static bool NamesRouting(string? text) => !string.IsNullOrEmpty(text) && Routing.IsMatch(text);

    /// <summary>
    /// The Store edition's verdict on one announcement: hidden when its title or body names
    /// routing, shown without its button when the button's words name routing or its link may not
    /// open here, otherwise shown whole.
    /// </summary>
    internal static AnnouncementVerdict StoreAnnouncementVerdict(string? title, string? body, string? ctaText, string? ctaUrl)
    {
        if (NamesRouting(title) || NamesRouting(body)) return AnnouncementVerdict.Hide;
        if (NamesRouting(ctaText) || !AnnouncementCtaMayOpen(ctaUrl, isStore: true)) return AnnouncementVerdict.ShowWithoutCta;
        return AnnouncementVerdict.Show;
    }

    /// <summary>Whether an announcement's link may open: always on the website edition; on the
    /// Store edition only when it neither leads to routing nor sells Ultra.</summary>
    internal static bool AnnouncementCtaMayOpen(string? url, bool isStore) =>
        !isStore || (!NamesRouting(url) && !SellsUltra(url));

    /// <summary>
    /// The link to open for <paramref name="url"/> in this edition. The Store edition sells
    /// through the website too, but not Ultra: a link for the Ultra plan opens the plans page
    /// without it (the held key and any #fragment stay). Every other link is returned as given.
    /// </summary>
    internal static string CheckoutUrl(string url, bool isStore)
    {
        if (!isStore || !SellsUltra(url)) return url;
        var (head, pairs, frag) = SplitQuery(url);
        var kept = pairs.Where(p => !IsUltraPlan(p)).ToArray();
        return head + (kept.Length > 0 ? "?" + string.Join("&", kept) : "") + frag;
    }

    // A link sells Ultra when its query names the Ultra plan ("…/renew?plan=ultra").
    private static bool SellsUltra(string? url) => SplitQuery(url).Pairs.Any(IsUltraPlan);

    // "head?a=1&b=2#frag" → ("head", ["a=1", "b=2"], "#frag").
    private static (string Head, string[] Pairs, string Frag) SplitQuery(string? url)
    {
        url ??= "";
        int hash = url.IndexOf('#');
        string frag = hash >= 0 ? url[hash..] : "";
        string rest = hash >= 0 ? url[..hash] : url;
        int q = rest.IndexOf('?');
        return q < 0 ? (rest, Array.Empty<string>(), frag) : (rest[..q], rest[(q + 1)..].Split('&'), frag);
    }

    private static bool IsUltraPlan(string pair) =>
        string.Equals(pair.Trim(), "plan=ultra", StringComparison.OrdinalIgnoreCase);
}
