/*
 * Adds the fire creature effects: poison pools that a walking creature lays behind it, delayed
 * stone volleys that strike around a point, bounced projectile copies, and projectiles turned into
 * lightning and sent to a new target. The peer that runs a creature or projectile applies the
 * damage and gameplay, then calls Send. Send packs one semicolon string and routes it to every
 * peer. On each peer, Receive rate-limits and validates the string, then hands it to a Hear method
 * that only draws and plays sound. The Tick methods must be called over and over to advance the
 * timed lists of zones, trails, throws, landings, stones and flickers.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace PassiveTree
{
    // The fire families. Plaguebearer and Blightwalker write a poison trail -- the walk itself laid
    // down as it moves. Cinderburst throws stones around itself, Bouncing hops a shot off what it hit,
    // and Arcing sends a bolt on to the next target.
    public static partial class RarityMods4
    {
        public static partial class Fire
        {
            #region The group

            /// <summary>
            /// The routed RPC name. Every peer registers and sends under this exact string, so
            /// peers using different names never receive each other's cues.
            /// </summary>
            private const string Rpc = "PT_FusionFire_v1";
            /// <summary>
            /// Radius in metres around the local player. Cues placed farther away are dropped in
            /// Receive, which compares squared distances (180² = 32400).
            /// </summary>
            private const float SeenWithin = 180f;

            /// <summary>
            /// The ZRoutedRpc instance the handler was last registered on. A new instance, such as
            /// a fresh session, makes Register run again.
            /// </summary>
            private static ZRoutedRpc rpcOn;
            private static Host host;

            internal static bool Has(Character c, RarityFusion.Fuse id)
            {
                return RarityFusion.Has(c, id);
            }

            /// <summary>
            /// A creature counts as fused when its ZDO holds a nonzero "pt.crfuse" value. A null
            /// character or a missing or invalid view gives false.
            /// </summary>
            internal static bool Fused(Character c)
            {
                var view = c != null ? c.m_nview : null;
                return view != null && view.IsValid() && view.GetZDO().GetLong("pt.crfuse", 0L) != 0L;
            }

            /// <summary>
            /// Safe to call repeatedly, and Send calls it every time. Registration happens once per
            /// RPC instance, and the per-sender quotas are emptied so counts from an earlier
            /// session do not carry over.
            /// </summary>
            public static void Register()
            {
                var rpc = ZRoutedRpc.instance;
                if (rpc == null || rpc == rpcOn) return;
                rpc.Register<string>(Rpc, Receive);
                rpcOn = rpc;
                quotas.Clear();
            }

            /// <summary>
            /// The "R" round-trip format with invariant culture writes '.' as the decimal point and
            /// never ';'. The field separator stays unambiguous and Receive parses back the same
            /// float.
            /// </summary>
            private static string F(float v) { return v.ToString("R", CultureInfo.InvariantCulture); }

            /// <summary>
            /// Packs exactly 13 fields: the cue number, a.xyz, b.xyz, f1..f3, the send time, and
            /// the ZDOID's user and id. Receive rejects any other field count. For example, a pool
            /// is sent as "3;x;y;z;0;0;0;radius;life;settled;time;uid;id".
            /// </summary>
            private static void Send(Cue kind, Vector3 a, Vector3 b, float f1, float f2, float f3, ZDOID who)
            {
                Register();
                Host.Ensure();
                var ci = CultureInfo.InvariantCulture;
                // With no ZNet the time is 0, and Receive treats 0 as "no lag".
                double time = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0;
                string payload = string.Join(";",
                    ((int)kind).ToString(ci),
                    F(a.x), F(a.y), F(a.z),
                    F(b.x), F(b.y), F(b.z),
                    F(f1), F(f2), F(f3),
                    time.ToString("R", ci), who.UserID.ToString(ci), who.ID.ToString(ci));
                var rpc = ZRoutedRpc.instance;
                // Target 0L addresses the routed call to all peers. When no RPC instance exists,
                // the payload goes straight to Receive with sender 0, so it still passes the same
                // quota and checks.
                if (rpc != null) rpc.InvokeRoutedRPC(0L, Rpc, payload);
                else Receive(0L, payload);
            }

            /// <summary>
            /// Fixed one-second window per sender with 48 messages allowed. For example, a window
            /// opening at 10.0 that reaches 48 by 10.5 refuses everything until 11.0, when a new
            /// window starts.
            /// </summary>
            private static bool Allowed(long sender)
            {
                float now = Time.unscaledTime;
                Quota q;
                if (!quotas.TryGetValue(sender, out q) || now - q.Since >= 1f) q = new Quota { Since = now, Count = 0 };
                // Quota is a struct, so it is written back even on refusal. This keeps a window
                // that was just opened on the line above.
                if (q.Count >= 48) { quotas[sender] = q; return false; }
                q.Count++; quotas[sender] = q;
                return true;
            }

            private static bool Real(Vector3 v)
            {
                return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
            }

            /// <summary>
            /// The quota is charged before any parsing, so malformed messages also use up the
            /// sender's allowance.
            /// </summary>
            private static void Receive(long sender, string payload)
            {
                if (!Allowed(sender) || string.IsNullOrEmpty(payload)) return;
                var p = payload.Split(';');
                var ci = CultureInfo.InvariantCulture;
                int it;
                // Needs exactly 13 fields and a cue number from 1 to 5. Adding a Cue member needs
                // this upper bound raised.
                if (p.Length != 13 || !int.TryParse(p[0], out it) || it < 1 || it > 5) return;
                var v = new float[9];
                for (int i = 0; i < 9; i++)
                    if (!float.TryParse(p[1 + i], NumberStyles.Float, ci, out v[i]) || float.IsNaN(v[i]) || float.IsInfinity(v[i])) return;
                double time;
                long uid;
                uint nid;
                // Send time, user id and object id must all parse. The last two rebuild the ZDOID
                // used by aim cues.
                if (!double.TryParse(p[10], NumberStyles.Float, ci, out time) || !long.TryParse(p[11], NumberStyles.Integer, ci, out uid) || !uint.TryParse(p[12], NumberStyles.Integer, ci, out nid)) return;
                var pos = new Vector3(v[0], v[1], v[2]);
                var aim = new Vector3(v[3], v[4], v[5]);
                if (!Real(pos) || !Real(aim)) return;
                var me = Player.m_localPlayer;
                // With no local player, such as on a headless peer, there is no distance filter.
                if (me != null && (me.transform.position - pos).sqrMagnitude > SeenWithin * SeenWithin) return;
                // Seconds since the sender's network time, never negative. For example, sent at
                // 100.0 and read at 100.4 gives 0.4. Each Hear method uses it to skip stale
                // effects or to start one partway through.
                float lag = ZNet.instance != null && time > 0 ? Mathf.Max(0f, (float)(ZNet.instance.GetTimeSeconds() - time)) : 0f;
                // Per-kind counter indexed directly by the cue number 1 to 5.
                Heard[it]++;
                Host.Ensure();
                switch ((Cue)it)
                {
                    // Flight is clamped to 0.2..8 s, strike radius to 0.3..8 m, and burn seconds
                    // to 0..NearPlace.
                    case Cue.Stone: HearStone(pos, aim, Mathf.Clamp(v[6], 0.2f, 8f), Mathf.Clamp(v[7], 0.3f, 8f), Mathf.Clamp(v[8], 0f, NearPlace), lag); break;
                    // Bolts longer than 90 m are not drawn.
                    case Cue.Arc: if ((pos - aim).sqrMagnitude < 90f * 90f) HearArc(pos, aim, lag); break;
                    // The settled flag travels as f3, sent as 1 or 0, so any value above 0.5
                    // counts as settled.
                    case Cue.Pool: HearPool(pos, Mathf.Clamp(v[6], 0.5f, 8f), Mathf.Clamp(v[7], 0.5f, 60f), v[8] > 0.5f, lag); break;
                    // The target id is rebuilt from its two parsed parts. The draw time is clamped
                    // to 0.2..4 s.
                    case Cue.Aim: HearAim(pos, new ZDOID(uid, nid), Mathf.Clamp(v[6], 0.2f, 4f), lag); break;
                    case Cue.Bounce: HearBounce(pos, lag); break;
                }
            }

            /// <summary>
            /// Visual and sound work only happens on a peer with graphics while the rarity system
            /// is working.
            /// </summary>
            private static bool Drawn { get { return !Env.Headless && CreatureRarity.Working; } }

            // Players only.
            private static List<Character> PlayersIn(Vector3 at, float reach)
            {
                // Returns the shared list near, which is cleared on every call. A caller must
                // finish with it before calling again.
                near.Clear();
                foreach (var c in RarityMods2.Around(at, reach))
                    if (c is Player && !c.IsDead()) near.Add(c);
                return near;
            }

            // The floor under a position. Inside there is no water to refuse.
            internal static bool Ground(Vector3 p, float level, float rise, bool inside, out Vector3 at)
            {
                // Casts down from rise above level, at p's horizontal position, for rise + 8 m.
                // With level 10 and rise 1.2, floors from 11.2 down to 3.2 can be found. On
                // failure, at is left equal to p.
                at = p;
                RaycastHit hit;
                if (!Physics.Raycast(new Vector3(p.x, level + rise, p.z), Vector3.down, out hit,
                    rise + 8f, RarityMods3.SolidMask, QueryTriggerInteraction.Ignore)) return false;
                // Outdoors, a floor more than 0.3 m below the water level is refused, so nothing
                // lands underwater.
                if (!inside && ZoneSystem.instance != null && hit.point.y < ZoneSystem.instance.m_waterLevel - 0.3f) return false;
                at = hit.point;
                return true;
            }

            #endregion

            #region A pool where you walked

            /// <summary>
            /// Shared factor: the dim of the pool rim, the scale and lift of the settle splash, and
            /// the thinning of stone pictures.
            /// </summary>
            internal const float PoolRimDim = 0.6f;
            private static float poolSoundAt;

            /// <summary>
            /// Counts live zones laid by c in a linear scan. Walk uses it to cap pools per
            /// creature.
            /// </summary>
            private static int LiveOf(Character c)
            {
                int n = 0;
                foreach (var z in zones) if (z.From == c) n++;
                return n;
            }

            // The mark for a puddle that already exists.
            internal static bool PoolLook(Vector3 at, float reach, float life, float elapsed)
            {
                // True only when Paint returned a ground mark.
                var tell = Paint(GroundType.Poison, at, reach, life, elapsed);
                return tell != null;
            }

            private static void HearPool(Vector3 at, float reach, float life, bool settled, float elapsed)
            {
                // A pool whose life has already run out by the time the cue arrives is not drawn
                // at all.
                if (!Drawn || elapsed >= life) return;
                bool letGo = PoolLook(at, reach, life, elapsed);
                var tell = GroundTelegraph.Zone(at, reach, life, DangerTheme.Poison, elapsed, GlowKind.Area);
                // The zone outline is dimmed only when the painted mark also appeared, so the rim
                // does not overpower it.
                if (tell != null && letGo) tell.Dim = PoolRimDim;
                // The splash and sound are left out for cues more than a second old, so late
                // receivers do not replay the landing.
                if (elapsed > 1f) return;
                var fx = RarityMods2.Vfx.Play(at + Vector3.up * (settled ? PoolRimDim : 0.1f), settled ? SettleFx : SplashFx);
                if (fx != null) fx.transform.localScale *= PoolRimDim;
                // Across all pools, the sound plays at most once per 1.2 seconds.
                if (Time.time - poolSoundAt > 1.2f) { poolSoundAt = Time.time;
                    RarityMods2.Vfx.Sound(at, "sfx_blob_attack", "sfx_blob_land", "sfx_GuckSackDestroyed"); }
            }

            internal static int Zones { get { return zones.Count; } }

            /// <summary>
            /// A new zone first bites one second after it is laid, and ends life seconds from now.
            /// From links the zone to its creature for LiveOf.
            /// </summary>
            private static void Leave(Vector3 at, float reach, float life, HitData.DamageTypes bite,
                RarityMods2.Side side, Character from)
            {
                zones.Add(new Zone { At = at, Reach = reach, Until = Time.time + life, Next = Time.time + 1f, Bite = bite, Side = side, From = from });
                Host.Ensure();
            }

            private static void TickZones()
            {
                // Walks backwards so RemoveAt does not skip the entry after a removed zone. Zones
                // are also purged wholesale while the rarity system is off.
                for (int i = zones.Count - 1; i >= 0; i--)
                {
                    var z = zones[i];
                    if (!CreatureRarity.Working || Time.time > z.Until) { zones.RemoveAt(i); continue; }
                    if (Time.time < z.Next) continue;
                    // Next is moved one second ahead before this round of bites is dealt.
                    z.Next = Time.time + 1f;
                    var near = PlayersIn(z.At, z.Reach);
                    for (int j = 0; j < near.Count; j++)
                    {
                        var p = near[j];
                        if (p == null || p.IsDead() || !z.Side.Hurts(p)) continue;
                        // Players more than 2.5 m above or below the zone's floor are ignored, so
                        // a pool does not reach through floors.
                        if (Mathf.Abs(p.transform.position.y - z.At.y) > 2.5f) continue;
                        // The hit carries no attacker, only the zone's damage, with an upward
                        // direction.
                        p.Damage(new HitData { m_damage = z.Bite, m_point = p.transform.position, m_dir = Vector3.up });
                        ZoneBites++;
                    }
                }
            }

            private static void TickTrails()
            {
                // Trails are forgotten while the system is off, so distance walked does not carry
                // over once it resumes.
                if (!CreatureRarity.Working) { trails.Clear(); return; }
                foreach (var c in Character.GetAllCharacters())
                {
                    // Only the peer that owns the creature lays pools and broadcasts them, so each
                    // pool is laid once. Tamed, dead and unfused creatures are skipped.
                    if (c == null || c is Player || c.IsDead() || !Fused(c) || !RarityMods2.Owner(c) || c.IsTamed()) continue;
                    // A creature with both families walks as a Plaguebearer only.
                    if (Has(c, RarityFusion.Fuse.Plaguebearer)) Walk(c, PlagueKnobs, false);
                    else if (Has(c, RarityFusion.Fuse.Blightwalker)) Walk(c, BlightKnobs, true);
                }
                if (trails.Count == 0) return;
                forgotten.Clear();
                // Entries not updated for 5 seconds, or whose character is destroyed, are removed.
                // They are gathered first because changing a dictionary during its foreach throws.
                foreach (var kv in trails) if (kv.Key == null || Time.time - kv.Value.Seen > 5f) forgotten.Add(kv.Key);
                foreach (var c in forgotten) trails.Remove(c);
            }

            /// <summary>
            /// The knobs array holds, in order: pace in metres per pool, pools alive at once,
            /// radius, life, and poison share of attack power. The settled flag is only passed on
            /// to the cue.
            /// </summary>
            private static void Walk(Character c, string[] knobs, bool settled)
            {
                var p = c.transform.position;
                Trail t;
                if (!trails.TryGetValue(c, out t)) trails[c] = t = new Trail { Last = p };
                t.Seen = Time.time;
                // Only horizontal movement counts toward distance walked.
                var step = p - t.Last; step.y = 0f; t.Last = p;
                // A jump over 25 m in one tick (625 = 25²) counts as a teleport and adds nothing.
                if (step.sqrMagnitude > 625f) return;
                float pace = Mathf.Max(1f, Tunables.Of(knobs[0]));
                // Distance is capped at pace. With pace 3 and steps of 1.2, the third step reaches
                // 3. If a pool is then refused, the creature lays one as soon as it is allowed,
                // without banking extra distance.
                t.Walked = Mathf.Min(pace, t.Walked + step.magnitude);
                if (t.Walked < pace) return;
                if (LiveOf(c) >= Mathf.Max(1, Mathf.RoundToInt(Tunables.Of(knobs[1])))) return;
                // No pool is laid with no player within 60 m.
                if (!Player.IsPlayerInRange(p, 60f)) return;
                Vector3 at;
                // The probe starts 1.2 m above the creature. A creature more than 2.5 m above the
                // floor found, such as one in mid-leap, lays nothing.
                if (!Ground(p, p.y, 1.2f, c.InInterior(), out at) || p.y - at.y > 2.5f) return;
                t.Walked = 0f;
                float radius = Mathf.Max(0.5f, Tunables.Of(knobs[2]));
                float life = Mathf.Max(1f, Tunables.Of(knobs[3]));
                // Poison per bite is attack power times the share knob. For example, power 40 with
                // share 0.25 gives 10 per second.
                Leave(at, radius, life, new HitData.DamageTypes { m_poison = RarityMods2.AttackPower(c) * Tunables.Of(knobs[4]) }, RarityMods2.Side.Of(c), c);
                Send(Cue.Pool, at, Vector3.zero, radius, life, settled ? 1f : 0f, c.GetZDOID());
                PoolsLeft++;
                LastPool = at;
            }

            internal static int ZoneBites;
            internal static int PoolsLeft;
            internal static Vector3 LastPool;

            #endregion

            #region Bouncing

            /// <summary>
            /// The minimum gravity for a bounce lob. The same value is passed to Blow when stones
            /// land.
            /// </summary>
            private const float HopWeight = 20f;

            internal static int Bounces;
            internal static int Aims;
            internal static Projectile LastBounce;
            internal static Vector3 LastBounceVel;

            // The bounced copy hops on in a short lob, away from what it hit.
            internal static void Bounce(Projectile src, Character owner, Vector3 at, Vector3 normal, Character struck)
            {
                // Only a shot that struck no character bounces, and never a copy already carrying
                // Bounced, so each shot bounces at most once.
                if (src == null || struck != null || src.GetComponent<Bounced>() != null) return;
                if (normal.sqrMagnitude < 0.01f) normal = Vector3.up;
                normal.Normalize();
                // Under 1 m/s the velocity is unreliable, so the shot's facing is used instead.
                var vel = src.m_vel.sqrMagnitude > 1f ? src.m_vel.normalized : src.transform.forward;
                // The reflected direction is flattened to the ground plane. If it was nearly
                // vertical, the incoming flat direction is tried, and then world forward.
                var flatVel = Vector3.Reflect(vel, normal); flatVel.y = 0f;
                if (flatVel.sqrMagnitude < 0.01f) { flatVel = vel; flatVel.y = 0f; }
                if (flatVel.sqrMagnitude < 0.01f) flatVel = Vector3.forward;
                flatVel.Normalize();
                // Lifted 0.35 m off the surface so the copy does not start inside what it just
                // hit.
                var start = at + normal * 0.35f;
                float reach = Mathf.Max(1f, Tunables.Of("barrage.hop"));
                float gravity = Mathf.Max(src.m_gravity, HopWeight);
                // From the range equation R = v²·sin(2θ)/g with a 35° launch angle (0.61086524
                // rad, doubled to 1.2217305). For example, reach 6 and gravity 20 give a speed of
                // about 11.3, an airtime of about 0.65 s, and a landing about 6 m away.
                float speed = Mathf.Sqrt(reach * gravity / Mathf.Sin(1.2217305f));
                var vel2 = flatVel * (speed * Mathf.Cos(0.61086524f)) + Vector3.up * (speed * Mathf.Sin(0.61086524f));
                float airtime = 2f * speed * Mathf.Sin(0.61086524f) / gravity;
                var copy = RarityMods3.Copy(src, start, vel2, 1f);
                if (copy == null) return;
                // Gravity must match the value used in the equation and drag must be zero, or the
                // lob misses its reach.
                copy.m_gravity = gravity;
                copy.m_drag = 0f;
                // The lifetime is raised to outlast the airtime by 2 s, so the copy does not
                // vanish mid-hop.
                copy.m_ttl = Mathf.Max(copy.m_ttl, airtime + 2f);
                copy.gameObject.AddComponent<Bounced>();
                Bounces++;
                LastBounce = copy; LastBounceVel = vel2;
                // Only the impact point matters to receivers, so no object id is sent.
                Send(Cue.Bounce, at, Vector3.zero, 0f, 0f, 0f, ZDOID.None);
            }

            private static void HearBounce(Vector3 at, float elapsed)
            {
                // Impact sparks are shown only for cues under a second old.
                if (!Drawn || elapsed > 1f) return;
                RarityMods2.Vfx.Sized(at, 0.9f, "vfx_HitSparks", "fx_chainlightning_hit");
                RarityMods2.Vfx.Sound(at, "sfx_arrow_hit", "sfx_ghosts_melee_attack_impact");
            }

            #endregion

            #region Arcing and Shocking

            internal static int Arcs;
            internal static int Shocks;
            internal static int ArcHits;
            internal static int ArcAvoided;
            internal static float ArcIn;
            internal static float ArcLanded;
            internal static float ArcOut;
            internal static string ArcVictim;

            [ThreadStatic] private static float arcIn;
            [ThreadStatic] private static HitData landedHit;
            [ThreadStatic] private static float landedDamage;

            internal static float ArcReach
            {
                get { return Mathf.Max(1f, Tunables.Of("arcing.reach")); }
            }

            internal static Vector3 LastArcFrom;
            internal static Vector3 LastArcTo;
            internal static Projectile LastArc;

            // The copy is turned to lightning and flown in a straight line from where it launched to the
            // next target.
            internal static void Arced(Projectile copy, Vector3 from, Character next)
            {
                // All damage types are merged into lightning. For example, 30 slash and 10 fire
                // become 40 lightning.
                if (copy == null || next == null) return;
                var total = copy.m_damage.GetTotalDamage();
                copy.m_damage = new HitData.DamageTypes { m_lightning = total };
                Vector3 to = next.GetCenterPoint(); var line = to - from;
                // Speed is at least 12 m/s. A 24 m line at 12 m/s gives a lifetime of at least 3
                // s, the flight time plus one second.
                float speed = Mathf.Max(12f, Tunables.Of("arcing.speed"));
                // No gravity or drag keeps the copy on the straight line to the target's centre.
                copy.m_gravity = 0f; copy.m_drag = 0f;
                copy.m_ttl = Mathf.Max(copy.m_ttl, line.magnitude / speed + 1f);
                copy.m_vel = line.normalized * speed;
                Arcs++;
                LastArcFrom = from; LastArcTo = to; LastArc = copy;
                Send(Cue.Arc, from, to, 0f, 0f, 0f, ZDOID.None);
            }

            private static void HearArc(Vector3 from, Vector3 to, float elapsed)
            {
                if (!Drawn || elapsed > 1f) return;
                // One bolt is drawn now. Two flickers queued 0.07 s and 0.15 s later are redrawn
                // thinner by TickArcs.
                Smite.DrawBolt(from, to, BoltCore, BoltEdge, 0.3f, 0.14f);
                arcs.Add(new Flicker { From = from, To = to, At = Time.time + 0.07f });
                arcs.Add(new Flicker { From = from, To = to, At = Time.time + 0.15f });
                RarityMods2.Vfx.Sized(from, 0.9f, "fx_chainlightning_hit", "vfx_HitSparks");
                RarityMods2.Vfx.Sized(to, 1.2f, "fx_chainlightning_hit", "vfx_HitSparks");
                RarityMods2.Vfx.Sound(from, "sfx_weapons_lightning_chain", "sfx_weapons_lightning_impact", "sfx_StaffLightning_fire");
            }

            private static void TickArcs()
            {
                for (int i = arcs.Count - 1; i >= 0; i--)
                {
                    // A due flicker is removed even when nothing is drawn, so the list always
                    // drains.
                    if (Time.time < arcs[i].At) continue;
                    var f = arcs[i]; arcs.RemoveAt(i);
                    if (Drawn) Smite.DrawBolt(f.From, f.To, BoltCore, BoltEdge, 0.22f, 0.1f);
                }
            }

            #endregion

            #region Stones

            /// <summary>
            /// StoneScale sizes donor visuals. Stagger adds 0.12 s per stone in a volley. NearPlace
            /// also caps the burn seconds accepted in Receive.
            /// </summary>
            private const float StoneScale = 0.32f;
            private const float Stagger = 0.12f;
            private const float NearPlace = 30f;

            internal static int Thrown;
            internal static int Landed;

            internal static int Pictures;

            internal static Stone LastStone;
            internal static int LastThrown;

            private static float launchSoundAt;

            /// <summary>
            /// Plays the donor effect at the stone's position, shrinks, dims and thins it, and
            /// tints it as a warning. It returns null when no donor resolves.
            /// </summary>
            private static GameObject Picture(Vector3 at)
            {
                var look = VanillaLook.Play(StoneDonors, at, Quaternion.identity, true, null);
                if (look == null) return null;
                // No camera shake from the donor.
                foreach (var shake in look.GetComponentsInChildren<CamShaker>(true)) UnityEngine.Object.Destroy(shake);
                VanillaLook.Scale(look, StoneScale);
                VanillaLook.Dim(look, 0.35f);
                VanillaLook.Thin(look, PoolRimDim, 0.45f);
                ModGlow.Tone(look, at, GlowKind.Warn, 1.5f);
                RarityMods4.Fire.Pictures++;
                return look;
            }

            // A plain fallback for when no donor resolves.
            private static Material rockMaterial;

            private static GameObject Rock(Vector3 at)
            {
                // The material is created once and shared by every fallback stone. Without either
                // shader, no stone is made.
                if (rockMaterial == null)
                {
                    var shader = GameShaders.Find("Sprites/Default", "Legacy Shaders/Particles/Additive");
                    if (shader == null) return null;
                    rockMaterial = new Material(shader) { name = "PT_FusionStone", color = new Color(1f, 0.42f, 0.1f) };
                }
                var go = new GameObject("PT_FusionStone") { transform = { position = at, localScale = Vector3.one * 0.5f } };
                var mesh = go.AddComponent<MeshFilter>(); mesh.sharedMesh = RarityMods3.Bubble.Sphere();
                Renderer r = go.AddComponent<MeshRenderer>(); r.sharedMaterial = rockMaterial;
                // No shadows, so the glowing sphere reads as a light rather than a solid object.
                r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
                Pictures++;
                return go;
            }

            private static void HearStone(Vector3 from, Vector3 to, float flight, float reach, float burn, float elapsed)
            {
                // A stone that should have landed more than a second ago is not created.
                if (elapsed > flight + 1f) return;
                // The seed is computed from the landing spot alone, so every peer gets the same
                // arc. It runs 0..1, making the height 0.8 to 1.25 times the knob, for example 3.2
                // to 5 m for a knob of 4.
                float seed = Mathf.Abs(Mathf.Sin(to.x * 12.9898f + to.z * 78.233f));
                // Born is set back by the lag, so a late receiver sees the stone already partway
                // along.
                var s = new Stone { From = from, To = to, Born = Time.time - elapsed, Flight = flight, Reach = reach,
                    Burn = burn, Height = Mathf.Max(1f, Tunables.Of("stones.height")) * (0.8f + 0.45f * seed) };
                if (Drawn)
                {
                    s.Warn = GroundTelegraph.Windup(to, reach, flight, DangerTheme.Fire, elapsed, GlowKind.Warn);
                    // The launch sound plays only for fresh cues, and no more than once per 0.35
                    // s.
                    if (elapsed < 0.5f && Time.time - launchSoundAt > 0.35f) { launchSoundAt = Time.time;
                        RarityMods2.Vfx.Sound(from, "sfx_imp_fireball_launch", "sfx_GoblinShaman_fireball_launch", "sfx_fader_meteor_start"); }
                }
                // Stones fly even where nothing is drawn, and Fly places this one at once.
                Flying.Add(s);
                LastStone = s;
                s.Fly();
            }

            private static void TickStones()
            {
                for (int i = Flying.Count - 1; i >= 0; i--)
                {
                    var s = Flying[i];
                    if (!CreatureRarity.Working) { s.Drop(); Flying.RemoveAt(i); continue; }
                    // Progress U at 1 or more means the flight is over, so the stone lands and
                    // leaves the list.
                    if (s.U >= 1f) { s.Land(); Flying.RemoveAt(i); continue; }
                    s.Fly();
                }
            }

            private static void TickThrows()
            {
                for (int i = throws.Count - 1; i >= 0; i--)
                {
                    var t = throws[i];
                    if (Time.time < t.When) continue;
                    throws.RemoveAt(i);
                    // Throws queued by Cinder fire once their delay is over.
                    Throw(t.At, t.Count, t.Damage, t.Side, t.Inside, t.Burn, t.BurnBite);
                }
            }

            internal static int Throw(Vector3 at, int count, HitData.DamageTypes damage,
                RarityMods2.Side side, bool inside, float burn, float burnBite)
            {
                // The last-throw records are reset even when the call returns early.
                LastThrown = 0; LastSpots.Clear();
                if (!CreatureRarity.Working || count <= 0) return 0;
                int inAir = 0;
                foreach (var s in Flying) if ((s.To - at).sqrMagnitude < 900f) inAir++;
                // Stones already flying within 30 m (900 = 30²) count against the stones.air
                // limit. With a limit of 12, 9 in the air and 5 asked, only 3 are thrown.
                count = Mathf.Min(count, Mathf.Max(0, Mathf.RoundToInt(Tunables.Of("stones.air")) - inAir));
                float near = Mathf.Max(1f, Tunables.Of("stones.near"));
                float far = Mathf.Max(near, Tunables.Of("stones.far"));
                float reach = Mathf.Max(0.5f, Tunables.Of("stones.reach"));
                // The flight time is the largest of the flight and warn knobs and 0.4 s, so the
                // warning lasts the whole flight.
                float air = Mathf.Max(new float[] { Tunables.Of("stones.flight"), Tunables.Of("stones.warn"), 0.4f });
                var from = at + Vector3.up * 1.2f;
                spots.Clear();
                for (int n = 0; n < count; n++)
                {
                    Vector3 spot;
                    if (!Spot(at, near, far, reach, inside, out spot)) continue;
                    // The stagger counts only spots found, so failed spots leave no gaps. With air
                    // 1.0, flights are 1.0, 1.12 and 1.24 s.
                    float flight = air + spots.Count * Stagger;
                    spots.Add(spot);
                    // Damage is scheduled on this peer. The cue only carries the flight for
                    // drawing.
                    landings.Add(new Landing { When = Time.time + flight, At = spot, Reach = reach, Damage = damage, Side = side, Burn = burn, BurnBite = burnBite });
                    Send(Cue.Stone, from, spot, flight, reach, burn, ZDOID.None);
                }
                Thrown += spots.Count; LastThrown = spots.Count;
                LastSpots.AddRange(spots);
                return spots.Count;
            }

            // A place between near and far, spaced a stone's breadth from the others where it can be.
            private static bool Spot(Vector3 at, float near, float far, float reach, bool inside, out Vector3 spot)
            {
                // Makes up to 10 random tries in the ring between near and far. The first 7 tries
                // need a horizontal gap of 1.2 × reach from earlier spots (1.44 = 1.2²), and the
                // last 3 accept overlap.
                spot = at;
                for (int i = 0; i < 10; i++)
                {
                    float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                    float dist = UnityEngine.Random.Range(near, far);
                    Vector3 p;
                    // The probe rises 2 m indoors and 6 m outdoors, so ceilings are not mistaken
                    // for ground.
                    if (!Ground(at + new Vector3(Mathf.Cos(angle), 0, Mathf.Sin(angle)) * dist, at.y, inside ? 2f : 6f, inside, out p)) continue;
                    // Spots more than 6 m above or below the centre are rejected.
                    if (Mathf.Abs(p.y - at.y) > 6f) continue;
                    bool apart = true;
                    if (i < 7) foreach (var q in spots)
                    {
                        var d = q - p; d.y = 0f;
                        if (d.sqrMagnitude < reach * reach * 1.44f) { apart = false; break; }
                    }
                    if (apart) { spot = p; return true; }
                }
                return false;
            }

            /// <summary>
            /// At the landing time the blast hits with HopWeight, and struck counts accumulate in
            /// StoneStruck.
            /// </summary>
            private static void TickLandings()
            {
                for (int i = landings.Count - 1; i >= 0; i--)
                {
                    var l = landings[i];
                    if (Time.time < l.When) continue;
                    landings.RemoveAt(i);
                    if (!CreatureRarity.Working) continue;
                    StoneStruck += RarityMods3.Blow(l.At, l.Reach, l.Damage, l.Side, null, HopWeight);
                    // A burning zone follows only when both its duration and its bite are
                    // positive.
                    if (l.Burn <= 0f || l.BurnBite <= 0f) continue;
                    // With no creature attached, burning zones never count toward a walker's pool
                    // limit.
                    Leave(l.At, l.Reach, l.Burn, new HitData.DamageTypes { m_fire = l.BurnBite }, l.Side, null);
                }
            }

            internal static int StoneStruck;
            internal static float LastHeat;
            internal static int LastAsked;

            private static void Cinder(Character c)
            {
                // Integer Random.Range excludes its upper bound, so far + 1 makes the maximum
                // possible.
                int near = Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("cinderburst.stones.min")));
                int far = Mathf.Max(near, Mathf.RoundToInt(Tunables.Of("cinderburst.stones.max")));
                int count = UnityEngine.Random.Range(near, far + 1);
                float power = RarityMods2.AttackPower(c);
                float burn = 0f, bite = 0f;
                if (Has(c, RarityFusion.Fuse.Pyreheart))
                {
                    LastHeat = Heat(c);
                    // Heat moves the count toward the Pyreheart stone total without ever lowering
                    // it. For example, 4 stones, a total of 10 and heat 0.5 give 7.
                    count = Mathf.RoundToInt(Mathf.Lerp(count, Mathf.Max(count, Tunables.Of("pyreheart.stones")), LastHeat));
                    burn = Tunables.Of("pyreheart.burn"); bite = power * Tunables.Of("pyreheart.burn.share");
                }
                LastAsked = count;
                // The throw is centred on where the creature stands now and fires after
                // BlastDelay, even if the creature moves.
                throws.Add(new Throwing {
                    When = Time.time + RarityMods2.BlastDelay, At = c.transform.position, Count = count,
                    Damage = new HitData.DamageTypes { m_fire = power * Tunables.Of("cinderburst.share") },
                    Side = RarityMods2.Side.Of(c), Inside = c.InInterior(), Burn = burn, BurnBite = bite });
                Host.Ensure();
            }

            private static Material emberMaterial;
            private static bool emberAsked;

            internal static int Painted;
            internal static GroundPatch LastPainted;

            #endregion

            #region Aim

            // A mark on the target for as long as the draw, and the draw's own look and sound. The
            // seconds come off the RPC's own clock, and the look is never shown for a draw already
            // finished.
            private static void HearAim(Vector3 at, ZDOID who, float life, float elapsed)
            {
                // A draw whose time has already passed is ignored.
                if (!Drawn || elapsed >= life) return;
                // When the target is not loaded here, the mark and effect fall back to the sent
                // position.
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(who) : null;
                var c = go != null ? go.GetComponent<Character>() : null;
                RarityMods2.Mark.Put(c != null ? c.transform.position : at, 1.4f, life - elapsed, RarityMods3.Ember, GlowKind.Warn);
                // Parented to the target, the draw effect follows it while it moves.
                var draw = c != null
                    ? VanillaLook.Play(AimFx, c.GetCenterPoint(), Quaternion.identity, true, c.transform)
                    : VanillaLook.Play(AimFx, at, Quaternion.identity, true, null);
                if (draw != null)
                {
                    foreach (var shake in draw.GetComponentsInChildren<CamShaker>(true)) UnityEngine.Object.Destroy(shake);
                    VanillaLook.Dim(draw, 0.4f); ModGlow.Tone(draw, at, GlowKind.Warn, 1.5f);
                    // The effect is cut when the draw's remaining seconds run out.
                    VanillaLook.Cut(draw, life - elapsed, 0.3f);
                }
                RarityMods2.Vfx.Sound(at, "sfx_charred_archer_volley_draw", "sfx_bow_draw", "sfx_reload_start");
            }
            /// <summary>
            /// At is the time when TickArcs redraws the bolt.
            /// </summary>
            private partial struct Flicker { public Vector3 From, To; }
            #endregion

            #region Rest

            private static void Prewarm()
            {
                // Donor visuals are resolved ahead of use, only on a peer with graphics.
                if (Env.Headless) return;
                foreach (var name in StoneDonors) VanillaLook.Picture(name);
                foreach (var name in AimFx) VanillaLook.Picture(name);
                EmberMaterial();
            }

            #endregion
        }
    }
}
