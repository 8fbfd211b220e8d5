/*
 * Lists the apps Windows has recorded for webcam, microphone and location access, and can flip one
 * app's access. Audit reads each capability's consent store under the current user and then the
 * local machine. Every app subkey there that holds a string Value becomes a PermissionEntry that
 * keeps its full key path and hive. SetAppPermission later writes back to that same path in that
 * hive.
 */
using System;
using System.Collections.Generic;

namespace TelneVia.Services;

using TelneVia.Models;
using Microsoft.Win32;

public class PermissionAuditService
{
    private const string BasePath = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore\";
    private static readonly (CapabilityKind kind, string store)[] Caps =
    {
        (CapabilityKind.Webcam, "webcam"),
        (CapabilityKind.Microphone, "microphone"),
        (CapabilityKind.Location, "location"),
    };

    public List<PermissionEntry> Audit()
    {
        var list = new List<PermissionEntry>();
        // For each capability, current-user entries come before local-machine ones; nothing is
        // merged, so one app can appear twice.
        foreach (var (kind, store) in Caps)
        {
            ReadStore(hklm: false, kind, store, list);
            ReadStore(hklm: true, kind, store, list);
        }
        return list;
    }

    private void ReadStore(bool hklm, CapabilityKind kind, string store, List<PermissionEntry> outList)
    {
        // A registry failure silently ends the read of this store, and entries already added stay
        // in the list.
        try
        {
            using var root = (hklm ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(BasePath + store);
            if (root == null) return;
            foreach (var sub in root.GetSubKeyNames())
            {
                // Desktop apps sit one level deeper under NonPackaged, while each other subkey is
                // read as a packaged app.
                if (string.Equals(sub, "NonPackaged", StringComparison.OrdinalIgnoreCase))
                {
                    using var np = root.OpenSubKey(sub);
                    if (np == null) continue;
                    foreach (var inner in np.GetSubKeyNames())
                        AddEntry(np, inner, hklm, kind, BasePath + store + "\\" + sub + "\\" + inner, FriendlyNonPackaged(inner), outList);
                    continue;
                }
                AddEntry(root, sub, hklm, kind, BasePath + store + "\\" + sub, FriendlyPackaged(sub), outList);
            }
        }
        catch { }
    }

    private void AddEntry(RegistryKey parent, string sub, bool hklm, CapabilityKind kind, string fullPath, string display, List<PermissionEntry> outList)
    {
        try
        {
            using var k = parent.OpenSubKey(sub);
            var valueStr = k?.GetValue("Value") as string;
            // Subkeys without a string Value are skipped.
            if (valueStr == null) return;

            // Any value other than Allow, ignoring case, counts as not allowed.
            outList.Add(new PermissionEntry
            {
                Kind = kind,
                Hklm = hklm,
                RawKeyPath = fullPath,
                AppDisplay = display,
                Allowed = string.Equals(valueStr, "Allow", StringComparison.OrdinalIgnoreCase),
                LastUsedStart = ToDate(k.GetValue("LastUsedTimeStart")),
                LastUsedStop = ToDate(k.GetValue("LastUsedTimeStop"))
            });
        }
        catch { }
    }

    public bool SetAppPermission(PermissionEntry e, bool allow)
    {
        try
        {
            // Returns false when the key can't be opened for writing or the write throws;
            // e.Allowed changes only after a successful write.
            using var k = (e.Hklm ? Registry.LocalMachine : Registry.CurrentUser).OpenSubKey(e.RawKeyPath, writable: true);
            if (k == null) return false;
            k.SetValue("Value", allow ? "Allow" : "Deny", RegistryValueKind.String);
            e.Allowed = allow;
            return true;
        }
        catch { return false; }
    }

    private static DateTime? ToDate(object v)
    {
        try
        {
            // Last-used times are FILETIME values read as a long; anything else, or zero or less,
            // gives null, and valid ones are converted to local time.
            if (v is long ft && ft > 0)
            {
                var utc = DateTime.FromFileTimeUtc(ft);
                return utc.ToLocalTime();
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Non-packaged names use '#' where the path has '\', so "C:#Tools#app.exe" becomes "app.exe";
    /// a name ending in a separator is returned whole after decoding.
    /// </summary>
    private static string FriendlyNonPackaged(string raw)
    {
        var decoded = raw.Replace('#', '\\');
        int s = decoded.LastIndexOf('\\');
        return s >= 0 && s < decoded.Length - 1 ? decoded.Substring(s + 1) : decoded;
    }

    /// <summary>
    /// Cuts the package family name at its first underscore, so "Vendor.App_abc123" becomes
    /// "Vendor.App"; with no underscore, or one at the start, the name is unchanged.
    /// </summary>
    private static string FriendlyPackaged(string pfn)
    {
        int r = pfn.IndexOf('_');
        return r > 0 ? pfn.Substring(0, r) : pfn;
    }
}
