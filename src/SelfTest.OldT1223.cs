/*
 * Two coroutine self-tests drive a live player, log each check as an ok or FAIL line and print a
 * summary with the errors collected between ErrStart and ErrStop. The first fires a real staff
 * fireball under four area-of-effect modifier setups and measures the projectile radius, the
 * spawned explosion's radius (captured by a temporary Harmony postfix on Aoe.Setup while t1223On
 * is set) and a ground patch's radius against the base. The second launches a hall-map run, waits
 * in the arena for the lobby exit, checks it is shut and grounded, sets the run's status and waits
 * for it to open. Both restore state in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
	// — one Globals/Effects pipeline for every action source —
	static System.Collections.IEnumerator T1223(Player p)
	{
		var bad = 0;
		ErrStart();
		// Logs the check, bumps bad only on failure, and hands the condition back unchanged.
		bool g(bool ok, string m) { Line((ok ? "  ok   " : "  FAIL ") + m); if (!ok) bad++; return ok; }
		Clear(p);
		Rows(); // empty

		var bolt = GiveRaw(p, "StaffFireball");
		var pfb = bolt?.m_shared.m_attack.m_attackProjectile;
		var proj = pfb != null ? pfb.GetComponent<Projectile>() : null;
		var aoeChild = proj?.m_spawnOnHit != null ? proj.m_spawnOnHit.GetComponentInChildren<Aoe>(true) : null;
		// Either kind of area counts here; the per-mode check below measures whichever one the
		// fireball actually has.
		g(proj != null && (proj.m_aoe > 0f || aoeChild != null), "t1727 real fireball area exists");

		// one measured shot: projectile area, the separate explosion's radius, and a ground patch's radius
		if (proj != null)
		{
			var harmony = new Harmony("pov.selftest.area1024");
			// The patch is removed in the finally block, so the hook does not stay on if the loop
			// throws.
			harmony.Patch(AccessTools.Method(typeof(Aoe), "Setup"), postfix: new HarmonyMethod(typeof(SelfTest), nameof(T1223AoePost)));
			t1223On = true;
			try
			{
				// Mode 0 adds no area; 1 adds it to everything, 2 only to spells, 3 only at full
				// eitr. Modes 1 to 3 should all double the base, e.g. a 3.00 radius becomes 6.00.
				for (var mode = 0; mode < 4; mode++)
				{
					// Old patches are cleared so the ground lookup below can only match this
					// shot's patch.
					foreach (var old in GroundEffects.All.ToArray()) { if (old != null) GroundEffects.Remove(old); }
					var m = new Mod(Stat.AreaOfEffect, mode != 0 ? 1f : 0f);
					if (mode == 2) m.Overs = new[] { Subject.Spell };
					if (mode == 3) m.Gates = new[] { new Gate(Condition.FullEitr, 0f) };
					Rows(
						new Mod(Stat.MaxEitrFlat, 1000f) { Form = Form.Flat },
						m,
						new Mod(Stat.CreateGround, 1f) { Form = Form.Flat, Overs = new[] { Subject.Spell, Subject.Fire } });
					// Recomputed before the refill so the raised maximum exists and the full-eitr
					// gate of mode 3 can hold.
					Effects.RecomputeFood(p);
					p.AddEitr(99999f);
					yield return W(.5f);
					t1223Blasts.Clear();
					var at = p.transform.position + p.transform.forward * 10f;
					at.y = TgGround(at);
					// Fired straight down from 5 m above a ground point 10 m ahead, so it lands
					// close by on open ground.
					var shot = Shoot(p, bolt, null, pfb, at + Vector3.up * 5f, Vector3.down * 30f);
					var shotAoe = shot != null ? shot.m_aoe : -1f;
					yield return W(1.5f);
					var expect = mode != 0 ? 2f : 1f;
					var blast = t1223Blasts.Count > 0 ? t1223Blasts[0].Item2 : -1f;
					// A projectile with its own radius is judged on that; otherwise the first
					// recorded blast is used, and -1 (none recorded) always fails the 0.01
					// tolerance.
					var pass = proj.m_aoe > 0f ? Mathf.Abs(shotAoe - proj.m_aoe * expect) < .01f :
						aoeChild != null && Mathf.Abs(blast - aoeChild.m_radius * expect) < .01f;
					g(pass, $"t1727 mode {mode} (base/global/spell/full-eitr): projectile radius {shotAoe:0.00}, expected {proj.m_aoe * expect:0.00}; separate explosion {blast:0.00}");
					// The patch is matched by skill and element rather than taken as the first one
					// found.
					var p1 = GroundEffects.All.FirstOrDefault(z => z != null && (z.Skill == "" || z.Skill == "Fireball") && (z.Element == 0 || z.Element == 3));
					g(p1 != null && Mathf.Abs(p1.Radius - Tunables.Of("groundfield.radius") * expect) < .01f, $"t1727 ground mode {mode}: {GroundEffects.LastImpact}, found {p1 != null}");
					if (shot != null) ZNetScene.instance.Destroy(shot.gameObject);
					shot = null;
				}
			}
			finally
			{
				t1223On = false;
				harmony.UnpatchSelf();
				foreach (var old in GroundEffects.All.ToArray()) { if (old != null) GroundEffects.Remove(old); }
			}
		}

		Clear(p);
		Rows();
		Line("  area1024: " + (bad != 0 ? $"{bad} problem(s)" : "OK"));
		Line("  errors: " + ErrStop());
	}

	// — the arena lobby's way back out —
	// The way back to the lobby stands in the arena before the fight, shut while the guardian
	// lives and open once it has fallen.
	static System.Collections.IEnumerator ArenaExitGate(Player p)
	{
		ErrStart();
		acBad = 0;
		Clear(p);
		p.SetGodMode(true);
		var toMap = ToArena(p);
		yield return toMap;
		HmPurgeMine(p);
		// The player is read again after the trip instead of reusing the reference taken before
		// it.
		p = Player.m_localPlayer;
		var pid = p.GetPlayerID();
		var startPos = p.transform.position;
		try
		{
			var deep = HmDeepMap();
			var launched = HmLaunch(deep, pid);
			Ac(launched.Item1, "a run launched: " + launched.Item2);
			HallMapRun run = null;
			yield return HmEnterLobby(p, deep, r => run = r);
			Ac(run != null, "the run's lobby is here");
			if (run == null) yield break;
			run.MoveTo(HallMapRun.Dest.ArenaSafe);
			// polled until it turns up: it must be there while the guardian is still standing
			HallMapProp exit = null;
			// Checked every quarter second until the exit appears or the counter reaches
			// SweepRadius.
			for (var st = 0f; st < SweepRadius && exit == null; st += .25f)
			{ exit = FindLobbyExit(run); yield return W(.25f); }
			Ac(exit != null, "the way back stands in the arena before the fight");
			if (exit == null) yield break;
			yield return W(1);
			// Shut while the guardian still stands.
			exit = FindLobbyExit(run);
			if (exit == null) { Ac(false, "the way back went away with the arena's props"); yield break; }
			// Shut means ShownState 0 and the sealed hover text.
			Ac(exit.ShownState == 0 && exit.GetHoverText().Contains(L.Id("enc.hmap.exit-sealed", "It opens when the guardian falls")), $"shut while the guardian lives: state {exit.ShownState}, «{exit.GetHoverText().Replace('\n', ' ')}»");
			// Standing on the floor beside the altar.
			var grounded = Physics.Raycast(exit.transform.position + Vector3.up * 1.5f, Vector3.down, out var hit, 3f, ~0, QueryTriggerInteraction.Ignore);
			// With no hit within 3 m below a point 1.5 m above the exit, drop becomes 99 and the
			// floor check fails.
			var drop = grounded ? exit.transform.position.y - hit.point.y : 99f;
			Ac(grounded && Mathf.Abs(drop) < 0.6f, $"stands on the floor beside the altar: {drop:0.00} m above the ground under it");
			// Placed 4 m behind the exit's forward direction, slightly raised, so the screenshot
			// frames it.
			Player.m_localPlayer.transform.position = exit.transform.position - exit.transform.forward * 4f + Vector3.up * .3f;
			yield return W(1);
			ScreenCapture.CaptureScreenshot((string.IsNullOrEmpty(Out) ? "pov-shot" : Out) + "-arenaexit-shut.png");
			yield return W(.5f);
			// The guardian falls.
			{ var znv = run.GetComponent<ZNetView>(); znv.ClaimOwnership(); znv.GetZDO().Set("hm.status", 4); }
			// polled until the altar reads open or the clock runs out
			HallMapProp open = null;
			// Waits at most 10 seconds for state 1.
			for (var st = 0f; st < 10f; st += .25f)
			{
				open = FindLobbyExit(run);
				if (open != null && open.ShownState == 1) break;
				yield return W(.25f);
			}
			Ac(open != null && open.ShownState == 1 && open.GetHoverText().Contains(L.Id("enc.hmap.use.back", "Back to the lobby")), $"open once the guardian has fallen: state {open?.ShownState}");
			yield return W(1);
			ScreenCapture.CaptureScreenshot((string.IsNullOrEmpty(Out) ? "pov-shot" : Out) + "-arenaexit-open.png");
			yield return W(.5f);
		}
		finally
		{
			var pp = Player.m_localPlayer;
			if (pp != null)
			{
				pp.SetGodMode(false);
				// Only a player left above 3000 m is sent back to the start position.
				if (pp.transform.position.y > 3000f) pp.TeleportTo(startPos + Vector3.up, Quaternion.identity, true);
				HmPurgeMine(pp);
			}
			Line("  arenaexit: " + (acBad == 0 ? "OK" : acBad + " problem(s)") + "; errors: " + ErrStop());
		}
	}
}
