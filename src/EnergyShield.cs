/*
 * Keeps a rechargeable barrier pool for the local player and puts it in front of incoming damage.
 * The pool's cap, Max, is rebuilt on every read from stats, gear, food and max health or Eitr.
 * Under Ravens Veil the cap is replaced by an uncapped pool that only heals fill. Harmony patches
 * drive the rest: the ApplyDamage prefix calls Absorb, which spends charge and restarts the
 * recharge delay, and the Hud.Update postfix runs FrameTick, which recharges once Delay has
 * passed, then Draw, which sizes the bar against the health bar and places a counter beside the
 * health text.
 */
using System;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// A barrier that takes the hit before your life does, and gradually
/// re-forms once you stop taking hits.
/// </summary>
public static partial class EnergyShield
{
    /// <summary>Charge currently in the barrier.</summary>
    public static float Current;
    /// <summary>Last time a hit reached the barrier; far in the past so a fresh shield is not treated as just hit.</summary>
    private static float lastHit = -999f;
    /// <summary>
    /// While this lies in the future, hits do not restart the recharge delay.
    /// </summary>
    public static float KeepRecoveryUntil;

    /// <summary>
    /// Counter label, built lazily by Make once both the health text and the barrier bar's host
    /// exist; Draw skips all counter work while it is null.
    /// </summary>
    private static TMP_Text text;
    /// <summary>
    /// The label that textShown was last written to, so a rebuilt label gets its number even when
    /// the value has not changed.
    /// </summary>
    private static TMP_Text textFor;
    /// <summary>
    /// Last integer written to the counter, so text.text is reassigned only when the rounded-up
    /// charge changes.
    /// </summary>
    private static int textShown;
    /// <summary>
    /// Sticky half of Locked: set while the gain-lock stat holds, and cleared only when Calm.Ready
    /// reads true.
    /// </summary>
    private static bool lockedFight;
    /// <summary>
    /// Frame whose absorbs AbsorbedThisFrame is summing; the first absorb on a new frame zeroes the
    /// sum before adding.
    /// </summary>
    private static int absorbedFrame = -1;

    /// <summary>
    /// Largest the barrier can be.
    /// </summary>
    public static float Max
    {
        // Under the veil the cap equals the charge itself (floored at 0), so Gain never clips veil
        // charge and Absorb measures against what is held.
        get
        {
            if (RavensVeil.On)
            {
                if (!RavensVeil.CountsAsShield) return 0f;
                return Mathf.Max(0f, Current);
            }
            return Own;
        }
    }

    /// <summary>This character's own shield.</summary>
    private static float Own
    {
        // Recomputed on every read, so gear, food, stats and max health changes show up at once
        // with no cache to invalidate.
        get
        {
            var s = Progress.Current?.Stats;
            float flat = Plugin.ShieldBase.Value
                       + (s?.Get(Stat.ShieldFlat) ?? 0f)
                       + GearShield() + ResourceOps.FoodShield;
            // Flat parts plus the life and Eitr shares are scaled by ShieldPct and floored at 0.
            // FromHealth is added after the scaling. Example: flat 40, FromLife 25, ShieldPct 0.5
            // gives 97.5; with FromHealth 10 the cap is 107.5.
            float total = Mathf.Max(0f, (flat + FromLife(s) + FromEitr(s)) * (1f + (s?.Get(Stat.ShieldPct) ?? 0f)));
            return total + FromHealth(s);
        }
    }

    /// <summary>
    /// The shield's parts summed without the percentage scaling.
    /// </summary>
    public static float FlatPart(StatSet s) => Mathf.Max(0f,
        Plugin.ShieldBase.Value + (s?.Get(Stat.ShieldFlat) ?? 0f) + GearShield()
      + ResourceOps.FoodShield + FromLife(s) + FromEitr(s) + FromHealth(s));
    /// <summary>
    /// The flat per-second part of the recharge, never scaled.
    /// </summary>
    public static float FlatRecharge(StatSet s) =>
        Mathf.Max(0f, Plugin.ShieldRateFlat.Value + (s?.Flat(Stat.ShieldRegenPct) ?? 0f));

    /// <summary>
    /// What this character can LEND. Ravens Veil has none.
    /// </summary>
    public static float Lendable => RavensVeil.On ? 0f : Max;

    /// <summary>
    /// Max health while the veil is on, otherwise <see cref="Max"/>.
    /// </summary>
    public static float Scale
    {
        // With no local player this is 0, so callers floor it, as in Max(1, Scale).
        get
        {
            if (!RavensVeil.On) return Max;
            var p = Player.m_localPlayer;
            return p != null ? p.GetMaxHealth() : 0f;
        }
    }

    /// <summary>
    /// The slice of max health the shield gains.
    /// </summary>
    private static float FromHealth(StatSet s)
    {
        // A zero or negative stat, or no local player, yields nothing rather than a negative
        // shield.
        float pct = s?.Get(Stat.ShieldFromHealthPct) ?? 0f;
        Player lp = Player.m_localPlayer;
        if (pct <= 0f || lp == null) return 0f;
        return lp.GetMaxHealth() * pct;
    }

    /// <summary>
    /// Rune shield of the worn equipment, counted as barrier.
    /// </summary>
    private static float GearShield()
    {
        // A failure in the equipment total is logged once and counted as 0, so Max still reads and
        // the HUD keeps drawing.
        try { return EquipmentDefences.Total(Player.m_localPlayer).RuneShield; }
        catch (Exception e) { LogOnce.Say("[Shield]", "shield from armour not computed: " + e.Message, true); return 0f; }
    }

    /// <summary>
    /// Health to shield: this share of your life, worn as a barrier on top
    /// of it. Capped at 90%.
    /// </summary>
    private static float FromLife(StatSet s)
    {
        // The share is clamped to 0..0.9 and paid as pct/(1-pct) of max health, so the barrier is
        // pct of life plus barrier. Example: 100 health at 0.2 gives 100*0.2/0.8 = 25, and 25 is
        // 20% of 125.
        float pct = Mathf.Clamp(s?.Get(Stat.HealthToShieldPct) ?? 0f, 0f, 0.9f);
        Player lp = Player.m_localPlayer;
        if (pct <= 0f || lp == null) return 0f;
        return lp.GetMaxHealth() * pct / Mathf.Max(0.1f, 1f - pct);
    }

    /// <summary>
    /// The capped share <see cref="FromEitr"/> takes of Eitr, for one set of stats.
    /// </summary>
    public static float EitrShare(StatSet s) => Mathf.Clamp(s?.Get(Stat.EitrToShieldPct) ?? 0f, 0f, 0.9f);

    /// <summary>
    /// Eitr to shield worn as barrier on top of your Eitr, divided as
    /// <see cref="FromLife"/> is.
    /// </summary>
    private static float FromEitr(StatSet s)
    {
        float pct = EitrShare(s);
        Player lp = Player.m_localPlayer;
        if (pct <= 0f || lp == null) return 0f;
        // No 0.1 floor is needed here because EitrShare already caps pct at 0.9, keeping the
        // divisor at 0.1 or more.
        return lp.GetMaxEitr() * pct / (1f - pct);
    }

    /// <summary>Seconds between a hit and the first measurable recovery.</summary>
    public static float Delay
    {
        get
        {
            var d = Progress.Current?.Stats;
            // The percentage part goes through DelayOf, then the flat part of ShieldDelayPct is
            // added, and the sum is clamped again so flat reductions cannot push it below MinDelay
            // either.
            return Mathf.Max(MinDelay,
                DelayOf(Plugin.ShieldDelay.Value, d?.Get(Stat.ShieldDelayPct) ?? 0f)
                    + (d?.Flat(Stat.ShieldDelayPct) ?? 0f));
        }
    }

    /// <summary>
    /// Floor for every recharge delay, used by both Delay and DelayOf.
    /// </summary>
    public const float MinDelay = 0.64f;

    /// <summary>
    /// The delay after its percentage change; reductions are capped by the
    /// <c>shield.delay-cap</c> tunable.
    /// </summary>
    public static float DelayOf(float baseDelay, float more)
    {
        float cap = Mathf.Clamp01(Tunables.Of("shield.delay-cap"));
        // The multiplier is 1 + more, but never below 1 - cap. Example: cap 0.4, base 2 s, more
        // -0.5: Max(0.6, 0.5) = 0.6, so the delay is 1.2 s, then it is floored at MinDelay.
        return Mathf.Max(MinDelay, baseDelay * Mathf.Max(1f - cap, 1f + more));
    }

    /// <summary>
    /// Feeds a heal into the barrier.
    /// </summary>
    public static void Feed(float amount) => FeedSpill(amount);

    /// <summary>
    /// <see cref="Feed"/>, returning the heal that does NOT fit.
    /// </summary>
    public static float FeedSpill(float amount)
    {
        // Zero or negative heals spill nothing. Under the veil the whole heal fits unless Locked,
        // in which case Gain takes nothing and the heal spills whole.
        if (amount <= 0f) return 0f;
        if (RavensVeil.On) return Mathf.Max(0f, amount - Gain(amount));
        if (Max <= 0f) return amount;   // no shield, nothing to feed — the whole heal spills
        return Mathf.Max(0f, amount - Gain(amount));
    }

    /// <returns>What actually fit.</returns>
    public static float Gain(float amount)
    {
        // Reading Locked also updates lockedFight, so every gain attempt refreshes the sticky
        // lock.
        if (amount <= 0f || Locked) return 0f;
        if (RavensVeil.On)
        {
            Current = Mathf.Max(0f, Current) + amount;
            return amount;
        }
        float max = Max;
        if (max <= 0f) return 0f;   // no shield: nothing fits, the heal spills whole
        float before = Current;
        // Clamped to the cap; the return is the rise actually made. Example: at 95/100, gaining 10
        // yields 5. Already at or above the cap, it yields 0.
        Current = Mathf.Min(max, before + amount);
        return Mathf.Max(0f, Current - before);
    }

    /// <summary>
    /// No barrier gain while this holds. Once set by the gain lock stat, the
    /// lock stays until the character is calm again.
    /// </summary>
    public static bool Locked
    {
        get
        {
            // True only when stats exist and carry the lock stat; a null progress or stat set
            // counts as unlocked.
            bool own = Progress.Current?.Stats?.Has(Stat.ShieldGainLock) == true;

            // Calm wins over the stat: once Calm.Ready, the sticky flag clears even if the stat
            // still holds, though the stat alone keeps the lock.
            if (Calm.Ready) lockedFight = false;
            else if (own) lockedFight = true;

            return own || lockedFight;
        }
    }

    /// <summary>
    /// Called on respawn: the pool is refilled (emptied under the veil) and
    /// recovery may start at once.
    /// </summary>
    public static void Reset()
    {
        // Outside the veil, Max is read at respawn, so the pool starts full at whatever cap the
        // current gear and stats give.
        Current = RavensVeil.On ? 0f : Max;
        // Far enough in the past that Time.time - lastHit already exceeds Delay, so Tick may
        // recharge on the next frame.
        lastHit = -999f;
    }

    /// <summary>
    /// A hit restarts the recharge delay, unless <see cref="KeepRecoveryUntil"/>
    /// lies in the future.
    /// </summary>
    public static void Interrupt()
    {
        // Hits during a KeepRecoveryUntil window leave lastHit alone, so an ongoing recharge is
        // not cut off.
        if (Time.time >= KeepRecoveryUntil) lastHit = Time.time;
    }

    /// <summary>
    /// Lets recovery start at once.
    /// </summary>
    public static void StartRecharge()
    {
        // Placed 0.01 s beyond Delay so the >= test in Tick and Regenerating passes at once.
        lastHit = Time.time - Delay - 0.01f;
    }

    /// <summary>Spends up to <paramref name="amount"/> charge (the partial-absorb case) and returns what was taken.</summary>
    public static float Spend(float amount)
    {
        // A negative amount takes nothing; an amount above the charge takes all of it, so Current
        // never goes below its prior floor through here.
        float took = Mathf.Clamp(amount, 0f, Current);
        Current -= took;
        return took;
    }

    /// <summary>
    /// Damage the barrier absorbed on the frame it last absorbed.
    /// </summary>
    public static float AbsorbedThisFrame { get; private set; }

    /// <summary>
    /// Whether the barrier is rebuilding RIGHT NOW.
    /// </summary>
    public static bool Regenerating
    {
        get
        {
            // The veil carries, it does not rebuild.
            if (RavensVeil.On) return false;
            // The 0.01 margin stops float residue just under the cap from reporting regeneration;
            // this feeds only the bar's regenerating display in Draw.
            float max = Max;
            return max > 0f
                && Current < max - 0.01f
                && Time.time - lastHit >= Delay
                && !Locked;
        }
    }

    /// <summary>
    /// Absorbs from <paramref name="pool"/> the part of the hit that is not
    /// spirit or poison; those two pass.
    /// </summary>
    public static float Eat(ref float pool, float whole, float spirit, float poison)
    {
        // Spirit and poison are floored at 0 before being held out, so negative parts never
        // enlarge the absorbable share. Example: 50 total, 10 spirit, pool 30: vital is 40, took
        // is 30, pool ends at 0.
        float vital = whole - Mathf.Max(0f, spirit) - Mathf.Max(0f, poison);
        if (vital <= 0f || pool <= 0f) return 0f;
        float took = Mathf.Min(pool, vital);
        pool -= took;
        return took;
    }


    /// <summary>
    /// Flat recharge plus a rate of <paramref name="max"/>, scaled by the
    /// regen percentage.
    /// </summary>
    public static float RechargePerSecond(StatSet s, float max)
    {
        // Same flat term as FlatRecharge, but here it is scaled together with the rate by 1 + the
        // percentage.
        float flat = Plugin.ShieldRateFlat.Value + (s?.Flat(Stat.ShieldRegenPct) ?? 0f);
        float rate = Plugin.ShieldRate.Value * Mathf.Max(0f, max);
        // Example: flat 2, rate 0.1 of max 100 (10), regen percentage 0.5: (2 + 10) * 1.5 = 18 per
        // second. A percentage of -1 or less stops recharge.
        return Mathf.Max(0f, (flat + rate) * Mathf.Max(0f, 1f + (s?.Get(Stat.ShieldRegenPct) ?? 0f)));
    }

    /// <summary>
    /// Called before <c>Character.ApplyDamage</c>: takes what the barrier can cover.
    /// Spirit and poison pass through untouched.
    /// </summary>
    public static void Absorb(HitData hit)
    {
        // Under the veil the pool is measured by its own charge, so an empty veil lets the hit
        // through untouched.
        if (!Plugin.ShieldEnabled.Value || hit == null) return;
        bool veil = RavensVeil.On;
        float max = veil ? Mathf.Max(0f, Current) : Max;
        if (max <= 0f) return;

        float dmg = hit.GetTotalDamage();
        if (dmg <= 0.001f || float.IsNaN(dmg)) return;

        // Any non-trivial hit restarts the delay, even one of pure spirit or poison that the
        // barrier lets through.
        Interrupt();
        float spirit = Mathf.Max(0f, hit.m_damage.m_spirit);
        float poison = Mathf.Max(0f, hit.m_damage.m_poison);
        float vital = dmg - spirit - poison;

        // Current is passed by ref, so Eat lowers the pool directly.
        float eaten = Eat(ref Current, dmg, spirit, poison);
        if (eaten <= 0f) return;   // spirit/poison-only hit: pass, charge untouched

        // Sums absorbs within one frame, so several hits landing together report a combined
        // figure.
        if (absorbedFrame != Time.frameCount) { absorbedFrame = Time.frameCount; AbsorbedThisFrame = 0f; }
        AbsorbedThisFrame += eaten;
        UniqueOps.ShieldWore(eaten);
        // The veil bar's flash is a fraction of max health, floored at 1. The barrier flash is a
        // fraction of the cap. Both are told whether the pool has run empty.
        if (veil) PassiveTree.UI.RavensVeilBar.Hit(eaten / Mathf.Max(1f, Scale), Current <= 0.01f);
        else      PassiveTree.UI.RuneShield.Hit(eaten / max, Current <= 0.01f);

        // Scale the remaining components down by what was eaten; spirit and
        // poison are held out of the scaling.
        hit.m_damage.m_spirit = 0f;
        // Spirit and poison are zeroed so Modify scales only the vital types, then restored.
        // Example: vital 40 with 30 eaten scales the rest by 0.25, leaving 10 vital plus the
        // untouched spirit.
        hit.m_damage.m_poison = 0f;
        hit.m_damage.Modify((vital - eaten) / vital);
        hit.m_damage.m_spirit = spirit;
        hit.m_damage.m_poison = poison;
    }

    /// <summary>Called every frame from <c>Hud.Update</c>.</summary>
    public static void FrameTick()
    {
        if (Player.m_localPlayer == null) return;
        // Hud.Update can run more than once per frame, so tickedFrame keeps recharge to one step
        // per frame.
        if (tickedFrame == Time.frameCount) return;
        tickedFrame = Time.frameCount;
        Tick(Time.deltaTime);
    }

    /// <summary>One recharge step.</summary>
    private static void Tick(float dt)
    {
        // A zero or negative step does nothing. A NaN or infinite charge is reset to 0 and skips
        // this step.
        if (dt <= 0f || float.IsNaN(Current) || float.IsInfinity(Current))
        { if (float.IsNaN(Current) || float.IsInfinity(Current)) Current = 0f; return; }
        // If Time.time has fallen below lastHit, lastHit is pulled back so the delay still
        // measures elapsed time.
        if (Time.time < lastHit) lastHit = Time.time;   // clock changed under us

        // The veil has its own tick and never takes the normal recharge.
        if (RavensVeil.On) { RavensVeil.Tick(dt); return; }

        float max = Max;
        // With no cap, any leftover charge is cleared. A charge above a shrunken cap is trimmed to
        // it.
        if (max <= 0f) { Current = 0f; return; }
        if (Current > max) Current = max;
        if (Current >= max) return;
        if (Time.time - lastHit < Delay) return;

        // Gain applies Locked and the cap, and only the amount actually healed is reported to
        // AllyLinks.
        float healed = Gain(RechargePerSecond(Progress.Current?.Stats, max) * dt);
        if (healed > 0f) AllyLinks.ShieldRegenerated(healed);
    }

    /// <summary>Syncs the barrier bar and its counter with the health bar.</summary>
    private static void Draw()
    {
        // Nothing is drawn until the HUD's fast health bar exists, because the barrier bar is laid
        // out against it.
        Hud hud = Hud.instance;
        GuiBar fast = hud != null ? hud.m_healthBarFast : null;
        if (fast == null || fast.m_bar == null) return;
        if (Plugin.ShieldEnabled.Value && RavensVeil.On) { DrawVeil(hud, fast); return; }

        PassiveTree.UI.RavensVeilBar.Hide();
        float own = Plugin.ShieldEnabled.Value ? Max : 0f;
        // Ward from AppliedWard is stacked on top of the barrier in both cap and charge. With the
        // barrier disabled, only the ward shows.
        float ward = AppliedWard.LeftOn(Player.m_localPlayer);
        float max = own + ward;
        float current = (Plugin.ShieldEnabled.Value ? Current : 0f) + ward;
        bool visible = max > 0f && hud.m_healthBarRoot != null && hud.m_healthBarRoot.gameObject.activeInHierarchy;
        // The bar is hidden when there is nothing to show or when the health bar root is inactive.
        PassiveTree.UI.RuneShield.Sync(fast.m_bar, HudBars.Length(max), 1f, max > 0f ? current / max : 0f, Regenerating, visible);

        if (text == null && hud.m_healthText != null && PassiveTree.UI.RuneShield.Host != null) Make(hud);
        if (text == null) return;

        bool show = max > 0f;
        text.enabled = show;
        if (!show) return;
        int shown = Mathf.CeilToInt(current);
        // Rounds up so any remaining charge reads as at least 1.
        if (shown != textShown || text != textFor)
        {
            text.text = shown.ToString();
            textShown = shown;
            textFor = text;
        }
        // Counter turns to the dim colour once the charge is effectively empty.
        text.color = current > 0.01f ? Live : Dead;
        Place(hud);
    }

    /// <summary>The veil's bar in place of the barrier's.</summary>
    private static void DrawVeil(Hud hud, GuiBar fast)
    {
        // Ward is added to the veil charge, and the scale is floored at 1 so the fill never
        // divides by zero.
        float charge = Mathf.Max(0f, Current) + AppliedWard.LeftOn(Player.m_localPlayer);
        float scale = Mathf.Max(1f, Scale);
        bool visible = hud.m_healthBarRoot != null && hud.m_healthBarRoot.gameObject.activeInHierarchy;
        // The barrier bar is synced empty and invisible, and the counter is turned off, so only
        // the veil bar shows.
        PassiveTree.UI.RuneShield.Sync(fast.m_bar, HudBars.Length(scale), 1f, 0f, false, false);
        if (text != null && text.enabled) text.enabled = false;
        PassiveTree.UI.RavensVeilBar.Sync(fast.m_bar, HudBars.Length(scale), charge / scale, charge, hud.m_healthText, visible);
    }

    /// <summary>Builds the counter, styled after the health text.</summary>
    private static void Make(Hud hud)
    {
        var go = new GameObject("PT_ShieldText", typeof(RectTransform));
        go.transform.SetParent(PassiveTree.UI.RuneShield.Host, false);
        TMP_FontAsset font = hud.m_healthText != null && hud.m_healthText.font != null
            ? hud.m_healthText.font
            : PassiveTree.UI.UiKit.Font(false);
        TextMeshProUGUI label = PassiveTree.UI.UiKit.TextOn(go, font);
        // Font, size and style are copied from the health text. Make runs only when that text
        // exists, so these reads have a source.
        label.fontStyle = hud.m_healthText.fontStyle | FontStyles.Bold;
        label.fontWeight = FontWeight.Bold;
        label.fontSize = hud.m_healthText.fontSize;
        label.alignment = TextAlignmentOptions.Center;
        label.enableWordWrapping = false;
        label.raycastTarget = false;
        label.color = Live;
        PassiveTree.UI.UiKit.RuneGlow(label);
        // Outline and dilation are cosmetic; a failure setting them is swallowed and the label
        // still gets built.
        try
        {
            label.outlineWidth = 0.34f;
            label.outlineColor = new Color32(0, 10, 18, 255);
            Material mat = label.fontMaterial;
            if (mat != null && mat.HasProperty(ShaderUtilities.ID_FaceDilate))
                mat.SetFloat(ShaderUtilities.ID_FaceDilate, 0.22f);
        }
        catch { }
        var rt = (RectTransform)go.transform;
        var centre = new Vector2(0.5f, 0.5f);
        rt.pivot = centre;
        rt.anchorMin = rt.anchorMax = centre;
        // Pivot and anchors are centred so Place can move the label by setting its world position
        // alone.
        rt.sizeDelta = new Vector2(180f, 36f);
        text = label;
    }

    /// <summary>
    /// Puts the counter at the barrier's centre, pushed along the bar to
    /// whichever side of the health text it last came from when they overlap.
    /// </summary>
    private static void Place(Hud hud)
    {
        // Returns early without moving the label when the bar reports no span.
        if (!PassiveTree.UI.RuneShield.Span(out Vector3 start, out Vector3 centre, out Vector3 along)) return;
        var rt = (RectTransform)text.transform;
        rt.SetAsLastSibling();
        text.transform.rotation = Quaternion.identity;
        float scale = Mathf.Max(0.01f, rt.lossyScale.x);
        // Moves the centre across the bar by the nudge setting, along the bar direction turned 90
        // degrees, and scaled to world units.
        centre += (Vector3)(new Vector2(-along.y, along.x) * (Plugin.ShieldTextNudge.Value * scale));
        Vector2 size = text.GetPreferredValues(text.text) * scale;
        Rect health = Bounds(hud.m_healthText.rectTransform);

        // Works in the bar's own axes: "along" is the bar direction, "cross" is across it. This
        // lets one routine serve both horizontal and vertical bars.
        bool vertical = Mathf.Abs(along.y) > Mathf.Abs(along.x);
        float pos = vertical ? centre.y : centre.x;
        float cross = vertical ? centre.x : centre.y;
        float halfAlong = (vertical ? size.y : size.x) * 0.5f;
        float halfCross = (vertical ? size.x : size.y) * 0.5f;
        float healthHalfAlong = (vertical ? health.height : health.width) * 0.5f;
        float healthHalfCross = (vertical ? health.width : health.height) * 0.5f;
        float healthPos = vertical ? health.center.y : health.center.x;
        float healthCross = vertical ? health.center.x : health.center.y;

        float placed = pos;
        // Avoidance applies only when the counter and the health text overlap across the bar.
        if (Mathf.Abs(cross - healthCross) < halfCross + healthHalfCross)
        {
            float gap = 3f * scale;
            float before = healthPos - healthHalfAlong - halfAlong - gap;
            float after = healthPos + healthHalfAlong + halfAlong + gap;
            // side changes only when the counter sits fully clear on one side. While they overlap
            // it is pushed to the side it last cleared, defaulting to after, so it does not flip
            // back and forth.
            if (pos <= before) side = -1;
            else if (pos >= after) side = 1;
            if (pos > before && pos < after) placed = side < 0 ? before : after;
        }
        text.transform.position = vertical ? new Vector3(cross, placed, centre.z) : new Vector3(placed, cross, centre.z);
    }

    /// <summary>A readable line on where the counter sits.</summary>
    public static string TextState()
    {
        // A line for diagnostics; it reads layout state only and changes nothing.
        if (text == null) return "[Shield counter] not built yet";
        Hud hud = Hud.instance;
        Rect health = hud != null && hud.m_healthText != null ? Bounds(hud.m_healthText.rectTransform) : default(Rect);
        string bar = PassiveTree.UI.RuneShield.Span(out Vector3 start, out Vector3 centre, out Vector3 along)
            ? string.Format("bar from {0:0},{1:0} along {2:0.00},{3:0.00}, shield centre {4:0},{5:0}",
                start.x, start.y, along.x, along.y, centre.x, centre.y)
            : "no bar";
        return string.Format("[Shield counter] '{0}' at {1:0},{2:0}; ", text.text, text.transform.position.x, text.transform.position.y)
             + string.Format("{0}; health at {1:0},{2:0} {3:0}x{4:0}; ", bar, health.center.x, health.center.y, health.width, health.height)
             + string.Format("nudge {0:0.#}, font {1} ", Plugin.ShieldTextNudge.Value, text.font != null ? text.font.name : "none")
             + string.Format("{0:0.#}, rotation {1:0}°", text.fontSize, text.transform.eulerAngles.z);
    }

    /// <summary>World-space bounds of a rect transform.</summary>
    private static Rect Bounds(RectTransform rt)
    {
        // Takes the min and max over all four corners, so the rect bounds the text even when it is
        // rotated.
        var corners = new Vector3[4];
        rt.GetWorldCorners(corners);
        float minX = Mathf.Min(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
        float maxX = Mathf.Max(corners[0].x, corners[1].x, corners[2].x, corners[3].x);
        float minY = Mathf.Min(corners[0].y, corners[1].y, corners[2].y, corners[3].y);
        float maxY = Mathf.Max(corners[0].y, corners[1].y, corners[2].y, corners[3].y);
        return Rect.MinMaxRect(minX, minY, maxX, maxY);
    }

    /// <summary>Which side of the health text the counter is pushed to; -1 before, 1 after.</summary>
    private static int side = 1;

    private static readonly Color Live = new Color(0.66f, 0.9f, 1f, 0.97f);
    private static readonly Color Dead = new Color(0.45f, 0.5f, 0.58f, 0.7f);
    /// <summary>
    /// Starts at -1 so the first frame always ticks.
    /// </summary>
    private static int tickedFrame = -1;

    /// <summary>
    /// A self-heal restores the barrier FIRST when the wearer has regen to shield.
    /// </summary>
    [HarmonyPatch(typeof(Character), "RPC_Heal")]
    private static class Character_Heal
    {
        private static bool Prefix(Character __instance, ref float hp)
        {
            // Only the local player's positive heals go through the barrier. Returning true lets
            // the vanilla RPC_Heal run with the given amount.
            if (__instance == null || __instance != Player.m_localPlayer || hp <= 0f) return true;
            var s = Progress.Current?.Stats;
            if (s == null || !s.Has(Stat.RegenToShield)) return true;

            // The heal restores the barrier first and passes on only what would
            // not fit — a 10 heal at 95/100 shield charge returns 5.
            float spill = FeedSpill(hp);
            // Returning false skips vanilla RPC_Heal, so no health is restored.
            if (spill <= 0.01f) return false;   // the whole heal fed the bar, none reaches life
            hp = spill;   // the remainder still heals the health bar
            return true;
        }
    }

    /// <summary>
    /// The absorb runs BEFORE the damage is applied, after Endurance and
    /// Winter's Debt have had the hit.
    /// </summary>
    [HarmonyPatch(typeof(Character), "ApplyDamage")]
    private static class Character_ApplyDamage_Shield
    {
        /// <summary>
        /// Low priority runs this after normal-priority prefixes on ApplyDamage, so the barrier
        /// sees the hit after their changes.
        /// </summary>
        [HarmonyPriority(Priority.Low)]
        private static void Prefix(Character __instance, HitData hit)
        {
            if (hit == null || __instance == null || __instance != Player.m_localPlayer) return;
            // Hits that pass defences skip Endurance, Winter's Debt and the barrier alike.
            if (HitKinds.PassesDefences(hit)) return;
            // While Winter's Debt is paying out, Endurance and deferral are skipped and only the
            // barrier absorbs.
            if (!WintersDebt.Paying)
            {
                Endurance.Reduce((Player)__instance, hit, Progress.Current?.Stats);
                WintersDebt.Defer((Player)__instance, hit);
            }
            EnergyShield.Absorb(hit);
        }
    }

    /// <summary>Runs the recharge tick and draws the barrier.</summary>
    [HarmonyPatch(typeof(Hud), "Update")]
    private static class Hud_Update
    {
        private static void Postfix()
        {
            // Recharge runs before drawing so the bar shows this frame's charge.
            if (Player.m_localPlayer == null) return;
            EnergyShield.FrameTick();
            EnergyShield.Draw();
        }
    }

    /// <summary>A respawn resets the barrier.</summary>
    [HarmonyPatch(typeof(Player), nameof(Player.OnSpawned))]
    private static class Player_OnSpawned_Shield
    {
        private static void Postfix(Player __instance)
        {
            // Only the local player's spawn resets the pool.
            if (__instance == Player.m_localPlayer) Reset();
        }
    }
}
