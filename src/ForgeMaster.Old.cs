using System;
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The Eternal Forge. While the notable is held: equipped items and living weapons slowly regain durability; a rise in
    /// the tree's durability share plays a temper cue; master-crafted equipped armour stands firmer in proportion to its maximum
    /// durability; a weapon's damage gains a quench from its current durability; and the player's own direct blows are scaled.
    /// The maximum durability is remembered per item so that current durability keeps its proportion when the maximum changes.</summary>
    public static class ForgeMaster
    {
        public const string Key = "asc-forge-master";
        public const string KeeperKey = "pt_fg_keeper";
        private const string MaxKey = "pt_fg_mx";
        private const int ForeignTags = 672138210;

        private static readonly System.Globalization.CultureInfo Inv = System.Globalization.CultureInfo.InvariantCulture;

        internal static StatSet S { get { return Progress.Current?.Stats; } }
        internal static bool Has(Stat st) { return S?.Has(st) ?? false; }
        internal static float T(string id) { return Tunables.Of(id); }

        // ===== which items are ours (memoised; refreshed on a poll and on add/remove — never a per-call scan of the bags) =====
        static readonly HashSet<ItemDrop.ItemData> owned = new HashSet<ItemDrop.ItemData>();
        static float ownedAt = -1f;
        static int ownedCount = -1;
        static string myId = "";
        static Inventory ownedInv = null;

        static void RefreshOwned(Player p)
        {
            Inventory inv = p.GetInventory();
            if (inv == null) { owned.Clear(); return; }
            List<ItemDrop.ItemData> all = inv.GetAllItems();
            // The scan is skipped while the same inventory keeps the same item count for under
            // 0.25 s. A swap that leaves the count unchanged is therefore seen within that window
            // at the latest.
            if (inv == ownedInv && all.Count == ownedCount && Time.time - ownedAt < 0.25f) return;
            ownedInv = inv; ownedCount = all.Count; ownedAt = Time.time;
            owned.Clear();
            foreach (ItemDrop.ItemData it in all) if (it != null) owned.Add(it);
            // myId is only set here, so the stamp check in Owned relies on this refresh having run
            // first.
            myId = p.GetPlayerID().ToString(Inv);
        }

        /// <summary>True when the item belongs to the local player: a keeper stamp must match the player's id; an unstamped item
        /// is claimed by membership in the local inventory.</summary>
        public static bool Owned(ItemDrop.ItemData it)
        {
            var p = Player.m_localPlayer;
            if (it == null || p == null) return false;
            RefreshOwned(p);
            string kid;
            // A keeper stamp decides ownership on its own, so a stamped item is never claimed
            // through inventory membership.
            if (it.m_customData != null && it.m_customData.TryGetValue(KeeperKey, out kid)) return kid == myId;
            return owned.Contains(it);
        }

        /// <summary>Forces the next ownership check to rescan the inventory.</summary>
        internal static void ForgetOwned()
        {
            // Setting the time stamp to -1 makes the age check fail, and setting the count to -1
            // never matches a real count.
            ownedAt = -1f;
            ownedCount = -1;
        }

        // ===== durability: the share =====

        /// <summary>Flat durability added to an item by the tree, read from the affixes that apply to this item's own slot
        /// (bonuses coming from equipped items are left out). 0 when none applies.</summary>
        public static float OwnedDurability(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null || !it.m_shared.m_useDurability || Resurrection.Is(it)) return 0f;
            StatSet s = S; if (s == null || !Owned(it)) return 0f;
            // The result never drops below -0.9, whatever the affixes sum to.
            return Mathf.Max(-0.9f, s.Get(Stat.DurabilityFlat, ChipsOf(it).Where(WithoutEquipped)));
        }

        /// <summary>The playing flat a living weapon gains from your constructs (its directed durability rows). 0 for anything else.</summary>
        public static float ConstructDurability(ItemDrop.ItemData it)
        {
            if (!LivingWeapon(it)) return 0f;
            Player p = Player.m_localPlayer;
            StatSet s = S;
            return Constructs.Rows(p, Stat.CraftDurabilityPct, Subject.None) + Constructs.Rows(p, Stat.MaxHealthPct, Subject.None)
                + (CreatureBonuses.MinionHealthFactor(s) - 1f);
        }

        /// <summary>True for a living weapon of the local player (keeper stamp, or an eligible item held in a forge slot).</summary>
        public static bool LivingWeapon(ItemDrop.ItemData it)
        {
            if (it == null || it.m_shared == null) return false;
            var p = Player.m_localPlayer;
            if (p == null) return false;
            string kid;
            if (it.m_customData != null && it.m_customData.TryGetValue(KeeperKey, out kid)) return kid == p.GetPlayerID().ToString(Inv);
            return ForgeHost.SlotOf(it) != null && ForgeHost.EligibleKind(it);
        }

        /// <summary>
        /// A null override list counts as applying to the item itself.
        /// </summary>
        static bool WithoutEquipped(Subject[] overs) { return overs == null || Array.IndexOf(overs, Subject.FromEquipped) < 0; }

        /// <summary>The flat damage a weapon gains from its current durability, in damage points. 0 unless the quench stat is held
        /// and the item is an owned weapon that uses durability.</summary>
        public static float QuenchAdd(ItemDrop.ItemData it, int quality = -1)
        {
            if (!IsWeapon(it) || !it.m_shared.m_useDurability || !Has(Stat.ForgeQuench) || !Owned(it)) return 0f;
            // Quench scales with current durability, not the maximum. For example, durability 200
            // with quench-per-100 at 5 adds 10 damage points. Negative durability or a negative
            // tunable adds 0.
            return Mathf.Max(0f, it.m_durability) * Mathf.Max(0f, T("forge.quench-per-100")) * 0.01f;
        }

        public static bool IsWeapon(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.ItemType t = it?.m_shared?.m_itemType ?? 0;
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.Bow || t == ItemDrop.ItemData.ItemType.TwoHandedWeaponLeft;
        }

        /// <summary>The subjects that apply to an item: the weapon subject for a weapon, its own equip slot's subjects for armour,
        /// none otherwise.</summary>
        internal static Subjects ChipsOf(ItemDrop.ItemData it)
        {
            if (IsWeapon(it)) return Subjects.Of(Subject.ItemWeapon);
            EquipSlot slot = EquipmentDefences.SlotOf(it);
            return slot == EquipSlot.Helmet || slot == EquipSlot.Body || slot == EquipSlot.Legs || slot == EquipSlot.Shoulder || slot == EquipSlot.Shield
                ? EquipmentDefences.ChipsOf(slot) : Subjects.None;
        }

        // ===== masterwork =====

        /// <summary>Extra fraction (0..Cap) a master-crafted equipped armour adds to its own armour.</summary>
        public static float MarkIncrease(ItemDrop.ItemData it)
        {
            if (!EquipmentDefences.Wear(it) || !it.m_shared.m_useDurability || !Has(Stat.ForgeMasterwork)) return 0f;
            var p = Player.m_localPlayer;
            if (p == null || !p.IsItemEquiped(it)) return 0f;
            // The bonus grows with maximum durability and is clamped to 0..cap. For example, max
            // 400 with masterwork-per-100 at 0.05 gives 0.2, unless the cap is lower.
            return Mathf.Clamp(T("forge.masterwork-per-100") * Mathf.Max(0f, it.GetMaxDurability()) / 100f, 0f, Mathf.Max(0f, T("forge.masterwork-cap")));
        }

        // ===== mending the gear =====

        /// <summary>The per-second durability rate as a fraction of item max, scaled by repair work speed. 0 without the mend stat.</summary>
        public static float MendRate(StatSet s)
        {
            return s != null && s.Has(Stat.ForgeMend) ? Mathf.Max(0f, T("forge.mend-rate")) * Mathf.Max(0f, 1f + s.Get(Stat.WorkSpeedPct, Subjects.Of(Subject.Repair).Slotted())) : 0f;
        }

        static float mendNext, mendFxAt;
        public static int Rescaled;
        public static float Mended;
        public static int MendedItems;
        public static int TemperShown;
        public static int SelfReduced;
        public static float LastOwnDamage;
        public static Character LastOwnTarget;

        static void MendTick(Player p)
        {
            if (Time.time < mendNext) return;
            mendNext = Time.time + 0.5f;
            float rate = MendRate(S);
            if (rate <= 0f) return;
            float put = 0f; int n = 0; bool full = false;
            Vector3 at = p.GetCenterPoint();
            void Mend(ItemDrop.ItemData it, Vector3 where)
            {
                if (it == null || it.m_shared == null || !it.m_shared.m_useDurability || Resurrection.Is(it)) return;
                float max = it.GetMaxDurability(); if (max <= 0f || it.m_durability >= max) return;
                // A tick runs every half second, so each tick restores half the per-second
                // fraction of the maximum, never past the maximum. For example, max 200 at rate
                // 0.01 restores 1 point per tick.
                float add = Mathf.Min(max - it.m_durability, max * rate * 0.5f);   // the call is per half second — the rate is per second
                it.m_durability += add; put += add; n++; at = where;
                if (it.m_durability >= max - 0.001f) full = true;
            }
            foreach (ItemDrop.ItemData it in p.GetInventory().GetEquippedItems()) Mend(it, p.GetCenterPoint());
            foreach (ForgeHost.Slot sl in ForgeHost.Slots)
            {
                // An item that is both in a forge slot and equipped is skipped here, so it is
                // mended only once per tick.
                if (sl.Item == null || p.IsItemEquiped(sl.Item)) continue;           // the local player's own equip already counts
                Mend(sl.Item, sl.Blade != null ? sl.Blade.GetCenterPoint() : p.GetCenterPoint());
            }
            MendedItems = n; Mended += put;
            if (n == 0) { TimedStatus.Hide("Forge.Mend"); return; }
            TimedStatus.Show("Forge.Mend", "Eternal Forge", "Your equipped items and living weapons are mending their durability.", "v2:block", 1.2f, false,
                "+" + (rate * 100f).ToString("0.#", Inv) + "%", false, false, StatusIcons.Stats(Stat.ForgeMend));
            // The cue plays at most once every three seconds, except when an item has just reached
            // full durability.
            if (full || Time.time >= mendFxAt)
            {
                mendFxAt = Time.time + 3f;
                ForgeMasterFx.Play(full ? ForgeMasterFx.Cue.MendDone : ForgeMasterFx.Cue.Mend, at, Vector3.up, 1f);
            }
        }

        // ===== temper as steel =====

        static float temperWas = float.NaN;
        static void TemperTick()
        {
            StatSet s = S; if (s == null) return;
            float durNow = s.Get(Stat.DurabilityPct) + s.Get(Stat.DurabilityPct, Subjects.Of(Subject.ItemWeapon).Slotted()) + s.Get(Stat.DurabilityPct, Subjects.Of(Subject.ItemArmour).Slotted());
            // The first tick only records a baseline. The cue plays only on a rise of more than
            // 0.001, never on a fall.
            if (!float.IsNaN(temperWas) && durNow > temperWas + 0.001f)
            {
                var p = Player.m_localPlayer;
                if (p != null) ForgeMasterFx.Play(ForgeMasterFx.Cue.Temper, p.GetCenterPoint(), Vector3.up, 1f);
                TemperShown++;
            }
            temperWas = durNow;
        }

        // =====  the hooks =====

        /// <summary>Remembers each item's maximum durability and, when the maximum changes, rescales the current durability so it
        /// keeps its proportion. Only the value at the item's own quality is handled.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetMaxDurability", new Type[] { typeof(int) })]
        private static class KeepShare
        {
            // Low priority lets higher-priority postfixes on the maximum run first, so this one
            // compares the adjusted value.
            [HarmonyPriority(Priority.Low)]
            static void Postfix(ItemDrop.ItemData __instance, int quality, ref float __result)
            {
                try
                {
                    ItemDrop.ItemData it = __instance;
                    if (it == null || it.m_shared == null || it.m_customData == null || !it.m_shared.m_useDurability || Resurrection.Is(it) || __result <= 0f) return;
                    // Calls at any other quality, such as tooltip previews of an upgrade, must not
                    // rescale or overwrite the stored maximum.
                    if (quality != it.m_quality + ItemQuality.Bonus(it)) return;     // only the finished value, not a preview at another quality
                    bool has = it.m_customData.TryGetValue(MaxKey, out string v);
                    float flat = 0f;
                    if (!has)
                    {
                        flat = DurabilityAffixes.CharacterPart(it);
                        // Items with no stored maximum and no character part are left unstamped,
                        // so plain items never gain the custom data key.
                        if (Mathf.Approximately(flat, 0f)) return;
                    }
                    float baseMax;
                    // A stored value that fails to parse, or is not positive, is treated as equal
                    // to the current result, so nothing is rescaled on that read.
                    if (has) { if (!float.TryParse(v, System.Globalization.NumberStyles.Float, ForgeMaster.Inv, out baseMax) || baseMax <= 0f) baseMax = __result; }
                    else
                    {
                        float pct = DurabilityAffixes.Increased(it) - flat + Crafting.MakersDurability(it);
                        // With no stored maximum, the earlier maximum is rebuilt by removing the
                        // flat character part from the multiplier. For example, __result 220, pct
                        // 0.1 and flat 0.1 give 220 × 1.1 / 1.2 ≈ 201.7. Both factors are floored
                        // at 0.1 so a large negative bonus cannot divide by zero or flip the sign.
                        baseMax = __result * Mathf.Max(0.1f, 1f + pct) / Mathf.Max(0.1f, 1f + pct + flat);
                    }
                    // A relative tolerance of 0.2% absorbs float noise between reads. Without it,
                    // repeated reads of an unchanged maximum could nudge the durability each time.
                    if (Mathf.Abs(__result - baseMax) > 0.002f * baseMax)                // the maximum changed
                    {
                        // Current durability keeps its share of the maximum. For example, 100 of a
                        // remembered 200 becomes 110 when the maximum reads 220. The result is
                        // clamped to 0..new maximum.
                        it.m_durability = Mathf.Clamp(it.m_durability * __result / baseMax, 0f, __result);
                        it.m_customData[MaxKey] = __result.ToString("R", ForgeMaster.Inv);
                        Rescaled++;
                    }
                    else if (!has) it.m_customData[MaxKey] = __result.ToString("R", ForgeMaster.Inv);
                }
                catch (Exception e) { LogOnce.Say("[Forge]", "durability share: " + e.Message, true); }
            }
        }

        /// <summary>The steel quench joins the weapon's damage: the postfix spreads it over the damage types in proportion to
        /// their share of the total.</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
        private static class Quench
        {
            static bool Prepare() => true;
            // High priority applies the quench before lower-priority postfixes on the damage run.
            [HarmonyPriority(Priority.High)]
            static void Postfix(ItemDrop.ItemData __instance, int quality, ref HitData.DamageTypes __result)
            {
                try
                {
                    if (!ForgeMaster.IsWeapon(__instance)) return;
                    float add = ForgeMaster.QuenchAdd(__instance, Mathf.Max(1, quality - ItemQuality.Bonus(__instance)));
                    if (add <= 0f) return;
                    ref HitData.DamageTypes t = ref __result;
                    float sum = t.m_damage + t.m_blunt + t.m_slash + t.m_pierce + t.m_fire + t.m_frost + t.m_lightning + t.m_poison + t.m_spirit;
                    // A weapon with no positive damage gets nothing, which also keeps the division
                    // below from dividing by zero.
                    if (sum <= 0f) return;
                    // The added points are spread by each type's share of the total, so the damage
                    // mix is unchanged. For example, slash 40 and fire 10 with add 10 give r =
                    // 0.2, so slash becomes 48 and fire 12, a total of 60.
                    float r = add / sum;
                    t.m_damage += t.m_damage * r; t.m_blunt += t.m_blunt * r; t.m_slash += t.m_slash * r; t.m_pierce += t.m_pierce * r;
                    t.m_fire += t.m_fire * r; t.m_frost += t.m_frost * r; t.m_lightning += t.m_lightning * r; t.m_poison += t.m_poison * r; t.m_spirit += t.m_spirit * r;
                }
                catch (Exception e) { LogOnce.Say("[Forge]", "edge of ages: " + e.Message, true); }
            }
        }

        /// <summary>Masterwork stands the equipped armour firmer through the tree (ItemData.GetArmor is the one armour read).</summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), "GetArmor", new Type[] { typeof(int), typeof(float) })]
        private static class Mark
        {
            static bool Prepare() => true;
            static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Items with no armour gain nothing, because the bonus is a multiplier.
                if (__result <= 0f) return;
                float add = ForgeMaster.MarkIncrease(__instance);
                if (add > 0f) __result *= (1f + add);
            }
        }

        /// <summary>When the local player equips an armour that gains from masterwork, the mark cue plays and the defences are
        /// refreshed.</summary>
        [HarmonyPatch(typeof(Humanoid), "EquipItem")]
        private static class MarkOnEquip
        {
            static bool Prepare() => true;
            static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                if (!__result || __instance != (UnityEngine.Object)Player.m_localPlayer || !EquipmentDefences.Wear(item)) return;
                if (ForgeMaster.MarkIncrease(item) <= 0f) return;
                ForgeMasterFx.Play(ForgeMasterFx.Cue.Mark, __instance.GetCenterPoint() + Vector3.up * 0.3f, Vector3.up, 1f);
                // The defences are refreshed so the new armour value is picked up.
                EquipmentDefences.Invalidate();
            }
        }

        /// <summary>Hits on others: a blade's hit goes to the forge host; the local player's own blow is scaled by the self-damage
        /// tunable; an attack on an enemy plays the quench cue and is reported to the forge host.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Outgoing
        {
            static bool Prepare() => true;
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Character __instance, HitData hit)
            {
                try
                {
                    var p = Player.m_localPlayer;
                    if (p == null || hit == null || __instance == null || __instance == (UnityEngine.Object)p) return;
                    Character atk = hit.GetAttacker();
                    // Damage dealt by anyone other than the local player is handed to the forge
                    // host, and nothing else here touches it.
                    if (atk != (UnityEngine.Object)p) { ForgeHost.OnBladeHit(__instance, hit, atk); return; }
                    // Hits from living steel are not the player's own blows, so they are neither
                    // scaled nor reported.
                    if (ForgeHost.IsLivingSteel(hit)) return;
                    if (ForgeMaster.Has(Stat.ForgeInherit) && OwnBlow(hit))
                    {
                        // The self-damage tunable is floored at 0, so it can weaken or strengthen
                        // a blow but never turn it negative.
                        hit.m_damage.Modify(Mathf.Max(0f, ForgeMaster.T("forge.self-damage")));
                        SelfReduced++;
                    }
                    // Only attack hits on enemies play the cue and reach the forge host. The
                    // scaling above has already been applied to every qualifying own blow.
                    if (!HitKinds.IsAttackHit(hit) || !BaseAI.IsEnemy(p, __instance)) return;
                    var weapon = p.GetCurrentWeapon();
                    if (weapon != null && ForgeMaster.QuenchAdd(weapon) > 0f && !hit.m_ranged) ForgeMasterFx.Play(ForgeMasterFx.Cue.Quench, hit.m_point, -hit.m_dir, 1f);
                    ForgeHost.OnManualHit(p, __instance);
                }
                catch (Exception e) { LogOnce.Say("[Forge]", "hit: " + e.Message, true); }
            }
        }

        /// <summary>Your own blow, remembered as it is struck.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class OwnLast
        {
            static bool Prepare() => true;
            /// <summary>
            /// Running last, after the Low-priority scaling prefix, means the remembered total is
            /// the damage after scaling.
            /// </summary>
            [HarmonyPriority(Priority.Last)]
            static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || hit.GetAttacker() != (UnityEngine.Object)Player.m_localPlayer || ForgeHost.IsLivingSteel(hit) || !OwnBlow(hit)) return;
                LastOwnDamage = hit.GetTotalDamage(); LastOwnTarget = __instance;
            }
        }

        /// <summary>A real blow of yours — a direct attack or spell hit that carries none of the foreign hit tags and is not a
        /// phantom, an echo, a thorns hit or a transferred hit.</summary>
        static bool OwnBlow(HitData hit)
        {
            if (!HitKinds.IsDirect(hit)) return false;
            HitSource note = CriticalHits.SourceOf(hit);
            if (note != HitSource.Attack && note != HitSource.Spell) return false;
            // The hit's own tags and the current hit context are combined, and any overlap with
            // the foreign tag mask disqualifies the blow.
            if ((((int)CriticalHits.TagsOf(hit) | (int)HitContext.Current) & ForeignTags) != 0) return false;
            return !Phantoms.Is(hit) && !Combat.Echo.Is(hit) && !Combat.Thorns.IsHit(hit) && !AllyLinks.IsTransferred(hit);
        }

        /// <summary>Runs the mending, the temper check and the forge host for the local player each frame.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Ticker
        {
            static bool Prepare() => true;
            static void Postfix(Player __instance)
            {
                // Every player instance runs Update. Only the local player drives the mending,
                // temper and forge host.
                if (__instance != (UnityEngine.Object)Player.m_localPlayer) return;
                try { ForgeMaster.MendTick(__instance); ForgeMaster.TemperTick(); ForgeHost.Tick(__instance); }
                catch (Exception e) { Guard.Report("кузнец живой стали", e); }
            }
        }
    }
}
