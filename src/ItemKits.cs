using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // ItemKits register themselves on InitTerminal, beside DevKits.
    //
    // Every kit ends in more than items. The anvil item, an essence, a sword and a station do not make
    // an anvil, a brand needs a weapon, a rune needs something to carve and the station to write it,
    // and an inserted sigil changes nothing until you hit something - so a kit that stopped at the pile
    // gave the player nothing that worked. Each is self-contained: it puts its own station
    // where it can be used and names what to do there.
    public static class ItemKits
    {
        /// <summary>
        /// Reads the first argument as a count held to 1-999: "5000" gives 999, "0" or "-3" give 1.
        /// No argument or an unparsable one gives 0, which DevKits.GiveFamily receives unchanged.
        /// </summary>
        private static int Count(string[] args)
        {
            int requested;
            return args != null && args.Length > 0 && int.TryParse(args[0], out requested) ? Mathf.Clamp(requested, 1, 999) : 0;
        }

        /// <summary>
        /// Empty or null lines are dropped, so a kit can pass null for an optional part (Runic
        /// passes null for brands outside "alloys") without leaving a blank line in the report.
        /// </summary>
        private static string Lines(string head, params string[] lines)
        {
            return head + "\n" + string.Join("\n", lines.Where(x => !string.IsNullOrEmpty(x)).Select(x => "  " + x).ToArray());
        }

        /// <summary>
        /// Gives one of each prefab at the given rarity and joins the results with "; ", one line
        /// per call.
        /// </summary>
        private static string Gear(Player player, ItemRarity rarity, params string[] prefabs)
        {
            return string.Join("; ", prefabs.Select(x => KitTools.Item(player, x, 1, rarity)).ToArray());
        }

        // Targets are spawned at distance, not dropped at your feet: something standing on top of you is
        // not something to aim at.
        private static string Targets(Player player)
        {
            return KitTools.Targets(player, "Greydwarf", 3, 15f, ItemRarity.Common);
        }

        // An anvil item you cannot walk, so the dev kit places one finished: every stage
        // written, the look put through, standing where you are looking.
        private static string MaxAnvil(Player player, float distance = 2.5f)
        {
            // The station is placed first so the radius search below can find it. If the station
            // does not turn up within 6 m, or its view is not valid, only the placement message
            // comes back and the stage is left unset.
            string placed = KitTools.Station(player, "PT_RunicAnvil", distance);
            var near = new System.Collections.Generic.List<Piece>();
            Piece.GetAllPiecesInRadius(player.transform.position, 6f, near);
            // Takes the first "PT_RunicAnvil" found in the radius, which need not be the one just
            // placed if another stands nearby.
            var anvil = near.FirstOrDefault(x => x != null && Utils.GetPrefabName(x.gameObject) == "PT_RunicAnvil");
            var container = anvil?.GetComponent<Container>();
            if (container?.m_nview == null || !container.m_nview.IsValid()) return placed;
            // ClaimOwnership before the zdo write
            container.m_nview.ClaimOwnership();
            // The last index of Anvil.Stages is the finished stage: with five stages it writes 4.
            int stage = RunicCraft.Anvil.Stages.Length - 1;
            container.m_nview.GetZDO().Set("pt.anvil.stage", stage);
            // The stored stage alone does not change how the anvil looks; Refresh applies it to
            // the placed piece.
            RunicCraft.AnvilLook.Refresh(container);
            return placed + ", stage " + RunicCraft.Anvil.StageName(stage);
        }

        // Everything the family is used with: the anvil standing here, a smith's set of forms, trace,
        // a weapon of every rarity to put them on, and the brands where the family has them.
        private static string Runic(Player player, string family, string[] args)
        {
            // The Count of the args is handed to GiveFamily. Every other item amount in the kit is
            // fixed.
            return Lines(family + ": " + DevKits.GiveFamily(player, family, Count(args)),
                MaxAnvil(player, 2.5f),
                KitTools.Item(player, "PT_AzuriteDust", 50), KitTools.Item(player, "PT_DivineAzuriteDust", 30),
                string.Join("; ", new[] { "PT_IronChisel", "PT_BlackMetalChisel", "PT_FlametalChisel", "PT_MagicChisel" }.Select(x => KitTools.Item(player, x, 5)).ToArray()),
                Gear(player, ItemRarity.Rare, "SwordBronze", "SwordIron", "SwordSilver", "SwordBlackmetal", "SwordMistwalker"),
                family == "alloys" ? Brands(player) : null,
                "the anvil is in front: put a sword on top, an alloy or glyph below, Forge");
        }

        private static string Brands(Player player)
        {
            // Gives two of each key in ItemAscension.Targets, so the brand list follows that table
            // with no list of its own here.
            return "brands: " + string.Join("; ", Loot.ItemAscension.Targets.Keys.Select(x => KitTools.Item(player, x, 2)).ToArray());
        }

        // The ore has no use but the smelter, so the smelter is here with it, and coal to run it.
        private static string Ores(Player player, string[] args)
        {
            return Lines("ores: " + DevKits.GiveFamily(player, "ores", Count(args)),
                KitTools.Station(player, "smelter", 3f), KitTools.Item(player, "Coal", 50),
                "the smelter is in front: ore and coal in, an alloy out");
        }

        // A rune needs three things at once: a rune to write, a weapon to write it on, and the station.
        private static string Runes(Player player, string[] args)
        {
            return Lines("runes: " + DevKits.GiveFamily(player, "runes", Count(args)),
                KitTools.Station(player, "PT_RuneCarverTable", 2.5f),
                Gear(player, ItemRarity.Common, "SwordIron"), Gear(player, ItemRarity.Magic, "AxeIron"),
                Gear(player, ItemRarity.Rare, "MaceIron", "SwordSilver"),
                "right-click a rune, then left-click an item");
        }

        // Sigils need a socket punched into the item first, so the punches come with them.
        private static string Sigils(Player player, string[] args)
        {
            return Lines("sigils: " + DevKits.GiveFamily(player, "sigils", Count(args)),
                KitTools.Item(player, "PT_RunicPunch", 5), KitTools.Item(player, "PT_DivinePunch", 2),
                KitTools.Item(player, "PT_CorruptedPunch", 2),
                Gear(player, ItemRarity.Rare, "SwordSilver", "ShieldSilver"), Targets(player),
                "punch a socket into the sword (right-click the punch, left-click the sword), then a sigil into it");
        }

        // The tree itself is testable: the three sockets nearest the start are taken, and ten points
        // are added so they cost nothing. Tab on any of them now opens the bag.
        private static string JewelKit(Player player, string[] args)
        {
            // Items are given before the progress check, so the jewels still arrive when there is
            // no tree progress.
            string given = DevKits.GiveFamily(player, "jewels", Count(args));
            var progress = Progress.Current;
            if (progress == null) return Lines("jewels: " + given, "no tree progress");
            // Nearest means closest to the tree's origin by squared length of Pos; squaring keeps
            // the order without a square root. Fewer than three sockets take what there is.
            var nearest = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Pos.sqrMagnitude)
                .Take(3).Select(n => n.Id).ToList();
            var taken = KitTools.Nodes(player, nearest);
            // Ten points are added on every run, whatever KitTools.Nodes reports as taken, so
            // repeated runs keep stacking points.
            progress.BonusPoints += 10;
            // AfterChange is called after both the nodes and the points have changed.
            progress.AfterChange();
            return Lines("jewels: " + given, "sockets " + string.Join(", ", nearest.ToArray()) + " - " + taken,
                "+10 free tree points", "open the tree: Tab on a taken socket opens the bag, put a jewel in");
        }

        // The consumable path: an essence changes a rare's form, a brand ascends a regular, a dust
        // rerolls a magic, a chisel rerolls a rare's stats, a scroll teaches and the table enchants.
        // The table and the anvil are here because every one of these is useless without them.
        private static string Consumables(Player player, string[] args)
        {
            return Lines("consumables: " + DevKits.GiveFamily(player, "consumables", Count(args)),
                KitTools.Station(player, "PT_RuneCarverTable", 2.5f), MaxAnvil(player, 4.5f),
                Gear(player, ItemRarity.Common, "AxeFlint", "Club", "SwordBronze"),
                "brands: right-click, then an item (ascends it); scrolls: right-click to learn, the Enchant tab at the table");
        }

        private static string Uniques(Player player, string[] args)
        {
            return Lines("uniques: " + DevKits.GiveFamily(player, "uniques", Count(args)),
                KitTools.Station(player, "PT_RuneCarverTable", 2.5f),
                Targets(player), "wear one, look at its tooltip, hit the greydwarfs");
        }

        private static string Belts(Player player, string[] args)
        {
            return Lines("belts: " + DevKits.GiveFamily(player, "belts", Count(args)),
                KitTools.Item(player, "MeadHealthMinor", 10), KitTools.Item(player, "MeadStaminaMinor", 10),
                KitTools.Item(player, "MeadEitrMinor", 10), Targets(player),
                "wear a belt, take damage and drink");
        }

        private static string Rings(Player player, string[] args)
        {
            return Lines("rings: " + DevKits.GiveFamily(player, "rings", Count(args)), Targets(player),
                "wear a ring, hit the greydwarfs");
        }

        private static string Quivers(Player player, string[] args)
        {
            return Lines("quivers: " + DevKits.GiveFamily(player, "quivers", Count(args)),
                Gear(player, ItemRarity.Common, "BowFineWood", "CrossbowArbalest"),
                KitTools.Item(player, "ArrowIron", 100), KitTools.Item(player, "BoltIron", 100), Targets(player),
                "wear a quiver, shoot the greydwarfs");
        }

        /// <summary>
        /// Runs as a postfix on Terminal.InitTerminal, so the kits are registered each time the
        /// terminal initialises.
        /// </summary>
        [HarmonyPatch(typeof(Terminal), nameof(Terminal.InitTerminal))]
        private static class Register
        {
            private static void Postfix()
            {
                DevKits.Register("alloys", "[count] - alloys, the Runic Anvil, dusts, chisels, the Lord's Brands, rare swords of five stages",
                    (player, args) => Runic(player, "alloys", args));
                DevKits.Register("glyphs", "[count] - glyphs, the Runic Anvil, dusts, chisels, rare swords of five stages",
                    (player, args) => Runic(player, "glyphs", args));
                DevKits.Register("ores", "[count] - runic ores, a smelter and coal", Ores);
                DevKits.Register("runes", "[count] - runes, the Runecarver Table, items of every rarity", Runes);
                DevKits.Register("sigils", "[count] - sigils, socket punches, rare items, targets", Sigils);
                DevKits.Register("jewels", "[count] - tree jewels, three tree sockets taken, 10 free points", JewelKit);
                DevKits.Register("consumables", "[count] - essences, brands, dusts, chisels, scrolls, the table and the anvil, early items",
                    Consumables);
                // These four kits pass args to Count as the others do, but their help text shows
                // no [count].
                DevKits.Register("uniques", "uniques rolled and identified, the Runecarver Table, targets", Uniques);
                DevKits.Register("belts", "belts, meads, targets", Belts);
                DevKits.Register("rings", "rings, targets", Rings);
                DevKits.Register("quivers", "quivers, a bow and arrows, a crossbow and bolts, targets", Quivers);
            }
        }
    }
}
