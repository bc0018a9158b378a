using System;
using HarmonyLib;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    /// <summary>Attacks without a pause build a Combo. A pause, being staggered or casting a spell breaks it.
    /// Bows and staves count as spells.</summary>
    public static class Series
    {
        /// <summary>Stacks a Combo can reach when nothing raises the limit.</summary>
        public const int BaseLimit = 4;
        /// <summary>The Combo badge counts activity rather than hits, so it is held a moment past the last swing.</summary>
        public const float Grace = 1f;

        public static int Stacks { get; private set; }
        /// <summary>The swing being counted right now, zero while a spell is being cast.</summary>
        public static int CurrentAttack => casting ? 0 : attack;
        /// <summary>
        /// A one-swing series has no finisher; for count 3 the finisher is index 2.
        /// </summary>
        public static bool IsComboFinisher(int index, int count) { return count > 1 && index == count - 1; }
        private static StatSet S { get { return Progress.Current?.Stats; } }
        private static int attack, counted;
        private static float busyUntil;
        /// <summary>A swing counts as coming from a run only this long after the run.</summary>
        public const float RunGrace = 0.3f;
        /// <summary>Share of the run speed that counts as running.</summary>
        public const float RunShare = 0.6f;
        /// <summary>How long that pace has to be held.</summary>
        public const float RunUp = 0.4f;
        /// <summary>
        /// Always zero, so OnHit's bonus is always zero whatever the stack count.
        /// </summary>
        public static float PerStack(StatSet s) { return 0f; }
        /// <summary>
        /// The limit never drops below BaseLimit, even if the stat would lower it; e.g. an applied
        /// 3.4 still gives 4, 5.6 gives 6.
        /// </summary>
        public static int Limit(StatSet s) { return s == null ? BaseLimit : Mathf.Max(BaseLimit, Mathf.RoundToInt(s.Apply(Stat.SeriesLimit, BaseLimit))); }
        public static bool Active(StatSet s) { return s != null && s.HasSource(AffixSource.StreakLinks); }

        private static float lastRun = -10f;
        private static float runSince = -1f;
        /// <summary>The last swings that began from a run.</summary>
        private static readonly int[] fromRun = new int[8];
        private static int fromRunNext;
        /// <summary>True while the last attack started was a spell.</summary>
        private static bool casting;
        public static bool FromRun(int attackId)
        {
            // Zero means no attack, so it must never match an empty buffer slot, which also holds
            // zero.
            if (attackId == 0) return false;
            foreach (int a in fromRun) if (a == attackId) return true;
            return false;
        }

        public static float OnHit(HitData hit)
        {
            var s = S;
            // Without the source the Combo cannot exist, so any stacks left over are cleared.
            if (!Active(s)) { Reset(); return 0f; }
            int id = CriticalHits.AttackOf(hit);
            if (id == 0) return 0f;
            // The bonus uses the stacks before this hit is counted, so the first hit of a Combo
            // gets no bonus.
            float bonus = PerStack(s) * Stacks;
            // The same attack landing again builds nothing more.
            if (id != counted)
            {
                counted = id;
                Stacks = Mathf.Min(Stacks + 1, Limit(s));
                // A hit is activity, keep the badge up while the Combo lives.
                busyUntil = Mathf.Max(busyUntil, Time.time);
                Badge.Show();
                DebugBus.Set(DebugBus.Channel.Series, "Серия", () => string.Format("×{0} из {1}, +{2:0.#}% к урону", Stacks, Limit(s), PerStack(s) * Stacks * 100f));
                DebugBus.Emit(DebugBus.Channel.Series, () => string.Format("серия ×{0} (атака {1}{2})", Stacks, id, FromRun(id) ? ", с разбега" : ""));
            }
            return bonus;
        }

        /// <summary>The Combo broke, whatever said so. Logs what it broke at and hides the badge.</summary>
        public static void Reset()
        {
            // Returning early keeps repeated resets from logging and hiding the badge again.
            if (Stacks == 0) return;
            DebugBus.Emit(DebugBus.Channel.Series, () => string.Format("серия оборвалась на ×{0}", Stacks));
            DebugBus.Set(DebugBus.Channel.Series, "Серия", () => "нет");
            Stacks = 0;
            Badge.Hide();
        }

        /// <summary>A later beat of a channel or pulse aura counts as a new swing, as Attack.Start does.</summary>
        public static void Pulse()
        {
            attack++;
            if (attack <= 0) attack = 1;
            busyUntil = Time.time;
        }

        private static class Badge
        {
            static SE_Series badge;
            public static void Show()
            {
                var p = Player.m_localPlayer;
                var sem = p?.GetSEMan();
                // Returns while the icon is already shown, so the Show on every new stack does not
                // re-add it.
                if (sem == null || sem.HaveStatusEffect(SE_Series.Hash)) return;
                if (badge == null)
                {
                    badge = StatusTemplates.New<SE_Series>(SE_Series.SeName);
                    if (IconMap.ByGroup.TryGetValue("combo", out int t)) badge.m_icon = UiKit.Tile(t);
                }
                var b = badge;
                b.m_name = L.Id("ui.series.combo", "Combo");
                b.m_tooltip = L.Id("ui.series.combo-tip", "Attacks without a pause build a Combo and strengthen each other. A pause or being staggered breaks the Combo.");
                // A ttl of zero keeps the icon up until Hide removes it.
                b.m_ttl = 0f;
                // Checked again when the deferred call runs, as a queued Show may already have
                // added it.
                StatusQueue.Later(delegate { if (sem.HaveStatusEffect(SE_Series.Hash)) return; sem.AddStatusEffect(b, false, 0, 0f, -1); });
            }
            public static void Hide()
            {
                var sem = Player.m_localPlayer?.GetSEMan();
                if (sem != null) StatusQueue.Later(delegate { sem.RemoveStatusEffect(SE_Series.Hash, true); });
            }
        }
        /// <summary>The Combo as an icon on the HUD.</summary>
        public class SE_Series : StatusEffect
        {
            public const string SeName = "PassiveTree_Series";
            public static readonly int Hash = SeName.GetStableHashCode();

            public override string GetIconText()
            {
                // The icon text is read from the live Stacks, so it updates without re-adding the
                // effect.
                return Stacks > 0 ? "×" + Stacks : "";
            }
        }

        /// <summary>Counts each swing the local player starts. A spell resets the Combo and is not counted.</summary>
        [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
        private static class Attack_Start
        {
            static void Postfix(Attack __instance, Humanoid character, bool __result)
            {
                // Only a successfully started attack by the local player counts.
                if (!__result || character == null || character != Player.m_localPlayer) return;
                if (CombatCategories.For(__instance) == CombatCategory.Spell) { casting = true; Reset(); return; }
                casting = false;
                attack++;
                // Keeps the id from wrapping to zero or below on overflow, as zero means "no
                // attack".
                if (attack <= 0) attack = 1;
                // Starting a swing restarts the pause timer.
                busyUntil = Time.time;
                // A swing begun shortly after a run is remembered as coming from it.
                if (Time.time - lastRun <= RunGrace) { fromRun[fromRunNext] = attack; fromRunNext = (fromRunNext + 1) % fromRun.Length; }
            }
        }

        /// <summary>Tracks runs, and breaks the Combo on a pause, on death or on being staggered.</summary>
        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update
        {
            static void Postfix(Player __instance)
            {
                if (__instance == null || __instance != Player.m_localPlayer) return;
                var v = __instance.GetVelocity();
                v.y = 0f;
                // Running needs ground contact, no attack and at least 60% of run speed
                // horizontally; vertical speed is ignored.
                if (!(__instance.IsRunning() && __instance.IsOnGround() && !__instance.InAttack() && v.magnitude >= __instance.m_runSpeed * RunShare)) runSince = -1f;
                else
                {
                    if (runSince < 0f) runSince = Time.time;
                    // The pace must be held RunUp seconds, e.g. 0.4 s, before it counts; lastRun
                    // keeps moving while it is held.
                    if (Time.time - runSince >= RunUp) lastRun = Time.time;
                }
                // Run tracking above must still happen with no Combo, so this check comes after
                // it.
                if (Stacks == 0) return;
                if (!Active(S) || __instance.IsDead() || __instance.IsStaggering()) { Reset(); return; }
                // Drawing a bow or being mid-attack counts as activity and holds the Combo.
                if (__instance.InAttack() || __instance.GetAttackDrawPercentage() > 0f) { busyUntil = Time.time; return; }
                // E.g. with Grace 1 s, a Combo breaks once 1 s passes with no attack or draw.
                if (Time.time - busyUntil > Grace) Reset();
            }
        }
    }
}
