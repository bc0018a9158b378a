/*
 * Backs the developer kit command for spell tests. Run maps a word to a staff spell, gives that
 * spell's last staff, and replaces the session's developer affixes with extra maximum eitr. For
 * projectile spells it respawns practice dummies. It then starts a coroutine that equips the staff
 * and moves its gem onto the board. The command and its word list are registered when the terminal
 * initialises.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The staff test layout in one word: put the named spell's
    /// staff in hand, raise eitr so costs never interfere, spawn dummies.</summary>
    public static class SpellKit
    {
        /// <summary>
        /// Command words to spell ids; the keys also form the help text and the usage line in Run's
        /// message.
        /// </summary>
        private static readonly Dictionary<string, string> words = new Dictionary<string, string>
        {
            { "fireball", "spell-fireball" },
            { "rime", "spell-rime-volley" },
            { "thunder", "spell-thunder-scatter" },
            { "roots", "spell-wild-roots" },
            { "fracture", "spell-fracture" },
            { "orbs", "spell-frost-orbs" },
            { "thunderfall", "spell-thunderfall" },
            { "echo", "spell-echo-spike" },
            { "ward", "spell-blood-ward" },
            { "swarm", "spell-swarm-call" },
            { "champion", "spell-champion-call" },
            { "bond", "spell-bond-beam" },
        };

        public static string Run(Player p, string[] args)
        {
            if (p == null || ObjectDB.instance == null)
            {
                return "no character";
            }
            // The word is matched case-insensitively; a missing or unknown word falls back to
            // fireball.
            string word = args != null && args.Length > 0 && words.ContainsKey(args[0].ToLowerInvariant()) ? args[0].ToLowerInvariant() : "fireball";
            Gems.StaffSpells.Spell spell = Gems.StaffSpells.All.FirstOrDefault(x => x.Id == words[word]);
            if (spell == null)
            {
                return "no spell " + word;
            }
            // The last of the spell's staves.
            string prefab = spell.Staves[spell.Staves.Length - 1];
            var msg = new List<string> { KitTools.Item(p, prefab, 1, ItemRarity.Common) };
            // Summons reserve eitr; grant room for that, with spare.
            float reserve = spell.Shape == Gems.StaffSpells.Shape.Summon ? StarterStaves.BaseReserve(prefab) * 1.5f : 0f;
            // Example: a summon reserve of 40 becomes 60, giving 360 maximum eitr; other shapes
            // get 300.
            float grant = 300f + Mathf.Ceil(reserve);
            // Clearing first means a second run replaces the earlier grant instead of stacking on
            // it.
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.Add(new Mod(Stat.MaxEitrFlat, grant, false));
            Progress.DevAffixesChanged();
            msg.Add("this session: +" + grant + " maximum eitr");
            // Earlier dummies are removed on every run; only projectile spells get three Draugr, 7
            // out and spread across −20, 0 and 20.
            Dummy.Clear();
            if (spell.Shape == Gems.StaffSpells.Shape.Projectile)
            {
                for (int i = 0; i < 3; i++)
                {
                    msg.Add(Dummy.SpawnAround("Draugr", 7f, -20f + 20f * i));
                }
            }
            // The coroutine runs on the player, so it ends if the player object is destroyed.
            p.StartCoroutine(Ready(p, prefab, spell));
            msg.Add(Gems.GemCatalog.Name(spell.Def) + ": the staff's gem goes from its home onto the board; staff in hand - LMB casts the spell, the staff in the hotbar but not in hand - the gem sleeps, no gem on the board - the staff swings. Other spells: pt_kit spells " + string.Join("|", words.Keys) + ".");
            return string.Join("\n", msg.ToArray());
        }

        /// <summary>The staff is equipped and its gem moved from its home to
        /// a free open cell on the board.</summary>
        private static IEnumerator Ready(Player p, string staff, Gems.StaffSpells.Spell sp)
        {
            // Waits 0.4 s for the new staff to land, then makes up to 15 tries 0.2 s apart, about
            // 3.4 s in all. Each try equips the staff unless it is already equipped or an attack
            // is running, then moves the gem from home to the first open empty board cell. It
            // stops when the staff is gone, when the gem is handled with the staff in hand, or
            // when a gem of the spell is on the board with the staff equipped.
            yield return new WaitForSeconds(0.4f);
            for (int i = 0; i < 15 && p != null; i++)
            {
                ItemDrop.ItemData it = p.GetInventory().GetAllItems().FirstOrDefault(x => x.m_dropPrefab != null && x.m_dropPrefab.name == staff);
                if (it == null)
                {
                    break;
                }
                if (!p.IsItemEquiped(it) && !p.InAttack())
                {
                    p.EquipItem(it);
                }
                // The home slot id joins the gem definition's id with the staff item's uid.
                string uid = "home:" + sp.Def.Id + "@" + Gems.ItemGrants.UidOf(it);
                Gems.BoardState grid = Gems.GemPlayer.State;
                if (grid.At(uid) != null)
                {
                    string cell = Gems.GemBoard.Cells.Select(c => c.Id).FirstOrDefault(c => grid.IsOpen(c) && grid.At(c) == null);
                    // Move yields null when the gem moved, otherwise a reason that the message
                    // shows.
                    string left = cell == null ? "no free open cell on the board" : Gems.GemPlayer.Move(uid, cell);
                    p.Message(MessageHud.MessageType.TopLeft, Gems.GemCatalog.Name(sp.Def) + (left == null ? " is on the board" : " stays at home: " + left));
                    // Still holstered - keep waiting until the staff is drawn.
                    if (p.IsItemEquiped(it))
                    {
                        break;
                    }
                }
                else if (p.IsItemEquiped(it) && grid.Cells.Values.Any(g => g.Def == sp.Def))
                {
                    break;
                }
                yield return new WaitForSeconds(0.2f);
            }
            if (p != null)
            {
                // Runs however the loop ended, as long as the player still exists.
                p.AddEitr(9999);
                AltAttacks.Refresh();
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            private static void Postfix()
            {
                DevKits.Register("spells", "[" + string.Join("|", words.Keys) + "] - the staff of that spell in hand, its gem on the board, eitr, three dummies ahead", Run);
            }
        }
    }
}
