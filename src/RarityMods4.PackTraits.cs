/*
 * Gives rare monsters their pack traits and draws them. Rimed Under is a timed frost status that
 * thaws early when heat or fire reaches its bearer, and frost roots get a tint and mist. An eye
 * sign hangs over a stared-at creature. A hydra part's death feeds its soul to the nearest living
 * part of the same hydra, which then grows. Stormlinked creatures draw a lightning bolt to a mate
 * that the owner picks and stores in the ZDO, and the owner strikes foe players who stand in it.
 * The Awake patch attaches the per-creature behaviours, and cues carry the effects to other
 * players.
 */
using System;
using System.Collections.Generic;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
	public static partial class RarityMods4
	{
		public static partial class Packs
		{
			// ------------------------------------------------------- Rimed Under --

			/// <summary>The Rimed Under status: it thaws early on burning, on standing
			/// in heat or fire, or on a hit carrying fire.</summary>
			private sealed partial class Rimed : TimedStatus.SE_TreeTimed
			{
				public override void UpdateStatusEffect(float dt)
				{
					base.UpdateStatusEffect(dt);
					// The heat check runs at most every quarter second, not every frame; between
					// checks only the countdown moves.
					look -= dt;
					if (look > 0f || m_character == null)
					{
						return;
					}
					look = 0.25f;
					// The area test uses a 0.5 radius around the feet, so stepping into a fire or
					// heat zone is enough, even without burning.
					if (m_character.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectBurning)
						|| EffectArea.IsPointInsideArea(m_character.transform.position, EffectArea.Type.Heat | EffectArea.Type.Fire | EffectArea.Type.Burning, 0.5f) != null)
					{
						Thaw();
					}
				}
				public override void OnDamaged(HitData hit, Character attacker)
				{
					if (hit != null && hit.m_damage.m_fire > 0f)
					{
						Thaw();
					}
				}
				private void Thaw()
				{
					// Once m_time is past m_ttl the status has already been ended, so a second
					// fire hit in the same frame does not count RimeBurnt twice.
					if (m_time > m_ttl)
					{
						return; // already thawed
					}
					// Pushing the elapsed time just past the lifetime makes the base timed status
					// treat it as expired on its next update, so the thaw ends it early without
					// removing it directly.
					m_time = m_ttl + 0.01f;
					// RimeUntil is shared pack state, cleared both on thaw and in Stop so that it
					// never outlives the status.
					Packs.RimeUntil = 0f;
					Packs.RimeBurnt++;
					if (m_character != null && !Env.Headless)
					{
						RarityMods2.Vfx.Play(m_character.GetCenterPoint(), "vfx_HitSparks");
					}
				}
				public override void Stop()
				{
					base.Stop();
					Packs.RimeUntil = 0f;
				}
			}

			private sealed class FrostLook : MonoBehaviour
			{
				private static readonly int ColourId = Shader.PropertyToID("_Color");
				private static readonly int GlowId = Shader.PropertyToID("_EmissionColor");

				private void Start()
				{
					if (Env.Headless)
					{
						return;
					}
					// A property block tints each renderer without changing its shared material,
					// so other creatures that use the same material keep their colours.
					MaterialPropertyBlock block = new MaterialPropertyBlock();
					foreach (Renderer r in GetComponentsInChildren<Renderer>(true))
					{
						// Particle, line and trail renderers are skipped so that effects attached
						// to the creature keep their own colours.
						if (r == null || r is ParticleSystemRenderer || r is LineRenderer || r is TrailRenderer)
						{
							continue;
						}
						r.GetPropertyBlock(block);
						block.SetColor(ColourId, new Color(0.62f, 0.86f, 1f, 1f));
						block.SetColor(GlowId, Rime * 0.35f);
						r.SetPropertyBlock(block);
					}
					GameObject v = RarityMods2.Vfx.Get("vfx_Frost", "vfx_Cold");
					// The mist is parented to the creature, 0.6 up, so it follows the creature and
					// is destroyed with it.
					GameObject mist = v != null ? Fx.Local(v, transform.position + Vector3.up * 0.6f, Quaternion.identity, transform) : null;
					if (mist != null)
					{
						ModGlow.Tone(mist, transform.position, GlowKind.Effect, 1.5f);
					}
				}
			}

			// -------------------------------------------------------- Gaze Mark --

			internal struct GazeSeen
			{
				public Character P;
				public bool Locked;
				public long SinceMs;
			}

			internal sealed class GazeHold
			{
				public Player P;
				public ZDOID Id;
				public float Since;
				public float Lost;
				public float NextSend;
				public long SinceMs;
				public bool Locked;
				public string Curse;
			}

			/// <summary>The small eye sign drawn over a stared-at creature: an almond
			/// with a vertical slit pupil.</summary>
			internal sealed class EyeSign
			{
				private static Material material;
				private static Texture2D texture;
				private GameObject go;
				private LineRenderer line;

				private static Material Look()
				{
					if (material != null)
					{
						return material;
					}
					Material sprite = Lines.Material;
					if (sprite == null)
					{
						return null;
					}
					// The texture is 2:1 to match the quad that Show draws, which is twice as long
					// as it is wide.
					texture = new Texture2D(128, 64, TextureFormat.RGBA32, false)
					{
						wrapMode = TextureWrapMode.Clamp,
						filterMode = FilterMode.Bilinear,
						name = "PT_PacksEye"
					};
					Color32[] px = new Color32[128 * 64];
					for (int y = 0; y < 64; y++)
					{
						for (int x = 0; x < 128; x++)
						{
							// u runs from -1 to 1 across the width and v from -1 to 1 down the
							// height, sampled at pixel centres.
							float u = (x + 0.5f) / 128f * 2f - 1f;
							float v = (y + 0.5f) / 64f * 2f - 1f;
							// d is how far inside the almond the pixel lies: the almond's
							// half-height at u is 0.86·(1−u²)^0.75, which narrows to points at u =
							// ±1, and d is positive only inside it.
							float d = Mathf.Pow(Mathf.Max(0f, 1f - u * u), 0.75f) * 0.86f - Mathf.Abs(v);
							float a = 0f;
							if (d > 0f)
							{
								// Inside the almond a faint base of 0.16 fills the white, and the
								// next line brightens a rim within 0.11 of the outline.
								a = 0.16f;
								a = Mathf.Max(a, Mathf.Clamp01(1f - d / 0.11f));
								// rr doubles u so the iris ring is round on the stretched texture.
								// For example, at u = 0 and v = 0.58, d = 0.28, rr = 0.58, and the
								// ring gives 0.95.
								float rr = Mathf.Sqrt(u * u * 4f + v * v);
								a = Mathf.Max(a, Mathf.Clamp01(1f - Mathf.Abs(rr - 0.58f) / 0.1f) * 0.95f);
								// The slit is widest at v = 0 (|2u| < 0.16) and closes where v²
								// reaches 0.3, so the centre pixel is always fully opaque.
								float slit = 0.16f * Mathf.Max(0f, 1f - v * v / 0.3f);
								if (Mathf.Abs(u * 2f) < slit)
								{
									a = 1f;
								}
							}
							byte b = (byte)(Mathf.Clamp01(a) * 255f);
							// Every channel equals the alpha, so the sign is white where opaque
							// and takes its colour from the line's tint.
							px[y * 128 + x] = new Color32(b, b, b, b);
						}
					}
					texture.SetPixels32(px);
					texture.Apply();
					material = new Material(sprite)
					{
						name = "PT_PacksEye",
						mainTexture = texture
					};
					// The texture is also set by name for shaders whose main texture property is
					// not the default one.
					if (material.HasProperty("_MainTex"))
					{
						material.SetTexture("_MainTex", texture);
					}
					return material;
				}

				public void Show(Vector3 at, Camera cam, float size, float alpha)
				{
					// The object is built lazily on first show and reused. If no line material
					// exists yet, nothing is drawn this time and the next call tries again.
					if (go == null)
					{
						Material m = Look();
						if (m == null)
						{
							return;
						}
						go = new GameObject("PT_PacksEye");
						line = go.AddComponent<LineRenderer>();
						line.sharedMaterial = m;
						line.useWorldSpace = true;
						// View alignment turns the two-point line into a camera-facing quad that
						// acts as a billboard.
						line.alignment = LineAlignment.View;
						line.positionCount = 2;
						line.textureMode = LineTextureMode.Stretch;
						line.numCapVertices = 0;
						line.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
						line.receiveShadows = false;
					}
					if (!go.activeSelf)
					{
						go.SetActive(true);
					}
					// The ends sit at ±size along the camera's right axis and the width is size,
					// giving a 2:1 quad that matches the texture.
					Vector3 half = cam.transform.right * size;
					line.SetPosition(0, at - half);
					line.SetPosition(1, at + half);
					line.startWidth = line.endWidth = size;
					Color c = RarityMods3.Hex;
					c.a = Mathf.Clamp01(alpha);
					line.startColor = line.endColor = c;
				}

				/// <summary>
				/// Hide only deactivates the object so it can be shown again cheaply. Gone destroys
				/// it, and the next Show rebuilds it.
				/// </summary>
				public void Hide()
				{
					if (go != null && go.activeSelf)
					{
						go.SetActive(false);
					}
				}

				public void Gone()
				{
					if (go != null)
					{
						UnityEngine.Object.Destroy(go);
					}
					go = null;
					line = null;
				}
			}

			// ---------------------------------------------------------- Hydra ---

			[HarmonyLib.HarmonyPatch(typeof(Character), "OnDeath")]
			private static class Character_OnDeath_Hydra
			{
				/// <summary>
				/// The prefix runs before the death is processed, while the dying part is still in
				/// the character list and has its position.
				/// </summary>
				private static void Prefix(Character __instance)
				{
					try
					{
						ZDOID root = Packs.HydraOf(__instance);
						// Only the owner of the dying part hands out the soul, so one death feeds
						// one part and not one per client.
						if (root.IsNone() || !RarityMods2.Owner(__instance))
						{
							return;
						}
						// The nearest living part of the same hydra, still under its cap, takes the soul.
						float reach = ModifierTuning.SoulReach.Value;
						// The search starts at reach squared, so only parts within reach qualify.
						// For example, with reach 10 the limit is 100, and a part 6 away (36)
						// becomes the new best.
						float best = reach * reach;
						int cap = Mathf.RoundToInt(ModifierTuning.SoulMost.Value);
						Character food = null;
						foreach (Character c in Character.GetAllCharacters())
						{
							if (c == null || c == __instance || c.IsDead()
								|| Packs.HydraOf(c) != root || RarityMods3.Eaten(c) >= cap)
							{
								continue;
							}
							float d = (c.transform.position - __instance.transform.position).sqrMagnitude;
							if (d <= best)
							{
								best = d;
								food = c;
							}
						}
						if (food == null)
						{
							return;
						}
						Packs.HydraMeals++;
						RarityMods3.ForPacks.SendSoul(food, __instance.GetCenterPoint());
						// Cue kind 2 tells every client to draw the soul travelling from the
						// corpse to the feeding part.
						Packs.Cue(2, food.GetZDOID(), ZDOID.None, __instance.GetCenterPoint(), 0f, 0f);
					}
					catch (Exception e)
					{
						Guard.Report("death: hydra", e);
					}
				}
			}

			[HarmonyLib.HarmonyPatch(typeof(Character), "Awake")]
			private static class Character_Awake_Packs
			{
				private static void Postfix(Character __instance)
				{
					// The GetComponent checks keep a creature from getting a second copy of either
					// behaviour.
					if (Packs.IsHydraPart(__instance) && __instance.GetComponent<HydraLook>() == null)
					{
						__instance.gameObject.AddComponent<HydraLook>();
					}
					if (Packs.IsFrostRoot(__instance) && __instance.GetComponent<FrostLook>() == null)
					{
						__instance.gameObject.AddComponent<FrostLook>();
					}
				}
			}

			/// <summary>Scales a hydra part with the souls it has eaten.</summary>
			private sealed class HydraLook : MonoBehaviour
			{
				private Character me;
				private float next;
				/// <summary>
				/// grown is the factor already applied to localScale. Each change scales by the
				/// ratio, so the prefab's own scale is kept rather than overwritten.
				/// </summary>
				private float grown = 1f;

				private void Awake()
				{
					me = GetComponent<Character>();
				}

				private void Update()
				{
					if (Time.time < next)
					{
						return;
					}
					next = Time.time + 0.25f;
					if (me == null || me.IsDead())
					{
						return;
					}
					// For example, with a growth of 0.1 per soul and 3 souls eaten, want is 1.3; a
					// part that is already at 1.2 is multiplied by 1.3/1.2.
					float want = 1f + RarityMods3.Eaten(me) * ModifierTuning.SoulGrowth.Value;
					if (Mathf.Approximately(want, grown))
					{
						return;
					}
					transform.localScale *= want / grown;
					grown = want;
				}
			}

			// ---------------------------------------------------- Stormlinked --

			/// <summary>A lightning thread between a stormlinked creature and its mate.
			/// The owner picks the mate and keeps it in the ZDO; every client draws
			/// the bolt, and the owner strikes the foe players standing in it.</summary>
			internal sealed class StormThread : MonoBehaviour
			{
				/// <summary>
				/// The bolt has 18 joints, and jag holds two random offsets per joint, one for each
				/// perpendicular axis.
				/// </summary>
				private const int Joints = 18;
				private readonly Vector3[] pts = new Vector3[Joints];
				private readonly Vector3[] forkPts = new Vector3[6];
				private readonly float[] jag = new float[Joints * 2];
				/// <summary>
				/// Maps each struck player to the earliest time that player may be struck again.
				/// </summary>
				private readonly Dictionary<Player, float> struck = new Dictionary<Player, float>();
				private Character me;
				private Character mate;
				private bool on;
				private float nextLook;
				private float nextJag;
				private float nextSpark;
				private LineRenderer core;
				private LineRenderer glow;
				private LineRenderer fork;
				private GameObject rig;

				public static void Ensure(Character c)
				{
					if (c != null && c.GetComponent<StormThread>() == null)
					{
						c.gameObject.AddComponent<StormThread>();
					}
				}

				private void Awake()
				{
					me = GetComponent<Character>();
				}

				private void OnDisable()
				{
					Hide();
				}

				private void OnDestroy()
				{
					if (rig != null)
					{
						UnityEngine.Object.Destroy(rig);
					}
				}

				private void Update()
				{
					if (me == null)
					{
						return;
					}
					// The mate and the strikes are re-evaluated five times a second, while the
					// bolt is redrawn every frame from the last result.
					if (Time.time >= nextLook)
					{
						nextLook = Time.time + 0.2f;
						Look();
					}
					if (on && mate != null && !mate.IsDead() && !Env.Headless && CreatureRarity.Working)
					{
						Draw();
					}
					else
					{
						Hide();
					}
				}

				private void Look()
				{
					ZNetView nv = me.m_nview;
					if (nv == null || !nv.IsValid())
					{
						on = false;
						mate = null;
						return;
					}
					// was records whether a link existed before this pass, so the link-up cue is
					// sent only when a link forms.
					bool was = on && mate != null;
					on = !me.IsDead() && !me.IsTamed() && Packs.Is(me, RarityFusion.Fuse.Stormlink);
					// Whoever owns this creature decides the twin and writes it
					// down for the other side.
					ZDO zdo = nv.GetZDO();
					if (nv.IsOwner())
					{
						// Only the owner chooses the mate. Turning the trait off writes
						// ZDOID.None, which clears the link for every client.
						Character t = on ? RarityMods2.Habits.Of(me)?.Thread() : null;
						ZDOID word = t != null ? t.GetZDOID() : ZDOID.None;
						// The ZDO is written only when the value changes, to avoid needless ZDO
						// updates.
						if (zdo.GetZDOID(StormKey) != word)
						{
							zdo.Set(StormKey, word);
						}
					}
					// Every client, the owner included, reads the mate back from the ZDO, so all
					// of them draw the same pair.
					mate = on ? Packs.Find(zdo.GetZDOID(StormKey)) : null;
					if (mate != null && mate.IsDead())
					{
						mate = null;
					}
					if (mate == null)
					{
						return;
					}
					if (!was && nv.IsOwner())
					{
						Vector3 mid = (me.GetCenterPoint() + mate.GetCenterPoint()) * 0.5f;
						// Cue 11 marks a new link at the midpoint between the two creatures.
						Packs.Cue(11, me.GetZDOID(), mate.GetZDOID(), mid, 0f, 0f);
					}
					if (nv.IsOwner())
					{
						Strike();
					}
				}

				/// <summary>When each sees the other as its mate (a mutual twin),
				/// the lower id answers to the whole, so a pair fires once, not
				/// twice. Where only one sees the other, that one answers.</summary>
				private bool Twin()
				{
					if (Packs.StormMate(mate) != me || !Packs.Is(mate, RarityFusion.Fuse.Stormlink))
					{
						return false;
					}
					// Returns true (skip) only for a mutual pair where the mate has the lower id,
					// so exactly one of the two strikes.
					return mate.GetZDOID().CompareTo(me.GetZDOID()) < 0;
				}

				private void Strike()
				{
					if (Twin())
					{
						return;
					}
					Vector3 a = me.GetCenterPoint();
					Vector3 pathAB = mate.GetCenterPoint() - a;
					float len = pathAB.magnitude;
					if (len < 0.5f)
					{
						return;
					}
					float width = Tunables.Of("stormlink.width");
					// Each player is struck at most once per interval, and the interval is never
					// shorter than 0.2 s, the rate at which Look runs.
					float every = Mathf.Max(0.2f, Tunables.Of("stormlink.every"));
					RarityMods2.Side side = RarityMods2.Side.Of(me);
					foreach (Player p in Player.GetAllPlayers())
					{
						if (p == null || p.IsDead() || !side.Hurts(p))
						{
							continue;
						}
						Vector3 at = p.GetCenterPoint();
						// u is the player's centre projected onto the segment and clamped to it,
						// so the distance is measured to the nearest point of the bolt and not of
						// the infinite line.
						float u = Mathf.Clamp01(Vector3.Dot(at - a, pathAB) / (len * len));
						Vector3 on = a + pathAB * u;
						// For example, with the bolt from the origin to (10,0,0) and the player at
						// (4,0,1), u is 0.4 and the distance is 1, which is a hit when the width
						// plus the player's radius is at least 1.
						if ((at - on).sqrMagnitude > (width + p.GetRadius()) * (width + p.GetRadius()))
						{
							continue;
						}
						// Each foe in the line is struck at most once per interval.
						if (struck.TryGetValue(p, out float then) && Time.time < then)
						{
							continue;
						}
						struck[p] = Time.time + every;
						float share = RarityMods2.AttackPower(me) * Tunables.Of("stormlink.share");
						Vector3 dir = at - on;
						// The push direction is kept horizontal and points away from the bolt. A
						// player almost on the line is pushed up instead, to avoid normalizing a
						// near-zero vector.
						dir.y = 0f;
						HitData hit = new HitData
						{
							m_damage = new HitData.DamageTypes { m_lightning = share },
							m_point = at,
							m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.up,
							m_dodgeable = true,
							m_blockable = false,
							m_hitType = HitData.HitType.EnemyHit,
						};
						p.Damage(hit);
						Packs.StormStrikes++;
						Packs.Cue(8, me.GetZDOID(), p.GetZDOID(), at, 0f, 0f);
					}
					// When more than 16 entries build up, all cooldowns are dropped at once to
					// keep the map small.
					if (struck.Count > 16)
					{
						struck.Clear();
					}
				}

				private void Hide()
				{
					if (rig != null && rig.activeSelf)
					{
						rig.SetActive(false);
					}
				}

				private void Draw()
				{
					if (rig == null)
					{
						if (Lines.Material == null)
						{
							return;
						}
						rig = new GameObject("PT_PacksStorm");
						glow = RarityMods4.Packs.Line(rig.transform, "glow", false);
						core = RarityMods4.Packs.Line(rig.transform, "core", false);
						fork = RarityMods4.Packs.Line(rig.transform, "fork", false);
						// If any of the three lines could not be made, the rig is discarded and
						// rebuilt on a later frame.
						if (glow == null || core == null || fork == null)
						{
							UnityEngine.Object.Destroy(rig);
							rig = null;
							return;
						}
					}
					if (!rig.activeSelf)
					{
						rig.SetActive(true);
					}
					Vector3 a = me.GetCenterPoint();
					Vector3 b = mate.GetCenterPoint();
					Vector3 path = b - a;
					float len = path.magnitude;
					if (len < 0.3f)
					{
						Hide();
						return;
					}
					Vector3 axis = path / len;
					// n1 and n2 are perpendicular to the bolt. When the bolt is nearly vertical,
					// the cross product with up vanishes, so right is used instead.
					Vector3 n1 = Vector3.Cross(axis, Vector3.up);
					if (n1.sqrMagnitude < 0.0001f)
					{
						n1 = Vector3.Cross(axis, Vector3.right);
					}
					n1.Normalize();
					Vector3 n2 = Vector3.Cross(axis, n1);

					// A fresh jag many times a second is what reads as lightning.
					if (Time.time >= nextJag)
					{
						// 0.055 s gives about eighteen new shapes a second, independent of the
						// frame rate.
						nextJag = Time.time + 0.055f;
						for (int i = 0; i < jag.Length; i++)
						{
							jag[i] = UnityEngine.Random.Range(-1f, 1f);
						}
						// A branch off the line.
						int at = UnityEngine.Random.Range(2, Joints - 2);
						Vector3 root = Vector3.Lerp(a, b, at / (float)(Joints - 1));
						Vector3 dir = (n1 * UnityEngine.Random.Range(-1f, 1f)
							+ n2 * UnityEngine.Random.Range(-1f, 1f)
							+ axis * UnityEngine.Random.Range(-0.5f, 0.5f)).normalized;
						for (int i = 0; i < forkPts.Length; i++)
						{
							forkPts[i] = root + dir * (0.22f * i)
								+ (n1 * UnityEngine.Random.Range(-1f, 1f)
								+ n2 * UnityEngine.Random.Range(-1f, 1f)) * 0.07f * i;
						}
					}
					// Bolt to its own length: a short one must not be ten jags,
					// and a long one needs the room to bend.
					float wobble = Mathf.Min(0.32f, 0.12f + 0.02f * len);
					for (int i = 0; i < Joints; i++)
					{
						float u = i / (float)(Joints - 1);
						// sin(πu) is 0 at both ends and 1 at the middle, so the bolt stays
						// attached to both creatures.
						float hold = Mathf.Sin(u * Mathf.PI); // the ends stay put
						pts[i] = Vector3.Lerp(a, b, u)
							+ (n1 * jag[i * 2] + n2 * jag[i * 2 + 1]) * wobble * hold;
					}

					float glowK = ModGlow.Of((a + b) * 0.5f, GlowKind.Area, len * 0.5f, 0.3f);
					// The flicker swings the alpha between 0.6 and 1 of its value, quickly, at 37
					// rad/s.
					float flick = 0.8f + 0.2f * Mathf.Sin(Time.time * 37f);
					// A wide, faint glow is drawn under a thin, bright core, and both use the same
					// joints.
					Paint(glow, pts, Joints, 0.5f, RarityMods4.Packs.Storm, 0.30f * glowK * flick);
					Paint(core, pts, Joints, 0.09f, Color.Lerp(RarityMods4.Packs.Storm, Color.white, 0.7f),
						0.95f * glowK * flick);
					Paint(fork, forkPts, forkPts.Length, 0.05f,
						Color.Lerp(RarityMods4.Packs.Storm, Color.white, 0.5f), 0.7f * glowK * flick);

					if (Time.time >= nextSpark)
					{
						// Sparks fall at a random inner joint every 1.6 to 2.6 seconds.
						nextSpark = Time.time + UnityEngine.Random.Range(1.6f, 2.6f);
						RarityMods2.Vfx.Sized(pts[UnityEngine.Random.Range(1, Joints - 1)], 0.6f,
							"fx_chainlightning_hit", "vfx_HitSparks");
					}
				}

				private static void Paint(LineRenderer l, Vector3[] points, int count, float width, Color c, float alpha)
				{
					c.a = Mathf.Clamp01(alpha);
					// The count is set before the positions so that SetPositions fills exactly
					// count points, 18 for the bolt and 6 for the fork.
					l.positionCount = count;
					l.SetPositions(points);
					l.startWidth = l.endWidth = width;
					l.startColor = l.endColor = c;
				}
			}

			// --------------------------------------------------- Grove-tended --

			internal struct GroveTie
			{
				public Character Root;
				public RarityMods3.Totem Totem;
			}

			internal struct GroveDue
			{
				public Vector3 At;
				public float When;
				public ZDOID Totem;
			}
		}
	}
}
