using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Verse;
using RimWorld;
using UnityEngine;
namespace MineRa
{
    /// <summary>
    /// Gathers the things placed into delivery zones during a purchase made from a trader caravan, so the player
    /// gets one message naming the zone the new goods went to. A thread's batch, ended by a Harmony finalizer so
    /// an exception cannot leave it open.
    /// </summary>
    public static class CaravanDeliveries
    {
        /// <summary>
        /// Per thread, so purchases on another thread never join this thread's batch.
        /// </summary>
        [ThreadStatic] private static Batch current;

        /// <summary>The batch open on this thread, or null.</summary>
        public static Batch Current
        {
            get { return current; }
        }

        /// <summary>Opens a batch; <see cref="End"/> with the returned value closes it.</summary>
        public static Batch Begin()
        {
            // The new batch keeps the open one as previous, so nested Begin calls form a stack.
            return current = new Batch(current);
        }

        /// <summary>
        /// Closes <paramref name="batch"/> and sends its message. When it is the open batch, the batch it was
        /// opened inside becomes the open one again.
        /// </summary>
        public static void End(Batch batch)
        {
            // Postfix and finalizer both call End; the ended flag makes the second call do
            // nothing, so the message is sent once.
            if (batch == null || batch.ended) return;
            batch.ended = true;
            // When an inner batch is still open, current is left as it is; this batch is ended and
            // sent anyway.
            if (ReferenceEquals(current, batch)) current = batch.previous;
            Send(batch);
        }

        /// <summary>
        /// Records <paramref name="pieces"/> into the open batch, or into a batch of its own that is sent at
        /// once when no batch is open. The list belongs to the caller and can be cleared the moment this returns.
        /// </summary>
        public static void Record(List<DeliveryRouter.PlacedPiece> pieces)
        {
            if (pieces == null || pieces.Count == 0) return;
            Batch b = current;
            // An ended batch still left as current counts as closed, so pieces are never added
            // after its message.
            bool own = b == null || b.ended;
            if (own) b = new Batch(null);
            for (int i = 0; i < pieces.Count; i++) b.Add(pieces[i]);
            if (own) Send(b);
        }

        /// <summary>What the message for <paramref name="zones"/> says, or null with no zone in it.</summary>
        public static string MessageText(IReadOnlyList<Zone_Delivery> zones, bool nextToZone = false)
        {
            if (zones == null || zones.Count == 0) return null;
            // The "next to" wording is used only with a single zone; several zones get the count
            // message.
            if (zones.Count == 1) return (nextToZone ? "MineRa_CaravanGoodsNextToZone" : "MineRa_CaravanGoodsInZone").Translate(zones[0].label.Named("ZONE"));
            return "MineRa_CaravanGoodsInZones".Translate(zones.Count.Named("COUNT"));
        }

        private static void Send(Batch batch)
        {
            try
            {
                // With the message setting off, nothing is sent but the batch is still closed by
                // End.
                if (batch.zones.Count == 0 || !MineRaMod.S.caravanMessage) return;
                List<Thing> things = new List<Thing>();
                for (int i = 0; i < batch.things.Count; i++)
                {
                    Thing thing = batch.things[i];
                    // Things no longer on a map are dropped so the message never points at them.
                    if (thing != null && thing.Spawned && !things.Contains(thing)) things.Add(thing);
                }
                string text = MessageText(batch.zones, batch.OnlyNextToZone);
                if (text.NullOrEmpty()) return;
                // With no spawned thing left the message still shows, only without a target to
                // jump to.
                Messages.Message(text, things.Count > 0 ? new LookTargets(things) : LookTargets.Invalid, MessageTypeDefOf.NeutralEvent, true);
            }
            catch (Exception e)
            {
                ZonesLog.Once("Caravan delivery message", e);
            }
        }

        /// <summary>One run of caravan purchases: the delivery zones that received the goods, in order.</summary>
        public sealed class Batch
        {
            internal readonly Batch previous;
            internal bool ended;
            internal readonly List<Zone_Delivery> zones = new List<Zone_Delivery>();
            /// <summary>
            /// Zones that got at least one piece inside them; OnlyNextToZone reads this set.
            /// </summary>
            internal readonly HashSet<Zone_Delivery> inside = new HashSet<Zone_Delivery>();
            internal readonly List<Thing> things = new List<Thing>();

            internal Batch(Batch previous)
            {
                this.previous = previous;
            }

            /// <summary>The delivery zones the goods went to, in the order they were first used.</summary>
            public IReadOnlyList<Zone_Delivery> Zones { get { return zones; } }

            /// <summary>True when all goods went to one zone and none of them went inside it, only next to it.</summary>
            public bool OnlyNextToZone { get { return zones.Count == 1 && !inside.Contains(zones[0]); } }

            internal void Add(DeliveryRouter.PlacedPiece piece)
            {
                if (piece.Zone == null) return;
                if (!zones.Contains(piece.Zone)) zones.Add(piece.Zone);
                if (!piece.NextToZone) inside.Add(piece.Zone);
                // A thing recorded twice, as in a split stack, is listed once.
                if (piece.Thing != null && !things.Contains(piece.Thing)) things.Add(piece.Thing);
            }
        }
    }
}
