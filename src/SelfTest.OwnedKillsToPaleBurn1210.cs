/*
 * Two coroutine self-test steps that set up a scene, act, and record each expectation through Ac.
 * Each step resets acBad and brackets its work with ErrStart/ErrStop, so the closing summary
 * counts only that step's failed checks and errors. Both steps clear the player, reset the rows
 * and move to the arena before they act. OwnedKillsStep stamps keeper data on a spawned minion,
 * lets the minion kill and then the player kill, and compares the experience credit and the
 * kill-mark timing. PaleBurn1210Step runs a fire control pass and then a Pale Flame pass, with a
 * tick kill and a strike kill in each, and counts the change in explosions and burning kills.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using Jotunn.Managers;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
  static IEnumerator OwnedKillsStep(Player p)
  {
    ErrStart(); acBad = 0;
    Clear(p); Rows();
    yield return ToArena(p);
    yield return W(ArenaBumpsMax);

    // A minion's kill goes to its keeper as experience but sets no «on kill» mark;
    // the player's own kill sets both.
    Vector3 fwd = p.transform.forward;
    // If the first prefab gives nothing, StaffRootPrefab is tried at the same spot. If both fail,
    // the step ends after one failed check and its summary line.
    var sk = RcSpawn("Skeleton_Friendly", p.transform.position + fwd * 3f, -fwd);
    if (!sk) sk = RcSpawn(StaffRootPrefab, p.transform.position + fwd * 3f, -fwd);
    if (!sk) { Ac(false, "no minion spawned"); Line("  ownedkills: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop()); yield break; }
    if (!sk.GetComponent<MinionLife>()) sk.gameObject.AddComponent<MinionLife>();
    // The minion's ZDO gets its birth time in ticks, a lifetime of 120, a q of 1, and the player's
    // ID as both keeper and tamer. The check after the half-second wait reads these back through
    // CreatureTags.Minion and KillCredit.Of.
    var mz = sk.m_nview.GetZDO(); mz.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
    mz.Set("pt_minion_life", 120f); mz.Set("pt_minion_q", 1); mz.Set("pt_minion_keeper", p.GetPlayerID());
    mz.Set("pt_tamer", p.GetPlayerID());
    yield return W(0.5f);
    Ac(CreatureTags.Minion(sk) && KillCredit.Of(sk) == p, "the minion is the player's (" + CreatureTags.Say(sk) + ", keeper " + (KillCredit.Of(sk) ?.GetPlayerName() ?? AgNone) + ")");

    // 1) the minion kills: the experience goes to the player, no «on kill» mark
    var ids = new List<ZDOID>();
    var foes = new List<Character>();
    // bf0 is captured once, and xpA1 reads it again after the kill. At level 200 or above, the
    // message notes the level cap, since the experience may not move.
    var bf0 = Progress.Current;
    int lvA0 = bf0?.Level ?? 0; float xpA0 = bf0?.Xp ?? 0f;
    // Events.Since gives the seconds since the last kill mark. If the minion's kill sets no mark,
    // this number only grows. The later check needs it to grow by at least about one second, for
    // example from 5.0 to 5.99 or more.
    float kAgo0 = Events.Since(Trigger.Kill);
    yield return Zci(sk, "Greydwarf", foes);
    float xpA1 = bf0?.Xp ?? 0f;
    float kAgo = Events.Since(Trigger.Kill);
    // Either outcome counts as a kill: the foe is already destroyed (null under Unity's
    // comparison) or it reports IsDead.
    Ac((foes.Count == 1 && foes[0] == null) || (foes.Count == 1 && foes[0].IsDead()), "the minion's blow killed the greydwarf");
    Ac(XpSources.LastCredited == ids[0] && !XpSources.LastCreditedOwnBlow,
      $"the minion's kill is credited to the player as their own kill (award: {XpSources.LastCredited == ids[0]}, own blow {XpSources.LastCreditedOwnBlow}); xp {xpA0:0.0}->{xpA1:0.0}{(lvA0 >= 200 ? " (level cap)" : "")}");
    Ac(kAgo >= kAgo0 - 0.01f + 1f, $"no «on kill» for the minion's kill (last kill mark {kAgo0:0.0} s ago -> {kAgo:0.0} s ago)");

    // 2) the player kills: an own blow and the «on kill» mark
    yield return Zci(p, "Greydwarf", foes);
    // The player's kill must be an own blow, and the kill mark must be under 2 seconds old.
    Ac(XpSources.LastCredited == ids[1] && XpSources.LastCreditedOwnBlow && Events.Since(Trigger.Kill) < 2f,
      $"the player's own kill: credited with own blow {XpSources.LastCreditedOwnBlow} and the «on kill» mark ({Events.Since(Trigger.Kill):0.0} s ago)");

    // The bool test skips foes that are already destroyed.
    foreach (var z in foes) if (z) ZNetScene.instance.Destroy(z.gameObject);
    if (sk) ZNetScene.instance.Destroy(sk.gameObject);
    Line("  ownedkills: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());

    // A foe of the prefab 2 m before the killer, kept in the list with its id in ids, then a
    // lethal blow from the killer.
    IEnumerator Zci(Character killer, string prefab, List<Character> into)
    {
      Vector3 f = killer.transform.forward;
      Character foe = RcSpawn(prefab, killer.transform.position + f * 2f, -f);
      into.Add(foe);
      if (foe == null) yield break;
      ids.Add(foe.GetZDOID());
      yield return W(0.5f);
      var blow = new HitData { m_point = foe.GetCenterPoint(), m_dir = f, m_hitType = killer is Player ? HitData.HitType.PlayerHit : HitData.HitType.EnemyHit };
      blow.m_damage.m_slash = 1e6f;
      blow.SetAttacker(killer);
      foe.Damage(blow);
      yield return W(1.2f);
    }
  }

  /// <summary>«PaleBurn1210Step» — fire as a control, then «Pale Flame» (the class's
  /// «own10» node): the ignite turns to spirit, and a kill of a burning foe — by a
  /// strike or by the ignite's tick — sets off one kill explosion and counts once on
  /// the «killed a burning enemy» board. The run's modifiers and foes are cleaned up
  /// in the <c>finally</c>.</summary>
  static IEnumerator PaleBurn1210Step(Player p)
  {
    ErrStart(); acBad = 0;
    Clear(p); Rows();
    p.SetGodMode(true);  // the enemies' blows during the run are taken for free
    yield return ToArena(p);
    yield return W(ArenaBumpsMax);
    var pre = new List<Mod>();
    pre.AddRange(ClassTrees.Of("asc-soulkeeper").Local("own10").Node.Mods);
    // These base mods apply in both passes, so the only difference between the passes is the own10
    // node's mods.
    var mods = new Mod[] { new Mod(Stat.AilmentBuildPct, 3f, false) { Form = Form.Flat, Overs = new[] { Subject.Burning } },
      new Mod(Stat.KillExplosionChance, 1f, false) { Overs = new[] { Subject.VsBurning } },
      new Mod(Stat.KillExplosionShare, 0.05f, false) { Overs = new[] { Subject.VsBurning } } };
    var keep = new List<Character>();
    try
    {
      foreach (bool wide in new[] { false, true })  // fire (control), then Pale Flame
      {
        bool area = wide;
        string lbl = area ? "Pale Flame" : "fire (control)";
        var add = new List<Mod>(mods);
        if (area) add.AddRange(pre);
        // Rows with a mod set applies those mods. The finally block later calls Rows with none to
        // clear them.
        Rows(add.ToArray());
        yield return W(0.4f);
        // Only the Pale Flame pass requires the ignite to convert at least 0.999 of its damage to
        // spirit.
        if (area) Ac(DamagingAilments.IgniteSpiritShare(p) >= 0.999f, $"{lbl}: ignite conversion to spirit {DamagingAilments.IgniteSpiritShare(p):P0}");
        Line($"  {lbl}: kill explosion chance {ElementalBonuses.Read(p, Stat.KillExplosionChance, Subject.VsBurning):0.##}, share {ElementalBonuses.Read(p, Stat.KillExplosionShare, Subject.VsBurning):0.##}");
        foreach (bool viaTick in new[] { true, false })  // the kill by the ignite's own tick, then by a strike
        {
          string how = viaTick ? "kill by the ignite's tick" : "kill by a strike";
          var foe = GbFoe(p, 3f, 0f);
          yield return W(0.6f);
          if (!foe) { Ac(false, lbl + AgComma + how + ": no greydwarf"); continue; }
          keep.Add(foe);
          foe.m_damageModifiers = default;  // no resistances
          var fwd2 = p.transform.forward;
          // The loop deals up to 8 hits of 40 damage until an ignite counts on the foe. The hits
          // are spirit in the Pale Flame pass and fire in the control pass.
          for (int i = 0; i < 8 && DamagingAilments.Count(foe, Subject.Burning) == 0; i++)
          {
            var bh = new HitData { m_point = foe.GetCenterPoint(), m_dir = fwd2, m_hitType = HitData.HitType.PlayerHit };
            if (area) bh.m_damage.m_spirit = 40f; else bh.m_damage.m_fire = 40f;
            bh.SetAttacker(p); foe.Damage(bh);
            yield return W(ArenaBumpsMax);
          }
          bool lit = DamagingAilments.Count(foe, Subject.Burning) > 0;
          bool burning = foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
          Ac(lit && burning && DamageNet.Has(foe, SEMan.s_statusEffectBurning), $"{lbl}, {how}: ignite lit {lit}, burning status {burning}");
          // Without an ignite, the kill for this case is skipped, because its checks would mean
          // nothing.
          if (!lit) { continue; }
          // LastTick is reset so the value read after the ArenaFlat wait comes from a tick during
          // that wait.
          DamagingAilments.LastTick = default;
          yield return W(ArenaFlat);
          if (area)
          {
            var tk = DamagingAilments.LastTick;
            bool rode = tk.m_spirit > 0f && tk.m_fire == 0f && foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning);
            Ac(rode, $"{lbl}: the tick is spirit {tk.m_spirit:0.#}, fire {tk.m_fire:0.#}; still burning {foe.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning)}");
          }
          // These are baselines, so a single kill should move each counter by exactly one.
          int exp0 = BossSigilPowers.Explosions, bask0 = Gems.GemRuntime.BurningKills;
          if (viaTick)
          {
            // Health is set to 0.5 so the next ignite tick kills. The loop then polls every 0.1 s
            // for up to 3 s.
            foe.SetHealth(0.5f);
            for (float t = 0f; t < 3f && !foe.IsDead(); t += 0.1f) { yield return W(0.1f); }
          }
          else
          {
            var kh = new HitData { m_point = foe.GetCenterPoint(), m_dir = fwd2, m_hitType = HitData.HitType.PlayerHit,
              m_skill = Skills.SkillType.Swords };
            // The 50000 blunt strike kills in one blow.
            kh.m_damage.m_blunt = 50000f; kh.SetAttacker(p);
            foe.Damage(kh);
            yield return W(ArenaBumpsMax);
          }
          bool died = foe == null || foe.IsDead();
          int dd = BossSigilPowers.Explosions - exp0, dk = Gems.GemRuntime.BurningKills - bask0;
          Ac(died && dd == 1, $"{lbl}, {how}: dead {died}, kill explosions {dd} (expected 1)");
          int kseen = 1;
          Ac(died && dk == kseen, $"{lbl}, {how}: board «killed a burning enemy» {dk} (expected {kseen})");
        }
      }
    }
    finally
    {
      // The finally block runs when the iterator finishes or is disposed. It clears the mods and
      // destroys the foes whose network view is still valid.
      Rows();
      foreach (var z in keep) if (z && z.m_nview && z.m_nview.IsValid()) ZNetScene.instance.Destroy(z.gameObject);
    }
    Line("  paleburn: " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
    Line("  errors: " + ErrStop());
  }
}
