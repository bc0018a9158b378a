/*
 * Defines a fixed catalogue of belt kinds, attaches their per-quality upgrades and registers their
 * implicit stats when the class is first touched. Harmony postfixes on ObjectDB and ZNetScene
 * startup clone the base belt prefab once per kind into inactive templates, hand them to Content,
 * and build recipes at the rune carver station. At runtime, helpers read an item's drop-prefab
 * name to decide whether it is a belt, find its Kind, and turn quality into bonus percentages for
 * the stat set and into food and potion cell counts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree;

public static class Belts
{
    /// <summary>
    /// Prefab name of the base belt that every kind is cloned from; Is also counts it as a belt,
    /// and it gets a food implicit and the carry-weight display.
    /// </summary>
    public const string Megingjord = "BeltStrength";

    public sealed class Kind
    {
        public string Id, Art, Name, Flavor;
        public int Level, Station;
        public bool Potions;
        public Color Tint;
        /// <summary>
        /// Filled by Up in the static constructor rather than in the initializers below; Upgrade
        /// multiplies each amount by quality minus one.
        /// </summary>
        public (Implicits.Def Def, int Amount)[] Upgrades;
        public string Model;
        public Color ModelTint = Color.white;
        /// <summary>
        /// Each entry lists alternative item ids, tried in order, sharing one amount; built with R,
        /// which takes the amount first.
        /// </summary>
        public (string[] Ids, int Amount)[] Recipe;
        public bool Unique;
        public string Quote;
        public float GlobalWeight;
        public int GlobalMinLevel;
    }

    /// <summary>
    /// Unique kinds have no Recipe and no Station, so Recipes skips them; Ensure still builds a
    /// template for every entry.
    /// </summary>
    public static readonly Kind[] All =
    [
        new Kind { Id = "PT_BeltMeadows", Model = "forestbelt", ModelTint = new(1.3f, 1.12f, 0.9f), Art = "meadows", Name = "Belt of the First Trail", Level = 1, Station = 1, Tint = new(.86f, .72f, .52f), Flavor = "A tightly drawn strap - all you need for the first roads.", Recipe = [R(4, "DeerHide"), R(6, "LeatherScraps")] },
        new Kind { Id = "PT_BeltBlackForest", Art = "black-forest", Model = "forestbelt", Name = "Forest Watch Belt", Level = 19, Station = 2, Tint = new(.62f, .44f, .28f), Flavor = "Double leather and a bronze buckle. A faithful companion on long forays into the Black Forest.", Recipe = [R(6, "DeerHide"), R(4, "LeatherScraps"), R(3, "Bronze")] },
        new Kind { Id = "PT_BeltSwamp", Model = "beltswamp", Art = "swamp", Name = "Bog Ford Belt", Level = 43, Station = 3, Tint = new(.36f, .3f, .24f), Flavor = "The iron darkens, the leather soaks, and the buckle still holds.", Recipe = [R(6, "DeerHide"), R(4, "Iron"), R(2, "Chain")] },
        new Kind { Id = "PT_BeltOcean", Model = "beltocean", Art = "ocean", Name = "Salt Wind Belt", Level = 60, Station = 3, Tint = new(.45f, .62f, .66f), Flavor = "Salted leather and serpent scale remember more storms than their owner.", Recipe = [R(4, "DeerHide"), R(4, "SerpentScale"), R(2, "Iron")] },
        new Kind { Id = "PT_BeltMountains", Model = "beltmountains", Art = "mountains", Name = "Wolf Pass Belt", Level = 77, Station = 4, Tint = new(.62f, .64f, .68f), Flavor = "Lined with wolf fur for roads where the wind cuts sharper than a knife.", Recipe = [R(4, "WolfPelt"), R(4, "Silver"), R(2, "WolfFang")] },
        new Kind { Id = "PT_BeltPlains", Model = "forestbelt", ModelTint = new(1.2f, .78f, .58f), Art = "plains", Name = "Sun Steppe Belt", Level = 97, Station = 4, Potions = true, Tint = new(.82f, .66f, .4f), Flavor = "Thick hide and black metal endure a long march under the scorching sun.", Recipe = [R(4, "LoxPelt"), R(4, "BlackMetal"), R(8, "LinenThread")] },
        new Kind { Id = "PT_BeltMistlands", Model = "beltmistlands", Art = "mistlands", Name = "Mist Tracker Belt", Level = 130, Station = 5, Potions = true, Tint = new(.52f, .46f, .66f), Flavor = "Carapace covers the clasp while the mist hides the road.", Recipe = [R(6, "ScaleHide"), R(6, "Carapace"), R(2, "Mandible"), R(4, "LinenThread")] },
        new Kind { Id = "PT_BeltAshlands", Model = "beltashlands", Art = "ashlands", Name = "Ash March Belt", Level = 181, Station = 5, Potions = true, Tint = new(.78f, .4f, .28f), Flavor = "Tempered by heat and bound with sinew. Ash won't get under this buckle.", Recipe = [R(6, "AskHide"), R(4, "FlametalNew", "Flametal"), R(2, "MorgenSinew")] },
        new Kind { Id = "PT_BeltDeepNorth", Model = "beltdeepnorth", Art = "deep-north", Name = "Silent Frost Belt", Level = 246, Station = 5, Potions = true, Tint = new(.86f, .9f, .96f), Flavor = "White fur keeps the warmth where even the wind falls silent.", Recipe = [R(4, "MooseHide", "SealHide", "WolfPelt"), R(4, "NornThread", "LinenThread"), R(2, "MooseSinew", "MorgenSinew")] },
        new Kind { Id = "PT_BeltHelsTribute", Model = "belthel", Art = "hel", Name = "Hel's Tribute", Level = 25, Unique = true, Tint = new(.8f, .74f, .66f), Flavor = "Trophy faces hold the strength of the vanquished.", Quote = "Every fallen foe leaves you more than bones.", GlobalWeight = .15f, GlobalMinLevel = 25 },
        new Kind { Id = "PT_BeltKvasirsBlood", Model = "beltkvasir", Art = "kvasir", Name = "Kvasir's Blood", Level = 80, Unique = true, Tint = new(.86f, .62f, .34f), Flavor = "Bronze serpents and horns of enchanted mead.", Quote = "The last drop was drunk many winters ago. The power remained.", GlobalWeight = .09f, GlobalMinLevel = 80 },
    ];

    /// <summary>
    /// Filled from All in the static constructor and extended by AddUnique; ordinal keys make
    /// prefab-name lookups case-sensitive.
    /// </summary>
    private static readonly Dictionary<string, Kind> byId = new(StringComparer.Ordinal);

    public const int MaxQuality = 3;

    /// <summary>
    /// The Shown delegates compute the displayed number through Upgrade, so a quality 1 belt shows
    /// 0.
    /// </summary>
    public static readonly Implicits.Def FoodPower = new() { Id = "belt-food-power", Text = "+{0}% food nourishment", Shown = it => Upgrade(it, "belt-food-power") };
    public static readonly Implicits.Def FoodDuration = new() { Id = "belt-food-duration", Text = "+{0}% food duration", Shown = it => Upgrade(it, "belt-food-duration") };
    public static readonly Implicits.Def PotionDuration = new() { Id = "belt-potion-duration", Text = "+{0}% mead duration", Shown = it => Upgrade(it, "belt-potion-duration") };

    private const string MegingjordName = "$item_beltstrength";

    /// <summary>
    /// The Up calls must come before the loop, because the loop reads Upgrades to register each
    /// shown definition.
    /// </summary>
    static Belts()
    {
        Up("PT_BeltMeadows", (FoodPower, 3));
        Up("PT_BeltBlackForest", (FoodPower, 3));
        Up("PT_BeltSwamp", (FoodDuration, 4));
        Up("PT_BeltOcean", (FoodDuration, 4));
        Up("PT_BeltMountains", (FoodPower, 4));
        Up("PT_BeltPlains", (PotionDuration, 4));
        Up("PT_BeltMistlands", (PotionDuration, 5));
        Up("PT_BeltAshlands", (FoodDuration, 5));
        Up("PT_BeltDeepNorth", (FoodPower, 5), (PotionDuration, 5));

        foreach (Kind k in All)
        {
            byId[k.Id] = k;
            if (k.Upgrades != null)
            {
                foreach (var (d, _) in k.Upgrades)
                {
                    Implicits.RegisterShown(k.Id, d);
                }
            }
            // Every kind gets a food implicit ranging from 1 to MaxQuality, and only kinds with
            // Potions set get a potion implicit.
            Implicits.Register(k.Id, Implicits.Food, 1, MaxQuality);
            if (k.Potions)
            {
                Implicits.Register(k.Id, Implicits.Potion, 1, MaxQuality);
            }
            if (k.Unique)
            {
                Rarity.Fix(k.Id, ItemRarity.Unique);
            }
        }
        // The base belt is registered separately, because it has no Kind in All.
        Implicits.Register(Megingjord, Implicits.Food, 1, MaxQuality);
        Implicits.RegisterShown(Megingjord, Implicits.CarryWeight);
    }

    /// <summary>
    /// Matches by Id across All; an unknown id changes nothing, and repeated ids would share one
    /// array.
    /// </summary>
    private static void Up(string id, params (Implicits.Def Def, int Amount)[] ups)
    {
        foreach (Kind k in All)
        {
            if (k.Id == id)
            {
                k.Upgrades = ups;
            }
        }
    }

    /// <summary>
    /// Looks up the Kind by drop-prefab name, so the base belt and foreign items return 0. Example:
    /// a Bog Ford Belt at quality 3 asked for belt-food-duration gives 4 * (3 - 1) = 8, while
    /// quality 1 or an unlisted definition gives 0.
    /// </summary>
    public static int Upgrade(ItemDrop.ItemData item, string defId)
    {
        Kind k = item?.m_dropPrefab != null ? Find(item.m_dropPrefab.name) : null;
        if (k?.Upgrades == null || item.m_quality <= 1)
        {
            return 0;
        }
        foreach (var (d, v) in k.Upgrades)
        {
            if (d.Id == defId)
            {
                return v * (item.m_quality - 1);
            }
        }
        return 0;
    }

    /// <summary>
    /// Reads only the equipped utility item. Percent values become fractions, so 8 becomes 0.08.
    /// Only food power is marked Form.Inc; the other two use Mod's default form.
    /// </summary>
    public static void AddStats(StatSet target, Player p)
    {
        if (target == null || p == null)
        {
            return;
        }
        ItemDrop.ItemData item = p.m_utilityItem;
        if (item == null || !Is(item))
        {
            return;
        }
        // The three lookups each scan Upgrades; a kind without a given definition yields 0, and
        // that stat is then skipped.
        int a = Upgrade(item, FoodPower.Id), b = Upgrade(item, FoodDuration.Id), c = Upgrade(item, PotionDuration.Id);
        var l = new List<Mod>();
        if (a > 0)
        {
            l.Add(new Mod(Stat.FoodPowerPct, a / 100f) { Form = Form.Inc });
        }
        if (b > 0)
        {
            l.Add(new Mod(Stat.FoodDurationPct, b / 100f));
        }
        if (c > 0)
        {
            l.Add(new Mod(Stat.PotionDurationPct, c / 100f));
        }
        if (l.Count > 0)
        {
            target.AddAll(l);
        }
    }

    /// <summary>
    /// Has an empty body; calling it makes the static constructor run, which fills byId and the
    /// implicit registrations.
    /// </summary>
    public static void Touch() { }

    /// <summary>
    /// A null id returns null instead of throwing from the dictionary.
    /// </summary>
    public static Kind Find(string id) => id != null && byId.TryGetValue(id, out Kind k) ? k : null;

    /// <summary>
    /// Registers a unique that borrows looks and Level from an existing kind, with no upgrades or
    /// recipe, and uses its id as the name. It is a no-op if the id is already known or the donor
    /// is missing. It is not added to All, so Ensure builds no template for it.
    /// </summary>
    public static void AddUnique(string id, string donor)
    {
        if (byId.ContainsKey(id))
        {
            return;
        }
        Kind k = Find(donor);
        if (k == null)
        {
            return;
        }
        byId[id] = new Kind { Id = id, Name = id, Art = k.Art, Level = k.Level, Unique = true, Tint = k.Tint, Model = k.Model, ModelTint = k.ModelTint };
    }

    /// <summary>
    /// With a drop prefab, the name decides: the base belt or any byId entry. Without one, only the
    /// shared name token of the base belt is recognised, so catalogue belts are not recognised
    /// without a prefab.
    /// </summary>
    public static bool Is(ItemDrop.ItemData item)
    {
        string p = item?.m_dropPrefab != null ? item.m_dropPrefab.name : null;
        return p != null ? p == Megingjord || byId.ContainsKey(p) : item?.m_shared != null && item.m_shared.m_name == MegingjordName;
    }

    public static int FoodCells(ItemDrop.ItemData item) => !Is(item) ? 0 : Implicits.Value(item, Implicits.Food);

    /// <summary>
    /// Adds UniqueBelts.MeadSlots on top of the potion implicit; non-belts always get 0.
    /// </summary>
    public static int PotionCells(ItemDrop.ItemData item) => !Is(item) ? 0 : Implicits.Value(item, Implicits.Potion) + UniqueBelts.MeadSlots(item);

    /// <summary>
    /// The item database is tried first; the scene's prefab list is the fallback when the database
    /// is null or lacks the id.
    /// </summary>
    private static GameObject FindPrefab(ObjectDB db, ZNetScene scene, string id)
    {
        GameObject g = db?.GetItemPrefab(id);
        return g != null ? g : scene?.GetPrefab(id);
    }

    /// <summary>
    /// Runs from all three patches, so it can run several times; the made cache stops re-cloning,
    /// while Content.Item is called again on every pass. Recipes wait until both the database and
    /// the scene exist. Errors are logged instead of thrown, so the patched startup method still
    /// completes.
    /// </summary>
    private static void Ensure(ObjectDB db, ZNetScene scene)
    {
        try
        {
            GameObject base0 = FindPrefab(db, scene, Megingjord);
            if (base0 == null)
            {
                return;
            }
            ItemDrop.ItemData.SharedData donor = base0.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
            if (donor != null)
            {
                // This clears the subtitle on the base belt's own shared data, before any clone is
                // made from it.
                donor.m_subtitle = "";
            }
            foreach (Kind k in All)
            {
                // Unity's null check also treats destroyed objects as null, so a template lost
                // this way is rebuilt.
                if (!made.TryGetValue(k.Id, out var p) || p == null)
                {
                    made[k.Id] = p = Make(base0, k);
                }
                Content.Item(p);
            }
            if (db == null || scene == null)
            {
                return;
            }
            Recipes(db);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError("Belt registration: " + e);
        }
    }

    /// <summary>
    /// Shallow-copies SharedData so that edits to a clone's shared data leave the base belt's
    /// untouched; array fields stay shared unless replaced, as m_icons is below.
    /// </summary>
    private static readonly MethodInfo copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);
    /// <summary>
    /// Inactive parent that holds every template; created once by Make.
    /// </summary>
    private static Transform shelf;
    private static readonly Dictionary<string, GameObject> made = new(StringComparer.Ordinal);

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    private static class DB_Awake { private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class DB_Copy { private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class Scene_Awake { private static void Postfix(ZNetScene __instance) => Ensure(ObjectDB.instance, __instance); }

    private static GameObject Make(GameObject source, Kind k)
    {
        if (shelf == null)
        {
            // The inactive, scene-persistent host keeps the clones out of the live world and alive
            // across scene loads.
            GameObject host = new("PT_Belt_Templates");
            host.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(host);
            shelf = host.transform;
        }
        GameObject b = UnityEngine.Object.Instantiate(source, shelf);
        b.name = k.Id;
        ItemDrop drop = b.GetComponent<ItemDrop>();
        // ItemData and its SharedData are copied one after the other, then m_dropPrefab points
        // back at the clone, so Find and Is resolve by this kind's Id.
        drop.m_itemData = drop.m_itemData.Clone();
        drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
        drop.m_itemData.m_dropPrefab = b;
        ItemDrop.ItemData.SharedData s = drop.m_itemData.m_shared;
        s.m_name = L.Id("item." + k.Id + ".name", k.Name);
        s.m_description = L.Id("item." + k.Id + ".flavor", k.Flavor) + (k.Quote != null ? "\n\n<i>" + L.Id("item." + k.Id + ".quote", k.Quote) + "</i>" : "");
        s.m_itemType = ItemDrop.ItemData.ItemType.Utility;
        s.m_maxStackSize = 1;
        // Uniques are capped at quality 1, so Upgrade always returns 0 for them.
        s.m_maxQuality = k.Unique ? 1 : 3;
        s.m_weight = 1f;
        s.m_equipStatusEffect = null;
        s.m_setStatusEffect = null;
        s.m_setName = "";
        s.m_setSize = 0;
        s.m_teleportable = true;
        s.m_subtitle = "";
        // If no embedded icon is found, the clone keeps the base belt's icons.
        Sprite icon = UiKit.LoadSprite("PassiveTree.item." + k.Id + ".png");
        if (icon != null)
        {
            s.m_icons = [icon];
        }
        // Each material is copied before tinting, so the base prefab's shared materials are left
        // unchanged; the colour is multiplied per channel, and white keeps the original.
        foreach (Renderer r in b.GetComponentsInChildren<Renderer>(true))
        {
            Material[] m = r.sharedMaterials;
            for (int i = 0; i < m.Length; i++)
            {
                if (m[i] == null)
                {
                    continue;
                }
                Material n = new(m[i]) { name = m[i].name + " " + k.Art };
                if (n.HasProperty("_Color"))
                {
                    n.color *= k.Tint;
                }
                m[i] = n;
            }
            r.sharedMaterials = m;
        }
        if (k.Model != null)
        {
            BeltModel.Dress(b, k.Model, "belt " + k.Id, k.ModelTint);
        }
        // Skinned meshes keep updating even when their bounds are off screen.
        foreach (SkinnedMeshRenderer r in b.GetComponentsInChildren<SkinnedMeshRenderer>(true))
        {
            r.updateWhenOffscreen = true;
        }
        return b;
    }

    /// <summary>
    /// Reorders the arguments into the tuple shape that Kind.Recipe uses.
    /// </summary>
    private static (string[] Ids, int Amount) R(int amount, params string[] ids) => (ids, amount);

    /// <summary>
    /// Clamps the required station level for belt products to at most 5; running last lets it
    /// override other postfixes.
    /// </summary>
    [HarmonyPatch(typeof(Recipe), nameof(global::Recipe.GetRequiredStationLevel))]
    private static class UpgradeStation
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Recipe __instance, ref int __result)
        {
            GameObject product = __instance.m_item != null ? __instance.m_item.gameObject : null;
            if (product != null && Find(product.name) != null && __result > 5)
            {
                __result = 5;
            }
        }
    }

    /// <summary>
    /// Does nothing until RuneCarverTable provides a station component. Kinds still missing a
    /// template are skipped until a later Ensure pass.
    /// </summary>
    public static void Recipes(ObjectDB db)
    {
        CraftingStation station = RuneCarverTable.StationComponent;
        if (db == null || station == null)
        {
            return;
        }
        foreach (Kind k in All)
        {
            if (!k.Unique && k.Recipe != null && made.TryGetValue(k.Id, out GameObject g) && g != null)
            {
                Recipe(db, g, station, k);
            }
        }
    }

    private sealed class BeltRequirement : Piece.Requirement;

    /// <summary>
    /// On a repeat call, an existing recipe for the same product is re-pointed at the station and
    /// level instead of being duplicated.
    /// </summary>
    private static void Recipe(ObjectDB db, GameObject item, CraftingStation station, Kind k)
    {
        ItemDrop product = item.GetComponent<ItemDrop>();
        // Reuse an existing row on repeat calls.
        foreach (Recipe existing in db.m_recipes)
        {
            if (existing != null && existing.m_item == product)
            {
                existing.m_craftingStation = station;
                existing.m_repairStation = station;
                existing.m_minStationLevel = k.Station;
                return;
            }
        }
        var reqs = new List<Piece.Requirement>();
        foreach (var (ids, amt) in k.Recipe)
        {
            ItemDrop mat = null;
            foreach (string id in ids)   // any listed item may be used
            {
                // The first id that resolves wins; for example, Ash March tries FlametalNew and
                // then Flametal.
                mat = db.GetItemPrefab(id)?.GetComponent<ItemDrop>();
                if (mat != null)
                {
                    break;
                }
            }
            // A single unresolved material cancels the whole recipe, so no partial recipe is
            // added.
            if (mat == null)
            {
                Plugin.Log?.LogWarning($"Belt {k.Id}: no material {string.Join("/", ids)}");
                return;
            }
            // The per-level cost is half the base, rounded down, with a minimum of 1: 6 gives 3, 4
            // gives 2, and 2 gives 1.
            reqs.Add(new BeltRequirement { m_resItem = mat, m_amount = amt, m_amountPerLevel = Mathf.Max(1, amt / 2) });
        }
        Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = k.Id + "_Recipe";
        recipe.m_item = product;
        recipe.m_amount = 1;
        recipe.m_enabled = true;
        recipe.m_craftingStation = station;
        recipe.m_repairStation = station;
        recipe.m_minStationLevel = k.Station;
        recipe.m_resources = reqs.ToArray();
        Content.Recipe(recipe);
    }
}
