/*
 * Keeps one fixed table of class rows and answers three questions about each: can it be taken, why
 * not, and how far the character has got toward a legacy goal. Usable combines the legacy flag,
 * the Bypass set, the early-access gate (Allowed, Public, GateOf) and the path check (PathOf,
 * PathFits, HeldOnFormerPath); Locked walks the same checks to name the first one that fails. Game
 * events come in through OnKill, OnCraft, OnChest, OnRune and OnExplore, which pick the matching
 * rows and call Step. Counts are stored as strings in the local player's m_customData under
 * KeyPrefix plus the row key, and Count reads them back for Unlocked. Activate writes the chosen
 * key under ActiveKey and then refreshes stats, trinkets and the tree window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>
    /// Subclasses a character can take within a path, and the legacy classes that were
    /// earned by counting kills, crafts, runestones, chests and explored land.
    ///
    /// Counting is all client-side: each count lives on the character's own custom data.
    /// </summary>
    public static class Subclasses
    {
        /// <summary>
        /// Picks which event handler advances a row. Every kind but Explore goes up by one per
        /// matching event; Explore rows are set to a tally instead.
        /// </summary>
        public enum Kind
        {
            // killed a species, matched by prefab
            Prefab,

            // killed with one of these skills
            Skill,

            // crafted at a workbench
            Craft,

            // by a species of one faction
            Faction,

            // finished off by fire
            Fire,

            // read a runestone somewhere in the world
            Rune,

            // finished by something that was mostly spirit damage
            Spirit,

            // opened a container: underground or above it
            Chest,

            // walked open land you hadn't walked, counted in km²
            Explore
        }

        /// <summary>
        /// One class row. Its Key doubles as the custom-data count key, the localization id stem,
        /// the early-access gate name and the ClassTrees lookup key, so renaming a Key detaches all
        /// four.
        /// </summary>
        public class Def
        {
            public string Key;           // saved value
            public string Title;         // name in the list
            public string Sub;           // one line beneath it
            public string Icon;
            public string Prefab;        // species counted, Kind.Prefab only
            public string Goal;          // plainly what it asks
            public bool Underground;     // which kind of chest counts
            /// <summary>
            /// The threshold Count must reach. Rows with Need 0 read as unlocked from the start (a
            /// count of 0 is already at least 0), so Step and the event handlers skip them
            /// entirely.
            /// </summary>
            public int Need;
            public bool Released;
            public string Path;          // the path this one specializes in
            /// <summary>
            /// Read only by HeldOnFormerPath, which keeps this class usable on a listed path while
            /// it is the active one.
            /// </summary>
            public string[] Was;         // paths this one was held on before
            public bool Legacy;          // a class we no longer offer
            /// <summary>
            /// Rows that leave How unset count as Prefab kills. The current path rows avoid being
            /// stepped that way only because their Need of 0 leaves them unlocked.
            /// </summary>
            public Kind How = Kind.Prefab;
            /// <summary>
            /// Used only by Kind.Skill rows; OnKill skips a Skill row whose array is null.
            /// </summary>
            public Skills.SkillType[] Skills;
            public Character.Faction Faction;
            /// <summary>
            /// The three display strings go through L.Id with an id built from Key, such as
            /// "class.smith.name", and the row's own text passed along with it.
            /// </summary>
            public string Shown { get { return L.Id("class." + Key + ".name", Title); } }
            public string Said { get { return L.Id("class." + Key + ".sub", Sub); } }
            public string Asked { get { return L.Id("class." + Key + ".goal", Goal); } }
        }

        /// <summary>
        /// A params helper so rows can list skills inline. It returns the argument array itself.
        /// </summary>
        static Skills.SkillType[] Sk(params Skills.SkillType[] s) { return s; }

        /// <summary>
        /// One row for every class, the current path subclasses first and the legacy ones after.
        /// Which tree takes a class is read from its trees.json entry first (see PathOf).
        /// </summary>
        public static readonly List<Def> All = new List<Def>
        {
            new Def { Key = "asc-link-warden", Path = "warden", Title = "Fatebinder",
                Sub = "keeper of bonds", Icon = null,
                Need = 0,
                Goal = "Opens later", Released = true },
            new Def { Key = "jotun_heir", Path = "dreng", Title = "Jotun Heir",
                Sub = "heir of the giants' strength", Icon = "troll",
                Need = 0, Released = true,  Goal = "Opens later" },

            new Def { Key = "asc-marksman-draft", Path = "skitalets", Title = "Dusk Marksman",
                Sub = "who looses one arrow and never a second", Icon = "veidiman",
                Need = 0, Released = true, Goal = "Opens later" },

            new Def { Key = "asc-venom-keeper", Path = "trickster", Title = "Serpent Keeper",
                Sub = "who tends venom like a fire", Icon = "veidiman",
                Need = 0,
                Released = true, Goal = "Opens later" },
            new Def { Key = "asc-soulkeeper", Path = "warden", Was = new[] { "trickster" }, Title = "Soulkeeper",
                Sub = "who feeds the lanterns of the dead with his own rot", Icon = "veidiman",
                Need = 0,
                Released = false, Goal = "Opens later" },

            new Def { Key = "asc_raven", Path = "trickster", Title = "Raven's Shadow",
                Sub = "whose arrows and blows are ravens", Icon = "veidiman",
                Need = 0,
                Released = false, Goal = "Opens later" },

            new Def { Key = "asc-gladiator-concept", Path = "ratnik", Title = "Arena Spearman",
                Sub = "a rank of one", Icon = "dreng",
                Need = 0,
                Released = true, Goal = "Opens later" },

            new Def { Key = "asc-berserker", Path = "dreng", Title = "Berserker",
                Sub = "who lives on the edge of the blade", Icon = "dreng",
                Need = 0,
                Released = false, Goal = "Opens later" },

            new Def { Key = "asc-elementalist", Path = "koldun", Title = "Element Weaver",
                Sub = "who sings fire, frost and storm in turn", Icon = "seidman",
                Need = 0,
                Released = true, Goal = "Opens later" },

            new Def { Key = "asc-seeress", Path = "koldun", Title = "Seeress",
                Sub = "who weaves fire, frost and storm into her runes", Icon = "seidman",
                Need = 0,
                Released = false, Goal = "Opens later" },
            new Def { Key = "asc-gatesguard", Path = "warden", Title = "Gatesguard",
                Sub = "who opens the tree's gates and fights behind a rune shield", Icon = "seidman",
                Need = 0,
                Released = false, Goal = "Opens later" },

            new Def { Key = "asc-phantom", Path = "ratnik", Title = "Phantom",
                Sub = "whose blows are answered by fire and frost", Icon = "dreng",
                Need = 0,
                Released = false, Goal = "Opens later" },

            new Def { Key = "asc-storm-lord", Path = "koldun", Title = "Storm Lord",
                Sub = "who rides the rain and steers the thunder", Icon = "seidman",
                Need = 0,
                Released = false, Goal = "Opens later" },

            new Def { Key = "asc-mead-reaver", Path = "dreng", Title = "Mead Jarl",
                Sub = "who throws, shares and carries his mead", Icon = "dreng",
                Need = 0,
                Released = false, Goal = "Opens later" },

            new Def { Key = "asc-forge-master", Path = "warden", Title = "Steelskaldr",
                Sub = "whose steel fights at his side", Icon = null,
                Need = 0,
                Released = false, Goal = "Opens later" },

            new Def { Key = "asc-ballista-master", Path = "ratnik", Title = "Siege Master",
                Sub = "who raises the siege line and gives it orders", Icon = "dreng",
                Need = 0,
                Released = false, Goal = "Opens later" },
            // ------------------------------------------------------------------
            // legacy classes: earned by kills, by a prefab, by faction, or with a
            // kind of attack, and by crafting, runestones, chests and exploring
            // ------------------------------------------------------------------
            new Def { Key = "giant_slayer", Title = "Giant Slayer", Sub = "who breaks the bones of trolls", Icon = "troll",
                Prefab = "Troll", Need = 1, Goal = "Finish a troll with your own hands", Legacy = true},
            new Def { Key = "seidman", Legacy = true,
                Title = "Seidman", Sub = "who speaks with eitr", Icon = "seidman",
                Need = 300, How = Kind.Skill, Goal = "Kill enemies with a staff", Skills = Sk(Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic)},
            new Def { Key = "dreng", Legacy = true,
                Title = "Dreng", Sub = "who stands in the first rank", Icon = "dreng",
                Need = 300, How = Kind.Skill, Goal = "Kill enemies in melee", Skills = Sk(Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Knives, Skills.SkillType.Unarmed, Skills.SkillType.Pickaxes)},
            new Def { Key = "veidiman", Legacy = true,
                Title = "Veidiman", Sub = "who never misses", Icon = "veidiman",
                Need = 300, How = Kind.Skill, Goal = "Kill enemies with a bow", Skills = Sk(Skills.SkillType.Bows)},
            new Def { Key = "smith", Legacy = true, Title = "Artisan", Sub = "who knows hand and hammer", Icon = "smith",
                Need = 100, How = Kind.Craft, Goal = "Craft items at a bench" },
            new Def { Key = "navard", Legacy = true, Title = "Naverd", Sub = "keeper of the deep", Icon = "navard",
                Need = 300, How = Kind.Faction, Faction = Character.Faction.Undead, Goal = "Put the undead to rest" },
            new Def { Key = "surtvidir", Legacy = true, Title = "Surt-Vidir", Sub = "who carries the flame of Muspelheim", Icon = "surtvidir",
                Need = 300, How = Kind.Fire, Goal = "Finish enemies with fire" },
            new Def { Key = "runemaster", Legacy = true, Title = "Runereader", Sub = "reader of stones", Icon = "runemaster",
                Need = 50, How = Kind.Rune, Goal = "Read runestones out in the world" },
            new Def { Key = "graverobber", Legacy = true, Title = "Grave Robber", Sub = "who does not fear the dead", Icon = "graverobber",
                Need = 100, How = Kind.Chest, Underground = true, Goal = "Empty the chests of crypts and burial chambers" },
            new Def { Key = "treasure", Legacy = true, Title = "Treasure Hunter", Sub = "who reads old maps", Icon = "treasure",
                Need = 40,  How = Kind.Chest, Underground = false, Goal = "Find and open hoards out under the sky" },
            new Def { Key = "seidghost", Legacy = true, Title = "Ghost-caller", Sub = "who calls shades from the other side", Icon = "seidghost",
                Need = 300, How = Kind.Spirit, Goal = "Finish enemies with spirit damage" },
            new Def { Key = "tracker", Title = "Pathfinder", Sub = "who reads the tracks on the ground", Icon = "tracker",
                Need = 30,  How = Kind.Explore, Goal = "Walk open unexplored land, km²", Legacy = true }
        };

        /// <summary>The subclass system is working once at least one class is playable here.</summary>
        public static bool Working { get { return ClassTrees.AnyPlayable; } }

        /// <summary>The dev switch: every class fits whatever path is chosen.</summary>
        public static bool AnyPath;

        /// <summary>
        /// Version that shown was built for. It starts at -1 so that, together with the null check
        /// on shown, the first read of Shown builds the list.
        /// </summary>
        static int shownFor = -1;

        /// <summary>
        /// Whether a class can be taken: not legacy, and either bypassed or both allowed
        /// by its gate and fitting the chosen path.
        /// </summary>
        public static bool Usable(Def d)
        {
            // Legacy is tested first, so a legacy row is never usable, even when its key is in
            // Bypass. A bypassed key skips both the gate and the path check.
            return d != null && !d.Legacy && (Bypass.Contains(d.Key) || (Allowed(d) && PathFits(d)));
        }

        /// <summary>Class keys let through regardless of their gate and path.</summary>
        public static readonly HashSet<string> Bypass = new HashSet<string>();

        /// <summary>
        /// Every caller builds the gate id here, so Declare, Open, Why and Explain all agree. Only
        /// asc-link-warden is renamed, to "class.link_warden"; for example, "smith" becomes
        /// "class.smith".
        /// </summary>
        public static string GateOf(Def d) { return "class." + (d.Key == "asc-link-warden" ? "link_warden" : d.Key); }
        /// <summary>
        /// Prefix for stored counts; the Artisan row's count lives under "pt.sub.smith". ActiveKey
        /// shares this prefix.
        /// </summary>
        internal const string KeyPrefix = "pt.sub.";

        /// <summary>
        /// A class whose tree is marked common passes with no gate; otherwise EarlyAccess.Open
        /// decides.
        /// </summary>
        public static bool Allowed(Def d) { return d != null && (Public(d) || EarlyAccess.Open(GateOf(d))); }
        /// <summary>
        /// True only when the class has a ClassTrees entry whose Access is exactly "common". A
        /// class with no entry is never public.
        /// </summary>
        public static bool Public(Def d) { return d != null && ClassTrees.Of(d.Key)?.Access == "common"; }

        public static string PathOf(Def d) { return d != null ? (ClassTrees.Of(d.Key)?.Path ?? d.Path) : null; }  // trees.json's path wins, then the row's own

        /// <summary>
        /// Passes on any of four grounds: the dev switch, a row with no path, a chosen path whose
        /// key equals this row's path, or the class being held on a former path. For example,
        /// asc-soulkeeper (warden, Was trickster) fits under trickster only while it is already
        /// active.
        /// </summary>
        public static bool PathFits(Def d)
        {
            // PathOf returns null for a null row, so reading it before the null check below cannot
            // throw.
            string p = PathOf(d);
            return d != null && (AnyPath || string.IsNullOrEmpty(p) || TreePaths.Chosen?.Key == p
                || HeldOnFormerPath(d));
        }

        /// <summary>True when this class is the character's active one and the chosen path is
        ///         one listed in its Was.</summary>
        public static bool HeldOnFormerPath(Def d)
        {
            Player p = Player.m_localPlayer;
            // All conditions must hold: the row lists former paths, a player exists, a path is
            // chosen and that path's key is in Was. Array.IndexOf returns -1 when the key is
            // absent.
            if (d?.Was == null || p == null || TreePaths.Chosen?.Key == null || Array.IndexOf(d.Was, TreePaths.Chosen.Key) < 0)
                return false;
            // Also requires the stored active key to be this row, so a former path keeps only the
            // class already committed to and never opens it fresh.
            return p.m_customData.TryGetValue(ActiveKey, out string k) && k == d.Key;
        }

        /// <summary>Why a class can't be taken, or null when it can.</summary>
        public static string Locked(Def d)
        {
            // The checks run in a fixed order. A usable class returns null; a legacy one gets the
            // gate's reason. A path mismatch is reported before any gate problem, so a class
            // failing both shows only the path message.
            if (d == null || Usable(d)) return null;
            if (d.Legacy) return EarlyAccess.Why(GateOf(d));
            if (!PathFits(d))
                return string.Format(L.Id("ui.class.path-only", "Only for the {0} path."), TreePaths.Find(PathOf(d))?.Name ?? PathOf(d));
            // Link.Explain's text comes first; when it gives null, the fixed early-access message
            // is used instead.
            return Link.Explain(GateOf(d), d.Title)
                ?? L.Id("ui.class.early-access", "Early access — get it on Discord.");
        }

        public static List<Def> Shown
        {
            get
            {
                // Rebuilds only when ClassTrees.Version moves. Until then the same list instance
                // is returned on every read, so a change a caller makes to it persists.
                if (shownFor != ClassTrees.Version || shown == null)
                {
                    // Keeps All's order and every non-legacy row that has a trees.json entry,
                    // whether or not it is usable; Locked tells the reason for the rest.
                    shown = All.FindAll(d => !d.Legacy && ClassTrees.Of(d.Key) != null);
                    shownFor = ClassTrees.Version;
                }
                return shown;
            }
        }
        static List<Def> shown;

        /// <summary>Declares every class's early-access gate.</summary>
        public static void DeclareGates()
        {
            // Legacy rows are declared too, because Locked asks EarlyAccess.Why about their gates.
            foreach (Def d in All) EarlyAccess.Declare(GateOf(d), d.Title);
        }

        /// <summary>
        /// Returns the first row with this key, or null for a null or unknown key.
        /// </summary>
        public static Def Find(string key) { return key == null ? null : All.Find(d => d.Key == key); }

        /// <summary>
        /// The subclass this character has committed to. Preview is what their tooltips
        /// show, and it only differs while somebody is shown something that isn't theirs.
        /// </summary>
        public static Def Active
        {
            get
            {
                Player p = Player.m_localPlayer;
                // A stored key that matches no row in All also yields null, through Find.
                return p != null && p.m_customData.TryGetValue(ActiveKey, out string k) ? Find(k) : null;
            }
        }
        /// <summary>
        /// Shares KeyPrefix with the count keys but holds a class key rather than a number.
        /// </summary>
        const string ActiveKey = "pt.sub.active";
        /// <summary>
        /// Set by Activate and ClearPreview. It is null when there is no active class and
        /// ClearPreview has run.
        /// </summary>
        public static string Preview;

        /// <summary>Put the tooltips back to yourself.</summary>
        public static void ClearPreview() { Preview = Active?.Key; }

        /// <summary>
        /// Makes the class the character's active subclass, if it can be taken.
        /// </summary>
        public static bool Activate(Player p, Def d)
        {
            // Even a bypassed class needs a ClassTrees entry to be activated.
            if (p == null || d == null || !Usable(d) || ClassTrees.Of(d.Key) == null) return false;
            // prev is read before the write below, so AscStats.Taken sees both the old key (null
            // on a first pick) and the new one.
            p.m_customData.TryGetValue(ActiveKey, out string prev);
            AscStats.Taken(p, prev, d.Key);
            p.m_customData[ActiveKey] = d.Key;
            Preview = d.Key;
            // These run after the write and after Preview is set, so stats, trinkets and the
            // window all read the new active class.
            Progress.Current?.RecomputeStats();
            Trinkets.Refresh();
            UI.TreeWindow.Instance?.Refresh();
            return true;
        }

        /// <summary>
        /// The key swap means asc-link-warden reports the Runereader's rune count, even though
        /// OnRune never steps it.
        /// </summary>
        public static int Count(Def d)
        {
            // the link warden reads the runereader's count
            if (d?.Key == "asc-link-warden") d = Find("runemaster");
            Player p = Player.m_localPlayer;
            // A missing or unparsable value reads as 0; for example, "42" under "pt.sub.smith"
            // gives 42.
            return p != null && p.m_customData.TryGetValue(KeyPrefix + d.Key, out string s)
                   && int.TryParse(s, out int n) ? n : 0;
        }

        /// <summary>
        /// For asc-link-warden this compares the Runereader's count with the link warden's own Need
        /// of 0, so it is always true.
        /// </summary>
        public static bool Unlocked(Def d) { return Count(d) >= d.Need; }

        static void Step(Def d)
        {
            Player p = Player.m_localPlayer;
            // Returning once unlocked caps a count at Need, because no step runs past it.
            if (p == null || Unlocked(d)) return;
            // Adds one to the stored count and writes it back as a string.
            int n = Count(d) + 1;
            p.m_customData[KeyPrefix + d.Key] = n.ToString();
            // Messages need the player setting on and a usable class. Legacy rows are never
            // usable, so they advance silently.
            if (Plugin.NotifyDeeds.Value && Usable(d))
            {
                if (n >= d.Need)
                    p.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.subclasses.ascendancy-class-unlocked", "Ascendancy class unlocked: {0}"), d.Shown));
                else if (d.Need <= 10 || n % 25 == 0)            // small goals report every step
                    p.Message(MessageHud.MessageType.TopLeft, string.Format("{0}: {1} / {2}", d.Shown, n, d.Need));
            }
            UI.TreeWindow.Instance?.Refresh();           // if its window is open, say so at once
        }

        public static void OnChest(bool underground)
        {
            foreach (Def d in All)
                if (!Unlocked(d) && d.How == Kind.Chest && d.Underground == underground) Step(d);
        }

        /// <param name="byFire">Burning was on the target when it died.</param>
        public static void OnKill(Character c, Skills.SkillType killedWith, bool byFire = false, bool bySpirit = false)
        {
            // Nothing is counted without a local player or a victim.
            if (Player.m_localPlayer == null || c == null) return;
            // Species(), not c.m_name or Unity's clone-suffixed object name.
            string k = RunicBiomeKin.Species(c.gameObject);
            // One kill can step several rows. A troll killed by a sword while burning steps Giant
            // Slayer, Dreng and Surt-Vidir together.
            foreach (Def d in All)
            {
                if (Unlocked(d)) continue;
                if (d.How == Kind.Prefab)
                {
                    if (k == d.Prefab) Step(d);
                }
                else if (d.How == Kind.Faction) { if (c.m_faction == d.Faction) Step(d); }
                else if (d.How == Kind.Fire) { if (byFire) Step(d); }
                else if (d.How == Kind.Spirit) { if (bySpirit) Step(d); }
                else if (d.How == Kind.Skill && d.Skills != null)
                {
                    foreach (Skills.SkillType t in d.Skills)
                        if (t == killedWith) { Step(d); break; }
                }
            }
        }

        public static void OnCraft()
        {
            // Every locked Craft row goes up by one per craft.
            foreach (Def d in All) if (!Unlocked(d) && d.How == Kind.Craft) Step(d);
        }

        /// <summary>Whole km² of open land walked; the number here is that tally itself
        /// rather than a step.</summary>
        public static void OnExplore(int km2)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            foreach (Def d in All)
            {
                // Only Explore rows that are still locked are considered.
                if (d.How != Kind.Explore || Unlocked(d)) continue;
                // The tally is clamped to Need, so with Need 30 a tally of 45 stores 30 and
                // unlocks the row.
                int n = Mathf.Min(km2, d.Need);
                // The stored value only grows. A tally of 12 over a stored 10 writes 12; a tally
                // of 8 writes nothing.
                if (n <= Count(d)) continue;
                p.m_customData[KeyPrefix + d.Key] = n.ToString();
                if (n >= d.Need && Plugin.NotifyDeeds.Value && Usable(d))
                    p.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.subclasses.ascendancy-class-unlocked", "Ascendancy class unlocked: {0}"), d.Shown));
                // The window is refreshed for each Explore row that changed, with or without a
                // message.
                UI.TreeWindow.Instance?.Refresh();
            }
        }

        /// <summary>A runestone was read; the link warden is never stepped by it.</summary>
        public static void OnRune()
        {
            // Leaving out the link warden changes nothing in practice: its Need is 0 and Count
            // reads the Runereader instead.
            foreach (Def d in All) if (d.Key != "asc-link-warden" && !Unlocked(d) && d.How == Kind.Rune) Step(d);
        }

        /// <summary>
        /// Maps a path chip subject to a class key, which Find can then turn into a row. Each value
        /// must equal a Def.Key in All.
        /// </summary>
        public static readonly Dictionary<Subject, string> ByChip = new Dictionary<Subject, string>
        {
            { Subject.PathLinkWarden, "asc-link-warden" },
            { Subject.PathGiantSlayer, "giant_slayer" },
            { Subject.PathSeidman, "seidman" },
            { Subject.PathDreng, "dreng" },
            { Subject.PathVeidiman, "veidiman" },
            { Subject.PathArtisan, "smith" },
            { Subject.PathNaverd, "navard" },
            { Subject.PathSurtVidir, "surtvidir" },
            { Subject.PathRunereader, "runemaster" },
            { Subject.PathGraveRobber, "graverobber" },
            { Subject.PathTreasureHunter, "treasure" },
            { Subject.PathGhostCaller, "seidghost" },
            { Subject.PathPathfinder, "tracker" }
        };
    }
}
