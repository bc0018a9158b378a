/*
 * Plays the mirror's sound cues by borrowing audio the game already has loaded. Each Voice lists
 * source names to try in order, and Look caches the first one that yields clips, keeping that
 * result per voice until ZNetScene.instance changes. Play and Loop both build a fresh AudioSource
 * through Source: Play places it at a point and destroys it once it has finished, while Loop
 * attaches it to a transform and hands it back to the caller. Report runs Look over the listed
 * voices, so it also fills the cache. MirrorWhispers calls Play on a timer, at a random point on a
 * ring around its object.
 */
using UnityEngine;

namespace PassiveTree.Encounters.Mirror;

// The mirror's own voices, pulled out of sounds the game has already loaded - a ZSFX or an AudioSource on a prefab, tried in the order given. A voice none of whose sounds is in the game is not heard.
public static class MirrorSound
{
	/// <summary>
	/// Each V call takes volume, pitch and reach, then the names to try, best first. A reach of 0,
	/// as on Far, Boss and Wake, makes the sound non-spatial, so it is heard at the same level
	/// wherever the listener stands.
	/// </summary>
	public static readonly Voice Hum = V(0.30f, 0.55f, 26f, "sfx_shieldgenerator_wall_loop", "sfx_shieldgenerator_powered_loop"), Whisper = V(0.40f, 0.7f, 30f, "sfx_ghosts_idle", "sfx_ghost_idle", "sfx_wraith_idle"), Shatter = V(0.95f, 0.8f, 70f, "sfx_ice_destroyed", "sfx_clay_pot_break"), ShatterTail = V(0.7f, 0.6f, 70f, "sfx_shieldgenerator_shutdown", "sfx_wraith_death");
	public static readonly Voice StepIn = V(0.85f, 0.7f, 30f, "sfx_shieldgenerator_startup", "sfx_secretfound"), StepGlass = V(0.45f, 1.25f, 30f, "sfx_ice_hit", "sfx_ice_destroyed"), StepOut = V(0.75f, 0.85f, 30f, "sfx_shieldgenerator_shutdown", "sfx_secretfound");
	public static readonly Voice Far = V(0.34f, 0.42f, 0f, "sfx_shieldgenerator_powered_loop", "sfx_shieldgenerator_wall_loop"), FarVoice = V(0.50f, 0.55f, 45f, "sfx_ghosts_idle", "sfx_wraith_idle", "sfx_ghost_idle");
	public static readonly Voice Wave = V(0.85f, 0.75f, 60f, "sfx_ghost_alert", "sfx_wraith_alerted"), WaveLast = V(0.95f, 0.65f, 60f, "sfx_wraith_alerted", "sfx_ghost_alert"), Boss = V(1.00f, 0.6f, 0f, "sfx_fader_bell", "sfx_gdking_spawn", "sfx_DraugrSpawn"), BossBreath = V(0.9f, 0.55f, 60f, "sfx_wraith_alerted", "sfx_ghost_alert"), Still = V(0.85f, 0.8f, 0f, "sfx_bossstone_attach_done", "sfx_secretfound");
	public static readonly Voice TotemSet = V(0.9f, 0.75f, 40f, "sfx_offering", "sfx_runestone_activate"), TotemHum = V(0.22f, 0.75f, 18f, "sfx_stafffrostorbs_shield_loop", "sfx_shieldgenerator_powered_loop"), TotemTaken = V(0.7f, 1.1f, 30f, "sfx_pickable_pick", "sfx_lootspawn");
	public static readonly Voice Drawn = V(0.8f, 1.15f, 45f, "sfx_wraith_death", "sfx_ghost_death", "sfx_ghosts_death"), DrawnRush = V(0.55f, 0.8f, 45f, "sfx_stafffrostorbs_shield_spawn", "sfx_staff_lightning_charge", "sfx_icestaff_start"), Swallowed = V(0.8f, 0.62f, 45f, "sfx_lootspawn", "sfx_runestone_activate"), SwallowedBoss = V(1.0f, 0.5f, 80f, "sfx_fader_bell", "sfx_gdking_spawn", "sfx_bossstone_attach_done");
	public static readonly Voice TotemFull = V(1.0f, 0.6f, 80f, "sfx_shieldgenerator_startup", "sfx_bossstone_attach_done"), TotemLift = V(0.85f, 0.8f, 40f, "sfx_runestone_interact", "sfx_offering", "sfx_secretfound");
	public static readonly Voice Spin = V(0.9f, 0.85f, 50f, "sfx_frozenking_frozentwirl_wind", "sfx_fallenvalkyrie_attack_spin_charge", "sfx_staff_lightning_charge", "sfx_StaffLightning_charge"), Swish = V(0.5f, 0.8f, 35f, "sfx_stonegolem_attack_wosh", "sfx_kromsword_swing", "sfx_sword_swing"), SpinEnd = V(0.9f, 0.9f, 50f, "sfx_stafffrostorbs_shield_bounce", "sfx_staff_lightning_fire", "sfx_StaffLightning_fire", "sfx_lootspawn"), TotemDrop = V(0.8f, 0.7f, 30f, "sfx_lootspawn", "sfx_drop"), ShardDrop = V(0.85f, 1.3f, 35f, "sfx_ice_hit", "sfx_coins_placed");
	public static readonly Voice Refused = V(0.6f, 0.7f, 30f, "sfx_ghost_hurt", "sfx_ghosts_hurt", "sfx_wraith_hit");
	public static readonly Voice Grow = V(0.95f, 0.7f, 60f, "sfx_staff_elder_grow", "sfx_morkhalla_gate_open_start", "sfx_shieldgenerator_startup"), GrowGlass = V(0.6f, 0.55f, 60f, "sfx_ice_hit", "sfx_ice_destroyed"), GrowDone = V(0.9f, 0.7f, 60f, "sfx_bossstone_attach_done", "sfx_secretfound");
	public static readonly Voice Fold = V(0.95f, 0.6f, 70f, "sfx_shieldgenerator_shutdown", "sfx_morkhalla_gate_slide", "sfx_stonedoor_sliding_open"), Unfold = V(0.95f, 0.75f, 60f, "sfx_OpenPortal", "sfx_shieldgenerator_startup");
	public static readonly Voice Wake = V(1.0f, 0.7f, 0f, "sfx_deepnorth_gate_activate", "sfx_runestone_activate", "sfx_offering"), WakeBell = V(0.9f, 0.75f, 0f, "sfx_fader_bell", "sfx_gdking_spawn");
	public static readonly Voice Spit = V(0.85f, 0.75f, 60f, "sfx_fallenvalkyrie_attack_spit_projectile", "sfx_gjall_spit", "sfx_blobtar_attack_spit", "sfx_staffspiritcaller_cast"), SpitLand = V(0.7f, 0.85f, 45f, "sfx_frozenking_spirit_summon", "sfx_staffspiritcaller_summon", "sfx_skull_summon_skeleton", "sfx_spawn"), WaveDown = V(0.75f, 1.2f, 0f, "sfx_runestone_interact", "sfx_secretfound"), CastOut = V(1.0f, 0.6f, 0f, "sfx_wraith_death", "sfx_ghost_death");
	public static readonly Voice Shape = V(0.3f, 0.8f, 30f, "sfx_ghosts_footstep", "sfx_ghost_hurt"), HazeLoop = V(0.45f, 0.5f, 24f, "sfx_wraith_idle", "sfx_ghosts_idle", "sfx_shieldgenerator_wall_loop"), HazeCall = V(0.9f, 0.65f, 60f, "sfx_wraith_alerted", "sfx_ghost_alert"), StormLoop = V(0.7f, 0.75f, 60f, "sfx_frozenking_frozentwirl_wind", "sfx_fallenvalkyrie_attack_spin_charge", "sfx_shieldgenerator_wall_loop"), StormRise = V(0.95f, 0.7f, 70f, "sfx_gdking_rootspawn", "sfx_staff_lightning_charge", "sfx_frozenking_frozentwirl_wind");
	public static readonly Voice Plant = V(1.0f, 0.7f, 60f, "sfx_stonegolem_attack_hit", "sfx_gdking_stomp", "sfx_bonemass_attack_aoe_start"), PlantHum = V(0.6f, 0.55f, 40f, "sfx_stafffrostorbs_shield_loop", "sfx_shieldgenerator_powered_loop");
	public static readonly Voice HuntFog = V(1.0f, 0.55f, 0f, "sfx_shieldgenerator_shutdown", "sfx_morkhalla_gate_slide", "sfx_wraith_death"), HuntWhisper = V(0.95f, 0.6f, 24f, "sfx_wraith_alerted", "sfx_ghost_alert", "sfx_ghosts_idle"), HuntWind = V(0.8f, 0.7f, 24f, "sfx_kromsword_swing", "sfx_sword_swing", "sfx_stonegolem_attack_wosh"), HuntStrike = V(0.9f, 0.85f, 40f, "sfx_stonegolem_attack_wosh", "sfx_kromsword_swing", "sfx_sword_swing");
	public static readonly Voice GreatToll = V(1.0f, 0.5f, 80f, "sfx_fader_bell", "sfx_gdking_spawn", "sfx_bossstone_attach_done"), ArchStone = V(0.55f, 0.85f, 45f, "sfx_build_hammer_stone", "sfx_ice_hit", "sfx_stonegolem_attack_hit"), ArchDone = V(0.95f, 0.62f, 70f, "sfx_bossstone_attach_done", "sfx_secretfound");
	public static readonly Voice AnvilStrike = V(0.95f, 0.62f, 55f, "sfx_gui_craftitem_forge", "sfx_build_hammer_metal", "sfx_metal_blocked"), AnvilRing = V(0.6f, 0.45f, 55f, "sfx_gui_repairitem_forge", "sfx_bossstone_attach_done", "sfx_ice_hit"), AnvilGone = V(0.9f, 0.7f, 50f, "sfx_wraith_death", "sfx_ghost_death", "sfx_shieldgenerator_shutdown");

	/// <summary>
	/// A Voice is a setting only. Look uses the instance itself as its cache key, so two voices
	/// with the same names are still looked up separately.
	/// </summary>
	public sealed class Voice
	{
		public string[] From;
		/// <summary>
		/// Spread is the random pitch jitter as a fraction. With 0.04, a pitch of 0.7 lands between
		/// 0.672 and 0.728. Reach is the distance at which a spatial sound has faded to silence.
		/// </summary>
		public float Volume = 1, Pitch = 1, Spread = 0.04f, Reach = 40;
	}

	/// <summary>
	/// A Found that Look creates always holds at least one clip, which Source and Report rely on
	/// when they index Clips.
	/// </summary>
	private sealed class Found
	{
		public AudioClip[] Clips;
		public UnityEngine.Audio.AudioMixerGroup Group;
	}

	private static Voice V(float volume, float pitch, float reach, params string[] from) => new Voice { From = from, Volume = volume, Pitch = pitch, Reach = reach };

	// What each voice was found to be, kept until the scene changes; a voice with nothing found is kept as null.
	private static readonly System.Collections.Generic.Dictionary<Voice, Found> found = new System.Collections.Generic.Dictionary<Voice, Found>();
	/// <summary>
	/// This records the scene the cache was filled in, so the cache empties itself once the game
	/// loads a new one.
	/// </summary>
	private static ZNetScene foundIn;

	private static Found Look(Voice v)
	{
		// The check runs before the cache lookup. Without it, clips and mixer groups belonging to
		// an unloaded scene could be handed out again.
		if (foundIn != ZNetScene.instance) { found.Clear(); foundIn = ZNetScene.instance; }
		// Misses are stored as null too, so a voice with no sound is searched and logged only once
		// per scene.
		if (found.TryGetValue(v, out var f)) return f;
		f = null;
		foreach (var name in v.From)
		{
			var go = WaveFx.Resolve(name);
			if (!go) continue;
			// Both lookups include inactive children, because the prefab's sound parts may be
			// switched off.
			var snd = go.GetComponentInChildren<ZSFX>(true);
			var src = go.GetComponentInChildren<AudioSource>(true);
			var clips = new System.Collections.Generic.List<AudioClip>();
			// ZSFX clips come first, and null entries are skipped. The AudioSource's single clip
			// is used only when the ZSFX gives nothing.
			if (snd && snd.m_audioClips != null) foreach (var c in snd.m_audioClips) if (c) clips.Add(c);
			if (clips.Count == 0 && src && src.clip) clips.Add(src.clip);
			// A prefab that resolves but carries no usable clip counts as missing, and the search
			// moves on to the next name.
			if (clips.Count == 0) continue;
			// The mixer group is taken along as well, so the clip is played through the same channel as the original.
			f = new Found { Clips = clips.ToArray(), Group = src ? src.outputAudioMixerGroup : null };
			break;
		}
		if (f == null) Plugin.Log?.LogInfo("[Mirror] sound: none of " + string.Join(", ", v.From) + " is in this game");
		found[v] = f;
		return f;
	}

	/// <summary>
	/// Source always builds a new GameObject; the caller decides when to play it and who destroys
	/// it. When under is given, the sound sits at that transform's origin and at is ignored.
	/// </summary>
	private static AudioSource Source(Voice v, Found f, Vector3 at, Transform under, float volume, float pitch)
	{
		var go = new GameObject("PoV_MirrorSound");
		if (under) { go.transform.SetParent(under, false); go.transform.localPosition = Vector3.zero; }
		else go.transform.position = at;
		var a = go.AddComponent<AudioSource>();
		a.clip = f.Clips[Random.Range(0, f.Clips.Length)];
		a.outputAudioMixerGroup = f.Group;
		a.volume = v.Volume * volume;
		// For example, StepGlass (pitch 1.25) played with pitch 1 and a roll of +0.03 gives 1.25 ×
		// 1 × 1.03 ≈ 1.29.
		a.pitch = v.Pitch * pitch * (1 + Random.Range(-v.Spread, v.Spread));
		a.dopplerLevel = 0; // the sound should not swing in pitch as the listener moves
		a.playOnAwake = false;
		// The sound stays at full volume out to minDistance, then falls off linearly to nothing at
		// Reach. Reach 30 gives min(3, 4.5) = 3. TotemHum's 18 gives min(3, 2.7) = 2.7.
		if (v.Reach > 0) { a.spatialBlend = 1; a.rolloffMode = AudioRolloffMode.Linear; a.minDistance = Mathf.Min(3, v.Reach * 0.15f); a.maxDistance = v.Reach; }
		else a.spatialBlend = 0;
		return a;
	}

	/// <summary>
	/// Volume and pitch multiply the voice's own values. after delays the start in seconds.
	/// </summary>
	public static void Play(Voice v, Vector3 at, float volume = 1, float pitch = 1, float after = 0, float vol = -1, float delay = -1)
	{
		// Nothing is made on a headless instance, and nothing is made when the voice found no
		// clip.
		if (Env.Headless || v == null) return;
		if (vol >= 0) volume = vol;
		if (delay >= 0) after = delay;
		var f = Look(v);
		if (f == null) return;
		var a = Source(v, f, at, null, volume, pitch);
		if (after > 0) a.PlayDelayed(after); else a.Play();
		// The lifetime covers the delay plus the clip's length at its actual pitch, plus a margin.
		// For a 2 s clip at pitch 0.5 with after 1, that is 1 + 4 + 0.3 = 5.3 s. The 0.1 floor
		// keeps the division finite.
		Object.Destroy(a.gameObject, after + a.clip.length / Mathf.Max(0.1f, Mathf.Abs(a.pitch)) + 0.3f);
	}

	// A voice kept on the thing that makes it, looping for as long as that thing stands; the caller stops it.
	public static AudioSource Loop(Voice v, Transform under)
	{
		// Returns null on a headless instance, on a null voice or transform, or when nothing was
		// found, so callers must check before stopping it.
		if (Env.Headless || v == null || !under) return null;
		var f = Look(v);
		if (f == null) return null;
		// Because the source is parented to under, it is destroyed along with that object if the
		// caller never stops it.
		var a = Source(v, f, under.position, under, 1, 1);
		a.loop = true;
		a.time = Random.value * a.clip.length * 0.9f; // not every ring breathing in step
		a.Play();
		return a;
	}

	// The voices and the clip each was found to use, or NONE - a check of which sounds this game actually has.
	public static string Report()
	{
		var lines = new System.Collections.Generic.List<string>();
		var all = new[] { ("hum", Hum), ("whisper", Whisper), ("shatter", Shatter), ("shatter tail", ShatterTail), ("step in", StepIn), ("step glass", StepGlass), ("step out", StepOut), ("far", Far), ("far voice", FarVoice), ("wave", Wave), ("last wave", WaveLast), ("boss", Boss), ("boss breath", BossBreath), ("still", Still), ("totem set", TotemSet), ("totem hum", TotemHum), ("totem taken", TotemTaken), ("drawn", Drawn), ("drawn rush", DrawnRush), ("swallowed", Swallowed), ("swallowed boss", SwallowedBoss), ("totem full", TotemFull), ("totem lift", TotemLift), ("spin", Spin), ("swish", Swish), ("spin end", SpinEnd), ("totem drop", TotemDrop), ("shard drop", ShardDrop), ("refused", Refused), ("grow", Grow), ("grow glass", GrowGlass), ("grow done", GrowDone), ("fold", Fold), ("unfold", Unfold), ("wake", Wake), ("wake bell", WakeBell), ("spit", Spit), ("spit land", SpitLand), ("wave down", WaveDown), ("cast out", CastOut), ("shape", Shape), ("haze loop", HazeLoop), ("haze call", HazeCall), ("storm loop", StormLoop), ("storm rise", StormRise), ("plant", Plant), ("plant hum", PlantHum), ("hunt fog", HuntFog), ("hunt whisper", HuntWhisper), ("hunt wind", HuntWind), ("hunt strike", HuntStrike) };
		// Only the first clip's name is shown, followed by how many alternatives were found.
		// Calling this also loads every listed voice into the cache for the current scene.
		foreach (var (name, v) in all) { var f = Look(v); lines.Add(name + ": " + (f != null ? f.Clips[0].name + " x" + f.Clips.Length : "NONE")); }
		return string.Join("; ", lines);
	}
}

// A voice said every so often around where this sits, at a random moment between Least and Most seconds, when When allows; Around is how far from here the sound is placed.
public sealed class MirrorWhispers : MonoBehaviour
{
	/// <summary>
	/// Play returns at once when Voice is null, so a component left without one makes no sound.
	/// </summary>
	public MirrorSound.Voice Voice;
	public float Least = 8, Most = 17, Around = 6;
	/// <summary>
	/// When is checked only at the moment a whisper falls due. Null means always allowed.
	/// </summary>
	public System.Func<bool> When;

	private float next;
	/// <summary>
	/// The first whisper can come sooner than later ones. With the defaults it falls 3.2 to 17 s
	/// after enabling, against 8 to 17 s afterwards, and re-enabling restarts the wait.
	/// </summary>
	private void OnEnable() => next = Time.time + Random.Range(Least * 0.4f, Most);
	private void Update()
	{
		if (Time.time < next) return;
		// The next time is set before When is asked. A refused moment therefore still waits a full
		// interval instead of firing as soon as When allows.
		next = Time.time + Random.Range(Least, Most);
		if (When != null && !When()) return;
		var a = Random.value * Mathf.PI * 2;
		// The point lies on a circle of radius Around and is lifted by 0.3 × Around, so with
		// Around 6 the sound plays 6 m out and 1.8 m up.
		MirrorSound.Play(Voice, transform.position + new Vector3(Mathf.Cos(a), 0.3f, Mathf.Sin(a)) * Around);
	}
}
