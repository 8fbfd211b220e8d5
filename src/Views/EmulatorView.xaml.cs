using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TelneVia.Models;
using Microsoft.Win32;

namespace TelneVia.Views
{
    public partial class EmulatorView : UserControl
    {
        public EmulatorView()
        {
            InitializeComponent();
            // The scan and settings run on every Loaded, which can fire each time the view is
            // shown again. The scan cache keeps repeat visits cheap.
            Loaded += (_, _) => { ScanEmulators(); ShowRecommendedSettings(); };
        }

        // Manual Rescan button (wired in XAML). Forces a fresh scan that bypasses the
        // _lastScan cache.
        private void Rescan_Click(object sender, RoutedEventArgs e)
        {
            // This guard is checked before calling and is checked again inside ScanEmulators,
            // because the scan is async void and its flag stays set across the await.
            if (!IsLoaded || _scanning) return;
            ScanEmulators(forceRescan: true);
        }

        private bool _scanning;
        private List<EmulatorInfo>? _lastScan;

        private async void ScanEmulators(bool forceRescan = false)
        {
            if (_scanning) return;
            _scanning = true;
            try
            {
                // Avoid full rescans on every navigation: paint the cached result instantly if
                // available. The manual Rescan button passes forceRescan=true to bypass the cache.
                if (!forceRescan && _lastScan != null)
                {
                    RenderCards(_lastScan);
                    return;
                }

                // Hide the empty hint while the scan runs.
                EmptyHint.Visibility = Visibility.Collapsed;

                // This list is built fresh on each scan. Detection fills in IsDetected and Path
                // inside Task.Run. The list is only rendered after the await, back on the UI
                // thread.
                var emulators = new List<EmulatorInfo>
                {
                    new() { Name = "GameLoop", Icon = "🎮", ProcessName = "AndroidEmulatorEn.exe" },
                    new() { Name = "BlueStacks 5", Icon = "💎", ProcessName = "HD-Player.exe" },
                    new() { Name = "LDPlayer", Icon = "🐉", ProcessName = "dnplayer.exe" },
                    new() { Name = "Nox Player", Icon = "🦊", ProcessName = "Nox.exe" },
                    new() { Name = "MEmu", Icon = "🤖", ProcessName = "MEmu.exe" },
                    new() { Name = "MuMu Player 12", Icon = "🐮", ProcessName = "MuMuPlayer.exe" },
                };

                await System.Threading.Tasks.Task.Run(() =>
                {
                    // Registry-first scan: query uninstall keys for each emulator and use the
                    // resolved InstallLocation directly (much faster + works on any drive letter).
                    var registryPaths = GetInstalledEmulatorPaths();

                    // Fallback filesystem search across all fixed drives (covers portable installs
                    // that don't register an uninstaller).
                    var drives = DriveInfo.GetDrives()
                        .Where(d => d.IsReady && d.DriveType == DriveType.Fixed)
                        .Select(d => d.Name.TrimEnd('\\'))
                        .ToArray();

                    var searchPaths = new List<string>();
                    foreach (var drive in drives)
                    {
                        searchPaths.Add(Path.Combine(drive, "Program Files"));
                        searchPaths.Add(Path.Combine(drive, "Program Files (x86)"));
                    }
                    searchPaths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Tencent"));
                    searchPaths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Netease"));

                    // Fallback folder-name patterns (used only when registry hit missed).
                    var subfolderPatterns = new Dictionary<string, string[]>
                    {
                        ["GameLoop"] = new[] { "TxGameAssistant", "GameLoop", @"Tencent\GameLoop" },
                        ["BlueStacks 5"] = new[] { "BlueStacks_nxt", "BlueStacks 5", "BlueStacks X" },
                        ["LDPlayer"] = new[] { "LDPlayer", "LDPlayer9", "LDPlayer4", "leidian" },
                        ["Nox Player"] = new[] { "Nox", "bignox", @"Nox\bin" },
                        // MEmu canonical: C:\Program Files\Microvirt\MEmu\MEmu.exe
                        // Keep legacy direct path as fallback, then aggressive alternatives.
                        ["MEmu"] = new[]
                        {
                            "Microvirt",                // root dir: Microvirt\MEmu\MEmu.exe (VerifyExeExists traverses subdirs)
                            "MEmu",                     // older layout fallback
                            @"Microvirt\MEmu",          // redundant with the above but explicit
                        },
                        // MuMu canonical: %LOCALAPPDATA%\Netease\MuMu Player 12
                        // Keep legacy variants as fallback (MuMuPlayerGlobal-12.0, MuMuPlayer-12.0, Netease\MuMuPlayer(Global)).
                        // Expanded: any known canonical or legacy name first, then generic fallbacks.
                        ["MuMu Player 12"] = new[]
                        {
                            "MuMu Player 12",                                // canonical
                            "MuMuPlayerGlobal-12.0",
                            @"Netease\MuMu Player 12",
                            @"Netease\MuMuPlayer",
                            @"Netease\MuMuPlayerGlobal-12.0",
                            "MuMuPlayer-12.0",
                            "MuMu Player",                                  // generic
                        },
                    };

                    // Exe names we expect inside the install dir (used to verify the folder
                    // is actually an emulator, not just a name match like "C:\Nox\Precision").
                    var exeNamesByEmu = new Dictionary<string, string[]>
                    {
                        ["GameLoop"] = new[] { "AndroidEmulatorEn.exe", "AndroidEmulator.exe", "AppMarket.exe" },
                        ["BlueStacks 5"] = new[] { "HD-Player.exe", "BlueStacks X.exe" },
                        ["LDPlayer"] = new[] { "dnplayer.exe", "LDPlayer.exe" },
                        ["Nox Player"] = new[] { "Nox.exe", "NoxPlayer.exe" },
                        // MEmu contains MEmu.exe (main GUI) and MEmuConsole.exe (CLI console) -- verify against both.
                        ["MEmu"] = new[] { "MEmu.exe", "MEmuConsole.exe" },
                        ["MuMu Player 12"] = new[] { "MuMuPlayer.exe", "MuMuManager.exe", "Nemumanager.exe" },
                    };

                    // Registry display-name matchers — each emulator can be installed under multiple
                    // brand variants (Global/SEA/China/renamed), so we accept several substrings.
                    var registryNameHints = new Dictionary<string, string[]>
                    {
                        ["GameLoop"] = new[] { "gameloop", "txgameassistant", "tencent gaming" },
                        ["BlueStacks 5"] = new[] { "bluestacks", "bluestack" },
                        ["LDPlayer"] = new[] { "ldplayer", "leidian" },
                        ["Nox Player"] = new[] { "nox", "bignox" },
                        ["MEmu"] = new[] { "memu", "microvirt" },
                        ["MuMu Player 12"] = new[] { "mumu", "netease", "nemumanager" },
                    };

                    // The order of the registry hints matters. The first hint whose registry path
                    // really holds one of the expected executables wins. Hints that
                    // GetInstalledEmulatorPaths never stores as a key, such as "txgameassistant",
                    // can never match.
                    foreach (var emu in emulators)
                    {
                        // Phase 1: registry (uninstall keys) — fastest, authoritative.
                        if (registryNameHints.ContainsKey(emu.Name))
                        {
                            foreach (var hint in registryNameHints[emu.Name])
                            {
                                // A registry location is accepted only after the executables are
                                // checked, so a stale uninstall entry pointing at a deleted folder
                                // falls through to the folder scan.
                                if (registryPaths.TryGetValue(hint, out var regPath) &&
                                    !string.IsNullOrEmpty(regPath) &&
                                    VerifyExeExists(regPath, exeNamesByEmu.GetValueOrDefault(emu.Name)))
                                {
                                    emu.IsDetected = true;
                                    emu.Path = regPath;
                                    break;
                                }
                            }
                        }

                        if (emu.IsDetected) continue;

                        // Phase 2: subfolder-name scan across drives (handles portables/missing uninstall entries).
                        if (!subfolderPatterns.ContainsKey(emu.Name)) continue;
                        // Base paths are scanned in order: every fixed drive's Program Files
                        // folders first, then the per-user Tencent and Netease folders. The first
                        // base and pattern pair that verifies wins.
                        foreach (var basePath in searchPaths)
                        {
                            if (!Directory.Exists(basePath)) continue;
                            foreach (var pattern in subfolderPatterns[emu.Name])
                            {
                                var fullPath = Path.Combine(basePath, pattern);
                                if (Directory.Exists(fullPath) && VerifyExeExists(fullPath, exeNamesByEmu.GetValueOrDefault(emu.Name)))
                                {
                                    emu.IsDetected = true;
                                    emu.Path = fullPath;
                                    break;
                                }
                            }
                            if (emu.IsDetected) break;
                        }
                    }
                });
                // The view may have been unloaded while the background scan ran. In that case the
                // result is neither cached nor drawn.
                if (!IsLoaded) return;

                // Only a finished scan is cached. An exception thrown inside Task.Run leaves the
                // previous cache as it was, and the finally still clears _scanning.
                _lastScan = emulators;
                RenderCards(emulators);
            }
            finally
            {
                _scanning = false;
            }
        }

        private void RenderCards(List<EmulatorInfo> emulators)
        {
            // Build all cards before mutating the visual tree, so a slow render isn't
            // visible as a progressive flicker (build off the live tree).
            var cards = new List<UIElement>(emulators.Count);
            bool anyDetected = false;
            foreach (var emu in emulators)
            {
                if (emu.IsDetected)
                    anyDetected = true;
                cards.Add(BuildEmulatorCard(emu));
            }

            EmulatorList.Children.Clear();
            foreach (var card in cards)
                EmulatorList.Children.Add(card);

            // The hint is shown only when no emulator was found; undetected cards are still
            // listed, dimmed.
            EmptyHint.Visibility = anyDetected ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Verify the resolved install path actually contains an emulator binary.
        /// Walks the directory itself, plus one level of subdirs (some emulators nest
        /// the main exe under a sub-folder).
        /// </summary>
        private static bool VerifyExeExists(string directory, string[]? exeNames)
        {
            // Only the folder itself and its direct subfolders are searched. An executable two
            // levels down, such as base\Microvirt\MEmu\bin\MEmu.exe, would not be found.
            if (!Directory.Exists(directory)) return false;

            // No exe-name list configured → trust the folder-name match alone.
            if (exeNames == null || exeNames.Length == 0) return true;

            // Direct check on the emulator's root folder.
            foreach (var exe in exeNames)
            {
                // The root folder is checked before any subfolders, so the cheapest check succeeds
                // first.
                if (File.Exists(Path.Combine(directory, exe)))
                    return true;
            }

            // One level of subfolder recursion (covers MuMu/Nox/MEmu layouts).
            try
            {
                foreach (var subDir in Directory.GetDirectories(directory))
                {
                    foreach (var exe in exeNames)
                    {
                        if (File.Exists(Path.Combine(subDir, exe)))
                            return true;
                    }
                }
            }
            catch
            {
                // Access denied on a sub-folder (e.g. WSA / UWP-protected paths) → fall through.
            }

            return false;
        }

        /// <summary>
        /// Query Windows uninstall registry for emulator install paths. Returns a dictionary
        /// of name-fragment → install directory (e.g. "memu" → @"C:\Program Files\Microvirt\MEmu").
        /// Checks both 64-bit and 32-bit (Wow6432Node) views and both per-machine and per-user hives.
        /// </summary>
        private static Dictionary<string, string> GetInstalledEmulatorPaths()
        {
            // Keys are short name fragments matched case-insensitively. TryAdd keeps the first
            // path seen, so the 64-bit HKLM view wins over WOW6432Node, and HKLM wins over HKCU.
            var results = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Walk the per-machine uninstall keys (HKLM 64-bit + HKLM WOW6432Node).
            string[] hives =
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall",
            };

            foreach (var hiveRoot in hives)
            {
                try
                {
                    using var hkey = Registry.LocalMachine.OpenSubKey(hiveRoot);
                    // A missing key yields null rather than throwing. It is skipped so the other
                    // view can still be scanned.
                    if (hkey == null) continue;

                    foreach (var subName in hkey.GetSubKeyNames())
                    {
                        try
                        {
                            using var sub = hkey.OpenSubKey(subName);
                            if (sub == null) continue;

                            var displayName = sub.GetValue("DisplayName")?.ToString() ?? "";
                            var installLocation = sub.GetValue("InstallLocation")?.ToString() ?? "";
                            var displayIcon = sub.GetValue("DisplayIcon")?.ToString() ?? "";
                            // Entries without a DisplayName are skipped before the sub-key name is
                            // ever checked. Because of that, the sub-key match below only applies
                            // to entries that have a display name.
                            if (string.IsNullOrEmpty(displayName)) continue;

                            // Prefer explicit InstallLocation; fall back to DisplayIcon's parent dir
                            // (icon usually points at <install>\<exe>.exe,<index>).
                            string? resolvedPath = !string.IsNullOrEmpty(installLocation)
                                ? installLocation
                                : (!string.IsNullOrEmpty(displayIcon)
                                    ? Path.GetDirectoryName(displayIcon.Trim('"'))
                                    : null);

                            if (string.IsNullOrEmpty(resolvedPath)) continue;

                            // Match display name AND the sub-key name (some installers
                            // leave the human display name out and only set the sub-key).
                            var nameLower = displayName.ToLowerInvariant();
                            var subKeyLower = subName.ToLowerInvariant();
                            var lookupSources = new[] { nameLower, subKeyLower };

                            foreach (var src in lookupSources)
                            {
                                if (src.Contains("gameloop") || src.Contains("txgame"))
                                    results.TryAdd("gameloop", resolvedPath);
                                if (src.Contains("bluestack"))
                                    results.TryAdd("bluestacks", resolvedPath);
                                if (src.Contains("ldplayer") || src.Contains("leidian"))
                                    results.TryAdd("ldplayer", resolvedPath);
                                // "nox" alone is too common a substring, so it must appear
                                // together with "player" or "app".
                                if (src.Contains("nox"))
                                {
                                    if (src.Contains("player") || src.Contains("app"))
                                        results.TryAdd("nox", resolvedPath);
                                }
                                if (src.Contains("memu") || src.Contains("microvirt"))
                                    results.TryAdd("memu", resolvedPath);
                                if (src.Contains("mumu") || src.Contains("nemu"))
                                    results.TryAdd("mumu", resolvedPath);
                            }
                        }
                        catch
                        {
                            // Access denied / unreadable subkey → skip silently.
                        }
                    }
                }
                catch
                {
                    // Hive root unreachable → skip.
                }
            }

            // Same scan against HKCU uninstall keys (per-user installers).
            try
            {
                // Per-user entries need both a DisplayName and an InstallLocation. There is no
                // DisplayIcon fallback here, and the nox check has no extra word filter.
                using var hkey = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall");
                if (hkey != null)
                {
                    foreach (var subName in hkey.GetSubKeyNames())
                    {
                        try
                        {
                            using var sub = hkey.OpenSubKey(subName);
                            var displayName = sub?.GetValue("DisplayName")?.ToString() ?? "";
                            var installLocation = sub?.GetValue("InstallLocation")?.ToString() ?? "";
                            if (string.IsNullOrEmpty(displayName) || string.IsNullOrEmpty(installLocation)) continue;

                            var n = displayName.ToLowerInvariant();
                            if (n.Contains("mumu") || n.Contains("nemu")) results.TryAdd("mumu", installLocation);
                            if (n.Contains("gameloop")) results.TryAdd("gameloop", installLocation);
                            if (n.Contains("bluestack")) results.TryAdd("bluestacks", installLocation);
                            if (n.Contains("ldplayer")) results.TryAdd("ldplayer", installLocation);
                            if (n.Contains("nox")) results.TryAdd("nox", installLocation);
                            if (n.Contains("memu")) results.TryAdd("memu", installLocation);
                        }
                        catch
                        {
                        }
                    }
                }
            }
            catch
            {
            }

            return results;
        }

        private Border BuildEmulatorCard(EmulatorInfo emu)
        {
            // "Card" and the brush keys must resolve from the resources in scope. FindResource
            // throws if a key is missing, which would stop the whole render.
            var card = new Border
            {
                Style = (Style)FindResource("Card"),
                Margin = new Thickness(0, 0, 0, 8),
            };

            // An undetected emulator still gets a card, drawn faded so it stays listed as not
            // found.
            if (!emu.IsDetected)
                card.Opacity = 0.4;

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Icon
            var icon = new TextBlock
            {
                Text = emu.Icon,
                FontSize = 24,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 14, 0),
            };
            Grid.SetColumn(icon, 0);

            // Name & status
            var infoStack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            infoStack.Children.Add(new TextBlock
            {
                Text = emu.Name,
                FontSize = 14,
                FontWeight = FontWeights.SemiBold,
                Foreground = (System.Windows.Media.Brush)FindResource("TextBrightBrush"),
            });
            infoStack.Children.Add(new TextBlock
            {
                Text = emu.IsDetected ? emu.Path : "Not detected",
                FontSize = 11,
                Foreground = (System.Windows.Media.Brush)FindResource("TextDimBrush"),
                Margin = new Thickness(0, 2, 0, 0),
            });
            Grid.SetColumn(infoStack, 1);

            // Status badge
            var badge = new TextBlock
            {
                Text = emu.IsDetected ? "✅ Found" : "—",
                FontSize = 12,
                VerticalAlignment = VerticalAlignment.Center,
                Foreground = emu.IsDetected
                    ? (System.Windows.Media.Brush)FindResource("AccentBrush")
                    : (System.Windows.Media.Brush)FindResource("TextDimBrush"),
            };
            Grid.SetColumn(badge, 2);

            grid.Children.Add(icon);
            grid.Children.Add(infoStack);
            grid.Children.Add(badge);

            card.Child = grid;
            return card;
        }

        private void ShowRecommendedSettings()
        {
            // These values come from the shared SysInfo model. DPI and the toggles are fixed text,
            // not computed for the machine.
            var d = MainWindow.SysInfo;
            // SysInfo.MaxTierFps is an ADVISORY value — actual FPS also depends on title engine
            // and monitor Hz.
            RecSettings.Text =
                $"Resolution: {d.EmulatorResolution}\n" +
                $"RAM Allocation: {d.EmulatorRamMB} MB (leaves Windows headroom)\n" +
                $"CPU Cores: {d.EmulatorCpuCores} (leaves host cores free)\n" +
                $"DPI: 240\n" +
                $"Rendering: Smart Mode (auto-selects best API)\n" +
                $"V-Sync: OFF\n" +
                $"Anti-Aliasing: OFF\n" +
                $"Frame Rate: up to {d.MaxTierFps} FPS (advisory; title and monitor dependent)";
        }
    }
}
