/*
 * Decides which game profile owns a running process, and finds the first running process that a
 * profile owns. Owner matches the process's bare name against each profile's process names. For
 * profiles marked RequireInstallPath it also demands that the executable sits inside that
 * profile's indexed install folder and outside its excluded paths. Find walks the marked profiles
 * first and the rest second, so a path-proven match beats a name-only one. The remaining helpers
 * tell whether a marked game runs without an indexed install, and when to scan for proof again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using TelneVia.Models;

namespace TelneVia.Services;

internal static class PcGameMatcher
{
    /// <summary>
    /// Find only builds a Match from a non-empty pid list, so Pid can read the first entry;
    /// PathProven is true when the owning profile is one that needs its install path.
    /// </summary>
    internal readonly record struct Match(PcGameProfile Profile, string Name, IReadOnlyList<int> Pids, bool PathProven)
    {
        public int Pid => Pids[0];
    }

    internal static PcGameProfile? Owner(
        IReadOnlyList<PcGameProfile> profiles, string name, int pid,
        Func<int, string?> imagePath, Func<string, string?> installPathOf)
    {
        // The image path is read at most once per call and only when first needed; a failed read
        // is remembered as null too.
        string? path = null;
        bool read = false;
        string? ImagePath()
        {
            if (!read)
            {
                read = true;
                try { path = imagePath(pid); } catch { path = null; }
            }
            return path;
        }

        // Both names go through GameProcessPolicy.BareName before an ordinal, case-insensitive
        // compare.
        static bool Carries(PcGameProfile p, string name)
            => p.ProcessNames.Any(n => string.Equals(GameProcessPolicy.BareName(n),
                                                    GameProcessPolicy.BareName(name),
                                                    StringComparison.OrdinalIgnoreCase));

        bool flaggedPresent = false;
        foreach (var p in profiles)
        {
            // A marked profile carrying the name counts as present even when its install isn't
            // indexed, which later forces the unmarked profiles through the other-installs check.
            if (!p.RequireInstallPath || !Carries(p, name)) continue;
            flaggedPresent = true;
            string? ip;
            try { ip = installPathOf(p.Id); } catch { ip = null; }
            if (string.IsNullOrWhiteSpace(ip)) continue;
            // The first marked profile whose install folder holds the executable wins; if none
            // does, ownership falls to the unmarked pass.
            if (IsProven(p, ImagePath(), installPathOf)) return p;
        }

        foreach (var p in profiles)
        {
            if (p.RequireInstallPath || !Carries(p, name)) continue;
            // With no marked profile sharing the name, the first unmarked profile that carries it
            // owns the process without any path read.
            if (!flaggedPresent) return p;
            // Otherwise an unmarked profile still owns the process unless the executable lies
            // inside the indexed install of some other profile, marked or not; an unreadable path
            // keeps the ownership.
            var others = OtherInstalls(profiles, p, installPathOf);
            if (others.Count == 0) return p;
            string? exe = ImagePath();
            if (exe is null || !others.Any(o => WindowsSecurity.IsPathInside(exe, o)))
                return p;
        }
        // Null when no profile carries the name, or when marked profiles carry it but none proved
        // its path and every unmarked one was beaten by another install.
        return null;
    }

    internal static Match? Find(
        IReadOnlyList<PcGameProfile> profiles,
        Func<string, IReadOnlyList<int>> pidsNamed, Func<int, string?> imagePath,
        Func<string, string?> installPathOf)
    {
        const bool proven = true, unproven = false;
        // Shared by every Owner call made during this Find, so each pid's image path is read at
        // most once.
        var paths = new Dictionary<int, string?>();
        string? ImagePath(int pid)
        {
            if (!paths.TryGetValue(pid, out var path))
            {
                try { path = imagePath(pid); } catch { path = null; }
                paths[pid] = path;
            }
            return path;
        }

        // Marked profiles are scanned first, so a process proven by its install folder is reported
        // before any name-only owner.
        foreach (bool pathProven in new[] { proven, unproven })
        {
            foreach (var p in profiles)
            {
                if (p.RequireInstallPath != pathProven) continue;
                foreach (var name in p.ProcessNames)
                {
                    // A pid is kept only if Owner, run over all profiles, names this same profile,
                    // so a process claimed by a rival profile isn't reported here.
                    var pids = Safe(() => pidsNamed(name)).Where(pid => Owner(
                        profiles, name, pid, ImagePath, installPathOf) == p).ToList();
                    if (pids.Count > 0) return new Match(p, name, pids, pathProven);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// The id of the profile that owns this running process, read from where it runs; null when no
    /// profile owns it or the path can't be read.
    /// </summary>
    internal static string? SiblingOwnerId(this IReadOnlyList<PcGameProfile> profiles, System.Diagnostics.Process p)
        => Owner(profiles, p.ProcessName, p.Id, _ => GuardianService.TryGetProcessImagePath(p), PcInstallIndex.InstallPathOf)?.Id;

    internal static readonly TimeSpan ProofScanInterval = TimeSpan.FromMinutes(15);

    /// <summary>
    /// True when a marked profile has no indexed install yet one of its process names has at least
    /// one running pid.
    /// </summary>
    internal static bool UnindexedFlaggedNameRunning(
        IReadOnlyList<PcGameProfile> profiles,
        Func<string, IReadOnlyList<int>> pidsNamed,
        Func<string, string?> installPathOf)
        => profiles.Any(p => p.RequireInstallPath
            && string.IsNullOrWhiteSpace(installPathOf(p.Id))
            && p.ProcessNames.Any(n => Safe(() => pidsNamed(n)).Count > 0));

    /// <summary>
    /// A scan is due only while such a game runs, and then when none was done yet, 15 minutes have
    /// passed, or the clock moved backwards; with the last scan at 10:00, 10:14 gives false while
    /// 10:15 and 09:50 give true.
    /// </summary>
    internal static bool ShouldScanForProof(bool unindexedFlaggedRunning,
        DateTime? lastProofScanUtc, DateTime nowUtc)
        => unindexedFlaggedRunning
           && (lastProofScanUtc is null
               || nowUtc - lastProofScanUtc.Value >= ProofScanInterval
               || nowUtc < lastProofScanUtc.Value);

    /// <summary>
    /// A throwing or null lookup counts as no running processes.
    /// </summary>
    static IReadOnlyList<int> Safe(Func<IReadOnlyList<int>> read)
    {
        try { return read() ?? Array.Empty<int>(); }
        catch { return Array.Empty<int>(); }
    }

    /// <summary>
    /// Proof needs a non-blank path and a non-blank install folder for this profile, with the path
    /// inside it and not excluded; any exception counts as unproven.
    /// </summary>
    internal static bool IsProven(PcGameProfile p, string? exePath, Func<string, string?> installPathOf)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exePath)) return false;
            var install = installPathOf(p.Id);
            if (string.IsNullOrWhiteSpace(install)) return false;
            if (!WindowsSecurity.IsPathInside(exePath, install)) return false;
            return !IsExcluded(p, exePath);
        }
        catch { return false; }
    }

    /// <summary>
    /// Exclusions are case-insensitive substrings after forward slashes become backslashes, so an
    /// entry "bin/tools" excludes "C:\Games\X\BIN\Tools\a.exe".
    /// </summary>
    internal static bool IsExcluded(PcGameProfile p, string exePath)
    {
        if (p.ExcludePaths.Length == 0) return false;
        string norm = exePath.Replace('/', '\\');
        return p.ExcludePaths.Any(f => norm.Contains(f.Replace('/', '\\'), StringComparison.OrdinalIgnoreCase));
    }

    static List<string> OtherInstalls(IReadOnlyList<PcGameProfile> profiles,
        PcGameProfile self, Func<string, string?> installPathOf)
    {
        var list = new List<string>();
        foreach (var o in profiles)
        {
            // The profile itself is skipped by reference and also by an id equal to its own
            // ignoring case, so a duplicate entry of the same game doesn't count against it.
            if (ReferenceEquals(o, self) || string.Equals(o.Id, self.Id, StringComparison.OrdinalIgnoreCase))
                continue;
            string? p;
            try { p = installPathOf(o.Id); } catch { p = null; }
            if (!string.IsNullOrWhiteSpace(p)) list.Add(p);
        }
        return list;
    }
}
