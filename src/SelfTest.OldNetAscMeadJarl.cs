/*
 * Runs a two-client check of the mead-throwing passive nodes, with a second client nearby that
 * should own the spawned creatures. One MeadJarlRun holds the player, the chosen mead and the
 * failure count printed at the end, and one NetQAResult is reused to read the helper's health
 * values and notes after each step. A thrown mead is tested first on a Greyling owned by the
 * helper, then as a gift and a shared drink for the helper's wolf, and last through a barrel aura.
 * All setup is undone before the summary line.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        /// <summary>
        /// Must be driven as a coroutine, because the steps below read NetQAResult fields only
        /// after the yielded NetQA calls have run.
        /// </summary>
        public static System.Collections.Generic.IEnumerator<object> MeadJarlTest(Player p)
        {
            SelfTest.MeadJarlRun run = new SelfTest.MeadJarlRun();
            run.p = p;
            // Error capture started here is stopped by ErrStop on both exits, the early return and
            // the final summary.
            SelfTest.ErrStart();
            run.bad = 0;
            SelfTest.Clear(run.p);
            SelfTest.Rows();
            yield return SelfTest.ToArena(run.p);
            // God mode keeps the player alive through the splashes and poison of its own throws.
            run.p.SetGodMode(true);
            var peer = new NetQAResult();
            yield return NetQA.Find(run.p, peer, 120f);
            run.Check(peer.Answered, "a second client (nethelper) stands next to this one");
            // Without a peer none of the later checks can run, so the single counted failure is
            // reported and the coroutine ends.
            if (!peer.Answered)
            {
                SelfTest.Line("  netasc meadjarl: " + run.bad + " problem(s)");
                SelfTest.Line("  errors: " + SelfTest.ErrStop());
                yield break;
            }
            run.mead = "MeadHealthMinor";
            // Six health meads feed the throws and the gift, and three stamina meads feed the
            // Passing Cup step.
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
            // The Greyling stands three units beyond the payload radius, keeping the player
            // outside it; for example, a radius of 4 gives a spot 7 units away.
            float num = MeadJarl.Payload(run.p, run.p.GetInventory().GetAllItems().First(run.IsMead), Progress.Current.Stats).Radius + 3f;
            Vector3 position = run.SpotAt(num, "brew");
            var greyling = new NetQAResult();
            yield return NetQA.Spawn("Greyling", position, false, 3000f, greyling, 15f, 0f, true, true, false);
            // A missing id or instance leaves mob null, which skips the brew checks after Check
            // has counted the failure.
            GameObject gameObject = ((greyling.Id != ZDOID.None) ? ZNetScene.instance.FindInstance(greyling.Id) : null);
            Character mob = ((UnityEngine.Object)gameObject != (UnityEngine.Object)null) ? gameObject.GetComponent<Character>() : null;
            run.Check((UnityEngine.Object)mob != (UnityEngine.Object)null && NetQA.OwnedByOther(greyling.Id), "Greyling owned by the other client (" + NetQA.OwnerOf(greyling.Id) + ", helper " + NetQA.Peer + ")");
            if ((UnityEngine.Object)mob != (UnityEngine.Object)null)
            {
                yield return NetQA.Inspect(greyling.Id, seen, 5f);
                float afterHeadroom = seen.Hp;
                // Counters are read before the throw so that the checks compare differences, not
                // totals; Shown[3] is the brew cue named in the second check.
                int num2 = MeadJarlFx.Shown[3];
                int num3 = MeadJarl.BrewHits;
                SelfTest.RcLook(run.p, mob.transform.position - run.p.transform.position);
                yield return run.Throw(mob.GetCenterPoint());
                yield return SelfTest.W(1.5f);
                // Health at the owner is read twice: 1.5 seconds after the hit for the direct
                // damage, and ten seconds later once the poison has ticked.
                yield return NetQA.Inspect(greyling.Id, seen, 5f);
                float atOnce = seen.Hp;
                bool afterSystem = DamageNet.Has(mob, SEMan.s_statusEffectPoison) || DamagingAilments.Count(mob, Subject.Poisoning, -1L) > 0;
                string afterSystem2 = seen.Note;
                yield return SelfTest.W(10f);
                yield return NetQA.Inspect(greyling.Id, seen, 5f);
                float num4 = seen.Hp;
                float num5 = MeadJarl.LastBrewDamage + MeadJarl.LastBottleDamage;
                // The total loss must be at least half the bottle damage and below 1.6 times
                // bottle plus brew damage, plus 3, which allows for resistances but fails a double
                // hit; with bottle 20 and brew 10, the loss must fall in [10, 51).
                run.Check(MeadJarl.BrewHits - num3 == 1 && afterHeadroom > atOnce && afterHeadroom - num4 >= MeadJarl.LastBottleDamage * 0.5f && afterHeadroom - num4 < num5 * 1.6f + 3f,
                    $"brew on B's Greyling: bottle struck {MeadJarl.LastStruck}, hits {MeadJarl.BrewHits - num3}, health at its owner {afterHeadroom:0} -> {atOnce:0} at once -> {num4:0} after the poison (expected 1, less, in all about {num5:0} with resistances, never twice)");
                // Poison counts if it shows on the local copy, or if the helper's note reports a
                // brew poisoning count other than 0.
                bool flag2 = afterSystem2.Contains("brew poisonings") && !afterSystem2.Contains("brew poisonings 0");
                run.Check((afterSystem || flag2) && MeadJarlFx.Shown[3] > num2,
                    $"poisoned at B: status seen here {afterSystem}, B says [{afterSystem2}], the brew cue shown here {MeadJarlFx.Shown[3] - num2} (expected poisoned, 1)");
            }
            var wolf = new NetQAResult();
            // Unlike the Greyling spawn, this one passes true, and its check expects a tamed wolf
            // standing 2.5 units away.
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
                // The gift must send exactly one message and leave the wolf's health within 0.5 of
                // its value before the throw.
                int givesBefore = MeadJarlNet.GivesSent;
                yield return run.Throw(componentByPlayer.GetCenterPoint());
                yield return SelfTest.W(ArenaFlat);
                yield return NetQA.Inspect(wolf.Id, seen, 5f);
                run.Check(MeadJarlNet.GivesSent - givesBefore == 1 && seen.Note.Contains("gift " + run.mead) && seen.Hp >= afterHeadroom2 - 0.5f,
                    $"gift to B's wolf: bottle struck {MeadJarl.LastStruck}, sent {MeadJarlNet.GivesSent - givesBefore}, B says [{seen.Note}], health {afterHeadroom2:0} -> {seen.Hp:0} (expected 1, «gift {run.mead}», not hurt)");
                SelfTest.Rows(SelfTest.Node(Stat.PassingCup));
                MeadJarl.Reset();
                yield return SelfTest.W(0.5f);
                // The player moves two units beside the wolf before drinking, so the shared drink
                // has a nearby target.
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
                // A cape slot is taken away while Back Cellar and Endless Feast are active; the
                // first item IsBarrelItem accepts then goes into the barrel, and after three
                // seconds the helper's note should report the aura as applied.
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
                // The barrel is emptied again before cleanup.
                MeadJarlBarrel.TakeOut(run.p, true);
            }
            // Cleanup runs whether or not the wolf branch ran: the player is cleared, rows are
            // emptied, MeadJarl is reset and the barrel key is removed from the player's custom
            // data.
            SelfTest.Clear(run.p);
            SelfTest.Rows();
            MeadJarl.Reset();
            run.p.m_customData.Remove("pt.meadjarl.barrel");
            SelfTest.Line("  netasc meadjarl: " + ((run.bad == 0) ? "OK" : (run.bad + " problem(s)")));
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
