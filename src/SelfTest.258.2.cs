using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Coroutine that checks phantom strikes against a Greyling owned by the second client.
        /// Every exit path logs the problem count and stops error capture, so an early return still
        /// leaves a result line.
        /// </summary>
        public static System.Collections.Generic.IEnumerator<object> PhantomTest(Player p)
        {
            SelfTest.PhantomRun run = new SelfTest.PhantomRun();
            run.p = p;
            SelfTest.ErrStart();
            run.bad = 0;
            SelfTest.Clear(run.p);
            SelfTest.Rows();
            yield return SelfTest.ToArena(run.p);
            run.p.SetGodMode(true);
            PhantomAsc.Register();
            PhantomAsc.Reset();
            var peer = new NetQAResult();
            yield return NetQA.Find(run.p, peer, 120f);
            // Without a helper client nothing here can be owned by the other side, so the test
            // reports the failure and ends instead of running checks that would prove nothing.
            run.Check(peer.Answered, "a second client (nethelper) stands next to this one");
            if (!peer.Answered)
            {
                SelfTest.Line("  netasc phantom: " + run.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }

            // Round-trips a HitData through a ZPackage to prove that the extra flag bits outside
            // the low bit survive the network encoding. The mark and build bits only reach the
            // other client's creature if this holds.
            HitData hitData = new HitData();
            hitData.m_damage.m_fire = 10f;
            HitFlags.Set(hitData, 0x1 | 0x1000000 | 0x2000000 | 0x4000000 | 0x8000000);
            ZPackage pkg = new ZPackage();
            hitData.Serialize(ref pkg);
            // Rewinds the package so Deserialize reads from the first byte written.
            pkg.SetPos(0);
            HitData hitData2 = new HitData();
            hitData2.Deserialize(ref pkg);
            int f = HitFlags.Of(hitData2);
            run.Check((f & 0x1000000) != 0 && (f & 0x2000000) != 0 && (f & 0x4000000) != 0 && (f & 0x8000000) != 0,
                "hit flags after serialization " + f + " (expected the build and three mark bits)");

            ItemDrop.ItemData sword = GiveRaw(run.p, "SwordIron");
            yield return Wield(run.p, sword, 4f);

            var greyling = new NetQAResult();
            var seen = new NetQAResult();
            // Flattened facing direction. The Greyling spawns 1.6 m ahead along it, so the
            // clear-spot probe looks at that same offset.
            Vector3 vector2 = run.p.transform.forward;
            vector2.y = 0f;
            vector2.Normalize();
            List<Character> buf = new List<Character>();
            Vector3 start = run.p.transform.position;
            Vector3 dest = start;
            bool found = false;
            // Searches rings 0, 7, 14, 21 and 28 m out, with 1 point at the centre and 8 points 45
            // degrees apart on each ring, for a spot where no non-player character is within 7 m
            // of the spawn point. At most 33 points are probed, and the first clear one wins.
            for (int radius = 0; radius <= 4 && !found; radius++)
            {
                int num2 = ((radius == 0) ? 1 : 8);
                for (int i = 0; i < num2 && !found; i++)
                {
                    Vector3 vector3 = start + Quaternion.Euler(0f, i * 45, 0f) * Vector3.forward * (radius * 7);
                    // Points without solid ground, or probes made before the zone system exists,
                    // are skipped rather than used at an unknown height.
                    if ((UnityEngine.Object)ZoneSystem.instance != (UnityEngine.Object)null && ZoneSystem.instance.GetSolidHeight(vector3, out var height))
                    {
                        vector3.y = height;
                        buf.Clear();
                        Character.GetCharactersInRange(vector3 + vector2 * 1.6f, 7f, buf);
                        if (buf.TrueForAll((Character c) => (UnityEngine.Object)c == (UnityEngine.Object)null || c.IsPlayer()))
                        {
                            dest = vector3;
                            found = true;
                        }
                    }
                }
            }

            SelfTest.Line("  clear spot: " + (found ? (Vector3.Distance(start, dest).ToString("0") + " m away") : "none within 28 m, staying"));
            if (found && dest != start)
            {
                // Moves both the transform and the rigidbody and zeroes the velocity, so physics
                // does not pull the player back. The one-second wait lets the move settle before
                // the spawn.
                run.p.transform.position = dest;
                if ((UnityEngine.Object)run.p.m_body != (UnityEngine.Object)null)
                {
                    run.p.m_body.position = dest;
                    run.p.m_body.linearVelocity = Vector3.zero;
                }
                yield return SelfTest.W(1f);
            }

            yield return NetQA.Spawn("Greyling", run.p.transform.position + vector2 * 1.6f, false, 6000f, greyling, 15f, 0f, true, true, true);
            GameObject gameObject = ((greyling.Id != ZDOID.None) ? ZNetScene.instance.FindInstance(greyling.Id) : null);
            run.mob = ((UnityEngine.Object)gameObject != (UnityEngine.Object)null) ? gameObject.GetComponent<Character>() : null;
            // The check is only meaningful if the other client owns the Greyling, because remote
            // delivery of fire, bleeding and marks is what is being tested.
            run.Check((UnityEngine.Object)run.mob != (UnityEngine.Object)null && NetQA.OwnedByOther(greyling.Id), "Greyling owned by the other client (" + NetQA.OwnerOf(greyling.Id) + ", helper " + NetQA.Peer + ")");
            if ((UnityEngine.Object)run.mob == (UnityEngine.Object)null)
            {
                SelfTest.Line("  netasc phantom: " + run.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }

            // A More form of -99% on phantom-strike range, which the run later reports as phantom
            // reach.
            Mod burnHalf = new Mod(Stat.RangePct, -0.99f, false);
            burnHalf.Form = Form.More;
            burnHalf.Overs = new Subject[1] { Subject.PhantomStrike };
            // Counts phantoms made per swing. num7 and num8 below read it after each swing.
            run.swingMade = 0;
            SelfTest.Rows(SelfTest.Row(Stat.PhantomStrikeChance, 1f), SelfTest.Row(Stat.ManifestedForm, 1f), SelfTest.Row(Stat.MuspelheimReflection, 1f), new Mod(Stat.AilmentBuildPct, 1f, false)
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Burning }
            }, burnHalf);
            yield return SelfTest.W(0.8f);

            // Health is read on the owning client through Inspect, because the local copy may lag
            // behind the owner's value.
            yield return NetQA.Inspect(greyling.Id, seen, 5f);
            float before = seen.Hp;
            // Snapshots of the counters, so the later checks compare only what this swing added.
            int num3 = PhantomAscFx.Shown[0];
            int num4 = PhantomAscFx.GhostsSent;
            int num5 = Phantoms.Made;
            yield return run.Swing();
            yield return NetQA.Inspect(greyling.Id, seen, 5f);
            float afterMuspelheim = seen.Hp;

            // Polls for up to 2 s in 0.2 s steps, because burning arrives from the owner after a
            // network round trip.
            for (float wait = 0f; wait < 2f && !DamageNet.Has(run.mob, SEMan.s_statusEffectBurning); wait += 0.2f)
            {
                yield return SelfTest.W(0.2f);
            }
            float flammability = AilmentGauges.Shown(run.mob, AilmentGauges.Kind.Ignite);
            bool burnedAtB = DamageNet.Has(run.mob, SEMan.s_statusEffectBurning);
            run.Check(Phantoms.Made - num5 >= 1 && afterMuspelheim < before && burnedAtB,
                $"Muspelheim at B: phantoms {Phantoms.Made - num5}, health {before:0} -> {afterMuspelheim:0}, burning at B {burnedAtB}, flammability seen from here {flammability:P1} (expected 1+, less, True - only the phantom carried fire; B's [AilmentChance] ignite line has the roll)");
            run.Check(PhantomAscFx.Shown[0] > num3 && PhantomAscFx.GhostsSent > num4,
                $"routed: fire impact cue back {PhantomAscFx.Shown[0] - num3}, ghosts sent {PhantomAscFx.GhostsSent - num4} (expected 1+, 1+)");

            // Second phase, Double Marked with 70% bleed buildup. The first swing should only
            // mark, and the second should spend the mark.
            SelfTest.Rows(SelfTest.Row(Stat.PhantomStrikeChance, 1f), SelfTest.Row(Stat.DoubleMarked, 1f), new Mod(Stat.AilmentBuildPct, 0.7f, false)
            {
                Form = Form.Flat,
                Overs = new Subject[1] { Subject.Bleeding }
            }, burnHalf);
            PhantomAsc.Reset();
            yield return SelfTest.W(0.8f);
            int num6 = PhantomAsc.MarksSpent;
            yield return run.Swing();
            int num7 = run.swingMade;
            bool marked = PhantomAsc.IsMarked(run.mob);
            float waited;
            // Waits up to 8 s for any bleed left over from earlier hits to wear off, so that
            // bleedAfterSpender can only come from the spending swing.
            for (waited = 0f; waited < 8f && DamageNet.IsBleeding(run.mob); waited += 0.25f)
            {
                yield return SelfTest.W(0.25f);
            }
            bool bleedAfterBuilder = !DamageNet.IsBleeding(run.mob);
            yield return run.Swing();
            int num8 = run.swingMade;
            bool flag = !PhantomAsc.IsMarked(run.mob);
            for (waited = 0f; waited < 2f && !DamageNet.IsBleeding(run.mob); waited += 0.2f)
            {
                yield return SelfTest.W(0.2f);
            }
            bool bleedAfterSpender = DamageNet.IsBleeding(run.mob);
            // Expected bleed buildup is 70% scaled by the mark-buildup tunable. When the product
            // is below 100%, bleeding is a roll rather than a certainty, so the bleed parts of the
            // check are waived.
            float num9 = 0.7f * (1f + Tunables.Of("phantomasc.mark-buildup"));
            run.Check(marked && PhantomAsc.MarksSpent - num6 == 1 && (num9 < 1f || (bleedAfterBuilder && bleedAfterSpender)),
                $"Marked by the Double at B: marked {marked}, spent {PhantomAsc.MarksSpent - num6}, no wound before {bleedAfterBuilder}, bleeding at B after the spending swing {bleedAfterSpender} (expected True, 1, True, True: 70% x {1f + Tunables.Of("phantomasc.mark-buildup"):0.0} = {num9:P0}); phantoms {num7}/{num8}, marks made {PhantomAsc.MarksMade}, this Greyling's mark spent {flag}, phantom reach x{PhantomAsc.Reach():0.00}; B's [AilmentChance] bleeding line has the roll");
            // Confirms ownership never moved to this client during the hits, which would otherwise
            // turn the remote test into a local one.
            run.Check(NetQA.OwnedByOther(greyling.Id),
                "the Greyling stayed the other client's to the end (" + NetQA.OwnerOf(greyling.Id) + ")");

            // Clears the stat rows and the PhantomAsc state, so later tests start without phantom
            // modifiers.
            SelfTest.Clear(run.p);
            SelfTest.Rows();
            PhantomAsc.Reset();
            SelfTest.Line("  netasc phantom: " + ((run.bad == 0) ? "OK" : (run.bad + " problem(s)")));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }

        /// <summary>
        /// Coroutine that checks mead throws, gifts, shared drinks and the barrel aura against
        /// creatures the second client owns. Its exit logging matches PhantomTest.
        /// </summary>
        public static System.Collections.Generic.IEnumerator<object> MeadJarlTest(Player p)
        {
            SelfTest.MeadJarlRun run = new SelfTest.MeadJarlRun();
            run.p = p;
            SelfTest.ErrStart();
            run.bad = 0;
            SelfTest.Clear(run.p);
            SelfTest.Rows();
            yield return SelfTest.ToArena(run.p);
            run.p.SetGodMode(true);
            var peer = new NetQAResult();
            yield return NetQA.Find(run.p, peer, 120f);
            run.Check(peer.Answered, "a second client (nethelper) stands next to this one");
            if (!peer.Answered)
            {
                SelfTest.Line("  netasc meadjarl: " + run.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }
            run.mead = "MeadHealthMinor";
            // Six health meads supply the throws, and three stamina meads supply the Passing Cup
            // drink.
            for (int j = 0; j < 6; j++)
            {
                SelfTest.GiveRaw(run.p, run.mead);
            }
            for (int k = 0; k < 3; k++)
            {
                SelfTest.GiveRaw(run.p, "MeadStaminaMinor");
            }
            var seen = new NetQAResult();
            SelfTest.Rows(SelfTest.Node(Stat.BottleInHand), SelfTest.Node(Stat.ShatterVenom));
            MeadJarl.Reset();
            yield return SelfTest.W(0.5f);
            // Places the Greyling 3 m beyond the splash radius of the first mead, computed with
            // the current stats. This keeps the player out of the blast while the bottle still
            // reaches the target.
            float num = MeadJarl.Payload(run.p, run.p.GetInventory().GetAllItems().First(run.IsMead), Progress.Current.Stats).Radius + 3f;
            Vector3 position = run.SpotAt(num, "brew");
            var greyling = new NetQAResult();
            yield return NetQA.Spawn("Greyling", position, false, 3000f, greyling, 15f, 0f, true, true, false);
            GameObject gameObject = ((greyling.Id != ZDOID.None) ? ZNetScene.instance.FindInstance(greyling.Id) : null);
            Character mob = ((UnityEngine.Object)gameObject != (UnityEngine.Object)null) ? gameObject.GetComponent<Character>() : null;
            run.Check((UnityEngine.Object)mob != (UnityEngine.Object)null && NetQA.OwnedByOther(greyling.Id), "Greyling owned by the other client (" + NetQA.OwnerOf(greyling.Id) + ", helper " + NetQA.Peer + ")");
            if ((UnityEngine.Object)mob != (UnityEngine.Object)null)
            {
                yield return NetQA.Inspect(greyling.Id, seen, 5f);
                float afterHeadroom = seen.Hp;
                int num2 = MeadJarlFx.Shown[3];
                int num3 = MeadJarl.BrewHits;
                // Aims the camera at the mob before throwing, so the throw direction depends on
                // the target and not on the player's facing.
                SelfTest.RcLook(run.p, mob.transform.position - run.p.transform.position);
                yield return run.Throw(mob.GetCenterPoint());
                yield return SelfTest.W(1.5f);
                yield return NetQA.Inspect(greyling.Id, seen, 5f);
                float atOnce = seen.Hp;
                bool afterSystem = DamageNet.Has(mob, SEMan.s_statusEffectPoison) || DamagingAilments.Count(mob, Subject.Poisoning, -1L) > 0;
                string afterSystem2 = seen.Note;
                yield return SelfTest.W(10f);
                yield return NetQA.Inspect(greyling.Id, seen, 5f);
                float num4 = seen.Hp;
                float num5 = MeadJarl.LastBrewDamage + MeadJarl.LastBottleDamage;
                // Expects exactly one brew hit. Total health loss must be at least half the bottle
                // damage and below 1.6 times the expected bottle and brew damage plus 3, which
                // allows for resistances but rejects a double application.
                run.Check(MeadJarl.BrewHits - num3 == 1 && afterHeadroom > atOnce && afterHeadroom - num4 >= MeadJarl.LastBottleDamage * 0.5f && afterHeadroom - num4 < num5 * 1.6f + 3f,
                    $"brew on B's Greyling: bottle struck {MeadJarl.LastStruck}, hits {MeadJarl.BrewHits - num3}, health at its owner {afterHeadroom:0} -> {atOnce:0} at once -> {num4:0} after the poison (expected 1, less, in all about {num5:0} with resistances, never twice)");
                // Poisoning is also accepted when B's own note reports a nonzero brew poisonings
                // count, because the status may not be mirrored here.
                bool flag2 = afterSystem2.Contains("brew poisonings") && !afterSystem2.Contains("brew poisonings 0");
                run.Check((afterSystem || flag2) && MeadJarlFx.Shown[3] > num2,
                    $"poisoned at B: status seen here {afterSystem}, B says [{afterSystem2}], the brew cue shown here {MeadJarlFx.Shown[3] - num2} (expected poisoned, 1)");
            }
            var wolf = new NetQAResult();
            yield return NetQA.Spawn("Wolf", run.SpotAt(2.5f, "wolf"), true, 400f, wolf, 15f, 0f, true, true, false);
            GameObject gameObject2 = ((wolf.Id != ZDOID.None) ? ZNetScene.instance.FindInstance(wolf.Id) : null);
            Character componentByPlayer = ((UnityEngine.Object)gameObject2 != (UnityEngine.Object)null) ? gameObject2.GetComponent<Character>() : null;
            run.Check((UnityEngine.Object)componentByPlayer != (UnityEngine.Object)null && NetQA.OwnedByOther(wolf.Id), "tamed wolf owned by the other client (" + NetQA.OwnerOf(wolf.Id) + ")");
            if ((UnityEngine.Object)componentByPlayer != (UnityEngine.Object)null)
            {
                SelfTest.Rows(SelfTest.Node(Stat.BottleInHand), SelfTest.Node(Stat.GiftThrow), SelfTest.Node(Stat.ShatterVenom));
                MeadJarl.Reset();
                yield return SelfTest.W(0.5f);
                yield return NetQA.Inspect(wolf.Id, seen, 5f);
                float afterHeadroom2 = seen.Hp;
                int givesBefore = MeadJarlNet.GivesSent;
                yield return run.Throw(componentByPlayer.GetCenterPoint());
                yield return SelfTest.W(ArenaFlat);
                yield return NetQA.Inspect(wolf.Id, seen, 5f);
                // A tamed wolf is friendly, so the bottle must be sent as a gift. The 0.5 margin
                // tolerates regen noise while still catching any damage.
                run.Check(MeadJarlNet.GivesSent - givesBefore == 1 && seen.Note.Contains("gift " + run.mead) && seen.Hp >= afterHeadroom2 - 0.5f,
                    $"gift to B's wolf: bottle struck {MeadJarl.LastStruck}, sent {MeadJarlNet.GivesSent - givesBefore}, B says [{seen.Note}], health {afterHeadroom2:0} -> {seen.Hp:0} (expected 1, «gift {run.mead}», not hurt)");
                SelfTest.Rows(SelfTest.Node(Stat.PassingCup));
                MeadJarl.Reset();
                yield return SelfTest.W(0.5f);
                // Teleports next to the wolf so the shared drink reaches it in range.
                run.p.TeleportTo(componentByPlayer.transform.position + Vector3.right * 2f, Quaternion.identity, false);
                yield return SelfTest.W(1.5f);
                ItemDrop.ItemData maxStaminaUp = run.p.GetInventory().GetAllItems().FirstOrDefault((ItemDrop.ItemData x) => MeadJarl.PrefabOf(x) == "MeadStaminaMinor");
                if (maxStaminaUp != null)
                {
                    run.p.ConsumeItem(run.p.GetInventory(), maxStaminaUp);
                }
                yield return SelfTest.W(ArenaFlat);
                yield return NetQA.Inspect(wolf.Id, seen, 5f);
                run.Check(seen.Note.Contains("toast MeadStaminaMinor"),
                    "Passing Cup: B applied the shared drink [" + seen.Note + "] (expected «toast MeadStaminaMinor»)");
                // Removes one cape slot, so the barrel goes on the back slot for Back Cellar and
                // Endless Feast.
                SelfTest.Rows(new Mod(Stat.EquipmentSlots, -1f, false)
                {
                    Form = Form.Flat,
                    Overs = new Subject[1] { Subject.ItemCape }
                }, SelfTest.Node(Stat.BackCellar), SelfTest.Node(Stat.EndlessFeast));
                yield return SelfTest.W(0.5f);
                ItemDrop.ItemData itemDrop = run.p.GetInventory().GetAllItems().FirstOrDefault(run.IsBarrelItem);
                if (itemDrop != null)
                {
                    MeadJarlBarrel.Put(run.p, itemDrop);
                }
                yield return SelfTest.W(3f);
                yield return NetQA.Inspect(wolf.Id, seen, 5f);
                run.Check(seen.Note.Contains("aura applied") && !seen.Note.Contains("aura applied 0"),
                    "Endless Feast: B applied the barrel's aura to its wolf [" + seen.Note + "] (expected «aura applied 1+»)");
                // Takes the barrel back out, and the custom data key is removed later, so no
                // barrel state carries over into the next test.
                MeadJarlBarrel.TakeOut(run.p, true);
            }
            SelfTest.Clear(run.p);
            SelfTest.Rows();
            MeadJarl.Reset();
            run.p.m_customData.Remove("pt.meadjarl.barrel");
            SelfTest.Line("  netasc meadjarl: " + ((run.bad == 0) ? "OK" : (run.bad + " problem(s)")));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
