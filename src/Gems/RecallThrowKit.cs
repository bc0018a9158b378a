/*
 * Builds a test setup for the two thrown-and-recalled weapon gems from one routine, with a club
 * flag choosing between them. It gives the iron weapon and a buckler, makes a rank-1 gem and tries
 * to place it on the board, replaces the session's dev affixes with eitr, projectile and bounce
 * rows, and spawns three dummies. A coroutine started on the player equips the weapon later, so
 * the equip can be retried while an attack plays. Both console commands are registered when the
 * terminal initialises, and each returns its log lines joined into one message.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    // Test kit for the two thrown-and-recalled gems (axethrow / clubthrow; "plain"
    // leaves out the extra projectiles): the iron weapon in hand, a buckler, the gem
    // put on the board, extra eitr for the session (and extra projectiles, plus
    // bounces for the club), and three draugr dummies at 6/10/14 m.
    public static class RecallThrowKit
    {
        public static string Run(Player p, string[] args) => Kit(p, args, false);

        public static string Club(Player p, string[] args) => Kit(p, args, true);

        private static string Kit(Player p, string[] args, bool club)
        {
            if ((p == null) || (ObjectDB.instance == null)) return "no character";
            // Only an exact first argument of "plain" drops the extra projectiles; any other or
            // missing argument keeps them.
            bool plain = (args != null) && (args.Length > 0) && (args[0] == "plain");
            var log = new List<string>();
            string item = club ? "MaceIron" : "AxeIron";
            log.Add(KitTools.Item(p, item, 1, ItemRarity.Common));
            log.Add(KitTools.Item(p, "ShieldBronzeBuckler", 1, ItemRarity.Common));
            var def = GemCatalog.Find(club ? "tech-club-throw" : "tech-axe-throw");
            // The gem is built only when the catalog knows the id; otherwise gem stays null, and
            // the log records the missing id instead of placing anything.
            ItemDrop.ItemData gem = def != null
                ? GemItems.ItemOf(new GemInstance { Def = def, Iid = GemInstance.NewIid(), Rank = 1, Rev = 3 })
                : null;
            if (gem == null) log.Add("no gem " + (club ? "tech-club-throw" : "tech-axe-throw"));
            else if (!DevKits.Put(p, gem)) log.Add(club ? "Throw the Club: no room in the bag" : "Throw the Axe: no room in the bag");
            else
            {
                // QuickPlace gives null when the gem was placed, and otherwise a reason, which is
                // logged while the gem stays in the bag.
                string stuck = GemPlayer.QuickPlace(gem);
                log.Add(GemCatalog.Name(def) + (stuck == null ? " put on the board" : " stays in the bag: " + stuck));
            }
            // Clearing first makes each kit replace the rows of an earlier kit instead of adding
            // to them. DevAffixesChanged is called only after every row is in.
            Progress.DevAffixes.Clear();
            Progress.DevAffixes.Add(new Mod(Stat.MaxEitrFlat, 150f));
            if (!plain) Progress.DevAffixes.Add(new Mod(Stat.ExtraProjectiles, 2f));
            if (club) Progress.DevAffixes.Add(new Mod(Stat.ProjectileBounce, 2f));
            Progress.DevAffixesChanged();
            log.Add("this session: +150 maximum eitr"
                + (plain ? "" : ", +2 projectiles (the ethereal copies)")
                + (club ? ", +2 bounces" : ""));
            // The prefab name is passed so the coroutine can find the weapon among the inventory
            // items.
            p.StartCoroutine(Ready(p, item));
            Dummy.Clear();
            // Earlier dummies are cleared before one is spawned at each distance, and each spawn
            // adds its own log line.
            foreach (float d in new[] { 6f, 10f, 14f }) log.Add(Dummy.SpawnAround("Draugr", d, 0f));
            log.Add(club
                ? "LMB with the mace: the throw. Aim at the ground before the dummies: it bounces twice, each landing a slam; off a dummy it drops. Hold RMB: it comes back for eitr, hitting them again. Let go: it falls; walk up to it and it comes back."
                : "LMB with the axe: the throw (it pierces all three, sticks behind them). Hold RMB: it comes back for eitr, hitting them again. Let go of RMB or run out of eitr: it falls; walk up to it and it flies back into your hand. Put the shield on (RMB with the axe away is still the call). «pt_dummy clear» removes the dummies; relogging removes the session rows.");
            return string.Join("\n", log.ToArray());
        }

        // The weapon is put in hand a moment after the kit is given, retrying while
        // an attack plays, and eitr is topped up afterwards.
        private static IEnumerator Ready(Player p, string weapon)
        {
            yield return new WaitForSeconds(0.3f);
            if (p == null) yield break;
            p.GetInventory();
            // Retries a few times; an attack in progress defers the equip to the next pass.
            for (int i = 0; i < 15 && p != null; i++)
            {
                ItemDrop.ItemData wear = null;
                foreach (var d in p.GetInventory().GetAllItems())
                    if ((d.m_dropPrefab != null) && (d.m_dropPrefab.name == weapon)) { wear = d; break; }
                // The loop ends once the weapon is missing or already equipped. Otherwise it tries
                // up to 15 passes 0.2 s apart, about 3 s in all.
                if (wear == null || p.IsItemEquiped(wear)) break;
                // During an attack, the equip is skipped and that pass only waits.
                if (!p.InAttack()) p.EquipItem(wear);
                yield return new WaitForSeconds(0.2f);
            }
            if (p == null) yield break;
            // The top-up happens after the loop, once the session's +150 maximum eitr rows are
            // already in place.
            p.AddEitr(1000f);
            AltAttacks.Refresh();
        }

        /// <summary>
        /// The postfix on InitTerminal adds both commands whenever the console is set up.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), "InitTerminal")]
        private static class Register
        {
            private static void Postfix()
            {
                DevKits.Register("axethrow", "[plain] - Throw the Axe on the board, an iron axe in hand, a buckler, eitr, +2 projectiles (plain: none), three dummies ahead",
                    RecallThrowKit.Run);
                DevKits.Register("clubthrow", "[plain] - Throw the Club on the board, an iron mace in hand, a buckler, eitr, +2 projectiles (plain: none), +2 bounces, three dummies ahead",
                    RecallThrowKit.Club);
            }
        }
    }
}
