/*
 * Builds friendly mosquito minions from a cloned wild mosquito prefab, casts them from a granted
 * gem, and steers their AI toward the keeper and the keeper's recent target. The ZNetScene Awake
 * patch builds the prefab and its sting item once per session; until then prefab is null and
 * WhyNot refuses every cast. Cast checks WhyNot, spawns up to four minions, dismisses the oldest
 * once the limit is reached, and has each new minion hold its own stamina reservation. A throttled
 * Player.Update postfix trims owned minions to the current limit and publishes the friendly-fire
 * flag. Damage postfixes record the keeper's last hit for PreferredTarget, and leaving the world
 * clears the static cooldown and the live set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.Gems;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Mosquitoes summoned by the Lesser Blood ring. They circle their keeper,
/// dart at whatever the keeper last hit and each reserve some stamina.
/// </summary>
public sealed class FirstSwarm : MonoBehaviour
{
    internal const string RingId = "PT_Unique_RingFirstSwarm";
    internal const string GemId = "granted-lesser-blood-swarm";
    private const string PrefabId = "PT_FirstSwarmMosquito";
    private const string RankKey = "pt.firstswarm.rank";
    /// <summary>
    /// Name of a bool on the keeper's ZDO that mirrors the local friendly-fire stat, so other
    /// clients' IsEnemy checks can read it.
    /// </summary>
    private const string FriendlyKey = "pt.firstswarm.hittable";
    /// <summary>
    /// Written by RecordTarget on the keeper's ZDO and read by PreferredTarget; the matching time
    /// key holds network time in ticks.
    /// </summary>
    private const string TargetKey = "pt.firstswarm.target";
    private const string TargetTimeKey = "pt.firstswarm.target-time";
    /// <summary>
    /// Example for Limit: 250 Dexterity and one extra skill limit give 4 + min(floor(2.5), 2) + 2 *
    /// 1 = 8 mosquitoes.
    /// </summary>
    private const int PerCast = 4;
    private const int DexterityStep = 100;
    private const int DexterityLimitBonus = 2;
    private const int PerSkillLimit = 2;
    internal const float DamagePerDexterity = 0.01f;
    private const float ReservationPerMosquito = 5f;
    private const float Duration = 20f;
    private const float Cooldown = 6f;
    private const float BaseHealth = 12f;

    /// <summary>
    /// Both are set once in Register and kept so KeepSwarm can retune the sting interval on the
    /// shared item data while the game runs.
    /// </summary>
    private static GameObject prefab;
    private static ItemDrop.ItemData.SharedData stingShared;
    /// <summary>
    /// Counted by CountSting for every damage call whose attacker carries this component, whoever
    /// owns that minion.
    /// </summary>
    internal static int Stings;
    internal static float LastStingAt;
    /// <summary>
    /// Random start angle per minion, so Cloud spreads the swarm around the orbit instead of
    /// stacking the minions on one point.
    /// </summary>
    private float phase;
    /// <summary>
    /// Cooldown end time shared by all casts; it is reset when the world is left.
    /// </summary>
    private static float readyAt;
    private static float nextCheck;
    private MinionLife life;
    private Character body;

    /// <summary>
    /// Every FirstSwarm in the scene, other players' minions included; Owned filters this set by
    /// keeper.
    /// </summary>
    private static readonly HashSet<FirstSwarm> live = new HashSet<FirstSwarm>();
    /// <summary>
    /// Replaced in Register with half the flint knife's total damage; 5 applies only if Register
    /// never finished.
    /// </summary>
    private static float baseStingDamage = 5f;
    internal static float VanillaInterval = 2f;

    /// <summary>
    /// Tunable attack interval, floored at 0.25 seconds so a low setting cannot make the stings
    /// fire every frame.
    /// </summary>
    internal static float StingInterval => Mathf.Max(0.25f, Tunables.Of("swarm.sting-interval"));

    internal static IEnumerable<GemDef> GrantedGems()
    {
        GemDef gem = GemCatalog.Grant(
            GemId,
            "Lesser Blood Swarm",
            Role.Effect,
            Stat.FirstSwarm,
            ActionSlot.None,
            null,
            Tag.Duration | Tag.Minion | Tag.Physical,
            new[] { Subject.Minion },
            "item:PT_Unique_RingFirstSwarm",
            "Summons up to four mosquitoes, with any weapon or bare hands. They swarm about you and dart straight at your enemies, stinging faster than wild Deathsquitos." +
            " Each reserves 5 stamina for up to 20 seconds. Each point of Dexterity grants them 1% increased damage." +
            " You can hold up to four, plus one per 100 Dexterity (up to two extra) and two per additional skill limit.",
            Array.Empty<Mod>());
        // Cost is 0 because each mosquito reserves stamina through MinionReserve instead of
        // spending it on cast.
        gem.Num("cost", 0f, false);
        gem.Num("cooldown", Cooldown, false);
        gem.Num("duration", Duration, false);
        gem.Num("stamina", ReservationPerMosquito, false);
        gem.Num("count", PerCast, false);
        // Both delegates ignore triggered nodes, so the swarm only comes from a cast by hand.
        gem.SpellCanRun = (node, ev, player) => !GemCast.Triggered(node) && CanCast(player);
        gem.SpellRun = (node, ev, player) =>
        {
            if (!GemCast.Triggered(node))
            {
                Cast(node, player);
            }
        };
        yield return gem;
    }

    internal static int Limit(StatSet stats) =>
        PerCast +
        Mathf.Clamp(Mathf.FloorToInt(Dexterity(stats) / DexterityStep), 0, DexterityLimitBonus) +
        PerSkillLimit * Mathf.Max(0, Mathf.FloorToInt(stats?.Flat(Stat.Limit, Subjects.Of(new[] { Subject.Minion })) ?? 0f));

    internal static string DamageRule() =>
        string.Format(
            L.Id("gem.granted-lesser-blood-swarm.dexterity-damage", "Mosquitoes deal {0} increased damage per Dexterity."),
            1f.ToString("0.##", L.Numbers) + "%");

    internal static string LimitRule() =>
        string.Format(
            L.Id("gem.granted-lesser-blood-swarm.limit-growth", "+{0} to the mosquito limit per {1} Dexterity, up to +{2}. +{3} per additional Skill Limit."),
            1, DexterityStep, DexterityLimitBonus, PerSkillLimit);

    /// <summary>
    /// Null stats count as 0, and negative Dexterity is clamped to 0 before it reaches Limit.
    /// </summary>
    internal static float Dexterity(StatSet stats) => Mathf.Max(0f, stats?.Get(Stat.AttrDexterity) ?? 0f);

    private static float Cost(StatSet stats)
    {
        // The stamina reservation for one mosquito is scaled by the node's CostMore; without a
        // working node the factor is 1, and a negative factor is clamped to 0.
        float reserve = StarterStaves.ReserveOf(ReservationPerMosquito, stats, 1);
        return reserve * Mathf.Max(0f, Node()?.Mods?.CostMore ?? 1f);
    }

    /// <summary>
    /// Linear scan that returns the first working node for this gem in the current scheme, or null.
    /// </summary>
    private static Gems.Node Node()
    {
        Scheme scheme = GemPlayer.Scheme;
        if (scheme == null)
        {
            return null;
        }
        foreach (Gems.Node node in scheme.Nodes.Values)
        {
            if (node.Works && node.Def.Id == GemId)
            {
                return node;
            }
        }
        return null;
    }

    internal static bool IsMinion(Character character) =>
        character != null && character.GetComponent<FirstSwarm>() != null;

    /// <summary>
    /// Compounds per rank above 1: health gains 18 percent per rank and sting damage 12 percent.
    /// Rank 3 health is 12 * 1.18^2, about 16.7.
    /// </summary>
    private static float RankFactor(int rank, bool health) =>
        Mathf.Pow(health ? 1.18f : 1.12f, Mathf.Max(0, rank - 1));

    /// <summary>
    /// A minion whose ZDO lacks a rank, or that has no net view, counts as rank 1.
    /// </summary>
    internal static float RankFactor(Character character, bool health) =>
        RankFactor(character.m_nview?.GetZDO()?.GetInt(RankKey, 1) ?? 1, health);

    internal static float HealthAt(int rank) => BaseHealth * RankFactor(rank, true);

    internal static float StingAt(int rank) => baseStingDamage * RankFactor(rank, false);

    private void Awake()
    {
        life = GetComponent<MinionLife>();
        body = GetComponent<Character>();
        phase = UnityEngine.Random.value * Mathf.PI * 2f;
        live.Add(this);
    }

    private void OnDestroy()
    {
        live.Remove(this);
    }

    private static bool FriendlyFire(StatSet stats) => stats?.Has(Stat.FirstSwarmHostile) ?? false;

    /// <summary>
    /// Sorted by Born ascending, so index 0 is always the oldest living, active minion of this
    /// keeper.
    /// </summary>
    private static List<FirstSwarm> Owned(Player player) =>
        live.Where(minion => minion != null && minion.body != null && !minion.body.IsDead() &&
                minion.life.Active && minion.life.KeeperId == player.GetPlayerID())
            .OrderBy(minion => minion.life.Born)
            .ToList();

    internal static List<Character> Active(Player player) =>
        Owned(player).Select(minion => minion.body).ToList();

    /// <summary>
    /// Returns null when a cast may go ahead, otherwise a localized reason; CanCast and Cast rely
    /// on this same check.
    /// </summary>
    internal static string WhyNot(Player player)
    {
        if (player == null || player.IsDead() || prefab == null ||
            Progress.Current?.Stats?.Has(Stat.FirstSwarm) != true)
        {
            return L.Id("gem.spell.none", "No spell is cast by hand");
        }
        if (Time.time < readyAt)
        {
            return L.Id("gem.first-swarm.cooldown", "Lesser Blood Swarm is on cooldown");
        }
        StatSet stats = Progress.Current.Stats;
        List<FirstSwarm> owned = Owned(player);
        float available = player.GetMaxStamina();
        // At the limit, Cast dismisses the oldest minion first, so its reservation counts as
        // freed. owned[0] exists here because Limit is never below 4.
        if (owned.Count >= Limit(stats))
        {
            available += MinionReserve.AmountOf(owned[0].body.GetZDOID());
        }
        // The first argument is the full pool (max stamina plus what minions already hold), and
        // the second is what this cast may draw on.
        if (!Reservation.Fits(player.GetMaxStamina() + MinionReserve.StaminaHeld, available, Cost(stats)))
        {
            return L.Id("gem.first-swarm.no-reserve", "Not enough free stamina to hold another mosquito");
        }
        return null;
    }

    private static bool CanCast(Player player) => WhyNot(player) == null;

    internal static void Cast(Gems.Node node, Player player)
    {
        if (!CanCast(player))
        {
            return;
        }
        StatSet stats = Progress.Current.Stats;
        // Adding the Minion subject lets duration modifiers that target minions stretch the
        // lifetime.
        Subjects scope = SkillReach.Scope(node);
        scope.Add(Subject.Minion);
        float seconds = SkillReach.Duration(node, Duration, scope);
        float cost = Cost(stats);
        List<FirstSwarm> owned = Owned(player);
        int limit = Limit(stats);
        int spawned = 0;
        for (int i = 0; i < PerCast; i++)
        {
            // Recomputed on every pass because owned changes in the loop. With limit 4 and four
            // owned minions, each of the four spawns replaces the current oldest.
            FirstSwarm oldest = owned.Count >= limit ? owned[0] : null;
            float available = player.GetMaxStamina() +
                (oldest == null ? 0f : MinionReserve.AmountOf(oldest.body.GetZDOID()));
            // Spawning happens before the oldest is dismissed, so a failed spawn or a reservation
            // that does not fit leaves the swarm unchanged and ends the loop.
            if (!Reservation.Fits(player.GetMaxStamina() + MinionReserve.StaminaHeld, available, cost) ||
                !Spawn(player, node, seconds, cost, out FirstSwarm minion))
            {
                break;
            }
            if (oldest != null)
            {
                oldest.life.Dismiss();
                owned.RemoveAt(0);
            }
            owned.Add(minion);
            // The reservation is keyed by the new minion's ZDOID; that is the key WhyNot and Cast
            // read back when this minion later becomes the oldest.
            MinionReserve.Hold(minion.body.GetZDOID(), cost, seconds, false, null, true);
            spawned++;
        }
        // A cast that spawned nothing does not start the cooldown.
        if (spawned > 0)
        {
            readyAt = Time.time + Cooldowns.Of(Cooldown * node.Mods.CooldownMore, Subject.PassiveEffect);
        }
    }

    private static bool Spawn(Player player, Gems.Node node, float seconds, float cost, out FirstSwarm minion)
    {
        // Random point up to 1.5 m around the player horizontally and 0.6 m above the centre
        // point.
        Vector2 offset = UnityEngine.Random.insideUnitCircle * 1.5f;
        Vector3 position = player.GetCenterPoint() + new Vector3(offset.x, 0.6f, offset.y);
        GameObject instance = Instantiate(prefab, position, player.transform.rotation);
        minion = instance.GetComponent<FirstSwarm>();
        ZNetView view = instance.GetComponent<ZNetView>();
        // An instance without a valid net view or component is destroyed and reported as failed,
        // and the caller stops casting.
        if (view == null || !view.IsValid() || minion == null)
        {
            Destroy(instance);
            return false;
        }
        ZDO zdo = view.GetZDO();
        zdo.Set("pt_minion_born", ZNet.instance.GetTime().Ticks);
        zdo.Set("pt_minion_keeper", player.GetPlayerID());
        zdo.Set("pt_tamer", player.GetPlayerID());
        // life0 holds the base duration and life the duration after modifiers.
        zdo.Set("pt_minion_life0", Duration);
        zdo.Set("pt_minion_life", seconds);
        zdo.Set("pt_minion_cost", cost);
        zdo.Set("pt_minion_stamina", true);
        // Stored so RankFactor can scale any copy of this minion from its ZDO.
        zdo.Set(RankKey, node.Rank);
        SummonBoardLink.Bind(zdo, player, node, false);
        CreatureBonuses.MarkGem(zdo, GemId);
        minion.body.SetTamed(true);
        MonsterAI ai = instance.GetComponent<MonsterAI>();
        if (ai != null)
        {
            // Tame runs on each instance as well as on the prefab, and the keeper becomes the
            // follow target.
            Tame(ai);
            ai.MakeTame();
            ai.SetFollowTarget(player.gameObject);
            ai.Alert();
        }
        SpellLooks.Play(SpellLooks.Look.BroodCall, position, Vector3.up, 0.65f, SpellLooks.Tone.None, null, 0f, default(Vector3), 0f);
        EnemyDifficulty.Ensure(minion.body);
        // Health is filled after EnemyDifficulty.Ensure, so the minion starts at the adjusted
        // maximum.
        minion.body.SetHealth(minion.body.GetMaxHealth());
        // Begin runs last, after every ZDO field it may read has been written.
        minion.life.Begin();
        return true;
    }

    /// <summary>
    /// Returns the keeper's last hit only if it was marked within 50,000,000 ticks, which is 5
    /// seconds at 100 ns per tick. It must also be alive, untamed, not a player, within range and
    /// an enemy of this minion; otherwise it returns null.
    /// </summary>
    internal static Character PreferredTarget(Character character, Player keeper, float range)
    {
        ZDO zdo = keeper?.m_nview?.GetZDO();
        if (zdo == null || ZNet.instance == null)
        {
            return null;
        }
        long markedAt = zdo.GetLong(TargetTimeKey, 0L);
        if (markedAt == 0L || ZNet.instance.GetTime().Ticks - markedAt > 50000000L)
        {
            return null;
        }
        Character target = ZNetScene.instance?.FindInstance(zdo.GetZDOID(TargetKey))?.GetComponent<Character>();
        if (target == null || target.IsDead() || target.IsTamed() || target.IsPlayer() ||
            !(Vector3.Distance(character.transform.position, target.transform.position) <= range) ||
            !BaseAI.IsEnemy(character, target))
        {
            return null;
        }
        return target;
    }

    /// <summary>
    /// Makes the AI circle its target at all times and hop at short random intervals. It also
    /// removes the pause between attacks and keeps flight between 0.8 m and 1.5 m at the low end,
    /// with 0.8 m of headroom above that.
    /// </summary>
    private static void Tame(MonsterAI ai)
    {
        ai.m_circleTargetInterval = 0f;
        ai.m_circulateWhileCharging = ai.m_circulateWhileChargingFlying = true;
        ai.m_randomMoveRange = Tunables.Of("swarm.hop");
        ai.m_randomCircleInterval = 0.35f;
        ai.m_flyAltitudeMin = Mathf.Clamp(ai.m_flyAltitudeMin, 0.8f, 1.5f);
        ai.m_flyAltitudeMax = ai.m_flyAltitudeMin + 0.8f;
        ai.m_minAttackInterval = 0f;
        ai.m_fleeIfHurtWhenTargetCantBeReached = false;
    }

    [HarmonyPatch(typeof(Player), "Update")]
    private static class KeepSwarm
    {
        /// <summary>
        /// Runs for the local player at most every 0.2 s. The flag is written only when it changes,
        /// to avoid redundant ZDO writes.
        /// </summary>
        private static void Postfix(Player __instance)
        {
            if (__instance != Player.m_localPlayer || Time.time < nextCheck)
            {
                return;
            }
            nextCheck = Time.time + 0.2f;
            StatSet stats = Progress.Current?.Stats;
            ZDO zdo = __instance.m_nview != null && __instance.m_nview.IsValid() ? __instance.m_nview.GetZDO() : null;
            bool friendly = FriendlyFire(stats);
            if (stingShared != null)
            {
                // All swarm stings share this data, so one assignment retunes every mosquito.
                stingShared.m_aiAttackInterval = StingInterval;
            }
            if (zdo != null && zdo.GetBool(FriendlyKey, false) != friendly)
            {
                zdo.Set(FriendlyKey, friendly);
            }
            if (live.Count == 0)
            {
                return;
            }
            // Limit stays 0 when the player is dead, has lost the stat or has the node as a
            // trigger, so every owned mosquito is then dismissed.
            int limit = 0;
            if (!__instance.IsDead() && stats?.Has(Stat.FirstSwarm) == true)
            {
                var node = GemGrants.NodeOf(Stat.FirstSwarm);
                if (node != null && !GemCast.Triggered(node))
                {
                    limit = Limit(stats);
                }
            }
            List<FirstSwarm> owned = Owned(__instance);
            // Oldest first: with 7 owned and a limit of 6, only owned[0] is dismissed.
            int excess = Mathf.Max(0, owned.Count - limit);
            for (int i = 0; i < excess; i++)
            {
                owned[i].life.Dismiss();
            }
        }
    }

    [HarmonyPatch(typeof(BaseAI), "IsEnemy", new Type[] { typeof(Character), typeof(Character) })]
    private static class CanHitSwarm
    {
        // Only turns a non-enemy pair into enemies, and only for a player hitting their own
        // mosquito. The local player uses their own stats; a remote player's choice is read from
        // the flag published on their ZDO.
        private static void Postfix(Character __0, Character __1, ref bool __result)
        {
            if (__result || !(__0 is Player attacker) || __1 == null || !__1.TryGetComponent(out FirstSwarm swarm))
            {
                return;
            }
            if (swarm.life == null || swarm.life.KeeperId != attacker.GetPlayerID())
            {
                return;
            }
            if (attacker == Player.m_localPlayer)
            {
                __result = FriendlyFire(Progress.Current?.Stats);
                return;
            }
            if (attacker.m_nview != null && attacker.m_nview.IsValid())
            {
                __result = attacker.m_nview.GetZDO().GetBool(FriendlyKey, false);
            }
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class RecordTarget
    {
        /// <summary>
        /// Marks a non-player, untamed enemy when the local player deals positive damage to it
        /// while holding the skill. The target's ZDOID and the tick time go on the player's ZDO for
        /// PreferredTarget.
        /// </summary>
        private static void Postfix(Character __instance, HitData hit)
        {
            if (!(hit?.GetAttacker() is Player attacker) || attacker != Player.m_localPlayer ||
                __instance == null || __instance.IsPlayer() || __instance.IsTamed() ||
                hit.GetTotalDamage() <= 0f ||
                Progress.Current?.Stats?.Has(Stat.FirstSwarm) != true ||
                !BaseAI.IsEnemy(attacker, __instance))
            {
                return;
            }
            ZDO zdo = attacker.m_nview?.GetZDO();
            if (zdo == null || ZNet.instance == null)
            {
                return;
            }
            zdo.Set(TargetKey, __instance.GetZDOID());
            zdo.Set(TargetTimeKey, ZNet.instance.GetTime().Ticks);
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "Awake")]
    private static class Register
    {
        /// <summary>
        /// Low priority lets other postfixes run first. The early return below keeps this to one
        /// build per session, because the clones survive scene loads.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Postfix(ZNetScene __instance)
        {
            if (prefab != null)
            {
                return;
            }
            GameObject mosquito = __instance.GetPrefab("Deathsquito");
            Humanoid humanoid = mosquito?.GetComponent<Humanoid>();
            GameObject sting = humanoid?.m_defaultItems?.FirstOrDefault(
                item => item != null && item.GetComponent<ItemDrop>() != null);
            ItemDrop knife = ObjectDB.instance?.GetItemPrefab("KnifeFlint")?.GetComponent<ItemDrop>();
            // If any source is missing, prefab stays null and casting remains disabled.
            if (humanoid == null || sting == null || knife == null)
            {
                return;
            }

            GameObject holder = new GameObject("PT_FirstSwarmPrefabs");
            // The holder is inactive, so the template clones under it stay dormant and never act
            // as live creatures.
            holder.SetActive(false);
            DontDestroyOnLoad(holder);

            GameObject stingItem = Instantiate(sting, holder.transform);
            stingItem.name = "PT_FirstSwarmSting";
            ItemDrop drop = stingItem.GetComponent<ItemDrop>();
            // Item data and shared data are both copied, so retuning the sting does not change the
            // wild mosquito's sting. MemberwiseClone is protected, hence the reflection call; it
            // makes a shallow copy.
            drop.m_itemData = drop.m_itemData.Clone();
            MethodInfo memberwiseClone = AccessTools.Method(typeof(object), "MemberwiseClone");
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared =
                (ItemDrop.ItemData.SharedData)memberwiseClone.Invoke(drop.m_itemData.m_shared, null);
            drop.m_itemData.m_dropPrefab = stingItem;
            // Example: a knife totalling 20 damage gives a 10 pierce sting at rank 1.
            baseStingDamage = 0.5f * knife.m_itemData.m_shared.m_damages.GetTotalDamage();
            shared.m_damages = new HitData.DamageTypes { m_pierce = baseStingDamage };
            shared.m_damagesPerLevel = default(HitData.DamageTypes);
            // An interval of 0.05 s or less is treated as unset and replaced by 2 s.
            VanillaInterval = shared.m_aiAttackInterval > 0.05f ? shared.m_aiAttackInterval : 2f;
            shared.m_aiAttackInterval = StingInterval;
            stingShared = shared;
            Content.Item(stingItem);

            prefab = Instantiate(mosquito, holder.transform);
            prefab.name = PrefabId;
            Humanoid character = prefab.GetComponent<Humanoid>();
            character.m_health = BaseHealth;
            character.m_faction = Character.Faction.Players;
            character.m_name = L.Id("creature.PT_FirstSwarmMosquito.name", "Swarm Mosquito");
            character.m_defaultItems = new[] { stingItem };
            MonsterAI ai = prefab.GetComponent<MonsterAI>();
            if (ai != null)
            {
                ai.m_attackPlayerObjects = false;
                ai.m_despawnInDay = false;
                Tame(ai);
            }
            // Colliders also shrink with the scale, so growing them by 1.5 leaves them at half the
            // original world size.
            prefab.transform.localScale /= 3f;
            foreach (CapsuleCollider collider in prefab.GetComponentsInChildren<CapsuleCollider>(true))
            {
                collider.radius *= 1.5f;
                collider.height *= 1.5f;
            }
            ZSyncTransform sync = prefab.GetComponent<ZSyncTransform>();
            if (sync != null)
            {
                // Scale syncing lets other clients see the reduced size.
                sync.m_syncScale = true;
            }
            foreach (CharacterDrop characterDrop in prefab.GetComponentsInChildren<CharacterDrop>(true))
            {
                // Removing the drop components means dead mosquitoes leave no loot.
                DestroyImmediate(characterDrop);
            }
            Minions.Tag(prefab);
            prefab.AddComponent<MinionLife>();
            prefab.AddComponent<FirstSwarm>();
            Content.Prefab(prefab);
            EnemyDifficulty.SetStage(PrefabId, EnemyDifficulty.Stage.Meadows);
        }
    }

    [HarmonyPatch(typeof(BaseAI), "Follow")]
    private static class Cloud
    {
        /// <summary>
        /// Replaces Follow for swarm minions only: they orbit the followed character at the tunable
        /// radius, 0.8 radians per second, bobbing 0.5 ± 0.35 m. They stop within 0.5 m of the
        /// goal, and the last MoveTo argument is true only when more than 6 m from the followed
        /// object. Returning false skips the original method.
        /// </summary>
        private static bool Prefix(BaseAI __instance, GameObject go, float dt)
        {
            if (go == null || !__instance.TryGetComponent(out FirstSwarm swarm))
            {
                return true;
            }
            Character followed = go.GetComponent<Character>();
            Vector3 center = followed != null ? followed.GetCenterPoint() : go.transform.position + Vector3.up;
            float radius = Tunables.Of("swarm.cloud");
            float angle = swarm.phase + Time.time * 0.8f;
            Vector3 goal = center + new Vector3(
                Mathf.Cos(angle) * radius,
                0.5f + 0.35f * Mathf.Sin(angle * 1.7f + swarm.phase),
                Mathf.Sin(angle) * radius);
            if (Vector3.Distance(goal, __instance.transform.position) < 0.5f)
            {
                __instance.StopMoving();
            }
            else
            {
                __instance.MoveTo(dt, goal, 0.2f, Vector3.Distance(go.transform.position, __instance.transform.position) > 6f);
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class CountSting
    {
        private static void Postfix(HitData hit)
        {
            if (hit?.GetAttacker() is Character attacker && attacker.TryGetComponent(out FirstSwarm _))
            {
                Stings++;
                LastStingAt = Time.time;
            }
        }
    }

    [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
    private static class LeaveWorld
    {
        /// <summary>
        /// Resets statics so a new world starts with no cooldown and no stale minion references.
        /// </summary>
        private static void Postfix()
        {
            readyAt = 0f;
            nextCheck = 0f;
            live.Clear();
        }
    }
}
