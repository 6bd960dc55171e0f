using System.Linq;
using HarmonyLib;
using Verse;
using RimWorld;
using UnityEngine;
namespace MineRa
{
    /// <summary>
    /// Holds the settings copied from one delivery zone so they can be pasted into another: the filter, the
    /// priority, what the zone accepts and the camp option.
    /// </summary>
    public static class DeliveryClipboard
    {
        private static ThingFilter filter;
        private static bool campHere;
        private static bool copied;

        /// <summary>Whether a zone is copied.</summary>
        public static bool HasCopy
        {
            get { return copied; }
        }

        public static void Copy(Zone_Delivery zone)
        {
            if (zone == null) return;
            // One filter is reused for every copy, so copying another zone overwrites it.
            if (filter == null) filter = new ThingFilter();
            if (zone.filter != null) filter.CopyAllowancesFrom(zone.filter);
            else filter.CopyAllowancesFrom(DeliveryFilters.NewDefaultFilter());
            priority = zone.priority;
            acceptOrbital = zone.acceptOrbital;
            acceptRewards = zone.acceptRewards;
            acceptCaravan = zone.acceptCaravan;
            campHere = zone.campHere;
            copied = true;
        }

        /// <summary>Applies the copied filter, priority, acceptance and camp settings to a zone.</summary>
        public static void PasteInto(Zone_Delivery zone)
        {
            if (zone == null || !copied) return;
            // A zone without a filter is given one, so it holds the pasted allowances.
            if (zone.filter == null) zone.filter = new ThingFilter();
            if (filter != null) zone.filter.CopyAllowancesFrom(filter);
            zone.priority = priority;
            zone.acceptOrbital = acceptOrbital;
            zone.acceptRewards = acceptRewards;
            zone.acceptCaravan = acceptCaravan;
            zone.campHere = campHere;
        }

        /// <summary>
        /// Defaults here are read only once copied is true, since PasteInto returns early
        /// otherwise.
        /// </summary>
        private static StoragePriority priority = StoragePriority.Normal;
        private static bool acceptOrbital = true;
        private static bool acceptRewards = true;
        private static bool acceptCaravan = true;
    }
}
