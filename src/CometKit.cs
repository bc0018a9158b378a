/*
 * The `comet` terminal command sets up a spell test. It gives a fire staff and replaces the
 * session's dev affixes with more eitr and skill limit. It installs a fresh, fully unlocked board
 * holding a rank-10 Comet at cell (0,0) and respawns three Draugr dummies. Run returns its report
 * lines joined by newlines. The casting coroutine it starts on the player finds the Comet through
 * the rebuilt scheme, so the board must be set, invalidated and the scheme changed before it runs.
 */
using HarmonyLib;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The Comet's test kit: a fire staff, extra eitr and skill limit for the session, a level-10
    /// Comet on the board, three dummies, and a number of comets cast at the dummies in turn.</summary>
    public static class CometKit
    {
        public static string Run(Player p, string[] args)
        {
            if (p == null || ObjectDB.instance == null) return "no character";
            int waves = 8;
            // A failed parse sets waves to 0, which the clamp lifts to 1; `100` becomes 40.
            if (args != null && args.Length > 0) int.TryParse(args[0], out waves);
            waves = UnityEngine.Mathf.Clamp(waves, 1, 40);
            var items = new List<string>();
            items.Add(KitTools.Item(p, "StaffFireball", 1, ItemRarity.Common));
            // Cleared first so repeated runs replace the affixes instead of stacking them.
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.Add(new Mod(Stat.MaxEitrFlat, 400f, false));
            Progress.DevAffixes.Add(new Mod(Stat.Limit, 2f, false));
            Progress.DevAffixesChanged();
            items.Add("this session: +400 maximum eitr, +2 to the skill limit (three comets at once)");
            // The build: a fresh board, every cell unlocked, one Comet at level 10.
            var test = PassiveTree.Gems.BoardState.Fresh();
            foreach (var cell in PassiveTree.Gems.GemBoard.Cells) test.Unlocked.Add(cell.Id);
            test.Cells[PassiveTree.Gems.GemBoard.At(0, 0).Id] = new PassiveTree.Gems.GemInstance
            {
                Def = PassiveTree.Gems.GemCatalog.Find("spell-comet"), Iid = PassiveTree.Gems.GemInstance.NewIid(), Rank = 10,
            };
            PassiveTree.Gems.GemPlayer.TestSet(test);
            PassiveTree.Gems.GemPlayer.Invalidate();
            PassiveTree.Gems.GemRuntime.SchemeChanged();
            // Three dummies ahead
            Dummy.Clear();
            // Each spawn's own report line joins the output.
            for (int i = 0; i < 3; i++) items.Add(Dummy.SpawnAround("Draugr", 14f, -25f + 25f * i));
            p.StartCoroutine(Show(p, waves));
            items.Add("Comet on the board (level 10); " + waves + " comets are cast for you at the dummies in turn, then the staff's second attack is yours.");
            return string.Join("\n", items.ToArray());
        }

        /// <summary>
        /// Waits for the inventory and equip, then makes n casts 1.1 s apart. It stops early when
        /// the player dies, and stops with a message when no Comet node exists.
        /// </summary>
        private static IEnumerator Show(Player p, int n)
        {
            yield return new WaitForSeconds(0.6f); // the items' inventory add settling
            // Found by drop prefab name; when absent, the cast events carry a null weapon.
            var weapon = p.GetInventory().GetAllItems().FirstOrDefault(it => it.m_dropPrefab != null && it.m_dropPrefab.name == "StaffFireball");
            if (weapon != null && !p.IsItemEquiped(weapon)) p.EquipItem(weapon, true);
            AltAttacks.Refresh();
            yield return new WaitForSeconds(1.5f); // equip + the board's own recompute
            var near = new List<Character>();
            for (int i = 0; i < n && p != null && !p.IsDead(); i++)
            {
                // Everything living in range, in the order the dummies stand along the x axis.
                near.Clear();
                Character.GetCharactersInRange(p.transform.position, 25f, near);
                var targets = near.Where(c => c != null && c != p && !c.IsDead() && c.m_name != null && c.gameObject.name.StartsWith("Draugr")).OrderBy(c => c.transform.position.x).ToList();
                var comet = PassiveTree.Gems.GemPlayer.Scheme.Nodes.Values.FirstOrDefault(x => x.Def.Id == "spell-comet");
                if (comet == null) { p.Message(MessageHud.MessageType.Center, "Comet is not on the board", 0, null); yield break; }
                // Three targets over 8 waves go 0,1,2,0,1,2,0,1; dead dummies drop out and shrink
                // the cycle. With none, the cast aims 12 m ahead.
                var per = targets.Count > 0 ? targets[i % targets.Count] : null;
                p.AddEitr(9999f);
                // TestAim is set only around this one call and cleared right after.
                PassiveTree.Gems.SpellGems.TestAim = per;
                var ev = new PassiveTree.Gems.GemEvent { Kind = PassiveTree.Gems.TriggerEvent.Hit, Target = per, Pos = per != null ? per.transform.position : p.transform.position + p.transform.forward * 12f, Weapon = weapon };
                if (PassiveTree.Gems.SpellGems.CanRun(comet, ev, p)) PassiveTree.Gems.SpellGems.Run(comet, ev, p, false);
                PassiveTree.Gems.SpellGems.TestAim = null;
                yield return new WaitForSeconds(1.1f);
            }
            if (p != null) p.Message(MessageHud.MessageType.Center, "Comets done - the staff's second attack casts Comet", 0, null);
        }

        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            /// <summary>
            /// Registers the command each time the terminal initialises.
            /// </summary>
            private static void Postfix()
            {
                DevKits.Register("comet", "[n] - Comet on the board, a fire staff, +2 skill limit, three dummies, n comets (8) cast for you, then yours", CometKit.Run);
            }
        }
    }
}
