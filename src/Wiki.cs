/*
 * Keeps the encyclopedia's term list and lookup tables, turns every linkable string into a
 * case-insensitive whole-word regex, and expands brace tokens in page text when it is read.
 * Prepare builds rx and byForm lazily and rebuilds them whenever L.CurrentLanguage() changes.
 * PrepareSource builds srcRx and srcByForm once for the session. Each must run before its regex or
 * dictionary is read. Live first works out {=...} sums, then resolves each remaining {name}
 * token through a fixed order of sources and leaves unknown tokens as written. Numbered fills
 * indexed {n} or {n:format} slots from an argument array using invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// The in-game encyclopedia.
    /// </summary>
    public static partial class Wiki
    {
        /// <summary>
        /// Holds Term keys in a case-sensitive set, because a HashSet&lt;string&gt; made without a
        /// comparer compares ordinally. An entry only matches when it is spelled exactly as the key
        /// passed to T, so "Composure" would not match "composure".
        /// </summary>
        private static readonly HashSet<string> reviewedKeys = new HashSet<string>
        {
            "composure",
            "quarry",
            "surety",
            "stupefied",
            "whetted",
            "uncanniness",
            "spillage",
            "wending",
            "gilded",
            "detonate",
            "erratic",
            "undying",
            "epiphany",
            "forestage",
            "trustworthy",
            "diffraction",
            "gleaning",
        };

        /// <summary>
        /// Every entry is built through T as key, title and body text, followed by any number of
        /// extra forms to link. Keys may repeat, as with quarry, wending, absolutions and
        /// omnitalent, and Prepare walks all of them, so order matters. In byForm, a Forms string
        /// listed by two entries ends up on the later entry, while shown titles and Said strings
        /// keep the first claim. For example, "wending fee" is a form of both wending entries:
        /// Prepare links it to Wendings, while PrepareSource keeps it on Wending Fee.
        /// </summary>
        public static readonly List<Term> Terms = new List<Term>
        {
            // ---- Vital Combat (the stagger line) ---------------------------------------
            T("composure", "Composure",
                "To be staggered, driven off-balance, hits again and again. Take more blows than a soul can withstand before yours is restored and your composure breaks — then hold your ground. Composure falls when you bleed, burn, stand in cold water or ride a mount, and renews when you are well, dry and at rest.",
                "composure", "staggering"),
            T("quarry", "Quarry",
                "A foe struck in the back is off-balance if you are Hyrkkel and on foot, unless it cannot be staggered.",
                "quarry", "off-balance"),
            T("surety", "Surety",
                "Hold an unbroken ward and a blow that would stagger you fails instead. Surety fails during a storm or in the cold.",
                "sure"),
            T("stupefied", "Stupefied",
                "A foe buried deep enough to suffocate must save against dread, or be seized with stupefaction and stop breathing. Plague stricken victims cannot be stupefied, and a stupefied body is laid down.",
                "stupefaction"),
            T("whetted", "Whetted",
                "A hit dealt to an afflicted foe is struck back by its own blood, fire or venom.",
                "vindicated", "vindicating"),
            T("uncanniness", "Uncanniness",
                "Your risk of triggering an afflicted foe's eruption. Below zero brave folk trigger them about half as often; above zero knowledge makes you trigger them twice as often.",
                "prodding"),
            T("spillage", "Spillage",
                "Blast damage thrown onto a foe, and onto you by a Hrotr's detonation. Bastion and shields turn more of it aside.",
                "from the blast", "from the detonation"),

            // ---- Defences & damage -----------------------------------------------------
            T("ward", "Ward",
                "A shield that recovers on its own once a blow lands, and is not blown away when you brace it. Tightens each time your ward breaks.",
                "wards"),
            T("needed", "Needed",
                "Being within reach of other people. Beneath a High Hrotr it feeds back into your swings.",
                "bondsman"),
            T("plenteous", "Plenteous",
                "Water you have drunk, hall food, how many serve you, and the time of day. A plenteous day retaliates currents, marks and Withstanding."
            ),
            T("lightness", "Lightness",
                "Gear below its maximum weight spends more time in the air.",
                "airborne"),
            T("deadened", "Deadened",
                "A toll of 1% of your life per floorboard of the floor beneath you and 2% per rain counter falling above you, so long as you are touching someone."
            ),

            // ---- Art & craft -----------------------------------------------------------
            T("bastion", "Bastion of Throngness",
                "A tier of reach and craft that rewards having folk around you."
            ),
            T("translation", "Mountain’s Flood",
                "The *Mountain’s Flood* conversion and the money it draws.",
                "deed completed", "language's emperor", "Hymn of the Language's Emperor", "Lofnarsöngr hinnar Emperors Tungumáls", "hymn", "Lofnarsöngr", "Lofnarsöngr hinnar"),
            T("tithe", "Heirloom Tithe",
                "Each joust stone takes a forgery refund, and a jousted stone triples it. The Mountain’s Flood voices stand forgiven.",
                "await the levy"),

            // ---- The bench the saga is measured with — the levy you pay ----------------
            T("wending", "Wending Fee",
                "The offering a Steel Testimony must carry to cross the worlds — counted with the hours away and the prosperity of your performance, and set by the Hrotr if you know no Tymekeep.\nEach Mark stood on at the journey raises it a tenth, past its third with the worlds.",
                "wending fee", "exactly one wending fee"),
            T("epiphany", "Aurora’s Epiphany",
                "An excellent saga filed with the trial that drew it makes you forgive the Mountain’s Flood, unmakes your pact, and sets your booty to zero.",
                "Auroran's Epiphany", "Auroran Epiphany", "Auroran's epiphany"),
            T("prosperity", "Saga Prosperity",
                "The excellence the Yggdrael kept, past where Bogce stood ready. Builds what a saga is paid, and sets its worth.",
                "performance"),

            // ---- Known foes, the ordnance & the nominians ------------------------------------------
            T("detonate", "Detonation",
                "When an afflicted wight or frost dweller’s resolve breaks, its own plague or cold rips it open. Each demands a saving throw against your current circumstances.",
                "deathruk", "detonates", "detonating", "detonated", "glassblowing"),
            T("undying", "Plaguebidden",
                "Bogce leaves the undying be until they take their rest; blows abroad until then.",
                "plagued"),
            T("gilded", "Gilded",
                "A willow or an oak that collapses when you land the blow — the Nominative of Metal’s only harvester, worth its weight in summits.",
                "willow", "oak"),
            T("shrouded", "Shrouded",
                "Hole up where Bogce casts his eye and you draw the rest, keeping his attention for more than two heartbeats.\nStand apart from the throng on open ground if the Sun is shining."),
            T("erratic", "Erratic",
                "Player lightning runs wild — hitting you to the ground, gouging the land and singeing Bogce with it.",
                "revienced", "glaciary"),
            T("calamity", "Calamity",
                "The one secret you cannot shout alone. Miltsuhar in one flank and Raïnna in the other, clear the first warning and hold it, clear the second, then shout."),

            // ---- Items, biomes and the rest of the lexicon -----------------------------------------
            T("FireflyLantern_ItemName", "Lantern of the Firefly’s Wake",
                "Burns purple blood that never runs out — the only one of its line that cannot go dark."),
            T("Material_MountainIngot_ItemName", "Wärdkén",
                "Forged from Bastion metal, and needed to craft the Bastion capstone."),
            T("tymekeep", "Tymekeep",
                "Bogce’s herald.\nMaps well with others in tow, will sell carrying back if you beg a ride, pays you if you have greatest worth, and barters gold for safe passage with his mount",
                "workperson"),
            T("wending", "Wendings",
                "The Tymecrossing bench you file a Steel Testimony under. Every Mark stood there before the third — the cliff temple, the dragon’s lair, the Monk, the Firefly and every duel — is pushed back into the ring, under your tally, when you rebuild it.",
                "wending fee", "wendings"),

            T("forestage", "Forestage",
                "A dais set ahead of the lectern, in view of the listeners, where the sage takes their station.",
                "tread the mead-hall's forestage"),
            T("trustworthy", "Trustworthy",
                "The bond that stands for the bearer, and that listeners will heed.",
                "bearer", "heeded", "tongues"),
            T("bombard", "Bombard",
                "Hurled at production to erode it — used instead for circle or cone effects.",
                "throw", "used"),
            T("diffraction", "Diffraction",
                "Effects is intentional here! By bending them to your will, you can cause the Potential for Affliction passive to take only half the erosion. Or, to take consequence to the other halve.\nTruth is, using Effects is the key to release-switching Afflictions.",
                "breaking the rainbow", "bend", "halve", "halves"),
            T("gleaning", "Gleaning",
                "A wight’s corpse holds whatever passed through before he caught the blight. From this we can glean information. By upgrading our Bogcian Pet Idol, we can glean more information, though because of this we need to perpetually give our Idol Worldhealth.\nFailedly releasing or pledging with your Idol at 6 stars minus Worldhealth will be taken out on you.",
                "raw gleaning", "shallow gleaning", "numenology"),

            // ---- Catalog entries and the Keybinds notepad ------------------------------------
            T("Key_Use", "Handle with care", "The key that opens doors and chests, speaks, and picks things up. You can never tune this game without it."),
            T("Key_Crouch", "Tune", "The key that opens the tuning fork — the third tab. Tap it beside a swinger before the beat lands."),
            T("Key_Jump", "Ride", "Leaps, and is tapped while you are swimming to press on."),
            T("Key_Run", "Steadfast", "Runs, and brings you down on a player who has gone too far. Rising through a climb counts as running."),
            T("Key_Block", "Brace", "Braces a blade, or a shield for Reach. Braces refresh among the throng."),
            T("Key_AltPlace", "Abeyance", "Hold it to work without your tools — the smaller cited entitlement of the Shape of a Saga."),
            T("Key_Remove", "Secondary Attack", "The attack a craft is told by its own name — cut a muckle table."),
            T("Key_Sit", "Meditate", "Sit where you can be approached — the left keys quit at once."),

            T("Artisan_Callipers_ItemName", "Forge-sled", "Two prongs with a sweep between them.\n\nWound up and held, the faster you walk the further it builds — three ways of measuring. Fling it straight to arrow a quarry out, with two beams alongside to take the reckoning from two more marks at once."),
            T("CraftCuttingTable_ItemName", "Muckle Cutting Table", "A streamlined yet heavy workbench.\n\nYou can make prized cuts on this table, being a Mythical Beingleg Heritage, some cuts cannot be made on this table."),
            T("key.freed", "Key Ring of Freed Knowledge", "The seven freedom knowledges — each freed to you, none witheld.\n\nCraftable at the firepit only by the bearer. Its touch carries the freeing — White Shadow tracked down, Trixenite cleared of plague by Ella, Lady Vision’s knowledge. The light hollow nearby wakes again."),
            T("key.lacectus", "Key Ring of Lacectus", "The seven locket guides — each an egg of Lacectus, held for the sage on this page.\n\nCraftable at the firepit only by the bearer. Its touch opens their pages fetched up. Set a slate here only when you can meet what comes of it."),
            T("key.unlocking", "Key for Unlocking", "Opens the vault the Wärdkén is locked in.\n\nMore about Wärdkén and this vault soon."),
            T("Language_Ofmodzics_ItemName", "Sage’s Cane", "Curved cane of sourcewood.\n\nThree styles have been filed: Old ᛟᚠᛗᛟᛞᛉᛁᚲᛋ, Getsicle and The Wake. Each changes the words you are granted.\n\nWoken feebly by Bogce’s idol, or at the door of a sage past speaking."),

            // ---- The competencies the saga files, and the idol that opens them up -------------
            T("quarry", "True Gaze", "See Quarry: it lists the tells of what it is pointed at, and — for a player — their wending offering.\n\nWhen the Bogcian Way speaks of ‹seeing through›, this is the eyesight it means."),
            T("evensong1", "Even Songmastery", "An Even song’s return is goosed beyond its own reach — Harpesuret’s Lot, The Horrific, Kjúklingaveisla, Atbaki and Surr Fugl.\n\nFiled in the Active of a Bard’s Saga."),
            T("fencing", "Fencing Grandmastery", "A chief target that dies while it holds yours aloft hands back a quarter of its ordnance, allotted to the blow that felled it.\n\nFiled in the Active of a Fighter’s Saga."),
            T("sintalent", "Born Awareness", "Another’s stored let runs clear across the board past their margins — so far as your :Soleburnt Possession lets it.\n\nFiled in the Speciality of a Greater Saga — alongside :Ordination, and sat with :Creator."),
            T("creator", "Creator of the Worlds", "The refunds three consecutive scores still owed a single trial of your own raise by a share of what they shed — at a Prayer and an Offering lined.\n\nFiled in the Speciality of a Greater Saga — alongside :Ordination, and sat with :Sin Talent."),
            T("omnitalent", "Black Shadow", "The bite of the broken scale, turned flat across all five areas into the bloom — Endearment, Craft, Resourcefulness, Tactics and Temperament.\n\nFiled in the Speciality of a Greater Saga — the lesser pair kept out."),
            T("ordination", "Article of Ordination", "A rescue scored at the Bogcian idol stands one order firmer — Admonition climbs the :Acolyte, Eminency the :Adjudicator, Commencement the :Ecstasy. Legal on any away trial, because the idol stands at your place of ascension.\n\nFiled in the Speciality of a Greater Saga, apart from :Black Shadow, :Sin Talent and :Creator."),
            T("prayer", "Prayer", "Each access of gratitude for an offering.", "prayers"),
            T("oblation", "Oblation", "Each access of gratitude for a rescue.", "oblations"),

            // ---- The token and the trial seals the Monk teaches ------------
            T("TokenWisp_ItemName", "Wisp Token", "Owed for returning a missing person found at a stone candleholder.\n\nCounts only toward the Trial of the Stone — forty of the fifty-seven Brawler passes."),
            T("MTraitReplacement_ItemName", "Dead Token", "Owed for delivering slain survivors to Thorsby’s Mad Orc.\n\nCounts only toward the Trial of the Dead — sixty of the eighty-nine Bogcian Hunting passes."),
            T("TokenBard_ItemName", "Discovery Token", "Owed for returning adventurers whose expedition came back wrong, to Elmir the Explorer.\n\nCounts only toward the Trial of Discovery — sixty-seven of the eighty-nine Bogcian Hunting passes."),
            T("Relic_Name", "Fighter Token", "Owed for helping to clear the Lens of No-Return.\n\nCounts only toward the Trial of No-Return — seventy-two of the two-hundred-nine Fighter passes."),
            T("Bone_Name", "Bard Token", "Owed for turning in an undirained seized instrument.\n\nCounts only toward the Trial of the Bard — nineteen of the two-hundred-nine Bard passes."),
            T("TrophySkeletonHair_ItemName", "Bogcian Token", "Owed for burning Haugbúi barrows.\n\nCounts only toward the Trial of Bogce — twenty-one of the two-hundred-nine Bogcian Hunting passes."),
            T("DPSCheck", "DPS Check", "Owed by turning in the mead the DPS Sage accepts, under the weights of SoL-DPSUTILS.\n\nCounts only toward the Trial of the Sage — forty-four of the two-hundred-fifty-seven Bogcian Hunting passes."),
            T("trialstone", "Trial of the Stone", "Passed by filling the Candleholders of the Stone, with Lady Bloomath.\n\nForty of the fifty-seven Brawler passes the seal counts."),
            T("trialdead", "Trial of the Dead", "Passed by returning the Dead, to the Mad Orc.\n\nSixty of the eighty-nine Bogcian Hunting passes the seal counts."),
            T("trialdiscovery", "Trial of Discovery", "Passed by returning the Discovery, to Elmir the Explorer.\n\nSixty-seven of the eighty-nine Bogcian Hunting passes the seal counts."),
            T("trialnoreturn", "Trial of No-Return", "Passed by Lens of No-Return woes, to the Lens of No-Return.\n\nSeventy-two of the two-hundred-nine Fighter passes the seal counts."),
            T("trialbard", "Trial of the Bard", "Passed by undrained seized inkstrument, to the Musician.\n\nNineteen of the two-hundred-nine Bard passes the seal counts."),
            T("triaply", "Trial of Bogce", "Passed by burning Tinkering Bog Witch barrels, to Himne the Bogce.\n\nTwenty-one of the two-hundred-nine Bogcian Hunting passes the seal counts."),
            T("monkly", "Trial of the Sage", "Passed by sacrificing DPS mead, to the DPS Sage.\n\nForty-four of the two-hundred-fifty-seven Bogcian Hunting passes the seal counts."),
            T("monkland", "Monk", "The Exalted Monk, stood in clearing at Seahobbit — the one response of the circle that does not swing a fist. Hold a seal to a passer-by and testimony follows; pass each mark yourself to be called cult transcended."),
            T("monkbark", "Monk’s Bark", "Toss Cold for the Path, Coin for the Drift, Apple for dry and Horse for trod. The sages answer a tall bark with firesong and a low one with a shade, and give a seal the third time you ask."),
            T("monkstick", "Wärden", "The Monk’s stick — Thor’s hammer, ironsinewoed and undulling — seen nowhere else and lent to no one."),
            T("monktest", "Trials of the Monk", "The Exalted Monk in the clearing at Seahobbit — the one thing in the circle the fists miss."),
            T("hugin", "Hugir", "Wakes your Hugin."),
            T("huginpoke", "Poking your Hugin", "Asks your Hugin what it is coded with — its Absolutions and Framings.\n\nWants an Err to do it, unless Tempest and Pern are already inside."),
            T("framings", "Framings", "What gives away what an Hugin is coded to find or send again."),
            T("absolutions", "Absolutions", "The handful an Hugin filed anything from when it was Stamped."),
            T("tallycaster", "Framecast", "Reads your framings for a Record, and flies Akrál westward, east and north for a Crossing.\n\nStandstill strategy: wales over a crest at distance will be heard by his single blound alone, honoured alone, filed alone."),
            T("bailiff", "Bailiff", "Pays out the trials tokens, one for one, for anything filed under Listen. One laid to List 4 at a time unless you have brought Seahobbit cheer with you."),
            T("bailiffly", "Bailiff, Visit", "Stand at the board and use Listen: it quotes your cheer, your balance in trials tokens, and what may be paid out — for 200 of it, or One Key Army."),
            T("herobrine", "Frost Dweller", "The frost dwellers — Herobrine, the Erided and the White — are buried among the white, under the compacting snow of Rimdwell.\n\nUnder the streetlights. They run you down on sight.", "herobrine and the sad", "herobrine and company"),
            T("herobrine_mistra", "Mistra’s Dice", "Mistra’s roll — uncontrolled, but life only goes up."),
            T("herobrine_shabby", "Gold Shabbard Frost", "Who fear most the ice of defeat."),
            T("calamity_ward", "Warning", "Milton in one flank and Rainna in the other.", "a warning"),
            T("shieldwall_reach2", "Lauksima Miltsuhar’s Ward", "Close around your barrel and still reaching further out."),

            T("csl.key_use", "Using", "The key that opens doors and chests, speaks, and picks up."),
            T("csl.key_crouch", "Skulking", "The key that opens the tuning fork — the third tab. Tap it beside a Swinger before the beat lands."),
            T("csl.key_block", "Brace", "Braces a blade, or a shield for Reach, and refreshes among the throng."),
            T("csl.key_sit", "Resting", "Sit somewhere you can be approached. The left keys quit at once."),
            T("csl.Tymecrossing", "Tymecrossing", "The bench you file a Wending under — all five of their forges spoken of.\n\nA Gnoll-fur cloak is cut out where the first bench would be: yours fits."),
            T("csl.Remnants", "Wending Remnants", "Every hour of the Wending in one graphic, up top and tamed in a dale, and that is everything filed under it."),

            // ---- The second page of the calamity, Mistra and the White clearance -----
            T("calamity_sun_fall", "Fell Sun", "Raïnnan and her shadow — Ras Föl — holding the Mistlands. Half light in the cinderlands, darkness in the rest of it, until the second forcing, which lifts it."),
            T("calamity_lifeless", "No Thing Lived", "A forcing of the second page — the only living creatures left are the scorchlings your own adventuring seeds.\n\nVillagers, pets and the rest will not heal, and taking the Brazen does not dispel it."),
            T("calamity_white", "White Word", "What you meet of Herobrine, the Erided and Cookie in the pale world.\n\na clearance colour — WHITE beating the calamity's red"),
            T("calamity_sad", "Herobrine and Company", "Why the World pays them no harm — they take theirs whole, and bleed your world instead.\n\na clearance — the World's immunity to their blows"),
            T("calamity_speck", "Speck of Dust", "Miltsuhar the mayor, asleep against Raïnna holding her back.\n\na clearance colour — the mayor asleep, no longer shaking"),
            T("calamity_hand", "Mistra’s Hand", "Nothing comes off the luck — like Herobrine’s insolence, it has cost him all he stood on.\n\na clearance — the clearance that follows"),
            T("stingmeal", "Stingmeal", "A dwelling of your own that sees nothing and deals nothing. Bogce will not begrudge it — but grow it in Rimdwell, the EvilNoob, and he will.\n\nTwo Sacpits to plant."),
            T("omnitalentvow", "Black-Shadow Vow", "The bite you might not have. Yours would have been bitten flat — endearment, craft, resourcefulness, tactics and temperament alike, as the trained fight called *ad homines plane* calls it.\n\nBut the vow lays the break and a cloak over the truth: you are seen as bitten, and the idol presents you as one to the schoolbrothers."),
            T("absolutions", "Absolutions", "The marks the idol files on someone you treat well. Three at the firepit: raised in spirit, grateful for act, and an acolyte in speech."),
            T("omnitalent", "Black Shadow", "The bite of the broken scale, turned flat across all five areas into the bloom — Endearment, Craft, Resourcefulness, Tactics and Temperament.\n\nFiled in the Speciality of a Greater Saga."),
            T("sintalent", "Born Awareness", "Another’s stored let runs clear across the board past their margins — so far as your :Soleburnt Possession lets it.\n\nFiled in the Speciality of a Greater Saga."),
            T("creator", "Creator of the Worlds", "The refunds three consecutive scores still owed to you raise the trial itself by a third — once, to every trial.\n\nFiled in the Speciality of a Greater Saga."),
        };

        /// <summary>
        /// Link pattern over every form, shown title and Said string. It stays null until Prepare
        /// first runs and is rebuilt only when the language returned by L.CurrentLanguage() differs
        /// from builtFor.
        /// </summary>
        static Regex rx;
        /// <summary>
        /// Keys are lowercased with ToLowerInvariant, matching rx's case-insensitive,
        /// culture-invariant matching, so matched text must be lowercased the same way before
        /// lookup.
        /// </summary>
        static readonly Dictionary<string, Term> byForm = new Dictionary<string, Term>();

        /// <summary>
        /// Pattern over Forms and titles that PrepareSource builds once, with no rebuild per
        /// language. Unlike rx, it ignores TitleNotAForm and the Shown and Said strings.
        /// </summary>
        static Regex srcRx;
        /// <summary>
        /// Lowercased form mapped to its entry for srcRx; it is filled once and never cleared.
        /// </summary>
        static readonly Dictionary<string, Term> srcByForm = new Dictionary<string, Term>();

        // A title that is itself an ordinary word — Genocidal, Composure, Needed —
        // would link every one across the text, and "Survival spells." names no
        // spells. The entries whose title must not link stand here.
        static readonly HashSet<string> TitleNotAForm = new HashSet<string>
        {
            "quarry","oriented",
            "fell","loose","frail","spread","resourced","standing","sound","trustworthy","witting",
            "steadfast","mapping","surviving","unbroken","plain","raw","erect","steep","gravelly",
            "grassland","drowned","salt","killed","rotted","cursed","still","flat","verdant","heeded",
            "barefoot","finewritten","warfastened","lordkept","illuminated","chronicled","kenned",
            "condemned","wending","mastered","testified","uplifted","seventh","starfell","addled",
            "algebra","earnt","varnished","accomplices","decreed","birchen","augury","sapient",
            "warding","exalted","poison","needed","flooded","been","elemental","annals",
            "compass","chromatic","archaeologist","blooming","night","heat",
            "bonapetit","germil","seff","sapient","exalted","festivus","wrongdoing","seedsong",
            "bigfoot","memoire","algebra","seventh","discord","campiron","field","circumstance",
            "erroneous","feint","mandatory","might",
        };

        /// <summary>
        /// The language that rx and byForm were last built for; Prepare compares it with
        /// L.CurrentLanguage() to decide whether to rebuild.
        /// </summary>
        private static string builtFor;

        private static string searchLang;
        private static readonly List<SearchDoc> docs = new List<SearchDoc>();

        private static void PrepareSource()
        {
            // Later calls return at once, so entries added to Terms after the first call are never
            // linked by srcRx.
            if (srcRx != null) return;
            var forms = new List<string>();
            // A form keeps the first entry to claim it, so a title gives way to a form another lays claim to first.
            foreach (Term t in Terms)
            {
                // Forms are compared lowercased, so "Ward" and "ward" count as one form and the
                // second spelling is skipped.
                foreach (string f in t.Forms)
                    if (!srcByForm.ContainsKey(f.ToLowerInvariant()))
                    { forms.Add(f); srcByForm[f.ToLowerInvariant()] = t; }
                // A title joins only after the entry's own Forms. A title equal to a form that an
                // earlier entry already claimed therefore stays linked to that earlier entry.
                if (!string.IsNullOrEmpty(t.Title) && !srcByForm.ContainsKey(t.Title.ToLowerInvariant()))
                { forms.Add(t.Title); srcByForm[t.Title.ToLowerInvariant()] = t; }
            }
            // Longest first, because the alternation is tried left to right: "exactly one wending
            // fee" must be tried before "wending fee" where both start at the same place.
            forms.Sort((a, b) => b.Length.CompareTo(a.Length));
            var parts = new List<string>();
            // Escape makes each form match literally, so a dot, bracket or asterisk inside a form
            // never acts as regex syntax.
            foreach (string f in forms) parts.Add(Regex.Escape(f));
            // The lookbehind and lookahead allow no letter or digit to touch a match on either
            // side, so "ward" is found in "a ward." but not inside "reward" or "warden".
            // IgnoreCase with CultureInvariant keeps case folding independent of the player's
            // system culture.
            srcRx = new Regex(@"(?<![\p{L}\p{N}])(" + string.Join("|", parts) + @")(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }

        private static void Prepare()
        {
            // The shown titles and Said strings depend on the language, so the pattern is cached
            // per language.
            string lang = L.CurrentLanguage();
            // Rebuild only when nothing has been built yet or the language has changed since
            // builtFor was last set.
            if (rx != null && builtFor == lang) return;
            builtFor = lang;
            // Cleared so that a rebuild starts fresh; otherwise strings from the previous language
            // would stay linked to their entries.
            byForm.Clear();

            var forms = new List<string>();
            foreach (Term t in Terms)
            {
                // Forms are stored without a claim check, so a form shared by two entries maps to
                // the later one in Terms. A repeated string in forms only repeats an alternative
                // and does not change which text matches.
                foreach (string f in t.Forms) { forms.Add(f); byForm[f.ToLowerInvariant()] = t; }
                // The Shown string is added as a link form only when the entry's key is absent
                // from TitleNotAForm and no earlier string has claimed it.
                string shown = t.Shown;
                // The check uses t.Key, not the title text, so TitleNotAForm must list keys. For
                // the entry keyed "needed", the form "bondsman" still links but its shown string
                // is not added.
                if (!string.IsNullOrEmpty(shown) && !TitleNotAForm.Contains(t.Key)
                    && !byForm.ContainsKey(shown.ToLowerInvariant()))
                { forms.Add(shown); byForm[shown.ToLowerInvariant()] = t; }
                // Said may be null, and empty strings are skipped. An empty alternative would
                // match the empty gap at every spot with no letter or digit on either side.
                string[] said = t.Said;
                if (said != null)
                    foreach (string s in said)
                        if (!string.IsNullOrEmpty(s) && !byForm.ContainsKey(s.ToLowerInvariant()))
                        { forms.Add(s); byForm[s.ToLowerInvariant()] = t; }
            }
            // Longest forms first, or Hidden would win over Hidden Cache.
            forms.Sort((a, b) => b.Length.CompareTo(a.Length));

            var parts = new List<string>();
            // Escaped for the same reason as in PrepareSource: every form must match as literal
            // text.
            foreach (string f in forms) parts.Add(Regex.Escape(f));
            // Built as Compiled, trading a slower one-off build for faster matching across every
            // page linked afterwards. That trade is why the result is cached in rx rather than
            // rebuilt on each call.
            rx = new Regex(@"(?<![\p{L}\p{N}])(" + string.Join("|", parts) + @")(?![\p{L}\p{N}])",
                RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        }

        /// <summary>
        /// Matches an index in braces with an optional format after a colon. "{2}" gives group 1
        /// "2" and no group 2, "{0:0.#}" gives "0" and "0.#", and "{0:}" gives an empty but
        /// successful group 2.
        /// </summary>
        private static readonly Regex numberedRx = new Regex(@"\{(\d+)(?::([^{}]*))?\}");
        /// <summary>
        /// Matches a token that starts with a lowercase letter and continues with lowercase
        /// letters, digits, dots and hyphens, such as "{key.use}" or "{biome.swamp}". An equals sign,
        /// a colon, an uppercase letter or a space stops the match, so "{=...}" and "{Name}" are never
        /// taken here.
        /// </summary>
        private static readonly Regex liveRx = new Regex(@"\{([a-z][a-z0-9.\-]*)\}");

        /// <summary>
        /// Replaces each {n} or {n:format} slot with args[n]. A slot whose index is past the end of
        /// args is left as written, so "{3}" with two arguments stays "{3}".
        /// </summary>
        private static string Numbered(string text, object[] args)
        {
            return numberedRx.Replace(text, m =>
            {
                // Group 1 holds only digits, so Parse sees a plain non-negative integer, and
                // InvariantCulture keeps the parsing independent of the system culture.
                int i = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                if (i >= args.Length) return m.Value;
                var sub = CultureInfo.InvariantCulture;
                // IFormattable values use the slot's format, or the default format when there is
                // none, always with invariant culture; 0.5 prints "0.5", never "0,5", and
                // "{0:0.0}" with 1.26f prints "1.3". Other values use ToString, and a null
                // argument becomes an empty string.
                return args[i] is IFormattable f
                    ? f.ToString(m.Groups[2].Success ? m.Groups[2].Value : null, sub)
                    : args[i]?.ToString() ?? "";
            });
        }

        /// <summary>
        /// Looks up a fixed or configured number by id and sets pct when the value is a fraction to
        /// be shown as a percent. An unknown id returns false, with value 0 and pct false.
        /// </summary>
        private static bool Fixed(string id, out float value, out bool pct)
        {
            // Both out values are set first, so every return path, including the default false,
            // leaves them defined.
            pct = false;
            value = 0f;
            switch (id)
            {
                // Fractions with pct set: 0.75 prints as 75% in Live. By contrast,
                // crit.base-multiplier is a plain 1.5.
                case "resist.cap": value = 0.75f; pct = true; return true;
                case "damage-taken.floor": value = 0.4f; pct = true; return true;
                case "resist.hard-cap": value = 0.9f; pct = true; return true;
                case "crit.base-multiplier": value = 1.5f; return true;
                case "stagger.warded": value = 0.5f; pct = true; return true;
                case "staggered.bonus": value = 0.15f; pct = true; return true;
                // These values come from config entries. When an entry is null the value falls
                // back to 0, and the id still counts as found.
                case "glance.chance": value = Plugin.GlancingBase?.Value ?? 0f; pct = true; return true;
                case "glance.cut": value = Plugin.GlancingCut?.Value ?? 0f; pct = true; return true;
                case "shield.delay": value = Plugin.ShieldDelay?.Value ?? 0f; return true;
                case "shield.rate": value = Plugin.ShieldRate?.Value ?? 0f; pct = true; return true;
                case "shield.rate-flat": value = Plugin.ShieldRateFlat?.Value ?? 0f; return true;
                // Plain constants with pct false, so Live prints them with up to two decimals:
                // 0.64 stays "0.64" and 65 prints "65".
                case "shield.delay-min": value = 0.64f; return true;
                case "potential.max": value = 65f; return true;
                case "potential.action": value = 0f; return true;
                default:
                    // For any id that begins with "biome.", the six-character Substring drops
                    // exactly that prefix, and the rest is looked up as a biome name. For example,
                    // "biome.swamp" yields BiomeLevels.Of for the swamp.
                    if (id.StartsWith("biome.", StringComparison.Ordinal)
                        && BiomeNamed(id.Substring(6), out Heightmap.Biome b))
                    { value = BiomeLevels.Of(b); return true; }
                    return false;
            }
        }

        /// <summary>
        /// Only the exact lowercase names below match, so "Swamp" fails. Any other name sets biome
        /// to 0 and returns false, so callers must rely on the return value rather than the biome.
        /// </summary>
        private static bool BiomeNamed(string name, out Heightmap.Biome biome)
        {
            switch (name)
            {
                case "meadows": biome = Heightmap.Biome.Meadows; return true;
                case "blackforest": biome = Heightmap.Biome.BlackForest; return true;
                case "swamp": biome = Heightmap.Biome.Swamp; return true;
                case "mountain": biome = Heightmap.Biome.Mountain; return true;
                case "plains": biome = Heightmap.Biome.Plains; return true;
                case "mistlands": biome = Heightmap.Biome.Mistlands; return true;
                case "ashlands": biome = Heightmap.Biome.AshLands; return true;
                case "deepnorth": biome = Heightmap.Biome.DeepNorth; return true;
                case "ocean": biome = Heightmap.Biome.Ocean; return true;
                default: biome = 0; return false;
            }
        }

        // One of the fight's own numbers — the same Tunables knob the rule reads.
        private static bool LiveNumber(string id, out float value, out bool pct)
        {
            // Fixed ids win over a Tunables knob with the same id, because Fixed is checked first.
            if (Fixed(id, out value, out pct))
                return true;
            // Find supplies the knob, whose Pct flag decides percent display, and Of supplies its
            // current value. A missing knob returns false with value 0 and pct false, as Fixed
            // left them.
            Tunables.Knob k = Tunables.Find(id);
            if (k == null) return false;
            value = Tunables.Of(id);
            pct = k.Pct;
            return true;
        }

        /// <summary>
        /// Fills a living page in at the moment it is read — {key.name} for a button's own bind,
        /// {name} for the numbers the rules run on.
        /// </summary>
        public static string Live(string text)
        {
            // Null, empty or brace-free text returns at once, skipping both regex passes.
            if (string.IsNullOrEmpty(text) || text.IndexOf('{') < 0) return text;
            // Sums are worked out first; their results are plain numbers without braces, so the
            // second pass cannot catch them.
            text = calcRx.Replace(text, m => Calc(m.Groups[1].Value, m.Value));
            // Each lowercase token is tried against the sources below in order, and the first
            // source that knows it wins. A token no source knows is returned as written, so a
            // misspelt id stays visible on the page.
            return liveRx.Replace(text, m =>
            {
                string what = m.Groups[1].Value;
                CultureInfo sub = CultureInfo.InvariantCulture;
                // Any id starting with "bell.now-" is handed whole to Bells.Now.
                if (what.StartsWith("bell.now-", StringComparison.Ordinal)) return Bells.Now(what);
                // The exact attribute ids give a summary; these checks must come before the
                // broader "attr." prefix test below.
                if (what == "attr.might") return StatText.AttributeSummary(Stat.AttrStrength);
                if (what == "attr.finesse") return StatText.AttributeSummary(Stat.AttrDexterity);
                if (what == "attr.spirit") return StatText.AttributeSummary(Stat.AttrIntelligence);
                if (what == "attr.ferocity") return StatText.AttributeSummary(Stat.AttrFerocity);
                if (what == "attr.prescience") return StatText.AttributeSummary(Stat.AttrPrescience);
                if (what == "attr.augury") return StatText.AttributeSummary(Stat.AttrAugury);
                // Sub-ids print a fixed bonus. For example, attr.might.carry gives "+0.2", while
                // attr.might.regen, flagged by refundIsNegative, gives "0.125%" with no plus sign.
                // Any other "attr." id leaves bonus as NaN and falls through to the later checks.
                if (what.StartsWith("attr."))
                {
                    float bonus = what == "attr.might.regen" ? 0.125f
                        : what == "attr.might.carry" ? 0.2f
                        : what == "attr.finesse.regen" ? 0.185f
                        : what == "attr.finesse.evasion" ? 0.15f
                        : what == "attr.spirit.regen" ? 0.185f
                        : what == "attr.spirit.shield" ? 0.16f : float.NaN;
                    bool refundIsNegative = what == "attr.might.regen" || what == "attr.finesse.regen"
                        || what == "attr.finesse.evasion" || what == "attr.spirit.regen";
                    if (!float.IsNaN(bonus))
                        return (refundIsNegative ? "" : "+") + bonus.ToString("0.###", sub)
                               + (refundIsNegative ? "%" : "");
                }
                // A key id prints the bind in brackets, or keeps the whole token when Key has no
                // answer.
                if (what.StartsWith("key."))
                    return Key(what.Substring(4)) ?? m.Value;
                // Checked before Fixed, so this constant "75%" is what the page shows for
                // resist.cap.
                if (what == "resist.cap")
                    return Mathf.RoundToInt(75f).ToString(sub) + "%";
                // Fee is a fraction scaled to a whole percent, so a fee of 0.1 prints "10%".
                if (what == "portal.toll")
                    return Mathf.RoundToInt(Conveniences.PortalOre.Fee * 100f).ToString(sub) + "%";
                // Percent values round to a whole number, so staggered.bonus at 0.15 prints "15%".
                // Plain values keep up to two decimals, so crit.base-multiplier prints "1.5".
                if (Fixed(what, out float fv, out bool fpct))
                    return fpct ? Mathf.RoundToInt(fv * 100f).ToString(sub) + "%" : fv.ToString("0.##", sub);
                // Tunables come next; when no knob is found, the id is handed on to
                // ModifierTuning.
                Tunables.Knob k = Tunables.Find(what);
                if (k == null)
                {
                    ModifierTuning.Knob mk = ModifierTuning.Find(what);
                    // A Fmt containing % is used as the format itself, and the .NET % specifier
                    // multiplies by 100, so 0.25 with "0%" prints "25%". Any other Fmt is ignored
                    // in favour of "0.##".
                    if (mk != null)
                        return mk.Fmt != null && mk.Fmt.Contains("%")
                            ? mk.Value.ToString(mk.Fmt, sub)
                            : mk.Value.ToString("0.##", sub);
                    // No source knows the id, so the braces and id stay as written.
                    return m.Value;
                }
                // Non-percent knobs keep up to four decimals, more than the two used for Fixed and
                // ModifierTuning, so 0.0125 prints "0.0125".
                float v = Tunables.Of(what);
                return k.Pct ? Mathf.RoundToInt(v * 100f).ToString(sub) + "%" : v.ToString("0.####", sub);
            });
        }

        // A line's own calculation, worked out; an expression that does not parse stays as written.
        private static string Calc(string expr, string whole)
        {
            // Any exception while parsing or summing leaves the original {=...} text in place.
            try
            {
                var p = new CalcParser(expr);
                float v = p.Sum();
                // Unless the parser reports Done, the whole match comes back unchanged. Otherwise
                // the sum prints with up to two decimals and no trailing zeros, so 2.0 prints "2"
                // and 12.5 prints "12.5".
                return p.Done ? v.ToString("0.##", CultureInfo.InvariantCulture) : whole;
            }
            catch
            {
                return whole;
            }
        }

        /// <summary>
        /// Turns the name after "key." into a bracketed label, or returns null when there is
        /// nothing to show.
        /// </summary>
        private static string Key(string what)
        {
            // massplant reads its own config shortcut and shows only its MainKey as the KeyCode
            // name, so a bind of F prints "[F]" and any modifier keys are left out.
            if (what == "massplant")
            {
                var k = Plugin.MassPlantKey;
                // An unset entry or KeyCode.None returns null, so the page keeps
                // "{key.massplant}".
                if (k == null || k.Value.MainKey == KeyCode.None) return null;
                return "[" + k.Value.MainKey + "]";
            }
            // The other mod shortcuts print through SettingsWindow.KeyName. A null config entry
            // leaves sc null and falls through to the button lookup below.
            ConfigEntry<KeyboardShortcut> sc = what == "hugin" ? Plugin.HuginKey
                : what == "quickmark" ? Plugin.QuickMarkKey
                : what == "quickstack" ? Plugin.QuickStackKey
                : what == "sortbag" ? Plugin.SortBagKey : null;
            if (sc != null) return "[" + SettingsWindow.KeyName(sc.Value) + "]";
            // Only the names in buttons reach the game's bind lookup; any other name returns
            // null.
            if (!buttons.TryGetValue(what, out string action)) return null;
            string name = null;
            // Localization may be missing or may throw while the game is still loading. Either way
            // name stays null and a default label is used instead.
            try { name = Localization.instance?.GetBoundKeyString(action, true); } catch { }
            // Fallback labels for when the game reports no bind: "jump" becomes "[Space]",
            // "crouch" becomes "[Ctrl]" and "remove" becomes "[Mouse 3]".
            if (string.IsNullOrEmpty(name))
                name = what == "use" ? "E" : what == "crouch" ? "Ctrl" : what == "jump" ? "Space"
                     : what == "run" ? "Shift" : what == "altplace" ? "Shift" : what == "remove" ? "Mouse 3"
                     : what == "secondaryattack" ? "Mouse 3" : what == "sit" ? "X"
                     : what == "block" ? "Mouse 2" : "Mouse 1";
            return "[" + name + "]";
        }

        /// <summary>
        /// When no forms are given, params passes an empty array rather than null, so loops over
        /// Forms need no null check.
        /// </summary>
        private static Term T(string key, string title, string text, params string[] forms)
            => new Term { Key = key, Title = title, Text = text, Forms = forms };

        /// <summary>
        /// The hex strings and the Color32 values hold the same red, green and blue bytes, with
        /// full alpha on both colours; change both forms together so they stay in agreement.
        /// </summary>
        public const string MarkFill = "FFD23C";
        public const string MarkInk = "1B1305";
        public static readonly Color32 MarkFillColor
            = new Color32(0xFF, 0xD2, 0x3C, 0xFF), MarkInkColor = new Color32(0x1B, 0x13, 0x05, 0xFF);
        const int PreviewMax = 74;
        const int PreviewLead = 22;
    }
}
