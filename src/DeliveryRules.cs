/*
 * Decides whether a cell is fit for routed deliveries. ColonyCanReach takes a cached answer per
 * district and path end mode from the map component, or else computes one and stores it. PodCellOk
 * adds the game's drop-spot test, and PlacementCellOk requires a standable, unfogged cell; both
 * also require colony reach.
 */
using Verse;
using Verse.AI;

namespace MineRa;

public static class DeliveryRules
{
    public const int ReachMaxAgeTicks = 2500;
    public const int SelectedRecheckTicks = 250;

    public static bool ColonyCanReach(Map map, IntVec3 cell, PathEndMode mode = PathEndMode.OnCell)
    {
        if (map == null || !cell.InBounds(map)) return false;
        var comp = MapComponent_MineRa.Of(map);
        var district = cell.GetDistrict(map);
        if (comp != null && district != null && comp.TryGetCachedReach(district, mode, out var cached))
            return cached;
        var result = ComputeReach(map, cell, mode);
        if (comp != null && district != null)
            comp.StoreReach(district, mode, result);
        return result;
    }

    /// <summary>
    /// A cell is reachable when any free colonist spawned on this map can path to it under its own
    /// traverse rules; with no such colonists, the map's general colony reachability decides.
    /// </summary>
    internal static bool ComputeReach(Map map, IntVec3 cell, PathEndMode mode)
    {
        var pawns = map.mapPawns.FreeColonistsSpawned;
        if (pawns.Count == 0) return map.reachability.CanReachColony(cell);
        for (var i = 0; i < pawns.Count; i++)
        {
            var p = pawns[i];
            if (p.Spawned && p.Map == map && map.reachability.CanReach(p.Position, cell, mode,
                    TraverseParms.For(p)))
                return true;
        }
        return false;
    }

    public static bool PodCellOk(Map map, IntVec3 cell) =>
        map != null && cell.InBounds(map)
                    && DropCellFinder.IsGoodDropSpot(cell, map, false, false, true)
                    && ColonyCanReach(map, cell);

    public static bool PlacementCellOk(Map map, IntVec3 cell) =>
        map != null && cell.InBounds(map) && cell.Standable(map) && !cell.Fogged(map) && ColonyCanReach(map, cell);
}
