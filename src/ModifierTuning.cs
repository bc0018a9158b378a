using System.Collections.Generic;
using BepInEx.Configuration;
using UnityEngine;

namespace PassiveTree
{
    // Every number a creature modifier uses, kept as a setting rather than a constant.
    //
    // Each one carries a label, a sentence for the configuration file, its limits and the format
    // it is shown in. An entry is only written once Bind is called; until then the default is used.
    //
    // Values are read at the moment of use, not cached, so a changed setting takes effect the next
    // time the modifier acts.
    public static partial class ModifierTuning
    {
        // Each group's knobs, so they can be listed per modifier.
        private static readonly Dictionary<string, List<Knob>> byMod = new Dictionary<string, List<Knob>>();
        /// <summary>
        /// A single shared empty array, so Of never returns null for an unknown or null group.
        /// Callers get a fixed-size list and cannot add knobs to it.
        /// </summary>
        private static readonly Knob[] none = new Knob[0];

        // The elemental modifiers are one line with the element changed, so they share a table.
        private static string Group(string mod)
        {
            // These four names map to the one "element" table. So Of("chilling") and
            // Find("venomous.share") reach the same ElementShare and ElementGuard knobs, and
            // changing one setting changes all four modifiers.
            return mod == "burning" || mod == "chilling" || mod == "shocking" || mod == "venomous" ? "element" : mod;
        }

        public static IList<Knob> Of(string mod)
        {
            List<Knob> knobs;
            // A null name gets the empty list instead of reaching Group and the dictionary. The
            // cast gives both branches of the conditional the same type.
            return mod != null && byMod.TryGetValue(Group(mod), out knobs) ? (IList<Knob>)knobs : none;
        }

        // Looked up by an ID written as "group.knob".
        public static Knob Find(string id)
        {
            // The split is at the last dot, so everything before it is the group and only the text
            // after it is the knob ID. "burning.share" gives group "burning", which Of turns into
            // "element", and then knob "share".
            int dot = id == null ? -1 : id.LastIndexOf('.');
            // A missing dot (-1) or a leading dot (0) leaves no group name, so nothing is looked
            // up.
            if (dot <= 0)
            {
                return null;
            }
            foreach (Knob knob in Of(id.Substring(0, dot)))
            {
                // A trailing dot leaves an empty knob ID, which matches no knob, so the result is
                // null.
                if (knob.Id == id.Substring(dot + 1))
                {
                    return knob;
                }
            }
            return null;
        }

        /// <summary>
        /// This is true for the four elemental names as well, since Of resolves them through Group.
        /// </summary>
        public static bool Any(string mod)
        {
            return Of(mod).Count > 0;
        }

        // Sets every bound entry back to its default.
        public static void ResetAll()
        {
            // Only bound entries are touched. TestValue overrides are left in place, so a knob
            // under test keeps its test value after a reset.
            foreach (List<Knob> knobs in byMod.Values)
            {
                foreach (Knob knob in knobs)
                {
                    // An entry is assigned only when it differs from its default. The approximate
                    // comparison means float noise from the file does not count as a change.
                    if (knob.Entry != null && !Mathf.Approximately(knob.Entry.Value, knob.Default))
                    {
                        knob.Entry.Value = knob.Default;
                    }
                }
            }
        }

        /// <summary>
        /// Add runs from the static field initializers below, and those run in textual order. byMod
        /// and none are declared above every Knob field so that they already exist when the first
        /// Add runs. Moving them below the knobs would leave byMod null during initialisation.
        /// </summary>
        private static Knob Add(string mod, string id, string label, string about, float def, float min, float max, string fmt)
        {
            Knob knob = new Knob { Mod = mod, Id = id, Label = label, About = about, Fmt = fmt, Min = min, Max = max, Default = def };
            List<Knob> knobs;
            // The first knob of a group creates that group's list. Later knobs append to it, so Of
            // lists a group in declaration order, whatever other groups are declared in between.
            if (!byMod.TryGetValue(mod, out knobs))
            {
                byMod[mod] = knobs = new List<Knob>();
            }
            knobs.Add(knob);
            return knob;
        }

        // Write the file entries for every group. An entry already bound is left as it is.
        public static void Bind(ConfigFile config)
        {
            // Every knob is bound, including those of groups whose modifier is never used. The
            // file therefore lists all of them after one call.
            foreach (KeyValuePair<string, List<Knob>> mod in byMod)
            {
                foreach (Knob knob in mod.Value)
                {
                    // A knob that already has an entry is skipped, so calling Bind again, or with
                    // a second file, neither rebinds it nor resets its value.
                    if (knob.Entry == null)
                    {
                        // The key is "Modifier <group> <id>", so the same ID in different groups
                        // (there are many "reach" and "share" knobs) cannot collide. Elemental
                        // knobs are written under group "element", giving for example "Modifier
                        // element share". Min and Max become the accepted range of the entry.
                        knob.Entry = RuntimeSettings.Bind(config, CreatureRarity.Section, "Modifier " + knob.Mod + " " + knob.Id, knob.Default, new ConfigDescription(knob.About, new AcceptableValueRange<float>(knob.Min, knob.Max)));
                    }
                }
            }
        }

        /// <summary>
        /// One tunable number. Mod and Id form its identity and its file key. Label and About are
        /// the English fallbacks for display. Fmt is a numeric format string, where quoted text
        /// such as '×' or ' s' is printed literally.
        /// </summary>
        public sealed class Knob
        {
            public string Mod, Id, Label, About, Fmt;
            public float Min, Max, Default;
            public ConfigEntry<float> Entry;
            /// <summary>
            /// When set, this wins over both the file entry and the default. It is not held to Min
            /// and Max.
            /// </summary>
            public float? TestValue;
            /// <summary>
            /// The order of precedence is test value, then bound entry, then default. Before Bind
            /// the default is used. Example: SwiftSpeed reads 1.4 until bound, then whatever the
            /// file holds.
            /// </summary>
            public float Value { get { return TestValue ?? (Entry == null ? Default : Entry.Value); } }
            // What a person sees, so the text through L: whatever names these in the language's
            // own file takes the place of the English below.
            public string Shown { get { return L.Id("modknob." + Mod + "." + Id, Label); } }
            /// <summary>
            /// The translation key is the display key plus ".about", for example
            /// "modknob.element.share.about".
            /// </summary>
            public string Hint { get { return L.Id("modknob." + Mod + "." + Id + ".about", About); } }
        }

        // SWIFT: how much more ground it covers.
        public static readonly Knob SwiftSpeed = Add("swift", "speed", "Movement speed", "How much faster it moves. 1.40 is half again as fast.", 1.4f, 1f, 4f, "0.00'×'");

        // FURIOUS: how much sooner it strikes again.
        public static readonly Knob FuriousSpeed = Add("furious", "speed", "Attack speed", "How much more often it strikes.", 1.18f, 1f, 4f, "0.00'×'");

        // ARMORED: what a strike is worth against it, and what the armour costs it in speed.
        public static readonly Knob ArmoredTaken = Add("armored", "taken", "Physical damage taken", "Share of physical damage that reaches it. 0.70 means a third less.", 0.7f, 0.05f, 1f, "0.00'×'");
        /// <summary>
        /// This is a multiplier on speed, so below 1 means slower. At 0.85 it moves at 85 percent;
        /// the limit of 0.2 allows it to drop as far as a fifth of normal speed.
        /// </summary>
        public static readonly Knob ArmoredSlow = Add("armored", "slow", "Movement speed", "What the armour costs it in speed.", 0.85f, 0.2f, 1f, "0.00'×'");

        // WARDED: the share of its health kept back as a ward rather than written on it.
        public static readonly Knob WardedShare = Add("warded", "share", "Ward share", "How much of its health is carried as a rune ward instead.", 0.4f, 0f, 0.9f, "0.00");

        // HARDY: what it knits back while it is not being struck at.
        public static readonly Knob HardyPerSecond = Add("hardy", "regen", "Healing per second", "Share of maximum health it knits back each second while nobody strikes it.", 0.02f, 0f, 0.2f, "0.000");

        // BURNING, CHILLING, SHOCKING, VENOMOUS: the element's share of its blow, and what the
        // element is worth against it.
        public static readonly Knob ElementShare = Add("element", "share", "Elemental share", "Share of its blow turned into its element. Common to burning, chilling, shocking and venomous.", 0.22f, 0f, 0.8f, "0.00");
        /// <summary>
        /// At 0.5 a 40-point hit of its own element reaches it as 20. The Min of 0.05 keeps some of
        /// that element always getting through.
        /// </summary>
        public static readonly Knob ElementGuard = Add("element", "guard", "Damage taken from its element", "Share of its own element that reaches it. Common to all four.", 0.5f, 0.05f, 1f, "0.00'×'");

        // GREEDY: what it drinks back of the harm it deals.
        public static readonly Knob GreedyLeech = Add("greedy", "leech", "Life drawn", "Share of the harm it deals that it drinks back.", 0.2f, 0f, 0.9f, "0.00");

        // KEEN: how much farther it sees.
        public static readonly Knob KeenSight = Add("keen", "sight", "Sight range", "How much farther it sees than its kind.", 2f, 1f, 6f, "0.00'×'");

        // STEADFAST: how hard a blow has to land before it staggers.
        public static readonly Knob SteadfastStagger = Add("steadfast", "stagger", "Stagger taken", "Share of stagger that reaches it. 0.34 is three times slower.", 0.34f, 0.05f, 1f, "0.00'×'");

        // PIERCING: armour and resistance its own strikes ignore.
        public static readonly Knob PiercingArmor = Add("piercing", "armor", "Armour ignored", "Points of the target's armour its blow ignores.", 22f, 0f, 95f, "0");
        /// <summary>
        /// Armour is given in points (22 of them), while resistance is given as a share (0.12 means
        /// 12 percent). The two take different formats for that reason.
        /// </summary>
        public static readonly Knob PiercingResist = Add("piercing", "resist", "Resistance ignored", "Share of the target's resistance its blow ignores.", 0.12f, 0f, 0.8f, "0.00");

        // UNBREAKABLE: the largest share of its health any one hit may take from it.
        public static readonly Knob UnbreakableCap = Add("unbreakable", "cap", "Largest single blow", "Share of its maximum health that one blow may ever take.", 0.2f, 0.02f, 1f, "0.00");

        // HEADSMAN: the share of health under which a target counts as wounded, and what the blow
        // is worth against one.
        public static readonly Knob HeadsmanBelow = Add("headsman", "below", "Wounded below", "Health share under which the target counts as wounded.", 0.35f, 0f, 0.9f, "0.00");
        /// <summary>
        /// At 1.75, a 20-point blow on a target under 35 percent health lands as 35.
        /// </summary>
        public static readonly Knob HeadsmanBlow = Add("headsman", "blow", "Finishing blow", "How much harder it hits the wounded.", 1.75f, 1f, 5f, "0.00'×'");

        // EXPLODING: the delay before the burst, its reach and what it is worth.
        public static readonly Knob BlastDelay = Add("blast", "delay", "Fuse", "Seconds between its fall and the burst.", 1.5f, 0.2f, 6f, "0.0' s'");
        public static readonly Knob BlastReach = Add("blast", "reach", "Reach", "Metres the burst covers.", 4f, 1f, 12f, "0.0' m'");
        public static readonly Knob BlastShare = Add("blast", "share", "Force", "Burst damage as a share of its own blow.", 0.6f, 0f, 5f, "0.00'×'");

        // ROTTEN: how long its pool stays, how large and how damaging.
        public static readonly Knob PoolLife = Add("rotten", "life", "Pool lifetime", "Seconds the poison pool stays.", 20f, 2f, 90f, "0' s'");
        public static readonly Knob PoolReach = Add("rotten", "reach", "Pool reach", "Metres the pool covers.", 3f, 1f, 10f, "0.0' m'");
        public static readonly Knob PoolShare = Add("rotten", "share", "Pool damage", "Pool damage as a share of its own blow.", 0.18f, 0f, 3f, "0.00'×'");

        // REEKING: the cloud's reach and what it is worth.
        public static readonly Knob ReekReach = Add("reeking", "reach", "Cloud reach", "Metres the cloud reaches around it.", 3f, 1f, 10f, "0.0' m'");
        public static readonly Knob ReekShare = Add("reeking", "share", "Cloud damage", "Cloud damage as a share of its own blow.", 0.12f, 0f, 3f, "0.00'×'");

        // BLINK: what it does between and during a step, and how far from you it will go.
        public static readonly Knob BlinkEvery = Add("blink", "every", "Between steps", "Seconds it waits before stepping again.", 7f, 2f, 60f, "0.0' s'");
        public static readonly Knob BlinkNear = Add("blink", "near", "Closest step", "Metres from which it will step behind you.", 4f, 1f, 15f, "0.0' m'");
        public static readonly Knob BlinkFar = Add("blink", "far", "Farthest step", "Metres beyond which it will not step.", 25f, 5f, 60f, "0.0' m'");
        /// <summary>
        /// A Min of 0 allows a step with no gathering time at all.
        /// </summary>
        public static readonly Knob BlinkCast = Add("blink", "cast", "Gathering", "Seconds it stands gathering itself before the step. A blow that staggers it breaks the step.", 0.5f, 0f, 3f, "0.00' s'");

        // MIRROR: how often it raises a barrier, how long it lasts and how much of a ranged hit
        // comes back.
        public static readonly Knob MirrorEvery = Add("mirror", "every", "Between barriers", "Seconds between one rune barrier and the next.", 10f, 2f, 60f, "0.0' s'");
        public static readonly Knob MirrorHolds = Add("mirror", "holds", "Barrier lasts", "Seconds the barrier holds.", 2f, 0.5f, 10f, "0.0' s'");
        /// <summary>
        /// The "0%" format multiplies by 100, so the default 0.08 is shown as 8%.
        /// </summary>
        public static readonly Knob MirrorShare = Add("mirror", "share", "Reflected", "Share of a ranged hit thrown back. The hit still lands.", 0.08f, 0f, 1f, "0%");

        // RUNECARVER: how often it carves, how long the mark waits, its reach and what the burst
        // is worth.
        public static readonly Knob CarveEvery = Add("runecarver", "every", "Between runes", "Seconds between one carved rune and the next.", 6f, 2f, 60f, "0.0' s'");
        public static readonly Knob CarveDelay = Add("runecarver", "delay", "Rune delay", "Seconds from carving to the burst.", 1.5f, 0.3f, 6f, "0.0' s'");
        public static readonly Knob CarveReach = Add("runecarver", "reach", "Rune reach", "Metres the rune covers.", 3f, 1f, 10f, "0.0' m'");
        public static readonly Knob CarveRange = Add("runecarver", "range", "Rune casting range", "Metres within which the creature can carve a rune under a player it sees.", 20f, 5f, 60f, "0.0' m'");
        public static readonly Knob CarveShare = Add("runecarver", "share", "Rune damage", "Rune damage as a share of its own blow.", 0.6f, 0f, 5f, "0.00'×'");

        // BOUND: how far its thread reaches and how much of a wound it shares.
        public static readonly Knob BoundReach = Add("bound", "reach", "Thread reach", "Metres within which it finds someone to bind.", 8f, 2f, 30f, "0.0' m'");
        public static readonly Knob BoundShare = Add("bound", "share", "Shared wounds", "Share of its wounds passed along the thread.", 0.5f, 0f, 1f, "0.00");

        // LEADER: its reach, the speed its pack may reach, how long its pack stays lost once it
        // falls, how many minions it keeps and how often it calls a fallen one back.
        public static readonly Knob LeadReach = Add("leader", "reach", "Pack reach", "Metres within which its pack feels it.", 10f, 2f, 40f, "0.0' m'");
        public static readonly Knob LeadHaste = Add("leader", "haste", "Pack speed", "How much faster its pack moves near it.", 1.2f, 1f, 3f, "0.00'×'");
        public static readonly Knob LeadFearFor = Add("leader", "fear", "Fear after its death", "Seconds its pack is lost once it falls.", 3f, 0f, 15f, "0.0' s'");
        /// <summary>
        /// This is a count of halves stored as a float and shown with "0". The Min of 2 means it
        /// always splits into at least two.
        /// </summary>
        public static readonly Knob SplitHalves = Add("splitting", "halves", "Halves", "How many lesser creatures it falls apart into.", 2f, 2f, 5f, "0");
        public static readonly Knob SplitShare = Add("splitting", "share", "Health of a half", "Share of its health each half carries.", 0.5f, 0.1f, 1f, "0.00");
        public static readonly Knob ChargeEvery = Add("charger", "every", "Between rushes", "Seconds after a rush before it can rush again.", 8f, 2f, 60f, "0.0' s'");
        public static readonly Knob ChargeHaste = Add("charger", "haste", "Rush speed", "How much faster it moves while rushing. 2.00 is twice as fast.", 2f, 1f, 4f, "0.00'×'");
        public static readonly Knob ChargeFrom = Add("charger", "from", "Rush from", "Metres from its target beyond which it starts a rush.", 6f, 2f, 30f, "0.0' m'");
        public static readonly Knob ChargeLongest = Add("charger", "longest", "Longest rush", "Seconds a rush lasts at most if it never reaches its target.", 5f, 1f, 20f, "0.0' s'");
        /// <summary>
        /// Leader knobs are declared in two runs with splitting and charger between them. Their
        /// group list still holds all leader knobs together, with reach, haste and fear first.
        /// </summary>
        public static readonly Knob LeadCount = Add("leader", "count", "Minions", "How many minions it keeps around it at once.", 6f, 0f, 12f, "0");
        // How many minions it keeps in a Halls room. Never more than the one above.
        public static readonly Knob LeadCountHalls = Add("leader", "halls-count", "Minions in the Halls", "How many minions it keeps around it at once in a Halls room. Never more than Minions above.", 2f, 0f, 12f, "0");
        public static readonly Knob LeadRespawn = Add("leader", "respawn", "Minion return", "Seconds before it calls one more minion in place of a fallen one.", 20f, 3f, 120f, "0.0' s'");
        public static readonly Knob LeadMinionHealth = Add("leader", "minion-health", "Minion health", "Share of its kind's usual health a minion carries.", 0.6f, 0.1f, 1f, "0.00");
        public static readonly Knob LeadMinionDamage = Add("leader", "minion-damage", "Minion damage", "Share of its kind's usual blow a minion strikes with.", 0.7f, 0.1f, 1f, "0.00");
        public static readonly Knob LeadWake = Add("leader", "wake", "Calls within", "Metres at which a player's presence makes it call its minions.", 40f, 10f, 100f, "0' m'");
        /// <summary>
        /// This counts extra shots on top of the one loosed. At 2 a volley is three shots, and at a
        /// spread of 12 degrees the fan spans 24 degrees.
        /// </summary>
        public static readonly Knob VolleyShots = Add("volley", "shots", "Extra shots", "How many shots it adds to each one it looses.", 2f, 1f, 6f, "0");
        public static readonly Knob VolleySpread = Add("volley", "spread", "Fan width", "Degrees between one shot of the fan and the next.", 12f, 2f, 45f, "0'°'");
        public static readonly Knob VolleyShare = Add("volley", "share", "Damage of an extra shot", "Share of the first shot's damage each extra shot carries.", 0.7f, 0.1f, 1f, "0.00");
        public static readonly Knob RicochetHops = Add("ricochet", "hops", "Jumps", "How many times a shot jumps on to a new target.", 2f, 1f, 6f, "0");
        public static readonly Knob RicochetReach = Add("ricochet", "reach", "Jump reach", "Metres a shot looks for its next target.", 14f, 3f, 40f, "0.0' m'");
        /// <summary>
        /// At 0.75 with two jumps, a 40-point shot deals 40, then 30, then 22.5.
        /// </summary>
        public static readonly Knob RicochetShare = Add("ricochet", "share", "Damage per jump", "Share of its damage a shot keeps on each jump.", 0.75f, 0.1f, 1f, "0.00");
        // A burst where each shot lands.
        public static readonly Knob DetonateReach = Add("detonating", "reach", "Burst reach", "Metres each burst covers.", 2.5f, 0.5f, 8f, "0.0' m'");
        public static readonly Knob DetonateShare = Add("detonating", "share", "Burst damage", "Burst damage as a share of the shot's own damage. Whoever the shot struck takes only the shot.", 0.35f, 0f, 3f, "0.00'×'");
        public static readonly Knob TotemEvery = Add("totemic", "every", "Between totems", "Seconds after a broken shell before it raises totems again.", 45f, 5f, 180f, "0' s'");
        public static readonly Knob TotemNear = Add("totemic", "near", "Closest totem", "Metres from the creature within which no totem stands. Never more than the totem distance.", 5f, 1f, 45f, "0' m'");
        public static readonly Knob TotemFar = Add("totemic", "far", "Totem distance", "Metres from the creature each totem stands. They stand on four sides, so a run from one to the next is longer.", 22f, 6f, 45f, "0' m'");
        public static readonly Knob TotemHealth = Add("totemic", "health", "Totem health", "Health of a totem as a share of the creature's own.", 0.1f, 0.01f, 1f, "0.00");
        public static readonly Knob TotemCalls = Add("totemic", "calls", "Raises within", "Metres from its target within which it raises the totems.", 30f, 5f, 80f, "0' m'");
        public static readonly Knob TotemStray = Add("totemic", "stray", "Stray allowance", "Metres past its farthest totem it may go before it walks back to them.", 10f, 0f, 40f, "0' m'");
        public static readonly Knob UnseenEvery = Add("unseen", "every", "Between fades", "Seconds from its return to the next fade.", 12f, 2f, 90f, "0.0' s'");
        public static readonly Knob UnseenLasts = Add("unseen", "lasts", "Fade lasts", "Seconds it stays a faint silhouette.", 5f, 1f, 30f, "0.0' s'");
        public static readonly Knob BackstabBlow = Add("backstabber", "blow", "Blow from behind", "How much harder it hits a target from behind.", 2f, 1f, 6f, "0.00'×'");
        public static readonly Knob CritChance = Add("critical", "chance", "Critical chance", "Chance of a critical blow.", 0.25f, 0f, 1f, "0.00");
        public static readonly Knob CritBlow = Add("critical", "blow", "Critical damage", "How much harder a critical blow hits.", 2f, 1f, 6f, "0.00'×'");
        public static readonly Knob CurseEvery = Add("curser", "every", "Between curses", "Seconds between one wave of curses and the next.", 14f, 3f, 90f, "0.0' s'");
        public static readonly Knob CurseReach = Add("curser", "reach", "Curse reach", "Metres around it that a wave of curses covers.", 15f, 3f, 40f, "0.0' m'");
        public static readonly Knob CurseLasts = Add("curser", "lasts", "Curse lasts", "Seconds a curse stays on its victim.", 8f, 1f, 40f, "0.0' s'");
        /// <summary>
        /// The Max of 0.75 keeps the base strength under 1. Doubled for stamina recovery it reaches
        /// at most 1.5.
        /// </summary>
        public static readonly Knob CursePower = Add("curser", "power", "Curse strength", "Base strength of a curse: harm taken and dealt, speed, an element's bite. Stamina recovery suffers twice this.", 0.25f, 0.05f, 0.75f, "0.00");
        public static readonly Knob CurseKin = Add("curser", "kin", "Elemental pull", "How many times likelier a curse of its own element is.", 4f, 1f, 20f, "0.0'×'");
        public static readonly Knob LeapEvery = Add("leaper", "every", "Between leaps", "Seconds from one landing to the next leap.", 14f, 3f, 90f, "0.0' s'");
        public static readonly Knob LeapHeight = Add("leaper", "height", "Leap height", "Metres it rises above the line of its leap.", 12f, 3f, 30f, "0.0' m'");
        public static readonly Knob LeapTime = Add("leaper", "time", "Time in the air", "Seconds from take-off to landing: the time you have to step out of the circle.", 1.6f, 0.6f, 4f, "0.0' s'");
        public static readonly Knob LeapReach = Add("leaper", "reach", "Slam reach", "Metres the landing covers.", 4f, 1f, 12f, "0.0' m'");
        public static readonly Knob LeapShare = Add("leaper", "share", "Slam damage", "Slam damage as a share of its own blow.", 0.9f, 0f, 5f, "0.00'×'");
        public static readonly Knob LeapNear = Add("leaper", "near", "Closest leap", "Metres from its target under which it will not leap.", 6f, 2f, 20f, "0.0' m'");
        public static readonly Knob LeapFar = Add("leaper", "far", "Farthest leap", "Metres from its target beyond which it will not leap.", 26f, 8f, 60f, "0.0' m'");
        // Absorb is the share of its harm the shell swallows, fill how much it takes to swell, and
        // the fuse how long the swelling lasts. The cap bounds the burst.
        public static readonly Knob MagmaAbsorb = Add("magmatic", "absorb", "Damage absorbed", "Share of each hit the shell swallows.", 0.95f, 0.1f, 0.99f, "0.00");
        /// <summary>
        /// This is measured against its health and may exceed 1. At 0.5, a creature with 400 health
        /// starts to swell after 200 swallowed damage.
        /// </summary>
        public static readonly Knob MagmaFill = Add("magmatic", "fill", "Shell fills at", "Swallowed damage, as a share of the creature's health, at which the shell starts to swell.", 0.5f, 0.05f, 5f, "0.00");
        public static readonly Knob MagmaFuse = Add("magmatic", "fuse", "Swelling", "Seconds it swells and shakes before the burst: the time to get away.", 1.8f, 0.3f, 6f, "0.0' s'");
        public static readonly Knob MagmaReach = Add("magmatic", "reach", "Burst reach", "Metres the burst covers.", 6f, 1f, 16f, "0.0' m'");
        public static readonly Knob MagmaReturn = Add("magmatic", "return", "Damage thrown back", "Share of the swallowed damage the burst throws out, as fire.", 0.5f, 0f, 3f, "0.00");
        /// <summary>
        /// With a blow of 30, the default cap of 6 limits the burst to 180, however much was
        /// swallowed.
        /// </summary>
        public static readonly Knob MagmaCap = Add("magmatic", "cap", "Largest burst", "The burst never exceeds this many of its own blows.", 6f, 1f, 30f, "0.0'×'");
        public static readonly Knob MagmaBare = Add("magmatic", "bare", "Bare window", "Seconds after the burst during which it has no shell.", 8f, 1f, 60f, "0.0' s'");
        // Quickened: how much sooner its attacks, effects and modifiers come back. 1.00 is no
        // change at all.
        public static readonly Knob QuickRate = Add("quickened", "rate", "Cooldown speed", "How much sooner its attacks, effects and modifiers come back. 1.40 is two fifths faster.", 1.4f, 1f, 4f, "0.00'×'");
        // Deathward's ward passes between the creatures around it. How far a creature can be from
        // it and still be linked, how far below the healthiest a linked one may fall, and how soon
        // it can link new ones after it loses those it had.
        public static readonly Knob DeathwardReach = Add("deathward", "reach", "Ward reach", "Metres around it within which creatures can be linked to it.", 12f, 3f, 40f, "0.0' m'");
        /// <summary>
        /// This also uses "0%", so 0.15 is shown as 15%.
        /// </summary>
        public static readonly Knob DeathwardGap = Add("deathward", "gap", "Health gap", "How far below the healthiest of the group a linked creature can fall, as a share of its health.", 0.15f, 0.02f, 0.5f, "0%");
        /// <summary>
        /// A Min of 0 allows relinking straight away.
        /// </summary>
        public static readonly Knob DeathwardRelink = Add("deathward", "relink", "Relink time", "Seconds after it links creatures before it can link new ones in place of those it lost.", 25f, 0f, 120f, "0' s'");
        // WARCALLER, WINDCALLER, BLOODCALLER, STONECALLER: how far their aura reaches, and what it
        // is worth.
        public static readonly Knob WarReach = Add("warcaller", "reach", "Aura reach", "Metres the aura covers.", 10f, 3f, 30f, "0.0' m'");
        public static readonly Knob WarPower = Add("warcaller", "power", "Damage", "How much harder those under the aura strike.", 1.25f, 1f, 4f, "0.00'×'");
        public static readonly Knob WindReach = Add("windcaller", "reach", "Aura reach", "Metres the aura covers.", 10f, 3f, 30f, "0.0' m'");
        public static readonly Knob WindPower = Add("windcaller", "power", "Speed", "How much faster those under the aura move and strike.", 1.25f, 1f, 3f, "0.00'×'");
        public static readonly Knob BloodReach = Add("bloodcaller", "reach", "Aura reach", "Metres the aura covers.", 10f, 3f, 30f, "0.0' m'");
        public static readonly Knob BloodChance = Add("bloodcaller", "chance", "Critical chance", "Chance of a critical blow for those under the aura.", 0.15f, 0f, 1f, "0.00");
        public static readonly Knob BloodBlow = Add("bloodcaller", "blow", "Critical damage", "How much harder a critical blow hits under the aura.", 1.75f, 1f, 6f, "0.00'×'");
        public static readonly Knob StoneReach = Add("stonecaller", "reach", "Aura reach", "Metres the aura covers.", 10f, 3f, 30f, "0.0' m'");
        /// <summary>
        /// This is a share, not a multiplier above 1. At 0.75, a 40-point hit on a creature under
        /// the aura lands as 30.
        /// </summary>
        public static readonly Knob StoneTaken = Add("stonecaller", "taken", "Damage taken", "Share of damage that reaches those under the aura.", 0.75f, 0.2f, 1f, "0.00'×'");
        // SOULEATER's bonus per creature devoured, and the most it devours.
        public static readonly Knob SoulReach = Add("souleater", "reach", "Feeding reach", "Metres within which it devours a creature that dies. It also needs a creature this near to appear at all.", 14f, 3f, 40f, "0.0' m'");
        public static readonly Knob SoulHealth = Add("souleater", "health", "Health per soul", "Share of its health each devoured creature adds.", 0.12f, 0f, 1f, "0.00");
        public static readonly Knob SoulDamage = Add("souleater", "damage", "Damage per soul", "Share of its damage each devoured creature adds.", 0.08f, 0f, 1f, "0.00");
        /// <summary>
        /// At the defaults, eight souls add 8 × 0.12 = 0.96 to its health share, 0.64 to its damage
        /// share and 0.24 to its size.
        /// </summary>
        public static readonly Knob SoulMost = Add("souleater", "most", "Most souls", "How many creatures it can devour.", 8f, 1f, 30f, "0");
        public static readonly Knob SoulGrowth = Add("souleater", "growth", "Size per soul", "How much bigger each devoured creature makes it.", 0.03f, 0f, 0.1f, "0.00");
        // SUNDERER: what one blow costs, the most a string of them may take, and how soon the
        // armour recovers once they stop.
        public static readonly Knob SunderPerHit = Add("sunderer", "hit", "Crush per blow", "Share of the full crush each blow adds. Keeps one blow from taking all your armour.", 0.15f, 0.01f, 1f, "0.00");
        public static readonly Knob SunderMost = Add("sunderer", "most", "Armour lost at full crush", "Share of your armour gone at full crush.", 0.6f, 0.05f, 0.9f, "0.00");
        public static readonly Knob SunderPause = Add("sunderer", "pause", "Recovery starts after", "Seconds without a blow before the armour starts to recover.", 6f, 0f, 30f, "0.0' s'");
        /// <summary>
        /// At 0.1 a full crush recovers in 10 seconds, counted from when the pause of SunderPause
        /// ends.
        /// </summary>
        public static readonly Knob SunderFade = Add("sunderer", "fade", "Recovery speed", "Share of the full crush that recovers each second.", 0.1f, 0.01f, 1f, "0.00");
        // ROOTCALLER: how many stand around it, how often one strikes under a foe, how large, the
        // most at once, and the health and blow each of one of those carries on its own terms. The
        // root bursting up is telegraphed on the ground a moment first.
        public static readonly Knob RootGuards = Add("rootcaller", "guards", "Roots around it", "How many roots it keeps standing around itself.", 3f, 0f, 8f, "0");
        public static readonly Knob RootEvery = Add("rootcaller", "every", "Between strikes", "Seconds between one root raised under a foe and the next.", 9f, 2f, 60f, "0.0' s'");
        public static readonly Knob RootDelay = Add("rootcaller", "delay", "Warning", "Seconds the ground warns before a root bursts up under a foe.", 1.2f, 0.3f, 4f, "0.0' s'");
        public static readonly Knob RootRange = Add("rootcaller", "range", "Strike range", "Metres within which it raises roots under a foe it sees.", 20f, 5f, 50f, "0' m'");
        public static readonly Knob RootLife = Add("rootcaller", "life", "Root around it lasts", "Seconds a root around it stands before another takes its place.", 20f, 5f, 90f, "0' s'");
        public static readonly Knob RootStrikeLife = Add("rootcaller", "strike-life", "Root under a foe lasts", "Seconds a root raised under a foe stands.", 7f, 2f, 40f, "0' s'");
        /// <summary>
        /// The default of 6 leaves room for the three guards plus three struck roots at once.
        /// </summary>
        public static readonly Knob RootMost = Add("rootcaller", "most", "Most roots", "How many roots it can have standing at once.", 6f, 1f, 16f, "0");
        public static readonly Knob RootHealth = Add("rootcaller", "health", "Root health", "Share of a full root's health one of these carries.", 0.6f, 0.1f, 1f, "0.00");
        public static readonly Knob RootDamage = Add("rootcaller", "damage", "Root damage", "Share of a full root's blow one of these strikes with.", 0.5f, 0.1f, 1f, "0.00");
        public static readonly Knob RootSize = Add("rootcaller", "size", "Root size", "Size of these roots against a full one.", 0.6f, 0.3f, 1f, "0.00");
        // GLUTTON: how soon after one meal another is taken.
        public static readonly Knob GluttonEvery = Add("glutton", "every", "Between meals", "Seconds before this creature can take another of your meals.", 20f, 3f, 120f, "0' s'");
    }
}
