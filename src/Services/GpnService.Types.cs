using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace TelneVia.Services
{
    public sealed partial class GpnService
    {
        /// <summary>
        /// Where a relay's onward leg (relay → game server) comes from. Declared best first, in the
        /// order <see cref="RankKey"/> prefers them, so the enum value itself breaks ranking ties in
        /// favour of the better-evidenced path.
        /// </summary>
        internal enum PathEvidence
        {
            /// <summary>The relay's own measured second leg to this exact server.</summary>
            Measured,
            /// <summary>A fresh reading from the continuous relay survey.</summary>
            SurveyFresh,
            /// <summary>A route-edge leg up to 30 minutes old.</summary>
            RelayRecent,
            /// <summary>A route-edge leg up to 6 hours old.</summary>
            RelayAged,
            /// <summary>The relay's median leg over its other routes.</summary>
            Unknown,
            /// <summary>The network-typical leg over every mapped relay.</summary>
            ModelPrior,
            /// <summary>No onward leg known: endpoint ping alone.</summary>
            None,
        }

        /// <summary>How the game server's traffic currently leaves this machine.</summary>
        enum DataPath
        {
            /// <summary>No relay path of our own: direct, or the tunnel could not be put back.</summary>
            Direct,
            /// <summary>The single-path relay tunnel is up again after redundancy ended.</summary>
            Race,
            /// <summary>Duplicated over the exit and an independent carrier relay.</summary>
            ForkDup2,
        }

        /// <summary>Why a revert is waiting for the match break.</summary>
        enum RevertKind { None, Entitlement, Policy, Coverage, Quality }

        /// <summary>Why Auto Smart Route is not starting for an opted-in game.</summary>
        internal enum AutoRefusal { None, Blocked, ManualOnly, Assumed }

        /// <summary>
        /// Health-monitor timer callback. The tick itself skips when the previous one is still
        /// running, so ticks never overlap.
        /// </summary>
        void HealthTick(object? state) => _ = HealthTickAsync();

        /// <summary>
        /// Per-game relay strikes: a session through a relay that ended almost immediately marks that
        /// relay for that game, and the next run tries the other relays first. One strike is enough,
        /// because it is the last session that counts; it holds for <see cref="AvoidFor"/> and is then
        /// forgotten. Struck relays are moved behind the others, never dropped, so they stay a fallback.
        /// </summary>
        internal sealed class RelayTrouble
        {
            /// <summary>A session shorter than this ended "almost immediately".</summary>
            internal static readonly TimeSpan SuspectUnder = TimeSpan.FromMinutes(2);

            /// <summary>How long a strike keeps a relay behind the others for that game.</summary>
            internal static readonly TimeSpan AvoidFor = TimeSpan.FromHours(24);

            readonly object _lock = new();
            // game key → relay id → time of the last strike (UTC).
            readonly Dictionary<string, Dictionary<string, DateTime>> _strikes = new(StringComparer.OrdinalIgnoreCase);

            /// <summary>
            /// The strikes stored at <paramref name="path"/>; an empty set when the file is missing or
            /// unreadable, so a damaged file never blocks a run.
            /// </summary>
            internal static RelayTrouble Load(string path)
            {
                var t = new RelayTrouble();
                try
                {
                    if (!File.Exists(path)) return t;
                    var stored = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, long>>>(File.ReadAllText(path));
                    foreach (var game in stored ?? new())
                        foreach (var relay in game.Value ?? new())
                            t.Strike(game.Key, relay.Key, DateTimeOffset.FromUnixTimeSeconds(relay.Value).UtcDateTime);
                }
                catch { }
                return t;
            }

            /// <summary>
            /// A session counts against its relay only when the tunnel was really up and it lasted
            /// under <see cref="SuspectUnder"/>. A negative length (clock change) says nothing.
            /// </summary>
            internal static bool IsSuspectSession(bool engaged, TimeSpan lasted)
                => engaged && lasted >= TimeSpan.Zero && lasted < SuspectUnder;

            internal void Strike(string gameKey, string relayId, DateTime nowUtc)
            {
                if (string.IsNullOrEmpty(gameKey) || string.IsNullOrEmpty(relayId)) return;
                lock (_lock)
                {
                    if (!_strikes.TryGetValue(gameKey, out var relays))
                        _strikes[gameKey] = relays = new Dictionary<string, DateTime>(StringComparer.Ordinal);
                    relays[relayId] = nowUtc;
                }
            }

            /// <summary>The relays struck for this game within the last <see cref="AvoidFor"/>.</summary>
            internal List<string> AvoidedRelays(string gameKey, DateTime nowUtc)
            {
                lock (_lock)
                    return _strikes.TryGetValue(gameKey ?? "", out var relays)
                        ? relays.Where(kv => nowUtc - kv.Value < AvoidFor).Select(kv => kv.Key).ToList()
                        : new List<string>();
            }

            /// <summary>
            /// The items with the avoided relays moved to the back, each group keeping its order. When
            /// nothing moves, the very same list comes back, so the caller can tell by reference.
            /// </summary>
            internal List<T> Reorder<T>(List<T> items, string gameKey, Func<T, string> id, DateTime nowUtc)
            {
                var avoided = new HashSet<string>(AvoidedRelays(gameKey, nowUtc), StringComparer.Ordinal);
                if (items == null || avoided.Count == 0) return items;
                var reordered = items.Where(x => !avoided.Contains(id(x)))
                                     .Concat(items.Where(x => avoided.Contains(id(x)))).ToList();
                return reordered.SequenceEqual(items) ? items : reordered;
            }

            /// <summary>
            /// Writes every strike through a temp file, so a crash mid-write leaves the previous file
            /// whole. One entry per game and relay, so the file stays small without pruning.
            /// </summary>
            internal void Save(string path)
            {
                Dictionary<string, Dictionary<string, long>> stored;
                lock (_lock)
                    stored = _strikes.ToDictionary(g => g.Key, g => g.Value.ToDictionary(kv => kv.Key,
                        kv => new DateTimeOffset(DateTime.SpecifyKind(kv.Value, DateTimeKind.Utc)).ToUnixTimeSeconds()));
                Directory.CreateDirectory(Path.GetDirectoryName(path)!);
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, JsonSerializer.Serialize(stored));
                File.Move(tmp, path, overwrite: true);
            }
        }
    }
}
