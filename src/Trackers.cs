using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// One accumulating resource. A gain (re)starts the lifetime, never beyond the
// cap; spending subtracts and leaves the rest running; an expired resource is
// empty. Lazy — no tick, no timers.
public sealed class TimedResource
{
    private float value;
    private float until;
    private float next;

    /// <summary>
    /// Reading clamps the value to the cap, and empties it once its time has run out.
    /// </summary>
    public float Read(float now, float maximum)
    {
        if (now >= until) value = 0f;
        return value = Math.Max(0f, Math.Min(value, maximum));
    }

    // Returns the amount actually gained. Silent at the cap or in the ICD.
    public float Add(float amount, float now, float maximum, float duration, float cooldown)
    {
        float before = Read(now, maximum);
        // Nothing is gained during the cooldown, even when below the cap.
        if (amount <= 0f || now < next || maximum <= 0f || duration <= 0f) return 0f;
        value = Math.Min(maximum, before + amount);
        until = now + duration;
        // The cooldown starts only after an actual gain attempt gets past the checks.
        next = now + Math.Max(0f, cooldown);
        return value - before;
    }

    public bool Spend(float amount, float now, float maximum)
    {
        if (amount <= 0f || Read(now, maximum) < amount) return false;
        value -= amount;
        return true;
    }

    public float Remaining(float now, float maximum)
    {
        return Read(now, maximum) <= 0f ? 0f : Math.Max(0f, until - now);
    }

    /// <summary>
    /// Extending has no effect on an empty resource.
    /// </summary>
    public void Extend(float seconds)
    {
        if (seconds > 0f && value > 0f) until += seconds;
    }

    // Drop back to empty, without the ICD.
    public void Clear()
    {
        value = until = next = 0f;
    }
}

// A timed status on the local player that shows its remaining seconds.
public static class TimedStatus
{
    public static void Show(string key, string name, string tooltip,
        string iconGroup, float seconds, bool harmful = false, string counter = null,
        bool persistent = false, bool situational = false,
        Func<Mod, bool> source = null, string term = null)
    {
        Player player = Player.m_localPlayer;
        SEMan sem = player?.GetSEMan();
        if (sem == null || seconds <= 0f && !persistent) return;

        string id = "PassiveTree_" + key;
        int hash = id.GetStableHashCode();
        // A status that is already running may have lost its icon; give it back
        // and only refresh its time.
        StatusEffect status = sem.GetStatusEffect(hash);
        Sprite icon = StatusIcons.For(key, source);
        if (status != null)
        {
            if (icon != null && status.m_icon != icon) status.m_icon = icon;
            Refresh(status, seconds, counter, persistent);
            return;
        }

        // One template per id is kept and reused.
        if (!made.TryGetValue(id, out SE_TreeTimed se) || se == null)
        {
            se = StatusTemplates.New<SE_TreeTimed>(id);
            se.Key = id;
            if (iconGroup != null && iconGroup.IndexOf(':') > 0)
                se.m_icon = UI.UiKit.IconByKey(iconGroup);
            else if (IconMap.ByGroup.TryGetValue(iconGroup, out int t))
                se.m_icon = UI.UiKit.Tile(t);
            made[id] = se;
        }
        // Re-assigned on every Show, otherwise a template made earlier keeps
        // an icon that no longer fits.
        if (icon != null) se.m_icon = icon;
        string bundle = "status." + key.Replace(':', '.');
        se.m_name = L.Id(bundle + ".name", name);
        se.m_tooltip = key == "Fortification" ? Wiki.Find("fortification").Read
            : key == "ChargedAttack" ? Wiki.Find("charged-attack").Read
            : key == "Rage" ? Wiki.Find("rage").Read + "\n\n" + L.Id(bundle + ".tip", tooltip)
            : term != null && Wiki.Find(term) != null ? Wiki.Find(term).Read
            : L.Id(bundle + ".tip", tooltip);
        se.m_ttl = seconds;
        se.Harmful = harmful;
        se.Counter = counter;
        se.Persistent = persistent;
        se.Situational = situational;
        // Adding in the middle of the status update walk would insert into its
        // own iteration, so it is queued.
        StatusQueue.Later(() =>
        {
            StatusEffect s = sem.GetStatusEffect(hash);
            if (s != null) Refresh(s, seconds, counter, persistent);
            else sem.AddStatusEffect(se);
        });
    }

    // Refreshing a timed status must not shorten an existing effect. A persistent
    // status is rearmed on every Show.
    private static void Refresh(StatusEffect status, float seconds,
        string counter, bool persistent)
    {
        float remaining = status.m_ttl - status.m_time;
        // A longer time replaces the current one, with 0.3 s of slack. For example, 5 s left and
        // seconds = 4 moves m_time so that 4 s remain.
        if (persistent || status.m_ttl <= 0f || seconds > remaining + 0.3f)
        {
            status.m_ttl = seconds;
            status.ResetTime();
        }
        else status.m_time = Mathf.Max(0f, status.m_ttl - seconds);

        if (status is SE_TreeTimed tree)
        {
            tree.Counter = counter;
            tree.Persistent = persistent;
        }
    }

    // Swap an existing status's tooltip to the one held now.
    public static void Retip(string key, string tooltip)
    {
        if (made.TryGetValue("PassiveTree_" + key, out SE_TreeTimed tree) && tree != null)
            tree.m_tooltip = tooltip;
        StatusEffect live = Player.m_localPlayer?.GetSEMan()?.GetStatusEffect(("PassiveTree_" + key).GetStableHashCode());
        if (live != null) live.m_tooltip = tooltip;
    }

    // Fills (0-1) the buff strip shows for tree statuses, by status id ("PassiveTree_" + key).
    static readonly Dictionary<string, Func<float>> gauges = new Dictionary<string, Func<float>>();

    /// <summary>Registers the fill shown for the status under key; null takes it away.</summary>
    public static void Gauge(string key, Func<float> fill)
    {
        if (fill == null) gauges.Remove("PassiveTree_" + key);
        else gauges["PassiveTree_" + key] = fill;
    }

    /// <summary>The fill registered for a status id (SE_TreeTimed.Key), or null.</summary>
    public static Func<float> GaugeOf(string id) => id != null && gauges.TryGetValue(id, out var f) ? f : null;

    public static void Hide(string key)
    {
        SEMan sem = Player.m_localPlayer?.GetSEMan();
        if (sem == null) return;
        int hash = ("PassiveTree_" + key).GetStableHashCode();
        // Removal walks SEMan.m_statusEffects — remove the status when the walk
        // is over.
        StatusQueue.Later(() => sem.RemoveStatusEffect(hash, true));
    }

    // A flat bonus counts as much as a percentage.
    private static bool Any(StatSet s, params Stat[] stats)
    {
        if (s == null) return false;
        foreach (Stat stat in stats)
            if (s.Get(stat) != 0 || s.Flat(stat) != 0) return true;
        return false;
    }

    // Onslaught: a time-limited speed buff.
    public static void Onslaught(float seconds)
    {
        Show("Onslaught", "Натиск", "После убийства: быстрее атаки и шаг.",
            "onslaught", seconds, source: StatusIcons.Stats(Stat.OnslaughtChance));
    }

    // Woodcutting / mining run-up. The status exists only when the matching
    // bonus is owned.
    public static void WorkHaste(bool wood, float seconds)
    {
        StatSet s = Progress.Current?.Stats;
        bool owned = wood
            ? Any(s, Stat.WoodcuttingSpeedPct, Stat.GatheringSpeedPct, Stat.ComfortWoodcuttingSpeedPct)
            : Any(s, Stat.MiningSpeedPct, Stat.GatheringSpeedPct);
        if (!owned) return;
        if (wood)
            Show("WoodHaste", "Разгон рубки", "Рубка идёт быстрее, пока не прервёшься.",
                "chop", seconds, source: StatusIcons.Stats(
                    Stat.WoodcuttingSpeedPct, Stat.ComfortWoodcuttingSpeedPct, Stat.GatheringSpeedPct));
        else
            Show("MineHaste", "Разгон добычи", "Кирка бьёт быстрее, пока не прервёшься.",
                "mine", seconds, source: StatusIcons.Stats(
                    Stat.MiningSpeedPct, Stat.GatheringSpeedPct));
    }

    // Status templates made so far, by id.
    private static readonly Dictionary<string, SE_TreeTimed> made = new();

    public class SE_TreeTimed : StatusEffect
    {
        public bool Harmful;
        public bool Persistent;
        public string Counter;
        public bool Situational;
        public string Key;

        public override string GetIconText()
        {
            return Counter ?? base.GetIconText();
        }
    }
}

// ------------------------------------------------- The one-shot token

public static class Tokens
{
    private static Token parry;
    private static readonly Dictionary<ZDOID, Token> broken = ZdoSession.Forget(new Dictionary<ZDOID, Token>());

    // A parry bonus and the broken-guard vulnerability share one contract and one
    // read site: armed until the first attack that is not the one that bound it,
    // never consumed by a missed swing. A started attack is the next action,
    // kept or not.
    private static int Action => Series.CurrentAttack == 0 ? -Time.frameCount : Series.CurrentAttack;

    public static void Parried()
    {
        parry = new Token { Until = Time.time + Tunables.Of("token.lifetime") };
        if (Progress.Current?.Stats?.HasRule(Condition.NextHitAfterParry) ?? false)
            TimedStatus.Show("NextHitAfterParry", "Parry opening",
                "Your next hit after the parry is empowered.", "v2:parry", Tunables.Of("token.lifetime"),
                source: StatusIcons.When(Condition.NextHitAfterParry));
    }

    public static void Broke(Character target)
    {
        if (target == null) return;
        broken[target.GetZDOID()] = new Token { Until = Time.time + Tunables.Of("token.lifetime") };
    }

    [ThreadStatic] private static Character current;
    [ThreadStatic] private static bool inHit;
    public static void Begin(Character victim) { current = victim; inHit = true; }
    public static void End() { current = null; inHit = false; }

    private sealed class Token { public int Bound; public float Until; }

    private static bool Holds(Token t)
    {
        if (t == null || Time.time > t.Until) return false;
        // Outside a hit only an unbound token counts, and it is not bound here.
        if (!inHit) return t.Bound == 0;          // never inside a hit
        int action = Action;
        if (t.Bound == 0) { t.Bound = action; return true; }
        return t.Bound == action;
    }

    public static bool ParryArmed()
    {
        bool held = Holds(parry);
        // Used inside a hit: the opening's status goes.
        if (held && inHit) TimedStatus.Hide("NextHitAfterParry");
        return held;
    }

    // The parry token's state, for diagnostics.
    public static string ParryState => parry == null ? "none"
        : $"bound {parry.Bound}, {parry.Until - Time.time:0.0} s left, current action {Action}";

    public static bool BrokenArmed()
    {
        return current != null && broken.TryGetValue(current.GetZDOID(), out Token t) && Holds(t);
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.Start))]
    private static class NextAction
    {
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(Humanoid character, bool __result)
        {
            if (!__result || character != Player.m_localPlayer) return;
            int action = Action;
            // A started attack is the next action, kept or not — evaluated here,
            // on every start.
            if (parry != null && parry.Bound != 0 && parry.Bound != action)
                parry = null;
            bool stale = false;
            foreach (Token t in broken.Values)
                if ((t.Bound != 0 && t.Bound != action) || Time.time > t.Until)
                { stale = true; break; }
            // The scan comes first so that quiet frames do not allocate.
            if (stale)
                foreach (ZDOID item in broken.Where(p => (p.Value.Bound != 0 && p.Value.Bound != action) ||
                    Time.time > p.Value.Until).Select(p => p.Key).ToArray())
                    broken.Remove(item);
        }
    }

    [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
    private static class ExitWorld
    {
        /// <summary>
        /// Tokens belong to one world session.
        /// </summary>
        private static void Prefix()
        {
            parry = null;
            broken.Clear();
        }
    }
}
