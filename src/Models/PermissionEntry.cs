using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelneVia.Models
{
    /// <summary>
    /// One app's granted access to a capability (camera/microphone/location),
    /// present regardless of allowed/denied state.
    /// </summary>
    public class PermissionEntry : INotifyPropertyChanged
    {
        private bool _allowed;

        /// <summary>
        /// Any kind other than Webcam or Microphone is displayed as Location.
        /// </summary>
        public CapabilityKind Kind { get; set; }

        /// <summary>App this row grants access to.</summary>
        public string AppDisplay { get; set; } = "";

        /// <summary>Raw registry key path for power-user inspection.</summary>
        public string RawKeyPath { get; set; } = "";

        /// <summary>True when this row lives under HKLM; false = HKCU.</summary>
        public bool Hklm { get; set; }

        public bool Allowed
        {
            get => _allowed;
            // StatusDisplay is derived from Allowed, so it is raised here.
            set { _allowed = value; OnP(); OnP(nameof(StatusDisplay)); }
        }

        /// <summary>Start of the last use; null when never used.</summary>
        public DateTime? LastUsedStart { get; set; }
        /// <summary>
        /// A start time without a stop time is shown as possibly still in use. Only the start time
        /// appears in the text.
        /// </summary>
        public DateTime? LastUsedStop { get; set; }

        // ─── UI-facing display helpers ───

        /// <summary>Display name for the capability type.</summary>
        public string KindDisplay => Kind switch
        {
            CapabilityKind.Webcam => "Camera",
            CapabilityKind.Microphone => "Microphone",
            _ => "Location",
        };

        /// <summary>Glyph for the capability type.</summary>
        public string KindGlyph => Kind switch
        {
            CapabilityKind.Webcam => "📷",
            CapabilityKind.Microphone => "🎤",
            _ => "📍",
        };

        /// <summary>Status text driven by <see cref="Allowed"/>.</summary>
        public string StatusDisplay => Allowed ? "Allowed" : "Denied";

        /// <summary>Formatted "last used" string.</summary>
        public string LastUsedDisplay => LastUsedStart == null
            ? "Not recently used"
            : (LastUsedStop == null
                ? $"In use now?"
                : $"Last used {LastUsedStart:yyyy-MM-dd HH:mm}");

        public event PropertyChangedEventHandler? PropertyChanged;
        void OnP([CallerMemberName] string? n = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(n));
    }
}
