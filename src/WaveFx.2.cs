using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class WaveFx
    {
        public enum Cue
        {
            RageGain, RageFull, Sidestep, KeepRune,
            SlamImpact, Aftershock, StrikeContact,
            SporeBorn, SporeBurst, CrystalBorn, CrystalShatter,
            ShardBorn, ShardBurst, LinkStart, LinkBreak, AuraPulse,
            ShieldThrow, ShieldReturn, ParryResponse, ParryStun,
            CompanionAssign, CompanionCommand, Cleanse, Heal,
            Recoil, Launch, Hover, Ridge, BleedPool, EmberTrail,
            BombStick, Redirect, ArmourBreak, MinionBurst, Phantom,
            Throw,
            GemFrostWave, GemFireBurst, GemCorpseFire, GemCurse,
            GemSummon, GemEcho, GemMirror, GemRend,
            Execute,
            ShieldRecharge, Restoration, BallistaMend,
            BellFall, BellLand, BellStruck, BellWaveHit, BellGone, BellToll,
            LeapImpact,
            Count
        }

        static readonly Dictionary<Cue, string[][]> recipes = new Dictionary<Cue, string[][]>
        {
            // alternatives run largest / most readable first; a missing asset is silence
            // below that level, never an error
            { Cue.RageGain,       new[] { new[] { "vfx_BloodHit" } } },
            { Cue.ShieldRecharge, new[] { new[] { "fx_StaffShield_Hit" }, new[] { "sfx_dverger_heal_finish" } } },
            { Cue.Restoration,    new[] { new[] { "vfx_Potion_health_medium", "vfx_HealthUpgrade" }, new[] { "sfx_dverger_heal_finish" } } },
            { Cue.BallistaMend,   new[] { new[] { "vfx_Place_wood_pole" }, new[] { "sfx_build_hammer_metal", "sfx_build_hammer_default" } } },
            { Cue.BellFall,       new[] { new[] { "sfx_frozenking_charge_whoosh", "sfx_Abomination_Attack2_slam_whoosh", "sfx_goblinbrute_clubswing" } } },
            { Cue.BellLand,       new[] { new[] { "vfx_troll_groundslam", "vfx_lox_groundslam" }, new[] { "vfx_RockHit" }, new[] { "sfx_gdking_stomp", "sfx_seeker_brute_groundslam_impact" }, new[] { "sfx_jotunwarrior_impact_ground", "sfx_seeker_brute_groundslam_impact" }, new[] { "fx_hit_camshake" } } },
            { Cue.BellStruck,     new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_metal_blocked", "sfx_hit" } } },
            // Deliberately thin: the same HitSparks the player makes when anything chips
            // them already reads as "this is not you".
            { Cue.BellWaveHit,    new[] { new[] { "vfx_HitSparks" } } },
            // Fader's own bell tone, not a building's drop
            { Cue.BellToll,       new[] { new[] { "sfx_fader_bell", "sfx_metal_shield_blocked" } } },
            { Cue.BellGone,       new[] { new[] { "vfx_RockHit" }, new[] { "sfx_rock_hit" } } },
            { Cue.GemFrostWave,   new[] { new[] { "fx_fenring_icenova", "fx_DvergerMage_Nova_ring" }, new[] { "sfx_dverger_ice_aoe_start", "sfx_dragon_coldball_explode" } } },
            { Cue.GemFireBurst,   new[] { new[] { "fx_fireball_staff_explosion", "fx_DvergerMage_Fire_hit" } } },
            { Cue.GemCorpseFire,  new[] { new[] { "fx_Fader_CorpseExplosion", "fx_fireball_staff_explosion" } } },
            { Cue.GemCurse,       new[] { new[] { "fx_DvergerMage_Support_hit", "fx_DvergerMage_Support_start" }, new[] { "sfx_charred_mage_spawn_staff", "sfx_dverger_heal_finish" } } },
            { Cue.GemSummon,      new[] { new[] { "fx_DvergerMage_MistileSpawn", "fx_bat_death" }, new[] { "sfx_bat_alerted" } } },
            { Cue.GemEcho,        new[] { new[] { "fx_DvergerMage_Mistile_attack", "fx_lightningweapon_hit" }, new[] { "sfx_bow_fire_silent", "sfx_bow_fire" } } },
            { Cue.GemMirror,      new[] { new[] { "fx_StaffShield_Hit" }, new[] { "sfx_metal_blocked" } } },
            { Cue.GemRend,        new[] { new[] { "fx_bloodweapon_hit", "vfx_BloodHit" } } },
            { Cue.Execute,        new[] { new[] { "vfx_BloodDeath", "vfx_BloodHit" }, new[] { "vfx_HitSparks" }, new[] { "sfx_sledge_hit", "sfx_club_hit", "sfx_hit" }, new[] { "fx_hit_camshake" } } },
            { Cue.RageFull,       new[] { new[] { "vfx_BloodHit" }, new[] { "sfx_weapons_blood_enable" } } },
            { Cue.Sidestep,       new[] { new[] { "sfx_dodge" }, new[] { "fx_footstep_run", "vfx_player_hit" } } },
            { Cue.KeepRune,       new[] { new[] { "fx_StaffShield_Hit" } } },

            { Cue.SlamImpact,     new[] { new[] { "vfx_troll_groundslam", "vfx_lox_groundslam" }, new[] { "sfx_seeker_brute_groundslam_impact", "sfx_gdking_stomp" } } },
            { Cue.LeapImpact,     new[] { new[] { "vfx_troll_groundslam", "vfx_lox_groundslam" }, new[] { "sfx_seeker_brute_groundslam_impact", "sfx_gdking_stomp" } } },
            { Cue.Aftershock,     new[] { new[] { "vfx_troll_groundslam", "vfx_seekerbrute_groundslam" }, new[] { "sfx_jotunwarrior_impact_ground", "sfx_seeker_brute_groundslam_impact" }, new[] { "fx_hit_camshake" } } },
            { Cue.MinionBurst,    new[] { new[] { "fx_fireball_staff_explosion", "vfx_BombBlob_explode_lava", "fx_lavabomb_explosion" } } },
            { Cue.StrikeContact,  new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_hit" } } },
            { Cue.Phantom,        new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_wraith_hit", "sfx_ghost_hit", "sfx_hit" } } },

            { Cue.SporeBorn,      new[] { new[] { "vfx_bush_leaf_puff", "fx_ashvine_leaf_puff" }, new[] { "sfx_Poison_Start" } } },
            { Cue.SporeBurst,     new[] { new[] { "vfx_BombBlob_explode_poison" }, new[] { "sfx_oozebomb_explode", "sfx_blob_hit" } } },
            { Cue.CrystalBorn,    new[] { new[] { "fx_iceshard_launch", "vfx_ice_hit" }, new[] { "sfx_icestaff_start", "sfx_ice_hit" } } },
            { Cue.CrystalShatter, new[] { new[] { "vfx_ice_destroyed", "vfx_icecube_destroyed" }, new[] { "sfx_ice_destroyed" } } },
            { Cue.ShardBorn,      new[] { new[] { "vfx_RockHit" }, new[] { "sfx_metal_blocked" } } },
            { Cue.ShardBurst,     new[] { new[] { "fx_clusterbombstaff_splinter_hit", "vfx_HitSparks" }, new[] { "sfx_staff_grenade_impact_small" } } },
            { Cue.LinkStart,      new[] { new[] { "fx_lightningstaff_charge", "fx_chainlightning_hit" }, new[] { "sfx_StaffLightning_charge", "sfx_staff_lightning_charge" } } },
            { Cue.LinkBreak,      new[] { new[] { "fx_chainlightning_spread" }, new[] { "sfx_weapons_lightning_chain" } } },
            { Cue.AuraPulse,      new[] { new[] { "fx_guardstone_shield", "vfx_StaffShield" }, new[] { "sfx_shieldgenerator_hit" } } },

            { Cue.ShieldThrow,    new[] { new[] { "sfx_spear_throw", "sfx_bomb_throw" } } },
            { Cue.Throw,          new[] { new[] { "sfx_spear_throw", "sfx_bomb_throw" }, new[] { "sfx_spear_poke" } } },
            { Cue.ShieldReturn,   new[] { new[] { "vfx_perfectblock", "vfx_blocked" }, new[] { "sfx_metal_shield_blocked", "sfx_wood_blocked" } } },
            { Cue.ParryResponse,  new[] { new[] { "vfx_perfectblock" }, new[] { "sfx_perfectblock" } } },
            { Cue.ParryStun,      new[] { new[] { "vfx_gdking_stomp", "vfx_troll_groundslam" }, new[] { "sfx_gdking_stomp" } } },

            { Cue.CompanionAssign,  new[] { new[] { "fx_creature_tamed" } } },
            { Cue.CompanionCommand, new[] { new[] { "fx_wolf_pet", "fx_boar_pet" } } },
            { Cue.Cleanse,        new[] { new[] { "vfx_Potion_health_medium" }, new[] { "sfx_dverger_heal_finish" } } },
            { Cue.Heal,           new[] { new[] { "vfx_Potion_health_medium", "vfx_HealthUpgrade" }, new[] { "sfx_dverger_heal_start" } } },
            { Cue.Recoil,         new[] { new[] { "fx_perfectdodge" } } },
            { Cue.Launch,         new[] { new[] { "fx_perfectdodge" }, new[] { "fx_footstep_stone_land", "fx_footstep_grass_land" } } },
            { Cue.Hover,          new[] { new[] { "vfx_FernAshlands_puff", "vfx_bush_leaf_puff" } } },
            { Cue.Ridge,          new[] { new[] { "vfx_troll_log_hitground", "vfx_RockHit" }, new[] { "sfx_rock_hit" } } },
            { Cue.BleedPool,      new[] { new[] { "vfx_BloodDeath", "vfx_BloodHit" } } },
            { Cue.EmberTrail,     new[] { new[] { "fx_Cinder_hit", "vfx_FireballHit" } } },

            { Cue.BombStick,      new[] { new[] { "sfx_arrow_hit" }, new[] { "sfx_bombdynamite_fuse" } } },
            { Cue.Redirect,       new[] { new[] { "vfx_HitSparks" }, new[] { "sfx_arrow_hit" } } },
            { Cue.ArmourBreak,    new[] { new[] { "fx_GoblinShieldBreak", "fx_StaffShield_Break" }, new[] { "vfx_HitSparks" }, new[] { "sfx_metal_shield_blocked", "sfx_metal_blocked" } } }
        };

        /// <summary>
        /// Per-cue time and place of the last accepted show, indexed by (int)cue; Count sizes the
        /// arrays, so it must stay the last enum member.
        /// </summary>
        static readonly float[] lastAt = new float[(int)Cue.Count];
        static readonly Vector3[] lastPos = new Vector3[(int)Cue.Count];
        /// <summary>
        /// Accepted-show counter per cue, incremented only after the distance and repeat checks
        /// pass.
        /// </summary>
        internal static readonly int[] Shown = new int[(int)Cue.Count];
        static readonly Color MetalGrey = new Color(0.66f, 0.68f, 0.71f);

        /// <summary>
        /// Details of the most recent area cue that was sized: the instance, the factor
        /// AreaLook.Fit returned, its radius and the prefab name. Each successful area show
        /// overwrites them.
        /// </summary>
        internal static GameObject LastArea;
        internal static float LastAreaK;
        internal static float LastAreaRadius;
        internal static string LastAreaPrefab;

        // ---------------------------------------------------------------- prewarm

        // Instantiating an effect for the first time mid melee is a hitch, so every effect
        // is warmed up once the local player spawns.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class Prewarm
        {
            /// <summary>
            /// Both this patch and HookSpawn postfix Player.OnSpawned. Only the local player's
            /// spawn warms anything, and a headless process never draws.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Env.Headless) return;
                try
                {
                    var prefabs = new List<GameObject>();
                    ZNetScene scene = ZNetScene.instance;
                    foreach (string[][] layers in recipes.Values)
                    foreach (string[] layer in layers)
                    {
                        // From each layer, warm only the first alternative the scene knows,
                        // because that is the one Show will use. A layer contributes at most one
                        // prefab.
                        GameObject pick = null;
                        foreach (string id in layer)
                        {
                            pick = scene != null ? scene.GetPrefab(id) : null;
                            if (pick != null) break;
                        }
                        // If no alternative is in the scene, the first name goes through Resolve,
                        // which also tries the Jotunn cache and logs a miss once. Later
                        // alternatives are not retried there.
                        if (pick == null && layer.Length > 0) pick = Resolve(layer[0]);
                        if (pick != null) prefabs.Add(pick);
                    }
                    Fx.Prewarm(prefabs);
                }
                catch (Exception ex)
                {
                    // A prewarm failure only logs. The spawn still completes and effects are
                    // created on first use instead.
                    Plugin.Log?.LogWarning("[WaveFx] prewarm: " + ex.Message);
                }
            }
        }

        // ------------------------------------------------------------------ rpc

        const string Rpc = "PT_WaveFx";

        [HarmonyPatch(typeof(Game), "Start")]
        static class Hook
        {
            /// <summary>
            /// A new game session drops the registration marker and the prefab cache, so both are
            /// rebuilt for the new world.
            /// </summary>
            static void Postfix()
            {
                registered = null;
                found.Clear();
            }
        }

        // Re-register against every new ZRoutedRpc.
        [HarmonyPatch(typeof(ZNet), "Awake")]
        static class HookNet
        {
            /// <summary>
            /// Clearing the marker makes the next Register call bind the handler to whichever
            /// ZRoutedRpc is current.
            /// </summary>
            static void Postfix() => registered = null;
        }

        // Register once the player is in the world.
        [HarmonyPatch(typeof(Player), "OnSpawned")]
        static class HookSpawn
        {
            static void Postfix() => Register();
        }

        static ZRoutedRpc registered;

        /// <summary>
        /// Runs at most once per ZRoutedRpc instance. It is a no-op while none exists or when the
        /// current one already has the handler.
        /// </summary>
        static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            ZRoutedRpc.instance.Register<int, Vector3, Vector3, float>(Rpc,
                new RoutedMethod<int, Vector3, Vector3, float>.Method((long sender, int cue, Vector3 at, Vector3 dir, float size) =>
                {
                    // The cue arrives as a plain int from any sender. Show rejects values outside
                    // the enum before using it as an array index.
                    Show((Cue)cue, at, dir, size);
                    return;
                }));
            registered = ZRoutedRpc.instance;
        }

        /// <summary>Broadcast a cue to everybody; without a routed RPC it is only shown here.</summary>
        public static void Play(Cue cue, Vector3 at, Vector3 dir = default, float size = 1f)
        {
            // Registering here too covers a Play call made before the local player has spawned.
            Register();
            // Everybody includes this client, so the sender sees the cue through its own handler,
            // not through a direct call. With no routed RPC it falls back to a local show.
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.Everybody, Rpc, (int)cue, at, dir, size);
            else
                Show(cue, at, dir, size);
        }

        /// <summary>Show a cue on this client only.</summary>
        public static void Local(Cue cue, Vector3 at, Vector3 dir = default, float size = 1f)
        {
            Show(cue, at, dir, size);
        }

        /// <summary>Broadcast a cue sized to an area of the given radius.</summary>
        public static void Area(Cue cue, Vector3 at, Vector3 dir, float radius)
        {
            // An area is sent as a negative size, so it fits the same RPC signature. The radius is
            // floored at 0.1, which keeps the value strictly negative: radius 3 becomes -3, and
            // radius 0 becomes -0.1.
            Play(cue, at, dir, -Mathf.Max(0.1f, radius));
        }

        /// <summary>Like Area, but shown on this client only.</summary>
        public static void AreaLocal(Cue cue, Vector3 at, Vector3 dir, float radius)
        {
            Show(cue, at, dir, -Mathf.Max(0.1f, radius));
        }

        /// <summary>Cap on the puff of an area cue; 0 leaves it untouched.</summary>
        internal static float PuffCap(Cue cue)
        {
            // Returned as the cap argument of AreaLook.Fit for the impact layer. 0 means no cap.
            switch (cue)
            {
                case Cue.SlamImpact: case Cue.Aftershock: return 0.7f;
                case Cue.LeapImpact: return 1f;
            }
            return 0f;
        }

        /// <summary>
        /// Ground cues lie flat when aimed straight up or down.
        /// </summary>
        static bool Ground(Cue cue)
        {
            return cue == Cue.SlamImpact || cue == Cue.LeapImpact || cue == Cue.Aftershock
                || cue == Cue.Ridge || cue == Cue.BellLand || cue == Cue.ParryStun;
        }

        static void Show(Cue cue, Vector3 at, Vector3 dir, float size)
        {
            string[][] layers;
            // Range check first, because the value may come over the network and indexes the
            // fixed-size arrays below. A cue with no recipe shows nothing.
            if ((int)cue < 0 || (int)cue >= (int)Cue.Count || !recipes.TryGetValue(cue, out layers)) return;
            if (Env.Headless) return;                                 // headless broadcast: nothing to draw

            GameCamera cam = GameCamera.instance;
            // Distance is compared squared against fx.audible squared. With no game camera the
            // check is skipped and the cue always plays.
            if (cam != null && (cam.transform.position - at).sqrMagnitude > Tunables.Of("fx.audible") * Tunables.Of("fx.audible"))
                return;                                               // too far away to matter

            // The same cue at the same place must not stack into a strobe: within the repeat
            // time and one metre it is dropped; a *different* cue or place still plays at once.
            int key = (int)cue;
            // The gate is per cue, and only for positions within 1 m, since 1 is compared against
            // the squared distance. Only shows that pass update the time and place, so a dropped
            // repeat never extends the window.
            if (Time.time - lastAt[key] < Tunables.Of("fx.repeat") && (lastPos[key] - at).sqrMagnitude < 1f) return;
            lastAt[key] = Time.time;
            lastPos[key] = at;
            Shown[key]++;

            // A zero or near-zero direction falls back to the identity rotation. This covers the
            // default direction passed by Play and Local.
            Quaternion rot = dir.sqrMagnitude > 0.0001f ? Quaternion.LookRotation(dir.normalized) : Quaternion.identity;
            // Normalizing a zero vector gives zero, so a zero dir never triggers this.
            if (Ground(cue) && Mathf.Abs(dir.normalized.y) > 0.99f) rot = Quaternion.identity;  // straight down: LookRotation has no up to use

            // A negative size marks an area call, and its negation is the radius. A positive size
            // is a plain scale factor, with 1 meaning unchanged.
            bool area = size < 0f;
            float radius = -size;

            // li counts layers so an area call can tell the first layer from the rest.
            int li = -1;
            foreach (string[] layer in layers)
            {
                li++;
                foreach (string name in layer)
                {
                    // Alternatives that fail to resolve are skipped silently here. Resolve has
                    // already logged them once.
                    GameObject prefab = Resolve(name);
                    if (prefab == null) continue;
                    GameObject fx = Fx.Local(prefab, at, rot);
                    // In area mode every path breaks. The first resolved alternative of each layer
                    // is still spawned, but only layer 0 is fitted, and the shrink and scale steps
                    // below run only for non-area sizes.
                    if (area)
                    {
                        // Only the impact gets sized; the other layers keep their natural size.
                        if (fx == null || li != 0) break;
                        try
                        {
                            // If Fit throws, the Last* fields keep the previous area, and the
                            // failure is logged once.
                            LastAreaK = AreaLook.Fit(fx, radius, AreaLook.Natural(name), PuffCap(cue));
                            LastArea = fx;
                            LastAreaRadius = radius;
                            LastAreaPrefab = name;
                        }
                        catch (Exception ex)
                        {
                            LogOnce.Say("[WaveFx]", "area " + name + ": " + ex.Message, true);
                        }
                        break;
                    }
                    // Hierarchy scaling mode makes the particles follow transform scale, so the
                    // localScale change further down actually enlarges them for this cue.
                    if (fx != null && cue == Cue.ArmourBreak)
                    {
                        // particles scale with the hierarchy
                        foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            var m = ps.main;
                            m.scalingMode = ParticleSystemScalingMode.Hierarchy;
                        }
                        // the game's own spark keeps its colour; everything else is tinted grey
                        if (name != "vfx_HitSparks") Smite.Tint(fx, MetalGrey);
                    }
                    // ground impacts shrink as a whole to their size
                    if (fx != null && (cue == Cue.SlamImpact || cue == Cue.LeapImpact || cue == Cue.Aftershock || cue == Cue.Ridge
                                        || (cue == Cue.BellLand && name.StartsWith("vfx_", System.StringComparison.Ordinal))))
                    {
                        // Plain sizes are clamped to 0.2–2 for ground impacts: a size of 3 shrinks
                        // by 2, and a size of 0.1 by 0.2. BellLand only shrinks its vfx_ layers,
                        // not the sounds.
                        try { Shrink(fx, Mathf.Clamp(size, 0.2f, 2f)); }
                        catch (Exception ex) { LogOnce.Say("[WaveFx]", "shrink " + name + ": " + ex.Message, true); }
                    }
                    else if (fx != null && Mathf.Abs(size - 1f) > 0.01f)
                    {
                        // Other cues scale their transform instead, clamped to 0.2–4. A size
                        // within 0.01 of 1 leaves the prefab's own scale alone.
                        fx.transform.localScale *= Mathf.Clamp(size, 0.2f, 4f);
                    }
                    // The first alternative that resolves ends the layer, even when Fx.Local
                    // returned null, and the next layer is then tried.
                    break;  // first alternative that resolves; the next layer is another thing
                }
            }
        }

        /// <summary>Scale a finished effect down without changing what it is made of: the same
        /// particles, just less of everything.</summary>
        internal static void Shrink(GameObject go, float k)
        {
            // Includes inactive children, so systems enabled later are scaled too.
            foreach (ParticleSystem p in go.GetComponentsInChildren<ParticleSystem>(true))
            {
                var main = p.main;
                main.startSizeMultiplier *= k;
                main.startSpeedMultiplier *= k;
                // Lifetime shrinks less than size does. k=0.5 gives a factor of 0.775, and k of 1
                // or more leaves it unchanged.
                main.startLifetimeMultiplier *= Mathf.Lerp(0.55f, 1f, Mathf.Clamp01(k));
                var shape = p.shape;
                if (shape.enabled)
                {
                    shape.radius *= k;
                    shape.scale *= k;
                }
                var sol = p.sizeOverLifetime;
                // Growth over lifetime is capped at 1+k and never raised. A multiplier of 3 with
                // k=0.5 becomes 1.5, while a multiplier of 1.2 stays 1.2.
                if (sol.enabled) sol.sizeMultiplier = Mathf.Min(sol.sizeMultiplier, 1f + k);
            }
            // Light range never drops below 30 %, so at k=0.2 a 10 m light reaches 3 m.
            foreach (Light l in go.GetComponentsInChildren<Light>(true)) l.range *= Mathf.Max(0.3f, k);
            // restart the systems so they take the new scale from the first frame
            ParticleSystem[] all = go.GetComponentsInChildren<ParticleSystem>(true);
            // Clearing discards particles emitted at the old size. Only systems that play on awake
            // are restarted, so ones meant to wait for a trigger stay idle.
            foreach (var p in all) p.Clear(false);
            foreach (var p in all)
                if (p.main.playOnAwake && !p.isPlaying) p.Play(false);
        }

        /// <summary>Effect prefabs by name, cached for the current scene.</summary>
        static readonly Dictionary<string, GameObject> found = new Dictionary<string, GameObject>();
        /// <summary>
        /// The scene the cache was filled from. A different ZNetScene empties the cache on the next
        /// lookup.
        /// </summary>
        static ZNetScene foundIn;

        public static GameObject Resolve(string name)
        {
            GameObject cached;
            // A cached prefab is returned while it is still alive. A cached miss is trusted only
            // for the same scene or while no scene exists, so a name that was missing is looked up
            // again once a new scene loads.
            if (found.TryGetValue(name, out cached) && (cached != null || ZNetScene.instance == null || foundIn == ZNetScene.instance))
                return cached;
            // A new scene brings new prefabs: drop what was cached from the old one.
            if (foundIn != ZNetScene.instance)
            {
                found.Clear();
                foundIn = ZNetScene.instance;
            }
            // The scene is tried first, then the Jotunn prefab cache. A throw from the cache
            // counts as a miss.
            cached = ZNetScene.instance?.GetPrefab(name);
            if (cached == null)
            {
                try { cached = Jotunn.Managers.PrefabManager.Cache.GetPrefab<GameObject>(name); }
                catch { cached = null; }
            }
            if (cached == null) LogOnce.Say("[WaveFx]", "no effect prefab " + name, false);
            // Misses are stored as null as well, so a missing name is looked up and logged only
            // once per scene.
            found[name] = cached;
            return cached;
        }
    }
}
