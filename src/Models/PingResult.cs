/*
 * Holds the latency for one host, where -1 means no result yet, and derives the display text and a
 * color name from it. Setting LatencyMs notifies both derived strings, while IsTesting notifies
 * only itself.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelneVia.Models
{
    public class PingResult : INotifyPropertyChanged
    {
        private int _latencyMs = -1;
        private bool _isTesting;

        public string Region { get; set; } = "";
        public string Host { get; set; } = "";
        public string Category { get; set; } = "";

        public int LatencyMs
        {
            get => _latencyMs;
            set { _latencyMs = value; OnPropertyChanged(); OnPropertyChanged(nameof(LatencyDisplay)); OnPropertyChanged(nameof(LatencyColor)); }
        }

        public bool IsTesting
        {
            get => _isTesting;
            set { _isTesting = value; OnPropertyChanged(); }
        }

        public string LatencyDisplay
        {
            get
            {
                // Any negative latency means no result: "Testing..." while a test is running,
                // otherwise a dash.
                if (LatencyMs < 0) return IsTesting ? "Testing..." : "—";
                // Checked before the plain milliseconds text, so 3000 ms or more always reads
                // Timeout.
                if (LatencyMs >= 3000) return "Timeout";
                return $"{LatencyMs} ms";
            }
        }

        public string LatencyColor
        {
            get
            {
                if (LatencyMs < 0) return "Gray";
                // Bands run 0-49 Green, 50-99 Yellow, 100-199 Orange and 200 or more Red, so 120
                // ms is Orange and a Timeout value is Red.
                if (LatencyMs < 50) return "Green";
                if (LatencyMs < 100) return "Yellow";
                if (LatencyMs < 200) return "Orange";
                return "Red";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
