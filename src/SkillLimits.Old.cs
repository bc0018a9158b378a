using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

#pragma warning disable IDE0060

namespace PassiveTree
{
    /// <summary>
    /// The world can say no to a player's skills. A skill can be frozen at its
    /// current level, and a skill can be capped below what it has reached.
    ///
    /// The level is held at the cap whenever it is raised, once more when the
    /// skills are loaded, and when the rules change.
    /// </summary>
    public static class SkillLimits
    {
        public const int Max = 100;

        /// <summary>
        /// The server's rules for its skills, as one string: comma-separated
        /// entries of a skill, a colon, and a cap, optionally prefixed with F
        /// (frozen) or G (grows despite the global freeze).
        ///
        /// A skill not named is free to grow up to Max. Numeric ids are the
        /// portable form; names are only a convenience on the ones Valheim
        /// knows. An empty value writes nothing.
        /// </summary>
        public static ConfigEntry<string> Rules;

        public struct Rule
        {
            public bool Frozen;

            /// <summary>
            /// The highest level kept, out of <see cref="Max"/>. Max itself keeps
            /// every level and leaves nothing to say.
            /// </summary>
            public int Cap;

            /// <summary>
            /// Grows means the entry's prefix is <c>G</c>: the skill may rise despite a
            /// universal "freeze all vanilla" default. On its own it does not bypass a
            /// cap lower than the skill's level: you can both grow and still hit a level
            /// ceiling.
            /// </summary>
            public bool Grows;

            public bool IsDefault => !Frozen && !Grows && Cap >= Max;

            public static Rule Free => new Rule { Frozen = false, Cap = Max };
        }

        /// <summary>The value a skill is stored and looked up under.</summary>
        public static string Key(Skills.SkillType t)
        {
            // Known skills are written by name and modded skills by number, so Parse reads both
            // back through TryType.
            return Enum.IsDefined(typeof(Skills.SkillType), t)
                ? t.ToString()
                : ((int)t).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// A skill given either way: its number, or the word Valheim uses.
        /// </summary>
        private static bool TryType(string s, out int type)
        {
            type = 0;
            s = s.Trim();
            // A number is tried first, so a numeric entry never goes through a name lookup.
            if (int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out type)) return true;
            if (Enum.TryParse(s, ignoreCase: true, out Skills.SkillType named))
            {
                type = (int)named;
                return true;
            }
            return false;
        }

        /// <summary>A comma-separated rule string into rules. Bad entries are dropped.</summary>
        public static Dictionary<int, Rule> Parse(string raw)
        {
            var map = new Dictionary<int, Rule>();
            if (string.IsNullOrEmpty(raw)) return map;
            foreach (var part in raw.Split(','))
            {
                int colon = part.IndexOf(':');
                // A colon at index 0 leaves no skill, and that entry is skipped.
                if (colon <= 0 || !TryType(part.Substring(0, colon), out int type)) continue;

                string spec = part.Substring(colon + 1).Trim();
                // F takes precedence; "FG5" fails to parse because "G5" is not a number.
                bool freeze = spec.StartsWith("F", StringComparison.OrdinalIgnoreCase);
                bool grows = !freeze && spec.StartsWith("G", StringComparison.OrdinalIgnoreCase);
                if (freeze || grows) spec = spec.Substring(1);
                if (!int.TryParse(spec, NumberStyles.Integer, CultureInfo.InvariantCulture, out int cap)) continue;

                // The cap is clamped into 0..Max. An entry equal to the default is not stored, so
                // "Run:100" says nothing.
                var rule = new Rule { Frozen = freeze, Grows = grows, Cap = Mathf.Clamp(cap, 0, Max) };
                // Later duplicates of a skill overwrite earlier ones.
                if (!rule.IsDefault) map[type] = rule;
            }
            return map;
        }

        public static string Write(Dictionary<int, Rule> map)
        {
            var s = new StringBuilder();
            // Entries are sorted by id, so the same rules always write the same string, and a
            // cancelled edit compares equal to the original.
            foreach (var kv in map.OrderBy(k => k.Key))
            {
                var r = kv.Value;
                if (r.IsDefault) continue;
                if (s.Length > 0) s.Append(',');
                s.Append(Key((Skills.SkillType)kv.Key)).Append(':');
                if (kv.Value.Frozen) s.Append('F');
                else if (kv.Value.Grows) s.Append('G');
                s.Append(r.Cap.ToString(CultureInfo.InvariantCulture));
            }
            return s.ToString();
        }

        private static Dictionary<int, Rule> parsed = new Dictionary<int, Rule>();
        private static string parsedRaw;

        private static Dictionary<int, Rule> Current
        {
            get
            {
                string raw = Rules?.Value ?? "";
                // A reference check comes first so the usual unchanged string skips the
                // comparison; parsing happens only when the value differs.
                if (ReferenceEquals(raw, parsedRaw) || raw == parsedRaw) return parsed;
                parsed = Parse(raw);
                parsedRaw = raw;
                return parsed;
            }
        }

        /// <summary>The rule for a skill, which is free when none is stated.</summary>
        public static Rule Get(Skills.SkillType t) => Get(Rules?.Value, t);

        /// <summary>Whether vanilla skills are frozen for everyone.</summary>
        public static bool GlobalFreeze =>
            Plugin.DisableVanillaSkills != null && Plugin.DisableVanillaSkills.Value;

        public static bool GrowsDespiteFreeze(Skills.SkillType t)
        {
            Rule r = Get(t);
            return r.Grows && !r.Frozen;
        }

        /// <summary>
        /// Whether this skill may still rise under the given rule string: it is
        /// not frozen, and it grows despite the global freeze, or there is no
        /// global freeze, or the skill is exempt from it.
        /// </summary>
        public static bool Growing(string raw, Skills.SkillType t)
        {
            Rule r = Get(raw, t);
            // The frozen flag overrides everything. Grows only matters when the global freeze is
            // on.
            return !r.Frozen && (r.Grows || !GlobalFreeze || Selnotix.Api.SkillFreeze.IsExempt(t));
        }

        /// <summary>
        /// The same policy off a given rule string rather than this client's own.
        /// </summary>
        public static Rule Get(string raw, Skills.SkillType t)
        {
            // The local string reuses the cached parse; any other string is parsed again on each
            // call.
            var map = raw == (Rules?.Value ?? "") ? Current : Parse(raw);
            return map.TryGetValue((int)t, out var r) ? r : Rule.Free;
        }

        /// <summary>
        /// A server's rules string with one skill's setting changed, which is
        /// how the difficulty table's freeze control gets at a single entry of
        /// a single string. A cap of Max with no freeze removes the entry, so
        /// cancelling a change goes back to exactly what was there before.
        /// </summary>
        public static string With(string raw, Skills.SkillType t, Rule r)
        {
            var map = Parse(raw);
            // The clamp runs before IsDefault so that a cap above Max with no flags still removes
            // the entry.
            r.Cap = Mathf.Clamp(r.Cap, 0, Max);
            if (r.IsDefault) map.Remove((int)t);
            else map[(int)t] = r;
            return Write(map);
        }

        /// <summary>
        /// The difficulty table's interface to this: one skill's rule set, or
        /// all of them cleared, through DifficultyAdmin.
        /// </summary>
        public static bool Set(Skills.SkillType t, Rule r) =>
            Rules != null && DifficultyAdmin.Set(Rules, With(Rules.Value, t, r));

        public static bool ResetAll() =>
            Rules != null && DifficultyAdmin.Set(Rules, "");

        /// <summary>
        /// The skills to list: the local player's, or the Player prefab's when
        /// there is none.
        /// </summary>
        private static Skills SkillsSource()
        {
            Skills fromPlayer = Player.m_localPlayer ? Player.m_localPlayer.GetSkills() : null;
            if (fromPlayer != null) return fromPlayer;
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab("Player") : null;
            return prefab ? prefab.GetComponent<Skills>() : null;
        }

        public static string Name(Skills.SkillType t)
        {
            string token = "$skill_" + t.ToString().ToLower();
            string name = null;
            try
            {
                name = Localization.instance?.Localize(token);
            }
            catch
            {
                // A restarting client or headless startup probe has no usable
                // localizer yet. The enum name is enough then.
            }
            // A result equal to the token, or one in brackets, counts as an untranslated fallback,
            // so the enum name is used instead.
            if (string.IsNullOrEmpty(name) || name == token || name.StartsWith("[", StringComparison.Ordinal))
                name = t.ToString();
            return name;
        }

        public sealed class Info
        {
            public Skills.SkillType Type;
            /// <summary>The skill's definition.</summary>
            public Skills.SkillDef Def;
            public string Name;
            public bool Vanilla;
        }

        /// <summary>
        /// Every skill known to the local game: the engine's definition table
        /// first, then any live skill row. Deduplicated by enum value.
        /// </summary>
        public static List<Info> All()
        {
            var list = new List<Info>();
            var by = new HashSet<int>();
            Skills skills = SkillsSource();
            if (skills == null) return list;

            var defs = new List<Skills.SkillDef>();
            if (skills.m_skills != null) defs.AddRange(skills.m_skills);
            try
            {
                foreach (Skills.Skill s in skills.GetSkillList())
                    if (s?.m_info != null) defs.Add(s.m_info);
            }
            catch { /* the definitions alone are still listed */ }

            foreach (var def in defs)
            {
                // Skill 0 and 999 are skipped, and each skill is listed once, from its first
                // definition found.
                if (def == null || def.m_skill == 0 || def.m_skill == (Skills.SkillType)999 || !by.Add((int)def.m_skill)) continue;
                list.Add(new Info
                {
                    Type = def.m_skill,
                    Def = def,
                    Name = Name(def.m_skill),
                    Vanilla = Enum.IsDefined(typeof(Skills.SkillType), def.m_skill),
                });
            }

            // Vanilla skills come first in enum order; modded skills follow sorted by display
            // name.
            return list.OrderBy(i => !i.Vanilla)
                       .ThenBy(i => i.Vanilla ? (int)i.Type : 0)
                       .ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
                       .ToList();
        }

        /// <summary>Drop a skill to its cap, where it is above it. False when it was not.</summary>
        public static bool Clamp(Skills.Skill s)
        {
            if (s?.m_info == null) return false;
            var r = Get(s.m_info.m_skill);
            if (r.IsDefault || s.m_level <= r.Cap) return false;
            s.m_level = r.Cap;
            // The accumulator is cleared so progress saved above the cap does not raise the level
            // again right away.
            s.m_accumulator = 0f;
            return true;
        }

        /// <summary>
        /// Brings a whole set of skills down to its caps, and reports how many
        /// were above one. Used on load and when the rules change, so that a
        /// cap arriving while the player is online is not waiting to be noticed.
        /// </summary>
        public static int ClampAll(Skills skills)
        {
            if (skills == null) return 0;
            int n = 0;
            try
            {
                foreach (Skills.Skill s in skills.GetSkillList())
                    if (Clamp(s)) n++;
            }
            catch (Exception e) { Plugin.Log?.LogWarning("[Навыки] пределы: " + e.Message); }
            return n;
        }

        /// <summary>
        /// The local player's skills brought down to the caps, done once the rules
        /// change rather than on every read of Rules.
        /// </summary>
        public static void ClampLocal()
        {
            int n = ClampAll(Player.m_localPlayer ? Player.m_localPlayer.GetSkills() : null);
            if (n > 0) Plugin.Log?.LogInfo($"[Навыки] опущено к пределам сервера: {n}");
        }

        private static bool hooked;

        public static void Hook()
        {
            if (hooked || Rules == null) return;
            hooked = true;
            // The hook is attached once even though Load runs for every Skills instance.
            Rules.SettingChanged += (sender, args) => ClampLocal();
        }

        /// <summary>
        /// Raise is where a level rises, so this is where the cap stops it.
        /// </summary>
        [HarmonyPatch(typeof(Skills.Skill), nameof(Skills.Skill.Raise))]
        private static class Skill_Raise
        {
            /// <summary>
            /// A frozen skill, or one at or past its cap, does not rise: a level
            /// above the cap is brought down to it, and a growing skill at its
            /// cap loses its accumulator.
            /// </summary>
            private static bool Prefix(Skills.Skill __instance, ref bool __result)
            {
                if (__instance?.m_info == null) return true;
                var r = Get(__instance.m_info.m_skill);
                if (r.IsDefault) return true;

                // Growing and below its cap: vanilla raises it, and the postfix
                // holds the cap.
                if (!r.Frozen && __instance.m_level < r.Cap) return true;

                // A level already above the cap is brought down here, frozen or not.
                if (__instance.m_level > r.Cap)
                {
                    __instance.m_level = r.Cap;
                    __instance.m_accumulator = 0f;
                }
                else if (!r.Frozen)
                {
                    __instance.m_accumulator = 0f;
                }

                // Skipping the original also reports that no level was gained.
                __result = false;
                return false;
            }

            private static void Postfix(Skills.Skill __instance, ref bool __result)
            {
                if (__instance?.m_info == null) return;
                var r = Get(__instance.m_info.m_skill);
                if (r.IsDefault || __instance.m_level <= r.Cap) return;
                __instance.m_level = r.Cap;
                __instance.m_accumulator = 0f;
            }
        }

        /// <summary>
        /// A freeze that is set after a skill has already risen is otherwise
        /// waiting for that skill to be used to take hold, and a cap is the same.
        /// </summary>
        [HarmonyPatch(typeof(Skills), nameof(Skills.Load))]
        private static class Skills_Load
        {
            private static void Postfix(Skills __instance)
            {
                // Hooking from Load makes sure the rule listener exists once any player's skills
                // have loaded, even if the rules arrived later.
                Hook();
                ClampAll(__instance);
            }
        }
    }
}
#pragma warning restore IDE0060
