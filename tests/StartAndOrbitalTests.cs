/*
 * Covers startup and trade ship deliveries. Startup must apply its patches without failure and add
 * the delivery designator, whose zone defaults are then checked. Goods bought from a TradeShip,
 * with the colonist as negotiator, are traced to the zone chosen by priority and filter, to
 * overflow cells, or to the trade drop spot.
 */
using System.Linq;
using HarmonyLib;
using RimWorld;
using Verse;
using Xunit;

namespace MineRa.Tests;

public class StartAndOrbitalTests : ModTest
{
    [Fact]
    public void StartAppliesEveryPatchAndRegistersTheDesignator()
    {
        Assert.Empty(MineRaStartup.FailedPatches);
        // A patch class that failed to apply, or two classes patching one method, would make these
        // counts differ.
        int patchClasses = typeof(MineRaStartup).Assembly.GetTypes().Count(t => t.IsDefined(typeof(HarmonyPatch), false));
        Assert.Equal(patchClasses, MineRaStartup.Harmony.GetPatchedMethods().Count());
        Assert.Equal(1, Patch_TradeShip_GiveSoldThingToPlayer.LastCallCount);
        Assert.Equal(1, Patch_Pawn_TraderTracker_GiveSoldThingToPlayer.LastCallCount);

        // The Zone category must hold exactly one designator, and it must be the delivery zone
        // one.
        Designator designator = Assert.Single(DefDatabase<DesignationCategoryDef>.GetNamedSilentFail("Zone").AllResolvedDesignators);
        Assert.IsType<Designator_ZoneAdd_Delivery>(designator);
        Assert.Equal("Delivery zone", ((Command)designator).defaultLabel);
    }

    [Fact]
    public void DesignatorPlacesAPreferredZoneThatTakesGoodsButNotCorpsesOrWastepacks()
    {
        // Three by two cells, six in all.
        var cells = Cells(2, 2, 4, 3).ToList();
        Zone_Delivery zone = PlaceZone(cells);

        Assert.Contains(zone, map.zoneManager.AllZones);
        Assert.Equal(cells, zone.cells);
        Assert.All(cells, c => Assert.Same(zone, map.zoneManager.ZoneAt(c)));
        Assert.Equal("Delivery zone 1", zone.label);
        Assert.Equal(StoragePriority.Preferred, zone.priority);
        Assert.True(zone.Accepts(Make("Steel", 1)));
        Assert.False(zone.Accepts(new Corpse { def = DefDatabase<ThingDef>.GetNamedSilentFail("Corpse_Human") }));
        Assert.False(zone.Accepts(Make("Wastepack", 1)));
        Assert.False(zone.filter.Allows(ThingDefOf.Wastepack));

        // The zone's only add gizmo is the expand designator.
        var expand = Assert.IsType<Designator_ZoneAdd_Delivery_Expand>(Assert.Single(zone.GetZoneAddGizmos()));
        Assert.Equal("Expand zone", expand.defaultLabel);
        Assert.True(new Designator_ZoneAdd_Delivery().Visible);
        MineRaMod.Settings.deliveryZones = false;
        Assert.False(new Designator_ZoneAdd_Delivery().Visible);
    }

    private void Buy(params Thing[] things)
    {
        var deal = new TradeDeal(new TradeShip(map), colonist);
        deal.toBuy.AddRange(things);
        Assert.True(deal.TryExecute());
    }

    [Fact]
    public void TradeShipGoodsDropInTheHighestPriorityZoneThatAcceptsThem()
    {
        Zone_Delivery normal = PlaceZone(Cells(2, 2, 4, 4));
        normal.priority = StoragePriority.Normal;
        Zone_Delivery important = PlaceZone(Cells(30, 30, 32, 32));
        important.priority = StoragePriority.Important;
        important.filter.SetAllow(DefDatabase<ThingDef>.GetNamedSilentFail("MedicineIndustrial"), false);
        Zone_Delivery critical = PlaceZone(Cells(30, 2, 32, 4));
        critical.priority = StoragePriority.Critical;
        critical.acceptOrbital = false;

        // Steel skips the Critical zone, which refuses orbital goods, and lands in the Important
        // zone. The Important zone also refuses medicine, so medicine falls to the Normal zone.
        Thing steel = Make("Steel", 30), medicine = Make("MedicineIndustrial", 10);
        Buy(steel, medicine);

        Assert.Same(important, map.zoneManager.ZoneAt(steel.Position));
        Assert.Same(normal, map.zoneManager.ZoneAt(medicine.Position));
        Assert.Empty(ItemsOn(critical.cells));
    }

    [Fact]
    public void AFullZoneOverflowsWithinTheRadius()
    {
        var cell = new IntVec3(5, 0, 5);
        Zone_Delivery zone = PlaceZone(new[] { cell });
        // 100 silver on the only zone cell leaves no room for the steel.
        GenSpawn.Spawn(Make("Silver", 100), cell, map);

        Thing steel = Make("Steel", 30);
        Buy(steel);

        Assert.True(steel.Spawned);
        Assert.NotEqual(zone, map.zoneManager.ZoneAt(steel.Position));
        Assert.True(steel.Position.InHorDistOf(cell, DeliveryRouter.OverflowRadius));
        // Being more than 5 cells from the trade drop spot shows the steel overflowed around the
        // zone instead of falling back to the drop spot.
        Assert.False(steel.Position.InHorDistOf(DropCellFinder.TradeDropSpot(map), 5f));
    }

    [Fact]
    public void WithoutAnAcceptingZoneOrWithRoutingOffGoodsLandAtTheTradeDropSpot()
    {
        Zone_Delivery zone = PlaceZone(Cells(2, 2, 4, 4));
        zone.filter.SetAllow(DefDatabase<ThingDef>.GetNamedSilentFail("Silver"), false);
        Thing silver = Make("Silver", 50);
        Buy(silver);
        // No zone accepts silver, so it lands exactly on the trade drop spot.
        Assert.Equal(DropCellFinder.TradeDropSpot(map), silver.Position);

        MineRaMod.Settings.routeOrbital = false;
        Thing steel = Make("Steel", 10);
        Buy(steel);
        Assert.Null(map.zoneManager.ZoneAt(steel.Position));
        Assert.True(steel.Position.InHorDistOf(DropCellFinder.TradeDropSpot(map), 2f));
    }
}
