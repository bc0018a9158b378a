/*
 * Hands the character a test loadout for the skill buttons and reports each step as a text line.
 * Run builds each listed gem from the gem catalog, turns it into an item and puts it in the
 * inventory. It then adds weapons, a sceptre and chisels through KitTools.Item and raises maximum
 * eitr through a session affix. Run is reached two ways: as a named dev kit registered whenever
 * the terminal initialises, and once after spawning when a marker file asks for it, with a
 * coroutine delaying that run by three seconds.
 */
using BepInEx;
using HarmonyLib;
using PassiveTree.Gems;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    // Everything needed to test the three skill buttons.
    //
    // skillbuttons: one skill gem of each listed skill, the weapons those
    // skills use, a sceptre, twelve pattern chisels and, for this session,
    // +200 maximum eitr. Gems that do not fit the inventory are dropped
    // in front of the character.
    public static class SkillButtonsKit
    {
        static readonly string[] Gems = new[] { "tech-heavy-strike", "tech-cleave", "tech-ground-strike", "tech-rapid-thrusts", "tech-disengage",
            "tech-barrage", "tech-dagger-throw", "tech-shield-bash", "tech-shield-charge", "tech-war-banner",
            "spell-fireball", "spell-frostbolt", "spell-arc", "renewal-aura", "knockback" };
        static readonly string[] Weapons = new[] { "SwordBronze", "AxeBronze", "MaceBronze", "SpearBronze", "KnifeCopper",
            "BowFineWood", "CrossbowArbalest", "StaffFireball", "ShieldBronzeBuckler", "Torch" };

        public static string Run(Player p, string[] args)
        {
            if (p == null || ObjectDB.instance == null) return "no character";
            var notes = new List<string>();
            foreach (string id in Gems)
            {
                var def = GemCatalog.Find(id);
                if (def == null) { notes.Add("no gem " + id); continue; }
                var gi = new GemInstance { Def = def, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 };
                var item = GemItems.ItemOf(gi);
                if (item == null) { notes.Add("no item for " + id); continue; }
                if (!p.GetInventory().AddItem(item))
                    ItemDrop.DropItem(item, 1, p.transform.position + p.transform.forward * 1.5f, Quaternion.identity);
                // The success note is added whether the gem went to the inventory or the ground;
                // only a missing definition or item adds a failure note instead.
                notes.Add("gem " + GemCatalog.Name(def));
            }
            foreach (string prefab in Weapons)
                notes.Add(KitTools.Item(p, prefab));
            notes.Add(KitTools.Item(p, "PT_SceptrePious"));
            notes.Add(KitTools.Item(p, "PT_GemPatternChisel", 12));
            // DevAffixes is appended to, not replaced, so each run of the kit stacks another +200
            // for the session.
            Progress.DevAffixes.Add(new Mod(Stat.MaxEitrFlat, 200));
            Progress.DevAffixesChanged();
            // Adds 500 eitr on top, so the enlarged pool has eitr to spend at once.
            p.AddEitr(500);
            notes.Add("this session: +200 maximum eitr");
            return string.Join("\n", notes.ToArray());
        }

        // After spawning, runs the kit once if the kit file in the config
        // folder lists it; the file is deleted first.
        [HarmonyPatch(typeof(Game), "SpawnPlayer")]
        static class Autorun
        {
            static void Postfix(Player __result)
            {
                try
                {
                    string path = Path.Combine(Paths.ConfigPath, "pov-kit.txt");
                    if (__result == null || !File.Exists(path)) return;
                    // Only a line reading exactly skillbuttons after trimming enables the run; the
                    // match is case-sensitive and other lines are ignored.
                    bool on = File.ReadAllLines(path).Any(l => l.Trim() == "skillbuttons");
                    if (!on) return;
                    // Deleting before the run means a kit that throws later still will not run
                    // again on the next spawn.
                    File.Delete(path);
                    __result.StartCoroutine(Later(__result));
                }
                catch (Exception e) { Guard.Report("kit autorun", e); }
            }
        }

        static IEnumerator Later(Player p)
        {
            yield return new WaitForSeconds(3f);
            // Run gets no arguments here, and its newline-joined notes are flattened with
            // semicolons into one log line.
            try { string notes = Run(p, new string[0]); Plugin.Log?.LogInfo("[kit] skillbuttons (autorun): " + notes.Replace("\n", "; ")); }
            catch (Exception e) { Guard.Report("kit autorun", e); }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static class Register
        {
            static void Postfix()
            {
                DevKits.Register("skillbuttons",
                    "skill gems for the three skill buttons, their weapons, pattern chisels, +200 eitr", Run);
            }
        }
    }
}
