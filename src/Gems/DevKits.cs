/*
 * Two developer console commands set up practice scenes for gem skills. Each Run hands out
 * weapons, builds a rank-1 gem item, puts it in the bag and tries to place it on the board, and
 * resets the session's dev affixes. It then spawns targets and starts a coroutine that equips the
 * weapon once it has reached the inventory. Each kit registers its command through a Harmony
 * postfix on Terminal.InitTerminal, and both return a multi-line report for the console.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>Cyclone kit: Cyclone on the board, an iron weapon of the chosen kind in hands (atgeir by default; the other iron
    /// weapons in the bag), a ring of five draugr dummies.</summary>
    public static class CycloneKit
    {
        public static string Run(Player p, string[] args)
        {
            if (p == null || ObjectDB.instance == null) return "no character";
            // An unknown or missing argument falls back to atgeir; the map of weapons below both
            // validates the argument and names the prefab to equip.
            string kind = args != null && args.Length > 0 && weapons.ContainsKey(args[0]) ? args[0] : "atgeir";
            var lines = new List<string>();
            foreach (string w in new[] { "AtgeirIron", "SwordIron", "AxeIron", "MaceIron" })
                lines.Add(KitTools.Item(p, w, 1, ItemRarity.Common));
            if (kind == "battleaxe") lines.Add(KitTools.Item(p, weapons[kind], 1, ItemRarity.Common));
            GemDef a = GemCatalog.Find("tech-cyclone");
            var ga = a == null ? null : GemItems.ItemOf(new GemInstance { Def = a, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 });
            if (ga == null) lines.Add("no gem tech-cyclone");
            else if (!DevKits.Put(p, ga)) lines.Add("Cyclone: no room in the bag");
            else
            {
                // QuickPlace returns null on success, otherwise the reason the gem stays in the
                // bag, which is reported as is.
                string blocked = GemPlayer.QuickPlace(ga);
                lines.Add(GemCatalog.Name(a) + (blocked == null ? " put on the board" : " stays in the bag: " + blocked));
            }
            // Dev affixes are replaced rather than added to, so running a kit again or switching
            // kits never stacks bonuses; DevAffixesChanged applies the new set.
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.Add(new Mod(Stat.MaxStaminaFlat, 150f, false));
            Progress.DevAffixesChanged();
            lines.Add("this session: +150 maximum stamina");
            p.StartCoroutine(Ready(p, weapons[kind]));
            Dummy.Clear();
            // Five dummies 2.5 m away at 72° steps starting from 36° (36, 108, 180, 252, 324),
            // after removing any earlier dummies.
            for (int i = 0; i < 5; i++) lines.Add(Dummy.SpawnAround("Draugr", 2.5f, 36f + 72f * i));
            lines.Add("Hold LMB: you spin and walk where the camera looks (steer with the camera; you cannot stand still). Every turn strikes everyone around. Faster attacks spin faster; while spinning attack and movement are slowed; stamina drains every second. The atgeir is in hand; a sword, an axe and a mace are in the bag (each spins too). «pt_dummy clear» removes the dummies.");
            return string.Join("\n", lines.ToArray());
        }

        private static IEnumerator Ready(Player p, string weapon)
        {
            // Gives the items a moment to land in the inventory before searching for the weapon.
            yield return new WaitForSeconds(0.3f);
            if (p == null) yield break;
            // Up to 15 tries 0.2 s apart (about 3 s); it stops once the weapon is equipped or
            // cannot be found, and never equips mid-attack.
            for (int tries = 0; tries < 15 && p != null; tries++)
            {
                ItemDrop.ItemData item = null;
                foreach (var i in p.GetInventory().GetAllItems()) if (i.m_dropPrefab != null && i.m_dropPrefab.name == weapon) { item = i; break; }
                if (item == null || p.IsItemEquiped(item)) break;
                if (!p.InAttack()) p.EquipItem(item);
                yield return new WaitForSeconds(0.2f);
            }

            if (p == null) yield break;
            // Tops up stamina and refreshes the alternative attacks so the spin is ready with the
            // new weapon in hand.
            p.AddStamina(1000f);
            AltAttacks.Refresh();
        }

        /// <summary>Kit argument → weapon prefab to equip.</summary>
        private static readonly Dictionary<string, string> weapons = new Dictionary<string, string> {
            { "atgeir", "AtgeirIron" }, { "sword", "SwordIron" }, { "axe", "AxeIron" }, { "mace", "MaceIron" }, { "battleaxe", "Battleaxe" } };

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            private static void Postfix()
            {
                // Registers the console command once the terminal builds its command list.
                DevKits.Register("cyclone", "[atgeir|sword|axe|mace] - Cyclone on the board, an iron atgeir in hands (sword, axe, mace in the bag), a ring of five dummies", CycloneKit.Run);
            }
        }
    }

    /// <summary>Dominate kit: Dominating Blow on the board, an iron sword, three weak greydwarfs on the ground ahead —
    /// 3/5/7 m (the farthest one has a star).</summary>
    public static class DominateKit
    {
        public static string Run(Player p, string[] args)
        {
            if (p == null || ObjectDB.instance == null) return "no character";
            var lines = new List<string> { KitTools.Item(p, "SwordIron", 1, ItemRarity.Common) };
            GemDef d = GemCatalog.Find("tech-dominating-blow");
            var gd = d == null ? null : GemItems.ItemOf(new GemInstance { Def = d, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 });
            if (gd == null) lines.Add("no gem tech-dominating-blow");
            else if (!DevKits.Put(p, gd)) lines.Add("Dominating Blow: no room in the bag");
            else
            {
                string blocked = GemPlayer.QuickPlace(gd);
                lines.Add(GemCatalog.Name(d) + (blocked == null ? " put on the board" : " stays in the bag: " + blocked));
            }
            // Clearing without adding removes any bonus from an earlier kit, such as Cyclone's
            // stamina, for this session.
            Progress.DevAffixes.Clear();
            Progress.DevAffixesChanged();
            p.StartCoroutine(Ready(p));
            Dummy.Clear();
            // Greydwarfs at 3, 5 and 7 m along the player's facing; only the farthest gets a star.
            foreach (float ahead in new[] { 3f, 5f, 7f }) lines.Add(Weak(p, ahead));
            lines.Add("Hit a greydwarf (it is dominated for a few seconds), kill it: it rises as your ghostly sentinel and fights for you for a while. One-star ones give stronger sentinels; the limits replace the oldest.");
            return string.Join("\n", lines.ToArray());
        }

        private static string Weak(Player p, float ahead)
        {
            var prefab = ZNetScene.instance?.GetPrefab("Greydwarf");
            if (prefab == null) return "no Greydwarf";
            Vector3 pos = p.transform.position + p.transform.forward * ahead;
            // Lifts the spawn point to ground height when the ground is above it, so creatures do
            // not spawn underground.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h)) pos.y = Mathf.Max(pos.y, h);
            Character c = UnityEngine.Object.Instantiate(prefab, pos, Quaternion.LookRotation(-p.transform.forward)).GetComponent<Character>();
            if (c == null) return "not a creature";
            // Level 2 shows as one star, since the report counts stars as level minus one; only
            // the 7 m spawn exceeds 6.
            c.SetLevel(ahead > 6f ? 2 : 1);
            c.SetMaxHealth(40f);
            c.SetHealth(40f);
            var ai = c.GetBaseAI();
            // Disabling the AI keeps the targets standing still and passive for the test.
            if (ai != null) ai.enabled = false;
            return "greydwarf (" + (c.GetLevel() - 1) + " stars, 40 hp) at " + ahead + " m";
        }

        private static IEnumerator Ready(Player p)
        {
            // Same equip loop as the Cyclone kit but without the initial wait or the stamina
            // top-up.
            for (int tries = 0; tries < 15 && p != null; tries++)
            {
                ItemDrop.ItemData item = null;
                foreach (var i in p.GetInventory().GetAllItems()) if (i.m_dropPrefab != null && i.m_dropPrefab.name == "SwordIron") { item = i; break; }
                if (item == null || p.IsItemEquiped(item)) break;
                if (!p.InAttack()) p.EquipItem(item);
                yield return new WaitForSeconds(0.2f);
            }
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            private static void Postfix()
            {
                // Registers the console command once the terminal builds its command list.
                DevKits.Register("dominate", "Dominating Blow on the board, an iron sword, three weak greydwarfs ahead", DominateKit.Run);
            }
        }
    }

}
