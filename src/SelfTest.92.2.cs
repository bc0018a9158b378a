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
            public static string PeerName = "";
            private static float heardAt = -1f;
            private static readonly Dictionary<int, SelfTest.NetQAResult> waiting = new Dictionary<int, SelfTest.NetQAResult>();
            private static readonly List<Character> spawned = new List<Character>();
            private static readonly List<GameObject> spawnedObjects = new List<GameObject>();
            private static readonly List<(Character c, Vector3 pos)> holds = new List<(Character, Vector3)>();

            public static readonly List<System.Func<string>> HelperNotes = new List<System.Func<string>>();

            // The peer asks this game to spawn a prefab at a spot. It is spawned here and the
            // answer carries its ZDOID, owner, health and position.
            private static void HelperSpawn(long sender, ZPackage outer)
            {
                int tag = outer.ReadInt();
                var p = outer.ReadPackage();
                string prefab = p.ReadString();
                Vector3 at = p.ReadVector3();
                bool tame = p.ReadBool();
                float hp = p.ReadSingle();
                // Trailing fields are optional so older, shorter requests still read: each is read
                // only while bytes remain, else yaw 0, ground snap on, no hold, no idle.
                float yaw = p.GetPos() < p.Size() ? p.ReadSingle() : 0f;
                bool ground = p.GetPos() < p.Size() ? p.ReadBool() : true; // snap to terrain first
                bool hold = p.GetPos() < p.Size() && p.ReadBool();          // freeze it after
                bool idle = p.GetPos() < p.Size() && p.ReadBool();

                GameObject asset = ZNetScene.instance.GetPrefab(prefab);
                // An unknown prefab still gets an answer, with ZDOID.None and health -1, so the
                // peer's waiting entry for this tag is settled instead of left hanging.
                if (asset == null) { Answer(sender, tag, ZDOID.None, 0, -1, Vector3.zero); return; }

                float ground0;
                if (ground && ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(at, out ground0))
                    at.y = ground0 + (asset.GetComponent<Character>() != null ? 0.2f : -0.2f);
                var go = UnityEngine.Object.Instantiate(asset, at, Quaternion.Euler(0, yaw, 0));
                var ch = go.GetComponent<Character>();
                if (ch != null)
                {
                    if (tame) ch.SetTamed(true);
                    var brain = go.GetComponent<BaseAI>();
                    // Turn its brain off so it stays where it was put.
                    if (brain != null) brain.enabled = false;
                    // Max health is set before health, so a value above the prefab's default is
                    // not cut back to the old maximum.
                    if (hp > 0) { ch.SetMaxHealth(hp); ch.SetHealth(hp); }
                    spawned.Add(ch);
                    // The snapped spot is recorded, so Hold keeps the creature where it landed
                    // rather than at the requested height.
                    if (hold) holds.Add((ch, at));
                }
                var nv = go.GetComponent<ZNetView>();
                // Objects without a Character are tracked apart so they are cleaned up too.
                if (ch == null) spawnedObjects.Add(go);
                SelfTest.Line($"  helper: spawned {prefab} for peer {sender} at {at.ToString("F1")}, yaw {yaw:0}");
                // The answer reports where the object actually ended up, which can differ from the
                // requested spot after the ground snap.
                Answer(sender, tag, nv != null ? nv.GetZDO().m_uid : ZDOID.None,
                    nv != null ? nv.GetZDO().GetOwner() : 0, ch != null ? ch.GetHealth() : -1,
                    go.transform.position);
            }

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

            /// <summary>
            /// Answers with the same fields as a spawn: owner 0, health -1 or position zero when
            /// the object, its ZDO or its Character is not found here.
            /// </summary>
            private static void HelperInspect(long sender, ZPackage outer)
            {
                int tag = outer.ReadInt();
                var k = outer.ReadPackage();
                var id = k.ReadZDOID();
                var ch = Find(id);
                // The owner comes from the ZDO, which can exist even when no instance is loaded in
                // this game.
                var nv = ZDOMan.instance.GetZDO(id);
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                Answer(sender, tag, id, nv != null ? nv.GetOwner() : 0,
                    ch != null ? ch.GetHealth() : -1, go != null ? go.transform.position : Vector3.zero);
            }

            /// <summary>
            /// Returns null when the scene is not up, the object is not loaded here or it has no
            /// Character.
            /// </summary>
            private static Character Find(ZDOID id)
            {
                var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                return go != null ? go.GetComponent<Character>() : null;
            }

            public static IEnumerator HelperRun(Player p)
            {
                helping = true; helperDone = false;
                Register();
                // The pin note is added only to an empty list, so repeated runs do not stack
                // copies of it.
                if (HelperNotes.Count == 0)
                    HelperNotes.Add(() => JotunHeir.LastPin.Length > 0 ? "pin: " + JotunHeir.LastPin : "");
                JotunHeir.PinDiagnostics = true;
                // Also report the Mines' effect counters.
                if (!HelperNotes.Contains((System.Func<string>)MinesNote)) HelperNotes.Add(MinesNote);

                // God mode is set before the trip to the arena so the player cannot die on the
                // way.
                p.SetGodMode(true);
                yield return ToArena(p);
                SelfTest.Line($"  helper: in the arena at {p.transform.position.ToString("F0")}, uid {ZNet.GetUID()}, player {p.GetPlayerName()}");

                // Announce every second, for up to 10 minutes, until the host says it is done.
                float until = Time.time + 600f, nextHello = 0f;
                while (!helperDone && Time.time < until)
                {
                    // Register is repeated with every hello, so the handlers are back in place if
                    // the routed RPC instance has changed since the last one.
                    if (Time.time >= nextHello && ZRoutedRpc.instance != null)
                    {
                        nextHello = Time.time + 1f;
                        Register();
                        var hello = new ZPackage();
                        hello.Write(p.GetPlayerName());
                        hello.Write(p.transform.position);
                        // Target 0 sends the hello to everyone, so the host hears it without
                        // knowing this game's uid.
                        ZRoutedRpc.instance.InvokeRoutedRPC(0, "PT_QAAscHello", hello);
                    }
                    // Keep the helper's own player alive while it serves.
                    p.SetGodMode(true);
                    // Below half health the player is filled back to full, on top of god mode.
                    if (p.GetHealth() < p.GetMaxHealth() * 0.5f) p.SetHealth(p.GetMaxHealth());
                    Hold();
                    // One pass per physics step, so Hold pins held creatures as often as physics
                    // moves them.
                    yield return new WaitForFixedUpdate();
                }
                SelfTest.Line($"  helper: {(helperDone ? "told done" : "10 min passed")}, spawned {spawned.Count}");
                // Entries may already be destroyed; Unity's null check skips them. Objects are
                // removed through ZNetScene so their network copies go too.
                foreach (var ch in spawned) if (ch != null) ZNetScene.instance.Destroy(ch.gameObject);
                foreach (var go in spawnedObjects) if (go != null) ZNetScene.instance.Destroy(go);
                // The lists are emptied so a later run starts with no stale entries.
                spawned.Clear(); spawnedObjects.Clear(); holds.Clear();
                helping = false;
                SelfTest.Line("  nethelper: OK");
            }
            private static readonly System.Func<string> MinesNote = () =>
                $"mines rx {Mines.FxReceived} rings {Mines.LooksMade}";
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

        private sealed class PfLent
        {
            public MethodBase M;
            public string Owner;
            public HarmonyPatchType T;
            public Patch P;
        }

        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class ReviewCBlockCount
        {
            static void Postfix(Humanoid __instance, bool __result)
            {
                // Only blocks that succeeded and were made by the local player are counted.
                if (__result && __instance == Player.m_localPlayer) rcBlocks++;
            }
        }
        private sealed class P69Stat
        {
            public string Name;
            public long Ticks;
            public int Calls;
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


        /// <summary>A status that makes its wearer resistant to lightning damage.</summary>
        internal sealed class VrUnusualSE : SE_Stats
        {
            public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
            {
                // Only lightning is changed; all other modifiers pass through as they came in.
                modifiers.m_lightning = HitData.DamageModifier.Resistant;
            }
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
