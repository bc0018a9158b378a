/*
 * Runs a timed series of tree-chopping swings for the local player. A chopping hit from a
 * multi-level chained attack records a pending swing. The animation's Chain event, or the swing
 * ending, then opens a timing window, drawn as a shrinking ring at the hit point. Pressing attack
 * inside the window forces the next chain level, counts the hit and primes the next Attack.Start.
 * An early or late press, a stalled swing, death, stagger, an idle pause or an unprimed new swing
 * calls Break, which resets the series. SpeedBonus and LogChance read this shared static state,
 * and the Player.Update postfix drives timeouts and repainting.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class ChopSeries
    {
        private static StatSet S => Progress.Current?.Stats;

        /// <summary>
        /// The bonus applies only while the current attack is the one a series press started. It is
        /// the stat times the count, capped by chopseries.max. For example, a stat of 0.05 with
        /// count 5 and a max of 3 gives 0.15.
        /// </summary>
        public static float SpeedBonus(StatSet s)
        {
            if (s == null || count <= 0) { return 0f; }
            Player player = Player.m_localPlayer;
            if (player == null || player.m_currentAttack == null || player.m_currentAttack != seriesAttack)
            {
                return 0f;
            }
            return s.Get(Stat.ChopSeriesSpeedPct) * Mathf.Min(count,
                Mathf.RoundToInt(Tunables.Of("chopseries.max")));
        }

        /// <summary>
        /// Only attacks with more than one chain level whose chain resets when hitting a tree can
        /// start or extend a series.
        /// </summary>
        private static bool Breaks(Attack a)
        {
            return a != null && a.m_attackChainLevels > 1 && (a.m_resetChainIfHit & DestructibleType.Tree) != 0;
        }

        /// <summary>
        /// Logs the reached count if there was one, then clears the series fields and removes the
        /// marker; seriesPlayer and lastPress are kept.
        /// </summary>
        private static void Break(string why)
        {
            if (count > 0)
            {
                DebugBus.Emit(DebugBus.Channel.Series, () =>
                    string.Format("серия по дереву оборвалась ({0}) на {1}", why, count));
            }
            count = 0;
            acceptedHits = 0;
            acceptedAttack = null;
            seriesAttack = null;
            pending = null;
            openAt = -1f;
            primed = false;
            Hide();
        }

        internal static void TreeHit(HitData hit)
        {
            Player player = Player.m_localPlayer;
            if (player == null || hit == null || hit.GetAttacker() != player || hit.m_damage.m_chop <= 0f)
            {
                return;
            }
            Attack swing = player.m_currentAttack;
            if (!Breaks(swing)) { return; }

            // A hit by a different local player first resets everything tracked for the previous
            // one.
            if (seriesPlayer != player) { Break("смена игрока"); seriesPlayer = player; }

            // acceptedHits counts swings rather than hits: repeated hits from one swing add one.
            // Each Attack.Start clears acceptedAttack, so the next swing counts again.
            if (swing != acceptedAttack)
            {
                acceptedAttack = swing;
                acceptedHits++;
            }
            // The woodcutter work credit is given once per series swing; logGiven is reset only
            // when a primed swing starts.
            if (swing == seriesAttack && !logGiven)
            {
                logGiven = true;
                CraftWorkCredit.Give(player, new CraftWork("woodcutter", "chop-series"));
            }

            // Only the first hit of a swing arms the window; later hits of the same swing return
            // here.
            if (pending == swing) { return; }
            pending = swing;
            // Next chain level, wrapping around. With 3 levels and the current level at 2, (2 + 1)
            // % 3 gives 0.
            pendingLevel = (swing.m_currentAttackCainLevel + 1) % swing.m_attackChainLevels;
            Surface(hit);
            hitAt = Time.time;
            // -1 marks the window as not yet opened; Chain or Update will open it.
            openAt = -1f;
        }

        /// <summary>
        /// Falls back to the raw hit point. pendingOnSurface then stays false, and Paint turns the
        /// marker to face the camera instead of lying on the surface.
        /// </summary>
        private static void Surface(HitData hit)
        {
            pendingAt = hit.m_point;
            pendingOnSurface = false;
            Camera cam = Utils.GetMainCamera();
            if (cam == null) { return; }
            int mask = LayerMask.GetMask("Default", "static_solid", "Default_small", "piece");
            Vector3 p, n;
            if (SurfaceMarks.Find(hit.m_hitCollider, hit.m_point, cam.transform.position, mask, false, out p, out n))
            {
                pendingAt = p;
                pendingNormal = n;
                pendingOnSurface = true;
            }
        }

        private static float openAt = -1f;

        /// <summary>
        /// Log chance is the tunable per counted swing times acceptedHits; with 3 swings and 0.05
        /// it gives 0.15. It is zero unless the stat is present and the current attack is the
        /// accepted one.
        /// </summary>
        internal static float LogChance(StatSet s)
        {
            Player player = Player.m_localPlayer;
            if (s == null || !s.Has(Stat.ChopSeriesLog) || player == null
                || player != seriesPlayer || player.m_currentAttack != acceptedAttack)
            {
                return 0f;
            }
            return acceptedHits * Tunables.Of("chopseries.logchance");
        }

        /// <summary>
        /// Window length is chopseries.window times max(0.3, 1 + pct). With a window of 0.6, pct
        /// 0.5 gives 0.9 s, and pct -0.9 is held at 0.18 s.
        /// </summary>
        private static void Open()
        {
            StatSet s = S;
            openAt = Time.time;
            closeAt = openAt + Tunables.Of("chopseries.window") * Mathf.Max(0.3f, 1f + (s != null ? s.Get(Stat.ChopSeriesWindowPct) : 0f));
            Show();
        }

        [HarmonyPatch(typeof(CharacterAnimEvent), "Chain")]
        static class ChainEvent
        {
            /// <summary>
            /// Opens the window at the animation's Chain event, but only while the pending swing is
            /// still the current attack and no window is open yet.
            /// </summary>
            static void Postfix(CharacterAnimEvent __instance)
            {
                Player player = Player.m_localPlayer;
                if (player == null || __instance.m_character != player
                    || pending == null || player.m_currentAttack != pending || openAt >= 0f) { return; }
                Open();
            }
        }

        private static void Update(Player p)
        {
            // Any other player, death or stagger ends the series, and no later steps run that
            // frame.
            if (p != seriesPlayer || p.IsDead() || p.IsStaggering()) { Break("сброс игрока"); return; }
            float now = Time.time;

            if (pending != null && openAt < 0f)
            {
                // If the swing ended or changed without a Chain event, the window opens now. A
                // swing still running 2.5 s after its hit is treated as stuck.
                if (p.m_currentAttack != pending || !p.InAttack()) { Open(); }
                else if (now - hitAt > 2.5f) { Break("взмах завис"); }
            }
            if (pending != null && openAt >= 0f && now > closeAt) { Break("опоздал"); }

            if (view != null) { Paint(now); }

            // Idle break: a series with a count, nothing pending or primed, no attack running and
            // no press for 1.5 s ends.
            if (count > 0 && pending == null && !primed && !p.InAttack() && now - lastPress > 1.5f)
            {
                Break("пауза");
            }
        }

        private static void Show()
        {
            // Hide first, so a marker from an earlier window is destroyed before a new one is
            // made.
            Hide();
            view = new GameObject("PT_ChopSeries");
            ring = new SurfaceMarks.Ring(view.transform, "ring");
            core = new SurfaceMarks.Ring(view.transform, "core");
            Paint(Time.time);
        }

        /// <summary>
        /// With hit set, floats the series text at the marker, adding a count such as ×3 once count
        /// exceeds 1.
        /// </summary>
        private static void Hide(bool hit = false)
        {
            if (hit && view != null)
            {
                Vector3 at = view.transform.position;
                DamageText.instance?.ShowText(DamageText.TextType.Bonus, at,
                    L.Id("ui.chopseries.hit", "Series!") + (count > 1 ? " ×" + count : ""), true);
            }
            if (view != null) { UnityEngine.Object.Destroy(view); }
            view = null;
            core = null;
            ring = null;
        }

        private static void Paint(float now)
        {
            Camera cam = Utils.GetMainCamera();
            if (cam == null || ring == null) { return; }
            // Progress through the window from 0 to 1, with the divisor held at least 0.05 s.
            // Halfway through a 1 s window, t is 0.5, so the ring radius is 0.31 and the colour is
            // midway from green to amber.
            float t = Mathf.Clamp01((now - openAt) / Mathf.Max(0.05f, closeAt - openAt));
            float r = Mathf.Lerp(0.5f, 0.12f, t);
            Vector3 eye = cam.transform.position;
            if (pendingOnSurface)
            {
                SurfaceMarks.Place(view.transform, pendingAt, pendingNormal, r, eye);
            }
            else
            {
                // Off a surface, the marker floats 0.3 m from the hit point toward the camera and
                // faces it.
                Vector3 fwd = (eye - pendingAt).normalized;
                view.transform.SetPositionAndRotation(pendingAt + fwd * 0.3f, Quaternion.LookRotation(-fwd));
            }
            Color c = Color.Lerp(new Color(0.58f, 0.88f, 0.6f, 0.85f), new Color(0.95f, 0.78f, 0.4f, 0.9f), t);
            ring.Set(r, 0.026f, c);
            core.Set(0.12f, 0.016f, new Color(0.95f, 0.93f, 0.82f, 0.5f));
        }

        [HarmonyPatch(typeof(Player), "Update")]
        static class Tick
        {
            static void Postfix(Player __instance)
            {
                // Runs for the local player only; exceptions are logged instead of escaping
                // Player.Update.
                if (__instance != Player.m_localPlayer) { return; }
                try { Update(__instance); }
                catch (Exception e) { Plugin.Log?.LogWarning("[ChopSeries] " + e.Message); }
            }
        }

        [HarmonyPatch(typeof(Player), "SetControls")]
        static class Press
        {
            static void Postfix(Player __instance, bool attack)
            {
                if (!attack || __instance != Player.m_localPlayer || pending == null) { return; }
                float now = Time.time;
                // Attack inputs within 0.08 s of the last one are ignored as repeats and do not
                // move lastPress.
                if (now - lastPress < 0.08f) { return; }
                lastPress = now;

                // A press before the window opens or after it closes ends the series.
                if (openAt < 0f || now > closeAt) { Break("рано"); return; }

                // Forces the chain to continue at the level computed on the hit, whatever the game
                // would have chosen.
                pending.m_nextAttackChainLevel = pendingLevel;
                primed = true;
                count++;
                // The count is copied into a local so the deferred debug message reports this
                // press's number.
                int n = count;
                DebugBus.Emit(DebugBus.Channel.Series, () => string.Format("удар серии по дереву #{0}", n));
                pending = null;
                openAt = -1f;
                Hide(true);
            }
        }

        [HarmonyPatch(typeof(Attack), "Start")]
        static class StartSeries
        {
            static void Prefix(Humanoid character, ref float timeSinceLastAttack)
            {
                // Reports zero time since the last attack for the primed swing, so its start is
                // not held back by the usual wait.
                if (primed && character == Player.m_localPlayer) { timeSinceLastAttack = 0f; }
            }

            /// <summary>
            /// Every start clears acceptedAttack. An unprimed swing that starts ends the series,
            /// and a primed swing becomes seriesAttack, or ends the series if it failed to start.
            /// </summary>
            static void Postfix(Attack __instance, Humanoid character, bool __result)
            {
                if (character != Player.m_localPlayer) { return; }
                acceptedAttack = null;
                if (!primed)
                {
                    if (__result) { Break("новая серия"); }
                    return;
                }
                primed = false;
                if (__result)
                {
                    seriesAttack = __instance;
                    logGiven = false;
                }
                else
                {
                    Break("удар не начался");
                }
            }
        }
        /// <summary>
        /// Swing whose follow-up window is armed; cleared by a press or by Break.
        /// </summary>
        private static Attack pending;
        private static int pendingLevel;
        private static Vector3 pendingAt;
        private static Vector3 pendingNormal;
        private static bool pendingOnSurface;
        private static float hitAt;
        private static float closeAt;
        /// <summary>
        /// Set by a press inside the window and consumed by the next local Attack.Start.
        /// </summary>
        private static bool primed;
        /// <summary>
        /// Attack started by a primed press; SpeedBonus and the log credit key on it.
        /// </summary>
        private static Attack seriesAttack;
        private static bool logGiven;
        private static Attack acceptedAttack;
        private static int acceptedHits;
        private static Player seriesPlayer;
        /// <summary>
        /// Number of presses landed inside a window in the current series.
        /// </summary>
        private static int count;
        /// <summary>
        /// Time of the last accepted attack input, used by the repeat filter and the idle break.
        /// </summary>
        private static float lastPress;
        private static GameObject view;
        private static SurfaceMarks.Ring ring;
        private static SurfaceMarks.Ring core;
    }
}
