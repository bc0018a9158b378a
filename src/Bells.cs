using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using TMPro;
using UnityEngine;

namespace PassiveTree
{
    // The Mountain Bell. Long-press the Sceptre's secondary key, release,
    // and a bell falls where you were looking. It keeps its eitr reserved
    // for as long as it stands.
    //
    // Striking it with a weapon sends out a wave carrying a share of what
    // your swing did, a wave that runs outward at a steady speed and meets
    // every hostile in its reach once.
    //
    // Aiming does not interrupt your swing — a long press that starts
    // inside an attack is swallowed without aiming.
    public static class Bells
    {
        private const string Family = "bell.call";
        private const string ShareKey = "pt.bell.share";
        private const string ReserveKey = "pt.bell.reserve";
        /// <summary>
        /// Own names the bell subject, and it is used for the bell's own stats: the override, the
        /// reserved share and the hit relay.
        /// </summary>
        private static readonly Subjects Own = Subjects.Of(Subject.Bell).Require(Subject.Bell, Subject.None);

        private static StatSet S => Progress.Current?.Stats;
        // Its name is the healer's, taken once and shown from every
        // place a bell is shown — the status, the message, the aim line —
        // instead of every site carrying its own copy of the name.
        public static string Name => SubjectText.Adjective(Subject.Bell);
        private static float Tun(string id) => Tunables.Of(id);

        /// <summary>The gate between two bells, read once here and shown
        /// from here by the status and the refusal line, so the refusal is
        /// the one the timer answers to.</summary>
        public static float Cooldown => Mathf.Max(0f, Tun("bell.cooldown"));
        /// <summary>
        /// Network time is preferred when it exists, so Born and Now_ use the same clock.
        /// </summary>
        private static double Now_ =>
            ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : Time.timeAsDouble;

        public static bool Taken(StatSet s) =>
            s != null && s.Get(Stat.AlternateOverride, Own) > 0f;
        private static bool Sceptre(ItemDrop.ItemData it) =>
            it?.m_shared != null &&
            WeaponAffixes.For(it, false, false, null).Kind == WeaponKind.Scepters;

        /// <summary>A covering is collected by how much area it marks out,
        /// so the radius grows with the square root of the area factor of
        /// <c>{Bell, Construct, Area}</c>.</summary>
        public static float RadiusFor(float basis, Player who)
        {
            // Stats are read only for the local player, so any other player gets the plain basis.
            StatSet s = who == Player.m_localPlayer ? S : null;
            float a = s != null
                ? Blasts.AreaFactor(s, Subjects.Of(Subject.Bell, Subject.Construct, Subject.Area))
                : 1f;
            // The floor of 0.1 keeps the square root positive. For example, an area factor of 4
            // doubles the radius, and a factor of 0.01 is read as 0.1, giving about 0.32 times the
            // basis.
            return basis * Mathf.Sqrt(Mathf.Max(0.1f, a));
        }

        // The eitr a bell sets aside is a share of the healer's full pool,
        // which counts what is already reserved.
        private static float FullEitr(Player p) => p.GetMaxEitr() + MinionReserve.Total;

        /// <summary>The eitr one bell of yours sets aside.</summary>
        public static float ReserveOf(Player p, StatSet s)
        {
            if (p == null || s == null) return 0f;
            // Efficiency is floored at 0.1, which keeps the divisor positive when efficiency goes
            // to -100% or below.
            float eff = Mathf.Max(0.1f, 1f + s.Get(Stat.ReservationEfficiencyPct,
                Subjects.Of(Subject.Bell, Subject.Construct)));
            // Example: a full pool of 200, a share of 0.35 and efficiency of +40% give 200 × 0.35
            // / 1.4 = 50 eitr.
            return FullEitr(p) * Mathf.Clamp01(s.Get(Stat.ReservedShare, Own)) / eff;
        }

        /// <summary>What the tooltip shows right now. Every number on it
        /// reads the function that pays it.</summary>
        public static string Now(string id)
        {
            Player p = Player.m_localPlayer;
            StatSet s = S;
            CultureInfo inv = CultureInfo.InvariantCulture;
            string One(float v) => v.ToString("0.#", inv);

            switch (id)
            {
                case "bell.now-life":
                    return One(p != null ? CreatedTargets.Life(CreatedKind.Bell, p) : Tun("bell.life"));
                case "bell.now-radius":
                    return One(p != null ? CreatedTargets.RadiusOf(CreatedKind.Bell, p) : Tun("bell.radius"));
                case "bell.now-limit":
                    return (p != null ? CreatedTargets.Limit(CreatedKind.Bell, p)
                        : Mathf.RoundToInt(Tun("bell.limit"))).ToString(inv);
                case "bell.now-reserve":
                    return One(ReserveOf(p, s));
                case "bell.now-share":
                    return s != null && s.Get(Stat.ReservedShare, Own) > 0f
                        ? (s.Get(Stat.ReservedShare, Own) * 100f).ToString("0", inv) + "%"
                        : "35%";
                case "bell.now-relay":
                    return s != null && s.Get(Stat.HitRelay, Own) > 0f
                        ? (s.Get(Stat.HitRelay, Own) * 100f).ToString("0", inv) + "%"
                        : "40-60%";
                default:
                    return id;
            }
        }

        // ----------------------------------------------------------------
        // The long press. Aiming starts only outside an attack, because
        // that is when the primary cannot want the key.
        // ----------------------------------------------------------------
        private static bool aiming;
        private static int aimMask;
        private static int solidMask;
        // The tests' aim; null outside the tests.
        internal static Vector3? TestPoint;
        /// <summary>
        /// Both masks are worked out on first use, and 0 means they have not been computed yet.
        /// </summary>
        private static int AimMask => aimMask != 0 ? aimMask : aimMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "terrain");
        private static int SolidMask => solidMask != 0 ? solidMask : solidMask = LayerMask.GetMask(
            "Default", "static_solid", "Default_small", "piece", "vehicle");

        // Where the light falls: where the player is looking, kept between
        // the near and far distances and brought down to the floor.
        private static Vector3 Aimed(Player p)
        {
            float near = Tun("bell.near"), far = Mathf.Max(near, Tun("bell.range"));
            Vector3 level = p.transform.forward; level.y = 0f; level.Normalize();
            // This is the fallback when there is no camera: one metre past the near distance along
            // the flat facing, but never beyond far.
            Vector3 point = p.transform.position + level * Mathf.Min(far, near + 1f);

            GameCamera cam = GameCamera.instance;
            // A test point skips the camera ray and also the near/far clamp below.
            if (TestPoint != null) point = TestPoint.Value;
            else if (cam != null)
            {
                Vector3 o = cam.transform.position, d = cam.transform.forward;
                // The camera-to-eye distance is added so that a ray cast from the camera still
                // reaches far from the player.
                float reach = far + Vector3.Distance(o, p.GetEyePoint());
                point = Physics.Raycast(o, d, out RaycastHit hit, reach, AimMask, QueryTriggerInteraction.Ignore)
                    ? hit.point : o + d * reach;
            }
            if (TestPoint == null)
            {
                Vector3 flat = point - p.transform.position; flat.y = 0f;
                // Only the horizontal distance is clamped. A point closer than near is moved out
                // along the player's facing, not along the look direction.
                if (flat.magnitude > far) point = p.transform.position + flat.normalized * far;
                else if (flat.magnitude < near) point = p.transform.position + level * near;
            }
            return Floor.Under(point, 4f, 12f);
        }

        /// <summary>Where a bell would fall and what stops it, with the
        /// room it would take and what it would replace.</summary>
        public struct Spot
        {
            public Vector3 At;
            public float Reserve;
            public Refusal Why;
            public CreatedTarget Replaces;
            public bool Ok => Why == Refusal.None;
        }

        public enum Refusal
        {
            None,
            NoGround,
            Steep,
            Water,
            Blocked,
            Ward,
            Eitr,
            Cooldown,
        }

        public static Spot Evaluate(Player p, Vector3? point = null)
        {
            StatSet s = S;
            Vector3 at = point ?? Aimed(p);
            Spot g = new Spot { At = at };

            int limit = CreatedTargets.Limit(CreatedKind.Bell, p);
            List<CreatedTarget> mine = Mine(p);
            // Mine sorts by Born, so index 0 is the oldest bell, and that is the one replaced.
            if (mine.Count >= limit) g.Replaces = mine[0];
            g.Reserve = ReserveOf(p, s);

            // The cooldown is checked before anything else, so it wins over every other refusal.
            // The spot is still filled in so the aim can be drawn.
            if (OwnerCooldowns.Remaining(p, Family, Cooldown) > 0f)
            {
                g.Why = Refusal.Cooldown;
                return g;
            }
            // The ray starts 1.5 m above the point and runs 3 m down, so it finds ground within
            // 1.5 m either side of the aimed height.
            if (!Physics.Raycast(at + Vector3.up * 1.5f, Vector3.down, out RaycastHit hit,
                3f, AimMask, QueryTriggerInteraction.Ignore))
            {
                g.Why = Refusal.NoGround;
                return g;
            }
            // From here on, every test uses the ground point the ray hit.
            g.At = at = hit.point;
            if (Vector3.Angle(hit.normal, Vector3.up) > Tun("bell.slope")) { g.Why = Refusal.Steep; return g; }
            // The spot is refused only when water stands more than 0.3 m above the ground.
            if (Floating.GetLiquidLevel(at, 1f, LiquidType.Water) > at.y + 0.30f) { g.Why = Refusal.Water; return g; }

            // Roof gate: under cover the bell will not fall.
            float? roof = Floor.Roof(at, 4.8f);

            // Room: any solid shape above the spot blocks it, except the
            // bell it replaces.
            int n = Physics.OverlapCapsuleNonAlloc(at + Vector3.up * 1.45f,
                at + Vector3.up * 3.4f, 1.10f, touching, SolidMask, QueryTriggerInteraction.Ignore);
            // A roof found within 4.8 m blocks the spot before the capsule is even looked at.
            bool blocked = roof != null;
            LastTouch = "roof " + roof.ToString()
                    + ", touching " + n + (n > 0 ? " " + touching[0].name : "");
            for (int i = 0; i < n && !blocked; i++)
            {
                Collider c = touching[i];
                if (c == null) continue;
                CreatedTarget t = c.GetComponentInParent<CreatedTarget>();
                // Colliders that belong to the bell being replaced do not block its successor.
                if (t != null && t == g.Replaces) continue;
                blocked = true;
            }
            if (blocked) { g.Why = Refusal.Blocked; return g; }
            if (!PrivateArea.CheckAccess(at, 0f, false, false)) { g.Why = Refusal.Ward; return g; }

            // The eitr of the bell being replaced counts as free, or a
            // healer with no spare would be refused by its own bell.
            float replacedReserve = g.Replaces != null
                ? MinionReserve.AmountOf(g.Replaces.View.GetZDO().m_uid) : 0f;
            // A reserve of zero or less is always refused as Eitr.
            if (g.Reserve <= 0f || !Reservation.Fits(
                p.GetMaxEitr() + MinionReserve.Total,
                p.GetMaxEitr() + replacedReserve, g.Reserve))
                g.Why = Refusal.Eitr;
            return g;
        }

        public static string Say(Refusal why, Player p)
        {
            switch (why)
            {
                case Refusal.NoGround: return L.Id("bell.refuse.ground", "No ground for the Bell here");
                case Refusal.Steep: return L.Id("bell.refuse.steep", "The ground is too steep for the Bell");
                case Refusal.Water: return L.Id("bell.refuse.water", "The Bell cannot stand in water");
                case Refusal.Blocked: return L.Id("bell.refuse.blocked", "No room for the Bell here");
                case Refusal.Ward: return L.Id("bell.refuse.ward", "This ground is under someone else's ward");
                case Refusal.Eitr: return L.Id("bell.refuse.eitr", "Not enough eitr to reserve for the Bell");
                case Refusal.Cooldown:
                    return string.Format(L.Id("bell.refuse.cooldown", "The Bell is not ready: {0} s"),
                        Mathf.CeilToInt(OwnerCooldowns.Remaining(p, Family, Cooldown)));
                default: return "";
            }
        }

        public static bool Aiming => aiming;

        public static readonly AltAttacks.Provider Provider = new AltAttacks.Provider
        {
            Id = "mountain-bell",
            Applies = (it, s) => Taken(s) && Sceptre(it),
            Make = (it, own) => AltAttacks.Cast(it.m_shared, 0f),
            Name = () => Name,
        };

        private static bool Mine_(Player p, ItemDrop.ItemData w) =>
            AltAttacks.MadeBy(w?.m_shared?.m_secondaryAttack) == Provider;

        /// <summary>
        /// confirmed is set only for the duration of Release's own StartAttack call.
        /// </summary>
        private static bool confirmed;
        private static Vector3 callAt;
        private static string label;

        /// <summary>
        /// These counters only count events. Nothing in this class reads them back.
        /// </summary>
        public static int Called, Refused, Rings, WaveHits;
        public static Refusal LastRefusal;
        public static float LastPacket, LastSource;

        private static void Release(Player p)
        {
            aiming = false;
            BellFx.AimOff();
            // The queued secondary timer is cleared so the release does not fire a second,
            // buffered attack.
            p.m_queuedSecondAttackTimer = 0f;
            Spot g = Evaluate(p);
            if (!g.Ok) { Refuse(p, g.Why); return; }

            callAt = g.At;
            confirmed = true;
            // StartAttack re-enters Press.Prefix, and confirmed is what lets that one call
            // through. It is cleared again straight after, whether the attack started or not, so a
            // later press is never taken as already confirmed.
            if (!p.StartAttack(null, true)) confirmed = false;
            confirmed = false;
        }

        private static void Refuse(Player p, Refusal why)
        {
            Refused++;
            LastRefusal = why;
            p.Message(MessageHud.MessageType.Center, Say(why, p));
        }

        // ----------------------------------------------------------------
        // The bell. It holds its reserved eitr while it stands, it can
        // only be rung once it has landed, and it leaves when its life
        // runs out.
        // ----------------------------------------------------------------
        private static readonly HashSet<ZDOID> warned = new HashSet<ZDOID>();
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Attack, object> fired
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Attack, object>();

        private static void Place(Player p)
        {
            // The spot is checked again at the moment of the trigger, using the stored point,
            // because things may have changed since the release.
            Spot g = Evaluate(p, callAt);
            if (!g.Ok) { Refuse(p, g.Why); return; }

            // The bells being given up free their eitr now, so the one
            // asking for the room is not refused for the eitr it was
            // about to free.
            List<CreatedTarget> mine = Mine(p);
            // This is how many of the oldest bells give way. For example, with a limit of 2 and 2
            // bells standing, one gives way; with 3 bells standing, two do.
            int letGo = mine.Count - CreatedTargets.Limit(CreatedKind.Bell, p) + 1;
            for (int i = 0; i < letGo && i < mine.Count; i++)
                MinionReserve.Drop(mine[i].View.GetZDO().m_uid);

            CreatedTarget c = CreatedTargets.Create(CreatedKind.Bell, g.At, 0f, p);
            if (c == null) return;
            ZDO z = c.View.GetZDO();

            // It hangs facing the person who called it.
            Vector3 toward = p.transform.position - g.At; toward.y = 0f;
            // This skips LookRotation on a near-zero vector, which happens when the player stands
            // on the spot.
            if (toward.sqrMagnitude > 0.01f)
            {
                c.transform.rotation = Quaternion.LookRotation(toward);
                z.SetRotation(c.transform.rotation);
            }

            float relay = S.Get(Stat.HitRelay, Own);
            z.Set(ShareKey, relay);
            z.Set(ReserveKey, g.Reserve);
            float life = CreatedTargets.Life(CreatedKind.Bell, p);
            // The hold lasts the bell's life plus its fall time, so the eitr stays reserved until
            // the bell leaves.
            MinionReserve.Hold(z.m_uid, g.Reserve, life + Tun("bell.fall"), construct: true);
            OwnerCooldowns.Start(p, Family);
            Called++;
            Link.Count("mech.bell", 1);
            // The fade warning is cleared for this id, so the new bell warns afresh.
            warned.Remove(z.m_uid);

            WaveFx.Play(WaveFx.Cue.BellFall, g.At + Vector3.up * 8f, Vector3.up);
            Status(p);
        }

        public static List<CreatedTarget> Mine(Player p)
        {
            List<CreatedTarget> all = new List<CreatedTarget>();
            if (p == null) return all;
            long id = p.GetPlayerID();
            foreach (CreatedTarget t in CreatedTargets.All)
                if (t != null && t.Kind == CreatedKind.Bell && t.Owner == id) all.Add(t);
            all.Sort((a, b) => a.Born.CompareTo(b.Born));
            return all;
        }

        /// <summary>Seconds left in one bell — what it spent falls at the
        /// same moment, so both come from one count.</summary>
        public static float Left(CreatedTarget c)
        {
            if (c?.View == null || !c.View.IsValid()) return 0f;
            // Example: with Born 100, a life of 30 and a time of 120, 10 s are left. The result
            // never goes below zero.
            return Mathf.Max(0f, (float)(c.Born + c.View.GetZDO().GetFloat("pt.ct.life", 0f) - Now_));
        }

        public static float ReserveHeld(CreatedTarget c)
        {
            if (c?.View == null || !c.View.IsValid()) return 0f;
            return c.View.GetZDO().GetFloat(ReserveKey, 0f);
        }

        /// <summary>
        /// A bell cannot be rung until its fall time has passed since Born.
        /// </summary>
        public static bool Landed(CreatedTarget c) => c != null && Now_ - c.Born >= Tun("bell.fall");

        public static void Take(Player p)
        {
            foreach (CreatedTarget c in Mine(p))
            {
                MinionReserve.Drop(c.View.GetZDO().m_uid);
                CreatedTargets.Fade(c, false);
            }
            Status(p);
        }

        /// <summary>Shows the eitr your bells hold and the time the longest
        /// has left, and the recharge while it runs.</summary>
        private static void Status(Player p)
        {
            List<CreatedTarget> bells = Mine(p);
            float longest = 0f, eitr = 0f;
            foreach (CreatedTarget c in bells)
            {
                float l = Left(c);
                if (l > longest) longest = l;
                eitr += ReserveHeld(c);
            }
            if (bells.Count > 0)
                TimedStatus.Show("MountainBell",
                    string.Format(L.Id("bell.status", "{0}: {1} eitr reserved"), Name, Mathf.CeilToInt(eitr)),
                    string.Format(L.Id("bell.status.tip", "Strike it with a weapon to ring it. It leaves in {0} s and gives the reserved eitr back."),
                        Mathf.CeilToInt(longest)),
                    "item:PT_Unique_Sledge", longest);
            float recharge = OwnerCooldowns.Remaining(p, Family, Cooldown);
            if (recharge > 0f)
                TimedStatus.Show("MountainBellCooldown",
                    string.Format(L.Id("bell.status.cooldown", "{0}: recharging"), Name), "",
                    "item:PT_Unique_Sledge", recharge, true);
        }

        // The bell checks its life and warns before the time runs out, so
        // leaving is never a surprise.
        private static void Tick(Player p)
        {
            StatSet s = S;
            if (aiming)
            {
                ItemDrop.ItemData w = p.GetCurrentWeapon();
                if (!Mine_(p, w) || p.IsDead() || p.InAttack() || p.IsBlocking()
                    || InventoryGui.IsVisible() || Menu.IsVisible())
                { aiming = false; BellFx.AimOff(); }
                else if (!p.m_secondaryAttackHold) Release(p);
                else
                {
                    Spot g = Evaluate(p);
                    float radius = CreatedTargets.RadiusOf(CreatedKind.Bell, p);
                    BellFx.Aim(g.At, radius, g.Ok);
                    label = g.Ok
                        ? string.Format(L.Id("bell.aim", "{0}: reserves {1} of {2} eitr"), Name,
                            Mathf.CeilToInt(g.Reserve), Mathf.FloorToInt(FullEitr(p)))
                        : Say(g.Why, p);
                }
            }

            Waves(p);

            // The warnings and the status refresh at most twice a second. Aiming and waves still
            // run every frame.
            if (Time.time < nextStatus) return;
            nextStatus = Time.time + 0.5f;
            List<CreatedTarget> all = Mine(p);
            if (all.Count == 0) return;

            foreach (CreatedTarget c in all)
            {
                ZDOID z = c.View.GetZDO().m_uid;
                // warned.Add succeeds only once per bell, so each bell warns only once.
                if (Left(c) <= Tun("bell.warn") && warned.Add(z))
                    p.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("bell.warn", "The {0} fades in {1} s"), Name, Mathf.CeilToInt(Left(c))));
            }
            Status(p);
        }

        private static float nextStatus;

        // ----------------------------------------------------------------
        // The ring. A Resonance packet made from what you swung at the
        // bell: a share of that hit with the sceptre's smite added, sent
        // out as a wave from the bell. A blast counts once per action.
        // ----------------------------------------------------------------
        private static readonly Dictionary<ZDOID, int> rungBy =
            ZdoSession.Forget(new Dictionary<ZDOID, int>());

        // The bells your current melee swing already struck. A landed bell
        // in reach and in front that the swing missed is rung once more
        // afterwards.
        private static readonly HashSet<CreatedTarget> touched = new HashSet<CreatedTarget>();
        private static bool swinging;
        public static int ReachRings;

        /// <summary>What the last strike across the string was — the
        /// collider it made contact with and what the sweep found. Kept
        /// because when the wrong bell rang there is otherwise nothing to
        /// say which one would have.</summary>
        internal static string LastStrike = "none", LastTouch = "";
        private static readonly List<Character> near = new List<Character>();
        private const float ReachSlack = 1.1f;
        private static readonly Collider[] touching = new Collider[24];

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static class Struck_
        {
            static void Prefix(Destructible __instance, HitData hit)
            {
                CreatedTarget c = __instance != null ? __instance.GetComponent<CreatedTarget>() : null;
                if (c == null || c.Kind != CreatedKind.Bell) return;
                try { Struck(c, hit); } catch (Exception e) { Guard.Report("звон колокола", e); }
            }
        }

        private static void Struck(CreatedTarget c, HitData hit)
        {
            Player me = Player.m_localPlayer;
            StatSet s = S;
            // The bell counts as touched before any of the checks below, so Reach does not strike
            // a bell the swing already hit, even if that hit rang nothing.
            if (swinging) touched.Add(c);
            LastStrike = "attacker " + hit?.GetAttacker()?.m_name
                + ", landed " + Landed(c) + ", source " + CriticalHits.SourceOf(hit)
                + ", tags " + CriticalHits.TagsOf(hit) + ", weapon hit " + HitKinds.IsWeaponHit(hit);
            if (me == null || s == null || hit == null) return;
            // Only your own hits ring your bell.
            if (hit.GetAttacker() != me) return;
            if (!Landed(c)) return;
            // A ring is not a hit: what a wave deals must not ring it.
            HitTag tags = CriticalHits.TagsOf(hit) | HitContext.Current;
            // Wave hits carry the Resonance tag. Without this check a wave that reaches the bell
            // would ring it again and start a chain of waves.
            if ((tags & HitTag.Resonance) != 0) return;
            if (!HitKinds.IsWeaponHit(hit)) return;

            // A bell called by someone who is not your ally is not yours
            // to ring.
            Player by = c.Creator;
            // A bell with no known creator can be rung by anyone who passes the checks above.
            if (by != null && by != me && !Auras.Allied(by, me)) return;

            // A blast is one hit by one action, however many parts of the
            // bell it touches.
            ZDO bz = c.View.GetZDO();
            int action = CriticalHits.ActionOf(hit);
            // For a blast, a second touch from the same action is ignored. Action 0 is never
            // deduplicated, and every hit records its action in rungBy.
            if ((tags & HitTag.Blast) != 0 && action != 0
                && rungBy.TryGetValue(bz.m_uid, out int had) && had == action) return;
            rungBy[bz.m_uid] = action;
            float share = bz.GetFloat(ShareKey, 0f);
            if (share <= 0f) return;
            CriticalHits.Relay pass = CriticalHits.Pass(hit, s,
                share, HitTag.Area | HitTag.Created | HitTag.Resonance);
            if (pass == null) return;
            // The sceptre's own smite rides the wave.
            HitData ringing = Sceptres.SwingSmite(me, me.GetCurrentWeapon());
            pass.Add(ringing);
            Rings++;
            LastPacket = pass.Damage.GetTotalDamage();
            LastSource = hit.GetTotalDamage() + (ringing != null ? ringing.GetTotalDamage() : 0f);
            Link.Count("mech.bell.ring", 1);
            float radius = c.Radius;
            float speed = Mathf.Max(1f, Tun("bell.wave-speed"));
            waves.Add(new Wave
            {
                At = c.transform.position, Radius = radius, Born = Time.time, Speed = speed, Packet = pass,
            });
            WaveFx.Play(WaveFx.Cue.BellStruck, hit.m_point, -hit.m_dir);
            BellFx.Toll(c.transform.position, radius);
        }

        // ----------------------------------------------------------------
        // The wave. Every wave moves out at the same speed until it
        // reaches the bell's radius, and meets each hostile once.
        // ----------------------------------------------------------------
        private sealed class Wave
        {
            public Vector3 At;
            public float Radius, Born, Speed;
            public CriticalHits.Relay Packet;
            public readonly HashSet<Character> Seen = new HashSet<Character>();
        }

        private static readonly List<Wave> waves = new List<Wave>();

        private static void Waves(Player me)
        {
            // The loop walks backwards because finished waves are removed inside it.
            for (int i = waves.Count - 1; i >= 0; i--)
            {
                Wave w = waves[i];
                // The wave front grows linearly from the ring time and is capped at the bell's
                // radius. For example, at speed 10, 0.4 s after the ring the front reaches 4 m.
                float grown = Mathf.Min(w.Radius, (Time.time - w.Born) * w.Speed);
                near.Clear(); AreaReach.InRange(w.At, grown, near);
                foreach (Character c in near)
                {
                    // Seen is added to before the hostility test, so each character is looked at
                    // only once per wave, hostile or not.
                    if (!w.Seen.Add(c) || !HitBuilder.Hostile(me, c)) continue;
                    try { Meet(me, c, w); } catch (Exception e) { Guard.Report("волна колокола", e); }
                }
                near.Clear();
                // A wave is dropped only on the tick it reaches full radius, so anything standing
                // at the edge still gets checked at the full reach.
                if (grown >= w.Radius) waves.RemoveAt(i);
            }
        }

        private static void Meet(Player me, Character c, Wave w)
        {
            CriticalHits.Relay r = w.Packet;
            Vector3 from = c.transform.position - w.At; from.y = 0f;
            HitData hit = new HitData
            {
                m_damage = r.Damage,
                m_point = c.GetCenterPoint(),
                m_dir = from.sqrMagnitude > 1e-4f ? from.normalized : Vector3.forward,
                m_hitType = HitData.HitType.PlayerHit,
                m_dodgeable = false, m_blockable = false, m_ranged = false,
                m_pushForce = r.Push, m_backstabBonus = 1f, m_staggerMultiplier = r.Stagger,
                m_skill = r.Skill, m_skillRaiseAmount = 0f,
                m_skillLevel = r.SkillLevel, m_toolTier = r.ToolTier,
                m_itemLevel = r.ItemLevel, m_itemWorldLevel = r.WorldLevel,
            };
            hit.SetAttacker(me);
            hit.m_hitCollider = c.GetComponentInChildren<Collider>();
            CriticalHits.Stamp(r, hit, c);
            WaveHits++;
            WaveFx.Play(WaveFx.Cue.BellWaveHit, c.GetCenterPoint(), hit.m_dir);
            HitBuilder.Deliver(c, hit, r.Tags);
        }

        // ----------------------------------------------------------------
        // The long press. A press outside an attack starts the aim, the
        // release throws the bell where the light falls, and the swing
        // that lets go is the one the release confirmed. Otherwise the
        // key is swallowed.
        // ----------------------------------------------------------------
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        private static class Press
        {
            static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
            {
                // Only the local player's secondary attack is handled here. Everything else goes
                // through untouched.
                if (!secondaryAttack || __instance == null || __instance != Player.m_localPlayer) return true;
                if (!Mine_((Player)__instance, __instance.GetCurrentWeapon())) return true;
                if (confirmed)
                {
                    confirmed = false;
                    return true;
                }
                // A press that begins inside an attack is swallowed without starting the aim, so
                // the swing in progress is never interrupted.
                if (!__instance.InAttack()) aiming = true;
                // Skipping the original with a false result means the secondary attack does not
                // start at all. The only secondary that starts is the one Release confirms.
                __result = false;
                return false;
            }
        }

        // The bell falls when the confirmed attack triggers, once per
        // attack.
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        private static class Fire
        {
            static void Postfix(Attack __instance)
            {
                if (__instance?.m_character == null || __instance.m_character != Player.m_localPlayer
                    || AltAttacks.MadeBy(__instance) != Provider) return;
                // OnAttackTrigger can run more than once for one attack, and this table lets each
                // attack place only one bell. The table holds its keys weakly, so finished attacks
                // are not kept alive by it.
                if (fired.TryGetValue(__instance, out _)) return;
                fired.Add(__instance, null);
                try { Place((Player)__instance.m_character); } catch (Exception e) { Guard.Report("колокол", e); }
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Clock
        {
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try { Tick(__instance); } catch (Exception e) { Guard.Report("колокол", e); }
            }
        }

        // ----------------------------------------------------------------
        // Leaving. Death and leaving the world take the waves: what was
        // struck at the bell must not arrive in the next life.
        // ----------------------------------------------------------------
        [HarmonyPatch(typeof(Player), "OnDeath")]
        private static class Death
        {
            static void Prefix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                aiming = false;
                BellFx.AimOff();
                // Waves are cleared before Take, so nothing struck in this life lands after death.
                waves.Clear();
                Take(__instance);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        private static class ExitWorld
        {
            static void Prefix()
            {
                aiming = false;
                // Leaving the world resets the static state without giving up the bells, because
                // the world itself is closing.
                confirmed = false;
                waves.Clear();
                warned.Clear();
                BellFx.AimOff();
            }
        }

        // The aim line takes the hover text while aiming.
        [HarmonyPatch(typeof(Hud), "UpdateCrosshair")]
        private static class Label
        {
            static void Postfix(Hud __instance)
            {
                if (aiming && label != null && __instance.m_hoverName != null)
                    __instance.m_hoverName.text = label;
            }
        }

        // A melee swing notes the bells it struck; a landed bell in reach
        // and in front that it missed is struck once afterwards.
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static class Reach
        {
            static void Prefix(Attack __instance)
            {
                if (__instance?.m_character == Player.m_localPlayer)
                {
                    swinging = true;
                    touched.Clear();
                }
            }

            static void Postfix(Attack __instance)
            {
                Player me = __instance?.m_character as Player;
                if (me == null || me != Player.m_localPlayer || __instance.m_weapon == null) return;
                try
                {
                    foreach (CreatedTarget c in new List<CreatedTarget>(CreatedTargets.All))
                    {
                        if (c == null || c.Kind != CreatedKind.Bell || touched.Contains(c)
                            || !Landed(c) || c.Body == null) continue;
                        Vector3 to = c.transform.position - me.transform.position; to.y = 0f;
                        // The reach is the attack range plus 1.1 m of slack. A dot product of at
                        // least 0.3 keeps only bells within about 72° of the player's facing.
                        if (to.magnitude > __instance.m_attackRange + ReachSlack
                            || Vector3.Dot(to.normalized, me.transform.forward) < 0.3f) continue;
                        // The hit point is 1.6 m up and 1.1 m back toward the player, which places
                        // it on the near face of the bell.
                        Vector3 at = c.transform.position + Vector3.up * 1.6f - to.normalized * 1.1f;
                        c.Body.Damage(HitBuilder.Make(__instance, null, at, to, 1f, HitTag.None));
                        ReachRings++;
                    }
                }
                catch (Exception e) { Guard.Report("звон колокола", e); }
            }

            /// <summary>
            /// A Finalizer runs even when DoMeleeAttack throws, so swinging never stays set after
            /// the swing.
            /// </summary>
            static void Finalizer()
            {
                swinging = false;
                touched.Clear();
            }
        }
    }
}
