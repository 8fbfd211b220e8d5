using System.Diagnostics;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// The names of what is installed, for Clean Uninstall: Programs and Features entries (name,
/// publisher, install folder, program file), Store packages, running processes, Start Menu
/// entries and the Program Files folders. A folder whose name matches one of them is never
/// reported as left behind. The Program Files folder names are kept apart, because a Program
/// Files folder always matches its own name.
/// </summary>
public sealed class InstalledAppInventory
{
    public event Action<string>? OnLog;

    private sealed record Names(HashSet<string> Installed, HashSet<string> ProgramFolders);
    // Replaced whole by each read, so a check never sees a half-built list.
    private volatile Names _names = new(new HashSet<string>(), new HashSet<string>());

    /// <summary>Reads every source. One that can't be read is logged and the rest still count.</summary>
    public void EnumerateInstalledApps()
    {
        var installed = new List<string>();
        var programFolders = new List<string>();
        void Read(string source, Action read)
        {
            try { read(); }
            catch (Exception ex) { OnLog?.Invoke($"  {source} could not be read: {ex.Message}"); }
        }
        Read("Programs and Features", () => InstallFootprintIndex.ForEachSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", k =>
        {
            // Key names that are product codes ({GUID}) name nothing.
            string keyName = Path.GetFileName(k.Name);
            if (!Guid.TryParse(keyName, out _)) installed.Add(keyName);
            installed.Add(k.GetValue("DisplayName")?.ToString() ?? "");
            installed.Add(k.GetValue("Publisher")?.ToString() ?? "");
            installed.Add(Path.GetFileName((k.GetValue("InstallLocation")?.ToString() ?? "").Trim().Trim('"').TrimEnd('\\')));
            installed.Add(Path.GetFileNameWithoutExtension(StartupManagerService.ExePathOf(k.GetValue("DisplayIcon")?.ToString() ?? "")));
        }));
        Read("Store packages", () =>
        {
            using var packages = Registry.CurrentUser.OpenSubKey(@"Software\Classes\Local Settings\Software\Microsoft\Windows\CurrentVersion\AppModel\Repository\Packages");
            // "SpotifyAB.SpotifyMusic_1.2.3_x64__zpdnekdrzrea0" gives "SpotifyAB.SpotifyMusic" and "SpotifyMusic".
            foreach (string full in packages?.GetSubKeyNames() ?? Array.Empty<string>())
            {
                string name = full.Split('_')[0];
                installed.Add(name);
                installed.Add(name[(name.IndexOf('.') + 1)..]);
            }
        });
        Read("running processes", () =>
        {
            foreach (var p in Process.GetProcesses())
                using (p) installed.Add(p.ProcessName);
        });
        Read("Program Files", () =>
        {
            // Two levels, so "Vendor\Product" gives both names.
            foreach (var root in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
            {
                string dir = Environment.GetFolderPath(root);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                foreach (string top in Directory.EnumerateDirectories(dir))
                {
                    programFolders.Add(Path.GetFileName(top));
                    try { programFolders.AddRange(Directory.EnumerateDirectories(top).Select(Path.GetFileName)!); } catch { }
                }
            }
            // Per-user installs live in %LocalAppData%\Programs, which the sweep never looks at.
            string user = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs");
            if (Directory.Exists(user)) installed.AddRange(Directory.EnumerateDirectories(user).Select(Path.GetFileName)!);
        });
        Read("Start Menu", () =>
        {
            foreach (var root in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.CommonPrograms })
            {
                string dir = Environment.GetFolderPath(root);
                if (string.IsNullOrEmpty(dir) || !Directory.Exists(dir)) continue;
                installed.AddRange(Directory.EnumerateDirectories(dir, "*", SearchOption.AllDirectories).Select(Path.GetFileName)!);
                installed.AddRange(Directory.EnumerateFiles(dir, "*.lnk", SearchOption.AllDirectories).Select(Path.GetFileNameWithoutExtension)!);
            }
        });
        Load(installed, programFolders);
        OnLog?.Invoke($"  {_names.Installed.Count + _names.ProgramFolders.Count} installed-application names known.");
    }

    /// <summary>Takes the names read, normalized; empty ones are dropped.</summary>
    internal void Load(IEnumerable<string?> installed, IEnumerable<string?> programFolders)
    {
        static HashSet<string> Set(IEnumerable<string?> names)
            => names.Select(n => Normalize(n ?? "")).Where(n => n.Length > 0).ToHashSet(StringComparer.Ordinal);
        _names = new Names(Set(installed), Set(programFolders));
    }

    /// <summary>True when the folder's name matches anything installed, Program Files folders included.</summary>
    public bool IsKnownInstalled(string folderName)
    {
        var names = _names;
        string token = Normalize(folderName);
        return Matches(token, names.Installed) || Matches(token, names.ProgramFolders);
    }

    /// <summary>The same, without the Program Files folder names: for judging a Program Files folder itself.</summary>
    public bool IsKnownInstalledExcludingProgramFolders(string folderName)
        => Matches(Normalize(folderName), _names.Installed);

    /// <summary>Lower-case letters and digits only: "OBS-Studio" and "obs studio" both give "obsstudio".</summary>
    public static string Normalize(string folderName)
    {
        var sb = new StringBuilder((folderName ?? "").Length);
        foreach (char c in folderName ?? "")
            if (char.IsLetterOrDigit(c)) sb.Append(char.ToLowerInvariant(c));
        return sb.ToString();
    }

    /// <summary>
    /// The same name, a longer name holding the folder's ("zoom" in "zoomworkplace"), or a name
    /// the folder's starts with ("spotify" for "spotifywebhelper"). Below four characters only
    /// the same name counts, so short names don't match everything.
    /// </summary>
    private static bool Matches(string token, HashSet<string> names)
    {
        if (token.Length == 0) return false;
        if (names.Contains(token)) return true;
        foreach (string n in names)
            if ((token.Length >= 4 && n.Contains(token, StringComparison.Ordinal))
                || (n.Length >= 4 && token.StartsWith(n, StringComparison.Ordinal))) return true;
        return false;
    }
}
