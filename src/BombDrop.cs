/*
 * Drops bombs from the local player's inventory beneath them while they are airborne and their
 * stats have Stat.BombDrop. Tick detects the lift-off edge through wasAir, schedules throws
 * through next, and calls Drop. Drop picks a random eligible stack with Pick, launches its
 * projectile through Throw, and spends one item per bomb thrown.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// Сбросить бомбу: пока игрок в воздухе, бомбы из инвентаря летят вниз.
    public static class BombDrop
    {
        /// Пауза от отрыва от земли до первого броска.
        public const float FirstDelay = 0.2f;

        /// Пауза между бросками не бывает меньше этой.
        public const float MinInterval = 0.2f;

        private static float next;
        /// <summary>
        /// True while the previous Tick saw the player airborne; cleared on the ground, on death or
        /// without stats, so every new lift-off waits FirstDelay again.
        /// </summary>
        private static bool wasAir;
        public static float BaseInterval => Tunables.Of("bomb.every");

        public static float Interval(StatSet s)
        {
            float v = Cooldowns.Of(BaseInterval, Subject.PassiveEffect);
            // Whatever Cooldowns.Of returns is floored here, so a result of 0.05 still gives 0.2
            // seconds between drops.
            return Mathf.Max(MinInterval, v);
        }

        /// <summary>
        /// At least one bomb per drop; ProjectileMods.Rolled adds extras from the flat bonus and
        /// the chance stat, so the count can differ between drops.
        /// </summary>
        public static int Count(StatSet s) =>
            Mathf.Max(1, 1 +
                ProjectileMods.Rolled(s, Stat.ExtraProjectiles,
                    Stat.AdditionalProjectileChance, WeaponKind.Bombs));

        /// 1 + ровно досталшая часть.
        public static int CountShown(StatSet s) =>
            Mathf.Max(1, 1 + Discrete.Count(
                    ProjectileMods.Of(s, Stat.ExtraProjectiles, WeaponKind.Bombs))
                + Mathf.FloorToInt(Mathf.Max(0f,
                    ProjectileMods.Of(s, Stat.AdditionalProjectileChance,
                        WeaponKind.Bombs))));

        public static void Tick()
        {
            Player p = Player.m_localPlayer;
            StatSet s = Progress.Current?.Stats;
            if (p == null || p.IsDead() || s == null || !s.Has(Stat.BombDrop))
            {
                wasAir = false;
                return;
            }

            bool air = !(p.IsOnGround() || p.IsSwimming() || p.IsAttached() || p.InBed());
            if (!air)
            {
                wasAir = false;
                return;
            }

            if (!wasAir)                                  // только что поднялся
            {
                wasAir = true;
                // Example: leaving the ground at Time.time 10.0 sets next to 10.2, and the first
                // drop comes on the first Tick at or after that.
                next = Time.time + FirstDelay;
            }

            if (Time.time < next)
            {
                return;
            }

            // The next slot counts from now, not from the old next, so a late Tick pushes later
            // drops back instead of firing a catch-up burst.
            next = Time.time + Interval(s);
            Drop(p, Count(s));
        }

        private static void Drop(Player p, int count)
        {
            // The burst is closed in finally, so it closes even when the loop returns early or a
            // throw raises.
            ProjectileMods.OpenBurst(1, 50f);
            try
            {
                for (int i = 0; i < count; i++)
                {
                    ItemDrop.ItemData bomb = Pick(p);
                    // The loop stops at the first missing bomb or failed throw; bombs already
                    // thrown in this drop stay thrown.
                    if (bomb == null)
                    {
                        return;
                    }

                    if (!Throw(p, bomb))
                    {
                        return;
                    }

                    if (!Bombs.Saved())
                    {
                        p.m_inventory.RemoveItem(bomb, 1);
                    }
                }
            }
            finally
            {
                ProjectileMods.CloseBurst();
            }
        }

        private static readonly List<ItemDrop.ItemData> bombs = new List<ItemDrop.ItemData>();

        /// Свежий перечень - инвентарь меняется от бросков.
        internal static ItemDrop.ItemData Pick(Player p)
        {
            // The list is a shared buffer refilled on every call, so the returned item must be
            // used before the next Pick.
            bombs.Clear();
            Inventory inv = p.m_inventory;
            if (inv == null)
            {
                return null;
            }

            foreach (ItemDrop.ItemData it in inv.GetAllItems())
            {
                if (it == null || it.m_shared == null || it.m_stack <= 0)
                {
                    continue;
                }

                if (WeaponAffixes.For(it, true).Kind != WeaponKind.Bombs)
                {
                    continue;
                }

                if (it.m_shared.m_attack?.m_attackProjectile == null)
                {
                    continue; // не разбрасываемое
                }

                bombs.Add(it);
            }

            // Random.Range with ints excludes the upper bound, so each eligible stack, not each
            // bomb, is equally likely.
            return bombs.Count == 0 ? null : bombs[Random.Range(0, bombs.Count)];
        }

        private static bool Throw(Player p, ItemDrop.ItemData bomb)
        {
            // Spawns 0.4 m above the player's origin, moving 8 m/s down and 1.5 m/s along their
            // facing.
            Vector3 from = p.transform.position + Vector3.up * 0.4f;
            Vector3 vel = Vector3.down * 8f + p.transform.forward * 1.5f;
            return Throw(p, bomb, from, vel);
        }

        internal static bool Throw(Player p, ItemDrop.ItemData bomb,
            Vector3 from, Vector3 velocity)
        {
            GameObject prefab = bomb.m_shared.m_attack.m_attackProjectile;
            GameObject obj = Object.Instantiate(prefab, from,
                Quaternion.LookRotation(velocity.normalized));

            // A prefab without a Projectile is destroyed and reported as failure, which ends the
            // current Drop.
            Projectile proj = obj.GetComponent<Projectile>();
            if (proj == null)
            {
                ZNetScene.instance?.Destroy(obj);
                return false;
            }

            HitData hit = new HitData();
            hit.m_damage = bomb.GetDamage();
            hit.m_pushForce = bomb.m_shared.m_attackForce;
            hit.m_blockable = bomb.m_shared.m_blockable;
            hit.m_dodgeable = bomb.m_shared.m_dodgeable;
            hit.m_skill = bomb.m_shared.m_skillType;
            hit.SetAttacker(p);

            Vector3 dir = velocity;
            proj.Setup(p, dir, -1f, hit, bomb, null);
            return true;
        }
    }
}
