/*
 * Melee hits from the local player queue delayed copies in a shared pending list. A Player.Update
 * postfix draws each copy's ghost shortly before it is due, then strikes a hostile near the first
 * target and spreads to extra nearby foes. When chains are bought, a copy that lands can queue the
 * next generation through Continue. Copies carry a sentinel skill level so other code can tell
 * them apart, and a weak table ties each delivered copy back to its queued entry. Terrain-shaping
 * prefabs are cloned at scaled radii when the object database fills and swapped in when pickaxes
 * hit ground or soil pieces are placed, while finalizers around picking, player update steps and
 * food totals report and swallow throws.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree
{
    /// A strike from nowhere: the attack already in your hand, arriving again a
    /// fraction of a second later near the target it hit. It carries the damage
    /// you dealt and the weapon's stagger.
    public static partial class Phantoms
    {

        /// Extra targets around the struck one, nearest first, each take a copy of
        /// the same hit.
        static void Spread(Pending p, Character me, Character target, float crit)
        {
            StatSet s = Progress.Current?.Stats;
            if (s == null)
            {
                return;
            }
            // StrikeTargets for phantom strikes sets how many extra foes take the hit, closest
            // first. Spread hits copy damage and crit but are never added to copies, so Continue
            // lets none of them chain.
            int targets = Discrete.Count(s.Get(Stat.StrikeTargets, Subjects.Of(Subject.PhantomStrike).Require(Subject.PhantomStrike, Subject.None)));
            if (targets <= 0)
            {
                return;
            }
            near.Clear();
            pool.Clear();
            AreaReach.InRange(target.transform.position, Radius(), near);
            foreach (Character character in near)
            {
                if (character != target && HitBuilder.Hostile(me, character)
                    && !character.IsDead() && !character.IsTeleporting())
                {
                    pool.Add(character);
                }
            }
            Vector3 at = target.transform.position;
            // Comparing squared distances gives the same order as true distances without taking a
            // square root.
            pool.Sort((x, y) =>
            {
                float dx = (x.transform.position - at).sqrMagnitude;
                return dx.CompareTo((y.transform.position - at).sqrMagnitude);
            });
            for (int i = 0; i < pool.Count && i < targets; i++)
            {
                Character next = pool[i];
                Vector3 direction = (next.GetCenterPoint() - me.GetCenterPoint()).normalized;
                Vector3 point = next.GetCenterPoint()
                    - direction * Mathf.Min(next.GetRadius(), 0.6f);
                HitData hit = Copy(p.Damage, me, point, direction, p.Stagger);
                if (!Mathf.Approximately(crit, 1f))
                {
                    hit.m_damage.Modify(crit);
                }
                WaveFx.Play(WaveFx.Cue.Phantom, point, direction, 0.6f);
                HitBuilder.Deliver(next, hit, HitTag.Phantom);
                Spreads++;
            }
        }

        public static int Spreads;
    }

    /// Widens the ground a pickaxe or a soil tool shapes by the Area stat, in 10%
    /// steps. Each step is a copy of the terrain operation with its radii scaled,
    /// kept on an inactive shelf and registered with the object database so the
    /// game finds it by its hash. Pickaxes go up to +150%, soil pieces to +40%.
    public static partial class PickaxeDigArea
    {
        const int SoilMaxPct = 40;

        static void Prepare(ObjectDB db)
        {
            if (db == null || db.m_items == null)
            {
                return;
            }
            // Placed soil pieces, not the copies already on the shelf.
            foreach (TerrainOp op in db.m_terrainOps.ToArray())
            {
                // The loop walks a snapshot because Variant adds ops to m_terrainOps. Shelf copies
                // and ops without a Piece are skipped, so copies are never copied again.
                if (op == null || (shelf != null && op.transform.parent == shelf)
                    || op.GetComponent<Piece>() == null)
                {
                    continue;
                }
                // Soil pieces get copies at 10%, 20%, 30% and 40%.
                for (int pct = Step; pct <= SoilMaxPct; pct += Step)
                {
                    Variant(db, op.gameObject, pct);
                }
            }
            // What pickaxes spawn where they hit the ground.
            HashSet<GameObject> seen = new HashSet<GameObject>();
            foreach (GameObject item in db.m_items)
            {
                ItemDrop.ItemData.SharedData shared = item != null
                    ? item.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                GameObject spawn = shared != null ? shared.m_spawnOnHitTerrain : null;
                // seen keeps a single set of copies per spawn prefab when several pickaxes share
                // one; each such prefab gets fifteen copies, from 10% up to 150%.
                if (shared == null || shared.m_skillType != Skills.SkillType.Pickaxes
                    || spawn == null || !seen.Add(spawn)
                    || spawn.GetComponent<TerrainOp>() == null)
                {
                    continue;
                }
                for (int pct = Step; pct <= MaxPct; pct += Step)
                {
                    Variant(db, spawn, pct);
                }
            }
        }

        [HarmonyPatch(typeof(Player), "PlacePiece")]
        static class PlaceSoil
        {
            /// <summary>
            /// Swapping the ref argument makes the game place the scaled copy instead of the chosen
            /// piece.
            /// </summary>
            static void Prefix(Player __instance, ref Piece piece)
            {
                if (__instance != Player.m_localPlayer || piece == null
                    || piece.GetComponent<TerrainOp>() == null)
                {
                    return;
                }
                ItemDrop.ItemData item = __instance.GetRightItem();
                if (item == null)
                {
                    return;
                }
                Loot.ItemTags tags = Loot.ItemTags.Of(item);
                if (!tags.Has("work.soil") && !tags.Has("work.plant"))
                {
                    return;
                }
                float? area = Progress.Current?.Stats?.Get(Stat.AreaPct,
                    Subjects.Of(Subject.Tool).Require(Subject.Tool, Subject.None));
                // The stat is a fraction rounded to whole 10% steps. For 0.34, that is 3.4, which
                // rounds to 3 and gives 30%. A value of 0.6 gives 60, which is clamped to 40.
                int pct = Mathf.Clamp(Mathf.RoundToInt((area ?? 0f) * 100f / 10f) * Step, 0, SoilMaxPct);
                if (pct > 0)
                {
                    piece = Variant(ObjectDB.instance, piece.gameObject, pct).GetComponent<Piece>();
                }
            }
        }
    }

    /// When Player.GetTotalFoodValue throws, the totals are rebuilt from the base
    /// values and every food entry, so the figures stay available.
    [HarmonyPatch(typeof(Player), "GetTotalFoodValue")]
    internal static class FoodTotalGuard
    {
        [HarmonyPriority(Priority.First)]
        static Exception Finalizer(Player __instance, Exception __exception, ref float hp, ref float stamina, ref float eitr)
        {
            // Without a throw, or with no player to rebuild from, the original outcome passes
            // through unchanged.
            if (__exception == null || __instance == null)
            {
                return __exception;
            }
            Guard.Report("food sum", __exception);

            // Totals restart from base health and stamina with no base eitr, then add each
            // non-null food: a base of 25 health plus foods of 30 and 20 gives 75.
            hp = __instance.m_baseHP;
            stamina = __instance.m_baseStamina;
            eitr = 0f;
            if (__instance.m_foods != null)
            {
                foreach (Player.Food food in __instance.m_foods)
                {
                    if (food == null)
                    {
                        continue;
                    }
                    hp += food.m_health;
                    stamina += food.m_stamina;
                    eitr += food.m_eitr;
                }
            }
            return null;
        }
    }
}
