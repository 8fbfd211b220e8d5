/*
 * Builds a JSON request describing the running version and an optional inventory, posts it to a
 * catalog endpoint, and maps the JSON reply into a CatalogResponse of CatalogItem rows. CheckAsync
 * puts the optional apps, drivers and GPU id into an inventory dictionary, wraps it with the
 * version, licence token and machine hash, then reads the reply field by field through the Str and
 * StrN helpers. Any exception along the way yields null rather than a partial result. A separate
 * property writes a "1" or "0" opt-in flag file under local application data, and HashName gives
 * callers a lowercase SHA-256 hex string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace TelneVia.Services;

/// <summary>
/// Catalog client. Calls POST /catalog/check and returns a typed list of
/// (Kind, Status, …) rows. Also owns the "Share my anonymised inventory"
/// opt-in flag persisted at <c>%LOCALAPPDATA%\BRUTAL\catalog_inventory.txt</c>.
/// </summary>
public static class CatalogService
{
    /// <summary>
    /// One client is shared by every call, so its connections are reused; its settings come from
    /// SecurityHelper.
    /// </summary>
    private static readonly HttpClient _http = SecurityHelper.CreateApiHttpClient(15, true, 1048576L, true, false);

    // ── "Share my inventory" setting ─────────────────────────────────
    private static string FlagFile => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "BRUTAL", "catalog_inventory.txt");

    /// <summary>
    /// Master switch for the inventory-sending path. Always reports off;
    /// the setter still persists the chosen value to the flag file.
    /// </summary>
    public static bool InventoryUploadEnabled
    {
        get => false;
        set
        {
            try
            {
                // Creating the folder first lets the write succeed on first use; failures in
                // either step are swallowed, so the setter never throws.
                Directory.CreateDirectory(Path.GetDirectoryName(FlagFile)!);
                File.WriteAllText(FlagFile, value ? "1" : "0");
            }
            catch { }
        }
    }

    /// <summary>Lowercase SHA-256 hex of <paramref name="s"/>.</summary>
    public static string HashName(string s) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(s ?? ""))).ToLowerInvariant();

    /// <summary>
    /// Property names are lowercase with underscores because JsonSerializer writes them unchanged,
    /// which gives the wire field names.
    /// </summary>
    public class InventoryApp
    {
        public string winget_id  { get; set; } = "";
        public string name_hash  { get; set; } = "";
        public string version    { get; set; } = "";
    }
    public class InventoryDriver
    {
        public string hwid_prefix { get; set; } = "";
        /// <summary>
        /// The @ prefix lets the reserved word be used as a property name; it serializes as
        /// "class".
        /// </summary>
        public string @class      { get; set; } = "";
        public string version     { get; set; } = "";
    }

    /// <summary>Call <c>POST /catalog/check</c>. Returns null on any
    /// failure (offline, 5xx, malformed) - the caller decides how to
    /// surface that (toast / log / status chip).</summary>
    public static async Task<CatalogResponse?> CheckAsync(
        string currentVersion,
        IEnumerable<InventoryApp>?     apps,
        IEnumerable<InventoryDriver>?  drivers,
        string? gpuPciDeviceId,
        System.Threading.CancellationToken ct = default)
    {
        try
        {
            // The "self" entry is always present, so the inventory is never empty even when every
            // optional input is null.
            var inventory = new System.Collections.Generic.Dictionary<string, object?>
            {
                ["self"] = new { version = currentVersion }
            };

            if (apps != null) inventory["apps"] = apps;
            if (drivers != null) inventory["drivers"] = drivers;
            // A null or empty GPU id leaves out the "gpu" key entirely rather than sending an
            // empty value.
            if (!string.IsNullOrEmpty(gpuPciDeviceId))
                inventory["gpu"] = new { device_id = gpuPciDeviceId };

            // The anonymous object's member names become the JSON keys, so currentVersion is sent
            // both at the top level and inside inventory.self.
            var payload = JsonSerializer.Serialize(new
            {
                version = currentVersion,
                licence_key = MainWindow.AUTH_TOKEN,
                machine_hash = MachineIdentity.HashForNonLicenceUse(),
                channel = "stable",
                inventory
            });

            using var req = new HttpRequestMessage(HttpMethod.Post,
                "https://api.vendor.example/catalog/check");
            req.Content = new StringContent(payload, Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct);
            // A non-success status returns null before the body is read.
            if (!resp.IsSuccessStatusCode) return null;

            var body = await resp.Content.ReadAsStringAsync(ct);
            // The body is checked against the same size limit the client was built with, before it
            // is parsed.
            SecurityHelper.ValidateJsonSize(body, 1048576);
            using var doc = JsonDocument.Parse(body, SecurityHelper.SafeJsonDocOptions);
            var root = doc.RootElement;

            // TryGetInt32 returns false for a number outside the Int32 range, so a catalog_version
            // of 3000000000 gives 0; a non-number value throws instead, and the outer catch
            // returns null.
            var r = new CatalogResponse
            {
                CatalogVersion = root.TryGetProperty("catalog_version", out var cv)
                                 && cv.TryGetInt32(out var ni) ? ni : 0,
                BuiltAt = root.TryGetProperty("catalog_built_at", out var ba)
                          ? ba.GetString() : null,
            };

            // A missing or non-array results value leaves Results empty, but a response is still
            // returned.
            if (root.TryGetProperty("results", out var results)
                && results.ValueKind == JsonValueKind.Array)
            {
                foreach (var it in results.EnumerateArray())
                {
                    // AutoInstallable is true only for a JSON true literal, so the string "true"
                    // or the number 1 gives false. InstallMethod becomes "manual" when the key is
                    // absent or JSON null, and size_bytes or confidence fall back to zero when
                    // they are out of range.
                    var item = new CatalogItem
                    {
                        Kind             = Str(it, "kind"),
                        Id               = Str(it, "id"),
                        Name             = Str(it, "name"),
                        Status           = Str(it, "status"),
                        Reason           = StrN(it, "reason"),
                        InstalledVersion = StrN(it, "installed_version"),
                        LatestVersion    = StrN(it, "latest_version"),
                        DownloadUrl      = StrN(it, "download_url"),
                        Sha256           = StrN(it, "sha256"),
                        SizeBytes        = it.TryGetProperty("size_bytes", out var sz)
                                       && sz.TryGetInt64(out var nsz) ? nsz : 0L,
                        AutoInstallable  = it.TryGetProperty("auto_installable", out var aa)
                                       && aa.ValueKind == JsonValueKind.True,
                        InstallMethod    = it.TryGetProperty("install_method", out var im)
                                       ? (im.GetString() ?? "manual") : "manual",
                        Source           = StrN(it, "source"),
                        Confidence       = it.TryGetProperty("confidence", out var cf)
                                       && cf.TryGetDouble(out var nc) ? nc : 0.0,
                    };
                    if (it.TryGetProperty("notes", out var notes)
                        && notes.ValueKind == JsonValueKind.Array)
                    {
                        foreach (var n in notes.EnumerateArray())
                        {
                            var s = n.GetString();
                            // Null and empty note strings are skipped, so Notes holds only
                            // non-empty text.
                            if (!string.IsNullOrEmpty(s)) item.Notes.Add(s);
                        }
                    }
                    r.Results.Add(item);
                }
            }
            return r;
        }
        catch { return null; }
    }

    /// <summary>
    /// Gives "" when the property is absent or JSON null; a number or other non-string kind makes
    /// GetString throw, which ends the whole CheckAsync call with null.
    /// </summary>
    private static string Str(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) ? (v.GetString() ?? "") : "";
    /// <summary>
    /// Checks the kind first, so any non-string value, null included, becomes null without
    /// throwing.
    /// </summary>
    private static string? StrN(JsonElement e, string p) =>
        e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
}
