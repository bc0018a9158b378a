using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>Shield status effects become a timed absorption kept on the character: the shield's absorb amount and duration are
    /// measured on a clone, the native status effect is not added, and the absorption soaks non-spirit, non-poison damage before
    /// Character.ApplyDamage. The shield's start, hit and break effects and its level-up-on-break are reproduced, and the local player
    /// sees a timed badge while the ward lasts.</summary>
    public class AppliedWard : MonoBehaviour
    {
        public float Amount;
        private float until;
        private float badgeAt;
        private bool badge;
        private const string Badge = "AppliedWard";
        private Skills.SkillType levelUp;     // the shield's skill raised when it breaks
        private float levelUpFactor;
        private EffectList hitFx, breakFx;
        private readonly List<GameObject> lasting = new List<GameObject>();

        /// <summary>
        /// Reads zero once the window has passed, even while Amount still holds a value.
        /// </summary>
        public float Left => Time.time < until ? Amount : 0f;
        public float SecondsLeft => Mathf.Max(0f, until - Time.time);

        public static AppliedWard Of(Character c) => c != null ? c.GetComponent<AppliedWard>() : null;

        public static float LeftOn(Character c)
        {
            var w = Of(c);
            return w != null ? w.Left : 0f;
        }

        /// <summary>A grant of the ward: keeps the larger amount while one is still up, restarts the window, and shows the shield's start effects for as long as it lasts.</summary>
        public static void Grant(Character c, SE_Shield se, float amount, float ttl)
        {
            if (c == null || amount <= 0f || ttl <= 0f) return;
            // Added once per character and reused by later grants.
            var w = c.GetComponent<AppliedWard>() ?? c.gameObject.AddComponent<AppliedWard>();
            // A weaker grant while the ward is up keeps the larger amount but still restarts the
            // timer.
            if (w.Left <= 0f || amount > w.Amount) w.Amount = amount;
            w.until = Time.time + ttl;
            w.levelUp = se != null ? se.m_levelUpSkillOnBreak : Skills.SkillType.None;
            w.levelUpFactor = se != null ? se.m_levelUpSkillFactor : 0;
            w.hitFx = se?.m_hitEffects;
            w.breakFx = se?.m_breakEffects;
            // The previous grant's start effects are removed before the new ones are spawned, so
            // they never stack.
            w.Clear();
            foreach (var go in (se?.m_startEffects?.Create(c.GetCenterPoint(), c.transform.rotation, c.transform, c.GetRadius() * 2f, (c as Player)?.GetPlayerModel() ?? -1, c.GetZDOID())) ?? Array.Empty<GameObject>())
                if (go != null) w.lasting.Add(go);
        }

        private void Clear()
        {
            foreach (var go in lasting) if (go != null) Destroy(go);
            lasting.Clear();
        }

        private void Update()
        {
            // The badge is refreshed for the local player only while the ward is up.
            if (Left <= 0f) { if (lasting.Count > 0) Clear(); HideBadge(); return; }
            if (Player.m_localPlayer == null || gameObject != Player.m_localPlayer.gameObject || Time.time < badgeAt) return;
            // The badge is refreshed five times a second, not every frame.
            badgeAt = Time.time + 0.2f;
            badge = true;
            TimedStatus.Show(Badge, "Applied rune shield", "Temporary rune shield. Ends when its duration expires or its absorption is depleted.", "block", SecondsLeft);
        }

        private void HideBadge() { if (badge) { TimedStatus.Hide(Badge); badge = false; } }

        private void OnDestroy() { Clear(); HideBadge(); }

        /// <summary>Soaks the hit's share other than spirit and poison and returns the amount absorbed; when the ward is emptied it breaks with the shield's break effects and skill raise.</summary>
        public float Absorb(HitData hit, Character c)
        {
            if (hit == null || Left <= 0f) return 0f;
            float spirit = Mathf.Max(0, hit.m_damage.m_spirit), poison = Mathf.Max(0, hit.m_damage.m_poison);
            // Negative spirit or poison are counted as zero, so they cannot raise the absorbable
            // share.
            float plain = hit.GetTotalDamage() - spirit - poison;
            if (plain <= 0f || float.IsNaN(plain)) return 0f;
            float use = Mathf.Min(Amount, plain);
            Amount -= use;
            // Spirit and poison are set aside while the rest is scaled down, then restored unchanged.
            hit.m_damage.m_spirit = 0f;
            hit.m_damage.m_poison = 0f;
            // Scales every other type in proportion; with plain 50 and use 20 it keeps 60 percent
            // of each.
            hit.m_damage.Modify((plain - use) / plain);
            hit.m_damage.m_spirit = spirit;
            hit.m_damage.m_poison = poison;
            try
            {
                // Below 0.01 counts as empty, so float remainders do not leave a ward that never
                // breaks.
                if (Amount <= 0.01f)
                {
                    Amount = 0f;
                    until = 0f;
                    Clear();
                    HideBadge();
                    breakFx?.Create(c.GetCenterPoint(), c.transform.rotation, c.transform, c.GetRadius() * 2f);
                    if (levelUp != Skills.SkillType.None) { var sk = c.GetSkills(); if (sk != null) sk.RaiseSkill(levelUp, levelUpFactor); }
                }
                else if (hit.m_dir != Vector3.zero)
                    hitFx?.Create(hit.m_point, Quaternion.LookRotation(-hit.m_dir), c.transform);   // each absorbed hit, the granting shield's own hit effect
            }
            catch (Exception ex) { Guard.Report("наложенный рунный щит", ex); }   // effects and skills only: the absorption above stands
            return use;
        }

        /// <summary>The absorb amount and duration of a shield at this level, measured on a throwaway clone; the local player's duration is scaled by the buff factor.</summary>
        public static bool Measure(SE_Shield se, Character c, int itemLevel, float skillLevel, out float amount, out float ttl)
        {
            // SetLevel changes the effect it is called on, so a clone keeps the shared shield
            // untouched.
            var probe = (SE_Shield)se.Clone();
            probe.SetLevel(itemLevel, skillLevel);
            amount = probe.m_totalAbsorbDamage;
            ttl = probe.m_ttl;
            if (c != null && c == Player.m_localPlayer) ttl *= Effects.LocalBuffFactor();
            return amount > 0f && ttl > 0f;
        }

        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short))]
        private static class ShieldToWard
        {
            [HarmonyPriority(Priority.First)]
            private static bool Prefix(SEMan __instance, StatusEffect statusEffect, int itemLevel, float skillLevel, ref StatusEffect __result)
            {
                if (!(statusEffect is SE_Shield se) || __instance == null) return true;
                // Returning false skips the native add, and callers receive null instead of a
                // shield effect.
                __result = null;
                var c = __instance.m_character;
                var nv = __instance.m_nview;
                if (c == null || nv == null || !nv.IsValid() || c.IsDead()) return false;
                if (!nv.IsOwner())
                {
                    if (ObjectDB.instance != null && ObjectDB.instance.GetStatusEffect(se.NameHash()) != null)
                        nv.InvokeRPC("RPC_AddStatusEffect", se.NameHash(), true, itemLevel, skillLevel, -1);   // the owner decides
                    return false;
                }
                try
                {
                    if (Measure(se, c, itemLevel, skillLevel, out var amount, out var seconds))
                        Grant(c, se, amount, seconds);
                }
                catch (Exception ex) { Guard.Report("щит -> рунный щит", ex); }
                return false;
            }
        }

        /// <summary>Absorbs on the owner before Character.ApplyDamage runs, and shows the absorbed share on the local player's shield bar.</summary>
        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        private static class Soak
        {
            /// <summary>
            /// Just above low priority, so most other prefixes on ApplyDamage see the hit before it
            /// is soaked.
            /// </summary>
            [HarmonyPriority(Priority.Low + 1)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null) return;
                // Self and edge-of-world damage are not soaked.
                if (hit.m_hitType == HitData.HitType.Self || hit.m_hitType == HitData.HitType.EdgeOfWorld) return;
                var w = AppliedWard.Of(__instance);
                if (w == null || w.Left <= 0f) return;
                if (__instance.m_nview != null && __instance.m_nview.IsValid() && !__instance.m_nview.IsOwner()) return;   // the owner decides
                float left = w.Absorb(hit, __instance);
                if (left > 0f && __instance == Player.m_localPlayer)
                {
                    // The bar counts the energy shield, the ward's remainder and this hit, and is
                    // at least 1 so the division is bounded; absorbing 20 with 30 left and no
                    // energy shield reports 0.4.
                    float barMax = Mathf.Max(1f, EnergyShield.Max + w.Amount + left);
                    UI.RuneShield.Hit(left / barMax, false);
                }
            }
        }
    }
}
