/*
 * Draws the inspector tab of a Zone_Delivery: a priority button that opens a float menu, four
 * checkboxes bound by ref to the zone's flags, and ThingFilterUI over the zone's filter. If the
 * zone has no filter, a default one is created and stored on the zone first. Each tooltip adds a
 * second paragraph when the matching mod-wide setting in MineRaMod.S is off. The camp tooltip also
 * names the active trading-spot mod, if there is one. The defs hidden from the filter tree are
 * built once into a static list, and the diet special filters are hidden only when Ideology is
 * active.
 */
using System;
using System.Collections.Generic;
using RimWorld;
using RimWorld.Planet;
using UnityEngine;
using Verse;

namespace MineRa
{
    // Settings tab for a selected delivery zone: the drop priority, which deliveries the zone
    // accepts, whether caravans camp there, and the zone's thing filter.
    public class ITab_Delivery : ITab
    {
        /// <summary>
        /// Full tab size; FillTab draws inside it with a 10 px margin, leaving 280 by 508.
        /// </summary>
        private static readonly Vector2 WinSize = new Vector2(300f, 528f);
        private const float PriorityButtonWidth = 160f;
        private const float PriorityButtonHeight = 29f;
        private const float RowHeight = 24f;
        private const float Gap = 6f;
        /// <summary>
        /// Filled on the first HiddenDefs call and then reused for all zones and tabs; it is never
        /// rebuilt.
        /// </summary>
        private static List<ThingDef> hiddenDefs;

        /// <summary>
        /// Keeps the quick-search text between frames; OnOpen resets it and a click outside the
        /// window unfocuses it.
        /// </summary>
        private readonly ThingFilterUI.UIState thingFilterState = new ThingFilterUI.UIState();

        public Zone_Delivery SelZone => SelObject as Zone_Delivery;

        public ITab_Delivery()
        {
            size = WinSize;
            labelKey = "MineRa_TabDelivery";
        }

        public override bool IsVisible => SelZone != null;

        public override void OnOpen()
        {
            base.OnOpen();
            thingFilterState.quickSearch.Reset();
        }

        public override void Notify_ClickOutsideWindow()
        {
            base.Notify_ClickOutsideWindow();
            thingFilterState.quickSearch.Unfocus();
        }

        protected override void FillTab()
        {
            Zone_Delivery zone = SelZone;
            if (zone == null)
            {
                return;
            }
            if (zone.filter == null)
            {
                // The new filter is stored on the zone, so it persists and is not just a value
                // drawn for this frame.
                zone.filter = DeliveryFilters.NewDefaultFilter();
            }

            Rect inner = new Rect(0f, 0f, WinSize.x, WinSize.y).ContractedBy(10f);
            Widgets.BeginGroup(inner);
            try
            {
                Text.Font = GameFont.Small;
                // Running top offset: the button takes 29 + 6, three rows take 24 each and the
                // camp row 24 + 6, so the filter tree starts at y = 137 and gets 508 - 137 = 371
                // of height.
                float y = 0f;

                Rect priorityButton = new Rect(0f, y, PriorityButtonWidth, PriorityButtonHeight);
                // A click only opens the menu; the new priority is applied later, by the chosen
                // option's delegate.
                if (Widgets.ButtonText(priorityButton, PriorityButtonLabel(zone.priority)))
                {
                    Find.WindowStack.Add(new FloatMenu(PriorityMenuOptions(zone)));
                }
                TooltipHandler.TipRegion(priorityButton, "MineRa_PriorityTip".Translate());
                y += PriorityButtonHeight + Gap;

                Rect orbitalRow = new Rect(0f, y, inner.width, RowHeight);
                Widgets.CheckboxLabeled(orbitalRow, "MineRa_AcceptOrbital".Translate(),
                    ref zone.acceptOrbital);
                TooltipHandler.TipRegion(orbitalRow, OrbitalTip());
                y += RowHeight;

                Rect rewardsRow = new Rect(0f, y, inner.width, RowHeight);
                Widgets.CheckboxLabeled(rewardsRow, "MineRa_AcceptRewards".Translate(),
                    ref zone.acceptRewards);
                TooltipHandler.TipRegion(rewardsRow, RewardsTip());
                y += RowHeight;

                Rect caravanRow = new Rect(0f, y, inner.width, RowHeight);
                Widgets.CheckboxLabeled(caravanRow, "MineRa_AcceptCaravan".Translate(),
                    ref zone.acceptCaravan);
                TooltipHandler.TipRegion(caravanRow, CaravanTip());
                y += RowHeight;

                Rect campRow = new Rect(0f, y, inner.width, RowHeight);
                Widgets.CheckboxLabeled(campRow, "MineRa_CampHere".Translate(),
                    ref zone.campHere);
                TooltipHandler.TipRegion(campRow, CampTip());
                y += RowHeight + Gap;

                // DeliveryFilters.Parent is passed as the parent filter, which bounds what the
                // tree offers; hidden defs and special filters are removed from view.
                ThingFilterUI.DoThingFilterConfigWindow(
                    new Rect(0f, y, inner.width, inner.height - y),
                    thingFilterState,
                    zone.filter,
                    DeliveryFilters.Parent,
                    8,
                    HiddenDefs(),
                    HiddenSpecialFilters());
            }
            finally
            {
                // In finally so the group is always closed and the GUI group stack stays balanced
                // even if drawing throws.
                Widgets.EndGroup();
            }
        }

        public static string PriorityButtonLabel(StoragePriority p)
        {
            return "Priority".Translate()
                + ": " + StoragePriorityHelper.Label(p).CapitalizeFirst();
        }

        public static List<FloatMenuOption> PriorityMenuOptions(Zone_Delivery zone)
        {
            var options = new List<FloatMenuOption>();
            // Options follow the enum's declared order, minus Unstored.
            foreach (StoragePriority p in Priorities())
            {
                options.Add(new FloatMenuOption(
                    StoragePriorityHelper.Label(p).CapitalizeFirst(),
                    delegate
                    {
                        // Each delegate captures its own p, because a foreach variable is fresh on
                        // every iteration; the null check covers a null zone passed in.
                        if (zone != null)
                        {
                            zone.priority = p;
                        }
                    }));
            }
            return options;
        }

        public static IEnumerable<StoragePriority> Priorities()
        {
            foreach (StoragePriority p in Enum.GetValues(typeof(StoragePriority)))
            {
                // Unstored is left out, so the menu cannot give a zone that priority.
                if (p == StoragePriority.Unstored)
                {
                    continue;
                }
                yield return p;
            }
        }

        public static string OrbitalTip()
        {
            string tip = "MineRa_AcceptOrbitalTip".Translate();
            // The extra note, set off by a blank line, is shown only while the mod-wide setting is
            // off; the same pattern repeats in the three tips below.
            if (!MineRaMod.S.routeOrbital)
            {
                tip += "\n\n" + "MineRa_AcceptOrbitalOffTip".Translate();
            }
            return tip;
        }

        public static string RewardsTip()
        {
            string tip = "MineRa_AcceptRewardsTip".Translate();
            if (!MineRaMod.S.routeRewards)
            {
                tip += "\n\n" + "MineRa_AcceptRewardsOffTip".Translate();
            }
            return tip;
        }

        public static string CaravanTip()
        {
            string tip = "MineRa_AcceptCaravanTip".Translate();
            if (!MineRaMod.S.routeCaravan)
            {
                tip += "\n\n" + "MineRa_AcceptCaravanOffTip".Translate();
            }
            return tip;
        }

        public static string CampTip()
        {
            string tip = "MineRa_CampHereTip".Translate();
            if (!MineRaMod.S.campAtZones)
            {
                tip += "\n\n" + "MineRa_CampHereOffTip".Translate();
            }
            // A non-null id adds a stand-down note naming that mod, by its display name when the
            // mod lister finds it and by the raw id otherwise.
            string spotMod = Compat.ActiveTradingSpotMod();
            if (spotMod != null)
            {
                string standDown = "MineRa_CampHereStandDownTip".Translate(
                    ModLister.GetActiveModWithIdentifier(spotMod, true)?.Name ?? spotMod);
                tip += "\n\n" + standDown;
            }
            return tip;
        }

        // Defs hidden from the filter tree: wastepacks and corpses.
        public static List<ThingDef> HiddenDefs()
        {
            // The list is built on the first call only, so a def that is null at that moment is
            // never added later.
            if (hiddenDefs == null)
            {
                var list = new List<ThingDef>();
                if (ThingDefOf.Wastepack != null)
                {
                    list.Add(ThingDefOf.Wastepack);
                }
                if (ThingCategoryDefOf.Corpses != null)
                {
                    list.AddRange(ThingCategoryDefOf.Corpses.DescendantThingDefs);
                }
                hiddenDefs = list;
            }
            return hiddenDefs;
        }

        // With Ideology active, the diet special filters are hidden from the filter tree.
        private static IEnumerable<SpecialThingFilterDef> HiddenSpecialFilters()
        {
            // Without Ideology the sequence is empty and no diet filter is hidden.
            if (!ModsConfig.IdeologyActive)
            {
                yield break;
            }
            if (SpecialThingFilterDefOf.AllowVegetarian != null)
            {
                yield return SpecialThingFilterDefOf.AllowVegetarian;
            }
            if (SpecialThingFilterDefOf.AllowCarnivore != null)
            {
                yield return SpecialThingFilterDefOf.AllowCarnivore;
            }
            if (SpecialThingFilterDefOf.AllowCannibal != null)
            {
                yield return SpecialThingFilterDefOf.AllowCannibal;
            }
            if (SpecialThingFilterDefOf.AllowInsectMeat != null)
            {
                yield return SpecialThingFilterDefOf.AllowInsectMeat;
            }
        }
    }
}
