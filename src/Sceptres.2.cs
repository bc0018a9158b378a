using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /* Скипетр благочестия — клуб, чей удар наносит только физику, а стихийная часть урона
       уходит в смайт: жёлтую молнию по задетым целям. */
    public static class Sceptres
    {
        public const string Pious = "PT_SceptrePious";

        private static GameObject pious;
        /// <summary>
        /// MemberwiseClone is reached through reflection because it is protected. It gives a
        /// shallow copy of SharedData, so edits to the sceptre do not change the Club it is cloned
        /// from.
        /// </summary>
        private static readonly MethodInfo copy = AccessTools.Method(typeof(object), "MemberwiseClone");
        private static Transform shelf;

        internal const float SmiteRadius = 2.5f;

        /// <summary>
        /// The smite radius is the base 2.5 scaled by the area factor for the strike, area and
        /// spell tags. For example, a factor of 1.2 gives a radius of 3.
        /// </summary>
        internal static float SmiteArea(StatSet s, ItemDrop.ItemData weapon)
        {
            Subjects tags = weapon != null
                ? HitContext.Of(WeaponAffixes.For(weapon), HitSource.Spell, false, false, false, HitTag.Strike | HitTag.Area)
                : Subjects.Of(Subject.Strike, Subject.Area);
            // Smite always counts as a spell as well, whether or not a weapon is given.
            tags.Add(Subject.Spell);
            return SmiteRadius * Blasts.AreaFactor(s, tags);
        }

        internal const float SmiteEitr = 5f;
        internal const float AnimSpeed = 1.5f;
        internal const float ExtraRange = 8f;
        private const float GripShift = 0.14f;

        private static Material sparkMat;
        private static bool sparkTold;
        private static Attack swinging;
        private static readonly List<Character> struck = new List<Character>();

        /// <summary>Урон удара: тупой + молния + огонь. Часть, которая крутится, — отдельно.</summary>
        private static HitData.DamageTypes SmiteBase(bool perLevel)
        {
            // Base damage is 10 blunt, 20 lightning and 20 fire. Each quality level above the
            // first adds 5, 10 and 10. At quality 4 that gives 25 blunt, 50 lightning and 50 fire.
            return perLevel
                ? new HitData.DamageTypes { m_blunt = 5, m_lightning = 10, m_fire = 10 }
                : new HitData.DamageTypes { m_blunt = 10, m_lightning = 20, m_fire = 20 };
        }

        /// <summary>Стихия отделена от физики.</summary>
        private static HitData.DamageTypes Physical(HitData.DamageTypes d)
        {
            return new HitData.DamageTypes
            {
                m_blunt = d.m_blunt,
                m_slash = d.m_slash,
                m_pierce = d.m_pierce,
                m_chop = d.m_chop,
                m_pickaxe = d.m_pickaxe
            };
        }

        private static HitData.DamageTypes Elemental(HitData.DamageTypes d)
        {
            return new HitData.DamageTypes
            {
                m_fire = d.m_fire,
                m_frost = d.m_frost,
                m_lightning = d.m_lightning,
                m_poison = d.m_poison,
                m_spirit = d.m_spirit
            };
        }

        private static readonly Dictionary<string,
            Action<Player, ItemDrop.ItemData, float, Vector3>> groundSpells =
            new Dictionary<string, Action<Player, ItemDrop.ItemData, float, Vector3>>
        {
            [Pious] = (player, weapon, k, at) =>
            {
                // Only the elemental share goes to the ground cast. k scales it, so 0.5 halves
                // each element.
                HitData.DamageTypes d = Elemental(weapon.GetDamage());
                d.Modify(k);
                Smite.CastAt(player, weapon, d, at);
            },
        };

        /// <summary>Скрытый держатель шаблонов предметов.</summary>
        private static Transform Shelf()
        {
            if (shelf != null) return shelf;
            GameObject h = new GameObject("PT_Sceptres_Templates");
            h.SetActive(false);
            Object.DontDestroyOnLoad(h);
            return shelf = h.transform;
        }

        private static GameObject Find(ObjectDB db, ZNetScene scene, string id)
        {
            GameObject g = db?.GetItemPrefab(id);
            if (g == null) g = scene?.GetPrefab(id);
            return g;
        }

        /// <summary>
        /// This is called from three patches, in whichever order ObjectDB and ZNetScene wake. Each
        /// part must therefore tolerate a null db or scene and a repeat call. Errors are only
        /// logged, so one failed registration does not break loading.
        /// </summary>
        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                if (pious == null)
                {
                    GameObject club = Find(db, scene, "Club");
                    // Without a Club prefab nothing is built. A later call from one of the other
                    // patches can try again.
                    if (club == null) return;

                    // The copy sits under the inactive shelf and is deactivated itself. It serves
                    // as a template and never becomes a live object in the scene.
                    GameObject go = Object.Instantiate(club, Shelf());
                    go.SetActive(false);
                    go.name = Pious;

                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    // The item data and its shared data are copied before any edit. Without these
                    // copies, the changes below would rewrite every Club.
                    drop.m_itemData = drop.m_itemData.Clone();
                    drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
                    // The drop prefab must point at this object, because Is and CastOnGround
                    // identify the sceptre by m_dropPrefab.name.
                    drop.m_itemData.m_dropPrefab = go;

                    ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
                    // The icon array is copied before it is replaced. If the sprite fails to load,
                    // the sceptre keeps the Club's icons in its own array.
                    shared.m_icons = (Sprite[])shared.m_icons.Clone();
                    Sprite icon = UiKit.LoadSprite("PassiveTree.item.PT_SceptrePious.png", 100f, null);
                    if (icon != null) shared.m_icons = new[] { icon };

                    shared.m_name = L.Id("item.PT_SceptrePious.name", "Sceptre of the Pious");
                    shared.m_description = L.Id("item.PT_SceptrePious.description",
                        "A priest's sceptre. It strikes like a club, with blunt damage; each blow also calls down Smite, a yellow lightning bolt that strikes beside the target and burns the area around it. Smite deals the lightning and fire damage; it is a spell and a strike.");
                    shared.m_damages = SmiteBase(false);
                    shared.m_damagesPerLevel = SmiteBase(true);
                    shared.m_attackForce = 10f;
                    shared.m_spawnOnHit = null;
                    shared.m_spawnOnHitTerrain = null;

                    Attack donor = null;
                    // The first axe whose secondary attack has an animation lends its swing. If no
                    // axe qualifies, the Club's own secondary attack is used. If that has no
                    // animation either, the Club's primary attack stays.
                    foreach (string axe in new[] { "AxeBronze", "AxeIron", "AxeFlint", "AxeStone" })
                    {
                        donor = Find(db, scene, axe)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack;
                        if (donor != null && !string.IsNullOrEmpty(donor.m_attackAnimation)) break;
                        donor = null;
                    }
                    if (donor == null) donor = shared.m_secondaryAttack;

                    if (donor != null && !string.IsNullOrEmpty(donor.m_attackAnimation))
                    {
                        Attack attack = donor.Clone();
                        // The borrowed swing keeps the Club's stamina cost, adds the eitr cost,
                        // and has its multipliers reset to 1. This leaves the base damage unscaled
                        // before it is split.
                        attack.m_attackStamina = shared.m_attack.m_attackStamina;
                        attack.m_attackEitr = SmiteEitr;
                        attack.m_damageMultiplier = 1f;
                        attack.m_forceMultiplier = 1f;
                        attack.m_staggerMultiplier = 1f;
                        attack.m_spawnOnTrigger = null;
                        attack.m_spawnOnHit = null;
                        attack.m_spawnOnHitChance = 0f;
                        attack.m_hitTerrain = true;
                        shared.m_attack = attack;
                        Plugin.Log?.LogInfo("[Скипетр] атака: " + attack.m_attackAnimation);
                    }

                    shared.m_maxQuality = 4;
                    // The crafted template starts at full durability.
                    drop.m_itemData.m_durability = shared.m_maxDurability;

                    Dress(go, scene);
                    go.SetActive(true);
                    pious = go;
                    WeaponAffixes.Register(Pious, WeaponKind.Scepters);
                }

                Content.Item(pious);
                if (db == null) return;

                // If the scene is not ready, the workbench is taken from any existing recipe that
                // uses it.
                CraftingStation station = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
                if (station == null)
                {
                    foreach (Recipe r in db.m_recipes)
                    {
                        if (r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_workbench")
                        {
                            station = r.m_craftingStation;
                            break;
                        }
                    }
                }
                if (station == null) return;

                Recipe(db, pious, station, new[] { "Wood", "Resin", "Flint" }, new[] { 10, 4, 4 }, new[] { 5, 2, 2 });
            }
            catch (Exception e)
            {
                Plugin.Log?.LogError("Sceptres registration: " + e);
            }
        }

        private static void Dress(GameObject go, ZNetScene scene)
        {
            ModelSwap.Fit fit = ModelSwap.Dress(go, "sceptrepious", GripShift, "Скипетр", false);
            if (fit.Ok)
                Sparks(fit.Attach, fit.Top + fit.Dir * (fit.Length * GripShift), fit.Length, scene);
        }

        internal static Material SparkMaterial()
        {
            // The chosen material is cached after the first success. It returns null while no
            // ZNetScene exists, and then it is retried on the next call.
            if (sparkMat != null) return sparkMat;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;

            string chosen = "-";
            int best = -1;
            // The four named prefabs are searched first. After them come all other fx_ and vfx_
            // prefabs, each once.
            List<string> names = new List<string>
            {
                "fx_lightningweapon_hit", "fx_chainlightning_hit", "vfx_HitSparks", "fx_lightningstaffprojectile_hit"
            };
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null) continue;
                if ((prefab.name.StartsWith("fx_") || prefab.name.StartsWith("vfx_")) && !names.Contains(prefab.name))
                    names.Add(prefab.name);
            }

            foreach (string name in names)
            {
                GameObject prefab = scene.GetPrefab(name);
                if (prefab == null) continue;

                foreach (ParticleSystemRenderer r in prefab.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Material m = r.sharedMaterial;
                    if (m == null || m.shader == null || m.shader.name.Contains("Error") ||
                        r.renderMode == ParticleSystemRenderMode.Mesh)
                        continue;

                    string shader = m.shader.name.ToLowerInvariant();
                    string mat = m.name.ToLowerInvariant();
                    // The score is 3 for an additive shader and 2 for a shader whose name merely
                    // contains "add". A spark, lightning or glow material name adds 1. Mesh
                    // renderers and error shaders are skipped.
                    int score = shader.Contains("additive") ? 3 : shader.Contains("add") ? 2 : 0;
                    if (mat.Contains("spark") || mat.Contains("lightning") || mat.Contains("glow")) score++;
                    if (score > best)
                    {
                        best = score;
                        sparkMat = m;
                        chosen = name + "/" + m.name + "/" + m.shader.name;
                    }
                }
                // 4 is the highest possible score, so the search stops once it is reached.
                if (best >= 4) break;
            }

            // The choice is logged only once, even though the lookup may repeat.
            if (!sparkTold)
            {
                sparkTold = true;
                Plugin.Log?.LogInfo("[Скипетр] искры: материал " + chosen);
            }
            return sparkMat;
        }

        private static void Sparks(Transform parent, Vector3 at, float length, ZNetScene scene)
        {
            Material mat = SparkMaterial();
            GameObject go = new GameObject("PT_SceptreSparks");
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // A particle system added this way may already be emitting. It is stopped and cleared
            // so the setup below starts empty, and it is started again at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Particle speed, size and spread scale with the model length, which is never below
            // 0.3. At length 1, sparks start 0.02 to 0.05 in size.
            float size = Mathf.Max(0.3f, length);

            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.maxParticles = 80;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f * size, 0.8f * size);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f * size, 0.05f * size);
            main.startColor = new ParticleSystem.MinMaxGradient(new Color(1f, 0.95f, 0.55f, 1f), new Color(1f, 0.78f, 0.15f, 1f));
            // Local simulation keeps the sparks on the sceptre while it swings.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 60f;
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, 3, 6, 0, 0.35f) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.07f * size;

            ParticleSystem.ColorOverLifetimeModule fade = ps.colorOverLifetime;
            fade.enabled = true;
            Gradient gradient = new Gradient();
            gradient.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.8f, 0.3f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            fade.color = new ParticleSystem.MinMaxGradient(gradient);

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = 2.5f;
            noise.frequency = 3f;
            noise.scrollSpeed = 2f;

            ParticleSystemRenderer renderer = go.GetComponent<ParticleSystemRenderer>();
            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.03f;
            renderer.lengthScale = 1.6f;
            if (mat != null) renderer.sharedMaterial = mat;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;

            Light light = go.AddComponent<Light>();
            light.type = LightType.Point;
            light.color = new Color(1f, 0.85f, 0.35f);
            light.range = 1.6f;
            light.intensity = 0.9f;
            light.shadows = LightShadows.None;

            go.AddComponent<SceptreFlicker>();
            ps.Play();
        }

        private static void Recipe(ObjectDB db, GameObject item, CraftingStation station, string[] ids, int[] amounts, int[] upgrades)
        {
            ItemDrop drop = item.GetComponent<ItemDrop>();
            // A recipe is added at most once per database, because Ensure runs more than once.
            foreach (Recipe existing in db.m_recipes)
                if (existing.m_item == drop) return;

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = item.name + "_Recipe";
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = 1;

            Piece.Requirement[] reqs = new Piece.Requirement[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ItemDrop res = db.GetItemPrefab(ids[i])?.GetComponent<ItemDrop>();
                // If any resource prefab is missing, no recipe is registered at all, rather than
                // one with a hole in it.
                if (res == null) return;
                reqs[i] = new Piece.Requirement { m_resItem = res, m_amount = amounts[i], m_amountPerLevel = upgrades[i] };
            }
            recipe.m_resources = reqs;
            Content.Recipe(recipe);
        }

        internal static HitData.DamageTypes ElementalOf(HitData.DamageTypes d)
        {
            return Elemental(d);
        }

        public static bool Is(ItemDrop.ItemData it)
        {
            if (it?.m_dropPrefab == null) return false;
            if (it.m_dropPrefab.name == Pious) return true;
            return Loot.UniqueGear.Find(it.m_dropPrefab.name)?.Donor == Pious;
        }

        internal static bool CastOnGround(Player p, ItemDrop.ItemData weapon, float factor, Vector3 at)
        {
            string id = weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : null;
            // Unique gear is resolved to its donor id, so a unique sceptre uses the Pious spell.
            if (id != null) id = Loot.UniqueGear.Find(id)?.Donor ?? id;

            Action<Player, ItemDrop.ItemData, float, Vector3> cast;
            if (id == null || !groundSpells.TryGetValue(id, out cast)) return false;
            cast(p, weapon, factor, at);
            return true;
        }

        internal static bool SwingPhysical(ItemDrop.ItemData w)
        {
            return w != null && swinging != null && swinging.m_weapon == w;
        }

        internal static HitData.DamageTypes PhysicalOf(HitData.DamageTypes d)
        {
            return Physical(d);
        }

        internal static HitData SwingSmite(Player p, ItemDrop.ItemData w)
        {
            // This returns something only during this weapon's own split swing.
            if (!SwingPhysical(w) || p == null) return null;

            HitData.DamageTypes part = Swing.SmitePart;
            // With no elemental damage there is no smite hit, and null is returned.
            if (part.GetTotalElementalDamage() <= 0f) return null;

            Skills.SkillType skill = w.m_shared.m_skillType;
            HitData hit = new HitData
            {
                m_damage = part,
                m_hitType = HitData.HitType.PlayerHit,
                m_skill = skill,
                m_skillRaiseAmount = 0f
            };
            // The skill roll is applied first, and the status effects see the rolled damage. Raise
            // amount 0 means the smite does not train the skill.
            hit.m_damage.Modify(p.GetRandomSkillFactor(skill));
            hit.SetAttacker(p);

            // The strike and area tags are pushed only for ModifyAttack, and are always popped,
            // even on an exception.
            HitTag prev = HitContext.Push(HitTag.Strike | HitTag.Area);
            try
            {
                p.GetSEMan().ModifyAttack(skill, ref hit);
            }
            finally
            {
                HitContext.Pop(prev);
            }
            return hit;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        private static class DB_Awake
        {
            private static void Postfix(ObjectDB __instance)
            {
                Ensure(__instance, ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        private static class DB_Copy
        {
            private static void Postfix(ObjectDB __instance)
            {
                Ensure(__instance, ZNetScene.instance);
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake
        {
            private static void Postfix(ZNetScene __instance)
            {
                Ensure(ObjectDB.instance, __instance);
            }
        }

        /// <summary>На время удара скипетра оружие бьёт только физикой; стихия уходит в смайт.</summary>
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static class Swing
        {
            /// <summary>
            /// The sceptre's real damage tables are held here while a swing runs. They must go back
            /// in Finalizer, because SharedData is shared by every copy of this item.
            /// </summary>
            private static HitData.DamageTypes kept;
            private static HitData.DamageTypes keptPer;
            private static HitData.DamageTypes smite;

            internal static HitData.DamageTypes SmitePart => smite;

            /// <summary>
            /// Only the local player's sceptre swings are split. The elemental share is read
            /// through GetDamage before the swap, so it includes quality scaling. Only the physical
            /// tables stay on the weapon while DoMeleeAttack runs.
            /// </summary>
            private static void Prefix(Attack __instance)
            {
                if (__instance?.m_character == null || __instance.m_character != Player.m_localPlayer ||
                    !Is(__instance.m_weapon))
                    return;

                ItemDrop.ItemData.SharedData shared = __instance.m_weapon.m_shared;
                smite = Elemental(__instance.m_weapon.GetDamage());
                kept = shared.m_damages;
                keptPer = shared.m_damagesPerLevel;
                shared.m_damages = Physical(kept);
                shared.m_damagesPerLevel = Physical(keptPer);
                swinging = __instance;
                struck.Clear();
            }

            /// <summary>
            /// A Harmony finalizer runs even when DoMeleeAttack throws, so the physical-only tables
            /// can never stay on the item.
            /// </summary>
            private static void Finalizer(Attack __instance)
            {
                // This restores only for the attack that Prefix marked. Other attacks, or an
                // attack that was never split, leave kept and keptPer untouched.
                if (swinging == null || swinging != __instance) return;
                swinging = null;

                ItemDrop.ItemData.SharedData shared = __instance.m_weapon.m_shared;
                shared.m_damages = kept;
                shared.m_damagesPerLevel = keptPer;
                // An error inside Smite is reported and swallowed here. The damage tables are
                // already restored, and struck is still cleared.
                try
                {
                    Smite.Cast((Player)__instance.m_character, __instance.m_weapon, smite, struck);
                }
                catch (Exception e)
                {
                    Guard.Report("смайт", e);
                }
                struck.Clear();
            }
        }

        /// <summary>Собирает тех, кого задел текущий удар скипетра.</summary>
        [HarmonyPatch(typeof(Character), "Damage")]
        private static class Collect
        {
            /// <summary>
            /// Priority 800 runs this before normal-priority prefixes. The target is recorded even
            /// if a later prefix skips the original Damage.
            /// </summary>
            [HarmonyPriority(800)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (swinging == null || __instance == null || hit == null ||
                    hit.GetAttacker() != swinging.m_character)
                    return;
                // A target hit twice in one swing is listed once, so it gets one smite.
                if (!struck.Contains(__instance)) struck.Add(__instance);
            }
        }
    }
}
