/*
 * Harmony patches that count combat events during the self-test checks, a set of small records the
 * checks fill, two console command registrations and an audio tap that writes a WAV file. Every
 * patch only reads or writes static fields of SelfTest, such as rvOn, rvHits, saOn, saBlows,
 * rcBlocks and swarmStings, so they stay independent of one another. The rv counters and the sa
 * recording only collect while their flag is set. RvAoe wraps Aoe.OnHit and sets rvAoe for the
 * duration of that call, so any Character.Damage reached from inside it can report which area
 * effect caused the hit.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gems;
using UnityEngine;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Runs before Character.Damage, so it sees the hit as the caller built it, not as Damage
        /// later reduces it.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class RvDamage
        {
            static void Prefix(Character __instance, HitData hit)
            {
                // Only counts while rvOn is set, and only positive hits the local player lands on
                // non-player characters.
                if (!rvOn || __instance == null || hit == null || __instance.IsPlayer()
                    || hit.GetAttacker() != Player.m_localPlayer || hit.GetTotalDamage() <= 0f)
                    return;
                // A hit tagged Raven always counts as a raven hit, even when it also carries a
                // derived tag. A hit with a derived tag but no Raven, such as Aftershock alone,
                // counts as born and stops here. Example: Aftershock|Raven adds one to both rvHits
                // and rvRavenHits, while Aftershock alone adds one to rvBorn only.
                HitTag t = CriticalHits.TagsOf(hit);
                if ((t & HitTag.Raven) == 0
                    && (t & (HitTag.Aftershock | HitTag.Spore | HitTag.Created | HitTag.Transferred
                        | HitTag.Repeated | HitTag.Phantom | HitTag.Spectral | HitTag.Resonance
                        | HitTag.Gem)) != 0)
                {
                    rvBorn++;
                    rvPlainTags.Add("born " + t);
                    return;
                }
                rvHits++;
                if ((t & HitTag.Raven) != 0) rvRavenHits++;
                else
                {
                    rvPlainTags.Add(t.ToString());
                    // Only the first two untagged hits get a call trace. Skip(1) drops this
                    // Prefix's own frame, and Take(9) keeps the nine callers after it. The trace
                    // is prefixed with the current area effect's prefab name, or "-" when no
                    // Aoe.OnHit is running.
                    if (rvTrace.Count < 2)
                        rvTrace.Add("aoe " + (rvAoe ?? "-") + " | "
                            + string.Join(" < ", new StackTrace().GetFrames().Skip(1).Take(9)
                                .Select(f => f.GetMethod()?.DeclaringType?.Name + "." + f.GetMethod()?.Name)));
                }
            }
        }

        // the aoe that hurt is on the stack; remember it only while checks run, so
        // nobody else's booms are counted.
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.OnHit))]
        static class RvAoe
        {
            /// <summary>
            /// __state holds the previous rvAoe, so an OnHit nested inside another OnHit gives back
            /// the outer name when it ends.
            /// </summary>
            static void Prefix(Aoe __instance, out string __state)
            {
                __state = rvAoe;
                if (rvOn && __instance != null) rvAoe = Utils.GetPrefabName(__instance.gameObject);
            }
            /// <summary>
            /// A finalizer runs whether OnHit returns or throws, so rvAoe is always restored.
            /// Returning the same exception lets it propagate unchanged.
            /// </summary>
            static Exception Finalizer(Exception __exception, string __state)
            {
                rvAoe = __state;
                return __exception;
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        static class ReviewCBlockCount
        {
            static void Postfix(Humanoid __instance, bool __result)
            {
                // __result is true only when the block succeeded, and only the local player's
                // blocks are counted.
                if (__result && __instance == Player.m_localPlayer) rcBlocks++;
            }
        }
        /// <summary>
        /// Registering in the InitTerminal postfix makes the command available once the game's
        /// terminal has set up its commands.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        static class SkillShowRegister
        {
            static void Postfix()
            {
                DevKits.Register("skillshow",
                    "<list numbers 1,4,6 | a-b> - the skills staged as the audit does, live, 5 s each",
                    (p, args) =>
                    {
                        // nt is created only if missing, so any text already gathered is kept. The
                        // first argument is passed as the list of skills to run, or null when none
                        // is given.
                        nt ??= new System.Text.StringBuilder();
                        Host.StartCoroutine(ByName("SkillAuditStep", p,
                            args is { Length: > 0 } ? args[0] : null, true));
                        return "skill show started";
                    });
            }
        }
        sealed class SpiritCam
        {
            public static Transform Target;
            public static Player Who;
            [HarmonyPatch(typeof(GameCamera), nameof(GameCamera.LateUpdate))]
            static class Place
            {
                static bool Prepare() => false;
                static void Postfix(GameCamera __instance)
                {
                    if (Target == null || Who == null) return;
                    // The box starts as a zero-size point at the target and grows to cover each
                    // enabled renderer, leaving out particle renderers so effects do not shift the
                    // aim point.
                    Bounds b = new Bounds(Target.position, Vector3.zero);
                    foreach (Renderer r in Target.GetComponentsInChildren<Renderer>())
                        if (r.enabled && r is not ParticleSystemRenderer) b.Encapsulate(r.bounds);
                    Vector3 look = b.center;
                    // The camera sits 1.35 to the right of the player's facing, 0.75 ahead and
                    // 0.35 up from that centre, then turns back to look at the centre.
                    Vector3 pos = look + Who.transform.right * 1.35f + Who.transform.forward * 0.75f
                        + Vector3.up * 0.35f;
                    __instance.transform.position = pos;
                    __instance.transform.rotation = Quaternion.LookRotation(look - pos);
                }
            }
        }
        sealed class SaBlow
        {
            public float Dmg, Push;
            public Character Who;
            public HitData.DamageTypes D;
            public bool Mine;
            public string Tags;
            public int Id;
            public int Gem;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class SaDamage
        {
            /// <summary>
            /// Damage to the local player only adds to saSelf, and damage to other players is
            /// ignored. Every hit on a non-player is kept, including hits from other attackers,
            /// with Mine telling them apart.
            /// </summary>
            static void Postfix(Character __instance, HitData hit)
            {
                if (!saOn || __instance == null || hit == null) return;
                if (__instance.IsPlayer())
                {
                    if (__instance == Player.m_localPlayer) saSelf += hit.GetTotalDamage();
                    return;
                }
                saBlows.Add(new SaBlow
                {
                    Dmg = hit.GetTotalDamage(), Push = hit.m_pushForce,
                    Who = __instance, D = hit.m_damage,
                    Mine = hit.GetAttacker() == Player.m_localPlayer,
                    Tags = HitContext.Current.ToString(), Id = CriticalHits.AttackOf(hit),
                    Gem = CriticalHits.GemOf(hit)
                });
            }
        }
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        static class SaProjectile
        {
            static void Postfix(Projectile __instance)
            {
                // Counts each projectile set up with the local player as its owner while saOn is
                // set.
                if (saOn && __instance != null && __instance.m_owner == Player.m_localPlayer) saShots++;
            }
        }
        /// <summary>
        /// The full parameter list selects one specific overload of CriticalHits.Weapon.
        /// </summary>
        [HarmonyPatch(typeof(CriticalHits), nameof(CriticalHits.Weapon), new[]
        {
            typeof(WeaponProfile), typeof(StatSet), typeof(Subjects), typeof(bool),
            typeof(HitData), typeof(Subjects?)
        })]
        static class SaNoCrit
        {
            static void Postfix(ref float __result)
            {
                // While saOn is set, every result of this overload is forced to zero.
                if (saOn) __result = 0f;
            }
        }
        sealed class SaObs
        {
            public bool Fired, Attack;
            public string Said = "", Tags = "";
            public float Max, Sum, SumAll, Push, Eitr, Stamina, Self, Gain, Ward, EitrEnd;
            public readonly float[] Types = new float[8];
            public int Blows;
            public readonly float[] Feed = new float[5];
            public readonly float[] Chance = new float[5];
            public float BornHp;
            public Dictionary<string, (float, float)> Win = new();
            public string WinText = "";
            public int Foes;
            public float SeFoe, SeSelf, Corr;
            public int Shots, Born, MainBlows;
            public int Foreign, NoAttack, Stacks, NoGem;
            public bool Charged;
        }
        sealed class SaPlan
        {
            public GemDef Target;
            public string Layout = "std";
            public bool Thrice;
            public GaRep Weapon;
        }
        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        static class SwarmStingCount
        {
            /// <summary>
            /// RPC_Damage runs where the hit is received, so this counts mosquito hits on the local
            /// player. It does not check any on-flag, so it counts for as long as the patch is
            /// applied.
            /// </summary>
            static void Prefix(Character __instance, HitData hit)
            {
                if (hit != null && __instance != null && __instance == Player.m_localPlayer
                    && RarityMods4.Swarm.IsMosquito(hit.GetAttacker()))
                    swarmStings++;
            }
        }

        // audio capture: OnAudioFilterRead hands over every rendered buffer; it is
        // recorded only while On is set.
        sealed class DwTap : MonoBehaviour
        {
            /// <summary>
            /// Each entry is a copy of one rendered buffer with the channels interleaved.
            /// </summary>
            internal readonly List<float[]> Blocks = new();
            internal int Channels = 2;
            internal long StartMs;
            /// <summary>
            /// volatile because On is set on the main thread and read on the audio thread.
            /// </summary>
            internal volatile bool On;
            /// <summary>
            /// Unity calls this on the audio thread. The buffer is copied because data is only
            /// valid during the call, and the list is locked because Save reads it from another
            /// thread. StartMs is stamped with the Unix time in milliseconds at the first recorded
            /// buffer.
            /// </summary>
            void OnAudioFilterRead(float[] data, int channels)
            {
                if (!On) return;
                if (StartMs == 0) StartMs = System.DateTimeOffset.Now.ToUnixTimeMilliseconds();
                Channels = channels;
                float[] copy = new float[data.Length];
                System.Array.Copy(data, copy, data.Length);
                lock (Blocks) Blocks.Add(copy);
            }
            /// <summary>
            /// Stops recording, snapshots the buffers under the lock, and writes a 44-byte 16-bit
            /// PCM header followed by the samples. total counts samples across all channels, so the
            /// data size is total*2 bytes and the RIFF size is 36 more than that. Example: stereo
            /// at 48000 Hz gives a byte rate of 48000*2*2 = 192000 and a block align of 4.
            /// </summary>
            internal void Save(string file)
            {
                On = false;
                float[][] all;
                lock (Blocks) all = Blocks.ToArray();
                int total = all.Sum(b => b.Length);
                int rate = AudioSettings.outputSampleRate;
                using (var w = new System.IO.BinaryWriter(System.IO.File.Create(file)))
                {
                    w.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
                    w.Write(36 + total * 2);
                    w.Write(System.Text.Encoding.ASCII.GetBytes("WAVEfmt "));
                    w.Write(16); w.Write((short)1); w.Write((short)Channels); w.Write(rate);
                    w.Write(rate * Channels * 2); w.Write((short)(Channels * 2)); w.Write((short)16);
                    w.Write(System.Text.Encoding.ASCII.GetBytes("data"));
                    w.Write(total * 2);
                    foreach (var block in all)
                        foreach (float f in block)
                            w.Write((short)Mathf.Clamp(Mathf.RoundToInt(f * 32767f), short.MinValue, short.MaxValue));
                }
                // The start stamp goes to a sibling file whose name replaces ".wav" with
                // "-start.txt", so the audio can be lined up with other timings.
                System.IO.File.WriteAllText(file.Replace(".wav", "-start.txt"),
                    StartMs.ToString());
            }
        }

        /// <summary>
        /// A Random whose Next(int) always picks the last index of the pool and records how often
        /// it was asked and how large the pool was. Example: Next(5) returns 4 and sets PoolSize to
        /// 5. The seed 7 only affects the methods that are not overridden.
        /// </summary>
        sealed class LastCorruptionPoolEntry : System.Random
        {
            public int Draws, PoolSize;
            public LastCorruptionPoolEntry() : base(7) { }
            public override int Next(int maxValue)
            {
                Draws++;
                PoolSize = maxValue;
                return maxValue - 1;
            }
        }

        internal sealed class VrUnusualSE : SE_Stats
        {
            /// <summary>
            /// Sets the lightning modifier to Resistant whatever it was before, leaving the other
            /// damage types as they came in.
            /// </summary>
            public override void ModifyDamageMods(ref HitData.DamageModifiers modifiers)
            {
                modifiers.m_lightning = HitData.DamageModifier.Resistant;
            }
        }
        sealed class ShowItem
        {
            public PassiveTree.Gems.GemDef Def;
            public string[] Gear;
            public string[] Beside = new string[0];
            public bool Alt, Block, Hold, Staff;
            public string StaffWord;
            public float Range;
            public bool KillFirst;
            public Mod[] Rows = new Mod[0];
        }
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        static class ShowcaseRegister
        {
            static void Postfix()
            {
                // ShowRun handles the command's arguments each time it is entered.
                DevKits.Register("showcase",
                    "[from N|gem id] - every skill shown for 5 s: its weapon in hand, the gem alone on the board, dummies ahead, the button pressed for you; again - stop",
                    (pl, a) => (string)ByMethod("ShowRun")?.Invoke(null, new object[] { pl, a }) ?? "showcase: not built");
            }
        }
    }
}
