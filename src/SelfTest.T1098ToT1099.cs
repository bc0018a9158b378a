/*
 * Two coroutine self-tests run against the live player and report results as text lines, each next
 * to its expected values. T1098 equips the first trinket that has a full-adrenaline status, pushes
 * adrenaline past its maximum and checks that the status starts, ends when removed and comes back
 * when adrenaline is added again, with a tamed wolf standing nearby. T1099 gives a flat phantom
 * strike chance, then compares the change in Phantoms.Made after a real swing, after non-attack
 * hits and after ranged or spell hits on a boar held in place. Both tests share static state
 * (errCount, t17Kind, t17Target, t17Rec) that is set before each hit and reset during teardown.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Splatform;
using Jotunn.Managers;

namespace PassiveTree;

public static partial class SelfTest
{
    private static IEnumerator T1098(Player p)
    {
        // Start from a cleared player with one trinket-aura row, so that earlier rows cannot
        // affect what is measured.
        Clear(p);
        Rows(new[] { new Mod(Stat.TrinketAura, 1, false) });

        yield return W(ArenaBumpsMax);

        // Any trinket that has a full-adrenaline status effect will do; take the first one in the object database.
        ItemDrop trinket = null;
        foreach (var o in ObjectDB.instance.m_items)
        {
            // The null checks and null-conditional chain skip database entries that lack an
            // ItemDrop, item data or shared data.
            var drop = o != null ? o.GetComponent<ItemDrop>() : null;
            var shared = drop?.m_itemData?.m_shared;
            if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket
                && shared.m_fullAdrenalineSE != null) { trinket = drop; break; }
        }
        if (trinket == null) { Line("  t1098 SKIP: no trinket with a full-adrenaline status in ObjectDB"); Rows(Array.Empty<Mod>()); yield break; }
        var item = Give(p, trinket.gameObject.name);
        if (item == null) yield break;
        p.EquipItem(item);
        yield return W(0.5f);

        var template = item.m_shared.m_fullAdrenalineSE;
        // Every status-manager lookup below uses this hash, so the template and the live copy on
        // the player resolve to the same status.
        var nameHash = template.NameHash();
        // The wolf spawns 2.5 units to the player's right and is tamed, which gives a second
        // character near the status holder.
        var villager = Spawn("Wolf", GroundAt(p.transform.position + Rt(p) * 2.5f));
        var wolf = villager.FirstOrDefault();
        if (wolf != null) wolf.SetTamed(true);
        yield return W(1.0f);
        Still(villager);

        float maxAdrenaline = p.GetMaxAdrenaline();
        // This snapshot means the last report counts only the errors logged after this point.
        int errBefore = errCount;
        int reads = 0, dead = 0;
        var seenP = new HashSet<string>();
        var seenW = new HashSet<string>();

        // Above max adrenaline, so the status stays on for a second after the wipe.
        TrinketAdrenaline.Add(p, maxAdrenaline * 2 + 10);
        // This is read straight after the add, before any frame passes, so it shows whether the
        // add alone turned the status on.
        bool activatedP = p.GetSEMan().HaveStatusEffect(nameHash);
        yield return ActivationWatch(90);

        yield return W(ArenaFlat);

        yield return ActivationWatch(30);
        // This is the live instance from the status manager, while template is the item's asset,
        // and the report checks both.
        var seP = p.GetSEMan().GetStatusEffect(nameHash);
        Line("  t1098 activation: max adrenaline " + F(maxAdrenaline, "0")
          + ", trinket " + trinket.gameObject.name + " status " + template.name
          + " on you " + activatedP + ", live clone alive " + (seP != null)
          + ", template alive " + (item.m_shared.m_fullAdrenalineSE != null)
          + ", reads " + reads + ", dead statuses " + dead + " (expected True, True, True, 0 dead)");
        Line("  t1098 statuses seen on you: " + string.Join(AgComma, seenP.ToArray())
          + "; on the tamed wolf: " + (seenW.Count > 0 ? string.Join(AgComma, seenW.ToArray()) : AgNone));

        // Removed by another mod, then re-added when the trinket is worn again.
        p.GetSEMan().RemoveStatusEffect(nameHash, true);
        // This is checked right after removal, so a status that reappears later is counted as
        // re-added and not as never removed.
        bool removed = !p.GetSEMan().HaveStatusEffect(nameHash);
        yield return ActivationWatch(20);
        // Above max adrenaline again, or the status falls away during the wait below.
        TrinketAdrenaline.Add(p, maxAdrenaline * 2 + 10);
        bool readded = p.GetSEMan().HaveStatusEffect(nameHash);
        // With this baseline, the second report counts only the dead statuses seen after the
        // re-add.
        int deadBefore = dead;
        seenP.Clear();
        yield return ActivationWatch(60);
        var reS = p.GetSEMan().GetStatusEffect(nameHash);
        string nameState = "-";
        // Reading name from a destroyed Unity object throws, so a failure is shown as its
        // exception type and the coroutine keeps running.
        try { nameState = template.name + " / " + (reS != null ? reS.name : AgNone); }
        catch (Exception e) { nameState = "read failed: " + e.GetType().Name; }
        Line("  t1098 remove and re-add: removed " + removed + ", active again " + readded
          + ", live clone alive " + (reS != null) + ", template alive " + (template != null)
          + ", names " + nameState + ", dead statuses " + (dead - deadBefore)
          + ", errors in the log " + (errCount - errBefore) + " (expected True, True, True, True, 0, 0; no crash)");

        // Tear down.
        p.GetSEMan().RemoveStatusEffect(nameHash, true);
        // The status is cleared from the wolf as well, but only while it is alive.
        if (wolf != null && !wolf.IsDead()) wolf.GetSEMan().RemoveStatusEffect(nameHash, true);
        p.UnequipItem(item);
        p.GetInventory().RemoveItem(item);
        Gone(villager);
        // An empty row set removes the trinket-aura modifier added at the start.
        Rows(Array.Empty<Mod>());
    }

    // ---------- /ptest t1099 : Phantom strike ----------

    private static IEnumerator T1099(Player p)
    {
        Clear(p);
        // Emptying the records here means T17R reads only the hits from this run.
        t17Rec.Clear();
        yield return T17Ground(p);

        var trinket = Give(p, "SwordIron");
        // The iron sword is what makes the real melee swing below.
        if (trinket != null) p.EquipItem(trinket);
        PRows(new[] { new Mod(Stat.PhantomStrikeChance, 1, false) { Form = Form.Flat } });
        yield return W(0.4f);

        var fwd = Fw(p); var right = Rt(p);
        var villager = Spawn("Boar", GroundAt(p.transform.position + fwd * 1.6f));
        var boar = villager.FirstOrDefault();
        if (boar == null) { Line("  t1099 SKIP: no boar"); if (trinket != null) p.UnequipItem(trinket); Rows(Array.Empty<Mod>()); yield break; }
        yield return W(1.0f);
        Still(villager);
        // The boar stands roughly where it spawned; the validation distance is measured on the
        // body's points of extent (the torso capsule projects to the ground underfoot), so park it
        // on that surface directly - comfortably inside the limit, no sync-up ticks needed.
        PutAt(boar, GroundAt(p.transform.position + fwd * 1.6f));
        Physics.SyncTransforms();
        // The T17 hit helpers share this target, and it is set back to null in teardown.
        t17Target = boar;

        // The wait covers the phantom delay and two intervals, plus a 0.6 s margin; for example, a
        // delay of 0.5 and an interval of 0.3 give 0.5 + 0.6 + 0.6 = 1.7 s.
        float window = Tunables.Of("phantom.delay") + Tunables.Of("phantom.interval") * 2f + 0.6f;
        var lines = new List<string>();

        // t17Kind labels the records for each hit, and the change in Phantoms.Made from this
        // snapshot is the number of phantom strikes the hit caused.
        t17Kind = "real swing"; int made = Phantoms.Made;
        yield return Go(p, boar, false, 4.0f);
        yield return Done(p, 4.0f);
        yield return W(window);
        // Judging by the report text, R[0] is hits, R[1] is attack-hit flags, R[2] is offered and
        // R[3] is attack hits.
        var R = T17R("real swing");
        lines.Add("  t1099 real swing (started " + Started() + "): hits " + R[0] + ", IsAttackHit " + R[1] + "/" + R[0]
            + ", offered " + R[2] + " (attack hits " + R[3] + "), phantom strikes +" + (Phantoms.Made - made) + " (expected IsAttackHit True, phantom strikes +1 or more)");

        // The spore is created 0.8 units to the boar's right, so the spore burst entry in the list
        // has a target.
        var spore = CreatedTargets.Create(CreatedKind.Spore,
            RaGround(boar.transform.position + right * 0.8f), CreatedTargets.BasePower(boar.transform.position), p);
        yield return W(ArenaBumpsMax);
        var hitMods = new List<(string Name, Action Act, string Note)>
        {
            ("strike of the same swing", T17RealSameSwing, "IsAttackHit True, +1 - an extra hit of the swing is an attack hit"),
            ("bleed tick (DoT)", T17Bleed, "IsAttackHit False, not offered, +0"),
            ("burning tick (DoT)", T17Burn, "IsAttackHit False, +0"),
            ("thorns", T17Thorns, "IsAttackHit False, not offered, +0"),
            ("aftershock", T17Aftershock, "IsAttackHit False, +0"),
            ("melee blast", T17Blast, "IsAttackHit False, +0"),
            ("spore burst", T17Spore, "IsAttackHit False, +0"),
        };
        foreach (var h in hitMods)
        {
            t17Kind = h.Name; made = Phantoms.Made;
            // Catching here means one failing hit is noted in the output while the remaining hits
            // still run.
            try { h.Act(); } catch (Exception e) { lines.Add("  ! " + h.Name + ": " + e.GetType().Name + ": " + e.Message); }
            yield return W(window);
            Report(h.Name, Phantoms.Made - made, h.Note);
        }

        // The sword is taken off, so none of the ranged or spell hits can come from a held melee
        // weapon.
        if (trinket != null) p.UnequipItem(trinket);
        var bow = Give(p, "BowFineWood");
        var arrows = Give(p, "ArrowWood");
        var spear = Give(p, "SpearFlint");
        var staff = Give(p, "StaffFireball");
        var sceptre = Give(p, "PT_SceptrePious");
        var hits = new List<(string Name, Action Act, string Note)>
        {
            ("arrow hit", T17Arrow, "melee attack hits 0, +0"),
            ("thrown spear", T17Spear, "melee attack hits 0, +0"),
            ("fireball", T17Fireball, "melee attack hits 0, +0 (the shot and its explosion)"),
            ("Smite's lightning", T17Lightning, "melee attack hits 0, +0 - an area blow like a spell")
        };
        foreach (var h in hits)
        {
            t17Kind = h.Name; made = Phantoms.Made;
            try { h.Act(); } catch (Exception e) { lines.Add("  ! " + h.Name + ": " + e.GetType().Name + ": " + e.Message); }
            // The extra 0.8 s gives projectiles time to fly before phantom strikes are counted.
            yield return W(window + 0.8f);
            Report(h.Name, Phantoms.Made - made, h.Note);
        }

        // This melee blow runs only when the sceptre item exists, and otherwise a skip line is
        // added.
        if (sceptre != null)
        {
            p.EquipItem(sceptre);
            yield return W(0.4f);
            // Earlier hits may have pushed the boar, so it is placed back inside range before the
            // swing.
            PutAt(boar, GroundAt(p.transform.position + fwd * 1.6f));
            Physics.SyncTransforms();
            t17Kind = "sceptre melee blow"; made = Phantoms.Made;
            yield return Go(p, boar, false, 4.0f);
            yield return Done(p, 4.0f);
            yield return W(window);
            var RS = T17R("sceptre melee blow");
            // R[4] counts melee attack hits, and the phantom strike change should equal it.
            lines.Add("  t1099 sceptre melee blow (started " + Started() + "): hits " + RS[0] + ", offered " + RS[2]
                + " (melee attack hits " + RS[4] + "), phantom strikes +" + (Phantoms.Made - made)
                + " (expected melee attack hits 1 or more, phantom strikes = melee attack hits; the Smite hits of the same swing add +0)");
            p.UnequipItem(sceptre);
        }
        else lines.Add("  t1099 sceptre melee blow SKIP: no sceptre PT_SceptrePious");

        Report("phantom strike", 0, "IsAttackHit False on every phantom strike; the count column is not used here");
        // Clearing the shared state stops the hooks from labelling or targeting later hits as part
        // of this test.
        t17Kind = "";
        // The lines collected during the run are printed only now, so they appear together after
        // the Report output.
        foreach (var l in lines) Line(l);
        t17Target = null;
        Gone(villager);
        RaClearCreated();
        Rows(Array.Empty<Mod>());
    }
}
