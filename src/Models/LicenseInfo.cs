/*
 * Holds license state for UI binding as stored fields plus properties computed from them, such as
 * badge, tier, days left and founder badge. Each setter raises PropertyChanged for itself and for
 * computed properties that read its field, so bound views refresh. StatusBadge depends on IsPro
 * and HasGpn, and the day counts depend on ExpiresAtUtc. DaysLeft reads the current clock on every
 * get, so its value drifts over time without any notification.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace TelneVia.Models
{
    public class LicenseInfo : INotifyPropertyChanged
    {
        private string _status = "LITE";
        private string _subscriptionId = "";
        private string _expires = "";
        private string _renewUrl = "";
        private string _registeredEmail = "";
        private bool _isPro = false;
        private LicenseType _type;
        private bool _isFounder;
        private int? _founderNo;
        private DateTime? _expiresAtUtc;
        private DateTime? _graceUntilUtc;
        private bool _hasGpn;

        public bool IsPro
        {
            // Reports false while a debugger is attached, whatever was stored; IsProRaw returns
            // the stored flag as is.
            get => _isPro && !System.Diagnostics.Debugger.IsAttached;
            // StatusBadge is notified too because it reads IsPro.
            set { _isPro = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusBadge)); }
        }

        public bool IsProRaw => _isPro;

        public bool HasGpn
        {
            get => _hasGpn;
            // TierName and StatusBadge both read HasGpn, so both are notified.
            set { _hasGpn = value; OnPropertyChanged(); OnPropertyChanged(nameof(StatusBadge)); OnPropertyChanged(nameof(TierName)); }
        }

        public DateTime? LastVerifiedUtc { get; set; }

        /// <summary>
        /// Gives only the paid tier name; the LITE case comes from StatusBadge.
        /// </summary>
        public string TierName => !HasGpn ? "PRO" : "ULTRA";
        public string Status { get => _status; set { _status = value; OnPropertyChanged(); } }
        public string SubscriptionId { get => _subscriptionId; set { _subscriptionId = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsRegistered)); } }
        public string RegisteredEmail { get => _registeredEmail; set { _registeredEmail = value; OnPropertyChanged(); } }
        /// <summary>
        /// True for any non-empty subscription id; the SubscriptionId setter raises the change for
        /// it.
        /// </summary>
        public bool IsRegistered => !string.IsNullOrEmpty(_subscriptionId);
        public string Expires { get => _expires; set { _expires = value; OnPropertyChanged(); OnPropertyChanged(nameof(ExpiresDisplay)); } }
        public LicenseType Type { get => _type; set { _type = value; OnPropertyChanged(); OnPropertyChanged(nameof(IsInGrace)); } }
        public bool? MachineBound { get; set; }
        public bool KeyInactive { get; set; }
        public bool IsFounder { get => _isFounder; set { _isFounder = value; OnPropertyChanged(); OnPropertyChanged(nameof(FounderBadge)); OnPropertyChanged(nameof(HasFounderBadge)); } }
        public int? FounderNo { get => _founderNo; set { _founderNo = value; OnPropertyChanged(); OnPropertyChanged(nameof(FounderBadge)); } }
        public DateTime? ExpiresAtUtc { get => _expiresAtUtc; set { _expiresAtUtc = value; OnPropertyChanged(); OnPropertyChanged(nameof(DaysLeft)); OnPropertyChanged(nameof(DaysLeftDisplay)); OnPropertyChanged(nameof(NeedsRenewalSoon)); } }
        public DateTime? GraceUntilUtc { get => _graceUntilUtc; set { _graceUntilUtc = value; OnPropertyChanged(); } }
        public string RenewUrl { get => _renewUrl; set { _renewUrl = value; OnPropertyChanged(); } }
        public string GpnUntil { get; set; } = "";
        public string GpnSource { get; set; } = "";
        public string MachineId { get; set; } = "";

        /// <summary>
        /// Gives LITE whenever IsPro is false, otherwise the tier, e.g. IsPro true with HasGpn true
        /// gives ULTRA.
        /// </summary>
        public string StatusBadge => !IsPro ? "LITE" : TierName;

        public string ExpiresDisplay
        {
            get
            {
                // Any non-empty Expires text is shown verbatim; an empty one is shown as Lifetime.
                if (!string.IsNullOrEmpty(Expires)) return Expires;
                return "Lifetime";
            }
        }

        public int? DaysLeft
        {
            get
            {
                // Null means no end date, which the display properties treat as Lifetime.
                if (!ExpiresAtUtc.HasValue) return null;
                // Rounds partial days up: 2.1 days remaining gives 3, 0.4 gives 1, and an expiry
                // 0.2 days ago gives 0; one full day or more overdue gives a negative count.
                return (int)Math.Ceiling((ExpiresAtUtc.Value - DateTime.UtcNow).TotalDays);
            }
        }

        /// <summary>
        /// Only the ProGrace type counts as grace; GraceUntilUtc is not read here.
        /// </summary>
        public bool IsInGrace => Type == LicenseType.ProGrace;

        /// <summary>
        /// True from 30 days before expiry onward, including after expiry when DaysLeft is
        /// negative; with no expiry date it is always false.
        /// </summary>
        public bool NeedsRenewalSoon => IsPro && DaysLeft.HasValue && DaysLeft.Value <= 30;

        public string DaysLeftDisplay
        {
            get
            {
                var d = DaysLeft;
                if (d.HasValue)
                {
                    // A value of 0 means the expiry passed less than a day ago, because values in
                    // (-1, 0] round up to 0.
                    if (d.Value < 0) return "Expired";
                    if (d.Value == 0) return "Expires today";
                    // Uses the singular only for exactly one, e.g. "1 day left" but "5 days left".
                    return $"{d.Value} day{(d.Value == 1 ? "" : "s")} left";
                }
                return "Lifetime";
            }
        }

        public bool HasFounderBadge => IsFounder;

        public string FounderBadge
        {
            get
            {
                if (!IsFounder) return "";
                var n = FounderNo;
                // N0 adds culture-specific group separators, e.g. 1234 becomes #1,234 under en-US;
                // a missing or non-positive number drops the suffix.
                if (n.HasValue && n.Value > 0) return $"FOUNDING MEMBER #{n.Value:N0}";
                return "FOUNDING MEMBER";
            }
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        protected void OnPropertyChanged([CallerMemberName] string? name = null)
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
