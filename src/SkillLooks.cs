/*
 * Turns skill events into short-lived visual effects and shares them, so every nearby client draws
 * the same thing. A public trigger such as Marked or BoneShatter packs a kind, a target ZDOID, a
 * position and two floats into a ZPackage. SendAt reads that package on this client first, then
 * routes it to all peers, whose handler drops packets from its own id and passes the rest to the
 * same Read. Read skips headless clients and effects too far from the camera, finds the target,
 * and attaches or refreshes a per-character component that draws itself and expires on its own.
 * Steady looks such as cyclone blades and healing motes instead follow bool flags in the player's
 * ZDO, written through State and polled every frame by Body.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class SkillLooks
    {
        /// <summary>
        /// Shared tints: Bone colours the stagger ring, Reticle the mark, and Heal recolours the
        /// healing motes.
        /// </summary>
        public static readonly Color Bone = new Color(0.93f, 0.89f, 0.8f, 1f);
        public static readonly Color Heal = new Color(0.55f, 0.92f, 0.5f, 1f);
        public static readonly Color Reticle = new Color(1f, 0.45f, 0.2f, 1f);
        public static readonly Color Spirit = new Color(0.9f, 0.97f, 1f, 1f);
        /// <summary>
        /// ZDO bool keys. The owner writes them through State, and Body reads MedicKey on every
        /// client.
        /// </summary>
        public const string ChargeKey = "pt.look.charge";
        public const string MedicKey = "pt.look.medic";
        /// <summary>
        /// Running counts of effects drawn on this client. Each one goes up when its effect is
        /// attached or spawned, and nothing in this class resets them.
        /// </summary>
        public static int BoneMarks, Reticles, Spectres, CycloneBlades, ChargeWedges, DomFlames;

        internal static readonly string[] Pictures =
        {
            "vfx_UndeadBurn", "vfx_MeadHasty", "dragon_ice_projectile"
        };

        /// <summary>
        /// registered holds the ZRoutedRpc instance that already has the handler. A new instance
        /// gets a fresh registration, and the same instance is never registered twice.
        /// </summary>
        const string Rpc = "PT_SkillLook";
        static ZRoutedRpc registered;

        /// <summary>
        /// Each game start clears the record, so the next local spawn registers with whatever
        /// ZRoutedRpc exists then.
        /// </summary>
        [HarmonyPatch(typeof(Game), "Start")]
        private static class Hook { private static void Postfix() { registered = null; } }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class Join
        {
            /// <summary>
            /// Only the local player's spawn triggers registration.
            /// </summary>
            private static void Postfix(Player __instance)
            { if (__instance == Player.m_localPlayer) Register(); }
        }

        // Compares before it sets, so an unchanged value is never written.
        public static void State(Player p, string key, bool on)
        {
            // Only the owner of the player's ZDO writes the flag. On any other client the call
            // does nothing.
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner())
                return;
            var z = p.m_nview.GetZDO();
            if (z.GetBool(key, false) != on) z.Set(key, on);
        }

        /// <summary>
        /// Kinds travel as ints, so reordering these members changes what peers decode.
        /// </summary>
        enum Kind { BoneRing, BoneBlast, Reticle, HealPulse, Sparks, Dominated }

        private static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            // Returns early when there is no network instance yet, or when this instance already
            // has the handler.
            if (rpc == null || registered == rpc) return;
            rpc.Register<ZPackage>(Rpc, (sender, pkg) =>
            {
                if (sender == ZRoutedRpc.instance.m_id) return; // local calls the marker directly
                // A malformed or mismatched packet is logged through LogOnce instead of throwing
                // into the RPC dispatch.
                try { Read(pkg); }
                catch (System.Exception e) { LogOnce.Say("[SkillLooks]", "from another player: " + e.Message, true); }
            });
            registered = rpc;
        }

        /// <summary>
        /// Sends the ZDOID so each receiver can find its own copy of the character. The centre
        /// point is the fallback position when a receiver cannot find it.
        /// </summary>
        private static void Send(Kind k, Character target, float a, float b)
        {
            if (target == null) return;
            SendAt(k, target.GetZDOID(), target.GetCenterPoint(), a, b);
        }

        private static void SendAt(Kind k, ZDOID id, Vector3 at, float a, float b)
        {
            var pkg = new ZPackage();
            // The write order here (kind, id, position, a, b) must match the reads in Read.
            pkg.Write((int)k); pkg.Write(id); pkg.Write(at); pkg.Write(a); pkg.Write(b);
            pkg.SetPos(0); Read(pkg); // own client reads it here, never via network
            // Registers again in case the spawn hook ran before ZRoutedRpc existed. The call
            // returns at once when registration is already done.
            Register();
            if (ZRoutedRpc.instance != null)
            {
                // Rewinds the package, because the local Read above moved its position to the end.
                pkg.SetPos(0);
                // Target 0 sends to every peer. The sender's own copy is dropped by the id check
                // in the handler.
                ZRoutedRpc.instance.InvokeRoutedRPC(0, Rpc, pkg);
            }
        }

        private static void Read(ZPackage pkg)
        {
            // Reads every field before any early return, in the order SendAt wrote them.
            var k = (Kind)pkg.ReadInt();
            var id = pkg.ReadZDOID();
            var at = pkg.ReadVector3();
            float a = pkg.ReadSingle(), b = pkg.ReadSingle();
            if (Env.Headless) return;
            var cam = GameCamera.instance;
            float audible = Tunables.Of("fx.audible");
            // Example: with fx.audible at 40, an effect 50 units away has a squared distance of
            // 2500, which exceeds 1600, so it is dropped. With no camera the check is skipped.
            if (cam != null && (cam.transform.position - at).sqrMagnitude > audible * audible) return;
            // When the target is not loaded here, c is null. Ring, reticle and flame then do
            // nothing, while blast and heal fall back to the sent position.
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            var c = go != null ? go.GetComponent<Character>() : null;
            switch (k)
            {
                case Kind.BoneRing:
                    if (c != null)
                    {
                        var ring = c.GetComponent<BoneRing>();
                        // Reuses an existing ring, so repeated blows update one ring instead of
                        // stacking several.
                        if (ring == null) ring = c.gameObject.AddComponent<BoneRing>();
                        ring.Set(c, a);
                        BoneMarks++;
                    }
                    break;
                case Kind.BoneBlast:
                    {
                        var ring = c != null ? c.GetComponent<BoneRing>() : null;
                        // Destroying the ring component also removes its holder object, through
                        // BoneRing.OnDestroy.
                        if (ring != null) Object.Destroy(ring);
                        Blast(c != null ? c.transform.position : at, a);
                    }
                    break;
                case Kind.HealPulse:
                    // Without the character, the pulse is placed from the sent centre point
                    // through Floor.Under.
                    Pulse(c != null ? c.transform.position : Floor.Under(at, 2f, 6f), a);
                    break;
                case Kind.Sparks:
                    Burst(at, b);
                    break;
                case Kind.Reticle:
                    if (c != null)
                    {
                        var mark = c.GetComponent<MarkReticle>();
                        if (mark == null) mark = c.gameObject.AddComponent<MarkReticle>();
                        mark.Set(c, a);
                        Reticles++;
                    }
                    break;
                case Kind.Dominated:
                    if (c != null)
                    {
                        var flame = c.GetComponent<GhostFlame>();
                        if (flame == null) flame = c.gameObject.AddComponent<GhostFlame>();
                        flame.Set(c, a);
                        DomFlames++;
                    }
                    break;
            }
        }

        /// <summary>
        /// The coroutine runs on the player's component, so it stops if that player object is
        /// destroyed before the delay ends.
        /// </summary>
        public static void BoneBlow(Player p, Character c)
        {
            if (p == null || c == null) return;
            p.StartCoroutine(BoneLater(c));
        }

        // Only the owner knows the stagger; everyone else guesses a
        // third more per blow and starts over once it is full.
        static IEnumerator BoneLater(Character c)
        {
            yield return new WaitForSeconds(0.12f);
            // Checked again after the wait, because the target may have died or unloaded in the
            // meantime.
            if (c == null || c.IsDead() || c.m_nview == null || !c.m_nview.IsValid()) yield break;
            var id = c.GetZDOID();
            float f;
            if (c.m_nview.IsOwner())
                f = c.IsStaggering() ? 1f : c.GetStaggerPercentage();
            else
            {
                // A missing entry reads as 0. Example: three blows on a target this client does
                // not own give 0.34, 0.68, then min(1, 1.02) = 1. The 1 is stored back as 0, so a
                // fourth blow shows 0.34 again.
                guessed.TryGetValue(id, out float seen);
                f = Mathf.Min(1f, seen + 0.34f);
            }
            guessed[id] = f >= 1f ? 0f : f;
            // The lower clamp of 0.08 keeps a visible sliver even when the stagger reads near
            // zero.
            Send(Kind.BoneRing, c, Mathf.Clamp(f, 0.08f, 1f), 0f);
        }
        public static void BoneShatter(Character c, float radius)
        {
            if (c == null) return;
            // Forgets the guess, so the next ring on this target starts empty.
            guessed.Remove(c.GetZDOID());
            Send(Kind.BoneBlast, c, radius, 0f);
        }

        static void Blast(Vector3 at, float radius)
        {
        }

        public static void Healed(Character c, float radius)
        { if (c != null) Send(Kind.HealPulse, c, radius, 0f); }

        /// <summary>
        /// Radii below 0.8 are raised to 0.8.
        /// </summary>
        static void Pulse(Vector3 feet, float radius)
        { MeleeBFx.ShowLocal(MeleeBFx.Cue.MedicHeal, feet, Vector3.up, Mathf.Max(0.8f, radius)); }

        public static void Splinter(Vector3 at)
        {
            // Sparks carry only a position, and Read places the burst there whatever the target
            // lookup finds.
            SendAt(Kind.Sparks, ZDOID.None, at, 0f, 0f);
        }

        static void Burst(Vector3 at, float _)
        {
            MeleeBFx.ShowLocal(MeleeBFx.Cue.SplinterShards, at, Vector3.up, 1f);
        }

        public static void Dominated(Character c, float seconds)
        { Send(Kind.Dominated, c, seconds, 0f); }

        public static void Marked(Character c, float seconds)
        { Send(Kind.Reticle, c, seconds, 0f); }

        /// <summary>
        /// Runs only on this client and is never broadcast. It gives one visual of a raised
        /// creature a pale tint, a glow shell, a point light and, when the creature is newly
        /// raised, a rise from the ground.
        /// </summary>
        public static void Spectre(Character c, GameObject visual, long bornTicks)
        {
            if (c == null || visual == null || Env.Headless || visual.GetComponent<Spectral>() != null) return;
            visual.AddComponent<Spectral>(); // stamp first: any second call returns above
            var pale = new Color(0.10f, 0.17f, 0.25f, 0.25f);
            var mat = SkillArcFx.GlowShared;
            // Inactive children are included, so renderers that are switched on later also get the
            // look.
            foreach (var r in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer || r is SkinnedMeshRenderer)) continue;
                // Reading r.materials gives this renderer its own material copies, so the tint
                // does not spread to other creatures that share the originals.
                var mats = r.materials;
                foreach (var m in mats)
                {
                    if (m == null) continue;
                    if (m.HasProperty("_Color"))
                    {
                        var col = m.GetColor("_Color");
                        // Each channel is pulled toward pale blue while alpha is kept. Example:
                        // black becomes (0.30, 0.32, 0.38).
                        m.SetColor("_Color", new Color(col.r * 0.55f + 0.30f, col.g * 0.62f + 0.32f, col.b * 0.70f + 0.38f, col.a));
                    }
                    if (m.HasProperty("_EmissionColor"))
                    { m.EnableKeyword("_EMISSION"); m.SetColor("_EmissionColor", new Color(0.06f, 0.11f, 0.17f)); }
                }
                var mesh = r is SkinnedMeshRenderer smr
                        ? smr.sharedMesh
                        : r.GetComponent<MeshFilter>()?.sharedMesh;
                // The shell is added only to single-submesh meshes. There Unity draws the extra
                // material over that one submesh, which covers the whole body.
                if (mat != null && mesh != null && mesh.subMeshCount == 1)
                {
                    var shell = new Material(mat) { name = "PT_SpectreShell" };
                    foreach (var prop in new[] { "_TintColor", "_Color" })
                        if (shell.HasProperty(prop)) shell.SetColor(prop, pale);
                    var all = new List<Material>(mats) { shell };
                    r.materials = all.ToArray();
                }
                else
                    r.materials = mats;
                // Shadows are turned off for every mesh renderer the loop reaches.
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            }
            var go = new GameObject("PT_SpectreLight");
            go.transform.SetParent(visual.transform, false);
            go.transform.localPosition = Vector3.up * Mathf.Clamp(c.GetHeight() * 0.6f, 0.5f, 3f);
            var l = go.AddComponent<Light>();
            l.type = LightType.Point; l.color = new Color(0.6f, 0.82f, 1f);
            l.range = 3f; l.intensity = 0.7f; l.shadows = LightShadows.None;
            Spectres++;
            // Age in seconds from ZNet ticks, at 10^7 per second. Without ZNet or a birth stamp
            // the age is taken as 99, so the rise plays only for a creature under one second old.
            double age = ZNet.instance != null && bornTicks > 0
                ? (ZNet.instance.GetTime().Ticks - bornTicks) / 1e7 : 99;
            if (age < 1.0)
            {
                var at = c.transform.position;
                var rise = visual.AddComponent<Rise>();
                // The sink depth follows the creature's height, clamped between 1 and 4.
                rise.Begin(Mathf.Clamp(c.GetHeight(), 1f, 4f));
                MeleeBFx.ShowLocal(MeleeBFx.Cue.SpiritRise, at + Vector3.up * 0.1f,
                    Vector3.up, Mathf.Clamp(c.GetHeight() / 2f, 0.7f, 2f));
            }
        }
        /// <summary>
        /// Carries no data. Its presence marks a visual that Spectre has already treated.
        /// </summary>
        private sealed class Spectral : MonoBehaviour { }

        /// <summary>
        /// Stagger ring drawn over a character. Set moves the target fill and keeps the ring for 3
        /// s from the latest call. The arcs are built once, and LateUpdate eases the shown fill
        /// toward the target.
        /// </summary>
        sealed class BoneRing : MonoBehaviour
        {
            Character c; float fill, shown, until;
            VanillaLook.Arc back, arc;
            GameObject holder;
            public void Set(Character ch, float f)
            {
                c = ch;
                fill = Mathf.Clamp01(f);
                until = Time.time + 3f;
                // Later calls only update fill and expiry, because the arcs already exist.
                if (arc != null) return;
                holder = new GameObject("PT_BoneRing");
                // Example: a character radius of 0.5 gives a ring radius of 0.95. The clamp keeps
                // every ring between 0.7 and 3.2.
                var r = Mathf.Clamp(c.GetRadius() + 0.45f, 0.7f, 3.2f);
                back = VanillaLook.Arc.Make(holder.transform, r,
                    new Color(Bone.r, Bone.g, Bone.b, 0.28f));
                arc = VanillaLook.Arc.Make(holder.transform, r * 1.02f, Bone);
                // If the arc cannot be built, the component removes itself, and OnDestroy then
                // removes the holder created above.
                if (arc == null) { Destroy(this); return; }
                back?.Fill(1f);
            }
            void LateUpdate()
            {
                if (c == null || c.IsDead() || Time.time > until) { Destroy(this); return; }
                // Eases at 3 units per second, so going from empty to full takes a third of a
                // second.
                shown = Mathf.MoveTowards(shown, fill, Time.deltaTime * 3f);
                holder.transform.SetPositionAndRotation(c.transform.position +
                    Vector3.up * Mathf.Clamp(c.GetHeight() * 0.5f, 0.6f, 3f),
                    Quaternion.Euler(0f, c.transform.eulerAngles.y, 0f));
                bool ready = c.IsStaggering() || fill >= 0.999f;
                // Once the ring is full or the target staggers, pulse swings between 0.1 and 1,
                // which flickers the ring between a warm yellow and near white.
                float pulse = ready ? 0.55f + 0.45f * Mathf.Sin(Time.time * 18f) : 1f;
                arc.Fill(shown);
                arc.Paint(ready
                    ? new Color(1f, 0.97f * pulse + 0.03f, 0.86f * pulse, 1f)
                    : Bone);
            }
            /// <summary>
            /// The holder is not parented to the character, so it must be destroyed here.
            /// </summary>
            void OnDestroy() { if (holder != null) Destroy(holder); }
        }

        /// <summary>
        /// Stagger guesses for targets this client does not own, keyed by ZDOID. An entry returns
        /// to 0 when it reaches full and is removed on shatter.
        /// </summary>
        static readonly Dictionary<ZDOID, float> guessed = new Dictionary<ZDOID, float>();

        /// <summary>
        /// Flame shown on a dominated character. Set extends the expiry to at least half a second
        /// ahead, and the effect itself is created only once.
        /// </summary>
        sealed class GhostFlame : MonoBehaviour
        {
            Character c; float until; GameObject flame;
            public void Set(Character ch, float seconds)
            {
                c = ch; until = Time.time + Mathf.Max(0.5f, seconds);
                if (flame != null) return;
                flame = VanillaLook.Play(new[] { "vfx_UndeadBurn", "vfx_Burning_green" },
                    c.GetCenterPoint(), Quaternion.identity, true, c.transform);
                // If no flame could be played, the component removes itself.
                if (flame == null) { Destroy(this); return; }
                VanillaLook.Recolour(flame, new Color(0.7f, 0.85f, 1f, 1f), 0.9f);
                VanillaLook.Dim(flame, 0.3f);
                VanillaLook.Scale(flame, Mathf.Clamp(c.GetRadius() * 0.8f, 0.35f, 1f));
            }
            void Update()
            {
                if (c == null || c.IsDead() || Time.time > until)
                {
                    // The flame is faded out through VanillaLook.Cut and the reference is cleared
                    // before the component removes itself.
                    if (flame != null) VanillaLook.Cut(flame, 0f, 0.3f);
                    flame = null; Destroy(this);
                }
            }
        }

        /// <summary>
        /// Aiming mark above a character. Every Set resets born, so a refreshed mark replays its
        /// settling shrink, and expiry is at least 1 s ahead.
        /// </summary>
        sealed class MarkReticle : MonoBehaviour
        {
            Character c; float until, born;
            LineRenderer rim, body, drop;
            public void Set(Character ch, float seconds)
            {
                c = ch; until = Time.time + Mathf.Max(1f, seconds);
                born = Time.time;
                if (body != null) return;
                var mat = SkillArcFx.SolidShared;
                if (mat == null) { Destroy(this); return; }
                // The rim is wider and darker than the body, so it shows as an outline around it.
                rim = Line(mat, 0.2f, new Color(0.25f, 0.08f, 0.02f, 0.6f));
                body = Line(mat, 0.11f, Reticle);
                drop = Line(mat, 0.07f, Reticle);
            }
            LineRenderer Line(Material m, float w, Color col)
            {
                var go = new GameObject("PT_Reticle");
                go.transform.SetParent(transform, false);
                var l = go.AddComponent<LineRenderer>();
                l.sharedMaterial = m; l.useWorldSpace = true;
                l.widthMultiplier = w; l.numCapVertices = 2; l.loop = false;
                l.alignment = LineAlignment.View;
                l.startColor = l.endColor = col;
                l.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                l.receiveShadows = false;
                return l;
            }
            void LateUpdate()
            {
                if (c == null || c.IsDead() || Time.time > until) { Destroy(this); return; }
                var cam = Utils.GetMainCamera();
                if (cam == null) return;
                // Settles onto the body over the first half second, so
                // the mark reads as placed. Drawn in the camera plane:
                // it faces you at any height.
                float k = Mathf.Clamp01((Time.time - born) / 0.5f);
                // Example: at 0.25 s, k is 0.5 and the radius is 0.775. After half a second the
                // radius stays at 0.45.
                float r = Mathf.Lerp(1.1f, 0.45f, k);
                var cen = c.transform.position + Vector3.up * (c.GetHeight() + 0.75f);
                Vector3 rt = cam.transform.right, up = cam.transform.up;
                const int n = 32;
                var pts = new Vector3[n + 1 + 8];
                // i runs up to n inclusive, so the last point repeats the first and closes the
                // circle.
                for (int i = 0; i <= n; i++)
                {
                    float a = 2 * Mathf.PI * i / n;
                    pts[i] = cen + (rt * Mathf.Cos(a) + up * Mathf.Sin(a)) * r;
                }
                for (int i = 0; i < 8; i++) pts[n + 1 + i] = pts[n];
                foreach (var l in new[] { rim, body })
                { l.positionCount = n + 1; l.SetPositions(pts); }
                drop.positionCount = 2;
                // The drop is a 0.4-long tick below the circle, along the camera's up axis.
                drop.SetPositions(new[] { cen - up * r, cen - up * (r + 0.4f) });
                // wink varies from 0.5 to 1 and dims the body's green and blue toward orange-red.
                float wink = 0.75f + 0.25f * Mathf.Sin(Time.time * 6f);
                body.startColor = body.endColor = new Color(Reticle.r, Reticle.g * wink, Reticle.b * wink, 1f);
            }
            void OnDestroy()
            {
                foreach (var l in new[] { rim, body, drop })
                    if (l != null) Destroy(l.gameObject);
            }
        }

        /// <summary>
        /// Added to every player on Awake. It polls that player's ZDO flags every frame, so each
        /// client draws other players' cyclone and healing looks without any RPC.
        /// </summary>
        public sealed class Body : MonoBehaviour
        {
            Player p; float nextBlade, nextWedge, bladeAngle, nextDustSpin, nextDust;
            float nextBurst;
            GameObject glow;
            [HarmonyPatch(typeof(Player), nameof(Player.Awake))]
            private static class Add
            { private static void Postfix(Player __instance)
              { if (__instance.GetComponent<Body>() == null) __instance.gameObject.AddComponent<Body>().p = __instance; } }

            void LateUpdate()
            {
                if (p == null || p.m_nview == null || !p.m_nview.IsValid() || Env.Headless) return;
                var z = p.m_nview.GetZDO();
                if (z.GetBool("pt.cyclone", false)) Spin();
                Motes(z.GetBool(MedicKey, false));
            }

            void Spin()
            {
                // Throttles blades to one per cyclone.look.every seconds.
                if (Time.time < nextBlade) return;
                nextBlade = Time.time + Tunables.Of("cyclone.look.every");
                // The local player uses the radius Cyclone last applied, when that is positive.
                // Other players use Cyclone.Radius.
                float r = p == Player.m_localPlayer && Cyclone.LastRadius > 0
                    ? Cyclone.LastRadius : Cyclone.Radius;
                r = Mathf.Clamp(r * Tunables.Of("cyclone.look.reach"), 0.8f, 8f);
                // Each step of 107 degrees places the next blade well away from the last, instead
                // of sweeping around in order.
                bladeAngle += 107f;
                float span = Tunables.Of("cyclone.look.span"),
                      len = 2f * r * Mathf.Sin(span * 0.5f * Mathf.Deg2Rad);
                var dir = Quaternion.AngleAxis(bladeAngle, Vector3.up) * Vector3.forward;
                SkillArcFx.ArcLocal(p.transform.position + Vector3.up * Random.Range(0.75f, 1.3f) + dir * r,
                    dir, len, Random.Range(-12f, 12f), Tunables.Of("cyclone.look.life"), span,
                    SkillArcFx.Steel);
                CycloneBlades++;
                if (Time.time >= nextDustSpin)
                {
                    nextDustSpin = Time.time + 0.22f;
                    // Dust is kicked up on the side opposite the new blade, facing along the
                    // tangent.
                    var oute = Quaternion.AngleAxis(bladeAngle + 180f, Vector3.up) * Vector3.forward;
                    MeleeBFx.ShowLocal(MeleeBFx.Cue.ThrustDust,
                        p.transform.position + oute * r * 0.8f + Vector3.up * 0.05f,
                        Vector3.Cross(Vector3.up, oute), 1f);
                }
            }

            float lastRam = -9f;
            void Ram()
            {
                var fwd = p.transform.forward;
                fwd.y = 0f;
                // A nearly vertical forward vector leaves no horizontal direction, so the method
                // stops.
                if (fwd.sqrMagnitude < 0.0001f) return;
                fwd.Normalize();
                if (Time.time >= nextDust)
                {
                    nextDust = Time.time + 0.18f;
                    MeleeBFx.ShowLocal(MeleeBFx.Cue.ThrustDust,
                        p.transform.position + Vector3.up * 0.05f,
                        -fwd, 1f);
                }
                // A gap of more than 0.3 s since the previous call counts as a new charge. The
                // wave then fires at once, and after that at most once per second.
                bool opened = Time.time - lastRam > 0.3f;
                lastRam = Time.time;
                if (opened || Time.time >= nextBurst)
                {
                    nextBurst = Time.time + 1f;
                    MeleeBFx.ShowLocal(MeleeBFx.Cue.RamWave,
                        p.transform.position + Vector3.up * 1f + fwd * 0.9f, fwd, 1f);
                    ChargeWedges++;
                }
                if (Time.time < nextWedge) return;
                nextWedge = Time.time + 0.3f;
                var pos = p.transform.position;
                var w = VanillaLook.Play(new[] { "fx_ShieldCharge_3" }, pos + Vector3.up * 0.3f + fwd * 0.6f,
                    Quaternion.LookRotation(fwd), false, p.transform);
                if (w != null) VanillaLook.Cut(w, 0.2f, 0.25f);
            }

            /// <summary>
            /// Builds the hand glow once when the flag turns on. It fades and forgets the glow when
            /// the flag goes off or the hand is missing, so the glow is never rebuilt every frame.
            /// </summary>
            void Motes(bool on)
            {
                var vis = p.GetComponent<VisEquipment>();
                var hand = vis != null ? vis.m_leftHand : null;
                if (!on || hand == null)
                {
                    if (glow != null) { VanillaLook.Cut(glow, 0f, 0.3f); glow = null; }
                    return;
                }
                if (glow != null) return;
                glow = VanillaLook.Play(new[] { "vfx_MeadHasty", "vfx_LightFoot" },
                    hand.position, Quaternion.identity, true, hand);
                if (glow != null) { VanillaLook.Recolour(glow, Heal, 1.1f); VanillaLook.Dim(glow, 0f); }
            }

            void OnDestroy() { if (glow != null) Destroy(glow); }
        }

        /// <summary>
        /// Sinks the object by depth below its starting local position, eases it back over 0.9 s,
        /// then snaps it exactly to the start and removes itself.
        /// </summary>
        sealed class Rise : MonoBehaviour
        {
            float depth, born; Vector3 basePos;
            public void Begin(float d)
            { depth = d; born = Time.time; basePos = transform.localPosition; Place(0f); }
            void Place(float k)
            {
                // Example: at k 0.5, e = 1 − 0.125 = 0.875, so seven eighths of the rise is done
                // at half time.
                float e = 1f - (1f - k) * (1f - k) * (1f - k); // eases out
                transform.localPosition = basePos - Vector3.up * depth * (1f - e);
            }
            void LateUpdate()
            {
                float k = (Time.time - born) / 0.9f;
                if (k >= 1f) { transform.localPosition = basePos; Destroy(this); return; }
                Place(k);
            }
        }
    }
}
