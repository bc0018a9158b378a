/*
 * Decides which crafting professions own a piece of equipment from its recipe's material names,
 * and answers questions about that result. Of sorts each material into fixed case-insensitive
 * groups and sets one flag per group hit. When no group hits, it falls back in order: builder for
 * all-wood recipes, runecarver for catalysts, then builder again when any wood appears.
 * SupportsMastery, Names and Has only read the resulting flags, and Names and Has share the same
 * profession strings, with the Tanner flag spelled "armorer".
 */
using System;
using System.Collections.Generic;

namespace PassiveTree;

public static class CraftEquipmentRules
{
    /// <summary>
    /// Eitr is the only material that marks a recipe as runecarver work directly; other magic items
    /// count as catalysts, which matter only in the fallback.
    /// </summary>
    static readonly HashSet<string> Magic = new(StringComparer.OrdinalIgnoreCase) { "Eitr" };

    static readonly HashSet<string> Metals = new(StringComparer.OrdinalIgnoreCase)
    {
        "Copper", "Tin", "Bronze", "Iron", "Silver", "BlackMetal", "Flametal",
        "FlametalNew", "BronzeNails", "IronNails", "CopperScrap", "IronScrap",
        "BlackMetalScrap", "Stone", "Flint", "Obsidian", "Grausten", "BlackMarble",
        "Gold",
    };

    static readonly HashSet<string> Hides = new(StringComparer.OrdinalIgnoreCase)
    {
        "LeatherScraps", "DeerHide", "TrollHide", "WolfPelt", "LoxPelt", "ScaleHide",
        "AsksvinHide", "AskHide", "BjornHide", "LinenThread", "JuteRed", "JuteBlue",
        "BoneFragments", "Feathers", "MooseHide", "SealHide", "NornThread",
        "Leatherstraps", "ElakingHairBundle", "MooseSinew", "WolfHairBundle",
    };

    static readonly HashSet<string> Wood = new(StringComparer.OrdinalIgnoreCase)
    {
        "Wood", "FineWood", "RoundLog", "ElderBark", "YggdrasilWood", "Blackwood",
        "Frostwood", "WrithanRoots",
    };

    static readonly HashSet<string> MagicCatalyst = new(StringComparer.OrdinalIgnoreCase)
    {
        "SurtlingCore", "GreydwarfEye", "BlackCore", "Crystal", "Ectoplasm", "Thunderstone",
        "DragonTear", "Wisp", "YmirRemains", "Softtissue", "MorgenHeart", "GemstoneRed",
        "GemstoneGreen", "GemstoneBlue", "Sap", "QueenDrop", "MoltenCore", "FreezeGland",
        "CelestialFeather", "WitheredBone", "BellFragment", "DragonEgg", "GoblinTotem",
    };

    /// <summary>
    /// Matches the listed catalysts or any name beginning with one of the three prefixes, so every
    /// variant sharing a prefix counts too.
    /// </summary>
    static bool Catalyst(string m) => MagicCatalyst.Contains(m)
        || m.StartsWith("PT_Azurite", StringComparison.OrdinalIgnoreCase)
        || m.StartsWith("PT_DivineAzurite", StringComparison.OrdinalIgnoreCase)
        || m.StartsWith("PT_CorruptedAzurite", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns None for non-equipment or a null list. Example: Wood and Iron give Smith only; Wood
    /// and FineWood give Builder; Wood and Crystal give Runecarver, because the all-wood check
    /// fails but a catalyst is present.
    /// </summary>
    public static EquipmentProfessions Of(bool equipment, IEnumerable<string> materials)
    {
        if (!equipment || materials == null)
        {
            return EquipmentProfessions.None;
        }

        EquipmentProfessions owners = EquipmentProfessions.None;
        bool any = false;
        // all starts true and is ANDed for each counted material, so it stays true only when every
        // counted material is wood; any keeps an empty or fully skipped list from passing as
        // all-wood.
        bool all = true;
        bool wood = false;
        bool catalyst = false;
        foreach (string material in materials)
        {
            // Null entries and names starting with Upgrader or Mold touch no flag, so a recipe
            // made only of these yields None.
            if (material is null
                || material.StartsWith("Upgrader", StringComparison.OrdinalIgnoreCase)
                || material.StartsWith("Mold", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            any = true;
            all &= Wood.Contains(material);
            wood |= Wood.Contains(material);
            catalyst |= Catalyst(material);
            // Groups combine across materials, so Iron plus DeerHide gives Smith | Tanner.
            if (Magic.Contains(material))
            {
                owners |= EquipmentProfessions.Runecarver;
            }

            if (Metals.Contains(material))
            {
                owners |= EquipmentProfessions.Smith;
            }

            if (Hides.Contains(material))
            {
                owners |= EquipmentProfessions.Tanner;
            }
        }

        // Each fallback needs owners still None, so the first one that applies wins and the later
        // ones are skipped.
        if (owners == EquipmentProfessions.None && any && all)
        {
            owners = EquipmentProfessions.Builder;
        }
        if (owners == EquipmentProfessions.None && catalyst)
        {
            owners = EquipmentProfessions.Runecarver;
        }
        if (owners == EquipmentProfessions.None && wood)
        {
            owners = EquipmentProfessions.Builder;
        }

        return owners;
    }

    /// <summary>
    /// True when the caller holds smith and the item carries Smith, or holds tanner and the item
    /// carries Tanner; Runecarver and Builder items never qualify.
    /// </summary>
    public static bool SupportsMastery(EquipmentProfessions owners, bool smith, bool tanner)
        => (smith && (owners & EquipmentProfessions.Smith) != 0)
        || (tanner && (owners & EquipmentProfessions.Tanner) != 0);

    /// <summary>
    /// Yields one lowercase name per set flag in a fixed order; None yields nothing.
    /// </summary>
    public static IEnumerable<string> Names(EquipmentProfessions value)
    {
        if ((value & EquipmentProfessions.Smith) != 0) { yield return "smith"; }
        if ((value & EquipmentProfessions.Tanner) != 0) { yield return "armorer"; }
        if ((value & EquipmentProfessions.Runecarver) != 0) { yield return "runecarver"; }
        if ((value & EquipmentProfessions.Builder) != 0) { yield return "builder"; }
    }

    /// <summary>
    /// Exact, case-sensitive match on the strings Names produces; any other string gives false.
    /// </summary>
    public static bool Has(EquipmentProfessions value, string profession) => profession switch
    {
        "smith" => (value & EquipmentProfessions.Smith) != 0,
        "armorer" => (value & EquipmentProfessions.Tanner) != 0,
        "runecarver" => (value & EquipmentProfessions.Runecarver) != 0,
        "builder" => (value & EquipmentProfessions.Builder) != 0,
        _ => false,
    };
}
