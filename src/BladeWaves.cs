/*
 * Rolls a chance on each eligible melee swing by the local player and, on success, launches a wave
 * that moves forward over later frames. The attack-trigger postfix calls Roll, which calls Launch.
 * Launch builds one damage packet, folds it into a single damage type and stores it in a Flight.
 * The Player.Update postfix calls Step on every flight: the wave follows the ground, is cut short
 * by solid geometry and passes each hostile creature once to Meet. Static counters and Last*
 * fields keep diagnostics, and world shutdown clears the flights and the roll memory.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    public static class BladeWaves {
        /// <summary>
        /// Checked by Blood: with this gem technique active, a sword's wave keeps only physical
        /// damage and always uses the Blood look.
        /// </summary>
        public const string BloodGem = "tech-red-crescent";
        public enum Look { Physical, Fire, Frost, Lightning, Poison, Spirit, Blood }

        /// <summary>
        /// Null when there is no current progress; Chance then returns zero, and size and speed are
        /// not scaled.
        /// </summary>
        static StatSet S => Progress.Current?.Stats;

        public static int Launched, Hits;
        public static Look LastLook;
        public static float LastHalf, LastSpeed, LastSource, LastPacket;
        public static HitData.DamageTypes LastTypes;
        /// <summary>
        /// Counts hits per creature across all waves; entries build up until world shutdown.
        /// </summary>
        public static readonly Dictionary<Character, int> HitsOn = new Dictionary<Character, int>();
        /// <summary>
        /// -1 means no wave has hit anything since the last launch.
        /// </summary>
        public static float LastFirstHitAfter = -1f;
        public static string LastEnd = "";

        public static bool WaveWeapon(WeaponKind k) => k == WeaponKind.Swords || k == WeaponKind.Polearms || k == WeaponKind.Spears || k == WeaponKind.Knives;

        /// <summary>
        /// Waves come only from the local player's non-projectile melee sword, polearm, spear or
        /// knife swings, never from slams, cyclones or staff melee. Any hit context carrying a
        /// derived-hit tag, including Wave, blocks a wave, so waves cannot chain off other waves.
        /// </summary>
        internal static bool Eligible(Attack a) {
            if (a == null || a.m_character == null || a.m_character != Player.m_localPlayer || a.m_weapon == null) return false;
            if (a.m_attackType == Attack.AttackType.Projectile || a.m_attackProjectile != null) return false;
            var p = WeaponAffixes.For(a);
            if (!WaveWeapon(p.Kind) || p.Combat != CombatCategory.Melee) return false;
            if (Slams.IsSlam(a) || Cyclone.Is(a) || StaffMelee.Is(a)) return false;
            return (HitContext.Current & (HitTag.Aftershock | HitTag.StrikeCopy | HitTag.Spore | HitTag.Created | HitTag.Transferred | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral | HitTag.Resonance | HitTag.Gem | HitTag.Wave)) == 0;
        }

        public static Subjects Scope(Attack a) => HitContext.Of(WeaponAffixes.For(a), HitSource.Attack, SecondaryAttacks.Secondary(a), false, ChargedAttacks.Current != null, HitTag.Wave);

        /// <summary>
        /// Clamped to 0..1, so a summed stat of 1.3 fires on every swing.
        /// </summary>
        public static float Chance(Attack a, StatSet s) => s == null || a == null ? 0f : Mathf.Clamp01(s.Get(Stat.BladeWaveChance, Scope(a)));

        /// <summary>
        /// Remembers the last rolled attack, so repeated triggers under the same nonzero attack id
        /// roll only once; id 0 rolls on every trigger.
        /// </summary>
        static int rolledId;
        static Attack rolledAttack;

        static void Roll(Attack a) {
            if (!Eligible(a)) return;
            var attackId = Series.CurrentAttack;
            if (attackId != 0 && attackId == rolledId && a == rolledAttack) return;
            rolledId = attackId;
            rolledAttack = a;
            var s = S;
            float chance = Chance(a, s);
            // A chance of 1 skips the random draw; with 0.25, the wave fires only when
            // Random.value is below 0.25.
            if (chance <= 0f || (chance < 1f && UnityEngine.Random.value >= chance)) return;
            Launch(a, s, attackId);
        }

        static float SizeOf(Attack a, StatSet s, WeaponProfile p) {
            // Base size comes from the knife tunable for knives, the two-handed tunable for
            // two-handed weapons and polearms, and is otherwise 1. Area growth is (1 + AreaPct)
            // times its multiplier, floored at 0.1: AreaPct 0.2 with multiplier 1.5 gives a base
            // of 1 a size of 1.8.
            float baseSize = p.Kind == WeaponKind.Knives ? Tunables.Of("wave.knife") : ((WeaponAffixes.StatGroups(p) & WeaponGroup.TwoHanded) != 0 || p.Kind == WeaponKind.Polearms ? Tunables.Of("wave.two-handed") : 1f);
            var pool = Scope(a).Require(Subject.Wave, Subject.None);
            float grow = s == null ? 1f : Mathf.Max(0.1f, (1f + s.Get(Stat.AreaPct, pool)) * s.MulOf(Stat.AreaPct, pool));
            return Mathf.Max(0.05f, baseSize) * grow;
        }

        /// <summary>
        /// Uses the same growth pattern as SizeOf, but with projectile speed stats; the result
        /// never drops below 1 per second.
        /// </summary>
        static float SpeedOf(Attack a, StatSet s) {
            var pool = Scope(a).Require(Subject.Wave, Subject.None);
            float grow = s == null ? 1f : Mathf.Max(0.1f, (1f + s.Get(Stat.ProjectileSpeedPct, pool)) * s.MulOf(Stat.ProjectileSpeedPct, pool));
            return Mathf.Max(1f, Tunables.Of("wave.speed") * grow);
        }

        /// <summary>
        /// At is the launch point and Dir a flat unit vector. Travelled is the distance already
        /// covered, Y the current height and Born the launch time. Hit ends the flight, and Seen
        /// keeps each creature to one hit.
        /// </summary>
        sealed class Flight {
            public Vector3 At;
            public Vector3 Dir;
            public float Y;
            public float Travelled;
            public float Range;
            public float Speed;
            public float Half;
            public float HalfHeight;
            public float Born;
            public bool Hit;
            public CriticalHits.Relay Packet;
            public readonly HashSet<Character> Seen = new HashSet<Character>();
            public Look Look;
            public int AttackId;
        }

        static readonly List<Flight> flights = new List<Flight>();
        /// <summary>
        /// The wave's height above the ground, used at launch and when following the ground.
        /// </summary>
        const float Lift = 1.1f;

        static void Launch(Attack a, StatSet s, int attackId) {
            if (!(a.m_character is Player p)) return;
            var weapon = WeaponAffixes.For(a);
            var dir = p.GetLookDir();
            dir.y = 0f;
            // Looking straight up or down leaves almost no flat component, so the body's forward
            // direction is used instead.
            if (dir.sqrMagnitude < 1e-4f) { dir = p.transform.forward; dir.y = 0f; }
            dir.Normalize();
            float size = SizeOf(a, s, weapon);
            var at = p.transform.position + dir * 0.6f;
            HitData source;
            // The hit is built under an empty tag context so the outer tags do not carry into it;
            // the finally block always restores the context.
            var layered = HitContext.Replace(HitTag.None);
            try { source = HitBuilder.Make(a, null, at + Vector3.up * Lift, dir, 1f, HitTag.Wave); }
            finally { HitContext.Pop(layered); }
            // Damage, including the critical roll, is computed once at launch and scaled by the
            // wave damage tunable; every target receives this same packet.
            var pass = CriticalHits.Pass(source, s, Mathf.Max(0f, Tunables.Of("wave.damage")), HitTag.Wave, false);
            if (pass == null) return;
            var look = Collapse(ref pass.Damage, Blood(a));
            // Half-width is floored at 0.2 and the range at 0.5.
            var f = new Flight { At = at, Dir = dir, Y = at.y + Lift, Range = Mathf.Max(0.5f, Tunables.Of("wave.range")), Speed = SpeedOf(a, s), Half = Mathf.Max(0.2f, Tunables.Of("wave.width") * 0.5f * size), HalfHeight = 0.6f * size, Born = Time.time, Packet = pass, Look = look, AttackId = attackId };
            flights.Add(f);
            Launched++;
            LastLook = look; LastHalf = f.Half; LastSpeed = f.Speed; LastTypes = pass.Damage; LastSource = source.m_damage.GetTotalDamage(); LastPacket = pass.Damage.GetTotalDamage();
            LastFirstHitAfter = -1f;
            Link.Count("mech.blade-wave", 1);
            // Vertical swings send the visual rotated by 90 degrees.
            float into = a.m_attackType == Attack.AttackType.Vertical ? 90f : 0f;
            BladeWaveLook.Send(new Vector3(at.x, f.Y, at.z), dir, into, look, f.Half, f.HalfHeight, f.Speed, f.Range);
            // The cue is offset by the Look index, so the cue order must match the Look enum
            // order.
            WaveFx.Play(WaveFx.Cue.WaveLaunch00 + (int)look, p.GetCenterPoint(), dir, 0.6f);
        }

        public static bool Blood(Attack a) => WeaponAffixes.For(a).Kind == WeaponKind.Swords && Gems.GemTechniques.On(BloodGem);

        /// <summary>
        /// Builds the hit a wave would deal without launching one. The given blow runs under the
        /// Wave tag and its damage is scaled and collapsed like a real wave's. Returns null, with
        /// chance set to zero or the rolled value, when the swing is ineligible or the chance is
        /// zero.
        /// </summary>
        public static HitData DryWave(Attack swung, StatSet s, Func<HitData> blow, out float chance) {
            chance = 0f;
            if (swung == null || s == null || !Eligible(swung)) return null;
            chance = Chance(swung, s);
            if (chance <= 0f) return null;
            var node = HitContext.Replace(HitTag.Wave);
            HitData hit;
            try { hit = blow(); } finally { HitContext.Pop(node); }
            if (hit == null) return null;
            hit.m_damage.Modify(Mathf.Max(0f, Tunables.Of("wave.damage")));
            Collapse(ref hit.m_damage, Blood(swung));
            return hit;
        }

        static readonly DmgType[] order = { DmgType.Blunt, DmgType.Slash, DmgType.Pierce, DmgType.Fire, DmgType.Frost, DmgType.Lightning, DmgType.Poison, DmgType.Spirit };

        /// <summary>
        /// Chop and pickaxe damage are dropped. Generic damage and every positive typed value are
        /// summed onto the single largest type. Slash 10, fire 15 and generic 5 become 30 fire with
        /// the Fire look. A strict margin keeps the earlier type on a tie, so physical types win
        /// ties with elements.
        /// </summary>
        public static Look Collapse(ref HitData.DamageTypes d, bool blood) {
            d.m_chop = 0f;
            d.m_pickaxe = 0f;
            float total = d.m_damage;
            var kind = blood ? DmgType.Slash : DmgType.Blunt;
            float best = -1f;
            foreach (var t in order) {
                float v = DamageModel.Get(ref d, t);
                total += Mathf.Max(0f, v);
                // In blood mode only physical types compete, and Slash is the fallback when none
                // is positive.
                if (blood && !DamageModel.IsPhysical(t)) continue;
                if (v > best + 1e-4f) { best = v; kind = t; }
            }
            if (blood && best <= 0f) kind = DmgType.Slash;
            var cleared = default(HitData.DamageTypes);
            DamageModel.Set(ref cleared, kind, total);
            d = cleared;
            if (blood) return Look.Blood;
            switch (kind) {
                case DmgType.Fire: return Look.Fire;
                case DmgType.Frost: return Look.Frost;
                case DmgType.Lightning: return Look.Lightning;
                case DmgType.Poison: return Look.Poison;
                case DmgType.Spirit: return Look.Spirit;
                default: return Look.Physical;
            }
        }

        static int solids;
        /// <summary>
        /// The mask is computed on first use and cached, with 0 meaning not yet computed.
        /// </summary>
        internal static int Solids => solids == 0 ? solids = LayerMask.GetMask("Default", "static_solid", "piece", "terrain") : solids;

        /// <summary>
        /// When no ground is found the height is kept. Otherwise the height moves toward ground
        /// plus Lift by at most half the step plus 0.01, so a 0.4 m step changes it by at most 0.21
        /// m.
        /// </summary>
        internal static float Follow(Vector3 at, float y, float step) {
            at.y = y;
            float ground;
            if (!Floor.Ground(at, out ground, 2f, 6f)) return y;
            return Mathf.MoveTowards(y, ground + Lift, 0.5f * step + 0.01f);
        }

        /// <summary>
        /// Returns the distance to the first solid hit, ignoring triggers, or -1 when the path is
        /// clear; it also records the blocker's name for LastEnd.
        /// </summary>
        internal static float Blocked(Vector3 from, Vector3 dir, float len) {
            RaycastHit hit;
            if (len <= 0.001f || !Physics.Raycast(from, dir, out hit, len, Solids, QueryTriggerInteraction.Ignore)) return -1f;
            blocker = hit.collider != null ? hit.collider.name + " (" + LayerMask.LayerToName(hit.collider.gameObject.layer) + ")" : "?";
            return hit.distance;
        }

        static string blocker = "";

        /// <summary>
        /// A reused buffer, cleared before and after each search.
        /// </summary>
        static readonly List<Character> near = new List<Character>();

        static void Step(Player me, Flight f) {
            // Reach is elapsed time times speed, capped at range, so frame rate does not change
            // the distance covered; each call handles only the segment added since the last step.
            float reach = Mathf.Min(f.Range, (Time.time - f.Born) * f.Speed);
            float delta = reach - f.Travelled;
            if (delta <= 0f) return;
            var from = f.At + f.Dir * f.Travelled;
            from.y = f.Y;
            float floor = Follow(f.At + f.Dir * reach, f.Y, delta);
            var to = f.At + f.Dir * reach;
            to.y = floor;
            var step = to - from;
            float walk = step.magnitude;
            float wall = Blocked(from, step / Mathf.Max(0.001f, walk), walk);
            if (wall >= 0f) {
                // A wall shortens the step by the fraction hit: a wall at 0.5 m on a 2 m segment
                // keeps a quarter of delta.
                reach = f.Travelled + delta * (wall / Mathf.Max(0.001f, walk));
                delta = reach - f.Travelled;
                to = from + step * (wall / Mathf.Max(0.001f, walk));
                f.Hit = true;
                LastEnd = "stopped by " + blocker + " at " + reach.ToString("0.0") + " m";
            } else if (reach >= f.Range - 0.001f) { LastEnd = "range " + f.Range.ToString("0.0") + " m"; }

            near.Clear();
            // Searches a sphere around the segment's midpoint, wide enough for half the segment,
            // the half-width and a 2 m margin.
            Character.GetCharactersInRange((from + to) * 0.5f, delta * 0.5f + f.Half + 2f, near);
            foreach (Character c in near) {
                if (c == null || f.Seen.Contains(c) || !HitBuilder.Hostile(me, c)) continue;
                var p = c.GetCenterPoint();
                var rel = new Vector3(p.x - from.x, 0f, p.z - from.z);
                float along = Vector3.Dot(rel, f.Dir);
                float radius = c.GetRadius();
                // The creature's flat offset must lie along the segment, widened by its radius,
                // and within Half plus its radius to the side.
                if (along < -radius || along > delta + radius) continue;
                if ((rel - f.Dir * along).magnitude > f.Half + radius) continue;
                float y = Mathf.Lerp(from.y, to.y, Mathf.Clamp01(along / Mathf.Max(0.001f, delta)));
                // The wave's height at that point must fall between the creature's feet and its
                // top, each widened by HalfHeight.
                if (y < c.transform.position.y - f.HalfHeight || y > c.GetTopPoint().y + f.HalfHeight) continue;
                // The creature is marked before Meet, so a hit that throws still will not repeat.
                f.Seen.Add(c);
                try { Meet(me, c, f); } catch (Exception e) { Guard.Report("blade wave", e); }
            }
            near.Clear();

            f.Travelled = reach;
            f.Y = to.y;
            // A wall stop plays the vanish effect matching the wave's look at the stop point.
            if (f.Hit) WaveFx.Play(WaveFx.Cue.WaveVanishPhysical + (int)f.Look, to, f.Dir, 0.6f);
        }

        static void Meet(Player me, Character c, Flight f) {
            var packet = f.Packet;
            var hit = new HitData();
            hit.m_damage = packet.Damage;
            // The hit point is pulled back along the wave's direction by the creature's radius, at
            // most 0.6 m.
            hit.m_point = c.GetCenterPoint() - f.Dir * Mathf.Min(c.GetRadius(), 0.6f);
            hit.m_dir = f.Dir;
            hit.m_hitType = HitData.HitType.PlayerHit;
            hit.m_dodgeable = true;
            hit.m_blockable = true;
            hit.m_ranged = false;
            hit.m_pushForce = packet.Push;
            hit.m_backstabBonus = 1f;
            hit.m_staggerMultiplier = packet.Stagger;
            hit.m_skill = packet.Skill;
            // Wave hits raise no skill.
            hit.m_skillRaiseAmount = 0f;
            hit.m_skillLevel = packet.SkillLevel;
            hit.m_toolTier = packet.ToolTier;
            hit.m_itemLevel = packet.ItemLevel;
            hit.m_itemWorldLevel = packet.WorldLevel;
            hit.SetAttacker(me);
            hit.m_hitCollider = c.GetComponentInChildren<Collider>();
            CriticalHits.Stamp(packet, hit, c);
            Hits++;
            int on;
            HitsOn[c] = HitsOn.TryGetValue(c, out on) ? on + 1 : 1;
            if (LastFirstHitAfter < 0f) LastFirstHitAfter = Time.time - f.Born;
            WaveFx.Play(WaveFx.Cue.StrikePhysical + (int)f.Look, hit.m_point, f.Dir, 0.5f);
            // Delivery runs with an empty tag context and the launching attack's id as the action
            // override; both are restored even if delivery throws.
            var node = HitContext.Replace(HitTag.None);
            int action = HitContext.ActionOverride;
            HitContext.ActionOverride = f.AttackId;
            try { HitBuilder.Deliver(c, hit, packet.Tags); } finally { HitContext.Pop(node); HitContext.ActionOverride = action; }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class Trigger {
            /// <summary>
            /// Low priority places this after other trigger postfixes.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Attack __instance) { try { Roll(__instance); } catch (Exception e) { Guard.Report("blade wave", e); } }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        static class Tick {
            static void Postfix(Player __instance) {
                // Only the local player advances flights. Death drops all of them.
                if (__instance != Player.m_localPlayer || flights.Count == 0) return;
                if (__instance.IsDead()) { flights.Clear(); return; }
                // Iterates backwards so that finished flights can be removed in place. A flight
                // that throws is marked hit and removed.
                for (int i = flights.Count - 1; i >= 0; --i) {
                    var f = flights[i];
                    try { Step(__instance, f); } catch (Exception e) { Guard.Report("blade wave", e); f.Hit = true; }
                    if (f.Hit || f.Travelled >= f.Range - 0.001f) flights.RemoveAt(i);
                }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class ExitWorld {
            /// <summary>
            /// Clears flights, per-creature counts and the roll memory, so nothing carries over
            /// into the next world.
            /// </summary>
            static void Prefix() { flights.Clear(); HitsOn.Clear(); rolledAttack = null; rolledId = 0; }
        }
    }
}
