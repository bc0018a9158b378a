/*
 * A coroutine that checks, together with a second client that spawns and owns the creatures, that
 * the serpent keeper poison features work across the network. It asks NetQA for the helper and
 * stops early if none answers, then sets up the weapon and stat rows and checks the published ZDO
 * values and a hit mark that round-trips through HitData serialization. It then poisons a troll
 * owned by the helper, reading its health back from the owner through NetQA.Inspect and waiting
 * for events and signs that return here. Finally it moves to an empty spot, fights two Greylings
 * and checks gathered charge, the brood stream and a routed charge. The local Check and Swing
 * functions share bad, p and lastSwing with the body.
 */
using BepInEx;
using HarmonyLib;
using SoftReferenceableAssets;
using Splatform;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The run against another client: SelfTest.NetASc. The enemies are spawned and owned by the other client,
        // which reports what this process cannot see through NetQA. The kill test moves the player to a spot where no
        // creature stands within 12 m.
        internal static IEnumerator NetASc(Player p)
        {
            // ErrStart is paired with ErrStop on both ways out: the early return when no helper
            // answers, and the normal end.
            ErrStart();
            int bad = 0;
            // The same Clear and Rows calls are repeated at the end, so the player is reset the
            // same way before and after the run.
            Clear(p); Rows();
            yield return ToArena(p);
            p.SetGodMode(true);

            // the enemies are spawned by whoever holds the other client; without its answer there is nothing to test
            var find = new NetQAResult();
            yield return NetQA.Find(p, find, 120);
            Check(find.Answered, "serpent keeper net: a second client (nethelper) stands next to this one");
            // On this early exit bad is already 1, because the Check just above failed and counted
            // it.
            if (!find.Answered) { Line("  netasc serpent keeper: " + bad + " problem(s)"); Line("  errors: " + ErrStop()); yield break; }

            SerpentKeeper.Register();
            var w = GiveRaw(p, "AxeJotunBane");
            // GiveRaw can return null; the run then goes on with whatever the player holds, and
            // the swings still happen.
            if (w != null) yield return Wield(p, w);
            // lastSwing is shared with Swing, which keeps attacks at least 1 s apart; starting at
            // 0 means the first swing only waits until Time.time reaches 1.
            float lastSwing = 0f;
            Rows(new Mod(Stat.VenomReserve, 1f, false), new Mod(Stat.SerpentBrood, 1f, false), new Mod(Stat.QuietFever, 1f, false), new Mod(Stat.GatherBitterness, 1f, false),
                new Mod(Stat.AreaPct, 0.5f, false) { Form = Form.Inc },
                new Mod(Stat.HealthRegenFlat, 3f, false) { Form = Form.Flat, Gates = new Gate[] { Gate.On(Trigger.Poison, 4f, Subject.None) } },
                new Mod(Stat.DamagePct, 10f, false) { Form = Form.Inc, Overs = new Subject[] { Subject.Poison } },
                new Mod(Stat.AilmentBuildPct, 1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Poisoning } });
            // One second passes before the ZDO values below are read; the AreaPct row of 0.5 is
            // what the area check expects.
            yield return W(1f);

            // ---------------- poison that is not yours ----------------
            Vector3 fwd = RcOpen(p, 12);
            lastSwing = 0f;
            ZDO pzdo = p.m_nview.GetZDO();
            float flag = pzdo.GetFloat("pt_venom_" + 1420, 0f);
            float area = pzdo.GetFloat("pt_venom_area", 0f);
            Check(flag > 0f && Mathf.Abs(area - 0.5f) < 0.01f && SerpentKeeper.AntidoteRow(p),
                "serpent keeper net: published reserve flag " + flag.ToString("0.#") + ", poison spread area " + area.ToString("0.##") + ", antidote row " + SerpentKeeper.AntidoteRow(p) + " (expected 1, 0.5, True)");
            // the hit mark crossing the connection through a ZPackage
            var mh = new HitData(); mh.m_damage.m_poison = 10f;
            SerpentKeeper.Set(mh, new SerpentKeeper.Mark { Bits = 7, Charge = 0.3f });
            // SetPos(0) rewinds the package so Deserialize reads from the start rather than from
            // the end that Serialize left.
            var pkg = new ZPackage(); mh.Serialize(ref pkg); pkg.SetPos(0);
            var mh2 = new HitData(); mh2.Deserialize(ref pkg);
            var mm = SerpentKeeper.Of(mh2);
            Check(mm != null && mm.Bits == 7 && Mathf.Abs(mm.Charge - 0.3f) < 0.001f,
                "serpent keeper net: hit trailer bits " + (mm != null ? mm.Bits : -1) + ", charge " + (mm != null ? mm.Charge : -1f).ToString("0.##") + " after serialization (expected 7, 0.3)");

            // prevEv is reused later to hold the neighbour's latest health rather than an event
            // time.
            float prevHp; float prevEv; int playedAfter; int calmSearch;
            var troll = new NetQAResult();
            var far = new NetQAResult();
            yield return NetQA.Spawn("Troll", p.transform.position + fwd * 2.2f, false, 0, troll, 15);
            Character victim = FindCharacter(troll.Id);
            Check(victim != null && NetQA.OwnedByOther(troll.Id), "serpent keeper net: troll owned by the other client (" + NetQA.OwnerOf(troll.Id) + ", helper " + NetQA.Peer + ")");
            if (victim != null)
            {
                yield return NetQA.Inspect(troll.Id, far);
                // Events.Since gives seconds since the last Poison event, so a fresh event makes
                // it smaller than this snapshot.
                prevHp = far.Hp; prevEv = Events.Since(Trigger.Poison); playedAfter = SerpentKeeper.Played[6];
                // At most 6 blows; the loop goes on while no new Poison event has come or the last
                // one is 3 s or older. For example, with prevEv 40 s, a hit that brings Since to
                // 0.5 s stops the loop.
                for (calmSearch = 0; calmSearch < 6 && victim != null && !victim.IsDead() && (Events.Since(Trigger.Poison) >= prevEv || Events.Since(Trigger.Poison) >= 3f); calmSearch++)
                {
                    yield return Swing(victim);
                    // After each blow, waits up to 2 s in 0.1 s steps for the owner's Poison event
                    // to arrive.
                    for (float t = 0; t < 2f && Events.Since(Trigger.Poison) >= prevEv; t += 0.1f) yield return W(0.1f);
                }
                // the troll is the owner's: its health drops there, and the Know the Antidote sign comes back from it
                float prevExpected = Time.time - Events.Since(Trigger.Poison);
                // Waits up to 3 s for the owner's sign counter to go up before reading health
                // again.
                for (float t = 0; t < 3f && SerpentKeeper.Played[6] <= playedAfter; t += 0.1f) yield return W(0.1f);
                yield return NetQA.Inspect(troll.Id, far);
                float now = far.Hp;
                Check(prevHp > 0 && now < prevHp && NetQA.OwnedByOther(troll.Id), "serpent keeper net: poisoned troll health at its owner " + prevHp.ToString("0") + " -> " + now.ToString("0") + " after " + calmSearch + " blow(s), still the other client's " + NetQA.OwnedByOther(troll.Id));
                Check(Events.Since(Trigger.Poison) < prevEv && Time.time - prevExpected < 10f, "serpent keeper net: Poison event credited here by the owner after " + calmSearch + " blow(s), " + Events.Since(Trigger.Poison).ToString("0.#") + " s ago (expected recent)");
                // Know the Antidote: sent by the owner, shown here
                Check(SerpentKeeper.Played[6] > playedAfter, "serpent keeper net: Know the Antidote sign sent by the owner and shown here " + (SerpentKeeper.Played[6] - playedAfter) + " time(s) (expected 1+)");
                // the indicator (mirror particle and halo) at the owner, and our poison ticking from there
                bool sawMark = false; bool sawTick = false; float sawGlow = 0f;
                // Polls every 0.1 s for up to 3 s; the same pattern checks that the poison is
                // ticking just below.
                for (float t = 0; t < 3f && !sawMark; t += 0.1f) { sawMark = AilmentMirror.Has(victim, 1); if (!sawMark) yield return W(0.1f); }
                AilmentMirror.Of(victim, out int mirroredStacks);
                Check(sawMark, "serpent keeper net: the troll's poison indicator from its owner shows here " + sawMark + " (" + mirroredStacks + " poison stack(s) mirrored)");
                for (float t = 0; t < 3f && !sawTick; t += 0.1f) { sawTick = SerpentKeeper.PoisonTicking(victim); if (!sawTick) yield return W(0.1f); }
                // Keeps the largest glow seen within 7 s, so a halo that peaks and fades still
                // counts.
                for (float t = 0; t < 7f && sawGlow <= 0.1f; t += 0.1f) { sawGlow = Mathf.Max(sawGlow, victim != null ? SerpentKeeper.Marks(victim, AilmentGauges.Kind.Poison).Glow : 0f); if (sawGlow <= 0.1f) yield return W(0.1f); }
                Check(sawTick && sawGlow > 0.1f, "serpent keeper net: our poison ticking at the owner (seen here) " + sawTick + ", Quiet Fever halo from the owner " + sawGlow.ToString("0.##") + " (expected True, growing)");
                // a manual hit here is not yours either: no local Quiet Fever growth
                if (victim != null && !victim.IsDead()) { yield return Swing(victim); }
                // glowHere starts at 1 so the loop runs at least once; it waits up to 3 s for the
                // halo to fall below 0.1.
                float glowHere = 1f;
                for (float t = 0; t < 3f && glowHere >= 0.1f; t += 0.1f) { glowHere = victim != null ? SerpentKeeper.Marks(victim, AilmentGauges.Kind.Poison).Glow : 0f; if (glowHere >= 0.1f) yield return W(0.1f); }
                Check(glowHere < 0.1f, "serpent keeper net: halo after this client's manual hit " + glowHere.ToString("0.##") + " (expected 0: the owner saw the hit as manual)");
                // troll_alive is true when the victim is null or dead, so the Check passes if the
                // troll died or is still the other client's.
                bool troll_alive = victim == null || victim.IsDead();
                Check(troll_alive || NetQA.OwnedByOther(troll.Id), "serpent keeper net: troll still the other client's (" + NetQA.OwnerOf(troll.Id) + ") or killed by the poison (" + troll_alive + ")");
            }

            // ---------------- brood routed to the owner ----------------
            var hound = new NetQAResult();
            var neighbour = new NetQAResult();
            // the kill test runs where no creature stands within 12 m
            Vector3 spot = p.transform.position; bool found = false;
            // Tries 8 directions 45° apart at each radius in turn; 144 is 12 m squared. If no spot
            // is free, spot stays at the player's position and the log says so.
            foreach (float radius in new float[] { ArenaRadius, 32f, 42f })
            {
                for (int i = 0; i < 8 && !found; i++)
                {
                    Vector3 at = p.transform.position + Quaternion.AngleAxis(i * 45f, Vector3.up) * fwd * radius;
                    // Snaps the candidate to the ground height when the zone system can give one.
                    if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out float gh)) at.y = gh;
                    bool crowded = false;
                    foreach (Character c in Character.GetAllCharacters()) if (c != null && !c.IsPlayer() && !c.IsDead() && (c.transform.position - at).sqrMagnitude < 144f) { crowded = true; break; }
                    if (!crowded) { spot = at; found = true; }
                }
                if (found) break;
            }
            Line("  serpent keeper net: kill test moved to " + spot.ToString("F0") + " (" + (found ? "no creature within 12 m" : "no empty spot found") + ")");
            p.TeleportTo(spot + Vector3.up * 0.5f, p.transform.rotation, false);
            // Waits up to 10 s while the teleport lasts, then 1.5 s more to settle before
            // spawning.
            for (float t = 0; t < 10f && p.IsTeleporting(); t += 0.25f) yield return W(0.25f);
            yield return W(1.5f);
            yield return NetQA.Spawn("Greyling", p.transform.position - fwd * 1.6f, false, 200, hound, 15);
            // The neighbour stands 5 m to the side of the victim, which stands 1.6 m behind the
            // player.
            yield return NetQA.Spawn("Greyling", p.transform.position - fwd * 1.6f + Vector3.Cross(Vector3.up, fwd) * 5f, false, 500, neighbour, 15);
            Character greyling = FindCharacter(hound.Id);
            Character other = FindCharacter(neighbour.Id);
            Check(greyling != null && other != null && NetQA.OwnedByOther(hound.Id) && NetQA.OwnedByOther(neighbour.Id), "serpent keeper net: victim and neighbour owned by the other client (" + NetQA.OwnerOf(hound.Id) + ", " + NetQA.OwnerOf(neighbour.Id) + ")");
            if (greyling != null && other != null)
            {
                yield return NetQA.Inspect(neighbour.Id, far);
                float otherHp0 = far.Hp; playedAfter = SerpentKeeper.Played[11];
                // ClearCharge empties the held charge so the later check counts only this fight.
                // sawStream turns true once the last Poison event's time, Time.time minus Since,
                // is after since.
                SerpentKeeper.ClearCharge(); float since = Time.time; bool sawStream = false;
                for (int swing = 0; swing < 3 && !sawStream && greyling != null && !greyling.IsDead(); swing++)
                {
                    yield return Swing(greyling);
                    for (float t = 0; t < 2f && !sawStream; t += 0.1f) { sawStream = Time.time - Events.Since(Trigger.Poison) > since; if (!sawStream) yield return W(0.1f); }
                }
                Check(sawStream, "serpent keeper net: the Greyling poisoned by our blow at its owner (Poison event here " + Events.Since(Trigger.Poison).ToString("0.#") + " s ago)");
                // Up to 12 more blows; each reads the victim's health at its owner first and stops
                // once it reports zero or less.
                for (int swing = 0; swing < 12 && greyling != null && !greyling.IsDead(); swing++)
                {
                    yield return NetQA.Inspect(hound.Id, far);
                    SelfTest.Line("    swing " + (swing + 1) + ": victim health at its owner " + far.Hp.ToString("0"));
                    if (far.Hp <= 0f) break;
                    yield return Swing(greyling);
                    yield return W(0.4f);
                }
                // Gives the owner 2 s to send the charge and stream back before they are checked.
                yield return W(2f);
                Check(SerpentKeeper.HeldCharge > 0.01f, "serpent keeper net: gathered charge sent here by the owner " + SerpentKeeper.HeldCharge.ToString("0.##") + " (expected > 0)");
                Check(SerpentKeeper.Played[11] > playedAfter, "serpent keeper net: brood stream from the owner shown here " + (SerpentKeeper.Played[11] - playedAfter) + " time(s) (expected 1+)");
                // the creature nearest the victim should be the neighbour
                Character nearest = null; float nd = float.MaxValue;
                // Distances are measured from the Greyling, or from the player if it is gone; the
                // result is only logged, not checked.
                foreach (Character c in Character.GetAllCharacters()) if (c != null && c != greyling && !c.IsPlayer() && !c.IsDead()) { float d = (c.transform.position - (greyling != null ? greyling.transform.position : p.transform.position)).sqrMagnitude; if (d < nd) { nd = d; nearest = c; } }
                SelfTest.Line("    nearest creature to the victim: " + (nearest == other ? "our neighbour" : nearest != null ? nearest.m_name + " (not ours)" : AgNone) + " at " + Mathf.Sqrt(nd).ToString("0.#") + " m");
                // the neighbour lost health as well, at its own client
                prevEv = otherHp0;
                // Polls every 0.5 s for up to 8 s until the neighbour's health falls below its
                // first reading; readings of zero or less are not stored.
                for (float t = 0; t < 8f && prevEv >= otherHp0; t += 0.5f)
                {
                    yield return W(0.5f);
                    yield return NetQA.Inspect(neighbour.Id, far);
                    if (far.Hp > 0f) prevEv = far.Hp;
                }
                Check(otherHp0 > 0f && prevEv < otherHp0 && NetQA.OwnedByOther(neighbour.Id), "serpent keeper net: the neighbour poisoned by the brood at its owner " + otherHp0.ToString("0") + " -> " + prevEv.ToString("0") + ", still the other client's " + NetQA.OwnedByOther(neighbour.Id));
            }
            // a charge routed through the session comes back to this client
            SerpentKeeper.SendChargeRouted(ZDOMan.GetSessionID(), 0.3f); yield return W(1f);
            Check(SerpentKeeper.HeldCharge >= 0.29f, "serpent keeper net: routed charge held " + SerpentKeeper.HeldCharge.ToString("0.##") + " (expected 0.3+)");
            Clear(p); Rows();
            Line("  netasc serpent keeper: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());

            // Counts and prints each failed check without stopping the run, so one run reports
            // every problem.
            void Check(bool ok, string what)
            {
                if (ok) return;
                bad++;
                Line("  FAIL " + what);
            }

            // Skips dead or missing targets, turns the player flat toward the target (the length
            // guard avoids looking along a zero vector), waits until 1 s has passed since the last
            // attack, then attacks and waits 0.8 s.
            IEnumerator Swing(Character target)
            {
                if (target == null || target.IsDead()) yield break;
                Vector3 to = target.transform.position - p.transform.position; to.y = 0f;
                if (to.sqrMagnitude > 0.01f) p.transform.rotation = Quaternion.LookRotation(to);
                while (Time.time - lastSwing < 1f) yield return null;
                lastSwing = Time.time;
                p.StartAttack(target, false);
                yield return W(0.8f);
            }
        }
    }
}
