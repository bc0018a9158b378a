/*
 * Two coroutines run networked checks of skill effects against creatures owned by a second client.
 * Each one opens error capture, resets the player and goes to the arena, then asks NetQA for a
 * helper and logs and stops if none answers. Otherwise it has the helper spawn creatures, notes
 * counters and the creature's health as reported by its owner, acts on them from this client,
 * inspects them again and compares. Failed checks only add to a local count, so every later check
 * still runs. Each step ends by clearing rows and state and logging "OK" or the problem count with
 * the captured errors.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		/// The mead jarl's brew, gift, shared drink and barrel aura against a second client's Greyling and tamed wolf.
		private static IEnumerator NetAscMeadJarlStep(Player p)
		{
			// ErrStart is paired with ErrStop on every exit, the early bail-out and the end alike,
			// so any new early exit must call ErrStop too.
			SelfTest.ErrStart();
			int bad = 0;
			// Check never stops the step; it only counts a failure into bad and logs it, so one
			// failure cannot hide the ones after it.
			void Check(bool ok, string what)
			{
				if (!ok) { bad++; Line("  ERROR " + what); }
			}
			Clear(p);
			Rows();
			yield return ToArena(p);
			p.SetGodMode(true);
			NetQAResult helper = new NetQAResult();
			yield return NetQA.Find(p, helper);
			Check(helper.Answered, "a second client (nethelper) stands next to this one");
			// With no helper there is no one to own the creatures, so the step logs bad (1 here)
			// and ends.
			if (!helper.Answered)
			{
				Line("  netasc meadjarl: " + bad + " problem(s)"); Line("  errors: " + SelfTest.ErrStop());
				yield break;
			}
			string mead = "MeadHealthMinor";
			// The healing meads are what the thrown bottle and the gift use, and the Payload call
			// below needs one (First throws if none is held); the stamina meads are for the
			// Passing Cup drink.
			for (int i = 0; i < 6; i++) GiveRaw(p, mead);
			for (int i = 0; i < 3; i++) GiveRaw(p, "MeadStaminaMinor");
			// One result object serves every Inspect in this step, so Hp and Note are copied into
			// locals after each Inspect and before the next one.
			NetQAResult sample = new NetQAResult();
			RowsG(iep(Stat.BottleInHand), iep(Stat.ShatterVenom));
			MeadJarl.Reset();
			yield return W(0.5f);
			// Reach is the brew payload's radius plus 3 m; with a 4 m radius the Greyling stands 7
			// m away.
			float reach = MeadJarl.Payload(p, ((Humanoid)p).GetInventory().GetAllItems().First((ItemDrop.ItemData item) => MeadJarl.PrefabOf(item) == mead), Progress.Current.Stats).Radius + 3f;
			Vector3 Around(float distance, string key)
			{
				// The fraction from Rand01 times 2π is an angle in radians; cos and sin then place
				// the point on a circle of the given distance, 0.5 m above the player's height,
				// with the "brew" and "wolf" keys giving separate angles.
				float angle = Progress.Rand01("NetQaSelfTest", "netqa.meadjarl." + key + "." + NetQA.Peer) * 6.2831855f;
				return p.transform.position + new Vector3(Mathf.Cos(angle) * distance, 0.5f, Mathf.Sin(angle) * distance);
			}
			// The Greyling lands away from this client's own barrel radius, so whatever reads it belongs to B alone.
			Vector3 spot = Around(reach, "brew");
			NetQAResult stuff = new NetQAResult();
			yield return NetQA.Spawn("Greyling", spot, false, 3000f, stuff, 15f);
			// This is null when the spawn gave no id or the instance is not found here; then the
			// brew block is skipped but the wolf part still runs.
			GameObject thing = stuff.Id != ZDOID.None ? ZNetScene.instance.FindInstance(stuff.Id) : null;
			Character mob = thing != null ? thing.GetComponent<Character>() : null;
			Check(mob != null && NetQA.OwnedByOther(stuff.Id), "Greyling owned by the other client (" + NetQA.OwnerOf(stuff.Id) + ", helper " + NetQA.Peer + ")");
			if (mob != null)
			{
				yield return NetQA.Inspect(stuff.Id, sample);
				// These three readings are baselines, so the checks below measure what this one
				// throw changed rather than totals.
				float before = sample.Hp;
				int shown = MeadJarlFx.Shown[3];
				int hitsSeen = MeadJarl.BrewHits;
				RcLook(p, mob.transform.position - p.transform.position);
				yield return rcAttack(mob.GetCenterPoint());
				yield return W(1.5f);
				yield return NetQA.Inspect(stuff.Id, sample);
				float after = sample.Hp;
				// poisonedHere reads this client's copy of the Greyling, while atOwner keeps B's
				// own report; the check at the end of this block accepts either.
				bool poisonedHere = DamageNet.Has(mob, SEMan.s_statusEffectPoison) || DamagingAilments.Count(mob, Subject.Poisoning) > 0;
				string atOwner = sample.Note;
				// The third sample comes only after this wait, so the total loss includes the
				// poison ticks and not just the impact.
				yield return W(10f); // the poison runs its course before the last sample
				yield return NetQA.Inspect(stuff.Id, sample);
				float aged = sample.Hp;
				float ceil = MeadJarl.LastBrewDamage + MeadJarl.LastBottleDamage;
				// The throw must count exactly one brew hit, lower health at once, and lose in
				// total at least half the bottle damage and less than 1.6 times bottle plus brew
				// damage plus 3; with bottle 10 and brew 20 that window is 5 to under 51.
				Check(MeadJarl.BrewHits - hitsSeen == 1 && before > after && before - aged >= MeadJarl.LastBottleDamage * 0.5f && before - aged < ceil * 1.6f + 3f,
					"brew on B's Greyling: bottle struck " + MeadJarl.LastStruck + ", hits " + (MeadJarl.BrewHits - hitsSeen) + ", health at its owner " + before.ToString("0") + " -> " + after.ToString("0") + " at once -> " + aged.ToString("0") + " after the poison (expected 1, less, in all about " + ceil.ToString("0") + " with resistances, never twice)");
				// Excluding "brew poisonings 0" keeps a reported count of zero from passing.
				bool poisoned = atOwner.Contains("brew poisonings") && !atOwner.Contains("brew poisonings 0");
				Check((poisonedHere || poisoned) && MeadJarlFx.Shown[3] > shown, "poisoned at B: status seen here " + poisonedHere + ", B says [" + atOwner + "], the brew cue shown here " + (MeadJarlFx.Shown[3] - shown) + " (expected poisoned, 1)");
			}

			// A wolf tamed and owned by B: the gift, then a shared drink, then the barrel's aura.
			NetQAResult tame = new NetQAResult();
			yield return NetQA.Spawn("Wolf", Around(2.5f, "wolf"), true, 400f, tame, 15f);
			GameObject wolf = tame.Id != ZDOID.None ? ZNetScene.instance.FindInstance(tame.Id) : null;
			Character wolfBody = wolf != null ? wolf.GetComponent<Character>() : null;
			Check(wolfBody != null && NetQA.OwnedByOther(tame.Id), "tamed wolf owned by the other client (" + NetQA.OwnerOf(tame.Id) + ")");
			if (wolfBody != null)
			{
				// GiftThrow joins the rows here, so the same bottle throw at a tamed target should
				// count as a gift; health may drop by at most 0.5 for the check to pass.
				RowsG(iep(Stat.BottleInHand), iep(Stat.GiftThrow), iep(Stat.ShatterVenom));
				MeadJarl.Reset();
				yield return W(0.5f);
				yield return NetQA.Inspect(tame.Id, sample);
				float was = sample.Hp;
				// GivesSent is read before the throw so the check can demand exactly one new gift.
				int gifts = MeadJarlNet.GivesSent;
				yield return rcAttack(wolfBody.GetCenterPoint());
				yield return W(ArenaFlat);
				yield return NetQA.Inspect(tame.Id, sample);
				Check(MeadJarlNet.GivesSent - gifts == 1 && sample.Note.Contains("gift " + mead) && sample.Hp >= was - 0.5f,
					"gift to B's wolf: bottle struck " + MeadJarl.LastStruck + ", sent " + (MeadJarlNet.GivesSent - gifts) + ", B says [" + sample.Note + "], health " + was.ToString("0") + " -> " + sample.Hp.ToString("0") + " (expected 1, «gift " + mead + "», not hurt)");

				// Passing Cup: this player steps next to the wolf and drinks; B reports the shared drink.
				RowsG(iep(Stat.PassingCup));
				MeadJarl.Reset();
				yield return W(0.5f);
				// The player is put 2 m along +x from the wolf so the drink happens beside it.
				p.TeleportTo(wolfBody.transform.position + Vector3.right * 2f, Quaternion.identity, false);
				yield return W(1.5f);
				// If no stamina mead is left, drink is null, nothing is consumed, and the Passing
				// Cup check fails rather than throwing.
				ItemDrop.ItemData drink = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(delegate(ItemDrop.ItemData x) { return MeadJarl.PrefabOf(x) == "MeadStaminaMinor"; });
				if (drink != null)
				{
					((Humanoid)p).ConsumeItem(((Humanoid)p).GetInventory(), drink);
				}
				yield return W(ArenaFlat);
				yield return NetQA.Inspect(tame.Id, sample);
				Check(sample.Note.Contains("toast MeadStaminaMinor"), "Passing Cup: B applied the shared drink [" + sample.Note + "] (expected «toast MeadStaminaMinor»)");


				// These rows remove one cape slot and add BackCellar and EndlessFeast; the barrel
				// item is then looked up by its drop prefab name.
				RowsG(new Mod(Stat.EquipmentSlots, -1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.ItemCape }},
				      iep(Stat.BackCellar), iep(Stat.EndlessFeast));
				yield return W(0.5f);
				ItemDrop.ItemData barrel = ((Humanoid)p).GetInventory().GetAllItems().FirstOrDefault(delegate(ItemDrop.ItemData x) { return x.m_dropPrefab && x.m_dropPrefab.name == "ItemMeadJarl"; });
				// With no such item Put is skipped and the aura check reports the failure.
				if (barrel != null)
				{
					MeadJarlBarrel.Put(p, barrel);
				}
				yield return W(3f);
				yield return NetQA.Inspect(tame.Id, sample);
				// Excluding "aura applied 0" means B must report at least one application.
				Check(sample.Note.Contains("aura applied") && !sample.Note.Contains("aura applied 0"), "Endless Feast: B applied the barrel's aura to its wolf [" + sample.Note + "] (expected «aura applied 1+»)");
				// TakeOut runs whether or not Put did.
				MeadJarlBarrel.TakeOut(p);
			}

			Clear(p);
			Rows();
			MeadJarl.Reset();
			// Removing this custom data key means the next step does not start with the barrel's
			// stored state.
			p.m_customData.Remove("pt.meadjarl.barrel");
			Line("  netasc meadjarl: " + (bad == 0 ? "OK" : (bad + " problem(s)")));
			Line("  errors: " + SelfTest.ErrStop());
		}

		/// The phantom's fire impact and the Double's mark, both on a Greyling owned by a second client.
		private static IEnumerator NetAscPhantomStep(Player p)
		{
			SelfTest.ErrStart();
			int bad = 0;
			void Check(bool ok, string what)
			{
				if (!ok) { bad++; Line("  ERROR " + what); }
			}
			Clear(p);
			Rows();
			yield return ToArena(p);
			p.SetGodMode(true);
			// Register comes before Reset, and both come before any swing, so every counter read
			// below starts from zero.
			PhantomAsc.Register();
			PhantomAsc.Reset();
			NetQAResult helper = new NetQAResult();
			yield return NetQA.Find(p, helper);
			Check(helper.Answered, "a second client (nethelper) stands next to this one");
			if (!helper.Answered)
			{
				Line("  netasc phantom: " + bad + " problem(s)"); Line("  errors: " + SelfTest.ErrStop());
				yield break;
			}
			// The send side's own round trip: the hit a swing builds is the hit that arrives, its flags intact.
			HitData sent = new HitData();
			sent.m_damage.m_fire = 10f;
			// Each of the four bits 0x01000000 to 0x08000000 is tested separately after the round
			// trip, so losing any one of them fails the check.
			HitFlags.Set(sent, 0x0F000001); // the serialized hit must keep all four high bits
			ZPackage package = new ZPackage();
			// SetPos(0) below rewinds the package so Deserialize reads from the first byte that
			// Serialize wrote.
			sent.Serialize(ref package);
			package.SetPos(0);
			HitData arrived = new HitData();
			arrived.Deserialize(ref package);
			int flags = HitFlags.Of(arrived);
			Check((flags & 0x01000000) != 0 && (flags & 0x02000000) != 0 && (flags & 0x04000000) != 0 && (flags & 0x08000000) != 0,
				"hit flags after serialization " + flags + " (expected the build and three mark bits)");
			ItemDrop.ItemData sword = GiveRaw(p, "SwordIron");
			yield return Wield(p, sword, 4f);
			NetQAResult spawned = new NetQAResult();
			NetQAResult bleed = new NetQAResult();
			Vector3 forward = p.transform.forward;
			// Forward is flattened to the horizontal, so the Greyling 1.6 m ahead stands level
			// with the player instead of up or down a slope.
			forward.y = 0f; forward.Normalize();
			// Clear ground near the start: no other character within 7 m of where the Greyling will stand.
			List<Character> here = new List<Character>();
			Vector3 start = p.transform.position;
			Vector3 clear = start;
			bool spraid = false;
			// Rings sit at 0, 7, 14, 21 and 28 m, one spot at the centre and eight spots 45° apart
			// on each ring after that, so there are at most 33 candidates and the search stops at
			// the first clear one.
			for (int radius = 0; radius <= 4 && !spraid; radius++)
			{
				int n = radius == 0 ? 1 : 8;
				for (int i = 0; i < n && !spraid; i++)
				{
					Vector3 spot = start + Quaternion.Euler(0f, i * 45f, 0f) * Vector3.forward * (radius * 7f);
					float grund;
					// A spot whose solid height cannot be found is skipped.
					if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(spot, out grund, 1000))
					{
						spot.y = grund;
						here.Clear();
						Character.GetCharactersInRange(spot + forward * 1.6f, 7f, here);
						// Players and null entries do not block a spot; any other character within
						// 7 m of where the Greyling will stand does.
						if (here.TrueForAll(delegate(Character c) { return c == null || c.IsPlayer(); }))
						{
							clear = spot;
							spraid = true;
						}
					}
				}
			}
			Line("  clear spot: " + (spraid ? (Vector3.Distance(start, clear)).ToString("0") + " m away" : "none within 28 m, staying"));
			if (spraid && clear != start)
			{
				// Both the transform and the rigidbody are moved, and velocity is zeroed, so the
				// body does not carry the player back or drift on.
				p.transform.position = clear;
				if (p.m_body != null) { p.m_body.position = clear; p.m_body.linearVelocity = Vector3.zero; }
				yield return W(1f);
			}
			yield return NetQA.Spawn("Greyling", p.transform.position + forward * 1.6f, false, 6000f, spawned, 15f, 0f, true, true, true);
			GameObject thing = spawned.Id != ZDOID.None ? ZNetScene.instance.FindInstance(spawned.Id) : null;
			Character mob = thing != null ? thing.GetComponent<Character>() : null;
			Check(mob != null && NetQA.OwnedByOther(spawned.Id), "Greyling owned by the other client (" + NetQA.OwnerOf(spawned.Id) + ", helper " + NetQA.Peer + ")");
			if (mob == null)
			{
				Line("  netasc phantom: " + bad + " problem(s)"); Line("  errors: " + SelfTest.ErrStop());
				yield break;
			}
			// One Greyling shared by both scenarios.
			Mod fast = new Mod(Stat.RangePct, -0.99f, false) { Form = Form.More, Overs = new Subject[] { Subject.PhantomStrike } };
			// swingMade is zeroed so the counts taken after each swing in the mark scenario can be
			// read as absolute numbers.
			swingMade = 0;

			// --- The fire impact: Muspelheim lights the helper's Greyling through the phantom's hit. ---
			Rows(iev(Stat.PhantomStrikeChance, 1f), iev(Stat.ManifestedForm, 1f), iev(Stat.MuspelheimReflection, 1f),
				new Mod(Stat.AilmentBuildPct, 1f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Burning } }, fast);
			yield return W(0.8f);
			yield return NetQA.Inspect(spawned.Id, bleed);
			float was = bleed.Hp;
			int shown = PhantomAscFx.Shown[0];
			int ghosts = PhantomAscFx.GhostsSent;
			int made = Phantoms.Made;
			yield return swing(mob);
			yield return NetQA.Inspect(spawned.Id, bleed);
			float after = bleed.Hp;
			float waited = 0f;
			// Burning is polled every 0.2 s for up to 2 s, about ten polls, and the loop stops as
			// soon as it shows.
			while (waited < 2f && !DamageNet.Has(mob, SEMan.s_statusEffectBurning)) { yield return W(0.2f); waited += 0.2f; }
			float flammability = AilmentGauges.Shown(mob, AilmentGauges.Kind.Ignite);
			bool burning = DamageNet.Has(mob, SEMan.s_statusEffectBurning);
			// Flammability only goes into the message; the pass condition uses phantom count,
			// health drop and burning.
			Check((Phantoms.Made - made >= 1 && after < was) & burning, "Muspelheim at B: phantoms " + (Phantoms.Made - made) + ", health " + was.ToString("0") + " -> " + after.ToString("0") + ", burning at B " + burning + ", flammability seen from here " + flammability.ToString("P1") + " (expected 1+, less, True - only the phantom carried fire; B's [AilmentChance] ignite line has the roll)");
			Check(PhantomAscFx.Shown[0] > shown && PhantomAscFx.GhostsSent > ghosts, "routed: fire impact cue back " + (PhantomAscFx.Shown[0] - shown) + ", ghosts sent " + (PhantomAscFx.GhostsSent - ghosts) + " (expected 1+, 1+)");

			// --- The Double's mark: the spending hit's bleed lands on the helper's Greyling too. ---
			Rows(iev(Stat.PhantomStrikeChance, 1f), iev(Stat.DoubleMarked, 1f),
				new Mod(Stat.AilmentBuildPct, 0.7f, false) { Form = Form.Flat, Overs = new Subject[] { Subject.Bleeding } }, fast);
			PhantomAsc.Reset();
			yield return W(0.8f);
			// The spent count is read before the marking swing so the check can demand exactly one
			// spend.
			int spentBefore = PhantomAsc.MarksSpent;
			yield return swing(mob); // this hit lays the mark
			int swings = swingMade;
			bool marked = PhantomAsc.IsMarked(mob);
			// wait out any bleed still running, so the spending swing's bleed is its own
			waited = 0f;
			// Up to 8 s in 0.25 s steps, so a bleed from the marking swing runs out before the
			// spending swing.
			while (waited < 8f && DamageNet.IsBleeding(mob)) { yield return W(0.25f); waited += 0.25f; }
			bool noWound = !DamageNet.IsBleeding(mob);
			yield return swing(mob); // this hit spends the mark
			int swingsAfter = swingMade;
			bool markSpent = !PhantomAsc.IsMarked(mob);
			waited = 0f;
			while (waited < 2f && !DamageNet.IsBleeding(mob)) { yield return W(0.2f); waited += 0.2f; }
			bool bleeding = DamageNet.IsBleeding(mob);
			// With a tunable of 0.5 the buildup is 0.7 × 1.5 = 105%, so no earlier wound and a new
			// bleed are both required; below 100% that part of the check is waived.
			float buildup = 0.7f * (1f + Tunables.Of("phantomasc.mark-buildup"));
			Check(marked && PhantomAsc.MarksSpent - spentBefore == 1 && (buildup < 1f || (noWound && bleeding)),
				"Marked by the Double at B: marked " + marked + ", spent " + (PhantomAsc.MarksSpent - spentBefore) + ", no wound before " + noWound + ", bleeding at B after the spending swing " + bleeding + " (expected True, 1, True, True: 70% x " + (1f + Tunables.Of("phantomasc.mark-buildup")).ToString("0.0") + " = " + buildup.ToString("P0") + "); phantoms " + swings + "/" + swingsAfter + ", marks made " + PhantomAsc.MarksMade + ", this Greyling's mark spent " + markSpent + ", phantom reach x" + PhantomAsc.Reach().ToString("0.00") + "; B's [AilmentChance] bleeding line has the roll");

			// The Greyling was B's for every scenario above.
			Check(NetQA.OwnedByOther(spawned.Id), "the Greyling stayed the other client's to the end (" + NetQA.OwnerOf(spawned.Id) + ")");
			// Rows and the phantom counters are cleared so the next step starts without this
			// step's mods.
			Clear(p);
			Rows();
			PhantomAsc.Reset();
			Line("  netasc phantom: " + (bad == 0 ? "OK" : (bad + " problem(s)")));
			Line("  errors: " + SelfTest.ErrStop());
		}
	}
}
