using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// What the keeper's companions, pets and minions get from the keeper's passive rows. The keeper
    /// publishes the rows on its ZDO, and they are read there when they are paid. Outgoing damage, health,
    /// regeneration and incoming damage all read them.
    /// </summary>
    public static class CreatureBonuses
    {
        // Test offsets added to the published minion damage and health rows.
        internal static float TestMinionDamage;
        /// <summary>
        /// These offsets go into both the local minion formulas and the published minion rows.
        /// </summary>
        internal static float TestMinionHealth;

        /// <summary>The rows the keeper publishes. Each key is the stable hash of <c>"pt.cb."</c> plus the
        /// name and is cached after the first use.</summary>
        private static readonly string[] names =
        {
            "dmg.c", "dmg.p", "dmg.m", "hp.c", "hp.p", "hp.m",
            "tk.c", "tk.p", "tk.m", "rg.c", "ar.c", "ar.m",
            "gd.c", "gh.c", "gd.m", "gh.m", "rs.m", "am.m",
            "as.m", "ms.m", "sh.m", "cc.m", "cd.m", "ag.m", "rg.m",
            "rs.c", "rs.p", "dl.m", "dx.m", "th.m", "sk.d", "sk.h",
        };
        /// <summary>
        /// A zero entry means the hash has not been computed yet. A name that truly hashes to 0 is
        /// simply recomputed on every call.
        /// </summary>
        private static readonly int[] keys = new int[names.Length];

        /// <summary>The number of published rows.</summary>
        public static int Slots { get => names.Length; }

        /// <summary>
        /// The index must match the name's position in names. The cache only fills when it does,
        /// and out-of-range indices still hash correctly without caching.
        /// </summary>
        private static int K(int i, string name) => i >= 0 && i < keys.Length
            ? (keys[i] != 0 ? keys[i] : keys[i] = StringExtensionMethods.GetStableHashCode("pt.cb." + name))
            : StringExtensionMethods.GetStableHashCode("pt.cb." + name);

        /// <summary>
        /// Combines the keeper's additive increase with any multiplier. For example, sum 0.5 and
        /// more 1.2 give (1.5 × 1.2) − 1 = 0.8.
        /// </summary>
        private static float Slot(StatSet s, Stat stat, Subject who)
        {
            Subjects rows = Subjects.Of(who).Slotted();
            float sum = s.Get(stat, rows);
            float more = MoreOf(s, stat, who);
            // When there is no multiplier the plain sum is returned, so stats without one are
            // unaffected.
            return Mathf.Approximately(more, 1f) ? sum : (1f + sum) * more - 1f;
        }

        /// <summary>
        /// Only stats in MoreDamage.Hand carry a separate multiplier; all other stats use 1.
        /// </summary>
        private static float MoreOf(StatSet s, Stat stat, Subject who) => MoreDamage.Hand.Contains(stat)
            ? s.MulOf(stat, Subjects.Of(who).Slotted())
            : 1f;

        /// <summary>The share of the keeper's own <paramref name="own"/> row that is transferred to the unit
        /// kind.</summary>
        private static float Gift(StatSet s, Subject who, Subject what, Stat own)
        {
            Subjects rows = Subjects.Of(who, what);
            float transfer = Mathf.Max(0f, s.Get(Stat.ModifierTransferPct, rows.Slotted()));
            // For example, a transfer of 0.5 and a keeper damage of 0.4 with no multiplier give
            // 0.2. A transfer of zero or less gives nothing.
            return transfer <= 0f ? 0f : transfer * s.Get(own) * MoreOf(s, own, who);
        }

        /// <summary>
        /// A keeper with no network view or ZDO reads 0, the same as an unpublished row.
        /// </summary>
        private static float Read(Player keeper, int i) => keeper?.m_nview?.GetZDO()?.GetFloat(K(i, names[i]), 0f) ?? 0f;

        /// <summary>A minion's row, read off its keeper's ZDO. Anything that is not a minion with a keeper
        /// reads zero.</summary>
        private static float MinionRead(Character c, int i)
        {
            Role r = Of(c);
            return r.Minion && r.Keeper != null ? Read(r.Keeper, i) : 0f;
        }

        /// <summary>The minion damage increase and health factor from the keeper's own stats.</summary>
        public static float MinionDamageIncrease(StatSet s) =>
            s == null ? 0f : Slot(s, Stat.DamagePct, Subject.Minion)
            + Gift(s, Subject.Minion, Subject.DamageBonuses, Stat.DamagePct)
            + TestMinionDamage;
        /// <summary>
        /// The floor keeps a minion at 10% or more of its base health, even with large negative
        /// rows.
        /// </summary>
        public static float MinionHealthFactor(StatSet s) =>
            s == null ? 1f
                : Mathf.Max(0.1f, 1f + Slot(s, Stat.MaxHealthPct, Subject.Minion)
                    + Gift(s, Subject.Minion, Subject.HealthBonuses, Stat.MaxHealthPct) + TestMinionHealth);

        /// <summary>A minion's resistance row.</summary>
        public static float MinionResist(Character c) => MinionRead(c, 16);
        /// <summary>The pet and companion resistance rows of the unit's keeper.</summary>
        public static float CompanionResist(Character c)
        {
            Role r = Of(c);
            // A companion is always also a pet, so it receives both resistance rows.
            return r.Keeper == null ? 0f : (r.Pet ? Read(r.Keeper, 26) : 0f) + (r.Companion ? Read(r.Keeper, 25) : 0f);
        }
        public static float MinionArmour(Character c) => MinionRead(c, 17);
        public static float MinionAttackSpeed(Character c)
        {
            float s = MinionRead(c, 18);
            s = ForgeHost.AttackSpeedOf(c, s);
            return s;
        }
        public static float MinionMoveSpeed(Character c) => MinionRead(c, 19);
        public static float MinionShield(Character c) => MinionRead(c, 20);
        /// <summary>The minion crit chance from the keeper's stats, with a base of 0.05.</summary>
        public static float MinionChance(StatSet stats) => stats == null ? 0.05f : Mathf.Clamp01(stats.Apply(Stat.CritChance, 0.05f, Subjects.Of(Subject.Minion).Slotted()));
        /// <summary>A minion's published crit chance; 0.05 when the keeper has published none.</summary>
        public static float MinionCritChance(Character c)
        {
            Role r = Of(c);
            if (!r.Minion) return 0f;
            // Read directly rather than through MinionRead because the default here is the 0.05
            // base chance, not zero.
            return r.Keeper?.m_nview?.GetZDO()?.GetFloat(K(21, names[21]), 0.05f) ?? 0.05f;
        }
        public static float MinionCritDamage(Character c) => MinionRead(c, 22);
        /// <summary>A minion's aggression row.</summary>
        public static float MinionAggression(Character c) => MinionRead(c, 23);
        /// <summary>A minion's regeneration row.</summary>
        public static float MinionRegen(Character c) => MinionRead(c, 24);


        /// <summary>A unit's keeper and which kinds of unit it counts as.</summary>
        public struct Role
        {
            public Player Keeper;
            public bool Pet, Companion, Minion;
        }

        /// <summary>
        /// Summoned units are never pets. A pet becomes a companion only when it has a companion
        /// owner, and that owner takes precedence as the keeper.
        /// </summary>
        public static Role Of(Character c)
        {
            Role r = new Role();
            if (c == null || c.IsPlayer()) return r;
            r.Minion = TamingHunting.IsSummoned(c);
            r.Pet = !r.Minion && c.IsTamed();
            r.Companion = r.Pet && Companions.OwnerId(c) != 0L;
            if (r.Companion) r.Keeper = Companions.Owner(c);
            if (r.Keeper == null && (r.Pet || r.Minion)) r.Keeper = TamingHunting.Keeper(c);
            // A summoned skeleton also counts as a companion while the keeper holds the lone-thrall row.
            if (r.Minion && r.Keeper != null && Read(r.Keeper, 29) > 0f && SkeletonForms.IsSkeleton(c)) r.Companion = true;
            return r;
        }

        /// <summary>Whether the unit is at low health.</summary>
        private static bool LowHealth(Character c) => Levels.IsLow(c.GetHealth(), c.GetMaxHealth());

        /// <summary>Whether a living minion is at low health and its keeper has a low-health row.</summary>
        public static bool LowHealthRows(Character c)
        {
            Role r = Of(c);
            return r.Minion && r.Keeper != null && !c.IsDead() && LowHealth(c)
                && (Read(r.Keeper, 27) != 0f || Read(r.Keeper, 28) != 0f);
        }

        /// <summary>A minion's damage multiplier: the keeper's low-health multiplier while it is at low
        /// health, times the keeper's skeleton damage row for summoned skeletons. 1 for anything else.</summary>
        public static float DamageMore(Character c)
        {
            Role r = Of(c);
            if (!r.Minion || r.Keeper == null) return 1f;
            // Row 28 is published as a ratio minus 1. Flooring at zero keeps a negative row from
            // flipping the damage sign.
            float half = LowHealth(c) ? Mathf.Max(0f, 1f + Read(r.Keeper, 28)) : 1f;
            float skeleton = Read(r.Keeper, 30);
            if (skeleton == 0f || !SkeletonForms.IsSkeleton(c)) return half;
            return half * Mathf.Max(0f, 1f + skeleton);
        }

        /// <summary>The skeleton damage factor from the keeper's own stats.</summary>
        public static float SkeletonDamage(StatSet s) =>
            s == null ? 1f : Mathf.Max(0f, 1f + Slot(s, Stat.DamagePct, Subject.Skeleton));

        /// <summary>The skeleton health factor from the keeper's own stats.</summary>
        public static float SkeletonHealth(StatSet s) =>
            s == null ? 1f : Mathf.Max(0f, 1f + Slot(s, Stat.MaxHealthPct, Subject.Skeleton));

        /// <summary>The additive damage increase a unit gets from its keeper's rows, by the kinds of unit it
        /// counts as.</summary>
        public static float DamageIncrease(Character c)
        {
            Role r = Of(c); if (r.Keeper == null) return 0f;
            float sum = 0f;
            if (r.Pet) sum += Read(r.Keeper, 1);
            if (r.Companion) sum += Read(r.Keeper, 0) + Read(r.Keeper, 12);
            // Row 27 is the extra additive increase that applies only while the minion is at low
            // health.
            if (r.Minion) sum += Read(r.Keeper, 2) + Read(r.Keeper, 14) + (LowHealth(c) ? Read(r.Keeper, 27) : 0f);
            // Constructs are read from Spores and not from this class's rows.
            if (ForgeHost.IsBlade(c)) sum += Spores.Read(r.Keeper, Stat.DamagePct, Subject.Construct);
            return sum;
        }

        /// <returns>The unit's health factor from its keeper's rows, at least 0.1, times the skeleton health
        /// row for summoned skeletons.</returns>
        public static float HealthFactor(Character c)
        {
            Role r = Of(c); if (r.Keeper == null) return 1f;
            float sum = 0f;
            if (r.Pet) sum += Read(r.Keeper, 4);
            if (r.Companion) sum += Read(r.Keeper, 3) + Read(r.Keeper, 13);
            if (r.Minion) sum += Read(r.Keeper, 5) + Read(r.Keeper, 15);
            float factor = Mathf.Max(0.1f, 1f + sum);
            // The skeleton health row is applied only to summoned skeletons and multiplies after
            // the 0.1 floor.
            float skeleton = r.Minion ? Read(r.Keeper, 31) : 0f;
            if (skeleton == 0f || !SkeletonForms.IsSkeleton(c)) return factor;
            return factor * Mathf.Max(0f, 1f + skeleton);
        }

        /// <summary>The factor on the damage a unit takes, from its keeper's rows, clamped to 0.4–5.</summary>
        public static float TakenFactor(Character c)
        {
            Role r = Of(c); if (r.Keeper == null) return 1f;
            float sum = 0f;
            if (r.Pet) sum += Read(r.Keeper, 7);
            if (r.Companion) sum += Read(r.Keeper, 6);
            if (r.Minion) sum += Read(r.Keeper, 8);
            // For example, a sum of −0.8 is held at 0.4, so a unit always takes at least 40% of
            // the hit.
            return Mathf.Clamp(1f + sum, 0.4f, 5f);
        }

        private static readonly int[] Ailments =
        {
            SEMan.s_statusEffectBurning,
            SEMan.s_statusEffectPoison,
            SEMan.s_statusEffectFrost,
            SEMan.s_statusEffectLightning,
        };

        /// <summary>The local keeper publishes its rows on its ZDO once a second; all rows are zero while it
        /// is dead or has no stats. Only rows that changed are written.</summary>
        [HarmonyPatch(typeof(Player), nameof(Player.FixedUpdate))]
        private static class Publish
        {
            /// <summary>
            /// Shared by every player instance, but only the local player reaches the write.
            /// </summary>
            private static float next;

            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < next
                    || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                next = Time.time + 1f;
                ZDO z = __instance.m_nview.GetZDO();
                StatSet s = Progress.Current?.Stats;
                // The throttle is already advanced, so a missing ZDO means waiting a full second
                // before the next try.
                if (z == null) return;
                // Left all zero while the keeper is dead or has no stats, which clears the rows
                // that others read.
                float[] v = new float[names.Length];
                if (s != null && !__instance.IsDead())
                {
                    v[0] = Slot(s, Stat.DamagePct, Subject.Companion); v[1] = Slot(s, Stat.DamagePct, Subject.Pet);
                    v[2] = Slot(s, Stat.DamagePct, Subject.Minion);
                    v[3] = Slot(s, Stat.MaxHealthPct, Subject.Companion); v[4] = Slot(s, Stat.MaxHealthPct, Subject.Pet); v[5] = Slot(s, Stat.MaxHealthPct, Subject.Minion);
                    v[6] = Slot(s, Stat.DamageTakenPct, Subject.Companion); v[7] = Slot(s, Stat.DamageTakenPct, Subject.Pet); v[8] = Slot(s, Stat.DamageTakenPct, Subject.Minion);
                    v[9] = Slot(s, Stat.HealthRegenPct, Subject.Companion);
                    v[10] = s.Flat(Stat.ArmorPct, Subjects.Of(Subject.Companion).Slotted());
                    v[11] = Slot(s, Stat.AilmentResistPct, Subject.Minion); v[12] = Gift(s, Subject.Companion, Subject.DamageBonuses, Stat.DamagePct); v[13] = Gift(s, Subject.Companion, Subject.HealthBonuses, Stat.MaxHealthPct);
                    v[14] = Gift(s, Subject.Minion, Subject.DamageBonuses, Stat.DamagePct); v[15] = Gift(s, Subject.Minion, Subject.HealthBonuses, Stat.MaxHealthPct);
                    v[16] = Slot(s, Stat.ResistancePct, Subject.Minion);
                    v[17] = Slot(s, Stat.ArmorFlat, Subject.Minion);
                    v[18] = Slot(s, Stat.AttackSpeedPct, Subject.Minion);
                    v[19] = Slot(s, Stat.MoveSpeedPct, Subject.Minion);
                    v[20] = Slot(s, Stat.ShieldFlat, Subject.Minion);
                    v[21] = MinionChance(s);
                    v[22] = Slot(s, Stat.CritDamagePct, Subject.Minion);
                    // Unlike the neighbouring rows, this one uses the plain minion subject without
                    // the slotted rows.
                    v[23] = s.Get(Stat.AggressionPct, Subjects.Of(Subject.Minion));
                    v[24] = Mathf.Max(0f, s.Flat(Stat.HealthRegenPct, Subjects.Of(Subject.Minion).Slotted()));
                    v[25] = Slot(s, Stat.ResistancePct, Subject.Companion);
                    v[26] = Slot(s, Stat.ResistancePct, Subject.Pet);
                    Subjects high = Subjects.Of(Subject.Minion).Slotted();

                    // What the minion damage rows add under the low-health condition, additive and multiplied.
                    float h = s.Get(Stat.DamagePct, high), hp = s.MulOf(Stat.DamagePct, high);
                    (float add, float mul) l = Conditions.As(Condition.ReceiverLowHealth, () => (s.Get(Stat.DamagePct, high), s.MulOf(Stat.DamagePct, high)));
                    // Published as the extra that low health adds: an additive difference, and a
                    // multiplier ratio minus 1. The 0.01 floor guards the division.
                    v[27] = l.add - h; v[28] = l.mul / Mathf.Max(0.01f, hp) - 1f;
                    v[29] = s.Has(Stat.LoneThrall) ? 1f : 0f;
                    v[30] = Slot(s, Stat.DamagePct, Subject.Skeleton);
                    v[31] = Slot(s, Stat.MaxHealthPct, Subject.Skeleton);

                    // The test offsets are added after the gifts, so they reach readers on other
                    // peers as well.
                    v[2] += TestMinionDamage; v[5] += TestMinionHealth;
                }
                for (int i = 0; i < v.Length; i++)
                {
                    int k = K(i, names[i]);
                    // Only changed rows are written, which avoids sending unchanged data every
                    // second.
                    if (!Mathf.Approximately(z.GetFloat(k, 0f), v[i])) z.Set(k, v[i]);
                }
            }
        }

        /// <summary>
        /// Shortens burning, poison, frost and lightning on a minion by its keeper's ailment resistance row,
        /// at most by 90%.
        /// </summary>
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect),
            new Type[] { typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        private static class MinionAilments
        {
            private static void Postfix(SEMan __instance, StatusEffect __result)
            {
                Character c = __instance?.m_character;
                // Only effects with a positive duration are shortened, and only on the minion's
                // owner.
                if (__result == null || c == null || c.IsPlayer() || __result.m_ttl <= 0f
                    || c.m_nview == null || !c.m_nview.IsOwner()) return;
                int name = __result.NameHash();
                bool ailment = false;
                for (int i = 0; i < Ailments.Length; i++) if (Ailments[i] == name) { ailment = true; break; }
                if (!ailment) return;
                Role r = Of(c);
                if (!r.Minion || r.Keeper == null) return;
                // The 90% cap leaves an ailment on for at least a tenth of its duration.
                float ttl = Mathf.Clamp(Read(r.Keeper, 11), 0f, 0.9f);
                if (ttl > 0f) __result.m_ttl *= 1f - ttl;
            }
        }

        /// <summary>Incoming damage on a unit with a keeper, on its owner: scaled by the taken factor, then
        /// the companion armour row, then the pet and companion resistance against fire, frost, lightning,
        /// poison and spirit, capped at 75%.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Taken
        {
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || __instance.IsPlayer() || hit == null
                    || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return;
                Role r = Of(__instance);
                if (r.Keeper == null) return;
                float taken = TakenFactor(__instance);
                // Scales every damage type, physical included, before armour is applied.
                if (!Mathf.Approximately(taken, 1f)) hit.m_damage.Modify(taken);
                float armour = r.Companion ? Read(r.Keeper, 10) : 0f;
                if (armour > 0f) hit.ApplyArmor(armour);
                // The 75% cap leaves a unit taking at least a quarter of elemental and spirit
                // damage.
                float share = Mathf.Clamp((r.Pet ? Read(r.Keeper, 26) : 0f) + (r.Companion ? Read(r.Keeper, 25) : 0f), 0f, 0.75f);
                if (share > 0f)
                {
                    hit.m_damage.m_fire *= 1f - share;      hit.m_damage.m_frost *= 1f - share;
                    hit.m_damage.m_lightning *= 1f - share; hit.m_damage.m_poison *= 1f - share;
                    hit.m_damage.m_spirit *= 1f - share;
                }
            }
        }

        /// <summary>A companion's regeneration tick is raised by its keeper's regeneration row: the health the
        /// tick restored, scaled by the row, is healed on top.</summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.UpdateRegeneration))]
        private static class Regen
        {
            private static void Prefix(BaseAI __instance, out float __state)
            {
                // Health before the tick, so the postfix can measure what the tick restored.
                __state = __instance.m_character != null ? __instance.m_character.GetHealth() : 0f;
            }

            private static void Postfix(BaseAI __instance, float __state)
            {
                Character c = __instance.m_character;
                // Nothing happens unless the stock tick actually healed the unit.
                if (c == null || c.GetHealth() <= __state) return;
                Role r = Of(c);
                if (!r.Companion || r.Keeper == null) return;
                float regen = Read(r.Keeper, 9);
                // For example, a tick of 10 with a row of 0.5 heals 5 more.
                if (regen > 0f) c.Heal((c.GetHealth() - __state) * regen, false);
            }
        }
    }
}
