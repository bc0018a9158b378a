/*
 * Runs as a coroutine one self-test that drives a live player through summoning-staff casts and
 * checks MinionReserve's count and held total after each step. Each phase sets stat rows, resyncs,
 * casts, and compares the held eitr with a per-thrall share from StarterStaves.ReserveOf. Phases
 * run in a fixed order: Bone Call hold and release, regeneration after removal and after death,
 * full reservation, a refused cast, the Limit row, and Dead Raiser. The vanilla summons setting is
 * switched off at the start and written back at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // Minion eitr reservation: a thrall holds its share of the wielder's eitr
    // while it lives and hands it back when its ZDO is destroyed or it dies.
    // Regeneration must keep running, a cast without room for a thrall must
    // not start, and the Limit row raises how many thralls can be held.
    // Vanilla summons are switched off for the duration and restored after.
    private static IEnumerator Minions1026Step(Player p)
    {
        ErrStart();
        int bad = 0;
        Clear(p);

        // The current flag is saved so that cleanup can write it back; the setting is only touched
        // when its config entry exists.
        bool vanilla0 = StarterStaves.VanillaSummons;
        if (StarterStaves.VanillaSummonsSetting != null)
            StarterStaves.VanillaSummonsSetting.Value = false;

        // What one Bone Call thrall reserves with the current stats.
        Mod eitrMod = new(Stat.MaxEitrFlat, 2500f) { Form = Form.Flat };
        Mod stamMod = new(Stat.MaxStaminaFlat, 500f) { Form = Form.Flat };
        // The share comes from the current Progress stats; when no progress is loaded, the
        // null-conditional passes null instead.
        float share = StarterStaves.ReserveOf(StarterStaves.BaseReserve("PT_StaffBoneCall"),
            Progress.Current?.Stats);

        // --- Bone Call holds one thrall's share ----------------------------
        Rows(eitrMod, stamMod);
        yield return W(0.5f);
        Resync();
        ItemDrop.ItemData call = Give(p, "PT_StaffBoneCall");
        yield return Wield(p, call);
        yield return W(1f);

        Resync();
        yield return CastOnce(p);
        List<Character> under = Mine(p);
        float heldUnder = MinionReserve.Total;
        // The tolerance is 0.5 either side of the share, so a share of 100 accepts anything from
        // 99.5 to 100.5 exclusive.
        bt(under.Count == 1 && Mathf.Abs(heldUnder - share) < 0.5f,
            $"t1675 Bone Call: {under.Count} thrall (expected 1), eitr held {heldUnder:0.#} (expected {share:0.#})");
        foreach (Character c in under)   // clean up the smoke-test ZDO
        {
            // Null and validity are checked before use, and ownership is claimed before
            // ZNetScene.Destroy so this client can remove the thrall's ZDO.
            ZNetView cv = c != null ? c.GetComponent<ZNetView>() : null;
            if (cv != null && cv.IsValid()) { cv.ClaimOwnership(); ZNetScene.instance.Destroy(c.gameObject); }
        }
        // The reservation gets 3.5 s to notice the destroyed ZDO before the next check.
        yield return W(3.5f);
        bt(MinionReserve.Count == 0 && MinionReserve.Total < 0.01f,
            $"t1675 thrall's ZDO destroyed, after 3.5 s: holds {MinionReserve.Count} (expected 0), eitr held {MinionReserve.Total:0.#} (expected 0)");

        // --- t1808: regen after the thrall is gone -------------------------
        p.UseEitr(Mathf.Max(0f, p.GetEitr() - 10f));
        yield return W(3f);
        // Eitr was drained to 10 just above; sampling starts 3 s later and passes only if eitr
        // rises by more than 1 over the next 3 s.
        float eitrBefore = p.GetEitr();
        yield return W(3f);
        bool regenerates = p.GetEitr() > eitrBefore + 1f;
        bt(regenerates, $"t1808 regen after thrall removal: {eitrBefore:0.#} -> {p.GetEitr():0.#}, timer {p.m_eitrRegenTimer:0.#}, reserve {MinionReserve.Total:0.#}");

        Resync();
        yield return CastOnce(p);
        under = Mine(p);
        foreach (Character c in under)
        {
            if (c != null)
            {
                // Setting health to zero tests the death path, which is separate from the ZDO
                // destruction tested above.
                c.SetHealth(0f);
            }
        }
        yield return W(4f);
        p.UseEitr(Mathf.Max(0f, p.GetEitr() - 10f));
        yield return W(3f);
        float eitrBeforeDeath = p.GetEitr();
        yield return W(3f);
        // Both the release of the reserve and a rise in eitr are required.
        bool regenDies = MinionReserve.Total < 0.01f && p.GetEitr() > eitrBeforeDeath + 1f;
        bt(regenDies,
            $"t1808 regen after minion death: {eitrBeforeDeath:0.#} -> {p.GetEitr():0.#}, timer {p.m_eitrRegenTimer:0.#}, reserve {MinionReserve.Total:0.#}");
        Unsummon(under);             // dead already -- just drops them from the count
        // Max eitr is set to exactly one share, so one thrall reserves all of it and the next
        // check expects max eitr below 0.5.
        Rows(new Mod(Stat.MaxEitrFlat, share) { Form = Form.Flat }, stamMod);   // max eitr is exactly one share

        // --- Full reservation ----------------------------------------------
        yield return W(0.6f);
        Resync();
        yield return CastOnce(p);
        under = Mine(p);
        bt(under.Count == 1 && p.GetMaxEitr() < 0.5f,
            $"t1808 full reservation: max eitr {p.GetMaxEitr():0.#}, held {MinionReserve.Total:0.#}");
        foreach (Character c in under)
        {
            if (c != null)
            {
                c.SetHealth(0f);
            }
        }
        yield return W(7f);
        // Once the full reservation is released, eitr must be positive and not NaN.
        bool releaseOnDeath = MinionReserve.Total < 0.01f && p.GetEitr() > 0f && !float.IsNaN(p.GetEitr());
        bt(releaseOnDeath,
            $"t1808 full reserve released on death: eitr {p.GetEitr():0.#}/{p.GetMaxEitr():0.#}, held {MinionReserve.Total:0.#}");
        Unsummon(under);
        Rows(eitrMod, stamMod);
        yield return W(0.5f);

        // --- Not enough free eitr: the cast must not start -----------------
        Resync();
        yield return W(ArenaBumpsMax);
        // Half a share is left free; with a share of 100, 50 remains. Mathf.Max keeps the amount
        // used from going negative.
        p.UseEitr(Mathf.Max(0f, p.GetEitr() - share * 0.5f));   // half a share left
        float restableFree = p.GetEitr();
        yield return W(0.2f);
        // Both the return of StartAttack and InAttack, polled every 0.1 s for 2 s, must stay
        // false, and no thrall may appear.
        bool firmed = p.StartAttack(null, false);
        bool fired2 = false;
        for (float t = 0f; t < 2f; t += 0.1f)
        {
            fired2 = fired2 || p.InAttack();
            yield return W(0.1f);
        }
        under = Mine(p);
        bt(!firmed && !fired2 && under.Count == 0,
            $"t1664 Bone Call with {restableFree:0.#} free eitr ({share:0.#} per thrall): cast started {firmed}, in attack {fired2}, thralls {under.Count} (expected no cast, none)");
        Unsummon(under);
        yield return W(1f);

        // --- Limit +2: free eitr for three thralls --------------------------
        Rows(eitrMod, stamMod, LimitRow(2f));
        yield return W(0.6f);
        Resync();
        // Free eitr is left at three shares plus 0.5; with a share of 100 that is 300.5, enough
        // for three thralls but not four. The Limit row lets three be held at once.
        p.UseEitr(Mathf.Max(0f, p.GetEitr() - share * 3f - 0.5f));
        float free3 = p.GetEitr();
        yield return CastOnce(p);
        under = Mine(p);
        bt(under.Count == 3, $"Limit +2 with {free3:0.#} free eitr ({share:0.#} per thrall): {under.Count} thralls (expected 3)");
        Unsummon(under);
        yield return W(1.5f);

        // --- Dead Raiser: per-skeleton reserve, no double counting --------
        p.UnequipItem(call);
        // Rows is reapplied without LimitRow, so the raised limit does not carry into the Dead
        // Raiser phase.
        Rows(eitrMod, stamMod);
        yield return W(0.5f);
        Resync();
        ItemDrop.ItemData dead = Give(p, "StaffSkeleton");
        yield return Wield(p, dead);
        yield return W(1f);

        Resync();
        float deadShare = StarterStaves.ReserveOf(StarterStaves.BaseReserve("StaffSkeleton"),
            Progress.Current?.Stats);
        // Each call reruns MinionReserve.Recalc and returns its result as the skeleton count.
        Func<int> skeletons = () => MinionReserve.Recalc();
        // Eitr already held is taken as a baseline, so later checks measure only what this cast
        // adds.
        float before = MinionReserve.Total;
        p.AddStamina(999f);
        bool started = p.StartAttack(null, false);
        float heldEarly = -1f;
        int countEarly = -1;
        // For 6 s the loop records the first moment the added hold passes deadShare times
        // LumShare, along with the skeleton count at that moment. A count of 0 shows that eitr was
        // held before any skeleton rose.
        for (float t = 0f; t < 6f; t += 0.1f)
        {
            // Capture the first moment eitr is held for the cast.
            if (heldEarly < 0f && MinionReserve.Total - before > deadShare * LumShare)
            {
                heldEarly = MinionReserve.Total - before;
                countEarly = skeletons();
            }
            yield return W(0.1f);
        }
        yield return W(4f);
        int after = skeletons();
        float heldLate = MinionReserve.Total - before;
        bt(started && heldEarly > 0f && countEarly == 0,
            $"t1676 Dead Raiser cast: started {started}, eitr held before any skeleton rose {heldEarly:0.#} (expected >= {deadShare:0.#}), skeletons at that moment {countEarly} (expected 0)");
        // The hold must equal one share per skeleton within 1; two skeletons at a share of 40
        // expect 80, and counting each twice would give about 160.
        bt(after >= 1 && Mathf.Abs(heldLate - deadShare * after) < 1f,
            $"t1676 after they rose: {after} skeleton(s), eitr held {heldLate:0.#} (expected {deadShare * after:0.#}, not counted twice)");

        // --- Cleanup ------------------------------------------------------
        List<Character> skels = Character.GetAllCharacters()
            .Where(c => c != null && Utils.GetPrefabName(c.gameObject) == "Skeleton_Friendly").ToList();
        // Every Skeleton_Friendly in the scene is removed by prefab name, not only those from this
        // cast.
        Unsummon(skels);
        yield return W(1.5f);
        p.UnequipItem(dead);
        if (StarterStaves.VanillaSummonsSetting != null)
            StarterStaves.VanillaSummonsSetting.Value = vanilla0;
        Clear(p);
        Rows();
        // A one-line result is printed, followed by the error tally from ErrStop.
        Line("  minions1026: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
