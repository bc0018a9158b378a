/*
 * Small probe objects for in-game self-tests: each keeps the objects under test in public fields
 * that the caller fills in, and offers either coroutine methods that Unity steps frame by frame or
 * plain predicates used to filter lists. The anvil probe forces ownership, holds and releases the
 * Use key around an interaction, and then checks the inventory window. The ballista arena finds a
 * floor spot with a clear line of sight, places the turret and a rooted or alerted skeleton, and
 * samples targeting until the first shot or 14 s. The gem arena presses one skill slot for half a
 * second and fills a GaRun record with cost, hits, summons, effects and whether the attack hung.
 * The gem arena clears and reads static buffers and counters of the enclosing class, so two runs
 * must not overlap.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
	public static partial class SelfTest
	{
		// Opening the anvil while E is held, as its owner or not: after the release the window must be
		// open on the anvil, with the cursor free and no container stack still pending.
		private sealed class AnvilOpenProbe
		{
			/// <summary>
			/// Owner id for the non-owner case; it must differ from Me, or the non-owner run would
			/// test the owner path.
			/// </summary>
			const long OtherOwner = 987654321L;

			/// <summary>
			/// Zdo is expected to belong to AnvilBox: the check after SetOwner compares
			/// AnvilBox.IsOwner against the requested side.
			/// </summary>
			public ZDO Zdo;
			public long Me;
			public Container AnvilBox;
			public Player P;
			public InventoryGui Gui;
			/// <summary>
			/// Receives the pass flag and a message; called once per assertion.
			/// </summary>
			public Action<bool, string> Check;

			internal IEnumerator Open(bool mine, string label)
			{
				// One frame passes after setting the owner before IsOwner is read, so the new
				// owner has taken effect.
				Zdo.SetOwner(mine ? Me : OtherOwner);
				yield return null;
				Check(AnvilBox.IsOwner() == mine, $"{label}: owner of the anvil {AnvilBox.IsOwner()} (expected {mine})");
				// Use is pressed before Interact, so the anvil opens while the key is held, which
				// is the case under test; held records whether input really saw it.
				yield return FixUiKeyDown("Use", UnityEngine.InputSystem.Key.E);
				bool held = ZInput.GetButton("Use");
				// For the non-owner run the owner is set again before Interact and on every frame
				// while held and after release, so any ownership change in between is undone and
				// the run stays foreign throughout.
				if (!mine)
					Zdo.SetOwner(OtherOwner);
				AnvilBox.Interact(P, false, false);
				// Whether the GUI was waiting for a container stack right after Interact; it only
				// appears in the message.
				bool armed = Gui.m_waitForContainerStack;
				for (int i = 0; i < 3; i++)
				{
					if (!mine)
						Zdo.SetOwner(OtherOwner);
					yield return null;
				}
				// The wait after release uses unscaled time, so it still ends when Time.timeScale
				// is zero.
				yield return FixUiKeyUp("Use");
				for (float t = 0f; t < 0.6f; t += Time.unscaledDeltaTime)
				{
					if (!mine)
						Zdo.SetOwner(OtherOwner);
					yield return null;
				}
				bool showing = Gui.m_currentContainer == AnvilBox;
				Check(InventoryGui.IsVisible() && showing, $"{label}: window open {InventoryGui.IsVisible()}, showing the anvil {showing}");
				// Passes only when no stack wait is pending, the cursor is requested and it is not
				// locked; the message carries the held and armed values for diagnosis.
				Check(!Gui.m_waitForContainerStack && ZCursor.IsRequested && Cursor.lockState != CursorLockMode.Locked,
					$"{label}: E held {held}, armed on open {armed}; after release wait-for-stack {Gui.m_waitForContainerStack} (expected False), cursor requested {ZCursor.IsRequested} (expected True), lock {Cursor.lockState}, viewing {PassiveTree.RunicCraft.Anvil.Viewing(AnvilBox)}");
				// Closes the window so the next Open call starts with it hidden.
				Gui.Hide();
				yield return W(0.4f);
			}
		}

		private sealed class TeleportProbe
		{
			public Player P;

			// Retries the teleport until it is accepted, then waits for it to finish.
			internal IEnumerator TeleportAndWait(Vector3 at, Quaternion rot, bool distant)
			{
				// Up to 40 attempts while TeleportTo refuses, then up to 80 polls while the
				// teleport runs; neither loop reports running out, so callers must check where the
				// player ended up.
				for (int i = 0; i < 40 && !P.TeleportTo(at, rot, distant); i++)
					yield return W(0.25f);
				for (int i = 0; i < 80 && P.IsTeleporting(); i++)
					yield return W(0.25f);
			}
		}

		private sealed class PortalBox
		{
			public Bounds Box;

			internal bool Holds(Teleport t)
			{
				// A null portal is never inside; only its pivot position is tested against the
				// box.
				return t != null && Box.Contains(t.transform.position);
			}
		}

		// A ballista set up in a room, aimed at a skeleton with a clear line of sight, optionally with a
		// friendly blade between them that the game's own target pick should choose.
		private sealed class BallistaArena
		{
			/// <summary>
			/// Layer mask for every line-of-sight cast in this arena.
			/// </summary>
			public int View;
			public Vector3 Inside;
			public Vector3 Fwd;
			public Player P;

			/// <summary>
			/// Searches rings from maxD down to 3 m in 1 m steps, 16 directions 22.5° apart, and
			/// returns the first match, so farther spots win. With maxD 9 that is rings 9 to 3, or
			/// 112 candidates.
			/// </summary>
			internal bool FindClearSpot(Vector3 baseAt, Vector3 eyeAt, float maxD, out Vector3 spot)
			{
				spot = default(Vector3);
				for (float dist = maxD; dist >= 3f; dist--)
				{
					for (int step = 0; step < 16; step++)
					{
						Vector3 c = baseAt + Quaternion.Euler(0f, step * 22.5f, 0f) * Vector3.forward * dist;
						float floor;
						// A candidate needs floor under a point 1 m up, floor height within
						// ArenaFlat of the base, and unobstructed lines from the eye to 1.6 m and
						// to LumShare above that floor.
						if (Levitate.SolidBelow(c + Vector3.up * 1f, out floor, null)
							&& !(Mathf.Abs(floor - baseAt.y) > ArenaFlat)
							&& !Physics.Linecast(eyeAt, new Vector3(c.x, floor + 1.6f, c.z), View, QueryTriggerInteraction.Ignore)
							&& !Physics.Linecast(eyeAt, new Vector3(c.x, floor + LumShare, c.z), View, QueryTriggerInteraction.Ignore))
						{
							spot = new Vector3(c.x, floor, c.z);
							return true;
						}
					}
				}
				return false;
			}

			internal string AroundEye(Vector3 eyeAt)
			{
				StringBuilder sb = new StringBuilder();
				for (int step = 0; step < 8; step++)
				{
					Vector3 dir = Quaternion.Euler(0f, step * 45f, 0f) * Vector3.forward;
					RaycastHit hit;
					bool blocked = Physics.Raycast(eyeAt, (dir * 6f + Vector3.up * 0.7f).normalized, out hit, 6.04f, View, QueryTriggerInteraction.Ignore);
					sb.Append(step * 45).Append(':').Append(blocked ? hit.collider.name + "@" + hit.distance.ToString("0.0") : "clear").Append(' ');
				}
				return sb.ToString();
			}

			/// <summary>
			/// Tries stands 2, 3, 4 and then 1 m from Inside in eight directions turned from Fwd,
			/// keeping floors within 1.5 m of Inside's height. FindClearSpot returns its farthest
			/// match first, so a result under 5 m means no 5 m target exists from that stand and it
			/// is skipped.
			/// </summary>
			internal bool FindStand(out Vector3 at, out Vector3 spot)
			{
				at = default(Vector3);
				spot = default(Vector3);
				foreach (float dist in new float[] { 2f, 3f, 4f, 1f })
				{
					for (int step = 0; step < 8; step++)
					{
						Vector3 e = Inside + Quaternion.Euler(0f, step * 45f, 0f) * Fwd * dist;
						float floor;
						if (!Levitate.SolidBelow(e + Vector3.up * 1f, out floor, null) || Mathf.Abs(floor - Inside.y) > 1.5f)
							continue;
						Vector3 stand = new Vector3(e.x, floor, e.z);
						Vector3 target;
						if (FindClearSpot(stand, stand + Vector3.up * 0.84f, 9f, out target) && Vector3.Distance(stand, target) >= 5f)
						{
							at = stand;
							spot = target;
							return true;
						}
					}
				}
				return false;
			}

			internal IEnumerator Run(string label, bool withBlade, bool awake)
			{
				Vector3 at;
				Vector3 spot;
				Clear(P);
				yield return W(0.2f);
				// A missing stand is reported as a failure, but the label marks it as a setup
				// problem.
				if (!FindStand(out at, out spot))
				{
					Ac(false, label + ": no floor point with a clear 5 m line in this room (test setup, not a ballista result)");
					yield break;
				}
				ItemDrop.ItemData crossbow = GiveRaw(P, "CrossbowArbalest");
				OnHotbar(P, crossbow);
				ItemDrop.ItemData bolts = P.GetInventory().AddItem("BoltIron", 100, 1, 0, 0L, "", false, false);
				// Bolts are equipped only if AddItem returned a stack.
				if (bolts != null)
					P.EquipItem(bolts, true);
				Vector3 dir = spot - at;
				dir.y = 0f;
				dir.Normalize();
				// The rotation is LookRotation(-dir), so the piece's forward axis points away from
				// the target spot.
				P.PlacePiece(Ballista.PiecePrefab.GetComponent<Piece>(), at, Quaternion.LookRotation(-dir), false, false);
				// Takes the last registered ballista within 2 m (squared distance under 4) of the
				// placement point.
				BallistaPiece ballista = BallistaPiece.All.LastOrDefault(x => x != null && (x.transform.position - at).sqrMagnitude < 4f);
				if (ballista == null)
				{
					Ac(false, label + ": no ballista set up");
					yield break;
				}
				Vector3 eye = ballista.Turret.m_eye.transform.position;
				Line(string.Format("  {0}: ballista at height {1:0.0}, eye +{2:0.00}, target {3:0.0} m away; around the eye (6 m): {4}",
					label, at.y, eye.y - at.y, Vector3.Distance(at, spot), AroundEye(eye)));
				Character mob = Mob(P, "Skeleton", spot + Vector3.up * 0.2f);
				if (mob == null)
				{
					Ac(false, label + ": no target");
					yield break;
				}
				// Very high health keeps the target alive through several shots and the whole
				// sampling window.
				mob.SetMaxHealth(100000f);
				mob.SetHealth(100000f);
				MonsterAI ai = mob.GetComponent<MonsterAI>();
				// Sleeping case: AI off, all speeds zero, and a SiegeHold pinned to the spawn
				// point; the awake case instead alerts the AI.
				if (!awake)
				{
					if (ai != null)
						ai.enabled = false;
					mob.m_speed = mob.m_runSpeed = mob.m_walkSpeed = 0f;
					mob.gameObject.AddComponent<SiegeHold>().At = mob.transform.position;
				}
				else if (ai != null)
				{
					ai.Alert();
				}
				GameObject ally = null;
				bool allyIsPick = false;
				if (withBlade)
				{
					// The blade spawns ArenaFlat metres from the ballista toward the target, so it
					// stands between them. The ZDO values tie it to this player with a very long
					// life, and its AI is switched off.
					ally = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_ForgeBlade"), at + dir * ArenaFlat + Vector3.up * 0.2f, Quaternion.identity);
					ZDO zdo = ally.GetComponent<ZNetView>().GetZDO();
					zdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
					zdo.Set("pt_minion_life", 1e12f);
					zdo.Set("pt_minion_keeper", P.GetPlayerID());
					MonsterAI allyAi = ally.GetComponent<MonsterAI>();
					if (allyAi != null)
						allyAi.enabled = false;
					yield return W(0.8f);
					// Asks the game's own closest-creature search, from the turret's eye with its
					// view distance and horizontal angle, which character it would pick;
					// allyIsPick is the control showing that the vanilla pick is the friendly
					// blade.
					Character pick = BaseAI.FindClosestCreature(ballista.Turret.transform, ballista.Turret.m_eye.transform.position, 0f,
						ballista.Turret.m_viewDistance, ballista.Turret.m_horizontalAngle, false, false, true, false, false, true, null);
					allyIsPick = pick != null && pick.gameObject == ally;
					Line($"  {label}: the game's own pick is {(pick != null ? pick.m_name : AgNobody)} (the ally {allyIsPick})");
				}
				// Only logged: whether the eye-to-target line was blocked before sampling.
				bool blocked = Physics.Linecast(eye, mob.GetCenterPoint(), View, QueryTriggerInteraction.Ignore);
				float t0 = Time.time;
				float minOff = 999f;
				int samples = 0;
				int withTarget = 0;
				int inSight = 0;
				// Samples until the first shot, 14 s, or the ballista is gone. minOff starts at
				// 999, so it stays 999 if the target vanished before any sample.
				while (ballista != null && Time.time - t0 < 14f && ballista.ShotsFired == 0)
				{
					if (mob != null)
					{
						samples++;
						if (ballista.Target != null)
							withTarget++;
						if (ballista.TestCanSee(mob))
							inSight++;
						Transform frame = ballista.Turret.m_eye.transform;
						minOff = Mathf.Min(minOff, Vector3.Angle(frame.forward, mob.GetCenterPoint() - frame.position));
					}
					yield return W(0.1f);
				}
				// took is the time to the first shot, or about 14 s when none came.
				int shots = ballista != null ? ballista.ShotsFired : 0;
				float took = Time.time - t0;
				Line(string.Format("  {0}: trace over {1} samples: had a target {2}, in sight {3}, nearest to the frame {4:0} deg",
					label, samples, withTarget, inSight, minOff));
				Line(string.Format("  {0}: why: {1}; line blocked at the start {2}, target awake {3}, target height {4:0.0}",
					label, ballista != null ? SiegeMaster.Why(ballista, mob) : "ballista fell", blocked, awake, mob != null ? mob.transform.position.y - at.y : float.NaN));
				if (withBlade)
				{
					// With the blade, a pass needs both the control (the game picked the ally) and
					// at least one shot, so the ballista fired even though the ally was the
					// default choice.
					Ac(allyIsPick && shots >= 1, string.Format("{0}: the game's pick was the ally {1} (control), the ballista fired {2} time(s) (first {3:0.0} s), refusal {4}",
						label, allyIsPick, shots, took, ballista != null ? ballista.LastRefusal : "-"));
				}
				else
				{
					Ac(shots >= 1, string.Format("{0}: fired {1} time(s) within 14 s (first {2:0.0} s), refusal {3}, state {4}",
						label, shots, took, ballista != null ? ballista.LastRefusal : "-", ballista != null ? ballista.CurrentState.ToString() : "fallen"));
				}
				// Each object is destroyed only if it still exists.
				if (ballista != null)
					ZNetScene.instance.Destroy(ballista.gameObject);
				if (mob != null)
					ZNetScene.instance.Destroy(mob.gameObject);
				if (ally != null)
					ZNetScene.instance.Destroy(ally);
				yield return W(0.8f);
			}
		}

		private sealed class ReawakenProbe
		{
			public DungeonReawaken.Place Place;
			public Vector3 EmptiedAt;
			public HashSet<ZDOID> GroundBefore;
			public HashSet<string> OldLoot;

			internal void Use(DungeonReawaken.Place x)
			{
				Place = x;
			}

			internal IEnumerable<ItemDrop> GroundNear()
			{
				// Scans the whole scene on every call, keeping drops with a valid network view
				// within 80 m horizontally of Place.Pos; Place must be set through Use first.
				return UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
					.Where(d => d != null && d.m_nview != null && d.m_nview.IsValid() && Utils.DistanceXZ(d.transform.position, Place.Pos) < 80f);
			}

			internal float SqrDistanceToEmptied(Container c)
			{
				// Squared distance, for comparisons only.
				return (c.transform.position - EmptiedAt).sqrMagnitude;
			}

			internal bool IsNewDrop(ItemDrop d)
			{
				// GroundBefore must be filled before the drop appears; the drop needs a valid
				// view, which GroundNear guarantees.
				return !GroundBefore.Contains(d.m_nview.GetZDO().m_uid);
			}

			internal bool WasOldLoot(string n)
			{
				return OldLoot.Contains(n);
			}
		}

		private sealed class DungeonMatch
		{
			public DungeonReawaken.Place Place;
			public ZoneSystem.LocationInstance Location;

			internal void Use(DungeonReawaken.Place x)
			{
				Place = x;
			}

			internal bool IsItsDungeon(DungeonGenerator g)
			{
				// Matches a generator within 64 m horizontally of the location; generators at y
				// 1000 or above are excluded.
				return g != null && Utils.DistanceXZ(g.transform.position, Location.m_position) < 64f && g.transform.position.y < 1000f;
			}
		}

		// Which affixes may roll on which tools and weapons, and the durability row's tiers.
		private sealed class AffixProbe
		{
			public int Bad;
			public PassiveTree.Loot.LootCatalog.AffixDef[] Defs;
			public string[] All;
			public ItemDrop.ItemData Pick;
			public ItemDrop.ItemData Axe;
			public ItemDrop.ItemData Battle;
			public ItemDrop.ItemData Sword;
			public ItemDrop.ItemData Hammer;
			public ItemDrop.ItemData[] WithDur;
			public PassiveTree.RunicCraft.Enchants.Row Durability;
			public Dictionary<string, float> Got;

			/// <summary>
			/// Counts failures in Bad and marks the logged line with " ! FAIL".
			/// </summary>
			internal void Check(bool ok, string s)
			{
				if (!ok)
					Bad++;
				Line("  " + s + (ok ? "" : " ! FAIL"));
			}

			internal bool MissingDef(string id, int i)
			{
				// Only the index is used; id does not affect the result.
				return Defs[i] == null;
			}

			internal bool NamesAnAffix(string x)
			{
				// An id counts only when followed by a space or colon, so "dur" does not match
				// inside "durx 3".
				return All.Any(id => x.Contains(id + " ") || x.Contains(id + ":"));
			}

			internal bool PickOnly(string id)
			{
				// True only when Pick is the single one of the five reference items the id
				// qualifies for.
				return imi(id, Pick) && !imi(id, Axe) && !imi(id, Battle) && !imi(id, Sword) && !imi(id, Hammer);
			}

			internal bool AxeAndBattleOnly(string id)
			{
				return imi(id, Axe) && imi(id, Battle) && !imi(id, Pick) && !imi(id, Sword) && !imi(id, Hammer);
			}

			internal bool OnEveryDurable(string id)
			{
				// True when WithDur is empty, since All holds on an empty set.
				return WithDur.All(it => imi(id, it));
			}

			internal bool HasTier(int i)
			{
				// i must be a valid index into Tiers.
				return Durability.Tiers[i] != null;
			}

			internal string Describe(string id)
			{
				// Got must contain id, or the indexer throws; 0.1234 prints as "0.123".
				return id + " " + Got[id].ToString("0.###");
			}
		}

		private sealed class GemProbe
		{
			public string[] Ids;
			public PassiveTree.Gems.GemDef Ring;

			internal bool IsListedExternal(Selnotix.Api.GemInfo g)
			{
				return g.External && Ids.Contains(g.Id);
			}

			internal bool IsRing(ItemDrop.ItemData i)
			{
				// With no drop prefab the name is null and matches only a null PrefabId.
				return i.m_dropPrefab?.name == Ring.PrefabId;
			}

			internal bool IsThird(PassiveTree.Gems.Node s)
			{
				// Ids needs at least three entries.
				return s.Def.Id == Ids[2];
			}
		}

		// One gem skill used in the arena: presses its button for half a second, then records what the
		// attack cost, what it hit, summoned and applied, and whether the player got stuck in it.
		private sealed partial class GemArena
		{
			public Player P;
			public string Filter;
			public Vector3 Home;
			public Mod[] Rows;

			internal void PressSkill(int k)
			{
				// Only slot k reads as pressed during this one SetControls call; finally resets
				// TestDown even if it throws, so later frames see no press. A k outside 0 to 2
				// presses nothing.
				PassiveTree.Gems.SkillButtons.TestDown = new bool[] { k == 0, k == 1, k == 2 };
				try
				{
					P.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
				}
				finally
				{
					PassiveTree.Gems.SkillButtons.TestDown = null;
				}
			}

			/// <summary>Captures the frame at once, named like Shot does.</summary>
			void Snap(string name) => ScreenCapture.CaptureScreenshot(ntBase + "-" + name + ".png");

			internal void Release()
			{
				P.SetControls(Vector3.zero, false, false, false, false, false, false, false, false, false, false, false);
			}

			internal bool MatchesFilter(PassiveTree.Gems.GemDef d)
			{
				// Empty filter matches every gem; "fire+ice" matches ids containing either part.
				return string.IsNullOrEmpty(Filter) || Filter.Split('+').Any(f => d.Id.Contains(f));
			}

			internal IEnumerator Run(int k, Character foe, string shot, GaRun r)
			{
				// The shared buffers are emptied and gaOn set, so only this run's records count;
				// gaOn is cleared again once the totals are read, and Err0 anchors the error
				// count.
				gaBlows.Clear();
				gaShots.Clear();
				gaSaid.Clear();
				gaOn = true;
				r.Err0 = errCount;
				// Snapshots of characters and status effect names, compared after the run to find
				// summons and new effects.
				HashSet<Character> before = new HashSet<Character>(Character.GetAllCharacters());
				HashSet<string> se0 = new HashSet<string>(P.GetSEMan().GetStatusEffects().Where(x => x != null).Select(x => x.name));
				// The refill keeps cost from being capped by what is left; baselines are read a
				// frame later so the refill has settled.
				P.AddEitr(2000f);
				P.AddStamina(2000f);
				yield return null;
				float e0 = P.GetEitr();
				float s0 = P.GetStamina();
				Vector3 at0 = P.transform.position;
				int keys0 = PassiveTree.RangedGroup.RangedSkills.KeyPresses;
				ItemDrop.ItemData weapon = P.GetCurrentWeapon();
				string prim = AltAttacks.MadeBy(weapon?.m_shared?.m_attack)?.Id ?? "own";
				string sec = AltAttacks.MadeBy(weapon?.m_shared?.m_secondaryAttack)?.Id ?? "own";
				float t0 = Time.time;
				bool snapped = false;
				// The half-second hold aims and presses every frame and records the first attack's
				// slot, provider and animation; AnimMissing is set when the animator lacks that
				// clip.
				while (Time.time - t0 < 0.5f)
				{
					if (foe != null)
						SpAim(P, foe);
					PressSkill(k);
					if (P.InAttack() && !r.Attack)
					{
						r.Attack = true;
						r.Slot = P.m_currentAttackIsSecondary ? "alt" : "attack";
						r.Provider = P.m_currentAttackIsSecondary ? sec : prim;
						Attack attack = P.m_currentAttack;
						r.Anim = attack?.m_attackAnimation ?? "";
						if (attack != null && !string.IsNullOrEmpty(attack.m_attackAnimation) && !GaHasClip(P.m_animator, attack.m_attackAnimation))
							r.AnimMissing = true;
					}
					if (P.IsBlocking())
						r.Block = true;
					// Snap runs once, after ArenaBumpsMax seconds of the hold.
					if (shot != null && !snapped && Time.time - t0 > ArenaBumpsMax)
					{
						Snap(shot);
						snapped = true;
					}
					yield return null;
				}
				Release();
				float t1 = Time.time;
				float last = -1f;
				int seen = 0;
				// The tail lasts up to 3 s and ends early after 2 s once no attack runs and no new
				// blow came for 0.8 s. With blows at 1.0 and 1.9 s it stops at about 2.7 s.
				while (Time.time - t1 < 3f)
				{
					if (gaBlows.Count != seen)
					{
						seen = gaBlows.Count;
						last = Time.time;
					}
					if (!P.InAttack() && Time.time - t1 > 2f && (last < 0f || Time.time - last > 0.8f))
						break;
					// Catches attacks that start only after release; the clip check is not
					// repeated here.
					if (P.InAttack() && !r.Attack)
					{
						r.Attack = true;
						r.Slot = P.m_currentAttackIsSecondary ? "alt" : "attack";
						r.Provider = P.m_currentAttackIsSecondary ? sec : prim;
						r.Anim = P.m_currentAttack?.m_attackAnimation ?? "";
					}
					if (P.IsBlocking())
						r.Block = true;
					yield return null;
				}
				// Costs are clamped at zero so regeneration never shows as a negative cost.
				r.Eitr = Mathf.Max(0f, e0 - P.GetEitr());
				r.Stamina = Mathf.Max(0f, s0 - P.GetStamina());
				r.Moved = Vector3.Distance(at0, P.transform.position) > 1.5f;
				r.Keys = PassiveTree.RangedGroup.RangedSkills.KeyPresses - keys0;
				r.Shots = gaShots.Count;
				r.ShotNames = string.Join("+", gaShots.Select(x => x.Item1).Distinct().OrderBy(x => x));
				// Summons are new non-player characters that are tamed or on the players' faction.
				List<Character> born = Character.GetAllCharacters()
					.Where(c => c != null && !before.Contains(c) && !c.IsPlayer() && (c.IsTamed() || c.m_faction == Character.Faction.Players))
					.ToList();
				r.Born = born.Count;
				r.BornNames = string.Join("+", born.Select(c => Utils.GetPrefabName(c.gameObject)).Distinct().OrderBy(x => x));
				List<string> newEffects = P.GetSEMan().GetStatusEffects().Where(x => x != null && !se0.Contains(x.name)).Select(x => x.name).ToList();
				r.Se = newEffects.Count;
				r.SeNames = string.Join("+", newEffects.OrderBy(x => x));
				// Blows count when their target prefab name equals the foe's, so another character
				// of the same prefab also counts; with no foe, Max and Sum are 0.
				var hits = gaBlows.Where(b => b.Item3 != null && foe != null && b.Item3 == Utils.GetPrefabName(foe.gameObject)).ToList();
				r.Max = hits.Count > 0 ? hits.Max(b => b.Item1) : 0f;
				r.Sum = hits.Sum(b => b.Item1);
				gaOn = false;
				r.Said = string.Join(" / ", gaSaid.Distinct());
				r.BornList = born.Where(c => c != foe).ToList();
				// Waits up to 3 s for the attack to end; otherwise the run is marked stuck, the
				// attack is aborted, and it waits 2 s more.
				yield return SpWait(() => !P.InAttack(), 3f);
				if (P.InAttack())
				{
					r.Stuck = true;
					P.m_currentAttack?.Abort();
					P.m_zanim?.SetTrigger("attack_abort");
					yield return SpWait(() => !P.InAttack(), 2f);
				}
				r.Errs = errCount - r.Err0;
				// All effects are removed, then Effects.EnsureStatusEffect puts the mod's own
				// effect back for the next run.
				P.GetSEMan().RemoveAllStatusEffects(false);
				Effects.EnsureStatusEffect(P);
				yield return null;
			}

			internal bool Idle()
			{
				return !P.InMinorAction();
			}
		}

		// Places the arena foe in front of the player: at range for casters, bows, crossbows and bombs,
		// otherwise just inside the weapon's reach. The foe is rooted in place.
		private sealed class GemArenaFoe
		{
			public Vector3 Fwd;
			public Dictionary<string, GaRun> Baseline;
			public GemArena Arena;

			internal Character PlaceFoe(GaRep rep)
			{
				ItemDrop.ItemData weapon = Arena.P.GetCurrentWeapon();
				// Reach comes from the primary attack, or 2 m without one. Ranged kinds and
				// casters stand at 7 m; others at 70% of reach, clamped between ArenaFlat and 2.6
				// m.
				float reach = weapon?.m_shared?.m_attack != null ? weapon.m_shared.m_attack.m_attackRange : 2f;
				bool far = rep.Caster || rep.Kind == WeaponKind.Bows || rep.Kind == WeaponKind.Crossbows || rep.Kind == WeaponKind.Bombs;
				float dist = far ? 7f : Mathf.Clamp(reach * 0.7f, ArenaFlat, 2.6f);
				Character foe = ArFoe(Arena.P, Fwd, dist);
				if (foe != null)
				{
					// Only the speeds are zeroed; the foe's AI keeps running.
					foe.m_speed = 0f;
					foe.m_runSpeed = 0f;
					foe.m_walkSpeed = 0f;
				}
				return foe;
			}
		}
	}
}
