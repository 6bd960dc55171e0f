using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
namespace MineRa
{
    /// <summary>
    /// The package ids of the mods this one looks for, and the few places it reads one of their defs.
    /// </summary>
    public static class Compat
    {
        public const string SolvitroCastes = "solvitro.castes";

        public const string SolvitroSlaves = "solvitro.slaves";

        public const string SolvitroDefaults = "solvitro.defaults";

        /// <summary>The def whose presence shows that the trade ship drop spot is available.</summary>
        public const string TradeShipsDropSpotDef = "DropSpotTradeShip";

        private static bool? tradeShipsDropSpotDefLoaded;

        /// <summary>The TradingSpot replacements this mod stands down for, since the caravans pick their spots with their own mod.</summary>
        public const string TradingSpotRewritten = "examplemodder.TradingSpot";

        public const string TradingSpotKV = "tradingspot.kv.rw";

        public const string TradingSpotGMT = "othermodder.TradingSpot.RW";

        public const string TradingControl = "TradingControl.Modder.Rimworld.Core";

        /// <summary>
        /// The TradingSpot replacements this mod stands down for, in priority order.
        /// </summary>
        public static readonly string[] TradingSpotMods = new string[] { TradingSpotRewritten, TradingSpotKV, TradingSpotGMT, TradingControl };
        private static bool tradingSpotDetected;
        private static string realTradingSpotMod;

        /// <summary>
        /// Test hook: package ids counted as active. Case-insensitive; clear after each test.
        /// </summary>
        public static readonly HashSet<string> SimulatedActive = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Whether a package of the given id is active, counting the test hook <see cref="SimulatedActive"/>.
        /// </summary>
        public static bool IsActive(string packageId)
        {
            // The second argument true ignores the post-fix of the id when matching.
            return SimulatedActive.Contains(packageId) || ModLister.GetActiveModWithIdentifier(packageId, true) != null;
        }

        /// <summary>Whether solvitro.slaves is active.</summary>
        public static bool SlavesActive
        {
            get { return IsActive(SolvitroSlaves); }
        }

        /// <summary>
        /// Whether the drop spot def is loaded, or named in the test hook. The def lookup is made once and its
        /// result cached.
        /// </summary>
        public static bool TradeShipsDropSpotActive
        {
            get
            {
                // The Count test avoids a hash lookup in the common case of an empty set.
                if (SimulatedActive.Count > 0 && SimulatedActive.Contains(TradeShipsDropSpotDef)) return true;
                // Cached on first read; a def loaded later is never seen, so this should be read
                // only after defs load.
                if (tradeShipsDropSpotDefLoaded == null) tradeShipsDropSpotDefLoaded = DefDatabase<ThingDef>.GetNamedSilentFail(TradeShipsDropSpotDef) != null;
                return tradeShipsDropSpotDefLoaded.Value;
            }
        }

        /// <summary>
        /// The id of the first listed TradingSpot replacement that is active, or null. The zone's camp option is
        /// ignored while one of these mods is active. Which of them the game has loaded is looked up once; the
        /// test hook <see cref="SimulatedActive"/> counts as well.
        /// </summary>
        public static string ActiveTradingSpotMod()
        {
            if (!tradingSpotDetected)
            {
                // Only the first active mod in list order is kept, following TradingSpotMods
                // order.
                realTradingSpotMod = null;
                foreach (string id in TradingSpotMods)
                    if (ModLister.GetActiveModWithIdentifier(id, true) != null) { realTradingSpotMod = id; break; }
                tradingSpotDetected = true;
            }
            // Walks the list again so a simulated id ahead of the real mod is returned first,
            // keeping priority order.
            foreach (string id in TradingSpotMods)
                if (id == realTradingSpotMod || (SimulatedActive.Count > 0 && SimulatedActive.Contains(id))) return id;
            return null;
        }
    }
}
