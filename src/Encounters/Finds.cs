using System;
using System.Collections.Generic;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Encounters
{
    // The walking traders Haldor, Hildir and the Bog Witch: their stock is
    // rolled per period and level and stored on the trader's ZDO.
    public static class Finds
    {
        public static bool IsHaldor(Trader t)
        {
            if (t == null) return false;
            if (t.m_name != "$npc_haldor" && t.m_name != "$npc_hildir"
                && t.m_name != "$npc_bogwitch") return false;
            // A stall with its own catalog is not one of the walking traders.
            return t.GetComponent<RagnStall>() == null;
        }

        public const string PeriodKey = "pt.finds.period";
        public const string LevelKey = "pt.finds.lvl";
        public const string ItemsKey = "pt.finds.items";
        public const string SoldKey = "pt.finds.sold";

        /// <summary>
        /// Prefab name hashes of the walking traders.
        /// </summary>
        internal static readonly HashSet<int> Prefabs = new HashSet<int>
            { "Haldor".GetStableHashCode(), "Hildir".GetStableHashCode(),
              "BogWitch".GetStableHashCode() };

        private static double Now => ZNet.instance != null
            ? ZNet.instance.GetTimeSeconds() : 0d;
        private static double DayLength => EnvMan.instance != null
            ? EnvMan.instance.m_dayLengthSec : 1200d;
        /// <summary>
        /// At least one day, so the period division never divides by zero.
        /// </summary>
        private static int Days => Mathf.Max(1,
            Mathf.RoundToInt(Tunables.Of("finds.days")));

        // The period is the day count divided by the period length, shifted
        // by the trader's renew counter.
        public static int PeriodNow(ZDO z)
        {
            // With 3-day periods and an elapsed time of 7.5 days, day 7 gives period 2; a renew
            // counter of 1 makes it 3.
            return (int)(Now / DayLength) / Days + (z != null
                ? z.GetInt("pt.merch.renew", 0) : 0);
        }

        public static float DaysLeft()
        {
            double day = Now / DayLength;
            // With Days 3 and day 7.5: the next start is (7/3+1)*3 = 9, leaving 1.5 days.
            int start = ((int)day / Days + 1) * Days;
            return (float)(start - day);
        }

        // The level follows the trader's position.
        public static int LevelFor(ZDO z)
        {
            return z == null ? 1 : Encounter.LevelAt(z.GetPosition());
        }

        public static List<string> Items(ZDO z)
        {
            string raw = z != null ? z.GetString(ItemsKey, "") : "";
            if (raw.Length == 0) return new List<string>();
            // Entries are comma-separated, so a packed item must not contain a comma.
            return new List<string>(raw.Split(','));
        }

        public static string[] Sold(ZDO z, int n)
        {
            string raw = z != null ? z.GetString(SoldKey, "") : "";
            // An empty string splits to one empty entry; missing slots are padded with "" to
            // length n.
            string[] have = raw.Split(',');
            var r = new string[n];
            for (int i = 0; i < n; i++)
                r[i] = i < have.Length ? have[i] : "";
            return r;
        }

        public static void SetSold(ZDO z, string[] sold)
        {
            z.Set(SoldKey, string.Join(",", sold));
        }

        // True when the stored stock belongs to the current period and is
        // not empty.
        public static bool Current(ZDO z)
        {
            // An empty stored list counts as stale, so it is rolled again.
            return z != null && z.GetInt(PeriodKey, -1) == PeriodNow(z)
                && Items(z).Count > 0;
        }

        // Rolls the stock for a trader, period and level: each item is a
        // unique from a category's list or a magic or rare base item.
        public static List<ItemDrop.ItemData> Make(ZDOID haldor, int period,
            int level, Vector3 pos, string biome)
        {
            // The seed comes from the trader id and the period, so every client rolls the same
            // stock for the same period.
            var rng = new System.Random(
                LootDrops.SeedOf("finds:" + haldor.UserID + ":" + haldor.ID
                    + ":" + period));
            LootDrops.Context ctx =
                Merchants.Ctx(null, "finds:" + period, pos, level, biome);
            var cats = new List<(Merchants.Cat, List<GameObject>,
                List<LootCatalog.EntryDef>)>();
            foreach (Merchants.Cat c in Merchants.Cats)
            {
                List<GameObject> bs = Merchants.Bases(c, null, level);
                // Categories with no base items at this level are left out.
                if (bs.Count > 0)
                    cats.Add((c, bs, Merchants.Uniques(c, ctx)));
            }
            var items = new List<ItemDrop.ItemData>();
            // With no usable category the stock is empty and NoneAtLevel is set by the caller.
            if (cats.Count == 0) return items;
            int lo = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("finds.count-min")));
            // hi is never below lo, and both are at least one.
            int hi = Mathf.Max(lo, Mathf.RoundToInt(Tunables.Of("finds.count-max")));
            // Next's upper bound is exclusive, hence hi + 1.
            int count = rng.Next(lo, hi + 1);
            double pUnique = Tunables.Of("finds.unique");
            double pRare = Tunables.Of("finds.rare");
            // At most count * 4 tries, so failed materializations cannot loop forever.
            for (int i = 0; items.Count < count && i < count * 4; i++)
            {
                var (cat, bases, uniques) = cats[rng.Next(cats.Count)];
                LootDrops.Reward rw = null;
                // A unique is tried first; without one, or if it fails, a magic or rare base is
                // used.
                if (uniques.Count > 0 && rng.NextDouble() < pUnique)
                    rw = LootDrops.UniqueOf(uniques, rng);
                if (rw == null)
                    rw = new LootDrops.Reward
                        { Prefab = bases[rng.Next(bases.Count)],
                          Gear = true,
                          Rarity = rng.NextDouble() < pRare
                              ? ItemRarity.Rare : ItemRarity.Magic };
                List<ItemDrop.ItemData> one =
                    LootDrops.Materialize(ctx, new List<LootDrops.Reward> { rw }, rng);
                if (one.Count > 0) items.Add(one[0]);
            }
            return items;
        }

        // The stock is rolled once per period and sent to the trader's owner;
        // a repeated request within a few seconds is ignored.
        private static float   offeredAt = -100f;
        private static int     offeredFor = -1;
        public  static bool    NoneAtLevel { get; private set; }

        // Forgets the last request so the next call rolls again.
        internal static void ForgetOffer()
        {
            offeredFor = -1;
            offeredAt = -100f;
            NoneAtLevel = false;
        }
        public static void EnsureStock(Trader haldor)
        {
            ZNetView v = haldor != null ? haldor.GetComponent<ZNetView>() : null;
            if (v == null || !v.IsValid()) return;
            ZDO z = v.GetZDO();
            int now = PeriodNow(z);
            // Stock for this period is already there.
            if (Current(z)) return;
            // A request for this period was just sent.
            if (offeredFor == now && Time.unscaledTime - offeredAt < 5f)
                return;
            offeredFor = now;
            offeredAt = Time.unscaledTime;

            int level = LevelFor(z);
            List<ItemDrop.ItemData> items = Make(z.m_uid, now, level,
                haldor.transform.position, Merchants.BiomeOf(
                    haldor.transform.position));
            NoneAtLevel = items.Count == 0;
            if (items.Count == 0)
            {
                LogOnce.Say("[Находки]", "пустой ассортимент на уровне "
                    + level, true);
                return;
            }

            var packed = new List<string>();
            foreach (ItemDrop.ItemData it in items)
                packed.Add(Merchants.Pack(it));
            // The owner keeps whichever stock arrives first; a later one is reported as "already
            // there".
            Merchants.Send(Merchants.Op.Stock, z.m_uid, Merchants.NewNonce(),
                now, level, string.Join(",", packed),
                (code, _) =>
                {
                    Plugin.Log?.LogInfo($"[Находки] ассортимент периода {now}, ур.{level}: "
                        + $"{items.Count} вещей - {(code == Merchants.Code.Ok ? "принят" : "уже есть")}");
                });
        }

        public static bool OpenTo(Player p, ItemDrop.ItemData it, int level)
        {
            return Merchants.OpenTo(p, it, level);
        }
    }
}
