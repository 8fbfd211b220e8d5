using System.Collections.Generic;
using System.Linq;

using TelneVia.Models;

namespace TelneVia.Services
{
    // Read-only view over the process-lifetime game catalog, projected
    // into GameNetProfile records.
    public sealed class GpnGameDirectory
    {
        private static GameCatalog Cat => MainWindow.GameCat;

        public GameCatalog Catalog => Cat;

        // Auto-policy candidates from the catalog, projected to profiles
        // in the catalog's own order.
        public IReadOnlyList<GameNetProfile> AutoCandidates =>
            Cat.AutoCandidates.Select(Project).ToList();

        // Resolve a launched game's display name to a directory entry.
        public GameNetProfile Resolve(string gameDisplayName)
        {
            var e = Cat.Resolve(gameDisplayName);

            return e == null ? null : Project(e);
        }

        public GpnAutoPolicy Decide(string gameDisplayName) =>
            DecideFor(Resolve(gameDisplayName));

        // Pure policy decision over an already-resolved profile
        // (or `null` = unknown game).
        public static GpnAutoPolicy DecideFor(GameNetProfile p)
        {
            // No directory profile → unknown game: manual only, no guess.
            if (p is null)
                return GpnAutoPolicy.ManualOnly;
            // Checked before anti-cheat, so a disabled or "never" profile is blocked even if it
            // would otherwise allow auto-engage.
            if (!p.Enabled || p.GpnPolicy == "never")
                return GpnAutoPolicy.Blocked;
            // Any enabled profile that does not allow auto-engage stays manual rather than being
            // blocked.
            if (!p.AllowsAutoEngage)
                return GpnAutoPolicy.ManualOnly;
            return GpnAutoPolicy.AllowAuto;
        }

        // Badge text describing the resolved profile's policy. Informational only.
        public string BadgeFor(string gameDisplayName) =>
            BadgeForProfile(Resolve(gameDisplayName));

        internal static string BadgeForProfile(GameNetProfile p)
        {
            if (p is null) return "not yet verified — manual only";
            if (!p.Enabled || p.GpnPolicy == "never") return "Smart Route disabled for this game";
            // Branch order mirrors DecideFor: disabled or "never" wins first, so a blocked kernel
            // game shows the disabled text, not the kernel text.
            if (p.AntiCheatClass == "kernel")
            {
                // The name is shown only when non-empty; an empty name falls back to the generic
                // kernel label.
                if (p.AntiCheatName != "") return $"kernel anti-cheat ({p.AntiCheatName}) — manual only";
                return "kernel anti-cheat — manual only";
            }
            if (p.AntiCheatClass == "unknown") return "anti-cheat not verified — manual only";
            if (!p.AllowsAutoEngage) return "manual only";
            // Reached only when AllowsAutoEngage is true, so "server" and any other class here are
            // labelled auto-eligible.
            if (p.AntiCheatClass == "server") return "server-side anti-cheat — auto-eligible";
            return "no anti-cheat on record — auto-eligible";
        }

        // Eligibility flag for the connect-first phase.
        public bool IsConnectFirstEligible(string gameDisplayName)
        {
            // An unresolved game yields null, which compares unequal to true, so unknown games are
            // never eligible.
            return Resolve(gameDisplayName)?.ConnectFirstEligible == true;
        }

        // Known server CIDR hints for the resolved game; empty when unknown.
        public IReadOnlyList<string> ConnectFirstCidrs(string gameDisplayName)
        {
            var p = Resolve(gameDisplayName);

            // Unknown games get an empty list instead of null, so callers can enumerate without a
            // null check.
            return p?.KnownServerCidrs ?? (IReadOnlyList<string>)System.Array.Empty<string>();
        }

        // Refreshes the underlying catalog.
        public System.Threading.Tasks.Task RefreshAsync() => Cat.RefreshAsync();

        // Projects a catalog entry into a GameNetProfile.
        private static GameNetProfile Project(GameCatalogEntry e)
        {
            // MatchNames and KnownServerCidrs are copied with ToList, so changes to the returned
            // profile do not reach the catalog entry.
            return new GameNetProfile
            {
                Game = e.Name,
                AntiCheatClass = e.AcClass,
                AntiCheatName = e.AcName,
                GpnPolicy = e.GpnPolicy,
                PreferredRelayRegion = e.RegionHint,
                Enabled = e.Enabled,
                MatchNames = e.MatchNames.ToList(),
                KnownServerCidrs = e.KnownServerCidrs.ToList(),
                MenuEngageSafe = e.MenuEngageSafe,
            };
        }
    }
}
