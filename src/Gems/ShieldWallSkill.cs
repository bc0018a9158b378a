/*
 * Handles the shield wall press and the later burst of each stone. Press drops repeats within 0.2
 * s, checks stamina, pays the bash's cost, starts a short kneel and hands the shield's power to
 * Raise. Raise is a coroutine that creates stones along an arc and writes their durability into
 * each stone's ZDO. Burst runs when a stone falls and hits hostiles around it with the stone's
 * stored power, as a blocking action of its creator. The public counters record presses, stones
 * raised, bursts and hits.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Shield Wall (tech-shield-wall), a shield technique. A press spends the bash's
    // stamina, kneels for a moment and raises stones fanned out in front, their
    // durability built from the shield's power. A stone that falls bursts, hitting
    // what stands around it for its stored strength.
    public static class ShieldWallSkill
    {
        private const string Id = "tech-shield-wall";

        /// <summary>
        /// Starting at -10 means the first press is never taken for a repeat.
        /// </summary>
        private static float lastPress = -10f;
        private const float Released = 0.2f;

        public static int Slams;
        public static int LastRaised;
        public static int Bursts;
        public static int LastStruck;

        internal static readonly Subject[] Chips = { Subject.BlockAlt, Subject.Construct, Subject.Area };
        private static readonly List<Character> near = new List<Character>();

        public static bool Applies(Player p, ItemDrop.ItemData item) => HandSkills.IsShield(item);

        public static int Count() =>
            Mathf.Max(1, Mathf.RoundToInt(Tunables.Of("wall.count")) + HandSkills.Extra(Stat.Limit, Subject.EarthWall, Chips));

        public static bool Press(Node n, Player p, ItemDrop.ItemData shield)
        {
            var bash = p.GetCurrentWeapon()?.m_shared?.m_secondaryAttack;
            // The cost is the current weapon's secondary-attack stamina, or 12 when there is none,
            // times the gem's price. For example, a bash of 10 at price 1.5 costs 15.
            float cost = (bash != null && bash.m_attackStamina > 0f ? bash.m_attackStamina : 12f)
                         * GemCost.Price(n);
            // Presses less than 0.2 s apart are swallowed. Each one moves lastPress forward, so a
            // button that keeps firing stays ignored.
            bool repeated = Time.time - lastPress < Released;
            lastPress = Time.time;
            if (repeated || p.InEmote()) return true;
            // The player needs 0.1 stamina beyond the cost.
            if (!p.HaveStamina(cost + 0.1f))
            {
                Hud.instance?.StaminaBarEmptyFlash();
                return true;
            }
            p.UseStamina(cost);
            // The kneel is ended after 0.5 s, and only if the emote started.
            if (p.StartEmote("kneel", true))
                p.StartCoroutine(Rise(p, 0.5f));
            Slams++;
            // Power is read once, at the press, so every stone of this wall uses the shield as it
            // was then.
            float power = ShieldOps.Power(HandSkills.S, shield);
            WaveFx.Play(WaveFx.Cue.WallSlam, p.transform.position + Vector3.up * 0.1f, Vector3.zero, 0.5f);
            p.StartCoroutine(Raise(p, shield, power));
            return true;
        }

        private static IEnumerator Rise(Player p, float seconds)
        {
            yield return new WaitForSeconds(seconds);
            if ((p != null) && p.InEmote()) p.StopEmote();
        }

        // The stones go up a beat apart, fanned across the wall's width around the
        // aim, their durability from the shield's power and the build's durability
        // and health bonuses.
        private static IEnumerator Raise(Player p, ItemDrop.ItemData shield, float power)
        {
            int n = Count();
            LastRaised = 0;
            var fwd = HandSkills.Aim(p);
            float ahead = Tunables.Of("wall.ahead");
            float span = Tunables.Of("wall.width");
            // The stones sit on a circle of radius ahead + 1 around a centre 1 m behind the
            // player, so they land about "ahead" metres in front.
            float R = ahead + 1f;
            var centre = p.transform.position - fwd * 1f;
            // The width becomes an arc angle of span / R radians, given in degrees. For example,
            // width 6 at R 4 gives about 86° across the whole fan.
            float spread = span / R * Mathf.Rad2Deg;
            var s = HandSkills.S;
            var chips = Subjects.Of(new[] { Subject.BlockAlt, Subject.Construct, Subject.Area,
                                             Subject.EarthWall });
            // Durability is power × wall.durability × (1 + durability% + health%), with that
            // factor floored at 0.1 and the result at 5. For example, power 20, durability 2 and
            // +50% in total give 60.
            float hp = Mathf.Max(5f, power * Tunables.Of("wall.durability"
                                                         ) * Mathf.Max(.1f, 1f + (s == null ? 0f :
                                                             s.Get(Stat.CraftDurabilityPct, chips)
                                                             + s.Get(Stat.MaxHealthPct, chips))));
            for (int i = 0; i < n; i++)
            {
                if (p == null || p.IsDead()) yield break;
                // Stone i sits at a fraction from -0.5 to +0.5 of the arc. With 3 stones the
                // fractions are -0.5, 0 and +0.5; a single stone goes straight ahead.
                var dir = Quaternion.AngleAxis((n > 1 ? (i - (n - 1) * 0.5f) / (n - 1) : 0f) * spread,
                    Vector3.up) * fwd;
                var at = Floor.Under(centre + dir * R, 1.5f, 4f);
                // The stone's strength is power × wall.burst, which Burst later reads back as
                // c.Power.
                var c = CreatedTargets.Create(CreatedKind.EarthWall, at,
                    power * Tunables.Of("wall.burst"), p, Quaternion.LookRotation(dir));
                // Only stones with a valid network view get their health and maximum written, and
                // only those are counted.
                if ((c != null) && (c.View != null) && c.View.IsValid())
                {
                    var z = c.View.GetZDO();
                    z.Set("pt.ct.max", hp);
                    z.Set(ZDOVars.s_health, hp);
                    LastRaised++;
                }
                yield return new WaitForSeconds(0.06f);
            }
        }

        // The burst hits everything hostile in the radius for the stone's strength,
        // counted as the creator's shield action.
        public static void Burst(CreatedTarget c, HitData hit)
        {
            // The attacker is the creator, or the local player when the stone has no creator.
            var holder = c.Creator ?? Player.m_localPlayer;
            if (holder == null) return;
            var at = c.transform.position;
            float strength = c.Power;
            float radius = HandSkills.Area(Tunables.Of("wall.radius"), Chips);
            Bursts++;
            LastStruck = 0;
            WaveFx.Area(WaveFx.Cue.WallBurst, at + Vector3.up * 0.6f, Vector3.zero, radius);
            // A stone with no stored strength still plays the effect but hits nothing.
            if (strength <= 0f) return;
            var shield = holder.GetCurrentBlocker();
            // Only a shield counts as the blocker passed to Outgoing; anything else becomes null.
            if (!HandSkills.IsShield(shield)) shield = null;
            near.Clear();
            AreaReach.InRange(at, radius, near, c.transform);
            foreach (var ch in near)
            {
                if (!HitBuilder.Hostile(holder, ch)) continue;
                var d = ch.transform.position - at;
                d.y = 0f;
                // The push divides strength by wall.burst to get back the shield's power, then
                // scales it by wall.push; the 0.01 floor avoids dividing by zero.
                var hit2 = new HitData
                {
                    m_point = ch.GetCenterPoint(),
                    m_dir = d.sqrMagnitude > 0.0001f ? d.normalized : Vector3.up,
                    m_hitType = HitData.HitType.PlayerHit,
                    m_staggerMultiplier = 1f,
                    m_skill = Skills.SkillType.Blocking,
                    m_skillRaiseAmount = 0f,
                    m_pushForce = strength / Mathf.Max(0.01f, Tunables.Of("wall.burst"))
                                  * Tunables.Of("wall.push")
                };
                hit2.m_damage.m_blunt = Mathf.Max(1f, strength);
                hit2.SetAttacker(holder);
                // BlockAlt is the action subject for the Outgoing and Deliver calls. The finally
                // block restores the previous subject even if they throw.
                var was = HitContext.ActionChip;
                HitContext.ActionChip = Subject.BlockAlt;
                try
                {
                    HitBuilder.Outgoing(holder, ch, hit2, shield,
                        HitTag.Area | HitTag.Created);
                    HitBuilder.Deliver(ch, hit2, HitTag.Area | HitTag.Created);
                    LastStruck++;
                }
                finally { HitContext.ActionChip = was; }
            }
            near.Clear();
        }
    }
}
