/*
 * Runs a coroutine self-test in two parts, yielding waits so the game can simulate between each
 * setup and its check. The first part places a troll, a rock, a tree and a stump in front of the
 * player. It then casts the sceptre's smite through Smite.Cast under different strike modifiers
 * and compares the recorded Smite.TestPoints with the expected counts and positions. The second
 * part finds the nearest crypt, enters its interior, spawns and pacifies skeletons, and polls the
 * world's cleared key through several teleports. It then kills everything inside the interior box
 * and waits for the key to appear, resetting god mode and the key at the end.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
	/// <summary>
	/// Each Log call records one pass or fail and raises the bad counter on a fail, as it also is
	/// when no crypt or no interior can be found.
	/// </summary>
	private static System.Collections.IEnumerator Combat1022Step(Player p)
	{
		ErrStart();
		var bad = 0;
		Clear(p);
		Rows();
		yield return W(ArenaBumpsMax);

		// t1519. A rock and a tree 3.5 m to either side of the arena line, a stump 9.5 m ahead,
		// a troll 6 m ahead.
		var sceptre = Give(p, "PT_SceptrePious");
		// The facing is flattened and normalized so that placements stay level even if the player
		// looks up or down. Cross(up, forward) gives the horizontal right-hand direction, so the
		// rock sits to the right and the tree to the left.
		var forward = p.transform.forward;
		forward.y = 0f;
		forward.Normalize();
		var side = Vector3.Cross(Vector3.up, forward);
		var o = p.transform.position;
		var objs = new List<GameObject>();
		var rock = Place("rock4_forest", o + forward * 6f + side * 3.5f);
		var tree = Place("Beech1", o + forward * 6f - side * 3.5f);
		var stump = Place("stubbe", o + forward * 9.5f);
		var things = new[] { rock, tree, stump }.Where(x => x != null).Select(x => x.transform.position).ToList();
		var calm = new List<Character>();
		var troll = RcSpawn("Troll", o + forward * 6f, -forward);
		if (troll != null) calm.Add(troll);
		yield return W(0.8f);

		Calm(calm);
		if (troll != null)
		{
			var m = troll.GetComponent<MonsterAI>();
			if (m != null) m.enabled = false;
			// The huge health keeps the troll alive through every cast, so it stays a valid target
			// for all the later steps.
			troll.SetMaxHealth(100000f);
			troll.SetHealth(100000f);
		}
		// The damage is pure lightning of one point, so the cast counts as a lightning hit without
		// wearing the target down.
		var lightning = new HitData.DamageTypes { m_lightning = 1f };

		// Step 1: a troll on a clear line, sceptre, lightning, extra strikes 2. One point must
		// appear: on the troll, none beside either world object.
		if (sceptre != null && troll != null)
		{
			// This is a flat +2 to extra strikes. With only one enemy in reach, the check expects
			// the extras to produce no further points and to land on no object.
			Rows(new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat });
			yield return W(0.4f);
			Smite.Cast(p, sceptre, lightning, [troll]);
			yield return W(ArenaBumpsMax);
			// Passing needs exactly one point, the first point matching the troll by ims, and no
			// point for which near holds.
			Log(Smite.TestPoints.Count == 1 && ims(Smite.TestPoints[0], troll) && !Smite.TestPoints.Any(near),
				"t1519 +2 strikes, one enemy beside a rock, a tree and a stump: smites " + Smite.TestPoints.Count
				+ " " + summ() + ", on objects "
				+ Smite.TestPoints.Count(near) + " (expected 1 on the troll, 0 on objects)");

			// Step 1b: two enemies: two points, one on the troll, one on the greyling, none
			// beside the world objects.
			var grey = RcSpawn("Greyling", o + forward * 4f - side * 1.5f, -forward);
			if (grey != null) calm.Add(grey);
			yield return W(0.8f);
			Calm(calm);
			if (grey != null)
			{
				grey.SetMaxHealth(100000f);
				grey.SetHealth(100000f);
			}

			// The expected two points are the primary one on the troll and then one within 1 m
			// (XZ) of the greyling. Each point after the first is tested against the greyling
			// only.
			Smite.Cast(p, sceptre, lightning, [troll]);
			yield return W(ArenaBumpsMax);
			if (grey != null)
				Line("  t1519 greyling " + Utils.DistanceXZ(grey.transform.position, troll.transform.position).ToString("0.0")
					+ " m from the troll, enemy " + HitBuilder.Hostile(p, grey) + ", dead " + grey.IsDead());
			Log(Smite.TestPoints.Count == 2 && ims(Smite.TestPoints[0], troll)
				&& Smite.TestPoints.Skip(1).All(x => Utils.DistanceXZ(x, grey.transform.position) < 1f)
				&& !Smite.TestPoints.Any(near),
				"t1519 +2 strikes, two enemies: smites " + Smite.TestPoints.Count + " " + summ()
				+ " (expected 2: troll, greyling; none on objects)");

			// Step 1c: All Into One Target: every strike lands on the troll.
			Rows(new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat }, new Mod(Stat.StrikeFocusFire, 1f));
			yield return W(0.4f);
			Smite.Cast(p, sceptre, lightning, [troll]);
			yield return W(ArenaBumpsMax);
			Log(Smite.TestPoints.Count == 3 && Smite.TestPoints.All(x => ims(x, troll)),
				"t1519 All Into One Target, swing hit the troll: smites " + Smite.TestPoints.Count + " " + summ()
				+ ", on the troll " + Smite.TestPoints.Count(x => ims(x, troll)) + " (expected 3 on the troll)");

			// Step 1d: swing misses. The troll is sent away and the greyling is put 2.5 m ahead,
			// under the smite: 3 points on it. After that, strikes 2 and an empty line.
			RcPut(troll, o + forward * 30f);
			if (grey != null) RcPut(grey, p.transform.position + p.transform.forward * 2.5f);
			yield return W(1f);
			var ground = Floor.Under(p.transform.position + p.transform.forward * 2.5f, 6f, 6f);
			var svLand = false;
			if (grey != null)
			{
				if (grey.m_body != null)
				{
					// The greyling's body is made kinematic and its velocity zeroed so physics
					// cannot move it off the ground point before the cast. The old flag is saved
					// and put back after the check.
					svLand = grey.m_body.isKinematic;
					grey.m_body.isKinematic = true;
					grey.m_body.position = ground;
					grey.m_body.linearVelocity = Vector3.zero;
				}
				grey.transform.position = ground;
				// SyncTransforms pushes the new transform into physics at once, so overlap queries
				// during the cast see the greyling at its new place.
				Physics.SyncTransforms();
				yield return null;
			}
			if (grey != null)
				Line("  t1519 greyling " + Vector3.Distance(grey.transform.position, ground).ToString("0.0")
					+ " m from the smite point (radius " + 2.5f + "), enemy " + HitBuilder.Hostile(p, grey));
			// An empty target list stands for a swing that hit nothing. The check then expects all
			// three focused strikes on the greyling.
			Smite.Cast(p, sceptre, lightning, []);
			yield return W(ArenaBumpsMax);
			Log(grey != null && Smite.TestPoints.Count == 3 && Smite.TestPoints.All(x => ims(x, grey)),
				"t1519 All Into One Target, swing missed, greyling under the smite: smites " + Smite.TestPoints.Count + " " + summ()
				+ " (expected 3 on the greyling)");
			if (grey != null && grey.m_body != null) grey.m_body.isKinematic = svLand;

			// Every spawned creature is sent 40 m away and focus fire is dropped. With nobody
			// near, exactly one point is expected, and none beside the rock, tree or stump.
			foreach (var c in calm) RcPut(c, o + forward * 40f);
			Rows(new Mod(Stat.ExtraStrikes, 2f) { Form = Form.Flat });
			yield return W(0.6f);
			Smite.Cast(p, sceptre, lightning, []);
			yield return W(ArenaBumpsMax);
			Log(Smite.TestPoints.Count == 1 && !Smite.TestPoints.Any(near),
				"t1519 +2 strikes, no enemy near, a rock, tree and stump around: smites " + Smite.TestPoints.Count + " " + summ()
				+ " (expected 1, ahead)");

			// Step 2: a real swing at the rock, extras 2, nobody nearby. The one point must
			// come from the swing, not from the self-test.
			var food = Give(p, "YggdrasilPorridge");
			if (food != null) p.EatFood(food);
			yield return W(0.5f);
			// The sceptre is wielded before the facing is set, so the turn toward the rock applies
			// to the armed player.
			yield return Wield(p, sceptre, 4f);
			if (rock != null)
			{
				var dir = rock.transform.position - p.transform.position;
				dir.y = 0f;
				p.transform.rotation = Quaternion.LookRotation(dir);
				p.SetLookDir(dir.normalized);
			}
			yield return W(0.6f);
			// The points are cleared just before the swing, so only points produced by this real
			// attack are counted.
			Smite.TestPoints.Clear();
			p.AddStamina(999f);
			p.AddEitr(999f);
			var swung = false;
			// Up to eight attack attempts are made, 0.4 s apart (about 3.2 s in all), since
			// StartAttack can refuse while the player is still busy. The diagnostic line below
			// records the states that can block it.
			for (var i = 0; i < 8 && !swung; i++)
			{
				swung = p.StartAttack(null, false);
				if (!swung) yield return W(0.4f);
			}
			Line("  t1519 weapon in hand " + p.GetCurrentWeapon()?.m_dropPrefab?.name + ", stamina " + p.GetStamina().ToString("0")
				+ ", attack cost " + sceptre.m_shared.m_attack.m_attackStamina.ToString("0")
				+ ", can move " + p.CanMove() + ", minor action " + p.InMinorAction()
				+ ", knocked back " + p.IsKnockedBack() + ", dodge " + p.InDodge()
				+ ", in attack " + p.InAttack() + ", primary " + sceptre.HavePrimaryAttack());
			yield return W(1.5f);
			Log(swung && Smite.TestPoints.Count == 1, "t1519 real swing at the rock with +2 strikes, nobody near: swung " + swung
				+ ", smites " + Smite.TestPoints.Count + " (expected 1)");
			p.UnequipItem(sceptre, true);
			yield return Shot("combat1022-sceptre", 0.2f);
		}
		else
		{
			Line("  ! t1519: no sceptre or troll");
		}

		Gone(calm);
		foreach (var go in objs)
			if (go != null) ZNetScene.instance.Destroy(go);
		Rows();
		yield return W(ArenaBumpsMax);

		// t1521. The nearest crypt's cleared flag must stay off while its creatures live and
		// come on once they are all dead.
		var ss = ZoneSystem.instance;
		ZoneSystem.LocationInstance crypt = default;
		var dist = float.MaxValue;
		var found = false;
		// This scans every location instance for the four crypt prefab names and keeps the nearest
		// by horizontal distance. The strict less-than keeps the first one found when two are
		// equally far.
		foreach (var loc in ss.m_locationInstances.Values)
		{
			var name = loc.m_location?.m_prefabName ?? "";
			if (name is "Crypt2" or "Crypt3" or "Crypt4" or "SunkenCrypt4")
			{
				var d = Utils.DistanceXZ(loc.m_position, p.transform.position);
				if (d < dist)
				{
					dist = d;
					crypt = loc;
					found = true;
				}
			}
		}
		if (!found)
		{
			Line("  ! t1521 no crypt in this world");
			bad++;
		}
		else
		{
			var start = p.transform.position;
			Line("  t1521 nearest crypt " + crypt.m_location.m_prefabName + " at " + dist.ToString("0") + " m");
			// The teleport aims 2 m above the crypt's position. The loop then waits up to 80 × 0.5
			// s, about 40 s, for the teleport to finish and for the interior to be found.
			p.TeleportTo(crypt.m_position + Vector3.up * 2f, Quaternion.identity, true);
			for (var i = 0; i < 80 && (p.IsTeleporting() || Dungeons.InteriorOf(crypt.m_position, out _, out _) == null); i++)
				yield return W(0.5f);
			if (Dungeons.InteriorOf(crypt.m_position, out var box, out var cleared) == null)
			{
				Line("  ! t1521 interior not found");
				bad++;
			}
			else
			{
				// The cleared key is removed first so that the test starts with the flag off. Its
				// earlier state is kept for the reset at the end.
				var svCleared = WorldKeys.Has(cleared);
				if (svCleared) WorldKeys.Remove(cleared);
				// The first Teleport inside the interior box is taken as the door. Arriving 1.5 m
				// in front of it places the player inside.
				var portalIn = Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None)
					.FirstOrDefault(t => box.Contains(t.transform.position));
				p.SetGodMode(true);
				// Enter through the door of the interior; the god mode keeps the live monsters
				// from ending the run.
				if (portalIn != null)
					yield return Arrive(portalIn.transform.position + portalIn.transform.forward * 1.5f + Vector3.up * ArenaBumpsMax,
						portalIn.transform.rotation, false);
				var entered = portalIn != null;
				var inAt = p.transform.position;
				Line("  t1521 entered by the door " + entered + ", at height " + inAt.y.ToString("0")
					+ ", in the dungeon box " + box.Contains(inAt));
				// Four live skeletons standing inside.
				var skel = ZNetScene.instance.GetPrefab("Skeleton");
				var svFoe = new List<Character>();
				// Four skeletons are set at 0, 90, 180 and 270 degrees around the entry point, at
				// ArenaFlat distance and ArenaBumpsMax up, so they do not overlap each other or
				// the player.
				for (var i = 0; i < 4 && skel != null; i++)
				{
					var ob = Object.Instantiate(skel, inAt
						+ Vector3.up * ArenaBumpsMax + Quaternion.Euler(0f, i * 90f, 0f) * Vector3.forward * ArenaFlat, Quaternion.identity);
					var ch = ob.GetComponent<Character>();
					if (ch != null) svFoe.Add(ch);
				}
				yield return W(0.5f);
				Calm(svFoe);
				foreach (var ch in svFoe)
				{
					var ai = ch != null ? ch.GetComponent<MonsterAI>() : null;
					if (ai != null) ai.enabled = false;
				}
				var until = Time.time + 15f;
				var living = 0;
				// This polls once a second for up to 15 s. It stops early only once four are
				// living and at least five seconds have passed (until minus 10), which gives the
				// count time to settle.
				while (Time.time < until)
				{
					yield return W(1f);
					Dungeons.TestCleared(box);
					living = Dungeons.LastLiving;
					if (living >= 4 && Time.time > until - 10f) break;
				}
				Line("  t1521 inside: spawners " + Dungeons.LastSpawners + ", living " + Dungeons.LastLiving
					+ ", unsprung " + Dungeons.LastUnsprung + ", cleared key " + WorldKeys.Has(cleared));
				Log(living >= 3 && !WorldKeys.Has(cleared),
					"t1521 inside with live enemies: living " + living + ", cleared " + WorldKeys.Has(cleared)
					+ " (expected 4, False)");
				// The player goes back to the starting point and waits 4 s. The check then records
				// whether the interior unloaded meanwhile, before teleporting back to the saved
				// entry point.
				yield return Arrive(start + Vector3.up * 1f, Quaternion.identity, true);

				// Back in through a port: the flag must stay off while the creatures live.
				yield return W(4f);
				var unloaded = Dungeons.InteriorOf(crypt.m_position, out _, out _) == null;
				// TeleportTo can refuse, so it is retried up to 40 times, 0.25 s apart, for about
				// 10 s in all.
				for (var i = 0; i < 40 && !p.TeleportTo(inAt, Quaternion.identity, true); i++)
					yield return W(0.25f);
				var handled = false;
				var polled = Time.time + 40f;
				var landedAt = -1f;
				while (Time.time < polled)
				{
					yield return null;
					if (WorldKeys.Has(cleared))
					{
						handled = true;
						break;
					}
					if (landedAt < 0f && !p.IsTeleporting())
					{
						landedAt = Time.time;
						// The window becomes 15 s after landing, capped by the 40 s overall
						// deadline. For example, landing 6 s in gives a deadline at 21 s.
						polled = Mathf.Min(polled, landedAt + 15f);
					}
				}
				var inside = Dungeons.Inside(p.transform.position);
				// If the player is not inside the box and the key did not appear, one more arrival
				// at the entry point gets a further 15 s poll.
				if (!inside && !handled)
				{
					Line("  t1521 first landing at height " + p.transform.position.y.ToString("0")
						+ " (the game put the player on the surface: no floor under the arrival point yet), arriving again");
					yield return Arrive(inAt, Quaternion.identity, true);
					var again = Time.time + 15f;
					while (Time.time < again)
					{
						yield return null;
						if (WorldKeys.Has(cleared))
						{
							handled = true;
							break;
						}
					}
					inside = Dungeons.Inside(p.transform.position);
				}
				Dungeons.TestCleared(box);
				// Passing needs the key still unset, the player inside, and at least three of the
				// skeletons still living.
				Log(!handled && inside && Dungeons.LastLiving >= 3,
					"t1521 back through a 'portal' (dungeon unloaded meanwhile " + unloaded
					+ "): standing inside " + inside + ", cleared within 15 s of landing " + handled
					+ ", living now " + Dungeons.LastLiving + " of " + Dungeons.LastSpawners
					+ " spawn points (expected True, False, 4)");
				if (!inside)
					yield return Arrive(inAt, Quaternion.identity, true);
				yield return Shot("combat1022-dungeon", 0.2f);

				// Kill the interior's creatures and let the dying creatures' handlers run.
				foreach (var c in Character.GetAllCharacters().ToList())
				{
					if (c == null || c.IsPlayer() || c.IsTamed() || !box.Contains(c.transform.position)) continue;
					var hit = new HitData();
					hit.m_damage.m_damage = 10000000f;
					hit.m_point = c.GetCenterPoint();
					c.Damage(hit);
				}
				yield return W(1f);

				// Clear the interior's creature spawners and spawn areas.
				foreach (var cs in Object.FindObjectsByType<CreatureSpawner>(FindObjectsSortMode.None))
				{
					if (cs == null || !box.Contains(cs.transform.position)) continue;
					var cvZdo = cs.GetComponent<ZNetView>()?.GetZDO();
					if (cvZdo == null) continue;
					var inst = cvZdo.GetConnectionZDOID(ZDOExtraData.ConnectionType.Spawned);
					var inZdo = inst.IsNone() ? null : ZDOMan.instance.GetZDO(inst);
					if (inZdo != null)
					{
						var go = ZNetScene.instance.FindInstance(inst);
						if (go != null) ZNetScene.instance.Destroy(go);
						else ZDOMan.instance.DestroyZDO(inZdo);
					}
					if (cvZdo.GetConnectionType() == ZDOExtraData.ConnectionType.Spawned)
						cvZdo.SetConnection(ZDOExtraData.ConnectionType.Spawned, ZDOID.None);
				}
				// Spawn areas in the box are destroyed so that no new creatures appear while the
				// test waits for the key.
				foreach (var sa in Object.FindObjectsByType<SpawnArea>(FindObjectsSortMode.None))
				{
					if (sa != null && box.Contains(sa.transform.position))
						ZNetScene.instance.Destroy(sa.gameObject);
				}
				var svDone = false;
				// This polls every 0.5 s for up to 20 s for the cleared key to be set by the
				// game's own handling.
				var endAt = Time.time + 20f;
				while (Time.time < endAt)
				{
					yield return W(0.5f);
					if (WorldKeys.Has(cleared))
					{
						svDone = true;
						break;
					}
				}
				Dungeons.TestCleared(box);
				Line("  t1521 at the end: in the dungeon " + Dungeons.Inside(p.transform.position)
					+ ", zone loaded " + ZoneSystem.instance.IsZoneLoaded(ZoneSystem.GetZone(p.transform.position))
					+ ", area ready " + ZNetScene.instance.IsAreaReady(p.transform.position)
					+ ", teleporting " + p.IsTeleporting());
				Log(svDone, "t1521 every creature dead: cleared " + svDone + " (living " + Dungeons.LastLiving
					+ ", unsprung " + Dungeons.LastUnsprung + "; expected True)");
				// If the key was unset before the test, it is removed again. If it was set before,
				// it is set again.
				if (svCleared) WorldKeys.Set(cleared); else WorldKeys.Remove(cleared);
				p.SetGodMode(false);
				yield return Arrive(start + Vector3.up * 1f, Quaternion.identity, true);
			}
		}

		// This is the final cleanup and summary. The error count comes from ErrStop, which pairs
		// with the ErrStart call at the beginning.
		Clear(p);
		Rows();
		Line("  combat1022: " + (bad == 0 ? "OK" : bad + " problem(s)"));
		Line("  errors: " + ErrStop());

		void Log(bool ok, string s)
		{
			if (!ok) bad++;
			Line("  " + s + (!ok ? "  ! FAIL" : ""));
		}

		GameObject Place(string prefab, Vector3 at)
		{
			var go = ZNetScene.instance.GetPrefab(prefab);
			if (go == null)
			{
				Line("  ! no prefab " + prefab);
				return null;
			}
			at.y = RcGround(at);
			var made = Object.Instantiate(go, at, Quaternion.identity);
			objs.Add(made);
			return made;
		}

		bool near(Vector3 v) => things.Any(t => Utils.DistanceXZ(t, v) < ArenaFlat);

		string summ() => string.Join(" ", Smite.TestPoints.Select(v => $"({Utils.DistanceXZ(o, v):0.0}m)"));

		System.Collections.IEnumerator Arrive(Vector3 at, Quaternion rot, bool distant)
		{
			for (var i = 0; i < 40 && !p.TeleportTo(at, rot, distant); i++)
				yield return W(0.25f);
			for (var i = 0; i < 80 && p.IsTeleporting(); i++)
				yield return W(0.5f);
		}
	}
}
