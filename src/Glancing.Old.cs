using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Glancing blows: a chance, rolled once per hit, to cut part of the
    /// damage that gets past a block. With the second mastery, part of what
    /// was cut is stored and added to the next hit.
    /// </summary>
    public static class Glancing
    {
        /// <summary>Whether a blockable hit comes from in front of a blocking
        /// humanoid that has something to block with.</summary>
        public static bool WillMeetBlock(Character c, HitData hit)
        {
            var h = c as Humanoid;
            if (h == null || hit == null || !hit.m_blockable || !h.IsBlocking()) return false;
            // A hit counts as frontal when its direction is against the humanoid's facing; a dot
            // product of 0, exactly side-on, still counts.
            if (Vector3.Dot(hit.m_dir, h.transform.forward) > 0f) return false;
            return h.GetCurrentBlocker() != null;
        }

        /// <summary>Whether the guard holds: there is stamina left and the
        /// stagger damage is still below the threshold.</summary>
        internal static bool BlockHeld(Humanoid h)
            => h.HaveStamina() && h.m_staggerDamage < h.GetStaggerTreshold();

        /// <summary>The fraction always stopped; what remains is the share.</summary>
        public static float Cut(StatSet s)
            => Mathf.Clamp(Plugin.GlancingCut.Value * Mathf.Max(0f, 1f + (s?.Get(Stat.GlancingReductionPct) ?? 0f)), 0.05f, 0.90f);

        // The roll made for each hit, so repeated questions about the same
        // hit get the same answer.
        static readonly ConditionalWeakTable<HitData, Prediction> predictions
            = new ConditionalWeakTable<HitData, Prediction>();

        sealed class Prediction
        {
            public float Cut;
        }

        /// <summary>
        /// The cut a hit receives if it glances, rolled once per hit and kept
        /// until <see cref="Roll"/> consumes it.
        /// </summary>
        internal static float Peek(HitData hit, StatSet s)
        {
            if (!Plugin.GlancingEnabled.Value || s == null || hit == null) return 0f;
            return predictions.GetValue(hit, delegate
            {
                return new Prediction
                {
                    Cut = Random.value < StatText.Clamp(Stat.GlancingChance, Plugin.GlancingBase.Value + s.Get(Stat.GlancingChance))
                        ? Cut(s) : 0f,
                };
            }).Cut;
        }

        /// <summary>The cut this attack received, or 0 for none. Finishes what
        /// <see cref="Peek"/> undertook, so that a second call cannot roll in
        /// favour of the opposite reading.</summary>
        [System.ThreadStatic] static HitData checkedHit;

        public static float Roll(Character c, HitData hit, StatSet s)
        {
            // Remembers only the last hit on this thread, so a second Roll for the same hit
            // returns 0 and cannot apply the cut twice.
            if (!Plugin.GlancingEnabled.Value || s == null || hit == null || checkedHit == hit) return 0f;
            checkedHit = hit;
            var cut = Peek(hit, s);
            // Removed after reading, so the same hit object would be rolled again if it were
            // reused.
            predictions.Remove(hit);
            if (cut <= 0f) return 0f;
            if (c == Player.m_localPlayer)
            {
                Events.Mark(Trigger.Glancing);
                EventGains.Fire(Trigger.Glancing, s);
            }
            CombatText.Show(hit, c, L.Id("ui.effects.glancing", "Glancing!"));
            // Stores part of the damage left after the block, times the cut, times the reply
            // share.
            if (s.Has(Stat.MasteryGlancing2)) Store(hit.GetTotalDamage() * cut * Tunables.Of("glancing.reply-share"));
            return cut;
        }

        static float stored, until;

        // What a turned blow could hit back with, for the next blow struck.
        static void Store(float amount)
        {
            if (amount <= 0f) return;
            // Stacks up to a cap, and each store restarts the whole window.
            stored = Mathf.Min(stored + amount, Tunables.Of("glancing.reply-max"));
            until  = Time.time + Tunables.Of("glancing.reply-window");
            TimedStatus.Show("SharpReply",
                "Sharp Reply",
                "Your next primary hit carries the damage your glancing blows turned aside.",
                "v2:glancing", Tunables.Of("glancing.reply-window"),
                false, Mathf.RoundToInt(stored).ToString(CultureInfo.InvariantCulture),
                false, false, StatusIcons.Stats(Stat.MasteryGlancing2));
        }

        public static void Spend(HitData hit)
        {
            // A reply that has run out is dropped here, when the next hit is struck, not when the
            // window closes.
            if (stored <= 0f || Time.time > until) { stored = 0f; return; }
            Effects.AddToMain(ref hit.m_damage, stored, stored);
            stored = 0f;
            TimedStatus.Hide("SharpReply");
            WaveFx.Play(WaveFx.Cue.ParryResponse, hit.m_point, Vector3.zero, 0.6f);
        }

        /// <summary>After a block: a failed block may glance; a successful one
        /// may glance too with the first mastery, once the guard no longer
        /// holds.</summary>
        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.BlockAttack))]
        static class AfterBlock
        {
            /// <summary>
            /// Low priority lets other postfixes settle __result and the hit first.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result)
            {
                if (__instance != Player.m_localPlayer || hit == null || attacker == null || attacker == __instance) return;
                var s = Progress.Current?.Stats;
                if (s == null) return;

                if (!__result)
                {
                    float lucky = Roll(__instance, hit, s);
                    if (lucky > 0f)
                        hit.m_damage.Modify(1f - lucky);
                    return;
                }

                // Hits with nearly no damage left after the block are skipped, so they use up no
                // roll.
                if (!s.Has(Stat.MasteryGlancing1) || hit.GetTotalDamage() <= 0.01f) return;
                // A guard that still holds needs no glancing.
                if (BlockHeld(__instance)) return;

                float cut = Roll(__instance, hit, s);
                if (cut > 0f) hit.m_damage.Modify(1f - cut);
            }
        }

        /// <summary>The stored reply does not survive leaving the world.</summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        static class ExitWorld
        {
            static void Prefix() { stored = 0f; }
        }
    }
}
