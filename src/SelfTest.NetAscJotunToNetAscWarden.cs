/*
 * Two coroutine self-tests that need a second client nearby. Each one finds that helper and has it
 * spawn creatures it owns. It then turns on passive rules and checks, through counters and through
 * health read back from the owner, that the rules take effect across the network. Every check goes
 * through an Expect overload that logs the line and adds failures to a per-test tally passed by
 * ref. Error capture starts first, and every exit path reports the failure count and the captured
 * errors. The Jotun test covers slam pin, aftershock and ground memory; the Warden test covers
 * companion link, spectral copy and a held last thread.
 */
using System;
using System.Collections;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// Failure count for the Jotun test; as a struct it only accumulates because Expect takes it by
    /// ref.
    /// </summary>
    private struct JotunTally { public int bad; }
    private struct WardenTally { public int bad; }

    /// <summary>
    /// Logs the check indented and appends a FAIL marker when it did not hold; the ref tally keeps
    /// the count across the whole coroutine.
    /// </summary>
    private static void Expect(bool ok, string s, ref JotunTally r)
    {
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    private static void Expect(bool ok, string s, ref WardenTally r)
    {
        if (!ok) { r.bad++; }
        Line("  " + s + (ok ? "" : "  ! FAIL"));
    }

    /// <summary>
    /// Runs the Jotun network checks in order: pin against a wall, then slam with aftershock, then
    /// ground memory on a burning Greyling.
    /// </summary>
    private static IEnumerator NetAscJotun(Player p)
    {
        // Capture starts before set-up so errors from spawning and arena travel are counted too;
        // ErrStop closes it on both exits.
        ErrStart();
        JotunTally result;
        result.bad = 0;
        // Starting from no items and no mods keeps rules from an earlier test out of these checks.
        Clear(p);
        Rows(Array.Empty<Mod>());
        yield return ToArena(p);

        // God mode keeps the player alive through the slams; the early-exit branch turns it off
        // again.
        p.SetGodMode(true);
        var helper = new NetQAResult();
        yield return NetQA.Find(p, helper, 120f);
        Expect(helper.Answered, "a second client (nethelper) stands next to this one", ref result);
        if (!helper.Answered)
        {
            p.SetGodMode(false);
            Line("  netasc jotun: " + result.bad + " problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }

        // The Greyling goes 3.2 along the open direction and the wall one unit further, rotated to
        // face along it, so the wall stands right behind the target.
        Vector3 open = RcOpen(p, 16f);
        ItemDrop.ItemData sledge = GiveRaw(p, "SledgeStagbreaker");
        yield return Wield(p, sledge, 4f);
        yield return W(0.4f);

        var target = new NetQAResult();
        var probe = new NetQAResult();
        Vector3 spot = p.transform.position + open * 3.2f;
        var wall = new NetQAResult();
        yield return NetQA.Spawn("stone_wall_4x2", spot + open * 1f, false, 0f, wall, 15f, Quaternion.LookRotation(open).eulerAngles.y, true, false, false);
        yield return NetQA.Spawn("Greyling", spot, false, 20000f, target, 15f, 0f, true, true, false);

        ZDOID grey = target.Id;
        Expect(grey != ZDOID.None && NetQA.OwnedByOther(grey), string.Format("Greyling owned by the other client ({0}, helper {1})", NetQA.OwnerOf(grey), NetQA.Peer), ref result);
        if (grey != ZDOID.None && wall.Id != ZDOID.None)
        {
            var greyAt = new NetQAResult();
            var wallAt = new NetQAResult();
            bool ready = false;
            float behind = 0f;
            float side = 0f;
            // Polls positions as the owner sees them, at most 16 times half a second apart. Offset
            // is flattened, behind is its projection on the attack line, and side is the sideways
            // part. For example, an unmoved Greyling with a unit open vector gives behind 1 and
            // side 0.
            for (float t = 0f; t < 8f && !ready; t += 0.5f)
            {
                yield return NetQA.Inspect(grey, greyAt, 5f);
                yield return NetQA.Inspect(wall.Id, wallAt, 5f);
                Vector3 offset = wallAt.At - greyAt.At;
                offset.y = 0f;
                behind = Vector3.Dot(offset, open);
                side = Vector3.Cross(open, offset).y;
                // A zero position counts as no answer, so a missing reply cannot pass as a valid
                // set-up.
                ready = greyAt.Answered && wallAt.Answered && greyAt.At != Vector3.zero && wallAt.At != Vector3.zero && behind > 0.3f && behind < 1.8f;
                if (!ready)
                {
                    yield return W(0.5f);
                }
            }
            Line(string.Format("  pin set-up at the Greyling's owner: Greyling {0}, wall {1} - {2:0.0} m behind along the line, {3:0.0} m to the side (ready {4})", greyAt.At.ToString("F1"), wallAt.At.ToString("F1"), behind, side, ready));
            Expect(ready, "Pin to the Wall: the other client reports the wall a metre behind its Greyling before the slam", ref result);

            // The pin rule is turned on only after the geometry is confirmed, so the first slam is
            // the one being measured.
            Rows(new Mod[] { new Mod(Stat.PinAgainstWall, 1f, false) });
            yield return W(0.3f);
            yield return NetQA.Inspect(grey, probe, 5f);
            float hpBefore = probe.Hp;
            // Snapshot of the effect counter the pin check compares against after the slam.
            int shownBefore = WaveFx.Shown[27];
            // Topping up stamina keeps the attack from failing for lack of it.
            p.AddStamina(999f);
            RcLook(p, open);
            p.StartAttack(null, false);
            yield return W(2.5f);
            yield return NetQA.Inspect(grey, probe, 5f);
            float hpAfter = probe.Hp;
            // Health is read at the owner before and after, so the damage must have reached the
            // remote Greyling.
            Expect(hpBefore > 0f && hpAfter < hpBefore, string.Format("slam on the other client's Greyling: {0:0} -> {1:0} (expected less)", hpBefore, hpAfter), ref result);
            Expect(WaveFx.Shown[27] > shownBefore, string.Format("Pin to the Wall: the pin happened at the Greyling's owner and its rock burst came back ({0}); at the owner: {1}", WaveFx.Shown[27] - shownBefore, probe.Note), ref result);

            // Rows now get only an aftershock chance of 1 limited to slams, so every slam should
            // erupt.
            Rows(new Mod[] { new Mod(Stat.AftershockChance, 1f, false) { Overs = new Subject[] { Subject.Slam } } });
            yield return W(0.3f);
            // Waits up to 3 for the previous attack to end so the next StartAttack begins a fresh
            // slam.
            for (float t = 0f; t < 3f && p.InAttack(); t += 0.1f)
            {
                yield return W(0.1f);
            }
            yield return W(1f);
            // The pin may have moved the Greyling, so the player re-aims at its local instance
            // when one exists and otherwise keeps the old aim.
            GameObject greyObject = ZNetScene.instance.FindInstance(grey);
            if (greyObject != null)
            {
                RcLook(p, greyObject.transform.position - p.transform.position);
            }
            yield return NetQA.Inspect(grey, probe, 5f);
            float hpPre = probe.Hp;
            int eruptedBefore = Aftershock.Erupted;
            p.AddStamina(999f);
            p.StartAttack(null, false);
            yield return W(3f);
            yield return NetQA.Inspect(grey, probe, 5f);
            float hpPost = probe.Hp;
            // Both an eruption and a health drop are required; either alone fails the check.
            Expect(Aftershock.Erupted > eruptedBefore && hpPost < hpPre, string.Format("slam + aftershock on the other client's Greyling: {0:0} -> {1:0}, aftershocks {2} (expected less, 1+)", hpPre, hpPost, Aftershock.Erupted - eruptedBefore), ref result);
        }

        var earth = new NetQAResult();
        // This Greyling spawns 2.5 behind the player, and the player later turns to face away from
        // open to reach it.
        yield return NetQA.Spawn("Greyling", p.transform.position - open * 2.5f, false, 20000f, earth, 15f, 0f, true, false, false);
        GameObject earthObject = earth.Id != ZDOID.None ? ZNetScene.instance.FindInstance(earth.Id) : null;
        Character earthGrey = earthObject != null ? earthObject.GetComponent<Character>() : null;
        Expect(earthGrey != null && NetQA.OwnedByOther(earth.Id), string.Format("Greyling for The Earth Remembers owned by the other client ({0})", NetQA.OwnerOf(earth.Id)), ref result);
        if (earthGrey != null)
        {
            // Igniting it first and waiting a second gives the slam a burning target before the
            // ground memory rule is turned on.
            AilmentOps.Give(earthGrey, AilmentGauges.Kind.Ignite, 400f, p);
            yield return W(1f);
            Rows(new Mod[] { new Mod(Stat.EarthMemory, 1f, false) });
            yield return W(0.3f);
            // Snapshots for three checks: at least one request to the owner, every request
            // answered, and exactly one ground area made.
            int askedBefore = JotunHeir.RememberAsked;
            int answeredBefore = JotunHeir.RememberAnswered;
            int rememberedBefore = JotunHeir.Remembered;
            p.AddStamina(999f);
            RcLook(p, -open);
            p.StartAttack(null, false);
            yield return W(3f);
            Expect(JotunHeir.RememberAsked - askedBefore >= 1 && JotunHeir.RememberAnswered - answeredBefore == JotunHeir.RememberAsked - askedBefore, string.Format("The Earth Remembers: asked the owner {0}, answers {1} (expected 1+, all)", JotunHeir.RememberAsked - askedBefore, JotunHeir.RememberAnswered - answeredBefore), ref result);
            Expect(JotunHeir.Remembered - rememberedBefore == 1, string.Format("The Earth Remembers: ground areas made by this slammer {0} (expected exactly 1)", JotunHeir.Remembered - rememberedBefore), ref result);
            yield return W(1f);
        }

        // Clean-up runs only on the full path; the early exit has no items or rows to undo beyond
        // god mode.
        Clear(p);
        Rows(Array.Empty<Mod>());
        p.SetGodMode(false);
        Line("  netasc jotun: " + (result.bad == 0 ? "OK" : result.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }

    /// <summary>
    /// Runs the Warden network checks: companion designation and link, a spectral copy of the
    /// wolf's hit, and the last thread under lethal damage.
    /// </summary>
    private static IEnumerator NetAscWarden(Player p)
    {
        ErrStart();
        WardenTally result;
        result.bad = 0;
        Clear(p);
        Rows(Array.Empty<Mod>());
        yield return ToArena(p);

        var helper = new NetQAResult();
        yield return NetQA.Find(p, helper, 120f);
        Expect(helper.Answered, "a second client (nethelper) stands next to this one", ref result);
        // God mode is not on yet here, so the early exit only reports.
        if (!helper.Answered)
        {
            Line("  netasc warden: " + result.bad + " problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }

        // Both link rules on, food recomputed, and eitr and health filled before the wolf is
        // linked.
        Rows(With(new Mod[] { new Mod(Stat.LinkSpectralWeapon, 1f, false), new Mod(Stat.LinkUnbroken, 1f, false) }));
        Effects.RecomputeFood(p);
        yield return W(0.3f);
        p.AddEitr(9999f);
        p.SetHealth(p.GetMaxHealth());
        ItemDrop.ItemData sword = GiveRaw(p, "SwordIron");
        yield return Wield(p, sword, 4f);

        var wolfSpawn = new NetQAResult();
        var greySpawn = new NetQAResult();
        // Wolf 2 to the right with 500 health; Greyling 4 ahead with 20000 so it survives every
        // hit measured.
        yield return NetQA.Spawn("Wolf", p.transform.position + p.transform.right * 2f, true, 500f, wolfSpawn, 15f, 0f, true, false, false);
        yield return NetQA.Spawn("Greyling", p.transform.position + p.transform.forward * 4f, false, 20000f, greySpawn, 15f, 0f, true, false, false);
        ZDOID wolfId = wolfSpawn.Id;
        ZDOID greyId = greySpawn.Id;
        GameObject wolfObject = wolfId != ZDOID.None ? ZNetScene.instance.FindInstance(wolfId) : null;
        Character wolf = wolfObject != null ? wolfObject.GetComponent<Character>() : null;
        Expect(wolf != null && greyId != ZDOID.None && NetQA.OwnedByOther(wolfId) && NetQA.OwnedByOther(greyId), string.Format("wolf and Greyling owned by the other client: wolf {0}, Greyling {1} (helper {2}, me {3})", NetQA.OwnerOf(wolfId), NetQA.OwnerOf(greyId), NetQA.Peer, ZDOMan.GetSessionID()), ref result);
        // Without a local wolf or any Greyling nothing below can run, so rows are cleared and the
        // test ends.
        if (wolf == null || greyId == ZDOID.None)
        {
            Line("  netasc warden: " + result.bad + " problem(s)");
            Line("  errors: " + ErrStop());
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield break;
        }

        // The owner must accept the designation, so the wait lets its answer arrive before IsMine
        // is checked.
        Companions.MakeCompanion(wolf, "Net link");
        yield return W(1.5f);
        Expect(Companions.IsMine(wolf), string.Format("companion designated for this player by its owner (the other client): mine {0}", Companions.IsMine(wolf)), ref result);
        AllyLinks.Contact(p, wolf);
        yield return W(1.5f);
        Expect(AllyLinks.IsLinked(wolf), "the wolf is linked (own packet)", ref result);

        // Only the unbroken rule stays on, so this hit gives the baseline without a spectral copy.
        Rows(With(new Mod[] { new Mod(Stat.LinkUnbroken, 1f, false) }));
        yield return W(1f);
        var probe = new NetQAResult();
        yield return NetQA.Inspect(greyId, probe, 5f);
        float hpStart = probe.Hp;
        NetQA.Hit(wolfId, greyId, 5f);
        yield return W(2f);
        yield return NetQA.Inspect(greyId, probe, 5f);
        // Health lost to the wolf's hit alone, measured at the Greyling's owner.
        float aloneLoss = hpStart - probe.Hp;

        // The spectral rule comes back on and Contact is repeated so the link carries it.
        Rows(With(new Mod[] { new Mod(Stat.LinkSpectralWeapon, 1f, false), new Mod(Stat.LinkUnbroken, 1f, false) }));
        p.AddEitr(9999f);
        AllyLinks.Contact(p, wolf);
        yield return W(1f);
        yield return NetQA.Inspect(greyId, probe, 5f);
        float hpLinked = probe.Hp;
        Expect(NetQA.OwnedByOther(wolfId) && NetQA.OwnedByOther(greyId), string.Format("still the other client's: wolf {0}, Greyling {1}", NetQA.OwnerOf(wolfId), NetQA.OwnerOf(greyId)), ref result);
        int madeBefore = LinkWardenSpectral.Made;
        int seenBefore = LinkWardenSpectral.Seen;
        int flightsBefore = AscFx.Played[1];
        NetQA.Hit(wolfId, greyId, 5f);
        yield return W(2f);
        yield return NetQA.Inspect(greyId, probe, 5f);
        float hpCopied = probe.Hp;
        Expect(LinkWardenSpectral.Seen > seenBefore && LinkWardenSpectral.Made - madeBefore == 1, string.Format("Spectral Response: the wolf's owner asked {0} time(s), copies {1} (expected 1+, exactly 1); last: {2}", LinkWardenSpectral.Seen - seenBefore, LinkWardenSpectral.Made - madeBefore, LinkWardenSpectral.Last), ref result);
        // The copied hit must add at least half again: if the wolf alone took 30, the linked hit
        // must take more than 45.
        Expect(hpLinked > 0f && aloneLoss > 0f && hpLinked - hpCopied > aloneLoss * 1.5f, string.Format("Spectral Response: the Greyling lost {0:0.#} to the wolf alone, {1:0.#} with the copy (expected clearly more: the copy lands at its owner; last copy {2:0.#})", aloneLoss, hpLinked - hpCopied, LinkWardenSpectral.LastDamage), ref result);
        Expect(AscFx.Played[1] > flightsBefore, "Spectral Response: the flight was played on this client (routed to everybody)", ref result);

        // God mode protects the bearer, who pays when the wolf is held at 1 health.
        p.SetGodMode(true);
        float paidBefore = LinkWardenLastThread.Paid;
        float healthBefore = p.GetHealth();
        int fxBefore = AscFx.FromOthers[2];
        var hit = new HitData { m_point = wolf.GetCenterPoint(), m_hitType = HitData.HitType.EnemyHit, m_blockable = false, m_dodgeable = false };
        // 3000 is far above the wolf's 500 health, so only the last thread can leave it alive.
        hit.m_damage.m_damage = 3000f;
        wolf.Damage(hit);
        yield return W(2f);
        yield return NetQA.Inspect(wolfId, probe, 5f);
        // The owner must report health between 0.99 and 2, that is held at about 1.
        Expect(probe.Answered && probe.Hp >= 0.99f && probe.Hp < 2f, string.Format("The Last Thread: the wolf at its owner has {0:0.##} health after 3000 damage (expected 1)", probe.Hp), ref result);
        Expect(LinkWardenLastThread.Paid - paidBefore > 400f && p.GetHealth() < healthBefore, string.Format("The Last Thread: the wolf's owner made this bearer pay {0:0} (expected 200% of what the wolf took), health {1:0} -> {2:0}", LinkWardenLastThread.Paid - paidBefore, healthBefore, p.GetHealth()), ref result);
        Expect(AscFx.FromOthers[2] > fxBefore, "The Last Thread: the held thread's look came from the wolf's owner (routed fx)", ref result);

        Rows(With(Array.Empty<Mod>()));
        yield return W(0.5f);
        // With no mods, both the local flags and the int stored under the stable hash of that key
        // in the bearer's ZDO must read zero.
        Expect(LinkWardenNet.Own() == 0 && p.m_nview.GetZDO().GetInt("pt.linkwarden.flags.v1".GetStableHashCode(), 0) == 0, "rules off -> flags in the bearer's ZDO cleared", ref result);
        p.SetGodMode(false);
        // Links are dropped before items and rows so no link outlives the test.
        AllyLinks.Clear();
        Clear(p);
        Rows(Array.Empty<Mod>());
        Line("  netasc warden: " + (result.bad == 0 ? "OK" : result.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
