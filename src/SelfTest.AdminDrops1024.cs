/*
 * Spawns each test mob to the player's right, freezes its AI and samples
 * CharacterDrop.GenerateDropList twenty times per setup, first at level 1 with no rarity mods,
 * then at level 3 with Swift and Furious. A drop-table signature taken before any roll must still
 * match after both setups, so neither sampling nor the level and mod changes may rewrite the
 * native table. The BlightMist NoVanillaDrop prefix is then called directly to check its verdict
 * outside the corruption zone. LootFilter.NoDrop is forced off for the whole loop and restored in
 * finally, even if the coroutine is abandoned.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
namespace PassiveTree
{
    public static partial class SelfTest
    {
        // E2E ordinary mobs, plain and starred/modded, keep their native drop tables and
        // never roll empty; the mist rule does not block their drops outside mist.
        static IEnumerator AdminDrops1024Step(Player p)
        {
            ErrStart();
            int bad = 0;
            Clear(p); Rows();
            yield return ToArena(p);
            bool wasNoDrop = LootFilter.NoDrop;
            LootFilter.NoDrop = false; // exercise native choices, not the admin shortcut
            try
            {
                foreach (string name in new[] {"Lox", "Goblin"})
                {
                    var mob = RaMob(name, p.transform.position + Vector3.right * 10f, 100000f);
                    yield return W(0.2f);
                    var ai = mob.GetComponent<BaseAI>();
                    if (ai != null) ai.enabled = false; // candidate sampler, not live combat
                    var cd = mob.GetComponent<CharacterDrop>();
                    // Taken once, before any roll or mod change, so both later comparisons are
                    // against the untouched table.
                    string table = DropTableSig(cd);
                    int empty = 0, count = 0;
                    mob.SetLevel(1); RarityMods.Set(mob, RarityMods.Mod.None);
                    for (int i = 0; i < 20; i++)
                    {
                        var d = cd.GenerateDropList();
                        if (d.Count == 0) empty++;
                        // Sums stack amounts over all twenty rolls; this total is only reported,
                        // never asserted.
                        count += d.Sum(kv => kv.Value);
                    }
                    Ok(empty == 0 && table == DropTableSig(cd),
                        "t1740 " + name + " twenty native drop rolls: empty=" + empty + ", count=" + count + ", table unchanged", ref bad);
                    mob.SetLevel(3);
                    RarityMods.Set(mob, RarityMods.Mod.Swift | RarityMods.Mod.Furious);
                    empty = 0;
                    for (int i = 0; i < 20; i++) if (cd.GenerateDropList().Count == 0) empty++;
                    Ok(empty == 0 && table == DropTableSig(cd),
                        "t1740 starred/modded " + name + " twenty rolls stay nonempty and preserve native table", ref bad);
                    // The non-public nested patch class is reached by reflection, and Prefix is
                    // invoked statically with the drop component; under Harmony's convention a
                    // true return lets the original drop method run, so true means drops are kept.
                    bool keep = (bool)AccessTools.Method(typeof(BlightMist).GetNestedType("NoVanillaDrop",
                        BindingFlags.NonPublic), "Prefix").Invoke(null, new object[] { cd });
                    // The zone check is required too, so a pass really covers the outside-mist
                    // case and not a mob that happened to spawn in mist.
                    Ok(!CorruptZones.Inside(mob.transform.position) && keep,
                        "t1740 mist rule does not block ordinary " + name + " outside mist", ref bad);
                    // Removed through ZNetScene before the next name spawns at the same spot.
                    ZNetScene.instance.Destroy(mob.gameObject);
                }
            }
            finally
            {
                LootFilter.NoDrop = wasNoDrop;
            }

            Line("  admindrops1024: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
