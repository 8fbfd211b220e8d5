using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Installs the drivers Windows Update lists only as a manual ("browse-only") download. The
/// catalogue (<see cref="CatalogService"/>) is asked about each device's hardware id; where it
/// names a download with its SHA-256, the file is fetched into an admin-only cache, checked
/// against that hash and installed: a driver package (.cab or .zip) with pnputil, a vendor MSI
/// silently. A driver the catalogue has no installable entry for is counted in
/// <see cref="LastCouldNotSearchCount"/>, not as a failure, and keeps its manufacturer link.
/// </summary>
public sealed class CatalogDriverService
{
    // Driver packages run to hundreds of MB (graphics), so downloads get their own client with a
    // long timeout; the body is streamed to disk, never buffered.
    private static readonly HttpClient _http =
        SecurityHelper.CreateApiHttpClient(timeoutSeconds: 1800, requireSessionHeader: false, followRedirects: true);

    private static string CacheDir => Path.Combine(WindowsSecurity.ProtectedDataRoot, "DriverCache");

    public event Action<string>? OnLog;

    /// <summary>How many drivers of the last install had no installable catalogue entry.</summary>
    public int LastCouldNotSearchCount { get; private set; }

    public CatalogDriverService()
    {
        // A package left by an earlier run is never reused (each install downloads afresh and
        // checks the hash), so the old cache is swept at start.
        if (RecoveryMode.Suppressed(RecoveryWriter.CatalogCacheSweep)) return;
        try
        {
            if (Directory.Exists(CacheDir)) Directory.Delete(CacheDir, recursive: true);
            WindowsSecurity.EnsureAdminOnlyDirectory(CacheDir);
        }
        catch { }
    }

    private void Log(string msg) => OnLog?.Invoke(msg);

    /// <summary>
    /// Looks <paramref name="drivers"/> up in the catalogue and installs each one it has a
    /// verified download for. Drivers sharing a hardware id share one package. Returns the
    /// installs the installer reported ok and those that failed; drivers not in the catalogue
    /// are in neither count.
    /// </summary>
    public async Task<(int succeeded, int failed)> InstallBrowseOnlyDriversAsync(
        List<DriverInfo> drivers, IProgress<(string status, int percentComplete)>? progress, CancellationToken ct)
    {
        LastCouldNotSearchCount = 0;
        // Asked by the hardware id the Windows Update offer names, else the device's most
        // specific one.
        var byHwid = new Dictionary<string, List<DriverInfo>>(StringComparer.OrdinalIgnoreCase);
        foreach (var d in drivers)
        {
            var hwid = HwidPrefix(d.WuDriverHardwareId ?? d.HardwareIds.FirstOrDefault());
            if (hwid.Length == 0) { LastCouldNotSearchCount++; continue; }
            if (!byHwid.TryGetValue(hwid, out var group)) byHwid[hwid] = group = new();
            group.Add(d);
        }
        if (byHwid.Count == 0) return (0, 0);

        progress?.Report(("Looking the drivers up in the catalog…", 0));
        var asked = byHwid.Select(kv => new CatalogService.InventoryDriver
        {
            hwid_prefix = kv.Key,
            @class = kv.Value[0].DeviceClass,
            version = kv.Value[0].CurrentVersion,
        }).ToList();
        var response = await CatalogService.CheckAsync(MainWindow.VERSION, null, asked, null, ct);
        ct.ThrowIfCancellationRequested();
        int total = byHwid.Values.Sum(g => g.Count);
        if (response == null)
        {
            // Not an answer that they aren't there: these count as failed, rows left as they were.
            Log("  The driver catalog didn't answer, so nothing was downloaded.");
            return (0, total);
        }

        int succeeded = 0, failed = 0, done = 0;
        foreach (var (hwid, group) in byHwid)
        {
            ct.ThrowIfCancellationRequested();
            var item = response.Results.FirstOrDefault(r =>
                r.Kind.Equals("driver", StringComparison.OrdinalIgnoreCase)
                && r.Id.Equals(hwid, StringComparison.OrdinalIgnoreCase)
                && r.AutoInstallable
                && !string.IsNullOrEmpty(r.DownloadUrl) && !string.IsNullOrEmpty(r.Sha256)
                && (r.InstallMethod.Equals("pnputil", StringComparison.OrdinalIgnoreCase)
                    || r.InstallMethod.Equals("msi", StringComparison.OrdinalIgnoreCase)));
            if (item == null)
            {
                LastCouldNotSearchCount += group.Count;
                Log($"  {group[0].DeviceName}: not in the catalog — get it from the manufacturer.");
                done += group.Count;
                continue;
            }

            progress?.Report(($"Downloading {group[0].DeviceName}…", done * 100 / total));
            foreach (var d in group) d.Status = DriverUpdateStatus.Downloading;
            bool ok = await InstallItemAsync(item, group[0].DeviceName, group, ct);
            foreach (var d in group)
                d.Status = ok ? DriverUpdateStatus.Updated : DriverUpdateStatus.Failed;
            if (ok) succeeded += group.Count; else failed += group.Count;
            done += group.Count;
        }

        progress?.Report(("Complete", 100));
        Log($"  Catalog results: {succeeded} installed, {failed} failed"
            + (LastCouldNotSearchCount > 0 ? $", {LastCouldNotSearchCount} not in the catalog" : ""));
        return (succeeded, failed);
    }

    /// <summary>
    /// The hardware id up to its device part: "PCI\VEN_8086&amp;DEV_15F3&amp;SUBSYS_…&amp;REV_03"
    /// gives "PCI\VEN_8086&amp;DEV_15F3", so the subsystem and revision that identify this one
    /// machine are not sent. "" for none.
    /// </summary>
    internal static string HwidPrefix(string? hwid)
    {
        var id = (hwid ?? "").Trim();
        foreach (var tail in new[] { "&SUBSYS_", "&REV_" })
        {
            int at = id.IndexOf(tail, StringComparison.OrdinalIgnoreCase);
            if (at > 0) id = id[..at];
        }
        return id;
    }

    private async Task<bool> InstallItemAsync(CatalogItem item, string name, List<DriverInfo> group, CancellationToken ct)
    {
        if (!Uri.TryCreate(item.DownloadUrl, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps)
        {
            Log($"  {name}: the catalog's download isn't an https link — not installed.");
            return false;
        }
        string work = Path.Combine(CacheDir, Guid.NewGuid().ToString("N"));
        try
        {
            // Secured right before writing: nothing but an administrator may swap the file
            // between the hash check and the install.
            WindowsSecurity.EnsureAdminOnlyDirectory(work);
            bool msi = item.InstallMethod.Equals("msi", StringComparison.OrdinalIgnoreCase);
            // A fixed name, so the server's URL never decides where the file lands.
            string file = Path.Combine(work, msi ? "package.msi" : "package");
            using (var resp = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct))
            {
                resp.EnsureSuccessStatusCode();
                await using var body = await resp.Content.ReadAsStreamAsync(ct);
                await using var fs = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                await body.CopyToAsync(fs, ct);
            }
            if (!await Task.Run(() => SecurityHelper.VerifyFileHash(file, item.Sha256!), ct))
            {
                Log($"  {name}: the download doesn't match the catalog's SHA-256 — not installed.");
                return false;
            }

            foreach (var d in group) d.Status = DriverUpdateStatus.Installing;
            int code;
            if (msi)
                code = await RunAsync("msiexec.exe", $"/i \"{file}\" /qn /norestart", echo: true);
            else
            {
                string dir = Path.Combine(work, "files");
                Directory.CreateDirectory(dir);
                if (!await UnpackAsync(file, dir, ct))
                {
                    Log($"  {name}: the driver package couldn't be unpacked — not installed.");
                    return false;
                }
                code = await RunAsync("pnputil.exe", $"/add-driver \"{Path.Combine(dir, "*.inf")}\" /subdirs /install", echo: true);
            }
            // 3010: installed, and Windows asks for a restart.
            bool ok = code is 0 or 3010;
            Log(ok ? $"  {name}: installed from the catalog." : $"  {name}: the installer ended with code {code}.");
            return ok;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            Log($"  {name}: {SecurityHelper.SanitizeError(ex)}");
            return false;
        }
        finally
        {
            try { Directory.Delete(work, recursive: true); } catch { }
        }
    }

    // A cabinet ("MSCF") is expanded with Windows' own expand.exe, a zip ("PK") in process.
    private async Task<bool> UnpackAsync(string file, string dir, CancellationToken ct)
    {
        var magic = new byte[4];
        using (var fs = File.OpenRead(file))
            if (fs.Read(magic, 0, 4) < 4) return false;
        if (magic[0] == 'M' && magic[1] == 'S' && magic[2] == 'C' && magic[3] == 'F')
            return await RunAsync("expand.exe", $"-F:* \"{file}\" \"{dir}\"", echo: false) == 0;
        if (magic[0] == 'P' && magic[1] == 'K')
        {
            await Task.Run(() => ZipFile.ExtractToDirectory(file, dir), ct);
            return true;
        }
        return false;
    }

    private async Task<int> RunAsync(string tool, string args, bool echo)
    {
        var psi = new ProcessStartInfo(WindowsSecurity.SystemExecutable(tool), args)
        {
            CreateNoWindow = true, UseShellExecute = false,
            RedirectStandardOutput = true, RedirectStandardError = true,
        };
        using var p = new Process { StartInfo = psi };
        void Handle(string? data)
        {
            if (echo && !string.IsNullOrWhiteSpace(data)) Log("    " + data.Replace("\0", "").Trim());
        }
        p.OutputDataReceived += (_, e) => Handle(e.Data);
        p.ErrorDataReceived += (_, e) => Handle(e.Data);
        p.Start();
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        // Not cancellable: stopping pnputil or msiexec halfway can leave a device without a
        // working driver.
        await p.WaitForExitAsync();
        return p.ExitCode;
    }
}
