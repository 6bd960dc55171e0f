using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using Verse;
using RimWorld;
using UnityEngine;
namespace MineRa
{
    /// <summary>Opens a batch around TradeDeal.TryExecute, so the goods bought in one deal give one message when
    /// the deal is done. The Harmony finalizer ends an open batch if the postfix is skipped by an exception.</summary>
    [HarmonyPatch(typeof(TradeDeal), "TryExecute")]
    public static class Patch_TradeDeal_TryExecute
    {
        public static void Prefix(out CaravanDeliveries.Batch __state)
        {
            // Set before the try, so Postfix and Finalizer get null if Begin throws, and End
            // ignores null.
            __state = null;
            try
            {
                __state = CaravanDeliveries.Begin();
            }
            catch (Exception e)
            {
                ZonesLog.Once("Caravan trade message", e);
            }
        }

        public static void Postfix(CaravanDeliveries.Batch __state)
        {
            try
            {
                CaravanDeliveries.End(__state);
            }
            catch (Exception e)
            {
                ZonesLog.Once("Caravan trade message", e);
            }
        }

        /// <summary>
        /// Runs after Postfix as well; End skips the batch already ended, so only a skipped Postfix
        /// makes this one do the work.
        /// </summary>
        public static void Finalizer(CaravanDeliveries.Batch __state)
        {
            try
            {
                CaravanDeliveries.End(__state);
            }
            catch (Exception e)
            {
                ZonesLog.Once("Caravan trade message", e);
            }
        }
    }

    /// <summary>
    /// Replaces the GenPlace.TryPlaceThing call in Pawn_TraderTracker.GiveSoldThingToPlayer with
    /// DeliveryRouter.PlaceFromCaravan, so goods bought from a trader caravan can be placed in a delivery zone.
    /// When the call is not found exactly once, the method is left as it is and an error is logged.
    /// </summary>
    [HarmonyPatch(typeof(Pawn_TraderTracker), "GiveSoldThingToPlayer")]
    public static class Patch_Pawn_TraderTracker_GiveSoldThingToPlayer
    {
        /// <summary>
        /// Both methods are looked up with this one signature, so the swapped call keeps the same
        /// stack layout.
        /// </summary>
        private static readonly Type[] PlaceArgs = new Type[]
        {
            typeof(Thing), typeof(IntVec3), typeof(Map), typeof(ThingPlaceMode),
            typeof(Action<Thing, int>), typeof(Predicate<IntVec3>), typeof(Rot4?), typeof(int),
        };
        public static readonly MethodInfo TryPlaceThing = AccessTools.Method(typeof(GenPlace), "TryPlaceThing", PlaceArgs);
        public static readonly MethodInfo PlaceFromCaravan = AccessTools.Method(typeof(DeliveryRouter), "PlaceFromCaravan", PlaceArgs);

        /// <summary>calls of GenPlace.TryPlaceThing the transpiler found; -1 when the methods were not found.</summary>
        public static int LastCallCount = -1;

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            List<CodeInstruction> list = instructions.ToList();
            try
            {
                if (TryPlaceThing == null || PlaceFromCaravan == null)
                {
                    LastCallCount = -1;
                    Log.Error("[MineRa] Caravan purchase routing is off: GenPlace.TryPlaceThing or DeliveryRouter.PlaceFromCaravan not found. Caravan goods land next to the pack animals.");
                    return list;
                }
                int count = 0;
                int site = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    // Every matching call is counted, so a changed game method with more or fewer
                    // calls is left alone.
                    if (list[i].Calls(TryPlaceThing))
                    {
                        count++;
                        site = i;
                    }
                }
                LastCallCount = count;
                if (count != 1)
                {
                    Log.Error("[MineRa] Caravan purchase routing is off: unexpected call count " + count + " of GenPlace.TryPlaceThing in Pawn_TraderTracker.GiveSoldThingToPlayer, expected 1. Caravan goods land next to the pack animals.");
                    return list;
                }
                // PlaceFromCaravan takes TryPlaceThing's exact arguments, so the call goes straight across
                list[site].opcode = OpCodes.Call;
                list[site].operand = PlaceFromCaravan;
                return list;
            }
            catch (Exception e)
            {
                Log.Error("[MineRa] Caravan purchase routing is off: the Pawn_TraderTracker.GiveSoldThingToPlayer transpiler failed: " + e);
                // The untouched instructions are returned, so the game method runs as it was.
                return instructions;
            }
        }
    }
}
