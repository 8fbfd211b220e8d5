using System.IO;
using System.Text;

namespace TelneVia.Services;

/// <summary>
/// The Privacy Center's "Block ads" DNS: the active adapters are pointed at AdGuard's filtering
/// DNS (ads and trackers), and the chosen categories are blocked in the hosts file between our
/// own marker lines. Everything is recorded first, so Revert puts back the adapters' earlier
/// servers and removes only our block, every line of the user's own kept.
/// </summary>
public sealed class HostsBlockService
{
    // ThreatScanService skips and keeps what lies between these markers: the prefixes must stay
    // the same in both places.
    internal const string StartMarker = "# === BRUTAL BLOCK START === (added by the DNS block; Off removes it)";
    internal const string EndMarker = "# === BRUTAL BLOCK END ===";
    private const string StartPrefix = "# === BRUTAL BLOCK START";
    private const string EndPrefix = "# === BRUTAL BLOCK END";
    private const string ListResource = "TelneVia.Resources.hosts-blocklists.txt";

    /// <summary>AdGuard DNS, the ad- and tracker-filtering resolver "Block ads" sets.</summary>
    private static readonly string[] BlockServers = { "94.140.14.14", "94.140.15.15" };

    // Public resolvers that filter by design: AdGuard (default and family), CleanBrowsing
    // (family, adult, security) and OpenDNS FamilyShield.
    private static readonly HashSet<string> FilterServers = new(StringComparer.OrdinalIgnoreCase)
    {
        "94.140.14.14", "94.140.15.15", "94.140.14.15", "94.140.15.16",
        "2a10:50c0::ad1:ff", "2a10:50c0::ad2:ff", "2a10:50c0::bad1:ff", "2a10:50c0::bad2:ff",
        "185.228.168.168", "185.228.169.168", "185.228.168.10", "185.228.169.11",
        "185.228.168.9", "185.228.169.9",
        "208.67.222.123", "208.67.220.123",
    };

    // The hosts file and the state are read, changed and written whole.
    private static readonly object Gate = new();

    private readonly string _hostsPath;

    public HostsBlockService(string? hostsPath = null)
    {
        _hostsPath = hostsPath ?? Environment.ExpandEnvironmentVariables(@"%SystemRoot%\System32\drivers\etc\hosts");
    }

    public event Action<string>? OnLog;

    /// <summary>A throwing log listener must not break the change that is logging.</summary>
    private void Log(string m) { try { OnLog?.Invoke(m); } catch { } }

    private static string StatePath => Path.Combine(AdapterDns.StateDir, "hosts_block.json");
    private static string BackupPath => Path.Combine(AdapterDns.StateDir, "hosts.before");
    private static string CategoriesPath => Path.Combine(AdapterDns.StateDir, "hosts_categories.txt");

    /// <summary>True for a public DNS server that filters ads, trackers or adult content.</summary>
    public static bool IsFilterDnsServer(string server) => FilterServers.Contains((server ?? "").Trim());

    /// <summary>When the hosts file and the adapters' DNS were recorded, before the first change.</summary>
    public DateTime? SnapshotTimeUtc
    {
        get { try { return DnsChangeState.Load(StatePath)?.SnapshotUtc; } catch { return null; } }
    }

    /// <summary>True while our DNS block is live (its "before" is on record).</summary>
    public bool IsApplied()
    {
        try { return File.Exists(StatePath); } catch { return false; }
    }

    /// <summary>The categories the block adds to the hosts file, saved whether or not it is on.</summary>
    public HostsCategory GetSelectedCategories()
    {
        try
        {
            if (File.Exists(CategoriesPath) && int.TryParse(File.ReadAllText(CategoriesPath).Trim(), out int n))
                return (HostsCategory)n & (HostsCategory.Fakenews | HostsCategory.Gambling | HostsCategory.Porn | HostsCategory.Social);
        }
        catch { }
        return HostsCategory.None;
    }

    public void SetSelectedCategories(HostsCategory c)
    {
        try
        {
            WindowsSecurity.EnsureAdminOnlyDirectory(AdapterDns.StateDir);
            File.WriteAllText(CategoriesPath, ((int)c).ToString(System.Globalization.CultureInfo.InvariantCulture));
        }
        catch (Exception ex) { Log("Couldn't save the block categories: " + SecurityHelper.SanitizeError(ex)); }
    }

    /// <summary>
    /// Turns the block on (or refreshes it): records the adapters' DNS and the hosts file once,
    /// points the adapters at the filtering DNS and writes the categories' block. A failure on a
    /// fresh apply puts everything back.
    /// </summary>
    public Task<bool> ApplyAsync(HostsCategory c, CancellationToken ct) => Task.Run(() =>
    {
        lock (Gate)
        {
            if (AdapterDns.IsDomainJoined())
            {
                Log("This PC is domain-joined — its DNS is managed by an organization, so it was left alone.");
                return false;
            }
            var adapters = AdapterDns.Active();
            if (adapters.Count == 0)
            {
                Log("No active network adapter with a gateway — nothing changed.");
                return false;
            }

            var state = DnsChangeState.Load(StatePath);
            bool fresh = state == null;
            if (state == null)
            {
                state = new DnsChangeState { SnapshotUtc = DateTime.UtcNow };
                try
                {
                    WindowsSecurity.EnsureAdminOnlyDirectory(AdapterDns.StateDir);
                    if (File.Exists(_hostsPath)) File.Copy(_hostsPath, BackupPath, true);
                }
                catch { }
            }
            // The "before" is written ahead of any change: taken afterwards it would record ours.
            // An adapter first seen on a refresh gets its own.
            foreach (var nic in adapters)
                if (!state.Adapters.Any(p => string.Equals(p.Guid, nic.Id, StringComparison.OrdinalIgnoreCase)))
                    state.Adapters.Add(AdapterDns.Capture(nic));
            if (!state.Save(StatePath))
            {
                Log("Couldn't record the current DNS, so nothing was changed.");
                return false;
            }

            bool ok = !ct.IsCancellationRequested;
            foreach (var nic in adapters)
            {
                if (!ok) break;
                var name = AdapterDns.SafeName(nic.Name);
                ok = AdapterDns.SetStatic(name, BlockServers);
                Log(ok ? $"  {name}: DNS set to AdGuard ({string.Join(", ", BlockServers)})"
                       : $"  {name}: Windows refused the DNS change");
            }
            if (ok && !ct.IsCancellationRequested) ok = WriteBlock(c);
            else ok = false;
            AdapterDns.FlushCache();

            if (ok) { Log("Ad-blocking DNS is on."); return true; }
            // A fresh apply that failed part-way is undone; a refresh keeps the earlier "before".
            if (fresh) RevertLocked();
            return false;
        }
    });

    /// <summary>
    /// Puts the adapters' recorded DNS back and removes our block from the hosts file. The record
    /// is kept when any step fails, so a later revert can retry.
    /// </summary>
    public bool Revert()
    {
        lock (Gate) return RevertLocked();
    }

    private bool RevertLocked()
    {
        bool ok = true;
        var state = DnsChangeState.Load(StatePath);
        if (state != null)
            foreach (var prior in state.Adapters)
                ok &= AdapterDns.Restore(prior, Log);
        ok &= RemoveBlock();
        AdapterDns.FlushCache();
        if (ok)
        {
            try { File.Delete(StatePath); } catch { ok = false; }
            Log(ok ? "Ad-blocking DNS is off; the earlier DNS is back." : "Couldn't clear the DNS block's record.");
        }
        else Log("Ad-blocking DNS was not fully undone — the record is kept to retry.");
        return ok;
    }

    /// <summary>
    /// Startup self-heal: leaves exactly one well-formed block of ours while the block is on and
    /// none while it is off (a crash, an older build or an editor may have left two, half of one,
    /// or one behind). A hosts file that vanished while the block was on comes back from the copy
    /// taken before the first change. Writes only when something is wrong.
    /// </summary>
    public void RepairHostsFile()
    {
        if (RecoveryMode.Suppressed(RecoveryWriter.HostsFileRepair)) return;
        lock (Gate)
        {
            try
            {
                bool applied = IsApplied();
                if (!File.Exists(_hostsPath) && applied && File.Exists(BackupPath))
                    File.Copy(BackupPath, _hostsPath);
                var lines = ReadLines();
                var user = StripBlocks(lines);
                var wanted = applied ? WithBlock(user, DomainsFor(GetSelectedCategories())) : user;
                if (wanted.SequenceEqual(lines)) return;
                WriteLines(wanted);
                Log("Hosts file repaired: our block was rewritten, your own lines kept.");
            }
            catch (Exception ex) { Log("Hosts file repair skipped: " + SecurityHelper.SanitizeError(ex)); }
        }
    }

    /// <summary>Writes one block of our entries for the categories (none for no category), replacing any earlier one.</summary>
    internal bool WriteBlock(HostsCategory c)
    {
        try
        {
            var domains = DomainsFor(c);
            WriteLines(WithBlock(StripBlocks(ReadLines()), domains));
            Log(domains.Count == 0 ? "  hosts file: no category chosen" : $"  hosts file: {domains.Count} entries blocked ({c})");
            return true;
        }
        catch (Exception ex)
        {
            Log("Couldn't write the hosts file: " + SecurityHelper.SanitizeError(ex));
            return false;
        }
    }

    /// <summary>Removes our block from the hosts file, every other line kept as it was.</summary>
    internal bool RemoveBlock()
    {
        try
        {
            if (!File.Exists(_hostsPath)) return true;
            var lines = ReadLines();
            var user = StripBlocks(lines);
            if (user.Count != lines.Count) WriteLines(user);
            return true;
        }
        catch (Exception ex)
        {
            Log("Couldn't remove our entries from the hosts file: " + SecurityHelper.SanitizeError(ex));
            return false;
        }
    }

    /// <summary>The lines outside our markers. A start marker with no end drops only itself and
    /// the block entries right after it, never a user line.</summary>
    private static List<string> StripBlocks(List<string> lines)
    {
        var kept = new List<string>();
        for (int i = 0; i < lines.Count; i++)
        {
            var line = lines[i].Trim();
            if (line.StartsWith(EndPrefix, StringComparison.OrdinalIgnoreCase)) continue;
            if (!line.StartsWith(StartPrefix, StringComparison.OrdinalIgnoreCase)) { kept.Add(lines[i]); continue; }
            int end = lines.FindIndex(i + 1, l => l.Trim().StartsWith(EndPrefix, StringComparison.OrdinalIgnoreCase));
            if (end >= 0) { i = end; continue; }
            while (i + 1 < lines.Count && lines[i + 1].TrimStart().StartsWith("0.0.0.0 ", StringComparison.Ordinal)) i++;
        }
        return kept;
    }

    private static List<string> WithBlock(List<string> user, List<string> domains)
    {
        if (domains.Count == 0) return user;
        var all = new List<string>(user) { StartMarker };
        all.AddRange(domains.Select(d => "0.0.0.0 " + d));
        all.Add(EndMarker);
        return all;
    }

    /// <summary>The built-in domains of the chosen categories, each once.</summary>
    internal static List<string> DomainsFor(HostsCategory c)
    {
        var domains = new List<string>();
        if (c == HostsCategory.None) return domains;
        using var stream = typeof(HostsBlockService).Assembly.GetManifestResourceStream(ListResource);
        if (stream == null) return domains;
        using var reader = new StreamReader(stream);
        bool take = false;
        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            if (line[0] == '[')
            {
                take = Enum.TryParse<HostsCategory>(line.Trim('[', ']'), out var cat) && cat != HostsCategory.None && c.HasFlag(cat);
                continue;
            }
            if (take && !domains.Contains(line, StringComparer.OrdinalIgnoreCase)) domains.Add(line);
        }
        return domains;
    }

    private List<string> ReadLines()
    {
        if (!File.Exists(_hostsPath)) return new List<string>();
        var lines = File.ReadAllText(_hostsPath).Replace("\r\n", "\n").Split('\n').ToList();
        // A file ending in a newline splits into one empty last piece, which is no line.
        if (lines.Count > 0 && lines[^1].Length == 0) lines.RemoveAt(lines.Count - 1);
        return lines;
    }

    private void WriteLines(List<string> lines)
    {
        // Some tools mark the hosts file read-only to guard it; the mark is put back afterwards.
        var info = new FileInfo(_hostsPath);
        bool readOnly = info.Exists && info.IsReadOnly;
        if (readOnly) info.IsReadOnly = false;
        try
        {
            File.WriteAllText(_hostsPath, lines.Count == 0 ? "" : string.Join("\r\n", lines) + "\r\n", new UTF8Encoding(false));
        }
        finally { if (readOnly) info.IsReadOnly = true; }
    }
}
