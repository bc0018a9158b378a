/*
 * Runs a coroutine self-test of the ballista's durability, lifetime and decay, plus one halls map
 * marker. It gives the player a crossbow and compares the built ballista's durability with the
 * crossbow's, then reads the lifetime under several effect-duration rows applied through Rows. It
 * places a real ballista, watches it drain, repairs it and waits for it to fall. A second ballista
 * must keep its lifetime, drain while unobserved and survive encoding. Each check goes through Ac,
 * and the failure count in acBad feeds the closing line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
namespace PassiveTree;
public static partial class SelfTest
{
	private static IEnumerator BallistaLife1107Step(Player p)
	{
		ErrStart();
		acBad = 0;
		Clear(p);
		Rows();
		yield return ToArena(p);
		p.SetGodMode(true);
		// Decay is switched on for this test only; every exit path, including the early yield
		// breaks, sets TestNoDrain back to true.
		Ballista.TestNoDrain = false;
		ItemDrop.ItemData xbow = Give(p, "CrossbowArbalest");
		yield return W(ArenaBumpsMax);
		if (xbow == null)
		{
			Ac(false, "no crossbow");
			Ballista.TestNoDrain = true;
			yield break;
		}
		float dur1 = xbow.GetMaxDurability();
		float built1 = BallistaDurability(p, xbow);
		// Quality 3 must raise the crossbow's max durability, and the ballista must follow it.
		// Quality is reset to 1 so later checks compare against dur1.
		xbow.m_quality = 3;
		float durQ = xbow.GetMaxDurability();
		float builtQ = BallistaDurability(p, xbow);
		xbow.m_quality = 1;
		Ac(Eq(built1, dur1, 0.5f) && Eq(builtQ, durQ, 0.5f) && durQ > dur1, $"durability is the crossbow's: quality 1 {built1:0}/{dur1:0}, quality 3 {builtQ:0}/{durQ:0} (plain item {xbow.m_shared.m_maxDurability:0})");
		// The +50% craft durability is limited to Ballista through Overs, so the built value
		// should be dur1 × 1.5.
		Rows(new Mod(Stat.CraftDurabilityPct, 0.5f)
		{
			Overs = new Subject[1] { Subject.Ballista }
		});
		yield return W(0.2f);
		float base1 = BallistaDurability(p, xbow);
		Rows();
		yield return W(0.2f);
		Ac(Eq(base1, dur1 * 1.5f, 0.5f), $"+50% ballista durability on top of the crossbow's: {base1:0} (expected {dur1 * 1.5f:0})");
		float life0 = BallistaLifetime(p, xbow);
		Rows(new Mod(Stat.EffectDurationPct, 0.5f));
		yield return W(0.2f);
		float life1 = BallistaLifetime(p, xbow);
		// A +25% bonus scoped to Ballista alone should give 15, against 18 from the general +50%
		// before it.
		Rows(new Mod(Stat.EffectDurationPct, 0.25f)
		{
			Overs = new Subject[1] { Subject.Ballista }
		});
		yield return W(0.2f);
		float life2 = BallistaLifetime(p, xbow);
		// The Construct-scoped and general increases must add into one +50% sum, giving 18 again
		// rather than a compounded 1.25 × 1.25.
		Rows(new Mod(Stat.EffectDurationPct, 0.25f)
		{
			Overs = new Subject[1] { Subject.Construct }
		}, new Mod(Stat.EffectDurationPct, 0.25f));
		yield return W(0.2f);
		float life3 = BallistaLifetime(p, xbow);
		// A bonus scoped only to Minion must not reach the ballista, so the lifetime stays at the
		// default.
		Rows(new Mod(Stat.EffectDurationPct, 0.5f)
		{
			Overs = new Subject[1] { Subject.Minion }
		});
		yield return W(0.2f);
		float life4 = BallistaLifetime(p, xbow);
		Rows(new Mod(Stat.EffectDurationPct, 0.5f)
		{
			Form = Form.More
		});
		yield return W(0.2f);
		float life5 = BallistaLifetime(p, xbow);
		Rows();
		yield return W(0.2f);
		Ac(Eq(life0, GbClear, 0.05f), $"lifetime by default {life0:0.##} s (12)");
		Ac(Eq(life1, 18f, 0.05f) && Eq(life2, 15f, 0.05f) && Eq(life3, 18f, 0.05f) && Eq(life4, GbClear, 0.05f) && Eq(life5, 18f, 0.05f), $"effect duration: +50% general {life1:0.##} (18), +25% Ballista {life2:0.##} (15), +25% Construct and +25% general in one sum {life3:0.##} (18), +50% Minion only {life4:0.##} (12), 50% more {life5:0.##} (18)");
		Piece piece = Ballista.PiecePrefab.GetComponent<Piece>();
		// Iterates over a copy, so destroying pieces cannot disturb the loop even if it changes
		// All.
		foreach (BallistaPiece old in BallistaPiece.All.ToArray())
		{
			if (old != null && old.Builder == p.GetPlayerID())
			{
				ZNetScene.instance.Destroy(old.gameObject);
			}
		}
		yield return W(0.5f);
		BallistaPiece bis = PlaceBallista(p, piece);
		yield return W(0.1f);
		if (bis == null)
		{
			Ac(false, "no ballista set up");
			Ballista.TestNoDrain = true;
			yield break;
		}
		WearNTear wear = bis.GetComponent<WearNTear>();
		ZDOID id = bis.Id;
		// Health gets a 3% tolerance instead of 0.5 because some decay may already have run since
		// placement.
		Ac(Eq(bis.MaxHealth, dur1, 0.5f) && Eq(bis.Health, dur1, dur1 * 0.03f) && Eq(bis.Lifetime, GbClear, 0.05f), $"set up full: {bis.Health:0}/{bis.MaxHealth:0}, lifetime {bis.Lifetime:0.##}");
		float start = Time.time;
		yield return W(3f);
		float elapsed = Time.time - start;
		float health1 = bis.Health / bis.MaxHealth;
		// Health should fall linearly over the lifetime. For example, 3 s out of a 12 s lifetime
		// should leave about 75%.
		Ac(Eq(health1, 1f - elapsed / GbClear, LumAbsFloor), $"after {elapsed:0.0} s {health1:P0} left (expected {1f - elapsed / GbClear:P0}), {bis.SecondsLeft:0.0} s to go");
		string hover = bis.Turret.GetHoverText();
		int at = hover.IndexOf("falls apart");
		Ac(at >= 0, "the hover tells the time: «" + ((at >= 0) ? hover.Substring(at, Mathf.Min(36, hover.Length - at)) : hover).Replace('\n', ' ') + "»");
		wear.m_lastRepair = -10f;
		bool repaired = wear.Repair();
		yield return W(ArenaBumpsMax);
		Ac(repaired && bis.Health / bis.MaxHealth > 0.94f, $"the hammer gives it back: repaired {repaired}, {bis.Health / bis.MaxHealth:P0}");
		float since = Time.time;
		// The loop ends early once the destroyed ballista compares equal to null. Otherwise it
		// gives up after 16 s, and the check then fails on the 10–13.5 s window.
		while (bis != null && Time.time - since < 16f)
		{
			yield return W(0.1f);
		}
		float fell = Time.time - since;
		Ac(bis == null && ZDOMan.instance.GetZDO(id) == null && fell > 10f && fell < 13.5f, $"at zero it falls: {fell:0.0} s after the repair (about 12), record gone {ZDOMan.instance.GetZDO(id) == null}");
		// +100% duration should make the new ballista's lifetime 24 s. Rows is cleared after
		// placement, so the next check shows the lifetime stays fixed once set up.
		Rows(new Mod(Stat.EffectDurationPct, 1f));
		yield return W(0.2f);
		BallistaPiece second = PlaceBallista(p, piece);
		yield return W(0.1f);
		Rows();
		if (second != null)
		{
			Ac(Eq(second.Lifetime, 24f, 0.05f), $"a standing ballista keeps the lifetime it was set up with: {second.Lifetime:0.##} (24)");
			ZDO zdo = second.GetComponent<ZNetView>().GetZDO();
			float before = second.Health / second.MaxHealth;
			// Moves the stored drain timestamp back by 12000, read as 12 s. With a 24 s lifetime
			// that should take half the health at the next update.
			zdo.Set("pt_bal_drain", zdo.GetLong("pt_bal_drain") - 12000L);
			yield return W(1f);
			Ac(second != null && Eq(second.Health / second.MaxHealth, before - 0.5f, 0.1f), $"12 s nobody saw cost half: {before:P0} -> {((second != null) ? (second.Health / second.MaxHealth) : 0f):P0}");
			SiegeMaster.PackedBallista back = SiegeMaster.PackedBallista.Decode(new SiegeMaster.PackedBallista
			{
				Snap = second.Snapshot,
				Health = 100f
			}.Encode());
			Ac(back != null && Eq(back.Snap.Lifetime, 24f, 0.05f) && Eq(back.Snap.Durability, dur1, 0.5f), $"packed and back: lifetime {back?.Snap.Lifetime:0.##}, durability {back?.Snap.Durability:0}");
			ZNetScene.instance.Destroy(second.gameObject);
		}
		else
		{
			Ac(false, "no second ballista");
		}
		Ballista.TestNoDrain = true;
		// Keeps the player's own marks so they can be put back after the marker checks change
		// them.
		if (!p.m_customData.TryGetValue("pt.halls.marks", out var savedMarks))
		{
			savedMarks = null;
		}
		int level = 1;
		// Finds the lowest level below 200 whose tier is at least 1.
		for (; level < 200 && HallsDefs.TierOf(level) < 1; level++)
		{
		}
		HallMap map = new HallMap
		{
			Level = level
		};
		int tier = HallsDefs.TierOf(level);
		p.m_customData.Remove("pt.halls.marks");
		string notTaken = HallMapWindow.PointsMark(p, map);
		// Storing the tier marks this map's reward as taken, so its "+2" should disappear. A
		// level-0 map should never show it.
		p.m_customData["pt.halls.marks"] = tier.ToString();
		string taken = HallMapWindow.PointsMark(p, map);
		string levelZero = HallMapWindow.PointsMark(p, new HallMap
		{
			Level = 0
		});
		if (savedMarks != null)
		{
			p.m_customData["pt.halls.marks"] = savedMarks;
		}
		else
		{
			p.m_customData.Remove("pt.halls.marks");
		}
		Ac(notTaken.Contains("+2") && !taken.Contains("+2") && notTaken != taken && !levelZero.Contains("+2"), $"halls book, tier {tier}: not taken «{notTaken}», taken «{taken}», level 0 «{levelZero}»");
		if (xbow != null)
		{
			((Humanoid)p).GetInventory().RemoveItem(xbow);
		}
		Clear(p);
		Rows();
		// Reports the failure count together with the errors collected since ErrStart.
		Line("  ballistalife1107: " + ((acBad == 0) ? "OK" : (acBad + " FAIL(s)")) + "; errors: " + ErrStop());
	}
}
