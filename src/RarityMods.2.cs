using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static class RarityMods
    {
        // What an enemy's rarity is made of, carried across save and sync.
        public const string Key   = "pt.crmod";
        public const string KeyHigh = "pt.crmod2";
        [Flags]
        public enum Mod : long
        {
            None         = 0,
            // Keep these numeric values: they are stored in ZDOs as two 32-bit ints.
            Swift        = 1L << 0,
            Furious      = 1L << 1,
            Armored      = 1L << 2,
            Warded       = 1L << 3,
            Hardy        = 1L << 4,
            Burning      = 1L << 5,
            Chilling     = 1L << 6,
            Shocking     = 1L << 7,
            Venomous     = 1L << 8,
            Greedy       = 1L << 9,
            Keen         = 1L << 10,
            Steadfast    = 1L << 11,
            Piercing     = 1L << 12,
            Unbreakable  = 1L << 13,
            Headsman     = 1L << 14,
            Blast        = 1L << 15,
            Rotten       = 1L << 16,
            Reeking      = 1L << 17,
            Blink        = 1L << 18,
            Mirror       = 1L << 19,
            Runecarver   = 1L << 20,
            Bound        = 1L << 21,
            Heir         = 1L << 22,
            Leader       = 1L << 23,
            Splitting    = 1L << 24,
            Charger      = 1L << 25,
            /// <summary>
            /// The values jump from bit 25 to bit 32, so every mod from here on lives in the high
            /// stored int.
            /// </summary>
            Volley       = 1L << 32,
            Ricochet     = 1L << 33,
            Detonating   = 1L << 34,
            Totemic      = 1L << 35,
            Unseen       = 1L << 36,
            Backstabber  = 1L << 37,
            Critical     = 1L << 38,
            Curser       = 1L << 39,
            Leaper       = 1L << 40,
            Magmatic     = 1L << 41,
            Quickened    = 1L << 42,
            Deathward    = 1L << 43,
            Warcaller    = 1L << 44,
            Windcaller   = 1L << 45,
            Bloodcaller  = 1L << 46,
            Stonecaller  = 1L << 47,
            SoulEater    = 1L << 48,
            Sunderer     = 1L << 49,
            Rootcaller   = 1L << 50,
            Glutton      = 1L << 51,
        }

        public enum ModGroup
        {
            Common = 0,
            Shell  = 1,
            Aura   = 2,
            Summon = 3,
        }

        // Removed modifiers keep their stored bit values but are never rolled,
        // granted, displayed, renamed, unlocked, or filtered.  `Mod.None` is
        // simply the value the removed features can no longer produce.
        private const Mod Retired = Mod.None;
        private const Mod Elements = Mod.Burning | Mod.Chilling | Mod.Shocking | Mod.Venomous;
        public const Mod Shots = Mod.Volley | Mod.Ricochet | Mod.Detonating;
        // One element colours a hit, so two of them offer nothing.
        private static readonly Mod[] OneOf = { Mod.Burning | Mod.Chilling | Mod.Shocking | Mod.Venomous };

        private sealed class Face
        {
            public Mod Bit;
            public string Id;
            public string Title;
            public string About;
            public ModGroup Group;
            public string Spare;
            public string Shown { get { return L.Id("mod." + Id, Title); } }
            public string Hint { get { return Wiki.Live(L.Id("mod." + Id + ".about", About)); } }
        }

        private static readonly List<Face> faces = new List<Face>
        {
            new Face { Bit = Mod.Swift,       Id = "swift",       Title = "Swift",       About = "Moves half again as fast." },
            new Face { Bit = Mod.Furious,     Id = "furious",     Title = "Furious",     About = "Strikes a third more often." },
            new Face { Bit = Mod.Armored,     Id = "armored",     Title = "Armored",     About = "Takes a third less physical damage, and moves slower for it." },
            new Face { Bit = Mod.Warded,      Group = ModGroup.Shell,  Id = "warded",      Title = "Warded",      About = "Carries a rune ward over its health." },
            new Face { Bit = Mod.Hardy,       Id = "hardy",       Title = "Hardy",       About = "Knits itself back together while nobody strikes it." },
            new Face { Bit = Mod.Burning,     Id = "burning",     Title = "Burning",     About = "Part of its blow is fire, and fire hurts it half as much." },
            new Face { Bit = Mod.Chilling,    Id = "chilling",    Title = "Chilling",    About = "Part of its blow is frost, and frost hurts it half as much." },
            new Face { Bit = Mod.Shocking,    Id = "shocking",    Title = "Shocking",    About = "Part of its blow is lightning, and lightning hurts it half as much." },
            new Face { Bit = Mod.Venomous,    Id = "venomous",    Title = "Venomous",    About = "Part of its blow is poison, and poison hurts it half as much." },
            new Face { Bit = Mod.Greedy,      Id = "greedy",      Title = "Vampire",     About = "Drinks a fifth of the harm it deals, whatever the kind of damage." },
            new Face { Bit = Mod.Keen,        Id = "keen",        Title = "Keen",        About = "Sees twice as far and calls its neighbours." },
            new Face { Bit = Mod.Steadfast,   Id = "steadfast",   Title = "Steadfast",   About = "Staggers three times slower." },
            new Face { Bit = Mod.Piercing,    Id = "piercing",    Title = "Piercing",    About = "Ignores half of armour and resistance." },
            new Face { Bit = Mod.Unbreakable, Id = "unbreakable", Title = "Unbreakable", About = "No single blow takes more than a fifth of its maximum health." },
            new Face { Bit = Mod.Headsman,    Id = "headsman",    Title = "Headsman",    About = "Strikes the badly wounded far harder." },
            new Face { Bit = Mod.Blast,       Group = ModGroup.Summon,  Id = "blast",       Title = "Blast",       About = "Bursts where it fell. The ground shows where." },
            new Face { Bit = Mod.Rotten,      Group = ModGroup.Summon,  Id = "rotten",      Title = "Rotten",      About = "Leaves a poison pool behind it." },
            new Face { Bit = Mod.Reeking,     Group = ModGroup.Aura,  Id = "reeking",     Title = "Reeking",     About = "Carries a cloud of poison with it." },
            new Face { Bit = Mod.Blink,       Id = "blink",       Title = "Blink",       About = "Gathers itself for half a breath, then steps behind you." },
            new Face { Bit = Mod.Mirror,      Group = ModGroup.Shell,  Id = "mirror",      Title = "Mirror",      About = "During its rune barrier, reflects {mirror.share} of ranged hit damage without preventing the hit." },
            new Face { Bit = Mod.Runecarver,  Group = ModGroup.Summon,  Id = "runecarver",  Title = "Runecarver",  About = "Carves a rune under your feet. Step off it." },
            new Face { Bit = Mod.Bound,       Group = ModGroup.Aura,  Id = "bound",       Title = "Bound",       About = "Shares its wounds with a neighbour through a rune thread." },
            new Face { Bit = Mod.Heir,        Group = ModGroup.Aura,  Id = "heir",        Title = "Heir",        About = "Its rune outlives it and passes to a neighbour." },
            new Face { Bit = Mod.Leader,      Group = ModGroup.Summon,  Id = "leader",      Title = "Leader",      About = "Keeps lesser minions of its land around it. They are faster near it, lost without it, and worth nothing." },
            new Face { Bit = Mod.Splitting,   Group = ModGroup.Summon,  Id = "splitting",   Title = "Splitting",   About = "Falls apart into two lesser halves." },
            new Face { Bit = Mod.Charger,     Id = "charger",     Title = "Charger",     About = "Rushes at you twice as fast until it swings.", Spare = "swift" },
            new Face { Bit = Mod.Volley,      Id = "volley",      Title = "Volley",      About = "Looses extra shots in a fan.", Spare = "piercing" },
            new Face { Bit = Mod.Ricochet,    Id = "ricochet",    Title = "Ricochet",    About = "Its shots jump from whatever they strike to the next target.", Spare = "piercing" },
            new Face { Bit = Mod.Detonating,  Group = ModGroup.Summon,  Id = "detonating",  Title = "Detonating",  About = "Its shots burst against any surface.", Spare = "blast" },
            new Face { Bit = Mod.Totemic,     Group = ModGroup.Shell,  Id = "totemic",     Title = "Totemic",     About = "Raises four distant totems. Its blue shell holds until all four are broken.", Spare = "warded" },
            new Face { Bit = Mod.Unseen,      Group = ModGroup.Shell,  Id = "unseen",      Title = "Unseen",      About = "Fades to a faint silhouette, again and again.", Spare = "blink" },
            new Face { Bit = Mod.Backstabber, Id = "backstabber", Title = "Backstabber", About = "Strikes twice as hard from behind.", Spare = "blink" },
            new Face { Bit = Mod.Critical,    Id = "critical",    Title = "Critical",    About = "Often lands critical blows, and they cut deep.", Spare = "furious" },
            new Face { Bit = Mod.Curser,      Group = ModGroup.Aura,  Id = "curser",      Title = "Curser",      About = "Lays random curses on every foe around it. Its element bends the curses.", Spare = "runecarver" },
            new Face { Bit = Mod.Leaper,      Id = "leaper",      Title = "Leaper",      About = "Leaps high and lands on you. The ground shows where.", Spare = "charger" },
            new Face { Bit = Mod.Magmatic,    Group = ModGroup.Shell,  Id = "magmatic",    Title = "Magmatic",    About = "A magma shell swallows most damage, swells, then bursts it back around itself.", Spare = "burning" },
            new Face { Bit = Mod.Quickened,   Id = "quickened",   Title = "Quickened",   About = "All its attacks, effects and modifiers come back sooner.", Spare = "furious" },
            new Face { Bit = Mod.Deathward,   Group = ModGroup.Aura,  Id = "deathward",   Title = "Deathward",   About = "Links up to {deathward.links} creatures near it, and new ones in place of the lost only {deathward.relink} s after it last linked. While it lives, they cannot fall more than 15% of health below the healthiest of them.", Spare = "bound" },
            new Face { Bit = Mod.Warcaller,   Group = ModGroup.Aura,  Id = "warcaller",   Title = "Warcaller",   About = "Its aura makes it and its allies strike harder.", Spare = "leader" },
            new Face { Bit = Mod.Windcaller,  Group = ModGroup.Aura,  Id = "windcaller",  Title = "Windcaller",  About = "Its aura makes it and its allies move and strike faster.", Spare = "leader" },
            new Face { Bit = Mod.Bloodcaller, Group = ModGroup.Aura,  Id = "bloodcaller", Title = "Bloodcaller", About = "Its aura gives it and its allies critical blows.", Spare = "leader" },
            new Face { Bit = Mod.Stonecaller, Group = ModGroup.Aura,  Id = "stonecaller", Title = "Stonecaller", About = "Its aura makes it and its allies take less damage.", Spare = "leader" },
            new Face { Bit = Mod.SoulEater,   Group = ModGroup.Aura,  Id = "souleater",   Title = "Soul Eater",  About = "Devours the creatures that die near it, growing stronger with each one.", Spare = "greedy" },
            new Face { Bit = Mod.Sunderer,    Id = "sunderer",    Title = "Sunderer",    About = "Its blows crush your armour. Keep out of its reach and the armour recovers.", Spare = "piercing" },
            new Face { Bit = Mod.Rootcaller,  Group = ModGroup.Summon,  Id = "rootcaller",  Title = "Rootcaller",  About = "Roots stand around it and burst up under its foes. The ground warns you first. They are worth nothing.", Spare = "runecarver" },
            new Face { Bit = Mod.Glutton,     Id = "glutton",     Title = "Glutton",     About = "Its blows take a meal you have eaten, and the meal's strength goes with it. A block or a dodge keeps it.", Spare = "greedy" },
        };
        // Friendly names travel in ZDOs, so they must not follow each client's
        // language. These ids are fixed even when the menu text is translated.
        private static Face OfBit(Mod x)
        {
            // Only an exact single bit finds a face. A combined mask returns null.
            for (int i = 0; i < faces.Count; i++) if (faces[i].Bit == x) return faces[i];
            return null;
        }
        // Non-localized net/log identity.  Null for a bit with no face.
        public static string IdOf(Mod x) { var f = OfBit(x); return f != null ? f.Id : null; }
        // Used by power levelling: a group already on a creature is not replaced,
        // and a second one is never added.
        public static ModGroup GroupOf(Mod x) { var f = OfBit(x); return f != null ? f.Group : ModGroup.Common; }
        private static float SwiftSpeed0 { get { return ModifierTuning.SwiftSpeed.Value; } }
        private static float FuriousSpeed0 { get { return ModifierTuning.FuriousSpeed.Value; } }
        private static float ArmoredTaken0 { get { return ModifierTuning.ArmoredTaken.Value; } }
        private static float ArmoredSlow0 { get { return ModifierTuning.ArmoredSlow.Value; } }
        private static float WardedShare0 { get { return ModifierTuning.WardedShare.Value; } }
        private static float HardyPerSecond0 { get { return ModifierTuning.HardyPerSecond.Value; } }
        private static float ElementShare0 { get { return ModifierTuning.ElementShare.Value; } }
        private static float ElementGuard0 { get { return ModifierTuning.ElementGuard.Value; } }
        private static float GreedyLeech0 { get { return ModifierTuning.GreedyLeech.Value; } }
        private static float KeenSight0 { get { return ModifierTuning.KeenSight.Value; } }
        private static float SteadfastStagger0 { get { return ModifierTuning.SteadfastStagger.Value; } }
        private static float PiercingArmor0 { get { return ModifierTuning.PiercingArmor.Value; } }
        private static float PiercingResist0 { get { return ModifierTuning.PiercingResist.Value; } }
        private static float UnbreakableCap0 { get { return ModifierTuning.UnbreakableCap.Value; } }
        // Every mod's strength scales along one line, the configured mod strength.
        private static float Pull { get { return CreatureRarity.ModStrength == null ? 1f : CreatureRarity.ModStrength.Value; } }
        /// <summary>
        /// The result is one plus the bonus scaled by strength. With a tuning of 1.5 and strength 2
        /// this gives 2.0, and with strength 0 it gives 1, which means no effect.
        /// </summary>
        private static float Up(float v) { return 1f + (v - 1f) * Pull; }
        /// <summary>
        /// The result is one minus the reduction scaled by strength, clamped to between 0.02 and 1.
        /// With a tuning of 0.67 and strength 2 this gives 0.34. A large strength can never reach
        /// zero or go negative.
        /// </summary>
        private static float Down(float v) { return Mathf.Clamp(1f - (1f - v) * Pull, 0.02f, 1f); }
        // Capped rather than only clamped: a tuning above one is asked for it,
        // and a guarantee pushed past certain is not one.
        private static float Part(float v, float cap = 0.9f) { return Mathf.Clamp(v * Pull, 0f, cap); }
        public static float SwiftSpeed      { get { return Up(SwiftSpeed0); } }
        public static float FuriousSpeed    { get { return Up(FuriousSpeed0); } }
        public static float KeenSight       { get { return Up(KeenSight0); } }
        // Never below half of what is taken.
        public static float ArmoredTaken    { get { return Mathf.Max(0.5f, Down(ArmoredTaken0)); } }
        public static float ArmoredSlow     { get { return Down(ArmoredSlow0); } }
        // The least taken from an element: scaled by every one of that damage,
        // where PiercingArmor below is taken once from the whole blow.
        public static float ElementGuard    { get { return Mathf.Max(0.25f, Down(ElementGuard0)); } }
        public static float SteadfastStagger { get { return Down(SteadfastStagger0); } }
        /// <summary>
        /// The cap is divided by strength, because a stronger mod means a smaller share per blow.
        /// With a cap of 0.2 and strength 2 this gives 0.1. The divisor is at least 0.1, and the
        /// result stays between 0.1 and 1.
        /// </summary>
        public static float UnbreakableCap  { get { return Mathf.Clamp(UnbreakableCap0 / Mathf.Max(0.1f, Pull), 0.1f, 1f); } }
        public static float WardedShare     { get { return Part(WardedShare0); } }
        public static float HardyPerSecond  { get { return Part(HardyPerSecond0, 0.2f); } }
        // Clamped so no hit is turned fully into its element.
        public static float ElementShare    { get { return Part(ElementShare0, 0.8f); } }
        public static float GreedyLeech     { get { return Part(GreedyLeech0); } }
        // Clamped: a value above this is not piercing, it is a bypass.
        public static float PiercingArmor   { get { return Mathf.Clamp(PiercingArmor0 * Pull, 0f, 95f); } }
        public static float PiercingResist  { get { return Part(PiercingResist0, 0.8f); } }
        public static string Icon(Mod x)
        {
            var f = OfBit(x); if (f == null) return null;
            string id = "enemymod:" + f.Id;
            // What nobody has authored draws the spare icon instead of nothing, so a
            // menu is never a row of empty panels while the assets are produced.
            return f.Spare == null || PassiveTree.UI.IconRegistry.Has(id) ? id : "enemymod:" + f.Spare;
        }
        /// <summary>The effect mods in a bit set.</summary>
        public static IEnumerable<Mod> Each(Mod mods)
        {
            for (int i = 0; i < faces.Count; i++)
                if (Available(faces[i]) && (mods & faces[i].Bit) != 0) yield return faces[i].Bit;
        }

        // What the Elements page sells, in the fixed order a player reads it by.
        public struct Listed { public string Id, Name, About, Icon; public Mod Bit; }
        public static List<Listed> All()
        {
            var r = new List<Listed>();
            for (int i = 0; i < faces.Count; i++)
                if (Available(faces[i]))
                    r.Add(new Listed { Id = faces[i].Id, Name = faces[i].Shown, About = faces[i].Hint, Icon = Icon(faces[i].Bit), Bit = faces[i].Bit });
            return r;
        }
        // Adds or removes one word in the off list, so the menu is the same as
        // editing enemyRarityModsOff, and a config edit is never overwritten.
        public static bool Silence(string id, bool off)
        {
            var entry = CreatureRarity.ModsOff;
            if (entry == null || string.IsNullOrEmpty(id)) return false;
            var parts = new List<string>();
            foreach (var part in (entry.Value ?? "").Split(',', ';', ' '))
            {
                var x = part.Trim().ToLowerInvariant();
                // Words are lowercased and duplicates are dropped, and the id being toggled is
                // always removed first. Turning a mod off twice therefore leaves one copy, and
                // turning it on removes every copy.
                if (x.Length > 0 && x != id && !parts.Contains(x)) parts.Add(x);
            }
            if (off) parts.Add(id);
            // The list is sorted, so the stored text does not depend on the order of clicks.
            parts.Sort(StringComparer.Ordinal);
            return DifficultyAdmin.Set(entry, string.Join(", ", parts.ToArray()));
        }

        private static string silencedFrom = null;
        private static readonly HashSet<string> silenced = new HashSet<string>();
        private static Mod silencedMask = Mod.None;
        /// <summary>The enemyRarityModsOff names valid in this session, as one mask.</summary>
        private static Mod SilencedMask() { Silenced(""); return silencedMask; }
        /// <summary>Silenced by name. Reads no ZDO.</summary>
        public static bool Silenced(string id)
        {
            string raw = CreatureRarity.ModsOff != null ? CreatureRarity.ModsOff.Value : "";
            // The set and mask are rebuilt only when the raw config text changes, so a call on
            // every read costs one string compare. The first call always rebuilds, because
            // silencedFrom starts as null.
            if (raw != silencedFrom)
            {
                silencedFrom = raw;
                silenced.Clear();
                foreach (var word in (raw ?? "").Split(',', ';', ' '))
                {
                    var w = word.Trim().ToLowerInvariant();
                    if (w.Length > 0) silenced.Add(w);
                }
                silencedMask = Mod.None;
                for (int i = 0; i < faces.Count; i++)
                    if (silenced.Contains(faces[i].Id)) silencedMask |= faces[i].Bit;
            }
            // An empty off list answers false for any id, including the empty one that
            // SilencedMask passes just to refresh the cache.
            return silenced.Count > 0 && silenced.Contains(id);
        }

        /// <summary>Whether a face can be rolled, listed or shown at all. Retired bits cannot.</summary>
        private static bool Available(Face face)
        {
            return face != null && (face.Bit & Retired) == 0;
        }

        /// <summary>The mod a word names, by its id or the start of its name.</summary>
        public static bool Parse(string word, out Mod bit)
        {
            bit = Mod.None;
            if (string.IsNullOrEmpty(word)) return false;
            string id = word.Trim().ToLowerInvariant();
            for (int i = 0; i < faces.Count; i++)
            {
                Face face = faces[i];
                if (!Available(face)) continue;
                // Matching goes in faces order and the first hit wins. A short prefix shared by
                // several mods, such as a single letter, picks the earliest.
                if (face.Id == id || face.Shown.ToLowerInvariant().StartsWith(id) || face.Id.StartsWith(id))
                {
                    bit = face.Bit;
                    return true;
                }
            }
            return false;
        }

        /// <summary>The words the command accepts, in the order a player meets them.</summary>
        public static string Words()
        {
            var b = new System.Text.StringBuilder();
            for (int i = 0; i < faces.Count; i++)
                if (Available(faces[i]))
                    b.Append(b.Length > 0 ? ", " : "").Append(faces[i].Id);
            return b.ToString();
        }
        public static string Rename(string name, Mod mods)
        {
            // An empty name, or a creature with no mods, keeps its name unchanged.
            if (string.IsNullOrEmpty(name) || (long)mods == 0L) return name;
            var shown = new List<Face>();
            for (int i = 0; i < faces.Count; i++)
                if (Available(faces[i]) && (mods & faces[i].Bit) != 0) shown.Add(faces[i]);
            if (shown.Count == 0) return name;
            var b = new System.Text.StringBuilder();
            for (int i = 0; i < shown.Count - 1; i++) b.Append(shown[i].Shown).Append(' ');
            b.Append(name);
            // With more than one mod, the last follows the name.
            if (shown.Count > 1) b.Append(' ').Append(L.Id("mod.name.the", "the")).Append(' ')
                .Append(shown[shown.Count - 1].Shown);
            return b.ToString();
        }
        public static string Names(Mod mods)
        {
            var b = new System.Text.StringBuilder();
            for (int i = 0; i < faces.Count; i++)
                if (Available(faces[i]) && (mods & faces[i].Bit) != 0)
                    b.Append(b.Length > 0 ? ", " : "").Append(faces[i].Shown);
            return b.ToString();
        }

        // The element a hit is coloured by, if any.
        private static Mod ElementOn(Mod mods)
        {
            // Order sets which element wins if more than one bit is stored. Burning is checked
            // first.
            if ((mods & Mod.Burning)  != 0) return Mod.Burning;
            if ((mods & Mod.Chilling) != 0) return Mod.Chilling;
            if ((mods & Mod.Shocking) != 0) return Mod.Shocking;
            if ((mods & Mod.Venomous) != 0) return Mod.Venomous;
            return Mod.None;
        }

        /// <summary>
        /// Applies a creature's mods once they are set: the ward, the worn stats
        /// and the habits.
        /// </summary>
        public static void Born(Character c)
        {
            Mod m = On(c);
            if ((long)m == 0L) return;
            // A ward is given only once. A creature that already carries one keeps it when Born
            // runs again.
            if ((m & Mod.Warded) != 0 && RuneWard.Of(c) == null) RuneWard.Give(c, WardedShare, true);
            Worn.Ensure(c)?.Reapply();
            RarityMods2.Habits.Ensure(c)?.RefreshNow();
        }

        // A mod toggled while a creature already has it is read in the places it used
        // to be read. The wearer's own applier chases the ZDO; the habits chase
        // the hooks. One call re-reads both.
        public static void Refresh(Character c)
        {
            if (c == null) return;
            var w = c.GetComponent<Worn>();
            if (w != null) w.Reapply();
            var d = RarityMods2.Habits.Of(c);
            if (d != null) d.RefreshNow();
        }

        public static float ArmorPen(Character c)
        {
            return Has(c, Mod.Piercing) ? PiercingArmor : 0f;
        }
        public static float ResistPen(Character c)
        {
            return Has(c, Mod.Piercing) ? PiercingResist : 0f;
        }

        // The whole of a hit, every kind of damage added together.
        internal static float Combat(HitData hit)
        {
            HitData.DamageTypes d = hit.m_damage;
            return d.m_damage + d.m_blunt + d.m_slash + d.m_pierce + d.m_fire + d.m_frost + d.m_lightning + d.m_poison + d.m_spirit;
        }

        // Moves a share of every kind of the hit into the given element.
        private static void Convert(HitData hit, Mod element)
        {
            float total = Combat(hit);
            // A hit that deals nothing, or only negative damage, is left as it is.
            if (total <= 0f) return;
            // Both values are taken from the total before any scaling, so the hit's sum stays the
            // same. For example, 100 damage with a share of 0.3 keeps 70 spread over the old kinds
            // and adds 30 to the element.
            float moved = total * ElementShare;
            float keep = 1f - ElementShare;
            hit.m_damage.m_damage    *= keep;
            hit.m_damage.m_blunt     *= keep;
            hit.m_damage.m_slash     *= keep;
            hit.m_damage.m_pierce    *= keep;
            hit.m_damage.m_fire      *= keep;
            hit.m_damage.m_frost     *= keep;
            hit.m_damage.m_lightning *= keep;
            hit.m_damage.m_poison    *= keep;
            hit.m_damage.m_spirit    *= keep;
            if (element == Mod.Burning)       hit.m_damage.m_fire      += moved;
            else if (element == Mod.Chilling) hit.m_damage.m_frost     += moved;
            else if (element == Mod.Shocking) hit.m_damage.m_lightning += moved;
            else if (element == Mod.Venomous) hit.m_damage.m_poison    += moved;
        }

        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Animator, System.Runtime.CompilerServices.StrongBox<float>> furiousSet
            = new System.Runtime.CompilerServices.ConditionalWeakTable<Animator, System.Runtime.CompilerServices.StrongBox<float>>();
        private static string bossMaskFrom; // bossModsOff as last read
        private static Mod bossMask;        // the bosses silence, as one mask, read once per edit
        /// <summary>
        /// Mods that cannot work on this creature where it is: indoors, while the
        /// creatures are quiet, or by its own kind.
        /// </summary>
        internal static Mod Banned(Character c)
        {
            return (c != null && c.InInterior() ? Mod.Blink | Mod.Totemic | Mod.Leaper : Mod.None)
                | (Permadeath.QuietCreatures ? Mod.Blink | Mod.Mirror : Mod.None)
                | RarityMods3.NotFor(c);
        }

        public static Mod On(Character c)
        {
            if (!CreatureRarity.Working) return Mod.None;
            ZNetView znv = c != null ? c.m_nview : null;
            if (znv == null || !znv.IsValid()) return Mod.None;
            ZDO zdo = znv.GetZDO();
            Mod mods = Read(zdo);

            // A stored rarity that earns nothing is dropped for good, once, by the
            // client that owns it, so the search for it is not repeated.
            {
                // Mods that earn nothing are removed before the silenced masks are applied. Only
                // the owner rewrites the ZDO; other clients drop the bits for this read only.
                Mod earns = mods & ~Retired;
                if (mods != earns && znv.IsOwner()) Write(zdo, earns);
                mods = earns;
            }
            // Bosses follow their own off list instead of the general one, so a mod silenced for
            // ordinary creatures can still appear on a boss, and the reverse.
            Mod silenced = c.IsBoss() ? BossSilencedMask() : SilencedMask();
            Mod mild = Permadeath.QuietCreatures ? Mod.Blink | Mod.Mirror : Mod.None;
            // Silencing is applied on every read and never written back. Taking a name off the off
            // list brings the mod back on creatures that already stored it.
            return (Mod)((long)mods & ~(long)silenced & ~(long)mild);
        }
        private static Mod BossSilencedMask()
        {
            // With no boss config entry there is a fixed default list. Both the default and the
            // config value go through the same edit check, so the mask is rebuilt only when the
            // text changes.
            string raw = BossStars.ModsOff != null ? BossStars.ModsOff.Value : "bound, deathward, glutton, leaper, magmatic, mirror, rootcaller, splitting, totemic, unbreakable, unseen";
            if (raw != bossMaskFrom)
            {
                bossMaskFrom = raw;
                bossMask = Mod.None;
                for (int i = 0; i < faces.Count; i++)
                    if (BossStars.Silenced(faces[i].Id)) bossMask |= faces[i].Bit;
            }
            return bossMask;
        }
        public static bool Has(Character c, Mod bit) { return (On(c) & bit) != 0; }
        public static Mod Read(ZDO zdo)
        {
            if (zdo == null) return Mod.None;
            // The low word is read through uint so its sign bit does not spread into the high
            // half. For example, a stored low int of -1 becomes 0x00000000FFFFFFFF, and the high
            // int is shifted into bits 32 to 63.
            return (Mod)((uint)zdo.GetInt(Key, 0) | ((long)(uint)zdo.GetInt(KeyHigh, 0) << 32));
        }
        private static void Write(ZDO zdo, Mod mods)
        {
            // The cast through long keeps the low 32 bits as they stand, so bit 31 comes back
            // negative and Read turns it positive again.
            zdo.Set(Key, (int)(long)mods);
            int high = (int)((long)mods >> 32);
            // The high key is written only when there is something to store or to clear. A
            // creature with only low bits never gains a second field, and one that drops its high
            // bits has the old value overwritten with zero.
            if (high != 0 || zdo.GetInt(KeyHigh, 0) != 0) zdo.Set(KeyHigh, high);
        }

        // One on a single owned creature, and it cannot be updated in bulk.
        public static void Set(Character c, Mod mods)
        {
            // Masking with all bits set changes nothing. Every 64-bit value passes through.
            mods &= (Mod)~0L;
            // The fields are written by whoever owns the creature, and read by
            // everyone. Claiming can fail, hence both tests.
            ZNetView znv = c != null ? c.m_nview : null;
            if (znv == null || !znv.IsValid()) return;
            // Claiming can fail, so ownership is tested again after the claim. A client that does
            // not own the creature must not write.
            if (!znv.IsOwner()) znv.ClaimOwnership();
            if (!znv.IsOwner()) return;
            Write(znv.GetZDO(), mods);
            // The ZDO is written before Born, because Born reads the mods back through On.
            EnemyDifficulty.Ensure(c);
            Born(c);
        }

        public static void Fill(Character c, int want)
        {
            want = Mathf.Max(0, want);
            Mod had = Stored(c);
            // Banned here or not, once, so every loop below asks the one place.
            Mod banned = Banned(c);
            Mod mods = (Mod)((long)had & ~(long)banned);
            int kept = 0;
            foreach (var f in faces) if ((mods & f.Bit) != 0) kept++;
            // Nothing is written when the count already matches and no banned bit had to be
            // dropped.
            if (kept == want && mods == had) return;
            // What it has is kept and, if it is too many, trimmed from the end.
            var existing = new List<Face>();
            foreach (var f in faces) if ((mods & f.Bit) != 0) existing.Add(f);
            Mod needs = mods;
            if (existing.Count > want)
                for (int i = existing.Count - 1; i >= want; i--) needs &= ~existing[i].Bit;
            else
            {
                // Chosen from the pool instead, none twice, so a scaling rarity can
                // never stack one mod.
                var pool = new List<Face>(faces);
                bool boss = (c != null) && c.IsBoss();
                // Mods already held or banned here are left out of the pool, so a pick never
                // duplicates a mod.
                pool.RemoveAll(f => !Available(f) || (boss ? BossStars.Silenced(f.Id) : Silenced(f.Id))
                    || (had & f.Bit) != 0 || (banned & f.Bit) != 0);
                // Soul Eater only where there is company for it.
                if (!RarityMods3.HasCompany(c)) pool.RemoveAll(f => f.Bit == Mod.SoulEater);
                // A creature that already has an element gets no second one.
                foreach (Mod group in OneOf)
                    if ((mods & group) != 0) pool.RemoveAll(f => (f.Bit & group) != 0);
                int[] near = null;
                // Filling stops early when the pool runs dry, so a creature can end up with fewer
                // mods than asked for.
                for (int i = existing.Count; i < want && pool.Count > 0; i++)
                {
                    Face f = pool[UnityEngine.Random.Range(0, pool.Count)];
                    // A grouped mod gives way to a common one when this creature or
                    // its neighbours already carry enough of its group.
                    if (!boss && f.Group != ModGroup.Common)
                    {
                        // Nearby groups are counted lazily, once per Fill, and only when a grouped
                        // mod is first drawn.
                        if (near == null) near = GroupsNear(c);
                        if (OverLimit(f.Group, needs, near))
                        {
                            var common = pool.FindAll(m => m.Group == ModGroup.Common);
                            // If no common mod is left, the grouped pick stands even over the
                            // limit.
                            if (common.Count > 0) f = common[UnityEngine.Random.Range(0, common.Count)];
                        }
                    }
                    needs |= f.Bit;
                    pool.Remove(f);
                    // One element is ONE element.
                    foreach (Mod group in OneOf) if ((f.Bit & group) != 0) pool.RemoveAll(m => (m.Bit & group) != 0);
                }
            }
            if (needs != had) Set(c, needs);
        }

        // What a creature carries, for the device that must not spend a rune
        // replacing it with one it already has.
        internal static Mod Stored(Character c)
        {
            ZNetView znv = c != null ? c.m_nview : null;
            if (znv == null || !znv.IsValid()) return Mod.None;
            return Read(znv.GetZDO()) & (Mod)~0L;
        }

        private static bool OverLimit(ModGroup group, Mod mine, int[] near)
        {
            // Index 0 of both arrays is null, so this must never be called for Common. Fill only
            // calls it for grouped mods.
            return InGroup(mine, group) >= Mathf.RoundToInt(Tunables.Of(MostOnOne[(int)group]))
                || near[(int)group] >= Mathf.RoundToInt(Tunables.Of(MostNear[(int)group]));
        }
        private static readonly string[] MostOnOne = { null, "modgroup.shell.one",   "modgroup.aura.one",   "modgroup.summon.one" };
        private static readonly string[] MostNear  = { null, "modgroup.shell.near",  "modgroup.aura.near",  "modgroup.summon.near" };
        /// <summary>How many mods of a group one creature carries.</summary>
        private static int InGroup(Mod mods, ModGroup group)
        {
            int n = 0;
            foreach (Face f in faces) if (f.Group == group && (mods & f.Bit) != 0) n++;
            return n;
        }
        /// <summary>How many of each group are already within reach of a creature.</summary>
        private static int[] GroupsNear(Character c)
        {
            var near = new int[MostOnOne.Length];
            float radius = Tunables.Of("modgroup.radius");
            foreach (Character o in Character.GetAllCharacters())
            {
                // Players, tamed creatures, the dead and the creature itself are not counted
                // toward its neighbours.
                if (o == null || o == c || o.IsPlayer() || o.IsTamed() || o.IsDead()) continue;
                if (Vector3.Distance(o.transform.position, c.transform.position) > radius) continue;
                Mod m = On(o);
                if ((long)m == 0L) continue;
                // Every mod on a neighbour counts toward its group. Common mods are counted too,
                // at index 0, which OverLimit never reads.
                foreach (Face f in faces) if ((m & f.Bit) != 0) near[(int)f.Group]++;
            }
            return near;
        }

        /// <summary>
        /// Applies the worn mods to the creature's own stats, measured once from
        /// its starting values, and keeps them in step with the stored mods.
        /// </summary>
        public class Worn : MonoBehaviour
        {
            private Character owner;
            private Mod worn;
            private float nextLook;

            public static Worn Ensure(Character c)
            {
                if (c == null) return null;
                var w = c.gameObject.GetComponent<Worn>();
                if (w == null) { w = c.gameObject.AddComponent<Worn>(); w.owner = c; }
                return w;
            }

            private void Awake() { if (owner == null) owner = GetComponent<Character>(); }

            private void Update()
            {
                // Every half second the component syncs rarity and level, reapplies the mods and
                // updates the cloud. Changes made by another client show up within that delay.
                if (Time.time >= nextLook) { nextLook = Time.time + 0.5f; RarityRoll.Sync(owner); FollowLevel(); Reapply(); Cloud(); }
                if ((worn & Mod.Hardy) == 0 || owner == null || owner.IsDead()) return;
                // No healing within four seconds of a hit.
                if (Time.time - hurtAt < 4f) return;
                ZNetView znv = owner.m_nview;
                if (znv == null || !znv.IsValid() || !znv.IsOwner()) return;
                // Only the owner heals.
                float add = owner.GetMaxHealth() * HardyPerSecond * Time.deltaTime;
                if (owner.GetHealth() < owner.GetMaxHealth()) owner.Heal(add, false);
            }
            private float hurtAt;

            public void Hurt() { hurtAt = Time.time; }
            /// <summary>A living cloud that travels with the creature that wears it; none when they differ.</summary>
            private void Cloud()
            {
                // A cloud that follows someone else is not this one's.
                if (cloud != null && cloud.Follows != owner) cloud = null;
                bool want = (worn & Mod.Reeking) != 0 && owner != null && !owner.IsDead() && !owner.IsTamed() && CreatureRarity.Working && !Env.Headless;
                if (want && cloud == null)
                    cloud = GroundTelegraph.Aura(owner, RarityMods2.ReekReach, DangerTheme.Poison, GlowKind.Area);
                else if (!want && cloud != null)
                {
                    // A toggle or a death fades the cloud out.
                    cloud.FadeOut(); cloud = null;
                }
                else if (want && cloud != null && Mathf.Abs(cloud.Radius - RarityMods2.ReekReach) > 0.01f)
                {
                    cloud.FadeOut(); cloud = GroundTelegraph.Aura(owner, RarityMods2.ReekReach, DangerTheme.Poison, GlowKind.Area);
                }
            }
            private GroundTelegraph cloud;
            private void OnDestroy()
            {
                // A cloud is faded only if it still follows this creature. One already handed to
                // another is left alone.
                if (cloud != null && cloud.Follows == owner) cloud.FadeOut();
                cloud = null;
            }

            // A client that does not own the creature follows the level the
            // owner synced rather than the one the spawner used.
            private void FollowLevel()
            {
                ZNetView znv = owner != null ? owner.m_nview : null;
                if (znv == null || !znv.IsValid() || znv.IsOwner() || owner is Player) return;
                int sync = znv.GetZDO().GetInt(ZDOVars.s_level, 1);
                // Level values below 1 are ignored, so a level that was never synced does not
                // reset the creature.
                if (sync >= 1 && sync != owner.m_level) owner.m_level = sync;
            }

            /// <summary>Applies or removes the mods to match the current wear.</summary>
            public void Reapply()
            {
                if (owner == null) return;
                Mod now = RarityMods.On(owner);
                // A change is applied only once a difference is seen. Stats are always set from
                // the measured bases, so reapplying never compounds.
                if (now == worn && measured) return;

                // Measurement happens once, on the first apply, so the bases are the creature's
                // own values before any mod.
                Measure();
                worn = now;

                float f = 1f;
                if ((worn & Mod.Swift)   != 0) f *= SwiftSpeed;
                if ((worn & Mod.Armored) != 0) f *= ArmoredSlow;
                owner.m_speed    = baseSpeed * f;
                owner.m_walkSpeed = baseWalk * f;
                owner.m_runSpeed  = baseRun  * f;

                // Keen lengthens the range the creature notices a player at,
                // which is on its senses rather than its legs. A creature
                // without senses has no view range, and is simply skipped.
                BaseAI ai = GetComponent<BaseAI>();
                if (ai != null) ai.m_viewRange = baseSight * ((worn & Mod.Keen) != 0 ? KeenSight : 1f);
                // Quickened cuts the gap between one attack and the next.
                MonsterAI monster = ai as MonsterAI;
                if (monster != null)
                {
                    monster.m_minAttackInterval = baseInterval / ((worn & Mod.Quickened) != 0 ? RarityMods3.QuickRate : 1f);
                }

                // Mods with a presence of their own get the component that runs them.
                if ((worn & (Mod.Leader | Mod.Totemic | Mod.Unseen
                    | Mod.Curser | Mod.Leaper | Mod.Magmatic | Mod.Deathward
                    | Mod.Warcaller | Mod.Windcaller | Mod.Bloodcaller | Mod.Stonecaller | Mod.SoulEater | Mod.Rootcaller)) != 0)
                    RarityMods3.Presence.Ensure(owner);
            }

            private void Measure()
            {
                if (measured) return;
                measured = true;
                baseSpeed  = owner.m_speed;
                baseWalk   = owner.m_walkSpeed;
                baseRun    = owner.m_runSpeed;
                BaseAI ai  = GetComponent<BaseAI>();
                baseSight  = ai != null ? ai.m_viewRange : 0f;
                MonsterAI monster = ai as MonsterAI;
                baseInterval = monster != null ? monster.m_minAttackInterval : 0f;
            }
            private float baseSpeed, baseWalk, baseRun, baseSight, baseInterval;
            private bool measured;
        }
        // The prefix amends the hit on the machine that owns the one struck: the
        // attacker's mods colour and leech it, the defender's own mods soften it.
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage_Mods
        {
            [HarmonyPriority(Priority.Low)]
            private static void Prefix(Character __instance, HitData hit)
            {
                if (__instance == null || hit == null || IncomingHit.Avoided) return;
                ZNetView znv = __instance.m_nview;
                // The prefix changes the hit only on the owner, so each hit is changed once across
                // all clients.
                if (znv == null || !znv.IsValid() || !znv.IsOwner()) return;
                Character who = hit.GetAttacker();
                // Players never lend their mods to a hit, and neither does a hit with no attacker.
                Mod toll = who != null && !(who is Player) ? RarityMods.On(who) : Mod.None;
                if ((long)toll != 0L)
                {
                    Mod elementAttack = RarityMods.ElementOn(toll);
                    if ((long)elementAttack != 0L) RarityMods.Convert(hit, elementAttack);
                    if ((toll & RarityMods.Mod.Greedy) != 0)
                    {
                        // The leech is measured after conversion but before the defender's own
                        // reductions, so armour and Unbreakable do not shrink the heal.
                        float taken = RarityMods.Combat(hit) * RarityMods.GreedyLeech;
                        if (taken > 0f && !who.IsDead()) who.Heal(taken, false);
                    }
                }
                Mod mine = RarityMods.On(__instance);
                if ((long)mine == 0L) return;

                if ((mine & Mod.Armored) != 0)
                {
                    hit.m_damage.m_blunt  *= ArmoredTaken;
                    hit.m_damage.m_slash  *= ArmoredTaken;
                    hit.m_damage.m_pierce *= ArmoredTaken;
                    hit.m_damage.m_damage *= ArmoredTaken;
                }

                // Resistance to a kind of element answers that element's share of
                // the blow.
                Mod myElement = RarityMods.ElementOn(mine);
                if (myElement == Mod.Burning)       hit.m_damage.m_fire      *= ElementGuard;
                else if (myElement == Mod.Chilling) hit.m_damage.m_frost     *= ElementGuard;
                else if (myElement == Mod.Shocking) hit.m_damage.m_lightning *= ElementGuard;
                else if (myElement == Mod.Venomous) hit.m_damage.m_poison    *= ElementGuard;

                if ((mine & Mod.Unbreakable) != 0)
                {
                    float cap = __instance.GetMaxHealth() * UnbreakableCap;
                    float total = RarityMods.Combat(hit);
                    // Every kind is scaled by the same ratio. For example, 300 total against a cap
                    // of 100 scales every kind by one third.
                    if (total > cap && total > 0f) hit.m_damage.Modify(cap / total);
                }
                // This stamps the time of the hit, which pauses Hardy healing. It runs for any
                // modded creature, not only one with Hardy.
                Worn.Ensure(__instance)?.Hurt();
            }
        }
        // Steadfast shrinks the stagger a hit builds.
        [HarmonyPatch(typeof(Character), "AddStaggerDamage")]
        private static class Character_AddStaggerDamage_Mods
        {
            private static void Prefix(Character __instance, ref float damage)
            {
                if (RarityMods.Has(__instance, RarityMods.Mod.Steadfast)) damage = damage * SteadfastStagger;
            }
        }
        // Furious strikes faster: the animation plays at one speed, so asking it for
        // more is not enough, it has to run faster.
        [HarmonyPatch(typeof(CharacterAnimEvent), "CustomFixedUpdate")]
        private static class CharacterAnimEvent_Speed_Mods
        {
            private static void Prefix(Character ___m_character, Animator ___m_animator)
            {
                if (___m_character == null || ___m_animator == null || ___m_character is Player) return;
                // Animators that are frozen or nearly stopped are left alone, so a pause is not
                // multiplied.
                if (!___m_character.InAttack() || ___m_animator.speed <= 0.001f) return;
                float boost = (RarityMods.Has(___m_character, RarityMods.Mod.Furious) ? FuriousSpeed : 1f)
                    * RarityMods3.AttackRate(___m_character);
                if (boost <= 1f) return;
                Animator a = ___m_animator;
                StrongBox<float> marked;
                // The speed that was set is remembered per animator. If the game has not reset the
                // speed since, the boost is not applied again and does not compound on every tick.
                if (furiousSet.TryGetValue(a, out marked) && Mathf.Abs(a.speed - marked.Value) < 0.0001f) return;
                a.speed *= boost;
                // The entry is removed before it is added, because ConditionalWeakTable.Add throws
                // on a key it already holds.
                furiousSet.Remove(a);
                furiousSet.Add(a, new StrongBox<float>(a.speed));
            }
        }
    }
}
