/*
 * Ties taming, breeding, hunting and ranged attacks to player stats through Harmony patches. A
 * tamed animal's keeper is stored as a player ID in its ZDO. The ZDO owner writes it when taming
 * completes, choosing the nearest player, and otherwise a local player who interacts with an
 * already-tamed unclaimed animal claims it by RPC. Keeper and KeeperStat read that player's stats,
 * or the nearest player's when no keeper is recorded; the feed-duration and breed-chance patches
 * use them to scale a game field in a prefix and restore it in the postfix. Further patches add
 * extra skin drops, tighten projectile spread and lengthen projectile flight for the local player.
 */
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Taming keeper, minion/summon booleans, skinning drops, accuracy, projectile stats.</summary>
    public static class TamingHunting
    {
        private const string TamerKey = "pt_tamer";
        private const string ClaimRpc = "PT_Tamer";

        private static StatSet S
        {
            // Null when no progress is loaded, and each caller falls back to 0 in that case.
            get { return Progress.Current?.Stats; }
        }

        /// <summary>Who counts as the animal's keeper: the player who tamed it, or the one nearest while untamed.</summary>
        public static Player Keeper(Component animal)
        {
            if (animal == null) { return null; }
            ZNetView view = animal.GetComponent<ZNetView>();
            // An ID of 0 means no keeper has been recorded, which also covers animals without a
            // valid network view.
            long owner = view != null && view.IsValid() ? view.GetZDO().GetLong(TamerKey, 0L) : 0L;
            // An animal without a recorded keeper is credited to the nearest player within 30 m.
            if (owner == 0L) { return Player.GetClosestPlayer(animal.transform.position, 30f); }
            foreach (Player p in Player.GetAllPlayers())
            {
                if (p != null && p.GetPlayerID() == owner) { return p; }
            }
            // A recorded keeper who is not among the current players gives null rather than
            // falling back to the nearest player.
            return null;
        }

        public static float KeeperStat(Component animal, Stat stat)
        {
            return ElementalBonuses.Read(Keeper(animal), stat);
        }

        /// <summary>What counts as being with this animal's keeper, as a damage subject - `near` for a minion, `fed` for
        /// a tamed animal.</summary>
        public static Subject DamageState(Character animal, Player keeper, bool minion)
        {
            // A minion gets NearKeeper while within the companion.near.range tunable, compared as
            // squared distances. Any other animal gets FedCompanion while tameable and not hungry,
            // a check that goes through the feed-duration patch below.
            if (animal == null || keeper == null) { return Subject.None; }
            if (minion)
            {
                float near = Tunables.Of("companion.near.range");
                return (animal.transform.position - keeper.transform.position).sqrMagnitude <= near * near ? Subject.NearKeeper : Subject.None;
            }
            Tameable tame = animal.GetComponent<Tameable>();
            return tame != null && !tame.IsHungry() ? Subject.FedCompanion : Subject.None;
        }

        public static bool IsSummoned(Component c)
        {
            // Accepts either the Character itself or any component on the same object.
            Character ch = c as Character ?? c?.GetComponent<Character>();
            return CreatureTags.Has(ch, CreatureTags.Mark.Summoned);
        }

        public static bool IsMinion(Component c)
        {
            Character ch = c as Character ?? c?.GetComponent<Character>();
            return CreatureTags.Minion(ch);
        }

        private static bool Skinnable(GameObject item)
        {
            if ((Object)item == null) { return false; }
            ItemDrop.ItemData data = item.GetComponent<ItemDrop>()?.m_itemData;
            if (data?.m_shared == null) { return false; }
            // Anything with food value counts as skinnable, which covers meat; otherwise the
            // prefab name must end in Hide or Pelt or be LeatherScraps.
            if (data.m_shared.m_food > 0f) { return true; }
            string name = Utils.GetPrefabName(item);
            return name.EndsWith("Hide") || name.EndsWith("Pelt") || name == "LeatherScraps";
        }

        /// <summary>How much of the spread's random part the shooter keeps - 1 for no accuracy, less at Accuracy% stacked
        /// up to its 70% cap.</summary>
        public static float AccuracyFactor(StatSet stats, Attack attack)
        {
            return AccuracyFactor(stats?.Get(Stat.AccuracyPct, attack == null ? Subjects.None : Subjects.Weapon(WeaponAffixes.For(attack))) ?? 0f);
        }

        public static float AccuracyFactor(float bonus)
        {
            // A bonus of 0.25 gives 0.75, a bonus of 0.9 is capped to give 0.3, and a negative
            // bonus gives 1.
            return 1f - Mathf.Clamp(bonus, 0f, 0.7f);
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.DecreaseRemainingTime))]
        private static class Tameable_DecreaseRemainingTime
        {
            /// <summary>
            /// One list is reused across calls to avoid allocating it each time.
            /// </summary>
            private static readonly List<Player> near = new List<Player>();

            private static void Prefix(Tameable __instance, ref float time)
            {
                near.Clear();
                Player.GetPlayersInRange(__instance.transform.position, __instance.m_tamingSpeedMultiplierRange, near);
                float bonus = 0f;
                // Only the strongest nearby player's bonus counts, with no stacking, and it is
                // capped at 3: a bonus of 0.5 makes each decrement 1.5 times as large.
                foreach (Player p in near) { bonus = Mathf.Max(bonus, ElementalBonuses.Read(p, Stat.TamingSpeedPct)); }
                if (bonus > 0f) { time *= 1f + Mathf.Min(3f, bonus); }
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Tame))]
        private static class Tameable_Tame
        {
            private static void Postfix(Tameable __instance)
            {
                ZNetView view = __instance.m_nview;
                // Only the ZDO owner writes the keeper, and only once the animal is actually
                // tamed.
                if (view == null || !view.IsValid() || !view.IsOwner() || !__instance.IsTamed()) { return; }
                Player player = Player.GetClosestPlayer(__instance.transform.position, 30f);
                // An existing keeper is never overwritten.
                if (player != null && view.GetZDO().GetLong(TamerKey, 0L) == 0L) { view.GetZDO().Set(TamerKey, player.GetPlayerID()); }
            }
        }

        [HarmonyPatch(typeof(Tameable), "Awake")]
        private static class Tameable_Awake
        {
            private static void Postfix(Tameable __instance)
            {
                ZNetView view = __instance.m_nview;
                if (view == null || !view.IsValid()) { return; }
                // The handler applies a claim only on the owner, ignores zero IDs, and keeps the
                // first keeper that was set.
                view.Register<long>(ClaimRpc, (sender, id) =>
                {
                    if (view.IsOwner() && id != 0L && view.GetZDO().GetLong(TamerKey, 0L) == 0L) { view.GetZDO().Set(TamerKey, id); }
                });
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.Interact))]
        private static class Tameable_Interact
        {
            private static void Postfix(Tameable __instance, Humanoid user, bool hold, bool alt)
            {
                ZNetView view = __instance.m_nview;
                // Only plain interactions made by the local player can claim.
                if (hold || alt || user is not Player player || player != Player.m_localPlayer || view == null || !view.IsValid()) { return; }
                // Asks the handler registered in Awake to record this player when no keeper is set
                // yet.
                if (__instance.IsTamed() && view.GetZDO().GetLong(TamerKey, 0L) == 0L) { view.InvokeRPC(ClaimRpc, player.GetPlayerID()); }
            }
        }

        [HarmonyPatch(typeof(Tameable), nameof(Tameable.IsHungry))]
        private static class Tameable_IsHungry
        {
            /// <summary>
            /// The original duration goes into __state and is written back in the Postfix, so the
            /// scaled value exists only during this IsHungry call. For example, a bonus of 0.5
            /// turns 600 s into 900 s, and the bonus is capped at 2, which triples the duration.
            /// </summary>
            private static void Prefix(Tameable __instance, out float __state)
            {
                __state = __instance.m_fedDuration;
                float bonus = TamingHunting.KeeperStat(__instance, Stat.FeedDurationPct);
                if (bonus > 0f) { __instance.m_fedDuration *= 1f + Mathf.Min(2f, bonus); }
            }

            private static void Postfix(Tameable __instance, float __state)
            {
                __instance.m_fedDuration = __state;
            }
        }

        [HarmonyPatch(typeof(Procreation), nameof(Procreation.Procreate))]
        private static class Procreation_Procreate
        {
            private static void Prefix(Procreation __instance, out float __state)
            {
                __state = __instance.m_pregnancyChance;
                // A 0.3 chance with a bonus of 0.5 becomes 0.45; the bonus is capped at 2, and the
                // result is clamped to 1.
                float bonus = Mathf.Min(2f, TamingHunting.KeeperStat(__instance, Stat.BreedChancePct));
                if (bonus > 0f) { __instance.m_pregnancyChance = Mathf.Clamp01(__state * (1f + bonus)); }
            }

            private static void Postfix(Procreation __instance, float __state)
            {
                // Restores the original chance so the scaling never persists between calls.
                __instance.m_pregnancyChance = __state;
            }
        }

        [HarmonyPatch(typeof(CharacterDrop), nameof(CharacterDrop.GenerateDropList))]
        private static class CharacterDrop_GenerateDropList
        {
            private static void Postfix(CharacterDrop __instance, List<KeyValuePair<GameObject, int>> __result)
            {
                Player player = Player.m_localPlayer;
                if (__result == null || __result.Count == 0 || player == null) { return; }
                Character animal = __instance.m_character;
                // Applies only when the local player is within 40 m of a non-player creature whose
                // drops are being generated.
                if (animal == null || animal.IsPlayer() || Vector3.Distance(player.transform.position, animal.transform.position) > 40f) { return; }
                List<KeyValuePair<GameObject, int>> skins = __result.FindAll(d => Skinnable(d.Key));
                float chance = TamingHunting.S?.Get(Stat.ExtraChance, Subjects.Of(Subject.Hide).Slotted()) ?? 0f;
                if (skins.Count == 0) { return; }
                // ChainRolls turns the local player's hide extra-chance into a count of extra
                // drops.
                int bonus = ChainRolls.Roll(chance);
                if (bonus <= 0) { return; }
                for (int i = 0; i < bonus; i++)
                {
                    // Each extra drop is a single item copied from a randomly chosen skinnable
                    // entry, so the same kind can be picked more than once.
                    KeyValuePair<GameObject, int> d = skins[Random.Range(0, skins.Count)];
                    __result.Add(new KeyValuePair<GameObject, int>(d.Key, 1));
                }
                Gathering.Bonus(player, null, animal.GetCenterPoint(), bonus, true);
            }
        }

        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class Attack_Start
        {
            private static void Postfix(Attack __instance, Humanoid character, ItemDrop.ItemData weapon, bool __result)
            {
                // Applies only to successful starts of projectile attacks by the local player.
                if (!__result || (Object)character != (Object)Player.m_localPlayer || !ProjectileMods.FiresProjectile(__instance, weapon)) { return; }
                float factor = AccuracyFactor(S, __instance);
                // A factor of 1 means there is no accuracy bonus, so the attack is left unchanged.
                if (factor == 1f) { return; }
                __instance.m_projectileAccuracy *= factor;
                __instance.m_projectileAccuracyMin *= factor;
            }
        }

        [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
        private static class Projectile_Setup
        {
            private static void Postfix(Projectile __instance, Character owner, ItemDrop.ItemData item)
            {
                // Only projectiles owned by the local player are changed.
                if ((Object)__instance == (Object)null || (Object)owner != (Object)Player.m_localPlayer) { return; }
                Skills.SkillType? skill = item?.m_shared?.m_skillType;
                Subjects weapon = skill == Skills.SkillType.Bows ? Subjects.Of(Subject.Bows) : skill == Skills.SkillType.Crossbows ? Subjects.Of(Subject.Crossbows) : Subjects.None;
                // A longer flight and a flatter arc carry the projectile farther.
                float longer = Mathf.Min(1f, TamingHunting.S?.Get(Stat.ArrowRangePct, weapon) ?? 0f);
                // The value is capped at 1. A value of 0.4 multiplies lifetime by 1.4 and gravity
                // by 0.8, and at the cap lifetime doubles and gravity halves.
                if (longer <= 0f) { return; }
                __instance.m_ttl *= 1f + longer;
                __instance.m_gravity *= 1f - longer * 0.5f;
            }
        }
    }
}
