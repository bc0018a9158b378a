/*
 * Keeps local skill levels within per-skill rules stored as one config string. The string is
 * parsed into a map keyed by skill number, cached against the raw value, and rebuilt and written
 * back through With and Set. The rules are enforced after Skills.Load, around each Skill.Raise,
 * and on every rule change once Hook has run during the first load. All and Name list the client's
 * skills with display names, falling back to the Player prefab before the local player exists.
 */
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using UnityEngine;

namespace PassiveTree
{
    // Per-skill caps and freezes, read from a config string. Skills above
    // their cap are lowered when skills load, when they are raised and
    // whenever the rules change.
    public static class SkillLimits
    {
        public static ConfigEntry<string> Rules;
        /// <summary>
        /// Max is both the upper bound every cap is clamped to and the cap of an unlisted skill; a
        /// plain cap at Max counts as no rule.
        /// </summary>
        public const int Max = 100;
        static Dictionary<int, Rule> parsed = new Dictionary<int, Rule>();
        static string parsedRaw;
        static bool hooked;

        // Tokens and keys accept vanilla names (Swords, ..., BloodMagic) and
        // modded skills by number.
        public static string Key(Skills.SkillType t)
        {
            // Values outside the enum are written as their number, which TryType reads back, so
            // modded skills round-trip through the config string.
            return Enum.IsDefined(typeof(Skills.SkillType), t) ? t.ToString() : ((int)t).ToString(CultureInfo.InvariantCulture);
        }
        static bool TryType(string s, out int type)
        {
            type = 0;
            s = s.Trim();
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out type)) return true;
            Skills.SkillType e;
            if (Enum.TryParse(s, true, out e)) { type = (int)e; return true; }
            return false;
        }

        public struct Rule
        {
            public bool Frozen;
            // "Swords:F64" freezes at 64, "Swords:G64" grows up to 64,
            // "Swords:64" caps at 64. Entries are separated by commas.
            public int Cap;
            public bool Grows;
            /// <summary>
            /// A Grows rule at cap 100 is still kept, since it exempts the skill from the global
            /// freeze.
            /// </summary>
            public bool IsDefault { get { return !Frozen && !Grows && Cap >= Max; } }
            public static Rule Free { get { return new Rule { Frozen = false, Cap = Max }; } }
        }

        public static Dictionary<int, Rule> Parse(string raw)
        {
            var map = new Dictionary<int, Rule>();
            if (string.IsNullOrEmpty(raw)) return map;
            foreach (var part in raw.Split(','))
            {
                int c = part.IndexOf(':');
                int type;
                // Parts without a colon, or with an empty or unknown skill name, are skipped
                // silently.
                if (c <= 0 || !TryType(part.Substring(0, c), out type)) continue;
                string v = part.Substring(c + 1).Trim();
                bool frozen = v.StartsWith("F", StringComparison.OrdinalIgnoreCase);
                bool grows = !frozen && v.StartsWith("G", StringComparison.OrdinalIgnoreCase);
                if (frozen || grows) v = v.Substring(1);
                int cap;
                if (!int.TryParse(v, NumberStyles.Integer, CultureInfo.InvariantCulture, out cap)) continue;
                // Example: "swords: f150" gives Swords frozen at 100, since names ignore case and
                // caps clamp to 0..100; "Axes:120" becomes a plain cap of 100, is default, and is
                // left out. A later entry for the same skill overwrites an earlier one.
                var rule = new Rule { Frozen = frozen, Grows = grows, Cap = Mathf.Clamp(cap, 0, Max) };
                if (!rule.IsDefault) map[type] = rule;
            }
            return map;
        }
        public static string Write(Dictionary<int, Rule> map)
        {
            var b = new StringBuilder();
            // Entries go out in skill-number order, so the same rules always write the same
            // string.
            foreach (var kv in map.OrderBy(k => k.Key))
            {
                if (kv.Value.IsDefault) continue;
                if (b.Length > 0) b.Append(',');
                b.Append(Key((Skills.SkillType)kv.Key)).Append(':');
                if (kv.Value.Frozen) b.Append('F'); else if (kv.Value.Grows) b.Append('G');
                b.Append(kv.Value.Cap.ToString(CultureInfo.InvariantCulture));
            }
            return b.ToString();
        }
        static Dictionary<int, Rule> Current
        {
            get
            {
                string raw = Rules?.Value ?? "";
                // parsedRaw starts null, so the first read parses even an empty string; afterwards
                // the map is rebuilt only when the config value differs.
                if (!ReferenceEquals(raw, parsedRaw) && raw != parsedRaw) { parsed = Parse(raw); parsedRaw = raw; }
                return parsed;
            }
        }
        public static Rule Get(Skills.SkillType t) { return Get(Rules?.Value, t); }

        // Whether vanilla skill gains are switched off globally.
        public static bool GlobalFreeze { get { return Plugin.DisableVanillaSkills?.Value ?? false; } }
        public static bool GrowsDespiteFreeze(Skills.SkillType t)
        {
            Rule r = Get(t);
            return r.Grows && !r.Frozen;
        }
        // A frozen skill gets no more; otherwise it grows unless the global
        // freeze applies and the skill is not exempt from it.
        public static bool Growing(string raw, Skills.SkillType t)
        {
            Rule r = Get(raw, t);
            // Example: with the global freeze on, Growing is true for a skill with rule G50 and
            // false for one with F50, even if that skill is exempt.
            return !r.Frozen && (r.Grows || !GlobalFreeze || Selnotix.Api.SkillFreeze.IsExempt(t));
        }
        public static Rule Get(string raw, Skills.SkillType t)
        {
            Rule r;
            // Only the live config string uses the cached map; any other string is parsed on every
            // call, and a skill not listed gets Rule.Free.
            return (raw == (Rules?.Value ?? "") ? Current : Parse(raw)).TryGetValue((int)t, out r) ? r : Rule.Free;
        }
        public static string With(string raw, Skills.SkillType t, Rule r)
        {
            var map = Parse(raw);
            r.Cap = Mathf.Clamp(r.Cap, 0, Max);
            // Setting a skill back to a plain cap of 100 removes its entry instead of writing it.
            if (r.IsDefault) map.Remove((int)t); else map[(int)t] = r;
            return Write(map);
        }
        public static bool Set(Skills.SkillType t, Rule r)
        {
            return Rules != null && DifficultyAdmin.Set(Rules, With(Rules.Value, t, r));
        }
        public static bool ResetAll()
        {
            return Rules != null && DifficultyAdmin.Set(Rules, "");
        }

        // A player's skills component, wherever it lives right now: their
        // own, or the prefab they spawn from while the world is still
        // loading and hasn't instantiated them yet.
        static Skills SkillsSource()
        {
            Skills s = Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null;
            if (s != null) return s;
            GameObject pre = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("Player") : null;
            return pre != null ? pre.GetComponent<Skills>() : null;
        }

        public static string Name(Skills.SkillType t)
        {
            // The localised name comes from $skill_ plus the lowercased enum name; when that is
            // missing, returned unchanged or bracketed, the enum name is used.
            string key = "$skill_" + t.ToString().ToLower();
            string n = null;
            try { n = Localization.instance?.Localize(key); } catch { }
            if (string.IsNullOrEmpty(n) || n == key || n.StartsWith("[", StringComparison.Ordinal)) n = t.ToString();
            return n;
        }

        // Every skill on this client: the skill definitions and the skills
        // already held, vanilla and modded.
        public sealed class Info
        {
            public Skills.SkillType Type;
            public Skills.SkillDef Def;
            public string Name;
            public bool Vanilla;
        }

        public static List<Info> All()
        {
            var list = new List<Info>();
            var seen = new HashSet<int>();
            Skills skills = SkillsSource();
            if (skills == null) return list;
            var defs = new List<Skills.SkillDef>();
            // Definitions come from both the component's list and the held skills, so a held skill
            // missing from m_skills still appears; seen keeps only the first of each type.
            if (skills.m_skills != null) defs.AddRange(skills.m_skills);
            try
            {
                foreach (var sk in skills.GetSkillList())
                    if (sk?.m_info != null) defs.Add(sk.m_info);
            }
            catch { }
            foreach (var d in defs)
            {
                if (d == null || d.m_skill == Skills.SkillType.None || d.m_skill == (Skills.SkillType)999) continue;
                if (!seen.Add((int)d.m_skill)) continue;
                list.Add(new Info { Type = d.m_skill, Def = d, Name = Name(d.m_skill), Vanilla = Enum.IsDefined(typeof(Skills.SkillType), d.m_skill) });
            }
            // Vanilla first, in enum order; then by name.
            return list.OrderBy(i => i.Vanilla ? 0 : 1).ThenBy(i => i.Vanilla ? (int)i.Type : 0).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        }

        // Lowers one skill above its cap to the cap and clears its
        // accumulator. Returns whether it changed.
        public static bool Clamp(Skills.Skill s)
        {
            if (s?.m_info == null) return false;
            Rule r = Get(s.m_info.m_skill);
            // Clamp only lowers: a skill exactly at its cap or below it, frozen or not, is left as
            // it is.
            if (r.IsDefault || s.m_level <= r.Cap) return false;
            s.m_level = r.Cap;
            s.m_accumulator = 0f;
            return true;
        }

        // Clamps every skill of a component; returns how many changed.
        public static int ClampAll(Skills skills)
        {
            if (skills == null) return 0;
            int n = 0;
            try
            {
                // An exception stops the loop and is logged, and the count of skills already
                // lowered is still returned.
                foreach (var sk in skills.GetSkillList()) if (Clamp(sk)) n++;
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[Skills] limits: " + ex.Message); }
            return n;
        }

        // Lowers the local player's skills that exceed the current rules.
        public static void ClampLocal()
        {
            int n = ClampAll(Player.m_localPlayer != null ? Player.m_localPlayer.GetSkills() : null);
            if (n > 0) Plugin.Log?.LogInfo(string.Format("[Skills] lowered to server limits: {0}", n));
        }

        // Re-clamps the local player whenever the rules change.
        public static void Hook()
        {
            if (hooked || Rules == null) return;
            // The flag keeps one SettingChanged handler however often skills load; Rules must be
            // set before the first load or no handler is added then.
            hooked = true;
            Rules.SettingChanged += (a, b) => ClampLocal();
        }

        [HarmonyPatch(typeof(Skills.Skill), "Raise")]
        static class Skill_Raise
        {
            // A skill below its cap and not frozen raises normally. Otherwise
            // the raise is refused: a skill above the cap is lowered to it,
            // and an unfrozen skill at the cap loses its accumulator.
            static bool Prefix(Skills.Skill __instance, ref bool __result)
            {
                if (__instance?.m_info == null) return true;
                Rule r = Get(__instance.m_info.m_skill);
                if (r.IsDefault) return true;
                // Example with cap 64: level 50 unfrozen raises as usual; level 50 frozen keeps
                // level and accumulator but gains nothing; level 64 unfrozen loses its
                // accumulator; level 70 is set to 64.
                if (!r.Frozen && __instance.m_level < r.Cap) return true;
                if (__instance.m_level > r.Cap)
                {
                    __instance.m_level = r.Cap;
                    __instance.m_accumulator = 0f;
                }
                else if (!r.Frozen) __instance.m_accumulator = 0f;
                __result = false;
                // Returning false skips the original Raise, which then reports false.
                return false;
            }
            // A raise that passed the cap is returned to it.
            static void Postfix(Skills.Skill __instance, ref bool __result)
            {
                if (__instance?.m_info == null) return;
                Rule r = Get(__instance.m_info.m_skill);
                // A raise from 63.9 that ends at 64.3 is set back to 64; after a refused raise the
                // level is already within the cap, so this returns early.
                if (r.IsDefault || __instance.m_level <= r.Cap) return;
                __instance.m_level = r.Cap;
                __instance.m_accumulator = 0f;
            }
        }

        // After skills load: hook rule changes and clamp what was loaded.
        [HarmonyPatch(typeof(Skills), "Load")]
        static class Skills_Load { static void Postfix(Skills __instance) { Hook(); ClampAll(__instance); } }
    }
}
