/*
 * Reads the release-notes JSON bundled into the WPF application through a pack URI and turns it
 * into a BundledReleaseNotes. LoadBundled opens the resource stream and hands it to Parse. Both
 * methods catch every exception and return null instead of throwing, so callers only have to check
 * for null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Windows;

namespace TelneVia.Services
{
    /// <summary>
    /// Human-readable release notes that ship INSIDE the application (Resources/release-notes.json).
    /// </summary>
    public class BundledReleaseNotes
    {
        public string Version { get; set; } = "";
        public string Date { get; set; } = "";
        public string Title { get; set; } = "";
        public List<string> Notes { get; set; } = new();
    }

    public static class ReleaseNotes
    {
        /// <summary>
        /// Load the bundled notes, or null if the resource is missing/unreadable.
        /// </summary>
        public static BundledReleaseNotes? LoadBundled()
        {
            try
            {
                using var stream = System.Windows.Application.GetResourceStream(
                    new Uri("pack://application:,,,/Resources/release-notes.json"))?.Stream;
                // A null resource result skips Parse and yields null.
                return stream == null ? null : Parse(stream);
            }
            catch { return null; }
        }

        /// <summary>
        /// The notes in <paramref name="stream"/>, or null if it is unreadable.
        /// </summary>
        internal static BundledReleaseNotes? Parse(Stream stream)
        {
            try
            {
                using var reader = new StreamReader(stream);
                using var doc = JsonDocument.Parse(reader.ReadToEnd());
                var root = doc.RootElement;
                // A missing or JSON-null property becomes "". A non-string value, such as
                // "version": 3, makes GetString throw, so the whole Parse returns null.
                var notes = new BundledReleaseNotes
                {
                    Version = root.TryGetProperty("version", out var v) ? v.GetString() ?? "" : "",
                    Date = root.TryGetProperty("date", out var d) ? d.GetString() ?? "" : "",
                    Title = root.TryGetProperty("title", out var t) ? t.GetString() ?? "" : "",
                };
                // When "notes" is missing or is not an array, Notes stays empty.
                if (root.TryGetProperty("notes", out var n) && n.ValueKind == JsonValueKind.Array)
                    foreach (var item in n.EnumerateArray())
                    {
                        var s = item.GetString();
                        // Null and empty strings are dropped, so ["a", "", null] gives ["a"].
                        if (!string.IsNullOrEmpty(s)) notes.Notes.Add(s);
                    }
                return notes;
            }
            catch { return null; }
        }
    }
}
