using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// <summary>
    /// Currency promises: a deal names one item, and a count of it is paid out when a room, a floor or the halls are finished.
    /// The Carver's deal names the run's rune instead. The currency is drawn from a pool that grows with the level.
    /// </summary>
    public static class HallsBoons
    {
        public sealed class Currency { public string Id; public float Weight; public int Tier; public int Base; public int MinLevel; }

        // Currencies added to the catalog's pool: id, weight, tier, base count and the level they unlock at.
        private static readonly (string Id, float Weight, int Tier, int Base, int MinLevel)[] Extra =
        {
            ("PT_AzuriteDust", 600, 1, 10, 0), ("PT_Azurite", 300, 2, 3, 0),
            ("PT_CorruptedAzuriteDust", 120, 3, 10, 19), ("PT_CorruptedAzurite", 60, 4, 2, 19),
            ("PT_DivineAzuriteDust", 40, 4, 5, 43), ("PT_DivineAzurite", 20, 5, 2, 43),
        };

        /// <summary>The currencies a deal may name at this level: the catalog's first, then the extra ones.</summary>
        public static List<Currency> Pool(int level)
        {
            var list = new List<Currency>();
            foreach (var c in LootCatalog.Currency)
                if (c != null && !string.IsNullOrEmpty(c.Id) && c.Weight > 0 && level >= c.MinLevel && level <= c.MaxLevel
                    && LootDrops.ItemPrefab(c.Id) != null)
                    list.Add(new Currency { Id = c.Id, Weight = c.Weight / Mathf.Max(1, c.Tier), Tier = c.Tier, Base = Mathf.Max(1, c.StackMax), MinLevel = c.MinLevel });
            foreach (var e in Extra)
                if (level >= e.MinLevel && list.All(x => x.Id != e.Id) && LootDrops.ItemPrefab(e.Id) != null)
                    list.Add(new Currency { Id = e.Id, Weight = e.Weight / e.Tier, Tier = e.Tier, Base = e.Base, MinLevel = e.MinLevel });
            return list;
        }

        /// <summary>Rolls one currency of the pool by weight.</summary>
        public static string Draw(int level, System.Random rng)
        {
            var pool = Pool(level);
            float tot = pool.Sum(c => c.Weight);
            if (tot <= 0) return "";
            double r = rng.NextDouble() * tot;
            // Walks the cumulative weights; the fallback after the loop covers float rounding
            // leaving r slightly above zero at the end.
            foreach (var c in pool) { r -= c.Weight; if (r <= 0) return c.Id; }
            return pool[pool.Count - 1].Id;
        }

        /// <summary>The promises that pay out currency.</summary>
        public static bool IsCurrency(Bonus b) => b == Bonus.PromiseRoom || b == Bonus.PromiseFloor || b == Bonus.PromiseHalls;

        /// <summary>The count paid for a currency: its base count, scaled by the bonus and the multiplier, never less than one.</summary>
        public static int Amount(string currency, Bonus b, int mult)
        {
            // Looks the catalog up by id whatever its level range, and asks the pool for the widest
            // level so every extra currency can be found by id; an unknown id falls back to a base count of one.
            var cat = LootCatalog.Currency.FirstOrDefault(x => x != null && x.Id == currency && x.Weight > 0 && LootDrops.ItemPrefab(x.Id) != null);
            var pool = Pool((1 << 30) - 1);
            var c = pool.FirstOrDefault(x => x.Id == currency);
            int amt = cat != null ? Mathf.Max(1, cat.StackMax) : c != null ? c.Base : 1;
            return Mathf.Max(1, Mathf.RoundToInt(amt * HallsDefs.Of(b).PerNow * mult));
        }

        /// <summary>What a deal names: the rune for the Carver, a drawn currency for a promise, else nothing.</summary>
        internal static string ParamFor(Bonus b, Offers.Ctx c, System.Random rng)
            => b == Bonus.CarverGift ? c.Rune : IsCurrency(b) ? Draw(c.Level, rng) : "";

        /// <summary>
        /// A currency promise is allowed only while the pool at this level is not empty; the treasury gate is never offered.
        /// </summary>
        internal static bool Allowed(Bonus b, Offers.Ctx c, Ledger led) =>
            IsCurrency(b) ? Pool(c.Level).Count > 0
            : b == Bonus.TreasuryOpenGate ? false
            : true;

        /// <summary>When a bonus pays, as text.</summary>
        public static string When(Bonus b)
        {
            switch (HallsDefs.Of(b).Pay)
            {
                case PayAt.Room:  return L.Id("enc.halls.pay.room",  "every finished room");
                case PayAt.Floor: return L.Id("enc.halls.pay.floor", "this floor");
                case PayAt.Halls: return L.Id("enc.halls.pay.halls", "the end of the halls");
                case PayAt.Death: return L.Id("enc.halls.pay.death", "on death");
                default:          return L.Id("enc.halls.pay.always", "while in force");
            }
        }

        /// <summary>The value of a bonus among the run's deals in force, 0 without a valid run.</summary>
        public static float Get(HallsRun run, Bonus b) => run != null && run.Valid ? new Ledger(run.DealsInForce).Get(b) : 0f;

        // ------------------- PAYMENTS ------------------------------------------------------

        private const string Paid = "h.paid";
        private static bool Once(HallsRun run, string ev)
        {
            var z = run.Z;
            // Paid events are stored as one '|'-joined string on the run's data, so an event id
            // containing '|' would be split into two entries and never match.
            var done = z.GetString(Paid, "").Split(new[] { '|' }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (done.Contains(ev)) return false;
            done.Add(ev);
            // Only the last 200 events are kept, so an event older than that would pay again if it
            // came back.
            z.Set(Paid, string.Join("|", done.Skip(Math.Max(0, done.Count - 200)))); // keeps the last 200 events
            return true;
        }

        /// <summary>
        /// Every payout is appended here and nothing in this class ever clears it.
        /// </summary>
        public static readonly List<(string When, string Item, int Count)> Log = new List<(string When, string Item, int Count)>();

        private static void Drop(HallsRun run, Vector3 at, string id, int n, string when)
        {
            GameObject prefab = LootDrops.ItemPrefab(id);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || n <= 0) return;
            int left = n;
            var items = new List<ItemDrop.ItemData>();
            while (left > 0)
            {
                var item = drop.m_itemData.Clone();
                item.m_dropPrefab = prefab;
                // Splits the count into stacks no larger than the item's max stack: 25 with a max
                // of 10 gives 10, 10 and 5.
                item.m_stack = Mathf.Min(left, Mathf.Max(1, item.m_shared.m_maxStackSize));
                left -= item.m_stack;
                items.Add(item);
            }
            // Raised 0.6 above the spot so the items do not spawn inside the floor.
            LootDrops.SpawnFresh(at + Vector3.up * 0.6f, items);
            HallsRun.Fx("vfx_spawn_small", at);
            run.Broadcast(HallsRun.FxKind.Message, Vector3.zero, 0f, 4f,
                "promise-paid:" + Localization.instance.Localize(drop.m_itemData.m_shared.m_name) + " x" + n, 0);
            Log.Add((when, id, n));
        }

        /// <summary>
        /// Pays every room promise once per event, at the room's spot.
        /// </summary>
        internal static void OnRoom(HallsRun run, int node, string eventId)
        {
            if (!Once(run, "room:" + eventId)) return;
            Vector3 at = RoomSpot(run, node);
            // A promise whose drawn currency was empty or has no prefab drops nothing, since Drop
            // returns early.
            foreach (var d in run.DealsInForce) if (d.Bonus == Bonus.PromiseRoom) Drop(run, at, d.Param, Amount(d.Param, d.Bonus, 1), "room");
        }

        internal static void OnFloor(HallsRun run, int node, int floor, bool last)
        {
            // The floor payout and the halls payout are guarded apart, so a repeated call on the
            // last floor pays neither twice.
            if (Once(run, "floor:" + floor))
            {
                Layout boss = run.LayoutAt(HallsRooms.Kind.Boss, Trial.Boss, node);
                // Pays at the boss room's chest anchor, falling back to its boss anchor and then
                // to a point 20 ahead.
                Vector3 at = run.World(HallsRun.RoomAt, boss.Anchor("chest", boss.Anchor("boss", new Vector3(0f, 0f, 20f))));
                // The last floor pays double while that bonus is in force.
                int mult = last && Get(run, Bonus.LastFloorDouble) > 0 ? 2 : 1;
                foreach (var d in run.DealsInForce) if (d.Bonus == Bonus.PromiseFloor) Drop(run, at, d.Param, Amount(d.Param, d.Bonus, mult), "floor");
            }
            if (last && Once(run, "halls"))
            {
                Vector3 at = run.World(HallsRun.TreasuryAt,
                    run.LayoutOf(HallsRooms.Kind.Treasury, Trial.Treasury).Anchor("portal", new Vector3(0f, 0f, 10f)) + Vector3.back * 2f);
                foreach (var d in run.DealsInForce) if (d.Bonus == Bonus.PromiseHalls) Drop(run, at, d.Param, Amount(d.Param, d.Bonus, 1), "halls");
            }
        }

        internal static void OnFail(HallsRun run)
        {
            float keep = Get(run, Bonus.KeepOnDeath);
            // The once-guard is checked only after the keep value, so a run without the bonus does
            // not use up its "fail" event.
            if (keep <= 0 || !Once(run, "fail")) return;
            // Seeded from the run id, so the same run always makes the same roll and picks the
            // same deal.
            var rng = new System.Random(LootDrops.SeedOf(run.Id + ":fail"));
            // keep is a chance: at 0.25 the refund happens on a quarter of runs, and at 1 or more
            // always.
            if (rng.NextDouble() >= keep) return;
            var paid = run.DealsInForce.Where(d => IsCurrency(d.Bonus) && !string.IsNullOrEmpty(d.Param)).ToList();
            // One currency deal, picked by the seeded roll, is paid back at the start.
            if (paid.Count == 0) return;
            // The same seeded generator picks the deal after the chance roll, so the choice is
            // fixed per run too.
            var deal = paid[rng.Next(paid.Count)];
            Drop(run, run.StartSpawn, deal.Param, Amount(deal.Param, deal.Bonus, 1), "fail");
        }

        /// <summary>Where a room pays: its chest anchor, else a little short of its exit.</summary>
        internal static Vector3 RoomSpot(HallsRun run, int node)
        {
            var layout = run.LayoutAt(run.KindAt(node), run.Route[node].Trial, node);
            // The exit fallback steps 3 back so the drop lands in the room rather than in the
            // doorway.
            Vector3 local = layout.AnchorsOf("chest").Count > 0 ? layout.Anchor("chest", Vector3.zero)
                            : layout.Anchor("exit", new Vector3(0f, 0f, 20f)) + Vector3.back * 3f;
            return run.World(HallsRun.RoomAt, local);
        }
    }
}
