using System;
using System.Globalization;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace TelneVia.Services;

/// <summary>
/// Picks the displayed price list by market: first a guess from the machine's own region,
/// then a one-time lookup of the visitor's country from the site's trace endpoint.
/// </summary>
public static class GeoPrice
{
    private const string TraceEndpoint = "https://store.example/cdn-cgi/trace";
    private static int _detected;

    // Until DetectAsync answers, the machine's own region decides; a region that cannot be
    // read counts as India.
    private static bool RegionGuessIsIndia()
    {
        try
        {
            return string.Equals(
                RegionInfo.CurrentRegion?.TwoLetterISORegionName,
                "IN",
                StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Read once when the class loads. After that only DetectAsync changes it, and volatile makes
    /// the write seen by other threads.
    /// </summary>
    private static volatile bool _isIndia = RegionGuessIsIndia();

    public static bool IsIndia => _isIndia;

    private static readonly HttpClient _http = new()
    {
        Timeout = TimeSpan.FromSeconds(6),
    };

    public static async Task DetectAsync()
    {
        // Only the first call ever does the lookup. A failed lookup is not retried, and the
        // regional guess stands.
        if (Interlocked.Exchange(ref _detected, 1) == 1) return;
        try
        {
            // The trace answer carries the visitor's country as a `loc=` line.
            var body = await _http.GetStringAsync(TraceEndpoint).ConfigureAwait(false) ?? "";
            // A loc line only counts at the start of the body or after a newline, as two capital
            // letters. With no match the current value stays.
            var m = Regex.Match(body, @"(?:^|\n)loc=([A-Z]{2})");
            if (m.Success)
                _isIndia = string.Equals(m.Groups[1].Value, "IN", StringComparison.Ordinal);
        }
        catch
        {
            // offline / blocked — keep the previous value
        }
    }

    /// <summary>
    /// Every price follows the same flag, so one lookup switches all three lists together.
    /// </summary>
    public static string ProYearly => _isIndia ? "₹499/yr" : "$4.99/yr";
    public static string UltraYearly => _isIndia ? "₹899/yr" : "$9.99/yr";
    public static string FounderYearly => _isIndia ? "₹399/yr" : "$3.99/yr";
}
