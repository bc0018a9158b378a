/*
 * Keeps one table of named float settings and answers "what is this value now" for the rest of the
 * mod. The hard-coded knob array is joined with each module's own knob list into one array when
 * the type is first touched, and a dictionary keyed by id is built from that array. Of looks up
 * the id in the current edit set first and falls back to the knob's Base, and returns 0 when
 * neither has the id. The edit set is never changed in place: TestSet and Adopt each swap in a
 * whole dictionary and bump Version, so cached readers know to re-read. AddLate adds knobs to the
 * id index only, so they can be found and read but are never listed.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace PassiveTree
{
    /// <summary>
    /// Every number the mod uses besides the mods' own rolled values, as one list: each value has an id,
    /// a title and a unit for the settings panel, the Stat whose code reads it, and a default (Base).
    /// The list is the values right here plus each module's own Knobs.
    /// 
    /// The current value is Of(id): the player's edit if there is one, the knob's Base otherwise.
    /// </summary>
    public static partial class Tunables
    {
        /// <summary>Every value on the panel, in order.</summary>
        public static IEnumerable<Knob> All => every;

        /// <summary>Late-loading modules make their knobs findable by id here.</summary>
        internal static void AddLate (IEnumerable<Knob> knobs)
        {
            // Walks the late list once and indexes each knob by its Id. Only the id dictionary
            // grows; the every array is fixed when the type is first touched, so these knobs show
            // up in Find and Of but never in All, For or Has. A knob whose id is already indexed,
            // whether it came from the main table or from an earlier AddLate call, is skipped
            // without notice, so the first registration of an id always wins. A null list, a null
            // knob or a null Id throws from the loop or from the dictionary before anything past
            // that point is added.
            foreach (var k in knobs)
                if (!byId.ContainsKey (k.Id))
                    byId[k.Id] = k;
        }

        /// <summary>Every value a given stat supplies (a stat no value supplies reads as off).</summary>
        public static IEnumerable<Knob> For (Stat s)
        {
            // Lazy iterator: nothing runs until the caller enumerates, and every enumeration scans
            // the whole every array again in its fixed order. Hard-coded knobs come first, then
            // each module's list in the order they are joined below. Because the scan covers only
            // every, knobs added through AddLate never appear here even when their Owner matches.
            // A stat that owns no knob gives an empty sequence, not null. For example,
            // For(Stat.FistDash) yields fist.dash-range and then fist.free-step, in table order.
            foreach (var k in every)
                if (k.Owner == s)
                    yield return k;
        }

        /// <summary>True when the stat is given by at least one value here.</summary>
        public static bool Has (Stat s)
        {
            // Same scan as For, but it stops at the first knob whose Owner matches the stat and
            // returns true. A caller that only needs to know whether any value backs a stat can
            // use this without building a sequence. Many unrelated knobs share one owner
            // (Stat.Thorns carries the enemy effect, grouping and gravity values, and Stat.Limit
            // carries many skill values), so Has(Stat.Thorns) is true because of those entries
            // alone. Like For, it never sees knobs that were only indexed through AddLate.
            foreach (var k in every)
                if (k.Owner == s)
                    return true;
            // Reached only after every entry of the every array has been checked without a match.
            // A stat that is backed only by late-added knobs also ends here and reads as false.
            return false;
        }

        /// <summary>A value by id; null when no such value exists.</summary>
        public static Knob Find (string id)
            => id != null && byId.TryGetValue (id, out var k) ? k : null;

        /// <summary>The current value: the player's choice, or the value's own Base.</summary>
        public static float Of (string id)
            => edits.TryGetValue (id, out var v) ? v : (byId.TryGetValue (id, out var k) ? k.Base : 0f);

        /// <summary>How many values the player has changed this session.</summary>
        public static int Edited => edits.Count;

        /// <summary>Sets one edit without saving or announcing it. <paramref name="v"/> null clears the
        /// edit.</summary>
        internal static void TestSet (string id, float? v)
        {
            // Builds a full copy of the current edits rather than changing the live dictionary.
            // Any reader already holding the old reference, and any dictionary the caller passed
            // to Adopt earlier, stay exactly as they were. Each call copies every existing entry,
            // so the cost grows with the number of edits. The id is neither checked against byId
            // nor tested for null here: an edit for an id with no knob is kept, counts in Edited
            // and is returned by Of, and a null id throws from the dictionary before anything is
            // swapped.
            var copy = new Dictionary<string, float> (edits);
            // HasValue selects between setting and clearing. Setting overwrites any earlier edit
            // for the same id. Clearing an id that has no edit is a no-op on the copy, but the
            // swap and the Version bump below still happen.
            if (v.HasValue)
                copy[id] = v.Value;
            else
                copy.Remove (id);
            // The finished copy replaces edits in a single reference assignment. Of therefore sees
            // either the old set or the new one and never a half-changed dictionary. Nothing is
            // saved or sent anywhere; the change lives only in this field until something else
            // calls Adopt.
            edits = copy;
            // Incremented on every call, including a clear that removed nothing, so modules
            // holding their own copies re-read even when no value changed. Example: with no edits,
            // Of("mine.limit") is 8; after TestSet("mine.limit", 12f) it is 12 and Version has
            // gone up by one; after TestSet("mine.limit", null) it is 8 again and Version has gone
            // up once more.
            Version++;
        }
        /// <summary>
        /// Maps knob id to the player's value, stored in the same units as Base (a Pct knob's 0.25
        /// means 25%). The field is not readonly because TestSet and Adopt replace it as a whole
        /// instead of editing it. Its initializer runs before known, every and byId because static
        /// initializers run in textual order, so Of never finds it null. Keys may name ids that no
        /// knob has.
        /// </summary>
        static Dictionary<string, float> edits = new Dictionary<string, float> ();

        /// <summary>How many times the edits have been replaced this session. Modules that keep their
        /// own copy of a value compare against it and re-read a changed one.</summary>
        public static int Version { get; private set; }

        /// <summary>Swaps in a set of edits (null - none).</summary>
        public static void Adopt (Dictionary<string, float> values)
        {
            // Takes the caller's dictionary by reference, without copying it. The caller's later
            // changes to that object are therefore visible through Of at once, but they do not
            // bump Version, so modules caching by Version will not notice them; only another Adopt
            // or a TestSet, which copies before editing, moves Version on. Null installs a fresh
            // empty set, after which Of returns every knob's Base and Edited is 0.
            edits = values ?? new Dictionary<string, float> ();
            // Bumped even when the same dictionary object is adopted again, so any Adopt call
            // makes caching modules refresh.
            Version++;
        }

        /// <summary>One tunable: the value, what it means where it shows, the Stat whose code reads it.</summary>
        public sealed partial class Knob
        {
            /// <summary>
            /// Key in the id index and in the edit set. It must be unique across the hard-coded
            /// table and every module list joined into every, because the dictionary is built with
            /// ToDictionary, which throws on a repeated key.
            /// </summary>
            public readonly string Id;
            /// <summary>
            /// Text for the settings panel only. Nothing in this class reads it, and several titles
            /// carry their own explanation of the unit or scale in parentheses.
            /// </summary>
            public readonly string Title;
            /// <summary>
            /// Suffix shown beside the value, such as "m", "s", "x" or "°/s". Both null and the
            /// empty string appear in the table for "no unit", so code that displays it has to
            /// treat the two the same. Pct knobs mostly leave it null or empty because the percent
            /// sign comes from Pct.
            /// </summary>
            public readonly string Unit;
            /// <summary>
            /// The stat For and Has match on. It groups knobs for those lookups and does not limit
            /// who may read a value: Of works by id alone, whatever the owner.
            /// </summary>
            public readonly Stat Owner;
            /// <summary>
            /// Fallback that Of returns when the edit set has no entry for this id. Edits never
            /// overwrite it, so clearing an edit always restores this number. Integer literals in
            /// the table, such as 5 or 900, are converted to float here.
            /// </summary>
            public readonly float Base;
            /// <summary>True - the value is a share, shown and edited in percent.</summary>
            public readonly bool Pct;
            /// <summary>
            /// Parameter order (id, owner, title, value, pct, unit) differs from the order the
            /// fields are declared in. A new table row must follow this order: for example,
            /// swapping the float value and the bool pct would not compile, but putting the title
            /// where the id should go would compile and produce a wrong id.
            /// </summary>
            public Knob (string id, Stat owner, string title, float value, bool pct = false, string unit = null)
            {
                // Copies each argument straight into its readonly field with no checks. A null or
                // repeated id is not caught here; a repeated id surfaces only when the id
                // dictionary is built, and a null id fails there as well. The value parameter
                // becomes Base.
                Id = id; Owner = owner; Title = title; Base = value; Pct = pct; Unit = unit;
            }
        }

        // ------------------------------------------------------------------------------------------

        /// <summary>
        /// The values held here, each with the Stat it supplies.
        /// </summary>
        static readonly Knob[] known = new Knob[]
        {
            // Vanilla grades: Slightly resistant, Resistant, Very resistant, Immune as resistance shares
            new Knob ("resist.vanilla.slight",   Stat.ResistancePct, "Vanilla grades: Slightly resistant gives this many resistance points", 0.1f, true, null),
            new Knob ("resist.vanilla.resistant", Stat.ResistancePct, "Vanilla grades: Resistant gives this many resistance points", 0.2f, true, null),
            new Knob ("resist.vanilla.very",     Stat.ResistancePct, "Vanilla grades: Very resistant gives this many resistance points", 0.3f, true, null),
            new Knob ("resist.vanilla.immune",   Stat.ResistancePct, "Vanilla grades: Immune gives this many resistance points (and is no longer complete immunity)", 0.5f, true, null),

            // Enemy effects: how much of a creature's brightness its attacks keep
            new Knob ("modfx.night-keep",   Stat.Thorns, "Enemy effects: share of their brightness kept at full night or in the dark", 0.22f, true,  null),
            new Knob ("modfx.far-keep",     Stat.Thorns, "Enemy effects: share of their brightness kept at long range",                0.30f, true,  null),
            new Knob ("modfx.near",         Stat.Thorns, "Enemy effects: distance from the camera up to which brightness is not reduced", 12f, false, "m"),
            new Knob ("modfx.far",          Stat.Thorns, "Enemy effects: distance at which they reach the long-range share",              60f, false, "m"),
            new Knob ("modfx.area-floor",   Stat.Thorns, "Enemy effects: harmful ground areas and explosions never fall below this share of brightness", 0.35f, true, null),
            new Knob ("modfx.warn-floor",   Stat.Thorns, "Enemy effects: warnings of an incoming blow never fall below this share of brightness",       0.55f, true, null),
            new Knob ("modfx.crowd-cap",    Stat.Thorns, "Enemy effects: overlapping effects share a brightness budget of this many full effects",      1.8f, false, "x"),
            new Knob ("modfx.crowd-floor",  Stat.Thorns, "Enemy effects: the budget never takes one effect below this share of brightness", 0.30f, true, null),

            // Enemy modifier grouping: shells / auras+links / summons+ground are groups
            new Knob ("modgroup.shell.one", Stat.Thorns, "Enemy modifiers: shells one enemy can roll", 1, false, null),
            new Knob ("modgroup.aura.one", Stat.Thorns, "Enemy modifiers: auras and links one enemy can roll", 2, false, null),
            new Knob ("modgroup.summon.one", Stat.Thorns, "Enemy modifiers: summons and ground effects one enemy can roll", 3, false, null),

            // Nearby-mod limits
            new Knob ("modgroup.shell.near", Stat.Thorns, "Enemy modifiers: shells rolled within the radius, in total", 3, false, null),
            new Knob ("modgroup.aura.near", Stat.Thorns, "Enemy modifiers: auras and links rolled within the radius, in total", 2, false, null),
            new Knob ("modgroup.summon.near", Stat.Thorns, "Enemy modifiers: summons and ground effects rolled within the radius, in total", 2, false, null),
            new Knob ("modgroup.radius", Stat.Thorns, "Enemy modifiers: radius of the nearby limits around an enemy that appears", 40f, false, "m"),

            // Enemy-only modifiers
            new Knob ("deathward.links",   Stat.Thorns, "Enemy Deathward: how many other creatures one bearer can link",           5, false, null),
            new Knob ("gravitic.every",    Stat.Thorns, "Enemy Gravitic: seconds between pulses",                                   7f, false, "s"),
            new Knob ("gravitic.warn",     Stat.Thorns, "Enemy Gravitic: seconds it gathers itself before the pulse (the ground warns)", 0.7f, false, "s"),
            new Knob ("gravitic.pull",     Stat.Thorns, "Enemy Gravitic: seconds one pulse drags",                                  0.6f, false, "s"),
            new Knob ("gravitic.reach",    Stat.Thorns, "Enemy Gravitic: radius of the pulse",                                      9f, false, "m"),
            new Knob ("gravitic.speed",    Stat.Thorns, "Enemy Gravitic: peak drag speed of the pulse (it eases in and out)",       8f, false, "m/s"),
            new Knob ("gravitic.near",     Stat.Thorns, "Enemy Gravitic: the drag stops this close to the creature",                2f, false, "m"),
            new Knob ("voidcaller.every",  Stat.Thorns, "Enemy Voidcaller: seconds between casts",                                 10f, false, "s"),
            new Knob ("voidcaller.warn",   Stat.Thorns, "Enemy Voidcaller: seconds the ground warns before a hole opens",          1f, false, "s"),
            new Knob ("voidcaller.lasts",  Stat.Thorns, "Enemy Voidcaller: seconds a black hole stays open",                       4f, false, "s"),
            new Knob ("voidcaller.radius", Stat.Thorns, "Enemy Voidcaller: radius of a black hole",                                5f, false, "m"),
            new Knob ("voidcaller.speed",  Stat.Thorns, "Enemy Voidcaller: pull speed at the heart of a hole (fades to nothing at the edge)", 7f, false, "m/s"),
            new Knob ("voidcaller.swirl",  Stat.Thorns, "Enemy Voidcaller: share of the pull that goes sideways, so you spiral in", 0.35f, true, null),
            new Knob ("voidcaller.count",  Stat.Thorns, "Enemy Voidcaller: holes per cast - the first under a foe, the rest around the creature", 2, false, null),
            new Knob ("voidcaller.range",  Stat.Thorns, "Enemy Voidcaller: metres within which it casts under a foe it sees",       20f, false, "m"),
            new Knob ("voidcaller.spread", Stat.Thorns, "Enemy Voidcaller: distance from the creature of the holes not under a foe (give or take a third)", 6f, false, "m"),

            // Enemy gravity against a dodging or airborne target
            new Knob ("gravity.dodge", Stat.Thorns, "Enemy gravity: share of the pull that still acts during a dodge roll", 0.3f, true,  null),
            new Knob ("gravity.air",   Stat.Thorns, "Enemy gravity: how fast the pull takes over the velocity of a foe in the air (share per second)", 3f, false, "/s"),

            // Character crafting: level lives in the char file, the curve is not
            new Knob ("craft.curve.quadratic", Stat.Limit, "Craft levels: the quadratic term of the XP curve - the higher, the dearer each later level", 3f, false, null),

            // Effects of recent blocks: the window the mods count blocks over
            new Knob ("blocks.recent-window", Stat.Thorns, "Recent blocks: how long a block counts for «per recent block» rows", 4f, false, "s"),

            // Haste / Furor: the self buffs the crafted gems give
            new Knob ("haste.move-speed", Stat.BuffChance, "Haste: increased movement speed while it lasts", 0.20f, true, null),
            new Knob ("haste.duration", Stat.BuffChance, "Haste: seconds it lasts once gained (buff duration rows lengthen it); gaining it again starts it over", 3f, false, "s"),
            new Knob ("furor.skill-speed", Stat.BuffChance, "Furor: increased skill speed while it lasts", 0.15f, true, null),
            new Knob ("furor.duration", Stat.BuffChance, "Furor: seconds it lasts once gained (buff duration rows lengthen it); gaining it again starts it over", 3f, false, "s"),
            new Knob ("kill.nearby-radius", Stat.BuffChance, "Nearby kill: an enemy credited to you dies within this distance of you", 10f, false, "m"),
            new Knob ("blocks.recent-icd", Stat.Thorns, "Recent blocks: a block inside this many seconds of the last counted one adds no stack", 0.25f, false, "s"),

            // Spending rune shield to pay damage
            new Knob ("shield.spend-window", Stat.SpentShieldToHit, "Spent rune shield: seconds the next hit has to take it", 3f, false, "s"),

            // Recoup: damage recovered as health
            new Knob ("recoup.seconds", Stat.Recoup, "Recovered damage: the share of damage taken comes back as health over this time", 4f, false, "s"),
            new Knob ("recoup.cap", Stat.Recoup, "Recovered damage: the most of one damage type that comes back, whatever the sum of the rows", 0.4f, true, null),

            // Created ground
            new Knob ("groundfield.base-limit", Stat.CreateGround, "Base simultaneous ground patches", 1f, false, null),
            new Knob ("groundfield.radius", Stat.CreateGround, "Base ground radius", 2f, false, "m"),
            new Knob ("groundfield.duration", Stat.CreateGround, "Base ground duration", 4f, false, "s"),
            new Knob ("groundfield.damage-share", Stat.CreateGround, "Source damage dealt per second", 0.2f, true, null),
            new Knob ("groundfield.buildup-share", Stat.CreateGround, "Source damage used for buildup per second", 0.2f, true, null),
            new Knob ("groundfield.tick", Stat.CreateGround, "Logical ground tick", 0.2f, false, "s"),
            new Knob ("groundfield.sliding-friction", Stat.CreateGround, "Chilled ground friction multiplier", 0.15f, false, null),
            new Knob ("groundfield.sliding-steering", Stat.CreateGround, "Chilled ground steering multiplier", 0.35f, false, null),

            // Absorbed ground infusion
            new Knob ("infusion.base-limit", Stat.AbsorbGround, "Base stored infusion units", 10f, false, null),
            new Knob ("infusion.duration", Stat.AbsorbGround, "Base infusion duration", 10f, false, "s"),
            new Knob ("infusion.absorption-area", Stat.AbsorbGround, "Base area absorbed per second", 6f, false, "m²/s"),
            new Knob ("infusion.area-per-unit", Stat.AbsorbGround, "Area per infusion unit", 2f, false, "m²"),
            new Knob ("infusion.damage-per-unit", Stat.AbsorbGround, "Source damage stored per infusion unit", 0.06f, true, null),
            new Knob ("infusion.fx-loop-volume", Stat.AbsorbGround, "Absorption: loop sound volume", 0.22f, true, ""),
            new Knob ("infusion.fx-cue-volume", Stat.AbsorbGround, "Absorption: full and release cue volume", 0.50f, true, ""),

            // Ailments
            new Knob ("shock.duration", Stat.AilmentEffectPct, "Base shock duration", 3f, false, "s"),
            new Knob ("shock.base", Stat.AilmentEffectPct, "Base shock: increased damage taken", 0.20f, true, null),
            new Knob ("shock.maximum", Stat.AilmentEffectPct, "Base maximum shock", 0.50f, true, null),
            new Knob ("shock.stagger-scale", Stat.AilmentEffectPct, "Shock stagger taken per unit of shock", 1f, false, null),
            new Knob ("ailment.burning.dps-share", Stat.AilmentDamagePct, "Base burning damage per second from source", 0.25f, true, null),
            new Knob ("ailment.burning.duration", Stat.AilmentDamagePct, "Base burning duration", 4f, false, "s"),
            new Knob ("ailment.poison.dps-share", Stat.AilmentDamagePct, "Base poison damage per second from source", 0.15f, true, null),
            new Knob ("ailment.poison.duration", Stat.AilmentDamagePct, "Base poison duration", 4f, false, "s"),
            new Knob ("ailment.poison.base-limit", Stat.AilmentDamagePct, "Base active poisons per attacker-target", 3f, false, null),
            new Knob ("ailment.bleeding.dps-share", Stat.AilmentDamagePct, "Base bleeding damage per second from source", 0.20f, true, null),
            new Knob ("ailment.bleeding.duration", Stat.AilmentDamagePct, "Base bleeding duration", 4f, false, "s"),
            new Knob ("ailment.flammability.per-threshold", Stat.AilmentBuildPct, "Flammability per 100% of the ailment threshold dealt as fire", 0.20f, true, null),
            new Knob ("ailment.conductivity.per-threshold", Stat.AilmentBuildPct, "Conductivity per 100% of the ailment threshold dealt as lightning", 0.25f, true, null),
            new Knob ("ailment.layer.duration", Stat.AilmentBuildPct, "How long one flammability/conductivity layer lasts", 8f, false, "s"),
            new Knob ("ailment.layer.ground-threshold", Stat.AilmentBuildPct, "Ground effects ignite/shock once layers reach", 0.5f, true, null),
            new Knob ("ailment.flammability.tared", Stat.AilmentBuildPct, "Flammability of a target covered in tar", 0.30f, true, null),
            new Knob ("ailment.flammability.wet", Stat.AilmentBuildPct, "Flammability layers on a wet target", 0.50f, true, null),
            new Knob ("ailment.bleeding.base-chance", Stat.AilmentBuildPct, "Base chance of a slashing hit to bleed", 0f, true, null),
            new Knob ("ailment.poison.base-chance", Stat.AilmentBuildPct, "Base chance of a poison hit to poison", 0f, true, null),
            new Knob ("ailment.bleeding.pierce-share", Stat.AilmentSource, "Piercing bleeding: share of piercing damage counted", 0.5f, true, null),

            // Radii, durations and shares the gem and item rolls reach through Tunables.Of
            new Knob ("bleed.burst-radius", Stat.BleedBurstPct, "Blood Burst base radius", 4f, false, "m"),
            new Knob ("fist.dash-range", Stat.FistDash, "Dash Punch aimed range", 7f, false, "m"),
            new Knob ("fist.free-step", Stat.FistDash, "Dash Punch untargeted step", 2f, false, "m"),
            new Knob ("knockback.wave-radius", Stat.KnockbackWave, "Knockback Wave base radius", 3.5f, false, "m"),
            new Knob ("knockback.wave-share", Stat.KnockbackWave, "Knockback Wave strength", 0.5f, true, ""),
            new Knob ("knockback.strong", Stat.KnockbackStagger, "Toppling Blow outgoing knockback threshold", 40f, false, ""),
            new Knob ("bomb.mine-life", Stat.BombMine, "Mine lifetime", 45f, false, "s"),
            new Knob ("mine.arm", Stat.BombMine, "Mine: arming time after it settles (a mine that is not armed yet ignores enemies and chains)", 1f, false, "s"),
            new Knob ("mine.fuse", Stat.BombMine, "Mine: delay from being triggered (an enemy in range or a chain) to the explosion; grows with mine delay rows", 0.35f, false, "s"),
            new Knob ("mine.chain-gap", Stat.BombMine, "Mine: extra delay between the mines one explosion sets off, nearest first", 0.12f, false, "s"),
            new Knob ("mine.limit", Stat.BombMine, "Mine: most armed or arming mines per player (+ limit rows with the mine chip); the oldest over it fizzles without exploding", 8f, false, ""),
            new Knob ("mine.sensor", Stat.BombMine, "Mine: trigger radius as a share of its blast radius", 0.8f, true, null),
            new Knob ("mine.sensor-min", Stat.BombMine, "Mine: smallest trigger radius", 1.5f, false, "m"),
            new Knob ("mine.scan", Stat.BombMine, "Mine: how often the mines look for enemies (one pass for all of a player's mines)", 0.2f, false, "s"),
            new Knob ("echoes.damage", Stat.EchoThrusts, "Echo strikes: damage of each echo strike as a share of the attack's own blow", 0.5f, true, null),
            new Knob ("echoes.first", Stat.EchoThrusts, "Echo strikes: delay from the attack to its first echo strike", 0.15f, false, "s"),
            new Knob ("echoes.gap", Stat.EchoThrusts, "Echo strikes: gap between echo strikes of one series", 0.14f, false, "s"),
            new Knob ("echoes.reach", Stat.EchoThrusts, "Echo strikes: they reach this far from the attacker (grows with melee range); a target further away ends the series", 5f, false, "m"),
            new Knob ("echoes.pierce-width", Stat.EchoThrusts, "Echo strikes that pierce: half-width of the line behind the target they go through", 0.7f, false, "m"),
            new Knob ("pierce.ramp-cap", Stat.PierceRamp, "Mounting pierce: the most the damage of a piercing blow grows to, as a multiplier", 2.2f, false, "x"),
            new Knob ("storm.presence", Stat.ThunderWill, "Presence: horizontal radius around you (grows with presence range - range rows with the nearby chip)", 12f, false, "m"),
            new Knob ("storm.presence-height", Stat.ThunderWill, "Presence: how far above or below you an enemy still counts", 8f, false, "m"),
            new Knob ("trinket.aura-radius", Stat.TrinketAura, "Trinket aura radius", 6f, false, "m"),
            new Knob ("trinket.aura-grace", Stat.TrinketAura, "Trinket aura delivery grace", 0.25f, false, "s"),
            new Knob ("trinket.aura-pulse", Stat.TrinketAura, "Trinket aura pulse interval", 0.5f, false, "s"),
            // Summons: health held instead of eitr
            new Knob ("summon.reserve-health-rate", Stat.BloodReserve, "Minions reserving health: health held per point of eitr they would hold", 1f, false, "x"),
            // One value per summon: eitr reservation and power multipliers
            new Knob ("summon.reserve.PT_StaffBoneCall", Stat.ReservationEfficiencyPct, "Bone Call (Meadows, swarm): eitr held per thrall", 5f, false, "eitr"),
            new Knob ("summon.reserve.PT_StaffGraveCall", Stat.ReservationEfficiencyPct, "Grave Call (Black Forest, elite): eitr held per thrall", 30f, false, "eitr"),
            new Knob ("summon.reserve.PT_StaffBarrowCall", Stat.ReservationEfficiencyPct, "Barrow Call (Swamp, swarm): eitr held per thrall", 15f, false, "eitr"),
            new Knob ("summon.reserve.PT_StaffFrostboneCall", Stat.ReservationEfficiencyPct, "Frostbone Call (Mountains, elite): eitr held per thrall", 100f, false, "eitr"),
            new Knob ("summon.reserve.PT_StaffWarboneCall", Stat.ReservationEfficiencyPct, "Warbone Call (Plains, swarm): eitr held per thrall", 35f, false, "eitr"),
            new Knob ("summon.reserve.StaffSkeleton", Stat.ReservationEfficiencyPct, "Dead Raiser (Mistlands, swarm): eitr held per skeleton", 50f, false, "eitr"),
            new Knob ("summon.reserve.StaffGreenRoots", Stat.ReservationEfficiencyPct, "Staff of the Wild (Ashlands, swarm): eitr held per root", 45f, false, "eitr"),
            new Knob ("summon.reserve.StaffRedTroll", Stat.ReservationEfficiencyPct, "Trollstav (Ashlands, elite): eitr held per troll", 300f, false, "eitr"),
            new Knob ("summon.reserve.StaffSpiritCaller", Stat.ReservationEfficiencyPct, "Spirit Caller (Deep North, elite): eitr held per spirit", 450f, false, "eitr"),
            new Knob ("summon.power-damage.StaffSkeleton", Stat.ReservationEfficiencyPct, "Dead Raiser skeleton: damage multiplier", 1f, false, "x"),
            new Knob ("summon.power-health.StaffSkeleton", Stat.ReservationEfficiencyPct, "Dead Raiser skeleton: health multiplier", 1f, false, "x"),
            // Skeleton form: what each playable skeleton variant's ranged attack deals
            new Knob ("skeleton-form.archer-damage", Stat.ReservationEfficiencyPct, "Barrow Volley: skeleton archer's pierce damage from its own weapon's damage", 1, false, "x"),
            new Knob ("skeleton-form.mage-damage", Stat.ReservationEfficiencyPct, "Seidr of the Silent: skeleton mage's fireball fire damage from its own weapon's damage", 1, false, "x"),
            new Knob ("skeleton-form.mage-blast", Stat.ReservationEfficiencyPct, "Seidr of the Silent: fireball blast radius", 2.5f, false, "m"),
            new Knob ("skeleton-form.mage-interval", Stat.ReservationEfficiencyPct, "Seidr of the Silent: seconds between a skeleton mage's casts", 4f, false, "s"),
            new Knob ("summon.power-damage.StaffGreenRoots", Stat.ReservationEfficiencyPct, "Staff of the Wild root: damage multiplier", 1f, false, "x"),
            new Knob ("summon.power-damage.PT_StaffRot", Stat.ReservationEfficiencyPct, "Rotstaff root: damage multiplier on top of its staff's biome", 1f, false, "x"),
            new Knob ("summon.power-health.PT_StaffRot", Stat.ReservationEfficiencyPct, "Rotstaff root: health multiplier on top of its staff's biome", 1f, false, "x"),
            new Knob ("summon.power-health.StaffGreenRoots", Stat.ReservationEfficiencyPct, "Staff of the Wild root: health multiplier", 1f, false, "x"),
            new Knob ("summon.power-damage.StaffRedTroll", Stat.ReservationEfficiencyPct, "Trollstav troll: damage multiplier", 3f, false, "x"),
            new Knob ("summon.power-health.StaffRedTroll", Stat.ReservationEfficiencyPct, "Trollstav troll: health multiplier", 1f, false, "x"),
            new Knob ("summon.power-damage.StaffSpiritCaller", Stat.ReservationEfficiencyPct, "Spirit Caller spirit: damage multiplier", 2f, false, "x"),
            new Knob ("summon.power-health.StaffSpiritCaller", Stat.ReservationEfficiencyPct, "Spirit Caller spirit: health multiplier", 1f, false, "x"),
            // A share of a minion's maximum health dealt as fire when it explodes
            new Knob ("minion.instability-share", Stat.MinionInstability, "Minion Instability: share of the minion's maximum health dealt as fire", 0.33f, true, ""),
            new Knob ("minion.instability-radius", Stat.MinionInstability, "Minion Instability: explosion radius", 3f, false, "m"),
            // Weapon throw
            new Knob ("throw.cost-vs-primary", Stat.WeaponThrow, "Weapon throw: stamina at least this many ordinary attacks of the weapon (a throw is its second attack)", 2f, false, "x"),
            new Knob ("throw.slam-damage", Stat.WeaponThrow, "A thrown club, mace or sledge slams where it strikes the ground (each bounce again): share of the weapon's damage", 1f, true, null),
            // Recall Throw
            new Knob ("throw.recall.range", Stat.RecallThrow, "Recall Throw: how far the thrown weapon flies straight before it falls", 40f, false, "m"),
            new Knob ("throw.recall.eitr", Stat.RecallThrow, "Recall Throw: eitr per second while block calls the weapon back", 8f, false, "/s"),
            new Knob ("throw.recall.start-eitr", Stat.RecallThrow, "Recall Throw: eitr needed to start calling the weapon back", 4f, false, ""),
            new Knob ("throw.recall.speed", Stat.RecallThrow, "Recall Throw: how fast the called weapon flies back", 30f, false, "m/s"),
            new Knob ("throw.recall.damage", Stat.RecallThrow, "Recall Throw: share of the throw's damage the weapon deals on the way back", 1f, false, "x"),
            new Knob ("throw.recall.pickup", Stat.RecallThrow, "Recall Throw: a stuck or fallen weapon flies back into the hand by itself when its owner comes this close", 3.0f, false, "m"),
            new Knob ("throw.recall.club-gravity", Stat.RecallThrow, "Throw the Club: gravity of a bounced club (the throw itself flies straight), so it comes down again like a ball", 18f, false, "m/s²"),
            new Knob ("throw.recall.leash", Stat.RecallThrow, "Recall Throw: farther than this from its owner the weapon returns to its cell by itself", 150f, false, "m"),
            // Cyclone
            new Knob ("cyclone.radius", Stat.Cyclone, "Cyclone: radius of the spin's blows before area rows", 3f, false, "m"),
            new Knob ("cyclone.speed", Stat.Cyclone, "Cyclone: attack speed multiplier while spinning", 0.5f, false, "x"),
            new Knob ("cyclone.move", Stat.Cyclone, "Cyclone: movement speed multiplier while spinning", 0.5f, false, "x"),
            new Knob ("cyclone.turn", Stat.Cyclone, "Cyclone: how fast the spin's walk turns toward the camera", 240f, false, "°/s"),
            new Knob ("cyclone.stamina", Stat.Cyclone, "Cyclone: stamina per second, in the weapon's attack costs", 1f, false, "x/s"),
            // Storm Flurry
            new Knob ("flurry.every", Stat.HitCadence, "Storm Flurry: every Nth punch calls the storm bolt", 4, false, null),
            new Knob ("flurry.strike", Stat.HitCadence, "Storm Flurry: the bolt's share of the punch's damage", 0.8f, true, null),
            new Knob ("flurry.radius", Stat.HitCadence, "Storm Flurry: radius of the bolt's strike before area rows", 2f, false, "m"),
            new Knob ("flurry.delay", Stat.HitCadence, "Storm Flurry: seconds from the punch to the bolt", 0.15f, false, "s"),
            // Final Palm
            new Knob ("palm.execute", Stat.Execute, "Final Palm: executes enemies at or below this share of maximum health", 0.15f, true, null),
            new Knob ("palm.speed", Stat.Execute, "Final Palm: pace of the palm's clip against the attack's speed", 0.75f, false, "x"),
            // Torch Breath
            new Knob ("firebreath.range", Stat.TorchBurnPct, "Torch Breath: length of the flame cone before range rows", 5f, false, "m"),
            new Knob ("firebreath.angle", Stat.TorchBurnPct, "Torch Breath: the flame cone, degrees", 35f, false, "°"),
            new Knob ("firebreath.tick", Stat.TorchBurnPct, "Torch Breath: seconds between the flame's blows", 0.25f, false, "s"),
            new Knob ("firebreath.stamina", Stat.TorchBurnPct, "Torch Breath: stamina per second, in the torch's attack costs", 1f, false, "x/s"),
            new Knob ("firebreath.durability", Stat.TorchBurnPct, "Torch Breath: torch durability lost per second of breathing", 4f, false, "/s"),
            // Infernal Cry
            new Knob ("cry.radius", Stat.ProvokeOnHit, "Infernal Cry: radius of the roar before area rows", 7f, false, "m"),
            new Knob ("cry.taunt", Stat.ProvokeOnHit, "Infernal Cry: seconds the roar provokes enemies", 3f, false, "s"),
            new Knob ("cry.window", Stat.ProvokeOnHit, "Infernal Cry: a provoked enemy dying within this many seconds explodes", 4f, false, "s"),
            new Knob ("cry.stamina", Stat.ProvokeOnHit, "Infernal Cry: stamina of a roar at level 1 (the gem's level adds its cost growth)", 20, false, null),
            // Rock Spikes
            new Knob ("spike.count", Stat.Limit, "Rock Spikes: spikes one blow raises", 4, false, null),
            new Knob ("spike.spacing", Stat.Limit, "Rock Spikes: metres between spikes", 1.5f, false, "m"),
            new Knob ("spike.height", Stat.Limit, "Rock Spikes: height of a spike", 1.6f, false, "m"),
            new Knob ("spike.life", Stat.Limit, "Rock Spikes: seconds a spike stands", 5f, false, "s"),
            new Knob ("spike.limit", Stat.Limit, "Rock Spikes: spikes of one player standing at once", 12, false, null),
            new Knob ("spike.durability", Stat.Limit, "Rock Spikes: durability (health) of a spike", 40, false, null),
            new Knob ("spike.radius", Stat.Limit, "Rock Spikes: radius of a spike's shatter before area rows", 2.5f, false, "m"),
            new Knob ("spike.reach", Stat.Limit, "Rock Spikes: a rising spike strikes enemies within this distance", 1.1f, false, "m"),
            new Knob ("spike.damage", Stat.Limit, "Rock Spikes: a rising spike's share of the blow's damage", 0.5f, true, null),
            new Knob ("spike.shatter", Stat.Limit, "Rock Spikes: a shattered spike's share of the blow's damage", 0.8f, true, null),
            // Shield Wall
            new Knob ("wall.count", Stat.Limit, "Shield Wall: segments one slam raises", 5, false, null),
            new Knob ("wall.width", Stat.Limit, "Shield Wall: width of the whole arc", 6f, false, "m"),
            new Knob ("wall.height", Stat.Limit, "Shield Wall: height of a segment", 2f, false, "m"),
            new Knob ("wall.ahead", Stat.Limit, "Shield Wall: how far in front of the body the arc stands", 2f, false, "m"),
            new Knob ("wall.life", Stat.Limit, "Shield Wall: seconds the segments stand", 6f, false, "s"),
            new Knob ("wall.limit", Stat.Limit, "Shield Wall: segments of one player standing at once", 10, false, null),
            new Knob ("wall.durability", Stat.Limit, "Shield Wall: durability (health) of a segment per point of block power", 1f, false, "x"),
            new Knob ("wall.burst", Stat.Limit, "Shield Wall: a bursting segment's blunt damage per point of block power", 0.5f, true, null),
            new Knob ("wall.radius", Stat.Limit, "Shield Wall: radius of a segment's burst before area rows", 2.5f, false, "m"),
            new Knob ("wall.push", Stat.Limit, "Shield Wall: knockback of a burst per point of block power", 0.6f, false, "x"),
            // Resonating Shield
            new Knob ("resonate.every", Stat.BlockPowerPct, "Resonating Shield: seconds between pulses", 0.5f, false, "s"),
            new Knob ("resonate.radius", Stat.BlockPowerPct, "Resonating Shield: radius of a pulse before area rows", 3f, false, "m"),
            new Knob ("resonate.damage", Stat.BlockPowerPct, "Resonating Shield: a pulse's blunt damage per point of block power", 0.25f, true, null),
            new Knob ("resonate.push", Stat.BlockPowerPct, "Resonating Shield: a pulse's knockback per point of block power", 1f, false, "x"),
            new Knob ("resonate.stagger", Stat.BlockPowerPct, "Resonating Shield: stagger build-up multiplier of a pulse", 1.5f, false, "x"),
            new Knob ("resonate.stamina", Stat.BlockPowerPct, "Resonating Shield: stamina per pulse", 4, false, null),
            // Blade Wave
            new Knob ("wave.damage", Stat.BladeWaveChance, "Blade wave: share of the attack's prepared hit it deals, all as the hit's largest damage type", 0.4f, true, null),
            new Knob ("wave.speed", Stat.BladeWaveChance, "Blade wave: flight speed before wave speed rows", 20f, false, "m/s"),
            new Knob ("wave.range", Stat.BladeWaveChance, "Blade wave: how far it flies", 10f, false, "m"),
            new Knob ("wave.width", Stat.BladeWaveChance, "Blade wave: width of its path (the crescent's chord) before wave area rows", 2.4f, false, "m"),
            new Knob ("wave.two-handed", Stat.BladeWaveChance, "Blade wave: size of a two-handed sword's or a polearm's wave against a one-handed sword's", 1.25f, true, null),
            new Knob ("wave.knife", Stat.BladeWaveChance, "Blade wave: size of a knife's wave against the others' (its attacks are many)", 0.6f, true, null),
            // Staff Swing
            new Knob ("staff.melee", Stat.Limit, "Staff swing: 1 - a staff whose spell gem is not working swings in melee (owner 21.11.2026, the spell gems are here); 0 - it keeps its vanilla spell", 1f, false, null),
            new Knob ("staff.melee-damage", Stat.Limit, "Staff swing: share of the staff's own damage its melee swing deals", 1f, true, null),
            // Spell gems: eitr cost from the casting weapon's attack stamina
            new Knob ("spell.stamina.share", Stat.Limit, "Spells: share of the casting weapon's attack stamina a spell cast from a skill button costs (x the gem's own share)", 0.5f, true, null),
            // Dominating Blow
            new Knob ("dominate.mark", Stat.DominatingBlow, "Dominating Blow: seconds an enemy stays dominated after a hit", 3f, false, "s"),
            new Knob ("dominate.seconds", Stat.DominatingBlow, "Dominating Blow: how long a Sentinel of Dominance fights for you", 30f, false, "s"),
            new Knob ("dominate.max-plain", Stat.DominatingBlow, "Dominating Blow: sentinels raised from plain enemies you keep at most", 9f, false, ""),
            new Knob ("dominate.max-one-star", Stat.DominatingBlow, "Dominating Blow: one-star sentinels you keep at most", 3f, false, ""),
            new Knob ("dominate.max-two-star", Stat.DominatingBlow, "Dominating Blow: two-star sentinels you keep at most", 1f, false, ""),
            // Ethereal projectiles
            new Knob ("ethereal.damage", Stat.GhostVolley, "Ethereal projectiles: share of the original projectile's damage", 0.4f, false, "x"),
            new Knob ("ethereal.fan", Stat.GhostVolley, "Ethereal projectiles: angle between neighbours of the fan", 10f, false, "°"),
            // A thrown weapon that flies as a wheel
            new Knob ("throw.axe-spin", Stat.WeaponThrow, "Thrown axe, club and other weapons that fly as a wheel: how fast they turn end over end", 900, false, "°/s"),
            // Inventory bombs, burning, rage
            new Knob ("bomb.inventory-throw-cooldown", Stat.ThrowInventoryBomb, "Inventory bomb throw cooldown", 1.8f, false, "s"),
            new Knob ("bomb.inventory-throw-range", Stat.ThrowInventoryBomb, "Inventory bomb target range", 12f, false, "m"),
            new Knob ("burning.self-health-share", Stat.AlwaysBurning, "Eternal Burning: base share of current health burned per second", 0.04f, true, ""),
            new Knob ("rage.base", Stat.RageFlat, "Base maximum rage", 30f, false, null),
            new Knob ("rage.more-per-point", Stat.RageEffectPct, "More attack damage per point of rage", 0.01f, true, null),
            new Knob ("rage.hit-gain-interval", Stat.RageGain, "Shortest gap between rage gains from hits", 0.5f, false, "s"),
            new Knob ("rage.loss-delay", Stat.RageLossDelaySeconds, "Time before rage starts draining", 4f, false, "s"),
            new Knob ("rage.loss-rate", Stat.RageLossRatePct, "Rage drained per second", 5f, false, null),
            new Knob ("height.landing-window", Stat.AreaPct, "How long a landing keeps its fall height", 0.6f, false, "s"),
            new Knob ("height.ground-ray", Stat.AreaPct, "Furthest height above ground that is measured", 60f, false, "m"),
            new Knob ("evasion.keep-rune", Stat.MasteryEvasion1, "Rune shield recovery kept after an evade", 3f, false, "s"),
            new Knob ("evasion.countermove-window", Stat.MasteryEvasion2, "Countermove token lifetime", 4f, false, "s"),
            new Knob ("evasion.countermove-distance", Stat.MasteryEvasion2, "Countermove sidestep distance", 2.2f, false, "m"),
            new Knob ("fx.audible", Stat.AreaPct, "Distance at which mechanic effects are shown to others", 50f, false, "m"),
            new Knob ("fx.repeat", Stat.AreaPct, "Shortest gap between identical effects at one place", 0.08f, false, "s"),
            new Knob ("fx.frame-cap", Stat.AreaPct, "Most identical effects started in one frame", 3f, false, null),
            new Knob ("fx.frame-near", Stat.AreaPct, "Identical effects closer than this in one frame are one", 2.5f, false, "m"),
            new Knob ("charge.turn", Stat.MasteryBlock1, "Shield Charge: how fast the ram turns towards the crosshair", 120f, false, "deg/s"),
            // Quiver on the back
            new Knob ("quiver.x", Stat.EquipmentQuiverBolts, "Quiver on the back: mouth to the right of the chest bone", 0.15f, false, "m"),
            new Knob ("quiver.y", Stat.EquipmentQuiverBolts, "Quiver on the back: mouth above the chest bone", 0.01f, false, "m"),
            new Knob ("quiver.z", Stat.EquipmentQuiverBolts, "Quiver on the back: mouth behind the chest bone", 0.21f, false, "m"),
            new Knob ("quiver.length", Stat.EquipmentQuiverBolts, "Quiver on the back: model length", 0.55f, false, "m"),
            new Knob ("quiver.flip", Stat.EquipmentQuiverBolts, "Quiver on the back: turn the model over (1 - yes)", 0f, false, ""),
            new Knob ("quiver.tilt", Stat.EquipmentQuiverBolts, "Quiver on the back: tilt from vertical, top toward the right shoulder", 28f, false, "deg"),
            new Knob ("quiver.lean", Stat.EquipmentQuiverBolts, "Quiver on the back: lean back at the top", 5f, false, "deg"),
            // Masteries
            new Knob ("oil.staff-eitr", Stat.MasteryOils3, "Runic Grease: eitr cost multiplier of an oiled staff", 1.3f, false, "x"),
            new Knob ("overheal.fort-share", Stat.MasteryHealth1, "Stored for Later: fortification per point of overheal", 1f, false, "x"),
            new Knob ("fed.shield-share", Stat.MasteryFed2, "Other Food: share of food health turned into rune shield", 0.3f, true, ""),
            new Knob ("medic.heal-per-block", Stat.MasteryHealing2, "Battle Medic: heal per point of block power", 0.5f, false, "x"),
            new Knob ("medic.range", Stat.MasteryHealing2, "Battle Medic: cone length", 6f, false, "m"),
            new Knob ("debt.health-per-stamina", Stat.MasteryStamina1, "Stamina Debt: health paid per missing stamina", 1f, false, "x"),
            new Knob ("debt.health-floor", Stat.MasteryStamina1, "Stamina Debt: not used below this share of max health", 0.3f, true, ""),
            new Knob ("debt.cooldown", Stat.MasteryStamina1, "Stamina Debt: cooldown", 5f, false, "s"),
            new Knob ("breath.eitr-per-stamina", Stat.MasteryStamina2, "Second Breath: eitr per stamina a parry would give", 1f, false, "x"),
            new Knob ("attrs.might-covers", Stat.MasteryAttrs1, "Shifted Requirements: share of Strength counted as Dexterity for two-handed weapons", 0.5f, true, null),
            new Knob ("attrs.might-weapon", Stat.MasteryAttrs1, "Shifted Requirements: multiplier of Strength in the damage of weapons that answer to Strength", 1.2f, false, ""),
            new Knob ("alt.stagger-carry", Stat.MasteryAlternative1, "Shift the Stress: share of a primary hit's stagger held back for the second attack", 0.3f, true, ""),
            new Knob ("alt.stagger-cap", Stat.MasteryAlternative1, "Shift the Stress: most stagger bonus the second attack can carry", 0.9f, true, ""),
            new Knob ("alt.stagger-window", Stat.MasteryAlternative1, "Shift the Stress: how long the held-back stagger waits", 4f, false, "s"),
            new Knob ("melee.push-share", Stat.MasteryMelee2, "Press the Space: share of extra melee damage turned into knockback", 0.3f, true, ""),
            new Knob ("melee.push-per-damage", Stat.MasteryMelee2, "Damage-to-knockback rate (Press the Space, Broad Butt)", 1f, false, "x"),
            new Knob ("butt.push-share", Stat.MasteryArmourattacks1, "Broad Butt: share of armour-gained blunt turned into knockback", 0.5f, true, ""),
            new Knob ("fort.push-share", Stat.MasteryFort1, "Recoil Bulwark: share of fortification an alternate hit spends", 0.25f, true, ""),
            new Knob ("fort.push-per-point", Stat.MasteryFort1, "Recoil Bulwark: knockback per spent fortification point", 2f, false, "x"),
            new Knob ("stagger.primed", Stat.MasteryStagger1, "Primed: stagger gauge share of the threshold", 0.6f, true, ""),
            new Knob ("stagger.rune-shield", Stat.StaggerRecoveryPct, "Player's stagger threshold: share of maximum rune shield added to maximum health", 1f, true, ""),
            new Knob ("crush.damage", Stat.MasteryStagger1, "Crushing Blow: damage multiplier of the crushing hit", 0.6f, true, ""),
            new Knob ("club.trade", Stat.MasteryClubs2, "Precise Club: share of knockback traded", 0.5f, true, ""),
            new Knob ("club.stagger-per-push", Stat.MasteryClubs2, "Precise Club: stagger multiplier gained per traded knockback point", 0.02f, false, ""),
            new Knob ("control.speed", Stat.MasteryStagger2, "Precise Control: stagger animation speed", 1.6f, false, "x"),
            new Knob ("control.max", Stat.MasteryStagger2, "Precise Control: longest the shortened stagger is watched", 3f, false, "s"),
            new Knob ("control.linger", Stat.MasteryStagger2, "Precise Control: stagger gauge left after the stagger, share of the threshold", 0.5f, true, ""),
            new Knob ("execute.magic-factor", Stat.Execute, "Execute: share of the threshold against magic enemies", 0.75f, true, ""),
            new Knob ("execute.rare-factor", Stat.Execute, "Execute: share of the threshold against rare enemies", 0.5f, true, ""),
            new Knob ("execute.unique-factor", Stat.Execute, "Execute: share of the threshold against unique enemies and bosses", 0.33333334f, true, ""),
            new Knob ("ailment.spread-range", Stat.MasteryIgnite1, "Ailment transfer on death: search radius for the next enemy", 6f, false, "m"),
            new Knob ("ignite.spread-share", Stat.MasteryIgnite1, "Ash to Ash: share of remaining burning passed on", 0.5f, true, ""),
            new Knob ("bleed.transplant-share", Stat.MasteryBleed1, "Wound Transplant: share of remaining bleeding passed on", 0.5f, true, ""),
            new Knob ("ignite.flash-share", Stat.MasteryIgnite2, "Flash: share of the burning dealt at once by a triggered skill's hit", 0.4f, true, ""),
            new Knob ("ground.radius", Stat.MasteryFire1, "Burning/bleeding ground: radius", 1.5f, false, "m"),
            new Knob ("ground.seconds", Stat.MasteryFire1, "Burning/bleeding ground: lifetime", 4f, false, "s"),
            new Knob ("ember.interval", Stat.MasteryFire1, "Ember Trail: seconds between patches", 0.5f, false, "s"),
            new Knob ("ember.share", Stat.MasteryFire1, "Ember Trail: share of your burning each patch spends", 0.1f, true, ""),
            new Knob ("ember.power", Stat.MasteryFire1, "Ember Trail: patch damage per point of spent burning", 1f, false, "x"),
            new Knob ("bleed.ground-share", Stat.MasteryBleed2, "Wound to Ground: share of the cleansed bleed left on the ground", 0.5f, true, ""),
            new Knob ("barrier.share", Stat.MasteryAilmentres1, "Buildup Barrier: share of incoming build-up the full rune shield takes", 0.5f, true, ""),
            new Knob ("barrier.cost", Stat.MasteryAilmentres1, "Buildup Barrier: rune shield spent per point of covered damage", 1f, false, "x"),
            new Knob ("residual.per-point", Stat.MasteryResists1, "Residual Resistance: duration cut per point of resistance over the cap", 1f, false, "x"),
            new Knob ("residual.floor", Stat.MasteryResists1, "Residual Resistance: shortest duration left", 0.25f, true, ""),
            new Knob ("tower.sealed-stamina", Stat.MasteryTower2, "Sealed Wall: block stamina multiplier against spell projectiles", 1.5f, false, "x"),
            new Knob ("intercept.share", Stat.MasteryOnehand1, "Intercept: share of the next primary attack dealt by the shield", 0.3f, true, ""),
            new Knob ("bash.damage", Stat.MasteryBlock2, "Shield bash: blunt damage per point of block power", 1f, true, null),
            // Shield Charge
            new Knob ("charge.stamina", Stat.MasteryBlock1, "Shield Charge: stamina per second", 12f, false, "/s"),
            new Knob ("charge.restart", Stat.MasteryBlock1, "Shield Charge: stamina needed to start again after running dry", 20f, false, null),
            new Knob ("charge.speed", Stat.MasteryBlock1, "Shield Charge: speed as share of run speed", 1.1f, false, "x"),
            new Knob ("charge.ramp", Stat.MasteryBlock1, "Shield Charge: extra speed gained while the charge accelerates", 0.15f, true, ""),
            new Knob ("charge.ramp-time", Stat.MasteryBlock1, "Shield Charge: seconds to reach the full extra speed", 1.6f, false, "s"),
            new Knob ("charge.tree-damage", Stat.MasteryBlock1, "Shield Charge: chop damage to trees per point of block power", 0.8f, false, "x"),
            new Knob ("charge.tree-tier", Stat.MasteryBlock1, "Shield Charge: tool tier of the ram against trees (0 soft wood, 2 oak and up)", 2f, false, ""),
            new Knob ("charge.crash-share", Stat.MasteryBlock1, "Shield Charge: moving slower than this share of the charge speed counts as crashing into an obstacle", 0.3f, false, "x"),
            new Knob ("charge.crash-lock", Stat.MasteryBlock1, "Shield Charge: seconds before a charge can start again after a crash", 1f, false, "s"),
            new Knob ("charge.rehit", Stat.MasteryBlock1, "Shield Charge: seconds before the same target can be rammed again (attack speed shortens it)", 0.75f, false, "s"),
            new Knob ("charge.stagger", Stat.MasteryBlock1, "Shield Charge: stagger multiplier of the hit", 2f, false, "x"),
            new Knob ("charge.damage", Stat.MasteryBlock1, "Shield Charge: blunt damage per point of block power", 0.8f, true, null),
            new Knob ("charge.push", Stat.MasteryBlock1, "Shield Charge: knockback per point of block power", 1f, false, "x"),
            new Knob ("ram.weight-per-power", Stat.MasteryBlock1, "Shield Charge: enemy max health one point of ram power carries", 2.5f, false, "hp"),
            new Knob ("ram.light", Stat.MasteryBlock1, "Shield Charge: enemies up to this share of the ram's power are rolled over", 2f, false, "x"),
            new Knob ("ram.heavy", Stat.MasteryBlock1, "Shield Charge: enemies from this share of the ram's power stop the ram and knock the player down", 3.5f, false, "x"),
            new Knob ("ram.stamina-light", Stat.MasteryBlock1, "Shield Charge: stamina per light enemy rolled over", 2f, false, null),
            new Knob ("ram.stamina-weight", Stat.MasteryBlock1, "Shield Charge: stamina per comparable enemy, per unit of its share of the ram's power", 8f, false, null),
            new Knob ("ram.boss-weight", Stat.MasteryBlock1, "Shield Charge: weight multiplier of a boss", 3f, false, "x"),
            new Knob ("ram.heavy-push", Stat.MasteryBlock1, "Shield Charge: knockback share left on an enemy too heavy to ram through", 0.25f, true, ""),
            new Knob ("smite.volume", Stat.StrikeTargets, "Smite: strike sound volume (1 = vanilla)", 0.8f, true, ""),
            new Knob ("smite.glow", Stat.StrikeTargets, "Smite: brightness of its bolt, flash and light (1 = the look before 04.12.2026; owner: the bolt washed the night out with bloom)", 0.5f, true, ""),
            new Knob ("charge.carry-push", Stat.MasteryCarry2, "Weight Behind the Shield: knockback per point of max carry weight", 0.15f, false, "x"),
            new Knob ("anchor.eitr", Stat.SpellBlockAnchor, "Anchored Cast: eitr cost multiplier", 1.25f, false, "x"),
            new Knob ("springboard.cooldown", Stat.MasteryLink3, "Team Springboard: cooldown", 6f, false, "s"),
            new Knob ("springboard.speed", Stat.MasteryLink3, "Team Springboard: launch speed", 12f, false, "m/s"),
            new Knob ("minion.guard-seconds", Stat.MinionSharedGuard, "Shared Rune: how long a block guards minions", 3f, false, "s"),
            new Knob ("minion.guard-share", Stat.MinionSharedGuard, "Shared Rune: share of minion damage the rune shield takes", 0.3f, true, ""),
            new Knob ("shield.throw-damage", Stat.ShieldThrow, "Shield Throw: blunt damage per point of block power (preliminary)", 1f, true, null),
            new Knob ("shield.throw-stamina", Stat.ShieldThrow, "Shield Throw: stamina of the spear throw it uses", 1f, false, "x"),
            new Knob ("dual.offhand-damage", Stat.FreeDualWield, "Free Pair: the off-hand weapon's hit in each swing, as share of its full hit", 1f, true, ""),
            new Knob ("dual.offhand-stamina", Stat.FreeDualWield, "Free Pair: share of the off-hand weapon's own attack cost added to the swing", 1f, true, ""),
            new Knob ("reload.key-buffer", Stat.ReloadSpeedPct, "Reload key: how long a press waits for the shot or another action to end", 1.2f, false, "s"),
            new Knob ("crossbow.fire-interval-share", Stat.FireRatePct, "Crossbow magazine: base time between loaded shots as a share of the crossbow's own base reload time (3.5 s reload -> ~1 shot/s)", 0.2857f, true, ""),
            new Knob ("projectile.wall-chain-chance", Stat.ProjectileWallChain, "From Wall to Target: chance that a ricochet heads for the nearest target", 0.4f, true, ""),
            new Knob ("bomb.sticky-fuse", Stat.BombSticky, "Sticky Charge: fuse after the bomb attaches", 1.2f, false, "s"),
            new Knob ("thorns.arrow-speed", Stat.ThornsToArrow, "Barbed Arrow: arrow speed multiplier", 0.75f, true, ""),
            new Knob ("thorns.arrow-range", Stat.ThornsToArrow, "Barbed Arrow: arrow flight time multiplier", 0.7f, true, ""),
            new Knob ("stealth.dodge-window", Stat.StealthDodge, "Vanish in Motion: a roll this soon after a kill silences you", 3f, false, "s"),
            new Knob ("stealth.silence", Stat.StealthDodge, "Vanish in Motion: silence duration", 4f, false, "s"),
            new Knob ("jump.roll-window", Stat.JumpDodgeCarry, "Roll Jump: time into the roll after which a jump is allowed", 0.35f, false, "s"),
            new Knob ("jump.sprint-share", Stat.JumpFromSprint, "Lift the Momentum: share of the run turned into height", 0.35f, true, ""),
            new Knob ("jump.sprint-lift", Stat.JumpFromSprint, "Lift the Momentum: height per unit of converted run", 0.8f, false, ""),
            new Knob ("sprint.guard-seconds", Stat.SprintGuard, "Carry the Run: how long the momentum carries into the block", 0.35f, false, "s"),
            new Knob ("movement.charge-distance", Stat.MovementCharge, "Running Charge: metres at a sprint or in flight per charge", 25f, false, "m"),
            new Knob ("draw.hover-after", Stat.DrawHover, "Hang on the String: how long the hover holds after the shot", 0.3f, false, "s"),
            new Knob ("draw.hover-stamina", Stat.DrawHover, "Hang on the String: stamina per second while hovering", 8f, false, "/s"),
            new Knob ("air.recoil-per-eitr", Stat.AirCastRecoil, "Air Recoil: push speed per point of the cast's eitr", 0.6f, false, "m/s"),
            new Knob ("air.recoil-lifts", Stat.AirCastRecoil, "Air Recoil: upward pushes per jump (later casts in the same airtime push sideways and down only)", 1f, false, null),
            new Knob ("crossbow.recoil-distance", Stat.CrossbowRecoilMovement, "Recoil Step: base distance of the kick", 2.5f, false, "m"),
            new Knob ("crossbow.crack-radius", Stat.MasteryPushres2, "Grounded Recoil: crack radius", 2.5f, false, "m"),
            new Knob ("crossbow.crack-share", Stat.MasteryPushres2, "Grounded Recoil: crack damage as share of the bolt", 0.4f, true, ""),
            new Knob ("onehand.step", Stat.MasteryOnehand2, "Light Hand: step distance of a second attack", 1.8f, false, "m"),
            new Knob ("pickaxe.hook-range", Stat.MasteryPickaxes1, "Hook: reach of the pickaxe second attack the mastery gives", 4f, false, "m"),
            new Knob ("slam.line-width", Stat.MasterySlam2, "Fault Line width", 1.4f, false, "m"),
            new Knob ("slam.line-max", Stat.MasterySlam2, "Fault Line: longest line; a bigger area widens it instead", 14f, false, "m"),
            new Knob ("slam.ridge-area", Stat.MasterySlam3, "Area of a slam that raises a ridge", 0.7f, true, null),
            new Knob ("slam.ridge-seconds", Stat.MasterySlam3, "How long a raised ridge stands", 4f, false, "s"),
            new Knob ("slam.ridge-length", Stat.MasterySlam3, "Raised ridge length", 3.5f, false, "m"),
            new Knob ("slam.ground-radius", Stat.MasterySlam1, "Ground Strike radius for weapons without an area attack", 3f, false, "m"),
            new Knob ("slam.cutting-to-blunt", Stat.MasterySlam1, "Slams: share of slashing and piercing damage dealt as blunt instead (the rest of it is lost)", 0.5f, true, null),
            // Corruption
            new Knob ("corrupt.w.nothing", Stat.ItemQualityBonus, "Corruption: weight of «nothing else happens»", 30f, false, ""),
            new Knob ("corrupt.w.reshape", Stat.ItemQualityBonus, "Corruption: weight of «properties change»", 20f, false, ""),
            new Knob ("corrupt.w.implicit", Stat.ItemQualityBonus, "Corruption: weight of «a corrupted implicit»", 15f, false, ""),
            new Knob ("corrupt.w.tiers", Stat.ItemQualityBonus, "Corruption: weight of «every affix one tier up or down»", 8f, false, ""),
            new Knob ("corrupt.w.destroy", Stat.ItemQualityBonus, "Corruption: weight of «the item shatters»", 5f, false, ""),
            new Knob ("corrupt.w.fill", Stat.ItemQualityBonus, "Corruption: weight of «every empty property filled, the item becomes Rare»", 17f, false, ""),
            new Knob ("corrupt.w.transform", Stat.ItemQualityBonus, "Corruption: weight of «another item on the same base»", 5f, false, ""),
            new Knob ("corrupt.w.twin", Stat.ItemQualityBonus, "Corruption: weight of «every own corrupted implicit at once» (uniques with two or more)", 2f, false, ""),
            new Knob ("corrupt.reshape-swing", Stat.ItemQualityBonus, "Corruption, properties change: one affix strengthened or weakened by", 0.2f, true, ""),
            new Knob ("corrupt.reshape-lose", Stat.ItemQualityBonus, "Corruption, properties change: chance that one affix vanishes", 0.15f, true, ""),
            new Knob ("corrupt.overwrite", Stat.ItemQualityBonus, "Corruption: chance a corrupted implicit replaces the base's own implicits", 0.5f, true, null),
            new Knob ("corrupt.imp-quality", Stat.ItemQualityBonus, "Corrupted implicit: item quality levels", 1f, false, ""),
            new Knob ("corrupt.imp-affixes", Stat.ItemQualityBonus, "Corrupted implicit: increased values of all affixes", 0.25f, true, ""),
            new Knob ("corrupt.imp-sigils", Stat.ItemQualityBonus, "Corrupted implicit: more power of socketed sigils", 0.25f, true, ""),
            // Marksman
            new Knob ("marksman.far-more", Stat.FarShot, "Beyond the Shot: more damage of a bow hit at the edge of effective range", 0.5f, true, null),
            new Knob ("marksman.far-from", Stat.FarShot, "Beyond the Shot: share of effective range where the bonus starts to grow", 0.5f, true, null),
            new Knob ("marksman.single-more", Stat.SingleShot, "One Arrow: more damage per cancelled additional arrow", 0.3f, true, null),
            new Knob ("marksman.overdraw-max", Stat.Overdraw, "Overdraw: increased damage at the end of the overdraw", 1f, true, null),
            new Knob ("marksman.overdraw-seconds", Stat.Overdraw, "Overdraw: seconds held past full draw to reach the maximum", 2f, false, "s"),
            new Knob ("marksman.overdraw-stamina", Stat.Overdraw, "Overdraw: stamina drain multiplier while overdrawing", 2f, false, ""),
            new Knob ("marksman.stride-draw", Stat.ShotStride, "Arrow on the Run: more movement speed while drawing a bow", 0.25f, true, null),
            new Knob ("marksman.stride-release", Stat.ShotStride, "Arrow on the Run: share of a bow shot's own slowdown removed", 0.5f, true, null),
            new Knob ("marksman.stride-seconds", Stat.ShotStride, "Arrow on the Run: seconds after a bow shot when sprinting keeps the draw", 1.2f, false, "s"),
            new Knob ("marksman.aloft-seconds", Stat.AimAloft, "Aerial Aim: hover seconds per time in the air", 5f, false, "s"),
            new Knob ("marksman.spectre-seconds", Stat.SpectralArcher, "Spectral Archer: how long the archer stays (scaled by effect duration)", 8f, false, "s"),
            new Knob ("marksman.spectre-radius", Stat.SpectralArcher, "Spectral Archer: radius in which it finds targets", 25f, false, "m"),
            new Knob ("marksman.spectre-interval", Stat.SpectralArcher, "Spectral Archer: seconds between its shots", 1f, false, "s"),
            new Knob ("marksman.spectre-draw", Stat.SpectralArcher, "Spectral Archer: seconds the ghost bow turns and draws before each shot", 0.3f, false, "s"),
            new Knob ("marksman.spectre-arrow-speed", Stat.SpectralArcher, "Spectral Archer: fastest flight of its arrows (a visible flight)", 38f, false, "m/s"),
            new Knob ("marksman.spectre-damage", Stat.SpectralArcher, "Spectral Archer: share of the source shot's damage", 0.25f, true, null),
            new Knob ("marksman.descend-seconds", Stat.SpectreDescends, "Off the Shoulders: life of the spectre minion (scaled by minion effect duration)", 20f, false, "s"),
            new Knob ("marksman.descend-damage", Stat.SpectreDescends, "Off the Shoulders: share of the copied weapon's damage", 1f, true, null),
            new Knob ("marksman.descend-health", Stat.SpectreDescends, "Off the Shoulders: base health of the spectre minion", 120f, false, ""),
            new Knob ("marksman.return-share", Stat.ReturnVolley, "Return Volley: share of a projectile's damage to each enemy pierced on the way back", 0.35f, true, null),
            new Knob ("marksman.rain-charge", Stat.SkyVolley, "Arrow Rain: seconds of aiming before the shot into the sky (divided by attack speed with bows)", 1.5f, false, "s"),
            new Knob ("marksman.rain-delay", Stat.SkyVolley, "Arrow Rain: seconds from the shot to the arrows landing", 1.8f, false, "s"),
            new Knob ("marksman.rain-count", Stat.SkyVolley, "Arrow Rain: falling arrows per arrow of the shot", 20f, false, ""),
            new Knob ("marksman.rain-damage", Stat.SkyVolley, "Arrow Rain: share of the shot's damage per falling arrow", 0.3f, true, null),
            new Knob ("marksman.rain-radius", Stat.SkyVolley, "Arrow Rain: circle radius (scaled by area with bows)", 4f, false, "m"),
            new Knob ("marksman.rain-spread", Stat.SkyVolley, "Arrow Rain: seconds over which the arrows land", 0.4f, false, "s"),
            new Knob ("marksman.rain-range", Stat.SkyVolley, "Arrow Rain: farthest circle from the player", 30f, false, "m"),
            new Knob ("marksman.rain-stay", Stat.SkyVolley, "Arrow Rain: seconds a fallen arrow stays in the ground", 4f, false, "s"),
            new Knob ("marksman.rain-max", Stat.SkyVolley, "Arrow Rain: most arrows one rain can drop", 200f, false, ""),
            new Knob ("marksman.rain-pitch", Stat.SkyVolley, "Arrow Rain: degrees the archer leans back to aim the bow at the sky while charging", 65f, false, "°"),
            new Knob ("marksman.rain-fall-speed", Stat.SkyVolley, "Arrow Rain: speed of a falling arrow", 45f, false, "m/s"),
            new Knob ("marksman.return-speed", Stat.ReturnVolley, "Return Volley: lowest speed of a returning projectile", 25f, false, "m/s"),
            // Berserker
            new Knob ("berserker.blood-rearm", Stat.BloodForFear, "Blood for Fear: shortest time between two trinket activations made by reaching a full bar (crossing back and forth around low health gives no new burst)", 8f, false, "s"),
            new Knob ("berserker.blood-hold", Stat.BloodForFear, "Blood for Fear: how long a held trinket effect lasts past the moment the bar is last seen full", 0.6f, false, "s"),
            new Knob ("berserker.rage-per-hit", Stat.FirstTaste, "First Taste of Battle: rage from one manual attack that hits an enemy", 2f, false, ""),
            new Knob ("berserker.frenzy-seconds", Stat.FrenzyUnbound, "Break the Limit: a full bar of rage drains away in this long during a frenzy (scaled by effect duration)", 8f, false, "s"),
            new Knob ("berserker.frenzy-effect", Stat.FrenzyUnbound, "Break the Limit: more rage effect during a frenzy", 0.5f, true, null),
            new Knob ("berserker.covenant-per-rage", Stat.RedCovenant, "Red Covenant: more health leeched per point of rage while endurance holds", 0.04f, true, null),
            new Knob ("berserker.rend-per-rage", Stat.TearTheIron, "Tear the Iron: increased armour break build-up of manual attacks per point of rage", 0.02f, true, null),
            new Knob ("berserker.breach-more", Stat.OpenWound, "Into the Open Wound: more damage of the decisive blow", 0.6f, true, null),
            new Knob ("berserker.temper-more", Stat.TemperedOnFoe, "Tempered on the Foe: more endurance effect while tempered", 0.5f, true, null),
            new Knob ("berserker.temper-seconds", Stat.TemperedOnFoe, "Tempered on the Foe: how long a full armour break tempers endurance (scaled by effect duration)", 6f, false, "s"),
            new Knob ("berserker.twin-more", Stat.TwinFangs, "Twin Fangs: more damage of the other axe's blow", 0.16f, true, null),
            new Knob ("berserker.twin-build", Stat.TwinFangs, "Twin Fangs: increased armour break build-up of the other axe's blow", 0.5f, true, null),
            new Knob ("berserker.twin-window", Stat.TwinFangs, "Twin Fangs: the other axe must land on the same enemy within this long", 2.5f, false, "s"),
            // Siege
            new Knob ("siege.assemble-seconds", Stat.WorkSpeedPct, "Ballistas: a placed ballista assembles this long before its first shot (shortened by ballista placement speed)", 1.5f, false, "s"),
            new Knob ("siege.repair-pause", Stat.RatchetBlow, "Ballistas: a ballista being repaired does not shoot for this long", 0.8f, false, "s"),
            new Knob ("siege.stagger-share", Stat.IronFooting, "Ballistas: a single blow of this share of a ballista's durability staggers it", 0.1f, true, null),
            new Knob ("siege.stagger-delay", Stat.IronFooting, "Ballistas: a staggered ballista's next shot is delayed this long", 1.5f, false, "s"),
            new Knob ("siege.stagger-knock", Stat.IronFooting, "Ballistas: a staggered ballista is knocked this far off its aim", 35f, false, "°"),
            new Knob ("siege.brace-base", Stat.IronFooting, "Iron Footing: stagger resistance of your ballistas", 0.35f, true, null),
            new Knob ("siege.brace-per-durability", Stat.IronFooting, "Iron Footing: added resistance per 100% increased ballista and building durability", 1f, true, null),
            new Knob ("siege.brace-max", Stat.IronFooting, "Iron Footing: most stagger resistance", 0.85f, true, null),
            new Knob ("siege.mark-seconds", Stat.SiegeOrder, "Siege Order: a mark lasts this long after your last crossbow hit on it", 12f, false, "s"),
            new Knob ("siege.head-up", Stat.RidesOnHead, "Ballista on the Head: how high over the head the crossbow rides (and its bolts leave)", 0.45f, false, "m"),
            new Knob ("siege.head-length", Stat.RidesOnHead, "Ballista on the Head: length of the crossbow over the head", 0.9f, false, "m"),
            new Knob ("siege.salvo-gap", Stat.SiegeSalvo, "Siege Thunder: seconds between the salvo shots of your ballistas", 0.2f, false, "s"),
            new Knob ("siege.salvo-more", Stat.SiegeSalvo, "Siege Thunder: more damage of each ballista's first hit on the new mark", 0.5f, true, null),
            new Knob ("siege.salvo-cooldown", Stat.SiegeSalvo, "Siege Thunder: a salvo starts at most this often", 6f, false, "s"),
            new Knob ("siege.transfer-seconds", Stat.FieldForge, "Field Forge: a packed ballista re-assembles this long after it is placed again (shortened by ballista placement speed)", 5f, false, "s"),
            new Knob ("siege.rush-seconds", Stat.RatchetBlow, "Ratchet Strike: how long the repaired ballista is quickened", 3f, false, "s"),
            new Knob ("siege.rush-firerate", Stat.RatchetBlow, "Ratchet Strike: increased fire rate of the repaired ballista", 0.5f, true, null),
            new Knob ("siege.rush-buildup", Stat.RatchetBlow, "Ratchet Strike: increased ailment chance and build-up of the repaired ballista's hits (one sum with its builder's ailment rows)", 0.5f, true, null),
            new Knob ("siege.runes-seconds", Stat.FrameRunes, "Runes on the Frame: how long the repaired ballista carries your infusion", 3f, false, "s"),
            new Knob ("siege.runes-share", Stat.FrameRunes, "Runes on the Frame: share of your stored infusion damage each of its shots adds", 0.35f, true, null),
            new Knob ("siege.charge-cooldown", Stat.TautCharge, "Wound to the Limit: a repair charges a ballista at most this often (one limiter for all your ballistas)", 3f, false, "s"),
            // Jotun
            new Knob ("jotun.charge-every", Stat.ChargeEveryNth, "Rhythm of the Giant: every this many performed slams, one counts as charged", 2f, false, ""),
            new Knob ("jotun.leap-speed", Stat.GiantLeap, "Giant's Leap: forward speed of the leap", 9f, false, "m/s"),
            new Knob ("jotun.leap-up", Stat.GiantLeap, "Giant's Leap: upward speed of the leap", 7f, false, "m/s"),
            new Knob ("kvasir.low", Stat.MeadPowerPct, "Kvasir's Blood: a mead that only restores health, stamina or eitr is drunk below this share of it", 0.5f, true, ""),
            new Knob ("jotun.leap-hit", Stat.GiantLeap, "Giant's Leap: seconds of the slam swing until its blow, before the first leap measures it", 0.6f, false, "s"),
            new Knob ("jotun.leap-wait", Stat.GiantLeap, "Giant's Leap: the slam lands at the latest this long after the take-off", 2f, false, "s"),
            new Knob ("jotun.landing-area", Stat.HeavyLanding, "With All the Weight: landing slam area per metre of fall", 0.04f, true, ""),
            new Knob ("jotun.landing-push", Stat.HeavyLanding, "With All the Weight: landing slam knockback per metre of fall", 0.06f, true, ""),
            new Knob ("jotun.landing-stagger", Stat.HeavyLanding, "With All the Weight: landing slam stagger build-up per 20 maximum carry weight", 0.01f, true, ""),
            new Knob ("jotun.fissure-length", Stat.GroundFissure, "Split the Earth: fissure length", 8f, false, "m"),
            new Knob ("jotun.fissure-width", Stat.GroundFissure, "Split the Earth: fissure width", 1.6f, false, "m"),
            new Knob ("jotun.fissure-seconds", Stat.GroundFissure, "Split the Earth: how long a fissure lasts", 6f, false, "s"),
            new Knob ("jotun.memory-share", Stat.EarthMemory, "The Earth Remembers: share of remaining ailments moved onto the ground", 0.4f, true, ""),
            new Knob ("jotun.memory-seconds", Stat.EarthMemory, "The Earth Remembers: how long the ground area lasts", 4f, false, "s"),
            new Knob ("jotun.memory-wait", Stat.EarthMemory, "The Earth Remembers: how long the slammer waits for other machines' creatures before the area is made", 0.6f, false, "s"),
            new Knob ("jotun.memory-area", Stat.EarthMemory, "The Earth Remembers: ground area radius as a share of the slam's own radius", 1f, true, ""),
            new Knob ("jotun.pin-reach", Stat.PinAgainstWall, "Pin to the Wall: how close behind the enemy an obstacle must be", 1.6f, false, "m"),
            new Knob ("jotun.pin-stagger", Stat.PinAgainstWall, "Pin to the Wall: stagger build-up per point of remaining knockback", 0.5f, false, ""),
            // Venom
            new Knob ("ailment.poison-look", Stat.AilmentDamagePct, "Poison smoke on poisoned creatures: share of the game's own (1 - unchanged)", 0.3f, true, ""),
            new Knob ("venom.reserve-share", Stat.VenomReserve, "Venom Reserve: share of the poison past your poison limit (or past a full ground gauge) that is kept", 0.5f, true, ""),
            new Knob ("venom.reserve-cap", Stat.VenomReserve, "Venom Reserve: most the reserve holds (1 = 100% poison chance)", 0.5f, true, ""),
            new Knob ("venom.reserve-seconds", Stat.VenomReserve, "Venom Reserve: how long a reserve lasts unused", 8f, false, "s"),
            new Knob ("venom.squeeze-rate", Stat.VenomSqueeze, "Squeeze the Venom: how many times faster the squeezed poison deals what it has left", 2f, false, ""),
            new Knob ("venom.brood-share", Stat.SerpentBrood, "Serpent Brood: share of your remaining poison passed to the next enemy", 0.5f, true, ""),
            new Knob ("venom.shed-share", Stat.ShedSkin, "Shed the Skin: share of the poison on you a dodge roll sheds", 0.5f, true, ""),
            new Knob ("venom.shed-cooldown", Stat.ShedSkin, "Shed the Skin: cooldown", 6f, false, "s"),
            new Knob ("venom.shed-seconds", Stat.ShedSkin, "Shed the Skin: how long the poison trail lasts", 3f, false, "s"),
            new Knob ("venom.shed-weapon-share", Stat.ShedSkin, "Shed the Skin: trail damage per second as a share of your weapon's poison damage", 0.25f, true, ""),
            new Knob ("venom.shed-inherit", Stat.ShedSkin, "Shed the Skin: share of the shed poison the trail deals", 0.5f, true, ""),
            new Knob ("venom.shed-inherit-cap", Stat.ShedSkin, "Shed the Skin: most shed poison the trail carries, as a share of your maximum health", 0.25f, true, ""),
            new Knob ("venom.fangs-build", Stat.TwoFangs, "Two Fangs: increased poison build-up of a hit with another weapon than the last one on the target", 0.4f, true, ""),
            new Knob ("venom.fangs-window", Stat.TwoFangs, "Two Fangs: the previous weapon counts this long after its hit", 3f, false, "s"),
            new Knob ("venom.fever-delay", Stat.QuietFever, "Quiet Fever: seconds without your manual hit before the poison starts to grow", 2f, false, "s"),
            new Knob ("venom.fever-ramp", Stat.QuietFever, "Quiet Fever: seconds the growth takes to reach its maximum", 4f, false, "s"),
            new Knob ("venom.fever-more", Stat.QuietFever, "Quiet Fever: most more poison damage", 0.4f, true, ""),
            new Knob ("venom.harvest-share", Stat.GatherBitterness, "Gather the Bitterness: share of your poison on the killed enemy kept as a charge", 0.5f, true, ""),
            new Knob ("venom.harvest-cap", Stat.GatherBitterness, "Gather the Bitterness: most a charge holds (1 = 100% poison chance)", 0.5f, true, ""),
            new Knob ("venom.harvest-seconds", Stat.GatherBitterness, "Gather the Bitterness: how long a charge waits for the next hit", 10f, false, "s"),
            // Arena
            new Knob ("arena.rush-gap", Stat.EchoRush, "Press the Line: gap between the remaining echo thrusts after the target's new stagger, as a share of the usual gap", 0.4f, true, null),
            new Knob ("arena.measure-share", Stat.MeasuredThrust, "Measure of the Spear: a thrust counts as far when the enemy is at least this share of the weapon's reach away", 0.6f, true, null),
            new Knob ("arena.measure-damage", Stat.MeasuredThrust, "Measure of the Spear: more damage of the empowered echo thrust", 0.6f, true, null),
            new Knob ("arena.parry-seconds", Stat.ParryEcho, "Champion's Answer: the parry's echo charge waits this long for a spear thrust", 10f, false, "s"),
            new Knob ("arena.step-window", Stat.ThrustRetreat, "Footwork in the Sand: the retreating step can be taken this long after the thrust's blow", 0.6f, false, "s"),
            new Knob ("arena.step-distance", Stat.ThrustRetreat, "Footwork in the Sand: length of the retreating step", 1.8f, false, "m"),
            new Knob ("arena.step-seconds", Stat.ThrustRetreat, "Footwork in the Sand: duration of the retreating step", 0.2f, false, "s"),
            new Knob ("arena.step-stamina", Stat.ThrustRetreat, "Footwork in the Sand: stamina cost of the retreating step", 10f, false, ""),
            new Knob ("arena.anchor-still", Stat.EchoAnchor, "Pinned on the Point: closer than this to the point of the thrust, an echo thrust does not push at all", 0.3f, false, "m"),
            new Knob ("arena.sweep-radius", Stat.EchoRetarget, "Next Opponent: the rest of the series moves to an enemy this close to the fallen target", 4f, false, "m"),
            new Knob ("arena.oath-seconds", Stat.GuardStepIn, "Answering Step: after a block, the next melee attack within this time steps in", 3f, false, "s"),
            new Knob ("arena.oath-step", Stat.GuardStepIn, "Answering Step: longest step towards the enemy", 2.5f, false, "m"),
            new Knob ("arena.oath-gap", Stat.GuardStepIn, "Answering Step: the step stops this far from the enemy's body", 0.6f, false, "m"),
            new Knob ("arena.oath-range", Stat.GuardStepIn, "Answering Step: after a parry, an enemy aimed at within this range is the step's target", 6f, false, "m"),
            new Knob ("arena.oath-step-seconds", Stat.GuardStepIn, "Answering Step: duration of the step", 0.2f, false, "s"),
            // Linkwarden
            new Knob ("linkwarden.spectral-damage", Stat.LinkSpectralWeapon, "Spectral Response: damage of the spectral copy as a share of your weapon's blow", 0.4f, true, ""),
            new Knob ("linkwarden.spectral-cooldown", Stat.LinkSpectralWeapon, "Spectral Response: at most one spectral copy per linked ally this often", 0.6f, false, "s"),
            new Knob ("linkwarden.spectral-delay", Stat.LinkSpectralWeapon, "Spectral Response: flight time of the spectral copy to the target", 0.45f, false, "s"),
            new Knob ("linkwarden.spectral-range", Stat.LinkSpectralWeapon, "Spectral Response: furthest target from you", 30f, false, "m"),
            new Knob ("linkwarden.last-thread-damage", Stat.LinkUnbroken, "The Last Thread: share of a linked ally's damage you take", 2f, true, ""),
            // Ascendancy classes
            new Knob ("asc.small-mult", Stat.ItemQuantityPct, "Ascendancy classes: a class's small node is the attribute tab's small tier times this (the panel applies it on saving the class shelf)", 2.5f, false, "x"),
            new Knob ("headhunter.save-cap", Stat.RefundChance, "Head Hunter: the most a boss altar's offering can be spared, one roll a summon", 0.3f, true, ""),
            new Knob ("asc.respec", Stat.ItemQuantityPct, "Ascendancy classes: refund price of a class node, in tree points' refund prices", 5f, false, "x"),
            new Knob ("asc.points", Stat.ItemQuantityPct, "Ascendancy classes: points of every class tree (each small or notable node costs one)", 8f, false, ""),
            // Weaver
            new Knob ("weaver.charge-seconds", Stat.ResonanceCharges, "Three Voices: how long each resonance charge lasts", 10f, false, "s"),
            new Knob ("weaver.concord-share", Stat.ResonanceConcord, "Concord of Elements: share of the cast's damage gained as extra damage, split evenly over fire, cold and lightning", 0.3f, true, ""),
            new Knob ("weaver.attune-max", Stat.ElementAttunement, "Single Voice: most attunement stacks", 4f, false, ""),
            new Knob ("weaver.attune-buildup", Stat.ElementAttunement, "Single Voice: increased ailment build-up per attunement stack", 0.1f, true, ""),
            new Knob ("weaver.attune-seconds", Stat.ElementAttunement, "Single Voice: attunement fades this long after the last cast of its element", 10f, false, "s"),
            new Knob ("weaver.flame-share", Stat.FlameMemory, "Memory of Flame: share of the chill left turned into a burning surge", 0.5f, true, ""),
            new Knob ("weaver.flame-max", Stat.FlameMemory, "Memory of Flame: most chill seconds released by one hit", 3f, false, "s"),
            new Knob ("weaver.flame-power", Stat.FlameMemory, "Memory of Flame: seconds of the burning's own damage per released chill second", 1f, false, ""),
            new Knob ("weaver.storm-extend", Stat.QuietStorm, "Quiet Storm: chill hold added by one cold hit on a shocked enemy", 1f, false, "s"),
            new Knob ("weaver.storm-max", Stat.QuietStorm, "Quiet Storm: the chill's hold never reaches further ahead than this", 6f, false, "s"),
            new Knob ("weaver.mantle-charge", Stat.ResonantMantle, "Elemental Mantle: resistance to its element per resonance charge", 0.1f, true, ""),
            new Knob ("weaver.mantle-attune", Stat.ResonantMantle, "Elemental Mantle: resistance to the attuned element at full attunement", 0.3f, true, ""),
            new Knob ("weaver.shift-speed", Stat.PatternShift, "Pattern Shift: increased cast speed of the next manual cast of another element", 0.4f, true, ""),
            new Knob ("weaver.shift-seconds", Stat.PatternShift, "Pattern Shift: how long the readied shift waits for a cast", 10f, false, "s"),
            // Phantom ascendancy
            new Knob ("phantomasc.share", Stat.DenseReflection, "Dense Reflection: share of the original hit a phantom strike deals (instead of phantom.damage)", 0.36f, true, ""),
            new Knob ("phantomasc.return-seconds", Stat.ShadeReturn, "Return of the Shade: how long the charge from a dodge roll waits for a melee hit (x buff duration)", 4f, false, "s"),
            new Knob ("phantomasc.guard-evasion", Stat.PartialPresence, "Partial Presence: increased evasion rating after making a phantom strike", 0.4f, true, ""),
            new Knob ("phantomasc.guard-seconds", Stat.PartialPresence, "Partial Presence: how long the evasion lasts after the last phantom strike (x buff duration)", 2.5f, false, "s"),
            new Knob ("phantomasc.mark-seconds", Stat.DoubleMarked, "Marked by the Double: how long a phantom's mark waits for your manual hit (x buff duration)", 8f, false, "s"),
            new Knob ("phantomasc.mark-buildup", Stat.DoubleMarked, "Marked by the Double: increased build-up of the matching ailment on the hit that spends the mark", 0.6f, true, ""),
            new Knob ("phantomasc.pursuit-reach", Stat.StepBeyond, "Step Beyond: increased reach of phantom strikes looking for another enemy", 0.5f, true, ""),
            // Storm
            new Knob ("storm.cloud-radius", Stat.StormRide, "Ride the Storm: radius of the rain under your cloud (grows with area of effect)", 4f, false, "m"),
            new Knob ("storm.reach-height", Stat.SkyReach, "Open Sky: clearance under you that gives the full area bonus (no surface below counts as this)", 5f, false, "m"),
            new Knob ("storm.reach-max", Stat.SkyReach, "Open Sky: more area of effect at full clearance (1 = twice the radius)", 1f, true, ""),
            new Knob ("storm.will-interval", Stat.ThunderWill, "Will of Thunder: seconds between chance checks (fixed, not tied to frames or enemy count)", 1.5f, false, "s"),
            new Knob ("storm.will-chance", Stat.ThunderWill, "Will of Thunder: chance per check (the total is capped at 100%)", 0.35f, true, ""),
            new Knob ("storm.will-share", Stat.ThunderWill, "Will of Thunder: lightning of a strike as a share of your weapon's damage", 0.5f, true, ""),
            new Knob ("storm.will-floor", Stat.ThunderWill, "Will of Thunder: least lightning of a strike before your bonuses", 10f, false, ""),
            new Knob ("storm.flesh-window", Stat.ConductiveFlesh, "Conductive Flesh: at most one extra check this often (many targets of one blow give one)", 1f, false, "s"),
            new Knob ("storm.split-buildup", Stat.SkySplit, "Split the Sky: increased shock build-up of a critical hit on a wet enemy", 0.5f, true, ""),
            new Knob ("storm.victory-adrenaline", Stat.ThunderVictory, "Thunder of Victory: adrenaline per shocked enemy killed (before adrenaline gain)", 5f, false, ""),
            new Knob ("storm.echo-seconds", Stat.StormEcho, "Echo of the Storm: seconds of the raised chance after a trinket activation (longer with buff duration)", 6f, false, "s"),
            new Knob ("storm.echo-chance", Stat.StormEcho, "Echo of the Storm: chance added to every Will of Thunder check meanwhile", 0.3f, true, ""),
            new Knob ("storm.ward-reduction", Stat.RainWard, "Mantle of Rain: reduced damage taken from a wet enemy's hit within your presence, while you are wet", 0.2f, true, ""),
            // Mead jarl
            new Knob ("meadjarl.throw-stamina", Stat.BottleInHand, "Bottle in Hand: stamina of one throw (stamina cost rows of attacks and throwing apply)", 10f, false, ""),
            new Knob ("meadjarl.throw-speed", Stat.BottleInHand, "Bottle in Hand: launch speed of a thrown bottle", 20f, false, "m/s"),
            new Knob ("meadjarl.throw-gravity", Stat.BottleInHand, "Bottle in Hand: gravity on a thrown bottle", 12f, false, "m/s²"),
            new Knob ("meadjarl.throw-release", Stat.BottleInHand, "Bottle in Hand: from the swing to the bottle leaving the hand (shorter with attack and throwing speed)", 0.34f, false, "s"),
            new Knob ("meadjarl.throw-recover", Stat.BottleInHand, "Bottle in Hand: after the release until the next throw (shorter with attack and throwing speed)", 0.32f, false, "s"),
            new Knob ("meadjarl.throw-range", Stat.BottleInHand, "Bottle in Hand: furthest aimed point", 45f, false, "m"),
            new Knob ("meadjarl.bottle-damage-top", Stat.BottleInHand, "Bottle in Hand: base damage of a tier 6 (Ashlands) mead's bottle; tiers between go in a straight line from the tier 1 damage", 150f, false, ""),
            new Knob ("meadjarl.bottle-damage", Stat.BottleInHand, "Bottle in Hand: base damage of a tier 1 (Meadows) mead's bottle that hits an enemy, in the mead's element (every damage row of a thrown projectile applies; owner 03.11.2026: on a par with a bow and arrows of the same biome)", 30f, false, ""),
            new Knob ("meadjarl.slow", Stat.BottleInHand, "Bottle in Hand: a movement-speed mead's bottle slows the enemy it hits by this share", 0.3f, true, ""),
            new Knob ("meadjarl.slow-seconds", Stat.BottleInHand, "Bottle in Hand: how long a movement-speed mead's slow lasts", 3f, false, "s"),
            new Knob ("meadjarl.ally-catch", Stat.GiftThrow, "To Your Health: an ally this close to the bottle's path catches it", 0.7f, false, "m"),
            new Knob ("meadjarl.brew-base", Stat.ShatterVenom, "Battle Brew: poison damage of the shatter per point of the mead's strength", 18f, false, ""),
            new Knob ("meadjarl.brew-radius", Stat.ShatterVenom, "Battle Brew: radius of the shatter (area of effect rows apply)", 2.6f, false, "m"),
            new Knob ("meadjarl.brew-poison-chance", Stat.ShatterVenom, "Battle Brew: poison chance of the shatter's hit on each enemy (increased and more poison chance apply; above 100% extra stacks)", 1f, true, ""),
            new Knob ("meadjarl.strength-step", Stat.ShatterVenom, "Battle Brew: strength gained per brewing tier of the mead above the first (tier 1 = strength 1)", 0.5f, false, ""),
            new Knob ("meadjarl.smash-extend", Stat.LastDrop, "The Last Drop: seconds added to one running mead effect per throw that hits an enemy (buff duration applies)", 3f, false, "s"),
            new Knob ("meadjarl.smash-max", Stat.LastDrop, "The Last Drop: most seconds added to one mead effect", 30f, false, "s"),
            new Knob ("meadjarl.blend-step", Stat.Coupage, "Blend: more effect and damage of the next bottle per blend stack", 0.15f, true, ""),
            new Knob ("meadjarl.blend-max", Stat.Coupage, "Blend: most blend stacks", 3f, false, ""),
            new Knob ("meadjarl.blend-seconds", Stat.Coupage, "Blend: stacks fade this long after the last throw (buff duration applies)", 20f, false, "s"),
            new Knob ("meadjarl.toast-share", Stat.PassingCup, "Passing Cup: share of the drunk mead's duration allies get", 0.5f, true, ""),
            new Knob ("meadjarl.toast-radius", Stat.PassingCup, "Passing Cup: allies this close share the drink (area of effect rows apply)", 10f, false, "m"),
            new Knob ("meadjarl.cellar-more", Stat.CaskAging, "Aged in the Cask: more effect of meads, every way they are used", 0.25f, true, ""),
            new Knob ("meadjarl.feast-share", Stat.FeastDebt, "Feast before Battle: share of each stamina cost deferred into the debt", 0.35f, true, ""),
            new Knob ("meadjarl.feast-cap", Stat.FeastDebt, "Feast before Battle: largest debt", 40f, false, ""),
            new Knob ("meadjarl.feast-pay", Stat.FeastDebt, "Feast before Battle: stamina per second paid back", 6f, false, "/s"),
            new Knob ("meadjarl.feast-delay", Stat.FeastDebt, "Feast before Battle: paying back starts this long after the last deferred cost", 1.2f, false, "s"),
            new Knob ("meadjarl.barrel-effect", Stat.BackCellar, "Cellar on the Back: more effect of the barrel's mead", 0.25f, true, ""),
            new Knob ("meadjarl.barrel-interval", Stat.BackCellar, "Cellar on the Back: instant and timed restoration of the mead becomes regeneration spread over at least this long", 60f, false, "s"),
            new Knob ("meadjarl.barrel-size", Stat.BackCellar, "Cellar on the Back: length of the barrel model on the back", 0.5f, false, "m"),
            new Knob ("meadjarl.comfort", Stat.BackCellar, "Cellar on the Back: comfort the barrel gives you and allies near you", 5f, false, ""),
            new Knob ("meadjarl.comfort-radius", Stat.BackCellar, "Cellar on the Back: radius of the barrel's comfort (aura area rows apply)", 5f, false, "m"),
            new Knob ("meadjarl.aura-radius", Stat.EndlessFeast, "Endless Feast: radius of the barrel's aura (area of effect and aura area rows apply)", 8f, false, "m"),
            new Knob ("meadjarl.aura-linger", Stat.EndlessFeast, "Endless Feast: an ally keeps the aura's effect this long after leaving it", 3f, false, "s"),
            new Knob ("meadjarl.revel-hold", Stat.TipsyCourage, "Mead Courage: the fortification a drunk mead gives holds this much longer (buff duration applies)", 8f, false, "s"),
            // Soul Rot Lantern
            new Knob ("soulrot.share", Stat.SoulLantern, "Soul Rot Lantern: share of the damage you take each lantern repeats as spirit beams", 0.25f, true, ""),
            new Knob ("soulrot.radius", Stat.SoulLantern, "Soul Rot Lantern: reach of the beams around you (link range rows apply)", 3f, false, "m"),
            new Knob ("soulrot.falloff", Stat.SoulLantern, "Soul Rot Lantern: less damage of a beam at the edge of its reach", 0.5f, true, ""),
            new Knob ("soulrot.pulse", Stat.SoulLantern, "Soul Rot Lantern: the damage taken gathers this long, then the lanterns fire it", 0.25f, false, "s"),
            new Knob ("soulrot.chain-range", Stat.SoulLantern, "Soul Rot Lantern: a chaining beam jumps to an enemy this close to the one it struck", 4f, false, "m"),
            // Living Steel
            new Knob ("forge.drain-per-hit", Stat.ForgeHost, "Living Steel: share of a blow's damage that a living weapon's item loses as durability", 0.4f, true, ""),
            new Knob ("forge.hit-wear", Stat.ForgeHost, "Living Steel: durability a living weapon's item loses per point of damage of a hit on it", 1f, false, ""),
            new Knob ("forge.hit-wear-cap", Stat.ForgeHost, "Living Steel: the most of a living weapon's durability one hit can take (100% = no limit)", 1f, true, ""),
            new Knob ("construct.hit-limit", Stat.MaxHitLoss, "Constructs: the most of their health pool one hit can take with the mastery option", 0.2f, true, ""),
            new Knob ("forge.drain-per-blocked", Stat.ForgeGuard, "Weapon Bulwark: durability the circling weapons lose per point of damage they take off a hit reaching you (less with minion health)", 0.5f, false, ""),
            new Knob ("forge.animate-delay", Stat.ForgeHost, "Living Steel: a weapon put in its slot (or let go from the hand) comes alive after this long", 1.5f, false, "s"),
            new Knob ("forge.extra-reserve", Stat.ForgeHost, "Living Steel: eitr reserved by the second living weapon; each one after it reserves twice the one before, the first nothing (minion reservation efficiency applies)", 40f, false, "eitr"),
            new Knob ("forge.revive-seconds", Stat.ForgeHost, "Living Steel: a broken weapon cannot come alive again for this long", 20f, false, "s"),
            new Knob ("forge.revive-share", Stat.ForgeHost, "Living Steel: a broken weapon comes alive again only from this share of its durability", 0.3f, true, ""),
            new Knob ("forge.leash", Stat.ForgeHost, "Living Steel: a living weapon further than this from you flies back to your side", 25f, false, "m"),
            new Knob ("forge.leash-margin", Stat.ForgeHost, "Living Steel: a living weapon senses enemies only this much short of the leash, so it never engages what it would be pulled back from", 5f, false, "m"),
            new Knob ("forge.stuck-distance", Stat.ForgeHost, "Living Steel: a living weapon further than this from you and not getting closer flies back to your side", 8f, false, "m"),
            new Knob ("forge.stuck-seconds", Stat.ForgeHost, "Living Steel: how long a living weapon may come no closer before it flies back", 2.5f, false, "s"),
            new Knob ("forge.fx-motion", Stat.ForgeHost, "Living Steel look: scale of the living motion - hover, drift, wind-up, lunge, the bow of the flight back (0 holds the weapon in the hand's pose)", 1f, false, "×"),
            new Knob ("forge.fx-trail", Stat.ForgeHost, "Living Steel look: width and life of the hot trail behind a fast-moving weapon (0 none)", 1f, false, "×"),
            new Knob ("forge.fx-glow", Stat.ForgeHost, "Living Steel look: strength of the ember glow on the weapon's edge, its light and the sparks off its tip (0 none)", 1f, false, "×"),
            new Knob ("forge.fx-sound-volume", Stat.ForgeHost, "Living Steel sound: volume of a living weapon's own sounds - the hover hum, the whoosh of the lunge, the ring of its tip (0 silent)", 1f, false, "×"),
            new Knob ("forge.order-seconds", Stat.ForgeOrder, "Hammer's Order: how long the named target stays the living weapons' order", 8f, false, "s"),
            new Knob ("forge.order-gap", Stat.ForgeOrder, "Hammer's Order: gap between two living weapons' attacks on the named target (shorter with minion attack speed)", 0.3f, false, "s"),
            new Knob ("forge.guard-share", Stat.ForgeGuard, "Weapon Bulwark: share of each hit reaching you that the circling weapons take", 0.4f, true, ""),
            new Knob ("forge.guard-reach", Stat.ForgeGuard, "Weapon Bulwark: living weapons this close join the guard", 12f, false, "m"),
            new Knob ("forge.guard-radius", Stat.ForgeGuard, "Weapon Bulwark: radius of the circle the weapons keep around you", 1.1f, false, "m"),
            new Knob ("forge.rally-cooldown", Stat.ForgeRally, "Call of the Anvil: cooldown of a recall that strikes", 8f, false, "s"),
            new Knob ("forge.rally-damage", Stat.ForgeRally, "Call of the Anvil: damage of the recall's strike as a share of the weapon's blow", 1f, true, ""),
            new Knob ("forge.rally-speed", Stat.ForgeRally, "Call of the Anvil: flight speed of the recalled weapon (faster with minion movement speed)", 18f, false, "m/s"),
            new Knob ("forge.rally-width", Stat.ForgeRally, "Call of the Anvil: enemies this close to the flight line are struck", 1f, false, "m"),
            new Knob ("forge.quench-per-100", Stat.ForgeQuench, "Edge of Ages: base damage added per 100 of the weapon's current durability", 3f, false, ""),
            new Knob ("forge.masterwork-per-100", Stat.ForgeMasterwork, "Maker's Mark: increase of an armour piece's own base defences per 100 of its maximum durability", 0.06f, true, ""),
            new Knob ("forge.masterwork-cap", Stat.ForgeMasterwork, "Maker's Mark: most increase of one armour piece's base defences", 0.6f, true, ""),
            new Knob ("forge.inherit", Stat.ForgeInherit, "Shared Temper: share of your fitting increased damage and attack speed your living weapons inherit", 0.5f, true, ""),
            new Knob ("forge.self-damage", Stat.ForgeInherit, "Shared Temper: your own damage multiplier", 0.25f, false, "×"),
            new Knob ("forge.kinship-speed", Stat.ForgeKinship, "One with the Steel: attack speed multiplier of living weapons", 0.5f, false, "×"),
            new Knob ("forge.kinship-damage", Stat.ForgeKinship, "One with the Steel: damage multiplier of living weapons' blows", 0.5f, false, "×"),
            new Knob ("forge.mend-rate", Stat.ForgeMend, "Eternal Forge: share of maximum durability restored per second (faster with work speed for repairing)", 0.01f, true, ""),
            // Strikes, immobilize, chains, phantoms, charges
            new Knob ("aftershock.delay", Stat.AftershockChance, "Delay between a slam and its aftershock", 0.45f, false, "s"),
            new Knob ("strike.interval", Stat.ExtraStrikes, "Gap between additional strikes", 0.12f, false, "s"),
            new Knob ("strike.focus-damage", Stat.StrikeFocusFire, "Focused Strikes: damage of each additional strike", 0.5f, true, null),
            new Knob ("strike.reach", Stat.ExtraStrikes, "Additional strikes reach from the attacker", 4.5f, false, "m"),
            new Knob ("strike.radius", Stat.ExtraStrikes, "Additional strikes search around the first target", 5f, false, "m"),
            new Knob ("immobilize.duration", Stat.ImmobilizeChance, "Base duration of immobilize", 2f, false, "s"),
            new Knob ("immobilize.boss-resist", Stat.ImmobilizeChance, "Bosses: share of the immobilize chance they shrug off", 0.5f, true, null),
            new Knob ("immobilize.boss-immunity", Stat.ImmobilizeChance, "Bosses: immune to immobilize this long after one ends", 5f, false, "s"),
            new Knob ("immobilize.burst", Stat.ImmobilizeDeathBurst, "Rootburst: poison damage as a share of the dead enemy's maximum health", 0.05f, true, null),
            new Knob ("immobilize.burst.radius", Stat.ImmobilizeDeathBurst, "Rootburst radius", 4f, false, "m"),
            new Knob ("chain.damage", Stat.EikthyrChainChance, "Chain Lightning: lightning damage as a share of the triggering hit", 0.25f, true, null),
            new Knob ("chain.targets", Stat.EikthyrChainChance, "Chain Lightning: enemies struck before Limit", 3f, false, null),
            new Knob ("chain.range", Stat.EikthyrChainChance, "Chain Lightning: leap distance", 8f, false, "m"),
            new Knob ("phantom.damage", Stat.PhantomStrikeChance, "Phantom strike share of the original outgoing hit", 0.24f, true, null),
            new Knob ("phantom.stagger", Stat.PhantomStrikeChance, "Phantom strike stagger as a share of the original hit's stagger", 0.5f, true, null),
            new Knob ("charge.cooldown", Stat.ChargeNextAttack, "Shared cooldown between successful attack charges", 3f, false, "s"),
            new Knob ("charge.source-cooldown", Stat.ChargeNextAttack, "Cooldown of each charge source (cast, jump, parry...) after it charged the attack", 2f, false, "s"),
            new Knob ("charge.source-cooldown.crit", Stat.ChargeNextAttack, "Cooldown of the critical-hit charge source after it charged the attack", 1.2f, false, "s"),
            new Knob ("phantom.radius", Stat.PhantomStrikeChance, "Phantom strikes pick a random enemy this close to the struck one", 6f, false, "m"),
            new Knob ("phantom.interval", Stat.PhantomStrikeChance, "Gap between phantom strikes of one hit", 0.1f, false, "s"),
            new Knob ("phantom.delay", Stat.PhantomStrikeChance, "Delay before the first phantom strike", 0.15f, false, "s"),
            new Knob ("echo.delay", Stat.RepeatDelaySeconds, "Spell Echo: delay before a charged staff cast repeats when the tree gives none", 0.2f, false, "s"),
            new Knob ("behind.range", Stat.GuardAttackTeleportBehind, "Behind the Guard: how far the aimed enemy may be", 8f, false, "m"),
            // Created targets: spores, bells, crystals, shards
            new Knob ("created.base", Stat.Limit, "Burst strength of a created target at the first stage", 8f, false, null),
            new Knob ("created.stage-growth", Stat.Limit, "Burst strength growth per world stage", 1.55f, false, null),
            new Knob ("spore.limit", Stat.Limit, "Spores existing at once", 3f, false, null),
            new Knob ("spore.life", Stat.StatusDurationPct, "Spore life", 12f, false, "s"),
            new Knob ("spore.radius", Stat.AreaPct, "Spore presence radius", 2.5f, false, "m"),
            new Knob ("spore.burst-radius", Stat.AreaPct, "Spore burst radius, times its presence radius", 1.4f, false, null),
            new Knob ("spore.tick", Stat.SporeOnImpact, "Spore presence: time between poison puffs", 2f, false, "s"),
            new Knob ("spore.presence", Stat.SporeOnImpact, "Spore presence: poison of a puff, of the spore's strength", 0.08f, true, null),
            new Knob ("spore.poison", Stat.SporeOnImpact, "Spore burst poison, of the spore's strength", 1f, true, null),
            new Knob ("spore.ailment-damage", Stat.SporeOnImpact, "Ailment damage of the spore's own poison", 2f, false, null),
            new Knob ("spore.anchor-share", Stat.SporeOnImpact, "Share of a hit's element anchored on a spore", 0.5f, true, null),
            new Knob ("spore.relay-radius", Stat.SporeRelay, "Burst in Chain reach, times the burst radius", 1.5f, false, null),
            new Knob ("spore.scale", Stat.SporeOnImpact, "Spore model size", 2.2f, false, null),
            new Knob ("crystal.limit", Stat.Limit, "Ice crystals existing at once", 3f, false, null),
            new Knob ("bell.limit", Stat.Limit, "Mountain Bells existing at once", 1f, false, null),
            new Knob ("bell.life", Stat.HitRelay, "Mountain Bell: seconds it stands", 20f, false, "s"),
            new Knob ("bell.cooldown", Stat.HitRelay, "Mountain Bell: cooldown of the call, the character's", 8f, false, "s"),
            new Knob ("bell.radius", Stat.HitRelay, "Mountain Bell: radius of its wave (area grows the circle's area)", 4f, false, "m"),
            new Knob ("bell.range", Stat.HitRelay, "Mountain Bell: farthest spot the call reaches", 14f, false, "m"),
            new Knob ("bell.near", Stat.HitRelay, "Mountain Bell: nearest spot to the caller", 3f, false, "m"),
            new Knob ("bell.slope", Stat.HitRelay, "Mountain Bell: steepest ground it stands on", 38f, false, "deg"),
            new Knob ("bell.fall", Stat.HitRelay, "Mountain Bell: seconds of the fall", 0.7f, false, "s"),
            new Knob ("bell.warn", Stat.HitRelay, "Mountain Bell: warning before it leaves", 3f, false, "s"),
            new Knob ("bell.wave-speed", Stat.HitRelay, "Mountain Bell: speed of the wave's front", 15f, false, "m/s"),
            new Knob ("bell.toll-gap", Stat.HitRelay, "Mountain Bell: shortest gap between full tolls of one bell; hits inside it ring as usual, the sound is lighter", 0.6f, false, "s"),
            new Knob ("bell.volume", Stat.HitRelay, "Mountain Bell: volume of the toll", 0.7f, false, "x"),
            new Knob ("bell.pitch", Stat.HitRelay, "Mountain Bell: pitch of the toll against the game's bell (three quarters of its energy is already under 160 Hz: lower only speakers with bass can play)", 0.85f, false, "x"),
            new Knob ("bell.durability", Stat.HitRelay, "Mountain Bell: durability, runs out in its life", 100f, false, null),
            new Knob ("crystal.birth-every", Stat.CrystalOnFreeze, "Shortest gap between ice crystals grown at one enemy", 3f, false, "s"),
            new Knob ("crystal.life", Stat.StatusDurationPct, "Ice crystal life", 10f, false, "s"),
            new Knob ("crystal.radius", Stat.AreaPct, "Ice crystal burst radius", 3f, false, "m"),
            new Knob ("crystal.durability", Stat.MasteryPickaxes2, "Ice crystal durability", 25f, false, null),
            new Knob ("crystal.burst", Stat.CrystalOnFreeze, "Ice crystal cold burst, of its strength", 1.2f, true, null),
            new Knob ("crystal.pick-burst", Stat.MasteryPickaxes2, "Crush the Ice: burst of a crystal shattered by a pickaxe", 0.6f, true, null),
            new Knob ("crystal.impact-stagger", Stat.CrystalImpact, "Shatter the Ice: stagger of the burst", 1.5f, false, null),
            new Knob ("crystal.scale", Stat.CrystalOnFreeze, "Ice crystal model size", 2.5f, false, null),
            new Knob ("shard.limit", Stat.MasteryArmourbreak2, "Armour shards existing at once", 3f, false, null),
            new Knob ("shard.life", Stat.MasteryArmourbreak2, "Armour shard life", 8f, false, "s"),
            new Knob ("shard.radius", Stat.MasteryArmourbreak2, "Armour shard burst radius", 3f, false, "m"),
            new Knob ("shard.burst", Stat.MasteryArmourbreak2, "Armour shard burst, of its strength", 1f, true, null),
            new Knob ("shard.armour-break", Stat.MasteryArmourbreak2, "Armour broken by a shard burst", 0.3f, true, null),
            // Auras and links
            new Knob ("aura.pulse", Stat.AuraEffectPct, "How often an aura refreshes its effect on allies", 0.5f, false, "s"),
            new Knob ("aura.burst-strength", Stat.MasteryAuras2, "Guarding Pulse: strength of the burst", 1.6f, false, null),
            new Knob ("aura.burst-seconds", Stat.MasteryAuras2, "Guarding Pulse: burst length", 3f, false, "s"),
            new Knob ("aura.burst-cooldown", Stat.MasteryAuras2, "Guarding Pulse: cooldown", 10f, false, "s"),
            new Knob ("link.circle-efficiency", Stat.LinkRangePct, "Link effectiveness with the Shared Circle", 0.4f, true, null),
            new Knob ("link.nearby-efficiency", Stat.LinkNearby, "Nearby links (the gem): link effectiveness while it works, at its first level (it grows with the gem's level)", 1f, true, null),
            new Knob ("link.memory-seconds", Stat.LinkGraceSeconds, "Thread of Memory: base link retention", 5f, false, "s"),
            new Knob ("link.circle-radius", Stat.LinkRangePct, "Shared Circle base radius", 4f, false, "m"),
            new Knob ("link.contact-tolerance", Stat.LinkAimAreaPct, "How long a link survives a missed beam tick without a retention source", 0.35f, false, "s"),
            new Knob ("link.break-range", Stat.LinkRangePct, "Distance at which any link breaks", 40f, false, "m"),
            new Knob ("link.damage-cap", Stat.LinkDamageTransferPct, "Most of a hit that links can move away from an ally", 0.8f, true, null),
            new Knob ("link.wood-range", Stat.LinkRangePct, "Staff of Bonds beam range", 15f, false, "m"),
            new Knob ("link.runic-range", Stat.LinkRangePct, "Runic Staff of Bonds beam range", 20f, false, "m"),
            new Knob ("link.range-per-quality", Stat.LinkRangePct, "Beam range per staff quality level", 1.5f, false, "m"),
            new Knob ("link.contact-radius", Stat.LinkAimAreaPct, "Beam contact radius around the aim line", 0.5f, false, "m"),
            new Knob ("link.wood-upkeep", Stat.LinkGraceSeconds, "Staff of Bonds eitr per second while channelling", 4f, false, null),
            new Knob ("link.runic-upkeep", Stat.LinkGraceSeconds, "Runic Staff of Bonds eitr per second while channelling", 3f, false, null),
            new Knob ("thorns.contact-interval", Stat.ThornsContact, "Barbed Carapace: shortest gap between two contact thorns on the same enemy", 1f, false, "s"),
            new Knob ("thorns.contact-reach", Stat.ThornsContact, "Barbed Carapace: how close the bodies must be to count as contact", 0.35f, false, "m"),
            new Knob ("slide.min-speed", Stat.Slide, "Momentum slide: how fast (share of your sprint) you must be moving for a crouch to start a slide on flat ground", 0.85f, false, "x"),
            new Knob ("slide.boost", Stat.Slide, "Momentum slide: speed multiplier when a slide starts from momentum", 1.15f, false, "x"),
            new Knob ("slide.window", Stat.Slide, "Momentum slide: how long after landing (or before it, crouch pressed in the air) a crouch still starts a slide", 0.4f, false, "s"),
            new Knob ("slide.flat-friction", Stat.Slide, "Momentum slide: speed lost per second while sliding on flat ground", 3.5f, false, "m/s²"),
            new Knob ("slide.cooldown", Stat.Slide, "Momentum slide: a momentum slide can start again only after this long", 1f, false, "s"),
            new Knob ("throw.flight-time", Stat.ThrownReturnOnImpact, "Weapon Return: how long a thrown weapon flies before it turns back (faster projectiles fly farther)", 1.4f, false, "s"),
            new Knob ("link.hold-range", Stat.LinkRangePct, "Staff of Bonds: a held link survives up to this share of the beam range while channelling", 1.25f, false, "x"),
            new Knob ("link.hold-angle", Stat.LinkAimAreaPct, "Staff of Bonds: how far the crosshair may drift off a held ally before the link lets go", 40f, false, "°"),
            new Knob ("link.hold-eitr", Stat.LinkGraceSeconds, "Eitr per second for each staff link that lives without the beam", 2f, false, "/s"),
            new Knob ("link.tick", Stat.LinkAimAreaPct, "Beam tick of a link staff", 0.2f, false, "s"),
            new Knob ("link.comfort-share", Stat.MasteryComfort2, "Share of comfort given to a linked ally", 0.5f, true, null),
            new Knob ("link.trinket-share", Stat.MasteryAdrenaline2, "Share of a trinket's effect given to linked allies", 0.5f, true, null),
            new Knob ("link.mead-share", Stat.MasteryMead2, "Share of a mead's healing given to linked allies", 0.4f, true, null),
            new Knob ("cleanse.cooldown", Stat.MasteryCleanse1, "Clean Parry cooldown", 12f, false, "s"),
            new Knob ("comfort.torch-hearth", Stat.MasteryComfort1, "Comfort of a lit torch in hand", 2f, false, null),
            // Companions
            new Knob ("companion.command-range", Stat.ModifierTransferPct, "Reach of the Leader's Horn commands", 60f, false, "m"),
            new Knob ("companion.recall-distance", Stat.ModifierTransferPct, "Distance beyond which a recalled companion is moved to you", 40f, false, "m"),
            new Knob ("companion.move-cooldown", Stat.ModifierTransferPct, "Shortest gap between two safe moves of a companion", 10f, false, "s"),
            new Knob ("companion.stuck-seconds", Stat.ModifierTransferPct, "How long a companion may fail to come closer before it counts as stuck", 6f, false, "s"),
            new Knob ("token.lifetime", Stat.GainAsExtra, "How long a next-hit opening waits for its hit", 6f, false, "s"),
            new Knob ("adrenaline.near-full", Stat.AdrenalineGainPct, "Share of the adrenaline bar that counts as nearly full", 0.8f, true, null),
            new Knob ("adrenaline.flash-duration", Stat.MasteryAdrenaline1, "Trinket effect duration with Flash Response", 0.7f, true, null),
            new Knob ("mead.measured-seconds", Stat.MasteryMead1, "Time over which Measured Sip spreads a mead", 6f, false, "s"),
            new Knob ("winter-debt.share", Stat.DeferredBlows, "Winter's Debt: share of the damage of each enemy hit that is deferred", 0.3f, true, null),
            new Knob ("winter-debt.seconds", Stat.DeferredBlows, "Winter's Debt: seconds over which the deferred damage is dealt", 3f, false, "s"),
            new Knob ("empty-throne.limit", Stat.LoneThrall, "The Empty Throne: summoned skeletons at once", 1f, false, null),
            new Knob ("empty-throne.damage-more", Stat.LoneThrall, "The Empty Throne: more damage of the summoned skeleton (a share: 1 = x2)", 1f, true, null),
            new Knob ("empty-throne.health-more", Stat.LoneThrall, "The Empty Throne: more health of the summoned skeleton (a share: 1 = x2)", 1f, true, null),
            // Endurance and rune shield
            new Knob ("endurance.base", Stat.SteadfastReductionPct, "Base endurance damage reduction", 0.2f, true, null),
            new Knob ("endurance.cap", Stat.SteadfastReductionPct, "Highest endurance damage reduction", 0.75f, true, null),
            new Knob ("shield.recharge-burst-cd", Stat.ShieldRechargeSeconds, "Shortest time between two instant rune shield recharges (seconds of recharge on an event)", 0.3f, false, "s"),
            new Knob ("shield.delay-cap", Stat.ShieldDelayPct, "Highest rune shield recharge delay reduction", 0.75f, true, null),
            new Knob ("endurance.blood-per-strength", Stat.MasteryAttrs2, "Endurance threshold per point of strength", 0.0575f, false, null),
            new Knob ("endurance.carry-share", Stat.MasteryCarry1, "Share of maximum carry weight given up", 0.2f, true, null),
            new Knob ("endurance.carry-to-threshold", Stat.MasteryCarry1, "Endurance threshold per point of carry weight given up", 0.25f, false, null),
            new Knob ("footing.share", Stat.MasteryStaggerres2, "Share of stagger taken while blocking that costs stamina instead", 0.5f, true, null),
            new Knob ("footing.stamina-per-stagger", Stat.MasteryStaggerres2, "Stamina paid per point of stagger moved", 0.5f, false, null),
            new Knob ("braced.max", Stat.MasteryPushres1, "Most knockback stored behind a raised shield", 200f, false, null),
            new Knob ("braced.window", Stat.MasteryPushres1, "How long stored knockback waits for the next shield push", 3f, false, "s"),
            new Knob ("glancing.reply-share", Stat.MasteryGlancing2, "Share of prevented damage carried to the next primary hit", 0.5f, true, null),
            new Knob ("glancing.reply-window", Stat.MasteryGlancing2, "How long the stored reply waits", 4f, false, "s"),
            new Knob ("glancing.reply-max", Stat.MasteryGlancing2, "Most damage the reply can carry", 200f, false, null),
            new Knob ("xp.ally-kill", Stat.XpGainPct, "Experience for a kill by a companion, minion or pet (share of a normal kill, split among players nearby)", 1f, true, null),
            new Knob ("xp.blight-kill", Stat.XpGainPct, "Experience for a kill of the Blight Mist's own creature (its heralds, waves, warden, a corrupted monolith's guards); a creature of the world inside a mist pays as usual", 0.02f, true, null),
            new Knob ("offering.regrow-days", Stat.PlantWild, "Boss offering nests (dragon egg): in-game days to grow back", 16f, false, "days"),
            // Evasion
            new Knob ("evasion.accuracy.base", Stat.EvasionRatingPct, "Enemy accuracy at level 0", 30f, false, null),
            new Knob ("evasion.accuracy.per-level", Stat.EvasionRatingPct, "Enemy accuracy per creature level", 0.48f, false, null),
            new Knob ("evasion.accuracy.growth", Stat.EvasionRatingPct, "Exponent on creature level in enemy accuracy (1 = straight line)", 1f, false, null),
            new Knob ("evasion.accuracy.per-star", Stat.EvasionRatingPct, "Enemy accuracy per star", 0.15f, true, null),
            new Knob ("evasion.hit-factor", Stat.EvasionRatingPct, "Unused since 22.10.2026 (the old curve 1 - H*A/(A+E)); kept for old configs", 1.25f, false, null),
            new Knob ("evasion.full-ratio", Stat.EvasionRatingPct, "Evasion rating per point of enemy accuracy that gives 100% chance to evade (chance = rating / (this × accuracy))", 3f, false, "x"),
            new Knob ("permadeath.oneshot-share", Stat.EvasionRatingPct, "Permadeath one-shot guard: a single hit above this share of maximum health counts as a one-shot", 0.95f, true, null),
            new Knob ("permadeath.oneshot-cooldown", Stat.EvasionRatingPct, "Permadeath one-shot guard: cooldown", 1800f, false, "s"),
            new Knob ("permadeath.mercy-hours", Stat.EvasionRatingPct, "Permadeath right to a mistake: hours of play before the right comes back", 2f, false, "h"),
            new Knob ("evasion.cap", Stat.EvasionRatingPct, "Most pre-decay chance to evade a hit", 1.5f, true, null),
            new Knob ("evasion.decay", Stat.EvasionRatingPct, "Each successful evasion keeps this share of the chance against all attackers", 0.8f, true, null),
            new Knob ("evasion.decay-reset", Stat.EvasionRatingPct, "Global evasion count resets after no eligible incoming hit for this long", 8f, false, "s"),
            new Knob ("evasion.decay-reset-boss", Stat.EvasionRatingPct, "Legacy setting: unused since evasion decay became global", 30f, false, "s"),
            new Knob ("evasion.stamina-cost", Stat.EvasionRatingPct, "Maximum stamina cost of a successful evasion, as a share of maximum stamina", 0.18f, true, null),
            new Knob ("equipment.rune-shield.coefficient", Stat.ShieldPct, "Armour base converted to rune shield (owner 04.12.2026: a rune shield base gets its whole vanilla armour as rune shield; was 54% on top)", 1f, false, null),
            new Knob ("equipment.rune-shield.armour-kept", Stat.ArmorPct, "A rune shield base keeps this share of its vanilla armour as armour (owner 04.12.2026: 30 armour -> 30 rune shield and 10 armour)", 0.33333334f, true, null),
            new Knob ("equipment.shield.armour", Stat.ArmorPct, "A shield's own armour as a share of its base block power", 0.25f, true, null),
            new Knob ("evasion.stamina-cost-min", Stat.EvasionRatingPct, "Minimum evasion cost as a share of maximum stamina", 0.04f, true, null),
            new Knob ("evasion.cost-low-hit", Stat.EvasionRatingPct, "Damage / maximum health below which evasion has minimum cost", 0.3f, true, null),
            new Knob ("evasion.cost-full-hit", Stat.EvasionRatingPct, "Damage / maximum health at which evasion reaches its full cost", 2f, false, "x"),
            new Knob ("equipment.evasion.coefficient", Stat.EvasionRatingPct, "Armour base converted to evasion rating for newly created equipment", 1.0125f, false, null),
            new Knob ("equipment.armour.kept", Stat.ArmorPct, "Converted equipment keeps this share of its original armour as armour (t1083; owner 18.10.2026: all of it - every item gives its full armour, evasion and rune shield come on top)", 1f, true, null),
            new Knob ("evasion.entropy-reset", Stat.EvasionRatingPct, "Idle time before a new evasion sequence", 6f, false, "s"),
            // General combat
            new Knob ("splash.radius", Stat.SplashDamagePct, "Hit splash radius", 3f, false, "m"),
            new Knob ("companion.near.range", Stat.MinionDamagePct, "Nearby keeper distance", 10f, false, "m"),
            new Knob ("consecutive.hits", Stat.DamagePct, "Consecutive hits required", 2f, false, null),
            new Knob ("fortification.limit", Stat.FortFlat, "Base fortification limit", 5f, false, null),
            new Knob ("fortification.duration", Stat.FortFlat, "Fortification duration", 4f, false, "s"),
            new Knob ("fortification.cooldown", Stat.FortFlat, "Time between fortification gains", 1f, false, "s"),
            new Knob ("fortification.reduction", Stat.FortFlat, "Reduced hit damage per fortification", 0.02f, true, null),
            new Knob ("target.near.range", Stat.DamagePct, "Nearby enemy distance", 4f, false, "m"),
            new Knob ("target.far.range", Stat.DamagePct, "Distant enemy distance", 10f, false, "m"),
            new Knob ("bow.falloff.start", Stat.RangePct, "Bows: full damage up to this distance", 12f, false, "m"),
            new Knob ("bow.falloff.end", Stat.RangePct, "Bows: damage reaches the floor at this distance", 28f, false, "m"),
            new Knob ("ranged.falloff.floor", Stat.RangePct, "Bows: damage multiplier at and beyond the far distance", 0.2f, true, ""),
            new Knob ("thorns.increased.base", Stat.Thorns, "Base thorns when increased thorns are your only source", 5f, false, null),
            // Life skills
            new Knob ("honey.stores", Stat.HoneyStores, "How many times more honey an own hive holds", 2f, false, null),
            new Knob ("cask.mult", Stat.StrongCask, "How many times higher own meads stack", 2f, false, null),
            new Knob ("stable.mult", Stat.StableKeeper, "How many times longer tamed animals near a building stay fed", 2f, false, null),
            new Knob ("beastcarry.size", Stat.BeastCarry, "Largest animal that can be carried (body length or height)", 1.9f, false, "m"),
            new Knob ("lightframe.loss", Stat.LightFrame, "Support lost per piece on own builds, as a share of the usual", 0.5f, true, null),
            new Knob ("nightforager.extra", Stat.NightForager, "Extra copies a pickable gives at night", 1f, false, null),
            new Knob ("deepcast.mult", Stat.DeepCast, "How many times farther a fishing cast flies", 2f, false, null),
            new Knob ("ancientgrain.rolls", Stat.AncientGrain, "How many times extra wood rolls on ancient, fine and Yggdrasil wood", 2f, false, null),
            new Knob ("crowding.spacing", Stat.PlantCrowding, "Spacing plants need, as a share of the usual", 0.5f, true, null),
            new Knob ("food.hearty", Stat.DoubleFoodChance, "How many times stronger a Hearty Meal feeds (health, stamina and eitr of that portion)", 1.35f, false, null),
            new Knob ("climb.cost", Stat.LedgeClimb, "Stamina a pull-up onto a ledge costs (a low ledge vaulted at once costs half)", 15f, false, null),
            new Knob ("run.speed.drain", Stat.MoveSpeedPct, "Extra run stamina per 1% of movement speed above normal (in %)", 3.3333333f, false, null),
            new Knob ("creature.armour", Stat.ArmorFlat, "Creature armour: share of the reference weapon damage of their level's land, full from the Mountain on (0 in the Meadows, rising by level)", 0.2f, true, null),
            new Knob ("armor.effect", Stat.ArmorFlat, "How many times stronger a player's armour protects than its shown value", 1.05f, false, null),
            new Knob ("provoke.duration", Stat.ProvokeOnHit, "How long a hit keeps an enemy provoked", 15f, false, "s"),
            new Knob ("tracks.day", Stat.HuntTracks, "How many times brighter tracks and gathering trails are by day", 2.5f, false, null),
            // World, loot and dungeons
            new Knob ("monolith.unique-chance", Stat.DungeonSight, "Chance that a won rune monolith event also gives one of its uniques (Eye Between Worlds) with the stone's rewards", 0.05f, true, null),
            new Knob ("runic.void.chance", Stat.Salvage, "Glyph of the Void: chance to open the first phantom socket on an item (owner 08.12.2026)", 0.25f, true, null),
            new Knob ("runic.void.falloff", Stat.Salvage, "Glyph of the Void: each phantom socket the item already has divides the chance by this (3: 25%, 8.3%, 2.8%...)", 3f, false, "x"),
            new Knob ("unique.repair-dust", Stat.Salvage, "Repairing a unique at a Runic Anvil or a Rune Carver Table: azurite dust per repair (to full durability)", 5f, false, ""),
            new Knob ("disenchant.unique-mult", Stat.Salvage, "Dismantling a unique or legendary item: dust multiplier over the return of an ordinary item with the same properties", 40f, false, "x"),
            new Knob ("disenchant.unique-jewel-divine", Stat.Salvage, "Dismantling a unique jewel: divine dust at item level 1", 40f, false, ""),
            new Knob ("disenchant.unique-jewel-azurite", Stat.Salvage, "Dismantling a unique jewel: azurite dust at item level 1", 10f, false, ""),
            new Knob ("disenchant.unique-jewel-level-step", Stat.Salvage, "Dismantling a unique jewel: item levels per +100% dust (level 250 gives twice the level-1 return)", 249f, false, "lvl"),
            new Knob ("disenchant.unique-level-step", Stat.Salvage, "Dismantling a unique: item levels per +100% dust (level 100 gives twice the level-1 return)", 100f, false, "lvl"),
            new Knob ("disenchant.corrupted-share", Stat.Salvage, "Dismantling a corrupted item: Corrupted Azurite Dust given, as a share of the azurite dust it would give (plain azurite is not given)", 0.1f, false, "x"),
            new Knob ("monolith.trader.gap", Stat.DungeonSight, "Distance kept between a monolith and a trader (m)", 150f, false, "m"),
            new Knob ("difficulty.boss-step-near", Stat.DungeonSight, "After its boss falls: share of the next biome's strength at the biome's inner edge", 0.25f, true, ""),
            new Knob ("difficulty.boss-step-far", Stat.DungeonSight, "After its boss falls: share of the next biome's strength at the biome's outer edge", 0.8f, true, ""),
            new Knob ("monster-power.step", Stat.DungeonSight, "Monster power gained in the altar's own biome per boss trophy offered at an altar of power", 0.1f, true, ""),
            new Knob ("monster-power.biome-step", Stat.DungeonSight, "Extra monster power in the altar's own biome per boss trophy (added to the step)", 0f, true, ""),
            new Knob ("monster-power.max", Stat.DungeonSight, "Highest monster power multiplier (health and damage)", 5f, false, "x"),
            new Knob ("loot.white-jewel-weight", Stat.ItemRarityPct, "Base jewels: weight of a white jewel against a magic one in the rarity roll (gear: 0, never white)", 0.25f, true, ""),
            new Knob ("loot.first-unique-boost", Stat.ItemRarityPct, "Unique tables: chance multiplier until the table's first drop on the server", 3f, false, "x"),
            new Knob ("azurite.mountain-zone-min", Stat.DungeonSight, "Fewest azurite vein tries per 64 m zone of the Mountains (like obsidian)", 10f, false, null),
            new Knob ("azurite.mountain-zone-max", Stat.DungeonSight, "Most azurite vein tries per 64 m zone of the Mountains (like obsidian)", 15f, false, null),
            new Knob ("azurite.mountain-altitude", Stat.DungeonSight, "Lowest height above the sea for an azurite vein in the Mountains (like obsidian)", 100f, false, null),
            new Knob ("azurite.mountain-keep", Stat.DungeonSight, "Share of azurite vein spots kept in the Mountains (the rest thinned out, standing veins included)", 0.4f, false, null),
            new Knob ("azurite.other-zone-tries", Stat.DungeonSight, "Azurite vein tries per 64 m zone in the Black Forest, Swamp, Plains, Mistlands, Ashlands and Deep North (fraction = chance of one more)", 1f, false, null),
            new Knob ("azurite.respawn", Stat.DungeonSight, "Mined-out world azurite veins grow back (1 - on, 0 - off)", 0f, false, null),
            new Knob ("azurite.respawn-days", Stat.DungeonSight, "In-game days before a fully mined world azurite vein grows back in its place (always plain)", 5f, false, null),
            new Knob ("blight.spawn-min", Stat.DungeonSight, "Blight Mist: nearest a new mist appears from the player it is placed for (and from any bed), first week", 500f, false, "m"),
            new Knob ("blight.spawn-band", Stat.DungeonSight, "Blight Mist: how much further than the nearest a new mist may appear", 1000f, false, "m"),
            new Knob ("blight.spawn-step", Stat.DungeonSight, "Blight Mist: each week the mist appears this much further out", 150f, false, "m"),
            new Knob ("blight.spawn-gap", Stat.DungeonSight, "Blight Mist: a new mist never appears within this distance of the last few mists", 800f, false, "m"),
            new Knob ("blight.tick-share", Stat.DungeonSight, "Blight Mist: share of rolled Blight Leeches (ticks) that stay leeches; the rest become the mist's common herald (owner 27.10.2026, t1907: three times fewer ticks)", 0.3333f, true, null),
            new Knob ("blight.rain-share", Stat.DungeonSight, "Blight Mist blood rain: share of a player-built piece's health lost every second inside a mist", 0.25f, false, null),
            new Knob ("monolith-boss.rungard-health", Stat.DungeonSight, "Rungard, the Thousand-Faced Warden: health at his native level 77 before difficulty (vanilla Moder 7500)", 7500f, false, null),
            new Knob ("monolith-boss.rungard-damage", Stat.DungeonSight, "Rungard: damage of the stone golem's attacks multiplied by this", 1.2f, false, "x"),
            new Knob ("monolith-boss.morgrim-health", Stat.DungeonSight, "Morgrim, the Shattered Lord: health at his native level 97 before difficulty (vanilla Yagluth 10000)", 11000f, false, null),
            new Knob ("monolith-boss.morgrim-damage", Stat.DungeonSight, "Morgrim: damage of the stone golem's attacks multiplied by this", 1.6f, false, "x"),
            new Knob ("dome.rim-pass", Stat.DungeonSight, "Runic dome: a projectile from under the dome passes the shell only to a creature under the dome at most this far behind it (the rim band where the shell curves in)", 1.5f, false, "m"),
            new Knob ("monolith-boss.spike-bleed", Stat.DungeonSight, "Morgrim: bleeding build-up a landed stone spike adds, as a share of the struck player's maximum health", 0.6f, true, null),
            new Knob ("monolith-boss.altars-per-biome", Stat.DungeonSight, "Altars of the First Warden placed in each biome of a world (their level is the biome's)", 3f, false, null),
            new Knob ("monolith-boss.rungard-level", Stat.DungeonSight, "Rungard: fixed level on the biome ladder; 0 - the level of the altar he is summoned at (its biome); health, damage, summoning and servants follow it", 0f, false, null),
            new Knob ("monolith-boss.morgrim-level", Stat.DungeonSight, "Morgrim: fixed level on the biome ladder; 0 - the level of the altar he is summoned at (its biome); health, damage, summoning and servants follow it", 0f, false, null),
            new Knob ("monolith-boss.stone-seconds", Stat.DungeonSight, "Monolith bosses: seconds of the Stone Summoning phase (immune to all but pickaxes, calls servants)", 30f, false, "s"),
            new Knob ("monolith-boss.stone-every", Stat.DungeonSight, "Monolith bosses: seconds of fighting between two Stone Summoning phases", 45f, false, "s"),
            new Knob ("monolith-boss.stone-first", Stat.DungeonSight, "Monolith bosses: seconds of fighting before the first Stone Summoning", 25f, false, "s"),
            new Knob ("monolith-boss.call-every", Stat.DungeonSight, "Monolith bosses: seconds between ground slams that call servants during Stone Summoning, at native level", 2.5f, false, "s"),
            new Knob ("monolith-boss.call-count", Stat.DungeonSight, "Monolith bosses: servants called by one ground slam, at native level", 3f, false, null),
            new Knob ("monolith-boss.call-max", Stat.DungeonSight, "Monolith bosses: most servants alive at once, at native level", 24f, false, null),
            new Knob ("monolith-boss.dome-scale", Stat.DungeonSight, "Monolith bosses: arena dome radius as a multiple of the monolith dome", 2.5f, false, "x"),
            new Knob ("monster-power.altars-per-biome", Stat.DungeonSight, "Altars of power placed in each biome of a world", 3f, false, null),
            new Knob ("dungeon.size-normal", Stat.DungeonSight, "Dungeon room count multiplier at Normal difficulty (Easy gets half the increase, Hard the midpoint)", 1.3f, false, "x"),
            new Knob ("dungeon.size-merciless", Stat.DungeonSight, "Dungeon room count multiplier at Merciless difficulty", 1.6f, false, "x"),
            new Knob ("dungeon.clear.share", Stat.DungeonSight, "Share of a dungeon's creatures that must be dead for it to count as cleared", 0.9f, true, null),
            new Knob ("dungeon.reawaken-reach", Stat.DungeonSight, "Great Rune of Awakening used from the bag: the farthest a dungeon entrance may be (m)", 10f, false, "m"),
            new Knob ("durability.base", Stat.DurabilityPct, "Extra base durability of weapons, armour and shields (not tools)", 0.3f, true, null),
            new Knob ("heavygrip.stamina", Stat.HeavyGrip, "Extra attack stamina of a two-handed weapon held in one hand", 0.5f, true, null),
            new Knob ("anchor.y", Stat.ShipAnchor, "Anchor ring height relative to the top edge of the hull", -0.1f, false, "m"),
            new Knob ("anchor.z", Stat.ShipAnchor, "Where along the hull the anchor hangs (0 middle, 0.5 bow)", 0.32f, false, null),
            new Knob ("anchor.depth", Stat.ShipAnchor, "How deep a dropped anchor hangs when the sea floor is deeper", 5f, false, "m"),
            new Knob ("oil.share", Stat.OilPowerPct, "Element an oil adds, as a share of the weapon's base damage", 0.2f, true, null),
            new Knob ("reflect.speed", Stat.ParryReflectProjectile, "Speed of a reflected projectile as it leaves the parry", 25f, false, "m/s"),
            new Knob ("reflect.accel", Stat.ParryReflectProjectile, "How fast a reflected projectile speeds up", 60f, false, "m/s²"),
            new Knob ("reflect.max", Stat.ParryReflectProjectile, "Top speed of a reflected projectile", 80f, false, "m/s"),
            new Knob ("reflect.turn", Stat.ParryReflectProjectile, "How fast a reflected projectile turns toward its attacker", 540f, false, "°/s"),
            new Knob ("thorns.parry.share", Stat.ParryThorns, "Thorns dealt to the parried target", 2.5f, true, null),
            new Knob ("thorns.block.share", Stat.ShieldBlockThorns, "Thorns dealt on a shield block", 1.5f, true, null),
            new Knob ("thorns.riposte.share", Stat.ParryDoubleThorns, "Thorns dealt on a perfect parry", 2.5f, true, null),
            new Knob ("thorns.burst.radius", Stat.ThornsBurstPct, "Thorn burst radius", 4f, false, "m"),
            new Knob ("air.radius", Stat.GlideHarvest, "Gathering radius from the air", 1.5f, false, "m"),
            new Knob ("bomb.every", Stat.BombDrop, "Time between bomb drops", 1.6f, false, "s"),
            new Knob ("throw.return.share", Stat.ThrownReturnOnImpact, "Damage of a returning throw", 0.3f, true, null),
            new Knob ("weakspot.damage", Stat.WeakSpotRatePct, "Pickaxe damage multiplier of a hit into a weak spot", 4f, false, null),
            new Knob ("weakspot.every", Stat.WeakSpotRatePct, "Pause after a weak spot appears before a pickaxe hit can light the next", 0.8f, false, "s"),
            new Knob ("weakspot.life", Stat.WeakSpotTimePct, "Time before a weak spot closes", 2.4f, false, "s"),
            new Knob ("weakspot.radius", Stat.WeakSpotSizePct, "Starting weak spot radius", 0.42f, false, "m"),
            new Knob ("weakspot.radius.min", Stat.WeakSpotSizePct, "Weak spot radius when it closes", 0.12f, false, "m"),
            new Knob ("weakspot.range", Stat.WeakSpotRatePct, "How far from the player a weak spot can appear", 4f, false, "m"),
            new Knob ("weakspot.max", Stat.WeakSpotCount, "Most weak spots on a deposit at once", 3f, false, null),
            new Knob ("chopseries.window", Stat.ChopSeriesWindowPct, "Chopping series timing window", 0.35f, false, "s"),
            new Knob ("chopseries.logchance", Stat.ChopSeriesLog, "Extra log chance per successful chopping series hit", 0.02f, true, null),
            new Knob ("chopseries.max", Stat.ChopSeriesSpeedPct, "Longest chopping series", 6f, false, null),
            new Knob ("repair.radius", Stat.MassRepair, "Mass repair radius", 8f, false, "m"),
            new Knob ("food.raw.share", Stat.RawFoodSafe, "Share of the cooked value in raw food", 0.6f, true, null),
            new Knob ("cells.forage", Stat.CellsForage, "Forage stack size", 125f, false, null),
            new Knob ("cells.arrows", Stat.CellsArrows, "Arrow stack size", 200f, false, null),
            new Knob ("trail.stride", Stat.TrailStride, "Movement, swim and ship speed", 0.08f, true, null),
            new Knob ("fists.might.per", Stat.UnarmedMightScale, "Strength per +1 unarmed damage", 5f, false, null),
            new Knob ("ailment.threshold", Stat.AilmentBuildPct, "Share of the target's health an ailment needs", 0.625f, true, null),
            new Knob ("impale.stack", Stat.AilmentDamagePct, "Physical damage a target takes per impale", 0.05f, true, null),
            new Knob ("impale.limit", Stat.Limit, "Impales one target can hold", 5f, false, null),
            new Knob ("impale.window", Stat.AilmentDurationPct, "How long impales hold without a new one", 8f, false, "s"),
            new Knob ("charge.bonus", Stat.ChargeHit, "Damage of a charging hit at full speed", 0.5f, true, null),
            new Knob ("charge.window", Stat.ChargeHit, "How soon after the sprint the hit still counts", 0.4f, false, "s"),
            new Knob ("ore.spent.share", Stat.OreSight, "Mined share after which a deposit is no longer marked", 0.75f, true, null),
            new Knob ("treasure.chance", Stat.TreasureMap, "Chance to mark the nearest unopened chest", 0.3f, true, null),
            new Knob ("taste.keep", Stat.TasteTest, "Chance an own mead is not used up", 0.2f, true, null),
            new Knob ("aged.potency", Stat.AgedMead, "Potency gained by a mead kept a day", 0.2f, true, null),
            new Knob ("quickhaul.range", Stat.QuickHaul, "Distance at which a hooked fish comes out", 5f, false, "m"),
            new Knob ("doublepick.chance", Stat.DoublePick, "Chance a hand pick gives twice", 0.15f, true, null),
            new Knob ("forage.glow.range", Stat.NightForager, "Glow range of pickables at night", 25f, false, "m"),
            new Knob ("trail.run.save", Stat.TrailRunner, "Run stamina saved on a trail", 0.25f, true, null),
            new Knob ("felling.window", Stat.CleanFelling, "How long after a chop a new stump counts as own", 8f, false, "s"),
            new Knob ("guided.push", Stat.GuidedFall, "Push of a guided falling trunk", 5f, false, null),
            new Knob ("seedscatter.share", Stat.SeedScatter, "Share of extra seeds that turn into a random tree seed", 0.5f, true, null),
            new Knob ("hiddenvein.chance", Stat.HiddenVein, "Chance a stone hit knocks out ore", 0.05f, true, null),
            new Knob ("smeltedlode.chance", Stat.SmeltedLode, "Chance ore drops as its bar", 0.05f, true, null),
            new Knob ("cascade.chance", Stat.Cascade, "Chance a shatter jumps to a nearby deposit", 0.05f, true, null),
            new Knob ("cascade.range", Stat.Cascade, "Range of a cascading shatter", 15f, false, "m"),
            new Knob ("hugin.range", Stat.HuginsFlight, "How far Hugin flies from the body", 30f, false, "m"),
            new Knob ("hugin.speed", Stat.HuginsFlight, "Hugin's flight speed", 8f, false, "m/s"),
            new Knob ("hugin.lift", Stat.HuginsFlight, "Height the body hovers at", 1.6f, false, "m"),
            new Knob ("hugin.camera", Stat.HuginsFlight, "Camera distance behind Hugin (0 - through his eyes)", 0f, false, "m"),
            new Knob ("hugin.size", Stat.HuginsFlight, "Size of Hugin in flight (1 - the game's Hugin)", 0.7f, false, null),
            new Knob ("hugin.mallet", Stat.HuginsFlight, "Size of the mallet in Hugin's wing (inside Hugin, who is scaled by hugin.size)", 0.43f, false, null),
            new Knob ("hugin.flap.from", Stat.HuginsFlight, "Start of the wing-beat loop in the fly-away clip", 0.3f, true, null),
            new Knob ("hugin.flap.to", Stat.HuginsFlight, "End of the wing-beat loop in the fly-away clip", 0.42f, true, null),
            new Knob ("hugin.flap.period", Stat.HuginsFlight, "Length of one wing-beat loop", 0.6f, false, "s"),
            new Knob ("craft.affix.chance", Stat.BalancedBlade, "Chance each craft mastery grants its item affix", 0.25f, true, null),
            new Knob ("balanced.damage", Stat.BalancedBlade, "Damage added to crafted Smith weapons", 0.1f, true, null),
            new Knob ("fitted.armour", Stat.PaddedFit, "Armour added to crafted Smith armour", 0.1f, true, null),
            new Knob ("balanced.save", Stat.BalancedBlade, "Swing stamina saved with an own weapon", 0.1f, true, null),
            new Knob ("padded.save", Stat.PaddedFit, "Weight saved on own armor", 0.25f, true, null),
            new Knob ("feed.range", Stat.ChestFeed, "Range a smelter pulls from chests", 6f, false, "m"),
            new Knob ("feed.every", Stat.ChestFeed, "Time between pulls from chests", 3f, false, "s"),
            new Knob ("salvage.share", Stat.SalvageReturnChance, "Share of materials returned by salvage", 0.2f, true, null),
            new Knob ("scarecrow.range", Stat.Scarecrow, "How close an own building must be to guard crops", 12f, false, "m"),
            new Knob ("pack.range", Stat.PackHunter, "How close a tamed wolf must be to bring hides", 30f, false, "m"),
            new Knob ("bait.range", Stat.Bait, "How far bait draws animals", 100f, false, "m"),
            new Knob ("bait.time", Stat.Bait, "How long bait lasts", 60f, false, "s"),
            new Knob ("bait.most", Stat.Bait, "Most animals one bait draws", 3f, false, null),
            new Knob ("herd.range", Stat.HerdCall, "Range of the herd call and of the herd's leash", 30f, false, "m"),
            new Knob ("stable.range", Stat.StableKeeper, "How close a building keeps tamed animals fed longer", 15f, false, "m"),
            new Knob ("meadow.range", Stat.WildflowerMeadow, "Range in which flowers speed up a hive", 10f, false, "m"),
            new Knob ("meadow.each", Stat.WildflowerMeadow, "Hive speed per flowering plant", 0.05f, true, null),
            new Knob ("meadow.cap", Stat.WildflowerMeadow, "Most hive speed from flowers", 0.5f, true, null),
            new Knob ("swarm.chance", Stat.SwarmSplit, "Daily chance a full hive yields a queen", 0.05f, true, null),
            new Knob ("guard.range", Stat.GuardBees, "Range at which bees sting enemies", 6f, false, "m"),
            new Knob ("guard.every", Stat.GuardBees, "Time between bee stings", 2f, false, "s"),
            new Knob ("guard.damage", Stat.GuardBees, "Pierce and poison damage of a sting", 4f, false, null),
            new Knob ("chain.step", Stat.HiveChain, "Longest step between hives in a chain", 6f, false, "m"),
            new Knob ("evening.from", Stat.NightWalker, "Share of the day from which evening counts as night", 0.62f, true, null),
            new Knob ("crumb.scale", Stat.Breadcrumbs, "Dungeon map scale on the minimap", 2.2f, false, "px/m"),
            new Knob ("crumb.floor", Stat.Breadcrumbs, "Height difference that still counts as the same floor", 3.5f, false, "m"),
            new Knob ("crumb.stairs", Stat.Breadcrumbs, "Door height difference in a room that makes it a stairway", 6f, false, "m"),
            new Knob ("crumb.wall", Stat.Breadcrumbs, "Wall line width on the dungeon map", 2f, false, "px"),
            new Knob ("crumb.icon", Stat.Breadcrumbs, "Exit and stairs icon size on the dungeon map", 22f, false, "px"),
            new Knob ("crumb.forget", Stat.Breadcrumbs, "Real time after leaving before a dungeon map is forgotten", 300f, false, "s"),
            new Knob ("sweep.days", Stat.SecondSweep, "In-game days until an emptied world chest refills", 3f, false, null),
            new Knob ("belt.x", Stat.BeltLantern, "Belt item offset from the hips: sideways", 0.22f, false, "m"),
            new Knob ("belt.y", Stat.BeltLantern, "Belt item offset from the hips: up", 0.27f, false, "m"),
            new Knob ("belt.z", Stat.BeltLantern, "Belt item offset from the hips: forward", 0.05f, false, "m"),
            new Knob ("belt.scale", Stat.BeltLantern, "Belt item size relative to held size", 0.5f, false, null),
            new Knob ("belt.light.forward", Stat.BeltLantern, "Belt lantern light offset from the lantern: forward, out of the body", 0.35f, false, "m"),
            new Knob ("belt.light.up", Stat.BeltLantern, "Belt lantern light offset from the lantern: up", 0.25f, false, "m"),
            new Knob ("snack.max", Stat.Snacking, "Most snacks at once", 3f, false, null),
            new Knob ("snack.share", Stat.Snacking, "Strength of a snack compared with eating it as food", 0.5f, true, null),
            new Knob ("whet.repair", Stat.Whetstones, "Durability a whetstone restores", 0.25f, true, null),
            new Knob ("cuttings.chance", Stat.Cuttings, "Chance a wild plant gives its seed", 0.06f, true, null),
            new Knob ("draft.slack", Stat.DraftAnimals, "How far a harnessed animal may stray from the shafts", 5f, false, "m"),
            new Knob ("draft.base", Stat.DraftAnimals, "Animal mass that pulls a cart like a person", 20f, false, null),
            new Knob ("respec.mastery", Stat.CraftFromChests, "Refund price of a mastery, in points' prices", 10f, false, "x"),
            new Knob ("returnpath.cost", Stat.ReturnPath, "Surtling cores a return to the dungeon exit costs", 3f, false, null),
            new Knob ("storm.wind", Stat.StormKeel, "Wind strength that counts as a storm", 0.7f, true, null),
            // Ballistas
            new Knob ("ballista.enabled", Stat.Limit, "Ballistas: the system is on (1) or off (0) - siege hammer, ballista piece and its cells", 1f, false, null),
            new Knob ("ballista.limit", Stat.Limit, "Ballistas: base simultaneous ballistas per character", 2f, false, null),
            new Knob ("ballista.inherit-damage", Stat.Limit, "Ballistas: base share of the builder's crossbow/projectile damage bonuses (increased and more) a ballista inherits", 0.5f, true, ""),
            new Knob ("ballista.inherit-firerate", Stat.Limit, "Ballistas: base share of the builder's crossbow fire-rate bonuses a ballista inherits", 0.5f, true, ""),
            new Knob ("ballista.inherit-reload", Stat.Limit, "Ballistas: base share of the builder's crossbow reload-speed bonuses a ballista inherits", 0.5f, true, ""),
            new Knob ("ballista.inherit-projectile", Stat.Limit, "Ballistas: base share of the builder's crossbow projectile mechanics (extra projectiles, pierce, chain, bounce, speed) a ballista inherits; the rest comes from ModifierTransferPct + Ballista + ProjectileBonuses", 0f, true, ""),
            new Knob ("ballista.damage", Stat.Limit, "Ballistas: damage of a shot as a share of crossbow + bolt damage, before bonuses", 1f, true, ""),
            new Knob ("ballista.magazine", Stat.Limit, "Ballistas: shots per reload", 3f, false, null),
            new Knob ("ballista.interval-share", Stat.Limit, "Ballistas: time between loaded shots as a share of the crossbow's base reload time", 0.35f, true, ""),
            new Knob ("ballista.reload-share", Stat.Limit, "Ballistas: reload time as a share of the crossbow's base reload time", 1.2f, true, ""),
            new Knob ("ballista.range", Stat.Limit, "Ballistas: base sight range", 40f, false, "m"),
            new Knob ("ballista.turn-rate", Stat.Limit, "Ballistas: base turn rate", 60f, false, "°/s"),
            new Knob ("ballista.health", Stat.Limit, "Ballistas: durability when the copied crossbow has none of its own (otherwise the crossbow's maximum durability)", 400f, false, null),
            // Tier-0 enchantments
            new Knob ("t0.first-blood", Stat.EnchantFirstBlood, "First Blood: damage multiplier of the first hit on an unhurt enemy", 2f, false, ""),
            new Knob ("t0.rhythm-step", Stat.EnchantRhythm, "Rhythm: increased attack speed per hit in a row", 0.03f, true, ""),
            new Knob ("t0.rhythm-max", Stat.EnchantRhythm, "Rhythm: most hits counted", 8f, false, ""),
            new Knob ("t0.rhythm-window", Stat.EnchantRhythm, "Rhythm: seconds between hits before it resets", 3f, false, ""),
            new Knob ("t0.cruel-seconds", Stat.EnchantCruelEye, "Cruel Eye: seconds added to ailments", 2f, false, ""),
            new Knob ("t0.anvil-share", Stat.EnchantAnvil, "Anvil: hits below this share of maximum health deal nothing", 0.05f, true, ""),
            new Knob ("t0.shade", Stat.EnchantShade, "Shade: seconds enemies lose you", 1f, false, ""),
            new Knob ("t0.last-breath", Stat.EnchantLastBreath, "Last Breath: cooldown", 300f, false, ""),
            new Knob ("t0.answer-heat", Stat.EnchantAnsweringHeat, "Answering Heat: the attacker's burn, as a share of the fire that hit you", 1f, true, ""),
            new Knob ("t0.grounding", Stat.EnchantGrounding, "Grounding: share of lightning stored for the next attack", 0.5f, true, ""),
            new Knob ("t0.antidote-share", Stat.EnchantAntidote, "Antidote: share of poison ticks that heals", 0.25f, true, ""),
            new Knob ("ballista.lifetime", Stat.Limit, "Ballistas: seconds a full ballista takes to run out of durability, before effect duration", 12f, false, "s"),
            new Knob ("ballista.wear-per-shot", Stat.Limit, "Ballistas: durability spent per shot as a share of its maximum (its fighting reserve; 0 = shots do not wear it)", 0.004f, true, ""),
            new Knob ("ballista.owner-range", Stat.Limit, "Ballistas: shoots only while its builder is within this distance", 64f, false, "m"),
            new Knob ("ballista.bolt-speed", Stat.Limit, "Ballistas: bolt speed multiplier over the bolt's own speed", 1.25f, false, "x"),
            new Knob ("ballista.mount-crossbow", Stat.Limit, "Ballistas: show the copy of the set-up crossbow on the frame (1) or not (0)", 1f, false, null),
            new Knob ("ballista.mount-up", Stat.Limit, "Ballistas: gap between the crossbow copy and the top of the frame", 0.02f, false, "m"),
            new Knob ("ballista.size", Stat.Limit, "Ballistas: size of the frame against the game's turret (the crossbow on it keeps its own size)", 0.333f, false, "x"),
            new Knob ("ballista.aim-cone", Stat.Limit, "Ballistas: shoots only when the target is within this angle of where the frame points", 12f, false, "°"),
            new Knob ("ballista.mount-length", Stat.Limit, "Ballistas: crossbow copy length on the frame", 1.3f, false, "m"),
            new Knob ("ballista.mount-forward", Stat.Limit, "Ballistas: crossbow copy offset forward from the middle of the frame", 0.1f, false, "m"),
            new Knob ("ballista.mount-scale", Stat.Limit, "Ballistas: crossbow copy size over its set length", 1f, false, "x"),
            new Knob ("ballista.mount-flip", Stat.Limit, "Ballistas: crossbow copy turned 180 degrees about its length (1) when it sits upside down", 0f, false, null),
            // Skill gems
            new Knob ("cuts.angle", Stat.Limit, "Crossing Cuts: the cone of each cut", 90f, false, "°"),
            new Knob ("cuts.range", Stat.Limit, "Crossing Cuts: reach of the cuts before area rows", 4f, false, "m"),
            new Knob ("cuts.gap", Stat.Limit, "Crossing Cuts: seconds between the first cut and the backhand", 0.2f, false, "s"),
            new Knob ("flurry.speed", Stat.Limit, "Flurry of Steel: attack speed multiplier of the slashes while held", 1.8f, false, "x"),
            new Knob ("flurry.move", Stat.Limit, "Flurry of Steel: movement speed multiplier while held", 0.5f, false, "x"),
            new Knob ("flurry.stages", Stat.Limit, "Flurry of Steel: stages at most (limit rows over the skill add)", 6f, false, ""),
            new Knob ("flurry.release-angle", Stat.Limit, "Flurry of Steel: the release cut's arc", 180f, false, "°"),
            new Knob ("flurry.release-range", Stat.Limit, "Flurry of Steel: the release cut's reach before area rows", 3.5f, false, "m"),
            new Knob ("flurry.decay", Stat.Limit, "Flurry of Steel: seconds after the last slash the stages fade", 2f, false, "s"),
            new Knob ("skillshot.drop", Stat.Limit, "Skill gem projectiles: how far they fall over their range (past it they keep falling to the ground)", 1f, false, "m"),
            new Knob ("skillshot.fall", Stat.Limit, "Skill gem projectiles: life as a multiple of the flight over their range", 3f, false, "×"),
            new Knob ("frostbolt.spread", Stat.Limit, "Frostbolt: angle between the bolts that extra projectile rows add", 8f, false, "°"),
            new Knob ("splinters.count", Stat.Limit, "Steel Splinters: splinters per thrust", 3, false, ""),
            new Knob ("splinters.speed", Stat.Limit, "Steel Splinters: flight speed", 35f, false, "m/s"),
            new Knob ("splinters.range", Stat.Limit, "Steel Splinters: flight range", 15f, false, "m"),
            new Knob ("splinters.fan", Stat.Limit, "Steel Splinters: half angle of the fan", 12f, false, "°"),
            new Knob ("splinters.impale-bonus", Stat.Limit, "Steel Splinters: more damage of a splinter that consumes an impale", 0.5f, true, null),
            new Knob ("fanknives.count", Stat.Limit, "Fan of Knives: knives per flick", 5, false, ""),
            new Knob ("fanknives.speed", Stat.Limit, "Fan of Knives: flight speed", 30f, false, "m/s"),
            new Knob ("fanknives.range", Stat.Limit, "Fan of Knives: flight range", 14f, false, "m"),
            new Knob ("fanknives.fan", Stat.Limit, "Fan of Knives: width of the fan", 40f, false, "°"),
            new Knob ("fanknives.pace", Stat.Limit, "Fan of Knives: pace of the flick's clip against the attack's speed (1.0 - a held fan about every 0.65 s at speed one; owner 10.12.2026, was 1.5)", 1f, false, "x"),
            new Knob ("bladedash.range", Stat.Limit, "Blade Dash: distance of the dash before range rows", 6f, false, "m"),
            new Knob ("bladedash.seconds", Stat.Limit, "Blade Dash: seconds the dash takes", 0.25f, false, "s"),
            new Knob ("viper.finisher-pace", Stat.Limit, "Viper Fang: pace of the third stab's clip", 0.85f, false, "x"),
            new Knob ("cleave.angle", Stat.Limit, "Cleave: the arc of the swing", 180f, false, "°"),
            new Knob ("cleave.reach", Stat.Limit, "Cleave: metres added to the weapon's reach", 0.5f, false, "m"),
            new Knob ("cleave.pace", Stat.Limit, "Cleave: pace of the swing's clip", 0.9f, false, "x"),
            new Knob ("haul.range", Stat.Limit, "Haul: reach of the hook before range rows", 10f, false, "m"),
            new Knob ("haul.speed", Stat.Limit, "Haul: flight speed of the hook", 40f, false, "m/s"),
            new Knob ("haul.stop", Stat.Limit, "Haul: how far in front of the player the enemy is dragged to", 1.5f, false, "m"),
            new Knob ("haul.pull-speed", Stat.Limit, "Haul: how fast the enemy slides", 14f, false, "m/s"),
            new Knob ("haul.hold", Stat.Limit, "Haul: seconds the drag lasts at most", 1.5f, false, "s"),
            new Knob ("haul.pace", Stat.Limit, "Haul: pace of the throw's clip", 1.2f, false, "x"),
            // The First Blood pool's own options
            new Knob ("swarm.sting-interval", Stat.FirstSwarm, "Lesser Blood Swarm: seconds between a mosquito's stings (the game's Deathsquito waits 10 s)", 2f, false, "s"),
            new Knob ("swarm.hop", Stat.FirstSwarm, "Lesser Blood Swarm: how far a mosquito darts back from its enemy between stings", 2f, false, "m"),
            new Knob ("swarm.cloud", Stat.FirstSwarm, "Lesser Blood Swarm: radius of the cloud the mosquitoes keep about their keeper", 1.6f, false, "m"),
            new Knob ("whirl.radius", Stat.Limit, "Rage Whirl: radius of the vortex without rage (at least a two-handed axe's reach and the enemy's body)", 3f, false, "m"),
            new Knob ("whirl.per-rage", Stat.Limit, "Rage Whirl: metres of radius per rage spent", 0.04f, false, "m"),
            new Knob ("whirl.seconds", Stat.Limit, "Rage Whirl: seconds the vortex lasts before duration rows", 2f, false, "s"),
            new Knob ("whirl.tick", Stat.Limit, "Rage Whirl: seconds between the vortex's strikes", 0.4f, false, "s"),
            new Knob ("whirl.damage-per-rage", Stat.Limit, "Rage Whirl: share of the weapon's damage each strike adds per rage spent", 0.04f, true, null),
            new Knob ("orbs.reach", Stat.Limit, "Frost Orbs: metres around the caster the orbs seek enemies in, before range rows", 5f, false, "m"),
            new Knob ("orbs.every", Stat.Limit, "Frost Orbs: seconds between two orbs sent at the nearest enemy", 0.6f, false, "s"),
            new Knob ("ravens.tm.perch", Stat.Limit, "Muninn's Mark: moment of the fly-in clip held as the sitting pose (1 - landed)", 0.98f, true, null),
            new Knob ("ravens.cloak.birds", Stat.Limit, "Feather Cloak: most ravens circling the bearer (one per hit the pool can take)", 4, false, null),
            new Knob ("ravens.cloak.scale", Stat.Limit, "Feather Cloak: size of the circling ravens (1 - the world's crow)", 0.715f, false, "x"),
            new Knob ("ravens.cloak.radius", Stat.Limit, "Feather Cloak: radius the ravens circle at", 0.85f, false, "m"),
            new Knob ("ravens.cloak.turn", Stat.Limit, "Feather Cloak: how fast the ravens circle", 220f, false, "°/s"),
            new Knob ("cyclone.look.every", Stat.Cyclone, "Cyclone look: seconds between two steel sweeps round the body", 0.07f, false, "s"),
            new Knob ("cyclone.look.span", Stat.Cyclone, "Cyclone look: degrees of the circle one sweep covers", 120f, false, "°"),
            new Knob ("cyclone.look.life", Stat.Cyclone, "Cyclone look: seconds one sweep stays", 0.2f, false, "s"),
            new Knob ("cyclone.look.reach", Stat.Cyclone, "Cyclone look: share of the spin's radius the sweeps are drawn at", 0.8f, true, null),
            new Knob ("haul.look.hook", Stat.Limit, "Haul look: size of the flying hook (1 - the game's grappling hook)", 2.5f, false, "x"),
            new Knob ("haul.look.rope", Stat.Limit, "Haul look: thickness of the rope", 0.1f, false, "m"),
            new Knob ("gale.wisps", Stat.Gale, "Gale: wisps of wind in one gust", 14, false, null),
            new Knob ("gale.wisp.trail", Stat.Gale, "Gale: seconds a wisp's tail stays behind it", 0.22f, false, "s"),
            new Knob ("gale.wisp.alpha", Stat.Gale, "Gale: opacity of a wisp (1 - solid white)", 0.75f, true, null),
            new Knob ("lance.wake.width", Stat.Limit, "Spirit Lance: width of the lance's glowing path against an echoing shaft's", 3f, false, "x"),
            new Knob ("lance.wake.hold", Stat.Limit, "Spirit Lance: seconds the lance's glowing path holds before it fades", 0.4f, false, "s"),
            new Knob ("rend.claw", Stat.Limit, "Flesh Rend: length of each claw mark torn across the body", 1.6f, false, "m"),
            new Knob ("rend.claw.life", Stat.Limit, "Flesh Rend: seconds the claw marks stay", 0.7f, false, "s"),
            new Knob ("ravens.rush.ember", Stat.Limit, "Ember Rush: seconds between two flame jets of one flame of the trail", 0.45f, false, "s"),
            new Knob ("ravens.rush.flare", Stat.Limit, "Ember Rush: seconds between two flares of the torch", 0.8f, false, "s"),
            // Mage's Flock: the nest over the small jewel, the pool it names, the flight and the flock's teeth
            new Knob ("raven.nest-radius", Stat.FlockNest, "Ravens' Nest: its circle against the small jewel radius (owner 07.12.2026: 15% smaller)", 0.85f, true, null),
            new Knob ("raven.nest-sockets", Stat.FlockNest, "Ravens' Nest: jewel sockets that can be allocated inside the nest (0 - no limit, owner 06.12.2026)", 0, false, null),
            new Knob ("raven.scale", Stat.FlockShots, "Ravens: size of the pool's ravens against the world's crow", 0.8f, true, null),
            new Knob ("raven.volume", Stat.FlockShots, "Ravens: loudness of the ravens' voices", 1.0f, true, null),
            new Knob ("raven.volume-others", Stat.FlockShots, "Ravens: loudness of another player's ravens against your own", 0.6f, true, null),
            new Knob ("raven.pool-base", Stat.FlockShots, "Ravens: ravens granted by the class and by the first equipped raven skill; also used for Feather Cloak cost", 4, false, null),
            new Knob ("raven.per-limit", Stat.FlockShots, "Ravens: ravens the pool gains for every 1 skill limit a raven reads (owner 07.12.2026: 2)", 2, false, null),
            new Knob ("raven.speed", Stat.FlockShots, "Ravens: fly speed of a raven before increases (it sets how fast a spent raven comes back)", 22f, false, "m/s"),
            new Knob ("raven.sortie.skill", Stat.FlockShots, "Ravens: minimum outward flight of Feather Cloak ravens (back in twice this distance over its fly speed)", 176f, false, "m"),
            new Knob ("raven.flock-per", Stat.FlockShots, "Ravens: increased damage of raven blows for every raven circling above you", 0.03f, true, null),
            new Knob ("raven.flock-cap", Stat.FlockShots, "Ravens: the most increased damage the circling ravens give", 0.30f, true, null),
            new Knob ("raven.return-share", Stat.FlockShots, "Ravens: share of its blow a raven deals to the enemies it passes flying home", 0.5f, true, null),
            new Knob ("raven.pierce", Stat.FlockShots, "Ravens: enemies a raven flies on through (practically all)", 99, false, null),
            new Knob ("raven.homing", Stat.FlockShots, "Ravens: how fast a raven turns toward the nearest enemy ahead", 240f, false, "deg/s"),
            new Knob ("raven.homing-range", Stat.FlockShots, "Ravens: how far ahead a raven finds an enemy to turn to", 12f, false, "m"),
            new Knob ("raven.peck-max", Stat.FlockShots, "Pecked: the most charges on one enemy", 10, false, null),
            new Knob ("raven.peck-seconds", Stat.FlockShots, "Pecked: seconds the charges last after the last raven blow", 4f, false, "s"),
            new Knob ("raven.peck-crit", Stat.FlockShots, "Pecked: critical strike chance of raven blows on the enemy for every charge", 0.03f, true, null),
            new Knob ("raven.form-speed", Stat.FlockForm, "Flock Form: flight speed as a share of the run speed, before raven fly speed", 1.5f, true, null),
            new Knob ("raven.form-height-jumps", Stat.FlockForm, "Flock Form: highest flight above the ground, in jump heights", 2f, false, "x"),
            new Knob ("raven.form-floor", Stat.FlockForm, "Flock Form: lowest flight above the ground (crouch or a dive stop here)", 0.12f, false, "m"),
            new Knob ("raven.form-sprint-cost", Stat.FlockForm, "Flock Form: share of the bearer's sprint stamina drain while flying", 0.5f, true, null),
            new Knob ("raven.form-eitr", Stat.FlockForm, "Flock Form: eitr paid each second in the form", 6f, false, "/s"),
            new Knob ("raven.form-hold", Stat.FlockForm, "Flock Form: seconds jump is held before the body turns into the flock", 0.25f, false, "s"),
            new Knob ("raven.form-pass", Stat.FlockFormGreater, "Greater Flock Form: share of the weapon's damage dealt to an enemy the flock passes", 0.25f, true, null),
            new Knob ("raven.form-pass-every", Stat.FlockFormGreater, "Greater Flock Form: seconds before the flock tears the same enemy again", 0.5f, false, "s"),
            new Knob ("raven.form-pass-radius", Stat.FlockFormGreater, "Greater Flock Form: how close an enemy must be to be torn", 1.5f, false, "m"),
            // Raven's Veil: rune shield regen / shared retention per rune shield gained and lost
            new Knob ("veil.hit", Stat.RavensVeil, "Raven's Veil: gained per hit (once per swing or shot), for every 1 flat rune shield (owner 07.12.2026)", 0.75f, false, null),
            new Knob ("veil.struck", Stat.RavensVeil, "Raven's Veil: gained when hit, for every 1 flat rune shield", 2f, false, null),
            new Knob ("veil.defence-gap", Stat.RavensVeil, "Base shared cooldown for Veil gained when struck, blocking or parrying, before cooldown recovery", 1f, false, "s"),
            new Knob ("veil.block", Stat.RavensVeil, "Raven's Veil: gained on block, for every 1 flat rune shield (owner 07.12.2026)", 1.5f, false, null),
            new Knob ("veil.parry", Stat.RavensVeil, "Raven's Veil: gained on parry (in place of the block's), for every 1 flat rune shield (owner 07.12.2026)", 4f, false, null),
            new Knob ("veil.kill", Stat.RavensVeil, "Raven's Veil: gained on kill, for every 1 flat rune shield (owner 07.12.2026)", 1.5f, false, null),
            new Knob ("veil.second", Stat.RavensVeil, "Raven's Veil: gained per second, for every 1 flat rune shield (owner 07.12.2026)", 0.3f, false, null),
            new Knob ("veil.regen-flat", Stat.RavensVeil, "Raven's Veil: share of the flat rune shield recharge gained per second", 0.5f, true, null),
            new Knob ("veil.decay", Stat.RavensVeil, "Raven's Veil: share of the veil above the threshold lost per second", 0.4f, true, null),
            new Knob ("veil.retention-soft", Stat.RavensVeil, "Raven's Veil: how much each 100% retention slows the decay (decay / (1 + this x retention))", 0.5f, false, null),
            new Knob ("veil.retention-share", Stat.VeilFromIncrease, "Raven's Veil: share of increased rune shield that becomes retention (own20)", 1.0f, true, null),
            new Knob ("veil.threshold", Stat.RavensVeil, "Raven's Veil: threshold per 100% faster rune shield recharge, share of maximum health", 0.20f, true, null),
            new Knob ("raven.peck-splash", Stat.PeckSplash, "Pecked: radius around the plucked enemy that the plucking hit's damage reaches before area of effect (own22)", 3.5f, false, "m"),
            new Knob ("raven.peck-burst", Stat.FlockShots, "Pecked: critical strike multiplier the raven crit that takes full charges gains", 1.0f, true, null),
        };

        // The values held here, then each module's own list
        static readonly Knob[] every = known
            // The augments: one socket adds its spell with its own base damage
            .Concat (PassiveTree.Gems.GemCatalog.Knobs ())
            // Trials: the encounter bosses' ambushes, curses, parties and arenas
            .Concat (PassiveTree.Encounters.EncounterKnobs.All ())
            // The blight: blessings, pacts and lake springs
            .Concat (BlightPacts.Knobs)
            // Mimic chests
            .Concat (MimicChests.Knobs)
            // Strike rarity mods
            .Concat (RarityMods4.Strikes.Knobs)
            // Move rarity mods
            .Concat (RarityMods4.Moves.Knobs)
            // Fire rarity mods
            .Concat (RarityMods4.Fire.Knobs)
            // Pack and Presence rarity mods
            .Concat (RarityMods4.Packs.Knobs)
            // Fresh Water and Threshold rarity mods
            .Concat (RarityMods4.Fresh.Knobs)
            // Reflection rarity mods
            .Concat (Reflections.Knobs)
            // Essence effect and back rolls
            .Concat (PassiveTree.Loot.ElementalEssences.Knobs)
            // Diluted Essence chances
            .Concat (PassiveTree.Loot.BossEssences.TierKnobs)
            // Sigil growth stages
            .Concat (PassiveTree.Loot.SigilStages.Knobs)
            // Adrenaline rush and the attackers kept in memory
            .Concat (RecentAttackers.Knobs)
            // Spirit and swarm rarity mods
            .Concat (RarityMods4.Spirit.Knobs)
            .Concat (RarityMods4.Swarm.Knobs)
            .ToArray ();

        /// <summary>
        /// Built from every, so it must stay below both known and every. Static initializers run
        /// top to bottom, and if this line came first, every would still be null and ToDictionary
        /// would throw, failing the whole type's initialization. The same failure occurs if two
        /// entries in every share an Id, since ToDictionary rejects a repeated key. After startup,
        /// only AddLate adds to this dictionary, and nothing in this class ever removes from it.
        /// </summary>
        static readonly Dictionary<string, Knob> byId = every.ToDictionary (k => k.Id);
    }
}
