/*
 * Marks items as corrupted through a custom-data flag, treats a fixed set of jewels plus every
 * blight sigil as corrupted from birth, and applies one weighted random corruption outcome to an
 * item. Corrupt rolls an outcome with Pick, redirects outcomes the item cannot take to Reshape,
 * runs the matching helper on a decoded copy of the item's affixes, and then sets the flag unless
 * the outcome is Destroy. The static fields Forced and ForcedImp override the next roll once. Last
 * and LastDetail record the latest result for Said. Two Harmony patches stamp the flag on
 * born-corrupted items whenever an inventory changes and block upgrade crafting of corrupted
 * items.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    public static class ItemCorruption
    {
        /// <summary>
        /// Only the presence of this key in m_customData is checked; Set stores "1" as its value.
        /// </summary>
        public const string Key = "pt.corrupt";
        /// <summary>
        /// Holds an id from ImpIds, with a trailing "!" when the implicit replaced the item's base
        /// implicits.
        /// </summary>
        public const string ImplicitKey = "pt.corrupt.imp";

        /// <summary>
        /// Cache behind Born, built on first read; sigils added to ItemSockets.Sigils after that
        /// read are not included.
        /// </summary>
        private static HashSet<string> born;

        public const string TearId = "PT_Jewel_TearOfTheMistMother";

        /// <summary>
        /// Born-corrupted prefabs count as corrupted even before Settle has stamped the flag on
        /// them.
        /// </summary>
        public static bool Is(ItemDrop.ItemData it) =>
            it != null && ((it.m_customData != null && it.m_customData.ContainsKey(Key)) || BornCorrupted(it));

        public static void Set(ItemDrop.ItemData it)
        {
            if (it == null)
                return;
            if (it.m_customData == null)
                it.m_customData = new Dictionary<string, string>();
            it.m_customData[Key] = "1";
        }

        /// <summary>
        /// The match is by drop prefab name, so an item without a drop prefab is never born
        /// corrupted.
        /// </summary>
        public static bool BornCorrupted(ItemDrop.ItemData it) =>
            it?.m_dropPrefab != null && BornCorrupted(it.m_dropPrefab.name);

        public static bool BornCorrupted(string id) => id != null && Born.Contains(id);

        static HashSet<string> Born
        {
            get
            {
                if (born != null)
                    return born;
                HashSet<string> h = new HashSet<string>
                {
                    "PT_Jewel_HeartOfFallenRunes",
                    TearId,
                    "PT_Jewel_WombOfCorruption",
                };
                // Every sigil with Blight set is also corrupted from birth.
                foreach (ItemSockets.Sigil sigil in ItemSockets.Sigils)
                {
                    if (sigil.Blight)
                        h.Add(sigil.Id);
                }

                return born = h;
            }
        }

        /// <summary>
        /// Returns true only when it actually added the flag; null items, normal items and items
        /// that are already flagged give false.
        /// </summary>
        public static bool Settle(ItemDrop.ItemData it)
        {
            if (it == null || !BornCorrupted(it) || (it.m_customData != null && it.m_customData.ContainsKey(Key)))
                return false;
            Set(it);
            return true;
        }

        public static void TellCannotModify()
        {
            // When there is no local player, no message is shown.
            Character p = Player.m_localPlayer;
            p?.Message(MessageHud.MessageType.Center,
                L.Id("ui.corrupted.cannot-modify", "Corrupted items cannot be modified"));
        }

        /// <summary>
        /// Strips trailing "!" overwrite markers and maps the id to Imp by its index in ImpIds. For
        /// example, "socket!" becomes "socket", which is index 2, which gives Imp.Socket. Unknown
        /// ids and index 0 give None.
        /// </summary>
        public static Imp ImplicitOf(ItemDrop.ItemData it)
        {
            if (it?.m_customData == null || !it.m_customData.TryGetValue(ImplicitKey, out string id)
                                         || string.IsNullOrEmpty(id))
                return Imp.None;
            string v = id.TrimEnd('!');
            int i = Array.IndexOf(ImpIds, v);
            return i > 0 ? (Imp)i : Imp.None;
        }

        /// <summary>
        /// The "!" suffix is written by AddImplicit when the corruption replaced the base
        /// implicits.
        /// </summary>
        public static bool Overwrites(ItemDrop.ItemData it) =>
            it?.m_customData != null && it.m_customData.TryGetValue(ImplicitKey, out string id) && id != null
            && id.EndsWith("!");

        /// <summary>
        /// The bonus is the tunable rounded to the nearest integer, so a tunable of 2.4 gives +2.
        /// Any other implicit gives 0.
        /// </summary>
        public static int QualityBonus(ItemDrop.ItemData it) =>
            ImplicitOf(it) == Imp.Quality ? Mathf.RoundToInt(Tunables.Of("corrupt.imp-quality")) : 0;

        public static int ExtraSockets(ItemDrop.ItemData it) => ImplicitOf(it) == Imp.Socket ? 1 : 0;

        /// <summary>
        /// The multiplier is 1 plus the tunable, so 0.25 gives 1.25. It is 1 when the implicit is
        /// anything other than Sigils.
        /// </summary>
        public static float SigilMult(ItemDrop.ItemData it) =>
            ImplicitOf(it) == Imp.Sigils ? 1f + Tunables.Of("corrupt.imp-sigils") : 1f;

        /// <summary>
        /// Percentages are the tunables times 100, rounded, so 0.3 shows as 30%. Returns null when
        /// there is no implicit.
        /// </summary>
        public static string ImplicitLine(ItemDrop.ItemData it)
        {
            switch (ImplicitOf(it))
            {
                case Imp.Quality:
                    return string.Format(L.Id("corrupt.imp.quality", "+{0} to item quality level"),
                        QualityBonus(it));
                case Imp.Socket:
                    return L.Id("corrupt.imp.socket", "+1 sigil socket");
                case Imp.Affixes:
                    return string.Format(L.Id("corrupt.imp.affixes", "{0}% increased values of all affixes"),
                        Mathf.RoundToInt(Tunables.Of("corrupt.imp-affixes") * 100f));
                case Imp.Sigils:
                    return string.Format(L.Id("corrupt.imp.sigils", "{0}% more power of socketed sigils"),
                        Mathf.RoundToInt(Tunables.Of("corrupt.imp-sigils") * 100f));
                default:
                    return null;
            }
        }

        /// <summary>
        /// Pick casts the index in its weight array straight to Outcome, so these members must stay
        /// in the same order as those weights.
        /// </summary>
        public enum Outcome
        {
            Nothing,
            Reshape,
            Implicit,
            Tiers,
            Destroy,
            Fill,
            Transform
        }

        /// <summary>
        /// ImplicitOf casts an ImpIds index to Imp, so this order must match ImpIds.
        /// </summary>
        public enum Imp
        {
            None,
            Quality,
            Socket,
            Affixes,
            Sigils
        }

        /// <summary>
        /// Index 0 pairs with None, and ImplicitOf never returns that index.
        /// </summary>
        static readonly string[] ImpIds = { "", "quality", "socket", "affixes", "sigils" };

        /// <summary>
        /// The next Pick returns this outcome and clears it, ignoring allowDestroy; Corrupt can
        /// still redirect it to Reshape.
        /// </summary>
        public static Outcome? Forced;
        /// <summary>
        /// Used by the next AddImplicit only when it is in that item's pool; it is cleared after
        /// every AddImplicit either way.
        /// </summary>
        public static Imp ForcedImp;
        /// <summary>
        /// Said reads LastDetail to tell a Tiers shift up from one down.
        /// </summary>
        public static Outcome Last;
        public static string LastDetail = "";

        /// <summary>
        /// Makes a weighted roll where negative weights count as zero. For example, with weights 1,
        /// 2 and 1 the total is 4. A roll of r = 2.5 becomes 1.5 after the first weight and -0.5
        /// after the second, so index 1 is chosen. If every weight is zero, r stays at 0 and the
        /// result is Nothing.
        /// </summary>
        static Outcome Pick(System.Random rng, bool allowDestroy)
        {
            if (Forced.HasValue)
            {
                Outcome f = Forced.Value;
                Forced = null;
                return f;
            }

            float[] w =
            {
                Tunables.Of("corrupt.w.nothing"),
                Tunables.Of("corrupt.w.reshape"),
                Tunables.Of("corrupt.w.implicit"),
                Tunables.Of("corrupt.w.tiers"),
                allowDestroy ? Tunables.Of("corrupt.w.destroy") : 0f,
                Tunables.Of("corrupt.w.fill"),
                Tunables.Of("corrupt.w.transform"),
            };
            float n = 0f;
            foreach (float v in w)
                n += Mathf.Max(0f, v);
            double r = rng.NextDouble() * n;
            for (int i = 0; i < w.Length; i++)
            {
                r -= Mathf.Max(0f, w[i]);
                if (r < 0)
                    return (Outcome)i;
            }

            return Outcome.Nothing;
        }

        /// <summary>
        /// Items that are not gear cannot take Tiers, Implicit or Fill, and Fill only works below
        /// Rare; both cases become Reshape. Transform runs before the switch and falls back to
        /// Reshape if it changes nothing.
        /// </summary>
        public static Outcome Corrupt(ItemDrop.ItemData it, System.Random rng, bool allowDestroy = true)
        {
            // Cleared first so detail from the previous call never leaks into this result.
            LastDetail = "";
            Outcome o = Pick(rng, allowDestroy);
            // An item counts as gear if it has an affix envelope, or if it can have a rarity and
            // is not a special jewel.
            bool gear = GearEnvelope.Of(it) != null || (Rarity.CanHave(it) && !Jewels.IsSpecial(it));
            if (!gear && (o == Outcome.Tiers || o == Outcome.Implicit || o == Outcome.Fill))
                o = Outcome.Reshape;
            if (o == Outcome.Fill && Rarity.Of(it) >= ItemRarity.Rare)
                o = Outcome.Reshape;
            if (o == Outcome.Transform && !Transform(it, rng))
                o = Outcome.Reshape;
            switch (o)
            {
                case Outcome.Reshape:
                    Reshape(it, rng);
                    break;
                case Outcome.Implicit:
                    AddImplicit(it, rng);
                    break;
                case Outcome.Tiers:
                    ShiftTiers(it, rng);
                    break;
                case Outcome.Fill:
                    // The text returned by FillToRare becomes the detail.
                    LastDetail = LootRoller.FillToRare(it, rng) + " added";
                    break;
            }

            // Destroy runs no helper and does not set the flag; Nothing still sets the flag.
            if (o != Outcome.Destroy)
                Set(it);

            // Runs for every outcome, including Destroy.
            ItemAffixes.Invalidate(it);
            Last = o;
            return o;
        }

        /// <summary>
        /// The Tiers text depends on LastDetail, so call this after Corrupt and before the next
        /// Corrupt.
        /// </summary>
        public static string Said(Outcome o)
        {
            switch (o)
            {
                case Outcome.Reshape: return L.Id("corrupt.out.reshape", "The corruption warped its properties");
                case Outcome.Implicit: return L.Id("corrupt.out.implicit", "The corruption left its mark");
                case Outcome.Tiers:
                    return LastDetail == "up" ? L.Id("corrupt.out.tiers-up", "The corruption raised every affix")
                        : LastDetail == "none" ? L.Id("corrupt.out.nothing", "Corrupted. Nothing else happened")
                        : L.Id("corrupt.out.tiers-down", "The corruption lowered every affix");
                case Outcome.Destroy: return L.Id("corrupt.out.destroy", "The item shattered");
                case Outcome.Fill:
                    return L.Id("corrupt.out.fill", "The corruption filled every empty property");
                case Outcome.Transform: return L.Id("corrupt.out.transform", "The corruption turned it into another item");
                default: return L.Id("corrupt.out.nothing", "Corrupted. Nothing else happened");
            }
        }

        /// <summary>
        /// Special jewels only reroll their affixes. Other items re-roll every unsealed affix
        /// within its tier, swing one of them, may drop one, write the copy back and then reroll
        /// implicits.
        /// </summary>
        static void Reshape(ItemDrop.ItemData it, System.Random rng)
        {
            if (Jewels.IsSpecial(it))
            {
                LootAffixes.Reroll(it);
                return;
            }

            GearEnvelope env = GearEnvelope.Of(it);
            if (env != null && env.Affixes.Count > 0)
            {
                // The encode and decode round trip makes a working copy, and changes reach the
                // item only through Write.
                GearEnvelope fresh = GearEnvelope.Decode(env.Encode());
                ItemTags tags = ItemTags.Of(it);
                List<GearEnvelope.Affix> open = fresh.Affixes
                    .Where(a => !ItemSeal.Is(it, a)).ToList();
                foreach (GearEnvelope.Affix a in open)
                {
                    LootCatalog.TierDef td = a.Definition?.Tier(a.Tier);
                    if (td == null)
                        continue;
                    float m = LootRoller.MultFor(a.Definition, tags);
                    // Counts the grid steps in the tier range. For example, Min 10, Max 20 and
                    // Step 2 give 5 steps, so rng.Next(0, 6) picks from 10 to 20. Step is floored
                    // to avoid dividing by zero.
                    int steps = Mathf.RoundToInt((td.Max - td.Min) / Mathf.Max(0.0001f, td.Step));
                    for (int i = 0; i < a.Mods.Count; i++)
                    {
                        // Mods beyond the definition's template list keep their values.
                        LootCatalog.ModTemplate t = i < a.Definition.Mods.Count ? a.Definition.Mods[i] : null;
                        if (t == null)
                            continue;
                        float rolled = LootRoller.Final(td.Min + td.Step * rng.Next(0, steps + 1), m, td.Step);
                        a.Mods[i].Rolled = rolled;
                        a.Mods[i].Value = rolled * t.Scale;
                    }
                }

                // When every affix is sealed, there is nothing to swing or drop, so the copy is
                // written and implicits are rerolled.
                if (open.Count == 0)
                {
                    fresh.Write(it);
                    Implicits.Reroll(it, rng);
                    return;
                }

                GearEnvelope.Affix pick = open[rng.Next(open.Count)];
                // The sign is chosen 50/50, so a tunable of 0.2 scales the chosen affix's mods by
                // 1.2 or by 0.8.
                float swing = Tunables.Of("corrupt.reshape-swing") * (rng.NextDouble() < 0.5 ? -1f : 1f);
                foreach (GearEnvelope.RawMod rm in pick.Mods)
                {
                    rm.Rolled = rm.Rolled * (1f + swing);
                    rm.Value = rm.Value * (1f + swing);
                }

                // Only fires when more than one affix exists, so the item keeps at least one. The
                // dropped affix may be the one that was just swung.
                if (fresh.Affixes.Count > 1 && open.Count > 0 &&
                    rng.NextDouble() < Tunables.Of("corrupt.reshape-lose"))
                    fresh.Affixes.Remove(open[rng.Next(open.Count)]);
                fresh.Write(it);
            }

            Implicits.Reroll(it, rng);
        }

        /// <summary>
        /// Affixes is always in the pool. Quality is added only when quality applies, and Socket
        /// and Sigils only for socketable items.
        /// </summary>
        static void AddImplicit(ItemDrop.ItemData it, System.Random rng)
        {
            List<Imp> pool = new List<Imp>();
            if (ItemQuality.Applies(it))
                pool.Add(Imp.Quality);
            pool.Add(Imp.Affixes);
            if (ItemSockets.CanHave(it))
            {
                pool.Add(Imp.Socket);
                pool.Add(Imp.Sigils);
            }

            Imp pick = ForcedImp != Imp.None && pool.Contains(ForcedImp) ? ForcedImp : pool[rng.Next(pool.Count)];
            ForcedImp = Imp.None;
            // The overwrite chance applies only to items that have base implicits; the "!" suffix
            // records the outcome.
            bool replace = Implicits.Has(it) &&
                           rng.NextDouble() < Tunables.Of("corrupt.overwrite");
            if (it.m_customData == null)
                it.m_customData = new Dictionary<string, string>();
            it.m_customData[ImplicitKey] = ImpIds[(int)pick] + (replace ? "!" : "");
            LastDetail = ImpIds[(int)pick] + (replace ? " (replaced the base implicits)" : "");
            // Scales unsealed mods once, at corruption time. With a tunable of 0.2, a rolled 10
            // becomes 12.
            if (pick == Imp.Affixes)
            {
                GearEnvelope env = GearEnvelope.Of(it);
                if (env != null && env.Affixes.Count > 0)
                {
                    GearEnvelope fresh = GearEnvelope.Decode(env.Encode());
                    float m = 1f + Tunables.Of("corrupt.imp-affixes");
                    foreach (GearEnvelope.Affix a in fresh.Affixes)
                    {
                        if (ItemSeal.Is(it, a))
                            continue;
                        foreach (GearEnvelope.RawMod rm in a.Mods)
                        {
                            rm.Rolled = rm.Rolled * m;
                            rm.Value = rm.Value * m;
                        }
                    }

                    fresh.Write(it);
                }
            }

            // The Socket implicit also adds a socket right away.
            if (pick == Imp.Socket)
                ItemSockets.Add(it, 'r');
        }

        /// <summary>
        /// Items of Rare rarity or higher, and known uniques, become another unique of the same
        /// item type and the same jewel status; other items are regenerated. Returns false when
        /// nothing changed, so Corrupt falls back to Reshape.
        /// </summary>
        static bool Transform(ItemDrop.ItemData it, System.Random rng)
        {
            if (it == null || it.m_shared == null || it.m_dropPrefab == null)
                return false;
            string self = it.m_dropPrefab.name;
            if (Rarity.Of(it) >= ItemRarity.Rare || UniqueItems.Find(self) != null)
            {
                bool js = Jewels.Is(it);
                List<GameObject> pool = new List<GameObject>();
                foreach (string id in UniqueItems.Ids())
                {
                    if (id == self)
                        continue;
                    // Skips ids with no prefab or ItemDrop, a different item type, or a jewel
                    // status that does not match.
                    GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
                    ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
                    if (d?.m_itemData?.m_shared == null ||
                        d.m_itemData.m_shared.m_itemType != it.m_shared.m_itemType ||
                        (Jewels.Find(id) != null) != js)
                        continue;
                    pool.Add(p);
                }

                if (pool.Count == 0)
                    return false;
                GameObject to = pool[rng.Next(pool.Count)];
                // Only these three keys carry over; the corruption flag and implicit are dropped
                // here, and Corrupt sets the flag again afterwards.
                Dictionary<string, string> md = new Dictionary<string, string>();
                if (it.m_customData != null)
                {
                    foreach (string k in new[] { "pt.born", "pt.unid", "pt.ilvl" })
                    {
                        if (it.m_customData.TryGetValue(k, out string v))
                            md[k] = v;
                    }
                }

                it.m_dropPrefab = to;
                // Shared data comes from the new prefab, then durability is refilled to the new
                // maximum after affixes are rolled.
                it.m_shared = to.GetComponent<ItemDrop>().m_itemData.m_shared;
                it.m_variant = 0;
                it.m_customData = md;
                Rarity.Set(it, ItemRarity.Unique);
                LootAffixes.EnsureRolled(it, false);
                it.m_durability = it.GetMaxDurability();
                LastDetail = self + " -> " + to.name;
                return true;
            }

            if (!LootRoller.Regenerate(it, rng))
                return false;
            Implicits.Reroll(it, rng);
            LastDetail = "rolled anew";
            return true;
        }

        /// <summary>
        /// One coin flip decides the direction for the whole item. Each unsealed affix with a
        /// better or worse tier is rebuilt at that tier, and the others are left as they are.
        /// </summary>
        static void ShiftTiers(ItemDrop.ItemData it, System.Random rng)
        {
            GearEnvelope env = GearEnvelope.Of(it);
            if (env == null || env.Affixes.Count == 0)
            {
                LastDetail = "none";
                return;
            }

            bool up = rng.NextDouble() < 0.5;
            GearEnvelope fresh = GearEnvelope.Decode(env.Encode());
            ItemTags tags = ItemTags.Of(it);
            for (int i = 0; i < fresh.Affixes.Count; i++)
            {
                GearEnvelope.Affix a = fresh.Affixes[i];
                LootCatalog.AffixDef d = a.Definition;
                if (d == null || ItemSeal.Is(it, a))
                    continue;
                LootCatalog.TierDef next = up ? LootRoller.Better(d, a.Tier, true) : LootRoller.Worse(d, a.Tier);
                if (next != null)
                    fresh.Affixes[i] = LootRoller.Rematerialize(d, next, tags, rng);
            }

            fresh.Write(it);
            LastDetail = up ? "up" : "down";
        }

        /// <summary>
        /// Before every inventory change, stamps the flag on each born-corrupted item it holds.
        /// </summary>
        [HarmonyPatch(typeof(Inventory), "Changed")]
        static class SettleOnChange
        {
            static void Prefix(Inventory __instance)
            {
                foreach (ItemDrop.ItemData it in __instance.GetAllItems())
                    Settle(it);
            }
        }

        /// <summary>
        /// Returning false skips the crafting action when the upgrade target is corrupted; when
        /// there is no upgrade item, crafting goes ahead.
        /// </summary>
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        static class NoUpgrade
        {
            [HarmonyPriority(Priority.First)]
            static bool Prefix(InventoryGui __instance)
            {
                ItemDrop.ItemData it = __instance.m_craftUpgradeItem;
                if (it == null || !Is(it))
                    return true;
                TellCannotModify();
                return false;
            }
        }
    }
}
