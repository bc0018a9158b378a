using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class BeamSound
{
    /// <summary>
    /// The prefab is read only for its clip, mixer group and reach; nothing of it is spawned.
    /// </summary>
    private const string Prefab = "sfx_shieldgenerator_powered_loop";
    private const float Volume = 0.45f, FadeIn = 0.25f, FadeOut = 0.35f;

    private static AudioClip clip;
    private static UnityEngine.Audio.AudioMixerGroup group;
    private static bool looked;

    private static void Look()
    {
        if (looked) return;
        var found = WaveFx.Resolve(Prefab);
        // looked stays false until the prefab resolves, so a call made before the scene is ready
        // does not lock in a missing clip.
        if (found == null) return;                        // not there yet — the next call will look again
        looked = true;

        var host = found.GetComponent<ZSFX>();
        if (host != null && host.m_audioClips != null && host.m_audioClips.Length > 0) clip = host.m_audioClips[0];

        var src = found.GetComponent<AudioSource>();
        if (src != null)
        {
            group = src.outputAudioMixerGroup;
            maxDist = src.maxDistance;
            if (clip == null) clip = src.clip;
        }
        if (clip == null) LogOnce.Say("[BeamSound]", "no clip in sfx_shieldgenerator_powered_loop", true);
    }

    /// <summary>Looks the clip up ahead of the first hum.</summary>
    public static void Warm() => Look();

    /// Keep this body's hum going for `seconds` more. Positional: the hum sits on the body it belongs to,
    /// one loop per `who`.
    public static void Keep(long who, Vector3 at, float seconds)
    {
        if (Env.Headless) return;                         // a server playing it plays it for nobody
        Look();
        if (clip == null) return;

        if (!loops.TryGetValue(who, out var voice) || voice.Src == null)
        {
            var box = new GameObject("PT_LinkHum");
            UnityEngine.Object.DontDestroyOnLoad(box);

            var src = box.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = true;
            src.spatialBlend = 1f;
            src.volume = 0f;                              // faded in, not switched on
            src.outputAudioMixerGroup = group;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = maxDist;
            src.dopplerLevel = 0f;
            src.pitch = 1.05f;                           // the same sampled buzz, just the slightest bit brighter
            src.Play();
            loops[who] = voice = new Loop { Src = src };
        }

        voice.Src.transform.position = at;
        // A floor of 0.15 s keeps a zero or negative request from ending the hum on the very next
        // tick.
        voice.Until = Time.time + Mathf.Max(seconds, 0.15f);
    }

    /// Called from Player.LateUpdate — fade everything toward its target and let the spent loops go.
    public static void Tick()
    {
        if (loops.Count == 0) return;

        List<long> spent = null;
        foreach (var pair in loops)
        {
            var voice = pair.Value;
            if (voice.Src == null) { (spent ??= new List<long>()).Add(pair.Key); continue; }

            bool on = Time.time < voice.Until;
            // The step scales with Volume, so a full fade-in takes FadeIn seconds and a full
            // fade-out FadeOut seconds whatever the frame rate, e.g. 0.45 per 0.25 s is 1.8 volume
            // per second.
            voice.Src.volume = Mathf.MoveTowards(voice.Src.volume, on ? Volume : 0f, Time.deltaTime * Volume / (on ? FadeIn : FadeOut));

            // Only a loop that is past its time and already silent is destroyed; one renewed mid
            // fade-out rises again instead.
            if (!on && voice.Src.volume <= 0.001f)
            {
                UnityEngine.Object.Destroy(voice.Src.gameObject);
                (spent ??= new List<long>()).Add(pair.Key);
            }
        }
        // Keys are removed after the loop because changing the dictionary while enumerating it
        // throws.
        if (spent != null) foreach (var key in spent) loops.Remove(key);
    }

    /// The hum lasts no longer than it is kept, so it fades out soon after the link stops renewing it.
    [HarmonyPatch(typeof(Player), nameof(Player.LateUpdate))]
    private static class Run
    {
        private static void Postfix(Player __instance)
        {
            // LateUpdate runs for every Player in the scene; ticking only for the local one keeps
            // the fades at one step per frame.
            if (ReferenceEquals(__instance, Player.m_localPlayer)) BeamSound.Tick();
        }
    }

    /// Leaving the world destroys ZNetScene; the loops live on DontDestroyOnLoad objects, so they are let go here.
    [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.OnDestroy))]
    private static class SceneEnd
    {
        private static void Postfix()
        {
            foreach (var voice in loops.Values) if (voice.Src != null) UnityEngine.Object.Destroy(voice.Src.gameObject);
            loops.Clear();
        }
    }

    // ── one loop per body, so two links can stand near one another and still sound like two ──

    private sealed class Loop { public AudioSource Src; public float Until; }
    private static readonly Dictionary<long, Loop> loops = new();
    /// <summary>
    /// Kept when the prefab's AudioSource is absent; otherwise Look replaces it with that source's
    /// maxDistance.
    /// </summary>
    private static float maxDist = 35f;

}
