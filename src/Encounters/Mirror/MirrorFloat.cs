/*
 * Animates one hovering pane each frame. Update first advances any shatter that has begun. It then
 * calls Sized to ease the child parts toward their target scale, blends between hovering and
 * resting through held, and places the pane above its recorded ground point with a chosen yaw.
 * Settle, Born and Shatter only change state that Update reads on later frames. Awake must capture
 * the ground point and home yaw before anything moves the transform, because every frame is placed
 * relative to them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree.Encounters.Mirror;

// A pane of glass hovering above the spot it was placed on. It bobs and sways, turns toward a
// nearby player until it is set down, grows in and shrinks away, and can be shattered.
public sealed class MirrorFloat : MonoBehaviour
{
    /// <summary>
    /// Grounded sets the target for held and switches turning to the home direction; clearing it
    /// lets the pane rise again over about 1.1 seconds.
    /// </summary>
    public bool Grounded;  // set down: no hovering, turned back to its home direction
    public bool Shut;      // shrunk back to nothing
    /// <summary>
    /// These are static, so changing one value changes every pane.
    /// </summary>
    public static float Height = 0.55f, Bob = 0.13f, Sway = 1.6f,
                        TurnRange = 16f, TurnSpeed = 80f, TurnTime = 0.7f;  // metres, degrees, deg/sec, seconds

    private Vector3 ground;
    /// <summary>
    /// turn is the angular velocity SmoothDampAngle carries between frames; seed shifts the sine
    /// phases so panes do not bob in step.
    /// </summary>
    private float yaw, turn, seed, home, held;     // held: 1 once fully set down

    public Vector3 Ground => ground;
    public float Home => home;   // the direction it faced when placed

    private float size = 1f;  // how big this pane is drawn: 0 gone, 1 full - see Sized()
    // How long the pane has been shattering, -1 while it is not.
    private float broken = -1f;
    public bool Breaking => broken >= 0f;
    public System.Action Gone;   // told once, after it has been destroyed
    public float Size => size;
    /// <summary>
    /// Sized aims for this size whenever Shut is false.
    /// </summary>
    public float Open = 1f;

    // The children that grow and shrink with the pane, and their full sizes.
    private Transform[] parts;
    private Vector3[] sizes;
    private Light lamp;
    private float spun;            // extra degrees of turn while growing or shrinking
    private bool growing;          // it came up from nothing through Born()

    public bool Whole => size > 0.95f && broken < 0f;
    private void Awake()
    {
        ground = transform.position;
        yaw = home = transform.eulerAngles.y;
        // seed falls in [0, 30) and is added to Time.time as a phase offset.
        seed = Random.value * 30f;
    }

    private void Start()
    {
        // A low hum off every pane, and whispers around it while no room fight is on.
        AudioSource hum = MirrorSound.Loop(MirrorSound.Hum, transform);
        MirrorWhispers whispers = gameObject.AddComponent<MirrorWhispers>();
        whispers.Voice = MirrorSound.Whisper;
        whispers.Around = 4f;
        whispers.When = () => MirrorRoom.Active == null;
        // Quiet only runs when Loop returned a source.
        if (hum != null) StartCoroutine(Quiet(hum));
    }

    // The hum is gone during the fight, so the room is still then.
    private System.Collections.IEnumerator Quiet(AudioSource hum)
    {
        while (hum != null)
        {
            // Volume moves by 0.6 per second toward the target, and the loop ends once the source
            // is destroyed.
            hum.volume = Mathf.MoveTowards(hum.volume, MirrorRoom.Active == null ? MirrorSound.Hum.Volume : 0f, Time.deltaTime * 0.6f);
            yield return null;
        }
    }

    public void Settle()  // it has touched down - turn round, whatever way round it was
    {
        Grounded = true;
        // held jumps straight to 1, so rise becomes 0 on the next frame and the pane snaps to the
        // ground instead of easing down.
        held = 1f;
        yaw = home;
        turn = 0f;
    }

    // Comes up from almost nothing, with the growing sounds played over it.
    public void Born()
    {
        size = 0.05f; // Sized() grows it from here
        // growing keeps Sized running even while size already equals its target.
        growing = true;
        MirrorSound.Play(MirrorSound.Grow, ground, 1f, 1f, 0f);
        MirrorSound.Play(MirrorSound.GrowGlass, ground, 1f, 1f, 0.5f);
        MirrorSound.Play(MirrorSound.GrowGlass, ground, 0.8f, 1.3f, 1.1f);
    }
	    private void Sized()
	    {
	        // Caches the direct children with these names once, along with their scales at that
	        // moment; all later scaling is relative to those first-seen sizes.
	        if (parts == null)  // the glass, the mist and the light, with their full sizes
	        {
	            List<Transform> all = new();
	            foreach (Transform t in transform) if (t.name == "glass" || t.name == "mist" || t.name == "light") all.Add(t);
	            parts = all.ToArray();
	            sizes = new Vector3[parts.Length];
	            for (int i = 0; i < parts.Length; i++) sizes[i] = parts[i].localScale;
	            Transform lt = transform.Find("light");
	            lamp = lt != null ? lt.GetComponent<Light>() : null;
	        }
	        float want = Shut ? 0f : Open;
	        if (Mathf.Approximately(size, want) && !growing) return;
	        float was = size;
	        // Growing moves at 1/1.8 per second, so 0 to 1 takes 1.8 s; shrinking takes 1 s.
	        size = Mathf.MoveTowards(size, want, Time.deltaTime / (want > size ? 1.8f : 1f));

	        // Eased size with a slight swell partway through.
	        float eased = Mathf.SmoothStep(0f, 1f, size);
	        // At size 0.5, eased is 0.5 and scale is 0.5 × (1 + 0.16 × 1) = 0.58; the 0.015 floor
	        // keeps children from reaching zero scale.
	        float scale = Mathf.Max(0.015f, eased * (1f + 0.16f * Mathf.Sin(eased * 3.1415927f)));
	        for (int i = 0; i < parts.Length; i++)
	        {
	            if (parts[i] != null) parts[i].localScale = sizes[i] * scale;
	        }
	        // The light shrinks with it, and flares while it grows in.
	        if (lamp != null) lamp.range = 7.5f * Mathf.Max(0.1f, eased) + (growing ? 9f * Mathf.Sin(eased * Mathf.PI) : 0f);

	        // The turn is a spin that dies away as it reaches full size.
	        spun = (1f - eased) * (want > was || growing ? 540f : -400f);
	        // Fires on the frame when size crosses up to 1, or when a grow-in reaches its target.
	        if (growing ? Mathf.Approximately(size, want) : size >= 1f && was < 1f)
	        {
	            // Whole again - it grew in from nothing, so it has to say so as it stops
	            if (growing) MirrorSound.Play(MirrorSound.GrowDone, ground);
	            growing = false;
	            spun = 0f;
	            if (lamp != null) lamp.range = 7.5f * Mathf.Max(0.1f, eased);
	        }
	    }

    public void Shatter()  // break it, with the ice effect and the shattering sounds
    {
        // Later calls return here, so the effect and sounds play once.
        if (broken >= 0f) return;  // already on its way out
        broken = 0f;
        // The standard ice breaking, there at the glass where it stood.
        GameObject spark = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_ice_destroyed") : null;
        // The effect is created only when the prefab has no ZNetView. It appears at
        // MirrorGlass.Centre when that component exists, and otherwise at MirrorBuild.Middle in
        // this transform's space.
        if (spark != null && spark.GetComponent<ZNetView>() == null)
            Object.Instantiate(spark, GetComponent<MirrorGlass>() is { } gl ? gl.Centre : transform.TransformPoint(MirrorBuild.Middle), transform.rotation);
        MirrorSound.Play(MirrorSound.Shatter, transform.position);
        MirrorSound.Play(MirrorSound.ShatterTail, transform.position, 1f, 1f, 0.25f);
    }
    private void Update()
    {
        if (broken >= 0f)  // taking it apart - pulled outward, then gone
        {
            broken += Time.deltaTime;
            MirrorGlass g = GetComponent<MirrorGlass>();
            Material m = g != null && g.Glass != null ? g.Glass.sharedMaterial : null;
            if (m != null)
            {
                // _Pull follows squared progress from 0.11 to 6; at 0.8 s, progress is 0.5 and the
                // value is about 1.58.
                m.SetFloat("_Pull", Mathf.Lerp(0.11f, 6f, Mathf.Pow(Mathf.Clamp01(broken / 1.6f), 2)));
                m.SetFloat("_PullSpeed", 0.02f);
            }
            float progress = Mathf.Clamp01(broken / 1.6f);
            // Fills the cache when a shatter begins before Sized has ever run.
            if (parts == null) Sized();
            // The range peaks at 23.5 halfway through the 1.6 s.
            if (lamp != null) lamp.range = 7.5f + 16f * Mathf.Sin(progress * Mathf.PI);       // bloom through it while it goes
            if (parts != null)
            {
                // Everything but the glass thins away near the end; the glass stays until the last.
                float thin = 1f - Mathf.SmoothStep(0.8f, 1f, progress);
                for (int i = 0; i < parts.Length; i++) if (parts[i] != null && parts[i].name != "glass") parts[i].localScale = sizes[i] * Mathf.Max(0.01f, thin * Mathf.SmoothStep(0f, 1f, size));
            }
            // Gone is cleared before Destroy and invoked afterward, so it runs only once. The
            // early return skips movement on the final frame; earlier breaking frames still hover
            // and turn.
            if (broken > 1.6f) { System.Action after = Gone; Gone = null; Destroy(gameObject); after?.Invoke(); return; }
        }
        Sized();
        float t = Time.time + seed;
        Player p = Player.m_localPlayer;
        held = Mathf.MoveTowards(held, Grounded ? 1f : 0f, Time.deltaTime / 1.1f);  // held it sets down, and lets it go again

        // Set down, it turns back to its home direction; hovering, it turns toward a player in range.
        if (Grounded)
            yaw = Mathf.SmoothDampAngle(yaw, home, ref turn, 0.45f, 240f);
        else if (p != null)
        {
            Vector3 away = p.transform.position - ground;
            away.y = 0f;
            // The 0.5 lower bound, about 0.71 m, stops spinning when the player stands on the
            // spot. Out of range, turn resets so the next turn starts from rest.
            if (away.sqrMagnitude < TurnRange * TurnRange && away.sqrMagnitude > 0.5f)
                yaw = Mathf.SmoothDampAngle(yaw, Mathf.Atan2(away.x, away.z) * Mathf.Rad2Deg, ref turn, TurnTime, TurnSpeed);
            else
                turn = 0f;
        }

        // rise is 1 while hovering freely and 0 when fully set down.
        float rise = 1f - Mathf.SmoothStep(0f, 1f, held);
        float drift = Mathf.Sin(t * 0.8f) + 0.35f * Mathf.Sin(t * 1.9f + 1.3f);
        // drift stays within ±1.35, so at full rise the height ranges over 0.55 ± 0.1755 m.
        float yOff = (Height + Bob * drift) * rise;
        transform.SetPositionAndRotation(
            ground + Vector3.up * yOff,
            Quaternion.Euler(
                Sway * rise * Mathf.Sin(t * 0.6f),
                (held >= 1f ? home : yaw) + spun + 1.2f * rise * Mathf.Sin(t * 0.43f),
                Sway * 0.7f * rise * Mathf.Sin(t * 0.5f + 2f)));
    }
}
