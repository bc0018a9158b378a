using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree
{
    /// <summary>
    /// In-game checks of the loot catalogue and the socketed sigils: which rows each item
    /// takes, and which lines, icons and stats each sigil shows, written to the output.
    /// </summary>
    public static partial class SelfTest
    {

        private static Character SgBoar(Player p, float ahead, float side = 0f, float hp = 10000f) =>
            RaMob("Boar", p.transform.position + Fw(p) * ahead + p.transform.right * side, hp);
        private static HitData SgHit(Player p, Character target, float slash, Skills.SkillType skill = Skills.SkillType.Swords)
        {
            var hit = new HitData { m_point = target.GetCenterPoint(), m_dir = Fw(p), m_skill = skill,
                m_hitType = HitData.HitType.PlayerHit };
            hit.m_damage.m_slash = slash;
            hit.SetAttacker(p);
            return hit;
        }

        /// <summary>Runs the sigil checks one after another and writes what they reported to a
        /// file next to the output.</summary>
        private static IEnumerator SigilsStep(Player p)
        {
            p.SetGodMode(true);
            // The report buffer and its base path are set only when empty, so output from earlier
            // runs is kept and added to. Without a set output path, the file goes under the
            // BepInEx config folder.
            if (nt == null) nt = new StringBuilder();
            if (string.IsNullOrEmpty(ntBase)) ntBase = string.IsNullOrEmpty(Out)
                ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            ErrStart();
            try
            {
                // Each check runs through Safe. Clear and Rows between checks keep gear and stat
                // rows from one check out of the next.
                yield return Safe("sigil tooltips", SgTooltips());
                Clear(p); Rows();
                yield return Safe("sigils in items", SgItems(p));
                Clear(p); Rows();
                yield return Safe("sigil mechanics", SgMechanics(p));
                Clear(p); Rows();
                yield return Safe("elemental sigils (t1134)", SgElemental(p));
                Clear(p); Rows();
                yield return Safe("sigil tooltips: format, Alt values, socket hover", SgTips(p));
                Clear(p); Rows();
                yield return Safe("Ashen Crown: fire sources and burning ground", SgRetort(p));
            }
            finally
            {
                Clear(p);
                Rows();
            }
            Line("  errors: " + ErrStop());
            // Failing to write the file is ignored, so the run never breaks over it. The file is
            // the base path plus "-sigils.txt".
            try { File.WriteAllText(ntBase + "-sigils.txt", nt.ToString()); } catch { }
        }

        private static IEnumerator SgItems(Player p)
        {
            // Each boss sigil in items of different slots: the tooltip line and the stats it moves.
            var cases = new (string prefab, string sigil, string expect)[]
            {
                ("SwordIron", "PT_SigilFirstStorm", "Weapon: 16% chance to cast Chain Lightning on hit"),
                ("CapeDeerHide", "PT_SigilFirstStorm", "Cape: While airborne, every 1.2 s: 30% chance ... within 80 m"),
                ("ShieldWoodTower", "PT_SigilAncientRoots", "TowerShield: 25% increased thorns on block"),
                ("ShieldBronzeBuckler", "PT_SigilAncientRoots", "Buckler: 50% increased thorns on parry"),
                ("ArmorLeatherChest", "PT_SigilAncientRoots", "Chest: 25% increased thorns"),
                ("HelmetLeather", "PT_SigilAncientRoots", "Helmet: No effect in this item"),
            };
            foreach (var (prefab, sigil, expect) in cases)
            {
                Clear(p); Rows();
                var it = SgSocketed(p, prefab, sigil);
                if (it == null) continue;
                yield return Wield(p, it, 4f);
                yield return W(0.3f);
                var st = Progress.Current.Stats;
                var stats = "chain on hit " + F(st.Get(Stat.EikthyrChainChance))
                    + ", airborne chain " + F(BossSigilPowers.AirChance(st)) + " (grounded), thorns inc idle "
                    + F(st.Alt(Stat.Thorns, Form.Inc));
                // The thorns value is read three times, idle, blocking and parrying. The block and
                // parry condition flags are then reset before the next case, so a case never
                // starts with them set.
                Conditions.NowBlocking = true; stats += ", blocking " + F(st.Alt(Stat.Thorns, Form.Inc));
                Conditions.NowParrying = true; stats += ", parrying " + F(st.Alt(Stat.Thorns, Form.Inc));
                Conditions.NowBlocking = false; Conditions.NowParrying = false;
                Line("  " + prefab + " + " + sigil + ": tooltip line '" + SgItemLine(it) + "' (expected '" + expect + "'); stats: " + stats);
            }

            // A divine socket, inserting into an equipped sword and unequipping it, and one
            // boss sigil per item.
            Clear(p); Rows();
            var div = SgSocketed(p, "SwordIron", "PT_SigilFirstStorm", 'd');
            if (div != null)
            {
                yield return Wield(p, div, 4f);
                yield return W(0.3f);
                Line("  divine socket: '" + SgItemLine(div) + "', chain on hit "
                    + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 24% and 0.24)");
            }
            Clear(p); Rows();
            var sw = Give(p, "SwordIron"); ItemSockets.Add(sw, 'r');
            yield return Wield(p, sw, 4f);
            yield return W(0.3f);
            // The chain chance is read before and after inserting into the sword already wielded,
            // to show stats change without a new wield.
            float before = Progress.Current.Stats.Get(Stat.EikthyrChainChance);
            ItemSockets.InsertAt(sw, "PT_SigilFirstStorm", 0);
            Line("  insert into an equipped sword: chain on hit " + F(before) + " -> "
                + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 0 -> 0.16)");
            // Unequipping should drop the chance back to 0.
            p.UnequipItem(sw, true);
            yield return W(0.2f);
            Line("  unequipped: chain on hit " + F(Progress.Current.Stats.Get(Stat.EikthyrChainChance)) + " (expected 0)");
            Clear(p); Rows();
            var two = Give(p, "SwordIron");
            // Three runic sockets leave room to spare, so a refused insert is down to the
            // one-boss-per-item rule rather than a lack of free sockets.
            for (int i = 0; i < 3; i++) ItemSockets.Add(two, 'r');
            bool took = ItemSockets.InsertAt(two, "PT_SigilFirstStorm", 0);
            bool second = ItemSockets.InsertAt(two, "PT_SigilAncientRoots", 1);
            bool back = ItemSockets.Insert(two, "PT_SigilAncientRoots");
            bool onScreen = RuneActions.CanTarget("PT_SigilAncientRoots", two);
            bool fire = ItemSockets.Insert(two, "PT_SigilFirstStorm");
            bool more = ItemSockets.Insert(two, "PT_SigilOfFire");
            var msg = ItemSockets.BossTaken(two, "PT_SigilAncientRoots") ? ItemSockets.OneBossText : "-";
            var socks = string.Join(", ", ItemSockets.Contents(two).Select(x => x ?? "empty"));
            // The expected outcome holds only one boss sigil per item. A second boss sigil is
            // refused whether set into a chosen socket, into the first free one, or picked by a
            // rune. The same boss again is refused too, while an elemental sigil still goes in.
            bool ok = took && !second && !back && !onScreen && !fire && more;
            Line($"  one boss sigil per item: first {took}, second boss into socket 2 {second}, into first free {back}, rune targets it {onScreen}, same boss again {fire}, elemental {more}; " +
                $"sockets [{socks}], message '{msg}' " + "(expected True, False, False, False, False, True; 'Only one boss sigil per item')" + (ok ? "" : "  ! FAIL"));
        }
    }
}
