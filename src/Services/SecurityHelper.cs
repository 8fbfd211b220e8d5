using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TelneVia.Services;

/// <summary>
/// The app's shared security rules: the HTTP client every API call goes through, trusted-host
/// checks, bounded JSON reading, error text without user paths, DPAPI encryption at rest, file
/// hashes and Authenticode, and the offline-grace limit of the cached licence.
/// </summary>
public static class SecurityHelper
{
    /// <summary>How long a paid licence keeps working without a successful online check
    /// ("Paid features kept 7 days offline"). Exactly seven days still counts as within it.</summary>
    internal static readonly TimeSpan OfflineGrace = TimeSpan.FromDays(7);

    // A last_check stamp further ahead of the clock than this can only come from a clock set back
    // or an edited file; it must not stretch the offline limit.
    private static readonly TimeSpan MaxClockAhead = TimeSpan.FromDays(1);

    // Ties DPAPI blobs to this app: another program of the same user can't unprotect them without it.
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("TelneVia.DataAtRest.v1");

    // One id per app run for the API's session header; random, so it carries nothing of the machine.
    private static readonly string SessionId = Guid.NewGuid().ToString("N");

    // A Windows user-profile folder name inside a message ("C:\Users\<name>\…").
    private static readonly Regex UserProfileSegment = new(
        @"(\\Users\\)[^\\/'""\r\n]+", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>Hosts the in-app update may be checked and downloaded from; each one also
    /// trusts its subdomains.</summary>
    public static string[] TrustedDomains => new[] { "vendor.example" };

    /// <summary>The subject name (CN) on the official installer's Authenticode certificate.
    /// Empty until the publisher identity is configured; the publisher gate is enforced only
    /// once it is set.</summary>
    public const string PublisherName = "";

    /// <summary>True only when a publisher identity is configured for the Authenticode gate.</summary>
    public static bool OfficialPublisherConfigured => !string.IsNullOrWhiteSpace(PublisherName);

    /// <summary>Parser limits for every JSON document read from disk or the network.</summary>
    public static JsonDocumentOptions SafeJsonDocOptions => new()
    {
        MaxDepth = 32,
        AllowTrailingCommas = false,
        CommentHandling = JsonCommentHandling.Disallow,
    };

    /// <summary>Serializer options with the same depth limit, for typed loads.</summary>
    public static JsonSerializerOptions SafeJsonOptions { get; } = new() { MaxDepth = 32 };

    /// <summary>
    /// The shared API client. Responses are decompressed and buffered up to
    /// <paramref name="maxResponseBytes"/>; the system proxy is used. With
    /// <paramref name="requireSessionHeader"/> each request carries this run's session id, with
    /// <paramref name="identifiesAsBrowser"/> a browser user agent instead of the app's own, and
    /// redirects are followed only when <paramref name="followRedirects"/> is set (never from
    /// https down to http).
    /// </summary>
    public static HttpClient CreateApiHttpClient(int timeoutSeconds, bool requireSessionHeader = true,
        long maxResponseBytes = 1024 * 1024, bool followRedirects = false, bool identifiesAsBrowser = false)
    {
        var handler = new HttpClientHandler
        {
            AllowAutoRedirect = followRedirects,
            AutomaticDecompression = DecompressionMethods.All,
        };
        var http = new HttpClient(handler)
        {
            Timeout = TimeSpan.FromSeconds(timeoutSeconds),
            MaxResponseContentBufferSize = maxResponseBytes,
        };
        if (identifiesAsBrowser)
            http.DefaultRequestHeaders.UserAgent.ParseAdd("Mozilla/5.0 (Windows NT 10.0; Win64; x64)");
        else
        {
            var app = typeof(SecurityHelper).Assembly.GetName();
            http.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(
                app.Name ?? "App", app.Version?.ToString(3) ?? "0.0.0"));
        }
        if (requireSessionHeader) http.DefaultRequestHeaders.Add("X-Session-Id", SessionId);
        return http;
    }

    /// <summary>
    /// True when <paramref name="host"/> is one of <paramref name="hosts"/> or a subdomain of
    /// one. A look-alike ("evilvendor.example", "vendor.example.evil.test") is not trusted, and
    /// neither is a missing host.
    /// </summary>
    public static bool IsHostTrusted(string? host, IEnumerable<string> hosts)
    {
        if (string.IsNullOrWhiteSpace(host)) return false;
        // A fully qualified name may end in a dot; it names the same host.
        var h = host.Trim().TrimEnd('.');
        if (h.Length == 0) return false;
        foreach (var trusted in hosts)
        {
            var t = (trusted ?? "").Trim().TrimEnd('.');
            if (t.Length == 0) continue;
            if (h.Equals(t, StringComparison.OrdinalIgnoreCase)
                || h.EndsWith("." + t, StringComparison.OrdinalIgnoreCase))
                return true;
        }
        return false;
    }

    /// <summary>Throws when <paramref name="json"/> is larger than <paramref name="maxBytes"/>
    /// bytes of UTF-8, so an oversized body or file is refused before it is parsed.</summary>
    public static void ValidateJsonSize(string? json, int maxBytes = 1024 * 1024)
    {
        if (json is null) return;
        if (json.Length > maxBytes || Encoding.UTF8.GetByteCount(json) > maxBytes)
            throw new InvalidDataException($"JSON exceeds the {maxBytes}-byte limit.");
    }

    /// <summary>
    /// The exception's message on one line, with the name of any user-profile folder removed and
    /// no closing full stop (callers add their own punctuation).
    /// </summary>
    public static string SanitizeError(Exception ex)
    {
        var msg = (ex?.Message ?? "").Replace("\r", " ").Replace("\n", " ").Trim();
        msg = UserProfileSegment.Replace(msg, "$1…");
        msg = msg.TrimEnd('.', ' ');
        return msg.Length > 0 ? msg : ex?.GetType().Name ?? "Unknown error";
    }

    /// <summary>
    /// True when a debugger is attached: a managed one, or a native or remote one as Windows
    /// reports it.
    /// </summary>
    public static bool IsDebuggerDetected()
    {
        if (Debugger.IsAttached) return true;
        try
        {
            if (IsDebuggerPresent()) return true;
            using var self = Process.GetCurrentProcess();
            bool remote = false;
            return CheckRemoteDebuggerPresent(self.Handle, ref remote) && remote;
        }
        catch { return false; }
    }

    /// <summary>
    /// True once the offline grace is used up: the last successful check is more than seven days
    /// ago, the stamp is missing or unreadable, or it lies ahead of the clock by more than a day.
    /// </summary>
    public static bool IsOfflineGraceExpired(string? lastCheckRaw)
    {
        // Written with the round-trip "o" format; a value without an offset reads as UTC, as in
        // LicenseManager.ParseStoredUtc.
        if (string.IsNullOrWhiteSpace(lastCheckRaw)
            || !DateTime.TryParse(lastCheckRaw.Trim(), CultureInfo.InvariantCulture,
                DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var last))
            return true;
        var age = DateTime.UtcNow - last;
        return age > OfflineGrace || age < -MaxClockAhead;
    }

    /// <summary>The SHA-256 of a raw machine id, as lower-case hex. The raw id never leaves the
    /// machine; this is what the server stores and compares.</summary>
    public static string HashMachineId(string raw)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(raw ?? "")));

    /// <summary>
    /// The client token is not recovered from its obfuscated form in this build: no token is
    /// returned, and requests go out without one.
    /// </summary>
    public static string DeobfuscateToken(byte[] obfuscated) => "";

    /// <summary>DPAPI-encrypts <paramref name="s"/> for the current Windows user.</summary>
    public static byte[] DpapiEncrypt(string s)
        => ProtectedData.Protect(Encoding.UTF8.GetBytes(s), Entropy, DataProtectionScope.CurrentUser);

    /// <summary>Decrypts a blob written by <see cref="DpapiEncrypt"/>; throws when it was written
    /// by another user, another machine or is damaged.</summary>
    public static string DpapiDecrypt(byte[] data)
        => Encoding.UTF8.GetString(ProtectedData.Unprotect(data, Entropy, DataProtectionScope.CurrentUser));

    /// <summary>Reads and decrypts a file written by <see cref="WriteEncryptedFile"/>.</summary>
    public static string ReadEncryptedFile(string path) => DpapiDecrypt(File.ReadAllBytes(path));

    /// <summary>Encrypts <paramref name="contents"/> and writes it through a temp file moved
    /// into place, so a failed write leaves the previous file whole.</summary>
    public static void WriteEncryptedFile(string path, string contents)
    {
        var tmp = path + ".tmp";
        File.WriteAllBytes(tmp, DpapiEncrypt(contents));
        File.Move(tmp, path, overwrite: true);
    }

    /// <summary>True when the file's SHA-256 equals <paramref name="sha256"/> (hex, any case).
    /// A blank expected hash, a missing or unreadable file is a mismatch.</summary>
    public static bool VerifyFileHash(string path, string sha256)
    {
        try
        {
            var expected = (sha256 ?? "").Trim();
            if (expected.Length != 64) return false;
            byte[] want = Convert.FromHexString(expected);
            using var fs = File.OpenRead(path);
            return CryptographicOperations.FixedTimeEquals(SHA256.HashData(fs), want);
        }
        catch { return false; }
    }

    /// <summary>
    /// True when Windows trusts the file's embedded Authenticode signature and, when given, the
    /// signer's certificate carries the subject name <paramref name="publisher"/> and the
    /// thumbprint <paramref name="thumbprint"/>.
    /// </summary>
    public static bool VerifyAuthenticode(string path, string publisher, string thumbprint)
    {
        if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return false;
        if (!WinTrustVerified(path)) return false;
        if (string.IsNullOrWhiteSpace(publisher) && string.IsNullOrWhiteSpace(thumbprint)) return true;
        try
        {
            // .NET has no replacement for reading a signed file's signer certificate yet.
#pragma warning disable SYSLIB0057
            using var signer = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            if (!string.IsNullOrWhiteSpace(publisher) && !string.Equals(
                    signer.GetNameInfo(X509NameType.SimpleName, false), publisher.Trim(),
                    StringComparison.OrdinalIgnoreCase))
                return false;
            return string.IsNullOrWhiteSpace(thumbprint) || string.Equals(signer.Thumbprint,
                thumbprint.Replace(" ", "").Trim(), StringComparison.OrdinalIgnoreCase);
        }
        catch { return false; }
    }

    private static readonly Lazy<string> _selfIntegrity = new(() =>
    {
        try
        {
            var file = typeof(SecurityHelper).Assembly.Location;
            if (string.IsNullOrEmpty(file)) file = Environment.ProcessPath ?? "";
            using var fs = File.OpenRead(file);
            return Convert.ToHexStringLower(SHA256.HashData(fs));
        }
        catch { return ""; }
    });

    /// <summary>The SHA-256 of the running program file, sent with a licence check so the
    /// server can tell a published build from a modified one; empty when it can't be read.</summary>
    public static string SelfIntegrity() => _selfIntegrity.Value;

    // ── WinVerifyTrust ───────────────────────────────────────────────
    private static bool WinTrustVerified(string path)
    {
        IntPtr pathPtr = IntPtr.Zero, fileInfo = IntPtr.Zero;
        try
        {
            pathPtr = Marshal.StringToHGlobalUni(path);
            var file = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = pathPtr,
            };
            fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            Marshal.StructureToPtr(file, fileInfo, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_NONE,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = fileInfo,
                dwStateAction = WTD_STATEACTION_VERIFY,
            };
            var action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
            int result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            // The state handle is released with a second call, whatever the verdict.
            data.dwStateAction = WTD_STATEACTION_CLOSE;
            WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            return result == 0;
        }
        catch { return false; }
        finally
        {
            if (fileInfo != IntPtr.Zero) Marshal.FreeHGlobal(fileInfo);
            if (pathPtr != IntPtr.Zero) Marshal.FreeHGlobal(pathPtr);
        }
    }

    private static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
    private const uint WTD_UI_NONE = 2;
    private const uint WTD_REVOKE_NONE = 0;
    private const uint WTD_CHOICE_FILE = 1;
    private const uint WTD_STATEACTION_VERIFY = 1;
    private const uint WTD_STATEACTION_CLOSE = 2;

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public IntPtr pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll")]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

    [DllImport("kernel32.dll")]
    private static extern bool IsDebuggerPresent();

    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, ref bool isDebuggerPresent);
}
