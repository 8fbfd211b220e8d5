using Microsoft.Win32;

namespace TelneVia.Services
{
    /// <summary>
    /// Which edition this is — the direct download or the Store build.
    ///
    /// The difference is driven by a marker value in the registry, not by any
    /// check of the process that started it. An absent key means the direct
    /// edition.
    /// </summary>
    internal static class AppEdition
    {
        public const string StoreSwitch = "/STORE";
        public const string RegistryKeyPath = @"SOFTWARE\BRUTAL Optimizer";
        public const string ValueName = "Edition";
        public const string StoreValue = "store";

        public static bool IsStore { get; private set; }

        /// <summary>Call once, early. Sets the flag; it does not do anything
        /// about it — knowing the answer and acting on it are kept apart so a
        /// caller reads as <c>if (!AppEdition.IsStore)</c>, not a tangle of
        /// both. Fails closed: an absent or unreadable marker is <b>not</b> the
        /// Store edition, so a registry hiccup cannot make a real machine lose
        /// its updater.</summary>
        public static void Detect()
        {
            try
            {
                // The 64-bit registry view is opened explicitly, so a 32-bit process reads the
                // same key as a 64-bit one.
                using var machine = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = machine.OpenSubKey(RegistryKeyPath);
                // A missing key or value gives null, which IsStoreMarker maps to false.
                IsStore = IsStoreMarker(key?.GetValue(ValueName));
            }
            catch
            {
                // An unreadable marker is not the Store edition.
                IsStore = false;
            }
        }

        /// <summary>"store", any case, any surrounding whitespace. Anything else
        /// is false — in particular an absent key.</summary>
        internal static bool IsStoreMarker(object value) =>
            value is string s && string.Equals(s.Trim(), StoreValue, System.StringComparison.OrdinalIgnoreCase);

        /// <summary>Test seam. Production always goes through <see cref="Detect"/>.</summary>
        internal static void SetForTests(bool isStore) => IsStore = isStore;
    }
}
