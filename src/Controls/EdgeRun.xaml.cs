/*
 * Plays the control's "Circuit" storyboard only while the control is visible, pausing it when
 * hidden, with a flag keeping repeated calls from restarting or re-pausing it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace TelneVia.Controls
{
    public partial class EdgeRun : UserControl
    {
        private Storyboard? _sb;
        private bool _running;

        public EdgeRun()
        {
            InitializeComponent();
            IsVisibleChanged += (_, e) => { if ((bool)e.NewValue) Resume(); else Pause(); };
        }

        public void Resume()
        {
            if (_running) return;
            try
            {
                if (_sb == null)
                {
                    _sb = (Storyboard)FindResource("Circuit");
                    // Beginning as controllable lets Pause, Resume and GetCurrentState act on it
                    // later.
                    _sb.Begin(this, true);
                }
                else if (_sb.GetCurrentState(this) == System.Windows.Media.Animation.ClockState.Stopped)
                {
                    // A stopped clock cannot be resumed, so it is begun again.
                    _sb.Begin(this, true);
                }
                else
                {
                    _sb.Resume(this);
                }
                // Set only on success, so a failed attempt is retried on the next call.
                _running = true;
            }
            catch { }
        }

        public void Pause()
        {
            if (!_running || _sb == null) return;
            try { _sb.Pause(this); } catch { }
            // Cleared even if pausing threw.
            _running = false;
        }
    }
}
