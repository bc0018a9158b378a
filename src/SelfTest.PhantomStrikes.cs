/*
 * Two coroutines drive the phantom strike checks in the local player's world. Each one turns on
 * god mode, runs timed stages through real-time waits, logs each line to a buffer and to Say,
 * writes that buffer to disk and quits the game. PhantomGhostTest compares a phantom copy with a
 * plain hit, then compares phantom crits and stagger with and without scoped rows, then
 * screenshots the ghosts for each weapon. PhantomVideo clears an arena, applies every
 * phantom-bearing node and mastery option as rows, and fights guards and two bosses on camera.
 * Between stages, Rows swaps the active test mods and Gone or VideoGone removes the spawned
 * targets.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using Jotunn.Utils;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The most phantom ghosts live at once over one weapon's shots.
        static int seenGhosts;

        // A mod of a phantom stat (PhantomStrikeChance, PhantomStrikeChain ...).
        static bool PhantomName(Mod m) => m.Key.ToString().StartsWith("Phantom", StringComparison.Ordinal);

        static IEnumerator PhantomGhostTest(Player p)
        {
            // Holds every logged line so the whole report can be written to Out at the end.
            var sb = new StringBuilder();
            // Counts failed checks, not failed hits; the final line prints ALL PASS only when it
            // stays zero.
            int fails = 0;
            // With no Out, screenshots go under the config folder; otherwise Out minus its
            // extension is the stem for the PNG names.
            string baseOut = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-phantomghost")
                : Path.ChangeExtension(Out, null);
            void Log(string line) { sb.AppendLine(line); Say(line); }
            // Any error from SetGodMode is swallowed so the test still runs.
            try { p.SetGodMode(true); } catch { }
            Clear(p);
            // Pins the day clock to a fixed value, so the lighting is the same from run to run.
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.5f; }
            yield return new WaitForSecondsRealtime(1f);

            var me = Player.m_localPlayer;
            // Facing flattened onto the ground plane, so the dummy is placed level with the player
            // and faces back along the same line.
            var dir = Vector3.ProjectOnPlane(me.transform.forward, Vector3.up).normalized;
            var dummy = GhostDummy(me.transform.position + (dir * 2.5f), -dir);
            yield return new WaitForSecondsRealtime(0.5f);

            // a phantom copy of a mixed hit against a plain hit of the same physical size: the copy should
            // carry half the stagger and leave no status effects or gauges behind
            var a = Phantoms.Copy(new HitData.DamageTypes { m_slash = 100f, m_fire = 100f, m_poison = 100f, m_frost = 100f, m_lightning = 100f },
                me, dummy.GetCenterPoint(), dir, 1f);
            // The copy must scale slash by the phantom.damage tunable and carry a stagger
            // multiplier of exactly 0.5.
            bool okMult = Mathf.Approximately(a.m_damage.m_slash, 100f * Tunables.Of("phantom.damage")) && Mathf.Approximately(a.m_staggerMultiplier, 0.5f);
            float hpBefore = dummy.GetHealth();
            float s0 = dummy.m_staggerDamage;
            // Stagger is read as the change in m_staggerDamage around each hit, so whatever the
            // dummy already had does not count.
            dummy.Damage(a);
            float split = dummy.m_staggerDamage - s0;
            var b = new HitData { m_point = dummy.GetCenterPoint(), m_dir = dir, m_staggerMultiplier = 1f };
            // The plain hit folds the copy's slash and lightning into pure slash at full
            // multiplier. If the copy adds 6 stagger and the plain hit adds 12, the ratio is 0.5,
            // inside the 0.45 to 0.55 window.
            b.m_damage.m_slash = a.m_damage.m_slash + a.m_damage.m_lightning;
            float p0 = dummy.m_staggerDamage;
            dummy.Damage(b);
            float plain = dummy.m_staggerDamage - p0;
            // -1 marks a plain hit that added no stagger, which always fails the ratio check.
            float ratio = plain > 0f ? split / plain : -1f;
            // The pause lets any status effect or gauge from the hits appear before it is checked.
            yield return new WaitForSecondsRealtime(0.4f);
            var es = dummy.GetSEMan();
            bool noStatus = !es.HaveStatusEffect(SEMan.s_statusEffectBurning) && !es.HaveStatusEffect(SEMan.s_statusEffectPoison)
                && !es.HaveStatusEffect(SEMan.s_statusEffectFrost) && !es.HaveStatusEffect(SEMan.s_statusEffectLightning);
            float gauges = 0f;
            // Sums the levels of the first five gauge kinds, taken by casting 0 to 4; the total
            // must stay at zero for a pass.
            for (int k = 0; k < 5; k++) gauges += AilmentGauges.Level(dummy, (AilmentGauges.Kind)k);
            float lost = hpBefore - dummy.GetHealth();
            bool pass = okMult && noStatus && gauges <= 0.0001f && lost > 0f
                && ratio > 0.45f && ratio < 0.55f;
            if (!pass) fails++;
            Log(string.Format("mechanics: stagger {0:0.##} vs plain {1:0.##}; 24% {2}, no status {3}, gauges {4:0.###}, hp lost {5:0.#}, stagger ratio {6:0.##} -> {7}",
                split, plain, okMult, noStatus, gauges, lost, ratio, pass ? "PASS" : "FAIL"));

            Gone(dummy);
            yield return new WaitForSecondsRealtime(0.5f);
            // phantom crits and phantom stagger build-up: plain chance first, then with the scoped rows added
            me = Player.m_localPlayer;
            {
                var wk = me.GetInventory().GetAllItems().ToList();
                // Everything equipped comes off first, so only the iron sword shapes the attacks.
                for (int k = 0; k < wk.Count; k++) if (wk[k].m_equipped) me.UnequipItem(wk[k], true);
                var sword = Give(me, "SwordIron");
                me.EquipItem(sword, true);
            }
            yield return new WaitForSecondsRealtime(0.8f);
            dir = Vector3.ProjectOnPlane(me.transform.forward, Vector3.up).normalized;
            dummy = GhostDummy(me.transform.position + (dir * 1.8f), -dir);
            yield return new WaitForSecondsRealtime(0.6f);
            // Rows are arms (0 plain, 1 with scoped rows). Columns are phantoms made, crits among
            // them, and mean stagger per landed phantom.
            float[,] tri = new float[2, 3];
            for (int arm = 0; arm < 2; arm++)
            {
                if (arm == 0)
                    Rows(new Mod(Stat.PhantomStrikeChance, 2f) { Form = Form.Flat });
                else
                    Rows(new Mod(Stat.PhantomStrikeChance, 2f) { Form = Form.Flat },
                        new Mod(Stat.CritChance, 1f) { Form = Form.Flat, Overs = new[] { Subject.PhantomStrike } },
                        new Mod(Stat.AilmentBuildPct, 1f) { Form = Form.Inc, Overs = new[] { Subject.PhantomStrike, Subject.Staggering } });
                // Waits ArenaBumpsMax seconds of real time after changing the rows before counting
                // starts.
                yield return new WaitForSecondsRealtime(ArenaBumpsMax);
                int pm = Phantoms.Made, pc0 = Phantoms.Crits;
                float sTot = 0f; int landed = 0;
                for (int i = 0; i < 4; i++)
                {
                    // Spawns a fresh dummy if the last one died, so all four swings have a target.
                    if (dummy == null || dummy.IsDead()) { dummy = GhostDummy(me.transform.position + (dir * 1.8f), -dir); yield return new WaitForSecondsRealtime(0.6f); }
                    me.transform.rotation = Quaternion.LookRotation(dir);
                    int pm0 = Phantoms.Made;
                    me.StartAttack(dummy, false);
                    float t = 0f;
                    // Waits up to 2 real seconds while the swing lasts or until two new phantoms
                    // exist. Unscaled time keeps this cap in real seconds.
                    while (t < 2f && (me.InAttack() || Phantoms.Made < pm0 + 2)) { t += Time.unscaledDeltaTime; yield return null; }
                    // Only swings that made a phantom whose LastStagger is below 50 add to the
                    // stagger average.
                    if (Phantoms.Made > pm0 && Phantoms.LastStagger < 50f) { sTot += Phantoms.LastStagger; landed++; }
                }
                tri[arm, 0] = Phantoms.Made - pm;
                tri[arm, 1] = Phantoms.Crits - pc0;
                tri[arm, 2] = landed > 0 ? sTot / landed : 0f;
            }
            Rows();
            // With the crit row, at least 60% of phantoms must crit (3 of 5 made) and crits must
            // beat the plain arm's count.
            bool okCrit = tri[1, 0] > 0f && tri[1, 1] >= tri[1, 0] * 0.6f && tri[1, 1] > tri[0, 1];
            // The scoped build-up arm must beat the plain arm's mean stagger by the ArenaFlat
            // factor, and the plain arm must be nonzero.
            bool okStr = tri[0, 2] > 0f && tri[1, 2] > tri[0, 2] * ArenaFlat;
            if (!okCrit || !okStr) fails++;
            Log(string.Format("own crit: plain {0}/{1} crits, with phantom crit +100% {2}/{3} -> {4}", tri[0, 1], tri[0, 0], tri[1, 1], tri[1, 0], okCrit ? "PASS" : "FAIL"));
            Log(string.Format("phantom stagger rows: rate {0:0.###} -> {1:0.###} with +100% phantom stagger build-up -> {2}", tri[0, 2], tri[1, 2], okStr ? "PASS" : "FAIL"));

            Gone(dummy);
            yield return new WaitForSecondsRealtime(0.5f);

            // each weapon (and bare fists): land phantom strikes and capture the ghosts on screen
            var guns = new[] { "SwordIron", "AxeBronze", null };
            for (int weaponIx = 0; weaponIx < guns.Length; weaponIx++)
            {
                string weapon = guns[weaponIx];
                string tag = weapon ?? "fists";
                me = Player.m_localPlayer;
                var held = me.GetInventory().GetAllItems().ToList();
                for (int i = 0; i < held.Count; i++)
                    if (held[i].m_equipped) me.UnequipItem(held[i], true);
                if (weapon != null)
                {
                    var weaponItem = Give(me, weapon);
                    me.EquipItem(weaponItem, true);
                }

                yield return new WaitForSecondsRealtime(0.8f);
                dir = Vector3.ProjectOnPlane(me.transform.forward, Vector3.up).normalized;
                if (GameCamera.instance != null) GameCamera.instance.m_distance = 6f;
                int made = Phantoms.Made;
                // Adds chance straight to the current stats instead of through Rows; the
                // RecomputeStats call after the screenshots rebuilds them.
                Progress.Current.Stats.Add(Stat.PhantomStrikeChance, 3f);
                dummy = null;
                // Up to three swings, stopping as soon as a phantom strike has been made.
                for (int tries = 0; tries < 3 && Phantoms.Made == made; tries++)
                {
                    if (dummy == null || dummy.IsDead())
                    {
                        dummy = GhostDummy(me.transform.position + (dir * 1.8f), -dir);
                        yield return new WaitForSecondsRealtime(0.6f);
                    }
                    // Skips the swing if no dummy could be spawned.
                    if (dummy == null) continue;

                    me.transform.rotation = Quaternion.LookRotation(dir);
                    me.StartAttack(dummy, false);
                    float t = 0f;
                    // Stops waiting when a phantom is made, a ghost is live, or ArenaFlat real
                    // seconds pass.
                    while (Phantoms.Made == made && PhantomGhosts.Live == 0 && t < ArenaFlat) { t += Time.unscaledDeltaTime; yield return null; }
                }

                // Slows the game to a fifth so the short-lived ghosts stay on screen. The shots
                // are spaced in real time, so the slowdown does not stretch the wait between them.
                UnityEngine.Time.timeScale = 0.2f;
                for (int shot = 0; shot < 8; shot++)
                {
                    // Keeps the largest count of live ghosts seen across the eight shots.
                    seenGhosts = Mathf.Max(seenGhosts, PhantomGhosts.Live);
                    ScreenCapture.CaptureScreenshot(string.Format("{0}-{1}-{2}.png", baseOut, tag, shot));
                    yield return new WaitForSecondsRealtime(0.18f);
                }
                UnityEngine.Time.timeScale = 1f;
                yield return new WaitForSecondsRealtime(ArenaFlat);

                Progress.Current?.RecomputeStats();
                int strikes = Phantoms.Made - made;
                // A weapon passes only with at least one phantom strike and at least one ghost
                // seen in some shot.
                bool seen = strikes >= 1 && seenGhosts > 0;
                if (!seen) fails++;
                Log(string.Format("{0}: phantom strikes {1}, ghosts seen {2} -> {3}", tag, strikes, seenGhosts, seen ? "PASS" : "FAIL"));
                // Reset here so each weapon's count starts at zero.
                seenGhosts = 0;
                Gone(dummy);
                yield return new WaitForSecondsRealtime(0.5f);
            }

            Log(fails == 0 ? "ALL PASS" : fails + " FAIL");
            // The report file is written only when Out is set; screenshots are saved either way.
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
            yield return new WaitForSecondsRealtime(1f);
            UnityEngine.Application.Quit();
        }

        static IEnumerator PhantomVideo(Player p)
        {
            // capture run for the phantom strikes: a plain chance row, then the full build against two bosses
            var sb = new StringBuilder();
            // Unlike the test, Out is used whole as the stem, and the .rec and .txt files are
            // added to it.
            string baseOut = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-phantomvideo") : Out;
            void Log(string line) { sb.AppendLine(line); Say(line); }
            try { p.SetGodMode(true); } catch { }
            // Gives the shared nt buffer a fresh start before the run.
            SelfTest.nt = new StringBuilder();

            yield return ToArena(p);
            var me = Player.m_localPlayer;
            Clear(me);
            int removed = 0;
            foreach (var nv in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                // 784 is 28 squared, so only network objects within 28 units of the player are
                // looked at.
                if (nv == null || !nv.IsValid() || (nv.transform.position - me.transform.position).sqrMagnitude >= 784f) continue;
                // Trees, logs, destructibles and rocks are removed through ZNetScene to clear the
                // stage for fighting.
                if (nv.GetComponent<TreeBase>() != null || nv.GetComponent<TreeLog>() != null || nv.GetComponent<Destructible>() != null
                    || nv.GetComponent<MineRock>() != null || nv.GetComponent<MineRock5>() != null)
                { ZNetScene.instance.Destroy(nv.gameObject); removed++; }
            }
            Say("  stage cleared: " + removed);
            if (EnvMan.instance != null) { EnvMan.instance.m_debugTimeOfDay = true; EnvMan.instance.m_debugTime = 0.45f; }

            // the build: every node and mastery option that carries a phantom mod
            var mods = new List<Mod>(); var picks = new List<string>(); var taken = new HashSet<string>();
            foreach (var node in Tree.Nodes.Values)
            {
                if (node == null) continue;
                // A node with any phantom mod adds all of its mods, not just the phantom ones.
                if (node.Mods != null && node.Mods.Any(PhantomName))
                { mods.AddRange(node.Mods); picks.Add(node.Size + " " + node.Name); }
                // Broken options are skipped, and an option name already taken is not added twice.
                if (node.Options != null) foreach (var o in node.Options)
                    if (o != null && !o.Broken && o.Mods != null && o.Mods.Any(PhantomName) && taken.Add(o.Name))
                    { mods.AddRange(o.Mods); picks.Add("Mastery " + node.Name + " / " + o.Name); }
            }
            Log("== phantom build: " + picks.Count + " picks");
            // Identical pick labels are grouped and logged once with an xN count.
            foreach (var g in picks.GroupBy(x => x))
                Log("  " + g.Key + (g.Count() > 1 ? " x" + g.Count() : ""));
            // Writes the number 96 into the .rec file before the stages start.
            File.WriteAllText(baseOut + ".rec", 96.ToString());
            yield return new WaitForSecondsRealtime(6f);

            // 1) single bolts: a 1-handed sword with 100% chance
            Rows(new Mod(Stat.PhantomStrikeChance, 1f) { Form = Form.Flat });
            var sword = Give(me, "SwordMistwalker");
            yield return Wield(me, sword, 4f);
            var dirV = Vector3.ProjectOnPlane(me.transform.forward, Vector3.up).normalized;
            var guard = new List<Character>();
            for (int i = 0; i < 3; i++)
                guard.Add(VideoSpawn("Greydwarf", me.transform.position + (dirV * (2.4f + i * 0.5f)) + (Vector3.Cross(Vector3.up, dirV) * (i - 1) * 1.6f), -dirV, 4000f));
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 5.5f;
            me.Message(MessageHud.MessageType.Center, "Phantom Strikes: 100% chance", 0, null);
            int bolts = Phantoms.Made;
            // The target lambda returns the first guard still alive, so the fight moves on as
            // guards fall.
            yield return VideoFight(me, () => guard.FirstOrDefault(m => m != null && !m.IsDead()), 20f, 2.2f);
            Log("base: phantom strikes " + (Phantoms.Made - bolts));
            foreach (var m in guard) VideoGone(m);

            // 2) the full build against the Elder
            Rows(mods.ToArray());
            Progress.Current?.RecomputeStats();
            float pc = Progress.Current?.Stats?.Get(Stat.PhantomStrikeChance) ?? 0f;
            Log("full build: phantom strike chance " + (pc * 100f).ToString("0") + "% (no weapon or fist scope), chain " + (Progress.Current?.Stats?.Get(Stat.PhantomStrikeChain) ?? 0f));
            Character elder = VideoSpawn("gd_king", me.transform.position + (dirV * 6f), -dirV, 80000f);
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 6.5f;
            me.Message(MessageHud.MessageType.Center, "Full phantom build vs The Elder", 0, null);
            bolts = Phantoms.Made;
            yield return VideoFight(me, () => elder, 14f, 4.2f);
            // The middle of the Elder fight runs at 0.35 speed, and normal speed comes back for
            // the last part.
            UnityEngine.Time.timeScale = 0.35f;
            yield return VideoFight(me, () => elder, 7f, 4.2f);
            UnityEngine.Time.timeScale = 1f;
            yield return VideoFight(me, () => elder, 13f, 4.2f);
            Log("Elder (sword): phantom strikes " + (Phantoms.Made - bolts));
            VideoGone(elder);

            // 3) the same build, bare fists against Eikthyr
            yield return new WaitForSecondsRealtime(2f);
            Clear(me);
            yield return new WaitForSecondsRealtime(0.5f);
            Character yag = VideoSpawn("Eikthyr", me.transform.position + (dirV * 4f), -dirV, 80000f);
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 5.5f;
            me.Message(MessageHud.MessageType.Center, "Full phantom build, bare fists vs Eikthyr", 0, null);
            bolts = Phantoms.Made;
            yield return VideoFight(me, () => yag, 30f, 2.4f);
            Log("Eikthyr (fists): phantom strikes " + (Phantoms.Made - bolts));
            VideoGone(yag);

            // Clears the test rows before the log is written and the game quits.
            Rows();
            File.WriteAllText(baseOut + ".txt", sb.ToString());
            yield return new WaitForSecondsRealtime(3f);
            UnityEngine.Application.Quit();
        }
    }
}
