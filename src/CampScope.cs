using System;
using System.Collections.Generic;
using System.Linq;
using Verse;
namespace MineRa
{
    /// <summary>
    /// A trader caravan's camp spot comes from a Zone_Delivery that has the camp option on. The cells of the zone
    /// and the cells within <see cref="Radius"/> of its edge are sorted into groups, and the first group holding a
    /// cell the caller's validator accepts gives the spot.
    /// </summary>
    public static class CampScope
    {
        /// <summary>Cells within this distance of a zone's edge are camp candidates.</summary>
        public const int Radius = 6;

        /// <summary>
        /// Set while a trader caravan's arrival is run, so the camp spot search is taken from a delivery zone.
        /// A thread's flag, so another thread cannot turn this off while a caravan settles.
        /// </summary>
        [ThreadStatic] public static bool Active;

        /// <summary>
        /// A camp spot in or near one of the map's camping zones, accepted by <paramref name="extraValidator"/>.
        /// </summary>
        public static bool TryFindCampSpot(Map map, Predicate<IntVec3> extraValidator, out IntVec3 cell)
        {
            cell = IntVec3.Invalid;
            // The camp setting is checked first, so with it off the zone list is never built.
            if (map == null || !MineRaMod.S.campAtZones) return false;
            if (MapComponent_MineRa.Of(map) == null || map.zoneManager == null) return false;
            List<Zone_Delivery> zones = CampZones(map);
            if (zones.Count == 0) return false;
            // Checked after finding zones, so the stand-down line is logged only on maps that have
            // camp zones.
            string trading = Compat.ActiveTradingSpotMod();
            if (trading != null)
            {
                // The key holds the package id, so each replacement mod's line appears at most
                // once.
                ZonesLog.MessageOnce("camp-standdown:" + trading, StandDownMessage(trading));
                return false;
            }
            // Zones are tried in CampZones order, so a lower-priority zone is used only when no
            // higher one yields a spot.
            foreach (Zone_Delivery zone in zones)
                if (TryFindSpotNear(map, zone, extraValidator, out cell)) return true;
            // A failed TryFindSpotNear has set cell already; it is reset so a failed search always
            // reports Invalid.
            cell = IntVec3.Invalid;
            return false;
        }

        /// <summary>
        /// The one-time log line when caravan camps stand down while one of the trading-spot replacements is
        /// loaded.
        /// </summary>
        public static string StandDownMessage(string packageId)
        {
            return "Caravan camps are off while " + packageId + " is active, because that mod picks where trader caravans gather.";
        }

        /// <summary>
        /// The map's delivery zones with the camp option on and at least one cell, highest priority first.
        /// </summary>
        public static List<Zone_Delivery> CampZones(Map map)
        {
            // ThenBy on ID keeps the order stable among zones of equal priority.
            return map.zoneManager.AllZones.OfType<Zone_Delivery>().Where(z => z.campHere && z.CellCount > 0)
                .OrderByDescending(z => z.priority).ThenBy(z => z.ID).ToList();
        }

        /// <summary>
        /// Whether <paramref name="c"/> lies within <see cref="Radius"/> of a cell of the zone.
        /// </summary>
        public static bool WithinRadius(Zone zone, IntVec3 c)
        {
            foreach (IntVec3 z in zone.Cells)
                if (c.InHorDistOf(z, Radius)) return true;
            return false;
        }

        private static bool TryFindSpotNear(Map map, Zone_Delivery zone, Predicate<IntVec3> extraValidator, out IntVec3 cell)
        {
            // Groups by preference: 0 outside rooms away from the zone, 1 outside rooms in a
            // delivery zone, 2 and 3 likewise inside enclosed rooms; lower indexes are tried
            // first.
            List<IntVec3>[] groups = new List<IntVec3>[4];
            for (int i = 0; i < groups.Length; i++) groups[i] = new List<IntVec3>();
            // Neighbouring edge cells share much of their radial ring; the set ensures each cell
            // is judged once.
            HashSet<IntVec3> seen = new HashSet<IntVec3>();
            // Only edge cells add their radial ring; inner cells lie within the ring of some edge
            // cell anyway.
            int inRadius = GenRadial.NumCellsInRadius(Radius);
            foreach (IntVec3 c in zone.Cells)
            {
                Consider(map, c, seen, groups);
                if (!IsEdge(map, zone, c)) continue;
                for (int j = 0; j < inRadius; j++)
                    Consider(map, c + GenRadial.RadialPattern[j], seen, groups);
            }
            foreach (List<IntVec3> group in groups)
            {
                // Shuffled so caravans do not always stand on the same cell within a group.
                GenList.Shuffle(group);
                foreach (IntVec3 c in group)
                {
                    if (extraValidator != null && !extraValidator(c)) continue;
                    cell = c; return true;
                }
            }
            cell = IntVec3.Invalid;
            return false;
        }

        private static void Consider(Map map, IntVec3 c, HashSet<IntVec3> seen, List<IntVec3>[] groups)
        {
            // seen.Add comes first, so a cell rejected once is never checked again.
            if (!seen.Add(c) || !c.InBounds(map)) return;
            // Open ground only: standable, revealed, unroofed and not a door.
            if (!c.Standable(map) || c.Fogged(map) || c.Roofed(map) || c.GetDoor(map) != null) return;
            Room room = c.GetRoom(map);
            // A room touching the map edge counts as outdoors here, the same as no room.
            int group = room != null && !room.TouchesMapEdge ? 2 : 0;
            // Any delivery zone raises the group by one, not only this zone.
            if (map.zoneManager.ZoneAt(c) is Zone_Delivery) group++;
            groups[group].Add(c);
        }

        private static bool IsEdge(Map map, Zone zone, IntVec3 c)
        {
            for (int i = 0; i < 4; i++)
            {
                IntVec3 adj = c + GenAdj.CardinalDirections[i];
                // A cell at the map border counts as an edge, as does one next to a different zone
                // or no zone.
                if (!adj.InBounds(map) || map.zoneManager.ZoneAt(adj) != zone) return true;
            }
            return false;
        }
    }
}
