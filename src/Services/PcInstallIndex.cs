using TelneVia.Models;
using System;
using System.Collections.Generic;
using System.IO;

namespace TelneVia.Services;

/// <summary>The games a scan actually found installed. Proof is a real
/// install folder.</summary>
public static class PcInstallIndex {
    /// <summary>
    /// Maps game id to install folder; ids compare case-insensitively. TakenUtc is the time passed
    /// to Publish.
    /// </summary>
    internal sealed record Snapshot(IReadOnlyDictionary<string, string> InstallById, DateTime TakenUtc);

    private static volatile Snapshot? _last;

    internal static Snapshot? Last => _last;

    /// <summary>
    /// Replaces the whole snapshot in one reference write, so readers see either the old map or the
    /// new one, never a half-built one.
    /// </summary>
    internal static void Publish(IEnumerable<PcGameProfile> scanned, DateTime nowUtc) {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in scanned) {
            // A game counts only if it is flagged installed and its path passes IsProvingFolder; a
            // bare drive root or relative path proves nothing.
            if (!game.IsInstalled || !IsProvingFolder(game.InstallPath)) continue;
            // On duplicate ids the first scanned entry wins.
            if (!map.ContainsKey(game.Id)) map[game.Id] = game.InstallPath!;
        }
        _last = new Snapshot(map, nowUtc);
    }

    /// <summary>Non-empty, absolute, and not a bare drive root.</summary>
    internal static bool IsProvingFolder(string? path) {
        if (string.IsNullOrWhiteSpace(path)) return false;
        try {
            if (!Path.IsPathFullyQualified(path)) return false;
            // Trailing separators are trimmed on both sides, so "C:\" and "C:" give equal lengths
            // and are rejected, while "C:\Games" is longer than its root and passes.
            var full = Path.GetFullPath(path).TrimEnd('\\', '/');
            var root = (Path.GetPathRoot(full) ?? "").TrimEnd('\\', '/');
            return full.Length > root.Length;
        } catch {
            return false;
        }
    }

    /// <summary>The folder the last scan PROVED installed, or null.</summary>
    internal static string? InstallPathOf(string? id) {
        if (id is null) return null;
        // One read of the volatile field so the null check and the lookup use the same snapshot.
        var snap = _last;
        return snap is not null && snap.InstallById.TryGetValue(id, out var path) ? path : null;
    }

    /// <summary>Test-only reset so suites do not leak proof into each other.</summary>
    internal static void ResetForTests() => _last = null;
}
