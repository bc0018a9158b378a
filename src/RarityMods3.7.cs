using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;
using PassiveTree.Encounters.Halls;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.UI;
using Mod = PassiveTree.RarityMods.Mod;
using Element = PassiveTree.RarityMods2.Element;

namespace PassiveTree
{
    // The third pack of creature rarity traits: summoners, shells and totems, fading, curses, leaps, magma,
    // allied auras and wards, soul eating, and the projectile traits Volley, Ricochet and Detonating.
    public static class RarityMods3
    {
        public const int CueHop = 13;
        public const int CueCall = 14;
        public const int CuePuff = 15;
        public const int CueTotemUp = 16;
        public const int CueTotemDown = 17;
        public const int CueShellDown = 18;
        public const int CueFade = 19;
        public const int CueStab = 20;
        public const int CueCrit = 21;
        public const int CueCurse = 22;
        public const int CueTakeOff = 23;
        public const int CueLand = 24;
        public const int CueMagma = 25;
        public const int CueShellHit = 26;
        public const int CueSwell = 27;
        public const int CueSunder = 28;
        public const int CueRoot = 29;
        public const int CueGlutton = 30;
        public const int LastCue = 30;

        public const Mod Shown = Mod.Leader | Mod.Totemic | Mod.Unseen | Mod.Curser | Mod.Leaper | Mod.Magmatic
            | Mod.Deathward | Mod.Warcaller | Mod.Windcaller | Mod.Bloodcaller | Mod.Stonecaller | Mod.SoulEater
            | Mod.Rootcaller;

        internal static int LastBlowStruck;      // players the last blow reached
        internal static float LastBlowPower;     // what its damage came to

        private static float nextShellHit;

        // ---------- Fair terms ----------
        // Quickened shortens cooldowns and the wait between attacks.

        public static float QuickRate
        {
            // Never below one, so Quickened can only shorten waits, and dividing by it never
            // divides by zero.
            get { return Mathf.Max(1f, ModifierTuning.QuickRate.Value); }
        }

        public static float Cd(Character c, float seconds)
        {
            // Example: a 12 second cooldown at a rate of 1.5 becomes 8 seconds for a Quickened
            // creature.
            return RarityMods.Has(c, RarityMods.Mod.Quickened) ? seconds / QuickRate : seconds;
        }

        // Network time in milliseconds, falling back to local time before the network is up.
        internal static long NetMs()
        {
            // Values from the two clocks are not comparable, so a stored timestamp read across the
            // switch may look early or late.
            return ZNet.instance != null ? (long)(ZNet.instance.GetTimeSeconds() * 1000d) : (long)(Time.time * 1000f);
        }

        // Whether a creature carries anything that fires projectiles, cached per prefab.
        public static bool Shooter(Character c)
        {
            Humanoid h = c as Humanoid;
            // Only humanoids carry item lists, so other creatures can never take the projectile
            // traits.
            if (h == null) return false;                  // a creature that is not a humanoid is no shooter

            string prefab = Utils.GetPrefabName(c.gameObject);
            bool known;
            // The answer is cached by prefab name, so every instance of a kind shares it; the
            // cache is cleared when the scene ends.
            if (shooters.TryGetValue(prefab, out known)) return known;

            bool yes = false;
            Action<GameObject[]> look = delegate(GameObject[] items)
            {
                if (items == null) return;
                foreach (GameObject g in items)
                {
                    ItemDrop.ItemData.SharedData d = g == null ? null : g.GetComponent<ItemDrop>()?.m_itemData?.m_shared;
                    if (d == null) continue;
                    // Primary or secondary projectile attacks both count; one such item in any
                    // list is enough.
                    if (Fires(d.m_attack) || Fires(d.m_secondaryAttack)) yes = true;
                }
            };

            look(h.m_defaultItems);
            look(h.m_randomWeapon);
            if (h.m_randomSets != null)
                foreach (Humanoid.ItemSet set in h.m_randomSets) look(set.m_items);

            shooters[prefab] = yes;
            return yes;
        }

        private static bool Fires(Attack a)
        {
            return a != null && a.m_attackType == Attack.AttackType.Projectile && a.m_attackProjectile != null;
        }

        // Traits a creature cannot use: the projectile ones without a ranged weapon, and Leaper for flyers.
        public static Mod NotFor(Character c)
        {
            if (c == null) return Mod.None;
            Mod drop = Mod.None;
            // Volley, Ricochet and Detonating act only on projectiles the creature fires, so they
            // are dropped for creatures that fire none.
            if (!Shooter(c)) drop |= Mod.Volley | Mod.Ricochet | Mod.Detonating;

            MonsterAI brain = c.GetBaseAI() as MonsterAI;
            bool flies = c.m_flying || (brain != null && brain.m_avoidLand);
            // Leaper needs ground at both ends, so flyers and creatures that avoid land never
            // receive it.
            if (flies) drop |= Mod.Leaper;
            return drop;
        }

        // Whether a living non-player stands on the bearer's side, by the game's own faction test.
        internal static bool Ally(Character bearer, Character other)
        {
            // Players are never allies here, even tamed ones' owners, since the test rejects any
            // Player first.
            return other != null && !other.IsDead() && !(other is Player) && !BaseAI.IsEnemy(bearer, other);
        }

        // Strikes every living player the side may hurt within reach. Returns how many were struck.
        internal static int Blow(Vector3 at, float reach, HitData.DamageTypes damage, RarityMods2.Side side,
            Character skip, float push)
        {
            List<Character> near = RarityMods2.Around(at, reach);
            int touched = 0;
            // The list is copied before walking it, because Damage can kill or remove characters
            // while the loop runs.
            foreach (Character c in near.ToArray())
            {
                if (c == null || c == skip || c.IsDead()) continue;
                // Only players are struck; creatures in reach, even enemies of the side, take
                // nothing.
                if (!(c is Player) || !side.Hurts(c)) continue;

                Vector3 dir = c.transform.position - at;
                dir.y = 0f;
                HitData hit = new HitData
                {
                    m_damage = damage,
                    m_point = c.GetCenterPoint(),
                    m_pushForce = push,
                    m_dodgeable = true,
                    m_dir = dir.sqrMagnitude > 0.01f ? dir.normalized : Vector3.up,
                    m_hitType = HitData.HitType.EnemyHit,
                };
                c.Damage(hit);
                touched++;
            }
            LastBlowStruck = touched;
            // The recorded power is computed even when nobody was struck, so it reflects the
            // blow's strength rather than what landed.
            LastBlowPower = RarityMods.Combat(new HitData { m_damage = damage });
            return touched;
        }

        // Drawing for the pack's own cues, 13 to 30.
        internal static void Draw(int kind, Vector3 at, float reach, float life, RarityMods2.Element element, float elapsed)
        {
            switch (kind)
            {
                case CueHop:
                    RarityMods2.Vfx.Sized(at, 0.7f, "vfx_HitSparks", "fx_chainlightning_hit");
                    RarityMods2.Vfx.Sound(at, "sfx_ghosts_melee_attack_impact", "sfx_ghost_attack_hit");
                    break;
                case CueTakeOff:
                    RarityMods2.Vfx.Sized(at, 1.6f, "fx_footstep_stone_land", "fx_land");
                    RarityMods2.Vfx.Sound(at, "sfx_fenring_jump_start", "sfx_elaking_attack_jump");
                    break;
                case CueLand:
                    RarityMods2.Vfx.Sized(at, reach, "vfx_troll_groundslam", "vfx_lox_groundslam", "fx_eikthyr_stomp");
                    RarityMods2.Vfx.Sound(at, "sfx_elaking_attack_jump_impact", "sfx_gdking_stomp", "sfx_lox_attack_stomp");
                    if (GameCamera.instance != null) GameCamera.instance.AddShake(at, reach * 4f, 1.2f, false);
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
                case CueSwell:
                    RarityMods2.Vfx.Sound(at, "sfx_bloblava_grow", "sfx_fader_firebreath_in");
                    break;
                case CueSunder:
                    RarityMods2.Vfx.Sized(at, 0.9f, "vfx_HitSparks", "fx_chainlightning_hit");
                    RarityMods2.Vfx.Sound(at, "sfx_metal_shield_blocked", "sfx_metal_shield_blocked_overlay");
                    break;
                case CueRoot:
                {
                    GameObject burst = RarityMods2.Vfx.Sized(at, 1.6f,
                        "fx_gdking_rootspawn", "vfx_spawn_small");
                    if (burst != null)
                    {
                        // The root spawn effect carries camera shakers of its own; disabling them
                        // keeps the repeated root cue from shaking the view.
                        CamShaker[] shakers = burst.GetComponentsInChildren<CamShaker>(true);
                        foreach (CamShaker s in shakers) s.enabled = false;
                    }
                    break;
                }
                case CueGlutton:
                    RarityMods2.Vfx.Play(at, "vfx_BloodHit", "vfx_HitSparks");
                    RarityMods2.Vfx.Sound(at, "sfx_bear_bite_attack_impact", "sfx_asksvin_bite");
                    RarityMods2.Vfx.Sound(at, "sfx_eat", "sfx_creature_consume");
                    break;
                case CueFade:
                    RarityMods2.Vfx.Sized(at + Vector3.up * 0.8f, 1.2f, "vfx_ghost_death", "vfx_spawn_small");
                    RarityMods2.Vfx.Sound(at, "sfx_wraith_idle", "sfx_ghost_idle");
                    break;
                case CueStab:
                    RarityMods2.Vfx.Play(at, "fx_backstab", "fx_crit");
                    break;
                case CueCrit:
                    RarityMods2.Vfx.Play(at, "fx_crit", "fx_backstab");
                    break;
                case CueCurse:
                    RarityMods2.Mark.Put(at, reach, life, Hex, GlowKind.Effect);
                    RarityMods2.Vfx.Sound(at, "sfx_wraith_alerted", "sfx_ghost_alert");
                    break;
                case CueMagma:
                    RarityMods2.Vfx.Sized(at, reach, RarityMods2.BurstFx(RarityMods2.Element.Fire));
                    RarityMods2.Vfx.Sound(at, "sfx_fader_meteor_impact", "sfx_blobLava_explosion", "sfx_bombdynamite_explosion");
                    if (GameCamera.instance != null) GameCamera.instance.AddShake(at, reach * 4f, 1.6f, false);
                    break;
            }
        }

        // True while the creature cannot be brought down: its totem shell stands, its magma shell is up, or a
        // ward holds it.
        public static bool WontFall(Character c)
        {
            // An invalid or missing network view means no shell state can be read, so the creature
            // is treated as able to fall.
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return false;
            Mod worn = RarityMods.On(c);
            ZDO zdo = c.m_nview.GetZDO();
            if ((worn & Mod.Totemic) != 0 && zdo.GetBool(ShieldKey, false)) return true;
            int stage = zdo.GetInt(StageKey, 0);
            // Magma stages 1 and 2 are ShellUp and ShellSwells; stage 3, ShellBare, leaves it open
            // to death.
            if ((worn & Mod.Magmatic) != 0 && (stage == 1 || stage == 2)) return true;
            return Held(c);
        }

        // True when the blow came from behind the victim.
        internal static bool FromBehind(Character victim, HitData hit, Character attacker)
        {
            Vector3 toAttacker = hit.m_dir;
            toAttacker.y = 0f;
            // When the hit carries no flat direction, the line from attacker to victim stands in.
            if (toAttacker.sqrMagnitude < 0.01f)
            {
                toAttacker = victim.transform.position - attacker.transform.position;
                toAttacker.y = 0f;
            }
            // Attacker and victim on the same spot give no direction, so the blow counts as from
            // the front.
            if (toAttacker.sqrMagnitude < 0.01f) return false;
            // m_dir points from the attacker to the victim, so the blow came from where it points back.
            return Vector3.Dot(victim.transform.forward, toAttacker.normalized) > 0.35f;
        }

        // ---------- Leader ----------
        // A called minion is tagged with its leader, follows it, takes up its fight and leaves no loot.
        public static bool IsMinion(Character c) { ZNetView v = c == null ? null : c.m_nview; return v != null && v.IsValid() && v.GetZDO().GetBool(MinionKey, false); }

        // Spawnable walkers of the leader's faction in its biome, never a boss, a flyer, or anything stronger
        // than the leader's own kind. The leader's own kind stands in when nothing else fits.
        private static List<GameObject> KinOf(Character leader, Heightmap.Biome biome)
        {
            string wanted = Utils.GetPrefabName(leader.gameObject);
            // The key includes the biome, so a kind leading in two biomes gets a separate list for
            // each.
            string cacheKey = wanted + "|" + (int)biome;
            List<GameObject> cached;
            if (kin.TryGetValue(cacheKey, out cached)) return cached;

            List<GameObject> found = new List<GameObject>();
            GameObject own = ZNetScene.instance.GetPrefab(wanted);
            // A kin is never stronger than the leader's own kind.
            float limit = own != null && own.GetComponent<Character>() != null ? own.GetComponent<Character>().m_health : float.MaxValue;
            foreach (SpawnSystem system in SpawnSystem.m_instances)
            {
                foreach (SpawnSystemList list in system.m_spawnLists)
                {
                    foreach (SpawnSystem.SpawnData spawner in list.m_spawners)
                    {
                        if (!spawner.m_enabled || spawner.m_prefab == null) continue;
                        // A prefab listed by several spawners is only added once.
                        if ((spawner.m_biome & biome) == 0 || found.Contains(spawner.m_prefab)) continue;

                        Character c = spawner.m_prefab.GetComponent<Character>();
                        MonsterAI ai = spawner.m_prefab.GetComponent<MonsterAI>();
                        if (c == null || ai == null || c.m_boss || c.m_flying || ai.m_avoidLand) continue;
                        // Health is compared between prefabs, so a kin with more base health than
                        // the leader's kind is left out even if scaled health would differ.
                        if (c.m_faction != leader.m_faction || c.m_health > limit) continue;
                        found.Add(spawner.m_prefab);
                    }
                }
                // Only the first spawn system is read; they are walked through the same lists, so
                // one suffices.
                break;
            }
            // When no other kind fits, the leader's own kind is used, so a lone-kind biome still
            // gets minions.
            if (found.Count == 0 && own != null) found.Add(own);
            kin[cacheKey] = found;
            return found;
        }

        internal static Character CallMinion(Character leader)
        {
            if (ZNetScene.instance == null) return null;

            List<GameObject> pack = KinOf(leader, Heightmap.FindBiome(leader.transform.position));
            if (pack.Count == 0) return null;

            BaseAI ai = leader.GetBaseAI();
            Pathfinding space = Pathfinding.instance;

            // A walkable point a few metres out, tried a few times; in the open the ground height will do.
            Vector3 at = leader.transform.position;
            bool placed = false;
            // Up to five random points 2.5 to 5 metres out are tried; a point more than 3 metres
            // above or below the leader is refused.
            for (int tries = 0; tries < 5 && !placed; tries++)
            {
                float bearing = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float out0 = UnityEngine.Random.Range(2.5f, 5f);
                Vector3 candidate = at + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * out0;

                Vector3 floor;
                if (ai != null && space != null && space.FindValidPoint(out floor, candidate, 2f, ai.m_pathAgentType)
                    && Mathf.Abs(floor.y - at.y) < 3f)
                {
                    candidate = floor;
                    placed = true;
                }
                if (placed) at = candidate;
            }
            // Indoors there is no open ground height to fall back on, so a leader inside calls
            // nobody if the pathfinding points all failed.
            if (!placed && !leader.InInterior() && ZoneSystem.instance != null)
            {
                float bearing = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                Vector3 candidate = at + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * 3f;
                float floor;
                // A point under the water level is refused, so nobody is called into the sea.
                if (ZoneSystem.instance.GetSolidHeight(candidate, out floor, 1000) && floor > ZoneSystem.instance.m_waterLevel)
                {
                    candidate.y = floor;
                    at = candidate;
                    placed = true;
                }
            }
            if (!placed) return null;

            // The minion is set 0.2 metres above the found point so it does not spawn into the
            // ground.
            Character made = Hire(pack[UnityEngine.Random.Range(0, pack.Count)], at + Vector3.up * 0.2f, leader,
                ModifierTuning.LeadMinionHealth.Value, null);
            if (made != null)
                RarityMods2.Visual.Cue(CueCall, at, 1f, 0.6f, RarityMods2.Element.Physical);
            return made;
        }

        // The one place a summoned creature is made, for minions and roots alike. It carries no rarity of its
        // own, is tagged with its bearer, and its health is scaled by the given share.
        private static Character Hire(GameObject prefab, Vector3 at, Character bearer, float health, Action<ZDO> mark)
        {
            ZNetScene scene = ZNetScene.instance;
            if (scene == null || prefab == null) return null;

            // Spawning stays set only for the Instantiate call, and the finally clears it even if
            // that throws.
            RarityMods2.Spawning = true;
            GameObject made;
            try
            {
                made = UnityEngine.Object.Instantiate(prefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
            }
            finally
            {
                RarityMods2.Spawning = false;
            }

            Character c = made == null ? null : made.GetComponent<Character>();
            ZNetView view = c == null ? null : c.m_nview;
            if (view == null || !view.IsValid())
            {
                // Anything made without a valid network view is destroyed at once rather than left
                // in the world untagged.
                if (made != null) scene.Destroy(made);
                return null;
            }

            ZDO zdo = view.GetZDO();
            // These writes mark the spawn as already rolled with no rarity or traits, so it is
            // never given a rarity of its own.
            zdo.Set("pt.crar.done", true);
            zdo.Set("pt.crar", 0);
            zdo.Set("pt.crmod", 0);
            zdo.Set(MinionKey, true);
            zdo.Set(MinionOf, bearer.GetZDOID());
            // A zero kill base health is written so this creature carries none for kill rewards.
            zdo.Set("PT_KillBaseHealth", 0f);
            if (mark != null) mark(zdo);
            EnemyDifficulty.Ensure(c);
            // Health is scaled from the current maximum. A 200 health kind with a share of 0.4
            // gets 80; the result is never below 1.
            EnemyDifficulty.SetScaledMaxHealth(c, Mathf.Max(1f, c.GetMaxHealth() * health));
            // Health is set to the new maximum, so the minion starts full rather than at its
            // unscaled health.
            c.SetHealth(c.GetMaxHealth());
            // Keeps it with the bearer and removes it once the bearer is gone.
            made.AddComponent<MinionLife>();
            return c;
        }

        // ---------- Caller ----------

        internal static int EscortLimit(Character leader)
        {
            int want = Mathf.RoundToInt(ModifierTuning.LeadCount.Value);
            Vector3 at = leader.transform.position;
            // Inside the halls and on hall maps the escort is capped lower.
            if (HallsRun.IsMob(leader) || HallsRun.At(at) != null || HallMapRun.At(at) != null)
                want = Mathf.Min(want, Mathf.RoundToInt(ModifierTuning.LeadCountHalls.Value));
            return want;
        }

        internal static int MinionsOf(Character leader)
        {
            ZDOID mine = leader.GetZDOID();
            int standing = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                // Roots share the minion tag, so they are excluded here and counted by RootsOf
                // instead.
                if (c == null || c.IsDead() || !IsMinion(c) || IsRoot(c)) continue;
                if (c.m_nview.GetZDO().GetZDOID(MinionOf) == mine) standing++;
            }
            return standing;
        }

        // ---------- Curser ----------
        // The element the bearer already deals makes curses of that element more likely.

        internal static Element KinOf(Mod mods)
        {
            if ((mods & (Mod.Burning | Mod.Magmatic)) != 0) return Element.Fire;
            if ((mods & Mod.Chilling) != 0) return Element.Frost;
            if ((mods & Mod.Shocking) != 0) return Element.Lightning;
            if ((mods & Mod.Venomous) != 0) return Element.Poison;
            return Element.Physical;
        }

        private static CurseDef PickCurse(Element kin)
        {
            float total = 0f;
            // Only the bearer's own element gets the tuned weight; when the bearer deals physical
            // damage every curse weighs one.
            float weighted = kin == Element.Physical ? 1f : ModifierTuning.CurseKin.Value;
            // Example: with eight curses, a Fire bearer and a weight of 3, the total is 7 × 1 + 3
            // = 10, so Cinders comes up 3 times in 10.
            foreach (CurseDef d in curses) total += d.Kin == kin && kin != Element.Physical ? weighted : 1f;

            float roll = UnityEngine.Random.value * total;
            foreach (CurseDef d in curses)
            {
                roll -= d.Kin == kin && kin != Element.Physical ? weighted : 1f;
                if (roll <= 0f) return d;
            }
            // Floating point rounding can leave a sliver of the roll after the last subtraction;
            // the last curse takes it.
            return curses[curses.Length - 1];
        }

        // One pick on demand, so a test can check the draw without casting.
        internal static string TestPick(Element kin) { return PickCurse(kin).Id; }

        internal static int CastCurses(Character from)
        {
            float reach = ModifierTuning.CurseReach.Value;
            int hit = 0;
            // Each curse is sent to the client that owns the player, where the status is applied.
            RarityMods2.Side to = RarityMods2.Side.Of(from);

            foreach (Character c in RarityMods2.Around(from.transform.position, reach).ToArray())
            {
                Player p = c as Player;
                if (p == null || p.IsDead() || !to.Hurts(p)) continue;
                if (p.m_nview == null || !p.m_nview.IsValid()) continue;

                // Each player gets an independent pick, so players in one cast may carry different
                // curses.
                CurseDef bite = PickCurse(KinOf(RarityMods.On(from)));
                // Registering before each send makes sure the handler exists on this peer, in case
                // the world start hook ran before the routed RPC instance did.
                RegisterCurses();
                // The curse goes to the peer owning the player object, where that player's status
                // effects live.
                ZRoutedRpc.instance?.InvokeRoutedRPC(p.m_nview.GetZDO().GetOwner(), CurseRpc, bite.Id,
                    ModifierTuning.CurseLasts.Value, ModifierTuning.CursePower.Value);
                hit++;
            }
            if (hit > 0) RarityMods2.Visual.Cue(CueCurse, from.transform.position, reach, 0.8f, RarityMods2.Element.Physical);
            return hit;
        }

        private const string MinionOf = "pt.m3.of";
        private const string CurseRpc = "PT_ModCurse_v1";
        private const string SoulRpc = "PT_ModSoul_v1";
        private static ZRoutedRpc curseRpcOn;

        // Registered once per routed RPC instance, and forgotten when the scene ends.
        internal static void RegisterCurses()
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            // Registering twice on one instance would add the handlers twice, so the instance is
            // remembered; a new instance after a scene change is registered again.
            if (rpc == null || rpc == curseRpcOn) return;
            rpc.Register<string, float, float>(CurseRpc, TakeCurse);
            rpc.Register<ZDOID, Vector3>(SoulRpc, TakeSoul);
            curseRpcOn = rpc;
        }

        private static void ForgetCursesRpc() { curseRpcOn = null; }

        // How many enemy curses the local player carries.
        internal static int CursesOnMe()
        {
            SEMan sem = Player.m_localPlayer?.GetSEMan();
            int got = 0;
            if (sem != null)
                foreach (CurseDef d in curses)
                {
                    string key = "PassiveTree_EnemyCurse_" + d.Id;
                    // The status key is built the same way as in TakeCurse, so the two must stay
                    // in step.
                    if (sem.GetStatusEffect(StringExtensionMethods.GetStableHashCode(key)) != null) got++;
                }
            return got;
        }

        private static void TakeCurse(long sender, string id, float seconds, float power)
        {
            SEMan sem = Player.m_localPlayer?.GetSEMan();
            if (sem == null) return;

            CurseDef def = null;
            foreach (CurseDef d in curses) if (d.Id == id) def = d;
            // An unknown id or a non-positive duration is ignored, so an old or bad message adds
            // nothing.
            if (def == null || seconds <= 0f) return;

            string key = "PassiveTree_EnemyCurse_" + id;
            Hexed made;
            // A template is made once per curse and reused; only its text, duration and strength
            // change below.
            if (!curseTemplates.TryGetValue(key, out made) || made == null)
            {
                made = StatusTemplates.New<Hexed>(key);
                made.Key = key;
                made.Harmful = true;
                Sprite icon = IconRegistry.Maybe(RarityMods.Icon(RarityMods.Mod.Curser));
                if (icon != null) made.m_icon = icon;
                curseTemplates[key] = made;
            }
            made.m_name = L.Id("status.enemycurse." + id + ".name", def.Name);
            made.m_tooltip = L.Id("status.enemycurse." + id + ".tip", def.Tip);
            made.m_ttl = seconds;
            made.Bite = def.Bite;
            // Strength is held to 0.9 at most, so Slow and Feeble never take a whole value away.
            made.Power = Mathf.Clamp(power, 0f, 0.9f);

            Player me = Player.m_localPlayer;
            // A headless server has no local player to show anything to.
            if (me != null && !Env.Headless)
            {
                RarityMods2.Mark.Put(me.transform.position, 1.2f, 0.9f, Hex, GlowKind.Effect);
                RarityMods2.Vfx.Sound(me.transform.position, "sfx_ghost_attack_hit", "sfx_wraith_attack_hit");
            }

            // The status change is deferred through the queue rather than made inside the RPC
            // handler.
            StatusQueue.Later(delegate
            {
                StatusEffect old = sem.GetStatusEffect(StringExtensionMethods.GetStableHashCode(key));
                if (old != null)
                {
                    // A curse already on the player is renewed in place, so a second cast
                    // refreshes its timer and does not stack.
                    old.m_ttl = seconds;
                    old.ResetTime();
                }
                else sem.AddStatusEffect(made);
            });
        }

        private sealed class CurseDef
        {
            public string Id;
            public string Name;
            public string Tip;
            public Bite Bite;
            public Element Kin;
            public CurseDef(string id, string name, string tip, Bite bite, Element kin)
            { Id = id; Name = name; Tip = tip; Bite = bite; Kin = kin; }
        }

        private enum Bite { Frail, Feeble, Slow, Spent, Fire, Frost, Storm, Venom }

        private sealed class Hexed : TimedStatus.SE_TreeTimed
        {
            public Bite Bite;
            public float Power;

            public override void ModifySpeed(float baseSpeed, ref float speed, Character character, Vector3 dir)
            {
                // Example: a power of 0.3 leaves 70 percent of move speed.
                if (Bite == Bite.Slow) speed *= 1f - Power;
            }

            public override void ModifyStaminaRegen(ref float staminaRegen)
            {
                if (Bite == Bite.Spent)
                    staminaRegen *= Mathf.Max(0.1f, 1f - 2f * Power);
            }

            public override void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
            {
                if (Bite == Bite.Feeble) hitData.m_damage.Modify(1f - Power);
            }

            public override void OnDamaged(HitData hit, Character attacker)
            {
                // Elemental curses lift their element by 1.4 times the power. A power of 0.3 makes
                // fire hit 1.42 times as hard.
                float lift = 1f + 1.4f * Power;
                switch (Bite)
                {
                    // Frailty raises every damage type. A power of 0.3 makes every blow 1.3 times
                    // as strong.
                    case Bite.Frail: hit.m_damage.Modify(1f + Power); break;
                    case Bite.Fire: hit.m_damage.m_fire *= lift; break;
                    case Bite.Frost: hit.m_damage.m_frost *= lift; break;
                    case Bite.Storm: hit.m_damage.m_lightning *= lift; break;
                    case Bite.Venom: hit.m_damage.m_poison *= lift; break;
                }
            }
        }

        private static readonly CurseDef[] curses =
        {
            new CurseDef("frailty", "Curse of Frailty", "You take more damage.", Bite.Frail, Element.Physical),
            new CurseDef("feebleness", "Curse of Feebleness", "You deal less damage.", Bite.Feeble, Element.Physical),
            new CurseDef("mire", "Curse of the Mire", "You move slower.", Bite.Slow, Element.Frost),
            new CurseDef("weariness", "Curse of Weariness", "Your stamina comes back slower.", Bite.Spent, Element.Poison),
            new CurseDef("cinders", "Curse of Cinders", "Fire hurts you more.", Bite.Fire, Element.Fire),
            new CurseDef("rime", "Curse of Rime", "Frost hurts you more.", Bite.Frost, Element.Frost),
            new CurseDef("thunder", "Curse of Thunder", "Lightning hurts you more.", Bite.Storm, Element.Lightning),
            new CurseDef("venom", "Curse of Venom", "Poison hurts you more.", Bite.Venom, Element.Poison),
        };

        // One template per curse, its text and strength refreshed each time it is inflicted.
        private static readonly Dictionary<string, Hexed> curseTemplates = new Dictionary<string, Hexed>();

        // ---------- Deathward ----------
        // A warded ally cannot drop below the best health share among the bearer and its group, less a gap.

        private static bool Shelters(Presence bearer, Character c)
        {
            // A Deathward bearer is never warded by another bearer, so two bearers cannot hold
            // each other up.
            return c != bearer.Me && Ally(bearer.Me, c) && !RarityMods.Has(c, Mod.Deathward);
        }

        internal static float WardFloor(Character c)
        {
            float floor = -1f;
            // Minus one means no floor at all, and every caller checks for a floor above zero.
            if (Bearers.Count == 0 || c == null) return floor;
            foreach (Presence p in Bearers)
            {
                Character bearer = p != null ? p.Me : null;
                if (bearer == null || bearer.IsDead() || !RarityMods.Has(bearer, Mod.Deathward)) continue;
                // A bearer floors itself and the group it wards; other creatures are skipped.
                if (c != bearer && !p.Warded.Contains(c)) continue;

                // The bearer itself is not measured against its own health, only against its
                // group.
                float best = c != bearer ? Share(bearer) : -1f;
                foreach (Character other in p.Warded)
                    if (other != null && other != c && !other.IsDead()) best = Mathf.Max(best, Share(other));
                // Example: if the healthiest other group member has 80 percent and the gap is
                // 0.25, this creature cannot drop below 55 percent. Among several bearers the
                // highest floor wins.
                if (best >= 0f) floor = Mathf.Max(floor, best - ModifierTuning.DeathwardGap.Value);
            }
            return floor;
        }

        internal static float Share(Character c)
        {
            // Health is divided by at least one, so a zero maximum gives no division by zero.
            return c.GetHealth() / Mathf.Max(1f, c.GetMaxHealth());
        }

        internal static bool Held(Character c)
        {
            return WardFloor(c) > 0f;
        }

        // True while the creature sits at its ward floor, with a little slack for the shown shell.
        internal static bool WardLocked(Character c, bool shown)
        {
            float floor = WardFloor(c);
            // The extra slack keeps a visible shell from flickering on and off while health hovers
            // just above the floor; shown shells get 1.2 percent, new ones only 0.4.
            if (floor > 0f) return Share(c) <= floor + (shown ? 0.012f : 0.004f);
            return false;
        }

        // ---------- Caller auras ----------
        // What the nearby callers grant an ally, cached for half a second per creature.

        private struct Aura
        {
            public float Might;
            public float Haste;
            public float Taken;
            public float Crit;
            public float CritBlow;
        }

        private static Aura AuraOf(Character c)
        {
            // Players never receive caller auras; noAura keeps every multiplier at one and every
            // crit bonus at zero.
            if (Bearers.Count == 0 || c == null || c is Player) return noAura;
            float now = Time.time;
            KeyValuePair<float, Aura> cached;
            // Each creature's aura is reused for half a second, so a bearer walking in or out of
            // reach takes up to that long to change it.
            if (auraCache.TryGetValue(c, out cached) && now < cached.Key) return cached.Value;
            // The cache is emptied past 256 entries, which also drops characters that are gone.
            if (auraCache.Count > 256) auraCache.Clear();

            Aura aura = noAura;
            foreach (Presence p in Bearers)
            {
                Character bearer = p != null ? p.Me : null;
                if (bearer == null || bearer.IsDead()) continue;
                // The bearer always gets its own aura, even though Ally rejects itself through the
                // faction test alone.
                if (c != bearer && !Ally(bearer, c)) continue;

                Mod worn = p.Worn;
                float dist = (bearer.transform.position - c.transform.position).sqrMagnitude;
                // Squared distances are compared, so reach is squared too.
                bool In(ModifierTuning.Knob reach) { return dist <= reach.Value * reach.Value; }

                if ((worn & Mod.Warcaller) != 0 && In(ModifierTuning.WarReach))
                    aura.Might = Mathf.Max(aura.Might, ModifierTuning.WarPower.Value);
                if ((worn & Mod.Windcaller) != 0 && In(ModifierTuning.WindReach))
                    aura.Haste = Mathf.Max(aura.Haste, ModifierTuning.WindPower.Value);
                if ((worn & Mod.Stonecaller) != 0 && In(ModifierTuning.StoneReach))
                    aura.Taken = Mathf.Min(aura.Taken, ModifierTuning.StoneTaken.Value);
                if ((worn & Mod.Bloodcaller) != 0 && In(ModifierTuning.BloodReach))
                {
                    aura.Crit = Mathf.Max(aura.Crit, ModifierTuning.BloodChance.Value);
                    aura.CritBlow = Mathf.Max(aura.CritBlow, ModifierTuning.BloodBlow.Value);
                }
            }
            auraCache[c] = new KeyValuePair<float, Aura>(now + 0.5f, aura);
            return aura;
        }

        internal static float Might(Character c) { return AuraOf(c).Might; }

        internal static float TakenShare(Character c) { return AuraOf(c).Taken; }

        public static float AttackRate(Character c) { return AuraOf(c).Haste; }

        internal static void CritAura(Character c, ref float chance, ref float blow, bool own)
        {
            Aura aura = AuraOf(c);
            chance += aura.Crit;
            // A creature with its own Critical trait keeps the larger of its own and the aura's
            // crit multiplier; without it the aura's multiplier replaces the default.
            if (aura.Crit > 0f) blow = own ? Mathf.Max(blow, aura.CritBlow) : aura.CritBlow;
        }

        // ---------- Root Caller ----------

        public static bool IsRoot(Character c) { ZNetView v = c == null ? null : c.m_nview; return v != null && v.IsValid() && v.GetZDO().GetBool(RootKey, false); }

        internal static int RootsOf(Character bearer)
        {
            ZDOID mine = bearer.GetZDOID();
            int standing = 0;
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !IsRoot(c)) continue;
                if (c.m_nview.GetZDO().GetZDOID(MinionOf) == mine) standing++;
            }
            return standing;
        }

        private const string RootPrefab = "TentaRoot";
        private const string RootUntil = "pt.m3.root.until";

        internal static int RootStrikes;

        // Raises a root for the bearer that withers after the given seconds.
        private static Character Raise(Character bearer, Vector3 at, float life)
        {
            ZNetScene scene = ZNetScene.instance;
            GameObject prefab = scene != null ? scene.GetPrefab(RootPrefab) : null;
            if (prefab == null)
            {
                // The log text is in Russian and is reported once; without the root prefab no
                // roots are raised.
                LogOnce.Say("[Редкость]", "в игре нет корня " + RootPrefab, true);
                return null;
            }
            // Without a network clock, the wither time counts from zero and the root dissolves on
            // its first check after the network starts.
            double now = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
            Character made = Hire(prefab, at, bearer, ModifierTuning.RootHealth.Value,
                delegate(ZDO zdo) { zdo.Set(RootKey, true); zdo.Set(RootUntil, (long)((now + life) * 1000.0)); });
            if (made != null)
                RarityMods2.Visual.Cue(CueRoot, at, 1.6f, 0.5f, RarityMods2.Element.Physical);
            return made;
        }

        // ---------- Volley, Ricochet, Detonating ----------

        // Set while a copy is being set up, so the copy is not fanned again.
        [ThreadStatic] private static bool copying;

        internal static int Fanned;
        internal static int Hopped;
        internal static int Bursts;
        internal static int LastBurstStruck;

        private static int fanFrame;
        private static Character fanOwner;
        private static int solidMask;

        // Extra shots spread to either side of the released one.
        private static void Fan(Projectile src, int hops)
        {
            int extra = UnityEngine.Mathf.RoundToInt(ModifierTuning.VolleyShots.Value);
            float spread = ModifierTuning.VolleySpread.Value;
            float share = ModifierTuning.VolleyShare.Value;

            for (int i = 0; i < extra; i++)
            {
                // Shots alternate sides and widen in pairs. With a spread of 10 degrees the extra
                // shots go at −10, +10, −20, +20 and so on.
                Vector3 heading = Quaternion.AngleAxis(spread * (i / 2 + 1) * ((i % 2 == 0) ? -1f : 1f),
                    Vector3.up) * src.m_vel;
                Projectile made = Copy(src, src.transform.position, heading, share);
                if (made == null) continue;

                Fanned++;
                // Fanned shots carry the same hop count as the source, so each can ricochet in its
                // own chain.
                if (hops > 0) made.gameObject.AddComponent<Hops>().Left = hops;
            }
        }

        // A fresh projectile of the same prefab carrying a share of the source's damage.
        private static Projectile Copy(Projectile src, Vector3 at, Vector3 vel, float share)
        {
            ZNetScene scene = ZNetScene.instance;
            // A nearly zero velocity gives no direction to look along, so no copy is made.
            if (scene == null || vel.sqrMagnitude < 0.01f) return null;

            GameObject prefab = scene.GetPrefab(Utils.GetPrefabName(src.gameObject));
            if (prefab == null) return null;

            GameObject made = UnityEngine.Object.Instantiate(prefab, at,
                Quaternion.LookRotation(vel.normalized));
            Projectile proj = made.GetComponent<Projectile>();
            if (proj == null)
            {
                scene.Destroy(made);
                return null;
            }

            // A copy never leaves an item behind.
            proj.m_respawnItemOnHit = false;
            proj.m_spawnItem = null;
            proj.m_spawnOnTtl = false;

            HitData hit = new HitData
            {
                m_damage = src.m_damage.Clone(),
                m_pushForce = src.m_attackForce,
                m_backstabBonus = src.m_backstabBonus,
                m_statusEffectHash = src.m_statusEffectHash,
                m_skill = src.m_skill,
                m_dodgeable = src.m_dodgeable,
                m_blockable = src.m_blockable,
                m_hitType = src.m_hitType,
                m_ranged = true,
            };
            // The copy's damage is a share of the source. With 30 damage and a share of 0.5 each
            // copy deals 15.
            hit.m_damage.Modify(share);
            hit.SetAttacker(src.m_owner);

            // copying makes the Setup postfix skip this projectile, so a copy never fans or gains
            // hops there; the finally clears it even if Setup throws.
            copying = true;
            try { proj.Setup(src.m_owner, vel, src.m_hitNoise, hit, src.m_weapon, src.m_ammo); }
            finally { copying = false; }

            // The copy starts from where it was made, not from the source's start point.
            proj.m_haveStartPoint = false;
            proj.m_startPoint = at;
            return proj;
        }

        private static void Burst(Projectile src, Character owner, Vector3 at, Character struck)
        {
            float reach = ModifierTuning.DetonateReach.Value;
            // The source damage is cloned so scaling the burst leaves the projectile's own damage
            // unchanged.
            HitData.DamageTypes burst = src.m_damage.Clone();
            burst.Modify(ModifierTuning.DetonateShare.Value);

            RarityMods2.Visual.Explode(at, reach, RarityMods2.ElementOf(burst));

            Bursts++;
            // The creature struck directly is skipped, so it is not hit twice by one shot.
            LastBurstStruck = Blow(at, reach, burst, RarityMods2.Side.Of(owner), struck, 12f);
        }

        // Sends a copy on to the nearest enemy in sight that this chain has not struck yet.
        private static void Hop(Projectile src, Character owner, Vector3 at, Vector3 normal, Character struck)
        {
            Hops left = src.GetComponent<Hops>();
            // Shots without hops left end the chain here.
            if (left == null || left.Left <= 0) return;
            // The struck creature is added to the chain's set, so later hops and IsValidTarget
            // skip it.
            if (struck != null) left.Hit.Add(struck);

            // The copy starts 0.3 metres off the surface along the hit normal so it does not hit
            // the same surface at once.
            Vector3 from = at + normal * 0.3f;

            Character next = null;
            float nearest = float.MaxValue;
            float reach = ModifierTuning.RicochetReach.Value;
            foreach (Character c in RarityMods2.Around(at, reach))
            {
                if (c == null || c == owner || c.IsDead() || left.Hit.Contains(c)) continue;
                if (!BaseAI.IsEnemy(owner, c)) continue;

                float d = (c.GetCenterPoint() - from).sqrMagnitude;
                // A target closer than the current best but behind solid cover is skipped.
                if (d >= nearest || Physics.Linecast(from, c.GetCenterPoint(), SolidMask)) continue;

                nearest = d;
                next = c;
            }
            if (next == null) return;

            // A slow source still hops at 12 metres per second or faster.
            float speed = Mathf.Max(12f, src.m_vel.magnitude);
            Vector3 to = next.GetCenterPoint();
            Vector3 toward = to - from;
            float flight = toward.magnitude / speed;
            // The upward term cancels half the fall over the flight time. Over 0.5 seconds with
            // gravity 10 it adds 2.5 metres per second upward.
            Vector3 vel = toward.normalized * speed + Vector3.up * (0.5f * src.m_gravity * flight);

            Projectile made = Copy(src, from, vel, ModifierTuning.RicochetShare.Value);
            if (made == null) return;

            Hops again = made.gameObject.AddComponent<Hops>();
            again.Left = left.Left - 1;
            // The new copy shares the same set, so every link of one chain sees every creature it
            // has struck.
            again.Hit = left.Hit;

            Hopped++;
            RarityMods2.Visual.Cue(CueHop, at, 0.7f, 0.3f, RarityMods2.Element.Physical);
        }

        internal static int SolidMask
        {
            get
            {
                // Zero means not yet built, since an empty mask is never the result of these named
                // layers.
                if (solidMask == 0)
                    return solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece", "terrain", "blocker");
                return solidMask;
            }
        }

        // ---------- Unseen ----------

        private static Shader ghostShader;
        private static bool ghostAsked;
        private static Material ghostMaterial;

        private static Material GhostMaterial()
        {
            if (ghostMaterial != null) return ghostMaterial;
            // The shader is only asked for once; if it was missing, later calls return null
            // without asking again.
            if (!ghostAsked)
            {
                ghostAsked = true;
                ghostShader = Bundles.Shader("Assets/PT/Shaders/RarityShell.shader", "PoV/RarityShell");
            }
            // Without a usable shader no ghost material is made and Unseen creatures show no
            // ghost.
            if (ghostShader == null || !ghostShader.isSupported) return null;

            ghostMaterial = new Material(ghostShader) { name = "PT_Unseen" };
            ghostMaterial.SetColor("_Color", new Color(0.72f, 0.8f, 0.9f));
            ghostMaterial.SetFloat("_RimPower", 3f);
            ghostMaterial.SetFloat("_Halo", 0f);
            ghostMaterial.SetFloat("_Outline", 0.01f);
            ghostMaterial.SetFloat("_Pulse", 0.15f);
            ghostMaterial.SetFloat("_Speed", 1.4f);
            return ghostMaterial;
        }

        // ---------- Soul Eater ----------

        public static int Eaten(Character c)
        {
            ZNetView v = c != null ? c.m_nview : null;
            if (v == null || !v.IsValid()) return 0;
            return v.GetZDO().GetInt(EatenKey, 0);
        }

        internal static float SoulFactor(Character c, bool health)
        {
            int eaten = Eaten(c);
            if (eaten <= 0 || !RarityMods.Has(c, Mod.SoulEater)) return 1f;
            return 1f + eaten * (health ? ModifierTuning.SoulHealth.Value : ModifierTuning.SoulDamage.Value);
        }

        // Whether a death can feed a soul eater.
        internal static bool Food(Character c)
        {
            // Bosses, minions, halves and monolith minions never feed a soul eater, and only
            // creatures tagged as foes do.
            return c != null && !c.IsBoss() && CreatureTags.Has(c, CreatureTags.Mark.Foe) && !IsMinion(c)
                && !RarityMods2.IsHalf(c) && !MonolithBoss.IsMinion(c);
        }

        // Whether another creature that could feed a soul eater stands within reach.
        public static bool HasCompany(Character c)
        {
            if (c == null) return false;
            List<Character> near = RarityMods2.Around(c.transform.position, ModifierTuning.SoulReach.Value);
            foreach (Character other in near)
                if (other != c && !other.IsDead() && Food(other)) return true;
            return false;
        }

        private static void TakeSoul(long sender, ZDOID eater, Vector3 from)
        {
            GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(eater) : null;
            Character bearer = found != null ? found.GetComponent<Character>() : null;
            if (bearer == null || bearer.IsDead()) return;

            // The beam and sound play on every peer that gets the message, but only the owner
            // below counts the soul.
            if (!Env.Headless)
            {
                Links.Draw(eater.GetHashCode(), from, bearer.GetCenterPoint(), Soul, 1f, 0.35f);
                RarityMods2.Vfx.Sound(bearer.transform.position, "sfx_wraith_attack_hit", "sfx_ghost_attack_hit");
            }
            if (!RarityMods2.Owner(bearer)) return;

            ZDO zdo = bearer.m_nview.GetZDO();
            int eaten = zdo.GetInt(EatenKey, 0);
            // The count stops at the tuned maximum, even if further messages arrive.
            if (eaten >= Mathf.RoundToInt(ModifierTuning.SoulMost.Value)) return;
            zdo.Set(EatenKey, eaten + 1, false);
            // Ensure is run again after the count changes so difficulty data stays set up on the
            // bearer.
            EnemyDifficulty.Ensure(bearer);
        }

        // ---------- Totems ----------
        // A goblin totem pole recoloured and stripped to a plain destructible, tied to its bearer.

        public const string TotemPrefab = "PT_ModTotem";
        private const string TotemOf = "pt.m3.totem";
        private static GameObject totemPrefab;
        private static Transform totemShelf;

        private static void EnsureTotemPrefab()
        {
            if (totemPrefab != null)
            {
                // The prefab is already built but must be registered again with the content list,
                // since that happens per scene.
                Content.Prefab(totemPrefab);
                return;
            }
            ZNetScene scene = ZNetScene.instance;
            if (scene == null) return;

            GameObject pole = scene.GetPrefab("goblin_totempole");
            if (pole == null)
            {
                LogOnce.Say("[Редкость]", "в игре нет столба для тотема: goblin_totempole", true);
                return;
            }

            GameObject shelf = new GameObject("PT_ModTotem_prefabs");
            // The holder stays inactive so the clone under it never runs as a live object.
            shelf.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(shelf);
            totemShelf = shelf.transform;

            GameObject made = PrefabManager.Instance.CreateClonedPrefab(TotemPrefab, pole);
            made.transform.SetParent(totemShelf, false);
            made.transform.localScale = Vector3.one * 1.6f;

            WearNTear wear = made.GetComponent<WearNTear>();
            Destructible own = made.GetComponent<Destructible>();
            // A goblin totem pole without a Destructible gets one, borrowing its WearNTear effects
            // for hits and breaking.
            Destructible d = own != null ? own : made.AddComponent<Destructible>();
            if (wear != null && own == null)
            {
                d.m_destroyedEffect = wear.m_destroyedEffect;
                d.m_hitEffect = wear.m_hitEffect;
            }
            foreach (MonoBehaviour b in made.GetComponents<MonoBehaviour>())
                if (!(b is ZNetView) && !(b is Destructible) && !(b is ZSyncTransform))
                    UnityEngine.Object.DestroyImmediate(b);

            d.m_health = 100f;
            d.m_minToolTier = 0;
            d.m_spawnWhenDestroyed = null;
            d.m_autoCreateFragments = false;
            d.m_destructibleType = DestructibleType.Default;
            d.m_ttl = 0f;
            // Non-persistent means the totem is not saved with the world and does not outlive the
            // session.
            made.GetComponent<ZNetView>().m_persistent = false;

            foreach (Transform t in made.GetComponentsInChildren<Transform>(true))
            {
                string name = t.name;
                // The fresh model stays visible and the worn, broken and destruction variants are
                // hidden.
                if (name == "New") t.gameObject.SetActive(true);
                if (name == "Worn" || name == "Broken" || name == "Totem_Destruction") t.gameObject.SetActive(false);
            }
            foreach (Light l in made.GetComponentsInChildren<Light>(true))
            {
                l.color = Blue;
                l.range = Mathf.Min(l.range, 6f);
            }
            foreach (ParticleSystem p in made.GetComponentsInChildren<ParticleSystem>(true))
            {
                ParticleSystem.MainModule main = p.main;
                main.startColor = Blue;
            }
            // Tinting makes new material copies, which a headless server does not need.
            if (!Env.Headless)
            {
                foreach (MeshRenderer r in made.GetComponentsInChildren<MeshRenderer>(true))
                {
                    Material[] mats = r.sharedMaterials;
                    for (int i = 0; i < mats.Length; i++)
                    {
                        if (mats[i] == null) continue;
                        Material tinted = new Material(mats[i]) { name = "PT_ModTotem_" + mats[i].name };
                        if (tinted.HasProperty("_Color"))
                            tinted.SetColor("_Color", Color.Lerp(tinted.GetColor("_Color"), new Color(0.3f, 0.55f, 0.8f), 0.45f));
                        if (tinted.HasProperty("_EmissionColor"))
                        {
                            tinted.EnableKeyword("_EMISSION");
                            tinted.SetColor("_EmissionColor", Blue * 0.35f);
                        }
                        mats[i] = tinted;
                    }
                    r.sharedMaterials = mats;
                }
            }

            made.AddComponent<Totem>();
            totemPrefab = made;
            Content.Prefab(made);
        }

        internal static int TotemsOf(Character c)
        {
            ZDOID mine = c.GetZDOID();
            int standing = 0;
            foreach (Totem t in Totem.All)
                if (t != null && t.Of == mine) standing++;
            return standing;
        }

        internal static bool InSight(Vector3 a, Vector3 b)
        {
            // Triggers are ignored, so trigger volumes do not block sight.
            return !Physics.Linecast(a, b, HallMapRun.SolidMask, QueryTriggerInteraction.Ignore);
        }

        // A dry, reachable, visible point out along the given heading.
        private static bool TotemSpot(Character c, Vector3 dir, out Vector3 at)
        {
            at = Vector3.zero;
            BaseAI ai = c.GetBaseAI();
            Pathfinding space = Pathfinding.instance;
            ZoneSystem zones = ZoneSystem.instance;
            if (ai == null || space == null || zones == null) return false;

            float far = ModifierTuning.TotemFar.Value;
            // The target distance is tried at full, 80 and 60 percent, and the first fitting point
            // wins.
            foreach (float step in new[] { 1f, 0.8f, 0.6f })
            {
                Vector3 want = c.transform.position + dir * far * step;
                Vector3 found;
                if (space.FindValidPoint(out found, want, 4f, Pathfinding.AgentType.Humanoid)
                    && found.y >= zones.m_waterLevel + 0.1f
                    && Vector3.Distance(c.transform.position, found) >= far * 0.4f
                    && space.HavePath(c.transform.position, found, Pathfinding.AgentType.Humanoid)
                    && InSight(c.GetCenterPoint(), found + Vector3.up))
                {
                    at = found;
                    return true;
                }
            }

            // In the open, ground height alone serves, provided it is dry, no more than 3 metres
            // above the bearer, and in sight.
            Vector3 open = c.transform.position + dir * far;
            float ground;
            if (zones.GetSolidHeight(open, out ground, 1000) && ground > zones.m_waterLevel + 0.1f
                && ground < c.transform.position.y + 3f
                && InSight(c.GetCenterPoint(), new Vector3(open.x, ground + 1f, open.z)))
            {
                open.y = ground;
                at = open;
                return true;
            }
            return false;
        }

        // Up to four totems around the bearer, one per quarter. Returns how many stood up.
        internal static int RaiseTotems(Character c)
        {
            EnsureTotemPrefab();
            if (totemPrefab == null) return 0;

            // One random turn sets all four quarters, each given up to 12 degrees of jitter.
            float turn = UnityEngine.Random.Range(0f, 90f);
            int raised = 0;
            // Totem health is a share of the bearer's maximum, never below 20. A bearer with 400
            // health and a share of 0.1 gives 40 per totem.
            float health = Mathf.Max(20f, c.GetMaxHealth() * ModifierTuning.TotemHealth.Value);
            for (int i = 0; i < 4; i++)
            {
                Vector3 dir = Quaternion.AngleAxis(turn + i * 90f + UnityEngine.Random.Range(-12f, 12f), Vector3.up) * Vector3.forward;
                Vector3 at;
                if (!TotemSpot(c, dir, out at)) continue;

                GameObject made = UnityEngine.Object.Instantiate(totemPrefab, at, Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ZNetView view = made.GetComponent<ZNetView>();
                if (view == null || !view.IsValid())
                {
                    // A totem without a valid network view is removed locally and not counted.
                    UnityEngine.Object.Destroy(made);
                    continue;
                }
                view.GetZDO().Set(TotemOf, c.GetZDOID());
                // Health is written to the totem's network data so the Destructible reads it
                // instead of the prefab's 100.
                view.GetZDO().Set(ZDOVars.s_health, health);
                RarityMods2.Visual.Cue(CueTotemUp, at, 2f, 1.4f, RarityMods2.Element.Physical);
                raised++;
            }
            return raised;
        }

        private static readonly int ShieldKey = StringExtensionMethods.GetStableHashCode("pt.m3.shield");
        private static readonly int HideKey = StringExtensionMethods.GetStableHashCode("pt.m3.hide");
        private static readonly int StageKey = StringExtensionMethods.GetStableHashCode("pt.m3.magma");
        private static readonly int FillKey = StringExtensionMethods.GetStableHashCode("pt.m3.fill");
        internal static readonly int WardKey = StringExtensionMethods.GetStableHashCode("pt.m3.wards");
        internal static readonly int WardRelinkKey = StringExtensionMethods.GetStableHashCode("pt.m3.relink");

        public static readonly Color Blue = new Color(0.32f, 0.72f, 1f, 1f);
        public static readonly Color Beige = new Color(0.94f, 0.84f, 0.64f, 1f);
        public static readonly Color Ember = new Color(1f, 0.46f, 0.12f, 1f);
        public static readonly Color Hex = new Color(0.62f, 0.36f, 0.86f, 1f);

        private static readonly Dictionary<string, bool> shooters = new Dictionary<string, bool>();

        // Creatures held in place while they leap or swell.
        internal static readonly HashSet<Character> Still = new HashSet<Character>();

        private static readonly int MinionKey = StringExtensionMethods.GetStableHashCode("pt.m3.minion");

        private static readonly Dictionary<string, List<GameObject>> kin = new Dictionary<string, List<GameObject>>();

        internal static readonly HashSet<Character> Leaping = new HashSet<Character>();

        // Every creature currently wearing a ward, a caller aura or Soul Eater.
        internal static readonly List<Presence> Bearers = new List<Presence>();

        private static readonly Dictionary<Character, KeyValuePair<float, Aura>> auraCache = new Dictionary<Character, KeyValuePair<float, Aura>>();
        private static readonly Aura noAura = new Aura { Might = 1f, Haste = 1f, Taken = 1f };

        private static readonly int RootKey = StringExtensionMethods.GetStableHashCode("pt.m3.root");

        internal static readonly HashSet<Character> Cloaked = new HashSet<Character>();

        private static readonly int EatenKey = StringExtensionMethods.GetStableHashCode("pt.m3.eaten");
        private static readonly Color Soul = new Color(1f, 0.1f, 0.12f, 1f);

        // ---------- Presence ----------
        // The per-creature component that drives and shows every trait of this pack.

        public sealed class Presence : MonoBehaviour
        {
            private Character me;
            private Mod worn;
            private float nextLook;
            private long ringId;
            private float nextEscort;      // before this no further minion is called
            private float nextCount;       // the minion count is read about once a second
            private bool escorted;         // after the first full call, minions come back one at a time
            private float hideUntil;
            private float nextHide;
            private float nextLeap;
            private float leapFrom;
            private float leapFor;          // 0 while not leaping
            private Vector3 leapStart;
            private Vector3 leapTo;

            public const int ShellUp = 1;
            public const int ShellSwells = 2;
            public const int ShellBare = 3;

            // Damage the magma shell has swallowed.
            private float store;
            private float swellUntil;
            private float bareUntil;
            private bool swelling;

            private float nextCurse;
            private float nextRootCount;
            private float nextRootStrike;
            private float rootDue;         // when the telegraphed root comes up, else 0
            private Vector3 rootAt;
            private int rootsUp;
            private int rootsAround;
            private Bubble frostShell;
            private Bubble magmaShell;
            private MaterialPropertyBlock ghostBlock;
            private float cloak;
            private bool bodyOff;

            private const float WardHold = 1.5f;
            // How long a warded ally may be out of the bearer's sight before the ward lets go.
            private const float WardSightGrace = 0.75f;

            private float nextTotem;
            private bool shielded;

            internal string LeapSaid = "";
            internal string RootSaid = "";

            private readonly List<Renderer> body = new List<Renderer>();
            private readonly List<Renderer> ghost = new List<Renderer>();
            private readonly Dictionary<Character, Bubble> wardShells = new Dictionary<Character, Bubble>();
            private readonly List<Character> warded = new List<Character>();
            // When each warded ally was last lost from sight.
            private readonly Dictionary<Character, float> wardSightLost = new Dictionary<Character, float>();
            private readonly List<KeyValuePair<Animator, AnimatorCullingMode>> culling
                = new List<KeyValuePair<Animator, AnimatorCullingMode>>();
            private float grown = 1f;

            private static readonly List<Character> gone = new List<Character>();
            private static readonly List<Character> wardCandidates = new List<Character>();

            public static Presence Ensure(Character c)
            {
                if (c == null) return null;
                Presence p = c.GetComponent<Presence>();
                if (p == null) { p = c.gameObject.AddComponent<Presence>(); p.me = c; }
                return p;
            }

            public static Presence Of(Character c)
            {
                return c == null ? null : c.GetComponent<Presence>();
            }

            // ---------- set-up ----------

            private void Awake()
            {
                if (me == null) me = GetComponent<Character>();
                // The instance id is mixed into a fixed base so each creature's aura rings get
                // their own ids; ringId to ringId + 3 are used.
                ringId = 403726925824L ^ GetInstanceID();
            }

            private void OnEnable()
            {
                nextLook = 0f;
            }

            private void OnDisable()
            {
                // Disabling clears shells, the ghost and any leap, so a pooled or disabled
                // creature is not left cloaked or held.
                Leave();
            }

            private void OnDestroy()
            {
                Leave();
                // The four ring ids match the four aura rings drawn in Rings.
                for (int i = 0; i < 4; i++) AuraFx.Forget(ringId + i);
            }

            private void Leave()
            {
                Bearers.Remove(this);
                ClearSight();
                LandNow(false);
                swelling = false;
                Settle();
            }

            private void Settle()
            {
                if (me == null) return;
                // Still holds exactly the creatures leaping or swelling; every change to those two
                // states has to call this.
                if (leapFor > 0f || swelling) Still.Add(me);
                else Still.Remove(me);
            }

            private void Update()
            {
                if (me == null) return;

                if (Time.time >= nextLook)
                {
                    // Traits and groups are re-read four times a second, not every frame.
                    nextLook = Time.time + 0.25f;
                    worn = RarityMods.On(me);
                    LookAround();
                }

                // A dead or trait-less creature drops everything it shows and holds, even before
                // the next look.
                if (me.IsDead() || worn == 0)
                {
                    ClearSight();
                    Bearers.Remove(this);
                    LandNow(false);
                    swelling = false;
                    Settle();
                    return;
                }

                Sight();

                ZNetView view = me.m_nview;
                // Only the owner drives the traits, since only its writes to the network data
                // count.
                if (view != null && view.IsValid() && view.IsOwner())
                {
                    Drive(view.GetZDO());
                }
                else
                {
                    // Someone else owns it, so its timers are dropped here.
                    ForgetDrive();
                }
            }

            private void Drive(ZDO zdo)
            {
                MonsterAI ai = me.GetBaseAI() as MonsterAI;
                Character target = ai == null ? null : ai.GetTargetCreature();
                // A target that is no longer an enemy, such as after taming, counts as no target.
                if (target != null && !BaseAI.IsEnemy(me, target)) target = null;

                if ((worn & Mod.Leader) != 0) Escort(target);
                if ((worn & Mod.Rootcaller) != 0) Roots(target);

                if ((worn & Mod.Totemic) != 0)
                {
                    Totems(zdo, target);
                }
                else if (zdo.GetBool(ShieldKey, false))
                {
                    // A creature that lost Totemic while its shell flag was set has the flag
                    // cleared, so it can be brought down again.
                    zdo.Set(ShieldKey, false);
                }

                if ((worn & Mod.Unseen) != 0)
                    Fade(zdo, target);
                else if (zdo.GetBool(HideKey, false))
                {
                    // Likewise a creature that lost Unseen is made visible again.
                    zdo.Set(HideKey, false);
                }

                if ((worn & Mod.Curser) != 0) Curse(target);
                if ((worn & Mod.Leaper) != 0) Leap(target);

                if ((worn & Mod.Magmatic) != 0)
                    Magma(zdo);
                else if (swelling)
                {
                    // Worn no longer, with a cycle still running: let the creature have itself back.
                    swelling = false;
                    Settle();
                    zdo.Set(StageKey, 0, false);
                }
            }

            private void ForgetDrive()
            {
                LandNow(false);
                swelling = false;
                swellUntil = 0f;
                bareUntil = 0f;
                Settle();
                hideUntil = 0f;
                nextTotem = 0f;
            }

            // ---------- Leader ----------

            private void Escort(Character target)
            {
                // Minions are counted about once a second, since counting walks every character.
                if (UnityEngine.Time.time < nextCount) return;
                nextCount = UnityEngine.Time.time + 1f;
                // Bosses, tamed creatures, monolith guards and blighted creatures call nobody.
                if (me.IsBoss() || me.IsTamed() || MonolithGuards.GuardKeyOf(me) != null || BlightMist.IsBlighted(me)) return;

                int limit = RarityMods3.EscortLimit(me);
                int count = RarityMods3.MinionsOf(me);
                if (count >= limit) return;

                // Only when there is a target or a player near, so a lone bearer calls nobody.
                if (target == null && Player.GetClosestPlayer(transform.position, ModifierTuning.LeadWake.Value) == null)
                    return;
                if (Time.time < nextEscort) return;

                // The first call fills the escort to its limit; after that, one minion comes back
                // per cooldown.
                int toCall = escorted ? 1 : limit - count;
                int called = 0;
                for (int i = 0; i < toCall; i++)
                    if (RarityMods3.CallMinion(me) != null) called++;
                // If no minion could be placed, the cooldown is not started, so it tries again the
                // next second.
                if (called == 0) return;

                escorted = true;
                nextEscort = Time.time + RarityMods3.Cd(me, ModifierTuning.LeadRespawn.Value);
            }

            // ---------- Unseen ----------

            private void Fade(ZDO zdo, Character target)
            {
                if (zdo.GetBool(HideKey, false))
                {
                    // A creature taken over while hidden gets a fresh hide timer, since the old
                    // owner's timer was not kept.
                    if (hideUntil <= 0f)
                        hideUntil = Time.time + ModifierTuning.UnseenLasts.Value;
                    if (Time.time < hideUntil) return;
                    zdo.Set(HideKey, false);
                    hideUntil = 0f;
                    nextHide = Time.time + RarityMods3.Cd(me, ModifierTuning.UnseenEvery.Value);
                    RarityMods2.Visual.Cue(CueFade, transform.position, 1f, 0.4f, RarityMods2.Element.Physical);
                    return;
                }
                if (target == null || Time.time < nextHide) return;

                zdo.Set(HideKey, true);
                hideUntil = Time.time + ModifierTuning.UnseenLasts.Value;
                RarityMods2.Visual.Cue(CueFade, transform.position, 1f, 0.4f, RarityMods2.Element.Physical);
            }

            // ---------- Leaper ----------

            private void Leap(Character target)
            {
                if (leapFor > 0f || target == null || Time.time < nextLeap) return;

                // A creature busy staggering, attacking, airborne, held or in another habit does
                // not leap.
                if (me.IsStaggering() || me.InAttack() || !me.IsOnGround()
                    || Still.Contains(me) || RarityMods2.Habits.Gathering.Contains(me) || RarityMods2.Habits.Rushing.Contains(me))
                { LeapSaid = "busy"; return; }

                float kept = Vector3.Distance(transform.position, target.transform.position);
                if (kept < ModifierTuning.LeapNear.Value || kept > ModifierTuning.LeapFar.Value)
                { LeapSaid = "range " + kept.ToString("0.0"); return; }

                BaseAI ai = me.GetBaseAI();
                // Not seeing the target retries after half a second rather than waiting the whole
                // cooldown.
                if (ai == null || !ai.CanSeeTarget(target)) { LeapSaid = "cannot see"; nextLeap = Time.time + 0.5f; return; }

                Vector3 to;
                // No landing spot retries after two seconds.
                if (!LeapSpot(target, out to)) { nextLeap = Time.time + 2f; return; }

                StartLeap(to);
            }

            // A grounded point at the target, not too far up or down, with no ceiling over either end.
            private bool LeapSpot(Character target, out Vector3 at)
            {
                Vector3 want = target.transform.position;
                at = want;

                BaseAI ai = me.GetBaseAI();
                Pathfinding space = Pathfinding.instance;
                Vector3 floored;
                // Landing is snapped to walkable ground near the target; failing that, an airborne
                // target gives no landing spot.
                if (ai != null && space != null && space.FindValidPoint(out floored, want, 2f, ai.m_pathAgentType))
                    at = floored;
                else if (!target.IsOnGround()) { LeapSaid = "no ground at the target"; return false; }

                // A landing more than 6 metres above or below the start is refused.
                if (Mathf.Abs(at.y - transform.position.y) > 6f) { LeapSaid = "height"; return false; }

                float height = ModifierTuning.LeapHeight.Value;
                // The arc rises up to the leap height, so a ceiling over either end would be
                // passed through.
                if (Physics.Raycast(transform.position + Vector3.up, Vector3.up, height, SolidMask))
                { LeapSaid = "ceiling over itself"; return false; }
                if (Physics.Raycast(at + Vector3.up, Vector3.up, height, SolidMask))
                { LeapSaid = "ceiling over the target"; return false; }

                return true;
            }

            internal void StartLeap(Vector3 at)
            {
                leapStart = transform.position;
                leapTo = at;
                leapFrom = Time.time;
                leapFor = ModifierTuning.LeapTime.Value;

                Leaping.Add(me);
                // Leaping is set before Settle so the creature joins Still for the whole leap.
                Settle();

                BaseAI ai = me.GetBaseAI();
                if (ai != null) ai.StopMoving();
                RarityMods2.Habits.Animate(me);

                RarityMods2.Visual.Warn(me, at, ModifierTuning.LeapReach.Value, leapFor, RarityMods2.ElementOf(RarityMods2.Share(me, 1f)));
                RarityMods2.Visual.Cue(CueTakeOff, transform.position, 1.6f, 0.4f, RarityMods2.Element.Physical);
            }

            private void FixedUpdate()
            {
                if (leapFor <= 0f || me == null) return;

                // A creature that lost ownership or died drops to the ground without striking.
                if (!RarityMods2.Owner(me) || me.IsDead()) { LandNow(false); return; }

                float t = (Time.time - leapFrom) / leapFor;
                if (t >= 1f) { LandNow(true); return; }

                // An arc that peaks halfway and comes down on the landing point.
                Vector3 pos = Vector3.Lerp(leapStart, leapTo, t);
                // 4·h·t·(1−t) is zero at both ends and h at the midpoint. With a height of 3, at t
                // = 0.25 the creature is 2.25 metres above the straight line.
                pos.y += 4f * ModifierTuning.LeapHeight.Value * t * (1f - t);

                Vector3 dir = leapTo - leapStart;
                dir.y = 0f;
                if (dir.sqrMagnitude > 0.01f) transform.rotation = Quaternion.LookRotation(dir);

                transform.position = pos;
                Rigidbody body = me.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = pos;
                    // Velocity is zeroed so physics does not fight the scripted arc.
                    body.linearVelocity = Vector3.zero;
                }
            }

            private void LandNow(bool strike)
            {
                if (leapFor <= 0f) return;
                // leapFor is cleared first so the leap ends only once, even if LandNow is called
                // again while it runs.
                leapFor = 0f;

                if (me == null) return;
                Leaping.Remove(me);
                Settle();
                // The cooldown starts on landing, whether or not the leap struck.
                nextLeap = Time.time + RarityMods3.Cd(me, ModifierTuning.LeapEvery.Value);

                if (!strike) return;

                // The landing point is set exactly, since the last physics step may have stopped
                // short of t = 1.
                transform.position = leapTo;
                Rigidbody body = me.GetComponent<Rigidbody>();
                if (body != null)
                {
                    body.position = leapTo;
                    body.linearVelocity = Vector3.zero;
                }

                float reach = ModifierTuning.LeapReach.Value;
                RarityMods2.Visual.Cue(CueLand, leapTo, reach, 0.5f, RarityMods2.Element.Physical);
                RarityMods3.Blow(leapTo, reach, RarityMods2.Share(me, ModifierTuning.LeapShare.Value),
                    RarityMods2.Side.Of(me), null, 40f);
            }

            // ---------- Magma ----------

            internal Character Me { get { return me; } }
            internal Mod Worn { get { return worn; } }

            /// <summary>
            /// The shell holds a share of maximum health before it swells. 1000 health and a fill
            /// of 0.3 give a cap of 300; the cap is never below 1.
            /// </summary>
            private float Cap { get { return Mathf.Max(1f, me.GetMaxHealth() * ModifierTuning.MagmaFill.Value); } }

            internal float Stored { get { return store; } }

            internal void Swallow(HitData hit)
            {
                int stage = me.m_nview.GetZDO().GetInt(StageKey, 0);
                // Only stages ShellUp and ShellSwells swallow damage; a bare creature takes full
                // hits.
                if (stage != ShellUp && stage != ShellSwells) return;

                // The swallowed share is capped at 99 percent, so some damage and stagger always
                // get through.
                float share = Mathf.Clamp(ModifierTuning.MagmaAbsorb.Value, 0f, 0.99f);
                // The store counts damage before it is cut, so a 100 point hit with a share of 0.6
                // stores 60 and lets 40 through.
                store += RarityMods.Combat(hit) * share;
                hit.m_damage.Modify(1f - share);
                hit.m_staggerMultiplier *= 1f - share;
            }

            private void Magma(ZDO zdo)
            {
                int stage = zdo.GetInt(StageKey, 0);

                if (stage == 0)
                {
                    zdo.Set(StageKey, stage = ShellUp, false);
                    store = 0f;
                }

                // Taken over mid-cycle: pick the stored amount and timers back up.
                if (store <= 0f && (stage == ShellUp || stage == ShellSwells))
                    store = zdo.GetFloat(FillKey, 0f) * Cap;
                // A swell that began under another owner gets a fresh fuse here.
                if (stage == ShellSwells && swellUntil <= 0f)
                {
                    swellUntil = Time.time + ModifierTuning.MagmaFuse.Value;
                    swelling = true;
                    Settle();
                }
                if (stage == ShellBare && bareUntil <= 0f)
                    bareUntil = Time.time + RarityMods3.Cd(me, ModifierTuning.MagmaBare.Value);

                float t = Mathf.Clamp01(store / Cap);
                // The fill share is only written when it moves more than 3 percent, to keep
                // network writes down.
                if (Mathf.Abs(t - zdo.GetFloat(FillKey, 0f)) > 0.03f) zdo.Set(FillKey, t);

                if (stage == ShellUp && t >= 1f)
                {
                    zdo.Set(StageKey, ShellSwells, false);
                    swellUntil = Time.time + ModifierTuning.MagmaFuse.Value;
                    swelling = true;
                    Settle();

                    me.GetBaseAI()?.StopMoving();
                    RarityMods2.Visual.Warn(me, transform.position, ModifierTuning.MagmaReach.Value,
                        ModifierTuning.MagmaFuse.Value, RarityMods2.Element.Fire);
                    RarityMods2.Visual.Cue(CueSwell, transform.position, 1f, 0.3f, RarityMods2.Element.Physical);
                }
                else if (stage == ShellSwells && Time.time >= swellUntil)
                {
                    // The burst returns a share of what was stored, capped against the creature's own attack.
                    float burst = Mathf.Min(store * ModifierTuning.MagmaReturn.Value, RarityMods2.AttackPower(me) * ModifierTuning.MagmaCap.Value);
                    float reach = ModifierTuning.MagmaReach.Value;

                    RarityMods2.Visual.Cue(CueMagma, transform.position, reach, 0.6f, RarityMods2.Element.Physical);
                    RarityMods3.Blow(transform.position, reach,
                        new HitData.DamageTypes { m_fire = burst }, RarityMods2.Side.Of(me), null, 50f);

                    store = 0f;
                    zdo.Set(FillKey, 0f);
                    zdo.Set(StageKey, ShellBare, false);
                    bareUntil = Time.time + RarityMods3.Cd(me, ModifierTuning.MagmaBare.Value);
                    swelling = false;
                    swellUntil = 0f;
                    Settle();
                }
                else if (stage == ShellBare && Time.time >= bareUntil)
                {
                    store = 0f;
                    bareUntil = 0f;
                    zdo.Set(StageKey, ShellUp, false);
                }
            }

            // ---------- Curser ----------

            private void Curse(Character target)
            {
                if (target == null || Time.time < nextCurse || me.IsTamed()) return;
                // A failed cast with no player in reach retries a second later, not after the full
                // cooldown.
                nextCurse = Time.time + 1f;

                if (RarityMods3.CastCurses(me) > 0)
                    nextCurse = Time.time + RarityMods3.Cd(me, ModifierTuning.CurseEvery.Value);
            }

            // ---------- Root Caller ----------

            private void Roots(Character target)
            {
                // The telegraphed root comes up once its delay has passed.
                if (rootDue > 0f && Time.time >= rootDue)
                {
                    rootDue = 0f;
                    if (RarityMods3.Raise(me, rootAt, ModifierTuning.RootStrikeLife.Value) != null)
                        RarityMods3.RootStrikes++;
                }

                if (Time.time >= nextRootCount) { nextRootCount = Time.time + 1f; } else return;
                if (me.IsTamed()) return;

                rootsUp = RarityMods3.RootsOf(me);
                int cap = Mathf.RoundToInt(ModifierTuning.RootMost.Value);
                // Guard roots and strikes together never go above the root limit.
                if (rootsUp >= cap) return;

                // Guard roots around the bearer while a target or a player is near.
                rootsAround = 0;
                // Guard roots are counted within 7 metres regardless of whose they are.
                foreach (Character c in RarityMods2.Around(transform.position, 7f))
                    if (RarityMods3.IsRoot(c) && !c.IsDead()) rootsAround++;

                Vector3 guard;
                if ((target != null || Player.GetClosestPlayer(transform.position, ModifierTuning.LeadWake.Value) != null)
                    && rootsAround < Mathf.RoundToInt(ModifierTuning.RootGuards.Value) && RootSpot(out guard))
                {
                    RarityMods3.Raise(me, guard, ModifierTuning.RootLife.Value);
                    rootsUp++;
                }

                // Only one telegraphed root may be pending at a time.
                if (target == null || rootDue > 0f || rootsUp >= cap || Time.time < nextRootStrike)
                {
                    RootSaid = target == null ? "no target" : rootsUp >= cap ? "at the limit" : "waiting";
                    return;
                }
                if (Vector3.Distance(transform.position, target.transform.position) > ModifierTuning.RootRange.Value)
                {
                    RootSaid = "out of range";
                    return;
                }
                // The target has to be seen.
                BaseAI ai = me.GetBaseAI();
                if (ai == null || !ai.CanSeeTarget(target))
                {
                    RootSaid = "cannot see";
                    return;
                }

                nextRootStrike = Time.time + RarityMods3.Cd(me, ModifierTuning.RootEvery.Value);
                // The root comes up where the target stood when it was marked, so moving away
                // dodges it.
                rootAt = target.transform.position;
                rootDue = Time.time + ModifierTuning.RootDelay.Value;
                RarityMods2.Visual.Warn(me, rootAt, 1.6f, ModifierTuning.RootDelay.Value, RarityMods2.Element.Poison);
            }

            // A walkable spot two and a half to five metres out, in any heading.
            private bool RootSpot(out Vector3 at)
            {
                at = transform.position;
                BaseAI ai = me.GetBaseAI();
                Pathfinding space = Pathfinding.instance;
                float bearing = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                float dist = UnityEngine.Random.Range(2.5f, 5f);
                Vector3 candidate = at + new Vector3(Mathf.Cos(bearing), 0f, Mathf.Sin(bearing)) * dist;

                Vector3 floor;
                if (ai != null && space != null && space.FindValidPoint(out floor, candidate, 2f, ai.m_pathAgentType)
                    && Mathf.Abs(floor.y - at.y) < 3f)
                {
                    at = floor;
                    return true;
                }
                float ground;
                if (ZoneSystem.instance != null && !me.InInterior()
                    && ZoneSystem.instance.GetSolidHeight(candidate, out ground, 1000) && ground > ZoneSystem.instance.m_waterLevel)
                {
                    candidate.y = ground;
                    at = candidate;
                    return true;
                }
                return false;
            }

            internal float BodyRadius()
            {
                // Used for shell size: the larger of 1.25 times height and 3 times radius, kept
                // between 1.4 and 12.
                return Mathf.Clamp(Mathf.Max(me.GetHeight() * 1.25f, me.GetRadius() * 3f), 1.4f, 12f);
            }

            // ---------- Bearers and wards ----------

            private void LookAround()
            {
                bool bears = (worn & (Mod.Deathward | Mod.Warcaller | Mod.Windcaller | Mod.Bloodcaller | Mod.Stonecaller | Mod.SoulEater)) != 0
                    && !me.IsDead();
                if (bears)
                {
                    if (!Bearers.Contains(this)) Bearers.Add(this);
                }
                else Bearers.Remove(this);
                LookForGroup();
            }

            private void LookForGroup()
            {
                ZNetView view = me.m_nview;
                ZDO zdo = view != null && view.IsValid() ? view.GetZDO() : null;
                bool wards = zdo != null && (worn & Mod.Deathward) != 0 && !me.IsDead();
                // Every peer reads the ward list from the network data, so WardFloor gives the
                // same answer on each; only the owner writes it.
                ReadWards(wards ? zdo : null, warded);
                if (zdo == null || !view.IsOwner()) return;

                if (wards)
                {
                    ChooseWards(zdo);
                    return;
                }
                if ((worn & Mod.Deathward) == 0)
                {
                    // A creature that lost Deathward has its stored list emptied, so nobody stays
                    // held by it.
                    byte[] old = zdo.GetByteArray(WardKey, null);
                    if (old != null && old.Length != 0) zdo.Set(WardKey, new byte[0]);
                }
            }

            internal static void ReadWards(ZDO zdo, List<Character> into)
            {
                into.Clear();
                byte[] data = zdo != null ? zdo.GetByteArray(WardKey, null) : null;
                if (data == null || data.Length == 0 || ZNetScene.instance == null) return;

                ZPackage pkg = new ZPackage(data);
                // The count is read first and then that many ids, matching WardBytes.
                for (int left = pkg.ReadInt(); left > 0; left--)
                {
                    GameObject found = ZNetScene.instance.FindInstance(pkg.ReadZDOID());
                    Character c = found != null ? found.GetComponent<Character>() : null;
                    // Creatures not loaded here or dead are left out of the list read on this
                    // peer.
                    if (c != null && !c.IsDead()) into.Add(c);
                }
            }

            internal static byte[] WardBytes(List<Character> group)
            {
                ZPackage pkg = new ZPackage();
                pkg.Write(group.Count);
                foreach (Character c in group) pkg.Write(c.GetZDOID());
                return pkg.GetArray();
            }

            // Keeps the warded group: drops those gone, too far or long out of sight, trims to the limit, and
            // takes on the nearest visible allies when a relink is due.
            private void ChooseWards(ZDO zdo)
            {
                Vector3 at = transform.position;
                Func<Character, float> far = c => (c.transform.position - at).sqrMagnitude;
                float reach = ModifierTuning.DeathwardReach.Value;
                // Kept allies may stray 1.5 metres past the reach at which they are taken on, so
                // one standing at the edge does not flicker in and out.
                float hold = reach + WardHold;
                // A negative tunable would make no room at all, so it is held at zero.
                int most = Mathf.Max(0, Mathf.RoundToInt(Tunables.Of("deathward.links")));
                Vector3 eye = me.GetCenterPoint();

                for (int i = warded.Count - 1; i >= 0; i--)
                {
                    Character c = warded[i];
                    if (!Shelters(this, c) || far(c) > hold * hold || !StillSeen(c, eye))
                    {
                        warded.RemoveAt(i);
                        wardSightLost.Remove(c);
                    }
                }
                if (warded.Count > most)
                {
                    // Over the limit, the farthest allies go first.
                    warded.Sort((x, y) => far(x).CompareTo(far(y)));
                    while (warded.Count > most)
                    {
                        wardSightLost.Remove(warded[warded.Count - 1]);
                        warded.RemoveAt(warded.Count - 1);
                    }
                }

                long now = NetMs();
                // New allies are only taken on when the relink time has passed, and that time only
                // moves when someone was added.
                if (warded.Count < most && now >= zdo.GetLong(WardRelinkKey, 0L))
                {
                    int had = warded.Count;
                    wardCandidates.Clear();
                    foreach (Character c in RarityMods2.Around(at, reach))
                        if (c != null && c.m_nview != null && c.m_nview.IsValid() && !warded.Contains(c) && Shelters(this, c))
                            wardCandidates.Add(c);
                    wardCandidates.Sort((x, y) => far(x).CompareTo(far(y)));
                    foreach (Character c in wardCandidates)
                    {
                        if (warded.Count >= most) break;
                        if (InSight(eye, c.GetCenterPoint())) warded.Add(c);
                    }
                    wardCandidates.Clear();
                    if (warded.Count > had)
                        zdo.Set(WardRelinkKey, now + (long)(ModifierTuning.DeathwardRelink.Value * 1000f));
                }

                byte[] mine = WardBytes(warded);
                byte[] stored = zdo.GetByteArray(WardKey, null);
                // The list is written only when it changed, to spare network traffic.
                if (stored == null || !stored.SequenceEqual(mine)) zdo.Set(WardKey, mine);
            }

            private bool StillSeen(Character c, Vector3 from)
            {
                if (InSight(from, c.GetCenterPoint()))
                {
                    wardSightLost.Remove(c);
                    return true;
                }
                float lostAt;
                if (!wardSightLost.TryGetValue(c, out lostAt))
                {
                    wardSightLost[c] = Time.time;
                    return true;
                }
                return Time.time - lostAt < WardSightGrace;
            }

            // ---------- What is shown ----------

            private void Sight()
            {
                // A headless server shows nothing.
                if (Env.Headless) return;
                ZDO zdo = me.m_nview != null && me.m_nview.IsValid() ? me.m_nview.GetZDO() : null;
                if (zdo == null) return;

                Shell(ref frostShell, (worn & Mod.Totemic) != 0 && zdo.GetBool(ShieldKey, false), Tone.Frost, 1f);
                int stage = (worn & Mod.Magmatic) != 0 ? zdo.GetInt(StageKey, 0) : 0;
                Shell(ref magmaShell, stage == ShellUp || stage == ShellSwells, Tone.Magma, 1.1f);
                if (magmaShell != null)
                {
                    magmaShell.Warns = stage == ShellSwells;
                    float fill = Mathf.Clamp01(zdo.GetFloat(FillKey, 0f));
                    // While swelling the shell pulses between 0.4 and 0.65 extra size; before that
                    // it grows with the fill up to 0.3.
                    magmaShell.Swell = stage == ShellSwells ? 0.4f + 0.25f * Mathf.PingPong(Time.time * 6f, 1f) : 0.3f * fill;
                    // Past three quarters full the shell starts to tremble slightly, and shakes
                    // hard once swelling.
                    magmaShell.Shake = stage == ShellSwells ? 0.14f : fill > 0.75f ? 0.03f : 0f;
                }
                Cloak((worn & Mod.Unseen) != 0 && zdo.GetBool(HideKey, false));
                Rings();
                Wards();
                Grow();
                Links.Tick();
            }

            private void Shell(ref Bubble shell, bool want, Tone tone, float size)
            {
                if (want && shell == null)
                {
                    shell = Bubble.Put(me, tone, BodyRadius() * size);
                    return;
                }
                if (!want && shell != null)
                {
                    shell.Retire();
                    shell = null;
                }
            }

            private bool Near(float metres)
            {
                Camera cam = Utils.GetMainCamera();
                return cam != null && (cam.transform.position - transform.position).sqrMagnitude < metres * metres;
            }

            private void Rings()
            {
                if ((worn & (Mod.Warcaller | Mod.Windcaller | Mod.Bloodcaller | Mod.Stonecaller)) == 0 || !Near(70f)) return;

                Vector3 at = transform.position;
                if ((worn & Mod.Warcaller) != 0)
                    AuraFx.Ring(ringId, at, ModifierTuning.WarReach.Value, new Color(1f, 0.32f, 0.2f),
                        ModGlow.Of(at, GlowKind.Effect, ModifierTuning.WarReach.Value, 0.25f));
                if ((worn & Mod.Windcaller) != 0)
                    AuraFx.Ring(ringId + 1L, at, ModifierTuning.WindReach.Value, new Color(0.4f, 1f, 0.8f),
                        ModGlow.Of(at, GlowKind.Effect, ModifierTuning.WindReach.Value, 0.25f));
                if ((worn & Mod.Bloodcaller) != 0)
                    AuraFx.Ring(ringId + 2L, at, ModifierTuning.BloodReach.Value, new Color(0.86f, 0.1f, 0.34f),
                        ModGlow.Of(at, GlowKind.Effect, ModifierTuning.BloodReach.Value, 0.25f));
                if ((worn & Mod.Stonecaller) != 0)
                    AuraFx.Ring(ringId + 3L, at, ModifierTuning.StoneReach.Value, new Color(0.84f, 0.68f, 0.42f),
                        ModGlow.Of(at, GlowKind.Effect, ModifierTuning.StoneReach.Value, 0.25f));
            }

            // The group this bearer's ward covers.
            internal List<Character> Warded { get { return warded; } }

            private void Wards()
            {
                bool show = (worn & Mod.Deathward) != 0 && Near(70f);
                if (show)
                {
                    Seal(me);
                    Vector3 from = me.GetCenterPoint();
                    int drawn = 0;
                    foreach (Character c in warded)
                    {
                        if (c == null || c.IsDead()) continue;
                        Seal(c);
                        // At most 24 beams are drawn per bearer, though every warded ally still
                        // gets a shell.
                        if (drawn++ < 24)
                            Links.Draw(GetInstanceID() ^ c.GetInstanceID(), from, c.GetCenterPoint(), Beige, 0.45f, 0.12f);
                    }
                }

                if (wardShells.Count == 0) return;
                gone.Clear();
                foreach (KeyValuePair<Character, Bubble> pair in wardShells)
                {
                    // A shell is retired when its creature dies, leaves the group, is no longer at
                    // its floor, or the bearer is out of view.
                    if (!show || pair.Key == null || pair.Key.IsDead()
                        || (pair.Key != me && !warded.Contains(pair.Key)) || !WardLocked(pair.Key, true))
                        gone.Add(pair.Key);
                }
                foreach (Character c in gone)
                {
                    Bubble shell;
                    if (wardShells.TryGetValue(c, out shell) && shell != null) shell.Retire();
                    wardShells.Remove(c);
                }
            }

            // A shell on anyone the ward is holding at its floor.
            private void Seal(Character c)
            {
                if (wardShells.ContainsKey(c) || !WardLocked(c, false)) return;
                // The shell size uses the same rule as BodyRadius, applied to the warded creature.
                Bubble shell = Bubble.Put(c, Tone.Ward, Mathf.Clamp(Mathf.Max(c.GetHeight() * 1.25f, c.GetRadius() * 3f), 1.4f, 12f));
                if (shell != null) wardShells[c] = shell;
            }

            private void Cloak(bool want)
            {
                // The fade takes 0.45 seconds to go fully in or out.
                cloak = Mathf.MoveTowards(cloak, want ? 1f : 0f, Time.deltaTime / 0.45f);
                if (cloak <= 0f)
                {
                    if (ghost.Count > 0 || bodyOff) Uncloak();
                    return;
                }
                if (ghost.Count == 0 && !BuildGhost()) return;

                // The real body switches off past 55 percent, so the ghost carries the shape
                // through the rest of the fade.
                bool off = cloak >= 0.55f;
                if (off != bodyOff)
                {
                    bodyOff = off;
                    foreach (Renderer r in body)
                        if (r != null) r.forceRenderingOff = off;
                    KeepAnimating(off);
                    if (off) Cloaked.Add(me);
                    else Cloaked.Remove(me);
                }

                // The ghost glows brightest halfway through the fade and least at either end.
                float pulse = Mathf.Sin(cloak * Mathf.PI);
                float glow = ModGlow.Of(me.GetCenterPoint(), GlowKind.Area, 1f, 0f);
                ghostBlock.SetFloat("_Core", (0.012f + 0.25f * pulse) * glow);
                ghostBlock.SetFloat("_RimGlow", (0.12f + 1.1f * pulse) * glow);
                foreach (Renderer r in ghost)
                    if (r != null) r.SetPropertyBlock(ghostBlock);
            }

            // A ghost copy of every body renderer, drawn with the shell material.
            private bool BuildGhost()
            {
                Material mat = GhostMaterial();
                if (mat == null) return false;
                if (ghostBlock == null) ghostBlock = new MaterialPropertyBlock();

                body.Clear();
                foreach (Renderer r in me.GetComponentsInChildren<Renderer>(true))
                {
                    // Existing shells are never copied or hidden.
                    if (r == null || r.gameObject.name.StartsWith("PT_RarityBubble", StringComparison.Ordinal)) continue;
                    body.Add(r);
                    // Other mod objects are hidden with the body but get no ghost of their own.
                    if (r.gameObject.name.StartsWith("PT_Rarity", StringComparison.Ordinal)) continue;

                    SkinnedMeshRenderer skinned = r as SkinnedMeshRenderer;
                    MeshFilter filter = skinned == null ? r.GetComponent<MeshFilter>() : null;
                    Mesh mesh = skinned != null ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
                    if (mesh == null) continue;

                    GameObject copy = new GameObject("PT_RarityBubbleGhost");
                    copy.transform.SetParent(r.transform.parent, false);
                    copy.transform.localPosition = r.transform.localPosition;
                    copy.transform.localRotation = r.transform.localRotation;
                    copy.transform.localScale = r.transform.localScale;
                    copy.layer = r.gameObject.layer;

                    Renderer made;
                    if (skinned != null)
                    {
                        SkinnedMeshRenderer s = copy.AddComponent<SkinnedMeshRenderer>();
                        s.sharedMesh = mesh;
                        // Sharing the original's bones makes the ghost follow the body's
                        // animation.
                        s.bones = skinned.bones;
                        s.rootBone = skinned.rootBone;
                        s.localBounds = skinned.localBounds;
                        made = s;
                    }
                    else
                    {
                        copy.AddComponent<MeshFilter>().sharedMesh = mesh;
                        made = copy.AddComponent<MeshRenderer>();
                    }

                    // One ghost material per submesh, and at least one, so every part of the mesh
                    // is drawn.
                    Material[] mats = new Material[Mathf.Max(1, r.sharedMaterials.Length)];
                    for (int i = 0; i < mats.Length; i++) mats[i] = mat;
                    made.sharedMaterials = mats;
                    made.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    made.receiveShadows = false;
                    ghost.Add(made);
                }
                return ghost.Count > 0;
            }

            // Hidden bodies keep animating, so the ghost still moves.
            private void KeepAnimating(bool hidden)
            {
                if (hidden)
                {
                    // Culling modes are saved only once, so a second call cannot overwrite the
                    // saved ones with AlwaysAnimate.
                    if (culling.Count > 0) return;
                    foreach (Animator a in me.GetComponentsInChildren<Animator>(true))
                    {
                        if (a == null) continue;
                        culling.Add(new KeyValuePair<Animator, AnimatorCullingMode>(a, a.cullingMode));
                        // A creature whose renderers are off would otherwise stop animating,
                        // freezing the ghost's bones.
                        a.cullingMode = AnimatorCullingMode.AlwaysAnimate;
                    }
                    return;
                }
                foreach (KeyValuePair<Animator, AnimatorCullingMode> pair in culling)
                    if (pair.Key != null) pair.Key.cullingMode = pair.Value;
                culling.Clear();
            }

            private void Uncloak()
            {
                KeepAnimating(false);
                foreach (Renderer r in body)
                    if (r != null) r.forceRenderingOff = false;
                foreach (Renderer r in ghost)
                    if (r != null) Destroy(r.gameObject);
                body.Clear();
                ghost.Clear();
                bodyOff = false;
                cloak = 0f;
                if (me != null) Cloaked.Remove(me);
            }

            private void ClearSight()
            {
                if (frostShell != null)
                {
                    frostShell.Retire();
                    frostShell = null;
                }
                if (magmaShell != null)
                {
                    magmaShell.Retire();
                    magmaShell = null;
                }
                foreach (Bubble shell in wardShells.Values)
                    if (shell != null) shell.Retire();
                wardShells.Clear();
                warded.Clear();
                wardSightLost.Clear();
                Uncloak();
            }

            // A soul eater grows with every soul it has eaten.
            private void Grow()
            {
                if ((worn & Mod.SoulEater) == 0) return;
                float want = 1f + Eaten(me) * ModifierTuning.SoulGrowth.Value;
                // Scale is changed by the ratio to the last applied size, so repeated calls do not
                // compound. From 1.2 to 1.3 the scale is multiplied by 1.3 / 1.2.
                if (Mathf.Approximately(want, grown)) return;
                transform.localScale *= want / grown;
                grown = want;
            }

            // ---------- Totemic ----------

            private void Totems(ZDO zdo, Character target)
            {
                if (zdo.GetBool(ShieldKey, false))
                {
                    // The shell stands while any of the bearer's totems does.
                    shielded = true;
                    // The shell stays up while any of the bearer's totems stands.
                    if (RarityMods3.TotemsOf(me) > 0) return;

                    zdo.Set(ShieldKey, false);
                    shielded = false;
                    nextTotem = Time.time + RarityMods3.Cd(me, ModifierTuning.TotemEvery.Value);
                    RarityMods2.Visual.Cue(CueShellDown, me.GetCenterPoint(), Mathf.Max(1.4f, BodyRadius()), 0.7f,
                        RarityMods2.Element.Physical);
                    return;
                }

                if (target == null || Time.time < nextTotem) return;
                if (Vector3.Distance(transform.position, target.transform.position) > ModifierTuning.TotemCalls.Value) return;
                if (me.IsTamed()) return;

                // Fewer than two totems is treated as a failure: those that did stand are torn
                // down and the next try comes after 6 seconds.
                if (RarityMods3.RaiseTotems(me) < 2)
                {
                    // Fewer than two stood up: take them down and try again sooner.
                    nextTotem = Time.time + 6f;
                    foreach (Totem t in Totem.All.ToArray())
                        if (t != null && t.Of == me.GetZDOID()) ZNetScene.instance.Destroy(t.gameObject);
                    return;
                }
                zdo.Set(ShieldKey, true);
            }
        }

        // ---------- Holding still ----------

        [HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
        private static class MonsterAI_UpdateAI_Still
        {
            static bool Prefix(MonsterAI __instance, ref bool __result)
            {
                // Held creatures skip the whole AI update and report it as handled, so a leaping
                // or swelling creature neither walks nor turns on its own; the leap arc in
                // FixedUpdate moves it instead.
                if (Still.Count == 0 || !Still.Contains(__instance.m_character)) return true;
                __instance.StopMoving();
                __result = true;
                return false;
            }
        }

        // ---------- Damage taken and dealt ----------

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Struck
        {
            /// <summary>
            /// Priority 150 runs this before the blow prefix at priority 50, so shells, the magma
            /// store and the Stonecaller share act on the hit first.
            /// </summary>
            [HarmonyPriority(150)]
            static void Prefix(Character __instance, HitData hit)
            {
                // Only the owner of the struck creature changes the hit; any other peer would
                // change a hit that never lands there. Players and hits already avoided are left
                // alone.
                if (__instance == null || hit == null || __instance is Player || IncomingHit.Avoided || !RarityMods2.Owner(__instance)) return;

                Mod mods = RarityMods.On(__instance);
                if ((mods & Mod.Totemic) != 0 && __instance.m_nview.GetZDO().GetBool(ShieldKey, false))
                {
                    // The totem shell wipes the whole hit, including push, stagger and any status
                    // it carries, not just its damage.
                    hit.m_damage = default(HitData.DamageTypes);
                    hit.m_pushForce = 0f;
                    hit.m_staggerMultiplier = 0f;
                    hit.m_statusEffectHash = 0;
                    // The shell cue is rate limited to once every quarter second across all
                    // shells, so a flurry of blows plays one spark and sound at a time.
                    if (Time.time >= nextShellHit)
                    {
                        nextShellHit = Time.time + 0.25f;
                        RarityMods2.Visual.Cue(CueShellHit, hit.m_point, 0.6f, 0.3f, RarityMods2.Element.Physical);
                    }
                    return;
                }
                if ((mods & Mod.Magmatic) != 0)
                {
                    Presence p = Presence.Of(__instance);
                    // Swallow must run before the Stonecaller share below, so the store counts the
                    // hit before that share cuts it.
                    if (p != null) p.Swallow(hit);
                }
                float taken = TakenShare(__instance);
                // A share below one lowers damage; the default share is one, which leaves the hit
                // untouched.
                if (taken < 1f) hit.m_damage.Modify(taken);
            }
        }

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Blow
        {
            /// <summary>
            /// Priority 50 runs after the shell prefix, so a shielded creature's attacker still
            /// gets its bonuses, but they multiply a hit already zeroed.
            /// </summary>
            [HarmonyPriority(50)]
            static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || IncomingHit.Avoided || !RarityMods2.Owner(__instance)) return;

                Character attacker = hit.GetAttacker();
                // Only blows dealt by creatures get these bonuses; player hits pass through
                // unchanged.
                if (attacker == null || attacker is Player) return;

                if (IsMinion(attacker))
                    hit.m_damage.Modify(IsRoot(attacker) ? ModifierTuning.RootDamage.Value : ModifierTuning.LeadMinionDamage.Value);

                Mod mods = RarityMods.On(attacker);
                float might = Might(attacker);
                // Might only applies above one, so the default aura of one costs no work.
                if (might > 1f) hit.m_damage.Modify(might);

                if ((mods & Mod.Backstabber) != 0 && FromBehind(__instance, hit, attacker))
                {
                    hit.m_damage.Modify(ModifierTuning.BackstabBlow.Value);
                    RarityMods2.Visual.Cue(CueStab, hit.m_point, 0.6f, 0.4f, RarityMods2.Element.Physical);
                }

                // With no own Critical trait the chance starts at zero, and only a Bloodcaller
                // aura can raise it.
                bool critical = (mods & Mod.Critical) != 0;
                float chance = critical ? ModifierTuning.CritChance.Value : 0f;
                float blow = ModifierTuning.CritBlow.Value;
                CritAura(attacker, ref chance, ref blow, critical);
                // The chance is clamped, so stacked chances above one still crit every blow
                // without erroring.
                if (chance > 0f && UnityEngine.Random.value < Mathf.Clamp01(chance))
                {
                    hit.m_damage.Modify(blow);
                    RarityMods2.Visual.Cue(CueCrit, hit.m_point, 0.6f, 0.4f, RarityMods2.Element.Physical);
                }
            }
        }

        // Quickened takes part of the wait off the next attack.
        [HarmonyPatch(typeof(Attack), "Start")]
        private static class Attack_Start_Quickened
        {
            static void Postfix(Humanoid character, ItemDrop.ItemData weapon, bool __result)
            {
                if (!__result || character == null || weapon == null || character is Player) return;
                if (!RarityMods.Has(character, Mod.Quickened)) return;
                // m_lastAttackTime is moved back by the share of the interval Quickened removes.
                // With an interval of 3 seconds and a rate of 1.5, it moves back 3 × (1 − 1/1.5) =
                // 1 second, leaving a 2 second wait.
                weapon.m_lastAttackTime -= weapon.m_shared.m_aiAttackInterval * (1f - 1f / QuickRate);
            }
        }

        // A cloaked creature shows no health bar.
        [HarmonyPatch(typeof(EnemyHud), "TestShow")]
        private static class EnemyHud_TestShow_Unseen
        {
            static void Postfix(Character c, ref bool __result)
            {
                if (__result && Cloaked.Contains(c)) __result = false;
            }
        }

        [HarmonyPatch(typeof(Game), "Start")]
        private static class WorldStart
        {
            static void Postfix()
            {
                RegisterCurses();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class SceneEnd
        {
            static void Postfix()
            {
                Still.Clear();
                Cloaked.Clear();
                Leaping.Clear();
                Bearers.Clear();
                Totem.All.Clear();
                kin.Clear();
                shooters.Clear();
                ForgetCursesRpc();
            }
        }

        // ---------- Minions ----------

        // A minion's death credits nobody: its last hit and the attacker record are wiped.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_Minion
        {
            [HarmonyPriority(Priority.First)]
            static void Prefix(Character __instance)
            {
                // Kill credit is cleared before other death handlers run, so a minion's death
                // grants nothing.
                if (!IsMinion(__instance)) return;
                __instance.m_lastHit = null;
                if (ZNet.instance == null) return;

                ZDO zdo = __instance.m_nview.GetZDO();
                // Every player's attacker flag is reset for the players listed in the session.
                zdo.Set(ZDOVars.s_attackers, 0, false);
                foreach (ZNet.PlayerInfo p in ZNet.instance.GetPlayerList())
                    zdo.Set(ZDOVars.s_attackers.ToString() + p.m_name, false);
            }
        }

        // Minions drop nothing.
        [HarmonyPatch(typeof(CharacterDrop), "Start")]
        private static class CharacterDrop_Start_Minion
        {
            static bool Prefix(CharacterDrop __instance)
            {
                if (!IsMinion(__instance.GetComponent<Character>())) return true;
                // Without a drop component the minion drops nothing on death.
                UnityEngine.Object.Destroy(__instance);
                return false;
            }
        }

        [HarmonyPatch(typeof(Character), "Awake")]
        private static class Character_Awake_Minion
        {
            static void Postfix(Character __instance)
            {
                // Minions loaded from the network get their life component again on this peer.
                if (IsMinion(__instance)) __instance.gameObject.AddComponent<MinionLife>();
            }
        }

        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class Character_GetHoverName_Minion
        {
            static void Postfix(Character __instance, ref string __result)
            {
                if (IsMinion(__instance)) __result += " (" + L.Id("mod.tag.minion", "Minion") + ")";
            }
        }

        // Follows the bearer, takes up its target, and goes when the bearer has been gone a while or a root's
        // time is up.
        private sealed class MinionLife : MonoBehaviour
        {
            private Character me;
            private float next;
            private float lost;

            private void Awake()
            {
                me = GetComponent<Character>();
                if (!IsRoot(me)) return;
                CharacterTimedDestruction timed = GetComponent<CharacterTimedDestruction>();
                // Roots must not expire by the prefab's own timer; MinionLife dissolves them at
                // their stored time instead.
                if (timed != null) timed.CancelInvoke();
                transform.localScale *= ModifierTuning.RootSize.Value;
            }

            private void Update()
            {
                if (Time.time < next) return;
                next = Time.time + 1f;
                // Only the owner acts; others just see the result through the network.
                if (me == null || me.IsDead() || !RarityMods2.Owner(me)) return;

                ZNetScene scene = ZNetScene.instance;
                if (scene == null) return;

                long until = me.m_nview.GetZDO().GetLong(RootUntil, 0L);
                if (until > 0L && ZNet.instance != null && ZNet.instance.GetTimeSeconds() * 1000d >= until)
                {
                    Dissolve();
                    return;
                }

                ZDOID of = me.m_nview.GetZDO().GetZDOID(MinionOf);
                GameObject found = of != ZDOID.None ? scene.FindInstance(of) : null;
                Character bearer = found != null ? found.GetComponent<Character>() : null;
                if (bearer == null || bearer.IsDead())
                {
                    lost++;
                    // The bearer is checked once a second. With a fear time of 4, the minion
                    // dissolves on the fifth check without it.
                    if (lost >= Mathf.Max(1f, ModifierTuning.LeadFearFor.Value + 1f)) Dissolve();
                    return;
                }
                lost = 0f;

                MonsterAI ai = me.GetBaseAI() as MonsterAI;
                if (ai == null) return;
                // Roots stay where they were raised; other minions follow the bearer.
                if (!IsRoot(me) && ai.GetFollowTarget() != bearer.gameObject) ai.SetFollowTarget(bearer.gameObject);

                MonsterAI bearerAi = bearer.GetBaseAI() as MonsterAI;
                Character fighting = bearerAi != null ? bearerAi.GetTargetCreature() : null;
                // The bearer's target is only taken up when the minion has none and regards it as
                // an enemy.
                if (fighting != null && ai.GetTargetCreature() == null && BaseAI.IsEnemy(me, fighting))
                    ai.m_targetCreature = fighting;
            }

            private void Dissolve()
            {
                RarityMods2.Visual.Cue(CuePuff, me.GetCenterPoint(), 1.2f, 0.6f, RarityMods2.Element.Physical);
                ZNetScene.instance.Destroy(gameObject);
            }
        }

        // ---------- Glutton ----------
        // A landed blow eats one of the player's foods, then the bearer waits before the next.

        internal static class Glutton
        {
            private static readonly Dictionary<ZDOID, float> fedUntil = new Dictionary<ZDOID, float>();
            private static readonly List<ZDOID> spent = new List<ZDOID>();

            // How long this bearer still waits before it can eat again.
            internal static float Wait(Character bearer)
            {
                float at;
                // A bearer not in the table, or past its time, may eat at once.
                return bearer != null && fedUntil.TryGetValue(bearer.GetZDOID(), out at) ? Mathf.Max(0f, at - Time.time) : 0f;
            }

            internal static void Bite(Player victim, Character bearer)
            {
                List<Player.Food> left = victim.m_foods;
                // A player with no food is left alone and the bearer's wait is not started.
                if (left.Count == 0 || Wait(bearer) > 0f) return;

                Player.Food taken = left[UnityEngine.Random.Range(0, left.Count)];
                left.Remove(taken);

                Effects.RecomputeFood(victim);
                Rest(bearer);

                victim.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.glutton.ate", "The glutton ate your {0}!"),
                    taken.m_item?.m_shared?.m_name ?? taken.m_name));
                RarityMods2.Visual.Cue(CueGlutton, victim.GetCenterPoint(), 0.7f, 0.3f, RarityMods2.Element.Physical);
            }

            private static void Rest(Character bearer)
            {
                // Past 32 entries, bearers whose wait has ended are swept out, keeping the table
                // small.
                if (fedUntil.Count >= 32)
                {
                    spent.Clear();
                    foreach (KeyValuePair<ZDOID, float> left in fedUntil)
                        if (left.Value <= Time.time) spent.Add(left.Key);
                    foreach (ZDOID id in spent) fedUntil.Remove(id);
                }
                fedUntil[bearer.GetZDOID()] = Time.time + RarityMods3.Cd(bearer, ModifierTuning.GluttonEvery.Value);
            }
        }

        // ---------- Deathward and caller auras ----------

        [HarmonyPatch(typeof(Character), "SetHealth")]
        private static class Character_SetHealth_Deathward
        {
            static void Prefix(Character __instance, ref float health)
            {
                if (Bearers.Count == 0 || __instance is Player) return;
                float now = __instance.GetHealth();
                // Healing is never touched, only a drop in health.
                if (health >= now) return;
                float floor = WardFloor(__instance);
                if (floor <= 0f) return;
                // The floor never raises health, only stops it from falling. At 60 percent with a
                // floor of 55 percent on a 200 health creature, health cannot go below 110.
                float least = Mathf.Min(now, floor * __instance.GetMaxHealth());
                if (health < least) health = least;
            }
        }

        [HarmonyPatch(typeof(Character), "GetRunSpeedFactor")]
        private static class Character_RunSpeed_Aura
        {
            static void Postfix(Character __instance, ref float __result)
            {
                // Haste speeds up both running and jogging; the default aura of one leaves speed
                // unchanged.
                if (Bearers.Count > 0) __result *= AttackRate(__instance);
            }
        }

        [HarmonyPatch(typeof(Character), "GetJogSpeedFactor")]
        private static class Character_JogSpeed_Aura
        {
            static void Postfix(Character __instance, ref float __result)
            {
                if (Bearers.Count > 0) __result *= AttackRate(__instance);
            }
        }

        // ---------- Projectile traits ----------

        // Hops left on a ricocheting shot, and who its chain has already struck.
        private sealed class Hops : MonoBehaviour
        {
            public int Left;
            public HashSet<Character> Hit = new HashSet<Character>();
        }

        [HarmonyPatch(typeof(Projectile), "Setup")]
        private static class Projectile_Setup_Shots
        {
            static void Postfix(Projectile __instance, Character owner)
            {
                // Creature copies made here and projectiles from players are skipped.
                if (copying || owner == null || owner is Player || !CreatureRarity.Working) return;

                Mod mods = RarityMods.On(owner);
                if ((mods & (Mod.Volley | Mod.Ricochet | Mod.Detonating)) == 0) return;

                int hops = (mods & Mod.Ricochet) != 0 ? Mathf.RoundToInt(ModifierTuning.RicochetHops.Value) : 0;
                if (hops > 0) __instance.gameObject.AddComponent<Hops>().Left = hops;

                // One fan per owner per frame.
                if ((mods & Mod.Volley) == 0 || (fanFrame == Time.frameCount && fanOwner == owner)) return;
                fanFrame = Time.frameCount;
                fanOwner = owner;
                Fan(__instance, hops);
            }
        }

        [HarmonyPatch(typeof(Projectile), "OnHit")]
        private static class Projectile_OnHit_Shots
        {
            static void Prefix(Projectile __instance, out bool __state)
            {
                // The prior hit state is kept so a later second OnHit on one projectile does not
                // burst or hop again.
                __state = __instance.m_didHit;
            }

            static void Postfix(Projectile __instance, Collider collider, Vector3 hitPoint, bool water, Vector3 normal, bool __state)
            {
                try
                {
                    // Only the first real hit or bounce of a projectile counts.
                    if (__state || (!__instance.m_didHit && !__instance.m_didBounce)) return;

                    Character owner = __instance.m_owner;
                    if (owner == null || owner is Player) return;

                    Mod mods = RarityMods.On(owner);
                    if ((mods & (Mod.Volley | Mod.Ricochet | Mod.Detonating)) == 0) return;

                    GameObject hitObject = collider != null ? Projectile.FindHitObject(collider) : null;
                    Character struck = hitObject != null ? hitObject.GetComponent<Character>() : null;

                    if ((mods & Mod.Detonating) != 0) Burst(__instance, owner, hitPoint, struck);
                    // Bursts happen on hits and bounces alike, but hops only on real hits.
                    if (__instance.m_didHit && (mods & Mod.Ricochet) != 0) Hop(__instance, owner, hitPoint, normal, struck);
                }
                catch (Exception e) { Guard.Report("снаряды модификаторов", e); }
            }
        }

        // A hop never strikes the same creature twice.
        [HarmonyPatch(typeof(Projectile), "IsValidTarget")]
        private static class Projectile_IsValidTarget_Hops
        {
            static void Postfix(Projectile __instance, IDestructible destr, ref bool __result)
            {
                Character c = destr as Character;
                if (!__result || c == null) return;
                Hops hops = __instance.GetComponent<Hops>();
                // A shot in a chain passes through creatures that chain already struck.
                if (hops != null && hops.Hit.Contains(c)) __result = false;
            }
        }

        // ---------- Links ----------
        // Short-lived beams between two points, drawn from a small pool of slots.

        private static class Links
        {
            private const int Slots = 20;
            private const int Base = 6160384;
            private static int lastTick;
            private static readonly int[] who = new int[Slots];
            private static readonly float[] until = new float[Slots];

            public static void Tick()
            {
                if (lastTick == Time.frameCount) return;
                lastTick = Time.frameCount;
                BondFx.Tick();
            }

            public static void Draw(int id, Vector3 from, Vector3 to, Color colour, float strength, float seconds = 0.12f)
            {
                int slot = -1;
                int free = -1;
                for (int i = 0; i < Slots; i++)
                {
                    if (who[i] == id) { slot = i; break; }
                    // The first expired slot is remembered in case the id has no slot yet.
                    if (free < 0 && Time.time > until[i]) free = i;
                }
                if (slot < 0)
                {
                    slot = free;
                    // When all slots are in use, the beam is not drawn this time.
                    if (slot < 0) return;
                    who[slot] = id;
                }
                // The slot is held 0.03 seconds past the beam so the next frame's draw reuses it.
                until[slot] = Time.time + seconds + 0.03f;
                BondFx.Draw(Base + slot, from, to, colour,
                    strength * ModGlow.Of((from + to) * 0.5f, GlowKind.Effect, Vector3.Distance(from, to) * 0.5f, 0.15f),
                    seconds, null);
            }
        }

        // ---------- Shells ----------
        // A sphere around a creature, drawn with the runic dome shader or, without it, a tinted stock shield.

        internal sealed class Bubble : MonoBehaviour
        {
            private static Mesh sphere;
            private Character on;
            private float body;
            private float born;
            private float gone = -1f;

            private Tone tone;
            private MeshRenderer skin;
            public float Swell;
            public float Shake;
            public bool Warns;
            private float shownGlow = -1f;
            private static readonly UnityEngine.MaterialPropertyBlock glowBlock = new UnityEngine.MaterialPropertyBlock();
            private static readonly int IdDeep = UnityEngine.Shader.PropertyToID("_BaseColor");
            private static readonly int IdFog = UnityEngine.Shader.PropertyToID("_FogColor");
            private static readonly int IdRim = UnityEngine.Shader.PropertyToID("_RimColor");
            private static readonly int IdRune = UnityEngine.Shader.PropertyToID("_RuneColor");
            private static readonly int IdBase = UnityEngine.Shader.PropertyToID("_BaseOpacity");
            private static readonly int IdSurface = UnityEngine.Shader.PropertyToID("_SurfaceStrength");
            private static readonly int IdFogS = UnityEngine.Shader.PropertyToID("_FogStrength");
            private static readonly int IdRimS = UnityEngine.Shader.PropertyToID("_RimStrength");
            private static readonly int IdRuneS = UnityEngine.Shader.PropertyToID("_RuneStrength");
            private static readonly int IdPlain = UnityEngine.Shader.PropertyToID("_Color");

            // The full-strength settings of each tone, dimmed by the glow below.
            private struct Look
            {
                public bool Dome;
                public Color Deep, Fog, Rim, Rune;
                public float Base, Surface, FogS, RimS, RuneS;
                public Color Plain;
            }

            private static readonly Material[] materials = new Material[3];
            private static readonly Look[] looks = new Look[3];

            public static Bubble Put(Character on, Tone tone, float body)
            {
                Material mat = RarityMods3.Bubble.Material(tone);
                if (mat == null || on == null) return null;

                GameObject shell = new GameObject("PT_RarityBubble");
                shell.transform.SetParent(on.transform, false);
                shell.AddComponent<MeshFilter>().sharedMesh = Sphere();
                MeshRenderer skin = shell.AddComponent<MeshRenderer>();
                skin.sharedMaterial = mat;
                skin.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                skin.receiveShadows = false;

                RarityMods3.Bubble made = shell.AddComponent<RarityMods3.Bubble>();
                made.on = on;
                made.body = body;
                made.born = Time.time;
                made.tone = tone;
                made.skin = skin;
                made.Place(0f);
                made.Glow(0f);
                return made;
            }

            public void Retire()
            {
                if (gone < 0f) gone = Time.time;
            }

            private void Update()
            {
                if (on == null) { Destroy(gameObject); return; }

                float grow = Mathf.Clamp01((Time.time - born) / 0.22f);
                if (gone >= 0f)
                {
                    // Retiring shrinks the shell over 0.22 seconds before it is destroyed.
                    grow = 1f - Mathf.Clamp01((Time.time - gone) / 0.22f);
                    if (grow <= 0f) { Destroy(gameObject); return; }
                }

                Place(grow);
                Glow(grow);
            }

            private void Glow(float grow)
            {
                if (Env.Headless || skin == null) return;
                GlowKind kind = Warns ? GlowKind.Warning : GlowKind.Area;
                float share = ModGlow.Of(transform.position, kind, transform.lossyScale.x * 0.5f, grow);
                // The property block is only rewritten when the glow moves by at least 0.01.
                if (shownGlow >= 0f && Mathf.Abs(share - shownGlow) < 0.01f) return;
                shownGlow = share;

                Look s = looks[(int)tone];
                float o = ModGlow.Opacity(share);
                glowBlock.Clear();
                if (s.Dome)
                {
                    glowBlock.SetColor(IdDeep, ModGlow.Dim(s.Deep, share));
                    glowBlock.SetColor(IdFog, ModGlow.Dim(s.Fog, share));
                    glowBlock.SetColor(IdRim, ModGlow.Dim(s.Rim, share));
                    glowBlock.SetColor(IdRune, ModGlow.Dim(s.Rune, share));
                    glowBlock.SetFloat(IdBase, s.Base * o);
                    glowBlock.SetFloat(IdSurface, s.Surface * o);
                    glowBlock.SetFloat(IdFogS, s.FogS * o);
                    glowBlock.SetFloat(IdRimS, s.RimS * o);
                    // Runes dim by glow directly while the other strengths dim by opacity.
                    glowBlock.SetFloat(IdRuneS, s.RuneS * share);
                }
                else
                    glowBlock.SetColor(IdPlain, ModGlow.Blend(s.Plain, share));
                skin.SetPropertyBlock(glowBlock);
            }

            private void Place(float grow)
            {
                Vector3 trouble = Shake > 0f ? UnityEngine.Random.insideUnitSphere * Shake : Vector3.zero;
                transform.position = on.GetCenterPoint() + trouble;
                // Local scale, divided by the parent's own scale so it is not applied twice.
                transform.localScale = Vector3.one * (body * (0.7f + 0.3f * grow) * (1f + Swell) /
                    UnityEngine.Mathf.Max(0.01f, on.transform.lossyScale.x));
            }

            private static Material Material(Tone tone)
            {
                Material made = materials[(int)tone];
                if (made != null) return made;

                Shader shader = Bundles.Shader("assets/pt/shaders/runicdome.shader", "PoV/RunicDome");
                Material mat = null;
                if (shader != null && shader.isSupported)
                {
                    // Render queue 3012 draws the shell among transparent objects.
                    mat = new Material(shader) { name = "PT_Bubble_" + tone, renderQueue = 3012 };
                    Color deep = tone == Tone.Ward ? new Color(0.95f, 0.85f, 0.62f)
                        : tone == Tone.Magma ? new Color(1f, 0.5f, 0.1f) : new Color(0.2f, 0.7f, 1f);
                    Color fog = tone == Tone.Ward ? new Color(0.72f, 0.6f, 0.4f)
                        : tone == Tone.Magma ? new Color(0.9f, 0.22f, 0.04f) : new Color(0.08f, 0.4f, 0.7f);
                    Color back = tone == Tone.Ward ? new Color(0.24f, 0.2f, 0.13f)
                        : tone == Tone.Magma ? new Color(0.28f, 0.05f, 0.01f) : new Color(0.02f, 0.12f, 0.24f);
                    Color rim = tone == Tone.Ward ? new Color(1f, 0.95f, 0.8f)
                        : tone == Tone.Magma ? new Color(1f, 0.8f, 0.3f) : new Color(0.5f, 0.92f, 1f);

                    mat.SetTexture("_SurfaceTex", RunicDome.Surface);
                    mat.SetColor("_BaseColor", back);
                    mat.SetColor("_FogColor", fog);
                    // The colour meant for the rim is set to the deep colour and runes use the rim
                    // colour; the Look below keeps the same pairing.
                    mat.SetColor("_RimColor", deep);
                    mat.SetColor("_RuneColor", rim);
                    mat.SetFloat("_BaseOpacity", tone == Tone.Magma ? 0.16f : 0.05f);
                    mat.SetFloat("_SurfaceStrength", tone == Tone.Magma ? 0.34f : 0.28f);
                    mat.SetFloat("_FogStrength", 0.22f);
                    mat.SetFloat("_RimStrength", 0.7f);
                    mat.SetFloat("_RimPower", 2.2f);
                    mat.SetFloat("_RuneStrength", 1.1f);
                    mat.SetFloat("_Pulse", 0.14f);
                    mat.SetFloat("_Phase", (int)tone * 0.31f);
                    looks[(int)tone] = new Look { Dome = true, Deep = back, Fog = fog, Rim = deep, Rune = rim,
                        Base = tone == Tone.Magma ? 0.16f : 0.05f, Surface = tone == Tone.Magma ? 0.34f : 0.28f,
                        FogS = 0.22f, RimS = 0.7f, RuneS = 1.1f };
                }
                else
                {
                    // Without the shader bundle the stock staff shield stands in, plainly coloured.
                    GameObject source = RarityMods2.Vfx.Get("vfx_StaffShield");
                    // Without the staff shield effect no material is made and Put returns null.
                    MeshRenderer[] sources = source != null ? source.GetComponentsInChildren<MeshRenderer>(true)
                        : new MeshRenderer[0];
                    foreach (MeshRenderer r in sources)
                    {
                        if (r.sharedMaterial == null) continue;
                        mat = new Material(r.sharedMaterial) { name = "PT_Bubble_" + tone };
                        if (mat.HasProperty("_Color")) mat.SetColor("_Color", tone == Tone.Magma ? Ember
                            : tone == Tone.Ward ? Beige : Blue);
                        looks[(int)tone] = new Look { Plain = tone == Tone.Magma ? Ember : tone == Tone.Ward ? Beige : Blue };
                        break;
                    }
                }

                materials[(int)tone] = mat;
                return mat;
            }

            // A sphere of radius one half, wound both ways so it shows from inside as well.
            private static Mesh Sphere()
            {
                if (sphere != null) return sphere;

                List<Vector3> v = new List<Vector3>();
                List<Color> c = new List<Color>();
                for (int a = 0; a <= 20; a++)
                {
                    float lat = a / 20f * UnityEngine.Mathf.PI;
                    for (int o = 0; o <= 32; o++)
                    {
                        float lon = o / 32f * UnityEngine.Mathf.PI * 2f;
                        v.Add(new Vector3(UnityEngine.Mathf.Sin(lon) * UnityEngine.Mathf.Sin(lat),
                            UnityEngine.Mathf.Cos(lat), UnityEngine.Mathf.Cos(lon) * UnityEngine.Mathf.Sin(lat)) * 0.5f);
                        c.Add(Color.white);
                    }
                }
                List<int> tri = new List<int>();
                for (int a = 0; a < 20; a++)
                    for (int o = 0; o < 32; o++)
                    {
                        // Each ring has 33 vertices, one duplicate at the seam.
                        int at = a * 33 + o;
                        int next = at + 32 + 1;
                        int again = at + 1;
                        int over = next + 1;
                        tri.Add(at); tri.Add(next); tri.Add(over);
                        tri.Add(at); tri.Add(over); tri.Add(again);
                        // The last two triangles repeat the first two with reversed winding, so
                        // both sides of the sphere face the camera.
                        tri.Add(at); tri.Add(over); tri.Add(next);
                        tri.Add(at); tri.Add(again); tri.Add(over);
                    }

                sphere = new Mesh { name = "PT_Bubble" };
                // Outward normals, so the dome lights by which way a face turns.
                List<Vector3> n = new List<Vector3>(v.Count);
                foreach (Vector3 p in v) n.Add(p.normalized);

                sphere.SetVertices(v);
                sphere.SetNormals(n);
                sphere.SetColors(c);
                sphere.SetTriangles(tri, 0);
                sphere.RecalculateBounds();
                return sphere;
            }
        }

        // ---------- Skill gate ----------
        // A player gains no skill from a swing, shot or area hit that struck only minions.

        internal static class SkillGate
        {
            private static int depth;
            private static bool minion;
            private static bool other;
            private static bool refused;
            internal static int Refused;
            internal static int Passed;

            private static void Enter()
            {
                // Nested scopes keep one set of flags; only the outermost entry resets them.
                if (depth++ == 0) refused = other = minion = false;
            }

            private static void Leave()
            {
                if (depth > 0) depth--;
            }

            [HarmonyPatch]
            private static class Scopes
            {
                static IEnumerable<System.Reflection.MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(Attack), "DoMeleeAttack");
                    yield return AccessTools.Method(typeof(Attack), "DoAreaAttack");
                    yield return AccessTools.Method(typeof(Projectile), "OnHit");
                }

                static void Prefix() { Enter(); }

                static void Finalizer() { Leave(); }
            }

            [HarmonyPatch(typeof(Aoe), "OnHit")]
            private static class Aoe_OnHit_Scope
            {
                static void Prefix() { Enter(); }

                static void Postfix(Aoe __instance)
                {
                    // An area hit whose skill was refused also gives no skill later on.
                    if (refused) __instance.m_gaveSkill = false;
                }

                static void Finalizer() { Leave(); }
            }

            [HarmonyPatch(typeof(Character), "Damage")]
            private static class Character_Damage_Note
            {
                static void Prefix(Character __instance)
                {
                    if (depth == 0) return;
                    if (IsMinion(__instance)) minion = true;
                    else other = true;
                }
            }

            [HarmonyPatch]
            private static class Raise
            {
                static IEnumerable<System.Reflection.MethodBase> TargetMethods()
                {
                    yield return AccessTools.Method(typeof(Player), "RaiseSkill");
                    yield return AccessTools.Method(typeof(Character), "RaiseSkill");
                }

                static bool Prefix()
                {
                    if (depth == 0) return true;
                    // Skill passes when no minion was struck or when something else was struck
                    // too.
                    if (!minion || other)
                    {
                        Passed++;
                        return true;
                    }
                    refused = true;
                    Refused++;
                    return false;
                }
            }
        }

        // ---------- Soul Eater ----------

        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class Character_GetHoverName_Soul
        {
            static void Postfix(Character __instance, ref string __result)
            {
                if (__instance is Player) return;
                int eaten = RarityMods3.Eaten(__instance);
                if (eaten > 0) __result += " (" + L.Id("mod.tag.souls", "Souls: {0}").Replace("{0}", eaten.ToString()) + ")";
            }
        }

        // A death near a soul eater feeds the nearest one that still has room.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Character_OnDeath_Soul
        {
            static void Prefix(Character __instance)
            {
                try
                {
                    // Only the owner of the dead creature sends the soul, so it is sent once.
                    if (Bearers.Count == 0 || !Food(__instance) || !RarityMods2.Owner(__instance)) return;

                    Presence eater = null;
                    float closest = float.MaxValue;
                    float reach = ModifierTuning.SoulReach.Value;
                    int most = Mathf.RoundToInt(ModifierTuning.SoulMost.Value);

                    foreach (Presence p in Bearers)
                    {
                        Character c = p == null ? null : p.Me;
                        if (c == null || c == __instance || c.IsDead() || c.IsTamed()) continue;
                        if ((p.Worn & Mod.SoulEater) == 0 || Eaten(c) >= most) continue;

                        float d = (c.transform.position - __instance.transform.position).sqrMagnitude;
                        if (d > reach * reach || d >= closest) continue;
                        closest = d;
                        eater = p;
                    }
                    if (eater == null) return;

                    RarityMods3.RegisterCurses();
                    // The soul message goes to every peer so all can show the beam; only the
                    // eater's owner counts it.
                    ZRoutedRpc.instance?.InvokeRoutedRPC(0L, SoulRpc, eater.Me.GetZDOID(), __instance.GetCenterPoint());
                }
                catch (Exception e) { Guard.Report("смерть: пожиратель", e); }
            }
        }

        // ---------- Sunderer ----------
        // Blows crush the local player's armour by a share that recovers once they stop.
        internal sealed class Sunder : MonoBehaviour
        {
            private const string Status = "EnemySunder";
            private static Sunder mine;

            private float crush;            // held while blows keep landing, else falls per second
            private float lastBlow;
            private float nextShow;

            internal static float Crush { get { return mine == null ? 0f : mine.crush; } }
            /// <summary>
            /// Example: a crush of 0.5 with a most of 0.6 leaves 70 percent of armour.
            /// </summary>
            internal static float Left { get { return 1f - Crush * ModifierTuning.SunderMost.Value; } }

            internal static void Struck(Character victim, HitData hit)
            {
                if (mine == null) mine = victim.gameObject.AddComponent<Sunder>();
                mine.crush = Mathf.Clamp01(mine.crush + ModifierTuning.SunderPerHit.Value);
                mine.lastBlow = Time.time;
                mine.nextShow = 0f;
                RarityMods2.Visual.Cue(CueSunder, hit.m_point, 0.9f, 0.3f, RarityMods2.Element.Physical);
            }

            private void Update()
            {
                if (Time.time >= lastBlow + ModifierTuning.SunderPause.Value)
                    crush = Mathf.Max(0f, crush - ModifierTuning.SunderFade.Value * Time.deltaTime);

                if (crush <= 0f)
                {
                    TimedStatus.Hide(Status);
                    Destroy(this);
                    return;
                }
                if (Time.time < nextShow) return;
                nextShow = Time.time + 0.5f;

                int lost = Mathf.RoundToInt((1f - Left) * 100f);
                float ttl = Mathf.Max(0f, lastBlow + ModifierTuning.SunderPause.Value - Time.time)
                    + crush / Mathf.Max(0.01f, ModifierTuning.SunderFade.Value);
                TimedStatus.Show(Status, "Sundered Armour", "Blows have crushed your armour. It recovers once they stop.",
                    "v2:armour-break", ttl, true, "-" + lost + "%");
            }

            private void OnDestroy() { if (mine == this) mine = null; }

            [HarmonyPatch(typeof(Player), "GetBodyArmor")]
            private static class Player_GetBodyArmor_Sunder
            {
                [HarmonyPriority(Priority.Last)]
                static void Postfix(Player __instance, ref float __result)
                {
                    // Only the local player's armour is cut, since only that player carries the
                    // component.
                    if (mine != null && __instance == Player.m_localPlayer)
                        __result *= Left;
                }
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake_Totem
        {
            static void Postfix()
            {
                EnsureTotemPrefab();

                Fx.Prewarm("vfx_HitSparks", "vfx_ghost_death", "vfx_spawn_small",
                    "fx_backstab", "fx_crit", "vfx_troll_groundslam", "fx_footstep_stone_land",
                    "sfx_DraugrSpawn", "sfx_shieldgenerator_startup", "sfx_shieldgenerator_shutdown",
                    "sfx_ice_destroyed", "sfx_wraith_idle", "sfx_wraith_alerted",
                    "sfx_fenring_jump_start", "sfx_elaking_attack_jump_impact", "sfx_fader_meteor_impact",
                    "vfx_BloodHit", "sfx_bear_bite_attack_impact", "sfx_eat");
                foreach (Element e in Enum.GetValues(typeof(Element)))
                {
                    Fx.Prewarm(RarityMods2.BurstFx(e));
                    Fx.Prewarm(RarityMods2.BurstSound(e));
                }
            }
        }

        // ---------- Ward Totem ----------

        public sealed class Totem : MonoBehaviour, Hoverable
        {
            public static readonly List<Totem> All = new List<Totem>();

            private ZNetView view;
            private Character bearer;
            private float nextLook;
            private float lost;
            private float shownGlow = -1f;
            private LineRenderer beam;
            private Light[] lights;
            private ParticleSystem[] sparks;
            private MeshRenderer[] skins;
            private MaterialPropertyBlock emission;

            private void Awake()
            {
                view = GetComponent<ZNetView>();
                // A felled totem gives its cue however it went down.
                Destructible d = GetComponent<Destructible>();
                // The cue is hooked to destruction, so it plays whether the totem broke from hits
                // or some other cause.
                if (d != null) d.m_onDestroyed += () => RarityMods2.Visual.Cue(CueTotemDown,
                    transform.position, 1.6f, 0.8f, RarityMods2.Element.Physical);
            }

            private void OnEnable() { All.Add(this); }
            private void OnDisable() { All.Remove(this); }

            private void OnDestroy()
            {
                if (beam != null) Destroy(beam.gameObject);
            }

            public ZDOID Of
            {
                get { return view == null || !view.IsValid() ? ZDOID.None : view.GetZDO().GetZDOID(TotemOf); }
            }

            public string GetHoverName()
            {
                return L.Id("mod.tag.totem", "Ward Totem");
            }

            public string GetHoverText()
            {
                return GetHoverName();
            }

            public float GetHoverOffset()
            {
                return 0f;
            }

            private void Update()
            {
                if (view == null || !view.IsValid()) return;

                if (Time.time >= nextLook)
                {
                    nextLook = Time.time + 0.5f;
                    if (!Env.Headless) Glow();
                    GameObject found = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(Of) : null;
                    bearer = found != null ? found.GetComponent<Character>() : null;

                    // The owner takes the totem down three seconds after its bearer is gone.
                    if (view.IsOwner())
                    {
                        if (bearer == null || bearer.IsDead())
                        {
                            lost += 0.5f;
                            // The check runs twice a second, adding half a second each time the
                            // bearer is missing.
                            if (lost >= 3f)
                            {
                                ZNetScene.instance.Destroy(gameObject);
                                return;
                            }
                        }
                        else lost = 0f;
                    }
                }

                if (Env.Headless) return;

                Vector3 at = transform.position + Vector3.up * 2.6f;
                if (bearer != null && !bearer.IsDead())
                    RarityMods3.Links.Draw(GetInstanceID(), at, bearer.GetCenterPoint(), Blue, 0.45f);
                Beam();
            }

            // Lights, sparks and emission follow the local glow level.
            private void Glow()
            {
                float glow = ModGlow.Of(transform.position, GlowKind.Effect, 1.5f, 0.2f);
                if (shownGlow >= 0f && Mathf.Abs(glow - shownGlow) < 0.02f) return;
                shownGlow = glow;

                if (lights == null)
                {
                    lights = GetComponentsInChildren<Light>(true);
                    sparks = GetComponentsInChildren<ParticleSystem>(true);
                    skins = GetComponentsInChildren<MeshRenderer>(true);
                    emission = new MaterialPropertyBlock();
                }
                foreach (Light l in lights)
                    if (l != null) l.color = ModGlow.Dim(Blue, glow);
                foreach (ParticleSystem p in sparks)
                    ModGlow.Recolour(p, Blue, glow);
                foreach (MeshRenderer r in skins)
                {
                    if (r == null || r.sharedMaterial == null || !r.sharedMaterial.HasProperty("_EmissionColor")) continue;
                    r.GetPropertyBlock(emission);
                    emission.SetColor("_EmissionColor", Blue * (0.35f * glow));
                    r.SetPropertyBlock(emission);
                }
            }

            private void Beam()
            {
                if (beam == null)
                {
                    Material mat = BondFx.SoftMaterial;
                    if (mat == null) return;

                    GameObject line = new GameObject("PT_TotemBeam");
                    line.transform.SetParent(transform, false);
                    beam = line.AddComponent<LineRenderer>();
                    beam.sharedMaterial = mat;
                    beam.useWorldSpace = true;
                    beam.alignment = LineAlignment.View;
                    beam.positionCount = 2;
                    beam.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                    beam.receiveShadows = false;
                    beam.startWidth = 0.5f;
                    beam.endWidth = 0.1f;
                }

                Color core = Blue;
                // The beam's alpha pulses between 0.18 and 0.38 before glow scaling.
                core.a = (0.28f + 0.1f * Mathf.Sin(Time.time * 2.4f)) * ModGlow.Of(transform.position, GlowKind.Beacon, 0.5f);
                Color tail = core;
                tail.a = 0f;

                beam.startColor = core;
                beam.endColor = tail;
                beam.SetPosition(0, transform.position + Vector3.up * 0.4f);
                beam.SetPosition(1, transform.position + Vector3.up * 26f);
            }
        }

        // A totem only takes hits that carry kill credit.
        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        private static class Destructible_RPC_Damage_Totem
        {
            private static bool Prefix(Destructible __instance, HitData hit)
            {
                // Hits with no kill credit are refused, so only a credited attacker can fell a
                // totem.
                return __instance.GetComponent<Totem>() == null || hit == null || KillCredit.Of(hit) != null;
            }
        }

        // ---------- Landed blows ----------
        // Glutton and Sunderer act only on an enemy hit that actually reached the local player.

        internal static class Landed
        {
            private static HitData held;      // a hit the player blocked, matched on the next hook

            [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
            private static class Humanoid_BlockAttack_Landed
            {
                [HarmonyPriority(Priority.Last)]
                static void Postfix(Humanoid __instance, HitData hit, bool __result)
                {
                    // A blocked hit is noted so the damage hook after it treats that same hit as
                    // not landed.
                    if (__result && __instance == Player.m_localPlayer && Glancing.BlockHeld(__instance))
                        held = hit;
                }
            }

            [HarmonyPatch(typeof(Character), "RPC_Damage")]
            private static class Character_RPC_Damage_Landed
            {
                [HarmonyPriority(Priority.Last)]
                static void Postfix(Character __instance, HitData hit, bool __runOriginal)
                {
                    if (hit == null || __instance != Player.m_localPlayer) return;

                    // The held hit is cleared every time, so a stale one is never matched later.
                    bool held = ReferenceEquals(RarityMods3.Landed.held, hit);
                    RarityMods3.Landed.held = null;

                    if (held || !__runOriginal || IncomingHit.Avoided || hit.m_hitType != HitData.HitType.EnemyHit) return;
                    // A hit the game will drop anyway counts as not landed.
                    if (Combat.GameWillDrop(__instance, hit)) return;

                    Character bearer = hit.GetAttacker();
                    if (bearer == null) return;

                    Mod bearerMods = RarityMods.On(bearer);
                    if ((bearerMods & Mod.Glutton) != 0) RarityMods3.Glutton.Bite((Player)__instance, bearer);
                    if ((bearerMods & Mod.Sunderer) != 0) RarityMods3.Sunder.Struck(__instance, hit);
                }
            }
        }

        internal enum Tone { Frost, Magma, Ward }
    }
}
