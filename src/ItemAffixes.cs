using System;
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The cached, scope-filtered read of gear-rolled modifiers (<see cref="ItemAffixCodec"/>). The decode runs once per
    /// piece per stamp rather than every time a stat is read. Durability is kept apart so it can be shown, and defence keys
    /// from <see cref="GearEvaluator"/> are left out of the piece's own stats.
    /// </summary>
    public static class ItemAffixes
    {
        /// <summary>custom_data key on the piece's <see cref="ItemDrop.ItemData"/>.</summary>
        public const string Key = "PathOfSelnotix.ItemAffixes.v1";

        /// <summary>While nonzero, reads give the bare item: its own affixes (and quality bonuses) are held off. A counter, so holds nest.</summary>
        public static int Bare;

        /// <summary>Local in scope == carried by the piece itself.</summary>
        public static bool IsLocal(Mod m) => m.Overs != null && Array.IndexOf(m.Overs, Subject.Item) >= 0;

        private sealed class Entry
        {
            public string Raw, Gear, Sig;
            public float LegacyDur;
            public float Dur;
            public List<ItemAffixCodec.Row> Rows;
            public StatSet Stats;
        }

        private static readonly ConditionalWeakTable<ItemDrop.ItemData, Entry> cache = new ConditionalWeakTable<ItemDrop.ItemData, Entry>();

        private static Entry Read(ItemDrop.ItemData item)
        {
            if (item == null) return null;
            string raw = null;
            item.m_customData?.TryGetValue(Key, out raw);
            string gear = null;
            item.m_customData?.TryGetValue("pt.gear", out gear);
            float   leg = Crafting.Stamped(item, "pt.dur");
            string sig  = null;
            item.m_customData?.TryGetValue("pt.sigils", out sig);
            // ConditionalWeakTable ties the entry's lifetime to the item, so a dropped or
            // destroyed piece takes its cache with it without an explicit Invalidate.
            var e = cache.GetOrCreateValue(item);
            // The entry is reused only while every stamped input is unchanged and Rows is filled;
            // a fresh table entry has null Rows, so its first read always decodes.
            if (e.Rows != null && raw == e.Raw && gear == e.Gear && sig == e.Sig && leg == e.LegacyDur) return e;
            e.Raw = raw; e.Gear = gear; e.Sig = sig; e.LegacyDur = leg;
            e.Rows = ItemAffixCodec.Decode(raw);
            // Durability starts at the stamped "pt.dur" value and only rises to the largest
            // durability row, so an older stamp and a newer affix row never lower each other.
            e.Dur  = leg;
            foreach (var r in e.Rows)
                if (r.Source == "durability" || r.Mod.Key == Stat.CraftDurabilityPct)
                    e.Dur = Math.Max(e.Dur, r.Mod.Value);
            // The durability row only carries the stamped maximum; it never acts as an attribute of the piece.
            e.Rows.RemoveAll(r => r.Source == "durability" || r.Mod.Key == Stat.CraftDurabilityPct);
            e.Stats = new StatSet();
            // Only mods scoped over Subject.Item enter the piece's own stats; other rows stay in
            // Rows but are not applied here.
            foreach (var row in e.Rows) if (IsLocal(row.Mod)) e.Stats.AddAll(new[] { row.Mod });
            // Defence keys from gear evaluation are skipped so the piece's own damage and armour
            // reads do not take them.
            foreach (var m in GearEvaluator.LocalMods(item))
                if (!GearEvaluator.IsDefence(m.Key)) e.Stats.AddAll(new[] { m });
            // Sigil bands in scope.
            foreach (Mod m in BossSigils.LocalMods(item)) e.Stats.AddAll(new[] { m });
            return e;
        }

        public static void Invalidate(ItemDrop.ItemData item) { if (item != null) cache.Remove(item); }

        public static float Durability(ItemDrop.ItemData item) => Read(item)?.Dur ?? 0f;
        /// <summary>Iterate local, non-durability mods for the item. Always empty if the item has no rolled content of that kind.</summary>
        public static IEnumerable<Mod> Mods(ItemDrop.ItemData item)
        {
            var e = Read(item);
            if (e != null) foreach (var row in e.Rows) if (IsLocal(row.Mod)) yield return row.Mod;
        }
        // Scope = the item's own subject plus its action, slot-qualified.
        private static Subjects Scope(Subject action) => (action == Subject.None ? Subjects.Of(Subject.Item) : Subjects.Of(Subject.Item, action)).Slotted();
        /// <summary>
        /// The caller's context gains Subject.Item in place, so the set passed in is changed by
        /// this call.
        /// </summary>
        public static float SpeedFactor(ItemDrop.ItemData item, Stat stat, Subjects context) { context.Add(Subject.Item); return Read(item)?.Stats.Apply(stat, 1f, context) ?? 1f; }
        /// <summary>
        /// Both sides are canonicalised so aliased stat keys count as the same attribute.
        /// </summary>
        public static bool  Has(ItemDrop.ItemData item, Stat stat) { var e = Read(item); return e != null && e.Rows.Exists(r => IsLocal(r.Mod) && Attrs.Canon(r.Mod.Key) == Attrs.Canon(stat)); }
        public static bool  Live(ItemDrop.ItemData item, Stat stat) => Read(item)?.Stats.Live(stat) ?? false;
        public static float Bonus(ItemDrop.ItemData item, Stat stat, Subject action = Subject.None) => Read(item)?.Stats.Get(stat, Scope(action)) ?? 0f;
        public static float Apply(ItemDrop.ItemData item, Stat stat, float value, Subject action = Subject.None) => Read(item)?.Stats.Apply(stat, value, Scope(action)) ?? value;
        public static float Factor(ItemDrop.ItemData item, Stat stat, Subject action = Subject.None) => Apply(item, stat, 1f, action);

        // ---- Writes ----

        private static void Roll(List<ItemAffixCodec.Row> rows, string source, Mod mod) =>
            ItemAffixCodec.RollImprove(rows, source, mod, Tunables.Of("craft.affix.chance"), UnityEngine.Random.value);

        /// <summary>The crafted half of the affix rolls: pull the crafter's own modifiers onto the finished piece.</summary>
        public static void Stamp(ItemDrop.ItemData item)
        {
            var ps = Progress.Current?.Stats;
            if (item?.m_shared == null || ps == null) return;
            bool wW = CraftAttributes.IsWeapon(item.m_shared), wA = CraftAttributes.IsArmor(item.m_shared);
            if (!wW && !wA) return;
            var pro = CraftEquipment.Of(item);
            // A piece can count as both smith and tanner work, in which case both blocks below may
            // roll.
            bool byOre = (pro & EquipmentProfessions.Smith) != 0, byLeather = (pro & EquipmentProfessions.Tanner) != 0;

            var e = Read(item);
            // Copying the decoded rows keeps the cached entry untouched until the new encoding is
            // written back, and the next Read then sees a changed raw string and rebuilds.
            var rows = new List<ItemAffixCodec.Row>(e.Rows);       // the item's OWN existing rolls — stamping can only ever ADD

            if (wW && byOre)                                       // --- Ore: edge (balanced blade adds to it) ---
            {
                float edge = ps.Get(Stat.DamagePct, Subjects.Of(Subject.SmithEquipment).Slotted());
                if (ps.Get(Stat.BalancedBlade) > 0) edge += Tunables.Of("balanced.damage");
                if (edge > 0) Roll(rows, "smith.damage", Mod.Over_(Stat.DamagePct, edge, Subject.Item));
            }
            if (wW && byLeather)                                   // --- Leather: balanced blade lowers attack cost ---
            {
                if (ps.Get(Stat.BalancedBlade, Subjects.Of(Subject.TannerEquipment).Slotted()) > 0)
                    Roll(rows, "tanner.stamina", Mod.Over_(Stat.CostPct, -Tunables.Of("balanced.save"), Subject.Item, Subject.Attack));
            }
            if (wA && byOre)                                       // --- Ore: surface ---
            {
                // Ore surfacing only rolls on pieces that have armour to scale, either base or per
                // level.
                if (item.m_shared.m_armor > 0f || item.m_shared.m_armorPerLevel > 0f)
                {
                    float surf = ps.Get(Stat.ArmorPct, Subjects.Of(Subject.SmithEquipment).Slotted());
                    if (surf > 0) Roll(rows, "smith.armour", Mod.Over_(Stat.ArmorPct, surf, Subject.Item));
                }
            }
            if (wA && byLeather)                                   // --- Leather: pad ---
            {
                // Padding rolls if the crafter has the stat scoped to tanner gear or unscoped.
                if (ps.Get(Stat.PaddedFit, Subjects.Of(Subject.TannerEquipment).Slotted()) > 0f || ps.Get(Stat.PaddedFit) > 0f)
                    Roll(rows, "tanner.weight", Mod.Over_(Stat.WeightPct, -Tunables.Of("padded.save"), Subject.Item));
            }

            item.m_customData ??= new System.Collections.Generic.Dictionary<string, string>();
            // Durability rides along as the stamped maximum; an existing value is never lowered.
            float dur = Math.Max(e.Dur, StatText.Clamp(Stat.CraftDurabilityPct, CraftAttributes.Durability(item.m_shared)));
            // The maximum is only written for pieces that use durability, and zero or negative
            // values are never stored.
            if (item.m_shared.m_useDurability && dur > 0)
                item.m_customData["pt.dur"] = dur.ToString("R", CultureInfo.InvariantCulture);
            // With no rows left the key is removed, so Read then decodes a null raw string.
            if (rows.Count > 0) item.m_customData[Key] = ItemAffixCodec.Encode(rows);
            else item.m_customData.Remove(Key);
        }

        /// <summary>
        /// Forged gear gets the same affix rolls as <see cref="Stamp"/>, with <paramref name="damage"/> and
        /// <paramref name="armour"/> given by the caller. Each qualifying row rolls on its own; durability never drops below
        /// what the piece already carries.
        /// </summary>
        public static void StampForged(ItemDrop.ItemData item, float damage, float armour, float dur)
        {
            if (item?.m_shared == null) return;
            bool wW = CraftAttributes.IsWeapon(item.m_shared), wA = CraftAttributes.IsArmor(item.m_shared);
            if (!wW && !wA) return;

            var e = Read(item);
            var rows = new List<ItemAffixCodec.Row>(e.Rows);       // the item's OWN existing rolls — stamping can only ever ADD

            if (wW && damage > 0) Roll(rows, "smith.damage", Mod.Over_(Stat.DamagePct, damage, Subject.Item));
            if (wA && armour > 0 && (item.m_shared.m_armor > 0f || item.m_shared.m_armorPerLevel > 0f))
                Roll(rows, "smith.armour", Mod.Over_(Stat.ArmorPct, armour, Subject.Item));

            item.m_customData ??= new System.Collections.Generic.Dictionary<string, string>();
            // The caller's durability can only raise the stored maximum, never lower it.
            dur = Math.Max(e.Dur, dur);
            if (item.m_shared.m_useDurability && dur > 0)
                item.m_customData["pt.dur"] = dur.ToString("R", CultureInfo.InvariantCulture);
            // Unlike Stamp, an empty row list leaves any existing key in place.
            if (rows.Count > 0) item.m_customData[Key] = ItemAffixCodec.Encode(rows);
        }

        /// <summary>
        /// Renders one mod as a display line: a More form as a multiplier, a Flat form as a signed number, anything else
        /// as an increased/reduced percentage.
        /// </summary>
        public static string DescribeHead(Mod m, Func<string, string> paint = null)
        {
            var (a, form) = Attrs.Normalize(m.Key, m.Form);
            if (form == Form.Native) form = Attrs.NativeForm(a);
            string name = L.Id("item.attr." + Attrs.Canon(a).ToString(), StatText.ShortName(a));
            name = Wiki.Wrap("item-affixes", name);
            // A More value of 0.25 shows as "×1.25"; the multiplier is one plus the value.
            if (form == Form.More) return string.Format(L.Id("ui.stats.text", "{0} {1}"), (paint ?? (s => s))("×" + (1f + m.Value).ToString("0.##", CultureInfo.InvariantCulture)), name);
            // Negative flat values use a minus sign and the absolute number, so -3 shows as "−3".
            if (form == Form.Flat) return string.Format(L.Id("ui.stats.text", "{0} {1}"), (paint ?? (s => s))((m.Value >= 0 ? "+" : "−") + StatText.Num(Math.Abs(m.Value), false)), name);
            return string.Format(m.Value >= 0 ? L.Id("stat.fmt.increased", "{0} increased {1}") : L.Id("stat.fmt.reduced", "{0} reduced {1}"),
                (paint ?? (s => s))(StatText.Num(Math.Abs(m.Value), true)), name);
        }
        public static void ConvertedLocal(ItemDrop.ItemData item, ref HitData.DamageTypes d, Conversion.Converted conv)
        {
            if (item == null || conv == null || !conv.Any || Read(item) == null) return;
            // The overall damage factor is divided out below to get each element's own multiplier
            // relative to the general one.
            float g = Factor(item, Stat.DamagePct, Subject.None);
            // A zero or negative general factor would make the ratio below meaningless, so
            // conversion is left unchanged.
            if (g <= 0f) return;
            foreach (var ty in new[] { DmgType.Fire, DmgType.Frost, DmgType.Lightning, DmgType.Poison })
            {
                float into = conv.Into((int)ty);
                if (into <= 0) continue;
                // Example: with an overall factor of 1.2 and a fire typed factor of 1.5, r is
                // 1.25, so converted fire grows by a quarter of what was converted into it.
                float r = Damage.Typed(item, DamageModel.SubjectOf(ty)) / g;
                // The typed value is floored at zero and the conversion is rescaled by the same
                // ratio so later steps see the adjusted amount.
                if (!Mathf.Approximately(r, 1f)) { DamageModel.Set(ref d, ty, Mathf.Max(0f, DamageModel.Get(ref d, ty) + into * (r - 1f))); conv.ScaleInto((int)ty, r); }
            }
        }
        public static float[] LocalGains(ItemDrop.ItemData item, ref HitData.DamageTypes d)
        {
            var e = Read(item);
            if (e?.Stats == null) return null;
            var gains = Conversion.Gains(ref d, e.Stats, Subjects.Of(Subject.Item));
            // Null is returned when no element gains anything, so callers can skip the add step.
            foreach (float v in gains) if (v > 0f) return gains;
            return null;
        }
        public static void AddLocalGains(ItemDrop.ItemData item, ref HitData.DamageTypes d, float[] gains)
        {
            if (gains == null || item == null) return;
            float g = Factor(item, Stat.DamagePct, Subject.None);
            // Only the first eight gain slots are read, however long the array is.
            for (int i = 0; i < gains.Length && i < 8; i++)
                if (gains[i] > 0f) Conversion.AddExtra(ref d, DamageModel.All[i], gains[i] * Mathf.Max(0f, g > 0f ? Damage.Typed(item, DamageModel.SubjectOf(DamageModel.All[i])) / g : 1f));
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDamage), typeof(int), typeof(float))]
        private static class Damage
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result)
            {
                // Pieces that deal no damage are left as they are, so tools and shields without
                // damage are untouched.
                if (Bare != 0 || __result.GetTotalDamage() <= 0) return;
                var e = ItemAffixes.Read(__instance);
                if (e == null) return;
                float g = ItemAffixes.Factor(__instance, Stat.DamagePct, Subject.None);
                // Chop, pickaxe and untyped damage take only the general factor; each element
                // below takes its own slot-scoped factor instead.
                __result.m_damage *= g; __result.m_chop *= g; __result.m_pickaxe *= g;
                __result.m_blunt     = Own(e, __result.m_blunt,     Subject.Blunt);
                __result.m_slash     = Own(e, __result.m_slash,     Subject.Slashing);
                __result.m_pierce    = Own(e, __result.m_pierce,    Subject.Piercing);
                __result.m_spirit    = Own(e, __result.m_spirit,    Subject.Spirit);
                __result.m_fire      = Own(e, __result.m_fire,      Subject.Fire);
                __result.m_frost     = Own(e, __result.m_frost,     Subject.Frost);
                __result.m_lightning = Own(e, __result.m_lightning, Subject.Lightning);
                __result.m_poison    = Own(e, __result.m_poison,    Subject.Poison);
            }

            /// <summary>
            /// An element's result is floored at zero so negative rolls cannot produce negative
            /// damage.
            /// </summary>
            private static float Own(ItemAffixes.Entry e, float baseValue, Subject kind) => Math.Max(0f, e.Stats.Apply(Stat.DamagePct, baseValue, Subjects.Of(Subject.Item, kind).Slotted()));
            /// <summary>
            /// Apply at 1 minus Apply at 0 removes any flat part, leaving just the multiplier; a
            /// piece with no rolls gives 1.
            /// </summary>
            internal static float Typed(ItemDrop.ItemData item, Subject element) { var e = ItemAffixes.Read(item); if (e == null) return 1f; var s = Subjects.Of(Subject.Item, element).Slotted(); return e.Stats.Apply(Stat.DamagePct, 1f, s) - e.Stats.Apply(Stat.DamagePct, 0f, s); }
        }

        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), typeof(int), typeof(float))]
        private static class Armour
        {
            /// <summary>
            /// Zero armour is left as is, so percentage armour never gives armour to pieces with
            /// none.
            /// </summary>
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result) { if (Bare == 0 && __result > 0f) __result = ItemAffixes.Apply(__instance, Stat.ArmorPct, __result, Subject.None); }
        }
    }
}
