using System;
using System.Linq;
using HarmonyLib;
using Verse;
using RimWorld;
using UnityEngine;
namespace MineRa
{
    /// <summary>
    /// Who is performing the delivery attempt, so the filter and the placement can tell a quest reward from
    /// everything else. One context value for the rewards case.
    /// </summary>
    public sealed class DeliveryContext
    {
        /// <summary>
        /// The only instance; the constructor is private, so sources are compared by reference or
        /// by Source.
        /// </summary>
        public static readonly DeliveryContext QuestRewards = new DeliveryContext(DeliverySource.Rewards, "Quest reward delivery");

        /// <summary>
        /// The delivery being placed on this thread, or null.
        /// </summary>
        [ThreadStatic]
        public static DeliveryContext Current;

        public readonly DeliverySource Source;
        public readonly string LogKey;

        private DeliveryContext(DeliverySource source, string logKey)
        {
            Source = source;
            LogKey = logKey;
        }

        /// <summary>Whether the zone routing applies: the source is rewards and the player keeps reward routing on.</summary>
        public bool Enabled
        {
            // Any other source is off here whatever the settings say.
            get { return Source == DeliverySource.Rewards && MineRaMod.S.routeRewards; }
        }
    }

    /// <summary>
    /// The default filter of delivery zones, and the test for things that are never routed.
    /// </summary>
    public static class DeliveryFilters
    {
        private static ThingFilter parent;

        /// <summary>
        /// The filter new zones and zones without one are based on: everything storable except corpses and
        /// wastepacks. Built once.
        /// </summary>
        public static ThingFilter Parent
        {
            get
            {
                // Built on first use, which must come after defs are loaded so the categories
                // exist.
                if (parent == null)
                {
                    ThingFilter p = ThingFilter.CreateOnlyEverStorableThingFilter();
                    // Null checks guard against DefOf fields left unset when the def is absent.
                    if (ThingCategoryDefOf.Corpses != null)
                        p.SetAllow(ThingCategoryDefOf.Corpses, false);
                    if (ThingDefOf.Wastepack != null)
                        p.SetAllow(ThingDefOf.Wastepack, false);
                    parent = p;
                }
                return parent;
            }
        }

        /// <summary>
        /// A fresh filter that allows everything <see cref="Parent"/> allows.
        /// </summary>
        public static ThingFilter NewDefaultFilter()
        {
            ThingFilter filter = new ThingFilter();
            // Allows everything in Parent; the result shares no state with Parent, so editing it
            // leaves the default intact.
            filter.SetAllowAll(Parent);
            return filter;
        }

        /// <summary>
        /// True for a thing whose inner container holds a pawn or a corpse.
        /// </summary>
        public static bool HoldsPawn(Thing thing)
        {
            ThingOwner owner = thing != null ? thing.TryGetInnerInteractableThingOwner() : null;
            if (owner == null) return false;
            // Looks one level deep only; a pawn held further down is not seen.
            for (int i = 0; i < owner.Count; i++)
                if (owner[i] is Pawn || owner[i] is Corpse) return true;
            return false;
        }

        /// <summary>
        /// True for things that are never routed: nothing at all, pawns, corpses and wastepacks. Minified things
        /// are looked through to their inner thing.
        /// </summary>
        public static bool NeverRouted(Thing thing)
        {
            if (thing == null) return true;
            // inner is never null here, as GetInnerIfMinified returns the thing itself when it is
            // not minified.
            Thing inner = thing.GetInnerIfMinified();
            return inner is Pawn || inner is Corpse || thing is Pawn || thing is Corpse
                || (ThingDefOf.Wastepack != null && inner.def == ThingDefOf.Wastepack);
        }
    }
}
