// The Monolith's boss attack against the crowd — a spell-circle, not a meter-wide column.
//
// Scattered individual spikes, each planted by its own rune circle, which is how a caster's trap
// reads: a visible area you can see coming and can leave.
//
// Everything is drawn by hand rather than taken from a prefab, so the telegraph is a glow that
// follows the ground under it.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree {

	public static class BossSpikes {
		private const string Rpc = "PT_BossSpikes";

		private static ZRoutedRpc registered;

		public const float Warn = 1.3f;  // How long the circle is visible before "damage".
		public const float Radius = 2.2f;  // Radius of each circle around its landing point.

		// Least distance between two marks.
		private const float Separation = 4.2f;

		[HarmonyPatch(typeof(Player), "OnSpawned")]
		private static class Hook {
			private static void Postfix() { Register(); }
		}

		private static void Register() {
			if (ZRoutedRpc.instance == null || ReferenceEquals(registered, ZRoutedRpc.instance)) return;
			registered = ZRoutedRpc.instance;
			ZRoutedRpc.instance.Register<ZPackage>(Rpc, (_, pkg) => {
				try { Receive(pkg); } catch (System.Exception e) { LogOnce.Say("boss-spikes", "[BossSpikes] " + e.Message, true); }
			});
		}

		/// <summary>
		/// Scatters the marks, then tells every client where they are. Every living player inside
		/// the dome gets a mark under their feet first; the rest are spread across the dome.
		/// </summary>
		public static void Cast(Character boss, Vector3 home, float domeRadius, bool crimson, float damage, int count) {
			Register();
			if (ZRoutedRpc.instance == null || boss == null) return;

			var spots = new List<Vector3>();
			foreach (var p in Player.GetAllPlayers()) {
				if (p == null || p.IsDead()) continue;

				var d = p.transform.position - home; d.y = 0;
				if (d.magnitude >= domeRadius) continue;

				spots.Add(Ground(p.transform.position));
			}

			// Then more marks scattered across the dome, each kept apart from those already placed.
			var rng = new System.Random(System.Environment.TickCount);
			for (var tries = 0; spots.Count < count + 8 && tries < count * 30; tries++) {
				var a = (float) rng.NextDouble() * Mathf.PI * 2;
				var d = Mathf.Sqrt((float) rng.NextDouble()) * domeRadius * 0.92f;
				var at = home + new Vector3(Mathf.Cos(a) * d, 0, Mathf.Sin(a) * d);

				var crowded = false;
				foreach (var o in spots) {
					var gap = o - at; gap.y = 0;
					if (gap.magnitude >= Separation) continue;
					crowded = true;
					break;
				}
				if (crowded) continue;

				spots.Add(Ground(at));

				// Enough once there are as many marks as asked for beyond one per player.
				if (spots.Count >= count + Player.GetAllPlayers().Count) break;
			}

			var pkg = new ZPackage();
			pkg.Write(boss.GetZDOID());
			pkg.Write(crimson);
			pkg.Write(damage);
			pkg.Write(spots.Count);
			foreach (var s in spots) pkg.Write(s);
			ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
		}

		private static Vector3 Ground(Vector3 at) {
			if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out var h)) at.y = h;
			return at;
		}

		private static void Receive(ZPackage pkg) {
			var boss = pkg.ReadZDOID();
			var crimson = pkg.ReadBool();
			var damage = pkg.ReadSingle();
			var n = pkg.ReadInt();
			var spots = new List<Vector3>();
			for (var i = 0; i < n; i++) spots.Add(pkg.ReadVector3());

			// A headless server has nothing to draw and no local player to hit.
			if (Env.Headless) return;

			var go = new GameObject(Rpc);
			go.AddComponent<Cast_>().Begin(boss, crimson, damage, spots);
		}

		private static Color Tone(bool red) =>
			red ? new Color(1f, 0.12f, 0.08f, 1) : new Color(0.25f, 0.85f, 1f, 1);

		// ---- Drawing.

		private static readonly Dictionary<bool, Material[]> sets = new Dictionary<bool, Material[]>();
		private static readonly Dictionary<int, Material> cells = new Dictionary<int, Material>();

		private static Shader Loaded(params string[] names) => GameShaders.Find(names);

		private static Material Mat(Texture tex, Color c, bool add) {
			var shader = add
				? Loaded("Legacy Shaders/Particles/Additive", "Particles/Additive", "Mobile/Particles/Additive")
				: null;
			if (shader == null) shader = Loaded("Sprites/Default");
			var m = new Material(shader) { mainTexture = tex, renderQueue = 3100 };
			if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", c * 0.6f);
			else if (m.HasProperty("_Color")) m.SetColor("_Color", c);
			return m;
		}

		private static Mesh quad;

		private static Mesh Quad() {
			if (quad != null) return quad;

			quad = new Mesh { name = "PT_SpikeQuad" };
			quad.vertices = new[] {
				new Vector3(-0.5f, 0, -0.5f), new Vector3(0.5f, 0, -0.5f), new Vector3(0.5f, 0, 0.5f), new Vector3(-0.5f, 0, 0.5f),
			};
			quad.uv = new[] { new Vector2(0, 0), new Vector2(1, 0), new Vector2(1, 1), new Vector2(0, 1) };
			quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
			quad.RecalculateNormals();
			quad.RecalculateBounds();
			return quad;
		}

		private static Transform Flat(Transform parent, string name, Material m, float size, float lift) {
			var go = new GameObject(name);
			go.transform.SetParent(parent, false);
			go.transform.localPosition = Vector3.up * lift;
			go.transform.localScale = Vector3.one * size;

			go.AddComponent<MeshFilter>().sharedMesh = Quad();
			var r = go.AddComponent<MeshRenderer>();
			r.sharedMaterial = m;
			r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			r.receiveShadows = false;
			return go.transform;
		}

		private static Material[] Set(bool red) {
			if (sets.TryGetValue(red, out var set)) return set;

			var c = Tone(red);
			var glow = UI.UiKit.Zone("soft-glow-disc");
			var ring = UI.UiKit.Zone("portal-pulse-ring");
			var fog = UI.UiKit.Zone("crimson-fog");
			var runes = UI.UiKit.Zone("rune-atlas-4x4-white");

			var mats = new[] {
				Mat(glow, new Color(c.r, c.g, c.b, 0.55f), add: true),
				Mat(ring, c, add: true),
				Mat(fog ?? glow, new Color(c.r, c.g, c.b, 0.5f), add: true),
				Mat(runes, c, add: true),
			};
			return sets[red] = mats;
		}

		private sealed class Mark {
			public Transform Root;
			public readonly List<Transform> Runes = new List<Transform>();
			public readonly List<float> RuneAngle = new List<float>();
			public List<Transform> Spikes = new List<Transform>();
			public List<float> Heights = new List<float>();
			public List<float> Bases = new List<float>();
			public Vector3 At;
			public Drape Fill, Ring;
			public Terrain_ Land;
		}

		private static Mark MakeMark(Transform parent, Vector3 at, bool red) {
			var mats = Set(red);
			var go = new GameObject("Mark");
			go.transform.SetParent(parent, false);
			go.transform.position = at;

			var m = new Mark { Root = go.transform, At = at };
			m.Land = new Terrain_(at, Radius * 1.6f);

			// Parts 1-3: a patch of light on the ground that follows it rather than floating over it.
			new Drape(go.transform, "Glow", mats[0], m.Land, lift: 0.05f).Size(Radius * 2.6f);
			m.Fill = new Drape(go.transform, "GlowFill", mats[2], m.Land, lift: 0.07f);
			m.Fill.Size(Radius * 0.3f);
			m.Ring = new Drape(go.transform, "GlowRing", mats[1], m.Land, lift: 0.09f);
			m.Ring.Size(Radius * 2.15f);

			// Part 4: the rune circle — ten cells around the rim.
			for (var i = 0; i < 10; i++) {
				var a = (float) i * Mathf.PI * 2 / 10;
				var t = Flat(go.transform, "GlowRune" + i, RuneCell(red, i * 7 + Mathf.RoundToInt(at.x + at.z) & 15), 0.55f, 0);
				m.Runes.Add(t);
				m.RuneAngle.Add(a);
				PlaceRune(m, i, a);
			}

			return m;
		}

		/// <summary>
		/// Ground heights sampled on a 13×13 grid over a square around the mark, relative to the
		/// mark's own height, so that what is drawn there can follow the ground.
		/// </summary>
		private sealed class Terrain_ {
			private const int N = 13;
			private readonly float half, step;
			private readonly float[,] h = new float[N, N];

			public Terrain_(Vector3 at, float half) {
				this.half = half;
				step = half * 2 / (N - 1);
				for (var i = 0; i < N; i++) for (var j = 0; j < N; j++) {
						var p = new Vector3(at.x - half + i * step, at.y, at.z - half + j * step);
						h[i, j] = (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out var g) ? g : at.y) - at.y;
					}
			}

			/// <summary>Height above the anchor at a local XZ point, bilinearly between the samples.</summary>
			public float Height(float lx, float lz) {
				var fx = Mathf.Clamp((lx + half) / step, 0, N - 1.001f);
				var fz = Mathf.Clamp((lz + half) / step, 0, N - 1.001f);
				var x = (int) fx; var z = (int) fz;
				var tx = fx - x; var tz = fz - z;
				var a = Mathf.Lerp(h[x, z], h[x + 1, z], tx);
				var b = Mathf.Lerp(h[x, z + 1], h[x + 1, z + 1], tx);
				return Mathf.Lerp(a, b, tz);
			}

			/// <summary>The ground's facing at a local XZ point, by finite difference.</summary>
			public Vector3 Normal(float lx, float lz) {
				const float e = 0.3f;
				var dx = Height(lx + e, lz) - Height(lx - e, lz);
				var dz = Height(lx, lz + e) - Height(lx, lz - e);
				return new Vector3(-dx, e * 2, -dz).normalized;
			}
		}

		private static void PlaceRune(Mark m, int i, float a) {
			var t = m.Runes[i];
			if (t == null) return;

			// The rim tracks the ground the same way the light does.
			var r = Radius * 0.82f;
			var p = new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r);
			p.y = m.Land.Height(p.x, p.z) + 0.11f;
			t.localPosition = p;

			// Bank the cell to the ground so the symbol leans with the slope instead of sticking out of it.
			var n = m.Land.Normal(p.x, p.z);
			t.localRotation = Quaternion.FromToRotation(Vector3.up, n) * Quaternion.Euler(0, -a * Mathf.Rad2Deg + 90, 0);
		}

		private static Material RuneCell(bool red, int index) {
			var key = index + (red ? 100 : 0);
			if (cells.TryGetValue(key, out var m)) return m;

			var source = Set(red)[3];
			var c = new Material(source);

			// 4×4 cells, a quarter of the sheet each; one shared material per cell and colour.
			c.mainTextureScale = new Vector2(0.25f, 0.25f);
			c.mainTextureOffset = new Vector2((index % 4) * 0.25f, (3 - index / 4) * 0.25f);
			return cells[key] = c;
		}

		private static readonly Dictionary<bool, Material> stone = new Dictionary<bool, Material>();

		private static Mesh spikeMesh;

		/// <summary>
		/// A four-sided spear built in code: a square base at the origin and a tip one unit up.
		/// </summary>
		private static Mesh SpikeMesh() {
			if (spikeMesh != null) return spikeMesh;

			var m = new Mesh { name = "PT_StoneSpike" };
			var v = new List<Vector3>();
			var t = new List<int>();
			var r = 0.32f;
			var b = new[] { new Vector3(-r, 0, -r), new Vector3(r, 0, -r), new Vector3(r, 0, r), new Vector3(-r, 0, r) };
			var tip = new Vector3(0.04f, 1f, -0.03f);
			for (var i = 0; i < 4; i++) {
				var n = v.Count;
				v.Add(b[i]); v.Add(b[(i + 1) % 4]); v.Add(tip);
				t.Add(n); t.Add(n + 2); t.Add(n + 1);
			}
			m.SetVertices(v);
			m.SetTriangles(t, 0);
			m.uv = new[] {
				new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 1),
				new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 1),
				new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 1),
				new Vector2(0, 0), new Vector2(1, 0), new Vector2(0.5f, 1),
			};
			m.RecalculateNormals();
			m.RecalculateBounds();
			return spikeMesh = m;
		}

		/// <summary>
		/// Stone from the Stone Golem, cloned so the prefab's own is never touched.
		/// </summary>
		private static Material Stone(bool red) {
			if (stone.TryGetValue(red, out var found) && found != null) return found;

			// The first renderer on the golem that isn't a particle system, so the sample is its
			// body and not an effect.
			Material sample = null;
			var go = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("StoneGolem") : null;
			if (go != null)
				foreach (var rr in go.GetComponentsInChildren<Renderer>(true))
					if (!(rr is ParticleSystemRenderer) && rr.sharedMaterial != null) { sample = rr.sharedMaterial; break; }

			var m = sample != null ? new Material(sample) : new Material(GameShaders.Find("Standard"));
			m.name = "PT_SpikeStone" + (red ? "_Red" : "");

			if (m.HasProperty("_Color")) m.SetColor("_Color", red ? new Color(0.75f, 0.42f, 0.4f) : new Color(0.75f, 0.8f, 0.85f));

			// The tell, on the stone itself: a bare grey spear against grey ground is hard to read,
			// so the stone carries a faint glow of the mark's colour.
			if (m.HasProperty("_EmissionColor")) {
				m.EnableKeyword("_EMISSION");
				m.SetColor("_EmissionColor", Tone(red) * 0.35f);
			}

			return stone[red] = m;
		}

		private static Transform Spike(Transform parent, Vector3 local, float height, bool red) {
			var go = new GameObject("Spike");
			go.transform.SetParent(parent, false);
			go.transform.localPosition = local;
			go.transform.localRotation = Quaternion.Euler(Random.Range(-14f, 14f), Random.Range(0f, 360f), Random.Range(-14f, 14f));
			go.transform.localScale = new Vector3(Random.Range(0.8f, Warn), height, Random.Range(0.8f, Warn));

			go.AddComponent<MeshFilter>().sharedMesh = SpikeMesh();
			go.AddComponent<MeshRenderer>().sharedMaterial = Stone(red);
			return go.transform;
		}

		/// <summary>
		/// A sheet of light the shape of the ground under it, built from grid points whose heights
		/// follow the sampled terrain rather than a flat quad lying in the plane.
		/// </summary>
		private sealed class Drape {
			private const int N = 12;
			private readonly Terrain_ land;
			private readonly Mesh mesh;
			private readonly float lift;
			private readonly Vector3[] v = new Vector3[(N + 1) * (N + 1)];

			public Drape(Transform parent, string name, Material mat, Terrain_ land, float lift) {
				this.land = land;
				this.lift = lift;
				var go = new GameObject(name);
				go.transform.SetParent(parent, false);

				mesh = new Mesh { name = "PT_Drape" };
				mesh.MarkDynamic();

				// Fixed topology, moved vertices: recomputing the triangles every frame is work for
				// nothing, and the fill and the ring are resized every frame while they pulse.
				var uv = new Vector2[v.Length];
				var t = new List<int>();
				for (var j = 0; j <= N; j++) for (var i = 0; i <= N; i++) uv[j * (N + 1) + i] = new Vector2((float) i / N, (float) j / N);
				for (var j = 0; j < N; j++) for (var i = 0; i < N; i++) {
						var a = j * (N + 1) + i;
						var b = a + 1;
						var c = a + N + 1;
						var d = c + 1;
						t.Add(a); t.Add(c); t.Add(b);
						t.Add(b); t.Add(c); t.Add(d);
					}
				mesh.vertices = v;
				mesh.uv = uv;
				mesh.SetTriangles(t, 0);

				go.AddComponent<MeshFilter>().sharedMesh = mesh;
				var r = go.AddComponent<MeshRenderer>();
				r.sharedMaterial = mat;
				r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
				r.receiveShadows = false;
			}

			public void Size(float size) {
				for (var j = 0; j <= N; j++) for (var i = 0; i <= N; i++) {
						var x = ((float) i / N - 0.5f) * size;
						var z = ((float) j / N - 0.5f) * size;
						v[j * (N + 1) + i] = new Vector3(x, land.Height(x, z) + lift, z);
					}
				mesh.vertices = v;
				mesh.RecalculateBounds();
			}
		}

		// A MonoBehaviour of its own per cast: casting again before the previous circles have
		// vanished must not break the old ones.
		private sealed class Cast_ : MonoBehaviour {
			private readonly List<Mark> marks = new List<Mark>();
			private readonly List<Mesh> meshes = new List<Mesh>();
			private ZDOID boss;
			private bool crimson, burst;
			private float damage;
			private float t;

			public void Begin(ZDOID id, bool red, float dmg, List<Vector3> spots) {
				boss = id;
				crimson = red;
				damage = dmg;

				foreach (var at in spots) marks.Add(MakeMark(transform, at, red));
				foreach (var f in GetComponentsInChildren<MeshFilter>(true))
					if (f.sharedMesh != null && f.sharedMesh.name == "PT_Drape") meshes.Add(f.sharedMesh);

				var o = Boss();
				if (o != null) MonolithBoss.Fx("sfx_stonegolem_attack_hit", o.transform.position, 1f);
			}

			private Character Boss() {
				var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(boss) : null;
				return go != null ? go.GetComponent<Character>() : null;
			}

			private void OnDestroy() {
				foreach (var mesh in meshes) if (mesh != null) Destroy(mesh);
				meshes.Clear();
			}

			private void Update() {
				t += Time.deltaTime;
				var rise = Mathf.Clamp01(t / Warn);

				foreach (var m in marks) {
					if (burst) continue;

					// Grow in over the first stretch, pulse while it runs, spin the symbol.
					m.Fill?.Size(Radius * 2 * Mathf.Lerp(0.15f, 1f, rise));
					m.Ring?.Size(Radius * 2.15f * (1 + 0.05f * Mathf.Sin(t * 12)));
					for (var i = 0; i < m.Runes.Count; i++) PlaceRune(m, i, m.RuneAngle[i] + t * 0.7f);
				}

				if (!burst && t >= Warn) {
					burst = true;
					Burst();
				}

				if (burst) {
					// Shoot up within 0.12 s, stand for a second, then sink back over 0.35 s;
					// the circles go out after a quarter of a second.
					var s = t - Warn;
					foreach (var m in marks)
						for (var i = 0; i < m.Spikes.Count; i++) {
							var spike = m.Spikes[i];
							if (spike == null) continue;
							var down = Mathf.Clamp01(s / 0.12f);
							var kept = Mathf.Clamp01((s - 1f) / 0.35f);
							var q = spike.localPosition;
							spike.localPosition = new Vector3(q.x, m.Bases[i] - m.Heights[i] * (1f - down) - m.Heights[i] * kept, q.z);
						}

					foreach (var m in marks)
						if (m.Root != null && s > 0.25f)
							foreach (var r in m.Root.GetComponentsInChildren<Renderer>())
								if (r.gameObject.name.StartsWith("Glow")) r.enabled = false;

					if (s > 1.45f) Destroy(gameObject);
				}
			}

			private void Burst() {
				var p = Player.m_localPlayer;
				var o = Boss();
				var fx = 0;

				foreach (var m in marks) {
					// One tall centre pillar, then a handful of shorter ones scattered around it.
					for (var i = 0; i < 6; i++) {
						var a = i * 1.047f + Random.Range(-0.3f, 0.3f);
						var r = i == 0 ? 0 : Random.Range(0.5f, Radius * 0.8f);
						var height = Random.Range(1.5f, 2.6f) * (i == 0 ? Warn : 1);
						var x = Mathf.Cos(a) * r; var z = Mathf.Sin(a) * r;
						var floor = m.Land.Height(x, z) - 0.15f;

						var sp = Spike(m.Root, new Vector3(x, floor - height, z), height, crimson);
						if (sp != null) {
							m.Spikes.Add(sp);
							m.Heights.Add(height);
							m.Bases.Add(floor);
						}
					}

					if (fx++ < 6) MonolithBoss.Fx("vfx_stonegolem_attack_hit", m.At, 0.55f);
				}

				// Who is under the spikes gets them, judged by where they stand when the spikes burst.
				if (p == null || p.IsDead()) return;

				foreach (var m in marks) {
					var d = p.transform.position - m.At;
					var dy = d.y;
					d.y = 0;
					if (d.magnitude > 2.5f || dy < -1f || dy > 2.6f) continue;

					var hit = new HitData();
					hit.m_damage.m_pierce = damage;
					hit.m_point = p.GetCenterPoint();
					hit.m_dir = Vector3.up;
					hit.m_staggerMultiplier = crimson ? 1f : 4f; // This has to hurt, not just land.
					hit.m_pushForce = crimson ? 10 : 40;
					hit.m_dodgeable = true;
					if (o != null) hit.SetAttacker(o);

					if (crimson) BlightBlood.Extra = p.GetMaxHealth() * Tunables.Of("monolith-boss.spike-bleed");
					try { p.Damage(hit); }
					finally { BlightBlood.Extra = 0; }

					break; // One hit per cast, whichever mark overlaps them.
				}
			}
		}
	}
}
