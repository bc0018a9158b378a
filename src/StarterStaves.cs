/*
 * Builds the mod's staff items whenever the object database or the scene wakes, and steers their
 * casts through Harmony patches. Ensure and EnsureCalls clone the game's staves onto an inactive
 * shelf object, then register items, prefabs and workbench recipes. ApplyVanillaMode runs after
 * them at low priority to switch the game's summoning staves between native costs and reserve
 * rules. Projectiles from registered staves are tagged in a weak table, and a thread-static flag
 * set around each tagged hit lets the Aoe patch shrink the explosion that hit spawns. Summon casts
 * are gated at Attack.Start by the eitr reserve and answered once per attack at the trigger, while
 * vanilla summons are matched to pending casts as they appear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    /// <summary>The mod's staves: the spark fireball and the blood seal built on the game's own staves, the elemental
    /// staves cloned from the game's projectile staves, the summoning staves with their thralls, and the reserve rules
    /// laid over the game's own summoning staves.</summary>
    public static partial class StarterStaves
    {
        /// <summary>Item ids - <c>PT_</c> prefixes.</summary>
        public const string Spark = "PT_StaffSpark", Blood = "PT_StaffBloodSeal", Orb = "PT_SparkOrb", Ward = "PT_BloodSeal";

        /// <summary>
        /// Equals the fallback divisor of 5 that DivisorOf, CastOnce and the Aoe patch use when a
        /// staff has no entry of its own.
        /// </summary>
        public const float SparkExplosionRadiusDivisor = 5f;
        /// <summary>
        /// Per-cast costs and orb flight numbers. Ensure and ConfigureOrb pass the same figures as
        /// literals: spark eitr 4, blood eitr 6 and an orb life of 2 seconds.
        /// </summary>
        public const float SparkEitrCost = 4f, BloodEitrCost = 6f, OrbLifetime = 2f, OrbSpeed = 8f;

        /// <summary>The seal: a shield for thirty seconds on everyone within the radius.</summary>
        public const float WardDuration = 30f, WardRadius = 2.5f;

        /// <summary>The inactive parent that keeps the cloned templates.</summary>
        static Transform shelf;

        /// <summary>
        /// The finished spark and blood templates. Both are stored together only after every check
        /// in Ensure passes, so a null or destroyed one makes Ensure rebuild the pair.
        /// </summary>
        static GameObject spark, blood;

        /// <summary>The seal's shared status effect.</summary>
        static StarterBloodShield ward;

        /// <summary>Whether the native shield's look has been borrowed - retried until the game hands one over.</summary>
        static bool wardLook;

        /// <summary>
        /// SharedData.Clone is reached by reflection. Each clone gets its own shared data through
        /// it, so edits to names, costs and damage never land on the source staff's prefab.
        /// </summary>
        static readonly MethodInfo copy = AccessTools.Method(typeof(ItemDrop.ItemData.SharedData), "Clone");

        /// <summary>Casts already answered - one seal or summon per attack.</summary>
        static readonly ConditionalWeakTable<Attack, CastOnce> casts = new();

        /// <summary>Projectiles already shrunk, with the divisor and owning staff each one blasts with.</summary>
        static readonly ConditionalWeakTable<Projectile, CastOnce> sparkBlasts = new();

        /// <summary>The divisor each blast-shrinking staff answers to, by its item-prefab name.</summary>
        static readonly Dictionary<string, float> blastDivisors = new();

        /// <summary>The weapon firing the current projectile burst.</summary>
        [ThreadStatic] static ItemDrop.ItemData firingSource;

        /// <summary>Set while a shrunk projectile's hit runs, so the explosion it spawns is shrunk too.</summary>
        [ThreadStatic] static bool blasting;
        /// <summary>
        /// The divisor of the projectile whose hit is running. Spark_Aoe reads it and falls back to
        /// 5 when it is zero or negative.
        /// </summary>
        [ThreadStatic] static float blastingBy;
        /// <summary>
        /// The item-prefab id of the staff behind the running hit, or null. Spark_Hit's finalizer
        /// clears it once no outer hit is still running.
        /// </summary>
        [ThreadStatic] internal static string BlastingOwner;

        /// <summary>
        /// Log keys already written by Told, so each kind of radius change is reported only the
        /// first time it happens.
        /// </summary>
        static readonly HashSet<string> toldOnce = new();

        /// <summary>
        /// Every cloned staff starts at 200 durability, and its durability per level is 50.
        /// </summary>
        public const float StaffDurability = 200f, StaffDurabilityPerLevel = 50f;

        /// <summary>
        /// Cache for VanillaShield: the database last searched, the shield found there, and the
        /// frame of the last miss, which spaces out repeat searches.
        /// </summary>
        static ObjectDB shieldDb;
        static SE_Shield shieldSe;
        static int shieldMissFrame;

        public const string Kindling = "PT_StaffKindling";
        public const float KindlingBlunt = 6f, KindlingFire = 7f, KindlingPerLevel = 2f, KindlingEitr = 3f, KindlingStamina = 12f, KindlingDivisor = 6f;

        /// <summary>
        /// Every object built for the rungs, keyed by name: staves by rung id, sower copies by
        /// SpawnAs, shot copies by id plus _Shot, and tamed creatures by SpawnAs plus slot index.
        /// </summary>
        static readonly Dictionary<string, GameObject> made = new();
        /// <summary>
        /// Rung ids whose beam attack CutBeam cut down to a volley. VolleyEnds aborts their looping
        /// attack once every burst is out.
        /// </summary>
        static readonly HashSet<string> volleyStaves = new();
        /// <summary>
        /// An attack firing more than 24 projectiles per press counts as a beam. For example, 10
        /// per burst over 3 bursts is 30, which Source refuses unless the rung sets a volley.
        /// </summary>
        const int MaxVolley = 24;

        public const string BoneCall = "PT_StaffBoneCall", GraveCall = "PT_StaffGraveCall", BarrowCall = "PT_StaffBarrowCall",
            FrostboneCall = "PT_StaffFrostboneCall", WarboneCall = "PT_StaffWarboneCall";
        public const string BoneThrall = "PT_BoneThrall", GraveThrall = "PT_GraveThrall";
        /// <summary>
        /// Each quality above the first adds 25% to a thrall's health in SheetOf and 15% to the
        /// reserve in ReserveOf. At quality 3 that gives ×1.5 health and ×1.3 reserve.
        /// </summary>
        public const float ThrallQualityStep = 0.25f, ReserveQualityStep = 0.15f;
        /// <summary>
        /// Built summoning staves and thralls, keyed by id. They are reused while their objects are
        /// still alive.
        /// </summary>
        static readonly Dictionary<string, GameObject> summon = new();

        /// <summary>
        /// Fitting numbers read by DressStaff. The grip shift moves the model along the head
        /// direction by that fraction of its scaled length. The width fit scales the reference head
        /// width that the model's head may reach.
        /// </summary>
        internal static float StaffGripShift = 0f, StaffWidthFit = 0.01f;
        /// <summary>
        /// Final multiplier on the fitted model scale, so a model fitted to full length ends at 80%
        /// of it.
        /// </summary>
        internal const float StaffSize = 0.8f;
        /// <summary>
        /// Head width DressStaff uses when the reference staff's mesh cannot be measured.
        /// </summary>
        const float VanillaHeadWidth = 0.31f;
        /// <summary>
        /// Each model transform's built position and scale, recorded on first use.
        /// SetTestStaffScale multiplies from these values, so repeated calls do not compound.
        /// </summary>
        static readonly Dictionary<Transform, (Vector3 position, Vector3 scale)> staffBase = new();
        /// <summary>
        /// Attack.GetAttackStamina is reached by reflection. CastStamina invokes it and turns any
        /// failure into 0.
        /// </summary>
        static readonly MethodInfo attackStamina = AccessTools.Method(typeof(Attack), "GetAttackStamina");

        /// <summary>The lifetime of a minion that never withers.</summary>
        internal const float Endless = -1f;
        /// <summary>
        /// The skeleton staff's spawn effect, looked up on first use. When the prefab is absent it
        /// becomes an empty list, so later calls do not search again.
        /// </summary>
        static EffectList spawnFx;

        /// <summary>
        /// The game's summoning staves placed under the reserve rules. VanillaOf searches this
        /// table by staff id.
        /// </summary>
        internal static readonly VanillaCall[] VanillaCalls =
        {
            new VanillaCall { Id = "StaffSkeleton", Life = 600f },
            new VanillaCall { Id = "StaffGreenRoots", Life = 600f },
            new VanillaCall { Id = "StaffRedTroll", Life = 600f },
        };
        /// <summary>
        /// The first creature each vanilla staff spawns. SheetOf reads its health and weapons to
        /// describe the minion.
        /// </summary>
        static readonly Dictionary<string, Character> thrallOfStaff = new();
        public static ConfigEntry<bool> VanillaSummonsSetting;
        /// <summary>
        /// A shared empty level-up list. It is swapped onto vanilla spawners while reserve rules
        /// are on, and stands in when a spawner had no list of its own.
        /// </summary>
        static readonly List<SpawnAbility.LevelUpSettings> noLevelUp = new();
        /// <summary>
        /// Each vanilla staff's original costs and spawner settings, kept so switching back to
        /// vanilla mode can restore them.
        /// </summary>
        static readonly Dictionary<string, Native> natives = new();
        /// <summary>
        /// Maps a creature prefab name to the vanilla staff that spawns it. Sowers fills it, and
        /// ClaimVanilla and VanillaPower read it.
        /// </summary>
        static readonly Dictionary<string, string> vanillaThralls = new();
        /// <summary>
        /// The per-attack answer of AttackSummons. It is held weakly, so an entry goes away with
        /// its attack.
        /// </summary>
        static readonly ConditionalWeakTable<Attack, object> summonsCache = new();
        /// <summary>
        /// A pending vanilla cast matches spawned creatures for ten seconds. Older entries are
        /// ignored, then pruned at the next vanilla cast.
        /// </summary>
        internal const float PendingWait = 10f;
        /// <summary>
        /// Vanilla summoning casts still waiting for their creatures. Entries are added at the
        /// trigger, sized in SpawnAbility.Setup, and counted down as ClaimVanilla takes each
        /// creature.
        /// </summary>
        internal static readonly List<Pending> pending = new();
        /// <summary>
        /// A readable summary of the last extra-minion sizing in Vanilla_Count, with the native
        /// count, extras, eitr and stamina.
        /// </summary>
        internal static string LastCount;

        /// <summary>
        /// Shorthand overloads: a divisor of 5 and no owning staff.
        /// </summary>
        public static void ConfigureSparkBlast(Projectile projectile) => ConfigureSparkBlast(projectile, 5f);

        public static void ConfigureSparkBlast(Projectile projectile, float divisor) => ConfigureSparkBlast(projectile, divisor, null);

        public static void ConfigureSparkBlast(Projectile projectile, float divisor, string owner)
        {
            // A destroyed or null projectile is ignored.
            if (!projectile) return;
            // One rule per projectile. The Done flag turns any later call into a no-op, so a
            // projectile's area is never divided twice.
            CastOnce rule = sparkBlasts.GetValue(projectile, _ => new CastOnce());
            if (rule.Done) return;
            rule.Done = true;
            rule.Divisor = divisor;
            rule.Owner = owner;
            // Example: an area of 4 with divisor 5 becomes 0.8. The first change is logged through
            // Told.
            float was = projectile.m_aoe;
            projectile.m_aoe /= divisor;
            Told("projectile", was, projectile.m_aoe);
        }

        /// <summary>The visual scale of a projectile's hit: one over its blast divisor, or 1 for a projectile that was not shrunk.</summary>
        public static float HitVisual(Projectile p)
        {
            // A projectile with divisor 5 draws its hit at 0.2 scale.
            return p != null && sparkBlasts.TryGetValue(p, out CastOnce r) ? 1f / r.Divisor : 1f;
        }

        /// <summary>Shrinks a projectile fired by a registered staff.</summary>
        public static void FitBlast(Projectile projectile, ItemDrop.ItemData source)
        {
            // Staves are recognised by their drop prefab name, so an item without a drop prefab
            // leaves the projectile at full size.
            string id = source?.m_dropPrefab?.name;
            // The spark staff qualifies even without a table entry, and then gets the /5 fallback
            // from DivisorOf.
            if (projectile && id != null && (id == Spark || blastDivisors.ContainsKey(id)))
                ConfigureSparkBlast(projectile, DivisorOf(id), id);
        }

        /// <summary>
        /// Remembers which weapon fires each projectile burst, so the Setup patch can size
        /// projectiles by the casting weapon. The earlier value travels in the state, so a burst
        /// inside a burst restores the outer weapon afterwards.
        /// </summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.FireProjectileBurst))]
        static class Spark_Source
        {
            static void Prefix(Attack __instance, out ItemDrop.ItemData __state)
            {
                __state = firingSource;
                // The firing weapon comes from AltAttacks.CastWeapon rather than from the attack's
                // own weapon field.
                firingSource = __instance != null ? AltAttacks.CastWeapon(__instance) : null;
            }

            /// <summary>
            /// A finalizer runs even when the burst throws, so the thread-static value never
            /// carries over to a later projectile.
            /// </summary>
            static void Finalizer(ItemDrop.ItemData __state) { firingSource = __state; }
        }

        /// <summary>
        /// Every projectile set up during a burst is checked against the blast table. Outside a
        /// burst, the item the game passes to Setup decides.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        static class Spark_Blast
        {
            static void Postfix(Projectile __instance, ItemDrop.ItemData item)
            {
                FitBlast(__instance, firingSource ?? item);
            }
        }

        /// <summary>Registers a staff's blast divisor.</summary>
        internal static void RegisterBlast(string prefabId, float divisor)
        {
            // Empty ids and non-positive divisors are ignored. A later call for the same id
            // replaces the earlier divisor.
            if (!string.IsNullOrEmpty(prefabId) && divisor > 0f) blastDivisors[prefabId] = divisor;
        }

        /// <summary>How a blast is sized when the staff behind it is not in the table: /5.</summary>
        static float DivisorOf(string prefabId) => prefabId != null && blastDivisors.TryGetValue(prefabId, out float d) ? d : 5f;

        /// <summary>Shrinks an explosion's particles, lights and scale.</summary>
        static void Shrink(GameObject go)
        {
            // Hierarchy scaling makes the particles follow the transform scale set below, instead
            // of keeping their own size.
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule m = ps.main;
                m.scalingMode = ParticleSystemScalingMode.Hierarchy;
            }
            // Lights and the whole transform are divided by the running hit's divisor, or 5 when
            // it has none; for example, a light range of 10 with divisor 5 becomes 2.
            float by = blastingBy > 0f ? blastingBy : 5f;
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.range /= by;
            go.transform.localScale /= by;
        }

        static void Told(string what, float was, float now)
        {
            // HashSet.Add returns false for a key already seen, and that ends the call before
            // logging.
            if (!toldOnce.Add(what)) return;
            Plugin.Log?.LogInfo($"Spark staff: radius ({what}) {was:0.##} -> {now:0.##}");
        }

        static Transform Shelf()
        {
            // Lazily creates a single inactive parent that survives scene loads. Templates
            // instantiated under it stay inactive in the hierarchy, so they never act in the
            // world.
            if (shelf) return shelf;
            GameObject go = new GameObject("PT_StarterStaves_Templates");
            go.SetActive(false);
            Object.DontDestroyOnLoad(go);
            return shelf = go.transform;
        }

        static GameObject Find(ObjectDB db, ZNetScene scene, string id)
        {
            // Looks in the object database first, then among the scene's network prefabs. Either
            // source may still be missing during startup, and then the result is null.
            GameObject g = db?.GetItemPrefab(id);
            if (!g && scene) g = scene.GetPrefab(id);
            return g;
        }

        static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                // The pair is built only when either template is missing. Later calls just
                // register the items again and retry the parts that need the database.
                if (!spark || !blood)
                {
                    GameObject s = null, b = null;
                    try
                    {
                        // Both native staves must exist. If either is absent, nothing is built and
                        // the next Awake or CopyOtherDB tries again.
                        GameObject fireball = Find(db, scene, "StaffFireball");
                        GameObject shield = Find(db, scene, "StaffShield");
                        if (!fireball || !shield) return;
                        Attack fireballAttack = fireball.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
                        // Without the fireball's projectile the spark staff would fire nothing, so
                        // the build waits for a database that has it.
                        if (fireballAttack?.m_attackProjectile == null) return;
                        // Spark costs per cast: 14 stamina, no health, 4 eitr, with a block power
                        // of 4.
                        s = Clone(fireball, Spark, "Посох искры", Skills.SkillType.ElementalMagic, 14f, 0f, 4f, 4f);
                        ItemDrop.ItemData.SharedData s1 = s.GetComponent<ItemDrop>().m_itemData.m_shared;
                        s1.m_description = L.Id("ui.staff.fires-a-fireball-that-explodes", "Fires a fireball that explodes on impact. Uses eitr and stamina; scales with spell, fire and projectile bonuses.");
                        s1.m_damages = FireballDamage(false);
                        s1.m_damagesPerLevel = FireballDamage(true);
                        s1.m_attack = FireballAttack(fireballAttack);

                        // Blood seal costs per cast: 18 stamina, 6 health and 6 eitr, with a block
                        // power of 4.
                        b = Clone(shield, Blood, "Посох кровавой печати", Skills.SkillType.BloodMagic, 18f, 6f, 6f, 4f);
                        ItemDrop.ItemData.SharedData bs = b.GetComponent<ItemDrop>().m_itemData.m_shared;
                        bs.m_description = L.Id("ui.staff.blood-seal-shields-you-and", "Blood Seal shields you and allies within 2.5 metres for 30 seconds. Absorbs 35 damage, +5 per quality; scales with Blood Magic. Uses eitr, stamina and health. Shields do not stack.");
                        // Both damage sets are cleared; the seal shields and deals no damage.
                        bs.m_damages = bs.m_damagesPerLevel = default;
                        // The seal is cast by the trigger itself, not by a projectile.
                        bs.m_attack.m_attackType = Attack.AttackType.None;
                        // With no projectile and no attack type, only Ward_Cast produces the seal,
                        // at the attack's trigger.
                        bs.m_attack.m_attackProjectile = null;
                        BloodStaffBases.Apply(Blood, bs);
                        WeaponAffixes.Register(Spark, WeaponKind.ElementalMagic);
                        WeaponAffixes.Register(Blood, WeaponKind.BloodMagic);
                        // The checks run before the templates are stored, so a broken pair goes to
                        // the catch below and is never registered.
                        ValidateStaff(s); ValidateStaff(b);
                        // The spark clone must still fire the fireball's own projectile object, or
                        // the build throws.
                        if (s.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack.m_attackProjectile != fireballAttack.m_attackProjectile)
                            throw new InvalidOperationException("Starter fireball lost its native projectile");
                        spark = s; blood = b;
                    }
                    catch
                    {
                        // Half-built clones are destroyed before rethrowing, so a failure leaves
                        // nothing on the shelf. The outer catch logs the error.
                        GameObject[] partial = { s, b };
                        foreach (GameObject go in partial) if (go) Object.DestroyImmediate(go);
                        throw;
                    }
                }
                // The items are registered on every call. The effect and the recipes below need a
                // database.
                Content.Item(spark); Content.Item(blood);
                if (!db) return;
                // The shared status effect is created once and reused by every seal cast.
                if (!ward)
                {
                    ward = StatusTemplates.New<StarterBloodShield>(Ward);
                    ward.m_name = L.Id("ui.staff.blood-seal", "Blood Seal"); ward.m_ttl = WardDuration;
                    // World level adds nothing to the absorb; the amount comes from SealWard.
                    ward.m_absorbDamageWorldLevel = 0f;
                    ward.m_levelUpSkillOnBreak = Skills.SkillType.BloodMagic;
                    ward.m_levelUpSkillFactor = 1f;
                    // If the template has no icon, the blood staff's own icon is used, and it may
                    // be replaced by the native shield's icon below.
                    if (ward.m_icon == null) ward.m_icon = blood.GetComponent<ItemDrop>().m_itemData.GetIcon();
                }
                // The native shield's own look, borrowed onto the shared effect.
                if (!wardLook)
                {
                    // Tried on every call until VanillaShield finds the game's shield; wardLook
                    // then stops further attempts.
                    SE_Shield vanilla = VanillaShield(db);
                    if (vanilla != null)
                    {
                        ward.m_startEffects = vanilla.m_startEffects;
                        ward.m_hitEffects = vanilla.m_hitEffects;
                        ward.m_breakEffects = vanilla.m_breakEffects;
                        if (vanilla.m_icon != null) ward.m_icon = vanilla.m_icon;
                        wardLook = true;
                    }
                }
                // The effect is added only once, so repeated Ensure calls never list it twice.
                if (!db.m_StatusEffects.Contains(ward)) db.m_StatusEffects.Add(ward);
                // The workbench comes from the scene's prefab when the scene is loaded.
                CraftingStation bench = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
                if (!bench)
                {
                    // Without the scene, the workbench is taken from the game's own recipes.
                    foreach (Recipe recipe in db.m_recipes)
                        if (recipe.m_craftingStation && recipe.m_craftingStation.m_name == "$piece_workbench")
                        { bench = recipe.m_craftingStation; break; }
                }
                // Without a workbench no recipes are added, and a later call tries again.
                if (!bench) return;
                // Spark recipe: 10 Wood, 4 Resin, 2 Coal and 1 SurtlingCore. Through
                // StarterRequirement each upgrade costs only 5, 2, 1 and 0 of them.
                Recipe(db, spark, bench, new[] { "Wood", "Resin", "Coal", "SurtlingCore" }, new[] { 10, 4, 2, 1 }, new[] { 5, 2, 1, 0 });
                // Blood seal recipe: 10 Wood, 4 LeatherScraps and 4 Raspberry, with upgrades
                // costing 5, 2 and 2.
                Recipe(db, blood, bench, new[] { "Wood", "LeatherScraps", "Raspberry" }, new[] { 10, 4, 4 }, new[] { 5, 2, 2 });
                // The elemental staves are built after the starter pair and use the same
                // workbench.
                EnsureGap(db, scene, bench);
            }
            catch (Exception e) { Plugin.Log?.LogError("Starter staves registration: " + e); }
        }

        /// <summary>Damages for a fireball hit: 8 fire and 6 blunt, 3 fire and 1 blunt per level.</summary>
        public static HitData.DamageTypes FireballDamage(bool upgrade) =>
            new HitData.DamageTypes { m_fire = upgrade ? 3 : 8, m_blunt = upgrade ? 1 : 6 };

        /// <summary>The fireball's own projectile attack, with the spark staff's costs.</summary>
        public static Attack FireballAttack(Attack source)
        {
            // Only a projectile-type attack is accepted; anything else aborts the spark build
            // through Ensure's catch.
            if (source is not { m_attackType: Attack.AttackType.Projectile })
                throw new InvalidOperationException("Starter fireball requires StaffFireball's native projectile attack");
            // The same costs as the spark clone: 14 stamina, no health and 4 eitr.
            return StarterAttack(source, 14f, 0f, 4f);
        }

        static GameObject Clone(GameObject source, string id, string name, Skills.SkillType skill, float stamina, float health, float eitr, float block)
        {
            // Instantiated under the inactive shelf, so the copy never wakes in the world. It is
            // also switched off while its data is rewritten.
            GameObject clone = Object.Instantiate(source, Shelf());
            clone.SetActive(false);
            clone.name = id;
            ItemDrop drop = clone.GetComponent<ItemDrop>();
            // The item data is cloned first so the copy stops sharing its item-data instance with
            // the source.
            drop.m_itemData = drop.m_itemData.Clone();
            // Its own shared data and icon array, so edits stay off the source staff.
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            // The drop prefab points back at the clone. Every later check recognises the staff by
            // this prefab's name.
            drop.m_itemData.m_dropPrefab = clone;
            ItemDrop.ItemData.SharedData item = drop.m_itemData.m_shared;
            // The icon array is copied so later icon changes leave the source staff's icons
            // untouched.
            item.m_icons = (Sprite[])item.m_icons.Clone();
            item.m_name = L.Id("item." + id + ".name", name);
            // Block power is flat, with no growth per level.
            item.m_skillType = skill; item.m_blockPower = block; item.m_blockPowerPerLevel = 0f;
            item.m_weight = 1.5f;
            // Three quality levels, and durability that wears with use and is set from the shared
            // constants.
            item.m_maxQuality = 3;
            item.m_maxDurability = StaffDurability; item.m_durabilityPerLevel = StaffDurabilityPerLevel;
            item.m_useDurability = true;
            // The primary attack is rebuilt with the given costs, and the secondary attack is
            // emptied.
            item.m_attack = StarterAttack(item.m_attack, stamina, health, eitr);
            item.m_secondaryAttack = new Attack();
            // Ammo, the consume and attack status effects and the on-hit spawns are cleared, so
            // the copy carries none of the source staff's extra behaviour.
            item.m_ammoType = ""; item.m_consumeStatusEffect = null; item.m_attackStatusEffect = null;
            item.m_spawnOnHit = null; item.m_spawnOnHitTerrain = null; item.m_attackForce = 5f;
            item.m_backstabBonus = 1f;
            // The item instance starts at the base durability of 200.
            drop.m_itemData.m_durability = StaffDurability;
            // The parent shelf is inactive, so the clone stays inactive in the hierarchy even with
            // its own flag turned on.
            clone.SetActive(true);
            return clone;
        }

        /// <summary>A clone of the native primary attack with the given per-cast costs and no held drain.</summary>
        public static Attack StarterAttack(Attack source, float stamina, float health, float eitr)
        {
            // A clone without a primary animation could not play its cast, so the build stops
            // here.
            if (source == null || string.IsNullOrEmpty(source.m_attackAnimation))
                throw new InvalidOperationException("Starter staff needs a native primary cast animation");
            Attack attack = source.Clone();
            attack.m_attackStamina = stamina;
            attack.m_attackEitr = eitr;
            attack.m_attackHealth = health;
            // The percentage health cost is cleared, so only the flat health cost applies, such as
            // the seal's 6.
            attack.m_attackHealthPercentage = 0f;
            // A low health does not block the attack.
            attack.m_attackHealthLowBlockUse = true;
            attack.m_consumeItem = false;
            // Earlier projectiles are not destroyed, and nothing spawns on trigger or on hit.
            attack.m_destroyPreviousProjectile = false;
            attack.m_spawnOnTrigger = null;
            attack.m_spawnOnHit = null;
            attack.m_spawnOnHitChance = 0f;
            // Draw drains and reloading are off, so one press pays its costs once.
            attack.m_drawEitrDrain = 0f;
            attack.m_drawStaminaDrain = 0f;
            attack.m_requiresReload = false;
            return attack;
        }

        static void Recipe(ObjectDB db, GameObject item, CraftingStation station, string[] ids, int[] amounts, int[] upgrades, int minLevel = 1)
        {
            // A recipe for this item already in the database ends the call, so repeated database
            // events add it only once.
            foreach (Recipe r in db.m_recipes)
                if (r.m_item == item.GetComponent<ItemDrop>()) return;
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = item.name + "_Recipe";
            // The station that crafts the staff also repairs it.
            recipe.m_item = item.GetComponent<ItemDrop>(); recipe.m_amount = 1; recipe.m_enabled = true;
            recipe.m_craftingStation = station; recipe.m_repairStation = station;
            recipe.m_minStationLevel = minLevel;
            // Filled in order. A missing ingredient abandons the whole recipe before it is
            // registered.
            Piece.Requirement[] resources = new Piece.Requirement[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ItemDrop ingredient = db.GetItemPrefab(ids[i])?.GetComponent<ItemDrop>();
                if (!ingredient) return; // A missing ingredient is a recipe that cannot be finished.
                // Example: Wood with amount 10 and per-level 5 costs 10 to craft; the UpgradeCost
                // patch then charges 5 per upgrade.
                resources[i] = new StarterRequirement { m_resItem = ingredient, m_amount = amounts[i], m_amountPerLevel = upgrades[i] };
            }
            recipe.m_resources = resources;
            Content.Recipe(recipe);
        }

        /// <summary>The orb's flight: two seconds, no gravity or drag, endless bounces, no area and no spawns.</summary>
        public static void ConfigureOrb(Projectile p)
        {
            // Zero area means the orb hits only with its 0.2 ray, over its two-second life.
            p.m_ttl = 2f; p.m_gravity = 0f; p.m_drag = 0f; p.m_aoe = 0f; p.m_rayRadius = 0.2f;
            p.m_hitMidFlight = false; p.m_canHitWater = false;
            // Unlimited full-power bounces with no roughness keep the orb moving until its life
            // ends, unless it stops on terrain.
            p.m_bounce = true; p.m_maxBounces = int.MaxValue; p.m_minBounceVel = 0f; p.m_bouncePower = 1f; p.m_bounceRoughness = 0f; p.m_onlyStopOnTerrain = true;
            // The orb never hits its owner or friends and stays after each hit. Orb_Hit makes it
            // pass through creatures.
            p.m_hitOwner = false; p.m_hitFriendly = false; p.m_noDamageFriendly = true; p.m_onlySpawnedProjectilesDealDamage = false; p.m_stayAfterHitDynamic = p.m_stayAfterHitStatic = true;
            p.m_attachToClosestBone = p.m_attachToRigidBody = false;
            // All spawns are cleared, with an empty list rather than null for the random spawns.
            p.m_spawnOnHit = null; p.m_spawnOnTtl = false; p.m_spawnItem = null; p.m_respawnItemOnHit = false; p.m_randomSpawnOnHit = new List<GameObject>();
            p.m_hideOnHit = null; p.m_stopEmittersOnHit = false; p.m_canChangeVisuals = false;
        }

        /// <summary>The first material with a shader on the source's renderers.</summary>
        static Material NativeOrbMaterial(GameObject source)
        {
            // Searches inactive children too, and returns the first material that has a shader;
            // null when there is none.
            foreach (Renderer renderer in source.GetComponentsInChildren<Renderer>(true))
                foreach (Material mat in renderer.sharedMaterials)
                    if (mat && mat.shader) return mat;
            return null;
        }

        static Material OrbMaterial(Material native)
        {
            // A new material built from the native one, so tinting leaves the source's shared
            // material unchanged.
            Material mat = new Material(native);
            Color blue = new Color(0.1f, 0.6f, 1f);
            // Each listed colour property the shader has is set to the same blue; properties it
            // lacks are skipped.
            foreach (string prop in new[] { "_Color", "_TintColor", "_MainColor", "_BaseColor" })
                if (mat.HasProperty(prop)) mat.SetColor(prop, blue);
            if (mat.HasProperty("_EmissionColor"))
            {
                // Emission is three times the base blue, so the orb glows brighter than its tint.
                mat.EnableKeyword("_EMISSION"); mat.SetColor("_EmissionColor", blue * 3f);
            }
            return mat;
        }

        static GameObject Shape(Transform parent, PrimitiveType type, Vector3 pos, Vector3 scale, Material mat)
        {
            GameObject part = GameObject.CreatePrimitive(type);
            part.transform.SetParent(parent, false); part.transform.localPosition = pos; part.transform.localScale = scale;
            // CreatePrimitive leaves a collider on every shape; the visual must stay non-physical.
            Object.DestroyImmediate(part.GetComponent<Collider>()); part.GetComponent<Renderer>().sharedMaterial = mat;
            return part;
        }

        static void ValidateStaff(GameObject item)
        {
            ItemDrop.ItemData d = item.GetComponent<ItemDrop>().m_itemData;
            // A staff must be a weapon with a primary attack, an icon and an attach child for the
            // hand. Anything else throws, so the caller can destroy the clone.
            if (!d.IsWeapon() || !d.HavePrimaryAttack() || d.GetIcon() == null || item.transform.Find("attach") == null)
                throw new InvalidOperationException("Invalid starter staff assets/primary animation: " + item.name);
            Plugin.Log?.LogInfo("Starter staff ready: " + item.name + ", itemType=" + d.m_shared.m_itemType + ", primary=" + d.m_shared.m_attack.m_attackAnimation + ", eitr=" + d.m_shared.m_attack.m_attackEitr);
        }

        static void StripOrbTemplate(GameObject go)
        {
            // Keep the projectile and its network sync; strip every other script, sound and child.
            foreach (MonoBehaviour behavior in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (!(behavior is Projectile) && !(behavior is ZNetView) && !(behavior is ZSyncTransform)) Object.DestroyImmediate(behavior);
            // Audio sources are removed as well, so the template makes no sound.
            foreach (AudioSource a in go.GetComponentsInChildren<AudioSource>(true)) Object.DestroyImmediate(a);
            // Children are removed from the last index down, so each removal leaves the indices
            // still to visit unchanged.
            for (int i = go.transform.childCount - 1; i >= 0; i--) Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
        }

        static void ReplaceOrbVisual(GameObject go, Material native)
        {
            // Without a native material, the projectile's own visual is kept unchanged.
            if (!native)
            {
                Plugin.Log?.LogWarning("Starter orb: native material unavailable; retaining safe native visual, recipes still register");
                return;
            }
            Material mat = OrbMaterial(native);
            // Every native renderer, light and particle system is switched off, and particles are
            // cleared, so only the new sphere shows.
            foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true)) renderer.enabled = false;
            foreach (Light light in go.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (ParticleSystem ps in go.GetComponentsInChildren<ParticleSystem>(true)) { ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear); ps.GetComponent<Renderer>().enabled = false; }
            // A sphere 0.35 across, placed at the projectile's origin with the tinted material.
            GameObject orb = Shape(go.transform, PrimitiveType.Sphere, Vector3.zero, Vector3.one * 0.35f, mat);
            // Set as the projectile's visual, so the projectile treats the sphere as its look.
            go.GetComponent<Projectile>().m_visual = orb;
            // A blue light with range 3 travels with the orb.
            Light lamp = orb.AddComponent<Light>();
            lamp.color = new Color(0.2f, 0.65f, 1f); lamp.range = 3f; lamp.intensity = 1.5f;
        }

        /// <summary>Seals the caster, nearby players outside PvP and nearby living minions under the shared shield,
        /// worth 35 at quality one and 5 more per quality, scaled by Blood Magic and outgoing bonuses.</summary>
        internal static void SealWard(Player owner, int quality)
        {
            // Giving the hit Blood Magic as its skill lets the outgoing-bonus query see the seal
            // as a Blood Magic effect.
            HitData hit = new HitData { m_skill = Skills.SkillType.BloodMagic };
            hit.SetAttacker(owner);
            StatSet stats = Progress.Current?.Stats;
            // Without tree stats the multiplier is 1, and a negative multiplier is clamped to 0.
            float mult = stats != null ? Mathf.Max(Effects.ContextOutgoingMult(Skills.SkillType.BloodMagic, hit, stats, owner), 0f) : 1f;
            // Quality is clamped to 1–3. Example: quality 2, Blood Magic 50, multiplier 1 gives
            // (35 + 5) × 1.5 = 60.
            float absorb = (35 + 5 * (Mathf.Clamp(quality, 1, 3) - 1)) * (1f + owner.GetSkillLevel(Skills.SkillType.BloodMagic) / 100f) * mult;
            // The shared effect is found by the stable hash of its name, the same id that Ensure
            // registered.
            int hash = Ward.GetStableHashCode();
            foreach (Player player in Player.GetAllPlayers())
            {
                if (!player || player.IsDead()) continue;
                // Squared distance is compared with 2.5 squared, which is 6.25, so no square root
                // is needed.
                if ((player.transform.position - owner.transform.position).sqrMagnitude > WardRadius * WardRadius) continue;
                // The caster is always sealed; other players are sealed only while their PvP is
                // off. The absorb goes in as the effect's last argument, and resetTime restarts an
                // existing seal instead of stacking a second one.
                if (player == owner || !player.IsPVPEnabled())
                    player.GetSEMan().AddStatusEffect(hash, true, 0, absorb, -1);
            }
            // The search around the caster also returns players; they only pass the filter below
            // if they carry an active MinionLife.
            List<Character> near = new List<Character>();
            Character.GetCharactersInRange(owner.transform.position, WardRadius, near);
            foreach (Character character in near)
            {
                MinionLife life = character && !character.IsDead() ? character.GetComponent<MinionLife>() : null;
                // Only minions whose MinionLife is active are sealed; dead characters and
                // characters without it are skipped.
                if (life && life.Active) character.GetSEMan().AddStatusEffect(hash, true, 0, absorb, -1);
            }
        }

        /// <summary>The game's own staff shield effect, cached per database; a miss is retried after 300 frames.</summary>
        public static SE_Shield VanillaShield(ObjectDB db = null)
        {
            // Defaults to the current database; with none, the cache is left as it is.
            db = db ?? ObjectDB.instance;
            if (!db) return null;
            // A hit is reused for the same database. A miss is reused for 300 frames, so a miss at
            // frame 1000 is searched again at frame 1300.
            if (shieldDb == db && (shieldSe || Time.frameCount - shieldMissFrame < 300)) return shieldSe;
            SE_Shield found = null;
            // The search starts at the shield staff's own attack status effect.
            ItemDrop.ItemData.SharedData shared = db.GetItemPrefab("StaffShield")?.GetComponent<ItemDrop>()?.m_itemData.m_shared;
            if (shared != null)
            {
                // If that is not a shield, the Aoe components of both attacks' projectile and
                // trigger spawn are checked, along with the projectile's on-hit spawn.
                found = shared.m_attackStatusEffect as SE_Shield;
                foreach (Attack attack in new[] { shared.m_attack, shared.m_secondaryAttack })
                {
                    // The loop ends once a shield is found or an attack slot is empty.
                    if (found || attack == null) break;
                    foreach (GameObject go in new[] { attack.m_attackProjectile, attack.m_spawnOnTrigger })
                    {
                        if (found || !go) continue;
                        List<Aoe> aoes = new List<Aoe>(go.GetComponentsInChildren<Aoe>(true));
                        Projectile projectile = go.GetComponent<Projectile>();
                        // The projectile's on-hit spawn is searched too, since the shield area may
                        // only appear when the projectile lands.
                        if (projectile && projectile.m_spawnOnHit) aoes.AddRange(projectile.m_spawnOnHit.GetComponentsInChildren<Aoe>(true));
                        foreach (Aoe aoe in aoes)
                            if (!found && !string.IsNullOrEmpty(aoe.m_statusEffect))
                                found = db.GetStatusEffect(aoe.m_statusEffect.GetStableHashCode()) as SE_Shield;
                    }
                }
            }
            // The mod's own shield never counts as the game's, so the seal cannot borrow its own
            // look.
            if (found is StarterBloodShield) found = null;
            if (!found)
            {
                // Fallback: the first shield effect in the database that is not the mod's.
                foreach (StatusEffect se in db.m_StatusEffects)
                    if (se is SE_Shield shieldEffect && !(se is StarterBloodShield)) { found = shieldEffect; break; }
            }
            // The result is cached against this database, and a miss records the frame that starts
            // the 300-frame wait.
            shieldDb = db;
            shieldSe = found;
            if (!found) shieldMissFrame = Time.frameCount;
            return found;
        }

        public static int VanillaShieldHash()
        {
            SE_Shield shield = VanillaShield();
            // 0 means no native shield was found.
            return shield ? shield.NameHash() : 0;
        }

        /// <summary>
        /// One projectile per press keeps the rung's damage whole.
        /// </summary>
        static HitData.DamageTypes Blow(Rung r, bool perLevel) => Blow(r, perLevel, 1);

        /// <summary>A rung's damage split evenly over the projectiles one press fires.</summary>
        static HitData.DamageTypes Blow(Rung r, bool perLevel, int shots)
        {
            // Example: a rung with 12 element and 4 blunt that fires 4 projectiles deals 3 element
            // and 1 blunt per projectile. Per-level damage carries no blunt.
            float split = Mathf.Max(1, shots);
            float element = (perLevel ? r.PerLevel : r.Element) / split;
            HitData.DamageTypes damage = new HitData.DamageTypes { m_blunt = perLevel ? 0f : r.Blunt / split };
            switch (r.Kind)
            {
                case Element.Fire: damage.m_fire = element; break;
                case Element.Poison: damage.m_poison = element; break;
                case Element.Frost: damage.m_frost = element; break;
                // Lightning also takes any element value not matched above.
                default: damage.m_lightning = element; break;
            }
            return damage;
        }

        /// <summary>The first staff in the rung's list whose projectile attack can be cloned; the fireball otherwise.</summary>
        static GameObject Source(ObjectDB db, ZNetScene scene, Rung r, GameObject fallback)
        {
            // A rung without a source list uses the fireball.
            if (r.From == null) return fallback;
            foreach (string id in r.From)
            {
                GameObject staff = Find(db, scene, id);
                if (!staff)
                {
                    // A staff the game lacks is skipped, and the next id in the list is tried.
                    LogOnce.Say("[Staves]", r.Id + ": the game has no " + id, false);
                    continue;
                }
                Attack attack = staff.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack;
                // Only projectile attacks with a projectile prefab qualify, since only their area
                // can be shrunk.
                if (attack == null || attack.m_attackType != Attack.AttackType.Projectile || !attack.m_attackProjectile)
                {
                    Refuse(r, id, "does not hit with a projectile, and its area cannot be shrunk");
                    continue;
                }
                // Shots per press are projectiles times bursts, each counted as at least 1.
                int shots = Mathf.Max(1, attack.m_projectiles) * Mathf.Max(1, attack.m_projectileBursts);
                // A beam of more than 24 shots is refused unless the rung sets a volley, which
                // CutBeam then applies.
                if (shots > MaxVolley && r.Volley <= 0)
                {
                    Refuse(r, id, "pours a beam (" + shots + " projectiles), not a volley");
                    continue;
                }
                Projectile projectile = attack.m_attackProjectile.GetComponent<Projectile>();
                // A projectile that spawns things on hit is refused unless the rung has sow damage
                // above zero to describe them.
                if (projectile && (projectile.m_spawnOnHit || projectile.m_spawnItem != null || (projectile.m_randomSpawnOnHit != null && projectile.m_randomSpawnOnHit.Count > 0)) && r.Spawn <= 0f)
                {
                    Refuse(r, id, "spawns its own thing on hit, and the rung numbers do not cover that");
                    continue;
                }
                return staff;
            }
            // When nothing in the list fits, the fireball is used and the miss is logged.
            LogOnce.Say("[Staves]", r.Id + ": no fitting staff found, look taken from the fireball", true);
            return fallback;
        }

        /// <summary>Cuts a beam attack down to the rung's volley.</summary>
        static void CutBeam(Rung r, Attack attack)
        {
            // Only rungs with a volley and attacks of more than 24 shots are cut; anything else
            // returns unchanged.
            int shots = Mathf.Max(1, attack.m_projectiles) * Mathf.Max(1, attack.m_projectileBursts);
            if (r.Volley <= 0 || shots <= MaxVolley) return;
            int perBurst = Mathf.Max(1, attack.m_projectiles);
            // Example: 30 per burst in 1 burst with volley 6 gives 6 projectiles in 6/6 = 1 burst.
            // 2 per burst in 20 bursts with volley 8 gives 2 projectiles in 8/2 = 4 bursts.
            if (perBurst > r.Volley)
            {
                attack.m_projectiles = r.Volley;
                perBurst = r.Volley;
            }
            attack.m_projectileBursts = Mathf.Max(1, r.Volley / perBurst);
            // Costs are paid once per press, not once per burst.
            attack.m_perBurstResourceUsage = false;
            // Recorded so VolleyEnds stops the looping attack after the last burst.
            volleyStaves.Add(r.Id);
            Plugin.Log?.LogInfo("[Staves] " + r.Id + ": beam of " + shots + " projectiles cut to a volley of " + attack.m_projectiles + "x" + attack.m_projectileBursts + ", interval " + attack.m_burstInterval.ToString("0.00") + ", loop " + attack.m_loopingAttack);
        }

        static void Refuse(Rung r, string from, string why)
        {
            LogOnce.Say("[Staves]", r.Id + ": " + from + " " + why + " - taking the next one in the list", true);
        }

        /// <summary>Builds and registers the elemental staves of the rung table, with their recipes.</summary>
        static void EnsureGap(ObjectDB db, ZNetScene scene, CraftingStation bench)
        {
            GameObject fireball = Find(db, scene, "StaffFireball");
            // Without the fireball and its projectile there is no fallback look, so no rung is
            // built.
            if (!fireball) return;
            if (fireball.GetComponent<ItemDrop>()?.m_itemData.m_shared.m_attack?.m_attackProjectile == null) return;
            // With a scene present, objects built earlier are registered again as prefabs.
            if (scene)
                foreach (GameObject go in made.Values) Register(scene, go);
            foreach (Rung r in rungs)
            {
                // Each rung is built once; a destroyed object is rebuilt.
                if (!made.TryGetValue(r.Id, out GameObject staff) || !staff)
                {
                    GameObject built = null;
                    try
                    {
                        GameObject source = Source(db, scene, r, fireball);
                        Attack native = source.GetComponent<ItemDrop>().m_itemData.m_shared.m_attack;
                        built = Clone(source, r.Id, r.Name, Skills.SkillType.ElementalMagic, r.Stamina, 0f, r.Eitr, r.Block);
                        ItemDrop.ItemData.SharedData shared = built.GetComponent<ItemDrop>().m_itemData.m_shared;
                        shared.m_description = L.Id("ui.staff." + r.Id + ".about", r.About);
                        // The attack is cloned again from the chosen source's native attack with
                        // the rung's costs, replacing the one Clone built.
                        shared.m_attack = StarterAttack(native, r.Stamina, 0f, r.Eitr);
                        // Damage is split after the cut, so it uses the final shot count; volley
                        // 6, for example, divides the rung's damage by 6.
                        CutBeam(r, shared.m_attack);
                        int shots = Mathf.Max(1, shared.m_attack.m_projectiles) * Mathf.Max(1, shared.m_attack.m_projectileBursts);
                        shared.m_damages = Blow(r, false, shots);
                        shared.m_damagesPerLevel = Blow(r, true, shots);
                        // The clone must still fire the native projectile before Sprout may swap
                        // in a sowing copy.
                        if (shared.m_attack.m_attackProjectile != native.m_attackProjectile)
                            throw new InvalidOperationException(r.Id + " lost its native projectile");
                        // A sowing rung gets its own projectile copy; any other rung keeps the
                        // native projectile.
                        shared.m_attack.m_attackProjectile = Sprout(scene, r, native.m_attackProjectile);
                        ValidateStaff(built);
                        WeaponAffixes.Register(r.Id, WeaponKind.ElementalMagic);
                        // The blast table entry lets FitBlast shrink this staff's projectiles by
                        // the rung's divisor.
                        RegisterBlast(r.Id, r.Divisor);
                        made[r.Id] = staff = built;
                        Plugin.Log?.LogInfo("Staff ready: " + r.Id + ", look from " + source.name + ", area /" + r.Divisor + ", projectile "
                            + (shared.m_attack.m_attackProjectile ? shared.m_attack.m_attackProjectile.name : "none") + ", projectiles per press " + shots
                            + ", damage " + shared.m_damages.GetTotalDamage().ToString("0.0") + " per projectile, " + (shared.m_damages.GetTotalDamage() * shots).ToString("0") + " per press");
                    }
                    catch (Exception e)
                    {
                        // A failed rung is destroyed and skipped, and the other rungs still build.
                        if (built) Object.DestroyImmediate(built);
                        LogOnce.Say("[Staves]", r.Id + " not built: " + e.Message, true);
                        continue;
                    }
                }
                // Registration and the recipe run for both new and cached staves; Recipe skips
                // items that already have one.
                Content.Item(staff);
                if (db && bench) Recipe(db, staff, bench, r.Mats, r.Amounts, r.Upgrades, r.Bench);
            }
        }

        internal static bool IsSown(Character c) => c && c.GetComponent<Sown>();

        internal static Sown SownOf(Character c) => c ? c.GetComponent<Sown>() : null;

        /// <summary>
        /// Bench level 1 maps to stage value 0, clamped to 0–7. Bench 3, for example, gives stage
        /// value 2.
        /// </summary>
        static EnemyDifficulty.Stage StageOf(Rung r) => (EnemyDifficulty.Stage)Mathf.Clamp(r.Bench - 1, 0, 7);

        /// <summary>The sheet of the creature a spawning staff sows, or null for any other item.</summary>
        internal static MinionSheet SownSheet(ItemDrop.ItemData item, StatSet s)
        {
            string id = item?.m_dropPrefab?.name;
            if (id == null) return null;
            Rung rung = null;
            // Only rungs with sow damage above zero have a sheet.
            foreach (Rung r in rungs)
                if (r.Id == id && r.Spawn > 0f) { rung = r; break; }
            if (rung == null) return null;
            // The stage from the bench, possibly raised by the item's ascension, becomes one
            // factor applied to both damage and health.
            float stage = EnemyDifficulty.MinionStageFactor(Loot.ItemAscension.MinionStage(item, StageOf(rung)));
            // Both figures are also scaled by the per-staff power tunables, each at least 0.05.
            float damage = rung.Spawn * stage * VanillaPowerOf(rung.Id, false);
            float health = rung.SpawnHealth * stage * VanillaPowerOf(rung.Id, true);
            // Full damage adds the flat minion bonus and then the summed percent increase, floored
            // at zero. Example: damage 20, flat 5, increase 0.5 gives 37.5.
            float flat = s?.Flat(Stat.MinionDamagePct) ?? 0f;
            float increase = (s?.Get(Stat.MinionDamagePct) ?? 0f) + CreatureBonuses.MinionDamageIncrease(s);
            return new MinionSheet
            {
                Damage = damage,
                DamageFull = (damage + flat) * Mathf.Max(0f, 1f + increase),
                Health = health,
                HealthFull = health * CreatureBonuses.MinionHealthFactor(s)
            };
        }

        /// <summary>For a rung that sows creatures: a copy of the projectile that spawns a tamed copy of its spawner.</summary>
        static GameObject Sprout(ZNetScene scene, Rung r, GameObject projectile)
        {
            // Rungs that do not sow, or lack a target name or projectile, keep the native
            // projectile.
            if (r.Spawn <= 0f || string.IsNullOrEmpty(r.SpawnAs) || !projectile) return projectile;
            Projectile flight = projectile.GetComponent<Projectile>();
            // The sower is the object the native projectile spawns on hit.
            GameObject sower = flight ? flight.m_spawnOnHit : null;
            if (!sower)
            {
                LogOnce.Say("[Staves]", r.Id + ": projectile spawns nothing, nothing to sow", true);
                return projectile;
            }
            Plugin.Log?.LogInfo("[Staves] " + r.Id + ": projectile spawns " + sower.name + " [" + Parts(sower) + "]");
            // The sower copy is built once under its SpawnAs name, then tamed, which rewrites its
            // spawn lists in place.
            if (!made.TryGetValue(r.SpawnAs, out GameObject sowerCopy) || !sowerCopy)
            {
                sowerCopy = Object.Instantiate(sower, Shelf());
                sowerCopy.name = r.SpawnAs;
                made[r.SpawnAs] = sowerCopy;
                Tame(scene, r, sowerCopy);
                Plugin.Log?.LogInfo("[Staves] sower copy: " + sowerCopy.name + " [" + Parts(sowerCopy) + "]");
            }
            // Registered on every call, so a newly loaded scene learns the prefab.
            Register(scene, sowerCopy);
            string shotId = r.Id + "_Shot";
            if (!made.TryGetValue(shotId, out GameObject shot) || !shot)
            {
                // The projectile copy is built once. Its on-hit spawn points at the tamed sower,
                // and the other spawn routes are cleared.
                shot = Object.Instantiate(projectile, Shelf());
                shot.name = shotId;
                Projectile shotFlight = shot.GetComponent<Projectile>();
                if (shotFlight)
                {
                    shotFlight.m_spawnOnHit = sowerCopy;
                    shotFlight.m_spawnItem = null;
                    shotFlight.m_randomSpawnOnHit = new List<GameObject>();
                }
                made[shotId] = shot;
                Plugin.Log?.LogInfo("[Staves] projectile copy: " + shot.name + ", spawns " + (shot.GetComponent<Projectile>()?.m_spawnOnHit?.name ?? "nothing"));
            }
            Register(scene, shot);
            return shot;
        }

        /// <summary>The notable component types on an object and its children, for the log.</summary>
        static string Parts(GameObject go)
        {
            if (!go) return "";
            List<string> names = new List<string>();
            foreach (Component component in go.GetComponentsInChildren<Component>(true))
            {
                if (!component) continue;
                string name = component.GetType().Name;
                // Only these type names are listed, each once, in the order first met.
                if (name == "Character" || name == "Humanoid" || name == "Aoe" || name == "Projectile" || name == "MonsterAI" || name == "ZNetView"
                    || name == "SpawnArea" || name == "SpawnAbility" || name == "Growup" || name == "Tameable")
                {
                    if (!names.Contains(name)) names.Add(name);
                }
            }
            return string.Join(", ", names.ToArray());
        }

        /// <summary>Replaces every creature a sower spawns with a tamed copy carrying the rung's damage, health and size.</summary>
        static void Tame(ZNetScene scene, Rung r, GameObject sower)
        {
            // Every SpawnAbility in the sower, including inactive children.
            foreach (SpawnAbility ability in sower.GetComponentsInChildren<SpawnAbility>(true))
            {
                GameObject[] prefabs = ability.m_spawnPrefab;
                if (prefabs == null) continue;
                for (int i = 0; i < prefabs.Length; i++)
                {
                    GameObject source = prefabs[i];
                    if (!source) continue;
                    // Each slot gets its own tamed prefab, named SpawnAs plus the slot index.
                    string id = r.SpawnAs + "_" + i;
                    if (!made.TryGetValue(id, out GameObject tamed) || !tamed)
                    {
                        tamed = Object.Instantiate(source, Shelf());
                        tamed.name = id;
                        Character character = tamed.GetComponent<Character>();
                        // Health comes from the rung when it is set; zero keeps the source's
                        // health.
                        if (character && r.SpawnHealth > 0f) character.m_health = r.SpawnHealth;
                        // A scale other than 0 or 1 resizes the copy and turns on scale syncing in
                        // its ZSyncTransform.
                        if (r.SpawnScale > 0f && r.SpawnScale != 1f)
                        {
                            tamed.transform.localScale *= r.SpawnScale;
                            ZSyncTransform sync = tamed.GetComponent<ZSyncTransform>();
                            if (sync) sync.m_syncScale = true;
                        }
                        // The Sown marker carries the rung's damage, element, staff and stage;
                        // SownBlow rewrites each blow from it.
                        Sown sown = tamed.AddComponent<Sown>();
                        sown.Damage = r.Spawn;
                        sown.Kind = r.Kind;
                        sown.Staff = r.Id;
                        sown.Stage = StageOf(r);
                        // The difficulty stage is registered under the tamed prefab's name.
                        EnemyDifficulty.SetStage(id, sown.Stage);
                        Minions.Tag(tamed);
                        made[id] = tamed;
                        Plugin.Log?.LogInfo("[Staves] tamed: " + source.name + " -> " + tamed.name + ", health " + (character ? character.m_health.ToString("0") : "no Character")
                            + ", height " + tamed.transform.localScale.x.ToString("0.00") + " [" + Parts(tamed) + "]");
                    }
                    Register(scene, tamed);
                    // The slot in the sower's array is replaced in place, so the sower spawns the
                    // tamed copy instead of the source.
                    prefabs[i] = tamed;
                }
            }
        }

        static void Register(ZNetScene scene, GameObject go) => Content.Prefab(go);

        internal static Call CallOf(string id)
        {
            foreach (Call c in Calls)
                if (c.Id == id) return c;
            return null;
        }

        internal static Call CallOfThrall(string prefab)
        {
            foreach (Call c in Calls)
                if (c.Thrall == prefab) return c;
            return null;
        }

        /// <summary>
        /// A staff counts as summoning either by being in the call table or by having an attack
        /// that ends in a creature.
        /// </summary>
        public static bool IsSummonStaff(ItemDrop.ItemData it) =>
            it?.m_shared != null && ((it.m_dropPrefab && CallOf(it.m_dropPrefab.name) != null) || AttackSummons(it.m_shared.m_attack));

        static void EnsureCalls(ObjectDB db, ZNetScene scene)
        {
            try
            {
                foreach (Call call in Calls)
                {
                    // The thrall and staff are registered whenever they are built; a recipe needs
                    // both a database and a staff.
                    GameObject thrall = Thrall(db, scene, call);
                    GameObject staff = SummonStaff(db, scene, call);
                    if (thrall) Content.Prefab(thrall);
                    if (staff) Content.Item(staff);
                    if (!db || !staff) continue;
                    // The same workbench lookup as Ensure: the scene's prefab first, otherwise the
                    // station of the first game recipe made at the workbench.
                    CraftingStation bench = scene?.GetPrefab("piece_workbench")?.GetComponent<CraftingStation>();
                    if (!bench)
                    {
                        foreach (Recipe recipe in db.m_recipes)
                            if (recipe.m_craftingStation && recipe.m_craftingStation.m_name == "$piece_workbench")
                            { bench = recipe.m_craftingStation; break; }
                    }
                    if (bench) Recipe(db, staff, bench, call.Mats, call.Amounts, call.Upgrades, call.Bench);
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("Summon staves registration: " + e); }
        }

        /// <summary>A summoning staff cloned from the game's skeleton staff: no projectile, its own icon and,
        /// when it has one, its own model with the fireball staff's grip and animations.</summary>
        static GameObject SummonStaff(ObjectDB db, ZNetScene scene, Call c)
        {
            // A built staff is reused while its object is alive.
            if (summon.TryGetValue(c.Id, out GameObject known) && known) return known;
            GameObject source = Find(db, scene, "StaffSkeleton");
            if (!source) return null;
            // Cloned with the call's stamina, no health or eitr cost, and the skeleton staff's own
            // block power. The minion's eitr is held through the reserve instead.
            GameObject staff = Clone(source, c.Id, c.Name, Skills.SkillType.BloodMagic, c.Stamina, 0f, 0f, source.GetComponent<ItemDrop>().m_itemData.m_shared.m_blockPower);
            ItemDrop.ItemData.SharedData shared = staff.GetComponent<ItemDrop>().m_itemData.m_shared;
            shared.m_description = L.Id("item." + c.Id + ".about", c.About);
            shared.m_damages = shared.m_damagesPerLevel = default;
            // The trigger summons directly, so the attack fires nothing and takes no health
            // percentage.
            shared.m_attack.m_attackType = Attack.AttackType.None;
            shared.m_attack.m_attackProjectile = null;
            shared.m_attack.m_attackHealthPercentage = 0f;
            BloodStaffBases.Apply(c.Id, shared);
            WeaponAffixes.Register(c.Id, WeaponKind.BloodMagic);
            // The call's own icon, otherwise the bone call icon; with neither, the cloned icons
            // stay.
            Sprite icon = UI.UiKit.LoadSprite("PassiveTree.item." + c.Id + ".png", 100f, null)
                ?? UI.UiKit.LoadSprite("PassiveTree.item.PT_StaffBoneCall.png", 100f, null);
            if (icon) shared.m_icons = new[] { icon };
            // With a model, the item type, grip, animations and chain levels come from the
            // fireball staff, so the new model is held like it.
            if (c.Model != null)
            {
                GameObject look = Find(db, scene, "StaffFireball");
                if (look)
                {
                    ItemDrop.ItemData.SharedData fire = look.GetComponent<ItemDrop>().m_itemData.m_shared;
                    shared.m_itemType = fire.m_itemType;
                    shared.m_animationState = fire.m_animationState;
                    shared.m_attachOverride = fire.m_attachOverride;
                    shared.m_attack.m_attackAnimation = fire.m_attack.m_attackAnimation;
                    shared.m_attack.m_attackRandomAnimations = fire.m_attack.m_attackRandomAnimations;
                    shared.m_attack.m_attackChainLevels = fire.m_attack.m_attackChainLevels;
                    DressStaff(staff, c.Model, look);
                }
            }
            summon[c.Id] = staff;
            return staff;
        }

        /// <summary>Puts the bundled model on a staff: aligned with the reference staff's longest axis, its head at the
        /// reference head's end, scaled to the reference's length or head width, and the vanilla look hidden.</summary>
        static void DressStaff(GameObject item, string dir, GameObject reference)
        {
            // The mesh must be readable, since its vertices are walked below; otherwise the
            // skeleton staff's look stays.
            Mesh mesh = Bundles.Loaded?.LoadAsset<Mesh>("assets/pt/models/" + dir + "/" + dir + "_mesh.asset");
            if (!mesh || !mesh.isReadable)
            {
                Plugin.Log?.LogWarning("[Summon staff] model " + dir + " not in the bundle - vanilla stays");
                return;
            }
            // The model hangs on the item's attach child. The reference's attach child gives the
            // frame to measure in.
            Transform attach = item.transform.Find("attach") ?? item.transform;
            Transform frame = reference ? (reference.transform.Find("attach") ?? reference.transform) : attach;

            // Compares squared bounds size times squared world scale; only the order matters, so
            // the squares are never rooted.
            float Size(MeshFilter f) => f.sharedMesh.bounds.size.sqrMagnitude * f.transform.lossyScale.sqrMagnitude;
            MeshFilter vanilla = null;
            // The largest mesh filter found is taken as the staff body.
            foreach (MeshFilter filter in frame.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!filter.sharedMesh) continue;
                if (vanilla && !(Size(filter) > Size(vanilla))) continue;
                vanilla = filter;
            }
            // No mesh to measure means no model is added.
            if (!vanilla) return;
            if (frame != attach)
            {
                // The item's attach copies the reference's local pose, so the model lines up with
                // the reference grip.
                attach.localPosition = frame.localPosition;
                attach.localRotation = frame.localRotation;
                attach.localScale = frame.localScale;
            }

            // The reference staff's box in the attach frame: its longest axis and the side its head is on.
            Bounds meshBounds = vanilla.sharedMesh.bounds;
            // All eight corners of the mesh bounds are moved into the frame and enclosed, giving
            // an axis-aligned box in attach space.
            Matrix4x4 toFrame = frame.worldToLocalMatrix * vanilla.transform.localToWorldMatrix;
            Bounds box = new Bounds(toFrame.MultiplyPoint3x4(meshBounds.center), Vector3.zero);
            for (int corner = 0; corner < 8; corner++)
                box.Encapsulate(toFrame.MultiplyPoint3x4(meshBounds.center + Vector3.Scale(meshBounds.extents,
                    new Vector3((corner & 1) == 0 ? -1 : 1, (corner & 2) == 0 ? -1 : 1, (corner & 4) == 0 ? -1 : 1))));
            // The longest side wins, with ties going to x and then y. Sizes (0.1, 1.6, 0.1), for
            // example, pick y.
            int axis = box.size.x >= box.size.y && box.size.x >= box.size.z ? 0 : box.size.y >= box.size.z ? 1 : 2;
            Vector3 up = Vector3.zero;
            // The head side is the sign of the box centre on that axis: a centre at or above zero
            // points along the positive axis.
            up[axis] = box.center[axis] >= 0f ? 1f : -1f;
            float length = box.size[axis];

            // The model's main axis by power iteration on its vertex covariance.
            Vector3[] verts = mesh.vertices;
            // The mean is taken over at least one vertex, so an empty mesh does not divide by
            // zero.
            Vector3 mean = Vector3.zero;
            foreach (Vector3 v in verts) mean += v;
            mean /= Mathf.Max(1, verts.Length);
            // Covariance sums of the centred vertices; only six are needed because the matrix is
            // symmetric.
            float xx = 0f, xy = 0f, xz = 0f, yy = 0f, yz = 0f, zz = 0f;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - mean;
                xx += d.x * d.x; xy += d.x * d.y; xz += d.x * d.z;
                yy += d.y * d.y; yz += d.y * d.z; zz += d.z * d.z;
            }
            // Forty multiplications by the covariance matrix, normalised each time, turn this
            // start vector toward the direction of greatest spread.
            Vector3 main = new Vector3(1f, 0.3f, 1f).normalized;
            for (int i = 0; i < 40; i++)
                main = new Vector3(xx * main.x + xy * main.y + xz * main.z, xy * main.x + yy * main.y + yz * main.z, xz * main.x + yz * main.y + zz * main.z).normalized;
            // low and high are the model's extent along its main axis, measured from the mean.
            float low = float.MaxValue, high = float.MinValue;
            foreach (Vector3 v in verts)
            {
                float t = Vector3.Dot(v - mean, main);
                low = Mathf.Min(low, t);
                high = Mathf.Max(high, t);
            }

            // The head is the wider end: the axis is turned so it points there.
            float lowSpread = 0f, highSpread = 0f, widest = 0f;
            // Each end band is a fifth of the model's length; the average distance from the axis
            // is compared between the two ends.
            int lowCount = 0, highCount = 0;
            float band = (high - low) * 0.2f;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - mean;
                float t = Vector3.Dot(d, main);
                // off is the distance of the vertex from the main axis.
                float off = (d - main * t).magnitude;
                widest = Mathf.Max(widest, off);
                if (t > high - band) { highSpread += off; highCount++; }
                else if (t < low + band) { lowSpread += off; lowCount++; }
            }
            // When the low end is wider, the axis is flipped and the range mirrored: low −0.8 and
            // high 0.6 become −0.6 and 0.8.
            if (lowCount > 0 && highCount > 0 && lowSpread / lowCount > highSpread / highCount)
            {
                main = -main;
                float was = low;
                low = -high;
                high = -was;
            }

            // Rotates the model's head direction onto the reference staff's head direction.
            Quaternion turn = Quaternion.FromToRotation(main, up);
            // The reference head width, with 0.31 used when it cannot be measured.
            float headWidth = HeadWidth(vanilla, frame, axis, up[axis]);
            bool measured = headWidth > 0f;
            if (!measured) headWidth = VanillaHeadWidth;

            // The model's head width across the two other axes.
            Quaternion back = Quaternion.Inverse(turn);
            // The frame's two other axes, turned back into model space, measure the head's width.
            Vector3 side = Vector3.zero, across = Vector3.zero;
            side[(axis + 1) % 3] = 1f;
            across[(axis + 2) % 3] = 1f;
            side = back * side;
            across = back * across;
            float sideMin = float.MaxValue, sideMax = float.MinValue, acrossMin = float.MaxValue, acrossMax = float.MinValue;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - mean;
                // Only vertices in the top fifth of the model count toward the head.
                if (Vector3.Dot(d, main) < high - band) continue;
                float s = Vector3.Dot(d, side);
                float a = Vector3.Dot(d, across);
                sideMin = Mathf.Min(sideMin, s);
                sideMax = Mathf.Max(sideMax, s);
                acrossMin = Mathf.Min(acrossMin, a);
                acrossMax = Mathf.Max(acrossMax, a);
            }
            // The skull is the larger head extent; with no head vertices it is twice the widest
            // distance from the axis.
            float skull = sideMin <= sideMax ? Mathf.Max(sideMax - sideMin, acrossMax - acrossMin) : 2f * widest;
            // Scale is the smaller of the length fit and the head fit, then times StaffSize.
            // Length 1.8 over span 0.9 gives 2, head 0.31 × fit 1 over skull 0.2 gives 1.55, so
            // the scale is 1.55 × 0.8 = 1.24.
            float span = Mathf.Max(1e-06f, high - low);
            float byLength = length / span;
            float scale = byLength;
            if (skull > 1e-06f) scale = Mathf.Min(scale, headWidth * StaffWidthFit / skull);
            scale *= StaffSize;
            length = span * scale;
            // middle is the model's centre point along its axis.
            Vector3 middle = mean + main * ((low + high) * 0.5f);

            GameObject model = new GameObject("PT_Model_" + dir);
            model.transform.SetParent(attach, false);
            model.transform.localRotation = turn;
            model.transform.localScale = Vector3.one * scale;
            // The scaled, turned centre moves to the attach origin, then shifts along the head
            // direction by StaffGripShift of the scaled length.
            model.transform.localPosition = -(turn * (middle * scale)) + up * (length * StaffGripShift);
            model.AddComponent<MeshFilter>().sharedMesh = mesh;
            MeshRenderer renderer = model.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = ModelSwap.Material(vanilla.GetComponent<MeshRenderer>()?.sharedMaterial, dir, "Summon staff");
            // Every other renderer, LOD group, light and particle emitter under attach is switched
            // off, so only the new model shows.
            foreach (Renderer other in attach.GetComponentsInChildren<Renderer>(true))
                if (other != renderer) other.enabled = false;
            foreach (LODGroup lod in attach.GetComponentsInChildren<LODGroup>(true)) lod.enabled = false;
            foreach (Light light in attach.GetComponentsInChildren<Light>(true)) light.enabled = false;
            foreach (ParticleSystem ps in attach.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.EmissionModule emission = ps.emission;
                emission.enabled = false;
            }
            Plugin.Log?.LogInfo(string.Format("[Summon staff] model {0}: length {1:0.###} along {2}, vanilla head {3:0.###}{4}, skull {5:0.###}, scale {6:0.###} (by length {7:0.###}, size x{8}), model axis {9}",
                dir, length, axis, headWidth, measured ? "" : " (default)", skull * scale, scale, byLength, StaffSize, main));
        }

        /// <summary>The width of the top fifth of a mesh along an axis of the frame; 0 when unreadable.</summary>
        static float HeadWidth(MeshFilter mf, Transform frame, int ax, float dir)
        {
            Mesh mesh = mf.sharedMesh;
            // An unreadable mesh gives 0, which makes DressStaff use the default width.
            if (!mesh || !mesh.isReadable) return 0f;
            Matrix4x4 toFrame = frame.worldToLocalMatrix * mf.transform.localToWorldMatrix;
            List<Vector3> points = new List<Vector3>();
            float min = float.MaxValue, max = float.MinValue;
            foreach (Vector3 v in mesh.vertices)
            {
                Vector3 p = toFrame.MultiplyPoint3x4(v);
                points.Add(p);
                // Vertex height along the axis, signed by the head direction so the head is always
                // the high end.
                float t = p[ax] * dir;
                min = Mathf.Min(min, t);
                max = Mathf.Max(max, t);
            }
            // The cut sits at 80% of the range: heights 0 to 1.5 keep vertices at 1.2 and above.
            float cut = max - (max - min) * 0.2f;
            Bounds head = default;
            bool any = false;
            foreach (Vector3 p in points)
            {
                if (p[ax] * dir < cut) continue;
                if (!any)
                {
                    head = new Bounds(p, Vector3.zero);
                    any = true;
                }
                else head.Encapsulate(p);
            }
            if (!any) return 0f;
            float width = 0f;
            // The width is the larger of the two box sides across the axis.
            for (int i = 0; i < 3; i++)
                if (i != ax) width = Mathf.Max(width, head.size[i]);
            return width;
        }

        internal static float TestStaffScale { get; private set; }

        /// <summary>Scales every summoning staff's model from its built position and size.</summary>
        internal static void SetTestStaffScale(float mul)
        {
            TestStaffScale = mul;
            foreach (Call c in Calls)
            {
                if (!summon.TryGetValue(c.Id, out GameObject staff) || !staff || c.Model == null) continue;
                foreach (Transform t in staff.GetComponentsInChildren<Transform>(true))
                {
                    if (t.name != "PT_Model_" + c.Model) continue;
                    // The base is recorded once, so calls scale from the built pose; mul 2
                    // followed by mul 1 returns the model to its start.
                    if (!staffBase.TryGetValue(t, out (Vector3 position, Vector3 scale) start))
                        staffBase[t] = start = (t.localPosition, t.localScale);
                    t.localPosition = start.position * mul;
                    t.localScale = start.scale * mul;
                }
            }
        }

        /// <summary>A thrall cloned from the friendly skeleton, armed with its own copy of the call's weapon.</summary>
        static GameObject Thrall(ObjectDB db, ZNetScene scene, Call c)
        {
            if (summon.TryGetValue(c.Thrall, out GameObject known) && known) return known;
            // The body comes only from the scene, and the weapon defaults to skeleton_sword2.
            GameObject body = scene?.GetPrefab("Skeleton_Friendly");
            GameObject weaponSource = Find(db, scene, c.Weapon ?? "skeleton_sword2");
            GameObject shieldItem = c.Shield != null ? Find(db, scene, c.Shield) : null;
            if (!body || !weaponSource) return null;

            // The weapon is cloned with its own data, like the staves, and named by the call's
            // Fists id.
            GameObject fists = Object.Instantiate(weaponSource, Shelf());
            fists.name = c.Fists;
            ItemDrop drop = fists.GetComponent<ItemDrop>();
            drop.m_itemData = drop.m_itemData.Clone();
            drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData.m_dropPrefab = fists;
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            if (c.Weapon == null) shared.m_name = L.Id("creature." + c.Thrall + ".fists", "Fists");
            // Damage is the call's blunt and slash, with no growth per level.
            shared.m_damages = new HitData.DamageTypes { m_blunt = c.Blunt, m_slash = c.Slash };
            shared.m_damagesPerLevel = default;
            // A mace-swinging weapon takes the mountain skeleton sword's attack and AI ranges
            // instead.
            if (shared.m_attack != null && shared.m_attack.m_attackAnimation == "attack_mace")
            {
                ItemDrop sword = Find(db, scene, "skeleton_sword_mountains")?.GetComponent<ItemDrop>();
                if (sword is not null)
                {
                    ItemDrop.ItemData.SharedData swordShared = sword.m_itemData.m_shared;
                    shared.m_attack = swordShared.m_attack.Clone();
                    shared.m_aiAttackRange = swordShared.m_aiAttackRange;
                    shared.m_aiAttackRangeMin = swordShared.m_aiAttackRangeMin;
                    shared.m_aiAttackInterval = swordShared.m_aiAttackInterval;
                    shared.m_aiAttackMaxAngle = swordShared.m_aiAttackMaxAngle;
                }
            }
            Transform attach = fists.transform.Find("attach");
            // A call without a weapon hides the weapon's renderers, so the thrall looks
            // bare-handed.
            if (c.Weapon == null)
            {
                foreach (Renderer renderer in (attach ? attach : fists.transform).GetComponentsInChildren<Renderer>(true))
                    renderer.enabled = false;
            }
            Content.Item(fists);

            GameObject thrall = Object.Instantiate(body, Shelf());
            thrall.name = c.Thrall;
            Humanoid humanoid = thrall.GetComponent<Humanoid>();
            humanoid.m_name = L.Id("creature." + c.Thrall + ".name", c.ThrallName);
            humanoid.m_health = c.Health;
            // Random gear is cleared, so the thrall always carries exactly its weapon and, if one
            // was found, its shield.
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomArmor = new GameObject[0];
            humanoid.m_randomSets = new Humanoid.ItemSet[0];
            humanoid.m_defaultItems = shieldItem ? new[] { fists, shieldItem } : new[] { fists };
            // Drop tables are removed, so thralls leave no loot.
            foreach (CharacterDrop drops in thrall.GetComponentsInChildren<CharacterDrop>(true)) Object.DestroyImmediate(drops);
            // A scale other than 1 resizes the thrall and turns on scale syncing.
            if (!Mathf.Approximately(c.Scale, 1f))
            {
                thrall.transform.localScale *= c.Scale;
                ZSyncTransform sync = thrall.GetComponent<ZSyncTransform>();
                if (sync) sync.m_syncScale = true;
            }
            Tameable tameable = thrall.GetComponent<Tameable>();
            // The thrall unsummons beyond 60 metres.
            if (tameable) tameable.m_unsummonDistance = 60f;
            foreach (MonsterAI ai in thrall.GetComponentsInChildren<MonsterAI>(true))
            {
                // Fire neither frightens the thrall nor turns it away.
                ai.m_afraidOfFire = false;
                ai.m_avoidFire = false;
            }
            // Every thrall gets MinionLife, and its difficulty stage is registered under its
            // prefab name.
            if (!thrall.GetComponent<MinionLife>()) thrall.AddComponent<MinionLife>();
            Minions.Tag(thrall);
            EnemyDifficulty.SetStage(c.Thrall, c.Stage);
            summon[c.Thrall] = thrall;
            return thrall;
        }

        /// <summary>Minions per cast: one plus the minion limit bonus.</summary>
        internal static int PerCast(StatSet s) =>
            1 + Mathf.Max(0, Mathf.FloorToInt((s?.Flat(Stat.Limit, Subjects.Of(new[] { Subject.Minion })) ?? 0f) + 0.0001f));

        internal static float CastStamina(Attack a)
        {
            try
            {
                // A missing method or a failed invoke gives 0, and negative stamina is clamped to
                // 0.
                return a != null && attackStamina != null ? Mathf.Max(0f, (float)attackStamina.Invoke(a, null)) : 0f;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Example: base 20 at quality 3 with 25% efficiency gives 20 × 1.3 / 1.25 = 20.8. The
        /// efficiency divisor is never below 0.1.
        /// </summary>
        internal static float ReserveOf(Call c, StatSet s, int quality = 1) => ReserveOf(BaseReserve(c.Id), s, quality);

        /// <summary>
        /// Each staff's base reserve is the tunable keyed summon.reserve plus the staff id.
        /// </summary>
        internal static float BaseReserve(string staffId) => Tunables.Of("summon.reserve." + staffId);

        /// <summary>The eitr a minion holds: the base, grown per quality, over the minion reservation efficiency.</summary>
        internal static float ReserveOf(float baseReserve, StatSet s, int quality) =>
            baseReserve * (1f + ReserveQualityStep * Mathf.Max(0, quality - 1))
            / Mathf.Max(0.1f, 1f + (s?.Get(Stat.ReservationEfficiencyPct, Subjects.Of(new[] { Subject.Minion })) ?? 0f));

        internal static float LifeOf(Call c, StatSet s)
        {
            Gems.Node node = StaffSpells.CastingNode;
            // Without a casting gem node, under Deathless, or when the node's skill does not last,
            // the plain duration scaling applies.
            if (node == null || Deathless(s) || !SkillReach.Lasts(node.Def)) return LifeOf(c.Life, s);
            // Otherwise the node's scope, widened to minions, sets the duration from the call's
            // base life.
            Subjects scope = SkillReach.Scope(node);
            scope.Add(Subject.Minion);
            return SkillReach.Duration(node, c.Life, scope);
        }

        internal static bool Deathless(StatSet s) => s?.Has(Stat.Deathless) ?? false;

        internal static float LifeOf(float seconds, StatSet s)
        {
            // Deathless makes every minion endless (−1).
            if (Deathless(s)) return Endless;
            // Otherwise the base seconds are scaled by the minion effect-duration bonus through
            // EffectDuration.Local.
            return seconds * EffectDuration.Local(s?.Get(Stat.EffectDurationPct, Subjects.Of(new[] { Subject.Minion }).Slotted()) ?? 0f);
        }

        /// <summary>Summons one thrall of a call at a point, holding its eitr while it lives.</summary>
        internal static bool Summon(Player p, Call c, int quality, Vector3 at, out Character born, bool quiet = false, int share = 1, ItemDrop.ItemData staff = null, float free = -1f)
        {
            born = null;
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene ? scene.GetPrefab(c.Thrall) : null;
            if (!p || !prefab) return false;
            StatSet stats = Progress.Current?.Stats;
            // The reserve is checked before anything spawns. Quiet calls, used for extra minions,
            // refuse without a message.
            float cost = ReserveOf(c, stats, quality);
            if (!MinionReserve.CanPay(p, cost, free, share))
            {
                if (!quiet) MinionReserve.RefuseCall(p);
                return false;
            }
            // The spawn point goes through Floor.Under before the creature is created.
            at = Floor.Under(at, 2f, 10f);
            // The thrall faces back toward the player.
            GameObject go = Object.Instantiate(prefab, at, Quaternion.LookRotation(-p.transform.forward));
            ZNetView view = go.GetComponent<ZNetView>();
            Character character = go.GetComponent<Character>();
            // A spawn without a valid network view or a character is destroyed and counts as a
            // failure.
            if (!view || !view.IsValid() || !character)
            {
                Object.Destroy(go);
                return false;
            }
            float life = LifeOf(c, stats);
            ZDO zdo = view.GetZDO();
            // The minion is linked to the casting gem node, or else to the staff's hand node.
            SummonBoardLink.Bind(zdo, p, StaffSpells.CastingNode ?? StaffSpells.HandNode(staff), true);
            // These ZDO keys record birth ticks, lifetime, quality, keeper, held cost and base
            // life, so later readers can follow the minion.
            zdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            zdo.Set("pt_minion_life", life);
            zdo.Set("pt_minion_q", quality);
            zdo.Set("pt_minion_keeper", p.GetPlayerID());
            zdo.Set("pt_minion_cost", cost);
            zdo.Set("pt_minion_life0", c.Life);
            EnemyDifficulty.Stage stage = Loot.ItemAscension.MinionStage(staff, c.Stage);
            // The stage is written only when ascension raised it above the call's stage.
            if (stage > c.Stage) zdo.Set("pt.minion.stage", (int)stage);
            zdo.Set("pt_tamer", p.GetPlayerID());
            go.GetComponent<MinionLife>()?.Begin();
            go.GetComponent<Tameable>()?.Command(p, false);
            go.GetComponent<ZSyncAnimation>()?.SetBool("wakeup", true);
            go.GetComponent<BaseAI>()?.Alert();
            SpawnLook(at);
            EnemyDifficulty.Ensure(character);
            // The reserve is held under the spawned object's id for the minion's lifetime.
            MinionReserve.Hold(view.GetZDO().m_uid, cost, life, false, null, false);
            born = character;
            RadiusJewels.TrimThrone(p);
            return true;
        }

        /// <summary>The skeleton staff's own spawn effect.</summary>
        static void SpawnLook(Vector3 at)
        {
            if (spawnFx == null)
            {
                // The effect comes from the skeleton staff's spawn object.
                SpawnAbility ability = ZNetScene.instance?.GetPrefab("staff_skeleton_spawn")?.GetComponentInChildren<SpawnAbility>(true);
                spawnFx = ability ? ability.m_spawnEffects : new EffectList();
            }
            try
            {
                // Errors from the effect are swallowed, since the summon has already happened.
                spawnFx.Create(at, Quaternion.identity, null, 1f, -1, default);
            }
            catch
            {
            }
        }

        internal static VanillaCall VanillaOf(string id)
        {
            foreach (VanillaCall c in VanillaCalls)
                if (c.Id == id) return c;
            return null;
        }

        internal static float VanillaPower(Character c, bool health)
        {
            if (!c) return 1f;
            // Vanilla thralls find their staff by prefab name, sown creatures by their marker, and
            // all others get 1.
            if (vanillaThralls.TryGetValue(Utils.GetPrefabName(c.gameObject), out string staff)) return VanillaPowerOf(staff, health);
            Sown sown = SownOf(c);
            if (!sown || string.IsNullOrEmpty(sown.Staff)) return 1f;
            return VanillaPowerOf(sown.Staff, health);
        }

        /// <summary>
        /// At least 0.05, so a zero tunable never wipes out the creature's numbers.
        /// </summary>
        internal static float VanillaPowerOf(string staff, bool health) =>
            Mathf.Max(0.05f, Tunables.Of((health ? "summon.power-health." : "summon.power-damage.") + staff));

        public static bool VanillaSummons => VanillaSummonsSetting != null && VanillaSummonsSetting.Value;

        public static void BindSummons(ConfigFile config, string section)
        {
            VanillaSummonsSetting = RuntimeSettings.Bind<bool>(config, section, "Vanilla summoning staves", false, new ConfigDescription(
                "On: the game's summoning staves (Dead Raiser, Trollstav, Spirit Caller, Staff of the Wild) work exactly as in vanilla - eitr and health per cast, a summon limit by the staff's quality, summons that stay. Off: their summons hold eitr while they live, live for a while and wither, like the mod's summoning staves.\nВключено: ванильные посохи призыва (Поднимающий мёртвых, Тролльстав, Зовущий духов, Посох дикой природы) работают как в ванили - эйтр и здоровье за каст, предел призванных по качеству посоха, призванные не уходят. Выключено: призванные держат эйтр, пока живы, живут ограниченно и тают, как у посохов призыва мода."));
            // Changing the setting rewrites the vanilla staves at once and refreshes AltAttacks.
            VanillaSummonsSetting.SettingChanged += (_, __) =>
            {
                ApplyVanillaMode(ObjectDB.instance, ZNetScene.instance);
                AltAttacks.Refresh();
            };
        }

        /// <summary>Switches the game's summoning staves between their native costs and limits and the reserve rules.</summary>
        internal static void ApplyVanillaMode(ObjectDB db, ZNetScene scene)
        {
            try
            {
                // held means the reserve rules are on.
                bool held = !VanillaSummons;
                foreach (VanillaCall call in VanillaCalls)
                {
                    ItemDrop drop = Find(db, scene, call.Id)?.GetComponent<ItemDrop>();
                    if (!drop) continue;
                    Attack attack = drop.m_itemData.m_shared.m_attack;
                    if (attack == null) continue;
                    // The native values are recorded once per attack object; a different attack
                    // object is recorded afresh.
                    if (!natives.TryGetValue(call.Id, out Native native) || native.Attack != attack)
                    {
                        Native old = native;
                        native = new Native { Attack = attack, Eitr = attack.m_attackEitr, HealthPct = attack.m_attackHealthPercentage };
                        Sowers(attack.m_attackProjectile, call.Id, native, 0);
                        // Spawners on shared prefabs may already hold mod-mode values, so their original numbers are carried over.
                        if (old != null)
                            foreach (Sower fresh in native.Spawners)
                                foreach (Sower kept in old.Spawners)
                                    if (kept.A == fresh.A) { fresh.Max = kept.Max; fresh.FromLevel = kept.FromLevel; fresh.LevelUp = kept.LevelUp; fresh.CopySkill = kept.CopySkill; }
                        natives[call.Id] = native;
                    }
                    // Under reserve rules the per-cast eitr and health percentage are zero;
                    // otherwise the recorded values return.
                    attack.m_attackEitr = held ? 0f : native.Eitr;
                    attack.m_attackHealthPercentage = held ? 0f : native.HealthPct;
                    foreach (Sower sower in native.Spawners)
                    {
                        // Under reserve rules the spawn limit is 0, with no level-based limit, no
                        // level-ups and no copied skill.
                        sower.A.m_maxSpawned = held ? 0 : sower.Max;
                        sower.A.m_setMaxInstancesFromWeaponLevel = !held && sower.FromLevel;
                        sower.A.m_levelUpSettings = held ? noLevelUp : sower.LevelUp;
                        sower.A.m_copySkill = held ? Skills.SkillType.None : sower.CopySkill;
                    }
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("Vanilla summon staves: " + e); }
        }

        /// <summary>Records a staff's spawners with their native settings and marks the creatures they spawn.</summary>
        static void Sowers(GameObject go, string staff, Native n, int depth)
        {
            // Depth is capped at 3, so chains of spawners stop.
            if (!go || depth > 3) return;
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile)
            {
                // A projectile is followed to what it spawns on hit.
                Sowers(projectile.m_spawnOnHit, staff, n, depth + 1);
                return;
            }
            foreach (SpawnAbility ability in go.GetComponentsInChildren<SpawnAbility>(true))
            {
                // The settings are recorded before ApplyVanillaMode overwrites them, so these are
                // the game's values.
                n.Spawners.Add(new Sower
                {
                    A = ability,
                    Max = ability.m_maxSpawned,
                    FromLevel = ability.m_setMaxInstancesFromWeaponLevel,
                    LevelUp = ability.m_levelUpSettings ?? noLevelUp,
                    CopySkill = ability.m_copySkill
                });
                foreach (GameObject spawned in ability.m_spawnPrefab ?? new GameObject[0])
                {
                    if (!spawned) continue;
                    Character character = spawned.GetComponent<Character>();
                    if (character)
                    {
                        // A spawned character is mapped to its staff, staged and given MinionLife;
                        // anything else is searched further.
                        vanillaThralls[spawned.name] = staff;
                        if (!thrallOfStaff.ContainsKey(staff)) thrallOfStaff[staff] = character;
                        VanillaCall call = VanillaOf(staff);
                        if (call != null) EnemyDifficulty.SetStage(spawned.name, call.Stage);
                        if (!spawned.GetComponent<MinionLife>()) spawned.AddComponent<MinionLife>();
                    }
                    else Sowers(spawned, staff, n, depth + 1);
                }
            }
        }

        /// <summary>Whether an attack ends in a creature being spawned; cached per attack.</summary>
        internal static bool AttackSummons(Attack a)
        {
            if (a == null) return false;
            // A cached answer is returned without walking the prefabs again.
            if (summonsCache.TryGetValue(a, out object known)) return (bool)known;
            bool summons = SpawnsCreature(a.m_attackProjectile, 0) || SpawnsCreature(a.m_spawnOnTrigger, 0) || SpawnsCreature(a.m_spawnOnHit, 0);
            // Only attacks with something to inspect are cached.
            if (a.m_attackProjectile || a.m_spawnOnTrigger || a.m_spawnOnHit)
            {
                try
                {
                    // Add throws if another caller cached the answer first; the stored answer is
                    // kept.
                    summonsCache.Add(a, summons);
                }
                catch (ArgumentException)
                {
                }
            }
            return summons;
        }

        static bool SpawnsCreature(GameObject go, int depth)
        {
            // The search stops at depth 4 or at an empty object.
            if (!go || depth > 4) return false;
            if (go.GetComponent<Character>()) return true;
            Projectile projectile = go.GetComponent<Projectile>();
            if (projectile && SpawnsCreature(projectile.m_spawnOnHit, depth + 1)) return true;
            foreach (SpawnAbility ability in go.GetComponentsInChildren<SpawnAbility>(true))
                foreach (GameObject spawned in ability.m_spawnPrefab ?? new GameObject[0])
                    if (SpawnsCreature(spawned, depth + 1)) return true;
            return false;
        }

        internal static string VanillaStaffOfThrall(string prefab) =>
            prefab != null && vanillaThralls.TryGetValue(prefab, out string staff) ? staff : null;

        /// <summary>The eitr held for casts whose creatures have not appeared yet.</summary>
        internal static float PendingReserve()
        {
            float total = 0f;
            foreach (Pending p in pending)
                if (p.Left > 0 && Time.time - p.Time < PendingWait) total += p.Cost * p.Left;
            return total;
        }

        internal static bool EitrForCall(Player p, float cost)
        {
            // The reserve check uses no free amount and a share of 1; on refusal the player is
            // told.
            if (MinionReserve.CanPay(p, cost, -1f, 1)) return true;
            MinionReserve.RefuseCall(p);
            return false;
        }

        /// <summary>Takes a creature spawned by a vanilla summoning staff under the reserve rules of the pending cast it belongs to.</summary>
        internal static void ClaimVanilla(Character c)
        {
            ZNetView view = c ? c.GetComponent<ZNetView>() : null;
            // Only the owner claims a creature, and only once: a birth tick already set means it
            // is a managed minion.
            if (!view || !view.IsValid() || !view.IsOwner() || view.GetZDO().GetLong("pt_minion_born", 0L) != 0L) return;
            string staff = VanillaStaffOfThrall(Utils.GetPrefabName(c.gameObject));
            if (staff == null) return;
            Player player = Player.m_localPlayer;
            if (!player) return;
            Pending match = null;
            foreach (Pending p in pending)
            {
                // A cast matches by staff, within ten seconds and within 60 metres (3600 is 60
                // squared).
                if (p.Staff != staff || Time.time - p.Time >= PendingWait) continue;
                if ((p.At - c.transform.position).sqrMagnitude >= 3600f) continue;
                // The first cast that still owes creatures wins; a used-up match is kept only
                // until one with creatures left appears.
                if (match == null || match.Left <= 0)
                {
                    match = p;
                    if (p.Left > 0) break;
                }
            }
            if (match == null) return;
            // Every claimed creature is linked to the cast's gem node.
            SummonBoardLink.Bind(view.GetZDO(), player, match.Source, true);
            // In vanilla mode only the count goes down, and no reserve is held.
            if (VanillaSummons)
            {
                if (match.Left > 0) match.Left--;
                return;
            }
            VanillaCall call = VanillaOf(staff);
            StatSet stats = Progress.Current?.Stats;
            // Costed at the cast's own quality.
            float cost = ReserveOf(BaseReserve(call.Id), stats, match.Quality);
            float life = LifeOf(call.Life, stats);
            ZDO zdo = view.GetZDO();
            zdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            zdo.Set("pt_minion_life", life);
            // Quality is stored as at least 1.
            zdo.Set("pt_minion_q", Mathf.Max(1, match.Quality));
            zdo.Set(ZDOVars.s_maxInstances, 0, false);
            zdo.Set(ZDOVars.s_randomSkillFactor, 1f);
            zdo.Set("pt_minion_keeper", player.GetPlayerID());
            zdo.Set("pt_minion_cost", cost);
            zdo.Set("pt_minion_life0", call.Life);
            // The stage is written only when ascension raised it above the staff's stage.
            if (match.Stage > call.Stage) zdo.Set("pt.minion.stage", (int)match.Stage);
            zdo.Set("pt_tamer", player.GetPlayerID());
            EnemyDifficulty.Ensure(c);
            if (match.Left > 0) match.Left--;
            // The count goes down before the reserve is held for this creature's life.
            MinionReserve.Hold(zdo.m_uid, cost, life, false, null, false);
            RadiusJewels.TrimThrone(player);
        }

        /// <summary>What a summoning staff's minion would be: health, damage, lifetime and reserve, bare and with the tree.</summary>
        internal static MinionSheet SheetOf(ItemDrop.ItemData item, StatSet s)
        {
            string id = item?.m_dropPrefab?.name;
            if (id == null) return null;
            int quality = Mathf.Max(1, item.m_quality);
            float health, damage, life, reserve;
            EnemyDifficulty.Stage stage;
            Call call = CallOf(id);
            if (call != null)
            {
                // Example: health 100 at quality 3 gives 150.
                health = call.Health * (1f + ThrallQualityStep * (quality - 1));
                damage = call.Blunt + call.Slash;
                life = call.Life;
                reserve = BaseReserve(call.Id);
                stage = call.Stage;
            }
            else
            {
                VanillaCall vanilla = VanillaOf(id);
                // Vanilla staves have no sheet in vanilla mode.
                if (vanilla == null || VanillaSummons) return null;
                thrallOfStaff.TryGetValue(id, out Character thrall);
                // Health comes from the first creature the staff spawns, and damage from its best
                // weapon, both scaled by the staff's power tunables.
                health = (thrall ? thrall.m_health : 0f) * VanillaPowerOf(id, true) * (1f + ThrallQualityStep * (quality - 1));
                damage = WeaponDamage(thrall) * VanillaPowerOf(id, false);
                life = vanilla.Life;
                reserve = BaseReserve(vanilla.Id);
                stage = vanilla.Stage;
            }
            // The ascended stage scales health and damage by one factor.
            stage = Loot.ItemAscension.MinionStage(item, stage);
            float factor = EnemyDifficulty.MinionStageFactor(stage);
            health *= factor;
            damage *= factor;
            // Skeleton bonuses apply to the mod's thralls and to the game's skeleton staff.
            bool skeleton = call != null || id == "StaffSkeleton";
            float skeletonDamage = skeleton ? CreatureBonuses.SkeletonDamage(s) : 1f;
            float skeletonHealth = skeleton ? CreatureBonuses.SkeletonHealth(s) : 1f;
            float flat = s?.Flat(Stat.MinionDamagePct) ?? 0f;
            float increase = (s?.Get(Stat.MinionDamagePct) ?? 0f) + CreatureBonuses.MinionDamageIncrease(s);
            return new MinionSheet
            {
                Health = health,
                HealthFull = health * CreatureBonuses.MinionHealthFactor(s) * skeletonHealth,
                Damage = damage,
                DamageFull = (damage + flat) * Mathf.Max(0f, 1f + increase) * skeletonDamage,
                Life = life,
                LifeFull = LifeOf(life, s),
                Endless = Deathless(s),
                Reserve = ReserveOf(reserve, null, quality),
                ReserveFull = ReserveOf(reserve, s, quality)
            };
        }

        /// <summary>The strongest total damage among a creature's default and random weapons.</summary>
        static float WeaponDamage(Character t)
        {
            float best = 0f;
            void Look(GameObject[] list)
            {
                if (list == null) return;
                foreach (GameObject go in list)
                {
                    ItemDrop.ItemData.SharedData shared = go ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (shared == null) continue;
                    HitData.DamageTypes d = shared.m_damages;
                    // Adds up every damage type of the weapon.
                    best = Mathf.Max(best, d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit);
                }
            }
            // Only humanoids carry weapons; anything else gives 0.
            if (!(t is Humanoid humanoid)) return best;
            Look(humanoid.m_defaultItems);
            Look(humanoid.m_randomWeapon);
            return best;
        }

        public static List<string> TooltipLines(ItemDrop.ItemData item)
        {
            List<string> lines = new List<string>();
            MinionSheet sheet = SheetOf(item, Progress.Current?.Stats);
            if (sheet == null) return lines;
            // When the reserve is paid from health, the eitr figure is converted through InPool.
            lines.Add(MinionReserve.InHealth
                ? string.Format(L.Id("ui.summon.reserve-health", "Holds {0} health per minion while it lives"), Num(MinionReserve.InPool(sheet.ReserveFull)))
                : string.Format(L.Id("ui.summon.reserve", "Holds {0} eitr per minion while it lives"), Num(sheet.ReserveFull)));
            if (sheet.Endless)
                lines.Add(string.Format(L.Id("ui.summon.thrall-endless", "Minion: {0} health, {1} damage, never withers"), Num(sheet.HealthFull), Num(sheet.DamageFull)));
            else
                lines.Add(string.Format(L.Id("ui.summon.thrall", "Minion: {0} health, {1} damage, lives {2} s"), Num(sheet.HealthFull), Num(sheet.DamageFull), Num(sheet.LifeFull)));
            lines.Add(L.Id("ui.summon.sacrifice", "Second cast - Sacrifice: sacrifices your minion under the crosshair, or the one with the least health"));
            return lines;
        }

        /// <summary>
        /// Values within 0.05 of a whole number print as that integer: 12.97 prints 13, and 12.4
        /// prints 12.4.
        /// </summary>
        static string Num(float v) =>
            Mathf.Abs(v - Mathf.Round(v)) < 0.05f ? Mathf.Round(v).ToString("0") : v.ToString("0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// A per-object record. For attacks, Done marks an answered cast; for projectiles, it also
        /// keeps the divisor and owner.
        /// </summary>
        class CastOnce
        {
            public bool Done;
            public string Owner;
            /// <summary>
            /// The default divisor of 5 matches DivisorOf's fallback.
            /// </summary>
            public float Divisor = 5f;
        }

        /// <summary>
        /// Raises the blasting flag for the length of a tagged projectile's hit. The outer value is
        /// saved, so nested hits restore it.
        /// </summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class Spark_Hit
        {
            static void Prefix(Projectile __instance, out bool __state)
            {
                __state = blasting;
                CastOnce rule = null;
                // Only tagged projectiles raise the flag, and only then are the divisor and owner
                // copied.
                blasting = __instance && sparkBlasts.TryGetValue(__instance, out rule);
                if (blasting && rule != null)
                {
                    blastingBy = rule.Divisor;
                    BlastingOwner = rule.Owner;
                }
            }

            static void Finalizer(bool __state)
            {
                blasting = __state;
                // The owner is cleared only when no outer hit is still running.
                if (!blasting) BlastingOwner = null;
            }
        }

        /// <summary>The explosion a shrunk projectile's hit spawns: smaller by its divisor and harmless to the caster's side.</summary>
        [HarmonyPatch(typeof(Aoe), nameof(Aoe.Awake))]
        static class Spark_Aoe
        {
            static void Postfix(Aoe __instance)
            {
                // Only explosions spawned during a tagged hit are changed.
                if (!blasting || !__instance) return;
                // The explosion no longer hits the caster, friends or its own kind.
                __instance.m_hitOwner = false;
                __instance.m_hitFriendly = false;
                __instance.m_hitSame = false;
                float was = __instance.m_radius;
                // Example: radius 3 with divisor 5 becomes 0.6, and a box collider shrinks by the
                // same divisor.
                float by = blastingBy > 0f ? blastingBy : 5f;
                __instance.m_radius /= by;
                if (__instance.m_useCollider) __instance.m_useCollider.size /= by;
                Shrink(__instance.gameObject);
                Told("blast", was, __instance.m_radius);
            }
        }

        /// <summary>
        /// Ensure runs after each database or scene wake-up, since both are needed and either may
        /// come first.
        /// </summary>
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class DB_Awake { static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static class DB_Copy { static void Postfix(ObjectDB __instance) => Ensure(__instance, ZNetScene.instance); }
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Scene_Awake { static void Postfix(ZNetScene __instance) => Ensure(ObjectDB.instance, __instance); }

        /// <summary>Marks the mod's recipe requirements: an upgrade costs the per-level amount alone.</summary>
        sealed class StarterRequirement : Piece.Requirement { }

        [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
        static class UpgradeCost
        {
            /// <summary>
            /// Quality 1 uses the normal amount. Above that, the mod's requirements cost only the
            /// per-level amount, such as 5 Wood per upgrade.
            /// </summary>
            static bool Prefix(Piece.Requirement __instance, int qualityLevel, ref int __result)
            {
                if (!(__instance is StarterRequirement) || qualityLevel <= 1) return true;
                __result = __instance.m_amountPerLevel;
                return false;
            }
        }

        /// <summary>A spark orb hits each creature once and passes through; against the world it is pushed off the
        /// surface so it bounces on.</summary>
        [HarmonyPatch(typeof(Projectile), nameof(Projectile.OnHit))]
        static class Orb_Hit
        {
            static bool Prefix(Projectile __instance, Collider collider, Vector3 hitPoint, ref Vector3 normal, out Character __state)
            {
                __state = null;
                SparkHits hits = __instance.GetComponent<SparkHits>();
                // Only projectiles that carry SparkHits are changed.
                if (!hits) return true;
                Character target = collider ? Projectile.FindHitObject(collider)?.GetComponent<Character>() : null;
                if (target)
                {
                    // Invalid, ignored or already-hit targets skip the original hit, so the orb
                    // passes through; HashSet.Add returns false for a repeat target.
                    if (!__instance.IsValidTarget(target) || __instance.GetComponent<ProjMods>()?.Ignore == target.gameObject || !hits.Targets.Add(target))
                        return false;
                    __state = target;
                    return true;
                }
                // Against the world, the collider is dropped from the hit list, so the same
                // surface can be hit again on the next bounce.
                __instance.m_hitList?.Remove(collider);
                // A zero normal is replaced by the reverse of the orb's travel.
                if (normal == Vector3.zero) normal = -__instance.m_vel.normalized;
                // The orb is placed just off the surface by its ray radius plus 0.02 before the
                // original hit runs.
                __instance.transform.position = hitPoint + normal.normalized * (__instance.m_rayRadius + 0.02f);
                return true;
            }

            static void Postfix(Projectile __instance, Character __state, bool __runOriginal)
            {
                // Only a creature hit that ran the original gets the spark's extra effect.
                if (__runOriginal && __state) ProjectileMods.SparkHit(__instance, __state);
            }
        }

        [HarmonyPatch(typeof(ShieldGenerator), nameof(ShieldGenerator.CheckProjectile))]
        static class Orb_ShieldGenerator
        {
            /// <summary>
            /// Returning false skips the check, so shield generators never react to spark orbs.
            /// </summary>
            static bool Prefix(Projectile projectile) => !projectile.GetComponent<SparkHits>();
        }

        /// <summary>The blood seal is cast once per attack, at the attack's trigger.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class Ward_Cast
        {
            static void Prefix(Attack __instance, out bool __state)
            {
                // Decided before the trigger runs: only the local player's unstaggered blood seal
                // cast that AltAttacks counts as its own.
                __state = __instance.m_character && __instance.m_character == Player.m_localPlayer && !__instance.m_character.IsStaggering()
                    && __instance.m_weapon?.m_dropPrefab?.name == Blood && AltAttacks.OwnCast(__instance);
            }

            static void Postfix(Attack __instance, bool __state)
            {
                if (!__state) return;
                // An attack can trigger more than once; the weak table makes it seal only once.
                CastOnce once = casts.GetValue(__instance, _ => new CastOnce());
                if (once.Done) return;
                once.Done = true;
                SealWard((Player)__instance.m_character, __instance.m_weapon.m_quality);
            }
        }

        /// <summary>A refused starter cast flashes the bar that fell short, or is logged.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        static class Cast_Start
        {
            static void Postfix(Attack __instance, ItemDrop.ItemData weapon, bool __result)
            {
                string id = weapon?.m_dropPrefab?.name;
                if (id != Spark && id != Blood) return;
                // Only refused casts by the local player are looked at.
                if (__result) return;
                if (!(__instance.m_character is Player player) || player != Player.m_localPlayer) return;
                float stamina = __instance.m_attackStamina;
                float eitr = __instance.m_attackEitr;
                float health = __instance.m_attackHealth;
                // Checked in order of stamina, eitr, then health, and the first short bar flashes.
                // Health needs one point to spare, so 10 health against a cost of 10 is short.
                if (stamina > 0f && player.GetStamina() < stamina)
                {
                    Hud.instance?.StaminaBarEmptyFlash();
                    return;
                }
                if (eitr > 0f && player.GetEitr() < eitr)
                {
                    Hud.instance?.EitrBarEmptyFlash();
                    return;
                }
                if (health > 0f && player.GetHealth() - 1f < health)
                {
                    Hud.instance?.FlashHealthBar();
                    return;
                }
                // A refusal with no short bar is logged with every figure.
                LogOnce.Say("[Staff]", "cast rejected: " + id + ", animation=" + __instance.m_attackAnimation + ", eitr=" + player.GetEitr() + "/" + eitr
                    + ", stamina=" + player.GetStamina() + "/" + stamina + ", health=" + player.GetHealth() + "/" + health + ", max eitr=" + player.GetMaxEitr(), false);
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.StartAttack))]
        static class Staff_Input
        {
            static void Prefix(Humanoid __instance, out string __state)
            {
                __state = null;
                if (__instance != Player.m_localPlayer) return;
                string id = __instance.GetCurrentWeapon()?.m_dropPrefab?.name;
                // The weapon id travels in the state only for the two starter staves.
                if (id == Spark || id == Blood) __state = id;
            }

            static void Postfix(Humanoid __instance, string __state, bool __result)
            {
                // A press that never started an attack is logged with the blocking states.
                if (__state != null && !__result)
                    LogOnce.Say("[Staff]", "press did not reach the cast: " + __state + ", in attack=" + __instance.InAttack() + ", dodge=" + __instance.InDodge()
                        + ", stagger=" + __instance.IsStaggering() + ", action=" + __instance.InMinorAction(), false);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class Fireball_Trigger
        {
            static void Prefix(Attack __instance)
            {
                // Logs which projectile the spark staff fires.
                if (__instance.m_character == Player.m_localPlayer && __instance.m_weapon?.m_dropPrefab?.name == Spark)
                    LogOnce.Say("[Staff]", "spark projectile: " + __instance.m_attackProjectile?.name, false);
            }
        }

        /// <summary>One elemental staff: its look, damage, costs, blast divisor, what it sows and its recipe.</summary>
        sealed partial class Rung
        {
            public string Id;
            public string Name;
            public string About;
            /// <summary>
            /// Staff ids tried in order for the look and the projectile.
            /// </summary>
            public string[] From;
            public float Blunt;
            public float Element;
            public float PerLevel;
            public float Block;
            /// <summary>
            /// Damage per sown blow; above zero makes the rung a sower.
            /// </summary>
            public float Spawn;
            public float SpawnHealth;
            public string SpawnAs;
            public float SpawnScale;
            public StarterStaves.Element Kind;
            public float Eitr;
            public float Stamina;
            /// <summary>
            /// The area divisor registered in the blast table.
            /// </summary>
            public float Divisor;
            /// <summary>
            /// Shots a beam is cut down to; 0 refuses beams.
            /// </summary>
            public int Volley;
            /// <summary>
            /// The workbench level for the recipe, which also sets the sown creatures' stage.
            /// </summary>
            public int Bench;
            public string[] Mats;
            public int[] Amounts;
            public int[] Upgrades;
        }

        /// <summary>A looping attack cut to a volley ends once its bursts are fired.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Update))]
        static class VolleyEnds
        {
            static void Postfix(Attack __instance)
            {
                // Checked on every update. Once the bursts fired reach the count on a cut staff,
                // the loop is aborted.
                if (__instance.m_attackDone || !__instance.m_loopingAttack || !__instance.m_projectileAttackStarted) return;
                if (__instance.m_projectileBurstsFired < __instance.m_projectileBursts) return;
                string id = AltAttacks.CastWeapon(__instance)?.m_dropPrefab?.name;
                if (id == null || !volleyStaves.Contains(id)) return;
                __instance.Abort();
            }
        }

        /// <summary>Marks a creature sown by a staff, with the damage and element its blows carry.</summary>
        internal class Sown : MonoBehaviour
        {
            public float Damage;
            public Element Kind;
            public string Staff;
            public EnemyDifficulty.Stage Stage = EnemyDifficulty.Stage.None;

            void Start()
            {
                ZNetView view = GetComponent<ZNetView>();
                Player player = Player.m_localPlayer;
                // Runs on the owning client only, while the local player holds the staff that
                // sowed the creature.
                if (!view || !view.IsValid() || !view.IsOwner() || !player || string.IsNullOrEmpty(Staff)) return;
                ItemDrop.ItemData weapon = player.GetCurrentWeapon();
                if (weapon?.m_dropPrefab == null || weapon.m_dropPrefab.name != Staff) return;
                EnemyDifficulty.Stage stage = Loot.ItemAscension.MinionStage(weapon, Stage);
                // The stage is written only when ascension raised it.
                if (stage > Stage) view.GetZDO().Set("pt.minion.stage", (int)stage);
            }
        }

        /// <summary>A sown creature's blow deals the staff's damage, half blunt and half its element.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        static class SownBlow
        {
            /// <summary>
            /// Very high priority, so the damage is replaced before other prefixes read it.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            static void Prefix(HitData hit)
            {
                if (hit == null) return;
                Character attacker = hit.GetAttacker();
                Sown sown = attacker ? attacker.GetComponent<Sown>() : null;
                if (!sown) return;
                float was = hit.m_damage.GetTotalDamage();
                float half = sown.Damage * 0.5f;
                // Example: damage 20 gives 10 blunt and 10 of the element, whatever the blow
                // carried before.
                hit.m_damage = new HitData.DamageTypes { m_blunt = half };
                switch (sown.Kind)
                {
                    case Element.Fire: hit.m_damage.m_fire = half; break;
                    case Element.Poison: hit.m_damage.m_poison = half; break;
                    case Element.Frost: hit.m_damage.m_frost = half; break;
                    default: hit.m_damage.m_lightning = half; break;
                }
                Plugin.Log?.LogInfo("[Staves] spawned hit brought to ours: was " + was.ToString("0") + ", now " + sown.Damage.ToString("0") + " (" + Utils.GetPrefabName(attacker.gameObject) + ")");
            }
        }

        /// <summary>One summoning staff and the thrall it calls.</summary>
        internal sealed partial class Call
        {
            public EnemyDifficulty.Stage Stage;
            public bool Elite;
            public float Scale;
            /// <summary>
            /// The thrall's base lifetime in seconds.
            /// </summary>
            public float Life;
            public float Stamina;
            public int Bench;
            public string[] Mats;
            /// <summary>
            /// The model folder in the bundle; null keeps the skeleton staff's look.
            /// </summary>
            public string Model = "staffbonecall";
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class Summon_DB { static void Postfix(ObjectDB __instance) => EnsureCalls(__instance, ZNetScene.instance); }
        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))]
        static class Summon_DBCopy { static void Postfix(ObjectDB __instance) => EnsureCalls(__instance, ZNetScene.instance); }
        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Summon_Scene { static void Postfix(ZNetScene __instance) => EnsureCalls(ObjectDB.instance, __instance); }

        /// <summary>A summoning staff's cast starts only when the minion's reserve can be held.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        static class Summon_Gate
        {
            [HarmonyPriority(Priority.High)]
            static bool Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                // Quality is clamped to 1–4 before the reserve check; returning false stops the
                // attack from starting.
                if (!character || character != Player.m_localPlayer || weapon == null) return true;
                Call call = CallOf(weapon.m_dropPrefab?.name);
                if (call == null || !AltAttacks.OwnCast(__instance)) return true;
                return EitrForCall((Player)character, ReserveOf(call, Progress.Current?.Stats, Mathf.Clamp(weapon.m_quality, 1, 4)));
            }
        }

        /// <summary>A summoning staff's trigger calls its thralls in a row before the caster, extra ones paying stamina.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class Summon_Cast
        {
            static void Prefix(Attack __instance, out Call __state)
            {
                __state = null;
                if (!__instance.m_character || __instance.m_character != Player.m_localPlayer || __instance.m_character.IsStaggering()) return;
                if (!AltAttacks.OwnCast(__instance)) return;
                __state = CallOf(__instance.m_weapon?.m_dropPrefab?.name);
            }

            static void Postfix(Attack __instance, Call __state)
            {
                if (__state == null) return;
                CastOnce once = casts.GetValue(__instance, _ => new CastOnce());
                if (once.Done) return;
                once.Done = true;
                Player player = (Player)__instance.m_character;
                // With ThroneOn a cast calls one thrall; otherwise PerCast decides.
                int count = RadiusJewels.ThroneOn(Progress.Current?.Stats) ? 1 : PerCast(Progress.Current?.Stats);
                int quality = Mathf.Clamp(__instance.m_weapon.m_quality, 1, 4);
                float stamina = CastStamina(__instance);
                // Eitr is read once before the loop and passed to every summon.
                float eitr = player.GetEitr();
                for (int i = 0; i < count; i++)
                {
                    // Each extra thrall needs the attack's stamina, and the row stops when it runs
                    // short.
                    if (i > 0 && stamina > 0f && player.GetStamina() < stamina) break;
                    // Example: three thralls stand at −1.6, 0 and +1.6 metres across, 2.5 metres
                    // ahead.
                    float offset = (i - (count - 1) * 0.5f) * 1.6f;
                    Vector3 at = player.transform.position + player.transform.forward * 2.5f + player.transform.right * offset;
                    // The first thrall speaks on refusal; later ones are quiet. share grows 1, 2,
                    // 3 as the row fills.
                    if (!Summon(player, __state, quality, at, out _, i > 0, i + 1, __instance.m_weapon, eitr)) break;
                    // The first thrall's stamina is the attack's own cost; extras are paid here
                    // after each success.
                    if (i > 0 && stamina > 0f) player.UseStamina(stamina);
                }
            }
        }

        /// <summary>One of the game's summoning staves under the reserve rules.</summary>
        internal sealed class VanillaCall
        {
            public string Id;
            public bool Elite;
            public float Life;
            public EnemyDifficulty.Stage Stage;
        }

        /// <summary>A vanilla staff's native costs and spawners, kept to restore them.</summary>
        sealed class Native
        {
            /// <summary>
            /// The attack object the values came from; a different one means a fresh record.
            /// </summary>
            public Attack Attack;
            public float Eitr;
            public float HealthPct;
            public readonly List<Sower> Spawners = new List<Sower>();
        }

        sealed class Sower
        {
            public SpawnAbility A;
            public int Max;
            public bool FromLevel;
            public List<SpawnAbility.LevelUpSettings> LevelUp;
            public Skills.SkillType CopySkill;
        }

        [HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))]
        static class Vanilla_DB
        {
            /// <summary>
            /// Low priority, so it runs after the other Awake postfixes have built the staves.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(ObjectDB __instance) => ApplyVanillaMode(__instance, ZNetScene.instance);
        }

        [HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
        static class Vanilla_Scene
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(ZNetScene __instance) => ApplyVanillaMode(ObjectDB.instance, __instance);
        }

        /// <summary>A vanilla summoning cast waiting for its creatures to appear.</summary>
        internal sealed class Pending
        {
            public string Staff;
            public int Quality;
            public float Time;
            public float Stamina;
            public float Cost;
            public Vector3 At;
            /// <summary>
            /// Set once SpawnAbility.Setup has fixed the count for this cast.
            /// </summary>
            public bool Sized;
            public Gems.Node Source;
            /// <summary>
            /// Creatures this cast still owes to ClaimVanilla.
            /// </summary>
            public int Left = 1;
            public EnemyDifficulty.Stage Stage = EnemyDifficulty.Stage.None;
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        static class Vanilla_Gate
        {
            [HarmonyPriority(Priority.High)]
            static bool Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                // In vanilla mode the game's own costs apply and no gate runs.
                if (VanillaSummons || !character || character != Player.m_localPlayer || weapon?.m_dropPrefab == null) return true;
                VanillaCall call = VanillaOf(weapon.m_dropPrefab.name);
                if (call == null || !AltAttacks.OwnCast(__instance)) return true;
                return EitrForCall((Player)character, ReserveOf(BaseReserve(call.Id), Progress.Current?.Stats, weapon.m_quality));
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.OnAttackTrigger))]
        static class Vanilla_Cast
        {
            static void Prefix(Attack __instance)
            {
                if (!__instance.m_character || __instance.m_character != Player.m_localPlayer) return;
                string id = __instance.m_weapon?.m_dropPrefab?.name;
                if (VanillaOf(id) == null || !AltAttacks.OwnCast(__instance)) return;
                // Expired casts are pruned before the new one is added.
                pending.RemoveAll(x => Time.time - x.Time > PendingWait);
                Gems.Node source = StaffSpells.CastingNode ?? StaffSpells.NodeOfAttack(__instance, __instance.m_weapon);
                // In vanilla mode a cast without a gem node needs no pending entry.
                if (VanillaSummons && source == null) return;
                int quality = Mathf.Max(1, __instance.m_weapon.m_quality);
                pending.Add(new Pending
                {
                    Staff = id,
                    Source = source,
                    Quality = quality,
                    Time = Time.time,
                    At = __instance.m_character.transform.position,
                    Stamina = CastStamina(__instance),
                    Cost = VanillaSummons ? 0f : ReserveOf(BaseReserve(id), Progress.Current?.Stats, quality),
                    Stage = Loot.ItemAscension.MinionStage(__instance.m_weapon, VanillaOf(id).Stage)
                });
                // MinionReserve.Refresh runs once the new pending cast is in the list.
                MinionReserve.Refresh();
            }
        }

        /// <summary>Sets how many creatures a vanilla summoning cast spawns: the native count plus the extra minions
        /// the reserve and stamina allow.</summary>
        [HarmonyPatch(typeof(SpawnAbility), nameof(SpawnAbility.Setup))]
        static class Vanilla_Count
        {
            static void Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
            {
                if (!owner || owner != Player.m_localPlayer || item?.m_dropPrefab == null) return;
                VanillaCall call = VanillaOf(item.m_dropPrefab.name);
                if (call == null) return;
                // In vanilla mode only the skeleton staff under ThroneOn is capped, to one
                // creature with a limit of one.
                if (VanillaSummons)
                {
                    if (call.Id == "StaffSkeleton" && RadiusJewels.ThroneOn(Progress.Current?.Stats))
                    {
                        __instance.m_minToSpawn = __instance.m_maxToSpawn = 1;
                        __instance.m_maxSpawned = 1;
                        __instance.m_setMaxInstancesFromWeaponLevel = false;
                    }
                    return;
                }
                // Only spawners that produce characters are sized.
                bool creatures = false;
                foreach (GameObject go in __instance.m_spawnPrefab ?? new GameObject[0])
                    if (go && go.GetComponent<Character>()) creatures = true;
                if (!creatures) return;
                Pending cast = null;
                // The newest unsized cast for this staff is taken first.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    if (pending[i].Staff == call.Id && !pending[i].Sized && Time.time - pending[i].Time < PendingWait)
                    {
                        cast = pending[i];
                        break;
                    }
                }
                if (cast == null) return;
                cast.Sized = true;
                Player player = (Player)owner;
                StatSet stats = Progress.Current?.Stats;
                // The native count: Random.Range with integers excludes the maximum, so min 2 and
                // max 4 gives 2 or 3.
                int count = __instance.m_maxToSpawn > __instance.m_minToSpawn ? UnityEngine.Random.Range(__instance.m_minToSpawn, __instance.m_maxToSpawn) : __instance.m_minToSpawn;
                bool throne = call.Id == "StaffSkeleton" && RadiusJewels.ThroneOn(stats);
                if (throne) count = 1;
                __instance.m_minToSpawn = __instance.m_maxToSpawn = count;
                // Owes at least one creature, even when the count is zero.
                cast.Left = Mathf.Max(1, count);
                MinionReserve.Refresh();
                // Extras are PerCast − 1, capped by reserve room and by stamina. Three extras,
                // room for 2 and stamina 30 at 12 each gives min(3, 2, 2) = 2.
                int extra = throne ? 0 : PerCast(stats) - 1;
                if (extra <= 0) return;
                float cost = cast.Cost;
                if (cost > 0f) extra = Mathf.Min(extra, MinionReserve.Room(player, cost));
                if (cast.Stamina > 0f) extra = Mathf.Min(extra, Mathf.FloorToInt(player.GetStamina() / cast.Stamina + 0.0001f));
                if (extra <= 0) return;
                // Stamina for all extras is paid at once, and the spawner and the pending cast
                // both take the new total.
                if (cast.Stamina > 0f) player.UseStamina(cast.Stamina * extra);
                __instance.m_minToSpawn = __instance.m_maxToSpawn = count + extra;
                cast.Left = count + extra;
                MinionReserve.Refresh();
                LastCount = string.Format("native {0}, extra {1}, eitr {2:0}, stamina {3:0}/{4:0}, target {5}",
                    count, extra, player.GetEitr(), player.GetStamina(), cast.Stamina, __instance.m_targetType);
            }
        }

        internal sealed class MinionSheet
        {
            public float Health;
            public float HealthFull;
            public float Damage;
            public float DamageFull;
            public float Life;
            public float LifeFull;
            public float Reserve;
            public float ReserveFull;
            public bool Endless;
        }

        internal enum Element
        {
            Fire = 0,
            Poison = 1,
            Frost = 2,
            Lightning = 3,
        }
    }
}
