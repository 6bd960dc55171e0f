// The start: does the host's part and no more. Loads the mod from the repo root the game's way, makes a
// map with a colonist, places a delivery zone with the Zone category's designator, buys two kinds of
// goods from a trade ship and prints where each landed and what the log got.
using System;
using System.IO;
using System.Linq;
using RimWorld;
using Verse;

string root = Path.GetFullPath(args.Length > 0 ? args[0] : ".");
GenFilePaths.ConfigFolderPath = Path.Combine(Path.GetTempPath(), "MineRaExample");
LoadedModManager.LoadMod(root);

Map map = new Map(new IntVec3(40, 0, 40));
map.FinalizeInit();
Pawn colonist = (Pawn)GenSpawn.Spawn(new Pawn { Faction = Faction.OfPlayer }, map.Center, map);

Designator_ZoneAdd zoneDesignator = DefDatabase<DesignationCategoryDef>.GetNamedSilentFail("Zone")
    .AllResolvedDesignators.OfType<Designator_ZoneAdd>().First();
zoneDesignator.DesignateMultiCell(from x in Enumerable.Range(5, 4) from z in Enumerable.Range(5, 4) select new IntVec3(x, 0, z));
Zone zone = Find.Selector.SelectedZone;
Console.WriteLine($"Placed {zone.label} over {zone.CellCount} cells");

TradeDeal deal = new TradeDeal(new TradeShip(map), colonist);
foreach (string defName in new[] { "Steel", "MedicineIndustrial" })
    deal.toBuy.Add(new Thing { def = DefDatabase<ThingDef>.GetNamedSilentFail(defName), stackCount = 20 });
deal.TryExecute();

foreach (Thing thing in map.AllCells.SelectMany(c => c.GetThingList(map)).Where(t => t.def.category == ThingCategory.Item))
    Console.WriteLine($"{thing} landed at {thing.Position}, {(map.zoneManager.ZoneAt(thing.Position) is Zone z ? "inside " + z.label : "outside any zone")}");
Console.WriteLine($"Log: {Log.Messages.Count} messages, {Log.Errors.Count} errors");
foreach (string line in Log.Messages.Concat(Log.Errors)) Console.WriteLine("  " + line);
