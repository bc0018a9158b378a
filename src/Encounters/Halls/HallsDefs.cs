/*
 * Holds the static tables and lookups for the Halls of Oaths encounter. It maps land biomes to
 * hall themes, derives floor counts and tiers from a level through the Bands order and the tunable
 * ids, and gives the display names and goals of tiers, trials, rewards, bonuses and hazards. It
 * also holds each trial's own reward sources and the enemy rosters, elites and guardians by theme
 * or by floor. Bonus and hazard definitions live in arrays that are read by enum value, so their
 * order matters. Knobs declares the tunable ids with their defaults, and ids built at runtime must
 * spell one of them.
 */
using System;
using System.Globalization;
using UnityEngine;

namespace PassiveTree.Encounters.Halls
{
    /// Every number here is a <see cref="Tunables"/> knob.
    public static class HallsDefs
    {
        /// <summary>
        /// Every tunable in this class is read through here. Several ids are built by concatenation
        /// (for example "halls.tier" plus a digit, or "halls.unlock." plus a trial key), so a
        /// changed prefix or key must still match an id declared in Knobs.
        /// </summary>
        public static float K(string id) => Tunables.Of(id);

        // ---- biome band (floor i = land biome i) ----

        public static Theme ThemeOf(Heightmap.Biome b)
        {
            // Many-to-one mapping: Meadows and any biome value not named in a case fall to
            // Theme.Meadows.
            switch (b)
            {
                case Heightmap.Biome.BlackForest: return Theme.Forest;
                case Heightmap.Biome.Swamp: return Theme.Swamp;
                case Heightmap.Biome.Mountain: return Theme.Mountain;
                case Heightmap.Biome.Plains: return Theme.Plains;
                case Heightmap.Biome.Mistlands: return Theme.Mist;
                case Heightmap.Biome.AshLands: return Theme.Ash;
                case Heightmap.Biome.DeepNorth: return Theme.North;
                default: return Theme.Meadows;
            }
        }

        /// <summary>
        /// Lower-cases the enum name with the invariant culture, so Theme.Mist always gives "mist"
        /// whatever the system locale is.
        /// </summary>
        public static string ThemeKey(Theme t) => t.ToString().ToLowerInvariant();

        /// <summary>
        /// Inverse of ThemeOf for the themes named here. BiomeOf(ThemeOf(b)) gives back b for
        /// Meadows and the seven listed biomes, while any other biome comes back as Meadows.
        /// </summary>
        public static Heightmap.Biome BiomeOf(Theme t)
        {
            // Any theme without a case, Meadows included, maps to Heightmap.Biome.Meadows.
            switch (t)
            {
                case Theme.Forest: return Heightmap.Biome.BlackForest;
                case Theme.Swamp: return Heightmap.Biome.Swamp;
                case Theme.Mountain: return Heightmap.Biome.Mountain;
                case Theme.Plains: return Heightmap.Biome.Plains;
                case Theme.Mist: return Heightmap.Biome.Mistlands;
                case Theme.Ash: return Heightmap.Biome.AshLands;
                case Theme.North: return Heightmap.Biome.DeepNorth;
                default: return Heightmap.Biome.Meadows;
            }
        }

        /// <summary>
        /// Returns one plus the highest Bands index whose biome level the given level has reached.
        /// Bands with a level of zero or less are skipped, and the result is at least 1 even below
        /// the first band. Example with assumed biome levels BlackForest 10, Swamp 30 and Mountain
        /// 50: level 35 matches indices 0 and 1, so the result is 2. Because the loop keeps the
        /// last match, a reached later band wins even if an earlier band's level is higher.
        /// </summary>
        public static int FloorsOfLevel(int level) { int n = 1; for (int i = 0; i < Bands.Length; i++) { int l = BiomeLevels.Of(Bands[i]); if (l > 0 && level >= l) n = i + 1; } return n; }

        /// <summary>
        /// The tunable id uses TrialKey, so Embers reads "halls.unlock.gauntlet" (default 3) and
        /// Watch reads "halls.unlock.survive" (default 1). The value is rounded to an int and
        /// raised to at least 1, so a knob set to 0 or a negative number still means floor 1.
        /// </summary>
        public static int UnlockFloor(Trial t) => Mathf.Max(1, Mathf.RoundToInt(K("halls.unlock." + TrialKey(t))));
        /// <summary>
        /// A trial is offered on its unlock floor and on every floor after it. With the defaults,
        /// Seals (unlock 2) is false on floor 1 and true on floor 2 and beyond.
        /// </summary>
        public static bool Unlocked(Trial t, int floor) => floor >= UnlockFloor(t);

        /// <summary>
        /// Checks tier 4 first and counts down, so the highest threshold the level reaches wins.
        /// The comparison is against the float knob. With the defaults 19/77/130/181, level 100
        /// gives 2, level 181 gives 4, and level 18 gives 0. If the thresholds are set out of
        /// order, the highest-numbered tier that is satisfied is still the one returned.
        /// </summary>
        public static int TierOf(int level) { for (int t = 4; t >= 1; t--) if (level >= K("halls.tier" + t)) return t; return 0; }

        /// <summary>
        /// The knob is rounded and clamped to 1..10, so the default 6 gives 6, a setting of 0 gives
        /// 1 and a setting of 25 gives 10.
        /// </summary>
        public static int FloorRooms => Mathf.Clamp(Mathf.RoundToInt(K("halls.floor-rooms")), 1, 10);

        /// <summary>
        /// Total trial rooms along a run: floors for the tier times rooms per floor. For example, 3
        /// floors at the default 6 rooms gives 18.
        /// </summary>
        public static int PathLength(int tier) => Route.FloorsOf(tier) * FloorRooms;
        /// <summary>
        /// Tiers of 0 or less give an empty string. Anything above 4 is clamped and shows "IV", so
        /// the array's empty first entry is never picked.
        /// </summary>
        public static string TierRoman(int tier) => tier <= 0 ? "" : new[] { "", "I", "II", "III", "IV" }[Mathf.Clamp(tier, 1, 4)];
        /// <summary>
        /// Tiers 1 to 4 get their oath names. Tier 0, negative tiers and tiers above 4 all get the
        /// training path name.
        /// </summary>
        public static string TierName(int tier) => tier == 1 ? L.Id("enc.halls.tier1", "Oath of the Hearth")
            : tier == 2 ? L.Id("enc.halls.tier2", "Oath of Stone")
            : tier == 3 ? L.Id("enc.halls.tier3", "Oath of Mist")
            : tier == 4 ? L.Id("enc.halls.tier4", "Oath of Ash")
            : L.Id("enc.halls.tier0", "Training path");

        public static string Name => L.Id("enc.halls.name", "Halls of Oaths");

        /// <summary>The trial's find-name (recipes, drops, configs).</summary>
        public static string TrialKey(Trial t) => t == Trial.Embers ? "gauntlet" : t == Trial.Watch ? "survive" : t.ToString().ToLowerInvariant();
        /// <summary>
        /// Only Embers and Watch have a legacy key, and these are the two trials whose TrialKey
        /// differs from the lower-cased enum name. Every other trial returns null, so callers must
        /// check for null before using the result.
        /// </summary>
        public static string LegacyKey(Trial t) => t == Trial.Embers ? "embers" : t == Trial.Watch ? "watch" : null;

        /// <summary>Room scale class for the archetype sizing.</summary>
        public static SizeClass SizeOf(Trial t) => t == Trial.Embers ? SizeClass.Long
            : t == Trial.Altars || t == Trial.Boss || t == Trial.Blight || t == Trial.Monolith ? SizeClass.Large : SizeClass.Normal;

        /// <summary>
        /// Treasury, and any trial without its own branch, falls through to the treasury name. Its
        /// id "enc.halls.treasury" does not follow the "enc.halls.trial." pattern of the others.
        /// </summary>
        public static string TrialName(Trial t) => t == Trial.Watch ? L.Id("enc.halls.trial.watch", "Vigil by the Fire")
            : t == Trial.Seals ? L.Id("enc.halls.trial.seals", "Three Seals")
            : t == Trial.Embers ? L.Id("enc.halls.trial.embers", "Path of Embers")
            : t == Trial.Altars ? L.Id("enc.halls.trial.altars", "Hidden Altars")
            : t == Trial.Monolith ? L.Id("enc.halls.trial.monolith", "Rune Monolith")
            : t == Trial.Blight ? L.Id("enc.halls.trial.blight", "Blight Mist")
            : t == Trial.Bowls ? L.Id("enc.halls.trial.bowls", "Funeral Bowls")
            : t == Trial.Gatekeeper ? L.Id("enc.halls.trial.gatekeeper", "Gatekeeper")
            : t == Trial.Hearths ? L.Id("enc.halls.trial.hearths", "Cold Hearths")
            : t == Trial.Relic ? L.Id("enc.halls.trial.relic", "Return of the Relic")
            : t == Trial.Rift ? L.Id("enc.halls.trial.rift", "Rift under the Stone")
            : t == Trial.Hunt ? L.Id("enc.halls.trial.hunt", "Hall of the Hunt")
            : t == Trial.Boss ? L.Id("enc.halls.trial.boss", "The Last Oath")
            : L.Id("enc.halls.treasury", "Treasury");

        /// <summary>
        /// The Embers goal id uses "gauntlet", matching its TrialKey rather than its enum name.
        /// Treasury and any unlisted trial fall to the treasury goal.
        /// </summary>
        public static string TrialGoal(Trial t) => t == Trial.Watch ? L.Id("enc.halls.goal.watch", "Hold by the funeral fire, then finish the last of them")
            : t == Trial.Seals ? L.Id("enc.halls.goal.seals", "Kill each seal's guards, then break the seal")
            : t == Trial.Embers ? L.Id("enc.halls.goal.gauntlet", "Run the course to its end through fire, spikes and falling stone")
            : t == Trial.Altars ? L.Id("enc.halls.goal.altars", "Find and wake the hidden altars while the dead harass you")
            : t == Trial.Monolith ? L.Id("enc.halls.goal.monolith", "Stand by the rune monolith until it is charged")
            : t == Trial.Blight ? L.Id("enc.halls.goal.blight", "Break the mist's cores and cleanse the hall")
            : t == Trial.Bowls ? L.Id("enc.halls.goal.bowls", "Kill marked enemies beside the bowls to fill them with light")
            : t == Trial.Gatekeeper ? L.Id("enc.halls.goal.gatekeeper", "Defeat the gatekeeper and its escort")
            : t == Trial.Hearths ? L.Id("enc.halls.goal.hearths", "Light the three braziers and hold each one")
            : t == Trial.Relic ? L.Id("enc.halls.goal.relic", "Carry the relic from its niche to the pedestal")
            : t == Trial.Rift ? L.Id("enc.halls.goal.rift", "Break both seals, then clear their guard")
            : t == Trial.Hunt ? L.Id("enc.halls.goal.hunt", "Track down the three marked keepers")
            : t == Trial.Boss ? L.Id("enc.halls.goal.boss", "Defeat the guardian of the halls")
            : L.Id("enc.halls.goal.treasury", "Take what the oath has earned");

        /// Findable trials; the floor guardians and the treasury are outside this list.
        public static readonly Trial[] Trials = { Trial.Watch, Trial.Seals, Trial.Embers, Trial.Bowls, Trial.Gatekeeper, Trial.Hearths,
            Trial.Relic, Trial.Rift, Trial.Hunt, Trial.Altars, Trial.Monolith, Trial.Blight };
        /// <summary>
        /// Each findable trial and Boss have their own line. Treasury and any unlisted trial get
        /// the final treasury text.
        /// </summary>
        public static string RewardName(Trial t) => t == Trial.Watch ? L.Id("enc.halls.reward.gear", "Chest of equipment")
            : t == Trial.Seals ? L.Id("enc.halls.reward.currency", "Chest of runes")
            : t == Trial.Embers ? L.Id("enc.halls.reward.alloys", "Alloys and ore")
            : t == Trial.Bowls ? L.Id("enc.halls.reward.racks", "Racks of items")
            : t == Trial.Gatekeeper ? L.Id("enc.halls.reward.raregear", "Rarer equipment")
            : t == Trial.Hearths ? L.Id("enc.halls.reward.gold", "Gold and an extra chest")
            : t == Trial.Relic ? L.Id("enc.halls.reward.mixed", "Mixed store, many breakables")
            : t == Trial.Rift ? L.Id("enc.halls.reward.ore", "Ore veins and materials")
            : t == Trial.Hunt ? L.Id("enc.halls.reward.accessories", "Accessories")
            : t == Trial.Altars ? L.Id("enc.halls.reward.altars", "Two mixed chests")
            : t == Trial.Monolith ? L.Id("enc.halls.reward.monolith", "Runes and racks")
            : t == Trial.Blight ? L.Id("enc.halls.reward.blight", "Rarer equipment, mist-touched")
            : t == Trial.Boss ? L.Id("enc.halls.reward.boss", "The floor's boss: a chest, then the way down (the last one opens the treasury)")
            : L.Id("enc.halls.reward.final", "Final treasury");

        /// <summary>
        /// Every trial except Boss counts as a reward room, Treasury included.
        /// </summary>
        public static bool IsRewardRoom(Trial t) => t != Trial.Boss;

        /// <summary>
        /// Returns only the trial's own reward counts. Nothing else is added in this method.
        /// </summary>
        public static HallsDefs.Sources BaseSources(Trial t)
        {
            // The int and bool fields of Sources start at zero and false, so a trial without a
            // case returns all zeros and no coins.
            var s = new Sources { Breakables = 0 };
            switch (t)
            {
                case Trial.Watch: s.Chests = 1; break;
                case Trial.Seals: s.Chests = 1; break;
                // Embers is the only findable trial with a chest plus a single ore vein. Rift gets
                // two veins.
                case Trial.Embers: s.Chests = 1; s.Veins = 1; break;
                case Trial.Bowls: s.Racks = 3; break;
                case Trial.Gatekeeper: s.Chests = 1; break;
                // Hearths and Treasury are the only cases that set Coins.
                case Trial.Hearths: s.Chests = 2; s.Coins = true; break;
                // Relic has four breakables, the same count as Treasury. No other trial sets any.
                case Trial.Relic: s.Chests = 1; s.Breakables = 4; break;
                case Trial.Rift: s.Chests = 1; s.Veins = 2; break;
                case Trial.Hunt: s.Chests = 1; break;
                case Trial.Altars: s.Chests = 2; break;
                case Trial.Monolith: s.Chests = 1; s.Racks = 2; break;
                case Trial.Blight: s.Chests = 1; break;
                case Trial.Boss: s.Chests = 1; break;
                // The richest set: every source kind at once.
                case Trial.Treasury: s.Chests = 3; s.Racks = 3; s.Veins = 2; s.Breakables = 4; s.Coins = true; break;
            }
            // Each call builds a new Sources, so a caller can raise the counts without changing
            // what later calls return.
            return s;
        }

        /// <summary>
        /// Builds a promise bonus. Scope is always Chests and Promise is always true. Pay sets when
        /// it pays out (per room, per floor, at the end of the halls, or on death), and Max is set
        /// only here.
        /// </summary>
        static BonusDef P(Bonus id, PayAt pay, float per, int value, int max, bool chance, string key, string name, string text) => new BonusDef
        {
            Id = id, Scope = Source.Chests, Per = per, Value = value, Max = max, Chance = chance, Key = key, Name = name, Text = text,
            Promise = true, Pay = pay
        };
        /// <summary>
        /// Builds a plain bonus with a caller-chosen scope. Max, Promise and Pay are left at
        /// whatever BonusDef gives them by default.
        /// </summary>
        static BonusDef B(Bonus id, Source s, float per, int value, bool chance, string key, string name, string text) => new BonusDef
        { Id = id, Scope = s, Per = per, Value = value, Chance = chance, Key = key, Name = name, Text = text };

        /// <summary>
        /// Reads by the enum's numeric value. The entry at each position of Bonuses must therefore
        /// be the definition of that Bonus value, or this returns another bonus's data. A value
        /// past the array's end throws IndexOutOfRangeException.
        /// </summary>
        public static BonusDef Of(Bonus b) => Bonuses[(int)b];

        /// <summary>
        /// The name id is built from the definition's Key, for example
        /// "enc.halls.bonus.hunter-share", and the English Name is passed alongside it.
        /// </summary>
        public static string BonusName(Bonus b) { var d = Of(b); return L.Id("enc.halls.bonus." + d.Key, d.Name); }

        public static string ScopeName(Source s)
        {
            // Source.Lobby and any value not named in a case fall to "reward lobbies".
            switch (s)
            {
                case Source.Kills: return L.Id("enc.halls.scope.kills", "kills");
                case Source.Chests: return L.Id("enc.halls.scope.chests", "chests");
                case Source.Racks: return L.Id("enc.halls.scope.racks", "racks");
                case Source.Breakables: return L.Id("enc.halls.scope.breakables", "breakables");
                case Source.Veins: return L.Id("enc.halls.scope.veins", "ore veins");
                case Source.Gold: return L.Id("enc.halls.scope.gold", "gold");
                default: return L.Id("enc.halls.scope.lobby", "reward lobbies");
            }
        }

        /// <summary>
        /// Plain bonuses come first and promise bonuses after, in the same order as their Bonus
        /// enum values, because Of indexes this array directly. Texts use {0} and, for some
        /// entries, {1}. Entries with the chance flag have a fractional Per such as 0.05, which Pct
        /// turns into "5%". Entries without the flag use Per as an amount, such as 2 racks or 4
        /// breakables.
        /// </summary>
        public static readonly BonusDef[] Bonuses =
        {
            B(Bonus.HunterShare, Source.Kills, 0.15f, 1, false, "hunter-share", "Hunter's Share", "+{0} item quantity from kills"),
            B(Bonus.HunterEye, Source.Kills, 0.25f, 1, false, "hunter-eye", "Hunter's Eye", "+{0} item rarity from kills"),
            B(Bonus.FullCoffers, Source.Chests, 0.2f, 1, false, "full-coffers", "Full Coffers", "+{0} item quantity from chests"),
            B(Bonus.JarlLegacy, Source.Chests, 0.35f, 2, false, "jarl-legacy", "Legacy of Jarls", "+{0} item rarity from chests"),
            B(Bonus.OpenStores, Source.Chests, 1f, 2, false, "open-stores", "Open Storerooms", "+{0} chest in every reward room"),
            B(Bonus.AncestorLamps, Source.Racks, 2f, 2, false, "ancestor-lamps", "Lamps of the Ancestors", "+{0} item racks in every reward room"),
            B(Bonus.CarverGift, Source.Racks, 0.05f, 2, true, "carver-gift", "Carver's Gift", "{0} chance of an extra {1} on every rack"),
            B(Bonus.FallenArms, Source.Kills, 0.03f, 2, true, "fallen-arms", "Arms of the Fallen", "{0} chance of an extra piece of equipment per kill"),
            B(Bonus.ForgottenArmour, Source.Chests, 0.15f, 3, true, "forgotten-armour", "Forgotten Armour", "{0} chance of an extra piece of equipment per chest"),
            B(Bonus.SagaSign, Source.Kills, 0.002f, 3, true, "saga-sign", "Sign of the Saga", "{0} chance of an extra unique per kill"),
            B(Bonus.SagaLegacy, Source.Chests, 0.01f, 3, true, "saga-legacy", "Legacy of the Saga", "{0} chance of an extra unique per chest"),
            B(Bonus.BarrowGold, Source.Gold, 0.25f, 1, false, "barrow-gold", "Barrow Gold", "+{0} gold from every source of the run"),
            B(Bonus.FallenCoin, Source.Kills, 0.1f, 1, true, "fallen-coin", "Coin of the Fallen", "{0} chance of a small pouch of gold per kill"),
            B(Bonus.VaultVein, Source.Veins, 0.2f, 2, true, "vault-vein", "Vein under the Vault", "{0} chance of an extra ore vein in every reward room"),
            B(Bonus.DeepAlloy, Source.Veins, 0.1f, 2, true, "deep-alloy", "Deep Admixture", "{0} chance of extra uncommon ore from a mined-out vein"),
            B(Bonus.UntouchedStores, Source.Breakables, 4f, 1, false, "untouched-stores", "Untouched Supplies", "+{0} breakables in every room"),
            B(Bonus.HiddenStores, Source.Breakables, 0.25f, 1, false, "hidden-stores", "Hidden Stores", "+{0} item quantity from breakables"),
            B(Bonus.ForgottenWorth, Source.Breakables, 0.4f, 1, false, "forgotten-worth", "Forgotten Worth", "+{0} item rarity from breakables"),
            B(Bonus.SeekerShare, Source.Lobby, 0.1f, 2, true, "seeker-share", "Seeker's Share", "{0} chance of an extra item in every reward lobby"),
            B(Bonus.SeafarerTrail, Source.Chests, 0.02f, 2, true, "seafarer-trail", "Seafarer's Trail", "{0} chance of an extra treasure map per chest"),
            // promise powers
            P(Bonus.PromiseRoom, PayAt.Room, 1f, 1, 3, false, "promise-room", "Promise of the Hall", "{1} x{0} on every finished room"),
            P(Bonus.PromiseFloor, PayAt.Floor, 5f, 2, 3, false, "promise-floor", "Promise of the Floor", "{1} x{0} at the end of every floor"),
            P(Bonus.PromiseHalls, PayAt.Halls, 10f, 3, 2, false, "promise-halls", "Promise of the Halls", "{1} x{0} at the end of the halls"),
            P(Bonus.KeyPerRoom, PayAt.Room, 0.4f, 1, 2, true, "key-per-room", "Key of the Threshold", "{0} chance of a Bronze Vault Key on every finished room"),
            P(Bonus.EliteKeys, PayAt.Floor, 0.5f, 1, 2, false, "elite-keys", "Keys of the Champions", "+{0} chance of vault keys from elites and guardians"),
            P(Bonus.KeyBronzeUp, PayAt.Floor, 0.25f, 1, 2, true, "key-bronze-up", "Silvered Bronze", "{0} chance that a Bronze key found is Silver"),
            P(Bonus.KeySilverUp, PayAt.Floor, 0.15f, 2, 2, true, "key-silver-up", "Gilded Silver", "{0} chance that a Silver key found is Gold"),
            P(Bonus.KeySaver, PayAt.Floor, 0.2f, 2, 2, true, "key-saver", "Unworn Key", "{0} chance a key is not used up opening a vault chest"),
            P(Bonus.VaultMore, PayAt.Floor, 0.3f, 2, 2, false, "vault-more", "Heavy Coffers", "+{0} items in vault chests"),
            P(Bonus.VaultRarity, PayAt.Floor, 1f, 2, 1, false, "vault-rarity", "Chosen Coffer", "one vault chest of the floor a rarity step higher"),
            P(Bonus.VaultUnique, PayAt.Floor, 0.1f, 2, 2, true, "vault-unique", "Saga's Coffer", "+{0} unique chance in gold vault chests"),
            P(Bonus.ChestRune, PayAt.Room, 0.25f, 1, 2, true, "chest-rune", "Carver's Tithe", "{0} chance of an extra rune from each room chest"),
            P(Bonus.KillGear, PayAt.Room, 0.05f, 2, 2, true, "kill-gear", "Arms of the Fallen", "{0} chance of an extra piece of equipment per kill"),
            P(Bonus.VaultMap, PayAt.Floor, 0.15f, 1, 2, true, "vault-map", "Seafarer's Coffer", "{0} chance of an extra treasure map in each vault chest"),
            P(Bonus.FinalSocket, PayAt.Halls, 1f, 2, 1, false, "final-socket", "Runic Seal", "+1 socket on an item from the final chest"),
            P(Bonus.TreasuryUnique, PayAt.Halls, 1f, 3, 1, false, "treasury-unique", "Saga's Promise", "a unique in the treasury, certain"),
            P(Bonus.TreasuryOpenGate, PayAt.Halls, 1f, 1, 1, false, "treasury-opengate", "Promise of the Open Gate", "a Rune of the Open Gate in the treasury"),
            P(Bonus.LastFloorDouble, PayAt.Halls, 1f, 2, 1, false, "last-floor-double", "Last Floor's Due", "the floor promises pay double on the last floor"),
            P(Bonus.KeepOnDeath, PayAt.Death, 0.5f, 2, 1, true, "keep-on-death", "Oath beyond Death", "{0} chance to keep one promise when you die")
        };

        /// <summary>
        /// Builds a hazard definition. Floor is false for the first four hazards, which raise enemy
        /// stats by a fraction per step (Per 0.15 or 0.08, and 1 for the elite group). It is true
        /// for the placed floor effects, which all use Per 1 and Max 2.
        /// </summary>
        static HazardDef H(Hazard id, bool floor, int max, int risk, float per, string key, string name, string text) => new HazardDef
        { Id = id, Floor = floor, Max = max, Risk = risk, Per = per, Key = key, Name = name, Text = text };

        /// <summary>
        /// Same rule as the bonus lookup: Hazards must list its definitions in Hazard enum order,
        /// because the enum value is used directly as the array index.
        /// </summary>
        public static HazardDef Of(Hazard h) => Hazards[(int)h];

        /// <summary>
        /// The id is built from the hazard's Key, for example "enc.halls.hazard.stone-flesh".
        /// </summary>
        public static string HazardName(Hazard h) { var d = Of(h); return L.Id("enc.halls.hazard." + d.Key, d.Name); }

        /// <summary>
        /// Formats a fraction as a percent. When v*100 is within 0.01 of a whole number, it prints
        /// that whole number. Otherwise it prints one decimal with the invariant culture. Examples:
        /// 0.15 gives 15.000001, which prints "15%". 0.002 gives 0.2, which prints "0.2%". 0.333
        /// gives 33.3, which prints "33.3%". The invariant culture keeps a dot as the decimal mark
        /// on every locale.
        /// </summary>
        public static string Pct(float v) { float p = v * 100f; return (Mathf.Abs(p - Mathf.Round(p)) < 0.01f ? Mathf.Round(p).ToString("0") : p.ToString("0.#", CultureInfo.InvariantCulture)) + "%"; }

        /// <summary>
        /// Ordered by Hazard enum value, since Of(Hazard) indexes this array directly. The first
        /// four entries are the enemy stat hazards, and the rest are floor effects.
        /// </summary>
        public static readonly HazardDef[] Hazards = {
            H(Hazard.StoneFlesh, false, 10, 1, 0.15f, "stone-flesh", "Stone Flesh", "+{0} enemy health"),
            H(Hazard.GrimOath, false, 10, 2, 0.08f, "grim-oath", "Grim Oath", "+{0} enemy damage"),
            H(Hazard.SwiftShadows, false, 4, 1, 0.08f, "swift-shadows", "Swift Shadows", "+{0} enemy movement speed"),
            H(Hazard.BarrowGuard, false, 3, 2, 1f, "barrow-guard", "Barrow Guard", "+{0} elite group in every room"),
            H(Hazard.RotGround, true, 2, 2, 1f, "rot-ground", "Rotting Ground", "Poison pools rise at marked spots"),
            H(Hazard.StoneTeeth, true, 2, 1, 1f, "stone-teeth", "Teeth of Stone", "Pressure plates click, then spikes rise"),
            H(Hazard.SleepingEmbers, true, 2, 2, 1f, "sleeping-embers", "Sleeping Embers", "Rune mines burst after a short fuse"),
            H(Hazard.WinterBreath, true, 2, 3, 1f, "winter-breath", "Breath of Winter", "Blizzards sweep the hall: shelter by fire or stone"),
            H(Hazard.VaultWrath, true, 2, 2, 1f, "vault-wrath", "Wrath of the Vault", "Stones fall where the floor is marked"),
            H(Hazard.AshRemains, true, 2, 1, 1f, "ash-remains", "Ashen Remains", "Some marked bodies burst after a delay"),
            H(Hazard.StormRunes, true, 2, 3, 1f, "storm-runes", "Storm Runes", "Rune conductors strike marked ground in turn"),
            H(Hazard.ChasingFire, true, 2, 2, 1f, "chasing-fire", "Chasing Fire", "A slow fire wisp follows one of you")
        };

        // ---- enemies ----

        public static string[] Roster(Theme t)
        {
            // Themes share rosters in pairs: Meadows with Forest, and Mountain with North. Each
            // call returns a new array, so a caller may change it freely.
            switch (t)
            {
                case Theme.Meadows:
                case Theme.Forest:
                    return new[] { "Skeleton", "Skeleton_NoArcher", "Ghost", "Skeleton" };
                case Theme.Swamp:
                    return new[] { "Draugr", "Draugr_Ranged", "Skeleton_Poison", "Wraith" };
                case Theme.Mountain:
                case Theme.North:
                    return new[] { "Draugr", "Fenring_Cultist", "Wraith", "Ghost" };
                case Theme.Plains:
                    return new[] { "Draugr", "Draugr_Ranged", "Fenring_Cultist", "Wraith" };
                case Theme.Mist:
                    return new[] { "Fenring_Cultist", "Wraith", "Draugr_Ranged", "Ghost" };
                default:
                    // Ash, and any theme without a case, gets the Charred roster.
                    return new[] { "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher" };
            }
        }

        /// <summary>
        /// Chooses enemies by floor number instead of by theme.
        /// </summary>
        public static string[] RosterOfFloor(int floor)
        {
            // Floors 1 to 4 have their own lists. Floor 5 and above, and also 0 or negative
            // floors, get the Charred roster.
            switch (floor)
            {
                case 1: return new[] { "Skeleton", "Skeleton_NoArcher", "Ghost", "Draugr" };
                // This list has five entries while the others have four, so callers must use the
                // returned length.
                case 2: return new[] { "Draugr", "Draugr_Ranged", "Skeleton_Poison", "Wraith", "Ghost" };
                case 3: return new[] { "Draugr", "Draugr_Ranged", "Fenring_Cultist", "Wraith" };
                case 4: return new[] { "Fenring_Cultist", "Wraith", "Ghost", "Draugr_Ranged" };
                default: return new[] { "Charred_Melee", "Charred_Archer", "Charred_Mage", "Charred_Twitcher" };
            }
        }

        /// <summary>
        /// Only the Ash theme uses a Charred elite. Every other theme uses Draugr_Elite.
        /// </summary>
        public static string Elite(Theme t) => t == Theme.Ash ? "Charred_Melee" : "Draugr_Elite";

        /// <summary>
        /// The switch point at floor 5 matches the point where RosterOfFloor turns to the Charred
        /// roster. Floor 0 and negative floors count as below 5.
        /// </summary>
        public static string EliteOfFloor(int floor) => floor < 5 ? "Draugr_Elite" : "Charred_Melee";

        /// <summary>
        /// Meadows, Forest and Swamp share Bonemass, and Ash has its own Charred guardian.
        /// Mountain, Plains, Mist, North and any other theme use GoblinKing.
        /// </summary>
        public static string Guardian(Theme t) => t == Theme.Meadows || t == Theme.Forest || t == Theme.Swamp ? "Bonemass"
            : t == Theme.Ash ? "Charred_Melee_Dyrnwyn" : "GoblinKing";

        /// <summary>
        /// Gives the level a prefab belongs to by mapping it to a biome and asking BiomeLevels for
        /// that biome's level. The theme is used only when no case or prefix rule matches. A null
        /// prefab reaches the default branch and fails on StartsWith, so callers must pass a name.
        /// </summary>
        public static int NativeLevel(string prefab, Theme t)
        {
            switch (prefab)
            {
                case "Skeleton":
                case "Skeleton_NoArcher":
                case "Ghost":
                    // Skeleton kinds and Ghost count as Black Forest enemies, even when they
                    // appear in a Meadows-themed room.
                    return BiomeLevels.Of(Heightmap.Biome.BlackForest);
                case "Bonemass":
                case "Draugr":
                case "Wraith":
                case "Draugr_Ranged":
                case "Draugr_Elite":
                case "Skeleton_Poison":
                    // Bonemass and all Draugr kinds, Wraith and the poison skeleton share the
                    // Swamp level.
                    return BiomeLevels.Of(Heightmap.Biome.Swamp);
                case "Fenring_Cultist":
                    return BiomeLevels.Of(Heightmap.Biome.Mountain);
                case "GoblinKing":
                    return BiomeLevels.Of(Heightmap.Biome.Plains);
                // The numbered hall bosses follow the Bands order, from 1 (Black Forest) to 7
                // (Deep North).
                case "PoV_HallsBoss1": return BiomeLevels.Of(Heightmap.Biome.BlackForest);
                case "PoV_HallsBoss2": return BiomeLevels.Of(Heightmap.Biome.Swamp);
                case "PoV_HallsBoss3": return BiomeLevels.Of(Heightmap.Biome.Mountain);
                case "PoV_HallsBoss4": return BiomeLevels.Of(Heightmap.Biome.Plains);
                case "PoV_HallsBoss5": return BiomeLevels.Of(Heightmap.Biome.Mistlands);
                case "PoV_HallsBoss6": return BiomeLevels.Of(Heightmap.Biome.AshLands);
                case "PoV_HallsBoss7": return BiomeLevels.Of(Heightmap.Biome.DeepNorth);
                default:
                    // Any prefab starting with "Charred", including the Charred guardian and
                    // elite, takes the Ash Lands level. Any other unknown prefab takes the level
                    // of the room theme's biome.
                    return prefab.StartsWith("Charred") ? BiomeLevels.Of(Heightmap.Biome.AshLands) : BiomeLevels.Of(BiomeOf(t));
            }
        }

        // ---- knobs ----

        internal static readonly Tunables.Knob[] Knobs =
        {
            new Tunables.Knob("halls.per-biome", Stat.ItemQuantityPct, "Halls of Oaths: entrances per land biome type in a world", 2f, false, ""),
            new Tunables.Knob("halls.vegvisir", Stat.ItemQuantityPct, "Halls of Oaths: what marks a biome's boss (vegvisirs, boss stones) also marks the nearest entrance of that biome (1 on, 0 off)", 1f, false, ""),
            new Tunables.Knob("halls.first-forest-rank", Stat.ItemQuantityPct, "Halls of Oaths: the first Black Forest entrance replaces this dungeon in order of distance from the start (new worlds)", 3f, false, ""),
            new Tunables.Knob("halls.discover", Stat.ItemQuantityPct, "Halls of Oaths: discovery distance of the map mark", 300f, false, "m"),
            new Tunables.Knob("halls.tier1", Stat.ItemQuantityPct, "Halls of Oaths: entrance level of tier I (Oath of the Hearth)", 19f, false, ""),
            new Tunables.Knob("halls.tier2", Stat.ItemQuantityPct, "Halls of Oaths: entrance level of tier II (Oath of Stone)", 77f, false, ""),
            new Tunables.Knob("halls.tier3", Stat.ItemQuantityPct, "Halls of Oaths: entrance level of tier III (Oath of Mist)", 130f, false, ""),
            new Tunables.Knob("halls.tier4", Stat.ItemQuantityPct, "Halls of Oaths: entrance level of tier IV (Oath of Ash)", 181f, false, ""),
            new Tunables.Knob("halls.floor-rooms", Stat.ItemQuantityPct, "Halls of Oaths: trial rooms on the way through one floor (then its boss)", 6f, false, ""),
            new Tunables.Knob("halls.watch", Stat.ItemQuantityPct, "Halls of Oaths: Vigil by the Fire - seconds to hold", 75f, false, "s"),
            new Tunables.Knob("halls.watch-reach", Stat.ItemQuantityPct, "Halls of Oaths: Vigil by the Fire - the vigil's clock runs while a member stands this close to the fire", 6f, false, "m"),
            new Tunables.Knob("halls.breakable", Stat.ItemQuantityPct, "Halls of Oaths: chance of a PoV reward roll per breakable", 0.05f, true, ""),
            new Tunables.Knob("halls.points-gate", Stat.ItemQuantityPct, "Halls of Oaths: ascension budget = min(class points, oath points) (1 on, 0 off)", 1f, false, ""),
            new Tunables.Knob("halls.breakables-base", Stat.ItemQuantityPct, "Halls of Oaths: breakables in every trial room by default (plus the trial's own and the deals')", 5f, false, ""),
            new Tunables.Knob("halls.racks-base", Stat.ItemQuantityPct, "Halls of Oaths: item racks with the band's resources in every reward room by default (plus the trial's own and the deals')", 1f, false, ""),
            new Tunables.Knob("halls.atmosphere", Stat.ItemQuantityPct, "Halls of Oaths: per-floor atmosphere (environment, post-processing, particles, ambient loop) (1 on, 0 off)", 1f, false, ""),
            new Tunables.Knob("halls.cooldown-days", Stat.ItemQuantityPct, "Halls of Oaths: in-game days a gate's halls rest once a run of it begins its first trial room (0 - no rest)", 0f, false, "d"),
            new Tunables.Knob("halls.vault.rarity2", Stat.ItemQuantityPct, "Floor vault: rarity bonus of a silver chest", 0.3f, false, ""),
            new Tunables.Knob("halls.vault.rarity3", Stat.ItemQuantityPct, "Floor vault: rarity bonus of a gold chest", 0.7f, false, ""),
            new Tunables.Knob("halls.vault.unique3", Stat.ItemQuantityPct, "Floor vault: chance of a unique besides in a gold chest", 0.15f, false, ""),
            new Tunables.Knob("halls.vault.unique-theme", Stat.ItemQuantityPct, "Floor vault: chance a gold chest has the Uniques theme", 0.25f, false, ""),
            new Tunables.Knob("halls.boon.promise-room", Stat.ItemQuantityPct, "Promise of the Hall: currency stacks on every finished room", 1f, false, ""),
            new Tunables.Knob("halls.boon.promise-floor", Stat.ItemQuantityPct, "Promise of the Floor: currency stacks at the end of every floor", 5f, false, ""),
            new Tunables.Knob("halls.boon.promise-halls", Stat.ItemQuantityPct, "Promise of the Halls: currency stacks at the end of the halls", 10f, false, ""),
            new Tunables.Knob("halls.boon.key-per-room", Stat.ItemQuantityPct, "Key of the Threshold: chance of a Bronze key per finished room", 0.4f, false, ""),
            new Tunables.Knob("halls.boon.elite-keys", Stat.ItemQuantityPct, "Keys of the Champions: extra share of the key chances from elites", 0.5f, false, ""),
            new Tunables.Knob("halls.boon.key-bronze-up", Stat.ItemQuantityPct, "Silvered Bronze: chance a Bronze key found becomes Silver", 0.25f, false, ""),
            new Tunables.Knob("halls.boon.key-silver-up", Stat.ItemQuantityPct, "Gilded Silver: chance a Silver key found becomes Gold", 0.15f, false, ""),
            new Tunables.Knob("halls.boon.key-saver", Stat.ItemQuantityPct, "Unworn Key: chance a key is kept opening a vault chest", 0.2f, false, ""),
            new Tunables.Knob("halls.boon.vault-more", Stat.ItemQuantityPct, "Heavy Coffers: extra share of items in vault chests", 0.3f, false, ""),
            new Tunables.Knob("halls.boon.vault-unique", Stat.ItemQuantityPct, "Saga's Coffer: extra unique chance in gold vault chests", 0.1f, false, ""),
            new Tunables.Knob("halls.boon.chest-rune", Stat.ItemQuantityPct, "Carver's Tithe: chance of an extra rune per room chest", 0.25f, false, ""),
            new Tunables.Knob("halls.boon.kill-gear", Stat.ItemQuantityPct, "Arms of the Fallen: chance of an extra equipment piece per kill", 0.05f, false, ""),
            new Tunables.Knob("halls.boon.vault-map", Stat.ItemQuantityPct, "Seafarer's Coffer: chance of an extra treasure map per vault chest", 0.15f, false, ""),
            new Tunables.Knob("halls.boon.keep-on-death", Stat.ItemQuantityPct, "Oath beyond Death: chance to keep one promise on death", 0.5f, false, ""),
            new Tunables.Knob("halls.unlock.survive", Stat.ItemQuantityPct, "Halls trials: from which floor (biome) Vigil by the Fire is offered", 1f, false, ""),
            new Tunables.Knob("halls.unlock.gatekeeper", Stat.ItemQuantityPct, "Halls trials: from which floor the Gatekeeper is offered", 1f, false, ""),
            new Tunables.Knob("halls.unlock.hunt", Stat.ItemQuantityPct, "Halls trials: from which floor the Hunt is offered", 1f, false, ""),
            new Tunables.Knob("halls.unlock.seals", Stat.ItemQuantityPct, "Halls trials: from which floor the Seals are offered", 2f, false, ""),
            new Tunables.Knob("halls.unlock.hearths", Stat.ItemQuantityPct, "Halls trials: from which floor the Three Braziers are offered", 2f, false, ""),
            new Tunables.Knob("halls.unlock.bowls", Stat.ItemQuantityPct, "Halls trials: from which floor the Funeral Bowls are offered", 2f, false, ""),
            new Tunables.Knob("halls.unlock.gauntlet", Stat.ItemQuantityPct, "Halls trials: from which floor the Gauntlet is offered", 3f, false, ""),
            new Tunables.Knob("halls.unlock.relic", Stat.ItemQuantityPct, "Halls trials: from which floor the Relic is offered", 3f, false, ""),
            new Tunables.Knob("halls.unlock.altars", Stat.ItemQuantityPct, "Halls trials: from which floor the Hidden Altars are offered", 3f, false, ""),
            new Tunables.Knob("halls.unlock.rift", Stat.ItemQuantityPct, "Halls trials: from which floor the Rift is offered", 4f, false, ""),
            new Tunables.Knob("halls.unlock.monolith", Stat.ItemQuantityPct, "Halls trials: from which floor the Rune Monolith is offered", 4f, false, ""),
            new Tunables.Knob("halls.boss-scale", Stat.ItemQuantityPct, "Halls bosses: body size between the halls' downscale (0) and the vanilla boss size (1); read when the game starts (owner 04.11.2026: vanilla size - the arenas and boss rooms fit them, measured)", 1f, false, ""),
            new Tunables.Knob("halls.unlock.blight", Stat.ItemQuantityPct, "Halls trials: from which floor the Blight Mist is offered", 5f, false, ""),
            new Tunables.Knob("halls.biome-sets", Stat.ItemQuantityPct, "Halls of Oaths: use the biomes' own room sets (halls-*-<biome>) where they exist (1 on - the owner approved the Black Forest set 03.11.2026; 0 the old floor<k> sets)", 1f, false, ""),
            new Tunables.Knob("halls.suites", Stat.ItemQuantityPct, "Halls of Oaths: gauntlet, altars, relic, hunt and blight as multi-chamber suites (owner 03.11.2026: off - single rooms; 1 reads a layout's @chamber)", 0f, false, ""),
            new Tunables.Knob("halls.light-pass", Stat.ItemQuantityPct, "Halls of Oaths: the light pass - exposure floor at the Crypt's, fill over every fight area, every source capped (1 on, 0 the old light for comparison)", 1f, false, ""),
            new Tunables.Knob("halls.open-for", Stat.ItemQuantityPct, "Halls of Oaths: an unstarted run with nobody in it is closed after", 900f, false, "s")
        };

        /// <summary>
        /// Fixes the floor order used by FloorsOfLevel: index i is floor i+1. Meadows is not a
        /// band, so FloorsOfLevel returns at most 7 and at least 1.
        /// </summary>
        static readonly Heightmap.Biome[] Bands = { Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp, Heightmap.Biome.Mountain,
            Heightmap.Biome.Plains, Heightmap.Biome.Mistlands, Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth };

        /// <summary>
        /// Plain mutable holder for one room's reward counts. BaseSources fills it, and Coins marks
        /// trials that also give gold.
        /// </summary>
        public sealed class Sources { public int Chests, Racks, Veins, Breakables; public bool Coins; }
    }
}
