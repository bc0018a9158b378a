/*
 * Checks, as coroutines, that the storm class tree loads and that two of its passives behave. Each
 * test sets the tree rows it needs, waits out the arena, spawns enemies around the player,
 * measures damage or adrenaline and reports both the measured and the expected numbers. The tests
 * share the partial class's fields and helpers, so anything one changes (the glancing setting,
 * unequipped armour, god mode, the probe flag) is put back before CleanUp ends it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    // Class trees: the dev shelf sits in `docs/asc/asc-storm-lord.json`. Waits up
    // to 40 s for it to load, says how long it waited, then counts it. Seventeen
    // nodes and eighteen rows is the shelf as it is
    internal static IEnumerator CheckClassTreeLoads()
    {
        float waited = 0f;
        // A missing tree and a tree with no nodes both count as not loaded. The counter rises once
        // per pass, so at most 40 passes run before the check goes ahead anyway.
        while ((ClassTrees.Of("asc-storm-lord")?.Nodes.Count ?? 0) == 0 && waited < 40f) { yield return W(1f); waited++; }
        if (waited > 0f) Line($"    class tree: waited {waited:0} s for the dev shelf");
        ClassTrees.Def c = ClassTrees.Of("asc-storm-lord");
        // Rows are mods summed over all nodes. For example, sixteen nodes with one mod and one
        // with two give 18. A null tree gives 0, so the check fails rather than throwing.
        int rows = c == null ? 0 : c.Nodes.Sum(n => n.Node.Mods.Count);
        Ok(c != null && c.Nodes.Count == 17 && rows >= 18,
            $"class tree: {"asc-storm-lord"} {c?.Nodes.Count ?? 0} nodes, {rows} rows from {ClassTrees.Source} " +
            $"(expected 17 nodes, 18+ rows once docs/asc/asc-storm-lord.json is on the panel and the class enabled)");
    }

    // Mantle of Rain: on the damage taken sum, a wet enemy near wards. A dry enemy
    // and a wet one outside presence are measured in the same arena and stay unchanged
    internal static IEnumerator CheckMantleOfRainWard()
    {
        Rows(Igi(Stat.RainWard), new Mod(Stat.MaxHealthFlat, 2000f) { Form = Form.Flat }); StormLord.Reset(); Effects.RecomputeFood(p);
        yield return W(ArenaBumpsMax);
        Vector3 front = home + fwd * 3f;
        // Wet and dry enemies stand two units apart near the player. The far one stands 5 units
        // past the presence radius, so presence is the only difference between it and the wet near
        // one. For example, a presence of 10 puts it at 15 along fwd.
        Character wet = Get(front, true), dry = Get(front + right * 2f, false), far = Get(home + fwd * (StormLord.Presence(PSC()) + 5f), true);
        yield return W(0.5f);
        // The list is also kept in wornOut, so the pieces can still be re-equipped if the test
        // stops before its end.
        List<ItemDrop.ItemData> worn = p.GetInventory().GetAllItems().Where(i => i.m_equipped && i.m_shared.m_armor > 0f).ToList();
        wornOut.AddRange(worn);
        foreach (ItemDrop.ItemData it in worn) p.UnequipItem(it, false);   // base armour out the sum
        yield return W(0.2f);
        glanceWas = Plugin.GlancingEnabled.Value; Plugin.GlancingEnabled.Value = false;   // the roll atop would muddle both sides of the ratio
        p.SetGodMode(false); p.SetHealth(p.GetMaxHealth());
        StormLord.Probe = true;
        p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
        float hWet = Hit(wet), hDry = Hit(dry), hFar = Hit(far);
        float cut = CustomF("storm.ward-reduction");
        // With a cut of 0.3 and a dry hit of 100, the wet hit must land within 0.5 of 70. The far
        // hit must match the dry one almost exactly.
        Ok(Mathf.Abs(hWet - hDry * (1f - cut)) < 0.5f && Mathf.Abs(hFar - hDry) < 0.01f,
            $"Mantle of Rain in the damage-taken sum: 100 from a wet enemy near -> {hWet:0.#}, dry near {hDry:0.#}, wet far {hFar:0.#} (expected {hDry * (1f - cut):0.#}, {hDry:0.#}, {hDry:0.#})");
        float full = Averaged(dry, true);
        yield return StormAt(wet.GetCenterPoint(), 3.6f, -0.22f);   // the storm over an enemy that's already wet
        ClearStorm();
        // The count is snapshotted here, so the check below needs exactly one ward across the
        // three averaged measurements that follow.
        int w0 = StormLord.Warded;
        float hitWet = Averaged(wet, true);
        yield return Snap("mantle-of-rain", 0.06f);
        float hitDry = Averaged(wet, false), hitFar = Averaged(far, true);
        float dr = CustomF("storm.ward-reduction");
        Ok(StormLord.Warded - w0 == 1 && full > 0f && Mathf.Abs(hitWet / full - (1f - dr)) < 0.04f &&
            Mathf.Abs(hitDry - full) < 0.5f && Mathf.Abs(hitFar - full) < 0.5f,
            $"Mantle of Rain: dry enemy {full:0.#}, wet enemy near {hitWet:0.#} (x{hitWet / Mathf.Max(0.01f, full):0.##}), you dry {hitDry:0.#}, wet enemy outside presence {hitFar:0.#}; warded {StormLord.Warded - w0} (expected x{1f - dr:0.##} once, the rest unchanged)");
        Capture("Mantle of Rain", StormLordFx.Cue.Ward);
        // Damage taken % adds onto that same row: one sum, not a product
        StormLord.Ward(p, wet);
        p.GetSEMan().AddStatusEffect(SEMan.s_statusEffectWet, true);
        float again = StormLord.Ward(p, wet);
        // Both earlier rows are passed again alongside the new damage-taken row.
        Rows(Igi(Stat.RainWard), new Mod(Stat.MaxHealthFlat, 2000f) { Form = Form.Flat }, Ig(Stat.DamageTakenPct, -0.2f));
        yield return W(ArenaBumpsMax);
        p.SetHealth(p.GetMaxHealth());
        float hitLess = Averaged(wet, true);
        // With a ward of 0.3, an additive sum expects x0.5, while a product would give x0.56. That
        // gap of 0.06 is just outside the 0.05 tolerance, so a product fails.
        Ok(again > 0f && Mathf.Abs(hitLess / full - (1f - dr - 0.2f)) < 0.05f,
            $"Mantle of Rain scaling: with 20% reduced damage taken a warded hit is x{hitLess / Mathf.Max(0.01f, full):0.##} (expected x{1f - dr - 0.2f:0.##} - one sum, not x{(1f - dr) * 0.8f:0.##})");
        // Glancing goes back as the run had it
        StormLord.Probe = false;
        // Restored only when a value was saved, then cleared so a later test doesn't reuse it.
        if (glanceWas != null) { Plugin.GlancingEnabled.Value = glanceWas.Value; glanceWas = null; }
        p.SetGodMode(true);
        foreach (ItemDrop.ItemData it in worn) p.EquipItem(it, false);   // the base armour back
        wornOut.Clear(); CleanUp();
    }

    // Thunder of Victory: a shocked kill gains adrenaline, an unshocked one none.
    // Adrenaline gain % scales the gain
    internal static IEnumerator CheckThunderOfVictory()
    {
        Rows(Igi(Stat.ThunderVictory)); StormLord.Reset();
        yield return W(ArenaBumpsMax);
        // The kills below read a gain, so the bar must exist first.
        Ok(p.GetMaxAdrenaline() > 0f, $"Thunder of Victory: a trinket worn, adrenaline bar {p.GetMaxAdrenaline():0}");
        int kills = 0; float bar = 0f;
        // One kill: the victories it adds and the adrenaline the last one gave
        IEnumerator One(bool shock, bool snap)
        {
            // A random lateral offset of up to one unit either side.
            Character foe = Get(home + fwd * 3f + right * UnityEngine.Random.Range(-1f, 1f), false);
            foe.SetMaxHealth(30f); foe.SetHealth(30f);
            yield return W(0.2f);
            if (shock) ShockAilment.Apply(foe, p, ArenaBumpsMax, 8f, -1);
            yield return W(0.1f);
            p.m_adrenaline = 0f;                      // one reading, one kill
            int v0 = StormLord.Victories;
            HitData hit = new HitData { m_point = foe.GetCenterPoint(), m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_blunt = 9999f; hit.SetAttacker(p);
            foe.Damage(hit);
            if (snap) yield return Snap("thunder-of-victory", 0.05f);
            yield return W(0.6f);
            kills = StormLord.Victories - v0;
            // When no victory was counted, the bar reads 0 even if LastAdrenaline still holds an
            // earlier gain.
            bar = StormLord.Victories > v0 ? StormLord.LastAdrenaline : 0f;
        }
        yield return StormAt(home + fwd * 3f, 3.6f, -0.22f);
        ClearStorm();
        yield return One(true, true);
        // Copied because the next call overwrites kills and bar.
        int kills1 = kills; float bar1 = bar;
        yield return One(false, false);
        float baseGain = CustomF("storm.victory-adrenaline");
        Ok(kills1 == 1 && bar1 > 0f && kills == 0 && bar == 0f,
            $"Thunder of Victory: shocked kill -> {kills1} gain of {bar1:0.##} adrenaline (base {baseGain:0.#} before gain and the game's rate); unshocked -> {kills}, {bar:0.##} (expected 1, > 0, 0, 0)");
        Capture("Thunder of Victory", StormLordFx.Cue.Victory);
        // Adrenaline gain % on the same row: 50% more, the game's rate times 1.5
        Rows(Igi(Stat.ThunderVictory), Ig(Stat.AdrenalineGainPct, 0.5f));
        yield return W(ArenaBumpsMax);
        yield return One(true, false);
        // Tolerance is 5% of the first gain plus 0.01. A first gain of 2 must become 3 within
        // 0.11.
        Ok(Mathf.Abs(bar - bar1 * 1.5f) < bar1 * 0.05f + 0.01f, $"Thunder of Victory scaling: {bar1:0.##} -> {bar:0.##} with +50% adrenaline gain (expected x1.5)");
        // Zeroed so the next test starts from an empty bar.
        p.m_adrenaline = 0f;
        yield return W(0.5f);
        CleanUp();
    }
}
