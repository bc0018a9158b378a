/*
 * On each frame of the local player, a throttled check looks for wet enemies within the reach
 * given by the player's EikthyrWetStrike stat. It picks one at random and hits it with lightning
 * worth half the held weapon's total damage. The bolt is drawn on every peer through a routed RPC,
 * registered on first use per RPC instance, and the damage is dealt locally with the player as
 * attacker.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Encounters; // Smite

namespace PassiveTree.Loot;

// A wet enemy in reach takes a bolt every few seconds: half a hit of the held weapon, drawn
// as a shared bolt for all to see.
public static class EikthyrPowers
{
    const float StrikeEvery = 1.4f; // 5.10.14: two bolts a second struck a pack too fast to re-target, so it swung at a dead corpse between every blow
    const float StrikeShare = 0.50f;
    const string Rpc = "PT_EikthyrBolt";
    /// <summary>
    /// Remembers which ZRoutedRpc instance holds the handler, so a new instance gets it registered
    /// again and the same one never twice.
    /// </summary>
    static ZRoutedRpc registered;
    /// <summary>
    /// True only while Hit's Damage call runs, and cleared in finally even if that call throws;
    /// being thread-static, it marks only the calling thread.
    /// </summary>
    [System.ThreadStatic] static bool ours;
    /// <summary>
    /// Shared time of the next allowed strike. It is set before targets are searched, so a check
    /// that finds no wet enemy still waits a full interval.
    /// </summary>
    static float next;

    static readonly Color Core = new Color(0.75f, 0.9f, 1f, 1f);
    static readonly Color Edge = new Color(0.45f, 0.7f, 1f, 0.85f);

    static readonly List<Character> near = new List<Character>();

    static void Register()
    {
        if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
        registered = ZRoutedRpc.instance;
        ZRoutedRpc.instance.Register<Vector3, Vector3>(Rpc, (long sender, Vector3 a, Vector3 b) => Bolt(a, b));
    }

    static void Bolt(Vector3 a, Vector3 b)
    {
        // Headless instances receive the RPC but draw nothing.
        if (!Env.Headless) Smite.DrawBolt(a, b, Core, Edge, 0.18f, 0.08f);
    }

    static void Show(Vector3 a, Vector3 b)
    {
        Register();
        // Sent to every peer; nothing is sent when no RPC instance exists.
        ZRoutedRpc.instance?.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, a, b);
    }

    static StatSet Mine => Progress.Current?.Stats;

    [HarmonyPatch(typeof(Player), "Update")]
    static class Storm
    {
        static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || __instance.IsDead() || Time.time < next) return;
            // Missing stats or a reach of zero or less turn the power off without touching the
            // timer.
            var reach = Mine?.Get(Stat.EikthyrWetStrike) ?? 0f;
            if (reach <= 0f) return;
            next = Time.time + StrikeEvery;

            near.Clear();
            AreaReach.InRange(__instance.transform.position, reach, near);
            // 5.0.4: no "in the air" filter anymore: every wet enemy in reach is a target.
            var wet = new List<Character>();
            foreach (var c in near)
                if (Enemy(c, __instance) && c.GetSEMan() != null && c.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectWet))
                    wet.Add(c);
            if (wet.Count == 0) return;

            var target = wet[Random.Range(0, wet.Count)];
            var weapon = __instance.GetCurrentWeapon();
            // A weapon totalling 60 gives 30; with no weapon, 10 * 0.5 = 5 is raised to the floor
            // of 8.
            var damage = Mathf.Max(8f, (weapon != null ? weapon.GetDamage().GetTotalDamage() : 10f) * StrikeShare);
            var top = target.transform.position + Vector3.up * 22f + Random.insideUnitSphere * 3f; // it comes down from above
            Show(top, target.GetCenterPoint());
            Hit(target, __instance, damage, top);
        }

        static bool Enemy(Character c, Player me)
            => c != null && c != me && !c.IsDead() && !c.IsPlayer() && !c.IsTamed() && BaseAI.IsEnemy(me, c);

        static void Hit(Character target, Player me, float lightning, Vector3 from)
        {
            if (target == null || lightning <= 0f) return;
            var hit = new HitData();
            hit.m_damage.m_lightning = lightning;
            hit.m_point = target.GetCenterPoint();
            // The hit direction runs from the bolt's top point down to the target.
            hit.m_dir = (target.transform.position - from).normalized;
            hit.SetAttacker(me);
            ours = true;
            try { target.Damage(hit); } finally { ours = false; }
        }
    }
}
