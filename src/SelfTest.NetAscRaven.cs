/*
 * Runs a two-client check of the raven features as a coroutine. It clears mods, goes to the arena
 * and waits for a helper client, then grants a raven mod set and spawns two Greylings that the
 * helper must own. After that it compares local counters with the notes that NetQA.Inspect returns
 * from the helper. The steps run in a fixed order: idle flock and veil bar visibility, then crit
 * pluck and splash damage, then a flock-form charge and its visibility. The static switches
 * RavenPool.TestOn and RavenForm.TestHold stay set for the whole run and are reset in the finally
 * block.
 */
using System;
using System.Collections;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Two clients side by side: the flock, its veil bar, the crit plucks and the flock
        // form are driven at this client (A) and read back off the helper client (B).
        private static IEnumerator NetAscRavenStep(Player p)
        {
            // ErrStop is called on both the early exit and the normal end, so every path that
            // starts here reports its errors.
            ErrStart();
            Tally tally = new Tally();
            // Tally is a struct assigned field by field; Check takes it by ref, so every failure
            // raises the same bad count.
            tally.bad = 0;
            Clear(p);
            // An empty row set removes any mods left from earlier steps before this one starts.
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            p.SetGodMode(true);
            NetQAResult helper = new NetQAResult();
            // Waits up to 120 seconds for the helper; the outcome lands in helper.Answered.
            yield return NetQA.Find(p, helper, 120f);
            Check(helper.Answered, "a second client (nethelper) stands next to this one", ref tally);
            // With no helper nothing can be read back, so the step reports and stops; the test
            // switches are not yet set, so there is nothing to undo.
            if (!helper.Answered)
            {
                Line("  netasc raven: " + tally.bad + " problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            PassiveTree.Ravens.RavenPool.TestOn = true;
            try
            {
                Rows(new Mod[]
                {
                    new Mod(Stat.Limit, 4f, false) { Form = Form.Flat },
                    new Mod(Stat.RavensVeil, 1f, false),
                    new Mod(Stat.VeilAsShield, 1f, false),
                    new Mod(Stat.ShieldFlat, 100f, false) { Form = Form.Flat },
                    new Mod(Stat.PeckOnYourHits, 1f, false),
                    new Mod(Stat.PeckSplash, 1f, false),
                    new Mod(Stat.CritChance, 1f, false) { Form = Form.Flat },
                    new Mod(Stat.MaxEitrFlat, 400f, false) { Form = Form.Flat },
                    new Mod(Stat.FlockFormGreater, 1f, false),
                });
                // A 4 second pause before spawning.
                yield return W(4f);

                // Zeroing y before Normalize keeps spawns level at exactly 2.5 m, e.g. forward (0,
                // 0.6, 0.8) becomes (0, 0, 1).
                Vector3 ahead = p.transform.forward;
                ahead.y = 0f;
                ahead.Normalize();
                NetQAResult first = new NetQAResult();
                NetQAResult second = new NetQAResult();
                yield return NetQA.Spawn("Greyling", p.transform.position + ahead * 2.5f, false, 6000f, first, 15f, 0f, true, true, false);
                // Cross(up, ahead) is the horizontal right vector, so the second Greyling stands
                // ArenaFlat to the side of the first.
                yield return NetQA.Spawn("Greyling", p.transform.position + ahead * 2.5f + Vector3.Cross(Vector3.up, ahead) * ArenaFlat, false, 6000f, second, 15f, 0f, true, true, false);
                yield return W(1f);

                Character a = CharacterOf(first.Id);
                Character b = CharacterOf(second.Id);
                // Both must exist and belong to the helper, otherwise the damage checks below
                // would only measure local enemies.
                Check(a != null && b != null && NetQA.OwnedByOther(first.Id) && NetQA.OwnedByOther(second.Id),
                    string.Format("two Greylings owned by the other client ({0}, {1}, helper {2})", NetQA.OwnerOf(first.Id), NetQA.OwnerOf(second.Id), NetQA.Peer), ref tally);

                NetQAResult seen = new NetQAResult();
                yield return NetQA.Inspect(first.Id, seen, 5f);
                // Idle is only printed; the pass rule compares the helper's count with Shown(p).
                int idle = PassiveTree.Ravens.RavenPool.Idle;
                // NoteInt reads the number after a label in the helper's note text.
                int others = NoteInt(seen.Note, "others' idle ");
                Check(others > 0 && others == PassiveTree.Ravens.RavenPool.Shown(p),
                    string.Format("B sees the idle flock over A: {0} (A's own {1}, idle {2}), birds at B {3}",
                        others, PassiveTree.Ravens.RavenPool.Shown(p), idle, NoteInt(seen.Note, "birds ")), ref tally);
                Check(PassiveTree.UI.RavensVeilBar.Alive && seen.Note.Contains("veil bar False"),
                    string.Format("the veil bar at A {0}, at B none ({1})", PassiveTree.UI.RavensVeilBar.Alive,
                        seen.Note.Contains("veil bar False") ? AgNone : "SHOWN"), ref tally);

                if (a != null && b != null)
                {
                    StatSet stats = Progress.Current.Stats;
                    // Twelve Peck.Add calls on the first Greyling come before the crit hit; the
                    // pluck check expects exactly one more OwnPlucks from that single hit.
                    for (int h = 0; h < 12; h++)
                        PassiveTree.Ravens.RavenPool.Peck.Add(a, HitTag.Raven, stats);
                    // Health before the hit is read at the helper, because both Greylings are
                    // owned there.
                    NetQAResult firstBefore = new NetQAResult();
                    yield return NetQA.Inspect(first.Id, firstBefore, 5f);
                    NetQAResult secondBefore = new NetQAResult();
                    yield return NetQA.Inspect(second.Id, secondBefore, 5f);

                    // Counters are captured now so the checks compare differences rather than
                    // totals.
                    int plucks = PassiveTree.Ravens.RavenPool.Peck.OwnPlucks;
                    int splashes = PassiveTree.Ravens.RavenPool.Peck.Splashes;
                    HitData hit = new HitData();
                    hit.m_damage.m_slash = 40f;
                    hit.m_point = a.GetCenterPoint();
                    hit.m_dir = (a.transform.position - p.transform.position).normalized;
                    hit.SetAttacker(p);
                    // The hit is recorded with CriticalHits before Damage, so it is already known
                    // when the hit lands.
                    CriticalHits.Remember(hit, 1f, false);
                    a.Damage(hit);
                    yield return W(ArenaFlat);

                    NetQAResult firstAfter = new NetQAResult();
                    yield return NetQA.Inspect(first.Id, firstAfter, 5f);
                    NetQAResult secondAfter = new NetQAResult();
                    yield return NetQA.Inspect(second.Id, secondAfter, 5f);

                    // Passes only for a rise of exactly one pluck together with a health drop seen
                    // at the helper.
                    Check(PassiveTree.Ravens.RavenPool.Peck.OwnPlucks == plucks + 1 && firstAfter.Hp < firstBefore.Hp,
                        string.Format("A's crit plucks Pecked on B's Greyling: plucks +{0}, its health at B {1:0} -> {2:0}",
                            PassiveTree.Ravens.RavenPool.Peck.OwnPlucks - plucks, firstBefore.Hp, firstAfter.Hp), ref tally);
                    // The untouched second Greyling must lose health, and Splashes must rise.
                    Check(PassiveTree.Ravens.RavenPool.Peck.Splashes > splashes && secondAfter.Hp < secondBefore.Hp,
                        string.Format("the pluck's splash reaches the other one: splashes +{0}, its health at B {1:0} -> {2:0}",
                            PassiveTree.Ravens.RavenPool.Peck.Splashes - splashes, secondBefore.Hp, secondAfter.Hp), ref tally);
                    Check(NoteInt(secondAfter.Note, "feathers ") > 0,
                        string.Format("B saw the feather ring: {0} (pluck look {1})", NoteInt(secondAfter.Note, "feathers "), NoteInt(secondAfter.Note, "pluck ")), ref tally);
                }

                // The 400 eitr added after the gem is deployed matches the MaxEitrFlat 400 granted
                // above.
                PassiveTree.Gems.GemGrants.Deploy(PassiveTree.Gems.GemCatalog.Find("granted-raven-form-greater"));
                p.AddEitr(400f);
                yield return W(0.5f);
                PassiveTree.Ravens.RavenForm.TestHold = true;
                yield return W(1f);

                if (a != null)
                {
                    Vector3 from = p.transform.position;
                    Vector3 target = a.transform.position;
                    Vector3 toward = target - from;
                    toward.y = 0f;
                    toward.Normalize();
                    PlayerController controller = p.GetComponent<PlayerController>();
                    // The controller is re-enabled only if it was on at the start.
                    bool wasEnabled = controller != null && controller.enabled;
                    NetQAResult before = new NetQAResult();
                    yield return NetQA.Inspect(first.Id, before, 5f);
                    int torn = PassiveTree.Ravens.RavenForm.Torn;
                    try
                    {
                        // With the controller off, only SetMoveDir steers the player during the
                        // charge.
                        if (wasEnabled) controller.enabled = false;
                        float until = Time.time + 2.5f;
                        // Stops after 2.5 s or once the player is 1 m past the target along
                        // toward; starting 2.5 m short means 3.5 m of travel.
                        while (Time.time < until && Vector3.Dot(p.transform.position - target, toward) < 1f)
                        {
                            p.SetMoveDir(toward);
                            yield return new WaitForFixedUpdate();
                        }
                    }
                    finally
                    {
                        // Movement stops and the controller comes back even if the loop is left by
                        // an exception.
                        p.SetMoveDir(Vector3.zero);
                        if (wasEnabled) controller.enabled = true;
                    }
                    NetQAResult after = new NetQAResult();
                    yield return NetQA.Inspect(first.Id, after, 5f);
                    // The 0.8 m threshold is below the loop's 1 m goal, so a charge that stops
                    // slightly short still counts as crossing.
                    Check(Vector3.Dot(p.transform.position - target, toward) >= 0.8f && PassiveTree.Ravens.RavenForm.Torn > torn && after.Hp < before.Hp,
                        string.Format("crossed B's enemy, torn {0}, health at B {1} -> {2}", PassiveTree.Ravens.RavenForm.Torn - torn, before.Hp, after.Hp), ref tally);
                }

                // Inspected while TestHold is still true, so the helper reports the form as
                // active.
                NetQAResult form = new NetQAResult();
                yield return NetQA.Inspect(first.Id, form, 5f);
                // Read before TestHold is cleared so it reflects the held form.
                bool formOn = PassiveTree.Ravens.RavenForm.On;
                PassiveTree.Ravens.RavenForm.TestHold = false;
                // A 0.6 s pause after releasing the hold.
                yield return W(0.6f);
                Check(formOn && form.Note.Contains("others in form True"),
                    string.Format("flock form at A {0}, B sees it {1} (hide looks {2}, flight {3})",
                        formOn, form.Note.Contains("others in form True"), NoteInt(form.Note, "hide "), NoteInt(form.Note, "flight ")), ref tally);
            }
            finally
            {
                // Runs even when a check throws, so later steps start with both switches off.
                PassiveTree.Ravens.RavenPool.TestOn = false;
                PassiveTree.Ravens.RavenForm.TestHold = false;
            }
            // Strips the raven mods so they do not leak into the next step.
            Rows(Array.Empty<Mod>());
            Line(string.Format("  netasc raven: {0} problem(s)", tally.bad));
            Line("  errors: " + ErrStop());
        }
    }
}
