/*
 * Decides which strengths of an elite creature merge into fusions and keeps the result as a bit
 * mask in the creature's ZDO. A static recipe table backs all of it, and its slot savings and
 * build flags are worked out once when the type loads. On the owner, Sync runs Plan and rewrites
 * the mask. Whenever the mask is read, Held filters it against the strengths currently worn, and
 * Slots, Names, Stamp and Has all read through that filter. Plan keeps the stamped fusions that
 * are still valid, then picks new ones by seed until the strengths fit MaxSlots. Give writes a
 * fusion directly, replacing the ones it overlaps and putting on its strengths.
 */
using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace PassiveTree;

/// <summary>
/// Holds static rules only; all state for a creature lives in its ZDO under Key.
/// </summary>
public static class RarityFusion {
    /// <summary>ZDO key holding the minds already spent, as a bit per <see cref="Fuse"/>.</summary>
    public const string Key = "pt.crfuse";

    /// <summary>How many slots the strengths of one creature may take up.</summary>
    public const int MaxSlots = 5;

    /// <summary>
    /// Values count up from None, which has no bit of its own; each later value maps to bit Id - 1
    /// of the stamp, so Stampede is bit 0 and Swarmlord bit 40, all within a long.
    /// </summary>
    public enum Fuse {
        None,
        Stampede, Shadowstep, Juggernaut, Wardknit, Prism, Cinderburst, Plaguebearer,
        Blightwalker, Frostroot, Arcing, Barrage, Devourer, Broodeater, Warhorn,
        Executioner, Breaker, Bastion, Singularity, Runefall, Volcanic, Bloodpact,
        Stalker, Frenzy, Hexeye, Hydra, Meteor, Stormlink, Ram, Grovewarden, Pitchfire,
        Bulwark, Bloodhound, Glidefoot, Pyreheart, Wraith, Warlord, Colossus, Abyss,
        Banshee, Hollower,
        Swarmlord,
    }

    /// <summary>
    /// One fusion: Mods are the strengths it takes up itself and From the fusions it absorbs, while
    /// Parts, Saves and Built are filled in by the static constructor.
    /// </summary>
    public sealed class Recipe {
        public Fuse Id;
        public string Name;
        public string Title;
        public string New;
        public RarityMods.Mod Mods;
        /// <summary>Strengths that are there, the spent minds included. This is what must all be
        /// worn for the mind to come into play; a mind that was taken off keeps its own bit in the
        /// stamp and waits, so a mind is never heard of twice.</summary>
        public RarityMods.Mod Parts;
        /// <summary>
        /// Slots this fusion gives back once made: its Parts count less the one slot it fills
        /// itself, so Warlord's four parts save three.
        /// </summary>
        public int Saves;
        /// <summary>
        /// Set when the id appears in builtSets; Ready offers only such recipes to Plan, while Give
        /// does not check it.
        /// </summary>
        public bool Built;
        /// <summary>
        /// Shift binds looser than subtraction, so this is 1 &lt;&lt; (Id - 1): Stampede (1) gives
        /// 1, Shadowstep (2) gives 2.
        /// </summary>
        public long Bit { get { return 1L << (int)Id - 1; } }
        /// <summary>
        /// Localized display name under the key fuse.&lt;name&gt;, with Title as the fallback.
        /// </summary>
        public string Shown { get { return L.Id("fuse." + Name, Title); } }
        public string Hint {
            get {
                var sb = new StringBuilder();
                // The hints of the source fusions come first and are recursive, so Abyss repeats
                // the whole of Singularity's hint, strength lines included.
                foreach (Fuse need in From) {
                    Recipe p = Of(need);
                    if (p != null) sb.Append(p.Hint).Append('\n');
                }
                // One line per own strength, as name and hint.
                foreach (RarityMods.Mod part in RarityMods.Each(Mods)) {
                    sb.Append(RarityMods.NameOf(part)).Append(": ").Append(RarityMods.HintOf(part)).Append('\n');
                }
                string add = Wiki.Live(L.Id("fuse." + Name + ".new", New));
                // No New line is written when the text comes back null or empty.
                if (!string.IsNullOrEmpty(add)) sb.Append(L.Id("fuse.new", "New")).Append(": ").Append(add);
                // Only the newline left after the last appended line is trimmed.
                return sb.ToString().TrimEnd('\n');
            }
        }
        /// <summary>The fusions this one has already built, if that is what it is.</summary>
        public Fuse[] From = new Fuse[0];
    }

    /// <summary>
    /// One entry of the displayed strength list: either a fusion (Fused true, Parts its whole set)
    /// or a single unfused strength.
    /// </summary>
    public struct Slot {
        public string Id;
        public string Name;
        public string Hint;
        public string Icon;
        public bool Fused;
        public RarityMods.Mod Parts;
    }

    /// <summary>
    /// Order matters twice here. A recipe's From entries must come earlier, so the static
    /// constructor finds their Parts already computed. Kept also prefers later entries when stamped
    /// fusions overlap. This is why Abyss sits last although its enum value is earlier.
    /// </summary>
    private static readonly Recipe[] recipes = {
        R(Fuse.Stampede,     "Stampede",     RarityMods.Mod.Swift | RarityMods.Mod.Charger,
            "Its rush does not end at the first blow: it goes through and knocks down everyone on the line. It paws the ground before it rushes."),
        R(Fuse.Shadowstep,   "Shadowstep",   RarityMods.Mod.Blink | RarityMods.Mod.Backstabber,
            "It steps {shadowstep.steps} times in a row, behind random foes within {shadowstep.reach} m, with a blow in the back for each; never the same foe more than twice running. Its silhouette flares before every step."),
        R(Fuse.Juggernaut,   "Juggernaut",   RarityMods.Mod.Armored | RarityMods.Mod.Steadfast,
            "From the front, ordinary blows do not stagger it at all: they ring off it. From behind it staggers as before, and it turns slowly."),
        R(Fuse.Wardknit,     "Wardknit",     RarityMods.Mod.Warded | RarityMods.Mod.Hardy,
            "While nobody strikes it, it knits its broken rune ward back first, then its health."),
        R(Fuse.Prism,        "Prism",        RarityMods.Mod.Warded | RarityMods.Mod.Mirror,
            "It reflects for as long as its rune ward holds, not only during the barrier, and the ward shimmers in every colour then. Break the ward and the reflection goes out until the ward is back."),
        R(Fuse.Cinderburst,  "Cinderburst",  RarityMods.Mod.Burning | RarityMods.Mod.Blast,
            "Its burst is fire and throws {cinderburst.stones.min}-{cinderburst.stones.max} magma stones: they fly up, fall in arcs and each bursts where it lands. The ground shows where."),
        R(Fuse.Plaguebearer, "Plaguebearer", RarityMods.Mod.Venomous | RarityMods.Mod.Rotten,
            "It leaves poison pools along its trail while it still lives."),
        R(Fuse.Blightwalker, "Blightwalker", RarityMods.Mod.Rotten | RarityMods.Mod.Reeking,
            "Where it has walked, its cloud settles into poison pools."),
        R(Fuse.Frostroot,    "Frostroot",    RarityMods.Mod.Chilling | RarityMods.Mod.Rootcaller,
            "Its roots strike with frost, and whoever they catch is rimed: their attacks are slower."),
        R(Fuse.Arcing,       "Arcing",       RarityMods.Mod.Shocking | RarityMods.Mod.Ricochet,
            "The jump of its shot is lightning: twice as far, no weaker from jump to jump, and every hit shocks."),
        R(Fuse.Barrage,      "Barrage",      RarityMods.Mod.Volley | RarityMods.Mod.Detonating,
            "Each of its shots bounces once: it bursts against what it struck, bounces and bursts again where it lands next."),
        R(Fuse.Devourer,     "Devourer",     RarityMods.Mod.Greedy | RarityMods.Mod.Glutton,
            "The meal it takes heals it by that meal's strength: a meal worth all of your health would heal {devourer.share} of its own."),
        R(Fuse.Broodeater,   "Broodeater",   RarityMods.Mod.Leader | RarityMods.Mod.SoulEater,
            "Below half health it pulls the nearest of its own minions to itself by a red thread and eats it: it heals and takes a soul. No more often than new minions come."),
        R(Fuse.Warhorn,      "Warhorn",      RarityMods.Mod.Keen | RarityMods.Mod.Warcaller,
            "When it sees you it blows its horn: everyone it called carries its aura for {warhorn.lasts} s, wherever they are."),
        R(Fuse.Executioner,  "Executioner",  RarityMods.Mod.Headsman | RarityMods.Mod.Critical,
            "Against a foe below {executioner.below} health every blow of its is critical. A headsman's mark burns over it while the foe it is after is that low."),
        R(Fuse.Breaker,      "Breaker",      RarityMods.Mod.Piercing | RarityMods.Mod.Sunderer,
            "The armour it crushes takes your resistances down with it, by the same measure. Out of its reach both recover."),
        R(Fuse.Bastion,      "Bastion",      RarityMods.Mod.Totemic | RarityMods.Mod.Stonecaller,
            "Each of its totems carries its aura of protection too."),
        R(Fuse.Singularity,  "Singularity",  RarityMods.Mod.Gravitic | RarityMods.Mod.Voidcaller,
            "Its pulse drags everyone not to itself but into the nearest black hole, and its black holes are {singularity.wider} times as wide."),
        R(Fuse.Runefall,     "Runefall",     RarityMods.Mod.Runecarver | RarityMods.Mod.Leaper,
            "The place it lands on becomes a rune too and bursts a moment later."),
        R(Fuse.Volcanic,     "Volcanic",     RarityMods.Mod.Burning | RarityMods.Mod.Magmatic,
            "The burst of its magma shell also throws burning stones: they fly up and fall in arcs on random spots."),
        R(Fuse.Bloodpact,    "Bloodpact",    RarityMods.Mod.Bound | RarityMods.Mod.Deathward,
            ""),
        R(Fuse.Stalker,      "Stalker",      RarityMods.Mod.Unseen | RarityMods.Mod.Backstabber,
            "Its first blow out of the unseen counts as a blow in the back. Its silhouette flares as it swings."),
        R(Fuse.Frenzy,       "Frenzy",       RarityMods.Mod.Furious | RarityMods.Mod.Quickened,
            "Every blow of its that lands makes its attacks {frenzy.rate} faster, up to {frenzy.stacks} times, and it reddens with each. A parried blow resets it; so do {frenzy.lasts} s without a landed blow."),
        R(Fuse.Hexeye,       "Hexeye",       RarityMods.Mod.Keen | RarityMods.Mod.Curser,
            "Whoever it sees it curses from afar as well, up to {hexeye.reach} m. Out of its sight the far curse soon falls off."),
        R(Fuse.Hydra,        "Hydra",        RarityMods.Mod.Splitting | RarityMods.Mod.SoulEater,
            "It falls apart into four, not two, and the parts eat one another: when one dies, the nearest eats it and grows."),
        R(Fuse.Meteor,       "Meteor",       RarityMods.Mod.Leaper | RarityMods.Mod.Gravitic,
            "Right after the burst of its landing, the spot drags everyone around to itself, from {meteor.drag} times as far as the burst reaches. The ground shows it from the start of the leap."),
        R(Fuse.Stormlink,    "Stormlink",    RarityMods.Mod.Shocking | RarityMods.Mod.Bound,
            "Its rune thread is lightning: whoever crosses it is struck."),
        R(Fuse.Ram,          "Ram",          RarityMods.Mod.Charger | RarityMods.Mod.Sunderer,
            "Its rush runs straight through everyone in its way and crushes their armour like {ram.crush} of its blows. It lowers its head before it rushes."),
        R(Fuse.Grovewarden,  "Grovewarden",  RarityMods.Mod.Totemic | RarityMods.Mod.Rootcaller,
            "More roots, on their own time, grow around its totems and strike those who come near them."),
        R(Fuse.Pitchfire,    "Pitchfire",    RarityMods.Mod.Burning | RarityMods.Mod.Tarred,
            "Its blows set its tar alight: the trail becomes a line of fire."),
        R(Fuse.Bulwark,      "Bulwark",      RarityMods.Mod.Mirror | RarityMods.Mod.Shieldwall,
            "A shot its shield blocks flies back at whoever loosed it, rune barrier or not."),
        R(Fuse.Bloodhound,   "Bloodhound",   RarityMods.Mod.Keen | RarityMods.Mod.Huntsman,
            "The pack sees its mark through walls: every neighbour within {bloodhound.reach} m comes for the marked one, running half again as fast."),
        R(Fuse.Glidefoot,    "Glidefoot",    RarityMods.Mod.Swift | RarityMods.Mod.Rimewalker,
            "On its own ice it glides twice as fast again and comes round at you in an arc."),
        R(Fuse.Pyreheart,    "Pyreheart",    RarityMods.Mod.Magmatic,
            "Its magma keeps count of all it ever swallowed: the more, the more stones its death throws, up to {pyreheart.stones}, and the ground burns.",
            from: new[] { Fuse.Cinderburst }),
        R(Fuse.Wraith,       "Wraith",       RarityMods.Mod.Unseen,
            "It makes its steps out of the unseen and fades again between them; only the flare before a step gives it away.",
            from: new[] { Fuse.Shadowstep }),
        R(Fuse.Warlord,      "Warlord",      RarityMods.Mod.None,
            "Its horn's aura is on its minions always, wherever they are, and the horn brings its minions at once.",
            from: new[] { Fuse.Broodeater, Fuse.Warhorn }),
        R(Fuse.Colossus,     "Colossus",     RarityMods.Mod.Unbreakable,
            "A blow in melee from the front that runs into its limit throws the attacker back.",
            from: new[] { Fuse.Juggernaut }),
        R(Fuse.Banshee,      "Banshee",      RarityMods.Mod.Blast | RarityMods.Mod.Spectral,
            "Its burst is spirit, and it wails: whoever the burst catches is cursed with Feebleness for {banshee.lasts} s."),
        R(Fuse.Hollower,     "Hollower",     RarityMods.Mod.Greedy | RarityMods.Mod.Spectral,
            "Its landed blows hollow you out: {hollower.drain} of the spirit they deal comes off your eitr, and off your stamina when the eitr runs out, and heals it by as much. A pale thread shows it. A block or a dodge keeps it."),
        R(Fuse.Swarmlord,    "Swarmlord",    RarityMods.Mod.Piercing | RarityMods.Mod.Leader,
            "Besides its escort it keeps a swarm of up to {swarmlord.count} tamed mosquitoes, small and quick, that fly at its foes. They are as strong as the creatures of the land they fly in, lost without it, and worth nothing."),
        R(Fuse.Abyss,        "Abyss",        RarityMods.Mod.Leaper,
            "It leaps into its own black hole and comes out of it next to its target; the hole then grows for {abyss.grows} s. While it is inside, blows on the heart of the hole hurt it {abyss.hurt} times as much.",
            from: new[] { Fuse.Singularity }),
    };

    /// <summary>
    /// Any id listed in these sets is marked Built; the first set holds Bloodpact and the rest come
    /// from the RarityMods4 groups.
    /// </summary>
    private static readonly Fuse[][] builtSets = {
        new[] { Fuse.Bloodpact },
        RarityMods4.Strikes.BuiltHere, RarityMods4.Moves.BuiltHere,
        RarityMods4.Fire.BuiltHere, RarityMods4.Packs.BuiltHere,
        RarityMods4.Fresh.BuiltHere, RarityMods4.Spirit.BuiltHere,
        RarityMods4.Swarm.BuiltHere,
    };

    private static Recipe R(Fuse id, string title, RarityMods.Mod mods, string fresh,
                            params Fuse[] from) {
        // Name is the lowercase enum name, used for localization keys, icon keys and command
        // matching.
        return new Recipe { Id = id, Name = id.ToString().ToLowerInvariant(), Title = title,
            Mods = mods, New = fresh, From = from };
    }

    /// <summary>
    /// Runs once before first use, after the field initializers have filled recipes and builtSets.
    /// </summary>
    static RarityFusion() {
        foreach (Recipe r in recipes) {
            r.Parts = r.Mods;
            // Parts gathers the full set, so Pyreheart's Magmatic plus Cinderburst's Burning and
            // Blast gives three strengths and Saves of two.
            foreach (Fuse f in r.From) r.Parts |= Of(f).Parts;
            r.Saves = Count(r.Parts) - 1;
            foreach (Fuse[] set in builtSets) if (Array.IndexOf(set, r.Id) >= 0) r.Built = true;
        }
    }

    /// <summary>
    /// Linear lookup; None or any value without a recipe gives null.
    /// </summary>
    public static Recipe Of(Fuse id) {
        foreach (Recipe r in recipes) if (r.Id == id) return r;
        return null;
    }

    /// <summary>Every mind that makes a fusion, for the pages.</summary>
    public static IEnumerable<Recipe> All() { return recipes; }

    private static int Count(RarityMods.Mod mods) {
        int n = 0;
        // Clears the lowest set bit each round, so 0b1011 takes three rounds.
        for (long v = (long)mods; v != 0; v &= v - 1) n++;
        return n;
    }

    /// <summary>
    /// Raw stamp from the ZDO, 0 when the creature or its view is missing or invalid; unlike Held
    /// it is not filtered.
    /// </summary>
    private static long Stored(Character c) {
        ZNetView nv = c != null ? c.m_nview : null;
        return (nv != null && nv.IsValid()) ? nv.GetZDO().GetLong(Key, 0L) : 0L;
    }

    /// <summary>The part of the stamp that still says something. A stamp outlives the mind: the
    /// worn gear can change under it. A bit is dropped in the same breath, once what keeps it there
    /// has gone, so it is not drawn while it waits, however long it waits.</summary>
    private static long Held(Character c) {
        long bits = Stored(c);
        // An empty stamp returns before the creature's strengths are read.
        if (bits == 0) return 0;
        RarityMods.Mod mods = RarityMods.On(c);
        long held = 0;
        foreach (Recipe r in recipes) {
            // A stamped Stampede whose Charger has gone reads as absent here, although the ZDO
            // still carries its bit.
            if ((bits & r.Bit) != 0 && (mods & r.Parts) == r.Parts) held |= r.Bit;
        }
        return held;
    }

    /// <summary>Still spent, whether it is in the strength it made or in the strength it grew into:
    /// the spirit's make and its grown aura stand for one mind between them, and so does each further
    /// thing that grows out of either.</summary>
    public static bool Has(Character c, Fuse id) {
        long bits = Held(c);
        if (bits == 0) return false;
        Recipe own = Of(id);
        if (own == null) return false;
        // Grown fusions replace their sources in the stamp, so asking for Cinderburst on a
        // creature holding Pyreheart succeeds only through the walk below.
        if ((bits & own.Bit) != 0) return true;
        foreach (Recipe rr in recipes) if ((bits & rr.Bit) != 0 && Grows(rr, id)) return true;
        return false;
    }

    private static bool Grows(Recipe r, Fuse from) {
        // Depth first through From, so sources of sources are found too.
        foreach (Fuse f in r.From) if (f == from || Grows(Of(f), from)) return true;
        return false;
    }

    /// <summary>The fused slots, then the spirit's own strengths that none of them covers.</summary>
    public static List<Slot> Slots(Character c) {
        List<Slot> list = new List<Slot>();
        RarityMods.Mod mods = RarityMods.On(c);
        long bits = Held(c);
        RarityMods.Mod covered = RarityMods.Mod.None;
        foreach (Recipe r in recipes) {
            if ((bits & r.Bit) == 0) continue;
            // covered keeps every strength a fusion already stands for out of the single-strength
            // entries that follow.
            covered |= r.Parts;
            list.Add(new Slot {
                Id = r.Name, Name = r.Shown, Hint = r.Hint,
                Icon = Icon(r), Fused = true, Parts = r.Parts,
            });
        }
        // Strengths no held fusion covers each get their own unfused slot.
        foreach (RarityMods.Mod m in RarityMods.Each(mods & ~covered)) {
            list.Add(new Slot {
                Id = RarityMods.IdOf(m), Name = RarityMods.NameOf(m),
                Hint = RarityMods.HintOf(m), Icon = RarityMods.Icon(m), Parts = m,
            });
        }
        return list;
    }

    /// <summary>What still says something, for the name tag: the spent minds whose strengths are
    /// all still worn.</summary>
    public static long Stamp(Character c) { return Held(c); }

    /// <summary>
    /// Display names in Slots order joined by commas; an empty string when there are none.
    /// </summary>
    public static string Names(Character c) {
        StringBuilder sb = new StringBuilder();
        foreach (Slot s in Slots(c)) {
            if (sb.Length > 0) sb.Append(", ");
            sb.Append(s.Name);
        }
        return sb.ToString();
    }

    private static string Icon(Recipe r) {
        // Its own icon if there is one, else that of the first fusion it grew out of, else that of
        // its first strength.
        if (PassiveTree.UI.IconRegistry.Has("enemymod2:" + r.Name)) return "enemymod2:" + r.Name;
        if (PassiveTree.UI.IconRegistry.Has("enemymod:" + r.Name)) return "enemymod:" + r.Name;
        // Both loops return on their first item, so only the first source or the first own
        // strength is consulted, and recursion follows that source's own fallback chain.
        foreach (Fuse f in r.From) return Icon(Of(f));
        foreach (RarityMods.Mod m in RarityMods.Each(r.Mods)) return RarityMods.Icon(m);
        return null;
    }

    // ---- the slots, decided before the mind shows ---------------------------------------------

    private static int SlotsOf(RarityMods.Mod mods, long fused) {
        // Each worn strength takes one slot, less what each stamped fusion saves; seven strengths
        // with Stampede and Juggernaut stamped need 7 - 1 - 1 = 5. It relies on fused matching
        // mods, which Kept ensures inside Plan.
        int slots = Count(mods);
        foreach (Recipe r in recipes) if ((fused & r.Bit) != 0) slots -= r.Saves;
        return slots;
    }

    /// <summary>Of what was stamped, the minds whose strength is still worn and that do not share
    /// one with another kept one, the later recipes first.</summary>
    private static long Kept(RarityMods.Mod mods, long fused) {
        long bits = 0;
        RarityMods.Mod covered = RarityMods.Mod.None;
        // Walking from the end lets later recipes win a shared strength: with Cinderburst and
        // Volcanic both stamped and worn, they share Burning, so Volcanic is kept and Cinderburst
        // dropped.
        for (int i = recipes.Length - 1; i >= 0; i--) {
            Recipe r = recipes[i];
            if ((fused & r.Bit) == 0 || (mods & r.Parts) != r.Parts || (covered & r.Parts) != 0) continue;
            bits |= r.Bit;
            covered |= r.Parts;
        }
        return bits;
    }

    private static bool Ready(Recipe r, RarityMods.Mod mods, long fused, RarityMods.Mod taken) {
        // Only the recipe's own Mods must be worn and untaken, since its sources' strengths are
        // already taken by those sources. Warlord has no own Mods, so this mask test always passes
        // for it.
        if (!r.Built || (mods & r.Mods) != r.Mods || (taken & r.Mods) != 0) return false;
        // Every source fusion must already be in the plan.
        foreach (Fuse f in r.From) if ((fused & Of(f).Bit) == 0) return false;
        return true;
    }

    /// <summary>The minds that come into play. While there are more strengths than slots, a mind is
    /// picked by the seed among those whose strengths are all worn and not yet taken by another
    /// mind, and whose fusions it grows out of are already made; it takes their place.</summary>
    public static long Plan(RarityMods.Mod mods, long fused, int seed) {
        // Starting from the Kept stamp, the result never holds a fusion whose strengths were lost
        // or that clashes with a later recipe.
        fused = Kept(mods, fused);
        List<Recipe> buildable = new List<Recipe>();
        // The need is counted again each round and the guard caps the rounds at 32. When nothing
        // is buildable the loop stops, and the result may still be over the limit, which Fits
        // reports.
        for (int guard = 0; guard < 32 && SlotsOf(mods, fused) > MaxSlots; guard++) {
            RarityMods.Mod taken = RarityMods.Mod.None;
            foreach (Recipe r in recipes) if ((fused & r.Bit) != 0) taken |= r.Parts;
            buildable.Clear();
            foreach (Recipe r in recipes) {
                if ((fused & r.Bit) == 0 && Ready(r, mods, fused, taken)) buildable.Add(r);
            }
            if (buildable.Count == 0) break;
            // Arithmetic wraps and the uint cast keeps the index non-negative. With seed 5 and
            // three candidates, round 0 picks 155 % 3 = 2 and round 1 picks 8074 % 3 = 1. The same
            // seed and inputs always give the same picks.
            Recipe pick = buildable[(int)((uint)(seed * 31 + guard * 7919) % (uint)buildable.Count)];
            // A grown fusion replaces its sources' bits (Pyreheart clears Cinderburst), so their
            // savings are not counted twice.
            foreach (Fuse f in pick.From) fused &= ~Of(f).Bit;
            fused |= pick.Bit;
        }
        return fused;
    }

    /// <summary>Whether the strengths could fit in the slots at all.</summary>
    public static bool Fits(RarityMods.Mod mods, long fused, int seed) {
        // Plans first, then counts again with the planned stamp.
        return SlotsOf(mods, Plan(mods, fused, seed)) <= MaxSlots;
    }

    private static int Seed(Character c) {
        ZNetView nv = c != null ? c.m_nview : null;
        if (nv == null || !nv.IsValid()) return 0;
        // A stored seed wins; zero counts as unset and falls back to the hash of the ZDO id, and
        // without a valid view the seed is 0.
        int s = nv.GetZDO().GetInt("pt.crar.seed", 0);
        return s != 0 ? s : nv.GetZDO().m_uid.GetHashCode();
    }

    /// <summary>
    /// Tests a candidate before it is adopted: the strengths already picked plus the next one,
    /// planned against the raw stamp and this creature's seed.
    /// </summary>
    internal static bool Allows(Character c, RarityMods.Mod picked, RarityMods.Mod next) {
        return Fits(picked | next, Stored(c), Seed(c));
    }

    internal static void Sync(Character c, RarityMods.Mod mods) {
        ZNetView nv = c != null ? c.m_nview : null;
        // Only the owner writes the stamp; every other peer returns here and reads the owner's
        // result through the ZDO.
        if (nv == null || !nv.IsValid() || !nv.IsOwner()) return;
        ZDO z = nv.GetZDO();
        long was = z.GetLong(Key, 0L);
        long now = Plan(mods, was, Seed(c));
        // Writing only on change leaves the ZDO untouched when the plan is unchanged.
        if (now != was) z.Set(Key, now);
    }

    // ---- the mind itself, worn on client and server -------------------------------------------

    public static bool Give(Character c, Fuse id) {
        Recipe r = Of(id);
        ZNetView nv = c != null ? c.m_nview : null;
        if (r == null || nv == null || !nv.IsValid()) return false;
        // Ownership is claimed when missing; if the claim has not taken effect at once, nothing is
        // written and false is returned.
        if (!nv.IsOwner()) nv.ClaimOwnership();
        if (!nv.IsOwner()) return false;
        // A mind takes the place of every spent one that shares a strength with it, and the
        // strengths it needs are put on.
        long bits = nv.GetZDO().GetLong(Key, 0L);
        foreach (Recipe o in recipes) {
            // Parts include the sources' strengths, so giving Pyreheart clears a stamped
            // Cinderburst and also Volcanic, which shares Burning and Magmatic.
            if ((bits & o.Bit) != 0 && (o.Parts & r.Parts) != 0) bits &= ~o.Bit;
        }
        nv.GetZDO().Set(Key, bits | r.Bit);
        // The needed strengths are added to the creature's stored ones, and the ones it already
        // had are kept.
        RarityMods.Set(c, RarityMods.Stored(c) | r.Parts);
        return true;
    }

    public static bool Parse(string word, out Fuse id) {
        id = Fuse.None;
        if (string.IsNullOrEmpty(word)) return false;
        string want = word.Trim().ToLowerInvariant();
        // The first recipe in table order whose name equals or starts with the word wins, so "b"
        // gives Blightwalker, which comes before Barrage, while "ba" gives Barrage.
        foreach (Recipe r in recipes) if (r.Name == want || r.Name.StartsWith(want)) { id = r.Id; return true; }
        return false;
    }
}
