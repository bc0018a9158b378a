/*
 * Warns players where a falling spell ball will land and shows where one was launched. Predict
 * steps the ball's flight forward under gravity and drag until it meets solid ground. Landing and
 * Launch pack a kind, a point, a direction, two numbers and a colour theme, and send them to every
 * peer through one routed RPC. Each receiver draws a ground mark or a spark burst if the point is
 * within hearing of its camera. Registration is tied to the current ZRoutedRpc instance and is
 * redone after a new game or network start.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>What a ball is about to do, drawn before it lands.</summary>
    public static class SpellFx
    {
        public const float PlayerOpacity = 0.6f;

        private enum Kind { Landing, Launch }

        /// <summary>Ballistic sampling step, in seconds of flight.</summary>
        private const float Step = 0.04f;
        /// <summary>No ball is left waiting past this many seconds.</summary>
        private const float Longest = 6f;
        /// <summary>Anything that comes down sooner than this was thrown at
        /// your feet - the warning would mean nothing.</summary>
        private const float ShortestFlight = 0.4f;

        /// <summary>
        /// Sender and receivers must use this same name for the routed RPC.
        /// </summary>
        private const string Rpc = "PT_SpellFx";

        internal static int LandingsShown;
        internal static int LaunchesShown;

        /// <summary>
        /// The instance the handler was registered on; comparing against it registers once per
        /// instance, and again when a new instance appears.
        /// </summary>
        private static ZRoutedRpc registered;

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
            {
                return;
            }
            // A mark counts as the viewer's own when this peer sent it. Errors go to LogOnce
            // instead of back into the network code.
            ZRoutedRpc.instance.Register<ZPackage>(Rpc, (sender, pkg) =>
            {
                try
                {
                    Show(pkg, sender == ZRoutedRpc.instance.m_id);
                }
                catch (Exception e)
                {
                    LogOnce.Say("[SpellFx]", e.Message, true);
                }
            });
            registered = ZRoutedRpc.instance;
        }

        /// <summary>Everyone in earshot draws it.</summary>
        private static void Send(Kind kind, Vector3 at, Vector3 dir, float a, float b, int theme)
        {
            // The write order here must match the read order in Show.
            Register();
            ZPackage pkg = new ZPackage();
            pkg.Write((int)kind);
            pkg.Write(at);
            pkg.Write(dir);
            pkg.Write(a);
            pkg.Write(b);
            pkg.Write(theme);
            if (ZRoutedRpc.instance != null)
            {
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, pkg);
            }
            else
            {
                // With no network, the package is rewound and read back locally as the player's
                // own mark.
                pkg.SetPos(0);
                Show(pkg, true);
            }
        }

        /// <summary>
        /// All fields are read first. Headless instances draw nothing, and viewers whose camera is
        /// farther than fx.audible from the point skip it; with no camera the effect is drawn.
        /// Themes outside 0–5 are clamped.
        /// </summary>
        private static void Show(ZPackage pkg, bool mine)
        {
            Kind kind = (Kind)pkg.ReadInt();
            Vector3 at = pkg.ReadVector3();
            Vector3 dir = pkg.ReadVector3();
            float a = pkg.ReadSingle();
            float b = pkg.ReadSingle();
            int theme = pkg.ReadInt();
            if (Env.Headless)
            {
                return;
            }
            GameCamera cam = GameCamera.instance;
            if (cam != null && (cam.transform.position - at).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible"))
            {
                return;
            }
            DangerTheme tint = (DangerTheme)Mathf.Clamp(theme, 0, 5);
            switch (kind)
            {
                case Kind.Landing:
                    // For a landing, a is the radius and b the predicted flight time in seconds.
                    if (MeleeBFx.GroundMark(at, a, b, Colour(tint), mine) != null)
                    {
                        LandingsShown++;
                    }
                    break;
                case Kind.Launch:
                    // The sparks face along dir; a near-zero direction falls back to the identity
                    // rotation.
                    GameObject burst = VanillaLook.Play(new[] { "vfx_HitSparks" }, at, dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity, false, null);
                    if (burst == null)
                    {
                        break;
                    }
                    // For a launch, a is the scale, clamped again here to 0.2–0.7.
                    VanillaLook.Scale(burst, Mathf.Clamp(a, 0.2f, 0.7f));
                    VanillaLook.Recolour(burst, Colour(tint), 1.1f);
                    VanillaLook.Dim(burst, 0f);
                    VanillaLook.Cut(burst, 0.1f, 0.2f);
                    LaunchesShown++;
                    break;
            }
        }

        public static Color Colour(DangerTheme t) => DamageNumbers.Tint((DamageNumbers.Kind)Mathf.Clamp((int)t, 0, 5));

        /// <summary>
        /// Steps the flight in 0.04 s slices for at most 6 s, which is 150 steps. Each step applies
        /// gravity, then drag opposite the motion in proportion to speed squared. The new segment
        /// is then linecast against RecallThrow.Solids, ignoring triggers. A hit's time is
        /// interpolated within its step: halfway along the twenty-first segment gives 0.8 + 0.04 ×
        /// 0.5 = 0.82 s. A null projectile or no hit within 6 s returns false with zeroed outputs.
        /// </summary>
        public static bool Predict(Projectile p, out Vector3 at, out float seconds)
        {
            at = Vector3.zero;
            seconds = 0f;
            if (p == null)
            {
                return false;
            }
            Vector3 pos = p.transform.position;
            Vector3 vel = p.m_vel;
            float gravity = p.m_gravity;
            float drag = p.m_drag;
            float t = 0f;
            int mask = RecallThrow.Solids;
            for (int i = 0; i < Longest / Step; i++)
            {
                vel += Vector3.down * (gravity * Step);
                if (drag > 0f)
                {
                    float k = vel.sqrMagnitude * drag * Step;
                    vel += k * -vel.normalized;
                }
                Vector3 next = pos + vel * Step;
                if (Physics.Linecast(pos, next, out RaycastHit hit, mask, QueryTriggerInteraction.Ignore))
                {
                    at = hit.point;
                    // The 0.01 floor keeps a zero-length segment from dividing by zero.
                    seconds = t + Step * (hit.distance / Mathf.Max(0.01f, (next - pos).magnitude));
                    return true;
                }
                pos = next;
                t += Step;
            }
            return false;
        }

        /// <summary>The mark is drawn from what <paramref name="theme"/> and
        /// <paramref name="radius"/> say at the moment of the throw.</summary>
        public static bool Landing(Projectile p, DangerTheme theme, float radius)
        {
            // Flights shorter than 0.4 s are never sent.
            if (!Predict(p, out Vector3 at, out float seconds) || seconds < ShortestFlight)
            {
                return false;
            }
            Send(Kind.Landing, at, Vector3.up, radius, seconds, (int)theme);
            return true;
        }

        public static void Launch(Vector3 at, Vector3 dir, DangerTheme theme, int level)
        {
            // The scale runs linearly from 0.3 at level 1 to 0.7 at level 15 and above; level 8
            // gives 0.5, and levels below 1 stay at 0.3.
            float scale = Mathf.Lerp(0.3f, 0.7f, Mathf.Clamp01((level - 1) / 14f));
            Send(Kind.Launch, at, dir, scale, 0f, (int)theme);
        }

        [HarmonyPatch(typeof(Game), nameof(Game.Start))]
        private static class Hook
        {
            /// <summary>
            /// A new game may bring a new ZRoutedRpc, so the marker is cleared and the next
            /// Register runs again.
            /// </summary>
            private static void Postfix() => registered = null;
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Awake))]
        private static class HookNet
        {
            private static void Postfix() => registered = null;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class HookSpawn
        {
            /// <summary>
            /// Registering on spawn lets a player receive marks before sending any.
            /// </summary>
            private static void Postfix() => Register();
        }
    }
}
