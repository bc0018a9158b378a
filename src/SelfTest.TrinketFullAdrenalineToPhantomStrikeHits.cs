/*
 * Two coroutine self-tests drive the live player and log their findings. Each one resets the
 * player, sets passive modifiers through Rows or PRows, gives and equips items, spawns a creature
 * and triggers effects. It then compares counters taken before and after each step and logs them
 * next to the values it expects. Both tests share static state with the rest of SelfTest, namely
 * errCount, Phantoms.Made and the t17 fields that tag recorded hits by kind and target. Each test
 * undoes its setup at the end; an early SKIP exit undoes only part of it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // Suite 1098: a trinket's full-adrenaline status on the live Character. With the
    // trinket equipped, adrenaline is pushed past its cap, so the status should be on
    // you. The test logs whether the live clone and the trinket's template are still
    // alive, which statuses were seen on you and on a tamed wolf, and how many dead
    // statuses were met. It then removes the status, adds it again and logs the same
    // plus the errors written to the log meanwhile.
    private static IEnumerator TrinketFullAdrenaline(Player p)
    {
        ws ctx = new ws();
        ctx.p = p;
        Clear(ctx.p);
        Rows(new Mod[] { new Mod(Stat.TrinketAura, 1f, false) });
        yield return W(0.3f);

        // Picks the first ObjectDB item that is a trinket and has a full-adrenaline status, so the
        // order of m_items decides which trinket is tested. The null-conditional chain skips
        // prefabs that have no ItemDrop or no item data.
        ItemDrop trinket = null;
        foreach (GameObject go in ObjectDB.instance.m_items)
        {
            ItemDrop drop = go != null ? go.GetComponent<ItemDrop>() : null;
            ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
            if (shared != null && shared.m_itemType == ItemDrop.ItemData.ItemType.Trinket && shared.m_fullAdrenalineSE != null)
            {
                trinket = drop;
                break;
            }
        }
        if (trinket == null)
        {
            Line("  t1098 SKIP: no trinket with a full-adrenaline status in ObjectDB");
            // Clears the modifier rows set above before leaving, so the next suite does not start
            // with the trinket aura active.
            Rows(Array.Empty<Mod>());
            yield break;
        }
        ItemDrop.ItemData item = Give(ctx.p, trinket.gameObject.name);
        if (item == null)
        {
            yield break;
        }
        ctx.p.EquipItem(item, true);
        yield return W(0.5f);

        StatusEffect template = item.m_shared.m_fullAdrenalineSE;
        // The status is looked up by this name hash from here on, so both the live clone and the
        // template are found under the same key.
        int hash = template.NameHash();
        List<Character> spawned = Spawn("Wolf", new Vector3[] { GroundAt(ctx.p.transform.position + Rt(ctx.p) * 2.5f) });
        // FirstOrDefault gives null when the spawn failed, and every later use of the wolf is
        // guarded for that case.
        ctx.wolf = spawned.FirstOrDefault();
        if (ctx.wolf != null)
        {
            ctx.wolf.SetTamed(true);
        }
        yield return W(1f);

        Still(spawned);
        float maxAdrenaline = ctx.p.GetMaxAdrenaline();
        // This snapshot lets the second report count only the log errors written during this
        // suite, across both phases.
        int errorsBefore = errCount;
        ctx.reads = 0;
        ctx.dead = 0;
        ctx.seenP = new HashSet<string>();
        ctx.seenW = new HashSet<string>();
        // Pushes adrenaline well past the cap: with a maximum of 100 it adds 210, and even with a
        // maximum of 0 it still adds 10.
        TrinketAdrenaline.Add(ctx.p, maxAdrenaline * 2f + 10f);
        // Read at once, before any frame passes, so it shows whether the status is applied in the
        // same call as the adrenaline gain.
        bool onYou = ctx.p.GetSEMan().HaveStatusEffect(hash);
        yield return ctx.qfw(90);
        yield return W(ArenaFlat);
        yield return ctx.qfw(30);

        StatusEffect live = ctx.p.GetSEMan().GetStatusEffect(hash);
        Line("  t1098 activation: max adrenaline " + F(maxAdrenaline, "0") + ", trinket " + trinket.gameObject.name + " status " + template.name + " on you " + onYou + ", live clone alive " + (live != null) + ", template alive " + (item.m_shared.m_fullAdrenalineSE != null) + ", reads " + ctx.reads + ", dead statuses " + ctx.dead + " (expected True, True, True, 0 dead)");
        Line("  t1098 statuses seen on you: " + string.Join(AgComma, ctx.seenP.ToArray()) + "; on the tamed wolf: " + (ctx.seenW.Count > 0 ? string.Join(AgComma, ctx.seenW.ToArray()) : AgNone));
        // Removing the status first checks that it can be added again cleanly by the same trigger.
        ctx.p.GetSEMan().RemoveStatusEffect(hash, true);
        bool removed = !ctx.p.GetSEMan().HaveStatusEffect(hash);
        yield return ctx.qfw(20);

        TrinketAdrenaline.Add(ctx.p, maxAdrenaline * 2f + 10f);
        bool activeAgain = ctx.p.GetSEMan().HaveStatusEffect(hash);
        // Lets the re-add report show only the dead statuses met after this point, not those
        // counted in the activation phase.
        int deadBefore = ctx.dead;
        ctx.seenP.Clear();
        yield return ctx.qfw(60);

        StatusEffect liveAgain = ctx.p.GetSEMan().GetStatusEffect(hash);
        // The default and the try/catch turn a failed name read into logged text. An exception
        // escaping the iterator would end the coroutine and skip the cleanup below.
        string names = "-";
        try
        {
            names = template.name + " / " + (liveAgain != null ? liveAgain.name : AgNone);
        }
        catch (Exception e)
        {
            names = "read failed: " + e.GetType().Name;
        }
        Line("  t1098 remove and re-add: removed " + removed + ", active again " + activeAgain + ", live clone alive " + (liveAgain != null) + ", template alive " + (template != null) + ", names " + names + ", dead statuses " + (ctx.dead - deadBefore) + ", errors in the log " + (errCount - errorsBefore) + " (expected True, True, True, True, 0, 0; no crash)");
        // Cleanup removes the status from you and from the living wolf, unequips and deletes the
        // trinket, despawns the wolf and clears the modifiers.
        ctx.p.GetSEMan().RemoveStatusEffect(hash, true);
        if (ctx.wolf != null && !ctx.wolf.IsDead())
        {
            ctx.wolf.GetSEMan().RemoveStatusEffect(hash, true);
        }
        ctx.p.UnequipItem(item, true);
        ctx.p.GetInventory().RemoveItem(item);
        Gone(spawned);
        Rows(Array.Empty<Mod>());
    }

    // Suite 1099: which hits pay a phantom strike. A real swing and a further strike
    // of the same swing are attack hits and pay one; bleed and burning ticks, thorns,
    // aftershocks, melee blasts and spore bursts are not attack hits and pay none.
    // Arrows, thrown spears, fireballs and Smite's lightning pay none either, while
    // the sceptre's own melee blows pay one each.
    private static IEnumerator PhantomStrikeHits(Player p)
    {
        wq ctx = new wq();
        ctx.p = p;
        Clear(ctx.p);
        // Clears earlier hit records so that T17R counts only hits recorded by this suite.
        t17Rec.Clear();
        yield return T17Ground(ctx.p);

        ItemDrop.ItemData sword = Give(ctx.p, "SwordIron");
        if (sword != null)
        {
            ctx.p.EquipItem(sword, true);
        }
        // A phantom strike chance of 1, set as a flat value, so the count depends on whether a hit
        // qualifies and not on a roll.
        PRows(new Mod[] { new Mod(Stat.PhantomStrikeChance, 1f, false) { Form = Form.Flat } });
        yield return W(0.4f);

        ctx.fwd = Fw(ctx.p);
        Vector3 right = Rt(ctx.p);
        List<Character> spawned = Spawn("Boar", new Vector3[] { GroundAt(ctx.p.transform.position + ctx.fwd * 1.6f) });
        ctx.boar = spawned.FirstOrDefault();
        if (ctx.boar == null)
        {
            Line("  t1099 SKIP: no boar");
            if (sword != null)
            {
                ctx.p.UnequipItem(sword, true);
            }
            Rows(Array.Empty<Mod>());
            yield break;
        }
        yield return W(1f);

        Still(spawned);
        // Puts the boar back in front of you. Physics.SyncTransforms pushes the moved transform
        // into the physics scene, so the swing's hit checks see the new position.
        PutAt(ctx.boar, GroundAt(ctx.p.transform.position + ctx.fwd * 1.6f));
        Physics.SyncTransforms();
        t17Target = ctx.boar;
        // The wait must cover the phantom delay plus two intervals and a margin; a delay of 0.5
        // and an interval of 0.25 give 1.6 seconds.
        float settle = Tunables.Of("phantom.delay") + Tunables.Of("phantom.interval") * 2f + 0.6f;
        ctx.lines = new List<string>();
        // t17Kind tags each recorded hit, and T17R later reads the records back by this label.
        t17Kind = "real swing";
        int madeBefore = Phantoms.Made;
        yield return Go(ctx.p, ctx.boar, false, 4f, true);
        yield return Done(ctx.p, 4f);
        yield return W(settle);

        // From the log text: index 0 is hits, 1 is hits with IsAttackHit true, 2 is hits offered,
        // 3 is attack hits and 4 is melee attack hits.
        int[] real = T17R("real swing");
        ctx.lines.Add("  t1099 real swing (started " + Started() + "): hits " + real[0] + ", IsAttackHit " + real[1] + "/" + real[0] + ", offered " + real[2] + " (attack hits " + real[3] + "), phantom strikes +" + (Phantoms.Made - madeBefore) + " (expected IsAttackHit True, phantom strikes +1 or more)");
        // The spore is created beside the boar here, because the spore-burst row further down
        // needs one to exist.
        ctx.spore = CreatedTargets.Create(CreatedKind.Spore, RaGround(ctx.boar.transform.position + right * 0.8f), CreatedTargets.BasePower(ctx.boar.transform.position), ctx.p);
        yield return W(0.3f);

        List<(string Kind, Action Hit, string Expected)> extraHits = new List<(string Kind, Action Hit, string Expected)>
        {
            ("strike of the same swing", new Action(ctx.qfj), "IsAttackHit True, +1 - an extra hit of the swing is an attack hit"),
            ("bleed tick (DoT)", new Action(ctx.qfk), "IsAttackHit False, not offered, +0"),
            ("burning tick (DoT)", new Action(ctx.qfl), "IsAttackHit False, +0"),
            ("thorns", new Action(ctx.qfm), "IsAttackHit False, not offered, +0"),
            ("aftershock", new Action(ctx.qfn), "IsAttackHit False, +0"),
            ("melee blast", new Action(ctx.qfo), "IsAttackHit False, +0"),
            ("spore burst", new Action(ctx.qfp), "IsAttackHit False, +0"),
        };
        // Each row gets its own label and Phantoms.Made snapshot. A throwing hit is logged and the
        // loop goes on, so one failure does not hide the other rows.
        foreach (var row in extraHits)
        {
            t17Kind = row.Kind;
            madeBefore = Phantoms.Made;
            try
            {
                row.Hit();
            }
            catch (Exception e)
            {
                ctx.lines.Add("  ! " + row.Kind + ": " + e.GetType().Name + ": " + e.Message);
            }
            yield return W(settle);
            // Passes the row's kind, its phantom-strike delta and its expectation to ctx.qfg.
            ctx.qfg(row.Kind, Phantoms.Made - madeBefore, row.Expected);
        }

        // The sword comes off so that the ranged rows below do not run with a melee weapon in
        // hand.
        if (sword != null)
        {
            ctx.p.UnequipItem(sword, true);
        }
        ctx.bow = Give(ctx.p, "BowFineWood");
        ctx.arrows = Give(ctx.p, "ArrowWood");
        ctx.spear = Give(ctx.p, "SpearFlint");
        ctx.staff = Give(ctx.p, "StaffFireball");
        ctx.sc = Give(ctx.p, "PT_SceptrePious");
        List<(string Kind, Action Hit, string Expected)> rangedHits = new List<(string Kind, Action Hit, string Expected)>
        {
            ("arrow hit", new Action(ctx.qfs), "melee attack hits 0, +0"),
            ("thrown spear", new Action(ctx.qft), "melee attack hits 0, +0"),
            ("fireball", new Action(ctx.qfu), "melee attack hits 0, +0 (the shot and its explosion)"),
            ("Smite's lightning", new Action(ctx.qfv), "melee attack hits 0, +0 - an area blow like a spell"),
        };
        foreach (var row in rangedHits)
        {
            t17Kind = row.Kind;
            madeBefore = Phantoms.Made;
            try
            {
                row.Hit();
            }
            catch (Exception e)
            {
                ctx.lines.Add("  ! " + row.Kind + ": " + e.GetType().Name + ": " + e.Message);
            }
            // Ranged rows wait 0.8 s longer than melee rows before the delta is read.
            yield return W(settle + 0.8f);
            ctx.qfg(row.Kind, Phantoms.Made - madeBefore, row.Expected);
        }

        if (ctx.sc != null)
        {
            ctx.p.EquipItem(ctx.sc, true);
            yield return W(0.4f);

            // Puts the boar back in place, since the earlier hits may have moved it.
            PutAt(ctx.boar, GroundAt(ctx.p.transform.position + ctx.fwd * 1.6f));
            Physics.SyncTransforms();
            t17Kind = "sceptre melee blow";
            madeBefore = Phantoms.Made;
            yield return Go(ctx.p, ctx.boar, false, 4f, true);
            yield return Done(ctx.p, 4f);
            yield return W(settle);

            int[] blow = T17R("sceptre melee blow");
            ctx.lines.Add("  t1099 sceptre melee blow (started " + Started() + "): hits " + blow[0] + ", offered " + blow[2] + " (melee attack hits " + blow[4] + "), phantom strikes +" + (Phantoms.Made - madeBefore) + " (expected melee attack hits 1 or more, phantom strikes = melee attack hits; the Smite hits of the same swing add +0)");
            ctx.p.UnequipItem(ctx.sc, true);
        }
        else
        {
            ctx.lines.Add("  t1099 sceptre melee blow SKIP: no sceptre PT_SceptrePious");
        }

        // The count argument is 0 on purpose, as its expectation text says that column is not used
        // for this row.
        ctx.qfg("phantom strike", 0, "IsAttackHit False on every phantom strike; the count column is not used here");
        // Resetting the label and, below, the target keeps later hits from being recorded under
        // this suite.
        t17Kind = "";
        // The collected lines are written only now, so all of the suite's results appear together
        // in the log.
        foreach (string line in ctx.lines)
        {
            Line(line);
        }
        t17Target = null;
        Gone(spawned);
        RaClearCreated();
        Rows(Array.Empty<Mod>());
    }
}
