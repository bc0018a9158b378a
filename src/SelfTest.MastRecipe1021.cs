/*
 * Runs a coroutine that equips a hammer and then, for each of two mastery-granted building pieces,
 * checks whether the piece is in the hammer before the mastery is granted, while it is held and
 * after it is taken away again. Each check is recorded with `Verify`, and the tally is printed at the
 * end.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

public static partial class SelfTest
{
    private static void Verify(bool ok, string text, ref MastRecipe1021Tally a) { if (!ok) a.bad++; Line("  " + text + (ok ? "" : " ! FAIL")); }

    private sealed class MastRecipe1021Scope
    {
        public HashSet<string> known;
        // A known material is forgotten for the check; the caller adds it back afterwards.
        public bool Forget(string name) => known != null && known.Remove(name);
    }

    private static IEnumerator MastRecipe1021Step(Player p)
    {
        ErrStart();
        MastRecipe1021Tally r = default;
        r.bad = 0;
        Clear(p); Rows();
        yield return W(0.4f);
        ItemDrop.ItemData a = Give(p, "Hammer");
        if (a != null) p.EquipItem(a, true);
        yield return W(0.8f);
        var cases = new (string Prefab, Stat Grant)[]
        {
            ("PT_GoldlightGate", Stat.GoldlightGate), ("PT_VacuumBox", Stat.VacuumChest),
        };
        for (int i = 0; i < cases.Length; i++)
        {
            var (n, grant) = cases[i];
            var c = new MastRecipe1021Scope();
            var pre = ZNetScene.instance.GetPrefab(n);
            var ht = pre != null ? pre.GetComponent<Piece>() : null;
            if (ht == null) { Verify(false, n + ": no prefab", ref r); continue; }
            c.known = Traverse.Create(p).Field("m_knownMaterial").GetValue<HashSet<string>>();
            var need = ((IEnumerable<Piece.Requirement>)ht.m_resources)
                .Where(req => req != null && req.m_resItem != null)
                .Select(req => req.m_resItem.m_itemData.m_shared.m_name).Where(c.Forget).ToList();
            Rows();
            yield return W(1f);
            bool had = MasteryPieces.InHammer(p, n), knownBefore = p.HaveRequirements(ht,
                Player.RequirementMode.IsKnown);
            Rows(new Mod(grant, 1f, false));
            yield return W(ArenaFlat);
            bool onNew = MasteryPieces.InHammer(p, n), knownNew = p.HaveRequirements(ht,
                Player.RequirementMode.IsKnown);
            Rows();
            yield return W(ArenaFlat);
            bool onOld = MasteryPieces.InHammer(p, n);
            if (c.known != null) foreach (string m in need) c.known.Add(m);
            // Passes only for had False, onNew True, knownNew True and onOld False; `knownBefore`
            // goes into the message but is never tested.
            Verify(!had & onNew & knownNew && !onOld,
                $"t1486 {n} with its {need.Count} material(s) undiscovered: in the hammer before {had} " +
                $"(known {knownBefore}), mastery taken {onNew} (known {knownNew}), " +
                $"after a respec {onOld} (expected False, True, False)", ref r);
        }
        Rows(); Clear(p);
        // Prints OK only when `r.bad` is still 0 after both cases.
        Line("  mastrecipe1021: " + (r.bad == 0 ? "OK" : r.bad + " problem(s)"));
        Line("  errors: " + ErrStop());
    }
}
