/*
 * Multiplies the local player's attack stamina, bow-draw stamina and attack Eitr by a price read
 * from the gem node that makes the attack, through Harmony postfixes on the game's cost methods.
 * Factor turns a gem's level into a multiplier, and Of(Node) applies it to a node. Price
 * multiplies that by the jewels' CostMore, and OfAttack picks the node for an attack and chooses
 * between the level factor alone and the full price. A bow drain has no attack of its own, so a
 * prefix on the draw update records the weapon in a thread-static field; the drain postfix checks
 * that field and a finalizer restores it. For Eitr, one postfix first replaces the base cost of
 * secondary and imported attacks, and a later one scales the result.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// What using a gem costs: the stamina and the Eitr of the local player's attacks and
    /// draws, scaled by the level of the gem that makes them and the jewels around it.
    /// </summary>
    public static class GemCost
    {
        /// <summary>
        /// The <see cref="Tunables"/> knob for what a gem costs more for each
        /// <see cref="GemInstance.Rank">level</see> past the first.
        /// </summary>
        public const string PerLevelKnob = "gem.cost.per-level";
        /// <summary>
        /// The weapon the local player is drawing, or null: it is set only around the draw
        /// itself, so the draw's stamina drain knows which weapon it is priced for.
        /// </summary>
        [ThreadStatic]
        private static ItemDrop.ItemData drawing;

        /// <summary>How much a gem level past the first adds, as a fraction of the cost.</summary>
        public static float PerLevel
        {
            // A negative knob reads as zero, so higher levels never make a gem cheaper.
            get { return Mathf.Max(0f, Tunables.Of(PerLevelKnob)); }
        }

        /// <summary>
        /// The factor for a gem fitted at <paramref name="level"/> (at least one): a ranked
        /// skill gem (<see cref="GemDef.IsSkill"/>, not <see cref="GemDef.Rankless"/>) costs
        /// <see cref="PerLevel"/> more for each level past the first; any other gem is <b>1</b>.
        /// </summary>
        public static float Factor(GemDef d, int level)
        {
            // Worked example: with PerLevel 0.1, a level 3 gem gives 1 + 0.1 * 2 = 1.2. A level of
            // 0 or below is treated as 1, which gives exactly 1.
            return d != null && d.IsSkill && !d.Rankless
                ? 1f + PerLevel * (Mathf.Max(1, level) - 1)
                : 1f;
        }

        /// <summary>
        /// The level factor for a gem node: one for a node without a gem, the gem's own
        /// otherwise.
        /// </summary>
        public static float Of(Node n)
        {
            return n != null && n.Gem != null ? Factor(n.Def, n.Rank) : 1f;
        }

        /// <summary>
        /// What using the gem is multiplied by, jewels included: the level factor times the
        /// cost the jewels around it add.
        /// </summary>
        public static float Price(Node n)
        {
            // Example: a level factor of 1.2 with CostMore 1.25 gives 1.5. A negative CostMore is
            // clamped to zero, which makes the gem's use free.
            return n != null && n.Gem != null ? Of(n) * Mathf.Max(0f, n.Mods.CostMore) : 1f;
        }

        /// <summary>
        /// <paramref name="cost"/>, scaled for the gem that is spending the mana or the
        /// stamina: a cost of zero stays zero.
        /// </summary>
        public static float Of(Node n, float cost)
        {
            return cost * Price(n);
        }

        /// <summary>
        /// What a skill's spell (or, triggered, the spell it triggers) takes in Eitr with
        /// <paramref name="weapon"/>, as <see cref="CombatCategories.EitrFactor"/> makes of it:
        /// zero if it costs nothing.
        /// </summary>
        public static float Eitr(Node n, ItemDrop.ItemData weapon, bool triggered = false)
        {
            var cost = triggered ? MetaEnergy.TriggerCost(n) : SpellGems.Cost(n);
            // Returning before the affix lookup keeps a free spell at exactly zero, whatever the
            // weapon.
            if (cost <= 0f) return 0f;
            var stats = Progress.Current?.Stats;

            // A weapon without shared data contributes default affixes instead of its own.
            return cost * CombatCategories.EitrFactor(stats, weapon?.m_shared != null ? WeaponAffixes.For(weapon, true, false, null) : default, true);
        }

        /// <summary>
        /// <see cref="Price"/> of the gem with the id, the highest of them when the board
        /// holds more than one.
        /// </summary>
        public static float OfGem(string id)
        {
            var s = GemPlayer.Scheme;
            if (s == null || id == null) return 1f;
            // With no working node for the id, the loop never matches and the result stays 1.
            // Otherwise the first match sets f and later ones can only raise it, so prices 1.2 and
            // 1.5 give 1.5.
            var f = 1f;
            var any = false;
            foreach (var n in s.Nodes.Values)
                if (n.Works && n.Def.Id == id)
                {
                    var v = Price(n);
                    f = any ? Mathf.Max(f, v) : v;
                    any = true;
                }
            return f;
        }

        /// <summary>
        /// <see cref="Price"/> of the gem node that covers the row, for the attack cast
        /// under <paramref name="weapon"/>.
        /// </summary>
        public static float OfRow(Stat row, ItemDrop.ItemData weapon = null)
        {
            return Price(GemTechniques.NodeOfRow(row, weapon));
        }

        /// <summary>
        /// What a whole attack costs more, stamina or Eitr, for the gem node that makes it.
        /// Eitr is scaled only for a spell or an imported skill; a spell that is not an
        /// imported skill takes the level factor alone, everything else the full price.
        /// </summary>
        public static float OfAttack(Attack a, ItemDrop.ItemData weapon, bool eitr)
        {
            if (a == null) return 1f;
            // The draw postfix passes its weapon explicitly. The stamina postfix passes null and
            // falls back to the attack's own weapon.
            weapon = weapon ?? a.m_weapon;
            var k = AltAttacks.MadeBy(a);
            // An imported skill is priced in full, for stamina as for Eitr.
            var fixedCost = GemCatalog.Find(k?.GemId)?.ImportedSkill != null;
            // Only the Eitr path can stop here. A non-spell attack that is not an imported skill
            // keeps its Eitr unscaled, while stamina always goes on to the node's price.
            if (eitr && (k == null || !k.Spell) && !fixedCost) return 1f;
            // Hand attacks of spell gems are tied to the weapon's hand node rather than being
            // looked up by attack.
            var node = SpellGems.IsHand(a) ? SpellGems.HandFor(weapon) : GemTechniques.NodeOfAttack(a, k, weapon);
            // Resulting cases: stamina always takes Price. Eitr takes Of (the level factor only)
            // for a non-imported spell, and Price for an imported skill. A missing node gives 1
            // either way.
            return eitr && k != null && k.Spell && !fixedCost ? Of(node) : Price(node);
        }

        /// <summary>
        /// Whether the attack's Eitr is worked out from its own base cost: a non-primary
        /// attack of an imported skill, or a secondary attack of a weapon with an imported
        /// primary.
        /// </summary>
        static bool UsesSecondaryEitr(Attack attack, ItemDrop.ItemData weapon)
        {
            var k = AltAttacks.MadeBy(attack);
            // A non-primary attack of an imported skill always counts. In every other case it
            // counts only when the weapon has an imported primary and the attack is one of its
            // secondaries.
            return k == null || k.Primary
                    || GemCatalog.Find(k.GemId)?.ImportedSkill == null
                   ? ImportedWeaponSkills.PrimaryOf(weapon) != null && SecondaryAttacks.Secondary(attack)
                   : true;
        }

        /// <summary>
        /// Last priority lets this multiply whatever the other postfixes have already made of the
        /// stamina cost.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackStamina))]
        [HarmonyPriority(Priority.Last)]
        private static class AttackStamina
        {
            private static void Postfix(Attack __instance, ref float __result)
            {
                // Zero or negative costs, and the attacks of characters other than the local
                // player, are left as the game computed them.
                if (__result <= 0f || __instance?.m_character == null || __instance.m_character != Player.m_localPlayer) return;

                try
                {
                    __result *= OfAttack(__instance, null, false);
                }
                catch (Exception e)
                {
                    // OfAttack is evaluated before the assignment, so on failure the cost keeps
                    // its unscaled value and the attack goes on.
                    Guard.Report("gem cost: attack stamina", e);
                }
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateAttackBowDraw))]
        private static class Draw
        {
            /// <summary>
            /// The previous value is saved in __state, so a nested draw puts it back instead of
            /// clearing it.
            /// </summary>
            private static void Prefix(Player __instance, ItemDrop.ItemData weapon, out ItemDrop.ItemData __state)
            {
                __state = GemCost.drawing;
                // Other characters' draws clear the field, so their drains are never scaled.
                GemCost.drawing = __instance == Player.m_localPlayer ? weapon : null;
            }
            /// <summary>
            /// A finalizer runs even when the draw throws, so the field never outlives the draw.
            /// </summary>
            private static void Finalizer(ItemDrop.ItemData __state) { GemCost.drawing = __state; }
        }
        /// <summary>
        /// What the local player's draw spends from the stamina bag, priced by the weapon's
        /// own attack while that weapon is being drawn.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetDrawStaminaDrain))]
        [HarmonyPriority(Priority.Last)]
        private static class DrawStamina
        {
            private static void Postfix(ItemDrop.ItemData __instance, ref float __result)
            {
                // Only the drain of the weapon currently being drawn is scaled. A drain queried
                // outside a draw sees no weapon and passes through unchanged.
                if (__result <= 0f || drawing == null || __instance != drawing || __instance.m_shared?.m_attack is null)
                    return;

                try
                {
                    // The drain has no attack of its own, so the draw is priced by the weapon's
                    // primary attack.
                    __result *= OfAttack(__instance.m_shared.m_attack, __instance, false);
                }
                catch (Exception e)
                {
                    Guard.Report("gem cost: draw stamina", e);
                }
            }
        }
        /// <summary>
        /// The Eitr of an attack that <see cref="UsesSecondaryEitr"/>: its own base cost,
        /// less a third at full skill in the weapon's skill, as Vanilla's formula goes.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), typeof(Character), typeof(ItemDrop.ItemData))]
        private static class ImportedSecondaryEitr
        {
            /// <summary>
            /// First priority makes this replacement run before AttackEitr, which then scales the
            /// replaced value.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Postfix(Attack __instance, Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                // Characters other than the local player, and weapons without shared data, keep
                // the game's own value.
                if (character == null || character != Player.m_localPlayer || weapon?.m_shared == null
                    || !UsesSecondaryEitr(__instance, weapon)) return;

                // Example: a base of 30 at skill factor 0.5 gives 30 * (1 - 0.165) = 25.05, and at
                // full skill 30 * 0.67 = 20.1. This overwrites the result, even a zero one.
                __result = __instance.m_attackEitr * (1 - .33f * character.GetSkillFactor(weapon.m_shared.m_skillType));
            }
        }
        /// <summary>
        /// What the local player's attack costs in Eitr, scaled by the gem that makes it
        /// (<see cref="OfAttack"/>).
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), typeof(Character), typeof(ItemDrop.ItemData))]
        [HarmonyPriority(Priority.Last)]
        private static class AttackEitr
        {
            private static void Postfix(Attack __instance, Character character, ItemDrop.ItemData weapon, ref float __result)
            {
                // A weapon without a primary attack is skipped, because the fallback below needs
                // that attack.
                if (__result <= 0f || character == null || character != Player.m_localPlayer || weapon?.m_shared?.m_attack == null)
                    return;

                try
                {
                    // An imported skill's attack and one that uses its own Eitr are priced
                    // by themselves; every other attack by the weapon's primary attack.
                    var h = GemCatalog.Find(AltAttacks.MadeBy(__instance)?.GemId)?.ImportedSkill != null
                            || UsesSecondaryEitr(__instance, weapon)
                        ? __instance
                        : weapon.m_shared.m_attack;
                    // The weapon is passed on, so OfAttack finds the node for this weapon rather
                    // than for the attack's own.
                    __result *= OfAttack(h, weapon, true);
                }
                catch (Exception e)
                {
                    Guard.Report("gem cost: attack eitr", e);
                }
            }
        }
    }
}
