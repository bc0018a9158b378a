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
        // Phantom mechanics on a ghost dummy: copied hit scaling, stagger, no ailments,
        // own crit and stagger rows, then the ghosts per weapon with screenshots.
        private static IEnumerator PhantomTest(Player p)
        {
            StringBuilder sb = new StringBuilder();
            int fails = 0;
            // Screenshots go next to the results file with its extension removed, or under the
            // config folder when no output path is set.
            string shotBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-phantomghost") : Path.ChangeExtension(Out, null);
            void Line(string s) { sb.AppendLine(s); Say(s); }
            // God mode can throw; the test carries on without it.
            try { p.SetGodMode(true); } catch { }
            Clear(p);
            if (EnvMan.instance != null)
            {
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.5f;
            }
            yield return new WaitForSecondsRealtime(1f);

            Player pl = Player.m_localPlayer;
            Vector3 fwd = Vector3.ProjectOnPlane(pl.transform.forward, Vector3.up).normalized;
            Character dummy = GhostDummy(pl.transform.position + fwd * 2.5f, -fwd);
            yield return new WaitForSecondsRealtime(0.5f);
            HitData hit = Phantoms.Copy(new HitData.DamageTypes { m_slash = 100f, m_fire = 100f, m_poison = 100f, m_frost = 100f, m_lightning = 100f }, pl, dummy.GetCenterPoint(), fwd, 1f);
            // Checks the copied hit's numbers before any of it reaches the dummy: slash must equal
            // 100 times the "phantom.damage" tunable and the stagger multiplier must be exactly
            // 0.5.
            bool scaled = Mathf.Approximately(hit.m_damage.m_slash, 100f * Tunables.Of("phantom.damage")) && Mathf.Approximately(hit.m_staggerMultiplier, 0.5f);
            float hpBefore = dummy.GetHealth();
            float staggerBefore = dummy.m_staggerDamage;
            dummy.Damage(hit);
            float phantomStagger = dummy.m_staggerDamage - staggerBefore;
            HitData plain = new HitData { m_point = dummy.GetCenterPoint(), m_dir = fwd, m_staggerMultiplier = 1f };
            // The reference hit folds slash and lightning into plain slash at stagger multiplier
            // 1, so the phantom hit's stagger divided by this one should come out near 0.5.
            plain.m_damage.m_slash = hit.m_damage.m_slash + hit.m_damage.m_lightning;
            float plainBefore = dummy.m_staggerDamage;
            dummy.Damage(plain);
            float plainStagger = dummy.m_staggerDamage - plainBefore;
            // A ratio of -1 marks a reference hit that built no stagger, and the 0.45 to 0.55
            // window below then always fails.
            float ratio = plainStagger > 0f ? phantomStagger / plainStagger : -1f;
            yield return new WaitForSecondsRealtime(0.4f);
            SEMan se = dummy.GetSEMan();
            // The copied hit carried fire, poison, frost and lightning, so any of these effects on
            // the dummy means the copy still applied ailments.
            bool noStatus = !se.HaveStatusEffect(SEMan.s_statusEffectBurning) && !se.HaveStatusEffect(SEMan.s_statusEffectPoison) && !se.HaveStatusEffect(SEMan.s_statusEffectFrost) && !se.HaveStatusEffect(SEMan.s_statusEffectLightning);
            float gauges = 0f;
            // Sums all five ailment gauge kinds; the pass check allows at most 0.0001 in total.
            for (int kind = 0; kind < 5; kind++)
            {
                gauges += AilmentGauges.Level(dummy, (AilmentGauges.Kind)kind);
            }
            float hpLost = hpBefore - dummy.GetHealth();
            // The mechanics row passes only when the hit was scaled, applied no status effect,
            // filled none of the five ailment gauges, still took health, and built about half the
            // reference stagger.
            bool pass = scaled && noStatus && gauges <= 0.0001f && hpLost > 0f && ratio > 0.45f && ratio < 0.55f;
            if (!pass) { fails++; }
            Line($"mechanics: stagger {phantomStagger:0.##} vs plain {plainStagger:0.##}; 24% {scaled}, no status {noStatus}, gauges {gauges:0.###}, hp lost {hpLost:0.#}, stagger ratio {ratio:0.##} -> {(pass ? "PASS" : "FAIL")}");
            Gone(dummy);
            yield return new WaitForSecondsRealtime(0.5f);

            // Own crit and stagger rows: a plain pass, then a pass with the phantom-scoped rows.
            pl = Player.m_localPlayer;
            // Takes a copy with ToList so that unequipping cannot change the inventory list while
            // it is being walked.
            foreach (ItemDrop.ItemData item in pl.GetInventory().GetAllItems().ToList())
            {
                if (item.m_equipped) { pl.UnequipItem(item, true); }
            }
            ItemDrop.ItemData sword = Give(pl, "SwordIron");
            pl.EquipItem(sword, true);
            yield return new WaitForSecondsRealtime(0.8f);
            fwd = Vector3.ProjectOnPlane(pl.transform.forward, Vector3.up).normalized;
            dummy = GhostDummy(pl.transform.position + fwd * 1.8f, -fwd);
            yield return new WaitForSecondsRealtime(0.6f);
            float[,] results = new float[2, 3];
            for (int run = 0; run < 2; run++)
            {
                if (run == 0)
                {
                    // A flat phantom chance of 2 fills the plain pass; the second pass adds only
                    // crit and stagger build-up rows scoped to phantom strikes, so any change
                    // between the passes comes from those rows.
                    Rows(new Mod(Stat.PhantomStrikeChance, 2f, false) { Form = Form.Flat });
                }
                else
                {
                    Rows(new Mod(Stat.PhantomStrikeChance, 2f, false) { Form = Form.Flat },
                        new Mod(Stat.CritChance, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.PhantomStrike } },
                        new Mod(Stat.AilmentBuildPct, 1f, false) { Form = Form.Inc, Overs = new[] { Subject.PhantomStrike, Subject.Staggering } });
                }
                yield return new WaitForSecondsRealtime(0.3f);
                int madeStart = Phantoms.Made;
                int critsStart = Phantoms.Crits;
                float staggerSum = 0f;
                int staggerHits = 0;
                for (int swing = 0; swing < 4; swing++)
                {
                    // Each swing first replaces a dummy that died during the previous one.
                    if (dummy == null || dummy.IsDead())
                    {
                        dummy = GhostDummy(pl.transform.position + fwd * 1.8f, -fwd);
                        yield return new WaitForSecondsRealtime(0.6f);
                    }
                    pl.transform.rotation = Quaternion.LookRotation(fwd);
                    int madeBefore = Phantoms.Made;
                    pl.StartAttack(dummy, false);
                    float waited = 0f;
                    // Waits until the attack has ended and at least two phantoms have come from
                    // this swing, but never longer than 2 real seconds.
                    while (waited < 2f && (pl.InAttack() || Phantoms.Made < madeBefore + 2))
                    {
                        waited += Time.unscaledDeltaTime;
                        yield return null;
                    }
                    // Stagger readings of 50 or more are left out of the average, so a single
                    // large value cannot move the rate.
                    if (Phantoms.Made > madeBefore && Phantoms.LastStagger < 50f)
                    {
                        staggerSum += Phantoms.LastStagger;
                        staggerHits++;
                    }
                }
                results[run, 0] = Phantoms.Made - madeStart;
                results[run, 1] = Phantoms.Crits - critsStart;
                // The average stagger per counted phantom is 0 when no phantom came, and the
                // stagger check then fails.
                results[run, 2] = staggerHits > 0 ? staggerSum / staggerHits : 0f;
            }
            // Clears the test rows so the later ghost captures run without them.
            Rows();
            // With +100% phantom crit, at least 60% of second-pass phantoms must crit, and there
            // must be more crits than in the plain pass.
            bool ownCrit = results[1, 0] > 0f && results[1, 1] >= results[1, 0] * 0.6f && results[1, 1] > results[0, 1];
            // The second pass's stagger rate must beat the plain rate scaled by ArenaFlat, and the
            // plain rate must be above zero.
            bool staggerUp = results[0, 2] > 0f && results[1, 2] > results[0, 2] * ArenaFlat;
            if (!ownCrit || !staggerUp) { fails++; }
            Line($"own crit: plain {results[0, 1]}/{results[0, 0]} crits, with phantom crit +100% {results[1, 1]}/{results[1, 0]} -> {(ownCrit ? "PASS" : "FAIL")}");
            Line($"phantom stagger rows: rate {results[0, 2]:0.###} -> {results[1, 2]:0.###} with +100% phantom stagger build-up -> {(staggerUp ? "PASS" : "FAIL")}");
            Gone(dummy);
            yield return new WaitForSecondsRealtime(0.5f);

            // Ghosts per weapon, slowed down and captured.
            string[] weapons = { "SwordIron", "AxeBronze", null };
            for (int w = 0; w < weapons.Length; w++)
            {
                string weapon = weapons[w];
                string label = weapon ?? "fists";
                pl = Player.m_localPlayer;
                foreach (ItemDrop.ItemData item in pl.GetInventory().GetAllItems().ToList())
                {
                    if (item.m_equipped) { pl.UnequipItem(item, true); }
                }
                if (weapon != null)
                {
                    ItemDrop.ItemData given = Give(pl, weapon);
                    pl.EquipItem(given, true);
                }
                yield return new WaitForSecondsRealtime(0.8f);
                fwd = Vector3.ProjectOnPlane(pl.transform.forward, Vector3.up).normalized;
                if (GameCamera.instance != null) { GameCamera.instance.m_distance = 6f; }
                int madeBefore = Phantoms.Made;
                // Raises phantom chance by 3 directly on the stats; the RecomputeStats call after
                // the captures sets it back.
                Progress.Current.Stats.Add(Stat.PhantomStrikeChance, 3f);
                dummy = null;
                // Makes up to three attacks, stopping as soon as one phantom has been made.
                for (int attempt = 0; attempt < 3 && Phantoms.Made == madeBefore; attempt++)
                {
                    if (dummy == null || dummy.IsDead())
                    {
                        dummy = GhostDummy(pl.transform.position + fwd * 1.8f, -fwd);
                        yield return new WaitForSecondsRealtime(0.6f);
                    }
                    if (dummy == null) { continue; }
                    pl.transform.rotation = Quaternion.LookRotation(fwd);
                    pl.StartAttack(dummy, false);
                    float waited = 0f;
                    // Waits for a phantom or a live ghost, for at most ArenaFlat real seconds.
                    while (Phantoms.Made == madeBefore && PhantomGhosts.Live == 0 && waited < ArenaFlat)
                    {
                        waited += Time.unscaledDeltaTime;
                        yield return null;
                    }
                }
                // At a timescale of 0.2, the eight shots taken 0.18 real seconds apart span about
                // 0.29 seconds of game time.
                Time.timeScale = 0.2f;
                for (int shot = 0; shot < 8; shot++)
                {
                    // Keeps the highest ghost count seen over the captures; it is reset after each
                    // weapon's row.
                    seenGhosts = Mathf.Max(seenGhosts, PhantomGhosts.Live);
                    ScreenCapture.CaptureScreenshot($"{shotBase}-{label}-{shot}.png");
                    yield return new WaitForSecondsRealtime(0.18f);
                }
                Time.timeScale = 1f;
                yield return new WaitForSecondsRealtime(ArenaFlat);
                Progress.Current?.RecomputeStats();
                int strikes = Phantoms.Made - madeBefore;
                bool ok = strikes >= 1 && seenGhosts > 0;
                if (!ok) { fails++; }
                Line($"{label}: phantom strikes {strikes}, ghosts seen {seenGhosts} -> {(ok ? "PASS" : "FAIL")}");
                seenGhosts = 0;
                Gone(dummy);
                yield return new WaitForSecondsRealtime(0.5f);
            }
            Line(fails == 0 ? "ALL PASS" : fails + " FAIL");
            // Results go to a file only when an output path is given, and the game quits either
            // way.
            if (!string.IsNullOrEmpty(Out)) { File.WriteAllText(Out, sb.ToString()); }
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }

        // The Phantom stage recording: a cleared arena, the tree's phantom build, and
        // fights against Greydwarfs, The Elder and Eikthyr.
        private static IEnumerator PhantomVideo(Player p)
        {
            StringBuilder sb = new StringBuilder();
            List<Character> mobs;
            Character elder;
            Character yag;
            void Line(string s) { sb.AppendLine(s); Say(s); }
            bool IsPhantom(Mod m) => m != null && (m.Stat == Stat.PhantomStrikeChance || m.Stat == Stat.PhantomStrikeChain || (m.Overs != null && m.Overs.Contains(Subject.PhantomStrike)));
            string outBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-phantomvideo") : Out;
            try { p.SetGodMode(true); } catch { }
            nt = new StringBuilder();
            yield return ToArena(p);

            Player pl = Player.m_localPlayer;
            Clear(pl);
            int cleared = 0;
            foreach (ZNetView view in UnityEngine.Object.FindObjectsByType<ZNetView>(FindObjectsSortMode.None))
            {
                if (view == null || !view.IsValid()) { continue; }
                // Clears trees, logs, destructibles and rocks within 28 metres of the player,
                // since 784 is 28 squared.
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
                EnvMan.instance.m_debugTimeOfDay = true;
                EnvMan.instance.m_debugTime = 0.45f;
            }
            List<Mod> build = new List<Mod>();
            List<string> picks = new List<string>();
            HashSet<string> seenOptions = new HashSet<string>();
            foreach (Node node in Tree.Nodes.Values)
            {
                if (node == null) { continue; }
                // A node joins the build when any of its mods is a phantom mod, and all of that
                // node's mods come with it.
                if (node.Mods != null && node.Mods.Any(IsPhantom))
                {
                    build.AddRange(node.Mods);
                    picks.Add(node.Size + " " + node.Name);
                }
                if (node.Options != null)
                {
                    foreach (NodeOption option in node.Options)
                    {
                        // A mastery option is added once per option name, so an option repeated
                        // across nodes counts only once.
                        if (option != null && !option.Broken && option.Mods != null && option.Mods.Any(IsPhantom) && seenOptions.Add(option.Name))
                        {
                            build.AddRange(option.Mods);
                            picks.Add("Mastery " + node.Name + " / " + option.Name);
                        }
                    }
                }
            }
            Line("== phantom build: " + picks.Count + " picks");
            // Identical picks print on one line with their count, as in "x3".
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
            for (int i = 0; i < 3; i++)
            {
                // Spreads three Greydwarfs into a slanted row in front of the player: each one
                // stands 0.5 metres further out and 1.6 metres to the side of the last, starting
                // from 2.4 metres.
                mobs.Add(VideoSpawn("Greydwarf", pl.transform.position + fwd * (2.4f + i * 0.5f) + Vector3.Cross(Vector3.up, fwd) * (i - 1) * 1.6f, -fwd, 4000f));
            }
            if (GameCamera.instance != null) { GameCamera.instance.m_distance = 5.5f; }
            pl.Message(MessageHud.MessageType.Center, "Phantom Strikes: 100% chance", 0, null, false);
            int madeBefore = Phantoms.Made;
            // Fights whichever Greydwarf is still alive first, for 20 seconds.
            yield return VideoFight(pl, () => mobs.FirstOrDefault(m => m != null && !m.IsDead()), 20f, 2.2f);
            Line("base: phantom strikes " + (Phantoms.Made - madeBefore));
            foreach (Character mob in mobs) { VideoGone(mob); }

            Rows(build.ToArray());
            Progress.Current?.RecomputeStats();
            // The chance reads 0 when there is no progress or stats.
            float chance = (Progress.Current?.Stats?.Get(Stat.PhantomStrikeChance)).GetValueOrDefault();
            Line("full build: phantom strike chance " + (chance * 100f).ToString("0") + "% (no weapon or fist scope), chain " + (Progress.Current?.Stats?.Get(Stat.PhantomStrikeChain)).GetValueOrDefault());
            elder = VideoSpawn("gd_king", pl.transform.position + fwd * 6f, -fwd, 80000f);
            if (GameCamera.instance != null) { GameCamera.instance.m_distance = 6.5f; }
            pl.Message(MessageHud.MessageType.Center, "Full phantom build vs The Elder", 0, null, false);
            madeBefore = Phantoms.Made;
            yield return VideoFight(pl, () => elder, 14f, 4.2f);
            // The middle 7 seconds of the Elder fight run at 0.35 timescale, and the timescale
            // goes back to 1 after.
            Time.timeScale = 0.35f;
            yield return VideoFight(pl, () => elder, 7f, 4.2f);
            Time.timeScale = 1f;
            yield return VideoFight(pl, () => elder, 13f, 4.2f);
            Line("Elder (sword): phantom strikes " + (Phantoms.Made - madeBefore));
            VideoGone(elder);
            yield return new WaitForSecondsRealtime(2f);

            // Clears the player, so the Eikthyr fight is done bare-fisted while the full build
            // stays active.
            Clear(pl);
            yield return new WaitForSecondsRealtime(0.5f);
            yag = VideoSpawn("Eikthyr", pl.transform.position + fwd * 4f, -fwd, 80000f);
            if (GameCamera.instance != null) { GameCamera.instance.m_distance = 5.5f; }
            pl.Message(MessageHud.MessageType.Center, "Full phantom build, bare fists vs Eikthyr", 0, null, false);
            madeBefore = Phantoms.Made;
            yield return VideoFight(pl, () => yag, 30f, 2.4f);
            Line("Eikthyr (fists): phantom strikes " + (Phantoms.Made - madeBefore));
            VideoGone(yag);
            // Clears the build rows before the log is written and the game quits.
            Rows();
            File.WriteAllText(outBase + ".txt", sb.ToString());
            yield return new WaitForSecondsRealtime(3f);
            Application.Quit();
        }
    }
}
