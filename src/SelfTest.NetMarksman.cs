/*
 * Runs a coroutine that tests the marksman mods across two clients. A second client must be found
 * through NetQA, which then spawns creatures it owns, and this client shoots at them. Each step
 * sets its mod rows, fires, reads the target's health at its owner, and records results through
 * s.Check. The MarksmanNet object s carries the player, problem count, target id, local creature
 * and last reading between steps, while the statics rainLox and f18Hold carry state outside it.
 * The two SetControls patches are installed only after the helper answers, and each later exit
 * removes them.
 */
using System;
using System.Collections;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    #region Marksman net self-test
    /// <summary>Marksman mods against creatures owned by a second client: spectral arrows, return volley,
    /// Arrow Rain on a Lox and the descending spectre. Steps away from creatures left by earlier steps,
    /// finds a clear line of fire and reports each check.</summary>
    internal static IEnumerator NetMarksman(Player p)
    {
        // ErrStart is paired with ErrStop, and every exit path prints ErrStop's result as the last
        // line.
        ErrStart();
        var s = new MarksmanNet();
        s.p = p;
        s.bad = 0;
        Clear(s.p);
        Rows(Array.Empty<Mod>());
        yield return ToArena(s.p);
        s.p.SetGodMode(true);
        var helper = new NetQAResult();
        // The answer lands in helper, and nothing past this point runs unless helper.Answered is
        // set.
        yield return NetQA.Find(s.p, helper, 120f);
        s.Check(helper.Answered, "marksman net: a second client (nethelper) stands next to this one");
        // No patches exist yet on this path, so leaving only needs the summary and the error
        // report.
        if (!helper.Answered)
        {
            Line("  netasc marksman: " + s.bad + " problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }

        var harmony = new Harmony("pov.selftest.marksman.net");
        // Both methods are registered as prefixes on Player.SetControls with Priority.Last, so
        // they run after any other prefixes on that method.
        harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), new HarmonyMethod(typeof(SelfTest), "F18Ctl") { priority = Priority.Last });
        harmony.Patch(AccessTools.Method(typeof(Player), "SetControls"), new HarmonyMethod(typeof(SelfTest), "MkAltCtl") { priority = Priority.Last });

        // Step away from the creatures earlier steps left behind.
        var center = Vector3.zero;
        // Averages the positions of non-player characters within SweepRadius of the player to find
        // where earlier leftovers cluster.
        int near = 0;
        foreach (var c in Character.GetAllCharacters())
        {
            if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, s.p.transform.position) < SweepRadius)
            {
                center += c.transform.position;
                near++;
            }
        }
        if (near > 0)
        {
            // Heads straight away from that average, flattened to the ground plane. For example,
            // with the player at the origin and creatures at (2,0,0) and (4,0,0), the centre is
            // (3,0,0) and the player is moved along -x.
            var away = s.p.transform.position - center / near;
            away.y = 0f;
            // If the player stands on the centre, the offset is nearly zero and cannot be
            // normalized, so the facing direction is used instead.
            if (away.sqrMagnitude < 0.01f) away = s.p.transform.forward;
            away.Normalize();
            var to = s.p.transform.position + away * ArenaRadius;
            // Snaps the destination to solid ground plus 0.5 m when a height is found, and
            // otherwise keeps the player's current height.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(to, out var height, 1000))
                to.y = height + 0.5f;
            s.p.TeleportTo(to, Quaternion.LookRotation(away), true);
            // Waits at most 20 s in 0.25 s steps for the teleport to finish, then allows a further
            // 1.5 s.
            for (float waited = 0f; waited < 20f && s.p.IsTeleporting(); waited += 0.25f)
                yield return W(0.25f);
            yield return W(1.5f);
            Line($"  marksman net: moved 22 m away from {near} creature(s) of earlier steps");
        }

        // Pick the line of fire with the most room around it.
        var dir = RcOpen(s.p, 25f);
        var all = Character.GetAllCharacters();
        float widest = -1f;
        var widestDir = dir;
        for (int i = 0; i < 8; i++)
        {
            var way = Quaternion.Euler(0f, i * 45f, 0f) * dir;
            // room is the smallest sideways distance of any non-player creature inside a corridor
            // from 1 m behind to 9 m ahead, or 99 when the corridor is empty. For example, an
            // offset of (1,0,4) along (0,0,1) gives along 4 and room 1.
            float room = 99f;
            foreach (var c in all)
            {
                if (c == null || c == s.p || c.IsPlayer()) continue;
                var off = c.transform.position - s.p.transform.position;
                off.y = 0f;
                float along = Vector3.Dot(off, way);
                if (along < -1f || along > 9f) continue;
                room = Mathf.Min(room, (off - way * along).magnitude);
            }
            if (room > widest)
            {
                widest = room;
                widestDir = way;
            }
            // The first heading with more than 3 m of room ends the search; otherwise the widest
            // of the eight is kept.
            if (room > 3f) break;
        }
        dir = widestDir;
        RcLook(s.p, dir);
        Line($"  marksman net: line of fire with the nearest other creature {widest:0.0} m from it");
        var bow = Give(s.p, "BowFineWood");
        s.p.GetInventory().AddItem("ArrowWood", 300, 1, 0, 0L, "", false, false);
        yield return Wield(s.p, bow, 4f);

        var target = new NetQAResult();
        // The target is placed 5 m along the chosen line of fire.
        yield return NetQA.Spawn("Greydwarf", s.p.transform.position + dir * 5f, false, 20000f, target, 15f, 0f, true, false, false);
        s.id = target.Id;
        s.Check(s.id != ZDOID.None && NetQA.OwnedByOther(s.id),
            $"marksman net: target owned by the other client ({NetQA.OwnerOf(s.id)}, helper {NetQA.Peer}, me {ZDOMan.GetSessionID()})");
        s.mob = null;
        // The remote target may take time to appear locally, so this polls up to 100 times, 0.1 s
        // apart.
        for (int i = 0; i < 100 && s.mob == null && s.id != ZDOID.None; i++)
        {
            s.mob = ZNetScene.instance.FindInstance(s.id)?.GetComponent<Character>();
            if (s.mob == null) yield return W(0.1f);
        }
        // On this early exit the patches are removed and f18Hold is reset, as at the normal end.
        if (s.mob == null)
        {
            s.Check(false, "marksman net: the other client's target reached this client");
            harmony.UnpatchSelf();
            f18Hold = false;
            Clear(s.p);
            Rows(Array.Empty<Mod>());
            Line("  netasc marksman: " + s.bad + " problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }
        s.r = new NetQAResult();
        s.hits0 = 0;

        // Spectral arrows.
        Rows(new[] { new Mod(Stat.SpectralArcher, 1f, false) { Form = Form.Flat }, new Mod(Stat.FarShot, 1f, false) { Form = Form.Flat } });
        yield return W(0.3f);
        yield return s.ReadTarget();
        float hpStart = s.r.Hp;
        // These counters are snapshotted before the shot and only their deltas are checked, so
        // counts left over from earlier steps do not matter.
        int cues0 = Marksman.Got[7];
        int spectral0 = Marksman.SpectralShots;
        s.ResetHits();
        yield return MkShoot(s.p, dir, s.mob, 0f, 3f);
        yield return s.ReadTarget();
        float hpSpectral = s.r.Hp;
        s.Check(Marksman.Got[7] > cues0, $"marksman net: spectre cue came back through the routed message ({Marksman.Got[7] - cues0})");
        s.Check(Marksman.GhostBow.Has(s.p.GetPlayerID()), "marksman net: ghost bow drawn from the cue");
        // Passing needs a new spectral shot and a health reading that is non-negative and below
        // the pre-shot value.
        s.Check(Marksman.SpectralShots > spectral0 && hpSpectral >= 0f && hpSpectral < hpStart,
            $"marksman net: shot + {Marksman.SpectralShots - spectral0} spectral arrows, {s.Hits()}, health at its owner {hpStart:0} -> {hpSpectral:0} (expected lower)");
        s.Check(NetQA.OwnedByOther(s.id), $"marksman net: the target is still the other client's ({NetQA.OwnerOf(s.id)})");

        // Return volley.
        Rows(new[] { new Mod(Stat.ReturnVolley, 1f, false) { Form = Form.Flat } });
        yield return W(0.3f);
        int returned0 = Marksman.Returned;
        int arrived0 = Marksman.Arrived;
        int shots0 = Marksman.BowShots;
        s.ResetHits();
        yield return MkShoot(s.p, dir, s.mob, 0f, 3f);
        Line($"  marksman net: return volley shot fired {Marksman.BowShots - shots0}, returned so far {Marksman.Returned - returned0}");
        yield return s.ReadTarget();
        float hpVolley = s.r.Hp;
        // Exactly one returned and one arrived arrow are required. Health is compared with
        // hpSpectral, so only this step's damage counts.
        s.Check(Marksman.Returned - returned0 == 1 && Marksman.Arrived - arrived0 == 1 && hpVolley >= 0f && hpVolley < hpSpectral,
            $"marksman net: returned {Marksman.Returned - returned0}, arrived {Marksman.Arrived - arrived0} (expected 1 and 1), {s.Hits()}, health at its owner {hpSpectral:0} -> {hpVolley:0} (expected lower)");
        s.Check(NetQA.OwnedByOther(s.id), $"marksman net: the target is still the other client's ({NetQA.OwnerOf(s.id)})");

        // Arrow Rain on a Lox the other client owns.
        var loxSpawn = new NetQAResult();
        rainLox = ZDOID.None;
        // This is the fallback spot 9 m ahead and 3 m to the right of the line of fire; any
        // candidate below that scores replaces it.
        var spot = s.p.transform.position + dir * 9f + Vector3.Cross(Vector3.up, dir) * 3f;
        float bestScore = float.MinValue;
        bool bestClear = false;
        int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "terrain", "piece", "vehicle");
        var eye = s.p.GetEyePoint();
        // Twenty-four candidates 15° apart sit on an 8 m ring measured from world forward, not
        // from the line of fire.
        for (int i = 0; i < 24; i++)
        {
            var way = Quaternion.Euler(0f, i * 15f, 0f) * Vector3.forward;
            var at = s.p.transform.position + way * 8f;
            if (ZoneSystem.instance == null || !ZoneSystem.instance.GetSolidHeight(at, out var ground, 1000)) continue;
            at.y = ground;
            // The sight check runs from the eye to a point ArenaFlat above the candidate's ground
            // and stops 0.3 m short.
            var ray = at + Vector3.up * ArenaFlat - eye;
            bool clearLine = !Physics.Raycast(eye, ray.normalized, out _, ray.magnitude - 0.3f, mask, QueryTriggerInteraction.Ignore);
            float drop = Mathf.Abs(ground - s.p.transform.position.y);
            // A clear line adds 10, ground within 0.5 m of the player's adds 5 (a larger drop
            // subtracts its size), and distance from the first target adds up to 6. For example,
            // clear, 0.3 m and 7 m gives 21, while blocked, 2 m and 4 m gives 2.
            float score = (clearLine ? 10f : 0f) + (drop <= 0.5f ? 5f : -drop) + Mathf.Min(6f, Vector3.Distance(at, s.mob.transform.position));
            if (score > bestScore)
            {
                bestScore = score;
                spot = at;
                bestClear = clearLine;
            }
        }
        Line(string.Format("  marksman net: rain spot {0}, clear line to its body {1}, ground {2:+0.0;-0.0} m from the player's, {3:0.0} m from the first target",
            spot.ToString("F1"), bestClear ? "yes" : "no", spot.y - s.p.transform.position.y, Vector3.Distance(spot, s.mob.transform.position)));
        yield return NetQA.Spawn("Lox", spot, false, 20000f, loxSpawn, 15f, 0f, true, true, false);
        var rain = default(RainTarget);
        rain.lox = loxSpawn.Id != ZDOID.None ? ZNetScene.instance.FindInstance(loxSpawn.Id)?.GetComponent<Character>() : null;
        // rainLox is reset to None at the start of this step and is set even when the spawn
        // failed.
        rainLox = loxSpawn.Id;
        s.Check(rain.lox != null && NetQA.OwnedByOther(loxSpawn.Id), $"marksman net: Lox for the rain owned by the other client ({NetQA.OwnerOf(loxSpawn.Id)})");
        if (rain.lox != null)
        {
            Rows(new[] { new Mod(Stat.SkyVolley, 1f, false) { Form = Form.Flat }, new Mod(Stat.AreaPct, -0.5f, false) { Form = Form.More } });
            yield return W(0.3f);
            var loxBefore = new NetQAResult();
            yield return NetQA.Inspect(loxSpawn.Id, loxBefore, 5f);
            float loxHp0 = loxBefore.Hp;
            int rainCues0 = Marksman.Got[14];
            int fallen0 = Marksman.Rain.Fallen;
            int rainHits0 = Marksman.Rain.RainHits;
            // Aims at the Lox once before the press, then again each frame while the rain charges.
            s.AimAtLox(ref rain);
            yield return W(0.2f);
            yield return MkAltPress();
            float offBy = 99f;
            float start = Time.time;
            // Runs frame by frame for at most 8 s while the rain charges or stays locked. offBy
            // keeps the last charging frame's ground distance, and stays 99 if charging never
            // happens, so the next check fails.
            while ((Marksman.Rain.Charging || Marksman.Rain.Locked) && Time.time - start < 8f)
            {
                if (Marksman.Rain.Charging)
                {
                    s.AimAtLox(ref rain);
                    offBy = Vector3.Distance(new Vector3(Marksman.Rain.ZoneAt.x, 0f, Marksman.Rain.ZoneAt.z),
                        new Vector3(rain.lox.transform.position.x, 0f, rain.lox.transform.position.z));
                }
                yield return null;
            }
            // Leaves 1.5 s for the arrows to land before health is read again.
            yield return W(1.5f);
            var loxAfter = new NetQAResult();
            yield return NetQA.Inspect(loxSpawn.Id, loxAfter, 5f);
            float loxHp1 = loxAfter.Hp;
            s.Check(Marksman.Got[14] > rainCues0, $"marksman net: the rain circle came back through the routed message ({Marksman.Got[14] - rainCues0})");
            s.Check(offBy < 1f, string.Format("marksman net: the rain circle on the Lox when loosed, {0:0.0} m off (expected < 1); the aim ray met {1}, the Lox at {2}",
                offBy, Marksman.Rain.LastAimHit, rain.lox.transform.position.ToString("F1")));
            s.Check(Marksman.Rain.Fallen > fallen0 && Marksman.Rain.RainHits > rainHits0 && loxHp1 >= 0f && loxHp1 < loxHp0,
                $"marksman net: Arrow Rain {Marksman.Rain.Fallen - fallen0} arrows, {Marksman.Rain.RainHits - rainHits0} struck here, health at its owner {loxHp0:0} -> {loxHp1:0} (expected lower)");
            s.Check(NetQA.OwnedByOther(loxSpawn.Id), $"marksman net: the Lox is still the other client's ({NetQA.OwnerOf(loxSpawn.Id)})");
        }

        // The descending spectre.
        Rows(new[] { new Mod(Stat.SpectralArcher, 1f, false) { Form = Form.Flat }, new Mod(Stat.SpectreDescends, 1f, false) { Form = Form.Flat } });
        yield return W(0.3f);
        int shots1 = Marksman.BowShots;
        yield return MkShoot(s.p, dir, s.mob, 0f, 3f);
        // If no minion appeared after one shot, one more shot is tried.
        var spectre = Marksman.Descend.Minion;
        Line($"  marksman net: bow shots {Marksman.BowShots - shots1}, last spectre call: {Marksman.Descend.LastWhy}");
        if (spectre == null)
        {
            yield return MkShoot(s.p, dir, s.mob, 0f, 3f);
            spectre = Marksman.Descend.Minion;
            Line("  marksman net: retry, last spectre call: " + Marksman.Descend.LastWhy);
        }
        // GearOf is also called when no spectre exists. The check needs both a minion and
        // "W=BowFineWood" in its gear text.
        var gear = Marksman.Descend.GearOf(spectre);
        s.Check(spectre != null && gear.Contains("W=BowFineWood"),
            $"marksman net: spectre minion {spectre != null}, gear in ZDO '{gear}', last call: {Marksman.Descend.LastWhy}");
        if (spectre != null)
        {
            var blows = new SpectreBlows();
            var spectreId = spectre.m_nview.GetZDO().m_uid;
            // The spectre must belong to this client, unlike the targets.
            s.Check(!NetQA.OwnedByOther(spectreId), $"marksman net: the spectre is this client's minion (owner {NetQA.OwnerOf(spectreId)})");
            blows.before = 0f;
            blows.after = 0f;
            // Health is sampled before and after a 7 s wait with no shots in between, so any drop
            // is credited to the spectre alone.
            yield return s.SampleFoes(blows.Before);
            s.ResetHits();
            yield return W(7f);
            yield return s.SampleFoes(blows.After);
            s.Check(blows.before > 0f && blows.after < blows.before,
                $"marksman net: the spectre's own blows at the other client's creatures, {s.Hits()}, their health {blows.before:0} -> {blows.after:0} (expected lower)");
            // The spectre is destroyed so it does not linger into later steps.
            ZNetScene.instance.Destroy(spectre.gameObject);
        }

        // Cleanup here is the same as on the missing-target exit.
        harmony.UnpatchSelf();
        f18Hold = false;
        Clear(s.p);
        Rows(Array.Empty<Mod>());
        // The summary reads OK only when no check failed.
        Line("  netasc marksman: " + (s.bad == 0 ? "OK" : s.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
    #endregion
}
