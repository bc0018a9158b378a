/*
 * Recolours and resizes the game's floating damage numbers. Damage RPC prefixes store the incoming
 * hit and victim with Note. The ShowText prefix reads that pair once, works out element,
 * resistance grade and crit, and shows the number again through the TextType overload with a code
 * packed by Code. Paint unpacks that code when the text is added: it swaps in a normal text type,
 * then tints, fades and scales the newest world text. Damage-over-time ticks take their own path:
 * TickTint marks the element for the span of one Character.ApplyDamage call, and ShownIsDealt
 * rewrites that method so the damage it passes on is the hit's total.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // The floating damage numbers: one colour per element, faded towards grey the more the target resists,
    // larger for crits, and optionally split into one number per element of a hit.
    public static class DamageNumbers
    {
        /// <summary>
        /// Hit and victim stored by the damage RPC prefixes. The ShowText prefix reads and clears
        /// both, so each stored hit colours at most one call. A null victim means a tree, rock or
        /// other non-character target.
        /// </summary>
        static HitData shown;
        static Character shownVictim;
        /// <summary>
        /// Codes start at Base. Each Kind takes a block of Stride values, the low three bits hold
        /// the Grade and CritBit marks a crit. Example: Fire, Resist and crit give 100 + 1*16 + 2 +
        /// 8 = 126.
        /// </summary>
        const int Base = 100;
        const int Stride = 16;
        const int CritBit = 8;
        /// <summary>
        /// Set by TickTint for the span of one Character.ApplyDamage call. While it has a value,
        /// ShowText colours the number as that tick's element and ignores the stored hit.
        /// </summary>
        static Kind? tick;
        /// <summary>
        /// Victim and damage type used to grade a tick's resistance; bleed ticks skip this and
        /// always show Normal.
        /// </summary>
        static Character tickVictim;
        static HitData.DamageType tickType;
        /// <summary>
        /// Damage of the latest ShowText call, recorded before any filtering, so it also holds
        /// player numbers and zero damage.
        /// </summary>
        internal static float LastShown;

        /// <summary>
        /// Indexed by Kind: white physical, then fire, frost, lightning, poison, spirit and bleed.
        /// Its length also bounds the codes Paint accepts.
        /// </summary>
        static readonly Color[] colors = new Color[] { Color.white, new Color(1f, 0.54f, 0.24f), new Color(0.5f, 0.79f, 1f), new Color(0.86f, 0.86f, 1f), new Color(0.59f, 0.83f, 0.35f), new Color(0.9f, 0.97f, 1f), new Color(0.85f, 0.27f, 0.23f) };
        static readonly Color grey = new Color(0.55f, 0.55f, 0.55f);
        /// <summary>
        /// Physical numbers have no element colour to keep, so weakness and crits get their own
        /// colours; the crit colour is applied after the weak one and wins.
        /// </summary>
        static readonly Color weakPhys = new Color(1f, 1f, 0f);
        static readonly Color critPhys = new Color(1f, 0.63f, 0.24f);
        /// <summary>
        /// Share of grey mixed in, indexed by Grade value: none for Normal and Weak, rising to full
        /// grey for Immune.
        /// </summary>
        static readonly float[] fade = new float[] { 0f, 0.35f, 0.6f, 0.82f, 1f, 0f };
        /// <summary>
        /// Time of each victim's last crit, keyed weakly so the table does not keep characters
        /// alive; the one-element array lets Crit overwrite the time in place.
        /// </summary>
        static readonly ConditionalWeakTable<Character, float[]> crits = new ConditionalWeakTable<Character, float[]>();

        /// <summary>
        /// Plain element colour for a Kind, without the grade fade or the crit and weak overrides.
        /// </summary>
        public static Color Tint(Kind k) { return colors[(int)k]; }

        // Packs element, grade and crit into a text type the game does not use, so the paint patch can read them back.
        static DamageText.TextType Code(Kind k, Grade g, bool crit) { return (DamageText.TextType)(Base + (int)k * Stride + (int)g + (crit ? CritBit : 0)); }

        /// <summary>
        /// All three weak levels collapse into one Weak grade, and any modifier not listed shows as
        /// Normal.
        /// </summary>
        static Grade Of(HitData.DamageModifier m)
        {
            switch (m)
            {
                case HitData.DamageModifier.SlightlyResistant: return Grade.Slight;
                case HitData.DamageModifier.Resistant: return Grade.Resist;
                case HitData.DamageModifier.VeryResistant: return Grade.VeryResist;
                case HitData.DamageModifier.Immune: return Grade.Immune;
                case HitData.DamageModifier.Weak:
                case HitData.DamageModifier.VeryWeak:
                case HitData.DamageModifier.SlightlyWeak:
                    return Grade.Weak;
                default: return Grade.Normal;
            }
        }

        /// <summary>
        /// Reads the victim's modifier with no weak spot and treats vanilla resistances on players
        /// as Normal. Penetration.Display then adjusts it for the hit. A null victim or any
        /// exception gives Normal.
        /// </summary>
        static Grade Of(Character v, HitData.DamageType t, HitData hit = null)
        {
            if (v == null) return Grade.Normal;
            try
            {
                HitData.DamageModifier mod = v.GetDamageModifiers((WeakSpot)null).GetModifier(t);
                if (v.IsPlayer() && VanillaResists.IsResist(mod)) mod = HitData.DamageModifier.Normal;
                return Of(Penetration.Display(hit, t, mod));
            }
            catch { return Grade.Normal; }
        }

        /// <summary>
        /// A number shown within 0.25 seconds after this call counts as a crit for this victim.
        /// </summary>
        public static void Crit(Character victim)
        {
            if (victim != null) crits.GetValue(victim, _ => new float[1])[0] = Time.time;
        }

        /// <summary>
        /// True only when this victim's crit was recorded less than 0.25 seconds ago, so one crit
        /// enlarges every number of the same split hit.
        /// </summary>
        static bool WasCrit(Character v)
        {
            float[] at;
            return v != null && crits.TryGetValue(v, out at) && Time.time - at[0] < 0.25f;
        }

        /// <summary>
        /// Replaces any stored hit that was never shown.
        /// </summary>
        public static void Note(HitData hit, Character victim = null) { shown = hit; shownVictim = victim; }

        // Damage over time ticks: burning, poison and bleeding get their own colour.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class TickTint
        {
            /// <summary>
            /// Clears the previous tick and sets one only for burning, poisoned or bleed-tick hits.
            /// For other hits or a null hit, tick stays null and ShowText uses the stored hit.
            /// </summary>
            static void Prefix(Character __instance, HitData hit)
            {
                tickVictim = __instance;
                tick = null;
                if (hit == null) return;
                if (hit.m_hitType == HitData.HitType.Burning)
                {
                    // Whichever of fire and spirit is larger picks the colour; a tie goes to fire.
                    bool fire = hit.m_damage.m_fire >= hit.m_damage.m_spirit;
                    tick = fire ? Kind.Fire : Kind.Spirit;
                    tickType = fire ? HitData.DamageType.Fire : HitData.DamageType.Spirit;
                    return;
                }
                if (hit.m_hitType == HitData.HitType.Poisoned)
                {
                    tick = Kind.Poison;
                    tickType = HitData.DamageType.Poison;
                    return;
                }
                // Bleed is recognised through Combat.BleedTick, not the hit type. Slash is stored
                // as its type, but ShowText grades bleed as Normal anyway.
                if (Combat.BleedTick)
                {
                    tick = Kind.Bleed;
                    tickType = HitData.DamageType.Slash;
                }
            }

            /// <summary>
            /// Runs whether ApplyDamage returns or throws, so a tick never carries over into a
            /// later number.
            /// </summary>
            static void Finalizer() { tick = null; tickVictim = null; }
        }

        // The floating number shows the damage dealt by the hit instead of the game's own value.
        [HarmonyPatch(typeof(Character), "ApplyDamage")]
        static class ShownIsDealt
        {
            /// <summary>
            /// Finds the first call to the four-argument ShowText. It then looks back up to 12
            /// instructions for a load of hit.m_point followed by a local load. That local, the
            /// damage argument after the position, becomes ldarg_1 plus a GetTotalDamage call. The
            /// labels move to the new instruction so jumps still land there. If ShowText is not
            /// found, at is -1, the loop never runs and only the warning is logged.
            /// </summary>
            static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> source)
            {
                List<CodeInstruction> codes = new List<CodeInstruction>(source);
                MethodInfo show = AccessTools.Method(typeof(DamageText), "ShowText", new Type[] { typeof(HitData.DamageModifier), typeof(Vector3), typeof(float), typeof(bool) });
                FieldInfo point = AccessTools.Field(typeof(HitData), "m_point");
                MethodInfo total = AccessTools.Method(typeof(HitData), "GetTotalDamage");
                int at = codes.FindIndex(c => c.Calls(show));
                for (int i = at - 1; i >= 0 && i >= at - 12; i--)
                {
                    if (codes[i].LoadsField(point) && codes[i + 1].IsLdloc())
                    {
                        CodeInstruction loadHit = new CodeInstruction(OpCodes.Ldarg_1);
                        loadHit.labels.AddRange(codes[i + 1].labels);
                        codes[i + 1] = loadHit;
                        codes.Insert(i + 2, new CodeInstruction(OpCodes.Callvirt, total));
                        return codes;
                    }
                }
                Plugin.Log?.LogWarning("[DamageNumbers] Character.ApplyDamage has changed: the floating number stays the game's own");
                return codes;
            }
        }

        [HarmonyPatch(typeof(DamageText), "AddInworldText")]
        static class Paint
        {
            /// <summary>
            /// Codes from Code lie between Base and Base + Stride * colors.Length - 1, that is 100
            /// to 211. Those are replaced with Normal before the game sees them, and their offset
            /// from Base goes to the postfix in __state. Any other type leaves __state at -1.
            /// </summary>
            static void Prefix(ref DamageText.TextType type, out int __state)
            {
                __state = (int)type - Base;
                if (__state >= 0 && __state < Stride * colors.Length)
                {
                    type = DamageText.TextType.Normal;
                    return;
                }
                __state = -1;
            }

            /// <summary>
            /// Takes the newest entry of m_worldTexts as the text just added. It changes nothing
            /// when the list is empty or the text field is missing.
            /// </summary>
            static void Postfix(DamageText __instance, int __state)
            {
                if (__state < 0) return;
                List<DamageText.WorldTextInstance> texts = __instance.m_worldTexts;
                DamageText.WorldTextInstance last = texts != null && texts.Count > 0 ? texts[texts.Count - 1] : null;
                if (last == null || last.m_textField == null) return;
                // Example: code 126 gives offset 26, so kind is 26 / 16 = 1 (Fire) and low is 10.
                // Crit bit 8 is set and grade is 10 & 7 = 2 (Resist).
                int kind = __state / Stride;
                int low = __state % Stride;
                bool crit = (low & CritBit) != 0;
                Grade grade = (Grade)(low & 7);
                Color color = colors[kind];
                if (kind == 0 && grade == Grade.Weak) color = weakPhys;
                if (kind == 0 && crit) color = critPhys;
                // Example: Resist mixes in 60% grey and lowers alpha to 1 - 0.25 * 0.6 = 0.85;
                // Immune turns fully grey at 0.75 alpha.
                float greyed = fade[Mathf.Clamp((int)grade, 0, fade.Length - 1)];
                if (greyed > 0f)
                {
                    color = Color.Lerp(color, grey, greyed);
                    color.a = Mathf.Lerp(1f, 0.75f, greyed);
                }
                last.m_textField.color = color;
                // Crits grow by 1.3 and elemental weakness by 1.12, so a weak elemental crit is
                // 1.456 times the size. Only crits also stay on screen for at least 2 seconds.
                float scale = (crit ? 1.3f : 1f) * (grade == Grade.Weak && kind != 0 ? 1.12f : 1f);
                if (scale != 1f)
                {
                    last.m_textField.fontSize *= scale;
                    if (crit) last.m_duration = Mathf.Max(last.m_duration, 2f);
                }
            }
        }

        [HarmonyPatch(typeof(DamageText), "ShowText", new Type[] { typeof(HitData.DamageModifier), typeof(Vector3), typeof(float), typeof(bool) })]
        static class DamageText_ShowText
        {
            // Returning true lets the game draw its own number. Returning false means replacements
            // were already drawn through the TextType overload, which this patch does not cover.
            static bool Prefix(DamageText __instance, HitData.DamageModifier type, Vector3 pos, float dmg, bool player)
            {
                LastShown = dmg;
                HitData hit = shown;
                Character victim = shownVictim;
                // Cleared before any early return, so a hit that goes unused cannot colour a later
                // number.
                shown = null;
                shownVictim = null;
                // Numbers for players and non-positive damage keep the game's own look.
                if (player || dmg <= 0f) return true;
                if (tick.HasValue)
                {
                    __instance.ShowText(Code(tick.Value, tick.Value == Kind.Bleed ? Grade.Normal : Of(tickVictim, tickType, null), false), pos, dmg, false);
                    return false;
                }
                if (hit == null) return true;
                // One crit check covers every number of this hit.
                bool crit = WasCrit(victim);
                HitData.DamageTypes damage = hit.m_damage;
                float physical = damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce + damage.m_chop + damage.m_pickaxe;
                List<(float, Kind, HitData.DamageType)> elements = new List<(float, Kind, HitData.DamageType)>();
                if (Plugin.SplitDamageNumbers.Value)
                {
                    Add(elements, damage.m_fire, Kind.Fire, HitData.DamageType.Fire);
                    Add(elements, damage.m_frost, Kind.Frost, HitData.DamageType.Frost);
                    Add(elements, damage.m_lightning, Kind.Lightning, HitData.DamageType.Lightning);
                    Add(elements, damage.m_poison, Kind.Poison, HitData.DamageType.Poison);
                    Add(elements, damage.m_spirit, Kind.Spirit, HitData.DamageType.Spirit);
                }
                // The dominant physical type picks the grade: blunt when it is at least slash and
                // pierce, else slash when at least pierce, else pierce. Without a victim the
                // game's own modifier is used.
                HitData.DamageType physType = damage.m_blunt >= damage.m_slash && damage.m_blunt >= damage.m_pierce ? HitData.DamageType.Blunt : damage.m_slash >= damage.m_pierce ? HitData.DamageType.Slash : HitData.DamageType.Pierce;
                Grade grade = victim != null ? Of(victim, physType, hit) : Of(type);
                // With no element above 0.5, one physical number shows the full dmg value. If
                // splitting is on and physical is 0.5 or less too, the game draws the number
                // unchanged.
                if (elements.Count == 0)
                {
                    if (physical > 0.5f || !Plugin.SplitDamageNumbers.Value) __instance.ShowText(Code(Kind.Phys, grade, crit), pos, dmg, false);
                    else return true;
                    return false;
                }
                // Split numbers show rounded parts of hit.m_damage rather than dmg, stacked 0.32
                // upward. Example: physical 20, fire 10 and frost 5 show 20 at pos, 10 at +0.32
                // and 5 at +0.64; without physical, fire starts at pos.
                if (physical > 0.5f) __instance.ShowText(Code(Kind.Phys, grade, crit), pos, Mathf.Round(physical), false);
                float offset = physical > 0.5f ? 0.32f : 0f;
                foreach ((float, Kind, HitData.DamageType) element in elements)
                {
                    __instance.ShowText(Code(element.Item2, victim != null ? Of(victim, element.Item3, hit) : Grade.Normal, crit), pos + Vector3.up * offset, Mathf.Round(element.Item1), false);
                    offset += 0.32f;
                }
                return false;
            }

            // Only parts above 0.5 get a number.
            static void Add(List<(float, Kind, HitData.DamageType)> to, float v, Kind k, HitData.DamageType t)
            {
                if (v > 0.5f) to.Add((v, k, t));
            }
        }

        /// <summary>
        /// These prefixes store the hit before each damage RPC runs. Only characters pass a victim,
        /// so trees, logs, rocks and destructibles take their grade from the game's modifier.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        static class Character_Damage { static void Prefix(Character __instance, HitData hit) { Note(hit, __instance); } }

        [HarmonyPatch(typeof(TreeBase), "RPC_Damage")]
        static class Tree_Damage { static void Prefix(HitData hit) { Note(hit, null); } }

        [HarmonyPatch(typeof(TreeLog), "RPC_Damage")]
        static class Log_Damage { static void Prefix(HitData hit) { Note(hit, null); } }

        [HarmonyPatch(typeof(MineRock5), "RPC_Damage")]
        static class Rock5_Damage { static void Prefix(HitData hit) { Note(hit, null); } }

        [HarmonyPatch(typeof(MineRock), "RPC_Hit")]
        static class Rock_Damage { static void Prefix(HitData hit) { Note(hit, null); } }

        [HarmonyPatch(typeof(Destructible), "RPC_Damage")]
        static class Destructible_Damage { static void Prefix(HitData hit) { Note(hit, null); } }

        /// <summary>
        /// Clears the stored hit so it cannot colour the number for a building.
        /// </summary>
        [HarmonyPatch(typeof(WearNTear), "ApplyDamage")]
        static class Wear_Damage { static void Prefix() { shown = null; } }

        /// <summary>
        /// Values must stay below CritBit to fit the low three bits of a code; they also index
        /// fade.
        /// </summary>
        enum Grade { Normal = 0, Slight = 1, Resist = 2, VeryResist = 3, Immune = 4, Weak = 5 }

        /// <summary>
        /// Values index colors and pick the Stride block of a code; Paint treats 0 (Phys) as the
        /// kind with weak and crit colours.
        /// </summary>
        public enum Kind { Phys = 0, Fire = 1, Frost = 2, Lightning = 3, Poison = 4, Spirit = 5, Bleed = 6 }
    }
}
