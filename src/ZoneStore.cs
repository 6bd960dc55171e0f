using System;
using System.Collections.Generic;
using RimWorld;
using Verse;
using HarmonyLib;

namespace MineRa
{
    // The mod's zones are kept out of ZoneManager's save data. The map component registers
    // them again while a map finishes loading.
    public static class ZoneStore
    {
        // True exactly while a map is being brought up from a save; only there may a
        // deserialized zone be registered.
        [ThreadStatic]
        public static bool Loading;

        /// <summary>
        /// Cached after the first successful bind. allZonesBindFailed stops a failed lookup from
        /// being retried on every access.
        /// </summary>
        static AccessTools.FieldRef<ZoneManager, List<Zone>> allZonesRef;
        static bool allZonesBindFailed;

        public static AccessTools.FieldRef<ZoneManager, List<Zone>> AllZonesRef
        {
            get
            {
                if (ZonesTestHooks.AllZonesUnbound) return null; // simulate a build without the field
                // A null result means the field could not be bound. Callers then fall back to the
                // public AllZones list.
                if (allZonesRef == null && !allZonesBindFailed)
                {
                    try { allZonesRef = AccessTools.FieldRefAccess<ZoneManager, List<Zone>>("allZones"); }
                    catch (Exception e) { ZonesLog.Once("Binding ZoneManager.allZones", e); }
                    allZonesBindFailed = allZonesRef == null;
                }
                return allZonesRef;
            }
        }

        static Action<ZoneManager, Zone, IntVec3> addZoneGridCell;
        static Action<ZoneManager, IntVec3> clearZoneGridCell;

        // ZoneManager's own helpers for wiring a zone's cells into the zone grid and
        // releasing them again.
        static Action<ZoneManager, Zone, IntVec3> AddZoneGridCell => addZoneGridCell ??=
            AccessTools.MethodDelegate<Action<ZoneManager, Zone, IntVec3>>(
                AccessTools.Method(typeof(ZoneManager), "AddZoneGridCell",
                    new[] { typeof(Zone), typeof(IntVec3) }));

        static Action<ZoneManager, IntVec3> ClearZoneGridCell => clearZoneGridCell ??=
            AccessTools.MethodDelegate<Action<ZoneManager, IntVec3>>(
                AccessTools.Method(typeof(ZoneManager), "ClearZoneGridCell", new[] { typeof(IntVec3) }));

        /// <summary>
        /// A zone counts as the mod's own when its type, or any base type below Zone, is declared
        /// in this assembly. Null yields false.
        /// </summary>
        public static bool IsSolvitroZone(Zone zone)
        {
            if (zone == null) return false;
            for (var t = zone.GetType(); t != null && t != typeof(Zone); t = t.BaseType)
                if (t.Assembly == typeof(ZoneStore).Assembly) return true;
            return false;
        }

        // Registers a deserialized zone with the map's ZoneManager and wires its cells into
        // the zone grid. Nothing happens if the zone is already registered or keeps no cell.
        public static void RegisterLoaded(Map map, Zone zone)
        {
            if (map == null || zone == null) return;
            var zones = map.zoneManager;
            if (zones == null) throw new InvalidOperationException("map " + map + " has no zoneManager");
            if (zones.AllZones.Contains(zone)) return;

            // Drop cells that are off the map or already held by another zone. Otherwise two zones
            // would claim one grid cell.
            zone.cells ??= new List<IntVec3>();
            zone.cells.RemoveAll(c => !c.InBounds(map) || (zones.ZoneAt(c) != null && zones.ZoneAt(c) != zone));
            // A zone left with no cells is not registered at all, so it does not persist as an
            // empty entry.
            if (zone.cells.Count == 0) return;

            zone.zoneManager = zones;
            zones.RegisterZone(zone);

            // The zone is registered before its cells are wired into the grid. UndoRegister
            // reverses both steps.
            var wire = AddZoneGridCell;
            var cells = zone.cells;
            for (int i = 0; i < cells.Count; i++) wire(zones, zone, cells[i]);

            // Dirty each registered cell so the loaded zone is drawn right away.
            if (map.mapDrawer != null)
            {
                for (int i = 0; i < cells.Count; i++)
                    map.mapDrawer.MapMeshDirty(cells[i], MapMeshFlagDefOf.Zone);
            }
        }

        // Undo what RegisterLoaded wired.
        internal static void UndoRegister(Map map, Zone zone)
        {
            // Only cells that still point at this zone are cleared, so a cell another zone has
            // since taken keeps its owner.
            if (map?.zoneManager == null || zone == null) return;
            try
            {
                var zones = map.zoneManager;
                zones.AllZones?.Remove(zone);
                if (zone.cells != null)
                    foreach (var c in zone.cells)
                        if (c.InBounds(map) && zones.ZoneAt(c) == zone) ClearZoneGridCell(zones, c);
            }
            catch { /* best effort */ }
        }
    }

    public sealed class ZoneSaveState
    {
        public List<Zone> list;                      // the live list to restore
        /// <summary>
        /// When this is set, Restore writes the original list reference back. Otherwise it refills
        /// that same list from contents.
        /// </summary>
        public AccessTools.FieldRef<ZoneManager, List<Zone>> swappedVia; // non-null: the reference was swapped
        public List<Zone> contents;                  // fallback: the real members
        public void Restore(ZoneManager manager)
        {
            if (swappedVia != null) swappedVia(manager) = list;
            else { list.Clear(); list.AddRange(contents); }
        }
    }

    // While saving, the mod's zones are left out of ZoneManager's list; the finalizer puts
    // the original list back.
    [HarmonyPatch(typeof(ZoneManager), nameof(ZoneManager.ExposeData))]
    public static class Patch_ZoneManager_ExposeData
    {
        public static void Prefix(ZoneManager __instance, out ZoneSaveState __state)
        {
            __state = null;
            try
            {
                // The filter runs only while saving. Loading and the other scribe passes see the
                // full list.
                if (Scribe.mode != LoadSaveMode.Saving || __instance == null) return;
                var field = ZoneStore.AllZonesRef;
                var zones = field != null ? field(__instance) : __instance.AllZones;
                if (zones == null) return;

                // The kept list preserves the original order of the game's own zones.
                var kept = new List<Zone>(zones.Count);
                for (int i = 0; i < zones.Count; i++)
                    if (!ZoneStore.IsSolvitroZone(zones[i])) kept.Add(zones[i]);

                // With a field handle, the saved list is a new object and the live list is never
                // touched, so Restore only swaps the reference back.
                if (field != null)
                {
                    __state = new ZoneSaveState { list = zones, swappedVia = field };
                    field(__instance) = kept;
                }
                else if (kept.Count != zones.Count)
                {
                    // No writable handle: swap the members instead of the reference.
                    __state = new ZoneSaveState { list = zones, contents = new List<Zone>(zones) };
                    zones.Clear();
                    zones.AddRange(kept);
                }
            }
            catch (Exception e) { ZonesLog.Once("Zone save filter", e); }
        }

        /// <summary>
        /// A finalizer runs even when ExposeData throws, so the live zone list is put back after a
        /// failed save as well.
        /// </summary>
        public static void Finalizer(ZoneManager __instance, ZoneSaveState __state)
        {
            if (__state == null) return;
            try { __state.Restore(__instance); }
            catch (Exception e) { ZonesLog.Once("Zone save restore", e); }
        }
    }

    // Registers the mod's loaded zones as the map finishes loading, with the load flag set
    // for the duration and restored afterwards.
    [HarmonyPatch(typeof(Map), nameof(Map.FinalizeLoading))]
    public static class Patch_Map_FinalizeLoading
    {
        public static void Prefix(Map __instance, out bool __state)
        {
            __state = false;
            try
            {
                // The earlier value is saved so that a nested or repeated load restores it rather
                // than forcing false.
                __state = ZoneStore.Loading;
                ZoneStore.Loading = true;
                MapComponent_MineRa.Of(__instance)?.RegisterLoadedZones();
            }
            catch (Exception e) { ZonesLog.Once("Registering loaded zones", e); }
        }

        public static void Finalizer(bool __state)
        {
            // Runs even if FinalizeLoading throws, so Loading never stays true past the load.
            try { ZoneStore.Loading = __state; }
            catch (Exception e) { ZonesLog.Once("Clearing the zone load flag", e); }
        }
    }
}
