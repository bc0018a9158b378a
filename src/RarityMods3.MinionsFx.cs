/*
 * Binds summoned minions to their maker, lets a glutton creature eat one of a player's foods on a
 * cooldown, and runs gravity wells. A well is announced as one semicolon-separated text payload
 * over a routed rpc. Every receiving peer parses, clamps and range-filters it, then adds it to the
 * shared Wells list, which a single hidden Host object ticks and prunes. Each physics step, the
 * local player's drift comes from the strongest well over them through FieldAt. While a hole is
 * open, the Host also steers owned loose drops. Wells end when their time runs out, when their
 * bearer dies, or when a Close announcement names their bearer.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class RarityMods3
{
    /// <summary>
    /// The Glutton's bite eats one of the victim's foods at random, then rests for its cooldown
    /// before it may bite again.
    /// </summary>
    internal static class Glutton
    {
        /// <summary>
        /// Maps each glutton's ZDOID to the local Time.time at which it may bite again. Entries are
        /// never removed on death, only pruned in Rest.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<ZDOID, float> fedUntil =
            new System.Collections.Generic.Dictionary<ZDOID, float>();
        // Kept and cleared rather than reassigned. A spent key is recorded while iterating, not
        // removed during it.
        private static readonly System.Collections.Generic.List<ZDOID> spent =
            new System.Collections.Generic.List<ZDOID>();

        /// <summary>Seconds until this glutton may bite again; zero once she may.</summary>
        internal static float Wait(Character bearer)
            => bearer != null && fedUntil.TryGetValue(bearer.GetZDOID(), out float t)
                ? Mathf.Max(0f, t - Time.time) : 0f;

        internal static void Bite(Player victim, Character bearer)
        {
            var foods = victim.m_foods;
            // An empty stomach or an active cooldown makes the bite do nothing, and the cooldown
            // is not restarted.
            if (foods.Count == 0 || Wait(bearer) > 0f) return;
            // The integer Range excludes its upper bound, so every food in the list is equally
            // likely.
            var stole = foods[UnityEngine.Random.Range(0, foods.Count)];
            // A devourer also takes its tithe from the food it steals, before it is gone.
            if (RarityFusion.Has(bearer, RarityFusion.Fuse.Devourer)) RarityMods4.Strikes.Devour(victim, bearer, stole);
            // Removes that exact entry, after the Devourer branch has seen it.
            foods.Remove(stole);
            // Removing the food does not recompute the player's food stats by itself.
            Effects.RecomputeFood(victim);
            Rest(bearer);
            victim.Message(MessageHud.MessageType.Center,
                string.Format(L.Id("ui.glutton.ate", "The glutton ate your {0}!"),
                    stole.m_item?.m_shared?.m_name ?? stole.m_name));
            RarityMods2.Visual.Cue(CueGlutton, victim.GetCenterPoint(), 0.7f, 0.3f, RarityMods2.Element.Physical);
        }

        private static void Rest(Character bearer)
        {
            // Pruning happens only once 32 entries have built up. Only expired cooldowns are
            // dropped, so a busy table can still grow past 32.
            if (fedUntil.Count >= 32)
            {
                spent.Clear();
                foreach (var kvp in fedUntil) if (kvp.Value <= Time.time) spent.Add(kvp.Key);
                foreach (var id in spent) fedUntil.Remove(id);
            }
            // Keyed by the bearer's ZDOID, so every glutton keeps its own cooldown.
            fedUntil[bearer.GetZDOID()] = Time.time + Cd(bearer, ModifierTuning.GluttonEvery.Value);
        }
    }
    /// <summary>
    /// Gravity wells: the gravitic bearer's pull, which follows its bearer, and the voidcaller's
    /// hole, which stays where it opened and swirls what stands in it. Each well is announced to
    /// every peer over a routed rpc, simulated locally, telegraphed on the ground during its warning
    /// and closed when its time is up or its bearer dies.
    /// </summary>
    public static partial class Gravity
    {
        /// <summary>
        /// One well's timeline, measured from Born: warning during Age below Warn, open from Warn
        /// up to Warn plus Lasts, then done. With Warn 1.5 and Lasts 4, it pulls from 1.5 to 5.5
        /// seconds of age. closed ends it at any moment.
        /// </summary>
        public sealed class Well
        {
            public Kind Kind;
            public Vector3 Centre;
            public float Radius;
            public float Warn;
            public float Lasts;
            public float Born;
            public ZDOID Bearer;
            internal bool opened, closed;
            public float Age => Time.time - Born;
            public bool Warning => Age < Warn;
            public bool Open => !closed && Age >= Warn && Age < Warn + Lasts;
            public bool Done => closed || Age >= Warn + Lasts;

            Character bearerSeen; float nextBearerLook;
            /// <summary>
            /// Looks the bearer up at most every 0.2 seconds and returns the cached Character in
            /// between. A bearer that is not loaded on this peer gives null.
            /// </summary>
            internal Character BearerNow()
            {
                if (Bearer == ZDOID.None) return null;
                if (Time.time < nextBearerLook) return bearerSeen;
                nextBearerLook = Time.time + 0.2f;
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(Bearer) : null;
                bearerSeen = go != null ? go.GetComponent<Character>() : null;
                return bearerSeen;
            }

            public float Spin = 1f;
            float nextSwirl;
            internal GroundTelegraph warning, floor;
            Gravity.VoidCore core;
            GameObject gather;

            /// <summary>
            /// Returns a horizontal velocity for a body at pos. It is zero when the well is not
            /// open, outside the radius, or almost exactly at the centre, where the direction
            /// cannot be normalised.
            /// </summary>
            public Vector3 Velocity(Vector3 pos)
            {
                if (!Open) return Vector3.zero;
                Vector3 d = Centre - pos; d.y = 0f;
                float dist = d.magnitude;
                if (dist < 0.001f || dist > Radius) return Vector3.zero;
                Vector3 toward = d / dist;

                if (Kind == Kind.Pull)
                {
                    // A Moves hook may take over the velocity near a hole; its drop is returned
                    // unchanged.
                    if (RarityMods4.Moves.IntoHole(this, pos, out Vector3 drop)) return drop;

                    // Nothing pulls inside the dead band at the centre.
                    float near = Tunables.Of("gravitic.near");
                    if (dist <= near) return Vector3.zero;
                    // Rises and falls over the well's open time.
                    float pull = Mathf.Clamp01((Age - Warn) / Mathf.Max(0.05f, Lasts));
                    // The sine of pi times the open fraction peaks halfway. With Lasts 4, one
                    // second after opening the fraction is 0.25 and the speed is about 0.71 of
                    // gravitic.speed.
                    float speed = Tunables.Of("gravitic.speed") * Mathf.Sin(Mathf.PI * pull);
                    // Cap it so a single physics step never carries past the dead band.
                    speed = Mathf.Min(speed, (dist - near)
                        / Mathf.Max(Time.fixedDeltaTime, 0.001f));
                    return toward * speed;
                }

                // Hole strength falls with distance and is squared: halfway out gives 0.25.
                float f = 1f - dist / Radius;
                float feet = dist < 0.6f ? dist / 0.6f : 1f; // fades to nothing at the very centre
                float be = Age - Warn, left = Lasts - be;
                // The hole fades in over the first 0.25 seconds of open time and fades out over
                // the last 0.35. Left stays positive because Velocity only runs while the well is
                // open.
                float ring = Mathf.Clamp01(be / 0.25f) * Mathf.Clamp01(left / 0.35f);
                float pullF = Tunables.Of("voidcaller.speed") * f * f * feet * ring;
                float swirl = Mathf.Clamp01(Tunables.Of("voidcaller.swirl"));
                // The cross with up gives the horizontal perpendicular to toward. Spin's sign
                // decides which way round the swirl turns.
                Vector3 tangent = Vector3.Cross(Vector3.up, toward) * Spin;
                // voidcaller.swirl splits one strength between the two directions: 0 pulls
                // straight in, 1 only circles.
                return toward * (pullF * (1f - swirl)) + tangent * (pullF * swirl);
            }

            internal void Show()
            {
                if (Env.Headless || !CreatureRarity.Working) return;
                // Age is clamped so a well heard late starts its windup part-way through, not from
                // the beginning.
                float age = Mathf.Clamp(Age, 0f, Warn);
                var theme = Kind == Kind.Pull ? DangerTheme.Frost : DangerTheme.Spirit;
                if (Warning && Warn > 0.05f)
                {
                    warning = GroundTelegraph.Windup(Centre, Radius, Warn, theme, age, GlowKind.Warn);
                    warning?.Tint(Kind == Kind.Pull ? PullHue : HoleHue);
                    if (Kind == Kind.Pull)
                    {
                        gather = RarityMods2.Vfx.Play(Centre + Vector3.up * 0.8f,
                            "fx_DvergerMage_Support_start", "fx_DvergerMage_Nova_start");
                        // The gather effect is set to expire after the whole life of the well plus
                        // a short margin, in case Close never runs.
                        if (gather != null) UnityEngine.Object.Destroy(gather, Warn + Lasts + 0.3f);
                        RarityMods2.Vfx.Sound(Centre,
                            "sfx_dverger_ice_aoe_start", "sfx_shieldgenerator_startup");
                    }
                    else
                    {
                        RarityMods2.Vfx.Sound(Centre, "sfx_wraith_alerted", "sfx_ghost_alert");
                    }
                }
                // A well heard after its warning already ran opens at once.
                if (Open) Opened();
                RarityMods4.Moves.PulseShown(this);
            }

            /// <summary>
            /// Runs each frame from Host.Update. Order matters: bearer checks come first, then
            /// expiry, then the one-time open, and only after those the visuals, which headless
            /// peers skip.
            /// </summary>
            internal void Tick()
            {
                if (closed) return;
                if (Kind == Kind.Pull)
                {
                    var bearer = BearerNow();
                    if (bearer != null)
                    {
                        if (bearer.IsDead()) { Close(); return; }
                        // A pull well follows its bearer while the bearer is found. If the bearer
                        // cannot be found, the centre stays at its last known place.
                        Centre = bearer.transform.position;
                    }
                }
                else
                {
                    // A voidcaller's well stays where it opened, but ends with its bearer.
                    var bearer = BearerNow();
                    if (bearer != null && bearer.IsDead()) { Close(); return; }
                }

                if (Done) { Close(); return; }
                // The opened flag makes Opened run only once, whether Show or a later Tick reaches
                // it first.
                if (Open && !opened) Opened();
                if (Env.Headless) return;

                if (Open && Kind == Kind.Hole && Time.time >= nextSwirl)
                {
                    // The swirl effect is spawned at most every 0.55 seconds while the hole is
                    // open.
                    nextSwirl = Time.time + 0.55f;
                    var swirl = RarityMods2.Vfx.Play(Centre + Vector3.up * 0.4f,
                        "fx_DvergerMage_Nova_start", "vfx_spawn_small");
                    if (swirl != null) swirl.transform.localScale *= 0.55f;
                }
                if (core != null) core.Follow(Centre, Open, Age - Warn, Lasts);
            }

            private void Opened()
            {
                // Set before the headless check, so headless peers also mark the well as opened
                // and Tick never calls this again.
                opened = true;
                if (Env.Headless || !CreatureRarity.Working) return;
                float age = Mathf.Clamp(Age - Warn, 0f, Lasts);

                if (Kind == Kind.Pull)
                {
                    var body = BearerNow();
                    // When the bearer is present, the ground glow is an aura attached to its body,
                    // so it moves with it. Otherwise it is a fixed zone at the centre, started at
                    // the time already spent open.
                    floor = body != null
                        ? GroundTelegraph.Aura(body, Radius, DangerTheme.Frost, GlowKind.Area)
                        : GroundTelegraph.Zone(Centre, Radius, Lasts, DangerTheme.Frost, age, GlowKind.Area);
                    floor?.Tint(PullHue);

                    RarityMods2.Vfx.Sized(Centre, Radius,
                        "fx_DvergerMage_Nova_ring", "fx_eikthyr_stomp");
                    RarityMods2.Vfx.Sound(Centre,
                        "sfx_frozenking_charge_whoosh", "sfx_Abomination_Attack2_slam_whoosh",
                        "sfx_goblinbrute_clubswing");
                }
                else
                {
                    floor = GroundTelegraph.Zone(Centre, Radius, Lasts, DangerTheme.Spirit, age, GlowKind.Area);
                    floor?.Tint(HoleHue);
                    // Put can return null; every later use of core checks for that.
                    core = RarityMods3.Gravity.VoidCore.Put(Centre);

                    RarityMods2.Vfx.Sized(Centre, Radius,
                        "fx_DvergerMage_Nova_start", "fx_DvergerMage_Support_start", "vfx_spawn_small");
                    RarityMods2.Vfx.Sound(Centre, "sfx_OpenPortal", "sfx_dverger_ice_aoe_start", "sfx_wraith_idle");
                }
            }

            internal void Close()
            {
                // Close can be reached from Tick, Receive, Clear and the bearer's death, so
                // repeated calls return early.
                if (closed) return;
                closed = true;
                if (warning != null) { warning.Release(); warning = null; }
                if (floor != null) { floor.FadeOut(); floor = null; }
                if (gather != null) { UnityEngine.Object.Destroy(gather); gather = null; }
                if (core != null) { core.Retire(); core = null; }

                // Only a voidcaller's well that actually opened collapses with a burst.
                if (Kind == Kind.Hole && opened && !Env.Headless && CreatureRarity.Working)
                {
                    RarityMods2.Vfx.Sized(Centre, Radius * 0.6f,
                        "fx_DvergerMage_Nova_ring", "vfx_ghost_death");
                    RarityMods2.Vfx.Sound(Centre,
                        "sfx_shieldgenerator_shutdown", "sfx_ghost_death");
                }
            }
        }

        // How many wells this peer has heard of.
        internal static int Heard;
        public static readonly Color PullHue = new Color(0.45f, 0.9f, 1f);
        public static readonly Color HoleHue = new Color(0.62f, 0.36f, 0.86f);
        /// <summary>
        /// Shared by Receive, Host and the movement patch, all of which use it from Unity's main
        /// thread.
        /// </summary>
        internal static readonly System.Collections.Generic.List<Well> Wells
            = new System.Collections.Generic.List<Well>();
        /// <summary>
        /// The single Host instance. Ensure creates it and OnDestroy clears it.
        /// </summary>
        private static Host host;
        // The pull last handed to the local player's motion.
        internal static Vector3 LastDrift;

        private const string Rpc = "PT_Gravity_v1";
        // The routed rpc the handler is registered with, so a new session registers again.
        private static ZRoutedRpc rpcOn;

        /// <summary>
        /// Safe to call often: it registers only once for each ZRoutedRpc instance. It also resets
        /// the per-sender quotas for the new session.
        /// </summary>
        public static void Register()
        {
            var rpc = ZRoutedRpc.instance;
            if (rpc == null || rpc == rpcOn) return;
            rpc.Register<string>(Rpc, Receive);
            rpcOn = rpc;
            quotas.Clear();
        }

        // ---- floats as text --------------------------------------------------
        private static string F(float v) => v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>The bearer fell: tell every peer to close the wells it was holding. Called from
        /// the character death hook, for gravitic and voidcaller bearers only.</summary>
        public static void Fallen(Character bearer)
        {
            if (bearer == null || !RarityMods2.Owner(bearer)) return;
            var bits = RarityMods.On(bearer);
            if ((bits & (RarityMods.Mod.Gravitic | RarityMods.Mod.Voidcaller)) == 0) return;
            // Only the bearer's id matters to a Close announcement. The other values only have to
            // pass Receive's parsing and clamps.
            Open(Kind.Close, bearer, bearer.transform.position, 1f, 0f, 0.1f);
        }

        /// <summary>Announce a well to every peer over the routed rpc, this one included.</summary>
        public static void Open(Kind kind, Character bearer, Vector3 at, float radius, float warn, float lasts)
        {
            Register();
            // The sender's network time lets receivers measure delay. Without ZNet it is 0, and
            // receivers then skip the delay correction.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
            var id = bearer != null ? bearer.GetZDOID() : ZDOID.None;
            // Ten fields in a fixed order: kind, x, y, z, radius, warn, lasts, send time, bearer
            // UserID, bearer ID. Receive rejects any other count.
            string payload = string.Join(";",
                ((int)kind).ToString(System.Globalization.CultureInfo.InvariantCulture),
                F(at.x), F(at.y), F(at.z), F(radius), F(warn), F(lasts),
                now.ToString("R", System.Globalization.CultureInfo.InvariantCulture),
                id.UserID.ToString(System.Globalization.CultureInfo.InvariantCulture),
                id.ID.ToString(System.Globalization.CultureInfo.InvariantCulture));

            var rpc = ZRoutedRpc.instance;
            // Target 0 is the routed rpc's broadcast address, so the handler also runs on this
            // peer and the well is added here through Receive.
            if (rpc != null) rpc.InvokeRoutedRPC(0L, Rpc, payload);
            else Receive(0L, payload);   // standalone: our own handler is the only receiver
        }

        /// <summary>A limited number of announcements a second from any one sender.</summary>
        private static readonly System.Collections.Generic.Dictionary<long, RarityMods3.Gravity.Quota> quotas = new System.Collections.Generic.Dictionary<long, RarityMods3.Gravity.Quota>();

        /// <summary>
        /// Fixed one-second windows by unscaled time for each sender. A sender gets at most CueLand
        /// announcements per window, and rejected calls do not add to the count.
        /// </summary>
        private static bool Allowed(long sender)
        {
            float now = Time.unscaledTime;
            RarityMods3.Gravity.Quota q;
            // A new sender, or a window over a second old, starts a fresh window at zero.
            if (!quotas.TryGetValue(sender, out q) || now - q.Since >= 1f) q = new RarityMods3.Gravity.Quota { Since = now, Count = 0 };
            if (q.Count >= CueLand) { quotas[sender] = q; return false; }
            q.Count++;
            quotas[sender] = q;
            return true;
        }

        /// <summary>
        /// Runs on every peer, the sender included, for each announcement: rate limit, parse and
        /// validate, clamp, then either close wells or add a new one.
        /// </summary>
        private static void Receive(long sender, string payload)
        {
            if (!Allowed(sender) || string.IsNullOrEmpty(payload)) return;
            var f = payload.Split(';');
            var c = System.Globalization.CultureInfo.InvariantCulture;
            if (f.Length != 10
                || !int.TryParse(f[0], out int k) || k < 1 || k > 3
                || !float.TryParse(f[1], System.Globalization.NumberStyles.Float, c, out float x)
                || !float.TryParse(f[2], System.Globalization.NumberStyles.Float, c, out float y)
                || !float.TryParse(f[3], System.Globalization.NumberStyles.Float, c, out float z)
                || !float.TryParse(f[4], System.Globalization.NumberStyles.Float, c, out float radius)
                || !float.TryParse(f[5], System.Globalization.NumberStyles.Float, c, out float warn)
                || !float.TryParse(f[6], System.Globalization.NumberStyles.Float, c, out float lasts)
                || !double.TryParse(f[7], System.Globalization.NumberStyles.Float, c, out double sent)
                || !long.TryParse(f[8], System.Globalization.NumberStyles.Integer, c, out long uid)
                || !uint.TryParse(f[9], System.Globalization.NumberStyles.Integer, c, out uint gid)) return;

            if (float.IsNaN(x) || float.IsNaN(y) || float.IsNaN(z)
                || float.IsInfinity(x) || float.IsInfinity(y) || float.IsInfinity(z)) return;
            // Clamps keep out absurd remote values: radius from 0.5 to 24, warning from 0 to 5,
            // duration from 0.1 to 30 seconds.
            radius = Mathf.Clamp(radius, 0.5f, 24f);
            warn = Mathf.Clamp(warn, 0f, 5f);
            lasts = Mathf.Clamp(lasts, 0.1f, 30f);

            if (k == (int)Kind.Close)
            {
                var id = new ZDOID(uid, gid);
                // Closes every well held by that bearer, with no distance check, so wells far away
                // also end.
                foreach (var w in Wells) if (w.Bearer == id) w.Close();
                return;
            }

            var at = new Vector3(x, y, z);
            var player = Player.m_localPlayer;
            // Wells more than 120 metres plus their radius from the local player are dropped.
            // Peers without a local player keep every well.
            if (player != null && (player.transform.position - at).sqrMagnitude > (120f + radius) * (120f + radius)) return;

            // Warning clock comes from what the bearer measured, clamped: if this notification
            // was delayed, the well opens and closes sooner rather than staying forever.
            float elapsed = 0f;
            if (ZNet.instance != null && sent > 0)
                elapsed = Mathf.Clamp((float)(ZNet.instance.GetTimeSeconds() - sent), 0f, warn + lasts);

            var well = new Well
            {
                Kind = (Kind)k,
                Centre = at,
                Radius = radius,
                Warn = warn,
                Lasts = lasts,
                Born = Time.time - elapsed,
                Bearer = new ZDOID(uid, gid),
                Spin = (Mathf.FloorToInt(x * 10f) + Mathf.FloorToInt(z * 10f)) % 2 == 0 ? 1f : -1f
            };
            Wells.Add(well);
            Heard++;
            // The Host must exist before the next frame, or the new well would never tick or
            // close.
            Host.Ensure();
            well.Show();
        }

        public static void Clear()
        {
            // Wells are closed before being dropped, so their ground glow, effects and core are
            // released.
            foreach (var w in Wells) w.Close();
            Wells.Clear();
            // The next session registers again.
            rpcOn = null;
        }


        /// <summary>The field over a position, and the well drawing it: the strongest of the active
        /// wells, so an overlap between them never cancels.</summary>
        public static Vector3 FieldAt(Vector3 pos, out Well by)
        {
            by = null;
            // best starts at zero, so wells giving no velocity never become by. With no active
            // well the result is zero and by stays null.
            Vector3 pull = Vector3.zero; float best = 0f;
            for (int i = 0; i < Wells.Count; i++)
            {
                Vector3 v = Wells[i].Velocity(pos);
                float m = v.sqrMagnitude;
                // Keeps only the largest velocity: two wells giving speeds 3 and 4 give 4, not a
                // sum or a partial cancel.
                if (m > best) { best = m; pull = v; by = Wells[i]; }
            }
            return pull;
        }

        /// <summary>Line of sight between two points, through solid geometry only.</summary>
        public static bool Clear(Vector3 a, Vector3 b)
            => !Physics.Linecast(a, b, SolidMask, QueryTriggerInteraction.Ignore);

        /// <summary>Is there ground to stand on a step ahead along the pull, and, outside an
        /// interior, not deep under the water line.</summary>
        private static bool GroundAhead(Character c, Vector3 v)
        {
            // No pull means there is nothing to test, so it counts as ground.
            if (v.sqrMagnitude < 1e-6f) return true;
            // Probes at least 0.6 metres ahead, or 15% of the speed if that is larger, casting
            // down from 1.5 metres up. No solid hit means a drop-off, and the pull is refused.
            if (!Physics.Raycast(c.transform.position
                    + v.normalized * Mathf.Max(0.6f, v.magnitude * 0.15f) + Vector3.up * 1.5f,
                Vector3.down, out var hit, TotemInset, SolidMask, QueryTriggerInteraction.Ignore)) return false;
            // Outside interiors, ground more than 0.4 below the water level counts as deep water
            // and stops the pull.
            if (!c.InInterior() && ZoneSystem.instance != null
                && hit.point.y < ZoneSystem.instance.m_waterLevel - 0.4f) return false;
            return true;
        }

        private static Vector3 Pulled(Player p)
        {
            // Dead, attached or swimming players are never moved by a well.
            if (p.IsDead() || p.IsAttached() || p.IsSwimming()) return Vector3.zero;

            Vector3 pull = FieldAt(p.transform.position, out var well);
            if (well == null) return Vector3.zero;

            // Whose side they are on, read on the move rather than remembered.
            var own = well.BearerNow();
            // Allies of the bearer are not pulled. If the bearer is not loaded, the pull applies
            // to everyone.
            if (own != null && !RarityMods2.Side.Of(own).Hurts(p))
                return Vector3.zero;

            // A wall between the player and the well's centre shields them.
            if (!Gravity.Clear(p.GetCenterPoint(), well.Centre + Vector3.up * 0.8f)) return Vector3.zero;
            if (!GroundAhead(p, pull)) return Vector3.zero;

            // Dodging scales the pull down.
            if (p.InDodge()) pull *= Mathf.Clamp01(Tunables.Of("gravity.dodge"));

            // The shake runs at most every 1.5 seconds, and only for a pull faster than 1 metre
            // per second.
            if (Time.time - shookAt > 1.5f && pull.sqrMagnitude > 1f && !Env.Headless)
            {
                shookAt = Time.time;
                GameCamera.instance?.AddShake(p.transform.position, 6f,
                    well.Kind == Kind.Pull ? 0.6f : 0.35f, false);
            }
            return pull;
        }

        private static float shookAt;

        [HarmonyPatch(typeof(Character), nameof(Character.OnDeath))]
        private static class Character_OnDeath_Gravity
        {
            private static void Prefix(Character __instance)
            {
                // Creatures only.
                if (__instance is not Player) Gravity.Fallen(__instance);
            }
        }

        // Register as soon as the game starts.
        [HarmonyPatch(typeof(Game), "Start")]
        private static class WorldStart { private static void Postfix() => Register(); }

        [HarmonyPatch(typeof(Character), nameof(Character.CustomFixedUpdate))]
        private static class Character_CustomFixedUpdate_Field
        {
            private static void Prefix(Character __instance)
            {
                // Runs for every character's fixed update, but only the local player is steered on
                // this peer.
                if (__instance is not Player p || p != Player.m_localPlayer) return;
                if (Wells.Count == 0)
                {
                    // Zero drift is sent once after the last well ends, not every step.
                    if (LastDrift != Vector3.zero)
                    {
                        LastDrift = Vector3.zero;
                        Motion.SetDrift(Vector3.zero);
                    }
                    return;
                }
                // LastDrift keeps the value just handed to Motion, so the reset above knows
                // whether one is needed.
                LastDrift = Pulled(p);
                Motion.SetDrift(LastDrift);
            }
        }

        // Ticks the wells and drags loose drops toward an open hole.
        private sealed class Host : MonoBehaviour
        {
            /// <summary>
            /// The object survives scene loads, so there is one ticker for the whole session.
            /// </summary>
            public static void Ensure()
            {
                if (host != null) return;

                var go = new GameObject("PT_Gravity");
                DontDestroyOnLoad(go);
                host = go.AddComponent<Host>();
            }

            private void Update()
            {
                // Walks the list backwards so RemoveAt does not skip the next well.
                for (int i = Wells.Count - 1; i >= 0; i--)
                {
                    var w = Wells[i];
                    w.Tick();
                    // Only closed wells leave the list, and Tick closes a well once it is done, so
                    // none stays past its time.
                    if (w.closed) Wells.RemoveAt(i);
                }
            }

            private void FixedUpdate()
            {
                if (Wells.Count == 0 || ItemDrop.s_instances == null) return;

                // Nothing hostile to drops this tick: skip the scan, because
                // s_instances is every ItemDrop in the world.
                bool hole = false;
                for (int i = 0; i < Wells.Count; i++)
                    if (Wells[i].Kind == Kind.Hole && Wells[i].Open) { hole = true; break; }
                if (!hole) return;

                int pulled = 0;
                foreach (var drop in ItemDrop.s_instances)
                {
                    // At most 48 drops are moved per physics step. Later entries are skipped, not
                    // left out of the loop.
                    if (drop == null || pulled >= 48) continue;

                    var nview = drop.GetComponent<ZNetView>();
                    // Only the owner of a drop moves its body, so peers never push the same drop
                    // against each other.
                    if (nview == null || !nview.IsValid() || !nview.IsOwner()) continue;

                    Vector3 pull = FieldAt(drop.transform.position, out var well);
                    // The strongest field decides: a drop where a pull well is stronger than a
                    // hole is left alone.
                    if (well == null || well.Kind != Kind.Hole) continue;

                    var body = drop.GetComponent<Rigidbody>();
                    if (body == null || body.isKinematic) continue;

                    Vector3 v = body.linearVelocity;
                    body.WakeUp();
                    // Only the horizontal velocity is replaced, so the drop keeps falling or
                    // settling under gravity.
                    body.linearVelocity = new Vector3(pull.x, v.y, pull.z);
                    pulled++;
                }
            }

            private void OnDestroy()
            {
                // Clears the static only if it still points here, so Ensure can build a new Host.
                if (host == this) host = null;
            }
        }

        /// <summary>The voidcaller's well core: a sphere set over the hole while it is open and
        /// retired as the well winds down. Purely cosmetic.</summary>
        private sealed partial class VoidCore : MonoBehaviour
        {
            /// <summary>
            /// The material is shared by every core. Put gives up when Material returns null.
            /// </summary>
            static Material material;
            static bool asked, dome;
            MeshRenderer skin;
            float born;

            /// <summary>Marks the moment the core began to go.</summary>
            public void Retire() { if (gone < 0f) gone = Time.time; }

            public static VoidCore Put(Vector3 at)
            {
                var mat = Material();
                if (mat == null) return null;

                // Set one metre above the hole's centre, matching the height Follow keeps.
                var obj = new GameObject("PT_VoidCore") { transform = { position = at + Vector3.up } };
                var mf = obj.AddComponent<MeshFilter>();
                mf.sharedMesh = Bubble.Sphere();
                var mr = obj.AddComponent<MeshRenderer>();
                mr.sharedMaterial = mat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                var core = obj.AddComponent<VoidCore>();
                core.skin = mr;
                core.born = Time.time;
                // The scale starts at zero, so a core is invisible until something grows it.
                core.transform.localScale = Vector3.zero;      // grows in from nothing
                return core;
            }

            public void Follow(Vector3 centre, bool open, float age, float lasts)
            {
                // The core bobs 0.08 metres around one metre above the centre, on a slow sine.
                transform.position = centre + Vector3.up * (1f + 0.08f * Mathf.Sin(Time.time * 1.7f));

                // Retire as the well's last moments begin.
                if (open && lasts - age < 0.35f) Retire();
            }
        }
    }
}
