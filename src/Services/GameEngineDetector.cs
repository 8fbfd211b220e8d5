/*
 * Works out which engine (Unreal, Unity or Source 2) a game install folder uses. It walks the
 * folder breadth-first, within a depth and directory limit, and probes each directory for marker
 * files and folders. Scan turns the hits into an EngineScan: the verdict, the evidence path,
 * whether the walk finished and the evidence write time. DetectInstalled reuses a cached verdict
 * while that evidence stamp is unchanged and StillValid holds; otherwise it scans again and stores
 * the result only when ShouldCache allows. LatestRequestRunner runs async requests one at a time
 * and keeps only the newest pending one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services;

public static class GameEngineDetector
{
    // Breadth-first walk: directories down to depth MaxDepth are probed, at most
    // MaxDirectories of them in total.
    internal const int MaxDepth = 3;
    /// <summary>
    /// The count includes the root, because Scan starts its counter at 1.
    /// </summary>
    internal const int MaxDirectories = 512;
    /// <summary>
    /// Cached verdicts other than Found expire after this long, even while their evidence stamp is
    /// unchanged.
    /// </summary>
    internal static readonly TimeSpan NoEngineTtl = TimeSpan.FromMinutes(30);
    /// <summary>
    /// NoSignature and Ambiguous verdicts are cached only once the root's write time is at least
    /// this old.
    /// </summary>
    internal static readonly TimeSpan MidUpdateWindow = TimeSpan.FromMinutes(10);

    // Reparse points are skipped. IgnoreInaccessible=false surfaces denied directories as
    // failures instead of silent gaps.
    private static readonly EnumerationOptions Listing = new()
    {
        AttributesToSkip = FileAttributes.ReparsePoint,
        IgnoreInaccessible = false,
        RecurseSubdirectories = false,
        ReturnSpecialDirectories = false,
        MatchCasing = MatchCasing.CaseInsensitive,
        MatchType = MatchType.Simple
    };
    /// <summary>
    /// Group 1 captures the platform, and ".+-" needs a non-empty target before it:
    /// "Game-Win64-Shipping.exe" matches with Win64, while "Win64-Shipping.exe" does not match.
    /// </summary>
    private static readonly Regex ShippingExe = new(
        @"^.+-(Win64|WinGDK)-Shipping\.exe$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// Captures a four-digit major and a one-to-three-digit minor, which must be followed by a dot,
    /// whitespace, a, b, f, p, x or the end: "2021.3.15f1" gives 2021 and 3, and "2021.1234" fails.
    /// </summary>
    private static readonly Regex UnityVersion = new(
        @"^\s*(\d{4})\.(\d{1,3})(?=[.\sabfpx]|$)", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Walks the install tree for engine markers. Unreal/Unity/Source 2 are determined
    /// by their folder shape, never by the exe name.</summary>
    public static EngineDetection Detect(string installPath)
    {
        // The evidence path, walk completeness and write time are dropped here.
        return Scan(installPath).Detection;
    }

    // ===== Full-scan internals =====

    internal static EngineScan Scan(string installPath)
    {
        if (string.IsNullOrWhiteSpace(installPath))
        {
            // A blank path gives NotRead, which is distinct from Incomplete; its null stamp keeps
            // it out of the cache.
            return new EngineScan(EngineDetection.NotRead, "", false, null);
        }

        // Declared outside the try so that the catch can report the normalized path, or "" if
        // GetFullPath itself threw.
        string root = "";
        try
        {
            root = Path.GetFullPath(installPath.Trim());
            // A missing root, a file or a reparse point gives Incomplete rather than NoSignature.
            if (!IsPlainDirectory(root))
            {
                return Incomplete(root);
            }

            // The root's write time is the evidence stamp for Ambiguous and NoSignature verdicts.
            DateTime? rootWrite = LastWriteUtc(root);
            var found = new Dictionary<GameEngine, (string Version, string Evidence, DateTime? Write)>();
            var complete = true;
            var queue = new Queue<(string Dir, int Depth)>();
            queue.Enqueue((root, 0));
            // Counts every directory enqueued, the root included, and is checked against
            // MaxDirectories.
            var scanned = 1;
            while (queue.Count > 0)
            {
                var (dir, depth) = queue.Dequeue();
                // A failed probe marks the walk incomplete, but the walk carries on.
                if (!Probe(dir, found))
                {
                    complete = false;
                }

                // Directories at depth MaxDepth are probed but not listed: with root 0, the
                // great-grandchildren at depth 3 are the deepest visited.
                if (depth >= MaxDepth)
                {
                    continue;
                }
                try
                {
                    foreach (var child in Directory.EnumerateDirectories(dir, "*", Listing))
                    {
                        // Once the cap is hit, this directory's remaining children are dropped.
                        // Directories already queued are still probed, and each later listing that
                        // finds a child stops here again.
                        if (scanned >= MaxDirectories)
                        {
                            complete = false;
                            break;
                        }
                        queue.Enqueue((child, depth + 1));
                        scanned++;
                    }
                }
                catch
                {
                    // Raised by listing errors such as a denied directory, because Listing sets
                    // IgnoreInaccessible to false.
                    complete = false;
                }
            }

            // A Found verdict keeps the completeness flag, so a hit from a truncated walk is
            // reported but ShouldCache refuses it.
            if (found.Count == 1)
            {
                var (engine, hit) = found.First();
                return new EngineScan(new EngineDetection(engine, hit.Version, EngineReadOutcome.Found), hit.Evidence, complete, hit.Write);
            }
            if (found.Count > 1)
            {
                // With more than one engine found, the root and its write time become the evidence
                // in place of any marker file.
                return new EngineScan(new EngineDetection(GameEngine.Unknown, "", EngineReadOutcome.Ambiguous), root, complete, rootWrite);
            }
            // Absence is claimed only after a complete walk, since an unvisited directory could
            // hold a marker.
            return complete
                ? new EngineScan(new EngineDetection(GameEngine.Unknown, "", EngineReadOutcome.NoSignature), root, true, rootWrite)
                : Incomplete(root);
        }
        catch
        {
            return Incomplete(root);
        }
    }

    /// <summary>
    /// The null stamp guarantees that ShouldCache rejects this result.
    /// </summary>
    private static EngineScan Incomplete(string root) => new(
        new EngineDetection(GameEngine.Unknown, "", EngineReadOutcome.Incomplete), root, false, null);

    /// <summary>
    /// Records first hits in found; each engine is skipped once present. Returns false if any
    /// enumeration threw.
    /// </summary>
    private static bool Probe(string dir, Dictionary<GameEngine, (string Version, string Evidence, DateTime? Write)> found)
    {
        var ok = true;

        // Unreal — Binaries/WinGDK or Binaries/Win64 holding a <Target>-<Platform>-Shipping.exe.
        if (!found.ContainsKey(GameEngine.Unreal)
            && IsPlainDirectory(Path.Combine(dir, "Binaries")))
        {
            // Win64 is tried before WinGDK, and the first matching exe ends the search.
            foreach (var platform in new[] { "Win64", "WinGDK" })
            {
                var platformDir = Path.Combine(dir, "Binaries", platform);
                if (!IsPlainDirectory(platformDir))
                {
                    continue;
                }
                try
                {
                    // The glob narrows the files, then the regex checks the platform:
                    // "Game-WinGDK-Shipping.exe" inside Win64 is rejected.
                    var exe = Directory.EnumerateFiles(platformDir, "*-Shipping.exe", Listing)
                        .FirstOrDefault(f => IsUnrealShippingExe(Path.GetFileName(f), platform));
                    if (exe != null)
                    {
                        found[GameEngine.Unreal] = ("", exe, LastWriteUtc(exe));
                        break;
                    }
                }
                catch
                {
                    ok = false;
                }
            }
        }

        // Unity — UnityPlayer.dll beside a <Name>_Data folder.
        if (!found.ContainsKey(GameEngine.Unity))
        {
            var player = Path.Combine(dir, "UnityPlayer.dll");
            if (IsPlainFile(player))
            {
                try
                {
                    // Any folder ending in _Data is enough; its name is not compared with the dll
                    // or the game.
                    if (Directory.EnumerateDirectories(dir, "*_Data", Listing).Any())
                    {
                        var write = LastWriteUtc(player);
                        found[GameEngine.Unity] = (ReadUnityVersion(player), player, write);
                    }
                }
                catch
                {
                    ok = false;
                }
            }
        }

        // Source 2 — bin/win64/engine2.dll beside a mod subfolder holding gameinfo.gi.
        var engine2 = Path.Combine(dir, "bin", "win64", "engine2.dll");
        if (!found.ContainsKey(GameEngine.Source2)
            && IsPlainDirectory(Path.Combine(dir, "bin"))
            && IsPlainDirectory(Path.Combine(dir, "bin", "win64"))
            && IsPlainFile(engine2))
        {
            try
            {
                // Only the first 64 subdirectories, in enumeration order, are checked for
                // gameinfo.gi.
                if (Directory.EnumerateDirectories(dir, "*", Listing).Take(64)
                    .Any(mod => IsPlainFile(Path.Combine(mod, "gameinfo.gi"))))
                {
                    found[GameEngine.Source2] = ("", engine2, LastWriteUtc(engine2));
                }
            }
            catch
            {
                ok = false;
            }
        }

        return ok;
    }

    internal static bool IsUnrealShippingExe(string fileName, string platformFolder)
    {
        if (string.IsNullOrEmpty(fileName))
        {
            return false;
        }
        // Basename must END -<Platform>-Shipping.exe and the platform group must match
        // the enumerated Binaries subfolder.
        var match = ShippingExe.Match(fileName);
        return match.Success && string.Equals(match.Groups[1].Value, platformFolder, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Any failure to read the version resource gives an empty version, not an error.
    /// </summary>
    private static string ReadUnityVersion(string player)
    {
        try
        {
            var info = FileVersionInfo.GetVersionInfo(player);
            return UnityVersionFrom(info.ProductVersion, info.FileVersion);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Tries the product version, then the file version, and the first one with a major of at least
    /// 2017 wins: "2019.4.40f1" gives "2019.4", while "5.6.7f1" fails the regex and falls through.
    /// </summary>
    internal static string UnityVersionFrom(string? productVersion, string? fileVersion)
    {
        // UnityPlayer exposes its runtime as 20xx.y.z; versions before 2017 collapse to "".
        foreach (var raw in new[] { productVersion, fileVersion })
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                continue;
            }
            var match = UnityVersion.Match(raw);
            if (!match.Success)
            {
                continue;
            }
            // Parsing cannot fail: the groups hold at most four ASCII digits.
            var major = int.Parse(match.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
            var minor = int.Parse(match.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
            if (major >= 2017)
            {
                return $"{major.ToString(System.Globalization.CultureInfo.InvariantCulture)}.{minor.ToString(System.Globalization.CultureInfo.InvariantCulture)}";
            }
        }
        return "";
    }

    // ===== Cache policy =====

    internal static bool ShouldCache(EngineScan scan, DateTime nowUtc)
    {
        if (scan.EvidenceWriteUtc is null)
        {
            return false; // unknown timestamp — never cache
        }
        // Found needs a complete walk but no age. A NoSignature root written 5 minutes ago is
        // refused, while one written 12 minutes ago is cached.
        return scan.Detection.Outcome switch
        {
            EngineReadOutcome.Found => scan.WalkComplete,
            // Absent and ambiguous verdicts are only trusted for a settled root write.
            EngineReadOutcome.NoSignature or EngineReadOutcome.Ambiguous =>
                nowUtc - scan.EvidenceWriteUtc.Value >= MidUpdateWindow,
            _ => false // Incomplete never cached
        };
    }

    /// <summary>
    /// The stamp must match exactly. A Found entry then stays valid for as long as that holds;
    /// other verdicts expire NoEngineTtl after ReadUtc, so an entry read at minute 0 is valid at
    /// minute 29 and not at minute 30.
    /// </summary>
    internal static bool StillValid(CachedEngine cached, DateTime? currentEvidenceWriteUtc, DateTime nowUtc)
    {
        if (currentEvidenceWriteUtc is null || currentEvidenceWriteUtc.Value != cached.EvidenceWriteUtc)
        {
            return false;
        }
        return cached.Detection.Outcome == EngineReadOutcome.Found
               || nowUtc - cached.ReadUtc < NoEngineTtl;
    }

    /// <summary>One pass over installed games: a cache hit when the cached evidence stamp is
    /// unchanged and still fresh, otherwise a fresh full scan. Scan, evidence stamp and clock
    /// can be injected. The cache dictionary passed in is updated in place.</summary>
    internal static Dictionary<string, EngineAt> DetectInstalled(
        IEnumerable<PcGameProfile> games,
        IDictionary<string, CachedEngine> cache,
        Func<string, EngineScan>? scan = null,
        Func<string, DateTime?>? lastWriteUtc = null,
        Func<DateTime>? nowUtc = null)
    {
        scan ??= Scan;
        lastWriteUtc ??= LastWriteUtc;
        nowUtc ??= () => DateTime.UtcNow;
        // Keyed by game Id, ignoring case; a later game with the same Id overwrites an earlier
        // one.
        var result = new Dictionary<string, EngineAt>(StringComparer.OrdinalIgnoreCase);
        foreach (var game in games)
        {
            if (!game.IsInstalled || string.IsNullOrWhiteSpace(game.InstallPath))
            {
                continue;
            }
            // The raw InstallPath is the cache key, with no trimming or GetFullPath, so two
            // spellings of one folder get separate entries.
            var path = game.InstallPath;
            // One clock read per game serves both the validity check and the stored ReadUtc.
            var now = nowUtc();
            if (cache.TryGetValue(path, out var cached)
                && StillValid(cached, lastWriteUtc(cached.Evidence), now))
            {
                result[game.Id] = new EngineAt(path, cached.Detection);
                continue;
            }
            var fresh = scan(path);
            if (ShouldCache(fresh, now))
            {
                // The null-forgiving operator holds because ShouldCache returns false for a null
                // stamp.
                cache[path] = new CachedEngine(fresh.Detection, fresh.Evidence, fresh.EvidenceWriteUtc!.Value, now);
            }
            else
            {
                // Removed so that an older entry is not reused after a scan that cannot be cached.
                cache.Remove(path);
            }
            // The path is stored with the verdict so that ReadingFor can later detect a moved
            // install.
            result[game.Id] = new EngineAt(path, fresh.Detection);
        }
        return result;
    }

    /// <summary>Display-time path guard: a game's reading is current only while the recorded
    /// install folder still equals the game's current InstallPath (trim + OrdinalIgnoreCase).
    /// Otherwise returns null.</summary>
    internal static EngineDetection? ReadingFor(PcGameProfile? scanned, EngineAt? reading)
    {
        if (scanned is null || !scanned.IsInstalled || reading is null
            || string.IsNullOrWhiteSpace(scanned.InstallPath))
        {
            return null;
        }
        // Surrounding whitespace and letter case are ignored; no other path normalization is done.
        if (!string.Equals(scanned.InstallPath.Trim(), reading.InstallPath.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }
        return reading.Detection;
    }

    /// <summary>
    /// Returns null for reparse points and on any error, which in turn blocks caching.
    /// </summary>
    internal static DateTime? LastWriteUtc(string path)
    {
        try
        {
            var attrs = File.GetAttributes(path);
            if ((attrs & FileAttributes.ReparsePoint) != 0)
            {
                return null;
            }
            return (attrs & FileAttributes.Directory) != 0
                ? Directory.GetLastWriteTimeUtc(path)
                : File.GetLastWriteTimeUtc(path);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Catalog engine token mapping — letters and digits only, case-folded, so
    /// "Unreal" / "unreal" / "UnrealEngine" / "Unreal Engine" all map the same.</summary>
    public static GameEngine ParseCatalogEngine(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return GameEngine.Unknown;
        }
        // Non-alphanumerics are stripped: "Source 2" becomes "source2" and maps to Source2, while
        // "Unreal Engine 5" becomes "unrealengine5" and falls to Unknown.
        var letters = new string(token.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();
        return letters switch
        {
            "unreal" or "unrealengine" => GameEngine.Unreal,
            "unity" => GameEngine.Unity,
            "source2" => GameEngine.Source2,
            _ => GameEngine.Unknown
        };
    }

    /// <summary>
    /// Unknown, and any unlisted value, displays as an empty string.
    /// </summary>
    public static string DisplayName(GameEngine engine) => engine switch
    {
        GameEngine.Unreal => "Unreal Engine",
        GameEngine.Unity => "Unity",
        GameEngine.Source2 => "Source 2",
        _ => ""
    };

    // Plain file or directory: present, not a reparse point.
    private static bool IsPlainDirectory(string path)
    {
        try
        {
            // A missing path or an access error throws here and lands in the catch as false.
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.Directory) != 0 && (attrs & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            return false;
        }
    }

    private static bool IsPlainFile(string path)
    {
        try
        {
            // A missing path or an access error throws here and lands in the catch as false.
            var attrs = File.GetAttributes(path);
            return (attrs & FileAttributes.Directory) == 0 && (attrs & FileAttributes.ReparsePoint) == 0;
        }
        catch
        {
            return false;
        }
    }
}

/// <summary>Latest-request-wins guard for a single-threaded async component: a call arriving
/// while one is running records only the NEWEST request (older unstarted ones are discarded),
/// and the runner chains queued requests until the queue drains.</summary>
internal sealed class LatestRequestRunner<T> where T : class
{
    /// <summary>
    /// Plain fields with no locking: the guard depends on every call coming from one thread.
    /// </summary>
    private bool _running;
    /// <summary>
    /// Holds the single newest pending request; each new call while running overwrites it.
    /// </summary>
    private T? _queued;

    /// <summary>True between the first RunAsync call and its queue draining.</summary>
    public bool IsRunning => _running;

    /// <summary>
    /// Only the call that finds the runner idle awaits the whole chain. A call made while running
    /// returns at once, before its request has run, and the request may be dropped if a newer one
    /// replaces it.
    /// </summary>
    public async Task RunAsync(T request, Func<T, Task> run)
    {
        if (_running)
        {
            _queued = request;
            return;
        }
        _running = true;
        try
        {
            T? current = request;
            while (current is not null)
            {
                // Cleared before each run so that only requests arriving during this run are
                // picked up next.
                _queued = null;
                // Exceptions from run are swallowed so that the chain continues and _running is
                // always reset.
                try { await run(current); } catch { }
                current = _queued;
            }
        }
        finally
        {
            _running = false;
        }
    }
}
