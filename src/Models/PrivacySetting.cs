using System.ComponentModel;
using System.Runtime.CompilerServices;
using Microsoft.Win32;

namespace TelneVia.Models
{
    /// <summary>
    /// A user-picked privacy reduction. Each setting bundles one or more
    /// registry value tweaks + a plain-English explanation.
    /// </summary>
    public class PrivacySetting : INotifyPropertyChanged
    {
        private bool _applied;

        // Lowercase/kebab id, unique within the catalog. (e.g. "disable-telemetry")
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";

        /// <summary>
        /// One or more registry value writes that together implement this
        /// setting.
        /// </summary>
        public List<RegTweak> Tweaks { get; set; } = new();

        // UI-facing risk flag.
        public bool Caution { get; set; }

        // UI-facing grouping label.
        public string Category { get; set; } = "General";

        // UI-facing Pro gate.
        public bool Pro { get; set; }

        /// <summary>
        /// Optional detector override used instead of the registry-value-match logic.
        /// </summary>
        public Func<bool>? ReadAppliedOverride { get; set; }

        /// <summary>
        /// Optional setter override used instead of the registry-value-match logic.
        /// </summary>
        public Func<bool, bool>? SetAppliedOverride { get; set; }

        /// <summary>
        /// Only the setter override marks a sub-feature. A read override on its own does not.
        /// </summary>
        public bool IsSubFeature => SetAppliedOverride != null;

        // Reflects whether this setting is currently applied.
        public bool Applied
        {
            get => _applied;
            // StatusDisplay follows Applied, so it is raised together with it.
            set { _applied = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusDisplay)); }
        }

        public string StatusDisplay => Applied ? "Hardened" : "Default";
        public string RiskDisplay => Caution ? "Caution" : "";

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// One registry value write -- the unit a <see cref="PrivacySetting"/>
    /// enumerates (Path + Name + Kind + PrivacyValue + DefaultValue).
    /// </summary>
    public class RegTweak
    {
        /// <summary>
        /// Hklm, not a prefix in Path, picks the registry hive.
        /// </summary>
        public string Path { get; set; } = "";   // e.g. HKCU\...\AdvertisingInfo
        public string Name { get; set; } = "";   // registry value name
        /// <summary>
        /// PrivacyValue and DefaultValue must hold the .NET type that matches this Kind.
        /// </summary>
        public RegistryValueKind Kind { get; set; } = RegistryValueKind.DWord;
        public bool Hklm { get; set; }           // false = HKCU, true = HKLM

        // The hardened value to write when the setting is applied.
        // string/int/byte[] per Kind.
        public object PrivacyValue { get; set; } = 0;

        // The value to restore.
        // string/int/byte[] per Kind; null means the value did not exist.
        public object? DefaultValue { get; set; }
    }
}
