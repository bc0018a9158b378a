/*
 * Two spirit traits on enemies. A blow carrying spirit damage is counted and cued, and a Hollower
 * also drains eitr and then stamina from the player it hits. A Banshee wail curses foe players in
 * reach. An RPC_Damage prefix records the local player's incoming hit and its spirit value before
 * damage is applied, and Landed reads that record back. All visuals go out as routed cues that
 * every client draws locally if it is within range. The RPC is registered on Game.Start, and rpcOn
 * is forgotten when the scene ends.
 */
using System;
using System.Linq;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
	public static partial class RarityMods4
	{
		public static class Spirit
		{
			/// <summary>The fuses this class handles.</summary>
			internal static readonly RarityFusion.Fuse[] BuiltHere = { RarityFusion.Fuse.Banshee, RarityFusion.Fuse.Hollower };

			internal static readonly Tunables.Knob[] Knobs =
			{
				new Tunables.Knob("banshee.lasts", Stat.Thorns, "Enemy Banshee: seconds the Curse of Feebleness of its wail holds on whoever its burst caught", 6f, false, "s"),
				new Tunables.Knob("hollower.drain", Stat.Thorns, "Enemy Hollower: share of the spirit damage of its landed blow it drains from your eitr (then stamina) and heals by", 0.5f, true, ""),
			};

			/// <summary>Pale cold: the spirit family colour.</summary>
			internal static readonly Color Pale = new Color(0.82f, 0.93f, 1f, 1f);

			internal static int Touches;
			internal static int Wails;
			internal static int Cursed;
			internal static float Drained;

			// ---- what the touch looks and sounds like ----------------------------

			/// <summary>When the last touch cue went out, and the hit the local player
			/// is taking, with its spirit damage as it arrived.</summary>
			private static float lastTouch;
			private static HitData caught;
			private static float caughtSpirit;

			/// <summary>An enemy's blow reached its target and carried some spirit.
			/// Counted, one cue sent at most once every third of a second so a swing
			/// of many small spirit hits is one thing and not a wall of them, and,
			/// when the carrier is a Hollower, the drain.</summary>
			internal static void Landed(Character bearer, Player p, HitData hit)
			{
				if (bearer == null || p == null || hit == null)
				{
					return;
				}
				LandedCalls++;
				// The hit the local prefix caught: use its spirit as it arrived.
				float spirit = object.ReferenceEquals(hit, caught) ? caughtSpirit : hit.m_damage.m_spirit;
				caught = null;
				LastSpirit = spirit;
				if (spirit <= 0f)
				{
					return;
				}
				// Touch cues are throttled to one per 0.3 s, but the Hollower drain below still
				// runs on every hit.
				if (Time.time - lastTouch >= 0.3f)
				{
					lastTouch = Time.time;
					Touches++;
					Cue(CueTouch, bearer.GetZDOID(), p.GetZDOID(), p.GetCenterPoint());
				}
				if (RarityFusion.Has(bearer, RarityFusion.Fuse.Hollower))
				{
					Drain(bearer, p, spirit);
				}
			}

			/// <summary>A Hollower's blow takes eitr first and then whatever stamina
			/// is left, each at most what the player has, and pays it back to the
			/// Hollower as health.</summary>
			private static void Drain(Character bearer, Player p, float spirit)
			{
				// The tuned share is clamped to 0–1, so a drain never exceeds the spirit damage
				// itself.
				float want = spirit * Mathf.Clamp01(Tunables.Of("hollower.drain"));
				if (want <= 0f)
				{
					return;
				}
				float eitr = Mathf.Min(want, Mathf.Max(0f, p.GetEitr()));
				// Stamina pays only what eitr could not. For example, wanting 10 with 4 eitr and
				// 20 stamina takes 4 eitr and 6 stamina, and heals 10.
				float stamina = Mathf.Min(want - eitr, Mathf.Max(0f, p.GetStamina()));
				if (eitr > 0f)
				{
					p.UseEitr(eitr);
				}
				if (stamina > 0f)
				{
					p.UseStamina(stamina);
				}
				float taken = eitr + stamina;
				if (taken <= 0f)
				{
					return;
				}
				Drained += taken;
				if (!bearer.IsDead())
				{
					bearer.Heal(taken, true);
				}
				Cue(CueDrain, bearer.GetZDOID(), p.GetZDOID(), p.GetCenterPoint(), taken);
			}

			// ---- Banshee ---------------------------------------------------------

			/// <summary>The Banshee's burst: the Curse of Feebleness, for the tuned
			/// seconds, on every living foe player in reach.</summary>
			internal static void Wail(Vector3 at, float reach, RarityMods2.Side side)
			{
				float lasts = Tunables.Of("banshee.lasts");
				Wails++;
				// Iterates a copy of the nearby list, so cursing cannot disturb the enumeration.
				foreach (Character c in RarityMods2.Around(at, reach).ToArray())
				{
					Player p = c as Player;
					if (p == null || p.IsDead() || !side.Hurts(p))
					{
						continue;
					}
					RarityMods3.LayCurse(p, "feebleness", lasts);
					Cursed++;
				}
				// A single area cue is sent per wail, whether or not anyone was cursed, and the
				// reach travels in x to size the effect.
				Cue(CueWail, ZDOID.None, ZDOID.None, at, reach);
			}

			// ---- the relayed draws -----------------------------------------------

			internal const int CueTouch = 1;
			internal const int CueWail = 2;
			internal const int CueDrain = 3;
			private const int LastCue = CueDrain;

			private const string Rpc = "PT_ModSpirit_v1";
			private const float VisibleRange = 180f;

			private static ZRoutedRpc rpcOn;

			internal static int LandedCalls;
			internal static float LastSpirit;

			private static void Register()
			{
				ZRoutedRpc r = ZRoutedRpc.instance;
				// Skips registering twice on the same RPC instance. A new world brings a new
				// instance, which is registered again.
				if (r == null || r == rpcOn)
				{
					return;
				}
				r.Register<ZPackage>(Rpc, Receive);
				rpcOn = r;
			}

			private static void Cue(int kind, ZDOID a, ZDOID b, Vector3 at, float x = 0f)
			{
				Register();
				if (ZRoutedRpc.instance == null)
				{
					return;
				}
				ZPackage w = new ZPackage();
				w.Write(kind);
				w.Write(a);
				w.Write(b);
				w.Write(at);
				w.Write(x);
				// Target 0 routes the cue to every peer, and the sender draws it through the same
				// Receive path.
				ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, w);
			}

			private static void Receive(long sender, ZPackage p)
			{
				try
				{
					int kind = p.ReadInt();
					ZDOID a = p.ReadZDOID();
					ZDOID b = p.ReadZDOID();
					Vector3 at = p.ReadVector3();
					float x = p.ReadSingle();
					// Cues with an unknown kind or a NaN position are dropped before they are
					// counted or drawn.
					if (kind < CueTouch || kind > LastCue || float.IsNaN(at.x) || float.IsNaN(at.y) || float.IsNaN(at.z))
					{
						return;
					}
					// The counter is updated before the range and headless checks, so it counts
					// every valid cue received, drawn or not.
					Seen[kind]++;
					Player local = Player.m_localPlayer;
					if (local != null && (local.transform.position - at).sqrMagnitude > VisibleRange * VisibleRange)
					{
						return;
					}
					if (!CreatureRarity.Working || Env.Headless)
					{
						return;
					}
					// x is clamped to 0–120 so that a stray value cannot produce an enormous
					// effect.
					Draw(kind, a, b, at, Mathf.Clamp(x, 0f, 120f));
				}
				catch (Exception e)
				{
					Guard.Report("spirit: cue", e);
				}
			}

			private static Character Find(ZDOID id)
			{
				if (id.IsNone() || ZNetScene.instance == null)
				{
					return null;
				}
				GameObject go = ZNetScene.instance.FindInstance(id);
				return go != null ? go.GetComponent<Character>() : null;
			}

			private static void Draw(int kind, ZDOID a, ZDOID b, Vector3 at, float x)
			{
				switch (kind)
				{
					case CueTouch:
						RarityMods2.Vfx.Play(at, "vfx_ghost_hit", "vfx_ghost_death");
						RarityMods2.Vfx.Sound(at, "sfx_ghost_attack_hit", "sfx_wraith_attack_hit");
						break;
					case CueWail:
						RarityMods2.Vfx.Sized(at, Mathf.Max(1f, x), "vfx_wraith_death", "vfx_ghost_death");
						RarityMods2.Vfx.Sound(at, "sfx_wraith_alerted", "sfx_ghost_alert");
						RarityMods2.Vfx.Sound(at, "sfx_ghost_death", "sfx_wraith_death");
						RarityMods2.Mark.Put(at, Mathf.Max(1f, x), 1.2f, Pale, GlowKind.Effect);
						break;
					case CueDrain:
						Character bearer = Find(a);
						if (bearer != null)
						{
							Vector3 from = bearer.GetCenterPoint();
							// The thread id is derived from the bearer's id, so drains from one
							// bearer map to the same thread key.
							RarityMods3.ForPacks.Thread(a.GetHashCode() ^ 23063, at, from, Pale, 1f, 0.6f);
							RarityMods2.Vfx.Play(from, "vfx_ghost_hit", "vfx_ghost_death");
							RarityMods2.Vfx.Sound(from, "sfx_wraith_hit", "sfx_ghost_hurt");
						}
						break;
				}
			}

			/// <summary>
			/// Indexed directly by cue kind (1 to 3), so slot 0 is never used.
			/// </summary>
			internal static readonly int[] Seen = new int[CueTouch + LastCue];

			// ---- what the two need here and nowhere else -------------------------

			/// <summary>Catches the hit the local player is taking, with its spirit
			/// damage before the damage is applied.</summary>
			[HarmonyLib.HarmonyPatch(typeof(Character), "RPC_Damage")]
			private static class Character_RPC_Damage_Spirit
			{
				/// <summary>
				/// Running last lets the prefix see the spirit value after other prefixes have
				/// changed the hit.
				/// </summary>
				[HarmonyLib.HarmonyPriority(HarmonyLib.Priority.Last)]
				private static void Prefix(Character __instance, HitData hit)
				{
					if (hit == null || __instance != Player.m_localPlayer)
					{
						return;
					}
					caught = hit;
					caughtSpirit = hit.m_damage.m_spirit;
				}
			}

			/// <summary>Registers the cue RPC when a world starts; the scene's end
			/// forgets it so the next world registers it again.</summary>
			[HarmonyLib.HarmonyPatch(typeof(Game), "Start")]
			private static class WorldStart
			{
				private static void Postfix()
				{
					Register();
				}
			}

			[HarmonyLib.HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
			private static class SceneEnd
			{
				private static void Postfix()
				{
					rpcOn = null;
				}
			}
		}
	}
}
