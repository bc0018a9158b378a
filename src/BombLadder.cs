/*
 * Adds a ladder of craftable bombs, each cloned from an existing game bomb prefab and retuned.
 * Harmony postfixes on ObjectDB and ZNetScene start-up call Ensure, which builds each rung's clone
 * under a hidden inactive shelf, hands it to Content and adds a workbench recipe. Build copies the
 * item data, sets name, text and damage, and through Thunder can swap in another bomb's explosion.
 * When an Aoe is set up for one of these items, the Setup postfix finds its rung by drop prefab
 * name and applies radius, damage and the tar, pull or armour-break behaviour carried by the
 * nested components.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace PassiveTree
{
    // Лестница бомб: каждая ступень - своя бомба, клонированная из игровой,
    // со своим уроном, взрывом, именем, описанием и рецептом у верстака.
    public static class BombLadder
    {
        /// <summary>
        /// Static description of one bomb plus its build state; after start-up only Made, BuiltFrom
        /// and, through Rebuild, Source are written.
        /// </summary>
        private sealed class Rung
        {
            public string Id;
            public string Name;
            public string About;
            public string Source;
            public string Boom;         // бомба, взрыв которой даём; null - свой
            public float Radius;
            public HitData.DamageTypes Blast;
            /// <summary>
            /// Bench is the minimum workbench level for the recipe, Amount the count one craft
            /// yields, Cost pairs of item prefab names and quantities.
            /// </summary>
            public int Bench;
            public int Amount;
            public (string, int)[] Cost;
            /// <summary>
            /// A positive ThornsShare makes the blast damage come from Spikes: ThornsBase plus that
            /// share of the owner's thorns.
            /// </summary>
            public float ThornsBase;
            public float ThornsShare;
            public float PullRange;     // притягивает: метры и секунда
            public float PullSeconds;
            public float BreakShare;    // ломает: доля и секунда
            public float BreakSeconds;
            public float TarSeconds;    // дегтярь: секунды
            /// <summary>
            /// Made is the built clone; BuiltFrom is the Source it came from, so Ensure rebuilds
            /// when Rebuild has changed Source.
            /// </summary>
            public GameObject Made;
            public string BuiltFrom;
        }

        /// <summary>
        /// Each Id also becomes the clone's GameObject name, which is how Of maps a thrown item
        /// back to its rung; Source, Boom and every Cost name are looked up as game prefab names.
        /// </summary>
        private static readonly Rung[] rungs =
        {
            new Rung {
                Id = "PT_BombSpikes", Name = "Spikepot", Source = "BombOoze",
                Radius = 2.5f, Bench = 2, Amount = 3,
                ThornsBase = 12f, ThornsShare = 0.5f,
                About = "A pot of bronze nails. The burst carries your own " +
                    "thorns: it deals 12 plus half of them, and follows " +
                    "whatever your thorns are made of - poisoned thorns burst " +
                    "as poison.",
                Blast = new HitData.DamageTypes { m_pierce = 12f },
                Cost = new[] { ("Wood", 6), ("BronzeNails", 10), ("Resin", 4) }
            },
            new Rung {
                Id = "PT_BombRime", Name = "Rime Flask", Source = "BombBlob_Frost",
                Boom = "BombSiege", Radius = 3f, Bench = 3, Amount = 3,
                About = "A flask of freeze glands. Bursts into cold: everything " +
                    "in the circle is chilled by the frost itself, so the fast " +
                    "stop being fast.",
                Blast = new HitData.DamageTypes { m_blunt = 12f, m_frost = 40f },
                Cost = new[] { ("FineWood", 4), ("FreezeGland", 2), ("Crystal", 1),
                    ("Resin", 4) }
            },
            new Rung {
                Id = "PT_BombTar", Name = "Tar Pot", Source = "BombBlob_Tar",
                Boom = "BombSiege", Radius = 3.5f, Bench = 4, Amount = 3,
                TarSeconds = 8f,
                About = "A pot of tar. Bursts heavy and leaves the ground sticky " +
                    "where it fell.",
                Blast = new HitData.DamageTypes { m_blunt = 62f },
                Cost = new[] { ("FineWood", 4), ("Tar", 6), ("Needle", 2),
                    ("Resin", 4) }
            },
            new Rung {
                Id = "PT_BombWeight", Name = "Gravity Clot", Source = "BombBile",
                Radius = 4f, Bench = 5, Amount = 3,
                PullRange = 8f, PullSeconds = 0.5f,
                About = "A clot of refined eitr. Bursts in lightning where it lands.",
                Blast = new HitData.DamageTypes { m_blunt = 22f, m_lightning = 50f },
                Cost = new[] { ("YggdrasilWood", 4), ("BlackCore", 1), ("Eitr", 2),
                    ("Sap", 2) }
            },
            new Rung {
                Id = "PT_BombCleave", Name = "Cleaving Charge", Source = "BombBile",
                Boom = "BombSiege", Radius = 4f, Bench = 5, Amount = 3,
                BreakShare = 0.40f, BreakSeconds = 10f,
                About = "Charred bone and flametal. Bursts into fire wide enough " +
                    "to catch a warband.",
                Blast = new HitData.DamageTypes { m_blunt = 26f, m_fire = 56f },
                Cost = new[] { ("Blackwood", 6), ("CharredBone", 4), ("ProustitePowder", 3),
                    ("FlametalNew", 1) }
            }
        };

        /// <summary>
        /// Filled once by the static constructor from rungs; with a duplicate Id the later rung
        /// would win.
        /// </summary>
        private static readonly Dictionary<string, Rung> byId =
            new Dictionary<string, Rung>(StringComparer.Ordinal);

        /// <summary>
        /// Inactive parent of every clone, created on first use by Shelf.
        /// </summary>
        private static Transform shelf;

        static BombLadder()
        {
            foreach (Rung r in rungs)
            {
                byId[r.Id] = r;
            }
        }

        private static Transform Shelf()
        {
            if (shelf != null)
            {
                return shelf;
            }
            // Instantiating under an inactive parent keeps a clone inactive in the hierarchy, so
            // it exists as a template without running as a live object; DontDestroyOnLoad keeps
            // the shelf across scene loads.
            GameObject go = new GameObject("PT_BombLadderShelf");
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return shelf = go.transform;
        }

        /// Бомба, взрыв которой взят у другой бомбы.
        public static bool BorrowsBlast(ItemDrop.ItemData item)
        {
            // Example: Rime Flask has Source BombBlob_Frost and Boom BombSiege, so it borrows;
            // Spikepot has no Boom, so it does not.
            Rung r = Of(item);
            return r != null && !string.IsNullOrEmpty(r.Boom)
                && r.Boom != r.Source;
        }

        /// Ступень, которой дан предмет бомбы.
        private static Rung Of(ItemDrop.ItemData item)
        {
            // A null item, a missing drop prefab, or a drop prefab whose name is no rung Id all
            // yield null.
            GameObject drop = item?.m_dropPrefab;
            if (drop == null || !byId.TryGetValue(drop.name, out Rung r))
            {
                return null;
            }
            return r;
        }

        /// <summary>
        /// Ensure runs from all three hooks because the item database and the scene can come up in
        /// either order; each call builds what it can with what is present.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake
        {
            private static void Postfix(ObjectDB __instance) =>
                Ensure(__instance, ZNetScene.instance);
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy
        {
            private static void Postfix(ObjectDB __instance) =>
                Ensure(__instance, ZNetScene.instance);
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake
        {
            private static void Postfix(ZNetScene __instance) =>
                Ensure(ObjectDB.instance, __instance);
        }

        /// Копия SharedData: клон не трогает прототип.
        private static readonly MethodInfo copy = typeof(object).GetMethod(
            "MemberwiseClone", BindingFlags.NonPublic | BindingFlags.Instance);

        /// <summary>
        /// Gives write access to Aoe's private status hash so Sticky can keep it in step with the
        /// status name.
        /// </summary>
        private static readonly AccessTools.FieldRef<Aoe, int> statusHash =
            AccessTools.FieldRefAccess<Aoe, int>("m_statusEffectHash");

        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            if (db == null)
            {
                return;
            }

            // A rung is rebuilt only when it has no clone or its Source changed, and AddRecipe
            // skips items that already have a recipe; each rung has its own try, so one failure
            // does not stop the rest.
            foreach (Rung r in rungs)
            {
                try
                {
                    if (r.Made == null || r.BuiltFrom != r.Source)
                    {
                        Build(r, db, scene);
                    }

                    if (r.Made == null)
                    {
                        continue;
                    }

                    Content.Item(r.Made);
                    AddRecipe(r, db, scene);
                }
                catch (Exception e)
                {
                    Plugin.Log?.LogError("Лестница бомб, " + r.Id + ": " + e);
                }
            }
        }

        /// Снаряд ступени получает взрыв чужой бомбы (Boom).
        private static void Thunder(Rung r, ObjectDB db, ZNetScene scene,
            ItemDrop.ItemData.SharedData shared)
        {
            // Only rungs whose Boom names a different bomb get a new blast.
            if (string.IsNullOrEmpty(r.Boom) || r.Boom == r.Source)
            {
                return;
            }

            // The chain runs Boom prefab, its ItemDrop, its attack projectile, then that
            // projectile's m_spawnOnHit; any broken link logs a warning and leaves the projectile
            // as cloned from Source.
            GameObject boom = scene != null ? scene.GetPrefab(r.Boom) : null;
            if (boom == null)
            {
                boom = db != null ? db.GetItemPrefab(r.Boom) : null;
            }

            GameObject boomShot = boom != null
                ? boom.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_attack?.m_attackProjectile
                : null;
            GameObject blast = boomShot != null
                ? boomShot.GetComponent<Projectile>()?.m_spawnOnHit
                : null;
            GameObject own = shared != null ? shared.m_attack?.m_attackProjectile : null;
            if (blast == null || own == null)
            {
                Plugin.Log?.LogWarning("Бомба " + r.Id + ": у " + r.Boom + " не нашлось взрыва");
                return;
            }

            // The rung gets its own projectile copy on the shelf, renamed after the rung, so the
            // source bomb's projectile keeps its own blast.
            GameObject shot = UnityEngine.Object.Instantiate(own, Shelf());
            shot.SetActive(false);
            shot.name = r.Id + "_Projectile";
            Projectile proj = shot.GetComponent<Projectile>();
            if (proj != null)
            {
                proj.m_spawnOnHit = blast;
                // Lifetime is capped at 8 seconds; a shorter original lifetime is kept.
                proj.m_ttl = Mathf.Min(proj.m_ttl, 8f);
            }
            shot.SetActive(true);
            Register(scene, shot);

            // The Attack is cloned before repointing because the shallow SharedData copy still
            // shares it with the source bomb.
            Attack attack = shared.m_attack.Clone();
            attack.m_attackProjectile = shot;
            shared.m_attack = attack;
        }

        internal static void Register(ZNetScene scene, GameObject go)
        {
            Content.Prefab(go);
        }

        private static void Build(Rung r, ObjectDB db, ZNetScene scene)
        {
            // The scene's prefab list is tried first, then the item database.
            GameObject source = scene != null ? scene.GetPrefab(r.Source) : null;
            if (source == null)
            {
                source = db.GetItemPrefab(r.Source);
            }

            if ((source != null ? source.GetComponent<ItemDrop>() : null) == null)
            {
                // The warning is logged only when a scene exists, so an early call with just the
                // database stays quiet and a later hook retries.
                if (scene != null)
                {
                    Plugin.Log?.LogWarning("Лестница бомб: в игре нет бомбы " + r.Source + " для " + r.Id);
                }
                return;
            }

            GameObject go = UnityEngine.Object.Instantiate(source, Shelf());
            go.SetActive(false);
            go.name = r.Id;

            ItemDrop drop = go.GetComponent<ItemDrop>();
            // The ItemData and its SharedData are both copied, so the edits below stay off the
            // source bomb.
            drop.m_itemData = drop.m_itemData.Clone();
            // MemberwiseClone is a shallow copy: arrays and objects inside SharedData are still
            // shared, which is why m_icons is copied below and Thunder clones m_attack.
            drop.m_itemData.m_shared =
                (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // Pointing the drop prefab at the clone is what lets Of identify this rung from any
            // item instance.
            drop.m_itemData.m_dropPrefab = go;

            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_icons = (Sprite[])shared.m_icons.Clone();
            shared.m_name = L.Id("ui.bomb." + r.Id + ".name", r.Name);
            shared.m_description = L.Id("ui.bomb." + r.Id + ".about", r.About);
            shared.m_damages = r.Blast;
            // Per-level damage is cleared and quality fixed at 1, so the item's damage is exactly
            // Blast; stacks hold at least 10.
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            shared.m_maxQuality = 1;
            shared.m_weight = 0.8f;
            shared.m_maxStackSize = Mathf.Max(10, shared.m_maxStackSize);
            // Thunder runs while the clone is still inactive and before it is marked as built.
            Thunder(r, db, scene, shared);

            go.SetActive(true);
            r.Made = go;
            // Recording the source here lets Ensure notice a later Source change.
            r.BuiltFrom = r.Source;
            WeaponAffixes.Register(r.Id, WeaponKind.Bombs);
            Plugin.Log?.LogInfo(string.Format("Бомба {0} собрана из {1}: радиус {2} м, верстак {3}",
                r.Id, r.Source, r.Radius, r.Bench));
        }

        private static void AddRecipe(Rung r, ObjectDB db, ZNetScene scene)
        {
            // An existing recipe for this item ends the call, so repeated Ensure calls add only
            // one.
            ItemDrop item = r.Made.GetComponent<ItemDrop>();
            foreach (Recipe known in db.m_recipes)
            {
                if (known.m_item == item)
                {
                    return;
                }
            }

            // The workbench comes from the scene prefab, or else from any known recipe whose
            // station is named $piece_workbench; without either, no recipe is added this time.
            CraftingStation bench = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
            if (bench == null)
            {
                foreach (Recipe known in db.m_recipes)
                {
                    if (known.m_craftingStation != null
                        && known.m_craftingStation.m_name == "$piece_workbench")
                    {
                        bench = known.m_craftingStation;
                        break;
                    }
                }
            }

            if (bench == null)
            {
                return;
            }

            Piece.Requirement[] needs = new Piece.Requirement[r.Cost.Length];
            for (int i = 0; i < r.Cost.Length; i++)
            {
                // One missing material abandons the whole recipe rather than adding a partial one.
                ItemDrop res = db.GetItemPrefab(r.Cost[i].Item1)?.GetComponent<ItemDrop>();
                if (res == null)
                {
                    if (scene != null)
                    {
                        Plugin.Log?.LogWarning("Бомба " + r.Id + ": в игре нет материала "
                            + r.Cost[i].Item1 + " - рецепта не будет");
                    }
                    return;
                }

                needs[i] = new Piece.Requirement
                {
                    m_resItem = res,
                    m_amount = r.Cost[i].Item2,
                    m_amountPerLevel = 0
                };
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = r.Id + "_Recipe";
            recipe.m_item = item;
            recipe.m_amount = r.Amount;
            recipe.m_enabled = true;
            recipe.m_craftingStation = bench;
            recipe.m_repairStation = null;
            // Example: Tar Pot has Bench 4 and Amount 3, so it needs a level 4 workbench and
            // yields 3 pots per craft.
            recipe.m_minStationLevel = r.Bench;
            recipe.m_resources = needs;
            Content.Recipe(recipe);
        }

        [HarmonyPatch(typeof(Aoe), "Setup")]
        private static class Aoe_Setup_Ladder
        {
            /// <summary>
            /// Runs after the game's own Setup, so the values set here override it.
            /// </summary>
            private static void Postfix(Aoe __instance, Character owner,
                ItemDrop.ItemData item)
            {
                if (__instance == null)
                {
                    return;
                }
                Rung r = Of(item);
                if (r == null)
                {
                    return;
                }
                // Radius is replaced only on areas that already have one; a zero radius stays
                // zero.
                if (__instance.m_radius > 0f)
                {
                    __instance.m_radius = r.Radius;
                }

                // The blast never damages its owner.
                __instance.m_damageSelf = 0f;

                if (r.TarSeconds > 0f)
                {
                    Sticky(__instance, r);
                }

                if (r.PullRange > 0f)
                {
                    Pull.Arm(__instance, r.PullRange, r.PullSeconds);
                }

                if (r.BreakShare > 0f)
                {
                    Breaking.Arm(__instance, r.BreakShare, r.BreakSeconds);
                }

                // When the area takes its damage from the attack, the damage is left as the game
                // set it; otherwise the rung's damage replaces it.
                if (__instance.m_useAttackSettings)
                {
                    return;
                }

                // Example for Spikepot with 30 thorns: 12 + 30 × 0.5 = 27, split into whatever
                // damage types Combat.Thorns.Fill chooses.
                __instance.m_damage = r.ThornsShare > 0f
                    ? Spikes(r, owner)
                    : r.Blast;
            }
        }

        /// <summary>
        /// Cached layer mask for Living; 0 means it has not been computed yet.
        /// </summary>
        private static int living;

        [HarmonyPatch(typeof(Aoe), "Initiate")]
        private static class Aoe_Initiate_Tar
        {
            private static void Postfix(Aoe __instance)
            {
                // After every Initiate a tar area's TarPatch strips its damage, so only the first
                // pass hurts.
                TarPatch tar = __instance != null
                    ? __instance.GetComponent<TarPatch>()
                    : null;
                if (tar != null)
                {
                    tar.AfterHit();
                }
            }
        }

        /// Облако дёгтя: статус Tared и долгая жизнь взрыва.
        private static void Sticky(Aoe aoe, Rung r)
        {
            // The name and the hash are set together since the hash field is written separately
            // through statusHash.
            aoe.m_statusEffect = "Tared";
            statusHash(aoe) = "Tared".GetStableHashCode();
            // Tar Pot keeps the area alive 8 seconds, applying every 1.5 seconds; an existing
            // TarPatch is rebound rather than duplicated.
            aoe.m_ttl = r.TarSeconds;
            aoe.m_hitInterval = 1.5f;
            (aoe.gameObject.GetComponent<TarPatch>()
                ?? aoe.gameObject.AddComponent<TarPatch>()).Bind(aoe);
        }

        /// <summary>
        /// Applies Corrosion.Break once to nearby enemies when the explosion goes off.
        /// </summary>
        private sealed class Breaking : MonoBehaviour
        {
            /// <summary>
            /// Shared 64-slot buffer: past 64 overlapping colliders, the rest go unseen.
            /// </summary>
            private static readonly Collider[] found = new Collider[64];

            public static void Arm(Aoe aoe, float share, float seconds)
            {
                if (aoe == null)
                {
                    return;
                }

                (aoe.gameObject.GetComponent<Breaking>()
                    ?? aoe.gameObject.AddComponent<Breaking>()).Set(aoe, share, seconds);
            }

            private float share, seconds, at;

            private void Set(Aoe aoe, float sh, float sec)
            {
                share = sh;
                seconds = sec;
                // Fires 0.05 seconds after the area's activation delay, which Pull may already
                // have lengthened.
                at = Time.time + Mathf.Max(0f, aoe.m_activationDelay) + 0.05f;
            }

            private void Update()
            {
                if (Time.time < at)
                {
                    return;
                }
                // Disabling first makes this one-shot even when the radius check below returns
                // early.
                enabled = false;

                Aoe aoe = GetComponent<Aoe>();
                float radius = aoe != null ? aoe.m_radius : 0f;
                if (radius <= 0f)
                {
                    return;
                }

                Vector3 center = transform.position;
                // The local count shadows the static buffer, hence the qualified Breaking.found
                // below.
                int found = Physics.OverlapSphereNonAlloc(center, radius,
                    Breaking.found, Living());
                for (int i = 0; i < found; i++)
                {
                    Character c = Breaking.found[i] != null
                        ? Breaking.found[i].GetComponentInParent<Character>()
                        : null;
                    if (c == null || c.IsPlayer() || c.IsTamed() || c.IsDead())
                    {
                        continue;
                    }

                    // AreaReach.Reaches decides whether the target counts as reached from the
                    // centre; Cleaving Charge passes 0.40 and 10 seconds.
                    if (AreaReach.Reaches(center, c, transform))
                    {
                        Corrosion.Break(c, share, seconds);
                    }
                }
            }
        }

        /// <summary>
        /// Drags nearby enemies toward the bomb for a short window before its blast.
        /// </summary>
        private sealed class Pull : MonoBehaviour
        {
            private static readonly Collider[] found = new Collider[64];
            private float range;
            private float until;

            public static void Arm(Aoe aoe, float range, float seconds)
            {
                if (aoe == null)
                {
                    return;
                }

                // Взрыв ждёт, пока тянет.
                aoe.m_activationDelay =
                    Mathf.Max(aoe.m_activationDelay, seconds);
                // The timer restarts from the raised delay; Gravity Clot passes 0.5 seconds, so a
                // shorter delay becomes 0.5.
                aoe.m_activationTimer = aoe.m_activationDelay;

                PassiveTree.BombLadder.Pull p = aoe.gameObject.GetComponent<PassiveTree.BombLadder.Pull>()
                    ?? aoe.gameObject.AddComponent<PassiveTree.BombLadder.Pull>();
                p.range = range;
                p.until = Time.time + seconds;
            }

            private void FixedUpdate()
            {
                // Once the window ends the component switches itself off for good.
                if (Time.time >= until)
                {
                    enabled = false;
                    return;
                }

                Vector3 at = transform.position;
                int found = Physics.OverlapSphereNonAlloc(at, range, Pull.found,
                    BombLadder.Living());
                for (int i = 0; i < found; i++)
                {
                    Character c = Pull.found[i] != null
                        ? Pull.found[i].GetComponentInParent<Character>()
                        : null;
                    // Bosses are skipped here as well, unlike in Breaking.
                    if (c == null || c.IsPlayer() || c.IsTamed()
                        || c.IsDead() || c.IsBoss())
                    {
                        continue;
                    }

                    Rigidbody body = c.GetComponent<Rigidbody>();
                    if (body == null)
                    {
                        continue;
                    }

                    // A pull is applied only on the owning peer; a remote
                    // owner is claimed first.
                    ZNetView nv = c.m_nview;
                    if (nv != null && nv.IsValid() && !nv.IsOwner())
                    {
                        nv.ClaimOwnership();
                    }

                    if (nv != null && nv.IsValid() && !nv.IsOwner())
                    {
                        continue;
                    }

                    // Only horizontal distance counts; a target within 0.8 m of the centre is no
                    // longer moved.
                    Vector3 d = at - c.transform.position;
                    d.y = 0f;
                    if (d.magnitude < 0.8f)
                    {
                        continue;
                    }

                    // Horizontal velocity is set, not added, to 7 m/s toward the centre on each
                    // physics step, while the current vertical speed is kept.
                    body.velocity =
                        new Vector3(d.normalized.x * 7f, body.velocity.y,
                            d.normalized.z * 7f);
                }
            }
        }

        private static int Living()
        {
            // Computed on first use and reused by both Pull and Breaking.
            if (living == 0)
            {
                living = LayerMask.GetMask("character", "character_net",
                    "character_ghost", "hitbox", "character_noenv");
            }

            return living;
        }

        /// Шипы ступени: основа плюс доля шипов игрока, того же рода урона.
        private static HitData.DamageTypes Spikes(Rung r, Character owner)
        {
            // Thorns come only from the local player's stats; for any other owner the plain Blast
            // is used.
            StatSet s = owner != null && owner == Player.m_localPlayer
                ? Progress.Current?.Stats : null;
            if (s == null)
            {
                return r.Blast;
            }

            float thorns = Combat.Thorns.Amount(s);
            float amount = r.ThornsBase + thorns * r.ThornsShare;
            HitData hit = new HitData();
            Combat.Thorns.Fill(hit, amount, s);
            return hit.m_damage;
        }

        public static string Report()
        {
            StringBuilder sb = new StringBuilder();
            foreach (Rung r in rungs)
            {
                // One line per rung, flagging any rung whose clone was not built; TrimEnd drops
                // the final newline.
                sb.Append(r.Id).Append(" · ").Append(r.Name)
                    .Append(" · основа ").Append(r.Source)
                    .Append(r.Made != null ? "" : " (НЕ СОБРАНА)")
                    .Append(" · радиус ").Append(r.Radius)
                    .Append(" м · верстак ").Append(r.Bench)
                    .Append('\n');
            }

            return sb.ToString().TrimEnd();
        }

        public static string Rebuild(string id, string source)
        {
            if (!byId.TryGetValue(id, out Rung r))
            {
                return "нет такой ступени: " + id;
            }

            if (string.IsNullOrEmpty(source))
            {
                return "какую бомбу брать за основу?";
            }

            // Source stays changed even if the build below fails, so later Ensure calls keep
            // trying the new name.
            r.Source = source;
            if (r.Made != null)
            {
                // Destroying the clone at once and clearing Made and BuiltFrom makes the Ensure
                // call below build afresh.
                UnityEngine.Object.DestroyImmediate(r.Made);
                r.Made = null;
                r.BuiltFrom = null;
            }

            Ensure(ObjectDB.instance, ZNetScene.instance);
            if (r.Made == null)
            {
                return "не нашлось такой бомбы: " + source;
            }

            return id + " собрана из " + source;
        }

        /// Облако дёгтя бьёт уроном лишь при первом срабатывании, дальше
        /// только держит статус.
        private sealed class TarPatch : MonoBehaviour
        {
            private Aoe mine;
            public bool Spent;

            public void Bind(Aoe aoe)
            {
                mine = aoe;
                Spent = false;
            }

            public void AfterHit()
            {
                // Spent makes the strip happen once per Bind; Bind clears it again when an area is
                // reused.
                if (Spent || mine == null)
                {
                    return;
                }
                Spent = true;
                // With damage, push and terrain hits cleared, later passes only apply the Tared
                // status.
                mine.m_damage = default(HitData.DamageTypes);
                mine.m_attackForce = 0f;
                mine.m_hitTerrain = false;
            }
        }
    }
}
