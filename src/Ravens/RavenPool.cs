/*
 * Keeps the local player's pool of ravens and the flock shown around every player. Tick runs from
 * a Player.Update postfix, recomputes flock sources and pool size every quarter second, drops out
 * ravens whose Until has passed, and publishes the idle count to the player's ZDO so every
 * client's IdleFlock can read it. Ravens leave through Spend, which times the whole round trip up
 * front, or TakeForShot, which stays open until Home's Return coroutine flies the raven back,
 * pecking enemies on the way, and sets Until to now. Harmony patches on Projectile and Aoe mark
 * raven shots, pass a raven on to whatever a hit spawns through the thread-static handing field,
 * and wrap raven work in a raven hit context. Shutdown clears the static state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree.Ravens
{
    using Node = PassiveTree.Gems.Node;
    /// <summary>
    /// The player's ravens: a pool sized by the flock sources and the Raven Limit.
    /// Each out raven is tied to ONE order — it is spent from the pool when sent
    /// (Feather Cloak, Mark Return) or when its shot is fired (Raven Shot, the Raven attack),
    /// and is back once it has flown home. Circling ravens raise raven damage.
    /// </summary>
    public static partial class RavenPool
    {
        /// <summary>
        /// Compared with ClassTrees.Chosen; having this class chosen counts as one flock source.
        /// </summary>
        public const string ClassKey = "asc_raven";

        /// <summary>
        /// Stats on any of these subjects feed Speed, so general projectile and minion speed also
        /// speeds every raven flight.
        /// </summary>
        public static readonly Subjects Scope = Subjects.Of(Subject.Raven, Subject.Projectile, Subject.Minion);
        /// <summary>
        /// Limit and the raven-only speed bonus read through this narrower scope.
        /// </summary>
        static readonly Subjects RavenOnly = Subjects.Of(Subject.Raven);

        /// <summary>
        /// Null when there is no current progress; Size and Speed treat null stats as no bonuses.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;

        static float T(string id) => Tunables.Of(id);

        /// <summary>
        /// Set by Tick from the flock count; when it turns false every out raven is forgotten and
        /// Total and Idle read 0.
        /// </summary>
        static bool on;
        /// <summary>
        /// Throttles the source and size recomputation in Tick to once per 0.25 s.
        /// </summary>
        static float nextCheck;

        public static bool On => on;

        /// <summary>Test-only — counts at least one flock source.</summary>
        internal static bool TestOn;

        // Out ravens — how many are gone, and when each comes back.
        // A raven sent (Feather Cloak, Mark Return, Raven Shot, the Raven attack)
        // is spent from the pool — gone until it is back home.
        class Out { public int Id; public float Until; public Node Skill; public bool Area; public bool Additional; }
        /// <summary>
        /// One entry per raven away; Idle is total minus this count. Tick removes entries whose
        /// Until has passed, so a shot raven, created with Until at float.MaxValue, stays out until
        /// Return sets Until to the current time.
        /// </summary>
        static readonly List<Out> outs = new List<Out>();
        /// <summary>
        /// Each Out takes ++ids, so the first id is 1 and 0 never names a raven; TakeForShot and
        /// RavenShot.Id use 0 for "none".
        /// </summary>
        static int ids;
        /// <summary>
        /// Pool size from Size, refreshed in Tick; read only through Total and Idle, which both
        /// report 0 while the pool is off.
        /// </summary>
        static int total;

        /// <summary>
        /// Added to the idle count both for the flock damage bonus and for the published flock
        /// size.
        /// </summary>
        public static int FormBonus;

        /// <summary>
        /// Counters raised along each path (sent, homed, pecks, shots, shots without a raven,
        /// Carrion Call triggers, continuations, hand-overs); nothing here reads them.
        /// </summary>
        public static int Sent, Homed, ReturnPecks, Shots, Plain, DeathTriggers, Links, Handed;
        /// <summary>
        /// When set, TakeForShot finds no raven and Shot.Prefix adds no raven tag.
        /// </summary>
        public static bool TestEmpty;
        /// <summary>
        /// Called for each return peck with the scaled damage total and the health the target
        /// actually lost.
        /// </summary>
        internal static Action<Character, float, float> ObserveReturn;

        /// <summary>
        /// Set by ShotHit.Prefix to the shot that just hit, consumed by the next Projectile.Setup
        /// on the same thread (the projectile that hit spawns), and cleared in ShotHit.Postfix.
        /// </summary>
        [ThreadStatic]
        static RavenShot handing;

        // ----------------------------------------------------------------------- tunables --

        public static int BaseFlock => Mathf.Max(0, Mathf.RoundToInt(T("raven.pool-base")));

        /// <summary>Whether a working raven skill or aura is slotted.</summary>
        static bool HasRavenSkill()
        {
            // No scheme means no slotted gems, so no raven skill.
            var scheme = GemPlayer.Scheme;
            if (scheme == null) return false;
            // A single working node tagged Raven that is a skill or an aura is enough.
            foreach (var node in scheme.Nodes.Values)
                if (node.Works && node.Def != null && (node.Def.Tags & Tag.Raven) != 0
                    && (node.Def.IsSkill || node.Def.Role == Role.Aura))
                    return true;
            return false;
        }

        /// <summary>How many flocks the player has: the Raven class tree, and a working raven
        /// skill or aura.</summary>
        static int FlockSources(Player player)
        {
            if (player == null) return 0;
            // The class tree counts one source and a raven skill or aura another, so the count is
            // 0, 1 or 2.
            int n = ClassTrees.Chosen(player) == ClassKey ? 1 : 0;
            if (HasRavenSkill()) n += 1;
            // TestOn lifts the count to at least one.
            return TestOn ? Mathf.Max(1, n) : n;
        }

        /// <summary>
        /// Uses the local player's flock sources.
        /// </summary>
        public static int Size(StatSet s) => Size(s, FlockSources(Player.m_localPlayer));

        // Size(), with the flock count already known — Tick has it already.
        static int Size(StatSet s, int sources)
        {
            // With no source the pool is empty whatever Limit says.
            if (sources == 0) return 0;
            float limit = s?.Flat(Stat.Limit, RavenOnly) ?? 0;
            // Example: 2 sources, BaseFlock 3, per-limit 0.5 and Limit 3 give 6 + floor(1.5) = 7.
            // The 1e-4 nudges a product that lands just below a whole number up to it before
            // flooring.
            return Mathf.Max(0, sources * BaseFlock + Mathf.FloorToInt(T("raven.per-limit") * limit + 1e-4f));
        }

        public static float Speed(StatSet s)
        {
            // Increased speed times the more multiplier, floored at 0.05; with no stats the factor
            // is 1. Example: +50% increased and a 1.2 multiplier give 1.5 × 1.2 = 1.8.
            float inc = s == null ? 1f : Mathf.Max(0.05f, (1f + s.Get(Stat.ProjectileSpeedPct, Scope)) * s.MulOf(Stat.ProjectileSpeedPct, Scope));
            // The base is at least 1 and the factor at least 0.05, so Speed is always positive and
            // the flight-time divisions never divide by zero.
            return Mathf.Max(1f, T("raven.speed")) * inc;
        }

        /// <summary>Projectile speed inc on RAVEN shots only.</summary>
        public static float OwnSpeedInc(StatSet s) => s?.Get(Stat.ProjectileSpeedPct, RavenOnly.Slotted()) ?? 0f;

        /// <summary>
        /// Zero while off, whatever total last held.
        /// </summary>
        public static int Total => on ? total : 0;
        /// <summary>
        /// Counts out entries even while off, since they are only cleared when the pool turns off
        /// in Tick.
        /// </summary>
        public static int Away => outs.Count;
        /// <summary>
        /// Clamped at zero because more ravens can be out than the pool holds after Limit drops.
        /// </summary>
        public static int Idle => on ? Mathf.Max(0, total - outs.Count) : 0;

        /// <summary>+% to raven damage per ravens circling above the player, up to a cap.</summary>
        public static float FlockInc()
        {
            // No flock bonus while the pool is off.
            if (!on) return 0f;
            // Example: flock-per 0.04 with 5 idle ravens and FormBonus 0 gives 0.2, then capped at
            // flock-cap; negative tunables count as zero.
            return Mathf.Min(Mathf.Max(0f, T("raven.flock-cap")), Mathf.Max(0f, T("raven.flock-per")) * (Idle + FormBonus));
        }

        // ------------------------------------------------------------------ sorties --

        // How far a Feather Cloak sortie flies, and how long it takes there and back.
        public static float CloakDistance => Mathf.Max(1f, T("raven.sortie.skill"));
        /// <summary>
        /// Example: CloakDistance 20 at speed 10 is 4 s there and back; shown in the status
        /// tooltip.
        /// </summary>
        public static float CloakRoundTrip => 2f * CloakDistance / Speed(S);

        /// <summary>A target nearer than `minimum` is pushed out to that distance, along the way
        /// to it or, when it is right on top of the origin, along the facing.</summary>
        internal static Vector3 TurnPoint(Vector3 origin, Vector3 toward, Vector3 facing, float minimum)
        {
            // Only the horizontal offset is measured; height differences never count toward the
            // minimum.
            var flat = Vector3.ProjectOnPlane(toward - origin, Vector3.up);
            // A far enough target is returned as given, without being lifted above the ground.
            if (flat.magnitude >= minimum) return toward;
            // Under 0.1 m horizontally there is no usable direction, so the player's facing is
            // used instead.
            if (flat.sqrMagnitude < 0.01f) flat = Vector3.ProjectOnPlane(facing, Vector3.up);
            // Pushed out to exactly `minimum` along that direction.
            var point = origin + flat.normalized * minimum;
            // Keeps the target's own height before the ground check raises it if needed.
            point.y = toward.y;
            return AboveGround(point);
        }

        // Spend n ravens to scout somewhere. They are away until they return. A target
        // closer than `minimum` is pushed out to that distance first.
        public static bool Spend(int n, Vector3 to, float minimum)
        {
            var p = Player.m_localPlayer;
            // All or nothing: with fewer than n idle ravens none are sent and the call returns
            // false.
            if (!on || p == null || n <= 0 || Idle < n) return false;
            var from = p.transform.position;
            // The pushed-out point is also where the sortie look flies to.
            to = TurnPoint(from, to, p.transform.forward, minimum);

            // Example: 15 m away at speed 10 gives 3 s for the round trip.
            float secs = 2f * Vector3.Distance(from, to) / Speed(S); // round trip
            // Until is fixed now, so Tick frees these ravens on schedule; sorties never go through
            // Home and never peck.
            for (int i = 0; i < n; i++) outs.Add(new Out { Id = ++ids, Until = Time.time + secs });
            Sent += n;
            // Publish at once so every client's flock shrinks without waiting for the next Tick.
            Publish(p);
            RavenLooks.Play(RavenLooks.Look.Sortie, p.transform.position, to - p.transform.position, 1f, p, secs, to, n);
            return true;
        }

        // ------------------------------------------------------------------- shots --
        //
        // A raven that fires a shot is gone until that shot is gone — launching the
        // projectile takes one ready raven from the pool, and when the projectile is done
        // the SAME raven starts back. On its way home it pecks the enemies it passes for
        // a share of the shot's damage. Nothing idle, or the pool disabled: the attack
        // fires without a raven.

        static int TakeForShot(Node skill = null, bool area = false, bool additional = false)
        {
            var p = Player.m_localPlayer;
            // Returns 0 for no raven: pool off, no local player, nothing idle, or forced empty.
            if (!on || p == null || Idle < 1 || TestEmpty) return 0;
            // Until float.MaxValue keeps Tick from freeing it; only Return, started by Home with
            // this id, brings it back.
            outs.Add(new Out { Id = ++ids, Until = float.MaxValue, Skill = skill, Area = area, Additional = additional });
            Sent++;
            Publish(p);
            // The new entry's id, which Home later uses to find it.
            return ids;
        }

        /// <summary>
        /// A raven held by a skill's own order instead of a projectile: the caller keeps At and
        /// Damage current while it flies and calls Finish when it ends.
        /// </summary>
        internal sealed class SkillShot
        {
            readonly int id;
            bool struck, finished;
            public Vector3 At;
            public HitData.DamageTypes Damage;

            SkillShot(int number, Vector3 from) { id = number; At = from; }

            /// <summary>Claim a raven from the pool for this order, or null when none is ready.</summary>
            public static SkillShot Launch(Vector3 from, Node skill = null, bool area = false, bool additional = false)
            {
                // With raven shots off no raven is taken and Plain is not counted.
                if (!Shoots(S)) return null;
                int number = TakeForShot(skill, area, additional);
                // Pool empty: counted as a plain shot and the caller goes on without a raven.
                if (number == 0) { Plain++; return null; }
                Shots++;
                return new SkillShot(number, from);
            }

            /// <summary>
            /// Only the first Hit raises FirstHit and its Carrion Call trigger.
            /// </summary>
            public void Hit(Player owner)
            {
                if (!struck) FirstHit(owner);
                struck = true;
            }

            /// <summary>The shot is over — however it ended. Safe to call more than once.</summary>
            public void Finish()
            {
                // The finished flag keeps Home from running twice for one raven.
                if (finished) return;
                finished = true;
                // Flies home from the last At, pecking only when the shot carried some damage.
                Home(id, At, Damage, Damage.GetTotalDamage() > 0f);
            }
        }

        /// <summary>A return flies from its shot's last sighting to its owner, and pecks on the way.</summary>
        static void Home(int id, Vector3 from, HitData.DamageTypes peck, bool pecks, bool additional = false)
        {
            var p = Player.m_localPlayer;
            // An id with no entry (already freed or cleared) does nothing.
            var o = outs.Find(x => x.Id == id);
            if (o == null) return;
            // With the owner gone or dead the raven is back in the pool at once, with no flight
            // and no pecks.
            if (p == null || p.IsDead()) { outs.Remove(o); return; }
            // Once set by any caller, Additional stays set for this raven.
            o.Additional |= additional;

            // Flight time from the start to the owner's centre, at least 0.1 s so Return's u never
            // divides by zero. Example: 12 m at speed 10 is 1.2 s.
            float secs = Mathf.Max(0.1f, Vector3.Distance(from, p.GetCenterPoint()) / Speed(S));
            RavenLooks.Play(RavenLooks.Look.Home, from, p.transform.position - from, 1f, p, secs, default, 0f);
            // Return does the flight frame by frame; the look and the coroutine get the same
            // duration.
            RavenLooks.Runner.Go(Return(o, p, from, peck, pecks, secs));
        }

        static IEnumerator Return(Out o, Player p, Vector3 from, HitData.DamageTypes peck, bool pecks, float secs)
        {
            float t0 = Time.time;
            var at = from;
            // Each character is pecked at most once per return.
            var hit = new HashSet<Character>();
            var candidates = new List<Character>();
            // The raven's pecks on the way are a share of the shot's damage.
            float share = Mathf.Max(0f, T("raven.return-share"));
            var scaled = peck;
            scaled.Modify(share);

            // If the owner dies or is destroyed mid-flight the loop ends and the raven still falls
            // through to being freed below.
            while (p != null && !p.IsDead())
            {
                // Fraction of the flight done, 0 at launch and 1 on arrival.
                float u = Mathf.Clamp01((Time.time - t0) / secs);
                var to = ReturnPoint(from, p, u);
                // This frame's leg, from last frame's point to this one; pecks are tested against
                // this segment.
                var leg = to - at;

                if (pecks && share > 0f)
                {
                    candidates.Clear();
                    // Works on its own copy of the character list so the game's list is not walked
                    // while hits are dealt.
                    candidates.AddRange(Character.GetAllCharacters());

                    foreach (var c in candidates)
                    {
                        if (c == null || hit.Contains(c)) continue;
                        var center = c.GetCenterPoint();

                        // Nearest point on this frame's leg of the flight.
                        float along = leg.sqrMagnitude > 1e-5f ? Mathf.Clamp01(Vector3.Dot(center - at, leg) / leg.sqrMagnitude) : 0f;
                        var mid = at + leg * along;
                        // Pecks within 2 m of the leg (squared 4), on enemies of the owner, that
                        // AreaReach allows from that point.
                        if ((center - mid).sqrMagnitude > 4f || !GemRuntime.Enemy(c, p) || !AreaReach.Reaches(mid, c)) continue;
                        // Recorded before the blow so a later frame cannot peck the same enemy
                        // again.
                        hit.Add(c);
                        float before = c.GetHealth();
                        // A plain shot deals a copy of the pre-scaled damage tagged Gem and Raven;
                        // a skill's raven deals the unscaled damage through DealScaled with the
                        // share and area passed alongside.
                        if (o.Skill == null) GemHits.DealCopy(c, p, scaled, mid, HitTag.Gem | HitTag.Raven, o.Additional);
                        else GemHits.DealScaled(c, p, peck, mid, o.Skill, 0f, o.Area, share, HitTag.Raven, o.Additional);
                        ReturnPecks++;
                        // Reports the scaled total even on the skill path, next to the health
                        // actually lost.
                        ObserveReturn?.Invoke(c, scaled.GetTotalDamage(), before - c.GetHealth());
                    }
                }

                // Breaks only after the u = 1 frame has checked its pecks, so the last leg is
                // covered.
                if (u >= 1f) break;
                at = to;
                yield return null;
            }
            // It is home and ready again — `total` does not change, it is one less away.
            o.Until = Time.time;
            Homed++;
        }

        /// <summary>
        /// Where a returning raven is at fraction u of its flight from `from` to a point 1 m above
        /// the owner's feet.
        /// </summary>
        internal static Vector3 ReturnPoint(Vector3 from, Character owner, float u)
        {
            var toward = owner.transform.position;
            // The straight line is the base; height is then reworked against terrain below.
            var p = Vector3.Lerp(from, toward + Vector3.up, u);
            float distance = Vector3.Distance(from, toward);
            bool haveSurface = TrySurface(p, out float surface);
            // Terrain following needs a surface under the current point, the start and the owner;
            // otherwise the straight-line height is kept.
            if (haveSurface && TrySurface(from, out float fromSurface) && TrySurface(toward, out float ownerSurface))
            {
                // Follow the route's own terrain, with an absolute minimum raven height:
                // never ride flat from a high shot-land point to a low owner.
                float minimumStart = Mathf.Max(0.35f, from.y - fromSurface);
                p.y = surface + Mathf.Lerp(minimumStart, toward.y - ownerSurface + 1f, u);
            }
            float horizontal = Vector3.ProjectOnPlane(from - toward, Vector3.up).magnitude;
            // Adds the approach lift, less the mid-flight dip.
            p.y += ReturnLift(u, distance, horizontal);
            // The arc can pass beneath an intervening slope; raycast only while crossing.
            if (u > 0f && u < 1f && Physics.Raycast(p + Vector3.up, Vector3.down, out var below, 1.25f,
                    RecallThrow.Solids, QueryTriggerInteraction.Ignore))
                p.y = Mathf.Max(p.y, below.point.y + 0.22f);
            // Never closer than 0.35 m to the surface under the point.
            if (haveSurface) p.y = Mathf.Max(p.y, surface + 0.35f);
            return p;
        }

        /// <summary>The water surface at a point, or negative infinity indoors or without a world.</summary>
        internal static float WaterSurface(Vector3 point)
        {
            var zone = ZoneSystem.instance;
            // No zone or an interior point reports no water as negative infinity.
            if (zone == null || Character.InInterior(point)) return float.NegativeInfinity;
            // The liquid query is made at the world's water level, not at the point's own height.
            point.y = zone.m_waterLevel;
            return Floating.GetLiquidLevel(point, 1f, LiquidType.Water);
        }

        /// <summary>The ground or water beneath a point, whichever is higher.</summary>
        internal static bool TrySurface(Vector3 point, out float height)
        {
            var zone = ZoneSystem.instance;
            // Height starts at 0 so the out value is set even when nothing is found.
            height = 0f;
            bool groundOk = zone != null && zone.GetGroundHeight(point, out height);
            float liquid = WaterSurface(point);
            // Only a liquid level above -1000 counts as water; then the higher of ground and water
            // wins, or water alone when the ground query failed.
            if (liquid > -1000f) { height = groundOk ? Mathf.Max(height, liquid) : liquid; return true; }
            // Without water the result is the ground query's own success.
            return groundOk;
        }

        /// <summary>Lift a point to just above the ground or water beneath it.</summary>
        internal static Vector3 AboveGround(Vector3 point)
        {
            if (TrySurface(point, out float top))
                point.y = Mathf.Max(point.y, top + 0.35f);
            return point;
        }

        /// <summary>Extra height along the return: it rises as the remaining distance to the owner
        /// closes, less a small dip mid-flight.</summary>
        internal static float ReturnLift(float u, float distance, float horizontal)
        {
            // The dip: 5% of the distance, at most 0.45 m, peaking at u 0.5. Example: 6 m gives a
            // 0.3 m dip at mid-flight.
            float arc = Mathf.Min(0.45f, distance * 0.05f) * Mathf.Sin(u * Mathf.PI);
            // Remaining horizontal distance over which the lift builds: a quarter of the full
            // span, kept within 0.1 to 3 m.
            float terrainOnly = Mathf.Clamp(horizontal * 0.25f, 0.1f, 3f);
            // Lift grows from 0 to 1 as the remaining horizontal distance shrinks below that
            // window; with the owner almost straight above or below, it grows over the last
            // quarter of the flight. Example: 8 m span gives a 2 m window; at u 0.9, 0.8 m remain,
            // so near is 0.6.
            float near = horizontal > 0.1f ? Mathf.InverseLerp(terrainOnly, 0f, horizontal * (1f - u)) : Mathf.InverseLerp(0.75f, 1f, u);
            // Up to 1.8 m of smoothed lift, minus the dip.
            return 1.8f * Mathf.SmoothStep(0f, 1f, near) - arc;
        }

        /// <summary>
        /// Starts at -1 so the first Publish always writes.
        /// </summary>
        static int published = -1;

        static void Publish(Player p)
        {
            // Idle plus FormBonus, at most 16, and 0 while off.
            int n = on ? Mathf.Min(Idle + FormBonus, 16) : 0;
            // Writes only on a change, and only from the ZDO's owner.
            if (n == published || p?.m_nview == null || !p.m_nview.IsValid() || !p.m_nview.IsOwner()) return;
            published = n;
            p.m_nview.GetZDO().Set(ZdoIdle, n, false);
        }

        /// <summary>Any player's idle count — the flock looks read the caster's, over the wire.</summary>
        public static int Shown(Player p)
        {
            // Any client reads any player's published count this way; 0 without a valid view.
            return p?.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO().GetInt(ZdoIdle, 0) : 0;
        }

        /// <summary>
        /// Key for the published idle count.
        /// </summary>
        static readonly int ZdoIdle = "pt.raven.idle".GetStableHashCode();
        /// <summary>
        /// Key for the raven-shot flag on a projectile's ZDO, set by Mark and read by IsRaven and
        /// RavenShotLook.
        /// </summary>
        internal static readonly int ShotKey = "pt.raven.shot".GetStableHashCode();

        static void Tick(Player p)
        {
            if (Time.time >= nextCheck)
            {
                // Sources, on and total are rechecked every 0.25 s rather than every frame.
                nextCheck = Time.time + 0.25f;
                int sources = FlockSources(p);
                bool was = on;
                on = sources > 0;
                total = Size(S, sources);
                // Turning off drops every out raven, so they never come back as idle, and hides
                // the status line.
                if (was && !on) { outs.Clear(); TimedStatus.Hide("Ravens.Pool"); }
            }

            int before = outs.Count;
            // Walks backwards so RemoveAt does not skip entries.
            for (int i = outs.Count - 1; i >= 0; i--)
                if (outs[i].Until <= Time.time) outs.RemoveAt(i);
            // Caws only when this pass brought the last away raven home, not every frame the pool
            // sits full.
            if (on && before > 0 && outs.Count == 0 && total > 0)
                RavenLooks.Sound(RavenLooks.Voices.PoolFull, p.transform.position + Vector3.up * 2.5f, 1f, 1f, true);
            // Called every frame but writes the ZDO only when the count changes.
            Publish(p);
            if (on && Time.time >= nextStatus)
            {
                // Status text refreshed every 0.5 s; the bar shows idle/total.
                nextStatus = Time.time + 0.5f;
                // The status line: the bar shows idle/total, the tooltip the figures.
                TimedStatus.Show("Ravens.Pool", L.Id("ravens.pool.name", "Ravens"),
                    string.Format(L.Id("ravens.pool.tip",
                        "Your ravens: {0} circling above you, {1} away, {2} in all. "
                        + "Raven blows deal {3} increased damage for every circling raven, up to {4} (now {5}). "
                        + "At your current speed, Feather Cloak ravens return in about {6} s."),
                        Idle, Away, Total, Pct(T("raven.flock-per")), Pct(T("raven.flock-cap")), Pct(FlockInc()),
                        CloakRoundTrip.ToString("0.#")),
                    "v2:asc-node-ravens-shadow-raven-projectiles", 0f, false, Idle + "/" + Total, true, false, null, null);
            }
        }

        static float nextStatus;

        /// <summary>
        /// Example: 0.04 becomes "4%".
        /// </summary>
        static string Pct(float v) => Mathf.RoundToInt(v * 100f) + "%";

        /// <summary>Whether projectile spells are fired as raven shots.</summary>
        public static bool Shoots(StatSet s) => on && s != null && s.Has(Stat.FlockShots);

        /// <summary>
        /// The ZDO flag makes IsRaven true and lets RavenShotLook dress the shot on every client;
        /// the shot and its original hit data also get the Raven tag.
        /// </summary>
        static void Mark(Projectile pr, RavenShot rs)
        {
            var z = pr.m_nview != null && pr.m_nview.IsValid() ? pr.m_nview.GetZDO() : null;
            z?.Set(ShotKey, true);
            pr.GetComponent<RavenShotLook>()?.Dress();
            CriticalHits.TagShot(pr, HitTag.Raven);
            CriticalHits.AddTags(pr.m_originalHitData, HitTag.Raven);
            // Continuations are marked without a RavenShot and keep their pierce as it was.
            if (rs == null) return;
            // A raven's own shot pierces at least raven.pierce enemies.
            var mods = pr.GetComponent<ProjMods>() ?? pr.gameObject.AddComponent<ProjMods>();
            // Raises pierce to at least raven.pierce, never lowering a higher value.
            mods.Pierce = Mathf.Max(mods.Pierce, Mathf.RoundToInt(T("raven.pierce")));
        }

        /// <summary>Is this projectile marked as a raven shot?</summary>
        public static bool IsRaven(Projectile p)
        {
            // The mark lives on the projectile's ZDO.
            var z = p != null && p.m_nview != null && p.m_nview.IsValid() ? p.m_nview.GetZDO() : null;
            // False for a projectile with no valid view.
            return z != null && z.GetBool(ShotKey, false);
        }

        /// <summary>
        /// Work a raven projectile or blast does (hits, spawns, ticks) runs inside a raven hit
        /// context, entered here and left again in the patch's finalizer.
        /// </summary>
        static bool Kin(bool raven)
        {
            // Returns whether the context was entered; the patches keep it in __state for the
            // finalizer.
            if (raven) HitContext.EnterRaven();
            return raven;
        }

        static Exception Unkin(Exception e, bool entered)
        {
            // Leaves only what was entered, even when the original threw, and returns the
            // exception unchanged.
            if (entered) HitContext.LeaveRaven();
            return e;
        }

        // ------------------------------------------------------------------ events --

        /// <summary>A raven's first blow — with Carrion Call it counts as a minion's death.</summary>
        public static void FirstHit(Player p)
        {
            // Only the local player's raven with Carrion Call raises the trigger.
            if (p == null || p != Player.m_localPlayer || !(S?.Has(Stat.CarrionCall) ?? false)) return;
            // Raises a minion-died event as if a minion had died.
            EventNet.Mark(p, Trigger.MinionDied, true, Subject.None);
            DeathTriggers++;
        }

        // ------------------------------------------------------------------ the idle flock --

        /// <summary>Ticks the local pool, and keeps every player's flock.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        static class Run
        {
            /// <summary>
            /// Runs after every Player.Update: the local player also ticks the pool, every player
            /// keeps a flock.
            /// </summary>
            static void Postfix(Player __instance)
            {
                try
                {
                    if (__instance == Player.m_localPlayer) Tick(__instance);
                    // Every player's flock — the local one's reading, anyone else's the caster's.
                    IdleFlock.Keep(__instance);
                }
                catch (Exception e) { Guard.Report("ravens: pool", e); }
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class Exit
        {
            /// <summary>
            /// Resets the static pool when the network shuts down so a new session starts with no
            /// ravens away.
            /// </summary>
            static void Prefix()
            {
                outs.Clear();
                on = false;
                // -1 forces the next session's first Publish to write.
                published = -1;
                Peck.Clear();
            }
        }

        /// <summary>
        /// A small cosmetic flock around a player: it circles and strays while the pool has
        /// ravens idle, and forms up close around a player in raven form.
        /// </summary>
        sealed class IdleFlock : MonoBehaviour
        {
            /// <summary>
            /// One cosmetic crow: its object, animators, motion state and random traits for
            /// circling, straying, gliding and darting.
            /// </summary>
            sealed class Bird
            {
                public GameObject Go;
                public Animator[] Anim;
                public Vector3 Pos, Vel;
                public float Radius, Height, Speed, Dir, Phase, Seed, Bank, StrayUntil, NextStray;
                public Vector3 StrayTo;
                public float GlideUntil, NextGlide, DartUntil, NextDart, DartLen, DartDur;
                public float GroundY = float.NegativeInfinity;
                /// <summary>This bird's wingbeat tempo factor.</summary>
                public float Beat = 1f;
            }

            /// <summary>
            /// The crows this flock owns; they are destroyed with it.
            /// </summary>
            readonly List<Bird> birds = new List<Bird>();
            Player p;
            System.Random rng;
            Vector3 anchor, anchorVel;
            /// <summary>
            /// False until the first LateUpdate places the anchor on the body.
            /// </summary>
            bool started;

            // Whether the player is in raven form, and the direction the body last moved.
            bool form;
            /// <summary>
            /// Last direction of travel, kept while the body stands still.
            /// </summary>
            Vector3 heading = Vector3.forward;

            // The crow's own size, captured once.
            Vector3 baseScale = Vector3.one;

            float nextVoice, nextRustle;

            // The floor under the body while forming, probed a few times a second.
            // `waterY` is the water surface itself.
            float nextSurface;
            /// <summary>
            /// Surface under the body and the water level, refreshed every 0.08 s while forming.
            /// </summary>
            float surfaceY, waterY;

            // The body's motion, measured from its positions alone.
            Vector3 lastBody, bodyVel;
            /// <summary>
            /// Smoothed body velocity, its horizontal speed and the raw acceleration magnitude.
            /// </summary>
            float bodySpeed, bodyAcc;

            /// <summary>The whole flock's bank into the body's turns, and the ease into form (0..1).</summary>
            float flockBank, formW;

            /// <summary>Make, grow, shrink or remove the flock so it matches.</summary>
            public static void Keep(Player p)
            {
                // No flock without rendering or without a player.
                if (Env.Headless || p == null) return;
                bool form = RavenForm.Shown(p);
                // In raven form always 10 birds; otherwise the player's published idle count, at
                // most 8.
                int n = form ? 10 : Mathf.Min(Shown(p), 8);

                var f = p.GetComponent<IdleFlock>();
                if (f == null)
                {
                    // A player with no birds wanted gets no component at all.
                    if (n <= 0) return;
                    f = p.gameObject.AddComponent<IdleFlock>();
                    f.p = p;
                    // Seeded from the player id, so one player's flock draws the same starting
                    // values on every client.
                    f.rng = new System.Random((int)(p.GetPlayerID() & 0x7fffffff) ^ 0x5a17);
                }
                // Form is refreshed on every call, so LateUpdate eases toward the current state.
                f.form = form;
                f.Want(n);
            }

            /// <summary>
            /// Uniform value between a and b.
            /// </summary>
            float R(float a, float b) { return a + (float)rng.NextDouble() * (b - a); }

            void Want(int n)
            {
                // Drops birds whose crow was destroyed elsewhere before counting.
                birds.RemoveAll(b => b.Go == null);

                // Extra birds are removed from the end.
                while (birds.Count > n)
                {
                    var b = birds[birds.Count - 1];
                    birds.RemoveAt(birds.Count - 1);
                    Destroy(b.Go);
                }
                while (birds.Count < n)
                {
                    var at = transform.position + Vector3.up * 3f + new Vector3(R(-2, 2), R(-0.5f, 0.5f), R(-2, 2));
                    var go = RavenLooks.Crow(at, Quaternion.identity, 0.7f * T("raven.scale"), false);
                    // If no crow can be made, stops short; the next Keep call tries again.
                    if (go == null) break;
                    // Remembers the crow's spawned scale so stretching in form can scale from it.
                    baseScale = go.transform.localScale;

                    var anims = go.GetComponentsInChildren<Animator>(true);
                    birds.Add(new Bird
                    {
                        Go = go,
                        Anim = anims,
                        Pos = at,
                        Radius = R(1.4f, 3.2f),
                        Height = R(2.4f, 4.2f),
                        Speed = R(0.55f, 1.05f),
                        Dir = rng.NextDouble() < 0.7 ? 1f : -1f,
                        Phase = R(0f, 6.283f),
                        Seed = R(0f, 100f),
                        NextStray = Time.time + R(6f, 18f),
                        NextGlide = Time.time + R(0.5f, 3f),
                        NextDart = Time.time + R(1f, 5f),
                        Beat = R(0.82f, 1.18f),
                    });

                }
            }

            /// <summary>
            /// Moves every bird after the body has moved this frame.
            /// </summary>
            void LateUpdate()
            {
                if (p == null) return;
                // Clamped to 1–50 ms so a long frame cannot blow up the spring or the velocity
                // divisions.
                float dt = Mathf.Clamp(Time.deltaTime, 0.001f, 0.05f);
                float now = Time.time;

                var body = transform.position;
                // The first frame starts anchor and body tracking at the body, with no jump.
                if (!started) { anchor = body; lastBody = body; started = true; }

                // The anchor chases the body with inertia of its own — it lags a turn and
                // overshoots when the body stops.
                var spring = (body - anchor) * 6f - anchorVel * 3.2f;
                anchorVel += spring * dt;
                anchor += anchorVel * dt;

                // Velocity is the difference of the positions, nothing else.
                var raw = (body - lastBody) / dt;
                lastBody = body;
                // Raw acceleration magnitude; it drives the form wingbeat below.
                bodyAcc = (raw - bodyVel).magnitude / dt;
                // Smoothed with a rate of 10 per second, independent of frame rate.
                bodyVel = Vector3.Lerp(bodyVel, raw, 1f - Mathf.Exp(-dt * 10f));

                // A body that is effectively at rest leaves its last heading alone.
                var hv = bodyVel; hv.y = 0f;
                bodySpeed = hv.magnitude;
                // Below 0.5 m/s the heading is left as it was and the bank eases back to zero.
                if (bodySpeed > 0.5f)
                {
                    var dir = hv / bodySpeed;
                    float turn = Vector3.SignedAngle(heading, dir, Vector3.up) / dt;
                    heading = Vector3.Slerp(heading, dir, 1f - Mathf.Exp(-dt * 8f));
                    // Banks against the turn rate: a 90°/s turn asks for -22.5°, clamped to ±45°.
                    flockBank = Mathf.Lerp(flockBank, Mathf.Clamp(-turn * 0.25f, -45f, 45f), 1f - Mathf.Exp(-dt * 5f));
                }
                else flockBank = Mathf.Lerp(flockBank, 0f, 1f - Mathf.Exp(-dt * 3f));
                // A degenerate heading falls back to the body's forward.
                if (heading.sqrMagnitude < 0.5f) heading = transform.forward;

                // The ease into form, and the floor the forming birds keep above.
                formW = Mathf.MoveTowards(formW, form ? 1f : 0f, dt / 0.4f);
                // Surface probes run only while form weight is above zero.
                bool refresh = formW > 0f && now >= nextSurface;
                if (refresh)
                {
                    nextSurface = now + 0.08f;
                    waterY = RavenPool.WaterSurface(body);
                    surfaceY = RavenForm.FlightFloor(body, waterY);
                }

                // How high the body is above its floor sets how high the formed birds fly.
                float clearance = body.y - surfaceY;
                // Formed birds fly at 0.35 of their lift near the floor and full lift at 1.5 m
                // clearance. Example: 0.75 m clearance gives t 0.5 and about 0.68.
                float rise = Mathf.SmoothStep(0.35f, 1f,
                    Mathf.Clamp01(clearance / 1.5f));

                // Only the local player's flock plays as the listener's own sound.
                bool listening = p == Player.m_localPlayer;
                if (birds.Count > 0)
                {
                    if (form)
                    {
                        // A form wingbeat sound every 0.38 s with slight pitch noise.
                        if (now >= nextVoice) { nextVoice = now + 0.38f; RavenLooks.Sound(RavenLooks.Voices.FormBeat, body + Vector3.up, 1f, 0.9f + 0.2f * Mathf.PerlinNoise(now, 3f), listening); }
                    }
                    else
                    {
                        if (now >= nextVoice)
                        {
                            // No caw on the very first check (nextVoice 0).
                            if (nextVoice > 0f) RavenLooks.Sound(RavenLooks.Voices.IdleKaw, birds[rng.Next(birds.Count)].Pos, 1f, R(0.85f, 1.2f), listening);
                            // Idle caws come every 6 to 12 s.
                            nextVoice = now + R(6f, 12f);
                        }
                        // A rustle when the anchor lags more than about 2.45 m (squared 6), at
                        // most every 2 s.
                        if ((body - anchor).sqrMagnitude > 6f && now >= nextRustle)
                        {
                            nextRustle = now + 2f;
                            RavenLooks.Sound(RavenLooks.Voices.Rustle, anchor + Vector3.up * 3f, 1f, R(0.9f, 1.1f), listening);
                        }
                    }
                }

                for (int i = 0; i < birds.Count; i++)
                {
                    var b = birds[i];
                    // Skips a bird whose crow was destroyed; Want removes it on the next Keep.
                    if (b.Go == null) continue;

                    // The circle around the anchor; `Speed` is plainly rad/s.
                    float radius = b.Radius * (0.75f + 0.5f * Mathf.PerlinNoise(b.Seed, now * 0.13f));
                    float height = b.Height + 0.9f * (Mathf.PerlinNoise(now * 0.11f, b.Seed) - 0.5f);
                    float sp = b.Speed * (0.8f + 0.4f * Mathf.PerlinNoise(b.Seed + 7f, now * 0.07f));
                    float a = b.Phase + now * sp * b.Dir;
                    // Circle point around the anchor at the bird's height.
                    var target = anchor + new Vector3(Mathf.Cos(a), 0f, Mathf.Sin(a)) * radius + Vector3.up * height;

                    // Stray, and get brought back. Out of form only.
                    if (formW < 0.05f && now >= b.NextStray)
                    {
                        var leash = UnityEngine.Random.insideUnitCircle.normalized * R(3f, 6f);
                        b.StrayTo = new Vector3(leash.x, R(0.5f, 2.5f), leash.y);
                        b.StrayUntil = now + R(1.2f, 2.4f);
                        b.NextStray = now + R(10f, 24f);
                    }
                    if (formW < 0.05f && now < b.StrayUntil)
                        target = anchor + b.StrayTo + Vector3.up * b.Height * 0.6f;

                    // In form, each bird takes a spot around the body, laid out along `heading`.
                    if (formW > 0f)
                    {
                        // Form spots are laid out in the body's heading frame.
                        var fwd = heading;
                        var right = Vector3.Cross(Vector3.up, fwd).normalized;

                        // Side offset within ±1.4 m plus ±0.35 alternating by index; lift about
                        // 0.95 m with noise and a bob; ahead within ±1.4 m, set back 0.25 m per
                        // index step modulo 4.
                        float side = (Mathf.PerlinNoise(b.Seed, now * 0.27f) - 0.5f) * 2.8f + (i % 2 == 0 ? 0.35f : -0.35f), lift = 0.95f + (Mathf.PerlinNoise(now * 0.31f, b.Seed + 3f) - 0.5f) * 1.1f + 0.16f * Mathf.Sin(now * (1.6f + b.Speed) + b.Phase), ahead = (Mathf.PerlinNoise(b.Seed + 11f, now * 0.22f) - 0.5f) * 2.8f - 0.25f * (i % 4);
                        // A dart is scheduled every 2.5 to 7 s, lasting 0.5 to 1 s with a 0.9 to
                        // 1.8 m lunge.
                        if (now >= b.NextDart) { b.DartLen = R(0.9f, 1.8f); b.DartDur = R(0.5f, 1f); b.DartUntil = now + b.DartDur; b.NextDart = now + R(2.5f, 7f); }
                        // The lunge follows a sine of the time elapsed since the dart began.
                        if (now < b.DartUntil) ahead += b.DartLen * Mathf.Sin(Mathf.PI * Mathf.Clamp01(1f - (b.DartUntil - now) / b.DartDur));
                        // Lift scales by rise, so birds sink toward the body near the floor.
                        var spot = body + Vector3.up * (lift * rise) + fwd * ahead + right * side;
                        // Blends the circle target and the form spot by the form weight.
                        target = Vector3.Lerp(target, spot, formW);
                    }

                    var step = target - b.Pos;
                    float ps = step.magnitude;

                    // In form the birds keep up with the body's own speed, and drift with it.
                    float cap = Mathf.Lerp(Mathf.Lerp(3.5f, 11f, Mathf.Clamp01(ps / 6f)), bodySpeed + 14f, formW);
                    // Wanted speed is distance times a gain of 2.2 (5.5 in form), capped. Example:
                    // out of form 3 m away gives min(7.25, 6.6) = 6.6 m/s.
                    step = ps > 0.001f ? step / ps * Mathf.Min(cap, ps * Mathf.Lerp(2.2f, 5.5f, formW)) : Vector3.zero;
                    // In form the bird also carries the body's own velocity.
                    if (formW > 0f) step += bodyVel * formW;

                    // Keep them from stacking on one point, a little less in form.
                    var push = Vector3.zero;
                    for (int j = 0; j < birds.Count; j++)
                    {
                        if (j == i || birds[j].Go == null) continue;
                        var d = b.Pos - birds[j].Pos;
                        float mag = d.magnitude;
                        // Birds closer than 0.9 m push apart at 6 per metre of overlap.
                        if (mag < 0.9f && mag > 0.0001f) push += (d / mag) * (0.9f - mag) * 6f;
                    }

                    // Velocity change wanted this frame; separation is 30% weaker when fully
                    // formed.
                    var desired = step + push * (1f - 0.3f * formW) - b.Vel;
                    float maxAccel = Mathf.Lerp(9f, 38f, formW);
                    // Change limited to 9 m/s² out of form and 38 in form, so birds curve instead
                    // of snapping.
                    if (desired.magnitude > maxAccel * dt) desired = desired.normalized * maxAccel * dt;
                    var prevVel = b.Vel;
                    b.Vel += desired;
                    b.Pos += b.Vel * dt;
                    // Near the floor, a forming bird keeps above the ground or water beneath it.
                    if (formW > 0f && clearance < 2f)
                    {
                        // Each bird's ground is probed from 1 m above it, only on the frames the
                        // body's surface is refreshed.
                        if (refresh)
                            b.GroundY = Floor.Below(b.Pos + Vector3.up,
                                4f, out float ok) ? ok : float.NegativeInfinity;
                        float floor = Mathf.Max(b.GroundY, waterY) + 0.15f;
                        // Held 0.15 m above ground or water, with downward speed removed.
                        if (b.Pos.y < floor) { b.Pos.y = floor; b.Vel.y = Mathf.Max(0f, b.Vel.y); }
                    }
                    b.Go.transform.position = b.Pos;

                    var g = b.Go.transform;
                    var vel = b.Vel;
                    if (vel.sqrMagnitude > 0.01f)
                    {
                        // Turn rate of the bird's own flight, from the change in its velocity
                        // direction.
                        float bank = Vector3.Cross(prevVel.normalized, b.Vel.normalized).y / dt;
                        // Bank against that turn, clamped to ±40° and eased.
                        b.Bank = Mathf.Lerp(b.Bank, Mathf.Clamp(-bank * 18f, -40f, 40f), 1f - Mathf.Exp(-dt * 4f));
                        // In form the lean blends toward the flock's bank and adds a small sway.
                        float lean = Mathf.Lerp(b.Bank, flockBank, 0.55f * formW) + formW * 9f * Mathf.Sin(now * (1.3f + 0.5f * b.Speed) + b.Seed);
                        // Fully formed and with the body moving, the bird faces partly along the
                        // body's heading.
                        var aim = formW > 0.5f && bodyVel.sqrMagnitude > 1f ? Vector3.Lerp(vel.normalized, heading, 0.35f) : vel.normalized;
                        // In form the crow stretches along its flight as the body goes faster.
                        g.localScale = Vector3.Scale(baseScale, new Vector3(1f, 1f, 1f + 0.25f * formW * Mathf.Clamp01(bodySpeed / 12f)));
                        g.rotation = Quaternion.Slerp(g.rotation, Quaternion.LookRotation(aim) * Quaternion.Euler(0f, 0f, lean), 1f - Mathf.Exp(-dt * Mathf.Lerp(6f, 12f, formW)));
                    }

                    // Flap while climbing or speeding up, glide now and then; in form the
                    // wingbeat follows the body's speed.
                    bool flapping = vel.y > 0.4f || (vel.magnitude - prevVel.magnitude) / dt > 1.5f;
                    // Glides last 0.8 to 2.2 s with 1 to 3.5 s between them.
                    if (now >= b.NextGlide) { b.GlideUntil = now + R(0.8f, 2.2f); b.NextGlide = b.GlideUntil + R(1f, 3.5f); }
                    // Animator speed 2 for flapping or between glides, 0.12 while gliding.
                    float wing = flapping || now >= b.GlideUntil ? 2f : 0.12f;
                    // In form, 0.35 on hard acceleration or a glide, otherwise a beat rising with
                    // body speed and the bird's tempo.
                    if (formW > 0f) wing = Mathf.Lerp(wing, bodyAcc > 6f || (now < b.GlideUntil && !flapping) ? 0.35f : (2.2f + bodySpeed * 0.22f) * b.Beat, formW);
                    // Animator speeds ease toward the target at rate 5 per second.
                    foreach (var anim in b.Anim) if (anim != null) anim.speed = Mathf.Lerp(anim.speed, wing, 1f - Mathf.Exp(-dt * 5f));

                }
            }

            void OnDestroy()
            {
                // The crows are separate objects, so they are destroyed with the flock.
                foreach (var b in birds) if (b.Go != null) Destroy(b.Go);
            }
        }

        // --------------------------------------------- the shot, once it exists --

        /// <summary>
        /// The raven riding a shot: it homes the shot on enemies ahead, and sends its
        /// raven home once the shot is spent.
        /// </summary>
        internal sealed class RavenShot : MonoBehaviour
        {
            /// <summary>
            /// Pool id of the raven riding this shot; zeroed by ReturnFrom so it homes only once.
            /// </summary>
            public int Id;        // 0 once spent
            public Player Owner;
            public bool Handed;   // its raven went on to the projectile spawned on hit
            public bool Struck, Triggered;
            /// <summary>
            /// Damage the return pecks are based on: the shot's damage at launch, replaced by the
            /// damage of its first blow on an enemy.
            /// </summary>
            public HitData.DamageTypes Peck;
            Projectile pr;

            void Awake()
            {
                pr = GetComponent<Projectile>();
            }

            /// <summary>
            /// The shot turns toward the nearest enemy ahead of it that it has not hit yet.
            /// </summary>
            void FixedUpdate()
            {
                // Only the instance owning the projectile's view steers it.
                if (pr == null || Owner == null || pr.m_nview == null || !pr.m_nview.IsValid() || !pr.m_nview.IsOwner()) return;
                var v = pr.m_vel;
                float speed = v.magnitude;
                // A nearly stopped shot is not steered.
                if (speed < 1f) return;

                // Only things THIS shot could have hit — a pierced enemy is behind it now.
                var g = GetComponent<ProjMods>();
                Character best = null;
                float bestSq = float.MaxValue;
                foreach (var c in GemRuntime.EnemiesNear(transform.position, T("raven.homing-range"), Owner))
                {
                    // Enemies this shot already hit, per its ProjMods, are skipped.
                    if (g != null && g.Hit != null && g.Hit.Contains(c)) continue;
                    var to = c.GetCenterPoint() - transform.position;
                    // Only enemies within 75° of the flight direction count as ahead.
                    if (Vector3.Angle(v, to) > 75f) continue;
                    if (to.sqrMagnitude < bestSq) { bestSq = to.sqrMagnitude; best = c; }
                }
                if (best == null) return;

                var want = (best.GetCenterPoint() - transform.position).normalized * speed;
                // Turns at raven.homing degrees per second toward the nearest one; RotateTowards
                // with zero magnitude change keeps the speed.
                pr.m_vel = Vector3.RotateTowards(v, want, T("raven.homing") * Mathf.Deg2Rad * Time.fixedDeltaTime, 0f);
            }

            /// <summary>Sends this shot's raven home from the given point, once.</summary>
            public void ReturnFrom(Vector3 endpoint)
            {
                // Spent, handed on to a spawned projectile, or not the local player's: nothing to
                // send home.
                if (Id == 0 || Handed || Owner == null || Owner != Player.m_localPlayer) return;

                int id = Id;
                // Cleared before Home so the OnDestroy call after a hit does nothing.
                Id = 0;

                Home(id, endpoint, Peck, Peck.GetTotalDamage() > 0f,
                    ProjectileAdrenaline.Suppressed(pr));
            }

            void OnDestroy()
            {
                // A shot destroyed without a registered hit still sends its raven home from where
                // it vanished.
                ReturnFrom(transform.position);
            }
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        static class Shot
        {
            // Tags the hitData before Setup copies it, so the shot's hits carry the raven tag.
            [HarmonyPriority(Priority.First + 1)]
            static void Prefix(Projectile __instance, Character owner, HitData hitData)
            {
                try
                {
                    // A Setup while `handing` is set is a projectile spawned by a raven hit;
                    // Postfix hands the raven on instead of tagging here.
                    if (__instance == null || hitData == null || owner == null || owner != Player.m_localPlayer || handing != null) return;
                    if (ProjMods.IsContinuation(__instance) || __instance.GetComponent<Ballista.BallistaShot>() != null) return;
                    // Tags only when a raven is available; these are the conditions TakeForShot
                    // checks in Postfix, besides the local player.
                    if (Shoots(S) && Idle >= 1 && !TestEmpty) CriticalHits.AddTags(hitData, HitTag.Raven);
                }
                catch (Exception e) { Guard.Report("ravens: shot tag", e); }
            }

            // After Setup: hand a raven on to a projectile spawned on hit, mark a continuation,
            // or spend a raven on a new shot.
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Projectile __instance, Character owner, bool __runOriginal)
            {
                try
                {
                    // Nothing to do when another prefix skipped Setup.
                    if (!__runOriginal) return;
                    if (__instance == null || owner == null || owner != Player.m_localPlayer) return;

                    if (handing != null)
                    {
                        // Taken once: the first projectile set up during the hit gets the raven
                        // and later ones do not.
                        var own = handing;
                        handing = null;
                        // The parent's own ReturnFrom now does nothing; the child returns the
                        // raven.
                        own.Handed = true;
                        Handed++;

                        var child = __instance.gameObject.AddComponent<RavenShot>();
                        // The child carries the same pool id, strike and trigger state and peck
                        // damage.
                        child.Id = own.Id;
                        child.Owner = own.Owner;
                        child.Struck = own.Struck;
                        child.Triggered = own.Triggered;
                        child.Peck = own.Peck;
                        Mark(__instance, child);
                        return;
                    }

                    if (ProjMods.IsContinuation(__instance))
                    {
                        // A continuation is a raven shot only if its shot tags already include
                        // Raven.
                        if ((CriticalHits.ShotTags(__instance) & HitTag.Raven) != 0)
                        {
                            Mark(__instance, null);
                            Links++;
                        }
                        return;
                    }

                    // The ballista's shots are its own.
                    if (__instance.GetComponent<Ballista.BallistaShot>() != null) return;

                    // Until the raven's shot is spent, there is a raven out — the pool is down.
                    var s = S;
                    if (!Shoots(s)) return;

                    int id = TakeForShot();
                    // No raven idle: the shot flies plain and an empty-pool sound plays.
                    if (id == 0) { Plain++; RavenLooks.Sound(RavenLooks.Voices.PoolEmpty, owner.transform.position + Vector3.up * 2f, 1f, 1f, true); return; }

                    var rs = __instance.gameObject.AddComponent<RavenShot>();
                    rs.Id = id;
                    rs.Owner = (Player)owner;
                    // Launch damage as the peck base until the first enemy blow.
                    rs.Peck = __instance.m_damage;

                    // Raven-only projectile speed speeds up the shot on top of the spell's own.
                    float ownInc = OwnSpeedInc(s), spellInc = s.Get(Stat.ProjectileSpeedPct, Subjects.Of(Subject.Projectile));
                    // Example: spell +20% and raven +30% give 1.5 / 1.2 = 1.25 times the launch
                    // velocity.
                    if (ownInc != 0f) __instance.m_vel *= Mathf.Max(0.05f, (1f + spellInc + ownInc) / Mathf.Max(0.05f, 1f + spellInc));

                    Mark(__instance, rs);
                    Shots++;
                    RavenLooks.Say(RavenLooks.Voices.Sortie, __instance.transform.position, owner, 0.7f, 1.15f);
                }
                catch (Exception e) { Guard.Report("ravens: shot", e); }
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class ShotHit
        {
            // Before OnHit: whatever the hit spawns takes this raven over, and a blow on an
            // enemy is noted.
            [HarmonyPriority(Priority.First + 1)]
            static void Prefix(Projectile __instance, Collider collider)
            {
                // Only a shot still holding its raven takes part.
                var rs = __instance != null ? __instance.GetComponent<RavenShot>() : null;
                if (rs == null || rs.Handed) return;
                // Set before OnHit so anything it spawns picks up this raven in Shot.Postfix.
                handing = rs;

                var go = collider != null ? Projectile.FindHitObject(collider) : null;
                var c = go != null ? go.GetComponent<Character>() : null;
                // Only living non-player characters other than the owner count as a struck enemy.
                if (c == null || c == rs.Owner || c.IsPlayer() || c.IsDead()) return;

                rs.Struck = true;
                // The pecks on the way home follow the damage this blow carries.
                rs.Peck = __instance.m_damage; // what the blow carries
                RavenLooks.Play(RavenLooks.Look.Peck, c.GetCenterPoint(), __instance.m_vel);
                // Carrion Call fires once per raven; children inherit Triggered, so a hand-over
                // does not fire it again.
                if (!rs.Triggered && (S?.Has(Stat.CarrionCall) ?? false))
                {
                    rs.Triggered = true;
                    EventNet.Mark(rs.Owner, Trigger.MinionDied, true, Subject.None);
                    DeathTriggers++;
                }
            }

            [HarmonyPriority(Priority.Last)]
            static void Postfix(Projectile __instance, Vector3 hitPoint, bool __runOriginal)
            {
                // Cleared whether or not a spawn took the raven.
                handing = null;
                // Only a registered hit sends the raven home from the hit point; a handed shot's
                // ReturnFrom does nothing.
                if (__runOriginal && __instance != null && __instance.m_didHit)
                    __instance.GetComponent<RavenShot>()?.ReturnFrom(hitPoint);
            }
        }

        /// <summary>
        /// Marks a blast set up on a raven's behalf.
        /// </summary>
        internal sealed class RavenKin : MonoBehaviour { }

        [HarmonyPatch(typeof(Projectile), "SpawnOnHit")]
        static class KinSpawns
        {
            /// <summary>
            /// Spawns from a raven projectile happen inside the raven hit context, so what they set
            /// up is raven kin.
            /// </summary>
            [HarmonyPriority(Priority.First + 1)]
            static void Prefix(Projectile __instance, out bool __state)
                => __state = Kin(IsRaven(__instance));
            static Exception Finalizer(Exception __exception, bool __state) => Unkin(__exception, __state);
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class KinHits
        {
            /// <summary>
            /// Runs before ShotHit.Prefix, so the raven context is already entered for the rest of
            /// OnHit.
            /// </summary>
            [HarmonyPriority(Priority.First + 2)]
            static void Prefix(Projectile __instance, out bool __state)
                => __state = Kin(IsRaven(__instance));
            static Exception Finalizer(Exception __exception, bool __state) => Unkin(__exception, __state);
        }

        /// <summary>A blast set up inside a raven hit, or tagged as a raven's, is raven kin.</summary>
        [HarmonyPatch(typeof(Aoe), "Setup")]
        static class KinBlast
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Aoe __instance)
            {
                // Either the raven context or a Raven blast tag makes a blast raven kin.
                if (__instance == null || ((HitContext.Current | CriticalHits.BlastTags(__instance)) & HitTag.Raven) == 0)
                    return;
                // Added once; KinBlastHits and KinBlastTicks check for this component.
                if (__instance.GetComponent<RavenKin>() == null) __instance.gameObject.AddComponent<RavenKin>();
                CriticalHits.TagBlast(__instance, HitTag.Raven);
            }
        }

        [HarmonyPatch(typeof(Aoe), "OnHit")]
        static class KinBlastHits
        {
            /// <summary>
            /// Hits from a raven kin blast run in the raven context.
            /// </summary>
            [HarmonyPriority(Priority.First + 1)]
            static void Prefix(Aoe __instance, out bool __state)
                => __state = Kin(__instance != null && __instance.GetComponent<RavenKin>() != null);
            static Exception Finalizer(Exception __exception, bool __state) => Unkin(__exception, __state);
        }

        [HarmonyPatch(typeof(Aoe), "CustomFixedUpdate")]
        static class KinBlastTicks
        {
            /// <summary>
            /// Each fixed-update tick of a raven kin blast also runs in the raven context.
            /// </summary>
            [HarmonyPriority(Priority.First + 1)]
            static void Prefix(Aoe __instance, out bool __state)
                => __state = Kin(__instance != null && __instance.GetComponent<RavenKin>() != null);
            static Exception Finalizer(Exception __exception, bool __state) => Unkin(__exception, __state);
        }

        /// <summary>
        /// Dresses a raven shot as a crow, hides the projectile's own renderers and lights,
        /// and hides the crow on impact. A projectile that is not marked within a moment
        /// stops asking.
        /// </summary>
        internal sealed class RavenShotLook : MonoBehaviour
        {
            /// <summary>
            /// Deadline for the shot to be marked, set on Awake.
            /// </summary>
            float until;
            bool done, struck;
            Projectile pr;
            GameObject bird;

            /// <summary>The crow dressed onto this shot.</summary>
            public GameObject Bird => bird;
            /// <summary>
            /// True once dressed; Update stops polling then.
            /// </summary>
            public bool Dressed => done;

            void Awake()
            {
                pr = GetComponent<Projectile>();
                // A shot has 0.6 s to be marked before the look gives up.
                until = Time.time + 0.6f;
            }

            void Update()
            {
                if (done) return;
                if (pr == null) { enabled = false; return; }

                var z = pr.m_nview != null && pr.m_nview.IsValid() ? pr.m_nview.GetZDO() : null;
                // The mark is read from the ZDO, so remote clients dress raven shots too.
                if (z != null && z.GetBool(ShotKey, false))
                {
                    Dress();
                    return;
                }

                // Disabling stops Update; Dress re-enables it if called later.
                if (Time.time > until) enabled = false; // never made one — stop asking
            }

            void LateUpdate()
            {
                // Runs every frame once dressed.
                if (!done || pr == null) return;

                // Hide every renderer and light that is not the crow's.
                pr.GetComponentsInChildren(true, all);
                // Renderers are collected afresh every frame, so ones added later are hidden too.
                hidden.Clear();
                foreach (var r in all)
                    if (bird == null || !r.transform.IsChildOf(bird.transform)) hidden.Add(r);

                // Lights are recollected only when the hierarchy size changes.
                if (transform.hierarchyCount != seen)
                {
                    seen = transform.hierarchyCount;
                    lights.Clear();
                    foreach (var l in pr.GetComponentsInChildren<Light>(true))
                        if (bird == null || !l.transform.IsChildOf(bird.transform)) lights.Add(l);
                }

                // Disabled again every frame in case anything turns them back on.
                foreach (var r in hidden)
                    if (r != null && r.enabled) r.enabled = false;
                foreach (var l in lights)
                    if (l != null && l.enabled) l.enabled = false;

                // The crow vanishes on impact.
                if (struck && bird != null && bird.activeSelf) bird.SetActive(false);
            }

            public void Struck()
            {
                // Also hides the crow later in LateUpdate if it is made after this call.
                struck = true;
                if (bird != null) bird.SetActive(false);
            }

            public void Dress()
            {
                // Dresses only once.
                if (done) return;
                done = true;
                enabled = true;
                // Without rendering the shot counts as dressed with no crow.
                if (Env.Headless) return;

                var g = RavenLooks.Crow(transform.position, transform.rotation, 0.9f * T("raven.scale"), true);
                // No crow made: dressed state is reset and the look stops.
                if (g == null) { done = false; enabled = false; return; }
                bird = g;
                // Parented with its world pose kept so it rides the projectile.
                g.transform.SetParent(transform, true);

                // Only used as the hide-on-hit object when the projectile has none of its own.
                if (pr.m_hideOnHit == null) pr.m_hideOnHit = g;
                // Hides the projectile's own visuals before the crow is first drawn.
                LateUpdate(); // Cover the first frame it is drawn at
                // A shot that already hit gets its crow hidden at once.
                if (pr.m_didHit) Struck();
            }

            /// <summary>
            /// -1 forces the first lights collection.
            /// </summary>
            int seen = -1;
            readonly List<Renderer> hidden = new List<Renderer>();
            readonly List<Renderer> all = new List<Renderer>();
            readonly List<Light> lights = new List<Light>();
        }

        /// <summary>
        /// Every projectile gets a look, which dresses it once it is marked as a raven shot.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), "Awake")]
        static class ShotLook
        {
            /// <summary>
            /// Every projectile gets a look; only marked ones are ever dressed.
            /// </summary>
            static void Postfix(Projectile __instance)
            {
                if (__instance != null && __instance.GetComponent<RavenShotLook>() == null)
                    __instance.gameObject.AddComponent<RavenShotLook>();
            }
        }

        [HarmonyPatch(typeof(Projectile), "RPC_OnHit")]
        static class ShotLookHit
        {
            /// <summary>
            /// The hit RPC hides the crow.
            /// </summary>
            static void Postfix(Projectile __instance)
            {
                if (__instance != null) __instance.GetComponent<RavenShotLook>()?.Struck();
            }
        }
    }
}
