using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Spore clouds. They are created where the local player's strikes and shots touch the world
    /// while in combat. They poison hostile creatures around them and burst when destroyed.
    /// </summary>
    /// <remarks>
    /// A melee swing sets the cloud at the nearest point the weapon hit that is neither a creature
    /// nor a created target. If the weapon hit no such point, the cloud goes on the floor under the
    /// slam. That floor is searched down to m_attackHeight, which the attack already carries.
    /// </remarks>
    public static class Spores
    {
        /// <summary>
        /// Holds the frame of the last cloud, so one frame never creates two clouds even when
        /// several shots and swings land in it.
        /// </summary>
        private static int lastTouchFrame;
        /// <summary>
        /// Keyed by cloud. Burst drops its own entry, and a world shutdown clears the whole table.
        /// </summary>
        private static readonly Dictionary<CreatedTarget, float> lastPuff = new Dictionary<CreatedTarget, float>();
        /// <summary>
        /// Scratch list that Tick and Burst share. Each clears it before filling it, so neither may
        /// call the other while walking it.
        /// </summary>
        private static readonly List<Character> near = new List<Character>();
        private static readonly List<Character> foes = new List<Character>();

        /// <summary>
        /// Reads a stat for the player a created target belongs to. For the local player this is
        /// the cached StatSet. Anyone else goes through the defining readers.
        /// </summary>
        internal static float Read(Player creator, Stat stat, Subject chip)
        {
            if (creator == null) return 0f;
            if (creator == Player.m_localPlayer)
            {
                StatSet local = Progress.Current?.Stats;
                return local == null ? 0f : chip == Subject.None ? local.Get(stat) : local.Get(stat, Subjects.Of(chip).Slotted());
            }
            return chip == Subject.None ? ElementalBonuses.Read(creator, stat) : ElementalBonuses.Read(creator, stat, chip);
        }

        internal static bool Has(Player creator, Stat flag) => Read(creator, flag, Subject.None) > 0f;

        /// <summary>
        /// Stores a share of the hit's elemental and slash damage on the cloud. The stored amounts
        /// are added to the cloud's burst.
        /// </summary>
        public static void Anchor(CreatedTarget c, HitData hit)
        {
            float share = Tunables.Of("spore.anchor-share");
            HitData.DamageTypes d = hit.m_damage;
            if (d.m_fire > 0f) c.Anchor(Subject.Burning, d.m_fire * share);
            if (d.m_frost > 0f) c.Anchor(Subject.Chill, d.m_frost * share);
            if (d.m_lightning > 0f) c.Anchor(Subject.Shock, d.m_lightning * share);
            if (d.m_poison > 0f) c.Anchor(Subject.Poisoning, d.m_poison * share);
            if (d.m_slash > 0f) c.Anchor(Subject.Bleeding, d.m_slash * share);
        }

        /// <summary>Contact poison to hostile creatures inside the cloud, at most once per tick interval.</summary>
        public static void Tick(CreatedTarget c)
        {
            // With no entry yet the cloud puffs at once. After that it waits a full "spore.tick"
            // interval from its last puff.
            if (lastPuff.TryGetValue(c, out float at) && Time.time - at < Tunables.Of("spore.tick")) return;
            lastPuff[c] = Time.time;
            Player creator = c.Creator;
            float poison = c.Power * Tunables.Of("spore.presence");
            near.Clear();
            AreaReach.InRange(c.transform.position, c.Radius, near);
            bool any = false;
            foreach (Character e in near)
            {
                // With a live creator, the creator's hostility test decides. With no creator
                // found, any untamed creature that has an AI counts as a foe.
                if (creator != null ? !HitBuilder.Hostile(creator, e) : e.GetBaseAI() == null || e.IsTamed()) continue;
                HitData hit = Burst(e, creator, c.transform.position);
                hit.m_damage.m_poison = poison;
                Send(e, hit);
                any = true;
            }
            if (any) WaveFx.Play(WaveFx.Cue.SporeBorn, c.transform.position + Vector3.up * 0.4f, Vector3.up, 0.4f);
        }

        /// <summary>
        /// Detonation: a burst around the cloud. With the relay stat, it also bursts the same
        /// owner's other clouds in reach. `chain` is shared across one explosion's relays, so no
        /// cloud bursts twice.
        /// </summary>
        public static void Burst(CreatedTarget c, HitData by, HashSet<CreatedTarget> chain)
        {
            chain = chain ?? new HashSet<CreatedTarget>();
            // A cloud already in the chain has burst in this explosion. Returning here ends relay
            // loops between clouds that reach each other.
            if (!chain.Add(c)) return;
            // The cloud is about to go, so its tick time is dropped now and does not linger in the
            // table.
            lastPuff.Remove(c);
            Player creator = c.Creator;
            Vector3 at = c.transform.position;
            float radius = c.Radius * Tunables.Of("spore.burst-radius");
            WaveFx.Area(WaveFx.Cue.SporeBurst, at + Vector3.up * 0.4f, Vector3.up, radius);
            near.Clear();
            AreaReach.InRange(at, radius, near);
            foreach (Character e in near)
            {
                if (creator != null ? !HitBuilder.Hostile(creator, e) : e.GetBaseAI() == null || e.IsTamed()) continue;
                HitData hit = Burst(e, creator, at);
                // Poison is the cloud's own power times both tunables, plus whatever poison was
                // stored. The other elements come only from stored shares and are zero when
                // nothing was stored.
                hit.m_damage.m_poison = c.Power * Tunables.Of("spore.poison") * Tunables.Of("spore.ailment-damage") + c.Anchored(Subject.Poisoning);
                hit.m_damage.m_fire = c.Anchored(Subject.Burning);
                hit.m_damage.m_frost = c.Anchored(Subject.Chill);
                hit.m_damage.m_lightning = c.Anchored(Subject.Shock);
                hit.m_damage.m_slash = c.Anchored(Subject.Bleeding);
                Send(e, hit);
            }
            if (creator != null && Has(creator, Stat.SporeRelay))
            {
                float relay = radius * Tunables.Of("spore.relay-radius");
                // Copied: bursting a cloud destroys it, which changes the list being walked.
                foreach (CreatedTarget other in new List<CreatedTarget>(CreatedTargets.All))
                {
                    // Only spores of the same owner that have not burst yet are relayed. Checking
                    // the chain here also skips clouds that an earlier relay destroyed.
                    if (other == null || other == c || other.Kind != CreatedKind.Spore || chain.Contains(other) || other.Owner != c.Owner) continue;
                    if ((other.transform.position - at).sqrMagnitude > relay * relay) continue;
                    // Only this client's own copies are burst and destroyed. Clouds owned by other
                    // clients stay as they are.
                    if (other.View == null || !other.View.IsOwner()) continue;
                    // The relayed burst passes no hit, and it shares the chain so its own relays
                    // skip clouds already done.
                    Burst(other, null, chain);
                    CreatedTargets.Silence(other);
                    ZNetScene.instance?.Destroy(other.gameObject);
                }
            }
        }

        /// <summary>The common hit a created burst deals to one creature.</summary>
        private static HitData Burst(Character e, Player creator, Vector3 at)
        {
            HitData hit = new HitData
            {
                m_point = e.GetCenterPoint(),
                m_dir = (e.transform.position - at).normalized,
                m_hitType = HitData.HitType.PlayerHit,
                m_pushForce = 0f, m_staggerMultiplier = 0.5f,
                m_dodgeable = false, m_blockable = false
            };
            if (creator != null) hit.SetAttacker(creator);
            CriticalHits.NoCrit(hit);
            return hit;
        }

        /// <summary>Every created hit is tagged as such while it is dealt, and the tag is popped in a finally.</summary>
        private static void Send(Character e, HitData hit)
        {
            // The tag set here makes Touch refuse new clouds and Crystals.Grow refuse crystals
            // while this damage is dealt, so a cloud's hits cannot spawn more objects.
            HitTag was = HitContext.Derive(HitTag.Spore | HitTag.Created);
            try { e.Damage(hit); }
            finally { HitContext.Pop(was); }
        }

        /// <summary>Projectile impact by the local player on anything but water.</summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        private static class Shot
        {
            private static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
            {
                // Only the local player's projectiles that really hit something count. Water and
                // hits without a collider are ignored.
                if (water || collider == null || __instance.m_owner != Player.m_localPlayer || !__instance.m_didHit) return;
                Touch(hitPoint, collider);
            }
        }

        /// <summary>The local player's melee swing: the nearest point the weapon hit, or the floor under the slam.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoMeleeAttack))]
        private static class Swing
        {
            private static bool mine;
            private static bool met;
            private static Vector3 point;
            private static Collider what;
            private static float nearest;

            /// <summary>
            /// Resets the nearest-point search for each swing. A float.MaxValue start lets the
            /// first valid point always win.
            /// </summary>
            private static void Prefix(Attack __instance) { mine = __instance.m_character == Player.m_localPlayer; met = false; nearest = float.MaxValue; what = null; }

            private static void Postfix(Attack __instance)
            {
                // Clearing mine at once stops AddHitPoint calls made after this swing from moving
                // the point.
                if (!mine) return;
                mine = false;
                // A swing that struck anything with a blast leaves no spores.
                foreach (Character struck in Blasts.Struck) return;
                if (met) { Touch(point, what); return; }
                Vector3 tip = Slams.SlamPoint(__instance);
                // The search reaches m_attackHeight + 2 below the slam point. If no floor is found
                // the tip comes back unchanged and no cloud is made.
                Vector3 under = Floor.Under(tip, 0.5f, __instance.m_attackHeight + 2f);
                if (under != tip) Touch(under, null);
            }

            /// <summary>
            /// Clears mine even when DoMeleeAttack throws, so a failed swing cannot leak into later
            /// hit points.
            /// </summary>
            private static void Finalizer() { mine = false; }

            /// <summary>
            /// Keeps the nearest hit point of the local player's swing. Creatures and created
            /// targets are skipped.
            /// </summary>
            [HarmonyPatch(typeof(Attack), nameof(Attack.AddHitPoint))]
            private static class Point
            {
                private static void Prefix(GameObject go, Collider collider, Vector3 point, float distance)
                {
                    // Keeps only strictly nearer points, so when two distances tie the first one
                    // stays.
                    if (!mine || go == null || distance >= nearest) return;
                    if (go.GetComponent<Character>() != null || go.GetComponentInParent<CreatedTarget>() != null) return;
                    nearest = distance; met = true;
                    Swing.point = point; what = collider;
                }
            }
        }

        /// <summary>Area attacks touch at their slam point.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.DoAreaAttack))]
        private static class Slam
        {
            private static void Postfix(Attack __instance)
            {
                if (__instance.m_character == Player.m_localPlayer) Touch(Slams.SlamPoint(__instance), null);
            }
        }

        /// <summary>Tick times belong to one world and are dropped when it shuts down.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ExitWorld { private static void Prefix() => lastPuff.Clear(); }

        /// <summary>
        /// Creates a spore cloud at the touched point. This needs the node and combat, and happens
        /// at most once per frame.
        /// </summary>
        public static void Touch(Vector3 at, Collider col)
        {
            Player p = Player.m_localPlayer;
            StatSet me = Progress.Current?.Stats;
            if (p == null || me == null || !me.Has(Stat.SporeOnImpact)) return;
            // Created hits never create clouds, which stops one burst from setting off another.
            if ((HitContext.Current & (HitTag.Spore | HitTag.Created)) != 0) return;
            // Never standing on a creature, or on another created target.
            if (col != null && (col.GetComponentInParent<Character>() != null || col.GetComponentInParent<CreatedTarget>() != null)) return;
            // Checked before InCombat, so a frame that already made a cloud skips the enemy scan.
            if (lastTouchFrame == Time.frameCount) return;
            if (!InCombat(p)) return;
            lastTouchFrame = Time.frameCount;
            // The player's own poison damage bonus scales the power.
            float dmg = CreatedTargets.BasePower(at) * Mathf.Max(0f, 1f + Read(p, Stat.DamagePct, Subject.Poison));
            CreatedTargets.Create(CreatedKind.Spore, Ground(at), dmg, null);
        }

        /// <summary>The floor under a touch point.</summary>
        private static Vector3 Ground(Vector3 at) => Floor.Under(at, 0.5f, 1.5f);

        /// <summary>A living enemy within 25 m that is inside 12 m or alerted.</summary>
        internal static bool InCombat(Player p)
        {
            if (p == null) return false;
            foes.Clear();
            Character.GetCharactersInRange(p.transform.position, 25f, foes);
            foreach (Character e in foes)
            {
                if (e == null || e == p || e.IsDead() || e.IsPlayer() || e.IsTamed()) continue;
                if (!BaseAI.IsEnemy(p, e)) continue;
                BaseAI ai = e.GetBaseAI();
                // Both sides are squared to avoid a square root. 144 is 12 m squared.
                if ((e.transform.position - p.transform.position).sqrMagnitude <= 12f * 12f || (ai != null && ai.IsAlerted()))
                {
                    // The shared list is emptied on every way out so it holds no creatures between
                    // calls.
                    foes.Clear();
                    return true;
                }
            }
            foes.Clear();
            return false;
        }
    }
}
