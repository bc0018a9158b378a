/*
 * Gives fused rare enemies fire and shock traits. Pyreheart heat is stored on the creature's ZDO
 * as swallowed damage over max health, and is shown through its shell and an ember particle aura.
 * Volcanic shell bursts throw stones, and Cinderburst deaths go through Cinder. Barrage and Arcing
 * hook into attack start and damage. A stone flies on a parabola, and when it lands it spawns fire
 * effects, camera shake and a painted burning patch. One persistent Host object runs the per-frame
 * ticks in a fixed order while Harmony patches feed it from game events, and every static list and
 * cache is cleared when ZNetScene is destroyed.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree
{
	public static partial class RarityMods4
	{
		public static partial class Fire
		{
			/// <summary>
			/// The seven fuses whose behaviour is built in this class.
			/// </summary>
			internal readonly static RarityFusion.Fuse[] BuiltHere = { RarityFusion.Fuse.Cinderburst, RarityFusion.Fuse.Volcanic, RarityFusion.Fuse.Pyreheart, RarityFusion.Fuse.Plaguebearer, RarityFusion.Fuse.Blightwalker, RarityFusion.Fuse.Barrage, RarityFusion.Fuse.Arcing };
			/// <summary>
			/// Each knob takes a key, a stat, a description, a default, a flag and a unit. The flag
			/// is true exactly for the share-type knobs, whose values are fractions of a blow or of
			/// health. The stone knobs are shared by every fuse that throws stones. The default
			/// landing ring runs from 4 m to 10 m.
			/// </summary>
			internal readonly static Tunables.Knob[] Knobs =
			{
				new Tunables.Knob("stones.flight", Stat.Thorns, "Enemy magma stones: seconds a stone flies (each next stone of one throw lands a little later)", 1.60f, false, "s"),
				new Tunables.Knob("stones.warn", Stat.Thorns, "Enemy magma stones: the least seconds the landing spot burns on the ground before the stone hits", 1.00f, false, "s"),
				new Tunables.Knob("stones.near", Stat.Thorns, "Enemy magma stones: the nearest a stone lands", 4f, false, "m"),
				new Tunables.Knob("stones.far", Stat.Thorns, "Enemy magma stones: the farthest a stone lands", 10f, false, "m"),
				new Tunables.Knob("stones.reach", Stat.Thorns, "Enemy magma stones: radius of the burst where a stone lands", 2f, false, "m"),
				new Tunables.Knob("stones.height", Stat.Thorns, "Enemy magma stones: how high the arc of a stone rises", 6f, false, "m"),
				new Tunables.Knob("stones.air", Stat.Thorns, "Enemy magma stones: the most stones in the air near one place at once", 12f, false, ""),
				new Tunables.Knob("cinderburst.stones.min", Stat.Thorns, "Enemy Cinderburst: the fewest stones its burst throws", 4f, false, ""),
				new Tunables.Knob("cinderburst.stones.max", Stat.Thorns, "Enemy Cinderburst: the most stones its burst throws", 6f, false, ""),
				new Tunables.Knob("cinderburst.share", Stat.Thorns, "Enemy Cinderburst: damage of one stone as a share of its own blow, as fire", 0.50f, true, ""),
				new Tunables.Knob("volcanic.stones", Stat.Thorns, "Enemy Volcanic: stones the burst of its magma shell throws", 4f, false, ""),
				new Tunables.Knob("volcanic.share", Stat.Thorns, "Enemy Volcanic: damage of one stone as a share of its own blow, as fire", 0.50f, true, ""),
				new Tunables.Knob("pyreheart.stones", Stat.Thorns, "Enemy Pyreheart: the most stones its death throws, when its magma is full", 10f, false, ""),
				new Tunables.Knob("pyreheart.full", Stat.Thorns, "Enemy Pyreheart: swallowed damage, as a share of its health, at which its magma counts as full", 0.60f, true, ""),
				new Tunables.Knob("pyreheart.spill", Stat.Thorns, "Enemy Pyreheart: share of the count a burst of its shell spills", 0.75f, true, ""),
				new Tunables.Knob("pyreheart.burn", Stat.Thorns, "Enemy Pyreheart: seconds the ground burns where a stone landed", 5f, false, "s"),
				new Tunables.Knob("pyreheart.burn.share", Stat.Thorns, "Enemy Pyreheart: damage of the burning ground each second, as a share of its own blow", 0.15f, true, ""),
				new Tunables.Knob("plaguebearer.step", Stat.Thorns, "Enemy Plaguebearer: metres it walks between two pools of its trail", 4f, false, "m"),
				new Tunables.Knob("plaguebearer.reach", Stat.Thorns, "Enemy Plaguebearer: radius of a pool of its trail", 2f, false, "m"),
				new Tunables.Knob("plaguebearer.life", Stat.Thorns, "Enemy Plaguebearer: seconds a pool of its trail stays", 6f, false, "s"),
				new Tunables.Knob("plaguebearer.share", Stat.Thorns, "Enemy Plaguebearer: damage of a trail pool each second, as a share of its own blow", 0.18f, true, ""),
				new Tunables.Knob("plaguebearer.pools", Stat.Thorns, "Enemy Plaguebearer: the most pools of its trail alive at once", 5f, false, ""),
				new Tunables.Knob("blightwalker.step", Stat.Thorns, "Enemy Blightwalker: metres it walks before its cloud settles into the next pool", 4f, false, "m"),
				new Tunables.Knob("blightwalker.reach", Stat.Thorns, "Enemy Blightwalker: radius of a settled pool", 2.5f, false, "m"),
				new Tunables.Knob("blightwalker.life", Stat.Thorns, "Enemy Blightwalker: seconds a settled pool stays", 6f, false, "s"),
				new Tunables.Knob("blightwalker.share", Stat.Thorns, "Enemy Blightwalker: damage of a settled pool each second, as a share of its own blow", 0.12f, true, ""),
				new Tunables.Knob("blightwalker.pools", Stat.Thorns, "Enemy Blightwalker: the most settled pools alive at once", 5f, false, ""),
				new Tunables.Knob("barrage.hop", Stat.Thorns, "Enemy Barrage: metres further a bounced shot comes down", 6f, false, "m"),
				new Tunables.Knob("barrage.warn", Stat.Thorns, "Enemy Barrage: seconds its aim glows from the start of the attack", 1.20f, false, "s"),
				new Tunables.Knob("arcing.reach", Stat.Thorns, "Enemy Arcing: how many times further than Ricochet its lightning jumps", 2.00f, false, "x"),
				new Tunables.Knob("arcing.speed", Stat.Thorns, "Enemy Arcing: speed of the lightning jump", 45f, false, "m/s")
			};

			private readonly static Dictionary<long, Quota> quotas = new Dictionary<long, Quota>();
			internal readonly static int[] Heard = new int[6];

			private readonly static List<Character> near = new List<Character>();

			/// <summary>
			/// The same two effect names in reverse order from SettleFx, so a splash and a settle
			/// lead with different effects.
			/// </summary>
			private readonly static string[] SplashFx = { "vfx_blob_attack", "vfx_Poison" };

			private readonly static string[] SettleFx = { "vfx_Poison", "vfx_blob_attack" };

			private readonly static List<Zone> zones = new List<Zone>();

			private readonly static Dictionary<Character, Trail> trails = new Dictionary<Character, Trail>();
			private readonly static List<Character> forgotten = new List<Character>();
			/// <summary>
			/// Both key lists use the same order (step, pools, reach, life, share), so code that
			/// indexes one can treat the other alike.
			/// </summary>
			private readonly static string[] PlagueKnobs = { "plaguebearer.step", "plaguebearer.pools", "plaguebearer.reach", "plaguebearer.life", "plaguebearer.share" };
			private readonly static string[] BlightKnobs = { "blightwalker.step", "blightwalker.pools", "blightwalker.reach", "blightwalker.life", "blightwalker.share" };

			private readonly static string[] AimFx = { "fx_charred_firestaff_chargeup", "fx_DvergerMage_Fire_start", "fx_lightningstaff_charge" };
			/// <summary>
			/// Colours for drawn lightning, given as Vector4 and converted to Color. The edge is
			/// bluer than the core and slightly transparent at alpha 0.85.
			/// </summary>
			private readonly static Color BoltCore = new Vector4(0.9f, 0.88f, 1f, 1f);
			private readonly static Color BoltEdge = new Vector4(0.62f, 0.56f, 1f, 0.85f);
			private readonly static List<Flicker> arcs = new List<Flicker>();

			/// <summary>
			/// One drawn lightning segment, from From to To, stamped with the time At.
			/// </summary>
			private partial struct Flicker
			{
				public float At;
			}
			private readonly static string[] StoneDonors = { "projectile_meteor", "Imp_fireball_projectile" };
			internal readonly static List<Stone> Flying = new List<Stone>();
			private readonly static List<Throwing> throws = new List<Throwing>();
			private readonly static List<Landing> landings = new List<Landing>();
			private readonly static List<Vector3> spots = new List<Vector3>();
			internal readonly static List<Vector3> LastSpots = new List<Vector3>();
			/// <summary>
			/// Key of the Pyreheart heat float on the ZDO. GetStableHashCode gives the same key on
			/// every peer, so all of them read the same value.
			/// </summary>
			internal readonly static int PyreKey = "pt.m4.pyre".GetStableHashCode();
			private readonly static Dictionary<int, Pyre> pyres = new Dictionary<int, Pyre>();

			internal enum Cue
			{
				Stone = 1,
				Arc = 2,
				Pool = 3,
				Aim = 4,
				Bounce = 5
			}

			/// <summary>
			/// Returns heat as the stored swallowed share divided by the "pyreheart.full" share,
			/// clamped to 0..1. The divisor is floored at 0.01 so a zero setting can't divide by
			/// zero. Example: a stored 0.3 with full at 0.6 gives 0.5. A missing or invalid net
			/// view gives 0.
			/// </summary>
			internal static float Heat(Character c)
			{
				ZNetView nview = c != null ? c.m_nview : null;
				if (nview == null || !nview.IsValid())
					return 0f;
				return Mathf.Clamp01(nview.GetZDO().GetFloat(PyreKey, 0f) / Mathf.Max(0.01f, Tunables.Of("pyreheart.full")));
			}

			/// <summary>
			/// Adds the damage taken, as a share of max health, to the stored heat. The health is
			/// floored at 1. Example: 50 damage on a 200-health creature adds 0.25. The total is
			/// capped at 4 so repeated hits can't grow it without bound. It only runs for fused
			/// Pyreheart creatures with positive damage.
			/// </summary>
			internal static void Swallowed(Character c, float took)
			{
				if (took <= 0f || !Fused(c) || !Has(c, RarityFusion.Fuse.Pyreheart))
					return;
				ZDO zdo = c.m_nview.GetZDO();
				zdo.Set(PyreKey, Mathf.Min(4f, zdo.GetFloat(PyreKey, 0f) + took / Mathf.Max(1f, c.GetMaxHealth())));
			}

			/// <summary>
			/// When a magma shell bursts, a Volcanic creature throws stones whose fire damage is
			/// its attack power times "volcanic.share". A Pyreheart creature keeps only (1 - spill)
			/// of its heat. Example: with spill 0.75, a stored 0.6 drops to 0.15.
			/// </summary>
			internal static void MagmaBurst(Character c)
			{
				if (!Fused(c))
					return;
				if (Has(c, RarityFusion.Fuse.Volcanic))
					Throw(c.transform.position, Mathf.RoundToInt(Tunables.Of("volcanic.stones")), new HitData.DamageTypes { m_fire = RarityMods2.AttackPower(c) * Tunables.Of("volcanic.share") }, RarityMods2.Side.Of(c), c.InInterior(), 0f, 0f);
				if (Has(c, RarityFusion.Fuse.Pyreheart))
				{
					ZDO zdo = c.m_nview.GetZDO();
					zdo.Set(PyreKey, zdo.GetFloat(PyreKey, 0f) * (1f - Mathf.Clamp01(Tunables.Of("pyreheart.spill"))));
				}
			}

			/// <summary>
			/// Drives the shell and aura look every time it is called, but reads heat only twice a
			/// second through a per-instance Pyre cache. A cache entry is created only for
			/// creatures whose "pt.crfuse" long is nonzero. Others return early and are checked
			/// again on the next call.
			/// </summary>
			internal static void MagmaLook(Character c, ZDO zdo, RarityMods3.Bubble shell)
			{
				if (c == null || shell == null)
					return;
				int key = c.GetInstanceID();
				Pyre look;
				if (!pyres.TryGetValue(key, out look))
				{
					if (zdo.GetLong("pt.crfuse", 0L) == 0L)
						return;
					pyres[key] = look = new Pyre();
				}
				if (Time.time >= look.NextLook)
				{
					look.NextLook = Time.time + 0.5f;
					look.On = Has(c, RarityFusion.Fuse.Pyreheart);
					look.Heat = look.On ? Heat(c) : 0f;
				}
				// Brightness is 0.9 times heat. The swell is added on top of whatever the shell
				// already holds. Warnings switch on from half heat.
				shell.Bright = look.On ? 0.9f * look.Heat : 0f;
				if (!look.On)
					return;
				shell.Swell += 0.2f * look.Heat;
				if (look.Heat >= 0.5f)
					shell.Warns = true;
				// The aura is created once heat passes 0.05. After that it is fed every call,
				// because PyreAura fades to zero when it isn't Set for a second.
				if (look.Aura == null && look.Heat > 0.05f)
					look.Aura = PyreAura.Put(c);
				if (look.Aura != null)
					look.Aura.Set(look.Heat);
			}

			/* The ember material is taken from a fire effect the game ships; failing that, an additive
			 * particle shader with a round falloff dot is built instead. */
			private static Material EmberMaterial()
			{
				// The result is cached. emberAsked is set before the search, so a failed search is
				// not repeated until SceneEnd resets it. With no scene, or when headless, it
				// returns null without setting the flag, so it can try again later.
				if (emberMaterial != null || emberAsked)
					return emberMaterial;
				if (ZNetScene.instance == null || Env.Headless)
					return null;
				emberAsked = true;
				string[] prefabs = { "Fire", "fx_CinderFire_Burn" };
				string[] systems = { "sparcs (1)", "Sparks" };
				// prefabs[i] is paired with systems[i]: only the named particle child of each
				// prefab is taken, and the loop stops at the first material found.
				for (int i = 0; i < prefabs.Length && emberMaterial == null; i++)
				{
					GameObject prefab = WaveFx.Resolve(prefabs[i]);
					if (prefab == null)
						continue;
					foreach (ParticleSystem p in prefab.GetComponentsInChildren<ParticleSystem>(true))
					{
						if (p.name != systems[i])
							continue;
						ParticleSystemRenderer r = p.GetComponent<ParticleSystemRenderer>();
						if (r != null && r.sharedMaterial != null)
						{
							emberMaterial = r.sharedMaterial;
							break;
						}
					}
				}
				if (emberMaterial == null)
				{
					Shader shader = GameShaders.Find(new[] { "Legacy Shaders/Particles/Additive", "Sprites/Default" });
					if (shader != null)
						emberMaterial = new Material(shader) { name = "PT_FusionEmber", mainTexture = Dot() };
				}
				return emberMaterial;
			}

			/// <summary>
			/// Builds a 32x32 white texture whose alpha falls off with the square of (1 - distance
			/// from centre). Each pixel centre is mapped to -1..1. Example: a distance of 0.5 gives
			/// alpha 0.25, stored as byte 63. The corners lie past distance 1 and get alpha 0.
			/// </summary>
			private static Texture2D Dot()
			{
				Texture2D tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "PT_FusionEmber" };
				Color32[] pixels = new Color32[32 * 32];
				for (int y = 0; y < 32; y++)
				{
					for (int x = 0; x < 32; x++)
					{
						float dx = (x + 0.5f) / 32f * 2f - 1f;
						float dy = (y + 0.5f) / 32f * 2f - 1f;
						float alpha = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
						alpha *= alpha;
						pixels[y * 32 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
					}
				}
				tex.SetPixels32(pixels);
				tex.Apply(false);
				return tex;
			}

			/// <summary>
			/// Creates a standalone burning patch and returns null when nothing is drawn or at most
			/// 0.3 s of life remains. Born is set back by elapsed, so a late patch starts partway
			/// through its life. The object is destroyed 0.5 s after its remaining life runs out.
			/// </summary>
			internal static GroundPatch Paint(GroundType type, Vector3 at, float radius, float life, float elapsed)
			{
				if (!Drawn || life - elapsed <= 0.3f)
					return null;
				GameObject obj = new GameObject("PT_FusionGround");
				obj.transform.position = at;
				GroundPatch patch = obj.AddComponent<GroundPatch>();
				GroundEffects.Unregister(patch);
				patch.Painted = true;
				patch.Born = GroundEffects.Now - elapsed;
				patch.Life = life;
				patch.Radius = radius;
				// A sequence number taken from the position. Example: x 1, z 2 gives 31*7919 + 34
				// = 245523.
				patch.Seq = Mathf.RoundToInt(at.x * 31f) * 7919L + Mathf.RoundToInt(at.z * 17f);
				patch.Layers[0] = new GroundLayer { Type = type, Dps = 1f };
				patch.LayerCount = 1;
				patch.TypeMask = GroundEffects.Bit(type);
				UnityEngine.Object.Destroy(obj, life - elapsed + 0.5f);
				Painted++;
				LastPainted = patch;
				return patch;
			}

			[HarmonyPatch(typeof(Game), nameof(Game.Start))]
			private static class WorldStart
			{
				/// <summary>
				/// Runs after Game.Start: registration first, then the host that ticks everything.
				/// </summary>
				private static void Postfix()
				{
					Register();
					Host.Ensure();
				}
			}

			/// <summary>
			/// One hidden object that survives scene loads and runs all fire ticks from its Update.
			/// </summary>
			private sealed class Host : MonoBehaviour
			{
				private float nextTrail;
				private int warm;

				public static void Ensure()
				{
					if (host != null)
						return;
					GameObject obj = new GameObject("PT_FusionFire");
					UnityEngine.Object.DontDestroyOnLoad(obj);
					host = obj.AddComponent<Host>();
				}

				private void Update()
				{
					// Ticks only while a ZNetScene exists. Prewarm runs on each of the first six
					// frames. Throws are ticked before stones, and stones before landings, in
					// every frame. Trails are ticked only every 0.5 s.
					if (ZNetScene.instance == null)
						return;
					if (warm < 6)
					{
						warm++;
						Prewarm();
					}
					TickThrows();
					TickStones();
					TickLandings();
					TickZones();
					TickArcs();
					if (Time.time >= nextTrail)
					{
						nextTrail = Time.time + 0.5f;
						TickTrails();
					}
				}

				private void OnDestroy()
				{
					// Clears the static reference only if it still points here, so a newer host is
					// never dropped.
					if (host == this)
						host = null;
				}
			}

			[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
			private static class SceneEnd
			{
				/// <summary>
				/// After the scene ends, stone visuals are destroyed and their warnings released
				/// before every list and cache is emptied. The ember material is also reset, so the
				/// next scene looks it up again.
				/// </summary>
				private static void Postfix()
				{
					rpcOn = null;
					foreach (Stone s in Flying)
						s.Drop();
					Flying.Clear();
					throws.Clear();
					landings.Clear();
					zones.Clear();
					trails.Clear();
					arcs.Clear();
					pyres.Clear();
					emberMaterial = null;
					emberAsked = false;
				}
			}

			/// <summary>
			/// An empty marker component.
			/// </summary>
			private sealed class Bounced : MonoBehaviour
			{
			}
			[HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
			private static class Attack_Start_Barrage
			{
				/// <summary>
				/// Runs after a successful projectile attack by a non-player fused Barrage creature
				/// on its owning peer. It sends an Aim cue from the creature's centre lasting
				/// "barrage.warn" seconds, floored at 0.3. Example: a setting of 0.1 gives 0.3 s.
				/// </summary>
				private static void Postfix(Attack __instance, Humanoid character, bool __result)
				{
					try
					{
						if (!__result || character == null || character is Player || __instance.m_attackType != Attack.AttackType.Projectile || !CreatureRarity.Working || !Fused(character) || !RarityMods2.Owner(character) || !Has(character, RarityFusion.Fuse.Barrage))
							return;
						Send(Cue.Aim, character.GetCenterPoint(), Vector3.zero, Mathf.Max(0.3f, Tunables.Of("barrage.warn")), 0f, 0f, character.GetZDOID());
						Aims++;
					}
					catch (Exception e) { Guard.Report("barrage aim", e); }
				}
			}
			[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
			private static class Character_RPC_Damage_Arcing
			{
				/// <summary>
				/// Priority 1000 places this prefix ahead of prefixes with lower priority, so arcIn
				/// holds the hit's total damage before they change it. landedHit is cleared so the
				/// postfix only sees a hit recorded during this call.
				/// </summary>
				[HarmonyPriority(1000)]
				private static void Prefix(HitData hit)
				{
					if (hit != null)
						arcIn = hit.GetTotalDamage();
					landedHit = null;
				}

				/// <summary>
				/// Shocks the victim only when ApplyDamage recorded this very hit and
				/// IncomingHit.Avoided is false, which means some damage landed. The counters and
				/// last values are written before that check, so avoided or zero hits are still
				/// counted. The finally block clears landedHit even when this throws.
				/// </summary>
				private static void Postfix(Character __instance, HitData hit)
				{
					try
					{
						if (__instance == null || hit == null || !hit.m_ranged || !CreatureRarity.Working || !RarityMods2.Owner(__instance))
							return;
						Character attacker = hit.GetAttacker();
						if (attacker == null || attacker is Player || !Fused(attacker) || !Has(attacker, RarityFusion.Fuse.Arcing))
							return;
						float landed = landedHit == hit && !IncomingHit.Avoided ? landedDamage : 0f;
						ArcHits++;
						if (IncomingHit.Avoided)
							ArcAvoided++;
						ArcVictim = __instance.m_name;
						ArcIn = arcIn;
						ArcLanded = landed;
						ArcOut = hit.GetTotalDamage();
						if (landed <= 0f)
							return;
						if (ShockAilment.Apply(__instance, null, Tunables.Of("shock.base"), Tunables.Of("shock.duration"), -1))
							Shocks++;
					}
					catch (Exception e) { Guard.Report("arcing shock", e); }
					finally { landedHit = null; }
				}
			}
			[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
			private static class Character_ApplyDamage_Arcing
			{
				/// <summary>
				/// Records ranged hits that reach ApplyDamage, together with their total damage at
				/// that point. The RPC_Damage postfix compares against this.
				/// </summary>
				[HarmonyPriority(1000)]
				private static void Prefix(HitData hit)
				{
					if (hit != null && hit.m_ranged)
					{
						landedHit = hit;
						landedDamage = hit.GetTotalDamage();
					}
				}
			}
			/// <summary>
			/// A magma stone in flight: From and To are its ends, Born and Flight its timing, and
			/// Reach, Burn and Height the size of its burst, burn and arc.
			/// </summary>
			internal sealed class Stone
			{
				public Vector3 From;
				public Vector3 To;
				public float Born;
				public float Flight;
				public float Reach;
				public float Burn;
				public float Height;
				internal GameObject Pic;
				private int tries;
				internal GroundTelegraph Warn;
				/// <summary>
				/// Flight progress. It reaches 1 at landing and keeps growing past it. Flight is
				/// floored at 0.05 s.
				/// </summary>
				public float U { get { return (Time.time - Born) / Mathf.Max(0.05f, Flight); } }

				/// <summary>
				/// A point on the arc: a straight line from From to To plus a parabola peaking at
				/// Height when u is 0.5. Example: with Height 6, u 0.25 lifts the point by
				/// 6*4*0.25*0.75 = 4.5.
				/// </summary>
				public Vector3 At(float u)
				{
					u = Mathf.Clamp01(u);
					Vector3 p = Vector3.Lerp(From, To, u);
					p.y += Height * 4f * u * (1f - u);
					return p;
				}

				/// <summary>
				/// Moves the picture along the arc and faces it along a direction sampled 0.02
				/// ahead. Picture is tried on up to 44 frames, then the 45th frame uses Rock. After
				/// that no further attempt is made.
				/// </summary>
				internal void Fly()
				{
					if (!Drawn)
						return;
					float u = U;
					Vector3 at = At(u);
					Vector3 to = At(u + 0.02f) - at;
					if (Pic == null && tries < 45)
					{
						tries++;
						Pic = tries < 45 ? Picture(at) : Rock(at);
					}
					if (Pic == null)
						return;
					Pic.transform.position = at;
					if (to.sqrMagnitude > 1e-6f)
						Pic.transform.rotation = Quaternion.LookRotation(to);
				}

				/// <summary>
				/// Plays the burst, sounds and a camera shake reaching Reach*4 when drawn. The burn
				/// patch is given the time since the planned landing, so a late Land call doesn't
				/// lengthen the burn. The picture's meshes are hidden at once and the object is
				/// destroyed 1.5 s later.
				/// </summary>
				internal void Land()
				{
					Landed++;
					if (Drawn)
					{
						RarityMods2.Vfx.Sized(To, Reach, RarityMods2.BurstFx(RarityMods2.Element.Fire));
						RarityMods2.Vfx.Sound(To, RarityMods2.BurstSound(RarityMods2.Element.Fire));
						RarityMods2.Vfx.Sound(To, "sfx_bomblava_rocks", "sfx_bomblava_crumble", "sfx_rock_destroyed");
						GameCamera gc = GameCamera.instance;
						if (gc != null)
							gc.AddShake(To, Reach * 4f, 0.5f, false);
						if (Burn > 0f)
							Paint(GroundType.Fire, To, Reach, Burn, Mathf.Max(0f, Time.time - Born - Flight));
					}
					if (Pic != null)
					{
						foreach (MeshRenderer m in Pic.GetComponentsInChildren<MeshRenderer>(true))
							m.enabled = false;
						VanillaLook.Cut(Pic, 0f, 0.3f);
						UnityEngine.Object.Destroy(Pic, 1.5f);
						Pic = null;
					}
					Warn = null;
				}

				/// <summary>
				/// Immediate cleanup used when the scene ends: destroys the picture and releases
				/// the ground warning.
				/// </summary>
				internal void Drop()
				{
					if (Pic != null)
						UnityEngine.Object.Destroy(Pic);
					if (Warn != null)
						Warn.Release();
					Pic = null;
					Warn = null;
				}
			}
			private sealed class Zone
			{
				public Vector3 At;
				public float Reach;
				public float Until;
				public float Next;
				public HitData.DamageTypes Bite;
				public RarityMods2.Side Side;
				public Character From;
			}
			private sealed class Trail
			{
				public Vector3 Last;
				public float Walked;
				public float Seen;
			}

			private struct Quota
			{
				public float Since;
				public int Count;
			}
			/// <summary>
			/// The prefix runs before death is processed. Only fused, untamed, non-player creatures
			/// on their owning peer act, and only Cinderburst does something here.
			/// </summary>
			[HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
			private static class Character_OnDeath_Fire
			{
				private static void Prefix(Character __instance)
				{
					try
					{
						if (__instance == null || __instance is Player || !CreatureRarity.Working || !Fused(__instance))
							return;
						if (!RarityMods2.Owner(__instance) || __instance.IsTamed())
							return;
						if (Has(__instance, RarityFusion.Fuse.Cinderburst))
							Cinder(__instance);
					}
					catch (Exception e) { Guard.Report("death: fire fusions", e); }
				}
			}
			/// <summary>
			/// One scheduled stone impact: time, place, radius, damage, side, and the burn length
			/// and strength of the ground it leaves.
			/// </summary>
			private struct Landing
			{
				public float When;
				public Vector3 At;
				public float Reach;
				public HitData.DamageTypes Damage;
				public RarityMods2.Side Side;
				public float Burn;
				public float BurnBite;
			}

			/// <summary>
			/// Cached look state per creature, refreshed every 0.5 s by MagmaLook.
			/// </summary>
			private sealed class Pyre
			{
				public float NextLook;
				public float Heat;
				public bool On;
				public PyreAura Aura;
			}
			/// <summary>
			/// Ember particles that follow a creature and whose rate follows the heat last Set.
			/// </summary>
			internal sealed class PyreAura : MonoBehaviour
			{
				private Character on;
				private ParticleSystem ps;
				private float heat;
				private float setAt;
				/// <summary>
				/// Falls to 0 when Set hasn't been called for more than a second.
				/// </summary>
				public float Heat { get { return Time.time - setAt <= 1f ? heat : 0f; } }

				public static PyreAura Put(Character on)
				{
					Material material = EmberMaterial();
					if (material == null || on == null || Env.Headless)
						return null;
					// The child starts with zero emission and a world simulation space, so embers
					// that are already emitted stay behind as the creature moves.
					GameObject obj = new GameObject("PT_RarityPyre");
					obj.transform.SetParent(on.transform, false);
					ParticleSystem ps = obj.AddComponent<ParticleSystem>();
					ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
					ParticleSystem.MainModule main = ps.main;
					main.loop = true;
					main.playOnAwake = false;
					main.duration = 2f;
					main.startLifetime = new ParticleSystem.MinMaxCurve(0.7f, 1.5f);
					main.startSpeed = new ParticleSystem.MinMaxCurve(0.1f, 0.5f);
					main.startSize = new ParticleSystem.MinMaxCurve(0.05f, 0.13f);
					main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.78f, StoneScale, 1f), new Color(1f, 0.4f, 0.1f, 1f));
					main.gravityModifier = -0.12f;
					main.maxParticles = 90;
					main.simulationSpace = ParticleSystemSimulationSpace.World;
					ParticleSystem.EmissionModule emission = ps.emission;
					emission.rateOverTime = 0f;
					ParticleSystem.ShapeModule shape = ps.shape;
					shape.enabled = true;
					shape.shapeType = ParticleSystemShapeType.Sphere;
					// The sphere radius is 1.1 times the creature radius, clamped to 0.4–3, then
					// divided by the parent's x scale to cancel it. Example: a radius of 1 on a
					// creature scaled 2 gives a local radius of 0.55.
					shape.radius = Mathf.Clamp(on.GetRadius() * 1.1f, 0.4f, 3f) / Mathf.Max(0.01f, on.transform.lossyScale.x);
					ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
					col.enabled = true;
					Gradient g = new Gradient();
					g.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.5f, 0.3f), 1f) }, new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.15f), new GradientAlphaKey(0.8f, PoolRimDim), new GradientAlphaKey(0f, 1f) });
					col.color = new ParticleSystem.MinMaxGradient(g);
					Renderer r = obj.GetComponent<ParticleSystemRenderer>();
					r.sharedMaterial = material;
					r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
					r.receiveShadows = false;
					PyreAura aura = obj.AddComponent<PyreAura>();
					aura.on = on;
					aura.ps = ps;
					ps.Play(true);
					return aura;
				}

				public void Set(float h)
				{
					heat = h;
					setAt = Time.time;
				}

				/// <summary>
				/// Removes itself once the creature or its particle system is gone. It follows the
				/// creature's centre and only touches emission when the wanted heat moves by at
				/// least 0.02. The rate is 6 + 54*heat per second, scaled by ModGlow. Example: heat
				/// 0.5 gives 33 before scaling. Heat of 0.05 or less, death, or an inactive rarity
				/// system gives zero.
				/// </summary>
				private void Update()
				{
					if (on == null || ps == null)
					{
						UnityEngine.Object.Destroy(gameObject);
						return;
					}
					transform.position = on.GetCenterPoint();
					float want = on.IsDead() || !CreatureRarity.Working ? 0f : Heat;
					if (Mathf.Abs(want - shown) < 0.02f)
						return;
					shown = want;
					ParticleSystem.EmissionModule emission = ps.emission;
					emission.rateOverTime = want <= 0.05f ? 0f : (6f + 54f * want) * ModGlow.Of(transform.position, GlowKind.Effect, 1.5f, 1f);
				}

				/// <summary>
				/// Starts at -1 so the first Update always sets the emission.
				/// </summary>
				private float shown = -1f;
			}
		}
	}
}
