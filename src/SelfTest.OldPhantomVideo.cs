/*
 * Runs a scripted recording as a coroutine. It moves the player to an arena, removes nearby trees,
 * logs, rocks and destructibles, and fixes the time of day. It then collects every tree node and
 * mastery option that carries a phantom-related mod into one build. Three staged fights follow: a
 * flat 100% phantom chance against three Greydwarfs, the full build against The Elder with a
 * slowed middle segment, and the full build against Eikthyr announced as bare fists. Each fight
 * reports how many phantom strikes it produced, those lines go to a .txt file, and the game quits
 * at the end.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {

        // The Phantom stage recording: a cleared arena, the tree's phantom build, and
        // fights against Greydwarfs, The Elder and Eikthyr.
        private static IEnumerator PhantomVideo(Player p)
        {
            StringBuilder sb = new StringBuilder();
            List<Character> mobs;
            Character elder;
            Character yag;
            // Line both shows a message and keeps it for the .txt file; plain Say calls, such as
            // the cleared count, are shown only.
            void Line(string s) { sb.AppendLine(s); Say(s); }
            // A mod counts as phantom-related if it sets either phantom stat or lists
            // PhantomStrike among its Overs; null mods and null Overs are rejected rather than
            // throwing.
            bool IsPhantom(Mod m) => m != null && (m.Stat == Stat.PhantomStrikeChance || m.Stat == Stat.PhantomStrikeChain || (m.Overs != null && m.Overs.Contains(Subject.PhantomStrike)));
            // Both output files share this base path with .rec and .txt appended; when Out is
            // empty they go under the config folder.
            string outBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-phantomvideo") : Out;
            // Any failure to enable god mode is swallowed so the recording still runs.
            try { p.SetGodMode(true); } catch { }
            nt = new StringBuilder();
            yield return ToArena(p);

            Player pl = Player.m_localPlayer;
            Clear(pl);
            int cleared = 0;
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid()) { continue; }
                // 784 is 28 squared, so only views within 28 units of the player are considered,
                // compared on squared distance to avoid a square root.
                if ((view.transform.position - pl.transform.position).sqrMagnitude >= 784f) { continue; }
                if (view.GetComponent<TreeBase>() != null || view.GetComponent<TreeLog>() != null || view.GetComponent<Destructible>() != null || view.GetComponent<MineRock>() != null || view.GetComponent<MineRock5>() != null)
                {
                    ZNetScene.instance.Destroy(view.gameObject);
                    cleared++;
                }
            }
            Say("  stage cleared: " + cleared);
            if (EnvMan.instance != null)
            {
                // Pins the day cycle to one time so the lighting stays the same through the
                // recording.
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.45f;
            }
            List<Mod> build = new List<Mod>();
            List<string> picks = new List<string>();
            HashSet<string> seenOptions = new HashSet<string>();
            foreach (Node node in Tree.Nodes.Values)
            {
                if (node == null) { continue; }
                // A node with any phantom mod contributes all of its mods, not only the phantom
                // ones; options below work the same way.
                if (node.Mods != null && node.Mods.Any(IsPhantom))
                {
                    build.AddRange(node.Mods);
                    picks.Add(node.Size + " " + node.Name);
                }
                if (node.Options != null)
                {
                    foreach (NodeOption option in node.Options)
                    {
                        // The name goes into seenOptions only after every other check passes, so a
                        // later option with the same name on another node is skipped.
                        if (option != null && !option.Broken && option.Mods != null && option.Mods.Any(IsPhantom) && seenOptions.Add(option.Name))
                        {
                            build.AddRange(option.Mods);
                            picks.Add("Mastery " + node.Name + " / " + option.Name);
                        }
                    }
                }
            }
            Line("== phantom build: " + picks.Count + " picks");
            // Identical picks collapse into one line with a count; three picks reading "Small X"
            // print as "Small X x3".
            foreach (IGrouping<string, string> group in picks.GroupBy(x => x))
            {
                Line("  " + group.Key + (group.Count() <= 1 ? "" : " x" + group.Count()));
            }
            File.WriteAllText(outBase + ".rec", 96.ToString());
            yield return new WaitForSecondsRealtime(6f);

            Rows(new Mod(Stat.PhantomStrikeChance, 1f, false) { Form = Form.Flat });
            ItemDrop.ItemData sword = Give(pl, "SwordMistwalker");
            yield return Wield(pl, sword, 4f);
            Vector3 fwd = Vector3.ProjectOnPlane(pl.transform.forward, Vector3.up).normalized;
            mobs = new List<Character>();
            // The three Greydwarfs stand 2.4, 2.9 and 3.4 units ahead, shifted sideways by -1.6, 0
            // and +1.6 along the cross of up and forward, each facing the player.
            for (int i = 0; i < 3; i++)
            {
                mobs.Add(VideoSpawn("Greydwarf", pl.transform.position + fwd * (2.4f + i * 0.5f) + Vector3.Cross(Vector3.up, fwd) * (i - 1) * 1.6f, -fwd, 4000f));
            }
            if (GameCamera.instance != null) { GameCamera.instance.m_distance = 5.5f; }
            pl.Message(MessageHud.MessageType.Center, "Phantom Strikes: 100% chance", 0, null, false);
            // Phantoms.Made is a running total, so each fight reports the difference from a
            // snapshot taken just before it.
            int madeBefore = Phantoms.Made;
            // The target lambda is evaluated anew each time, so the fight moves on to the next
            // living Greydwarf and yields null once all are dead.
            yield return VideoFight(pl, () => mobs.FirstOrDefault(m => m != null && !m.IsDead()), 20f, 2.2f);
            Line("base: phantom strikes " + (Phantoms.Made - madeBefore));
            foreach (Character mob in mobs) { VideoGone(mob); }

            Rows(build.ToArray());
            // Stats are recomputed after the rows change so that the chance read next reflects the
            // full build; with no progress or stats, the values read as 0.
            Progress.Current?.RecomputeStats();
            float chance = (Progress.Current?.Stats?.Get(Stat.PhantomStrikeChance)).GetValueOrDefault();
            Line("full build: phantom strike chance " + (chance * 100f).ToString("0") + "% (no weapon or fist scope), chain " + (Progress.Current?.Stats?.Get(Stat.PhantomStrikeChain)).GetValueOrDefault());
            elder = VideoSpawn("gd_king", pl.transform.position + fwd * 6f, -fwd, 80000f);
            if (GameCamera.instance != null) { GameCamera.instance.m_distance = 6.5f; }
            pl.Message(MessageHud.MessageType.Center, "Full phantom build vs The Elder", 0, null, false);
            madeBefore = Phantoms.Made;
            yield return VideoFight(pl, () => elder, 14f, 4.2f);
            // The fight runs in segments of 14, 7 and 13 seconds, with the middle one at 0.35 time
            // scale; the scale is set back to 1 before the last segment.
            Time.timeScale = 0.35f;
            yield return VideoFight(pl, () => elder, 7f, 4.2f);
            Time.timeScale = 1f;
            yield return VideoFight(pl, () => elder, 13f, 4.2f);
            Line("Elder (sword): phantom strikes " + (Phantoms.Made - madeBefore));
            VideoGone(elder);
            yield return new WaitForSecondsRealtime(2f);

            Clear(pl);
            yield return new WaitForSecondsRealtime(0.5f);
            yag = VideoSpawn("Eikthyr", pl.transform.position + fwd * 4f, -fwd, 80000f);
            if (GameCamera.instance != null) { GameCamera.instance.m_distance = 5.5f; }
            pl.Message(MessageHud.MessageType.Center, "Full phantom build, bare fists vs Eikthyr", 0, null, false);
            madeBefore = Phantoms.Made;
            yield return VideoFight(pl, () => yag, 30f, 2.4f);
            Line("Eikthyr (fists): phantom strikes " + (Phantoms.Made - madeBefore));
            VideoGone(yag);
            Rows();
            File.WriteAllText(outBase + ".txt", sb.ToString());
            yield return new WaitForSecondsRealtime(3f);
            // Quits only after the results file is written and a 3-second real-time pause.
            Application.Quit();
        }
    }
}
