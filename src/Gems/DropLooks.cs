/*
 * Shows spell effects on every client from events that any client raises. Play writes a look id,
 * positions, size, tone, actor and extra parameters into a ZPackage and sends it through a routed
 * RPC, or hands it straight to Show when no RPC object exists. Show reads the fields back in the
 * same order and filters the event by distance and repeat rate. It then starts a look-specific
 * coroutine or character component and plays that look's step tables. Fire walls, orbs and meteors
 * stay in a shared held list until Sweep destroys them. Seed, Mark and Bones components live on a
 * character until their time runs out or it dies. Register must run before events arrive; the
 * Game.Start and ZNet.Awake postfixes reset it so it runs again.
 */
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree.Gems;

public static class DropLooks
{
	/// <summary>
	/// Looks travel as their int value, so sender and receiver must agree on this order. Count is
	/// not a look: it only sizes the per-look arrays and marks the upper bound that Show checks.
	/// </summary>
	public enum Look { SparksCast, Sparks, SparkHit, ArcCast, ArcHit, OrbCast, OrbFly, OrbZap, OrbPulse, OrbEnd, FrostboltCast, NovaBolt, IceWallCast, FlameWall,
		FlameTouch, FlameInfuse, Firestorm, StoneImpact, BombBolt, BombSeed,
		BombBurst, ContagionBolt, ContagionMark, ContagionSpread, BoneForm, BoneRelease, Comet, CometImpact,
		BoneLoose, OrbHit, FrostboltNova, IceWall, SparksFly, FlameWallHit, Count }
	private static readonly Color Lavender = SpellLooks.Colour(SpellLooks.Tone.Lightning);
	private static readonly Color Ember = SpellLooks.Colour(SpellLooks.Tone.Fire);
	private static readonly Color Rot = new Color32(94, 158, 46, 255);
	private static readonly Color Ivory = new Color(0.93f, 0.9f, 0.8f, 1f);
	/// <summary>
	/// Steps per look that Show plays at the event's own size after any special handling. A look
	/// that is in neither this table nor extra has no steps and shows only through its coroutine or
	/// component, as OrbFly and ContagionMark do.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<DropLooks.Look, SpellLooks.Step[]> recipes = new System.Collections.Generic.Dictionary<DropLooks.Look, SpellLooks.Step[]>{{
		DropLooks.Look.SparksCast,
		new SpellLooks.Step[] { SpellLooks.S(0.45f, true, false, new string[] { "fx_lightningweapon_hit" }).Cut(0.2f, 0.3f).Dim(0.3f), SpellLooks.S(0.6f, false, false, new string[] { "sfx_weapons_lightning_chain", "sfx_lightning_hit" }) }
	}, {
		DropLooks.Look.SparkHit,
		new SpellLooks.Step[] { SpellLooks.S(0.6f, true, false, new string[] { "fx_lightningstaffprojectile_hit", "fx_lightningweapon_hit" }).Cut(0.2f, 0.3f).Dim(0.3f), SpellLooks.S(0.5f, false, false, new string[] { "sfx_weapons_lightning_impact", "sfx_lightning_hit" }) }
	}, {
		DropLooks.Look.ArcCast,
		new SpellLooks.Step[] { SpellLooks.S(0.5f, true, false, new string[] { "fx_lightningweapon_hit" }).Cut(0.2f, 0.3f).Dim(0.3f), SpellLooks.S(1f, false, false, new string[] { "sfx_StaffLightning_fire", "sfx_lightning_hit" }) }
	}, {
		DropLooks.Look.ArcHit,
		new SpellLooks.Step[] { SpellLooks.S(1f, true, false, new string[] { "fx_chainlightning_hit" }).Cut(0.2f, 0.3f).Dim(0.3f), SpellLooks.S(0.6f, true, false, new string[] { "fx_lightningweapon_hit" }).Cut(0.2f, 0.3f).Dim(0.2f), SpellLooks.S(0.6f, false, false, new string[] { "sfx_weapons_lightning_chain", "sfx_lightning_hit" }) }
	}, {
		DropLooks.Look.OrbCast,
		new SpellLooks.Step[] { SpellLooks.S(0.8f, false, false, new string[] { "sfx_StaffLightning_charge", "sfx_lightning_hit" }) }
	}, {
		DropLooks.Look.OrbZap,
		new SpellLooks.Step[] { SpellLooks.S(1f, true, false, new string[] { "fx_chainlightning_hit" }).Cut(0.15f, 0.3f).Dim(0.3f), SpellLooks.S(0.5f, false, false, new string[] { "sfx_weapons_lightning_impact", "sfx_lightning_hit" }) }
	}, {
		DropLooks.Look.OrbPulse,
		new SpellLooks.Step[] { SpellLooks.S(0.7f, true, false, new string[] { "fx_lightningweapon_hit" }).Cut(0.2f, 0.3f).Dim(0.3f) }
	}, {
		DropLooks.Look.OrbEnd,
		new SpellLooks.Step[] { SpellLooks.S(1f, true, false, new string[] { "fx_chainlightning_spread", "fx_chainlightning_hit" }).Cut(0.2f, 0.4f).Dim(0.3f), SpellLooks.S(0.4f, false, false, new string[] { "sfx_weapons_lightning_impact", "sfx_lightning_hit" }) }
	}, {
		DropLooks.Look.FrostboltCast,
		new SpellLooks.Step[] { SpellLooks.S(0.6f, false, false, new string[] { "fx_iceshard_launch", "vfx_ice_hit" }).Cut(0.2f, 0.3f), SpellLooks.S(0.8f, false, false, new string[] { "sfx_dverger_ice_projectile_start", "sfx_icestaff_start" }) }
	}, {
		DropLooks.Look.NovaBolt,
		new SpellLooks.Step[] { SpellLooks.S(1f, false, false, new string[] { "fx_iceshard_hit", "vfx_ice_destroyed" }).Cut(0.3f, 0.4f) }
	}, {
		DropLooks.Look.IceWallCast,
		new SpellLooks.Step[] { SpellLooks.S(0.6f, false, false, new string[] { "sfx_build_hammer_ice", "sfx_icestaff_start" }) }
	}, {
		DropLooks.Look.FlameTouch,
		new SpellLooks.Step[] { SpellLooks.S(0.6f, false, false, new string[] { "vfx_Burning" }).Pic().Cut(0.5f, 0.4f).Dim(0.3f) }
	}, {
		DropLooks.Look.FlameInfuse,
		new SpellLooks.Step[] { SpellLooks.S(0.35f, false, false, new string[] { "fx_DvergerMage_Fire_hit", "fx_clusterbombstaff_hit" }).Cut(0.12f, 0.3f).Thin(0.5f, 0.5f).Dim(0.2f), SpellLooks.S(0.5f, false, false, new string[] { "sfx_fader_firewall_fireburst", "sfx_fireball_explode" }) }
	}, {
		DropLooks.Look.StoneImpact,
		new SpellLooks.Step[] { SpellLooks.S(0.3f, false, false, new string[] { "fx_clusterbombstaff_hit", "fx_fireball_staff_explosion" }).Cut(0.2f, 0.4f).Thin(0.6f, 0.5f).Dim(0.3f), SpellLooks.S(0.3f, false, false, new string[] { "fx_HotGround" }).Pic().Cut(0.8f, 0.5f), SpellLooks.S(0.3f, false, false, new string[] { "sfx_fader_meteor_impact", "sfx_fireball_explode" }) }
	}, {
		DropLooks.Look.BombBurst,
		new SpellLooks.Step[] { SpellLooks.S(1f, false, true, new string[] { "fx_fireball_staff_explosion" }).Nat(6f).Cut(0.3f, 0.5f).Thin(0.6f, 0.6f).Dim(0.4f), SpellLooks.S(1f, false, false, new string[] { "sfx_imp_fireball_explode", "sfx_fireball_explode" }) }
	}, {
		DropLooks.Look.ContagionSpread,
		new SpellLooks.Step[] { SpellLooks.S(1f, true, true, new string[] { "vfx_BombBlob_explode_poisonelite", "vfx_BombBlob_explode_poison" }).Nat(9f).Cut(0.25f, 0.4f).Thin(0.35f, 0.45f).Dim(0.2f), SpellLooks.S(0.5f, false, false, new string[] { "sfx_oozebomb_explode", "sfx_blob_attack" }) }
	}, {
		DropLooks.Look.BoneRelease,
		new SpellLooks.Step[] { SpellLooks.S(0.8f, false, false, new string[] { "sfx_charred_archer_volley_release", "sfx_bow_fire" }) }
	}, {
		DropLooks.Look.CometImpact,
		new SpellLooks.Step[] { SpellLooks.S(1f, false, true, new string[] { "fx_goblinking_meteor_hit", "fx_fader_meteor_hit" }).Nat(6f).Cut(0.6f, 0.8f).Thin(0.85f, 0.8f).Dim(0.6f) }
	}
	};

	/// <summary>
	/// Steps that are always played at size 1 whatever size the event carries. They are also reused
	/// directly elsewhere: Sparks when each spark ends, BombSeed on every fuse tick, and BoneForm
	/// whenever a spike is built.
	/// </summary>
	private static readonly System.Collections.Generic.Dictionary<DropLooks.Look, SpellLooks.Step[]> extra = new System.Collections.Generic.Dictionary<DropLooks.Look, SpellLooks.Step[]>{
		{
		DropLooks.Look.Sparks,
		new SpellLooks.Step[] { SpellLooks.S(0.5f, true, false, new string[] { "fx_chainlightning_hit" }).Cut(0.15f, 0.3f).Dim(0.3f) }
	}, {
		DropLooks.Look.Comet,
		new SpellLooks.Step[] { SpellLooks.S(0.4f, false, false, new string[] { "sfx_imp_fireball_launch", "sfx_fireball_launch", "sfx_fire_ignite" }).Last(0f) }
	}, {
		DropLooks.Look.Firestorm,
		new SpellLooks.Step[] { SpellLooks.S(0.5f, false, false, new string[] { "sfx_fader_meteor_start", "sfx_fireball_launch" }) }
	}, {
		DropLooks.Look.BombSeed,
		new SpellLooks.Step[] { SpellLooks.S(0.3f, false, false, new string[] { "sfx_bombdynamite_fuse", "sfx_fire_ignite" }) }
	}, {
		DropLooks.Look.BombBolt,
		new SpellLooks.Step[] { SpellLooks.S(0.8f, false, false, new string[] { "sfx_imp_fireball_launch", "sfx_fireball_launch" }) }
	}, {
		DropLooks.Look.ContagionBolt,
		new SpellLooks.Step[] { SpellLooks.S(0.7f, true, false, new string[] { "vfx_poisonarrow_hit" }).Cut(0.3f, 0.5f).Thin(0.7f, 0.7f), SpellLooks.S(0.6f, false, false, new string[] { "sfx_Poison_Start", "sfx_blob_attack" }) }
	}, {
		DropLooks.Look.BoneForm,
		new SpellLooks.Step[] { SpellLooks.S(0.3f, false, false, new string[] { "vfx_skeleton_hit", "vfx_HitSparks" }).Col(Ivory, 1f).Cut(0.15f, 0.3f), SpellLooks.S(0.3f, false, false, new string[] { "sfx_skeleton_rise", "sfx_skeleton_hit" }) }
	}, {
		DropLooks.Look.FlameWall,
		new SpellLooks.Step[] { SpellLooks.S(1f, false, false, new string[] { "sfx_fader_firewall_start", "sfx_fire_ignite" }), SpellLooks.S(0.5f, false, false, new string[] { "sfx_fire_loop", "sfx_fireplace" }).Last(0.5f) }
	} };

	private static SpellLooks.Step S(float scale, bool tint, bool fit, params string[] names) => SpellLooks.S(scale, tint, fit, names);
	/// <summary>
	/// Handlers are bound to one ZRoutedRpc object, so the check compares against the object
	/// registered last. When the game creates a new instance, the handler is registered again on
	/// it. Exceptions thrown while showing an event are logged through LogOnce rather than passed
	/// back to the RPC caller.
	/// </summary>
	private static void Register()
	{
		if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
		ZRoutedRpc.instance.Register<ZPackage>(Rpc, (_, pkg) => { try { Show(pkg); } catch (System.Exception ex) { LogOnce.Say("[DropLooks]", ex.Message, true); } });
		registered = ZRoutedRpc.instance;
	}

	private const string Rpc = "PT_DropSpellLook";
	private static ZRoutedRpc registered;

	/// <summary>
	/// Per-look count of events that passed Show's filters, indexed by the look's int value. The
	/// local Play overload also increments it for impacts spawned on this client.
	/// </summary>
	public static readonly int[] Shown = new int[(int)DropLooks.Look.Count];
	/// <summary>
	/// Number of events this client has sent from Play, whether over the network or straight to
	/// Show.
	/// </summary>
	public static int Sent;
	/// <summary>
	/// Only these looks are rate-limited in Show; every other look plays each time it arrives.
	/// </summary>
	private static readonly System.Collections.Generic.HashSet<DropLooks.Look> throttled = new System.Collections.Generic.HashSet<DropLooks.Look>{ DropLooks.Look.SparkHit, DropLooks.Look.ArcHit, DropLooks.Look.OrbZap, DropLooks.Look.StoneImpact, DropLooks.Look.FlameTouch, DropLooks.Look.OrbPulse };
	/// <summary>
	/// Time and position of the last accepted event per throttled look, used together to detect a
	/// repeat at the same spot.
	/// </summary>
	private static readonly float[] lastAt = new float[(int)DropLooks.Look.Count];
	private static readonly UnityEngine.Vector3[] lastPos = new UnityEngine.Vector3[(int)DropLooks.Look.Count];
	/// <summary>
	/// Long-lived effect objects that Sweep destroys in one go; destroyed entries are skipped, not
	/// removed, until Sweep clears the list.
	/// </summary>
	private static readonly List<GameObject> held = new List<GameObject>();

	public static void Play(DropLooks.Look look, UnityEngine.Vector3 at, UnityEngine.Vector3 dir, float size, SpellLooks.Tone tone,
		Character actor = null, float seconds = 0f, UnityEngine.Vector3 to = default(UnityEngine.Vector3), float a = 0f,
		int seed = 0, float b = 0f, ZDOID follow = default(ZDOID), int ravenMask = 0)
	{
		DropLooks.Register();
		ZPackage pkg = new ZPackage();
		pkg.Write((int)look);
		pkg.Write(at);
		pkg.Write(dir);
		pkg.Write(size);
		pkg.Write((int)tone);
		// A character without a valid net view is sent as ZDOID.None, which Instance later turns
		// into a null actor.
		pkg.Write(actor != null && actor.m_nview != null && actor.m_nview.IsValid() ? actor.GetZDOID() : ZDOID.None);
		pkg.Write(seconds);
		pkg.Write(to);
		pkg.Write(a);
		pkg.Write(seed);
		pkg.Write(b);
		pkg.Write(follow);
		// Only Sparks carries this trailing int, so packets for other looks stay one field
		// shorter. Show reads it only when bytes remain in the package.
		if (look == Look.Sparks) pkg.Write(ravenMask);
		Sent++;
		if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
		else { pkg.SetPos(0); Show(pkg); }
	}
	/// <summary>
	/// Counts the spike transforms built so far, which can trail the requested number until the
	/// Bones Update runs.
	/// </summary>
	public static int BoneSpikes(Character who) => who != null && who.GetComponent<Bones>() is Bones b ? b.Count : 0;
	private static GameObject Instance(ZDOID id)
	{
		if (id == ZDOID.None || ZNetScene.instance == null) return null;
		return ZNetScene.instance.FindInstance(id);
	}

	/// <summary>
	/// The reads must mirror Play's writes field by field; the order is the wire format between
	/// clients.
	/// </summary>
	private static void Show(ZPackage pkg)
	{
		DropLooks.Look look = (DropLooks.Look)pkg.ReadInt();
		Vector3 at = pkg.ReadVector3();
		Vector3 dir = pkg.ReadVector3();
		float size = pkg.ReadSingle();
		SpellLooks.Tone tone = (SpellLooks.Tone)pkg.ReadInt();
		GameObject actorObj = Instance(pkg.ReadZDOID());
		Character actor = actorObj != null ? actorObj.GetComponent<Character>() : null;
		float seconds = pkg.ReadSingle();
		Vector3 to = pkg.ReadVector3();
		float angle = pkg.ReadSingle();
		int seed = pkg.ReadInt();
		float spread = pkg.ReadSingle();
		ZDOID follow = pkg.ReadZDOID();
		// Runs before the headless, range and distance checks, so every receiver records the wall,
		// including a headless one.
		if (look == Look.FlameWall) DropSpells.WallSeen(at, to, seconds, angle, actor);
		// A look value outside the enum would index past the per-look arrays, so it is dropped
		// here.
		if (Env.Headless || (int)look < 0 || (int)look >= (int)Look.Count) return;
		GameCamera cam = GameCamera.instance;
		// The comparison uses squared distance against the squared fx.audible tunable to avoid a
		// square root. With no camera the distance filter is skipped entirely.
		if (cam != null && (cam.transform.position - at).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible")) return;
		int i = (int)look;
		if (throttled.Contains(look))
		{
			// A repeat is dropped only when both tests hold: it comes within fx.repeat seconds and
			// lies within about 0.71 m of the last accepted one (0.5 squared). A hit 1 m away at
			// the same instant still plays.
			if (Time.time - lastAt[i] < Tunables.Of("fx.repeat") && (lastPos[i] - at).sqrMagnitude < 0.5f) return;
			lastAt[i] = Time.time;
			lastPos[i] = at;
		}
		Shown[i]++;

		switch (look)
		{
			case Look.Sparks:
			{
				// The size field carries the spark count and is rounded to an int. The a field is
				// the speed, b the spread, and the optional trailing int is the crow mask.
				SpellLooks.Runner.Go(SparksFly(at, dir, Mathf.RoundToInt(size), angle, seconds, seed, spread, pkg.GetPos() < pkg.Size() ? pkg.ReadInt() : 0));
				break;
			}
			case Look.OrbFly:
			{
				// The seed doubles as the orb's id, which OrbEnd uses to stop this flight early.
				SpellLooks.Runner.Go(OrbFly(at, to, angle, seconds, seed));
				break;
			}
			case Look.OrbEnd:
			{
				if (seed != 0)
				{
					// OrbFly polls this set every frame and stops when it finds its id. Clearing
					// the whole set past 64 entries keeps it bounded.
					DropLooks.orbsEnded.Add(seed);
					if (DropLooks.orbsEnded.Count > 64) DropLooks.orbsEnded.Clear();
				}
				break;
			}
			case Look.FlameWall:
			{
				SpellLooks.Runner.Go(Wall(at, to, seconds));
				break;
			}
			case Look.FlameInfuse:
			{
				// follow names the object the flame rides, so a missing or unloaded object shows
				// nothing.
				Ride(Instance(follow), seconds);
				break;
			}
			case Look.Firestorm:
			{
				// a storm isn't one shot, it drops stones timed to its run
				SpellLooks.Runner.Go(Storm(at, size, seconds, angle, seed));
				break;
			}
			case Look.BombBolt:
			{
				SpellLooks.Runner.Go(Bolt(at, to, angle));
				break;
			}
			case Look.BombSeed:
			{
				DropLooks.Seed.On(actor, seconds);
				break;
			}
			case Look.ContagionBolt:
			{
				DropLooks.Line(at, to);
				// Moves the anchor to the bolt's end so the extra steps below play at the target
				// and not at the caster.
				at = to;
				break;
			}
			case Look.ContagionMark:
			{
				DropLooks.Mark.On(actor, seconds);
				break;
			}
			case Look.BoneForm:
			{
				// The size field carries the spike count. Passing 0 from BoneRelease removes the
				// whole orbit.
				DropLooks.Bones.Set(actor, Mathf.RoundToInt(size), seconds);
				break;
			}
			case Look.BoneRelease:
			{
				DropLooks.Bones.Set(actor, 0, 0f);
				break;
			}
			case Look.Comet:
			{
				// For a comet the seconds field is the delay until impact, not a lifetime.
				SpellLooks.Runner.Go(CometFall(at, size, seconds));
				break;
			}
		}
		// Sparks is excluded here because SparksFly plays these steps itself at each spark's final
		// position.
		SpellLooks.Step[] more; if (extra.TryGetValue(look, out more) && look != Look.Sparks) SpellLooks.Steps(more, at, dir, 1f, tone, seconds);
		SpellLooks.Step[] recipe;
		if (recipes.TryGetValue(look, out recipe)) SpellLooks.Steps(recipe, at, dir, size, tone, seconds);
	}

	internal static void Sweep()
	{
		// Objects that are already destroyed compare equal to null in Unity and are skipped.
		foreach (GameObject go in held) if (go != null) UnityEngine.Object.Destroy(go);
		held.Clear();
	}
	private static GameObject Picture(string[] names, Vector3 at, Quaternion rot, float scale, Color colour, float gain, float light)
	{
		// Returns null when VanillaLook.Play yields nothing for any name. Every CamShaker
		// component is removed, including inactive ones, before scaling, recolouring and dimming.
		GameObject go = VanillaLook.Play(names, at, rot, true); if (go == null) return null;
		foreach (CamShaker shake in go.GetComponentsInChildren<CamShaker>(true)) UnityEngine.Object.Destroy(shake);
		VanillaLook.Scale(go, scale);
		VanillaLook.Recolour(go, colour, gain);
		VanillaLook.Dim(go, light);
		return go;
	}
	private static Light Glow(GameObject on, Color c, float range, float intensity)
	{
		// A point light without shadows, added to the given object, so it moves with that object
		// and is destroyed with it.
		Light light = on.AddComponent<Light>();
		light.type = LightType.Point;
		light.color = c;
		light.range = range;
		light.intensity = intensity;
		light.shadows = LightShadows.None;
		return light;
	}
	private static IEnumerator SparksFly(Vector3 from, Vector3 dir, int n, float speed, float secs, int seed, float spread, int ravenMask)
	{
		// All clients get the same flight paths from DropSpells.SparkPaths because they share the
		// seed. Each path is a list of points spaced 0.05 s apart, and the count is clamped to
		// between 1 and 12 sparks.
		List<Vector3[]> paths = DropSpells.SparkPaths(from, dir, Mathf.Clamp(n, 1, 12), speed, secs, seed, spread);
		List<GameObject> sparks = new List<GameObject>();
		foreach (Vector3[] path in paths)
		{
			// the mask says which sparks fly as crows.
			GameObject crow = (ravenMask & (1 << sparks.Count)) != 0 ? Ravens.RavenLooks.Crow(path[0], Quaternion.LookRotation(dir), 1.25f, false) : null;
			// Falls back from crow to picture to an empty object, so every path still gets an
			// object that moves and carries a light.
			GameObject spark = crow ?? Picture(SparkDonors, path[0], Quaternion.identity, 0.55f, Lavender, 1.6f, 0f) ?? new GameObject("PT_Spark");
			if (crow == null) Glow(spark, BoltEdge, 1.5f, 1.4f);
			sparks.Add(spark);
		}
		float t0 = Time.time;
		float nextCrackle = 0f;
		// Seeded from the shared seed, so the flicker and crackle sequence starts the same on
		// every client.
		System.Random rng = new System.Random(seed ^ 0x5A5A);
		// Every path is taken to have the first path's length; steps is its last index.
		int steps = paths.Count > 0 ? paths[0].Length - 1 : 0;
		while (Time.time - t0 < secs)
		{
			float s = (Time.time - t0) / 0.05f;
			// s is the elapsed time counted in 0.05 s path steps. At 0.17 s, s is 3.4, so i0 is 3
			// and f is 0.4, which places the spark 40 % of the way from point 3 to point 4. i0
			// never goes past steps - 1, and since Lerp clamps f, a spark rests on the last point
			// once its path runs out.
			int i0 = Mathf.Min(steps - 1, Mathf.FloorToInt(s));
			float f = s - i0;
			bool crackle = Time.time >= nextCrackle;
			// Crackle checks come at most every 0.09 s. At each check every spark has a 60 %
			// chance to draw a short bolt angled downward.
			if (crackle) nextCrackle = Time.time + 0.09f;
			for (int k = 0; k < sparks.Count; k++)
			{
				if (sparks[k] == null) continue;
				Vector3 at = Vector3.Lerp(paths[k][Mathf.Max(0, i0)], paths[k][Mathf.Min(steps, i0 + 1)], f);
				if ((ravenMask & (1 << k)) != 0)
				{
					// a crow points where it is going.
					Vector3 ahead = paths[k][i0 + 1] - paths[k][i0];
					if (ahead.sqrMagnitude > 1e-6f) sparks[k].transform.rotation = Quaternion.LookRotation(ahead);
				}
				sparks[k].transform.position = at;
				Light light = sparks[k].GetComponent<Light>();
				// The light flickers between 0.9 and 2.0 every frame; crows get no light from Glow
				// in this method.
				if (light != null) light.intensity = 0.9f + (float)rng.NextDouble() * 1.1f;
				if (crackle && rng.NextDouble() < 0.6)
				{
					Vector3 off = new Vector3((float)rng.NextDouble() - 0.5f, -0.25f, (float)rng.NextDouble() - 0.5f) * 0.9f;
					Smite.DrawBolt(at, at + off, BoltCore, BoltEdge, 0.05f, 0.02f);
				}
			}
			yield return null;
		}
		foreach (GameObject spark in sparks)
		{
			if (spark == null) continue;
			SpellLooks.Steps(extra[DropLooks.Look.Sparks], spark.transform.position, Vector3.up, 1f, SpellLooks.Tone.Lightning, 0f);
			VanillaLook.Cut(spark, 0f, 0.2f);
			UnityEngine.Object.Destroy(spark, 0.4f);
		}
	}
	private static IEnumerator OrbFly(Vector3 from, Vector3 to, float speed, float secs, int id)
	{
		GameObject go = Picture(OrbDonors, from, Quaternion.identity, 0.6f, Lavender, 1.5f, 0f);
		if (go != null) held.Add(go);
		if (go == null)
		{
			yield return null;
			go = Picture(OrbDonors, from, Quaternion.identity, 0.6f, Lavender, 1.5f, 0f);
			if (go != null) held.Add(go);
		}
		if (go == null) yield break;
		Light light = Glow(go, BoltEdge, 3f, 1.6f);
		float t0 = Time.time;
		float end = t0 + secs;
		float nextArc = 0f;
		// Seeded from the object's instance id, so arc timing differs between clients.
		System.Random rng = new System.Random(go.GetInstanceID());
		// Flight ends at the time limit, when the object is gone, or once OrbEnd has listed this
		// orb's id.
		while (Time.time < end && go != null && !orbsEnded.Contains(id))
		{
			Vector3 at = DropSpells.OrbAt(from, to, t0, speed, Time.time);
			// The position comes from DropSpells.OrbAt, plus a bob of up to 0.08 m at 2.2 rad/s.
			go.transform.position = at + Vector3.up * Mathf.Sin((Time.time - t0) * 2.2f) * 0.08f;
			light.intensity = 1.2f + Mathf.PerlinNoise(Time.time * 9f, 0.3f) * 1.2f;
			if (Time.time >= nextArc)
			{
				// Arcs come every 0.18 to 0.38 s. Their direction comes from Unity's unseeded
				// Random, so it is not shared with other clients.
				nextArc = Time.time + 0.18f + (float)rng.NextDouble() * 0.2f;
				Vector3 reach = Random.onUnitSphere * 0.7f;
				Smite.DrawBolt(at, at + reach, BoltCore, BoltEdge, 0.05f, 0.02f);
			}
			yield return null;
		}
		if (go != null)
		{
			VanillaLook.Cut(go, 0f, 0.25f);
			UnityEngine.Object.Destroy(go, 0.5f);
		}
	}
	private static IEnumerator Wall(Vector3 a, Vector3 b, float secs)
	{
		float length = Vector3.Distance(a, b);
		// About one flame per 0.8 m plus one, clamped to 3..16; a 4 m wall gets 6 flames. Since n
		// is at least 3, k/(n-1) never divides by zero.
		int n = Mathf.Clamp(Mathf.RoundToInt(length / 0.8f) + 1, 3, 16);
		List<GameObject> parts = new List<GameObject>();
		// Faces the flames across the wall, at a right angle to the line from a to b.
		Quaternion face = Quaternion.LookRotation(Vector3.Cross(Vector3.up, (b - a).normalized));
		// When no flame spawns on the first pass, the loop waits one frame and tries again once.
		for (int pass = 0; pass < 2 && parts.Count == 0; pass++)
		{
			for (int k = 0; k < n; k++)
			{
				Vector3 at = Vector3.Lerp(a, b, (float)k / (n - 1));
				at.y = Floor.Under(at, 2f, 6f).y;
				GameObject flame = VanillaLook.Play(new string[] { "vfx_Burning" }, at + Vector3.up * 0.1f, face, true);
				if (flame == null) continue;
				// Cycles the sizes 1.1, 1.25 and 1.4 along the wall, and every third flame is
				// dimmed, so the row does not look uniform.
				VanillaLook.Scale(flame, 1.1f + k % 3 * 0.15f);
				VanillaLook.Thin(flame, 0.8f, 1f);
				VanillaLook.Dim(flame, k % 3 == 0 ? 0.3f : 0f);
				parts.Add(flame);
				held.Add(flame);
			}
			if (parts.Count == 0) yield return null;
		}
		// Each flame's end goes through VanillaLook.Cut, timed to half a second before the wall's
		// duration but never under 0.3 s.
		foreach (GameObject part in parts) VanillaLook.Cut(part, Mathf.Max(0.3f, secs - 0.5f), 0.5f);
	}
	private static void Ride(GameObject shot, float seconds)
	{
		if (shot == null) return;
		GameObject flame = Picture(new string[] { "vfx_Burning" }, shot.transform.position, Quaternion.identity, 0.3f, Ember, 1.1f, 0f);
		if (flame == null) return;
		// Keeping world position while parenting lets the flame follow the projectile from where
		// it spawned. Its lifetime is clamped to 0.3..6 s.
		flame.transform.SetParent(shot.transform, true);
		VanillaLook.Cut(flame, Mathf.Clamp(seconds, 0.3f, 6f), 0.3f);
	}
	private static IEnumerator Storm(Vector3 centre, float radius, float secs, float rate, int seed)
	{
		// Stone times and spots come from DropSpells.StormStones and the shared seed, so they
		// match what other clients compute.
		List<(float, Vector3)> stones = DropSpells.StormStones(centre, radius, secs, rate, seed);
		float t0 = Time.time;
		System.Random rng = new System.Random(seed ^ 0x3C3C);
		foreach ((float delay, Vector3 stone) in stones)
		{
			// Each wait is measured from the storm's start and not from the previous stone, so
			// delays do not build up drift.
			float wait = t0 + delay - Time.time;
			if (wait > 0f) yield return new WaitForSeconds(wait);
			float turn = (float)rng.NextDouble() * 360f;
			// Each stone starts 4 m out in a random horizontal direction and 11 m up. It falls for
			// 0.45 s in its own coroutine, so several stones can be in the air at once.
			Vector3 from = stone + Quaternion.Euler(0f, turn, 0f) * Vector3.forward * 4f + Vector3.up * 11f;
			SpellLooks.Runner.Go(Fall(StoneDonors, from, stone, 0.45f, 1.5f, () =>
				Play(DropLooks.Look.StoneImpact, stone + Vector3.up * 0.2f, Vector3.up, 1f, SpellLooks.Tone.Fire, null, 0f, default(Vector3), 0f, 0, 0f, default(ZDOID), true)));
		}
	}
	private static IEnumerator Fall(string[] donors, Vector3 from, Vector3 to, float secs, float scale, System.Action land)
	{
		GameObject go = Picture(donors, from, Quaternion.LookRotation(to - from), scale, Ember, 1.3f, 0.3f);
		float t0 = Time.time;
		while (Time.time - t0 < secs)
		{
			if (go != null) go.transform.position = Vector3.Lerp(from, to, (Time.time - t0) / secs);
			yield return null;
		}
		if (go != null)
		{
			VanillaLook.Cut(go, 0f, 0.15f);
			UnityEngine.Object.Destroy(go, 0.3f);
		}
		// land is invoked even when no picture spawned, so the impact still plays.
		land?.Invoke();
	}
	private static void Play(DropLooks.Look look, Vector3 at, Vector3 dir, float size, SpellLooks.Tone tone, Character actor, float seconds, Vector3 to, float a, int seed, float b, ZDOID follow, bool local)
	{
		// Only counts the look and plays its recipe. The extra steps and the per-look handling in
		// Show do not run here.
		Shown[(int)look]++;
		SpellLooks.Step[] recipe;
		if (recipes.TryGetValue(look, out recipe)) SpellLooks.Steps(recipe, at, dir, size, tone, seconds);
	}
	private static IEnumerator Bolt(Vector3 from, Vector3 to, float speed)
	{
		GameObject go = Picture(new string[] { "Imp_fireball_projectile", "vfx_Burning" }, from, Quaternion.LookRotation(to - from), 1.6f, Ember, 1.2f, 0.4f);
		// The flight takes distance divided by speed, with speed never below 1. For 10 m at speed
		// 20 that is 0.5 s, and the arc peaks halfway at min(2, 1.5) = 1.5 m.
		float total = Vector3.Distance(from, to) / Mathf.Max(1f, speed);
		float t0 = Time.time;
		while (Time.time - t0 < total && go != null)
		{
			float f = (Time.time - t0) / total;
			go.transform.position = Vector3.Lerp(from, to, f) + Vector3.up * Mathf.Sin(f * Mathf.PI) * Mathf.Min(2f, Vector3.Distance(from, to) * 0.15f);
			yield return null;
		}
		if (go != null)
		{
			VanillaLook.Cut(go, 0f, 0.15f);
			UnityEngine.Object.Destroy(go, 0.3f);
		}
	}
	private static void Line(Vector3 from, Vector3 to)
	{
		// Segments shorter than 0.2 m (0.04 squared) are not drawn.
		if ((to - from).sqrMagnitude < 0.04f) return;
		Smite.DrawBolt(from, to, new Color(0.7f, 0.95f, 0.45f, 1f), new Color(Rot.r, Rot.g, Rot.b, 0.7f), 0.07f, 0.03f);
	}

	/// <summary>
	/// CometArea is the radius at which the meteor is drawn at scale 1, and CometSpeed is the
	/// distance it covers per second of fall.
	/// </summary>
	private const float CometArea = 5f, CometNatural = 6f, CometSpeed = 30f;
	/// <summary>
	/// Record of the last meteor spawned, the donor name it came from, and how many have spawned,
	/// kept in public fields.
	/// </summary>
	public static GameObject LastMeteor;
	public static string MeteorDonor = "";
	public static int Meteors;
	private static readonly string[] CometDonors = new string[] { "projectile_meteor", "Imp_fireball_projectile" };
	private static IEnumerator CometFall(Vector3 at, float radius, float delay)
	{
		// Ends the fall exactly at the delay. A delay of 2 s waits 1 s and falls for 1 s; a delay
		// of 0.5 s waits 0.15 s and falls for 0.35 s.
		float fall = Mathf.Min(1f, delay * 0.7f);
		yield return new WaitForSeconds(Mathf.Max(0f, delay - fall));
		Vector3 outward = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f) * Vector3.forward;
		Vector3 to = at + Vector3.up * 0.3f;
		// The start lies along a steep slant above a random heading, 30 m away per second of fall.
		Vector3 from = to + (outward * 0.9f + Vector3.up).normalized * CometSpeed * fall;
		GameObject go = VanillaLook.Play(CometDonors, from, Quaternion.LookRotation(to - from), true);
		if (go != null)
		{
			foreach (CamShaker shake in go.GetComponentsInChildren<CamShaker>(true)) UnityEngine.Object.Destroy(shake);
			// Scale follows radius / 5 clamped to 0.5..2.5, so a radius of 5 draws at scale 1 and
			// 20 draws at scale 2.5.
			VanillaLook.Scale(go, Mathf.Clamp(radius / CometArea, 0.5f, 2.5f));
			VanillaLook.Dim(go, 0.4f);
			VanillaLook.Thin(go, 0.45f, 0.3f);
			DropLooks.LastMeteor = go;
			DropLooks.MeteorDonor = go.name.Replace("(Clone)", "");
			DropLooks.Meteors++;
			DropLooks.held.Add(go);
		}
		float t0 = Time.time;
		while (Time.time - t0 < fall)
		{
			if (go != null) go.transform.position = Vector3.Lerp(from, to, (Time.time - t0) / fall);
			yield return null;
		}
		if (go != null)
		{
			// Meshes are hidden at the moment of impact while the rest of the effect fades through
			// Cut.
			foreach (MeshRenderer core in go.GetComponentsInChildren<MeshRenderer>(true)) core.enabled = false;
			VanillaLook.Cut(go, 0f, 0.25f);
		}
		Play(DropLooks.Look.CometImpact, at + Vector3.up * 0.2f, Vector3.up, radius, SpellLooks.Tone.Fire, null, 0f, default(Vector3), 0f, 0, 0f, default(ZDOID), true);
		WaveFx.AreaLocal(WaveFx.Cue.SlamImpact, at, Vector3.up, radius);
	}

	/// <summary>
	/// Whether a Seed or Mark component currently sits on the character.
	/// </summary>
	public static bool Seeded(Character c) => c != null && c.GetComponent<Seed>() != null;
	public static bool Marked(Character c) => c != null && c.GetComponent<Mark>() != null;

	public static string SpikeDonor = "";
	private static readonly System.Collections.Generic.HashSet<int> orbsEnded = new System.Collections.Generic.HashSet<int>();
	private static readonly Color BoltCore = new Color(0.86f, 0.88f, 1f, 1f);
	private static readonly Color BoltEdge = new Color(0.45f, 0.7f, 1f, 0.8f);
	/// <summary>
	/// Candidate prefab names handed to Picture for each effect; the prewarm also loads them.
	/// </summary>
	private static readonly string[] SparkDonors = new string[] { "hatchling_cold_projectile", "projectile_splitner_lightning" };
	private static readonly string[] OrbDonors = new string[] { "FrozenKing_P2_Projectile_Eikthyr", "FrozenKing_P2_Projectile_Fader", "hatchling_cold_projectile" };

	private static readonly string[] StoneDonors = new string[] { "Imp_fireball_projectile", "vfx_Burning" };
	/// <summary>
	/// Spike tries these names in order and keeps the first whose model has a mesh.
	/// </summary>
	private static readonly string[] SpikeDonors = new string[] { "Turret_projectilebone", "arbalest_projectile_bone", "BoltBone", "BoneFragments" };

	private sealed class Seed : MonoBehaviour
	{
		private float born;
		private float until;
		private GameObject flame;
		private Light glow;
		private Character on;
		private float nextTick;

		public static void On(Character who, float secs)
		{
			if (who == null) return;
			// A second call reuses the existing component and restarts its timer instead of
			// stacking a second seed.
			Seed seed = who.GetComponent<Seed>() ?? who.gameObject.AddComponent<Seed>();
			seed.on = who;
			seed.born = Time.time;
			seed.until = Time.time + Mathf.Max(0.2f, secs);
			seed.nextTick = 0f;
		}
		private void Update()
		{
			// The component removes itself, and OnDestroy takes the flame with it.
			if (on == null || on.IsDead() || Time.time > until)
			{
				UnityEngine.Object.Destroy(this);
				return;
			}
			// The flame sits just in front of the character at its radius plus 0.15 m, raised 0.2
			// m.
			Vector3 at = on.GetCenterPoint() + on.transform.forward * (on.GetRadius() + 0.15f) + Vector3.up * 0.2f;
			if (flame == null)
			{
				// The flame is created lazily and tried again each frame until it spawns.
				flame = VanillaLook.Play(new string[] { "vfx_Burning" }, at, Quaternion.identity, true);
				if (flame != null)
				{
					VanillaLook.Scale(flame, 0.55f);
					VanillaLook.Dim(flame, 0f);
					glow = DropLooks.Glow(flame, DropLooks.Ember, 3f, 1.5f);
				}
			}
			if (flame != null) flame.transform.position = at;
			float progress = Mathf.Clamp01((Time.time - born) / Mathf.Max(0.2f, until - born));
			// The pulse rate rises with the square of progress, from 2 to 12. Halfway through it
			// is 2 + 10·0.25 = 4.5.
			float rate = Mathf.Lerp(2f, 12f, progress * progress);
			// Brightness pulses between 0.6 and 0.6 plus a peak that grows from 1 to 3 as the fuse
			// runs.
			if (glow != null) glow.intensity = 0.6f + (0.5f + 0.5f * Mathf.Sin((Time.time - born) * rate * Mathf.PI)) * Mathf.Lerp(1f, 3f, progress);
			if (Time.time >= nextTick)
			{
				// Fuse ticks speed up with the rate: every 1 s at rate 2, every 1/6 s at rate 12.
				nextTick = Time.time + 1f / Mathf.Max(1f, rate * 0.5f);
				SpellLooks.Steps(DropLooks.extra[DropLooks.Look.BombSeed], at, Vector3.up, 1f, SpellLooks.Tone.Fire, 0f);
			}
		}
		private void OnDestroy()
		{
			if (flame != null) UnityEngine.Object.Destroy(flame);
		}
	}

	private sealed class Mark : MonoBehaviour
	{
		private float until;
		private GameObject drip;
		private Character on;

		public static void On(Character who, float secs)
		{
			if (who == null) return;
			Mark mark = who.GetComponent<Mark>() ?? who.gameObject.AddComponent<Mark>();
			mark.on = who;
			// A repeat call on a marked character only extends or shortens the time, keeping the
			// existing drip.
			mark.until = Time.time + Mathf.Max(0.2f, secs);
		}
		private void Update()
		{
			if (on == null || on.IsDead() || Time.time > until)
			{
				UnityEngine.Object.Destroy(this);
				return;
			}
			if (drip == null)
			{
				// Created lazily and retried every frame while missing. It is parented so that it
				// follows the character.
				drip = DropLooks.Picture(new string[] { "vfx_Poison", "vfx_Burning_green" }, on.GetCenterPoint(), Quaternion.identity, 1.2f, DropLooks.Rot, 1.3f, 0f);
				if (drip != null) drip.transform.SetParent(on.transform, true);
			}
		}
		private void OnDestroy()
		{
			// The drip is faded out through Cut instead of being destroyed at once.
			if (drip != null) VanillaLook.Cut(drip, 0f, 0.3f);
		}
	}

	private sealed class Bones : MonoBehaviour
	{
		private Character owner;
		private int wanted;
		private float until;
		private float spin;
		private readonly List<Transform> spikes = new List<Transform>();

		public static void Set(Character who, int count, float secs)
		{
			if (who == null) return;
			// The component is shared per character, so a new count and time replace the old ones.
			Bones bones = who.GetComponent<Bones>() ?? who.gameObject.AddComponent<Bones>();
			bones.owner = who;
			bones.wanted = Mathf.Clamp(count, 0, 12);
			bones.until = Time.time + Mathf.Max(0.2f, secs);
			// A count of zero or less removes the component, and OnDestroy then destroys every
			// spike.
			if (count <= 0) UnityEngine.Object.Destroy(bones);
		}
		public int Count => spikes.Count;

		private Transform Spike()
		{
			GameObject root = new GameObject("PT_BoneSpike");
			try
			{
				GameObject model = null;
				// A donor whose built model has no MeshFilter is destroyed, and the next name is
				// tried.
				foreach (string name in DropLooks.SpikeDonors)
				{
					GameObject donor = WaveFx.Resolve(name);
					if (donor == null) continue;
					model = CreatedTargets.BuildVisual(root.transform, donor.transform, 1f, default(Vector3), 0f);
					if (model.GetComponentsInChildren<MeshFilter>().Length != 0)
					{
						DropLooks.SpikeDonor = name;
						break;
					}
					UnityEngine.Object.Destroy(model);
					model = null;
				}
				if (model == null)
				{
					LogOnce.Say("[DropLooks]", "bone spike: no donor with a mesh", true);
					// Without any mesh the bare root still returns, so the orbit counts it as a
					// spike.
					return root.transform;
				}
				Bounds bounds = default(Bounds);
				bool any = false;
				// Builds a box in the model's local space from all eight corners of every mesh's
				// bounds, so child transforms are taken into account.
				foreach (MeshFilter filter in model.GetComponentsInChildren<MeshFilter>())
				{
					if (filter.sharedMesh == null) continue;
					Bounds mesh = filter.sharedMesh.bounds;
					for (int corner = 0; corner < 8; corner++)
					{
						Vector3 sign = new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1);
						Vector3 point = model.transform.InverseTransformPoint(filter.transform.TransformPoint(mesh.center + Vector3.Scale(mesh.extents, sign)));
						if (!any)
						{
							bounds = new Bounds(point, Vector3.zero);
							any = true;
						}
						else bounds.Encapsulate(point);
					}
				}
				Vector3 size = bounds.size;
				// Picks the longest side of the box as the spike's length axis; ties prefer x,
				// then y.
				Vector3 axis = size.x >= size.y && size.x >= size.z ? Vector3.right : size.y >= size.z ? Vector3.up : Vector3.forward;
				model.transform.localRotation = Quaternion.FromToRotation(axis, Vector3.forward);
				// Turns that axis to forward and shifts the model so the box's centre sits on the
				// root.
				model.transform.localPosition = -(model.transform.localRotation * bounds.center);
				float longest = Mathf.Max(size.x, Mathf.Max(size.y, size.z));
				// Scales the longest side to 0.6 m, within a factor of 0.2..4. A 1.5 m donor is
				// scaled by 0.4.
				model.transform.localScale = Vector3.one * Mathf.Clamp(0.6f / Mathf.Max(0.05f, longest), 0.2f, 4f);
				model.transform.localPosition *= model.transform.localScale.x;
				foreach (Renderer renderer in model.GetComponentsInChildren<Renderer>()) renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
			}
			catch (System.Exception ex)
			{
				LogOnce.Say("[DropLooks]", "bone spike: " + ex.Message, true);
			}
			SpellLooks.Steps(DropLooks.extra[DropLooks.Look.BoneForm], owner != null ? owner.GetCenterPoint() : root.transform.position, Vector3.up, 1f, SpellLooks.Tone.Physical, 0f);
			return root.transform;
		}
		private void Update()
		{
			if (owner == null || owner.IsDead() || Time.time > until)
			{
				UnityEngine.Object.Destroy(this);
				return;
			}
			while (spikes.Count < wanted) spikes.Add(Spike());
			spin += Time.deltaTime * 60f;
			Humanoid humanoid = owner as Humanoid;
			// The orbit centres on the right hand when the character is a humanoid with one,
			// otherwise on its centre point, then lifts 0.7 m and moves 0.2 m forward.
			Vector3 centre = (humanoid != null && humanoid.m_visEquipment != null && humanoid.m_visEquipment.m_rightHand != null ? humanoid.m_visEquipment.m_rightHand.position : owner.GetCenterPoint()) + Vector3.up * 0.7f + owner.transform.forward * 0.2f;
			int count = spikes.Count;
			for (int k = 0; k < count; k++)
			{
				if (spikes[k] == null) continue;
				// Spikes are spaced evenly around a 0.55 m circle that turns at 60° a second. Each
				// bobs by 0.05 m with its own phase k.
				Vector3 offset = Quaternion.AngleAxis(spin + 360f * k / Mathf.Max(1, count), Vector3.up) * Vector3.forward * 0.55f;
				spikes[k].position = centre + offset + Vector3.up * Mathf.Sin(Time.time * 3f + k) * 0.05f;
				// Each spike points outward along its spoke, tilted slightly upward.
				spikes[k].rotation = Quaternion.LookRotation(offset.normalized + Vector3.up * 0.15f);
			}
		}
		private void OnDestroy()
		{
			foreach (Transform spike in spikes) if (spike != null) UnityEngine.Object.Destroy(spike.gameObject);
			spikes.Clear();
		}
	}

	[HarmonyPatch(typeof(Player), "OnSpawned")]
	private static class Prewarm
	{
		/// <summary>
		/// Registers the handler on every player spawn. Preloading runs only for the local player
		/// on a client with graphics.
		/// </summary>
		private static void Postfix(Player __instance)
		{
			DropLooks.Register();
			if (__instance != Player.m_localPlayer || Env.Headless) return;
			try
			{
				Pictures();
				// Repeats the preload two frames later on the player's own coroutine.
				__instance.StartCoroutine(Again());
			}
			catch (System.Exception ex)
			{
				Plugin.Log?.LogWarning("[DropLooks] prewarm: " + ex.Message);
			}
		}
		private static IEnumerator Again()
		{
			yield return null;
			yield return null;
			Pictures();
		}
		private static void Pictures()
		{
			foreach (string[] donors in new string[][] { DropLooks.SparkDonors, DropLooks.OrbDonors, DropLooks.StoneDonors, DropLooks.CometDonors, new string[] { "vfx_Burning", "fx_HotGround", "Imp_fireball_projectile", "vfx_Poison", "vfx_Burning_green" } })
				foreach (string name in donors) VanillaLook.Picture(name);
			foreach (SpellLooks.Step[] recipe in DropLooks.recipes.Values)
				foreach (SpellLooks.Step step in recipe)
				{
					// Only picture steps of the recipe table are preloaded, and names starting
					// with sfx_ are skipped.
					if (!step.Picture) continue;
					foreach (string name in step.Names) if (!name.StartsWith("sfx_", System.StringComparison.Ordinal)) VanillaLook.Picture(name);
				}
		}
	}

	[HarmonyPatch(typeof(Game), "Start")]
	private static class Hook
	{
		/// <summary>
		/// Clearing the registered object makes the next Register call bind the handler again.
		/// </summary>
		private static void Postfix() => DropLooks.registered = null;
	}

	[HarmonyPatch(typeof(ZNet), "Awake")]
	private static class HookNet
	{
		/// <summary>
		/// Also clears the registered object when the network object wakes, so the next Register
		/// call binds the handler again.
		/// </summary>
		private static void Postfix() => DropLooks.registered = null;
	}
}
