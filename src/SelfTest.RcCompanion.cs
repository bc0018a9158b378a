/*
 * Runs a scripted in-game check of the companion horn as a coroutine. It moves the player, aims,
 * holds Block and starts primary or alternate attacks, then reads the creature's command, AI
 * target, stored ZDO values and distances. Each result is logged next to the value it should have.
 * The `mine` list collects every spawned creature so `Gone` can remove them at the end. Later
 * steps depend on earlier ones: `wolf`, `lmind` and `mark` come from the naming step, and
 * `greydwarf` is reused as the target of the shield step.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // A creature's role bonuses as the t920 line prints them: added damage, health factor and damage taken factor.
    private static string jjv(Character c) =>
        (CreatureBonuses.DamageIncrease(c) * 100f).ToString("+0;-0") + "%, x" + CreatureBonuses.HealthFactor(c).ToString("0.00") + ", x" + CreatureBonuses.TakenFactor(c).ToString("0.00");

    /// <summary>
    /// Each `yield return` hands control back to the frame loop, so game logic and AI run between
    /// the scripted inputs.
    /// </summary>
    private static IEnumerator RcCompanion(Player p)
    {
        Clear(p);
        RcRelease();
        var mine = new List<Character>();
        var side = RcOpen(p, 16f);
        // The cross product with up gives a horizontal direction at right angles to `side`; the
        // ground-point command uses it to aim off to one side.
        var across = Vector3.Cross(Vector3.up, side);

        var horn = Give(p, "pov_companion_whistle");
        Line("  t920 pt_horn: horn in the bag " + B(horn != null && Companions.IsWhistle(horn)) + ", name '" + (horn != null ? Localization.instance.Localize(horn.m_shared.m_name) : "-") + "', type " + horn?.m_shared.m_itemType + ", attack '" + horn?.m_shared.m_attack?.m_attackAnimation + "' / alt '" + horn?.m_shared.m_secondaryAttack?.m_attackAnimation + "' (expected True, Leader's Horn, OneHandedWeapon, emote_point / emote_comehere)");
        if (horn != null)
        {
            // The horn has to be equipped so that the `StartAttack` calls below go through it.
            p.EquipItem(horn);
        }

        var wolf = RcSpawn("Wolf", p.transform.position + side * 2.5f, -side);
        mine.Add(wolf);
        yield return RcWait(1f);
        var lw = wolf != null ? wolf.GetComponent<Tameable>() : null;
        lw?.Tame();
        yield return RcWait(0.6f);
        // `named` records whether the interaction reported that it was handled; per the log line
        // this is the alternate interaction that should open the name dialog.
        var named = lw != null && lw.Interact(p, false, true);
        var dialog = TextInput.instance != null && TextInput.instance.m_panel != null && TextInput.instance.m_panel.activeSelf;
        // The private `namer` field is read by reflection and given the text directly, in place of
        // typing into the dialog. If it is null nothing is set, and the name check below logs an
        // empty string.
        Traverse.Create(typeof(Companions)).Field("namer").GetValue<TextReceiver>()?.SetText("Fenrir");
        TextInput.instance?.Hide();
        yield return RcWait(1f);
        // `mark` stays null unless the net view is valid, and the stored target position read
        // later then falls back to `Vector3.zero`.
        var mark = wolf != null && wolf.m_nview != null && wolf.m_nview.IsValid() ? wolf.m_nview.GetZDO() : null;
        Line("  t920 designation: wolf tamed " + B(wolf != null && wolf.IsTamed()) + ", alt-interact with the horn handled " + B(named) + ", name dialog shown " + B(dialog) + ", now your companion " + B(Companions.Mine() == wolf) + ", name '" + (mark?.GetString("pt.comp.name") ?? "") + "', hover name '" + (wolf != null ? wolf.GetHoverName() : "-") + "', command " + (wolf != null ? Companions.CommandOf(wolf).ToString() : "-") + " (expected True, True, True, True, 'Fenrir', Fenrir, Follow)");

        var greydwarf = RcSpawn("Greydwarf", p.transform.position + side * 7f, -side);
        mine.Add(greydwarf);
        yield return RcWait(ArenaFlat);
        Tough([greydwarf]);
        Calm([greydwarf]);
        var lmind = wolf != null ? wolf.GetComponent<MonsterAI>() : null;
        // Aiming at the greydwarf's centre before a primary attack should give the Attack command
        // with the greydwarf as the AI target.
        yield return RcAimAt(p, greydwarf.GetCenterPoint());
        var fight = p.StartAttack(null, false);
        yield return RcWait(0.6f);
        var aA = "attack an enemy: started " + B(fight) + ", command " + Companions.CommandOf(wolf) + ", target the greydwarf " + B(lmind != null && lmind.GetTargetCreature() == greydwarf);
        yield return RcAttackEnd(p);

        // The point lies 5 m along `-across` and 2 m along `side`, with its height set to the
        // ground. The Move check logs how far the stored `pt.comp.pos` lies from it, so a null
        // `mark` shows up as a large distance.
        var desk = p.transform.position - across * 5f + side * 2f;
        desk.y = RcGround(desk);
        yield return RcAimAt(p, desk);
        var there = p.StartAttack(null, false);
        yield return RcWait(0.6f);
        var spot = mark != null ? mark.GetVec3("pt.comp.pos", Vector3.zero) : Vector3.zero;
        var aB = "ground point: started " + B(there) + ", command " + Companions.CommandOf(wolf) + ", " + $"{Vector3.Distance(spot, desk):0.0}" + " m from the aimed spot";
        yield return RcAttackEnd(p);

        // Two alternate attacks in a row are expected to toggle the command, first to Wait and
        // then back to Follow.
        RcLook(p, side);
        var wait = p.StartAttack(null, true);
        yield return RcWait(0.6f);
        var n1 = Companions.CommandOf(wolf);
        yield return RcAttackEnd(p);
        var back = p.StartAttack(null, true);
        yield return RcWait(0.6f);
        var n2 = Companions.CommandOf(wolf);
        yield return RcAttackEnd(p);
        var aC = "alt attack: " + (wait ? "" : "not started ") + n1 + ", then " + (back ? "" : "not started ") + n2;

        // Block is held across a settle wait before the attack, so the attack counts as
        // block+attack.
        RcBtn("Block", true);
        yield return RcWait(ArenaBumpsMax);
        var aD = p.StartAttack(null, false);
        yield return RcWait(0.6f);
        var aE = "block+attack: started " + B(aD) + ", command " + Companions.CommandOf(wolf) + ", follows you " + B(lmind != null && lmind.GetFollowTarget() == p.gameObject);
        yield return RcAttackEnd(p);
        var beyond = p.transform.position + side * 6f;
        beyond.y = RcGround(beyond);
        yield return RcAimAt(p, beyond);
        var alt = p.StartAttack(null, true);
        yield return RcWait(0.6f);
        // Patrol state is read from the private `m_patrol` field by reflection and treated as
        // false when the AI is missing.
        var patrol = lmind != null && Traverse.Create(lmind).Field("m_patrol").GetValue<bool>();
        var aF = "block+alt: started " + B(alt) + ", command " + Companions.CommandOf(wolf) + ", patrol on " + B(patrol);
        // Block is released only after the block+alt attack has been read, so both block variants
        // run under one hold.
        RcBtn("Block", false);
        yield return RcAttackEnd(p);
        Line("  t920 horn commands: " + aA + "; " + aB + "; " + aC + "; " + aE + "; " + aF + " (expected Attack + True; Move near the spot; Wait then Follow; Follow + True; Patrol + True)");

        RcLook(p, side);
        ShieldOps.TestHold = false;
        if (wolf != null)
        {
            // The three speeds are saved here and written back after the recall checks.
            var calm = new[] { wolf.m_speed, wolf.m_runSpeed, wolf.m_walkSpeed };
            Calm([wolf]);
            p.StartAttack(null, true);
            yield return RcWait(0.4f);
            yield return RcAttackEnd(p);
            // A second alternate attack is made only when the first did not leave the wolf on
            // Follow.
            if (Companions.CommandOf(wolf) != Companions.Cmd.Follow)
            {
                p.StartAttack(null, true);
                yield return RcWait(0.4f);
                yield return RcAttackEnd(p);
            }
            // The wolf is placed 6 m beyond the recall distance behind the player, so the first
            // block+attack should pull it in.
            RcPut(wolf, p.transform.position - side * (Tunables.Of("companion.recall-distance") + 6f));
            yield return RcWait(1f);
            var before = Vector3.Distance(wolf.transform.position, p.transform.position);
            RcBtn("Block", true);
            yield return RcWait(ArenaBumpsMax);
            p.StartAttack(null, false);
            yield return RcWait(1f);
            RcBtn("Block", false);
            var afterOne = Vector3.Distance(wolf.transform.position, p.transform.position);
            // `t` marks the first recall, so the loop below can wait for the move cooldown, plus
            // 0.5 s, before trying a second recall.
            var t = Time.time;
            yield return RcAttackEnd(p);
            RcPut(wolf, p.transform.position - side * 15f);
            var ai = wolf.GetComponent<Companions.Brain>();
            var since = Time.time;
            // The loop polls every 0.25 s until the brain reports `Stuck` or `GbClear` seconds
            // pass, whichever comes first.
            while (ai != null && !ai.Stuck && Time.time - since < GbClear)
            {
                yield return RcWait(0.25f);
            }

            var stuck = ai != null && ai.Stuck;
            var waited = Time.time - since;
            var far = Vector3.Distance(wolf.transform.position, p.transform.position);
            while (Time.time - t < Tunables.Of("companion.move-cooldown") + 0.5f)
            {
                yield return RcWait(0.25f);
            }

            // `far` is measured again after the cooldown wait, so the logged value is the distance
            // just before the second recall.
            far = Vector3.Distance(wolf.transform.position, p.transform.position);
            RcBtn("Block", true);
            yield return RcWait(ArenaBumpsMax);
            p.StartAttack(null, false);
            yield return RcWait(1f);
            RcBtn("Block", false);
            var afterSecond = Vector3.Distance(wolf.transform.position, p.transform.position);
            yield return RcAttackEnd(p);
            wolf.m_speed = calm[0];
            wolf.m_runSpeed = calm[1];
            wolf.m_walkSpeed = calm[2];
            // The movement values saved above were restored just before this log line.
            Line($"  t920 unreachable path: recall at {before:0} m moved it to {afterOne:0.0} m; a companion that cannot reach you: stuck {B(stuck)} after {waited:0.0} s, without a recall still {far:0.0} m away, recall moved it to {afterSecond:0.0} m (expected about 2-3 m after each recall, stuck after {Tunables.Of("companion.stuck-seconds"):0} s; per code the move happens only on a block+attack recall, never by itself)");
        }
        else
        {
            Line("  t920 unreachable path: no wolf spawned");
        }

        // Making the boar the companion is expected to release the wolf (owner id 0) while it
        // stays tamed.
        var boar = RcSpawn("Boar", p.transform.position + side * 3f, -side);
        mine.Add(boar);
        yield return RcWait(1f);
        var lb = boar != null ? boar.GetComponent<Tameable>() : null;
        lb?.Tame();
        if (boar != null && lb != null)
        {
            Companions.MakeCompanion(boar, Localization.instance.Localize(boar.m_name));
        }

        yield return RcWait(1f);
        Line("  t920 pt_companion Boar: tameable " + B(lb != null) + ", tamed " + B(boar != null && boar.IsTamed()) + ", companion is the boar " + B(Companions.Mine() == boar && boar != null) + ", wolf released " + B(wolf != null && Companions.OwnerId(wolf) == 0) + ", wolf still a pet " + B(wolf != null && wolf.IsTamed()) + " (expected True, True, True, True, True)");

        if (horn != null)
        {
            // The horn is unequipped so that the next step runs with a shield and club.
            p.UnequipItem(horn);
        }

        Rows([new Mod(Stat.MasteryCompanions1, 1f)]);
        RcEquip(p, "ShieldWood");
        RcEquip(p, "Club");
        yield return RcWait(0.5f);
        RcPut(greydwarf, p.transform.position + side * 6f);
        yield return RcWait(ArenaBumpsMax);
        var lboar = boar != null ? boar.GetComponent<MonsterAI>() : null;
        var before2 = boar != null ? Companions.CommandOf(boar) : Companions.Cmd.Follow;
        yield return RcAimAt(p, greydwarf.GetCenterPoint());
        // Block is held for 0.35 s before the alternate attack, and that combination should order
        // the boar to attack the aimed greydwarf.
        RcBtn("Block", true);
        yield return RcWait(0.35f);
        var attack = p.StartAttack(null, true);
        yield return RcWait(0.7f);
        RcBtn("Block", false);
        Line("  t920 Shield Mark: ShieldWood + Club, block held, alternate attack started " + B(attack) + ", companion command " + before2 + " -> " + (boar != null ? Companions.CommandOf(boar).ToString() : "-") + ", target the greydwarf " + B(lboar != null && lboar.GetTargetCreature() == greydwarf) + " (expected Attack, True)");
        yield return RcAttackEnd(p);

        // As the expected values show, the companion boar should receive both damage rows (0.5 +
        // 0.2 = +70%), while the plain pet wolf gets only +20%. A DamageTakenPct of -0.2 gives
        // ×0.80.
        Rows([new Mod(Stat.DamagePct, 0.5f) { Overs = [Subject.Companion] }, new Mod(Stat.DamagePct, 0.2f) { Overs = [Subject.Pet] }, new Mod(Stat.MaxHealthPct, ArenaBumpsMax) { Overs = [Subject.Companion] }, new Mod(Stat.DamageTakenPct, -0.2f) { Overs = [Subject.Companion] }]);
        yield return RcWait(1.6f);
        Line("  t920 creature bonuses (DamagePct 0.5@Companion, 0.2@Pet, MaxHealthPct 0.3@Companion, DamageTakenPct -0.2@Companion): companion boar " + jjv(boar) + "; plain pet wolf " + jjv(wolf) + " (expected companion +70%, x1.30, x0.80; pet +20%, x1.00, x1.00)");
        // An empty row set clears the stat mods before the spawned creatures are removed.
        Rows([]);
        Gone(mine);
        yield return RcWait(0.5f);
    }
}
