/*
 * Brings the game's own summoning staves under the mod's minion bookkeeping unless the vanilla
 * setting is on. ApplyVanillaMode runs when ObjectDB or ZNetScene wakes and whenever the setting
 * changes; it walks each staff's projectile chain, remembers the native eitr, health cost and
 * spawner limits, and zeroes or restores them. At cast time the Attack.Start gate refuses a cast
 * the reserve cannot pay, OnAttackTrigger queues a Pending entry, SpawnAbility.Setup sizes it, and
 * ClaimVanilla matches each spawned creature to it and stamps its ZDO. SheetOf and TooltipLines
 * turn the same data into tooltip figures.
 */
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
        // Призыв ванильными посохами: тот же учёт, что и на посохах мода - эйтр держит призванный,
        // пока жив, лимит призванных по качеству посоха.
        internal static readonly VanillaCall[] VanillaCalls =
        {
            new VanillaCall { Id = "StaffSkeleton", Life = 600f },
            new VanillaCall { Id = "StaffGreenRoots", Life = 600f },
            new VanillaCall { Id = "StaffRedTroll", Life = 600f },
        };

        /// <summary>
        /// Staff id to the first creature prefab Sowers found behind it; later creatures of the
        /// same staff do not replace it, and SheetOf reads its base health and weapons.
        /// </summary>
        static readonly Dictionary<string, Character> thrallOfStaff = new Dictionary<string, Character>();
        public static ConfigEntry<bool> VanillaSummonsSetting;
        /// <summary>
        /// One shared empty level-up list, put on spawners in mod mode and stored in place of a
        /// spawner's null list; nothing adds to it.
        /// </summary>
        static readonly List<SpawnAbility.LevelUpSettings> noLevelUp = new List<SpawnAbility.LevelUpSettings>();
        /// <summary>
        /// Native numbers per staff id, captured once per Attack instance so that switching back to
        /// vanilla mode restores the values seen before any zeroing.
        /// </summary>
        static readonly Dictionary<string, Native> natives = new Dictionary<string, Native>();
        /// <summary>
        /// Creature prefab name to the staff id that spawns it, filled by Sowers and read to tell
        /// which staff raised a creature.
        /// </summary>
        static readonly Dictionary<string, string> vanillaThralls = new Dictionary<string, string>();
        /// <summary>
        /// Memo of AttackSummons per Attack; the weak table does not keep a discarded Attack alive.
        /// </summary>
        static readonly ConditionalWeakTable<Attack, object> summonsCache = new ConditionalWeakTable<Attack, object>();
        /// <summary>
        /// Seconds a queued cast stays eligible for sizing, claiming and reserve accounting.
        /// </summary>
        internal const float PendingWait = 10f;
        /// <summary>
        /// Casts waiting for their creatures, oldest first: Vanilla_Cast appends and prunes,
        /// Vanilla_Count sizes the newest unsized one, ClaimVanilla consumes them.
        /// </summary>
        internal static readonly List<Pending> pending = new List<Pending>();
        /// <summary>
        /// Text summary of the last sizing done by Vanilla_Count: native and extra counts, eitr,
        /// stamina and target type.
        /// </summary>
        internal static string LastCount;

        /// <summary>
        /// False until BindSummons has run, so before binding the mod's handling applies.
        /// </summary>
        public static bool VanillaSummons { get { return VanillaSummonsSetting != null && VanillaSummonsSetting.Value; } }

        public static void BindSummons(ConfigFile config, string section)
        {
            VanillaSummonsSetting = RuntimeSettings.Bind(config, section, "Vanilla summoning staves", false, new ConfigDescription(
                "On: the game's summoning staves (Dead Raiser, Trollstav, Spirit Caller, Staff of the Wild) work exactly as in vanilla - eitr and health per cast, a summon limit by the staff's quality, summons that stay. " +
                "Off: their summons hold eitr while they live, live for a while and wither, like the mod's summoning staves.\n" +
                "Включено: ванильные посохи призыва (Поднимающий мёртвых, Тролльстав, Зовущий духов, Посох дикой природы) работают как в ванили - эйтр и здоровье за каст, предел призванных по качеству посоха, призванные не уходят. " +
                "Выключено: призванные держат эйтр, пока живы, живут ограниченно и тают, как у посохов призыва мода."));
            // Re-applying at once switches staves that are already loaded, and AltAttacks is
            // refreshed after the staff numbers change.
            VanillaSummonsSetting.SettingChanged += (_, __) => { ApplyVanillaMode(ObjectDB.instance, ZNetScene.instance); AltAttacks.Refresh(); };
        }

        internal static VanillaCall VanillaOf(string id)
        {
            // Linear search over the entries; null for any item that is not a listed vanilla
            // staff, which callers use to skip other weapons.
            foreach (VanillaCall c in VanillaCalls) if (c.Id == id) return c;
            return null;
        }

        // Множитель силы призванного ванильным посохом или рождённого посохом мода
        internal static float VanillaPower(Character c, bool health)
        {
            // A null character gets a neutral 1. A creature known by prefab name uses its staff's
            // multiplier; otherwise its Sown record decides if it names a staff, and anything else
            // gets 1.
            if (c == null) return 1f;
            string staff;
            if (!vanillaThralls.TryGetValue(Utils.GetPrefabName(c.gameObject), out staff))
            {
                Sown sown = SownOf(c);
                return sown != null && !string.IsNullOrEmpty(sown.Staff) ? VanillaPowerOf(sown.Staff, health) : 1f;
            }
            return VanillaPowerOf(staff, health);
        }

        internal static float VanillaPowerOf(string staff, bool health)
        {
            // The key is summon.power-health.<staff> or summon.power-damage.<staff>; the floor of
            // 0.05 means a tunable of 0 or less still leaves 5 percent.
            return Mathf.Max(0.05f, Tunables.Of((health ? "summon.power-health." : "summon.power-damage.") + staff));
        }

        // Без ванильного режима посохи не берут эйтр и здоровье за каст и не держат свой лимит;
        // исходные числа запоминаются и возвращаются при включении
        internal static void ApplyVanillaMode(ObjectDB db, ZNetScene scene)
        {
            try
            {
                // ours is true when the mod handles summons; every write below takes the zero
                // value then and the stored native value otherwise.
                bool ours = !VanillaSummons;
                foreach (VanillaCall call in VanillaCalls)
                {
                    ItemDrop drop = Find(db, scene, call.Id)?.GetComponent<ItemDrop>();
                    if (drop == null) continue;
                    Attack attack = drop.m_itemData.m_shared.m_attack;
                    if (attack == null) continue;
                    Native native;
                    // Only an Attack object not seen before is captured, so the same object is
                    // never read again after this code has zeroed it.
                    if (!natives.TryGetValue(call.Id, out native) || native.Attack != attack)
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
                    // In mod mode no eitr or health is taken per cast; Vanilla_Gate and the
                    // reserve take their place.
                    attack.m_attackEitr = ours ? 0f : native.Eitr;
                    attack.m_attackHealthPercentage = ours ? 0f : native.HealthPct;
                    foreach (Sower sower in native.Spawners)
                    {
                        // Setting maxSpawned to 0 and turning off the level-based maximum drops
                        // the staff's own summon cap; level-up settings and skill copying are
                        // switched off too, and all four come back from the Sower in vanilla mode.
                        sower.A.m_maxSpawned = ours ? 0 : sower.Max;
                        sower.A.m_setMaxInstancesFromWeaponLevel = !ours && sower.FromLevel;
                        sower.A.m_levelUpSettings = ours ? noLevelUp : sower.LevelUp;
                        sower.A.m_copySkill = ours ? Skills.SkillType.None : sower.CopySkill;
                    }
                }
            }
            catch (Exception e) { Plugin.Log?.LogError("Vanilla summon staves: " + e); }
        }

        static void Sowers(GameObject go, string staff, Native n, int depth)
        {
            // Depth is capped at 3, so a chain of projectiles that spawns itself cannot recurse
            // without end. A projectile is followed only through its spawnOnHit; any other object
            // is searched for spawners, inactive children included.
            if (go == null || depth > 3) return;
            Projectile proj = go.GetComponent<Projectile>();
            if (proj != null)
            {
                Sowers(proj.m_spawnOnHit, staff, n, depth + 1);
                return;
            }
            foreach (SpawnAbility ability in go.GetComponentsInChildren<SpawnAbility>(true))
            {
                // Each spawner's native values are stored before ApplyVanillaMode overwrites them,
                // and a null level-up list is stored as the shared empty one.
                n.Spawners.Add(new Sower { A = ability, Max = ability.m_maxSpawned, FromLevel = ability.m_setMaxInstancesFromWeaponLevel, LevelUp = ability.m_levelUpSettings ?? noLevelUp, CopySkill = ability.m_copySkill });
                foreach (GameObject spawned in ability.m_spawnPrefab ?? new GameObject[0])
                {
                    if (spawned == null) continue;
                    // A spawned prefab with a Character counts as a summon: it is mapped to the
                    // staff, gets the staff's stage, and gets a MinionLife component once. Any
                    // other prefab is searched one level deeper.
                    if (spawned.GetComponent<Character>() != null)
                    {
                        vanillaThralls[spawned.name] = staff;
                        if (!thrallOfStaff.ContainsKey(staff)) thrallOfStaff[staff] = spawned.GetComponent<Character>();
                        VanillaCall call = VanillaOf(staff);
                        if (call != null) EnemyDifficulty.SetStage(spawned.name, call.Stage);
                        if (spawned.GetComponent<MinionLife>() == null) spawned.AddComponent<MinionLife>();
                    }
                    else Sowers(spawned, staff, n, depth + 1);
                }
            }
        }

        internal static bool AttackSummons(Attack a)
        {
            if (a == null) return false;
            object cached;
            // An Attack with no projectile or spawn objects is never cached, so its three nulls
            // are checked again on each call.
            if (summonsCache.TryGetValue(a, out cached)) return (bool)cached;
            bool summons = SpawnsCreature(a.m_attackProjectile, 0) || SpawnsCreature(a.m_spawnOnTrigger, 0) || SpawnsCreature(a.m_spawnOnHit, 0);
            if (a.m_attackProjectile != null || a.m_spawnOnTrigger != null || a.m_spawnOnHit != null)
            {
                // Add throws ArgumentException if the key is already present; that is swallowed
                // and the computed answer is still returned.
                try { summonsCache.Add(a, summons); }
                catch (ArgumentException) { }
            }
            return summons;
        }

        static bool SpawnsCreature(GameObject go, int depth)
        {
            // True as soon as any branch reaches a prefab with a Character; recursion stops past
            // depth 4.
            if (go == null || depth > 4) return false;
            if (go.GetComponent<Character>() != null) return true;
            Projectile proj = go.GetComponent<Projectile>();
            if (proj != null && SpawnsCreature(proj.m_spawnOnHit, depth + 1)) return true;
            foreach (SpawnAbility ability in go.GetComponentsInChildren<SpawnAbility>(true))
                foreach (GameObject spawned in ability.m_spawnPrefab ?? new GameObject[0])
                    if (SpawnsCreature(spawned, depth + 1)) return true;
            return false;
        }

        internal static string VanillaStaffOfThrall(string prefab)
        {
            string staff;
            return prefab != null && vanillaThralls.TryGetValue(prefab, out staff) ? staff : null;
        }

        internal static float PendingReserve()
        {
            float sum = 0f;
            foreach (Pending p in pending)
                if (p.Left > 0 && Time.time - p.Time < PendingWait) sum += p.Cost * p.Left;
            return sum;
        }

        internal static bool EitrForCall(Player p, float cost)
        {
            // On refusal MinionReserve.RefuseCall is told, and false cancels the cast in
            // Vanilla_Gate.
            if (MinionReserve.CanPay(p, cost, -1f, 1)) return true;
            MinionReserve.RefuseCall(p);
            return false;
        }

        // Призванный ванильным посохом берётся в учёт мода по ожидающему касту
        internal static void ClaimVanilla(Character c)
        {
            ZNetView view = c != null ? c.GetComponent<ZNetView>() : null;
            // Claims happen only in mod mode, only on the owner, and only once: a nonzero
            // pt_minion_born marks a creature already claimed.
            if (VanillaSummons || view == null || !view.IsValid() || !view.IsOwner()
                || view.GetZDO().GetLong("pt_minion_born", 0L) != 0L) return;
            string staff = VanillaStaffOfThrall(Utils.GetPrefabName(c.gameObject));
            if (staff == null) return;
            Player player = Player.m_localPlayer;
            if (player == null) return;
            Pending job = null;
            foreach (Pending p in pending)
                if (p.Staff == staff && Time.time - p.Time < PendingWait && (p.At - c.transform.position).sqrMagnitude < 3600f && (job == null || job.Left <= 0)) { job = p; if (p.Left > 0) break; }
            if (job == null) return;
            VanillaCall v = VanillaOf(staff);
            StatSet s = Progress.Current?.Stats;
            // Cost and life come from the current tree stats, and the cast's quality sets the
            // reserve; a quality below 1 is stored as 1.
            float cost = ReserveOf(BaseReserve(v.Id), s, job.Quality);
            float life = LifeOf(v.Life, s);
            ZDO zdo = view.GetZDO();
            // The born time is written first among the stamps; it is the value later calls test to
            // skip a claimed creature.
            zdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
            zdo.Set("pt_minion_life", life);
            zdo.Set("pt_minion_q", Mathf.Max(1, job.Quality));
            zdo.Set(ZDOVars.s_maxInstances, 0, false);
            zdo.Set(ZDOVars.s_randomSkillFactor, 1f);
            zdo.Set("pt_minion_keeper", player.GetPlayerID());
            zdo.Set("pt_minion_cost", cost);
            zdo.Set("pt_minion_life0", v.Life);
            // A stage is stored only when the cast's ascended stage is above the staff's base
            // stage.
            if (job.Stage > v.Stage) zdo.Set("pt.minion.stage", (int)job.Stage);
            zdo.Set("pt_tamer", player.GetPlayerID());
            EnemyDifficulty.Ensure(c);
            // Left never goes below zero, so a fallback match to a used-up cast changes no count.
            if (job.Left > 0) job.Left--;
            MinionReserve.Hold(zdo.m_uid, cost, life, false);
            RadiusJewels.TrimThrone(player);
        }

        internal static MinionSheet SheetOf(ItemDrop.ItemData item, StatSet s)
        {
            string staff = item?.m_dropPrefab?.name;
            if (staff == null) return null;
            // Returns null when the item has no drop prefab, or when it is a vanilla staff while
            // vanilla mode is on; TooltipLines then adds nothing.
            int q = Mathf.Max(1, item.m_quality);
            float health, damage, life;
            float reserve;
            EnemyDifficulty.Stage stage;
            Call mine = CallOf(staff);
            if (mine != null)
            {
                // Health rises by ThrallQualityStep for each quality level above 1.
                health = mine.Health * (1f + ThrallQualityStep * (q - 1));
                damage = mine.Blunt + mine.Slash;
                life = mine.Life;
                reserve = BaseReserve(mine.Id);
                stage = mine.Stage;
            }
            else
            {
                VanillaCall v = VanillaOf(staff);
                if (v == null || VanillaSummons) return null;
                Character t;
                thrallOfStaff.TryGetValue(staff, out t);
                // A vanilla staff takes its registered creature's base health and best weapon
                // damage, each scaled by the staff's power tunable; with no creature registered,
                // both are 0.
                health = (t != null ? t.m_health : 0f) * VanillaPowerOf(staff, true) * (1f + ThrallQualityStep * (q - 1));
                damage = WeaponDamage(t) * VanillaPowerOf(staff, false);
                life = v.Life;
                reserve = BaseReserve(v.Id);
                stage = v.Stage;
            }
            // The item's ascension may raise the stage, and the stage factor multiplies both
            // health and damage.
            stage = ItemAscension.MinionStage(item, stage);
            float stageMul = EnemyDifficulty.MinionStageFactor(stage);
            health *= stageMul;
            damage *= stageMul;

            // Skeleton bonuses apply to every mod staff and, among vanilla staves, only to
            // StaffSkeleton.
            bool self = mine != null || staff == "StaffSkeleton";
            float mult = self ? CreatureBonuses.SkeletonDamage(s) : 1f;
            float hmul = self ? CreatureBonuses.SkeletonHealth(s) : 1f;
            float flat = s?.Flat(Stat.MinionDamagePct) ?? 0f;
            // Full damage adds the flat bonus first, then the percentage, clamped at no less than
            // zero, then the skeleton factor. For example, 50 base, 10 flat, pct 0.2 and factor 1
            // give (50 + 10) × 1.2 = 72.
            float pct = (s?.Get(Stat.MinionDamagePct) ?? 0f) + CreatureBonuses.MinionDamageIncrease(s);
            return new MinionSheet
            {
                Health = health,
                HealthFull = health * CreatureBonuses.MinionHealthFactor(s) * hmul,
                Damage = damage,
                DamageFull = (damage + flat) * Mathf.Max(0f, 1f + pct) * mult,
                Life = life,
                LifeFull = LifeOf(life, s),
                Endless = Deathless(s),
                Reserve = ReserveOf(reserve, null, q),       // база по качеству посоха
                ReserveFull = ReserveOf(reserve, s, q),      // с бонусами дерева
            };
        }

        static float WeaponDamage(Character t)
        {
            // Highest total of all eight damage types over the creature's default items and random
            // weapons; a creature that is not a Humanoid, or has no items, gives 0.
            float best = 0f;
            void Look(GameObject[] list)
            {
                if (list == null) return;
                foreach (GameObject go in list)
                {
                    var d = go != null ? go.GetComponent<ItemDrop>()?.m_itemData?.m_shared : null;
                    if (d == null) continue;
                    var hit = d.m_damages;
                    best = Mathf.Max(best, hit.m_blunt + hit.m_slash + hit.m_pierce + hit.m_fire + hit.m_frost + hit.m_lightning + hit.m_poison + hit.m_spirit);
                }
            }
            Humanoid h = t as Humanoid;
            // The cast to object makes this a plain reference test rather than Unity's overloaded
            // null check.
            if ((object)h == null) return best;
            Look(h.m_defaultItems);
            Look(h.m_randomWeapon);
            return best;
        }

        public static List<string> TooltipLines(ItemDrop.ItemData item)
        {
            var lines = new List<string>();
            MinionSheet sheet = SheetOf(item, Progress.Current?.Stats);
            // An empty list comes back when SheetOf has no sheet.
            if (sheet == null) return lines;
            // When the reserve is paid from health, the eitr figure is converted by
            // MinionReserve.InPool before it is shown.
            lines.Add(MinionReserve.InHealth
                ? string.Format(L.Id("ui.summon.reserve-health", "Holds {0} health per minion while it lives"), Num(MinionReserve.InPool(sheet.ReserveFull)))
                : string.Format(L.Id("ui.summon.reserve", "Holds {0} eitr per minion while it lives"), Num(sheet.ReserveFull)));
            // An endless minion shows no lifetime, and Endless comes from Deathless on the tree
            // stats.
            lines.Add(sheet.Endless
                ? string.Format(L.Id("ui.summon.thrall-endless", "Minion: {0} health, {1} damage, never withers"), Num(sheet.HealthFull), Num(sheet.DamageFull))
                : string.Format(L.Id("ui.summon.thrall", "Minion: {0} health, {1} damage, lives {2} s"), Num(sheet.HealthFull), Num(sheet.DamageFull), Num(sheet.LifeFull)));
            lines.Add(L.Id("ui.summon.sacrifice", "Alternative cast - Sacrifice: sacrifices your minion under the crosshair, or the one with the least health"));
            return lines;
        }

        static string Num(float v)
        {
            // Values within 0.05 of a whole number print as integers, others with at most one
            // decimal in invariant culture: 12.03 gives 12, and 12.46 gives 12.5.
            return Mathf.Abs(v - Mathf.Round(v)) < 0.05f ? Mathf.Round(v).ToString("0") : v.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture);
        }

        internal sealed class VanillaCall
        {
            public string Id;
            public bool Elite;
            public float Life;
            public EnemyDifficulty.Stage Stage;
        }

        /// <summary>
        /// Native numbers of one staff's Attack and of every SpawnAbility found behind it, kept so
        /// vanilla mode can be restored.
        /// </summary>
        private sealed class Native
        {
            public Attack Attack;
            public float Eitr;
            public float HealthPct;
            public readonly List<Sower> Spawners = new List<Sower>();
        }

        /// <summary>
        /// One spawner with its native cap, level-based maximum, level-up list and copied skill.
        /// </summary>
        private sealed class Sower
        {
            public SpawnAbility A;
            public int Max;
            public bool FromLevel;
            public List<SpawnAbility.LevelUpSettings> LevelUp;
            public Skills.SkillType CopySkill;
        }

        /// <summary>
        /// One cast waiting for creatures. Left stays 1 until Vanilla_Count sizes the cast, Sized
        /// keeps a second Setup from sizing it again, and Cost is the reserve per creature.
        /// </summary>
        internal sealed class Pending
        {
            public string Staff;
            public int Quality;
            public float Time;
            public float Stamina;
            public float Cost;
            public Vector3 At;
            public bool Sized;
            public int Left = 1;
            public EnemyDifficulty.Stage Stage = EnemyDifficulty.Stage.None;
        }

        /// <summary>
        /// Tooltip figures for one staff, each stat given as a base and as a Full value with the
        /// tree's bonuses.
        /// </summary>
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

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class Vanilla_DB
        {
            /// <summary>
            /// Low priority runs this after other Awake postfixes; both Awake patches call
            /// ApplyVanillaMode with whichever instance exists, and captures already made for an
            /// Attack are reused.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(ObjectDB __instance) { ApplyVanillaMode(__instance, ZNetScene.instance); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class Vanilla_Scene
        {
            [HarmonyPriority(Priority.Low)]
            static void Postfix(ZNetScene __instance) { ApplyVanillaMode(ObjectDB.instance, __instance); }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        static class Vanilla_Gate
        {
            /// <summary>
            /// High priority puts the reserve check ahead of other prefixes.
            /// </summary>
            [HarmonyPriority(Priority.High)]
            static bool Prefix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon)
            {
                // Returning false stops Attack.Start and cancels the cast when the reserve cannot
                // cover it. Vanilla mode, other characters, other weapons and sacrifice casts pass
                // through.
                if (VanillaSummons || character == null || character != Player.m_localPlayer || weapon?.m_dropPrefab == null) return true;
                VanillaCall call = VanillaOf(weapon.m_dropPrefab.name);
                if (call == null || MinionSacrifice.Is(__instance)) return true;
                return EitrForCall((Player)character, ReserveOf(BaseReserve(call.Id), Progress.Current?.Stats, weapon.m_quality));
            }
        }

        // Каст ванильным посохом ждёт своих призванных
        [HarmonyPatch(typeof(Attack), "OnAttackTrigger")]
        static class Vanilla_Cast
        {
            static void Prefix(Attack __instance)
            {
                if (VanillaSummons || __instance.m_character == null || __instance.m_character != Player.m_localPlayer) return;
                string staff = __instance.m_weapon?.m_dropPrefab?.name;
                if (VanillaOf(staff) == null || MinionSacrifice.Is(__instance)) return;
                // Stale entries are pruned before each new one, so the list holds only casts made
                // within PendingWait.
                pending.RemoveAll(x => Time.time - x.Time > PendingWait);
                int quality = Mathf.Max(1, __instance.m_weapon.m_quality);
                pending.Add(new Pending
                {
                    Staff = staff,
                    Quality = quality,
                    Time = Time.time,
                    At = __instance.m_character.transform.position,
                    Stamina = CastStamina(__instance),
                    Cost = ReserveOf(BaseReserve(staff), Progress.Current?.Stats, quality),
                    Stage = ItemAscension.MinionStage(__instance.m_weapon, VanillaOf(staff).Stage),
                });
                MinionReserve.Refresh();
            }
        }

        // Число призванных за каст: ванильное, плюс добавочные от дерева, сколько хватит эйтра и выносливости
        [HarmonyPatch(typeof(SpawnAbility), "Setup")]
        static class Vanilla_Count
        {
            static void Prefix(SpawnAbility __instance, Character owner, ItemDrop.ItemData item)
            {
                if (owner == null || owner != Player.m_localPlayer || item?.m_dropPrefab == null) return;
                VanillaCall call = VanillaOf(item.m_dropPrefab.name);
                if (call == null) return;
                if (VanillaSummons)
                {
                    // In vanilla mode only the throne case changes anything: a skeleton staff then
                    // raises exactly one creature and is capped at one.
                    if (call.Id == "StaffSkeleton" && RadiusJewels.ThroneOn(Progress.Current?.Stats))
                    {
                        __instance.m_minToSpawn = __instance.m_maxToSpawn = 1;
                        __instance.m_maxSpawned = 1;
                        __instance.m_setMaxInstancesFromWeaponLevel = false;
                    }
                    return;
                }
                bool creatures = false;
                foreach (GameObject spawned in __instance.m_spawnPrefab ?? new GameObject[0])
                    if (spawned != null && spawned.GetComponent<Character>() != null) creatures = true;
                // Spawners that produce no Character are left as they are.
                if (!creatures) return;
                Pending job = null;
                // Searching backward takes the newest unsized cast of this staff; marking it Sized
                // means a second spawner of the same cast finds none.
                for (int i = pending.Count - 1; i >= 0; i--)
                {
                    if (pending[i].Staff == call.Id && !pending[i].Sized && Time.time - pending[i].Time < PendingWait)
                    {
                        job = pending[i];
                        break;
                    }
                }
                if (job == null) return;
                job.Sized = true;
                Player player = (Player)owner;
                StatSet s = Progress.Current?.Stats;
                // Unity's integer Random.Range excludes the maximum, so min 1 and max 3 roll 1 or
                // 2; the roll is then fixed by setting both bounds to it.
                int count = __instance.m_maxToSpawn > __instance.m_minToSpawn ? UnityEngine.Random.Range(__instance.m_minToSpawn, __instance.m_maxToSpawn) : __instance.m_minToSpawn;
                bool throne = call.Id == "StaffSkeleton" && RadiusJewels.ThroneOn(s);
                if (throne) count = 1;
                __instance.m_minToSpawn = __instance.m_maxToSpawn = count;
                // Left becomes the native count, at least 1, before any extras are added.
                job.Left = Mathf.Max(1, count);
                MinionReserve.Refresh();
                // Extras are PerCast minus one, capped by how many more costs the current eitr
                // covers (0.01 absorbs rounding) and by stamina per cast; only the stamina is
                // spent here. For example, PerCast 3 gives 2, eitr 50 at cost 20 allows 2, and
                // stamina 30 at 20 allows 1, so one extra is raised for 20 stamina.
                int extra = throne ? 0 : PerCast(s) - 1;
                if (extra <= 0) return;
                if (job.Cost > 0f) extra = Mathf.Min(extra, Mathf.FloorToInt((player.GetEitr() + 0.01f) / job.Cost));
                if (job.Stamina > 0f) extra = Mathf.Min(extra, Mathf.FloorToInt(player.GetStamina() / job.Stamina + 0.0001f));
                if (extra <= 0) return;
                if (job.Stamina > 0f) player.UseStamina(job.Stamina * extra);
                // Count and Left both include the extras, so the reserve and ClaimVanilla expect
                // every creature of the cast.
                __instance.m_minToSpawn = __instance.m_maxToSpawn = count + extra;
                job.Left = count + extra;
                MinionReserve.Refresh();
                LastCount = $"native {count}, extra {extra}, eitr {player.GetEitr():0}, stamina {player.GetStamina():0}/{job.Stamina:0}, target {__instance.m_targetType}";
            }
        }
    }
}
