using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Verse;
using RimWorld;
using UnityEngine;
namespace MineRa
{
    /// <summary>
    /// The mod options: which pieces of the mod are on, and how far the overflow search may go. Saved by
    /// RimWorld with everything else.
    /// </summary>
    public class MineRaSettings : ModSettings
    {
        /// <summary>
        /// Master switch for the delivery zones; the other options each gate one routing path or
        /// feature.
        /// </summary>
        public bool deliveryZones = true;
        public bool routeOrbital = true;
        public bool routeRewards = true;

        /// <summary>
        /// When on, goods that do not fit in a zone may be placed within OverflowRadiusClamped
        /// cells of it.
        /// </summary>
        public bool overflowNearZone = true;
        public int overflowRadius = DefaultOverflowRadius;

        /// <summary>A trader caravan camps at a Zone_Delivery that has the camp option on.</summary>
        public bool campAtZones = true;

        /// <summary>Purchases the player buys from a trader caravan go into a matching zone.</summary>
        public bool routeCaravan = true;

        /// <summary>Caravan purchases that go to a zone also show the "in the X zone" message.</summary>
        public bool caravanMessage = true;

        /// <summary>The trade ship hint has been shown once.</summary>
        public bool tradeShipsHintShown;

        /// <summary>
        /// The default of overflowRadius, used by its field initializer, so Reset and the scribe
        /// default both stand for it.
        /// </summary>
        public const int DefaultOverflowRadius = 16;
        public const int MinOverflowRadius = 5;
        public const int MaxOverflowRadius = 30;

        /// <summary>Overflow radius clamped to the slider bounds (also on legacy negative saves).</summary>
        public int OverflowRadiusClamped
        {
            get
            {
                // Example: a stored 40 reads as 30, and a stored -3 reads as 5.
                return Mathf.Clamp(overflowRadius, MinOverflowRadius, MaxOverflowRadius);
            }
        }

        public override void ExposeData()
        {
            base.ExposeData();
            // Each default here matches the field initializer, so a key absent from an older
            // settings file loads as a fresh default.
            Scribe_Values.Look(ref deliveryZones, "deliveryZones", true);
            Scribe_Values.Look(ref routeOrbital, "routeOrbital", true);
            Scribe_Values.Look(ref routeRewards, "routeRewards", true);
            Scribe_Values.Look(ref overflowNearZone, "overflowNearZone", true);
            Scribe_Values.Look(ref overflowRadius, "overflowRadius", DefaultOverflowRadius);
            Scribe_Values.Look(ref campAtZones, "campAtZones", true);
            Scribe_Values.Look(ref routeCaravan, "routeCaravan", true);
            Scribe_Values.Look(ref caravanMessage, "caravanMessage", true);
            Scribe_Values.Look(ref tradeShipsHintShown, "tradeShipsHintShown", false);
            // Clamped on load and on save, so an out-of-range value on disk is corrected and never
            // written back.
            if (Scribe.mode == LoadSaveMode.PostLoadInit || Scribe.mode == LoadSaveMode.Saving)
                overflowRadius = Mathf.Clamp(overflowRadius, MinOverflowRadius, MaxOverflowRadius);
        }

        public void Reset()
        {
            // A fresh instance supplies the defaults, so Reset follows any change to the field
            // initializers without a second list of values.
            MineRaSettings s = new MineRaSettings();
            deliveryZones = s.deliveryZones;
            routeOrbital = s.routeOrbital;
            routeRewards = s.routeRewards;
            overflowNearZone = s.overflowNearZone;
            overflowRadius = s.overflowRadius;
            campAtZones = s.campAtZones;
            routeCaravan = s.routeCaravan;
            caravanMessage = s.caravanMessage;
            // tradeShipsHintShown is not reset.
        }
    }

    /// <summary>The mod record: owner of the settings window and holder of the active settings.</summary>
    public class MineRaMod : Mod
    {
        /// <summary>The active settings. Assigned from <see cref="MineRaMod"/>'s constructor; the patches
        /// read it when they run, always after RimWorld has built the mod's settings.</summary>
        public static MineRaSettings Settings;

        /// <summary>
        /// Built lazily and kept, so repeated reads before the constructor runs all see the same
        /// object.
        /// </summary>
        private static MineRaSettings fallback;

        /// <summary>
        /// The settings the patches see. <see cref="Settings"/> is filled in by the mod constructor; before that,
        /// a fallback with the default values is used.
        /// </summary>
        public static MineRaSettings S
        {
            // Never returns null; changes made to the fallback are lost once Settings is assigned.
            get { return Settings ?? fallback ?? (fallback = new MineRaSettings()); }
        }

        public MineRaMod(ModContentPack content) : base(content)
        {
            // Kept so the static SaveSettings can call WriteSettings on this mod.
            instance = this;
            Settings = GetSettings<MineRaSettings>();
        }

        private static MineRaMod instance;

        /// <summary>Writes the settings to disk, unless a save or load is in progress. Errors are logged once.</summary>
        public static void SaveSettings()
        {
            try
            {
                // Writing while Scribe is mid-save or mid-load would interfere with that pass, so
                // the write is skipped then.
                if (Scribe.mode == LoadSaveMode.Inactive) instance?.WriteSettings();
            }
            catch (Exception e)
            {
                ZonesLog.Once("Writing the mod settings", e);
            }
        }

        public override string SettingsCategory()
        {
            return "MineRa";
        }

        public override void DoSettingsWindowContents(Rect inRect)
        {
            // Works on the live object, so every change takes effect at once and is written when
            // the window closes.
            MineRaSettings s = Settings;
            Listing_Standard list = new Listing_Standard();
            list.maxOneColumn = true;
            list.Begin(inRect);
            list.CheckboxLabeled("MineRa_SettingDeliveryZones".Translate(), ref s.deliveryZones, "MineRa_SettingDeliveryZonesTip".Translate());
            list.CheckboxLabeled("MineRa_SettingRouteOrbital".Translate(), ref s.routeOrbital, "MineRa_SettingRouteOrbitalTip".Translate());
            list.CheckboxLabeled("MineRa_SettingRouteRewards".Translate(), ref s.routeRewards, "MineRa_SettingRouteRewardsTip".Translate());
            list.CheckboxLabeled("MineRa_SettingOverflowNearZone".Translate(), ref s.overflowNearZone, "MineRa_SettingOverflowNearZoneTip".Translate());
            if (s.overflowNearZone)
            {
                // The label and the starting value use the clamped radius, so an old out-of-range
                // value shows inside the bounds.
                s.overflowRadius = Mathf.RoundToInt(list.SliderLabeled(
                    "MineRa_SettingOverflowRadius".Translate(s.OverflowRadiusClamped),
                    s.OverflowRadiusClamped,
                    MineRaSettings.MinOverflowRadius,
                    MineRaSettings.MaxOverflowRadius,
                    0.6f,
                    "MineRa_SettingOverflowRadiusTip".Translate()));
                // Keeps the stored field inside the bounds even if the rounded slider value falls
                // outside them.
                s.overflowRadius = Mathf.Clamp(s.overflowRadius, MineRaSettings.MinOverflowRadius, MineRaSettings.MaxOverflowRadius);
            }
            list.GapLine();
            list.CheckboxLabeled("MineRa_SettingRouteCaravan".Translate(), ref s.routeCaravan, "MineRa_SettingRouteCaravanTip".Translate());
            list.CheckboxLabeled("MineRa_SettingCaravanMessage".Translate(), ref s.caravanMessage, "MineRa_SettingCaravanMessageTip".Translate());
            list.CheckboxLabeled("MineRa_SettingCampAtZones".Translate(), ref s.campAtZones, "MineRa_SettingCampAtZonesTip".Translate());
            list.Gap();
            // Reset leaves tradeShipsHintShown alone, so the hint is not shown again.
            if (list.ButtonText("MineRa_SettingsReset".Translate()))
                s.Reset();
            list.End();
        }
    }

    /// <summary>
    /// Applies the Harmony patches one class at a time, so a patch that fails is reported in the log instead of
    /// breaking every patch in the assembly.
    /// </summary>
    [StaticConstructorOnStartup]
    public static class MineRaStartup
    {
        public const string HarmonyId = "solvitro.zones";
        /// <summary>
        /// One Harmony id for every patch class, so all of them can be found or removed together.
        /// </summary>
        public static readonly Harmony Harmony = new Harmony(HarmonyId);
        public static readonly List<string> FailedPatches = new List<string>();

        static MineRaStartup()
        {
            int applied = 0;
            foreach (Type type in typeof(MineRaStartup).Assembly.GetTypes())
            {
                // Only classes carrying [HarmonyPatch] are processed; helper classes are skipped.
                if (!type.IsDefined(typeof(HarmonyPatch), false)) continue;
                try
                {
                    // Each class is patched on its own, so one failure leaves the patches of the
                    // other classes in place.
                    Harmony.CreateClassProcessor(type).Patch();
                    applied++;
                }
                catch (Exception e)
                {
                    // The names are kept so the count and the names of failed patches stay
                    // available after startup.
                    FailedPatches.Add(type.Name);
                    Log.Error("[MineRa] Patch " + type.Name + " failed: " + e);
                }
            }
            Log.Message("[MineRa] " + applied + " patches applied" + (FailedPatches.Count > 0 ? ", " + FailedPatches.Count + " failed" : ""));
        }
    }
}
