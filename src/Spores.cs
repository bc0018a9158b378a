/*
 * Turns the local player's impacts into poison spores and runs each spore's life. Projectile hits,
 * melee swings that meet only ground, and area slams all lead to Touch, which creates a spore when
 * the player has the impact stat and is in combat. While a spore lives, its owner's update calls
 * Tick, which poisons nearby hostile characters no more than once per "spore.tick" seconds. Anchor
 * stores shares of a hit's elemental damage on the spore, and Burst releases poison plus those
 * stored amounts when it dies, chaining to nearby spores of the same owner when the relay stat is
 * set. Hits sent from spores carry a HitContext tag that stops them from seeding new spores.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;


namespace PassiveTree
{
    /// <summary>
    /// A swing that whiffs still puffs. The cooldown is on the puff, not on the swing.
    /// </summary>
    public static class Spores
    {
        /// <summary>
        /// The frame in which Touch last created a spore; a second Touch in the same frame returns
        /// early.
        /// </summary>
        static int lastTouchFrame;
        /// <summary>
        /// The time of each spore's last puff, keyed by the component. Burst removes the dying
        /// spore's entry, and leaving the world clears the whole map.
        /// </summary>
        static readonly Dictionary<CreatedTarget, float> lastPuff = new Dictionary<CreatedTarget, float>();
        /// <summary>
        /// Scratch list reused by Tick and Burst to avoid allocating; each caller clears it before
        /// AreaReach fills it.
        /// </summary>
        static readonly List<Character> near = new List<Character>();
        /// <summary>
        /// Scratch list for InCombat, left empty on every return.
        /// </summary>
        static readonly List<Character> foes = new List<Character>();

        /// <summary>
        /// A null creator yields 0. With Subject.None the plain stat is read; any other subject
        /// reads the stat qualified by that subject.
        /// </summary>
        internal static float Read(Player creator, Stat stat, Subject chip)
        {
            if (creator == null) return 0;
            // The local player reads its own stats; a remote creator's come from the network.
            if (creator == Player.m_localPlayer)
                return Progress.Current?.Stats is StatSet l ? (chip != Subject.None ? l.Get(stat, Subjects.Of(chip).Slotted()) : l.Get(stat)) : 0f;
            // Other players' stats are read through ElementalBonuses, because the local StatSet
            // holds only the local player's progress.
            return chip != Subject.None ? ElementalBonuses.Read(creator, stat, chip) : ElementalBonuses.Read(creator, stat);
        }
        /// <summary>
        /// A flag stat counts as set when its value is positive, so 0 or a negative value means
        /// off.
        /// </summary>
        internal static bool Has(Player creator, Stat flag) => Read(creator, flag, Subject.None) > 0;

        /// <summary>
        /// Folds a share of a hit's elemental damage into the spore's death bloom.
        /// </summary>
        public static void Anchor(CreatedTarget c, HitData hit)
        {
            // Each positive damage type is scaled by the share and added to the matching ailment;
            // for example, with a share of 0.5 a hit with 40 fire adds 20 Burning. Slash feeds
            // Bleeding, and blunt and pierce are not stored. CreatedTarget.Anchor ignores calls
            // unless this client owns the spore.
            float share = Tunables.Of("spore.anchor-share");
            HitData.DamageTypes t = hit.m_damage;
            if (t.m_fire > 0) c.Anchor(Subject.Burning, t.m_fire * share);
            if (t.m_frost > 0) c.Anchor(Subject.Chill, t.m_frost * share);
            if (t.m_lightning > 0) c.Anchor(Subject.Shock, t.m_lightning * share);
            if (t.m_poison > 0) c.Anchor(Subject.Poisoning, t.m_poison * share);
            if (t.m_slash > 0) c.Anchor(Subject.Bleeding, t.m_slash * share);
        }

        public static void Tick(CreatedTarget c)
        {
            // The first call for a spore finds no entry and puffs at once. Because Update only
            // calls this every 0.5 s, the real interval is whichever of the two is longer.
            if (lastPuff.TryGetValue(c, out float last) && Time.time - last < Tunables.Of("spore.tick")) return;
            lastPuff[c] = Time.time;

            Player creator = c.Creator;
            float dose = c.Power * Tunables.Of("spore.presence");
            near.Clear();
            AreaReach.InRange(c.transform.position, c.Radius, near);
            bool touched = false;

            foreach (Character e in near)
            {
                // When a creator resolves, the target must be hostile to them; when none does, any
                // character with an AI that is not tamed is hit.
                if (creator != null ? !HitBuilder.Hostile(creator, e) : (e.GetBaseAI() == null || e.IsTamed())) continue;
                HitData hit = Burst(e, creator, c.transform.position);
                hit.m_damage.m_poison = dose;
                Send(e, hit);
                touched = true;
            }

            // The puff effect plays once per tick, and only if at least one character was
            // poisoned.
            if (touched) WaveFx.Play(WaveFx.Cue.SporeBorn, c.transform.position + Vector3.up * 0.4f, Vector3.up, 0.4f);
        }

        /// <summary>
        /// The death bloom. A chain-relayed spore never pops twice in one burst.
        /// </summary>
        public static void Burst(CreatedTarget c, HitData by, HashSet<CreatedTarget> chain = null)
        {
            chain = chain ?? new HashSet<CreatedTarget>();
            // Add fails when the spore is already in the chain, so a relay that loops back ends
            // here instead of recursing again.
            if (!chain.Add(c)) return;
            lastPuff.Remove(c);

            Player creator = c.Creator;
            Vector3 pos = c.transform.position;
            // The bloom reaches further than the puff: Radius times the "spore.burst-radius"
            // factor.
            float radius = c.Radius * Tunables.Of("spore.burst-radius");
            WaveFx.Area(WaveFx.Cue.SporeBurst, pos + Vector3.up * 0.4f, Vector3.up, radius);

            near.Clear();
            AreaReach.InRange(pos, radius, near);
            foreach (Character e in near)
            {
                if (creator != null ? !HitBuilder.Hostile(creator, e) : (e.GetBaseAI() == null || e.IsTamed())) continue;
                HitData hit = Burst(e, creator, pos);
                // Poison is the base bloom plus the anchored poison, while the other types are
                // purely what was anchored. For example, power 10, poison factor 2, ailment factor
                // 1.5 and 5 anchored poison give 10·2·1.5 + 5 = 35.
                hit.m_damage.m_poison = c.Power * Tunables.Of("spore.poison") * Tunables.Of("spore.ailment-damage") + c.Anchored(Subject.Poisoning);
                hit.m_damage.m_fire = c.Anchored(Subject.Burning);
                hit.m_damage.m_frost = c.Anchored(Subject.Chill);
                hit.m_damage.m_lightning = c.Anchored(Subject.Shock);
                hit.m_damage.m_slash = c.Anchored(Subject.Bleeding);
                Send(e, hit);
            }

            // Relay: nearby spores of the same owner burst too, if this client owns them.
            if (creator == null || !Has(creator, Stat.SporeRelay)) return;
            // The relay distance is compared squared; for example, a burst radius of 5 and a
            // factor of 2 give 10 m, checked against 100.
            float linked = radius * Tunables.Of("spore.relay-radius");
            // This loops over a copy because the spores it destroys can change the live set while
            // it runs.
            foreach (CreatedTarget other in new List<CreatedTarget>(CreatedTargets.All))
            {
                if (other == null || other == c || other.Kind != CreatedKind.Spore || chain.Contains(other) || other.Owner != c.Owner) continue;
                if ((other.transform.position - pos).sqrMagnitude > linked * linked) continue;
                // Only spores this client owns are burst and destroyed here.
                if (other.View == null || !other.View.IsOwner()) continue;
                // The shared chain set is passed on, so every spore reached in this burst is
                // recorded and pops once.
                Burst(other, null, chain);
                CreatedTargets.Silence(other);
                ZNetScene.instance?.Destroy(other.gameObject);
            }
        }

        /// <summary>
        /// Builds the shared spore hit: it has no push, a 0.5 stagger multiplier, cannot be dodged,
        /// blocked or crit, and names an attacker only when there is a creator.
        /// </summary>
        static HitData Burst(Character e, Player creator, Vector3 at)
        {
            HitData hit = new HitData
            {
                m_point = e.GetCenterPoint(),
                m_dir = (e.transform.position - at).normalized,
                m_hitType = HitData.HitType.PlayerHit,
                m_pushForce = 0f,
                m_staggerMultiplier = 0.5f,
                m_dodgeable = false,
                m_blockable = false,
            };
            if (creator != null) hit.SetAttacker(creator);
            CriticalHits.NoCrit(hit);
            return hit;
        }

        static void Send(Character e, HitData hit)
        {
            // Tags the hit as Spore and Created while Damage runs; Pop in finally restores the
            // previous tag even if Damage throws, and Touch reads this tag to refuse seeding from
            // spore damage.
            HitTag prev = HitContext.Derive(HitTag.Spore | HitTag.Created);
            try { e.Damage(hit); } finally { HitContext.Pop(prev); }
        }

        /// <summary>
        /// An impact still seeds: no body had to take the blow, only the ground. At most one spore a frame,
        /// and only while the local player is in combat.
        /// </summary>
        public static void Touch(Vector3 at, Collider col)
        {
            Player p = Player.m_localPlayer;
            StatSet s = Progress.Current?.Stats;
            // This also returns while a spore or created-object hit is in progress, so its damage
            // cannot plant further spores.
            if (p == null || s == null || !s.Has(Stat.SporeOnImpact) || (HitContext.Current & (HitTag.Spore | HitTag.Created)) != 0) return;
            // A collider on a character or a created target means a body was struck, and only hits
            // on the world seed.
            if (col != null && (col.GetComponentInParent<Character>() != null || col.GetComponentInParent<CreatedTarget>() != null)) return;
            if (lastTouchFrame == Time.frameCount) return;
            if (!InCombat(p)) return;
            lastTouchFrame = Time.frameCount;
            // Poison damage percent scales the power, clamped at zero: −150 % gives max(0, −0.5) =
            // 0 power.
            float power = CreatedTargets.BasePower(at) * Mathf.Max(0f, 1f + Read(p, Stat.DamagePct, Subject.Poison));
            // The spore is created with a null creator.
            CreatedTargets.Create(CreatedKind.Spore, Ground(at), power, null);
        }

        static Vector3 Ground(Vector3 at) => Floor.Under(at, 0.5f, 1.5f);

        /// <summary>
        /// A hostile, untamed foe within 12m, or an alerted one within 25m.
        /// </summary>
        internal static bool InCombat(Player p)
        {
            if (p == null) return false;
            foes.Clear();
            // Searches 25 m once; the nearer 12 m case is tested below as a squared distance.
            Character.GetCharactersInRange(p.transform.position, 25f, foes);
            foreach (Character e in foes)
            {
                // Skips itself, the dead, players, tamed characters and anything BaseAI does not
                // count as an enemy of the player.
                if (e == null || e == p || e.IsDead() || e.IsPlayer() || e.IsTamed() || !BaseAI.IsEnemy(p, e)) continue;
                BaseAI ai = e.GetBaseAI();
                // 144 is 12 squared, so an enemy within 12 m counts even when unalerted; beyond
                // that, up to 25 m, it must be alerted.
                if ((e.transform.position - p.transform.position).sqrMagnitude <= 144f || (ai != null && ai.IsAlerted()))
                {
                    foes.Clear();
                    return true;
                }
            }
            foes.Clear();
            return false;
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class Shot
        {
            static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water)
            {
                // Only the local player's projectiles that report a hit on dry ground pass this
                // check; the collider then decides in Touch whether a body was hit.
                if (water || collider == null || __instance.m_owner != Player.m_localPlayer || !__instance.m_didHit) return;
                Spores.Touch(hitPoint, collider);
            }
        }

        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        static class Swing
        {
            /// <summary>
            /// Swing state shared within one melee attack: Prefix resets it, the nested AddHitPoint
            /// patch fills it while the rays are cast, and Postfix uses it.
            /// </summary>
            static bool mine;
            static bool met;
            static Vector3 point;
            static Collider what;
            static float nearest;

            static void Prefix(Attack __instance)
            {
                mine = __instance.m_character == Player.m_localPlayer;
                met = false;
                // Starting at float.MaxValue makes the first non-body hit point always win.
                nearest = float.MaxValue;
                what = null;
            }

            static void Postfix(Attack __instance)
            {
                if (!mine) return;
                mine = false;
                // A swing that struck a body seeds nothing.
                foreach (Character struck in Blasts.Struck) return;
                // A ray met the world, so the spore goes at the nearest such point, with its
                // collider.
                if (met)
                {
                    Spores.Touch(point, what);
                    return;
                }
                Vector3 slam = Slams.SlamPoint(__instance);
                // With no ray contact, the slam point is dropped to the ground within a reach
                // based on the attack height; when Floor.Under hands back the slam point
                // unchanged, nothing is seeded.
                Vector3 ground = Floor.Under(slam, 0.5f, __instance.m_attackHeight + 2f);
                if (ground != slam) Spores.Touch(ground, null);
            }

            static void Finalizer()
            {
                // Clears the flag even if the attack threw, so a later AddHitPoint outside this
                // swing is ignored.
                mine = false;
            }

            // The nearest non-body point the swing's rays met.
            [HarmonyPatch(typeof(Attack), "AddHitPoint")]
            static class Point
            {
                static void Prefix(GameObject go, Collider collider, Vector3 point, float distance)
                {
                    // Keeps only the shortest-distance point of the local player's current swing.
                    if (!Swing.mine || go == null || distance >= Swing.nearest) return;
                    // Body and created-target points are skipped, so they never become the seed
                    // point.
                    if (go.GetComponent<Character>() != null || go.GetComponentInParent<CreatedTarget>() != null) return;
                    Swing.nearest = distance;
                    Swing.met = true;
                    Swing.point = point;
                    Swing.what = collider;
                }
            }
        }

        [HarmonyPatch(typeof(Attack), "DoAreaAttack")]
        static class Slam
        {
            static void Postfix(Attack __instance)
            {
                if (__instance.m_character == Player.m_localPlayer)
                    Spores.Touch(Slams.SlamPoint(__instance), null);
            }
        }

        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class ExitWorld
        {
            static void Prefix()
            {
                // Spore keys from the world being left would otherwise stay in the map.
                lastPuff.Clear();
            }
        }
    }
}
