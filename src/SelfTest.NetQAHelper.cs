using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using PassiveTree.UI;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Network QA between two running copies of the game. This part is the helper's side:
        /// it joins, announces itself and does what the peer asks of it.
        /// </summary>
        public static partial class NetQA
        {
            private static readonly Dictionary<int, SelfTest.NetQAResult> waiting = new Dictionary<int, SelfTest.NetQAResult>();
            private static readonly List<(Character c, Vector3 pos)> holds = new List<(Character, Vector3)>();

            public static readonly List<System.Func<string>> HelperNotes = new List<System.Func<string>>();

            // The peer asks for one creature to hit another with slash damage, through the
            // normal damage path.
            private static void HelperHit(ZPackage k)
            {
                // The two ZDOIDs are read in send order, source then target, before the damage
                // value; both reads come first so the package is consumed even when one creature
                // is missing.
                var source = Find(k.ReadZDOID());
                var target = Find(k.ReadZDOID());
                float damage = k.ReadSingle();
                if (target == null || source == null) { SelfTest.Line("  helper: hit with a missing creature"); return; }
                var dmg = new HitData
                {
                    m_point = target.GetCenterPoint(),
                    m_dir = (target.transform.position - source.transform.position).normalized,
                    m_hitType = HitData.HitType.EnemyHit,
                };
                dmg.m_damage.m_slash = damage;
                // Setting the attacker makes the hit count as coming from that creature, not from
                // an unknown source.
                dmg.SetAttacker(source);
                target.Damage(dmg);
            }
        }

        /// <summary>
        /// What the camera helper sees while a case runs: noon, a clear sky, no HUD and no rune
        /// reveal. Done puts it all back.
        /// </summary>
        private sealed class Showcase
        {
            private readonly bool hud;
            private readonly bool tod;
            private readonly float time;

            public Showcase(bool noon)
            {
                var env = EnvMan.instance;
                // The debug clock state is saved before noon overrides it, so Done can restore
                // exactly what was there.
                tod = env != null && env.m_debugTimeOfDay;
                // With no EnvMan the saved time falls back to 0.5.
                time = env != null ? env.m_debugTime : 0.5f;
                if (noon && env != null)
                {
                    env.m_debugTimeOfDay = true;      // the sun is mid-sky instead of wherever the clock landed
                    env.m_debugTime = 0.5f;
                    env.SetForceEnvironment("Clear"); // no thunder grey
                }
                // The player's own HUD choice is saved so Done brings back that choice rather than
                // always showing the HUD.
                hud = global::Hud.instance != null && global::Hud.instance.m_userHidden;
                // Hide the HUD the way the player hides it with F1.
                if (global::Hud.instance != null)
                {
                    global::Hud.instance.m_userHidden = true;
                }
                RuneReveal.Muted = true;              // it is in the middle of the screen
            }

            public void Hud(bool on)
            {
                if (global::Hud.instance != null) global::Hud.instance.m_userHidden = !on;
            }

            public void Done()
            {
                // The recording camera is turned off and cleared first, so GameCamera is not left
                // following an old target.
                RagnCam.On = false;
                RagnCam.Who = null;
                RagnCam.Ragn = null;
                var env = EnvMan.instance;
                if (env != null)
                {
                    env.m_debugTimeOfDay = tod;
                    env.m_debugTime = time;
                    // An empty name lifts the forced weather; it runs even when noon was not asked
                    // for.
                    env.SetForceEnvironment("");
                }
                if (global::Hud.instance != null) global::Hud.instance.m_userHidden = hud;
                RuneReveal.Muted = false;
                // Put the camera back at combat distance.
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
            }
        }

        private sealed class DShot
        {
            public Projectile P;
            public Vector3 Pos, Vel;
            public float T, Ttl;
            /// <summary>
            /// Starts at 999 so the first measured distance is always smaller and replaces it.
            /// </summary>
            public float Closest = 999f;
            public float Power;
            public bool Copy, Returning, Stuck;
            public float StuckAt = -1f;
        }

        private sealed class DBoom
        {
            public float T;
            public Vector3 Pos;
            public float Power;
        }

        private sealed class DHit
        {
            public Character C;
            public float T;
            public HitData.DamageTypes D;
            public float Push;
            public float Stagger;
            public int Flags;
        }

        private sealed class DArea
        {
            public float Width, Extra, Range, Height, Offset, Ahead, Side;
        }

        private sealed class LiveBlow
        {
            public HitData.DamageTypes Damage;
            public float Stagger;
            public float Skill;
            public int Level;
            public bool Melee;
        }

        private sealed class SmeltCase
        {
            public string Label;          // shown next to the result
            public string Prefab;         // the smelter, placed fresh
            public int NOre = 3;
            public string Ore;
            public int NFuel = 6;
            public string Fuel;
            public string Product;        // what must come out
            public float Sec = 1f;
            public bool Owned;
            public Mod[] Mods = new Mod[0];
            public int Factor = 1;
            public float Wait = 20f;
            public float Speed = -1f;
            public bool Feed;
            public bool Stack;
            public bool Skip;
            public bool Rpc;
            public VacuumChest.Category? Vac;
            public bool VacFull;
            public SmeltCase() { }
        }
        private sealed class SoakMinute
        {
            public int Frames, Over50, Over100, Over200, Gc;
            public float Worst;
            public long Heap;
        }

        /// <summary>One explosion seen during a case.</summary>
        private sealed class T27Boom
        {
            public float T;
            public Vector3 Pos;
            public string Name;
            public bool Ours, Echo;
            /// <summary>
            /// -1 means the distance was not measured.
            /// </summary>
            public float ToTarget = -1f, ToBomb = -1f;
        }

        private sealed class CostBox
        {
            /// <summary>
            /// -1 means no cost has been recorded yet.
            /// </summary>
            public float Value = -1;
            public string Kind = "";
        }

        /// <summary>One player weapon prefab with its catalog row and damage.</summary>
        private sealed class WeaponRefRow
        {
            public string Prefab, Name, Cls, Source, Recipe2;
            public bool Pickaxe, HasRecipe;
            public int Level;
            public Heightmap.Biome Biome;
            public HitData.DamageTypes D, DL;
            public float Dmg, DmgLvl;
            public ItemDrop.ItemData.SharedData S;
        }
    }
}
