using System;
using HarmonyLib;
using PassiveTree.UI;
using TMPro;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Energy shield of the local player: a pool that absorbs non-spirit, non-poison damage before
    /// health and refills at a rate proportional to its maximum once Delay has passed since the
    /// last hit.
    /// </summary>
    public static class EnergyShield
    {
        /// <summary>
        /// Flat sources are summed, life conversion is added, then the percent stat scales the
        /// total; the result is never negative.
        /// </summary>
        public static float Max
        {
            get
            {
                var s = Progress.Current?.Stats;
                float shield = Plugin.ShieldBase.Value
                    + (s?.Get(Stat.ShieldFlat) ?? 0f)
                    + GearShield()
                    + ResourceOps.FoodShield;
                // Example: base 50, flat 10, gear 0, food 0, from life 0, ShieldPct 0.2 gives (60
                // + 0) * 1.2 = 72.
                return Mathf.Max(0f, (shield + FromLife(s)) * (1f + (s?.Get(Stat.ShieldPct) ?? 0f)));
            }
        }

        /// <summary>
        /// Armour bonus; an exception here is logged once and counts as zero so Max keeps working.
        /// </summary>
        static float GearShield()
        {
            try { return EquipmentDefences.Total(Player.m_localPlayer).RuneShield; }
            catch (Exception e) { LogOnce.Say("[Щит]", "щит с доспехов не посчитан: " + e.Message, true); return 0f; }
        }

        /// <summary>
        /// Converts a share of max health into shield as health * part / (1 - part); part is capped
        /// at 0.9, so at most nine times max health. Example: 100 health at 0.5 gives 100.
        /// </summary>
        static float FromLife(StatSet s)
        {
            float part = Mathf.Clamp(s?.Get(Stat.HealthToShieldPct) ?? 0f, 0f, 0.9f);
            var p = Player.m_localPlayer;
            if (part <= 0f || p == null) return 0f;
            return p.GetMaxHealth() * part / Mathf.Max(0.1f, 1f - part);
        }

        /// <summary>
        /// Wait after a hit before recharge starts, never below 0.25 seconds; Flat of the delay
        /// stat is added after scaling.
        /// </summary>
        public static float Delay
        {
            get
            {
                var s = Progress.Current?.Stats;
                float pct = s?.Get(Stat.ShieldDelayPct) ?? 0f;
                float more = s?.Flat(Stat.ShieldDelayPct) ?? 0f;
                return Mathf.Max(0.25f, DelayOf(Plugin.ShieldDelay.Value, pct) + more);
            }
        }

        /// <summary>
        /// The multiplier is 1 + more but never below 1 - cap, so reductions stop at the tuned cap.
        /// Example: base 4, more -0.8, cap 0.5 gives 4 * 0.5 = 2.
        /// </summary>
        public static float DelayOf(float baseDelay, float more)
        {
            float cap = Mathf.Clamp01(Tunables.Of("shield.delay-cap"));
            return Mathf.Max(0.25f, baseDelay * Mathf.Max(1f - cap, 1f + more));
        }

        public static float Current;
        /// <summary>
        /// Far in the past so a fresh shield is not treated as just hit.
        /// </summary>
        static float lastHit = -999f;
        /// <summary>
        /// Until this time, hits do not restart the recharge delay.
        /// </summary>
        public static float KeepRecoveryUntil;
        static TextMeshProUGUI text;

        /// <summary>
        /// Sum absorbed in the current frame; reset lazily on the first absorb of a new frame.
        /// </summary>
        public static float AbsorbedThisFrame { get; private set; }
        static int absorbedFrame = -1;

        public static void Feed(float amount) => FeedSpill(amount);

        /// <summary>
        /// Adds to the shield up to Max and returns what did not fit. With no shield capacity
        /// everything spills; non-positive amounts return 0.
        /// </summary>
        public static float FeedSpill(float amount)
        {
            float max = Max;
            if (amount <= 0f) return 0f;
            if (max <= 0f) return amount;
            float before = Current;
            Current = Mathf.Min(max, before + amount);
            return Mathf.Max(0f, amount - (Current - before));
        }

        public static void Reset()
        {
            Current = Max;
            lastHit = -999f;
        }

        /// <summary>
        /// Restarts the recharge delay unless KeepRecoveryUntil is still in the future.
        /// </summary>
        public static void Interrupt()
        {
            if (Time.time >= KeepRecoveryUntil) lastHit = Time.time;
        }

        public static void StartRecharge()
        {
            // Backdates the last hit just past Delay so recharge begins on the next tick.
            lastHit = Time.time - Delay - 0.01f;
        }

        /// <summary>
        /// Removes at most Current and never a negative amount; returns what was removed.
        /// </summary>
        public static float Spend(float amount)
        {
            float spent = Mathf.Clamp(amount, 0f, Current);
            Current -= spent;
            return spent;
        }

        public static bool Regenerating
        {
            get
            {
                float max = Max;
                return max > 0f && Current < max - 0.01f && Time.time - lastHit >= Delay;
            }
        }

        /// <summary>
        /// Takes from pool only the health part of a hit; spirit and poison are never absorbed.
        /// Returns 0 when nothing is left to take or the pool is empty.
        /// </summary>
        public static float Eat(ref float pool, float whole, float spirit, float poison)
        {
            float health = whole - Mathf.Max(0f, spirit) - Mathf.Max(0f, poison);
            if (health <= 0f || pool <= 0f) return 0f;
            float taken = Mathf.Min(pool, health);
            pool -= taken;
            return taken;
        }

        [HarmonyPatch(typeof(Character), nameof(Character.RPC_Heal))]
        static class Character_Heal
        {
            static bool Prefix(Character __instance, ref float hp)
            {
                // Only positive heals on the local player are redirected, and only with the
                // RegenToShield stat.
                if (__instance == null || __instance != Player.m_localPlayer || hp <= 0f) return true;
                var s = Progress.Current?.Stats;
                if (s == null || !s.Has(Stat.RegenToShield)) return true;
                float spilled = EnergyShield.FeedSpill(hp);
                // Fully absorbed heals are skipped entirely; otherwise only the remainder reaches
                // health.
                if (spilled <= 0.01f) return false;
                hp = spilled;
                return true;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
        static class Character_ApplyDamage_Shield
        {
            /// <summary>
            /// Low priority so other prefixes adjust the hit before the shield absorbs it.
            /// </summary>
            [HarmonyPriority(Priority.Low)]
            static void Prefix(Character __instance, HitData hit)
            {
                if (hit == null || __instance == null || __instance != Player.m_localPlayer) return;
                // Self damage and the world edge bypass the shield.
                if (hit.m_hitType == HitData.HitType.Self || hit.m_hitType == HitData.HitType.EdgeOfWorld) return;
                // Reduction and deferral run once; while WintersDebt is paying, the hit is
                // absorbed as given.
                if (!WintersDebt.Paying)
                {
                    Endurance.Reduce((Player)__instance, hit, Progress.Current?.Stats);
                    WintersDebt.Defer((Player)__instance, hit);
                }
                Absorb(hit);
            }
        }

        /// <summary>
        /// Absorbs part of a hit in place and scales the remaining non-spirit, non-poison damage
        /// down by the same share.
        /// </summary>
        public static void Absorb(HitData hit)
        {
            if (!Plugin.ShieldEnabled.Value || hit == null) return;
            float max = Max;
            if (max <= 0f) return;
            float total = hit.GetTotalDamage();
            if (total <= 0.001f || float.IsNaN(total)) return;
            // Any real hit restarts the recharge delay, even when the shield is already empty.
            Interrupt();
            float spirit = Mathf.Max(0f, hit.m_damage.m_spirit);
            float poison = Mathf.Max(0f, hit.m_damage.m_poison);
            float destructible = total - spirit - poison;
            float taken = Eat(ref Current, total, spirit, poison);
            if (taken <= 0f) return;
            if (absorbedFrame != Time.frameCount) { absorbedFrame = Time.frameCount; AbsorbedThisFrame = 0f; }
            AbsorbedThisFrame += taken;
            UniqueOps.ShieldWore(taken);
            RuneShield.Hit(taken / max, Current <= 0.01f);
            // Share left to health. Example: 40 destructible with 30 taken gives 0.25.
            // destructible is positive here because taken > 0.
            float factor = (destructible - taken) / destructible;
            // Spirit and poison are zeroed so Modify scales only the other types, then restored
            // unchanged.
            hit.m_damage.m_spirit = 0f;
            hit.m_damage.m_poison = 0f;
            hit.m_damage.Modify(factor);
            hit.m_damage.m_spirit = spirit;
            hit.m_damage.m_poison = poison;
        }

        static int tickedFrame = -1;

        /// <summary>
        /// Guards against ticking twice in one frame when called from more than one place.
        /// </summary>
        public static void FrameTick()
        {
            if (Player.m_localPlayer == null || tickedFrame == Time.frameCount) return;
            tickedFrame = Time.frameCount;
            Tick(Time.deltaTime);
        }

        static void Tick(float dt)
        {
            // A NaN or infinite shield is reset to 0 instead of spreading into later maths.
            if (dt <= 0f || float.IsNaN(Current) || float.IsInfinity(Current))
            {
                if (float.IsNaN(Current) || float.IsInfinity(Current)) Current = 0f;
                return;
            }
            // Clamps lastHit when Time.time goes backwards, so the delay cannot stall.
            if (Time.time < lastHit) lastHit = Time.time;
            float max = Max;
            if (max <= 0f) { Current = 0f; return; }
            if (Current > max) Current = max;
            if (Current >= max || Time.time - lastHit < Delay) return;
            float rate = RechargeRate(Progress.Current?.Stats);
            float before = Current;
            // Refills max * rate per second. Example: max 100, rate 0.1 gives 10 per second.
            Current = Mathf.Min(max, Current + max * rate * dt);
            AllyLinks.ShieldRegenerated(Current - before);
        }

        public static float RechargeRate(StatSet s) =>
            Plugin.ShieldRate.Value * (1f + (s?.Get(Stat.ShieldRegenPct) ?? 0f));

        [HarmonyPatch(typeof(Hud), nameof(Hud.Update))]
        static class Hud_Update
        {
            static void Postfix()
            {
                if (Player.m_localPlayer == null) return;
                EnergyShield.FrameTick();
                EnergyShield.Draw();
            }
        }

        [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
        static class Player_OnSpawned_Shield
        {
            static void Postfix(Player __instance)
            {
                if (__instance == Player.m_localPlayer) Reset();
            }
        }

        static readonly Color Live = new Color(0.66f, 0.90f, 1f, 0.97f);
        static readonly Color Dead = new Color(0.45f, 0.50f, 0.58f, 0.70f);

        static void Draw()
        {
            var hud = Hud.instance;
            var bar = hud?.m_healthBarFast;
            if (bar == null || bar.m_bar == null) return;
            // Applied ward is shown on top of the shield in the same bar and counter.
            float eff = Plugin.ShieldEnabled.Value ? Max : 0f;
            float ward = AppliedWard.LeftOn(Player.m_localPlayer);
            float maxAll = eff + ward;
            float curAll = (Plugin.ShieldEnabled.Value ? Current : 0f) + ward;
            bool showing = maxAll > 0f && hud.m_healthBarRoot != null && hud.m_healthBarRoot.gameObject.activeInHierarchy;
            RuneShield.Sync(bar.m_bar, HudBars.Length(maxAll), 1f, maxAll > 0f ? curAll / maxAll : 0f, Regenerating, showing);
            // The counter is built lazily once the health text and shield host exist.
            if (text == null && hud.m_healthText != null && RuneShield.Host != null) Make(hud);
            if (text != null)
            {
                bool any = maxAll > 0f;
                text.enabled = any;
                if (any)
                {
                    text.text = Mathf.CeilToInt(curAll).ToString();
                    text.color = curAll > 0.01f ? Live : Dead;
                    Place(hud);
                }
            }
        }

        static void Make(Hud hud)
        {
            var go = new GameObject("PT_ShieldText", typeof(RectTransform));
            go.transform.SetParent(RuneShield.Host, false);
            var t = UiKit.TextOn(go, hud.m_healthText != null && hud.m_healthText.font != null ? hud.m_healthText.font : UiKit.Font(false));
            t.fontStyle = hud.m_healthText.fontStyle | FontStyles.Bold;
            t.fontWeight = FontWeight.Bold;
            t.fontSize = hud.m_healthText.fontSize;
            t.alignment = TextAlignmentOptions.Center;
            t.enableWordWrapping = false;
            t.raycastTarget = false;
            t.color = Live;
            UiKit.RuneGlow(t);
            // Outline and dilation depend on the font material; failures leave plain text.
            try
            {
                t.outlineWidth = 0.34f;
                t.outlineColor = new Color32(0, 10, 18, 255);
                var m = t.fontMaterial;
                if (m != null && m.HasProperty(TMPro.ShaderUtilities.ID_FaceDilate))
                    m.SetFloat(TMPro.ShaderUtilities.ID_FaceDilate, 0.22f);
            }
            catch { }
            var rt = (RectTransform)go.transform;
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(180f, 36f);
            text = t;
        }

        /// <summary>
        /// Last side of the health text the counter was pushed to; kept so it does not flip while
        /// overlapping.
        /// </summary>
        static int side = 1;
        /// <summary>
        /// Places the counter at the middle of the shield bar, moved off the health text along the
        /// bar if they overlap.
        /// </summary>
        static void Place(Hud hud)
        {
            Vector3 top; Vector3 mid; Vector3 around;
            if (!RuneShield.Span(out top, out mid, out around)) return;
            var rt = (RectTransform)text.transform;
            rt.SetAsLastSibling();
            text.transform.rotation = Quaternion.identity;
            float scale = Mathf.Max(0.01f, rt.lossyScale.x);
            mid += (Vector3)(new Vector2(-around.y, around.x) * (Plugin.ShieldTextNudge.Value * scale));
            Vector2 size = text.GetPreferredValues(text.text) * scale;
            Rect hp = Bounds(hud.m_healthText.rectTransform);
            bool vertical = Mathf.Abs(around.y) > Mathf.Abs(around.x);
            float along = vertical ? mid.y : mid.x;
            float across = vertical ? mid.x : mid.y;
            float alongHalf = vertical ? size.y * 0.5f : size.x * 0.5f;
            float acrossHalf = vertical ? size.x * 0.5f : size.y * 0.5f;
            float half = vertical ? hp.height * 0.5f : hp.width * 0.5f;
            float other = vertical ? hp.width * 0.5f : hp.height * 0.5f;
            float centre = vertical ? hp.center.y : hp.center.x;
            float centreAcross = vertical ? hp.center.x : hp.center.y;
            float place = along;
            if (Mathf.Abs(across - centreAcross) < acrossHalf + other)
            {
                float margin = 3f * scale;
                float low = centre - half - alongHalf - margin;
                float high = centre + half + alongHalf + margin;
                // Flip only once fully clear of the health text, giving hysteresis.
                if (along <= low) side = -1; else if (along >= high) side = 1;
                if (along > low && along < high) place = side < 0 ? low : high;
            }
            text.transform.position = vertical ? new Vector3(across, place, mid.z) : new Vector3(place, across, mid.z);
        }

        public static string TextState()
        {
            if (text == null) return "[Счётчик щита] ещё не построен";
            var hud = Hud.instance;
            var hp = hud != null && hud.m_healthText != null ? Bounds(hud.m_healthText.rectTransform) : new Rect();
            string band = RuneShield.Span(out var top, out var mid, out var around)
                ? $"полоса от {top.x:0},{top.y:0} вдоль {around.x:0.00},{around.y:0.00}, середина щита {mid.x:0},{mid.y:0}"
                : "полосы нет";
            return $"[Счётчик щита] «{text.text}» в {text.transform.position.x:0},{text.transform.position.y:0}; " +
                $"{band}; здоровье в {hp.center.x:0},{hp.center.y:0} {hp.width:0}x{hp.height:0}; " +
                $"сдвиг {Plugin.ShieldTextNudge.Value:0.#}, шрифт {(text.font != null ? text.font.name : "нет")} {text.fontSize:0.#}, поворот {text.transform.eulerAngles.z:0}°";
        }

        /// <summary>
        /// Axis-aligned world rectangle around all four corners, so rotated transforms are covered.
        /// </summary>
        static Rect Bounds(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            float xMin = Mathf.Min(c[0].x, c[1].x, c[2].x, c[3].x);
            float xMax = Mathf.Max(c[0].x, c[1].x, c[2].x, c[3].x);
            float yMin = Mathf.Min(c[0].y, c[1].y, c[2].y, c[3].y);
            float yMax = Mathf.Max(c[0].y, c[1].y, c[2].y, c[3].y);
            return Rect.MinMaxRect(xMin, yMin, xMax, yMax);
        }
    }
}
