/*
 * Keeps a short list of solved feedback reports as a JSON array on disk. Load reads it, filters
 * and orders it, and Add merges a report into it, drops duplicates, trims it and rewrites the
 * file. Both take the same per-instance lock, so calls through one store run one at a time.
 * Default places the file under the user's local application data folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

using TelneVia.Services;

namespace TelneVia.Services;

/// <summary>A solved report's reference and the token that proves we are allowed to act on it.</summary>
internal sealed record StoredReport(
    [property: JsonPropertyName("ref")] string Ref,
    [property: JsonPropertyName("token")] string Token,
    [property: JsonPropertyName("kind")] string Kind,
    [property: JsonPropertyName("sent_utc")] DateTime SentUtc);

internal sealed class FeedbackReportStore
{
    /// <summary>
    /// Cap limits both what Load returns and what Add keeps; the reports with the oldest SentUtc go
    /// first.
    /// </summary>
    public const int Cap = 20;

    private readonly string _path;
    private readonly object _lock = new();

    public FeedbackReportStore(string path) => _path = path;

    public static FeedbackReportStore Default { get; } = new(System.IO.Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL", "feedback_reports.json"));

    public IReadOnlyList<StoredReport> Load()
    {
        lock (_lock)
        {
            try
            {
                if (!File.Exists(_path)) return Array.Empty<StoredReport>();
                var parsed = JsonSerializer.Deserialize<List<StoredReport>>(File.ReadAllText(_path)) ?? new();
                // Entries without a Ref or Token are skipped, and a missing or unreadable file
                // gives an empty list rather than an error.
                return parsed.Where(r => r != null && !string.IsNullOrWhiteSpace(r.Ref) && !string.IsNullOrWhiteSpace(r.Token))
                             .OrderByDescending(r => r.SentUtc).Take(Cap).ToList();
            }
            catch { return Array.Empty<StoredReport>(); }
        }
    }

    /// <summary>Returns false when the material could not be stored. That is a safe failure.</summary>
    public bool Add(StoredReport report)
    {
        if (RecoveryMode.Suppressed(RecoveryWriter.FeedbackReportSave)) return false;
        if (report == null || string.IsNullOrWhiteSpace(report.Ref) || string.IsNullOrWhiteSpace(report.Token)) return false;
        lock (_lock)
        {
            try
            {
                List<StoredReport> existing;
                // A corrupt file is read as empty, so the next successful Add leaves only the new
                // report in it.
                try { existing = File.Exists(_path) ? JsonSerializer.Deserialize<List<StoredReport>>(File.ReadAllText(_path)) ?? new() : new(); }
                catch { existing = new(); }
                // Refs are matched ignoring case, so adding "ABC" replaces a stored "abc" instead
                // of keeping both.
                existing.RemoveAll(r => r == null || string.Equals(r.Ref, report.Ref, StringComparison.OrdinalIgnoreCase));
                existing.Insert(0, report);
                // Order comes from SentUtc, not from the insert above, so a report older than Cap
                // others is pruned at once while Add still returns true.
                var pruned = existing.OrderByDescending(r => r.SentUtc).Take(Cap).ToList();
                Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
                // The new contents go to a .tmp file first and are then moved over the real one,
                // so a failed write leaves the previous file as it was.
                var tmp = _path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(pruned), new System.Text.UTF8Encoding(false));
                File.Move(tmp, _path, true);
                return true;
            }
            catch { return false; }
        }
    }
}
