using System;
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The Blight Mist - a corruption zone. Creatures inside turn into mist
    /// kin and spawn denser; killing them fills a purity bar until the Mist
    /// Mother can be summoned at the altar. Slaying her cleanses the zone;
    /// left alone, the mist gives ground and fades, and everything it
    /// changed is put back.
    /// </summary>
    public static class BlightMist
    {
        // ZDO keys are server-owned, replicated everywhere - not the player
        // save, so monolith indices never have to line up between machines.
        public static readonly int UidKey = "pt_blight_uid".GetStableHashCode();     // which mist a record or altar belongs to
        public static readonly int LevelKey = "pt_blight_level".GetStableHashCode();
        public static readonly int AltarKey = "pt_blight_altar".GetStableHashCode(); // where the zone's altar stands
        public static readonly int BornKey = "pt_blight_born".GetStableHashCode();   // network time the mist was born
        public static readonly int CollapseKey = "pt_blight_collapse".GetStableHashCode(); // how far it has given ground
        public static readonly int FillKey = "pt_blight_fill".GetStableHashCode();   // purity points - a rare soul fills more
        public static readonly int NeedKey = "pt_blight_need".GetStableHashCode();   // population the need is scaled by
        public static readonly int StateKey = "pt_blight_state".GetStableHashCode(); // running/ready/summoned/closed
        public static readonly int BiomeKey = "pt_blight_biome".GetStableHashCode(); // the biome the corruption took
        /// <summary>Set on every creature the mist converts, and on halves
        /// carried over from them.</summary>
        public static readonly int MobKey = "pt_blight".GetStableHashCode();
        /// <summary>The mist a converted creature, monolith or vein
        /// belongs to.</summary>
        public static readonly int ZoneKey = "pt_blight_zone".GetStableHashCode();
        /// <summary>The uid of the mist a creature's record names; "" for none.</summary>
        public static string PactZone(ZDO zdo) => zdo != null ? zdo.GetString(ZoneKey, "") : "";
        /// <summary>Marks a mist's warden, whose death cleanses it.</summary>
        public static readonly int WardenKey = "pt_blight_warden".GetStableHashCode();
        // What a monolith or vein was before the mist claimed it, stored one
        // above its value, so closing can put it back exactly as it was.
        public static readonly int PrevKey = "pt_blight_prev".GetStableHashCode();
        // Health and damage ratios a blighted creature carries against the
        // anchor kin.
        public static readonly int HpRatioKey = "pt_blight_hp".GetStableHashCode();
        public static readonly int DmgRatioKey = "pt_blight_dmg".GetStableHashCode();
        public static readonly int OwnKey = "pt_blight_own".GetStableHashCode();     // created by the mist - removed on close
        /// <summary>Next boss level a blighted creature's ratios were fitted
        /// for - lets a level-up re-fit them instead of keeping the old ones.</summary>
        private static readonly int ProgressKey = "pt_blight_progress_level".GetStableHashCode();

        // Health and damage ratios per pair of kin, measured once.
        private static readonly Dictionary<string, (float hp, float dmg)> ratios = [];

        public const float BaseRadius = 225f;
        // Need grows with the mist's area: Density units per MonolithArea
        // square metres.
        private const float MonolithArea = 1809.5574f;
        private const float PerMonolithArea = 6.25f;
        /// <summary>Corrupted creatures are tougher but not many times
        /// stronger - tiered species already scale with their biome.</summary>
        public const float HealthMult = 1.3f;
        public const float DamageMult = 1.1f;
        public const float WardenHealth = 12f;
        public const float WardenDamage = 2.5f;
        public const Heightmap.Biome Roster = Heightmap.Biome.Mistlands;
        public const double HoldDays = 3.0, CollapseDays = 0.5;
        public const int Running = 0, Ready = 1, Summoned = 2, Closed = 3;
        public const float FillShare = 0.195f;
        public const int SpreadNotice = 0, WardenNotice = 1, CleansedNotice = 2, FadedNotice = 3;
        private const int VeinTarget = 10;

        public static float AreaScale(int level) => 1f + Mathf.Max(0, level - 1) / 150f;
        public static float Density(int level)
            => PerMonolithArea * (1f + Mathf.Max(0, level - 1) / 300f);
        // Radius grows with the square root of the area scale.
        public static float RadiusFor(int level) => BaseRadius * Mathf.Sqrt(AreaScale(level));
        public static int NeedFor(float area, int level)
            => Mathf.Max(VeinTarget, Mathf.RoundToInt(area / MonolithArea * Density(level)));

        public static double DayLength
        {
            get => EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1800d;
        }

        internal const string TickSpecies = "Tick";

        // The hover name a converted creature shows. The prefab underneath
        // never changes - only the name.
        private static string HeraldName(Character c)
        {
            switch (RunicBiomeKin.Species(c.gameObject))
            {
                case "SeekerBrute":
                    return L.Id("blight.creature.brute", "Blight Herald Brute");
                case TickSpecies:
                    return L.Id("blight.creature.tick", "Blight Leech");
                case "SeekerBrood":
                    return L.Id("blight.creature.brood", "Blight Herald Spawn");
                case "Gjall":
                    return L.Id("blight.creature.gjall", "Bloated Herald");
                default:
                    return L.Id("blight.creature.herald", "Blight Herald");
            }
        }

        public static bool IsBlighted(Character c)
        {
            var nv = c != null ? c.m_nview : null;
            return nv != null && nv.IsValid() && nv.GetZDO().GetBool(MobKey);
        }

        // Health or damage multiplier a blighted creature carries; a warden
        // carries its own on top.
        public static float Factor(Character c, bool hp)
        {
            var nv = c != null ? c.m_nview : null;
            if (nv == null || !nv.IsValid()) return 1f;
            var zdo = nv.GetZDO();
            if (!zdo.GetBool(MobKey)) return 1f;
            bool warden = zdo.GetBool(WardenKey);
            if (!hp) return DamageMult * zdo.GetFloat(DmgRatioKey, 1f)
                       * (warden ? WardenDamage : 1f);
            return HealthMult * zdo.GetFloat(HpRatioKey, 1f) * (warden ? WardenHealth : 1f);
        }

        // The network clock all machines agree on.
        public static double Now => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;

        /// <summary>How far a mist has given ground - its radius share.</summary>
        public static float ScaleOf(float collapse) => Mathf.Sqrt(Mathf.Max(0.03f, 1f - Mathf.Clamp01(collapse)));

        private static float nextConvert, nextSpawn;

        /// <summary>Purity a converted creature yields - normal 1, magic 5,
        /// rare and above 15. Rarity, never level.</summary>
        public static int FillPoints(Character c)
        {
            var r = CreatureRarity.Of(c);
            return r >= ItemRarity.Rare ? 15
                : r == ItemRarity.Magic ? 5
                : 1;
        }

        /// <summary>Purity the mist asks for scales with how many are here -
        /// more players, more work to keep corrupted land.</summary>
        public static int FillNeed(int population)
        {
            float p = Mathf.Clamp01(RarityRoll.Chance()), expected = (1f - p) + (p - p * p) * 5f
                                                                           + p * p * 15f;
            return Mathf.Max(1, Mathf.CeilToInt(
                FillShare * Mathf.Max(1, population) * expected));
        }
        public static int NeedNow(int need, float collapse)
            => Mathf.Max(1, Mathf.CeilToInt(need * (1f - Mathf.Clamp01(collapse))));

        /// <summary>Seconds until this mist closes on its own, for the
        /// bar - the hold, then the shrink.</summary>
        public static float UntilGone(long born, float collapse)
            => born > 0 ? UntilCollapse(born) + (1f - Mathf.Clamp01(collapse))
                                                    * (float)(CollapseDays * DayLength)
                :0f;

        /// <summary>Seconds as clock time - h:mm:ss.</summary>
        public static string Clock(float seconds)
        {
            int s = Mathf.CeilToInt(seconds);
            return s / 3600 + ":" + (s / 60 % 60).ToString("00")
                 + ":" + (s % 60).ToString("00");
        }

        /// <summary>Seconds until this mist starts to close - HoldDays after
        /// it was born.</summary>
        public static float UntilCollapse(long born)
            => born > 0 ? Mathf.Max(0f, (float)(born + HoldDays * DayLength - (Now))) : 0f;

        /// <summary>Anything not tagged as a foe stands on the players'
        /// side - never converted, never counted.</summary>
        public static bool PlayerSide(Character c)
            => c != null && !CreatureTags.Has(c, CreatureTags.Mark.Foe);

        private static void ConvertTick()
        {
            if (Time.time < nextConvert || CorruptZones.Live.Count == 0
                || ZNetScene.instance == null) return;
            nextConvert = Time.time + 2f;
            var all = Character.GetAllCharacters();
            if (all == null) return;
            for (int i = all.Count - 1; i >= 0; i--)
            {
                var c = all[i];
                if (c == null || c.IsDead() || c.IsBoss() || PlayerSide(c)) continue;
                var nv = c.m_nview;
                if (nv == null || !nv.IsValid() || !nv.IsOwner()) continue;
                if (nv.GetZDO().GetBool(MobKey)) continue; // already done its work
                var zone = CorruptZones.At(c.transform.position);
                if (zone == null || zone.State >= Closed
                    || zone.State == Ready || zone.Uid == "") continue;
                try { Convert(c, zone); }
                catch (Exception e) { LogOnce.Say("blight-convert", "[Blight] convert: " + e.Message, true); }
            }
        }

        private static void Convert(Character c, CorruptZone zone)
        {
            // Creatures bound to a monolith keep their body and are only marked.
            if (!string.IsNullOrEmpty(c.m_nview.GetZDO().GetString("pt_mono_at", ""))) { Mark(c, zone.Uid, false); return; }
            var prefab = Utils.GetPrefabName(c.gameObject);
            if (prefab == "PT_BlightHare") { Mark(c, zone.Uid, false); return; }
            // Wild hares become blight hares, monsters become mist kin;
            // anything else without a monster brain is removed.
            GameObject rep = prefab == "Hare" ? BlightHare.Prefab()
                : c.GetComponent<MonsterAI>() != null ? MistKin(RunicBiomeKin.Slot.Common, UnityEngine.Random.value)
                : null;
            if (rep == null)
            {
                if (c.GetComponent<MonsterAI>() == null) ZNetScene.instance.Destroy(c.gameObject);
                return;
            }
            if (Spawn(rep, c.transform.position, c.transform.rotation, zone.Uid, false,
                      c.GetLevel()) == null) return;
            ZNetScene.instance.Destroy(c.gameObject);
        }


        /// <summary>Create one blighted creature - the converter, the spawner
        /// and the warden all go the same road.</summary>
        public static GameObject Spawn(GameObject prefab, Vector3 at, Quaternion rot,
                                       string uid, bool warden, int level = 1)
        {
            var go = UnityEngine.Object.Instantiate(prefab, at, rot);
            RunicBiomeKin.Reroll(go);
            var c = go.GetComponent<Character>();
            if (c == null) { UnityEngine.Object.Destroy(go); return null; }
            if (level > 1) c.SetLevel(level);
            Mark(c, uid, warden);
            return go;
        }

        /// <summary>Mark a creature as mist kin without a zone, keeping its
        /// own body.</summary>
        public static void MarkMist(Character c, Vector3 at)
        {
            if (c != null && c.m_nview != null && c.m_nview.IsValid())
                Mark(c, "", false);
        }

        private static Heightmap.Biome Biome(Vector3 at)
            => WorldGenerator.instance == null ? Heightmap.Biome.Meadows
                : WorldGenerator.instance.GetBiome(at);

        private static void Mark(Character c, string uid, bool warden)
        {
            var top = RunicKin.AnchorFor(CreatureLevels.NextBossBiome());
            var zdo = c.m_nview.GetZDO();
            zdo.Set(ProgressKey, CreatureLevels.NextBossLevel());
            zdo.Set(MobKey, true);
            zdo.Set(ZoneKey, uid ?? "");
            if (warden) zdo.Set(WardenKey, true);
            if (top != null)
            {
                Equalize(RunicBiomeKin.Species(c.gameObject), top,
                         out float hp, out float dmg);
                zdo.Set(HpRatioKey, hp);
                zdo.Set(DmgRatioKey, dmg);
            }
            c.m_faction = Character.Faction.MistlandsMonsters;
            bool full = c.GetHealth() >= c.GetMaxHealth() - 0.5f;
            EnemyDifficulty.Ensure(c); // one bookkeeping path for blight and difficulty
            if (full || c.GetHealth() > c.GetMaxHealth()) c.SetHealth(c.GetMaxHealth());
        }

        // Re-fits a blighted creature's ratios once the world's next boss
        // level has moved on, keeping its share of health.
        internal static void RefreshProgress(Character c)
        {
            if (!IsBlighted(c) || !c.m_nview.IsOwner()) return;
            var zdo = c.m_nview.GetZDO();
            int level = CreatureLevels.NextBossLevel();
            int have = zdo.GetInt(ProgressKey, 0);
            if (have == level) return;
            float ratio = c.GetMaxHealth() > 0f ? Mathf.Clamp01(c.GetHealth() / c.GetMaxHealth()) : 1f;
            Equalize(RunicBiomeKin.Species(c.gameObject),
                     RunicKin.AnchorFor(CreatureLevels.NextBossBiome()), out float hp, out float dmg);
            zdo.Set(HpRatioKey, hp);
            zdo.Set(DmgRatioKey, dmg);
            zdo.Set(ProgressKey, level);
            EnemyDifficulty.Ensure(c);
            if (zdo.GetBool(WardenKey)) FitWarden(c, CreatureLevels.NextBossBiome());
            c.SetHealth(c.GetMaxHealth() * ratio);
        }

        /// <summary>Health and damage of the anchor kin against this kin,
        /// from their prefabs and difficulty stages. hp/dmg stay at 1 when
        /// either prefab is missing. Cached per pair of kin.</summary>
        private static void Equalize(string self, string anchor,
                                     out float hp, out float dmg)
        {
            hp = dmg = 1f;
            string key = self + ">" + anchor;
            if (ratios.TryGetValue(key, out var known)) { hp = known.hp; dmg = known.dmg; return; }
            var theirs = ZNetScene.instance?.GetPrefab(anchor);
            var mine = ZNetScene.instance?.GetPrefab(self);
            var theirChar = theirs != null ? theirs.GetComponent<Character>() : null;
            var myChar = mine != null ? mine.GetComponent<Character>() : null;
            if (theirChar != null && myChar != null)
            {
                float theirHp = theirChar.m_health * EnemyDifficulty.CreatureHealthFactor(anchor,
                                    EnemyDifficulty.StageFactor(EnemyDifficulty.Classify(anchor), true)),
                      myHp = myChar.m_health * EnemyDifficulty.CreatureHealthFactor(self,
                                    EnemyDifficulty.StageFactor(EnemyDifficulty.Classify(self), true));
                float theirDmg = BaseDamage(theirs) * EnemyDifficulty.StageFactor(EnemyDifficulty.Classify(anchor), false),
                      myDmg = BaseDamage(mine) * EnemyDifficulty.StageFactor(EnemyDifficulty.Classify(self), false);
                if (theirHp > 0f && myHp > 0f) hp = Mathf.Clamp(theirHp / myHp, 0.02f, 50f);
                if (theirDmg > 0f && myDmg > 0f)
                    dmg = Mathf.Clamp(theirDmg / myDmg, 0.02f, 50f);
            }
            ratios[key] = (hp, dmg);
            Plugin.Log?.LogInfo($"[Blight] {self} as {anchor}: "
                + $"health x{hp:0.###}, damage x{dmg:0.###}");
        }

        // Base health of a kin's prefab times its difficulty stage.
        public static float AnchorHealth(string anchor)
        {
            var prefab = ZNetScene.instance?.GetPrefab(anchor);
            var cc = prefab != null ? prefab.GetComponent<Character>() : null;
            return cc == null ? 0f : cc.m_health * EnemyDifficulty.StagePartOf(anchor, true);
        }

        /// <summary>Keep a warden's health at the anchor kin's health for
        /// the given biome, times its warden, level and star multipliers.</summary>
        public static void FitWarden(Character c, Heightmap.Biome top)
        {
            if (c == null || c.m_nview == null || !c.m_nview.IsValid()) return;
            float target = AnchorHealth(RunicKin.AnchorFor(top)) * HealthMult
                         * WardenHealth * Mathf.Max(1, c.GetLevel())
                         * BossStars.HealthFactor(c);
            float have = c.GetMaxHealth();
            if (target <= 0f || have <= 0f || Mathf.Abs(have / target - 1f) < 0.03f) return;
            var zdo = c.m_nview.GetZDO();
            zdo.Set(HpRatioKey, zdo.GetFloat(HpRatioKey, 1f) * target / have);
            EnemyDifficulty.Ensure(c);
            c.SetHealth(c.GetMaxHealth());
            Plugin.Log?.LogInfo($"[Blight] warden health {have:0} -> "
                + $"{c.GetMaxHealth():0} (aim {target:0})");
        }

        /// <summary>Average hit of everything a prefab carries - the same
        /// road the difficulty re-loot rolls.</summary>
        internal static float BaseDamage(GameObject prefab)
        {
            var h = prefab != null ? prefab.GetComponent<Humanoid>() : null;
            if (h == null) return 0f;
            float sum = 0f; int n = 0;
            foreach (var arr in new[] { h.m_defaultItems, h.m_randomWeapon })
                if (arr != null)
                    foreach (var go in arr)
                    {
                        var item = go != null ? go.GetComponent<ItemDrop>() : null;
                        if (item == null) continue;
                        float d = item.m_itemData.m_shared.m_damages.GetTotalDamage();
                        if (d <= 0f) continue;
                        sum += d; n++;
                    }
            return n > 0 ? sum / n : 0f;
        }

        /// <summary>How many natural enemies the world's spawn lists allow at
        /// once for this biome, time of day and weather - at least three.</summary>
        private static int NaturalCap(Vector3 at)
        {
            var zs = ZoneSystem.instance;
            var sys = zs != null && zs.m_zoneCtrlPrefab != null
                ? zs.m_zoneCtrlPrefab.GetComponent<SpawnSystem>() : null;
            if (sys == null || sys.m_spawnLists == null || WorldGenerator.instance == null)
                return 6;
            var biome = WorldGenerator.instance.GetBiome(at);
            bool night = EnvMan.IsNight();
            string env = EnvMan.instance != null
                ? EnvMan.instance.GetCurrentEnvironment()?.m_name : null;
            int cap = 0;
            foreach (var list in sys.m_spawnLists)
                if (list?.m_spawners != null)
                    foreach (var s in list.m_spawners)
                        if (s != null && s.m_enabled && s.m_prefab != null
                            && (s.m_biome & biome) != 0 && s.m_maxSpawned > 0
                            && (night ? s.m_spawnAtNight : s.m_spawnAtDay)
                            && (string.IsNullOrEmpty(s.m_requiredGlobalKey)
                                || zs.GetGlobalKey(s.m_requiredGlobalKey))
                            && (s.m_requiredEnvironments == null
                                || s.m_requiredEnvironments.Count <= 0
                                || (env != null && s.m_requiredEnvironments.Contains(env))))
                {
                    var ch = s.m_prefab.GetComponent<Character>();
                    if (ch == null || ch.m_boss || ch.m_faction == Character.Faction.AnimalsVeg
                        || ch.m_faction == Character.Faction.Dverger
                        || ch.m_faction == Character.Faction.Players
                        || ch.m_faction == Character.Faction.PlayerSpawned) continue;
                    SpawnDensity.Apply(s);
                    cap += s.m_maxSpawned;
                }
            return Mathf.Max(3, cap);
        }

        /// <summary>Most blighted creatures the mist keeps around a player.</summary>
        private const int MaxNear = 23;
        private const float MoreThanWorld = 1.625f;
        private static void PopulateTick()
        {
            var me = Player.m_localPlayer;
            if (me == null || me.IsDead() || me.InInterior() || Time.time < nextSpawn) return;
            var zone = CorruptZones.At(me.transform.position);
            if (zone == null || zone.State >= Ready || zone.Uid == "") { nextSpawn = Time.time + 2f; return; }
            nextSpawn = Time.time + 2.5f;
            // The mist holds more than the world would: the natural cap
            // lifted, within MaxNear.
            int cap = Mathf.Min(MaxNear, Mathf.CeilToInt(NaturalCap(me.transform.position) * MoreThanWorld));
            int count = 0;
            foreach (var c in Character.GetAllCharacters())
                if (c != null && !c.IsDead() && IsBlighted(c) && !c.InInterior()
                    && c.m_nview != null && c.m_nview.IsValid()
                    && c.m_nview.GetZDO().GetString(ZoneKey, "") == zone.Uid) count++;
            if (count >= cap) return;
            for (int n = 0; n < 12; n++)
            {
                var ring = UnityEngine.Random.insideUnitCircle.normalized * UnityEngine.Random.Range(24f, 44f);
                var spot = me.transform.position + new Vector3(ring.x, 0f, ring.y);
                if (zone.Shape.Depth(spot) < 3f || WorldGenerator.instance == null) continue;
                if (WorldGenerator.instance.GetHeight(spot.x, spot.z)
                    < (ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f) + 0.5f) continue;
                if (ZoneSystem.instance == null
                    || !ZoneSystem.instance.GetSolidHeight(spot, out float dry)) continue;
                spot.y = dry + 0.2f;
                // About one spawn in seven is a hare; the rest are mist kin
                // of a rolled rank.
                float roll = UnityEngine.Random.value;
                var slot = roll < 0.6f ? RunicBiomeKin.Slot.Common
                         : roll < 0.8f ? RunicBiomeKin.Slot.Rested : RunicBiomeKin.Slot.Ascended;
                var prefab = roll > 0.86f ? BlightHare.Prefab() : MistKin(slot, UnityEngine.Random.value);
                if (prefab == null) return; // nothing blighted to spawn from
                Vector3 face = me.transform.position - spot;
                face.y = 0f;
                Spawn(prefab, spot,
                      face.sqrMagnitude > 0.01f ? Quaternion.LookRotation(face)
                                                : Quaternion.identity,
                      zone.Uid, false);
                return;
            }
        }

        internal static float TickShare =>
            Mathf.Clamp01(Tunables.Of("blight.tick-share"));

        /// <summary>One mist kin of the given rank. A tick is kept only for
        /// the configured tick share of rolls; otherwise the first common
        /// kin that is no tick stands in.</summary>
        internal static GameObject MistKin(RunicBiomeKin.Slot slot, float keep)
        {
            var first = RunicBiomeKin.For(Roster, slot, (uint)UnityEngine.Random.Range(0, 997));
            if (first == null || RunicBiomeKin.Species(first) != TickSpecies
                || keep < TickShare) return first;
            for (uint n = 0; n < 6; n++) {
                var open = RunicBiomeKin.For(Roster, RunicBiomeKin.Slot.Common, n);
                if (open != null && RunicBiomeKin.Species(open) != TickSpecies) return open;
            }
            return first;
        }

        /// <summary>Pass a blighted parent's mist marks and ratios on to a
        /// creature split off from it.</summary>
        public static void CarryToHalf(Character parent, Character half)
        {
            if (!IsBlighted(parent) || half == null || half.m_nview == null
                || !half.m_nview.IsValid()) return;
            var pz = parent.m_nview.GetZDO();
            var hz = half.m_nview.GetZDO();
            hz.Set(MobKey, true);
            hz.Set(ZoneKey, pz.GetString(ZoneKey, ""));
            hz.Set(HpRatioKey, pz.GetFloat(HpRatioKey, 1f));
            hz.Set(DmgRatioKey, pz.GetFloat(DmgRatioKey, 1f));
            hz.Set(ProgressKey, pz.GetInt(ProgressKey, CreatureLevels.NextBossLevel()));
            half.m_faction = parent.m_faction;
            EnemyDifficulty.Ensure(half);
        }

        private static void Drop(Vector3 at)
        {
            for (int i = UnityEngine.Random.Range(2, 4); i > 0; i--)
                DropItem("PT_RuneOfCorruption", at + UnityEngine.Random.insideUnitSphere * 0.6f);
        }

        private static void DropItem(string id, Vector3 at)
        {
            var prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(id) : null;
            if (prefab == null) return;
            var data = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_dropPrefab = prefab;
            ItemDrop.DropItem(data, 1, at + Vector3.up, Quaternion.identity);
        }

        public static bool NoVanillaLoot(Character c) => IsBlighted(c) || ForeignInMist(c);

        // A foe standing in a live mist that is not bound to a monolith
        // gives up no vanilla loot either.
        private static bool ForeignInMist(Character c)
        {
            if (c == null || CorruptZones.Live.Count == 0 || c.IsPlayer() || c.IsBoss()
                || PlayerSide(c)) return false;
            var nv = c.m_nview;
            if (nv != null && nv.IsValid()
                && !string.IsNullOrEmpty(nv.GetZDO().GetString("pt_mono_at", ""))) return false;
            var zone = CorruptZones.At(c.transform.position);
            return zone != null && zone.State < Closed;
        }

        public static CorruptZone Find(string uid)
        {
            if (string.IsNullOrEmpty(uid)) return null;
            foreach (var z in CorruptZones.Live)
                if (z != null && z.Uid == uid) return z;
            return null;
        }

        // Routed RPCs, registered once per ZRoutedRpc instance.
        private static ZRoutedRpc registered;
        internal static void Register()
        {
            if (ZRoutedRpc.instance == null || registered == ZRoutedRpc.instance) return;
            registered = ZRoutedRpc.instance;
            ZRoutedRpc.instance.Register<int, Vector3, string>("PT_BlightNotice",
                (_, kind, at, uid) => Notice(kind, at, uid));
            ZRoutedRpc.instance.Register<string, Vector3, int, float>("PT_BlightClaim",
                (_, uid, at, seed, radius) => ServerClaim(uid, at, seed, radius));
            ZRoutedRpc.instance.Register<string, bool>("PT_BlightClose",
                (_, uid, cleansed) => ServerClose(uid, cleansed));
            ZRoutedRpc.instance.Register("PT_BlightInterest",
                _ => BlightSpawner.OnInterest());
            ZRoutedRpc.instance.Register<string, string, int>("PT_BlightOp",
                (sender, uid, op, arg) => ServerOp(sender, uid, op, arg));
            ZRoutedRpc.instance.Register<string>("PT_BlightMotherGo", (_, uid) => {
                var z = Find(uid);
                if (z != null) z.SpawnMother();
                else Plugin.Log?.LogWarning($"[Blight] mother: no zone {uid}");
            });
        }

        public static void Broadcast(int kind, Vector3 at, string uid = "")
        {
            Register();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PT_BlightNotice", kind, at, uid ?? "");
        }

        private static void Notice(int kind, Vector3 at, string uid)
        {
            var me = Player.m_localPlayer;
            if (me == null) return;
            // Near enough to care: within 450 m, or standing in that very mist.
            var here = CorruptZones.At(me.transform.position);
            bool near = Vector3.Distance(me.transform.position, at) < 450f
                || Find(uid) != null && here == Find(uid);
            switch (kind)
            {
                case SpreadNotice:
                    RuneReveal.Show(L.Id("blight.notice.spread", "The Blight Mist is spreading"), true);
                    break;
                case 4:
                    RuneReveal.Show(L.Id("blight.notice.interest", "The Blight Mist has taken an interest in your world"), true);
                    break;
                case WardenNotice when near:
                    RuneReveal.Show(L.Id("blight.notice.mother", "The Mist Mother awaits you"), true);
                    break;
                case CleansedNotice:
                    if (near) RuneReveal.Show(L.Id("blight.notice.cleansed", "The Blight Mist is cleansed"), true);
                    Purge(uid);
                    break;
                case FadedNotice:
                    if (near) RuneReveal.Show(L.Id("blight.notice.faded", "The Blight Mist has faded"), true);
                    Purge(uid);
                    break;
            }
        }

        // Close notices queue the uid here and the tick sweeps this client's
        // owned blighted creatures of that mist.
        private static readonly List<string> purging = [];
        private static void Purge(string uid)
        {
            if (!string.IsNullOrEmpty(uid) && !purging.Contains(uid)) purging.Add(uid);
        }

        private static float nextOrphans;
        // Mist kin of a zone the map no longer knows are destroyed.
        private static void OrphanTick()
        {
            if (Time.time < nextOrphans || !CorruptMap.HasList) return;
            nextOrphans = Time.time + 5f;
            var all = Character.GetAllCharacters();
            if (all == null) return;
            var orphans = new List<Character>();
            foreach (var c in all)
            {
                var nv = c != null ? c.m_nview : null;
                if (nv == null || !nv.IsValid() || c.IsDead()) continue;
                var zdo = nv.GetZDO();
                if (!zdo.GetBool(MobKey)) continue;
                string uid = zdo.GetString(ZoneKey, "");
                if (uid.Length > 0 && !CorruptMap.Exists(uid)) orphans.Add(c);
            }
            foreach (var c in orphans)
            {
                if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
            if (orphans.Count > 0) Plugin.Log?.LogInfo(
                $"[Blight] {orphans.Count} blighted creatures without their mist dissolve");
        }

        // Once a mist is full and ready for its mother, its ordinary
        // blighted creatures dissolve so the field is clear.
        private static float nextSettle;
        private static readonly List<string> settled = [];
        private static void SettleTick()
        {
            if (Time.time < nextSettle || CorruptZones.Live.Count == 0
                || ZNetScene.instance == null) return;
            nextSettle = Time.time + 1f;
            settled.Clear();
            foreach (var z in CorruptZones.Live)
                if (z != null && z.State == Ready && z.Uid != "") settled.Add(z.Uid);
            if (settled.Count == 0) return;
            var all = Character.GetAllCharacters();
            if (all == null) return;
            var done = new List<Character>();
            foreach (var c in all)
            {
                var nv = c != null ? c.m_nview : null;
                if (nv == null || !nv.IsValid() || c.IsDead()) continue;
                var zdo = nv.GetZDO();
                // Wardens and monolith-bound creatures stay.
                if (zdo.GetBool(MobKey) && !zdo.GetBool(WardenKey)
                    && string.IsNullOrEmpty(zdo.GetString("pt_mono_at", ""))
                    && settled.Contains(zdo.GetString(ZoneKey, ""))) done.Add(c);
            }
            if (done.Count == 0) return;
            var fx = WaveFx.Resolve("vfx_corpse_destruction_small");
            foreach (var c in done)
            {
                if (fx != null && !Env.Headless) UnityEngine.Object.Instantiate(fx, c.transform.position, Quaternion.identity);
                if (!c.m_nview.IsOwner()) c.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(c.gameObject);
            }
            Plugin.Log?.LogInfo($"[Blight] the mist is full - {done.Count} blighted creatures dissolve");
        }

        // Destroys this client's owned creatures of every mist queued for
        // purging.
        private static void PurgeTick()
        {
            // Copied first, so notices arriving later queue for the next sweep.
            if (purging.Count == 0) return;
            string[] done = [.. purging];
            purging.Clear();
            var all = Character.GetAllCharacters();
            if (all == null) return;
            var fx = WaveFx.Resolve("vfx_corpse_destruction_small");
            var gone = new List<Character>();
            foreach (var c in all)
            {
                var nv = c != null ? c.m_nview : null;
                if (nv == null || !nv.IsValid() || !nv.IsOwner() || c.IsDead()) continue;
                if (Array.IndexOf(done, nv.GetZDO().GetString(ZoneKey, "")) >= 0) gone.Add(c);
            }
            foreach (var c in gone)
            {
                if (fx != null && !Env.Headless) UnityEngine.Object.Instantiate(fx, c.transform.position, Quaternion.identity);
                ZNetScene.instance.Destroy(c.gameObject);
            }
            if (gone.Count > 0) Plugin.Log?.LogInfo($"[Blight] mist gone - {gone.Count} blighted creatures dissolve");
        }

        public static void RequestClaim(string uid, Vector3 center, int seed, float radius)
        {
            Register();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
                    "PT_BlightClaim", uid, center, seed, radius);
        }

        // Every state change is asked of the server, which owns the zone
        // records. The argument carries a kill's points; other ops ignore it.
        public static void RequestOp(string uid, string op, int arg)
        {
            Register();
            if (string.IsNullOrEmpty(uid) || ZRoutedRpc.instance == null) return;
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
                "PT_BlightOp", uid, op, arg);
        }

        private static void ServerOp(long sender, string uid, string op, int arg)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            var z = ZoneRecord(uid);
            // What a fill asks now: the bar shrinks while the mist gives
            // ground, and both sides measure against the same number.
            int NeedNowOf() => NeedNow(FillNeed(z.GetInt(NeedKey, 1)),
                                       z.GetFloat(CollapseKey, 0f));
            if (z == null) { Plugin.Log?.LogWarning($"[Blight] {op}: no mist {uid}"); return; }
            switch (op)
            {
                case "PT_BlightKill":
                    // Adds points only while running.
                    if (z.GetInt(StateKey, Running) != Running) break;
                    int k = z.GetInt(FillKey, 0) + Mathf.Max(1, arg);
                    z.Set(FillKey, k);
                    if (k >= NeedNowOf()) { z.Set(StateKey, Ready); Broadcast(WardenNotice, z.GetVec3(AltarKey, z.GetPosition()), uid); }
                    break;
                case "fill":
                    if (z.GetInt(StateKey, Running) != Running) break;
                    z.Set(FillKey, NeedNowOf());
                    z.Set(StateKey, Ready);
                    Broadcast(WardenNotice, z.GetVec3(AltarKey, z.GetPosition()), uid);
                    break;
                case "collapse":
                    // Backdates the birth so the mist starts to close at once.
                    z.Set(BornKey, (long)(Now - HoldDays * DayLength) - 1L);
                    break;
                case "PT_BlightSummon":
                    if (z.GetInt(StateKey, Running) != Ready) break;
                    z.Set(StateKey, Summoned);
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PT_BlightMotherGo", uid);
                    Plugin.Log?.LogInfo($"[Blight] {uid}: the Mist Mother is called");
                    break;
                case "PT_BlightWardenDown":
                    if (z.GetInt(StateKey, Running) >= Closed) break;
                    z.Set(StateKey, Closed);
                    ServerClose(uid, true);
                    break;
            }
            // Push the changed records out to the clients.
            CorruptMap.Resend();
        }

        public static void RequestClose(string uid, bool cleansed)
        {
            Register();
            if (ZRoutedRpc.instance != null)
                ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.GetServerPeerID(),
                    "PT_BlightClose", uid, cleansed);
        }

        // Objects of the given prefabs within r (plus a 24 m margin) of c,
        // found by sector search so ones nobody has loaded count too.
        private static List<ZDO> Near(Vector3 c, float r, params string[] prefabs)
        {
            var list = new List<ZDO>();
            var man = ZDOMan.instance;
            if (man == null) return list;
            var sectors = new List<ZDO>();
            int zones = Mathf.CeilToInt((r + 24f) / 64f) + 1;
            man.FindSectorObjects(ZoneSystem.GetZone(c), new SimulationDistance(zones, 0, true), sectors);
            var ids = new HashSet<int>();
            foreach (var p in prefabs) ids.Add(p.GetStableHashCode());
            foreach (var z in sectors)
            {
                if (z == null || !z.IsValid() || !ids.Contains(z.GetPrefab())) continue;
                var d = z.GetPosition() - c;
                d.y = 0f;
                if (d.magnitude <= r + 24f) list.Add(z);
            }
            return list;
        }

        internal static ZDO ZoneRecord(string uid)
        {
            // The map's list first, then a search of the whole world.
            foreach (var z in CorruptMap.ZoneRecords)
                if (z != null && z.IsValid() && z.GetString(UidKey, "") == uid) return z;
            foreach (var z in All("PT_CorruptionZone"))
                if (z != null && z.IsValid() && z.GetString(UidKey, "") == uid) return z;
            return null;
        }

        // Every object of a prefab in the world, however far.
        private static List<ZDO> All(string prefab)
        {
            var list = new List<ZDO>();
            int next = 0;
            if (ZDOMan.instance == null) return list;
            do { } while (!ZDOMan.instance.GetAllZDOsWithPrefabIterative(prefab, list, ref next));
            return list;
        }

        private static void ServerClaim(string uid, Vector3 center, int seed, float radius)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                var shape = new CorruptZones.Shape(center, seed, radius);
                int mine = 0, veins = 0;
                var near = Near(center, shape.Max, "PT_RuneMonolith", "PT_AzuriteVein");
                int hashR = "PT_RuneMonolith".GetStableHashCode();
                foreach (var z in near)
                {
                    if (z.GetPrefab() != hashR || z == null || !z.IsValid()
                        || shape.Depth(z.GetPosition()) <= 0f || z.GetString(ZoneKey, "") != "") continue;
                    // Remember whether it was corrupt before, so closing can
                    // put it back.
                    z.Set(PrevKey, z.GetBool(MonolithRunes.CorruptKey) ? 2 : 1);
                    z.Set(ZoneKey, uid);
                    z.Set(MonolithRunes.CorruptKey, true);
                    mine++;
                }
                foreach (var z in near)
                {
                    if (z.GetPrefab() == hashR || z == null || !z.IsValid()
                        || shape.Depth(z.GetPosition()) <= 0f || z.GetString(ZoneKey, "") != "") continue;
                    // A vein another mist already holds is left alone.
                    ClaimVein(z, uid);
                    veins++;
                }
                // A monolith of its own if the mist holds none, then veins
                // up to the target.
                var rng = new System.Random(seed ^ 0x5BD1E995);
                int placedMonolith = 0, placedVeins = 0;
                if (mine == 0
                    && Make("PT_RuneMonolith", shape, rng, uid, z => z.Set(MonolithRunes.CorruptKey, true)))
                    placedMonolith = 1;
                for (int n = veins; n < VeinTarget; n++)
                {
                    if (!MakeVein(shape, rng, uid)) break;
                    placedVeins++;
                }
                Plugin.Log?.LogInfo($"[Blight] {uid}: corrupted {mine} monoliths, {veins} veins; "
                    + $"placed {placedMonolith} monolith, {placedVeins} veins");
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Blight] claim: " + e); }
        }

        private static void ClaimVein(ZDO z, string uid)
        {
            z.Set(PrevKey, z.GetInt(AzuriteState.KindKey, z.GetBool(AzuriteState.Key) ? 1 : 0) + 1);
            z.Set(ZoneKey, uid);
            z.Set(AzuriteState.KindKey, 1);
            z.Set(AzuriteState.Key, true);
        }

        /// <summary>One new corrupted azurite vein on the mist's land;
        /// warns when no spot is found.</summary>
        private static bool MakeVein(CorruptZones.Shape shape, System.Random rng, string uid)
        {
            if (Make("PT_AzuriteVein", shape, rng, uid, v =>
            {
                v.Set(AzuriteState.KindKey, 1);
                v.Set(AzuriteState.Key, true);
            })) return true;
            Plugin.Log?.LogWarning("[Blight] " + uid + ": no land for an azurite vein (40 tries, depth >= 20 m above water)");
            return false;
        }

        // Place one object of the mist's own at a random land spot inside
        // it, up to forty tries.
        private static bool Make(string prefabName, CorruptZones.Shape shape,
                                 System.Random rng, string uid, Action<ZDO> dress)
        {
            var prefab = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefabName) : null;
            var nv = prefab != null ? prefab.GetComponent<ZNetView>() : null;
            if (nv == null || ZDOMan.instance == null || WorldGenerator.instance == null) return false;
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            for (int n = 0; n < 40; n++)
            {
                float a = (float)rng.NextDouble() * Mathf.PI * 2f;
                float r = (float)rng.NextDouble() * shape.Max;
                var at = shape.Center + new Vector3(Mathf.Cos(a) * r, 0f, Mathf.Sin(a) * r);
                if (shape.Depth(at) < 20f) continue; // at least twenty metres inside the edge
                float height = WorldGenerator.instance.GetHeight(at.x, at.z);
                if (height < water + 1f) continue;
                at.y = height;

                int hash = prefabName.GetStableHashCode();
                var zdo = ZDOMan.instance.CreateNewZDO(at, hash);
                if (zdo == null) return false;
                zdo.Persistent = true;
                zdo.Type = nv.m_type;
                zdo.Distant = nv.m_distant;
                zdo.SetPrefab(hash);
                zdo.SetRotation(Quaternion.Euler(0f, (float)rng.NextDouble() * 360f, 0f));
                zdo.Set(ZoneKey, uid);
                zdo.Set(OwnKey, true);
                dress(zdo);
                return true;
            }
            return false;
        }

        // Restore what the mist changed, remove what it made, then tell
        // everyone.
        private static void ServerClose(string uid, bool cleansed)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || string.IsNullOrEmpty(uid)) return;
            try
            {
                var at = Vector3.zero;
                int mono = 0, gone = 0;
                var zone = ZoneRecord(uid);
                if (zone != null) at = zone.GetPosition();
                // Searched well past the zone radius, to find everything the
                // mist put there.
                float reach = zone != null ? zone.GetFloat(CorruptZones.RadiusKey, BaseRadius) * 1.7f : 0f;
                foreach (var prefab in new[] { "PT_RuneMonolith", "PT_AzuriteVein" })
                    foreach (var z in zone != null ? Near(at, reach, prefab) : All(prefab))
                        if (z != null && z.IsValid() && z.GetString(ZoneKey, "") == uid)
                        {
                            if (z.GetBool(OwnKey)) { Kill(z); gone++; }
                            else
                            {
                                int prev = z.GetInt(PrevKey, 0) - 1;
                                if (prefab == "PT_RuneMonolith")
                                    z.Set(MonolithRunes.CorruptKey, prev == 1);
                                else
                                {
                                    int kind = Mathf.Max(0, prev);
                                    z.Set(AzuriteState.KindKey, kind);
                                    z.Set(AzuriteState.Key, kind == 1);
                                }
                                z.Set(ZoneKey, "");
                                z.Set(PrevKey, 0);
                                mono++;
                            }
                        }
                // The mother's altar goes with the zone.
                foreach (var r in zone != null ? Near(at, reach, "PT_BlightAltar") : All("PT_BlightAltar"))
                    if (r != null && r.IsValid() && r.GetString(UidKey, "") == uid) Kill(r);
                if (zone != null) Kill(zone);
                Plugin.Log?.LogInfo($"[Blight] {uid} {(cleansed ? "cleansed" : "faded")}: restored {mono}, removed {gone}");
                Broadcast(cleansed ? CleansedNotice : FadedNotice, at, uid);
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Blight] close: " + e); }
        }

        private static readonly List<Vector3> players = [];

        /// <summary>The server's drift tick - collapse for every zone here,
        /// whether or not anyone holds them on screen right now.</summary>
        private static double lastCollapse;
        public static void ServerCollapse(List<ZDO> zones)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            // Real time since the last tick, at most ten seconds.
            double now = Time.timeAsDouble;
            float delta = lastCollapse <= 0 ? 0f : Mathf.Min(10f, (float)(now - lastCollapse));
            lastCollapse = now;
            Veins(zones);
            // The mist only gives ground while no player stands inside it.
            players.Clear();
            if (ZNet.instance != null)
                foreach (var p in ZNet.instance.GetPeers())
                    if (p != null) players.Add(p.m_refPos);
            if (Player.m_localPlayer != null)
                players.Add(Player.m_localPlayer.transform.position);
            foreach (var z in zones)
            {
                if (z == null || !z.IsValid() || z.GetInt(StateKey, Running) >= Closed) continue;
                long born = z.GetLong(BornKey, 0L);
                if (born <= 0) { z.Set(BornKey, (long)(Now)); continue; } // the clock starts with the zone
                if (UntilCollapse(born) > 0f) continue;
                // Measured against the mist's current, shrunken shape.
                float scale = z.GetFloat(CollapseKey, 0f);
                var shape = new CorruptZones.Shape(z.GetPosition(), z.GetInt(CorruptZones.SeedKey, 0),
                    z.GetFloat(CorruptZones.RadiusKey, BaseRadius))
                    .Scaled(z.GetVec3(AltarKey, z.GetPosition()), ScaleOf(scale));
                bool anyone = false;
                foreach (var at in players)
                    if (shape.Depth(at) > 0f) anyone = true;
                if (anyone) continue;
                // Shrinks over CollapseDays of game time.
                scale += delta / (float)(CollapseDays * DayLength);
                string uid = z.GetString(UidKey, "");
                if (scale >= 1f) { ServerClose(uid, false); continue; }
                z.Set(CollapseKey, scale);
                // The need shrinks with the mist - points already gathered
                // may now be enough.
                if (z.GetInt(StateKey, Running) == Running
                    && z.GetInt(FillKey, 0) >= NeedNow(FillNeed(z.GetInt(NeedKey, 1)), scale))
                {
                    z.Set(StateKey, Ready);
                    Broadcast(WardenNotice, z.GetVec3(AltarKey, z.GetPosition()), uid);
                }
            }
        }

        private static float nextVeins;
        private static void Veins(List<ZDO> zones)
        {
            // Twelve times a day, on the server's clock.
            if (Time.time < nextVeins) return;
            nextVeins = Time.time + (float)(DayLength / 12.0);
            var rng = new System.Random(Environment.TickCount);
            foreach (var z in zones)
            {
                if (z == null || !z.IsValid() || z.GetInt(StateKey, Running) >= Closed) continue;
                string uid = z.GetString(UidKey, "");
                if (uid == "") continue;
                // Veins grow where the mist actually stands, not across
                // the whole circle.
                var shape = new CorruptZones.Shape(z.GetPosition(), z.GetInt(CorruptZones.SeedKey, 0),
                    z.GetFloat(CorruptZones.RadiusKey, BaseRadius))
                    .Scaled(z.GetVec3(AltarKey, z.GetPosition()), ScaleOf(z.GetFloat(CollapseKey, 0f)));
                int ours = 0, taken = 0;
                foreach (var v in Near(z.GetPosition(), z.GetFloat(CorruptZones.RadiusKey, BaseRadius) * 1.7f, "PT_AzuriteVein"))
                {
                    string owner = v.GetString(ZoneKey, "");
                    // Unclaimed veins inside the mist become its own.
                    if (owner == "" && shape.Depth(v.GetPosition()) > 0f)
                    {
                        ClaimVein(v, uid);
                        owner = uid;
                        taken++;
                    }
                    if (owner == uid) ours++;
                }
                if (taken > 0) Plugin.Log?.LogInfo($"[Blight] {uid}: corrupted {taken} new veins inside");
                if (ours >= VeinTarget) continue; // enough standing already - don't pile up
                if (MakeVein(shape, rng, uid))
                    Plugin.Log?.LogInfo($"[Blight] {uid}: a corrupted azurite vein grows ({ours + 1}/{VeinTarget})");
            }
        }

        // Take the record over if another peer owns it, then destroy it.
        private static void Kill(ZDO z)
        {
            if (z == null || !z.IsValid() || ZDOMan.instance == null) return;
            if (!z.IsOwner()) z.SetOwner(ZDOMan.GetSessionID());
            ZDOMan.instance.DestroyZDO(z);
        }

        // Feeds the mist bar each frame while the local player stands in a
        // live mist.
        private static void Feed(Player me)
        {
            if (me.InInterior()) return;
            var z = CorruptZones.At(me.transform.position);
            if (z == null || z.State >= Closed) return;
            string time = "   ·   " + Clock(UntilGone(z.Born, z.Collapse));
            if (UntilCollapse(z.Born) <= 0f) time += " " + L.Id("blight.bar.paused", "(paused while a player is inside)");
            if (z.State == Running)
                BlightBar.Feed(CorruptSky.Name + time, z.Kills, z.NeedNow, false);
            else
                BlightBar.Feed(L.Id("blight.bar.mother", "The Mist Mother awaits") + time, z.NeedNow, z.NeedNow, true);
        }

        // Blighted creatures show their herald name; blight hares keep theirs.
        [HarmonyPatch(typeof(Character), "GetHoverName")]
        private static class HeraldNames
        {
            private static void Postfix(Character __instance, ref string __result)
            {
                if (__instance == null || __instance.IsPlayer() || __instance.IsBoss()) return;
                if (Utils.GetPrefabName(__instance.gameObject) == "PT_BlightHare"
                    || !IsBlighted(__instance)) return;
                __result = HeraldName(__instance);
            }
        }

        // The world spawns nothing of its own inside a mist; events still do.
        [HarmonyPatch(typeof(SpawnSystem), "Spawn")]
        private static class NoVanillaSpawn
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(Vector3 spawnPoint, bool eventSpawner)
                => eventSpawner || CorruptZones.Live.Count == 0 || !CorruptZones.Inside(spawnPoint);
        }

        // A warden's death cleanses the mist and drops runes; any other
        // foe killed in a running mist feeds its bar.
        [HarmonyPatch(typeof(Character), "OnDeath")]
        private static class Death
        {
            private static void Prefix(Character __instance)
            {
                try
                {
                    var c = __instance;
                    if (c == null || PlayerSide(c) || RarityMods3.IsMinion(c)) return;
                    var nv = c.m_nview;
                    if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
                    if (nv.GetZDO().GetBool(WardenKey))
                    {
                        RequestOp(nv.GetZDO().GetString(ZoneKey, ""), "PT_BlightWardenDown", 0);
                        Drop(c.transform.position);
                        return;
                    }
                    var zone = CorruptZones.At(c.transform.position);
                    if (zone != null && zone.State == Running)
                        zone.Send("PT_BlightKill", FillPoints(c));
                }
                catch (Exception e) { LogOnce.Say("blight-death", "[Blight] death: " + e.Message, true); }
            }
        }

        // Inside a mist, buildings nobody placed take no damage from anything
        // but players.
        [HarmonyPatch(typeof(WearNTear), "RPC_Damage")]
        private static class NeutralBuildings
        {
            private static bool Prefix(WearNTear __instance, HitData hit)
            {
                try
                {
                    if (__instance == null || hit == null || CorruptZones.Live.Count == 0) return true;
                    var attacker = hit.GetAttacker();
                    if (attacker != null && attacker.IsPlayer()) return true;
                    var piece = __instance.GetComponent<Piece>();
                    if (piece != null && piece.GetCreator() != 0L) return true;
                    return !CorruptZones.Inside(__instance.transform.position);
                }
                catch { return true; }
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), "OnDeath")]
        private static class NoVanillaDrop
        {
            private static bool Prefix(CharacterDrop __instance)
                => !NoVanillaLoot(__instance != null ? __instance.GetComponent<Character>() : null);
        }

        // The local player's frame drives every client-side tick.
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Tick
        {
            private static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer) return;
                try
                {
                    Register();
                    PurgeTick();
                    OrphanTick();
                    SettleTick();
                    ConvertTick();
                    PopulateTick();
                    BlightBarrier.HoldTick();
                    Feed(__instance);
                }
                catch (Exception e) { LogOnce.Say("blight-tick", "[Blight] tick: " + e, true); }
            }
        }
    }
}
