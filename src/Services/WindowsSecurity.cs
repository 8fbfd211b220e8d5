using System.Diagnostics;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32;

namespace TelneVia.Services;

/// <summary>
/// Windows-side trust rules: the admin-only data folder, owner and ACL checks, path containment,
/// system tools and COM classes resolved from their fixed machine-wide places, and whether the
/// installed executable sits where only administrators can change it.
/// </summary>
public static class WindowsSecurity
{
    // Built on first use, so the path rules below work where Windows security types don't load.
    private static class Sids
    {
        internal static readonly SecurityIdentifier Administrators = new(WellKnownSidType.BuiltinAdministratorsSid, null);
        internal static readonly SecurityIdentifier LocalSystem = new(WellKnownSidType.LocalSystemSid, null);
        internal static readonly SecurityIdentifier TrustedInstaller = new("S-1-5-80-956008885-3418522649-1831038044-1853292631-2271478464");
        internal static readonly SecurityIdentifier CreatorOwner = new(WellKnownSidType.CreatorOwnerSid, null);
    }

    // Rights that let a principal replace, rewrite or re-permission a file or folder.
    private const FileSystemRights ChangeRights = FileSystemRights.WriteData | FileSystemRights.AppendData
        | FileSystemRights.Delete | FileSystemRights.DeleteSubdirectoriesAndFiles
        | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership;
    private const int GenericAll = 0x10000000, GenericWrite = 0x40000000;

    /// <summary>The per-machine data folder under ProgramData that only administrators may
    /// change. Throws when Windows can't name ProgramData.</summary>
    public static string ProtectedDataRoot
    {
        get
        {
            var programData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (string.IsNullOrEmpty(programData))
                throw new InvalidOperationException("ProgramData could not be located.");
            return Path.Combine(programData, "BRUTAL");
        }
    }

    /// <summary>
    /// Creates <paramref name="path"/> if needed and gives it an admin-only ACL: owned by
    /// Administrators, full control for SYSTEM and Administrators alone, inherited by everything
    /// inside, nothing inherited from above. Folders between <see cref="ProtectedDataRoot"/> and
    /// the path get the same. Throws when the folder is a link or can't be secured. Returns the
    /// full path.
    /// </summary>
    public static string EnsureAdminOnlyDirectory(string path)
    {
        var full = Path.GetFullPath(path);
        // A user who could rename a parent could swap the secured folder for one of their own, so
        // every parent inside the data root is secured first.
        var root = Path.GetFullPath(ProtectedDataRoot);
        var parent = Path.GetDirectoryName(full);
        if (parent != null && IsPathInside(parent, root)) EnsureAdminOnlyDirectory(parent);

        var dir = Directory.CreateDirectory(full);
        // A junction planted in advance would have the ACL below land on its target.
        if (dir.Attributes.HasFlag(FileAttributes.ReparsePoint))
            throw new IOException("The folder is a link, so it was not used.");

        var acl = new DirectorySecurity();
        acl.SetOwner(Sids.Administrators);
        acl.SetAccessRuleProtection(isProtected: true, preserveInheritance: false);
        foreach (var sid in new[] { Sids.LocalSystem, Sids.Administrators })
            acl.AddAccessRule(new FileSystemAccessRule(sid, FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit,
                PropagationFlags.None, AccessControlType.Allow));
        dir.SetAccessControl(acl);
        return full;
    }

    /// <summary>True when the file's owner is Administrators, SYSTEM or TrustedInstaller.</summary>
    public static bool IsAdminOwnedFile(string path)
    {
        var owner = new FileInfo(path).GetAccessControl(AccessControlSections.Owner)
            .GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        return owner != null && IsPrivileged(owner);
    }

    /// <summary>
    /// True when <paramref name="path"/> is <paramref name="root"/> or lies beneath it, compared
    /// by whole folder names after "." and ".." are resolved and ignoring case: C:\ab is not
    /// inside C:\a, and C:\a\..\b is not either. A blank path or root is never inside.
    /// </summary>
    public static bool IsPathInside(string path, string root)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(root)) return false;
        var p = Segments(path);
        var r = Segments(root);
        if (p is null || r is null || r.Count == 0 || p.Count < r.Count) return false;
        for (int i = 0; i < r.Count; i++)
            if (!string.Equals(p[i], r[i], StringComparison.OrdinalIgnoreCase)) return false;
        return true;
    }

    // A Windows path as its folder names ("C:", "a", "b"), with "." dropped and ".." applied.
    // Worked out here rather than by Path.GetFullPath so the rule is the same on every host; a
    // path not rooted at a drive or share is first made full. Null when ".." climbs above the root.
    private static List<string>? Segments(string path)
    {
        var s = path.Trim().Replace('/', '\\');
        if (s.StartsWith(@"\\?\", StringComparison.Ordinal)) s = s.Substring(4);
        bool rooted = s.StartsWith(@"\\", StringComparison.Ordinal)
            || (s.Length >= 3 && char.IsLetter(s[0]) && s[1] == ':' && s[2] == '\\');
        if (!rooted) s = Path.GetFullPath(s).Replace('/', '\\');
        var parts = new List<string>();
        foreach (var part in s.Split('\\', StringSplitOptions.RemoveEmptyEntries))
        {
            if (part == ".") continue;
            if (part == "..")
            {
                if (parts.Count <= 1) return null;
                parts.RemoveAt(parts.Count - 1);
                continue;
            }
            parts.Add(part);
        }
        return parts;
    }

    /// <summary>The full path of a tool in the Windows system folder, so a same-named program
    /// earlier on PATH or in the working folder is never the one started.</summary>
    public static string SystemExecutable(string name)
        => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), Path.GetFileName(name));

    /// <summary>
    /// The COM class a ProgID names, looked up in the machine-wide registration only, so a
    /// per-user registration can't redirect it. Null when the ProgID isn't registered.
    /// </summary>
    public static Type? ComTypeFromProgId(string progId)
    {
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Classes\" + progId + @"\CLSID");
            if (key?.GetValue(null) is string clsid && Guid.TryParse(clsid, out var guid))
                return Type.GetTypeFromCLSID(guid, throwOnError: false);
        }
        catch { }
        return null;
    }

    /// <summary>Limits a PowerShell child's module search to the machine-wide module folders,
    /// which only administrators can change, so no user-writable module shadows a system one.</summary>
    public static void ConfinePowerShellModulePath(ProcessStartInfo psi)
    {
        psi.Environment["PSModulePath"] = string.Join(";",
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "WindowsPowerShell", "Modules"),
            Path.Combine(Environment.SystemDirectory, "WindowsPowerShell", "v1.0", "Modules"));
    }

    /// <summary>True when <see cref="CheckInstalledExecutable"/> finds the executable protected.</summary>
    public static bool IsProtectedInstalledExecutable(string? path)
        => !string.IsNullOrWhiteSpace(path) && CheckInstalledExecutable(path).Trust == InstallTrust.Protected;

    /// <summary>
    /// Whether an executable is installed where only administrators can change it: under Program
    /// Files, with the file and every folder up to the Program Files folder owned by and
    /// changeable only by SYSTEM, Administrators or TrustedInstaller. Location is the install
    /// folder, or the file or folder another account can change, with that account as Principal.
    /// </summary>
    internal static InstallTrustVerdict CheckInstalledExecutable(string exePath)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(exePath) || !File.Exists(exePath))
                return new InstallTrustVerdict(InstallTrust.Missing, exePath);
            var full = Path.GetFullPath(exePath);
            var folder = Path.GetDirectoryName(full)!;
            var programFiles = new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 }
                .Select(Environment.GetFolderPath)
                .FirstOrDefault(r => !string.IsNullOrEmpty(r) && IsPathInside(folder, r));
            if (programFiles is null) return new InstallTrustVerdict(InstallTrust.OutsideProgramFiles, folder);

            for (string? p = full; p != null; p = Path.GetDirectoryName(p))
            {
                FileSystemSecurity acl = p == full
                    ? new FileInfo(p).GetAccessControl()
                    : new DirectoryInfo(p).GetAccessControl();
                if (UnprivilegedChanger(acl) is { } who)
                    return new InstallTrustVerdict(InstallTrust.WritableByUnprivileged, p, who);
                if (string.Equals(Path.TrimEndingDirectorySeparator(p),
                        Path.TrimEndingDirectorySeparator(programFiles), StringComparison.OrdinalIgnoreCase))
                    break;
            }
            return new InstallTrustVerdict(InstallTrust.Protected, folder);
        }
        catch
        {
            // An ACL that can't be read proves nothing either way.
            return new InstallTrustVerdict(InstallTrust.Unverifiable);
        }
    }

    // The first account other than SYSTEM, Administrators or TrustedInstaller that owns the object
    // or is allowed to change it; null when there is none.
    private static string? UnprivilegedChanger(FileSystemSecurity acl)
    {
        if (acl.GetOwner(typeof(SecurityIdentifier)) is SecurityIdentifier owner && !IsPrivileged(owner))
            return AccountName(owner);
        foreach (FileSystemAccessRule rule in acl.GetAccessRules(true, true, typeof(SecurityIdentifier)))
        {
            if (rule.AccessControlType != AccessControlType.Allow) continue;
            // An inherit-only entry applies to children, which are checked on their own.
            if (rule.PropagationFlags.HasFlag(PropagationFlags.InheritOnly)) continue;
            int rights = (int)rule.FileSystemRights;
            if ((rule.FileSystemRights & ChangeRights) == 0 && (rights & (GenericAll | GenericWrite)) == 0) continue;
            if (rule.IdentityReference is SecurityIdentifier sid && !IsPrivileged(sid) && sid != Sids.CreatorOwner)
                return AccountName(sid);
        }
        return null;
    }

    private static bool IsPrivileged(SecurityIdentifier sid)
        => sid == Sids.Administrators || sid == Sids.LocalSystem || sid == Sids.TrustedInstaller;

    private static string AccountName(SecurityIdentifier sid)
    {
        try { return sid.Translate(typeof(NTAccount)).Value; }
        catch { return sid.Value; }
    }
}
