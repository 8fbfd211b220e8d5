/*
 * Describes one optimization step for UI binding: fixed descriptive properties plus Status,
 * Progress and StatusText, which raise PropertyChanged when set. Risk maps to a label and a hex
 * color, and any value not listed falls to the safe pair.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelneVia.Models
{
    public class OptimizationModule : INotifyPropertyChanged
    {
        private ModuleStatus _status;
        private int _progress;
        private string _statusText = "";

        public int Number { get; set; }
        public string Name { get; set; } = "";
        public string Description { get; set; } = "";
        public string Icon { get; set; } = "⚡";
        public bool IsEnabled { get; set; } = true;
        public bool IsProOnly { get; set; }       // locked behind Pro
        public ModuleRisk Risk { get; set; }

        /// <summary>
        /// Any Risk without its own arm, including an undefined numeric value, shows as SAFE.
        /// </summary>
        public string RiskLabel => Risk switch
        {
            ModuleRisk.Caution => "CAUTION",
            ModuleRisk.Advanced => "ADVANCED",
            _ => "SAFE",
        };

        /// <summary>
        /// Colors are #RRGGBB strings: orange for caution, red for advanced, green otherwise.
        /// </summary>
        public string RiskColor => Risk switch
        {
            ModuleRisk.Caution => "#FB923C",
            ModuleRisk.Advanced => "#EF4444",
            _ => "#7BE63B",
        };

        public ModuleStatus Status
        {
            get => _status;
            // IsComplete is notified as well because it is derived from Status.
            set { _status = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsComplete)); }
        }

        public int Progress
        {
            get => _progress;
            // No clamping is applied; any int is stored and shown as given.
            set { _progress = value; OnPropertyChanged(); }
        }

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(); }
        }

        public bool IsComplete => Status == ModuleStatus.Complete;
        /// <summary>
        /// For example, Number 3 with Name "Boost" gives "[3] Boost".
        /// </summary>
        public string DisplayName => $"[{Number}] {Name}";

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
