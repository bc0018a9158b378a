using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The fastest animator speed seen during the last BombThrows run.
        static float lastFastest;

        /// <summary>Throws up to n ooze bombs, re-equipping the next stack when one runs out, and reports
        /// how many were thrown and how many items each throw used up.</summary>
        static IEnumerator BombThrows(Player p, int n, Action<int, float> done)
        {
            Clear(p);
            var b = GiveRaw(p, "BombOoze");
            if (b is null)
            {
                done(0, 0f);
                yield break;
            }
            b.m_stack = n + 5;
            p.EquipItem(b, true);
            yield return W(0.6f);
            int before = p.GetInventory().CountItems(b.m_shared.m_name, -1, true);
            int thrown = 0;
            float fastest = 0f;
            for (int i = 0; i < n; i++)
            {
                if (!p.IsItemEquiped(b))
                {
                    var next = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_shared.m_name == b.m_shared.m_name);
                    if (next is null) break;
                    b = next;
                    p.EquipItem(b, true);
                    yield return W(0.3f);
                }
                if (p.StartAttack(null, false)) thrown++;
                // Each throw is watched for 1.6 seconds in 0.05-second steps, keeping the fastest
                // animator speed seen during the attack.
                for (float t = 0f; t < 1.6f; t += 0.05f)
                {
                    if (p.InAttack() && p.m_animator != null) fastest = Mathf.Max(fastest, p.m_animator.speed);
                    yield return W(0.05f);
                }
            }
            yield return W(1f);
            int after = p.GetInventory().CountItems(b.m_shared.m_name, -1, true);
            done(thrown, thrown > 0 ? (float)(before - after) / thrown : 0f);
            lastFastest = fastest;
        }

        /// <summary>The base damage of a fireball in <paramref name="own"/> with <paramref name="support"/> in
        /// <paramref name="shared"/>; a null support is the fireball alone.</summary>
        static HitData.DamageTypes Tot(string support, Player p, ItemDrop.ItemData staff, Cell own, Cell shared)
        {
            GemPlayer.TestSet(support == null
                ? GbBoard(new[] { (own.Id, "spell-fireball") })
                : GbBoard(new[] { (own.Id, "spell-fireball"), (shared.Id, support) }));
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
            Gems.Node f = GemPlayer.Scheme.Nodes.TryGetValue(own.Id, out var fb) ? fb : null;
            if (f == null) return default;
            return SpellGems.Base(f, staff, p);
        }

        /// <summary>An ordinary Greydwarf (no rarity, no modifiers) at <paramref name="at"/> and
        /// <paramref name="level"/>, turned against <paramref name="fwd"/>; it goes into <paramref name="made"/>.</summary>
        static Character SpawnOrdinary(Vector3 at, int level, Vector3 fwd, List<Character> made)
        {
            Character c = RaMob("Greydwarf", at, 0f);
            if (c == null) return null;
            made.Add(c);
            if (fwd.sqrMagnitude > 0.01f) c.transform.rotation = Quaternion.LookRotation(-fwd);
            c.SetLevel(level);
            CreatureRarity.Set(c, ItemRarity.Common);
            RarityMods.Set(c, RarityMods.Mod.None);
            return c;
        }
    }
}
