using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

// The mod keeps static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MineRa.Tests;

// Loads the mod the host's way once, then gives each test a fresh 40x40 map with a colonist at
// its centre, and resets the static state the tests set.
public abstract class ModTest : IDisposable
{
    public static readonly string Root = FindRoot();
    protected readonly Map map;
    protected readonly Pawn colonist;

    static ModTest()
    {
        GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "MineRaTests-" + Guid.NewGuid().ToString("N"));
        LoadedModManager.LoadMod(Root);
    }

    protected ModTest()
    {
        Reset();
        map = new Map(new IntVec3(40, 0, 40));
        Find.CurrentMap = map;
        map.FinalizeInit();
        colonist = (Pawn)GenSpawn.Spawn(new Pawn { Faction = Faction.OfPlayer }, map.Center, map);
    }

    public void Dispose() => Reset();

    private static void Reset()
    {
        MineRaMod.Settings.Reset();
        MineRaMod.Settings.tradeShipsHintShown = false;
        ZonesTestHooks.Reset();
        Compat.SimulatedActive.Clear();
        ZonesLog.ResetOnce();
        Log.Messages.Clear();
        Log.Errors.Clear();
        Messages.Sent.Clear();
        Widgets.Drawn.Clear();
        Widgets.QueuedClicks.Clear();
        Widgets.QueuedValues.Clear();
        GenDraw.DrawnFieldEdges.Clear();
        Find.WindowStack.Windows.Clear();
        Find.SignalManager.receivers.Clear();
        Find.Selector.ClearSelection();
        Find.Maps.Clear();
        Find.CurrentMap = null;
    }

    private static string FindRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "About", "About.xml"))) dir = dir.Parent;
        return dir.FullName;
    }

    protected static IEnumerable<IntVec3> Cells(int x0, int z0, int x1, int z1) =>
        from x in Enumerable.Range(x0, x1 - x0 + 1) from z in Enumerable.Range(z0, z1 - z0 + 1) select new IntVec3(x, 0, z);

    // Drags a new delivery zone over the cells with the Zone category's designator.
    protected Zone_Delivery PlaceZone(IEnumerable<IntVec3> cells)
    {
        Find.Selector.ClearSelection();
        DesignatorUtility.FindAllowedDesignator<Designator_ZoneAdd_Delivery>().DesignateMultiCell(cells);
        return (Zone_Delivery)Find.Selector.SelectedZone;
    }

    protected static Thing Make(string defName, int count) =>
        new Thing { def = DefDatabase<ThingDef>.GetNamedSilentFail(defName), stackCount = count };

    protected List<Thing> ItemsOn(IEnumerable<IntVec3> cells) =>
        cells.SelectMany(c => c.GetThingList(map)).Where(t => t.def.category == ThingCategory.Item).ToList();
}
