using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // The absolute light floor of a single view; the t1509 bleeding line reads it as 7%.
        private const float LumAbsFloor = 0.07f;

        // Waits until the player's attack is over (at most 3 s, as the other swing waits).
        static System.Collections.IEnumerator UntilIdle(Player p)
        {
            float t0 = Time.time;
            while (p != null && p.InAttack() && Time.time - t0 < 3f) yield return null;
        }

        // One 100-pierce hit delivered to the local player on this client alone (RPC_Damage called
        // directly, nothing routed); returns the health it took and puts the health back.
        static float TakeUnsyncedHit(ref int bad)
        {
            Player p = Player.m_localPlayer;
            if (p == null) { Check(false, "unsynced hit: no local player", ref bad); return 0f; }
            float before = p.GetHealth();
            var hit = new HitData { m_point = p.GetCenterPoint(), m_dir = -p.transform.forward };
            hit.m_damage.m_pierce = 100f;
            HarmonyLib.AccessTools.Method(typeof(Character), "RPC_Damage").Invoke(p, new object[] { 0L, hit });
            float taken = before - p.GetHealth();
            Check(taken > 0f, "unsynced hit took " + taken.ToString("0.##") + " health", ref bad);
            p.SetHealth(before);
            return taken;
        }

        // One line of a step's own report (RingWindow writes sb to Out at the end).
        static void Note(System.Text.StringBuilder sb, string s) { sb.AppendLine(s); }

        // Uncut gems per roll over n seeded rolls of the contexts make(i) gives (LootDrops.Simulating on).
        static float Trials(System.Func<int, PassiveTree.Loot.LootDrops.Context> make, int n)
        {
            var rng = new System.Random(1208);
            int gems = 0;
            for (int i = 0; i < n; i++)
                foreach (var r in PassiveTree.Loot.LootDrops.Roll(make(i), rng))
                    if (r.Prefab != null && PassiveTree.Gems.GemItems.IsUncut(r.Prefab.name)) gems += r.Stack;
            return (float)gems / n;
        }

        // Every affix the catalog could roll on the item at any of the levels (weight > 0, fits its tags), once each.
        static List<PassiveTree.Loot.LootCatalog.AffixDef> AffixPool(ItemDrop.ItemData item, int[] levels)
        {
            PassiveTree.Loot.LootCatalog.Ensure();
            var tags = PassiveTree.Loot.ItemTags.Of(item);
            return PassiveTree.Loot.LootCatalog.Affixes.Where(d => d.Weight > 0 && levels.Any(l => d.Fits(tags, l))).ToList();
        }

        // The ids, comma-joined, of the affixes with a mod over any of the subjects (its own or its shape's).
        static string Touching(List<PassiveTree.Loot.LootCatalog.AffixDef> pool, Subject[] subjects)
        {
            return string.Join(",", pool.Where(a => a.Mods.Any(m => m != null
                && ((m.Overs ?? new Subject[0]).Any(subjects.Contains) || m.HasShape && (m.Shape.Overs ?? new Subject[0]).Any(subjects.Contains))))
                .Select(a => a.Id));
        }
    }
}
