using System;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The Comforting exchange (D2, Grove old / Respite shipped, closed by user call
    // 2026-05-22): comfort still sources the stacks, and still gives each stack its
    // own LEVEL of regen — what it no longer does is make those regen points into
    // XP. The stacks are a reading now, points = stacks × `rested.power-pct`, and
    // each of the ten profiles says what a point is worth: its themed stat (the
    // visible half of a point), plus Grove's XP field-transfer and Mines' gold.
    public static class Rested
    {
        private static StatSet S => Progress.Current?.Stats;

        // Rested's own stacks, captured where they are computed (UpdateTTL) instead
        // of read back from the player: Player.GetComfortLevel() clamps at 0, so a
        // Well-Zoned -1 read back there becomes a bonus nothing else can see. Valid
        // only while the SE_Rested that made them is alive (Points falls to 0 when
        // it is not — removal reaches the reading without a teardown patch).
        private static int stacks;
        /// <summary>
        /// Stacks read zero once the slot has gone unseen, so readers need no teardown when Rested
        /// ends.
        /// </summary>
        public static int Stacks => Active ? stacks : 0;
        private static float seen = -99f;
        /// <summary>
        /// Rested counts as active only within half a second of the last UpdateTTL or
        /// UpdateStatusEffect, which keep it fresh while the slot lives.
        /// </summary>
        public static bool Active => Time.time - seen < 0.5f;
        /// <summary>
        /// The field is read through a FieldRef because m_nearFireTimer is not public;
        /// ComfortSources treats a value under 0.25 as being near a fire.
        /// </summary>
        private static readonly AccessTools.FieldRef<Player, float> nearFire = AccessTools.FieldRefAccess<Player, float>("m_nearFireTimer");
        private static int applied = -1;

        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateTTL))]
        static class Capture
        {
            static void Postfix(SE_Rested __instance)
            {
                if (__instance.m_character != Player.m_localPlayer) return;
                Player p = Player.m_localPlayer; if (p == null) return;
                // Stacks only rise within one slot; the comfort read is clamped at zero, and Setup
                // resets the count to zero for a fresh slot.
                stacks = Mathf.Max(stacks, Mathf.Max(0, p.GetComfortLevel()));
                seen = Time.time;
            }
        }
        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.UpdateStatusEffect))]
        static class Alive
        {
            static void Postfix(SE_Rested __instance, float dt)
            {
                if (__instance.m_character != Player.m_localPlayer) return; // capture only what is most recently true
                seen = Time.time;
            }
        }
        // Hearthfast (D2): the Hearth keeps the comfort, not the score and not the
        // wakefulness. While the body rests near the fire, sitting or sheltered,
        // Resting is re-applied after the environment check, so comfort still
        // scores while sitting by a Hearth.
        internal static bool ComfortSources(Player p) => p != null && nearFire(p) < 0.25f &&
            (p.IsSitting() || p.InShelter());

        [ThreadStatic]
        private static bool keepResting;
        [HarmonyPatch(typeof(Player), nameof(Player.UpdateEnvStatusEffects))]
        static class HearthKeepsComfort
        {
            /// <summary>
            /// The flag is set only for the local player with RestedHeld near a fire while sitting
            /// or sheltered, and it scopes the RemoveStatusEffect block to this call.
            /// </summary>
            static void Prefix(Player __instance) { keepResting = __instance == Player.m_localPlayer && (S?.Has(Stat.RestedHeld)??false) && ComfortSources(__instance); }
            static void Postfix(Player __instance)
            {
                // Resting is re-added after the game's environment check if that check dropped it.
                if (keepResting && !__instance.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting))
                    __instance.GetSEMan().AddStatusEffect(SEMan.s_statusEffectResting, false, 0, 0f, -1); // a ride, not a save
                keepResting = false; // self-healing even if its post-check never ran
            }
            /// <summary>
            /// The finalizer also clears the flag when the method throws, so removal of Resting is
            /// not blocked afterwards.
            /// </summary>
            static System.Exception Finalizer(System.Exception __exception) { keepResting = false; return __exception; }
        }
        // Hearthfast's hold (D2, Constitution): while keepResting, Resting is not
        // removed — the slot stays put and its own expiry times the score out.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.RemoveStatusEffect), new Type[] { typeof(int), typeof(bool) })]
        static class HearthHoldsResting
        {
            static bool Prefix(int nameHash, ref bool __result)
            { if (!keepResting || nameHash != SEMan.s_statusEffectResting) return true; __result = false; return false; }
        }

        public static float DurationBase
        {
            // A missing config entry means 1; otherwise the value is clamped to 0.1–1, so these
            // sliders only weaken Rested.
            get => Plugin.RestedDurationMultiplier == null ? 1f : Mathf.Clamp(Plugin.RestedDurationMultiplier.Value, 0.1f, 1f);
        }
        public static float Base
        {
            get => Plugin.RestedBaseMultiplier == null ? 1f : Mathf.Clamp(Plugin.RestedBaseMultiplier.Value, 0.1f, 1f);
        }

        // The multiplier on each stack's OWN level (D2: "multiplies the strength of
        // the regen bonus"): 1 is vanilla. Set where the slot is built
        // (SE_Rested.Setup), so the lens reaches every regen channel at once.
        public static float Power
        {
            // RestedPowerPct is a fraction: 0.5 gives a power of 1.5.
            get => S == null ? 1f : 1 + S.Get(Stat.RestedPowerPct);
        }

        // A rested stack's point: its own level of regen, scaled.
        public static float Points => Active ? stacks * Power : 0f;

        // A rested stack's value in its stat's own unit: the stack's point, scaled by
        // whatever the player spent its points on.
        public static float Of(Stat s) { float per = S?.Get(s) ?? 0f; return per == 0f ? 0f : per * Points; }
        // A life after death or a fresh boot is not comfort.
        public static void Forget() { stacks = 0; seen = -99f; }

        [HarmonyPatch(typeof(SE_Rested), nameof(SE_Rested.Setup))]
        static class Fresh
        {
            static void Prefix(Character character)
            {
                // Resetting in the prefix keeps stacks from the previous slot from carrying into
                // the new one through the Max in Capture.
                if (character == Player.m_localPlayer) stacks = 0; // Setup runs first (OnEnable) on a fresh slot
            }
            static void Postfix(SE_Rested __instance, Character character)
            {
                if (character != Player.m_localPlayer) return;
                // With power 1.5 and base 0.8, a = 1.2; the early exit leaves the multipliers
                // untouched when nothing would change.
                float a = Power * Base;                    // the earlier profile's own slider (1) rides along
                if (a == 1f) return;
                // Only the bonus above 1 is scaled, so a multiplier of 1.5 with a = 2 becomes 2.0
                // and a multiplier of 1 or less is left as is.
                if (__instance.m_healthRegenMultiplier  > 1) __instance.m_healthRegenMultiplier  = 1 + (__instance.m_healthRegenMultiplier  - 1) * a;
                if (__instance.m_staminaRegenMultiplier > 1) __instance.m_staminaRegenMultiplier = 1 + (__instance.m_staminaRegenMultiplier - 1) * a;
                if (__instance.m_eitrRegenMultiplier    > 1) __instance.m_eitrRegenMultiplier    = 1 + (__instance.m_eitrRegenMultiplier    - 1) * a;
            }
        }

        // Don't stack-HUD's job (user call 2026-05-22): Well-Rested's own icon text
        // carries the count, so the overlay shows a ×n beside the time.
        [HarmonyPatch(typeof(StatusEffect), "GetIconText")]
        static class IconText
        {
            static void Postfix(StatusEffect __instance, ref string __result)
            {
                if (!(__instance is SE_Rested) || __instance.m_character != Player.m_localPlayer) return;
                int n = Stacks; if (n <= 0) return;
                // The count is appended after the existing text, or stands alone when that text is
                // empty.
                __result = string.IsNullOrEmpty(__result) ? "×" + n : __result + "  ×" + n;
            }
        }
        // That count WAS the rested strength overlay (user call 2026-05-22). The
        // effect icons read the cached hud text (they rebuild on changes only), so
        // when the stacks change the strength overlays are pushed from here, where
        // the value is read fresh: they react to changes, and nothing churns per
        // frame.
        [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
        static class Watch
        {
            static void Postfix()
            {
                Player p = Player.m_localPlayer; if (p == null) return;
                // Effects.Refresh runs only when the stack count changes, including the drop to
                // zero when Rested lapses.
                int now = Stacks; if (now == applied) return;
                applied = now;
                Effects.Refresh(p);
            }
        }
        [HarmonyPatch(typeof(Player), nameof(Player.OnDeath))]
        static class Death
        {
            static void Postfix(Player __instance) { if (__instance == Player.m_localPlayer) Forget(); }
        }

        // No rest in the halls, at the source (user call 2026-05-22): Well-Rested is
        // refused wherever the Run is a halls floor.
        [HarmonyPatch(typeof(SEMan), nameof(SEMan.AddStatusEffect), new Type[] { typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short) })]
        static class NoRestInHalls
        {
            static bool Prefix(SEMan __instance, int nameHash, ref StatusEffect __result)
            {
                // Only the Resting hash is refused; every other effect passes through.
                if (nameHash != SEMan.s_statusEffectResting) return true;
                Player p = Player.m_localPlayer;
                // The comparison is by object reference, so only the local player's SEMan is
                // affected.
                if (p == null || (object)__instance != (object)p.GetSEMan()) return true;
                Vector3 at = p.transform.position;
                if (PassiveTree.Encounters.HallMaps.HallMapRun.At(at) == null && PassiveTree.Encounters.Halls.HallsRun.At(at) == null) return true;
                // Any existing Resting slot is also removed, and null is returned as if the effect
                // had never been added.
                __instance.RemoveStatusEffect(nameHash, true); // Hall Watch's gate removes the same slot
                __result = null; return false;
            }
        }
    }
}
