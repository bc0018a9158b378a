/*
 * Runs two networked self-test steps as coroutines, one for the Storm Lord and one for the Shaped
 * Weaver, each needing a helper client near this player. Each step starts error capture, empties
 * the player's rows, goes to the arena and waits for the helper before doing anything else. It
 * then round-trips a HitData through a ZPackage to check that its custom flag bits survive, plays
 * a routed effect cue, and watches that cue's counter. Next it sets stat rows, has the helper
 * spawn Greylings that the helper owns, hits them from here, and compares the health the owner
 * reports with the counters kept here. Every failed check adds to state.bad, and every exit path
 * prints the problem count and the ErrStop result.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;


namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Storm Lord against a second client: it stands next to this one and owns what is
        /// spawned for this one.
        /// </summary>
        private static IEnumerator NetAscStormLordStep(Player p)
        {
            // Carries the failure count that StormCheck raises through its ref parameter, so it
            // must be passed by ref to every check.
            StormLordState state = default(StormLordState);

            // ErrStart is paired with ErrStop on every exit below, including the early ones, so
            // the error report always covers exactly this step.
            SelfTest.ErrStart();
            state.bad = 0;
            SelfTest.Clear(p);
            SelfTest.Rows(new Mod[0]);
            yield return SelfTest.ToArena(p);

            p.SetGodMode(true);
            Subclasses.Def def = Subclasses.Find("asc-storm-lord");
            string gate = Subclasses.GateOf(def);
            // The gate's previous allowance is saved so that each exit, early or normal, can put
            // it back with Link.Allow.
            bool wasAllowed = Link.Allowed(gate);
            Link.Allow(gate, true);

            NetQAResult found = new NetQAResult();
            yield return SelfTest.NetQA.Find(p, found, 120f);
            SelfTest.StormCheck(found.Answered, "a second client (nethelper) stands next to this one", ref state);
            // Without a helper no later check can run, so the step only restores the gate and
            // reports.
            if (!found.Answered) {
                Link.Allow(gate, wasAllowed);
                SelfTest.Line("  netasc storm lord: " + state.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }
            // The saved chance is restored on every exit after this point, because TestChance is
            // changed several times below.
            float savedChance = StormLord.TestChance;
            HitData sent = new HitData();
            sent.m_damage.m_lightning = 10f;
            // The check after the round trip expects bits 268435456 and 536870912 to survive; its
            // message names them the Bolt and Flesh bits.
            HitFlags.Set(sent, 536870912 | 268435456 | 1);
            CrossAilments.Add(sent, Stat.AilmentBuildPct, Subject.Shock, 0.5f);
            ZPackage pkg = new ZPackage();
            sent.Serialize(ref pkg);
            // Rewinds the package to its start so Deserialize reads the bytes Serialize just
            // wrote, not from the end of the buffer.
            pkg.SetPos(0);
            HitData received = new HitData();
            received.Deserialize(ref pkg);
            int flags = HitFlags.Of(received);
            // A tolerance of 0.0001 is used because the 0.5 build-up share comes back as a float.
            SelfTest.StormCheck((flags & 268435456) != 0 && (flags & 536870912) != 0 && Mathf.Abs(CrossAilments.Read(received, Stat.AilmentBuildPct, Subject.Shock) - 0.5f) < 0.0001f, $"hit flags after serialization {flags}, split build-up {CrossAilments.Read(received, Stat.AilmentBuildPct, Subject.Shock):P0} (expected Bolt and Flesh bits, 50%)", ref state);
            // The count at index 6 is taken before the Echo cue plays, so the check only needs the
            // counter to have grown.
            int cueBefore = StormLordFx.Shown[6];
            StormLordFx.Play(StormLordFx.Cue.Echo, p.GetCenterPoint(), p.GetCenterPoint(), 1f);
            yield return SelfTest.W(1f);
            SelfTest.StormCheck(StormLordFx.Shown[6] > cueBefore, $"routed cue came back {StormLordFx.Shown[6] - cueBefore} time(s) (expected 1)", ref state);

            ItemDrop.ItemData trinket = SelfTest.GiveRaw(p, "TrinketBronzeStamina");
            if (trinket != null) {
                p.EquipItem(trinket, true);
            }
            // Besides the three Storm Lord rows, adds 14% increased ailment build-up and 20%
            // increased damage limited to lightning.
            SelfTest.RowsG(new Mod[5] { SelfTest.StormRow(Stat.ThunderWill), SelfTest.StormRow(Stat.ConductiveFlesh), SelfTest.StormRow(Stat.ThunderVictory), new Mod(Stat.AilmentBuildPct, 14f, false) { Form = Form.Inc }, new Mod(Stat.DamagePct, 20f, false) { Form = Form.Inc, Overs = new Subject[1] { Subject.Lightning } } });
            StormLord.Reset();
            // TestChance stays zero except around the deliberate pick below.
            StormLord.TestChance = 0f;
            yield return SelfTest.W(0.8f);

            NetQAResult firstResult = new NetQAResult();
            NetQAResult secondResult = new NetQAResult();
            NetQAResult inspect = new NetQAResult();
            yield return SelfTest.NetQA.Spawn("Greyling", p.transform.position + SelfTest.Fw(p) * 3f, false, 4000f, firstResult, 15f, 0f, true, true, true);
            // The second Greyling is placed 2.5 units to the side of the first, so the two spawns
            // do not share one point.
            yield return SelfTest.NetQA.Spawn("Greyling", p.transform.position + SelfTest.Fw(p) * 3f + SelfTest.Rt(p) * 2.5f, false, 4000f, secondResult, 15f, 0f, true, true, true);
            Character first = SelfTest.FindMob(firstResult.Id);
            Character second = SelfTest.FindMob(secondResult.Id);
            // Both creatures must be found here and both must be owned by the helper; the message
            // prints the owners and the helper peer to help diagnose a failure.
            SelfTest.StormCheck(first != null && second != null && SelfTest.NetQA.OwnedByOther(firstResult.Id) && SelfTest.NetQA.OwnedByOther(secondResult.Id), $"Greylings owned by the other client ({SelfTest.NetQA.OwnerOf(firstResult.Id)}, {SelfTest.NetQA.OwnerOf(secondResult.Id)}, helper {SelfTest.NetQA.Peer})", ref state);
            // Only missing creatures stop the step. Wrong ownership is counted as a problem, but
            // the step goes on.
            if (first == null || second == null) {
                StormLord.TestChance = savedChance;
                Link.Allow(gate, wasAllowed);
                SelfTest.Line("  netasc storm lord: " + state.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }

            // The handler is registered before the routed calls are sent; target 0L addresses
            // every peer, so the owner of each Greyling receives the call.
            LevitateStorm.Register();
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PT_LevitateWet2", new object[2] { firstResult.Id, 1f });
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PT_LevitateWet2", new object[2] { secondResult.Id, 1f });
            yield return SelfTest.W(SelfTest.ArenaFlat);
            SelfTest.StormCheck(StormLord.Wet(first) && StormLord.Wet(second), $"the rain soaked B's Greylings: wet {StormLord.Wet(first)}, {StormLord.Wet(second)} (expected True, True - at their owner)", ref state);

            // Health is read through NetQA from the owning client, because this client does not
            // own the creature; the same result object is reused for both reads.
            yield return SelfTest.NetQA.Inspect(firstResult.Id, inspect, 5f);
            float hpBefore = inspect.Hp;
            StormLord.TestChance = 1f;
            Character picked = null;
            // Pick is tried up to eight times with TestChance at 1, and the loop stops as soon as
            // it returns the first Greyling.
            for (int j = 0; j < 8 && picked != first; j++) {
                picked = StormLord.Pick(p);
            }
            // Discharge runs only on a successful pick; otherwise the check below fails on picked
            // != first.
            if (picked == first) {
                StormLord.Discharge(p, first);
            }
            StormLord.TestChance = 0f;
            yield return SelfTest.W(1f);

            yield return SelfTest.NetQA.Inspect(firstResult.Id, inspect, 5f);
            float hpAfter = inspect.Hp;
            float strike = StormLord.LastDamage;
            // The health lost must be above zero and below 1.8 strikes plus one. For example, with
            // a 50 strike the limit is 91, so one strike of 50 passes while a strike applied twice
            // (100) fails.
            SelfTest.StormCheck(picked == first && hpBefore - hpAfter > 0f && hpBefore - hpAfter < strike * 1.8f + 1f, $"Will of Thunder on B's wet Greyling: {hpBefore:0} -> {hpAfter:0} at its owner, strike {strike:0.#} (expected once, not twice)", ref state);
            SelfTest.StormCheck(StormLord.Shocked(first), $"B shocked it: {StormLord.Shocked(first)} (expected True)", ref state);

            // Conductive Flesh: B shocks its own Greyling.
            int fleshReports = StormLord.FleshReports;
            // Counters are read before the hit, so only their changes from this hit are compared
            // below.
            int fleshChecks = StormLord.FleshChecks;
            // Aborting here also clears the player and the rows, which the earlier exits do not
            // reach.
            if (second == null) {
                SelfTest.StormCheck(false, "Conductive Flesh: B's second Greyling is gone", ref state);
                StormLord.TestChance = savedChance;
                SelfTest.Clear(p);
                SelfTest.Rows(new Mod[0]);
                Link.Allow(gate, wasAllowed);
                SelfTest.Line("  netasc storm lord: " + state.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }
            HitData shockHit = new HitData {
                m_point = second.GetCenterPoint(),
                m_dir = SelfTest.Fw(p),
                m_hitType = HitData.HitType.PlayerHit
            };
            shockHit.m_damage.m_lightning = 600f;
            // The player is set as attacker so that the owner's hit processing credits this
            // client.
            shockHit.SetAttacker(p);
            // The Greyling belongs to the helper, so the hit has to be handled at its owner. The
            // check then expects exactly one flesh report back and exactly one extra check here.
            second.Damage(shockHit);
            yield return SelfTest.W(1.5f);
            SelfTest.StormCheck(StormLord.Shocked(second) && StormLord.FleshReports - fleshReports == 1 && StormLord.FleshChecks - fleshChecks == 1, $"Conductive Flesh: B shocked its Greyling {StormLord.Shocked(second)}, reports back {StormLord.FleshReports - fleshReports}, extra checks here {StormLord.FleshChecks - fleshChecks} (expected True, 1, 1)", ref state);

            // Thunder of Victory: a shocked Greyling dies, adrenaline for the killer.
            p.m_adrenaline = 0f;
            // The adrenaline was set to zero just before, so any positive value after the kill can
            // only come from this kill.
            int victories = StormLord.Victories;
            // A dead or missing Greyling cannot test the kill, so the step reports, cleans up and
            // stops.
            if (first == null || first.IsDead()) {
                SelfTest.StormCheck(false, "Thunder of Victory: B's Greyling is gone before the kill", ref state);
                StormLord.TestChance = savedChance;
                SelfTest.Clear(p);
                SelfTest.Rows(new Mod[0]);
                Link.Allow(gate, wasAllowed);
                SelfTest.Line("  netasc storm lord: " + state.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }
            HitData killHit = new HitData {
                m_point = first.GetCenterPoint(),
                m_hitType = HitData.HitType.PlayerHit
            };
            // 99999 blunt damage is enough to kill the Greyling in one hit, which the victory
            // check relies on.
            killHit.m_damage.m_blunt = 99999f;
            killHit.SetAttacker(p);
            // The shock is recorded before the blow, since the check needs it to have been present
            // when the killing hit landed.
            bool wasShocked = StormLord.Shocked(first);
            first.Damage(killHit);
            yield return SelfTest.W(1.5f);
            SelfTest.StormCheck(wasShocked && StormLord.Victories - victories == 1 && p.GetAdrenaline() > 0f, $"Thunder of Victory: killed B's shocked Greyling, gains {StormLord.Victories - victories}, adrenaline {p.GetAdrenaline():0.##} (expected 1, > 0)", ref state);

            // Cleanup restores the chance, zeroes adrenaline, clears the player and the rows,
            // resets StormLord and restores the gate, all before the final report.
            StormLord.TestChance = savedChance;
            p.m_adrenaline = 0f;
            SelfTest.Clear(p);
            SelfTest.Rows(new Mod[0]);
            StormLord.Reset();
            Link.Allow(gate, wasAllowed);
            SelfTest.Line("  netasc storm lord: " + ((state.bad == 0) ? "OK" : (state.bad + " problem(s)")));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }

        /// <summary>
        /// The Shaped Weaver against a second client: it stands next to this one and owns what is spawned for this one.
        /// The elemental bonus is written to this player's ZDO, where remote target owners read it.
        /// </summary>
        private static IEnumerator NetAscWeaverStep(Player p)
        {
            // The player and, later, the mob are kept in the state, so helpers that take it by ref
            // see the same player and creature.
            WeaverState state = default(WeaverState);

            state.p = p;
            SelfTest.ErrStart();
            state.bad = 0;
            SelfTest.Clear(state.p);
            SelfTest.Rows(new Mod[0]);
            yield return SelfTest.ToArena(state.p);

            state.p.SetGodMode(true);
            NetQAResult found = new NetQAResult();
            yield return SelfTest.NetQA.Find(state.p, found, 120f);
            SelfTest.WeaverCheck(found.Answered, "a second client (nethelper) stands next to this one", ref state);
            // This step changes no gate, so an early exit only needs to report.
            if (!found.Answered) {
                SelfTest.Line("  netasc weaver: " + state.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }

            HitData sent = new HitData();
            sent.m_damage.m_frost = 10f;
            // The check expects bits 512 and 1024 to survive; its message calls them the Flame and
            // Storm bits.
            HitFlags.Set(sent, 512 + 1024 + 1);
            ZPackage pkg = new ZPackage();
            sent.Serialize(ref pkg);
            pkg.SetPos(0);
            HitData received = new HitData();
            received.Deserialize(ref pkg);
            int flags = HitFlags.Of(received);
            SelfTest.WeaverCheck((flags & 512) != 0 && (flags & 1024) != 0, $"hit flags after serialization {flags} (expected Flame and Storm bits)", ref state);
            // The Release cue is counted at index 2 and must have grown after the routed play.
            int cueBefore = WeaverFx.Shown[2];
            WeaverFx.Play(WeaverFx.Cue.Release, 0, WeaverFx.Hand(state.p), state.p.transform.forward, 1f);
            yield return SelfTest.W(1f);
            SelfTest.WeaverCheck(WeaverFx.Shown[2] > cueBefore, $"routed cue came back {WeaverFx.Shown[2] - cueBefore} time(s) (expected 1)", ref state);

            // Only the attunement row is active while the build-up is written.
            SelfTest.Rows(new Mod[1] { SelfTest.WeaverRow(Stat.ElementAttunement) });

            // Three fire casts put the burning build-up on this player's ZDO.
            ElementWeaver.Reset();
            yield return SelfTest.W(SelfTest.ArenaBumpsMax);
            for (int i = 0; i < 3; i++) {
                ElementWeaver.TestCast(Element.Fire);
            }
            yield return SelfTest.W(0.8f);

            // The key is the stable hash of a fixed prefix plus two numbers, so every client
            // computes the same key and reads the same ZDO float.
            int bonusKey = StringExtensionMethods.GetStableHashCode("PT_ElementalBonus_" + 564.ToString() + "/" + 53.ToString());
            float bonus = ((Character)state.p).m_nview.GetZDO().GetFloat(bonusKey, 0f);
            // Three fire casts should leave twice the tunable. For example, a tunable of 0.1 gives
            // an expected 0.2, shown as 20%.
            float expected = 2f * Tunables.Of("weaver.attune-buildup");
            SelfTest.WeaverCheck(Mathf.Abs(bonus - expected) < 0.001f, $"burning build-up on the player's ZDO {bonus:P0} (expected {expected:P0}, read by remote target owners)", ref state);

            // This row set replaces the attunement row and adds 14% increased ailment build-up.
            SelfTest.Rows(new Mod[5] { SelfTest.WeaverRow(Stat.ResonanceCharges), SelfTest.WeaverRow(Stat.ResonanceConcord), SelfTest.WeaverRow(Stat.FlameMemory), SelfTest.WeaverRow(Stat.QuietStorm), new Mod(Stat.AilmentBuildPct, 14f, false) { Form = Form.Inc } });

            ElementWeaver.Reset();
            yield return SelfTest.W(0.8f);

            NetQAResult spawned = new NetQAResult();
            NetQAResult inspect = new NetQAResult();
            yield return SelfTest.NetQA.Spawn("Greyling", state.p.transform.position + state.p.transform.forward * 3f, false, 4000f, spawned, 15f, 0f, true, false, true);
            // FindInstance is only asked for a real id; a None id leaves the mob null.
            GameObject instance = spawned.Id != ZDOID.None ? ZNetScene.instance.FindInstance(spawned.Id) : null;
            state.mob = instance != null ? instance.GetComponent<Character>() : null;
            SelfTest.WeaverCheck(state.mob != null && SelfTest.NetQA.OwnedByOther(spawned.Id), $"Greyling owned by the other client ({SelfTest.NetQA.OwnerOf(spawned.Id)}, helper {SelfTest.NetQA.Peer})", ref state);
            // Without the creature the later hits have no target, so the step stops after
            // reporting.
            if (state.mob == null) {
                SelfTest.Line("  netasc weaver: " + state.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }

            // Lightning lands: the hit, a shock at B, and one charge here.
            yield return SelfTest.NetQA.Inspect(spawned.Id, inspect, 5f);
            float hpBefore = inspect.Hp;
            // The 600 goes in the third amount, which the section comment calls lightning; frost
            // and fire use the second and first amounts below.
            ElementWeaver.TestHit(state.mob, SelfTest.WeaverHit(0f, 0f, 600f, ref state));
            yield return SelfTest.W(1f);

            yield return SelfTest.NetQA.Inspect(spawned.Id, inspect, 5f);
            float hpAfter = inspect.Hp;
            // The loss must be between 60 and 1200. One 600 hit passes, while the same hit applied
            // twice (1200) fails because the upper bound is strict.
            SelfTest.WeaverCheck(hpBefore > 0f && hpBefore - hpAfter > 60f && hpBefore - hpAfter < 1200f, $"lightning hit 600 on B's Greyling: health {hpBefore:0} -> {hpAfter:0} at its owner (expected one hit's worth, not two)", ref state);
            // The message adds the owner, the ownership flag and the mob's effects, so a failure
            // shows where the shock went.
            SelfTest.WeaverCheck(SelfTest.MobHas(SEMan.s_statusEffectLightning, ref state) && ElementWeaver.HasCharge(Spn.Lightning), $"shocked at B {SelfTest.MobHas(SEMan.s_statusEffectLightning, ref state)}, lightning charge here {ElementWeaver.HasCharge(Spn.Lightning)} (expected True, True); owner {SelfTest.NetQA.OwnerOf(spawned.Id)}, by other {SelfTest.NetQA.OwnedByOther(spawned.Id)}; {SelfTest.MobEffects(ref state)}", ref state);

            // Frost lands: the chill, and a cold charge here.
            ElementWeaver.TestHit(state.mob, SelfTest.WeaverHit(0f, 600f, 0f, ref state));
            yield return SelfTest.W(1f);
            SelfTest.WeaverCheck(SelfTest.MobHas(SEMan.s_statusEffectFrost, ref state) && ElementWeaver.HasCharge(Spn.Cold), $"chilled at B {SelfTest.MobHas(SEMan.s_statusEffectFrost, ref state)}, cold charge here {ElementWeaver.HasCharge(Spn.Cold)} (expected True, True); {SelfTest.MobEffects(ref state)}", ref state);

            // Quiet Storm: more frost on the shocked Greyling prolongs the chill.
            int quietCues = WeaverFx.Shown[7];
            // A small 50-frost hit on a Greyling that is already shocked and chilled is meant to
            // trigger Quiet Storm.
            ElementWeaver.TestHit(state.mob, SelfTest.WeaverHit(0f, 50f, 0f, ref state));
            yield return SelfTest.W(SelfTest.ArenaFlat);
            // The cue counted at index 7 must grow, and the creature must still belong to the
            // helper.
            SelfTest.WeaverCheck(WeaverFx.Shown[7] > quietCues && SelfTest.NetQA.OwnedByOther(spawned.Id), $"Quiet Storm: B prolonged the chill of its shocked Greyling and the cue came back {WeaverFx.Shown[7] - quietCues} (expected 1); by other {SelfTest.NetQA.OwnedByOther(spawned.Id)}", ref state);

            // Memory of Flame: a burn on the chilled Greyling ends the chill and surges the burning.
            int flameCues = WeaverFx.Shown[6];
            yield return SelfTest.NetQA.Inspect(spawned.Id, inspect, 5f);
            float hpBeforeFlame = inspect.Hp;
            ElementWeaver.TestHit(state.mob, SelfTest.WeaverHit(600f, 0f, 0f, ref state));
            yield return SelfTest.W(SelfTest.ArenaFlat);

            yield return SelfTest.NetQA.Inspect(spawned.Id, inspect, 5f);
            float hpAfterFlame = inspect.Hp;
            // The burn must be present and the frost gone, both as seen on the creature at its
            // owner.
            SelfTest.WeaverCheck(SelfTest.MobHas(SEMan.s_statusEffectBurning, ref state) && !SelfTest.MobHas(SEMan.s_statusEffectFrost, ref state), $"fire on the chilled Greyling: burning {SelfTest.MobHas(SEMan.s_statusEffectBurning, ref state)}, chill gone {!SelfTest.MobHas(SEMan.s_statusEffectFrost, ref state)} at B (expected True, True)", ref state);
            SelfTest.WeaverCheck(WeaverFx.Shown[6] > flameCues && hpAfterFlame < hpBeforeFlame, $"Memory of Flame: B surged the burning (cue back {WeaverFx.Shown[6] - flameCues}), health {hpBeforeFlame:0} -> {hpAfterFlame:0} (expected 1, less); by other {SelfTest.NetQA.OwnedByOther(spawned.Id)}", ref state);

            // Concord from the charges, gained on B's creature.
            int charges = ElementWeaver.Charges;
            int released = ElementWeaver.Released;
            int concordHits = ElementWeaver.ConcordHits;
            ElementWeaver.TestCast(Element.Fire);
            yield return SelfTest.NetQA.Inspect(spawned.Id, inspect, 5f);
            float hpBeforeConcord = inspect.Hp;
            ElementWeaver.TestHit(state.mob, SelfTest.WeaverHit(0f, 0f, 100f, ref state));
            yield return SelfTest.W(1f);

            yield return SelfTest.NetQA.Inspect(spawned.Id, inspect, 5f);
            float hpAfterConcord = inspect.Hp;
            // A concord must release exactly once, add a positive extra amount and lower the
            // owner's health.
            SelfTest.WeaverCheck(charges == 3 && ElementWeaver.Released - released == 1 && ElementWeaver.ConcordHits - concordHits == 1 && ElementWeaver.LastConcordAdded > 0f && hpAfterConcord < hpBeforeConcord, $"Concord from charges gained on B's creature: charges {charges}, released {ElementWeaver.Released - released}, concord hits {ElementWeaver.ConcordHits - concordHits}, extra {ElementWeaver.LastConcordAdded:0.#}, health {hpBeforeConcord:0} -> {hpAfterConcord:0} (expected 3, 1, 1, > 0, less)", ref state);
            // A final ownership check shows the Greyling never moved to this client during the
            // step.
            SelfTest.WeaverCheck(SelfTest.NetQA.OwnedByOther(spawned.Id), $"the Greyling stayed the other client's to the end ({SelfTest.NetQA.OwnerOf(spawned.Id)})", ref state);

            // This step changed no gate or chance, so cleanup is clearing the player and the rows,
            // resetting the weaver, and reporting.
            SelfTest.Clear(state.p);
            SelfTest.Rows(new Mod[0]);
            ElementWeaver.Reset();
            SelfTest.Line("  netasc weaver: " + ((state.bad == 0) ? "OK" : (state.bad + " problem(s)")));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
