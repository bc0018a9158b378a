using System;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Jotunn.Managers;

namespace PassiveTree;

/// <summary>
///     Evasion. Three calls, nothing more: <see cref="Rating" /> is the player's evasion rating,
///     <see cref="Accuracy" /> is the attacker, <see cref="Chance" /> is the answer.
///     Each evade in an unbroken run lowers the chance of the next one. The run starts over once
///     <c>evasion.decay-reset</c> seconds pass between rolls. Evaded hits are marked, so that later
///     handling can tell them apart.
/// </summary>
public static class Evasion
{
    /// <summary>
    ///     A hit type of my own for damage from an area that hits many times over a stretch.
    /// </summary>
    public const HitData.HitType Periodic = (HitData.HitType)250;

    private static int evaded;
    /// <summary>
    /// Starts far in the past so the first roll of a session always begins a fresh run.
    /// </summary>
    private static float lastAttempt = -1000f;
    internal static float LastCost;
    /// <summary>
    /// Identity of the HitData object is the mark; a clone of an evaded hit is not marked.
    /// </summary>
    private static readonly ConditionalWeakTable<HitData, object> evadedHits = new();
    // ConditionalWeakTable keys by reference identity, so a finalised hit's entry removes itself.

    /// <summary>
    ///     Whether the area whose hit is being resolved is a periodic one. Thread-static, and put
    ///     back after every area hit.
    /// </summary>
    [ThreadStatic] private static bool periodicContext;

    private sealed class AoeKind
    {
        public bool Periodic;
    }
    private static readonly ConditionalWeakTable<Aoe, AoeKind>
        areas = new();
        // A ConditionalWeakTable keys by reference, so each instance has its own entry and removes
        // it when its Aoe is collected.

    public static void Reset()
    {
        lastAttempt = -1000f;
        evaded = 0;
    }

    /// <summary>
    /// A new session clears the run, so a decay count never carries over between worlds.
    /// </summary>
    static Evasion() => ZdoSession.Reset += Reset;

    /// <summary>The chance falls with every evade of an unbroken run.</summary>
    public static float ChanceAgainst(float baseChance, int evaded) =>
        baseChance * Mathf.Pow(Mathf.Clamp01(Tunables.Of("evasion.decay")), Mathf.Max(0, evaded));

    /// <summary>
    /// With evasion converted to armour, nothing is evaded, though the tooltip still reads
    /// BeforeConversion.
    /// </summary>
    public static float Rating(Player player, StatSet stats)
    {
        if (stats?.Has(Stat.EvasionToArmour) == true) return 0f;
        return BeforeConversion(player, stats);
    }

    /// <summary>
    ///     Evasion from items, for the Defence tooltip. Not what avoids a hit: that is
    ///     <see cref="Rating" />, which a conversion that turned this into armour has moved there.
    /// </summary>
    public static float BeforeConversion(Player player, StatSet stats)
    {
        float raw = EquipmentDefences.Total(player).Evasion;
        // An absent stat set leaves the item total as it is.
        return DefenceMath.Safe(stats?.Apply(Stat.EvasionRatingPct, raw) ?? raw);
    }

    /// <summary>
    ///     What an enemy of that level brings to bear: <c>(base + per-level · level^growth) · (1 +
    ///     per-star · stars)</c>. A curve in the level, then a factor in the stars.
    /// </summary>
    public static float AccuracyAt(int level, int stars)
    {
        // Negative levels count as zero, and growth is held at 0.1 or more so the power stays a
        // rising curve.
        float n = Mathf.Max(0, level);
        float growth = Mathf.Max(0.1f, Tunables.Of("evasion.accuracy.growth"));
        float raw = Tunables.Of("evasion.accuracy.base")
                    + Tunables.Of("evasion.accuracy.per-level") * Mathf.Pow(n, growth);
        // The level part is at least 1, so accuracy is never zero. Example: base 10, per-level 5,
        // growth 1, level 4, per-star 0.2, stars 2 gives 30 · 1.4 = 42.
        return Mathf.Max(1f, raw) * (1f + Mathf.Max(0f, Tunables.Of("evasion.accuracy.per-star")) * Mathf.Max(0, stars));
    }

    /// <summary>
    ///     A creature's stars: its level above one. Players have none.
    /// </summary>
    public static int Stars(Character c)
    {
        if (c == null || c.IsPlayer()) return 0;
        // A level-1 creature has no stars; levels below one also give zero.
        return Mathf.Max(0, c.GetLevel() - 1);
    }

    /// <summary>The melee accuracy an attacker brings to evasion, at its real level and stars.</summary>
    public static float Accuracy(Character attacker) =>
        attacker == null ? AccuracyAt(1, 0) : AccuracyAt(CreatureLevels.Combat(attacker), Stars(attacker));

    /// <summary>
    /// The chance is rating over full-ratio times accuracy, clamped to the cap. Example: rating 84,
    /// full-ratio 2, accuracy 42 gives 1.0 before the cap.
    /// </summary>
    public static float Chance(float rating, float accuracy)
    {
        // Accuracy is held at 1 or more so the division never reaches zero.
        float a = Mathf.Max(1f, DefenceMath.Safe(accuracy));
        float full = Mathf.Max(0.01f, Tunables.Of("evasion.full-ratio"));
        return Mathf.Clamp(DefenceMath.Safe(rating) / (full * a), 0f, Mathf.Max(0f, Tunables.Of("evasion.cap")));
    }

    /// <summary>Damage of a weapon. Status effects are just effects. A hit without damage is not one either.</summary>
    public static bool IsHit(HitData hit)
    {
        if (hit == null || hit.GetTotalDamage() <= 0f) return false;
        switch (hit.m_hitType)
        {
            case HitData.HitType.EnemyHit:
            case HitData.HitType.PlayerHit: return true;
            // An undefined hit counts only when something dealt it.
            case HitData.HitType.Undefined: return hit.HaveAttacker();
            // Other hit types, the periodic one included, are never evaded.
            default: return false;
        }
    }

    /// <summary>The share of the full stamina cost for a hit of this size. Share, not damage, so one knob holds for every character.</summary>
    public static float CostShare(float damage, float maximumHealth)
    {
        // Example: 25 damage against 100 maximum health is a share of 0.25.
        float share = DefenceMath.Safe(damage) / Mathf.Max(1f, DefenceMath.Safe(maximumHealth));
        // InverseLerp clamps, so shares below the low-hit point pay the minimum and shares above
        // the full-hit point pay the full cost.
        return Mathf.Lerp(Tunables.Of("evasion.stamina-cost-min"), Tunables.Of("evasion.stamina-cost"),
            Mathf.InverseLerp(Tunables.Of("evasion.cost-low-hit"), Tunables.Of("evasion.cost-full-hit"), share));
    }

    internal static int DecayCount => evaded;
    internal static int Total { get; private set; }

    /// <summary>
    ///     The stamina an evade costs against a hit of the size that pays the full cost.
    /// </summary>
    public static float StaminaCost(Player player, StatSet stats) =>
        StaminaCost(player, stats, player == null ? 0f : player.GetMaxHealth() * Tunables.Of("evasion.cost-full-hit"));

    public static float StaminaCost(Player player, StatSet stats, float damage)
    {
        float baseCost = player == null ? 0f : player.GetMaxStamina() * CostShare(damage, player.GetMaxHealth());

        // Cost reductions can take off at most 85%; whatever stats are applied, the evade costs at
        // least 15% of the base.
        return Mathf.Max(baseCost * (1f - 0.85f), stats?.Apply(Stat.CostPct, baseCost, Subjects.Of(Subject.Evade, Subject.OfStamina)) ?? baseCost);
    }

    public static void MarkEvaded(HitData hit)
    {
        // A hit already marked is left as it is; adding the same key twice would throw.
        if (hit == null || evadedHits.TryGetValue(hit, out _)) return;
        evadedHits.Add(hit, null);
    }

    public static bool WasEvaded(HitData hit)
        => hit != null && evadedHits.TryGetValue(hit, out _);

    /// <summary>
    ///     The bookkeeping every reaction shares: the decay count, reset after a pause, and the
    ///     roll against the aggregated stats. Returns whether the roll succeeds.
    /// </summary>
    public static bool Rolls(Player owner, StatSet stats, Character attacker,
        ref int count, ref float last)
    {
        // A pause longer than the reset time starts the run over before this roll.
        if (Time.time - last > Tunables.Of("evasion.decay-reset")) count = 0;
        // The time is stamped on every roll, successful or not, so failed rolls also keep a run
        // going.
        last = Time.time;

        float chance = ChanceAgainst(Chance(Rating(owner, stats), Accuracy(attacker)), count);
        // A zero chance never succeeds, even if Random.value returns zero.
        return chance > 0f && UnityEngine.Random.value < chance;
    }

    public static bool TryEvade(Character player, HitData hit, Character attacker, StatSet stats)
    {
        // Only the local player rolls, never against their own hits or anything IsHit rejects.
        if (player != Player.m_localPlayer || attacker == (Character)player || !IsHit(hit)) return false;

        // The decay count and time are advanced by the roll itself, before stamina is checked.
        if (!Rolls(Player.m_localPlayer, stats, attacker, ref evaded, ref lastAttempt)) return false;

        Player p = (Player)player;
        // The cost comes off the health damage the hit would have done.
        float cost = UnityEngine.Random.value < Mathf.Clamp01(stats?.Get(Stat.RefundChance, Subjects.Of(Subject.Evade, Subject.OfStamina)) ?? 0f)
            ? 0f
            : StaminaCost(p, stats,
                EvasionForecast.HealthDamage(p, hit, attacker, stats));
        // Recorded before the stamina check, so a failed evade still shows the cost that was
        // asked.
        LastCost = cost;
        // Too little stamina turns a successful roll into a taken hit, and the run is not
        // extended.
        if (cost > 0f && p.GetStamina() < cost) return false;

        evaded++;
        Total++;
        EnergyShield.Interrupt();

        // Using stamina stamps the regen timer. Keep the timer it had and only raise it to the
        // regen delay.
        float regenTimer = p.m_staminaRegenTimer;
        // The old timer is read before UseStamina changes it.
        if (cost > 0f) p.UseStamina(cost);
        // Uninterrupted Evasion removes the delay too, so the regen timer is put back.
        p.m_staminaRegenTimer = stats?.Has(Stat.UninterruptedEvasion) == true
            ? regenTimer
            : Mathf.Max(regenTimer, p.m_staminaRegenDelay);

        Events.Mark(Trigger.Evade);
        EventGains.Fire(Trigger.Evade, stats);
        EvadeFollowUps.Evaded(attacker);
        CombatText.Show(hit, player, L.Id("ui.combat.evade", "Evade"));
        return true;
    }

    /// <summary>
    ///     The text of the Defence tooltip: armour, evasion rating and shield, then the enemies'
    ///     level here, their accuracy and the chance to evade them.
    /// </summary>
    public static string DefenceSummary(float armour, float rating, float shield,
        int level, float accuracy, float chance)
    {
        // A muted left label and one right-aligned value.
        static string Row(string name, string value) =>
            "<color=#C9BFA8>" + name + "</color><pos=74%><color=#FFFFFF><b>" + value + "</b></color>";

        // Rows are joined with newlines; the last has none.
        var b = new System.Text.StringBuilder();
        b.Append(Row(L.Id("ui.stats.def.armour", "Armour"), armour.ToString("0.#"))).Append('\n');
        // The link tag lets the evasion row be targeted apart from the others.
        b.Append(Row("<link=\"evade\">" + L.Id("ui.stats.def.evasion", "Evasion rating") + "</link>", rating.ToString("0.#"))).Append('\n');
        b.Append(Row(L.Id("ui.stats.def.shield", "Rune shield"), shield.ToString("0.#"))).Append('\n');
        b.Append("<size=60%><color=#6E6658>──────────────────────────</color></size>\n");
        b.Append("<color=#E8C77A>").Append(string.Format(L.Id("ui.stats.def.enemies", "Enemies here: level {0}"), level))
         .Append("</color>\n");
        b.Append(Row(L.Id("ui.stats.def.accuracy", "Their accuracy"), accuracy.ToString("0"))).Append('\n');
        b.Append(Row(L.Id("ui.stats.def.chance", "Evasion chance"), (chance * 100f).ToString("0.#") + "%"));
        return b.ToString();
    }

    private static GameObject itemTip;

    /// <summary>
    ///     Vanilla's inventory item tooltip prefab, taken from the player grid's element, so the
    ///     Defence tooltip looks like an item's. Cached, so the search is paid once.
    /// </summary>
    private static GameObject ItemTipPrefab(InventoryGui gui)
    {
        if (itemTip != null) return itemTip;
        // Any missing link in the chain leaves the prefab null, and the cache stays empty, so the
        // next call looks again.
        GameObject element = gui != null && gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
        UITooltip borrowed = element != null ? element.GetComponentInChildren<UITooltip>(true) : null;
        itemTip = borrowed != null ? borrowed.m_tooltipPrefab : null;
        return itemTip;
    }

    /// <summary>
    ///     Defence, in the inventory: a tooltip on the armour value with armour, evasion and
    ///     shield, and the evasion chance against the enemies of the area. Refreshed at most
    ///     four times a second while that tooltip is the current one.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "UpdateCharacterStats")]
    private static class InventoryDefence
    {
        private static float next;
        private static UITooltip tip;

        private static void Postfix(InventoryGui __instance, Player player)
        {
            // Only the local player's own panel is given the tooltip.
            if (player == null || __instance?.m_armor == null || player != Player.m_localPlayer) return;

            // Rebuilding is skipped for a quarter second only while the cached tooltip is this
            // panel's; otherwise it runs at once.
            if (Time.unscaledTime < next && tip != null
                && tip.gameObject == __instance.m_armor.gameObject) return;
            next = Time.unscaledTime + 0.25f;
            UITooltip shell = __instance.m_armor.GetComponent<UITooltip>()
                              ?? __instance.m_armor.gameObject.AddComponent<UITooltip>();
            tip = shell;

            // Skin the box with vanilla's item tooltip model (see ItemTipPrefab).
            GameObject skin = ItemTipPrefab(__instance);
            // The prefab is only set when it differs, so an unchanged tooltip is not touched.
            if (skin != null && shell.m_tooltipPrefab != skin) shell.m_tooltipPrefab = skin;
            shell.m_topic = L.Id("ui.stats.defence", "Defence");

            float rating = Evasion.Rating(player, Progress.Current?.Stats);
            int level = CreatureLevels.AreaLevel(player.transform.position);
            // The tooltip rates against starless enemies of the area level.
            float accuracy = Evasion.AccuracyAt(level, 0);
            float chance = Evasion.Chance(rating, accuracy);

            shell.m_text = Evasion.DefenceSummary(player.GetBodyArmor(), rating, EnergyShield.Max,
                level, accuracy, chance);
        }
    }

    /// <summary>
    ///     An area is periodic when it hits on an interval and lives longer than one interval, or
    ///     has no end.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "Awake")]
    private static class AreaBorn
    {
        private static void Postfix(Aoe __instance)
        {
            // An interval of zero or less is never periodic. A ttl of zero or less means no end.
            areas.GetOrCreateValue(__instance).Periodic = __instance.m_hitInterval > 0f
                                       && (__instance.m_ttl <= 0f || __instance.m_ttl > __instance.m_hitInterval);
        }
    }

    /// <summary>
    ///     The context around <c>OnHit</c>: while a periodic area hits, its damage is given the
    ///     periodic hit type. The previous context is put back afterwards.
    /// </summary>
    [HarmonyPatch(typeof(Aoe), "OnHit")]
    private static class AreaHit
    {
        private static void Prefix(Aoe __instance, out bool __state)
        {
            // The previous value is kept in __state so nested area hits restore the outer one.
            __state = periodicContext;
            periodicContext = areas.GetOrCreateValue(__instance).Periodic;
        }

        /// <summary>
        /// A Finalizer runs even when OnHit throws, so the context is never left set.
        /// </summary>
        private static void Finalizer(bool __state) => periodicContext = __state;
    }

    [HarmonyPatch(typeof(Character), "Damage")]
    private static class DamageKind
    {
        private static void Prefix(HitData hit)
        {
            if (periodicContext && hit != null
                && (hit.m_hitType == HitData.HitType.EnemyHit || hit.m_hitType == HitData.HitType.PlayerHit
                    || hit.m_hitType == HitData.HitType.Undefined))
                // A periodic area's hit is reassigned from the ordinary hit types only.
                hit.m_hitType = Periodic;
        }
    }
}
