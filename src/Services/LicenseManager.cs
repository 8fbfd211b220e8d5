using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using TelneVia.Models;

namespace TelneVia.Services
{
    public class LicenseManager
    {
        public LicenseInfo License { get; private set; } = new();
        private readonly string _apiUrl;
        private readonly string _authToken;
        private readonly string _dataDir;
        private readonly string _licFile;
        private readonly HttpClient _http;
        private const int ApiTimeoutSeconds = 10;

        /// <summary>The tag VerifyOnlineAsync returns when this PC's machine id cannot
        /// be read yet.</summary>
        public const string VerifyDeferred = "DEFERRED";

        /// <summary>The text of the worker's refusal for a key that is already active on
        /// another PC.</summary>
        internal const string AnotherPcRefusalMarker = "already active on another PC";

        /// <summary>The refusal codes the worker returns for a key that another PC
        /// holds (ADR-142). MACHINE_MISMATCH is a bound key and PLACEHOLDER_BOUND is
        /// a key held under a placeholder-era machine id — both mean the same thing
        /// in a message.</summary>
        internal const string MachineMismatchCode = "MACHINE_MISMATCH";
        internal const string PlaceholderBoundCode = "PLACEHOLDER_BOUND";

        /// <summary>The remedies the worker may name beside a refusal (ADR-150).</summary>
        internal const string RemedyAccount = "account";
        internal const string RemedySupport = "support";
        internal const string RemedyHold = "hold";

        /// <summary>The refusal for a correct key entered against the wrong email
        /// (ADR-142), and the message used when the worker sends no text of its own.</summary>
        internal const string KeyMismatchCode = "KEY_MISMATCH";
        internal const string KeyMismatchMessage =
            "That email isn't the one on this key, so nothing changed. "
            + "Sign in with the email address on the key you entered.";

        public LicenseManager(string apiUrl, string authToken)
            : this(apiUrl, authToken,
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BRUTAL"))
        {
        }

        /// <summary>Internal seam for deterministic tests: a transport (so no network is
        /// touched) and an explicit data directory (so the real license file and the
        /// local machine identity are never read or written).</summary>
        internal LicenseManager(string apiUrl, string authToken, string dataDir,
            HttpMessageHandler? transport = null)
        {
            _apiUrl = apiUrl;
            _authToken = authToken;
            _dataDir = dataDir;
            _licFile = Path.Combine(_dataDir, "brutal.lic");
            // A test transport is not disposed with the client, so the caller keeps ownership of
            // it; responses are capped at 1 MiB there.
            _http = transport == null
                ? SecurityHelper.CreateApiHttpClient(ApiTimeoutSeconds)
                : new HttpClient(transport, disposeHandler: false)
                {
                    Timeout = TimeSpan.FromSeconds(ApiTimeoutSeconds),
                    MaxResponseContentBufferSize = 1024 * 1024
                };
            // Created up front so the first save does not fail; SaveLicense creates it again in
            // case it was removed.
            Directory.CreateDirectory(_dataDir);
        }

        /// <summary>Load the locally cached license from disk</summary>
        public void LoadCachedLicense()
        {
            try
            {
                if (!File.Exists(_licFile)) return;
                var json = SecurityHelper.ReadEncryptedFile(_licFile);
                var lines = json.Split('\n', StringSplitOptions.RemoveEmptyEntries);
                string? lastCheckRaw = null;
                foreach (var line in lines)
                {
                    var parts = line.Split('=', 2);
                    if (parts.Length != 2) continue;
                    var key = parts[0].Trim();
                    var val = parts[1].Trim();
                    switch (key)
                    {
                        case "subscription_id": License.SubscriptionId = val; break;
                        case "is_pro": License.IsPro = val == "1"; break;
                        case "status": License.Status = val; break;
                        case "machine_id": License.MachineId = val; break;
                        case "expires": License.Expires = val; break;
                        case "is_founder": License.IsFounder = val == "1"; break;
                        case "founder_no": if (int.TryParse(val, out var n)) License.FounderNo = n; break;
                        case "expires_at": License.ExpiresAtUtc = ParseStoredUtc(val); break;
                        case "grace_until": License.GraceUntilUtc = ParseStoredUtc(val); break;
                        case "renew_url": License.RenewUrl = val; break;
                        case "registered_email": License.RegisteredEmail = val; break;
                        case "gpn_until": License.GpnUntil = val; break;
                        case "gpn_source": License.GpnSource = val is "play" or "other" ? val : ""; break;
                        case "machine_bound":
                            License.MachineBound = val == "1" ? true : val == "0" ? false : null;
                            break;
                        case "key_inactive": License.KeyInactive = val == "1"; break;
                        case "last_check": lastCheckRaw = val; break;
                    }
                }
                // A missing last_check leaves LastVerifiedUtc null rather than a default date.
                License.LastVerifiedUtc = ParseStoredUtc(lastCheckRaw ?? "");
                // HasGpn is recomputed from the stored end date on load, so an expired
                // grace-period-extension date reads as false even if it was true when saved.
                License.HasGpn = ParseStoredUtc(License.GpnUntil) is { } gpn && DateTime.UtcNow < gpn;
                if (License.IsProRaw)
                {
                    var now = DateTime.UtcNow;
                    // The offline limit is judged from the raw last_check text, so a missing stamp
                    // is passed as null.
                    var tooLong = SecurityHelper.IsOfflineGraceExpired(lastCheckRaw);
                    License.Type = LicenseState.ComputeProState(now, tooLong,
                        License.ExpiresAtUtc, License.GraceUntilUtc, License.HasGpn);
                    if (License.Type == LicenseType.Expired)
                    {
                        // Clearing IsPro here affects only memory; the file is not rewritten by
                        // loading.
                        License.IsPro = false;
                        License.Status = tooLong ? "OFFLINE EXPIRED" : "EXPIRED";
                    }
                    else if (License.Type == LicenseType.ProGrace)
                        License.Status = $"{License.TierName} — RENEW NOW";
                    else
                        License.Status = $"{License.TierName} ACTIVE";
                    // Legacy cache rows (pre ExpiresAtUtc) can still show "Lifetime" for
                    // gift_* keys when no end date was saved; new rows persist real dates.
                    if (string.IsNullOrEmpty(License.Expires) &&
                        (License.SubscriptionId?.StartsWith("gift_") ?? false))
                        License.Expires = "Lifetime";
                }
                else if (!string.IsNullOrEmpty(License.SubscriptionId))
                {
                    License.Type = LicenseType.Lite;
                    // Only a blank or LITE status is rewritten to FREE, so a server-set status on
                    // a free_ key is kept.
                    if (License.SubscriptionId.StartsWith("free_") &&
                        (string.IsNullOrEmpty(License.Status) || License.Status == "LITE"))
                        License.Status = "FREE";
                }
            }
            catch { }
        }

        /// <summary>Read a machine hash the way the server compares it (ADR-142).
        ///
        /// Unless the key is known to be unbound, a stored hash that is a placeholder
        /// hash or the legacy raw-id hash is presented unchanged. Otherwise today's raw
        /// id is hashed, or null is returned when it cannot be read yet.</summary>
        public static string? VerifyMachineHash(string? boundHash, string? rawMachineId,
            string? legacyRawMachineId, bool? machineBound)
        {
            var stored = (boundHash ?? "").Trim();
            // Only an explicit false from the server bypasses the stored hash; null (unknown)
            // keeps it, as does true.
            if (machineBound != false && stored.Length > 0 &&
                (MachineIdentity.IsPlaceholderHash(stored)
                    || (legacyRawMachineId != null
                        && string.Equals(stored, SecurityHelper.HashMachineId(legacyRawMachineId),
                            StringComparison.OrdinalIgnoreCase))))
            {
                return stored;
            }
            // A null result makes VerifyOnlineAsync return VerifyDeferred without any request.
            if (!MachineIdentity.TryGetRaw(rawMachineId, out var raw)) return null;
            return SecurityHelper.HashMachineId(raw);
        }

        /// <summary>The second contender at verification (ADR-143): today's hashed id,
        /// only when the first pass was refused as MACHINE_MISMATCH and today's hash
        /// differs from the one already presented.</summary>
        internal static string? VerifyFallbackHash(string? presented, string? rawMachineId, string? firstStatus)
        {
            if (!string.Equals(firstStatus, MachineMismatchCode, StringComparison.Ordinal)) return null;
            if (!MachineIdentity.TryGetRaw(rawMachineId, out var raw)) return null;
            var first = SecurityHelper.HashMachineId(raw);
            // Compared case-insensitively, so a stored hash that differs only in letter case is
            // not offered a second time.
            return string.Equals(first, (presented ?? "").Trim(), StringComparison.OrdinalIgnoreCase)
                ? null : first;
        }

        /// <summary>The machine id to store after a verify pass: the presented hash when
        /// the server reports the key as not bound, else the stored one.</summary>
        internal static string MachineIdAfterVerify(string? stored, string? presented, bool? machineBound)
            => machineBound == false && !string.IsNullOrWhiteSpace(presented)
                ? presented : stored ?? "";

        /// <summary>Whether a refusal message carries the worker's another-PC text.</summary>
        internal static bool IsAnotherPcRefusal(string? message)
            => message?.Contains(AnotherPcRefusalMarker, StringComparison.OrdinalIgnoreCase) == true;

        /// <summary>Whether a typed refusal names a key that another PC holds (ADR-142).
        /// The code is the contract; the message match stays for a worker that predates
        /// the code field.</summary>
        internal static bool IsAnotherPcRefusal(string? code, string? message)
            => code is MachineMismatchCode or PlaceholderBoundCode || IsAnotherPcRefusal(message);

        /// <summary>The machine ids an activation may retry with, in order (ADR-142):
        /// the stored placeholder hash when the key is the signed-in one, then the
        /// legacy raw-id hash.
        ///
        /// Pure: the inputs are the values captured when the activation started, so a
        /// key signed in mid-flight cannot change which ids the attempt offers.</summary>
        internal static IEnumerable<string> ActivationRetryCandidates(string? key, string? heldKey,
            string? boundHash, string? legacyRawMachineId)
        {
            var stored = (boundHash ?? "").Trim();
            // The placeholder hash is offered only for the key that was signed in when the attempt
            // began.
            if (IsHeldKey(key, heldKey) && MachineIdentity.IsPlaceholderHash(stored))
                yield return stored;
            if (legacyRawMachineId != null) yield return SecurityHelper.HashMachineId(legacyRawMachineId);
        }

        /// <summary>The next untried contender after an another-PC refusal, or null when
        /// there is nothing else to offer.</summary>
        internal static string? NextActivationRetryHash(string? code, string? message,
            IReadOnlyCollection<string> sent, string? key, string? heldKey, string? boundHash,
            string? legacyRawMachineId)
        {
            if (!IsAnotherPcRefusal(code, message)) return null;
            return ActivationRetryCandidates(key, heldKey, boundHash, legacyRawMachineId)
                .FirstOrDefault(c => !sent.Contains(c, StringComparer.OrdinalIgnoreCase));
        }

        /// <summary>Whether a presented key is the signed-in key. False whenever the
        /// presented key is empty, so null never matches null.</summary>
        internal static bool IsHeldKey(string? key, string? heldKey)
        {
            var presented = (key ?? "").Trim();
            // Both sides are trimmed and compared ordinally, so case differences make different
            // keys.
            return presented.Length > 0 && string.Equals(presented, (heldKey ?? "").Trim(), StringComparison.Ordinal);
        }

        /// <summary>A response that reached the key's machine check at all: an object
        /// that carries its tier as a string (ADR-142).</summary>
        internal static bool PassedMachineCheck(JsonElement root)
            => root.ValueKind == JsonValueKind.Object
                && root.TryGetProperty("tier", out var t)
                && t.ValueKind == JsonValueKind.String;

        /// <summary>The machine-guard code a response carries (ADR-142): verify names
        /// it in its own field, the activation machine block reuses `status`.</summary>
        private static string? RefusalCode(JsonElement root)
        {
            // The code field wins over status, so a verify body that carries both is read by its
            // code.
            if (root.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.String)
                return c.GetString();
            if (root.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String)
                return s.GetString();
            return null;
        }

        private static string? StatusOf(JsonElement root)
        {
            if (!root.TryGetProperty("status", out var s) || s.ValueKind != JsonValueKind.String)
                return null;
            return s.GetString();
        }

        /// <summary>The remedy a refusal names, or null when it names none.</summary>
        private static string? RemedyOf(JsonElement root)
        {
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("remedy", out var r) || r.ValueKind != JsonValueKind.String)
                return null;
            return r.GetString();
        }

        /// <summary>One verify POST. The request and the response are disposed on every
        /// path.</summary>
        private async Task<JsonDocument> PostVerifyAsync(string machineHash)
        {
            var body = JsonSerializer.Serialize(new
            {
                device_id = License.SubscriptionId,
                machine_id = machineHash,
                app_token = _authToken,
                integrity = SecurityHelper.SelfIntegrity()
            });
            using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiUrl}/verify")
            { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            using var resp = await _http.SendAsync(request);
            var resBody = await resp.Content.ReadAsStringAsync();
            SecurityHelper.ValidateJsonSize(resBody);
            return JsonDocument.Parse(resBody, SecurityHelper.SafeJsonDocOptions);
        }

        /// <summary>Online verification against the API</summary>
        public async Task<string> VerifyOnlineAsync(string machineId, string? legacyMachineId = null)
        {
            // Recovery mode makes no request and rewrites nothing: the cached licence stands.
            if (RecoveryMode.Suppressed(RecoveryWriter.LicenseOnlineVerify)) return VerifyDeferred;
            if (string.IsNullOrEmpty(License.SubscriptionId)) return "NO_LICENSE";
            // A bound key's stored hash is presented unchanged; otherwise today's id
            // is hashed (ADR-142).
            var hashedId = VerifyMachineHash(License.MachineId, machineId, legacyMachineId,
                License.MachineBound);
            if (hashedId == null) return VerifyDeferred;
            try
            {
                using var first = await PostVerifyAsync(hashedId);
                var root = first.RootElement;
                // ADR-143: when the stored hash was refused as a mismatch, today's hash
                // is presented once more, and its answer is used unless it is refused
                // the same way.
                var todayHash = VerifyFallbackHash(hashedId, machineId, StatusOf(root));
                // The second POST is made only when VerifyFallbackHash names a hash that differs
                // from the one just presented, so verification never sends more than two requests.
                using var second = todayHash != null ? await PostVerifyAsync(todayHash) : null;
                // A second answer replaces the first unless it is refused as MACHINE_MISMATCH
                // again; when no second request was made the first answer stands.
                var wall = second != null && StatusOf(second.RootElement) != MachineMismatchCode;
                if (wall)
                {
                    root = second!.RootElement;
                    hashedId = todayHash!;
                }

                var isPro = root.TryGetProperty("is_pro", out var ip)
                            && (ip.ValueKind == JsonValueKind.True ||
                                ip.ValueKind == JsonValueKind.False)
                            && ip.GetBoolean();
                ApplyServerFields(root, isPro);
                if (isPro && !License.ExpiresAtUtc.HasValue &&
                    (License.SubscriptionId?.StartsWith("gift_") ?? false))
                    License.Expires = "Lifetime";
                // Store the hash the server accepted on the second attempt, else
                // the one MachineIdAfterVerify chooses.
                License.MachineId = wall
                    ? hashedId
                    : MachineIdAfterVerify(License.MachineId, hashedId, License.MachineBound);
                SaveLicense();
                if (isPro) return "ACTIVE";
                return IsFreeTier(root) ? "FREE" : "EXPIRED";
            }
            catch
            {
                // IsPro here is the in-memory value after any earlier load; a failed request
                // changes nothing on disk.
                if (License.IsPro)
                {
                    // Keep the real tier; just mark the offline daily-check window.
                    License.Status = $"{License.TierName} (OFFLINE)";
                    // A non-pro license keeps its state; OFFLINE is returned either way.
                    License.Type = LicenseType.Offline;
                }
                return "OFFLINE";
            }
        }

        /// <summary>Activate a license key against the API</summary>
        public async Task<ActivationResult> ActivateAsync(string key, string machineId, string? legacyMachineId = null)
        {
            // A key entered before the id settles is refused until it can be read.
            if (!MachineIdentity.TryGetRaw(machineId, out var presentedRaw))
                return (false, "Still identifying this PC — try again in a moment.");
            var hashedId = SecurityHelper.HashMachineId(presentedRaw);
            // Snapshot the signed-in identity: the refusal arrives a round trip later,
            // and a key entered (or a session changed) in between must not revive or
            // redirect this attempt (ADR-142).
            var heldKey = License.SubscriptionId;
            var boundHash = License.MachineId;
            var sent = new List<string>();

            // The loop exits only through a return; continue is reached only when an untried retry
            // hash exists.
            while (true)
            {
                sent.Add(hashedId);
                try
                {
                    // gift_ keys are checked through the verify endpoint rather than activated.
                    var endpoint = key.StartsWith("gift_") ? "/verify" : "/activate";
                    var body = JsonSerializer.Serialize(new
                    {
                        device_id = key,
                        machine_id = hashedId,
                        app_token = _authToken
                    });
                    using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiUrl}{endpoint}");
                    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    using var resp = await _http.SendAsync(request);
                    var resBody = await resp.Content.ReadAsStringAsync();
                    SecurityHelper.ValidateJsonSize(resBody);
                    using var json = JsonDocument.Parse(resBody, SecurityHelper.SafeJsonDocOptions);
                    var root = json.RootElement;

                    var ok = false;
                    // GetBoolean throws on a non-boolean value; the catch below then reports it as
                    // a server-reach failure.
                    if (root.TryGetProperty("is_pro", out var p)) ok = p.GetBoolean();
                    if (!ok && root.TryGetProperty("success", out var s)) ok = s.GetBoolean();

                    if (ok)
                    {
                        License.RegisteredEmail = EmailAfterActivation(
                            previousKey: License.SubscriptionId, newKey: key,
                            registeredEmail: License.RegisteredEmail,
                            serverEmail: ServerEmail(root));
                        License.SubscriptionId = key;
                        License.MachineId = hashedId;
                        ApplyServerFields(root, isPro: true);
                        if (!License.ExpiresAtUtc.HasValue && key.StartsWith("gift_"))
                            License.Expires = "Lifetime";
                        SaveLicense();
                        return (true, "License activated successfully!");
                    }
                    if (IsFreeTier(root))
                    {
                        License.RegisteredEmail = EmailAfterActivation(
                            previousKey: License.SubscriptionId, newKey: key,
                            registeredEmail: License.RegisteredEmail,
                            serverEmail: ServerEmail(root));
                        License.SubscriptionId = key;
                        License.MachineId = hashedId;
                        ApplyServerFields(root, isPro: false);
                        SaveLicense();
                        return (true, "Free account activated — you're all set.");
                    }

                    var message = root.TryGetProperty("message", out var m) ? m.GetString() ?? "" : "";

                    // A signed-in key that reached the machine check is this PC's key even
                    // when it still refuses (ADR-142): keep the hash without moving the
                    // last-check stamp. Otherwise an another-PC refusal retries with the
                    // next untried contender.
                    if (PassedMachineCheck(root) && IsHeldKey(key, License.SubscriptionId))
                    {
                        License.MachineId = hashedId;
                        SaveLicense(stampCheck: false);
                    }
                    else if (NextActivationRetryHash(RefusalCode(root), message, sent,
                                 key, heldKey, boundHash, legacyMachineId) is { } candidate)
                    {
                        hashedId = candidate;
                        continue;
                    }

                    // The code and remedy are returned beside the message so callers
                    // can branch on them without inspecting the message text.
                    var refusalCode = RefusalCode(root);
                    var remedy = RemedyOf(root);
                    var status = root.TryGetProperty("status", out var stat) ? stat.GetString() ?? "" : "";

                    if (!string.IsNullOrEmpty(message)) return new ActivationResult(false, message, refusalCode, remedy);
                    if (!string.IsNullOrEmpty(status)) return new ActivationResult(false, $"Activation failed ({status}).", refusalCode, remedy);
                    return new ActivationResult(false, "Activation failed.", refusalCode, remedy);
                }
                catch (Exception ex)
                {
                    return (false, "Could not reach license server: " + SecurityHelper.SanitizeError(ex));
                }
            }
        }

        /// <summary>Step 1 of email sign-in: ask the worker to mail a 6-digit code to
        /// the address on the subscription's email-backed fingerprint.</summary>
        public async Task<(bool ok, string message)> StartAuthAsync(string email)
        {
            try
            {
                var body = JsonSerializer.Serialize(new
                {
                    email,
                    app_token = _authToken
                });
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiUrl}/auth/start");
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await _http.SendAsync(request);
                var resBody = await resp.Content.ReadAsStringAsync();
                SecurityHelper.ValidateJsonSize(resBody);
                using var json = JsonDocument.Parse(resBody, SecurityHelper.SafeJsonDocOptions);
                var root = json.RootElement;
                if (root.TryGetProperty("ok", out var ok) &&
                    (ok.ValueKind == JsonValueKind.True || ok.ValueKind == JsonValueKind.False) &&
                    ok.GetBoolean())
                    return (true, "Check your inbox for a 6-digit sign-in code.");
                var err = root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
                return (false, string.IsNullOrEmpty(err) ? "Could not send the code. Please try again." : err);
            }
            catch (Exception ex)
            {
                return (false, "Could not reach the server: " + SecurityHelper.SanitizeError(ex));
            }
        }

        /// <summary>Step 2 of email sign-in: verify the code and import the existing
        /// subscription. The server returns the license key, which is then signed in
        /// exactly the same way as a pasted one. A non-null expected key refuses any
        /// other key with KEY_MISMATCH, before anything is written (ADR-142).</summary>
        public async Task<SignInResult> SignInAsync(string email, string code, string machineId,
            string? expectedKey = null)
        {
            if (!MachineIdentity.TryGetRaw(machineId, out var presentedRaw))
                return (false, false, "Still identifying this PC — try again in a moment.");
            try
            {
                var hashedId = SecurityHelper.HashMachineId(presentedRaw);
                var expected = expectedKey?.Trim();
                var body = expected == null
                    ? JsonSerializer.Serialize(new
                    {
                        email,
                        code,
                        machine_id = hashedId,
                        app_token = _authToken
                    })
                    : JsonSerializer.Serialize(new
                    {
                        email,
                        code,
                        machine_id = hashedId,
                        app_token = _authToken,
                        expected_key = expected
                    });
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiUrl}/auth/verify");
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await _http.SendAsync(request);
                var resBody = await resp.Content.ReadAsStringAsync();
                SecurityHelper.ValidateJsonSize(resBody);
                using var json = JsonDocument.Parse(resBody, SecurityHelper.SafeJsonDocOptions);
                var root = json.RootElement;

                var ok = root.TryGetProperty("ok", out var o) &&
                         (o.ValueKind == JsonValueKind.True || o.ValueKind == JsonValueKind.False) &&
                         o.GetBoolean();
                if (!ok)
                {
                    var err = root.TryGetProperty("error", out var e) ? e.GetString() ?? "" : "";
                    // A KEY_MISMATCH refusal prefers error, then message, then the fixed text, and
                    // carries the code back to the caller.
                    if (string.Equals(RefusalCode(root), KeyMismatchCode, StringComparison.Ordinal))
                    {
                        if (string.IsNullOrEmpty(err))
                            err = root.TryGetProperty("message", out var wm) && wm.ValueKind == JsonValueKind.String
                                ? wm.GetString() ?? "" : "";
                        return new SignInResult(false, false,
                            string.IsNullOrEmpty(err) ? KeyMismatchMessage : err, KeyMismatchCode);
                    }
                    return (false, false,
                        string.IsNullOrEmpty(err) ? "That code is invalid or has expired." : err);
                }

                var key = root.TryGetProperty("key", out var k) ? k.GetString() ?? "" : "";
                if (string.IsNullOrEmpty(key))
                    return (false, false, "Server did not return a license.");
                // A returned key must equal the caller's intent, checked before a
                // single byte of state is written (ADR-136).
                if (expected != null && !string.Equals(key.Trim(), expected, StringComparison.Ordinal))
                    return new SignInResult(false, false, KeyMismatchMessage, KeyMismatchCode);

                var isPro = root.TryGetProperty("is_pro", out var ip) &&
                            (ip.ValueKind == JsonValueKind.True || ip.ValueKind == JsonValueKind.False) &&
                            ip.GetBoolean();
                License.SubscriptionId = key;
                // Sign-in always records the typed email, unlike activation, which keeps the
                // server's or drops it on a key change.
                License.RegisteredEmail = (email ?? "").Trim();
                // The presented hash is the one the server now holds this PC under.
                License.MachineId = hashedId;
                ApplyServerFields(root, isPro);
                if (isPro && !License.ExpiresAtUtc.HasValue && key.StartsWith("gift_"))
                    License.Expires = "Lifetime";
                SaveLicense();
                return (true, License.IsPro, isPro
                    ? "Pro activated — welcome back!"
                    : "You're all set. Welcome to BRUTAL Optimizer!");
            }
            catch (Exception ex)
            {
                return (false, false, "Could not reach the server: " + SecurityHelper.SanitizeError(ex));
            }
        }

        /// <summary>Project the worker's normalized verify/activate fields onto the license.
        ///
        /// Tolerant by design: every field is optional, ISO timestamps are read
        /// culture-invariantly, and "Lifetime" parses to null = no planned end (gift_).
        /// When authoritative timing is absent the legacy free/pro binary still holds so
        /// an old cache and a not-yet-migrated worker keep working.</summary>
        private void ApplyServerFields(JsonElement root, bool isPro)
        {
            if (root.TryGetProperty("is_founder", out var fo) &&
                (fo.ValueKind == JsonValueKind.True || fo.ValueKind == JsonValueKind.False))
                License.IsFounder = fo.GetBoolean();
            if (root.TryGetProperty("founder_no", out var fn) &&
                fn.ValueKind == JsonValueKind.Number && fn.TryGetInt32(out var n))
                License.FounderNo = n;
            if (root.TryGetProperty("renew_url", out var ru) && ru.ValueKind == JsonValueKind.String)
                License.RenewUrl = ru.GetString() ?? "";
            if (root.TryGetProperty("has_gpn", out var hg) &&
                (hg.ValueKind == JsonValueKind.True || hg.ValueKind == JsonValueKind.False))
                License.HasGpn = hg.GetBoolean();
            // A missing gpn_until clears the stored date, and the next line then forces HasGpn
            // false even if has_gpn said true.
            License.GpnUntil = root.TryGetProperty("gpn_until", out var gu) && gu.ValueKind == JsonValueKind.String
                ? gu.GetString() ?? ""
                : "";
            if (string.IsNullOrEmpty(License.GpnUntil))
                License.HasGpn = false;
            var gpnSource = root.TryGetProperty("gpn_source", out var gs) && gs.ValueKind == JsonValueKind.String
                ? gs.GetString()
                : null;
            License.GpnSource = gpnSource is "play" or "other" ? gpnSource : "";

            // One classification of the binding facts for every write path (ADR-142).
            (License.MachineBound, License.KeyInactive) = BindingFacts(root);

            // next_billing is the fallback end date when expires_at is absent or unparseable.
            License.ExpiresAtUtc = ParseUtc(root, "expires_at") ?? ParseUtc(root, "next_billing");
            License.GraceUntilUtc = ParseUtc(root, "grace_until");

            if (License.ExpiresAtUtc is { } displayEnd)
                License.Expires = displayEnd.ToLocalTime().ToString("yyyy-MM-dd");

            if (isPro)
            {
                var now = DateTime.UtcNow;
                // Past the grace end the key is expired unless a grace-period extension is active;
                // this is checked before the plain expiry so grace never outlives its hard stop.
                if (License.GraceUntilUtc is { } hardStop && now > hardStop && !License.HasGpn)
                {
                    License.IsPro = false;
                    License.Type = LicenseType.Expired;
                    License.Status = "EXPIRED";
                    return;
                }
                // Past the end but before grace_until (or with no grace date) the key is still
                // pro, in ProGrace.
                if (License.ExpiresAtUtc is { } end && now > end && !License.HasGpn)
                {
                    License.IsPro = true;
                    License.Type = LicenseType.ProGrace;
                    License.Status = $"{License.TierName} — RENEW NOW";
                    return;
                }
                License.IsPro = true;
                License.Type = LicenseType.Pro;
                License.Status = $"{License.TierName} ACTIVE";
                return;
            }

            if (IsFreeTier(root))
            {
                License.IsPro = false;
                License.Type = LicenseType.Lite;
                License.Status = "FREE";
                return;
            }
            // A response that is neither pro nor free tier is treated as expired.
            License.IsPro = false;
            License.Type = LicenseType.Expired;
            License.Status = "EXPIRED";
        }

        /// <summary>True when the server classified this subscription as the Free tier
        /// (tier == "free"). Case-insensitive, safe on missing/non-string values.</summary>
        private static bool IsFreeTier(JsonElement root)
            => root.TryGetProperty("tier", out var t) && t.ValueKind == JsonValueKind.String
               && string.Equals(t.GetString(), "free", StringComparison.OrdinalIgnoreCase);

        private static DateTime? ParseStoredUtc(string? s)
        {
            // Stored values were written with the round-trip "o" format; AssumeUniversal makes a
            // value without an offset read as UTC.
            if (!string.IsNullOrEmpty(s) &&
                DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AdjustToUniversal |
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var utc))
                return utc;
            return null;
        }

        /// <summary>Parse an ISO timestamp field off the wire. "Lifetime" and any
        /// unparseable value read as null — gift_ keys have no planned end, and a
        /// client that cannot parse must fail open rather than fabricate an expiry.</summary>
        private static DateTime? ParseUtc(JsonElement root, string name)
        {
            if (root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String)
            {
                var s = e.GetString();
                if (!string.IsNullOrEmpty(s) && !s.Equals("Lifetime", StringComparison.OrdinalIgnoreCase) &&
                    DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.AdjustToUniversal |
                        System.Globalization.DateTimeStyles.AssumeUniversal, out var utc))
                    return utc;
            }
            return null;
        }

        /// <summary>Save the license to the encrypted file</summary>
        public void SaveLicense() => SaveLicense(stampCheck: true);

        /// <summary>Mark the key inactive and persist it without moving the last-check
        /// stamp (ADR-140).</summary>
        public void MarkKeyInactive()
        {
            License.KeyInactive = true;
            SaveLicense(stampCheck: false);
        }

        /// <summary>The persistence kernel. <paramref name="stampCheck"/> false records
        /// the state without moving <c>LastVerifiedUtc</c> — that a cached check is
        /// fresh.</summary>
        private void SaveLicense(bool stampCheck)
        {
            try
            {
                Directory.CreateDirectory(_dataDir);
                var sb = new StringBuilder();
                sb.AppendLine($"subscription_id={License.SubscriptionId}");
                sb.AppendLine($"is_pro={(License.IsProRaw ? "1" : "0")}");
                sb.AppendLine($"status={License.Status}");
                sb.AppendLine($"machine_id={License.MachineId}");
                sb.AppendLine($"expires={License.Expires}");
                sb.AppendLine($"is_founder={(License.IsFounder ? "1" : "0")}");
                // Optional fields are written only when set, so a load of the file leaves their
                // defaults untouched.
                if (License.FounderNo is { } fn) sb.AppendLine($"founder_no={fn}");
                if (License.ExpiresAtUtc is { } eu) sb.AppendLine($"expires_at={eu:o}");
                if (License.GraceUntilUtc is { } gu) sb.AppendLine($"grace_until={gu:o}");
                if (!string.IsNullOrEmpty(License.RenewUrl)) sb.AppendLine($"renew_url={License.RenewUrl}");
                if (!string.IsNullOrEmpty(License.RegisteredEmail)) sb.AppendLine($"registered_email={License.RegisteredEmail}");
                if (!string.IsNullOrEmpty(License.GpnUntil)) sb.AppendLine($"gpn_until={License.GpnUntil}");
                if (!string.IsNullOrEmpty(License.GpnSource)) sb.AppendLine($"gpn_source={License.GpnSource}");
                if (License.MachineBound is { } bound) sb.AppendLine($"machine_bound={(bound ? "1" : "0")}");
                if (License.KeyInactive) sb.AppendLine("key_inactive=1");
                // With stampCheck false the previous stamp is rewritten as-is, and a null one
                // stays absent.
                DateTime? stamp = stampCheck ? DateTime.UtcNow : License.LastVerifiedUtc;
                if (stamp is { } last) sb.AppendLine($"last_check={last:o}");
                // Any write failure is swallowed, and then LastVerifiedUtc is not updated either.
                SecurityHelper.WriteEncryptedFile(_licFile, sb.ToString());
                // Reflect what was persisted so the in-memory state matches the file.
                License.LastVerifiedUtc = stamp;
            }
            catch { }
        }

        /// <summary>The POST /auth/unbind body (ADR-124): email, code and key, plus the
        /// machine scope only when a non-blank one is given. Public for contract
        /// tests.</summary>
        public static string BuildUnbindRequestBody(string email, string code, string key,
            string? scopeMachineId = null)
        {
            var e = (email ?? "").Trim();
            var c = (code ?? "").Trim();
            var k = (key ?? "").Trim();
            var scope = (scopeMachineId ?? "").Trim();
            return scope.Length == 0
                ? JsonSerializer.Serialize(new { email = e, code = c, key = k })
                : JsonSerializer.Serialize(new { email = e, code = c, key = k,
                    scope_machine_id = scope });
        }

        /// <summary>The hash the server stores this PC under for the machine-scoped
        /// unbind: the bound hash, else a freshly hashed raw id, else null. Never the
        /// raw id itself.</summary>
        public static string? ScopeMachineId(string? boundHash, string? rawMachineId)
        {
            if (string.IsNullOrWhiteSpace(boundHash))
            {
                if (!MachineIdentity.TryGetRaw(rawMachineId, out var raw)) return null;
                return SecurityHelper.HashMachineId(raw);
            }
            return boundHash.Trim();
        }

        /// <summary>The email to keep after an activation: the server's when it sends
        /// one, the registered one when the key did not change, else none.</summary>
        internal static string EmailAfterActivation(string? previousKey, string? newKey,
            string? registeredEmail, string? serverEmail)
        {
            if (!string.IsNullOrWhiteSpace(serverEmail)) return serverEmail.Trim();
            // A different key without a server email drops the old email, so one key's email is
            // never kept for another.
            if (!string.Equals((previousKey ?? "").Trim(), (newKey ?? "").Trim(), StringComparison.Ordinal))
                return "";
            return (registeredEmail ?? "").Trim();
        }

        private static string? ServerEmail(JsonElement root)
        {
            if (!root.TryGetProperty("email", out var e) || e.ValueKind != JsonValueKind.String)
                return null;
            return e.GetString();
        }

        /// <summary>The binding facts a response states: NOT_FOUND is an unbound,
        /// inactive key, REVOKED an inactive key with no binding fact, anything else
        /// an active key with whatever machine_bound says.</summary>
        internal static (bool? MachineBound, bool KeyInactive) BindingFacts(JsonElement root)
        {
            var status = root.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
                ? s.GetString()
                : null;
            switch (status)
            {
                case "NOT_FOUND":
                    // NOT_FOUND states the key is unbound as well as inactive, which makes
                    // VerifyMachineHash hash today's id next time.
                    return (false, true);
                case "REVOKED":
                    return (null, true);
                default:
                    return (ParseMachineBound(root), false);
            }
        }

        internal static bool? ParseMachineBound(JsonElement root)
        {
            if (!root.TryGetProperty("machine_bound", out var mb) ||
                (mb.ValueKind != JsonValueKind.True && mb.ValueKind != JsonValueKind.False))
                return null;
            return mb.GetBoolean();
        }

        /// <summary>Attempt to unbind this machine from its license. Best-effort:
        /// any network or parse failure yields Unknown, which callers must treat as
        /// "affirm nothing". <paramref name="rawMachineId"/> adds the machine identity
        /// so the worker scopes the rows it withdraws (ADR-138).</summary>
        public async Task<UnbindResult> UnbindAsync(string email, string code,
            string? rawMachineId = null)
        {
            var key = License.SubscriptionId;
            // A missing key, email or 6-digit code changes nothing and is never sent.
            if (string.IsNullOrWhiteSpace(key) || string.IsNullOrWhiteSpace(email) ||
                code == null || code.Trim().Length != 6 || !code.Trim().All(char.IsAsciiDigit))
                return new UnbindResult(UnbindOutcome.NotChanged);
            // Neither is a request without a readable machine identity (ADR-138).
            if (ScopeMachineId(License.MachineId, rawMachineId) == null)
                return new UnbindResult(UnbindOutcome.NotChanged);

            try
            {
                var body = BuildUnbindRequestBody(email, code, key,
                    ScopeMachineId(License.MachineId, rawMachineId));
                using var request = new HttpRequestMessage(HttpMethod.Post, $"{_apiUrl}{UnbindRoute}");
                request.Content = new StringContent(body, Encoding.UTF8, "application/json");
                using var resp = await _http.SendAsync(request);

                var resBody = await resp.Content.ReadAsStringAsync();
                // The status code is passed with the body, because the same status text means
                // different things under different HTTP codes.
                return MapUnbindResponse((int)resp.StatusCode, resBody);
            }
            catch
            {
                return new UnbindResult(UnbindOutcome.Unknown);
            }
        }

        /// <summary>Map a response to the worker's complete status set (ADR-124). Pure and
        /// deterministic: never fabricates a positive result from a status, a body, or a
        /// stray field the happy path never sends — <see cref="UnbindResult.Unbound"/> is
        /// true only for <c>RELEASED</c> carrying <c>unbound == true</c>. Any body outside
        /// the known contract maps to Unknown, not an affirmation.</summary>
        public static UnbindResult MapUnbindResponse(int httpStatus, string? body)
        {
            var unknown = new UnbindResult(UnbindOutcome.Unknown);
            // An empty body maps to Unknown whatever the HTTP status was.
            if (string.IsNullOrWhiteSpace(body)) return unknown;

            try
            {
                SecurityHelper.ValidateJsonSize(body);
                using var json = JsonDocument.Parse(body, SecurityHelper.SafeJsonDocOptions);
                var root = json.RootElement;
                if (root.ValueKind != JsonValueKind.Object) return unknown;

                var status = root.TryGetProperty("status", out var s) && s.ValueKind == JsonValueKind.String
                    ? s.GetString()
                    : null;
                // ok is read twice so that only a literal true or a literal false counts; a
                // missing or non-boolean ok matches neither.
                var ok = root.TryGetProperty("ok", out var o) && o.ValueKind == JsonValueKind.True;
                var ko = root.TryGetProperty("ok", out var o2) && o2.ValueKind == JsonValueKind.False;

                switch (httpStatus)
                {
                    case 200:
                        switch (status)
                        {
                            case "RELEASED":
                            {
                                // Legal only as a success body.
                                var unbound = root.TryGetProperty("unbound", out var u) &&
                                              u.ValueKind == JsonValueKind.True;
                                // RELEASED with anything but ok true and unbound true is unknown,
                                // never Released.
                                if (!ok || !unbound) return unknown;
                                int? remaining = root.TryGetProperty("remaining", out var r) &&
                                                 r.ValueKind == JsonValueKind.Number &&
                                                 r.TryGetInt32(out var rv) && rv >= 0
                                    ? rv
                                    : null;
                                // Only `false` admits the Free exception; absent stays unknown.
                                bool? charged = root.TryGetProperty("charged", out var c) &&
                                                (c.ValueKind == JsonValueKind.True ||
                                                 c.ValueKind == JsonValueKind.False)
                                    ? c.GetBoolean()
                                    : null;
                                return new UnbindResult(UnbindOutcome.Released,
                                    Remaining: remaining, Charged: charged);
                            }
                            case "NOTHING_BOUND":
                            {
                                var unbound = root.TryGetProperty("unbound", out var u) &&
                                              u.ValueKind == JsonValueKind.False;
                                return ok && unbound ? new UnbindResult(UnbindOutcome.NothingBound) : unknown;
                            }
                            case "NOT_THIS_PC":
                            {
                                var unbound = root.TryGetProperty("unbound", out var u) &&
                                              u.ValueKind == JsonValueKind.False;
                                return ok && unbound ? new UnbindResult(UnbindOutcome.NotThisPc) : unknown;
                            }
                        }
                        return unknown;

                    case 429:
                        switch (status)
                        {
                            case "LIMIT_REACHED":
                                // next_available_at is optional; an unparseable value leaves it
                                // null but the outcome is still LimitReached.
                                if (!ko) return unknown;
                                DateTime? nextAt = null;
                                if (root.TryGetProperty("next_available_at", out var n) &&
                                    n.ValueKind == JsonValueKind.String &&
                                    DateTime.TryParse(n.GetString(),
                                        System.Globalization.CultureInfo.InvariantCulture,
                                        System.Globalization.DateTimeStyles.AdjustToUniversal |
                                        System.Globalization.DateTimeStyles.AssumeUniversal, out var parsed))
                                    nextAt = parsed;
                                return new UnbindResult(UnbindOutcome.LimitReached, NextAvailableUtc: nextAt);
                            case "LOCKED":
                                return ko ? new UnbindResult(UnbindOutcome.Locked) : unknown;
                            case "RATE_LIMITED":
                                // A rate refusal wrote nothing, exactly like a pre-guard
                                // refusal — it maps where NOT_CHANGED does.
                                return ko ? new UnbindResult(UnbindOutcome.NotChanged) : unknown;
                        }
                        return unknown;

                    case 404:
                        return status switch
                        {
                            // A key string that is gone entirely.
                            "NO_SUCH_KEY" => ko ? new UnbindResult(UnbindOutcome.KeyGone) : unknown,
                            // Credentials matched nothing.
                            "NO_LICENSE" => ko ? new UnbindResult(UnbindOutcome.KeyNotLinked) : unknown,
                            _ => unknown,
                        };

                    case 409:
                        return status switch
                        {
                            "KEY_NOT_LINKED" => ko ? new UnbindResult(UnbindOutcome.KeyNotLinked) : unknown,
                            "KEY_INACTIVE" => ko ? new UnbindResult(UnbindOutcome.KeyNotActive) : unknown,
                            "ON_HOLD" => ko ? new UnbindResult(UnbindOutcome.OnHold) : unknown,
                            _ => unknown,
                        };

                    case 401:
                        return status == "BAD_CODE"
                            ? (ko ? new UnbindResult(UnbindOutcome.BadCode) : unknown)
                            : unknown;

                    case 503:
                        // An unavailable worker changed nothing.
                        if (status == "UNAVAILABLE")
                            return ko ? new UnbindResult(UnbindOutcome.NotChanged) : unknown;
                        return unknown;

                    case 400:
                        // Malformed bodies wrote nothing either.
                        return status == "BAD_REQUEST"
                            ? (ko ? new UnbindResult(UnbindOutcome.NotChanged) : unknown)
                            : unknown;

                    default:
                        return unknown;
                }
            }
            catch
            {
                return unknown;
            }
        }

        /// <summary>Remove the cached license (on unbind/logout)</summary>
        public void RemoveLicense()
        {
            // The in-memory state is cleared before the file delete, so a failed delete still
            // leaves the app signed out for this session.
            ClearLicenseState(License);
            try { if (File.Exists(_licFile)) File.Delete(_licFile); } catch { }
        }

        /// <summary>Clear every cached-license field so no downstream path still treats
        /// the account as signed in. Internal and pure (no file IO) for contract
        /// tests.</summary>
        internal static void ClearLicenseState(LicenseInfo license)
        {
            license.IsPro = false;
            // Status returns to LITE, the same value LoadCachedLicense treats as rewritable to
            // FREE.
            license.SubscriptionId = "";
            license.Status = "LITE";
            license.Type = LicenseType.Lite;
            license.Expires = "";
            license.MachineId = "";
            license.IsFounder = false;
            license.FounderNo = null;
            license.ExpiresAtUtc = null;
            license.GraceUntilUtc = null;
            license.RenewUrl = "";
            license.HasGpn = false;
            license.GpnUntil = "";
            license.GpnSource = "";
            license.LastVerifiedUtc = null;
            license.RegisteredEmail = "";
            // Binding facts belong to the key that was just parted with (ADR-140).
            license.MachineBound = null;
            license.KeyInactive = false;
        }

        /// <summary>The hosted unbind route (ADR-124).</summary>
        public const string UnbindRoute = "/auth/unbind";
    }
}
