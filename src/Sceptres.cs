// Sceptres.cs
//
// The Sceptre of the Pious: a priest's sceptre built from the club. Its blow is blunt;
// its lightning and fire are cut out of the melee swing and cast as Smite, under the
// Smite gem, on what the swing struck.

using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Builds a sceptre item by cloning the club prefab under an inactive holder object. It gives
    /// the clone blunt, lightning and fire damage, an axe's secondary chop as its primary attack, a
    /// sparking model and a workbench recipe, and this runs whenever the object database or the
    /// scene wakes or copies. During the local player's melee swing with it, a Harmony prefix
    /// strips the elemental part from the shared damage, and a second patch records every character
    /// the swing damages. The finalizer then restores the damage and casts the held-back part as
    /// Smite on those characters, under the Smite gem. Blows that land on the ground go through
    /// Landing, which looks the weapon, or a unique's donor, up in the ground-spell table and casts
    /// Smite at that point. The swing state lives in static fields shared by the patches, so only
    /// one swing is tracked at a time.
    /// </summary>
    public static partial class Sceptres
    {
        /// <summary>
        /// Prefab name of the sceptre; Is and the ground-spell table match on it, and a unique
        /// whose donor is this name counts as the sceptre too.
        /// </summary>
        public const string Pious = "PT_SceptrePious";

        /// <summary>
        /// The built template, stored once it is complete, so the club is cloned only once; later
        /// Ensure calls just re-register the item and its recipe.
        /// </summary>
        private static GameObject pious;
        private static Transform shelf;
        /// <summary>
        /// Base Smite radius before the area factor; Sparks also reuses it as the noise strength.
        /// </summary>
        internal const float SmiteRadius = 2.5f;
        /// <summary>
        /// Eitr cost placed on the sceptre's primary attack.
        /// </summary>
        internal const float SmiteEitr = 5f;
        internal const float AnimSpeed = 1.5f;
        internal const float ExtraRange = 8f;

        /// <summary>
        /// Passed to the model swap, and also used to push the spark point beyond the model's top
        /// by this fraction of its length: a 1.2 long model puts the sparks 0.168 past the top.
        /// </summary>
        private const float GripShift = 0.14f;

        /// <summary>
        /// Cached after the first successful search; sparkTold makes the chosen material get logged
        /// only once.
        /// </summary>
        private static Material sparkMat;
        private static bool sparkTold;
        /// <summary>
        /// Counts off-hand Smite casts; it is raised once per cast in OffHandSmite.
        /// </summary>
        public static int OffHandSmites;

        /// <summary>
        /// The local player's sceptre attack whose DoMeleeAttack is running; it is only non-null
        /// between the Swing prefix and its finalizer.
        /// </summary>
        private static Attack swinging;

        /// <summary>
        /// Shallow copy through reflection, used to give the sceptre shared item data of its own.
        /// </summary>
        private static readonly MethodInfo copy = AccessTools.Method(typeof(object), "MemberwiseClone");

        // The blunt blow: the club's own numbers.
        private static HitData.DamageTypes SmiteBase(bool perLevel)
        {
            // At base this gives 10 blunt, 20 lightning and 20 fire; each quality level adds 5, 10
            // and 10.
            return perLevel
                ? new HitData.DamageTypes { m_blunt = 5f, m_lightning = 10f, m_fire = 10f }
                : new HitData.DamageTypes { m_blunt = 10f, m_lightning = 20f, m_fire = 20f };
        }

        /// <summary>
        /// Keeps only blunt, slash, pierce, chop and pickaxe and leaves every other field zero, so
        /// the base sceptre damage becomes 10 blunt alone.
        /// </summary>
        private static HitData.DamageTypes Physical(HitData.DamageTypes d)
        {
            return new HitData.DamageTypes { m_blunt = d.m_blunt, m_slash = d.m_slash, m_pierce = d.m_pierce,
                m_chop = d.m_chop, m_pickaxe = d.m_pickaxe };
        }

        /// <summary>
        /// Keeps only fire, frost, lightning, poison and spirit, so the base sceptre damage becomes
        /// 20 lightning and 20 fire with no blunt.
        /// </summary>
        private static HitData.DamageTypes Elemental(HitData.DamageTypes d)
        {
            return new HitData.DamageTypes { m_fire = d.m_fire, m_frost = d.m_frost, m_lightning = d.m_lightning,
                m_poison = d.m_poison, m_spirit = d.m_spirit };
        }

        // The Smite radius, stretched by the area factor of the sceptre's subjects.
        internal static float SmiteArea(StatSet s, ItemDrop.ItemData weapon)
        {
            // With a weapon, the subjects come from its affixes, tagged as a spell strike with
            // area, gem and Smite tags; without one, a fixed set of the same subjects is used.
            // Spell is added in both cases.
            Subjects subjects = weapon != null
                ? HitContext.Of(WeaponAffixes.For(weapon, false, false, null), HitSource.Spell, false, false, false, HitTag.Strike | HitTag.Area | HitTag.SpellGem | HitTag.Smite)
                : Subjects.Of(Subject.Strike, Subject.Area, Subject.SpellGem, Subject.SmiteBolt);
            subjects.Add(Subject.Spell);
            // For example, an area factor of 1.4 turns the 2.5 base radius into 3.5.
            return SmiteRadius * Blasts.AreaFactor(s, subjects);
        }

        // Templates live under an inactive object that survives scene loads.
        private static Transform Shelf()
        {
            if (shelf != null)
            {
                return shelf;
            }
            GameObject go = new GameObject("PT_Sceptres_Templates");
            // Deactivated before anything is parented to it, so templates placed under it stay
            // inactive in the hierarchy even when they are set active themselves.
            go.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(go);
            return shelf = go.transform;
        }

        private static GameObject Find(ObjectDB db, ZNetScene scene, string id)
        {
            // Looks in the object database first and falls back to the scene's prefabs; it returns
            // null when neither has the id or the scene is null.
            GameObject go = db?.GetItemPrefab(id);
            if (go == null)
            {
                if (scene == null) return null;
                go = scene.GetPrefab(id);
            }
            return go;
        }

        private static void Ensure(ObjectDB db, ZNetScene scene)
        {
            try
            {
                if (pious == null)
                {
                    GameObject club = Find(db, scene, "Club");
                    // With no club yet, nothing is built or registered; the next Ensure call tries
                    // again.
                    if (club == null)
                    {
                        return;
                    }

                    GameObject go = UnityEngine.Object.Instantiate(club, Shelf());
                    go.SetActive(false);
                    go.name = Pious;
                    ItemDrop drop = go.GetComponent<ItemDrop>();
                    // The item data is cloned, then m_shared is replaced with a shallow copy, so
                    // the name, damage and attack edits below land on the sceptre's own shared
                    // data.
                    drop.m_itemData = drop.m_itemData.Clone();
                    drop.m_itemData.m_shared = (ItemDrop.ItemData.SharedData)copy.Invoke(drop.m_itemData.m_shared, null);
                    // Pointing the drop prefab at the new object is what lets Is recognise dropped
                    // and held copies by name.
                    drop.m_itemData.m_dropPrefab = go;

                    ItemDrop.ItemData.SharedData sh = drop.m_itemData.m_shared;
                    // The icon array is copied first; the embedded sprite replaces it only when it
                    // loads, otherwise the club's icons remain.
                    sh.m_icons = (Sprite[])sh.m_icons.Clone();
                    Sprite icon = UI.UiKit.LoadSprite("PassiveTree.item.PT_SceptrePious.png", 100f);
                    if (icon != null)
                    {
                        sh.m_icons = new[] { icon };
                    }

                    sh.m_name = L.Id("item.PT_SceptrePious.name", "Sceptre of the Pious");
                    sh.m_description = L.Id("item.PT_SceptrePious.description",
                        "A priest's sceptre. It strikes like a club, with blunt damage. " +
                        "It grants the Smite skill gem: on the skill board, its blows and its landings " +
                        "when thrown call down Smite, a yellow lightning bolt that strikes beside the " +
                        "target and burns the area around it with the sceptre's lightning and fire " +
                        "damage, a spell and a strike.");
                    sh.m_damages = SmiteBase(false);
                    sh.m_damagesPerLevel = SmiteBase(true);
                    sh.m_attackForce = 10f;
                    // Both spawn-on-hit effects are cleared, so the sceptre's hits spawn nothing
                    // of their own.
                    sh.m_spawnOnHit = null;
                    sh.m_spawnOnHitTerrain = null;

                    // The primary attack becomes an axe's secondary chop; the stamina cost stays the club's.
                    Attack chop = null;
                    // The axes are tried in this order, and the first whose secondary attack has
                    // an animation is used.
                    foreach (string axe in new[] { "AxeBronze", "AxeIron", "AxeFlint", "AxeStone" })
                    {
                        chop = Find(db, scene, axe)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_secondaryAttack;
                        if (chop != null && !string.IsNullOrEmpty(chop.m_attackAnimation)) break;
                        chop = null;
                    }
                    if (chop == null) chop = sh.m_secondaryAttack;  // no axe found: the club's own secondary
                    // When no candidate has an animation, the club's primary attack stays
                    // unchanged.
                    if (chop != null && !string.IsNullOrEmpty(chop.m_attackAnimation))
                    {
                        Attack a = chop.Clone();
                        // The clone keeps the club's stamina cost, adds the eitr cost, and resets
                        // its multipliers to 1 so the chop does the item's own damage. It spawns
                        // nothing and can strike terrain.
                        a.m_attackStamina = sh.m_attack.m_attackStamina;
                        a.m_attackEitr = SmiteEitr;
                        a.m_damageMultiplier = 1f;
                        a.m_forceMultiplier = 1f;
                        a.m_staggerMultiplier = 1f;
                        a.m_spawnOnTrigger = null;
                        a.m_spawnOnHit = null;
                        a.m_spawnOnHitChance = 0f;
                        a.m_hitTerrain = true;
                        sh.m_attack = a;
                        Plugin.Log?.LogInfo($"[Sceptre] attack: {a.m_attackAnimation}");
                    }

                    // Four quality levels, and a fresh item starts at full durability.
                    sh.m_maxQuality = 4;
                    drop.m_itemData.m_durability = sh.m_maxDurability;
                    // The model is dressed while the object is still inactive; the object is only
                    // activated and stored afterwards.
                    Dress(go, scene);
                    go.SetActive(true);
                    pious = go;
                    WeaponAffixes.Register(Pious, WeaponKind.Scepters);
                }

                // Runs on every call, including for a database that was copied after the template
                // was built.
                Content.Item(pious);

                if (db == null) return;
                // The workbench comes from the scene's prefab if there is one, otherwise from any
                // existing recipe whose station carries the workbench name.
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

                // With no workbench found, the recipe is skipped this time; a later Ensure call
                // can add it.
                if (station == null) return;

                // Costs 10 wood, 4 resin and 4 flint; each upgrade level asks 5, 2 and 2 more.
                Recipe(db, pious, station,
                    new[] { "Wood", "Resin", "Flint" },
                    new[] { 10, 4, 4 },
                    new[] { 5, 2, 2 });
            }
            catch (Exception ex)
            {
                // An exception before the template is stored leaves pious null, so the next call
                // builds it again.
                Plugin.Log?.LogError("Sceptres registration: " + ex);
            }
        }

        // The sceptre's model, with sparks riding its top.
        private static void Dress(GameObject go, ZNetScene scene)
        {
            // Sparks are added only when the model swap reports a fit.
            ModelSwap.Fit fit = ModelSwap.Dress(go, "sceptrepious", GripShift, "Sceptre", false);
            if (fit.Ok)
            {
                // Example: with a length of 1.0, the sparks sit 0.14 beyond the top along the
                // model's direction.
                Vector3 top = fit.Top + fit.Dir * (fit.Length * GripShift);
                Sparks(fit.Attach, top, fit.Length, scene);
            }
        }

        // The brightest particle material among the effect prefabs: additive shaders first,
        // spark, lightning or glow names breaking ties; the lightning effects are tried first.
        internal static Material SparkMaterial()
        {
            // A null scene returns null without caching anything, so the search is retried on the
            // next call.
            if (sparkMat != null) return sparkMat;
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return null;
            string pick = "-";
            int pickScore = -1;
            // The four lightning effects come first, followed by every other fx_ or vfx_ prefab in
            // scene order, without duplicates.
            List<string> prefabs = new List<string> { "fx_lightningweapon_hit", "fx_chainlightning_hit", "vfx_HitSparks", "fx_lightningstaffprojectile_hit" };
            foreach (GameObject go in scene.m_prefabs)
            {
                if (go != null && (go.name.StartsWith("fx_") || go.name.StartsWith("vfx_")) && !prefabs.Contains(go.name))
                {
                    prefabs.Add(go.name);
                }
            }
            foreach (string prefab in prefabs)
            {
                GameObject go = scene.GetPrefab(prefab);
                if (go == null)
                {
                    continue;
                }
                foreach (ParticleSystemRenderer r in go.GetComponentsInChildren<ParticleSystemRenderer>(true))
                {
                    Material m = r.sharedMaterial;
                    // Skips missing materials, error shaders and mesh-mode renderers.
                    if (m == null || m.shader == null || m.shader.name.Contains("Error") || r.renderMode == ParticleSystemRenderMode.Mesh) continue;
                    string sn = m.shader.name.ToLowerInvariant(), mn = m.name.ToLowerInvariant();
                    // An "additive" shader scores 3 and an "add" shader scores 2, plus 1 for a
                    // spark, lightning or glow material name. An additive shader on a "spark"
                    // material scores 4. Because the comparison is strict, the first material with
                    // a given score keeps it, which favours the lightning effects.
                    int score = (sn.Contains("additive") ? 3 : (sn.Contains("add") ? 2 : 0))
                        + ((mn.Contains("spark") || mn.Contains("lightning") || mn.Contains("glow")) ? 1 : 0);
                    if (score > pickScore)
                    {
                        pickScore = score; sparkMat = m; pick = prefab + "/" + m.name + "/" + m.shader.name;
                    }
                }
                // A score of 4 is the highest possible, so the search stops after the prefab that
                // reaches it.
                if (pickScore >= 4) break;  // a named additive
            }
            // Logged once whatever the result; if nothing scored, the pick stays at its initial
            // placeholder.
            if (!sparkTold)
            {
                sparkTold = true;
                Plugin.Log?.LogInfo($"[Sceptre] sparks: material {pick}");
            }
            // May be null; Sparks then keeps the renderer's default material.
            return sparkMat;
        }

        private static void Sparks(Transform parent, Vector3 at, float length, ZNetScene scene)
        {
            Material mat = SparkMaterial();

            GameObject go = new GameObject("PT_SceptreSparks");
            // Placed in the attach transform's local space, so the point follows the model.
            go.transform.SetParent(parent, false);
            go.transform.localPosition = at;

            ParticleSystem ps = go.AddComponent<ParticleSystem>();
            // The system is stopped and cleared while its modules are set up, and is only played
            // at the end.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Sizes scale with the model length, floored at 0.3. A 1.2 length gives speeds of
            // 0.24–0.96 and sizes of 0.024–0.06.
            float scale = Mathf.Max(0.3f, length);
            ParticleSystem.MainModule main = ps.main;
            main.loop = true;
            main.playOnAwake = true;
            main.maxParticles = 80;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.08f, 0.22f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.2f * scale, 0.8f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.02f * scale, 0.05f * scale);
            main.startColor = new ParticleSystem.MinMaxGradient(
                new Color(1f, 0.95f, 0.55f, 1f),
                new Color(1f, 0.78f, 0.15f, 1f));
            // Local simulation keeps the sparks on the sceptre as it swings.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;

            ParticleSystem.EmissionModule emission = ps.emission;
            emission.rateOverTime = 60f;
            // Besides the steady 60 per second, a burst of 3–6 sparks repeats without end every
            // 0.35 seconds.
            emission.SetBursts(new[] { new ParticleSystem.Burst(0f, (short)3, (short)6, 0, 0.35f) });

            ParticleSystem.ShapeModule shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.07f * scale;

            ParticleSystem.ColorOverLifetimeModule col = ps.colorOverLifetime;
            col.enabled = true;
            // Each spark fades from white to gold and from opaque to transparent over its life.
            Gradient grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(new Color(1f, 0.8f, 0.3f), 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) });
            col.color = new ParticleSystem.MinMaxGradient(grad);

            ParticleSystem.NoiseModule noise = ps.noise;
            noise.enabled = true;
            noise.strength = SmiteRadius;
            noise.frequency = 3f;
            noise.scrollSpeed = 2f;

            // Stretched streaks along their velocity.
            ParticleSystemRenderer psr = go.GetComponent<ParticleSystemRenderer>();
            // Stretch mode draws each spark as a streak whose length grows with its speed.
            psr.renderMode = ParticleSystemRenderMode.Stretch;
            psr.velocityScale = 0.03f;
            psr.lengthScale = 1.6f;
            if (mat != null) psr.sharedMaterial = mat;
            psr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            psr.receiveShadows = false;

            Light lamp = go.AddComponent<Light>();
            lamp.type = LightType.Point;
            lamp.color = new Color(1f, 0.85f, 0.35f);
            lamp.range = 1.6f;
            lamp.intensity = 0.9f;
            lamp.shadows = LightShadows.None;

            // Added after the particle system and light it sits beside.
            go.AddComponent<SceptreFlicker>();

            ps.Play();
        }

        // A recipe for the item at the station, unless one exists already or an ingredient is missing.
        internal static void Recipe(ObjectDB db, GameObject item, CraftingStation station, string[] ids, int[] amounts, int[] upgrades, int minStationLevel = 1)
        {
            // Skipped if any existing recipe already makes this item, so repeated Ensure calls add
            // no duplicate.
            ItemDrop drop = item.GetComponent<ItemDrop>();
            foreach (Recipe existing in db.m_recipes)
            {
                if (existing.m_item == drop)
                {
                    return;
                }
            }

            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = item.name + "_Recipe";
            recipe.m_item = drop;
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            recipe.m_craftingStation = station;
            recipe.m_repairStation = station;
            recipe.m_minStationLevel = minStationLevel;

            // ids, amounts and upgrades are parallel arrays indexed together, and each needs at
            // least ids.Length entries.
            Piece.Requirement[] requirements = new Piece.Requirement[ids.Length];
            for (int i = 0; i < ids.Length; i++)
            {
                ItemDrop res = db.GetItemPrefab(ids[i])?.GetComponent<ItemDrop>();
                // One missing ingredient abandons the whole recipe, and nothing is registered.
                if (res == null)
                {
                    return;
                }
                requirements[i] = new Piece.Requirement { m_resItem = res, m_amount = amounts[i], m_amountPerLevel = upgrades[i] };
            }
            recipe.m_resources = requirements;
            Content.Recipe(recipe);
        }

        internal static HitData.DamageTypes ElementalOf(HitData.DamageTypes d) => Elemental(d);

        /// <summary>
        /// True for the sceptre itself, and for a unique whose donor is the sceptre.
        /// </summary>
        public static bool Is(ItemDrop.ItemData it)
        {
            return it?.m_dropPrefab != null &&
                   (it.m_dropPrefab.name == Pious || UniqueGear.Find(it.m_dropPrefab.name)?.Donor == Pious);
        }

        // A blow with the sceptre landed on the ground: its ground spell falls there, under the Smite gem.
        internal static void Landing(Player p, ItemDrop.ItemData weapon, float factor, Vector3 at)
        {
            // Only weapons listed in the ground-spell table cast; the Smite gem receives the cast
            // as a callback.
            if (HasGroundSpell(weapon))
            {
                Gems.SmiteGem.Strike(p, weapon, () => CastOnGround(p, weapon, factor, at));
            }
        }

        internal static void OffHandSmite(Player p, ItemDrop.ItemData off, List<Character> struck)
        {
            // Only the local player, and only with the sceptre in the off hand.
            if (p == null || p != Player.m_localPlayer || !Is(off)) return;
            try
            {
                // Without direct rows, the off hand must carry a Smite gem node, or no Smite is
                // cast.
                if (!Gems.GemGrants.RowsDirect && Gems.SmiteGem.HandNode(off) == null) return;
                HitData.DamageTypes parts = ElementalOf(off.GetDamage());
                // A copy of the struck list, so a deferred cast keeps this swing's targets; a null
                // list becomes empty.
                List<Character> hit = new List<Character>(struck ?? new List<Character>());
                // The override holds for the cast and is restored in finally, even if Strike
                // throws, to whatever it was before.
                ItemDrop.ItemData prev = WeaponAffixes.Override;
                WeaponAffixes.Override = off;
                try
                {
                    OffHandSmites++;
                    Gems.SmiteGem.Strike(p, off, () => Smite.Cast(p, off, parts, hit));
                }
                finally
                {
                    WeaponAffixes.Override = prev;
                }
            }
            catch (Exception ex)
            {
                Guard.Report("smite: off hand", ex);
            }
        }

        // Whether the weapon, or the donor of a unique, carries a ground spell.
        private static bool HasGroundSpell(ItemDrop.ItemData weapon)
        {
            // A unique resolves to its donor's name, and any other weapon keeps its own name.
            string d = weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : null;
            if (d != null) d = UniqueGear.Find(d)?.Donor ?? d;
            return d != null && groundSpells.ContainsKey(d);
        }

        // Cast the ground spell the weapon carries at a point, scaled by the blow's factor.
        // False when the weapon carries none.
        internal static bool CastOnGround(Player p, ItemDrop.ItemData weapon, float factor, Vector3 at)
        {
            string d = weapon?.m_dropPrefab != null ? weapon.m_dropPrefab.name : null;
            if (d != null) d = UniqueGear.Find(d)?.Donor ?? d;
            // Returns false when the weapon has no drop prefab or no entry in the table.
            if (d == null || !groundSpells.TryGetValue(d, out Action<Player, ItemDrop.ItemData, float, Vector3> cast)) return false;
            cast(p, weapon, factor, at);
            return true;
        }

        /// <summary>
        /// The sceptre's only entry: the elemental part of its damage, scaled by the blow's factor,
        /// cast at the point. A factor of 0.5 turns 20 lightning and 20 fire into 10 and 10.
        /// </summary>
        private static readonly Dictionary<string, Action<Player, ItemDrop.ItemData, float, Vector3>> groundSpells
            = new Dictionary<string, Action<Player, ItemDrop.ItemData, float, Vector3>> { { Pious, (p, w, k, at) => { var d = Elemental(w.GetDamage()); d.Modify(k); Smite.CastAt(p, w, d, at); } } };

        /// <summary>
        /// True only while this exact weapon's swing is inside the Swing patch window.
        /// </summary>
        internal static bool SwingPhysical(ItemDrop.ItemData w) => w != null && swinging != null && swinging.m_weapon == w;
        internal static HitData.DamageTypes PhysicalOf(HitData.DamageTypes d) => Physical(d);

        // The elemental part held back from the running swing, as a hit of its own by the player.
        internal static HitData SwingSmite(Player p, ItemDrop.ItemData w)
        {
            if (!SwingPhysical(w) || p == null) return null;
            if (!Gems.GemGrants.RowsDirect && Gems.SmiteGem.HandNode(w) == null) return null;
            HitData.DamageTypes parts = Sceptres.Swing.SmitePart;
            // No hit when the held-back part has no elemental damage.
            if (parts.GetTotalElementalDamage() <= 0f) return null;
            Skills.SkillType sk = w.m_shared.m_skillType;
            // The skill raise is zero, so this separate hit trains no skill.
            HitData hit = new HitData { m_damage = parts, m_hitType = HitData.HitType.PlayerHit, m_skill = sk, m_skillRaiseAmount = 0f };
            hit.m_damage.Modify(p.GetRandomSkillFactor(sk));
            hit.SetAttacker(p);
            // The Smite tags and the gem scope hold only around ModifyAttack, and are undone in
            // finally in reverse order.
            HitTag tagged = HitContext.Push(HitTag.Strike | HitTag.Area | HitTag.SpellGem | HitTag.Smite);
            int scope = PassiveTree.Gems.GemScope.Enter(PassiveTree.Gems.SmiteGem.HandNode(w));
            try { p.GetSEMan().ModifyAttack(sk, ref hit); } finally { PassiveTree.Gems.GemScope.Leave(scope); HitContext.Pop(tagged); }
            return hit;
        }

        // While the local player swings the sceptre, its shared damage is physical only; the
        // elemental part is kept aside and cast as Smite on what the swing struck.
        [HarmonyPatch(typeof(Attack), "DoMeleeAttack")]
        private static partial class Swing
        {
            /// <summary>
            /// kept and keptPer hold the original shared damages; smite holds the elemental part of
            /// the weapon's full damage.
            /// </summary>
            private static HitData.DamageTypes kept, keptPer, smite;
            internal static HitData.DamageTypes SmitePart => smite;

            private static void Prefix(Attack __instance)
            {
                // Only the local player's sceptre swings are changed.
                if (__instance?.m_character == null || __instance.m_character != Player.m_localPlayer || !Is(__instance.m_weapon)) return;
                ItemDrop.ItemData.SharedData sh = __instance.m_weapon.m_shared;
                // Read before the shared damage is stripped, because GetDamage draws on it and
                // would otherwise yield no elemental part.
                smite = Elemental(__instance.m_weapon.GetDamage());
                kept = sh.m_damages;
                keptPer = sh.m_damagesPerLevel;
                sh.m_damages = Physical(kept);
                sh.m_damagesPerLevel = Physical(keptPer);
                // Marks the swing and starts an empty struck list for it.
                Sceptres.swinging = __instance;
                Sceptres.struck.Clear();
            }

            /// <summary>
            /// A Harmony finalizer runs even when DoMeleeAttack throws; the check makes it do
            /// nothing for swings the prefix ignored.
            /// </summary>
            private static void Finalizer(Attack __instance)
            {
                if (Sceptres.swinging == null || Sceptres.swinging != __instance) return;
                Sceptres.swinging = null;
                ItemDrop.ItemData.SharedData sh = __instance.m_weapon.m_shared;
                // The full damage is restored before the cast, so nothing later sees the stripped
                // values.
                sh.m_damages = kept;
                sh.m_damagesPerLevel = keptPer;
                try
                {
                    Player p = (Player)__instance.m_character;
                    ItemDrop.ItemData w = __instance.m_weapon;
                    // Copied to locals so the callback captures this swing's values.
                    HitData.DamageTypes d = smite;
                    List<Character> hit = new List<Character>(struck);
                    Gems.SmiteGem.Strike(p, w, () => Smite.Cast(p, w, d, hit));
                }
                catch (Exception ex)
                {
                    // A failed cast is reported, and the damage has already been restored.
                    Guard.Report("smite", ex);
                }
                Sceptres.struck.Clear();
            }
        }

        // The characters the running swing has damaged.
        private static readonly List<Character> struck = new List<Character>();

        /// <summary>
        /// Runs first among patches on Character.Damage and records each distinct character hit by
        /// the swinging character while a swing is marked.
        /// </summary>
        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Collect
        {
            [HarmonyPriority(Priority.First)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (Sceptres.swinging == null || __instance == null || hit == null || hit.GetAttacker() != Sceptres.swinging.m_character) return;
                if (!Sceptres.struck.Contains(__instance)) Sceptres.struck.Add(__instance);
            }
        }

        /// <summary>
        /// ObjectDB.Awake, ObjectDB.CopyOtherDB and ZNetScene.Awake all call Ensure, so whichever
        /// runs first builds the template, and later calls add the registration and recipe once the
        /// other object exists.
        /// </summary>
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
    }
}
