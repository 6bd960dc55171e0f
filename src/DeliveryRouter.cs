/*
 * Routes items that arrive by caravan or orbital trade, and batches of item groups, into delivery
 * zones ahead of the game's own placement. Candidates lists the zones that accept a thing in
 * priority order, TryPickCellInZone scans each zone's cells in distance order, and when no zone
 * cell fits, an overflow search looks for a spot around the top zone's center. PlanGroups reserves
 * one cell per group in a shared set, and DropPlannedGroups then drops the groups and returns
 * whatever got no spot. Errors are logged once per key, and the entry points fall back to the
 * game's placement or drop pod.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using Verse;
using Verse.AI;

namespace MineRa;

public static class DeliveryRouter
{
    /// <summary>
    /// Cap on the cells examined per zone in TryPickCellInZone; in a zone of 1000 cells, only the
    /// first 400 in distance order are tried.
    /// </summary>
    public const int MaxChecksPerStack = 400;

    /// <summary>
    /// Caravan items go through the zones only when caravan routing is on and the game asked for
    /// Near placement; any other mode goes straight to GenPlace with the original arguments.
    /// </summary>
    public static bool PlaceFromCaravan(Thing thing, IntVec3 center, Map map,
        ThingPlaceMode mode, Action<Thing, int> placedAction,
        Predicate<IntVec3> extraValidator, Rot4? rot,
        int squareRadius)
    {
        try
        {
            if (MineRaMod.S.routeCaravan && mode == ThingPlaceMode.Near)
            {
                var done = TryPlaceInZones(thing, map, placedAction, extraValidator, rot, out List<PlacedPiece> placed);
                // Pieces that were already placed are recorded even when the rest of the stack
                // found no zone cell, so a partial delivery is still tracked.
                if (placed.Count > 0)
                    CaravanDeliveries.Record(placed);
                if (done)
                    return true;
            }
        }
        catch (Exception e)
        {
            ZonesLog.Once("Caravan delivery", e);
            // If the failed routing already put the thing on the map or consumed it, reporting
            // success keeps the fallback from placing it a second time.
            if (thing is { Spawned: true } or { Destroyed: true }) return true;
        }
        // Reached when routing is off, found nothing, or left part of the stack unplaced; the game
        // then places what remains around the original center.
        return GenPlace.TryPlaceThing(thing, center, map, mode, placedAction, extraValidator, rot, squareRadius);
    }

    public static bool TryPlaceInZones(Thing thing, Map map, Action<Thing, int> placedAction,
        Predicate<IntVec3> extraValidator, Rot4? rot, out List<PlacedPiece> pieces)
    {
        if (ZonesTestHooks.RouterThrows) throw new InvalidOperationException("ZonesTestHooks.RouterThrows");
        pieces = new List<PlacedPiece>();
        // Only a loose thing is routed; one that is spawned, destroyed, holding a pawn, or on a
        // map that refuses routing returns false with an empty pieces list.
        if (thing == null || thing.Spawned || thing.Destroyed || Refuses(map, thing)
            || DeliveryFilters.HoldsPawn(thing)) return false;
        var candidates = Candidates(map, thing, DeliverySource.Caravan);
        if (candidates.Count == 0) return false;

        // RecordPlace captures placedTarget and placedNextTo, which are set before each GenPlace
        // call, so every piece is tagged with the zone being tried when it lands.
        var placed = pieces;
        Zone_Delivery placedTarget = null;
        bool placedNextTo = false;
        void RecordPlace(Thing t, int count)
        {
            // Each Thing is recorded once, even if it is reported again; the caller's callback
            // still sees every report.
            if (t != null && !placed.Exists(p => p.Thing == t))
                placed.Add(new PlacedPiece { Thing = t, Zone = placedTarget, NextToZone = placedNextTo });
            placedAction?.Invoke(t, count);
        }

        // Zones are tried in priority order; each gives a start cell, then GenPlace spreads the
        // stack only over cells of that same zone that pass the placement rule and the caller's
        // validator.
        foreach (var candidate in candidates)
            if (TryPickCellInZone(candidate, thing, DeliveryRules.PlacementCellOk, null,
                out var cell))
            {
                placedTarget = candidate;
                placedNextTo = false;
                // A destroyed thing counts as delivered, since nothing is left to place; otherwise
                // the remainder moves on to the next candidate.
                if (GenPlace.TryPlaceThing(thing, cell, map, ThingPlaceMode.Near, RecordPlace,
                        c => map.zoneManager.ZoneAt(c) == candidate &&
                             DeliveryRules.PlacementCellOk(map, c) && (extraValidator == null || extraValidator(c)), rot)
                    || thing.Destroyed)
                    return true;
            }

        // Overflow uses the highest-priority zone, and its center must be reachable by the colony;
        // cells here are not limited to the zone, since only the caller's validator applies.
        var top = candidates[0];
        if (!MineRaMod.S.overflowNearZone) return false;
        var spot = OverflowCenter(top);
        if (!spot.IsValid || !spot.InBounds(map) || !DeliveryRules.ColonyCanReach(map, spot)) return false;
        placedTarget = top;
        placedNextTo = true;
        return GenPlace.TryPlaceThing(thing, spot, map, ThingPlaceMode.Near, RecordPlace,
                   extraValidator, rot) || thing.Destroyed;
    }

    /// <summary>
    /// Never smaller than MinOverflowRadius, whatever the clamped setting says.
    /// </summary>
    public static int OverflowRadius => Math.Max(MineRaSettings.MinOverflowRadius, MineRaMod.S.OverflowRadiusClamped);

    /// <summary>
    /// Picks a pod landing cell for one thing without placing it: the first usable cell of the best
    /// zone that has one, else an overflow cell near the top zone.
    /// </summary>
    public static bool TryFindDropSpot(Map map, Thing thing, DeliverySource source, out IntVec3 cell)
    {
        if (ZonesTestHooks.RouterThrows) throw new InvalidOperationException("ZonesTestHooks.RouterThrows");
        cell = IntVec3.Invalid;
        if (Refuses(map, thing)) return false;
        var candidates = Candidates(map, thing, source);
        if (candidates.Count == 0) return false;
        foreach (var candidate in candidates)
            if (TryPickCellInZone(candidate, thing, out cell))
                return true;
        return TryOverflow(candidates[0], out cell);
    }

    /// <summary>
    /// True when routing must not happen: no map, a thing excluded by the filters, no mod component
    /// on the map, or no delivery zone at all.
    /// </summary>
    public static bool Refuses(Map map, Thing thing)
    {
        if (map == null || DeliveryFilters.NeverRouted(thing)) return true;
        if (MapComponent_MineRa.Of(map) == null) return true;
        return !HasDeliveryZone(map);
    }

    /// <summary>
    /// Keeps zones with at least one cell that accept both the source and the thing, sorted by
    /// CompareCandidates; a null map, a missing zone manager or a null thing gives an empty list.
    /// </summary>
    public static List<Zone_Delivery> Candidates(Map map, Thing thing, DeliverySource source)
    {
        var zones = new List<Zone_Delivery>();
        var all = map?.zoneManager?.AllZones;
        if (all == null || thing == null) return zones;
        foreach (var t in all)
            if (t is Zone_Delivery z
                && z.cells.Count > 0
                && z.AcceptsSource(source)
                && z.Accepts(thing))
                zones.Add(z);
        zones.Sort(CompareCandidates);
        return zones;
    }
    /// <summary>
    /// Pod variant that uses the drop-pod cell rule and has no reserved cells.
    /// </summary>
    public static bool TryPickCellInZone(Zone_Delivery zone, Thing thing, out IntVec3 cell) =>
        TryPickCellInZone(zone, thing, DeliveryRules.PodCellOk, null, out cell);

    // cellOk is the resting rule (pod or placed).
    public static bool TryPickCellInZone(Zone_Delivery zone, Thing thing,
        Func<Map, IntVec3, bool> cellOk, ICollection<IntVec3> taken, out IntVec3 cell)
    {
        cell = IntVec3.Invalid;
        if (cellOk == null) return false;
        var map = zone?.MapOrNull;
        if (map == null || thing == null || zone.cells.Count == 0) return false;
        var comp = MapComponent_MineRa.Of(map);
        // Uses the component's distance order when the component exists; otherwise it sorts a copy
        // of the cells around their centroid.
        var byDist = comp != null ? comp.CellsByDistance(zone) : SortedByCentroid(zone.cells);
        var maxChecks = Math.Min(byDist.Count, MaxChecksPerStack);
        List<IntVec3> mergeable = null;
        // The first empty cell that passes cellOk wins at once, while cells holding a stack the
        // thing could merge into are only remembered, so a fresh cell is preferred; reserved cells
        // and cells with other items are skipped.
        for (var i = 0; i < maxChecks; i++)
        {
            var c = byDist[i];
            if (!c.InBounds(map) || (taken != null && taken.Contains(c))) continue;
            switch (Occupancy(map, c, thing))
            {
                case CellOccupancy.Empty when cellOk(map, c):
                    cell = c;
                    return true;
                case CellOccupancy.Mergeable:
                    (mergeable ??= new List<IntVec3>()).Add(c);
                    break;
            }
        }
        // Mergeable cells are retried in scan order only when no empty cell qualified. Example:
        // cell A is mergeable at distance 1 and cell B is empty and valid at distance 2, so B is
        // chosen.
        if (mergeable != null)
            foreach (var c in mergeable)
                if (cellOk(map, c))
                {
                    cell = c;
                    return true;
                }
        return false;
    }

    /// <summary>
    /// Empty means no item on the cell, Mergeable means an item the thing can stack into, and Taken
    /// means any other item.
    /// </summary>
    private enum CellOccupancy
    {
        Empty,
        Mergeable,
        Taken
    }

    /// <summary>
    /// Overflow reference cell: the zone's first cell in distance order, or the cell nearest the
    /// centroid; Invalid for a null or empty zone.
    /// </summary>
    public static IntVec3 OverflowCenter(Zone_Delivery zone)
    {
        if (zone == null || zone.cells.Count == 0) return IntVec3.Invalid;
        var comp = MapComponent_MineRa.Of(zone.MapOrNull);
        return comp != null ? comp.CellsByDistance(zone)[0] : NearestToCentroid(zone.cells);
    }

    public static bool TryOverflow(Zone_Delivery top, out IntVec3 cell)
    {
        return TryOverflow(top, null, out cell);
    }

    // taken: cells already reserved by a batch in flight.
    public static bool TryOverflow(Zone_Delivery top, ICollection<IntVec3> taken, out IntVec3 cell)
    {
        // Searches random cells around the overflow center with a radius that grows up to
        // OverflowRadius. A cell is accepted only if it is not reserved, passes PodCellOk and is
        // reachable from the center through doors; overflow being disabled, a missing map or an
        // unusable center gives false.
        cell = IntVec3.Invalid;
        if (top == null || !MineRaMod.S.overflowNearZone) return false;
        var map = top.MapOrNull;
        if (map == null) return false;
        var center = OverflowCenter(top);
        if (!center.IsValid || !center.InBounds(map)) return false;
        var maxRadius = OverflowRadius;
        var step = Math.Min(maxRadius / 5, 1);
        if (step <= 0) return false;
        var lo = Math.Min(maxRadius / 2, 5);
        for (var r = lo; r <= maxRadius; r += step)
            if (CellFinder.TryFindRandomCellNear(center, map, r,
                    c => (taken == null || !taken.Contains(c))
                         && DeliveryRules.PodCellOk(map, c)
                         && map.reachability.CanReach(center, c, PathEndMode.OnCell,
                             TraverseMode.PassDoors, Danger.Deadly),
                    out cell))
                return true;
        return false;
    }

    /// <summary>
    /// Only Item things count, so buildings and pawns leave a cell Empty. The first item the thing
    /// can stack into makes the cell Mergeable even when other items lie there; the thing itself
    /// never merges but still marks the cell Taken.
    /// </summary>
    private static CellOccupancy Occupancy(Map map, IntVec3 c, Thing thing)
    {
        var list = c.GetThingList(map);
        var anyItem = false;
        for (var i = 0; i < list.Count; i++)
        {
            var t = list[i];
            if (t.def.category != ThingCategory.Item) continue;
            if (!ReferenceEquals(t, thing) && t.def == thing.def
                                           && t.stackCount < t.def.stackLimit && t.CanStackWith(thing))
                return CellOccupancy.Mergeable;
            anyItem = true;
        }
        return anyItem ? CellOccupancy.Taken : CellOccupancy.Empty;
    }

    /// <summary>
    /// Any Zone_Delivery counts, even one with no cells; map must be non-null.
    /// </summary>
    internal static bool HasDeliveryZone(Map map)
    {
        var all = map.zoneManager?.AllZones;
        if (all == null) return false;
        foreach (var t in all)
            if (t is Zone_Delivery)
                return true;
        return false;
    }

    /// <summary>
    /// Higher priority comes first by its integer value, then lower ID, so zones of equal priority
    /// keep a stable order.
    /// </summary>
    private static int CompareCandidates(Zone_Delivery a, Zone_Delivery b)
    {
        var cmp = ((int)b.priority).CompareTo((int)a.priority);
        return cmp != 0 ? cmp : a.ID.CompareTo(b.ID);
    }

    /// <summary>
    /// Returns a sorted copy and leaves the input list unchanged.
    /// </summary>
    internal static List<IntVec3> SortedByCentroid(List<IntVec3> cells)
    {
        var sorted = new List<IntVec3>(cells);
        if (sorted.Count < 2) return sorted;
        // n*c - sum is n times the offset from the centroid, so these squares order cells exactly
        // as true distance does, with no division. Example: cells at x = 0, 2 and 4 give n = 3,
        // sumX = 6 and scaled offsets -6, 0 and 6.
        CentroidSums(cells, out long n, out long sumX, out long sumZ);
        sorted.Sort((a, b) =>
        {
            var d = ScaledDistSq(a, n, sumX, sumZ).CompareTo(ScaledDistSq(b, n, sumX, sumZ));
            // Ties break by x, then z, so in the example above (0,0) comes before (4,0) whatever
            // the input order.
            if (d != 0) return d;
            d = a.x.CompareTo(b.x);
            return d != 0 ? d : a.z.CompareTo(b.z);
        });
        return sorted;
    }

    /// <summary>
    /// Uses the same ordering as SortedByCentroid but keeps only the first cell, in one pass; the
    /// centroid itself need not be a zone cell.
    /// </summary>
    internal static IntVec3 NearestToCentroid(List<IntVec3> cells)
    {
        if (cells == null || cells.Count == 0) return IntVec3.Invalid;
        CentroidSums(cells, out long n, out long sumX, out long sumZ);
        var best = cells[0];
        var bestSq = ScaledDistSq(best, n, sumX, sumZ);
        for (var i = 1; i < cells.Count; i++)
        {
            var c = cells[i];
            var sq = ScaledDistSq(c, n, sumX, sumZ);
            if (sq < bestSq || (sq == bestSq && (c.x < best.x || (c.x == best.x && c.z < best.z))))
            {
                best = c;
                bestSq = sq;
            }
        }
        return best;
    }

    private static void CentroidSums(List<IntVec3> cells, out long n, out long sumX, out long sumZ)
    {
        n = cells.Count;
        sumX = 0;
        sumZ = 0;
        for (var i = 0; i < cells.Count; i++)
        {
            sumX += cells[i].x;
            sumZ += cells[i].z;
        }
    }

    /// <summary>
    /// Long arithmetic keeps the count-times-coordinate products from overflowing int.
    /// </summary>
    private static long ScaledDistSq(IntVec3 c, long n, long sumX, long sumZ)
    {
        var dx = n * c.x - sumX;
        var dz = n * c.z - sumZ;
        return dx * dx + dz * dz;
    }

    /// <summary>
    /// Orbital goods land in a pod at a zone cell when orbital routing is on and a valid in-bounds
    /// spot is found; otherwise the game's own drop spot is used.
    /// </summary>
    public static void DeliverFromOrbit(IntVec3 dropSpot, Map map, Thing t)
    {
        try
        {
            if (MineRaMod.S.routeOrbital
                && TryFindDropSpot(map, t, DeliverySource.Orbital, out var spot)
                && spot.IsValid && spot.InBounds(map))
            {
                TradeUtility.SpawnDropPod(spot, map, t);
                return;
            }
        }
        catch (Exception e)
        {
            ZonesLog.Once("Orbital delivery", e);
            // Only fall back to the game's pod when the thing still exists and is not already on the map.
            if (!FreeForVanillaPod(t)) return;
        }
        // Reached when routing is off or finds no spot, or after an error once the thing has been
        // freed.
        TradeUtility.SpawnDropPod(dropSpot, map, t);
    }

    // False when the thing is gone or already spawned; otherwise it is taken out of its holder
    // so the vanilla pod can carry it.
    private static bool FreeForVanillaPod(Thing t)
    {
        try
        {
            if (t == null || t.Destroyed) return false;
            if (t.SpawnedOrAnyParentSpawned) return false;
            t.holdingOwner?.Remove(t);
        }
        catch (Exception e)
        {
            // An error while detaching is logged, and the thing is still handed to the vanilla
            // pod.
            ZonesLog.Once("Orbital delivery fallback", e);
        }
        return true;
    }

    /// <summary>
    /// Every member must be loose: not null, destroyed, spawned or held by any container, and
    /// neither excluded by the filters nor holding a pawn. A null or empty group fails.
    /// </summary>
    public static bool GroupQualifies(List<Thing> group)
    {
        if (group == null || group.Count == 0) return false;
        for (var i = 0; i < group.Count; i++)
        {
            var t = group[i];
            if (t == null || t.Destroyed || t.Spawned || t.holdingOwner != null) return false;
            if (DeliveryFilters.NeverRouted(t) || DeliveryFilters.HoldsPawn(t)) return false;
        }
        return true;
    }

    // A zone must accept every member of the group.
    public static List<Zone_Delivery> CandidatesForGroup(Map map, List<Thing> group, DeliverySource source)
    {
        // Starts from the first member's sorted list and removes zones that reject any later
        // member, which keeps the priority order; the group must be non-empty.
        var zones = Candidates(map, group[0], source);
        for (var i = 1; i < group.Count && zones.Count > 0; i++)
        {
            var t = group[i];
            zones.RemoveAll(z => !z.Accepts(t));
        }
        return zones;
    }

    /// <summary>
    /// Index points back into the groups list given to PlanGroups; Overflow marks a cell found near
    /// the top zone rather than inside it.
    /// </summary>
    public struct GroupPlan
    {
        public int Index;
        public IntVec3 Cell;
        public Zone_Delivery Zone;
        public bool Overflow;
    }

    // One cell per group; a cell planned for one group is taken for the later ones.
    public static List<GroupPlan> PlanGroups(Map map, List<List<Thing>> groups, DeliverySource source)
    {
        if (ZonesTestHooks.RouterThrows) throw new InvalidOperationException("ZonesTestHooks.RouterThrows");
        var plans = new List<GroupPlan>();
        if (map == null || groups == null || groups.Count == 0) return plans;
        if (MapComponent_MineRa.Of(map) == null || !HasDeliveryZone(map)) return plans;

        // Cells reserved by earlier groups in this batch; passing them to cell picking and to
        // overflow keeps two groups off one cell.
        var taken = new HashSet<IntVec3>();
        for (var i = 0; i < groups.Count; i++)
        {
            var group = groups[i];
            if (!GroupQualifies(group)) continue;
            var candidates = CandidatesForGroup(map, group, source);
            if (candidates.Count == 0) continue;

            var plan = new GroupPlan { Index = i, Cell = IntVec3.Invalid };
            for (var c = 0; c < candidates.Count; c++)
                if (TryPickCellInZone(candidates[c], group[0], DeliveryRules.PodCellOk, taken, out var cell))
                {
                    plan.Cell = cell;
                    plan.Zone = candidates[c];
                    break;
                }
            if (plan.Zone == null)
            {
                // When no zone had a free cell, the group overflows around the highest-priority
                // candidate, or stays unplanned.
                if (!TryOverflow(candidates[0], taken, out var spot)) continue;
                plan.Cell = spot;
                plan.Zone = candidates[0];
                plan.Overflow = true;
            }
            if (!plan.Cell.IsValid || !plan.Cell.InBounds(map)) continue;
            taken.Add(plan.Cell);
            plans.Add(plan);
        }
        return plans;
    }

    // Drops the planned groups and returns the groups left without a spot, together with
    // what was not yet dropped of a group that failed.
    public static List<List<Thing>> DropPlannedGroups(Map map, List<List<Thing>> groups,
        List<GroupPlan> plans, int openDelay, bool instaDrop, bool leaveSlag, bool forbid,
        Faction faction, string logKey)
    {
        // Returns null, not an empty list, when nothing was planned.
        if (plans == null || plans.Count == 0) return null;
        var done = new HashSet<int>();
        var stopped = -1;
        List<Thing> rest = null;
        // Drops in plan order and stops at the first group that throws. Example: groups 0 to 3
        // with plans for 0, 2 and 3, and group 2 throwing, gives the result group 1, the undropped
        // rest of group 2, and group 3.
        for (var p = 0; p < plans.Count; p++)
        {
            var plan = plans[p];
            var group = groups[plan.Index];
            try
            {
                DropGroup(map, group, plan.Cell, openDelay, instaDrop, leaveSlag, forbid, faction, p);
                done.Add(plan.Index);
            }
            catch (Exception e)
            {
                ZonesLog.Once(logKey, e);
                stopped = plan.Index;
                rest = NotYetDropped(group, logKey);
                break;
            }
        }
        // Only fully dropped groups are left out; a failed group contributes just its undropped
        // remainder.
        var spotless = new List<List<Thing>>(groups.Count);
        for (var i = 0; i < groups.Count; i++)
        {
            if (done.Contains(i)) continue;
            if (i == stopped)
            {
                if (rest != null && rest.Count > 0) spotless.Add(rest);
            }
            else
                spotless.Add(groups[i]);
        }
        return spotless;
    }

    /// <summary>
    /// Forbidding happens before either drop path; routedIndex is the plan position and is used
    /// only by the test hook.
    /// </summary>
    private static void DropGroup(Map map, List<Thing> group, IntVec3 cell, int openDelay,
        bool instaDrop, bool leaveSlag, bool forbid, Faction faction, int routedIndex)
    {
        if (forbid)
            for (var i = 0; i < group.Count; i++)
                ForbidUtility.SetForbidden(group[i], true, false);
        // Instant drop places each member near the cell with no pod, and placement results are
        // ignored.
        if (instaDrop)
        {
            if (ZonesTestHooks.RoutedGroupThrowsAt == routedIndex)
                throw new InvalidOperationException("ZonesTestHooks.RoutedGroupThrowsAt");
            for (var i = 0; i < group.Count; i++)
                GenPlace.TryPlaceThing(group[i], cell, map, ThingPlaceMode.Near);
            return;
        }
        var info = new ActiveTransporterInfo();
        // A member the pod container refuses aborts the group with an exception, which
        // DropPlannedGroups turns into a remainder.
        for (var i = 0; i < group.Count; i++)
            if (!info.innerContainer.TryAdd(group[i]))
                throw new InvalidOperationException("could not put " + group[i].ToStringSafe() + " into a drop pod");
        info.openDelay = openDelay;
        info.leaveSlag = leaveSlag;
        if (ZonesTestHooks.RoutedGroupThrowsAt == routedIndex)
            throw new InvalidOperationException("ZonesTestHooks.RoutedGroupThrowsAt");
        DropPodUtility.MakeDropPodAt(cell, map, info, faction);
    }

    /// <summary>
    /// Leaves out members that are destroyed or spawned directly or through a parent, and detaches
    /// the rest from any holder; a member whose check or detach throws is logged and left out.
    /// </summary>
    private static List<Thing> NotYetDropped(List<Thing> group, string logKey)
    {
        var keep = new List<Thing>();
        for (var i = 0; i < group.Count; i++)
        {
            var t = group[i];
            try
            {
                if (t == null || t.Destroyed || t.SpawnedOrAnyParentSpawned) continue;
                t.holdingOwner?.Remove(t);
                keep.Add(t);
            }
            catch (Exception e)
            {
                ZonesLog.Once(logKey + " fallback", e);
            }
        }
        return keep;
    }

    /// <summary>
    /// One piece from a caravan delivery: the Thing that landed, the zone being tried at the time,
    /// and whether it went to overflow beside that zone.
    /// </summary>
    public struct PlacedPiece
    {
        public Thing Thing;
        public Zone_Delivery Zone;
        public bool NextToZone;
    }
}
