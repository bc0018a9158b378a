/*
 * Broadcasts brand spell visuals to every client through one routed RPC and draws them locally.
 * Play writes look, position, direction, size, kind, actor ZDOID, duration, rune id and beam end
 * into a package, and Show reads them back in exactly that order, so the two must change together.
 * Show keeps one Rune per id in a shared dictionary: Mark and Ground create it, Pulse restacks it
 * and End closes it. Strike starts a falling-fireball coroutine and Jump draws a line, then any
 * recipe steps for that look and kind play. Every spawned object is tracked in held, so ClearAll
 * can destroy them all when the player leaves.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree.Gems {
  /// Every brand beat on other people's screens. The positions ride in the package so
  /// each client draws them without asking — the actor's own proc is remote for everyone
  /// but its owner. One rune per actor, recoloured and restacked on top.
  public static class BrandLooks {
    /// <summary>
    /// Count is only a bound: Show drops any value outside 0 to Count and Shown is sized by it, so
    /// a new look must go before Count.
    /// </summary>
    public enum Look { Cast, Mark, Ground, End, Strike, Pulse, Jump, Count }

    static readonly Color Ember  = SpellLooks.Colour(SpellLooks.Tone.Fire);
    static readonly Color RotGreen = new Color32(110, 184, 50, 255);

    /// By look, by poison-ness. Vanilla assets only.
    static readonly Dictionary<Look, SpellLooks.Step[]>[] recipes = {
      // Ember
      new Dictionary<Look, SpellLooks.Step[]> {
        { Look.Cast, new[] { S(0.5f, false, false, "fx_DvergerMage_Fire_hit", "fx_clusterbombstaff_hit")
                              .Cut(.15f, .3f).Thin(.5f, .5f).Dim(.3f),
                              S(0.6f, false, false, "sfx_fire_ignite", "sfx_fireball_launch") } },
        { Look.Strike, new[] { S(0.3f, false, false, "sfx_fireball_launch") } },
      },
      // Rot
      new Dictionary<Look, SpellLooks.Step[]> {
        { Look.Cast, new[] { S(0.6f, true, false, "vfx_poisonarrow_hit")
                              .Cut(.25f, .4f).Thin(.7f, .7f),
                              S(0.6f, false, false, "sfx_Poison_Start", "sfx_blob_attack") } },
        { Look.Pulse, new[] { S(0.35f, true, false, "vfx_poisonarrow_hit")
                              .Cut(.2f, .35f).Thin(.35f, .5f).Dim(.2f),
                              S(0.3f, false, false, "sfx_Poison_Start", "sfx_blob_hit") } },
      },
    };
    /// <summary>
    /// Shorthand that forwards to SpellLooks.S so the recipe tables stay short.
    /// </summary>
    static SpellLooks.Step S(float scale, bool tint, bool fit, params string[] n) {
      return SpellLooks.S(scale, tint, fit, n);
    }

    /// <summary>
    /// Played by Stone where the fireball lands, scaled by the strike's size.
    /// </summary>
    static readonly SpellLooks.Step[] Impact = {
      S(1f, false, true, "fx_fireball_staff_explosion").Nat(6f).Cut(.3f, .5f).Thin(.6f, .6f).Dim(.4f),
      S(.35f, false, false, "fx_HotGround").Pic().Cut(.8f, .5f),
      S(.4f, false, false, "sfx_fireball_explode", "sfx_fader_meteor_impact"),
    };

    /// <summary>
    /// The handler name: sender and receiver must use the same string.
    /// </summary>
    const string Rpc = "PT_BrandLook";
    /// <summary>
    /// Remembers which RPC instance already has the handler, so Register adds it once per instance.
    /// </summary>
    static ZRoutedRpc registered;

    /// <summary>
    /// Clearing this on Game.Start and ZNet.Awake makes the next Play register again on the new
    /// session's RPC instance.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(Game), "Start")] static class Hook  { static void Postfix() { registered = null; } }
    [HarmonyLib.HarmonyPatch(typeof(ZNet), "Awake")] static class HookNet { static void Postfix() { registered = null; } }

    static void Register() {
      if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
      // Exceptions inside Show are caught and logged, so a malformed package does not escape the
      // handler.
      ZRoutedRpc.instance.Register<ZPackage>(Rpc, (s, pkg) => {
        try { Show(pkg); } catch (System.Exception e) { LogOnce.Say("[BrandLooks]", e.Message, true); }
      });
      registered = ZRoutedRpc.instance;
    }

    public static void Play(Look look, Vector3 at, Vector3 dir, float size, int kind,
                            Character actor = null, float seconds = 0f, int id = 0, Vector3 to = default) {
      // Registering before sending lets this client receive its own broadcast.
      Register();
      var pkg = new ZPackage();
      pkg.Write((int)look); pkg.Write(at); pkg.Write(dir); pkg.Write(size); pkg.Write(kind);
      // Only an actor with a valid network view is sent; otherwise ZDOID.None goes out and
      // receivers draw without a host to follow.
      pkg.Write(actor != null && actor.m_nview != null && actor.m_nview.IsValid() ? actor.GetZDOID() : ZDOID.None);
      pkg.Write(seconds);                // how long the rune stays (the buff duration)
      pkg.Write(id);                     // which actor's rune, so each brand has its own
      pkg.Write(to);                     // what the line runs to for a beam
      // Target 0L is ZRoutedRpc's address for everybody. With no RPC instance, as before a
      // session, the package is rewound to position 0 and shown directly.
      if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, pkg);
      else { pkg.SetPos(0); Show(pkg); }
    }

    /// One rune per actor: a re-cast or a counter-proc recolours and restacks the
    /// one already burning, and only dies when its buff goes.
    static readonly Dictionary<int, Rune> runes = new Dictionary<int, Rune>();

    static void Show(ZPackage pkg) {
      var look = (Look)pkg.ReadInt();
      var at = pkg.ReadVector3(); var dir = pkg.ReadVector3(); var size = pkg.ReadSingle(); var kind = pkg.ReadInt();
      var id = pkg.ReadZDOID();
      // The actor can be missing on a client that has not loaded it; host is then null and the
      // rune stays where it was placed.
      GameObject who = id != ZDOID.None && ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
      var host = who != null ? who.GetComponent<Character>() : null;
      float secs = pkg.ReadSingle();
      int rune = pkg.ReadInt();
      var to = pkg.ReadVector3();

      // End is handled before the headless and distance checks, so a rune is closed and forgotten
      // even when this client draws nothing. Close only starts a fade; the object dies in Update.
      if (look == Look.End) { if (runes.TryGetValue(rune, out var r) && r != null) r.Close(); runes.Remove(rune); }

      // Headless processes draw nothing. Out-of-range looks are dropped here before they index
      // Shown.
      if (Env.Headless || (int)look < 0 || (int)look >= (int)Look.Count) return;
      var cam = GameCamera.instance;
      // Squared distances are compared to avoid a square root; a camera farther than fx.audible
      // skips everything below.
      if (cam != null && (cam.transform.position - (Vector3)at).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible")) return;
      Shown[(int)look]++;                                    // proof the package arrived
      // Kind 0 is fire and any other kind is nature; the recipe lookup clamps kind the same way
      // for positive values, so kind 2 uses the rot table.
      var tone = kind == 0 ? SpellLooks.Tone.Fire : SpellLooks.Tone.Nature;

      switch (look) {
        case Look.Mark: case Look.Ground: {
          // The new rune replaces any entry under the same id. Size is truncated to stacks: a size
          // of 3.7 gives 3 stacks and a glow of 1.36.
          if (runes.TryGetValue(rune, out var prev) && prev != null) prev.Close();
          var r = Rune.Make(kind == 0 ? Ember : RotGreen, host, at, secs);
          if (r != null) { runes[rune] = r; r.Stacks((int)size); }
          break;
        }
        case Look.Pulse:
          // Pulse changes only an existing rune; without one, only its recipe steps play.
          if (runes.TryGetValue(rune, out var old) && old != null) old.Stacks((int)size);
          break;
        case Look.Strike: SpellLooks.Runner.Go(Stone(at, size)); break;
        case Look.Jump: Lines.Draw(17, at, to, kind == 0 ? Ember : RotGreen, new Color(1, 1, 1, 0.2f), .08f, 0.35f, 0.3f); break;
      }
      // brand-specific extras for everything else, no per-brand code
      if (recipes[Mathf.Clamp(kind, 0, 1)].TryGetValue(look, out var steps))
        SpellLooks.Steps(steps, at, dir, size, tone, secs);
    }

    /// The strike's drop: a vanilla fireball falls from above onto the spot,
    /// then the impact plays there.
    static System.Collections.IEnumerator Stone(Vector3 at, float r) {
      // The start is 14 above the target, shifted sideways by up to 2; the next line resets the
      // height, so the random offset only moves it across the ground.
      var from = at + Vector3.up * 14f + UnityEngine.Random.insideUnitSphere.normalized * 2f;
      from.y = at.y + 14f;
      var go = VanillaLook.Play(StoneDonors, from, Quaternion.LookRotation(at - from), true);
      // held lets ClearAll destroy a fireball that is still falling when the player leaves.
      held.RemoveAll(h => h == null);
      if (go != null) { StonePicture = true; VanillaLook.Scale(go, 2.2f); VanillaLook.Dim(go, .8f); held.Add(go); }
      float t0 = Time.time;
      // A linear fall over 0.45 s: at 0.225 s it is halfway between from and at.
      while (Time.time - t0 < 0.45f) {
        if (go != null) go.transform.position = Vector3.Lerp(from, at, (Time.time - t0) / 0.45f);
        yield return null;
      }
      // The fireball fades and is destroyed 0.3 s later; the impact steps play at the target
      // whether or not a fireball was spawned.
      if (go != null) { VanillaLook.Cut(go, .0f, .15f); UnityEngine.Object.Destroy(go, .3f); }
      SpellLooks.Steps(Impact, at, Vector3.up, r, SpellLooks.Tone.Fire);
    }
    public static bool StonePicture;
    static readonly string[] StoneDonors = { "Imp_fireball_projectile", "projectile_fireball" };
    /// <summary>
    /// Every object this class creates, runes included; ClearAll destroys them all.
    /// </summary>
    static readonly List<GameObject> held = new List<GameObject>();

    /// Set once a rune has been drawn on this client.
    public static bool RuneDrawn;
    /// Per look, how many packages arrived.
    public static readonly int[] Shown = new int[(int)Look.Count];

    /// The brand itself drawn at its actor: a flat sigil on the ground under them,
    /// slowly turning, breathing — how a brand reads at a glance, at play distance.
    sealed class Rune : MonoBehaviour {
      Character host;
      Color colour;
      /// <summary>
      /// until is when the buff ends; t0 is the creation time that drives the fade-in, spin and
      /// pulse.
      /// </summary>
      float until, t0;
      bool closing;

      /// Made once per client when the look arrives; its Update keeps it on the actor's
      /// feet from then on, so it needs no input.
      public static Rune Make(Color c, Character host, Vector3 at, float secs) {
        // Without the line material Make returns null and Show stores no rune.
        var mat = Lines.Material;
        if (mat == null) return null;                        // headless, no draw
        var go = new GameObject("PT_BrandRune");
        go.transform.position = at;
        held.RemoveAll(h => h == null);
        held.Add(go);                                        // wiped with the rest at leave
        var r = go.AddComponent<Rune>();
        // Lifetime is at least 0.3 s, so a duration of zero still flashes; Update closes the rune
        // half a second after until.
        r.host = host; r.colour = c; r.until = Time.time + Mathf.Max(.3f, secs); r.t0 = Time.time;
        var lamp = go.AddComponent<Light>();
        lamp.type = LightType.Point; lamp.color = c; lamp.range = 2.4f; lamp.intensity = 0.6f;
        lamp.shadows = LightShadows.None;                    // cheap: no shadow pass per brand
        r.lamp = lamp;
        r.rim = Line(go, mat, true);    // the inner ring: tight and bright on the grass
        r.soft = Line(go, mat, true);   // an outer halo, fattened and ghosted
        r.stave = Line(go, mat, false);
        r.armA = Line(go, mat, false);
        r.armB = Line(go, mat, false);
        RuneDrawn = true;
        return r;
      }

      // The sigil: a circle, a stave, two angled arms — drawn flat by each line's own
      // transform, no primitive meshes.
      static readonly Vector3[] pts = new Vector3[Segs];

      /// <summary>
      /// Each line is a child rotated so its local plane lies flat; positions are set in world
      /// space every frame by Update.
      /// </summary>
      static LineRenderer Line(GameObject on, Material m, bool loop) {
        var seg = new GameObject("l");
        seg.transform.SetParent(on.transform, false);
        var l = seg.AddComponent<LineRenderer>();
        l.sharedMaterial = m; l.useWorldSpace = true; l.loop = loop;
        l.alignment = LineAlignment.Local;
        seg.transform.rotation = Quaternion.Euler(-90f, 0f, 0f);   // local xy -> world xz
        l.numCapVertices = 2;
        l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        l.receiveShadows = false;
        return l;
      }
      float glow = 1f;
      /// <summary>
      /// Each stack adds 0.12 brightness, clamped to 10 stacks: 4 stacks give 1.48 and the ceiling
      /// is 2.2.
      /// </summary>
      public void Stacks(int n) { glow = 1f + Mathf.Clamp(n, 0, 10) * 0.12f; }

      /// <summary>
      /// A second call does not restart the fade, so calls from Update and from End can overlap.
      /// </summary>
      public void Close() { if (!closing) { closing = true; closeAt = Time.time; } }
      float closeAt;
      /// <summary>
      /// pts is a static buffer of this size shared by both circles and every rune; SetPositions
      /// copies it into the renderer before it is refilled.
      /// </summary>
      const int Segs = 40;
      LineRenderer rim, soft, stave, armA, armB;
      Light lamp;

      void Update() {
        // The rune follows a living host; when the host dies or is missing, it stays where it was
        // last placed.
        if (host != null && !host.IsDead()) transform.position = host.transform.position;
        if (Time.time > until + .5f) Close();
        // Alpha rises to 1 over 0.25 s after creation and falls to 0 over 0.35 s after Close; 0.1
        // s into closing it is about 0.71.
        float a = closing ? 1f - (Time.time - closeAt) / .35f : Mathf.Clamp01((Time.time - t0) / .25f);
        if (a <= 0f) { UnityEngine.Object.Destroy(gameObject); return; }
        float t = Time.time - t0;
        // Radius 1.3, spinning 25 degrees per second.
        float r = 1.3f, spin = t * 25f;
        float breath = 1f + Mathf.Sin(t * 3f) * .06f;     // softer: it breathes, it doesn't flicker

        // Somewhere to stand it: the rune sits at the feet in standalone; in multiplayer
        // the synced filter pulls the sender up to chest height, so pin it to the ground
        // this client measures.
        var p = transform.position;
        ZoneSystem zs = ZoneSystem.instance;
        // Ground height is used unless it is more than 0.3 below the rune: an actor at 10 over
        // ground at 9 gives 9.78, and ground at 10.5 gives 10.58.
        float gy = zs != null && zs.GetGroundHeight(p, out float g) ? Mathf.Max(g, p.y - .3f) + .08f : p.y + .08f;
        var c = new Vector3(p.x, gy, p.z);

        // Two circles: a bright crisp one close in, a fatter ghost wider out — so it
        // reads on grass, stays clean on snow, and has a glow.
        for (int i = 0; i < Segs; i++) {
          float ang = (i / (float)Segs * 360f + spin) * Mathf.Deg2Rad;
          pts[i] = c + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r;
        }
        Set(rim, pts, Segs, .11f, 1.0f * a);
        for (int i = 0; i < Segs; i++) {
          // The outer ring turns the other way at 0.6 of the speed, with radius 1.3 × 1.18, so
          // about 1.53, and a breathing swing of 6 percent.
          float ang = (i / (float)Segs * 360f - spin * .6f) * Mathf.Deg2Rad;
          pts[i] = c + new Vector3(Mathf.Cos(ang), 0f, Mathf.Sin(ang)) * r * 1.18f * breath;
        }
        Set(soft, pts, Segs, .26f, .40f * a);

        // The sigil itself: the brand read without speech
        var k = Quaternion.Euler(0f, spin, 0f);
        // A stave 1.8 long, and below it two arms that cross; all three turn with the rings.
        Seg(stave, c + k * new Vector3(0f, 0f, -.9f), c + k * new Vector3(0f, 0f, .9f), .12f, a);
        Seg(armA, c + k * new Vector3(-.62f, 0f, .55f), c + k * new Vector3(.62f, 0f, -.15f), .10f, a);
        Seg(armB, c + k * new Vector3(.62f, 0f, .55f), c + k * new Vector3(-.62f, 0f, -.15f), .10f, a);

        // And it throws a little light, so a runeman finds his own stone without the overlay
        if (lamp != null) {
          lamp.transform.position = c + Vector3.up * .6f;
          // The lamp pulses between 0.4 and 0.6, scaled by stacks and by the fade.
          lamp.intensity = (.5f + Mathf.Sin(t * 4f) * .1f) * glow * a;
        }
      }
      void Set(LineRenderer l, Vector3[] p, int n, float w, float a) {
        l.positionCount = n; l.SetPositions(p); l.widthMultiplier = w;
        // glow can push colour channels above 1; alpha comes from the fade only.
        var col = new Color(colour.r * glow, colour.g * glow, colour.b * glow, a);
        l.startColor = col; l.endColor = col;
      }
      void Seg(LineRenderer l, Vector3 a, Vector3 b, float w, float fade) {
        l.positionCount = 2; l.SetPosition(0, a); l.SetPosition(1, b);
        l.widthMultiplier = w;
        var col = new Color(colour.r * glow, colour.g * glow, colour.b * glow, .95f * fade);
        l.startColor = col; l.endColor = col;
      }
    }

    /// Called on leave, so a rune on another world does not outlive it.
    internal static void ClearAll() {
      // The runes dictionary only points at components on these objects, so it is cleared with
      // them.
      foreach (var h in held) if (h != null) UnityEngine.Object.Destroy(h);
      held.Clear(); runes.Clear();
    }
  }
}
