/*
 * Drives a Unity coroutine that strips the character to a bare tree and an empty gem board, then
 * works through the mead skills one group of rows at a time. For each group it grants rows, acts
 * through the SelfTestFixture (spawning boars and allies, facing, throwing, drinking) and compares
 * counters on MeadJarl, MeadJarlGift, MeadJarlBarrel and MeadJarlNet with expected values. Those
 * counters are static and are read as before/after differences. The tree, choices, debug nodes,
 * board, class gate, environment and skill roll pin are saved before the try and put back in its
 * finally block, in the same order they were set up.
 */
using PassiveTree.Gems;
using PassiveTree.UI;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
	// -- meadjarl-smoke ----------------------------------------------------
	// In-process dev check for the mead skills: the bottle in hand, the thrown
	// bottle and its payloads, gifts to allies, the barrel on the back, the aura
	// and the courage drink. The character's rows, board and environment are taken
	// off at the start and put back at the end.
	static IEnumerator MeadJarlStep(Player p)
	{
		// The fixture carries the player and all per-run state (facing, camera, spawned creatures,
		// the fail tally). Every helper reads and writes through it, so one instance serves the
		// whole step.
		var f = new SelfTestFixture { p = p };
		// Error capture starts here and is closed by ErrStop in the last line, whose result is
		// printed with the summary, or in the finally block when the step ends early.
		ErrStart();
		// f.bad is reported at the end as the problem count, so it must start at zero for each
		// run.
		f.bad = 0;
		// The entries removed below are copied first and put back when the step ends.
		var savedCustom = f.p.m_customData.Where(kv => kv.Key.StartsWith("pt.class.") || kv.Key == "pt.sub.active"
			|| kv.Key == "pt.meadjarl.barrel").ToDictionary(kv => kv.Key, kv => kv.Value);
		// The matching keys are copied with ToList before any removal, because removing from a
		// dictionary while enumerating it throws InvalidOperationException.
		foreach (var k in f.p.m_customData.Keys.Where(k => k.StartsWith("pt.class.")).ToList())
			f.p.m_customData.Remove(k);
		// Removing the active subclass and the barrel entry means no class and no stored barrel
		// mead leak into the baseline.
		f.p.m_customData.Remove("pt.sub.active");
		f.p.m_customData.Remove("pt.meadjarl.barrel");
		Progress.Current?.RecomputeStats();
		var prog = Progress.Current;
		// Copies of the allocated set, choices and debug nodes are taken before the live
		// collections are cleared. The finally block rebuilds them from these copies.
		var saved = new HashSet<string>(prog.Allocated);
		var savedChoices = new Dictionary<string, int>(prog.Choices);
		var savedNodes = new HashSet<string>(prog.DebugNodes);
		// The count minus one leaves out the root entry, which the reset just below also keeps.
		// For example, 41 saved entries print as 40 nodes.
		Line($"  the character's own rows (tree {saved.Count - 1} nodes): {DescribeRows()}");
		// The raw board string is kept so the finally block can parse it back. When it is null, a
		// fresh board is installed there instead.
		string board = GemPlayer.Raw;
		var cls = Subclasses.Find("asc-mead-reaver");
		// When the class is not found, the literal gate name is still used, so Allow and the later
		// restore work. Both usable flags then stay false and the check fails.
		string gate = cls != null ? Subclasses.GateOf(cls) : "class.asc-mead-reaver";
		// The gate's prior state is kept and put back in the finally block, because the two Allow
		// calls below leave it open.
		bool gateWas = Link.Allowed(gate);
		var env = EnvMan.instance;
		// Without an EnvMan, the saved values default to false and 0.5, and neither the forcing
		// nor the restore runs.
		bool wasDebug = env != null && env.m_debugTimeOfDay;
		float wasTime = env != null ? env.m_debugTime : 0.5f;
		bool ok = false;

		// Because this is an iterator, the finally block runs when the coroutine finishes, throws,
		// or is disposed. The restore therefore does not depend on reaching the end.
		try
		{
		// The tree is reduced to the root alone, and AfterChange pushes that change out before any
		// stat is read.
		prog.Allocated.Clear();
		prog.Allocated.Add("root");
		prog.Choices.Clear();
		prog.DebugNodes.Clear();
		prog.AfterChange();
		GemPlayer.TestSet(BoardState.Fresh());
		// Invalidate and SchemeChanged follow every board swap, here and in the finally block, so
		// cached gem results are rebuilt from the new board.
		GemPlayer.Invalidate();
		GemRuntime.SchemeChanged();
		Line("  baseline with the tree taken off: " + DescribeRows());
		f.mark = new int[16];

		// The class gate works in both directions: the class is not usable while
		// it is turned off, and usable again once it is turned on.
		Link.Allow(gate, false);
		bool dropdownClosed = cls != null && !Subclasses.Usable(cls);
		Link.Allow(gate, true);
		bool dropdownOpen = cls != null && Subclasses.Usable(cls);
		// Passing needs a defined, unreleased class with Need 0 that is unusable while gated and
		// usable once opened, matching the expected "True, False, 0, False, True".
		f.Check(cls != null && !cls.Released && cls.Need == 0 && dropdownClosed && dropdownOpen,
			$"class gate {gate}: def {cls != null}, " +
			$"released {cls?.Released}, " +
			$"need {cls?.Need}, " +
			$"closed -> usable {!dropdownClosed}, open -> usable {dropdownOpen} " +
			"(expected True, False, 0, False, True)");
		// This is informational only: the class tree's node and row counts are logged, and no
		// check depends on them.
		var crow = ClassTrees.Of("asc-mead-reaver");
		Line("  class tree on the panel: " + (crow == null
			? "not loaded (class disabled on the panel or rows not applied yet)"
			: $"{crow.Nodes.Count} nodes, {crow.Nodes.Sum(n => n.Node.Mods.Count)} rows, " +
			  $"playable {ClassTrees.Playable("asc-mead-reaver")}"));
		// RcOpen's result is kept as f.fwd. Later sections place things relative to it, for
		// example three metres ahead of the player when facing a spot for the drink showcases.
		f.fwd = RcOpen(f.p, 16f);
		// f.axe starts null. Every "weapon on the back" or "axe back" clause tests f.axe == null
		// first, so those clauses pass while it stays null.
		f.axe = null;
		// Camera distance falls back to 4 when there is no GameCamera. The HUD flag is false when
		// there is no Hud.
		f.cam0 = GameCamera.instance; f.dist0 = f.cam0 != null ? f.cam0.m_distance : 4f;
		f.hud0 = Hud.instance != null && Hud.instance.m_userHidden;
		f.face = f.p.transform.rotation;
		// The fixture's hidden renderers and moved characters start empty. f.placed maps each
		// character to the position it was put at.
		f.hidden = new List<Renderer>();
		f.placed = new Dictionary<Character, Vector3>();
		// The skill roll pin is undone by UnpinSkillRoll in the finally block.
		PinSkillRoll();
		// Day, calm sky, manual time.
		if (env != null) { env.m_debugTimeOfDay = true; env.m_debugTime = 0.5f; env.SetForceEnvironment("Clear"); }
		// Rows with no arguments leaves the character with no rows before staging. Later sections
		// call it the same way to drop everything.
		Rows();
		yield return f.Stage();
		yield return W(2.5f);

			// Each section grants its rows first, clears MeadJarl's state with Reset, then waits
			// ArenaBumpsMax seconds so the new rows are applied before anything is measured.
			RowsG(Row(Stat.BottleInHand));
			MeadJarl.Reset();
			yield return W(ArenaBumpsMax);

			// -- The bottle in Hand a second weapon --------------------------------
			var mead = f.Mead("MeadHealthMinor", 6);
			f.Prepare();
			bool taken = MeadJarl.Take(f.p, mead);
			yield return W(0.7f);
			// The in-hand look is read from the networked right-item hash. It must equal the mead
			// prefab's stable hash while m_rightItem stays null.
			int handHash = f.p.m_nview.GetZDO().GetInt(ZDOVars.s_rightItem, 0);
			f.Check(taken && MeadJarl.Held == mead && handHash == "MeadHealthMinor".GetStableHashCode()
				&& f.p.m_rightItem == null && (f.axe == null || f.p.m_hiddenRightItem == f.axe),
				$"Bottle in Hand: taken {taken}, in-hand visual {handHash == "MeadHealthMinor".GetStableHashCode()}, " +
				$"weapon on the back {f.axe == null || f.p.m_hiddenRightItem == f.axe} (expected True, True, True)");

			var boar = f.Mob(f.Ahead(7f, 0f) + Vector3.up * 0.2f, "Boar");
			yield return W(0.6f);
			yield return f.FaceAt(boar.GetCenterPoint(), -55f, 3.4f);
			yield return f.Showcase("bottle-in-hand");
			int meadsBefore = f.MeadCount("MeadHealthMinor");
			// MeadJarl's counters only grow during a section, so each result is the difference
			// from these snapshots rather than an absolute value.
			int thrownBefore = MeadJarl.Thrown, hitsBefore = MeadJarl.BottleHits;
			float lifeBefore = boar.GetHealth();
			yield return f.RcThrow("MeadHealthMinor", boar.GetCenterPoint(), "throw", 0.14f, true);
			// The face angle is read right after the throw coroutine, before the wait, so it still
			// belongs to this release.
			f.Check(MeadJarl.LastFaceAngle < 30f,
				$"Bottle in Hand faces the throw: {MeadJarl.LastFaceAngle:0.#}° between the body " +
				"and the bottle's way at the release, turned away before the swing (expected under 30)");
			yield return W(0.4f);
			// The damage is measured as the boar's health drop after a short wait. It is accepted
			// between 0.5 and 1.6 times the computed blunt hit; with a LastBottleDamage of 20,
			// that is any value strictly between 10 and 32.
			float dealt = lifeBefore - boar.GetHealth();
			f.Check(MeadJarl.Thrown - thrownBefore == 1
				&& f.MeadCount("MeadHealthMinor") == meadsBefore - 1
				&& MeadJarl.BottleHits - hitsBefore == 1
				&& dealt > MeadJarl.LastBottleDamage * 0.5f && dealt < MeadJarl.LastBottleDamage * 1.6f,
				$"Bottle in Hand throw: thrown {MeadJarl.Thrown - thrownBefore}, " +
				$"meads {meadsBefore} -> {f.MeadCount("MeadHealthMinor")}, hits {MeadJarl.BottleHits - hitsBefore}, " +
				$"damage {dealt:0.#} of {MeadJarl.LastBottleDamage:0.#} blunt, " +
				$"stamina {MeadJarl.LastStamina:0.#}, struck {MeadJarl.LastStruck}, {f.HurtSpread(boar)} " +
				"(expected 1, -1, 1, about the blunt)");
			f.Sequence("Bottle in Hand",
				MeadJarlFx.Cue.Take, MeadJarlFx.Cue.Throw, MeadJarlFx.Cue.Shatter);

			// A missed bottle is spent.
			int missBefore = f.MeadCount("MeadHealthMinor");
			// The target is pushed four metres to the side so the bottle misses the boar. The mead
			// count must still drop by one.
			yield return f.RcThrow("MeadHealthMinor", f.Ahead(9f, 4f), null, 0.12f, false);
			f.Check(f.MeadCount("MeadHealthMinor") == missBefore - 1,
				$"a miss spends the bottle: {missBefore} -> {f.MeadCount("MeadHealthMinor")} (expected -1)");
			// If the miss left the hand empty, a bottle is taken again so the drink below has one
			// to drink. First throws if no such mead is left.
			if (MeadJarl.Held == null)
				MeadJarl.Take(f.p, f.p.GetInventory().GetAllItems().First(x => MeadJarl.PrefabOf(x) == "MeadHealthMinor"));

			// The secondary attack drinks.
			yield return W(0.5f);
			int drunk0 = MeadJarl.Drunk, m0 = f.MeadCount("MeadHealthMinor");
			MeadJarl.Drink(f.p);
			yield return W(ArenaFlat);
			// The drink is confirmed by the mead's own consume effect appearing on the player,
			// looked up by its name hash.
			var fx = mead.m_shared.m_consumeStatusEffect;
			f.Check(MeadJarl.Drunk - drunk0 == 1 && f.MeadCount("MeadHealthMinor") == m0 - 1
				&& f.p.GetSEMan().HaveStatusEffect(fx.NameHash())
				&& MeadJarl.Held == null && (f.axe == null || f.p.m_rightItem == f.axe),
				$"secondary attack drinks: drunk {MeadJarl.Drunk - drunk0}, meads {m0} -> {f.MeadCount("MeadHealthMinor")}, " +
				$"effect on {f.p.GetSEMan().HaveStatusEffect(fx.NameHash())}, axe back {f.axe == null || f.p.m_rightItem == f.axe} " +
				"(expected 1, -1, True, True)");

			// The bottle's throw speed and hit follow the throwing rows.
			var stats = CurrentStats();
			// Speed and preview damage are read with the current rows, then again after the two
			// throwing rows are added, and each must grow by x1.5. For example, a speed of x1.2
			// must become x1.8 within LumClipMax.
			float speed0 = MeadJarl.ThrowSpeed(stats);
			float brew0 = MeadJarl.PreviewDamage(stats, mead, 1f).GetTotalDamage();
			RowsG(Row(Stat.BottleInHand), PctRow(Stat.AttackSpeedPct, 0.5f, Subject.Throwing), PctRow(Stat.DamagePct, 0.5f, Subject.Throwing));
			yield return W(ArenaBumpsMax);
			float speed1 = MeadJarl.ThrowSpeed(CurrentStats());
			float brew1 = MeadJarl.PreviewDamage(CurrentStats(), mead, 1f).GetTotalDamage();
			f.Check(Mathf.Abs(speed1 - speed0 * 1.5f) < LumClipMax
				&& Mathf.Abs(brew1 - brew0 * 1.5f) < 0.05f,
				$"Bottle in Hand scaling: throw speed x{speed0:0.##} -> x{speed1:0.##} with +50% throwing attack speed, " +
				$"bottle hit {brew0:0.#} -> {brew1:0.#} with +50% throwing damage (expected x1.5 each)");
			// Setting these locals to null drops references that the iterator's state machine
			// would otherwise hold for the rest of the step.
			Despawn(boar);
			ClearEffects(f.p);
			f.Tidy();
			mead = null; boar = null;

			// -- The means ---------------------------------------------------------
			RowsG(Row(Stat.BottleInHand));
			MeadJarl.Reset();
			yield return W(ArenaBumpsMax);
			var names = new List<string>();
			// Every item definition in ObjectDB is scanned. Non-mead items are skipped by IsMead,
			// and each mead's element, slow flag and base damage are logged.
			foreach (var go in ObjectDB.instance.m_items)
			{
				var drop = go != null ? go.GetComponent<ItemDrop>() : null;
				if (drop?.m_itemData == null) continue;
				// A missing drop prefab is filled with the object itself before MeadJarl reads the
				// item. This writes into the shared item definitions and is not undone.
				drop.m_itemData.m_dropPrefab = drop.m_itemData.m_dropPrefab ?? go;
				if (MeadJarl.IsMead(drop.m_itemData))
					names.Add($"{go.name} {MeadJarl.ElementOf(drop.m_itemData)}{(MeadJarl.Slows(drop.m_itemData) ? "+slow" : "")} {MeadJarl.BaseDamage(drop.m_itemData, 1f).GetTotalDamage():0.#}");
			}
			Line("  mead elements: " + string.Join(AgComma, names));
			// Each pair names a mead prefab and the damage element ElementOf must report. A
			// missing item fails its check rather than throwing.
			foreach (var (n, elem) in new[] { ("MeadFrostResist", DmgType.Frost), ("MeadPoisonResist", DmgType.Poison),
				("BarleyWine", DmgType.Fire), ("MeadHealthMinor", DmgType.Blunt), ("MeadStaminaMinor", DmgType.Blunt),
				("MeadEitrMinor", DmgType.Lightning), ("MeadHasty", DmgType.Blunt) })
			{
				var item = Item(n);
				f.Check(item != null && MeadJarl.ElementOf(item) == elem, $"element of {n}: {(item != null ? MeadJarl.ElementOf(item).ToString() : "no item")} (expected {elem})");
			}
			var hasty = Item("MeadHasty");
			f.Check(hasty != null && MeadJarl.Slows(hasty) && !MeadJarl.Slows(Item("MeadHealthMinor")),
				$"MeadHasty slows: {hasty != null && MeadJarl.Slows(hasty)}, MeadHealthMinor does not: {!MeadJarl.Slows(Item("MeadHealthMinor"))}");
			// BaseDamage is called with 1 for both meads, so only the mead itself differs between
			// the two totals.
			f.Check(MeadJarl.BaseDamage(Item("MeadHealthMajor"), 1f).GetTotalDamage() > MeadJarl.BaseDamage(Item("MeadHealthMinor"), 1f).GetTotalDamage(),
				$"base damage by strength: minor {MeadJarl.BaseDamage(Item("MeadHealthMinor"), 1f).GetTotalDamage():0.#}, major {MeadJarl.BaseDamage(Item("MeadHealthMajor"), 1f).GetTotalDamage():0.#} (expected the major higher)");

			// -- The brew it leaves ------------------------------------------------
			boar = f.Mob(f.Ahead(7f, 0f) + Vector3.up * 0.2f, "Boar");
			yield return W(0.6f);
			// The return value is ignored; this call only stocks the BarleyWine bottles that the
			// throw below uses.
			f.Mead("BarleyWine", 3);
			float boarBefore = boar.GetHealth();
			int hitsB = MeadJarl.BottleHits;
			f.Prepare();
			yield return f.FaceAt(boar.GetCenterPoint(), -50f, 3.8f);
			yield return f.RcThrow("BarleyWine", boar.GetCenterPoint(), "fire-bottle", -1f, false);
			yield return W(0.4f);
			float dealtB = boarBefore - boar.GetHealth();
			f.Check(MeadJarl.BottleHits - hitsB == 1 && MeadJarl.LastElement == DmgType.Fire && dealtB > 0f,
				$"BarleyWine bottle: hits {MeadJarl.BottleHits - hitsB}, element {MeadJarl.LastElement}, dealt {dealtB:0.#} " +
				$"of {MeadJarl.LastBottleDamage:0.#} (base {MeadJarl.LastBottleBase:0.#}) (expected 1, Fire, > 0)");
			// The bottle's mist is the mead's own colour.
			var barColour = MeadLook.ColourOf(Item("BarleyWine").m_shared.m_consumeStatusEffect);
			// The mist colour is compared with the BarleyWine consume effect's colour, channel by
			// channel, within 0.01. Alpha is not compared.
			var mistCol = MeadJarlFx.LastMistColour;
			f.Sequence("bottle mist", MeadJarlFx.Cue.Mist);
			f.Check(MeadJarlFx.Seen[15].Contains("PT_MeadMist") && Mathf.Abs(mistCol.r - barColour.r) < 0.01f
				&& Mathf.Abs(mistCol.g - barColour.g) < 0.01f && Mathf.Abs(mistCol.b - barColour.b) < 0.01f,
				$"the mist is the mead's colour: drawn {ColorUtility.ToHtmlStringRGB(mistCol)}, the mead's {ColorUtility.ToHtmlStringRGB(barColour)} (expected equal)");
			f.Tidy();

			// -- Projectile damage row ----------------------------------------------
			mead = f.Mead("MeadHealthMinor", 8);
			float brewBase = MeadJarl.PreviewDamage(CurrentStats(), mead, 1f).GetTotalDamage();
			yield return f.RcThrow("MeadHealthMinor", boar.GetCenterPoint(), null, 0.12f, false);
			float dealtBase = MeadJarl.LastBottleDamage;
			RowsG(Row(Stat.BottleInHand), PctRow(Stat.DamagePct, 0.5f, Subject.Projectile));
			yield return W(ArenaBumpsMax);
			float nudeBrew = MeadJarl.PreviewDamage(CurrentStats(), mead, 1f).GetTotalDamage();
			yield return f.RcThrow("MeadHealthMinor", boar.GetCenterPoint(), null, 0.12f, false);
			float dealtUp = MeadJarl.LastBottleDamage;
			f.Check(brewBase > 0f
				&& Mathf.Abs(nudeBrew - brewBase * 1.5f) < 0.05f && dealtUp > dealtBase * 1.35f && dealtUp < dealtBase * 1.65f,
				$"projectile damage row: preview {brewBase:0.#} -> {nudeBrew:0.#}, " +
				$"real hit {dealtBase:0.#} -> {dealtUp:0.#} with +50% projectile damage (expected x1.5)");
			// The projectile row is dropped again so the slow test below measures only the
			// MeadHasty bottle.
			RowsG(Row(Stat.BottleInHand));
			yield return W(ArenaBumpsMax);

			// MeadHasty slows what it hits.
			f.Mead("MeadHasty", 2);
			int slowsBefore = MeadJarl.SlowsApplied;
			yield return f.RcThrow("MeadHasty", boar.GetCenterPoint(), null, 0.12f, false);
			// The boar's status effects scale mult in place from 1. With a slow amount of 0.3, the
			// check expects x0.7 within 0.01.
			float mult = 1f;
			boar.GetSEMan().ApplyStatusEffectSpeedMods(ref mult, Vector3.forward);
			float slowPen = Amt("meadjarl.slow");
			f.Check(MeadJarl.SlowsApplied - slowsBefore == 1 && MeadJarl.SlowLeft(boar) > 0.5f
				&& Mathf.Abs(mult - (1f - slowPen)) < 0.01f,
				$"MeadHasty bottle slows: applied {MeadJarl.SlowsApplied - slowsBefore}, left {MeadJarl.SlowLeft(boar):0.#} s, " +
				$"speed x{mult:0.##} (expected 1, > 0.5 s, x{1f - slowPen:0.##})");

			// -- EXTRA PROJECTILE: another bottle, another payload ------------------
			RowsG(Row(Stat.BottleInHand), Row(Stat.ExtraProjectiles));
			yield return W(ArenaBumpsMax);
			int bottlesBefore = f.MeadCount("MeadHealthMinor"), thrownE = MeadJarl.Thrown;
			int hitsE = MeadJarl.Impacts, sentE = MeadJarlNet.FlightsSent;
			yield return f.RcThrow("MeadHealthMinor", boar.GetCenterPoint(), null, 0.12f, false);
			yield return W(ArenaBumpsMax);
			float burnE = MeadJarl.ThrowStamina(CurrentStats());
			f.Check(MeadJarl.LastVolley == 2 && MeadJarl.Thrown - thrownE == 1
				&& f.MeadCount("MeadHealthMinor") == bottlesBefore - 1
				&& MeadJarl.Impacts - hitsE == 2 && MeadJarlNet.FlightsSent - sentE == 2
				&& Mathf.Abs(MeadJarl.LastStamina - burnE * 2f) < 0.05f,
				$"+1 projectile: bottles {MeadJarl.LastVolley}, throws {MeadJarl.Thrown - thrownE}, " +
				$"meads {bottlesBefore} -> {f.MeadCount("MeadHealthMinor")}, landed {MeadJarl.Impacts - hitsE}, " +
				$"flights sent {MeadJarlNet.FlightsSent - sentE}, stamina {MeadJarl.LastStamina:0.#} " +
				$"(expected 2, 1, -1, 2, 2, {burnE * 2f:0.#}: the copy pays the throw's stamina)");

			// -- BOTTLE BOUNCE ------------------------------------------------------
			RowsG(Row(Stat.BottleInHand), Row(Stat.ProjectileBounce));
			yield return W(ArenaBumpsMax);
			int bouncedB = MeadJarl.Bounced;
			hitsE = MeadJarl.Impacts; int bottlesB = f.MeadCount("MeadHealthMinor");
			// The throw aims at open ground so the bounce, not a creature, decides where the
			// second shatter lands.
			yield return f.RcThrow("MeadHealthMinor", f.Ahead(6f, -4f), null, 0.12f, false);
			// Each yield null waits one frame. The loop stops once no bottle is flying, or after
			// three seconds of summed frame time so a stuck bottle cannot hang the step.
			for (float waited = 0f; waited < 3f && MeadJarl.Flying > 0; waited += Time.deltaTime)
				yield return null;
			f.Check(MeadJarl.LastBounce == 1 && MeadJarl.Bounced - bouncedB == 1 && MeadJarl.Impacts - hitsE == 2
				&& f.MeadCount("MeadHealthMinor") == bottlesB - 1,
				$"+1 ricochet: carried {MeadJarl.LastBounce}, bounced {MeadJarl.Bounced - bouncedB}, " +
				$"shattered {MeadJarl.Impacts - hitsE}, meads {bottlesB} -> {f.MeadCount("MeadHealthMinor")} " +
				"(expected 1, 1, 2, -1)");

			// -- RETURN PATH --------------------------------------------------------
			RowsG(Row(Stat.BottleInHand), Row(Stat.ProjectileBounce), Row(Stat.ProjectileReturn));
			yield return W(ArenaBumpsMax);
			int returnedD = MeadJarl.Returns;
			int legsD = MeadJarl.Returned;
			int hitsD = MeadJarl.Impacts;
			float hpBefore = f.p.GetHealth();
			yield return f.RcThrow("MeadHealthMinor", f.Ahead(6f, -4f), null, 0.12f, false);
			for (float waited = 0f; waited < 4f && MeadJarl.Flying > 0; waited += Time.deltaTime)
				yield return null;
			// A returned bottle must be sent back once and shatter at least once. The player's
			// health may drop by at most one point, since the message allows it to reach the
			// thrower or shatter on the way.
			f.Check(MeadJarl.Returns - returnedD == 1 && MeadJarl.Impacts - hitsD >= 1
				&& f.p.GetHealth() >= hpBefore - 1f,
				$"Return Path: sent back {MeadJarl.Returns - returnedD}, reached the thrower {MeadJarl.Returned - legsD}, " +
				$"shattered {MeadJarl.Impacts - hitsD}, own health {hpBefore:0} -> {f.p.GetHealth():0} " +
				"(expected 1, 1 or it shatters on the way, 1+, not less)");

			// -- CHAIN REACTION -----------------------------------------------------
			RowsG(Row(Stat.BottleInHand), Row(Stat.ProjectileChain));
			yield return W(ArenaBumpsMax);
			// A second boar three metres to the side is the chain's only other target. The throw
			// still aims at the first boar, so any damage here comes from the chain link.
			var boarF = f.Mob(f.Ahead(7f, 3f) + Vector3.up * 0.2f, "Boar");
			yield return W(0.6f);
			int chainedB = MeadJarl.Chained;
			int hitsC = MeadJarl.BottleHits;
			float hpAlone = boarF.GetHealth();
			yield return f.RcThrow("MeadHealthMinor", boar.GetCenterPoint(), null, 0.12f, false);
			for (float waited = 0f; waited < 3f && MeadJarl.Flying > 0; waited += Time.deltaTime)
				yield return null;
			yield return W(ArenaBumpsMax);
			f.Check(MeadJarl.Chained - chainedB == 1 && MeadJarl.BottleHits - hitsC == 2 && boarF.GetHealth() < hpAlone,
				$"+1 chain: links {MeadJarl.Chained - chainedB}, bottle hits {MeadJarl.BottleHits - hitsC}, " +
				$"the second boar {hpAlone:0} -> {boarF.GetHealth():0} (expected 1, 2, less)");
			Despawn(boarF);

			// The tooltip's numbers come from the same preview the throw uses.
			string damageBottle = ItemTooltip.DamageProbe(Item("MeadFrostResist"));
			Rows();
			yield return W(ArenaBumpsMax);
			string damageBare = ItemTooltip.DamageProbe(Item("MeadFrostResist"));
			f.Check(damageBottle.Contains("frost") && !damageBare.Contains("frost"),
				$"mead tooltip damage line: with Bottle in Hand [{damageBottle}], without [{damageBare}] " +
				"(expected frost in the first only)");

			// The boar, the held bottle and the effects are cleared before the payload tests,
			// which spawn their own boars.
			Despawn(boar); MeadJarl.PutAway(f.p, true); ClearEffects(f.p);
			boar = null; mead = null; boarF = null; damageBottle = null;

			// -- Payloads ----------------------------------------------------------
			List<Character> mobs;
			float[] hp;
			RowsG(Row(Stat.BottleInHand), Row(Stat.ShatterVenom));
			MeadJarl.Reset();
			yield return W(ArenaBumpsMax);
			// Three boars stand within about a metre of the aim point, so one brew is expected to
			// reach all of them.
			mobs = new List<Character> {
				f.Mob(f.Ahead(7f, -1f), "Boar"), f.Mob(f.Ahead(7f, 0f), "Boar"), f.Mob(f.Ahead(7.6f, 1f), "Boar") };
			yield return W(0.6f);
			hp = mobs.Select(m => m.GetHealth()).ToArray();
			f.Prepare();
			int brewsBefore = MeadJarl.BrewHits;
			yield return f.FaceAt(f.Ahead(7f, 0f), -50f, 4.6f);
			yield return f.RcThrow("MeadHealthMinor", f.Ahead(7f, 0f) + Vector3.up * 0.1f, "battle-brew", -1f, false);
			// The expected brew damage is the base amount times the mead's strength; with a base
			// of 5 and a strength of 1.2, LastBrewDamage must be 6 within 0.01.
			float baseK = Amt("meadjarl.brew-base") * MeadJarl.Strength("MeadHealthMinor");
			bool poisoned = mobs.All(m => DamagingAilments.Count(m, Subject.Poisoning, -1L) >= 1);
			f.Check(MeadJarl.BrewHits - brewsBefore == 3
				&& Mathf.Abs(MeadJarl.LastBrewDamage - baseK) < 0.01f && poisoned,
				$"Battle Brew: enemies hit {MeadJarl.BrewHits - brewsBefore}, poison {MeadJarl.LastBrewDamage:0.#} " +
				$"(expected 3, {baseK:0.#} = base x strength {MeadJarl.Strength("MeadHealthMinor"):0.##}), " +
				$"poison stacks on each [{string.Join(AgComma, mobs.Select(m => DamagingAilments.Count(m, Subject.Poisoning, -1L)))}] (expected 1+ each)");

			// The three seconds let the poison from the first brew tick before the later check
			// reads the boars' health.
			yield return W(3f);
			RowsG(Row(Stat.BottleInHand), Row(Stat.ShatterVenom), PctRow(Stat.AilmentBuildPct, 1f, Subject.Poisoning));
			yield return W(0.4f);
			var big = f.Mob(f.Ahead(7f, 3.5f), "Boar");
			yield return W(0.5f);
			int brewsSolo = MeadJarl.BrewHits;
			// The recorded chance is set to -1 first, so the message shows whether this throw
			// wrote a new chance.
			AilmentGauges.LastChance[1] = -1f;
			yield return f.RcThrow("MeadHealthMinor", big.GetCenterPoint(), null, 0.12f, false);
			int stacksBig = DamagingAilments.Count(big, Subject.Poisoning, -1L);
			// A +100% poison chance row is expected to give a 200% chance, read here as at least
			// two stacks from one brew on the fresh boar.
			f.Check(stacksBig >= 2,
				$"Battle Brew poison scaling: +100% poison chance -> {stacksBig} stacks from one brew, " +
				$"struck {MeadJarl.LastStruck}, brew hits {MeadJarl.BrewHits - brewsSolo}, poison chance " +
				$"{AilmentGauges.LastChance[1]:0.##}, {f.HurtSpread(big)} (expected 2: 200% chance)");
			Despawn(big);
			RowsG(Row(Stat.BottleInHand), Row(Stat.ShatterVenom));
			yield return W(ArenaBumpsMax);

			big = null;
			// hp was built by Select over the same list, so IndexOf(m) finds each boar's starting
			// health.
			f.Check(mobs.All(m => m.GetHealth() < hp[mobs.IndexOf(m)]),
				$"Battle Brew: the poison eats health on all three ({string.Join(AgComma, mobs.Select((m, i) => $"{i}:-{hp[i] - m.GetHealth():0.#}"))})");

			int tA = MeadJarl.Tier("MeadHealthMinor"), tB = MeadJarl.Tier("MeadHealthMajor");
			f.Check(tB > tA && MeadJarl.Strength("MeadHealthMajor") > MeadJarl.Strength("MeadHealthMinor"),
				$"strength by brewing tier: minor tier {tA} strength {MeadJarl.Strength("MeadHealthMinor"):0.##}, " +
				$"major tier {tB} strength {MeadJarl.Strength("MeadHealthMajor"):0.##} (expected the major higher)");
			f.Sequence("Battle Brew", MeadJarlFx.Cue.Brew, MeadJarlFx.Cue.Shatter);

			mead = f.Mead("MeadHealthMinor", 1);
			// The payload is computed twice from the same item without a throw, so only the rows
			// differ. Area damage must scale Brew x1.5 and throwing area must scale Radius x1.5.
			MeadJarl.Bottle payload = MeadJarl.Payload(f.p, mead, CurrentStats());
			RowsG(Row(Stat.BottleInHand), Row(Stat.ShatterVenom), PctRow(Stat.DamagePct, 0.5f, Subject.Area), PctRow(Stat.AreaPct, 0.5f, Subject.Throwing));
			yield return W(ArenaBumpsMax);
			var payloadUp = MeadJarl.Payload(f.p, mead, CurrentStats());
			f.Check(Mathf.Abs(payloadUp.Brew - payload.Brew * 1.5f) < 0.05f && Mathf.Abs(payloadUp.Radius - payload.Radius * 1.5f) < LumClipMax,
				$"Battle Brew scaling: poison {payload.Brew:0.#} -> {payloadUp.Brew:0.#} with +50% area damage, " +
				$"radius {payload.Radius:0.##} -> {payloadUp.Radius:0.##} m with +50% throwing area (expected x1.5 each)");
			// A row tagged both Poison and Area must leave BrewIncrease at 0%, because the message
			// says such a row is applied at the hit layer instead.
			RowsG(Row(Stat.BottleInHand), Row(Stat.ShatterVenom), PctRow(Stat.DamagePct, 0.5f, Subject.Poison, Subject.Area));
			yield return W(ArenaBumpsMax);
			f.Check(Mathf.Abs(MeadJarl.BrewIncrease(CurrentStats())) < 0.001f,
				$"a «poison area damage» row is left to the hit layer, not counted twice here: {MeadJarl.BrewIncrease(CurrentStats()):P0} (expected 0%)");
			foreach (var m in mobs)
				Despawn(m);
			f.Tidy();
			mobs = null; mead = null; payload = null;

			// -- The Last Drop -------------------------------------------------------
			RowsG(Row(Stat.BottleInHand), Row(Stat.LastDrop));
			MeadJarl.Reset();
			ClearEffects(f.p);
			yield return W(ArenaBumpsMax);
			yield return f.Drink("MeadStaminaMinor");
			// f.Mead is called here to read the stamina mead's consume effect, and it also adds
			// one more bottle.
			var drunk = f.Mead("MeadStaminaMinor", 1).m_shared.m_consumeStatusEffect;
			var had = f.p.GetSEMan().GetStatusEffect(drunk.NameHash());
			var target = f.Mob(f.Ahead(6f, 0f) + Vector3.up * 0.2f, "Boar");
			yield return W(0.5f);
			f.Prepare();
			int prolonged0 = MeadJarl.Prolonged;
			yield return f.FaceAt(target.GetCenterPoint(), -40f, 3.6f);
			yield return f.RcThrow("MeadHealthMinor", target.GetCenterPoint(), "last-drop", -1f, false);
			// One Last Drop hit must add step seconds, the smash-extend amount times the local
			// buff factor. For example, 2 × 1 = 2 s added to the drink.
			float step = Amt("meadjarl.smash-extend") * Effects.LocalBuffFactor();
			f.Check(had != null && MeadJarl.Prolonged - prolonged0 == 1
				&& Mathf.Abs(MeadJarl.AddedTo(had) - step) < 0.05f,
				$"The Last Drop: prolonged {MeadJarl.Prolonged - prolonged0}, added {MeadJarl.AddedTo(had):0.##} s to " +
				$"{drunk.name} (expected 1, {step:0.##} s)");
			// Twenty direct calls follow the one throw, 21 hits in all. The added time must settle
			// at the cap; with a 2 s step and a 10 s cap, it stops growing after five hits.
			for (int h0 = 0; h0 < 20; h0++) MeadJarl.LastDropOnce(f.p);
			float cap = Amt("meadjarl.smash-max") * Effects.LocalBuffFactor();
			f.Check(Mathf.Abs(MeadJarl.AddedTo(had) - cap) < 0.05f,
				$"The Last Drop cap: {MeadJarl.AddedTo(had):0.#} s after 21 hits (expected {cap:0.#})");
			f.Sequence("The Last Drop", MeadJarlFx.Cue.LastDrop);
			ClearEffects(f.p);

			// Each reading drinks a fresh mead after ClearEffects and makes one direct Last Drop
			// call. The two LastProlong values then differ only by the +50% buff duration row, and
			// must be x1.5 apart.
			yield return f.Drink("MeadStaminaMinor");
			MeadJarl.LastDropOnce(f.p);
			float prolong0 = MeadJarl.LastProlong;
			RowsG(Row(Stat.BottleInHand), Row(Stat.LastDrop), PctRow(Stat.BuffDurationPct, 0.5f));
			yield return W(ArenaBumpsMax);
			ClearEffects(f.p);
			yield return f.Drink("MeadStaminaMinor");
			MeadJarl.LastDropOnce(f.p);
			float prolong2 = MeadJarl.LastProlong;
			f.Check(Mathf.Abs(prolong2 - prolong0 * 1.5f) < 0.05f,
				$"The Last Drop scaling: {prolong0:0.##} s -> {prolong2:0.##} s with +50% buff duration (expected x1.5)");
			Despawn(target); ClearEffects(f.p); f.Tidy();
			drunk = null; had = null; target = null;

			// COUPAGE: the held bottle blends with the drunk one; a changed mead
			// starts over.
			RowsG(Row(Stat.BottleInHand), Row(Stat.ShatterVenom), Row(Stat.Coupage));
			MeadJarl.Reset();
			yield return W(ArenaBumpsMax);
			f.Mead("MeadHealthMinor", 4); f.Mead("MeadStaminaMinor", 4);
			// The mead alternates for four throws, then repeats. The expected multipliers are 1,
			// 1, 1+s, 1+2s, 1+3s with s the blend step, and the stacks read 0, 1, 2, 3, 0. With s
			// = 0.1, that is 1.0, 1.0, 1.1, 1.2, 1.3.
			var blendKinds = new[] { "MeadHealthMinor", "MeadStaminaMinor", "MeadHealthMinor",
				"MeadStaminaMinor", "MeadStaminaMinor" };
			var mults = new List<float>(); var stacksAt = new List<int>(); var dmgs = new List<float>();
			f.Prepare();
			yield return f.FaceAt(f.Ahead(7f, 0f), -50f, 3.8f);
			for (int h = 0; h < blendKinds.Length; h++)
			{
				// Only the fourth throw gets the "blend" showcase label and a 0.05 timing; the
				// others pass null and 0.
				yield return f.RcThrow(blendKinds[h], f.Ahead(7f, 0f), h == 3 ? "blend" : null, h == 3 ? 0.05f : 0f, false);
				mults.Add(MeadJarl.LastBlendK); stacksAt.Add(MeadJarl.BlendStacks); dmgs.Add(MeadJarl.LastBrewDamage);
			}
			float blendStep = Amt("meadjarl.blend-step");
			bool same = Mathf.Abs(mults[0] - 1f) < 0.01f && Mathf.Abs(mults[1] - 1f) < 0.01f
				&& Mathf.Abs(mults[2] - (1f + blendStep)) < 0.01f && Mathf.Abs(mults[3] - (1f + 2f * blendStep)) < 0.01f
				&& Mathf.Abs(mults[4] - (1f + 3f * blendStep)) < 0.01f;
			bool capped = stacksAt[0] == 0 && stacksAt[1] == 1 && stacksAt[2] == 2 && stacksAt[3] == 3
				&& stacksAt[4] == 0;
			// The last brew over the first must equal the final multiplier within LumClipMax. Max
			// with 0.01 keeps a zero first brew from dividing by zero.
			f.Check(same && capped && Mathf.Abs(dmgs[4] / Mathf.Max(0.01f, dmgs[0]) - (1f + 3f * blendStep)) < LumClipMax,
				$"Blend: multipliers [{string.Join(AgComma, mults.Select(k => k.ToString("0.00")))}], stacks " +
				$"[{string.Join(AgComma, stacksAt)}], brew {dmgs[0]:0.#} -> {dmgs[4]:0.#} " +
				$"(expected 1, 1, {1f + blendStep:0.00}, {1f + 2f * blendStep:0.00}, {1f + 3f * blendStep:0.00}; 0, 1, 2, 3, 0)");
			f.Sequence("Blend", MeadJarlFx.Cue.Blend, MeadJarlFx.Cue.BlendFull);
			// The blend time is read once with the plain rows and once after +50% buff duration.
			// It must grow by more than x1.35.
			yield return f.RcThrow("MeadHealthMinor", f.Ahead(7f, 0f), null, 0.12f, false);
			float blendLeft0 = MeadJarl.BlendLeft;
			RowsG(Row(Stat.BottleInHand), Row(Stat.Coupage), PctRow(Stat.BuffDurationPct, 0.5f));
			yield return W(ArenaBumpsMax);
			yield return f.RcThrow("MeadStaminaMinor", f.Ahead(7f, 0f), null, 0.12f, false);
			float blendLeft1 = MeadJarl.BlendLeft;
			f.Check(blendLeft1 > blendLeft0 * 1.35f,
				$"Blend scaling: the blend holds {blendLeft0:0.#} s -> {blendLeft1:0.#} s with +50% buff duration (expected about x1.5)");
			MeadJarl.PutAway(f.p, true);
			f.Tidy();
			blendKinds = null; mults = null; stacksAt = null; dmgs = null;

			// -- Gifting -------------------------------------------------------------
			RowsG(Row(Stat.BottleInHand), Row(Stat.GiftThrow), Row(Stat.ShatterVenom));
			MeadJarl.Reset();
			yield return W(ArenaBumpsMax);
			var ally = f.Ally(f.Ahead(6f, 0f) + Vector3.up * 0.2f);
			yield return W(0.8f);
			// The ally's health is lowered first so the heal from the gift can show as a rise.
			ally.SetHealth(ally.GetMaxHealth() * ArenaBumpsMax);
			float allyHp = ally.GetHealth();
			StatusEffect symptom = f.Mead("MeadHealthMinor", 4).m_shared.m_consumeStatusEffect;
			f.Prepare();
			int gifts0 = MeadJarl.Gifts;
			int applied0 = MeadJarlGift.Applied;
			int hits0 = MeadJarl.BrewHits;
			yield return f.FaceAt(ally.GetCenterPoint(), -45f, 3.6f);
			yield return f.RcThrow("MeadHealthMinor", ally.GetCenterPoint(), "to-your-health", -1f, false);
			// The gifted copy on the ally must carry no start-effect prefabs, while the item's own
			// effect keeps its start effects. The -1 in the message marks a missing effect or
			// list.
			SE_Stats kept = ally.GetSEMan().GetStatusEffect(symptom.NameHash()) as SE_Stats;
			float healPerSec = ((SE_Stats)symptom).m_healthOverTime;
			Line($"  potion start effects kept off the gift: [{MeadJarlGift.LastQuieted}]");
			f.Check(kept != null
				&& (kept.m_startEffects?.m_effectPrefabs == null || kept.m_startEffects.m_effectPrefabs.Length == 0)
				&& symptom.m_startEffects != null,
				$"the gift arrives without the potion's own bloom: start effects on the wolf's copy " +
				$"{kept?.m_startEffects?.m_effectPrefabs?.Length ?? -1}, the item's own kept " +
				$"{symptom.m_startEffects?.m_effectPrefabs?.Length ?? -1} (expected 0, unchanged)");
			// A gift must be caught and applied once, heal at the mead's own rate within 0.05, and
			// add no brew hit on the ally.
			f.Check(MeadJarl.Gifts - gifts0 == 1 && MeadJarlGift.Applied - applied0 == 1
				&& kept != null && Mathf.Abs(kept.m_healthOverTime - healPerSec) < 0.05f
				&& MeadJarl.BrewHits == hits0,
				$"To Your Health: caught {MeadJarl.Gifts - gifts0}, applied {MeadJarlGift.Applied - applied0}, " +
				$"wolf under {symptom.name} {kept != null}, healing {kept?.m_healthOverTime:0.#} of {healPerSec:0.#}, " +
				$"brew on the ally {MeadJarl.BrewHits - hits0} (expected 1, 1, True, equal, 0)");
			yield return W(2.5f);
			f.Check(ally.GetHealth() > allyHp,
				$"the wolf heals from the gift: {allyHp:0} -> {ally.GetHealth():0}");

			// Only one at a time.
			int refused0 = MeadJarlGift.Refused;
			int spentA = f.MeadCount("MeadHealthMinor");
			yield return f.RcThrow("MeadHealthMinor", ally.GetCenterPoint(), null, 0.12f, false);
			f.Check(MeadJarlGift.Refused - refused0 == 1 && f.MeadCount("MeadHealthMinor") == spentA - 1,
				$"a second gift while under it is refused ({MeadJarlGift.Refused - refused0}) and the bottle is spent " +
				$"({spentA} -> {f.MeadCount("MeadHealthMinor")}) (expected 1, -1)");
			f.Sequence("To Your Health", MeadJarlFx.Cue.Gift);

			// The ally's copy of the heal multiplies by the mead effect row.
			ClearEffects(ally);
			RowsG(Row(Stat.BottleInHand), Row(Stat.GiftThrow), PctRow(Stat.ConsumedBrewEffectPct, 0.5f, Subject.Mead));
			yield return W(ArenaBumpsMax);
			yield return f.RcThrow("MeadHealthMinor", ally.GetCenterPoint(), null, 0.12f, false);
			SE_Stats bigger = ally.GetSEMan().GetStatusEffect(symptom.NameHash()) as SE_Stats;
			f.Check(bigger != null && Mathf.Abs(bigger.m_healthOverTime - healPerSec * 1.5f) < 0.1f,
				$"To Your Health scaling: healing {bigger?.m_healthOverTime:0.#} with +50% mead effect (expected {healPerSec * 1.5f:0.#})");
			Despawn(ally); MeadJarl.PutAway(f.p, true); f.Tidy();
			ally = null; symptom = null;

			// -- Passing the Cup -------------------------------------------------------
			RowsG(Row(Stat.PassingCup));
			MeadJarl.Reset();
			ClearEffects(f.p);
			yield return W(ArenaBumpsMax);
			// The ally stands three metres ahead, within reach of the drink's shared toast.
			ally = f.Ally(f.Ahead(3f, 1.5f));
			yield return W(0.8f);
			symptom = f.Mead("MeadHealthMinor", 2).m_shared.m_consumeStatusEffect;
			f.Prepare();
			int toasts0 = MeadJarl.Toasts;
			yield return f.FaceAt(ally.GetCenterPoint(), -60f, 4.2f);
			yield return f.Drink("MeadHealthMinor");
			yield return f.Showcase("passing-cup");
			var mine = f.p.GetSEMan().GetStatusEffect(symptom.NameHash());
			var theirs = ally.GetSEMan().GetStatusEffect(symptom.NameHash());
			float share = Amt("meadjarl.toast-share");
			// The ally's copy must last the drink's time times the share amount, within 0.6 s. For
			// example, a 120 s drink with a 0.5 share gives the ally 60 s.
			f.Check(MeadJarl.Toasts - toasts0 == 1 && mine != null && theirs != null
				&& Mathf.Abs(theirs.m_ttl - mine.m_ttl * share) < 0.6f,
				$"Passing Cup: shared {MeadJarl.Toasts - toasts0}, wolf's copy {theirs?.m_ttl:0.#} s of the drink's " +
				$"{mine?.m_ttl:0.#} s (expected 1, x{share:0.##})");
			f.Sequence("Passing Cup", MeadJarlFx.Cue.Toast, MeadJarlFx.Cue.Gift);
			// The toast radius from the first drink is the baseline. After +50% area it must be
			// x1.5 within 0.05.
			float toastRadius0 = MeadJarl.LastToastRadius;
			RowsG(Row(Stat.PassingCup), PctRow(Stat.AreaPct, 0.5f));
			ClearEffects(f.p);
			yield return W(ArenaBumpsMax);
			yield return f.Drink("MeadHealthMinor");
			f.Check(Mathf.Abs(MeadJarl.LastToastRadius - toastRadius0 * 1.5f) < 0.05f,
				$"Passing Cup scaling: radius {toastRadius0:0.#} -> {MeadJarl.LastToastRadius:0.#} m with +50% area (expected x1.5)");
			Despawn(ally); ClearEffects(f.p); f.Tidy();
			ally = null; symptom = null;

			// -- Aged in the Cask --------------------------------------------------
			Rows();
			MeadJarl.Reset();
			ClearEffects(f.p);
			yield return W(ArenaBumpsMax);
			var potion = (SE_Stats)f.Mead("MeadHealthMinor", 4).m_shared.m_consumeStatusEffect;
			yield return f.Drink("MeadHealthMinor");
			// The heal is read from the live effect after drinking. It falls back to -1 when the
			// effect is missing, which makes the later comparisons fail.
			float heal0 = (f.p.GetSEMan().GetStatusEffect(potion.NameHash()) as SE_Stats)?.m_healthOverTime ?? -1f;
			ClearEffects(f.p);
			Rows(Row(Stat.CaskAging));
			yield return W(ArenaBumpsMax);
			f.Prepare();
			int aged0 = MeadJarl.Aged;
			yield return f.FaceAt(f.p.transform.position + f.fwd * 3f, -70f, 3f);
			yield return f.Drink("MeadHealthMinor");
			yield return f.Showcase("aged-in-the-cask");
			float heal1 = (f.p.GetSEMan().GetStatusEffect(potion.NameHash()) as SE_Stats)?.m_healthOverTime ?? -1f;
			// The cask multiplier is one plus the cellar-more amount. With 0.2, a drink healing 50
			// must heal 60.
			float caskK = 1f + Amt("meadjarl.cellar-more");
			f.Check(MeadJarl.Aged - aged0 == 1 && Mathf.Abs(heal1 - heal0 * caskK) < 0.1f,
				$"Aged in the Cask: drink heals {heal0:0.#} -> {heal1:0.#} (expected x{caskK:0.##}, before the game splits it into ticks)");
			mead = f.Mead("MeadHealthMinor", 1);
			Rows(Row(Stat.ShatterVenom));
			yield return W(0.2f);
			// The payload brew and the gift effect factor are compared without and with CaskAging,
			// and each must grow by the cask multiplier.
			float brewA = MeadJarl.Payload(f.p, mead, CurrentStats()).Brew;
			float giftA = MeadJarl.EffectK(CurrentStats(), mead);
			Rows(Row(Stat.ShatterVenom), Row(Stat.CaskAging));
			yield return W(0.2f);
			float brewB = MeadJarl.Payload(f.p, mead, CurrentStats()).Brew;
			float giftB = MeadJarl.EffectK(CurrentStats(), mead);
			f.Check(Mathf.Abs(brewB - brewA * caskK) < 0.05f && Mathf.Abs(giftB - giftA * caskK) < 0.01f,
				$"Aged in the Cask on throws: brew {brewA:0.#} -> {brewB:0.#}, gift effect x{giftA:0.##} -> x{giftB:0.##} (expected x{caskK:0.##} each)");
			f.Sequence("Aged in the Cask", MeadJarlFx.Cue.Aged);
			ClearEffects(f.p);
			Rows(Row(Stat.CaskAging), PctRow(Stat.ConsumedBrewEffectPct, 0.5f, Subject.Mead));
			yield return W(ArenaBumpsMax);
			yield return f.Drink("MeadHealthMinor");
			float heal2 = (f.p.GetSEMan().GetStatusEffect(potion.NameHash()) as SE_Stats)?.m_healthOverTime ?? -1f;
			// With the cask and +50% mead effect together, the heal must be heal0 × caskK × 1.5.
			// For example, 50 × 1.2 × 1.5 = 90, so the cask multiplies the sum once rather than
			// each part.
			f.Check(Mathf.Abs(heal2 - heal0 * caskK * 1.5f) < ArenaBumpsMax,
				$"Aged in the Cask scaling: with +50% mead effect the drink heals {heal2:0.#} (expected {heal0 * caskK * 1.5f:0.#}: the cask multiplies the sum once)");
			ClearEffects(f.p);

			// The mead effect row reaches the healing ticks.
			Rows(PctRow(Stat.ConsumedBrewEffectPct, 0.5f, Subject.Mead));
			yield return W(ArenaBumpsMax);
			// Eating these foods raises the player's maximum health, so the later heal is not cut
			// short by reaching the maximum. The last check confirms that by requiring health
			// below the maximum.
			foreach (var food in new[] { "YggdrasilPorridge", "SerpentStew", "LoxPie" })
			{
				var meal = GiveRaw(f.p, food);
				if (meal != null)
					f.p.EatFood(meal);
			}
			yield return W(1.5f);
			// Health is set to 15% of the maximum, but at least 1, to leave room for the whole
			// heal.
			f.p.SetHealth(Mathf.Max(1f, f.p.GetMaxHealth() * 0.15f));
			float hpLow = f.p.GetHealth();
			yield return f.Drink("MeadHealthMinor");
			var ticked = f.p.GetSEMan().GetStatusEffect(potion.NameHash()) as SE_Stats;
			// The heal the game will actually deliver is the tick count times the health per tick.
			// It must equal the base heal x1.5.
			float tickHeal = ticked != null ? ticked.m_healthOverTimeTicks * ticked.m_healthOverTimeTickHP : -1f;
			// The wait covers the whole healing duration plus one second, so every tick has landed
			// before health is read.
			yield return W(potion.m_healthOverTimeDuration + 1f);
			float gained = f.p.GetHealth() - hpLow;
			f.Check(Mathf.Abs(tickHeal - heal0 * 1.5f) < ArenaBumpsMax && gained >= heal0 * 1.4f
				&& f.p.GetHealth() < f.p.GetMaxHealth() - 1f,
				$"mead potency reaches the healing (core fix): +50% mead effect -> ticks heal {tickHeal:0.#}, " +
				$"health {hpLow:0} -> {f.p.GetHealth():0} of {f.p.GetMaxHealth():0} (+{gained:0.#}) " +
				$"(expected {heal0 * 1.5f:0.#}; before the fix the ticks stayed {heal0:0.#})");
			ClearEffects(f.p);
			f.Tidy();
			potion = null; mead = null;

			// -- Feast before Battle -------------------------------------------------
			Rows(Row(Stat.FeastDebt));
			MeadJarl.Reset();
			ClearEffects(f.p);
			yield return W(ArenaBumpsMax);
			// Stamina is filled before spending so the 20-point cost is not limited by what is
			// left.
			f.p.AddStamina(999f);
			float full = f.p.GetStamina();
			f.p.UseStamina(20f);
			float spent = full - f.p.GetStamina();
			f.Check(Mathf.Abs(spent - 20f) < 0.1f && MeadJarl.Debt < 0.01f,
				$"Feast before Battle without a drunk mead: spent {spent:0.#} of 20, debt {MeadJarl.Debt:0.#} (expected 20, 0)");
			yield return f.Drink("MeadStaminaMinor");
			yield return W(0.2f);
			f.Prepare();
			yield return f.FaceAt(f.p.transform.position + f.fwd * 3f, -70f, 3f);
			f.p.AddStamina(999f);
			full = f.p.GetStamina();
			f.p.UseStamina(20f);
			float spentNow = full - f.p.GetStamina();
			float feastShare = Amt("meadjarl.feast-share");
			yield return f.Showcase("feast-before-battle");
			// With a drunk mead, a cost of 20 splits into 20 × (1 − share) now and 20 × share as
			// debt. With a share of 0.4, that is 12 now and 8 owed.
			f.Check(Mathf.Abs(spentNow - 20f * (1f - feastShare)) < 0.1f && Mathf.Abs(MeadJarl.Debt - 20f * feastShare) < 0.1f,
				$"Feast before Battle: a 20 cost spends {spentNow:0.#} now, debt {MeadJarl.Debt:0.#} " +
				$"(expected {20f * (1f - feastShare):0.#}, {20f * feastShare:0.#})");
			// A 400-point cost pushes the debt past any normal amount, so it must sit exactly at
			// the cap.
			f.p.UseStamina(400f);
			float debtCap = Amt("meadjarl.feast-cap");
			f.Check(Mathf.Abs(MeadJarl.Debt - debtCap) < 0.1f,
				$"Feast before Battle cap: debt {MeadJarl.Debt:0.#} (expected {debtCap:0.#})");
			// The effects are cleared so the mead has ended, and stamina is refilled so the
			// repayment can be paid. Paying for 2 must take the smaller of the debt and feast-pay
			// × 2; with a debt of 30 and a pay of 5, that is 10.
			ClearEffects(f.p);
			f.p.AddStamina(999f);
			float staminaBefore = f.p.GetStamina();
			float debt = MeadJarl.Debt;
			MeadJarl.PayForTest(f.p, 2f);
			float paid = debt - MeadJarl.Debt;
			float expectedPay = Mathf.Min(debt, Amt("meadjarl.feast-pay") * 2f);
			f.Check(Mathf.Abs(paid - expectedPay) < 0.1f && Mathf.Abs(staminaBefore - f.p.GetStamina() - expectedPay) < 0.2f,
				$"Feast before Battle repays after the mead ended: {paid:0.#} paid out of stamina " +
				$"{staminaBefore:0.#} -> {f.p.GetStamina():0.#} (expected {expectedPay:0.#})");
			f.Sequence("Feast before Battle", MeadJarlFx.Cue.Feast);
			MeadJarl.Reset();
			f.Tidy();

			// -- Cellar on the Back ------------------------------------------------
			Rows();
			MeadJarl.Reset();
			ClearEffects(f.p);
			yield return W(ArenaBumpsMax);
			// A cape is given and worn first, so the check can see the barrel rows take it off and
			// keep it off.
			var cape = GiveRaw(f.p, "CapeDeerHide");
			if (cape != null)
				f.p.EquipItem(cape, true);
			yield return W(0.4f);
			bool capeOn = cape != null && f.p.m_shoulderItem == cape;
			RowsG(SocketRow(), Row(Stat.BackCellar));
			yield return W(ArenaFlat);
			bool capeOff = f.p.m_shoulderItem == null;
			// When the cape was not given, capeLocked passes on its own, but capeOn is then false
			// and the check still fails.
			bool capeLocked = cape == null || !f.p.EquipItem(cape, true);
			f.Check(capeOn && capeOff && capeLocked,
				$"the cape's price: cape on {capeOn}, taken off {capeOff}, cannot be put on {capeLocked} (expected True, True, True)");
			var staminaMead = f.Mead("MeadStaminaMinor", 3);
			potion = (SE_Stats)staminaMead.m_shared.m_consumeStatusEffect;
			int count0 = f.MeadCount("MeadStaminaMinor");
			f.Prepare();
			bool put = MeadJarlBarrel.Put(f.p, staminaMead);
			yield return W(1f);
			var live = MeadJarlBarrel.Live(f.p);
			float barrelK = MeadJarlBarrel.K(CurrentStats(), MeadJarlBarrel.Of(f.p));
			// The barrel spreads the mead's stamina over the longer of the barrel interval and the
			// effect's duration, then scales it by the barrel factor. For example, 80 stamina over
			// 120 s × 1.25 gives about 0.833 per second.
			float interval = Mathf.Max(Amt("meadjarl.barrel-interval"), potion.m_ttl);
			float rate = potion.m_staminaOverTime / interval * barrelK;
			// live.m_ttl at or below zero is read as the barrel's copy having no timer.
			f.Check(put && f.MeadCount("MeadStaminaMinor") == count0 - 1
				&& MeadJarlBarrel.Of(f.p)?.Prefab == "MeadStaminaMinor" && live != null && live.m_ttl <= 0f
				&& Mathf.Abs(MeadJarlGift.StaminaRate(live) - rate) < 0.01f
				&& Mathf.Abs(barrelK - (1f + Amt("meadjarl.barrel-effect"))) < 0.01f,
				$"Cellar on the Back: put {put}, meads {count0} -> {f.MeadCount("MeadStaminaMinor")}, effect on {live != null} " +
				$"(no timer {(live is not null && live.m_ttl <= 0f)}), stamina {MeadJarlGift.StaminaRate(live):0.###}/s " +
				$"(expected {rate:0.###}/s = {potion.m_staminaOverTime:0} over {interval:0} s x{barrelK:0.##})");
			float comfort = MeadJarlBarrel.ComfortNear(f.p);
			float comfortR = f.p.m_nview.GetZDO().GetFloat("pt.meadjarl.comfort.r".GetStableHashCode(), 0f);
			// The expected comfort radius is the base radius scaled by the aura-area rows, applied
			// to 1. It must match the value stored on the networked object within 0.05.
			float comfortRWant = Amt("meadjarl.comfort-radius") * CurrentStats().Apply(Stat.AreaPct, 1f, Subjects.Of(Subject.Aura));
			f.Check(Mathf.Abs(comfort - Amt("meadjarl.comfort")) < 0.01f && Mathf.Abs(comfortR - comfortRWant) < 0.05f,
				$"Cellar on the Back comfort: +{comfort:0.#} near the barrel in {comfortR:0.#} m " +
				$"(expected +{Amt("meadjarl.comfort"):0.#} in {comfortRWant:0.#} m)");
			var model = MeadJarlBarrel.ModelOn(f.p.m_visEquipment);
			f.Check(model != null && model.GetComponentsInChildren<MeshRenderer>().Length != 0,
				$"a barrel on the back: model {model != null}, {model?.GetComponentsInChildren<MeshRenderer>().Length ?? 0} meshes, " +
				$"ZDO {f.p.m_nview.GetZDO().GetInt("pt.meadjarl.barrel".GetStableHashCode(), 0)} (expected a model)");
			// Stamina is emptied, then the regen timer is set high for two seconds, and the gain
			// is only logged, not checked.
			f.p.AddStamina(-999f);
			f.p.UseStamina(999f);
			yield return W(0.2f);
			float stamina0 = f.p.GetStamina();
			f.p.m_staminaRegenTimer = 999f;
			yield return W(2f);
			float staminaGain = f.p.GetStamina() - stamina0;
			f.p.m_staminaRegenTimer = 0f;
			Line($"  the barrel's stamina over 2 s with the game's regeneration held: +{staminaGain:0.##} (expected about {rate * 2f:0.##})");
			yield return f.FaceAt(f.p.transform.position + f.fwd * 3f, 28f, 2.6f);
			yield return f.Showcase("cellar-on-the-back");

			// A drink of the same mead pauses the barrel's copy.
			yield return f.Drink("MeadStaminaMinor");
			yield return W(0.8f);
			bool paused = MeadJarlBarrel.Paused && MeadJarlBarrel.Live(f.p) == null;
			ClearEffects(f.p);
			f.p.GetSEMan().RemoveStatusEffect(potion.NameHash(), true);
			yield return W(0.8f);
			f.Check(paused && MeadJarlBarrel.Live(f.p) != null,
				$"a drink of the same mead pauses the barrel's copy ({paused}) and it comes back after " +
				$"({MeadJarlBarrel.Live(f.p) != null}) (expected True, True)");
			int count1 = f.MeadCount("MeadStaminaMinor");
			// Putting the same mead into the barrel again takes it out: the barrel must empty and
			// the count must rise by one.
			MeadJarlBarrel.Put(f.p, f.p.GetInventory().GetAllItems().First(x => MeadJarl.PrefabOf(x) == "MeadStaminaMinor"));
			yield return W(0.8f);
			f.Check(MeadJarlBarrel.Of(f.p) == null && f.MeadCount("MeadStaminaMinor") == count1 + 1 && MeadJarlBarrel.Live(f.p) == null,
				$"shift + right-click the same mead takes it out: barrel empty {MeadJarlBarrel.Of(f.p) == null}, " +
				$"meads {count1} -> {f.MeadCount("MeadStaminaMinor")}, effect gone {MeadJarlBarrel.Live(f.p) == null}");
			MeadJarlBarrel.Put(f.p, f.p.GetInventory().GetAllItems().First(x => MeadJarl.PrefabOf(x) == "MeadStaminaMinor"));
			yield return W(0.8f);
			int count2 = f.MeadCount("MeadStaminaMinor");
			// Rows with only the socket row drops BackCellar, and the stored mead must come back
			// to the inventory with the model removed.
			Rows(SocketRow());
			yield return W(ArenaFlat);
			f.Check(MeadJarlBarrel.Of(f.p) == null && f.MeadCount("MeadStaminaMinor") == count2 + 1
				&& MeadJarlBarrel.Live(f.p) == null && MeadJarlBarrel.ModelOn(f.p.m_visEquipment) == null,
				$"the node given back returns the mead: barrel empty {MeadJarlBarrel.Of(f.p) == null}, " +
				$"meads {count2} -> {f.MeadCount("MeadStaminaMinor")}, model gone {MeadJarlBarrel.ModelOn(f.p.m_visEquipment) == null}");
			f.Sequence("Cellar on the Back", MeadJarlFx.Cue.BarrelFill, MeadJarlFx.Cue.BarrelEmpty);

			// The mead is put in after the +50% mead-effect row, so LiveK is computed with that
			// row and must be x1.5 the earlier barrel factor.
			RowsG(SocketRow(), Row(Stat.BackCellar), PctRow(Stat.ConsumedBrewEffectPct, 0.5f, Subject.Mead));
			yield return W(ArenaBumpsMax);
			MeadJarlBarrel.Put(f.p, f.p.GetInventory().GetAllItems().First(x => MeadJarl.PrefabOf(x) == "MeadStaminaMinor"));
			yield return W(0.8f);
			float liveK = MeadJarlBarrel.LiveK;
			f.Check(Mathf.Abs(liveK - barrelK * 1.5f) < 0.01f,
				$"Cellar on the Back scaling: barrel effect x{barrelK:0.##} -> x{liveK:0.##} with +50% mead effect (expected x1.5)");
			// Unlike the RowsG calls, this Rows call is expected to take the gem off the board.
			// The barrel keeps its mead, but the effect, model and comfort must all go, with
			// comfort read as exactly 0.
			Rows(SocketRow(), Row(Stat.BackCellar));
			yield return W(ArenaFlat);
			f.Check(MeadJarlBarrel.Of(f.p) != null && MeadJarlBarrel.Live(f.p) == null
				&& MeadJarlBarrel.ModelOn(f.p.m_visEquipment) == null
				&& MeadJarlBarrel.ComfortNear(f.p) == 0f,
				$"the gem off the board: mead kept {MeadJarlBarrel.Of(f.p) != null}, effect off {MeadJarlBarrel.Live(f.p) == null}, " +
				$"model off {MeadJarlBarrel.ModelOn(f.p.m_visEquipment) == null}, comfort {MeadJarlBarrel.ComfortNear(f.p):0.#} (expected True, True, True, 0)");
			f.Tidy();
			cape = null; potion = null;

			// -- Endless Feast -------------------------------------------------------
			RowsG(SocketRow(), Row(Stat.BackCellar), Row(Stat.EndlessFeast));
			yield return W(ArenaBumpsMax);
			f.Prepare();
			int auraB = MeadJarlBarrel.AuraApplied;
			// A mead is put in only if the barrel is empty, since the aura needs one to spread.
			if (MeadJarlBarrel.Of(f.p) == null)
				MeadJarlBarrel.Put(f.p, f.Mead("MeadStaminaMinor", 1));
			var onlooker = f.Ally(f.Ahead(4f, 1f));
			yield return W(0.5f);
			yield return f.FaceAt(onlooker.GetCenterPoint(), -60f, 5f);
			yield return W(2.5f);
			yield return f.Showcase("endless-feast");
			// The aura's effect is looked up by the stable hash of the barrel's aura name for this
			// mead. The bearer must never carry it.
			int auraHash = MeadJarlBarrel.AuraNameOf("MeadStaminaMinor").GetStableHashCode();
			float auraR = f.p.m_nview.GetZDO().GetFloat("pt.meadjarl.aura.r".GetStableHashCode(), 0f);
			f.Check(Auras.IsActive("meadjarl.feast") && onlooker.GetSEMan().HaveStatusEffect(auraHash)
				&& MeadJarlBarrel.AuraApplied > auraB
				&& Mathf.Abs(auraR - Amt("meadjarl.aura-radius")) < 0.05f,
				$"Endless Feast: aura on {Auras.IsActive("meadjarl.feast")}, wolf under the barrel's mead " +
				$"{onlooker.GetSEMan().HaveStatusEffect(auraHash)}, applied {MeadJarlBarrel.AuraApplied - auraB}, " +
				$"radius {auraR:0.#}, {f.HurtSpread(onlooker)} (expected True, True, 1+, {Amt("meadjarl.aura-radius"):0.#})");
			f.Check(!f.p.GetSEMan().HaveStatusEffect(auraHash),
				$"the bearer never gets its own aura ({f.p.GetSEMan().HaveStatusEffect(auraHash)}, expected False)");

			// Leaving the ring ends the effect after the linger.
			f.placed[onlooker] = f.Ahead(30f, 0f);
			PutAt(onlooker, f.placed[onlooker]);
			// Six seconds is the wait for the linger to run out after the ally leaves the ring.
			yield return W(6f);
			f.Check(!onlooker.GetSEMan().HaveStatusEffect(auraHash),
				$"out of the ring the wolf loses it after the linger ({onlooker.GetSEMan().HaveStatusEffect(auraHash)}, expected False)");
			f.Sequence("Endless Feast", MeadJarlFx.Cue.AuraEnter);

			// Upgrade: the ring grows (area row)
			RowsG(SocketRow(), Row(Stat.BackCellar), Row(Stat.EndlessFeast), PctRow(Stat.AreaPct, 0.5f, Subject.Aura));
			yield return W(ArenaFlat);
			// The aura radius is read again from the networked object. With +50% aura area it must
			// be x1.5 the first reading.
			float auraR2 = f.p.m_nview.GetZDO().GetFloat("pt.meadjarl.aura.r".GetStableHashCode(), 0f);
			f.Check(Mathf.Abs(auraR2 - auraR * 1.5f) < 0.05f,
				$"Endless Feast scaling: radius {auraR:0.#} -> {auraR2:0.#} m with +50% aura area (expected x1.5)");
			// The barrel is emptied and all rows are dropped before the ally is removed.
			MeadJarlBarrel.TakeOut(f.p, true);
			Rows();
			yield return W(1f);
			Despawn(onlooker);
			f.Tidy();
			onlooker = null;

			// -- Mead Courage --------------------------------------------------------
			Rows(FortifyRow());
			MeadJarl.Reset();
			ClearEffects(f.p);
			yield return W(1.5f);
			// The first drink has only the fortify row, and it records the fortification and its
			// hold time as the baseline.
			yield return f.Drink("MeadTasty");
			float fortification = NewResources.Fortification;
			float holdBefore = NewResources.FortificationLeft;
			ClearEffects(f.p);
			yield return W(1.5f);
			Rows(FortifyRow(), Row(Stat.TipsyCourage));
			yield return W(1.5f);
			f.Prepare();
			int revels0 = MeadJarl.Revels;
			yield return f.FaceAt(f.p.transform.position + f.fwd * 3f, -70f, 3f);
			yield return f.Drink("MeadTasty");
			yield return f.Showcase("mead-courage");
			float holdAfter = NewResources.FortificationLeft;
			float revelHold = Amt("meadjarl.revel-hold") * Effects.LocalBuffFactor();
			// With TipsyCourage, the hold must grow by the revel-hold amount times the local buff
			// factor, within 0.6 s.
			f.Check(fortification > 0f && MeadJarl.Revels - revels0 == 1 && Mathf.Abs(holdAfter - holdBefore - revelHold) < 0.6f,
				$"Mead Courage: fortification {fortification:0.#} from the drink's row, holds {holdBefore:0.#} s -> {holdAfter:0.#} s " +
				$"(expected > 0, +{revelHold:0.#} s)");
			f.Sequence("Mead Courage", MeadJarlFx.Cue.Revel);
			ClearEffects(f.p);
			yield return W(1.5f);
			Rows(FortifyRow(), Row(Stat.TipsyCourage), PctRow(Stat.BuffDurationPct, 0.5f));
			yield return W(1.5f);
			yield return f.Drink("MeadTasty");
			float holdScaled = NewResources.FortificationLeft;
			// With +50% buff duration, the extra hold only has to exceed 0.4 × revelHold, a loose
			// bound under the expected 0.5 ×.
			f.Check(holdScaled - holdAfter > revelHold * 0.4f,
				$"Mead Courage scaling: holds {holdAfter:0.#} s -> {holdScaled:0.#} s with +50% buff duration (expected about +{revelHold * 0.5f:0.#} s)");
			ClearEffects(f.p);
			f.Tidy();
			ok = true;
		}
		finally
		{
			// The aim override is cleared first, so later throws or play are not steered at an old
			// target.
			MeadJarl.AimAt = null;
			UnpinSkillRoll();
			// Tidy runs again here, so an exception part way through a section still leaves the
			// fixture tidied.
			f.Tidy();
			// The forced environment is released by passing an empty name, and the saved debug
			// time values are put back.
			if (env != null) { env.m_debugTimeOfDay = wasDebug; env.m_debugTime = wasTime; env.SetForceEnvironment(""); }
			Link.Allow(gate, gateWas);
			// The tree collections are refilled from the copies taken at the start, then
			// AfterChange runs once for all three.
			prog.Allocated.Clear();
			prog.Allocated.UnionWith(saved);
			prog.Choices.Clear();
			foreach (var kv in savedChoices)
				prog.Choices[kv.Key] = kv.Value;
			prog.DebugNodes.Clear();
			prog.DebugNodes.UnionWith(savedNodes);
			prog.AfterChange();
			// The board is restored in the same order it was replaced: set, Invalidate, then
			// SchemeChanged.
			GemPlayer.TestSet(board != null ? BoardState.Parse(board) : BoardState.Fresh());
			GemPlayer.Invalidate();
			GemRuntime.SchemeChanged();
			// When the step ends early the lines after this block do not run, so the error capture
			// is closed and the removed entries are put back here.
			if (!ok) { ErrStop(); PutBackCustom(f.p, savedCustom); }
		}

		// These lines run only when the iterator completes normally. After an exception, only the
		// finally block above runs.
		MeadJarl.Reset();
		// The barrel entry is removed again, because the sections write it while the barrel holds
		// a mead.
		f.p.m_customData.Remove("pt.meadjarl.barrel");
		Clear(f.p);
		Rows();
		PutBackCustom(f.p, savedCustom);
		// The result line reports OK only when no check failed, and otherwise gives the number of
		// problems.
		Line("  meadjarl: " + (f.bad == 0 ? "OK" : f.bad.ToString() + " problem(s)"));
		Line("  errors: " + ErrStop());
	}

	// Writes the saved custom data entries back onto the player and refreshes the stats.
	static void PutBackCustom(Player p, Dictionary<string, string> saved)
	{
		foreach (var kv in saved)
			p.m_customData[kv.Key] = kv.Value;
		Progress.Current?.RecomputeStats();
	}
}
