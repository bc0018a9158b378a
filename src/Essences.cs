/*
 * Makes two cauldron-brewed items by copying existing bomb prefabs, renaming the copies and giving
 * each its own shared item data and projectile, so the projectile releases a tamed copy of the
 * bomb's creature instead of a hostile one. Three hooks, on database load, database copy and scene
 * load, all call Ensure, and repeat calls do no extra work. Ensure rebuilds a bottle only when it
 * is missing or its source changed, and adds a cauldron recipe only when none exists for it. Built
 * prefabs sit under one inactive, persistent shelf object. When a released creature wakes,
 * Uncorked scales its health, hit and lifetime by the current potion power, tames it, makes it
 * follow the local player, and has the owner remove it when time runs out.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using static PassiveTree.StarterStaves;
using UnityEngine;

namespace PassiveTree
{
    // The cauldron's first liquids. Bombs already throw creatures at a thing, and these two are that same
    // creature bottled: a copy of the bomb whose projectile releases a tamed ally instead of a foe.
    public static class Essences
    {
        /// <summary>
        /// One essence's fixed definition, plus the built state (Made, Ally, BuiltFrom) that later
        /// hook passes reuse instead of rebuilding.
        /// </summary>
        sealed class Bottle
        {
            public string Id, Name, About, Source;
            // The creature is the bomb's own, with the health and hit written here; potion power scales
            // them when it is released.
            public float Health, Damage, Seconds;
            public Element Kind;               // what it is bottled with
            /// <summary>
            /// Station becomes the recipe's minimum cauldron level and Amount how many bottles one
            /// brew yields.
            /// </summary>
            public int Station, Amount;
            /// <summary>
            /// Pairs of material prefab name and count; if any name is not found in the database,
            /// that bottle gets no recipe at all.
            /// </summary>
            public (string, int)[] Cost;
            /// <summary>
            /// Made is the renamed item prefab and Ally the tamed creature prefab, both parked on
            /// the shelf.
            /// </summary>
            public GameObject Made, Ally;
            /// <summary>
            /// The Source that Made was cloned from; Ensure rebuilds when it no longer matches
            /// Source.
            /// </summary>
            public string BuiltFrom;
        }

        static readonly Bottle[] bottles =
        {
            new Bottle { Id = "PT_EssenceRime", Source = "BombBlob_Frost",
                Station = 2, Amount = 2,
                Name = "Rime in a Bottle",
                About = "A frost blob bottled alive. Uncorked where it lands, it takes your side for a minute: it holds what comes at you and chills what it touches. Brewed, not built - the strength of your potions is its strength.",
                Health = 225, Damage = 37, Seconds = 60, Kind = Element.Frost,
                Cost = new[] { ("FreezeGland", 2), ("Crystal", 1), ("Honey", 5), ("Thistle", 2) } },
            new Bottle { Id = "PT_EssenceTar", Source = "BombBlob_Tar",
                Station = 3, Amount = 2,
                Name = "Tar in a Bottle",
                About = "A tar blob bottled alive. Heavy, slow and hard to put down, and everything it touches comes away sticky. The strength of your potions is its strength.",
                Health = 285, Damage = 47, Seconds = 60, Kind = Element.Poison,
                Cost = new[] { ("Tar", 6), ("Guck", 4), ("Honey", 5), ("Thistle", 2) } },
        };

        /// <summary>
        /// Lets an uncorked creature find its bottle from the id string it carries; filled once by
        /// the static constructor.
        /// </summary>
        static readonly Dictionary<string, Bottle> byId = new(StringComparer.Ordinal);
        static Transform shelf;

        static Essences()
        {
            foreach (var b in bottles)
                byId[b.Id] = b;
        }

        // The shared item data has no public copy; MemberwiseClone gives the shallow one.
        static readonly MethodInfo copy = typeof(object).GetMethod("MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Lazily creates the shelf. Clones placed under an inactive parent are inactive in the
        /// hierarchy, so they exist as templates without running in the world.
        /// </summary>
        static Transform Shelf()
        {
            if (shelf != null)
                return shelf;
            var parent = new GameObject("PT_EssenceShelf");
            parent.SetActive(false);
            // Kept across scene loads because Made and Ally are reused by later hook passes.
            UnityEngine.Object.DontDestroyOnLoad(parent);
            return shelf = parent.transform;
        }

        /// <summary>
        /// Reached from every hook with whatever database and scene exist at that moment, and
        /// either may be null. Each bottle is built at most once per source, and its recipe is
        /// added at most once.
        /// </summary>
        static void Ensure(ObjectDB db, ZNetScene scene)
        {
            if (db == null)
                return;
            foreach (var b in bottles)
                try
                {
                    if (b.Made == null || b.BuiltFrom != b.Source)
                        Build(b, db, scene);
                    if (b.Made != null)
                    {
                        Content.Item(b.Made);
                        AddRecipe(b, db, scene);
                    }
                }
                catch (Exception e)
                {
                    // Each bottle is guarded on its own, so a failure in one is logged and the
                    // other still builds.
                    Plugin.Log?.LogError($"Bottled essences, {b.Id}: {e}");
                }
        }

        static void Build(Bottle b, ObjectDB db, ZNetScene scene)
        {
            // The prefab's name is the thing that registers it, so this loads the game's own copy and
            // renames the duplicate - which then registers as ours.
            GameObject source = scene?.GetPrefab(b.Source) ?? db.GetItemPrefab(b.Source);
            // With no scene, the lookup only tried the database, so the failure stays quiet and a
            // later hook tries again.
            if (source?.GetComponent<ItemDrop>() == null)
            {
                if (scene != null)
                    Plugin.Log?.LogWarning($"Essence {b.Id}: the game has no {b.Source}");
                return;
            }

            var piece = UnityEngine.Object.Instantiate(source, Shelf());
            // Kept inactive while its data is rewritten, then switched on once it is complete.
            piece.SetActive(false);
            piece.name = b.Id;

            var drop = piece.GetComponent<ItemDrop>();
            drop.m_itemData = drop.m_itemData.Clone();   // the prefab's data is shared by every instance of it
            // The body - its animation, its effect, its weight - is shared between every ItemData that cloned
            // it. Without this the original bomb would throw the essence's projectile.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // Points drops of the new item back at the essence prefab rather than at the bomb.
            drop.m_itemData.m_dropPrefab = piece;
            var d = drop.m_itemData.m_shared;
            // Gives the essence its own icon array instead of the bomb's.
            d.m_icons = (Sprite[])d.m_icons.Clone();

            // Name and description go through localization ids, with the English text as the
            // fallback.
            d.m_name = L.Id($"ui.essence.{b.Id}.name", b.Name);
            d.m_description = L.Id($"ui.essence.{b.Id}.about", b.About);
            // A flat blunt 5 replaces the bomb's damage. With no per-level damage and a maximum
            // quality of 1, the bottle cannot be upgraded.
            d.m_damages = new HitData.DamageTypes { m_blunt = 5 };
            d.m_damagesPerLevel = default;
            d.m_maxQuality = 1;
            d.m_weight = 0.5f;
            // At least 10 per stack; a source with a larger stack size keeps it.
            d.m_maxStackSize = Mathf.Max(10, d.m_maxStackSize);

            Living(b, scene, d);

            piece.SetActive(true);
            b.Made = piece;
            // BuiltFrom is set only after a complete build, so a failed build is retried on the
            // next pass.
            b.BuiltFrom = b.Source;

            // A bottle is not a weapon: weapon affixes do not apply to it.
            WeaponAffixes.RegisterNotWeapon(b.Id);

            Plugin.Log?.LogInfo($"Essence {b.Id} built from {b.Source}: health {b.Health:0}, hit {b.Damage:0}, " +
                $"lives {b.Seconds:0} s, cauldron {b.Station}");
        }

        // Gives the bomb's creature a tamed copy, and the bottle a projectile of its own that releases it.
        static void Living(Bottle b, ZNetScene scene, ItemDrop.ItemData.SharedData shared)
        {
            // Follows attack, then projectile prefab, then Projectile, then its spawn-on-hit
            // object. If no creature is found, the bottle keeps the bomb's own attack and
            // projectile.
            var prefab = shared?.m_attack?.m_attackProjectile;
            var projectile = prefab?.GetComponent<Projectile>();
            var blob = projectile?.m_spawnOnHit;
            if (blob == null || blob.GetComponent<Character>() == null)
            {
                Plugin.Log?.LogWarning($"Essence {b.Id}: the projectile has nothing alive - nothing to release");
                return;
            }

            // The ally is made only once, so later rebuilds reuse the first tamed prefab and the
            // stats written into it.
            if (b.Ally == null)
            {
                var ally = UnityEngine.Object.Instantiate(blob, Shelf());
                ally.name = b.Id + "_Ally";

                var tame = ally.GetComponent<Character>();
                // Writes the bottle's base health into the creature's prefab. Uncorked later
                // scales it by potion power.
                if (tame != null)
                    tame.m_health = b.Health;
                // The bottle's hit and element are carried on the creature.
                var s = ally.AddComponent<Sown>();
                s.Damage = b.Damage;
                s.Kind = b.Kind;
                Minions.Tag(ally);
                ally.AddComponent<Uncorked>().Bottle = b.Id;   // awake, wears the tame, then runs out
                b.Ally = ally;

                Plugin.Log?.LogInfo($"Essence {b.Id}: ally {blob.name} -> {ally.name}");
            }

            BombLadder.Register(scene, b.Ally);

            // Each bomb a bottle makes carries its own copy of the projectile, which releases the ally rather
            // than the bomb's creature.
            var copy = UnityEngine.Object.Instantiate(prefab, Shelf());
            copy.SetActive(false);
            copy.name = b.Id + "_Projectile";
            var pc = copy.GetComponent<Projectile>();
            // If the copy has no Projectile component, it keeps releasing the bomb's creature.
            if (pc != null)
                pc.m_spawnOnHit = b.Ally;
            copy.SetActive(true);
            BombLadder.Register(scene, copy);

            // The shallow copy of SharedData still points at the bomb's Attack, so the attack is
            // cloned before it is changed. Otherwise the bomb itself would throw the essence's
            // projectile.
            var a = shared.m_attack.Clone();
            a.m_attackProjectile = copy;
            shared.m_attack = a;
        }

        static void AddRecipe(Bottle b, ObjectDB db, ZNetScene scene)
        {
            var drop = b.Made.GetComponent<ItemDrop>();
            // Ensure runs on every hook, so an existing recipe for this item ends the call here.
            foreach (var r in db.m_recipes)
                if (r.m_item == drop)
                    return;

            // Looks first for the cauldron prefab in the scene. Without a scene, it takes the
            // station from any existing recipe whose station is named "$piece_cauldron".
            var station = scene?.GetPrefab("piece_cauldron")?.GetComponent<CraftingStation>();
            if (station == null)
                foreach (var r in db.m_recipes)
                    if (r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_cauldron")
                    {
                        station = r.m_craftingStation;
                        break;
                    }
            if (station == null)
            {
                if (scene != null)
                    Plugin.Log?.LogWarning($"Essence {b.Id}: no cauldron found");
                return;
            }

            // Every material must resolve. A single unknown name drops the whole recipe, including
            // the partly filled requirements.
            var requirements = new Piece.Requirement[b.Cost.Length];
            for (var i = 0; i < b.Cost.Length; i++)
            {
                var item = db.GetItemPrefab(b.Cost[i].Item1)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    if (scene != null)
                        Plugin.Log?.LogWarning($"Essence {b.Id}: no material {b.Cost[i].Item1} - no recipe");
                    return;
                }
                requirements[i] = new Piece.Requirement
                {
                    m_resItem = item,
                    m_amount = b.Cost[i].Item2,
                    m_amountPerLevel = 0,
                };
            }

            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = b.Id + "_Recipe";
            recipe.m_item = drop;
            recipe.m_amount = b.Amount;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = null;
            recipe.m_minStationLevel = b.Station;
            recipe.m_resources = requirements;
            Content.Recipe(recipe);
        }

        /// <summary>
        /// Either the database or the scene can load first, so each hook passes along the other's
        /// current instance, which may still be null.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class DB_Awake { static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static class DB_Copy { static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Scene_Awake { static void Postfix(ZNetScene __instance) => Ensure(ObjectDB.instance, __instance); }

        // Alive, for a while, on this side. Uncorked where the bottle landed, it takes the player's part
        // and follows the player, and the timer runs out.
        class Uncorked : MonoBehaviour
        {
            /// <summary>
            /// The bottle id. It is set on the Ally prefab, so every spawned instance carries it.
            /// </summary>
            public string Bottle;
            /// <summary>
            /// The Time.time at which this creature expires.
            /// </summary>
            float until;

            void Start()
            {
                var c = GetComponent<Character>();
                var nv = c != null ? c.m_nview : null;
                // Without a valid network view it is neither scaled nor tamed; it only gets a 60 s
                // lifetime.
                if (nv == null || !nv.IsValid())
                {
                    until = Time.time + 60f;
                    return;
                }
                // Only the owner may write health and tame state, so ownership is claimed only when
                // no one holds it, and then checked again. A non-owner also falls back to 60 s.
                if (!nv.IsOwner() && !nv.GetZDO().HasOwner())
                    nv.ClaimOwnership();
                if (!nv.IsOwner())
                {
                    until = Time.time + 60f;
                    return;
                }

                // Read when it wakes, not when it was thrown: the potion power in effect on landing is the
                // one that counts.
                var bottle = byId.TryGetValue(Bottle ?? "", out var found) ? found : null;
                // Potion power is a fraction and is never below 0. For example, power 0.25 gives
                // Rime health 225 × 1.25 = 281.25, hit 37 × 1.25 = 46.25 and a lifetime of 60 ×
                // 1.25 = 75 s.
                var power = Mathf.Max(0f, Progress.Current?.Stats?.Get(Stat.PotionPowerPct) ?? 0f);
                // With no known bottle, the creature's current maximum health is scaled instead.
                var health = (bottle != null ? bottle.Health : c.GetMaxHealth()) * (1f + power);

                // The expiry is kept on the creature's ZDO, so a later wake of the same creature keeps
                // its health and remaining time.
                var zdo = nv.GetZDO();
                var now = ZNet.instance.GetTime().Ticks;
                var end = zdo.GetLong("PT_EssenceEnd", 0L);
                if (end == 0L)
                {
                    c.SetMaxHealth(health);
                    // Health is filled only after the new maximum is set, so it starts at full
                    // strength.
                    c.SetHealth(c.GetMaxHealth());
                }
                var doll = GetComponent<Sown>();
                if (doll != null && bottle != null)
                    doll.Damage = bottle.Damage * (1f + power);
                if (end == 0L)
                {
                    end = now + TimeSpan.FromSeconds((bottle != null ? bottle.Seconds : 60f) * (1f + power)).Ticks;
                    zdo.Set("PT_EssenceEnd", end);
                }
                until = Time.time + (float)TimeSpan.FromTicks(end - now).TotalSeconds;
                c.SetTamed(true);

                var ai = c.GetComponent<MonsterAI>();
                if (ai != null)
                {
                    // It is tamed on the owning machine and follows that machine's local player.
                    ai.MakeTame();
                    var p = Player.m_localPlayer;
                    if (p != null)
                        ai.SetFollowTarget(p.gameObject);
                }

                if (power > 0f)
                    Plugin.Log?.LogInfo($"Essence {Bottle}: potion power +{power * 100f:0}% - health {health:0}");
            }

            /// <summary>
            /// Once the time is up the component disables itself, so the check runs only once, even
            /// on a non-owner that cannot remove the creature.
            /// </summary>
            void Update()
            {
                if (Time.time < until)
                    return;
                enabled = false;
                var c = GetComponent<Character>();
                var nv = c != null ? c.m_nview : null;
                if (nv == null || !nv.IsValid() || !nv.IsOwner())
                    return;
                // The owner removes it through the network scene rather than a local Destroy.
                ZNetScene.instance?.Destroy(gameObject);
            }
        }
    }
}
