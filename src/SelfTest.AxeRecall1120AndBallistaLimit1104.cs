/*
 * Two coroutine test steps drive a live player through scripted actions and end by printing one
 * summary line each, built from acBad, which is zeroed at the start of each step. The axe step
 * swaps in a test gem board and throws the wielded axe through two spawned foes. It then polls
 * RecallThrow and ThrownFlight state in loops with time limits. A finally block puts back the
 * board, the controller and any flights still out. The ballista step reads ikp() under five
 * modifier sets, checks the build-menu text and hammer tags, then places three pieces and checks
 * that only the two newest remain; FindBone serves the axe step by searching the player's
 * skeleton.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>
        /// Depth-first search that returns the first transform named name in pre-order, starting
        /// with t itself, or null when no descendant matches.
        /// </summary>
        private static Transform FindBone(Transform t, string name) {
            if (t.name == name) {
                return t;
            }
            // Children are searched in index order and each subtree is finished before the next
            // starts, so a deep match under child 0 wins over a direct match at child 1.
            for (int i = 0; i < t.childCount; i++) {
                Transform f = FindBone(t.GetChild(i), name);
                if (f != null) {
                    return f;
                }
            }
            return null;
        }

        // The recall throw. The axe is thrown through two foes and lies where it stops. It is
        // called back for eitr, and it falls when the eitr runs out. It returns by itself when
        // walked up to. With a shield, holding block calls it rather than blocking. Extra
        // projectiles fan out ethereal copies beside it.
        private static IEnumerator AxeRecall1120Step(Player p) {
            ErrStart();
            // acBad is zeroed here so the summary line at the end counts only this step's
            // failures.
            acBad = 0;
            Clear(p);
            // This maximum-eitr row is passed again alongside ExtraProjectiles further down, so it
            // holds for the whole step.
            Rows(new[] {new Mod(Stat.MaxEitrFlat, 200)});
            p.SetGodMode(true);
            yield return ToArena(p);
            // The test board replaces the player's own for this step and is restored after.
            string keepBoard = GemPlayer.Raw;
            // The foes are declared outside the try so the finally can hand them to GbKill even
            // when the step ends early.
            Character f1 = null, f2 = null;
            try {
            // Every TestSet is followed by Invalidate and SchemeChanged, here and in the finally,
            // in the same order.
            GemPlayer.TestSet(GbBoard((GbAt(0, 0).Id, "tech-axe-throw")));
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            yield return W(0.5f);
            // Stats are read after the half-second wait, so they come from the test board just
            // set.
            StatSet s = Progress.Current.Stats;
            ItemDrop.ItemData axe = Give(p, "AxeBronze");
            yield return Wield(p, axe, 4f);
            // AltAttacks is refreshed after the axe is wielded; the next check expects the axe's
            // attack to come from RecallThrow.Provider and be a projectile.
            AltAttacks.Refresh();
            yield return W(0.2f);
            Ac(RecallThrow.Applies(axe, s) && AltAttacks.MadeBy(axe.m_shared.m_attack) == RecallThrow.Provider
                && axe.m_shared.m_attack.m_attackType == Attack.AttackType.Projectile,
               $"the axe's attack is the recall throw: {AltAttacks.MadeBy(axe.m_shared.m_attack)?.Id} {axe.m_shared.m_attack.m_attackType}");

            // Two foes a few metres along a clear bearing, so the thrown axe crosses both.
            Vector3 fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
            // Up to 16 bearings 22.5° apart make one full turn (i = 4 is 90° left of the facing);
            // the first whose 20 m ray at ArenaFlat height hits nothing in RecallThrow.Solids is
            // kept, and if every ray hits, fwd stays the original facing.
            for (int i = 0; i < 16; i++) {
                Vector3 bearing = Quaternion.AngleAxis(22.5f * i, Vector3.up) * fwd;
                if (!Physics.Raycast(p.transform.position + Vector3.up * ArenaFlat, bearing, 20f,
                        RecallThrow.Solids)) {
                    fwd = bearing;
                    break;
                }
            }
            // Both the body rotation and the look direction are set, and a short wait follows
            // before the foes are placed.
            p.transform.rotation = Quaternion.LookRotation(fwd);
            p.SetLookDir(fwd, 0f);
            yield return W(0.2f);
            // The foes stand 4 m and 7 m along the chosen bearing, so one flight line can reach
            // both.
            f1 = ArFoe(p, fwd, 4f);
            f2 = ArFoe(p, fwd, 7f);
            yield return W(0.6f);
            // Health is sampled after the foes settle; a missing foe counts as 0, so the pierce
            // check below fails for it.
            float h1 = f1 != null ? f1.GetHealth() : 0f, h2 = f2 != null ? f2.GetHealth() : 0f;
            // Six degrees off the bearing the foes are on, so the line crosses both.
            p.SetLookDir(Quaternion.AngleAxis(6f, Vector3.Cross(Vector3.up, fwd)) * fwd, 0f);
            p.AddEitr(300f);
            p.StartAttack(null, false);
            ThrownFlight main = null;
            float t0 = Time.time;
            // Polls every frame for up to 2 s until RecallThrow reports the player's main flight.
            while (main == null && Time.time - t0 < 2f) { main = RecallThrow.Main(p); yield return null; }
            // A good throw has the flight flagged as recall, the axe's slot locked, and the axe
            // out of the hand.
            Ac(main != null && main.IsRecall && ThrownSlots.Locked(axe) && !p.IsItemEquiped(axe),
               $"thrown: flight {main != null}, cell held {ThrownSlots.Locked(axe)}, axe in hand {p.IsItemEquiped(axe)}");
            Snap("axe-flight");
            // Without a flight the rest cannot run; yield break still runs the finally, which
            // restores the board and removes the foes.
            if (main == null) {
                Clear(p);
                Rows(Array.Empty<Mod>());
                Line($"  axerecall1120: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
                yield break;
            }
            // The fall is measured over a quarter of a second of flight.
            float y0 = main.transform.position.y;
            yield return W(0.25f);
            // Positive drop means the axe lost height; the check below allows under 0.6 m in 0.25
            // s.
            float drop = y0 - main.transform.position.y;
            t0 = Time.time;
            // main can turn null here, so every later check on it guards for null.
            while (main != null && !main.Lying && Time.time - t0 < 4f) { yield return null; }
            Ac(main != null && main.Lying, "it flew and stuck: state " + main?.RecallState);
            Ac(f1 != null && f2 != null && f1.GetHealth() < h1 && f2.GetHealth() < h2,
               $"it pierced both enemies on the way: {h1 - (f1?.GetHealth() ?? 0f):0} and {h2 - (f2?.GetHealth() ?? 0f):0} damage");
            Ac(drop < 0.6f, $"no fall in flight: {drop:0.00} m lower after 0.25 s (aimed 6° down)");

            // The owner sees it: outlined and labelled.
            yield return W(0.2f);
            RecallMarker mk = main?.GetComponent<RecallMarker>();
            // The label must end in "m", and the outline must be on.
            Ac(mk != null && mk.Outlined && mk.Label.EndsWith("m"), $"the owner sees it: outline {mk?.Outlined}, label '{mk?.Label}'");

            // The call costs eitr and brings it back through both foes into the hand and the
            // cell. The right arm reaches for the weapon while it is called.
            float e0 = p.GetEitr();
            // RecallHits is read before the call so that only the hits made on the way back are
            // counted.
            int hits0 = ThrownFlight.RecallHits;
            h1 = f1 != null ? f1.GetHealth() : 0f; h2 = f2 != null ? f2.GetHealth() : 0f;
            // TestHold is set for each call and cleared right after it; the finally clears it
            // again.
            RecallThrow.TestHold = true;
            t0 = Time.time;
            bool armShot = false;
            float armAngle = -1f, armWeight = 0f;
            // Waits up to 5 s for the axe to reach the hand; once, after ArenaBumpsMax, it takes a
            // snapshot and waits for the end of the frame so the arm pose is read after animation.
            while (!p.IsItemEquiped(axe) && Time.time - t0 < 5f) {
                if (!armShot && Time.time - t0 > ArenaBumpsMax) {
                    armShot = true;
                    Snap("axe-call-arm");
                    yield return new WaitForEndOfFrame();
                    RecallReach wr = p.GetComponent<RecallReach>();
                    armWeight = wr != null ? wr.Weight : 0f;
                    // Shoulder to hand against the facing: the arm is extended.
                    Transform arm = FindBone(p.m_visual.transform, "RightArm");
                    Transform hand = FindBone(p.m_visual.transform, "RightHand");
                    if (arm != null && hand != null) {
                        // The angle between shoulder-to-hand and the body's facing must come out
                        // under 30°, and armAngle stays -1 if either bone is missing, which fails
                        // the check.
                        armAngle = Vector3.Angle(hand.position - arm.position, p.transform.forward);
                    }
                } else {
                    yield return null;
                }
            }
            RecallThrow.TestHold = false;
            Ac(armAngle >= 0f && armAngle < 30f && armWeight > LumShare,
               $"calling, the right arm reaches straight ahead: shoulder-to-hand {armAngle:0}° off forward, bend weight {armWeight:0.##}");
            Ac(p.IsItemEquiped(axe) && p.m_rightItem == axe && !ThrownSlots.Locked(axe)
               && RecallThrow.Main(p) == null,
               $"called back into the right hand: equipped {p.IsItemEquiped(axe)}, right {p.m_rightItem?.m_shared.m_name}, cell free {!ThrownSlots.Locked(axe)}");
            // The call must cost more than half a point of eitr.
            Ac(e0 - p.GetEitr() > 0.5f, $"the call cost eitr: {e0:0.#} -> {p.GetEitr():0.#}");
            // At least two new hits, together with lower health on both foes, show the axe passed
            // back through them.
            Ac(ThrownFlight.RecallHits - hits0 >= 2 && f1 != null && f2 != null && f1.GetHealth() < h1 && f2.GetHealth() < h2,
               $"on the way back it hit both again ({ThrownFlight.RecallHits - hits0} hits)");

            // A second throw, called until the eitr runs out: it falls and lies. Walking up to it
            // brings it back for no eitr.
            yield return W(0.5f);
            p.StartAttack(null, false);
            t0 = Time.time; main = null;
            // main is re-read every frame until the new flight lies, for up to 4 s.
            while ((main == null || !main.Lying) && Time.time - t0 < 4f) { main = RecallThrow.Main(p); yield return null; }
            RecallThrow.TestHold = true;
            t0 = Time.time;
            while (!RecallThrow.Channeling && Time.time - t0 < 1f) yield return null;
            // Drains the current eitr plus one, divided by Game.m_eitrRate with a floor of 0.01 so
            // a zero rate cannot divide by zero; with 250 eitr at rate 1 this passes 251.
            p.UseEitr((p.GetEitr() + 1f) / Mathf.Max(0.01f, Game.m_eitrRate));
            t0 = Time.time;
            while (main != null && !main.Falling && !main.Lying && Time.time - t0 < 2f) { yield return null; }
            // fell is taken while the hold is still on; a fall that ends in the hand would not
            // count.
            bool fell = main != null && (main.Falling || main.Lying) && !p.IsItemEquiped(axe);
            RecallThrow.TestHold = false;
            t0 = Time.time;
            while (main != null && !main.Lying && Time.time - t0 < 4f) { yield return null; }
            Ac(fell && main != null && main.Lying && !RecallThrow.Channeling,
               $"out of eitr it fell and lies: {main?.RecallState}, eitr {p.GetEitr():0.#}");

            // A hold of ArenaBumpsMax with no eitr must leave the axe lying.
            RecallThrow.TestHold = true;
            yield return W(ArenaBumpsMax);
            RecallThrow.TestHold = false;
            Ac(main != null && main.Lying, "no eitr to start: a press does not lift it");
            Ac(main != null && main.Lying && !main.Sucked, $"far from it ({(main != null ? Vector3.Distance(main.transform.position, p.transform.position) : 0f):0.#} m) it lies");
            // Within pickup range it is pulled back for no eitr, into the right hand, its slot cleared.
            if (main != null) {
                // The target point is on the line from the axe to the player, half of PickupRange
                // from the axe; with a range of 4 it is 2 m away, and its height is set to the
                // ground there.
                Vector3 near = main.transform.position + (p.transform.position - main.transform.position).normalized * (RecallThrow.PickupRange * 0.5f);
                near.y = CreatureGround(near);
                Move(p, near);
            }
            bool sucked = false;
            float e1 = p.GetEitr();
            t0 = Time.time;
            // sucked is latched with |= because that state may last only a few frames before the
            // axe is equipped.
            while (!p.IsItemEquiped(axe) && Time.time - t0 < 4f) { sucked |= main != null && main.Sucked; yield return null; }
            // The eitr may not drop by more than 0.01 while the axe comes back on its own.
            Ac(sucked && p.IsItemEquiped(axe) && !ThrownSlots.Locked(axe) && p.GetEitr() >= e1 - 0.01f,
               $"walked up to it: it flew back into the hand by itself, for no eitr ({e1:0.#} -> {p.GetEitr():0.#}; sucked {sucked}, in hand {p.IsItemEquiped(axe)}, slot locked {ThrownSlots.Locked(axe)}, state {main?.RecallState}, {(main != null ? Vector3.Distance(main.transform.position, p.transform.position) : -1f):0.0} m, height {(main != null ? main.transform.position.y - p.transform.position.y : 0f):0.0} m, ground under it {(main != null ? main.transform.position.y - CreatureGround(main.transform.position) : 0f):0.0} m)");

            // With a shield in the other hand the axe still throws, and the shield stays: a
            // recall press over a shield is a call, never a block, and it puts nothing away.
            ItemDrop.ItemData shield = Give(p, "ShieldWood");
            yield return Wield(p, shield, 4f);
            yield return W(1f);
            p.AddEitr(300f);
            t0 = Time.time; main = null;
            // StartAttack is reissued every 0.1 s, but only while no attack is running, until a
            // flight appears or 3 s pass.
            while (main == null && Time.time - t0 < 3f) {
                if (!p.InAttack()) p.StartAttack(null, false);
                main = RecallThrow.Main(p);
                yield return W(0.1f);
            }
            Ac(main != null && p.IsItemEquiped(shield),
               $"thrown with a shield in the other hand: {main != null}");
            yield return W(ArenaBumpsMax);
            // The player's controller is switched off so only the test's input reaches the player:
            // holding block while the axe is away calls it back instead of blocking.
            PlayerController pc = p.GetComponent<PlayerController>();
            if (pc != null) pc.enabled = false;
            bool blocked = false, called = false;
            // The same controls are given every physics step for at most 60 steps, or until the
            // axe is back; blocked and called are latched so a single frame of either counts.
            for (int i = 0; i < 60 && !p.IsItemEquiped(axe); i++) {
                p.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false, false);
                blocked |= p.IsBlocking();
                called |= RecallThrow.Channeling;
                yield return new WaitForFixedUpdate();
            }
            Ac(called && !blocked && p.IsItemEquiped(axe) && p.IsItemEquiped(shield),
               $"block with a shield while the axe is away is the call: called {called}, blocked {blocked}, axe back {p.IsItemEquiped(axe)}, shield kept {p.IsItemEquiped(shield)}");
            // Held block with the axe back in hand blocks again.
            bool blocksNow = false;
            // Here controls are set before the wait and blocking is read after it, over 20 steps.
            for (int i = 0; i < 20; i++) {
                p.SetControls(Vector3.zero, false, false, false, false, true, true, false, false, false, false, false);
                yield return new WaitForFixedUpdate();
                blocksNow |= p.IsBlocking();
            }
            // The controller is turned back on here and again in the finally, in case the step
            // stops before this point.
            if (pc != null) pc.enabled = true;
            Ac(blocksNow, "with the axe in hand block is block again");
            p.UnequipItem(shield, false);
            yield return W(ArenaBumpsMax);

            // Two extra projectiles: two ethereal copies fly beside the real axe in a fan, each
            // dealing a share of its damage.
            Rows(new[] {new Mod(Stat.MaxEitrFlat, 200), new Mod(Stat.ExtraProjectiles, 2)});
            yield return W(ArenaBumpsMax);
            p.AddEitr(300f);
            // Ethereal.Made is a running count; the difference from this baseline must be exactly
            // 2.
            int made0 = Ethereal.Made;
            t0 = Time.time;
            while (RecallThrow.Main(p) == null && Time.time - t0 < 3f) {
                if (!p.InAttack()) p.StartAttack(null, false);
                yield return W(0.1f);
            }
            yield return W(0.15f);
            List<ThrownFlight> fr = RecallThrow.Of(p).ToList();
            main = RecallThrow.Main(p);
            // Copies are the flights that carry no item; the real axe is the one RecallThrow.Main
            // returns.
            var copies = fr.Where(f => !f.CarriesItem).ToList();
            float realDmg = main != null ? main.Projectile.m_damage.GetTotalDamage() : 0f;
            float copyDmg = copies.Count > 0 ? copies[0].Projectile.m_damage.GetTotalDamage() : 0f;
            // Damage and angle are taken from the first copy only, with 0 when there is no copy or
            // no main flight.
            float offAngle = copies.Count > 0 && main != null ? Vector3.Angle(copies[0].Projectile.m_vel, main.Projectile.m_vel) : 0f;
            Ac(copies.Count == 2 && Ethereal.Made - made0 == 2 && copies.All(c => Ethereal.Is(c.Projectile))
               && !Ethereal.Is(main?.Projectile),
               $"two ethereal copies beside the real axe: copies {copies.Count}, made {Ethereal.Made - made0}");
            // The ratio must be within 0.05 of DamageShare; with a share of 0.5 and 40 axe damage,
            // a copy of 20 passes and one of 23 fails.
            Ac(realDmg > 0f && Mathf.Abs(copyDmg / realDmg - Ethereal.DamageShare) < 0.05f,
               $"a copy deals {Ethereal.DamageShare} of the axe's damage: {copyDmg:0.#} / {realDmg:0.#}");
            Ac(offAngle > Ethereal.FanStep * 0.5f, $"they fly in a fan: {offAngle:0.#}° off the axe");

            // They come back with the axe and are gone without being stowed.
            t0 = Time.time;
            while (main != null && !main.Lying && Time.time - t0 < 4f) { yield return null; }
            RecallThrow.TestHold = true;
            t0 = Time.time;
            // Waits up to 8 s, holding the call, until no flight of the player remains.
            while (RecallThrow.Of(p).Any() && Time.time - t0 < 8f) { yield return null; }
            RecallThrow.TestHold = false;
            Ac(!RecallThrow.Of(p).Any() && p.IsItemEquiped(axe),
               $"the copies came back with the axe and are gone: left {RecallThrow.Of(p).Count()}");
            } finally {
                // Cleanup order: the hold is released and control handed back, flights still out
                // are cancelled, the foes are killed, the kept board (or a fresh one) is set, and
                // the attack lookup is refreshed last.
                RecallThrow.TestHold = false;
                PlayerController pcF = p.GetComponent<PlayerController>();
                if (pcF != null) pcF.enabled = true;
                foreach (var live in RecallThrow.Of(p).ToList()) { // no flight left thrown
                    live.CancelForSaveOrDeath();
                }
                GbKill(f1, f2);
                if (keepBoard != null) GemPlayer.TestSet(BoardState.Parse(keepBoard));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                AltAttacks.Refresh();
            }
            // This runs only when the try finishes normally; before the yield break above, the
            // same lines run there and the finally restores state.
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line($"  axerecall1120: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
        }

        // The ballista limit: 2 by default, raised by a flat limit scoped to ballistas or
        // unscoped, not by one scoped to minions. The build menu shows the count, the siege
        // hammer carries the ballista tag and the game's hammer does not, and a third piece
        // past the limit removes the oldest.
        private static IEnumerator BallistaLimit1104Step(Player p) {
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return W(0.2f);
            // Each of the five reads follows a new row set and a 0.2 s wait; the expected values
            // are 2, 3, 3, 4 and 2.
            // The ballista limit the player's rows give right now.
            int ikp() => Ballista.Limit(Progress.Current?.Stats);
            int none = ikp();
            // Overs scopes a modifier to a subject; the unscoped row below counts the same as the
            // ballista-scoped one.
            Rows(new[] {new Mod(Stat.Limit, 1) {Form = Form.Flat, Overs = new[] {Subject.Ballista}}});
            yield return W(0.2f);
            int chip = ikp();
            Rows(new[] {new Mod(Stat.Limit, 1) {Form = Form.Flat}});
            yield return W(0.2f);
            int plain = ikp();
            Rows(new[] {
                new Mod(Stat.Limit, 1) {Form = Form.Flat, Overs = new[] {Subject.Ballista}},
                new Mod(Stat.Limit, 1) {Form = Form.Flat}
            });
            yield return W(0.2f);
            int both = ikp();
            // A row scoped to minions must leave the ballista limit at its base.
            Rows(new[] {new Mod(Stat.Limit, 1) {Form = Form.Flat, Overs = new[] {Subject.Minion}}});
            yield return W(0.2f);
            int minionOnly = ikp();
            Ac(none == 2 && chip == 3 && plain == 3 && both == 4 && minionOnly == 2,
               $"ballista limit: base {none} (2), +1 Ballista {chip} (3), +1 unscoped {plain} (3), both {both} (4), +1 Minion only {minionOnly} (2)");

            Hud hud = Hud.instance;
            Piece prefab = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Piece>() : null;
            if (hud != null && prefab != null) {
                // Rows are emptied first so the menu shows the base limit that appears as "/" +
                // none below.
                Rows(Array.Empty<Mod>());
                // SetupPieceInfo is reached through reflection, and the text is read one frame
                // later.
                AccessTools.Method(typeof(Hud), "SetupPieceInfo").Invoke(hud, new object[] {prefab});
                yield return null;
                string info = hud.m_pieceDescription.text;
                // The message quotes the last 40 characters at most; Mathf.Max keeps the start at
                // 0 for shorter text.
                Ac(info.Contains("/" + none), $"build menu shows the count: «{info.Substring(Mathf.Max(0, info.Length - 40))}»");
            } else {
                Ac(false, "no Hud or ballista piece to read the build menu");
            }
            ItemDrop.ItemData hammer = Ballista.HammerPrefab != null ? Ballista.HammerPrefab.GetComponent<ItemDrop>().m_itemData : null;
            ItemDrop.ItemData plainHammer = ObjectDB.instance.GetItemPrefab("Hammer")?.GetComponent<ItemDrop>()?.m_itemData;
            // The siege hammer must carry the tag and the game's own hammer must not;
            // ItemTags.Known checks the tag itself.
            bool tagged = hammer != null && ItemTags.Of(hammer).Has("ballista");
            bool taggedPlain = plainHammer != null && ItemTags.Of(plainHammer).Has("ballista");
            Ac(tagged && !taggedPlain && ItemTags.Known("ballista"),
               $"item tag «ballista»: siege hammer {tagged} (True), the game's hammer {taggedPlain} (False), known to the catalogue {ItemTags.Known("ballista")}");

            Clear(p);
            Rows(Array.Empty<Mod>());
            yield return ToArena(p);
            p.SetGodMode(true);
            ItemDrop.ItemData xbow = Give(p, "CrossbowArbalest");
            yield return W(ArenaBumpsMax);
            Piece piece = Ballista.PiecePrefab != null ? Ballista.PiecePrefab.GetComponent<Piece>() : null;
            // Removes the player's own earlier ballistas before counting, iterating a snapshot
            // array rather than All itself.
            foreach (BallistaPiece old in BallistaPiece.All.ToArray()) {
                if (old != null && old.Builder == p.GetPlayerID()) {
                    ZNetScene.instance.Destroy(old.gameObject);
                }
            }
            yield return W(0.8f);
            Ballista.Refresh(true);
            yield return W(1.0f);
            // Three pieces placed around the player at limit 2: after a refresh the oldest is
            // gone and the two newest stand.
            var made = new List<ZDOID>();
            for (int i = 0; i < 3 && piece != null; i++) {
                // Three spots 4 m out at -60°, 0° and +60° from the facing, each moved to ground
                // height.
                Vector3 dir = Quaternion.Euler(0f, i * 60f - 60f, 0f) * p.transform.forward;
                Vector3 at = Ground(p.transform.position + dir * 4f);
                // Even the third placement, made at 2/2, must not be refused; the removal is
                // expected only at the refresh.
                Ac(Ballista.CantPlace(p) == null, $"ballista {i + 1}: set-up allowed at {Ballista.Count(p)}/{Ballista.Limit(Progress.Current?.Stats)} (no refusal)");
                p.PlacePiece(piece, at, Quaternion.LookRotation(dir), false, false);
                yield return W(1.5f);
                // A piece is matched by lying within about 1.41 m of its spot (squared distance
                // under 2); if none matches, ZDOID.None is recorded, which makes keptTwo fail.
                BallistaPiece made1 = BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at).sqrMagnitude < 2f);
                made.Add(made1 != null ? made1.GetComponent<ZNetView>().GetZDO().m_uid : ZDOID.None);
            }
            yield return W(1.5f);
            Ballista.Refresh(true);
            yield return W(1.5f);
            int standing = BallistaPiece.All.Count(x => x != null && x.Builder == p.GetPlayerID() && !x.Broken);
            // After the refresh the first ZDO must be gone and the second and third must still
            // exist.
            bool keptTwo = made.Count == 3 && ZDOMan.instance.GetZDO(made[0]) == null
                && ZDOMan.instance.GetZDO(made[1]) != null && ZDOMan.instance.GetZDO(made[2]) != null;
            Ac(standing == 2 && keptTwo && Ballista.Count(p) == 2,
               $"three set up at limit 2: standing {standing} (2), the oldest gone and the two newest stand {keptTwo}, count {Ballista.Count(p)} (2)");

            // The same removal as before the test, so no ballista of the player is left behind.
            foreach (BallistaPiece old in BallistaPiece.All.ToArray()) {
                if (old != null && old.Builder == p.GetPlayerID()) {
                    ZNetScene.instance.Destroy(old.gameObject);
                }
            }
            if (xbow != null) {
                p.GetInventory().RemoveItem(xbow);
            }
            Clear(p);
            Rows(Array.Empty<Mod>());
            Line($"  ballistalimit1104: {(acBad == 0 ? "OK" : acBad + " FAIL(s)")}; errors: {ErrStop()}");
        }
    }
}
