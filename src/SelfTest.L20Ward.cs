/*
 * Lines up four pairs of trolls ahead of the player, one pair per element, wards only the first
 * troll of each pair, and hits both the same way. Each pair goes through the same steps in one
 * coroutine: spawn, wait, freeze its AI, set health, ward, snapshot, hit, wait, then read the
 * differences. The rows become one log line, and every spawned troll goes to Gone.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator L20Ward(Player p)
        {
            List<string> rows = new List<string>();
            // Holds every troll spawned, including those of a pair that later fails, so all of
            // them reach Gone.
            List<Character> spawned = new List<Character>();
            // col 0 fire ignite, 1 lightning shock, 2 frost chill and 3 blunt, each with a 60 hit of its own
            // element and the 1000 and 950 health pair.
            (string, AilmentGauges.Kind?)[] cols =
            {
                ("fire", AilmentGauges.Kind.Ignite), ("lightning", AilmentGauges.Kind.Shock),
                ("frost", AilmentGauges.Kind.Chill), ("blunt", null),
            };
            for (int col = 0; col < cols.Length; col++)
            {
                string element = cols[col].Item1;
                AilmentGauges.Kind? kind = cols[col].Item2;
                // Pairs sit 5 apart along the player's right axis, from -7.5 at col 0 to +7.5 at
                // col 3, so they are centred on the player.
                Vector3 origin = p.transform.position + Fw(p) * 7f + p.transform.right * (col * 5f - 7.5f);
                Character a = RaMob("Troll", origin, 1000f);
                Character b = RaMob("Troll", origin + Fw(p) * 4f, 950f);
                List<Character> pair = new List<Character> { a, b };
                spawned.AddRange(pair);
                yield return W(1f);
                Calm(pair);
                foreach (Character c in pair)
                {
                    // A null troll is skipped here, since the pair's null check only comes after
                    // this loop.
                    MonsterAI ai = c != null ? c.GetComponent<MonsterAI>() : null;
                    if (ai != null) ai.enabled = false;
                }
                if (a == null || b == null)
                {
                    rows.Add(element + ": no troll");
                    continue;
                }
                a.SetMaxHealth(1000f);
                a.SetHealth(1000f);
                b.SetMaxHealth(950f);
                b.SetHealth(950f);
                RuneWard.Give(a, 0.05f, false);
                yield return W(ArenaBumpsMax);
                RuneWard ward = RuneWard.Of(a);
                // Ward, health and stagger are read before the hit, and the row reports only the
                // changes from these. A missing ward counts as 0.
                float ward0 = ward != null ? ward.Current : 0f;
                float ha0 = a.GetHealth();
                float hb0 = b.GetHealth();
                float skA0 = a.m_staggerDamage;
                float skB0 = b.m_staggerDamage;
                // The same damage instance hits both trolls, so A and B take identical damage.
                // Blunt is the fallthrough case.
                HitData.DamageTypes dt = new HitData.DamageTypes();
                if (element == "fire") dt.m_fire = 60f;
                else if (element == "lightning") dt.m_lightning = 60f;
                else if (element == "frost") dt.m_frost = 60f;
                else dt.m_blunt = 60f;
                RaHurt(p, a, dt);
                RaHurt(p, b, dt);
                yield return W(0.15f);
                // Blunt has no ailment kind, so its gauges stay 0 and the row reports stagger
                // instead.
                float gapA = kind.HasValue ? AilmentGauges.Level(a, kind.Value) : 0f;
                float gapB = kind.HasValue ? AilmentGauges.Level(b, kind.Value) : 0f;
                float lostA = ha0 - a.GetHealth();
                float lostB = hb0 - b.GetHealth();
                string row = element + ": ward " + F(ward0, "0") + " -> " + F(ward != null ? ward.Current : 0f, "0")
                    + ", base health A " + F(EnemyDifficulty.BaseMaxHealth(a), "0") + " / B " + F(EnemyDifficulty.BaseMaxHealth(b), "0")
                    + ", health lost A " + F(lostA, "0.#") + " / B " + F(lostB, "0.#");
                if (kind.HasValue) row += ", gauge A " + F(gapA, "0.###") + " / B " + F(gapB, "0.###");
                else row += ", stagger A " + F(a.m_staggerDamage - skA0, "0.#") + " / B " + F(b.m_staggerDamage - skB0, "0.#");
                rows.Add(row);
            }
            Line("  t1113 rune ward vs the same troll without it, " + F(60f, "0") + " per hit: " + string.Join("; ", rows.ToArray())
                + " (expected for fire/lightning/frost: gauge A = gauge B, health lost A about 1/6 of B; blunt: stagger A below B)");
            Gone(spawned);
        }
    }
}
