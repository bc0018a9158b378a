/*
 * Two coroutine steps drive in-game checks against a player and log each result line. The first
 * forces a clear midday, a close camera and a hidden HUD, and dresses the player in iron. It then
 * drinks each mead in turn and judges the MeadLook counters, the effect family and any leftover
 * particles; a finally block restores the world. The second runs five checks in a fixed order
 * through one Arena, whose `bad` field counts failures. Each check sets its mods with Rows(...)
 * and clears them with Rows(). Both steps open with ErrStart and close by logging the problem
 * count and ErrStop's result.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
	static IEnumerator MeadLookStep(Player p)
	{
		ErrStart();
		// Check increments f.bad through a ref on every failed condition, so the final line
		// reports OK only when it stays 0.
		Fail f = default;
		f.bad = 0;

		EnvMan env = EnvMan.instance;
		// The original debug-time flag and time are kept so the finally block can put them back;
		// with no EnvMan they default to false and 0.5.
		bool day = env != null && env.m_debugTimeOfDay;
		float time = env != null ? env.m_debugTime : 0.5f;
		if (env != null) {
			env.m_debugTimeOfDay = true;
			env.m_debugTime = 0.5f;
			env.SetForceEnvironment("Clear");
		}
		GameCamera cam = GameCamera.instance;
		float dist = cam != null ? cam.m_distance : 4f;
		bool hud = Hud.instance != null && Hud.instance.m_userHidden;
		foreach (string id in new[] { "HelmetIron", "ArmorIronChest", "ArmorIronLegs" }) {
			ItemDrop.ItemData g = GiveRaw(p, id);
			if (g != null) p.EquipItem(g);
		}
		yield return W(2f);

		// MeadTasty has no entry in `expect`, so its family comes out null and any family passes.
		string[] kinds = { "MeadHealthMinor", "MeadStaminaMinor", "MeadEitrMinor", "MeadFrostResist", "BarleyWine", "MeadPoisonResist", "MeadTasty" };
		Dictionary<string, string> expect = new Dictionary<string, string> {
			{ "MeadHealthMinor", "health" }, { "MeadStaminaMinor", "stamina" }, { "MeadEitrMinor", "eitr" },
			{ "MeadFrostResist", "frost" }, { "BarleyWine", "fire" }, { "MeadPoisonResist", "poison" },
		};
		try {
			foreach (string id in kinds) {
				SEMan sem = p.GetSEMan();
				// A copy is iterated because the loop removes drink effects from the live
				// collection as it goes.
				foreach (StatusEffect s in sem.GetStatusEffects().ToList())
					if (s != null && MeadLook.IsDrink(s)) sem.RemoveStatusEffect(s.NameHash(), true);
				yield return W(0.4f);

				ItemDrop.ItemData item = GiveRaw(p, id);
				if (item == null) { Line("  ! no " + id); continue; }
				Vector3 fwd = p.transform.forward; fwd.y = 0f; fwd.Normalize();
				// The look direction is the body's facing turned 145 degrees about the vertical
				// and tilted slightly down, while the body itself keeps facing fwd.
				Vector3 lookAt = Quaternion.Euler(0f, 145f, 0f) * fwd; lookAt.y = -0.15f;
				p.SetLookDir(lookAt.normalized, 0f);
				p.transform.rotation = Quaternion.LookRotation(fwd);
				if (cam != null) cam.m_distance = 2.8f;
				if (Hud.instance != null) Hud.instance.m_userHidden = true;
				yield return W(0.6f);

				// The bloom and the cue are caught against their own counters.
				int beforeShow = MeadLook.Shown, beforePlay = MeadLook.Played;
				bool drank = p.ConsumeItem(p.GetInventory(), item, true);
				yield return Shot("meadlook-" + id, ArenaBumpsMax);
				// Falls back to white when the last family has no entry in Colours; the colour is
				// only logged, never checked.
				Color colour = MeadLook.Colours.TryGetValue(MeadLook.LastFamily, out Color c) ? c : Color.white;
				// Nothing of the mead's own is left on the drinker: a particle system still running on a
				// status effect is the bloom outliving its few seconds.
				bool residue = sem.GetStatusEffects().Any(se => se != null && MeadLook.IsDrink(se)
					&& se.m_startEffectInstances != null && se.m_startEffectInstances.Any(g => g != null
						&& g.GetComponentInChildren<ParticleSystem>(true) != null));
				string family = expect.TryGetValue(id, out string known) ? known : null;
				// Passes only if the item was consumed, exactly one more cue was played, at least
				// one more show was counted, no bloom remains, and the family matches when one is
				// expected; for example, MeadHealthMinor needs LastFamily "health".
				Check(drank && MeadLook.Played - beforePlay == 1 && MeadLook.Shown > beforeShow && !residue
					&& (family == null || MeadLook.LastFamily == family),
					$"{id}: drunk {drank}, family {MeadLook.LastFamily} (expected {family ?? "any"}), " +
					$"colour ({colour.r:0.##}, {colour.g:0.##}, {colour.b:0.##}), " +
					$"dropped [{MeadLook.LastDropped}], kept [{MeadLook.LastKept}], cue played {MeadLook.Played - beforePlay} shown {MeadLook.Shown - beforeShow}, a particle bloom left on the drinker {residue}", ref f);
			}
		} finally {
			// Running in finally restores time, environment, camera and HUD even when the loop
			// throws or the coroutine is disposed early.
			if (env != null) { env.m_debugTimeOfDay = day; env.m_debugTime = time; env.SetForceEnvironment(""); }
			if (cam != null) cam.m_distance = dist;
			if (Hud.instance != null) Hud.instance.m_userHidden = hud;
		}

		Clear(p);
		Rows();
		Line("  meadlook: " + (f.bad == 0 ? "OK" : f.bad + " problem(s)"));
		Line("  errors: " + ErrStop());
	}

	static IEnumerator Mech1024Step(Player p)
	{
		Arena arena = new Arena { p = p };
		ErrStart();
		arena.bad = 0;
		Clear(p);
		Rows();
		yield return W(ArenaBumpsMax);
		Vector3 aFwd = arena.p.transform.forward; aFwd.y = 0f; aFwd.Normalize();

		// An oil's glow overlay sits only a hair outside the weapon's own mesh.
		string[] oilCases = { "SwordIron", "MaceBronze", "AxeBronze", "SpearBronze", "KnifeCopper", "Battleaxe", "AtgeirBronze", "SledgeIron", "Club", "PT_SceptrePious" };
		foreach (string item in oilCases) {
			ItemDrop.ItemData g = GiveRaw(arena.p, item);
			if (g == null) { Line("  t1525 " + item + ": no such item, skipped"); continue; }
			g.m_customData ??= new Dictionary<string, string>();
			// The value is the oil id and an expiry 600 past Oils.Now, written with no decimals
			// under the invariant culture so no locale separator enters the string.
			g.m_customData["pt.oil"] = "PT_OilLightning|" + (Oils.Now + 600).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
			yield return Wield(arena.p, g, 4f);
			yield return W(0.4f);
			// Cleared so the fit text logged below comes only from this refresh.
			OilWeaponVisuals.LastFit = "";
			Oils.Glow.Refresh(arena.p, true);
			yield return W(0.4f);
			MeshRenderer glow = null;
			foreach (MeshRenderer mr in arena.p.GetComponentsInChildren<MeshRenderer>(true))
				if (mr.name.StartsWith("PT_OilBladeGlow_")) { glow = mr; break; }
			float push = -1f;
			if (glow != null) {
				MaterialPropertyBlock mpb = new MaterialPropertyBlock();
				glow.GetPropertyBlock(mpb);
				push = mpb.GetFloat("_VertPush");
			}
			// The shader push is scaled by the average absolute world scale; a push of 0.01 at
			// scale 1 gives 0.01 m and passes, while at scale 4 it gives 0.04 m and fails. Having
			// no glow at all also passes.
			float pushMetres = glow != null ? push * (Mathf.Abs(glow.transform.lossyScale.x) + Mathf.Abs(glow.transform.lossyScale.y) + Mathf.Abs(glow.transform.lossyScale.z)) / 3f : 0f;
			arena.Check(glow == null || (pushMetres > 0f && pushMetres < 0.03f),
				$"t1525 {item}: glow overlay {(glow != null ? "yes" : "no")}, {OilWeaponVisuals.LastFit}, push in the world {pushMetres:0.####} m (expected < 0.03)");
			if (item == "MaceBronze" || item == "PT_SceptrePious" || item == "SledgeIron")
				yield return Shot("mech1024-oil-" + item, ArenaBumpsMax);
			arena.p.UnequipItem(g);
			// Removing the oil and refreshing means the next weapon starts without a glow from
			// this one.
			g.m_customData.Remove("pt.oil");
			Oils.Glow.Refresh(arena.p, true);
			yield return W(0.2f);
		}

		Duel duel = new Duel { arena = arena };
		Mod dmgMod = new Mod(Stat.DamagePct, 0.05f) { Form = Form.Inc, From = AffixSource.StreakLinks, Per = 1f };
		Rows(dmgMod);
		yield return W(ArenaBumpsMax);
		ItemDrop.ItemData food = Give(arena.p, "YggdrasilPorridge");
		if (food != null) arena.p.EatFood(food);
		duel.troll = RcSpawn("Troll", arena.p.transform.position + aFwd * 2.2f, -aFwd);
		yield return W(0.8f);
		if (duel.troll != null) {
			MonsterAI ai = duel.troll.GetComponent<MonsterAI>();
			// With its AI off and a million health, the troll stays where it was spawned and
			// survives every swing.
			if (ai != null) ai.enabled = false;
			duel.troll.SetMaxHealth(1000000f);
			duel.troll.SetHealth(1000000f);
		}
		ItemDrop.ItemData scepter = Give(arena.p, "PT_SceptrePious");
		// The peaks and after-hit counts are zeroed because Swing only writes them through the
		// KeepSceptre and KeepClub callbacks.
		duel.scMax = 0; duel.scAfter = 0; duel.clMax = 0; duel.clAfter = 0;
		if (scepter != null) yield return duel.Swing(scepter, duel.KeepSceptre);
		ItemDrop.ItemData club = Give(arena.p, "Club");
		if (club != null) yield return duel.Swing(club, duel.KeepClub);
		// Smite is the sceptre's spell, so its combo reads 0 after one hit, while the club's swing
		// counts at least one.
		arena.Check(duel.scAfter == 0 && duel.clAfter >= 1,
			$"t1526 combo after one hit: sceptre (smite is a spell) {duel.scAfter} (peak {duel.scMax}), club {duel.clAfter} (peak {duel.clMax}) (expected 0, >= 1)");
		if (duel.troll != null) ZNetScene.instance.Destroy(duel.troll.gameObject);
		if (scepter != null) arena.p.UnequipItem(scepter);
		if (club != null) arena.p.UnequipItem(club);
		Rows();
		yield return W(ArenaBumpsMax);

		// Against broken armour part of a blunt hit turns into slashing.
		Mod conversion = new Mod(Stat.Conversion, 0.225f) { Form = Form.Inc, Overs = new[] { Subject.Blunt, Subject.Slashing, Subject.VsArmourBroken } };
		Line("  t1523 text: " + StatText.DescribeMod(conversion));
		Rows(conversion);
		yield return W(ArenaBumpsMax);
		List<Character> cc = Tough(Boars(arena.p, 1, 3f, 1.4f));
		yield return W(1.0f);
		Calm(cc);
		// The same boar is measured before and after Corrosion.Break, so the only difference is
		// the state of its armour.
		HitData.DamageTypes whole = arena.Measure(cc[0]);
		Corrosion.Break(cc[0], 1f, 8f);
		yield return W(0.2f);
		HitData.DamageTypes broken = arena.Measure(cc[0]);
		// Whole armour must give no slashing; broken armour must give 77.5 blunt and 22.5 slash,
		// each within 0.6.
		arena.Check(Mathf.Abs(whole.m_slash) < 0.01f && Mathf.Abs(broken.m_slash - 22.5f) < 0.6f && Mathf.Abs(broken.m_blunt - 77.5f) < 0.6f,
			$"t1523 100 blunt: armour whole -> blunt {whole.m_blunt:0.#} slash {whole.m_slash:0.#}; broken -> blunt {broken.m_blunt:0.#} slash {broken.m_slash:0.#} (expected 100/0, 77.5/22.5)");
		Gone(cc);
		Rows();
		yield return W(ArenaBumpsMax);

		// The penalty's line names the multiplier it leaves, and the preview applies it.
		Mod trollCrit = new Mod(Stat.CritDamagePct, -1f) { Form = Form.Inc, From = AffixSource.CriticalChanceFocus, Per = 1f };
		string trollLine = StatText.DescribeMod(trollCrit);
		// Only the 19% crit damage mod is active here, which sets the `before` multiplier used in
		// the log.
		Rows(new Mod(Stat.CritDamagePct, 0.19f) { Form = Form.Inc });
		yield return W(ArenaBumpsMax);
		ItemDrop.ItemData sword = Give(arena.p, "SwordIron");
		Preview.Crit(sword, Progress.Current?.Stats, out float chance, out float before, null);
		Rows(new Mod(Stat.CritDamagePct, 0.19f) { Form = Form.Inc },
			new Mod(Stat.CritChance, 1.5f) { Form = Form.Inc, From = AffixSource.CriticalChanceFocus, Per = 1f },
			trollCrit);
		yield return W(ArenaBumpsMax);
		Preview.Crit(sword, Progress.Current?.Stats, out chance, out float after, null);
		// The penalty text must contain "150" and the previewed multiplier must be 1.5 within
		// 0.011.
		arena.Check(trollLine.Contains("150") && Mathf.Abs(after - 1.5f) < 0.011f,
			$"t1524 Hunter's Risk penalty: «{trollLine}»; crit multiplier {before * 100f:0}% -> {after * 100f:0}% (expected the line to name 150%, the multiplier 150%)");
		Rows();
		yield return W(ArenaBumpsMax);

		// A stone ridge rises out of the ground, stands, and sinks back into it.
		Vector3 floorPoint = Floor.Under(arena.p.transform.position + aFwd * 5f, 2f, 40f);
		Slams.LastRidge = null;
		// Crossing up with the facing gives a horizontal direction at right angles to it, so the
		// ridge's forward axis lies across the player's line of sight.
		Slams.RaiseLocal(floorPoint, Quaternion.LookRotation(Vector3.Cross(Vector3.up, aFwd)), 3f);
		GameObject ridge = Slams.LastRidge;
		if (ridge == null) {
			arena.Check(false, "t1585 ridge not raised");
		} else {
			BoxCollider ridgeBox = ridge.GetComponent<BoxCollider>();
			// Syncing transforms makes the collider bounds reflect the ridge just spawned before
			// the starting height is read.
			Physics.SyncTransforms();
			float start = ridgeBox.bounds.max.y - floorPoint.y;
			yield return W(0.08f);
			float rising = ridgeBox != null ? ridgeBox.bounds.max.y - floorPoint.y : 0f;
			yield return Shot("mech1024-ridge-rising", 0f);
			yield return W(0.6f);
			float standing = ridgeBox != null ? ridgeBox.bounds.max.y - floorPoint.y : 0f;
			yield return Shot("mech1024-ridge-up", 0.1f);
			yield return W(1.75f);
			// A destroyed ridge compares equal to null under Unity's rules, so a ridge already
			// gone reads -9 and still counts as lower than standing.
			float sinking = ridge != null && ridgeBox != null ? ridgeBox.bounds.max.y - floorPoint.y : -9f;
			yield return Shot("mech1024-ridge-sinking", 0f);
			yield return W(1.0f);
			// After waits of 0.08, 0.6, 1.75 and 1.0 seconds, about 3.4 s plus screenshot time,
			// the ridge must have been destroyed.
			bool gone = ridge == null;
			// The standing height must be between 0.95 and 1.3 m; the start must be under 0.2 and
			// each later reading must follow the rise-then-fall order.
			arena.Check(start < 0.2f && rising > start && standing > 0.95f && standing < 1.3f && sinking < standing && gone,
				$"t1585 ridge top above the ground: start {start:0.00}, rising {rising:0.00}, standing {standing:0.00}, sinking {sinking:0.00}, gone {gone} (expected low, growing, ~1.05, lower, True)");
		}

		Clear(p);
		Rows();
		Line("  mech1024: " + (arena.bad == 0 ? "OK" : arena.bad + " problem(s)"));
		Line("  errors: " + ErrStop());
	}
}
