/*
 * Keeps running books of the local player's damage per skill, foe, damage type and source, folded
 * in by a postfix on Character.Damage. The player's own hits go through Blow, and ballista or
 * familiar hits through Owned. Both skip non-positive or non-finite totals and do nothing while
 * PlayReport.Counting is off. A reader calls Since to copy the books into a snapshot and Confirm
 * after using it. Confirm subtracts exactly what was copied, so blows landing in between stay in
 * the total.
 */
using HarmonyLib;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The combat meter: the player's hits, folded as they land. Per skill, per foe (prefab name,
    /// boss flag), per damage type and per source; time by fights: consecutive blows at most five
    /// seconds apart belong to one fight.</summary>
    public static class CombatMeter
    {
        private const float FightGap = 5f; // a longer pause starts a new fight
        private const float MinFight = 2f; // seconds: a fight shorter than this does not crown `peak fight`
        /// <summary>
        /// The check only blocks unseen keys, so the `other` row itself can be the one entry past
        /// the cap.
        /// </summary>
        private const int   MaxFoes  = 48;
        private const int   MaxSrc   = 40;

        /// <summary>
        /// Start time and running damage of the current fight, reset when a gap over FightGap opens
        /// a new one; they feed the peak in Blow.
        /// </summary>
        private static float fightFrom;
        private static float fightDamage;

        /// <summary>
        /// One row of the books: damage, fight seconds and hits. Minus and Copy return new objects
        /// and leave both operands untouched.
        /// </summary>
        public sealed class Slice
        {
            public float Damage;
            public float Seconds;
            public int   Hits;

            public Slice Minus(Slice o)
            {
                return new Slice { Damage = Damage - o.Damage, Seconds = Seconds - o.Seconds, Hits = Hits - o.Hits };
            }

            public Slice Copy()
            {
                return new Slice { Damage = Damage, Seconds = Seconds, Hits = Hits };
            }

            public bool Empty
            {
                // A row driven to negative damage with no hits also reads as empty.
                get { return Hits == 0 && Damage <= 0f; }
            }
        }

        private sealed class Books
        {
            public int    Fights;
            public float  Best;
            public float  AllSec;
            public readonly Dictionary<string, Slice>     Skills = new Dictionary<string, Slice>();
            public readonly Dictionary<string, Slice>     Foes   = new Dictionary<string, Slice>();
            public readonly Dictionary<string, float>     Types  = new Dictionary<string, float>();
            // The same books by who an amount belongs to. A hit can be in both a skill book and a
            // source book: they answer different questions.
            public readonly Dictionary<string, Slice>     Src    = new Dictionary<string, Slice>();
        }

        private static readonly Books   total  = new Books();  // every blow since the mod loaded
        /// <summary>
        /// Since refills this from total; Confirm subtracts it from total and then clears it.
        /// </summary>
        private static readonly Books   flying = new Books();  // a snapshot, dropped from total on Confirm

        /// <summary>Foes struck that are bosses, kept from the hit rather than read fresh at display, so a
        /// boss that has since died still groups as one.</summary>
        public static readonly HashSet<string> Bosses = new HashSet<string>();

        /// <summary>
        /// Starting far in the past makes the first blow's gap exceed FightGap, so it opens the
        /// first fight instead of adding silence.
        /// </summary>
        private static float lastBlow = -999f;
        private static float lastAny = -999f;      // whole play-time, our hits only: the uptime's denominator

        // A trigger tag that rides on the thread while a tagged hit is delivered; read at fold time (AddSrc).
        [System.ThreadStatic] public static string Tag;

        /// <summary>
        /// The first set flag in this fixed order wins, so a hit flagged both Echo and Blast books
        /// as t.echo; no flag gives null and no source row.
        /// </summary>
        private static string TagName(HitTag t)
        {
            if ((t & HitTag.Echo) != 0)       return "t.echo";
            if ((t & HitTag.Spectral) != 0)   return "t.spectral";
            if ((t & HitTag.LivingSteel) != 0) return "t.livingsteel";
            if ((t & HitTag.Phantom) != 0)    return "t.phantom";
            if ((t & HitTag.Aftershock) != 0) return "t.aftershock";
            if ((t & HitTag.Mine) != 0)       return "t.mine";
            if ((t & HitTag.Created) != 0)    return "t.created";
            if ((t & HitTag.Blast) != 0)      return "t.blast";
            return null;
        }

        /// <summary>
        /// Get-or-create: the new row is stored before return, so the caller's changes land in the
        /// book.
        /// </summary>
        private static Slice Of(Dictionary<string, Slice> where, string key)
        {
            Slice s;
            if (!where.TryGetValue(key, out s)) { s = new Slice(); where[key] = s; }
            return s;
        }

        /// <summary>One blow the player landed. Skill None is named `Other`.</summary>
        public static void Blow(Skills.SkillType skill, string foe, bool boss, HitData.DamageTypes damage)
        {
            if (!PlayReport.Counting) return;
            var amount = damage.GetTotalDamage();
            if (amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return;
            var skillName = Name(skill);
            if (string.IsNullOrEmpty(foe)) foe = "unknown";
            // The foe books are capped: past the cap, new foes fold into `other`.
            if (!total.Foes.ContainsKey(foe) && total.Foes.Count >= MaxFoes) foe = "other";
            else if (boss) Bosses.Add(foe);

            // Time: a gap at or under the fight gap is still the same fight's silence.
            var now = Time.time;
            // Inside a fight the gap is added to this skill's and foe's seconds; the opening blow
            // adds none. Blows at 10, 12 and 20 s: 12 adds 2 s, and 20 (gap 8) starts a new fight.
            var gap = now - lastBlow;
            if (gap > FightGap)
            {
                total.Fights++;
                fightFrom = now;
                fightDamage = 0f;
            }
            else
            {
                Of(total.Skills, skillName).Seconds += gap;
                Of(total.Foes, foe).Seconds += gap;
            }
            lastBlow = now;

            var s = Of(total.Skills, skillName);
            s.Damage += amount;
            s.Hits++;
            var f = Of(total.Foes, foe);
            f.Damage += amount;
            f.Hits++;
            // Only positive parts are booked, so a pure fire hit adds only a `fire` entry.
            Type("blunt", damage.m_blunt);   Type("slash", damage.m_slash);
            Type("pierce", damage.m_pierce); Type("chop", damage.m_chop);
            Type("pickaxe", damage.m_pickaxe);
            Type("physical", damage.m_damage); Type("fire", damage.m_fire);
            Type("frost", damage.m_frost);   Type("lightning", damage.m_lightning);
            Type("poison", damage.m_poison); Type("spirit", damage.m_spirit);
            fightDamage += amount;
            Clock(now);
            var src = Tag ?? TagName(HitContext.Current); // the thread's tag wins, then the HitContext tag
            if (src != null) AddSrc(src, amount);

            // Peak: the running fight's damage per second once it is long enough.
            var length = now - fightFrom;
            // Fight starting at 100 s with 200 damage by 104 s reads 50 per second; a reading at
            // 101 s (under 2 s) is skipped. Best keeps the maximum until Confirm.
            if (length >= MinFight)
                total.Best = Mathf.Max(total.Best, fightDamage / length);
        }

        /// <summary>The uptime's clock: play-time while I act (our hits only). A pause longer than the
        /// fight gap does not count.</summary>
        private static void Clock(float now)
        {
            // Blows at 0 and 3 s add 3 s; a next blow at 20 s adds nothing. Owned also ticks this
            // clock, so familiar hits extend uptime without touching fight time.
            var gap = now - lastAny;
            if (gap <= FightGap) total.AllSec += gap;
            lastAny = now;
        }

        private static void AddSrc(string key, float amount)
        {
            // The source books are capped too: past the cap, new keys fold into `other`.
            if (!total.Src.ContainsKey(key) && total.Src.Count >= MaxSrc) key = "other";
            // Source rows record damage and hits but no seconds.
            var s = Of(total.Src, key);
            s.Damage += amount;
            s.Hits++;
        }

        /// <summary>A hit credited to the player by its owner key (a familiar, the ballista). Same
        /// filter as `Blow`.</summary>
        public static void Owned(string key, HitData.DamageTypes damage)
        {
            if (!PlayReport.Counting) return;
            var amount = damage.GetTotalDamage();
            if (amount <= 0f || float.IsNaN(amount) || float.IsInfinity(amount)) return;
            AddSrc(key, amount);
            Clock(Time.time);
        }

        private static void Type(string kind, float amount)
        {
            // Missing keys leave v at 0, so the first amount starts the total.
            if (amount <= 0f) return;
            float v;
            total.Types.TryGetValue(kind, out v);
            total.Types[kind] = v + amount;
        }

        public static bool Since(out Dictionary<string, Slice> skills, out Dictionary<string, Slice> foes,
            out Dictionary<string, float> types, out int fights, out float peak)
        {
            Dictionary<string, Slice> src;
            float allSec;
            // The short form drops the source rows and uptime seconds.
            return Since(out skills, out foes, out types, out fights, out peak, out src, out allSec);
        }

        /// <summary>Snapshot the whole books for one request. The caller `Confirm`s only when it uses
        /// the snapshot, so an unused one keeps its numbers for the next attempt.</summary>
        public static bool Since(out Dictionary<string, Slice> skills, out Dictionary<string, Slice> foes,
            out Dictionary<string, float> types, out int fights, out float peak,
            out Dictionary<string, Slice> src, out float allSec)
        {
            // Rows are copied, so blows after this call change only total. A second call without
            // Confirm overwrites the earlier snapshot. Returns false when no skill, foe or source
            // rows exist.
            flying.Skills.Clear(); flying.Foes.Clear(); flying.Types.Clear(); flying.Src.Clear();
            foreach (var kv in total.Skills) flying.Skills[kv.Key] = kv.Value.Copy();
            foreach (var kv in total.Src)    flying.Src[kv.Key] = kv.Value.Copy();
            foreach (var kv in total.Foes)   flying.Foes[kv.Key] = kv.Value.Copy();
            foreach (var kv in total.Types)  flying.Types[kv.Key] = kv.Value;
            flying.Fights = total.Fights; flying.Best = total.Best; flying.AllSec = total.AllSec;
            src = flying.Src; allSec = total.AllSec;
            skills = flying.Skills; foes = flying.Foes; types = flying.Types;
            fights = total.Fights; peak = total.Best;
            return skills.Count > 0 || foes.Count > 0 || src.Count > 0;
        }

        /// <summary>Drop the snapshot's books from the running total: the seconds, damage and hits it measured. A row gone whole is removed.</summary>
        public static void Confirm()
        {
            // Type totals left at 0.01 or less are removed. Fights are subtracted and clamped at
            // 0. Best is reset instead, since a maximum cannot be split. Bosses empty only when
            // the foe book does.
            Drop(total.Skills, flying.Skills);
            Drop(total.Foes, flying.Foes);
            Drop(total.Src, flying.Src);
            foreach (var kv in flying.Types)
            {
                float v;
                if (total.Types.TryGetValue(kv.Key, out v))
                {
                    var left = v - kv.Value;
                    if (left > 0.01f) total.Types[kv.Key] = left; else total.Types.Remove(kv.Key);
                }
            }
            total.AllSec = Mathf.Max(0f, total.AllSec - flying.AllSec);
            total.Fights -= flying.Fights;
            if (total.Fights < 0) total.Fights = 0;
            total.Best = 0f; // max, not sum
            flying.Skills.Clear(); flying.Foes.Clear(); flying.Types.Clear(); flying.Src.Clear();
            flying.Fights = 0; flying.Best = 0f; flying.AllSec = 0f;
            if (total.Foes.Count == 0) Bosses.Clear();
        }

        /// <summary>
        /// Keys missing from the total are skipped. A row goes when hits reach 0 and damage is at
        /// most 0.01: 5 hits copied of 7 leaves a 2-hit row.
        /// </summary>
        private static void Drop(Dictionary<string, Slice> from, Dictionary<string, Slice> gone)
        {
            foreach (var kv in gone)
            {
                Slice s;
                if (!from.TryGetValue(kv.Key, out s)) continue;
                s.Damage -= kv.Value.Damage;
                s.Seconds -= kv.Value.Seconds;
                s.Hits -= kv.Value.Hits;
                if (s.Hits <= 0 && s.Damage <= 0.01f) from.Remove(kv.Key);
            }
        }

        /// <summary>The name for the skill a hit carries, computed once per skill rather than per hit.</summary>
        private static readonly Dictionary<Skills.SkillType, string> names =
            new Dictionary<Skills.SkillType, string>();

        /// <summary>
        /// Skill None books as `Other`; other skills use their enum name.
        /// </summary>
        public static string Name(Skills.SkillType skill)
        {
            string name;
            if (names.TryGetValue(skill, out name)) return name;
            name = skill == Skills.SkillType.None ? "Other" : skill.ToString();
            names[skill] = name;
            return name;
        }

        // The owner key of a hit someone else dealt on my behalf: my ballista or one of my familiars.
        private static string OwnedKey(HitData hit, Character by, Player local)
        {
            // The ballista is checked first. Familiars get a per-prefab key such as `minion.` plus
            // the name, so each kind has its own row; any other hit gives null.
            if (Ballista.BuilderOf(hit) == local) return "ballista";
            if (by == null || !CreatureTags.Minion(by) || CreatureBonuses.Of(by).Keeper != local) return null;
            return "minion." + Utils.GetPrefabName(by.gameObject);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Character_Damage_Meter
        {
            private static void Postfix(Character __instance, HitData hit)
            {
                var p = Player.m_localPlayer;
                // Hits on the player, on other players or on tamed creatures are never booked.
                if (p == null || __instance == null || hit == null || __instance == p) return;
                if (__instance.IsPlayer() || __instance.IsTamed()) return;

                var att = hit.GetAttacker();
                if (att != p)
                {
                    // Someone else's hit: only my familiars' and my ballista's credits count.
                    if (!PlayReport.Counting) return;
                    var credited = OwnedKey(hit, att, p);
                    if (credited == null) return;
                    // Armour is applied to a clone, so the ref call leaves the hit's own damage as
                    // it was.
                    var owned = hit.m_damage.Clone();
                    CreatureArmour.Through(__instance, ref owned);
                    CombatMeter.Owned(credited, owned);
                    return;
                }

                // The damage the foe takes, by type.
                var taken = hit.m_damage.Clone();
                // The player's own hits pass Soulrotten.Strip and then the armour, in that order;
                // familiar and ballista hits only get the armour.
                Soulrotten.Strip(p, ref taken);

                CreatureArmour.Through(__instance, ref taken);
                // Foes are keyed by prefab name, so every instance of a kind shares one row, with
                // the boss flag taken from the target now.
                CombatMeter.Blow(hit.m_skill, Utils.GetPrefabName(__instance.gameObject), __instance.IsBoss(), taken);
            }
        }
    }
}
