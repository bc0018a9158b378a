/*
 * Runs two coroutine checks against a live player in the test arena. StaffMelee1121Step switches
 * the "staff.melee" tunable and gem boards, then swings staves at spawned dummies and reads hit
 * counters, foe health and a temporary Harmony record of raised skills to confirm which attack the
 * staff gets each time. StaffSizeStep equips each listed staff at each test scale, logs the sizes
 * measured by StaffDims and takes camera shots in hand, on the back and lying on the ground. Both
 * steps save the game state they change and restore it in finally blocks, because a coroutine can
 * stop partway. The Container helpers at the end take Harmony's __instance parameter form for a
 * fake-chest mode.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Utils;
using PassiveTree.Gems;
using SoftReferenceableAssets;
using UnityEngine;

namespace PassiveTree
{
  public static partial class SelfTest
  {
    /// <summary>
    /// Looks up a key and returns its value, or 0 when the key is absent, so a missing entry counts
    /// as zero.
    /// </summary>
    private static float Pr(Dictionary<string, float> d, string k) { return d.TryGetValue(k, out float v) ? v : 0f; }

    /// <summary>
    /// Harmony prefix attached to Skills.RaiseSkill only during the first swing, with
    /// Priority.First so it runs ahead of other prefixes; it adds the skill type of each call to
    /// SmRaised.
    /// </summary>
    private static void SmOnRaise(Skills.SkillType skillType) { SmRaised.Add(skillType); }

    private static IEnumerator StaffMelee1121Step(Player p)
    {
      ErrStart();
      // Reset here so the summary line at the end reports OK only if acBad stays zero for this
      // step alone.
      acBad = 0;
      // Large flat stamina and eitr bonuses, passed to Rows, so repeated swings and casts are not
      // held back by the pools; Rows() with no arguments at the end clears them.
      Mod[] set = new[]
      {
        new Mod(Stat.MaxStaminaFlat, 500f),
        new Mod(Stat.MaxEitrFlat, 300f)
      };
      Clear(p);
      Rows(set);
      p.SetGodMode(true);
      yield return ToArena(p);
      // The raw gem board is kept so the finally block can parse it back; a null value restores a
      // fresh board instead.
      string keepBoard = GemPlayer.Raw;
      List<Character> foes = new List<Character>();
      AltAttacks.Provider fake = null;
      try
      {
        GemPlayer.TestSet(BoardState.Fresh());
        // Each board change is followed by Invalidate and SchemeChanged, and later
        // AltAttacks.Refresh, so staff attacks are rebuilt from the new board.
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        Vector3 fwd = p.transform.forward;
        // The vertical part is dropped and the vector renormalised so dummies spawn level with the
        // player, not up or down a slope.
        fwd.y = 0f;
        fwd.Normalize();

        // With staff.melee at 0 the staff must keep its own spell: no provider made the attack and
        // its type stays Projectile.
        Tunables.TestSet("staff.melee", 0f);
        ItemDrop.ItemData staff = Give(p, "StaffFireball");
        yield return Wield(p, staff);
        AltAttacks.Refresh();
        yield return W(ArenaBumpsMax);
        Ac(AltAttacks.MadeBy(staff.m_shared.m_attack) == null && staff.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile,
          "staff.melee 0: the staff's attack is its spell: " + staff.m_shared.m_attack.m_attackAnimation + ", " + staff.m_shared.m_attack.m_attackType);
        p.AddEitr(300f);
        p.StartAttack(null, false);
        yield return W(0.1f);
        string cast = ((Humanoid)p).m_currentAttack?.m_attackAnimation;
        Ac(cast != null && cast.StartsWith("staff_"), "pressed: the spell is cast (" + cast + ")");
        // Waits up to 4 s for the cast to finish so the next phase does not begin in the middle of
        // an attack.
        float t0 = Time.time;
        while (p.InAttack() && Time.time - t0 < 4f) yield return null;

        // Set to 1 and refreshed, the staff's attack must become the melee swing: Horizontal, no
        // eitr cost, a stamina cost and no projectile.
        Tunables.TestSet("staff.melee", 1f);
        AltAttacks.Refresh();
        yield return W(ArenaBumpsMax);
        Attack a = staff.m_shared.m_attack;
        Ac(StaffMelee.Is(a) && a.m_attackAnimation == StaffMelee.Animation && a.m_attackType == Attack.AttackType.Horizontal &&
           a.m_attackEitr == 0f && a.m_attackStamina > 0f && a.m_attackProjectile == null,
          "staff.melee 1: the attack is the melee swing: " +
          AltAttacks.MadeBy(a)?.Id + ", " + a.m_attackAnimation + ", " + a.m_attackType + ", stamina " + a.m_attackStamina.ToString("0") +
          ", eitr " + a.m_attackEitr.ToString("0"));
        Character foe = ArFoe(p, fwd, 1.8f);
        // Every dummy goes into foes so the finally block destroys it even if the step stops
        // early.
        foes.Add(foe);
        yield return W(0.6f);
        Face(p, foe);
        SmRaised.Clear();
        // Kept in the smRaise field rather than a local so the finally block can unpatch it if the
        // coroutine ends before the unpatch below.
        smRaise = new Harmony("pov.selftest.staffraise");
        smRaise.Patch(AccessTools.Method(typeof(Skills), nameof(Skills.RaiseSkill)),
          prefix: new HarmonyMethod(typeof(SelfTest), nameof(SmOnRaise)) { priority = Priority.First });
        float h0 = foe.GetHealth();
        int hits0 = StaffMelee.Hits;
        p.AddStamina(1000f);
        p.StartAttack(null, false);
        WeaponProfile seen = default;
        bool snapped = false;
        t0 = Time.time;
        // Runs until a new blow is counted and the attack has ended, or 3 s pass; a blow counted
        // at 0.4 s while InAttack is still true keeps the loop going until the swing finishes.
        while (Time.time - t0 < 3f && (StaffMelee.Hits == hits0 || p.InAttack()))
        {
          // The profile is sampled every frame that the current attack is the swing, so seen holds
          // the last such sample.
          if (((Humanoid)p).m_currentAttack != null && StaffMelee.Is(((Humanoid)p).m_currentAttack))
            seen = WeaponAffixes.Creation(p, Skills.SkillType.ElementalMagic, false);
          // Only one screenshot, taken the first frame after 0.25 s into the swing.
          if (!snapped && Time.time - t0 > 0.25f) { Snap("staff-swing"); snapped = true; }
          yield return null;
        }
        HitData.DamageTypes staffDamage = staff.GetDamage();
        HitData.DamageTypes blow = StaffMelee.LastDamage;
        Ac(StaffMelee.Hits > hits0 && foe.GetHealth() < h0,
          "the swing hit the dummy: " + (h0 - foe.GetHealth()).ToString("0") + " damage, " + (StaffMelee.Hits - hits0) + " blows");
        // Damage is compared as text, and an empty text for the staff fails the check, so two
        // empty damage sets cannot pass as equal.
        Ac(DamageKinds(staffDamage) != "" && DamageKinds(blow) == DamageKinds(staffDamage),
          "the blow carries the staff's own damage types: " + DamageKinds(blow) + " (staff " + DamageKinds(staffDamage) + ")");
        smRaise.UnpatchSelf();
        smRaise = null;
        // Both the skill on the hit and a skill passed to RaiseSkill must be ElementalMagic.
        Ac(StaffMelee.LastSkill == Skills.SkillType.ElementalMagic && SmRaised.Contains(Skills.SkillType.ElementalMagic),
          "the staff's magic skill: hit skill " + StaffMelee.LastSkill + ", raised: " + string.Join(AgComma, SmRaised));
        Ac(seen.Combat == CombatCategory.Melee && seen.Kind == WeaponKind.ElementalMagic,
          "the swing fights in melee: " + seen.Kind + ", " + seen.Combat);

        t0 = Time.time;
        while (p.InAttack() && Time.time - t0 < 4f) yield return null;
        ItemDrop.ItemData ward = Give(p, "StaffShield");
        yield return Wield(p, ward);
        AltAttacks.Refresh();
        yield return W(ArenaBumpsMax);
        StatusEffect se = ward.m_shared.m_attackStatusEffect;
        hits0 = StaffMelee.Hits;
        p.AddStamina(1000f);
        p.StartAttack(null, false);
        t0 = Time.time;
        while (Time.time - t0 < 3f && (StaffMelee.Hits == hits0 || p.InAttack())) yield return null;
        // Passes if the shield staff swings and its attack status effect is either absent or not
        // found on the struck foe.
        Ac(StaffMelee.Is(ward.m_shared.m_attack) && StaffMelee.Hits > hits0 &&
           (se == null || !foe.GetSEMan().HaveStatusEffect(se.NameHash())),
          "Staff of Protection swings: " + (StaffMelee.Hits - hits0) + " blows, its shield on the enemy: " +
          (se != null && foe.GetSEMan().HaveStatusEffect(se.NameHash())));
        ItemDrop.ItemData summoner = Give(p, "StaffSkeleton");
        yield return Wield(p, summoner);
        AltAttacks.Refresh();
        yield return W(ArenaBumpsMax);
        // The count includes the living dummy; after the swing and a further 1 s wait it must not
        // have grown, so no creature was summoned.
        int crowd = Character.GetAllCharacters().Count;
        hits0 = StaffMelee.Hits;
        p.AddStamina(1000f);
        p.AddEitr(300f);
        p.StartAttack(null, false);
        t0 = Time.time;
        while (Time.time - t0 < 3f && (StaffMelee.Hits == hits0 || p.InAttack())) yield return null;
        yield return W(1f);
        Ac(StaffMelee.Is(summoner.m_shared.m_attack) && StaffMelee.Hits > hits0 && Character.GetAllCharacters().Count <= crowd,
          "the summoning staff (left hand) swings and calls nobody: " + (StaffMelee.Hits - hits0) + " blows, creatures " +
          crowd + " -> " + Character.GetAllCharacters().Count);

        yield return Wield(p, staff);
        yield return W(0.2f);
        // A test provider that applies to any staff and hands back a clone of the attack it
        // receives; adding it after the swing must make it the maker of the staff's attack.
        fake = new AltAttacks.Provider
        {
          Id = "test-staff-spell", Primary = true,
          Applies = (it, s) => StaffMelee.IsStaff(it),
          Make = (it, own) => own.Clone(), Name = () => "test spell"
        };
        AltAttacks.Add(fake, true);
        yield return W(0.1f);
        Ac(AltAttacks.MadeBy(staff.m_shared.m_attack) == fake, "a provider added after the swing wins the staff's attack: " +
          AltAttacks.MadeBy(staff.m_shared.m_attack)?.Id);
        AltAttacks.Remove(fake);
        // Cleared after Remove so the finally block does not remove it a second time.
        fake = null;
        yield return W(0.1f);
        Ac(StaffMelee.Is(staff.m_shared.m_attack), "taken away: the swing is back (" + AltAttacks.MadeBy(staff.m_shared.m_attack)?.Id + ")");

        // Board with the Dominating Blow gem in the socket found by GbAt(0, 0); a swing must then
        // both land and raise Dominate.Marks.
        GemPlayer.TestSet(GbBoard((GbAt(0, 0).Id, "tech-dominating-blow")));
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        yield return W(0.5f);
        AltAttacks.Refresh();
        Face(p, foe);
        yield return W(0.2f);
        int marks0 = Dominate.Marks;
        hits0 = StaffMelee.Hits;
        p.AddStamina(1000f);
        p.StartAttack(null, false);
        t0 = Time.time;
        while (Time.time - t0 < 3f && (StaffMelee.Hits == hits0 || p.InAttack())) yield return null;
        yield return W(ArenaBumpsMax);
        Ac(StaffMelee.Hits > hits0 && Dominate.Marks > marks0,
          "Dominating Blow: the staff's swing dominates (" + (Dominate.Marks - marks0) + " marks)");
        t0 = Time.time;
        while (p.InAttack() && Time.time - t0 < 4f) yield return null;
        // The cast to bool uses Unity's destroyed-object check, so dummies already gone are
        // skipped.
        foreach (Character f in foes) if ((bool)f) ZNetScene.instance.Destroy(f.gameObject);
        foes.Clear();
        yield return W(ArenaBumpsMax);

        GemPlayer.TestSet(GbBoard((GbAt(0, 0).Id, "tech-ground-strike")));
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        yield return W(0.5f);
        AltAttacks.Refresh();
        yield return W(0.2f);
        // With the Ground Strike gem the staff's attack must be an Area slam that costs no eitr.
        Ac(GroundStrike.Is(staff.m_shared.m_attack) && staff.m_shared.m_attack.m_attackType == Attack.AttackType.Area &&
           staff.m_shared.m_attack.m_attackEitr == 0f,
          "Ground Strike: the staff's attack is a slam from its swing: " + AltAttacks.MadeBy(staff.m_shared.m_attack)?.Id +
          ", " + staff.m_shared.m_attack.m_attackType + ", eitr " + staff.m_shared.m_attack.m_attackEitr.ToString("0"));
        foe = ArFoe(p, fwd, 1.6f);
        foes.Add(foe);
        yield return W(0.6f);
        Face(p, foe);
        h0 = foe.GetHealth();
        p.AddStamina(1000f);
        string slam0 = Slams.Last;
        hits0 = StaffMelee.Hits;
        bool started = p.StartAttack(null, false);
        bool slamming = false;
        string slamAnim = null;
        t0 = Time.time;
        // Ends on the first drop in foe health or after 3 s, noting whether any frame ran a
        // GroundStrike attack; those notes only feed the message.
        while (Time.time - t0 < 3f && foe.GetHealth() >= h0)
        {
          if (((Humanoid)p).m_currentAttack != null && GroundStrike.Is(((Humanoid)p).m_currentAttack))
          {
            slamming = true;
            slamAnim = ((Humanoid)p).m_currentAttack.m_attackAnimation;
          }
          yield return null;
        }
        Ac(foe.GetHealth() < h0,
          "the staff's slam hit: " + (h0 - foe.GetHealth()).ToString("0") + " damage" +
          " (started " + started + ", slamming " + slamming + " " + slamAnim + ", area run " + (Slams.Last != slam0 && Slams.Last != "") +
          ": '" + Slams.Last + "', blows " + (StaffMelee.Hits - hits0) + ", foe at " +
          Vector3.Distance(p.transform.position, foe.transform.position).ToString("0.0") + " m, reach " +
          staff.m_shared.m_attack.m_attackRange.ToString("0.0") + ", radius " + staff.m_shared.m_attack.m_attackRayWidth.ToString("0.0") + ")");
        t0 = Time.time;
        while (p.InAttack() && Time.time - t0 < 4f) yield return null;
        foreach (Character f in foes) if ((bool)f) ZNetScene.instance.Destroy(f.gameObject);
        foes.Clear();
        yield return W(ArenaBumpsMax);

        // The tunable goes back to 0 here, yet with the Cyclone gem the staff's attack must still
        // be the spin, costing stamina and no eitr.
        Tunables.TestSet("staff.melee", 0f);
        GemPlayer.TestSet(GbBoard((GbAt(0, 0).Id, "tech-cyclone")));
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        yield return W(0.5f);
        AltAttacks.Refresh();
        yield return W(0.2f);
        {
          Attack a3 = staff.m_shared.m_attack;
          Ac(Cyclone.Is(a3) && a3.m_attackEitr == 0f && a3.m_attackStamina > 0f,
            "Cyclone: the staff's attack is the spin, paid like its swing: " + AltAttacks.MadeBy(a3)?.Id +
            ", stamina " + a3.m_attackStamina.ToString("0") + ", eitr " + a3.m_attackEitr.ToString("0"));
        }
        // Four dummies 2.2 m away at 45, 135, 225 and 315 degrees from fwd, so none stands
        // straight ahead and only a full spin reaches them all.
        for (int f = 0; f < 4; f++) foes.Add(ArFoe(p, Quaternion.AngleAxis(45f + 90f * f, Vector3.up) * fwd, 2.2f));
        yield return W(0.6f);
        p.SetLookDir(fwd);
        yield return W(0.2f);
        // Health snapshot in foes order; a destroyed dummy records 0.
        float[] hs = foes.Select((Character f) => f ? f.GetHealth() : 0f).ToArray();
        int turns0 = Cyclone.Turns;
        p.AddStamina(1000f);
        float st0 = p.GetStamina();
        // Holds the spin for the whole 3 s loop; it is cleared after the loop and again in
        // finally.
        Cyclone.TestHold = true;
        p.StartAttack(null, false);
        WeaponProfile spun = default;
        t0 = Time.time;
        while (Time.time - t0 < 3f)
        {
          if (Cyclone.Spinning && ((Humanoid)p).m_currentAttack != null)
            spun = WeaponAffixes.For(((Humanoid)p).m_currentAttack);
          yield return null;
        }
        Cyclone.TestHold = false;
        bool hit = true;
        // True only when every dummy still exists and has lost health since the snapshot.
        for (int f = 0; f < foes.Count; f++)
          hit = hit && foes[f] != null && foes[f].GetHealth() < hs[f];
        // At least two turns within the 3 s hold are required.
        Ac(Cyclone.Turns - turns0 >= 2 && hit,
          "a staff spins: " + (Cyclone.Turns - turns0) + " turns, every enemy around hit: " + hit);
        Ac(spun.Combat == CombatCategory.Melee && st0 - p.GetStamina() > 0f,
          "its blows are melee (" + spun.Combat + "), stamina spent " + (st0 - p.GetStamina()).ToString("0"));
        t0 = Time.time;
        while ((p.InAttack() || Cyclone.Spinning) && Time.time - t0 < 3f) yield return null;
      }
      finally
      {
        // Undo order: stop the spin hold, drop the test provider, unset the tunable, unpatch,
        // destroy dummies, clear dev affixes, then restore the board and refresh so staff attacks
        // rebuild from it.
        Cyclone.TestHold = false;
        if (fake != null) AltAttacks.Remove(fake);
        Tunables.TestSet("staff.melee", null);
        if (smRaise != null) { smRaise.UnpatchSelf(); smRaise = null; }
        foreach (Character f in foes) if ((bool)f) ZNetScene.instance.Destroy(f.gameObject);
        Dummy.Clear();
        Progress.DevAffixes.Clear();
        Progress.DevAffixesChanged();
        if (keepBoard != null) GemPlayer.TestSet(BoardState.Parse(keepBoard));
        else GemPlayer.TestSet(BoardState.Fresh());
        GemPlayer.Invalidate();
        GemRuntime.SchemeChanged();
        AltAttacks.Refresh();
        Clear(p);
        Rows();
      }
      Line("  staffmelee1121: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
    }

    private static GameObject HandInstance(Player p)
    {
      VisEquipment ve = ((Humanoid)p).m_visEquipment;
      // The right-hand instance is preferred and the left-hand one used when the right is null.
      return ve == null ? null : ve.m_rightItemInstance ?? ve.m_leftItemInstance;
    }

    private static GameObject BackInstance(Player p)
    {
      VisEquipment ve = ((Humanoid)p).m_visEquipment;
      return ve == null ? null : ve.m_rightBackItemInstance ?? ve.m_leftBackItemInstance;
    }

    private static IEnumerator StaffSizeStep(Player p)
    {
      ErrStart();
      // Time of day is pinned to 0.5 so every shot has the same lighting; the previous debug flag
      // is put back in finally.
      bool dayWas = EnvMan.instance != null && EnvMan.instance.m_debugTimeOfDay;
      if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
      bool vanillaWas = StarterStaves.VanillaSummons;
      // Turned off for the step, and vanillaWas is written back to the setting in finally.
      if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = false;
      var drops = new List<GameObject>();
      try
      {
        Line(string.Format("  StaffWidthFit {0}, size x{1}, grip shift {2}",
          StarterStaves.StaffWidthFit, 0.8f, StarterStaves.StaffGripShift));
        // Vanilla staves run at scale 1 only and the listed own staves at every scale; for example
        // 2 vanilla, 3 own and 2 scales give 2 + 6 = 8 steps.
        foreach (var step in staffSizeVanilla.Select(s => (s, 1f))
               .Concat(staffSizeOurs.SelectMany(s => staffSizeScales.Select(x => (s, x)))).ToList()) { string id = step.Item1; float scale = step.Item2;
          StarterStaves.SetTestStaffScale(scale);
          Clear(p);
          yield return W(0.4f);
          ItemDrop.ItemData staff = Give(p, id);
          // Ids that cannot be given are skipped.
          if (staff == null) continue;
          yield return Wield(p, staff);
          yield return W(ArenaFlat);
          // A scale suffix is added only when the scale is not 1, in invariant culture so 1.25
          // gives "-x1.25" with a dot on any locale.
          string tag = "staffsize-" + id + (Mathf.Approximately(scale, 1f) ? "" :
            "-x" + scale.ToString("0.0#", CultureInfo.InvariantCulture));
          Vector3 fw = Fw(p), side = Rt(p), at = p.transform.position;
          p.SetLookDir(fw);
          // Both look direction and body rotation follow fw so the camera positions built from fw
          // and side frame the player the same way each time.
          p.transform.rotation = Quaternion.LookRotation(fw);
          yield return W(ArenaBumpsMax);
          Line(string.Format("  {0} x{1}: in hand {2}", id, scale, StaffDims(HandInstance(p))));
          yield return Cam(at + side * 2.8f + fw * 0.4f + Vector3.up * ArenaFlat, at + Vector3.up * 1.05f, tag + "-hand");
          ((Humanoid)p).HideHandItems(false, false);
          yield return W(1f);
          GameObject back = BackInstance(p);
          Line(string.Format("  {0} x{1}: on the back {2}", id, scale, back != null ? StaffDims(back) : "nothing on the back"));
          yield return Cam(at - fw * 2.4f + side * 1.4f + Vector3.up * 1.6f, at + Vector3.up * 1.15f, tag + "-back");
          ((Humanoid)p).ShowHandItems(false, false);
          yield return W(0.4f);
        }
        // Ground phase: for each scale, the drops from the previous scale are destroyed first and
        // all staves are laid out again.
        Clear(p);
        yield return W(ArenaBumpsMax);
        foreach (float scale in staffSizeScales)
        {
          StarterStaves.SetTestStaffScale(scale);
          foreach (GameObject g in drops) if ((bool)g) ZNetScene.instance.Destroy(g);
          drops.Clear();
          yield return W(ArenaBumpsMax);
          Vector3 fw = Fw(p), side = Rt(p), pile = p.transform.position + fw * 2.5f;
          var ids = staffSizeVanilla.Concat(staffSizeOurs).ToList();
          for (int i = 0; i < ids.Count; i++)
          {
            ItemDrop.ItemData one = Give(p, ids[i]);
            if (one == null) continue;
            // Staves are spaced LumShare apart across the pile, centred on it: with 5 ids the
            // offsets are -2, -1, 0, 1, 2 times LumShare, each 0.4 m up.
            Vector3 at2 = pile + side * ((i - (ids.Count - 1) * 0.5f) * LumShare) + Vector3.up * 0.4f;
            // The rotation turns each staff 90 degrees about the facing direction so it lands
            // lying on its side.
            ItemDrop drop = ItemDrop.DropItem(one, 1, at2, Quaternion.LookRotation(fw) * Quaternion.Euler(0f, 0f, 90f));
            p.GetInventory().RemoveItem(one);
            if (drop != null)
            {
              Rigidbody rb = drop.GetComponent<Rigidbody>();
              // Velocity is zeroed so drops fall straight down and settle during the 2 s wait
              // before they are measured.
              if (rb != null) rb.velocity = Vector3.zero;
              drops.Add(drop.gameObject);
            }
          }
          yield return W(2f);
          foreach (GameObject g in drops) if ((bool)g)
              Line(string.Format("  ground x{0}: {1} {2}", scale, Utils.GetPrefabName(g), StaffDims(g)));
          string tag = "staffsize-ground" + (Mathf.Approximately(scale, 1f) ? "" :
            "-x" + scale.ToString("0.0#", CultureInfo.InvariantCulture));
          // Two shots per scale: one angled from behind the pile and one from above.
          yield return Cam(pile - fw * 2.2f + Vector3.up * 2f, pile, tag, 50f);
          yield return Cam(pile + Vector3.up * 3.6f - fw * ArenaBumpsMax, pile, tag + "-top", 55f);
        }
      }
      finally
      {
        StarterStaves.SetTestStaffScale(1f);
        // Drops are destroyed only while ZNetScene.instance exists, since the step can end as the
        // scene goes away.
        foreach (GameObject g in drops) if ((bool)g && ZNetScene.instance != null) ZNetScene.instance.Destroy(g);
        if (StarterStaves.VanillaSummonsSetting != null) StarterStaves.VanillaSummonsSetting.Value = vanillaWas;
        if (EnvMan.instance != null) EnvMan.instance.m_debugTimeOfDay = dayWas;
        if (p != null) { ((Humanoid)p).ShowHandItems(false, false); Clear(p); }
      }
      Line("  staffsize: shots taken");
      Line("  errors: " + ErrStop());
    }

    private static bool SkipEnv() => false;

    /// <summary>
    /// Read as a Harmony prefix, returns false, skipping the original, only when fakeChestMod is on
    /// and the container is empty and not in use; otherwise the original runs.
    /// </summary>
    private static bool FakeSkipEmptySave(Container __instance) =>
      !fakeChestMod || __instance.GetInventory().NrOfItems() > 0 || __instance.IsInUse();
  }
}
