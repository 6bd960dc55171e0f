/*
 * Each test places a delivery zone and then sets off one path: a "won" signal for quest parts, a
 * TradeDeal with a spawned trader pawn, or a caravan arrival incident. Results are read by
 * totalling stack counts on the map, so goods lost or spawned twice show up as wrong sums.
 * Settings and ZonesTestHooks turn routing off or force thrown errors, and ModTest resets both
 * between tests.
 */
using System.Collections.Generic;
using System.Linq;
using RimWorld;
using Verse;
using Xunit;

namespace MineRa.Tests;

// Quest rewards, caravan purchases and caravan camps, through the game events the mod patches.
public class RewardsCaravansTests : ModTest
{
    /// <summary>
    /// Sums stack counts by def name, so a stack that was split across cells or merged into another
    /// still counts in full.
    /// </summary>
    private static int Total(IEnumerable<Thing> things, string defName) =>
        things.Where(t => t.def.defName == defName).Sum(t => t.stackCount);

    private List<Thing> AllItems() => ItemsOn(map.AllCells);

    /// <summary>
    /// Registers a drop-pod quest part that fires on the "won" signal and asks for the trade drop
    /// spot, which is the kind of reward the mod may route into a zone.
    /// </summary>
    private void Reward(params Thing[] things) =>
        Find.SignalManager.receivers.Add(new QuestPart_DropPods { map = map, useTradeDropSpot = true, inSignal = "won", things = things.ToList() });

    private static void Won() => Find.SignalManager.SendSignal(new Signal("won"));

    /// <summary>
    /// Spawns a trader pawn at (30, 30), away from the zones under test.
    /// </summary>
    private Pawn Trader()
    {
        var trader = new Pawn();
        trader.trader = new Pawn_TraderTracker(trader);
        return (Pawn)GenSpawn.Spawn(trader, new IntVec3(30, 0, 30), map);
    }

    /// <summary>
    /// The colonist is the negotiator, so goods the mod does not route land near it.
    /// </summary>
    private void Buy(Pawn trader, params Thing[] goods)
    {
        var deal = new TradeDeal(trader.trader, colonist);
        deal.toBuy.AddRange(goods);
        Assert.True(deal.TryExecute());
    }

    [Fact]
    public void QuestRewardsLandGroupByGroupInAcceptingZones()
    {
        // A line of cells, so two groups sharing a pod cell would spill out of the zone.
        var cells = Cells(2, 2, 2, 5).ToList();
        PlaceZone(cells).filter.SetAllow(DefDatabase<ThingDef>.GetNamedSilentFail("MedicineIndustrial"), false);
        // Delivery zones refuse wastepacks, so the waste must end up outside the zone.
        Thing steel = Make("Steel", 10), silver = Make("Silver", 100), waste = Make("Wastepack", 2);
        Reward(steel, silver, waste);
        // The zone refuses one thing of the first gift, so that gift goes the game's way.
        Thing medicine = Make("MedicineIndustrial", 5), steel5 = Make("Steel", 5);
        Find.SignalManager.receivers.Add(new QuestPart_GiveNearPawn { pawn = colonist, inSignal = "won", things = { steel5, medicine } });
        // All 20 steel in this gift is accepted, so the gift is routed into the zone.
        Find.SignalManager.receivers.Add(new QuestPart_GiveNearPawn { pawn = colonist, inSignal = "won", things = { Make("Steel", 20) } });
        // A reward with its own drop spot and a drop outside the quest parts go the game's way.
        Find.SignalManager.receivers.Add(new QuestPart_DropPods { map = map, useTradeDropSpot = true, dropSpot = new IntVec3(30, 0, 30), inSignal = "won", things = { Make("Steel", 7) } });
        DropPodUtility.DropThingGroupsNear(map.Center, map, new List<List<Thing>> { new() { Make("Silver", 3) } });
        Won();

        var inZone = ItemsOn(cells);
        Assert.Contains(steel, inZone);
        Assert.Contains(silver, inZone);
        // Steel in the zone is 10 from the reward plus 20 from the second gift, giving 30. Silver
        // there is only the rewarded 100. Map totals add the unrouted 5 and 7 steel for 42, and
        // the 3 directly dropped silver for 103.
        Assert.Equal(30, Total(inZone, "Steel"));
        Assert.Equal(100, Total(inZone, "Silver"));
        foreach (var t in new[] { waste, medicine, steel5 }) Assert.True(t.Spawned && !cells.Contains(t.Position));
        Assert.Equal(42, Total(AllItems(), "Steel"));
        Assert.Equal(103, Total(AllItems(), "Silver"));
        Assert.Empty(Log.Errors);
    }

    [Fact]
    public void FailedOrUnroutedRewardGroupsGoTheGamesWayOnce()
    {
        var cells = Cells(2, 2, 5, 5).ToList();
        PlaceZone(cells);
        // Forces a thrown error while the reward's groups are routed; the steel still reaches the
        // zone, so the error comes after the first group.
        ZonesTestHooks.RoutedGroupThrowsAt = 1;
        Thing steel = Make("Steel", 10), silver = Make("Silver", 100), medicine = Make("MedicineIndustrial", 5);
        Reward(steel, silver, medicine);
        Won();
        Assert.Contains(steel, ItemsOn(cells));
        // holdingOwner null shows the silver was not left inside a container after the failed
        // attempt.
        Assert.True(silver.Spawned && !cells.Contains(silver.Position) && silver.holdingOwner == null);
        Assert.True(medicine.Spawned && !cells.Contains(medicine.Position));
        // Exact totals of 10, 100 and 5 show each item was placed once, with no copy from the
        // failed attempt.
        Assert.Equal(new[] { 10, 100, 5 }, new[] { "Steel", "Silver", "MedicineIndustrial" }.Select(d => Total(AllItems(), d)));
        Assert.Single(Log.Errors);

        // With reward routing off, everything goes the game's way.
        ZonesTestHooks.Reset();
        MineRaMod.Settings.routeRewards = false;
        // Clears the earlier quest part, so the next signal fires only the new reward.
        Find.SignalManager.receivers.Clear();
        var late = Make("Steel", 20);
        Reward(late);
        Won();
        Assert.True(late.Spawned && !cells.Contains(late.Position));
    }

    [Fact]
    public void CaravanPurchasesGoIntoTheZoneWithOneMessage()
    {
        var cells = Cells(2, 2, 3, 3).ToList();
        PlaceZone(cells);
        var old = GenSpawn.Spawn(Make("Steel", 50), new IntVec3(2, 0, 2), map);
        var trader = Trader();
        Buy(trader, Make("Steel", 60), Make("Silver", 200));
        // The existing stack rises from 50 to 75, so 25 of the 60 bought merge into it and the
        // other 35 take another zone cell; 50 plus 60 gives the 110 in the zone.
        Assert.Equal(75, old.stackCount);
        Assert.Equal(110, Total(ItemsOn(cells), "Steel"));
        Assert.Equal(200, Total(ItemsOn(cells), "Silver"));
        Assert.Equal(new[] { "The goods you bought were put in Delivery zone 1." }, Messages.Sent);

        // The zone is full: the goods go next to it, and the message says so.
        Messages.Sent.Clear();
        // Spawns a wastepack directly on every item-free zone cell, so no cell is left for the
        // medicine.
        foreach (var c in cells.Where(c => !ItemsOn(new[] { c }).Any())) GenSpawn.Spawn(Make("Wastepack", 1), c, map);
        var medicine = Make("MedicineIndustrial", 5);
        Buy(trader, medicine);
        Assert.True(medicine.Spawned && !cells.Contains(medicine.Position));
        // Beside the zone means within 3 cells of its corner at (3, 3).
        Assert.True(medicine.Position.InHorDistOf(new IntVec3(3, 0, 3), 3));
        Assert.Equal(new[] { "Delivery zone 1 is full: the goods you bought were put next to it." }, Messages.Sent);
    }

    [Fact]
    public void CaravanGoodsLandByTheNegotiatorWhenNotRouted()
    {
        var cells = Cells(2, 2, 3, 3).ToList();
        var zone = PlaceZone(cells);
        var trader = Trader();
        // Message off: routed, but silent.
        MineRaMod.Settings.caravanMessage = false;
        Buy(trader, Make("Steel", 10));
        Assert.Equal(10, Total(ItemsOn(cells), "Steel"));
        Assert.Empty(Messages.Sent);

        MineRaMod.Settings.caravanMessage = true;
        // The next three purchases skip routing for different reasons: routing off, a thrown
        // router, and a zone that refuses caravan goods.
        MineRaMod.Settings.routeCaravan = false;
        var off = Make("Silver", 20);
        Buy(trader, off);
        MineRaMod.Settings.routeCaravan = true;
        ZonesTestHooks.RouterThrows = true;
        var thrown = Make("MedicineIndustrial", 5);
        Buy(trader, thrown);
        ZonesTestHooks.RouterThrows = false;
        zone.acceptCaravan = false;
        var refused = Make("Steel", 30);
        Buy(trader, refused);
        // All three land within 2 cells of the negotiator, none sends a message, and only the
        // thrown router logs an error.
        foreach (var t in new[] { off, thrown, refused }) Assert.True(t.Spawned && t.Position.InHorDistOf(colonist.Position, 2));
        Assert.Equal(5, Total(AllItems(), "MedicineIndustrial"));
        Assert.Single(Log.Errors);
        Assert.Empty(Messages.Sent);
    }

    [Fact]
    public void CaravansCampOutdoorsNearTheTopCampZone()
    {
        // An unroofed room with a door around the top zone; a lower zone far off.
        var top = PlaceZone(Cells(10, 10, 12, 12));
        top.campHere = true;
        top.priority = StoragePriority.Important;
        var low = PlaceZone(Cells(30, 30, 31, 31));
        low.campHere = true;
        low.priority = StoragePriority.Normal;
        foreach (var c in Cells(8, 8, 14, 14).Where(c => c.x == 8 || c.x == 14 || c.z == 8 || c.z == 14)) map.SetWall(c, true);
        map.SetWall(new IntVec3(14, 0, 11), false);
        map.SetDoor(new IntVec3(14, 0, 11), true);
        var root = new IntVec3(0, 0, 0);
        IntVec3 Arrive()
        {
            // The incident gets the map corner as its spawn center, so a result equal to it marks
            // the game's own choice.
            Assert.True(new IncidentWorker_TraderCaravanArrival().TryExecute(new IncidentParms { target = map, spawnCenter = root }));
            var trader = map.mapPawns.AllPawnsSpawned.Single(p => p.trader != null);
            // Despawning the trader keeps the next arrival's Single lookup down to one trader
            // pawn.
            trader.DeSpawn();
            return trader.Position;
        }
        for (var i = 0; i < 5; i++)
        {
            var spot = Arrive();
            // The spot must be near the Important zone, not the Normal one. It must also be a
            // standable cell that is not a door, in a room touching the map edge, which puts it
            // outside the walled room.
            Assert.Contains(top.Cells, z => spot.InHorDistOf(z, CampScope.Radius));
            Assert.True(spot.Standable(map) && spot.GetDoor(map) == null && spot.GetRoom(map).TouchesMapEdge);
        }

        // A trading-spot mod, camps off, or no camp zone: the game picks the spot.
        Compat.SimulatedActive.Add(Compat.TradingSpotKV);
        Assert.Equal(root, Arrive());
        Assert.Equal(root, Arrive());
        // Two arrivals with the trading-spot mod active leave only one log line.
        Assert.Single(Log.Messages, m => m.Contains("Caravan camps are off while " + Compat.TradingSpotKV));
        Compat.SimulatedActive.Clear();
        MineRaMod.Settings.campAtZones = false;
        Assert.Equal(root, Arrive());
        MineRaMod.Settings.campAtZones = true;
        top.campHere = low.campHere = false;
        Assert.Equal(root, Arrive());
    }
}
