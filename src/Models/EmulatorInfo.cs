/*
 * Holds one emulator entry's name, path, process name, icon and detection flag as plain
 * auto-properties, none of which raise PropertyChanged when set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelneVia.Models
{
    public class EmulatorInfo : INotifyPropertyChanged
    {
        public string Name { get; set; } = "";
        public string Path { get; set; } = "";
        public string ProcessName { get; set; } = "";
        /// <summary>
        /// Defaults to a game-controller glyph until a caller sets another.
        /// </summary>
        public string Icon { get; set; } = "🎮";
        public bool IsDetected { get; set; }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
