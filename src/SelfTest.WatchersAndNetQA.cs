/*
 * Holds the shared pieces of the self-test. Harmony patches watch blows taken by creatures,
 * projectile setups, centre messages, adrenaline gains, global-key sends and damage reaching
 * watched characters, and each records only while its flag or watch field is set. NetQA drives a
 * second client over routed RPCs: the driver calls Find to learn the helper's place from its
 * repeated hello, then Spawn, Hit, Inspect and Done. Each asking request carries an id that the
 * helper echoes in its answer, and the echo fills the NetQAResult waiting under that id. On the
 * other side, HelperRun keeps the helper alive and its creatures pinned until told done, then
 * destroys what it spawned, while Showcase saves and restores scene state around screenshots.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Gems;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Flags text that still carries one of the listed evade wordings, compared in lower case
        /// so any capitalisation matches.
        /// </summary>
        private sealed class SelfTestEvasionProbe
        {
            public bool Bad(string s)
            {
                // Null or empty text never counts as bad.
                if (string.IsNullOrEmpty(s))
                {
                    return false;
                }
                // The invariant culture keeps the lowering the same whatever the game's locale is.
                string low = s.ToLowerInvariant();
                return low.Contains("chance to evade a hit") || low.Contains("chance to evade a blow")
                       || low.Contains("шанс уклониться");
            }
        }

        /// <summary>
        /// Each call to SendGlobalKeys adds one to fullKeySends with no condition, so the count
        /// grows whether or not a test is recording.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(ZoneSystem), nameof(ZoneSystem.SendGlobalKeys))]
        private static class CountKeySends
        {
            private static void Prefix()
            {
                fullKeySends++;
            }
        }

        /// <summary>
        /// While gaOn is set, logs each blow a non-player character takes as total damage, attacker
        /// prefab name (or "-" when the hit has no attacker) and target prefab name.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class GaDamage
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                // Players are left out, so only blows landing on creatures are recorded.
                if (!gaOn || __instance == null || hit == null || __instance.IsPlayer())
                {
                    return;
                }
                Character attacker = hit.GetAttacker();
                gaBlows.Add((hit.GetTotalDamage(),
                    attacker != null ? Utils.GetPrefabName(attacker.gameObject) : "-",
                    Utils.GetPrefabName(__instance.gameObject)));
            }
        }

        /// <summary>
        /// While gaOn is set, logs every projectile that Setup configures with its distance from
        /// the local player; -1 marks that no local player existed.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Projectile), "Setup")]
        private static class GaProjectile
        {
            private static void Postfix(Projectile __instance)
            {
                if (!gaOn || __instance == null)
                {
                    return;
                }
                Player player = Player.m_localPlayer;
                gaShots.Add((Utils.GetPrefabName(__instance.gameObject),
                    player != null ? Vector3.Distance(__instance.transform.position, player.transform.position) : -1f));
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.Message))]
        private static class GaMessage
        {
            /// <summary>
            /// Only centre-screen messages shown to the local player are kept; other message types,
            /// empty text and other players' messages are ignored.
            /// </summary>
            private static void Prefix(Player __instance, MessageHud.MessageType type, string msg)
            {
                if (!gaOn || type != MessageHud.MessageType.Center || string.IsNullOrEmpty(msg))
                {
                    return;
                }
                if (__instance != Player.m_localPlayer)
                {
                    return;
                }
                gaSaid.Add(msg);
            }
        }

        /// <summary>
        /// Pairs a prefab name with a signature string and its weapon kind, caster and one-hand
        /// flags.
        /// </summary>
        private sealed class GaRep
        {
            public string Prefab;
            public string Sig;
            public WeaponKind Kind;
            public bool Caster;
            public bool OneHand;
        }

        /// <summary>
        /// Results gathered for one test run: what it fired, spawned and applied, what it cost and
        /// any errors.
        /// </summary>
        private sealed class GaRun
        {
            /// <summary>
            /// Builds a comparison key from what the run produced: the animation only when an
            /// attack happened (else "-"), then shot, spawned and status-effect names, "block" when
            /// blocking and "key" when Keys is above zero, joined with "|". Example: an attack with
            /// Anim "swing" and ShotNames "arrow" and nothing else gives "swing|arrow||||". Two
            /// runs with the same key behaved alike in these respects.
            /// </summary>
            public string Sig => (Attack ? Anim : "-") + "|" + ShotNames + "|" + BornNames + "|" + SeNames + "|" + (Block ? "block" : "") + "|" + (Keys > 0 ? "key" : "");
            public bool Attack;
            public bool Block;
            public bool Moved;
            public bool AnimMissing;
            public bool Stuck;
            public int Shots;
            public int Born;
            public int Se;
            public int Keys;
            public int Err0;
            public int Errs;
            public float Eitr;
            public float Stamina;
            public float Max;
            public float Sum;
            public string Anim = "";
            public string Provider = "own";
            public string Slot = "";
            public string Said = "";
            public string ShotNames = "";
            public string SeNames = "";
            public string BornNames = "";
            /// <summary>
            /// Keeps the characters the run brought into being, alongside the Born count and
            /// BornNames.
            /// </summary>
            public List<Character> BornList = new List<Character>();
        }

        /// <summary>
        /// Fakes gamepad input: while On, the input layer reports a gamepad as active and
        /// exclusive, and buttons queued with Press read as pressed down for one frame.
        /// </summary>
        private static class PadSim
        {
            internal static bool On;

            internal static void Press(string b)
            {
                // Stores the next frame number, so the press reads as down on exactly the
                // following frame; Press at frame 100 makes GetButtonDown(b) true only on frame
                // 101. A second Press before then just rewrites the same entry.
                down[b] = Time.frameCount + 1;
            }

            /// <summary>
            /// Maps a button name to the one frame it should read as pressed; entries stay after
            /// that frame but no longer match.
            /// </summary>
            private static readonly Dictionary<string, int> down = new Dictionary<string, int>();

            [HarmonyLib.HarmonyPatch(typeof(ZInput), nameof(ZInput.GetButtonDown))]
            private static class D
            {
                private static void Postfix(string name, ref bool __result)
                {
                    // Only turns a false into true, so a real press still reads as down, and
                    // nothing changes while On is off.
                    if (On && down.TryGetValue(name, out int f) && f == Time.frameCount)
                    {
                        __result = true;
                    }
                }
            }

            [HarmonyLib.HarmonyPatch(typeof(ZInput), nameof(ZInput.IsGamepadActive))]
            private static class G
            {
                /// <summary>
                /// Forces the gamepad check true while On, so code paths that branch on a gamepad
                /// take the simulated presses.
                /// </summary>
                private static void Postfix(ref bool __result)
                {
                    if (On)
                    {
                        __result = true;
                    }
                }
            }

            [HarmonyLib.HarmonyPatch(typeof(ZInput), nameof(ZInput.IsExclusiveGamepadActive))]
            private static class X
            {
                private static void Postfix(ref bool __result)
                {
                    if (On)
                    {
                        __result = true;
                    }
                }
            }
        }

        /// <summary>
        /// Records positive adrenaline gains of the local player, keeping at most the first 50.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.AddAdrenaline))]
        private static class AdrenCount1112
        {
            /// <summary>
            /// Runs ahead of other prefixes, so the value logged is the one the caller passed,
            /// before a later prefix can skip the call.
            /// </summary>
            [HarmonyLib.HarmonyPriority(Priority.First)]
            private static void Prefix(Player __instance, float v)
            {
                // The cap of 50 keeps the list bounded in long runs; zero and negative amounts are
                // not logged.
                if (__instance == Player.m_localPlayer && v > 0f && adrenCalls.Count < 50)
                {
                    adrenCalls.Add(v);
                }
            }
        }

        /// <summary>
        /// Describes a character build for a test: name, class, style, weapon, worn items, bag
        /// contents with amounts, skill levels, and optional setup, ally and counter.
        /// </summary>
        internal sealed class HmBuild
        {
            public string Name;
            public string Class;
            public HmStyle Style;
            public string Weapon;
            /// <summary>
            /// Arrays default to empty, so a build that sets none can still be looped over without
            /// null checks.
            /// </summary>
            public string[] Wear = new string[0];
            public (string Prefab, int Amount)[] Bag = new (string, int)[0];
            /// <summary>
            /// Rows is a factory, so the mods are built each time they are asked for rather than
            /// when the build is declared; the default yields none.
            /// </summary>
            public Func<Mod[]> Rows = () => new Mod[0];
            public (string, float)[] Skills = new (string, float)[0];
            public Action<Player> Setup;
            public float Range = 2.2f;
            public string Ally;
            public bool Levitate;
            public bool Secondary = true;
            public Func<int> Counter;
            public string Counts;
        }

        /// <summary>
        /// For the player stored in Watch, captures the fire damage and whether an attacker was set
        /// on each hit reaching RPC_Damage.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class Received
        {
            internal static Player Watch;
            /// <summary>
            /// Starts at -1, meaning no hit on the watched player has been seen.
            /// </summary>
            internal static float Fire = -1f;
            internal static bool HadAttacker;
            /// <summary>
            /// Priority.First makes this prefix read the hit before other prefixes on RPC_Damage
            /// can change it.
            /// </summary>
            [HarmonyLib.HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (Watch == null || __instance != Watch || hit == null)
                {
                    return;
                }
                Fire = hit.m_damage.m_fire;
                HadAttacker = hit.HaveAttacker();
            }
        }

        /// <summary>
        /// While KeepingAlive is set, lifts any health below 1 set on the local player up to 1, so
        /// the player cannot drop to zero during a test.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.SetHealth))]
        private static class KeepAlive
        {
            /// <summary>
            /// Priority.Last runs this after other prefixes, so a value they lowered is still
            /// lifted.
            /// </summary>
            [HarmonyLib.HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, ref float health)
            {
                // Health of 1 or more passes through unchanged; SetHealth(-40) and SetHealth(0.5)
                // on the local player both become SetHealth(1).
                if (health >= 1f
                    || !KeepingAlive
                    || !(__instance != null)
                    || !(__instance == Player.m_localPlayer))
                {
                    return;
                }
                health = 1f;
            }
        }

        /// <summary>
        /// Sums drops per category over N trials, with runes kept per name.
        /// </summary>
        private sealed class LootTally
        {
            public readonly Dictionary<string, double> Runes = new Dictionary<string, double>();
            public int N;
            public double GearM;
            public double GearR;
            public double GearL;
            public double Uniq;
            public double Cur;
            public double JewC;
            public double JewM;
            public double JewR;
            public double Other;

            /// <summary>
            /// Average per trial; with N of 0 it returns 0 instead of dividing by zero. Example: N
            /// 200 and v 50 give 0.25.
            /// </summary>
            public double Per(double v) => N > 0 ? v / N : 0;

            /// <summary>
            /// Turns a total into one drop in how many trials: N 200 and v 4 give "50"; a total of
            /// 0 or below shows "-".
            /// </summary>
            public string OneIn(double v) => v > 0 ? (N / v).ToString("0") : "-";

            /// <summary>
            /// Lists the five runes with the highest totals, each as name:average per trial with up
            /// to four decimals, so a total of 3 over N 100 shows as name:0.03.
            /// </summary>
            public string Top5()
            {
                List<string> r = new List<string>();
                foreach (KeyValuePair<string, double> kv in System.Linq.Enumerable.Take(
                             System.Linq.Enumerable.OrderByDescending(Runes, (KeyValuePair<string, double> e) => e.Value), 5))
                {
                    r.Add(kv.Key + ":" + Per(kv.Value).ToString("0.####"));
                }

                return string.Join(" ", r);
            }
        }

        /// <summary>
        /// Records the total of each hit reaching ApplyDamage on the character stored in On; Total
        /// stays -1 until one does.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class MaLastHit
        {
            public static Character On;
            public static float Total = -1f;

            private static void Prefix(Character __instance, HitData hit)
            {
                if (On != null && __instance == On && hit != null)
                {
                    Total = hit.GetTotalDamage();
                }
            }
        }

        /// <summary>
        /// For the character in Watch, keeps the summed damage of the latest hit reaching
        /// RPC_Damage.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
        private static class MovesBlowSeen
        {
            internal static Character Watch;
            internal static float Last = -1f;
            /// <summary>
            /// Priority.Last reads the hit after other prefixes have had their turn, unlike
            /// Received, which reads first on the same method.
            /// </summary>
            [HarmonyLib.HarmonyPriority(Priority.Last)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (Watch != null && __instance == Watch && hit != null)
                {
                    Last = hit.m_damage.GetTotalDamage();
                }
            }
        }

        /// <summary>
        /// On the first local-player spawn, adds a helper note reporting the gem aura, rune shield
        /// and bolt counters.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        private static class NetGemsNote
        {
            private static bool added;

            private static void Postfix(Player __instance)
            {
                // added is static, so the note is added once per process however often the player
                // spawns again.
                if (added || __instance != Player.m_localPlayer)
                {
                    return;
                }
                added = true;
                // The lambda reads the counters each time an answer is written, not at spawn.
                NetQA.HelperNotes.Add(() =>
                    string.Format("gems: aura rows held {0}, rune shield max {1:0}, bolts drawn {2}",
                        GemAuras.HeldCount, EnergyShield.Max, GemBolts.Received));
            }
        }

        /// <summary>
        /// Holds one helper answer. The defaults mark that nothing arrived yet: Id None and Hp -2,
        /// while -1 in Hp from the helper means no character was found.
        /// </summary>
        public sealed class NetQAResult
        {
            public ZDOID Id = ZDOID.None;
            public long Owner;
            public float Hp = -2f;
            public string Note = "";
            public bool Answered;
            public Vector3 At;
        }

        public static partial class NetQA
        {
            /// <summary>
            /// Routed-RPC sender id of the helper; 0 means no hello has been heard.
            /// </summary>
            public static long Peer;
            /// <summary>Where the helper said it stands, from its hello.</summary>
            public static Vector3 PeerAt;
            public static string PeerName = "";
            private static int nextReq;
            /// <summary>
            /// Time of the last hello; Find treats a helper unheard for more than 5 s as absent.
            /// </summary>
            private static float heardAt = -1f;
            /// <summary>
            /// The RPC instance the handlers were registered on; comparing it lets Register skip
            /// repeats and register again only when a different instance exists.
            /// </summary>
            private static ZRoutedRpc registered;

            /// <summary>
            /// Registers all six handlers on every client that calls it; the helper-only requests
            /// check Helper, so a driver that receives them does nothing.
            /// </summary>
            private static void Register()
            {
                if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance)
                {
                    return;
                }
                ZRoutedRpc r = ZRoutedRpc.instance;
                r.Register<ZPackage>("PT_QAAscHello", delegate (long sender, ZPackage k)
                {
                    // The hello goes to every peer, and a client ignores its own.
                    if (sender == ZNet.GetUID())
                    {
                        return;
                    }
                    // The read order must match HelperRun's writes: name, then position.
                    PeerName = k.ReadString();
                    PeerAt = k.ReadVector3();
                    Peer = sender;
                    heardAt = Time.time;
                });
                r.Register<ZPackage>("PT_QAAscAnswer", delegate (long sender, ZPackage k)
                {
                    int id = k.ReadInt();
                    // An answer whose id is no longer waiting, because it timed out or was already
                    // answered, is dropped.
                    if (!waiting.TryGetValue(id, out NetQAResult res))
                    {
                        return;
                    }
                    res.Id = k.ReadZDOID();
                    res.Owner = k.ReadLong();
                    res.Hp = k.ReadSingle();
                    // Note and position are read only if bytes remain, so a shorter answer still
                    // parses with an empty note and zero position.
                    res.Note = k.GetPos() < k.Size() ? k.ReadString() : "";
                    res.At = k.GetPos() < k.Size() ? k.ReadVector3() : Vector3.zero;
                    res.Answered = true;
                    waiting.Remove(id);
                });
                r.Register<ZPackage>("PT_QAAscSpawn", delegate (long sender, ZPackage k)
                {
                    if (!Helper)
                    {
                        return;
                    }
                    HelperSpawn(sender, k);
                });
                r.Register<ZPackage>("PT_QAAscHit", delegate (long sender, ZPackage k)
                {
                    if (!Helper)
                    {
                        return;
                    }
                    HelperHit(k);
                });
                r.Register<ZPackage>("PT_QAAscInspect", delegate (long sender, ZPackage k)
                {
                    if (!Helper)
                    {
                        return;
                    }
                    HelperInspect(sender, k);
                });
                r.Register<ZPackage>("PT_QAAscDone", delegate (long sender, ZPackage _)
                {
                    if (Helper)
                    {
                        helperDone = true;
                    }
                });
                // Recorded only after every handler is in, so a later call with the same instance
                // registers nothing twice.
                registered = r;
            }

            /// <summary>Waits for the helper, then moves next to it.</summary>
            public static IEnumerator Find(Player p, NetQAResult found, float wait = 120f)
            {
                // Polls every half second until a hello newer than 5 s is known or wait runs out;
                // t counts the requested waits, not measured time.
                Register();
                found.Answered = false;
                for (float t = 0f; t < wait && (Peer == 0 || Time.time - heardAt > 5f); t += 0.5f)
                {
                    yield return W(0.5f);
                }
                // Repeats the loop's test, so a Peer whose hellos stopped counts as absent.
                if (Peer == 0 || Time.time - heardAt > 5f)
                {
                    Line("  ! NetQA: no helper client (job newtry:nethelper) announced itself in " + wait.ToString("0") + " s");
                    yield break;
                }
                // Interest is a sphere around each ZDO owner, so being in each
                // other's game sees nothing. Stand where the helper stands.
                if (Vector3.Distance(p.transform.position, PeerAt) > 6f)
                {
                    // Lands 3 m to the side of the helper and 0.5 m up, not on top of it.
                    p.TeleportTo(PeerAt + Vector3.right * 3f + Vector3.up * 0.5f,
                        Quaternion.identity, true);
                    // Waits up to about 30 s for the teleport to finish, then 2 s more.
                    for (float t = 0f; t < 30f && p.IsTeleporting(); t += 0.25f)
                    {
                        yield return W(0.25f);
                    }
                    yield return W(2f);
                }

                // Success is marked with Owner set to the helper's peer id; on failure found stays
                // unanswered.
                found.Answered = true;
                found.Owner = Peer;
                Line(string.Format("  NetQA: helper {0} (peer {1}) at {2}, this client {3}",
                    PeerName, Peer, PeerAt.ToString("F0"), ZNet.GetUID()));
            }

            /// <summary>The zdo is simulated by one client at a time, and 0 until a spawn has landed.</summary>
            public static bool OwnedByOther(ZDOID id)
            {
                // True only when the zdo exists, has an owner, the owner is not this session and
                // the owner is the helper. Example: an owner of 0 right after spawning gives
                // false.
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                return zdo != null && zdo.GetOwner() != 0 && zdo.GetOwner() != ZDOMan.GetSessionID() &&
                       zdo.GetOwner() == Peer;
            }

            /// <summary>Owner without the peer check.</summary>
            public static long OwnerOf(ZDOID id)
            {
                // Returns 0 when the zdo manager or the zdo is missing.
                ZDO zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
                return zdo != null ? zdo.GetOwner() : 0;
            }

            public static void Done()
            {
                // Sends nothing when no helper is known or routed RPC is not up.
                Register();
                if (Peer == 0 || ZRoutedRpc.instance == null)
                {
                    return;
                }
                ZRoutedRpc.instance.InvokeRoutedRPC(Peer, "PT_QAAscDone", new ZPackage());
            }

            /// <summary>
            /// Resets res, files it under a fresh id in waiting, sends the id with the body as a
            /// nested package, then polls every 0.1 s until the answer handler sets Answered or
            /// wait runs out.
            /// </summary>
            private static IEnumerator Ask(string rpc, ZPackage body, NetQAResult res, float wait)
            {
                Register();
                res.Answered = false;
                res.Hp = -2f;
                if (Peer == 0)
                {
                    Line("  ! NetQA: " + rpc + " without a helper (call NetQA.Find first)");
                    yield break;
                }
                // Ids start at 1 and only grow, so an answer for an old id never finds a newer
                // request.
                int id = ++nextReq;
                waiting[id] = res;
                ZPackage p = new ZPackage();
                p.Write(id);
                p.Write(body);
                ZRoutedRpc.instance.InvokeRoutedRPC(Peer, rpc, p);
                for (float t = 0f; t < wait && !res.Answered; t += 0.1f)
                {
                    yield return W(0.1f);
                }
                // Removed either way, so an answer arriving after the timeout cannot fill res
                // later.
                waiting.Remove(id);
                if (!res.Answered)
                {
                    Line("  ! NetQA: no answer to " + rpc + " in " + wait.ToString("0") + " s");
                }
            }
            /// <summary>
            /// Characters the helper spawned, destroyed when HelperRun ends.
            /// </summary>
            private static readonly List<Character> spawned = new List<Character>();
            private static readonly List<GameObject> spawnedObjects = new List<GameObject>();
            private static bool helping;
            private static bool helperDone;
            /// <summary>
            /// Kept in fields so HelperRun can check with Contains whether these notes are already
            /// in the list.
            /// </summary>
            private static readonly Func<string> RavenNote = RavenHelperNote;
            private static readonly Func<string> PinNote = () => JotunHeir.LastPin.Length > 0 ? "pin: " + JotunHeir.LastPin : "";
            private static readonly Func<string> MinesNote = () =>
                string.Format("mines rx {0} rings {1}", Mines.FxReceived, Mines.LooksMade);

            /// <summary>
            /// Pins each held creature to its position every fixed step, clearing push force and
            /// velocity. A creature that is gone, dead or has lost health is released, so once hit
            /// it moves freely.
            /// </summary>
            private static void Hold()
            {
                // Walks backwards so RemoveAt does not skip the next entry.
                for (int i = holds.Count - 1; i >= 0; i--)
                {
                    (Character c, Vector3 at) = holds[i];
                    // The 0.01 margin means a max of 100 still holds at 99.995 but releases at
                    // 99.98.
                    if (c == null || c.IsDead() || c.GetHealth() < c.GetMaxHealth() - 0.01f)
                    {
                        holds.RemoveAt(i);
                        continue;
                    }
                    c.transform.position = at;
                    c.m_pushForce = Vector3.zero;
                    if (c.m_body != null)
                    {
                        c.m_body.position = at;
                        c.m_body.linearVelocity = Vector3.zero;
                    }
                }
            }

            /// <summary>
            /// Joins each non-empty note followed by "; "; a note that throws is skipped, so one
            /// failing reader does not block the answer.
            /// </summary>
            private static string Notes()
            {
                StringBuilder sb = new StringBuilder();
                foreach (Func<string> n in HelperNotes)
                {
                    try
                    {
                        string s = n();
                        if (!string.IsNullOrEmpty(s)) { sb.Append(s).Append("; "); }
                    }
                    catch { }
                }
                return sb.ToString();
            }

            private static void HelperSpawn(long sender, ZPackage outer)
            {
                // The id comes first and the body as a nested package after it, mirroring how Ask
                // wrapped them.
                int id = outer.ReadInt();
                ZPackage p = outer.ReadPackage();
                string prefab = p.ReadString();
                Vector3 pos = p.ReadVector3();
                bool tame = p.ReadBool();
                float health = p.ReadSingle();
                float yaw = p.GetPos() < p.Size() ? p.ReadSingle() : 0f;
                bool ground = p.GetPos() < p.Size() ? p.ReadBool() : true;
                bool hold = p.GetPos() < p.Size() && p.ReadBool();
                bool keepAilmentBase = p.GetPos() < p.Size() && p.ReadBool();
                GameObject prefabObject = ZNetScene.instance.GetPrefab(prefab);
                // An unknown prefab is answered at once with no zdo, owner 0 and health -1.
                if (prefabObject == null)
                {
                    Answer(sender, id, ZDOID.None, 0, -1);
                    return;
                }
                if (ground && ZoneSystem.instance != null &&
                    ZoneSystem.instance.GetGroundHeight(pos, out float gh))
                {
                    // Characters go 0.2 above the ground and other prefabs 0.2 below it; a ground
                    // height of 31.0 gives 31.2 for a creature and 30.8 otherwise.
                    pos.y = gh + (prefabObject.GetComponent<Character>() != null ? 0.2f : -0.2f);
                }
                GameObject o = UnityEngine.Object.Instantiate(prefabObject, pos, Quaternion.Euler(0f, yaw, 0f));
                Character c = o.GetComponent<Character>();
                if (c != null)
                {
                    if (tame)
                    {
                        c.SetTamed(true);
                    }
                    BaseAI ai = o.GetComponent<BaseAI>();
                    // Standing gunners turn and pitch their body itself; a
                    // copied one must hold the yaw it was given.
                    if (ai != null)
                    {
                        ai.enabled = false;
                    }
                    // Health of 0 or below keeps the prefab's own values.
                    if (health > 0f)
                    {
                        c.SetMaxHealth(health);
                        c.SetHealth(health);
                    }
                    spawned.Add(c);
                    if (hold)
                    {
                        // Holds at the ground-adjusted position, not the one sent.
                        holds.Add((c, pos));
                    }
                }
                ZNetView n = o.GetComponent<ZNetView>();
                // Non-character objects are tracked separately so HelperRun can destroy them too.
                if (c == null)
                {
                    spawnedObjects.Add(o);
                }
                Line(string.Format("  helper: spawned {0} for peer {1} at {2}, yaw {3:0}",
                    prefab, sender, pos.ToString("F1"), yaw));
                // Reports the zdo id and owner as this client sees them right after spawning, and
                // where the object actually ended up.
                Answer(sender, id, n != null ? n.GetZDO().m_uid : ZDOID.None, n != null ? n.GetZDO().GetOwner() : 0,
                    c != null ? c.GetHealth() : -1f, o.transform.position);
            }

            /// <summary>
            /// Reports the owner, health and position of any zdo: owner 0 without a zdo, health -1
            /// without a character, zero position without an instance.
            /// </summary>
            private static void HelperInspect(long sender, ZPackage outer)
            {
                int id = outer.ReadInt();
                ZDOID z = outer.ReadPackage().ReadZDOID();
                Character c = Find(z);
                ZDO zdo = ZDOMan.instance.GetZDO(z);
                GameObject inst = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(z) : null;
                Answer(sender, id, z, zdo != null ? zdo.GetOwner() : 0, c != null ? c.GetHealth() : -1f,
                    inst != null ? inst.transform.position : Vector3.zero);
            }

            private static Character Find(ZDOID id)
            {
                GameObject o = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
                return o != null ? o.GetComponent<Character>() : null;
            }

            /// <summary>
            /// Runs the helper side: registers handlers, sets up the notes and god mode, goes to
            /// the arena, then serves requests until told done or ten minutes pass, and clears up.
            /// </summary>
            public static IEnumerator HelperRun(Player p)
            {
                helping = true;
                helperDone = false;
                Register();
                // The pin note joins only when it is not already in the list.
                if (!HelperNotes.Contains(PinNote))
                { HelperNotes.Add(PinNote); }
                JotunHeir.PinDiagnostics = true;
                if (!HelperNotes.Contains(RavenNote)) { HelperNotes.Add(RavenNote); }
                if (!HelperNotes.Contains(MinesNote)) { HelperNotes.Add(MinesNote); }
                p.SetGodMode(true);
                yield return ToArena(p);
                Line(string.Format("  helper: in the arena at {0}, uid {1}, player {2}", p.transform.position.ToString("F0"), ZNet.GetUID(), p.GetPlayerName()));
                // The hello goes out while we wait, roughly once a second, so
                // a driver that came into the world late still finds us.
                float until = Time.time + 600f;
                // Starting at 0 sends the first hello on the first pass.
                float nextHello = 0f;
                while (!helperDone && Time.time < until)
                {
                    if (Time.time >= nextHello && ZRoutedRpc.instance != null)
                    {
                        nextHello = Time.time + 1f;
                        Register();
                        ZPackage hello = new ZPackage();
                        hello.Write(p.GetPlayerName());
                        hello.Write(p.transform.position);
                        // Target 0 sends the hello to every peer, so a driver that joins later
                        // still hears it.
                        ZRoutedRpc.instance.InvokeRoutedRPC(0, "PT_QAAscHello", hello);
                    }
                    // God mode is reapplied each step, and health is refilled whenever it falls
                    // below half.
                    p.SetGodMode(true);
                    if (p.GetHealth() < p.GetMaxHealth() * 0.5f)
                    {
                        p.SetHealth(p.GetMaxHealth());
                    }
                    // Runs every fixed step so held creatures stay put against physics.
                    Hold();
                    yield return new WaitForFixedUpdate();
                }
                Line("  helper: " + (helperDone ? "told done" : "10 min passed") + ", spawned " + spawned.Count);
                foreach (Character c in spawned)
                {
                    if (c != null)
                    {
                        // Destroyed through ZNetScene so the networked object goes with them.
                        ZNetScene.instance.Destroy(c.gameObject);
                    }
                }
                foreach (GameObject o in spawnedObjects)
                {
                    if (o != null)
                    {
                        ZNetScene.instance.Destroy(o);
                    }
                }
                spawned.Clear();
                spawnedObjects.Clear();
                holds.Clear();
                // Clearing helping makes later helper-only requests do nothing.
                helping = false;
                Line("  nethelper: OK");
            }
        }

        /// <summary>
        /// Accumulated ticks and call count under one name; Ticks divided by Calls gives the
        /// average per call.
        /// </summary>
        private sealed class P69Stat
        {
            public string Name;
            public long Ticks;
            public int Calls;
        }

        /// <summary>
        /// State kept about one projectile fired by the local player, with the frame it was set up
        /// on.
        /// </summary>
        private sealed class RvShot
        {
            public Projectile P;
            public string Name;
            public bool Cont;
            public bool Pool;
            public bool Tag;
            public bool Classed;
            public bool Sampled;
            public bool Seen;
            public bool Look;
            public int Frame;
            public string Shows = "";
        }

        /// <summary>
        /// Flags are only ORed in, so a flag set by an earlier call stays set. A destroyed
        /// projectile leaves both flags untouched.
        /// </summary>
        private static void RvClass(RvShot s)
        {
            if (s.P == null) return;
            s.Pool |= s.P.GetComponent<PassiveTree.Ravens.RavenPool.RavenShot>() != null;
            s.Tag |= (CriticalHits.ShotTags(s.P) & HitTag.Raven) != 0;
        }

        [HarmonyLib.HarmonyPatch(typeof(Projectile), "Setup")]
        private static class RvSetup
        {
            /// <summary>
            /// Priority -1 sits below even Priority.Last, so this postfix runs after all others on
            /// Setup.
            /// </summary>
            [HarmonyLib.HarmonyPriority(-1)]
            private static void Postfix(Projectile __instance, Character owner, bool __runOriginal)
            {
                // A false __runOriginal means a prefix skipped Setup, and such calls are not
                // recorded; shots not owned by the local player are ignored too.
                if (!rvOn || !__runOriginal || __instance == null || owner == null || owner != Player.m_localPlayer)
                {
                    return;
                }
                // RvClass is then called on the entry just added.
                rvShots.Add(new RvShot { P = __instance, Name = Utils.GetPrefabName(__instance.gameObject), Cont = ProjMods.IsContinuation(__instance), Frame = Time.frameCount });
                RvClass(rvShots[rvShots.Count - 1]);
            }
        }
    }
}
