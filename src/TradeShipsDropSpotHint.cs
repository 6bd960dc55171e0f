using HarmonyLib;
using Verse;
using RimWorld;
using UnityEngine;
namespace MineRa
{
    /// <summary>
    /// A one-time message about the trade ship drop spot, shown when the player has a delivery zone and the
    /// routing options it depends on are on.
    /// </summary>
    public static class TradeShipsDropSpotHint
    {
        /// <summary>Whether the hint applies at all: orbital and reward routing are on and the drop spot def
        /// is loaded.</summary>
        public static bool Applies
        {
            get { return MineRaMod.S.routeOrbital && MineRaMod.S.routeRewards && Compat.TradeShipsDropSpotActive; }
        }

        /// <summary>The hint text.</summary>
        public static string Text
        {
            get { return "MineRa_TradeShipsDropSpotHint".Translate(); }
        }

        /// <summary>Shows the hint once, when it applies and the map has a delivery zone.</summary>
        public static void Check(Map map)
        {
            if (MineRaMod.S.tradeShipsHintShown || !Applies || !DeliveryRouter.HasDeliveryZone(map)) return;
            Show();
        }

        private static void Show()
        {
            // Marked and saved before showing, so an error in showing cannot make the hint repeat.
            MineRaMod.S.tradeShipsHintShown = true;
            MineRaMod.SaveSettings();
            string text = Text;
            Messages.Message(text, MessageTypeDefOf.NeutralEvent);
            Log.Message("[MineRa] " + text);
        }

        /// <summary>Test hook: lets a test show the hint a second time.</summary>
        public static void Reset()
        {
            // Saved only in memory; the next settings write stores it.
            MineRaMod.S.tradeShipsHintShown = false;
        }
    }
}
