/*
 * Warms node icons and theme halo art in a coroutine started from the main menu's Start, yielding
 * a frame after every 40 nodes. At the end it logs the node count, the summed work time, the
 * frames yielded and the wall-clock time. The done flag is set on the first run, so later menu
 * visits do not start it again.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.UI
{
    // Значки узлов строятся при первом открытии дерева, и это долго. Пока
    // главное меню ничем не занято, строим их заранее, по 40 узлов за кадр.
    public static class TreePreload
    {
        private static bool done;

        private static IEnumerator Warm()
        {
            done = true;
            var clock = Stopwatch.StartNew();
            double work = 0;
            int n = 0, frames = 0;
            var step = new Stopwatch();
            // A copy of the values is iterated, so changes to Tree.Nodes during the yields do not
            // break the enumeration.
            foreach (Node node in new List<Node>(Tree.Nodes.Values))
            {
                step.Restart();
                try
                {
                    UiKit.NodeIcon(node);
                    string theme = UiKit.ThemeOf(node);   // ореол узла темы
                    if (theme != null) UiKit.V2Art("halo", theme);
                }
                catch (Exception ex) { LogOnce.Say("[Дерево]", "предзагрузка: " + ex.Message); }
                work += step.Elapsed.TotalMilliseconds;
                if (++n % 40 == 0) { frames++; yield return null; }
            }
            Plugin.Log?.LogInfo("[Дерево] предзагрузка картинок в меню: узлов " + n
                + ", работы " + (work / 1000).ToString("0.00")
                + " с, кадров " + frames + ", по часам " + clock.Elapsed.TotalSeconds.ToString("0.0") + " с");
        }

        [HarmonyPatch(typeof(FejdStartup), nameof(FejdStartup.Start))]
        private static class Menu
        {
            private static void Postfix(FejdStartup __instance)
            {
                if (!done && __instance != null) __instance.StartCoroutine(Warm());
            }
        }
    }
}
