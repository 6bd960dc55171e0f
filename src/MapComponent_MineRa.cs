/*
 * Per-map caches behind delivery routing and the delivery zone tab, plus saving and loading of the
 * mod's zones. The centroid ordering is kept per zone and rebuilt when the cell count changes or a
 * notify drops it. Reach results are kept per district and end mode, dropped when too old or when
 * the district has changed, and swept every ReachMaxAgeTicks. The unusable cells of the selected
 * zone are refreshed by the tick on selection change or age, and the update draws them. The notify
 * hooks, FinalizeInit and MapRemoved drop or clear the caches. On save the zones come from the
 * zone manager; on load they wait in loadedZones until RegisterLoadedZones hands them to
 * ZoneStore.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;
using Verse.AI;

namespace MineRa
{
    // Per-map caches for delivery zones, and the list of the mod's zones, saved deep.
    public class MapComponent_MineRa : MapComponent
    {
        private static readonly Color UnusableCellColor = Color.red;

        /// <summary>
        /// Holds only zones read from a save, until RegisterLoadedZones takes them; saving does not
        /// read it.
        /// </summary>
        private List<Zone> loadedZones = new List<Zone>();
        /// <summary>
        /// Selection seen by the last tick or update; a different selected zone forces a refresh of
        /// its unusable cells, and both TickRules and UpdateOverlay read and write it.
        /// </summary>
        private Zone_Delivery lastSelectedZone;
        // Per zone, its cells sorted by distance to the centroid. A change in the cell count
        // marks the entry stale.
        private readonly Dictionary<Zone_Delivery, List<IntVec3>> cellsByDistance =
            new Dictionary<Zone_Delivery, List<IntVec3>>();
        // Reach cached per district and path end mode, stamped with the tick and the
        // district's last change tick.
        private readonly struct ReachKey : IEquatable<ReachKey>
        {
            /// <summary>
            /// Compared by reference; a ReachKey is only built with a non-null district, so
            /// GetHashCode never dereferences null.
            /// </summary>
            public readonly District district;
            public readonly PathEndMode mode;

            public ReachKey(District district, PathEndMode mode)
            {
                this.district = district;
                this.mode = mode;
            }

            public bool Equals(ReachKey other)
            {
                return district == other.district && mode == other.mode;
            }
            public override bool Equals(object obj)
            {
                return obj is ReachKey key && Equals(key);
            }
            public override int GetHashCode()
            {
                // Multiplying by 397 before the XOR keeps equal districts with different modes on
                // different hashes.
                return (district.GetHashCode() * 397) ^ (int)mode;
            }
        }
        private struct ReachEntry
        {
            public bool canReach;
            public int stamp;
            /// <summary>
            /// District.lastChangeTick at store time; a later change to the district makes the
            /// entry stale.
            /// </summary>
            public int districtChangeTick;
        }
        private readonly Dictionary<ReachKey, ReachEntry> reachCache =
            new Dictionary<ReachKey, ReachEntry>();
        // Per zone unusable cells for the inspect line and the overlay. A class so a
        // refresh rewrites one long-lived entry.
        private sealed class UnusableEntry
        {
            /// <summary>
            /// Now at the last refresh; read against ReachMaxAgeTicks and SelectedRecheckTicks.
            /// </summary>
            public int stamp;
            public readonly List<IntVec3> cells = new List<IntVec3>();
        }
        private readonly Dictionary<Zone_Delivery, UnusableEntry> unusableCache =
            new Dictionary<Zone_Delivery, UnusableEntry>();
        /// <summary>
        /// Scratch set reused between passes so each district's reach is dropped once per
        /// ComputeUnusable pass without a new allocation.
        /// </summary>
        private readonly HashSet<District> refreshedDistricts = new HashSet<District>();
        /// <summary>
        /// Scratch list of keys to remove, because a Dictionary cannot be changed while it is being
        /// enumerated.
        /// </summary>
        private readonly List<ReachKey> expiredReach = new List<ReachKey>();

        public MapComponent_MineRa(Map map)
            : base(map)
        {
        }

        public static MapComponent_MineRa Of(Map map)
        {
            return map?.GetComponent<MapComponent_MineRa>();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            ExposeStore();
        }

        public override void FinalizeInit()
        {
            base.FinalizeInit();
            // Clears the log-once keys on each map init, so an error already logged can be logged
            // again after a load.
            ZonesLog.ResetOnce();
            try
            {
                ClearRouterCaches();
                ClearRuleCaches();
            }
            catch (Exception e)
            {
                ZonesLog.Once("Map init", e);
            }
        }

        public override void MapComponentTick()
        {
            try
            {
                TickRules();
                TradeShipsDropSpotHint.Check(map);
            }
            catch (Exception e)
            {
                ZonesLog.Once("Map tick", e);
            }
        }

        public override void MapComponentUpdate()
        {
            try
            {
                UpdateOverlay();
            }
            catch (Exception e)
            {
                ZonesLog.Once("Zone overlay", e);
            }
        }

        public override void MapRemoved()
        {
            try
            {
                ClearRouterCaches();
                ClearRuleCaches();
            }
            catch (Exception e)
            {
                ZonesLog.Once("Map removal", e);
            }
        }

        public void Notify_ZoneCellsChanged(Zone_Delivery zone)
        {
            try
            {
                DropRouterCaches(zone);
                DropRuleCaches(zone);
            }
            catch (Exception e)
            {
                ZonesLog.Once("Zone cell change", e);
            }
        }

        public void Notify_ZoneRemoved(Zone_Delivery zone)
        {
            try
            {
                DropRouterCaches(zone);
                DropRuleCaches(zone);
            }
            catch (Exception e)
            {
                ZonesLog.Once("Zone removal", e);
            }
        }

        // Cells nearest the zone centroid first, cached until the zone's cell count changes.
        public List<IntVec3> CellsByDistance(Zone_Delivery zone)
        {
            if (zone == null)
            {
                return new List<IntVec3>();
            }
            // A zone with no map or on another map is sorted fresh and never cached, so the cache
            // only holds this map's zones.
            if (zone.MapOrNull != map)
            {
                return DeliveryRouter.SortedByCentroid(zone.cells);
            }
            List<IntVec3> ordered;
            // Staleness is judged by count alone, so a reshape that keeps the count is caught only
            // if Notify_ZoneCellsChanged removed the entry.
            if (cellsByDistance.TryGetValue(zone, out ordered)
                && ordered.Count == zone.cells.Count)
            {
                return ordered;
            }
            ordered = DeliveryRouter.SortedByCentroid(zone.cells);
            cellsByDistance[zone] = ordered;
            return ordered;
        }

        private void DropRouterCaches(Zone_Delivery zone)
        {
            if (zone == null)
            {
                return;
            }
            cellsByDistance.Remove(zone);
        }

        private void ClearRouterCaches()
        {
            cellsByDistance.Clear();
        }

        /// <summary>
        /// 0 before a tick manager exists.
        /// </summary>
        private static int Now => Find.TickManager?.TicksGame ?? 0;

        // Cached reach for the district, valid while younger than 2500 ticks and while the
        // district has not changed since it was stored.
        public bool TryGetCachedReach(District district, PathEndMode mode, out bool canReach)
        {
            canReach = false;
            if (district == null)
            {
                return false;
            }
            ReachKey key = new ReachKey(district, mode);
            ReachEntry entry;
            if (!reachCache.TryGetValue(key, out entry))
            {
                return false;
            }
            // Expired entries are removed on read; an entry stored at tick 1000 is returned up to
            // tick 1000 + ReachMaxAgeTicks - 1 and dropped at 1000 + ReachMaxAgeTicks.
            if (Now - entry.stamp >= DeliveryRules.ReachMaxAgeTicks || entry.districtChangeTick != district.lastChangeTick)
            {
                reachCache.Remove(key);
                return false;
            }
            canReach = entry.canReach;
            return true;
        }

        public void StoreReach(District district, PathEndMode mode, bool canReach)
        {
            if (district == null)
            {
                return;
            }
            // Overwrites any earlier entry for the same district and mode.
            reachCache[new ReachKey(district, mode)] = new ReachEntry
            {
                canReach = canReach,
                stamp = Now,
                districtChangeTick = district.lastChangeTick,
            };
        }

        // Cells of the zone that fail the drop pod check; cached only for the selected zone.
        public List<IntVec3> UnusableCells(Zone_Delivery zone)
        {
            if (zone == null || zone.MapOrNull != map)
            {
                return new List<IntVec3>();
            }
            // A zone that is not selected is computed into a new list each call, is not cached,
            // and leaves the reach cache untouched.
            if (zone != SelectedDeliveryZone())
            {
                return ComputeUnusable(zone, false, new List<IntVec3>());
            }
            UnusableEntry entry;
            if (!unusableCache.TryGetValue(zone, out entry) || Now - entry.stamp >= DeliveryRules.ReachMaxAgeTicks)
            {
                entry = RefreshUnusable(zone);
            }
            // The returned list is the cached entry's own list, which the next refresh clears and
            // refills in place.
            return entry.cells;
        }

        public int UnusableCellCount(Zone_Delivery zone)
        {
            return UnusableCells(zone).Count;
        }

        public string InspectLineFor(Zone_Delivery zone)
        {
            int count = UnusableCellCount(zone);
            // Null when every cell is usable, so no inspect line is shown.
            if (count <= 0)
            {
                return null;
            }
            if (count == 1)
            {
                return "MineRa_UnusableCell".Translate().Resolve();
            }
            return "MineRa_UnusableCells".Translate(count).Resolve();
        }

        private void TickRules()
        {
            int now = Now;
            // The full sweep runs only on ticks that are multiples of ReachMaxAgeTicks; between
            // sweeps stale entries are dropped on read.
            if (now % DeliveryRules.ReachMaxAgeTicks == 0)
            {
                DropExpiredReach(now);
            }
            Zone_Delivery zone = SelectedDeliveryZone();
            if (zone == null)
            {
                lastSelectedZone = null;
                return;
            }
            // The selected zone's unusable cells are refreshed at most every 250 ticks.
            UnusableEntry entry;
            if (zone != lastSelectedZone || !unusableCache.TryGetValue(zone, out entry)
                || now - entry.stamp >= DeliveryRules.SelectedRecheckTicks)
            {
                RefreshUnusable(zone);
            }
            lastSelectedZone = zone;
        }

        private void UpdateOverlay()
        {
            // Only draws while the map, not the world, is being rendered.
            if (!WorldRendererUtility.DrawingMap)
            {
                return;
            }
            Zone_Delivery zone = SelectedDeliveryZone();
            if (zone == null)
            {
                lastSelectedZone = null;
                return;
            }
            UnusableEntry entry;
            // No age check here; aging is left to TickRules, and the update refreshes only on a
            // selection change or a missing entry.
            if (zone != lastSelectedZone || !unusableCache.TryGetValue(zone, out entry))
            {
                entry = RefreshUnusable(zone);
            }
            lastSelectedZone = zone;
            if (entry.cells.Count > 0)
            {
                GenDraw.DrawFieldEdges(entry.cells, UnusableCellColor, default, null, 2900);
            }
        }

        private void DropRuleCaches(Zone_Delivery zone)
        {
            if (zone == null)
            {
                return;
            }
            unusableCache.Remove(zone);
            // Clearing the remembered selection makes the next tick or update refresh the zone
            // even if it stays selected.
            if (lastSelectedZone == zone)
            {
                lastSelectedZone = null;
            }
        }

        private void ClearRuleCaches()
        {
            reachCache.Clear();
            unusableCache.Clear();
            refreshedDistricts.Clear();
            expiredReach.Clear();
            lastSelectedZone = null;
        }

        private Zone_Delivery SelectedDeliveryZone()
        {
            // Only in normal play, with the play UI up and this map shown; otherwise no zone
            // counts as selected.
            if (Current.ProgramState != ProgramState.Playing
                || !(Find.UIRoot is UIRoot_Play)
                || Find.CurrentMap != map)
            {
                return null;
            }
            Zone_Delivery zone = Find.Selector.SelectedZone as Zone_Delivery;
            if (zone == null || zone.MapOrNull != map)
            {
                return null;
            }
            return zone;
        }

        private UnusableEntry RefreshUnusable(Zone_Delivery zone)
        {
            UnusableEntry entry;
            if (!unusableCache.TryGetValue(zone, out entry))
            {
                entry = new UnusableEntry();
                unusableCache[zone] = entry;
            }
            ComputeUnusable(zone, true, entry.cells);
            entry.stamp = Now;
            return entry;
        }

        /// <summary>
        /// With refreshReach the cached OnCell reach of each passable district under the zone is
        /// removed, once per district, before that district's first cell is checked; into is
        /// cleared and refilled, so the caller's list is reused.
        /// </summary>
        private List<IntVec3> ComputeUnusable(Zone_Delivery zone, bool refreshReach, List<IntVec3> into)
        {
            into.Clear();
            // Cleared before and in finally so districts from one pass never carry into the next,
            // even after a throw.
            refreshedDistricts.Clear();
            try
            {
                List<IntVec3> cells = zone.Cells;
                for (int i = 0; i < cells.Count; i++)
                {
                    IntVec3 cell = cells[i];
                    // The bounds check keeps GetDistrict from being called on cells outside the
                    // map.
                    if (refreshReach && cell.InBounds(map))
                    {
                        District district = cell.GetDistrict(map, RegionType.Set_Passable);
                        if (district != null && refreshedDistricts.Add(district))
                        {
                            reachCache.Remove(new ReachKey(district, PathEndMode.OnCell));
                        }
                    }
                    if (!DeliveryRules.PodCellOk(map, cell))
                    {
                        into.Add(cell);
                    }
                }
            }
            finally
            {
                refreshedDistricts.Clear();
            }
            return into;
        }

        private void DropExpiredReach(int now)
        {
            if (reachCache.Count == 0)
            {
                return;
            }
            // Keys are collected first and removed after the loop, since the dictionary cannot
            // change during the foreach.
            expiredReach.Clear();
            foreach (KeyValuePair<ReachKey, ReachEntry> pair in reachCache)
            {
                if (now - pair.Value.stamp >= DeliveryRules.ReachMaxAgeTicks)
                {
                    expiredReach.Add(pair.Key);
                }
            }
            for (int i = 0; i < expiredReach.Count; i++)
            {
                reachCache.Remove(expiredReach[i]);
            }
            expiredReach.Clear();
        }

        public IReadOnlyList<Zone> LoadedZones => loadedZones;

        private void ExposeStore()
        {
            // Saves only the mod's own zones, deep, taken from the zone manager at save time rather
            // than from loadedZones.
            if (Scribe.mode == LoadSaveMode.Saving)
            {
                List<Zone> zones = ZonesToSave();
                Scribe_Collections.Look(ref zones, "zones", LookMode.Deep);
                return;
            }
            // Runs in every load mode; a null list is replaced by an empty one so later reads
            // never see null.
            Scribe_Collections.Look(ref loadedZones, "zones", LookMode.Deep);
            if (loadedZones == null)
            {
                loadedZones = new List<Zone>();
            }
            else if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // Zones that failed to load come back as null and are dropped.
                loadedZones.RemoveAll(z => z == null);
            }
        }

        private List<Zone> ZonesToSave()
        {
            var zones = new List<Zone>();
            try
            {
                List<Zone> all = map?.zoneManager?.AllZones;
                if (all != null)
                {
                    foreach (Zone zone in all)
                    {
                        // Only zones ZoneStore accepts are saved; other zones are left to the zone
                        // manager's own saving.
                        if (ZoneStore.IsSolvitroZone(zone))
                        {
                            zones.Add(zone);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                ZonesLog.Once("Collecting zones to save", e);
            }
            return zones;
        }

        public void RegisterLoadedZones()
        {
            // Swapped out before registration, so the list is empty afterwards even if a zone
            // throws, and a second call registers nothing.
            List<Zone> loaded = loadedZones;
            loadedZones = new List<Zone>();
            if (loaded == null || loaded.Count == 0)
            {
                return;
            }
            foreach (Zone zone in loaded)
            {
                if (zone == null)
                {
                    continue;
                }
                try
                {
                    // A throw here for one zone does not stop the loop over the remaining zones.
                    ZoneStore.RegisterLoaded(map, zone);
                }
                catch (Exception e)
                {
                    ZonesLog.Once("Registering loaded zones", e);
                    // Rolls back only the zone that threw; the other zones are still registered.
                    ZoneStore.UndoRegister(map, zone);
                }
            }
        }
    }
}
