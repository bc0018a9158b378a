/*
 * Makes wild creatures tameable and lets them tame only while the perk is in play. When the scene
 * wakes, each prefab without a Tameable that has an AnimalAI, or that has a MonsterAI and a name
 * in Extra, goes to Convert. Convert adds a Tameable copied from the boar or wolf template, swaps
 * a grazer's AnimalAI for a BeastAI, and records the prefab's name hash in Beasts. Every three
 * seconds the local player with the perk stamps nearby untamed converted creatures with the
 * current network time. A converted creature's taming update runs only while such a stamp is under
 * twelve seconds old.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Jotunn.Extensions;
using Jotunn.Entities;

namespace PassiveTree
{
    /// <summary>
    /// Stat Any Beast: wild creatures without a Tameable get one, cloned from the boar (grazers)
    /// or the wolf (hostile beasts), together with a brain that can eat and follow.
    /// Taming only progresses while a player with the perk has recently been close.
    /// </summary>
    public static class CraftBeast
    {
        private const string Mark = "beast";

        /// <summary>Next time the local player stamps nearby beasts.</summary>
        private static float nextMark;
        /// <summary>
        /// S and Has read the current progress's stats; with no current progress Has is false, so
        /// the perk-gated patches do nothing.
        /// </summary>
        private static StatSet S => Progress.Current?.Stats;
        private static bool Has(Stat s) => S?.Has(s) ?? false;
        /// <summary>
        /// Names of MonsterAI prefabs that the scene patch also converts; other MonsterAI creatures
        /// are left as they are.
        /// </summary>
        private static readonly HashSet<string> Extra = new HashSet<string> { "Neck", "Bjorn", "Unbjorn" };

        /// <summary>
        /// Stable hash codes of converted prefab names. IsBeast matches a live creature by its ZDO
        /// prefab hash against this set, so the taming patches touch only creatures converted here.
        /// </summary>
        internal static readonly HashSet<int> Beasts = new HashSet<int>();

        /// <summary>
        /// Convert's outcome: No when nothing could be done, Now when this call added the Tameable,
        /// Already when the prefab had one.
        /// </summary>
        internal enum Made { No, Now, Already }

        /// <summary>Every field the type itself declares — copied blindly onto a clone.</summary>
        private static void CopyFields(Type type, object from, object to)
        {
            // DeclaredOnly limits the copy to fields the given type declares, so one call per
            // level of the hierarchy decides which source supplies which layer. Constants and
            // readonly fields are skipped, and a field that throws on get or set keeps the clone's
            // value. Reference-typed fields are copied as references, so clone and source share
            // those objects.
            foreach (FieldInfo f in type.GetFields(BindingFlags.Instance | BindingFlags.Public |
                                                   BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                if (f.IsLiteral || f.IsInitOnly) continue;
                try { f.SetValue(to, f.GetValue(from)); } catch { /* a field you can't clone is skipped */ }
            }
        }

        /// <summary>
        /// Makes a prefab tameable in place: grazers get a BeastAI in place of their AnimalAI,
        /// hostile beasts keep their MonsterAI and get the wolf's food if they have none.
        /// </summary>
        internal static Made Convert(ZNetScene scene, GameObject go)
        {
            if (scene == null || go == null) return Made.No;
            if (go.GetComponent<Tameable>() != null) return Made.Already;

            Character ch = go.GetComponent<Character>();
            if (ch == null || ch.IsBoss() || ch is Player) return Made.No;

            // the boar and the wolf are the templates
            GameObject m;
            GameObject w;
            // Both templates must exist with a MonsterAI and a Tameable; otherwise the prefab is
            // left untouched and No is returned.
            MonsterAI brain = (m = scene.GetPrefab("Boar"))?.GetComponent<MonsterAI>();
            MonsterAI wolf = (w = scene.GetPrefab("Wolf"))?.GetComponent<MonsterAI>();
            Tameable meat = m?.GetComponent<Tameable>();
            Tameable wolfMeat = w?.GetComponent<Tameable>();
            if (brain == null || wolf == null || meat == null || wolfMeat == null) return Made.No;

            // only creatures with an AI can be converted
            AnimalAI animal = go.GetComponent<AnimalAI>();
            MonsterAI hostile = go.GetComponent<MonsterAI>();
            if (animal == null && hostile == null) return Made.No;

            if (animal != null)
            {
                // For a grazer the BaseAI layer comes from its own AnimalAI, keeping its own
                // movement and senses. The MonsterAI layer, including the consume settings, comes
                // from the boar.
                BeastAI ai = go.AddComponent<BeastAI>();
                CopyFields(typeof(BaseAI), animal, ai);
                CopyFields(typeof(MonsterAI), brain, ai);
                // A fresh list, so the beast does not share the boar's consume list that
                // CopyFields copied by reference.
                ai.m_consumeItems = new List<ItemDrop>(brain.m_consumeItems);
                // Destroyed at once, with asset destruction allowed, so the prefab keeps only the
                // BeastAI brain; after this, animal compares equal to null under Unity's
                // overloaded equality.
                UnityEngine.Object.DestroyImmediate(animal, true);
            }
            else if (hostile.m_consumeItems == null || hostile.m_consumeItems.Count == 0)
            {
                // Hostile beasts keep their own food if they have any; only a missing or empty
                // list is filled with a copy of the wolf's.
                hostile.m_consumeItems = new List<ItemDrop>(wolf.m_consumeItems);
            }

            Tameable t = go.AddComponent<Tameable>();
            // The cast to object bypasses Unity's null check on the destroyed AnimalAI, so this
            // tests whether the prefab had one: grazers get the boar's Tameable settings, hostile
            // beasts the wolf's.
            CopyFields(typeof(Tameable), (object)animal != null ? meat : wolfMeat, t);
            // The template's saddle is not carried over, so BeastAI's riding branch stays off for
            // converted creatures.
            t.m_saddle = null;
            t.m_saddleItem = null;
            t.m_commandable = true;   // tamed beasts can be told to follow or stay

            // Keyed by the prefab name's stable hash, the value IsBeast reads back from a live
            // creature's ZDO.
            Beasts.Add(go.name.GetStableHashCode());
            return Made.Now;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class Scene_Awake
        {
            /// <summary>
            /// VeryHigh priority runs this postfix ahead of lower-priority postfixes on the same
            /// method, so those see the converted prefabs.
            /// </summary>
            [HarmonyPriority(Priority.VeryHigh)]
            private static void Postfix(ZNetScene __instance)
            {
                try
                {
                    int made = 0;
                    foreach (GameObject go in new List<GameObject>(__instance.m_prefabs))
                    {
                        // type gate: an AnimalAI prefab, or the extra MonsterAI names below
                        if (go == null || go.GetComponent<Tameable>() != null) continue;
                        // A prefab passes when it has an AnimalAI, or when its name is in Extra
                        // and it has a MonsterAI; every other prefab is skipped before Convert.
                        bool barred = Extra.Contains(go.name) && go.GetComponent<MonsterAI>() != null;
                        if (go.GetComponent<AnimalAI>() == null && !barred) continue;

                        if (Convert(__instance, go) == Made.Now) made++;
                    }
                    // Logs only when at least one prefab was converted. An exception is logged as
                    // a warning and ends the pass, and prefabs converted before it stay converted.
                    if (made > 0) Plugin.Log?.LogInfo($"[Any Beast] приручаемыми стали {made} видов зверей");
                }
                catch (Exception e) { Plugin.Log?.LogWarning("any beast: " + e); }
            }
        }

        private static bool IsBeast(Component c)
        {
            // Needs a valid ZNetView; a component without one, or with an invalid one, is never a
            // beast.
            ZNetView v = c != null ? c.GetComponent<ZNetView>() : null;
            return v != null && v.IsValid() && Beasts.Contains(v.GetZDO().GetPrefab());
        }

        [HarmonyPatch(typeof(Tameable), "TamingUpdate")]
        private static class Tame_Update
        {
            private static bool Prefix(Tameable __instance)
            {
                // Non-beasts run the original TamingUpdate unchanged. For a beast it runs only
                // while the stamped value is under 12 seconds old: stamped at 100 s, it runs at
                // 111.9 s and is skipped from 112 s until a new stamp. Without a ZNet instance it
                // is skipped.
                if (!IsBeast(__instance)) return true;
                float stamped = Credit.Bonus(__instance.m_nview, Mark);
                return ZNet.instance != null && ZNet.instance.GetTimeSeconds() - stamped < 12;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Mark
        {
            private static void Postfix(Player __instance)
            {
                // Runs for the local player only, at most once every 3 seconds of Time.time, and
                // only while the perk is held.
                if (__instance != Player.m_localPlayer || Time.time < nextMark || !Has(Stat.AnyBeast)) return;
                nextMark = Time.time + 3f;

                // Stamps use network time, not Time.time, because the taming check compares them
                // with ZNet.GetTimeSeconds. With a stamp every 3 seconds, the 12-second window
                // survives a few missed ticks.
                float now = (float)ZNet.instance.GetTimeSeconds();
                foreach (Character c in Character.GetAllCharacters())
                {
                    if (c == null || c.IsTamed() || c.IsDead() || !IsBeast(c)) continue;
                    // Only untamed, living converted creatures within 25 m are stamped.
                    if (Vector3.Distance(c.transform.position, __instance.transform.position) > 25f) continue;
                    Credit.Stamp(c.m_nview, __instance, (Mark, now));
                }
            }
        }

        [HarmonyPatch(typeof(Tameable), "GetHoverText")]
        private static class Tame_Hover
        {
            private static void Postfix(Tameable __instance, ref string __result)
            {
                // The hint is added only for untamed converted creatures, and only for a player
                // holding the perk.
                if (!IsBeast(__instance) || __instance.IsTamed() || !Has(Stat.AnyBeast)) return;
                __result += "\n<color=#C9CFD6>" + L.Id("ui.beast.tame", "Can be tamed: drop food nearby and stay close") + "</color>";
            }
        }
    }

    /// <summary>
    /// The brain given to converted grazers: flees from enemies while wild, follows and
    /// holds its patrol point when tamed, and walks to food to eat while hungry.
    /// </summary>
    public class BeastAI : MonsterAI
    {
        public override bool UpdateAI(float dt)
        {
            // Only the ZDO owner runs the brain; other clients mirror the alert flag from the ZDO
            // and report no update.
            if (!m_nview.IsValid()) return false;
            if (!m_nview.IsOwner())
            {
                m_alerted = m_nview.GetZDO().GetBool(ZDOVars.s_alert, false);
                return false;
            }
            base.UpdateTakeoffLanding(dt);
            if (m_jumpInterval > 0f) m_jumpTimer += dt;
            if (m_randomMoveUpdateTimer > 0f) m_randomMoveUpdateTimer -= dt;
            base.UpdateRegeneration(dt);
            m_timeSinceHurt += dt;

            // If the saddle's riding update handles the frame, the brain does nothing else.
            if (m_tamable != null && m_tamable.m_saddle != null && m_tamable.m_saddle.UpdateRiding(dt))
                return true;

            bool tame = m_character.IsTamed();

            // a wild grazer can be lured before fire or targets are considered
            if (!tame && CraftHunter.LureGrazer(this, dt)) return true;

            if (m_afraidOfFire && base.AvoidFire(dt, null, true)) return true;

            m_updateTargetTimer -= dt;
            if (m_updateTargetTimer <= 0f)
            {
                // The enemy search runs every 2 seconds when a character is within 32 m, otherwise
                // every 10. A tamed beast never takes a player as its target.
                m_updateTargetTimer = Character.IsCharacterInRange(this.transform.position, 32f) ? 2f : 10f;
                Character attacker = base.FindEnemy();
                if (attacker != null && (!tame || !attacker.IsPlayer())) m_targetCreature = attacker;
            }
            if (m_targetCreature != null && m_targetCreature.IsDead()) m_targetCreature = null;
            if (m_targetCreature != null && base.CanSenseTarget(m_targetCreature))
            {
                this.SetAlerted(true);
                m_timeSinceSensedTargetCreature = 0f;
            }
            // The alert lapses once the target has gone unsensed for more than 8 seconds, and the
            // target is dropped with it.
            if (base.IsAlerted())
            {
                m_timeSinceSensedTargetCreature += dt;
                if (m_timeSinceSensedTargetCreature > 8f)
                {
                    m_targetCreature = null;
                    this.SetAlerted(false);
                }
            }

            // A wild beast flees any target. A tamed non-companion flees only within 5 seconds of
            // being hurt. A companion never flees.
            bool obedient = Companions.IsCompanion(m_character);
            if (m_targetCreature != null && (!tame || (!obedient && m_timeSinceHurt < 5f)))
            {
                base.Flee(dt, m_targetCreature.transform.position);
                return true;
            }

            // A companion with no follow target walks back to its patrol point if it strayed
            // farther than its random-move range, before eating or idling.
            if (obedient && base.GetFollowTarget() == null)
            {
                if (base.GetPatrolPoint(out Vector3 p) && Utils.DistanceXZ(p, this.transform.position) > this.m_randomMoveRange)
                { base.MoveTo(dt, p, 1f, true); return true; }
            }

            // Eating comes before following, so a hungry tamed beast with food in sight leaves its
            // leader to eat.
            if (Eat(dt)) return true;

            GameObject follow = base.GetFollowTarget();
            if (follow != null) { base.Follow(follow, dt); return true; }
            base.IdleMovement(dt);
            // The owner path always reports that it handled the update.
            return true;
        }

        private bool Eat(float dt)
        {
            // Returns true whenever a food target is held, which ends the caller's update there;
            // returns false with no consumables or no target.
            if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
            m_consumeSearchTimer += dt;
            if (m_consumeSearchTimer > m_consumeSearchInterval)
            {
                m_consumeSearchTimer = 0f;
                // Hunger is checked only when the search timer fires. A sated tameable skips the
                // search and returns false for that frame without clearing an earlier target.
                if (m_tamable != null && !m_tamable.IsHungry()) return false;
                m_consumeTarget = base.FindClosestConsumableItem(m_consumeSearchRange);
            }
            if (m_consumeTarget == null) return false;
            Vector3 pos = m_consumeTarget.transform.position;
            // MoveTo returns true once within consume range. The item is eaten only when the beast
            // faces it within 20 degrees and one unit comes off the stack; then the consume
            // callback fires and the target is cleared.
            if (base.MoveTo(dt, pos, m_consumeRange, false))
            {
                base.LookAt(pos);
                if (base.IsLookingAt(pos, 20f, false) && m_consumeTarget.RemoveOne())
                {
                    m_onConsumedItem?.Invoke(m_consumeTarget);
                    m_consumeTarget = null;
                }
            }
            return true;
        }
    }
}
