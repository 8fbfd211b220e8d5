using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using TelneVia.Models;

namespace TelneVia.Services;

/// <summary>
/// Settings export and import (Settings → Export / Import). An export is one
/// <see cref="ExportData"/>: the modules applied on this PC (those with an Undo record), the
/// active game profile, a hardware summary and the live values of the settings those modules
/// hold. An import is validated, and its modules are run again through the optimizer the way
/// the Optimize page runs one module, Pro modules only on a Pro licence.
/// </summary>
public sealed class ExportImportService
{
    // The modules a Free licence may run: the optimizer's own selection with every module
    // asked for, as the Optimize page reads it, so the Pro-only rule stands in one place.
    private static readonly HashSet<int> FreeModules =
        OneClickOptimizer.SelectModules(HardwareTier.ULTRA, false, true, false).ToHashSet();

    private static readonly JsonSerializerOptions Indented = new(SecurityHelper.SafeJsonOptions) { WriteIndented = true };

    private readonly RegistryOptimizer _opt;
    private readonly SystemInfo _sys;
    private readonly string _version;
    private readonly string? _activeProfile;

    public ExportImportService()
        : this(MainWindow.RegOpt, MainWindow.SysInfo, MainWindow.VERSION, MainWindow.ProfileMgr?.ActiveProfileId)
    {
    }

    /// <summary>A service over a record store in another folder and a given hardware summary,
    /// as RegistryOptimizer's own folder constructor: for tests.</summary>
    internal ExportImportService(RegistryOptimizer opt, SystemInfo sys, string version, string? activeProfile)
    {
        _opt = opt;
        _sys = sys;
        _version = version;
        _activeProfile = activeProfile;
    }

    /// <summary>The settings of this PC as indented JSON.</summary>
    public string ExportToJson()
    {
        var data = new ExportData
        {
            ActiveGameProfile = _activeProfile,
            AppVersion = _version,
            ExportedAt = DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture),
            HardwareTier = _sys.Tier.ToString(),
            // No machine ID or name: the file is meant to be carried to another PC.
            SystemInfo = new SystemInfoExport
            {
                CpuCores = _sys.CpuCores,
                CpuName = _sys.CpuName,
                GpuName = _sys.GpuName,
                GpuVendor = _sys.GpuVendor,
                TotalRamMB = _sys.TotalRamMB,
                Tier = _sys.Tier.ToString(),
            },
            // Applied is what the Optimize page calls applied: a record on disk that Undo can use.
            AppliedModules = Enumerable.Range(1, RegistryOptimizer.ModuleNames.Length - 1).Where(_opt.HasBackup).ToList(),
        };

        // The snapshot is the live DWORD value of every setting a verified record names; a record
        // that doesn't verify adds nothing.
        foreach (int m in data.AppliedModules)
        {
            if (_opt.ReadVerifiedRecord(m, out var record) != RegistryOptimizer.RecordLoad.Ok) continue;
            foreach (var e in record.Entries)
                if (Module11Record.ReadReg(e.Path, e.Name) is { Ok: true, Value: int v })
                    data.RegistrySnapshot[$@"{e.Path}\{e.Name}"] = v;
        }
        return JsonSerializer.Serialize(data, Indented);
    }

    /// <summary>
    /// The export in <paramref name="json"/>, or null when it is not one: unparsable, from
    /// another app (no version or export time), or naming a module this build doesn't have.
    /// An oversized file throws before it is parsed.
    /// </summary>
    public ExportData? ImportFromJson(string json)
    {
        SecurityHelper.ValidateJsonSize(json);
        ExportData? data;
        try { data = JsonSerializer.Deserialize<ExportData>(json, SecurityHelper.SafeJsonOptions); }
        catch (JsonException) { return null; }
        if (data == null || string.IsNullOrWhiteSpace(data.AppVersion) || data.AppliedModules == null || data.SystemInfo == null
            || !DateTime.TryParse(data.ExportedAt, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out _))
            return null;
        // A module this build can't run would be listed in the confirmation and then not applied.
        if (data.AppliedModules.Any(m => m < 1 || m >= RegistryOptimizer.ModuleNames.Length)) return null;
        data.AppliedModules = data.AppliedModules.Distinct().ToList();
        data.RegistrySnapshot ??= new();
        return data;
    }

    /// <summary>
    /// Runs the imported modules in order, each in the same locked unit as a run from the
    /// Optimize page (backup, module, save, rollback check). Pro modules are skipped unless the
    /// licence is Pro now. A module that can't be proven undoable stops the import with its
    /// reason; the modules before it keep their Undo records.
    /// </summary>
    public void ApplyImportedModules(ExportData data)
    {
        var modules = ModulesToApply(data.AppliedModules, MainWindow.LicMgr?.License?.IsPro == true);
        if (modules.Count == 0) return;
        if (!_opt.TryBeginRun()) throw new InvalidOperationException("Another optimization is already running");
        try
        {
            // Module 1 closes apps, so it keeps the player's exclusions as Boost does.
            HashSet<string>? exclusions = modules.Contains(1) ? LoadExclusions() : null;
            foreach (int m in modules)
            {
                lock (_opt.BackupGate)
                {
                    bool backupStarted = m != 1 && m != 2;
                    if (backupStarted) _opt.BeginBackup(m, $"Module {m}");
                    _opt.RunModuleByNumber(m, _sys, exclusions);
                    if (backupStarted) _opt.SaveBackup();
                    if (backupStarted) OneClickOptimizer.VerifyRollback(_opt, m);
                }
            }
        }
        finally
        {
            _opt.EndRun();
        }
    }

    /// <summary>The imported modules that run on this licence, each once, in module order.</summary>
    internal static List<int> ModulesToApply(IEnumerable<int> modules, bool isPro) =>
        modules.Distinct().Where(m => isPro || FreeModules.Contains(m)).OrderBy(m => m).ToList();

    private static HashSet<string> LoadExclusions() => Views.ProcessSelectWindow.LoadExclusions();
}
