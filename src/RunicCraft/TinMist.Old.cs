/*
 * Gives tin vein objects a scarlet look inside corrupted zones and makes them drop scarlet tin
 * there when destroyed. The Attach patch adds the component to the listed prefabs. Every two
 * seconds it checks the zone and swaps renderer materials between the originals and scarlet copies
 * built on first need, destroying the copies with the object. MistDrop swaps the destroy-drop
 * table to scarlet ore for the length of OnDestroyed and puts the original back afterwards.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Utils;
using Jotunn.Extensions;

namespace PassiveTree.RunicCraft
{
    /// <summary>
    /// Оловянная жила, которая в порченой зоне перекрашивается в багровый цвет.
    /// </summary>
    public sealed class TinMist : MonoBehaviour
    {
        private Renderer[] rs;
        /// <summary>
        /// Original shared materials, one array per renderer, kept so the look can be switched
        /// back.
        /// </summary>
        private Material[][] own;
        private Material[][] scarlet;
        private bool red;
        /// <summary>
        /// Time of the next zone check. The random first offset of 0–2 s spreads the checks of many
        /// veins over different frames.
        /// </summary>
        private float next;

        /// <summary>
        /// Static, so every vein shares the same two textures, which are loaded once.
        /// </summary>
        private static Texture2D albedo, glow;

        private void Start()
        {
            // Только вид; на сервере без графики не нужен.
            if (Env.Headless)
            {
                // Disabling the component stops Update, which matters because the renderer arrays
                // are never filled here.
                enabled = false;
                return;
            }
            rs = GetComponentsInChildren<Renderer>(true);
            own = new Material[rs.Length][];
            for (int i = 0; i < rs.Length; i++)
            {
                own[i] = rs[i].sharedMaterials;
            }
            next = Time.time + UnityEngine.Random.value * 2f;
        }

        private void Update()
        {
            if (Time.time < next)
            {
                return;
            }
            next = Time.time + 2f;

            bool now = CorruptMap.InsideAny(transform.position);
            // Materials are touched only when the zone state changes, not on every check.
            if (now == red)
            {
                return;
            }
            red = now;

            // Scarlet copies are made lazily, so veins that never enter a zone never allocate
            // them.
            if (red && scarlet == null)
            {
                Build();
            }
            for (int i = 0; i < rs.Length; i++)
            {
                if (rs[i] != null)
                {
                    rs[i].sharedMaterials = red ? scarlet[i] : own[i];
                }
            }
        }

        /// <summary>
        /// Багровые материалы строятся при первом входе жилы в порченую зону.
        /// </summary>
        private void Build()
        {
            // The ?? keeps textures that loaded. If a load returned null, it is attempted again on
            // the next Build.
            albedo = albedo ?? Veins.Texture("scarlet-tin_albedo", false);
            glow = glow ?? Veins.Texture("scarlet-tin_emission", false);
            scarlet = new Material[rs.Length][];
            for (int i = 0; i < rs.Length; i++)
            {
                scarlet[i] = new Material[own[i].Length];
                for (int s = 0; s < own[i].Length; s++)
                {
                    Material mine = own[i][s];
                    // Empty material slots stay empty. Each copy gets a "_scarlet" name suffix and
                    // is painted with the shared textures at 0.8.
                    scarlet[i][s] = mine == null ? null
                        : Veins.Painted(mine, mine.name + "_scarlet", albedo, glow, 0.8f);
                }
            }
        }

        /// <summary>
        /// Materials currently shown by the first renderer, or null when there are no renderers.
        /// </summary>
        internal Material[] Worn => rs != null && rs.Length > 0 && rs[0] != null
            ? rs[0].sharedMaterials : null;

        internal bool Red => red;

        private void OnDestroy()
        {
            // Only the scarlet copies are destroyed, because the originals are shared prefab
            // materials.
            if (scarlet == null)
            {
                return;
            }
            foreach (var set in scarlet)
            {
                foreach (var m in set)
                {
                    if (m != null)
                    {
                        UnityEngine.Object.Destroy(m);
                    }
                }
            }
        }

        [HarmonyPatch(typeof(Destructible), "Awake")]
        private static class Attach
        {
            private static void Postfix(Destructible __instance)
            {
                string name = Utils.GetPrefabName(__instance.gameObject);
                // Plain MineRock_Tin also gets the recolor, but MistDrop only handles the two
                // custom vein prefabs.
                if (name != "MineRock_Tin" && name != "PT_VeinHeavyTin" && name != "PT_VeinWindTin")
                {
                    return;
                }
                if (__instance.GetComponent<TinMist>() == null)
                {
                    __instance.gameObject.AddComponent<TinMist>();
                }
            }
        }

        // Разрушенная в порченой зоне жила роняет багровое олово вместо своей руды.
        [HarmonyPatch(typeof(DropOnDestroyed), "OnDestroyed")]
        private static class MistDrop
        {
            private static void Prefix(DropOnDestroyed __instance, out DropTable __state)
            {
                // A null state tells Postfix that nothing was swapped.
                __state = null;
                string name = Utils.GetPrefabName(__instance.gameObject);
                if (name != "PT_VeinHeavyTin" && name != "PT_VeinWindTin"
                    || !CorruptMap.InsideAny(__instance.transform.position))
                {
                    return;
                }
                GameObject scarletOre = ObjectDB.instance?.GetItemPrefab(OreBonus.Scarlet);
                if (scarletOre == null)
                {
                    return;
                }
                __state = __instance.m_dropWhenDestroyed;
                // A cloned table with a fresh list leaves the original table unchanged. Each entry
                // keeps its other fields and only its item becomes scarlet tin.
                DropTable table = __state.Clone();
                var drops = new List<DropTable.DropData>();
                foreach (DropTable.DropData drop in __state.m_drops)
                {
                    DropTable.DropData copy = drop;
                    copy.m_item = scarletOre;
                    drops.Add(copy);
                }
                table.m_drops = drops;
                __instance.m_dropWhenDestroyed = table;
            }

            private static void Postfix(DropOnDestroyed __instance, DropTable __state)
            {
                // The original table is restored after OnDestroyed, whether or not the swap
                // affected the drop.
                if (__state != null)
                {
                    __instance.m_dropWhenDestroyed = __state;
                }
            }
        }
    }
}
