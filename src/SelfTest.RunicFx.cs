/*
 * Checks the anvil's strike effects in two passes. First, each distinct effect name is resolved
 * and reported. The vanilla "forge" name is checked through the forge's craft effects, and every
 * other name through the anvil's prefab lookup, listing its sound clip lengths. Then an anvil is
 * spawned in front of the player in the arena and struck once per effect set, with a screenshot
 * after the strikes. Ten seconds later, any networked object created since the snapshot whose name
 * matches an effect name counts as left behind.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

// F8 self-test: the anvil's strike effects. Each effect prefab is listed with its
// sound clips, and the vanilla forge with its craft effects. A spawned anvil is then
// struck once per effect set. Afterwards no networked effect object may be left over.
public static partial class SelfTest
{
    /// <summary>Lists every anvil effect prefab by name with its clips and their lengths,
    /// checks the forge's craft effects, and strikes a spawned anvil once per effect set
    /// for a screenshot.</summary>
    private static IEnumerator RunicFxStep(Player p)
    {
        ErrStart();
        int bad = 0;
        // FxPrefabs is flattened from its sets, and Distinct reports a name shared by several sets
        // only once.
        foreach (string name in PassiveTree.RunicCraft.Anvil.FxPrefabs.SelectMany(x => x).Distinct())
        {
            // A null anywhere in the chain makes the length comparison false, so a missing forge
            // counts as a problem.
            if (name == "forge")
            {
                var em = ZNetScene.instance.GetPrefab("forge")?.GetComponent<CraftingStation>()?.m_craftItemEffects;
                Check(em?.m_effectPrefabs?.Length > 0, "forge craft effects: "
                    + string.Join(",", em?.m_effectPrefabs?.Select(e => e.m_prefab?.name) ?? new string[0]), ref bad);
                continue;
            }
            var prefab = PassiveTree.RunicCraft.Anvil.FxPrefab(name);
            // Inactive children are included, and null clip lists and clips are skipped; a clip of
            // 0.84 s shows as "0.8s".
            var clips = prefab == null ? new string[0] : prefab.GetComponentsInChildren<ZSFX>(true)
                .SelectMany(z => z.m_audioClips ?? new AudioClip[0]).Where(c => c != null)
                .Select(c => c.length.ToString("0.0") + "s").ToArray();
            Check(prefab != null, name + " -> " + (prefab == null ? "missing" : prefab.name + " clips " + string.Join(",", clips)
                + (prefab.GetComponent<ZNetView>() != null ? " (networked, made once)" : "")), ref bad);
        }

        yield return ToArena(p);
        // The snapshot is taken before spawning, so objects that existed earlier are never counted
        // as leftovers.
        var before = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<ZNetView>().Select(v => v.GetInstanceID()));
        var anvil = UnityEngine.Object.Instantiate(PassiveTree.RunicCraft.Anvil.Prefab,
            p.transform.position + p.transform.forward * 2.5f, Quaternion.identity).GetComponent<Container>();
        yield return W(0.5f);
        // Set i is struck with index i, with a pause between strikes.
        for (int i = 0; i < PassiveTree.RunicCraft.Anvil.FxPrefabs.Length; i++)
        {
            PassiveTree.RunicCraft.Anvil.Strike(anvil, i);
            yield return W(0.35f);
        }
        yield return Shot("anvil-fx", 0.2f);

        // The networked effects must be gone within seconds, so the proof is their
        // disappearance instead of a count.
        yield return W(10f);
        // Clone names are compared after stripping "(Clone)". An entry may hold several names
        // separated by '|', and a match on any of them counts.
        var leftover = UnityEngine.Object.FindObjectsOfType<ZNetView>().Where(v => !before.Contains(v.GetInstanceID()))
            .Select(v => v.name.Replace("(Clone)", ""))
            .Where(n => PassiveTree.RunicCraft.Anvil.FxPrefabs.Any(set => set.Any(sp => sp.Split('|').Contains(n)))).ToList();
        Check(leftover.Count == 0, "no network objects left by the effects (after 10 s): " + string.Join(",", leftover), ref bad);
        // The anvil is destroyed only after the check, and it is only counted if its name matches
        // an effect name.
        ZNetScene.instance.Destroy(anvil.gameObject);
        Line("  runicfx: " + (bad == 0 ? "OK" : bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
