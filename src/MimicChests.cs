/*
 * Turns untouched world treasure chests into monsters the first time the local player opens one.
 * The Interact prefix checks Candidate, takes ownership of the chest and draws a seeded roll once.
 * It records the outcome in the chest's ZDO, so the chest is never rolled again. On a hit, Burst
 * spawns the monster, stores the chest's serialized inventory, a seeded reward type and a star
 * level in the monster's ZDO, and then destroys the chest. The OnDeath prefix turns that stored
 * inventory back into dropped items. The GetHoverName postfix names the monster after what it
 * guards.
 */
using System;
using System.Collections.Generic;
using PassiveTree.Encounters.HallMaps;
using UnityEngine;
using HarmonyLib;

namespace PassiveTree;

/// <summary>
///     Mimic chests: a treasure chest you reach for can snap its lid shut and charge - the loot is
///     inside the monster, so killing it spills the chest.
///     Hildir's crates and buried treasure are not mimicked.
/// </summary>
public static class MimicChests
{
    /// <summary>
    /// Stays 0 until a chest is rolled. The touch patch then writes 1 for a plain chest or 2 for a
    /// mimic, and Candidate turns away any chest with a nonzero value.
    /// </summary>
    const string RolledKey = "pt.mimic";
    const string LootKey = "pt.mimic.loot";
    /// <summary>
    /// Inclusive bounds; Variant adds one to MaxStars because Random.Next excludes its upper bound.
    /// </summary>
    const int MinStars = 5, MaxStars = 7;

    /// <summary>
    /// Set on the spawned monster. Is reads it, and the hover-name patch uses Is to decide whether
    /// to rename.
    /// </summary>
    static readonly int MarkKey = "pt_mimic".GetStableHashCode();

    /// <summary>
    /// Chance reads these by name, picking the dungeon value for chests above the height line and
    /// the surface value otherwise.
    /// </summary>
    public static readonly Tunables.Knob[] Knobs =
    {
        new("mimic.chance-dungeon", Stat.DungeonSight, "Mimic chests: chance a never-opened dungeon chest is a mimic", 0.05f),
        new("mimic.chance-surface", Stat.DungeonSight, "Mimic chests: chance a never-opened surface chest is a mimic", 0.025f),
    };

    /// <summary>What each treasure chest hides, by prefab; a chest not listed here takes its biome's
    /// creature, or a Greydwarf.</summary>
    static readonly Dictionary<string, string> Dwellers = new()
    {
        { "TreasureChest_forestcrypt", "Skeleton" },
        { "TreasureChest_sunkencrypt", "Draugr" },
        { "TreasureChest_mountaincave", "Ulv" },
        // Dvergr town and tower chests.
        { "TreasureChest_dvergrtown", "Seeker" },
        { "TreasureChest_dvergrtower", "Seeker" },
        { "TreasureChest_dvergr_loose_stone", "Seeker" },
        // The fortress.
        { "TreasureChest_charredfortress", "Charred_Melee" },
        { "TreasureChest_plains_stone", "Goblin" },
        { "TreasureChest_heath", "Goblin" },
    };

    /// <summary>
    /// Holds the reward type on the monster's ZDO; RewardType reads it back, with an empty string
    /// for any other creature.
    /// </summary>
    static readonly int RewardKey = "pt.mimic.reward".GetStableHashCode();

    /// <summary>
    ///     What a mimic may guard on top of its chest's own loot.
    /// </summary>
    static readonly string[] RewardTypes =
        { "currency", "jewellery", "runes", "glyphs", "jewels", "gems", "alloys", "essences", "sigils" };

    /// <summary>The variant for a chest's seed: what it shades and how many stars it has.</summary>
    internal static (string reward, int stars) Variant(int seed)
    {
        // The same seed always yields the same pair. The reward is drawn first, then the stars
        // from 5 to 7 inclusive.
        System.Random r = new(seed);
        return (RewardTypes[r.Next(RewardTypes.Length)], r.Next(MinStars, MaxStars + 1));
    }

    /// <summary>What a mimic shades, so its name can say what the fight is worth; empty for anything else.</summary>
    internal static string RewardType(Character c) => Is(c) ? c.m_nview.GetZDO().GetString(RewardKey, "") : "";

    /// <summary>A mimic shades its chest - AND coins and one of these.</summary>
    internal static void AddRewards(ContentRules.Sums loot, string reward)
    {
        // Any name that is not in RewardTypes adds nothing, and that includes the empty string.
        if (Array.IndexOf(RewardTypes, reward) < 0)
        {
            return;
        }

        loot.Put("x:coins", 1f);
        // Coins always weigh 1. Currency, runes and alloys weigh 3 and the rest weigh 2, so "gems"
        // puts x:coins 1 and x:gems 2.
        loot.Put("x:" + reward, reward is "currency" or "runes" or "alloys" ? 3f : 2f);
    }

    public static bool Candidate(Container c)
    {
        // Chests that are not networked, have an invalid view, or are not world chests are never
        // candidates.
        if (c == null || c.m_nview == null || !c.m_nview.IsValid() || !WorldChests.IsWorld(c))
        {
            return false;
        }

        string n = Utils.GetPrefabName(c.gameObject);
        // Treasure chests only; buried treasure and Hildir's chests stay out.
        if (!n.StartsWith("TreasureChest_", StringComparison.Ordinal) || n.Contains("buried") || n.ToLowerInvariant().Contains("hildir"))
        {
            return false;
        }

        // Chests inside the halls band stay out.
        if (HallMapRunDeath.InHallsBand(c.transform.position))
        {
            return false;
        }

        ZDO z = c.m_nview.GetZDO();
        // Only chests that have never been rolled qualify, and only if neither the pt.chestr flag
        // nor the pt.loot.event flag is set on them.
        return z.GetInt(RolledKey, 0) == 0
            && !z.GetBool("pt.chestr", false) && !z.GetBool("pt.loot.event", false);
    }

    /// <summary>Dungeon interiors sit high above the world.</summary>
    static bool Dungeon(Container c) => c.transform.position.y > 3000f;

    /// <summary>The chance a never-opened chest is a mimic - see Knobs.</summary>
    public static float Chance(Container c) => PreviewBuild.Chance(Mathf.Clamp01(Tunables.Of(Dungeon(c) ? "mimic.chance-dungeon" : "mimic.chance-surface")));

    /// <summary>Whether this chest's own seeded roll comes up a mimic.</summary>
    public static bool Rolls(Container c, float chance) => new System.Random(Seed(c) ^ 0x4D1C).NextDouble() < chance;

    /// <summary>
    /// Mixes the world seed with the hash of the chest's ZDO id, so the draw depends on the world
    /// and the chest. When no world generator exists, the world part is 0.
    /// </summary>
    static int Seed(Container c)
    {
        ZDOID zdo = c.m_nview.GetZDO().m_uid;
        return (WorldGenerator.instance != null ? WorldGenerator.instance.GetSeed() : 0) ^ zdo.GetHashCode();
    }

    /// <summary>
    ///     Only the owner acts. The chest dies into its monster, which wakes alerted; its loot
    ///     and the rolled reward travel with it in its ZDO.
    /// </summary>
    public static Character Burst(Container c, Player who)
    {
        // A null return makes the touch patch let the chest open normally.
        if (c == null || c.m_nview == null || !c.m_nview.IsOwner())
        {
            return null;
        }

        WorldChests.FirstLook(c);
        ZPackage pack = new();
        // The inventory is serialized to base64 so that it fits in a single ZDO string.
        c.GetInventory().Save(pack);
        string loot = pack.GetBase64();
        Vector3 pos = c.transform.position;
        Quaternion rot = c.transform.rotation;
        string prefab = Utils.GetPrefabName(c.gameObject);
        ZNetScene scene = ZNetScene.instance;
        // The monster is picked in order: the Dwellers table first, then the biome's anchor
        // creature, then Greydwarf.
        string monster = Dwellers.TryGetValue(prefab, out string d) ? d : RunicKin.AnchorFor(WorldChests.BiomeOf(c)) ?? "Greydwarf";
        // If the chosen prefab is missing, a Greydwarf is spawned in its place.
        GameObject go = scene.GetPrefab(monster) ?? ZNetScene.instance.GetPrefab("Greydwarf");
        if (go == null || go.GetComponent<Character>() == null)
        {
            Plugin.Log?.LogWarning("[Mimic] no monster prefab for " + prefab);
            return null;
        }

        // A seed of its own, apart from the one Rolls drew from.
        (string reward, int stars) = Variant(Seed(c) ^ 0x51C3);
        // The monster spawns 0.3 above the chest's spot.
        GameObject shape = UnityEngine.Object.Instantiate(go, pos + Vector3.up * 0.3f, rot);
        Character mimic = shape.GetComponent<Character>();
        // If this client does not own the new monster, it is removed and the chest is left
        // untouched.
        if (mimic.m_nview == null || !mimic.m_nview.IsValid() || !mimic.m_nview.IsOwner())
        {
            ZNetScene.instance.Destroy(shape);
            return null;
        }

        // The mark, loot and reward go on the ZDO before the level is set.
        try
        {
            // If any step fails, the half-made monster is destroyed before the error is rethrown.
            // The chest then survives, and the touch patch logs the error and opens it normally.
            ZDO z = mimic.m_nview.GetZDO();
            z.Set(MarkKey, true);
            z.Set(LootKey, loot);
            z.Set(RewardKey, reward);
            z.Set("pt.crar.manual", true);
            z.Set("pt.crar.stars", true);
            // The level is one above the rolled stars, so 5 to 7 stars means level 6 to 8.
            mimic.SetLevel(stars + 1);
            PassiveTree.RarityRoll.Sync(mimic);
        }
        catch
        {
            ZNetScene.instance.Destroy(shape);
            throw;
        }

        // The chest is destroyed only after the monster holds its loot, so a failure earlier on
        // never loses the contents.
        ZNetScene.instance.Destroy(((Component)c).gameObject);
        if (!Env.Headless)
        {
            GameObject poof = WaveFx.Resolve("vfx_corpse_destruction_small");
            if (poof != null)
            {
                UnityEngine.Object.Instantiate(poof, pos + Vector3.up * 0.4f, Quaternion.identity);
            }

            // Its first move is the lid coming down - sparks and a grunt say it took the shape.
            GameObject spark = WaveFx.Resolve("vfx_HitSparks");
            if (spark != null)
            {
                UnityEngine.Object.Instantiate(spark, pos + Vector3.up * 0.6f, Quaternion.identity);
            }

            GameObject grunt = WaveFx.Resolve("sfx_offering");
            if (grunt != null)
            {
                UnityEngine.Object.Instantiate(grunt, pos, Quaternion.identity);
            }
        }

        BaseAI ai = mimic.GetComponent<BaseAI>();
        if (ai != null)
        {
            // The monster is alerted on any AI, but only a MonsterAI also gets a target and a
            // daylight rule. The target may be null when no player was passed.
            ai.SetAlerted(true);
            // Aimed at the player who opened it.
            if (ai is MonsterAI m)
            {
                m.m_targetCreature = who;
                // It does not despawn at daybreak.
                m.m_despawnInDay = false;
            }
        }

        if (who != null)
        {
            who.Message(MessageHud.MessageType.Center, L.Id("mimic.reveal", "The chest was a mimic!"));
        }

        Plugin.Log?.LogInfo($"[Mimic] {prefab} at {pos.x:0},{pos.y:0},{pos.z:0} -> {reward} {Utils.GetPrefabName(shape)} ({CreatureStars.Of(mimic)} stars), loot {loot.Length} chars");
        return mimic;
    }

    public static bool Is(Character c)
    {
        return c != null && c.m_nview != null && c.m_nview.IsValid() && c.m_nview.GetZDO().GetBool(MarkKey, false);
    }

    /// <summary>How many stacks the last fallen mimic spilled.</summary>
    internal static int LastSpilled;

    /// <summary>
    /// Rebuilds the stored inventory and drops each stack near the given point. It returns the
    /// number of stacks dropped, not the number of items.
    /// </summary>
    internal static int Spill(string loot, Vector3 at)
    {
        // A 16 by 16 grid to hold whatever the chest's saved inventory contains.
        Inventory inv = new("mimic", null, 16, 16);
        inv.Load(new ZPackage(loot));
        int stacks = 0;
        foreach (ItemDrop.ItemData it in new List<ItemDrop.ItemData>(inv.GetAllItems()))
        {
            if (it == null)
            {
                continue;
            }

            // Each stack lands one unit above the point, scattered within half a unit.
            ItemDrop.DropItem(it, it.m_stack, at + Vector3.up + UnityEngine.Random.insideUnitSphere * 0.5f, Quaternion.identity);
            stacks++;
        }

        return stacks;
    }

    /// <summary>Opening a never-rolled chest rolls it once; a mimic bursts out instead of the chest opening.</summary>
    [HarmonyPatch(typeof(Container), "Interact")]
    static class Touch
    {
        /// <summary>
        /// Returning true from this prefix lets the game's own Interact run, and returning false
        /// skips it.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static bool Prefix(Container __instance, Humanoid character, bool hold, ref bool __result)
        {
            // Only the local player's tap counts; holds and other characters open chests as usual.
            if (hold || character == null || character != Player.m_localPlayer)
            {
                return true;
            }

            try
            {
                // A chest that is already in use opens normally and is not rolled.
                if (!Candidate(__instance) || __instance.IsInUse())
                {
                    return true;
                }

                ZNetView nview = __instance.m_nview;
                if (!nview.IsOwner())
                {
                    nview.ClaimOwnership();
                }

                // Ownership may not be granted at once, so the chest opens normally rather than
                // rolling without owning its ZDO.
                if (!nview.IsOwner())
                {
                    return true;
                }

                bool mimic = Rolls(__instance, Chance(__instance));
                // The outcome is written before bursting, so a failed burst still leaves the chest
                // marked as rolled and never rerolls it.
                nview.GetZDO().Set(RolledKey, mimic ? 2 : 1);
                if (!mimic)
                {
                    return true;
                }

                // Here the character is the local player, so the cast holds.
                if (Burst(__instance, (Player)character) == null)
                {
                    return true;
                }

                // Reports the interaction as handled and suppresses the chest from opening.
                __result = true;
                return false;
            }
            catch (Exception e)
            {
                // Errors are logged once under a fixed key, and the chest then opens normally.
                LogOnce.Say("mimic", "[Mimic] " + e.Message, true);
                return true;
            }
        }
    }

    /// <summary>A fallen mimic spills the chest it carried.</summary>
    [HarmonyPatch(typeof(Character), "OnDeath")]
    static class Death
    {
        static void Prefix(Character __instance)
        {
            try
            {
                ZNetView nview = __instance != null ? __instance.m_nview : null;
                // Only the owner spills, which keeps other clients from dropping the same loot
                // again.
                if (nview == null || !nview.IsValid() || !nview.IsOwner())
                {
                    return;
                }

                ZDO z = nview.GetZDO();
                string loot = z.GetString(LootKey, "");
                if (loot.Length == 0)
                {
                    return;
                }

                // The stored loot is cleared before dropping, so a second OnDeath call on the same
                // monster finds nothing to spill.
                z.Set(LootKey, "");
                int stacks = Spill(loot, __instance.transform.position);
                LastSpilled = stacks;
                Plugin.Log?.LogInfo($"[Mimic] {Utils.GetPrefabName(__instance.gameObject)} fell: {stacks} stacks of its chest");
            }
            catch (Exception e)
            {
                LogOnce.Say("mimic-death", "[Mimic] death: " + e.Message, true);
            }
        }
    }

    /// <summary>A mimic's name says what it guards.</summary>
    [HarmonyPatch(typeof(Character), "GetHoverName")]
    static class Named
    {
        static void Postfix(Character __instance, ref string __result)
        {
            if (!Is(__instance))
            {
                return;
            }

            string reward = RewardType(__instance);
            // With no reward the name reads "Mimic Seeker". With "gems" it reads "Mimic (gems):
            // Seeker", using the localized reward word.
            __result = reward.Length == 0
                ? string.Format(L.Id("mimic.name", "Mimic {0}"), __result)
                : string.Format(L.Id("mimic.name.themed", "Mimic ({0}): {1}"), L.Id("mimic.reward." + reward, reward), __result);
        }
    }
}
