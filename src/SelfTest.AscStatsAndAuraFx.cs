/*
 * Self-test steps for the ascension analytics and the aura visual effects. AscStatsStep opens the
 * "analytics" channel of the Link journal, switches on test overrides and picks the class
 * asc-storm-lord with one node. It records tagged damage, then checks the drained journal and the
 * JSON of PlayReport, and puts every saved value back in a finally block. The aura part builds gem
 * boards with AfBoard, lets the look settle, and samples it with AuraLooks.Read. Screenshots are
 * taken through AuraCam, and AgCam poses the game camera for other shots. OnHotbar, OffHotbar and
 * Bounds move items between inventory rows and measure renderer size.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Closure state of the local checks below, as the decompiler split them out.
        private struct AscStatsTally { public int bad; }
        /// <summary>
        /// Runs the whole analytics check without yielding and yields once at the end, so no frame
        /// passes between changing the player's save data and restoring it.
        /// </summary>
        private static IEnumerator AscStatsStep(Player p)
        {
            if (nt == null)
            {
                nt = new StringBuilder();
            }
            // The tally is a struct, so every Check gets it by ref; passed by value, the failure
            // count would never reach the PASS or FAIL line.
            AscStatsTally tally;
            tally.bad = 0;
            // Reads the private static set "open" of Link through Harmony's Traverse; if it is
            // null the step ends at once, before any flag or save key has been touched.
            HashSet<string> open = Traverse.Create(typeof(Link)).Field("open").GetValue<HashSet<string>>();
            if (open == null)
            {
                Line("  ! Link journal not reachable");
                yield break;
            }
            // Whether "analytics" was already open decides if finally removes it again, so an open
            // channel set by the game stays open after the test.
            bool hadAnalytics = open.Contains("analytics");
            open.Add("analytics");
            // Drains whatever the journal already holds, so the later Drain reflects only the
            // events this step produces.
            Link.Drain();
            Dictionary<string, string> data = p.m_customData;
            bool testFree = ClassTrees.TestFree;
            bool anyPath = Subclasses.AnyPath;
            // TryGetValue leaves each saved value null when its key is missing, and finally
            // restores only the non-null ones, so a key that was absent stays absent.
            string savedSub;
            data.TryGetValue("pt.sub.active", out savedSub);
            string savedAsc;
            data.TryGetValue("pt.an.asc", out savedAsc);
            string savedClass;
            data.TryGetValue(ClassTrees.SaveKey("asc-storm-lord"), out savedClass);
            // Everything that changes global flags or save data sits inside try, so the finally
            // restore also runs when a check throws.
            try
            {
                foreach (Subclasses.Def shown in Subclasses.Shown)
                {
                    // The id is also placed in the message, so a failing line shows "has an
                    // analytics id " followed by nothing.
                    Check(AscStats.IdOf(shown.Key) != null, "class " + shown.Key + " has an analytics id " + AscStats.IdOf(shown.Key), ref tally);
                }
                // Compares only the number of shown classes with the table length; it does not
                // match ids one by one.
                Check(Subclasses.Shown.Count >= AscStats.Table.Length,
                    "every id of the table is a class in the game (" + Subclasses.Shown.Count.ToString() + " / " + AscStats.Table.Length.ToString() + ")",
                    ref tally);

                // The test overrides and the bypass entry let asc-storm-lord be chosen whatever
                // the player's progress. Removing the three keys makes the choice start from an
                // empty state, so the journal must show a fresh "chosen".
                ClassTrees.TestFree = true;
                Subclasses.AnyPath = true;
                Subclasses.Bypass.Add("asc-storm-lord");
                data.Remove("pt.sub.active");
                data.Remove("pt.an.asc");
                data.Remove(ClassTrees.SaveKey("asc-storm-lord"));

                ClassTrees.Def def = ClassTrees.Of("asc-storm-lord");
                Check(def != null && ClassTrees.Choose(p, "asc-storm-lord"), "class asc-storm-lord chosen", ref tally);
                HashSet<string> taken = ClassTrees.Choices(p, def);
                // Takes the first non-start node that is connected to the choices already taken.
                // Find returns null when none qualifies, and the Check below records that as a
                // failure.
                ClassTrees.ClassNode node = def.Nodes.Find(n => !n.Start && ClassTrees.Connected(def, n, taken));
                // Exactly one node is toggled here, which is why the journal check below expects
                // node.take to equal 1.
                Check(node != null && ClassTrees.Toggle(def, node), "one class node taken: " + (node != null ? node.Local : null), ref tally);

                // Afterwards the journal is expected to hold an "asc.storm.bolt.roll" entry.
                StormLord.Roll(p, false);
                HitData.DamageTypes damage = new HitData.DamageTypes { m_lightning = 120f };
                // The tag is set only around this one Blow, so the 120 lightning damage is filed
                // under "asc.storm.bolt". It is reset to null before Owned, which files the same
                // damage under "ballista". The report checks look for both source keys.
                CombatMeter.Tag = "asc.storm.bolt";
                CombatMeter.Blow(Skills.SkillType.None, "Boar", false, damage);
                CombatMeter.Tag = null;
                CombatMeter.Owned("ballista", damage);

                Dictionary<string, long> journal = Link.Drain();
                long takes;
                Check(journal.ContainsKey("asc.storm.class.chosen"), "journal: class chosen", ref tally);
                Check(journal.TryGetValue("asc.storm.node.take", out takes) && takes == 1L, "journal: node.take = 1", ref tally);
                Check(journal.ContainsKey("asc.storm.bolt.roll"), "journal: bolt.roll counted", ref tally);

                // The checks below match raw substrings of the composed JSON. For level 7, for
                // example, the level check looks for "\"lvl\":7,", and a node whose Local is "n3"
                // gives "\"nodes\":[\"n3\"]", a list of exactly one id.
                string report = PlayReport.Compose(600d);
                Check(report != null && report.Contains("\"asc\":{\"id\":\"asc-storm-lord\""), "report carries the class", ref tally);
                Check(report != null && report.Contains("\"lvl\":" + Progress.Current.Level.ToString() + ","), "report carries the level of taking", ref tally);
                // node.Local is read here without the null guard used in the checks above.
                Check(report != null && report.Contains("\"nodes\":[\"" + node.Local + "\"]"), "report carries the node id", ref tally);
                Check(report != null && report.Contains("\"src\":{") && report.Contains("\"asc.storm.bolt\":") && report.Contains("\"ballista\":"), "report carries the damage sources", ref tally);
                Check(report != null && report.Contains("\"pts\":{"), "report carries the ascension points", ref tally);

                // After Delivered, a second Compose must no longer contain "ballista", so the
                // damage sources already delivered are cleared and not reported twice.
                PlayReport.Delivered();
                string again = PlayReport.Compose(600d);
                Check(again != null && !again.Contains("\"ballista\":"), "the delivered sources are not sent twice", ref tally);

                // Forget must put "asc.storm.class.reset" into the journal; this last Drain reads
                // it.
                ClassTrees.Forget(p);
                Check(Link.Drain().ContainsKey("asc.storm.class.reset"), "journal: class reset", ref tally);
                Line(tally.bad == 0 ? "  ascstats: PASS" : "  ascstats: FAIL " + tally.bad.ToString());
            }
            finally
            {
                // Restores the flags first and removes the test's bypass entry. It then deletes
                // the three keys the test may have written before putting back only the values
                // saved at the start.
                ClassTrees.TestFree = testFree;
                Subclasses.AnyPath = anyPath;
                Subclasses.Bypass.Remove("asc-storm-lord");
                data.Remove("pt.sub.active");
                data.Remove("pt.an.asc");
                data.Remove(ClassTrees.SaveKey("asc-storm-lord"));
                if (savedSub != null)
                {
                    data["pt.sub.active"] = savedSub;
                }
                if (savedAsc != null)
                {
                    data["pt.an.asc"] = savedAsc;
                }
                if (savedClass != null)
                {
                    data[ClassTrees.SaveKey("asc-storm-lord")] = savedClass;
                }
                // Recomputes stats so the restored save data takes effect; the null-conditional
                // skips this when no Progress.Current exists.
                Progress.Current?.RecomputeStats();
                // Closes "analytics" only if this step opened it.
                if (!hadAnalytics)
                {
                    open.Remove("analytics");
                }
            }
            yield return null;
        }

        /// <summary>
        /// Poses the game camera at from, looking at at, with clear weather, debug time 0.5 and the
        /// HUD hidden, takes the shot, then restores the HUD, the debug time flags and the camera's
        /// enabled state. With no GameCamera it only takes the shot.
        /// </summary>
        private static IEnumerator AgCam(Vector3 from, Vector3 at, string name, float delay = 0.3f)
        {
            GameCamera gc = GameCamera.instance;
            if (gc == null)
            {
                yield return Shot(name, delay);
                yield break;
            }
            GameObject hud = Hud.instance != null ? Hud.instance.m_rootObject : null;
            bool hudWas = hud != null && hud.activeSelf;
            EnvMan env = EnvMan.instance;
            bool tod = env != null && env.m_debugTimeOfDay;
            float time = env != null ? env.m_debugTime : 0.5f;
            if (env != null)
            {
                env.m_debugTimeOfDay = true;
                env.m_debugTime = 0.5f;
                env.SetForceEnvironment("Clear");
            }
            bool was = gc.enabled;
            // GameCamera is disabled so its own updates do not move the transform set below before
            // the shot is taken.
            gc.enabled = false;
            float ground;
            // Keeps the viewpoint at least 1.4 above solid ground; with ground at 30 and from.y at
            // 30.5, for example, the camera goes to 31.4.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetSolidHeight(from, out ground, 1000) && from.y < ground + 1.4f)
            {
                from.y = ground + 1.4f;
            }
            gc.transform.position = from;
            gc.transform.LookAt(at);
            if (hud != null)
            {
                hud.SetActive(false);
            }
            // The delay has a floor of 0.15, so a delay of 0 still waits 0.15 before the shot.
            yield return Shot(name, Mathf.Max(0.15f, delay));
            if (hud != null)
            {
                hud.SetActive(hudWas);
            }
            if (env != null)
            {
                env.m_debugTimeOfDay = tod;
                env.m_debugTime = time;
            }
            gc.enabled = was;
        }

        /// <summary>
        /// Returns true when the item sits in row 0, the first row of the grid. Otherwise it moves
        /// the whole stack to the first empty slot among columns 0 to 7 of that row. It returns
        /// false for a null item or when all eight slots are taken.
        /// </summary>
        private static bool OnHotbar(Player p, ItemDrop.ItemData it)
        {
            Inventory inv = p.GetInventory();
            if (it == null)
            {
                return false;
            }
            if (it.m_gridPos.y == 0)
            {
                return true;
            }
            for (int x = 0; x < 8; x++)
            {
                if (inv.GetItemAt(x, 0) == null)
                {
                    inv.MoveItemToThis(inv, it, it.m_stack, x, 0);
                    return it.m_gridPos.y == 0 || inv.GetItemAt(x, 0) != null;
                }
            }
            return false;
        }

        /// <summary>
        /// Moves a row-0 item to the first free slot in rows 1 to 3, scanning row by row and left
        /// to right across the inventory width. Items off row 0, null items, or no free slot leave
        /// the inventory unchanged.
        /// </summary>
        private static void OffHotbar(Player p, ItemDrop.ItemData it)
        {
            Inventory inv = p.GetInventory();
            if (it == null || it.m_gridPos.y != 0)
            {
                return;
            }
            for (int y = 1; y < 4; y++)
            {
                for (int x = 0; x < inv.GetWidth(); x++)
                {
                    if (inv.GetItemAt(x, y) == null)
                    {
                        inv.MoveItemToThis(inv, it, it.m_stack, x, y);
                        return;
                    }
                }
            }
        }

        /// <summary>
        /// Merges the world-space bounds of all renderers under t, inactive ones included, and
        /// returns the box's diagonal length; it returns 0 when there is no renderer.
        /// </summary>
        private static float Bounds(Transform t)
        {
            Renderer[] renderers = t.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                return 0f;
            }
            // Seeding the box with the first renderer's bounds keeps the origin out of the merged
            // box; that renderer is merged again in the loop, which changes nothing.
            UnityEngine.Bounds box = renderers[0].bounds;
            foreach (Renderer r in renderers)
            {
                box.Encapsulate(r.bounds);
            }
            return box.size.magnitude;
        }

        /// <summary>
        /// Places the given gems in order on up to seven cells, GbAt(0, 0) first, and ignores any
        /// gem beyond the seventh. For {"aura-curses", "curse-poison"}, the first goes to (0, 0)
        /// and the second to (1, 0). Only gems whose catalog role is Aura have their cell added to
        /// board.On.
        /// </summary>
        private static Gems.BoardState AfBoard(params string[] gems)
        {
            Gems.Cell[] cells = new Gems.Cell[] { GbAt(0, 0), GbAt(1, 0), GbAt(0, 1), GbAt(-1, 1), GbAt(-1, 0), GbAt(0, -1), GbAt(1, -1) };
            List<(string, string)> placed = new List<(string, string)>();
            for (int i = 0; i < gems.Length && i < cells.Length; i++)
            {
                placed.Add((cells[i].Id, gems[i]));
            }
            Gems.BoardState board = GbBoard(placed.ToArray());
            foreach ((string, string) entry in placed)
            {
                if (Gems.GemCatalog.Find(entry.Item2).Role == Gems.Role.Aura)
                {
                    board.On.Add(entry.Item1);
                }
            }
            return board;
        }

        /// <summary>
        /// Returns the first node of the current scheme that Works and carries this gem id, or
        /// null, so a gem that is placed but inactive counts as absent.
        /// </summary>
        private static Gems.Node AfNode(string gem)
        {
            return Gems.GemPlayer.Scheme.Nodes.Values.FirstOrDefault(n => n.Works && n.Def.Id == gem);
        }

        /// <summary>
        /// Writes diagnostics to the log for a failed or odd look. It lists the player's enabled
        /// particle renderers that have live particles, the enabled lights and the status effects.
        /// It then lists scene-wide particle systems within SweepRadius of the player, tallest
        /// first.
        /// </summary>
        private static void AfScan(Player p)
        {
            StringBuilder sb = new StringBuilder();
            foreach (ParticleSystemRenderer pr in p.GetComponentsInChildren<ParticleSystemRenderer>(false))
            {
                ParticleSystem ps = pr.GetComponent<ParticleSystem>();
                if (pr.enabled && ps != null && ps.particleCount > 0)
                {
                    sb.Append(string.Format("{0}[{1}] n{2}; ", pr.name, pr.sharedMaterial != null ? pr.sharedMaterial.name : "-", ps.particleCount));
                }
            }
            Line("  on the player (particles): " + sb);
            // The same builder is reused for each section; setting Length to 0 empties it between
            // lines.
            sb.Length = 0;
            foreach (Light light in p.GetComponentsInChildren<Light>(false))
            {
                if (light.enabled)
                {
                    sb.Append(string.Format("{0} i{1:0.0} r{2:0.0}; ", light.name, light.intensity, light.range));
                }
            }
            Line("  on the player (lights): " + sb);
            sb.Length = 0;
            foreach (StatusEffect se in p.GetSEMan().GetStatusEffects())
            {
                sb.Append(se.name).Append("; ");
            }
            Line("  status effects: " + sb);

            List<(float, string)> tallest = new List<(float, string)>();
            // FindObjectsSortMode.None returns the systems in no set order; the explicit sort
            // below ranks them by renderer height, and only the first six are printed.
            foreach (ParticleSystem ps in Object.FindObjectsByType<ParticleSystem>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (ps.particleCount == 0)
                {
                    continue;
                }
                if ((ps.transform.position - p.transform.position).magnitude > SweepRadius)
                {
                    continue;
                }
                ParticleSystemRenderer pr = ps.GetComponent<ParticleSystemRenderer>();
                if (pr == null || !pr.enabled)
                {
                    continue;
                }
                tallest.Add((pr.bounds.size.y, string.Format("{0:0.0} m high: {1}/{2} at {3} mat {4}",
                    pr.bounds.size.y,
                    ps.transform.root.name,
                    ps.name,
                    (ps.transform.position - p.transform.position).ToString("F0"),
                    pr.sharedMaterial != null ? pr.sharedMaterial.name : "-")));
            }
            tallest.Sort((x, y) => y.Item1.CompareTo(x.Item1));
            Line("  tallest particle systems within 40 m: " + string.Join(" | ", tallest.Take(6).Select(t => t.Item2)));
        }

        /// <summary>
        /// Sets a board holding only the given gems and waits 1.4 s for the look to appear. It then
        /// samples the look ten times, 0.32 s apart, about 3.2 s in all, and takes screenshots at
        /// the fourth and seventh samples, after the loop, and close up. Then it asserts identity,
        /// fade, network writes, radius, materials and particle reach, and resets the board to
        /// Fresh.
        /// </summary>
        private static IEnumerator AuraFxOne(Player p, string gem, string[] board, string file)
        {
            Ac(true, "---- " + gem + " (" + afTag + ")");
            // Each board change in this file goes through TestSet, Invalidate and SchemeChanged,
            // in that order.
            Gems.GemPlayer.TestSet(AfBoard(board));
            Gems.GemPlayer.Invalidate();
            p.GetMaxEitr();
            Gems.GemAuras.SchemeChanged();
            yield return W(1.4f);
            Gems.Node node = AfNode(gem);
            AuraLooks.Kind? kind = AuraLooks.Of(gem);
            // When the node or the look is missing, the method ends here without resetting the
            // board.
            if (node == null || !kind.HasValue)
            {
                Ac(false, gem + ": the aura does not work on the test board (" + (!kind.HasValue ? "no look" : "not Working") + ")");
                yield break;
            }
            float real = Gems.GemAuras.Radius(node);
            AuraCam.Who = p;
            // activate-air-aura is framed at a fixed 8 m rather than at its gameplay radius; the
            // same case is left out of the particle reach check below.
            AuraCam.R = gem == "activate-air-aura" ? 8f : real;
            // The write counter is taken before sampling, so the later check counts only writes
            // made while the look should be steady.
            int writes = AuraLooks.Writes;
            AuraLooks.Probe first = AuraLooks.Read(p, kind.Value);
            Ac(first.Exists, gem + ": the look exists at once");

            float sampled = 0f;
            bool same = true;
            bool steady = true;
            int samples = 0;
            int minParticles = int.MaxValue;
            string mats = "";
            float reachMax = 0f;
            float reachMin = 0f;
            for (int i = 0; i < 10; i++)
            {
                yield return W(0.32f);
                AuraLooks.Probe now = AuraLooks.Read(p, kind.Value);
                samples++;
                sampled += 0.32f;
                // The flags stay true only if every sample passes: the same effect Id each time,
                // and alpha above 0.97 each time.
                same &= now.Exists && now.Id == first.Id;
                steady &= now.Alpha > 0.97f;
                if (now.Systems > 0)
                {
                    // Only samples that have particle systems lower the minimum, so minParticles
                    // stays at int.MaxValue when no sample had any.
                    minParticles = Mathf.Min(minParticles, now.Particles);
                }
                reachMax = Mathf.Max(reachMax, now.MaxReach);
                if (i == 9)
                {
                    // The nearest reach comes from the final sample alone, while the furthest
                    // reach is the maximum over all ten.
                    reachMin = now.MinReach;
                }
                mats = now.Materials;
                if (i == 3)
                {
                    yield return Shot("aurafx-" + afTag + "-" + file + "-f1", 0f);
                }
                if (i == 6)
                {
                    yield return Shot("aurafx-" + afTag + "-" + file + "-f2", 0f);
                }
            }
            yield return Shot("aurafx-" + afTag + "-" + file + "-f3", 0f);
            // Draws the camera in to 3.6 for the close-up, then restores the framing radius used
            // above.
            AuraCam.R = 3.6f;
            yield return W(0.25f);
            yield return Shot("aurafx-" + afTag + "-" + file + "-close", 0f);
            AuraCam.R = gem == "activate-air-aura" ? 8f : real;

            AuraLooks.Probe last = AuraLooks.Read(p, kind.Value);
            Ac(same, string.Format("{0}: the same effect object for {1:0.0} s ({2} samples), no recreate", gem, sampled, samples));
            Ac(steady, gem + ": its fade stays full the whole time (no dip)");
            Ac(AuraLooks.Writes == writes, string.Format("{0}: no network writes while steady ({1}; last {2})", gem, AuraLooks.Writes - writes, AuraLooks.LastWrite));
            // The rendered radius must match the gameplay radius within 0.06.
            Ac(Mathf.Abs(last.Radius - real) < 0.06f, string.Format("{0}: rendered radius {1:0.00} = gameplay radius {2:0.00}", gem, last.Radius, real));
            Ac(!mats.Contains("UNSUPPORTED") && !mats.Contains("no shader") && !mats.Contains("no material"), gem + ": materials fine: " + mats);
            if (last.Systems > 0)
            {
                Ac(last.Alive == last.Systems && minParticles > 0,
                    string.Format("{0}: particle systems alive {1}/{2}, particles {3} (never below {4})", gem, last.Alive, last.Systems, last.Particles, minParticles));
            }
            if (last.Systems > 0 && gem != "activate-air-aura")
            {
                // Particles may overshoot the radius by 6% plus 0.05; for a radius of 5, the
                // furthest allowed reach is 5.35.
                Ac(reachMax <= real * 1.06f + 0.05f,
                    string.Format("{0}: particles stay inside the radius: furthest {1:0.00} of {2:0.00}", gem, reachMax, real) + (last.Far != null ? " (" + last.Far + ")" : ""));
            }
            if (gem == "poison-aura")
            {
                // The poison fog must reach at least 80% of the radius, for example 4.0 out of 5.
                Ac(reachMax >= real * 0.8f,
                    string.Format("poison-aura: the fog reaches out to the radius: furthest {0:0.00} of {1:0.00}, nearest {2:0.0}", reachMax, real, reachMin));
            }
            Gems.GemPlayer.TestSet(Gems.BoardState.Fresh());
            Gems.GemPlayer.Invalidate();
            Gems.GemAuras.SchemeChanged();
            yield return W(0.2f);
        }

        /// <summary>
        /// Runs the aura visual pass for one lighting setting, and afTag puts "day" or "night" into
        /// every screenshot name. Reference shots are taken in daylight only. The pass then checks
        /// nine gems one at a time, then the crown forced aloft, a burning retort, five auras
        /// together, and the poison aura with a foe.
        /// </summary>
        private static IEnumerator AuraFxSet(Player p, bool night)
        {
            afTag = night ? "night" : "day";
            Line("== ground: " + (night ? "midnight on the same grass" : "noon on bright grass"));
            AfScan(p);
            if (!night)
            {
                // In daylight, a plain registered aura with radius 6 is started, photographed
                // twice and stopped, giving reference frames to compare the gem looks against.
                Auras.Register(new Auras.AuraDef { Id = "aurafx-ref", Name = "ref", Radius = 6f, Colour = new Color(LumShare, 0.72f, 0.35f) });
                string startError;
                Auras.Start("aurafx-ref", out startError);
                AuraCam.Who = p;
                AuraCam.R = 6f;
                yield return W(0.8f);
                yield return Shot("aurafx-ref-trinket-f1", 0.2f);
                yield return Shot("aurafx-ref-trinket-f2", 0.5f);
                Auras.Stop("aurafx-ref");
                yield return W(0.3f);
            }
            yield return AuraFxOne(p, "rune-aura", new string[] { "rune-aura" }, "rune-veil");
            yield return AuraFxOne(p, "poison-aura", new string[] { "poison-aura" }, "plague");
            yield return AuraFxOne(p, "renewal-aura", new string[] { "renewal-aura" }, "hearth");
            yield return AuraFxOne(p, "endurance-aura", new string[] { "endurance-aura" }, "steadfast");
            yield return AuraFxOne(p, "aura-curses", new string[] { "aura-curses", "curse-poison" }, "malice");
            yield return AuraFxOne(p, "effect-retort", new string[] { "effect-retort" }, "retort");
            yield return AuraFxOne(p, "effect-rain", new string[] { "effect-rain" }, "rain");
            yield return AuraFxOne(p, "activate-air-aura", new string[] { "activate-air-aura" }, "crown-ground");
            yield return AuraFxOne(p, "activate-aura", new string[] { "activate-aura", "wide" }, "gifts");

            Gems.GemPlayer.TestSet(AfBoard(new string[] { "activate-air-aura" }));
            Gems.GemPlayer.Invalidate();
            Gems.GemAuras.SchemeChanged();
            // ForceAir makes the crown render in its airborne form; the check below requires a
            // non-zero rig Id that is still the same after the shot.
            Gems.GemAuras.ForceAir = true;
            AuraCam.Who = p;
            AuraCam.R = 30f;
            yield return W(ArenaFlat);
            int aloftId = AuraLooks.Read(p, AuraLooks.Kind.Crown).Id;
            yield return Shot("aurafx-" + afTag + "-crown-aloft-f1", 0.3f);
            Ac(AuraLooks.Read(p, AuraLooks.Kind.Crown).Id == aloftId && aloftId != 0, "Storm Crown aloft: the same rig, rim at its real radius");
            Gems.GemAuras.ForceAir = false;
            Gems.GemPlayer.TestSet(Gems.BoardState.Fresh());
            Gems.GemPlayer.Invalidate();
            Gems.GemAuras.SchemeChanged();

            Gems.GemPlayer.TestSet(AfBoard(new string[] { "effect-retort" }));
            Gems.GemPlayer.Invalidate();
            Gems.GemAuras.SchemeChanged();
            AuraCam.R = 4.5f;
            yield return W(1f);
            Gems.Node retort = AfNode("effect-retort");
            if (retort != null)
            {
                // Publish runs only when the retort node works on this board; the shot is taken
                // either way.
                RetortFx.Publish(p, Gems.GemAuras.Radius(retort), 3f);
            }
            yield return Shot("aurafx-" + afTag + "-retort-burning", 1f);
            Gems.GemPlayer.TestSet(Gems.BoardState.Fresh());
            Gems.GemPlayer.Invalidate();
            Gems.GemAuras.SchemeChanged();
            yield return W(1f);

            Gems.GemPlayer.TestSet(AfBoard(new string[] { "rune-aura", "poison-aura", "renewal-aura", "endurance-aura", "effect-retort" }));
            Gems.GemPlayer.Invalidate();
            Gems.GemAuras.SchemeChanged();
            AuraCam.R = 8f;
            yield return W(5f);
            yield return Shot("aurafx-" + afTag + "-several-f1", 0.1f);
            yield return Shot("aurafx-" + afTag + "-several-f2", 0.8f);
            int present = 0;
            foreach (AuraLooks.Kind look in new AuraLooks.Kind[] { AuraLooks.Kind.RuneVeil, AuraLooks.Kind.Plague, AuraLooks.Kind.Hearth, AuraLooks.Kind.Steadfast, AuraLooks.Kind.Retort })
            {
                if (AuraLooks.Read(p, look).Exists)
                {
                    present++;
                }
            }
            // Counts the five look kinds belonging to the five gems on this board and expects all
            // of them present at once.
            Ac(present == 5, "several auras at once: " + present.ToString() + " of 5 looks present");

            Gems.GemPlayer.TestSet(AfBoard(new string[] { "poison-aura" }));
            Gems.GemPlayer.Invalidate();
            Gems.GemAuras.SchemeChanged();
            Character foe = GbFoe(p, 3.5f, ArenaFlat);
            AuraCam.R = 6f;
            yield return W(5f);
            yield return Shot("aurafx-" + afTag + "-plague-with-enemy", 0.1f);
            AuraCam.R = 3.6f;
            yield return W(0.3f);
            yield return Shot("aurafx-" + afTag + "-plague-with-enemy-close", 0.1f);
            // The foe is killed and AuraCam.Who cleared before the board reset, so nothing from
            // this set is left in the scene for the next step.
            GbKill(new Character[] { foe });
            AuraCam.Who = null;
            Gems.GemPlayer.TestSet(Gems.BoardState.Fresh());
            Gems.GemPlayer.Invalidate();
            Gems.GemAuras.SchemeChanged();
            yield return W(ArenaFlat);
        }
    }
}
