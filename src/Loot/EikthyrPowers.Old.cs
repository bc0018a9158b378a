/*
 * Fires a timed lightning strike around the local player when their stat set grants a wet-strike
 * reach. A Harmony postfix on Player.Update checks the timer, gathers characters in reach, keeps
 * the wet enemies, picks one at random, broadcasts the bolt visual through a routed RPC and then
 * applies a lightning HitData with the player as attacker. The timer, the reused neighbour list
 * and the RPC registration are static and shared by every call.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Loot
{
    /// <summary>
    /// The Eikthyr jewel's wet strike: every 1.4 s, a bolt into an enemy that is wet
    /// at that moment within the stat's reach around the player, for half a weapon
    /// hit of lightning (at least 8).
    /// </summary>
    public static class EikthyrPowers
    {
        private const float StrikeEvery = 1.4f;
        private const float StrikeShare = 0.5f;
        private const string Rpc = "PT_EikthyrBolt";
        /// <summary>
        /// Remembers which ZRoutedRpc instance holds the handler, so a new instance gets it
        /// registered again while the same one is never registered twice.
        /// </summary>
        private static ZRoutedRpc registered;
        /// <summary>
        /// True only for the duration of Hit's Damage call; the finally block clears it even if
        /// Damage throws.
        /// </summary>
        [System.ThreadStatic]
        private static bool ours;
        /// <summary>
        /// The Time.time at which the next strike may fire.
        /// </summary>
        private static float next;

        private static readonly Color Core = new Color(0.75f, 0.9f, 1f, 1f);
        private static readonly Color Edge = new Color(0.45f, 0.7f, 1f, 0.85f);
        private static readonly System.Collections.Generic.List<Character> near = new();

        private static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<Vector3, Vector3>(Rpc, (sender, from, to) => Bolt(from, to));
        }

        private static void Bolt(Vector3 from, Vector3 to)
        {
            // Headless peers skip drawing.
            if (!Env.Headless) Smite.DrawBolt(from, to, Core, Edge, 0.18f, 0.08f);
        }

        /// <summary>Draws the bolt on every peer.</summary>
        private static void Show(Vector3 from, Vector3 to)
        {
            // Registering first makes sure this peer has the handler before the broadcast goes
            // out.
            Register();
            ZRoutedRpc.instance?.InvokeRoutedRPC(0L, Rpc, from, to);
        }

        [HarmonyPatch(typeof(Player), nameof(Player.Update))]
        private static class Storm
        {
            // Every StrikeEvery seconds around the local player: a bolt into a random
            // wet enemy in reach, shown first, then its own lightning hit.
            private static void Postfix(Player __instance)
            {
                // Only the local player's own update drives strikes, so each client strikes around
                // its own player.
                if (__instance != Player.m_localPlayer || __instance.IsDead()
                    || Time.time < EikthyrPowers.next) return;
                float reach = EikthyrPowers.Mine?.Get(Stat.EikthyrWetStrike) ?? 0f;
                if (reach <= 0f) return;
                // The timer moves forward before the scan, so a pass that finds no wet enemy still
                // waits the full 1.4 s.
                EikthyrPowers.next = Time.time + StrikeEvery;
                near.Clear();
                AreaReach.InRange(__instance.transform.position, reach, near);
                var wet = new System.Collections.Generic.List<Character>();
                foreach (var c in near)
                    if (Enemy(c, __instance) && c.GetSEMan() != null
                        && c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet)) wet.Add(c);
                if (wet.Count == 0) return;
                var target = wet[Random.Range(0, wet.Count)];
                var weapon = __instance.GetCurrentWeapon();
                // This is half the current weapon's total damage, never less than 8. A 30-damage
                // weapon gives 15; with no weapon the base is 10, which gives 5, raised to 8.
                float lightning = Mathf.Max(8f, (weapon != null ? weapon.GetDamage().GetTotalDamage() : 10f)
                    * StrikeShare);
                // The bolt starts 22 m above the target, shifted by up to 3 m in a random
                // direction, and the hit direction is taken from that point.
                var from = target.transform.position + Vector3.up * 22f + Random.insideUnitSphere * 3f;
                EikthyrPowers.Show(from, target.GetCenterPoint());
                EikthyrPowers.Hit(target, __instance, lightning, from);
            }
        }

        private static StatSet Mine => Progress.Current?.Stats;

        private static bool Enemy(Character c, Player me)
        {
            // Players, tamed creatures, the dead and characters that are not hostile to the player
            // never qualify.
            return c != null && c != me && !c.IsDead() && !c.IsPlayer() && !c.IsTamed()
                && BaseAI.IsEnemy(me, c);
        }

        private static void Hit(Character target, Player me, float lightning, Vector3 from)
        {
            if (target == null || lightning <= 0f) return;
            var hit = new HitData();
            hit.m_damage.m_lightning = lightning;
            hit.m_point = target.GetCenterPoint();
            hit.m_dir = (target.transform.position - from).normalized;
            hit.SetAttacker(me);
            ours = true;
            try { target.Damage(hit); }
            finally { ours = false; }
        }
    }
}
