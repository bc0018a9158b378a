/*
 * Runs two multiplayer self-test coroutines that only mean something when a second client owns the
 * targets. Each one finds that helper first, spawns the targets through it, and then switches
 * skill rules on one at a time with Rows. The first step fires slams; the second links a wolf to
 * the player and hits a Greyling through the wolf's owner. The effects happen at the owning
 * client, so every check compares a snapshot taken before the action with a reading taken after
 * it: health reported by NetQA.Inspect, or shared counters on the ability classes. Each step ends
 * by clearing the rules and logging a problem count and the errors collected since ErrStart.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Ascension, nethelper pass: Pin to the Wall and The Earth Remembers reported by
    /// the OTHER client. The Greyling is owned there; the slams are local.
    /// </summary>
    private static IEnumerator NetAscJotunHeirStep(Player p)
    {
        // The tally counts failed checks for the summary line; ErrStart opens the error capture
        // that ErrStop closes and prints at each exit.
        ErrStart(); var f = new FailTally { bad = 0 };
        Clear(p); Rows(Array.Empty<Mod>());
        yield return ToArena(p);

        p.SetGodMode(true);

        // Without a second client everything is owned here and the pass proves nothing.
        NetQAResult hlp = new();
        yield return NetQA.Find(p, hlp, 120f);
        Ok(hlp.Answered, "a second client (nethelper) stands next to this one", ref f);
        // With no helper the step logs its summary and ends early, so none of the spawns below are
        // attempted.
        if (!hlp.Answered) { p.SetGodMode(false); Line("  netasc jotun: " + f.bad + " problem(s)"); Line("  errors: " + ErrStop()); yield break; }

        // A fixed facing: the Greyling stands 3.2 metres out along it, with a
        // stone wall a metre behind it.
        Vector3 roc = RcOpen(p, 16f);
        // The slams below need this sledge in hand, because every StartAttack uses the wielded
        // weapon.
        ItemDrop.ItemData jh = GiveRaw(p, "SledgeStagbreaker");
        yield return Wield(p, jh, 4f);
        yield return W(0.4f);

        NetQAResult com = new();
        NetQAResult truth = new();
        // atc is the Greyling's spot 3.2 along roc from the player. The wall goes one further step
        // along roc, so a correct layout puts the wall about 1.0 behind the Greyling.
        Vector3 atc = p.transform.position + roc * 3.2f;
        NetQAResult wall = new();
        yield return NetQA.Spawn("stone_wall_4x2", atc + roc * 1f, false, 0f, wall, cap: 15f,
            yaw: Quaternion.LookRotation(roc).eulerAngles.y, arena: true);
        yield return NetQA.Spawn("Greyling", atc, false, 20000f, com, cap: 15f, arena: true, enemy: true);
        ZDOID idC = com.Id;
        Ok(idC != ZDOID.None && NetQA.OwnedByOther(idC),
            "Greyling owned by the other client (" + NetQA.OwnerOf(idC) + ", helper " + NetQA.Peer + ")", ref f);
        if (idC != ZDOID.None && wall.Id != ZDOID.None)
        {
            // Polled because the other client spawns on its own frame: the wall
            // may not be visible before the next sync.
            NetQAResult sam = new();
            NetQAResult gap = new();
            bool ok = false;
            float offFrom = 0f, aside = 0f;
            // Polls at most 16 times (t = 0, 0.5 … 7.5) and stops at the first reading that
            // passes.
            for (float t = 0f; t < 8f && !ok; t += 0.5f)
            {
                yield return NetQA.Inspect(idC, sam, 5f);
                yield return NetQA.Inspect(wall.Id, gap, 5f);
                // Height is dropped so only the ground-plane offset counts. offFrom is the
                // offset's projection on roc, and aside is its signed sideways part.
                Vector3 d = gap.At - sam.At; d.y = 0f;
                offFrom = Vector3.Dot(d, roc);
                aside = Vector3.Cross(roc, d).y;
                // A zero position is treated as "no answer". The wall must sit beyond
                // ArenaBumpsMax but under 1.8 behind the Greyling; the expected 1.0 passes when
                // ArenaBumpsMax is below it.
                ok = sam.Answered && gap.Answered && sam.At != Vector3.zero && gap.At != Vector3.zero
                     && offFrom > ArenaBumpsMax && offFrom < 1.8f;
                if (ok) break;
                yield return W(0.5f);
            }
            Line("  pin set-up at the Greyling's owner: Greyling " + sam.At.ToString("F1") + ", wall " + gap.At.ToString("F1")
                + " - " + offFrom.ToString("0.0") + " m behind along the line, " + aside.ToString("0.0") + " m to the side (ready " + ok + ")");
            Ok(ok, "Pin to the Wall: the other client reports the wall a metre behind its Greyling before the slam", ref f);

            // --- Pin to the Wall --------------------------------------------------
            // The owner must take the hit close to a wall and then say so.
            Rows(new Mod(Stat.PinAgainstWall, 1f));
            yield return W(ArenaBumpsMax);
            yield return NetQA.Inspect(idC, truth, 5f);
            // This is the baseline for the slam check. hpT > 0 below also rejects a reading that
            // never arrived, which leaves Hp at zero.
            float hpT = truth.Hp;
            // Snapshot of one WaveFx counter. The check only needs it to rise after the slam,
            // whatever it held before.
            int rk = WaveFx.Shown[27];
            p.AddStamina(999f);
            // Faces roc so the slam travels toward the Greyling and the wall behind it.
            RcLook(p, roc);
            p.StartAttack(null, false);
            yield return W(2.5f);
            yield return NetQA.Inspect(idC, truth, 5f);
            float hpT2 = truth.Hp;
            Ok(hpT > 0f && hpT2 < hpT, "slam on the other client's Greyling: " + hpT.ToString("0") + " -> " + hpT2.ToString("0") + " (expected less)", ref f);
            Ok(WaveFx.Shown[27] > rk,
                "Pin to the Wall: the pin happened at the Greyling's owner and its rock burst came back (" + (WaveFx.Shown[27] - rk) + "); at the owner: " + truth.Note, ref f);

            // --- Aftershock -------------------------------------------------------
            Rows(new Mod(Stat.AftershockChance, 1f) { Overs = new[] { Subject.Slam } });
            yield return W(ArenaBumpsMax);
            float t1 = 0f;
            // Waits up to 3 s, in 0.1 s steps, until the previous attack has ended, so the next
            // slam starts from a finished attack.
            while (t1 < 3f && p.InAttack()) { yield return W(0.1f); t1 += 0.1f; }
            yield return W(1f);
            GameObject gc = ZNetScene.instance.FindInstance(idC);
            // Re-aims at the Greyling's current position on this client, since the first slam may
            // have moved it off the line.
            if (gc != null) RcLook(p, gc.transform.position - p.transform.position);
            yield return NetQA.Inspect(idC, truth, 5f);
            float hpP = truth.Hp;
            // Snapshot of the eruption counter. The check needs at least one new eruption and a
            // health drop.
            int ea = Aftershock.Erupted;
            p.AddStamina(999f);
            p.StartAttack(null, false);
            yield return W(3f);
            yield return NetQA.Inspect(idC, truth, 5f);
            float hpA = truth.Hp;
            Ok(Aftershock.Erupted > ea && hpA < hpP,
                "slam + aftershock on the other client's Greyling: " + hpP.ToString("0") + " -> " + hpA.ToString("0")
                + ", aftershocks " + (Aftershock.Erupted - ea) + " (expected less, 1+)", ref f);
        }

        // --- The Earth Remembers ----------------------------------------------
        // A ground area that only the other client's Greyling enters must come
        // back to the slammer: every ask answered, built once.
        NetQAResult vic = new();
        // The second Greyling stands 2.5 behind the player, opposite roc, and is not spawned as an
        // enemy the way the first one was.
        yield return NetQA.Spawn("Greyling", p.transform.position - roc * 2.5f, false, 20000f,
            vic, cap: 15f, arena: true);
        // The local instance of the helper-owned object is needed so an ailment can be given to
        // its Character.
        GameObject gv = vic.Id != ZDOID.None ? ZNetScene.instance.FindInstance(vic.Id) : null;
        Character den = gv != null ? gv.GetComponent<Character>() : null;
        Ok(den != null && NetQA.OwnedByOther(vic.Id), "Greyling for The Earth Remembers owned by the other client (" + NetQA.OwnerOf(vic.Id) + ")", ref f);
        if (den != null)
        {
            // The Greyling gets an ignite from this player a second before the Earth Remembers
            // rule is switched on.
            AilmentOps.Give(den, AilmentGauges.Kind.Ignite, 400f, p);
            yield return W(1f);
            Rows(new Mod(Stat.EarthMemory, 1f));
            yield return W(ArenaBumpsMax);
            // Counters are read as deltas from here, so totals left over from earlier passes don't
            // matter.
            int asked0 = JotunHeir.RememberAsked, ans0 = JotunHeir.RememberAnswered, state0 = JotunHeir.Remembered;
            p.AddStamina(999f);
            // Turns to -roc to face the second Greyling.
            RcLook(p, -roc);
            p.StartAttack(null, false);
            yield return W(3f);
            int asked = JotunHeir.RememberAsked - asked0, ans = JotunHeir.RememberAnswered - ans0, state = JotunHeir.Remembered - state0;
            Ok(asked >= 1 && ans == asked, "The Earth Remembers: asked the owner " + asked + ", answers " + ans + " (expected 1+, all)", ref f);
            // Exactly one ground area is required: it must be built once, however many asks were
            // answered.
            Ok(state == 1, "The Earth Remembers: ground areas made by this slammer " + state + " (expected exactly 1)", ref f);
            yield return W(1f);
        }

        // Clears the player and all rules so the next step starts from nothing.
        Clear(p);
        Rows(Array.Empty<Mod>());
        p.SetGodMode(false);
        Line("  netasc jotun: " + (f.bad == 0 ? "OK" : f.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Ascension, nethelper pass: Link Warden with a wolf and a Greyling the OTHER
    /// client owns. The wolf's owner copies the strike, takes the hit and runs the
    /// Last Thread; this client checks what comes back.
    /// </summary>
    private static IEnumerator NetAscLinkWardenStep(Player p)
    {
        ErrStart(); var f = new FailCount { bad = 0 };
        Clear(p); Rows(Array.Empty<Mod>());
        yield return ToArena(p);

        NetQAResult hlp = new();
        yield return NetQA.Find(p, hlp, 120f);
        Ok(hlp.Answered, "a second client (nethelper) stands next to this one", ref f);
        // Same early exit as the first step when no helper answers.
        if (!hlp.Answered) { Line("  netasc warden: " + f.bad + " problem(s)"); Line("  errors: " + ErrStop()); yield break; }

        // Both rules go on first so the food/effect recompute and the board grant below see them.
        Rows(With(new Mod(Stat.LinkSpectralWeapon, 1f), new Mod(Stat.LinkUnbroken, 1f)));
        Effects.RecomputeFood(p);
        yield return W(ArenaBumpsMax);
        p.AddEitr(9999f);
        p.SetHealth(p.GetMaxHealth());

        // The board must grant the copy before the companion fights.
        yield return GrantedOnBoard(Stat.LinkSpectralWeapon);
        ItemDrop.ItemData iw = GiveRaw(p, "SwordIron");
        yield return Wield(p, iw, 4f);

        NetQAResult cw = new();
        NetQAResult cg = new();
        yield return NetQA.Spawn("Wolf", p.transform.position + p.transform.right * 2f,
            true, 500f, cw, cap: 15f, arena: true);
        yield return NetQA.Spawn("Greyling", p.transform.position + p.transform.forward * 4f,
            false, 20000f, cg, cap: 15f, arena: true);
        ZDOID idW = cw.Id; ZDOID idG = cg.Id;
        GameObject gw = idW != ZDOID.None ? ZNetScene.instance.FindInstance(idW) : null;
        Character wolf = gw != null ? gw.GetComponent<Character>() : null;
        Ok(wolf != null && idG != ZDOID.None && NetQA.OwnedByOther(idW) && NetQA.OwnedByOther(idG),
            "wolf and Greyling owned by the other client: wolf " + NetQA.OwnerOf(idW) + ", Greyling " + NetQA.OwnerOf(idG)
            + " (helper " + NetQA.Peer + ", me " + ZDOMan.GetSessionID() + ")", ref f);
        // Without the wolf or the Greyling nothing below can run, so the step cleans up and exits
        // here.
        if (wolf == null || idG == ZDOID.None) { Line("  netasc warden: " + f.bad + " problem(s)"); Line("  errors: " + ErrStop()); Clear(p); Rows(Array.Empty<Mod>()); yield break; }

        Companions.MakeCompanion(wolf, "Net link");
        // Companion status set here only shows up on this client after the owner syncs back, hence
        // the wait before IsMine is checked.
        yield return W(1.5f); // the owner's next sync carries the designation back here
        Ok(Companions.IsMine(wolf), "companion designated for this player by its owner (the other client): mine " + Companions.IsMine(wolf), ref f);
        AllyLinks.Contact(p, wolf);
        yield return W(1.5f); // and AllyLinks carries it to the nethelper over its own packet
        Ok(AllyLinks.IsLinked(wolf), "the wolf is linked (own packet)", ref f);

        // --- The copy and the Thread ------------------------------------------
        // First the wolf alone, then with Spectral Response: the copy must land
        // at the Greyling's owner and add clearly more damage.
        Rows(With(new Mod(Stat.LinkUnbroken, 1f)));
        yield return W(1f);
        NetQAResult g = new();
        yield return NetQA.Inspect(idG, g, 5f);
        float hg0 = g.Hp;
        NetQA.Hit(idW, idG, 5f); // damage routed through the wolf's owner
        yield return W(2f);
        yield return NetQA.Inspect(idG, g, 5f);
        // withoutCopy is the plain hit's damage, which is the reference for the copy check.
        float withoutCopy = hg0 - g.Hp;
        Rows(With(new Mod(Stat.LinkSpectralWeapon, 1f), new Mod(Stat.LinkUnbroken, 1f)));
        yield return GrantedOnBoard(Stat.LinkSpectralWeapon);
        p.AddEitr(9999f);
        // After the rules change the wolf is contacted again, so the link carries the new rule set
        // before the next hit.
        AllyLinks.Contact(p, wolf);
        yield return W(1f);
        yield return NetQA.Inspect(idG, g, 5f);
        // hg1 is a fresh baseline, because the earlier hit already lowered the Greyling's health.
        float hg1 = g.Hp;
        Ok(NetQA.OwnedByOther(idW) && NetQA.OwnedByOther(idG),
            "still the other client's: wolf " + NetQA.OwnerOf(idW) + ", Greyling " + NetQA.OwnerOf(idG), ref f);

        int made0 = LinkWardenSpectral.Made, seen0 = LinkWardenSpectral.Seen, played0 = AscFx.Played[1];
        NetQA.Hit(idW, idG, 5f);
        yield return W(2f);
        yield return NetQA.Inspect(idG, g, 5f);
        float hg2 = g.Hp;
        Ok(LinkWardenSpectral.Seen > seen0 && LinkWardenSpectral.Made - made0 == 1,
            "Spectral Response: the wolf's owner asked " + (LinkWardenSpectral.Seen - seen0) + " time(s), copies " + (LinkWardenSpectral.Made - made0) + " (expected 1+, exactly 1); last: " + LinkWardenSpectral.Last, ref f);
        // The copied strike must more than add half again: if the wolf alone did 40, the hit with
        // the copy must remove over 60.
        Ok(hg1 > 0f && withoutCopy > 0f && (hg1 - hg2) > withoutCopy * 1.5f,
            "Spectral Response: the Greyling lost " + withoutCopy.ToString("0.#") + " to the wolf alone, " + (hg1 - hg2).ToString("0.#")
            + " with the copy (expected clearly more: the copy lands at its owner; last copy " + LinkWardenSpectral.LastDamage.ToString("0.#") + ")", ref f);
        Ok(AscFx.Played[1] > played0, "Spectral Response: the flight was played on this client (routed to everybody)", ref f);

        // --- The Last Thread --------------------------------------------------
        // Lethal damage at the wolf: its owner keeps it at 1 health, the bearer
        // pays for what it took, and the held-thread effect comes from the owner.
        p.SetGodMode(true);
        float paid0 = LinkWardenLastThread.Paid;
        float selfHp = p.GetHealth();
        int far0 = AscFx.FromOthers[2];
        // An unblockable, undodgeable 3000-damage hit goes to this client's copy of the wolf, so
        // the Last Thread has to be resolved at the wolf's owner.
        HitData hit = new();
        hit.m_point = wolf.GetCenterPoint(); hit.m_hitType = HitData.HitType.EnemyHit;
        hit.m_blockable = false; hit.m_dodgeable = false;
        hit.m_damage.m_damage = 3000f;
        wolf.Damage(hit);
        yield return W(2f);
        yield return NetQA.Inspect(idW, g, 5f);
        // Accepts health in [0.99, 2) so a float reading of 1 passes, allowing for rounding.
        Ok(g.Answered && g.Hp >= 0.99f && g.Hp < 2f, "The Last Thread: the wolf at its owner has " + g.Hp.ToString("0.##") + " health after 3000 damage (expected 1)", ref f);
        // The payment must exceed 400 and the bearer's health must drop from the value read before
        // the hit.
        Ok(LinkWardenLastThread.Paid - paid0 > 400f && p.GetHealth() < selfHp,
            "The Last Thread: the wolf's owner made this bearer pay " + (LinkWardenLastThread.Paid - paid0).ToString("0") + " (expected 200% of what the wolf took), health " + selfHp.ToString("0") + " -> " + p.GetHealth().ToString("0"), ref f);
        Ok(AscFx.FromOthers[2] > far0, "The Last Thread: the held thread's look came from the wolf's owner (routed fx)", ref f);

        // With no rules left, the bearer's link-warden flags must clear, both locally and in the
        // player's ZDO under the pt.linkwarden.flags.v1 key.
        Rows(With());
        yield return W(0.5f);
        Ok(LinkWardenNet.Own() == 0 && p.m_nview.GetZDO().GetInt("pt.linkwarden.flags.v1".GetStableHashCode(), 0) == 0, "rules off -> flags in the bearer's ZDO cleared", ref f);

        // God mode comes off and the ally links are cleared before the usual player and rule
        // reset, so no link outlives the step.
        p.SetGodMode(false);
        AllyLinks.Clear();
        Clear(p);
        Rows(Array.Empty<Mod>());
        Line("  netasc warden: " + (f.bad == 0 ? "OK" : f.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
