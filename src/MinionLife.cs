/*
 * A component on summoned creatures that reads lifetime, keeper, cost and quality from ZDO keys,
 * so every peer derives the same values. Update runs on every peer for the keeper's upkeep, where
 * Keep ends, renews or re-takes the MinionReserve hold, and for the low-health sparks. Only the
 * owner scales health once, caps health to the remaining lifetime, applies speed, regen, shield
 * refill and attack speed, and picks targets. Expire ends a minion by unsummoning a tamed body or
 * by destroying the object after claiming ownership. The RPC_Damage prefix routes hits on an
 * active minion through Take, stops friendly players' damage, and lets an active minion's hits
 * crit.
 */
using System.Collections.Generic;
using HarmonyLib;
using System.Reflection;
using UnityEngine;

namespace PassiveTree {
  // Everything the minion system does to a summoned creature after it was
  // made: its lifetime, the reservation its keeper pays, stat bonuses, a
  // shield and target choice. The owner runs it, every peer sees the marks.
  public sealed partial class MinionLife : MonoBehaviour {
    /// <summary>
    /// Holds the birth time in ticks; zero or absent means the creature is not an active minion.
    /// </summary>
    public const string BornKey = "pt_minion_born";
    public const string LifeKey = "pt_minion_life";     // <0: endless
    public const string QualityKey = "pt_minion_q";     // 1..Star
    public const string KeeperKey = "pt_minion_keeper"; // who made it
    public const string CostKey = "pt_minion_cost";     // what the keeper paid
    // The Life it was bought with, so a renewed one can recompute it
    public const string BaseLifeKey = "pt_minion_life0";
    // The quality bonus was applied once already
    public const string QualityDoneKey = "pt_minion_qdone";
    // bought from stamina (pin variants): rides the same cost key, its own hold
    public const string StaminaKey = "pt_minion_stamina";

    /// <summary>
    /// Reads and writes the private current target of MonsterAI directly.
    /// </summary>
    static readonly AccessTools.FieldRef<MonsterAI, Character> target = AccessTools.FieldRefAccess<MonsterAI, Character>("m_targetCreature");
    /// <summary>
    /// Null if the method is not found; Seek then skips the path test and takes the nearest enemy.
    /// </summary>
    static readonly MethodInfo havePath = AccessTools.Method(typeof(BaseAI), nameof(BaseAI.HavePath));

    public static readonly Color LowMarkColour = new Color(0.55f, 1f, 0.82f);
    /// <summary>
    /// Shared by every minion and cleared before each search, so no list is allocated per search.
    /// </summary>
    static readonly List<Character> near = new List<Character>();

    /// <summary>
    /// Guards Scale to once per component; Begin clears it to run the scaling again.
    /// </summary>
    bool scaled;
    Character c; ZNetView nv; MonsterAI ai;
    /// <summary>
    /// Captured in Awake, so Stats always multiplies from the base values and never compounds on
    /// its own result.
    /// </summary>
    float baseSpeed, baseRun, baseWalk, baseAlert;
    float nextLook, nextStats, nextKeep, nextForm, nextMark;
    /// <summary>
    /// Starts far in the past, so the shield may refill from the first frame.
    /// </summary>
    float lastHit = -99f;
    /// <summary>
    /// Also the Life used when the ZDO has no lifetime, and the margin Seek adds to its search
    /// radius.
    /// </summary>
    const float LargestBody = 15f;
    bool sped;  // the attack-speed multiplier is applied to the attack clip
    // A pool the hits knock against before Health
    internal float Shield, ShieldMax;

    // The ward's remaining absorbs for the HUD.
    public float WardLeft => AppliedWard.LeftOn(GetComponent<Character>());

    /// <summary>
    /// The speeds and alert range read here are the baselines Stats scales from.
    /// </summary>
    void Awake() {
      c = GetComponent<Character>(); nv = GetComponent<ZNetView>(); ai = GetComponent<MonsterAI>();
      if (c != null) { baseSpeed = c.m_speed; baseRun = c.m_runSpeed; baseWalk = c.m_walkSpeed; }
      if (ai != null) baseAlert = ai.m_alertRange;
    }

    // Runs the one-shot scaling again, against the current max health.
    public void Begin() {
      // The flag in the ZDO still stops the quality bonus from being applied a second time.
      scaled = false;
      Scale();
    }

    /// <summary>
    /// A non-zero birth time is what marks a creature as a minion, endless ones included.
    /// </summary>
    public bool Active => nv != null && nv.IsValid() && nv.GetZDO().GetLong(BornKey, 0L) != 0L;
    public long Born => nv != null && nv.IsValid() ? nv.GetZDO().GetLong(BornKey, 0L) : 0L;
    /// <summary>
    /// The hold is dropped before expiring, so this client's Keep cannot take it again in the
    /// meantime.
    /// </summary>
    public void Dismiss() {
      if (nv != null && nv.IsValid()) { MinionReserve.Drop(nv.GetZDO().m_uid); Expire(); }
    }
    // Whether this one is one of our minions at all, including an endless one.
    public static bool IsActive(Character c) {
      var ml = c != null ? c.GetComponent<MinionLife>() : null;
      return ml != null && ml.Active;
    }
    void Start() {
      StarterStaves.ClaimVanilla(c);
    }

    // Life, endlessness and the keeper all read from the ZDO
    public float Elapsed => nv != null && nv.IsValid() && ZNet.instance != null
      ? (float)((ZNet.instance.GetTime().Ticks - nv.GetZDO().GetLong(BornKey, ZNet.instance.GetTime().Ticks)) / 1e7) : 0f;
    /// <summary>
    /// Without a stored lifetime, the minion lives LargestBody seconds.
    /// </summary>
    public float Life { get { return nv != null && nv.IsValid() ? nv.GetZDO().GetFloat(LifeKey, LargestBody) : LargestBody; } }
    /// <summary>
    /// Hold and Keep both pass -1 for an endless life.
    /// </summary>
    public bool Endless => Life < 0f;
    public long KeeperId => nv != null && nv.IsValid() ? nv.GetZDO().GetLong(KeeperKey, 0L) : 0L;
    // The keeper as a Player, if loaded
    public Player Keeper {
      get {
        // Linear search over loaded players; returns null when the keeper is not loaded here.
        long id = KeeperId;
        foreach (var p in Player.GetAllPlayers()) if (p != null && p.GetPlayerID() == id) return p;
        return null;
      }
    }

    void Scale() {
      // Returns before setting the flag when this client is not the owner, so the scaling runs
      // once ownership arrives.
      if (scaled || c == null || nv == null || !nv.IsValid() || !nv.IsOwner()) return;
      scaled = true;
      int q = nv.GetZDO().GetInt(QualityKey, 1);
      // Quality 3 gives 1 + 0.25 × 2 = 1.5 times max health; quality 1 gives no bonus.
      float bonus = 1f + 0.25f * Mathf.Max(0, q - 1);
      var z = nv.GetZDO();
      // The flag in the record keeps the bonus from compounding on every
      // owner transfer
      if (bonus > 1f && !z.GetBool(QualityDoneKey, false)) {
        EnemyDifficulty.SetScaledMaxHealth(c, c.GetMaxHealth() * bonus);
        // Fills the creature to its new maximum.
        c.SetHealth(c.GetMaxHealth());
        z.Set(QualityDoneKey, true);
      }
      // The shield starts full at whatever the bonuses give now.
      ShieldMax = CreatureBonuses.MinionShield(c);
      Shield = ShieldMax;
    }

    void Update() {
      // Nothing runs for a dead, invalid or inactive creature.
      if (c == null || nv == null || !nv.IsValid() || c.IsDead() || !Active) return;
      // The keeper's upkeep: on every peer, for them
      if (Time.time >= nextKeep) { nextKeep = Time.time + 1f; Keep(); }
      // The low health mark
      if (Time.time >= nextMark) { nextMark = Time.time + 0.25f; LowMark(); }
      // Decay is driven by the owner; everything below only mutates ZDO state or the local object
      if (!nv.IsOwner()) return;
      // Cheap after the first run because of the flag; it runs the scaling as soon as this client
      // becomes the owner.
      Scale();
      if (Time.time >= nextForm) { nextForm = Time.time + 0.5f; SkeletonForms.Keep(this, c, nv); }

      float a = Elapsed;
      float life = Life;
      if (life >= 0f) {
        // Past its life, the minion ends here on the owner.
        if (a >= life) { Expire(); return; }
        // Health budget ~ remaining time
        float hp = c.GetMaxHealth() * (1f - a / life);
        // Health is capped to the share of life left: max 200, life 60 and elapsed 15 cap it at
        // 150. The floor of 1 keeps it alive until Expire; FirstSwarm minions are exempt.
        if (!FirstSwarm.IsMinion(c) && c.GetHealth() > hp) c.SetHealth(Mathf.Max(1f, hp));
      }

      // Speed, shield cap and alert range refresh once a second.
      if (Time.time >= nextStats) { nextStats = Time.time + 1f; Stats(); }

      float regen = CreatureBonuses.MinionRegen(c);
      // Regen is a fraction of max health per second, spread over frames by deltaTime.
      if (regen > 0f && c.GetHealth() < c.GetMaxHealth()) c.Heal(c.GetMaxHealth() * regen * Time.deltaTime, false);
      // the shield refills a while after the last hit (`lastHit`)
      if (ShieldMax > 0f && Shield < ShieldMax && Time.time - lastHit > 3f)
        Shield = Mathf.Min(ShieldMax, Shield + ShieldMax * 0.2f * Time.deltaTime);

      // Attack speed: only while the attack is actually running, so walking and
      // pathing keep their animation speed, at least 30%
      float speed = CreatureBonuses.MinionAttackSpeed(c);
      // Speed -0.8 would give 0.2 and is raised to 0.3. `sped` makes the reset to 1 happen once
      // after the attack ends.
      if (c.InAttack() && !Mathf.Approximately(speed, 0f)) { c.m_zanim?.SetSpeed(Mathf.Max(0.3f, 1f + speed)); sped = true; }
      else if (sped) { c.m_zanim?.SetSpeed(1f); sped = false; }

      // Targets are re-sought twice a second.
      if (Time.time >= nextLook) { nextLook = Time.time + 0.5f; Seek(); }
    }

    // Sparks on a minion the low health rows apply to
    public bool LowMarked => lowMark != null;
    GameObject lowMark;
    void LowMark() {
      // Headless servers never show sparks; work happens only when the low state flips.
      bool low = !Env.Headless && CreatureBonuses.LowHealthRows(c);
      if (low == (lowMark != null)) return;
      if (low) {
        // At the waist
        var p = Player.m_localPlayer;
        if (p != null) {
          // The sparks are placed at 0.6 of the body's height, at least 0.6 up.
          lowMark = ChargedAttackFx.Sparks(p, transform, LowMarkColour);
          if (lowMark != null) lowMark.transform.localPosition = Vector3.up * Mathf.Max(0.6f, c.GetHeight() * 0.6f);
        }
      }
      else { ChargedAttackFx.StopSparks(lowMark); lowMark = null; }
    }

    // The keeper's side: a released minion ends, an endless one is renewed
    // when it no longer may be endless, and a lost hold is taken again.
    void Keep() {
      // Runs on every peer but acts only on the keeper's client.
      var p = Player.m_localPlayer;
      if (p == null || KeeperId != p.GetPlayerID()) return;
      // A minion taken off us: its time and its reservation end with it
      if (MinionReserve.Released(nv.GetZDO().m_uid)) { Expire(); return; }
      RadiusJewels.TrimThrone(p);
      var z = nv.GetZDO();
      if (Endless) {
        // No longer deathless: give it a lifetime from the Life it was bought with
        if (!StarterStaves.Deathless(Progress.Current?.Stats) && nv.IsOwner()) {
          float have = StarterStaves.LifeOf(z.GetFloat(BaseLifeKey, LargestBody), Progress.Current?.Stats);
          z.Set(BornKey, ZNet.instance.GetTime().Ticks); z.Set(LifeKey, have);
          // Renewing the hold keeps its place in the reserve's order.
          MinionReserve.Hold(z.m_uid, z.GetFloat(CostKey, 0f), have, false, null, z.GetBool(StaminaKey, false));
          return;
        }
      }
      // Held by eitr or by stamina, for what is left of its life
      float cost = z.GetFloat(CostKey, 0f);
      // Takes the hold again when the ledger lacks it, for what is left: Life 60 and Elapsed 45
      // hold for 15 s.
      if (cost > 0f && !MinionReserve.Holds(z.m_uid))
        MinionReserve.Hold(z.m_uid, cost, Endless ? -1f : Mathf.Max(0f, Life - Elapsed), false, null, z.GetBool(StaminaKey, false));
    }

    void Stats() {
      // At least 20% of base speed, whatever the bonus.
      float move = Mathf.Max(0.2f, 1f + CreatureBonuses.MinionMoveSpeed(c));
      c.m_speed = baseSpeed * move; c.m_runSpeed = baseRun * move; c.m_walkSpeed = baseWalk * move;
      ShieldMax = CreatureBonuses.MinionShield(c);
      if (Shield > ShieldMax) Shield = ShieldMax;
      // The alert range never drops below the creature's own, and reaches past the seek radius by
      // 5.
      if (ai != null) ai.m_alertRange = Mathf.Max(baseAlert, Radius() + 5f);
    }

    /// <summary>
    /// Aggression 0.5 gives 15; -0.9 is floored to 0.2 times and gives 2.
    /// </summary>
    public float Radius() { return 10f * Mathf.Max(0.2f, 1f + CreatureBonuses.MinionAggression(c)); }

    // Picks the nearest enemy it can reach, or keeps the one it has.
    void Seek() {
      // A target is never switched mid-attack.
      if (ai == null || c.InAttack()) return;
      if (FirstSwarm.IsMinion(c)) {
        // A FirstSwarm preference the minion can see replaces whatever target it has.
        var pick = FirstSwarm.PreferredTarget(c, Keeper, Radius());
        if (pick != null && ai.CanSeeTarget(pick)) {
          if (target(ai) != pick) { target(ai) = pick; ai.Alert(); }
          return;
        }
      }
      // Keep who it has
      if (target(ai) != null) return;

      // A projectile weapon searches at least as far as its AI attack range.
      var atk = (c as Humanoid)?.GetCurrentWeapon();
      bool ranged = atk?.m_shared?.m_attack != null && atk.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile;
      float r = ranged ? Mathf.Max(Radius(), atk.m_shared.m_aiAttackRange) : Radius();
      near.Clear();
      // The extra margin lets in large bodies whose centre is outside r but whose edge is inside.
      Character.GetCharactersInRange(transform.position, r + LargestBody, near);

      Character best = null; float bestDist = float.MaxValue;
      foreach (var other in near) {
        if (other == null || other == c || other.IsDead() || !BaseAI.IsEnemy(c, other)) continue;
        // Edge to edge, so a big body isn't skipped for being far off centre
        float d = Mathf.Max(0f, Vector3.Distance(other.transform.position, transform.position) - other.GetRadius());
        // Skips anything beyond r or no closer than the best so far.
        if (d > r || d >= bestDist) continue;
        // An archer needs sight rather than a path
        if ((ranged && ai.CanSeeTarget(other)) || havePath == null || (bool)havePath.Invoke(ai, new object[] { other.transform.position })) { best = other; bestDist = d; }
      }
      // The AI is alerted only when a target was found.
      if (best != null) { target(ai) = best; ai.Alert(); }
    }

    /// <summary>
    /// The creature ends without touching the reserve; Keep or Tick drop its hold.
    /// </summary>
    void Expire() {
      if (nv == null || !nv.IsValid()) return;
      // A tamed body unsummons itself on every peer
      if (GetComponent<Tameable>() != null) { nv.InvokeRPC(ZNetView.Everybody, "RPC_UnSummon"); return; }
      // Only the keeper's client takes ownership to destroy it; other non-owners do nothing.
      if (!nv.IsOwner()) {
        var p = Player.m_localPlayer;
        if (p == null || KeeperId != p.GetPlayerID()) return;
        nv.ClaimOwnership();
      }
      ZNetScene.instance?.Destroy(gameObject);
    }

    // A hit on the minion: its resistance, its armour, the ward, then its shield.
    internal void Take(HitData hit) {
      // A hit pauses the shield refill for three seconds.
      lastHit = Time.time;
      // Resistance is held between 0 and 75% and cuts only fire, frost, lightning, poison and
      // spirit, never physical damage.
      float resist = Mathf.Clamp(CreatureBonuses.MinionResist(c), 0f, 0.75f);
      if (resist > 0f) {
        hit.m_damage.m_fire *= 1f - resist;
        hit.m_damage.m_frost *= 1f - resist;
        hit.m_damage.m_lightning *= 1f - resist;
        hit.m_damage.m_poison *= 1f - resist;
        hit.m_damage.m_spirit *= 1f - resist;
      }
      float armour = CreatureBonuses.MinionArmour(c);
      if (armour > 0f) hit.ApplyArmor(armour);
      AppliedWard.Of(c)?.Absorb(hit, c);
      // Example: shield 30 against 50 damage soaks 30 and scales the hit by 0.4, letting 20
      // through.
      if (Shield > 0f) {
        float dmg = hit.GetTotalDamage();
        // A hit with no damage leaves the shield as it is.
        if (dmg <= 0f) return;
        float soaked = Mathf.Min(Shield, dmg);
        Shield -= soaked;
        hit.m_damage.Modify(Mathf.Max(0f, (dmg - soaked) / dmg));
      }
    }

    // Hits on minions go through Take, friendly players' hits only pass their
    // shield effects on, and minions' own hits may crit.
    [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
    static class Hits {
      /// <summary>
      /// Priority 600 is Harmony's High, so this runs ahead of normal-priority prefixes.
      /// </summary>
      [HarmonyPriority(600)]
      static bool Prefix(Character __instance, HitData hit) {
        // Only the owner alters hits; every other peer runs the original unchanged.
        if (__instance == null || hit == null || __instance.m_nview == null || !__instance.m_nview.IsOwner()) return true;
        var ml = __instance.GetComponent<MinionLife>();
        var attacker = hit.GetAttacker();
        if (ml != null && ml.Active) {
          var who = attacker as Player;
          // A friendly player does no damage
          if (who != null && !BaseAI.IsEnemy(who, __instance)) {
            // but a shield status effect the hit carries still lands
            if (hit.m_statusEffectHash != 0 && ObjectDB.instance?.GetStatusEffect(hit.m_statusEffectHash) is SE_Shield)
              __instance.GetSEMan().AddStatusEffect(hit.m_statusEffectHash, true, hit.m_itemLevel, hit.m_skillLevel);
            // Returning false skips the original, so the friendly hit does no damage.
            return false;
          }
          // Take changes the hit in place before the original applies it.
          ml.Take(hit);
        }

        // A minion's own hit: its crit chance and crit damage
        var mine = attacker != null ? attacker.GetComponent<MinionLife>() : null;
        if (mine != null && mine.Active) {
          // The chance is held between 0 and 1, and a crit multiplies by 1.5 plus crit damage: 0.5
          // gives 2.
          float crit = Mathf.Clamp01(CreatureBonuses.MinionCritChance(attacker));
          if (crit > 0f && UnityEngine.Random.value < crit) hit.m_damage.Modify(1.5f + Mathf.Max(0f, CreatureBonuses.MinionCritDamage(attacker)));
        }
        // Every other hit, changed or not, goes on to the original.
        return true;
      }
    }
  }
}
