/*
 * Exports every weapon and shield to a CSV and prints median damage by class and biome, and
 * captures three frames of one flying blade wave and checks its flight distance. WeaponRefStep
 * first indexes recipes by product prefab, then builds one WeaponRefRow per qualifying item,
 * writes them sorted to one or two CSV paths, and prints a class-by-biome grid whose medians are
 * reused for the biome-to-biome ratios. WaveFrames expects a wave weapon already wielded, for
 * example through WaveWield, which refreshes AltAttacks after wielding. Problems are counted
 * locally and only reported in the final weaponref line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // ---- The same wave past a delta look: three frames of one flight -------
        private static System.Collections.IEnumerator WaveFrames(Player p, string name, float time, EnvMan em)
        {
            // pin the time of day so the frames don't depend on the clock
            if (em != null)
            {
                em.m_debugTimeOfDay = true;
                em.m_debugTime = time;
            }

            // The stamina top-up before StartAttack lets the swing start regardless of what
            // earlier steps drained.
            yield return W(1f);
            WaveStand(p);
            p.AddStamina(1000f);
            p.StartAttack(null, false);
            float s0 = Time.time;
            // Polls once per frame until any wave is alive, giving up after 2 s; on timeout Last
            // may still be null, which the later null checks and the ?. in the message absorb.
            while (BladeWaveLook.Alive.Count == 0 && Time.time - s0 < 2f)
                yield return null;
            BladeWaveLook flying = BladeWaveLook.Last;
            yield return null;
            var sb = new StringBuilder();
            for (int i = 0; i < 3; i++)
            {
                // Three snapshots with a 0.15 s gap between them and no wait after the last, so
                // about 0.3 s of flight is covered.
                Snap("wave-" + name + "-" + i);
                if (flying != null)
                {
                    // The ahead figure projects the wave's offset from the player onto waveDir,
                    // while up is the raw vertical offset.
                    Vector3 rel = flying.transform.position - p.transform.position;
                    sb.Append($" [{i}: {flying.Travelled:0.#} m, ahead {Vector3.Dot(rel, waveDir):0.#} m, up {rel.y:0.##}," +
                        $" scale {flying.transform.localScale.x:0.##}x{flying.transform.localScale.y:0.##}, visible {flying.Visible}]");
                }

                if (i < 2)
                    yield return W(0.15f);
            }
            Line($"  {name} frames ({BladeWaveLook.Shaders}):{sb}");
            // Passes only if a wave was caught, went beyond 3 m, and is still in Alive after the
            // last frame, so a wave that despawned early fails even if it flew far.
            Ac(flying != null && flying.Travelled > 3f && BladeWaveLook.Alive.Contains(flying),
                $"{name}: three frames of the flight, the last at {flying?.Travelled:0.#} m");

            // let the swing finish so the next frame check starts clean
            s0 = Time.time;
            // Waits up to 3 s for the attack to end and then 0.6 s more, so a stuck attack cannot
            // hang the step.
            while (p.InAttack() && Time.time - s0 < 3f)
                yield return null;
            yield return W(0.6f);
        }

        // Gives and wields a wave weapon, then refreshes the alt attacks.
        private static System.Collections.IEnumerator WaveWield(Player p, string prefab)
        {
            ItemDrop.ItemData w = Give(p, prefab);
            yield return Wield(p, w, 4f);
            // Refresh runs after the weapon is wielded.
            AltAttacks.Refresh();
            yield return W(ArenaBumpsMax);
        }

        // ---- weaponref: one csv, every weapon ------------------------------------
        private static float CombatTotal(HitData.DamageTypes d) =>
            d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;

        /// <summary>
        /// Prints PASS or FAIL and adds each failure to wtBad, which is separate from the local bad
        /// count used by weaponref.
        /// </summary>
        private static void Wt(bool ok, string text)
        {
            if (!ok)
                wtBad++;
            Line("  " + (ok ? "PASS " : "FAIL ") + text);
        }
    }
}
