using System.Collections.Generic;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public class RuneVeinMark : MonoBehaviour { }

    [HarmonyPatch(typeof(Character), "ApplyRootMotion")]
    static class ChiselInPlace
    {
        static void Prefix(Character __instance)
        {
            var hum = __instance as Humanoid;
            if (hum == null || !hum.InAttack()) return;
            // Root motion is zeroed while a chisel weapon attacks, so the swing does not move the
            // character.
            if (RuneVein.ChiselOf(hum.GetCurrentWeapon()) != null) __instance.m_rootMotion = Vector3.zero;
        }
    }

    public class AzuriteMark : MonoBehaviour { }

    [HarmonyPatch(typeof(MineRock5), "DamageArea")]
    static class AzuriteDropsAboveGround
    {
        /// <summary>
        /// Counts nested DamageArea calls on marked veins so the drop lift applies only to items
        /// spawned inside them; ThreadStatic keeps other threads out.
        /// </summary>
        [System.ThreadStatic] internal static int inVein;
        static void Prefix(MineRock5 __instance, out bool __state)
        {
            __state = __instance != null && __instance.GetComponent<AzuriteMark>() != null;
            if (__state) inVein++;
        }
        /// <summary>
        /// A finalizer runs even when DamageArea throws, so the counter is always decremented and
        /// returns the exception unchanged.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception, bool __state)
        {
            if (__state) inVein--;
            return __exception;
        }
    }

    [HarmonyPatch(typeof(ItemDrop), "OnCreateNew", new[] { typeof(GameObject), typeof(bool) })]
    static class AzuriteDropLift
    {
        static void Prefix(GameObject go)
        {
            if (AzuriteDropsAboveGround.inVein <= 0 || go == null || ZoneSystem.instance == null) return;
            var p = go.transform.position;
            float ground = ZoneSystem.instance.GetGroundHeight(p);
            // Drops below 0.3 m over the ground are raised to that height so they do not fall
            // through the terrain.
            if (p.y < ground + 0.3f)
            {
                p.y = ground + 0.3f;
                go.transform.position = p;
            }
        }
    }

    [HarmonyPatch(typeof(MineRock5), "DamageArea")]
    static class AzuriteFinish
    {
        /// <summary>
        /// Once at least this many areas are broken, the vein finishes itself.
        /// </summary>
        internal const int Enough = 4;
        /// <summary>
        /// Guards against re-entry, since breaking areas below can reach DamageArea again.
        /// </summary>
        static bool busy;

        static void Postfix(MineRock5 __instance, HitData hit)
        {
            if (busy || __instance == null || __instance.GetComponent<AzuriteMark>() == null || __instance.m_allDestroyed) return;
            var nview = __instance.m_nview;
            if (nview == null || !nview.IsValid() || !nview.IsOwner() || __instance.m_hitAreas == null) return;
            int left = 0;
            foreach (var a in __instance.m_hitAreas) if (a != null && a.m_health <= 0f) left++;
            if (left < Enough) return;
            busy = true;
            try
            {
                for (int i = 0; i < __instance.m_hitAreas.Count; i++)
                {
                    var area = __instance.m_hitAreas[i];
                    if (area == null || area.m_health <= 0f) continue;
                    area.m_health = 0f;
                    Vector3 center = area.m_collider != null ? area.m_collider.bounds.center : __instance.transform.position;
                    // Each remaining area's zero health is sent to every client before its effect
                    // and drops are spawned at the area center.
                    nview.InvokeRPC(ZNetView.Everybody, "RPC_SetAreaHealth", i, 0f);
                    __instance.m_destroyedEffect.Create(center, Quaternion.identity, null, 1f);
                    foreach (var drop in __instance.m_dropItems.GetDropList())
                        ItemDrop.OnCreateNew(UnityEngine.Object.Instantiate(drop, center + Random.insideUnitSphere * 0.3f, Quaternion.identity), false);
                }
                __instance.SaveHealth();
                // Whole-vein teardown runs only on the owner and marks the rock destroyed so later
                // hits return early.
                nview.Destroy();
                __instance.m_allDestroyed = true;
            }
            finally { busy = false; }
        }
    }

    public class AzuriteState : MonoBehaviour
    {
        /// <summary>
        /// Kind values index Hardness and Ores, and are clamped into 0..2 at both places.
        /// </summary>
        public const int Plain_ = 0, Corrupted = 1, Divine = 2;
        public static readonly int Key = "pt_azurite_corrupt".GetStableHashCode();
        public static readonly int KindKey = "pt_azurite_kind".GetStableHashCode();
        private static readonly string[] Ores = { "PT_Azurite", "PT_CorruptedAzurite", "PT_DivineAzurite" };
        private static readonly int HpMultKey = "pt_azurite_hpmult".GetStableHashCode();
        public static readonly int StruckKey = "pt_azurite_struck".GetStableHashCode();
        private static readonly HashSet<ZDOID> told = ZdoSession.Forget(new HashSet<ZDOID>());
        public static Material Plain, Corrupt, Holy;
        private ZNetView nview;
        private MineRock5 rock;
        private float next;
        private bool seen;
        private int grounded;
        private float groundNext;
        private int shown = -1;

        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        static class HealthBeforeHit
        {
            static void Prefix(MineRock5 __instance)
            {
                if (__instance.GetComponent<AzuriteMark>() != null) ScaleHealth(__instance);
            }
        }

        void Awake()
        {
            nview = GetComponent<ZNetView>();
            rock = GetComponent<MineRock5>();
            next = Time.time + Random.value * 0.5f;
        }

        public static int KindOf(GameObject vein)
        {
            var nv = vein != null ? vein.GetComponentInParent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return Plain_;
            int kind = nv.GetZDO().GetInt(KindKey, -1);
            if (kind >= 0) return kind;
            // Older veins with no kind stored fall back to the corrupt flag.
            return nv.GetZDO().GetBool(Key) ? Corrupted : Plain_;
        }
        public static bool IsCorrupt(GameObject vein) { return KindOf(vein) == Corrupted; }

        public static int SetKind(GameObject vein, int kind)
        {
            var nv = vein != null ? vein.GetComponentInParent<ZNetView>() : null;
            if (nv == null || !nv.IsValid()) return Plain_;
            if (!nv.IsOwner()) nv.ClaimOwnership();
            nv.GetZDO().Set(KindKey, kind);
            // The old boolean is kept in step so readers of Key still see the corruption.
            nv.GetZDO().Set(Key, kind == Corrupted);
            return kind;
        }

        public static bool Set(GameObject vein, bool corrupt) { return SetKind(vein, corrupt ? Corrupted : Plain_) == Corrupted; }

        public static void ScaleHealth(MineRock5 rock)
        {
            var nv = rock != null ? rock.GetComponent<ZNetView>() : null;
            if (nv == null || !nv.IsValid() || !nv.IsOwner() || rock.m_hitAreas == null) return;
            float factor = RuneVein.Hardness[Mathf.Clamp(KindOf(rock.gameObject), Plain_, Divine)];
            // The stored multiplier is the one already applied, so changing kind rescales by
            // factor/prev: Hardness 2 after 1 doubles the remaining health, and applying it again
            // does nothing.
            float prev = nv.GetZDO().GetFloat(HpMultKey, 1f);
            if (Mathf.Approximately(factor, prev)) return;
            // Broken areas stay at zero health and are never brought back.
            foreach (var a in rock.m_hitAreas) if (a != null && a.m_health > 0f) a.m_health *= factor / prev;
            rock.SaveHealth();
            nv.GetZDO().Set(HpMultKey, factor);
        }

        private const float StrikeRange = 30f;
        private const float StrikeChance = 0.1f;
        private const int StrikeSure = 10;
        private const string DryKey = "pt.azurite.dry";
        private const Heightmap.Biome DivineBiomes = Heightmap.Biome.Plains | Heightmap.Biome.AshLands | Heightmap.Biome.DeepNorth | Heightmap.Biome.Mistlands;
        private const Heightmap.Biome HalfBiomes = Heightmap.Biome.Swamp | Heightmap.Biome.Mountain;

        public static float BaseStrikeChance(Heightmap.Biome b)
        {
            if ((b & DivineBiomes) != 0) return StrikeChance;
            if ((b & HalfBiomes) != 0) return 0.05f;
            return 0f;
        }

        public static float StrikeChanceAt(Vector3 at, float extra) =>
            BaseStrikeChance(WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(at) : 0) + Mathf.Max(0f, extra);

        static bool DivineLand(Vector3 at) =>
            WorldGenerator.instance != null && (WorldGenerator.instance.GetBiome(at) & DivineBiomes) != 0;

        void Struck()
        {
            var y = Player.m_localPlayer;
            // Each vein is rolled at most once, the first time a live local player is within 30 m
            // on the flat.
            if (y == null || y.IsDead() || nview.GetZDO().GetBool(StruckKey)) return;
            var away = y.transform.position - transform.position;
            away.y = 0f;
            if (away.sqrMagnitude > StrikeRange * StrikeRange) return;
            if (KindOf(gameObject) != Plain_) return;
            if (CorruptMap.InsideAny(transform.position)) { Skip("в мгле"); return; }
            float chance = StrikeChanceAt(transform.position, Progress.Current?.Stats?.Get(Stat.DivineVeinChance) ?? 0f);
            if (chance <= 0f) { Skip("биом раньше Болот: без мастерства удара тут нет"); return; }
            // Ownership is claimed before the struck flag is written so the roll is not repeated
            // elsewhere.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            var zdo = nview.GetZDO();
            zdo.Set(StruckKey, true);
            bool divine = DivineLand(transform.position);
            y.m_customData.TryGetValue(DryKey, out var raw);
            int.TryParse(raw, out int dry);
            // In divine biomes a vein struck after nine misses in a row is certain; the miss
            // streak is stored on the player.
            bool struck = (divine && dry + 1 >= StrikeSure) || Random.value < chance;
            if (divine) y.m_customData[DryKey] = struck ? "0" : (dry + 1).ToString();
            Plugin.Log?.LogInfo($"[Азуритовая жила] бросок удара у {transform.position}: шанс {chance:0.###}, {(struck ? "божественная" : "мимо")}{(divine ? ", без удара подряд " + (struck ? 0 : dry + 1) : "")}");
            if (!struck) return;
            SetKind(gameObject, Divine);
            Smite.Strike(Top());
            Plugin.Log?.LogInfo("[Азуритовая жила] небесный удар: божественная у " + transform.position);
        }

        void Skip(string why)
        {
            // Each vein logs its skip reason only once per session.
            if (told.Add(nview.GetZDO().m_uid))
                Plugin.Log?.LogInfo($"[Азуритовая жила] удар не бросается у {transform.position}: {why}");
        }

        public static Vector3 TopOf(GameObject vein)
        {
            var s = vein != null ? vein.GetComponent<AzuriteState>() : null;
            return s != null ? s.Top() : (vein != null ? vein.transform.position + Vector3.up : Vector3.zero);
        }

        Vector3 Top()
        {
            bool any = false;
            // The bounds come from every child mesh, and the strike lands at their top center;
            // with no meshes, 1 m above the pivot.
            Bounds b = new Bounds(transform.position, Vector3.zero);
            foreach (var r in GetComponentsInChildren<MeshRenderer>())
            {
                if (!any) { b = r.bounds; any = true; }
                else b.Encapsulate(r.bounds);
            }
            if (!any) return transform.position + Vector3.up;
            return new Vector3(b.center.x, b.max.y, b.center.z);
        }

        void Update()
        {
            if (Time.time < next || nview == null || !nview.IsValid() || rock == null) return;
            next = Time.time + 0.5f;
            // Nothing runs until the vein has settled.
            if (!AzuriteVeins.Settle(nview)) return;
            // Regrounding is retried at most twice, 4 s apart, and only for seeded veins.
            if (grounded < 2 && Time.time >= groundNext && nview.GetZDO().GetBool(AzuriteVeins.SeededKey) && AzuriteVeins.Reground(nview))
            {
                grounded++;
                groundNext = Time.time + 4f;
            }
            if (!seen) seen = RuneStats.Seen(gameObject, nview);
            Struck();
            int kind = KindOf(gameObject);
            // Health, material and drops are rebuilt only when the kind changes; shown starts at
            // -1 so the first tick always applies them.
            if (kind == shown) return;
            shown = kind;
            ScaleHealth(rock);
            Material mat = kind == Divine ? Holy : kind == Corrupted ? Corrupt : Plain;
            if (mat != null)
            {
                if (rock.m_hitAreas != null)
                    foreach (var a in rock.m_hitAreas)
                        if (a?.m_meshRenderer != null) a.m_meshRenderer.sharedMaterial = mat;
                if (rock.m_meshRenderer != null)
                {
                    var shared = rock.m_meshRenderer.sharedMaterials;
                    for (int i = 0; i < shared.Length; i++) shared[i] = mat;
                    rock.m_meshRenderer.sharedMaterials = shared;
                }
            }
            var ore = ZNetScene.instance?.GetPrefab(Ores[Mathf.Clamp(kind, Plain_, Ores.Length - 1)]);
            if (ore != null)
                rock.m_dropItems = new DropTable
                {
                    m_drops = new List<DropTable.DropData>
                    {
                        new DropTable.DropData { m_item = ore, m_stackMin = 1, m_stackMax = 2, m_weight = 1f }
                    },
                    m_dropMin = 1, m_dropMax = 1, m_dropChance = 0.75f
                };
        }
    }

    public class RuneVeinPulse : MonoBehaviour
    {
        private MeshRenderer glow;
        private MaterialPropertyBlock block;
        private float phase;

        void Awake()
        {
            glow = GetComponent<MeshRenderer>();
            block = new MaterialPropertyBlock();
            // A random phase stops neighboring veins from pulsing in step.
            phase = Random.value * 6.283f;
        }

        void Update()
        {
            if (glow == null) return;
            // Alpha swings between 0.34 and 0.90.
            float a = 0.62f + 0.28f * Mathf.Sin(Time.time * 1.8f + phase);
            glow.GetPropertyBlock(block);
            block.SetColor("_Color", new Color(0.55f, 0.92f, 1f, a));
            glow.SetPropertyBlock(block);
        }
    }

    public class RuneWard : MonoBehaviour
    {
        public float Max;
        public float Current;
        public bool RarityGranted;
        private float nextRegen;

        private const string MaxKey = "pt.ward.max";
        private const string CurKey = "pt.ward.cur";
        private const string RarKey = "pt.ward.rar";

        private void Save()
        {
            var c = GetComponent<Character>();
            var nview = c != null ? c.m_nview : null;
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            // Writes are skipped when neither value moved by 0.01, which keeps the 0.1 s regen
            // ticks from flooding the ZDO; savedMax and savedCur start at -1 so the first save
            // always happens.
            if (Mathf.Abs(savedMax - Max) < .01f && Mathf.Abs(savedCur - Current) < .01f) return;
            var zdo = nview.GetZDO();
            zdo.Set(MaxKey, Max);
            zdo.Set(CurKey, Current);
            zdo.Set(RarKey, RarityGranted);
            savedMax = Max;
            savedCur = Current;
        }

        private void Load(ZDO zdo)
        {
            Max = zdo.GetFloat(MaxKey, 0f);
            Current = zdo.GetFloat(CurKey, 0f);
            RarityGranted = zdo.GetBool(RarKey, false);
            savedMax = Max;
            savedCur = Current;
        }

        private float lastHit = -999f;
        private float savedMax = -1f;
        private float savedCur = -1f;

        private sealed class WardMark { public float Keep; public HitData.DamageTypes Before; }
        private static readonly ConditionalWeakTable<HitData, WardMark> wardMarks = new ConditionalWeakTable<HitData, WardMark>();

        public struct PoolPlan
        {
            public float FleshMaximum;
            public float FleshCurrent;
            public float WardMaximum;
            public float WardCurrent;
        }

        public static PoolPlan Partition(float maximum, float current, float share)
        {
            // The maximum is at least 1 and the share at most 0.9, so flesh always keeps at least
            // 10% and at least 1 HP.
            maximum = Mathf.Max(1f, maximum);
            share = Mathf.Clamp(share, 0f, 0.9f);
            float ratio = Mathf.Clamp01(current / maximum);
            float ward = maximum * share;
            float flesh = Mathf.Max(1f, maximum - ward);
            // Both pools keep the same fill ratio: maximum 100, current 50, share 0.3 gives flesh
            // 70/35 and ward 30/15.
            return new PoolPlan { FleshMaximum = flesh, FleshCurrent = flesh * ratio, WardMaximum = ward, WardCurrent = ward * ratio };
        }

        public static EnemyDifficulty.HealthPlan Rejoin(float fleshMaximum, float fleshCurrent, float wardMaximum, float wardCurrent)
        {
            // Inverse of Partition: the pools are summed back and current is clamped to the new
            // maximum.
            float maximum = Mathf.Max(1f, fleshMaximum + Mathf.Max(0f, wardMaximum));
            return new EnemyDifficulty.HealthPlan { Maximum = maximum, Current = Mathf.Clamp(fleshCurrent + Mathf.Max(0f, wardCurrent), 0f, maximum) };
        }

        public static void Give(Character c, float share, bool rarityGranted = false)
        {
            if (c == null || share <= 0f) return;
            var plan = Partition(c.GetMaxHealth(), c.GetHealth(), share);
            EnemyDifficulty.SetScaledMaxHealth(c, plan.FleshMaximum);
            c.SetHealth(plan.FleshCurrent);
            var w = c.gameObject.GetComponent<RuneWard>() ?? c.gameObject.AddComponent<RuneWard>();
            w.Max = plan.WardMaximum;
            w.Current = plan.WardCurrent;
            // Rarity flag is only ever raised here, so a later non-rarity Give cannot clear it.
            w.RarityGranted |= rarityGranted;
            // Resetting lastHit lets a freshly given ward start regenerating without waiting for
            // the delay.
            w.lastHit = -999f;
            w.Save();
        }

        public static void RemoveRarity(Character c)
        {
            var w = Of(c);
            if (c == null || w == null || !w.RarityGranted) return;
            var plan = Rejoin(c.GetMaxHealth(), c.GetHealth(), w.Max, w.Current);
            EnemyDifficulty.SetScaledMaxHealth(c, plan.Maximum);
            c.SetHealth(plan.Current);
            w.Max = w.Current = 0f;
            w.RarityGranted = false;
            w.Save();
            Destroy(w);
        }

        public static RuneWard Of(Character c)
        {
            if (c == null) return null;
            var w = c.GetComponent<RuneWard>();
            if (w != null) return w;
            var nview = c.m_nview;
            var zdo = nview != null && nview.IsValid() ? nview.GetZDO() : null;
            // A ward is only rebuilt from the ZDO when a positive maximum was stored, so creatures
            // without one get no component.
            if (zdo == null || zdo.GetFloat(MaxKey, 0f) <= 0.01f) return null;
            w = c.gameObject.AddComponent<RuneWard>();
            w.Load(zdo);
            return w;
        }

        public static bool Holds(Character c)
        {
            var w = Of(c);
            return w != null && w.Current > 0.01f;
        }

        public static float Unwarded(HitData hit, Character target, Subject ailment, float dealt)
        {
            // Poisoning and hits that never met a ward pass through unchanged.
            if (hit == null || target == null || ailment == Subject.Poisoning || !wardMarks.TryGetValue(hit, out var m)) return dealt;
            // With some damage kept, dividing by keep restores the pre-ward amount: 20 dealt at
            // keep 0.5 gives 40.
            if (m.Keep >= .001f) return dealt / m.Keep;
            // A fully soaked hit has keep near zero, so the unwarded amount is rebuilt from the
            // saved damage with resistances and world-level armor applied again.
            var clean = new HitData { m_damage = m.Before.Clone() };
            clean.ApplyResistance(target is Player ? VanillaResists.Suppress(target.GetDamageModifiers()) : target.GetDamageModifiers(), out _);
            if (!target.IsPlayer() && Game.m_worldLevel > 0 && Game.instance != null)
                clean.ApplyArmor(Game.m_worldLevel * Game.instance.m_worldLevelEnemyBaseAC);
            return Mathf.Max(dealt, AilmentDamage.Component(clean.m_damage, ailment));
        }

        public void Absorb(HitData hit)
        {
            if (hit == null) return;
            float spirit = Mathf.Max(0f, hit.m_damage.m_spirit);
            float poison = Mathf.Max(0f, hit.m_damage.m_poison);
            // Physical here is everything except spirit and poison, so elemental and other damage
            // types count as physical.
            float physical = hit.GetTotalDamage() - spirit - poison;
            if (physical <= 0f) return;
            // Any physical hit restarts the regen delay, even when the ward is already empty.
            lastHit = Time.time;
            if (Current <= 0f) return;
            float taken = Mathf.Min(Current, physical);
            Current -= taken;
            Save();
            // Fraction of physical damage that gets through: 30 physical against 10 ward gives
            // taken 10 and keep (30-10)/30 ≈ 0.667.
            float keep = (physical - taken) / physical;
            // Removing first keeps Add from throwing when the same HitData is absorbed twice; the
            // newest mark wins.
            wardMarks.Remove(hit);
            wardMarks.Add(hit, new WardMark { Keep = keep, Before = hit.m_damage.Clone() });
            // Spirit and poison are zeroed before Modify and restored after, so only the physical
            // part is scaled by keep and the ward never soaks spirit or poison.
            hit.m_damage.m_spirit = 0f;
            hit.m_damage.m_poison = 0f;
            hit.m_damage.Modify(keep);
            hit.m_damage.m_spirit = spirit;
            hit.m_damage.m_poison = poison;
            Monoliths.Glare(hit.m_point == Vector3.zero ? transform.position + Vector3.up : hit.m_point, Current <= .01f ? 6f : 3f, Current <= .01f ? .5f : .22f);
        }

        void Update()
        {
            // A rarity ward is taken back off on the owner once the creature no longer carries the
            // Warded mod or rarity is off.
            if (RarityGranted)
            {
                var moded = GetComponent<Character>();
                if (!(CreatureRarity.Working && moded != null && (RarityMods.On(moded) & RarityMods.Mod.Warded) != 0))
                {
                    var nview = moded != null ? moded.m_nview : null;
                    if (nview != null && nview.IsValid() && nview.IsOwner()) RemoveRarity(moded);
                    return;
                }
            }
            var c = GetComponent<Character>();
            var nview2 = c != null ? c.m_nview : null;
            if (nview2 == null || !nview2.IsValid()) return;
            // Non-owners do not regenerate; they reread the owner's values every 0.2 s.
            if (!nview2.IsOwner())
            {
                if (Time.time >= nextRead) { nextRead = Time.time + .2f; Load(nview2.GetZDO()); }
                return;
            }
            if (Current >= Max - .01f || Time.time < nextRegen) return;
            nextRegen = Time.time + .1f;
            float delay = Plugin.ShieldDelay != null ? Plugin.ShieldDelay.Value : 5f;
            if (Time.time - lastHit < delay) return;
            float rate = Plugin.ShieldRate != null ? Plugin.ShieldRate.Value : .2f;
            // Each 0.1 s tick adds Max × rate × 0.1, so the default rate 0.2 refills 20% of Max
            // per second.
            Current = Mathf.Min(Max, Current + Max * Mathf.Max(0f, rate) * .1f);
            Save();
        }

        private float nextRead;

        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Character_RPC_Damage_Ward
        {
            static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null) return;
                var nview = __instance.m_nview;
                // Only the owner absorbs, so the ward is drawn down once per hit instead of on
                // every client.
                if (nview == null || !nview.IsOwner()) return;
                Of(__instance)?.Absorb(hit);
            }
        }
    }

    public static class RuneStaggerGuard
    {
        public const float Share = 0.5f;

        static bool Warded(Character c)
        {
            if (c == null) return false;
            if (AppliedWard.LeftOn(c) > .01f) return true;
            // For the local player the own energy shield counts, but only while it is enabled.
            if (c == Player.m_localPlayer) return Plugin.ShieldEnabled.Value && EnergyShield.Current > .01f;
            return RuneWard.Holds(c);
        }

        public static float ShieldPart(Character c)
        {
            if (c == null || c != Player.m_localPlayer || !Plugin.ShieldEnabled.Value) return 0f;
            // The shield raises the stagger threshold by its maximum scaled by a tunable and the
            // character's stagger factor.
            return Mathf.Max(0f, EnergyShield.Max) * Tunables.Of("stagger.rune-shield") * c.m_staggerDamageFactor;
        }

        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        static class Character_AddStaggerDamage
        {
            static void Prefix(Character __instance, ref float damage)
            {
                if (damage <= 0f || !Warded(__instance)) return;
                // Any active ward halves incoming stagger damage.
                damage *= Share;
            }
        }

        [HarmonyPatch(typeof(Character), "GetStaggerTreshold")]
        static class Threshold
        {
            static void Postfix(Character __instance, ref float __result) { __result += ShieldPart(__instance); }
        }

        [HarmonyPatch(typeof(Character), "UpdateStagger")]
        static class Recover
        {
            static void Postfix(Character __instance, float dt)
            {
                float part = ShieldPart(__instance);
                if (part <= 0f) return;
                // The shield's added threshold drains over about 5 s, added to normal recovery and
                // never below zero.
                __instance.m_staggerDamage = Mathf.Max(0f, __instance.m_staggerDamage - (part / 5f) * dt);
            }
        }
    }
}
