using System;
using System.Runtime.InteropServices;
using WF = System.Windows.Forms;

namespace TelneVia.Services
{
    /// <summary>
    /// Decides whether an automatic update may install <i>right now</i>: no game
    /// running or recently closed, the display free, the user idle, and on AC
    /// power where that rule applies.
    ///
    /// Everything this reads is a cheap call to the OS. There is no timer here and
    /// no polling loop.
    ///
    /// <b>Game state comes from <c>MainWindow.Guardian</c>, not from a second scan.</b>
    /// This reads what the Guardian already knows rather than standing up a
    /// detector of its own.
    /// </summary>
    public static class AppAutoUpdateGate
    {
        /// <summary>How long after the last seen game before we treat it as closed.</summary>
        public static readonly TimeSpan PostGameCooldown = TimeSpan.FromMinutes(15);

        /// <summary>
        /// One labelled reading per criterion, so the tab and the log say which
        /// one is holding the update and not just that one is.
        /// </summary>
        public sealed class GateReading
        {
            public bool GameRunning { get; init; }
            public TimeSpan? SinceGame { get; init; }
            public QUNS DisplayState { get; init; }
            public int IdleMinutes { get; init; }
            public int RequiredIdleMinutes { get; init; }
            public bool PowerApplies { get; init; }
            public bool? OnAc { get; init; }

            /// <summary>
            /// A game seen 14 minutes ago fails, and one seen 15 or more minutes ago passes.
            /// </summary>
            public bool GameOk => !GameRunning
                && (SinceGame is null || SinceGame.Value >= PostGameCooldown);

            /// <summary>
            /// UNKNOWN fails here, so an unreadable display state holds the update.
            /// </summary>
            public bool DisplayOk => DisplayState switch
            {
                QUNS.UNKNOWN or QUNS.BUSY or QUNS.RUNNING_D3D_FULL_SCREEN
                    or QUNS.PRESENTATION_MODE or QUNS.APP => false,
                _ => true,
            };

            /// <summary>
            /// The -1 sentinel for unknown idle time always fails, even when the requirement is
            /// zero or negative.
            /// </summary>
            public bool IdleOk => IdleMinutes >= 0 && IdleMinutes >= RequiredIdleMinutes;

            /// <summary>True when the power rule does not apply to this machine or
            /// the machine is on AC power.</summary>
            public bool PowerOk => !PowerApplies || OnAc == true;

            public bool AllOk => GameOk && DisplayOk && IdleOk && PowerOk;

            /// <summary>The first criterion that fails, in the order they read out, so a
            /// held release says which test it is waiting on and the trace shows
            /// where this far along it stopped — not just that it held.</summary>
            public Criterion? FirstFailing => !GameOk ? Criterion.Game
                : !DisplayOk ? Criterion.Display
                : !IdleOk ? Criterion.Idle
                : !PowerOk ? Criterion.Power
                : null;

            /// <summary>Why it is <i>not</i> safe, when it is not.</summary>
            public string Reason
            {
                get
                {
                    // The checks run in the same order as FirstFailing, so the reason names the
                    // same criterion.
                    if (GameRunning) return "a game or emulator is running";
                    // This reaches here only with SinceGame non-null, because a null value makes
                    // GameOk true.
                    if (!GameOk) return $"a game closed {(int)SinceGame!.Value.TotalMinutes} min ago — waiting {(int)PostGameCooldown.TotalMinutes} min";
                    if (DisplayState == QUNS.UNKNOWN) return "could not read the display state";
                    if (!DisplayOk) return $"something is running full-screen or in Do-Not-Disturb ({DisplayState})";
                    if (IdleMinutes < 0) return "could not read idle time";
                    if (!IdleOk) return $"you were using the PC {IdleMinutes} min ago";
                    // OnAc is false for battery, and null for an unreadable or unknown power
                    // state.
                    if (!PowerOk) return OnAc == false ? "running on battery" : "could not read power state";
                    return $"idle {IdleMinutes} min, no game, screen free";
                }
            }
        }

        public static bool IsSafeToInstallNow(out string reason)
        {
            var r = Evaluate();
            reason = r.Reason;
            return r.AllOk;
        }

        public static GateReading Evaluate()
        {
            var guardian = MainWindow.Guardian;
            // A positive emulator or game PID counts as running. With no Guardian, nothing is
            // running and no cooldown applies.
            bool gameRunning = guardian != null && (guardian.LastEmulatorPid > 0 || guardian.LastGamePid > 0);
            // DateTime.MinValue means no game has been seen, and that leaves SinceGame null, which
            // GameOk accepts.
            TimeSpan? since = guardian != null && guardian.LastGameSeenUtc != DateTime.MinValue
                ? DateTime.UtcNow - guardian.LastGameSeenUtc : null;

            int idle = UserIdleMinutes();
            // The power rule applies only when it is switched on and the machine is known to be a
            // laptop. An unknown laptop status skips it.
            bool power = AppUpdateSettings.RequireAcPower && MainWindow.SysInfo?.IsLaptop == true;
            bool? onAc = null;
            if (power)
            {
                try
                {
                    // Unknown line status and any exception both leave onAc null, and PowerOk then
                    // treats that as not on AC.
                    onAc = WF.SystemInformation.PowerStatus.PowerLineStatus switch
                    {
                        WF.PowerLineStatus.Online => true,
                        WF.PowerLineStatus.Offline => false,
                        _ => (bool?)null,
                    };
                }
                catch { onAc = null; }
            }

            return new GateReading
            {
                GameRunning = gameRunning,
                SinceGame = since,
                DisplayState = QueryNotificationState(),
                IdleMinutes = idle,
                RequiredIdleMinutes = AppUpdateSettings.RequireIdleMinutes,
                PowerApplies = power,
                OnAc = onAc,
            };
        }

        /// <summary>Minutes since the last keyboard or mouse event, or -1 if unknown.</summary>
        public static int UserIdleMinutes()
        {
            try
            {
                // cbSize must be set to the struct size before the call.
                var info = new LASTINPUTINFO { cbSize = (uint)Marshal.SizeOf<LASTINPUTINFO>() };
                if (!GetLastInputInfo(ref info)) return -1;

                // The counters are system uptime; the last-input one is 32-bit, so
                // compare against the low 32 bits of the tick count and allow for the wrap.
                ulong now = GetTickCount64();
                ulong last = info.dwTime;
                // Masking both sides keeps the subtraction within one 32-bit period, so idle time
                // stays correct after about 49.7 days of uptime.
                ulong now32 = now & 0xFFFFFFFF, last32 = last & 0xFFFFFFFF;
                // When the 32-bit last-input tick wraps past zero, the distance is measured across
                // the wrap: last32 = 0xFFFFFF00 and now32 = 0x100 give 0x100 + 0x100 = 512 ms.
                ulong idleMs = now32 >= last32 ? now32 - last32 : (0x100000000 - last32) + now32;
                // Integer division floors, so 119999 ms reads as 1 minute.
                return (int)(idleMs / 60000);
            }
            catch { return -1; }
        }

        /// <summary>Full-screen / Do-Not-Disturb state. UNKNOWN on a read failure,
        /// which the gate treats as not safe to proceed.</summary>
        public static QUNS QueryNotificationState()
        {
            try
            {
                // Any non-zero HRESULT is reported as UNKNOWN rather than trusting the out value.
                return SHQueryUserNotificationState(out var s) == 0 ? s : QUNS.UNKNOWN;
            }
            catch { return QUNS.UNKNOWN; }
        }

        // --- P/Invoke: user32, kernel32 and shell32, no third-party package ----

        [StructLayout(LayoutKind.Sequential)]
        private struct LASTINPUTINFO
        {
            public uint cbSize;
            public uint dwTime;
        }

        [DllImport("user32.dll")]
        private static extern bool GetLastInputInfo(ref LASTINPUTINFO plii);

        [DllImport("kernel32.dll")]
        private static extern ulong GetTickCount64();

        [DllImport("shell32.dll")]
        private static extern int SHQueryUserNotificationState(out QUNS state);

        /// <summary>QUERY_USER_NOTIFICATION_STATE (winuser.h).</summary>
        public enum QUNS
        {
            UNKNOWN = 0,
            NOT_PRESENT = 1,                 // away / no user — safe
            BUSY = 2,                        // a full-screen app — not safe (advisory)
            RUNNING_D3D_FULL_SCREEN = 3,
            PRESENTATION_MODE = 4,
            ACCEPTS_NOTIFICATIONS = 5,       // foreground — safe
            QUIET_TIME = 6,
            APP = 7,                        // fullscreen with no notifications — not safe
        }

        /// <summary>Which gate criterion a reading failed on, in the order they are
        /// evaluated. Named, so a held release and the update trace say <i>which</i>
        /// one is waiting and not just that one is.</summary>
        public enum Criterion { Game, Display, Idle, Power }
    }
}
