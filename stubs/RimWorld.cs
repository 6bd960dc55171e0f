// The game's stand-in: trade, quest drops, drop pods, trader caravans, storage priorities and
// thing filters, written from the mod's calls. Drop pods land at once.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Verse;
using Verse.AI;

namespace RimWorld
{
    public class Faction
    {
        public static readonly Faction OfPlayer = new Faction();
    }

    public class Building_Door
    {
    }

    public enum StoragePriority { Unstored, Low, Normal, Preferred, Important, Critical }

    public static class StoragePriorityHelper
    {
        /// <summary>
        /// Gives the lowercased enum name, such as "preferred", with no translation, while the
        /// game's labels are translated strings.
        /// </summary>
        public static string Label(StoragePriority p) => p.ToString().ToLowerInvariant();
    }

    [DefOf]
    public static class ThingDefOf
    {
        public static ThingDef Wastepack;
    }

    [DefOf]
    public static class ThingCategoryDefOf
    {
        public static ThingCategoryDef Corpses;
    }

    [DefOf]
    public static class SpecialThingFilterDefOf
    {
        public static SpecialThingFilterDef AllowVegetarian;
        public static SpecialThingFilterDef AllowCarnivore;
        public static SpecialThingFilterDef AllowCannibal;
        public static SpecialThingFilterDef AllowInsectMeat;
    }

    [DefOf]
    public static class SoundDefOf
    {
        public static SoundDef Designate_DragAreaAdd;
        public static SoundDef Designate_DragZone_Changed;
        public static SoundDef Designate_ZoneAdd_Stockpile;
        public static SoundDef Tick_High;
    }

    [DefOf]
    public static class KeyBindingDefOf
    {
        public static KeyBindingDef Misc4;
        public static KeyBindingDef Misc5;
        public static KeyBindingDef Misc6;
    }

    [DefOf]
    public static class MessageTypeDefOf
    {
        public static MessageTypeDef NeutralEvent;
    }

    public static class ForbidUtility
    {
        /// <summary>
        /// warnOnFail is ignored and any thing takes the flag here, while the game forbids only
        /// things that have a forbiddable comp.
        /// </summary>
        public static void SetForbidden(this Thing t, bool value, bool warnOnFail = true) => t.forbidden = value;
    }

    public interface ITrader
    {
        void GiveSoldThingToPlayer(Thing toGive, int countToGive, Pawn playerNegotiator);
    }

    // A purchase: each thing bought is handed to the trader, which gives it to the player.
    public class TradeDeal
    {
        private readonly ITrader trader;
        private readonly Pawn negotiator;
        public readonly List<Thing> toBuy = new List<Thing>();

        public TradeDeal(ITrader trader, Pawn negotiator)
        {
            this.trader = trader;
            this.negotiator = negotiator;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool TryExecute()
        {
            // No price is checked and no silver moves, and the deal always returns true, while the
            // game's deal can fail when the player cannot pay.
            foreach (Thing thing in toBuy) trader.GiveSoldThingToPlayer(thing, thing.stackCount, negotiator);
            toBuy.Clear();
            return true;
        }
    }

    public class TradeShip : ITrader
    {
        private readonly Map map;

        public TradeShip(Map map)
        {
            this.map = map;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveSoldThingToPlayer(Thing toGive, int countToGive, Pawn playerNegotiator)
        {
            Thing thing = toGive.SplitOff(countToGive);
            TradeUtility.SpawnDropPod(DropCellFinder.TradeDropSpot(map), map, thing);
        }
    }

    // A trader caravan's trader: sold goods are put down by the negotiator.
    public class Pawn_TraderTracker : ITrader
    {
        public Pawn pawn;

        public Pawn_TraderTracker(Pawn pawn)
        {
            this.pawn = pawn;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void GiveSoldThingToPlayer(Thing toGive, int countToGive, Pawn playerNegotiator)
        {
            Thing thing = toGive.SplitOff(countToGive);
            GenPlace.TryPlaceThing(thing, playerNegotiator.Position, playerNegotiator.Map, ThingPlaceMode.Near, null, null, null, 1);
        }
    }

    public static class TradeUtility
    {
        public static void SpawnDropPod(IntVec3 dropSpot, Map map, Thing t)
        {
            ActiveTransporterInfo info = new ActiveTransporterInfo();
            info.innerContainer.TryAdd(t);
            DropPodUtility.MakeDropPodAt(dropSpot, map, info);
        }
    }

    public class ActiveTransporterInfo
    {
        public ThingOwner innerContainer = new ThingOwner();
        public int openDelay = 110;
        public bool leaveSlag;
    }

    public static class DropPodUtility
    {
        // The pod lands at once and puts its contents down at its cell.
        public static void MakeDropPodAt(IntVec3 c, Map map, ActiveTransporterInfo info, Faction faction = null)
        {
            // openDelay, leaveSlag and faction are not read here, while in the game the pod falls
            // as a skyfaller and opens only after openDelay ticks.
            while (info.innerContainer.Count > 0)
            {
                Thing thing = info.innerContainer[0];
                info.innerContainer.Remove(thing);
                GenPlace.TryPlaceThing(thing, c, map, ThingPlaceMode.Near);
            }
        }

        // Each group drops in its own pod, on its own good drop spot near the centre.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void DropThingGroupsNear(IntVec3 dropCenter, Map map, List<List<Thing>> thingsGroups, int openDelay = 110,
            bool instaDrop = false, bool leaveSlag = false, bool forbid = true, Faction faction = null)
        {
            var used = new List<IntVec3>();
            foreach (List<Thing> group in thingsGroups)
            {
                IntVec3 cell = DropCellFinder.SpotNear(dropCenter, map, used);
                used.Add(cell);
                if (forbid) group.ForEach(t => t.SetForbidden(true, false));
                ActiveTransporterInfo info = new ActiveTransporterInfo { openDelay = openDelay, leaveSlag = leaveSlag };
                foreach (Thing thing in group)
                {
                    if (instaDrop) GenPlace.TryPlaceThing(thing, cell, map, ThingPlaceMode.Near);
                    else info.innerContainer.TryAdd(thing);
                }
                MakeDropPodAt(cell, map, info, faction);
            }
        }
    }

    public struct Signal
    {
        public string tag;

        public Signal(string tag)
        {
            this.tag = tag;
        }
    }

    public abstract class QuestPart
    {
        public string inSignal;

        public virtual void Notify_QuestSignalReceived(Signal signal)
        {
        }
    }

    // Drops each thing in its own pod, at the given spot or else at the trade drop spot.
    public class QuestPart_DropPods : QuestPart
    {
        public Map map;
        public bool useTradeDropSpot;
        public IntVec3 dropSpot = IntVec3.Invalid;
        public List<Thing> things = new List<Thing>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Notify_QuestSignalReceived(Signal signal)
        {
            if (signal.tag != inSignal) return;
            IntVec3 center = dropSpot.IsValid ? dropSpot : DropCellFinder.TradeDropSpot(map);
            DropPodUtility.DropThingGroupsNear(center, map, things.Select(t => new List<Thing> { t }).ToList(), 110, false, false, false, null);
        }
    }

    // Drops its things together in one pod near a pawn.
    public class QuestPart_GiveNearPawn : QuestPart
    {
        public Pawn pawn;
        public List<Thing> things = new List<Thing>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void Notify_QuestSignalReceived(Signal signal)
        {
            if (signal.tag != inSignal) return;
            DropPodUtility.DropThingGroupsNear(pawn.Position, pawn.Map, new List<List<Thing>> { new List<Thing>(things) }, 110, false, false, false, null);
        }
    }

    public class SignalManager
    {
        public readonly List<QuestPart> receivers = new List<QuestPart>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SendSignal(Signal signal)
        {
            foreach (QuestPart part in receivers.ToList()) part.Notify_QuestSignalReceived(signal);
        }
    }

    public class IncidentParms
    {
        public Map target;
        public IntVec3 spawnCenter;
    }

    public abstract class IncidentWorker
    {
        public bool TryExecute(IncidentParms parms) => TryExecuteWorker(parms);

        protected abstract bool TryExecuteWorker(IncidentParms parms);
    }

    // The caravan walks in from its spawn centre and its trader stands at the spot found for it.
    public class IncidentWorker_TraderCaravanArrival : IncidentWorker
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected override bool TryExecuteWorker(IncidentParms parms)
        {
            Map map = parms.target;
            if (!RCellFinder.TryFindRandomSpotJustOutsideColony(parms.spawnCenter, map, null, out IntVec3 spot,
                    c => map.reachability.CanReach(parms.spawnCenter, c, PathEndMode.OnCell, TraverseMode.PassDoors, Danger.Deadly)))
                return false;
            // Only one pawn is spawned, with no goods or escort, while the game's incident brings
            // a whole caravan of traders, guards and pack animals.
            Pawn trader = new Pawn();
            trader.trader = new Pawn_TraderTracker(trader);
            GenSpawn.Spawn(trader, spot, map);
            return true;
        }
    }

    public static class RCellFinder
    {
        // The nearest open cell to root: standable, revealed and unroofed.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool TryFindRandomSpotJustOutsideColony(IntVec3 root, Map map, Pawn searcher, out IntVec3 result, Predicate<IntVec3> extraValidator = null)
        {
            // searcher is not read, and the first match in radial order is taken, so the same map
            // always gives the same spot, while the game picks a random one.
            foreach (IntVec3 offset in GenRadial.RadialPattern)
            {
                IntVec3 c = root + offset;
                if (c.Standable(map) && !c.Fogged(map) && !c.Roofed(map) && (extraValidator == null || extraValidator(c)))
                {
                    result = c;
                    return true;
                }
            }
            result = IntVec3.Invalid;
            return false;
        }
    }
}

namespace Verse
{
    public class ThingFilter : IExposable
    {
        private HashSet<ThingDef> allowedDefs = new HashSet<ThingDef>();

        public IEnumerable<ThingDef> AllowedThingDefs => allowedDefs;

        /// <summary>
        /// Only the def is checked here, while the game's filter also weighs hit points, quality
        /// and special filters.
        /// </summary>
        public bool Allows(Thing t) => t != null && Allows(t.def);

        public bool Allows(ThingDef def) => allowedDefs.Contains(def);

        public void SetAllow(ThingDef def, bool allow)
        {
            if (allow) allowedDefs.Add(def);
            else allowedDefs.Remove(def);
        }

        public void SetAllow(ThingCategoryDef category, bool allow)
        {
            foreach (ThingDef def in category.DescendantThingDefs) SetAllow(def, allow);
        }

        // Allows everything the parent allows, or every def without a parent.
        public void SetAllowAll(ThingFilter parentFilter)
        {
            allowedDefs = new HashSet<ThingDef>(parentFilter?.AllowedThingDefs ?? DefDatabase<ThingDef>.AllDefs);
        }

        public void CopyAllowancesFrom(ThingFilter other)
        {
            allowedDefs = new HashSet<ThingDef>(other.allowedDefs);
        }

        public static ThingFilter CreateOnlyEverStorableThingFilter()
        {
            ThingFilter filter = new ThingFilter();
            filter.SetAllowAll(null);
            filter.allowedDefs.RemoveWhere(d => !d.EverStorable);
            return filter;
        }

        public void ExposeData()
        {
            List<string> names = allowedDefs.Select(d => d.defName).ToList();
            Scribe_Collections.Look(ref names, "allowedDefs", LookMode.Value);
            if (Scribe.mode == LoadSaveMode.LoadingVars)
                allowedDefs = new HashSet<ThingDef>((names ?? new List<string>()).Select(DefDatabase<ThingDef>.GetNamedSilentFail).Where(d => d != null));
        }
    }
}
