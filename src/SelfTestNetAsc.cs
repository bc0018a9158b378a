/*
 * Two coroutine self-tests check that spell and echo effects actually reach their targets. Ms
 * patches Character.Damage and Player.SetControls through Harmony, then gives the player a series
 * of staffs and bombs. For each one it holds the attack at a high-health dummy and compares the
 * hit count against a minimum. Ne moves to an arena, finds a second client through NetQA and
 * spawns Greylings owned by that client. It snapshots the ArenaSpearman and EchoFx counters before
 * a strike and judges the differences afterwards. Both tests reset the shared bad counter, record
 * checks through Fzy and end by printing that count and the errors collected between ErrStart and
 * ErrStop.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		/// <summary>
		/// For each case this grants and wields the item, refills Eitr and stamina, and places a
		/// fresh dummy dist metres ahead. It then holds the attack for 2.5 s and waits 5 s for
		/// projectiles to land before comparing msHits with the case's minimum.
		/// </summary>
		private static IEnumerator Ms(Player p)
		{
			ErrStart();
			bad = 0;
			// Patches made through this Harmony id are removed together by UnpatchSelf once all
			// cases have run.
			var h = new Harmony("pov.selftest.multistaff");
			h.Patch(AccessTools.Method(typeof(Character), "Damage"), new HarmonyMethod(typeof(SelfTest), nameof(MsCount)));
			// Priority.Last makes F18Ctl run after any other prefix on SetControls, and f18Hold is
			// set only while the attack is held.
			h.Patch(AccessTools.Method(typeof(Player), nameof(Player.SetControls)), new HarmonyMethod(typeof(SelfTest), nameof(F18Ctl)) { priority = Priority.Last });
			var hold = AccessTools.Field(typeof(Player), "m_attackHold");
			var fwd = p.transform.forward;
			// Flattening and renormalising keeps the dummy on a level line ahead even when the
			// player faces up or down, so a forward of (0, 0.6, 0.8) becomes (0, 0, 1).
			fwd.y = 0f; fwd.Normalize();
			// plenty of Eitr and stamina
			Rows(new Mod(Stat.MaxEitrFlat, 2000f) { Form = Form.Flat },
				new Mod(Stat.MaxStaminaFlat, 500f) { Form = Form.Flat });
			yield return W(0.5f);
			// Tuple fields are the item name, flat extra projectiles, the minimum hits and the
			// dummy distance in metres.
			var cases = new[]
			{
				("StaffLightning", 0f, 3, 3f),            // forked burst: one hit per ball
				("StaffLightning", 0f, 1, 7f),            // a single ball at range
				("PT_StaffStorm", 0f, 3, 7f),             // forked storm: one hit per bolt
				("StaffClusterbomb", 0f, 2, 7f),          // forked clusterbomb: one hit per bomb
				("BombBile", 2f, 3, 7f),                  // bile flow: one lump per wave
				("BombOoze", 2f, 3, 7f)                   // ooze volley: one lump per bomb
			};
			foreach (var cs in cases)
			{
				var name = cs.Item1; var extra = cs.Item2; var minHits = cs.Item3; float dist = cs.Item4;
				Clear(p);
				yield return W(0.3f);
				// Rows is applied again with this case's ExtraProjectiles, so both bomb cases get
				// +2 and the staffs get none.
				Rows(new Mod(Stat.MaxEitrFlat, 2000f) { Form = Form.Flat },
					new Mod(Stat.MaxStaminaFlat, 500f) { Form = Form.Flat },
					new Mod(Stat.ExtraProjectiles, extra) { Form = Form.Flat });
				yield return W(0.4f);
				var it = Give(p, name);
				// A missing item skips only this case, and the loop continues with the next.
				if (it == null) { Line("  " + name + ": no item, skipped"); continue; }
				if (name.StartsWith("Bomb")) it.m_stack = 20;   // so the per-wave charge is guaranteed
				yield return Wield(p, it, 4f);
				yield return W(1f);
				// Food and resources are refreshed after wielding so each volley starts from full
				// pools.
				Effects.RecomputeFood(p);
				p.AddEitr(9999f);
				p.AddStamina(9999f);
				var rows = Implicits.Rows(it);
				// vs only appears in the report and does not affect the pass condition.
				var vs = Progress.Current?.Stats?.Has(Stat.VolleyShotgun) == true;
				// The previous dummy is destroyed first so that hits from one case cannot land on
				// an old target.
				if (bvDummy != null) ZNetScene.instance.Destroy(bvDummy.gameObject);
				bvDummy = GhostDummy(p.transform.position + fwd * dist, -fwd);
				bvDummy.SetMaxHealth(1000000f);
				bvDummy.SetHealth(1000000f);
				yield return W(0.8f);
				// The aim runs from the eye to the dummy's centre, and it is reapplied on every
				// step so it stays fixed while the attack is held.
				var dir = (bvDummy.GetCenterPoint() - p.GetEyePoint()).normalized;
				p.transform.rotation = Quaternion.LookRotation(fwd);
				p.SetLookDir(dir, 0f);
				msHits = 0; f18Hold = true;
				// The loop runs 25 steps of 0.1 s, setting the private m_attackHold field through
				// reflection on each step.
				for (float s = 0f; s < 2.5f; s += 0.1f)
				{
					p.SetLookDir(dir, 0f);
					hold.SetValue(p, true);
					yield return W(0.1f);
				}
				f18Hold = false; hold.SetValue(p, false);
				for (float s = 0f; s < 5f; s += 0.1f) { p.SetLookDir(dir, 0f); yield return W(0.1f); }
				// For example, StaffLightning at 3 m passes only with msHits of 3 or more.
				Fzy(msHits >= minHits, string.Format("{0} at {1:0} m: implicit [{2}], Shotgun active {3}, extra projectiles +{4:0}: {5} hits on the dummy (expected at least {6})",
					name, dist, string.Join(AgComma, rows.ConvertAll(r => r.Item1.Id)), vs, extra, msHits, minHits));
			}
			// Cleanup unpatches, removes the dummy and applies an empty mod list so later tests
			// start without these stats.
			h.UnpatchSelf();
			if (bvDummy != null) ZNetScene.instance.Destroy(bvDummy.gameObject);
			Clear(p);
			Rows(System.Array.Empty<Mod>());
			Line("  multistaff: " + (bad == 0 ? "OK" : bad + " problem(s)"));
			Line("  errors: " + ErrStop());
		}

		/// <summary>Arena spearman echoes against Greylings owned by a second client.</summary>
		private static IEnumerator Ne(Player p)
		{
			ErrStart();
			bad = 0;
			Clear(p); Rows(System.Array.Empty<Mod>());
			yield return ToArena(p);
			p.SetGodMode(true);
			var peer = new NetQAResult();
			// The test waits up to 120 s for a peer and, if none answers, reports and ends without
			// spawning anything.
			yield return NetQA.Find(p, peer, 120f);
			Fzy(peer.Answered, "a second client (nethelper) stands next to this one");
			if (!peer.Answered) { Line("  netasc arena spearman: " + bad + " problem(s)"); Line("  errors: " + ErrStop()); yield break; }
			// A Rank of One: the echoes land on a Greyling owned by the other client
			var fwd = RcOpen(p, 12f);
			var spear = GiveRaw(p, "SpearBronze");
			yield return Wield(p, spear, 4f);
			yield return W(0.4f);
			var mod = new Mod(Stat.EchoThrusts, 1f) { Form = Form.Flat, Overs = new[] { Subject.Spears } };
			var mine = new NetQAResult(); var far = new NetQAResult();
			yield return Dummies();
			// The 20000 passed here matches the health ceiling checked in the Next Opponent case.
			yield return NetQA.Spawn("Greyling", p.transform.position + fwd * 1.8f, false, 20000f, mine, 15f);
			yield return Further(mine);
			var fo = FindTarget(mine.Id);
			Fzy(fo != null && NetQA.OwnedByOther(mine.Id), "echo target owned by the other client (" + NetQA.OwnerOf(mine.Id) + ", helper " + NetQA.Peer + ")");
			if (fo != null)
			{
				Rows(mod, new Mod(Stat.ExtraStrikes, 3f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
					new Mod(Stat.EchoAnchor, 1f));
				yield return W(0.3f);
				yield return NetQA.Inspect(mine.Id, far);
				// Counters are snapshotted before Tick so that every check below uses only
				// differences caused by this strike.
				var pre = far.Hp; var made = ArenaSpearman.Made; var ghosts = EchoFx.GhostsSent; var series = ArenaSpearman.SeriesMade;
				var anchored = ArenaSpearman.Anchored;
				ArenaSpearman.DamageSum = 0f; ArenaSpearman.DamageHits = 0;
				yield return Tick(fo);
				yield return W(2.5f);
				yield return NetQA.Inspect(mine.Id, far);
				var post = far.Hp;
				Line(string.Format("  series {0} ({1}), echoes went to {2} (ours {3}), owner now {4} (other {5})",
					ArenaSpearman.SeriesMade - series, ArenaSpearman.LastSeries, FoinOf(), mine.Id, NetQA.OwnerOf(mine.Id), NetQA.OwnedByOther(mine.Id)));
				Fzy(ArenaSpearman.LastTarget == fo, "A Rank of One: the echoes went to B's Greyling (" + FoinOf() + ", expected " + mine.Id + ")");
				Fzy(ArenaSpearman.Made - made == 3, "A Rank of One: echo thrusts made here at B's Greyling " + (ArenaSpearman.Made - made) + " (expected 3)");
				var sent = ArenaSpearman.DamageSum;
				var applied = pre - post;
				// Damage passes inside a window: with 300 sent, the health lost must fall in [150,
				// 800), which allows for armour without counting damage twice.
				Fzy(pre > 0f && applied >= sent * 0.5f && applied < sent * 2f + 200f, "A Rank of One: B's Greyling health " + pre.ToString("0") + " -> " + post.ToString("0") + " (lost " + applied.ToString("0") + "; echoes sent " + sent.ToString("0") + " before its armour) - damage applied once at the owner");
				Fzy(EchoFx.GhostsSent - ghosts >= 3, "A Rank of One: spectral spears routed to other clients " + (EchoFx.GhostsSent - ghosts) + " (expected 3)");
				Fzy(ArenaSpearman.Anchored - anchored >= 1, "Pinned on the Point: anchored pushes built here for B's pushback (" + (ArenaSpearman.Anchored - anchored) + ")");
				Cl(fo);
			}
			// Press the Line with a live second client
			fo = null; peer = new NetQAResult(); yield return Dummies();
			yield return NetQA.Spawn("Greyling", p.transform.position + fwd * 1.8f, false, 20000f, peer, 15f);
			yield return Further(peer);
			fo = FindTarget(peer.Id);
			Fzy(fo != null && NetQA.OwnedByOther(peer.Id), "Press the Line target owned by the other client (" + NetQA.OwnerOf(peer.Id) + ")");
			if (fo != null)
			{
				Rows(mod, new Mod(Stat.ExtraStrikes, 8f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
					new Mod(Stat.EchoRush, 1f));
				yield return W(0.3f);
				var rushes = ArenaSpearman.Rushes; var pseries = ArenaSpearman.SeriesMade;
				yield return Tick(fo);      // our single strikes now, the echoes go to B's
				float ws = 0f;
				// This waits up to 1.5 s of frame time for a new series to start before staggering
				// the target, so the rush has a running series.
				while (ArenaSpearman.SeriesMade == pseries && ws < 1.5f) { yield return null; ws += Time.deltaTime; }
				fo.Stagger(-fwd);
				yield return W(1.5f);
				Line(string.Format("  Press the Line: echoes went to {0} (ours {1}), staggering here {2}", FoinOf(), peer.Id, fo.IsStaggering()));
				Fzy(ArenaSpearman.Rushes - rushes == 1, "Press the Line: rush on B's staggered Greyling " + (ArenaSpearman.Rushes - rushes) + " (expected 1; owner " + NetQA.OwnerOf(peer.Id) + ", other " + NetQA.OwnedByOther(peer.Id) + ")");
				Cl(fo);
			}
			// Next Opponent with a live second client: the owner retargets and moves on
			fo = null;
			peer = new NetQAResult(); var mine2 = new NetQAResult();
			yield return Dummies();
			yield return NetQA.Spawn("Greyling", p.transform.position + fwd * 1.8f, false, 20000f, peer, 15f);
			// Cross(up, fwd) is horizontal and perpendicular to fwd, so the neighbour stands 1.5 m
			// to the player's right of the first Greyling.
			yield return NetQA.Spawn("Greyling", p.transform.position + fwd * 1.8f + Vector3.Cross(Vector3.up, fwd) * 1.5f, false, 20000f, mine2, 15f);
			yield return Further(peer);
			yield return Further(mine2);
			fo = FindTarget(peer.Id);
			var side = FindTarget(mine2.Id);
			Fzy(fo != null && side != null && NetQA.OwnedByOther(peer.Id) && NetQA.OwnedByOther(mine2.Id), "Next Opponent targets owned by the other client (" + NetQA.OwnerOf(peer.Id) + ", " + NetQA.OwnerOf(mine2.Id) + ")");
			if (fo != null && side != null)
			{
				Rows(mod, new Mod(Stat.ExtraStrikes, 20f) { Form = Form.Flat, Overs = new[] { Subject.Spears } },
					new Mod(Stat.EchoRetarget, 1f), new Mod(Stat.EchoAnchor, 1f));
				yield return W(0.3f);
				var moved = ArenaSpearman.Retargeted; var series = ArenaSpearman.SeriesMade;
				yield return Tick(fo);
				var t = 0f;
				// Without a new series within 2 s, began stays false and the final check fails.
				while (ArenaSpearman.SeriesMade == series && t < 2f) { yield return null; t += Time.deltaTime; }
				bool began = ArenaSpearman.SeriesMade > series;
				Line(string.Format("  Next Opponent: series began {0} ({1}) at {2} (first {3}, neighbour {4}), running {5}",
					began, ArenaSpearman.LastSeries, FoinOf(), peer.Id, mine2.Id, ArenaSpearman.Running));
				// kill the first target through the other client so the echoes must move on
				NetQA.Hit(mine2.Id, peer.Id, 1000000f);
				var t0 = Time.time; bool gone = false;
				// The loop waits up to 4 s for a retarget and logs the first frame on which the
				// first target's death is visible here.
				while (Time.time - t0 < 4f && ArenaSpearman.Retargeted == moved)
				{
					if (!gone && (fo == null || fo.IsDead() || fo.GetHealth() <= 0f)) { gone = true; Line("  Next Opponent: first target's death seen here after " + (Time.time - t0).ToString("0.00") + " s"); }
					yield return null;
				}
				// The check is repeated because the loop can exit on a retarget before it ever
				// tests the target's health.
				if (!gone && (fo == null || fo.IsDead() || fo.GetHealth() <= 0f)) gone = true;
				if (!gone)
				{
					// kill from here: the strike is routed to B
					Line("  Next Opponent: B's strike did not kill in 4 s - killing from here (routed to B)");
					// The second 4 s wait starts from the fallback kill, not from the first
					// attempt.
					Cl(fo);
					t0 = Time.time;
					while (Time.time - t0 < 4f && ArenaSpearman.Retargeted == moved) yield return null;
				}
				// If fo is gone, d falls back to zero rather than failing.
				var d = side.transform.position - (fo != null ? fo.transform.position : side.transform.position); d.y = 0f;
				Line(string.Format("  Next Opponent: series end/move: {0}; neighbour {1:0.0} m from the fallen one, still running {2}",
					ArenaSpearman.LastEnd, d.magnitude, ArenaSpearman.Running));
				yield return W(1f);
				far = new NetQAResult();
				yield return NetQA.Inspect(mine2.Id, far);
				// The test passes only if a series began, exactly one retarget happened, the last
				// echo hit the neighbour and the neighbour lost health at B.
				Fzy(began && ArenaSpearman.Retargeted - moved == 1 && ArenaSpearman.LastTarget == side && far.Hp < 20000f,
					"Next Opponent: moved " + (ArenaSpearman.Retargeted - moved) + " time(s), last echo at the neighbour " + (ArenaSpearman.LastTarget == side) + ", its health at B " + far.Hp.ToString("0") + " (expected 1, True, less than 20000)");
				Cl(side);
			}
			Line("  netasc arena spearman: " + (bad == 0 ? "OK" : bad + " problem(s)"));
			Line("  errors: " + ErrStop());
			// Mods and inventory are cleared only after the report, on the path that reaches this
			// point.
			Clear(p); Rows(System.Array.Empty<Mod>());
		}
	}
}
