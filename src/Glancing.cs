/*
 * Applies glancing blows to the local player's blocks. The Harmony postfix on BlockAttack rolls a
 * glance and scales the hit's damage down by the cut. The chance is drawn once per HitData in a
 * weak table, so Peek can preview a hit and a later Roll gets the same outcome before the entry is
 * removed. With the second glancing mastery, part of the turned-aside damage is stored in static
 * fields with a time window, and Spend adds it to a later hit. A network shutdown clears the
 * store.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Glancing blows: a hit that meets your block may have a share of its
    // damage turned aside. With the second mastery, what was turned aside is
    // stored and added to your next hit.
    public static class Glancing
    {
        private sealed class Prediction
        {
            public float Cut;
        }

        // One draw per hit, kept with the hit and forgotten with it.
        private static readonly ConditionalWeakTable<HitData, Prediction> predictions =
            new ConditionalWeakTable<HitData, Prediction>();

        // The last hit that was rolled, so the same hit is never rolled twice.
        [System.ThreadStatic]
        private static HitData checkedHit;

        private static float stored;
        private static float until;

        // Would this hit meet a held block? It must be blockable, the defender
        // must be blocking and facing it, and a blocker must be in hand.
        public static bool WillMeetBlock(Character c, HitData hit)
        {
            Humanoid h = c as Humanoid;
            if (h == null || hit == null || !hit.m_blockable || !h.IsBlocking())
                return false;
            // A positive dot product means the hit travels the way the defender faces, so it comes
            // from behind and cannot meet the block.
            if (Vector3.Dot(hit.m_dir, h.transform.forward) > 0f)
                return false;
            return h.GetCurrentBlocker() != null;
        }

        // Whether the blocker has stamina to spare and is not staggered.
        internal static bool BlockHeld(Humanoid h)
        {
            return h.HaveStamina(0f) && h.m_staggerDamage < h.GetStaggerTreshold();
        }

        // The share a glance takes off the hit for this character.
        public static float Cut(StatSet s)
        {
            float reduce = 1f + (s?.Get(Stat.GlancingReductionPct) ?? 0f);
            // Example: a configured cut of 0.4 with +50% reduction gives 0.6. A negative factor is
            // floored at zero before the clamp, so the result always lies between 0.05 and 0.9.
            return Mathf.Clamp(Plugin.GlancingCut.Value * Mathf.Max(0f, reduce), 0.05f, 0.9f);
        }

        // The share this hit would glance for, or nothing at all. The chance
        // is drawn once per hit, so a later Roll sees the same draw.
        internal static float Peek(HitData hit, StatSet s)
        {
            if (!Plugin.GlancingEnabled.Value || s == null || hit == null)
                return 0f;
            // One draw per hit, whoever asks first.
            return predictions.GetValue(hit, _ => new Prediction
            {
                Cut = Random.value < StatText.Clamp(Stat.GlancingChance, Plugin.GlancingBase.Value + s.Get(Stat.GlancingChance))
                    ? Cut(s)
                    : 0f,
            }).Cut;
        }

        public static float Roll(Character c, HitData hit, StatSet s)
        {
            // checkedHit stops a second Roll on the same hit, but only the most recent hit is
            // remembered.
            if (!Plugin.GlancingEnabled.Value || s == null || hit == null || checkedHit == hit)
                return 0f;
            checkedHit = hit;
            float cut = Peek(hit, s);
            // After removal, a later Peek on this hit would draw again, though Roll itself is
            // already blocked by checkedHit.
            predictions.Remove(hit);
            if (cut <= 0f)
                return 0f;

            // Only the local player's own glances fire events.
            if (c == Player.m_localPlayer)
            {
                Events.Mark(Trigger.Glancing);
                EventGains.Fire(Trigger.Glancing, s);
            }

            CombatText.Show(hit, c, L.Id("ui.effects.glancing", "Glancing!"));

            if (s.Has(Stat.MasteryGlancing2))
                Store(hit.GetTotalDamage() * cut * Tunables.Of("glancing.reply-share"));

            return cut;
        }

        private static void Store(float amount)
        {
            if (amount <= 0f)
                return;
            // Each store adds to the running total up to the cap and restarts the window, so
            // several glances in a row build one larger reply.
            stored = Mathf.Min(stored + amount, Tunables.Of("glancing.reply-max"));
            until = Time.time + Tunables.Of("glancing.reply-window");
            TimedStatus.Show("SharpReply", "Sharp Reply",
                "Your next primary hit carries the damage your glancing blows turned aside.", "v2:glancing",
                Tunables.Of("glancing.reply-window"),
                counter: Mathf.RoundToInt(stored).ToString(CultureInfo.InvariantCulture),
                source: StatusIcons.Stats(Stat.MasteryGlancing2));
        }

        // Spent by your next hit, one hit only, while the window is open.
        public static void Spend(HitData hit)
        {
            // An expired window discards whatever was stored.
            if (stored <= 0f || Time.time > until)
            {
                stored = 0f;
                return;
            }
            Effects.AddToMain(ref hit.m_damage, stored, stored);
            stored = 0f;
            TimedStatus.Hide("SharpReply");
            WaveFx.Play(WaveFx.Cue.ParryResponse, hit.m_point, Vector3.zero, 0.6f);
        }

        // A logout is a fresh session; nothing stored is carried across it.
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class ExitWorld
        {
            private static void Prefix() => stored = 0f;
        }

        // After the block: roll the glance and cut the hit's damage by it.
        [HarmonyPatch(typeof(Humanoid), "BlockAttack")]
        private static class AfterBlock
        {
            /// <summary>
            /// Priority 200 is below Harmony's normal 400, so this postfix runs after
            /// default-priority postfixes.
            /// </summary>
            [HarmonyPriority(200)]
            private static void Postfix(Humanoid __instance, HitData hit, Character attacker, bool __result)
            {
                // Only blows from another character against the local player are handled.
                if (__instance != Player.m_localPlayer || hit == null || attacker == null || attacker == __instance)
                    return;
                StatSet s = Progress.Current?.Stats;
                if (s == null)
                    return;

                // The block did not take the hit: glance without the mastery.
                if (!__result)
                {
                    float cut = Roll(__instance, hit, s);
                    if (cut > 0f)
                        hit.m_damage.Modify(1f - cut);
                    return;
                }

                // A block that took the hit glances only with the first mastery, only when more
                // than 0.01 damage remains, and only when BlockHeld is false, meaning the defender
                // is out of stamina or staggered.
                if (!s.Has(Stat.MasteryGlancing1))
                    return;

                if (hit.GetTotalDamage() <= 0.01f)
                    return;

                if (BlockHeld(__instance))
                    return;

                float c = Roll(__instance, hit, s);
                if (c > 0f)
                    hit.m_damage.Modify(1f - c);
            }
        }
    }
}
