/*
 * The owning client packs its aura's radius, colour and bearer into three fields on its own
 * player's ZDO, and every client reads those fields back for all players once per frame and draws
 * each aura with a set of LineRenderers grouped as one rig. Rigs are keyed by a long built from
 * the ZDO id, created lazily by Get, animated by Draw, and hidden at the end of a frame in which
 * nobody drew them. Ring lets other code hold a rig visible under its own id for a quarter second
 * per call, Forget and the scene teardown destroy rigs, and Gap checks the drawn lines against the
 * ground through GroundRing.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
	/// Everyone else's auras.
	///
	/// An aura is a skill somebody *applies to people*, so it only does anything
	/// while its owner is around. Their client is the authority over that object,
	/// so it writes the result into the ZDO on the `Player` it owns. Everyone else
	/// reads it back off the same object. No invalidation packet, no sender to trust.
	///
	/// The ZDO is a throwaway rendezvous: what draws is a set of local objects per
	/// aura. They are created on demand while someone's aura is up and hidden when
	/// it is gone. Read the binding off the aura's own object, which is what the
	/// bearer already keeps.
	public static class AuraFx
	{
		/// <summary>
		/// Segment count of the full circles; the ring buffer is sized 64 by hand and Line sends
		/// the whole buffer, so the two must stay equal.
		/// </summary>
		private const int Points = 64;
		/// <summary>
		/// Height the arcs sit above the rim, and also the lift Gap expects when it checks an arc.
		/// </summary>
		private const float ArcLift = 0.02f;
		private static readonly int RadiusKey = "pt.aura.r".GetStableHashCode();
		private static readonly int ColourKey = "pt.aura.c".GetStableHashCode();
		/// The ZDOID of whose banner this one is. None when it is somebody's own.
		private const string BearerKey = "pt.aura.b";

		/// Writes only when radius, colour or bearer has changed since the last call.
		private static int lastC; private static ZDOID lastB;
		public static void Publish(Player me, float radius, Color colour, Character bearer)
		{
			ZDO d = me != null && me.m_nview && me.m_nview.IsValid() ? me.m_nview.GetZDO() : null;
			if (d == null) return;
			// Packs the colour into a 24-bit int and drops alpha, e.g. r=1, g=0.5, b=0 gives
			// 255<<16 | 127<<8 | 0.
			int c = ((int)(colour.r * 255f) << 16) | ((int)(colour.g * 255f) << 8) | (int)(colour.b * 255f);
			// A null bearer, or the player itself, writes ZDOID.None, so readers centre the ring
			// on the player.
			ZDOID id = bearer != null && bearer != me ? bearer.GetZDOID() : ZDOID.None;
			// Radius changes under 0.05 m are ignored, e.g. 4.00 to 4.03 writes nothing; colour
			// and bearer must match exactly to skip.
			if (Mathf.Abs(radius - lastR) < 0.05f && c == lastC && id == lastB) return;
			lastR = radius; lastC = c; lastB = id;
			d.Set(RadiusKey, radius);
			d.Set(ColourKey, c);
			d.Set(BearerKey, id);
		}

		/// <summary>
		/// Scratch buffers shared by every Draw; ring is refilled for the wave after the rim and
		/// halo have taken their copies, so that order has to hold.
		/// </summary>
		private static readonly Vector3[] ring = new Vector3[64];
		private static readonly Vector3[] arc = new Vector3[8];
		/// <summary>
		/// Starts at -1 so the first Publish always writes, since any radius of zero or more
		/// differs by at least 0.05.
		/// </summary>
		private static float lastR = -1f;

		/// <summary>
		/// Positions are in world space, so parenting only ties each line's lifetime and visibility
		/// to the rig's root.
		/// </summary>
		private static LineRenderer Make(Transform parent, Material m, bool loop)
		{
			var g = new GameObject("l");
			g.transform.SetParent(parent, false);
			var l = g.AddComponent<LineRenderer>();
			l.sharedMaterial = m;
			l.useWorldSpace = true;
			l.loop = loop;
			l.alignment = LineAlignment.View;
			l.textureMode = LineTextureMode.Stretch;
			l.numCapVertices = 2;
			l.numCornerVertices = 1;
			l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			l.receiveShadows = false;
			l.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
			l.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
			return l;
		}

		private sealed class Rig
		{
			public GameObject Root;
			public LineRenderer Rim, Soft, Wave;
			public LineRenderer[] Arc = new LineRenderer[3];
		}

		/// <summary>
		/// rigs holds one rig per id, seen holds the ids drawn this frame, and rings holds the time
		/// until which a Ring call keeps an id shown.
		/// </summary>
		private static readonly Dictionary<long, Rig> rigs = new Dictionary<long, Rig>();
		private static readonly HashSet<long> seen = new HashSet<long>();
		private static readonly Dictionary<long, float> rings = new Dictionary<long, float>();

		private static Rig Get(long id)
		{
			// A root destroyed by Unity compares equal to null, so a fresh rig is built and
			// replaces the stale entry.
			if (rigs.TryGetValue(id, out var r) && r.Root != null) return r;
			var mat = Lines.Material;
			// With no material yet, no rig is made and callers skip drawing.
			if (mat == null) return null;
			var g = new GameObject("PT_AuraRing");
			// The rig outlives scene loads, which is why SceneEnd has to destroy it.
			Object.DontDestroyOnLoad(g);
			r = new Rig
			{
				Root = g,
				Rim = Make(g.transform, mat, true),
				Soft = Make(g.transform, mat, true),
				Wave = Make(g.transform, mat, true),
			};
			for (int i = 0; i < r.Arc.Length; i++)
				r.Arc[i] = Make(g.transform, mat, false);
			rigs[id] = r;
			return r;
		}

		private static Color Fade(Color c, float a)
			=> new Color(c.r, c.g, c.b, Mathf.Clamp01(a));

		private static void Draw(Rig r, Vector3 centre, float radius, Color c, float glow = 1f)
		{
			r.Root.SetActive(true);
			bool water;
			GroundRing.Under(centre, out water);
			float y = centre.y;
			float t = Time.time;
			// Brightness swings between 0.6 and 1.0 about every 2.9 s.
			float pulse = 0.8f + 0.2f * Mathf.Sin(t * 2.2f);

			GroundRing.Circle(ring, Points, centre, radius, y, water, 0f, 0f, Mathf.PI * 2, true);
			Line(r.Rim, ring, 0.06f, Fade(Color.Lerp(c, Color.white, 0.35f), 0.55f * pulse * glow));
			Line(r.Soft, ring, 0.42f, Fade(c, 0.09f * pulse * glow));

			// Three ornaments stepping round it. They are the only thing here that
			// turns: a ring of spokes spinning on its own axis reads as a crosshair,
			// an ornament moving *around* a circle only ever reads as an ornament.
			const int Arcs = 3, ArcPoints = 8;
			for (int i = 0; i < Arcs; i++)
			{
				// Arcs start 2π/3 apart and all advance 0.45 rad/s, one lap in about 14 s, each
				// spanning 0.42 rad and brightening towards its leading end.
				float a0 = t * 0.45f + i * Mathf.PI * 2 / Arcs;
				GroundRing.Circle(arc, ArcPoints, centre, radius, y, water, ArcLift, a0, 0.42f, false);
				var ln = r.Arc[i];
				ln.positionCount = ArcPoints;
				ln.SetPositions(arc);
				ln.startWidth = ln.endWidth = 0.13f;
				ln.startColor = Fade(c, 0.15f * glow);
				ln.endColor = Fade(Color.Lerp(c, Color.white, 0.5f), 0.8f * glow);
				ln.enabled = true;
			}

			// One slow pulse travelling out to the rim and fading out as it gets there.
			float p = Mathf.Repeat(t / 2.4f, 1f);
			// p climbs from 0 to 1 every 2.4 s, e.g. at t=1.2 the wave is halfway from 0.3 m to
			// the rim, where sin(pπ) gives its peak alpha; it is clear at both ends, so the
			// restart can't be seen.
			float r0 = Mathf.Lerp(0.3f, radius, p);
			GroundRing.Circle(ring, Points, centre, r0, y, water, 0f, 0f, Mathf.PI * 2, true);
			Line(r.Wave, ring, 0.09f, Fade(c, 0.35f * Mathf.Sin(p * Mathf.PI) * glow));
		}

		private static void Line(LineRenderer l, Vector3[] pts, float width, Color c)
		{
			l.positionCount = pts.Length;
			l.SetPositions(pts);
			l.startWidth = l.endWidth = width;
			l.startColor = l.endColor = c;
			l.enabled = true;
		}

		/// How far the body's aura has drifted off its mark just now, in metres, or
		/// NaN if there is no ring to compare against.
		public static float Gap(Player p) { return Gap(p, out _); }
		public static float Gap(Player p, out float rise)
		{
			rise = 0;
			ZDO d = p != null && p.m_nview && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
			// Uses the same id formula as Show, so a hidden or never-drawn rig gives NaN.
			if (d == null || !rigs.TryGetValue(d.m_uid.UserID ^ d.m_uid.ID, out var r) || r.Root == null || !r.Root.activeSelf)
				return float.NaN;
			// Measure against the line actually on screen — rim, wave and all three
			// arcs. Each one is judged against how far it was lifted.
			rise = GroundRing.Rise(r.Rim);
			// Results are folded through GroundRing.Worst starting from NaN; rise is taken from
			// the rim alone.
			float gap = GroundRing.Worst(float.NaN, GroundRing.Gap(r.Rim, 0f));
			gap = GroundRing.Worst(gap, GroundRing.Gap(r.Wave, 0f));
			foreach (var a in r.Arc) gap = GroundRing.Worst(gap, GroundRing.Gap(a, ArcLift));
			return gap;
		}

		/// Borrow somebody else's circle: own it with a rig of our own, leave the
		/// object untouched, and re-assert for as long as calls keep coming. The gap
		/// is comfortably longer than one frame and comfortably shorter than a pause.
		public static void Ring(long id, Vector3 centre, float radius, Color colour, float glow = 1f)
		{
			// On a headless instance nothing is created or drawn.
			if (Env.Headless) return;
			Rig r = Get(id);
			if (r == null) return;
			// The lease keeps the end-of-frame sweep from hiding this rig; without further calls
			// it is hidden 0.25 s later.
			rings[id] = Time.time + 0.25f;
			Draw(r, centre, radius, colour, glow);
		}

		public static void Forget(long id)
		{
			// If the id also belongs to a publishing player, Show rebuilds the rig on its next
			// frame.
			rings.Remove(id);
			if (rigs.TryGetValue(id, out var r))
			{
				if (r.Root != null) Object.Destroy(r.Root);
				rigs.Remove(id);
			}
		}

		[HarmonyPatch(typeof(Player), "LateUpdate")]
		private static class Show
		{
			private static int frame;
			private static void Postfix(Player __instance)
			{
				// The postfix runs for every player's LateUpdate; only the local player's call
				// goes on, and the frame check limits it to once per frame.
				if (__instance != Player.m_localPlayer || frame == Time.frameCount || Env.Headless) return;
				// Everybody visible, not only this client's. Somebody's banner is
				// somebody's banner: if it is near enough to benefit from it, it is
				// near enough to see it, and the circle is the whole character of the
				// effect.
				frame = Time.frameCount;
				// seen is refilled here and read by the sweep below, which hides every rig neither
				// seen nor under an unexpired Ring lease, without destroying it.
				seen.Clear();
				foreach (Player p in Player.GetAllPlayers())
				{
					ZDO d = p != null && p.m_nview && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
					if (d == null) continue;
					float radius = d.GetFloat(RadiusKey, 0f);
					// Skipped players never reach seen, so their rigs are hidden by the sweep.
					if (radius <= 0.1f || p.IsDead())
					{
						continue;
					}
					Character owner = p;
					ZDOID bid = d.GetZDOID(BearerKey);
					// If the bearer isn't found locally, the ring stays on the player.
					if (bid != ZDOID.None)
					{
						var go = ZNetScene.instance?.FindInstance(bid);
						var b = go != null ? go.GetComponent<Character>() : null;
						if (b != null) owner = b;
					}
					// Fallback colour when no colour has been published.
					int rgb = d.GetInt(ColourKey, unchecked((int)0x8CC0FF));
					Color col = new Color(((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, 1f);
					// Must match the id formula in Gap.
					long id = d.m_uid.UserID ^ d.m_uid.ID;
					Rig r = Get(id);
					if (r == null) continue;
					Draw(r, owner.transform.position, radius, col);
					seen.Add(id);
				}
				// Hide ours for players no longer in range this tick — otherwise a
				// deleted player's circle sits over the prop forever.
				foreach (var kv in rigs)
					if (!seen.Contains(kv.Key) && !(rings.TryGetValue(kv.Key, out var u) && Time.time < u) && kv.Value.Root != null && kv.Value.Root.activeSelf)
						kv.Value.Root.SetActive(false);
			}
		}
		[HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
		private static class SceneEnd
		{
			/// The rigs survive scene loads, so a level change has to clear them all,
			/// or a body that is simply not in this scene any more would hold on to
			/// its circle.
			private static void Postfix()
			{
				foreach (var r in rigs.Values)
					if (r.Root != null) Object.Destroy(r.Root);
				// Resetting lastR makes the next Publish write even unchanged values.
				rigs.Clear(); rings.Clear(); lastR = -1f;
			}
		}
	}
}
