using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// Choose modules: every optimization module with its own Run and Undo. A run takes the same
/// backup, rollback check and run gate as a Boost run, one module at a time.
/// </summary>
public partial class OptimizeView : UserControl
{
    /// <summary>
    /// The modules a Free licence may run: OneClickOptimizer's own selection with every module
    /// asked for, so the Pro-only rule stands in one place.
    /// </summary>
    private static readonly HashSet<int> FreeModules =
        OneClickOptimizer.SelectModules(HardwareTier.ULTRA, false, true, false).ToHashSet();

    private bool _busy;

    public OptimizeView()
    {
        InitializeComponent();
        Loaded += async (_, _) => await ReloadAsync();
    }

    /// <summary>The name a module goes by on every page.</summary>
    internal static string ModuleDisplayName(int module) => OptimizationReceipt.ModuleLabel(module);

    private static bool IsProOnly(int module) => !FreeModules.Contains(module);

    private async Task ReloadAsync()
    {
        RegistryOptimizer opt = MainWindow.RegOpt;
        bool isPro = MainWindow.LicMgr?.License?.IsPro == true;
        // HasBackup reads the record files, so the states are gathered off the UI thread. A
        // record that can't be read counts as none, which offers no Undo.
        var onRecord = await Task.Run(() => HistoryView.AllModules
            .Where(n => { try { return opt.HasBackup(n); } catch { return false; } })
            .ToHashSet());
        ModuleList.ItemsSource = HistoryView.AllModules.Select(n => new ModuleRow
        {
            Module = n,
            Name = ModuleDisplayName(n),
            Secondary = !isPro && IsProOnly(n) ? "Pro module · needs a Pro licence"
                : n is 1 or 2 ? "One-way · no Undo"
                : onRecord.Contains(n) ? "Applied · Undo available" : "",
            CanRun = isPro || !IsProOnly(n),
            CanUndo = onRecord.Contains(n),
        }).ToList();
        ModuleList.IsEnabled = !_busy;
    }

    /// <summary>
    /// What the user is asked before one module runs. Modules 1 and 2 keep no backup, and
    /// module 11 lowers Windows security, so both are named before anything is written.
    /// </summary>
    internal static string RunConfirmMessage(string name, int module)
    {
        string text = $"Run {name} (module {module}) now?\n\n";
        if (module is 1 or 2)
            text += "This module is one-way: what it ends or clears can't be put back.";
        else
            text += "Its changes are backed up first; Undo on this page or in History puts them back.";
        if (module == 11)
        {
            text += "\n\nIt disables VBS/HVCI and the Spectre/Meltdown mitigations. That LOWERS Windows security.";
            if (Module11Consent.VanguardSentence(Module11Consent.ReadVanguard()) is string vanguard)
                text += "\n\n" + vanguard;
        }
        return text;
    }

    private async void Run_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy || sender is not Button { Tag: int n })
            return;
        // Checked on the click as well as on the row: a Pro module needs a Pro licence now.
        if (IsProOnly(n) && MainWindow.LicMgr?.License?.IsPro != true)
        {
            ShowStatus(ModuleDisplayName(n) + " is a Pro module. It needs a Pro licence.", null);
            return;
        }
        RegistryOptimizer opt = MainWindow.RegOpt;
        string name = ModuleDisplayName(n);
        if (opt.RunInProgress)
        {
            ShowStatus("Another optimization is already running.", null);
            return;
        }
        if (MessageBox.Show(RunConfirmMessage(name, n), "Run module",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        // The gate is taken after the answer, because another run may have started meanwhile.
        if (!opt.TryBeginRun())
        {
            ShowStatus("Another optimization is already running.", null);
            return;
        }

        _busy = true;
        ModuleList.IsEnabled = false;
        ShowStatus("Running " + name + "…", null);
        var lines = new ConcurrentQueue<string>();
        Action<string> capture = lines.Enqueue;
        opt.OnLog += capture;
        string outcome;
        try
        {
            SystemInfo sys = MainWindow.SysInfo;
            HashSet<string> exclusions = ProcessSelectWindow.LoadExclusions();
            // The same locked unit a Boost run uses: backup, module, save and the rollback check,
            // so no other run's backup rows can interleave. Modules 1 and 2 keep no backup.
            await Task.Run(() =>
            {
                lock (opt.BackupGate)
                {
                    bool backupStarted = n != 1 && n != 2;
                    if (backupStarted) opt.BeginBackup(n, $"Module {n}");
                    opt.RunModuleByNumber(n, sys, exclusions);
                    if (backupStarted) opt.SaveBackup();
                    if (backupStarted) OneClickOptimizer.VerifyRollback(opt, n);
                }
            });
            outcome = name + " applied.";
        }
        catch (Exception ex)
        {
            outcome = name + " failed: " + ex.Message;
        }
        finally
        {
            opt.OnLog -= capture;
            opt.EndRun();
            _busy = false;
        }
        ShowStatus(outcome, lines);
        await ReloadAsync();
    }

    private async void Undo_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _busy || sender is not Button { Tag: int n })
            return;
        RegistryOptimizer opt = MainWindow.RegOpt;
        if (opt.RunInProgress)
        {
            ShowStatus("Another optimization is running. Undo once it finishes.", null);
            return;
        }
        string name = ModuleDisplayName(n);
        if (MessageBox.Show(RegistryOptimizer.UndoConfirmMessage(name, n), "Undo module",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;
        if (!opt.TryBeginRun())
        {
            ShowStatus("Another optimization is running. Undo once it finishes.", null);
            return;
        }

        _busy = true;
        ModuleList.IsEnabled = false;
        var lines = new ConcurrentQueue<string>();
        Action<string> capture = lines.Enqueue;
        opt.OnLog += capture;
        bool stillOnRecord;
        try
        {
            try
            {
                await Task.Run(() => opt.UndoModule(n));
            }
            catch { }
            finally
            {
                opt.OnLog -= capture;
            }
            // Success is judged by whether the record is gone; one that can't be checked counts
            // as still there, so the shortfall is shown rather than a success.
            try { stillOnRecord = await Task.Run(() => opt.HasBackup(n)); }
            catch { stillOnRecord = true; }
        }
        finally
        {
            opt.EndRun();
            _busy = false;
        }

        if (!stillOnRecord)
        {
            ShowStatus(name + " undone.", lines);
        }
        else
        {
            bool restoredSome = lines.Any(RegistryOptimizer.UndoRestoredSomething);
            ShowStatus(RegistryOptimizer.UndoShortfallTitle(lines, restoredSome, null), lines);
            MessageBox.Show(RegistryOptimizer.UndoShortfallMessage(name, lines, restoredSome, null),
                RegistryOptimizer.UndoShortfallTitle(lines, restoredSome, null),
                MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        await ReloadAsync();
    }

    private void ShowStatus(string text, IEnumerable<string>? log)
    {
        StatusText.Text = text;
        string joined = log is null ? "" : string.Join("\n", log);
        LogText.Text = joined;
        LogText.Visibility = joined.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    internal sealed class ModuleRow
    {
        public int Module { get; init; }
        public string Name { get; init; } = "";
        public string Secondary { get; init; } = "";
        public bool CanRun { get; init; }
        public bool CanUndo { get; init; }
    }
}
