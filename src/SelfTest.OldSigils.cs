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
    }
}
