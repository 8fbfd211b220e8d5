using System.Globalization;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using TelneVia.Controls;
using TelneVia.Models;
using TelneVia.Services;

namespace TelneVia.Views;

/// <summary>
/// The emulator game profiles: each mobile game's emulator settings, priority and network rules,
/// applied to the emulators found on this PC, and the custom settings an apply uses in place of
/// the tier's. Applying is Pro; removing is not.
/// </summary>
public partial class GameProfileView : UserControl, INavigationTarget
{
    // Custom settings sit in the profiles folder, in the file Game Mode reads its "Custom" mark from.
    private static string CustomDir => Path.GetDirectoryName(GameModeView.CustomProfilesFile)!;
    private static string CustomFile => Path.GetFileName(GameModeView.CustomProfilesFile);

    private GameProfile? _selected;
    private string? _pendingId;
    private string? _emulatorsLine;
    private bool _scanStarted;
    private bool _rendering;
    private bool _busy;

    public GameProfileView()
    {
        InitializeComponent();
        foreach (var r in GameProfileData.Renderers)
            EditRenderer.Items.Add(r);
        Loaded += OnLoaded;
    }

    /// <summary>INavigationTarget. A profile id selects that profile.</summary>
    public void OnNavigatedTo(object? arg)
    {
        if (arg is not string id || string.IsNullOrWhiteSpace(id)) return;
        // The router hands the argument over before the page has loaded; OnLoaded selects it.
        if (!IsLoaded)
        {
            _pendingId = id;
            return;
        }
        SelectById(id);
    }

    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        RenderApplyMode();
        RenderList();
        if (_pendingId != null)
        {
            SelectById(_pendingId);
            _pendingId = null;
        }
        // The retired-profile check reads the registry, so it does not run on the UI thread.
        Task.Run(GameProfileManager.RefreshRetiredLeftovers)
            .ContinueWith(_ => Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsLoaded) RenderList();
            })));
        // The emulator scan walks every drive, so it runs once per page.
        if (!_scanStarted) ScanEmulators();
        else if (_emulatorsLine != null) EmulatorsText.Text = _emulatorsLine;
    }

    private async void ScanEmulators()
    {
        _scanStarted = true;
        string line;
        try
        {
            var (found, complete) = await Task.Run(() =>
            {
                var list = EmulatorScanner.Scan(out var done);
                return (list, done);
            });
            var names = found.Where(x => x.IsDetected).Select(x => x.Name).ToList();
            line = names.Count > 0
                ? "Emulators on this PC: " + string.Join(", ", names) + (complete ? "" : " · couldn't check every place")
                : complete ? "No supported emulator found · checks " + string.Join(", ", EmulatorScanner.SupportedNames)
                : "Couldn't finish looking for emulators";
        }
        catch
        {
            line = "Couldn't check emulators";
        }
        _emulatorsLine = line;
        if (IsLoaded) EmulatorsText.Text = line;
    }

    // The same words as Game Mode's auto-apply chip.
    private void RenderApplyMode()
    {
        bool running = MainWindow.Guardian.IsRunning;
        bool pro = MainWindow.LicMgr?.License?.IsPro == true;
        ApplyModeText.Text = !running
            ? "Guardian off · emulator profiles apply when Guardian detects the game" + (pro ? "" : " · applying is Pro")
            : !pro ? "Detection only · applying profiles is Pro"
            : "Auto-apply on · emulator profiles, when Guardian detects the game";
    }

    private void RenderList()
    {
        string? activeId = MainWindow.ProfileMgr?.ActiveProfileId;
        var customIds = GameModeView.LoadCustomProfileIds();
        string tierWord = GameModeView.TierWord(MainWindow.SysInfo.Tier);
        string? keep = _selected?.Id;

        // Clearing the list raises a selection change; the selection is put back afterwards.
        _rendering = true;
        ProfileList.Items.Clear();
        _selected = null;
        foreach (var p in GameProfileManager.Listed(activeId, GameProfileManager.RetiredLeftovers.Contains))
        {
            string? status = GameModeView.ProfileRowStatus(p, p.Id == activeId, customIds.Contains(p.Id), tierWord);
            var item = new ListBoxItem { Content = status is null ? p.Name : $"{p.Name} · {status}", Tag = p };
            item.SetResourceReference(ForegroundProperty, "TextBrush");
            ProfileList.Items.Add(item);
            if (p.Id == keep)
            {
                ProfileList.SelectedItem = item;
                _selected = p;
            }
        }
        _rendering = false;
        ShowDetail();
    }

    private void SelectById(string id)
    {
        foreach (ListBoxItem item in ProfileList.Items)
        {
            if (item.Tag is GameProfile p && string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
            {
                ProfileList.SelectedItem = item;
                item.BringIntoView();
                return;
            }
        }
    }

    private void ProfileList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (_rendering) return;
        _selected = (ProfileList.SelectedItem as ListBoxItem)?.Tag as GameProfile;
        ActionStatus.Visibility = Visibility.Collapsed;
        ShowDetail();
    }

    private void ShowDetail()
    {
        var p = _selected;
        DetailPanel.Visibility = p == null ? Visibility.Collapsed : Visibility.Visible;
        if (p == null) return;

        var tier = MainWindow.SysInfo.Tier;
        bool applied = p.Id == MainWindow.ProfileMgr?.ActiveProfileId;
        DetailName.Text = p.Name;
        // A retired profile says why it is no longer applied, in the words its apply refusal uses.
        DetailStatus.Text = GameProfileManager.ApplyRefusal(p)?.Trim() ?? (applied ? "Applied" : "Not applied");
        var files = p.EmulatorConfigs.Where(kv => kv.Value.Length > 0).Select(kv => kv.Key).ToList();
        DetailEmulators.Text = files.Count > 0
            ? "Writes the settings files of " + string.Join(", ", files) + "; other emulators are set by hand"
            : "Writes no emulator settings files; set the values in your emulator";
        DetailTierHead.Text = $"Recommended for your {GameModeView.TierWord(tier)} tier";
        DetailSettings.Text = GameProfileManager.GetEmulatorSettingsSummary(p, tier, MainWindow.SysInfo.GpuVendor);

        var custom = LoadCustomSettingsFor(p.Id);
        CustomNote.Text = custom != null
            ? "Saved: an apply uses these in place of the tier's"
            : "None saved: an apply uses the tier's, shown here to start from";
        FillEditor(custom ?? p.GetTierSettings(tier));
        RefreshButtons();
    }

    private void FillEditor(EmulatorSettings s)
    {
        EditResolution.Text = s.Resolution;
        EditCpuCores.Text = s.CpuCores.ToString(CultureInfo.InvariantCulture);
        EditRamMb.Text = s.RamMB.ToString(CultureInfo.InvariantCulture);
        EditDpi.Text = s.Dpi.ToString(CultureInfo.InvariantCulture);
        EditTargetFps.Text = s.TargetFps.ToString(CultureInfo.InvariantCulture);
        EditRenderer.SelectedItem = s.Renderer;
    }

    private void RefreshButtons()
    {
        bool retired = _selected?.Retired ?? true;
        BtnApply.IsEnabled = !_busy && !retired;
        BtnSaveCustom.IsEnabled = !_busy && !retired;
        BtnClearCustom.IsEnabled = !_busy && !retired;
        BtnRemove.IsEnabled = !_busy && _selected != null;
        ProfileList.IsEnabled = !_busy;
    }

    private void SetBusy(bool busy)
    {
        _busy = busy;
        RefreshButtons();
    }

    private void ShowStatus(string text, bool warn)
    {
        ActionStatus.Text = text;
        ActionStatus.SetResourceReference(StyleProperty, warn ? "DsWarnText" : "DsSmall");
        ActionStatus.Visibility = Visibility.Visible;
    }

    private async void Apply_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _selected == null || _busy) return;

        // A missing license manager or license counts as not Pro.
        if (!(MainWindow.LicMgr?.License?.IsPro).GetValueOrDefault())
        {
            if (MessageBox.Show("Applying game profiles is part of Pro.\n\nOpen License?", "Pro required",
                    MessageBoxButton.YesNo, MessageBoxImage.Information) == MessageBoxResult.Yes)
                MainWindow.Instance?.NavigateTo("NavLicense");
            return;
        }

        var p = _selected;
        var tier = MainWindow.SysInfo.Tier;
        var gpu = MainWindow.SysInfo.GpuVendor;
        var mgr = MainWindow.ProfileMgr;
        SetBusy(true);
        ShowLog();
        mgr.OnLog += AppendLog;
        string status;
        bool warn = false;
        try
        {
            var renderer = "";
            var result = await Task.Run(() =>
            {
                // As the Game Library applies it: custom settings where saved, else the tier's.
                var custom = LoadCustomSettingsFor(p.Id);
                renderer = GameProfileManager.EffectiveRenderer(gpu, (custom ?? p.GetTierSettings(tier)).Renderer);
                return mgr.ApplyProfile(p, tier, gpu, custom, true);
            });
            status = ApplyStatusText(result, renderer);
        }
        catch (Exception ex)
        {
            status = "Couldn't apply: " + ex.Message;
            warn = true;
        }
        finally
        {
            mgr.OnLog -= AppendLog;
            SetBusy(false);
        }
        if (!IsLoaded) return;
        RenderList();
        ShowStatus(status, warn);
    }

    private async void Remove_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _selected == null || _busy) return;
        var p = _selected;
        // The same confirmation the Game Library asks.
        string details = $"Its {GameLibraryView.RemovedEntries(null, p)} entries will be deleted. Emulator config files it changed stay as they are.";
        if (GameLibraryView.WritesSystemQos(null, p))
            details += "\n\n" + GameLibraryView.EarlierQosLine;
        if (MessageBox.Show($"Remove the tuning for \"{p.Name}\"?\n\n{details}", "Remove tuning",
                MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes || !IsLoaded || _busy)
            return;

        var mgr = MainWindow.ProfileMgr;
        SetBusy(true);
        ShowLog();
        mgr.OnLog += AppendLog;
        string status;
        bool warn = false;
        try
        {
            await Task.Run(() => mgr.RemoveProfile(p));
            status = "Tuning removed";
        }
        catch (Exception ex)
        {
            status = "Couldn't remove: " + ex.Message;
            warn = true;
        }
        finally
        {
            mgr.OnLog -= AppendLog;
            SetBusy(false);
        }
        if (!IsLoaded) return;
        RenderList();
        ShowStatus(status, warn);
    }

    private void SaveCustom_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _selected == null || _busy) return;
        var p = _selected;
        var entry = new JsonObject
        {
            ["resolution"] = EditResolution.Text.Trim(),
            ["cpuCores"] = Number(EditCpuCores.Text),
            ["ramMB"] = Number(EditRamMb.Text),
            ["dpi"] = Number(EditDpi.Text),
            ["targetFps"] = Number(EditTargetFps.Text),
            ["renderer"] = EditRenderer.SelectedItem as string ?? "",
        };
        // The values are held to the rules the profile file's own tiers are held to.
        var check = new JsonObject { ["custom"] = entry };
        try
        {
            GameProfileData.Settings(JsonSerializer.SerializeToElement(check), "custom");
        }
        catch (Exception ex)
        {
            ShowStatus("Not saved: " + ex.Message.Replace("tiers.custom.", ""), true);
            return;
        }
        check.Remove("custom");

        var outcome = WriteCustom(root => root[p.Id] = entry);
        RenderList();
        if (outcome == ConfigFolder.Outcome.Written)
            ShowStatus("Custom settings saved · apply the profile to use them", false);
        else
            ShowStatus("Couldn't save the custom settings: " + outcome, true);
    }

    private void ClearCustom_Click(object sender, RoutedEventArgs e)
    {
        if (!IsLoaded || _selected == null || _busy) return;
        var p = _selected;
        var outcome = WriteCustom(root => root.Remove(p.Id));
        RenderList();
        if (outcome == ConfigFolder.Outcome.Written)
            ShowStatus("Custom settings removed · an apply uses the tier's", false);
        else
            ShowStatus("Couldn't change the custom settings: " + outcome, true);
    }

    // A whole number is stored as a number; anything else stays text, so the rules refuse it.
    private static JsonNode Number(string text)
        => int.TryParse(text.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n)
            ? JsonValue.Create(n)
            : JsonValue.Create(text.Trim());

    /// <summary>
    /// Reads the custom settings file, lets <paramref name="edit"/> change it and writes it back.
    /// </summary>
    private static ConfigFolder.Outcome WriteCustom(Action<JsonObject> edit)
    {
        try
        {
            // The profiles folder is created only under a parent that is missing or a plain
            // folder, as the profile manager creates it.
            if (ConfigFolder.CheckFolder(CustomDir) == ConfigFolder.Outcome.NotFound)
            {
                var parent = Path.GetDirectoryName(CustomDir);
                if (parent == null || ConfigFolder.CheckFolder(parent)
                        is not (ConfigFolder.Outcome.NotFound or ConfigFolder.Outcome.Read))
                    return ConfigFolder.Outcome.NotPlainFolder;
                Directory.CreateDirectory(CustomDir);
            }
            var (read, text) = ConfigFolder.ReadText(CustomDir, CustomFile);
            if (read is not (ConfigFolder.Outcome.Read or ConfigFolder.Outcome.NotFound)) return read;
            // A file that is not a JSON object starts over; nothing in it could be used.
            JsonObject root;
            try { root = JsonNode.Parse(text ?? "{}", null, SecurityHelper.SafeJsonDocOptions) as JsonObject ?? new JsonObject(); }
            catch { root = new JsonObject(); }
            edit(root);
            return ConfigFolder.Write(CustomDir, CustomFile, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }
        catch
        {
            return ConfigFolder.Outcome.CouldNotWrite;
        }
    }

    /// <summary>
    /// The custom settings saved for a profile, or null where none are saved or they break the
    /// profile file's rules; an apply then uses the tier's.
    /// </summary>
    internal static EmulatorSettings? LoadCustomSettingsFor(string id)
    {
        try
        {
            var (read, text) = ConfigFolder.ReadText(CustomDir, CustomFile);
            if (read != ConfigFolder.Outcome.Read || text == null) return null;
            using var doc = JsonDocument.Parse(text, SecurityHelper.SafeJsonDocOptions);
            return GameProfileData.Settings(doc.RootElement, id);
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// One line on what an emulator profile's apply did: the Windows side always lands, then what
    /// the emulator files got, and the renderer where it still has to be set by hand.
    /// </summary>
    internal static string ApplyStatusText(GameProfileManager.EmulatorApplyResult emulatorResult, string renderer)
    {
        var parts = new List<string> { "Applied" };
        if (emulatorResult.Detected.Count == 0)
        {
            parts.Add(emulatorResult.LookedEverywhere ? "no supported emulator found" : "emulator files not checked");
            return string.Join(" · ", parts);
        }
        int n = emulatorResult.Writes.Count;
        if (n > 0)
            parts.Add(n == 1 ? "1 emulator setting written" : $"{n} emulator settings written");
        else if (emulatorResult.Kept.Count > 0)
            parts.Add("emulator values already at or above the profile's");
        // The renderer counts as done only where it was written for every emulator found.
        if (!emulatorResult.WroteForEvery("force_render") && !string.IsNullOrEmpty(renderer))
            parts.Add($"set renderer {renderer} in the emulator");
        return string.Join(" · ", parts);
    }

    private void ShowLog()
    {
        LogHeader.Visibility = Visibility.Visible;
        LogBorder.Visibility = Visibility.Visible;
        // Each apply or remove starts a fresh log.
        LogText.Text = $"[{DateTime.Now:HH:mm:ss}] Starting...\n";
    }

    private void AppendLog(string msg)
    {
        // The manager logs from the worker thread.
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded) return;
            LogText.Text += msg + "\n";
            LogScroller.ScrollToEnd();
        });
    }
}
