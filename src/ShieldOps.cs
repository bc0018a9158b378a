/*
 * Adds shield play for the local player through Harmony patches on game methods. Blocking gets
 * parry and stamina scaling. A tower can make elemental ranged hits blockable, and a successful
 * block arms a follow-up attack. Secondary attacks can become a shield bash, and holding run while
 * blocking starts a charge that rams enemies, trees and created targets. Each ram feeds the player
 * a flagged, blockable self-hit that several patches strip of harm. The patches share state
 * through static fields: a block arms flags, a started attack captures them, outgoing hits read
 * them, and Attack.Stop clears the captured attacks.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
  public static class ShieldOps {
    /// <summary>
    /// Null when there is no current progress; Has then reports false for every stat.
    /// </summary>
    static StatSet S { get { return Progress.Current?.Stats; } }
    static bool Has(Stat s) { return S != null && S.Has(s); }

    /// <summary>
    /// Bit set through HitFlags on the self-hits that rams feed back to the player; IsRam tests for
    /// it.
    /// </summary>
    const int RamFlag = 16;

    /// <summary>
    /// Set by the Sealed prefix when it converts a ranged hit, read by the Block prefix to scale
    /// stamina, and cleared by the Block finalizer after every BlockAttack.
    /// </summary>
    static bool sealedWall;
    /// <summary>
    /// Armed by a successful block with a one-handed weapon in the right hand, and consumed by the
    /// next primary attack that starts with a shield in the left hand.
    /// </summary>
    static bool interceptReady;
    /// <summary>
    /// Armed by a successful block with a tower, and consumed by the next secondary attack that
    /// starts.
    /// </summary>
    static bool gapReady;
    /// <summary>
    /// Attacks captured by the Arm postfix; Outgoing alters only hits from these, and Spent clears
    /// each one when its attack stops.
    /// </summary>
    static Attack interceptAttack;
    static Attack gapAttack;
    static Attack bashAttack;
    static Attack anchored;
    /// <summary>
    /// True only while StartAttack runs, from the Anchor prefix to its postfix, so AnchorCost can
    /// scale an eitr cost computed during that call.
    /// </summary>
    static bool anchorPending;
    /// <summary>
    /// Time.time before which the springboard cannot fire again.
    /// </summary>
    static float springReady;
    /// <summary>
    /// End of the window, opened by a successful block, in which minions share damage with the
    /// energy shield.
    /// </summary>
    static float guardUntil;

    public static bool IsShield(ItemDrop.ItemData it) {
      return it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield;
    }

    static string Name(ItemDrop.ItemData it) {
      // The drop prefab name is preferred, then the shared name, then an empty string, so the
      // IndexOf checks below never get null.
      return it?.m_dropPrefab != null ? it.m_dropPrefab.name : (it?.m_shared?.m_name ?? "");
    }

    /// <summary>
    /// A tower is any shield named with "Tower" in any case, or one whose timed block bonus is at
    /// most 1.001, so a shield with no parry multiplier counts as a tower whatever its name.
    /// </summary>
    public static bool IsTower(ItemDrop.ItemData it) {
      return IsShield(it) && (Name(it).IndexOf("Tower", StringComparison.OrdinalIgnoreCase) >= 0
        || it.m_shared.m_timedBlockBonus <= 1.001f);
    }
    public static bool IsBuckler(ItemDrop.ItemData it) {
      // Towers are ruled out first, so a "Tower" shield with a bonus of 2.5 stays a tower;
      // otherwise the name "Buckler" or a bonus of at least 2.4 decides.
      return IsShield(it) && !IsTower(it) && (Name(it).IndexOf("Buckler", StringComparison.OrdinalIgnoreCase) >= 0
        || it.m_shared.m_timedBlockBonus >= 2.4f);
    }
    /// <summary>What may stand beside the shield: anything, nothing, or a one-handed weapon or torch.</summary>
    public enum Beside { Any, Free, OneHand }

    /// <summary>The shield held in either hand, or null.</summary>
    public static ItemDrop.ItemData InHand(Humanoid h) {
      if (h == null) return null;
      // The left hand is checked first, so with a shield in each hand the left one is returned.
      if (IsShield(h.m_leftItem)) return h.m_leftItem;
      return IsShield(h.m_rightItem) ? h.m_rightItem : null;
    }

    /// <summary>Whether the item beside the shield (null: nothing) fits the rule.</summary>
    public static bool BesideFits(Beside rule, ItemDrop.ItemData beside) {
      // Free needs an empty other hand; OneHand accepts empty, a one-handed weapon or a torch; Any
      // accepts everything.
      if (rule == Beside.Free) return beside == null;
      if (rule == Beside.OneHand) return beside == null || beside.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                                         || beside.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Torch;
      return true;
    }

    /// <summary>The shield in hand when what stands beside it fits the rule, else null.</summary>
    public static ItemDrop.ItemData For(Humanoid h, Beside rule) {
      var shield = InHand(h);
      if (shield == null) return null;
      // The other hand is taken relative to where the shield was found.
      return BesideFits(rule, shield == h.m_leftItem ? h.m_rightItem : h.m_leftItem) ? shield : null;
    }

    public static Subject Family(ItemDrop.ItemData it) {
      // Tower is tested before buckler; plain shields belong to no family.
      if (IsTower(it)) return Subject.TowerShield;
      if (IsBuckler(it)) return Subject.Buckler;
      return Subject.None;
    }
    public static float BlockPct(StatSet s, ItemDrop.ItemData it) {
      var fam = Family(it);
      return fam == Subject.None ? s.Get(Stat.BlockPowerPct) : s.Get(Stat.BlockPowerPct, Subjects.Of(fam));
    }

    /// <summary>
    /// Non-shields give 0. Rows scoped to the family alone are subtracted from the equipped-shield
    /// total, leaving them to callers that add them back (the parry sum in the Block prefix does),
    /// and the item's boss sigil rows are added.
    /// </summary>
    public static float LocalPct(StatSet s, Stat stat, ItemDrop.ItemData it) {
      if (!IsShield(it)) return 0f;
      var fam = Family(it);
      var all = fam == Subject.None
        ? Subjects.Of(Subject.EquipShield)
        : Subjects.Of(Subject.EquipShield, fam);
      float total = s.Get(stat, all.Slotted());
      float scoped = fam == Subject.None ? 0f : s.Get(stat, Subjects.Of(fam).Slotted());
      return total - scoped + BossSigils.LocalSum(it, stat);
    }

    public static float Power(StatSet s, ItemDrop.ItemData sh) {
      // Without stats the base block power at the item's quality is used as it is; with stats it
      // is passed through Preview.ShieldBlock. The item must not be null.
      return s != null
        ? Preview.ShieldBlock(s, sh, sh.GetBaseBlockPower(sh.m_quality))
        : (float)sh.GetBaseBlockPower(sh.m_quality);
    }

    static float FamilyOnly(StatSet s, Stat stat, ItemDrop.ItemData it, Subject what) {
      var fam = Family(it);
      if (fam == Subject.None) return 0f;
      // Only what the family adds: the stat under subject plus family minus the stat under the
      // subject alone; plain shields give 0.
      return s.Get(stat, Subjects.Of(what, fam)) - s.Get(stat, Subjects.Of(what));
    }

    static bool TypeIsOneHand(ItemDrop.ItemData it) {
      return it?.m_shared != null && it.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon;
    }

    /// <summary>
    /// Called with hits struck by the local player; only hits from the captured intercept or gap
    /// attack are changed.
    /// </summary>
    public static void Outgoing(Character target, HitData hit) {
      var p = Player.m_localPlayer;
      if (p == null || hit == null || hit.GetAttacker() != p) return;
      var att = p.m_currentAttack;

      // Intercept moves a share of the hit into blunt while keeping the total: share 0.3 on 100
      // damage scales every type to 70 in all, then adds 30 blunt.
      if (att != null && ReferenceEquals(att, interceptAttack)) {
        float share = Tunables.Of("intercept.share");
        float dmg = hit.m_damage.GetTotalDamage();
        if (dmg > 0f) {
          hit.m_damage.Modify(1f - share);
          hit.m_damage.m_blunt += dmg * share;
          var shield = p.m_leftItem;
          if (IsShield(shield))
            shield.m_shared.m_blockEffect.Create(hit.m_point, Quaternion.identity, null, 0.8f, -1, p.GetZDOID());
        }
      }

      // Gap pulls non-boss targets: the push direction is aimed from the target toward a point 1.2
      // m ahead of the player and 0.8 m to the left, flattened, so the push carries it into that
      // spot.
      if (att != null && ReferenceEquals(att, gapAttack) && target != null && !target.IsBoss()) {
        LastGap = "push " + hit.m_pushForce.ToString("0.#");
        if (hit.m_pushForce > 0f) {
          var to = p.transform.position + p.transform.forward * 1.2f - p.transform.right * 0.8f - target.transform.position;
          to.y = 0f;
          // A target already within 0.1 m of the spot keeps its original push direction.
          if (to.sqrMagnitude > 0.01f) hit.m_dir = to.normalized;
          LastGap += ", pull " + to.magnitude.ToString("0.0") + " m";
        }
      }
    }

    /// <summary>
    /// LastGap, BashLog, BashWhy and LastBashHits are readouts that record what the gap and bash
    /// code last did.
    /// </summary>
    public static string LastGap = "";
    public static string BashLog = "-";
    public static string BashWhy = "-";
    /// <summary>
    /// Attacks that reached their hit frame; weak keys let entries go with their attacks.
    /// </summary>
    static readonly ConditionalWeakTable<Attack, object> bashHitFrame = new ConditionalWeakTable<Attack, object>();
    /// <summary>
    /// Maps each bash attack to its shield; membership here is what makes an attack a bash.
    /// </summary>
    static readonly ConditionalWeakTable<Attack, ItemDrop.ItemData> bashes = new ConditionalWeakTable<Attack, ItemDrop.ItemData>();
    public static int LastBashHits = -1;

    // [S111] One source of truth for "may this swing be a bash".
    public static ItemDrop.ItemData BashShield(Humanoid h) {
      // Only the local player can bash, and only with MasteryBlock2 or when ResourceOps.MedicReady
      // agrees.
      if (h == null || h != Player.m_localPlayer) return null;
      if (!Has(Stat.MasteryBlock2) && !ResourceOps.MedicReady(h)) return null;
      var left = h.m_leftItem;
      // The shield must be in the left hand; the right may be empty, a one-handed weapon, a torch
      // or another shield, and anything else rules the bash out.
      if (!IsShield(left)) return null;
      var right = h.m_rightItem;
      if (right != null && right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.OneHandedWeapon
                        && right.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Torch) {
        if (!IsShield(right)) return null;
      }
      return left;
    }

    static Attack BashTemplate(Humanoid h) {
      // The bash is built from the unarmed weapon's attack; null when there is no unarmed weapon.
      return h.m_unarmedWeapon != null ? h.m_unarmedWeapon.m_itemData.m_shared.m_attack : null;
    }

    public static bool IsBash(Attack a) {
      ItemDrop.ItemData shield;
      return a != null && bashes.TryGetValue(a, out shield);
    }

    public static int BashTriggers = 0;

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class Block {
      [HarmonyPriority(200)]
      static void Prefix(Humanoid __instance, HitData hit, out BlockSaved __state) {
        // A default state has Set false, so the finalizer restores nothing when the prefix leaves
        // early.
        __state = default(BlockSaved);
        if (__instance != Player.m_localPlayer) return;
        var s = S;
        if (s == null) return;
        var shield = __instance.GetCurrentBlocker();
        if (!IsShield(shield)) return;
        var p = (Player)__instance;
        __state = new BlockSaved {
          Shared = shield.m_shared,
          Timed = shield.m_shared.m_timedBlockBonus,
          Drain = p.m_blockStaminaDrain,
          Perfect = p.m_perfectBlockStaminaDrain,
          Set = true
        };
        var fam = Family(shield);
        // Parry sums the shield-local rows and the family's slotted rows.
        float parry = LocalPct(s, Stat.ParryBonusPct, shield)
          + (fam == Subject.None ? 0f : s.Get(Stat.ParryBonusPct, Subjects.Of(fam).Slotted()));
        // Only shields that already have a parry bonus above 1 are scaled, by a factor floored at
        // 0.1: bonus 2.0 with parry 0.25 gives 2.5, and parry -0.95 gives 2.0 × 0.1 = 0.2.
        if (shield.m_shared.m_timedBlockBonus > 1f && parry != 0f)
          shield.m_shared.m_timedBlockBonus *= Mathf.Max(0.1f, 1f + parry);
        float cost = s.Get(Stat.CostPct, Subjects.Of(Subject.Block));
        float famCost = FamilyOnly(s, Stat.CostPct, shield, Subject.Block);
        // The ratio applies only the family's extra cost, with both sides floored at 0.05: cost
        // -0.2 and family cost -0.1 give 0.7 / 0.8 = 0.875.
        float scale = Mathf.Max(0.05f, 1f + cost + famCost) / Mathf.Max(0.05f, 1f + cost);
        if (sealedWall) scale *= Tunables.Of("tower.sealed-stamina");
        p.m_blockStaminaDrain *= scale;
        p.m_perfectBlockStaminaDrain *= scale;
      }

      /// <summary>
      /// Runs only when the block succeeded; it arms the intercept and gap flags, opens the minion
      /// guard window and tells ResourceOps.
      /// </summary>
      static void Postfix(Humanoid __instance, bool __result) {
        if (!__result || __instance != Player.m_localPlayer) return;
        var shield = __instance.GetCurrentBlocker();
        if (!IsShield(shield)) return;
        float now = Time.time;
        if (Has(Stat.MasteryOnehand1) && TypeIsOneHand(__instance.m_rightItem)) interceptReady = true;
        if (Has(Stat.MasteryTower1) && IsTower(shield)) gapReady = true;
        if (Has(Stat.MinionSharedGuard)) guardUntil = now + Tunables.Of("minion.guard-seconds");
        ResourceOps.Blocked((Player)__instance, shield);
      }

      static void Finalizer(Humanoid __instance, BlockSaved __state) {
        // Cleared on every BlockAttack, so one converted hit affects only the next block.
        sealedWall = false;
        if (!__state.Set) return;
        __state.Shared.m_timedBlockBonus = __state.Timed;
        __instance.m_blockStaminaDrain = __state.Drain;
        __instance.m_perfectBlockStaminaDrain = __state.Perfect;
      }
    }

    // A tower shield held up turns a mostly elemental ranged hit into a blockable one.
    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class Sealed {
      [HarmonyPriority(600)]
      static void Prefix(Character __instance, HitData hit) {
        if (__instance != Player.m_localPlayer || hit == null || IncomingHit.Avoided || hit.m_blockable
            || !hit.m_ranged || hit.m_radius > 0f) return;
        if (!Has(Stat.MasteryTower2) || !__instance.IsBlocking() || !IsTower(((Humanoid)__instance).GetCurrentBlocker())) return;
        var dmg = hit.m_damage;
        float elemental = dmg.m_fire + dmg.m_frost + dmg.m_lightning + dmg.m_poison + dmg.m_spirit;
        // Elemental damage must be positive and at least the physical part: fire 30 with pierce 20
        // converts, fire 10 with pierce 20 does not.
        if (elemental <= 0f || elemental < dmg.GetTotalPhysicalDamage()) return;
        hit.m_blockable = true;
        sealedWall = true;
      }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    static class Arm {
      /// <summary>
      /// Each flag is spent on one started attack. Harmony postfixes still run when the Bash prefix
      /// skips the original, so a started bash can be captured as the gap attack.
      /// </summary>
      static void Postfix(Humanoid __instance, bool secondaryAttack, bool __result) {
        if (!__result || __instance != Player.m_localPlayer) return;
        var att = __instance.m_currentAttack;
        if (!secondaryAttack && interceptReady && IsShield(__instance.m_leftItem)) {
          interceptReady = false;
          interceptAttack = att;
        }
        if (secondaryAttack && gapReady) {
          gapReady = false;
          gapAttack = att;
        }
      }
    }

    [HarmonyPatch(typeof(Attack), "Stop")]
    static class Spent {
      /// <summary>
      /// Clearing each captured reference when its attack stops keeps later hits unaltered; a bash
      /// that stops before its hit frame is logged with its callers.
      /// </summary>
      static void Postfix(Attack __instance) {
        if (ReferenceEquals(__instance, interceptAttack)) interceptAttack = null;
        if (ReferenceEquals(__instance, gapAttack)) gapAttack = null;
        if (ReferenceEquals(__instance, bashAttack)) bashAttack = null;
        if (ReferenceEquals(__instance, anchored)) anchored = null;
        if (IsBash(__instance) && !bashHitFrame.TryGetValue(__instance, out _)) {
          var p = __instance.m_character as Player;
          BashLog = string.Format("stopped before its hit frame: staggering {0}, in attack {1}, by {2}",
            p?.IsStaggering(), p?.InAttack(), Caller());
        }
      }
      static string Caller() {
        // Two frames are skipped before reading, at most four names are kept, and frames whose
        // names contain "Harmony" or "DMD" are left out.
        var st = new StackTrace(2, false);
        var names = new List<string>();
        for (int i = 0; i < st.FrameCount && names.Count < 4; i++) {
          var m = st.GetFrame(i)?.GetMethod();
          if (m == null) continue;
          string name = m.DeclaringType?.Name + "." + m.Name;
          if (name.Contains("Harmony") || name.Contains("DMD")) continue;
          names.Add(name);
        }
        return string.Join(" < ", names.ToArray());
      }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    static class BashTrigger {
      /// <summary>
      /// Priority 800 runs before the Springboard prefix on the same method. The entry is removed
      /// first because ConditionalWeakTable.Add throws on an existing key.
      /// </summary>
      [HarmonyPriority(800)]
      static void Prefix(Attack __instance) {
        if (!IsBash(__instance)) return;
        bashHitFrame.Remove(__instance);
        bashHitFrame.Add(__instance, null);
        var p = __instance.m_character as Player;
        BashLog = p != null && p.IsStaggering() ? "hit frame came while staggered - the game skips the blow" : "hit frame";
      }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    static class Bash {
      [HarmonyPriority(600)]
      static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result) {
        if (!secondaryAttack) return true;
        var sh = BashShield(__instance);
        if (sh == null) {
          if (__instance == Player.m_localPlayer) BashWhy = "no bash: mastery or hands";
          return true;
        }
        var template = BashTemplate(__instance);
        if (template == null || string.IsNullOrEmpty(template.m_attackAnimation)) {
          BashWhy = "no bash: no unarmed template";
          return true;
        }
        var p = (Player)__instance;
        // Every refusal below reports a failed start.
        __result = false;

        // An attack in progress blocks the bash unless a chain is queued.
        if ((p.InAttack() && !p.HaveQueuedChain()) || p.InDodge() || !p.CanMove()
            || p.IsKnockedBack() || p.IsStaggering() || p.InMinorAction()) {
          BashWhy = string.Format("busy: attack {0}, dodge {1}, can move {2}, knocked back {3}, staggering {4}, minor action {5}",
            p.InAttack(), p.InDodge(), p.CanMove(), p.IsKnockedBack(), p.IsStaggering(), p.InMinorAction());
          return false;
        }

        // All edits go to the value returned by Clone; the unarmed template is read but not
        // changed here.
        var attack = template.Clone();
        attack.m_attackAnimation = "unarmed_attack1";
        attack.m_attackChainLevels = 0;
        attack.m_attackRandomAnimations = 0;
        attack.m_attackType = Attack.AttackType.Horizontal;
        attack.m_attackRange = 2f;
        attack.m_attackAngle = Mathf.Max(attack.m_attackAngle, 60f);
        attack.m_damageMultiplier = 1f;
        attack.m_forceMultiplier = 1f;
        attack.m_staggerMultiplier = Mathf.Max(1f, attack.m_staggerMultiplier);
        // [Mastery-D3] hand-weapon cost, a floor so fists are never free.
        var heavy = p.GetCurrentWeapon()?.m_shared.m_secondaryAttack;
        // Costs the held weapon's secondary stamina when it is positive, else the template's
        // stamina floored at 10: a template cost of 6 becomes 10.
        attack.m_attackStamina = heavy != null && heavy.m_attackStamina > 0f
          ? heavy.m_attackStamina : Mathf.Max(attack.m_attackStamina, 10f);
        // No eitr, health, reload, consumption, projectile or spawn, so the bash is a plain melee
        // swing.
        attack.m_attackEitr = 0f;
        attack.m_attackHealth = 0f;
        attack.m_attackHealthPercentage = 0f;
        attack.m_requiresReload = false;
        attack.m_consumeItem = false;
        attack.m_attackProjectile = null;
        attack.m_spawnOnTrigger = null;

        // A running attack is stopped and kept as the previous attack, which Attack.Start
        // receives.
        if (p.m_currentAttack != null) {
          p.m_currentAttack.Stop();
          p.m_previousAttack = p.m_currentAttack;
          p.m_currentAttack = null;
        }
        bashAttack = attack;
        // Removed first because Add throws on an existing key.
        bashes.Remove(attack);
        bashes.Add(attack, sh);
        BashLog = "started, waiting for the hit frame";

        // The shield is passed as the weapon, so the attack's m_weapon is the shield, which
        // BashDamage checks.
        if (attack.Start(p, p.m_body, p.m_zanim, p.m_animEvent, p.m_visEquipment, sh,
                         p.m_previousAttack, p.m_timeSinceLastAttack, p.GetAttackDrawPercentage())) {
          p.ClearActionQueue();
          p.m_currentAttack = attack;
          p.m_currentAttackIsSecondary = true;
          p.m_lastCombatTimer = 0f;
          __result = true;
          BashWhy = "started";
        } else {
          // On refusal the bash is no longer tracked as current, though its bashes entry stays
          // until the attack is collected.
          bashAttack = null;
          BashWhy = string.Format("Attack.Start refused: stamina {0:0.#} for {1:0.#} (x cost rows), eitr {2:0.#}",
            p.GetStamina(), attack.m_attackStamina, p.GetEitr());
        }
        return false;
      }
    }

    [HarmonyPatch(typeof(ItemDrop.ItemData), "GetDamage", new Type[] { typeof(int), typeof(float) })]
    static class BashDamage {
      // While the local player's current attack is a bash and the damage is asked of that attack's
      // weapon, every damage type is replaced by blunt of max(1, power × bash.damage): power 40
      // with 0.5 gives 20.
      static void Postfix(ItemDrop.ItemData __instance, ref HitData.DamageTypes __result) {
        var p = Player.m_localPlayer;
        var att = p?.m_currentAttack;
        if (p == null || !IsBash(att) || !ReferenceEquals(att.m_weapon, __instance)) return;
        var shield = p.m_leftItem;
        if (!IsShield(shield)) return;
        float power = Power(S, shield);
        __result = default(HitData.DamageTypes);
        __result.m_blunt = Mathf.Max(1f, power * Tunables.Of("bash.damage"));
      }
    }

    [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
    static class BashHits {
      [HarmonyPriority(800)]
      static bool Prefix(Attack __instance) {
        if (!IsBash(__instance)) return true;
        var p = __instance.m_character as Player;
        if (p == null) return true;

        BashTriggers++;
        var origin = p.GetCenterPoint();
        var aim = p.transform.forward;
        var rot = Quaternion.LookRotation(aim, Vector3.up);
        __instance.m_weapon?.m_shared.m_triggerEffect.Create(origin, rot, null, 1f, -1, p.GetZDOID());
        __instance.m_triggerEffect.Create(origin, rot, null, 1f, -1, p.GetZDOID());

        LastBashHits = Blasts.SurfaceStrike(__instance, origin, aim, __instance.m_attackRange)
                     + Blasts.SwingStrikeOthers(__instance, origin, aim, __instance.m_attackRange);
        return false;
      }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    static class BashFx {
      /// <summary>
      /// Plays the shield's block effect at the centre of each non-null character listed in
      /// Blasts.Struck.
      /// </summary>
      static void Postfix(Attack __instance) {
        if (!IsBash(__instance)) return;
        var p = __instance.m_character as Player;
        var shield = p?.m_leftItem;
        if (!IsShield(shield)) return;
        foreach (var c in Blasts.Struck)
          if (c != null) shield.m_shared.m_blockEffect.Create(c.GetCenterPoint(),
            Quaternion.identity, null, 1f, -1, p.GetZDOID());
      }
    }

    /// <summary>
    /// Reused buffer that Blasts.Touching fills each physics step.
    /// </summary>
    static List<Character> near = new List<Character>();
    /// <summary>
    /// Holds at most 16 colliders per overlap query; further overlaps in the same step are not
    /// seen.
    /// </summary>
    static Collider[] treeHits = new Collider[16];
    /// <summary>
    /// Created targets already hit in this charge, so each is hit once; cleared only when a fresh
    /// charge starts.
    /// </summary>
    static HashSet<CreatedTarget> rammedTargets = new HashSet<CreatedTarget>();
    /// <summary>
    /// Instance id of a tree, log or tree destructible mapped to the time it may be chopped again.
    /// </summary>
    static Dictionary<int, float> treeNext = new Dictionary<int, float>();

    /// <summary>
    /// exhausted is set when stamina runs out mid-charge and keeps a new charge from starting until
    /// stamina reaches charge.restart.
    /// </summary>
    static bool charging, exhausted;
    static Vector3 chargeDir;
    /// <summary>
    /// chargeStopped starts at -10 so the first charge never counts as resumed, and crashes reset
    /// it to -10 so a crash cannot be resumed.
    /// </summary>
    static float chargeStarted, chargeStopped = -10f;
    /// <summary>
    /// Next time each character may be rammed again.
    /// </summary>
    static readonly Dictionary<Character, float> charged = new Dictionary<Character, float>();
    /// <summary>
    /// Test mode: counts as holding run and sets the blocking flag each step.
    /// </summary>
    public static bool TestHold;
    public static int Rammed = 0;
    public static HitData LastRamHit;

    /// <summary>
    /// Zero means the mask is not built yet; Trees builds it on first use.
    /// </summary>
    static int treeMask;
    public static float LastRamShare;
    public static float LastRamPower;
    public static float LastRamWeight;
    public static float LastRamCost;
    public static int LastRamLevel;
    public static RamOutcome LastRamOutcome;
    /// <summary>
    /// crashFrom and crashSince are the position and time of the last crash sample.
    /// </summary>
    static Vector3 crashFrom;
    static float crashSince;
    static float lockedUntil;
    static bool ramBlock;
    static float chargeSpeed;
    static float lastRam = -10f;
    /// <summary>
    /// -2 marks that no block timer is saved.
    /// </summary>
    static float ramTimer = -2f;

    static bool RunHeld(Player p) {
      return TestHold || (p.TakeInput() && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun")));
    }

    /// <summary>
    /// A charge is wanted only with stats, after any crash lock, with MasteryBlock1, while
    /// blocking, holding run, on the ground, alive, not attacking, and with a shield as the
    /// blocker.
    /// </summary>
    static bool Wants(Player p, StatSet s) {
      if (s == null) return false;
      if (Time.time < lockedUntil) return false;
      if (!s.Has(Stat.MasteryBlock1)) return false;
      if (!p.IsBlocking() && !(TestHold && p.m_blocking)) return false;
      if (!RunHeld(p)) return false;
      if (!p.IsOnGround() || p.IsDead() || p.InAttack()) return false;
      return IsShield(p.GetCurrentBlocker());
    }

    static Vector3 Aim(Player p) {
      var dir = p.GetLookDir();
      dir.y = 0f;
      // Looking nearly straight up or down leaves too little horizontal direction, so the facing
      // is used.
      return dir.sqrMagnitude > 1e-4f ? dir.normalized : p.transform.forward;
    }

    /// <summary>
    /// Hits each created target with a body within 1.8 m of a point 1.1 m ahead of the chest, once
    /// per charge; without a shield a power of 10 is used.
    /// </summary>
    static void Created(Player p, ItemDrop.ItemData sh, StatSet s) {
      if (CreatedTargets.all.Count == 0) return;
      var at = p.GetCenterPoint() + chargeDir * 1.1f;
      // Unity reports destroyed targets as null, so they are dropped from the set.
      rammedTargets.RemoveWhere(t => t == null);
      // Iterating a copy keeps the loop valid even if the list changes during a Damage call.
      foreach (var t in CreatedTargets.all.ToArray()) {
        if (t == null || t.Body == null || rammedTargets.Contains(t)) continue;
        if ((t.transform.position - at).sqrMagnitude > 1.8f * 1.8f) continue;
        rammedTargets.Add(t);
        float power = sh != null ? Power(s, sh) : 10f;
        var hit = new HitData {
          m_point = t.transform.position,
          m_dir = chargeDir,
          m_hitType = HitData.HitType.PlayerHit,
          m_toolTier = 10
        };
        hit.m_damage.m_blunt = Mathf.Max(1f, power * Tunables.Of("charge.damage"));
        hit.SetAttacker(p);
        t.Body.Damage(hit);
      }
    }

    /// <summary>
    /// Push uses carry weight with MasteryCarry2, else shield power. Blunt is max(1, power ×
    /// charge.damage), returned through rammed: power 50 with 0.4 gives 20, before
    /// HitBuilder.Outgoing processes the hit.
    /// </summary>
    static HitData RamHit(Player p, Character c, ItemDrop.ItemData sh, StatSet s, out float rammed) {
      float power = Power(s, sh);
      var hit = new HitData {
        m_point = c.GetCenterPoint(),
        m_dir = chargeDir.sqrMagnitude > 1e-4f ? chargeDir : p.transform.forward,
        m_hitType = HitData.HitType.PlayerHit,
        m_staggerMultiplier = Tunables.Of("charge.stagger"),
        m_skill = Skills.SkillType.Blocking,
        m_skillRaiseAmount = 1f,
        m_pushForce = s.Has(Stat.MasteryCarry2) ? p.GetMaxCarryWeight() * Tunables.Of("charge.carry-push")
                                                : power * Tunables.Of("charge.push")
      };
      hit.m_damage.m_blunt = rammed = Mathf.Max(1f, power * Tunables.Of("charge.damage"));
      hit.SetAttacker(p);
      HitBuilder.Outgoing(p, c, hit, sh, HitTag.None);
      return hit;
    }

    /// <summary>
    /// Test entry point: null when the player, target, shield or stats are missing.
    /// </summary>
    public static HitData TestRamBlow(Player p, Character c, out float raw) {
      raw = 0f;
      var sh = p?.GetCurrentBlocker();
      var s = S;
      if (p == null || c == null || !IsShield(sh) || s == null) return null;
      return RamHit(p, c, sh, s, out raw);
    }

    /// <summary>
    /// Probes a 0.9 m sphere 0.9 m up and 1.1 m ahead; each tree, log or tree destructible found is
    /// chopped at most once per rehit seconds.
    /// </summary>
    static void Trees(Player p, StatSet s, ItemDrop.ItemData sh, float rehit) {
      if (treeMask == 0)
        treeMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
      var at = p.transform.position + Vector3.up * 0.9f + chargeDir * 1.1f;
      int n = Physics.OverlapSphereNonAlloc(at, 0.9f, treeHits, treeMask, QueryTriggerInteraction.Ignore);
      float power = Power(s, sh);
      for (int i = 0; i < n; i++) {
        var col = treeHits[i];
        if (col == null) continue;
        var tree = col.GetComponentInParent<TreeBase>();
        var log = tree == null ? col.GetComponentInParent<TreeLog>() : null;
        var piece = tree == null && log == null ? col.GetComponentInParent<Destructible>() : null;
        if (piece != null && piece.m_destructibleType != DestructibleType.Tree) piece = null;
        // A tree wins over a log, and a log over a destructible.
        var thing = (Component)tree ?? (Component)log ?? piece;
        if (thing == null) continue;
        int id = thing.gameObject.GetInstanceID();
        float until;
        if (treeNext.TryGetValue(id, out until) && Time.time < until) continue;
        treeNext[id] = Time.time + rehit;
        var hit = new HitData {
          m_point = col.ClosestPoint(p.GetCenterPoint()),
          m_dir = chargeDir,
          m_hitType = HitData.HitType.PlayerHit,
          m_toolTier = (short)Tunables.Of("charge.tree-tier"),
          m_skill = Skills.SkillType.Blocking,
          m_skillRaiseAmount = 0.5f
        };
        hit.m_damage.m_chop = Mathf.Max(1f, power * Tunables.Of("charge.tree-damage"));
        hit.SetAttacker(p);
        if (tree != null) tree.Damage(hit);
        else if (log != null) log.Damage(hit);
        else piece.Damage(hit);
        sh.m_shared.m_blockEffect.Create(hit.m_point, Quaternion.identity, null, 0.8f, -1, p.GetZDOID());
      }
      // Past 64 entries, ids whose cooldown ended more than 5 s ago are pruned.
      if (treeNext.Count > 64) {
        var old = new List<int>();
        foreach (var kv in treeNext) if (Time.time > kv.Value + 5f) old.Add(kv.Key);
        foreach (int k in old) treeNext.Remove(k);
      }
    }

    public static RamOutcome TestWeigh(Player p, Character c, out float share, out float cost) {
      share = cost = 0f;
      var sh = p?.GetCurrentBlocker();
      var s = S;
      if (p == null || c == null || !IsShield(sh) || s == null) return RamOutcome.Rolled;
      return Weigh(p, c, s, sh, out share, out cost);
    }

    // Weight from the registered prefab: health x max(1, level) x boss multiplier.
    public static float WeightOf(string prefab, int level, bool boss) {
      var pf = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
      var ch = pf != null ? pf.GetComponent<Character>() : null;
      float health = ch != null ? ch.m_health : 0f;
      return health * Mathf.Max(1, level) * (boss ? Tunables.Of("ram.boss-weight") : 1f);
    }

    static float WeightOf(Character c) {
      float w = WeightOf(Utils.GetPrefabName(c.gameObject), c.GetLevel(), c.IsBoss());
      // A weight of 0 falls back to the instance's own health.
      return w > 0f
        ? w
        : c.m_health * Mathf.Max(1, c.GetLevel()) * (c.IsBoss() ? Tunables.Of("ram.boss-weight") : 1f);
    }

    /// <summary>
    /// Power is floored at 1 and weight-per-power at 0.01: weight 1500, power 50 and 10 per power
    /// give a share of 3.
    /// </summary>
    public static float ShareOf(float weight, float power) {
      return weight / (Mathf.Max(1f, power) * Mathf.Max(0.01f, Tunables.Of("ram.weight-per-power")));
    }

    /// <summary>
    /// A light share rolls through at a fixed cost; a heavy one stops the charge at no cost;
    /// between them the cost is share × stamina-weight, and too little stamina also stops it: share
    /// 3 with weight 5 costs 15, so 12 stamina stops.
    /// </summary>
    public static RamOutcome OutcomeOf(float share, float stamina, out float cost) {
      if (share <= Tunables.Of("ram.light")) { cost = Tunables.Of("ram.stamina-light"); return RamOutcome.Rolled; }
      if (share > Tunables.Of("ram.heavy")) { cost = 0f; return RamOutcome.Stopped; }
      cost = share * Tunables.Of("ram.stamina-weight");
      return stamina >= cost ? RamOutcome.Through : RamOutcome.Stopped;
    }

    public static float TestRamPower(Player p) {
      var sh = p?.GetCurrentBlocker();
      var s = S;
      return IsShield(sh) && s != null ? Power(s, sh) : 0f;
    }

    public enum RamOutcome { Rolled, Through, Stopped }

    /// <summary>
    /// Records power, weight and level in the LastRam readouts on every weigh.
    /// </summary>
    static RamOutcome Weigh(Player p, Character c, StatSet s, ItemDrop.ItemData sh, out float share, out float cost) {
      LastRamPower = Power(s, sh);
      LastRamWeight = WeightOf(c);
      LastRamLevel = c.GetLevel();
      share = ShareOf(LastRamWeight, LastRamPower);
      return OutcomeOf(share, p.GetStamina(), out cost);
    }

    /// <summary>
    /// The ram hit is always dealt, with extra push when Stopped, and a blockable self-hit follows.
    /// Stopped knocks the player down without a stamina charge; the other outcomes pay their cost.
    /// </summary>
    static RamOutcome Contact(Player p, Character c, ItemDrop.ItemData sh, StatSet s) {
      float share;
      float cost;
      var outcome = Weigh(p, c, s, sh, out share, out cost);
      LastRamShare = share;
      LastRamOutcome = outcome;
      // Stopped shows a cost of 0 because nothing is paid.
      LastRamCost = outcome == RamOutcome.Stopped ? 0f : cost;
      float dealt;
      var hit = RamHit(p, c, sh, s, out dealt);
      if (outcome == RamOutcome.Stopped) hit.m_pushForce *= Tunables.Of("ram.heavy-push");
      LastRamHit = hit;
      c.Damage(hit);
      BlockEvent(p, c, sh, dealt);
      lastRam = Time.time;
      if (outcome == RamOutcome.Stopped) {
        KnockedDown(p, sh);
        return outcome;
      }
      p.UseStamina(cost);
      return outcome;
    }

    public static RamOutcome TestContact(Player p, Character c) {
      var sh = p?.GetCurrentBlocker();
      var s = S;
      if (p == null || c == null || !IsShield(sh) || s == null) return RamOutcome.Rolled;
      // Aims the charge at the target, falling back to the facing when they overlap.
      chargeDir = c.transform.position - p.transform.position;
      chargeDir.y = 0f;
      chargeDir = chargeDir.sqrMagnitude > 1e-4f ? chargeDir.normalized : p.transform.forward;
      return Contact(p, c, sh, s);
    }

    /// <summary>
    /// Ends the charge without resume, locks it for charge.crash-lock seconds, and staggers the
    /// player backwards.
    /// </summary>
    static void KnockedDown(Player p, ItemDrop.ItemData sh) {
      charging = false;
      chargeStopped = -10f;
      lockedUntil = Time.time + Tunables.Of("charge.crash-lock");
      if (sh != null)
        sh.m_shared.m_blockEffect.Create(p.GetCenterPoint() + chargeDir * 0.7f, Quaternion.identity, null, 1.2f, -1, p.GetZDOID());
      p.Stagger(-chargeDir);
    }

    static void Crash(Player p) {
      // No crash is judged in the first 0.3 s of a charge or within 0.35 s of a ram; the sample is
      // just reset.
      if (Time.time - chargeStarted < 0.3f || Time.time - lastRam < 0.35f) {
        crashFrom = p.transform.position;
        crashSince = Time.time;
        return;
      }
      // Otherwise the actual horizontal distance is compared with speed × elapsed at least every
      // 0.12 s: speed 8 over 0.15 s expects 1.2 m, and with a crash share of 0.5, under 0.6 m ends
      // the charge.
      if (Time.time - crashSince < 0.12f) return;
      float moved = Vector3.ProjectOnPlane(p.transform.position - crashFrom, Vector3.up).magnitude;
      float expected = chargeSpeed * (Time.time - crashSince);
      crashFrom = p.transform.position;
      crashSince = Time.time;
      if (moved >= expected * Tunables.Of("charge.crash-share")) return;
      charging = false;
      chargeStopped = -10f;
      lockedUntil = Time.time + Tunables.Of("charge.crash-lock");
      p.GetCurrentBlocker()?.m_shared.m_blockEffect.Create(p.GetCenterPoint() + chargeDir * 0.7f, Quaternion.identity, null, 1.2f, -1, p.GetZDOID());
      p.Stagger(-chargeDir);
    }

    /// <summary>
    /// A self-hit from the rammed character; blunt is capped at 98% of the player's skilled block
    /// power and floored at 0.1: 30 against a block power of 20 gives 19.6.
    /// </summary>
    static void BlockEvent(Player p, Character from, ItemDrop.ItemData shield, float damage) {
      float bp = shield.GetBlockPower(p.GetSkillFactor(Skills.SkillType.Blocking));
      var hit = new HitData {
        m_point = p.GetCenterPoint(),
        m_dir = -chargeDir,
        m_hitType = HitData.HitType.EnemyHit,
        m_blockable = true,
        m_dodgeable = false,
        m_staggerMultiplier = 0f,
        m_pushForce = 0f
      };
      hit.m_damage.m_blunt = Mathf.Max(0.1f, Mathf.Min(damage, bp * 0.98f));
      hit.SetAttacker(from);
      HitFlags.Set(hit, RamFlag);
      p.Damage(hit);
    }

    public static bool IsRam(HitData hit) {
      return (HitFlags.Of(hit) & RamFlag) != 0;
    }

    /// <summary>
    /// Like BlockEvent, but uncapped and coming from the player's front.
    /// </summary>
    public static void TestRamHit(Player p, Character from, float damage) {
      var hit = new HitData {
        m_point = p.GetCenterPoint(),
        m_dir = -p.transform.forward,
        m_hitType = HitData.HitType.EnemyHit,
        m_blockable = true,
        m_dodgeable = false,
        m_staggerMultiplier = 0f,
        m_pushForce = 0f
      };
      hit.m_damage.m_blunt = damage;
      hit.SetAttacker(from);
      HitFlags.Set(hit, RamFlag);
      p.Damage(hit);
    }

    public static bool TestTimedWindow(Humanoid h) {
      // The same window test RamBlockMarks uses: a timer that is not -1 and under 0.25.
      return h != null && h.m_blockTimer != -1f && h.m_blockTimer < 0.25f;
    }

    /// <summary>
    /// True for the local player during a ram block or for any ram-flagged hit.
    /// </summary>
    internal static bool RamStaggersNobody(Character c, HitData hit) {
      if (c != Player.m_localPlayer) return false;
      return ramBlock || (hit != null && IsRam(hit));
    }

    static void Drive(Player p) {
      // Horizontal velocity is overwritten with the charge speed, vertical is kept, and the player
      // turns to face the charge.
      var v = p.m_body.linearVelocity;
      v.x = chargeDir.x * chargeSpeed;
      v.z = chargeDir.z * chargeSpeed;
      p.m_body.linearVelocity = v;
      p.transform.rotation = Quaternion.LookRotation(chargeDir);
    }

    public static bool Charging { get { return charging; } }

    /// <summary>
    /// Linked when one of the bonds targets the friend's ZDOID or the friend is among my donors.
    /// </summary>
    static bool Linked(Player me, Player friend) {
      var id = friend.GetZDOID();
      foreach (var bond in AllyLinks.Bonds)
        if (bond.Target == id) return true;
      foreach (var donor in AllyLinks.DonorsOf(me))
        if (donor.Item1 == friend) return true;
      return false;
    }

    [HarmonyPatch(typeof(Player), "FixedUpdate")]
    static class Charge {
      /// <summary>
      /// In test mode the blocking flag is forced; while charging, movement input is overridden
      /// before the game's step.
      /// </summary>
      static void Prefix(Player __instance) {
        if (__instance != Player.m_localPlayer) return;
        if (TestHold) __instance.m_blocking = true;
        if (charging) __instance.m_moveDir = chargeDir;
      }

      /// <summary>
      /// The charge loop for each physics step: decide, steer, pay stamina, drive, then ram, chop
      /// and check for a crash.
      /// </summary>
      static void Postfix(Player __instance) {
        if (__instance != Player.m_localPlayer) return;
        var p = __instance;
        var s = S;
        bool wants = Wants(p, s);
        float drain = Tunables.Of("charge.stamina") * Time.fixedDeltaTime;
        // After running dry, a charge needs charge.restart stamina before it starts again; a step
        // whose drain cannot be paid ends the charge and flashes the bar.
        if (wants && exhausted && p.GetStamina() < Tunables.Of("charge.restart")) {
          wants = false;
        } else if (wants && !p.HaveStamina(drain)) {
          wants = false;
          exhausted = true;
          Hud.instance?.StaminaBarEmptyFlash();
        }
        // Any step that keeps the charge clears the exhausted state.
        if (wants) exhausted = false;
        if (!wants) {
          if (charging) {
            charging = false;
            chargeStopped = Time.time;
          }
          return;
        }

        if (!charging) {
          // Picking up within 0.5 s of stopping keeps the direction, start time and ram lists.
          bool resumed = Time.time - chargeStopped < 0.5f;
          charging = true;
          if (!resumed) {
            charged.Clear();
            rammedTargets.Clear();
            chargeDir = Aim(p);
            chargeStarted = Time.time;
          }
          crashFrom = p.transform.position;
          // Setting the sample 0.2 s ahead delays crash checks, which matters on a resume, when
          // chargeStarted is old.
          crashSince = Time.time + 0.2f;
          if (!resumed) WaveFx.Play(WaveFx.Cue.Launch, p.transform.position, chargeDir, 0.7f);
        } else {
          // Turning is capped at charge.turn degrees per second toward the aim.
          float turn = Tunables.Of("charge.turn") * Mathf.Deg2Rad * Time.fixedDeltaTime;
          chargeDir = Vector3.RotateTowards(chargeDir, Aim(p), turn, 0f);
          chargeDir.y = 0f;
          chargeDir.Normalize();
        }

        p.UseStamina(drain);
        // Speed ramps over ramp-time: run 7, speed 1.2 and ramp 0.5 at halfway give 7 × 1.2 × 1.25
        // = 10.5.
        float ramp = Mathf.Clamp01((Time.time - chargeStarted) / Mathf.Max(0.05f, Tunables.Of("charge.ramp-time")));
        chargeSpeed = p.m_runSpeed * Tunables.Of("charge.speed") * (1f + Tunables.Of("charge.ramp") * ramp);
        Drive(p);

        // Faster attack speed shortens the rehit time, with the divisor floored at 0.2: rehit 1
        // with +0.25 and a multiplier of 1 gives 0.8 s. Wants has already made sure s is not null.
        float rehit = Tunables.Of("charge.rehit")
          / Mathf.Max(0.2f, (1f + s.Get(Stat.AttackSpeedPct)) * s.MulOf(Stat.AttackSpeedPct));
        Blasts.Touching(p.GetCenterPoint() + chargeDir * 1.1f, 1.3f, near, null);
        var shield = p.GetCurrentBlocker();

        bool stopped = false;
        // Each hostile not on cooldown is rammed; a Stopped outcome ends the whole step before
        // trees and created targets.
        foreach (var c in near) {
          if (c == null) continue;
          float until;
          if (charged.TryGetValue(c, out until) && Time.time < until) continue;
          if (!HitBuilder.Hostile(p, c)) continue;
          charged[c] = Time.time + rehit;
          Rammed++;
          if (Contact(p, c, shield, s) == RamOutcome.Stopped) {
            stopped = true;
            break;
          }
        }
        if (stopped) return;

        Trees(p, s, shield, rehit);
        Created(p, shield, s);

        bool pressing = false;
        // A living hostile in reach means the player is pushing into it, so slowing there resets
        // the sample instead of counting as a crash.
        foreach (var c in near) {
          if (c != null && !c.IsDead() && HitBuilder.Hostile(p, c)) {
            pressing = true;
            break;
          }
        }
        if (pressing) {
          crashFrom = p.transform.position;
          crashSince = Time.time;
          return;
        }
        Crash(p);
      }
    }

    [HarmonyPatch(typeof(Character), "RPC_Damage")]
    static class RamNoDamage {
      [HarmonyPriority(800)]
      static void Prefix(Character __instance, HitData hit) {
        if (__instance != Player.m_localPlayer || hit == null || !IsRam(hit)) return;
        var p = (Player)__instance;
        var shield = p.GetCurrentBlocker();
        float need = shield?.m_shared != null ? Mathf.Max(1f, shield.m_shared.m_blockPower * 0.5f) : 1f;
        if (p.IsBlocking() && p.GetStamina() >= need) return;
        hit.m_damage = default(HitData.DamageTypes);
        hit.m_pushForce = 0f;
        hit.m_staggerMultiplier = 0f;
      }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class RamNoApply {
      [HarmonyPriority(800)]
      static bool Prefix(Character __instance, HitData hit) {
        // Ram hits never reach ApplyDamage for the local player.
        return __instance != Player.m_localPlayer || !IsRam(hit);
      }
    }

    [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
    static class RamBlockMarks {
      /// <summary>
      /// Runs before the 200 Block prefix. Inside the timed window the timer is saved and set to 1,
      /// so the ram block never counts as timed, and damage is replaced by blunt capped at 98% of
      /// block power.
      /// </summary>
      [HarmonyPriority(800)]
      static void Prefix(Humanoid __instance, HitData hit) {
        ramBlock = __instance == Player.m_localPlayer && IsRam(hit);
        if (ramBlock && __instance.m_blockTimer != -1f && __instance.m_blockTimer < 0.25f) {
          ramTimer = __instance.m_blockTimer;
          __instance.m_blockTimer = 1f;
        }
        if (ramBlock) {
          var shield = __instance.GetCurrentBlocker();
          if (shield != null) {
            float bp = shield.GetBlockPower(__instance.GetSkillFactor(Skills.SkillType.Blocking));
            hit.m_damage = new HitData.DamageTypes {
              m_blunt = Mathf.Max(0.1f, Mathf.Min(hit.m_damage.GetTotalBlockableDamage(), bp * 0.98f))
            };
          }
        }
      }

      static void Finalizer(Humanoid __instance) {
        // The saved timer is restored and the sentinel reset; ramBlock clears after every
        // BlockAttack.
        if (ramTimer > -2f && __instance != null) {
          __instance.m_blockTimer = ramTimer;
          ramTimer = -2f;
        }
        ramBlock = false;
      }
    }

    [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
    static class RamNoSelfStagger {
      [HarmonyPriority(800)]
      static bool Prefix(Character __instance, HitData hit, ref bool __result) {
        if (!RamStaggersNobody(__instance, hit)) return true;
        __result = false;
        return false;
      }
    }

    [HarmonyPatch(typeof(Player), "DamageArmorDurability")]
    static class RamNoArmourWear {
      [HarmonyPriority(800)]
      static bool Prefix(Player __instance, HitData hit) {
        return __instance != Player.m_localPlayer || !IsRam(hit);
      }
    }

    [HarmonyPatch(typeof(Character), "UpdateWalking")]
    static class ChargeWalk {
      /// <summary>
      /// Before walking, the move direction and run flag are forced; after it, Drive reapplies the
      /// charge velocity.
      /// </summary>
      static void Prefix(Character __instance) {
        if (!charging || __instance != Player.m_localPlayer) return;
        __instance.m_moveDir = chargeDir;
        __instance.m_run = true;
      }

      static void Postfix(Character __instance) {
        if (!charging || __instance != Player.m_localPlayer) return;
        Drive((Player)__instance);
      }
    }

    [HarmonyPatch(typeof(FootStep), "OnFoot", new Type[] { typeof(Transform) })]
    static class ChargeStep {
      static void Postfix(FootStep __instance, Transform foot) {
        var me = Player.m_localPlayer;
        // Each footstep of the local player while charging plays a small launch wave at the foot.
        if (!charging || foot == null || me == null || __instance.gameObject != me.gameObject) return;
        WaveFx.Play(WaveFx.Cue.Launch, foot.position, chargeDir, 0.45f);
      }
    }

    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    static class Anchor {
      [HarmonyPriority(800)]
      static void Prefix(Humanoid __instance) {
        anchorPending = __instance == Player.m_localPlayer && Has(Stat.SpellBlockAnchor)
          && __instance.IsBlocking() && IsShield(__instance.m_leftItem);
      }

      static void Postfix(Humanoid __instance, bool __result) {
        // Only a started attack that WeaponAffixes counts as a spell is remembered as anchored;
        // the flag clears either way.
        if (anchorPending && __result && WeaponAffixes.For(__instance.m_currentAttack).Combat == CombatCategory.Spell)
          anchored = __instance.m_currentAttack;
        anchorPending = false;
      }
    }

    [HarmonyPatch(typeof(Attack), "GetAttackEitr", new Type[] { typeof(Character), typeof(ItemDrop.ItemData) })]
    static class AnchorCost {
      static void Postfix(Character character, ItemDrop.ItemData weapon, ref float __result) {
        // Only positive eitr costs are scaled, while an attack is starting under anchor or while
        // the anchored one is current.
        if (character != Player.m_localPlayer || __result <= 0f) return;
        if (anchorPending || (anchored != null && ReferenceEquals(anchored, ((Humanoid)character).m_currentAttack)))
          __result *= Tunables.Of("anchor.eitr");
      }
    }

    [HarmonyPatch(typeof(Humanoid), "IsBlocking")]
    static class AnchorHold {
      static void Postfix(Humanoid __instance, ref bool __result) {
        // While the anchored spell runs and block is still held, IsBlocking reports true unless
        // the player dodges, staggers or has no left shield.
        if (__result || anchored == null || __instance != Player.m_localPlayer) return;
        var p = (Player)__instance;
        if (ReferenceEquals(p.m_currentAttack, anchored) && p.InAttack() && p.m_blocking
            && !p.InDodge() && !p.IsStaggering() && IsShield(p.m_leftItem))
          __result = true;
      }
    }

    [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
    static class Springboard {
      /// <summary>
      /// On a horizontal or vertical swing, the first living linked ally with MasteryLink3 who
      /// blocks, stands within range + 0.8 m, lies within about 60° of the player's facing (dot
      /// 0.5) and faces back within about 72° (dot 0.3) launches the player.
      /// </summary>
      static void Prefix(Attack __instance) {
        var p = __instance.m_character as Player;
        if (p == null || p != Player.m_localPlayer || Time.time < springReady) return;
        if (__instance.m_attackType != Attack.AttackType.Horizontal && __instance.m_attackType != Attack.AttackType.Vertical) return;
        foreach (var other in Player.GetAllPlayers()) {
          if (other == null || other == p || other.IsDead()) continue;
          if (ElementalBonuses.Read(other, Stat.MasteryLink3) <= 0f) continue;
          if (!other.IsBlocking() || !Linked(p, other)) continue;
          var to = other.transform.position - p.transform.position;
          to.y = 0f;
          if (to.magnitude > __instance.m_attackRange + 0.8f) continue;
          if (Vector3.Dot(p.transform.forward, to.normalized) < 0.5f) continue;
          if (Vector3.Dot(other.transform.forward, -to.normalized) < 0.3f) continue;
          springReady = Time.time + Cooldowns.Of(Tunables.Of("springboard.cooldown"), Subject.PassiveEffect);
          var dir = p.GetLookDir();
          // The launch always climbs: a flat or downward look gets an upward component of at least
          // 0.35 before normalising.
          dir.y = Mathf.Max(dir.y, 0.35f);
          Motion.Launch(p, dir.normalized * Tunables.Of("springboard.speed"), 0.3f);
          WaveFx.Play(WaveFx.Cue.Launch, other.GetCenterPoint() + to.normalized * -0.6f, -to, 1f);
          return;
        }
      }
    }

    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    static class MinionGuard {
      [HarmonyPriority(600)]
      static void Prefix(Character __instance, HitData hit) {
        if (hit == null || __instance == null || __instance.IsPlayer() || EnergyShield.Current <= 0f) return;
        if (__instance.m_nview == null || !__instance.m_nview.IsOwner() || !TamingHunting.IsMinion(__instance)) return;
        var p = Player.m_localPlayer;
        if (p == null || TamingHunting.Keeper(__instance) != p) return;
        var s = S;
        if (s == null) return;
        float total = hit.GetTotalDamage();
        if (total <= 0f) return;
        float taken = 0f;
        // Shared guard takes a share inside the window; last stand adds whatever would drop health
        // below 1. With 50 damage, share 0.3 and 20 health: 15, then 16 more, 31, capped by a 25
        // shield to 25, so the hit is scaled by 0.5.
        if (s.Has(Stat.MinionSharedGuard) && Time.time < guardUntil)
          taken = total * Tunables.Of("minion.guard-share");
        if (s.Has(Stat.MinionLastStand)) {
          float lethal = total - taken - (__instance.GetHealth() - 1f);
          if (lethal > 0f) taken += lethal;
        }
        taken = Mathf.Min(taken, EnergyShield.Current, total);
        if (taken <= 0f) return;
        EnergyShield.Current -= taken;
        // The UI gets the fraction of max shield lost and whether the shield is empty (0.01 or
        // less).
        PassiveTree.UI.RuneShield.Hit(taken / Mathf.Max(1f, EnergyShield.Max), EnergyShield.Current <= 0.01f);
        hit.m_damage.Modify((total - taken) / total);
        WaveFx.Play(WaveFx.Cue.KeepRune, __instance.GetCenterPoint(), Vector3.up, 0.6f);
      }
    }

    /// <summary>
    /// Values the Block prefix overwrote; Set tells a filled state from the default one.
    /// </summary>
    struct BlockSaved {
      public ItemDrop.ItemData.SharedData Shared;
      public float Timed;
      public float Drain;
      public float Perfect;
      public bool Set;
    }
  }
}
