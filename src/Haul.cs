/*
 * Adds a hook throw as an alternate melee attack. When the local player's throw triggers, the aim
 * picks a hostile or a surface, counters and effects fire at once, and a pending bite is queued to
 * land after the hook's flight time. The local player's Update later lands each due bite,
 * delivering the blow and sending an RPC to the creature's network view. Every non-player creature
 * registers that RPC on Awake, and only its owner adds or reuses a Drag component that steers its
 * rigidbody to the thrower until it arrives or the hold lapses. Pending bites live in one static
 * list that a network shutdown clears.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    // A hooked throw. The hook bites the hostile the aim finds and drags it to a point
    // just in front of the thrower. A listed gem weapon or an axe can carry it.
    public static class Haul
    {
        public const string Id = "tech-haul";

        // Counters for the status screen, and what the last throw found.
        public static int Thrown, Bites, Arrived, Missed;
        public static Character LastTarget;
        public static float LastBiteDamage;
        public static Vector3 LastPoint;

        // Read from the tunables, so they can change without a rebuild.
        public static float Range { get { return Tunables.Of("haul.range"); } }
        public static float Speed { get { return Tunables.Of("haul.speed"); } }
        public static float Stop { get { return Tunables.Of("haul.stop"); } }
        public static float PullSpeed { get { return Tunables.Of("haul.pull-speed"); } }
        public static float Hold { get { return Tunables.Of("haul.hold"); } }

        private const string Rpc = "PT_Haul";
        /// <summary>
        /// Layer mask for the aim cast, built on first use; zero means it has not been built yet.
        /// </summary>
        private static int mask;

        // Who may carry it: a listed gem weapon or any axe.
        private static bool Fits(ItemDrop.ItemData it)
        {
            return GemWeapons.Listed(it, Id)
                || MeleeSkillsA.Kind(it, WeaponKind.Axes);
        }

        // The thrown blow is the weapon's own attack without chains, random animations,
        // projectile or spawns, and with a stagger high enough to arrest what it hits.
        private static Attack Make(ItemDrop.ItemData it, Attack own)
        {
            // Cloned so the weapon's own attack keeps its settings and only the copy is stripped
            // down; a stagger multiplier already above 100 is kept as it is.
            var a = own.Clone();
            a.m_attackType = Attack.AttackType.None;
            a.m_attackChainLevels = 0;
            a.m_attackRandomAnimations = 0;
            a.m_damageMultiplier = 1f;
            a.m_attackProjectile = null;
            a.m_spawnOnTrigger = null;
            a.m_consumeItem = false;
            a.m_staggerMultiplier = Mathf.Max(a.m_staggerMultiplier, 100f);
            return a;
        }

        /// <summary>
        /// This provider is the identity Is compares against, so an attack counts as a haul only
        /// when AltAttacks reports that this provider made it.
        /// </summary>
        public static readonly AltAttacks.Provider Provider = MeleeSkillsA.Provider(
            "tech-haul", false, Fits, Make, _ => Tunables.Of("haul.pace"));

        /// <summary>
        /// Null attacks are never hauls.
        /// </summary>
        public static bool Is(Attack a)
        {
            return a != null && AltAttacks.MadeBy(a) == Provider;
        }

        // ------------------------------------------------------------------ THE PULL

        // The throw goes out at once and the bite lands a beat later, so the rope has a
        // head to travel. The ends are measured at the time of the bite, because the
        // thrower moves.
        private sealed class Pending
        {
            public Attack Attack;
            public Player P;
            public Character Target;
            public Vector3 Point;
            public bool Surface;
            public float At;
        }

        /// <summary>
        /// Throws waiting for their bite; the throw prefix fills it and the player update postfix
        /// drains it.
        /// </summary>
        private static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Fixed buffer for the aim cast; RaycastNonAlloc fills at most 24 hits and drops the rest.
        /// </summary>
        private static readonly RaycastHit[] rays = new RaycastHit[24];

        /// <summary>
        /// When set, the aim ray starts at the eye and points along this direction, bypassing the
        /// camera and the look direction.
        /// </summary>
        public static Vector3? TestAim;

        // The aim, taken from the camera for the local player, and from eye and look
        // direction otherwise.
        private static Ray AimRay(Player p)
        {
            // Headless verification cannot read a camera, so it names the ray.
            if (TestAim.HasValue) return new Ray(p.GetEyePoint(), TestAim.Value.normalized);
            var cam = GameCamera.instance;
            if (cam != null && p == Player.m_localPlayer)
                return new Ray(cam.transform.position, cam.transform.forward);
            return new Ray(p.GetEyePoint(), p.GetLookDir());
        }

        // Where the aim ray leaves a sphere of the given range around the eye.
        private static Vector3 Reach(Ray ray, Vector3 eye, float range)
        {
            // Solves where the ray meets the sphere around the eye. With the camera 3 m behind the
            // eye along the aim and range 10, b is -3, c is 9 - (9 - 100) = 100, and the point
            // lies 3 + 10 = 13 m from the camera, 10 m past the eye. A ray that misses the sphere
            // (c below zero) falls back to range along the direction from the eye.
            Vector3 off = ray.origin - eye;
            float b = Vector3.Dot(off, ray.direction);
            float c = b * b - (off.sqrMagnitude - range * range);
            if (c >= 0f) return ray.origin + ray.direction * Mathf.Max(0f, -b + Mathf.Sqrt(c));
            return eye + ray.direction * range;
        }

        // What the crosshair rests on. The world is tested first, so a wall in front of a
        // creature stops the hook. A hostile struck within range is taken. Otherwise a
        // cone around the aim picks the target, and a miss keeps the point the ray reached.
        private static Character Aim(Player p, float range, out Vector3 point, out bool surface)
        {
            var ray = AimRay(p);
            var eye = p.GetEyePoint();
            point = Reach(ray, eye, range);
            surface = false;

            if (mask == 0)
                mask = LayerMask.GetMask("Default", "static_solid", "piece",
                    "terrain", "character", "character_net", "character_ghost",
                    "hitbox", "character_noenv", "vehicle", "tree");

            // The cast starts at the ray origin, which may sit behind the eye, so its length adds
            // that offset plus 2 m of slack; range itself is checked per hit against the eye.
            float far = range + Vector3.Distance(ray.origin, eye) + 2f;

            // Not RaycastAll. It allocates a scan every time and can carry thousands of
            // hits over a long ray. The buffered cast keeps this cheap in a hot frame.
            int got = Physics.RaycastNonAlloc(ray, rays, far, mask,
                QueryTriggerInteraction.Ignore);

            // RaycastNonAlloc returns hits in no set order, so they are sorted nearest first to
            // let the first blocking hit decide.
            Array.Sort(rays, 0, got, Comparer<RaycastHit>.Create((a, b) => a.distance.CompareTo(b.distance)));

            for (int i = 0; i < got; i++)
            {
                var h = rays[i];
                // Colliders under the thrower's own transform are skipped.
                if (h.collider.transform.IsChildOf(p.transform)) continue;
                // A child collider can sit on a different layer from the mount it was folded
                // into, so the caster's own body stays excluded by whoever owns it.
                if (h.collider.attachedRigidbody != null
                    && h.collider.attachedRigidbody.gameObject == p.gameObject) continue;

                // Hits behind the eye are skipped.
                if (Vector3.Dot(h.point - eye, ray.direction) < 0f) continue;

                var ch = h.collider.GetComponentInParent<Character>();
                if (ch != null)
                {
                    if (ch == p) continue;
                    // A character that HitBuilder.Hostile rejects is passed over and the cast goes
                    // on behind it, so it neither blocks the hook nor is taken.
                    if (!HitBuilder.Hostile(p, ch)) continue;

                    // Range is centre to centre, widened by the creature's radius.
                    if (Vector3.Distance(eye, ch.GetCenterPoint()) > range + ch.GetRadius())
                        break;

                    point = ch.GetCenterPoint();
                    return ch;
                }

                // The first non-character hit always ends the cast; it is recorded as a surface
                // point only when it lies within range of the eye.
                if (Vector3.Distance(eye, h.point) <= range)
                {
                    point = h.point;
                    surface = true;
                }
                break;
            }

            // The cone runs whenever no hostile was taken directly, and a target it finds replaces
            // any surface point recorded above. With no target, Aim returns null and keeps the
            // surface or reach point.
            var coned = InCone(p, eye, ray.direction, range, 10f);
            if (coned != null)
            {
                point = coned.GetCenterPoint();
                surface = false;
            }
            return coned;
        }

        /// <summary>
        /// Reused list for the nearby-character query, cleared at the start of each search.
        /// </summary>
        private static readonly List<Character> near = new List<Character>();

        // ------------------------------------------------------------------ WHO THE THROW TRAVELS TO

        // The nearest living hostile within range whose direction lies within half degrees
        // of the aim, widened by its apparent size up to 25 degrees, with a clear line
        // from the eye to its centre.
        private static Character InCone(Player p, Vector3 eye, Vector3 dir,
            float range, float half)
        {
            near.Clear();
            Character.GetCharactersInRange(eye, range + 2f, near);
            Character best = null;
            float bd = float.MaxValue;
            foreach (var c in near)
            {
                if (c == null || c == p) continue;
                if (c.IsDead()) continue;
                if (!HitBuilder.Hostile(p, c)) continue;
                var to = c.GetCenterPoint() - eye;
                float d = to.magnitude;
                if (d - c.GetRadius() > range) continue;
                // Candidates no closer than the best so far are dropped before the angle and line
                // tests, which are the costly ones.
                if (d >= bd) continue;
                // Within 0.1 m the direction to the centre is too short to give a meaningful
                // angle, so such a creature is skipped.
                if (d < 0.1f) continue;
                // The allowed angle grows with apparent size. With half at 10, radius 1 and
                // distance 5, atan2 gives about 11.3 degrees, so the creature is accepted up to
                // about 21.3 degrees off the aim.
                if (Vector3.Angle(dir, to) > half + Mathf.Clamp(
                        Mathf.Atan2(c.GetRadius(), d) * Mathf.Rad2Deg, 0f, 25f)) continue;
                // A creature whose centre is hidden behind anything on the RecallThrow.Solids
                // layers is not taken.
                if (Physics.Linecast(eye, c.GetCenterPoint(), RecallThrow.Solids,
                        QueryTriggerInteraction.Ignore)) continue;
                best = c;
                bd = d;
            }
            return best;
        }

        // ------------------------------------------------------------------ THE THROW

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        private static class Throw
        {
            private static void Prefix(Attack __instance)
            {
                // Only the local player's own attacks are aimed and queued here; throws made on
                // other clients do nothing in this hook.
                if (__instance.m_character != Player.m_localPlayer) return;
                if (!Is(__instance)) return;

                var p = (Player)(object)__instance.m_character;
                // The base range tunable is scaled by the melee range factor MeleeSkillsA returns
                // for this attack.
                float range = Range * MeleeSkillsA.Range(__instance, true, HitTag.None);
                Character c = Aim(p, range, out var point, out bool surface);
                // Flight time is distance over speed, with speed floored at 1 so a zero tunable
                // cannot divide by zero; 15 m at a speed of 30 gives a bite 0.5 s later.
                float fly = Vector3.Distance(p.GetCenterPoint(), point)
                    / Mathf.Max(1f, Speed);

                // Counted when the throw goes out, so they are there for a single log line
                // and not only when a monster happened to take the bite.
                Thrown++; LastTarget = c; LastPoint = point;
                WaveFx.Play(WaveFx.Cue.HaulThrow, p.GetCenterPoint(), point - p.GetCenterPoint());
                SkillArcFx.Hook(p, point, fly, SkillArcFx.Steel);

                // A throw that found neither a hostile nor a surface still plays its effects and
                // counts as thrown, but queues no bite.
                if (c != null | surface)
                    pending.Add(new Pending { Attack = __instance, P = p, Target = c,
                        Point = point, Surface = surface, At = Time.time + fly });
            }
        }

        // ------------------------------------------------------------------ THE BITE

        // The hook has reached the point that was struck. A surface only plays the taut
        // line; a creature takes the blow and is dragged.
        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Bite
        {
            private static void Postfix(Player __instance)
            {
                // Pending bites are drained from the local player's update, so they only advance
                // while that player exists.
                if (__instance != Player.m_localPlayer) return;
                if (pending.Count == 0) return;

                // Walking backwards lets RemoveAt drop due entries without skipping the next one.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    var q = pending[i];
                    if (Time.time < q.At) continue;
                    // Removed before the work runs, so a bite that throws is reported once and not
                    // retried every frame.
                    pending.RemoveAt(i);

                    try
                    {
                        if (q.Target == null)
                        {
                            // The surface case plays the taut line and counts as Missed. A
                            // creature target that Unity reports as destroyed also compares null
                            // here; with Surface false it is dropped without effect.
                            if (q.Surface && q.P != null)
                            {
                                WaveFx.Play(WaveFx.Cue.HaulTaut, q.Point, q.Point - q.P.GetCenterPoint(), 0.6f);
                                Missed++;
                            }
                            continue;
                        }

                        var c = q.Target;
                        // A target that died, or a thrower that is gone or dead during the flight,
                        // drops the bite.
                        if (c.IsDead() || q.P == null || q.P.IsDead()) continue;

                        Vector3 dir = c.GetCenterPoint() - q.P.GetCenterPoint();
                        // The blow lands on the creature's side facing the thrower, pulled in from
                        // the centre by its radius up to 0.6 m. When the two centres coincide, the
                        // thrower's forward stands in for the direction.
                        var point = c.GetCenterPoint()
                            - (dir.sqrMagnitude > 1e-4f ? dir.normalized : q.P.transform.forward)
                            * Mathf.Min(c.GetRadius(), 0.6f);

                        var hit = HitBuilder.Make(q.Attack, c, point, dir, 1f, HitTag.None);
                        // The drag owns the mass, so the push is zeroed.
                        hit.m_pushForce = 0f;
                        // Recorded before delivery, from the hit as built.
                        LastBiteDamage = hit.GetTotalDamage();
                        HitBuilder.Deliver(c, hit);
                        Bites++;
                        WaveFx.Play(WaveFx.Cue.HaulHook, point, dir, 1.6f);

                        // A boss, or a creature without a valid network view, takes the bite
                        // and nothing more.
                        if (c.IsBoss() || c.m_nview == null || !c.m_nview.IsValid())
                        {
                            WaveFx.Play(WaveFx.Cue.HaulTaut, point, dir, 0.8f);
                            continue;
                        }

                        // Sent to every copy of the creature. The receiver looks the hauler
                        // up, and only the creature's owner acts, so there is exactly one mover.
                        c.m_nview.InvokeRPC(Rpc, new object[]
                        {
                            q.P.GetZDOID(), Stop, PullSpeed, Hold
                        });
                        // The rope effect is given the same hold time that was sent in the RPC.
                        SkillArcFx.Rope(q.P, c, Hold, SkillArcFx.Steel);
                    }
                    catch (Exception e) { Guard.Report("haul", e); }
                }
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Awake))]
        private static class RegisterDrag
        {
            // Every non-player creature listens for the haul; its owner starts the drag.
            private static void Postfix(Character __instance)
            {
                var v = __instance.m_nview;
                // Player characters do not register the handler.
                if (v == null || !v.IsValid() || __instance.IsPlayer()) return;

                v.Register<ZDOID, float, float, float>(Rpc,
                    (long sender, ZDOID by, float stop, float speed, float hold) =>
                    {
                        // Every copy receives the call; non-owners return, so only one client sets
                        // the rigidbody velocity.
                        if (!v.IsOwner()) return;

                        var who = ZNetScene.instance != null
                            ? ZNetScene.instance.FindInstance(by) : null;
                        var player = who != null ? who.GetComponent<Character>() : null;
                        // If the hauler is not known in this client's scene, the drag does not
                        // start.
                        if (player == null) return;

                        // An existing Drag is reused, so a second haul restarts its timer and
                        // targets instead of adding a second mover.
                        var drag = __instance.GetComponent<Drag>()
                            ?? __instance.gameObject.AddComponent<Drag>();
                        drag.Begin(__instance, player, stop, speed, hold);
                    });
            }
        }

        // Moves the creature toward a point just in front of the hauler by setting its
        // velocity every fixed step, until it arrives or the hold runs out. Flying
        // creatures are brought to the hauler's centre height; ground ones only climb
        // when the point is above them.
        public sealed class Drag : MonoBehaviour
        {
            private Character c, by;
            private Rigidbody body;
            private float stop, speed, until;

            public bool Active { get { return Time.time < until; } }

            public void Begin(Character me, Character hauler, float s, float v, float hold)
            {
                c = me; by = hauler;
                // Floors keep zero or negative tunables to a short, finite pull: stop is at least
                // 0.5 m, speed at least 1 m/s, and hold at least 0.2 s.
                stop = Mathf.Max(0.5f, s);
                speed = Mathf.Max(1f, v);
                until = Time.time + Mathf.Max(0.2f, hold);
                body = me.GetComponent<Rigidbody>();
            }

            private void FixedUpdate()
            {
                // Idle once the hold has run out; the component stays on the creature for the next
                // haul.
                if (!Active || c == null || body == null) return;

                if (by == null || by.IsDead() || c.IsDead()
                    || c.GetStandingOnShip() != null || c.IsAttached())
                {
                    // Setting until to zero ends the drag at once, when the hauler is gone or
                    // dead, or the creature is dead, on a ship or attached.
                    until = 0f;
                    return;
                }

                Vector3 fwd = by.transform.forward;
                fwd.y = 0f;
                // A hauler looking straight up or down has almost no flat forward, so world
                // forward is used instead.
                fwd = fwd.sqrMagnitude > 1e-4f ? fwd.normalized : Vector3.forward;

                Vector3 target = by.transform.position + fwd * stop;

                // Flying targets hold at the hauler's centre height.
                bool flying = c.IsFlying();
                if (flying)
                {
                    // Subtracting the creature's own centre offset puts its centre, not its feet,
                    // level with the hauler's centre.
                    float pivot = by.GetCenterPoint().y
                                 - (c.GetCenterPoint().y - c.transform.position.y);
                    target.y = pivot;
                }

                Vector3 to = target - c.transform.position;
                var flat = to; flat.y = 0f;
                float riseLimit = flying ? 0.6f : 0.4f;
                // A flyer must be within 0.6 m vertically either way. A walker counts as risen
                // whenever the target is less than 0.4 m above its feet, including when the walker
                // is above the target.
                bool risen = flying ? Mathf.Abs(to.y) < riseLimit : to.y < riseLimit;

                // The arrival radius is half the creature's radius, at least 0.3 m, plus 0.25 m:
                // radius 1 gives 0.75 m, and a small creature gives 0.55 m.
                if (flat.magnitude <= Mathf.Max(0.3f, c.GetRadius() * 0.5f) + 0.25f && risen)
                {
                    until = 0f;
                    Arrived++;
                    var v = body.linearVelocity;
                    // On arrival, flat motion stops. A walker keeps any downward speed so it still
                    // falls, while a flyer stops vertically too.
                    body.linearVelocity = new Vector3(0f,
                        flying ? 0f : Mathf.Min(v.y, 0f), 0f);
                    WaveFx.Play(WaveFx.Cue.HaulArrive, c.GetCenterPoint(), -fwd);
                    return;
                }

                // The speed is capped to the gap one fixed step covers, so the creature
                // does not overshoot the point.
                float dt = Mathf.Max(0.005f, Time.fixedDeltaTime);
                var cur = body.linearVelocity;
                Vector3 vel;
                if (flying)
                {
                    vel = to.normalized * speed;
                    // Example: with speed 12 and a 0.1 m gap at dt 0.02 the cap is 5 m/s, so the
                    // velocity becomes the gap over one step.
                    if (vel.magnitude > to.magnitude / dt) vel = to / dt;
                }
                else
                {
                    // A climb halves the flat speed while it is more than a metre, and a
                    // small remainder is never pushed up.
                    bool lift = to.y > 0.4f;
                    // Flat speed halves only when the climb is over 1 m; between 0.4 and 1 m the
                    // creature climbs at full flat speed.
                    Vector3 flatV = flat.normalized * speed * (lift && to.y > 1f ? 0.5f : 1f);
                    if (flatV.magnitude > flat.magnitude / dt) flatV = flat / dt;
                    // A climb aims 0.5 m above the target height within one step, capped at speed.
                    // Otherwise upward velocity is cancelled and any fall is kept.
                    float y = lift ? Mathf.Min(speed, (to.y + 0.5f) / dt) : Mathf.Min(cur.y, 0f);
                    vel = new Vector3(flatV.x, y, flatV.z);
                }
                body.linearVelocity = vel;
            }
        }

        // A session that ends mid-throw drops its pending bites.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit
        {
            /// <summary>
            /// Keeps bites queued in one session from landing after the next one begins.
            /// </summary>
            private static void Prefix() { pending.Clear(); }
        }
    }
}
