/*
 * Two coroutine steps run live in-game checks and write each result and a closing summary to the
 * log through Check and Line; ErrStart and ErrStop bracket each step so its last line can report
 * the errors logged meanwhile. The kindling step reads the staff's shared data and recipe from
 * ObjectDB and records a baseline of the vanilla fireball. It then casts at three greydwarfs while
 * a temporary Harmony postfix on Aoe.Awake collects every explosion, and re-reads the baseline
 * afterwards to show the vanilla prefab kept its values. The Steel Ablaze step runs fixed
 * 100-blunt hits through Conversion for each hit tag, then builds swing, ram and thorns hits
 * against a spawned greydwarf. Both steps install modifier rows with Rows(...) and clear them with
 * Rows().
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{

    // ---- Task 1224: Steel Ablaze ----

    private static IEnumerator T1224Step(Player p)
    {
        ErrStart();
        Clear(p); RcRelease();
        int bad = 0;

        // The modifier: 50% of blunt converted to fire on attacks.
        Mod steelAblaze = new(Stat.Conversion, 0.5f) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Fire, Subject.Attack } };

        // A bronze buckler and a club, with the block mastery row.
        ItemDrop.ItemData shield = RcEquip(p, "ShieldBronzeBuckler");
        ItemDrop.ItemData wpn = RcEquip(p, "Club");
        // The wait after setting the rows comes before Stats is read, so set reflects the block
        // mastery and the conversion.
        Rows(new Mod(Stat.MasteryBlock1, 1f), steelAblaze);
        yield return RcWait(0.4f);
        StatSet set = Progress.Current.Stats;
        if (wpn == null) { Line("  t1224 SKIP: no club; errors in log: " + ErrStop()); Rows(); if (shield != null) p.UnequipItem(shield, true); yield break; }
        WeaponProfile prof = WeaponAffixes.For(wpn);

        // (1) The conversion itself, per hit tag.
        foreach ((string name, HitTag src, float pct) in new (string, HitTag, float)[]
        {
            ("club swing (attack)", HitTag.None, 50f),
            ("strike of the swing", HitTag.Strike, 50f),
            ("slam (attack)", HitTag.Slam, 50f),
            ("aftershock", HitTag.Aftershock, 0f),
            ("phantom strike", HitTag.Phantom, 0f),
            ("melee blast", HitTag.Area | HitTag.Blast, 0f),
        })
        {
            // With the 50% conversion, 100 blunt becomes blunt 50 and fire 50; a tag expected at 0
            // stays 100/0. Each comparison allows 0.5 either way.
            HitData.DamageTypes dt = new() { m_blunt = 100f };
            Conversion.Hit(ref dt, set, HitContext.Building(prof, false, false, false, src));
            Check("Conversion.Hit 100 blunt, " + name, Mathf.Abs(dt.m_fire - pct) < 0.5f && Mathf.Abs(dt.m_blunt - (100f - pct)) < 0.5f,
                $"blunt {dt.m_blunt:0.#}, fire {dt.m_fire:0.#} (expected blunt {100f - pct:0}, fire {pct:0})");
        }
        // No action, and the native thorns.
        HitData.DamageTypes genDbl = new() { m_blunt = 100f };
        // A null hit context stands for a hit that has no attack behind it.
        Conversion.Hit(ref genDbl, set, null);
        Check("Conversion.Hit 100 blunt, no action (non-attack source)", genDbl.m_fire < 0.01f,
            $"blunt {genDbl.m_blunt:0.#}, fire {genDbl.m_fire:0.#} (expected 100 / 0)");
        // Thorns builds its own damage types from a raw amount; a fire value of 0 shows the
        // conversion stayed off.
        HitData.DamageTypes th = Conversion.Thorns(100f, set);
        Check("Conversion.Thorns(100)", th.m_fire < 0.01f,
            $"pierce {th.m_pierce:0.#}, blunt {th.m_blunt:0.#}, fire {th.m_fire:0.#} (expected fire 0 - thorns are not an attack)");

        // (2) A greydwarf in front to take the hits, kept tough and calm.
        Vector3 fwd = RcOpen(p, 16);
        // At 2.2 m in front, the greydwarf is a fixed target for the hits built below.
        var g = RcSpawn("Greydwarf", p.transform.position + fwd * 2.2f, -fwd);
        if (g == null) { Line("  t1224 SKIP: no greydwarf; errors in log: " + ErrStop()); Rows(); RcRelease(); p.UnequipItem(wpn, true); if (shield != null) p.UnequipItem(shield, true); yield break; }
        List<Character> baddies = new() { g };
        yield return RcWait(ArenaFlat);
        // The greydwarf is made tough and calm, then put back in place, so it stays where the hits
        // are aimed.
        Tough(baddies); Calm(baddies);
        RcPut(g, p.transform.position + fwd * 2.2f);
        RcLook(p, fwd);

        // (3) A club swing, then a vanilla-style hit run through SEMan.ModifyAttack.
        Attack atk = wpn.m_shared.m_attack.Clone();
        atk.m_character = p; atk.m_weapon = wpn;
        HitData swing = Hit(HitTag.None);
        // A share of 0.50 means fire equals blunt; the 0.03 tolerance absorbs rounding.
        Check("club swing hit", Mathf.Abs(T1224Share(swing) - 0.5f) < 0.03f, $"{D(swing)}, fire share {T1224Share(swing):0.00} (expected fire = blunt, share 0.50)");
        HitData vanillaSwing = new() { m_hitType = HitData.HitType.PlayerHit, m_skill = Skills.SkillType.Clubs, m_point = g.GetCenterPoint(), m_dir = fwd, m_hitCollider = g.GetComponent<Collider>() };
        // 40 blunt at a 0.50 share should come out as 20 blunt and 20 fire.
        vanillaSwing.m_damage.m_blunt = 40f;
        vanillaSwing.SetAttacker(p);
        p.GetSEMan().ModifyAttack(Skills.SkillType.Clubs, ref vanillaSwing);
        Check("vanilla-style swing (SEMan.ModifyAttack, 40 blunt)", Mathf.Abs(T1224Share(vanillaSwing) - 0.5f) < 0.03f, $"{D(vanillaSwing)}, fire share {T1224Share(vanillaSwing):0.00} (expected 0.50)");

        // (4) Not an attack on anyone: aftershock, melee blasts (HitTag.Area + HitTag.Blast).
        HitData aft = Hit(HitTag.Aftershock);
        // The blunt > 0 condition keeps an empty hit from passing as "no fire".
        Check("aftershock hit", T1224Share(aft) < 0.01f && aft.m_damage.m_blunt > 0, D(aft) + " (expected fire 0 - not an attack hit)");
        HitData blast = Hit(HitTag.Area | HitTag.Blast);
        Check("melee blast hit", T1224Share(blast) < 0.01f && blast.m_damage.m_blunt > 0, D(blast) + " (expected fire 0 - not an attack hit)");

        // (5) The shield ram strike.
        HitData ram = ShieldOps.TestRamBlow(p, g, out var ramRaw);
        // A null ram hit fails the check; ramRaw is only reported.
        Check("shield ram", ram != null && Mathf.Abs(T1224Share(ram) - 0.5f) < 0.03f,
            $"raw blunt {ramRaw:0.#}; sent {D(ram)}, fire share {T1224Share(ram):0.00} (expected fire = blunt, share 0.50)");

        // (6) The thorns hit the native path sends.
        Rows(new Mod(Stat.MasteryBlock1, 1f), steelAblaze, new Mod(Stat.Thorns, 100f) { Form = Form.Flat });
        // The wait lets the thorns row take effect, and set is read again so the amount below
        // includes it.
        yield return RcWait(ArenaBumpsMax);
        set = Progress.Current.Stats;
        // Fill gets both the thorns amount and the stat set, so the conversion could apply at this
        // point if it wrongly treated thorns as an attack.
        HitData thr = new(); Combat.Thorns.Fill(thr, Combat.Thorns.Amount(set), set);
        Check("thorns hit", thr.m_damage.m_fire < 0.01f && !HitKinds.IsAttackHit(thr),
            $"blunt {thr.m_damage.m_blunt:0.#}, pierce {thr.m_damage.m_pierce:0.#}, fire {thr.m_damage.m_fire:0.#}, IsAttackHit {HitKinds.IsAttackHit(thr)} (expected fire 0, False)");

        // (7) Without the mod row a swing is all blunt.
        Rows(new Mod(Stat.MasteryBlock1, 1f));
        // With only the mastery row left, the same untagged swing must carry no fire.
        yield return RcWait(ArenaBumpsMax);
        HitData after = Hit(HitTag.None);
        Check("club swing without the row", T1224Share(after) < 0.01f, D(after) + " (expected fire 0)");
        // Cleanup clears the rows, removes the greydwarf and unequips both items only after the
        // last check.
        Rows();
        Gone(baddies);

        RcRelease();
        if (wpn != null) p.UnequipItem(wpn, true);
        if (shield != null) p.UnequipItem(shield, true);
        // The summary line reports the failed-check count together with the errors logged since
        // ErrStart.
        Line($"  t1224 Steel Ablaze: {bad} failed check(s); errors in log: {ErrStop()}");

        void Check(string name, bool ok, string detail)
        {
            if (!ok) bad++;
            Line((ok ? "  ok   " : "  FAIL ") + name + ": " + detail);
        }
    }
}
