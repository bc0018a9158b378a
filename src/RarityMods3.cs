/*
 * Gives rare enemies several of their affixes, all built from static methods that share a few
 * static fields. Draw turns a cue number into effects and sounds. Blow hurts players in a ring and
 * records what it did in LastBlowStruck and LastBlowPower. A leader's band goes through KinOf,
 * CallMinion and Hire, and MinionsOf later counts the band by the ZDO keys that Hire writes.
 * Curses are picked by element and sent to each player's owning peer over a routed RPC, which
 * TakeCurse turns into a status effect; RegisterCurses must have run on the current ZRoutedRpc
 * before any send. WardFloor derives the Deathward health floor from the warded circles in
 * Bearers, and WontFall combines that floor with the shield and magma-stage checks.
 */
using System;
using System.Collections.Generic;
using Jotunn.Configs;
using Jotunn.Managers;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Encounters.Mirror;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    public static partial class RarityMods3
    {
        // Still strictly sequential. Each cue must keep its number.
        public const int CueHop = 13;
        /// <summary>
        /// CallMinion sends this cue once a creature has been placed, at the creature's spot.
        /// </summary>
        public const int CueCall = 14;
        /// <summary>
        /// Drawn as a ghost-death burst alone, with no sound.
        /// </summary>
        public const int CuePuff = 15;
        /// <summary>
        /// The totem cues draw a blue ground mark of a fixed size; the up cue's mark is larger and
        /// lasts longer than the down cue's.
        /// </summary>
        public const int CueTotemUp = 16;
        public const int CueTotemDown = 17;
        /// <summary>
        /// Draw sizes this mark by reach, but never below 1.4, so a small shell still shows a
        /// visible ring.
        /// </summary>
        public const int CueShellDown = 18;
        public const int CueFade = 19;
        public const int CueStab = 20;
        public const int CueCrit = 21;
        /// <summary>
        /// CastCurses sends this cue only when at least one player was cursed, with the curse reach
        /// as the mark radius.
        /// </summary>
        public const int CueCurse = 22;
        public const int CueTakeOff = 23;
        /// <summary>
        /// Shares its drawing branch with CueMagma; reach sets both the effect size and the
        /// camera-shake range.
        /// </summary>
        public const int CueLand = 24;
        /// <summary>Radius is the burst's reach.</summary>
        public const int CueMagma = 25;
        public const int CueShellHit = 26;
        /// <summary>A Split's eruption building up.</summary>
        public const int CueSwell = 27;
        /// <summary>Sundering, of the last strip.</summary>
        public const int CueSunder = 28;
        /// <summary>A Rootcaller's spikes coming up under the victim.</summary>
        public const int CueRoot = 29;
        /// <summary>
        /// Plays a bite impact and an eating sound together.
        /// </summary>
        public const int CueGlutton = 30;

        // The highest cue number Draw hands on.
        public const int LastCue = 119;

        // The mods that are shown.
        public const RarityMods.Mod Shown = RarityMods.Mod.Leader | RarityMods.Mod.Totemic | RarityMods.Mod.Unseen | RarityMods.Mod.Curser
            | RarityMods.Mod.Leaper | RarityMods.Mod.Magmatic | RarityMods.Mod.Deathward | RarityMods.Mod.Warcaller | RarityMods.Mod.Windcaller
            | RarityMods.Mod.Bloodcaller | RarityMods.Mod.Stonecaller | RarityMods.Mod.SoulEater | RarityMods.Mod.Rootcaller
            | RarityMods.Mod.Gravitic | RarityMods.Mod.Voidcaller;

        /// <summary>How many the last Blow struck.</summary>
        internal static int LastBlowStruck;

        /// <summary>What the last Blow was worth.</summary>
        internal static float LastBlowPower;

        private static float nextShellHit;

        /// <summary>
        /// ZDO key holding the ZDOID of the bearer that hired a minion; Hire writes it and
        /// MinionsOf compares it with a leader's id.
        /// </summary>
        private const string MinionOf = "pt.m3.of";
        /// <summary>
        /// Senders and the handler registered by RegisterCurses meet on this name, so every peer
        /// must use the same string.
        /// </summary>
        private const string CurseRpc = "PT_ModCurse_v1";
        /// <summary>
        /// The ZRoutedRpc the curse and soul handlers were last registered on; RegisterCurses
        /// compares against it so handlers are registered once per instance, and ForgetCursesRpc
        /// clears it.
        /// </summary>
        private static ZRoutedRpc curseRpcOn;

        // --- The Thrown Net ---------------------------------------------------
        private const string RootPrefab = "TentaRoot";
        private const string RootUntil = "pt.m3.root.until";
        internal static int RootStrikes;

        /// <summary>Set while a blow is being copied, so the copy cannot copy itself.</summary>
        [ThreadStatic] private static bool copying;

        internal static int Fanned;
        internal static int Hopped;
        internal static int Bursts;
        internal static int LastBurstStruck;

        /// <summary>Hits of one frame may share one fan. Nothing else may.</summary>
        private static int fanFrame;
        private static Character fanOwner;

        private static int solidMask;

        private static Shader ghostShader;
        private static bool ghostAsked;
        private static Material ghostMaterial;

        // --- Carried On Its Back: The Totem ---------------------------------
        private const string SoulRpc = "PT_ModSoul_v1";
        public const string TotemPrefab = "PT_ModTotem";
        private const string TotemOf = "pt.m3.totem";

        private static GameObject totemPrefab;
        private static Transform totemShelf;
        internal static int TotemStrikes;
        private const float TotemInset = 4.5f;

        /// <summary>How much faster a Quickened bearer's cooldowns run.</summary>
        public static float QuickRate {
            // Clamped to at least 1, so Quickened never slows a cooldown and Cd never divides by
            // zero or by a negative rate; a configured 0.5 reads as 1.
            get { return Mathf.Max(1f, ModifierTuning.QuickRate.Value); }
        }

        /// <summary>Cast on a clock the world pays by the second.</summary>
        public static float Cd(Character c, float seconds)
        {
            // Example: a 12 s cooldown with QuickRate 2 becomes 6 s on a Quickened bearer, and
            // stays 12 s on any other.
            return RarityMods.Has(c, RarityMods.Mod.Quickened) ? seconds / QuickRate : seconds;
        }

        internal static long NetMs()
        {
            // Network time in milliseconds, so peers read the same clock; with no ZNet instance it
            // falls back to the local Unity clock, which other peers don't share.
            return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000.0) : (long)(Time.time * 1000f);
        }

        /// <summary>Whether <i>c</i> carries anything that fires a projectile,
        ///  on its primary or secondary attack. Cached per prefab.</summary>
        public static bool Shooter(Character c)
        {
            // Only a Humanoid carries items, so anything else is never a shooter; that answer is
            // returned without being cached.
            Humanoid h = c as Humanoid;
            if (h == null) {
                return false;
            }
            // The cache is keyed by prefab name, so the first check decides the answer for every
            // copy of that prefab.
            string name = Utils.GetPrefabName(c.gameObject);
            bool found;
            if (shooters.TryGetValue(name, out found)) {
                return found;
            }
            bool yes = false;
            // Sets yes as soon as any item's primary or secondary attack fires; null arrays, null
            // items and items without an ItemDrop are skipped.
            void Look(GameObject[] items) {
                if (items == null) {
                    return;
                }
                foreach (GameObject it in items) {
                    ItemDrop.ItemData.SharedData s = it != null ? it.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (s != null && (Fires(s.m_attack) || Fires(s.m_secondaryAttack))) {
                        yes = true;
                    }
                }
            }
            // Every possible loadout counts: default items, random weapons and each random set, so
            // a creature that might spawn with a bow is a shooter.
            Look(h.m_defaultItems);
            Look(h.m_randomWeapon);
            if (h.m_randomSets != null) {
                foreach (Humanoid.ItemSet set in h.m_randomSets) {
                    Look(set.m_items);
                }
            }
            // A false result is cached as well, so a prefab with no projectile is never scanned
            // twice.
            shooters[name] = yes;
            return yes;
        }

        private static bool Fires(Attack a)
        {
            // Both are needed: the attack must be of projectile type and must name a projectile
            // prefab.
            return a != null && a.m_attackType == Attack.AttackType.Projectile && a.m_attackProjectile != null;
        }

        /// <summary>The mods that make no sense on <i>c</i>.</summary>
        public static RarityMods.Mod NotFor(Character c)
        {
            if (c == null) {
                // A null character has nothing ruled out.
                return RarityMods.Mod.None;
            }
            RarityMods.Mod m = RarityMods.Mod.None;
            if (!Shooter(c)) {
                // These three affixes only act through projectiles, so they are ruled out for any
                // creature that can't shoot.
                m |= RarityMods.Mod.Volley | RarityMods.Mod.Ricochet | RarityMods.Mod.Detonating;
            }
            // Leaper is ruled out for flyers and for creatures whose AI keeps off land.
            if (c.m_flying || (c.GetBaseAI() is MonsterAI ai && ai.m_avoidLand)) {
                m |= RarityMods.Mod.Leaper;
            }
            m |= RarityMods4.Fresh.NotFor(c);
            return m;
        }

        // Same side, and still putting up a fight -- no player, no enemy of the
        // bearer, and on its side as MirrorRules decides it.
        internal static bool Ally(Character bearer, Character other)
        {
            return other != null && !other.IsDead() && !(other is Player) && !BaseAI.IsEnemy(bearer, other)
                && MirrorRules.SameSide(bearer, other);
        }

        /// <summary>A ring around one point, at one strength, that hits the
        ///  players <i>side</i> may hurt.</summary>
        internal static int Blow(Vector3 at, float reach, HitData.DamageTypes damage, RarityMods2.Side side, Character skip, float push)
        {
            int n = 0;
            // ToArray takes the list before any hit lands, so characters that die or change during
            // Damage can't disturb the loop.
            foreach (Character c in RarityMods2.Around(at, reach).ToArray()) {
                // Only living players that the side may hurt are struck; skip, usually the source,
                // is left out.
                if (c == null || c == skip || c.IsDead() || !(c is Player) || !side.Hurts(c)) {
                    continue;
                }
                Vector3 dir = c.transform.position - at;
                dir.y = 0f;
                HitData hit = new HitData();
                hit.m_damage = damage;
                hit.m_point = c.GetCenterPoint();
                hit.m_pushForce = push;
                hit.m_dodgeable = true;
                // The push runs outward along the ground; a player less than 0.1 m from the centre
                // horizontally is pushed straight up instead of along a near-zero vector.
                hit.m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.up;
                hit.m_hitType = HitData.HitType.EnemyHit;
                c.Damage(hit);
                n++;
            }
            // Both fields are written on every call, even when nobody was hit; LastBlowPower comes
            // from the damage alone, so it holds the blow's worth either way.
            LastBlowStruck = n;
            LastBlowPower = RarityMods.Combat(new HitData { m_damage = damage });
            return n;
        }

        internal static void Draw(int kind, Vector3 at, float reach, float life, RarityMods2.Element element, float elapsed)
        {
            // Reach is read only by the shell-down, curse, land and magma cues, and life only by
            // the curse cue; element and elapsed are only passed on to the strike cues. A kind
            // that isn't listed here and lies outside 100 to LastCue draws nothing.
            switch (kind) {
                case CueHop:
                    RarityMods2.Vfx.Sized(at, 0.7f, "vfx_HitSparks", "fx_chainlightning_hit");
                    RarityMods2.Vfx.Sound(at, "sfx_ghosts_melee_attack_impact", "sfx_ghost_attack_hit");
                    break;
                case CueCall:
                    RarityMods2.Vfx.Play(at, "vfx_spawn_small", "vfx_spawn");
                    RarityMods2.Vfx.Sound(at, "sfx_DraugrSpawn", "sfx_lootspawn");
                    break;
                case CuePuff:
                    RarityMods2.Vfx.Sized(at, 1.2f, "vfx_ghost_death", "vfx_spawn_small");
                    break;
                case CueTotemUp:
                    RarityMods2.Mark.Put(at, 2f, 1.4f, Blue, GlowKind.Effect);
                    RarityMods2.Vfx.Sound(at, "sfx_shieldgenerator_startup", "sfx_OpenPortal");
                    break;
                case CueTotemDown:
                    RarityMods2.Mark.Put(at, 1.6f, 0.8f, Blue, GlowKind.Effect);
                    RarityMods2.Vfx.Sound(at, "sfx_ice_destroyed", "sfx_shieldgenerator_hit");
                    break;
                case CueShellDown:
                    RarityMods2.Mark.Put(at, Mathf.Max(1.4f, reach), 0.7f, Blue, GlowKind.Effect);
                    RarityMods2.Vfx.Sound(at, "sfx_shieldgenerator_shutdown", "sfx_ice_destroyed");
                    break;
                case CueShellHit:
                    RarityMods2.Vfx.Play(at, "fx_StaffShield_Hit", "vfx_HitSparks");
                    RarityMods2.Vfx.Sound(at, "sfx_shieldgenerator_hit", "sfx_metal_shield_blocked");
                    break;
                case CueSunder:
                    RarityMods2.Vfx.Sized(at, 0.9f, "vfx_HitSparks", "fx_chainlightning_hit");
                    RarityMods2.Vfx.Sound(at, "sfx_metal_shield_blocked", "sfx_metal_shield_blocked_overlay");
                    break;
                case CueGlutton:
                    RarityMods2.Vfx.Play(at, "vfx_BloodHit", "vfx_HitSparks");
                    RarityMods2.Vfx.Sound(at, "sfx_bear_bite_attack_impact", "sfx_asksvin_bite");
                    RarityMods2.Vfx.Sound(at, "sfx_eat", "sfx_creature_consume");
                    break;
                case CueRoot: {
                    GameObject g = RarityMods2.Vfx.Sized(at, 1.6f, "fx_gdking_rootspawn", "vfx_spawn_small");
                    if (g != null) {
                        // The effect shakes the camera on its own; switched off on the copy.
                        foreach (CamShaker sh in g.GetComponentsInChildren<CamShaker>(true)) {
                            sh.enabled = false;
                        }
                    }
                    break;
                }
                case CueSwell:
                    // A surge building -- the lava grows.
                    RarityMods2.Vfx.Sound(at, "sfx_bloblava_grow", "sfx_fader_firebreath_in");
                    break;
                case CueCrit:
                    RarityMods2.Vfx.Play(at, "fx_crit", "fx_backstab");
                    break;
                case CueStab:
                    RarityMods2.Vfx.Play(at, "fx_backstab", "fx_crit");
                    break;
                case CueFade:
                    // Raised 0.8 m so the fade shows around the body rather than at the feet.
                    RarityMods2.Vfx.Sized(at + Vector3.up * 0.8f, 1.2f, "vfx_ghost_death", "vfx_spawn_small");
                    RarityMods2.Vfx.Sound(at, "sfx_wraith_idle", "sfx_ghost_idle");
                    break;
                case CueCurse:
                    RarityMods2.Mark.Put(at, reach, life, Hex, GlowKind.Effect);
                    RarityMods2.Vfx.Sound(at, "sfx_wraith_alerted", "sfx_ghost_alert");
                    break;
                case CueTakeOff:
                    RarityMods2.Vfx.Sized(at, 1.6f, "fx_footstep_stone_land", "fx_land");
                    RarityMods2.Vfx.Sound(at, "sfx_fenring_jump_start", "sfx_elaking_attack_jump");
                    break;
                case CueLand:
                case CueMagma: {
                    // Land and magma differ only in which effects and sounds they use and in shake
                    // strength; for example, reach 3 shakes the camera within 12 m, at 1.6 for
                    // magma and 1.2 for a landing.
                    bool magma = kind == CueMagma;
                    RarityMods2.Vfx.Sized(at, reach, magma ? RarityMods2.BurstFx(RarityMods2.Element.Fire)
                        : new[] { "vfx_troll_groundslam", "vfx_lox_groundslam", "fx_eikthyr_stomp" });
                    RarityMods2.Vfx.Sound(at, magma ? new[] { "sfx_fader_meteor_impact", "sfx_blobLava_explosion", "sfx_bombdynamite_explosion" }
                        : new[] { "sfx_elaking_attack_jump_impact", "sfx_gdking_stomp", "sfx_lox_attack_stomp" });
                    GameCamera.instance?.AddShake(at, reach * 4f, magma ? 1.6f : 1.2f, false);
                    break;
                }
                default:
                    // Everything from 100 up to LastCue is drawn by the strikes.
                    if (kind >= 100 && kind <= LastCue) {
                        RarityMods4.Strikes.Draw(kind, at, reach, life, element, elapsed);
                    }
                    break;
            }
        }

        public static bool WontFall(Character c)
        {
            // A character without a valid network view is never held up.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) {
                return false;
            }
            RarityMods.Mod m = RarityMods.On(c);
            ZDO zdo = c.m_nview.GetZDO();
            // A Totemic bearer holds while the shield flag is set on its ZDO.
            if ((m & RarityMods.Mod.Totemic) != 0 && zdo.GetBool(ShieldKey)) {
                return true;
            }
            int stage = zdo.GetInt(StageKey);
            // A Magmatic bearer holds only at stage 1 or 2; any other stage, including 0, gives no
            // protection.
            if ((m & RarityMods.Mod.Magmatic) != 0 && (stage == 1 || stage == 2)) {
                return true;
            }
            // Otherwise it holds if the Fresh mod says it will rise, or if a Deathward floor lies
            // above zero.
            return RarityMods4.Fresh.WillRise(c) || Held(c);
        }

        internal static bool FromBehind(Character victim, HitData hit, Character attacker)
        {
            // The hit's own direction is flattened first; only a hit with no horizontal direction
            // falls back to the line from attacker to victim, so attacker must not be null in that
            // case.
            Vector3 dir = hit.m_dir;
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.01f) {
                dir = victim.transform.position - attacker.transform.position;
                dir.y = 0f;
            }
            // A dot product above 0.35 means the blow travels along the victim's facing within
            // about 69.5 degrees, that is, it comes in at its back; if both directions are flat,
            // the answer is false.
            return dir.sqrMagnitude >= 0.01f && Vector3.Dot(victim.transform.forward, dir.normalized) > 0.35f;
        }

        // --- A Leader's Called Horde ------------------------------------------
        public static bool IsMinion(Character c)
        {
            ZNetView nv = c != null ? c.m_nview : null;
            // A null character or one with an invalid view never counts as a minion.
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(MinionKey);
        }

        /// <summary>The creatures native to <i>biome</i> that may answer <i>leader</i>:
        ///  same faction, on the ground, no boss and no tougher than the leader.
        ///  Cached per leader prefab and biome.</summary>
        private static List<GameObject> KinOf(Character leader, Heightmap.Biome biome)
        {
            string name = Utils.GetPrefabName(leader.gameObject);
            // The key joins the prefab name and the biome's number, for example "X|2", so one
            // leader kind gets a separate band in each biome.
            string key = name + "|" + ((int)biome).ToString();
            List<GameObject> found;
            if (kin.TryGetValue(key, out found)) {
                return found;
            }
            List<GameObject> band = new List<GameObject>();
            GameObject own = ZNetScene.instance.GetPrefab(name);
            // The leader prefab's base health caps its band; when that prefab is unknown there is
            // no cap.
            float cap = own != null && own.GetComponent<Character>() != null ? own.GetComponent<Character>().m_health : float.MaxValue;
            foreach (SpawnSystem system in SpawnSystem.m_instances) {
                foreach (SpawnSystemList list in system.m_spawnLists) {
                    foreach (SpawnSystem.SpawnData row in list.m_spawners) {
                        // Disabled rows, rows not native to the biome and prefabs already taken
                        // are skipped.
                        if (!row.m_enabled || !EnemyDifficulty.NativeRow(row, biome) || band.Contains(row.m_prefab)) {
                            continue;
                        }
                        Character ch = row.m_prefab.GetComponent<Character>();
                        MonsterAI ai = row.m_prefab.GetComponent<MonsterAI>();
                        // The fighter must have both Character and MonsterAI, and must be no boss,
                        // not flying, not a land-avoider, of the leader's faction, and no
                        // healthier than the cap.
                        if (ch == null || ai == null || ch.m_boss || ch.m_flying || ai.m_avoidLand
                            || ch.m_faction != leader.m_faction || ch.m_health > cap) {
                            continue;
                        }
                        band.Add(row.m_prefab);
                    }
                }
                // The break ends the outer loop after the first SpawnSystem, so only its lists are
                // read; with no instances the band stays empty.
                break;
            }
            // If nothing qualifies, the leader's own prefab becomes its band, so a known leader
            // always has something to call.
            if (band.Count == 0 && own != null) {
                band.Add(own);
            }
            // The fallback band is cached too, so later calls for the same leader and biome reuse
            // it without rescanning.
            kin[key] = band;
            return band;
        }

        /// <summary>Calls one creature of <i>leader</i>'s band onto a free spot
        ///  near it, or null where there is nothing to call or nowhere to stand.</summary>
        internal static Character CallMinion(Character leader)
        {
            if (ZNetScene.instance == null) {
                return null;
            }
            List<GameObject> band = KinOf(leader, Heightmap.FindBiome(leader.transform.position));
            // When the swarm offers a prefab, it replaces the biome band for this call.
            GameObject swarm = RarityMods4.Swarm.Calls(leader, InHalls(leader));
            if (band.Count == 0 && swarm == null) {
                return null;
            }
            BaseAI ai = leader.GetBaseAI();
            Pathfinding path = Pathfinding.instance;
            Vector3 at = leader.transform.position;
            bool placed = false;
            // Up to five random tries on a ring 2.5 to 5 m out, each pulled in by
            // MirrorRules.Keep, snapped to a navmesh point within 2 m for the leader's agent type,
            // and accepted only within 3 m of the leader's height.
            for (int i = 0; i < 5 && !placed; i++) {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(2.5f, 5f);
                Vector3 spot = MirrorRules.Keep(leader, at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * dist, 3f);
                Vector3 valid;
                if (ai != null && path != null && path.FindValidPoint(out valid, spot, 2f, ai.m_pathAgentType) && Mathf.Abs(valid.y - at.y) < 3f) {
                    at = valid;
                    placed = true;
                }
            }
            // Outdoors only, one last try lands 3 m away on solid ground, and only above water
            // level; indoors there is no fallback.
            if (!placed && !leader.InInterior() && ZoneSystem.instance != null) {
                float angle = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 spot = at + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * 3f;
                float height;
                if (ZoneSystem.instance.GetSolidHeight(spot, out height, 1000) && height > ZoneSystem.instance.m_waterLevel) {
                    spot.y = height;
                    at = spot;
                    placed = true;
                }
            }
            // With no spot found, nothing is spawned and the call gives null.
            if (!placed) {
                return null;
            }
            // The creature appears 0.2 m above the spot with its health scaled by
            // LeadMinionHealth; a swarm prefab is marked through the callback, which Hire runs
            // before the difficulty step.
            Character called = Hire(swarm ?? band[UnityEngine.Random.Range(0, band.Count)], at + Vector3.up * 0.2f, leader,
                ModifierTuning.LeadMinionHealth.Value, swarm != null ? (Action<ZDO>)(z => RarityMods4.Swarm.Mark(leader, z)) : null);
            if (called != null && swarm != null) {
                // The swarm's side is set only after the creature exists, and only for a swarm
                // call.
                RarityMods4.Swarm.Side(called);
            }
            if (called != null) {
                // The call cue plays only when a creature was actually placed.
                RarityMods2.Visual.Cue(CueCall, at, 1f, 0.6f, RarityMods2.Element.Physical);
            }
            return called;
        }

        private static Character Hire(GameObject prefab, Vector3 at, Character bearer, float health, Action<ZDO> mark)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null) {
                return null;
            }
            // Spawning is raised only around Instantiate; the finally clears it even if the spawn
            // throws.
            RarityMods2.Spawning = true;
            GameObject go;
            try {
                go = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            } finally {
                RarityMods2.Spawning = false;
            }
            Character c = go != null ? go.GetComponent<Character>() : null;
            ZNetView nv = c != null ? c.m_nview : null;
            // An object with no usable network view is destroyed at once and not returned.
            if (nv == null || !nv.IsValid()) {
                if (go != null) {
                    scene.Destroy(go);
                }
                return null;
            }
            ZDO zdo = nv.GetZDO();
            // The done flag, zero rarity and zero mod values, the minion flag and the bearer's id
            // are written before EnemyDifficulty.Ensure runs, so that step already sees them.
            zdo.Set("pt.crar.done", true);
            zdo.Set("pt.crar", 0);
            zdo.Set("pt.crmod", 0);
            zdo.Set(MinionKey, true);
            zdo.Set(MinionOf, bearer.GetZDOID());
            zdo.Set("PT_KillBaseHealth", 0f);
            // The caller's mark is also written before Ensure, for the same reason.
            mark?.Invoke(zdo);
            EnemyDifficulty.Ensure(c);
            // Example: a base max of 200 with health 0.5 gives 100; the floor of 1 keeps a
            // multiplier of 0 from leaving a creature with no health. It then starts at full
            // health.
            EnemyDifficulty.SetScaledMaxHealth(c, Mathf.Max(1f, c.GetMaxHealth() * health));
            c.SetHealth(c.GetMaxHealth());
            go.AddComponent<MinionLife>();
            return c;
        }

        private static bool InHalls(Character leader)
        {
            Vector3 at = leader.transform.position;
            // Counts as being in the halls if the leader belongs to a halls run, or if a halls run
            // or a hall-map run covers its position.
            return HallsRun.IsMob(leader) || HallsRun.At(at) != null || HallMapRun.At(at) != null;
        }

        /// <summary>How many of <i>leader</i>'s band may be out at once: the
        ///  configured count, capped lower in the halls, plus the swarm's extra.</summary>
        internal static int EscortLimit(Character leader)
        {
            int low = Mathf.RoundToInt(ModifierTuning.LeadCount.Value);
            bool halls = InHalls(leader);
            // Example: LeadCount 4 and LeadCountHalls 2 give 2 in the halls and 4 outside, plus
            // the swarm's extra in both; the halls value can only lower the count.
            return (halls ? Mathf.Min(low, Mathf.RoundToInt(ModifierTuning.LeadCountHalls.Value)) : low) + RarityMods4.Swarm.Extra(leader, halls);
        }

        internal static int MinionsOf(Character leader)
        {
            ZDOID of = leader.GetZDOID();
            int n = 0;
            foreach (Character c in Character.GetAllCharacters()) {
                // Counts living minions whose stored bearer id matches this leader, leaving roots
                // out; it walks every character on each call.
                if (c != null && !c.IsDead() && IsMinion(c) && !IsRoot(c) && c.m_nview.GetZDO().GetZDOID(MinionOf) == of) {
                    n++;
                }
            }
            return n;
        }

        internal static RarityMods2.Element KinOf(RarityMods.Mod mods)
        {
            // The checks run in a fixed order, so fire wins over frost, frost over lightning, and
            // so on; Chilling together with Venomous gives Frost.
            if ((mods & (RarityMods.Mod.Burning | RarityMods.Mod.Magmatic)) != 0) {
                return RarityMods2.Element.Fire;
            }
            if ((mods & RarityMods.Mod.Chilling) != 0) {
                return RarityMods2.Element.Frost;
            }
            if ((mods & RarityMods.Mod.Shocking) != 0) {
                return RarityMods2.Element.Lightning;
            }
            if ((mods & RarityMods.Mod.Venomous) != 0) {
                return RarityMods2.Element.Poison;
            }
            if ((mods & RarityMods.Mod.Spectral) != 0) {
                return RarityMods2.Element.Spirit;
            }
            return RarityMods2.Element.Physical;
        }

        /// <summary>The id of one curse picked for <i>kin</i>, weighted towards
        ///  the curses of that element.</summary>
        internal static string TestPick(RarityMods2.Element kin)
        {
            return PickCurse(kin).Id;
        }

        private static CurseDef PickCurse(RarityMods2.Element kin)
        {
            float total = 0f;
            // Each curse weighs 1, and curses of the bearer's element weigh CurseKin; element
            // value 0 adds no bias. Example: five curses, two of them fire, with CurseKin 3, total
            // 3+3+1+1+1 = 9, so a fire curse comes up 6 times in 9.
            float kinned = (int)kin == 0 ? 1 : ModifierTuning.CurseKin.Value;
            foreach (CurseDef c in curses) {
                total += c.Kin == kin && (int)kin != 0 ? kinned : 1;
            }
            // Subtracts weights in order until r reaches zero; the last curse is returned in case
            // float rounding leaves r just above zero.
            float r = UnityEngine.Random.value * total;
            foreach (CurseDef c in curses) {
                r -= c.Kin == kin && (int)kin != 0 ? kinned : 1;
                if (r <= 0f) {
                    return c;
                }
            }
            return curses[curses.Length - 1];
        }

        internal static int CastCurses(Character from)
        {
            float reach = ModifierTuning.CurseReach.Value;
            int n = 0;
            RarityMods2.Side side = RarityMods2.Side.Of(from);
            RarityMods2.Element kin = KinOf(RarityMods.On(from));
            foreach (Character c in RarityMods2.Around(from.transform.position, reach).ToArray()) {
                // Only living players with a valid view that the bearer's side may hurt are
                // cursed, and each one gets its own pick.
                if (!(c is Player pl) || pl.IsDead() || !side.Hurts(pl) || pl.m_nview == null || !pl.m_nview.IsValid()) {
                    continue;
                }
                CurseDef pick = PickCurse(kin);
                RegisterCurses();
                // The RPC goes to the peer that owns the player's ZDO, where TakeCurse applies the
                // effect; RegisterCurses on the line before costs only a comparison after the
                // first call.
                ZRoutedRpc.instance?.InvokeRoutedRPC(pl.m_nview.GetZDO().GetOwner(), CurseRpc,
                    pick.Id, ModifierTuning.CurseLasts.Value, ModifierTuning.CursePower.Value);
                n++;
            }
            // The cue plays only when someone was cursed, and the count is returned either way.
            if (n > 0) {
                RarityMods2.Visual.Cue(CueCurse, from.transform.position, reach, 0.8f, RarityMods2.Element.Physical);
            }
            return n;
        }

        // One helper, so every caller stays in one place.
        internal static void LayCurse(Player p, string id, float seconds)
        {
            // Does nothing for a null player, an invalid view or a non-positive duration; the
            // power always comes from config, never from the caller.
            if (p == null || p.m_nview == null || !p.m_nview.IsValid() || seconds <= 0f) {
                return;
            }
            RegisterCurses();
            ZRoutedRpc.instance?.InvokeRoutedRPC(p.m_nview.GetZDO().GetOwner(), CurseRpc,
                id, seconds, ModifierTuning.CursePower.Value);
        }

        internal static void RegisterCurses()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registers once per ZRoutedRpc; after a reconnect the instance differs, so both
            // handlers are registered again on the new one.
            if (rpc == null || rpc == curseRpcOn) {
                return;
            }
            rpc.Register<string, float, float>(CurseRpc, TakeCurse);
            rpc.Register<ZDOID, Vector3>(SoulRpc, TakeSoul);
            curseRpcOn = rpc;
        }

        /// <summary>Lobby disconnect: drop the cached RPC handle so the next register
        ///  against the new ZRoutedRpc.instance actually happens.</summary>
        private static void ForgetCursesRpc()
        {
            curseRpcOn = null;
        }

        /// <summary>How many of the mod's curses are on <i>me</i> right now.</summary>
        internal static int CursesOnMe()
        {
            SEMan sem = Player.m_localPlayer?.GetSEMan();
            int n = 0;
            if (sem != null) {
                foreach (CurseDef c in curses) {
                    // Looks each curse up by the hash of the same key TakeCurse builds, so this
                    // counts distinct curses, not refreshes.
                    if (sem.GetStatusEffect(("PassiveTree_EnemyCurse_" + c.Id).GetStableHashCode()) != null) {
                        n++;
                    }
                }
            }
            return n;
        }

        /// <summary>The mod's curses on a player right now, as CurseMarks bits.
        ///  A spent one is skipped.</summary>
        internal static int EnemyCurseMarks(Player target)
        {
            SEMan sem = target.GetSEMan();
            if (sem == null) {
                return 0;
            }
            int bits = 0;
            foreach (StatusEffect s in sem.GetStatusEffects()) {
                // Only Hexed effects count, and a spent one is skipped; a ttl of zero or less is
                // treated as lasting.
                if (!(s is Hexed hx) || (hx.m_ttl > 0f && hx.m_time >= hx.m_ttl)) {
                    continue;
                }
                foreach (CurseDef d in curses) {
                    // A curse is matched by its Bite, and the first curse with that Bite supplies
                    // the bit.
                    if (d.Bite == hx.Bite) {
                        bits |= CurseMarks.Bit(d.Id);
                        break;
                    }
                }
            }
            return bits;
        }

        private static void TakeCurse(long sender, string id, float seconds, float power)
        {
            // Runs on the peer that received the RPC and acts on its local player; without one it
            // does nothing.
            SEMan sem = Player.m_localPlayer?.GetSEMan();
            if (sem == null) {
                return;
            }
            CurseDef def = null;
            // Finds the curse by id; with no break, the last match wins. An unknown id or a
            // non-positive duration is dropped.
            foreach (CurseDef c in curses) {
                if (c.Id == id) {
                    def = c;
                }
            }
            if (def == null || seconds <= 0f) {
                return;
            }
            string key = "PassiveTree_EnemyCurse_" + id;
            // One template is made per curse key and cached; every later call overwrites its name,
            // tooltip, ttl, Bite and Power on that shared object.
            if (!curseTemplates.TryGetValue(key, out Hexed made) || made == null) {
                made = StatusTemplates.New<Hexed>(key);
                made.Key = key;
                made.Harmful = true;
                Sprite magi = IconRegistry.Maybe(RarityMods.Icon(RarityMods.Mod.Curser));
                if (magi != null) {
                    made.m_icon = magi;
                }
                curseTemplates[key] = made;
            }
            made.m_name = L.Id("status.enemycurse." + id + ".name", def.Name);
            made.m_tooltip = L.Id("status.enemycurse." + id + ".tip", def.Tip);
            made.m_ttl = seconds;
            made.Bite = def.Bite;
            // Power is held between 0 and 0.9.
            made.Power = Mathf.Clamp(power, 0f, 0.9f);
            // The mark and sound play only where there is a local player and the process isn't
            // headless.
            if (Player.m_localPlayer != null && !Env.Headless) {
                RarityMods2.Mark.Put(Player.m_localPlayer.transform.position, 1.2f, 0.9f, Hex, GlowKind.Effect);
                RarityMods2.Vfx.Sound(Player.m_localPlayer.transform.position, "sfx_ghost_attack_hit", "sfx_wraith_attack_hit");
            }
            // The change is deferred through StatusQueue; a curse already on the player is
            // refreshed with the new duration and a restarted clock instead of a second copy being
            // added.
            StatusQueue.Later(() => {
                StatusEffect cur = sem.GetStatusEffect(key.GetStableHashCode());
                if (cur != null) {
                    cur.m_ttl = seconds;
                    cur.ResetTime();
                } else {
                    sem.AddStatusEffect(made, false, 0, 0f, -1);
                }
            });
        }

        // An ally of a Deathward bearer, other than the bearer and not itself
        // Deathward, is sheltered by it.
        private static bool Shelters(Presence bearer, Character c)
        {
            return c != bearer.Me && Ally(bearer.Me, c) && !RarityMods.Has(c, RarityMods.Mod.Deathward);
        }

        /// <summary>The share <i>c</i> may not fall below, or -1 where nothing
        ///  holds it -- a max, so two in the circle make it stand either way.</summary>
        internal static float WardFloor(Character c)
        {
            // -1 means no floor. Each living Deathward bearer whose circle covers c, either
            // because c is the bearer or because c is warded, gives a floor of the best health
            // share among the others in that circle minus DeathwardGap. c's own share never
            // counts, and over several bearers the highest floor wins.
            float f = -1f;
            if (Bearers.Count == 0 || c == null) {
                return f;
            }
            foreach (Presence pr in Bearers) {
                Character b = pr != null ? pr.Me : null;
                if (b == null || b.IsDead() || !RarityMods.Has(b, RarityMods.Mod.Deathward)) {
                    continue;
                }
                if (c == b || pr.Warded.Contains(c)) {
                    // A warded ally counts its bearer's share, but the bearer itself counts only
                    // its warded others; with none of them it gets no floor from its own circle.
                    float own = c != b ? Share(b) : -1f;
                    foreach (Character o in pr.Warded) {
                        if (o != null && o != c && !o.IsDead()) {
                            own = Mathf.Max(own, Share(o));
                        }
                    }
                    if (own >= 0f) {
                        // Example: the others stand at 0.8 and 0.5 with a gap of 0.3, so c may not
                        // fall below 0.5.
                        f = Mathf.Max(f, own - ModifierTuning.DeathwardGap.Value);
                    }
                }
            }
            return f;
        }

        internal static float Share(Character c)
        {
            // The max health is floored at 1, so a zero max can't divide by zero.
            return c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
        }

        /// <summary>True where a ward holds a floor under <i>c</i>.</summary>
        internal static bool Held(Character c)
        {
            // A floor of zero or less, as when the gap exceeds every share, counts as not held.
            return WardFloor(c) > 0f;
        }

        /// <summary>True where <i>c</i> sits at its ward floor.</summary>
        internal static bool WardLocked(Character c, bool shown)
        {
            float f = WardFloor(c);
            // Example: with a floor of 0.5 and a share of 0.51, the shown check passes, since 0.51
            // is within 0.512, but the other fails, since 0.51 is above 0.504.
            return f > 0f && Share(c) <= f + (shown ? 0.012f : 0.004f);
        }
    }
}
