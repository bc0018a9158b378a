/*
 * Marks items as corrupted through a key in their custom data, and applies a random corruption to
 * them. Corrupt picks a weighted outcome, narrows it to what the item can take, runs the matching
 * step and then stamps the marker on every outcome but Destroy. Each step leaves its traces under
 * the pt.corrupt keys. AffixFactor, ImplicitOf, ImplicitLine and the other queries read those keys
 * back for stats and tooltips. Static hooks can force the next outcome, implicit or option, and
 * each hook is cleared once it is used. Two Harmony prefixes stamp born-corrupted items whenever
 * an inventory changes, and block upgrading a locked item at a station.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    // Corruption: a one-way state that stops an item being modified further.
    // Some uniques and the blighted sigils are corrupted from birth.
    public static class ItemCorruption
    {
        /// <summary>
        /// Only the presence of this key counts; Set always writes "1".
        /// </summary>
        public const string Key = "pt.corrupt";
        /// <summary>
        /// Holds one ImpIds entry, with a trailing '!' when it replaced the item's base implicits.
        /// </summary>
        public const string ImplicitKey = "pt.corrupt.imp";

        // Whether the item is corrupted, either stamped or from birth.
        public static bool Is(ItemDrop.ItemData it)
        {
            // A born-corrupted item counts as corrupted before Settle has stamped it.
            return it != null && ((it.m_customData != null && it.m_customData.ContainsKey(Key))
                || BornCorrupted(it));
        }

        public static void Set(ItemDrop.ItemData it)
        {
            // Mirror-vow items are never stamped, so an explicit Set does nothing for them.
            if (it == null || Jewels.IsMirrorVow(it.m_dropPrefab ? it.m_dropPrefab.name : null)) return;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            it.m_customData[Key] = "1";
        }

        // Items that are corrupted from birth.
        private static HashSet<string> born;
        public const string TearId = "PT_Jewel_TearOfTheMistMother";

        /// <summary>
        /// Reads the id from the drop prefab, so an item without a prefab is never born corrupted.
        /// </summary>
        public static bool BornCorrupted(ItemDrop.ItemData it)
        {
            return it != null && it.m_dropPrefab != null && BornCorrupted(it.m_dropPrefab.name);
        }

        public static bool BornCorrupted(string id)
        {
            // Also tests the root id, so a staged sigil counts as born corrupted when its root
            // stage is listed.
            return id != null && (Born.Contains(id) || Born.Contains(SigilStages.Root(id)));
        }

        private static HashSet<string> Born
        {
            get
            {
                // The set is built on first read and reused for the rest of the process.
                if (born != null) return born;
                // The blighted sigils are corrupted from birth as well.
                HashSet<string> h = new HashSet<string>
                {
                    "PT_Jewel_HeartOfFallenRunes", TearId, "PT_Jewel_WombOfCorruption"
                };
                foreach (ItemSockets.Sigil s in ItemSockets.Sigils) if (s.Blight) h.Add(s.Id);
                return born = h;
            }
        }

        // Stamps a born-corrupted item that does not carry the marker yet.
        public static bool Settle(ItemDrop.ItemData it)
        {
            // Returns true only when the marker was missing and Set was reached; calling it again
            // on the same item returns false.
            if (it == null || !BornCorrupted(it)
                || (it.m_customData != null && it.m_customData.ContainsKey(Key))) return false;
            Set(it);
            return true;
        }

        public static void TellCannotModify()
        {
            Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                L.Id("ui.corrupted.cannot-modify", "Corrupted items cannot be modified"));
        }

        // The unique implicits a corruption rolled, stored in pt.corrupt.uimp.
        public static List<LootAffixes.Rolled> UniqueImplicits(ItemDrop.ItemData it)
        {
            string raw = null;
            // raw stays null when the key or the custom data is missing, and it is handed to
            // Decode as it is.
            it?.m_customData?.TryGetValue(UniqueImplicitKey, out raw);
            return LootAffixes.Decode(raw);
        }

        // Every implicit line a corruption can roll on an item, in order: the item's own
        // unique lines, the jewel lines, then those for any jewel and for radius jewels.
        public static List<UniqueItems.Line> Options(ItemDrop.ItemData it)
        {
            // Corrupt offers Twin only when this list holds two or more lines, and it uses its own
            // implicit lines whenever the list is non-empty.
            List<UniqueItems.Line> o = new List<UniqueItems.Line>();
            UniqueItems.Def def = UniqueItems.FindFor(it);
            if (def != null) o.AddRange(def.CorruptImplicits);
            // Jewel lines are offered only to items that have shown numbers.
            if (UniqueItems.JewelCorruptImplicits.Count > 0 && LootAffixes.HasShownNumbers(it))
                o.AddRange(UniqueItems.JewelCorruptImplicits);
            if (Jewels.Is(it))
            {
                o.AddRange(UniqueItems.AnyJewelCorruptImplicits);
                if (Jewels.HasRadius(it)) o.AddRange(UniqueItems.RadiusJewelCorruptImplicits);
            }
            return o;
        }

        public static Imp ImplicitOf(ItemDrop.ItemData it)
        {
            if (it?.m_customData == null || !it.m_customData.TryGetValue(ImplicitKey, out string raw)
                || string.IsNullOrEmpty(raw)) return Imp.None;
            // Strips the replacement marker '!' before the lookup.
            string id = raw.TrimEnd('!');
            if (id == LegacyTrinketAffixes) return Imp.TrinketAffixes;
            // The position in ImpIds is the enum value; an unknown id gives -1 and the empty id
            // gives 0, and both map to None.
            int i = Array.IndexOf(ImpIds, id);
            return i <= 0 ? Imp.None : (Imp)i;
        }

        // Whether a corruption implicit replaces the item's own implicits.
        public static bool Overwrites(ItemDrop.ItemData it)
        {
            if (it?.m_customData == null) return false;
            // Any stored corrupt implicit counts as overwriting, whether or not it carries the
            // '!'.
            if (it.m_customData.TryGetValue(ImplicitKey, out string raw)
                && !string.IsNullOrEmpty(raw?.TrimEnd('!'))) return true;
            return it.m_customData.ContainsKey(UniqueImplicitKey) && UniqueImplicits(it).Count > 0;
        }

        /// <summary>
        /// Computes the multiplier for one affix's values on a corrupted item. Example: with
        /// corrupt.imp-affixes at 0.25 and a swing stored as the affix's def plus "1.2", the factor
        /// is 1.25 × 1.2 = 1.5.
        /// </summary>
        public static float AffixFactor(ItemDrop.ItemData it, GearEnvelope.Affix a)
        {
            if (it?.m_customData == null || a == null || !Is(it)) return 1f;
            // The legacy trinket line doubles every affix, sealed ones included, and skips the
            // other factors.
            if (HasBakedTrinketAffixes(it)) return 2f;
            if (ItemSeal.Is(it, a)) return 1f;         // a sealed affix is exempt
            float m = 1f;
            if (ImplicitOf(it) == Imp.Affixes) m *= 1f + Tunables.Of("corrupt.imp-affixes");
            if (it.m_customData.TryGetValue(SwingKey, out string raw) && !string.IsNullOrEmpty(raw))
            {
                // LastIndexOf splits at the final '|', so a def that itself contains '|' still
                // matches. sep > 0 rejects an empty def.
                int sep = raw.LastIndexOf('|');
                // The swing applies only to the affix whose def was stored, and only for a
                // positive factor.
                if (sep > 0 && raw.Substring(0, sep) == a.Def
                    && float.TryParse(raw.Substring(sep + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out float f)
                    && f > 0f) m *= f;
            }
            return m;
        }

        // Trinkets stamped with the legacy trinket line.
        private static bool HasBakedTrinketAffixes(ItemDrop.ItemData it)
        {
            return it?.m_customData != null && it.m_customData.TryGetValue(ImplicitKey, out string raw)
                && raw?.TrimEnd('!') == LegacyTrinketAffixes;
        }

        /// <summary>
        /// Returns 2 only for the current trinket line. The legacy id also reads as TrinketAffixes
        /// but gives 1 here, because AffixFactor already doubles its affixes.
        /// </summary>
        public static float ExplicitEffect(ItemDrop.ItemData it)
        {
            return ImplicitOf(it) != Imp.TrinketAffixes || HasBakedTrinketAffixes(it) ? 1f : 2f;
        }

        public static int QualityBonus(ItemDrop.ItemData it)
        {
            // Example: a tunable of 2.6 gives a bonus of 3.
            return ImplicitOf(it) != Imp.Quality ? 0 : Mathf.RoundToInt(Tunables.Of("corrupt.imp-quality"));
        }

        public static int ExtraSockets(ItemDrop.ItemData it)
        {
            return ImplicitOf(it) == Imp.Socket ? 1 : 0;
        }

        public static float SigilMult(ItemDrop.ItemData it)
        {
            // Example: corrupt.imp-sigils at 0.5 gives a multiplier of 1.5.
            return ImplicitOf(it) == Imp.Sigils ? 1f + Tunables.Of("corrupt.imp-sigils") : 1f;
        }

        // The tooltip line of the item's corruption implicit, or null.
        public static string ImplicitLine(ItemDrop.ItemData it)
        {
            switch (ImplicitOf(it))
            {
                case Imp.Quality:
                    return string.Format(L.Id("corrupt.imp.quality", "+{0} to item quality level"), QualityBonus(it));
                case Imp.Socket:
                    return L.Id("corrupt.imp.socket", "+1 sigil socket");
                case Imp.TrinketAffixes:
                    // With TrinketExplicitIncrease at 1 the line reads 100%.
                    return string.Format(L.Id("corrupt.imp.trinket-explicit-effect",
                        "{0}% increased effect of explicit modifiers on this item"),
                        Mathf.RoundToInt(TrinketExplicitIncrease * 100f));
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

        // The legacy id of the trinket line.
        private const string LegacyTrinketAffixes = "trinket-affixes";
        // A magic or rare trinket corruption adds one explicit with this much extra
        // effect; a unique replaces its fixed implicit instead.
        private const float TrinketExplicitIncrease = 1f;

        /// <summary>
        /// Indexed by the Imp values, so the order must match the enum; the empty string stands for
        /// None.
        /// </summary>
        private static readonly string[] ImpIds =
        {
            "", "quality", "socket", "affixes", "sigils", "trinket-explicit-effect"
        };

        // Settles born-corrupted items whenever an inventory changes.
        [HarmonyPatch(typeof(Inventory), "Changed")]
        private static class SettleOnChange
        {
            /// <summary>
            /// Runs before Inventory.Changed and checks every item in the inventory each time.
            /// </summary>
            private static void Prefix(Inventory __instance)
            {
                foreach (ItemDrop.ItemData it in __instance.GetAllItems()) ItemCorruption.Settle(it);
            }
        }

        // A locked item cannot be upgraded at a crafting station.
        [HarmonyPatch(typeof(InventoryGui), "DoCrafting")]
        private static class NoUpgrade
        {
            /// <summary>
            /// First priority puts this check ahead of other prefixes on DoCrafting.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(InventoryGui __instance)
            {
                ItemDrop.ItemData it = __instance.m_craftUpgradeItem;
                // Crafting with no upgrade item, or upgrading an unlocked item, proceeds normally.
                if (it == null || !ItemLock.Is(it)) return true;
                Player.m_localPlayer?.Message(MessageHud.MessageType.Center, ItemLock.Why(it));
                // Returning false from a Harmony prefix skips the original DoCrafting.
                return false;
            }
        }

        /// <summary>
        /// The order must match ImpIds, because ImplicitOf and AddImplicit convert between the two
        /// by index.
        /// </summary>
        public enum Imp { None, Quality, Socket, Affixes, Sigils, TrinketAffixes }
        /// <summary>
        /// The order must match the weight array in Pick, where index i is returned as (Outcome)i.
        /// </summary>
        public enum Outcome { Nothing, Reshape, Implicit, Tiers, Destroy, Fill, Transform, Twin }

        // The key of the affix whose values a swing scaled, and by how much.
        public const string SwingKey = "pt.corrupt.swing";

        // Unique implicits a corruption rolled, stored per item.
        public const string UniqueImplicitKey = "pt.corrupt.uimp";

        /// <summary>
        /// AddImplicit clears this after each use. None is never in its pool, so None means a
        /// random pick.
        /// </summary>
        public static Imp ForcedImp;

        // Test hooks: force the next corruption outcome, and read which one happened.
        public static Outcome? Forced;
        public static string ForcedOption;   // unique implicit ref to pick
        public static Outcome Last;
        public static string LastDetail = "";

        // A weighted pick of the outcome; the weights are tunables (corrupt.w.*).
        private static Outcome Pick(System.Random rng, bool allowDestroy, bool twin)
        {
            // A forced outcome is used once and ignores allowDestroy and twin.
            if (Forced.HasValue) { Outcome f = Forced.Value; Forced = null; return f; }
            float[] w =
            {
                Tunables.Of("corrupt.w.nothing"), Tunables.Of("corrupt.w.reshape"),
                Tunables.Of("corrupt.w.implicit"), Tunables.Of("corrupt.w.tiers"),
                allowDestroy ? Tunables.Of("corrupt.w.destroy") : 0f,
                Tunables.Of("corrupt.w.fill"), Tunables.Of("corrupt.w.transform"),
                twin ? Tunables.Of("corrupt.w.twin") : 0f
            };
            float total = 0f;
            // Negative weights count as zero. Destroy and Twin weigh zero when they are not
            // allowed.
            foreach (float x in w) total += Mathf.Max(0f, x);
            // Example: weights nothing 2 and reshape 3, others 0, give a total of 5. r = 2.5 drops
            // to 0.5 after Nothing and to -2.5 after Reshape, so Reshape is picked.
            double r = rng.NextDouble() * total;
            for (int i = 0; i < w.Length; i++)
            {
                r -= Mathf.Max(0f, w[i]);
                if (r < 0) return (Outcome)i;
            }
            // Reached only when the total is zero or rounding leaves r at zero.
            return Outcome.Nothing;
        }

        public static Outcome Corrupt(ItemDrop.ItemData it, System.Random rng,
            bool allowDestroy = true, bool twinIfCan = false)
        {
            LastDetail = "";
            if (Jewels.IsMirrorVow(it?.m_dropPrefab ? it.m_dropPrefab.name : null)) return Outcome.Nothing;
            List<UniqueItems.Line> opts = Options(it);
            List<UniqueItems.Line> own = opts.Count > 0 ? opts : null;
            // twinIfCan skips the weighted pick, unless a forced outcome is waiting.
            Outcome o = twinIfCan && opts.Count >= 2 && !Forced.HasValue
                ? Outcome.Twin : Pick(rng, allowDestroy, opts.Count >= 2);
            // A forced Twin without two lines falls back to a single own implicit, or to Reshape
            // when there are none.
            if (o == Outcome.Twin && opts.Count < 2) o = own != null ? Outcome.Implicit : Outcome.Reshape;
            // An item with no affixes that cannot be given any takes no tier shift,
            // no fill and no generic implicit.
            if (GearEnvelope.Of(it) == null && !(Rarity.CanHave(it) && !Jewels.IsSpecial(it)))
            {
                // An item with its own unique lines may still take Implicit through OwnImplicit.
                if (o == Outcome.Tiers || o == Outcome.Implicit && own == null || o == Outcome.Fill)
                    o = Outcome.Reshape;
            }
            if (o == Outcome.Fill && Rarity.Of(it) >= ItemRarity.Unique) o = Outcome.Reshape;
            // Transform runs here, before the switch; a failed transform becomes Reshape. Destroy
            // changes nothing in this method and is only returned to the caller.
            if (o == Outcome.Transform && !Transform(it, rng)) o = Outcome.Reshape;

            switch (o)
            {
                case Outcome.Reshape: Reshape(it, rng); break;
                case Outcome.Implicit:
                    if (own != null) OwnImplicit(it, own, false);
                    else AddImplicit(it, rng);
                    break;
                case Outcome.Twin: OwnImplicit(it, own, true); break;
                case Outcome.Tiers: ShiftTiers(it, rng); break;
                case Outcome.Fill:
                    LastDetail = LootRoller.FillToRare(it, rng) + " added";
                    break;
            }
            // Stamping after the step matters for Transform, which replaces the custom data and
            // would otherwise drop the marker.
            if (o != Outcome.Destroy) Set(it);
            // Invalidated after every outcome, so cached affix data is rebuilt from the changed
            // item.
            ItemAffixes.Invalidate(it);
            Last = o;
            return o;
        }

        public static string Said(Outcome o)
        {
            switch (o)
            {
                case Outcome.Reshape: return L.Id("corrupt.out.reshape", "The corruption warped its properties");
                case Outcome.Implicit: return L.Id("corrupt.out.implicit", "The corruption left its mark");
                // Reads the direction that ShiftTiers left in LastDetail, so it must be called
                // after Corrupt.
                case Outcome.Tiers: return LastDetail == "up"
                    ? L.Id("corrupt.out.tiers-up", "The corruption raised every affix")
                    : LastDetail == "none" ? L.Id("corrupt.out.nothing", "Corrupted. Nothing else happened")
                    : L.Id("corrupt.out.tiers-down", "The corruption lowered every affix");
                case Outcome.Destroy: return L.Id("corrupt.out.destroy", "The item shattered");
                case Outcome.Fill: return L.Id("corrupt.out.fill", "The corruption filled every empty property");
                case Outcome.Transform: return L.Id("corrupt.out.transform", "The corruption turned it into another item");
                case Outcome.Twin: return L.Id("corrupt.out.twin", "The corruption left a double mark");
                default: return L.Id("corrupt.out.nothing", "Corrupted. Nothing else happened");
            }
        }

        // Reshape: rerolls every unsealed affix within its tier, swings one of them
        // up or down, may drop one, and rerolls the implicits.
        private static void Reshape(ItemDrop.ItemData it, System.Random rng)
        {
            // Special jewels only reroll their unique lines.
            if (Jewels.IsSpecial(it)) { LootAffixes.Reroll(it); return; }
            GearEnvelope env = GearEnvelope.Of(it);
            if (env != null && env.Affixes.Count > 0)
            {
                // Works on a copy decoded from the item's envelope and writes the copy back once
                // at the end.
                GearEnvelope round = GearEnvelope.Decode(env.Encode()); // freshly decoded, not shared
                ItemTags tags = ItemTags.Of(it);
                // Sealed affixes neither reroll, swing nor get dropped.
                List<GearEnvelope.Affix> pool = round.Affixes.Where(a => !ItemSeal.Is(it, a)).ToList();
                foreach (GearEnvelope.Affix a in pool)
                {
                    LootCatalog.TierDef t = a.Definition?.Tier(a.Tier);
                    if (t == null) continue;
                    float mult = LootRoller.MultFor(a.Definition, tags, a.Target);
                    // Counts the steps inside the tier; Step is floored to avoid dividing by zero.
                    // Example: Min 10, Max 20, Step 2 gives 5.
                    int tiers = Mathf.RoundToInt((t.Max - t.Min) / Mathf.Max(0.0001f, t.Step));
                    // last is shared by all mods of one affix and passed by ref, so each RollStep
                    // call can see the step rolled for the mod before it.
                    int last = -1;
                    for (int k = 0; k < a.Mods.Count; k++)
                    {
                        // Mods without a matching template in the definition keep their values.
                        LootCatalog.ModTemplate tpl = k < a.Definition.Mods.Count ? a.Definition.Mods[k] : null;
                        if (tpl == null) continue;
                        float v = LootRoller.Final(t.Min + t.Step * LootRoller.RollStep(a.Definition, tiers, rng, ref last), mult, t.Step);
                        a.Mods[k].Rolled = v;
                        a.Mods[k].Value = v * tpl.Scale;
                    }
                }
                // With every affix sealed, the copy is written back unchanged and only the
                // implicits are rerolled.
                if (pool.Count == 0) { round.Write(it); Implicits.Reroll(it, rng); return; }
                GearEnvelope.Affix pick = pool[rng.Next(pool.Count)];
                // Example: a tunable of 0.2 gives a factor of 0.8 or 1.2, applied to both the
                // rolled and the scaled values.
                float swing = Tunables.Of("corrupt.reshape-swing") * (rng.NextDouble() < 0.5 ? -1f : 1f);
                foreach (GearEnvelope.RawMod r in pick.Mods)
                {
                    r.Rolled *= 1f + swing;
                    r.Value *= 1f + swing;
                }
                if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
                // The "R" format with the invariant culture round-trips the factor, so AffixFactor
                // can parse it back exactly.
                it.m_customData[SwingKey] = pick.Def + "|" + (1f + swing).ToString("R", CultureInfo.InvariantCulture);
                // An affix is dropped only when more than one remains. It is picked from the
                // unsealed pool and may be the one just swung.
                if (round.Affixes.Count > 1 && pool.Count > 0 && rng.NextDouble() < Tunables.Of("corrupt.reshape-lose"))
                    round.Affixes.Remove(pool[rng.Next(pool.Count)]);
                round.Write(it);
            }
            Implicits.Reroll(it, rng);
        }

        private static void OwnImplicit(ItemDrop.ItemData it, List<UniqueItems.Line> own, bool all)
        {
            // Twin rolls two lines and the single case one. A forced option is used once and then
            // cleared.
            List<LootAffixes.Rolled> rolls = UniqueItems.RollCorruptImplicits(own, all ? 2 : 1, ForcedOption);
            ForcedOption = null;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // Overwrites any unique implicits stored by an earlier corruption.
            it.m_customData[UniqueImplicitKey] = LootAffixes.Encode(rolls);
            LastDetail = (all ? "twin: " : "") + string.Join(", ", rolls.ConvertAll(r => r.Ref + "=" + r.Value).ToArray());
        }

        private static void AddImplicit(ItemDrop.ItemData it, System.Random rng)
        {
            List<Imp> pool = new List<Imp>();
            if (ItemQuality.Applies(it)) pool.Add(Imp.Quality);
            // Affixes is always in the pool, so the pool is never empty.
            pool.Add(Imp.Affixes);
            if (ItemSockets.CanHave(it)) { pool.Add(Imp.Socket); pool.Add(Imp.Sigils); }
            ItemRarity rar = Rarity.Of(it);
            // Magic and rare trinkets can also take the explicit-effect line.
            if (Trinkets.Is(it))
                if (rar == ItemRarity.Magic || rar == ItemRarity.Rare) pool.Add(Imp.TrinketAffixes);
            Imp pick = pool.Contains(ForcedImp) ? ForcedImp : pool[rng.Next(pool.Count)];
            ForcedImp = Imp.None;
            // When the item already has implicits, the corrupt one replaces them.
            bool replaced = Implicits.Has(it);
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // The trailing '!' records that the item had implicits before; ImplicitOf and
            // Overwrites strip it.
            it.m_customData[ImplicitKey] = ImpIds[(int)pick] + (replaced ? "!" : "");
            LastDetail = ImpIds[(int)pick] + (replaced ? " (replaced the base implicits)" : "");
            if (pick == Imp.Affixes)
            {
                GearEnvelope env = GearEnvelope.Of(it);
                if (env != null && env.Affixes.Count > 0)
                {
                    GearEnvelope round = GearEnvelope.Decode(env.Encode()); // freshly decoded, not the shared one
                    // Example: a tunable of 0.25 multiplies the rolled and scaled values of every
                    // unsealed affix by 1.25.
                    float m = 1f + Tunables.Of("corrupt.imp-affixes");
                    foreach (GearEnvelope.Affix a in round.Affixes)
                        if (!ItemSeal.Is(it, a))
                            foreach (GearEnvelope.RawMod raw in a.Mods) { raw.Rolled *= m; raw.Value *= m; }
                    round.Write(it);
                }
            }
            // The socket is added right away, next to the extra count that ExtraSockets reports.
            if (pick == Imp.Socket) ItemSockets.Add(it, 'r');
        }

        // The item becomes another item: a unique turns into another unique of the
        // same item type, anything else is regenerated in place.
        private static bool Transform(ItemDrop.ItemData it, System.Random rng)
        {
            if (it?.m_shared == null || it.m_dropPrefab == null) return false;
            string id = it.m_dropPrefab.name;
            // A unique-rarity item, or any id listed among the uniques, turns into another unique;
            // anything else goes to Regenerate.
            if (Rarity.Of(it) >= ItemRarity.Unique || UniqueItems.Find(id) != null)
            {
                // Candidates share the item type and are jewels exactly when the item is.
                bool jewel = Jewels.Is(it);
                List<GameObject> c = new List<GameObject>();
                foreach (string cand in UniqueItems.Ids())
                {
                    if (cand == id) continue;
                    // Without an ObjectDB no candidate resolves, so the transform fails and
                    // Corrupt falls back to Reshape.
                    GameObject p = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(cand) : null;
                    ItemDrop d = p != null ? p.GetComponent<ItemDrop>() : null;
                    if (d?.m_itemData?.m_shared != null && d.m_itemData.m_shared.m_itemType == it.m_shared.m_itemType
                        && (Jewels.Find(cand) != null) == jewel) c.Add(p);
                }
                if (c.Count == 0) return false;
                GameObject def = c[rng.Next(c.Count)];
                // The new item starts with fresh custom data that keeps only the born,
                // unidentified and item level markers; without a stored item level the
                // envelope's level is carried over.
                Dictionary<string, string> fresh = new Dictionary<string, string>();
                if (it.m_customData != null)
                    foreach (string keep in new[] { "pt.born", "pt.unid", "pt.ilvl" })
                        if (it.m_customData.TryGetValue(keep, out string kept)) fresh[keep] = kept;
                // The envelope level is read before the custom data is replaced, because fresh
                // keeps no other keys.
                int ilvl = fresh.ContainsKey("pt.ilvl") ? 0 : GearEnvelope.Of(it)?.ItemLevel ?? 0;
                it.m_dropPrefab = def;
                // The shared data comes from the chosen prefab, so item type, name and stats
                // follow the new unique.
                it.m_shared = def.GetComponent<ItemDrop>().m_itemData.m_shared;
                it.m_variant = 0;
                it.m_customData = fresh;
                if (ilvl > 0) UniqueLevel.Set(it, ilvl);
                // The copy starts at unique rarity; its own random rolls follow.
                Rarity.Set(it, ItemRarity.Unique);
                // Rolling happens after the rarity is set, so the new item's lines are rolled as a
                // unique.
                LootAffixes.EnsureRolled(it, false);
                // Durability is reset to the new item's own maximum.
                it.m_durability = it.GetMaxDurability();
                LastDetail = id + " -> " + def.name;
                return true;
            }
            // A failed regeneration returns false, and Corrupt then reshapes instead.
            if (!LootRoller.Regenerate(it, rng)) return false;
            Implicits.Reroll(it, rng);
            LastDetail = "rolled anew";
            return true;
        }

        // Every unsealed affix moves one tier, all of them up or all of them down.
        private static void ShiftTiers(ItemDrop.ItemData it, System.Random rng)
        {
            GearEnvelope env = GearEnvelope.Of(it);
            if (env == null || env.Affixes.Count == 0) { LastDetail = "none"; return; }
            // One coin flip sets the direction for every affix.
            bool up = rng.NextDouble() < 0.5;
            GearEnvelope round = GearEnvelope.Decode(env.Encode()); // freshly decoded, not the shared cached envelope
            ItemTags tags = ItemTags.Of(it);
            for (int i = 0; i < round.Affixes.Count; i++)
            {
                GearEnvelope.Affix a = round.Affixes[i];
                LootCatalog.AffixDef def = a.Definition;
                if (def == null || ItemSeal.Is(it, a)) continue;
                // Endgame trinket affixes move up through TierUpAt on the whole envelope instead
                // of a rematerialized tier.
                if (up && def.EndgameTrinket) LootRoller.TierUpAt(round, i, tags, round.ItemLevel, rng, true);
                else
                {
                    LootCatalog.TierDef target = up ? LootRoller.Better(def, a.Tier, true) : LootRoller.Worse(def, a.Tier);
                    // A null target, such as no better or worse tier, leaves that affix as it was.
                    if (target != null) round.Affixes[i] = LootRoller.Rematerialize(def, target, tags, rng);
                }
            }
            round.Write(it);
            // Said reads this value to pick the raised or lowered message.
            LastDetail = up ? "up" : "down";
        }
    }
}
