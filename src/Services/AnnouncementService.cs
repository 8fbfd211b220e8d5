using System.IO;
using System.Net.Http;
using System.Text.Json;

namespace TelneVia.Services;

/// <summary>
/// The announcement banner's source: one GET to the announcement server, at startup and every
/// 3 hours, and the list of announcement ids the user dismissed, kept on disk so a dismissed
/// banner never comes back. The Store edition's verdict on what it shows is EditionCopy's, taken
/// by the caller. In recovery mode nothing is fetched or written.
/// </summary>
internal static class AnnouncementService
{
    private const string AnnouncementUrl = "https://api.vendor.example/announcement";

    // An announcement is a few short strings; anything larger is refused before it is parsed.
    private const int MaxResponseBytes = 64 * 1024;

    private static readonly HttpClient _http =
        SecurityHelper.CreateApiHttpClient(15, maxResponseBytes: MaxResponseBytes);

    // One dismissed id per line.
    private static readonly string DismissedFile = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "announcement_dismissed.txt");

    /// <summary>
    /// The current announcement for this tier, or null when recovery mode is on, the server
    /// cannot be reached or answers with anything that does not read as an announcement.
    /// </summary>
    internal static async Task<AnnouncementInfo?> GetAsync(bool isPro)
    {
        if (RecoveryMode.Suppressed(RecoveryWriter.AnnouncementPoll)) return null;
        try
        {
            // The tier goes along because the server targets some announcements at free or paid users.
            using var resp = await _http.GetAsync(AnnouncementUrl + (isPro ? "?pro=1" : "?pro=0")).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode) return null;
            return Parse(await resp.Content.ReadAsStringAsync().ConfigureAwait(false));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Reads the server's JSON object (id, active, title, body, cta_text, cta_url, type). A JSON
    /// null string reads as empty, as a missing one does. Throws on a body that is too large or
    /// not such an object.
    /// </summary>
    internal static AnnouncementInfo Parse(string json)
    {
        SecurityHelper.ValidateJsonSize(json, MaxResponseBytes);
        var info = JsonSerializer.Deserialize<AnnouncementInfo>(json, SecurityHelper.SafeJsonOptions)
                   ?? throw new InvalidDataException("No announcement in the response.");
        info.Id ??= "";
        info.Title ??= "";
        info.Body ??= "";
        info.CtaText ??= "";
        info.CtaUrl ??= "";
        info.Type ??= "";
        return info;
    }

    /// <summary>True when the user dismissed the announcement with this id before.</summary>
    internal static bool IsDismissed(string id)
    {
        // An announcement without an id cannot be told apart from the next one, so it is never
        // remembered as dismissed.
        if (string.IsNullOrEmpty(id)) return false;
        try
        {
            return File.Exists(DismissedFile)
                && File.ReadAllLines(DismissedFile).Contains(id);
        }
        catch { return false; }
    }

    /// <summary>Remembers the id as dismissed, for this and every later session.</summary>
    internal static void MarkDismissed(string id)
    {
        if (string.IsNullOrEmpty(id) || IsDismissed(id)) return;
        if (RecoveryMode.Suppressed(RecoveryWriter.AnnouncementPoll)) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(DismissedFile)!);
            var ids = File.Exists(DismissedFile) ? File.ReadAllLines(DismissedFile).ToList() : new List<string>();
            ids.Add(id);
            // .tmp -> rename, so a reader never sees a half-written list.
            var tmp = DismissedFile + ".tmp";
            File.WriteAllLines(tmp, ids);
            File.Move(tmp, DismissedFile, true);
        }
        catch { /* the banner is hidden for this session either way */ }
    }
}
