/*
 * Adds whetstone items that restore durability to gear without a workbench, and mod seed items for
 * wild crops that are swapped for the game's own seed of the same crop. Postfixes on ObjectDB and
 * ZNetScene startup call Ensure, which clones game items (flint for whetstones, carrot seeds for
 * seeds) onto a hidden holder, registers them and builds the whetstone recipes. A crafting-panel
 * prefix turns those recipes on or off by the player's Whetstones stat, and a ConsumeItem prefix
 * stops whetstones from being eaten and shows a hint instead. Inventory add and load patches
 * convert mod seeds through AsGameSeed, which relies on a crop-to-seed table rebuilt lazily for
 * each ZNetScene instance.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// Предметы мода: точильные камни, которые чинят снаряжение без верстака, и семена диких
// растений. Семена мода в инвентаре заменяются семенами игры того же урожая.
public static class CraftItems {
    /// <summary>
    /// Id is the clone's prefab name, Bar the metal bar prefab used for the icon and the recipe,
    /// Station the crafting station prefab name, and Tier is compared against TierOf in CanRepair.
    /// </summary>
    internal sealed class Whet { public string Id, Name, Bar, Station; public int Tier; }
    // Ступень — до какого металла камень чинит:
    // 1 — бронза, 2 — железо, 3 — серебро, 4 — чёрный металл, 5 — фламетал.
    internal static readonly Whet[] Whets = {
      new() { Id = "PT_WhetstoneBronze", Name = "Bronze whetstone", Bar = "Bronze", Tier = 1, Station = "forge" },
      new() { Id = "PT_WhetstoneIron", Name = "Iron whetstone", Bar = "Iron", Tier = 2, Station = "forge" },
      new() { Id = "PT_WhetstoneSilver", Name = "Silver whetstone", Bar = "Silver", Tier = 3, Station = "forge" },
      new() { Id = "PT_WhetstoneBlackMetal", Name = "Black metal whetstone", Bar = "BlackMetal", Tier = 4, Station = "forge" },
      // Выше чёрного — из фламетала, на чёрной кузнице.
      new() { Id = "PT_WhetstoneFlametal", Name = "Flametal whetstone", Bar = "FlametalNew", Tier = 5, Station = "blackforge" },
    };
    // Рецепты точильных камней: камень и слиток на станке; включаются, только когда навык открыт.
    static readonly Dictionary<string, Recipe> whetRecipes = new();

    // Цвет посева по растению: по нему красят его иконку, чтобы не стояли одинаковые
    // горсти из-под семян морковки. Нет записи — берётся иконка урожая.
    static readonly Dictionary<string, Color> SeedTint = new() {
      { "Raspberry", new(0.92f, 0.28f, 0.32f) }, { "Blueberries", new(0.38f, 0.50f, 1f) },
      { "Cloudberry", new(1f, 0.72f, 0.28f) }, { "Mushroom", new(0.82f, 0.38f, 0.30f) },
      { "MushroomYellow", new(1f, 0.88f, 0.30f) }, { "MushroomBlue", new(0.30f, 0.85f, 0.92f) },
      { "MushroomJotunPuffs", new(0.78f, 0.95f, 0.55f) }, { "MushroomMagecap", new(0.72f, 0.42f, 1f) },
      { "MushroomSmokePuff", new(0.70f, 0.64f, 0.78f) }, { "Thistle", new(0.70f, 0.45f, 0.85f) },
      { "Dandelion", new(0.95f, 0.95f, 0.40f) }, { "Vineberry", new(0.80f, 0.30f, 0.65f) },
      { "Lingonberry", new(0.90f, 0.22f, 0.25f) }, { "Fiddleheadfern", new(0.45f, 0.80f, 0.40f) },
    };
    // Урожай (имя prefab) → семя мода: prefab и название.
    internal static readonly Dictionary<string, (string Prefab, string Name)> Seeds = new() {
      { "Raspberry", ("PT_SeedRaspberry", "Raspberry seeds") },
      { "Blueberries", ("PT_SeedBlueberry", "Blueberry seeds") },
      { "Cloudberry", ("PT_SeedCloudberry", "Cloudberry seeds") },
      { "Mushroom", ("PT_SporeMushroom", "Mushroom spores") },
      { "MushroomYellow", ("PT_SporeYellowMushroom", "Yellow mushroom spores") },
      { "MushroomBlue", ("PT_SporeBlueMushroom", "Blue mushroom spores") },
      { "MushroomJotunPuffs", ("PT_SporeJotunPuff", "Jotun puff spores") },
      { "MushroomMagecap", ("PT_SporeMagecap", "Magecap spores") },
      { "MushroomSmokePuff", ("PT_SporeSmokePuff", "Smoke puff spores") },
      { "Thistle", ("PT_SeedThistle", "Thistle seeds") },
      { "Dandelion", ("PT_SeedDandelion", "Dandelion seeds") },
      { "Vineberry", ("PT_SeedVineberry", "Vineberry seeds") },
      { "Lingonberry", ("PT_SeedLingonberry", "Lingonberry seeds") },
      { "Fiddleheadfern", ("PT_SporeFiddlehead", "Fiddlehead fern spores") },
    };

    /// <summary>
    /// Reflection handle to object.MemberwiseClone, which is protected; Clone invokes it to make a
    /// shallow copy of an item's SharedData.
    /// </summary>
    static readonly System.Reflection.MethodInfo copy = typeof(object).GetMethod("MemberwiseClone", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
    // Клоны предметов хранятся под неактивным объектом в DontDestroyOnLoad,
    // чтобы не появляться в мире и пережить смену сцены.
    static Transform Shelf() {
        // The holder is created on first use and reused for every clone after that.
        if (shelf != null) { return shelf; }
        var holder = new GameObject("PT_CraftItems");
        UnityEngine.Object.DontDestroyOnLoad(holder);
        // Clones instantiated under this inactive parent are inactive in the hierarchy, so their
        // components don't run as live world objects.
        holder.SetActive(false);
        return shelf = holder.transform;
    }
    /// <summary>
    /// Clones keyed by mod prefab id; Ensure runs from several patches, and Clone returns the
    /// stored entry so each item is instantiated only once.
    /// </summary>
    static readonly Dictionary<string, GameObject> made = new();

    static Transform shelf;
    /// <summary>
    /// The ZNetScene that gameSeeds was built from, compared by reference so a new scene instance
    /// triggers a rebuild.
    /// </summary>
    static ZNetScene gameSeedsFrom;

    internal static GameObject SeedFor(string cropPrefab) {
        if (cropPrefab == null) {
            return null;
        }
        // Сначала семя игры; семя мода — запасной вариант.
        var game = GameSeedFor(cropPrefab);
        // When the crop has no game seed, the mod clone is looked up under the prefab name listed
        // in Seeds; if neither exists the result is null.
        return game != null ? game : made.TryGetValue(Seeds.TryGetValue(cropPrefab, out var s) ? s.Prefab : "", out var m) ? m : null;
    }

    // Семя игры по урожаю: у растений сцены семя — первый ресурс Piece, а урожай — предмет
    // Pickable выросших стадий. Таблица строится заново для каждой сцены.
    internal static GameObject GameSeedFor(string cropPrefab) {
        var scene = ZNetScene.instance;
        if (scene == null || cropPrefab == null) {
            return null;
        }
        // The table is cleared and refilled only when the scene instance has changed since the
        // last build.
        if (!ReferenceEquals(gameSeedsFrom, scene)) {
            gameSeedsFrom = scene;
            gameSeeds.Clear();
            foreach (var prefab in scene.m_prefabs) {
                // PT_wild_* — растения мода, их семена не учитываются.
                if (prefab == null || prefab.name.StartsWith("PT_wild_")) {
                    continue;
                }
                var plant = prefab.GetComponent<Plant>();
                var building = prefab.GetComponent<Piece>();
                // Only prefabs that are both a Plant with grown stages and a Piece with at least
                // one build resource are considered.
                if (plant?.m_grownPrefabs == null || building?.m_resources == null || building.m_resources.Length == 0) {
                    continue;
                }
                // For a plant whose first build requirement is seed S and whose grown stage yields
                // crop C, the table maps C's name to S.
                var seed = building.m_resources[0]?.m_resItem?.gameObject;
                if (seed == null) {
                    continue;
                }
                foreach (var stage in plant.m_grownPrefabs) {
                    // Урожай — предмет Pickable выросшей стадии.
                    var fruit = stage != null ? stage.GetComponent<Pickable>()?.m_itemPrefab : null;
                    // Skips a stage that yields its own seed and any seed named PT_*; the first
                    // plant found for a crop wins, and later plants never overwrite it.
                    if (fruit != null && fruit != seed && !seed.name.StartsWith("PT_", StringComparison.Ordinal)
                        && !gameSeeds.ContainsKey(fruit.name)) {
                        gameSeeds[fruit.name] = seed;
                    }
                }
            }
        }
        return gameSeeds.TryGetValue(cropPrefab, out var found) ? found : null;
    }

    static readonly Dictionary<string, GameObject> gameSeeds = new();

    // Семя мода → семя игры того же урожая. Семена мода начинаются с PT_S;
    // прочие prefab пропускаются.
    internal static GameObject Replacement(string prefab) {
        // Every Seeds prefab starts with PT_Seed or PT_Spore, while whetstone ids start with PT_W,
        // so whetstones never pass this check.
        if (prefab == null || !prefab.StartsWith("PT_S", StringComparison.Ordinal)) {
            return null;
        }
        // Reverse lookup over the Seeds values; the result can still be null when the current
        // scene has no game seed for that crop.
        foreach (var entry in Seeds) {
            if (entry.Value.Prefab == prefab) {
                return GameSeedFor(entry.Key);
            }
        }
        return null;
    }

    // Копия предмета как семени игры — с тем же количеством и местом в инвентаре;
    // null, если замены нет.
    internal static ItemDrop.ItemData AsGameSeed(ItemDrop.ItemData it) {
        // A null item or a prefab that isn't a mod seed comes back null from Replacement and ends
        // here.
        var game = Replacement(it?.m_dropPrefab?.name);
        var data = game != null ? game.GetComponent<ItemDrop>()?.m_itemData : null;
        if (data == null) {
            return null;
        }
        // Starts from a clone of the game seed's item data, then carries over stack size and grid
        // position so the replacement keeps the original's count and slot.
        var item = data.Clone();
        item.m_dropPrefab = game;
        item.m_stack = it.m_stack;
        item.m_gridPos = it.m_gridPos;
        return item;
    }

    // Иконка точильного камня — кремень поверх слитка того же металла.
    static readonly Dictionary<string, Sprite> whetIcons = new();
    static Sprite WhetIcon(string id, GameObject flint, GameObject bar) {
        // A cached sprite that compares equal to null is rebuilt rather than returned.
        if (whetIcons.TryGetValue(id, out var ready) && ready != null) {
            return ready;
        }
        var stone = flint.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
        var metal = bar.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
        // Without a flint icon the bar's icon is used alone.
        var icon = stone != null ? ShipCrate.Compose(stone, metal, 0.6f) : metal;
        whetIcons[id] = icon;
        return icon;
    }

    // Иконка семян, перекрашенная в цвет урожая по яркости пикселей.
    static Sprite Recolor(Sprite source, Color tint) {
        // With no sprite or texture the source is returned unchanged; any exception later also
        // falls back to the source.
        if (source == null || source.texture == null) {
            return source;
        }
        RenderTexture copy = null;
        var previous = RenderTexture.active;
        try {
            var rect = source.textureRect;
            // Текстура атласа может быть нечитаемой: копируется через RenderTexture.
            var width = Mathf.Max(1, Mathf.RoundToInt(rect.width));
            var height = Mathf.Max(1, Mathf.RoundToInt(rect.height));
            // The whole atlas is blitted into a temporary render target, because ReadPixels reads
            // from the active RenderTexture; only the sprite's rect is read back.
            copy = RenderTexture.GetTemporary(source.texture.width, source.texture.height, 0, RenderTextureFormat.ARGB32);
            Graphics.Blit(source.texture, copy);
            RenderTexture.active = copy;
            var pixels = new Texture2D(width, height, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            pixels.ReadPixels(new Rect(rect.x, rect.y, width, height), 0, 0);
            var colours = pixels.GetPixels32();
            for (var cursor = 0; cursor < colours.Length; cursor++) {
                // Цвет урожая, умноженный на яркость пикселя; прозрачность сохраняется.
                var pixel = colours[cursor];
                // Luma weights 0.299/0.587/0.114, scaled by 1.35 and clamped to 0..1. For example,
                // pixel (200,150,100) gives 159.25/255 ≈ 0.6245, times 1.35 ≈ 0.843; with the
                // Raspberry tint (0.92,0.28,0.32) the colour becomes (197,60,68).
                var bright = Mathf.Clamp01((pixel.r * 0.299f + pixel.g * 0.587f + pixel.b * 0.114f) / 255 * 1.35f);
                colours[cursor] = new Color32((byte)(255 * Mathf.Clamp01(tint.r * bright)),
                  (byte)(255 * Mathf.Clamp01(tint.g * bright)), (byte)(255 * Mathf.Clamp01(tint.b * bright)), pixel.a);
            }
            pixels.SetPixels32(colours);
            pixels.Apply(false, false);
            // The new sprite spans the whole new texture, pivots at its centre and keeps the
            // source's pixels per unit.
            return Sprite.Create(pixels, new Rect(0, 0, width, height), new Vector2(0.5f, 0.5f), source.pixelsPerUnit);
        } catch {
            return source;
        } finally {
            // Runs on every path, including the catch: it restores the previous render target and
            // releases the temporary one.
            RenderTexture.active = previous;
            if (copy != null) {
                RenderTexture.ReleaseTemporary(copy);
            }
        }
    }

    static void Register(ObjectDB db, ZNetScene scene, GameObject go) {
        Content.Item(go);
    }

    // Предмет по имени: из ObjectDB, а если его там нет — из сцены.
    static GameObject Prefab(ObjectDB db, ZNetScene scene, string name) {
        // Lookup order is ObjectDB first, then the scene; null when neither is available or
        // neither has the name.
        var found = db != null ? db.GetItemPrefab(name) : null;
        if (found is null) {
            if (scene == null) {
                return null;
            }
            found = scene.GetPrefab(name);
        }
        return found;
    }

    /// <summary>
    /// Called from three startup patches, sometimes with db or scene still null; each step
    /// tolerates missing pieces, and Clone and WhetRecipe avoid duplicates.
    /// </summary>
    static void Ensure(ObjectDB db, ZNetScene scene) {
        // The static flag adds the tooltip hint once per process; without it every Ensure call
        // would append another delegate.
        if (!hintRegistered) {
            hintRegistered = true;
            UI.ItemTooltip.UseHints.Add(it => it?.m_dropPrefab != null && WhetOf(it.m_dropPrefab.name) != null
              ? L.Id("ui.whet.use", "Right-click the whetstone, then left-click damaged equipment") : null);
        }
        try {
            var flint = Prefab(db, scene, "Flint");
            var carrot = Prefab(db, scene, "CarrotSeeds");
            if (flint != null) {
                foreach (var whet in Whets) {
                    var bar = Prefab(db, scene, whet.Bar);
                    // A whetstone whose bar prefab can't be found yet is skipped; a later Ensure
                    // call can create it.
                    if (bar == null) { continue; }
                    var item = Clone(flint, whet.Id, whet.Name,
                      "Restores {whet.repair} of a damaged item's durability without a workbench. Works up to its metal tier.", WhetIcon(whet.Id, flint, bar));
                    // Makes the clone a stackable material with no food values and no consume
                    // effect; repeated calls set the same values on the existing clone.
                    var sh = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                    sh.m_itemType = ItemDrop.ItemData.ItemType.Material;
                    sh.m_maxStackSize = 20; sh.m_weight = 0.5f;
                    sh.m_food = sh.m_foodStamina = sh.m_foodEitr = 0f; sh.m_consumeStatusEffect = null;
                    Register(db, scene, item);
                    // Рецепт — только когда есть ObjectDB.
                    if (db != null) { WhetRecipe(db, scene, whet, item); }
                }
            }

            if (carrot != null) {
                foreach (var slot in Seeds) {
                    var crop = Prefab(db, scene, slot.Key);
                    if (crop == null) { continue; }
                    // Иконка — семена морковки в цвет урожая; без цвета — иконка урожая.
                    Sprite icon = null;
                    // The icon is built only the first time a prefab is cloned; after that it
                    // stays null, since Clone returns the existing object without touching it, so
                    // no new recoloured texture is made on each call.
                    if (!made.TryGetValue(slot.Value.Prefab, out _)) {
                        var seedIcon = carrot.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                        icon = SeedTint.TryGetValue(slot.Key, out var tone)
                          ? Recolor(seedIcon, tone)
                          : crop.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
                    }
                    // Семя не съедобно: питательность семян морковки обнуляется.
                    var item = Clone(carrot, slot.Value.Prefab, slot.Value.Name,
                      "Seed of a wild plant, gathered with a forager's cuttings. Plant it with the cultivator on cultivated ground.", icon);
                    var sh = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                    // Zeroed on the clone's own SharedData, which Clone separated from the carrot
                    // seeds' data.
                    sh.m_food = 0; sh.m_foodStamina = 0; sh.m_foodEitr = 0;
                    Register(db, scene, item);
                }
            }
        } catch (Exception e) { Plugin.Log?.LogError($"craft items: {e}"); }
    }


    // Рецепт точильного камня: два камня из камня и слитка на нужном станке, один раз на ObjectDB.
    static void WhetRecipe(ObjectDB db, ZNetScene scene, Whet w, GameObject item) {
        // Skips only while the stored recipe is still in this ObjectDB's list; a new or copied
        // ObjectDB without it gets a fresh recipe.
        if (whetRecipes.TryGetValue(w.Id, out var have) && db.m_recipes.Contains(have)) {
            return;
        }
        // Станок — из сцены, а без неё — из рецептов ObjectDB.
        var station = scene?.GetPrefab(w.Station)?.GetComponent<CraftingStation>();
        if (station == null) {
            foreach (var r in db.m_recipes) {
                if (r.m_craftingStation != null && r.m_craftingStation.name == w.Station) {
                    station = r.m_craftingStation; break;
                }
            }
        }
        var stone = db.GetItemPrefab("Stone")?.GetComponent<ItemDrop>();
        var bar = db.GetItemPrefab(w.Bar)?.GetComponent<ItemDrop>();
        // If the station, stone or bar is missing, no recipe is made this time; a later Ensure
        // call tries again.
        if (station == null || stone == null || bar == null) {
            return;
        }
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = w.Id + "_Recipe";
        recipe.m_item = item.GetComponent<ItemDrop>();
        // One craft takes 2 Stone and 1 bar and yields 2 whetstones, at a station of level 1 or
        // higher.
        recipe.m_amount = 2;
        // Включается в панели крафта, только когда навык открыт.
        recipe.m_enabled = false;
        recipe.m_craftingStation = station;
        recipe.m_minStationLevel = 1;
        recipe.m_resources = new[] {
            new Piece.Requirement { m_resItem = stone, m_amount = 2 },
            new Piece.Requirement { m_resItem = bar, m_amount = 1 },
        };
        Content.Recipe(recipe);
        // Stored so the Gui_Panel patch can toggle the recipe and so a later call can detect it is
        // already present.
        whetRecipes[w.Id] = recipe;
    }

    // Ступень металла в рецепте предмета: самый твёрдый металл решает, каким камнем его чинить.
    static readonly Dictionary<string, int> MetalTier = new() {
      { "Copper", 1 }, { "Tin", 1 }, { "Bronze", 1 }, { "Iron", 2 }, { "Silver", 3 }, { "BlackMetal", 4 },
      // Фламетал — под двумя именами.
      { "Flametal", 5 }, { "FlametalNew", 5 },
    };

    static int TierOf(ItemDrop.ItemData it) {
        // With no ObjectDB or no recipe for the item the tier stays 0, which every whetstone can
        // repair.
        var recipe = ObjectDB.instance != null ? ObjectDB.instance.GetRecipe(it) : null;
        var tier = 0;
        if (recipe?.m_resources != null) {
            foreach (var requirement in recipe.m_resources) {
                // Requirements are matched by prefab name; for example, a recipe using Iron and
                // Silver gives max(2,3) = 3, so only the Silver, Black metal or Flametal whetstone
                // qualifies.
                if (requirement?.m_resItem != null && MetalTier.TryGetValue(Utils.GetPrefabName(requirement.m_resItem.gameObject), out var met)) {
                    tier = Mathf.Max(tier, met);
                }
            }
        }
        return tier;
    }

    static Whet WhetOf(string id) {
        foreach (var w in Whets) { if (w.Id == id) { return w; } }
        return null;
    }

    public static bool IsWhet(string id) => WhetOf(id) != null;

    // Чинит ли камень предмет: у предмета есть прочность, она не полна, и металл не твёрже камня.
    public static bool CanRepair(string id, ItemDrop.ItemData it) {
        if (WhetOf(id) is not { } whet) {
            return false;
        }
        // Rejects items without durability, with a maximum of zero or less, or already at full
        // durability.
        if (it?.m_shared == null || !it.m_shared.m_useDurability || it.GetMaxDurability() <= 0 || it.m_durability >= it.GetMaxDurability()) {
            return false;
        }
        return TierOf(it) <= whet.Tier;
    }

    public static bool Repair(string id, ItemDrop.ItemData it, out string why, out string done) {
        why = done = null;
        if (!CanRepair(id, it)) {
            // The too-hard message is chosen only for a known whetstone facing a harder metal;
            // every other failure, such as an unknown id or full durability, gets the generic
            // message.
            why = it != null && WhetOf(id) is { } held && TierOf(it) > held.Tier
              ? L.Id("ui.whet.too-hard", "This metal is too hard for that whetstone")
              : L.Id("ui.whet.nothing", "Choose damaged equipment with durability");
            return false;
        }
        // Adds the fraction Tunables "whet.repair" of maximum durability, capped at the maximum;
        // for example, with max 200, current 50 and 0.25, durability becomes 100.
        it.m_durability = Mathf.Min(it.GetMaxDurability(), it.m_durability + it.GetMaxDurability() * Tunables.Of("whet.repair"));				
        done = string.Format(L.Id("ui.whet.done", "Repaired: {0}"), Localization.instance.Localize(it.m_shared.m_name));
        return true;
    }

    static bool hintRegistered;

    // Клон предмета игры со своим именем, описанием и иконкой.
    static GameObject Clone(GameObject source, string id, string name, string desc, Sprite icon) {
        // For an existing clone the given name, description and icon are ignored.
        if (made.TryGetValue(id, out var existing) && existing != null) {
            return existing;
        }
        // Parented under the inactive shelf, so the copy never appears in the world and survives
        // scene changes.
        var instance = UnityEngine.Object.Instantiate(source, Shelf());
        instance.name = id;
        var component = instance.GetComponent<ItemDrop>();
        // Свои копии данных: иначе m_itemData и m_shared общие с предметом игры.
        component.m_itemData = component.m_itemData.Clone();
        // MemberwiseClone makes a shallow copy, so setting name, description and icons below
        // leaves the game item's SharedData unchanged.
        component.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(component.m_itemData.m_shared, null);
        // Points the drop prefab at the clone, so the item resolves to the mod prefab rather than
        // the source.
        component.m_itemData.m_dropPrefab = instance;
        var shared = component.m_itemData.m_shared;
        shared.m_name = L.Id($"item.{id}.name", name);
        shared.m_description = L.Id($"item.{id}.desc", desc);
        if (icon != null) {
            // With no icon the clone keeps the source item's icons.
            shared.m_icons = new[] { icon };
        }
        made[id] = instance;
        return instance;
    }

    // Семя мода, попадая в инвентарь, становится семенем игры.
    [HarmonyPatch(typeof(Inventory), "AddItem", new[] { typeof(ItemDrop.ItemData) })]
    static class Inventory_Add_GameSeeds {
        // The ref parameter lets the prefix swap the item before AddItem handles it.
        static void Prefix(ref ItemDrop.ItemData item) {
            var game = AsGameSeed(item);
            if (game != null) {
                item = game;
            }
        }
    }

    // То же для инвентарей, загруженных из сохранения.
    [HarmonyPatch]
    static class Inventory_Load_GameSeeds {
        /// <summary>
        /// Targets every Inventory.Load overload, public or not, whose first parameter is a
        /// ZPackage.
        /// </summary>
        static IEnumerable<System.Reflection.MethodBase> TargetMethods() {
            foreach (var method in typeof(Inventory).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic)) {
                if (method.Name == "Load" && method.GetParameters().Length != 0 && method.GetParameters()[0].ParameterType == typeof(ZPackage)) {
                    yield return method;
                }
            }
        }

        static void Postfix(Inventory __instance) {
            var items = __instance.GetAllItems();
            var replaced = false;
            for (var index = 0; index < items.Count; index++) {
                var game = AsGameSeed(items[index]);
                if (game != null) {
                    // Replaced at the same index; one log line is written per load if anything
                    // changed.
                    items[index] = game;
                    replaced = true;
                }
            }
            if (replaced) {
                Plugin.Log?.LogInfo("[Семена] семена мода заменены семенами игры того же урожая");
            }
        }
    }

    [HarmonyPatch(typeof(ObjectDB), "Awake")]
    static class DB_Awake {
        /// <summary>
        /// Runs Ensure after ObjectDB wakes, using whatever scene exists at that moment.
        /// </summary>
        static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance);
    }

    [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
    static class DB_Copy {
        /// <summary>
        /// Runs Ensure again after another ObjectDB's contents are copied in, so that database also
        /// gets the items and recipes.
        /// </summary>
        static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance);
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    static class Scene_Awake {
        /// <summary>
        /// High priority puts this postfix ahead of lower-priority postfixes on ZNetScene.Awake.
        /// </summary>
        [HarmonyPriority(Priority.High)]
        static void Postfix(ZNetScene __instance) => Ensure(ObjectDB.instance, __instance);
    }

    // Рецепты точильных камней видны, только когда навык открыт.
    [HarmonyPatch(typeof(InventoryGui), "UpdateCraftingPanel")]
    static class Gui_Panel {
        static void Prefix() {
            // With no current progress or stats, recipes are hidden; this is rechecked before
            // every panel update.
            var open = Progress.Current?.Stats?.Has(Stat.Whetstones) ?? false;
            foreach (var recipe in whetRecipes.Values) {
                if (recipe != null) {
                    recipe.m_enabled = open;
                }
            }
        }
    }

    // Точильный камень не расходуется как еда: вместо этого — подсказка.
    [HarmonyPatch(typeof(Player), "ConsumeItem")]
    static class Player_Whet {
        /// <summary>
        /// Runs before other prefixes; returning false skips ConsumeItem, so the whetstone is kept,
        /// and __result false reports that nothing was consumed.
        /// </summary>
        [HarmonyPriority(Priority.First)]
        static bool Prefix(Player __instance, ItemDrop.ItemData item, ref bool __result) {
            if (!IsWhet(item?.m_dropPrefab?.name)) {
                return true;
            }
            __result = false;
            __instance.Message(MessageHud.MessageType.Center, L.Id("ui.whet.use", "Right-click the whetstone, then left-click damaged equipment"), 0, null, false);
            return false;
        }
    }
}
