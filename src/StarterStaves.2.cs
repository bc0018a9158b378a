using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using PassiveTree.Loot;

namespace PassiveTree
{
    public static partial class StarterStaves
    {
        public const string Spark = "PT_StaffSpark";
        public const string Blood = "PT_StaffBloodSeal";
        public const string Orb = "PT_SparkOrb";
        public const string Ward = "PT_BloodSeal";

        public const float SparkExplosionRadiusDivisor = 5f;
        public const float SparkEitrCost = 4f, BloodEitrCost = 6f;
        public const float OrbLifetime = 2f, OrbSpeed = 8f;
        public const float WardDuration = 30f, WardRadius = 2.5f;

        public const float StaffDurability = 200f;
        public const float StaffDurabilityPerLevel = 50f;

        static Transform shelf;
        static GameObject spark, blood;
        static StarterBloodShield ward;
        static bool wardLook;

        static readonly System.Reflection.MethodInfo copy = AccessTools.Method(typeof(ItemDrop.ItemData.SharedData), "MemberwiseClone");
        static readonly ConditionalWeakTable<Attack, CastOnce> casts = new ConditionalWeakTable<Attack, CastOnce>();
        static readonly ConditionalWeakTable<Projectile, CastOnce> sparkBlasts = new ConditionalWeakTable<Projectile, CastOnce>();
        static readonly Dictionary<string, float> blastDivisors = new Dictionary<string, float>();
        [ThreadStatic] static bool blasting;
        [ThreadStatic] static float blastingBy;
        [ThreadStatic] internal static string BlastingOwner; // посох, чей снаряд сейчас взрывается
        static readonly HashSet<string> toldOnce = new HashSet<string>();

        public const string Kindling = "PT_StaffKindling";
        public const float KindlingBlunt = 6f;
        public const float KindlingFire = 7f;
        public const float KindlingPerLevel = 2f;
        public const float KindlingEitr = 3f;
        public const float KindlingStamina = 12f;
        public const float KindlingDivisor = 6f;
        public static readonly string[] KindlingMats = { "Wood", "Resin", "Coal" };
        public static readonly int[] KindlingAmounts = { 10, 4, 2 };
        public static readonly int[] KindlingUpgrades = { 5, 2, 1 };

        const int MaxVolley = 24;

        // Свой делитель области взрыва для посоха; без него действует делитель Спарка
        internal static void RegisterBlast(string prefabId, float divisor)
        {
            if (!string.IsNullOrEmpty(prefabId) && divisor > 0f) blastDivisors[prefabId] = divisor;
        }

        static float DivisorOf(string prefabId)
        {
            return prefabId != null && blastDivisors.TryGetValue(prefabId, out float d) ? d : SparkExplosionRadiusDivisor;
        }

        // Область и размах взрыва Спарка режем только после ванильной настройки,
        // иначе её перезапишет Projectile.Setup
        public static void ConfigureSparkBlast(Projectile projectile)
        {
            ConfigureSparkBlast(projectile, SparkExplosionRadiusDivisor);
        }

        public static void ConfigureSparkBlast(Projectile projectile, float divisor)
        {
            ConfigureSparkBlast(projectile, divisor, null);
        }

        public static void ConfigureSparkBlast(Projectile projectile, float divisor, string owner)
        {
            if ((object)projectile == null) return;
            CastOnce done = sparkBlasts.GetValue(projectile, _ => new CastOnce());
            if (done.Done) return;
            done.Done = true;
            done.Divisor = divisor;
            done.Owner = owner;
            float was = projectile.m_aoe;
            projectile.m_aoe /= divisor;
            Told("снаряд", was, projectile.m_aoe);
        }

        // Доля готового взрыва к ванильному, и по размеру, и по времени
        public static float HitVisual(Projectile p)
        {
            return p != null && sparkBlasts.TryGetValue(p, out var c) ? 1f / c.Divisor : 1f;
        }

        private class CastOnce
        {
            public bool Done;
            public float Divisor = SparkExplosionRadiusDivisor;
            public string Owner;   // чей посох выпустил снаряд
        }

        // Полосы частиц и свет взрыва привязаны к своему же размеру, сам Aoe к ним не идёт
        static void Shrink(GameObject go)
        {
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = p.main;
                // With Hierarchy scaling, the particles follow the shrunk localScale set at the
                // end of this method. Without it they would keep their full size.
                main.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
            {
                // Light range does not follow the transform scale, so it is divided separately.
                // For example, a 10 m light under divisor 5 becomes 2 m.
                l.range /= SparkExplosionRadiusDivisor;
            }
            // This always uses the Spark divisor, even when the blast was cut by a staff's own
            // divisor. Only the radius and collider use blastingBy.
            go.transform.localScale /= SparkExplosionRadiusDivisor;
        }

        static void Told(string what, float was, float now)
        {
            // Each kind of shrink is logged only once per session. HashSet.Add returns false on a
            // repeat.
            if (!toldOnce.Add(what)) return;
            Plugin.Log?.LogInfo($"Посох искры: радиус ({what}) {was:0.##} -> {now:0.##}");
        }

        static Transform Shelf()
        {
            // Unity's overloaded == also treats a destroyed shelf as null, so a new one is built
            // after that.
            if (shelf != null) return shelf;
            GameObject go = new GameObject("PT_StarterStaves_Templates");
            // The shelf is inactive, so templates parented under it never run Awake or Start. This
            // lets them act as prefabs.
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return shelf = go.transform;
        }

        static GameObject Find(ObjectDB db, ZNetScene scene, string id)
        {
            GameObject item = db?.GetItemPrefab(id);
            // The cast to object skips Unity's null check. A prefab that was destroyed but is
            // still referenced counts as found here.
            if ((object)item == null)
            {
                if ((object)scene == null) return null;
                item = scene.GetPrefab(id);
            }
            return item;
        }

        // Вызывается из ObjectDB.Awake, ObjectDB.CopyOtherDB и ZNetScene.Awake:
        // посохи собираются один раз, а регистрация и рецепты повторяются для каждой базы.
        static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                // Both staves are built together and kept only if both pass. Either one missing
                // means a full rebuild.
                if (spark == null || blood == null)
                {
                    GameObject createdSpark = null, createdBlood = null;
                    try
                    {
                        GameObject fireball = Find(db, scene, "StaffFireball");
                        GameObject shield = Find(db, scene, "StaffShield");
                        // Returning before the base staves exist lets a later ObjectDB or
                        // ZNetScene pass try again.
                        if (fireball == null || shield == null) return;
                        Attack native = fireball.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
                        if (native?.m_attackProjectile == null) return;

                        createdSpark = Clone(fireball, Spark, "Посох искры", Skills.SkillType.ElementalMagic, 14f, 0f, SparkEitrCost);
                        var ss = createdSpark.GetComponent<ItemDrop>().m_itemData.m_shared;
                        ss.m_description = L.Id("ui.staff.fires-a-fireball-that-explodes", "Fires a fireball that explodes on impact. Uses eitr and stamina; scales with spell, fire and projectile bonuses.");
                        ss.m_damages = FireballDamage(false);
                        ss.m_damagesPerLevel = FireballDamage(true);
                        ss.m_attack = FireballAttack(native);

                        createdBlood = Clone(shield, Blood, "Посох кровавой печати", Skills.SkillType.BloodMagic, 18f, 6f, BloodEitrCost);
                        var bs = createdBlood.GetComponent<ItemDrop>().m_itemData.m_shared;
                        bs.m_description = L.Id("ui.staff.blood-seal-shields-you-and", "Blood Seal shields you and allies within 2.5 metres for 30 seconds. Absorbs 35 damage, +5 per quality; scales with Blood Magic. Uses eitr, stamina and health. Shields do not stack.");
                        bs.m_damagesPerLevel = bs.m_damages = new HitData.DamageTypes();
                        bs.m_attack.m_attackType = Attack.AttackType.None;
                        bs.m_attack.m_attackProjectile = null;
                        WeaponAffixes.Register(Spark, WeaponKind.ElementalMagic);
                        WeaponAffixes.Register(Blood, WeaponKind.BloodMagic);
                        ValidateStaff(createdSpark);
                        ValidateStaff(createdBlood);
                        // If the cloned attack points at a different projectile, the Setup postfix
                        // would never shrink this staff's blast.
                        if (createdSpark.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile != native.m_attackProjectile)
                            throw new InvalidOperationException("Starter fireball lost its native projectile");
                        spark = createdSpark;
                        blood = createdBlood;
                    }
                    catch
                    {
                        // Half-built clones are destroyed before rethrowing, so the static fields
                        // never hold a broken pair.
                        foreach (GameObject created in new[] { createdSpark, createdBlood }) if (created) UnityEngine.Object.DestroyImmediate(created);
                        throw;
                    }
                }

                // Content registration runs on every pass, even when the staves were built
                // earlier, so each new database gets them.
                Content.Item(spark);
                Content.Item(blood);
                // Without an ObjectDB there is no place for status effects or recipes. The
                // scene-only pass stops here.
                if (db == null) return;

                if (ward == null)
                {
                    ward = StatusTemplates.New<StarterBloodShield>(Ward);
                    ward.m_name = L.Id("ui.staff.blood-seal", "Blood Seal");
                    ward.m_ttl = WardDuration;
                    // Zero removes world-level scaling, so the absorb amount comes only from the
                    // power passed at cast time.
                    ward.m_absorbDamageWorldLevel = 0f;
                    ward.m_levelUpSkillOnBreak = Skills.SkillType.BloodMagic;
                    ward.m_levelUpSkillFactor = 1f;
                    if (ward.m_icon == null) ward.m_icon = blood.GetComponent<ItemDrop>().m_itemData.GetIcon();
                }
                // The vanilla shield may not be in this database yet. wardLook stays false so a
                // later pass can try again.
                if (!wardLook)
                {
                    // Вид печати берётся у ванильного щита
                    SE_Shield native = VanillaShield(db);
                    if (native != null)
                    {
                        ward.m_startEffects = native.m_startEffects;
                        ward.m_hitEffects = native.m_hitEffects;
                        ward.m_breakEffects = native.m_breakEffects;
                        if (native.m_icon != null) ward.m_icon = native.m_icon;
                        wardLook = true;
                    }
                }
                // The same ward instance is shared by every database. Contains keeps a repeated
                // pass from adding it twice.
                if (!db.m_StatusEffects.Contains(ward)) db.m_StatusEffects.Add(ward);

                // The scene-prefab route is tried first. The recipe scan below is the fallback for
                // an ObjectDB-only pass.
                CraftingStation bench = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
                if (bench == null)
                {
                    // Without the scene, reuse the live vanilla workbench station
                    // registered by an existing recipe.
                    foreach (Recipe r in db.m_recipes)
                        if (r.m_craftingStation != null && r.m_craftingStation.m_name == "$piece_workbench") { bench = r.m_craftingStation; break; }
                }
                if (bench == null) return;
                // Upgrade amounts are flat per level (see UpgradeCost). A 0 for SurtlingCore means
                // upgrades never need one.
                Recipe(db, spark, bench, new[] { "Wood", "Resin", "Coal", "SurtlingCore" }, new[] { 10, 4, 2, 1 }, new[] { 5, 2, 1, 0 });
                Recipe(db, blood, bench, new[] { "Wood", "LeatherScraps", "Raspberry" }, new[] { 10, 4, 4 }, new[] { 5, 2, 2 });
                EnsureGap(db, scene, bench);
            }
            catch (Exception e) { Plugin.Log?.LogError("Starter staves registration: " + e); }
        }

        public static HitData.DamageTypes FireballDamage(bool upgrade)
        {
            // With m_fire 8, m_blunt 6 and per-level 3 and 1, quality 3 deals 14 fire and 8 blunt.
            return new HitData.DamageTypes { m_fire = upgrade ? 3 : 8, m_blunt = upgrade ? 1 : 6 };
        }

        public static Attack FireballAttack(Attack source)
        {
            if (source == null || source.m_attackType != Attack.AttackType.Projectile)
                throw new InvalidOperationException("Starter fireball requires StaffFireball's native projectile attack");
            return StarterAttack(source, 14f, 0f, SparkEitrCost);
        }

        static GameObject Clone(GameObject source, string id, string name, Skills.SkillType skill, float stamina, float health, float eitr)
        {
            // The clone is made under the inactive shelf, so components on the copy do not wake
            // while it is being edited.
            GameObject go = UnityEngine.Object.Instantiate(source, Shelf());
            go.SetActive(false);
            go.name = id;
            ItemDrop drop = go.GetComponent<ItemDrop>();
            // ItemData and SharedData are copied separately. Otherwise editing the name, attack or
            // icons would change the vanilla staff it came from.
            drop.m_itemData = drop.m_itemData.Clone();
            // MemberwiseClone is protected, so it is called through reflection. The copy is
            // shallow, which is why arrays such as m_icons are cloned next.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // The drop prefab must point at the clone. Recipes, lookups by m_dropPrefab.name and
            // the Setup postfix all depend on it.
            drop.m_itemData.m_dropPrefab = go;
            var shared = drop.m_itemData.m_shared;
            shared.m_icons = (Sprite[])shared.m_icons.Clone();
            shared.m_name = L.Id("item." + id + ".name", name);
            shared.m_skillType = skill;
            shared.m_weight = 1.5f;
            shared.m_maxQuality = 3;
            shared.m_maxDurability = StaffDurability;
            shared.m_durabilityPerLevel = StaffDurabilityPerLevel;
            shared.m_useDurability = true;
            shared.m_attack = StarterAttack(shared.m_attack, stamina, health, eitr);
            shared.m_secondaryAttack = new Attack();
            shared.m_ammoType = "";
            shared.m_consumeStatusEffect = null;
            shared.m_attackStatusEffect = null;
            shared.m_spawnOnHit = null;
            shared.m_spawnOnHitTerrain = null;
            shared.m_attackForce = 5f;
            shared.m_backstabBonus = 1f;
            drop.m_itemData.m_durability = StaffDurability;
            // The clone is re-enabled, but it stays inactive in the hierarchy because the shelf
            // parent is off.
            go.SetActive(true);
            return go;
        }

        public static Attack StarterAttack(Attack source, float stamina, float health, float eitr)
        {
            // A staff with no primary animation could never cast, so building it fails early.
            if (source == null || string.IsNullOrEmpty(source.m_attackAnimation))
                throw new InvalidOperationException("Starter staff needs a native primary cast animation");
            Attack attack = source.Clone();
            attack.m_attackStamina = stamina;
            attack.m_attackEitr = eitr;
            attack.m_attackHealth = health;
            attack.m_attackHealthPercentage = 0f;
            // This makes a health cost block the cast when health is low, instead of letting the
            // caster spend health down to death.
            attack.m_attackHealthLowBlockUse = true;
            attack.m_consumeItem = false;
            attack.m_destroyPreviousProjectile = false;
            attack.m_spawnOnTrigger = null;
            attack.m_spawnOnHit = null;
            attack.m_spawnOnHitChance = 0f;
            attack.m_drawEitrDrain = 0f;
            attack.m_drawStaminaDrain = 0f;
            attack.m_requiresReload = false;
            return attack;
        }

        static void Recipe(ObjectDB db, GameObject item, CraftingStation station, string[] ids, int[] amounts, int[] upgrades, int minLevel = 1)
        {
            // Only one recipe per item is kept, so repeated Ensure passes over the same database
            // add nothing.
            foreach (Recipe existing in db.m_recipes)
                if (existing.m_item == item.GetComponent<ItemDrop>()) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = item.name + "_Recipe";
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = minLevel;
            var requirements = new Piece.Requirement[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ItemDrop res = db.GetItemPrefab(ids[i])?.GetComponent<ItemDrop>();
                // If any material prefab is missing, the whole recipe is dropped rather than
                // registered with null slots.
                if (res == null) return;
                requirements[i] = new StarterRequirement { m_resItem = res, m_amount = amounts[i], m_amountPerLevel = upgrades[i] };
            }
            recipe.m_resources = requirements;
            Content.Recipe(recipe);
        }

        public static void ConfigureOrb(Projectile p)
        {
            p.m_ttl = OrbLifetime;
            p.m_gravity = 0f;
            p.m_drag = 0f;
            p.m_aoe = 0f;
            p.m_rayRadius = 0.2f;
            p.m_hitMidFlight = false;
            p.m_canHitWater = false;
            p.m_bounce = true;
            // Bounces never run out, so the orb ends only through its TTL of OrbLifetime.
            p.m_maxBounces = int.MaxValue;
            p.m_minBounceVel = 0f;
            p.m_bouncePower = 1f;
            p.m_bounceRoughness = 0f;
            p.m_onlyStopOnTerrain = true;
            p.m_hitOwner = false;
            p.m_hitFriendly = false;
            p.m_noDamageFriendly = true;
            p.m_onlySpawnedProjectilesDealDamage = false;
            // Staying after hits lets one orb go through several targets. Orb_Hit uses SparkHits
            // to stop it hitting the same one twice.
            p.m_stayAfterHitDynamic = p.m_stayAfterHitStatic = true;
            p.m_attachToClosestBone = p.m_attachToRigidBody = false;
            p.m_spawnOnHit = null;
            p.m_spawnOnTtl = false;
            p.m_spawnItem = null;
            p.m_respawnItemOnHit = false;
            p.m_randomSpawnOnHit = new List<GameObject>();
            p.m_hideOnHit = null;
            p.m_stopEmittersOnHit = false;
            p.m_canChangeVisuals = false;
        }

        // Рецепты и посохи регистрируются после ванильных; ступени (rungs) ниже
        static readonly Rung[] rungs =
        {
            new Rung { Id = "PT_StaffFrost", Name = "Посох инея", About = "Выстреливает сгусток инея: взрыв при попадании, иней под ногами и на лету ещё у жертвы.\nРуна расходится веером и служит чаще; каждый выстрел быстрее. Руны, луки, боевой снаряд, протаскивающий и сквозной кирпичи.",
                From = new[] { "StaffIceshards", "StaffFireball" }, Blunt = 6, Element = 8, PerLevel = 0, Spawn = 60, SpawnHealth = 4000, Divisor = 5f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                SpawnAs = "PT_FrostBoneCall", Volley = 24,
                Mats = new[] { "TrophyFrostTroll", "Thistle", "Ruby", "FineWood" }, Amounts = new[] { 5, 24, 12, 11 }, Upgrades = new[] { 5, 10, 5, 5 } },
            new Rung { Id = "PT_StaffDirt", Name = "Посох земли", About = "Взрывается коричневым сгустком, от которого немец сворачивается калачиком.",
                From = new[] { "StaffClub", "StaffFireball" }, Blunt = 30, Element = 6, PerLevel = 3, Spawn = 1000, SpawnHealth = 12000, Divisor = 8f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                SpawnAs = "PT_DirtyBoneCall", Volley = 24,
                Mats = new[] { "TrophyHare", "Copper", "Wood", "BoneFragments" }, Amounts = new[] { 4, 6, 17, 24 }, Upgrades = new[] { 5, 5, 5, 10 } },
            new Rung { Id = "PT_StaffStone", Name = "Посох камнеяда", About = "Бьёт камнеядом - зверем из бомбарды. Камнеяд быстрый и разбивает дома; рой падает там, куда упали взрыв и собака.\nРуна быстрее и выстреливает в полёте ещё одну. Руны, выстрел не умножаются, боевой снаряд домов не ломает.",
                From = new[] { "StaffClub", "StaffFireball" }, Blunt = 20, Element = 0, PerLevel = 0, Spawn = 600, SpawnHealth = 10000, Divisor = 6f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                SpawnAs = "PT_SurtlingBoneCall", SpawnScale = 1.5f, Volley = 6,
                Mats = new[] { "TrophyDeer", "Iron", "LoxPelt", "AncientBark" }, Amounts = new[] { 4, 8, 10, 24 }, Upgrades = new[] { 5, 10, 10, 5 } },
            new Rung { Id = "PT_StaffHorn", Name = "Посох рога", About = "Стреляет двойным копью: даёт отскок \"блока щита\". Две цепочки веток рогов и копий; выстрел и урон делятся, присяга копиям не идёт.\nВо второй ступени выстреливает втрое сильнее.",
                From = new[] { "StaffSpear", "StaffAxe" }, Blunt = 30, Element = 0, PerLevel = 0, Divisor = 5f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                Mats = new[] { "AttBoarBrokenBoarTusk2", "Resin", "Feathers", "LinenThread" }, Amounts = new[] { 1, 8, 10, 10 }, Upgrades = new[] { 5, 5, 5, 5 } },
            new Rung { Id = "PT_StaffZap", Name = "Посох жжения", About = "Разрывает кишки на куски: шлейф молний за жертвой под волосок от игрока, жертва пищит.\nРуна стреляет чаще и достаёт на чуть большем расстоянии; урон копится по жертве и пищит. Руны, луки, боевой снаряд, шлейф в кирпичух.",
                From = new[] { "StaffLightning", "StaffFireball" }, Blunt = 0, Element = 12, PerLevel = 4, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                Mats = new[] { "TrophySGolem", "Ruby", "Needle", "DeerStew" }, Amounts = new[] { 2, 20, 6, 10 }, Upgrades = new[] { 5, 10, 5, 5 } },
            new Rung { Id = "PT_StaffLob", Name = "Посох оттяга", About = "Бьёт камнеядом - зверем из бомбарды. Камнеяд быстрее и разбивает дома; рой падает там, куда упали взрыв и собака.\nРуна быстрее и выстреливает в полёте ещё двух. Руны, выстрел не умножаются, боевой снаряд домов не ломает.",
                From = new[] { "StaffClub", "StaffFireball" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 500, SpawnHealth = 12000, Divisor = 6f, Kind = Element.Frost, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                SpawnAs = "PT_OranceBoneCall", SpawnScale = 1.5f, Volley = 6,
                Mats = new[] { "TrophyDeer", "Iron", "LoxPelt", "AncientBark" }, Amounts = new[] { 4, 8, 10, 24 }, Upgrades = new[] { 5, 10, 10, 5 } },
            new Rung { Id = "PT_StaffMorgen", Name = "Посох утра", About = "Жарит словно симуран, идиотской осанкой - идиот выносит игрока из боя, он даёт дуба.\nВыстрел и урон делятся; руны выносят игрока из зоны больнее, чем его, и идиот ещё прослушивается на расстоянии. Руны, луки, боевой снаряд.",
                From = new[] { "StaffFireball" }, Blunt = 20, Element = 4, PerLevel = 2, Spawn = 2000, SpawnHealth = 20000, SpawnScale = 1.5f, Volley = 24, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 1,
                Mats = new[] { "TrophyDragonQueen", "Flametal", "TurnipStew", "Needle" }, Amounts = new[] { 1, 20, 10, 30 }, Upgrades = new[] { 5, 10, 10, 10 } },

            new Rung { Id = "PT_StaffBreast", Name = "Посох груди", About = "Металл насыщения - резак для тянущего мяса; луна держит снаряды круглыми. Стреляет залпом в восемь выстрелов.\nВо второй ступени резак и луна сильнее; урон делится, выстрел не множится. Тянет руна, боевой снаряд и любая руна веток.",
                From = new[] { "StaffGreydwarf", "StaffIceshards", "StaffFireball" }, Blunt = 30, Element = 8, PerLevel = 0, Spawn = 60, SpawnHealth = 8000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 0f, Bench = 2,
                Mats = new[] { "Velvet", "SilverNecklace", "FreezeGland" }, Amounts = new[] { 20, 1, 10 }, Upgrades = new[] { 6, 1, 5 } },
            new Rung { Id = "PT_StaffWallofPain", Name = "Посох стены боли", About = "Металл насыщения - резак, упавший на ветку; луна держит снаряды круглыми. Стреляет залпом в восемь выстрелов.\nВо второй ступени резак и луна сильнее; урон делится, выстрел не множится. Тянет руна, боевой снаряд и любая руна веток.",
                From = new[] { "PT_StaffTrolley", "StaffFireball" }, Blunt = 30, Element = 8, PerLevel = 0, Spawn = 500, SpawnHealth = 15000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 0f, Bench = 2,
                Mats = new[] { "Velvet", "SilverNecklace", "HareMeat" }, Amounts = new[] { 20, 1, 10 }, Upgrades = new[] { 6, 1, 5 } },
            new Rung { Id = "PT_StaffKarak", Name = "Посох каркаса", About = "Металл насыщения - резак, упавший на ветку; луна держит снаряды круглыми. Стреляет залпом в восемь выстрелов.\nВо второй ступени резак и луна сильнее; урон делится, выстрел не множится. Тянет руна, боевой снаряд и любая руна веток.",
                From = new[] { "StaffFireball", "StaffFlametal" }, Blunt = 30, Element = 0, PerLevel = 40, Spawn = 60, SpawnHealth = 100000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 0f, Bench = 2,
                SpawnAs = "PT_KarakBoneCall", SpawnScale = 1.5f,
                Mats = new[] { "TrophyFenringMale", "SilverNecklace", "Void" }, Amounts = new[] { 2, 1, 2 }, Upgrades = new[] { 6, 1, 1 } },

            new Rung { Id = "PT_StaffEliel", Name = "Посох ангела зари", About = "Оболочка волка - вложить что-то своё, а ландшафт - склонить в свой угол. Лечит всю партию, даёт промыв, и наказывает жминщика.\nВо второй ступени этажный: точка отсчёта - высота призвания игрока. Руны, боевой посох с оболочкой волка, кирпичи.",
                From = new[] { "StaffGreylingStaff", "StaffFireball" }, Blunt = 30, Element = 0, PerLevel = 0, Spawn = 60, SpawnHealth = 8000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 3,
                Mats = new[] { "Thunderstone", "TrophyWraith", "PrickySole" }, Amounts = new[] { 4, 1, 10 }, Upgrades = new[] { 3, 3, 5 } },
            new Rung { Id = "PT_StaffHeart", Name = "Посох сердца", About = "Оболочка волка - вложить что-то своё, а ландшафт - склонить в свой угол. Лечит всю партию, даёт промыв, и наказывает жминщика.\nВо второй ступени этажный: точка отсчёта - высота призвания игрока. Руны, боевой посох с оболочкой волка, кирпичи.",
                From = new[] { "StaffFenring", "StaffFireball" }, Blunt = 30, Element = 0, PerLevel = 0, Spawn = 500, SpawnHealth = 20000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 3,
                Mats = new[] { "Thunderstone", "TrophyWraith2", "PrickySole" }, Amounts = new[] { 4, 1, 20 }, Upgrades = new[] { 3, 3, 10 } },
            new Rung { Id = "PT_StaffEyetail", Name = "Посох глады и жажды", About = "Оболочка волка - вложить что-то своё, а ландшафт - склонить в свой угол. Лечит всю партию, даёт промыв, и наказывает жминщика.\nВо второй ступени этажный: точка отсчёта - высота призвания игрока. Руны, боевой посох с оболочкой волка, кирпичи.",
                From = new[] { "StaffFireball" }, Blunt = 30, Element = 0, PerLevel = 40, Spawn = 2000, SpawnHealth = 100000, Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 3,
                Mats = new[] { "Thunderstone", "TrophyWraith2", "PrickySole" }, Amounts = new[] { 4, 1, 20 }, Upgrades = new[] { 3, 3, 10 } },

            new Rung { Id = "PT_StaffUnsaflag", Name = "Посох овна", About = "Пуля с огоньком крушит и влетает сквозь щели. Цель-сеятель и брошенное в него могут тронуть соседа по той же преграде - дальнобойный моб хуже боевого снаряда.",
                From = new[] { "StaffFireball" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 30, SpawnHealth = 3000, SpawnAs = "PT_UnsaflagBoneCall", Divisor = 5f, Kind = Element.Fire, Eitr = SparkEitrCost, Stamina = 14f, Bench = 7,
                Mats = new[] { "Bolt", "TrophyBonemass", "NeckTail", "Needle" }, Amounts = new[] { 30, 2, 7, 10 }, Upgrades = new[] { 5, 1, 3, 5 } },

            new Rung { Id = "PT_StaffForestLord", Name = "Посох лесного владыки", About = "Круглый осветитель кладёт новый круглый осветитель под основу снаряда в половину его размаха. Игрок вообще не присутствует при первом: место нового взято из координат попадания. Зигзага нет.",
                From = new[] { "StaffFireball" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 30, SpawnHealth = 3000, SpawnAs = "PT_ForestLordBoneCall", Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 7,
                Mats = new[] { "Bolt", "TrophyNecromancer", "NeckTail", "Needle" }, Amounts = new[] { 30, 8, 7, 10 }, Upgrades = new[] { 5, 1, 3, 5 } },

            new Rung { Id = "PT_StaffCleaver", Name = "Посох рассекателя", About = "Дробящий снаряд с теней хлещет цепью по небу: генератор бежит туда, где полетел предшественник, и его число ростом не меняется. Дальнобойный сеятель посывает ударный снаряд.\nЧетверорукий владыка вносится во вторую ступень только как цель-сеятель.",
                From = new[] { "StaffFireball" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 30, SpawnHealth = 3000, SpawnAs = "PT_CleaverBoneCall", Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 7,
                Mats = new[] { "Bolt", "TrophyFader", "NeckTail", "Needle" }, Amounts = new[] { 30, 5, 7, 10 }, Upgrades = new[] { 5, 1, 3, 5 } },
            new Rung { Id = "PT_StaffFear", Name = "Посох страха", About = "Посылает сеятеля теней, который ткнул, повернул и отступил: преграда (холм, стена, потолок) между ними срезает точку, и на новом отрезке смысл отступления переворачивается сам собой. Преграды не найдено, множество стоит - цепь идёт пол пока смысл переворачивается так. С ненаходкой и без переворота останавливается насовсем.",
                From = new[] { "StaffClub" }, Blunt = 200, Element = 0, PerLevel = 0, Spawn = 30, SpawnHealth = 3000, SpawnAs = "PT_FearBoneCall", Divisor = 5f, Kind = Element.Lightning, Eitr = SparkEitrCost, Stamina = 14f, Bench = 7,
                Mats = new[] { "Bolt", "TrophyCultist", "NeckTail", "Needle" }, Amounts = new[] { 30, 6, 7, 10 }, Upgrades = new[] { 5, 3, 3, 5 } }
        };

        static readonly Dictionary<string, GameObject> made = new Dictionary<string, GameObject>();
        static readonly HashSet<string> volleyStaves = new HashSet<string>();

        private sealed class Rung
        {
            public string Id, Name, About;
            /// <summary>
            /// Source takes the first id here that passes its checks. If none does, the fireball is
            /// used.
            /// </summary>
            public string[] From;      // посохи, с которых берётся вид; первый подходящий
            public float Blunt, Element, PerLevel;
            public float Spawn;        // урон рождённого
            public float SpawnHealth;  // здоровье рождённого
            public string SpawnAs;     // имя копии сеятеля
            public float SpawnScale;   // во сколько раз больше рождённый
            public Element Kind;
            public float Eitr, Stamina;
            public float Divisor;      // во сколько раз меньше область взрыва
            /// <summary>
            /// This only applies when the source shoots more than MaxVolley projectiles. Zero means
            /// such a beam source is refused.
            /// </summary>
            public int Volley;         // до скольких снарядов режется луч
            /// <summary>
            /// StageOf maps this to a difficulty stage (Bench - 1, clamped to 0..7). Recipe also
            /// uses it as the minimum station level.
            /// </summary>
            public int Bench;          // уровень верстака
            public string[] Mats;
            public int[] Amounts, Upgrades;
        }

        static void EnsureGap(ObjectDB db, ZNetScene scene, CraftingStation bench)
        {
            GameObject fireball = Find(db, scene, "StaffFireball");
            if (fireball == null) return;
            Attack native = fireball.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
            if (native?.m_attackProjectile == null) return;

            // Prefabs already built are added again to each new scene, because the scene is
            // rebuilt on every world load.
            if (scene != null)
                foreach (GameObject prefab in made.Values) Register(scene, prefab);

            foreach (Rung rung in rungs)
            {
                bool have = made.TryGetValue(rung.Id, out GameObject source);
                // A made entry that was destroyed compares equal to null, so it is rebuilt too.
                if (!have || source == null)
                {
                    GameObject cloned = null;
                    try
                    {
                        GameObject vision = Source(db, scene, rung, fireball);
                        Attack att = vision.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
                        cloned = Clone(vision, rung.Id, rung.Name, Skills.SkillType.ElementalMagic, rung.Stamina, 0f, rung.Eitr);
                        var staffShared = cloned.GetComponent<ItemDrop>().m_itemData.m_shared;
                        staffShared.m_description = L.Id("ui.staff." + rung.Id + ".about", rung.About);
                        staffShared.m_attack = StarterAttack(att, rung.Stamina, 0f, rung.Eitr);
                        // The beam is cut before shots are counted, so damage is split across the
                        // shortened volley and not the original beam.
                        CutBeam(rung, staffShared.m_attack);
                        // For example, a rung with Blunt 30 and Element 8 that fires 8 shots deals
                        // 3.75 blunt and 1 element per shot, still 30 and 8 per press.
                        int shots = Mathf.Max(1, staffShared.m_attack.m_projectiles) * Mathf.Max(1, staffShared.m_attack.m_projectileBursts);
                        staffShared.m_damages = Blow(rung, false, shots);
                        staffShared.m_damagesPerLevel = Blow(rung, true, shots);
                        if (staffShared.m_attack.m_attackProjectile != att.m_attackProjectile)
                            throw new InvalidOperationException(rung.Id + " lost its native projectile");

                        // This is swapped only after the identity check, because Sprout may return
                        // a copy of the projectile on purpose.
                        staffShared.m_attack.m_attackProjectile = Sprout(scene, rung, att.m_attackProjectile);
                        ValidateStaff(cloned);
                        WeaponAffixes.Register(rung.Id, WeaponKind.ElementalMagic);
                        RegisterBlast(rung.Id, rung.Divisor);   // область взрыва этого посоха
                        made[rung.Id] = source = cloned;
                        Plugin.Log?.LogInfo($"Посох готов: {rung.Id}, вид с {vision.name}, область /{rung.Divisor}, снаряд {(staffShared.m_attack.m_attackProjectile ? staffShared.m_attack.m_attackProjectile.name : "нет")}, снарядов за нажатие {shots}, урон {staffShared.m_damages.GetTotalDamage():0.0} за снаряд, {staffShared.m_damages.GetTotalDamage() * shots:0} за нажатие");
                    }
                    catch (Exception e)
                    {
                        if (cloned != null) UnityEngine.Object.DestroyImmediate(cloned);
                        LogOnce.Say("[Посохи]", $"{rung.Id} не собрался: {e.Message}", true);
                        // One rung failing is logged and skipped. The other rungs still register.
                        continue;
                    }
                }
                Content.Item(source);
                if (db != null && bench != null) Recipe(db, source, bench, rung.Mats, rung.Amounts, rung.Upgrades, rung.Bench);
            }
        }

        internal static bool IsSown(Character c) { return c != null && c.GetComponent<Sown>() != null; }
        internal static Sown SownOf(Character c) { return c != null ? c.GetComponent<Sown>() : null; }

        static EnemyDifficulty.Stage StageOf(Rung r)
        {
            // Bench 1 maps to stage 0 and Bench 7 to stage 6. Higher values are capped at 7.
            return (EnemyDifficulty.Stage)Mathf.Clamp(r.Bench - 1, 0, 7);
        }

        internal static MinionSheet SownSheet(ItemDrop.ItemData item, StatSet s)
        {
            string staff = item?.m_dropPrefab?.name;
            if (staff == null) return null;
            Rung rung = null;
            foreach (Rung r in rungs)
                if (r.Id == staff && r.Spawn > 0f) { rung = r; break; }
            if (rung == null) return null;
            float stageMul = EnemyDifficulty.MinionStageFactor(ItemAscension.MinionStage(item, StageOf(rung)));
            float damage = rung.Spawn * stageMul * VanillaPowerOf(rung.Id, false);
            float health = rung.SpawnHealth * stageMul * VanillaPowerOf(rung.Id, true);
            float flat = s?.Flat(Stat.MinionDamagePct) ?? 0f;
            float pct = (s?.Get(Stat.MinionDamagePct) ?? 0f) + CreatureBonuses.MinionDamageIncrease(s);
            return new MinionSheet
            {
                Damage = damage,
                DamageFull = (damage + flat) * Mathf.Max(0f, 1f + pct),
                Health = health,
                HealthFull = health * CreatureBonuses.MinionHealthFactor(s),
            };
        }

        // Рождённый от посоха: его урон, стихия, посох и ступень
        internal class Sown : MonoBehaviour
        {
            public float Damage;
            public EnemyDifficulty.Stage Stage = EnemyDifficulty.Stage.None;
            public Element Kind;
            public string Staff;

            void Start()
            {
                // Ступень рождённого поднимается по посоху в руках владельца
                var v = GetComponent<ZNetView>();
                Player p = Player.m_localPlayer;
                // Only the owner of the ZDO may write to it, and only a local player's weapon can
                // be read.
                if (v == null || !v.IsValid() || !v.IsOwner() || p == null || string.IsNullOrEmpty(Staff)) return;
                ItemDrop.ItemData item = p.GetCurrentWeapon();
                if (item?.m_dropPrefab == null || item.m_dropPrefab.name != Staff) return;
                EnemyDifficulty.Stage had = ItemAscension.MinionStage(item, Stage);
                // The stage only ever goes up. A lower stage from the weapon never overwrites the
                // stamped one.
                if (had > Stage) v.GetZDO().Set("pt.minion.stage", (int)had);
            }
        }

        // Удар рождённого приводится к числам ступени посоха
        [HarmonyPatch(typeof(Character), "Damage")]
        static class SownBlow
        {
            /// <summary>
            /// Very high priority runs this before other Damage prefixes, so they see the replaced
            /// numbers.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            static void Prefix(HitData hit)
            {
                if (hit == null) return;
                Character who = hit.GetAttacker();
                Sown sown = who != null ? who.GetComponent<Sown>() : null;
                if (sown == null) return;
                float was = hit.m_damage.GetTotalDamage();
                // The total is split evenly: half blunt and half the element. A Damage of 60 gives
                // 30 blunt and 30 element.
                float cap = sown.Damage * 0.5f;
                // The new DamageTypes clears every damage type the spawned creature's own attack
                // carried.
                hit.m_damage = new HitData.DamageTypes { m_blunt = cap };
                switch (sown.Kind)
                {
                    case Element.Fire: hit.m_damage.m_fire = cap; break;
                    case Element.Poison: hit.m_damage.m_poison = cap; break;
                    case Element.Frost: hit.m_damage.m_frost = cap; break;
                    default: hit.m_damage.m_lightning = cap; break;
                }
                Plugin.Log?.LogInfo($"[Посохи] удар рождённого приведён к нашему: было {was:0}, стало {sown.Damage:0} ({Utils.GetPrefabName(who.gameObject)})");
            }
        }

        static void ValidateStaff(GameObject item)
        {
            ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
            // The "attach" child is where the game mounts the visible model. A staff without one
            // would be invisible in the hand.
            if (!data.IsWeapon() || !data.HavePrimaryAttack() || data.GetIcon() == null || item.transform.Find("attach") == null)
                throw new InvalidOperationException("Invalid starter staff assets/primary animation: " + item.name);
            Plugin.Log?.LogInfo($"Starter staff ready: {item.name}, itemType={data.m_shared.m_itemType}, primary={data.m_shared.m_attack.m_attackAnimation}, eitr={data.m_shared.m_attack.m_attackEitr}");
        }

        static UnityEngine.Material NativeOrbMaterial(GameObject source)
        {
            foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
                foreach (Material material in renderer.sharedMaterials)
                    if (material != null && material.shader != null) return material;
            return null;
        }

        static Material OrbMaterial(Material native)
        {
            Material result = new Material(native);
            Color color = new Color(0.1f, 0.6f, 1f);
            foreach (string property in new[] { "_Color", "_TintColor", "_MainColor", "_BaseColor" })
                if (result.HasProperty(property)) result.SetColor(property, color);
            if (result.HasProperty("_EmissionColor"))
            {
                result.EnableKeyword("_EMISSION");
                result.SetColor("_EmissionColor", color * 3f);
            }
            return result;
        }

        static GameObject Shape(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat)
        {
            GameObject shape = GameObject.CreatePrimitive(type);
            shape.transform.SetParent(parent, false);
            shape.transform.localPosition = pos;
            shape.transform.localScale = scale;
            // The collider is removed, so the visual sphere cannot block or trigger the
            // projectile's own hit checks.
            UnityEngine.Object.DestroyImmediate(shape.GetComponent<Collider>());
            shape.GetComponent<Renderer>().sharedMaterial = mat;
            return shape;
        }

        static void StripOrbTemplate(GameObject go)
        {
            // Only Projectile and the network components are kept, so no leftover script from the
            // source fires on the template.
            foreach (MonoBehaviour behaviour in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(behaviour is Projectile) && !(behaviour is ZNetView) && !(behaviour is ZSyncTransform))
                    UnityEngine.Object.DestroyImmediate(behaviour);
            foreach (AudioSource sound in go.GetComponentsInChildren<AudioSource>(true))
                UnityEngine.Object.DestroyImmediate(sound);
            // Children are destroyed from the last index down, because DestroyImmediate removes
            // each one from the list at once.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
        }

        static void ReplaceOrbVisual(GameObject go, Material native)
        {
            if (native == null)
            {
                Plugin.Log?.LogWarning("Starter orb: native material unavailable; retaining safe native visual, recipes still register");
                return;
            }
            Material mat = OrbMaterial(native);
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (Light light in go.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (ParticleSystem particle in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                particle.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                particle.GetComponent<Renderer>().enabled = false;
            }
            GameObject sphere = Shape(go.transform, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.35f, mat);
            // The projectile hides or moves its m_visual, so the new sphere replaces the old look
            // completely.
            go.GetComponent<Projectile>().m_visual = sphere;   // светит и летит одно и то же
            Light light2 = sphere.AddComponent<Light>();
            light2.color = new Color(0.2f, 0.65f, 1f);
            light2.range = 3f; light2.intensity = 1.5f;
        }

        // Ванильный щит ищется один раз на базу; промах повторяется не чаще раза в 300 кадров
        static SE_Shield shieldSe;
        static ObjectDB shieldDb;
        static int shieldMissFrame;

        public static SE_Shield VanillaShield(ObjectDB db = null)
        {
            db = db != null ? db : ObjectDB.instance;
            if (db == null) return null;
            // A cached miss is retried after 300 frames. A hit is kept until the database changes.
            if (shieldDb == db && (shieldSe != null || Time.frameCount - shieldMissFrame < 300)) return shieldSe;
            SE_Shield se = null;
            ItemDrop.ItemData.SharedData sh = db.GetItemPrefab("StaffShield")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (sh != null)
            {
                se = sh.m_attackStatusEffect as SE_Shield;
                foreach (Attack atk in new[] { sh.m_attack, sh.m_secondaryAttack })
                {
                    if (se != null || atk == null) break;
                    foreach (GameObject trigger in new[] { atk.m_attackProjectile, atk.m_spawnOnTrigger })
                    {
                        if (se != null || trigger == null) continue;
                        // Щит ставит Aoe снаряда или того, что он рождает при попадании
                        var aoes = new List<Aoe>(trigger.GetComponentsInChildren<Aoe>(true));
                        var proj = trigger.GetComponent<Projectile>();
                        if (proj != null && proj.m_spawnOnHit != null) aoes.AddRange(proj.m_spawnOnHit.GetComponentsInChildren<Aoe>(true));
                        foreach (Aoe aoe in aoes)
                            if (se == null && !string.IsNullOrEmpty(aoe.m_statusEffect))
                                se = db.GetStatusEffect(StringExtensionMethods.GetStableHashCode(aoe.m_statusEffect)) as SE_Shield;
                    }
                }
            }
            // Our own seal is also an SE_Shield, so it must not be picked as the vanilla source of
            // effects.
            if (se is StarterBloodShield) se = null;   // своя печать ванильным щитом не считается
            if (se == null)
            {
                foreach (StatusEffect e in db.m_StatusEffects)
                    if (e is SE_Shield && !(e is StarterBloodShield))
                    { se = (SE_Shield)e; break; }
            }
            shieldDb = db;
            shieldSe = se;
            if (se == null) shieldMissFrame = Time.frameCount;
            return se;
        }

        public static int VanillaShieldHash()
        {
            var se = VanillaShield();
            return se != null ? se.NameHash() : 0;
        }

        static HitData.DamageTypes Blow(Rung r, bool perLevel)
        {
            return Blow(r, perLevel, 1);
        }

        static HitData.DamageTypes Blow(Rung r, bool perLevel, int shots)
        {
            // Zero or a negative shot count is treated as one, which avoids dividing by zero.
            float count = Mathf.Max(1, shots);
            float element = (perLevel ? r.PerLevel : r.Element) / count;
            // Blunt has no per-level growth. Upgrades add only the element part.
            var d = new HitData.DamageTypes { m_blunt = perLevel ? 0 : r.Blunt / count };
            switch (r.Kind)
            {
                case Element.Fire: d.m_fire = element; break;
                case Element.Poison: d.m_poison = element; break;
                case Element.Frost: d.m_frost = element; break;
                default: d.m_lightning = element; break;
            }
            return d;
        }

        // Вид берётся только у посоха, что бьёт снарядом, не льёт лучом без залпа
        // и не рождает своё, если ступень ничего не рождает. Иначе - фаербол
        static GameObject Source(ObjectDB db, ZNetScene scene, Rung r, GameObject fallback)
        {
            if (r.From == null) return fallback;
            foreach (string id in r.From)
            {
                GameObject prefab = Find(db, scene, id);
                if (prefab == null) { LogOnce.Say("[Посохи]", $"{r.Id}: в игре нет {id}", false); continue; }
                var native = prefab.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
                if (native == null || native.m_attackType != Attack.AttackType.Projectile || native.m_attackProjectile == null)
                {
                    Refuse(r, id, "бьёт не снарядом, и его область нам не ужать");
                    continue;
                }
                int shots = Mathf.Max(1, native.m_projectiles) * Mathf.Max(1, native.m_projectileBursts);
                // A beam-like source (more than MaxVolley shots) is used only when the rung can
                // cut it to a volley.
                if (shots > MaxVolley && r.Volley <= 0) { Refuse(r, id, $"льёт лучом ({shots} снарядов), а не бьёт залпом"); continue; }
                var proj = native.m_attackProjectile.GetComponent<Projectile>();
                // (object) on m_spawnItem skips Unity's null check. The projectile can spawn
                // something only if the rung has spawn numbers.
                if (proj != null && (proj.m_spawnOnHit != null || (object)proj.m_spawnItem != null || (proj.m_randomSpawnOnHit != null && proj.m_randomSpawnOnHit.Count > 0)) && r.Spawn <= 0)
                { Refuse(r, id, "рождает при попадании своё, а в числах ступени этого нет"); continue; }
                return prefab;
            }
            LogOnce.Say("[Посохи]", $"{r.Id}: подходящего посоха не нашлось, вид берётся с фаербола", true);
            return fallback;
        }

        // Луч с числом снарядов больше MaxVolley режется до залпа ступени
        static void CutBeam(Rung r, Attack a)
        {
            int shots = Mathf.Max(1, a.m_projectiles) * Mathf.Max(1, a.m_projectileBursts);
            if (r.Volley <= 0 || shots <= MaxVolley) return;
            // For example, 1 projectile with 40 bursts and Volley 24 gives 1 x 24. With 8
            // projectiles the result is 8 x 3.
            int per = Mathf.Max(1, a.m_projectiles);
            if (per > r.Volley) { a.m_projectiles = r.Volley; per = r.Volley; }
            a.m_projectileBursts = Mathf.Max(1, r.Volley / per);
            // With this off, resources are charged once per press, not once per burst of the cut
            // volley.
            a.m_perBurstResourceUsage = false;
            volleyStaves.Add(r.Id);
            Plugin.Log?.LogInfo($"[Посохи] {r.Id}: луч из {shots} снарядов обрезан до залпа {a.m_projectiles}x{a.m_projectileBursts}, интервал {a.m_burstInterval:0.00}, петля {a.m_loopingAttack}");
        }

        static void Refuse(Rung r, string from, string why)
        {
            LogOnce.Say("[Посохи]", r.Id + ": " + from + " " + why + " - берём следующий по списку", true);
        }

        // Снаряд ступени - своя копия ванильного снаряда, что рождает свою копию сеятеля
        static GameObject Sprout(ZNetScene scene, Rung r, GameObject projectile)
        {
            // Without spawn numbers or a SpawnAs name, the native projectile is returned
            // unchanged.
            if (r.Spawn <= 0 || string.IsNullOrEmpty(r.SpawnAs) || projectile == null) return projectile;
            var proj = projectile.GetComponent<Projectile>();
            GameObject planted = proj != null ? proj.m_spawnOnHit : null;
            if (planted == null) { LogOnce.Say("[Посохи]", $"{r.Id}: снаряд ничего не рождает, сеять нечего", true); return projectile; }
            Plugin.Log?.LogInfo($"[Посохи] {r.Id}: снаряд рождает {planted.name} [{Parts(planted)}]");

            GameObject sower;
            if (!made.TryGetValue(r.SpawnAs, out sower) || sower == null)
            {
                // The sower copy is made once and shared by every rung with the same SpawnAs. Only
                // the first rung's Tame numbers apply.
                sower = UnityEngine.Object.Instantiate(planted, Shelf());
                sower.name = r.SpawnAs;
                made[r.SpawnAs] = sower;
                Tame(scene, r, sower);
                Plugin.Log?.LogInfo($"[Посохи] копия сеятеля: {sower.name} [{Parts(sower)}]");
            }
            Register(scene, sower);

            string shotId = r.Id + "_Shot";
            GameObject shots;
            if (!made.TryGetValue(shotId, out shots) || shots == null)
            {
                shots = UnityEngine.Object.Instantiate(projectile, Shelf());
                shots.name = shotId;
                var sp = shots.GetComponent<Projectile>();
                if (sp != null)
                {
                    sp.m_spawnOnHit = sower;
                    sp.m_spawnItem = null;
                    // The random and item spawns are cleared, so the copied shot can only plant
                    // the tamed sower.
                    sp.m_randomSpawnOnHit = new List<GameObject>();
                }
                made[shotId] = shots;
                Plugin.Log?.LogInfo($"[Посохи] копия снаряда: {shots.name}, рождает {shots.GetComponent<Projectile>()?.m_spawnOnHit?.name ?? "ничего"}");
            }
            Register(scene, shots);
            return shots;
        }

        // Состав префаба по компонентам, для журнала
        static string Parts(GameObject go)
        {
            if (go == null) return "";
            var names = new List<string>();
            foreach (Component c in go.GetComponentsInChildren<Component>(true))
            {
                if (c == null) continue;
                string t = c.GetType().Name;
                if (t != "Character" && t != "Humanoid" && t != "Aoe" && t != "Projectile" && t != "MonsterAI" && t != "ZNetView" && t != "SpawnArea" && t != "SpawnAbility" && t != "Growup" && t != "Tameable") continue;
                if (names.Contains(t)) continue;
                names.Add(t);
            }
            return string.Join(", ", names.ToArray());
        }

        static void Tame(ZNetScene scene, Rung r, GameObject sower)
        {
            foreach (SpawnAbility spawner in sower.GetComponentsInChildren<SpawnAbility>(true))
            {
                GameObject[] raw = spawner.m_spawnPrefab;
                if (raw == null) continue;
                for (int i = 0; i < raw.Length; i++)
                {
                    GameObject thrall = raw[i];
                    if (thrall == null) continue;
                    string key = r.SpawnAs + "_" + i;
                    GameObject tame;
                    if (!made.TryGetValue(key, out tame) || tame == null)
                    {
                        tame = UnityEngine.Object.Instantiate(thrall, Shelf());
                        tame.name = key;
                        var ch = tame.GetComponent<Character>();
                        // Health is set on the template, so each spawned creature starts with it.
                        if (ch != null && r.SpawnHealth > 0) ch.m_health = r.SpawnHealth;
                        if (r.SpawnScale > 0 && r.SpawnScale != 1f)
                        {
                            tame.transform.localScale *= r.SpawnScale;
                            var syncTransform = tame.GetComponent<ZSyncTransform>();
                            // Without scale sync, other clients would draw the enlarged creature
                            // at its prefab size.
                            if (syncTransform != null) syncTransform.m_syncScale = true;
                        }
                        var my = tame.AddComponent<Sown>();
                        my.Damage = r.Spawn;
                        my.Kind = r.Kind;
                        my.Staff = r.Id;
                        my.Stage = StageOf(r);
                        EnemyDifficulty.SetStage(key, my.Stage);
                        Minions.Tag(tame);
                        made[key] = tame;
                        Plugin.Log?.LogInfo($"[Посохи] приручено: {thrall.name} -> {tame.name}, здоровье {(ch != null ? ch.m_health.ToString("0") : "нет Character")}, рост {tame.transform.localScale.x:0.00} [{Parts(tame)}]");
                    }
                    Register(scene, tame);
                    // The SpawnAbility array belongs to the sower copy and not the vanilla one, so
                    // rewriting it in place leaves vanilla creatures alone.
                    raw[i] = tame;
                }
            }
        }

        static void Register(ZNetScene scene, GameObject go)
        {
            Content.Prefab(go);
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        static class Spark_Blast
        {
            static void Postfix(Projectile __instance, ItemDrop.ItemData item)
            {
                string id = item?.m_dropPrefab?.name;
                if (id == null) return;
                if (id == Spark || blastDivisors.ContainsKey(id))
                    ConfigureSparkBlast(__instance, DivisorOf(id), id);
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class Spark_Hit
        {
            static void Prefix(Projectile __instance, out bool __state)
            {
                // The previous flag is saved, so a nested OnHit restores it in Finalizer and does
                // not clear an outer blast.
                __state = blasting;
                CastOnce once = null;
                blasting = __instance != null && sparkBlasts.TryGetValue(__instance, out once);
                if (blasting && once != null)
                {
                    blastingBy = once.Divisor;
                    BlastingOwner = once.Owner;
                }
            }

            /// <summary>
            /// A finalizer runs even when OnHit throws, so blasting cannot get stuck true and
            /// shrink unrelated Aoes.
            /// </summary>
            static void Finalizer(bool __state)
            {
                blasting = __state;
                if (!blasting) BlastingOwner = null;
            }
        }

        [HarmonyPatch(typeof(Aoe), "Awake")]
        static class Spark_Aoe
        {
            static void Postfix(Aoe __instance)
            {
                // Aoe objects created synchronously during a marked projectile's OnHit are treated
                // as its blast.
                if (!blasting || __instance == null) return;
                __instance.m_hitOwner = false;
                __instance.m_hitFriendly = false;
                __instance.m_hitSame = false;
                float was = __instance.m_radius;
                float by = blastingBy > 0f ? blastingBy : SparkExplosionRadiusDivisor;
                __instance.m_radius /= by;
                // A box collider has to shrink with the radius, or the blast would still hit
                // across the old area.
                if (__instance.m_useCollider != null) __instance.m_useCollider.size /= by;
                Shrink(__instance.gameObject);
                Told("взрыв", was, __instance.m_radius);
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class DB_Awake
        {
            static void Postfix(ObjectDB __instance) { Ensure(__instance, ZNetScene.instance); }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class DB_Copy
        {
            static void Postfix(ObjectDB __instance) { Ensure(__instance, ZNetScene.instance); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Scene_Awake
        {
            static void Postfix(ZNetScene __instance) { Ensure(ObjectDB.instance, __instance); }
        }

        private class StarterRequirement : Piece.Requirement
        {
        }

        // Улучшение посоха стоит ровно m_amountPerLevel на каждом уровне
        [HarmonyPatch(typeof(Piece.Requirement), "GetAmount")]
        static class UpgradeCost
        {
            static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                // Quality 1 keeps the normal craft amount. Every upgrade level costs
                // m_amountPerLevel and does not scale with level.
                if (!(__instance is StarterRequirement) || qualityLevel <= 1) return true;
                __result = __instance.m_amountPerLevel;
                return false;
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        static class Orb_Hit
        {
            static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, ref Vector3 normal, out Character __state)
            {
                __state = null;
                SparkHits hits = __instance.GetComponent<SparkHits>();
                if (hits == null) return true;
                Character target = collider != null ? Projectile.FindHitObject(collider)?.GetComponent<Character>() : null;
                if (target != null)
                {
                    // Returning false skips OnHit entirely, so an invalid, ignored or already-hit
                    // character uses up nothing.
                    if (!__instance.IsValidTarget(target) || __instance.GetComponent<ProjMods>()?.Ignore == target.gameObject || !hits.Targets.Add(target))
                        return false;
                    __state = target;
                    return true;
                }
                // Hitting a non-character pushes the orb just off the surface by its ray radius
                // plus 0.02. This keeps it from being caught in the wall.
                __instance.m_hitList?.Remove(collider);
                // A zero normal is replaced by the reverse of the velocity, so the push-off still
                // points away from the wall.
                if (normal == Vector3.zero) normal = -__instance.m_vel.normalized;
                __instance.transform.position = hitPoint + normal.normalized * (__instance.m_rayRadius + 0.02f);
                return true;
            }

            static void Postfix(Projectile __instance, Character __state, bool __runOriginal)
            {
                if (__runOriginal && __state != null) ProjectileMods.SparkHit(__instance, __state);
            }
        }

        [HarmonyPatch(typeof(ShieldGenerator), "CheckProjectile")]
        static class Orb_ShieldGenerator
        {
            static bool Prefix(Projectile projectile)
            {
                // SparkHits orbs are kept away from shield generators, which would otherwise catch
                // them.
                return projectile.GetComponent<SparkHits>() == null;
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        static class Ward_Cast
        {
            static void Prefix(Attack __instance, out bool __state)
            {
                // The check runs in Prefix so stagger is read before the trigger. A staggered cast
                // adds no ward.
                __state = __instance.m_character != null && __instance.m_character == Player.m_localPlayer
                    && !__instance.m_character.IsStaggering() && __instance.m_weapon?.m_dropPrefab?.name == Blood;
            }

            static void Postfix(Attack __instance, bool __state)
            {
                if (!__state) return;
                CastOnce once = casts.GetValue(__instance, _ => new CastOnce());
                // One Attack can trigger more than once. The weak table keeps the ward to a single
                // cast per attack.
                if (once.Done) return;
                once.Done = true;
                Player caster = (Player)__instance.m_character;
                HitData probe = new HitData { m_skill = Skills.SkillType.BloodMagic };
                probe.SetAttacker(caster);
                StatSet stats = Progress.Current?.Stats;
                float mult = stats != null ? Mathf.Max(Effects.ContextOutgoingMult(Skills.SkillType.BloodMagic, probe, stats, caster), 0f) : 1f;
                // Quality is clamped to 1..3, then skill adds up to +100%. For example, quality 3
                // at skill 50 with mult 1 gives 45 × 1.5 = 67.5.
                float power = (35 + 5 * (Mathf.Clamp(__instance.m_weapon.m_quality, 1, 3) - 1)) * (1f + caster.GetSkillLevel(Skills.SkillType.BloodMagic) / 100f) * mult;
                foreach (Player player in Player.GetAllPlayers())
                {
                    if (player == null || player.IsDead()) continue;
                    if ((player.transform.position - caster.transform.position).sqrMagnitude > WardRadius * WardRadius) continue;
                    // Other players with PvP on get no ward. The caster always gets one.
                    if (player == caster || !player.IsPVPEnabled())
                        player.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode(Ward), true, 0, power);
                }
                var near = new List<Character>();
                Character.GetCharactersInRange(caster.transform.position, WardRadius, near);
                foreach (Character ch in near)
                {
                    MinionLife life = ch != null && !ch.IsDead() ? ch.GetComponent<MinionLife>() : null;
                    // Only active minions of the mod's minion system get the ward. Other creatures
                    // in range are skipped.
                    if (life != null && life.Active)
                        ch.GetSEMan().AddStatusEffect(StringExtensionMethods.GetStableHashCode(Ward), true, 0, power);
                }
            }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        static class Cast_Start
        {
            static void Postfix(Attack __instance, ItemDrop.ItemData weapon, bool __result)
            {
                string id = weapon?.m_dropPrefab?.name;
                if (id != Spark && id != Blood) return;
                // Only a refused cast continues, so the matching resource bar can flash.
                if (__result) return;
                Player player = __instance.m_character as Player;
                if (player == null || player != Player.m_localPlayer) return;
                float stamina = __instance.m_attackStamina;
                float eitr = __instance.m_attackEitr;
                float health = __instance.m_attackHealth;
                if (stamina > 0f && player.GetStamina() < stamina) { Hud.instance?.StaminaBarEmptyFlash(); return; }
                if (eitr > 0f && player.GetEitr() < eitr) { Hud.instance?.EitrBarEmptyFlash(); return; }
                // Health is kept 1 point above the cost, the same margin the game keeps so a cast
                // cannot kill the caster.
                if (health > 0f && player.GetHealth() - 1f < health) { Hud.instance?.FlashHealthBar(); return; }
                LogOnce.Say("[Посох]", $"каст отклонён: {id}, анимация={__instance.m_attackAnimation}, эйтр={player.GetEitr()}/{eitr}, выносливость={player.GetStamina()}/{stamina}, здоровье={player.GetHealth()}/{health}, максимум эйтра={player.GetMaxEitr()}", false);
            }
        }

        [HarmonyPatch(typeof(Humanoid), "StartAttack")]
        static class Staff_Input
        {
            static void Prefix(Humanoid __instance, out string __state)
            {
                __state = null;
                if (__instance != Player.m_localPlayer) return;
                string id = __instance.GetCurrentWeapon()?.m_dropPrefab?.name;
                if (id == Spark || id == Blood) __state = id;
            }

            static void Postfix(Humanoid __instance, string __state, bool __result)
            {
                if (__state != null && !__result)
                    LogOnce.Say("[Посох]", $"нажатие не дошло до каста: {__state}, вход в атаке={__instance.InAttack()}, перекат={__instance.InDodge()}, оглушение={__instance.IsStaggering()}, действие={__instance.InMinorAction()}", false);
            }
        }

        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        static class Fireball_Trigger
        {
            static void Prefix(Attack __instance)
            {
                if (__instance.m_character == Player.m_localPlayer && __instance.m_weapon?.m_dropPrefab?.name == Spark)
                    LogOnce.Say("[Посох]", "снаряд искры: " + __instance.m_attackProjectile?.name, false);
            }
        }

        // Залп из обрезанного луча заканчивает петлю атаки после последней очереди
        [HarmonyPatch(typeof(Attack), "Update")]
        static class VolleyEnds
        {
            static void Postfix(Attack __instance)
            {
                // This only concerns looping attacks that have started and are not done.
                if (__instance.m_attackDone || !__instance.m_loopingAttack || !__instance.m_projectileAttackStarted) return;
                if (__instance.m_projectileBurstsFired < __instance.m_projectileBursts) return;
                string id = __instance.m_weapon?.m_dropPrefab?.name;
                if (id == null || !volleyStaves.Contains(id)) return;
                // The cut volley would loop past its last burst, so it is aborted once all bursts
                // have fired.
                __instance.Abort();
            }
        }

        internal enum Element
        {
            Fire,
            Poison,
            Frost,
            Lightning,
        }
    }
}
