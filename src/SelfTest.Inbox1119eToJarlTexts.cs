/*
 * Self-test coroutines that each reset the failure counter and start error capture, build the
 * objects they need, check values computed by the mod's own functions, then remove what they built
 * and print a one-line summary. The area-reach step finds a flat, open lane, places a still
 * greydwarf at its far end, and puts pieces between it and the area centre one at a time. The item
 * steps check mead and food rules, where the repair hammer sits in the equipment window, and
 * quick-stacking into a spawned rune vault. The rune step writes everything it prints to a
 * transcript file. The steps share acBad and the transcript builder, so a caller must run them one
 * after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using ItemData = ItemDrop.ItemData;
using PassiveTree.Gear;
using PassiveTree.Loot;

namespace PassiveTree
{
	// PATH OF SELNOTIX :: SELF-TEST.
	// Drives the game's own machinery and reports PASS/FAIL on numbers the game computed, not on
	// pictures it drew. Each test builds what it needs, reads the result, and takes it back off
	// again.
	public static partial class SelfTest
	{
		/// <summary>
		/// Looks for a lane in four directions (forward, back, and both sides), trying 4, 10, 18
		/// and 26 m out, and takes the first spot that is flat and passes the line-of-sight check.
		/// The area centre sits ArenaBumpsMax above that ground, and the greydwarf stands 4 m
		/// further along.
		/// </summary>
		private static System.Collections.IEnumerator Inbox1119eStep(Player p)
		{
			ErrStart(); acBad = 0; Clear(p); Rows(); yield return ToArena(p);
			var fw = Fw(p);
			var centre = Vector3.zero;
			var target = Vector3.zero;
			var found = false;
			foreach (var dir in new[] { fw, -fw, Vector3.Cross(Vector3.up, fw), -Vector3.Cross(Vector3.up, fw) })
			{
				foreach (var dist in new[] { 4f, 10f, 18f, 26f })
				{
					var g = Ground(p.transform.position + dir * dist);
					var h = Ground(g + dir * 4f);
					// The ground 4 m further on must be within 0.4 m of this spot. For example,
					// g.y = 12.0 and h.y = 12.5 differ by 0.5, so the 4 m spot is skipped and 10 m
					// is tried next.
					if (Mathf.Abs(h.y - g.y) > 0.4f) continue;
					if (!HasLineOfSight(g, dir)) continue;
					centre = g + Vector3.up * ArenaBumpsMax;
					target = h;
					// fw takes the chosen direction, so the pieces placed later and the
					// greydwarf's facing follow the lane that was actually found.
					fw = dir;
					found = true;
					break;
				}
				if (found) break;
			}
			Line("  info a lane clear of solids: " + (found ? "found" : "NOT found") + ", "
				+ (found ? Vector3.Distance(centre, p.transform.position) : 0f).ToString("0") + " m from the character");
			// With no clear lane, the checks still run on whatever ground lies 4 m ahead, with the
			// centre 0.6 m above it. The lane report above says the results may be affected by
			// terrain.
			if (!found)
			{
				centre = Ground(p.transform.position + fw * 4f) + Vector3.up * 0.6f;
				target = Ground(centre + fw * 4f);
			}
			// Iterates a copy, because characters are destroyed during the loop. Every non-player
			// within 40 m is removed, so the spawned greydwarf is the only possible target.
			foreach (var c in Character.GetAllCharacters().ToList())
				if (c != null && !c.IsPlayer() && Vector3.Distance(c.transform.position, p.transform.position) < 40f)
					ZNetScene.instance.Destroy(c.gameObject);
			var prefab = ZNetScene.instance.GetPrefab("Greydwarf");
			var foe = UnityEngine.Object.Instantiate(prefab, target, Quaternion.LookRotation(-fw))
				.GetComponent<Character>();
			// Its AI is turned off so the greydwarf stays on the target point instead of walking
			// into or around the pieces.
			foe.GetComponent<BaseAI>().enabled = false;
			yield return W(.5f);
			Line("  info open ground: " + Blockers(centre, foe));
			// This baseline must pass for the blocked cases below to mean anything; a failure here
			// points at the lane, not at a piece.
			Ac(AreaReach.Reaches(centre, foe), "open ground: the area reaches the greydwarf");
			// Only the wall is expected to stop the area. The chest, barrel and table are expected
			// to let it reach.
			foreach (var plan in new[] {
				new { prefab = "piece_chest_wood", solid = false },
				new { prefab = "barrell", solid = false },
				new { prefab = "piece_table", solid = false },
				new { prefab = "woodwall", solid = true } })
			{
				var pf = ZNetScene.instance.GetPrefab(plan.prefab);
				if (pf == null) { Line("  info no prefab " + plan.prefab); continue; }
				// The target is 4 m from the lane spot, so a piece 2 m along the lane stands
				// halfway between the centre and the greydwarf.
				var mid = Ground(centre + fw * 2f);
				var go = UnityEngine.Object.Instantiate(pf, mid, Quaternion.LookRotation(new Vector3(fw.x, 0f, fw.z)));
				// Stand the piece's lowest solid collider on the ground rather than its origin.
				var cols = go.GetComponentsInChildren<Collider>().Where(c => !c.isTrigger).ToArray();
				// Raises the piece by the gap between the ground and the bottom of its lowest
				// solid collider. For example, ground at 10.0 and a collider bottom at 9.7 moves
				// the piece up 0.3 m. A piece with no solid collider is left where it was placed.
				if (cols.Length > 0)
					go.transform.position += Vector3.up * (mid.y - cols.Min(c => c.bounds.min.y));
				yield return W(ArenaBumpsMax);
				var blocked = !AreaReach.Reaches(centre, foe);
				Line("  info " + plan.prefab + " stands " + (cols.Length > 0 ? cols.Min(c => c.bounds.min.y) - mid.y : 0f).ToString("0.0")
					+ ".." + (cols.Length > 0 ? cols.Max(c => c.bounds.max.y) - mid.y : 0f).ToString("0.0")
					+ " m over the ground, the body's head " + (foe.GetTopPoint().y - target.y).ToString("0.0") + " m");
				Line("  info " + plan.prefab + ": " + Blockers(centre, foe));
				// Takes the largest size on each axis across the solid colliders, compared axis by
				// axis, so the three numbers can come from different colliders. The result is zero
				// when there are no colliders.
				var big = cols.Where(c => !c.isTrigger).Select(c => c.bounds.size)
					.DefaultIfEmpty(Vector3.zero).Aggregate(Vector3.Max);
				// The check passes when the outcome matches the plan: stopped for the wall,
				// reached for the others.
				Ac(blocked == plan.solid,
					plan.prefab + " between centre and enemy: " + (blocked ? "stopped" : "reached")
					+ " (expected " + (plan.solid ? "stopped" : "reached")
					+ "; largest collider " + big.x.ToString("0.0") + "x" + big.y.ToString("0.0") + "x" + big.z.ToString("0.0") + ")");
				// Each piece is destroyed before the next is placed, so every check sees only one
				// obstacle.
				ZNetScene.instance.Destroy(go);
				yield return W(.2f);
			}
			if (foe != null) ZNetScene.instance.Destroy(foe.gameObject);
			Clear(p); Rows();
			Line("  inbox1119e: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}

		/// <summary>
		/// Runs the three sub-steps in order. They share acBad, so the summary counts failures from
		/// all of them.
		/// </summary>
		private static System.Collections.IEnumerator Items1109Step(Player p)
		{
			ErrStart(); acBad = 0;
			yield return Items1109RuneCell(p);
			yield return Items1109Chest(p);
			yield return Items1109Portal(p);
			Line("  items1109: " + (acBad == 0 ? "OK" : acBad + " FAIL(s)") + "; errors: " + ErrStop());
		}

		// No rune description may hold a counting word.
		private static System.Collections.IEnumerator JarlTexts()
		{
			var each = 0;
			foreach (var k in Runes.All)
			{
				// Only entries in the rune, great and corrupted categories that have an action
				// text are checked.
				if (k.Action == null || (k.Cat != Runes.RuneCat.Rune && k.Cat != Runes.RuneCat.Great && k.Cat != Runes.RuneCat.Corrupted)) continue;
				var prefab = ObjectDB.instance.GetItemPrefab(k.Id)?.GetComponent<ItemDrop>()?.m_itemData;
				var text = prefab != null ? Runes.ActionOf(prefab) : k.Action;
				var name = Localization.instance != null && prefab != null ? Localization.instance.Localize(prefab.m_shared.m_name) : k.Name;
				// Checks both the text the item shows and the catalog action, so a match in either
				// one counts. A missing shown text is treated as an empty string.
				var bad = JarlCounting.IsMatch(text ?? "") || JarlCounting.IsMatch(k.Action);
				if (bad) each++;
				Line("  " + k.Id + " '" + name + "': " + text + (bad ? "  ! FAIL: counting word" : ""));
			}
			Line("  counting words: " + each + " (expected 0)");
			yield break;
		}
	}
}
