/*
 * Runs scripted combat checks as coroutines. Each one sets the player up, takes a baseline from
 * static counters, triggers an action, then polls each frame until the counter moves or a time
 * limit passes. The differences land in fields (read later by VolleySummary) or in a
 * caller-supplied array (as Measure does). The small scope classes hold the state that a check's
 * lambdas and steps share. The Check methods count failures in bad and log every result, marking
 * failures with "! FAIL". Every wait is capped, so a check that never sees its event still ends
 * and reports zero or a miss.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gems;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		private sealed partial class btt
		{
			public SkillLane abzi;
			public Vector3 anchor;
			public Vector3 fwd;
			public int pierceMin, chainMin, n, links, bursts, shafts, carried;

			/// <summary>
			/// Fires one skill volley and keeps only this volley's counter deltas in fields. If
			/// nothing fans out within 2 s, n ends as 0 while the later waits still run to their
			/// limits.
			/// </summary>
			internal IEnumerator ShootVolley()
			{
				Move(abzi.p, anchor);
				abzi.abzf(fwd);
				yield return W(ArenaBumpsMax);
				abzi.abzg(fwd, 6f, 0f);
				abzi.abzg(fwd, 6.5f, 3f);
				yield return W(0.5f);
				// The baselines are taken after the setup waits, so hits from placing the targets
				// are not counted as part of the volley.
				int fan0 = SkillVolleys.Fanned;
				int bursts0 = GemHits.Bursts;
				int shafts0 = SpellGems.ShaftHits;
				int carried0 = GemHits.Carried;
				abzi.p.AddStamina(1000f);
				abzi.p.StartAttack(null, true);
				float t0 = Time.time;
				// Waits for Fanned to change from its baseline, for at most 2 s of game time.
				while (SkillVolleys.Fanned == fan0 && Time.time - t0 < 2f)
					yield return null;

				// Passes when every knife is null, not Ethereal, or both suppressed and holding
				// zero adrenaline. An empty volley also passes, because All is true on an empty
				// sequence.
				Ac(SkillVolleys.LastVolley.All(x => x == null || !Ethereal.Is(x) || (ProjectileAdrenaline.Suppressed(x) && x.m_adrenaline == 0f)), "ethereal knives carry the no-adrenaline flag and no hit reward");
				List<ProjMods> mods = SkillVolleys.LastVolley.Where(x => x != null).Select(x => x.GetComponent<ProjMods>()).ToList();
				// A knife without ProjMods counts as 0, so one bare knife pulls the minimum to 0.
				// The empty-list guard is needed because Enumerable.Min throws on an empty
				// sequence.
				pierceMin = mods.Count == 0 ? 0 : mods.Min(m => m != null ? m.Pierce : 0);
				chainMin = mods.Count == 0 ? 0 : mods.Min(m => m != null ? m.Chain : 0);

				// FindObjectsOfType returns the same live continuation every frame, so the HashSet
				// counts each one once. Objects destroyed later stay in the set.
				HashSet<ProjMods> seen = new HashSet<ProjMods>();
				t0 = Time.time;
				while (Time.time - t0 < 1.6f)
				{
					foreach (ProjMods d in UnityEngine.Object.FindObjectsOfType<ProjMods>())
						if (d.Continuation) seen.Add(d);
					yield return null;
				}
				t0 = Time.time;
				// Waits for the attack to finish (up to 2 s), so late bursts and shafts fall
				// inside the deltas below.
				while (abzi.p.InAttack() && Time.time - t0 < 2f)
					yield return null;

				// For example, Fanned going from 10 to 15 gives n = 5. The other deltas use the
				// baselines taken before the attack in the same way.
				n = SkillVolleys.Fanned - fan0;
				links = seen.Count;
				bursts = GemHits.Bursts - bursts0;
				shafts = SpellGems.ShaftHits - shafts0;
				carried = GemHits.Carried - carried0;
				abzi.abzh();
				yield return W(0.2f);
			}

			/// <summary>
			/// Reads only the fields that ShootVolley fills; called before it, every number shows
			/// its default of 0.
			/// </summary>
			internal string VolleySummary()
			{
				return string.Format("{0} knives, pierce {1}, chain {2} each; {3} continuations flown, {4} bursts, {5} shafts, {6} carried", n, pierceMin, chainMin, links, bursts, shafts, carried);
			}

			/// <summary>
			/// Starts a spin, holds it through at least two turns (or 3 s), then releases it and
			/// waits up to another 3 s for the spin to stop.
			/// </summary>
			internal IEnumerator SpinCyclone()
			{
				Move(abzi.p, anchor);
				abzi.abzf(fwd);
				yield return W(ArenaBumpsMax);
				abzi.abzg(fwd, 2.2f, 0f);
				yield return W(0.4f);
				// Cleared to -1 before the spin, so an area left by an earlier swing is not read
				// as this one.
				Blasts.LastSwingArea = -1f;
				int turns0 = Cyclone.Turns;
				abzi.p.AddStamina(1000f);
				Cyclone.TestHold = true;
				abzi.p.StartAttack(null, false);
				float t0 = Time.time;
				while (Cyclone.Turns - turns0 < 2 && Time.time - t0 < 3f)
					yield return null;
				// Reached whether the turn count was met or the 3 s ran out, so TestHold is never
				// left set by this method.
				Cyclone.TestHold = false;
				t0 = Time.time;
				// Both the attack and the spin must end; waiting on InAttack alone could leave the
				// spin still running into the next check.
				while ((abzi.p.InAttack() || Cyclone.Spinning) && Time.time - t0 < 3f)
					yield return null;
				abzi.abzh();
				yield return W(0.2f);
			}
		}

		/// <summary>The player on the test lane and the still targets set out along it.</summary>
		private sealed class SkillLane
		{
			public Player p;
			public List<Character> made = new List<Character>();

			/// <summary>Turns the body and the aim along the direction.</summary>
			internal void abzf(Vector3 fwd)
			{
				fwd.y = 0f;
				p.transform.rotation = Quaternion.LookRotation(fwd);
				p.SetLookDir(fwd, 0f);
			}

			/// <summary>A still foe the distance ahead and the side offset to the right of the facing.</summary>
			internal void abzg(Vector3 fwd, float ahead, float side)
			{
				abzf(fwd);
				Character c = GbFoe(p, ahead, side);
				if (c != null) made.Add(c);
			}

			/// <summary>Removes every foe set out.</summary>
			internal void abzh()
			{
				foreach (Character c in made) GbKill(c);
				made.Clear();
			}
		}

		private sealed class TotemScope
		{
			public Character near;
			public Vector3 c0;

			internal bool OwnedByNear(RarityMods3.Totem t)
			{
				// The null test comes first, but near must be set or GetZDOID throws.
				return t != null && t.Of == near.GetZDOID();
			}

			internal float FromStart(RarityMods3.Totem t)
			{
				// DistanceXZ ignores height, so a totem resting on a slope still measures its flat
				// offset from c0.
				return Utils.DistanceXZ(t.transform.position, c0);
			}
		}

		private sealed class GroundShotScope
		{
			public int bad;
			public Character boar;
			public Player p;
			public long id;
			public bool landed;
			public Vector3 aimed;
			public ItemDrop.ItemData staff;
			public GameObject shot;

			internal void Check(bool ok, string s)
			{
				if (!ok) bad++;
				Line("  " + s + (ok ? "" : "  ! FAIL"));
			}

			/// <summary>Heals the boar and holds it still again before the next shot.</summary>
			internal void iqs()
			{
				if (boar == null) return;
				boar.SetHealth(boar.GetMaxHealth());
				Still(new List<Character> { boar });
			}

			/// <summary>
			/// Returns the horizontal unit vector to the right of the player-to-boar line
			/// (Cross(up, forward) is right in Unity). If the boar is within 0.1 m flat of the
			/// player, it uses the player's forward direction instead.
			/// </summary>
			internal Vector3 Side()
			{
				Vector3 flat = Vector3.ProjectOnPlane(boar.transform.position - p.transform.position, Vector3.up);
				Vector3 dir = flat.sqrMagnitude > 0.01f ? flat.normalized : Fwd(p);
				return Vector3.Cross(Vector3.up, dir).normalized;
			}

			/// <summary>
			/// Counts this owner's live patches within r metres horizontally of at. For example, a
			/// patch 3 m east and 4 m north is 5 m away and counts only when r is above 5.
			/// </summary>
			internal int PatchesNear(Vector3 at, float r)
			{
				double now = GroundEffects.Now;
				return GroundEffects.All.Count(g => g != null && g.Owner == id && g.Live(now)
					&& new Vector2(g.transform.position.x - at.x, g.transform.position.z - at.z).magnitude < r);
			}

			/// <summary>
			/// Makes up to three attempts and stops at the first one that lands. An attempt whose
			/// target is not ready still uses up one of the three.
			/// </summary>
			internal IEnumerator ShootAt(bool atGround)
			{
				landed = false;
				for (int attempt = 1; attempt <= 3 && !landed; attempt++)
				{
					iqs();
					yield return WaitReady(boar, 6f);
					if (!targetReady)
					{
						Line(string.Format("  {0} shot {1}: target not ready ({2})", atGround ? "ground" : "boar", attempt, targetWhy));
						continue;
					}

					Vector3 from;
					Vector3 to;
					if (atGround)
					{
						// The ground shot aims ArenaFlat metres to the side of the boar, at
						// terrain height. It starts 1 m further out and 4 m up, so it dives onto
						// the ground beside the boar rather than into it.
						Vector3 side = Side();
						Vector3 beside = boar.transform.position + side * ArenaFlat;
						to = new Vector3(beside.x, TgGround(beside), beside.z);
						from = to + side * 1f + Vector3.up * 4f;
					}
					else
					{
						// The boar shot starts 3 m back along the flat line toward the boar. It is
						// raised to at least 0.4 m above the terrain so it does not spawn inside
						// the ground.
						to = boar.GetCenterPoint();
						Vector3 flat = Vector3.ProjectOnPlane(to - p.transform.position, Vector3.up);
						from = to - (flat.sqrMagnitude > 0.01f ? flat.normalized : Fwd(p)) * 3f;
						float ground = TgGround(from);
						if (from.y < ground + 0.4f) from.y = ground + 0.4f;
					}
					aimed = to;

					float hp = boar.GetHealth();
					// Cleared so that a non-empty value afterwards can only come from this shot's
					// terrain impact.
					GroundEffects.LastImpact = "";
					Projectile proj = Shoot(p, staff, null, shot, from, (to - from).normalized * 30f);
					// Uses real time, so the 2 s limit holds even if the time scale changes. end
					// keeps the last position seen before the projectile hit or vanished.
					float t0 = Time.realtimeSinceStartup;
					Vector3 end = from;
					while (Time.realtimeSinceStartup - t0 < 2f)
					{
						if (proj == null || proj.m_didHit || GroundEffects.LastImpact.Length > 0 || boar.GetHealth() < hp)
							break;
						end = proj.transform.position;
						yield return null;
					}
					yield return W(ArenaBumpsMax);

					bool hitGround = GroundEffects.LastImpact.Length > 0;
					bool hitBoar = boar.GetHealth() < hp;
					// A ground shot needs a terrain impact. A boar shot needs a health drop with
					// no terrain impact, so damage that arrives after hitting the ground counts as
					// a miss.
					landed = atGround ? hitGround : hitBoar && !hitGround;
					Line(string.Format("  {0} shot {1}: {2} ({3}), boar hit {4}, ", atGround ? "ground" : "boar", attempt, landed ? "as sent" : "MISS", targetWhy, hitBoar)
						+ string.Format("last seen {0:0.##} m from the aim point, terrain impact: {1}", Vector3.Distance(end, to), hitGround ? GroundEffects.LastImpact : AgNone));
				}
			}

			internal bool IsOwnLive(GroundPatch g)
			{
				return g != null && g.Owner == id && g.Live(GroundEffects.Now);
			}
		}

		private sealed partial class StaminaScope
		{
			public Player p;
			public List<Character> foes = new List<Character>();
			public Gems.Cell c0;
			public Mod[] baseRows;

			/// <summary>
			/// Reads the Run cost stat and the passive-tree status effect's modifier. The modifier
			/// is NaN when that effect is absent or not SE_Stats. A base drain of 10 is then run
			/// through ModifyRunStaminaDrain, and the result is returned. used is always 0.
			/// </summary>
			internal float ReadRunDrain(out float costRun, out float seMod, out float runDrain, out float used)
			{
				costRun = Progress.Current.Stats.Get(Stat.CostPct, Subjects.Of(new Subject[] { Subject.Run }));
				SE_Stats stats = p.GetSEMan().GetStatusEffect(SE_PassiveTree.Hash) as SE_Stats;
				seMod = stats != null ? stats.m_runStaminaDrainModifier : float.NaN;
				float drain = 10f;
				p.GetSEMan().ModifyRunStaminaDrain(10f, ref drain, p.transform.forward, true);
				runDrain = drain;
				used = 0f;
				return drain;
			}
		}

		private sealed partial class CostScope
		{
			public MethodInfo getStamina;
			public ItemDrop.ItemData sword;
			public ItemDrop.ItemData pick;
			public StaminaScope stamina;

			/// <summary>
			/// Clones the weapon's attack so that setting its character and weapon does not touch
			/// the shared item data. Returns NaN when the weapon or the reflected method is
			/// missing.
			/// </summary>
			internal float AttackStamina(ItemDrop.ItemData w)
			{
				if (w == null || getStamina == null) return float.NaN;
				Attack attack = w.m_shared.m_attack.Clone();
				Traverse.Create(attack).Field("m_character").SetValue(stamina.p);
				attack.m_weapon = w;
				return (float)getStamina.Invoke(attack, null);
			}

			/// <summary>
			/// into must hold at least six slots, filled in this order: cost stat, modifier,
			/// modified drain, measured drain per second, sword cost, pick cost.
			/// </summary>
			internal IEnumerator Measure(Mod[] rows, float[] into)
			{
				Rows(rows);
				yield return W(0.5f);
				// God mode is turned off so running really spends stamina. The first 0.7 s of
				// forward movement is left out of the measurement.
				stamina.p.SetGodMode(false);
				stamina.p.AddStamina(9999f);
				for (float t = 0f; t < 0.7f; t += Time.deltaTime)
				{
					stamina.p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
					yield return null;
				}

				float s0 = stamina.p.GetStamina();
				float t0 = Time.time;
				float costRun = 0f, seMod = 0f, runDrain = 0f, swordCost = 0f, pickCost = 0f;
				for (float t = 0f; t < 1.5f; t += Time.deltaTime)
				{
					stamina.p.SetControls(Vector3.forward, false, false, false, false, false, false, false, false, true, false, false);
					// Readings are overwritten every frame, so only the last frame's values reach
					// into.
					stamina.ReadRunDrain(out costRun, out seMod, out runDrain, out _);
					swordCost = AttackStamina(sword);
					pickCost = AttackStamina(pick);
					yield return null;
				}
				// Gives stamina lost per second of game time; the 0.01 floor avoids dividing by
				// zero. For example, 30 falling to 15 over 1.5 s gives 10.
				float spent = (s0 - stamina.p.GetStamina()) / Mathf.Max(0.01f, Time.time - t0);

				stamina.p.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
				// Restores god mode and tops stamina back up so later checks start from a full
				// bar.
				stamina.p.SetGodMode(true);
				stamina.p.AddStamina(9999f);
				into[0] = costRun;
				into[1] = seMod;
				into[2] = runDrain;
				into[3] = spent;
				into[4] = swordCost;
				into[5] = pickCost;
				yield return W(0.5f);
			}
		}

		private sealed class RecipeScope
		{
			public Recipe recipe;

			internal bool IsRecipe(InventoryGui.RecipeDataPair x)
			{
				// Compares by reference, so only this exact Recipe instance matches.
				return x.Recipe == recipe;
			}
		}

		private struct buq { public int bad; public Player p; public InventoryGui gui; }

		private sealed class CraftScope
		{
			public Inventory inv;
			public CraftingStation station;
			public int index;
			public RecipeScope recipeScope;

			/// <summary>
			/// Builds one diagnostic line covering every condition crafting depends on. Each
			/// material shows as "name have/need" and null resources are skipped. Distance is -1
			/// with no station, and use distance prints empty in that case.
			/// </summary>
			internal string Describe(ref buq state)
			{
				Recipe recipe = recipeScope.recipe;
				CraftingStation current = state.p.GetCurrentCraftingStation();
				string materials = string.Join(AgComma, recipe.m_resources
					.Where(r => r?.m_resItem != null)
					.Select(r => r.m_resItem.name + " " + CountOf(inv, r.m_resItem.name) + "/" + r.GetAmount(1))
					.ToArray());
				return string.Format("station {0} (distance {1:0.0} m, use {2}, needs L{3}), ",
						current != null ? current.m_name + " L" + current.GetLevel(true) : AgNone,
						station != null ? Vector3.Distance(station.transform.position, state.p.transform.position) : -1f,
						station?.m_useDistance,
						recipe.m_minStationLevel)
					+ string.Format("known {0}, listed at {1}, selected {2}, station ok {3}, ",
						state.p.IsRecipeKnown(recipe.m_item.m_itemData.m_shared.m_name),
						index,
						state.gui.m_selectedRecipe.Recipe == recipe,
						state.p.RequiredCraftingStation(recipe, 1, true))
					+ string.Format("have requirements {0}, materials [{1}], room {2}, crafting timer {3:0.00}",
						state.p.HaveRequirements(recipe, false, 1, 1),
						materials,
						inv.CanAddItem(recipe.m_item.gameObject, recipe.m_amount),
						state.gui.m_craftTimer);
			}
		}

		private sealed class TombScope
		{
			public List<TombStone> olds;
			public ItemDrop.ItemData cape;

			internal bool IsNew(TombStone t)
			{
				// A tombstone is new when it is missing from the olds snapshot; Contains scans the
				// list linearly.
				return !olds.Contains(t);
			}

			internal bool IsCape(ItemDrop.ItemData i)
			{
				// Matches on shared name, so any item of the cape's type counts, not just the same
				// instance.
				return i.m_shared.m_name == cape.m_shared.m_name;
			}
		}

		private sealed class DropScope
		{
			public int bad;
			public ItemDrop.ItemData helm;
			public ItemDrop.ItemData chest;
			public Player p;

			internal void Check(bool ok, string s)
			{
				if (!ok) bad++;
				Line("  " + s + (ok ? "" : "  ! FAIL"));
			}

			internal bool IsNearArmor(ItemDrop d)
			{
				// Only a dropped helm or chest of the same name counts, and only within 6 m of the
				// player.
				if (d != null && (d.m_itemData.m_shared.m_name == helm.m_shared.m_name || d.m_itemData.m_shared.m_name == chest.m_shared.m_name))
					return Vector3.Distance(d.transform.position, p.transform.position) < 6f;
				return false;
			}
		}

		private sealed partial class BallistaScope
		{
			public Player p;
			public Vector3 fwd;
			public int view;
			public Character minion;

			/// <summary>
			/// Places a ballista 3 m ahead facing back toward the player, with a pinned,
			/// near-unkillable Greyling 10 m beyond it. It then counts the shots fired in 14 s;
			/// firstAt stays -1 if none are fired.
			/// </summary>
			internal IEnumerator TestCrossbow(string crossbow, string boltId, int want)
			{
				Clear(p);
				yield return W(0.2f);
				ItemDrop.ItemData bow = GiveRaw(p, crossbow);
				if (bow == null)
				{
					Ac(false, crossbow + ": no such item");
					yield break;
				}
				OnHotbar(p, bow);
				ItemDrop.ItemData bolts = p.GetInventory().AddItem(boltId, 100, 1, 0, 0L, "", false, false);
				if (bolts != null) p.EquipItem(bolts, true);
				Line(string.Format("  {0}: ammo type {1}, bolts {2} of type {3}, reload {4:0.##}, speed {5:0}",
					crossbow, bow.m_shared.m_ammoType, boltId, bolts != null ? bolts.m_shared?.m_ammoType : null,
					bow.m_shared.m_attack.m_reloadTime, bow.m_shared.m_attack.m_projectileVel));

				Vector3 at = Ground(p.transform.position + fwd * 3f);
				p.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at, Quaternion.LookRotation(-fwd), false, false);
				// Takes the newest ballista within about 1.41 m (squared distance 2) of the
				// placement point.
				BallistaPiece ballista = BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at).sqrMagnitude < 2f);
				if (ballista == null)
				{
					Ac(false, crossbow + ": no ballista set up");
					yield break;
				}

				Character mob = Mob(p, "Greyling", Ground(at + fwd * 10f));
				if (mob == null)
				{
					Ac(false, "no target");
					yield break;
				}
				MonsterAI ai = mob.GetComponent<MonsterAI>();
				if (ai != null) ai.enabled = false;
				mob.SetMaxHealth(100000f);
				mob.SetHealth(100000f);
				mob.m_speed = mob.m_runSpeed = mob.m_walkSpeed = 0f;
				SiegeHold hold = mob.gameObject.AddComponent<SiegeHold>();
				hold.At = mob.transform.position;
				// While the eye's line of sight is blocked, the target is lifted 0.25 m at a time,
				// up to 12 steps (3 m). SyncTransforms makes the next Linecast see the moved body.
				for (int i = 0; i < 12 && Physics.Linecast(ballista.Turret.m_eye.transform.position, mob.GetCenterPoint(), view, QueryTriggerInteraction.Ignore); i++)
				{
					hold.At += Vector3.up * 0.25f;
					mob.transform.position = hold.At;
					if (mob.m_body != null) mob.m_body.position = hold.At;
					Physics.SyncTransforms();
				}

				float t0 = Time.time;
				float firstAt = -1f;
				int shots = 0;
				// Unity's null test ends the wait early once the ballista is destroyed, and the
				// report then shows its state as "fallen".
				while (ballista != null && Time.time - t0 < 14f)
				{
					if (firstAt < 0f && ballista.ShotsFired > 0) firstAt = Time.time - t0;
					shots = ballista.ShotsFired;
					yield return W(0.1f);
				}
				float stood = Time.time - t0;
				Ac(shots >= want, string.Format("{0}: built facing away it fired {1} times (at least {2}), first after {3:0.0} s, stood {4:0.0} s, last refusal {5}, state {6}, arc {7:0}",
					crossbow, shots, want, firstAt, stood,
					ballista != null ? ballista.LastRefusal : "-",
					ballista != null ? ballista.CurrentState.ToString() : "fallen",
					Ballista.PiecePrefab.GetComponent<Turret>().m_horizontalAngle));

				// Both objects are removed so the next crossbow starts on clear ground.
				if (ballista != null) ZNetScene.instance.Destroy(ballista.gameObject);
				if (mob != null) ZNetScene.instance.Destroy(mob.gameObject);
				yield return W(0.5f);
			}

			/// <summary>
			/// Spawns a deer 5 m ahead with its AI disabled; it returns null if the spawn fails.
			/// </summary>
			internal Character SpawnDeer()
			{
				Character deer = Mob(p, "Deer", Ground(p.transform.position + fwd * 5f));
				BaseAI ai = deer != null ? deer.GetComponent<BaseAI>() : null;
				if (ai != null) ai.enabled = false;
				return deer;
			}

			internal void Kill(Character d)
			{
				// 100000 slash damage is set as coming from minion, so the kill counts as that
				// character's.
				HitData hit = new HitData { m_point = d.GetCenterPoint(), m_dir = fwd };
				hit.m_damage.m_slash = 100000f;
				hit.SetAttacker(minion);
				d.Damage(hit);
			}
		}

		private sealed class ReachScope1
		{
			public float reach;

			/// <summary>
			/// Used as a setter callback so the caller can read reach after the call.
			/// </summary>
			internal void SetReach(float r)
			{
				reach = r;
			}
		}

		private sealed class ReachScope2
		{
			public float reach;

			internal void SetReach(float x)
			{
				reach = x;
			}
		}

		private sealed class ReachScope3
		{
			public float reach;

			internal void SetReach(float x)
			{
				reach = x;
			}
		}

		private sealed class RainScope
		{
			public int bad;
			public Player p;
			public List<Character> crowd;

			internal void Check(bool ok, string s)
			{
				if (!ok) bad++;
				Line("  " + s + (ok ? "" : "  ! FAIL"));
			}

			/// <summary>
			/// Turns the body and yaw toward the flat direction only when it is non-zero, which
			/// avoids LookRotation of a zero vector when looking straight down. Pitch is the
			/// negated arcsine: dir.y = -0.5 gives 30°. The clamp keeps rounding inside the domain
			/// of Asin.
			/// </summary>
			internal void LookAt(Vector3 at)
			{
				Vector3 dir = (at - p.GetEyePoint()).normalized;
				Vector3 flat = new Vector3(dir.x, 0f, dir.z);
				if (flat.sqrMagnitude > 0.0001f)
				{
					p.transform.rotation = Quaternion.LookRotation(flat);
					Traverse.Create(p).Field("m_lookYaw").SetValue(Quaternion.LookRotation(flat));
				}
				Traverse.Create(p).Field("m_lookPitch").SetValue(-Mathf.Asin(Mathf.Clamp(dir.y, -1f, 1f)) * Mathf.Rad2Deg);
				p.SetLookDir(dir, 0f);
			}

			/// <summary>
			/// Destroyed members are skipped, so a dead target lowers the sum.
			/// </summary>
			internal float CrowdHealth()
			{
				float sum = 0f;
				foreach (Character c in crowd)
					if (c != null) sum += c.GetHealth();
				return sum;
			}

			/// <summary>
			/// Charges Arrow Rain at feet, keeping the aim there while it charges (up to 8 s), then
			/// waits up to 4 s for the first arrow. The checks cover circle height, fall height,
			/// hits and spores.
			/// </summary>
			internal IEnumerator RainOn(string where, Vector3 feet, float floorY, float roofY, string shot)
			{
				int fall0 = Marksman.Rain.Fallen;
				int hits0 = Marksman.Rain.RainHits;
				int spores0 = CreatedTargets.Made;
				float hp0 = CrowdHealth();
				LookAt(feet);
				yield return W(0.2f);
				yield return MkAltPress();
				Check(Marksman.Rain.Charging, string.Format("t2224 {0}: Arrow Rain charging {1} (expected True)", where, Marksman.Rain.Charging));
				float t0 = Time.time;
				while (Marksman.Rain.Charging && Time.time - t0 < 8f)
				{
					LookAt(feet);
					yield return null;
				}

				Vector3 zone = Marksman.Rain.ZoneAt;
				Line("  t2224 " + where + ": aim " + Marksman.Rain.LastAimHit);
				Check(Mathf.Abs(zone.y - floorY) < 0.8f, string.Format("t2224 {0}: the circle lies on the floor at {1:0.0} (floor {2:0.0}, roof {3:0.0}; expected the floor)", where, zone.y, floorY, roofY));
				t0 = Time.time;
				while (Marksman.Rain.Fallen == fall0 && Time.time - t0 < 4f)
					yield return null;

				foreach (string spawn in Marksman.Rain.Spawns.Take(3))
					Line("  t2224 " + where + " spawn: " + spawn);
				yield return FcCam(p.GetEyePoint() - p.transform.forward * 1.5f + Vector3.up * ArenaBumpsMax, zone, shot, 0.45f);
				yield return W(1.5f);
				foreach (string hit in Marksman.Rain.FirstHits.Take(4))
					Line("  t2224 " + where + " first hit: " + hit);

				// The arrows must start under the roof. For example, a zone at 0 with a 5 m drop
				// reaches 4.9, which passes with the roof at 6.
				Check(Marksman.Rain.LastDrop > 1f && zone.y + Marksman.Rain.LastDrop * 0.98f < roofY,
					string.Format("t2224 {0}: arrows fall from under the ceiling - drop {1:0.0} m from {2:0.0} (roof {3:0.0})", where, Marksman.Rain.LastDrop, zone.y, roofY));
				Check(Marksman.Rain.RainHits - hits0 > 0 && CrowdHealth() < hp0,
					string.Format("t2224 {0}: {1} arrows fell, {2} struck the {3} targets, health {4:0} -> {5:0} (expected hits, lower)", where, Marksman.Rain.Fallen - fall0, Marksman.Rain.RainHits - hits0, crowd.Count, hp0, CrowdHealth()));

				List<CreatedTarget> spores = CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.Spore).ToList();
				// With no spores, farthest is set to 99, so the on-floor check fails.
				float farthest = spores.Count == 0 ? 99f : spores.Max(c => Mathf.Abs(c.transform.position.y - floorY));
				Check(CreatedTargets.Made > spores0 && farthest < 0.8f,
					string.Format("t2224 {0}: Sow with a Strike from the rain - {1} spore(s) grown, {2} alive, farthest {3:0.0} m off the floor (expected 1+, on the floor)", where, CreatedTargets.Made - spores0, spores.Count, farthest));
				// The spores are faded so they do not count toward the next RainOn call.
				foreach (CreatedTarget spore in spores)
					CreatedTargets.Fade(spore, false);

				t0 = Time.time;
				// Waits up to 6 s for Rain to unlock before another rain can start.
				while (Marksman.Rain.Locked && Time.time - t0 < 6f)
					yield return null;
			}
		}

		private sealed class HallRunScope
		{
			public HallMapRun run;

			internal void Keep(HallMapRun x)
			{
				run = x;
			}
		}

		private sealed partial class bvm
		{
			public int bad;
			public ZDO zdo;
			public long me;
			public Container c;
			public Player p;
			public InventoryGui gui;

			/// <summary>
			/// Counts a failure in bad and logs the result indented, adding "! FAIL" when ok is
			/// false.
			/// </summary>
			internal void Check(bool ok, string s)
			{
				if (!ok) bad++;
				Line("  " + s + (ok ? "" : "  ! FAIL"));
			}
		}
	}
}
