/*
 * When a trigger fires, the local player owns their net view and has a positive ThrowInventoryBomb
 * stat, one bomb from the inventory is lobbed at a random living enemy in range. The throw runs
 * inside a ProjectileMods burst. Only a successful throw spends the item, unless Bombs.Saved says
 * otherwise, and starts the cooldown held in next. That cooldown and targets reset when the local
 * player is destroyed.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class InventoryBombActions
    {
        static float next;
        public static float Cooldown => Tunables.Of("bomb.inventory-throw-cooldown");

        public static void Fire(Trigger trigger, StatSet stats)
        {
            var p = Player.m_localPlayer;
            if (p == null || p.IsDead() || stats == null || p.m_nview == null || !p.m_nview.IsOwner()
                || stats.Get(Stat.ThrowInventoryBomb, Subjects.None.On(trigger)) <= 0f || Time.time < next) return;

            var item = BombDrop.Pick(p);
            if (item == null) return;

            // Shared scratch list, cleared before filling and after choosing so it keeps no
            // characters between calls.
            targets.Clear();
            float range = Tunables.Of("bomb.inventory-throw-range");
            foreach (var c in Character.GetAllCharacters())
                if (c != null && c != p && !c.IsDead() && BaseAI.IsEnemy(p, c) && (c.transform.position - p.transform.position).sqrMagnitude <= range * range) targets.Add(c);
            if (targets.Count == 0) return;
            var target = targets[Random.Range(0, targets.Count)];
            targets.Clear();

            var attack = item.m_shared.m_attack;
            var origin = p.GetCenterPoint() + p.transform.forward * 0.35f;
            var aim = target.GetCenterPoint() - origin;
            float speed = Mathf.Max(8f, attack.m_projectileVel);
            float time = Mathf.Max(0.2f, Vector3.ProjectOnPlane(aim, Vector3.up).magnitude / speed);
            var proj = attack.m_attackProjectile.GetComponent<Projectile>();
            float gravity = proj != null ? proj.m_gravity : 0f;
            // Flight time is horizontal distance over speed, floored at 0.2 s, and the upward term
            // 0.5·g·t offsets the drop. For example, 16 m flat at speed 8 gives t = 2, and gravity
            // 5 adds 5 upward.
            var vel = aim / time + Vector3.up * (0.5f * gravity * time);

            ProjectileMods.OpenBurst(1, 50f);
            bool thrown = false;
            // The burst is closed in finally, so it is closed even if Throw throws.
            try { thrown = BombDrop.Throw(p, item, origin, vel); }
            finally { ProjectileMods.CloseBurst(); }
            // A failed throw keeps the item and leaves the cooldown unchanged.
            if (!thrown) return;

            if (!Bombs.Saved()) p.GetInventory().RemoveItem(item, 1);
            next = Time.time + Cooldowns.Of(Cooldown, Subject.PassiveEffect);

            attack.m_triggerEffect?.Create(origin, p.transform.rotation);
            item.m_shared.m_triggerEffect?.Create(origin, p.transform.rotation);
        }

        static readonly List<Character> targets = new List<Character>();

        [HarmonyPatch(typeof(Player), "OnDestroy")]
        static class Clear
        {
            static void Prefix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) { next = 0f; targets.Clear(); }
            }
        }
    }
}
