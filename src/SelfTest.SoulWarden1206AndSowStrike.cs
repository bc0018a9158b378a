/*
 * Runs two in-game self-tests as coroutines; a caller drives each IEnumerator, and the Later waits
 * let link access and stat recomputes settle before anything is checked. Each test counts failures
 * through its own local Check, which prints a FAIL line, and wraps the run in ErrStart/ErrStop so
 * logged errors are reported at the end. The first test rewrites the player's custom-data entries
 * for path, active subclass and the Soulkeeper tree to act out a Warden, a new Trickster and a
 * Trickster holder, toggling access in between. The second swings a sword and a sledge and fires
 * an arrow in an arena, then compares the CreatedTargets counters. Both tests undo their changes
 * in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using PassiveTree.Encounters.Halls;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    /// <summary>
    /// C# allows yield return inside a try that has only a finally, so that block runs on normal
    /// completion, on yield break, and when a caller disposes the enumerator early.
    /// </summary>
    private static IEnumerator SoulWarden1206Step(Player p)
    {
        ErrStart();
        int bad = 0;
        Dictionary<string, string> boxes = p.m_customData;
        string sat, path, skKey;
        // TryGetValue leaves sat and path null when the key is absent, and finally uses that null
        // to remove the key instead of writing it back.
        boxes.TryGetValue("pt.sub.active", out sat);
        boxes.TryGetValue("pt.path", out path);
        Subclasses.Def sk = Subclasses.Find("asc-soulkeeper");
        ClassTrees.Def tree = ClassTrees.Of(sk?.Key);
        // own is the saved Soulkeeper tree string, or null when the tree or its save entry is
        // missing.
        string own = tree == null ? null : boxes.TryGetValue(ClassTrees.SaveKey(tree.Key), out skKey) ? skKey : null;
        // Stores AnyPath and forces it false for the run, so the path checks below are not
        // bypassed; finally puts the stored value back.
        bool was = Subclasses.AnyPath;
        Subclasses.AnyPath = false;
        try
        {
            Check(sk != null && tree != null, $"Soulkeeper: code {(sk != null)}, shelf tree {(tree != null)} ({ClassTrees.Source})");
            if (sk == null || tree == null)
            {
                // Leaving here still runs finally, so the character is restored, but the summary
                // lines after it are skipped.
                yield break;
            }

            Check(Subclasses.PathOf(sk) == "warden" && tree.Path == "warden",
                $"base class: {Subclasses.PathOf(sk)} (shelf «{tree.Sub}» -> {tree.Path}), expected warden");
            Check(sk.Was != null && sk.Was.Contains("trickster"),
                "the Trickster is its former path");

            // Grants exactly the gate right of sk, then waits 0.1 s before the access check reads
            // it.
            Link.TestTrust = true;
            Link.Hello("selftest", "1");
            Link.Signed("tester");
            Link.AllowOnly(Subclasses.GateOf(sk));
            yield return Later(0.1f);
            Check(Subclasses.Allowed(sk), $"access with PoV Link and its right: {Subclasses.Allowed(sk)} (shelf access «{tree.Access}»)");

            // A Warden with no active subclass tests the base path on its own: the class must be
            // usable, listed and unlocked.
            p.m_customData["pt.path"] = "warden";
            p.m_customData.Remove("pt.sub.active");
            Check(Subclasses.Usable(sk) && HallsClassWindow.Classes.Any(d => d.Key == sk.Key)
                && !HallsClassWindow.Locked(tree),
                $"Warden: usable {Subclasses.Usable(sk)}, on the altar {HallsClassWindow.Classes.Any(d => d.Key == sk.Key)}");
            Check(Subclasses.Activate(p, sk) && ClassTrees.Chosen(p) == sk.Key,
                "a Warden takes it at the altar");
            // Clearing the active entry again turns the character into a Trickster who never held
            // the class, so it must be hidden and refused.
            p.m_customData["pt.path"] = "trickster";
            p.m_customData.Remove("pt.sub.active");
            Check(!Subclasses.Usable(sk) && !HallsClassWindow.Classes.Any(d => d.Key == sk.Key),
                $"new Trickster: usable {Subclasses.Usable(sk)}, on the altar {HallsClassWindow.Classes.Any(d => d.Key == sk.Key)} (expected False, False)");
            Check(!Subclasses.Activate(p, sk) && ClassTrees.Chosen(p) == null,
                "the altar refuses it to a new Trickster");
            Check((Subclasses.Locked(sk) ?? "").Length > 0, $"lock line: «{Subclasses.Locked(sk)}»");
            var venom = Subclasses.Find("asc-venom-keeper");
            // Passes when that class does not exist.
            Check(venom == null || Subclasses.PathFits(venom), "the Trickster's own classes still fit a Trickster");

            // First throws if every node is an ascendancy node. Saving one node's Local under sk's
            // key simulates a Trickster who already holds the class.
            ClassTrees.ClassNode node = tree.Nodes.First(n => !n.Ascendancy);
            p.m_customData["pt.sub.active"] = sk.Key;
            p.m_customData[ClassTrees.SaveKey(sk.Key)] = node.Local;
            Progress.Current.RecomputeStats();
            yield return Later(0.2f);
            {
                // RunningRows above zero means the class tree's stat rows are being applied.
                int rows0 = RunningRows;
                Check(Subclasses.HeldOnFormerPath(sk) && Subclasses.Usable(sk) && ClassTrees.Playable(sk.Key) && rows0 > 0,
                    $"Trickster holder with access: held {Subclasses.HeldOnFormerPath(sk)}, usable {Subclasses.Usable(sk)}, class rows {rows0}");
            }
            Check(!HallsClassWindow.Offers(p), "the altar keeps the holder's class (no forced change)");
            // Dropping the link must switch the holder's rows off (rows1 == 0), while the saved
            // nodes stay in place (checked at 88).
            Link.Goodbye();
            Link.TestTrust = false;
            yield return Later(0.1f);
            Progress.Current.RecomputeStats();
            yield return Later(0.2f);
            {
                int rows1 = RunningRows;
                Check(!Subclasses.Usable(sk) && rows1 == 0,
                    $"Trickster holder without PoV Link: usable {Subclasses.Usable(sk)}, class rows {rows1} (expected False, 0)");
            }
            // This reuses skKey as the out target, so the message shows what the save now holds.
            Check(boxes.TryGetValue(ClassTrees.SaveKey(sk.Key), out skKey) && skKey == node.Local,
                $"its nodes kept in the save: «{skKey}»");
            // Same access sequence as at 43, followed by a recompute, so the holder's rows should
            // come back.
            Link.TestTrust = true;
            Link.Hello("selftest", "1");
            Link.Signed("tester");
            Link.AllowOnly(Subclasses.GateOf(sk));
            yield return Later(0.1f);
            Progress.Current.RecomputeStats();
            yield return Later(0.2f);
            Check(RunningRows > 0, "access back: the holder's class works again");

            var own8 = tree.Local("own8");
            // Takes only Healing mods from own8; m0 stays default unless exactly one exists, and
            // the Check then fails with "no row".
            var f = own8 == null ? new Mod[0] : own8.Node.Mods.Where(m => m.Stat == Stat.Healing).ToArray();
            var m0 = f.Length == 1 ? f[0] : default;
            // Expects Overs to be Fire then Spirit at 0.50, compared within 1e-4.
            Check(f.Length == 1 && m0.Overs != null && m0.Overs.Length == 2 && m0.Overs[0] == Subject.Fire && m0.Overs[1] == Subject.Spirit
                && Math.Abs(m0.Value - 0.50f) < 1e-4f, $"Rot into Spirit (own8): {(f.Length == 1 ? string.Join("+", m0.Overs ?? new Subject[0]) + " " + m0.Value.ToString("P0") : "no row")} (expected Fire+Spirit 50%)");
            if (f.Length == 1)
            {
                // Loads only m0 into a fresh StatSet so TreeElemental reads just this conversion.
                var set = new StatSet();
                set.AddAll(new[] { m0 });
                TreeElemental.Read(set);
                var m1 = new Mod(Stat.DamagePct, 0.20f); m1.Form = Form.Inc; m1.Overs = new[] { Subject.Fire };
                var m2 = new Mod(Stat.DamagePct, 0.20f); m2.Form = Form.Inc; m2.Overs = new[] { Subject.Poison };
                // Worked case: a 20% increased fire row under the 50% conversion must come back as
                // Spirit at 10%. The poison row must be left alone, with Rechip returning false.
                bool r1 = TreeElemental.Rechip(ref m1), r2 = TreeElemental.Rechip(ref m2);
                Check(r1 && m1.Overs[0] == Subject.Spirit && Math.Abs(m1.Value - 0.10f) < 1e-4f && !r2 && m2.Overs[0] == Subject.Poison,
                    $"20% fire in the tree -> {m1.Value:P0} {string.Join("+", m1.Overs)}; 20% poison -> {m2.Value:P0} {string.Join("+", m2.Overs)}");
                // Refresh runs after the test-only Read above.
                TreeElemental.Refresh();
            }
        }
        finally
        {
            Subclasses.AnyPath = was;
            Link.Goodbye();
            Link.TestTrust = true;
            // Each saved entry is written back, or removed when it was absent before the test.
            if (own != null) { p.m_customData[ClassTrees.SaveKey("asc-soulkeeper")] = own; }
            else { p.m_customData.Remove(ClassTrees.SaveKey("asc-soulkeeper")); }
            if (sat != null) { p.m_customData["pt.sub.active"] = sat; }
            else { p.m_customData.Remove("pt.sub.active"); }
            if (path != null) { p.m_customData["pt.path"] = path; }
            else { p.m_customData.Remove("pt.path"); }
            // The null-conditional skips the recompute when there is no Progress.Current.
            Progress.Current?.RecomputeStats();
        }

        yield return Later(0.1f);
        Line($"  soulwarden1206: {(bad != 0 ? bad + " problem(s)" : "OK")}");
        Line($"  errors: {ErrStop()}");

        // Local function capturing bad; every failed condition adds one and prints its message.
        void Check(bool ok, string what)
        {
            if (!ok)
            {
                bad++;
                Line("  FAIL " + what);
            }
        }
    }

    private static IEnumerator SowStrikeStep(Player p)
    {
        ErrStart();
        int bad = 0;
        // Every dummy spawned here goes into strays, and finally removes them.
        var strays = new List<Character>();
        try
        {
            // Starts from a cleared player with no extra rows and god mode on, then moves to the
            // arena.
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            // Horizontal facing: dropping y and normalizing gives a flat unit vector for placing
            // and aiming.
            Vector3 cam = p.transform.forward;
            cam.y = 0f;
            cam.Normalize();

            // Puts a dummy 8 units behind the player, facing the same way, before the
            // SporeOnImpact row is granted.
            strays.Add(GhostDummy(p.transform.position - cam * 8f, cam));
            Rows(new Mod(Stat.SporeOnImpact, 1f) { Form = Form.Flat });
            yield return Later(0.6f);
            Line($"  in combat {Spores.InCombat(p)}, has the row {Progress.Current.Stats.Has(Stat.SporeOnImpact)}, spore prefab life {CreatedTargets.Life(CreatedKind.Spore, p):0.0} s");

            var sword = Give(p, "SwordIron");
            yield return Wield(p, sword, 4f);
            // Spore counts are measured as differences from these baselines.
            int madeBefore = CreatedTargets.Made, expiredBefore = CreatedTargets.Expired;
            p.transform.rotation = Quaternion.LookRotation(cam);
            // Tilting the look direction down by 0.8 before normalizing aims the swing into the
            // ground.
            p.SetLookDir((cam - Vector3.up * 0.8f).normalized);
            p.StartAttack(null, false);
            // Spores are counted at 1.3 s, then given 1.5 s more so the check also confirms they
            // are still alive.
            yield return Later(1.3f);
            int sworn = CreatedTargets.Made - madeBefore;
            yield return Later(1.5f);
            Check(sworn > 0 && SporesAlive() > 0, $"t2224 sword into the ground: spores made {sworn}, alive 1.5 s later {SporesAlive()}, expired {CreatedTargets.Expired - expiredBefore} (expected 1+, 1+)");
            yield return Shot("sowstrike-sword");

            var hammer = Give(p, "SledgeIron");
            yield return Wield(p, hammer, 4f);
            // Refills stamina so the second attack can start.
            p.AddStamina(999f);
            madeBefore = CreatedTargets.Made;
            // Turns the player 60° about the vertical axis from cam before the sledge attack.
            p.transform.rotation = Quaternion.LookRotation(Quaternion.Euler(0f, 60f, 0f) * cam);
            p.StartAttack(null, false);
            yield return Later(1.1f + 0.5f);
            Check(CreatedTargets.Made > madeBefore, $"t2224 sledge slam: spores made {CreatedTargets.Made - madeBefore} (expected 1+)");

            var bow = Give(p, "BowFineWood");
            var arrow = p.GetInventory().AddItem("ArrowWood", 20, 1, 0, 0, "");
            yield return Wield(p, bow, 4f);
            // Uses the arrow's projectile prefab, or the bow's when the arrow has none; with
            // neither, the Check fails.
            var shard = arrow?.m_shared?.m_attack?.m_attackProjectile ?? bow?.m_shared?.m_attack?.m_attackProjectile;
            madeBefore = CreatedTargets.Made;
            if (shard != null)
            {
                // Spawns 0.6 units from the eye at −60° and fires downward at 40 units/s with 10
                // pierce damage, so the arrow should land in the ground.
                Vector3 muzzle = p.GetEyePoint() + Quaternion.Euler(0f, -60f, 0f) * cam * 0.6f;
                Vector3 shaft = (Quaternion.Euler(0f, -60f, 0f) * cam * 1.0f - Vector3.up * 0.6f).normalized;
                var proj = UnityEngine.Object.Instantiate(shard, muzzle, Quaternion.LookRotation(shaft)).GetComponent<Projectile>();
                var dmg = new HitData();
                dmg.m_damage.m_pierce = 10f;
                dmg.SetAttacker(p);
                proj.Setup(p, shaft * 40f, 0f, dmg, bow, arrow);
            }
            yield return Later(ArenaFlat);
            Check(shard != null && CreatedTargets.Made > madeBefore,
                $"t2224 arrow into the ground: spores made {CreatedTargets.Made - madeBefore} (projectile {(shard != null ? shard.name : AgNone)}; expected 1+)");
            Line($"  spores alive {SporesAlive()}, limit {CreatedTargets.Limit(CreatedKind.Spore, p)}");
        }
        finally
        {
            foreach (var dummy in strays) { Gone(dummy); }
            // ToList copies the set first, so fading spores cannot change the collection during
            // the loop.
            foreach (var s in CreatedTargets.All.ToList())
            {
                if (s != null && s.Kind == CreatedKind.Spore) { CreatedTargets.Fade(s); }
            }
            // Removes the test row and clears the player, matching the setup at 152.
            Rows();
            Clear(p);
        }
        Line($"  sowstrike: {(bad != 0 ? bad + " problem(s)" : "OK")}; errors: {ErrStop()}");

        void Check(bool ok, string what)
        {
            if (!ok)
            {
                bad++;
                Line("  FAIL " + what);
            }
        }
    }
}
