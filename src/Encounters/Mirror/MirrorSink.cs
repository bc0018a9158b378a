/*
 * Plays a one-shot effect in which a creature's or the player's body is drawn into a moving point,
 * or spat back out of it. Play loads the shaders once, builds an inactive holder object and hands
 * it to Begin. Begin clones the named prefab's animated body, strips its scripts, physics, lights
 * and sound, and redraws every kept renderer with one shared material. Each LateUpdate then drives
 * that material's pull and appear values, and places a cloud of mist particles along Road, a
 * spiralling path from the body's centre to wherever the sink delegate points that frame. The
 * callback fires once near the end, or from OnDestroy if the holder dies early.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree.Encounters.Mirror {
    /// <summary>
    /// The body, taken into the mist.
    ///
    /// A hunter being carried to the tomb. He went under without resisting - the old men's speed, a
    /// gauge away from a down-reaction, a flask not drunk - and the instant the ground dips he is
    /// swallowed whole: up off his feet, over the skyline, gone. There is no splash. The mist he is
    /// sucked into is this room's own veil - the same street, the same barrow, the same weight - so
    /// what is running has been running for centuries and he is under in perhaps two seconds, hair
    /// to mantle. When the mist reaches over him he is still a man; when his eyes stop knowing he is
    /// one, he can see Bolar, and is gone. The ground stays closed.
    ///
    /// The body is a live poser in the shader above, not its own mesh. Rebuilding a character out
    /// of lattice could only ever meet the skinning fight a real mesh had already cost: it would be
    /// the same old men wearing your chosen cloth again, it would still pose, and what the player
    /// sees of the swallowing must be their own body taken - the armour it has been wearing for
    /// twelve years. So this takes the caller's prefab, un-scripts and un-lights it, and hangs it
    /// under the same shader the old men are drawn through. The mist is always the room's. At the
    /// window the poser - which already ends up over the skyline - is finally struck, while the
    /// mist keeps running half a second and reveals. Portals carry a vanished body the same way.
    /// </summary>
    public sealed class MirrorSink : MonoBehaviour {
        private const string ShaderPath = "Assets/PT/Shaders/PoVMirrorSink.shader";

        /// <summary>
        /// These are shared by every run and loaded only on the first Play. asked is set before the
        /// lookups, so a missing or unsupported shader stays null for the rest of the session and
        /// is not looked up again.
        /// </summary>
        private static Shader shader;
        private static Shader mist;
        private static bool asked;

        /// <summary>
        /// Take this body up into the mist and hand out. The ground is overtopped - the body has
        /// been taken before it parts the earth after him - and everything loose on him goes with
        /// him: the mist returns his weapon.
        /// </summary>
        /// <param name="back">Toward the caller instead, for the body the mist vomits up. The mist
        /// season differs only here - draw it in, then spit it back at the thing that drew it:
        /// the direction flips, the mist lays its hand before the body moves, it lifts him
        /// straight up as he goes for good, and the window is just before he stops showing.</param>
        public static void Play(string prefab, Vector3 at, Func<Vector3> sink, bool boss,
                                Action swallowed, bool back = false, float loud = 1f,
                                float seconds = -1f) {
            // With no graphics or no target to move toward, nothing is drawn, but the callback
            // still runs at once so the caller's follow-up always happens.
            if (Env.Headless || sink == null) { swallowed?.Invoke(); return; }

            if (!asked) {
                asked = true;
                shader = Bundles.Shader(ShaderPath, "PoV/MirrorSink");
                // An unsupported shader counts as missing. A null body shader makes Begin skip the
                // clone, and a null mist shader makes Puffs skip the particle cloud.
                if (shader != null && !shader.isSupported) shader = null;
                // No street built under the body. The mist here IS the sky faded - the veil's own
                // smoke colour - so the eyes say he has gone from the world, not that the vision
                // closed at him. An unlit frame would be the one placid thing in the corridor.
                mist = Bundles.Shader("Assets/PT/Shaders/PoVMirrorMist.shader", "PoV/MirrorMist");
                if (mist != null && !mist.isSupported) mist = null;
                if (shader == null) Plugin.Log?.LogWarning("[Mirror] shader PoV/MirrorSink missing - bodies go into the totem unseen");
            }

            // The holder starts inactive so the component added below gets no LateUpdate before
            // its fields are set; Begin activates it.
            var go = new GameObject("PoV_MirrorSink") { transform = { position = at } };
            go.SetActive(false);
            var s = go.AddComponent<MirrorSink>();
            s.sink = sink;
            s.swallowed = swallowed;
            s.boss = boss;
            s.back = back;
            s.loud = loud;
            s.wanted = seconds;
            s.Begin(prefab, at);
        }

        float loud = 1f;
        float wanted = -1f;   // >0 uses this window instead of the swallow's default

        private Func<Vector3> sink;
        private Action swallowed;
        private Material look;
        private Material puffLook;
        /// <summary>
        /// age counts seconds since Begin and lasts is the run length, so age / lasts is the
        /// progress that every stage of LateUpdate is keyed to.
        /// </summary>
        private float age, lasts;
        /// <summary>
        /// far is the body's radius (at least 0.4 m), arc the peak upward lift of the path and
        /// twist the spiral turn in radians; all three go to the shader and are reused by the
        /// puffs.
        /// </summary>
        private float far, arc, twist;
        /// <summary>
        /// Centre of the kept renderers' bounds, fixed at Begin: the origin of every puff's road
        /// and the shader's _From.
        /// </summary>
        private Vector3 from;
        private bool boss, done, back;
        /// <summary>
        /// Puffs are tinted between these two colours according to how far along their road they
        /// are.
        /// </summary>
        private static readonly Color Grey = new Color(0.50f, 0.56f, 0.64f);
        private static readonly Color Cold = new Color(0.45f, 0.76f, 1f);
        private ParticleSystem puffs;
        /// <summary>
        /// buf holds one particle per seed and is rewritten every frame. seeds gives each puff four
        /// fixed random values in [0,1] for its home, size, spin and start delay.
        /// </summary>
        private ParticleSystem.Particle[] buf;
        private Vector4[] seeds;

        private void Begin(string prefab, Vector3 at) {
            lasts = boss ? 3.4f : 2.3f;
            arc = boss ? 2.4f : 1.1f;
            twist = boss ? 10f : 7f;
            // A forward run lasts 2.3 s (boss 3.4 s) and a spit 1.5 s (boss 2.2 s); a positive
            // wanted overrides either.
            if (back) lasts = boss ? 2.2f : 1.5f;
            if (wanted > 0f) lasts = wanted;
            // The facing is flattened to the ground plane so the clone turns only about the
            // vertical. For a spit it is reversed, so the body faces away from the sink.
            var toward = sink() - at; toward.y = 0f;
            if (back) toward = -toward;
            // This fallback box sits just above the ground point and is used when no clone is made
            // or no renderer is kept.
            var bounds = new Bounds(at + Vector3.up * 0.8f, Vector3.one * 1.2f);

            if (shader != null) {
                // Only the prefab's Animator object and its children, inactive ones included, are
                // cloned; anything above the Animator in the prefab is left out.
                var prefabGo = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
                var anim = prefabGo != null ? prefabGo.GetComponentInChildren<Animator>(true) : null;
                if (anim != null) {
                    // A facing is applied only when the flat distance exceeds 0.1 m (squared
                    // length 0.01). Closer than that, identity is used.
                    var go = Object.Instantiate(anim.gameObject, at,
                        toward.sqrMagnitude > 0.01f ? Quaternion.LookRotation(toward) : Quaternion.identity,
                        transform);
                    go.name = "likeness";
                    // The clone is parented to the unscaled holder, so copying the source's world
                    // scale reproduces its size.
                    go.transform.localScale = anim.transform.lossyScale;
                    // The holder is still inactive, so the clone's scripts have not woken yet.
                    // DestroyImmediate removes them, along with colliders, lights, audio and
                    // rigidbodies, before the holder is activated below.
                    foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(mb);
                    foreach (var l in go.GetComponentsInChildren<LODGroup>(true)) Object.DestroyImmediate(l);
                    foreach (var c in go.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(c);
                    foreach (var l in go.GetComponentsInChildren<Light>(true)) Object.DestroyImmediate(l);
                    foreach (var a in go.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(a);
                    foreach (var r in go.GetComponentsInChildren<Rigidbody>(true)) Object.DestroyImmediate(r);

                    gameObject.SetActive(true);
                    look = new Material(shader) { name = "PoV_MirrorSink" };
                    var drawn = new System.Collections.Generic.List<Renderer>();
                    Renderer main = null;
                    float mainSize = -1f;
                    // The main renderer is the one with the largest bounds diagonal under 60 m
                    // (squared 3600). Disabled or inactive renderers are ignored, and particle,
                    // trail and line renderers are switched off.
                    foreach (var rend in go.GetComponentsInChildren<Renderer>(true)) {
                        // See MirrorDuplicate: an inherited flame survives the scripting strip and
                        // would burn per-vertex among the poser.
                        if (rend is ParticleSystemRenderer || rend is TrailRenderer || rend is LineRenderer) { rend.gameObject.SetActive(false); continue; }
                        if (!rend.gameObject.activeInHierarchy || !rend.enabled) continue;
                        drawn.Add(rend);
                        var extent = rend.bounds.size.sqrMagnitude;
                        if (extent > mainSize && extent < 60f * 60f) { mainSize = extent; main = rend; }
                    }
                    if (main != null) bounds = main.bounds;
                    // A renderer is hidden as detached from the body if its centre lies farther
                    // than sinkArc from the main renderer's centre, or if its own radius exceeds
                    // 1.5 × sinkArc. For a main radius of 1.25 m, sinkArc is max(1.5, 2.0) = 2.0
                    // m, so the limits are 2 m and 3 m.
                    var sinkArc = Mathf.Max(1.5f, bounds.extents.magnitude * 1.6f);
                    // The loop walks backwards because RemoveAt shifts the later items.
                    for (int i = drawn.Count - 1; i >= 0; i--) {
                        var rend = drawn[i];
                        if (main != null && rend != main
                            && ((rend.bounds.center - bounds.center).magnitude > sinkArc
                                || rend.bounds.extents.magnitude > sinkArc * 1.5f)) {
                            rend.enabled = false; drawn.RemoveAt(i); continue;
                        }
                        // Every material slot, and at least one, gets the same shared material, so
                        // one set of shader values drives the whole body.
                        var columns = new Material[Mathf.Max(1, rend.sharedMaterials.Length)];
                        for (int n = 0; n < columns.Length; n++) columns[n] = look;
                        rend.sharedMaterials = columns;
                        rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                        rend.receiveShadows = false;
                    }
                    // The bounds grow to cover every kept renderer, so from and far below describe
                    // the whole visible body.
                    foreach (var rend in drawn) bounds.Encapsulate(rend.bounds);

                    // The one member that sees past the pose. Its bounds hang high above the route
                    // from the very first frames - the twist takes it off before the body is - and
                    // a vanished renderer is a culled mesh, so the body is still rising up the
                    // mount when his own hull falls off the screen and is never drawn again.
                    var mid = (bounds.center + sink()) * 0.5f;
                    // The culling box is a cube centred halfway to the sink. Its side is the
                    // body-to-sink distance plus the body diagonal, two arcs and 6 m. A sink 8 m
                    // away, a 2 m diagonal and arc 1.1 give 8 + 2 + 2.2 + 6 = 18.2 m.
                    var bound = new Bounds(mid,
                        Vector3.one * ((bounds.center - sink()).magnitude + bounds.size.magnitude
                                       + arc * 2f + 6f));
                    foreach (var rend in drawn) {
                        if (rend is SkinnedMeshRenderer s) s.updateWhenOffscreen = false;
                        rend.bounds = bound;
                    }

                    var animGo = go.GetComponent<Animator>();
                    if (animGo != null) {
                        // Root motion is off so the animation cannot walk the clone away from its
                        // spot. AlwaysAnimate keeps it posing whether or not it is judged visible.
                        animGo.applyRootMotion = false;
                        animGo.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                        animGo.speed = 0.35f;     // held, like the rest
                    }

                }
            }

            // No pose to move. The dissolve and everything after it run the same; only the body is spared.
            gameObject.SetActive(true);
            // from and far come from the final bounds, or from the fallback box when no body was
            // built.
            from = bounds.center;
            far = Mathf.Max(0.4f, bounds.extents.magnitude);
            // Both pull and appear start at 0; boss bodies get a larger rise and puff amount.
            if (look != null) {
                look.SetVector("_From", from);
                look.SetFloat("_Far", far);
                look.SetFloat("_Arc", arc);
                look.SetFloat("_Twist", twist);
                look.SetFloat("_Pull", 0f);
                look.SetFloat("_Appear", 0f);
                look.SetFloat("_Rise", boss ? 0.7f : 0.35f);
                look.SetFloat("_Puff", boss ? 0.07f : 0.04f);
            }
            Puffs();

            // A spit starts fully pulled and fully shown. LateUpdate then runs pull from 1 down to
            // 0 and holds appear at 1 until near the end.
            if (back) {
                // Orientally in, orientally out: the vomited body is struck again when he lands.
                MirrorSound.Play(MirrorSound.Spit, sink(), (boss ? 1.25f : 1.0f) * loud, boss ? 0.65f : 1f, 0f);
                // The landing cue's last argument is 72% of lasts, e.g. 1.08 s for a 1.5 s spit.
                MirrorSound.Play(MirrorSound.SpitLand, from, (boss ? 1.30f : 1.0f) * loud, boss ? 0.6f : 1f, lasts * 0.72f);
                if (look != null) { look.SetFloat("_Pull", 1f); look.SetFloat("_Appear", 1f); }
                return;
            }

            // The rush cue's last argument is 22% of lasts, about 0.5 s of a 2.3 s run. Pull and
            // appear are left at 0 for LateUpdate to raise.
            MirrorSound.Play(MirrorSound.Drawn, from, (boss ? 1.2f : 1.0f) * loud, boss ? 0.6f : 1f, 0f);
            // The indrawn itself rises from the ground and speeds up - the rush reaching him.
            MirrorSound.Play(MirrorSound.DrawnRush, from, (boss ? 1.3f : 1.0f) * loud, boss ? 0.7f : 1f, lasts * 0.22f);
        }

        /// <summary>
        /// What the body looks like - tall smoke in the same palette as the veil, catching the low
        /// light on its rim, gone long before it swallows him. Nothing else to loop.
        /// </summary>
        private void Puffs() {
            // Without the mist shader no particle system is made, and puffs stays null, which
            // LateUpdate checks.
            if (mist == null) return;
            int count = boss ? 90 : 46;
            var go = new GameObject("puffs");
            go.transform.SetParent(transform, false);
            go.SetActive(false);   // emission off, so the setup writes nothing
            puffs = go.AddComponent<ParticleSystem>();
            var main = puffs.main;
            // ONE lifetime for the whole emission from the first frame: a puff born out of the
            // reset window's loop-level write lived its sixteen seconds as a clump on the old path,
            // over a body leading somewhere else - the ghost trail. The body runs about 3.5 s.
            main.loop = false;
            main.playOnAwake = false;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = count;
            // The system never emits or moves anything itself: speed is zero, emission is off and
            // lifetimes outlast any run. LateUpdate writes every particle's position, colour and
            // size each frame.
            main.startSpeed = 0f;
            main.startLifetime = 1000f;   // solely authored; see the culling in LateUpdate
            var emission = puffs.emission; emission.enabled = false;

            var r = go.GetComponent<ParticleSystemRenderer>();
            r.renderMode = ParticleSystemRenderMode.Billboard;
            // Right ACROSS the sky from frame one - a near ghost lit in the middle of the frame
            // shows the body is lit by that, and cannot say what he is being drawn out of.
            var darkMat = new Material(mist) { name = "PoV_MirrorSinkPuff" };
            // Each run gets its own copy of the mist material with _Strength set to 2.
            darkMat.SetFloat("_Strength", 2f);
            r.sharedMaterial = darkMat;
            puffLook = darkMat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            go.SetActive(true);

            buf = new ParticleSystem.Particle[count];
            seeds = new Vector4[count];
            // Seeds come from Unity's shared random state, so each run gets a different cloud.
            for (int i = 0; i < count; i++)
                seeds[i] = new Vector4(UnityEngine.Random.value, UnityEngine.Random.value,
                                       UnityEngine.Random.value, UnityEngine.Random.value);
        }

        /// <summary>
        /// A puff's place at its moment. The old straight lines cut through the body - the ghost
        /// trail - because this basis is NOT orthonormal once source and sink are roughly level: no
        /// rotation aligns them, and the dot-product rebuild then measured point-to-point distances
        /// in that skewed metric. Every distance here is measured along the ONE unit route, with
        /// euclidean offsets - a unit, orthogonal basis - and the path and the window depend on
        /// that same basis (OrbitWindow in the total, Road along the route), which cannot skew.
        /// Road(from->sink, from->sink, ...) was the identity before this; every assertion holds,
        /// the numbers recovered change, and that is the whole point.
        /// </summary>
        private Vector3 Road(Vector3 start, Vector3 end, float t, float turn) {
            // Builds a frame on the line from the body centre to end. u is the start point's
            // distance along that line and offset is the perpendicular remainder.
            var along = end - from;
            float span = Mathf.Max(0.001f, along.magnitude);
            var axis = along / span;
            var rel = start - from;
            float u = Vector3.Dot(rel, axis);
            var offset = rel - axis * u;
            // the churn settles fastest, and the spiral winds off the remainder
            offset = Quaternion.AngleAxis(t * turn * Mathf.Rad2Deg, axis) * offset * ((1f - t) * (1f - t));
            var roadPoint = from + axis * u + offset;
            // Adds a hump that is 0 at both ends and equals arc at the midpoint.
            roadPoint.y += Mathf.Sin(t * Mathf.PI) * arc;
            // Blending toward end by t² pins both ends. At t = 0, start comes back unchanged,
            // because u and offset rebuild it exactly; at t = 1 the result is end. At t = 0.5 the
            // point is a quarter of the spun offset, lifted by arc, then moved 25% of the way to
            // end.
            return Vector3.Lerp(roadPoint, end, t * t);
        }

        private void LateUpdate() {
            // Progress u runs from 0 to 1 over lasts. The sink is read afresh each frame, so the
            // effect follows a moving target.
            age += Time.deltaTime;
            float u = Mathf.Clamp01(age / lasts);
            var sk = sink();
            // s IS the pose's _Pull - the drag, the indrawn's thinning and its own timing all ride
            // the same curve - and the puffs ride it too: the dark the swallowing leaves behind,
            // pulled into the throat, arcing over his own head.
            // Late and slow after the window: the last havens go before the thread breaks, and the
            // second half is not spent on someone already gone - the indrawn just reaches.
            float s = Mathf.Clamp01((u - 0.14f) / 0.82f);
            s = Mathf.Pow(s, 1.25f);      // the last havens go late: the second half is the thread
            float pu = u;                 // the puffs' own draw: everyone else is gone before the window
            if (back) {
                // The spit frees him, each haven one after another - but the puffs still run the
                // whole gathering: at a 2.3 s window held 13% of the time, eight of twenty-six
                // puffs started past it - dark in mid-air at the moment the body LEFT the air, and
                // one in two boss puffs - then popped out mid-sky when the reset took them.
                pu = 1f - Mathf.Clamp01(u / 0.9f);
                s = Mathf.Pow(Mathf.Clamp01(pu), 0.8f);   // the thread goes quickly once it lifts
            }
            // Forward, appear rises over the first 12% of the run. In a spit it stays 1 until 93%
            // and reaches 0 at the end.
            if (look != null) {
                look.SetVector("_Sink", sk);
                // He goes for good a little before his body stops showing
                look.SetFloat("_Appear", back ? 1f - Mathf.Clamp01((u - 0.93f) / 0.07f)
                                             : Mathf.Clamp01(u / 0.12f));
                look.SetFloat("_Pull", s);
            }
            if (puffs != null) {
                for (int i = 0; i < buf.Length; i++) {
                    var k = seeds[i];
                    // Each one's own head start out along the road, as the poser's haven is - so
                    // puffs in every stage are vanishing at every moment.
                    float travel = 0.08f + k.w * 0.5f;
                    // Each puff starts moving when pu passes its travel value (0.08 to 0.58) and
                    // arrives when pu reaches 0.98, with a 3x² − 2x³ ease. With k.w = 0.5, travel
                    // is 0.33, and at pu = 0.655 x is 0.5.
                    float x = Mathf.Clamp01((pu - travel) / Mathf.Max(0.12f, 0.98f - travel));
                    x = x * x * (3f - 2f * x);
                    // Each home lies in a box around from: ±0.9·far sideways and ±0.675·far
                    // vertically, fixed by the puff's seeds.
                    var home = from + new Vector3(
                        (k.x - 0.5f) * 2f, (k.y - 0.5f) * 1.5f, (k.z - 0.5f) * 2f) * far * 0.9f;
                    // Bob about its home BEFORE it runs the road - the plate does the same - so the
                    // road begins where the puff is shown, not where the home would have been.
                    home.y += 0.25f * Mathf.Sin((age + k.w * 9f) * 1.7f)
                              + Mathf.Clamp01(u * 3f) * 0.3f;   // lifting as the body does
                    // Each puff's spiral turns 0.6 to 1.5 times twist, so the puffs do not move in
                    // step.
                    var pos = Road(home, sk, x, twist * (0.6f + k.x * 0.9f));
                    float fade = Mathf.Clamp01(pu / 0.14f) * (1f - Mathf.SmoothStep(0.86f, 1f, x));
                    // Darker the longer it has been out of the body: the pull tears off what was
                    // loosest first - the edges and the trailing wisps - and leaves the core its
                    // own dark silhouette, dissolving as it nears the sink. Before that it is the
                    // body's own gleam streaming off him, pale like the tatters.
                    var col = Color.Lerp(Grey, Cold, Mathf.SmoothStep(0.05f, 0.6f, x));
                    col.a = fade * Mathf.Lerp(0.45f, 1.0f, x);   // gone before it reaches the sink
                    buf[i].position = pos;
                    buf[i].startColor = col;
                    ref var part = ref buf[i];
                    // Size shrinks to 0.16 on arrival, from a start of 0.7 to 1.6, which is
                    // multiplied by 1.6 for a boss.
                    part.startSize = Mathf.Lerp((0.7f + k.y * 0.9f) * (boss ? 1.6f : 1f), 0.16f, x);
                    buf[i].rotation = k.z * 360f + age * (20f + k.x * 40f);
                    // Lifetimes are reset every frame so no puff expires, and zero velocity keeps
                    // the system from moving what was just placed.
                    buf[i].remainingLifetime = 500f;
                    buf[i].startLifetime = 1000f;
                    buf[i].velocity = Vector3.zero;
                }
                puffs.SetParticles(buf, buf.Length);
            }

            // The callback fires once, at 93% of the run, before the holder goes. Clearing the
            // field first stops OnDestroy from calling it again, and a callback that throws is
            // logged instead of breaking the frame.
            if (!done && u >= 0.93f) {
                done = true;
                var h = swallowed; swallowed = null;
                try { h?.Invoke(); } catch (Exception e) { Plugin.Log?.LogWarning("[Mirror] sink: " + e.Message); }
            }
            // Destroying the holder also removes the cloned body and the puff object, which are
            // its children.
            if (u >= 1f) Destroy(gameObject);
        }

        private void OnDestroy() {
            // Killed early, the world must never be left cheated of its body.
            if (look != null) Destroy(look);
            if (puffLook != null) Destroy(puffLook);
            // If the holder is destroyed before the 93% point, the callback still runs here.
            var h = swallowed; swallowed = null;
            h?.Invoke();
        }
    }
}
