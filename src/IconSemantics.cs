/*
 * Picks a more specific icon name for a passive node from its base icon and the stats its mods
 * carry. Rules are checked in a fixed order and the first match wins; a node that matches no rule
 * keeps its own icon.
 */
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    internal static class IconSemantics
    {
        public static string Resolve(Node n)
        {
            // lead is the key of the first mod in mod order that is not one of the three attribute
            // stats; with no such mod it is default(Stat).
            Stat lead = n.Mods.Select(m => m.Key)
                .FirstOrDefault(st => st != Stat.AttrMight && st != Stat.AttrFinesse && st != Stat.AttrSpirit);

            // The harvest, sail and bomb groups match a stat anywhere among the mods, while every
            // later group tests only lead.
            if ((n.Icon == "gather-crit" || n.Icon == "dodge" || n.Icon == "pickup" || n.Icon == "harvest")
                && n.Mods.Any(m => m.Key == Stat.ExtraHarvestChance)) return "plant-harvest";

            // Example: a "swim" node with a SailSpeedPct mod returns "sail" here even when lead is
            // FishBiteChance, because the fish rules come later.
            if ((n.Icon == "move" || n.Icon == "swim") && n.Mods.Any(m => m.Key == Stat.SailSpeedPct)) return "sail";
            if ((n.Icon == "move" || n.Icon == "swim") && n.Mods.Any(m => m.Key == Stat.SailControlPct)) return "sail";

            if ((n.Icon == "fire" || n.Icon == "area") && n.Mods.Any(m => m.Key == Stat.BombMine)) return "bomb";
            if ((n.Icon == "fire" || n.Icon == "area") && n.Mods.Any(m => m.Key == Stat.BlastRadiusPct)) return "bomb";
            if ((n.Icon == "fire" || n.Icon == "area") && n.Mods.Any(m => m.Key == Stat.DoubleBlastChance)) return "bomb";

            if (n.Icon == "swim" && lead == Stat.FishBiteChance) return "fish";
            if (n.Icon == "swim" && lead == Stat.FishStaminaPct) return "fish";
            if (n.Icon == "swim" && lead == Stat.ExtraFishChance) return "fish";

            if ((n.Icon == "ailment-res" || n.Icon == "alchemy") && lead == Stat.PotionDurationPct) return "potion-duration";

            if ((n.Icon == "armor" || n.Icon == "mine" || n.Icon == "build-refund") && lead == Stat.CraftDurabilityPct) return "smith";
            if ((n.Icon == "armor" || n.Icon == "mine" || n.Icon == "build-refund") && lead == Stat.SmeltSpeedPct) return "smith";
            if ((n.Icon == "armor" || n.Icon == "mine" || n.Icon == "build-refund") && lead == Stat.ExtraBarChance) return "smith";

            if (n.Icon == "mine" && lead == Stat.Dmg_Pickaxes) return "pickaxe-war";
            if (n.Icon == "mine" && lead == Stat.Spd_Pickaxes) return "pickaxe-war";

            if (n.Icon == "hunt" && lead == Stat.AccuracyPct) return "ranged";
            if (n.Icon == "hunt" && lead == Stat.ArrowRangePct) return "ranged";

            if (n.Icon == "lightning" && lead == Stat.LightningResistPct) return "res-lightning";
            if (n.Icon == "frost" && lead == Stat.ColdResistPct) return "res-frost";

            if (n.Icon == "hp" && lead == Stat.LifestealPct) return "lifesteal";
            if (n.Icon == "hp" && lead == Stat.HealthRegenPct) return "hp-regen";
            if (n.Icon == "melee" && lead == Stat.MeleeAttackSpeedPct) return "melee-speed";

            // No rule matched, so the base icon is returned unchanged.
            return n.Icon;
        }
    }
}
