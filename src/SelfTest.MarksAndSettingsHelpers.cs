using System.Linq;
using PassiveTree.Loot;
using TMPro;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Whether the player would take a new attack now: not staggered, dodging, in a minor
        // action, attached or teleporting, and free to move.
        static bool ILAcceptsAttack(Player p) =>
            p != null && !p.IsStaggering() && !p.InDodge() && !p.InMinorAction() && !p.IsAttached()
            && !p.IsTeleporting() && p.CanMove();

        // What the item rolled on its affix of that catalog id: the values of its rows, added up;
        // 0 when it has none.
        static float RollOf(ItemDrop.ItemData it, string affix) =>
            GearEnvelope.Of(it)?.Affixes.Where(a => a.Def == affix).SelectMany(a => a.Mods).Sum(m => m.Value) ?? 0f;

        // Whether nothing on the layers of mask stands on the line from a to b.
        static bool ClearSight(Vector3 a, Vector3 b, int mask) => !Physics.Linecast(a, b, mask);

        // t1214: the item's affix marks, each one line in the mark colour; at least expect of them.
        static void CheckMarks(string what, ItemDrop.ItemData it, int expect, ref int bad)
        {
            var lines = ItemTooltip.MarkProbe(it);
            bool ok = lines.Count >= expect;
            foreach (var l in lines)
                if (!l.Contains("second line ''") || !l.Contains("#D8C3A0"))
                    ok = false;
            if (!ok) bad++;
            Line($"  t1214 {what}: {lines.Count} mark line(s) [{string.Join(" || ", lines.ToArray())}] (expected at least {expect}, each one line, colour #D8C3A0){(ok ? "" : "  ! FAIL")}");
        }

        // The settings window's row holding the label whose text is the translated setting name.
        static RectTransform EntryFor(string key, string en, ref int bad)
        {
            var sw = SettingsWindow.Instance;
            if (sw == null) return null;
            string want = L.Id("settings." + key + ".name", en);
            foreach (var t in sw.GetComponentsInChildren<TextMeshProUGUI>(true))
                if (t.name == "Label" && t.text == want)
                    return t.transform.parent as RectTransform;
            return null;
        }
    }
}
