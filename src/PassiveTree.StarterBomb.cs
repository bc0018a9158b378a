/*
 * Makes a craftable ember bomb by cloning the bomb prefab named by Source and rewriting its shared
 * data. It can also give its projectile the on-hit blast of the bomb named by Boom. Ensure runs
 * after the item database and scene wake, builds the item once per Source, and registers it along
 * with a workbench recipe. Rebuild and RebuildBoom throw the built item away and run Ensure again.
 * The Aoe.Setup postfix shrinks the blast and sets its damage for this item.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static class StarterBomb
{
    public const string Id = "PT_BombEmber";

    public const float RadiusDivisor = 2f;

    public const float Radius = 2f;

    public static readonly string[] Bases =
        { "BombLava", "BombDynamite", "BombOoze", "BombSmoke", "BombBile" };

    /// <summary>
    /// Changing this takes effect through Rebuild or the next Ensure, which compares it with
    /// builtFrom.
    /// </summary>
    public static string Source = "BombLava";

    // The bomb whose blast the ember bomb borrows.
    public static string Boom = "BombDynamite";

    private static GameObject bomb;

    private static Transform shelf;

    /// <summary>
    /// The Source value the current bomb was built from, so Ensure rebuilds whenever Source
    /// changes.
    /// </summary>
    private static string builtFrom;

    /// <summary>
    /// MemberwiseClone is protected, so it is reached by reflection to make a shallow copy of the
    /// shared item data.
    /// </summary>
    private static readonly System.Reflection.MethodInfo copy =
        typeof(object).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
    private static class DB_Awake
    {
        private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance);
    }

    [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
    private static class DB_Copy
    {
        private static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class Scene_Awake
    {
        private static void Postfix(ZNetScene __instance) => Ensure(ObjectDB.instance, __instance);
    }

    public static HitData.DamageTypes Damage() => StarterStaves.FireballDamage(false);

    /// <summary>
    /// Creates on first use an inactive holder that survives scene loads; clones parented to it
    /// stay inactive in the hierarchy and act as templates, not as live world objects.
    /// </summary>
    private static Transform Shelf()
    {
        if (shelf != null) return shelf;
        var host = new GameObject("PT_BombShelf");
        host.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(host);
        return shelf = host.transform;
    }

    public static string RebuildBoom(string source)
    {
        if (string.IsNullOrEmpty(source)) return "чей взрыв взять?";
        Boom = source;
        // The old clone is destroyed first so that Build runs again even when Source is unchanged.
        if (bomb != null) { UnityEngine.Object.DestroyImmediate(bomb); bomb = null; builtFrom = null; }
        Ensure(ObjectDB.instance, ZNetScene.instance);
        return bomb != null ? "ранняя бомба гремит как " + Boom : "не нашлось такой бомбы: " + Boom;
    }

    public static string Rebuild(string source)
    {
        if (string.IsNullOrEmpty(source))
            return "какую бомбу брать за основу? " + string.Join(", ", Bases);
        Source = source;
        if (bomb != null) { UnityEngine.Object.DestroyImmediate(bomb); bomb = null; builtFrom = null; }
        Ensure(ObjectDB.instance, ZNetScene.instance);
        return bomb != null ? "ранняя бомба собрана из " + Source : "не нашлось такой бомбы: " + Source;
    }

    /// <summary>
    /// Returns early while the item database isn't ready. Registration repeats on every call, but
    /// AddRecipe refuses a second recipe. Exceptions are logged instead of escaping into the
    /// patched game method.
    /// </summary>
    private static void Ensure(ObjectDB db, ZNetScene scene)
    {
        try
        {
            if (db == null) return;
            if (bomb == null || builtFrom != Source) Build(db, scene);
            if (bomb == null) return;
            Content.Item(bomb);
            AddRecipe(db, scene);
        }
        catch (Exception e)
        {
            Plugin.Log?.LogError($"Ранняя бомба: {e}");
        }
    }

    private static void Build(ObjectDB db, ZNetScene scene)
    {
        // The scene knows every prefab; the item database only gets them back once they wake.
        var src = scene?.GetPrefab(Source) ?? db.GetItemPrefab(Source);
        // Without a scene the prefab may just not be known yet, so the warning is logged only once
        // a scene exists.
        if (src?.GetComponent<ItemDrop>() == null)
        {
            if (scene != null) Plugin.Log?.LogWarning("Ранняя бомба: в игре нет бомбы " + Source);
            return;
        }
        var clone = UnityEngine.Object.Instantiate(src, Shelf());
        clone.SetActive(false);
        clone.name = Id;
        var drop = clone.GetComponent<ItemDrop>();
        drop.m_itemData = drop.m_itemData.Clone();
        // A shallow copy keeps the edits below off the source bomb's shared data; the icon array
        // is copied too, since the shallow copy would still share it.
        drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
        drop.m_itemData.m_dropPrefab = clone;
        var shared = drop.m_itemData.m_shared;
        shared.m_icons = (Sprite[])shared.m_icons.Clone();
        shared.m_name = L.Id("ui.starter-bomb.ember-bomb", "Ember Bomb");
        shared.m_description = L.Id("ui.starter-bomb.a-clay-pot-of-resin", "A clay pot of resin and embers. Bursts into fire where it lands; the blast is small enough to throw from behind a shield. Scales with bomb, fire and throwing bonuses.");
        shared.m_damages = Damage();
        shared.m_damagesPerLevel = default;
        shared.m_maxQuality = 1;
        shared.m_weight = 0.5f;
        shared.m_maxStackSize = Mathf.Max(10, shared.m_maxStackSize);
        // Runs while the clone is still inactive, before it is published as bomb.
        Thunder(clone, shared, scene, db);
        clone.SetActive(true);
        bomb = clone;
        builtFrom = Source;
        WeaponAffixes.Register(Id, WeaponKind.Bombs);
        Plugin.Log?.LogInfo("Ранняя бомба собрана из " + Source + ": огонь " + shared.m_damages.m_fire
                            + ", дробящий " + shared.m_damages.m_blunt
                            + ", радиус взрыва вдвое меньше ванильного");
    }

    private static void Thunder(GameObject item, ItemDrop.ItemData.SharedData shared,
        ZNetScene scene, ObjectDB db)
    {
        // There is nothing to borrow when Boom is empty or names the same bomb as Source.
        if (string.IsNullOrEmpty(Boom) || Boom == Source) return;
        var src = scene?.GetPrefab(Boom) ?? db?.GetItemPrefab(Boom);
        var missile = src?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
        var blast = missile?.GetComponent<Projectile>()?.m_spawnOnHit;
        var shot = shared?.m_attack?.m_attackProjectile;
        if (blast == null || shot == null)
        {
            Plugin.Log?.LogWarning("Ранняя бомба: у " + Boom + " не нашлось взрыва - гремит как прежде");
            return;
        }
        // Other bombs may share the same projectile, so the ember bomb gets its own copy.
        var mine = UnityEngine.Object.Instantiate(shot, Shelf());
        mine.SetActive(false);
        mine.name = "PT_BombEmber_Projectile";
        var p = mine.GetComponent<Projectile>();
        if (p != null) p.m_spawnOnHit = blast;
        mine.SetActive(true);
        Register(scene, mine);
        // The attack is cloned too, so the source bomb's attack keeps pointing at its own
        // projectile.
        var attack = shared.m_attack.Clone();
        attack.m_attackProjectile = mine;
        shared.m_attack = attack;
    }
    
    private static void Register(ZNetScene scene, GameObject go)
        => Content.Prefab(go);

    private static void AddRecipe(ObjectDB db, ZNetScene scene)
    {
        var item = bomb.GetComponent<ItemDrop>();
        // Ensure runs several times, so an existing recipe for this item stops a duplicate.
        foreach (var r in db.m_recipes)
            if (r.m_item == item) return;
        // When the scene can't supply the prefab, the station of any existing workbench recipe is
        // used instead.
        var bench = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
        if (bench == null)
            foreach (var r in db.m_recipes)
                if (r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_workbench")
                { bench = r.m_craftingStation; break; }
        if (bench == null) return;
        var cost = new (string Item, int Amount)[]
        {
            ("Wood", 5),
            ("Resin", 3),
            ("Flint", 2),
        };
        var reqs = new Piece.Requirement[cost.Length];
        for (int i = 0; i < cost.Length; i++)
        {
            var prefab = db.GetItemPrefab(cost[i].Item)?.GetComponent<ItemDrop>();
            if (prefab == null) return;
            reqs[i] = new Piece.Requirement { m_resItem = prefab, m_amount = cost[i].Amount, m_amountPerLevel = 0 };
        }
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = "PT_BombEmber_Recipe";
        recipe.m_item = item;
        // One craft yields 3 bombs for 5 wood, 3 resin and 2 flint at workbench level 1; a missing
        // ingredient above means no recipe at all.
        recipe.m_amount = 3;
        recipe.m_enabled = true;
        recipe.m_craftingStation = bench;
        recipe.m_repairStation = null;
        recipe.m_minStationLevel = 1;
        recipe.m_resources = reqs;
        Content.Recipe(recipe);
    }

    [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
    private static class Aoe_Radius
    {
        private static void Postfix(Aoe __instance, ItemDrop.ItemData item)
        {
            if (__instance == null || !Ours(item)) return;
            // Only a positive radius is replaced with Radius; self damage is zeroed so the blast
            // doesn't hurt the thrower.
            if (__instance.m_radius > 0f) __instance.m_radius = Radius;
            __instance.m_damageSelf = 0f;
            // An area that uses the attack's own settings keeps the damage those give.
            if (!__instance.m_useAttackSettings) __instance.m_damage = Damage();
        }
    }

    /// <summary>
    /// Matches by the drop prefab's name, which Build sets to Id on the clone.
    /// </summary>
    public static bool Ours(ItemDrop.ItemData item)
        => item?.m_dropPrefab != null && item.m_dropPrefab.name == Id;

    public static bool BorrowsBlast(ItemDrop.ItemData item) => Ours(item)
                                                               && !string.IsNullOrEmpty(Boom) && Boom != Source;
}
