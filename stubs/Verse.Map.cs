// The game's stand-in: a map of walls, roofs, fog and doors, its things, pawns, zones, rooms and
// reachability, and the ticks, frame updates and removal that reach its components.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RimWorld;
using UnityEngine;

namespace Verse
{
    public class Map : IExposable
    {
        public readonly IntVec3 Size;
        public ZoneManager zoneManager;
        // Null: the stand-in has no renderer.
        public MapDrawer mapDrawer;
        public readonly Reachability reachability;
        public readonly MapPawns mapPawns = new MapPawns();
        public List<MapComponent> components;
        public readonly HashSet<IntVec3> roofed = new HashSet<IntVec3>();
        public readonly HashSet<IntVec3> fogged = new HashSet<IntVec3>();
        internal readonly HashSet<IntVec3> walls = new HashSet<IntVec3>();
        internal readonly Dictionary<IntVec3, Building_Door> doors = new Dictionary<IntVec3, Building_Door>();
        internal readonly Dictionary<IntVec3, List<Thing>> things = new Dictionary<IntVec3, List<Thing>>();
        private District[] districtGrid;

        // A new map, one MapComponent of each kind made as the game makes them; FinalizeInit or
        // FinalizeLoading follows.
        public Map(IntVec3 size)
        {
            Size = size;
            zoneManager = new ZoneManager(this);
            reachability = new Reachability(this);
            components = GenTypes.AllTypes.Where(t => t.IsSubclassOf(typeof(MapComponent)) && !t.IsAbstract)
                .Select(t => (MapComponent)Activator.CreateInstance(t, this)).ToList();
            Find.Maps.Add(this);
            Find.CurrentMap = Find.CurrentMap ?? this;
            Current.ProgramState = ProgramState.Playing;
        }

        public IntVec3 Center => new IntVec3(Size.x / 2, 0, Size.z / 2);

        internal int CellIndex(IntVec3 c) => c.z * Size.x + c.x;

        public IEnumerable<IntVec3> AllCells
        {
            get
            {
                for (int z = 0; z < Size.z; z++)
                    for (int x = 0; x < Size.x; x++)
                        yield return new IntVec3(x, 0, z);
            }
        }

        public T GetComponent<T>() where T : MapComponent => components.OfType<T>().FirstOrDefault();

        public void SetWall(IntVec3 c, bool wall)
        {
            if (wall) walls.Add(c);
            else walls.Remove(c);
            districtGrid = null;
        }

        public void SetDoor(IntVec3 c, bool door)
        {
            if (door) doors[c] = new Building_Door();
            else doors.Remove(c);
            districtGrid = null;
        }

        /// <summary>
        /// Only the zone manager and the components are saved; walls, doors, roofs, fog, things and
        /// pawns are not, so a map loaded from file starts with none of them, unlike the game's
        /// map, which saves its grids and things.
        /// </summary>
        public void ExposeData()
        {
            Scribe_Deep.Look(ref zoneManager, "zoneManager", this);
            Scribe_Collections.Look(ref components, "components", LookMode.Deep, this);
        }

        public void FinalizeInit()
        {
            foreach (MapComponent comp in components) comp.FinalizeInit();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FinalizeLoading()
        {
            FinalizeInit();
        }

        // The frame update.
        public void MapUpdate()
        {
            foreach (MapComponent comp in components) comp.MapComponentUpdate();
        }

        public void SaveToFile(string path) => Scribe.SaveToFile(this, path);

        public static Map LoadFromFile(string path, IntVec3 size)
        {
            Map map = new Map(size);
            Scribe.LoadFromFile(map, path);
            map.FinalizeLoading();
            return map;
        }

        internal District DistrictAt(IntVec3 c)
        {
            if (districtGrid == null) RebuildDistricts();
            return c.InBounds(this) ? districtGrid[CellIndex(c)] : null;
        }

        // Districts are flood-filled between walls; each door is a district of its own. Each
        // district here is its own room.
        private void RebuildDistricts()
        {
            districtGrid = new District[Size.x * Size.z];
            foreach (IntVec3 start in AllCells)
            {
                if (districtGrid[CellIndex(start)] != null || walls.Contains(start)) continue;
                District district = new District { lastChangeTick = Find.TickManager.TicksGame, Room = new Room() };
                bool door = doors.ContainsKey(start);
                var open = new Queue<IntVec3>();
                open.Enqueue(start);
                districtGrid[CellIndex(start)] = district;
                while (open.Count > 0)
                {
                    IntVec3 c = open.Dequeue();
                    if (c.x == 0 || c.z == 0 || c.x == Size.x - 1 || c.z == Size.z - 1) district.Room.TouchesMapEdge = true;
                    if (door) break;
                    foreach (IntVec3 dir in GenAdj.CardinalDirections)
                    {
                        IntVec3 n = c + dir;
                        if (!n.InBounds(this) || walls.Contains(n) || doors.ContainsKey(n) || districtGrid[CellIndex(n)] != null) continue;
                        districtGrid[CellIndex(n)] = district;
                        open.Enqueue(n);
                    }
                }
            }
        }
    }

    public class MapDrawer
    {
        public void MapMeshDirty(IntVec3 c, MapMeshFlagDef flag)
        {
        }
    }

    public abstract class MapComponent : IExposable
    {
        public Map map;

        public MapComponent(Map map)
        {
            this.map = map;
        }

        public virtual void ExposeData()
        {
        }

        public virtual void FinalizeInit()
        {
        }

        public virtual void MapComponentTick()
        {
        }

        public virtual void MapComponentUpdate()
        {
        }

        public virtual void MapRemoved()
        {
        }
    }

    public static class MapDeiniter
    {
        public static void Deinit(Map map)
        {
            foreach (MapComponent comp in map.components) comp.MapRemoved();
            Find.Maps.Remove(map);
            if (Find.CurrentMap == map) Find.CurrentMap = null;
        }
    }

    public class MapPawns
    {
        public readonly List<Pawn> AllPawnsSpawned = new List<Pawn>();

        /// <summary>
        /// Counts every spawned pawn of the player's faction, animals included; the game's free
        /// colonists leave out pawns that are not humanlike, prisoners and slaves.
        /// </summary>
        public List<Pawn> FreeColonistsSpawned => AllPawnsSpawned.Where(p => p.Faction == Faction.OfPlayer).ToList();
    }

    public enum RegionType { Set_Passable }

    public class District
    {
        public int lastChangeTick;
        public Room Room;
    }

    public class Room
    {
        public bool TouchesMapEdge { get; internal set; }
    }

    public static class GenGrid
    {
        public static bool InBounds(this IntVec3 c, Map map) => c.x >= 0 && c.z >= 0 && c.x < map.Size.x && c.z < map.Size.z;
        /// <summary>
        /// Only a wall makes a cell unstandable here, so a door cell counts as standable; in the
        /// game a door or any other thing that is not standable makes the cell unstandable.
        /// </summary>
        public static bool Standable(this IntVec3 c, Map map) => c.InBounds(map) && !map.walls.Contains(c);
        public static bool Fogged(this IntVec3 c, Map map) => map.fogged.Contains(c);
        public static bool Roofed(this IntVec3 c, Map map) => map.roofed.Contains(c);
        public static Building_Door GetDoor(this IntVec3 c, Map map) => map.doors.TryGetValue(c, out Building_Door door) ? door : null;

        public static District GetDistrict(this IntVec3 c, Map map, RegionType allowedRegionTypes = RegionType.Set_Passable) => map.DistrictAt(c);

        public static Room GetRoom(this IntVec3 c, Map map) => map.DistrictAt(c)?.Room;

        /// <summary>
        /// A cell with no things gives a fresh empty list on each call, so adding to that list
        /// changes nothing on the map, while the game hands back the cell's own list.
        /// </summary>
        public static List<Thing> GetThingList(this IntVec3 c, Map map) =>
            map.things.TryGetValue(c, out List<Thing> list) ? list : new List<Thing>();
    }
}

namespace Verse.AI
{
    public enum PathEndMode { OnCell }
}

namespace Verse
{
    using Verse.AI;

    public enum TraverseMode { ByPawn, PassDoors }

    public enum Danger { Deadly }

    public struct TraverseParms
    {
        public TraverseMode mode;

        public static TraverseParms For(Pawn pawn) => new TraverseParms { mode = TraverseMode.ByPawn };
    }

    // Reach over standable cells; doors are passable.
    public class Reachability
    {
        private readonly Map map;

        public Reachability(Map map)
        {
            this.map = map;
        }

        public bool CanReach(IntVec3 start, IntVec3 dest, PathEndMode peMode, TraverseParms traverseParams) =>
            CanReach(start, dest, peMode, traverseParams.mode, Danger.Deadly);

        /// <summary>
        /// The path end mode, traverse mode and danger are ignored here: dest counts as reachable
        /// when a chain of standable cells links it to start, with no pawn, door or danger rules as
        /// in the game.
        /// </summary>
        public bool CanReach(IntVec3 start, IntVec3 dest, PathEndMode peMode, TraverseMode traverseMode, Danger maxDanger)
        {
            if (!start.InBounds(map) || !dest.Standable(map)) return false;
            var seen = new HashSet<IntVec3> { start };
            var open = new Queue<IntVec3>();
            open.Enqueue(start);
            while (open.Count > 0)
            {
                IntVec3 c = open.Dequeue();
                if (c == dest) return true;
                foreach (IntVec3 dir in GenAdj.CardinalDirections)
                {
                    IntVec3 n = c + dir;
                    if (n.Standable(map) && seen.Add(n)) open.Enqueue(n);
                }
            }
            return false;
        }

        // Reach from any free colonist; with none, a standable cell counts as reachable.
        public bool CanReachColony(IntVec3 c)
        {
            List<Pawn> colonists = map.mapPawns.FreeColonistsSpawned;
            if (colonists.Count == 0) return c.Standable(map);
            return colonists.Any(p => CanReach(p.Position, c, PathEndMode.OnCell, TraverseMode.PassDoors, Danger.Deadly));
        }
    }

    public class Thing
    {
        public ThingDef def;
        public int stackCount = 1;
        public ThingOwner holdingOwner;
        public bool forbidden;
        private Map map;
        private IntVec3 position = IntVec3.Invalid;
        private bool destroyed;

        public Map Map => map;
        public IntVec3 Position => position;
        public bool Spawned => map != null;
        public bool Destroyed => destroyed;
        public bool SpawnedOrAnyParentSpawned => Spawned || (holdingOwner?.owner as Thing)?.SpawnedOrAnyParentSpawned == true;

        public virtual ThingOwner TryGetInnerInteractableThingOwner() => null;

        public bool CanStackWith(Thing other) => other != null && !other.destroyed && def == other.def && def.stackLimit > 1;

        // Takes count off this stack as a new thing; the whole stack when count covers it.
        public Thing SplitOff(int count)
        {
            // A count of zero or less is not refused as the game refuses it, by throwing, and goes
            // on to the split below. Taking the whole stack despawns it but leaves it in its
            // ThingOwner, which the game's SplitOff also empties.
            if (count >= stackCount)
            {
                if (Spawned) DeSpawn();
                return this;
            }
            stackCount -= count;
            Thing piece = (Thing)Activator.CreateInstance(GetType());
            piece.def = def;
            piece.stackCount = count;
            return piece;
        }

        internal void SpawnAt(IntVec3 c, Map map)
        {
            this.map = map;
            position = c;
            if (!map.things.TryGetValue(c, out List<Thing> list)) map.things[c] = list = new List<Thing>();
            list.Add(this);
            if (this is Pawn pawn) map.mapPawns.AllPawnsSpawned.Add(pawn);
        }

        public void DeSpawn()
        {
            map.things[position].Remove(this);
            if (this is Pawn pawn) map.mapPawns.AllPawnsSpawned.Remove(pawn);
            map = null;
        }

        public void Destroy()
        {
            if (Spawned) DeSpawn();
            holdingOwner?.Remove(this);
            destroyed = true;
        }

        public override string ToString() => def?.defName + " x" + stackCount;
    }

    public class Pawn : Thing
    {
        public Faction Faction;
        public Pawn_TraderTracker trader;

        public Pawn()
        {
            def = DefDatabase<ThingDef>.GetNamedSilentFail("Human");
        }
    }

    public class Corpse : Thing
    {
    }

    public class ThingOwner
    {
        public object owner;
        private readonly List<Thing> items = new List<Thing>();

        public int Count => items.Count;
        public Thing this[int index] => items[index];

        public bool TryAdd(Thing thing)
        {
            // A new thing is always appended as its own entry and never merged into a stack
            // already held, unlike the game's TryAdd, which merges by default.
            if (thing == null || thing.Spawned || thing.holdingOwner != null) return false;
            items.Add(thing);
            thing.holdingOwner = this;
            return true;
        }

        public bool Remove(Thing thing)
        {
            if (!items.Remove(thing)) return false;
            thing.holdingOwner = null;
            return true;
        }
    }

    public static class MinifyUtility
    {
        // The stand-in has no minified things, so every thing is its own inner thing.
        public static Thing GetInnerIfMinified(this Thing thing) => thing;
    }

    public static class GenSpawn
    {
        public static Thing Spawn(Thing thing, IntVec3 c, Map map)
        {
            // Only puts the thing in the cell's list and the map's pawn list; no SpawnSetup runs
            // and an already spawned thing is not refused, unlike the game's GenSpawn.Spawn.
            thing.SpawnAt(c, map);
            return thing;
        }
    }

    public enum ThingPlaceMode { Direct, Near }

    public static class GenPlace
    {
        private const float NearRadius = 10f;

        // Near: merges into stacks of the same def around the cell first, then puts what is left,
        // split at the stack limit, on cells with no item; Direct looks at the cell alone.
        public static bool TryPlaceThing(Thing thing, IntVec3 center, Map map, ThingPlaceMode mode,
            Action<Thing, int> placedAction = null, Predicate<IntVec3> nearPlaceValidator = null,
            Rot4? rot = null, int squareRadius = 1)
        {
            int cellCount = mode == ThingPlaceMode.Direct ? 1 : GenRadial.NumCellsInRadius(NearRadius);
            var cells = new List<IntVec3>();
            for (int i = 0; i < cellCount; i++)
            {
                IntVec3 c = center + GenRadial.RadialPattern[i];
                if (c.Standable(map) && (nearPlaceValidator == null || nearPlaceValidator(c))) cells.Add(c);
            }
            foreach (IntVec3 c in cells)
                foreach (Thing stack in c.GetThingList(map).ToList())
                {
                    if (stack == thing || !stack.CanStackWith(thing) || stack.stackCount >= stack.def.stackLimit) continue;
                    int count = Math.Min(stack.def.stackLimit - stack.stackCount, thing.stackCount);
                    stack.stackCount += count;
                    thing.stackCount -= count;
                    placedAction?.Invoke(stack, count);
                    if (thing.stackCount == 0)
                    {
                        thing.Destroy();
                        return true;
                    }
                }
            foreach (IntVec3 c in cells)
            {
                if (c.GetThingList(map).Any(t => t.def.category == ThingCategory.Item)) continue;
                Thing piece = thing.SplitOff(Math.Min(thing.stackCount, thing.def.stackLimit));
                GenSpawn.Spawn(piece, c, map);
                placedAction?.Invoke(piece, piece.stackCount);
                if (piece == thing) return true;
            }
            return false;
        }
    }

    public static class CellFinder
    {
        public static bool TryFindRandomCellNear(IntVec3 root, Map map, int squareRadius, Predicate<IntVec3> validator, out IntVec3 result)
        {
            var cells = new List<IntVec3>();
            for (int x = -squareRadius; x <= squareRadius; x++)
                for (int z = -squareRadius; z <= squareRadius; z++)
                    cells.Add(root + new IntVec3(x, 0, z));
            cells.Shuffle();
            foreach (IntVec3 c in cells)
                if (c.InBounds(map) && (validator == null || validator(c)))
                {
                    result = c;
                    return true;
                }
            result = IntVec3.Invalid;
            return false;
        }
    }

    public static class DropCellFinder
    {
        public static bool IsGoodDropSpot(IntVec3 c, Map map, bool allowFogged, bool canRoofPunch, bool allowIndoors = true) =>
            c.Standable(map) && c.GetDoor(map) == null && (allowFogged || !c.Fogged(map))
            && (canRoofPunch || !c.Roofed(map)) && (allowIndoors || c.GetRoom(map).TouchesMapEdge);

        // The nearest good drop spot to the map's centre.
        public static IntVec3 TradeDropSpot(Map map) => SpotNear(map.Center, map, null);

        /// <summary>
        /// TradeDropSpot comes here straight from the map centre, so no orbital trade beacon cells
        /// are tried first as they are in the game.
        /// </summary>
        internal static IntVec3 SpotNear(IntVec3 center, Map map, ICollection<IntVec3> taken)
        {
            foreach (IntVec3 offset in GenRadial.RadialPattern)
            {
                IntVec3 c = center + offset;
                if (IsGoodDropSpot(c, map, false, false) && (taken == null || !taken.Contains(c))) return c;
            }
            return center;
        }
    }

    public class ZoneManager : IExposable
    {
        public Map map;
        private List<Zone> allZones = new List<Zone>();
        private readonly Zone[] zoneGrid;

        public ZoneManager(Map map)
        {
            this.map = map;
            zoneGrid = new Zone[map.Size.x * map.Size.z];
        }

        public List<Zone> AllZones => allZones;

        public Zone ZoneAt(IntVec3 c) => zoneGrid[map.CellIndex(c)];

        public void RegisterZone(Zone zone) => allZones.Add(zone);

        public void DeregisterZone(Zone zone) => allZones.Remove(zone);

        public string NewZoneName(string baseName)
        {
            for (int i = 1; ; i++)
                if (!allZones.Any(z => z.label == baseName + " " + i)) return baseName + " " + i;
        }

        private void AddZoneGridCell(Zone zone, IntVec3 c) => zoneGrid[map.CellIndex(c)] = zone;

        private void ClearZoneGridCell(IntVec3 c) => zoneGrid[map.CellIndex(c)] = null;

        internal void SetGridCell(IntVec3 c, Zone zone)
        {
            if (zone != null) AddZoneGridCell(zone, c);
            else ClearZoneGridCell(c);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ExposeData()
        {
            Scribe_Collections.Look(ref allZones, "allZones", LookMode.Deep);
            if (Scribe.mode != LoadSaveMode.PostLoadInit) return;
            allZones = allZones ?? new List<Zone>();
            foreach (Zone zone in allZones)
            {
                zone.zoneManager = this;
                foreach (IntVec3 c in zone.cells ?? new List<IntVec3>()) AddZoneGridCell(zone, c);
            }
        }
    }

    public class Zone : IExposable
    {
        private static int nextID = 1;
        public int ID = -1;
        public string label;
        public List<IntVec3> cells = new List<IntVec3>();
        public ZoneManager zoneManager;
        public Color color;

        public Zone()
        {
        }

        public Zone(string baseName, ZoneManager zoneManager)
        {
            this.zoneManager = zoneManager;
            label = zoneManager.NewZoneName(baseName);
            ID = nextID++;
            color = NextZoneColor;
        }

        protected virtual Color NextZoneColor => Color.white;
        public List<IntVec3> Cells => cells;
        public int CellCount => cells.Count;

        public virtual void ExposeData()
        {
            Scribe_Values.Look(ref ID, "ID", -1);
            Scribe_Values.Look(ref label, "label");
            Scribe_Collections.Look(ref cells, "cells", LookMode.Value);
        }

        /// <summary>
        /// A cell already in this zone is added a second time without a check, while the game's
        /// AddCell logs an error and stops for such a cell.
        /// </summary>
        public virtual void AddCell(IntVec3 c)
        {
            cells.Add(c);
            zoneManager.SetGridCell(c, this);
        }

        // The last cell's removal deregisters the zone.
        public virtual void RemoveCell(IntVec3 c)
        {
            if (!cells.Remove(c)) return;
            zoneManager.SetGridCell(c, null);
            if (cells.Count > 0) return;
            zoneManager.DeregisterZone(this);
            PostDeregister();
            zoneManager = null;
        }

        public virtual void PostDeregister()
        {
        }

        public virtual string GetInspectString() => "";

        public virtual IEnumerable<InspectTabBase> GetInspectTabs() => Enumerable.Empty<InspectTabBase>();

        public virtual IEnumerable<Gizmo> GetZoneAddGizmos()
        {
            yield break;
        }

        public virtual IEnumerable<Gizmo> GetGizmos() => GetZoneAddGizmos();
    }

    public enum ProgramState { Entry, Playing }

    public static class Current
    {
        public static ProgramState ProgramState = ProgramState.Entry;
    }

    public class UIRoot
    {
    }

    public class UIRoot_Play : UIRoot
    {
    }

    public static class Find
    {
        public static readonly List<Map> Maps = new List<Map>();
        public static Map CurrentMap;
        public static readonly TickManager TickManager = new TickManager();
        public static readonly Selector Selector = new Selector();
        public static readonly WindowStack WindowStack = new WindowStack();
        public static readonly SignalManager SignalManager = new SignalManager();
        /// <summary>
        /// Builds a new root on every read, so two reads are never the same object; the game
        /// returns the one root it keeps.
        /// </summary>
        public static UIRoot UIRoot => Current.ProgramState == ProgramState.Playing ? new UIRoot_Play() : new UIRoot();
    }

    public class TickManager
    {
        public int TicksGame;

        public void DoSingleTick()
        {
            TicksGame++;
            foreach (Map map in Find.Maps.ToList())
                foreach (MapComponent comp in map.components) comp.MapComponentTick();
        }
    }

    public class Selector
    {
        public object SingleSelectedObject { get; private set; }
        public Zone SelectedZone => SingleSelectedObject as Zone;

        public void Select(object obj) => SingleSelectedObject = obj;

        public void ClearSelection() => SingleSelectedObject = null;
    }
}
