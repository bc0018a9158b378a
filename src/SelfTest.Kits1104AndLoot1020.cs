using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Jotunn.Managers;
using PassiveTree.Encounters;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;

// The automatic checks of the mod.
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Time 1104: the ballista kit as the release line registers it: the
        // registry, what lands in the bag, the tree nodes it opens and the
        // greydwarves it places.
        static IEnumerator Kits1104Step(Player p)
        {
            ErrStart();
            exBad = 0;
            Clear(p);
            Rows(new Mod[0]);
            p.SetGodMode(true);
            yield return ToArena(p);

            // The registry: what the release names. The hall of the entrance
            // kit is among them.
            List<string> names = DevKits.KitKeys.ToList();
            Ex(names.Contains("ballista") && names.Contains("halls-entrance"),
                "registered kits: [" + string.Join(", ", names.ToArray()) + "] (ballista and halls-entrance expected)");

            // The bag, and the progress set with its own list and the bonus
            // pool, which the kit changes while it runs.
            Inventory inv = p.GetInventory();
            inv.RemoveAll();
            yield return W(0.2f);
            Progress prog = Progress.Current;
            // The nodes already taken and the bonus points are kept here, so the kit's own changes
            // can be told apart and undone at the end.
            HashSet<string> kept = new HashSet<string>(prog.Allocated);
            int bonus0 = prog.BonusPoints;

            string reply = DevKits.RunKit(p, "ballista", new string[0]);
            // The greydwarves are gathered right after the kit runs, before any wait, and only
            // those 18–22 m from the player count.
            List<Character> near = Character.GetAllCharacters()
                .Where(c => c != null && !c.IsDead() && c.m_name == "$enemy_greydwarf" &&
                    Mathf.Abs(Vector3.Distance(c.transform.position, p.transform.position) - 20f) < 2f)
                .ToList();
            foreach (string l in (reply ?? "null").Split('\n')) Line("    " + l);
            yield return W(1f);

            // The siege hammer and the arbalest in the bag, the hammer rows,
            // and the nodes: what the kit should open, and what came.
            ItemDrop.ItemData hammer = inv.GetAllItems()
                .FirstOrDefault(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "PT_SiegeHammer");
            GearEnvelope g = hammer != null ? GearEnvelope.Of(hammer) : null;
            string[] rows = g != null
                ? g.Affixes.Select(a => a.Def).OrderBy(x => x).ToArray()
                : new string[0];
            Ex(hammer != null && Rarity.Of(hammer) == ItemRarity.Rare &&
                rows.SequenceEqual(BallistaKit.HammerRows.OrderBy(x => x)),
                "siege hammer: " + (hammer != null ? Rarity.Of(hammer).ToString() : "none") +
                    ", rows [" + string.Join(", ", rows) + "]");
            if (g != null) foreach (GearEnvelope.Affix a in g.Affixes)
            {
                for (int i = 0; i < a.Mods.Count; i++) Line("      " + a.Def + "@" + a.Tier + ": " +
                    StatText.DescribeMod(a.ModAt(i)));
            }
            Ex(inv.GetAllItems().Any(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "CrossbowArbalest"),
                "arbalest in the bag");
            int bolts = inv.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "BoltIron")
                .Sum(i => i.m_stack);
            Ex(bolts == 100, "iron bolts: " + bolts + " (100 expected)");
            List<string> opened = prog.Allocated.Where(id => !kept.Contains(id)).ToList();
            // Expected nodes are the non-empty ones not already taken that either belong to a
            // ballista cluster or carry a mod aimed at ballista or construct.
            int wanted = Tree.Nodes.Values.Count(n => !n.Empty && !kept.Contains(n.Id) &&
                (BallistaKit.Clusters.Contains(n.Category) ||
                 (n.Mods != null && n.Mods.Any(m => m.Overs != null &&
                    m.Overs.Any(o => o == Subject.Ballista || o == Subject.Construct)))));
            // Each node the kit opens must be paid for by exactly one bonus point it grants.
            Ex(opened.Count == wanted && prog.BonusPoints - bonus0 == opened.Count,
                "tree nodes taken: " + opened.Count + " (expected " + wanted + "), bonus points +" +
                (prog.BonusPoints - bonus0));

            // The greydwarves the kit placed, counted and then removed.
            Ex(near.Count == 3, "greydwarfs about 20 m away: " + near.Count + " (3 expected)");
            foreach (Character c in near)
            {
                if (c != null) ZNetScene.instance.Destroy(c.gameObject);
            }

            // The set is restored in place, then AfterChange runs, so the stats built from it
            // follow the restored nodes.
            prog.Allocated.Clear();
            prog.Allocated.UnionWith(kept);
            prog.BonusPoints = bonus0;
            prog.AfterChange();
            inv.RemoveAll();
            Clear(p);
            Rows(new Mod[0]);
            Line("  kits1104: " + (exBad == 0 ? "OK" : exBad + " FAIL(s)") + "; errors: " + ErrStop());
        }

        // The loot checks: star loot, recipes, currency rate and the enemy
        // rune ward, with their notes written beside the output.
        static IEnumerator Loot1020(Player p)
        {
            if (nt == null) nt = new StringBuilder();
            if (string.IsNullOrEmpty(ntBase))
            {
                ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(BepInEx.Paths.ConfigPath, "pov-newtry") : Out;
            }
            p.SetGodMode(true);
            ErrStart();
            try
            {
                yield return Safe("t1119 star loot amounts", L20Stars(p));
                yield return Safe("t1128 equipment only with the full recipe", L20Recipes(p));
                yield return Safe("t1112 currency rate", L20Currency(p));
                // The ward check starts from no rows and a cleared player, so the earlier loot
                // checks cannot feed into it. God mode is turned on again after the clear.
                Rows(new Mod[0]);
                Clear(p);
                p.SetGodMode(true);
                yield return Safe("t1113 enemy rune ward and ailments", L20Ward(p));
            }
            finally
            {
                Rows(new Mod[0]);
            }
            Line("  errors: " + ErrStop());
            try
            {
                // Failing to write the notes file does not end the run.
                File.WriteAllText(ntBase + "-loot1020.txt", nt.ToString());
            }
            catch { }
        }

        // The star loot bonus: creature drops by stars, monolith bonus by
        // rarity, and that modifiers add none.
        static IEnumerator L20Stars(Player p)
        {
            Character g = RaMob("Greydwarf", p.transform.position + Fw(p) * 8f, 100000f);
            List<Character> quiet = new List<Character> { g };
            yield return W(1f);
            Calm(quiet);
            if (g == null || g.GetComponent<CharacterDrop>() == null)
            {
                Line("  t1119 SKIP: no greydwarf drop table");
                Gone(quiet);
                yield break;
            }
            List<string> seen = new List<string>();
            foreach (int s in new[] { 1, 2, 3, 4, 5, 6 })
            {
                g.SetLevel(s);
                // Every level above 1 gets the Sealed modifier set, so the drop factors are read
                // with modifiers on.
                RarityMods.Set(g, s > 1 ? RarityMods.Mod.Sealed : RarityMods.Mod.None);
                yield return null;
                // The star count is one below the level, so level 1 is 0★.
                seen.Add((s - 1) + "★ vanilla x" + CreatureStars.VanillaLevelMultiplier(g) + ", monolith bonus x" + F(CreatureStars.BonusLootFactor(g), "0.##") + " (" + RarityRoll.ModCount(g) + " mods)");
            }
            RarityMods.Set(g, RarityMods.Mod.None);
            Line("  t1975 creature drops by stars with modifiers on: " + string.Join(", ", seen.ToArray()) +
                "; Star loot bonus " + F(RarityRoll.LootBonus, "0.##") + " (expected vanilla x1, x2, x4, x8, x16, x32 - the game's own rule; monolith bonus 1 + 0.5 x stars x star scale, modifiers add nothing)");
            Gone(quiet);
        }
    }
}
