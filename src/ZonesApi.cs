using System;
using HarmonyLib;
using Verse;

namespace MineRa
{
    // Public API for other mods that want a delivery zone drop spot.
    public static class ZonesApi
    {
        /// <summary>
        /// The API version number that callers can check.
        /// </summary>
        public static int Version => 1;

        // Finds a drop cell in a delivery zone for the thing, as for an orbital delivery.
        // Pawns are refused.
        public static bool TryFindDropSpot(Map map, Thing thing, out IntVec3 cell)
        {
            cell = IntVec3.Invalid;
            try
            {
                // Pawns are refused, so only items are routed through this API; any failure
                // returns false with an invalid cell.
                if (map == null || thing == null || thing is Pawn)
                {
                    return false;
                }
                return DeliveryRouter.TryFindDropSpot(map, thing, DeliverySource.Orbital, out cell);
            }
            catch (Exception e)
            {
                ZonesLog.Once("ZonesApi.TryFindDropSpot", e);
                cell = IntVec3.Invalid;
                return false;
            }
        }
    }
}
