/*
 * Runs a scripted coroutine in which the player equips a horn, tames and designates a wolf, drives
 * it with primary, alternate and block-held attacks, then swaps in a boar and applies creature
 * stat mods. After each scenario it reads companion state (command, AI target, follow target, the
 * patrol flag, stored ZDO values, distances) and writes one result line with the expected values
 * beside the measured ones. The `wolf`, its `zdo` and its `pet` AI are fetched once and reused by
 * every later check, so the designation step has to come first. Every spawned creature goes into
 * `made` for cleanup at the end.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The horn (t920, pt_horn, Leader's Horn) and its commands: pt_companion animal designation, attack a target and go to a spot, the alternate attack, the block+attack recall, the block+alt patrol, the unreachable-path stuck check, a second companion replacing the first and the creature bonuses.
        /// </summary>
        public static IEnumerator Companion(Player p)
        {
            Clear(p);
            RcRelease();
            // Each RcSpawn result is added here and handed to Gone at the very end, including the
            // greydwarf that is reused by the Shield Mark step.
            var made = new List<Character>();
            var away = RcOpen(p, 16f);
            // Cross(up, away) lies at right angles to `away`; for a horizontal `away` it points to
            // the player's right, so `-side` below means left.
            var side = Vector3.Cross(Vector3.up, away);

            // Give may return null, so each later use of the horn is guarded.
            ItemDrop.ItemData horn = Give(p, "pov_companion_whistle");
            Line($"  t920 pt_horn: horn in the bag {B(horn != null && Companions.IsWhistle(horn))}, name '{(horn != null ? Localization.instance.Localize(horn.m_shared.m_name) : "-")}', type {horn?.m_shared.m_itemType}, attack '{horn?.m_shared.m_attack?.m_attackAnimation}' / alt '{horn?.m_shared.m_secondaryAttack?.m_attackAnimation}' (expected True, Leader's Horn, OneHandedWeapon, emote_point / emote_comehere)");
            if (horn != null)
            {
                p.EquipItem(horn);
            }

            // Spawned 2.5 m in front and facing the player (-away).
            Character wolf = RcSpawn("Wolf", p.transform.position + away * 2.5f, -away);
            made.Add(wolf);
            yield return RcWait(1f);
            Tameable trained = wolf != null ? wolf.GetComponent<Tameable>() : null;
            trained?.Tame();
            yield return RcWait(0.6f);
            // The third argument asks for the alternate interact, which is the path the
            // designation line reports as "alt-interact with the horn".
            bool handled = trained != null && trained.Interact(p, false, true);
            // Sampled before SetText and Hide run, because Hide closes the panel and the check
            // would then read false.
            bool namerShown = TextInput.instance != null && TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeSelf;
            // Reads the private static `namer` field of Companions by reflection and sets the name
            // on it directly, as if the player had typed it.
            Traverse.Create(typeof(Companions)).Field("namer").GetValue<TextReceiver>()?.SetText("Fenrir");
            TextInput.instance?.Hide();
            yield return RcWait(1f);

            // Null when the net view is missing or invalid, so the later reads fall back to their
            // defaults, "" and Vector3.zero.
            ZDO zdo = wolf != null && wolf.m_nview != null && wolf.m_nview.IsValid() ? wolf.m_nview.GetZDO() : null;
            Line($"  t920 designation: wolf tamed {B(wolf != null && wolf.IsTamed())}, alt-interact with the horn handled {B(handled)}, name dialog shown {B(namerShown)}, now your companion {B(Companions.Mine() == wolf)}, name '{zdo?.GetString("pt.comp.name", "")}', hover name '{(wolf != null ? wolf.GetHoverName() : "-")}', command {(wolf != null ? Companions.CommandOf(wolf).ToString() : "-")} (expected True, True, True, True, 'Fenrir', Fenrir, Follow)");

            Character foe = RcSpawn("Greydwarf", p.transform.position + away * 7f, -away);
            made.Add(foe);
            yield return RcWait(ArenaFlat);
            Tough(new List<Character> { foe });
            Calm(new List<Character> { foe });

            MonsterAI pet = wolf != null ? wolf.GetComponent<MonsterAI>() : null;
            yield return RcAimAt(p, foe.GetCenterPoint());
            // Primary horn attack aimed at the greydwarf; the line is built after the 0.6 s wait
            // so the command has landed, and before RcAttackEnd.
            bool started = p.StartAttack(null, false);
            yield return RcWait(0.6f);
            string attackLine = $"attack an enemy: started {B(started)}, command {Companions.CommandOf(wolf)}, target the greydwarf {B(pet != null && pet.GetTargetCreature() == foe)}";
            yield return RcAttackEnd(p);

            // A ground point 5 m to the player's left and 2 m ahead, snapped to the terrain
            // height, so the Move command has a reachable spot to store.
            Vector3 there = p.transform.position - side * 5f + away * 2f;
            there.y = RcGround(there);
            yield return RcAimAt(p, there);
            bool started2 = p.StartAttack(null, false);
            yield return RcWait(0.6f);
            ZDO data2 = zdo;
            // Without a ZDO the stored position reads as the origin, so the reported distance
            // would come out large.
            Vector3 sent = data2 != null ? data2.GetVec3("pt.comp.pos", Vector3.zero) : Vector3.zero;
            // Reports how far the position stored under "pt.comp.pos" lies from the aimed spot;
            // the expected result is "near the spot".
            string spotLine = $"ground point: started {B(started2)}, command {Companions.CommandOf(wolf)}, {Vector3.Distance(sent, there):0.0} m from the aimed spot";
            yield return RcAttackEnd(p);

            RcLook(p, away);
            // Two alternate attacks in a row with the command read after each; the expected text
            // is Wait and then Follow, so the second press changes the state again.
            bool altOnFoe = p.StartAttack(null, true);
            yield return RcWait(0.6f);
            Companions.Cmd cOnFoe = Companions.CommandOf(wolf);
            yield return RcAttackEnd(p);
            bool altOnSpot = p.StartAttack(null, true);
            yield return RcWait(0.6f);
            Companions.Cmd cOnSpot = Companions.CommandOf(wolf);
            yield return RcAttackEnd(p);
            string altLines = $"alt attack: {(altOnFoe ? "" : "not started ")}{cOnFoe}, then {(altOnSpot ? "" : "not started ")}{cOnSpot}";

            // Block stays held through the recall and the patrol step and is only released after
            // the patrol check.
            RcBtn("Block", true);
            yield return RcWait(0.3f);
            bool recalled = p.StartAttack(null, false);
            yield return RcWait(0.6f);
            string recallLine = $"block+attack: started {B(recalled)}, command {Companions.CommandOf(wolf)}, follows you {B(pet != null && pet.GetFollowTarget() == p.gameObject)}";
            yield return RcAttackEnd(p);

            Vector3 mark = p.transform.position + away * 6f;
            mark.y = RcGround(mark);
            yield return RcAimAt(p, mark);
            bool markCast = p.StartAttack(null, true);
            yield return RcWait(0.6f);
            // m_patrol is a private MonsterAI field, so it is read through Traverse.
            bool patrol = pet != null && Traverse.Create(pet).Field("m_patrol").GetValue<bool>();
            string markLine = $"block+alt: started {B(markCast)}, command {Companions.CommandOf(wolf)}, patrol on {B(patrol)}";
            RcBtn("Block", false);
            yield return RcAttackEnd(p);

            Line("  t920 horn commands: " + attackLine + "; " + spotLine + "; " + altLines + "; " + recallLine + "; " + markLine + " (expected Attack + True; Move near the spot; Wait then Follow; Follow + True; Patrol + True)");
            RcLook(p, away);

            ShieldOps.TestHold = false;
            if (wolf != null)
            {
                // The wolf's three speeds are saved here and written back after the
                // unreachable-path checks.
                float[] speeds = { wolf.m_speed, wolf.m_runSpeed, wolf.m_walkSpeed };
                Calm(new List<Character> { wolf });
                p.StartAttack(null, true);
                yield return RcWait(0.4f);
                yield return RcAttackEnd(p);
                // A second alternate press covers the case where the first did not leave the wolf
                // in Wait, so it stays put and only a recall moves it.
                if (Companions.CommandOf(wolf) != Companions.Cmd.Wait)
                {
                    p.StartAttack(null, true);
                    yield return RcWait(0.4f);
                    yield return RcAttackEnd(p);
                }

                // Placed 6 m beyond the recall distance; for example, a tunable of 20 puts the
                // wolf 26 m behind the player.
                RcPut(wolf, p.transform.position - away * (Tunables.Of("companion.recall-distance") + 6f));
                yield return RcWait(1f);
                float awayDistance = Vector3.Distance(wolf.transform.position, p.transform.position);

                RcBtn("Block", true);
                yield return RcWait(0.3f);
                p.StartAttack(null, false);
                yield return RcWait(1f);
                RcBtn("Block", false);
                float oneRecall = Vector3.Distance(wolf.transform.position, p.transform.position);
                // Marks when the first recall was sent, so the cooldown wait below is counted from
                // it.
                float sentAt = Time.time;
                yield return RcAttackEnd(p);

                RcPut(wolf, p.transform.position - away * 15f);
                Companions.Brain brain = wolf.GetComponent<Companions.Brain>();
                float brainSince = Time.time;
                // Polls every 0.25 s for up to 12 s; if Stuck never turns true, stuckAt ends near
                // 12 and stuck stays false.
                while (brain != null && !brain.Stuck && Time.time - brainSince < 12f)
                {
                    yield return RcWait(0.25f);
                }
                bool stuck = brain != null && brain.Stuck;
                float stuckAt = Time.time - brainSince;

                // Waits until move-cooldown + 0.5 s has passed since the first recall, so the
                // second recall is not refused. If the stuck polling already took longer, the loop
                // exits at once.
                while (Time.time - sentAt < Tunables.Of("companion.move-cooldown") + 0.5f)
                {
                    yield return RcWait(0.25f);
                }
                // Measured before the second recall, to show the wolf did not close the gap on its
                // own.
                float noRecall = Vector3.Distance(wolf.transform.position, p.transform.position);
                RcBtn("Block", true);
                yield return RcWait(0.3f);
                p.StartAttack(null, false);
                yield return RcWait(1f);
                RcBtn("Block", false);
                float twoRecalls = Vector3.Distance(wolf.transform.position, p.transform.position);
                yield return RcAttackEnd(p);
                wolf.m_speed = speeds[0];
                wolf.m_runSpeed = speeds[1];
                wolf.m_walkSpeed = speeds[2];
                Line($"  t920 unreachable path: recall at {awayDistance:0} m moved it to {oneRecall:0.0} m; a companion that cannot reach you: stuck {B(stuck)} after {stuckAt:0.0} s, without a recall still {noRecall:0.0} m away, recall moved it to {twoRecalls:0.0} m (expected about 2-3 m after each recall, stuck after {Tunables.Of("companion.stuck-seconds"):0} s; per code the move happens only on a block+attack recall, never by itself)");
            }
            else
            {
                Line("  t920 unreachable path: no wolf spawned");
            }

            Character boar = RcSpawn("Boar", p.transform.position + away * 3f, -away);
            made.Add(boar);
            yield return RcWait(1.0f);
            Tameable boarTame = boar != null ? boar.GetComponent<Tameable>() : null;
            boarTame?.Tame();
            if (boar != null && boarTame != null)
            {
                // Made a companion directly with its localized name, skipping the horn; the checks
                // that follow expect the wolf to lose its owner (OwnerId 0) while staying tamed.
                Companions.MakeCompanion(boar, Localization.instance.Localize(boar.m_name));
            }
            yield return RcWait(1.0f);
            Line($"  t920 pt_companion Boar: tameable {B(boarTame != null)}, tamed {B(boar != null && boar.IsTamed())}, companion is the boar {B(Companions.Mine() == boar && boar != null)}, wolf released {B(wolf != null && Companions.OwnerId(wolf) == 0L)}, wolf still a pet {B(wolf != null && wolf.IsTamed())} (expected True, True, True, True, True)");

            if (horn != null)
            {
                p.UnequipItem(horn);
            }
            // The horn is unequipped and a shield and club equipped instead, with the
            // MasteryCompanions1 mod passed to Rows, so block + alternate attack is issued without
            // the horn.
            Rows(new Mod(Stat.MasteryCompanions1));
            RcEquip(p, "ShieldWood");
            RcEquip(p, "Club");
            yield return RcWait(0.5f);
            // Moves the greydwarf back to 6 m in front, because it may have wandered during the
            // earlier steps.
            RcPut(foe, p.transform.position + away * 6f);
            yield return RcWait(0.3f);

            MonsterAI boarAI = boar != null ? boar.GetComponent<MonsterAI>() : null;
            // Falls back to Wait only so the result line has a value when no boar exists.
            Companions.Cmd boarBefore = boar != null ? Companions.CommandOf(boar) : Companions.Cmd.Wait;
            yield return RcAimAt(p, foe.GetCenterPoint());
            RcBtn("Block", true);
            yield return RcWait(0.35f);
            bool boarStarted = p.StartAttack(null, true);
            yield return RcWait(0.7f);
            RcBtn("Block", false);
            Line($"  t920 Shield Mark: ShieldWood + Club, block held, alternate attack started {B(boarStarted)}, companion command {boarBefore} -> {(boar != null ? Companions.CommandOf(boar).ToString() : "-")}, target the greydwarf {B(boarAI != null && boarAI.GetTargetCreature() == foe)} (expected Attack, True)");
            yield return RcAttackEnd(p);

            // The expected values assume the companion also counts as a pet: damage 0.5 + 0.2 =
            // +70%, health 1 + 0.3 = x1.30, damage taken 1 − 0.2 = x0.80, while the plain pet wolf
            // gets only the +20%.
            Rows(
                    new Mod(Stat.DamagePct, 0.5f) { Overs = new[] { Subject.Companion } },
                    new Mod(Stat.DamagePct, 0.2f) { Overs = new[] { Subject.Pet } },
                    new Mod(Stat.MaxHealthPct, 0.3f) { Overs = new[] { Subject.Companion } },
                    new Mod(Stat.DamageTakenPct, -0.2f) { Overs = new[] { Subject.Companion } });
            yield return RcWait(1.6f);
            Line($"  t920 creature bonuses (DamagePct 0.5@Companion, 0.2@Pet, MaxHealthPct 0.3@Companion, DamageTakenPct -0.2@Companion): companion boar {DescribeBonuses(boar)}; plain pet wolf {DescribeBonuses(wolf)} (expected companion +70%, x1.30, x0.80; pet +20%, x1.00, x1.00)");
            // Rows is called again with no mods after the readout, then every creature in `made`
            // is passed to Gone.
            Rows();
            Gone(made);
            yield return RcWait(0.5f);
        }
    }
}
