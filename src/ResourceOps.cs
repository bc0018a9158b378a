/*
 * Rewires the local player's heals, blocks, staff Eitr cost and shield attacks through Harmony
 * patches on Valheim methods. Every heal passes through one prefix. It scales direct heals and
 * banks any excess over missing health as fortification, and a flag set around the food update
 * tells regen ticks apart from direct heals. A block prefix may pay a stamina shortfall with
 * health, then records stamina in a per-call state that its finalizer compares to turn parry
 * refunds into Eitr. The Medic shout is a small state machine: Blocked arms it, a secondary attack
 * start records the attack, its trigger frame heals allies in a cone, and Attack.Stop clears it.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
namespace PassiveTree;

/// <summary>
/// The passives that turn Valheim's own resources into something else. The
/// bonuses are the easy half; these are the half where +Stamina changes what
/// a block *feels* like, and where food past full becomes a shield instead
/// of a wasted press of eat.
/// </summary>
public static class ResourceOps
{
    /// <summary>
    /// Null when no progress is loaded, so Has then reads false instead of throwing.
    /// </summary>
    private static StatSet S => Progress.Current?.Stats;
    private static bool   Has(Stat s) => S?.Has(s) ?? false;

    // Overheal to fortification: healing past full becomes fortification, up
    // to the cap, and what doesn't fit just doesn't fit.
    //
    // RPC_Heal is the one place every heal passes through, and "hp is more
    // than missing" is exactly the definition of overheal.
    /// <summary>Set while the food regen tick runs; HealingEffectPct does not apply to it.</summary>
    private static bool regenTick;

    /// <summary>Overheal owed to fortification, kept until AddFortification takes it.</summary>
    private static float overheal;
    [HarmonyPatch(typeof(Player), nameof(Player.UpdateFood))]
    private static class Regen
    {
        static void Prefix() { regenTick = true; }
        /// <summary>
        /// The finalizer clears the flag even if UpdateFood throws, so a failed tick cannot leave
        /// later direct heals unscaled.
        /// </summary>
        static void Finalizer() { regenTick = false; }
    }
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal))]
    private static class Heals
    {
        /// <summary>
        /// High priority so lower-priority prefixes and the game's own heal see the already scaled
        /// amount.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Prefix(Character __instance, ref float hp)
        {
            // Only the local player's positive heals are touched; other characters and zero or
            // negative amounts pass through unchanged.
            if (__instance != Player.m_localPlayer || hp <= 0f) return;
            StatSet s = S;
            if (s == null) return;
            // Healing effect is for direct heals only: not the regen tick,
            // and not an indirect heal.
            if (!regenTick && !UniqueOps.Ticking)
            {
                float heal = s.Get(Stat.HealingEffectPct, Subjects.Of(Subject.Healing));
                // The multiplier is floored at 0, so a healing effect below -100% zeroes the heal
                // instead of making it negative: -1.5 gives max(0, -0.5) = 0.
                if (heal != 0f) hp *= Mathf.Max(0f, 1f + heal);
            }
            if (!s.Has(Stat.MasteryHealth1) || NewResources.FortMax <= 0f) return;

            // Overheal is the scaled heal minus missing health. Example: max 100, health 90 and a
            // heal of 25 give room 10 and over 15; with a share of 0.5, 7.5 is added to the bank,
            // which never exceeds FortMax.
            float room = __instance.GetMaxHealth() - __instance.GetHealth();
            float over = hp - Mathf.Max(0f, room);
            if (over > 0f)
                overheal = Mathf.Min(NewResources.FortMax, overheal + over * Tunables.Of("overheal.fort-share"));
            // The bank is emptied only when AddFortification reports taking something; otherwise
            // the amount waits for the next heal that reaches this point.
            if (overheal > 0f && NewResources.AddFortification(overheal) > 0f) overheal = 0f;
        }
    }
    // Soft-tissue becomes a shield: a share of the food's health is held as
    // a shield that others read.
    /// <summary>Health built from soft-tissue, as of the last time that math ran. The bar reads it.</summary>
    public static float FoodShield;

    /// <summary>With MasteryFed2, the food shield is the food's health times the shield share;
    /// otherwise, or with no food health, it is 0.</summary>
    public static float FoodToShield(float foodHealth)
    {
        // FoodShield is written on every call, the zero case included, so the bar never reads a
        // value left from an earlier food.
        if (!Has(Stat.MasteryFed2) || foodHealth <= 0f) { FoodShield = 0f; return 0f; }
        FoodShield = foodHealth * Tunables.Of("fed.shield-share");
        return FoodShield;
    }
    // Two masteries on the block. Stamina1: a block you lack the stamina for
    // takes the shortfall out of health instead, on a cooldown. Stamina2:
    // stamina a parry gave back is turned into Eitr.
    static float debtReady;

    /// <summary>
    /// Carried from the block prefix to its finalizer through Harmony's __state: whether the hit
    /// counted as a parry, and the stamina after any debt payment.
    /// </summary>
    private struct Breath { public bool Parry; public float Stamina; }

    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
    private static class Block
    {
        [HarmonyPriority(Priority.VeryLow)]
        static void Prefix(Humanoid __instance, HitData hit, out Breath __state)
        {
            // Default state means Parry is false, so the finalizer does nothing for other
            // characters or when no stats are loaded.
            __state = default;
            if (__instance != Player.m_localPlayer) return;
            Player p = (Player)__instance;
            StatSet s = S;
            if (s == null) return;
            p.GetCurrentBlocker();
            __state.Parry = Combat.IsParry(p, hit);

            // The shortfall against the block's drain is paid in health, at a
            // rate, against every attack, parried or not.
            if (s.Has(Stat.MasteryStamina1) && Time.time >= debtReady)
            {
                // The shortfall is the block's stamina drain minus current stamina; a drain of 20
                // with 5 stamina gives 15, and health pays 15 times the health-per-stamina
                // tunable.
                float mine = __instance.m_blockStaminaDrain - p.GetStamina();
                float hp = mine * Tunables.Of("debt.health-per-stamina");
                // Only when the payment leaves health at or above the floor.
                if (mine > 0f &&
                    p.GetHealth() - hp >= p.GetMaxHealth() * Tunables.Of("debt.health-floor"))
                {
                    // The payment goes through only when stamina is short and health stays at or
                    // above the floor share of max health. It tops stamina up by exactly the
                    // shortfall, so the block can afford its drain; a refused payment leaves the
                    // cooldown untouched.
                    p.SetHealth(p.GetHealth() - hp);
                    p.AddStamina(mine);
                    debtReady = Time.time + Cooldowns.Of(Tunables.Of("debt.cooldown"), Subject.PassiveEffect);
                    WaveFx.Play(WaveFx.Cue.RageGain, p.GetCenterPoint(), Vector3.up, 0.5f);
                }
            }
            // Captured after the debt top-up, so stamina bought with health is not counted as a
            // parry refund in the finalizer.
            __state.Stamina = p.GetStamina();
        }

        /// <summary>
        /// Runs even if BlockAttack throws; the local player and the mastery are checked again here
        /// because the state only says a parry was seen.
        /// </summary>
        static void Finalizer(Humanoid __instance, Breath __state)
        {
            // What a parry gave back is read after the block.
            if (!__state.Parry || __instance != Player.m_localPlayer || !Has(Stat.MasteryStamina2)) return;
            Player p = (Player)__instance;

            // The stamina gained is spent again and turned into Eitr.
            float gained = p.GetStamina() - __state.Stamina;
            // Only a gain is converted; a block that drained stamina leaves gained at or below
            // zero and ends here.
            if (gained <= 0f) return;
            // The refund is taken back before Eitr is given, so the parry yields Eitr in place of
            // stamina.
            p.UseStamina(gained);
            p.AddEitr(gained * Tunables.Of("breath.eitr-per-stamina"));
        }
    }
    // Grease: an oiled staff with uses left costs less Eitr per attack.
    [HarmonyPatch(typeof(Attack), nameof(Attack.GetAttackEitr), new System.Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    private static class Grease
    {
        static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result)
        {
            // Only the local player's positive Eitr costs, with an oiled staff that still has
            // uses, are scaled; everything else keeps the game's result.
            if (character != Player.m_localPlayer || __result <= 0f || !Oils.StaffOil(weapon) || Oils.Left(weapon) <= 0f) return;
            __result *= Tunables.Of("oil.staff-eitr");
        }
    }
    // The Medic shout: a shield block arms it, the next secondary attack with
    // a shield in hand spends it, and that attack's trigger frame heals the
    // allies in front of me.
    private static readonly List<Player> allies = new List<Player>();
    /// <summary>
    /// medicReady is set by Blocked and cleared when the shout's attack starts; medicFor ties it to
    /// the player who armed it; medicAttack holds the started attack until Attack.Stop clears it.
    /// </summary>
    private static bool medicReady;
    private static Attack medicAttack;
    private static Player medicFor;

    /// <summary>The shout is armed for this local player, who still has the mastery.</summary>
    internal static bool MedicReady(Humanoid h) =>
        medicReady && medicFor == h && h == Player.m_localPlayer && Has(Stat.MasteryHealing2);

    public static void Blocked(Player p, ItemDrop.ItemData blocker)
    {
        // Arms only for the local player with the mastery, and only when the blocking item is a
        // shield.
        if (p != Player.m_localPlayer || !Has(Stat.MasteryHealing2) || !ShieldOps.IsShield(blocker)) return;
        // The cue once, on the transition.
        if (!medicReady)
            MeleeBFx.Play(MeleeBFx.Cue.MedicReady, p.GetCenterPoint(), Vector3.up, 1f, 1f, MeleeBFx.Element.Physical);
        medicReady = true;
        medicFor = p;
        SkillLooks.State(p, "pt.look.medic", true);
    }
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.HaveSecondaryAttack))]
    private static class MedicAlternative
    {
        static void Postfix(ItemDrop.ItemData __instance, ref bool __result)
        {
            // Makes the current weapon report a secondary attack while the shout is armed and a
            // bash shield is available, so the secondary input can start the shout even with a
            // weapon that has none.
            Player p = Player.m_localPlayer;
            if (!__result && p != null && MedicReady(p) &&
                ShieldOps.BashShield(p) != null && p.GetCurrentWeapon() == __instance)
                __result = true;
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Medic
    {
        static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result)
        {
            // Only a secondary attack that actually started disarms the shout; a refused start
            // leaves it armed.
            if (!__result || !secondaryAttack) return;
            if (!MedicReady(__instance) || __instance != Player.m_localPlayer || ShieldOps.InHand(__instance) == null) return;
            medicReady = false;
            // The attack is kept by reference so the trigger, damage and stop patches can
            // recognise it.
            medicAttack = __instance.m_currentAttack;
            SkillLooks.State((Player)__instance, "pt.look.medic", false);
        }
    }

    // The heal fires on the attack frame and scales with the shield's power.
    // The allies are every living player within range and within 45° of where
    // I face, height ignored.
    [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
    private static class MedicHeal
    {
        [HarmonyPriority(Priority.First)]
        static void Prefix(Attack __instance)
        {
            // Other attacks pass. medicAttack stays set after the trigger until Stop, so the
            // damage block below covers the whole swing.
            if (__instance != medicAttack) return;
            Player p = __instance.m_character as Player;
            if (p == null) return;

            ItemDrop.ItemData shield = ShieldOps.InHand(p);
            // The heal is the shield's power times the medic knob, with a flat 10 in place of
            // power when the item in hand is not a shield.
            float heal = (ShieldOps.IsShield(shield) ? ShieldOps.Power(S, shield) : 10f) * PassiveTree.Gems.GemLevels.Knob("medic.heal-per-block");
            float range = Tunables.Of("medic.range");
            // The facing and each ally's offset are both flattened to the ground plane, so the 45°
            // test is a horizontal half-angle: a 90° cone in front, at any height.
            Vector3 facing = p.transform.forward;
            facing.y = 0f;
            foreach (Player ally in Player.GetAllPlayers())
            {
                if (ally == null || ally == p || ally.IsDead()) continue;
                Vector3 to = ally.transform.position - p.transform.position;
                to.y = 0f;
                if (to.magnitude <= range && Vector3.Angle(facing, to) <= 45f)
                {
                    ally.Heal(heal, true);
                    SkillLooks.Healed(ally, 1.2f); WaveFx.Play(WaveFx.Cue.Heal, ally.GetCenterPoint(), Vector3.up, 0.8f);
                }
            }
            // Me, last: the look only.
            SkillLooks.Healed(p, 2.2f);
        }
    }

    // Medic does no harm: while the shout's attack is mine and running, no
    // damage I deal reaches Character.Damage.
    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class MedicNoHarm
    {
        [HarmonyPriority(Priority.First)]
        static bool Prefix(HitData hit)
        {
            // Returning false skips Character.Damage entirely for hits from the local player while
            // their current attack is the shout's; all other hits run normally.
            Attack a = medicAttack;
            if (a == null || hit == null) return true;
            Player p = Player.m_localPlayer;
            return p == null || hit.GetAttacker() != p || p.m_currentAttack != a;
        }
    }
    [HarmonyPatch(typeof(Attack), nameof(Attack.Stop))]
    private static class MedicEnd
    {
        static void Postfix(Attack __instance)
        {
            // Clearing here ends both the trigger heal and the damage block for that attack.
            if (__instance == medicAttack) medicAttack = null;
        }
    }
    [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
    private static class Mark
    {
        /// <summary>
        /// First priority so the mark is placed before other StartAttack prefixes run; it also runs
        /// before the Medic postfix, which is why an armed shout is checked here.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static void Prefix(Humanoid __instance, bool secondaryAttack)
        {
            // Not while the shout is armed: that secondary attack is the shout.
            if (!secondaryAttack || MedicReady(__instance) || __instance != Player.m_localPlayer || !Has(Stat.MasteryCompanions1)) return;
            Player p = (Player)__instance;
            // Needs a shield in hand and a current weapon that is not the companion whistle.
            if (ShieldOps.InHand(p) == null || Companions.IsWhistle(((Humanoid)p).GetCurrentWeapon())) return;
            // Blocking may not have registered yet, so the held block buttons
            // count too.
            if (!((Character)p).IsBlocking() && !ZInput.GetButton("Block") &&
                !ZInput.GetButton("JoyBlock")) return;
            Companions.MarkTarget(p);
        }
    }
}
