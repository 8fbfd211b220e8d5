using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.Json;
using Microsoft.Win32;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// The startup apps manager: lists what starts with Windows (Run and RunOnce keys, the Startup
/// folders, Store apps' startup tasks, scheduled tasks at sign-in and automatic services) and
/// switches entries the way Windows' own Task Manager does, so both always agree:
///  - Run keys and Startup folder items keep their entry. Explorer's StartupApproved value beside
///    it says whether it is launched (02 on, 03 off), so nothing is deleted.
///  - A Store app's startup task gets the "disabled by user" state Settings gives it.
///  - A scheduled task is disabled, never deleted.
///  - A service goes from Automatic to Manual, never Disabled, and is recorded so that
///    RestoreAllDemotedServices can put it back.
/// Anti-cheat, security software and driver components are listed but never switched.
/// </summary>
public sealed class StartupManagerService
{
    private const string RunKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Run";
    private const string RunOnceKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\RunOnce";
    private const string ApprovedKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\Explorer\StartupApproved\";
    private const string PackagedTasksKey = @"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\SystemAppData";
    // StartupTaskService's own task; "Start with Windows" is switched in Settings, not here.
    private const string OwnTaskName = "TelneVia_Startup";
    // Windows.ApplicationModel.StartupTaskState values kept in a packaged task's State.
    private const int PackagedDisabledByUser = 1, PackagedEnabled = 2, PackagedDisabledByPolicy = 3, PackagedEnabledByPolicy = 4;
    private const int TASK_TRIGGER_LOGON = 9, TASK_ACTION_EXEC = 0, TASK_ENUM_HIDDEN = 1;

    private const string AntiCheatReason = "This is an anti-cheat component. Games that use it refuse to start, or can flag your account, when it is not running.";
    private const string SecurityReason = "This is security software. Switching off its start leaves the PC unprotected until it runs again.";
    private const string DriverReason = "This is part of a hardware driver. The device can lose features (sound, touchpad, display settings) without it.";
    private const string RunOnceReason = "This is a one-time step. Windows runs it once at the next sign-in and then removes it.";
    private const string PolicyReason = "This is set by your organisation's policy. Only the policy can change it.";
    private const string VpnNote = "This looks like a VPN. If it has a kill switch, not starting it with Windows can leave you offline, or unprotected, until you open it yourself.";
    private const string AgentNote = "This looks like a remote access, backup or signing agent. Remote help, your backups or signing documents may rely on it running from sign-in.";
    private const string PublisherNote = "The publisher couldn't be read from this file. Check what it is before switching it off: it may belong to hardware or a program you rely on.";

    /// <summary>
    /// Names of anti-cheat products, services, drivers and processes, matched as whole words
    /// (<see cref="MatchesToken"/>). PunkBuster's always-on service is among them; GameProcessPolicy
    /// leaves it out of running-anti-cheat evidence itself.
    /// </summary>
    public static IReadOnlyList<string> AntiCheatTokens { get; } = new[]
    {
        "easyanticheat", "easyanticheat_eos", "easy anti-cheat", "eac", "eaanticheat", "ea anticheat", "battleye", "beservice",
        "beservice_x64", "bedaisy", "vanguard", "vgc", "vgk", "vgtray", "faceit", "faceitservice", "faceitclient", "esea",
        "eseaclient", "punkbuster", "pnkbstra", "xigncode", "xigncode3", "xhunter1", "gameguard", "gamemon",
        "npggsvc", "nprotect", "ricochet", "randgrid", "mhyprot", "mhyprot2", "mhyprot3", "equ8", "neac",
        "sguard64", "sguardsvc64", "anticheatexpert", "ace-guard",
    };

    // Security products: listed, never switched off.
    private static readonly string[] SecurityTokens =
    {
        "windows defender", "windowsdefender", "securityhealth", "securityhealthsystray", "msmpeng", "mssense",
        "nissrv", "avast", "avastui", "avg", "avgui", "avira", "kaspersky", "avp", "avpui", "malwarebytes", "mbam",
        "mbamtray", "mbamservice", "norton", "mcafee", "eset", "ekrn", "egui", "bitdefender", "bdagent", "vsserv",
        "sophos", "webroot", "wrsa", "trend micro", "trendmicro", "f-secure", "fsecure", "comodo", "crowdstrike",
        "csfalcon", "sentinelone", "cylance", "zonealarm", "emsisoft", "panda security", "g data", "gdata",
    };

    // VPN clients beyond the ones that say "vpn" in their name.
    private static readonly string[] VpnTokens =
    {
        "cyberghost", "wireguard", "tunnelbear", "hotspot shield", "hotspotshield", "surfshark", "windscribe",
        "mullvad", "forticlient", "globalprotect", "pangpa", "pangps", "anyconnect", "zscaler", "tailscale",
        "zerotier", "warp", "ipvanish", "privateinternetaccess", "pia", "torguard",
    };

    // Remote access, backup and document-signing agents.
    private static readonly string[] AgentTokens =
    {
        "anydesk", "teamviewer", "rustdesk", "parsec", "splashtop", "logmein", "gotoassist", "remoting_host",
        "screenconnect", "vnc", "tightvnc", "ultravnc", "realvnc", "vncserver", "backblaze", "bzbui", "acronis",
        "veeam", "carbonite", "macrium", "idrive", "crashplan", "safenet", "etoken", "gemalto", "websigner",
        "assinador",
    };

    private readonly object _gate = new();
    private List<string> _errors = new();

    /// <summary>The last enumeration's rows. Replaced whole by each Enumerate.</summary>
    public List<StartupItem> Items { get; private set; } = new();

    /// <summary>True when the last enumeration could not read some location.</summary>
    public bool PartialResult { get { lock (_gate) return _errors.Count > 0; } }

    /// <summary>The locations the last enumeration could not read, with why.</summary>
    public IReadOnlyList<string> ReadErrorsSnapshot() { lock (_gate) return _errors.ToArray(); }

    /// <summary>
    /// Reads every startup location. A location that can't be read is named in
    /// ReadErrorsSnapshot and the rest are still listed.
    /// </summary>
    public List<StartupItem> Enumerate()
    {
        var found = new List<StartupItem>();
        var errors = new List<string>();
        void Read(string source, Action read)
        {
            try { read(); }
            catch (Exception ex) { errors.Add(source + ": " + ex.Message); }
        }
        Read("Registry (current user)", () => ReadRunKeys(found, RegistryHive.CurrentUser, RegistryView.Default, StartupLocation.HkcuRun));
        Read("Registry (all users)", () => ReadRunKeys(found, RegistryHive.LocalMachine, RegistryView.Registry64, StartupLocation.HklmRun));
        // On 32-bit Windows both views are the same key.
        if (Environment.Is64BitOperatingSystem)
            Read("Registry (all users, 32-bit)", () => ReadRunKeys(found, RegistryHive.LocalMachine, RegistryView.Registry32, StartupLocation.HklmRun32));
        Read("Startup folder (you)", () => ReadFolder(found, Environment.SpecialFolder.Startup, StartupLocation.UserFolder));
        Read("Startup folder (all users)", () => ReadFolder(found, Environment.SpecialFolder.CommonStartup, StartupLocation.CommonFolder));
        Read("Store apps", () => ReadPackagedTasks(found));
        Read("Scheduled tasks", () => ReadScheduledTasks(found));
        Read("Services", () => ReadServices(found));

        var items = Merge(found);
        lock (_gate) { _errors = errors; Items = items; }
        return items;
    }

    /// <summary>
    /// Switches every mechanism behind the row. Protected rows and rows whose file is gone are
    /// refused. When one mechanism fails, the ones already switched are put back.
    /// </summary>
    public bool SetEnabled(StartupItem item, bool enabled)
    {
        if (item == null || !item.CanToggle) return false;
        var done = new List<StartupMechanism>();
        foreach (var m in item.Mechanisms)
        {
            if (m.Enabled == enabled) continue;
            if (!TrySet(m, enabled))
            {
                foreach (var d in done) TrySet(d, !enabled);
                return false;
            }
            done.Add(m);
        }
        item.Enabled = enabled;
        return true;
    }

    /// <summary>
    /// Puts every service this app moved from Automatic to Manual back to Automatic. A service
    /// that is no longer at Manual was changed since by someone else and is left as it is.
    /// Returns how many were put back.
    /// </summary>
    public static int RestoreAllDemotedServices()
    {
        var record = ReadDemotedRecord();
        int restored = 0;
        foreach (string name in record.ToList())
        {
            try
            {
                using var svc = ServiceObject(name);
                svc.Get();
                if (svc["StartMode"]?.ToString() == "Manual" && ChangeStartMode(name, "Automatic")) restored++;
                record.Remove(name);
            }
            catch { /* kept in the record for the next try */ }
        }
        WriteDemotedRecord(record);
        return restored;
    }

    /// <summary>True when the text holds an anti-cheat name as a whole word.</summary>
    public static bool ContainsAntiCheatToken(string s)
        => !string.IsNullOrEmpty(s) && AntiCheatTokens.Any(t => MatchesToken(s, t));

    /// <summary>True when any of the names (product, folder, file or publisher) is an anti-cheat's.</summary>
    public static bool IsAntiCheatProduct(IEnumerable<string> names)
        => names.Any(n => ContainsAntiCheatToken(n));

    /// <summary>
    /// True when the token stands in the name as a whole word: bounded by the ends or by
    /// characters other than letters, digits and '_', ignoring case. "vgc" matches "vgc.exe" and
    /// "BattlEye" matches "Common Files\BattlEye", but "ace" does not match "Space", and "EAC" does
    /// not match the game launcher "Game_EAC" (GameProfileData judges launcher shapes itself).
    /// </summary>
    public static bool MatchesToken(string name, string token)
    {
        if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(token)) return false;
        static bool Word(char c) => char.IsLetterOrDigit(c) || c == '_';
        for (int at = name.IndexOf(token, StringComparison.OrdinalIgnoreCase); at >= 0;
             at = name.IndexOf(token, at + 1, StringComparison.OrdinalIgnoreCase))
        {
            int end = at + token.Length;
            if ((at == 0 || !Word(name[at - 1])) && (end == name.Length || !Word(name[end]))) return true;
        }
        return false;
    }

    /// <summary>
    /// The note for a program to check before switching off: a VPN or a remote access, backup or
    /// signing agent. Null when it is neither. The note is the same for every program of a kind.
    /// </summary>
    public static string? ClassifyCaution(string name, string path)
    {
        string text = (name ?? "") + " " + (path ?? "");
        if (text.Contains("vpn", StringComparison.OrdinalIgnoreCase) || VpnTokens.Any(t => MatchesToken(text, t))) return VpnNote;
        if (AgentTokens.Any(t => MatchesToken(text, t))) return AgentNote;
        return null;
    }

    /// <summary>The note for a program file whose publisher couldn't be read; null when it could, or when there is no file.</summary>
    public static string? UnknownPublisherCaution(string publisher, string path)
        => string.IsNullOrWhiteSpace(publisher) && !string.IsNullOrWhiteSpace(path) ? PublisherNote : null;

    /// <summary>Why a program is never switched here, or null: anti-cheat, security software or a driver's part.</summary>
    internal static string? ProtectedReasonOf(string name, string path, string publisher)
    {
        if (IsAntiCheatProduct(new[] { name, path, publisher })) return AntiCheatReason;
        string text = name + " " + path + " " + publisher;
        if (SecurityTokens.Any(t => MatchesToken(text, t))) return SecurityReason;
        if (WindowsSecurity.IsPathInside(path, Path.Combine(Environment.SystemDirectory, "DriverStore"))
            || WindowsSecurity.IsPathInside(path, Path.Combine(Environment.SystemDirectory, "drivers"))) return DriverReason;
        return null;
    }

    /// <summary>
    /// Reads an Explorer StartupApproved value. Its first byte is even when on (02, 06) and odd
    /// when off (03); the last eight bytes are when it was switched off. No value means on.
    /// </summary>
    internal static bool ApprovedIsEnabled(byte[]? value) => value is not { Length: > 0 } || (value[0] & 1) == 0;

    /// <summary>The StartupApproved value Task Manager writes: 02 and zeros for on, 03 and the time for off.</summary>
    internal static byte[] ApprovedValue(bool enabled, DateTime nowUtc)
    {
        var value = new byte[12];
        value[0] = enabled ? (byte)2 : (byte)3;
        if (!enabled) BitConverter.GetBytes(nowUtc.ToFileTimeUtc()).CopyTo(value, 4);
        return value;
    }

    /// <summary>
    /// The program file a command line, icon reference or service path names, with environment
    /// variables expanded: the quoted part, else up to ".exe", else the shortest prefix that is a
    /// file on disk, else the first word.
    /// </summary>
    internal static string ExePathOf(string command)
    {
        string s = Environment.ExpandEnvironmentVariables(command ?? "").Trim();
        if (s.StartsWith(@"\??\", StringComparison.Ordinal)) s = s[4..];
        if (s.StartsWith('"')) { int end = s.IndexOf('"', 1); return end > 1 ? s[1..end] : ""; }
        int exe = s.IndexOf(".exe", StringComparison.OrdinalIgnoreCase);
        if (exe > 0 && (exe + 4 == s.Length || !char.IsLetterOrDigit(s[exe + 4]))) return s[..(exe + 4)];
        // An icon reference ends in ",index".
        int comma = s.LastIndexOf(',');
        if (comma > 0 && int.TryParse(s[(comma + 1)..], out _)) s = s[..comma];
        if (File.Exists(s) || Directory.Exists(s)) return s;
        for (int sp = s.IndexOf(' '); sp > 0; sp = s.IndexOf(' ', sp + 1))
            if (File.Exists(s[..sp])) return s[..sp];
        int first = s.IndexOf(' ');
        return first > 0 ? s[..first] : s;
    }

    // ---- Reading ----

    private static void ReadRunKeys(List<StartupItem> found, RegistryHive hive, RegistryView view, StartupLocation location)
    {
        using var root = RegistryKey.OpenBaseKey(hive, view);
        using (var run = root.OpenSubKey(RunKey))
        using (var approved = OpenApproved(location, writable: false))
        {
            foreach (string name in run?.GetValueNames() ?? Array.Empty<string>())
            {
                if (name.Length == 0) continue;
                string command = run!.GetValue(name)?.ToString() ?? "";
                found.Add(NewItem(name, location, command, ExePathOf(command), name,
                    ApprovedIsEnabled(approved?.GetValue(name) as byte[])));
            }
        }
        // RunOnce has no switch in Windows: StartupApproved covers Run only.
        using var once = root.OpenSubKey(RunOnceKey);
        foreach (string name in once?.GetValueNames() ?? Array.Empty<string>())
        {
            if (name.Length == 0) continue;
            string command = once!.GetValue(name)?.ToString() ?? "";
            found.Add(NewItem(name, location, command, ExePathOf(command), name, true, protectedReason: RunOnceReason));
        }
    }

    private static void ReadFolder(List<StartupItem> found, Environment.SpecialFolder folder, StartupLocation location)
    {
        string dir = Environment.GetFolderPath(folder);
        if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) return;
        using var approved = OpenApproved(location, writable: false);
        object? shell = null;
        try
        {
            foreach (string file in Directory.EnumerateFiles(dir))
            {
                string fileName = Path.GetFileName(file);
                if (fileName.Equals("desktop.ini", StringComparison.OrdinalIgnoreCase)) continue;
                string exe = file, command = file;
                if (file.EndsWith(".lnk", StringComparison.OrdinalIgnoreCase))
                {
                    shell ??= CreateCom("WScript.Shell");
                    if (ShortcutTarget(shell, file, out string args) is { Length: > 0 } target)
                    {
                        exe = target;
                        command = ("\"" + target + "\" " + args).Trim();
                    }
                }
                found.Add(NewItem(Path.GetFileNameWithoutExtension(file), location, command, exe, fileName,
                    ApprovedIsEnabled(approved?.GetValue(fileName) as byte[])));
            }
        }
        finally { Release(shell); }
    }

    private static void ReadPackagedTasks(List<StartupItem> found)
    {
        using var root = Registry.CurrentUser.OpenSubKey(PackagedTasksKey);
        foreach (string family in root?.GetSubKeyNames() ?? Array.Empty<string>())
        {
            using var familyKey = root!.OpenSubKey(family);
            foreach (string taskId in familyKey?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                using var taskKey = familyKey!.OpenSubKey(taskId);
                if (taskKey?.GetValue("State") is not int state) continue;
                // "SpotifyAB.SpotifyMusic_zpdnekdrzrea0" is shown as "SpotifyMusic".
                string name = family.Split('_')[0];
                name = name[(name.IndexOf('.') + 1)..];
                found.Add(NewItem(name, StartupLocation.PackagedTask, family + "!" + taskId, "", family + @"\" + taskId,
                    state is PackagedEnabled or PackagedEnabledByPolicy,
                    protectedReason: state is PackagedDisabledByPolicy or PackagedEnabledByPolicy ? PolicyReason : null));
            }
        }
    }

    private static void ReadScheduledTasks(List<StartupItem> found)
    {
        dynamic? service = null;
        try
        {
            service = CreateScheduler() ?? throw new InvalidOperationException("Task Scheduler is not available");
            ForEachTask((object)service.GetFolder(@"\"), skipWindows: true, task =>
            {
                string name = task.Name;
                if (name == OwnTaskName) return;
                dynamic definition = task.Definition;
                bool atLogon = false;
                dynamic triggers = definition.Triggers;
                for (int i = 1; i <= (int)triggers.Count; i++) atLogon |= (int)triggers.Item(i).Type == TASK_TRIGGER_LOGON;
                if (!atLogon) return;
                var (exe, args) = FirstExec((object)definition);
                found.Add(NewItem(name, StartupLocation.ScheduledTask, ("\"" + exe + "\" " + args).Trim(), exe,
                    (string)task.Path, (bool)task.Enabled));
            });
        }
        finally { Release(service); }
    }

    private static void ReadServices(List<StartupItem> found)
    {
        var demoted = ReadDemotedRecord();
        using var searcher = new ManagementObjectSearcher("SELECT Name,DisplayName,PathName,StartMode FROM Win32_Service");
        foreach (ManagementObject svc in searcher.Get())
        {
            using (svc)
            {
                string name = svc["Name"]?.ToString() ?? "";
                string mode = svc["StartMode"]?.ToString() ?? "";
                // A service this app moved to Manual stays listed, switched off, so it can be put back here.
                bool auto = mode == "Auto";
                if (!auto && !(mode == "Manual" && demoted.Contains(name))) continue;
                string path = svc["PathName"]?.ToString() ?? "";
                string exe = ExePathOf(path);
                string publisher = PublisherOf(exe);
                // Windows' own services are Windows' to run.
                if (publisher.Contains("Microsoft", StringComparison.OrdinalIgnoreCase)) continue;
                string display = svc["DisplayName"]?.ToString() ?? "";
                found.Add(NewItem(display.Length > 0 ? display : name, StartupLocation.Service, path, exe, name, auto, publisher));
            }
        }
    }

    /// <summary>Calls the action for every task in the folder and below it, Windows' own \Microsoft folder left out when asked.</summary>
    internal static void ForEachTask(object folderObject, bool skipWindows, Action<dynamic> action)
    {
        dynamic folder = folderObject;
        try
        {
            string path = folder.Path;
            if (skipWindows && (path.Equals(@"\Microsoft", StringComparison.OrdinalIgnoreCase)
                || path.StartsWith(@"\Microsoft\", StringComparison.OrdinalIgnoreCase))) return;
            dynamic tasks = folder.GetTasks(TASK_ENUM_HIDDEN);
            for (int i = 1; i <= (int)tasks.Count; i++)
            {
                dynamic task = tasks.Item(i);
                // One task that can't be read doesn't hide the others.
                try { action(task); } catch { }
                finally { Release(task); }
            }
            Release(tasks);
            dynamic folders = folder.GetFolders(0);
            for (int i = 1; i <= (int)folders.Count; i++) ForEachTask((object)folders.Item(i), skipWindows, action);
            Release(folders);
        }
        finally { Release(folder); }
    }

    /// <summary>The program and arguments of a task's first "start a program" action.</summary>
    internal static (string exe, string args) FirstExec(object definition)
    {
        dynamic actions = ((dynamic)definition).Actions;
        for (int i = 1; i <= (int)actions.Count; i++)
        {
            dynamic action = actions.Item(i);
            if ((int)action.Type != TASK_ACTION_EXEC) continue;
            return (ExePathOf((string)action.Path), (string)action.Arguments ?? "");
        }
        return ("", "");
    }

    private static StartupItem NewItem(string name, StartupLocation location, string command, string exe,
                                       string valueName, bool enabled, string? publisher = null, string? protectedReason = null)
    {
        // A bare program name ("rundll32.exe") is Windows' own.
        if (exe.Length > 0 && !Path.IsPathRooted(exe) && File.Exists(Path.Combine(Environment.SystemDirectory, exe)))
            exe = Path.Combine(Environment.SystemDirectory, exe);
        var item = new StartupItem
        {
            Name = name, Location = location, Command = command, ExePath = exe, ValueName = valueName, Enabled = enabled,
            Publisher = publisher ?? PublisherOf(exe),
            TargetMissing = exe.Length > 0 && Path.IsPathRooted(exe) && !File.Exists(exe),
        };
        item.Mechanisms.Add(new StartupMechanism { Location = location, Enabled = enabled, ValueName = valueName });
        item.ProtectedReason = protectedReason ?? ProtectedReasonOf(name, exe, item.Publisher);
        if (item.ProtectedReason != null) item.Risk = StartupRisk.Protected;
        else if ((ClassifyCaution(name, exe) ?? UnknownPublisherCaution(item.Publisher, exe)) is string note)
        {
            item.Risk = StartupRisk.Caution;
            item.CautionNote = note;
        }
        return item;
    }

    /// <summary>
    /// One row per program: the same program file started from several places is one row whose
    /// switch changes them all. Programs under the Windows folder (rundll32, cmd) host many
    /// different entries and are never merged.
    /// </summary>
    private static List<StartupItem> Merge(List<StartupItem> found)
    {
        var rows = new List<StartupItem>();
        var byExe = new Dictionary<string, StartupItem>(StringComparer.OrdinalIgnoreCase);
        string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows);
        foreach (var item in found)
        {
            string key = item.ExePath + "|" + item.IsProtected;
            if (item.ExePath.Length == 0 || WindowsSecurity.IsPathInside(item.ExePath, windows) || !byExe.TryGetValue(key, out var row))
            {
                if (item.ExePath.Length > 0) byExe.TryAdd(key, item);
                rows.Add(item);
                continue;
            }
            row.Mechanisms.AddRange(item.Mechanisms);
            row.Enabled = row.Enabled || item.Enabled;
            if (row.CautionNote == null && item.CautionNote != null) { row.Risk = item.Risk; row.CautionNote = item.CautionNote; }
            var names = new List<string> { row.Name };
            if (!string.IsNullOrEmpty(row.MergedSources)) names = row.MergedSources.Split(" + ").ToList();
            if (!names.Contains(item.Name, StringComparer.OrdinalIgnoreCase)) names.Add(item.Name);
            row.MergedSources = names.Count > 1 ? string.Join(" + ", names) : "";
        }
        return rows;
    }

    // ---- Switching ----

    private static bool TrySet(StartupMechanism m, bool enabled)
    {
        try
        {
            switch (m.Location)
            {
                case StartupLocation.ScheduledTask:
                    SetTaskEnabled(m.ValueName, enabled);
                    break;
                case StartupLocation.Service:
                    if (!SetServiceEnabled(m.ValueName, enabled)) return false;
                    break;
                case StartupLocation.PackagedTask:
                    using (var key = Registry.CurrentUser.OpenSubKey(PackagedTasksKey + @"\" + m.ValueName, writable: true))
                    {
                        if (key == null) return false;
                        key.SetValue("State", enabled ? PackagedEnabled : PackagedDisabledByUser, RegistryValueKind.DWord);
                    }
                    break;
                default:
                    using (var key = OpenApproved(m.Location, writable: true))
                        key!.SetValue(m.ValueName, ApprovedValue(enabled, DateTime.UtcNow), RegistryValueKind.Binary);
                    break;
            }
            m.Enabled = enabled;
            return true;
        }
        catch { return false; }
    }

    // Explorer keeps StartupApproved in the 64-bit view, the 32-bit Run key's values under Run32.
    private static RegistryKey? OpenApproved(StartupLocation location, bool writable)
    {
        var (hive, name) = location switch
        {
            StartupLocation.HkcuRun => (RegistryHive.CurrentUser, "Run"),
            StartupLocation.HklmRun => (RegistryHive.LocalMachine, "Run"),
            StartupLocation.HklmRun32 => (RegistryHive.LocalMachine, "Run32"),
            StartupLocation.UserFolder => (RegistryHive.CurrentUser, "StartupFolder"),
            StartupLocation.CommonFolder => (RegistryHive.LocalMachine, "StartupFolder"),
            _ => throw new ArgumentOutOfRangeException(nameof(location)),
        };
        using var root = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64);
        return writable ? root.CreateSubKey(ApprovedKey + name, writable: true) : root.OpenSubKey(ApprovedKey + name);
    }

    private static void SetTaskEnabled(string path, bool enabled)
    {
        dynamic? service = null, folder = null, task = null;
        try
        {
            service = CreateScheduler() ?? throw new InvalidOperationException("Task Scheduler is not available");
            int cut = path.LastIndexOf('\\');
            folder = service.GetFolder(cut > 0 ? path[..cut] : @"\");
            task = folder.GetTask(path[(cut + 1)..]);
            task.Enabled = enabled;
        }
        finally { Release(task); Release(folder); Release(service); }
    }

    private static bool SetServiceEnabled(string name, bool enabled)
    {
        var record = ReadDemotedRecord();
        if (!enabled)
        {
            // Recorded before the change: a demotion with no record could never be put back.
            record.Add(name);
            WriteDemotedRecord(record);
            if (ChangeStartMode(name, "Manual")) return true;
            record.Remove(name);
            WriteDemotedRecord(record);
            return false;
        }
        if (!ChangeStartMode(name, "Automatic")) return false;
        if (record.Remove(name)) WriteDemotedRecord(record);
        return true;
    }

    private static ManagementObject ServiceObject(string name)
        => new(new ManagementPath("Win32_Service.Name=\"" + name.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""));

    private static bool ChangeStartMode(string name, string mode)
    {
        using var svc = ServiceObject(name);
        return Convert.ToUInt32(svc.InvokeMethod("ChangeStartMode", new object[] { mode })) == 0;
    }

    // The services this app moved from Automatic to Manual, in the admin-only data folder.
    private static string DemotedRecordPath => Path.Combine(WindowsSecurity.ProtectedDataRoot, "Startup", "demoted_services.json");

    private static HashSet<string> ReadDemotedRecord()
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        string path = DemotedRecordPath;
        // A record another account could have planted is not acted on.
        if (!File.Exists(path) || File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint)
            || !WindowsSecurity.IsAdminOwnedFile(path)) return names;
        foreach (string n in JsonSerializer.Deserialize<string[]>(File.ReadAllText(path)) ?? Array.Empty<string>()) names.Add(n);
        return names;
    }

    private static void WriteDemotedRecord(HashSet<string> names)
    {
        string path = DemotedRecordPath;
        if (names.Count == 0 && !File.Exists(path)) return;
        WindowsSecurity.EnsureAdminOnlyDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path + ".tmp", JsonSerializer.Serialize(names.ToArray()));
        File.Move(path + ".tmp", path, overwrite: true);
    }

    // ---- Shared Windows helpers (also used by InstallFootprintIndex) ----

    internal static string PublisherOf(string exe)
    {
        try { return File.Exists(exe) ? FileVersionInfo.GetVersionInfo(exe).CompanyName?.Trim() ?? "" : ""; }
        catch { return ""; }
    }

    /// <summary>A COM object by ProgID from its machine-wide registration; null when not registered.</summary>
    internal static object? CreateCom(string progId)
    {
        Type? type = WindowsSecurity.ComTypeFromProgId(progId);
        return type == null ? null : Activator.CreateInstance(type);
    }

    /// <summary>Task Scheduler, connected; null when it isn't registered.</summary>
    internal static object? CreateScheduler()
    {
        object? service = CreateCom("Schedule.Service");
        if (service == null) return null;
        try { ((dynamic)service).Connect(); }
        catch { Release(service); throw; }
        return service;
    }

    /// <summary>A shortcut's target and arguments through WScript.Shell; null when unreadable.</summary>
    internal static string? ShortcutTarget(object? shell, string lnk, out string args)
    {
        args = "";
        if (shell == null) return null;
        dynamic? link = null;
        try
        {
            link = ((dynamic)shell).CreateShortcut(lnk);
            args = (string)link.Arguments ?? "";
            return (string)link.TargetPath;
        }
        catch { return null; }
        finally { Release(link); }
    }

    internal static void Release(object? com)
    {
        try { if (com != null && Marshal.IsComObject(com)) Marshal.FinalReleaseComObject(com); } catch { }
    }
}
