using System.Management;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// Whether the programs Boost or the watchdog is about to close are using the microphone or camera
/// right now, so a call or a stream is never cut off. Windows records each program's live use of a
/// capability in the current user's consent store: while the program holds the device, its
/// LastUsedTimeStop is 0. A program started by one of them (a voice helper, a browser tab's
/// process) counts too.
/// </summary>
internal static class MediaInUse
{
    private const string ConsentStore = @"Software\Microsoft\Windows\CurrentVersion\CapabilityAccessManager\ConsentStore";

    private static readonly (Device Device, string Store)[] Stores =
    {
        (Device.Microphone, "microphone"),
        (Device.Camera, "webcam"),
    };

    [Flags]
    public enum Device { None = 0, Microphone = 1, Camera = 2 }

    public enum Use { Unknown, NotInUse, InUse }

    /// <summary>
    /// The answer for one batch of processes. Owned is true when the device is held by a program
    /// one of them started rather than by the program itself.
    /// </summary>
    public sealed record Verdict(Use Use, Device Device, bool Owned)
    {
        /// <summary>Use could not be checked: nothing may be closed on it.</summary>
        public static Verdict Unknown { get; } = new(Use.Unknown, Device.None, false);

        public bool MayClose => Use == Use.NotInUse;
    }

    /// <summary>One program's row in the consent store: its key name and last-use stamps.</summary>
    internal readonly record struct ConsentEntry(Device Device, string Key, long Start, long Stop);

    /// <summary>The words for a device in a sentence: "…was using the microphone".</summary>
    public static string DeviceWords(Device d) => d switch
    {
        Device.Microphone => "the microphone",
        Device.Camera => "the camera",
        Device.Microphone | Device.Camera => "the microphone and camera",
        _ => "the microphone or camera",
    };

    /// <summary>
    /// Checks the live consent store against the processes and every process they started.
    /// Fits <see cref="ProcessWatchdog.Run"/>'s media guard.
    /// </summary>
    internal static Verdict For(IReadOnlyList<int> pids)
    {
        var entries = ReadConsentStore();
        if (entries == null) return Verdict.Unknown;
        // Nothing holds a device: no process needs looking at.
        if (!entries.Any(HeldNow)) return Judge(entries, Array.Empty<(string?, bool)>());
        var members = Members(pids);
        return members == null ? Verdict.Unknown : Judge(entries, members);
    }

    /// <summary>
    /// The verdict from consent-store rows and the batch's image paths (Child: started by one of
    /// the batch; a null path could not be read). A match on the batch itself wins over a child's.
    /// </summary>
    internal static Verdict Judge(IEnumerable<ConsentEntry> entries, IReadOnlyList<(string? Path, bool Child)> members)
    {
        Device own = Device.None, child = Device.None;
        foreach (var e in entries.Where(HeldNow))
            foreach (var (path, isChild) in members)
                if (path != null && Matches(e.Key, path))
                {
                    if (isChild) child |= e.Device;
                    else own |= e.Device;
                }
        if (own != Device.None) return new(Use.InUse, own, false);
        if (child != Device.None) return new(Use.InUse, child, true);
        // A process whose image couldn't be read might be the one on the call.
        return members.Any(m => m.Path == null) ? Verdict.Unknown : new(Use.NotInUse, Device.None, false);
    }

    // Started and not stopped: the program holds the device now.
    private static bool HeldNow(ConsentEntry e) => e.Start > 0 && e.Stop == 0;

    /// <summary>
    /// A desktop program's key is its exe path with '#' for '\'; a Store app's key is its package
    /// family name, which its install folder under WindowsApps carries.
    /// </summary>
    private static bool Matches(string key, string imagePath)
        => key.Contains('#')
            ? string.Equals(key.Replace('#', '\\'), imagePath, StringComparison.OrdinalIgnoreCase)
            : string.Equals(key, PackageFamilyOf(imagePath), StringComparison.OrdinalIgnoreCase);

    // "…\WindowsApps\Name_1.2.3.0_x64__publisherid\app.exe" → "Name_publisherid".
    private static string? PackageFamilyOf(string imagePath)
    {
        var parts = imagePath.Split('\\');
        int i = Array.FindIndex(parts, s => s.Equals("WindowsApps", StringComparison.OrdinalIgnoreCase));
        if (i < 0 || i + 1 >= parts.Length) return null;
        var name = parts[i + 1].Split('_');
        return name.Length >= 2 ? name[0] + "_" + name[^1] : null;
    }

    /// <summary>Every row of the microphone and camera stores; null when the store can't be read.</summary>
    private static List<ConsentEntry>? ReadConsentStore()
    {
        try
        {
            using var root = Registry.CurrentUser.OpenSubKey(ConsentStore);
            // No store at all: this Windows doesn't record use, so it can't be checked.
            if (root == null) return null;
            var list = new List<ConsentEntry>();
            foreach (var (device, name) in Stores)
            {
                using var store = root.OpenSubKey(name);
                if (store == null) continue;
                foreach (var sub in store.GetSubKeyNames())
                {
                    // Desktop programs sit one level deeper, under NonPackaged.
                    if (sub.Equals("NonPackaged", StringComparison.OrdinalIgnoreCase))
                    {
                        using var np = store.OpenSubKey(sub);
                        if (np == null) continue;
                        foreach (var app in np.GetSubKeyNames()) Add(np, app, device, list);
                    }
                    else Add(store, sub, device, list);
                }
            }
            return list;
        }
        catch { return null; }
    }

    private static void Add(RegistryKey parent, string sub, Device device, List<ConsentEntry> list)
    {
        using var k = parent.OpenSubKey(sub);
        if (k == null) return;
        // The stamps are FILETIME QWORDs; a missing one reads as 0.
        long start = k.GetValue("LastUsedTimeStart") is long s ? s : 0;
        long stop = k.GetValue("LastUsedTimeStop") is long t ? t : 0;
        list.Add(new ConsentEntry(device, sub, start, stop));
    }

    /// <summary>
    /// The image paths of the processes and of every process they started, through one process
    /// list; null when the list can't be read. A process gone since the batch was found is left out.
    /// </summary>
    private static List<(string? Path, bool Child)>? Members(IReadOnlyList<int> pids)
    {
        try
        {
            var all = new List<(int Pid, int Parent, string? Path)>();
            using var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId, ExecutablePath FROM Win32_Process");
            searcher.Options.Timeout = TimeSpan.FromSeconds(10);
            using var found = searcher.Get();
            foreach (ManagementObject mo in found)
                using (mo)
                    all.Add((Convert.ToInt32(mo["ProcessId"]), Convert.ToInt32(mo["ParentProcessId"]),
                             mo["ExecutablePath"] as string));

            var members = new List<(string? Path, bool Child)>();
            var batch = new HashSet<int>(pids);
            foreach (var p in all.Where(p => batch.Contains(p.Pid))) members.Add((p.Path, false));
            // Descendants, level by level. A parent pid can outlive its parent and be reused; a
            // stranger taken for a child only keeps an app open, never closes one.
            var seen = new HashSet<int>(batch);
            var level = batch;
            while (level.Count > 0)
            {
                var next = all.Where(p => level.Contains(p.Parent) && seen.Add(p.Pid)).ToList();
                foreach (var c in next) members.Add((c.Path, true));
                level = next.Select(c => c.Pid).ToHashSet();
            }
            return members;
        }
        catch { return null; }
    }
}
