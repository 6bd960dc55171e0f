using System;
using System.Linq;
using HarmonyLib;
using Verse;
using RimWorld;
using UnityEngine;
namespace MineRa
{
    /// <summary>
    /// Sets <see cref="CampScope.Active"/> while a trader caravan arrives, so its camp spot can be drawn from a
    /// delivery zone.
    /// </summary>
    [HarmonyPatch(typeof(IncidentWorker_TraderCaravanArrival), "TryExecuteWorker")]
    public static class Patch_TraderCaravanArrival_TryExecuteWorker
    {
        /// <summary>
        /// The earlier value is saved so a nested arrival does not clear the flag for the outer
        /// one.
        /// </summary>
        public static void Prefix(out bool __state)
        {
            __state = CampScope.Active;
            CampScope.Active = true;
        }

        /// <summary>
        /// A finalizer runs even when TryExecuteWorker throws, so the flag is always restored.
        /// </summary>
        public static void Finalizer(bool __state)
        {
            CampScope.Active = __state;
        }
    }

    /// <summary>
    /// During a trader caravan's arrival, the camp spot is taken from a delivery zone when one is found; otherwise
    /// the vanilla search runs.
    /// </summary>
    [HarmonyPatch(typeof(RCellFinder), "TryFindRandomSpotJustOutsideColony", new Type[] { typeof(IntVec3), typeof(Map), typeof(Pawn), typeof(IntVec3), typeof(Predicate<IntVec3>) },
        new ArgumentType[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal })]
    public static class Patch_RCellFinder_TryFindRandomSpotJustOutsideColony
    {
        public static bool Prefix(IntVec3 root, Map map, Pawn searcher, ref IntVec3 result, Predicate<IntVec3> extraValidator, ref bool __result)
        {
            // Outside a caravan's arrival the vanilla search always runs untouched.
            if (!CampScope.Active) return true;
            try
            {
                // extraValidator is passed on, so the vanilla spot conditions still hold for a
                // zone spot.
                if (CampScope.TryFindCampSpot(map, extraValidator, out IntVec3 cell))
                {
                    result = cell;
                    __result = true;
                    return false;
                }
            }
            catch (Exception e)
            {
                // On an error the vanilla search runs, so a caravan still finds a spot.
                ZonesLog.Once("Caravan camp spot", e);
            }
            return true;
        }
    }
}
