/*
 * Adds a zone-painting tool that creates Zone_Delivery zones with the stockpile icon and zone
 * sounds, shown only when delivery zones are enabled in the settings. The expand variant keeps all
 * of that and changes only the label and hotkey.
 */
using UnityEngine;
using RimWorld;
using Verse;

namespace MineRa;

public class Designator_ZoneAdd_Delivery : Designator_ZoneAdd
{
    public const string IconPath = "UI/Designators/ZoneCreate_Stockpile";
    public const string DescKey = "MineRa_DesignatorDeliveryZoneDesc";
    public const string TutorTag = "ZoneAdd_Delivery";

    protected override string NewZoneLabel => "MineRa_DeliveryZone".Translate();

    public override bool Visible => MineRaMod.S.deliveryZones;

    public Designator_ZoneAdd_Delivery()
    {
        zoneTypeToPlace = typeof(Zone_Delivery);
        defaultLabel = "MineRa_DeliveryZone".Translate();
        defaultDesc = DescKey.Translate();
        icon = ContentFinder<Texture2D>.Get(IconPath);
        defaultIconColor = Zone_Delivery.IconColor;
        tutorTag = TutorTag;
        soundDragSustain = SoundDefOf.Designate_DragAreaAdd;
        soundDragChanged = SoundDefOf.Designate_DragZone_Changed;
        soundSucceeded = SoundDefOf.Designate_ZoneAdd_Stockpile;
    }

    /// <summary>
    /// The new zone belongs to the zone manager of the map currently shown.
    /// </summary>
    protected override Zone MakeNewZone() => new Zone_Delivery(Find.CurrentMap.zoneManager);
}

public class Designator_ZoneAdd_Delivery_Expand : Designator_ZoneAdd_Delivery
{
    public Designator_ZoneAdd_Delivery_Expand()
    {
        defaultLabel = "DesignatorZoneExpand".Translate();
        hotKey = KeyBindingDefOf.Misc6;
    }
}
