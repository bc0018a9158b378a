/*
 * Keeps a per-gem energy store, keyed by gem instance id, for meta spell gems, and casts the
 * spells slotted next to a gem when its store fills. Feed adds a trigger's gain and, once full and
 * off cooldown, casts the next runnable neighbour in cell order, paying its Eitr. Built-in stepped
 * gems instead go through Trigger and Consume, which spend energy in whole steps and expose the
 * amount consumed to the cast. Two Harmony postfixes draw this state: one keeps a timed status per
 * gem, the other draws a fill bar under its tile. A network shutdown wipes every store.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gems
{
    /// <summary>
    /// META SPELLS that do not cast. Each spell gem next to one of these is powered by the
    /// energy this one gathers; full, that energy CASTS the spell (for the spell's real
    /// cost, off cooldown). Surplus is not lost.
    /// </summary>
    public static class MetaEnergy
    {
        /// <summary>
        /// Prefix of the status keys; HudBar strips it, plus the status prefix, to recover the cell
        /// id.
        /// </summary>
        private const string Key = "GemMeta.";
        /// <summary>
        /// Stored energy per gem instance id; absent means zero.
        /// </summary>
        private static readonly Dictionary<string, float> energy = new Dictionary<string, float>();
        /// <summary>
        /// Index into the cell-ordered spell list of the next spell to try; it is taken modulo the
        /// current count, so it stays valid when neighbours change.
        /// </summary>
        private static readonly Dictionary<string, int> turn = new Dictionary<string, int>();
        /// <summary>
        /// Time the gem last lacked the Eitr for a cast; Waiting reads it and a successful cast
        /// removes it.
        /// </summary>
        private static readonly Dictionary<string, float> starvedAt = new Dictionary<string, float>();
        /// <summary>
        /// Time the gem's cooldown ends; CooldownLeft reads it.
        /// </summary>
        private static readonly Dictionary<string, float> readyAt = new Dictionary<string, float>();
        /// <summary>
        /// Running counters that are never reset, not even by Clear.
        /// </summary>
        public static int Fires, Kept, Starved;
        /// <summary>The spell the last fire cast.</summary>
        public static string LastSpell = "";
        public static float LastCost, LastConsumed, LastLeft;
        /// <summary>The trigger's own cooldown, scaled as a triggered skill.</summary>
        public static float Cooldown(Node t) => t != null && Has(t.Def, "cooldown")
            ? Cooldowns.Of(Mathf.Max(0f, t.Def.P("cooldown")), Subject.TriggeredSkill) : 0f;

        /// <summary>
        /// The spell's cooldown modifiers scale the meta's own trigger cooldown, down to a tenth at most.
        /// </summary>
        public static float Cooldown(Node t, Node spell)
        {
            // Zero when the gem declares no cooldown, so the product below is zero too.
            var baseCd = Cooldown(t);
            var faster = spell == null ? null : spell.Mods?.CooldownMore;

            // A null spell or no modifier leaves the factor at 1. The floor caps the cut: a 4 s
            // base with a factor of 0.05 still gives 0.4 s.
            return baseCd * Mathf.Max(0.1f, faster ?? 1f);
        }
        /// <summary>
        /// Same rule as Cooldown(Node), from a definition alone.
        /// </summary>
        public static float Cooldown(GemDef d) =>
            d != null && Has(d, "cooldown")
                ? Cooldowns.Of(Mathf.Max(0f, d.P("cooldown")), Subject.TriggeredSkill) : 0f;
        /// <summary>
        /// Zero before the first fire and once the ready time has passed.
        /// </summary>
        public static float CooldownLeft(Node t) => t != null && readyAt.TryGetValue(t.Gem.Iid, out var r)
            ? Mathf.Max(0f, r - Time.time) : 0f;
        /// <summary>Declared, not inferred.</summary>
        static bool Has(GemDef d, string p) { foreach (var kv in d.Params) { if (kv.Key == p) { return true; } } return false; }
        /// <summary>
        /// Ids of the spells fired, oldest first; Feed trims it to the last 64.
        /// </summary>
        public static readonly List<string> Order = new List<string>();

        /// <summary>THE SIZE OF A FIRE.</summary>
        public static float Full(Node t) => t == null ? 100f : Mathf.Max(1f,
            Has(t.Def, "energy") ? t.Def.P("energy") : BuiltIn(t.Def) ? t.Def.P("step") : 100f);
        /// <summary>THE GAIN of a fire: its own gain, or its chance as a percentage, raised by the energy gain stat.</summary>
        public static float Gain(Node t) => t == null ? 0f : Mathf.Max(0f, (Has(t.Def, "gain")
            ? GemCatalog.Value(t.Def, "gain", t.Rank)
            : 100f * GemCatalog.Value(t.Def, "chance", t.Rank))
            * (1f + (GemCast.With(t)?.Get(Stat.EnergyGainPct) ?? 0f)));
        /// <summary>THE CHANCE the energy spent on a fire is kept.</summary>
        public static float KeepChance(Node t) => t == null ? 0f : Mathf.Clamp01(
            GemCast.With(t)?.Get(Stat.EnergyKeepChance) ?? 0f);
        /// <summary>
        /// A gem that has never stored energy reads as zero.
        /// </summary>
        public static float Of(Node t) => t == null || !energy.TryGetValue(t.Gem.Iid, out var v) ? 0f : v;
        internal static float OfIid(string iid) => iid == null || !energy.TryGetValue(iid, out var v) ? 0f : v;
        /// <summary>
        /// Built-in gems can hold more than Full, but the fill is capped at 1.
        /// </summary>
        public static float Fill(Node t) => Mathf.Clamp01(Of(t) / Full(t));
        /// <summary>Full, but starved of Eitr within the last three seconds.</summary>
        public static bool Waiting(Node t) => t != null && Of(t) >= Full(t) - 0.001f
            && starvedAt.TryGetValue(t.Gem.Iid, out var s) && Time.time - s < 3f;
        /// <summary>
        /// Built-in gems are only kept non-negative, since their overflow carries to the next
        /// trigger; other gems are held within 0 to Full.
        /// </summary>
        internal static void Set(Node t, float v) { if (t != null) { energy[t.Gem.Iid] = BuiltIn(t.Def) ? Mathf.Max(0f, v) : Mathf.Clamp(v, 0f, Full(t)); } }
        /// <summary>
        /// Clears the per-gem state only; the counters, Order and the last-fire values stay.
        /// </summary>
        public static void Clear() { energy.Clear(); turn.Clear(); starvedAt.Clear(); readyAt.Clear(); }
        /// <summary>ITS EITR COST as a triggered skill: the spell's cost raised by the clamped Eitr cost stat.</summary>
        public static float TriggerCost(Node e)
        {
            var baseCost = SpellGems.Cost(e);
            // Spells with no cost skip the stat lookup.
            if (baseCost <= 0f) return 0f;

            // Only the Eitr cost modifiers that apply to triggered skills count. With a cost of 20
            // and a clamped factor of 0.5, the result is 30.
            var factor = GemCast.With(e)?.Get(Stat.EitrCostPct,
                Subjects.Of(Subject.TriggeredSkill).Slotted()) ?? 0f;
            return Mathf.Max(0f, baseCost * (1f + StatText.Clamp(Stat.EitrCostPct, factor)));
        }
        /// <summary>THE EITR SET ASIDE for the trigger: the cost of its spells, cut by efficiency to no less than a tenth.</summary>
        public static float Reserve(Node t, float efficiency)
        {
            if (t == null) return 0f;
            // The cost counts every effect, whether or not it can currently run.
            var sum = 0f; foreach (var e in t.Effects) { sum += TriggerCost(e); }
            // An efficiency of 0.3 leaves 70% of the sum. From 0.9 upward the floor holds it at
            // 10%.
            return Mathf.Max(0f, sum * Mathf.Max(0.1f, 1f - efficiency));
        }
        /// <summary>A meta spell with its own step: it adds to its energy and consumes it in whole steps.</summary>
        public static bool BuiltIn(GemDef d) => d != null && (d.Tags & Tag.MetaSpell) != 0 && Has(d, "step");

        /// <summary>
        /// Every cast inside one runs with the energy this trigger consumed; afterwards the previous value is restored.
        /// </summary>
        public static void Trigger(Node t, Action cast)
        {
            if (t == null || cast == null) return;

            // The cast runs even when nothing was consumed; it then sees zero.
            var nested = Consume(t);
            var up = AffixSources.EnergyConsumedNow;
            AffixSources.EnergyConsumedNow = nested;
            // Restoring in finally keeps a nested trigger from leaking its value to the outer
            // cast, even when the cast throws.
            try { cast(); } finally { AffixSources.EnergyConsumedNow = up; }
        }
        /// <summary>Adds the gain, consumes it in whole steps and returns what was consumed. OVERFLOW WAITS FOR THE NEXT TRIGGER.</summary>
        public static float Consume(Node t)
        {
            if (t == null) return 0f;

            var iid = t.Gem.Iid;
            var full = Full(t);
            // Unlike Feed, the sum is not capped at Full, so every whole step it holds is spent.
            var e = Of(t) + Gain(t);
            // With a step of 50, stored 30 and a gain of 45, e is 75; one step of 50 is consumed,
            // leaving 25. The 0.001 lets a sum just under a step count as one, and the clamp below
            // turns the tiny negative left over into zero.
            var consumed = Mathf.Floor((e + 0.001f) / full) * full;

            // KEEPING the energy: on a kept roll nothing is taken off.
            if (consumed > 0f && UnityEngine.Random.value < KeepChance(t)) { Kept++; }
            else { e -= consumed; }
            // On a kept roll the whole sum stays, so a built-in store can keep growing past its
            // step.
            energy[iid] = Mathf.Max(0f, e);
            // Kept for display and for checks after the call.
            LastConsumed = consumed; LastLeft = energy[iid];
            return consumed;
        }
        /// <summary>
        /// Returns true only when a spell was cast. When forced, the store is filled, Eitr is
        /// neither checked nor paid, the cooldown is ignored and there is no keep roll.
        /// </summary>
        public static bool Feed(Node t, GemEvent ev, Player me, bool force)
        {
            var iid = t.Gem.Iid;
            var full = Full(t);
            // The sum is capped at Full here, so any gain beyond a full store is dropped.
            var have = force ? full : Mathf.Min(full, Of(t) + Gain(t));

            energy[iid] = have;

            // Short of full, the gain is banked and nothing is cast.
            if (have < full - 0.001f) { return false; }
            // A full store waits out the cooldown and stays full.
            if (!force && CooldownLeft(t) > 0f) { return false; }

            // IN CELL ORDER, so the turn taken from one fire to the next is stable.
            var casts = t.Effects.Where(e => e.Works)
                .OrderBy(e => e.Cell.Id, StringComparer.Ordinal).ToList();
            if (casts.Count == 0) { return false; }

            // With 3 spells and a stored turn of 2, the search starts at the third spell and wraps
            // to the first.
            var last = turn.TryGetValue(iid, out var prev) ? prev % casts.Count : 0;
            // Skip the spells that cannot run now; the first that can is cast or starves the trigger.
            for (var ii = 0; ii < casts.Count; ii++)
            {
                var skill = casts[(last + ii) % casts.Count];
                if (!SpellGems.CanRun(skill, ev, me)) { continue; }
                var cost = GemCost.Eitr(skill, ev?.Weapon ?? me?.GetCurrentWeapon(), true);
                // The turn is not advanced, so the same spell is tried again on the next full
                // trigger.
                if (!force && cost > 0f && !me.HaveEitr(cost)) { Starved++; starvedAt[iid] = Time.time; return false; }
                if (!force && cost > 0f) { me.UseEitr(cost); }
                starvedAt.Remove(iid);
                // Points past the spell just cast. In the example above, if the first spell is
                // cast (ii = 1), the turn becomes (2+1+1)%3 = 1.
                turn[iid] = (last + ii + 1) % casts.Count;
                var cd = Cooldown(t, skill);
                if (cd > 0f) { readyAt[iid] = Time.time + cd; }
                // A kept roll leaves the store full, so the next trigger fires again, cooldown
                // permitting.
                if (!force && UnityEngine.Random.value < KeepChance(t)) { Kept++; } else { energy[iid] = 0f; }
                Fires++;
                LastSpell = skill.Def.Id;
                LastCost = cost;
                Order.Add(skill.Def.Id);
                if (Order.Count > 64) { Order.RemoveAt(0); }
                // Eitr, cooldown and energy are already spent before the spell runs; a throwing
                // spell is reported and still counts as a fire.
                try { GemRuntime.Run(skill, ev, me); GemRuntime.Fired++; }
                catch (Exception e) { Guard.Report("gems: spell " + skill.Def.Id, e); }
                return true;
            }
            // Reached when no neighbour can run now; the energy stays full.
            return false;
        }
        // ------------------------------------------------------------------ HUD

        static readonly HashSet<string> shown = new HashSet<string>();
        /// <summary>
        /// Time of the next status refresh.
        /// </summary>
        static float nextHud;
        /// <summary>
        /// Counts gauge reads and bar draws.
        /// </summary>
        public static int HudBars;

        [HarmonyPatch(typeof(Player), "Update")]
        static class Status
        {
            /// <summary>
            /// Runs for the local player only, at most every quarter second.
            /// </summary>
            static void Postfix(Player __instance)
            {
                if (__instance != Player.m_localPlayer || Time.time < nextHud) { return; }
                nextHud = Time.time + 0.25f;
                try
                {
                    var scheme = GemPlayer.Scheme;
                    var now = new HashSet<string>();
                    foreach (var t in scheme.Nodes.Values)
                    {
                        var builtIn = t.Works && BuiltIn(t.Def);
                        // Shows built-in gems, and working meta spells that have at least one
                        // neighbouring spell.
                        if (!builtIn && !(t.Works && t.Def.Role == Role.Meta && t.Effects.Count > 0)) { continue; }

                        var key = Key + t.Cell.Id; now.Add(key);
                        // Built-in gems show their raw energy, since it can exceed a step; the
                        // others show their fill as a percentage.
                        var percent = builtIn ? Mathf.FloorToInt(Of(t)).ToString() : Mathf.FloorToInt(Fill(t) * 100f) + "%";
                        var cell = t.Cell.Id;
                        // The gauge looks the node up by cell each time it is read, so it follows
                        // the current scheme rather than this snapshot.
                        TimedStatus.Gauge(key, () =>
                        {
                            HudBars++;
                            return GemPlayer.Scheme.Nodes.TryGetValue(cell, out var x) ? Fill(x) : 0f;
                        });
                        var tip = builtIn
                            ? string.Format(L.Id("gem.meta.own-status", "{0}: each of its triggers adds to its energy and consumes it in whole steps."),
                                GemCatalog.Name(t.Def))
                            : string.Format(L.Id("gem.meta.status", "{0}: its energy fills on its event; full, it triggers the next spell next to it. Spells: {1}."),
                                GemCatalog.Name(t.Def),
                                string.Join(", ", t.Effects.Select(e => GemCatalog.Name(e.Def)).ToArray()));
                        TimedStatus.Show(key, GemCatalog.Name(t.Def), tip, GemArt.StatusKey(t.Def), 1f, false, percent, true, true, null, null);
                    }
                    // Statuses shown last pass whose gem no longer qualifies are hidden and lose
                    // their gauge.
                    foreach (var gone in shown.ToList())
                    {
                        if (now.Contains(gone)) { continue; }
                        TimedStatus.Hide(gone); TimedStatus.Gauge(gone, null); shown.Remove(gone);
                    }
                    foreach (var k in now) { shown.Add(k); }
                }
                catch (Exception e) { Guard.Report("gems: meta status", e); }
            }
        }

        /// <summary>Draws the energy as a thin bar under the status tile, blue while it waits for Eitr.</summary>
        [HarmonyPatch(typeof(Hud), "UpdateStatusEffects")]
        static class HudBar
        {
            /// <summary>
            /// Pairs each status effect with the tile at the same index, so only tiles with a
            /// matching effect are touched.
            /// </summary>
            static void Postfix(Hud __instance, List<StatusEffect> statusEffects)
            {
                try
                {
                    if (__instance == null || statusEffects == null) { return; }
                    var scheme = GemPlayer.Scheme;
                    for (var i = 0; i < statusEffects.Count && i < __instance.m_statusEffects.Count; i++)
                    {
                        var slot = __instance.m_statusEffects[i];
                        if (slot == null) { continue; }
                        var bar = slot.Find("PT_Energy");
                        var timed = statusEffects[i] as TimedStatus.SE_TreeTimed;
                        // Only timed statuses whose key starts with the status prefix plus Key
                        // belong to this code; the rest of the key is the cell id.
                        var cell = timed != null && timed.Key != null && timed.Key.StartsWith("PassiveTree_" + Key, StringComparison.Ordinal)
                            ? timed.Key.Substring(("PassiveTree_" + Key).Length) : null;
                        if (cell == null || !scheme.Nodes.TryGetValue(cell, out var node))
                        {
                            // Tiles are reused for other statuses, so a bar left from an earlier
                            // gem is hidden.
                            if (bar != null) { bar.gameObject.SetActive(false); }
                            continue;
                        }
                        // The bar is built once per tile and found again by its name.
                        if (bar == null) { bar = MakeBar(slot); }
                        bar.gameObject.SetActive(true);
                        var image = bar.Find("Fill").GetComponent<Image>();
                        image.fillAmount = Fill(node);
                        // Blue marks a full gem starved of Eitr in the last three seconds;
                        // otherwise the gem's own colour is used.
                        image.color = Waiting(node) ? new Color(0.45f, 0.65f, 1f) : GemCatalog.Colour(node.Def);
                        HudBars++;
                    }
                }
                catch (Exception e) { Guard.Report("gems: meta bar", e); }
            }
        }

        /// <summary>
        /// Builds a 5-pixel bar 2 pixels above the tile's bottom edge, spanning its middle 80%,
        /// with a child fill inset by one pixel.
        /// </summary>
        static Transform MakeBar(RectTransform parent)
        {
            var bar = new GameObject("PT_Energy", typeof(RectTransform)).AddComponent<Image>();
            bar.transform.SetParent(parent, false);
            // Neither image takes raycasts, so the bar does not block input on the tile.
            bar.raycastTarget = false;
            bar.color = new Color(0f, 0f, 0f, 0.7f);
            var rt = bar.rectTransform;
            rt.anchorMin = new Vector2(0.1f, 0f); rt.anchorMax = new Vector2(0.9f, 0f);
            rt.pivot = new Vector2(0.5f, 0f); rt.sizeDelta = new Vector2(0f, 5f);
            rt.anchoredPosition = new Vector2(0f, 2f);
            var fill = new GameObject("Fill", typeof(RectTransform)).AddComponent<Image>();
            fill.transform.SetParent(bar.transform, false);
            fill.raycastTarget = false;
            // A filled image needs a sprite to cut; a plain white one lets the colour show
            // through.
            fill.sprite = Sprite.Create(Texture2D.whiteTexture, new Rect(0, 0, 4, 4), new Vector2(.5f, .5f));
            fill.type = Image.Type.Filled; fill.fillMethod = Image.FillMethod.Horizontal; fill.fillOrigin = 0;
            var fr = fill.rectTransform;
            fr.anchorMin = Vector2.zero; fr.anchorMax = Vector2.one;
            fr.offsetMin = new Vector2(1f, 1f); fr.offsetMax = new Vector2(-1f, -1f);
            return bar.transform;
        }

        /// <summary>
        /// Wipes the energy stores and the shown set when the network shuts down, so nothing
        /// carries into the next session.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Shutdown")]
        static class Exit { static void Prefix() { Clear(); shown.Clear(); } }
    }
}
