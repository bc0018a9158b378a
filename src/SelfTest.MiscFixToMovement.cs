/*
 * Self-check steps, each a coroutine run with the local player, that set up a scene, act in it and
 * write measured results beside expected values through Line. Most steps first clear the player
 * with Clear, grant test options through Progress.DevAffixes (followed by DevAffixesChanged) or
 * through Rows, and spawn boars with raised health that Calm then pacifies. Damage is always read
 * as health before minus health after, so the targets must outlive the test. Waits use
 * WaitForSecondsRealtime, so the pace holds even if game time is scaled. Spawned boars are
 * destroyed or handed to Gone before a step ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree;

public static partial class SelfTest
{

    /// <summary>
    /// Socket rules on a corrupted item, then a listing of registered PT_wild_ prefabs with any
    /// names that match non-plant words.
    /// </summary>
    static IEnumerator MiscFixStep(Player p)
    {
        // Corrupted items: a socket rune doesn't apply to them, a sigil still goes in.
        // The adjacent-wild list should hold only real plants.
        var sw = Give(p, "SwordBronze");
        // Removing the pt.unid entry makes the item count as identified before the socket actions.
        if (Identify.Unidentified(sw)) sw.m_customData.Remove("pt.unid");
        // The socket is added before corruption, so the checks run on an item that is both
        // socketed and corrupted.
        PassiveTree.Loot.ItemSockets.Add(sw, 'r');
        ItemCorruption.Set(sw);
        var canApply = PassiveTree.Loot.RuneActions.CanTarget("PT_RunicPunch", sw);
        var canInsert = PassiveTree.Loot.ItemSockets.CanInsert(sw, "PT_SigilOfFire");
        // Insert really places the sigil, so the Contents printed next includes it when it
        // succeeds.
        var inserted = PassiveTree.Loot.ItemSockets.Insert(sw, "PT_SigilOfFire");
        // Contents can hold null entries, which are printed as "-".
        Line($"  corrupted sword: sockets {PassiveTree.Loot.ItemSockets.Count(sw)}, socket rune applies {canApply} (expected False), sigil can go in {canInsert}, inserted {inserted} (expected True, True), contents {string.Join(",", PassiveTree.Loot.ItemSockets.Contents(sw).Select(x => x ?? "-"))}");
        // The prefix is stripped and the names sorted, so the logged list is stable between runs.
        var real = ZNetScene.instance.m_prefabs.Where(x => x != null && x.name.StartsWith("PT_wild_")).Select(x => x.name.Substring("PT_wild_".Length)).OrderBy(x => x).ToList();
        // Any name that contains one of these substrings is listed as a non-plant; an empty result
        // prints "none".
        var notPlants = real.Where(x => x.Contains("Flint") || x.Contains("Branch") || x.Contains("DragonEgg") || x.Contains("GlowWorm") || x.Contains("RoyalJelly")).ToList();
        Line($"  wild saplings {real.Count}: {string.Join(", ", real)}; not plants among them: {(notPlants.Count == 0 ? "none" : string.Join(", ", notPlants))}");
        yield break;
    }

    /// <summary>
    /// Builds icon keys, two v2: keys plus v2m:newtry- joined to each name, and lists every key
    /// that IconByKey cannot resolve, then checks two halo arts and one keystone's icon in the
    /// loaded tree.
    /// </summary>
    static IEnumerator Art1016Step()
    {
        // t1031 log: which art keys resolve to icons.
        var arts = new List<string> { "v2:phantom-strikes", "v2:immobilize" }.Concat(new[] { "FistDash", "WedgeTheArmour", "EchoOfTheBreach", "ChargedVolley", "PiercingCharge", "BehindTheGuard", "RumblingCharge", "BloodiedCharge", "ElementalEdge", "SpellEcho", "PhantomFist", "ChokingRoots", "Rootburst", "keystone-own13703", "keystone-own13704" }.Select(k => "v2m:newtry-" + k)).ToList();
        var missing = arts.Where(k => PassiveTree.UI.UiKit.IconByKey(k) == null).ToList();
        Line($"  icons: {arts.Count - missing.Count}/{arts.Count} found" + (missing.Count > 0 ? ", missing " + string.Join(", ", missing) : ""));
        foreach (var a in new[] { "phantom-strikes", "immobilize" }) Line($"  halo {a}: " + (PassiveTree.UI.UiKit.V2Art("halo", a) != null ? "found" : "MISSING"));
        // A missing node or a null icon both print "-".
        Line("  keystone own13703 in the loaded tree: icon " + ((Tree.Nodes.TryGetValue("own13703", out var kn) ? kn : null)?.Icon ?? "-"));
        yield break;
    }

    /// <summary>
    /// Checks that breaking ice crystals does not make crystal creation run away, with the freeze
    /// and cold-kill crystal options granted and four boars as possible sources.
    /// </summary>
    static IEnumerator CrystalStep(Player p)
    {
        // Breaking crystals must never create more crystals: spawn one, then break every crystal
        // alive twice a second for 8 s — the count can only drop, it cannot grow.
        Clear(p);
        Rows(new[] { new Mod(Stat.CrystalOnFreeze, 1f, false), new Mod(Stat.CrystalOnColdKill, 1f, false) });
        yield return new WaitForSecondsRealtime(0.4f);
        var prefab = ZNetScene.instance.GetPrefab("Boar");
        var boars = new List<Character>();
        var fwd = p.transform.forward; fwd.y = 0; fwd.Normalize();
        // Four boars sit around a point 5 m ahead, at 90° steps and ArenaFlat away from it.
        for (int i = 0; i < 4; i++)
            boars.Add(UnityEngine.Object.Instantiate(prefab, p.transform.position + fwd * 5f + Quaternion.Euler(0, i * 90, 0) * Vector3.forward * ArenaFlat, Quaternion.identity).GetComponent<Character>());
        // 100000 health keeps every boar alive through the whole step.
        foreach (var b in boars) { b.SetMaxHealth(100000); b.SetHealth(100000); }
        yield return new WaitForSecondsRealtime(1f);
        Calm(boars);
        // Made is read as a running counter; the result is the difference from this baseline.
        var made0 = CreatedTargets.Made;
        // Spawn a crystal directly in front of the player.
        CreatedTargets.Create(CreatedKind.IceCrystal, p.transform.position + fwd * 5f, CreatedTargets.BasePower(p.transform.position), p, null, 0);
        int bursts = 0;
        // 16 rounds at 0.5 s make the 8 s window.
        for (int round = 0; round < 16; round++)
        {
            // ToList takes a snapshot, so crystals that appear or vanish while others break do not
            // change the collection being looped over.
            foreach (var c in CreatedTargets.All.Where(c => c != null && c.Kind == CreatedKind.IceCrystal).ToList())
            {
                // Huge blunt damage and tool tier 100 are meant to break a crystal in a single
                // hit.
                var hit = new HitData { m_point = c.transform.position, m_damage = new HitData.DamageTypes { m_blunt = 100000 }, m_toolTier = 100 };
                // The player is set as attacker so the hit counts as the player's.
                hit.SetAttacker(p);
                c.Body.Damage(hit);
                bursts++;
            }
            yield return new WaitForSecondsRealtime(0.5f);
        }
        // Each boar may freshly re-freeze on its configured cadence, so a handful of crystals can
        // legitimately be alive at the end of the window; what must never happen is unbounded growth.
        Line($"  8 s of breaking every crystal at once: bursts {bursts}, crystals created {CreatedTargets.Made - made0} (before the fix it kept growing; expected a few: one per boar per {Tunables.Of("crystal.birth-every"):0} s at most)");
        Gone(boars);
    }

    /// <summary>
    /// Grants levitation, jump-from-sprint and a parry mastery through Rows and logs whether
    /// levitation is active beside the plugin's config switch; unlike the other steps, nothing here
    /// clears the options.
    /// </summary>
    static IEnumerator Movement(Player p)
    {
        Rows(new[] { new Mod(Stat.Levitation, 1f, false), new Mod(Stat.JumpFromSprint, 1f, false), new Mod(Stat.MasteryParry2, 1f, false) });
        yield return new WaitForSecondsRealtime(0.2f);
        Line($"  levitation granted by the option: {Progress.Current.Stats.Has(Stat.Levitation)}, config switch {Plugin.LevitateEnabled.Value}");
    }
}
