using HarmonyLib;
using UnityEngine;

namespace PassiveTree;

/// <summary>
///     What the player is damaging with, kept as it happens. Every blow lands in
///     the books by the skill behind it, the foe it landed on, the damage types
///     and, for hits no skill names, the source that dealt them; fights are
///     counted and timed so the run report can show damage per second. This
///     meter prints nothing itself.
/// </summary>
public static class CombatMeter
{
    private sealed class Books
    {
        public readonly System.Collections.Generic.Dictionary<string, Slice> Foes = new();
        public readonly System.Collections.Generic.Dictionary<string, Slice> Skills = new();
        public readonly System.Collections.Generic.Dictionary<string, float> Types = new System.Collections.Generic.Dictionary<string, float>();

        /// <summary>
        ///     Damage by source: tagged hits, the ballista and the player's minions.
        /// </summary>
        public readonly System.Collections.Generic.Dictionary<string, Slice> Src = new();
        public int Fights;
        public float Best; // the most damage in any fight so far, per second
        public float AllSec; // the total seconds any fight has lasted, cut off where the gap rule does
    }
    public sealed class Slice
    {
        public float Damage;
        public float Seconds;
        public int Hits;

        public Slice Copy()
        {
            return new Slice { Damage = Damage, Seconds = Seconds, Hits = Hits };
        }

        public bool Empty => Hits == 0 && Damage <= 0f;

        public Slice Minus(Slice o)
        {
            return new Slice { Damage = Damage - o.Damage, Seconds = Seconds - o.Seconds, Hits = Hits - o.Hits };
        }
    }

    // a break between blows any longer than this starts the fight again
    private const float FightGap = 5f;

    // a fight shorter than this is not a reading: a single hit can never post a record
    private const float MinFight = 2f;
    private const int MaxFoes = 48;
    private static float fightFrom;
    private static float fightDamage;
    private const int MaxSrc = 40;
    // the source key of the hit being dealt, where the caller names one
    [System.ThreadStatic] public static string Tag;

    /// <summary>The source key for a hit's tags, or null when none of them names one.</summary>
    private static string TagName(HitTag t)
    {
        return (t & HitTag.Echo) != 0 ? "t.echo"
             : (t & HitTag.Spectral) != 0 ? "t.spectral"
             : (t & HitTag.LivingSteel) != 0 ? "t.livingsteel"
             : (t & HitTag.Phantom) != 0 ? "t.phantom"
             : (t & HitTag.Aftershock) != 0 ? "t.aftershock"
             : (t & HitTag.Mine) != 0 ? "t.mine"
             : (t & HitTag.Created) != 0 ? "t.created"
             : (t & HitTag.Blast) != 0 ? "t.blast"
             : null;
    }

    private static Slice Of(System.Collections.Generic.Dictionary<string, Slice> where, string key)
    {
        if (!where.TryGetValue(key, out var s)) { s = new Slice(); where[key] = s; }
        return s;
    }

    [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
    private static class Character_Damage_Meter
    {
        private static void Postfix(Character __instance, HitData hit)
        {
            var local = Player.m_localPlayer;
            // Hits on the local player, and any call with a null piece, are ignored.
            if (local == null || __instance == null || hit == null || __instance == local) return;
            // a hit on a player or a tamed creature is not this meter's reading
            if (__instance.IsPlayer() || __instance.IsTamed()) return;

            var attacker = hit.GetAttacker();
            if (attacker != local)
            {
                // a blow the player did not swing counts only when it is the
                // player's own ballista or minion
                if (!PlayReport.Counting) return;
                // The owner key is asked for only while counting, and a hit from no owned source
                // is dropped.
                var owner = OwnedKey(hit, attacker, local);
                if (owner == null) return;
                var owed = hit.m_damage.Clone();
                // Armour is worked on a clone so the hit's own damage is left as it is.
                CreatureArmour.Through(__instance, ref owed);
                Owned(owner, owed);
                return;
            }

            // the damage the foe takes after its armour
            var dealt = hit.m_damage.Clone();
            CreatureArmour.Through(__instance, ref dealt);
            Blow(hit.m_skill, Utils.GetPrefabName(__instance.gameObject), __instance.IsBoss(), dealt);
        }
    }

    /// <summary>One blow of the player's: the skill behind it, the foe's prefab, whether
    /// the foe is a boss, and the damage it dealt.</summary>
    public static void Blow(Skills.SkillType skill, string foe, bool boss, HitData.DamageTypes damage)
    {
        if (!PlayReport.Counting) return;
        var total = damage.GetTotalDamage();
        if (total <= 0 || float.IsNaN(total) || float.IsInfinity(total)) return;

        var skillKey = Name(skill);
        if (string.IsNullOrEmpty(foe)) foe = "unknown";
        // Once 48 foes are on the books, any new foe is kept under "other" and is not added to the
        // bosses.
        if (!Total.Foes.ContainsKey(foe) && Total.Foes.Count >= MaxFoes) foe = "other";
        else if (boss) Bosses.Add(foe);

        var now = Time.time;
        var gap = now - lastBlow;
        // A gap of more than 5 seconds since the player's last blow starts a new fight; a shorter
        // gap adds to the seconds of this blow's skill and foe.
        if (gap > FightGap) { Total.Fights++; fightFrom = now; fightDamage = 0f; }
        else { Of(Total.Skills, skillKey).Seconds += gap; Of(Total.Foes, foe).Seconds += gap; }
        lastBlow = now;

        var s = Of(Total.Skills, skillKey); s.Damage += total; s.Hits++;
        var f = Of(Total.Foes, foe); f.Damage += total; f.Hits++;
        Type("blunt", damage.m_blunt);
        Type("slash", damage.m_slash);
        Type("pierce", damage.m_pierce);
        Type("chop", damage.m_chop);
        Type("pickaxe", damage.m_pickaxe);
        Type("physical", damage.m_damage);
        Type("fire", damage.m_fire);
        Type("frost", damage.m_frost);
        Type("lightning", damage.m_lightning);
        Type("poison", damage.m_poison);
        Type("spirit", damage.m_spirit);

        fightDamage += total;
        Clock(now);
        // A key set by the caller wins over a key taken from the hit's tags.
        var tag = Tag ?? TagName(HitContext.Current);
        if (tag != null) AddSrc(tag, total);
        var length = now - fightFrom;
        // Example: 300 damage over a 2.5 second fight posts 120 per second. A fight under 2
        // seconds never posts a record.
        if (length >= MinFight) Total.Best = Mathf.Max(Total.Best, fightDamage / length);
    }

    // the run's own clock, blow by blow from any source: a gap longer than a
    // fight's break is not counted, so total DPS is taken over time spent fighting
    private static void Clock(float now)
    {
        float gap = now - lastAny;
        // Example: blows at 10s and 13s add 3 seconds, while a next blow at 20s adds nothing and
        // only moves the clock.
        if (gap <= FightGap) Total.AllSec += gap;
        lastAny = now;
    }

    private static void AddSrc(string key, float amount)
    {
        // At 40 sources, each new key falls back to "other".
        if (!Total.Src.ContainsKey(key) && Total.Src.Count >= MaxSrc) key = "other";
        var s = Of(Total.Src, key);
        s.Damage += amount;
        s.Hits++;
    }

    /// <summary>Damage from something the player owns rather than swings, under the
    /// key that names it.</summary>
    public static void Owned(string key, HitData.DamageTypes damage)
    {
        if (!PlayReport.Counting) return;
        var total = damage.GetTotalDamage();
        if (total <= 0 || float.IsNaN(total) || float.IsInfinity(total)) return;
        AddSrc(key, total);
        Clock(Time.time);
    }

    private static void Type(string kind, float amount)
    {
        if (amount <= 0) return;
        Total.Types.TryGetValue(kind, out var have);
        Total.Types[kind] = have + amount;
    }

    private static readonly Books Total = new Books();

    // the copy handed out by the last ask, taken off the books on Confirm
    private static readonly Books Flying = new Books();

    /// <summary>The bosses the player has landed damage on.</summary>
    public static readonly System.Collections.Generic.HashSet<string> Bosses = new System.Collections.Generic.HashSet<string>();

    private static float lastBlow = -999f;
    private static float lastAny = -999f;
    private static readonly System.Collections.Generic.Dictionary<Skills.SkillType, string> names = new System.Collections.Generic.Dictionary<Skills.SkillType, string>();

    /// <summary>A copy of what is in the books: damage by skill, by foe and by type,
    /// the number of fights and the best damage per second. Returns whether anything
    /// was dealt.</summary>
    public static bool Since(out System.Collections.Generic.Dictionary<string, Slice> skills,
        out System.Collections.Generic.Dictionary<string, Slice> foes,
        out System.Collections.Generic.Dictionary<string, float> types, out int fights, out float peak)
    {
        return Since(out skills, out foes, out types, out fights, out peak, out _, out _);
    }

    /// <summary>As the shorter overload, and also the damage by source and the seconds
    /// spent fighting.</summary>
    public static bool Since(out System.Collections.Generic.Dictionary<string, Slice> skills,
        out System.Collections.Generic.Dictionary<string, Slice> foes,
        out System.Collections.Generic.Dictionary<string, float> types, out int fights, out float peak,
        out System.Collections.Generic.Dictionary<string, Slice> src, out float allSec)
    {
        // The copy is rebuilt on every ask, so only the latest ask is taken off the books on
        // Confirm.
        Flying.Skills.Clear();
        Flying.Foes.Clear();
        Flying.Types.Clear();
        Flying.Src.Clear();
        foreach (var w in Total.Skills) Flying.Skills[w.Key] = w.Value.Copy();
        foreach (var w in Total.Src) Flying.Src[w.Key] = w.Value.Copy();
        foreach (var w in Total.Foes) Flying.Foes[w.Key] = w.Value.Copy();
        foreach (var w in Total.Types) Flying.Types[w.Key] = w.Value;
        Flying.Fights = Total.Fights;
        Flying.Best = Total.Best;
        Flying.AllSec = Total.AllSec;
        src = Flying.Src;
        allSec = Total.AllSec;
        skills = Flying.Skills;
        foes = Flying.Foes;
        types = Flying.Types;
        fights = Total.Fights;
        peak = Total.Best;
        // A run with only type damage and no skill, foe or source reads as empty.
        return skills.Count > 0 || foes.Count > 0 || src.Count > 0;
    }

    /// <summary>The copy handed out by the last ask has been reported: it is taken off
    /// the books, while blows that landed after the ask stay.</summary>
    public static void Confirm()
    {
        Drop(Total.Skills, Flying.Skills);
        Drop(Total.Foes, Flying.Foes);
        Drop(Total.Src, Flying.Src);
        foreach (var w in Flying.Types)
            if (Total.Types.TryGetValue(w.Key, out var have))
            {
                // A remainder of 0.01 or less is taken as float drift, and the entry is removed.
                var left = have - w.Value;
                if (left > 0.01f) Total.Types[w.Key] = left;
                else Total.Types.Remove(w.Key);
            }
        // Blows that land between the ask and Confirm stay on the books, so only the copied
        // amounts are taken off, clamped at zero.
        Total.AllSec = Mathf.Max(0f, Total.AllSec - Flying.AllSec);
        Total.Fights -= Flying.Fights;
        if (Total.Fights < 0) Total.Fights = 0;
        // the best belongs to the fights just reported
        Total.Best = 0f;
        Flying.Skills.Clear();
        Flying.Foes.Clear();
        Flying.Types.Clear();
        Flying.Src.Clear();
        Flying.Fights = 0;
        Flying.Best = 0f;
        Flying.AllSec = 0f;
        // Bosses are cleared only when no foe damage is left, because a pending foe may still be
        // one.
        if (Total.Foes.Count == 0) Bosses.Clear();
    }

    private static void Drop(System.Collections.Generic.Dictionary<string, Slice> from, System.Collections.Generic.Dictionary<string, Slice> gone)
    {
        foreach (var w in gone)
            if (from.TryGetValue(w.Key, out var s))
            {
                s.Damage -= w.Value.Damage;
                s.Seconds -= w.Value.Seconds;
                s.Hits -= w.Value.Hits;
                // A slice is removed once its hits are spent and its damage is within drift of
                // zero.
                if (s.Hits <= 0 && s.Damage <= 0.01f) from.Remove(w.Key);
            }
    }

    /// <summary>The skill's name as the books' key, remembered, because this is asked on
    /// every blow.</summary>
    /// <remarks>
    ///     <see cref="Skills.SkillType.None" /> is the skill of every hit that is not a
    ///     weapon blow; it is kept as "Other".
    /// </remarks>
    public static string Name(Skills.SkillType skill)
    {
        if (names.TryGetValue(skill, out var n)) return n;
        n = skill == Skills.SkillType.None ? "Other" : skill.ToString();
        names[skill] = n;
        return n;
    }

    /// <summary>
    /// The source key for a hit the player did not swing but owns: the player's ballista
    /// or one of the player's minions; null for anything else.
    /// </summary>
    private static string OwnedKey(HitData hit, Character by, Player local)
    {
        if (Ballista.BuilderOf(hit) == local) return "ballista";
        // A minion counts only when its keeper is the local player.
        if (by == null || !CreatureTags.Minion(by) || CreatureBonuses.Of(by).Keeper != local) return null;
        return "minion." + Utils.GetPrefabName(by.gameObject);
    }
}
