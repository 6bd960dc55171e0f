/*
 * Harmony patches that send the game's drop-pod deliveries through DeliveryRouter. The trade ship
 * transpiler swaps the one TradeUtility.SpawnDropPod call for DeliveryRouter.DeliverFromOrbit. The
 * quest reward patches set the static DeliveryContext.Current while the quest part handles its
 * signal. The SendSignal patch clears it so that signal handlers do not inherit the caller's
 * context. Each of these prefixes saves the prior value in __state, and the paired Finalizer
 * restores it even when the original throws. The DropThingGroupsNear prefix reads that context,
 * plans and drops groups through the router, and hands the original method the list the router
 * returns.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using RimWorld;
using Verse;

namespace MineRa
{
    [HarmonyPatch(typeof(TradeShip), nameof(TradeShip.GiveSoldThingToPlayer))]
    public static class Patch_TradeShip_GiveSoldThingToPlayer
    {
        /// <summary>
        /// Looked up by exact signature (IntVec3, Map, Thing), so a missing overload gives null,
        /// which the transpiler checks before editing anything.
        /// </summary>
        public static readonly MethodInfo SpawnDropPod = AccessTools.Method(typeof(TradeUtility),
            nameof(TradeUtility.SpawnDropPod), new[] { typeof(IntVec3), typeof(Map), typeof(Thing) });
        /// <summary>
        /// Takes the same three arguments in the same order as SpawnDropPod, because the transpiler
        /// changes only the call target and leaves the already pushed arguments on the stack as
        /// they are.
        /// </summary>
        public static readonly MethodInfo DeliverFromOrbit = AccessTools.Method(typeof(DeliveryRouter),
            nameof(DeliveryRouter.DeliverFromOrbit), new[] { typeof(IntVec3), typeof(Map), typeof(Thing) });
        /// <summary>
        /// Outcome of the last transpiler run: the number of SpawnDropPod calls found, or -1 when a
        /// method lookup failed; stays -1 if the transpiler has not run.
        /// </summary>
        public static int LastCallCount = -1;

        public static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            // Materialised so it can be scanned once and then edited by index.
            List<CodeInstruction> list = instructions.ToList();
            try
            {
                if (SpawnDropPod == null || DeliverFromOrbit == null)
                {
                    LastCallCount = -1;
                    Log.Error("[MineRa] Orbital routing is off: TradeUtility.SpawnDropPod or DeliveryRouter.DeliverFromOrbit not found. Orbital purchases land at the vanilla drop spot.");
                    return list;
                }
                int count = 0;
                // Index of the last match; when count ends at 1 it is the only match.
                int only = -1;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i].Calls(SpawnDropPod))
                    {
                        count++;
                        only = i;
                    }
                }
                LastCallCount = count;
                // With zero or several calls the body is returned unedited rather than picking
                // one; for example, a count of 2 logs and leaves every call going to SpawnDropPod.
                if (count != 1)
                {
                    Log.Error($"[MineRa] Orbital routing is off: unexpected call count {count} of TradeUtility.SpawnDropPod in TradeShip.GiveSoldThingToPlayer, expected 1. Orbital purchases land at the vanilla drop spot.");
                    return list;
                }
                // Only opcode and operand change, so labels and exception blocks attached to this
                // instruction stay in place; a plain Call is used because the replacement is
                // invoked as a static method with the same arguments.
                list[only].opcode = OpCodes.Call;
                list[only].operand = DeliverFromOrbit;
                return list;
            }
            catch (Exception e)
            {
                Log.Error("[MineRa] Orbital routing is off: the TradeShip.GiveSoldThingToPlayer transpiler failed: " + e);
                // Falls back to the incoming instructions so the game method keeps its vanilla
                // body.
                return instructions;
            }
        }
    }

    [HarmonyPatch(typeof(QuestPart_DropPods), nameof(QuestPart_DropPods.Notify_QuestSignalReceived))]
    public static class Patch_QuestPart_DropPods_Notify_QuestSignalReceived
    {
        /// <summary>
        /// Uses QuestRewards only for pods that use the trade drop spot and have no valid explicit
        /// dropSpot; any other case sets null, so an outer context never leaks into this call.
        /// </summary>
        public static void Prefix(QuestPart_DropPods __instance, out DeliveryContext __state)
        {
            __state = DeliveryContext.Current;
            DeliveryContext context = null;
            try
            {
                if (__instance != null && __instance.useTradeDropSpot && !__instance.dropSpot.IsValid)
                {
                    context = DeliveryContext.QuestRewards;
                }
            }
            catch (Exception e)
            {
                // A throw here leaves context null, so the pods take the vanilla path.
                ZonesLog.Once("Quest reward context", e);
            }
            DeliveryContext.Current = context;
        }

        public static void Finalizer(DeliveryContext __state)
        {
            DeliveryContext.Current = __state;
        }
    }

    [HarmonyPatch(typeof(QuestPart_GiveNearPawn), nameof(QuestPart_GiveNearPawn.Notify_QuestSignalReceived))]
    public static class Patch_QuestPart_GiveNearPawn_Notify_QuestSignalReceived
    {
        /// <summary>
        /// Every GiveNearPawn delivery runs as a quest reward, with no condition.
        /// </summary>
        public static void Prefix(out DeliveryContext __state)
        {
            __state = DeliveryContext.Current;
            DeliveryContext.Current = DeliveryContext.QuestRewards;
        }

        public static void Finalizer(DeliveryContext __state)
        {
            DeliveryContext.Current = __state;
        }
    }

    [HarmonyPatch(typeof(SignalManager), nameof(SignalManager.SendSignal))]
    public static class Patch_SignalManager_SendSignal
    {
        /// <summary>
        /// Handlers reached through the signal start with no context; quest parts that need one set
        /// their own in their prefixes above.
        /// </summary>
        public static void Prefix(out DeliveryContext __state)
        {
            __state = DeliveryContext.Current;
            DeliveryContext.Current = null;
        }

        public static void Finalizer(DeliveryContext __state)
        {
            DeliveryContext.Current = __state;
        }
    }

    [HarmonyPatch(typeof(DropPodUtility), nameof(DropPodUtility.DropThingGroupsNear))]
    public static class Patch_DropPodUtility_DropThingGroupsNear
    {
        /// <summary>
        /// thingsGroups is by ref so the prefix can replace the list the original method then works
        /// on.
        /// </summary>
        public static void Prefix(Map map, ref List<List<Thing>> thingsGroups, int openDelay,
            bool instaDrop, bool leaveSlag, bool forbid, Faction faction)
        {
            DeliveryContext context = DeliveryContext.Current;
            // No context means the caller is not a routed delivery, so vanilla behaviour is kept.
            if (context == null)
            {
                return;
            }
            List<DeliveryRouter.GroupPlan> plans;
            try
            {
                if (!context.Enabled)
                {
                    return;
                }
                // Planning and dropping are in separate try blocks, so a failed or empty plan
                // returns before any drop is made and leaves the input groups untouched.
                plans = DeliveryRouter.PlanGroups(map, thingsGroups, context.Source);
                if (plans.Count == 0)
                {
                    return;
                }
            }
            catch (Exception e)
            {
                ZonesLog.Once(context.LogKey, e);
                return;
            }
            try
            {
                List<List<Thing>> spawned = DeliveryRouter.DropPlannedGroups(map, thingsGroups, plans,
                    openDelay, instaDrop, leaveSlag, forbid, faction, context.LogKey);
                // A null result keeps the input groups for the original method.
                if (spawned != null)
                {
                    thingsGroups = spawned;
                }
            }
            catch (Exception e)
            {
                // On a throw the assignment is skipped, so the original method receives
                // thingsGroups as it came in.
                ZonesLog.Once(context.LogKey, e);
            }
        }
    }
}
