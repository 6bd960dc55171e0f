/*
 * Checks two features other code sees from outside: the drop-spot query other mods can call, and
 * the one-time trade ship hint. Both tests place zones with the real designator and drive the tick
 * manager. They read results back through the map, the message list, the error log and the saved
 * settings file.
 */
using System.IO;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace MineRa.Tests;

public class ApiHintTests : ModTest
{
    // Another mod asks for a drop spot: the best zone taking orbital goods gives the cell.
    [Fact]
    public void DropSpotApiPicksBestOrbitalZoneAndRefusesPawnsAndFaults()
    {
        // Critical is the top priority, so this zone would win if acceptOrbital did not shut it
        // out.
        var closed = PlaceZone(Cells(2, 2, 4, 4));
        closed.priority = StoragePriority.Critical;
        closed.acceptOrbital = false;
        PlaceZone(Cells(10, 2, 12, 4)).priority = StoragePriority.Low;
        var best = PlaceZone(Cells(30, 30, 32, 32));
        best.priority = StoragePriority.Important;

        Assert.True(ZonesApi.TryFindDropSpot(map, Make("Steel", 10), out var cell));
        Assert.Contains(cell, best.cells);

        // A pawn is refused, and the out cell is reset to invalid rather than left holding the
        // earlier result.
        Assert.False(ZonesApi.TryFindDropSpot(map, colonist, out cell));
        Assert.False(cell.IsValid);
        Assert.False(ZonesApi.TryFindDropSpot(map, null, out cell));
        Assert.False(cell.IsValid);

        ZonesTestHooks.RouterThrows = true;
        Assert.False(ZonesApi.TryFindDropSpot(map, Make("Steel", 10), out cell));
        // Two failing calls leave a single error line, so the error is logged only once.
        Assert.False(ZonesApi.TryFindDropSpot(map, Make("Silver", 10), out cell));
        Assert.False(cell.IsValid);
        Assert.Single(Log.Errors, e => e.Contains("ZonesApi.TryFindDropSpot"));
    }

    // The trade ship hint shows once a delivery zone exists, is saved to the settings file,
    // and never shows again.
    [Fact]
    public void TradeShipHintShowsOnceWithDeliveryZoneAndIsSaved()
    {
        Directory.CreateDirectory(GenFilePaths.ConfigFolderPath);
        // Removes settings files from earlier runs, so the single file read at the end is the one
        // this test wrote.
        foreach (var f in Directory.GetFiles(GenFilePaths.ConfigFolderPath, "Mod_*_MineRaMod.xml")) File.Delete(f);
        Compat.SimulatedActive.Add(Compat.TradeShipsDropSpotDef);
        Find.TickManager.DoSingleTick();
        Assert.Empty(Messages.Sent);

        PlaceZone(Cells(2, 2, 4, 4));
        // With orbital routing off, the hint stays hidden even though a delivery zone exists.
        MineRaMod.Settings.routeOrbital = false;
        Find.TickManager.DoSingleTick();
        Assert.Empty(Messages.Sent);

        MineRaMod.Settings.routeOrbital = true;
        Find.TickManager.DoSingleTick();
        // A second tick adds no second message.
        Find.TickManager.DoSingleTick();
        Assert.Equal(new[] { "MineRa_TradeShipsDropSpotHint".Translate().ToString() }, Messages.Sent);

        var saved = new MineRaSettings();
        Scribe.LoadFromFile(saved, Directory.GetFiles(GenFilePaths.ConfigFolderPath, "Mod_*_MineRaMod.xml").Single());
        Assert.True(saved.tradeShipsHintShown);
    }
}
