/*
 * Drives the game from the start menu into a test world, runs the test phase named by Phase, and
 * writes the results to the file named by Out. Harmony patches serve as the hooks. The Menu
 * postfix on FejdStartup.Update and the InWorld postfix on Player.Update share the step counter,
 * the at timer and inWorldSince. Step 0 picks or creates the character, step 1 picks or creates
 * the world or connects to a local host, step 2 waits in the world, step 3 marks the phase as
 * started, and 9 halts the menu driver. Other patches pose still cameras, set the audio volume,
 * record the game's own item names, block raids and nearby spawns during a new try, and log rock
 * and character damage for the probes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Text;
using System.Text.RegularExpressions;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using PassiveTree.Gems;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Selnotix.Api;
using Object = UnityEngine.Object;

namespace PassiveTree;

/// <summary>
///     Dev only: drives the game through scripted test phases.
/// </summary>
public static partial class SelfTest
{

    /// <summary>
    /// Adds one to bad on a failed check and writes the text indented, with a FAIL marker when it
    /// fails. For example, Check(false, "x", ref bad) with bad at 2 leaves bad at 3 and writes "  x
    /// ! FAIL".
    /// </summary>
    private static void Check(bool ok, string text, ref int bad)
    {
        if (!ok) bad++;
        Line("  " + text + (ok ? "" : " ! FAIL"));
    }

    /// <summary>
    /// The sum of four counters. A rise in this total across an action shows that at least one of
    /// them fired, but not which one.
    /// </summary>
    internal static int Charges() =>
        PolearmSkills.Bursts + ClubSkills.Shatters + ClubSkills.Quakes + SpearSkills.JavelinBursts;
    /// <summary>
    /// Gives "-" for a null attack. Otherwise it gives the animation name, the damage multiplier
    /// with up to two decimals (1.5 gives "x1.5", 1.234 gives "x1.23"), and the id of the craft
    /// that made the attack, or "own" when MadeBy returns null.
    /// </summary>
    internal static string AtkText(Attack attack)
    {
        if (attack == null)
            return "-";
        AltAttacks.Provider made = AltAttacks.MadeBy(attack);
        return $"{attack.m_attackAnimation} x{attack.m_damageMultiplier:0.##} by {made?.Id ?? "own"}";
    }

    /// <summary>
    ///     A still camera that films a fighter from behind and to the side,
    ///     aimed between the fighter and the focus when the focus stands close.
    /// </summary>
    private static class BerserkerShowcase
    {
        /// <summary>
        /// The pose is applied only while On is set and Player is a live object, because the Unity
        /// bool check fails for destroyed objects too.
        /// </summary>
        public static bool On;
        public static Player Player;
        public static Character Focus;
        /// <summary>
        /// The facing the camera films along. Its height part is dropped before use.
        /// </summary>
        public static Vector3 Forward;
        /// <summary>
        /// Built on first use. Zero means it hasn't been built yet.
        /// </summary>
        private static int mask;

        /// <summary>
        /// Casts a sphere of radius 0.25 from one point toward the other, over their distance,
        /// against the listed layers and ignoring triggers. A hit means solid geometry would stand
        /// between the camera and its look point.
        /// </summary>
        private static bool Blocked(Vector3 from, Vector3 to)
        {
            if (mask == 0)
                mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "vehicle");
            Vector3 d = to - from;
            return Physics.SphereCast(from, 0.25f, d.normalized, out _, d.magnitude, mask,
                QueryTriggerInteraction.Ignore);
        }

        // Poses the camera behind and beside the fighter, facing the target.
        [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
        private static class Place
        {
            /// <summary>
            /// Returning true from Prepare lets Harmony apply this patch.
            /// </summary>
            private static bool Prepare() => true;

            /// <summary>
            /// Runs after the game's own camera update, so this pose replaces whatever the game set
            /// for that frame, on every frame.
            /// </summary>
            private static void Postfix(GameCamera __instance)
            {
                if (!On || !Player)
                    return;
                Vector3 fw = Forward;
                fw.y = 0f;
                // A length under 0.01 is treated as no direction. A forward pointing straight up
                // or down becomes near zero once its height is dropped, so the player's own
                // forward is used instead.
                if (fw.sqrMagnitude < 1e-4f)
                    fw = Player.transform.forward;
                fw.Normalize();
                // Cross(up, forward) points to the fighter's right in Unity's axes, so adding side
                // moves the camera to the right flank.
                Vector3 side = Vector3.Cross(Vector3.up, fw);
                // The target sits between fighter and focus when the focus
                // stands close, else a little ahead of the fighter.
                Vector3 target = Focus && (Focus.transform.position - Player.transform.position).sqrMagnitude < 36f
                    ? (Player.transform.position + Focus.transform.position) * 0.5f
                    : Player.transform.position + fw * 0.6f;
                // Close means under 6 metres, since 36 is compared with the squared distance. A
                // focus 4 metres away puts the target midway, 2 metres from each. The look point
                // sits one metre above the target.
                Vector3 at = target + Vector3.up * 1.0f;
                // ArenaFlat sets how far back the camera sits. With fw along +z, the camera stands
                // ArenaFlat metres behind the fighter, 2.6 to the right and 1.6 up.
                Vector3 pos = Player.transform.position - fw * ArenaFlat + side * 2.6f +
                              Vector3.up * 1.6f;
                // Casts from the look point out to the planned camera spot, so any geometry
                // between them is found.
                if (Blocked(at, pos))
                {
                    // The other flank is tried; failing that, the camera moves in close behind.
                    Vector3 alt = Player.transform.position - fw * ArenaFlat - side * 2.6f +
                                  Vector3.up * 1.6f;
                    // The close pose, 2.8 metres back and 1.9 up, is taken without a further cast.
                    if (!Blocked(at, alt))
                        pos = alt;
                    else
                        pos = Player.transform.position - fw * 2.8f + Vector3.up * 1.9f;
                }

                // Position and rotation are both set here, so nothing from the game's pose for
                // this frame remains.
                __instance.transform.position = pos;
                __instance.transform.rotation = Quaternion.LookRotation(at - pos);
            }
        }
    }

    [HarmonyPatch(typeof(Player), "OnSpawned")]
    private static class MeadJarlNotes
    {
        private static bool added;

        private static bool Prepare() => true;

        /// <summary>
        /// The static added flag makes this run once per process. Later spawns, including those
        /// after a logout, add nothing more. Players other than the local one are ignored.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (added || __instance != Player.m_localPlayer)
                return;
            added = true;
            // The note is a lambda, so the three values are read each time the note is evaluated,
            // not when it is added.
            NetQA.HelperNotes.Add(() =>
                $"meadjarl: {MeadJarlGift.LastNote}, aura applied {MeadJarlBarrel.AuraApplied}, " +
                $"brew poisonings {MeadJarl.BrewPoisonings}");
        }
    }

    [HarmonyPatch(typeof(AudioMan), "Update")]
    private static class Silent
    {
        /// <summary>
        /// While the test runs quietly, the volume is forced to 0.1 in the play phase and to 0
        /// otherwise. When Loud and EnvLoud are both set, it is raised to at least 0.8. Because
        /// this runs on every audio update, it overrides any other change to the volume.
        /// </summary>
        private static void Postfix()
        {
            if (On && !Loud)
                AudioListener.volume = Phase == "play" ? .1f : 0;
            else if (On && EnvLoud)
                AudioListener.volume = Mathf.Max(AudioListener.volume, .8f);
        }
    }

    /// <summary>Records the names of the game's own items before any others are added.</summary>
    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class Vanilla
    {
        /// <summary>
        /// Priority 900 is above Harmony's First (800), so this prefix runs before other prefixes
        /// on Awake and sees the item list before they add to it.
        /// </summary>
        [HarmonyPriority(900)]
        private static void Prefix(ObjectDB __instance)
        {
            // Only the first Awake with items is recorded, because once vanilla holds names the
            // check returns. Later wakes, such as on re-entering a world, leave the set alone.
            // Null prefabs are skipped.
            if (!On || vanilla.Count != 0 || __instance.m_items == null) return;
            foreach (GameObject prefab in __instance.m_items)
                if (prefab != null) vanilla.Add(prefab.name);
        }
    }

    /// <summary>Dev only: drives the start menu to a character and a world.</summary>
    [HarmonyPatch(typeof(FejdStartup), "Update")]
    private static class Menu
    {
        /// <summary>
        /// Does nothing until Time.time reaches at, which spaces the steps so the menu can settle
        /// between them. Each branch moves step forward or returns.
        /// </summary>
        private static void Postfix(FejdStartup __instance)
        {
            if (!On || Time.time < at) return;
            try
            {
                Traverse t = Traverse.Create(__instance);
                // This branch runs once, since it sets step to 9 straight away. It calls the
                // private ParseServerArguments by reflection and loads the main scene on the
                // cross-platform backend only when that call returns true.
                if (Phase == "nethost534")
                {
                    if (step != 0) return;
                    step = 9;
                    if ((bool)AccessTools.Method(typeof(FejdStartup), "ParseServerArguments").Invoke(__instance,
                            null))
                    {
                        ZNet.m_onlineBackend = OnlineBackendType.CrossPlatform;
                        AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(__instance, null);
                    }

                    return;
                }

                // While the host restarts, this polls QaHostUp every 2 seconds. Once the host is
                // up, it drops back to step 1 with inWorldSince cleared, so the client connects
                // afresh and InWorld starts its wait again.
                if (NetworkClient && hmRestartWait && step >= 2)
                {
                    // Waits until the host is back up before reconnecting.
                    if (!QaHostUp())
                    {
                        at = Time.time + 2f;
                        return;
                    }

                    hmRestartWait = false;
                    step = 1;
                    inWorldSince = -1f;
                    at = Time.time + 3f;
                    Say("reconnect after the host's restart");
                    return;
                }

                // The same reset as after a restart, but without waiting on the host.
                if (NetworkClient && hmReconnect && step >= 2)
                {
                    hmReconnect = false;
                    step = 1;
                    inWorldSince = -1f;
                    at = Time.time + 3f;
                    Say("reconnect");
                    return;
                }

                // The client joins a host on the local machine at QaPort as a non-server. Setting
                // step to 2 keeps this from running again on the next frame.
                if (NetworkClient && step == 1)
                {
                    ZNet.SetServer(false, false, false, "", "", null);
                    ZNet.SetServerHost("127.0.0.1", QaPort, OnlineBackendType.CrossPlatform);
                    AccessTools.Method(typeof(FejdStartup), "LoadMainScene").Invoke(__instance, null);
                    step = 2;
                    return;
                }

                if (step == 0)
                {
                    // The profile is created only when missing. The main profile gets one display
                    // name and any other gets the B name. Clearing m_profiles through reflection,
                    // with the save cache invalidated, makes the menu reload its list and find the
                    // new profile.
                    if (!PlayerProfile.HaveProfile(ProfileName))
                    {
                        PlayerProfile profile = new(ProfileName, FileHelpers.FileSource.Local);
                        profile.SetName(ProfileName == Name ? "PoVSelfTest" : "PoVSelfTestB");
                        profile.Save();
                        SaveSystem.InvalidateCache(SaveDataType.Character);
                        t.Field("m_profiles").SetValue(null);
                    }

                    // Selects and starts the character. at is pushed 2 seconds ahead so the world
                    // step waits for the menu.
                    t.Method("SetSelectedProfile", ProfileName).GetValue();
                    __instance.OnCharacterStart();
                    step = 1;
                    at = Time.time + 2f;
                    Say("character selected");
                }
                else if (step == 1)
                {
                    // A missing world is created with fixed arguments and saved as metadata only,
                    // since m_needsDB is false. The cache is invalidated so the refreshed list
                    // includes it.
                    if (!global::World.HaveWorld(World))
                    {
                        new World(World, "PoVTest01")
                            { m_fileSource = FileHelpers.FileSource.Local, m_needsDB = false }.SaveWorldFWLData(
                            DateTime.Now);
                        SaveSystem.InvalidateCache(SaveDataType.World);
                    }

                    // The list is refreshed before the search. A name that isn't found logs a line
                    // and parks the driver at step 9.
                    t.Method("UpdateWorldList", true).GetValue();
                    List<World> worlds = t.Field("m_worlds").GetValue<List<World>>();
                    int index = worlds.FindIndex(w => w.m_name == World);
                    if (index < 0)
                    {
                        Say("world not found");
                        step = 9;
                        return;
                    }

                    t.Method("SetSelectedWorld", index, false).GetValue();
                    __instance.OnWorldStart();
                    // For a listening instance, the world is hosted as a server that is open to
                    // connections but not public, on the cross-platform backend.
                    if (NetworkListen)
                    {
                        ZNet.m_onlineBackend = OnlineBackendType.CrossPlatform;
                        ZNet.SetServer(true, true, false, World, "", worlds[index]);
                    }

                    step = 2;
                    Say("world started");
                }
            }
            catch (Exception e)
            {
                // Any failure in the menu driver is logged, and the driver halts at step 9 instead
                // of retrying on every frame.
                Say("menu: " + e);
                step = 9;
            }
        }
    }

    private struct BgSnap(Ballista.Snapshot s)
    {
        /// <summary>
        /// Copies four values from the snapshot. F reads Factor[2], so Factor needs at least three
        /// entries.
        /// </summary>
        public float Pierce = s.Pierce, Extra = s.Extra, Chain = s.Chain, F = s.Factor[2];
    }

    [HarmonyPatch(typeof(MineRock5), "Damage")]
    private static class ChiselProbeLocal
    {
        /// <summary>
        /// The First prefix and the Last postfix bracket every other patch on Damage. Comparing the
        /// two notes shows what the other patches changed.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        private static void Prefix(MineRock5 __instance, HitData hit) => Note("first", __instance, hit);

        [HarmonyPriority(Priority.Last)]
        private static void Postfix(MineRock5 __instance, HitData hit) => Note("after", __instance, hit);
    }

    /// <summary>Slash, blunt, pierce and total of one dummy hit, with the items behind it.</summary>
    private sealed class DwHit
    {
        public float Slash, Blunt, Pierce, Total;
        public ItemDrop.ItemData Blow;
        public ItemDrop.ItemData Current;
        public bool Override;
    }

    /// <summary>
    ///     Dev probe that records, for one watched character, each Damage and
    ///     ApplyDamage call with the calling stack, and each damage text shown
    ///     near it. It only observes.
    /// </summary>
    internal static class DupProbe
    {
        /// <summary>
        /// The watched character. While it is null, every probe patch returns without recording.
        /// </summary>
        public static Character On;
        public static float T0;

        private static string Stack()
        {
            // Skipping two frames leaves out Stack itself and Add. The filters then drop the
            // probe's own types, Harmony frames and the SelfTest coroutine steps, and keep at most
            // 9 names, innermost first.
            StackTrace st = new(2, false);
            List<string> names = new();
            foreach (StackFrame frame in st.GetFrames() ?? Array.Empty<StackFrame>())
            {
                MethodBase m = frame.GetMethod();
                if (m == null)
                    continue;
                string type = m.DeclaringType?.Name ?? "";
                string name = m.Name;
                if (type.StartsWith("DupProbe") || m.DeclaringType?.DeclaringType == typeof(DupProbe) ||
                    type == "Harmony")
                    continue;
                if (type.StartsWith("<") && name == "MoveNext" &&
                    (m.DeclaringType?.FullName ?? "").Contains("SelfTest"))
                    continue;
                // A name of "DMD<Damage>" becomes "Damage".
                if (name.StartsWith("DMD<"))
                    name = name.Substring(4).TrimEnd('>'); // what a Harmony dynamic method reports
                names.Add(type.Length > 0 ? type + "." + name : name);
                if (names.Count >= 9)
                    break;
            }

            return string.Join(" < ", names.ToArray());
        }

        /// <summary>
        /// Lists only types above 0.05, with one decimal, and gives "0" when none pass. Blunt 12.34
        /// and fire 0.02 give "blunt 12.3".
        /// </summary>
        private static string Types(HitData.DamageTypes d)
        {
            List<string> parts = new();

            void add(string n, float v)
            {
                if (v > .05f)
                    parts.Add(n + " " + v.ToString("0.#"));
            }

            add("blunt", d.m_blunt);
            add("slash", d.m_slash);
            add("pierce", d.m_pierce);
            add("fire", d.m_fire);
            add("frost", d.m_frost);
            add("lightning", d.m_lightning);
            add("poison", d.m_poison);
            add("spirit", d.m_spirit);
            add("dmg", d.m_damage);
            return parts.Count > 0 ? string.Join(AgComma, parts.ToArray()) : "0";
        }

        /// <summary>
        /// Stamps each row with the time since T0 and the frame number, so rows from the same frame
        /// can be grouped.
        /// </summary>
        private static void Add(string kind, string what, HitData hit, bool stack = true)
        {
            Rows.Add(new()
            {
                Kind = kind, What = what, T = Time.time - T0, Frame = Time.frameCount, Hit = hit,
                Stack = stack ? Stack() : "",
            });
        }

        /// <summary>
        /// Starting clears the rows, so each watch begins empty.
        /// </summary>
        public static void Start(Character c)
        {
            On = c;
            T0 = Time.time;
            Rows.Clear();
        }

        /// <summary>
        /// Returns a copy before clearing, so the caller's list survives the clear and the next
        /// Start.
        /// </summary>
        public static List<Row> Stop()
        {
            List<Row> done = Rows.ToList();
            On = null;
            Rows.Clear();
            return done;
        }

        public static readonly List<Row> Rows = new();

        public sealed class Row
        {
            public string Kind, What, Stack;
            public float T;
            public int Frame;
            public HitData Hit;
        }

        /// <summary>
        ///     Records each <c>Character.Damage</c> call on the watched character
        ///     with its damage types and hit details.
        /// </summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Dmg
        {
            /// <summary>
            /// Priority.First records the hit before any other prefix can change it.
            /// </summary>
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (On == null || __instance != On || hit == null)
                    return;
                Add("Damage",
                    $"{hit.m_hitType} [{Types(hit.m_damage)}] tags {CriticalHits.TagsOf(hit)} ctx {HitContext.Current} blow {CriticalHits.BlowOf(hit)} attack {CriticalHits.AttackOf(hit)} board {GemHits.Ours}",
                    hit);
            }
        }

        /// <summary>
        ///     Records what <c>Character.ApplyDamage</c> applies to the watched
        ///     character and whether it shows the damage text.
        /// </summary>
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        private static class Apply
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit, bool showDamageText)
            {
                if (On == null || __instance != On || hit == null)
                    return;
                Add("Apply", $"{hit.m_hitType} [{Types(hit.m_damage)}] text {showDamageText}", hit, false);
            }
        }

        /// <summary>
        ///     Records each damage text shown within three metres of the watched
        ///     character.
        /// </summary>
        [HarmonyPatch(typeof(DamageText), "ShowText", typeof(DamageText.TextType), typeof(Vector3), typeof(string),
            typeof(bool))]
        private static class Text
        {
            private static void Prefix(DamageText.TextType type, Vector3 pos, string text)
            {
                // Records only texts within 3 metres of the character's center point, compared
                // squared against 9. Texts from other fights nearby can still fall inside that
                // radius.
                if (On == null || (pos - On.GetCenterPoint()).sqrMagnitude > 3f * 3f)
                    return;
                Add("Text", $"«{text}» type {(int)type}", null, false);
            }
        }
    }

    private sealed class EtBase
    {
        public ItemDrop.ItemData Item;
        public ItemTags Tags;
        public string Cls;
        public string Column;
        public string Word;
        public float Mult;
        public bool Trinket;
    }
}
