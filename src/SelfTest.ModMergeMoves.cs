/*
 * Exercises every fused creature move in sequence, one section per fusion: Stampede, Ram,
 * Shadowstep, Wraith, Stalker, Runefall, Meteor, Singularity and Abyss. Before any creature
 * spawns, it waits for the path mesh behind the player and checks each fusion's built text. Each
 * section first snapshots global move counters and cue counts. It then drives or waits on one
 * spawned creature with polling loops bounded in seconds, and compares the deltas through Check,
 * which shares the bad tally by ref. Tuning overrides set for a section go back to null when it
 * ends, and spawned objects are tracked in made for removal at the end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// As an iterator, this runs only as its enumerator is advanced. Every yield hands time back to
    /// the game so that creature AI, timers and physics can act between one check and the next.
    /// </summary>
    private static IEnumerator ModMergeMovesStep(Player p)
    {
        // Paired with the ErrStop call in the final report, whose result is printed as the errors
        // line.
        ErrStart();
        // Tally of failed checks. Every Check receives it by ref, and the final line reports OK
        // only when it is still zero.
        var bad = 0;
        // Every spawned object goes here so the closing loop can remove whatever is left. Retire
        // is handed it with each creature as its section ends.
        var made = new List<GameObject>();
        Clear(p);
        // Keeps the player alive through the rushes, stabs, rune bursts and gravity pulls of every
        // section.
        p.SetGodMode(true);
        // The world's switched-off modifier list is saved, then emptied so every modifier can act
        // during the test. It is written back just before the final report.
        var prevOff = CreatureRarity.ModsOff.Value;
        CreatureRarity.ModsOff.Value = "";
        // The shield setting is saved and turned off, and restored alongside ModsOff at the end.
        var prevShield = Plugin.ShieldEnabled.Value;
        Plugin.ShieldEnabled.Value = false;
        // Reports the world's own switched-off list from before the override, or AgNone when it
        // was empty. A note is appended when Permadeath.QuietCreatures is set.
        Line($"  modifiers switched off in this world: {(string.IsNullOrEmpty(prevOff) ? AgNone : prevOff)}" +
             (Permadeath.QuietCreatures ? "; permadeath silences Blink and Mirror" : ""));
        // Dropping y and renormalising gives a level unit direction: a forward of (0, 0.6, 0.8)
        // becomes (0, 0, 1), so start + fwd * 13 is 13 m away on the ground plane.
        var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
        // Cross(up, fwd) is level and perpendicular to fwd, on the player's right: for fwd (0, 0,
        // 1) it gives (1, 0, 0). Side offsets for the Wolf, the dodge and the Meteor stand all use
        // it.
        var side = Vector3.Cross(Vector3.up, fwd);
        // Fixed anchor for the whole step. Settle and RcPut keep returning the player and
        // creatures to positions measured from here.
        var start = p.transform.position;
        // Key of the ZDO bool that marks a creature as hidden. The Wraith and Stalker sections
        // poll it, and the Stalker section also clears it directly.
        var hide = StringExtensionMethods.GetStableHashCode("pt.m3.hide");
        Settle(p, start);

        // Pathfinding at spawn: wait for the mesh tile behind the player.
        var nav = Pathfinding.instance;
        // navSince adds up the seconds waited. navReady and navNear keep the results of the last
        // pass for the report.
        float navSince = 0; bool navReady = false, navNear = false;
        // Ends when there is no Pathfinding instance, when waiting reaches GbClear seconds, or
        // when the spot behind the player has a valid point.
        for (var gi = 0; nav != null && navSince < GbClear; gi++)
        {
            // Every eighth pass (gi 0, 8, 16…), which is every 2 s at 0.25 s per pass,
            // NearbyGenerators is called with the start position.
            if (gi % 8 == 0) NearbyGenerators(nav, start);
            // The probe sits 1.6 m behind the player and searches within ArenaFlat for a humanoid
            // mesh point.
            navReady = nav.FindValidPoint(out _, start - fwd * 1.6f, ArenaFlat, Pathfinding.AgentType.Humanoid);
            // Only feeds the report when the wait fails, as the "within 6 m" figure.
            navNear = nav.FindValidPoint(out _, start, 6f, Pathfinding.AgentType.Humanoid);
            // The result of this path query from behind the player to 9 m ahead is discarded.
            nav.HavePath(start - fwd * 1.6f, start + fwd * 9f, Pathfinding.AgentType.Humanoid);
            if (navReady) break;
            // 0.25 s per pass. navSince counts the same step so the report can show the wait in
            // seconds.
            yield return W(0.25f);
            navSince += 0.25f;
        }
        // Stays empty when there is no Pathfinding instance, so the report line then carries no
        // detail.
        var nav1 = "";
        if (nav != null)
        {
            // Harmony's Traverse reads private members by name. The as casts turn an absent or
            // differently typed value into null, which the text then shows as "nothing" and a tile
            // count of -1.
            var tm = Traverse.Create(nav);
            var op = tm.Field("m_buildOperation").GetValue() as AsyncOperation;
            var tiles = tm.Field("m_tiles").GetValue() as IDictionary;
            nav1 = $", building {(op == null ? "nothing" : op.isDone ? "done" : $"busy {op.progress:0.00}")}, tiles {(tiles?.Count ?? -1)}, time {Time.time:0}, interval {nav.m_updateInterval}";
            // The deeper tile probe runs only when the mesh never became ready.
            if (!navReady)
            {
                // What the nav system holds: the tile the player is standing on.
                var tile = tm.Method("GetNavTile", new[] { typeof(Vector3), typeof(Pathfinding.AgentType) }).GetValue(new object[] { start, Pathfinding.AgentType.Humanoid });
                var td = Traverse.Create(tile);
                var tValid = td.Field("m_instance").Property("valid").GetValue<bool>();
                nav1 += $", tile built at {td.Field("m_buildTime").GetValue()} poked at {td.Field("m_pokeTime").GetValue()}, data {td.Field("m_data").GetValue() != null}, added {tValid}";
                // The search widens to 80 m. A hit reports the offset from the player to the
                // nearest mesh point.
                nav1 += (nav.FindValidPoint(out var nearMesh, start, 80f, Pathfinding.AgentType.Humanoid) ? $", nearest mesh off by {(nearMesh - start).ToString("0.0")}" : ", no mesh within 80 m");
                // Height of the player above CreatureGround at the same spot.
                nav1 += $", ground {start.y - CreatureGround(start):0.00} under the player";
                // Casts from 2 m above the player down 6 m, sorts hits nearest first, and drops
                // colliders that belong to a rigidbody. It keeps two hits, and each is tagged
                // hidden when its layer's bit is set in m_hiddenLayerMask (layer 9 is bit 512).
                var hits = Physics.RaycastAll(start + Vector3.up * 2, Vector3.down, 6f).OrderBy(h => h.distance)
                    .Where(h => h.collider != null && h.collider.attachedRigidbody == null).Take(2).Select(h => nav.m_hiddenLayerMask != 0 && ((int)nav.m_hiddenLayerMask & (1 << h.collider.gameObject.layer)) != 0 ? $"{h.collider.name} hidden {h.point.y - start.y:0.0}" : $"{h.collider.name} {h.point.y - start.y:0.0}");
                nav1 += ", under foot: " + string.Join(AgComma, hits);
            }
        }
        // Purely informational: no Check depends on the mesh, so later sections run whether or not
        // it was found.
        Line($"    the path mesh behind the player: {(navReady ? $"ready after {navSince:0.0} s" : $"none after 12 s (within 6 m: {navNear})")}{nav1}");
        nav = null;
        // Every fusion's text is built and has no raw knob left in it.
        foreach (var f in new[] { RarityFusion.Fuse.Stampede, RarityFusion.Fuse.Ram, RarityFusion.Fuse.Shadowstep, RarityFusion.Fuse.Stalker, RarityFusion.Fuse.Wraith,
            RarityFusion.Fuse.Runefall, RarityFusion.Fuse.Meteor, RarityFusion.Fuse.Singularity, RarityFusion.Fuse.Abyss })
        {
            // Of may yield no recipe. The condition short-circuits on null, and the message then
            // says "no recipe" instead of quoting the hint's last line.
            var rec = RarityFusion.Of(f);
            // A literal "{" left in a built hint counts as an unfilled knob and fails this fusion.
            Check(rec != null && rec.Built && !rec.Hint.Contains("{"), $"{f}: built, the text has no raw knob - {(rec == null ? "no recipe" : rec.Hint.Split('\n').Last())}", ref bad);
        }
        // Looks for the tunable formatted with "0.##": 2.5 appears as "2.5", 3 as "3" and 1.255 as
        // "1.26".
        Check(RarityFusion.Of(RarityFusion.Fuse.Shadowstep).Hint.Contains($"{Tunables.Of("shadowstep.reach"):0.##}"), "Shadowstep's text carries its reach", ref bad);
        Check(RarityFusion.Of(RarityFusion.Fuse.Singularity).Hint.Contains($"{Tunables.Of("singularity.wider"):0.##}"), "Singularity's text carries its width", ref bad);
        Check(RarityFusion.Of(RarityFusion.Fuse.Abyss).Hint.Contains($"{Tunables.Of("abyss.grows"):0.##}"), "Abyss's text carries its growth", ref bad);
        Settle(p, start);
        yield return W(0.2f);

        // --- Stampede: the wind-up, the line and the rush -----------------------------------
        var lines = Cues(RarityMods4.Moves.Cue.Line);
        var rushHits = Cues(RarityMods4.Moves.Cue.RushHit);
        var knocked = RarityMods4.Moves.Knocked;
        var mob = SpawnFused(RarityFusion.Fuse.Stampede, start + fwd * 13, true, p, made);
        RarityMods4.Moves.Mover mover = null;
        // Provokes every 0.05 s for up to 6 s (120 passes), and stops as soon as a Mover exists
        // and has entered Paw.
        for (float up = 0; up < 6 && (mover == null || mover.mode != RarityMods4.Moves.Mover.Mode.Paw); up += 0.05f)
        {
            Provoke(mob, p);
            mover = RarityMods4.Moves.Mover.Of(mob);
            yield return W(0.05f);
        }
        Check(mover != null && mover.mode == RarityMods4.Moves.Mover.Mode.Paw, $"Stampede: Charger's rush became a wind-up (worn: {RarityFusion.Names(mob)})", ref bad);
        // The rest of Stampede runs only if the wind-up was actually caught.
        if (mover != null && mover.mode == RarityMods4.Moves.Mover.Mode.Paw)
        {
            yield return W(0.1f);
            // Where it paws. Both the stillness check and the along-the-line distance are measured
            // from here.
            var spot = mob.transform.position;
            var toPlayer = Dist(spot, p.transform.position);
            // Exactly one new Line cue is expected, and at least one line mark must still be
            // alive.
            Check(Cues(RarityMods4.Moves.Cue.Line) == lines + 1 && RarityMods4.Moves.LineMark.Living > 0, $"the line lies on the ground: {RarityMods4.Moves.LineMark.Living} line(s)", ref bad);
            // The rush end must pass the player by stampede.through, with 0.6 m slack. With the
            // player 12 m away and through at 4, the end must lie beyond 15.4 m.
            Check(Dist(mover.RushEnd, spot) > toPlayer + Tunables.Of("stampede.through") - 0.6f, $"it reaches past the player: {Dist(mover.RushEnd, spot):0.0} m, the player at {toPlayer:0.0}", ref bad);
            Check(RarityMods2.Habits.Gathering.Contains(mob), "it stands while it paws the ground", ref bad);
            var pawedAt = Time.time;
            while (mover.mode == RarityMods4.Moves.Mover.Mode.Paw && Time.time - pawedAt < 2) yield return null;
            Check(Dist(mob.transform.position, spot) < 0.6f, $"and has not moved in the wind-up: {Dist(mob.transform.position, spot):0.00} m", ref bad);
            // Also requires the creature to sit in Driven while it rushes.
            Check(mover.mode == RarityMods4.Moves.Mover.Mode.Rush && RarityMods4.Moves.Driven.ContainsKey(mob), "then it rushes along the line", ref bad);
            var told = false;
            // Up to 7 s for the rush to finish. Telegraphs is logged once, the first time the rush
            // is seen after 0.2 s.
            for (float up = 0; up < 7 && mover.Busy; up += 0.05f)
            {
                if (!told && up > 0.2f && mover.mode == RarityMods4.Moves.Mover.Mode.Rush) { told = true; Line($"    in the rush: {Telegraphs(mob)}"); }
                yield return W(0.05f);
            }
            // Projects the creature's displacement onto the rush direction, so sideways drift does
            // not count: 16 m along and 1 m aside gives about 16.
            var along = mob.transform.position - spot;
            var onLine = Vector3.Dot(along, (mover.RushEnd - spot).normalized);
            // The creature must have gone more than 1 m past where the player stood.
            Check(!mover.Busy && onLine > toPlayer + 1, $"the rush did not stop at the player: ran {onLine:0.0} m, the player stood at {toPlayer:0.0} (ended: {RarityMods4.Moves.RushEnded})", ref bad);
            Check(RarityMods4.Moves.LastRushStruck == 1 && Cues(RarityMods4.Moves.Cue.RushHit) == rushHits + 1, $"the player on the line was struck once: {RarityMods4.Moves.LastRushStruck}", ref bad);
            // An extra 0.2 s lets the knock-down register before the Knocked counter is read.
            yield return W(0.2f);
            Check(RarityMods4.Moves.Knocked == knocked + 1, $"and knocked down: {RarityMods4.Moves.Knocked - knocked}", ref bad);
            Check(!RarityMods2.Habits.Rushing.Contains(mob) && !RarityMods4.Moves.Driven.ContainsKey(mob), "the mind is its own again after the rush", ref bad);
            // The cooldown must end more than 1 s from now, showing it was started at the rush's
            // end.
            Check(mover.RushReady > Time.time + 1, $"Charger's pause runs from the end of the rush: {mover.RushReady - Time.time:0.0} s", ref bad);
            Settle(p, start);
            RcPut(mob, start + fwd * 13);
            yield return W(ArenaBumpsMax);

            // a step off the line
            knocked = RarityMods4.Moves.Knocked;
            // Starts the rush directly instead of provoking it again.
            mover.StartRush(p, false);
            yield return W(0.25f);
            Line($"    in the wind-up: {Telegraphs(mob)}");
            // After 0.25 s of wind-up the player steps 5 m aside, off the line already laid.
            RcPut(p, start + side * 5);
            for (float up = 0; up < 8 && mover.Busy; up += 0.05f) yield return W(0.05f);
            // Both zero strikes and an unchanged knock count are needed.
            Check(RarityMods4.Moves.LastRushStruck == 0 && RarityMods4.Moves.Knocked == knocked, $"a step off the line and the rush passes by: struck {RarityMods4.Moves.LastRushStruck}", ref bad);
            Settle(p, start);
            RcPut(mob, start + fwd * 13);
            yield return W(ArenaBumpsMax);

            // staggered in the wind-up
            knocked = RarityMods4.Moves.Knocked;
            mover.StartRush(p, false);
            // Where it stood when the rush began. Movement is measured from here.
            var stood = mob.transform.position;
            yield return W(0.15f);
            // Recorded before the stagger, so the check shows the hit landed during the wind-up.
            var pawing = mover.mode == RarityMods4.Moves.Mover.Mode.Paw;
            mob.Stagger(fwd);
            // At most 1 s for the cancelled move to stop being busy.
            for (float up = 0; up < 1 && mover.Busy; up += 0.05f) yield return W(0.05f);
            // Passes only if it was pawing, is idle again, moved under 2 m, struck no one and
            // knocked no one down.
            Check(pawing && !mover.Busy && Dist(mob.transform.position, stood) < 2 && RarityMods4.Moves.LastRushStruck == 0 && RarityMods4.Moves.Knocked == knocked,
                $"staggered while it paws the ground: no rush (pawing {pawing}, busy {mover.Busy}, moved {Dist(mob.transform.position, stood):0.0} m, struck {RarityMods4.Moves.LastRushStruck}, knocked {RarityMods4.Moves.Knocked - knocked})", ref bad);
        }
        // References are cleared so no later section reaches this creature by mistake.
        Retire(mob, made);
        mob = null;
        mover = null;
        Settle(p, start);
        yield return W(0.6f);

        // --- Ram: the rush crushes armour ---------------------------------------------------
        var ramLines = Cues(RarityMods4.Moves.Cue.LineRam);
        var crushed = RarityMods4.Moves.Crushed;
        knocked = RarityMods4.Moves.Knocked;
        mob = SpawnFused(RarityFusion.Fuse.Ram, start + fwd * 13, true, p, made);
        mover = null;
        for (float up = 0; up < 6 && (mover == null || mover.mode != RarityMods4.Moves.Mover.Mode.Paw); up += 0.05f)
        {
            Provoke(mob, p);
            mover = RarityMods4.Moves.Mover.Of(mob);
            yield return W(0.05f);
        }
        Check(mover != null && mover.mode == RarityMods4.Moves.Mover.Mode.Paw && Cues(RarityMods4.Moves.Cue.LineRam) == ramLines + 1, "Ram: its rush starts with a visible wind-up and the line on the ground", ref bad);
        // Runs whenever a Mover exists, even if Paw was never seen. The wait then ends as soon as
        // the mover is no longer busy.
        if (mover != null)
        {
            for (float up = 0; up < 8 && mover.Busy; up += 0.05f) yield return W(0.05f);
            yield return W(0.2f);
            // ram.crush is rounded to whole blows: 2.6 becomes 3, so Crushed must rise by exactly
            // 3.
            var crush = Mathf.RoundToInt(Tunables.Of("ram.crush"));
            Check(RarityMods4.Moves.LastRushStruck == 1 && RarityMods4.Moves.Crushed == crushed + crush, $"the player in its way had the armour crushed like {crush} blows: {RarityMods4.Moves.Crushed - crushed}", ref bad);
            // Expected Sunder crush is blows × SunderPerHit, clamped to 0..1. For example, 3 ×
            // 0.15 = 0.45, which passes from 0.37 up.
            var about = Mathf.Clamp01(crush * ModifierTuning.SunderPerHit.Value);
            Check(RarityMods3.Sunder.Crush > about - 0.08f, $"Sunderer's own crush on the player: {RarityMods3.Sunder.Crush:0.00} (about {about:0.00})", ref bad);
            Check(RarityMods4.Moves.Knocked == knocked, "Ram does not knock down - that is Stampede's", ref bad);
        }
        Retire(mob, made);
        mob = null;
        mover = null;
        Settle(p, start);
        yield return W(ArenaBumpsMax);

        // --- Shadowstep: the teleport chain -------------------------------------------------
        ModifierTuning.BlinkEvery.TestValue = 60f;
        var chains = RarityMods4.Moves.ChainsDone;
        var stabs = RarityMods4.Moves.Stabs;
        var behind = RarityMods4.Moves.StabsBehind;
        var lit = RarityMods4.Moves.Flash.Lit;
        var trails = Cues(RarityMods4.Moves.Cue.Trail);
        var flares = Cues(RarityMods4.Moves.Cue.Flare);
        mob = SpawnFused(RarityFusion.Fuse.Shadowstep, start + fwd * 9, false, p, made);
        // Up to 8 s for the first chain to finish. Diagnose is added to the message only when none
        // came.
        for (float up = 0; up < 8 && RarityMods4.Moves.ChainsDone == chains; up += 0.05f) yield return W(0.05f);
        Check(RarityMods4.Moves.ChainsDone == chains + 1, "Shadowstep: Blink's step began a chain" + (RarityMods4.Moves.ChainsDone == chains ? " - " + Diagnose(mob, p) : ""), ref bad);
        // With the player as the only foe, the chain must stop at two steps.
        Check(RarityMods4.Moves.LastChainSteps == 2, $"one foe around: two steps, not three - {RarityMods4.Moves.LastChainSteps}", ref bad);
        // One stab per step, and at least one of them from behind.
        Check(RarityMods4.Moves.Stabs == stabs + 2 && RarityMods4.Moves.StabsBehind > behind, $"a blow after each step: {RarityMods4.Moves.Stabs - stabs}, from behind {RarityMods4.Moves.StabsBehind - behind}", ref bad);
        // Flare cues must rise by exactly 2, and Flash.Lit by at least 2.
        Check(Cues(RarityMods4.Moves.Cue.Flare) == flares + 2 && !(RarityMods4.Moves.Flash.Lit < lit + 2), $"the silhouette flared before each step: {Cues(RarityMods4.Moves.Cue.Flare) - flares}", ref bad);
        Check(Cues(RarityMods4.Moves.Cue.Trail) == trails + 2, $"a trail of shadow for each step: {Cues(RarityMods4.Moves.Cue.Trail) - trails}", ref bad);
        Check(mob != null && Dist(mob.transform.position, p.transform.position) < 3.5f, "it ends next to the player", ref bad);
        // A missing mover counts as not busy through ?? false.
        Check(mob != null && !RarityMods2.Habits.Gathering.Contains(mob) && !(RarityMods4.Moves.Mover.Of(mob)?.Busy ?? false), "and is free again", ref bad);
        Retire(mob, made);
        Settle(p, start);
        yield return W(ArenaBumpsMax);

        // two foes around: a Wolf that stands still beside the player
        var wolf = RcSpawn("Wolf", start + side * 6, fwd);
        if (wolf != null)
        {
            made.Add(wolf.gameObject);
            // Tamed, given 100000 health, AI disabled and all speeds set to zero, so it stays put
            // as the second foe.
            wolf.SetTamed(true);
            wolf.SetMaxHealth(100000); wolf.SetHealth(100000);
            var ai = wolf.GetComponent<BaseAI>();
            if (ai != null) ai.enabled = false;
            wolf.m_speed = 0; wolf.m_runSpeed = 0; wolf.m_walkSpeed = 0;
            yield return W(0.4f);
            // Both flags start true, and any counted chain that contradicts them clears them.
            var threeSteps = true;
            var varied = true;
            var counted = 0;
            // Three fresh Shadowsteps, each spawned, awaited for up to 9 s and retired.
            for (var round = 0; round < 3; round++)
            {
                chains = RarityMods4.Moves.ChainsDone;
                mob = SpawnFused(RarityFusion.Fuse.Shadowstep, start + fwd * 9, false, p, made);
                for (float up = 0; up < 9 && RarityMods4.Moves.ChainsDone == chains; up += 0.05f) yield return W(0.05f);
                // Only chains that finished while the Wolf still lived count towards the verdict.
                if (RarityMods4.Moves.ChainsDone == chains + 1 && wolf != null && !wolf.IsDead())
                {
                    counted++;
                    if (RarityMods4.Moves.LastChainSteps != 3) threeSteps = false;
                    var log = RarityMods4.Moves.ChainLog;
                    // Three equal entries in ChainLog mean the same foe was picked for all three
                    // steps.
                    if (log.Count == 3 && log[0] == log[1] && log[1] == log[2]) varied = false;
                }
                Retire(mob, made);
                Settle(p, start);
                yield return W(ArenaBumpsMax);
            }
            // Requiring counted > 0 turns a run with no counted chain into a failure instead of a
            // pass on untouched flags.
            Check(counted > 0 & threeSteps, $"two foes around: three steps in every chain ({counted} chains)", ref bad);
            Check(counted > 0 & varied, "never the same foe three times running", ref bad);
            // Taken out of made before Gone4, so the closing cleanup does not handle it a second
            // time.
            made.Remove(wolf.gameObject);
            Gone4(wolf);
        }
        else
        {
            Check(false, "no Wolf for the second foe", ref bad);
        }
        Settle(p, start);
        yield return W(ArenaBumpsMax);

        // staggered while it gathers: the chain breaks
        chains = RarityMods4.Moves.ChainsDone;
        mob = SpawnFused(RarityFusion.Fuse.Shadowstep, start + fwd * 9, false, p, made);
        mover = null;
        // Polls in LumClipMax steps for up to 8 s until the Mover is seen gathering.
        for (float up = 0; up < 8 && (mover == null || mover.mode != RarityMods4.Moves.Mover.Mode.Gather); up += LumClipMax)
        {
            mover = RarityMods4.Moves.Mover.Of(mob);
            yield return W(LumClipMax);
        }
        if (mover != null && mover.mode == RarityMods4.Moves.Mover.Mode.Gather)
        {
            // Staggered during the gather between steps.
            mob.Stagger(fwd);
            for (float up = 0; up < 2 && RarityMods4.Moves.ChainsDone == chains; up += 0.05f) yield return W(0.05f);
            // The chain must still be counted as done, with exactly one step taken.
            Check(RarityMods4.Moves.ChainsDone == chains + 1 && RarityMods4.Moves.LastChainSteps == 1, $"staggered while it gathers for the next step: the chain breaks after {RarityMods4.Moves.LastChainSteps} step", ref bad);
        }
        else
        {
            Check(false, "the chain never came to its second gathering", ref bad);
        }
        Retire(mob, made);
        // Blink's interval override is lifted before Wraith sets its own.
        ModifierTuning.BlinkEvery.TestValue = null;
        mob = null;
        wolf = null;
        mover = null;
        Settle(p, start);
        yield return W(ArenaBumpsMax);

        // --- Wraith: the chain with Unseen's fade -------------------------------------------
        ModifierTuning.BlinkEvery.TestValue = 4f;
        ModifierTuning.UnseenLasts.TestValue = ArenaBumpsMax;
        ModifierTuning.UnseenEvery.TestValue = 60f;
        chains = RarityMods4.Moves.ChainsDone;
        var wraith = SpawnFused(RarityFusion.Fuse.Wraith, start + fwd * 9, false, p, made);
        // The Wraith's ZDO carries the hide flag polled below. It is null if the spawn failed.
        var zdo = wraith != null ? wraith.m_nview.GetZDO() : null;
        Check(wraith != null && RarityFusion.Has(wraith, RarityFusion.Fuse.Shadowstep) && RarityFusion.Has(wraith, RarityFusion.Fuse.Wraith), "Wraith: the chain holds Shadowstep whole - " + (wraith != null ? RarityFusion.Names(wraith) : ""), ref bad);
        for (float up = 0; up < 8 && RarityMods4.Moves.ChainsDone == chains; up += 0.05f) yield return W(0.05f);
        // Up to 3 s for the first fade to lift before the second chain is watched.
        for (float up = 0; up < 3 && zdo != null && zdo.GetBool(hide, false); up += 0.05f) yield return W(0.05f);
        Check(zdo != null && !zdo.GetBool(hide, false), "between chains Unseen's own fade has ended", ref bad);
        // Sent back to 9 m ahead with a fresh chain baseline, so the second chain starts from the
        // same setup.
        RcPut(wraith, start + fwd * 9);
        Settle(p, start);
        chains = RarityMods4.Moves.ChainsDone;
        mover = RarityMods4.Moves.Mover.Of(wraith);
        var fadedFirst = false;
        var unseenBetween = false;
        // Each hidden sample is sorted by the mover's state: gathering means unseen between steps,
        // while not busy means the fade before the first step.
        for (float up = 0; up < 9 && RarityMods4.Moves.ChainsDone == chains; up += LumClipMax)
        {
            if (zdo != null && zdo.GetBool(hide, false))
            {
                if (mover != null && mover.mode == RarityMods4.Moves.Mover.Mode.Gather) unseenBetween = true;
                else if (mover != null && !mover.Busy) fadedFirst = true;
            }
            yield return W(LumClipMax);
        }
        Check(RarityMods4.Moves.ChainsDone == chains + 1, "a second chain came", ref bad);
        Check(fadedFirst, "it fades when it gathers for the first step", ref bad);
        Check(unseenBetween, "and is unseen again between the steps", ref bad);
        Retire(wraith, made);
        ModifierTuning.BlinkEvery.TestValue = null;
        ModifierTuning.UnseenLasts.TestValue = null;
        ModifierTuning.UnseenEvery.TestValue = null;
        wraith = null;
        zdo = null;
        mover = null;
        Settle(p, start);
        yield return W(ArenaBumpsMax);

        // --- Stalker: the blow out of the unseen --------------------------------------------
        ModifierTuning.UnseenLasts.TestValue = 30f;
        Tunables.TestSet("stalker.window", 1.5f);
        // Spawned 3 m ahead, close enough for Strike to compare blows.
        var stalker = SpawnFused(RarityFusion.Fuse.Stalker, start + fwd * 3, false, p, made);
        zdo = stalker != null ? stalker.m_nview.GetZDO() : null;
        // Up to 3 s for the fade to begin.
        for (float up = 0; up < 3 && zdo != null && !zdo.GetBool(hide, false); up += 0.05f) yield return W(0.05f);
        // A stamp of zero with OutOfUnseen false is the armed, not-yet-swung state.
        Check(zdo != null && zdo.GetBool(hide, false) && RarityMods4.Moves.StalkStamp(stalker) == 0 && !RarityMods4.Moves.OutOfUnseen(stalker), "Stalker: unseen, its blow armed and not yet swung", ref bad);
        if (stalker is Humanoid armed) armed.EquipBestWeapon(p, null, null, null);
        yield return W(0.1f);
        // Baseline blow measured before any swing out of the fade.
        var plain = Strike(stalker, p);
        var litBefore = RarityMods4.Moves.Flash.Lit;
        var flaresBefore = Cues(RarityMods4.Moves.Cue.Flare);
        // swung stays false if the creature is not a Humanoid or StartAttack refuses.
        var swung = stalker is Humanoid first && first.StartAttack(p, false);
        yield return W(0.1f);
        Check(swung && RarityMods4.Moves.StalkStamp(stalker) > 0 && RarityMods4.Moves.OutOfUnseen(stalker), $"its swing out of the unseen is stamped (swing started: {swung})", ref bad);
        Check(Cues(RarityMods4.Moves.Cue.Flare) == flaresBefore + 1 && RarityMods4.Moves.Flash.Lit == litBefore + 1, "the silhouette flares as the swing begins", ref bad);
        var fromFront = Strike(stalker, p);
        // plain must be a real hit above 0.5, and the front blow must exceed plain × (BackstabBlow
        // − 0.25): with plain 20 and BackstabBlow 3, more than 55.
        Check(plain > 0.5f && fromFront > plain * (ModifierTuning.BackstabBlow.Value - 0.25f), $"the blow from the front counts as one in the back: {fromFront:0.0} against {plain:0.0} plain", ref bad);
        // Kept to show that a second swing in the same fade leaves the stamp unchanged.
        var stamp = RarityMods4.Moves.StalkStamp(stalker);
        // 1.6 s, just past the 1.5 s window set above.
        yield return W(1.6f);
        Check(!RarityMods4.Moves.OutOfUnseen(stalker), "the window closes: later blows of the same fade are plain", ref bad);
        var later = Strike(stalker, p);
        // Later blows must fall back below plain × ArenaFlat.
        Check(later < plain * ArenaFlat, $"and deal the plain blow again: {later:0.0}", ref bad);
        // Waits up to 3 s for the current attack to end before swinging again.
        for (float up = 0; up < 3 && stalker.InAttack(); up += 0.1f) yield return W(0.1f);
        swung = stalker is Humanoid second && second.StartAttack(p, false);
        yield return W(0.1f);
        Check(RarityMods4.Moves.StalkStamp(stalker) == stamp, $"a second swing in the same fade is not stamped anew (swing started: {swung})", ref bad);
        // A short fade every 0.5 s. Clearing the hide flag on the ZDO forces a fresh fade to
        // begin.
        ModifierTuning.UnseenLasts.TestValue = ArenaBumpsMax;
        ModifierTuning.UnseenEvery.TestValue = 0.5f;
        zdo.Set(hide, false);
        var armedAgain = false;
        for (float up = 0; up < 8 && !armedAgain; up += 0.05f)
        {
            // Re-armed means hidden again with the stamp back at zero.
            armedAgain = zdo.GetBool(hide, false) && RarityMods4.Moves.StalkStamp(stalker) == 0;
            yield return W(0.05f);
        }
        Check(armedAgain, "the next fade arms the blow again", ref bad);
        Retire(stalker, made);
        ModifierTuning.UnseenLasts.TestValue = null;
        ModifierTuning.UnseenEvery.TestValue = null;
        Tunables.TestSet("stalker.window", null);
        stalker = null;
        zdo = null;
        Settle(p, start);
        yield return W(ArenaBumpsMax);

        // --- Runefall: the leap carves a rune -----------------------------------------------
        ModifierTuning.CarveEvery.TestValue = 60f;
        var runes = RarityMods4.Moves.Runes;
        var slams = Cues(RarityMods4.Moves.Cue.RuneSlam);
        var runer = SpawnFused(RarityFusion.Fuse.Runefall, start + fwd * 10, false, p, made);
        // Up to 6 s for the creature to be seen leaping.
        for (float up = 0; up < 6 && !RarityMods3.Leaping.Contains(runer); up += 0.05f) yield return W(0.05f);
        Check(RarityMods3.Leaping.Contains(runer), $"Runefall: it leaps (said: {RarityMods3.Presence.Of(runer)?.LeapSaid})", ref bad);
        // Taken when the leap is first seen. The leap warning is expected to be centred on this
        // spot.
        var runeSpot = p.transform.position;
        Check(GroundTelegraph.All.Any(g => Warns(g, runeSpot)), "the ground warns of the leap", ref bad);
        // Waits for the landing, then 0.15 s more for the rune to register.
        for (float up = 0; up < 4 && RarityMods3.Leaping.Contains(runer); up += LumClipMax) yield return W(LumClipMax);
        yield return W(0.15f);
        Check(RarityMods4.Moves.Runes == runes + 1 && Cues(RarityMods4.Moves.Cue.RuneSlam) == slams + 1, $"the landing carved a rune: {RarityMods4.Moves.Runes - runes}", ref bad);
        // A second ground warning, of radius CarveReach, centred on the landed creature.
        Check(GroundTelegraph.All.Any(g => Warns(g, runer.transform.position, RarityMods2.CarveReach)), $"the ground warns a second time, of the rune: radius {RarityMods2.CarveReach}", ref bad);
        // Places the player ArenaFlat to the side of where the creature landed.
        RcPut(p, runer.transform.position + side * ArenaFlat);
        // Full health becomes the baseline, so the first drop marks the burst.
        p.SetHealth(p.GetMaxHealth());
        var full = p.GetHealth();
        var since = Time.time;
        var burst = -1f;
        // Samples every LumClipMax for up to CarveDelay + 1 s. burst stays −1 if health never
        // falls by more than 0.1.
        for (float up = 0; up < RarityMods2.CarveDelay + 1 && burst < 0; up += LumClipMax)
        {
            if (p.GetHealth() < full - 0.1f) burst = Time.time - since;
            yield return W(LumClipMax);
        }
        // Passes for bursts from CarveDelay − 0.5 s to CarveDelay + ArenaBumpsMax: with a 2 s
        // delay, from 1.5 s upward. A burst of −1 always fails.
        Check(burst > RarityMods2.CarveDelay - 0.5f && burst < RarityMods2.CarveDelay + ArenaBumpsMax, $"the rune bursts Runecarver's delay later: {burst:0.00} s (delay {RarityMods2.CarveDelay})", ref bad);
        Retire(runer, made);
        ModifierTuning.CarveEvery.TestValue = null;
        runer = null;
        Settle(p, start);
        yield return W(ArenaBumpsMax);

        // --- Meteor: the landing drags ------------------------------------------------------
        Tunables.TestSet("gravitic.every", 60f);
        var ups = Cues(RarityMods4.Moves.Cue.MeteorUp);
        var meteorHits = Cues(RarityMods4.Moves.Cue.MeteorHit);
        var drags = RarityMods4.Moves.Drags;
        // Drag radius is LeapReach × meteor.drag: a 5 m reach with drag 2 gives 10 m.
        var wide = ModifierTuning.LeapReach.Value * Tunables.Of("meteor.drag");
        var meteor = SpawnFused(RarityFusion.Fuse.Meteor, start + fwd * 13, false, p, made);
        for (float up = 0; up < 6 && !RarityMods3.Leaping.Contains(meteor); up += 0.05f) yield return W(0.05f);
        Check(RarityMods3.Leaping.Contains(meteor), $"Meteor: it leaps (said: {RarityMods3.Presence.Of(meteor)?.LeapSaid})", ref bad);
        yield return W(0.1f);
        // The player still stands at start here, so the drag warning is expected around it.
        var dragSpot = start;
        Check(Cues(RarityMods4.Moves.Cue.MeteorUp) == ups + 1 && GroundTelegraph.All.Any(g => Warns(g, dragSpot, wide)), $"the whole drag is marked on the ground from the start of the leap: radius {wide}", ref bad);
        // Moves the player 2.5 m beyond LeapReach from start, outside the burst: 7.5 m out for a 5
        // m reach.
        RcPut(p, dragSpot + side * (ModifierTuning.LeapReach.Value + 2.5f));
        // Copy of the current wells, so the one the landing opens can be picked out as the new
        // one.
        var had = new HashSet<RarityMods3.Gravity.Well>(RarityMods3.Gravity.Wells);
        for (float up = 0; up < 4 && RarityMods3.Leaping.Contains(meteor); up += LumClipMax) yield return W(LumClipMax);
        yield return W(0.05f);
        var well = RarityMods3.Gravity.Wells.FirstOrDefault(w => !had.Contains(w));
        Check(RarityMods4.Moves.Drags == drags + 1 && Cues(RarityMods4.Moves.Cue.MeteorHit) == meteorHits + 1 && well != null, "right after the landing burst the spot drags", ref bad);
        if (well != null)
        {
            // The drag well must open at once, with no warning time, and with a radius within 0.05
            // m of wide.
            Check(Mathf.Abs(well.Radius - wide) < 0.05f && well.Warn < 0.01f && well.Open, $"at once, {well.Radius:0.0} m wide - twice the burst (warn {well.Warn:0.00} s, open {well.Open})", ref bad);
            var away = Dist(p.transform.position, meteor.transform.position);
            var peak = 0f;
            // Samples the fastest drift speed until the well reports Done.
            while (!well.Done)
            {
                peak = Mathf.Max(peak, RarityMods3.Gravity.LastDrift.magnitude);
                yield return W(0.05f);
            }
            yield return W(0.2f);
            var after = Dist(p.transform.position, meteor.transform.position);
            // The player must end more than 1 m closer to the creature, with a peak drift above 2
            // m/s.
            Check(away - after > 1 && peak > 2, $"the player outside the burst was dragged in: {away:0.0} -> {after:0.0} m, peak {peak:0.0} m/s", ref bad);
        }
        Retire(meteor, made);
        Tunables.TestSet("gravitic.every", null);
        meteor = null;
        well = null;
        Settle(p, start);
        yield return W(0.5f);

        // --- Singularity: the black holes and the pulse that feeds them ---------------------
        Tunables.TestSet("gravitic.every", 4f);
        Tunables.TestSet("voidcaller.every", 60f);
        Tunables.TestSet("voidcaller.lasts", 14f);
        var singer = SpawnFused(RarityFusion.Fuse.Singularity, start + fwd * 7, false, p, made);
        List<RarityMods3.Gravity.Well> holes = null;
        // Up to 10 s for at least one unfinished hole, with every such hole open.
        for (float up = 0; up < 10; up += 0.1f)
        {
            holes = RarityMods3.Gravity.Wells.Where(w => w.Kind == RarityMods3.Gravity.Kind.Hole && !w.Done).ToList();
            if (holes.Count > 0 && holes.All(w => w.Open)) break;
            yield return W(0.1f);
        }
        // Expected hole size is voidcaller.radius × singularity.wider: 4 × 1.5 gives 6 m.
        var wantRadius = Tunables.Of("voidcaller.radius") * Tunables.Of("singularity.wider");
        Check(holes != null && holes.Count > 0 && holes.All(w => Mathf.Abs(w.Radius - wantRadius) < 0.1f), $"Singularity: its black holes are {wantRadius:0.0} m wide ({holes?.Count ?? 0} open)", ref bad);
        if (holes != null && holes.Count > 0)
        {
            // Waits up to 3 s for any pull already running to finish before a spot is chosen.
            for (float up = 0; up < 3 && RarityMods3.Gravity.Wells.Any(w => w.Kind == RarityMods3.Gravity.Kind.Pull && !w.Done); up += 0.1f) yield return W(0.1f);
            var centre = singer.transform.position;
            // Fallback: 6.5 m to the side of the creature, used if no candidate below passes.
            var stand = centre + side * 6.5f;
            var best = -1f;
            // Twelve candidates on a 6.5 m circle around the creature, 30° (π/6) apart.
            for (var k = 0; k < 12; k++)
            {
                var a = k * Mathf.PI / 6f;
                var at = centre + (fwd * Mathf.Cos(a) + side * Mathf.Sin(a)) * 6.5f;
                // Level vector to the nearest hole, ignoring height.
                var toHole = holes.OrderBy(w => Dist(w.Centre, at)).First().Centre - at;
                toHole.y = 0;
                var toIt = centre - at;
                toIt.y = 0;
                var gap = toHole.magnitude;
                // A candidate must be 3 to 6.5 m from a hole, with the hole at least 40° away from
                // the creature's direction, and its ground within 1.5 m of the creature's height.
                // The farthest such hole wins. The angle keeps a drag towards the hole distinct
                // from one towards the creature.
                if (gap >= 3 && gap <= 6.5f && Vector3.Angle(toHole, toIt) >= 40 && Mathf.Abs(CreatureGround(at) - centre.y) <= 1.5f && gap > best)
                {
                    best = gap;
                    stand = at;
                }
            }
            Line($"    the player stands {(best > 0 ? $"{best:0.0} m from the nearest hole" : "at the fallback place")}");
            RarityMods3.Gravity.Well pull = null;
            // Pins the player at the chosen spot every 0.03 s for up to 8 s, until a pull is found
            // and has opened.
            for (float up = 0; up < 8 && (pull == null || !pull.Open); up += 0.03f)
            {
                RcPut(p, stand);
                if (pull == null)
                {
                    // The newest unfinished pull.
                    pull = RarityMods3.Gravity.Wells.LastOrDefault(w => w.Kind == RarityMods3.Gravity.Kind.Pull && !w.Done);
                    if (pull != null)
                    {
                        // The hole this pulse is expected to feed: the unfinished one nearest the
                        // stand.
                        var fed = holes.Where(w => !w.Done).OrderBy(w => Dist(w.Centre, stand)).FirstOrDefault();
                        yield return W(0.05f);
                        Check(pull.Warning && GroundTelegraph.All.Any(g => Warns(g, fed.Centre, fed.Radius)), "the pulse's warning rings the hole it will feed", ref bad);
                    }
                }
                yield return W(0.03f);
            }
            Check(pull != null, $"a pulse came while its holes were open (said: {RarityMods3.Presence.Of(singer)?.PullSaid})", ref bad);
            if (pull != null)
            {
                // Baselines taken once the pull is open: the start point, the nearest hole and the
                // distance to the creature.
                var from = p.transform.position;
                var nearest = holes.Where(w => !w.Done).OrderBy(w => Dist(w.Centre, from)).FirstOrDefault();
                var holeAway = nearest != null ? Dist(from, nearest.Centre) : 0f;
                var itAway = Dist(from, singer.transform.position);
                var peak = 0f;
                while (!pull.Done)
                {
                    peak = Mathf.Max(peak, RarityMods3.Gravity.LastDrift.magnitude);
                    yield return W(0.05f);
                }
                yield return W(0.15f);
                // Horizontal movement is projected onto the direction of the nearest hole: 4 m
                // moved with 3.5 m along passes both along > 1 and along > 3.2.
                var moved = p.transform.position - from;
                moved.y = 0;
                var toward = nearest != null ? nearest.Centre - from : Vector3.zero;
                toward.y = 0;
                var along = toward.sqrMagnitude > 0.01f ? Vector3.Dot(moved, toward.normalized) : 0f;
                Check(nearest != null && peak > 5 && along > 1 && along > moved.magnitude * 0.8f,
                    $"the player was dragged towards the nearest hole, not the creature: {along:0.0} m of {moved.magnitude:0.0} m moved, peak {peak:0.0} m/s (hole was {holeAway:0.0} m away, creature {itAway:0.0})", ref bad);
                var heart = nearest != null ? Dist(p.transform.position, nearest.Centre) : 0f;
                // The player must end more than 1 m nearer the hole's centre.
                Check(nearest != null && heart < holeAway - 1, $"and is nearer its heart: {heart:0.0} m", ref bad);
            }
        }
        Retire(singer, made);
        Tunables.TestSet("gravitic.every", null);
        Tunables.TestSet("voidcaller.every", null);
        Tunables.TestSet("voidcaller.lasts", null);
        singer = null;
        holes = null;
        Settle(p, start);
        yield return W(0.8f);

        // --- Abyss: the dive into its own hole ----------------------------------------------
        Tunables.TestSet("gravitic.every", 60f);
        Tunables.TestSet("voidcaller.every", 60f);
        Tunables.TestSet("voidcaller.lasts", 14f);
        var dives = RarityMods4.Moves.Dives;
        var emerged = RarityMods4.Moves.Emerged;
        var diveIns = Cues(RarityMods4.Moves.Cue.DiveIn);
        var holeLives = Cues(RarityMods4.Moves.Cue.HoleLife);
        var heartBlows = RarityMods4.Moves.HeartBlows;
        // Spawned 4 m ahead. Its ZDOID ties wells to it through HoleOf, and is ZDOID.None if the
        // spawn failed.
        var abyss = SpawnFused(RarityFusion.Fuse.Abyss, start + fwd * 4, false, p, made);
        Check(abyss != null && RarityFusion.Has(abyss, RarityFusion.Fuse.Singularity) && RarityFusion.Has(abyss, RarityFusion.Fuse.Abyss), "Abyss: the chain holds Singularity whole - " + (abyss != null ? RarityFusion.Names(abyss) : ""), ref bad);
        var abyssId = abyss != null ? abyss.GetZDOID() : ZDOID.None;
        // Up to 8 s for a hole of its own, then up to 3 s for any pull to finish.
        for (float up = 0; up < 8 && !RarityMods3.Gravity.Wells.Any(w => HoleOf(w, abyssId)); up += 0.1f) yield return W(0.1f);
        for (float up = 0; up < 3 && RarityMods3.Gravity.Wells.Any(w => w.Kind == RarityMods3.Gravity.Kind.Pull && !w.Done); up += 0.1f) yield return W(0.1f);
        Check(RarityMods3.Gravity.Wells.Any(w => HoleOf(w, abyssId) && w.Open), $"its holes are open before it leaps (holes said: {RarityMods3.Presence.Of(abyss)?.HoleSaid}, leap said: {RarityMods3.Presence.Of(abyss)?.LeapSaid})", ref bad);
        Settle(p, start);
        // Moved GbClear along fwd from start, after the player is settled.
        RcPut(abyss, start + fwd * GbClear);
        mover = null;
        // Up to 10 s for the mover to enter Dive.
        for (float up = 0; up < 10 && (mover == null || mover.mode != RarityMods4.Moves.Mover.Mode.Dive); up += 0.05f)
        {
            mover = RarityMods4.Moves.Mover.Of(abyss);
            yield return W(0.05f);
        }
        Check(mover != null && mover.mode == RarityMods4.Moves.Mover.Mode.Dive && RarityMods3.Leaping.Contains(abyss), $"with a hole of its own open its leap is a dive (holes said: {RarityMods3.Presence.Of(abyss)?.HoleSaid}, leap said: {RarityMods3.Presence.Of(abyss)?.LeapSaid})", ref bad);
        if (mover != null && mover.mode == RarityMods4.Moves.Mover.Mode.Dive)
        {
            Check(Cues(RarityMods4.Moves.Cue.HoleLife) == holeLives + 1, "the hole is told to stay open for it", ref bad);
            // Up to 4 s for the dive to land in the hole.
            for (float up = 0; up < 4 && mover.mode == RarityMods4.Moves.Mover.Mode.Dive; up += LumClipMax) yield return W(LumClipMax);
            Check(mover.mode == RarityMods4.Moves.Mover.Mode.Inside && RarityMods4.Moves.Dives == dives + 1 && Cues(RarityMods4.Moves.Cue.DiveIn) == diveIns + 1 && RarityMods4.Moves.Sunk.Contains(abyss), "it came down into the hole and is inside", ref bad);
            // Its hole is taken to be the unfinished hole nearest the creature after the dive.
            var hole = RarityMods3.Gravity.Wells.Where(w => w.Kind == RarityMods3.Gravity.Kind.Hole && !w.Done).OrderBy(w => Dist(w.Centre, abyss.transform.position)).FirstOrDefault();
            Check(hole != null && Dist(hole.Centre, abyss.transform.position) < 0.6f, "at the heart of its hole", ref bad);
            // Radius before growth, the base for the grown-size check.
            var was = hole != null ? hole.Radius : 0f;
            // Exit is read while it is still inside, so the warning and target checks use the spot
            // it will come out at.
            var exit = mover.Exit;
            Check(GroundTelegraph.All.Any(g => Warns(g, exit)), "the ground warns where it will come out", ref bad);
            Check(Dist(mover.Exit, p.transform.position) < 3, $"next to its target: {Dist(mover.Exit, p.transform.position):0.0} m", ref bad);
            // Heart blow struck while it is inside. It is compared with a plain blow after it
            // emerges.
            var heartHurt = StrikeHeart(abyss, p);
            Check(RarityMods4.Moves.HeartBlows == heartBlows + 1, "a blow on the heart while it is inside is counted", ref bad);
            // Up to 3 s for the mover to finish and release it.
            for (float up = 0; up < 3 && mover.Busy; up += LumClipMax) yield return W(LumClipMax);
            Check(!mover.Busy && RarityMods4.Moves.Emerged == emerged + 1 && Dist(abyss.transform.position, p.transform.position) < 3, $"after its second inside it comes out next to the player: {Dist(abyss.transform.position, p.transform.position):0.0} m", ref bad);
            Check(RarityMods3.LastBlowStruck == 1, $"with the landing burst of its leap: struck {RarityMods3.LastBlowStruck}", ref bad);
            Check(!RarityMods4.Moves.Sunk.Contains(abyss) && !RarityMods2.Habits.Gathering.Contains(abyss), "and is free again", ref bad);
            var plainHurt = StrikeHeart(abyss, p);
            // The inside blow must exceed plain × (abyss.hurt − ArenaBumpsMax).
            Check(plainHurt > 0.1f && heartHurt > plainHurt * (Tunables.Of("abyss.hurt") - ArenaBumpsMax), $"the blow at the heart hurt it twice as much: {heartHurt:0.0} against {plainHurt:0.0}", ref bad);
            // Waits abyss.grows plus 0.2 s before reading the radius.
            yield return W(Tunables.Of("abyss.grows") + 0.2f);
            // Expected grown size is was × abyss.wider: a 5 m hole with wider 1.4 should reach 7
            // m, within 0.1 m.
            var grown = was * Tunables.Of("abyss.wider");
            Check(hole != null && Mathf.Abs(hole.Radius - grown) < 0.1f, $"the hole grew: {was:0.0} -> {(hole != null ? hole.Radius : 0f):0.0} m", ref bad);
            Check(hole != null && hole.Open, "and was still open while it grew", ref bad);
        }
        Retire(abyss, made);
        Tunables.TestSet("gravitic.every", null);
        Tunables.TestSet("voidcaller.every", null);
        Tunables.TestSet("voidcaller.lasts", null);
        abyss = null;
        mover = null;
        Settle(p, start);

        // World settings saved at the start are written back before cleanup.
        CreatureRarity.ModsOff.Value = prevOff;
        Plugin.ShieldEnabled.Value = prevShield;
        // Iterates a copy of made. Destroyed entries compare equal to null in Unity and are
        // skipped.
        foreach (var go in made.ToArray())
        {
            if (go == null) continue;
            var ch = go.GetComponent<Character>();
            // Only objects with a Character component go through Gone4. Others are left as they
            // are.
            if (ch != null) Gone4(ch);
        }
        Clear(p);
        // Prints OK only when no check failed, otherwise the count held in bad.
        Line($"  modmergeb: {(bad == 0 ? "OK" : $"{bad} problem(s)")}");
        Line($"  errors: {ErrStop()}");
    }
}
