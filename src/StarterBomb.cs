/*
 * Builds the early bomb by cloning a game bomb prefab into a hidden holder, rewriting its item
 * data, and registering it with a workbench recipe. Harmony postfixes on ObjectDB and ZNetScene
 * startup call Ensure, which builds only when no clone exists or Source has changed since the last
 * build. Rebuild and RebuildBoom change Source or Boom, destroy the current clone and call Ensure
 * again. Thunder can give the clone another bomb's on-hit spawn through a cloned projectile. An
 * Aoe.Setup postfix recognises the item by its drop prefab name and shrinks the blast, removes
 * self-damage and sets the damage.
 */
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The early-game bomb: built in code by cloning a game bomb, then
    /// registered as its own prefab and recipe.
    /// </summary>
    public static class StarterBomb
    {
        /// <summary>
        /// Used both as the clone's GameObject name and as the name Ours matches against.
        /// </summary>
        public const string Id = "PT_BombEmber";

        /// <summary>Blast radius as a fraction of the vanilla bomb's.</summary>
        public const float RadiusDivisor = 2f;

        /// <summary>The game bomb the early bomb takes its model, fuse and throw from.</summary>
        public static string Source = "BombLava";

        /// <summary>The game bomb whose explosion the early bomb uses.</summary>
        public static string Boom = "BombDynamite";

        /// <summary>Blast radius of the early bomb.</summary>
        public const float Radius = 2f;

        /// <summary>
        /// Game bombs the early bomb can be built from.
        /// </summary>
        public static readonly string[] Bases =
        {
            "BombLava",
            "BombDynamite",
            "BombOoze",
            "BombSmoke",
            "BombBile",
        };

        /// <summary>
        /// MemberwiseClone is protected on object, so it is reached through reflection; the copy it
        /// makes is shallow, so arrays and objects inside still point at the source's, which is why
        /// icons and the attack are copied again later.
        /// </summary>
        private static readonly MethodInfo copy =
            typeof(object).GetMethod("MemberwiseClone",
                BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Null until Build succeeds; Ensure rebuilds when this is null or builtFrom no longer
        /// equals Source.
        /// </summary>
        private static GameObject bomb;

        /// <summary>Parking place for the bomb and its projectile.</summary>
        private static Transform shelf;

        /// <summary>What <see cref="bomb"/> was built from.</summary>
        private static string builtFrom;

        /// <summary>The early bomb hurts like the starter fireball.</summary>
        public static HitData.DamageTypes Damage()
        {
            return StarterStaves.FireballDamage(false);
        }

        /// <summary>An inactive holder that survives scene loads.</summary>
        private static Transform Shelf()
        {
            // Created once. Because the holder is inactive, clones parked under it stay inactive
            // in the hierarchy even after SetActive(true) on themselves, and DontDestroyOnLoad
            // keeps them across scene changes.
            if (shelf != null) return shelf;
            var holder = new GameObject("PT_BombShelf");
            holder.SetActive(false);
            Object.DontDestroyOnLoad(holder);
            return shelf = holder.transform;
        }

        /// <summary>
        /// Swaps the explosion for another bomb's and rebuilds the item.
        /// </summary>
        public static string RebuildBoom(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "whose explosion to use?";
            }

            Boom = source;
            // Source has not changed, so Ensure would not rebuild on its own; destroying the clone
            // and clearing builtFrom is what forces a new build with the new Boom.
            if (bomb != null) { Object.DestroyImmediate(bomb); bomb = null; builtFrom = null; }
            // When ObjectDB.instance is null, Ensure returns at once, bomb stays null and the
            // failure message is returned.
            Ensure(ObjectDB.instance, ZNetScene.instance);
            return bomb == null
                ? "no such bomb: " + Boom
                : "early bomb booms like " + Boom;
        }

        /// <summary>
        /// Points the early bomb at another game bomb and rebuilds it.
        /// </summary>
        public static string Rebuild(string source)
        {
            if (string.IsNullOrEmpty(source))
            {
                return "which bomb to use as the base? " + string.Join(", ", Bases);
            }

            Source = source;
            // Clearing bomb makes Ensure rebuild even if the same Source is given again.
            if (bomb != null) { Object.DestroyImmediate(bomb); bomb = null; builtFrom = null; }
            Ensure(ObjectDB.instance, ZNetScene.instance);
            return bomb == null
                ? "no such bomb: " + Source
                : "early bomb built from " + Source;
        }

        /// <summary>
        /// Builds the item if needed and registers it and its recipe.
        /// Called from the ObjectDB and ZNetScene hooks.
        /// </summary>
        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                if (db == null) return;
                // Building is skipped when the clone is current, but item registration and
                // AddRecipe still run on every call; AddRecipe returns early when a recipe for the
                // item already exists.
                if (bomb == null || builtFrom != Source) Build(db, scene);
                if (bomb == null) return;

                Content.Item(bomb);
                AddRecipe(db, scene);
            }
            catch (System.Exception e)
            {
                // Exceptions are logged and not rethrown, so a failed build does not break the
                // game's Awake or CopyOtherDB that called this.
                Plugin.Log?.LogError("Early bomb: " + e);
            }
        }

        private static void Build(ObjectDB db, ZNetScene scene)
        {
            // The scene's prefab table is tried first, then ObjectDB's items, so a build can
            // succeed from either hook order.
            var source = scene != null ? scene.GetPrefab(Source) : null;
            if (source == null) source = db.GetItemPrefab(Source);
            if (source?.GetComponent<ItemDrop>() == null)
            {
                // The warning is only logged once a scene exists, so an ObjectDB call made before
                // ZNetScene is ready fails quietly and a later hook retries.
                if (scene != null) Plugin.Log?.LogWarning("Early bomb: the game has no bomb " + Source);
                return;
            }

            var go = Object.Instantiate(source, Shelf());
            go.SetActive(false); // the prefab stays an ingredient, not a thing in the world
            go.name = Id;

            var drop = go.GetComponent<ItemDrop>();
            // The item's data lives on the instance; the shared data under
            // it lives on the prefab and would rename the original.
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // Pointing the drop prefab at the clone is what lets Ours recognise items made from
            // it.
            drop.m_itemData.m_dropPrefab = go;

            var shared = drop.m_itemData.m_shared;
            // The icon array is copied so the clone owns its array; the sprites themselves are
            // still the source's.
            shared.m_icons = (Sprite[])shared.m_icons.Clone();
            shared.m_name = L.Id("ui.starter-bomb.ember-bomb", "Ember Bomb");
            shared.m_description = L.Id("ui.starter-bomb.a-clay-pot-of-resin",
                "A clay pot of resin and embers. Bursts into fire where it lands; the blast " +
                "is small enough to throw from behind a shield. Scales with bomb, fire and " +
                "throwing bonuses.");
            shared.m_damages = Damage();
            // Zero per-level damage and a maximum quality of 1 leave nothing to upgrade.
            shared.m_damagesPerLevel = default;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.5f;
            // The stack is never lowered: a source stack of 50 stays 50, a stack of 5 becomes 10.
            shared.m_maxStackSize = Mathf.Max(10, shared.m_maxStackSize);

            // Runs before activation and before bomb is assigned, so the swapped attack is already
            // part of the item when it is registered.
            Thunder(go, shared, scene, db);

            go.SetActive(true);
            bomb = go;
            builtFrom = Source;

            WeaponAffixes.Register(Id, WeaponKind.Bombs);

            Plugin.Log?.LogInfo($"Early bomb built from {Source}: fire {shared.m_damages.m_fire}, " +
                $"blunt {shared.m_damages.m_blunt}, blast radius half the vanilla one");
        }

        /// <summary>
        /// Gives the thrown copy the explosion of <see cref="Boom"/> instead
        /// of the base's, through a cloned projectile.
        /// </summary>
        private static void Thunder(GameObject item, ItemDrop.ItemData.SharedData shared,
            ZNetScene scene, ObjectDB db)
        {
            // With Boom empty or equal to Source there is nothing to borrow and the base's own
            // projectile stays.
            if (string.IsNullOrEmpty(Boom) || Boom == Source) return;

            var boom = scene != null ? scene.GetPrefab(Boom) : null;
            if (boom == null) boom = db != null ? db.GetItemPrefab(Boom) : null;
            // Any missing link in this chain yields null, which ends in the warning below.
            var throwable = boom?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile;
            var fire = throwable?.GetComponent<Projectile>()?.m_spawnOnHit;

            var projectile = shared?.m_attack?.m_attackProjectile;
            if (fire == null || projectile == null)
            {
                Plugin.Log?.LogWarning("Early bomb: " + Boom + " has no explosion - booms as before");
                return;
            }

            // The base's projectile is cloned and only its on-hit spawn is replaced, so flight and
            // model come from Source and only the explosion from Boom.
            var go = Object.Instantiate(projectile, Shelf());
            go.SetActive(false); // an ingredient, not a thing in the world
            go.name = "PT_BombEmber_Projectile";

            var proj = go.GetComponent<Projectile>();
            if (proj != null) proj.m_spawnOnHit = fire;

            go.SetActive(true);
            Register(scene, go);

            // After the shallow SharedData copy, m_attack is still the source's object; cloning it
            // first keeps the vanilla bomb's throw unchanged.
            var attack = shared.m_attack.Clone();
            attack.m_attackProjectile = go;
            shared.m_attack = attack;
        }

        /// <summary>
        /// Registers a prefab so the game knows it.
        /// </summary>
        private static void Register(ZNetScene scene, GameObject go)
        {
            Content.Prefab(go);
        }

        private static void AddRecipe(ObjectDB db, ZNetScene scene)
        {
            var item = bomb.GetComponent<ItemDrop>();
            // Guards against adding a second recipe when the hooks run several times.
            foreach (var known in db.m_recipes)
                if (known.m_item == item) return;

            // Crafted at the workbench.
            var station = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
            // Falls back to any known recipe whose station is named "$piece_workbench"; if neither
            // finds one, no recipe is added now and a later Ensure call tries again.
            if (station == null)
                foreach (var known in db.m_recipes)
                    if (known.m_craftingStation != null
                        && known.m_craftingStation.m_name == "$piece_workbench")
                    { station = known.m_craftingStation; break; }
            if (station == null) return;

            (string, int)[] cost =
            {
                ("Wood", 5),
                ("Resin", 3),
                ("Flint", 2),
            };

            var resources = new Piece.Requirement[cost.Length];
            for (int i = 0; i < cost.Length; i++)
            {
                var res = db.GetItemPrefab(cost[i].Item1)?.GetComponent<ItemDrop>();
                // A missing ingredient abandons the whole recipe rather than adding one with fewer
                // requirements.
                if (res == null) return;
                resources[i] = new Piece.Requirement
                {
                    m_resItem = res, m_amount = cost[i].Item2, m_amountPerLevel = 0,
                };
            }

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "PT_BombEmber_Recipe";
            recipe.m_item = item;
            // One craft spends 5 Wood, 3 Resin and 2 Flint and yields 3 bombs.
            recipe.m_amount = 3; // one craft makes three
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = null;
            recipe.m_minStationLevel = 1;
            recipe.m_resources = resources;

            Content.Recipe(recipe);
        }

        public static bool Ours(ItemDrop.ItemData item)
        {
            // Matching is by drop prefab name only, so any item whose drop prefab is named Id
            // counts.
            return item?.m_dropPrefab != null && item.m_dropPrefab.name == Id;
        }

        /// <summary>
        /// Whether an early bomb uses another bomb's explosion.
        /// </summary>
        public static bool BorrowsBlast(ItemDrop.ItemData item)
        {
            // Read from the current Boom and Source fields rather than from what the item was
            // built with.
            return Ours(item) && !string.IsNullOrEmpty(Boom) && Boom != Source;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake
        {
            private static void Postfix(ObjectDB __instance)
            {
                // ObjectDB may wake before ZNetScene exists, so Build then relies on ObjectDB's
                // own prefabs.
                Ensure(__instance, ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy
        {
            private static void Postfix(ObjectDB __instance)
            {
                // Runs after the game copies another ObjectDB, so the item and recipe are
                // registered on the new database too.
                Ensure(__instance, ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                // Covers the order where the scene wakes after ObjectDB.
                Ensure(ObjectDB.instance, __instance);
            }
        }

        /// <summary>
        /// Shrinks the early bomb's blast to <see cref="Radius"/>, spares the
        /// thrower and sets its damage.
        /// </summary>
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Setup))]
        private static class Aoe_Radius
        {
            private static void Postfix(Aoe __instance, ItemDrop.ItemData item)
            {
                // The item passed to Setup is what identifies the explosion as the early bomb's.
                if (__instance == null || !Ours(item)) return;

                // Only a positive radius is replaced, so a source radius of 6 becomes 2 while a
                // radius of 0 stays 0.
                if (__instance.m_radius > 0f) __instance.m_radius = Radius;

                // The thrower is not hurt by their own bomb.
                __instance.m_damageSelf = 0f;

                // Without attack settings the explosion would keep the
                // copied bomb's damage.
                if (!__instance.m_useAttackSettings) __instance.m_damage = Damage();
            }
        }
    }
}
