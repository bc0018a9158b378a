/*
 * Runs the soul-lantern self-test as a coroutine. It saves the time-of-day, HUD and row-only
 * state, then moves the player to the arena under forced clear noon and grants lantern rows. It
 * fires volleys at three spawned Greydwarfs by day and once at night, then checks that
 * degeneration alone fires the lanterns. The finally block restores the saved state even if the
 * coroutine ends early, and the verdict depends on bad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
	//  SOUL-LANTERN SHOW :    soulshow
	private static IEnumerator SoulShowStep(Player p)
	{
		ErrStart();
		// Reset here so that only failures from this step decide the final OK or FAIL line.
		bad = 0;
		var rows = GemGrants.RowsAlone;
		var spawned = new List<Character>();
		var env = EnvMan.instance;
		var time = env != null && env.m_debugTimeOfDay;
		// The 0.5 fallback is never restored, because restoring only happens when env exists.
		var t = env != null ? env.m_debugTime : 0.5f;
		var hud = Hud.instance;
		var hidden = hud != null && hud.m_userHidden;
		try
		{
			yield return ToArena(p);
			if (env != null)
			{
				env.m_debugTimeOfDay = true;
				env.m_debugTime = 0.5f;
				env.SetForceEnvironment("Clear");
			}
			if (hud != null) hud.m_userHidden = true;
			if (GameCamera.instance != null) GameCamera.instance.m_distance = 4.5f;
			GemGrants.RowsAlone = true;
			Rows(new Mod(Stat.SoulLantern, 1, false), new Mod(Stat.SoulLanterns, 1, false) { Form = Form.Flat });
			yield return W(1.5f);

			// Both the count derived from stats and the count shown on the player must equal 3.
			Expect(Soulrotten.Count(Progress.Current.Stats) == 3 && Soulrotten.ShownOn(p) == 3,
				$"lanterns: {Soulrotten.Count(Progress.Current.Stats)}, shown {Soulrotten.ShownOn(p)}");
			yield return Shot("soulshow-day-1", 0.1f);
			yield return Shot("soulshow-day-2", 1.3f);

			const float step = 1.6f;
			var fwd = p.transform.forward;
			fwd.y = 0;
			// If the player looks nearly straight up or down, the flattened vector is close to
			// zero, so world forward is used instead of normalizing it.
			fwd = fwd.sqrMagnitude < 0.01f ? Vector3.forward : fwd.normalized;
			var side = Vector3.Cross(Vector3.up, fwd);
			var at = p.transform.position;
			spawned.AddRange(Spawn("Greydwarf",
				at + fwd * step - side * 1.3f,
				at + fwd * (step + 0.5f) + side * 0.5f,
				at + fwd * (step + 1.1f)));
			yield return W(0.5f);
			Still(spawned);
			foreach (var c in spawned)
				if (c != null)
				{
					// Clearing the damage modifiers lets each volley show up as a drop in summed
					// health.
					c.m_damageModifiers = default;
					c.transform.rotation = Quaternion.LookRotation(-fwd);
				}
			yield return W(0.5f);

			for (var volley = 0; volley < 3; volley++)
			{
				var before = Soulrotten.Beams;
				var hp0 = 0f;
				foreach (var c in spawned) if (c != null) hp0 += c.GetHealth();
				Soulrotten.Fire(p, 400f);
				yield return Shot($"soulshow-volley-day-{volley}", 0.06f);
				float hp1 = 0;
				foreach (var c in spawned) if (c != null) hp1 += c.GetHealth();
				// Each volley must add exactly 9 beams and lower the foes' total health.
				Expect(Soulrotten.Beams - before == 9 && hp1 < hp0,
					$"volley {volley}: {Soulrotten.Beams - before} beams, foes -{hp0 - hp1:0.#}");
				yield return W(0.7f);
			}

			if (env != null)
			{
				env.m_debugTime = 0.986f;
				yield return W(3);
			}
			yield return Shot("soulshow-night-1", 0.1f);
			yield return Shot("soulshow-night-2", 1.1f);

			Soulrotten.Fire(p, 400f);
			yield return Shot("soulshow-volley-night", 0.06f);

			yield return W(0.8f);
			p.SetGodMode(false);
			p.SetHealth(p.GetMaxHealth());
			Rows(new Mod(Stat.SoulLantern, 1, false),
				new Mod(Stat.SoulLanterns, 1, false) { Form = Form.Flat },
				new Mod(Stat.Degeneration, 0.08f, false) { Overs = new[] { Subject.Spirit } });
			var firedAt = Soulrotten.Fired;
			var volleys = 0;
			var stop = Time.time + 5f;
			// Checks every frame, ending after 5 seconds or after two volleys are seen.
			while (Time.time < stop && volleys < 2)
			{
				if (Soulrotten.Fired > firedAt)
				{
					firedAt = Soulrotten.Fired;
					yield return null;
					Snap($"soulshow-degen-{volleys++}");
				}
				// With god mode off, health is refilled below 40% so that degeneration cannot kill
				// the player.
				if (p.GetHealth() < p.GetMaxHealth() * 0.4f) p.SetHealth(p.GetMaxHealth());
				yield return null;
			}
			Expect(volleys > 0, $"degeneration fired the lanterns on their own: {volleys} volley(s) seen");
		}
		finally
		{
			GemGrants.RowsAlone = rows;
			foreach (var c in spawned) if (c != null) ZNetScene.instance.Destroy(c.gameObject);
			Rows();
			p.SetGodMode(true);
			p.SetHealth(p.GetMaxHealth());
			if (env != null)
			{
				env.m_debugTimeOfDay = time;
				env.m_debugTime = t;
				env.SetForceEnvironment("");
			}
			if (hud != null) hud.m_userHidden = hidden;
			// Sets the distance to a fixed 4 instead of restoring the earlier value.
			if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
			Progress.Current?.RecomputeStats();
		}
		Line("  errors: " + ErrStop());
		Line(bad == 0 ? "soulshow: OK" : $"soulshow: FAIL ({bad})");
	}
}
