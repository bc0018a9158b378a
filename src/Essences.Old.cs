/*
 * Builds craftable bottle items from the frost and tar bomb items. A thrown bottle releases a
 * tamed copy of the bomb's on-hit creature instead of the plain cloud. Ensure runs from the
 * ObjectDB and ZNetScene patches at the end, builds each bottle (again once a scene offers the
 * bomb), registers the item and adds a cauldron recipe. Build clones the bomb item and Living
 * clones its projectile and creature, with every template kept inactive under one persistent
 * shelf. Uncorked, carried by each spawned copy, sets its health, damage and lifetime from the
 * bottle and potion power, then removes it when the time is up.
 */
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Bottled blobs. An essence is a cloud like the frost or tar bomb, but it
    /// holds its shape: what it strikes joins for a while, and what is at hand
    /// restores its strength now.
    /// </summary>
    public static class Essences
    {
        /// <summary>
        /// Holds static data plus what was built from it: Made is the item template, Ally the
        /// creature template, and BuiltFrom is the scene prefab Made came from, or null.
        /// </summary>
        sealed class Bottle
        {
            public string Id;
            public string Name;
            public string About;
            public string Source;
            /// <summary>
            /// These are base values that Uncorked scales by potion power. Station is the minimum
            /// cauldron level and Amount the count made per craft.
            /// </summary>
            public float Health, Damage, Seconds;
            public StarterStaves.Element Kind;
            public int Station, Amount;
            public (string, int)[] Cost;
            public GameObject Made, Ally;
            public string BuiltFrom;
        }

        readonly static Bottle[] bottles =
        {
            new Bottle
            {
                Id = "PT_EssenceRime", Source = "BombBlob_Frost", Station = 2, Amount = 2,
                Name = "Rime in a Bottle",
                About = "A frost blob bottled alive. Uncorked where it lands, it takes "
                    + "your side for a minute: it holds what comes at you and chills "
                    + "what it touches. Brewed, not built - the strength of your "
                    + "potions is its strength.",
                Health = 225, Damage = 37, Seconds = 60, Kind = StarterStaves.Element.Frost,
                Cost = new[] { ("FreezeGland", 2), ("Crystal", 1), ("Honey", 5), ("Thistle", 2) }
            },
            new Bottle
            {
                Id = "PT_EssenceTar", Source = "BombBlob_Tar", Station = 3, Amount = 2,
                Name = "Tar in a Bottle",
                About = "A tar blob bottled alive. Heavy, slow and hard to put down, "
                    + "and everything it touches comes away sticky. The strength of "
                    + "your potions is its strength.",
                Health = 285, Damage = 47, Seconds = 60, Kind = StarterStaves.Element.Poison,
                Cost = new[] { ("Tar", 6), ("Guck", 4), ("Honey", 5), ("Thistle", 2) }
            }
        };

        /// <summary>
        /// An ordinal map from item id to bottle, filled by the static constructor, so that
        /// Uncorked can find its bottle's stats.
        /// </summary>
        readonly static System.Collections.Generic.Dictionary<string, Bottle> byId =
            new System.Collections.Generic.Dictionary<string, Bottle>(System.StringComparer.Ordinal);
        static Transform shelf;
        /// <summary>
        /// A reflection handle to object.MemberwiseClone, used to shallow-copy SharedData.
        /// </summary>
        readonly static System.Reflection.MethodInfo copy = typeof(object).GetMethod("MemberwiseClone",
            System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);

        static Essences()
        {
            foreach (var bottle in bottles) byId[bottle.Id] = bottle;
        }

        static Transform Shelf()
        {
            if (shelf != null) return shelf;
            // The holder is inactive and kept across scene loads, so clones parked under it stay
            // dormant templates whose components do not run.
            var holder = new GameObject("PT_EssenceShelf");
            holder.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(holder);
            return shelf = holder.transform;
        }

        /// <summary>
        /// Once on the first world, then again on every connection - a client's
        /// catalogue is replaced by whatever the server sent.
        /// </summary>
        static void Ensure(ObjectDB db, ZNetScene scene)
        {
            if (db == null) return;
            foreach (var bottle in bottles)
            {
                // Each bottle fails on its own: an exception is logged and the other bottles are
                // still processed.
                try
                {
                    // A bottle is built when nothing is made yet, or when a scene exists but Made
                    // was built without one (BuiltFrom null). After a scene build, BuiltFrom
                    // equals Source, and later calls only re-register the item and recipe.
                    if (bottle.Made == null || (scene != null && bottle.BuiltFrom != bottle.Source)) Build(bottle, db, scene);
                    if (bottle.Made == null) continue;
                    Content.Item(bottle.Made);
                    AddRecipe(bottle, db, scene);
                }
                catch (System.Exception e)
                {
                    Plugin.Log?.LogError("Сущности в бутылке, " + bottle.Id + ": " + e);
                }
            }
        }

        static void Build(Bottle b, ObjectDB db, ZNetScene scene)
        {
            // A client fetches the bomb from the server's world: the scene's
            // prefab is the one the projectile points at. Only a standalone
            // catalogue borrows from wherever the item itself lives.
            var source = scene != null ? scene.GetPrefab(b.Source) : null;
            if (source == null) source = db.GetItemPrefab(b.Source);
            // With no ItemDrop there is nothing to bottle. The warning appears only when a scene
            // exists, so an early catalogue without the bomb stays quiet.
            if (source?.GetComponent<ItemDrop>() == null)
            {
                if (scene != null) Plugin.Log?.LogWarning("Сущность " + b.Id + ": в игре нет " + b.Source);
                return;
            }
            // The clone is parented under the inactive shelf and switched off before the edits, so
            // it is a template and not a live item.
            var go = UnityEngine.Object.Instantiate(source, Shelf());
            go.SetActive(false);
            go.name = b.Id;
            var item = go.GetComponent<ItemDrop>();
            item.m_itemData = item.m_itemData.Clone();
            // Copying the item data and then its shared data keeps the edits below off the bomb's
            // own shared data. The copy is shallow, so nested objects stay shared until they are
            // replaced.
            item.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(item.m_itemData.m_shared, null);
            // Dropping a bottle spawns this template, not the bomb.
            item.m_itemData.m_dropPrefab = go;
            var shared = item.m_itemData.m_shared;
            // The shallow copy still shares the source's icon array; this gives the bottle its own
            // array.
            shared.m_icons = (Sprite[])shared.m_icons.Clone();
            shared.m_name = L.Id("ui.essence." + b.Id + ".name", b.Name);
            shared.m_description = L.Id("ui.essence." + b.Id + ".about", b.About);
            shared.m_damages = new HitData.DamageTypes { m_blunt = 5 };
            shared.m_damagesPerLevel = default;
            shared.m_maxQuality = 1;
            shared.m_weight = 0.5f;
            // A stack holds at least 10, or more if the bomb already allows it.
            shared.m_maxStackSize = Mathf.Max(10, shared.m_maxStackSize);
            Living(b, scene, shared);
            // The template is now active on its own but stays inactive in the hierarchy under the
            // shelf.
            go.SetActive(true);
            b.Made = go;
            b.BuiltFrom = scene != null ? b.Source : null;
            WeaponAffixes.RegisterNotWeapon(b.Id);
            Plugin.Log?.LogInfo("Сущность " + b.Id + " собрана из " + b.Source + ": здоровье "
                + b.Health.ToString("0") + ", удар " + b.Damage.ToString("0")
                + ", живёт " + b.Seconds.ToString("0") + " с, котёл " + b.Station);
        }

        /// <summary>
        /// Hang the trick off the bomb's own clone of it. The same Projectile
        /// prefab is the enemy's lobbed one, and its blob is the enemy's too:
        /// an enemy's blob must stay a cloud, as it is.
        /// </summary>
        static void Living(Bottle b, ZNetScene scene, ItemDrop.ItemData.SharedData shared)
        {
            var flying = shared?.m_attack?.m_attackProjectile;
            var projectile = flying != null ? flying.GetComponent<Projectile>() : null;
            var cloud = projectile != null ? projectile.m_spawnOnHit : null;
            // The projectile must spawn on hit something with a Character. Otherwise the item
            // keeps the bomb's attack and throws the ordinary cloud.
            if (cloud == null || cloud.GetComponent<Character>() == null)
            {
                Plugin.Log?.LogWarning("Сущность " + b.Id + ": в снаряде нет живого - выпускать нечего");
                return;
            }
            // The ally is made once per bottle and reused when Build runs again; only the
            // projectile and the attack are cloned anew.
            if (b.Ally == null)
            {
                var ally = UnityEngine.Object.Instantiate(cloud, Shelf());
                ally.name = b.Id + "_Ally";
                var ch = ally.GetComponent<Character>();
                if (ch != null) ch.m_health = b.Health;
                var sown = ally.AddComponent<StarterStaves.Sown>();
                sown.Damage = b.Damage;
                sown.Kind = b.Kind;
                Minions.Tag(ally);
                // Uncorked on the template is copied into every spawned ally and applies the
                // bottle's stats at spawn.
                ally.AddComponent<Uncorked>().Bottle = b.Id;
                b.Ally = ally;
                Plugin.Log?.LogInfo("Сущность " + b.Id + ": союзник " + cloud.name + " -> " + ally.name);
            }
            BombLadder.Register(scene, b.Ally);
            var fired = UnityEngine.Object.Instantiate(flying, Shelf());
            fired.SetActive(false);
            fired.name = b.Id + "_Projectile";
            var flyer = fired.GetComponent<Projectile>();
            // Only the clone's spawnOnHit changes, so the original projectile still releases the
            // plain cloud.
            if (flyer != null) flyer.m_spawnOnHit = b.Ally;
            fired.SetActive(true);
            BombLadder.Register(scene, fired);
            // The attack is cloned because the shallow SharedData copy still points at the bomb's
            // attack; setting the projectile on that attack would change the bomb too.
            var attack = shared.m_attack.Clone();
            attack.m_attackProjectile = fired;
            shared.m_attack = attack;
        }

        static void AddRecipe(Bottle b, ObjectDB db, ZNetScene scene)
        {
            var item = b.Made.GetComponent<ItemDrop>();
            // An existing recipe for this exact ItemDrop ends the call, so repeated Ensure calls
            // do not stack recipes for the same built item.
            foreach (var recipe in db.m_recipes) if (recipe.m_item == item) return;
            var station = scene?.GetPrefab("piece_cauldron")?.GetComponent<CraftingStation>();
            // Without the scene's cauldron prefab, the station is taken from any loaded recipe
            // that already uses a station named $piece_cauldron.
            if (station == null)
            {
                foreach (var recipe in db.m_recipes)
                    if (recipe.m_craftingStation != null && recipe.m_craftingStation.m_name == "$piece_cauldron")
                    { station = recipe.m_craftingStation; break; }
            }
            if (station == null)
            {
                if (scene != null) Plugin.Log?.LogWarning("Сущность " + b.Id + ": не нашёлся котёл");
                return;
            }
            // Requirements follow Cost order. The amount per level is 0 because the item has only
            // one quality level.
            var cost = new Piece.Requirement[b.Cost.Length];
            for (int i = 0; i < b.Cost.Length; i++)
            {
                var material = db.GetItemPrefab(b.Cost[i].Item1)?.GetComponent<ItemDrop>();
                if (material == null)
                {
                    if (scene != null)
                        Plugin.Log?.LogWarning("Сущность " + b.Id + ": нет материала " + b.Cost[i].Item1 + " - рецепта не будет");
                    // One unknown material cancels the whole recipe instead of making it cheaper.
                    return;
                }
                cost[i] = new Piece.Requirement { m_resItem = material, m_amount = b.Cost[i].Item2, m_amountPerLevel = 0 };
            }
            var recipe_ = ScriptableObject.CreateInstance<Recipe>();
            recipe_.name = b.Id + "_Recipe";
            recipe_.m_item = item;
            recipe_.m_amount = b.Amount;
            recipe_.m_enabled = true;
            recipe_.m_craftingStation = station;
            recipe_.m_repairStation = null;
            // Rime needs a level 2 cauldron and Tar a level 3 one, and each craft yields 2.
            recipe_.m_minStationLevel = b.Station;
            recipe_.m_resources = cost;
            Content.Recipe(recipe_);
        }

        /// <summary>
        /// Ensure runs after ObjectDB.Awake, after CopyOtherDB and after ZNetScene.Awake, each time
        /// with whatever the other singleton holds then. A scene that arrives after the database
        /// therefore still triggers the scene-sourced rebuild.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class DB_Awake { static void Postfix(ObjectDB __instance) { Essences.Ensure(__instance, ZNetScene.instance); } }
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static class DB_Copy  { static void Postfix(ObjectDB __instance) { Essences.Ensure(__instance, ZNetScene.instance); } }
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Scene_Awake
        {
            static void Postfix(ZNetScene __instance) { Essences.Ensure(ObjectDB.instance, __instance); }
        }

        /// <summary>
        /// Gives a released blob its bottle's strength, scaled by potion power,
        /// tames it to the local player and removes it when its time is up.
        /// </summary>
        class Uncorked : MonoBehaviour
        {
            /// <summary>
            /// The bottle id set on the ally template, looked up in byId at Start.
            /// </summary>
            public string Bottle;
            float until;

            void Start()
            {
                var cloud = GetComponent<Character>();
                var nview = cloud != null ? cloud.m_nview : null;
                // Only the network owner applies the stats. If the view is invalid or ownership
                // cannot be claimed, only a 60-second timer is set.
                if (nview == null || !nview.IsValid()) { until = Time.time + 60; return; }
                if (!nview.IsOwner()) nview.ClaimOwnership();
                if (!nview.IsOwner()) { until = Time.time + 60; return; }
                Bottle kind = byId.TryGetValue(Bottle ?? "", out var found) ? found : null;
                float boost = Mathf.Max(0, Progress.Current?.Stats?.Get(Stat.PotionPowerPct) ?? 0);
                // A potion power of 0.2 gives Rime 225 × 1.2 = 270 health, 44.4 damage and 72
                // seconds, while a negative stat counts as 0. An unknown id keeps the current max
                // health and a base of 60 seconds.
                float health = (kind != null ? kind.Health : cloud.GetMaxHealth()) * (1 + boost);
                cloud.SetMaxHealth(health);
                cloud.SetHealth(cloud.GetMaxHealth());
                var sown = GetComponent<StarterStaves.Sown>();
                if (sown != null && kind != null) sown.Damage = kind.Damage * (1 + boost);
                until = Time.time + (kind != null ? kind.Seconds : 60) * (1 + boost);
                // The ally is tamed and, when it has a MonsterAI, follows this client's local
                // player.
                cloud.SetTamed(true);
                var ai = cloud.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    ai.MakeTame();
                    var player = Player.m_localPlayer;
                    if (player != null) ai.SetFollowTarget(player.gameObject);
                }
                if (boost > 0)
                    Plugin.Log?.LogInfo("Сущность " + Bottle + ": сила зелий +" + (boost * 100).ToString("0")
                        + "% - здоровье " + health.ToString("0"));
            }

            void Update()
            {
                if (Time.time < until) return;
                // The component disables itself first so the check runs once. A non-owner just
                // stops and leaves removal to the owner.
                enabled = false;
                var cloud = GetComponent<Character>();
                var nview = cloud != null ? cloud.m_nview : null;
                if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
                ZNetScene.instance?.Destroy(gameObject);
            }
        }
    }
}
