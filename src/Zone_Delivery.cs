/*
 * Holds the settings of one delivery zone: a thing filter, a storage priority, one accept flag per
 * delivery source and a camp flag. Every change to its cells, and its deregistration, is reported
 * to the map's MineRa component, which also supplies an extra line for the inspect pane.
 * ExposeData saves and loads the settings and repairs a missing filter or an Unstored priority
 * after loading. The copy and paste gizmos move settings between zones through DeliveryClipboard.
 */
using System.Collections.Generic;
using System.Text;
using RimWorld;
using UnityEngine;
using Verse;
using Verse.Sound;

namespace MineRa
{
    /// <summary>
    /// AcceptsSource maps each member to one accept flag; any value outside these three is refused.
    /// </summary>
    public enum DeliverySource { Orbital, Rewards, Caravan }

    // A zone that takes deliveries from the sources it accepts, limited by its thing filter.
    public class Zone_Delivery : Zone
    {
        // Soft amber.
        public static readonly Color ZoneColor = new Color(1f, 0.7f, 0.1f, 0.09f);
        public static readonly Color IconColor = new Color(1f, 0.7f, 0.1f, 1f);
        /// <summary>
        /// Every delivery zone is drawn in the same amber instead of cycling through the game's
        /// zone colours.
        /// </summary>
        protected override Color NextZoneColor => ZoneColor;
        /// <summary>
        /// Null while the zone has no manager, for example before it is registered.
        /// </summary>
        public Map MapOrNull => zoneManager?.map;

        public ThingFilter filter;
        public StoragePriority priority = StoragePriority.Preferred;
        public bool acceptOrbital = true;
        public bool acceptRewards = true;
        public bool acceptCaravan = true;

        public bool campHere;

        /// <summary>
        /// Leaves filter null; the PostLoadInit pass in ExposeData fills it in when the save has
        /// none.
        /// </summary>
        public Zone_Delivery() { }

        public Zone_Delivery(ZoneManager zoneManager) : base("MineRa_DeliveryZone".Translate(), zoneManager)
        {
            filter = DeliveryFilters.NewDefaultFilter();
        }

        public override void ExposeData()
        {
            base.ExposeData();
            Scribe_Deep.Look(ref filter, "filter");
            Scribe_Values.Look(ref priority, "priority", StoragePriority.Preferred);
            Scribe_Values.Look(ref acceptOrbital, "acceptOrbital", true);
            Scribe_Values.Look(ref acceptRewards, "acceptRewards", true);
            Scribe_Values.Look(ref acceptCaravan, "acceptCaravan", true);
            // A save without this key loads campHere as true, while a newly constructed zone
            // starts with it false.
            Scribe_Values.Look(ref campHere, "campHere", true);
            if (Scribe.mode == LoadSaveMode.PostLoadInit)
            {
                // Repair what a damaged save left empty.
                if (filter == null) filter = DeliveryFilters.NewDefaultFilter();
                // Unstored is replaced with Preferred when loading.
                if (priority == StoragePriority.Unstored) priority = StoragePriority.Preferred;
            }
        }

        public bool AcceptsSource(DeliverySource source) => source switch
        {
            DeliverySource.Orbital => acceptOrbital,
            DeliverySource.Rewards => acceptRewards,
            DeliverySource.Caravan => acceptCaravan,
            _ => false,
        };

        // Hard exclusions first, then the filter.
        public bool Accepts(Thing thing)
        {
            // Items on the never-routed list are refused even if the filter allows them; a null
            // filter lets through everything else.
            if (DeliveryFilters.NeverRouted(thing)) return false;
            return filter == null || filter.Allows(thing);
        }

        public void CopySettingsFrom(Zone_Delivery other)
        {
            // Passing null or the zone itself does nothing.
            if (other == null || other == this) return;
            filter ??= new ThingFilter();
            // The allowances are copied into this zone's own filter, so the two zones do not share
            // one filter object; if the other zone has no filter, this one keeps its current
            // allowances.
            if (other.filter != null) filter.CopyAllowancesFrom(other.filter);
            priority = other.priority;
            acceptOrbital = other.acceptOrbital;
            acceptRewards = other.acceptRewards;
            acceptCaravan = other.acceptCaravan;
            campHere = other.campHere;
        }

        public override void AddCell(IntVec3 c)
        {
            base.AddCell(c);
            MapComponent_MineRa.Of(MapOrNull)?.Notify_ZoneCellsChanged(this);
        }

        public override void RemoveCell(IntVec3 c)
        {
            // The map is read before the base call so the component is still notified if that call
            // detaches the zone from its manager.
            var map = MapOrNull; base.RemoveCell(c);
            MapComponent_MineRa.Of(map)?.Notify_ZoneCellsChanged(this);
        }

        public override void PostDeregister()
        {
            // The map is captured first for the same reason as in RemoveCell.
            var map = MapOrNull; base.PostDeregister();
            MapComponent_MineRa.Of(map)?.Notify_ZoneRemoved(this);
        }

        // The base inspect string plus the map component's line for this zone.
        public override string GetInspectString()
        {
            // A null base string counts as empty.
            var sb = new StringBuilder(base.GetInspectString() ?? "");
            try
            {
                var line = MapComponent_MineRa.Of(MapOrNull)?.InspectLineFor(this);
                // The newline is added only when base text is already present, so the result never
                // starts with a blank line.
                if (!line.NullOrEmpty()) { if (sb.Length > 0) sb.AppendLine(); sb.Append(line); }
            }
            catch (System.Exception e) { ZonesLog.Once("Delivery zone inspect string", e); }
            return sb.ToString();
        }

        public override IEnumerable<Gizmo> GetZoneAddGizmos()
        {
            // The only add gizmo offered is the designator that expands this zone.
            yield return DesignatorUtility.FindAllowedDesignator<Designator_ZoneAdd_Delivery_Expand>();
        }

        static Texture2D copyIcon, pasteIcon;
        static Texture2D CopyIcon => copyIcon ??= ContentFinder<Texture2D>.Get("UI/Commands/CopySettings", false);
        static Texture2D PasteIcon => pasteIcon ??= ContentFinder<Texture2D>.Get("UI/Commands/PasteSettings", false);

        /// <summary>
        /// One shared tab array, created on first use, serves every delivery zone.
        /// </summary>
        static InspectTabBase[] inspectTabs;
        public override IEnumerable<InspectTabBase> GetInspectTabs()
            => inspectTabs ??= new InspectTabBase[] { InspectTabManager.GetSharedInstance(typeof(ITab_Delivery)) };

        public override IEnumerable<Gizmo> GetGizmos()
        {
            foreach (var g in base.GetGizmos()) yield return g;

            yield return new Command_Action
            {
                icon = CopyIcon,
                defaultLabel = "MineRa_CopySettings".Translate(),
                defaultDesc = "MineRa_CopySettingsDesc".Translate(),
                hotKey = KeyBindingDefOf.Misc4,
                action = delegate
                {
                    SoundDefOf.Tick_High.PlayOneShotOnCamera(null);
                    DeliveryClipboard.Copy(this);
                    Messages.Message("MineRa_SettingsCopied".Translate(), MessageTypeDefOf.NeutralEvent, historical: false);
                },
            };
            var paste = new Command_Action
            {
                icon = PasteIcon,
                defaultLabel = "MineRa_PasteSettings".Translate(),
                defaultDesc = "MineRa_PasteSettingsDesc".Translate(),
                hotKey = KeyBindingDefOf.Misc5,
                action = delegate
                {
                    SoundDefOf.Tick_High.PlayOneShotOnCamera(null);
                    DeliveryClipboard.PasteInto(this);
                    Messages.Message("MineRa_SettingsPasted".Translate(), MessageTypeDefOf.NeutralEvent, historical: false);
                },
            };
            // HasCopy is checked each time the gizmos are built, so paste becomes available as
            // soon as settings have been copied.
            if (!DeliveryClipboard.HasCopy) paste.Disable("MineRa_NothingCopied".Translate());
            yield return paste;
        }
    }
}
