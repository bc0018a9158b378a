/*
 * Scripted in-client checks that drive the local player through coroutines, pausing on real-time
 * waits, and log each result. The chisel run opens a shared StringBuilder in chiselLog, so Note
 * can append hit details into the same log while it is open. That run then writes the log to Out
 * and quits the game. The class-tree walk changes the player's custom data and records each key's
 * prior value in the shared unlockWas map so it can put them back at the end. The combat run
 * counts misses in c1027Bad through C1027, and its checks build hits, spawn calm dummies and use
 * probe prefixes that record damage dealt to c1027Target.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>PassiveTree.SelfTest: runs one self-check and writes its result to a file, then
    /// closes the game, so a check can drive the client from the outside without operator input.</summary>
    public static partial class SelfTest
    {

        /// <summary>On a spawned vein: the Magic Chisel wielded, a synthetic hit through
        /// HeldStrike.Hand, then five swings of the player's own attack; the log, with the damage
        /// patches and the plugins, goes to the output file and the game quits.</summary>
        static IEnumerator Chisels(Player p)
        {
            // The same builder is stored in chiselLog so Note writes into this run's log. The
            // finally block nulls it again, so Note goes quiet once the run ends.
            var sb = chiselLog = new StringBuilder();
            try
            {
                Clear(p);
                var chisel = Give(p, "PT_MagicChisel");
                // Waits up to 4 s for the chisel to be wielded before the hand is read back.
                yield return Wield(p, chisel, 4f);
                var w = p.GetCurrentWeapon();
                sb.AppendLine(string.Format("in hand: {0} ({1}), chisel kind: {2}, equipped {3}",
                    (w != null ? w.m_dropPrefab?.name : null) ?? "nothing", w?.m_shared?.m_name,
                    RuneVein.ChiselOf(w)?.Name ?? AgNone,
                    chisel != null && p.IsItemEquiped(chisel)));
                // Spawn returns nothing here, so the new vein is taken from RuneVein.Last right
                // after it. The 1.5 s wait comes before its MineRock5 is looked up.
                RuneVein.Spawn(p, "PT_AzuriteVein", false, -1);
                var go = RuneVein.Last;
                yield return new WaitForSecondsRealtime(1.5f);
                var rock = go != null ? go.GetComponent<MineRock5>() : null;
                // An early yield break still runs the finally block, so the file is written and
                // the game quits on this path too.
                if (rock == null) { sb.AppendLine("no azurite vein"); yield break; }
                sb.AppendLine(string.Format("vein kind {0}, health {1:0}",
                    AzuriteState.KindOf(go), VeinHealth(rock)));

                // A synthetic hit: the attacker is a real Player, the highest live hitbox's centre
                // for its point.
                var area = rock.m_hitAreas.Where(a => a != null && a.m_health > 0f
                                && a.m_collider != null)
                    .OrderByDescending(a => a.m_collider.bounds.center.y).First();
                // First() needs at least one hitbox with health left and a collider; with none it
                // throws, and the finally block still writes what was logged and quits. The
                // top-most such box by collider centre height gives the hit point.
                var hit = new HitData
                {
                    m_point = area.m_collider.bounds.center,
                    m_hitCollider = area.m_collider,
                    m_toolTier = 0
                };
                // One point of pickaxe damage at tool tier 0, so any change in vein health comes
                // from how HeldStrike.Hand handles the hit.
                hit.m_damage.m_pickaxe = 1f;
                hit.SetAttacker(p);
                var before = VeinHealth(rock);
                sb.AppendLine("synthetic hit:");
                HeldStrike.Hand(rock, hit, p);
                // Waits 0.6 s so the health read afterwards reflects the hit.
                yield return new WaitForSecondsRealtime(0.6f);
                sb.AppendLine(string.Format("  health {0:0} -> {1:0}", before, VeinHealth(rock)));

                // Swings at it: the vein moved ahead and aimed at, each started through
                // Character.StartAttack.
                var target = p.transform.position + p.transform.forward * 1.4f;
                // Moves the vein 1.4 m in front of the player but keeps its own height, so it is
                // not sunk into or lifted off the ground.
                go.transform.position = new Vector3(target.x, go.transform.position.y, target.z);
                var to = go.transform.position - p.transform.position;
                // Flattening the offset keeps the rotation to a turn about the vertical axis.
                to.y = 0f;
                p.transform.rotation = Quaternion.LookRotation(to);
                // The look direction is tipped slightly down, 0.1 units, toward the vein.
                p.SetLookDir(to.normalized + Vector3.down * 0.1f);
                yield return new WaitForSecondsRealtime(0.5f);
                before = VeinHealth(rock);
                sb.AppendLine("real swings:");
                // Five swings 1.2 s apart. The go != null test uses Unity's destroyed-object
                // check, so the loop stops once the vein is mined away.
                for (int i = 0; i < 5 && go != null; i++)
                {
                    var started = p.StartAttack(null, false);
                    sb.AppendLine(string.Format(
                        "    swing {0}: started {1}, in attack {2}, stamina {3:0}, distance {4:0.0}, anim speed {5:0.##}",
                        i, started, p.InAttack(), p.GetStamina(),
                        Vector3.Distance(p.transform.position, go.transform.position),
                        p.m_animator?.speed));
                    yield return new WaitForSecondsRealtime(1.2f);
                }
                // A destroyed vein is reported as health 0.
                sb.AppendLine(string.Format("  health {0:0} -> {1:0}",
                    before, go != null ? VeinHealth(rock) : 0f));

                // Dumps who patches MineRock5.Damage and RPC_Damage. Prefixes are listed highest
                // priority first, with ties by index. Methods without patch info are skipped.
                foreach (var m in new[] { AccessTools.Method(typeof(MineRock5), "Damage"),
                    AccessTools.Method(typeof(MineRock5), "RPC_Damage") })
                {
                    var info = Harmony.GetPatchInfo(m);
                    if (info == null) continue;
                    sb.AppendLine(m.Name + " prefixes: " + string.Join("; ",
                        info.Prefixes.OrderByDescending(x => x.priority)
                            .ThenBy(x => x.index).Select(x =>
                                x.owner + ":" + x.PatchMethod.DeclaringType?.FullName + " p" + x.priority)));
                    sb.AppendLine(m.Name + " transpilers: " + string.Join("; ",
                        info.Transpilers.Select(x => x.owner + ":" + x.PatchMethod.DeclaringType?.FullName)));
                }
                // Installed plugins with their versions, sorted by name so the output is stable
                // between runs.
                var plugins = BepInEx.Bootstrap.Chainloader.PluginInfos.Values
                    .Select(i => i.Metadata.Name + " " + i.Metadata.Version).OrderBy(s => s);
                sb.AppendLine("plugins: " + string.Join(AgComma, plugins));
            }
            finally
            {
                chiselLog = null;
                // The file is written only when an output path is set. The quit happens either
                // way.
                if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, sb.ToString());
                Say("inventory written: " + Out);
                Application.Quit();
            }
        }

        /// <summary>Each class's tree in turn, on the real client: unlocked and made active through
        /// the test bypass, the window open with its own frames and one screenshot each, then a
        /// short taken path through the tree set so the window shows its links.</summary>
        static IEnumerator ClassThemeStep(Player p, string only = null)
        {
            // A '+'-joined list such as "asc-seeress+asc-gatesguard" picks the classes. An
            // explicit pick also turns on the extra zoom shots and turns off the long hold.
            var pick = string.IsNullOrEmpty(only) ? null : only.Split('+');
            string was;
            // Keeps the player's active subclass so it can be restored at the end.
            p.m_customData.TryGetValue("pt.sub.active", out was);
            TreeWindow.Ensure();
            TreeWindow.Instance.Open();
            yield return new WaitForSecondsRealtime(2f);
            // The leading empty entry is a no-class baseline taken before any class tree.
            var list = new List<string> { "" };
            list.AddRange(pick ?? new[] { "asc-soulkeeper", "asc-gatesguard", "asc-mead-reaver",
                "asc-forge-master", "asc-seeress" });
            foreach (var cls in list)
            {
                // TestFree is raised only around the unlock and activation steps, then restored
                // from was2 afterwards.
                var was2 = ClassTrees.TestFree;
                ClassTrees.TestFree = true;
                if (cls != "") Subclasses.Bypass.Add(cls);
                var sub = cls == "" ? null : Subclasses.Find(cls);
                // A locked subclass gets its progress key set to its Need. The key's prior value,
                // null if absent, goes into unlockWas. Subclass asc-link-warden keeps its progress
                // under "runemaster".
                if (sub != null && !Subclasses.Unlocked(sub))
                {
                    var key = "pt.sub." + (sub.Key == "asc-link-warden"
                        ? "runemaster" : sub.Key);
                    p.m_customData.TryGetValue(key, out var w);
                    unlockWas[key] = w;
                    p.m_customData[key] = sub.Need.ToString();
                }
                // The baseline clears the active class and the preview, then redraws the window.
                if (cls == "") { p.m_customData.Remove("pt.sub.active"); Subclasses.ClearPreview(); TreeWindow.Instance?.Refresh(); }
                else if (!Subclasses.Activate(p, Subclasses.Find(cls)))
                {
                    p.m_customData["pt.sub.active"] = cls;
                    Subclasses.Preview = cls;
                    Line("  " + cls + ": Activate refused, set directly");
                }
                ClassTrees.TestFree = was2;
                yield return new WaitForSecondsRealtime(ArenaFlat);
                var tree = ClassTrees.Of(cls);
                if (sub != null)
                    Line(string.Format("  {0}: tree playable {1} (nodes {2}, usable {3}, unlocked {4} {5}/{6}, preview {7})",
                        cls, ClassTrees.Playable(cls), tree?.Nodes.Count ?? -1, Subclasses.Usable(sub),
                        Subclasses.Unlocked(sub), Subclasses.Count(sub), sub.Need, Subclasses.Preview));
                // A tree counts as themed when it names frames. The line fails when
                // ClassTheme.Active disagrees with that, either way round.
                var themed = tree != null && !string.IsNullOrEmpty(tree.Frames);
                Line(string.Format("  {0}: frames {1}, theme active {2}",
                    cls == "" ? "no class" : cls, tree?.Frames ?? "-", ClassTheme.Active)
                    + (ClassTheme.Active == themed ? "" : "  ! FAIL"));
                // The baseline screenshot is named "classtheme-none".
                yield return Shot("classtheme-" + (cls == "" ? "none" : cls), 0.5f);
                if (tree != null)
                {
                    // Only the first prior value of the save key is kept, so a later pass never
                    // records this test's own write as the value to restore.
                    var save = ClassTrees.SaveKey(tree.Key);
                    if (!unlockWas.ContainsKey(save))
                    {
                        p.m_customData.TryGetValue(save, out var w);
                        unlockWas[save] = w;
                    }
                    // A short taken path through the graph, breadth-first from the start
                    // nodes, so the window shows taken links.
                    var walk = new List<string>();
                    var seen = new HashSet<string>();
                    var queue = new Queue<string>();
                    // Breadth-first search from every start node, with links treated as
                    // undirected. Link ends missing from ById are skipped. For example, a start S
                    // linked to A and B, with A linked to C, gives the walk A, B, C. Start nodes
                    // themselves are never added to the walk.
                    foreach (var node in tree.Nodes)
                        if (node.Start) { queue.Enqueue(node.Local); seen.Add(node.Local); }
                    // The walk stops at three nodes. The break inside only ends the link scan, and
                    // this condition ends the search.
                    while (queue.Count > 0 && walk.Count < 3)
                    {
                        var at = queue.Dequeue();
                        foreach (var l in tree.Links)
                        {
                            if (!tree.ById.TryGetValue(l.Key, out var a)
                                || !tree.ById.TryGetValue(l.Value, out var b)) continue;
                            var nx = a.Local == at ? b.Local : b.Local == at ? a.Local : null;
                            if (nx != null && seen.Add(nx))
                            { walk.Add(nx); queue.Enqueue(nx); if (walk.Count >= 3) break; }
                        }
                    }
                    // Writing the walk into the save key is what makes the window draw those links
                    // as taken.
                    p.m_customData[save] = string.Join(",", walk);
                    TreeWindow.Instance?.Refresh();
                    Line("  " + cls + ": showing taken links through " + string.Join(AgComma, walk));
                    // For a picked class only: a links shot, then shots at zoom 1.1 and 2.2, named
                    // "-zoom1.1" and "-zoom2.2" by the "0.0" format. Afterwards the view is
                    // recentred with ArenaBumpsMax as the zoom.
                    if (pick != null)
                    {
                        // Zoomed and unzoomed captures of the centred tree, with the links taken.
                        yield return Shot("classtheme-" + cls + "-links", 0.8f);
                        foreach (var z in new[] { 1.1f, 2.2f })
                        {
                            TreeWindow.Instance.ShowAt(Vector2.zero, z);
                            yield return Shot("classtheme-" + cls + "-zoom" + z.ToString("0.0"), 1.6f);
                        }
                        TreeWindow.Instance.ShowAt(Vector2.zero, ArenaBumpsMax);
                        yield return new WaitForSecondsRealtime(1f);
                    }
                }
                // In a full run each class stays open for viewing: 120 s for asc-soulkeeper and 40
                // s for the others.
                if (cls != "" && pick == null)
                {
                    Line(string.Format("  holding {0} open for the owner ({1} s) from {2:HH:mm:ss}",
                        cls, cls == "asc-soulkeeper" ? 120 : 40, DateTime.Now));
                    yield return new WaitForSecondsRealtime(cls == "asc-soulkeeper" ? 120f : 40f);
                }
            }
            // Put back only this test's own writes.
            if (string.IsNullOrEmpty(was)) p.m_customData.Remove("pt.sub.active");
            else p.m_customData["pt.sub.active"] = was;
            // A null prior value means the key did not exist, so it is removed rather than written
            // back as null.
            foreach (var kv in unlockWas)
            {
                if (kv.Value == null) p.m_customData.Remove(kv.Key);
                else p.m_customData[kv.Key] = kv.Value;
            }
            unlockWas.Clear();
            yield return new WaitForSecondsRealtime(0.5f);
            TreeWindow.Instance.Close();
        }

        /// <summary>
        /// Adds C1027Damage as a prefix on Character.Damage under the given Harmony id.
        /// Priority.Last makes it run after the other prefixes. The Harmony instance is returned.
        /// </summary>
        static HarmonyLib.Harmony C1027Probe(string id)
        {
            var h = new HarmonyLib.Harmony(id);
            h.Patch(AccessTools.Method(typeof(Character), "Damage"),
                prefix: new HarmonyMethod(typeof(SelfTest), "C1027Damage") { priority = Priority.Last });
            return h;
        }

        static IEnumerator C1027Sledge(Player p)
        {
            Clear(p);
            // Crits are kept from adding their bonus, so damage values are deterministic.
            var noCrit = new Mod(Stat.CritNoBonus, 1f, false);
            var sledge = GiveRaw(p, "SledgeIron");
            // This failure comes before any dummy is spawned, so there is nothing to clean up.
            if (sledge == null) { C1027(false, "no SledgeIron"); yield break; }
            yield return Wield(p, sledge, 4f);
            Character target = C1027Dummy(p, 2f);
            try
            {
                Rows(noCrit);
                yield return W(ArenaBumpsMax);

                // The sledge's own attack reads as a slam, and its native blunt is kept.
                var attack = sledge.m_shared.m_attack;
                bool isSlam = Slams.IsSlam(attack);
                C1027(isSlam, string.Format("sledge primary is a slam: {0} {1}",
                    attack?.m_attackType, attack?.m_attackAnimation));
                // The expected result moves half the slash into blunt and zeroes slash, while fire
                // stays as it is: 20 + 10/2 = 25 blunt, 0 slash, 8 fire.
                var fold = new HitData.DamageTypes { m_blunt = 20f, m_slash = 10f, m_fire = 8f };
                Slams.Fold(ref fold, null);
                C1027(Mathf.Abs(fold.m_blunt - 25f) < 0.01f && fold.m_slash == 0f && Mathf.Abs(fold.m_fire - 8f) < 0.01f,
                    string.Format("the same fold on any slam: blunt 20 + slash 10 + fire 8 -> blunt {0:0.##}, slash {1:0.##}, fire {2:0.##} (expected 25 / 0 / 8)",
                        fold.m_blunt, fold.m_slash, fold.m_fire));
                var native = sledge.m_shared.m_damages;
                // Built from the sledge's native damages and tagged as a slam. It must keep
                // positive blunt with no slash or pierce.
                HitData h = C1027Build(p, sledge, target, true, native);
                C1027(h.m_damage.m_blunt > 0f && h.m_damage.m_slash == 0f && h.m_damage.m_pierce == 0f,
                    string.Format("sledge slam hit keeps its blunt: blunt {0:0.##} from native {1:0.##}", h.m_damage.m_blunt, native.m_blunt));

                // The same swing for real.
                if (target != null)
                {
                    Face(p, target, true);
                    float hp = target.GetHealth();
                    // Stamina is topped up so the live swing cannot fail for lack of it.
                    p.AddStamina(999f);
                    bool started = p.StartAttack(null, false);
                    yield return W(3f);
                    C1027(started && target.GetHealth() < hp,
                        string.Format("live sledge slam: started {0}, HP {1:0}->{2:0}", started, hp, target.GetHealth()));
                }
            }
            finally
            {
                // The finally block removes the dummy and resets rows even when the check ends
                // early.
                if (target != null) ZNetScene.instance.Destroy(target.gameObject);
                Clear(p);
                Rows();
            }
        }

        /// <summary>Skill cooldown, live: a 1 s base read with no rows, with -45%, with -90% and
        /// with -45% and +50% recovery, then the bomb drop interval, then Barbed Carapace's contact
        /// thorns counted over 4.5 s without and with -45% skill cooldown.</summary>
        static IEnumerator C1027Cooldown(Player p)
        {
            Clear(p);
            Rows();
            yield return W(ArenaBumpsMax);
            // Each read follows a wait after the rows change. The expected figures treat reduction
            // as added recovery: 1/1.45 ≈ 0.690 for -45%, 1/1.9 ≈ 0.526 for -90%, and 1/(1 + 0.45
            // + 0.5) ≈ 0.513 with +50% recovery added.
            float none = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -0.45f, false));
            yield return W(ArenaBumpsMax);
            float short45 = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -0.90f, false));
            yield return W(ArenaBumpsMax);
            float floored = Cooldowns.Of(1f, Subject.PassiveEffect);
            Rows(new Mod(Stat.CooldownPct, -0.45f, false), new Mod(Stat.CooldownRecoveryPct, 0.50f, false));
            yield return W(ArenaBumpsMax);
            float a = Cooldowns.Of(1f, Subject.PassiveEffect);
            C1027(Mathf.Abs(none - 1f) < 0.001f,
                string.Format("no rows: 1 s stays {0:0.###} s", none));
            C1027(Mathf.Abs(short45 - 0.6896551f) < 0.01f,
                string.Format("-45% skill cooldown = +45% recovery: 1 s -> {0:0.###} s (expected {1:0.###})",
                    short45, 0.6896551f));
            C1027(Mathf.Abs(floored - 0.5263158f) < 0.01f,
                string.Format("-90% skill cooldown never nears zero: {0:0.###} s (expected {1:0.###})",
                    floored, 0.5263158f));
            C1027(Mathf.Abs(a - 0.5128205f) < 0.01f,
                string.Format("-45% skill cooldown and +50% recovery sum: {0:0.###} s (expected {1:0.###})",
                    a, 0.5128205f));
            // Read while the -45% and +50% rows are still set, so the expectation is the base
            // interval divided by 1.95, floored at 0.2 s.
            float bd = BombDrop.Interval(Progress.Current.Stats);
            C1027(Mathf.Abs(bd - Mathf.Max(0.2f, BombDrop.BaseInterval / 1.95f)) < 0.01f,
                string.Format("bomb drop interval reads it once: {0:0.###} s of base {1:0.##}",
                    bd, BombDrop.BaseInterval));

            // Barbed Carapace's contact thorns: a greydwarf held in contact for 4.5 s, without
            // and then with -45% skill cooldown.
            var fwd = p.transform.forward;
            var counts = new int[2];
            var intervals = new float[2];
            // Pass 0 has contact thorns with 5 flat thorns. Pass 1 adds -45% skill cooldown. Each
            // pass spawns its own greydwarf.
            for (int pass = 0; pass < 2; pass++)
            {
                var set = new List<Mod>
                {
                    new Mod(Stat.ThornsContact, 1f, false), new Mod(Stat.Thorns, 5f, false) { Form = Form.Flat }
                };
                if (pass == 1) set.Add(new Mod(Stat.CooldownPct, -0.45f, false));
                Rows(set.ToArray());
                yield return W(0.4f);
                var t = RcSpawn("Greydwarf", p.transform.position + fwd * 0.9f, -fwd);
                if (t == null) { C1027(false, "no greydwarf"); yield break; }
                // 100000 health keeps the greydwarf alive through 4.5 s of thorns.
                t.SetMaxHealth(100000f);
                t.SetHealth(100000f);
                Calm(new List<Character> { t });
                yield return W(ArenaBumpsMax);
                // Places the greydwarf at the sum of the two radii plus 0.1 m ahead. Repeating
                // this every 0.1 s keeps it touching the player.
                RcPut(t, p.transform.position + fwd * (p.GetRadius() + t.GetRadius() + 0.1f));
                int ticks0 = ContactThorns.Ticks;
                for (float lived = 0f; lived < 4.5f; lived += 0.1f)
                {
                    RcPut(t, p.transform.position + fwd * (p.GetRadius() + t.GetRadius() + 0.1f));
                    yield return W(0.1f);
                }
                // The count is the change in ContactThorns.Ticks over the pass. The interval is
                // the last one recorded.
                counts[pass] = ContactThorns.Ticks - ticks0;
                intervals[pass] = ContactThorns.LastInterval;
                ZNetScene.instance.Destroy(t.gameObject);
                yield return W(1.2f);
            }
            float ci = Tunables.Of("thorns.contact-interval");
            // With -45% the contact interval should shrink by the same 1.45 divisor as skill
            // cooldowns.
            C1027(Mathf.Abs(intervals[0] - ci) < 0.01f
                    && Mathf.Abs(intervals[1] - ci / 1.45f) < 0.01f,
                string.Format("Barbed Carapace gating interval: {0:0.###} s without, {1:0.###} s with -45% skill cooldown (expected {2:0.##} / {3:0.###})",
                    intervals[0], intervals[1], ci, ci / 1.45f));
            // Both passes must tick, the faster pass must tick more, and each count is capped at
            // ceil(4.5 / interval) + 1. For an interval of 1 s, that gives at most 6 ticks without
            // and at most 8 with -45%, since 4.5 / 0.690 ≈ 6.5 rounds up to 7.
            C1027(counts[0] > 0 && counts[1] > counts[0]
                    && counts[0] <= Mathf.CeilToInt(4.5f / ci) + 1
                    && counts[1] <= Mathf.CeilToInt(4.5f / (ci / 1.45f)) + 1,
                string.Format("Barbed Carapace contact thorns in 4.5 s: {0} without, {1} with -45% (bounded by the interval: at most {2} / {3})",
                    counts[0], counts[1], Mathf.CeilToInt(4.5f / ci) + 1,
                    Mathf.CeilToInt(4.5f / (ci / 1.45f)) + 1));
            // Clears the thorn and cooldown rows for the next check.
            Rows();
        }
    }
}
