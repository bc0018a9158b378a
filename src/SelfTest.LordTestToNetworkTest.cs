/*
 * Coroutine self-tests that need a second game process, checking that effects worked out on this
 * client reach creatures owned by the other process. Each test starts an error tally, clears the
 * passive rows, moves to the arena with god mode on, and then runs act, wait and inspect steps,
 * reading health back from the owner before and after each action. Failed checks go through the
 * local Expect, which adds to bad. Every exit, early or at the end, prints a summary line and the
 * ErrStop result, and the class abilities put back any test chance or gate they changed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Jotunn.Entities;
using Jotunn.Managers;
using Object = UnityEngine.Object;

namespace PassiveTree;

public static partial class SelfTest
{
    // Storm Lord against two Greylings owned by a second client: the rain soaks
    // them, Will of Thunder strikes once, then Conductive Flesh and Thunder of
    // Victory are checked on the same creatures.
    private static IEnumerator LordTest(Player p)
    {
        // ErrStart pairs with the ErrStop call that every exit path below prints under "errors",
        // so any new early exit must call ErrStop too.
        ErrStart();
        int bad = 0;
        Clear(p);
        Rows();
        yield return ToArena(p);
        p.SetGodMode(true);
        Subclasses.Def gateDef = Subclasses.Find("asc-storm-lord");
        // The gate's current permission is saved before it is forced on, and each exit path hands
        // wasAllowed back to Link.Allow so the test leaves the gate as it found it.
        string gate = Subclasses.GateOf(gateDef);
        bool wasAllowed = Link.Allowed(gate);
        Link.Allow(gate, true);
        NetQAResult near = new();
        yield return NetQA.Find(p, near, 120f);
        Expect(near.Answered, "a second client (nethelper) stands next to this one");
        // Without an answering helper client none of the cross-client checks can run, so the test
        // restores the gate and stops here.
        if (!near.Answered)
        { Link.Allow(gate, wasAllowed); Line($"  netasc storm lord: {bad} problem(s)"); Line($"  errors: {ErrStop()}"); yield break; }
        // TestChance is forced to 0 or 1 below to control when Will of Thunder fires, so the
        // starting value is kept and written back on every exit.
        float baseChance = StormLord.TestChance;
        {
            // Round-trips a hit through a ZPackage; SetPos(0) rewinds the package so Deserialize
            // reads from the start, and the check proves the flag bits and split build-up survive
            // network encoding.
            HitData sentHit = new();
            sentHit.m_damage.m_lightning = 10;
            // Shift binds tighter than |, so the flags are (1<<28)|(1<<29)|1 = 268435456 +
            // 536870912 + 1 = 805306369.
            HitFlags.Set(sentHit, 1 << 28 | 1 << 29 | 1);
            CrossAilments.Add(sentHit, Stat.AilmentBuildPct, Subject.Shock, 0.5f);
            ZPackage pkg = new(); sentHit.Serialize(ref pkg); pkg.SetPos(0);
            HitData received = new(); received.Deserialize(ref pkg);
            int hitFlags = HitFlags.Of(received);
            Expect((hitFlags & 1 << 28) != 0 && (hitFlags & 1 << 29) != 0
                && Mathf.Abs(CrossAilments.Read(received, Stat.AilmentBuildPct, Subject.Shock) - 0.5f) < 0.0001f,
                $"hit flags after serialization {hitFlags}, split build-up {CrossAilments.Read(received, Stat.AilmentBuildPct, Subject.Shock):P0} (expected Bolt and Flesh bits, 50%)");
        }
        // The counter is read before Play, and the later check compares against this snapshot, so
        // only cues that came back during the one-second wait count.
        int echoShown = StormLordFx.Shown[6];
        StormLordFx.Play(StormLordFx.Cue.Echo, p.GetCenterPoint(), p.GetCenterPoint(), 1f);
        yield return W(1);
        Expect(StormLordFx.Shown[6] > echoShown, $"routed cue came back {StormLordFx.Shown[6] - echoShown} time(s) (expected 1)");
        ItemDrop.ItemData trinket = GiveRaw(p, "TrinketBronzeStamina");
        // GiveRaw can return null, in which case the trinket is skipped and the test goes on
        // without it.
        if (trinket != null)
            p.EquipItem(trinket, true);
        // Rows sets the three Storm Lord mods together with a 14% increased ailment build-up and a
        // 20% increased damage mod whose Overs holds Lightning.
        Rows(ModOf(Stat.ThunderWill), ModOf(Stat.ConductiveFlesh), ModOf(Stat.ThunderVictory), new Mod(Stat.AilmentBuildPct, 14) { Form = Form.Inc }, new Mod(Stat.DamagePct, 20) { Form = Form.Inc, Overs = new[] { Subject.Lightning } });
        StormLord.Reset();
        // With the chance at 0, no strike can fire on its own while the Greylings spawn and get
        // wet. Strikes happen only where the test sets the chance to 1.
        StormLord.TestChance = 0;
        yield return W(0.8f);
        NetQAResult c = new(), d = new(), ins = new();
        yield return NetQA.Spawn("Greyling", p.transform.position + Fw(p) * 3f, false, 4000, c, burnPower: 15);
        // The second Greyling stands 2.5 units to the right of the first. Both are 3 units ahead
        // and are spawned with 4000 and burnPower 15.
        yield return NetQA.Spawn("Greyling", p.transform.position + Fw(p) * 3f + Rt(p) * 2.5f, false, 4000, d, burnPower: 15);
        Character cH = CharacterOf(c.Id), cD = CharacterOf(d.Id);
        Expect(cH != null && cD != null && NetQA.OwnedByOther(c.Id) && NetQA.OwnedByOther(d.Id),
            $"Greylings owned by the other client ({NetQA.OwnerOf(c.Id)}, {NetQA.OwnerOf(d.Id)}, helper {NetQA.Peer})");
        // Only a missing Character ends the test here. Wrong ownership is counted as a failure by
        // the check above, but the steps still run.
        if (cH == null || cD == null)
        { StormLord.TestChance = baseChance; Clear(p); Rows(); Link.Allow(gate, wasAllowed); Line($"  netasc storm lord: {bad} problem(s)"); Line($"  errors: {ErrStop()}"); yield break; }
        LevitateStorm.Register();
        // The wet RPC is sent to each Greyling's id with 1f, and wetness is read back after an
        // ArenaFlat wait.
        ZRoutedRpc.instance.InvokeRoutedRPC(0, "PT_LevitateWet2", c.Id, 1f);
        ZRoutedRpc.instance.InvokeRoutedRPC(0, "PT_LevitateWet2", d.Id, 1f);
        yield return W(ArenaFlat);
        Expect(StormLord.Wet(cH) && StormLord.Wet(cD), $"the rain soaked B's Greylings: wet {StormLord.Wet(cH)}, {StormLord.Wet(cD)} (expected True, True - at their owner)");
        yield return NetQA.Inspect(c.Id, ins);
        // Health is taken from the owner through NetQA.Inspect, so the before and after values
        // reflect what the owning client applied.
        float before = ins.Hp;
        StormLord.TestChance = 1;
        Character picked = null;
        // Pick is tried at most 8 times and the loop stops at the first return of cH. Discharge
        // runs only if cH was actually picked.
        for (int i = 0; i < 8 && picked != cH; i++)
            picked = StormLord.Pick(p);
        if (picked == cH)
            StormLord.Discharge(p, cH);
        // The chance drops back to 0 right after the forced strike so nothing else fires during
        // the one-second wait.
        StormLord.TestChance = 0;
        yield return W(1);
        yield return NetQA.Inspect(c.Id, ins);
        float after = ins.Hp;
        float dmg = StormLord.LastDamage;
        // The loss must be positive and below 1.8 × LastDamage + 1. With a 50 strike, up to 91 may
        // be lost, so a doubled 100 fails the check.
        Expect(picked == cH && before - after > 0 && before - after < dmg * 1.8f + 1,
            $"Will of Thunder on B's wet Greyling: {before:0} -> {after:0} at its owner, strike {dmg:0.#} (expected once, not twice)");
        Expect(StormLord.Shocked(cH), $"B shocked it: {StormLord.Shocked(cH)} (expected True)");
        // Conductive Flesh: B shocks their OWN creature; the flesh scans the Greylings around
        // the shocked one, finds the other one (on the other client) and shocks it too,
        // with ONE report back from the owner that witnessed the re-shock.
        int reports = StormLord.FleshReports, checks = StormLord.FleshChecks;
        if (cD == null)
        {   Expect(false, "Conductive Flesh: B's second Greyling is gone");
            StormLord.TestChance = baseChance; Clear(p);
            Rows();
            Link.Allow(gate, wasAllowed); Line($"  netasc storm lord: {bad} problem(s)"); Line($"  errors: {ErrStop()}"); yield break; }
        // A 600 lightning hit from the player on cD should leave it shocked and prompt exactly one
        // flesh report and one extra check.
        HitData shock = new() { m_point = cD.GetCenterPoint(), m_dir = Fw(p), m_hitType = HitData.HitType.PlayerHit };
        shock.m_damage.m_lightning = 600;
        shock.SetAttacker(p);
        cD.Damage(shock);
        yield return W(1.5f);
        Expect(StormLord.Shocked(cD) && StormLord.FleshReports - reports == 1 && StormLord.FleshChecks - checks == 1,
            $"Conductive Flesh: B shocked its Greyling {StormLord.Shocked(cD)}, reports back {StormLord.FleshReports - reports}, extra checks here {StormLord.FleshChecks - checks} (expected True, 1, 1)");
        // Thunder of Victory: kill B's own shocked Greyling; one gain and an adrenaline burst.
        p.m_adrenaline = 0;
        int wins = StormLord.Victories;
        if (cH == null || cH.IsDead())
        {   Expect(false, "Thunder of Victory: B's Greyling is gone before the kill");
            StormLord.TestChance = baseChance; Clear(p);
            Rows();
            Link.Allow(gate, wasAllowed); Line($"  netasc storm lord: {bad} problem(s)"); Line($"  errors: {ErrStop()}"); yield break; }
        HitData kill = new() { m_point = cH.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
        kill.m_damage.m_blunt = 99999;
        kill.SetAttacker(p);
        // Shock state is read before the lethal hit, since the check needs the state the creature
        // was in when it died.
        bool wasShocked = StormLord.Shocked(cH);
        // 99999 blunt is meant to kill outright, so Victories should rise by exactly one.
        cH.Damage(kill);
        yield return W(1.5f);
        Expect(wasShocked && StormLord.Victories - wins == 1 && p.GetAdrenaline() > 0,
            $"Thunder of Victory: killed B's shocked Greyling, gains {StormLord.Victories - wins}, adrenaline {p.GetAdrenaline():0.##} (expected 1, > 0)");
        // Restores the chance and adrenaline, and Reset clears Storm Lord state before the gate
        // permission is handed back.
        StormLord.TestChance = baseChance; p.m_adrenaline = 0;
        Clear(p);
        Rows();
        StormLord.Reset();
        Link.Allow(gate, wasAllowed);
        Line($"  netasc storm lord: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line($"  errors: {ErrStop()}");

        // Each failed check adds one to bad and is marked on its line.
        void Expect(bool ok, string what) => bad += Ok(ok, what);
    }

    // Element Weaver against a Greyling owned by a second client: charges from
    // lightning, cold and fire hits, Quiet Storm, Memory of Flame and Concord.
    private static IEnumerator WeaverTest(Player p)
    {
        ErrStart();
        int bad = 0;
        Character mob = null;
        Clear(p);
        Rows();
        yield return ToArena(p);
        p.SetGodMode(true);
        NetQAResult near = new();
        yield return NetQA.Find(p, near, 120f);
        Expect(near.Answered, "a second client (nethelper) stands next to this one");
        if (!near.Answered)
        { Line($"  netasc weaver: {bad} problem(s)"); Line($"  errors: {ErrStop()}"); yield break; }
        HitData burn = new(); burn.m_damage.m_frost = 10;
        // 0b110_0000_0001 is 1024 + 512 + 1 = 1537, and the check after the round trip looks for
        // the 512 and 1024 bits.
        HitFlags.Set(burn, 0b110_0000_0001);
        ZPackage pkg = new(); burn.Serialize(ref pkg); pkg.SetPos(0);
        HitData burn2 = new(); burn2.Deserialize(ref pkg);
        int burnFlags = HitFlags.Of(burn2);
        Expect((burnFlags & 0b010_0000_0000) != 0 && (burnFlags & 0b100_0000_0000) != 0,
            $"hit flags after serialization {burnFlags} (expected Flame and Storm bits)");
        int releaseShown = WeaverFx.Shown[2];
        // The Release cue is counted in Shown[2], which is compared against the snapshot taken
        // just before.
        WeaverFx.Play(WeaverFx.Cue.Release, 0, WeaverFx.Hand(p), p.transform.forward, 1f);
        yield return W(1);
        Expect(WeaverFx.Shown[2] > releaseShown, $"routed cue came back {WeaverFx.Shown[2] - releaseShown} time(s) (expected 1)");
        // Only attunement is active while three TestCast(0) calls run, so the ZDO value read next
        // comes from attunement alone.
        Rows(ModOf(Stat.ElementAttunement));
        ElementWeaver.Reset();
        yield return W(0.3f);
        for (int i = 0; i < 3; i++)
            ElementWeaver.TestCast(0);
        yield return W(0.8f);
        // The ZDO key is the stable hash of a fixed string. Remote target owners read the build-up
        // from the player's ZDO under this key.
        int key = StringExtensionMethods.GetStableHashCode(
            "PT_ElementalBonus_" + 564 + "/" + 53);
        float shownAtStart = p.m_nview.GetZDO().GetFloat(key);
        // The expected value is twice the "weaver.attune-buildup" tunable. For example, a tunable
        // of 0.1 expects 0.2 within 0.001.
        float expected = 2 * Tunables.Of("weaver.attune-buildup");
        Expect(Mathf.Abs(shownAtStart - expected) < 0.001f,
            $"burning build-up on the player's ZDO {shownAtStart:P0} (expected {expected:P0}, read by remote target owners)");
        Rows(ModOf(Stat.ResonanceCharges), ModOf(Stat.ResonanceConcord), ModOf(Stat.FlameMemory), ModOf(Stat.QuietStorm), new Mod(Stat.AilmentBuildPct, 14) { Form = Form.Inc });
        ElementWeaver.Reset();
        yield return W(0.8f);
        NetQAResult foeResult = new(), stateResult = new();
        // With freeze set to false the Greyling stays active, so its owner keeps running its
        // status effects between hits.
        yield return NetQA.Spawn("Greyling", p.transform.position + p.transform.forward * 3f, false, 4000, foeResult, freeze: false);
        // FindInstance is used only for a real id. If the spawn fails, mob stays null and the test
        // ends at the next check.
        if (foeResult.Id != ZDOID.None && ZNetScene.instance.FindInstance(foeResult.Id) is GameObject foeObject)
            mob = foeObject.GetComponent<Character>();
        Expect(mob != null && NetQA.OwnedByOther(foeResult.Id),
            $"Greyling owned by the other client ({NetQA.OwnerOf(foeResult.Id)}, helper {NetQA.Peer})");
        if (mob == null)
        { Clear(p); Rows(); ElementWeaver.Reset(); Line($"  netasc weaver: {bad} problem(s)"); Line($"  errors: {ErrStop()}"); yield break; }
        yield return NetQA.Inspect(foeResult.Id, stateResult);
        float beforeLightning = stateResult.Hp;
        ElementWeaver.TestHit(mob, ElementHit(0, 0, 600));
        yield return W(1);
        yield return NetQA.Inspect(foeResult.Id, stateResult);
        float afterLightning = stateResult.Hp;
        // The loss must be between 60 and 1200, so one 600 hit passes and a doubled 1200 does not.
        Expect(beforeLightning > 0 && beforeLightning - afterLightning > 60 && beforeLightning - afterLightning < 1200,
            $"lightning hit 600 on B's Greyling: health {beforeLightning:0} -> {afterLightning:0} at its owner (expected one hit's worth, not two)");
        Expect(StatusAt(SEMan.s_statusEffectLightning) && ElementWeaver.HasCharge(2),
            $"shocked at B {StatusAt(SEMan.s_statusEffectLightning)}, lightning charge here {ElementWeaver.HasCharge(2)} (expected True, True); owner {NetQA.OwnerOf(foeResult.Id)}, by other {NetQA.OwnedByOther(foeResult.Id)}; {Describe()}");
        ElementWeaver.TestHit(mob, ElementHit(0, 600, 0));
        yield return W(1);
        Expect(StatusAt(SEMan.s_statusEffectFrost) && ElementWeaver.HasCharge(1),
            $"chilled at B {StatusAt(SEMan.s_statusEffectFrost)}, cold charge here {ElementWeaver.HasCharge(1)} (expected True, True); {Describe()}");
        int tetherShown = WeaverFx.Shown[7];
        // A small 50 hit on the creature, which is now both shocked and chilled, should send the
        // Quiet Storm cue counted in Shown[7].
        ElementWeaver.TestHit(mob, ElementHit(0, 50, 0));
        yield return W(ArenaFlat);
        Expect(WeaverFx.Shown[7] > tetherShown && NetQA.OwnedByOther(foeResult.Id),
            $"Quiet Storm: B prolonged the chill of its shocked Greyling and the cue came back {WeaverFx.Shown[7] - tetherShown} (expected 1); by other {NetQA.OwnedByOther(foeResult.Id)}");
        int surgeShown = WeaverFx.Shown[6];
        yield return NetQA.Inspect(foeResult.Id, stateResult);
        float beforeFire = stateResult.Hp;
        ElementWeaver.TestHit(mob, ElementHit(600, 0, 0));
        yield return W(ArenaFlat);
        yield return NetQA.Inspect(foeResult.Id, stateResult);
        float afterFire = stateResult.Hp;
        // The fire hit must leave the creature burning and remove the chill at the owner, and
        // Memory of Flame is checked separately below.
        Expect(StatusAt(SEMan.s_statusEffectBurning) && !StatusAt(SEMan.s_statusEffectFrost),
            $"fire on the chilled Greyling: burning {StatusAt(SEMan.s_statusEffectBurning)}, chill gone {!StatusAt(SEMan.s_statusEffectFrost)} at B (expected True, True)");
        Expect(WeaverFx.Shown[6] > surgeShown && afterFire < beforeFire,
            $"Memory of Flame: B surged the burning (cue back {WeaverFx.Shown[6] - surgeShown}), health {beforeFire:0} -> {afterFire:0} (expected 1, less); by other {NetQA.OwnedByOther(foeResult.Id)}");
        // Snapshots taken here let the Concord check require exactly one release and one concord
        // hit. Charges must already be 3 from the lightning, cold and fire hits above.
        int chargesBefore = ElementWeaver.Charges, releasesBefore = ElementWeaver.Released, overAddsBefore = ElementWeaver.ConcordHits;
        ElementWeaver.TestCast(0);
        yield return NetQA.Inspect(foeResult.Id, stateResult);
        float beforeMerge = stateResult.Hp;
        // The 100 hit follows TestCast(0), so the release and the concord extra both ride on this
        // hit.
        ElementWeaver.TestHit(mob, ElementHit(0, 0, 100));
        yield return W(1);
        yield return NetQA.Inspect(foeResult.Id, stateResult);
        float afterMerge = stateResult.Hp;
        Expect(chargesBefore == 3 && ElementWeaver.Released - releasesBefore == 1 && ElementWeaver.ConcordHits - overAddsBefore == 1
            && ElementWeaver.LastConcordAdded > 0 && afterMerge < beforeMerge,
            $"Concord from charges gained on B's creature: charges {chargesBefore}, released {ElementWeaver.Released - releasesBefore}, concord hits {ElementWeaver.ConcordHits - overAddsBefore}, extra {ElementWeaver.LastConcordAdded:0.#}, health {beforeMerge:0} -> {afterMerge:0} (expected 3, 1, 1, > 0, less)");
        // If ownership moved to this client partway through, the earlier checks would no longer
        // prove cross-client behaviour, so ownership is checked again at the end.
        Expect(NetQA.OwnedByOther(foeResult.Id), $"the Greyling stayed the other client's to the end ({NetQA.OwnerOf(foeResult.Id)})");
        Clear(p);
        Rows();
        ElementWeaver.Reset();
        Line($"  netasc weaver: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line($"  errors: {ErrStop()}");

        // Each failed check adds one to bad and is marked on its line.
        void Expect(bool ok, string what) => bad += Ok(ok, what);
    }

    // Against a dedicated host: a Moder spawned through a server RPC is owned by
    // another process, and a hit from this client shows up as lost health there.
    private static IEnumerator NetworkTest(Player p)
    {
        ErrStart();
        int bad = 0;
        // The test needs this process to be a client of a dedicated host. It records a failure
        // otherwise but still runs.
        Expect(!ZNet.instance.IsServer() && ZNet.instance.IsCurrentServerDedicated(),
            "real second process connected to no-player ZNet host");
        Clear(p);
        Rows();
        p.SetGodMode(true);
        yield return ToArena(p);
        ZRpc rpc = ZNet.instance.GetServerRPC();
        // remoteHealth starts at -2, so the remoteHealth >= 0 check fails if the health RPC never
        // replies.
        ZDOID spawned = ZDOID.None; long owner = 0; float health = 0; float remoteHealth = -2;
        // The handlers are registered before the spawn request so an early reply cannot be missed.
        rpc.Register<ZDOID, long, float>("PT_QA534Spawned", (ZRpc from, ZDOID id, long by, float hp) => { spawned = id; owner = by; });
        rpc.Register<float>("PT_QA534Health", (ZRpc from, float hp) => { remoteHealth = hp; });
        rpc.Invoke("PT_QA534Spawn", "Dragon", p.transform.position + p.transform.forward * 6f + Vector3.up * 2);
        // The loop polls up to 150 times at 0.1 s, about 15 seconds, for the spawn reply.
        for (int i = 0; i < 150 && spawned == ZDOID.None; i++)
            yield return W(.1f);
        Expect(spawned != ZDOID.None && owner != ZDOMan.GetSessionID(), "server RPC created Moder owned by another process: " + owner + ", local=" + ZDOMan.GetSessionID());
        GameObject remote = null;
        // The loop waits up to about 10 seconds for the spawned object to appear in this client's
        // scene.
        for (int i = 0; i < 100 && remote == null; i++)
        {
            remote = ZNetScene.instance.FindInstance(spawned);
            yield return W(.1f);
        }
        if (remote != null)
        {
            Character target = remote.GetComponent<Character>();
            // The first inspect gives the server-side baseline, and health keeps that value after
            // the one-second wait.
            rpc.Invoke("PT_QA534Inspect", spawned);
            yield return W(1);
            health = remoteHealth;
            // A 100 blunt hit that cannot be blocked or dodged, applied locally to a creature
            // another process owns.
            target.Damage(new() { m_damage = new() { m_blunt = 100 }, m_point = target.GetCenterPoint(), m_blockable = false, m_dodgeable = false });
            yield return W(2);
            rpc.Invoke("PT_QA534Inspect", spawned);
            yield return W(1);
            // After two seconds a second inspect must show health below the baseline, which proves
            // the damage reached the owner.
            Expect(remoteHealth >= 0 && remoteHealth < health,
                "t1744 actual damage crosses RPC boundary; server health=" + health + " -> " + remoteHealth);
            target = null;
        }
        else
            Expect(false, "server-owned Moder arrived in client scene");
        // The summary prints OK when no check failed, and the failure count otherwise.
        Line($"  network534: {(bad == 0 ? "OK" : bad + " problem(s)")}");
        Line($"  errors: {ErrStop()}");
        Clear(p);
        Rows();

        // Each failed check adds one to bad and is marked on its line.
        void Expect(bool ok, string what) => bad += Ok(ok, what);
    }
}
