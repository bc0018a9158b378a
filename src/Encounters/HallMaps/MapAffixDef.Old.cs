/*
 * Holds one map affix's data: the mods on its bonus and danger sides, per-tier values, levels and
 * weights, exclusions and display texts; NameKey derives its localisation key from Id.
 */
using System.Collections.Generic;
using PassiveTree.Loot;

namespace PassiveTree.Encounters.HallMaps
{
// One map affix: a bonus side and a danger side with per-tier values.
public sealed class MapAffixDef
{
    public string Id;
    public string Family;
    public List<LootCatalog.ModTemplate> Mods = new List<LootCatalog.ModTemplate>();
    public List<LootCatalog.ModTemplate> DangerMods = new List<LootCatalog.ModTemplate>();
    public float Weight = 1f;
    public int MinLevel;
    public float[] Bonus;                       // per-tier bonus values
    public float[] Danger;
    /// <summary>
    /// Starts as an empty array rather than null.
    /// </summary>
    public string[] Excludes = new string[0];
    public string Needs;
    public bool OneTier;
    public string Text;
    public string DangerText;
    public string Name;
    public string BonusRound = "";
    public string DangerRound = "";

    public int[] TierMinLevel;
    public float[] TierWeight;

    /// <summary>
    /// An Id of "x" gives "enc.hmap.affix.x".
    /// </summary>
    public string NameKey => "enc.hmap.affix." + Id;
}
}
