using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    // Ascendancy classes. The current classes are taken on the tree, gated by access and by the chosen path.
    // Legacy classes are earned by deeds: each kind of deed is counted per character, and a class unlocks once
    // its counter reaches Need. Legacy classes are never usable, but their counters keep running.
    public static class Subclasses
    {
        public class Def
        {
            public string Key;
            public string Title;                // name shown in the window — Said and Asked carry the rest
            public string Sub;
            public string Icon;
            public string Shown => L.Id($"class.{Key}.name", Title);
            public string Said => L.Id($"class.{Key}.sub", Sub);
            public string Asked => L.Id($"class.{Key}.goal", Goal);
            public string Prefab;               // exact prefab name (Prefab kind)
            public string Goal;
            public bool Underground;
            public int Need;
            public bool Released;   // open to everyone when the tree record names no access of its own
            public bool Legacy;     // never usable and not shown; its counter keeps running
            public string Path;     // the Master tree this line opens in; null opens with any
            public Kind How;
            public Skills.SkillType[] Skills;     // Kind.Skill
            public Character.Faction Faction;     // Kind.Faction
        }

        public enum Kind { Prefab, Skill, Craft, Faction, Fire, Rune, Spirit, Chest, Explore }

        public static readonly List<Def> All = new List<Def>
        {
            new Def { Key = "asc-link-warden", Path = "warden", Title = "Fatebinder", Sub = "keeper of bonds", Icon = null, Need = 0, Goal = "Opens later", Released = true },
            new Def { Key = "jotun_heir", Path = "dreng", Title = "Jotun Heir", Sub = "heir of the giants' strength", Icon = "troll", Need = 0, Released = true, Goal = "Opens later" },
            new Def { Key = "asc-marksman-draft", Path = "skitalets", Title = "Dusk Marksman", Sub = "who looses one arrow and never a second", Icon = "veidiman", Need = 0, Released = true, Goal = "Opens later" },
            new Def { Key = "asc-venom-keeper", Path = "trickster", Title = "Serpent Keeper", Sub = "who tends venom like a fire", Icon = "veidiman", Need = 0, Released = true, Goal = "Opens later" },
            new Def { Key = "asc-gladiator-concept", Path = "ratnik", Title = "Arena Spearman", Sub = "a rank of one", Icon = "dreng", Need = 0, Released = true, Goal = "Opens later" },
            new Def { Key = "asc-berserker", Path = "dreng", Title = "Berserker", Sub = "who lives on the edge of the blade", Icon = "dreng", Need = 0, Released = false, Goal = "Opens later" },
            new Def { Key = "asc-elementalist", Path = "koldun", Title = "Element Weaver", Sub = "who sings fire, frost and storm in turn", Icon = "seidman", Need = 0, Released = true, Goal = "Opens later" },
            new Def { Key = "asc-phantom", Path = "ratnik", Title = "Phantom", Sub = "whose blows are answered by fire and frost", Icon = "dreng", Need = 0, Released = false, Goal = "Opens later" },
            new Def { Key = "asc-storm-lord", Path = "koldun", Title = "Storm Lord", Sub = "who rides the rain and steers the thunder", Icon = "seidman", Need = 0, Released = false, Goal = "Opens later" },
            new Def { Key = "asc-mead-reaver", Path = "dreng", Title = "Mead Jarl", Sub = "who throws, shares and carries his mead", Icon = "dreng", Need = 0, Released = false, Goal = "Opens later" },
            new Def { Key = "asc-forge-master", Path = "warden", Title = "Steelskaldr", Sub = "whose steel fights at his side", Icon = null, Need = 0, Released = false, Goal = "Opens later" },
            new Def { Key = "asc-ballista-master", Path = "ratnik", Title = "Siege Master", Sub = "who raises the siege line and gives it orders", Icon = "dreng", Need = 0, Released = false, Goal = "Opens later" },
            new Def { Key = "giant_slayer", Title = "Giant Slayer", Sub = "who breaks the bones of trolls", Icon = "troll", Prefab = "Troll", Need = 1, Goal = "Finish a troll with your own hands", Legacy = true },
            new Def { Key = "seidman", Legacy = true, Title = "Seidman", Sub = "who speaks with eitr", Icon = "seidman", Need = 300, How = Kind.Skill, Goal = "Kill enemies with a staff",
                Skills = Sk(Skills.SkillType.ElementalMagic, Skills.SkillType.BloodMagic) },
            new Def { Key = "dreng", Legacy = true, Title = "Dreng", Sub = "who stands in the first rank", Icon = "dreng", Need = 300, How = Kind.Skill, Goal = "Kill enemies in melee",
                Skills = Sk(Skills.SkillType.Swords, Skills.SkillType.Axes, Skills.SkillType.Clubs, Skills.SkillType.Polearms, Skills.SkillType.Spears, Skills.SkillType.Knives, Skills.SkillType.Unarmed, Skills.SkillType.Pickaxes) },
            new Def { Key = "veidiman", Legacy = true, Title = "Veidiman", Sub = "who never misses", Icon = "veidiman", Need = 300, How = Kind.Skill, Goal = "Kill enemies with a bow",
                Skills = Sk(Skills.SkillType.Bows) },
            new Def { Key = "smith", Legacy = true, Title = "Artisan", Sub = "who knows hand and hammer", Icon = "smith", Need = 100, How = Kind.Craft, Goal = "Craft items at a bench" },
            new Def { Key = "navard", Legacy = true, Title = "Naverd", Sub = "keeper of the deep", Icon = "navard", Need = 300, How = Kind.Faction, Faction = Character.Faction.Undead, Goal = "Put the undead to rest" },
            new Def { Key = "surtvidir", Legacy = true, Title = "Surt-Vidir", Sub = "who carries the flame of Muspelheim", Icon = "surtvidir", Need = 300, How = Kind.Fire, Goal = "Finish enemies with fire" },
            new Def { Key = "runemaster", Legacy = true, Title = "Runereader", Sub = "reader of stones", Icon = "runemaster", Need = 50, How = Kind.Rune, Goal = "Read runestones out in the world" },
            new Def { Key = "graverobber", Legacy = true, Title = "Grave Robber", Sub = "who does not fear the dead", Icon = "graverobber", Need = 100, How = Kind.Chest, Underground = true, Goal = "Empty the chests of crypts and burial chambers" },
            new Def { Key = "treasure", Legacy = true, Title = "Treasure Hunter", Sub = "who reads old maps", Icon = "treasure", Need = 40, How = Kind.Chest, Underground = false, Goal = "Find and open hoards out under the sky" },
            new Def { Key = "seidghost", Legacy = true, Title = "Ghost-caller", Sub = "who calls shades from the other side", Icon = "seidghost", Need = 300, How = Kind.Spirit, Goal = "Finish enemies with spirit damage" },
            new Def { Key = "tracker", Title = "Pathfinder", Sub = "who reads the tracks on the ground", Icon = "tracker", Need = 30, How = Kind.Explore, Goal = "Walk open unexplored land, km²", Legacy = true },
        };

        private static Skills.SkillType[] Sk(params Skills.SkillType[] s) => s;

        /// <summary>The early-access gate a class answers to. The Fatebinder is shipped under a key that differs
        /// from its gate, so it is mapped to the gate it actually opens.</summary>
        public static string GateOf(Def d) => "class." + (d.Key == "asc-link-warden" ? "link_warden" : d.Key);

        /// <summary>A class can be taken when it is not legacy and either bypasses all checks or is both
        /// allowed and on the chosen path.</summary>
        public static bool Usable(Def d) => d != null && !d.Legacy && (
            Bypass.Contains(d.Key) || (Allowed(d) && PathFits(d)));

        /// <summary>True when the class is public or its early-access gate is open.</summary>
        public static bool Allowed(Def d) => d != null && (Public(d) || EarlyAccess.Open(GateOf(d)));

        /// <summary>True when every character may hold it: a common class always, a subscription class never,
        /// and otherwise whatever Released says.</summary>
        public static bool Public(Def d)
        {
            string access = ClassTrees.Of(d.Key)?.Access;
            if (access == "common") return true;
            if (access == "subscription") return false;
            // Common and subscription on the tree record override Released in both directions.
            return d.Released;   // no access on record: released classes are open to everyone
        }

        /// <summary>The path a class belongs to — taken from its tree record, falling back to the class's own
        /// Path.</summary>
        public static string PathOf(Def d) => d == null ? null : ClassTrees.Of(d.Key)?.Path ?? d.Path;

        /// <summary>A class with no path fits any character, as does every class while AnyPath is set;
        /// otherwise its path must be the chosen one.</summary>
        public static bool PathFits(Def d)
        {
            string path = PathOf(d);
            // AnyPath short-circuits the chosen-path check, and a class with no path from either
            // source always fits.
            return d != null && (AnyPath || string.IsNullOrEmpty(path)
                || TreePaths.Chosen?.Key == path);
        }

        /// <summary>Why this class is shut — the path is named first, then the gate.</summary>
        public static string Locked(Def d)
        {
            // Usable classes give null, so a non-null reason always means the class cannot be
            // taken.
            if (d == null || Usable(d)) return null;
            if (d.Legacy) return EarlyAccess.Why(GateOf(d));
            // The path reason comes first, so a class that fails both its path and its gate
            // reports only the path.
            if (!PathFits(d))
            {
                var p = TreePaths.Find(PathOf(d));
                return string.Format(L.Id("ui.class.path-only", "Only for the {0} path."), p?.Name ?? PathOf(d));
            }
            return Link.Explain(GateOf(d), d.Title) ?? L.Id("ui.class.early-access", "Early access — get it on Discord.");
        }

        public static bool AnyPath;

        /// <summary>The classes shown on the tree. Computed once per tree version rather than on every
        /// refresh.</summary>
        public static List<Def> Shown
        {
            get
            {
                // The cache is rebuilt when the tree version moves or on first use; the -1 start
                // guarantees that first build.
                if (shownFor != ClassTrees.Version || shown == null)
                {
                    // Only classes with a tree record appear, so a non-legacy class with no record
                    // is never shown or activatable.
                    shown = All.FindAll(d => !d.Legacy && ClassTrees.Of(d.Key) != null);
                    shownFor = ClassTrees.Version;
                }
                return shown;
            }
        }
        private static List<Def> shown;
        private static int shownFor = -1;

        /// <summary>Classes that are usable regardless of their gate and path.</summary>
        public static readonly HashSet<string> Bypass = new HashSet<string>();

        /// <summary>The class each path chip stands for.</summary>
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
            { Subject.PathPathfinder, "tracker" },
        };

        /// <summary>Declares an early-access gate for every class.</summary>
        public static void DeclareGates()
        {
            foreach (var d in All) EarlyAccess.Declare(GateOf(d), d.Title);
        }

        public static Def Find(string key) => key != null ? All.Find(d => d.Key == key) : null;

        const string KeyPrefix = "pt.sub.";
        private const string ActiveKey = "pt.sub.active";

        /// <summary>Which class this character plays as. One at a time, kept as <c>pt.sub.active</c>.</summary>
        public static Def Active
        {
            get
            {
                var p = Player.m_localPlayer;
                if (p == null || !p.m_customData.TryGetValue(ActiveKey, out var key)) return null;
                return Find(key);
            }
        }

        /// <summary>Resets the preview to the active class.</summary>
        public static void ClearPreview() => Preview = Active?.Key;

        /// <summary>The class the window previews; null shows nothing.</summary>
        public static string Preview;

        /// <summary>Makes <paramref name="d"/> the class this character plays as. Returns false when it is not
        /// usable or has no tree.</summary>
        public static bool Activate(Player p, Def d)
        {
            if (p == null || d == null || !Usable(d) || ClassTrees.Of(d.Key) == null) return false;

            // The previous key is read before it is overwritten so AscStats sees the switch from
            // old to new; it is null on a first activation.
            p.m_customData.TryGetValue(ActiveKey, out var previous);
            AscStats.Taken(p, previous, d.Key);
            p.m_customData[ActiveKey] = d.Key;
            Preview = d.Key;
            // Stats are recomputed after the key is stored, since the recompute reads the new
            // active class.
            Progress.Current?.RecomputeStats();
            Trinkets.Refresh();   // the amulet picks up or drops its class note
            UI.TreeWindow.Instance?.Refresh();
            return true;
        }

        public static int Count(Def d)
        {
            // The Fatebinder keeps no counter of its own and reads the Runereader's, so Need and
            // progress for it follow rune reading.
            if (d?.Key == "asc-link-warden") d = Find("runemaster");   // one deed, two names

            var p = Player.m_localPlayer;
            return p != null && p.m_customData.TryGetValue(KeyPrefix + d.Key, out var s) && int.TryParse(s, out int n) ? n : 0;
        }

        /// <summary>
        /// Need 0 means unlocked from the start, as with every current class.
        /// </summary>
        public static bool Unlocked(Def d) => Count(d) >= d.Need;

        private static void Step(Def d)
        {
            // Counting stops at Need, so a stored count never climbs past the threshold through
            // Step.
            var p = Player.m_localPlayer; if (p == null || Unlocked(d)) return;

            int n = Count(d) + 1;
            p.m_customData[KeyPrefix + d.Key] = n.ToString();

            // Notices go only to classes the character can use. A legacy class is never usable, so
            // its counter grows silently.
            if (Plugin.NotifyDeeds.Value && Usable(d))
            {
                // The centre message shows once, on the step that reaches Need. Below that,
                // progress shows on every step when Need is 10 or less, otherwise only on
                // multiples of 25 (25, 50, 75…).
                if (n >= d.Need) p.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.subclasses.ascendancy-class-unlocked", "Ascendancy class unlocked: {0}"), d.Shown)); else if (d.Need <= 10 || n % 25 == 0) p.Message(MessageHud.MessageType.TopLeft, $"{d.Shown}: {n} / {d.Need}");
            }
            UI.TreeWindow.Instance?.Refresh();
        }

        // ---- one hook per kind of deed ----

        public static void OnChest(bool underground)
        {
            foreach (var d in All)
                if (!Unlocked(d) && d.How == Kind.Chest && d.Underground == underground) Step(d);
        }

        public static void OnKill(Character c, Skills.SkillType killedWith, bool byFire = false, bool bySpirit = false)
        {
            if (Player.m_localPlayer == null || c == null) return;
            // A Prefab class matches the species name exactly, so a variant with another prefab
            // name does not count.
            string sp = RunicBiomeKin.Species(c.gameObject);

            foreach (var d in All)
            {
                // Unlocked classes are skipped before the switch, so a finished counter is never
                // touched again.
                if (Unlocked(d)) continue;
                switch (d.How)
                {
                    case Kind.Prefab: if (sp == d.Prefab) Step(d); break;
                    // The inner break leaves only the skill loop, so a class with repeated skills
                    // still gets a single step per kill.
                    case Kind.Skill:  if (d.Skills != null) foreach (var s in d.Skills) if (s == killedWith) { Step(d); break; } break;
                    case Kind.Faction: if (c.m_faction == d.Faction) Step(d); break;
                    case Kind.Fire:   if (byFire) Step(d); break;
                    case Kind.Spirit: if (bySpirit) Step(d); break;
                }
            }
        }

        public static void OnCraft()
        {
            foreach (var d in All) if (!Unlocked(d) && d.How == Kind.Craft) Step(d);
        }

        public static void OnExplore(int km2)
        {
            var p = Player.m_localPlayer; if (p == null) return;
            foreach (var d in All)
            {
                if (d.How != Kind.Explore || Unlocked(d)) continue;
                // Explore stores the total area passed in, clamped to Need, rather than adding a
                // step. A smaller or equal total leaves the count untouched, so calls with the
                // same area never double count.
                int n = Mathf.Min(km2, d.Need);
                if (n <= Count(d)) continue;
                p.m_customData[KeyPrefix + d.Key] = n.ToString();
                if (n >= d.Need && Plugin.NotifyDeeds.Value && Usable(d))
                    p.Message(MessageHud.MessageType.Center, string.Format(L.Id("ui.subclasses.ascendancy-class-unlocked", "Ascendancy class unlocked: {0}"), d.Shown));
                UI.TreeWindow.Instance?.Refresh();
            }
        }

        /// <summary>Every runestone read is a step for the rune classes. The Fatebinder shares the Runereader's
        /// counter, so it is skipped here rather than counted twice.</summary>
        public static void OnRune()
        {
            // Skipping the Fatebinder by key keeps its shared counter from stepping twice for one
            // runestone.
            foreach (var d in All)
                if (d.Key != "asc-link-warden" && !Unlocked(d) && d.How == Kind.Rune) Step(d);
        }
    }

    /// <summary>A set of <see cref="Subject"/>s held as six 64-bit banks (up to 384 values), together with
    /// optional required subjects, a trigger and a filter.</summary>
    public struct Subjects
    {
        private ulong low, high, upper, top, fifth, sixth;

        public static readonly Subjects None;

        /// <summary>A set holding the given subjects.</summary>
        public static Subjects Of(params Subject[] list)
        {
            var s = default(Subjects);
            if (list != null) foreach (var x in list) s.Add(x);
            return s;
        }

        /// <summary>Adds <paramref name="x"/> to the set; <see cref="Subject.None"/> is ignored.</summary>
        public void Add(Subject x)
        {
            if (x == Subject.None) return;
            int i = (int)x;
            // The value picks a bank by 64s and a bit within it. For example, subject 130 goes to
            // upper bit 2 (130 − 128).
            if (i < 64) low |= 1UL << i;
            else if (i < 128) high |= 1UL << (i - 64);
            else if (i < 192) upper |= 1UL << (i - 128);
            else if (i < 256) top |= 1UL << (i - 192);
            else if (i < 320) fifth |= 1UL << (i - 256);
            else if (i < 384) sixth |= 1UL << (i - 320);
            else throw new ArgumentOutOfRangeException(nameof(x));
        }

        /// <summary>Puts another set's subjects into this one.</summary>
        public void AddAll(Subjects other)
        {
            low |= other.low; high |= other.high; upper |= other.upper; top |= other.top; fifth |= other.fifth; sixth |= other.sixth;
        }

        Subject requiredOne, requiredTwo;
        Trigger onEvent;
        System.Func<Subject[], bool> filter;

        /// <summary>A slotted copy that also requires the given subjects to be present. Use
        /// <see cref="Subject.None"/> where no requirement is wanted.</summary>
        public Subjects Require(Subject one, Subject two = Subject.None) { var s = Slotted(); s.requiredOne = one; s.requiredTwo = two; return s; }

        bool onlySlotted;

        /// <summary>A copy that only matches when there is something to compare against.</summary>
        public Subjects Slotted() { var s = this; s.onlySlotted = true; return s; }

        /// <summary>A copy that fires on the given trigger.</summary>
        public Subjects On(Trigger after) { var s = this; s.onEvent = after; return s; }

        /// <summary>A copy with an extra filter on the subjects being compared.</summary>
        public Subjects Where(System.Func<Subject[], bool> f) { var s = this; s.filter = f; return s; }

        public bool Accepts(Subject[] overs) => filter == null || filter(overs);

        /// <summary>The trigger this set waits on.</summary>
        public Trigger Event => onEvent;

        public bool OnlySlotted => onlySlotted;

        public bool Empty => low == 0 && high == 0 && upper == 0 && top == 0 && fifth == 0 && sixth == 0;

        /// <summary>True when <paramref name="x"/> is in the set. Ailment matches any single ailment, and
        /// TwoHandedMelee matches when both TwoHanded and Melee are present.</summary>
        public bool Fits(Subject x)
        {
            // None asks for nothing and always fits. FitsAll still counts None's group as asked
            // and answered.
            if (x == Subject.None) return true;
            // Ailment is answered by the Ailment bit or by any one concrete ailment, so a set of
            // Burning alone fits Ailment.
            if (x == Subject.Ailment)
                return Has(Subject.Ailment) || Has(Subject.Bleeding) || Has(Subject.Burning)
                    || Has(Subject.Poisoning) || Has(Subject.Chill) || Has(Subject.Shock)
                    || Has(Subject.Corrosion) || Has(Subject.Impale);
            // TwoHandedMelee also matches as an ordinary bit below, so a set holding it directly
            // fits without the pair.
            if (x == Subject.TwoHandedMelee && Fits(Subject.TwoHanded) && Fits(Subject.Melee))
                return true;
            int i = (int)x;
            if (i < 64) return (low & (1UL << i)) != 0;
            if (i < 128) return (high & (1UL << (i - 64))) != 0;
            if (i < 192) return (upper & (1UL << (i - 128))) != 0;
            if (i < 256) return (top & (1UL << (i - 192))) != 0;
            if (i < 320) return (fifth & (1UL << (i - 256))) != 0;
            if (i < 384) return (sixth & (1UL << (i - 320))) != 0;
            // A subject numbered 384 or above is never in the set. Add throws for such values, so
            // Fits and Add must keep the same limit.
            return false;
        }

        /// <summary>
        /// A plain bit test with none of Fits' special cases, so the Ailment check does not recurse
        /// into itself.
        /// </summary>
        private bool Has(Subject x)
        {
            int i = (int)x;
            if (i < 64) return (low & (1UL << i)) != 0;
            if (i < 128) return (high & (1UL << (i - 64))) != 0;
            if (i < 192) return (upper & (1UL << (i - 128))) != 0;
            if (i < 256) return (top & (1UL << (i - 192))) != 0;
            if (i < 320) return (fifth & (1UL << (i - 256))) != 0;
            return i < 384 && (sixth & (1UL << (i - 320))) != 0;
        }

        /// <summary>Every group of subjects that is asked about must be answered by at least one subject in the
        /// set; in the Grip and Target groups every subject asked must be present. The required subjects must
        /// also be among those present. An empty list fits only when the set is not slotted.</summary>
        public bool FitsAll(Subject[] all)
        {
            // A null or empty list has nothing to compare, so only a slotted set refuses it; an
            // unslotted set fits every such query.
            if (all == null || all.Length == 0) return !onlySlotted;
            bool oneSeen = requiredOne == Subject.None, twoSeen = requiredTwo == Subject.None;

            // One bit per group: which groups were asked about, and which of them were answered.
            int asked = 0, answered = 0;
            foreach (var x in all)
            {
                var group = SubjectGroups.Of(x);
                // The group's numeric value becomes a bit index, so SubjectGroup must keep fewer
                // than 32 values for this int mask to hold.
                int bit = 1 << (int)group;
                bool has = Fits(x);
                // A Grip or Target subject that is missing fails the whole match at once, without
                // waiting for the group tally.
                if (AllOf(group) && !has) return false;
                asked |= bit;
                if (has)
                {
                    answered |= bit;
                    // A required subject counts only when it is both asked about and present in
                    // the set; if it is merely in the set, it does not count.
                    if (x == requiredOne) oneSeen = true;
                    if (x == requiredTwo) twoSeen = true;
                }
            }
            // Every group asked must have at least one subject present. For example, asking Swords
            // and Bows (one group) with only Swords in the set passes, while asking Swords and
            // Fire fails unless Fire is present too.
            return asked == answered && oneSeen && twoSeen;
        }

        // The groups in which every subject asked must be present. Every other group is answered by any
        // one of its subjects — "a sword or a bow".
        static bool AllOf(SubjectGroup g) => g == SubjectGroup.Grip || g == SubjectGroup.Target;

        // -----------------------------------------------------------------
        // WHAT A HIT OR A WEAPON IS

        public static Subjects TypesOn(HitData.DamageTypes d)
        {
            var s = default(Subjects);
            // Blunt / Slashing / Piercing are the exact kinds; Physical is added for any of them
            // and for untyped damage.
            if (d.m_blunt > 0) s.Add(Subject.Blunt);
            if (d.m_slash > 0) s.Add(Subject.Slashing);
            if (d.m_pierce > 0) s.Add(Subject.Piercing);
            // Physical is added for untyped m_damage as well, so a hit with only generic damage
            // still counts as physical.
            if (d.m_blunt > 0 || d.m_slash > 0 || d.m_pierce > 0 || d.m_damage > 0) s.Add(Subject.Physical);
            if (d.m_fire > 0) s.Add(Subject.Fire);
            if (d.m_frost > 0) s.Add(Subject.Frost);
            if (d.m_lightning > 0) s.Add(Subject.Lightning);
            // Fire, frost and lightning all count as elemental.
            if (d.m_fire > 0 || d.m_frost > 0 || d.m_lightning > 0) s.Add(Subject.Elemental);
            if (d.m_poison > 0) s.Add(Subject.Poison);
            if (d.m_spirit > 0) s.Add(Subject.Spirit);
            return s;
        }

        /// <summary>Only what the weapon is — its kind and groups, no attack and no combat category.</summary>
        public static Subjects WeaponOnly(WeaponProfile p)
        {
            var s = default(Subjects);
            s.Add(OfKind(p.Kind));
            // Handedness comes from the stat groups while the other flags come from p.Groups, so
            // the two sources can disagree for the same profile.
            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.OneHanded) != 0) s.Add(Subject.OneHanded);
            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.TwoHanded) != 0) s.Add(Subject.TwoHanded);
            if ((p.Groups & WeaponGroup.Paired) != 0) s.Add(Subject.Paired);
            if ((p.Groups & WeaponGroup.Shooting) != 0) s.Add(Subject.Shooting);
            if ((p.Groups & WeaponGroup.Magical) != 0) s.Add(Subject.Magical);
            if ((p.Groups & WeaponGroup.Throwing) != 0) s.Add(Subject.Throwing);
            if (p.Kind == WeaponKind.ElementalMagic || p.Kind == WeaponKind.BloodMagic) s.Add(Subject.Staves);
            return s;
        }

        /// <summary>A hit made with a weapon, by everything the weapon is — type, handedness, combat.
        /// No Attack subject: this is not a swing.</summary>
        public static Subjects Fighting(WeaponProfile p)
        {
            var s = WeaponOnly(p);
            switch (p.Combat) { case CombatCategory.Melee: s.Add(Subject.Melee); break; case CombatCategory.Ranged: s.Add(Subject.Ranged); break; case CombatCategory.Spell: s.Add(Subject.Spell); break; }
            return s;
        }

        public static Subjects Weapon(WeaponProfile p, bool alternate = false)
        {
            var s = Subjects.Of(Subject.Attack);
            if (alternate) s.Add(Subject.AltAttack);
            s.Add(OfKind(p.Kind));

            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.OneHanded) != 0) s.Add(Subject.OneHanded);
            if ((WeaponAffixes.StatGroups(p) & WeaponGroup.TwoHanded) != 0) s.Add(Subject.TwoHanded);
            if ((p.Groups & WeaponGroup.Paired) != 0) s.Add(Subject.Paired);
            if ((p.Groups & WeaponGroup.Shooting) != 0) s.Add(Subject.Shooting);
            if ((p.Groups & WeaponGroup.Magical) != 0) s.Add(Subject.Magical);
            if ((p.Groups & WeaponGroup.Throwing) != 0) s.Add(Subject.Throwing);
            if (p.Kind == WeaponKind.ElementalMagic || p.Kind == WeaponKind.BloodMagic) s.Add(Subject.Staves);
            // Unlike Fighting, a spell swing also carries Cast, and every result carries Attack.
            switch (p.Combat) { case CombatCategory.Melee: s.Add(Subject.Melee); break; case CombatCategory.Ranged: s.Add(Subject.Ranged); break; case CombatCategory.Spell: s.Add(Subject.Spell); s.Add(Subject.Cast); break; }
            return s;
        }

        public static Subject OfKind(WeaponKind kind)
        {
            switch (kind)
            {
                case WeaponKind.Swords: return Subject.Swords;
                case WeaponKind.Knives: return Subject.Knives;
                case WeaponKind.Clubs: return Subject.Clubs;
                case WeaponKind.Polearms: return Subject.Polearms;
                case WeaponKind.Spears: return Subject.Spears;
                case WeaponKind.Axes: return Subject.Axes;
                case WeaponKind.Bows: return Subject.Bows;
                case WeaponKind.Crossbows: return Subject.Crossbows;
                case WeaponKind.ElementalMagic: return Subject.ElementalMagic;
                case WeaponKind.BloodMagic: return Subject.BloodMagic;
                case WeaponKind.Scepters: return Subject.Scepters;
                case WeaponKind.Traps: return Subject.Traps;
                case WeaponKind.Pickaxes: return Subject.Pickaxes;
                case WeaponKind.Bombs: return Subject.Bombs;
                case WeaponKind.Torch: return Subject.Torch;
                // Unarmed and BareHands both map to Fists, so bonuses for Fists apply to either.
                case WeaponKind.Unarmed:
                case WeaponKind.BareHands:
                    return Subject.Fists;
                // An unmapped kind gives None, which Add ignores, so such a weapon adds no kind
                // subject.
                default: return Subject.None;
            }
        }
    }
}
