/*
 * Checks that delivery zones and mod settings survive a round trip through files. The zone test
 * saves a map holding a delivery zone and a game stockpile that share a cell, inspects the raw
 * XML, and loads it into a new map. The settings test saves, builds a new mod object so the file
 * is read again, then edits the file by hand to check clamping.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace MineRa.Tests;

public class SaveLoadTests : ModTest
{
    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void DeliveryZoneSurvivesSaveAndLoad(bool allZonesUnbound)
    {
        // Runs once with the hook off and once with it on, and both runs must give the same
        // results.
        ZonesTestHooks.AllZonesUnbound = allZonesUnbound;
        var zone = PlaceZone(Cells(2, 2, 4, 4));
        zone.filter.SetAllow(DefDatabase<ThingDef>.GetNamedSilentFail("Steel"), false);
        zone.priority = StoragePriority.Critical;
        zone.acceptOrbital = false;
        zone.acceptCaravan = false;
        zone.campHere = true;
        var stock = new Zone("Stockpile", map.zoneManager);
        map.zoneManager.RegisterZone(stock);
        stock.AddCell(new IntVec3(10, 0, 10));
        stock.AddCell(new IntVec3(4, 0, 4)); // also held by the delivery zone in the file
        var path = Path.GetTempFileName();
        try
        {
            map.SaveToFile(path);
            // Saving leaves the live map's zone list unchanged.
            Assert.Equal(new Zone[] { zone, stock }, map.zoneManager.AllZones);

            // Only the stockpile is written to the game's own zone list, so the delivery zone is
            // kept out of it.
            var saved = XElement.Load(path).Element("zoneManager").Element("allZones").Elements("li").ToList();
            Assert.Equal(stock.label, Assert.Single(saved).Element("label").Value);

            var loaded = Map.LoadFromFile(path, map.Size);
            var zones = loaded.zoneManager.AllZones;
            var back = Assert.Single(zones.OfType<Zone_Delivery>());
            var game = Assert.Single(zones, z => z.label == stock.label);
            Assert.Equal(2, zones.Count);
            // The stockpile keeps the shared cell on load, so the delivery zone comes back with 8
            // of its 9 cells.
            Assert.Equal(Cells(2, 2, 4, 4).Where(c => c != new IntVec3(4, 0, 4)), back.cells);
            Assert.All(back.cells, c => Assert.Same(back, loaded.zoneManager.ZoneAt(c)));
            Assert.Same(game, loaded.zoneManager.ZoneAt(new IntVec3(4, 0, 4)));
            Assert.Same(game, loaded.zoneManager.ZoneAt(new IntVec3(10, 0, 10)));
            Assert.Same(loaded.zoneManager, back.zoneManager);
            Assert.Equal(zone.filter.AllowedThingDefs.OrderBy(d => d.defName), back.filter.AllowedThingDefs.OrderBy(d => d.defName));
            Assert.False(back.filter.Allows(DefDatabase<ThingDef>.GetNamedSilentFail("Steel")));
            Assert.Equal(StoragePriority.Critical, back.priority);
            // acceptRewards was never changed, so it loads at its default of true.
            Assert.Equal((false, true, false, true), (back.acceptOrbital, back.acceptRewards, back.acceptCaravan, back.campHere));
            Assert.Empty(Log.Errors);
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public void SettingsAreReadBackAtTheNextStartClamped()
    {
        // Keeps the live settings and the private static mod handle, so the finally block can
        // restore them for later tests.
        var original = MineRaMod.Settings;
        var instance = typeof(MineRaMod).GetField("instance", BindingFlags.NonPublic | BindingFlags.Static);
        var handle = instance.GetValue(null);
        var content = LoadedModManager.ModHandles.OfType<MineRaMod>().Single().Content;
        try
        {
            original.routeOrbital = false;
            original.campAtZones = false;
            original.overflowRadius = 22;
            original.tradeShipsHintShown = true;
            MineRaMod.SaveSettings();

            // A new mod object reads the saved file into a new settings instance. routeRewards was
            // never changed and reads back as true.
            new MineRaMod(content);
            var s = MineRaMod.Settings;
            Assert.NotSame(original, s);
            Assert.Equal((false, false, 22, true, true), (s.routeOrbital, s.campAtZones, s.overflowRadius, s.tradeShipsHintShown, s.routeRewards));

            var file = Directory.GetFiles(GenFilePaths.ConfigFolderPath).Single(f => f.Contains("MineRaMod"));
            // A stored 40 reads as 30 and a stored -3 as 5, so loading clamps the radius to the
            // range 5 to 30.
            foreach (var (stored, reads) in new[] { (40, 30), (-3, 5) })
            {
                var doc = XElement.Load(file);
                doc.Element("overflowRadius").Value = stored.ToString();
                doc.Save(file);
                new MineRaMod(content);
                Assert.Equal(reads, MineRaMod.Settings.overflowRadius);
                Assert.Equal(reads, MineRaMod.Settings.OverflowRadiusClamped);
            }
        }
        finally
        {
            MineRaMod.Settings = original;
            instance.SetValue(null, handle);
            foreach (var f in Directory.GetFiles(GenFilePaths.ConfigFolderPath)) File.Delete(f);
        }
    }
}
