/*
 * Draws two effects around strong enemies and builds the tamed mosquito used by the Swarmlord.
 * Shell follows a character with a turning sphere and sparkle motes. It grows in over a quarter
 * second, shrinks away after Retire, and pushes its hue-cycling colours into one shared property
 * block each frame. Stream flies three coiled strands of motes from a point to a target's chest,
 * then plays heal effects and sounds there. Swarm clones the Deathsquito prefab once when
 * ZNetScene wakes, then counts, caps and re-factions a leader's mosquitoes by prefab hash and
 * master id.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	public static partial class RarityMods4
	{
		public static partial class Strikes
		{
			internal static partial class Looks
			{
				internal sealed partial class Shell : MonoBehaviour
				{
					/// <summary>
					/// Each shader property is looked up once as an int, so the per-frame updates
					/// pass ids instead of hashing names.
					/// </summary>
					private static readonly int IdDeep = Shader.PropertyToID("_BaseColor");
					private static readonly int IdFog = Shader.PropertyToID("_FogColor");
					private static readonly int IdRim = Shader.PropertyToID("_RimColor");
					private static readonly int IdRune = Shader.PropertyToID("_RuneColor");
					private static readonly int IdBase = Shader.PropertyToID("_BaseOpacity");
					private static readonly int IdRimS = Shader.PropertyToID("_RimStrength");
					private static readonly int IdRuneS = Shader.PropertyToID("_RuneStrength");
					/// <summary>
					/// One block serves every Shell; LateUpdate clears it before filling, so no
					/// shell inherits another shell's values.
					/// </summary>
					private static readonly MaterialPropertyBlock skinBlock = new MaterialPropertyBlock();
					/// <summary>
					/// The time Retire was called, or -1 while the shell is live; Retire and
					/// LateUpdate both test it with &gt;= 0.
					/// </summary>
					private float gone = -1f;

					/// <summary>
					/// Builds the object, its optional sphere and its glints, and counts it in
					/// Live. It returns null, without counting, when the character is null or
					/// neither material exists.
					/// </summary>
					internal static Shell Put(Character on)
					{
						if (on == null) return null;
						Material m = Dome();
						if (m == null && MoteMat() == null) return null;
						GameObject o = new GameObject("PT_StrikesPrism");
						o.transform.position = on.GetCenterPoint();
						Shell s = o.AddComponent<Shell>();
						s.on = on;
						s.born = Time.time;
						// A random start on the hue wheel, so shells made together do not cycle in
						// step.
						s.phase = UnityEngine.Random.value;
						// Floor 1.4m: a child gets a lit volume too.
						s.across = Mathf.Clamp(Mathf.Max(on.GetHeight() * 1.25f, on.GetRadius() * 3f), 1.4f, 12f) * 1.08f;
						// The width set above takes the larger of 1.25 x height and 3 x radius,
						// clamps it to 1.4–12 and adds 8%. Height 2 and radius 0.5 give 2.5, then
						// 2.7. Height 0.8 and radius 0.3 give 1.0, raised to 1.4, then 1.512.
						if (m != null) {
							GameObject sk = new GameObject("skin");
							sk.transform.SetParent(o.transform, false);
							sk.AddComponent<MeshFilter>().sharedMesh = RarityMods3.Bubble.Sphere();
							s.skin = sk.AddComponent<MeshRenderer>();
							s.skin.sharedMaterial = m;
							s.skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
							s.skin.receiveShadows = false;
							// The sphere starts at zero scale, so nothing shows full size before
							// the first LateUpdate sets the grown-in scale.
							sk.transform.localScale = Vector3.zero;
						}
						s.glints = Motes(o.transform, "glints", 64, 0.25f, 0.55f, 0.07f, 0.2f, Color.white, Color.white);
						if (s.glints != null) {
							Around(s.glints, s.across * .5f, true);
							var em = s.glints.emission;
							// Emission grows with size: an across of 2.7 gives 5 + 8.1 = 13.1
							// motes per second.
							em.rateOverTime = 5f + s.across * 3f;
							s.glints.Play();
						}
						// Live counts Shell components. Only Put adds one and OnDestroy
						// decrements, so the two stay paired.
						Live++;
						return s;
					}

					/// <summary>Wind down: stop emitting and let the live motes finish.</summary>
					internal void Retire()
					{
						// A second Retire keeps the first time, so the wind-down never restarts.
						if (gone >= 0f) return;
						gone = Time.time;
						if (glints != null) {
							var em = glints.emission;
							em.rateOverTime = 0f;
						}
					}

					/// <summary>Grows in, holds, winds down after Retire, and cycles its hue.</summary>
					private void LateUpdate()
					{
						// f is the grow-in fraction, rising from 0 to 1 over the 0.25 s after
						// birth.
						float f = Mathf.Clamp01((Time.time - born) / .25f);
						if (gone >= 0f) f = 1f - (Time.time - gone) / .22f; // quicker than it came
						// After Retire, f falls by 1 every 0.22 s. It reaches 0 at 0.22 s and -3
						// at 0.88 s, leaving time for motes already emitted to finish. A lost
						// target destroys the object at once.
						if (on == null || f <= -3f) { Destroy(gameObject); return; }
						// The clamp comes after the destroy test, which needs the unclamped
						// negative value.
						f = Mathf.Clamp01(f);
						transform.position = on.GetCenterPoint();
						float glow = ModGlow.Of(transform.position, GlowKind.Effect, across * .5f, f);
						// The hue wraps every 1/0.21 s, about 4.8 s, shifted by phase.
						float hue = Mathf.Repeat(Time.time * .21f + phase, 1f);
						if (glints != null) {
							var main = glints.main;
							// Each glint takes a colour between the hue and the hue 0.4 further
							// round, each passed through ModGlow.Blend with the glow at this spot.
							main.startColor = new ParticleSystem.MinMaxGradient(
								ModGlow.Blend(Color.HSVToRGB(hue, .5f, 1f), glow), ModGlow.Blend(Color.HSVToRGB(Mathf.Repeat(hue + .4f, 1f), .5f, 1f), glow));
						}
						// Without a sphere, only the glints follow the character.
						if (skin == null) return;
						// Scale runs from 0.7 to 1.0 of across as f rises, and back to 0.7 on
						// wind-down. The sphere still vanishes because the opacity and strengths
						// below are multiplied by f and reach zero.
						skin.transform.localScale = Vector3.one * across * (.7f + .3f * f);
						skin.transform.Rotate(Vector3.up, 24f * Time.deltaTime);
						// The rim, rune, deep and fog colours sit at hue offsets 0, 0.33, 0.5 and
						// 0.66, so the four layers never share a hue.
						Color rim = ModGlow.Dim(Color.HSVToRGB(hue, .7f, 1f), glow);
						Color rune = ModGlow.Dim(Color.HSVToRGB(Mathf.Repeat(hue + .33f, 1f), .55f, 1f), glow);
						Color fog = ModGlow.Dim(Color.HSVToRGB(Mathf.Repeat(hue + .66f, 1f), .75f, .6f), glow);
						Color deep = ModGlow.Dim(Color.HSVToRGB(Mathf.Repeat(hue + .5f, 1f), .6f, .16f), glow);
						// Base opacity stays faint at 3% of the glow opacity and, like both
						// strengths, scales with f.
						float a = .03f * ModGlow.Opacity(glow) * f;
						skinBlock.Clear();
						skinBlock.SetColor(IdRim, rim);
						skinBlock.SetColor(IdRune, rune);
						skinBlock.SetColor(IdFog, fog);
						skinBlock.SetColor(IdDeep, deep);
						skinBlock.SetFloat(IdBase, a);
						skinBlock.SetFloat(IdRimS, .95f * ModGlow.Opacity(glow) * f);
						skinBlock.SetFloat(IdRuneS, .9f * glow * f);
						skin.SetPropertyBlock(skinBlock);
					}

					private void OnDestroy() { Live--; }
				}

				/// <summary>
				/// A one-shot effect object. Put builds it, Update emits along the strands, and the
				/// object destroys itself 1.37 s after birth.
				/// </summary>
				internal sealed class Stream : MonoBehaviour
				{
					/// <summary>
					/// Flight is one strand's travel time. Lag delays each later strand, so strand
					/// 2 starts at 0.22 s and lands at 0.77 s.
					/// </summary>
					private const float Flight = .55f;
					private const float Lag = .11f;
					private const int Strands = 3;
					/// <summary>
					/// The last emitted point of each strand, from which the next fill starts.
					/// </summary>
					private readonly Vector3[] last = new Vector3[Strands];
					private Vector3 from, end, side;
					private Character to;
					private float born;
					private ParticleSystem motes;
					/// <summary>
					/// Set when the first strand lands. After that the end point is frozen and the
					/// arrival effects have played.
					/// </summary>
					private bool gulped;
					private static readonly Color Blood = new Color(1f, .14f, .07f);
					private static readonly Color Gold = new Color(1f, .72f, .28f);

					internal static void Put(Vector3 from, Character to)
					{
						// Nothing is drawn on a headless instance or while CreatureRarity is not
						// working.
						if (Env.Headless || !CreatureRarity.Working) return;
						// Without a target, the effect is only a short blood-coloured flash at the
						// start point.
						if (to == null) {
							Looks.Flash(from, 1.1f, Blood, .3f);
							return;
						}
						GameObject o = new GameObject("PT_StrikesDevour");
						o.transform.position = from;
						// The motes melt down along the way instead of vanishing.
						ParticleSystem ps = Motes(o.transform, "meal",
							400, .3f, .5f, .08f, .2f, Blood, Gold);
						// If no particle system could be made, the empty object is removed and
						// nothing else happens.
						if (ps == null) { Destroy(o); return; }
						var so = ps.sizeOverLifetime;
						so.enabled = true;
						// Each mote shrinks linearly to 15% of its start size over its life.
						so.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, .15f));
						ps.Play();
						Stream s = o.AddComponent<Stream>();
						s.from = from;
						s.to = to;
						s.end = to.GetCenterPoint();
						s.born = Time.time;
						s.motes = ps;
						Vector3 flat = s.end - from;
						flat.y = 0f;
						// side is the flight's horizontal perpendicular. When the target is within
						// 0.1 m horizontally the cross product would be degenerate, so world right
						// is used instead.
						s.side = flat.sqrMagnitude > 0.01f
							? Vector3.Cross(Vector3.up, flat.normalized) : Vector3.right;
						// Seeding every strand with the start point makes the first fill run out
						// from the start.
						for (int i = 0; i < Strands; i++) s.last[i] = from;
					}

					/// <summary>
					/// Where strand `strand` is at u: a curve from start to end, lifted into an
					/// arc that peaks mid-flight (lift by distance), with a coil that fades at
					/// both ends, spread by strand so there is never one bright line.
					/// </summary>
					private Vector3 Path(float u, int strand)
					{
						// A quadratic Bezier through a control point raised 0.5 m plus 18% of the
						// distance. The curve's midpoint sits half that lift above the chord, so a
						// 10 m flight gives a 2.3 m control lift and a 1.15 m peak.
						Vector3 arc = (from + end) * .5f + Vector3.up * (.5f + Vector3.Distance(from, end) * .18f);
						Vector3 chord = Vector3.Lerp(Vector3.Lerp(from, arc, u), Vector3.Lerp(arc, end, u), u);
						float taper = Mathf.Sin(u * Mathf.PI); // zero at both ends
						// The coil turns 9 radians over the flight. Strands are offset by 2.09
						// rad, about a third of a turn, so the three sit evenly around the chord.
						float a = u * 9f + strand * 2.09f;
						return chord + (side * Mathf.Cos(a) + Vector3.up * Mathf.Sin(a)) * (.22f * taper);
					}

					private void Update()
					{
						// Re-read the chest as it comes: the curl converges on where the body is.
						float t = Time.time - born;
						if (to != null && !gulped) end = to.GetCenterPoint();
						// Glow is sampled once per frame at the midpoint between start and end.
						float glow = ModGlow.Of(Vector3.Lerp(from, end, .5f), GlowKind.Effect, 1f, 0f);
						for (int i = 0; i < Strands; i++) {
							// u is this strand's progress. Below 0 the strand has not started,
							// above 1 it has landed, and either way it emits nothing.
							float u = (t - i * Lag) / Flight;
							if (u < 0f || u > 1f) continue;
							Vector3 p = Path(u, i);
							// Strand 0 is pure blood; strands 1 and 2 move 35% and 70% toward
							// gold.
							Color c = ModGlow.Blend(Color.Lerp(Blood, Gold, (i / (float)(Strands - 1)) * .7f), glow);
							// Fill between steps so a tendril reads as a track, not beads.
							for (int k = 1; k <= 3; k++) motes.Emit(new ParticleSystem.EmitParams() {
								position = Vector3.Lerp(last[i], p, k / 3f),
								startColor = c, startSize = UnityEngine.Random.Range(.1f, .22f),
								startLifetime = UnityEngine.Random.Range(.3f, .5f),
								velocity = Vector3.zero}, 1);
							last[i] = p;
						}
						// Arrival fires once, when the first strand's flight ends; end stops
						// tracking the target from then on.
						if (!gulped && t >= Flight) {
							gulped = true;
							RarityMods2.Vfx.Sized(end, 1.2f, "vfx_Potion_health_medium", "vfx_HealthUpgrade",
								"vfx_spawn_small");
							RarityMods2.Vfx.Sound(end, "sfx_drink", "sfx_eat");
							RarityMods2.Vfx.Sound(end, "sfx_greydwarf_shaman_heal", "sfx_dverger_heal_finish");
							Looks.Flash(end, 1.6f, Gold, .3f);
						}
						// The last strand lands at 0.77 s and its motes live at most 0.5 s, so all
						// have faded by 1.27 s, before the object goes.
						if (t >= 1.37f) Destroy(gameObject);
					}
				}
			}

			private struct Quota
			{
				public float Since;
				public int Count;
			}
		}

		public static class Swarm
		{
			public const string Id = "PT_SwarmMosquito";
			public const string Donor = "Deathsquito";
			private const string FactionKey = "pt.m4.swarm.faction";
			private static GameObject prefab;
			/// <summary>
			/// The stable hash of Id, matched against the ZDO prefab hash, so only the made copy
			/// counts and ordinary Deathsquitos do not.
			/// </summary>
			private static readonly int hash = Id.GetStableHashCode();

			internal static readonly RarityFusion.Fuse[] BuiltHere = { RarityFusion.Fuse.Swarmlord };
			internal static readonly Tunables.Knob[] Knobs = {
				new Tunables.Knob("swarmlord.count", Stat.Thorns,
					"Enemy Swarmlord: tamed mosquitoes it keeps besides its escort (in a Halls room no more than the escort's own limit there)",
					3f, false, null)
			};

			public static bool IsMosquito(Character c)
			{
				return c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetPrefab() == hash;
			}

			internal static bool Is(Character leader)
			{
				return leader != null && RarityFusion.Has(leader, RarityFusion.Fuse.Swarmlord);
			}

			/// <summary>How many tamed mosquitoes the leader keeps; in a Halls room capped by the escort limit there.</summary>
			internal static int Extra(Character leader, bool halls)
			{
				if (!Is(leader)) return 0;
				// Negative settings count as zero. In Halls the escort limit caps the result, so a
				// count of 3 with a limit of 2 keeps 2.
				int n = Mathf.Max(0, Mathf.RoundToInt(Tunables.Of("swarmlord.count")));
				if (!halls) return n;
				return Mathf.Min(n, Mathf.RoundToInt(ModifierTuning.LeadCountHalls.Value));
			}

			internal static int MosquitoesOf(Character leader)
			{
				ZDOID id = leader.GetZDOID();
				int n = 0;
				// Scans every loaded character on each call, counting live mosquitoes whose master
				// is this leader's ZDOID.
				foreach (Character c in Character.GetAllCharacters())
					if (c != null && !c.IsDead() && IsMosquito(c) && RarityMods3.ForPacks.MasterOf(c) == id) n++;
				return n;
			}

			/// <summary>The mosquito prefab to spawn for the leader, or null when it has its full count.</summary>
			internal static GameObject Calls(Character leader, bool halls)
			{
				if (prefab == null) return null;
				int want = Extra(leader, halls);
				// The prefab keeps being returned while fewer are alive than wanted: with 3 wanted
				// and 2 alive, it still returns one.
				if (want <= 0 || MosquitoesOf(leader) >= want) return null;
				return prefab;
			}

			internal static void Mark(Character leader, ZDO zdo)
			{
				// Written on the spawned ZDO, so every instance of that mosquito can read the
				// leader's faction back in Side.
				zdo.Set(FactionKey, (int)leader.m_faction);
			}

			/// <summary>Takes the faction written by Mark, if any.</summary>
			internal static void Side(Character c)
			{
				ZDO zdo = c != null && c.m_nview != null && c.m_nview.IsValid() ? c.m_nview.GetZDO() : null;
				// -1 marks an unmarked ZDO, which keeps the prefab's own faction.
				int f = zdo != null ? zdo.GetInt(FactionKey, -1) : -1;
				if (f >= 0) c.m_faction = (Character.Faction)f;
			}

			private static float Shrink(ZNetScene scene, GameObject source)
			{
				GameObject first = scene.GetPrefab("PT_FirstSwarmMosquito");
				// Copies the scale ratio of an existing PT_FirstSwarmMosquito prefab when one is
				// found, and falls back to one third; the > 0 test guards the division.
				if (first != null && source.transform.localScale.x > 0f)
					return first.transform.localScale.x / source.transform.localScale.x;
				return 1f / 3f;
			}

			private static GameObject Make(ZNetScene scene)
			{
				GameObject donor = scene.GetPrefab(Donor);
				if (donor == null || donor.GetComponent<Character>() == null) {
					Plugin.Log?.LogWarning("[Swarmlord] no Deathsquito");
					return null;
				}
				GameObject holder = new GameObject("PT_SwarmMosquito_Template");
				// The inactive, persistent holder keeps the copy's components from running and
				// survives scene loads, so the copy serves as a template.
				holder.SetActive(false);
				UnityEngine.Object.DontDestroyOnLoad(holder);
				GameObject copy = UnityEngine.Object.Instantiate(donor, holder.transform, false);
				copy.name = Id;
				EnemyDifficulty.Kin(Id, Donor);
				float scale = Shrink(scene, donor);
				copy.transform.localScale = donor.transform.localScale * scale;
				foreach (CapsuleCollider col in copy.GetComponentsInChildren<CapsuleCollider>(true)) {
					// Colliders grow 1.5x in local units. With the default one-third shrink they
					// end at half the donor's world size.
					col.radius = col.radius * 1.5f;
					col.height = col.height * 1.5f;
				}
				ZSyncTransform sync = copy.GetComponent<ZSyncTransform>();
				// Turns on scale syncing for the shrunk copy, where the donor has a
				// ZSyncTransform.
				if (sync != null) sync.m_syncScale = true;
				Character ch = copy.GetComponent<Character>();
				ch.m_name = L.Id("creature.PT_SwarmMosquito.name", "Tamed Mosquito");
				ch.m_boss = false;
				MonsterAI ai = copy.GetComponent<MonsterAI>();
				// Tamed mosquitoes do not despawn by day.
				if (ai != null) ai.m_despawnInDay = false;
				foreach (CharacterDrop drop in copy.GetComponentsInChildren<CharacterDrop>(true))
					UnityEngine.Object.DestroyImmediate(drop);
				// Tamed applies the faction written by Mark when the mosquito starts.
				copy.AddComponent<Tamed>();
				Plugin.Log?.LogInfo($"[Swarmlord] {Id} made from {Donor}, size x{scale:0.###}");
				return copy;
			}

			private sealed class Tamed : MonoBehaviour
			{
				private void Start()
				{
					Side(GetComponent<Character>());
				}
			}

			[HarmonyPatch(typeof(ZNetScene), "Awake")]
			private static class Register
			{
				/// <summary>
				/// Very low priority runs this postfix after others on ZNetScene.Awake.
				/// </summary>
				[HarmonyPriority(Priority.VeryLow)]
				private static void Postfix(ZNetScene __instance)
				{
					try {
						// The clone is built once and kept, and later Awake calls only register it
						// again. A failure is logged and leaves prefab null, so Calls returns null
						// and the next Awake tries again.
						if (prefab == null) prefab = Make(__instance);
						if (prefab != null) Content.Prefab(prefab);
					} catch (Exception e) {
						Plugin.Log?.LogWarning("[Swarmlord] mosquito: " + e.Message);
					}
				}
			}
		}
	}
}
