/*
 * Drives the delivery zone's interface through the test widget layer. Queued clicks and slider
 * values act as player input, while Widgets.Drawn, GenDraw and the window stack record what was
 * shown. The tests cover the inspect tab, the copy and paste gizmos, the marking of unusable
 * cells, the cached reach check and the settings window. Private state such as the clipboard flag
 * and the tab's filter search is reached by reflection.
 */
using System.Linq;
using System.Reflection;
using RimWorld;
using UnityEngine;
using Verse;
using Xunit;

namespace MineRa.Tests;

public class ZoneUiTests : ModTest
{
    /// <summary>
    /// Takes the last widget drawn with the label, so a later redraw wins over an earlier one.
    /// </summary>
    private static DrawnWidget Drawn(string label) => Widgets.Drawn.Last(w => w.label == label);

    /// <summary>
    /// Sets the private static copied flag, so a run starts with an empty clipboard and leaves none
    /// behind.
    /// </summary>
    private static void SetCopied(bool value) =>
        typeof(DeliveryClipboard).GetField("copied", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, value);

    private static Command_Action Gizmo(Zone_Delivery zone, string key) =>
        zone.GetGizmos().OfType<Command_Action>().Single(g => g.defaultLabel == key.Translate());

    [Fact]
    public void ZoneTabSetsPriorityAndFlagsAndTellsWhatIsOff()
    {
        var zone = PlaceZone(Cells(5, 5, 7, 7));
        var tab = zone.GetInspectTabs().OfType<ITab_Delivery>().Single();
        Assert.True(tab.IsVisible);
        Find.Selector.Select(colonist);
        Assert.False(tab.IsVisible);
        Find.Selector.Select(zone);

        MineRaMod.Settings.routeOrbital = false;
        MineRaMod.Settings.campAtZones = false;
        Compat.SimulatedActive.Add(Compat.TradingSpotKV);
        // One click on the priority button and one on each of the four flag checkboxes.
        Widgets.QueuedClicks.AddRange(new string[] { ITab_Delivery.PriorityButtonLabel(StoragePriority.Preferred),
            "MineRa_AcceptOrbital".Translate(), "MineRa_AcceptRewards".Translate(), "MineRa_AcceptCaravan".Translate(), "MineRa_CampHere".Translate() });
        tab.OnOpen();
        tab.DoTabGUI();

        // Each click flips its flag from the default: the three accept flags go from true to
        // false, and campHere goes from false to true.
        Assert.Equal((false, false, false, true), (zone.acceptOrbital, zone.acceptRewards, zone.acceptCaravan, zone.campHere));
        var menu = Find.WindowStack.Windows.OfType<FloatMenu>().Single();
        Assert.Equal(new[] { "Low", "Normal", "Preferred", "Important", "Critical" }, menu.options.Select(o => o.Label));
        menu.options.Single(o => o.Label == "Critical").action();
        Assert.Equal(StoragePriority.Critical, zone.priority);

        // Off tips appear only where the matching mod setting is off: orbital routing and camps
        // were turned off, but reward routing was not.
        Assert.Contains("MineRa_AcceptOrbitalOffTip".Translate(), Drawn("MineRa_AcceptOrbital".Translate()).tooltip);
        Assert.DoesNotContain("MineRa_AcceptRewardsOffTip".Translate(), Drawn("MineRa_AcceptRewards".Translate()).tooltip);
        string campTip = Drawn("MineRa_CampHere".Translate()).tooltip;
        Assert.Contains("MineRa_CampHereOffTip".Translate(), campTip);
        Assert.Contains("MineRa_CampHereStandDownTip".Translate(Compat.TradingSpotKV), campTip);
        // Widgets at y 137 or more are taken as the filter tree. Steel is listed there, while
        // wastepacks and corpses, which the zone refuses, are left out.
        var tree = Widgets.Drawn.Where(w => w.rect.y >= 137f).Select(w => w.label).ToList();
        Assert.Contains("steel", tree);
        Assert.DoesNotContain("wastepack", tree);
        Assert.DoesNotContain("human corpse", tree);

        // A search left from before is cleared when the tab opens again.
        var state = (ThingFilterUI.UIState)typeof(ITab_Delivery).GetField("thingFilterState", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tab);
        state.quickSearch.text = "steel";
        tab.OnOpen();
        Widgets.Drawn.Clear();
        tab.DoTabGUI();
        Assert.Contains(Widgets.Drawn, w => w.label == "silver");
    }

    [Fact]
    public void CopyAndPasteCarryTheZoneSettings()
    {
        SetCopied(false);
        try
        {
            var from = PlaceZone(Cells(2, 2, 4, 4));
            var to = PlaceZone(Cells(10, 10, 12, 12));
            var paste = Gizmo(to, "MineRa_PasteSettings");
            Assert.True(paste.Disabled);
            Assert.Equal("MineRa_NothingCopied".Translate(), paste.disabledReason);

            var steel = DefDatabase<ThingDef>.GetNamedSilentFail("Steel");
            from.filter.SetAllow(steel, false);
            from.priority = StoragePriority.Critical;
            from.acceptOrbital = false;
            from.acceptCaravan = false;
            from.campHere = true;
            Gizmo(from, "MineRa_CopySettings").action();
            Assert.Equal("MineRa_SettingsCopied".Translate(), Messages.Sent.Last());

            paste = Gizmo(to, "MineRa_PasteSettings");
            Assert.False(paste.Disabled);
            paste.action();
            Assert.Equal("MineRa_SettingsPasted".Translate(), Messages.Sent.Last());
            Assert.False(to.filter.Allows(steel));
            // Silver stays allowed, so the whole filter was copied, not just the steel line.
            Assert.True(to.filter.Allows(DefDatabase<ThingDef>.GetNamedSilentFail("Silver")));
            // acceptRewards was left true on the source, so it pastes as true.
            Assert.Equal((StoragePriority.Critical, false, true, false, true),
                (to.priority, to.acceptOrbital, to.acceptRewards, to.acceptCaravan, to.campHere));
        }
        finally
        {
            SetCopied(false);
        }
    }

    [Fact]
    public void SelectedZoneShowsAndDrawsItsUnusableCells()
    {
        var zone = PlaceZone(Cells(0, 0, 3, 3));
        // A roofed cell counts as unusable and is reported at once.
        map.roofed.Add(new IntVec3(3, 0, 3));
        Assert.EndsWith("MineRa_UnusableCell".Translate(), zone.GetInspectString());
        map.MapUpdate();
        Assert.Equal(new[] { new IntVec3(3, 0, 3) }, GenDraw.DrawnFieldEdges.Single());

        // Fog, two walls and the corner they shut off; the ticks pick the change up.
        map.fogged.Add(new IntVec3(2, 0, 3));
        map.SetWall(new IntVec3(1, 0, 0), true);
        map.SetWall(new IntVec3(0, 0, 1), true);
        // Changes made by hand need SelectedRecheckTicks ticks before the selected zone picks them
        // up.
        for (int i = 0; i < DeliveryRules.SelectedRecheckTicks; i++) Find.TickManager.DoSingleTick();
        // There are five unusable cells: the roofed (3, 3), the fogged (2, 3), the walls at (1, 0)
        // and (0, 1), and (0, 0), which the two walls cut off.
        Assert.EndsWith("MineRa_UnusableCells".Translate(5), zone.GetInspectString());
        map.MapUpdate();
        Assert.Equal(5, GenDraw.DrawnFieldEdges.Last().Count);

        Find.Selector.ClearSelection();
        map.MapUpdate();
        // With nothing selected, MapUpdate draws no more edges, so the count stays at the two
        // earlier draws.
        Assert.Equal(2, GenDraw.DrawnFieldEdges.Count);
    }

    [Fact]
    public void ReachIsCachedPerDistrictUntilItChangesOrAges()
    {
        // A ring of walls whose inside runs from 30 to 34 on x and z.
        foreach (var c in Cells(29, 29, 35, 35).Where(c => c.x == 29 || c.x == 35 || c.z == 29 || c.z == 35))
            map.SetWall(c, true);
        var cell = new IntVec3(5, 0, 5);
        Assert.True(DeliveryRules.ColonyCanReach(map, cell));

        colonist.DeSpawn();
        GenSpawn.Spawn(colonist, new IntVec3(32, 0, 32), map);
        // Moving the colonist into the walled pocket does not change the answer yet, because the
        // result is still cached.
        Assert.True(DeliveryRules.ColonyCanReach(map, cell));
        for (int i = 0; i < DeliveryRules.ReachMaxAgeTicks; i++) Find.TickManager.DoSingleTick();
        // Once the cache ages out, the check runs again and finds only the enclosed colonist, who
        // cannot reach (5, 5).
        Assert.False(DeliveryRules.ColonyCanReach(map, cell));

        colonist.DeSpawn();
        GenSpawn.Spawn(colonist, map.Center, map);
        // Moving back alone does not refresh the stale false, but a wall change anywhere on the
        // map, even at (38, 38), does.
        Assert.False(DeliveryRules.ColonyCanReach(map, cell));
        map.SetWall(new IntVec3(38, 0, 38), true);
        Assert.True(DeliveryRules.ColonyCanReach(map, cell));
    }

    [Fact]
    public void SettingsWindowFlipsClampsAndResets()
    {
        var s = MineRaMod.Settings;
        s.tradeShipsHintShown = true;
        var mod = LoadedModManager.ModHandles.OfType<MineRaMod>().Single();
        var rect = new Rect(0f, 0f, 600f, 600f);
        string[] boxes = { "MineRa_SettingDeliveryZones", "MineRa_SettingRouteOrbital", "MineRa_SettingRouteRewards",
            "MineRa_SettingRouteCaravan", "MineRa_SettingCaravanMessage", "MineRa_SettingCampAtZones" };
        // Clicks each of the six checkboxes once, turning every flag that is on by default off.
        Widgets.QueuedClicks.AddRange(boxes.Select(k => (string)k.Translate()));
        // The slider is found by its label showing the default radius of 16, and the value 40 is
        // clamped to 30.
        Widgets.QueuedValues["MineRa_SettingOverflowRadius".Translate(16)] = 40f;
        mod.DoSettingsWindowContents(rect);
        Assert.Equal(new[] { false, false, false, false, false, false },
            new[] { s.deliveryZones, s.routeOrbital, s.routeRewards, s.routeCaravan, s.caravanMessage, s.campAtZones });
        Assert.Equal(30, s.overflowRadius);

        Widgets.Drawn.Clear();
        Widgets.QueuedClicks.Add("MineRa_SettingOverflowNearZone".Translate());
        mod.DoSettingsWindowContents(rect);
        Assert.False(s.overflowNearZone);
        // With overflow near the zone off, the radius slider is not drawn.
        Assert.DoesNotContain(Widgets.Drawn, w => w.label == "MineRa_SettingOverflowRadius".Translate(30));

        Widgets.QueuedClicks.Add("MineRa_SettingsReset".Translate());
        mod.DoSettingsWindowContents(rect);
        Assert.True(s.deliveryZones && s.routeOrbital && s.routeRewards && s.routeCaravan && s.caravanMessage && s.campAtZones && s.overflowNearZone);
        Assert.Equal(16, s.overflowRadius);
        // Reset restores the defaults but keeps the hint-shown flag, so the hint does not show
        // again.
        Assert.True(s.tradeShipsHintShown);
    }
}
