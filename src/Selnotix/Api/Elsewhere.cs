using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using PassiveTree;
using PassiveTree.Encounters;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Gems;
using PassiveTree.Loot;

namespace Selnotix.Api
{
    /// <summary>
    /// The Great Hall the local player is walking, as data. Every accessor reads the
    /// hall that physically contains the player right now.
    /// </summary>
    public static class Halls
    {
        // The hall whose outer box holds the player this frame, or null outside any.
        private static HallMapRun Here
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null) return null;
                // When hall boxes overlap, the first valid run in Runs wins.
                return HallMapRun.Runs.FirstOrDefault(r =>
                        r != null && r.Valid && r.Inside(p.transform.position));
            }
        }

        /// <summary>True while the player is within a hall's outer box.</summary>
        public static bool Inside => Here != null;

        /// <summary>
        /// True only once the player has reached the grid itself. This is the stricter
        /// reading: a bot or a HUD that moves characters along the hall wants to hold
        /// until the player is genuinely there, not merely in the entrance.
        /// </summary>
        public static bool InDungeon
        {
            get
            {
                // Here is null whenever the player is, so the player is only dereferenced once a
                // hall was found.
                var h = Here; Player p = Player.m_localPlayer;
                return h != null && h.InGrid(p.transform.position);
            }
        }

        /// <summary>The current hall's unlocked level, 0 when the player is not in one.</summary>
        public static int Level => Here?.Level ?? 0;

        /// <summary>
        /// The current hall's status, by its stable machine name. Empty outside a hall.
        /// The names: lobby · launching · ready · active · won · failed · closed.
        /// </summary>
        public static string Status
        {
            get
            {
                var h = Here;
                // The hall's raw integer status is mapped through StatusName, so callers get fixed
                // words, never the enum.
                return h == null ? "" : StatusName(h.Status);
            }
        }

        /// <summary>
        /// A hall's status as this API's stable machine word — the same words Status
        /// returns. Unknown values read as "lobby".
        /// </summary>
        internal static string StatusName(int s) => s switch
        {
            (int)PassiveTree.Encounters.HallMaps.Status.Closed    => "closed",
            (int)PassiveTree.Encounters.HallMaps.Status.Failed    => "failed",
            (int)PassiveTree.Encounters.HallMaps.Status.Won       => "won",
            (int)PassiveTree.Encounters.HallMaps.Status.Active    => "active",
            (int)PassiveTree.Encounters.HallMaps.Status.Ready     => "ready",
            (int)PassiveTree.Encounters.HallMaps.Status.Launching => "launching",
            _                     => "lobby",
        };

        /// <summary>
        /// Internal escape for the Halls API's own mechanics: the hall the player is
        /// standing in, or null. Deliberately not public — it hands back the game's own
        /// types, and this API gives companions words and numbers.
        /// </summary>
        internal static HallMapRun Current => Here;
    }

    /// <summary>
    /// The socket-gem state on the local player: the gems currently slotted into the
    /// player's unlocked cells, and how many of those cells are unlocked. Read-only.
    /// </summary>
    public static class Gems
    {
        /// <summary>Gem ids currently slotted, in no guaranteed order.</summary>
        public static IReadOnlyList<string> Socketed
        {
            get
            {
                Player p = Player.m_localPlayer;
                if (p == null) return new List<string>();
                // Empty cells are skipped, so the count can be lower than OpenCells.
                return GemPlayer.State.Cells.Values
                    .Where(g => g != null).Select(g => g.Def.Id).ToList();
            }
        }

        /// <summary>Cells the player has unlocked.</summary>
        public static int OpenCells => Player.m_localPlayer == null ? 0
            : GemPlayer.State.Unlocked.Count;
    }

    /// <summary>
    /// The ballista cap the local player is allowed, and how many they currently have
    /// standing.
    /// </summary>
    public static class Ballistas
    {
        /// <summary>The most ballistas this character may stand at once.</summary>
        public static int Limit => Ballista.Limit(Progress.Current?.Stats);

        /// <summary>How many ballistas the local player currently has.</summary>
        public static int Count => Player.m_localPlayer == null ? 0
            : Ballista.Count(Player.m_localPlayer);
    }

    /// <summary>
    /// One author-defined stat: a name the game has nothing to say about, shown the way
    /// the game shows one of its own.
    /// </summary>
    public sealed class CustomAttribute
    {
        /// <summary>Unique, stable, never shown.</summary>
        public string Id;
        /// <summary>What the character panel and the tooltip call it. Show the player this string.</summary>
        public string Text;
        /// <summary>Whether the stored value is a percentage and shows one. Default is flat.</summary>
        public bool Percent;
        /// <summary>A flag stat (on or off, no number). Percent is ignored.</summary>
        public bool Flag;
    }

    /// <summary>
    /// One line as the character panel will show it. This is what <see cref="Attributes.Describe"/>
    /// writes, so the line a tooltip shows is never a second opinion about the number.
    /// </summary>
    public sealed class AttributeRow
    {
        /// <summary>Which attribute this line is about. A custom stat's id or display name both work.</summary>
        public string Attribute;
        /// <summary>The value the player has taken against it.</summary>
        public float Value;
        /// <summary>Flat, increased or more — the form the line is written in. Native when it does not say.</summary>
        public string Form = "native";
        /// <summary>Which subjects the number has been reshaped onto.</summary>
        public List<string> Chips = new List<string>();
    }

    /// <summary>
    /// One item rule, authored as an ordinary affix so the loot tables and the tooltip
    /// pick it up without anything new being built for it.
    /// </summary>
    public sealed class CustomAffix
    {
        /// <summary>Unique among affixes.</summary>
        public string Id;
        /// <summary>The attribute it reads and writes — an id or display name from the table.</summary>
        public string Attribute;
        /// <summary>The lowest item level the affix can roll on.</summary>
        public int MinLevel;
        /// <summary>Prefix or suffix.</summary>
        public bool Prefix = true;
        /// <summary>Where a fresh roll lands, as the number that is shown.</summary>
        public float Min = 1f;
        /// <summary>
        /// The highest value a fresh roll can land on; AddAffix refuses a Max below Min.
        /// </summary>
        public float Max = 1f;
        /// <summary>The step the rolled value moves in.</summary>
        public float Step = 1f;
        /// <summary>Weighting among the item's eligible affixes — relative, like a base weight.</summary>
        public float Weight = 100f;
        /// <summary>The highest item level the affix can roll on.</summary>
        public int MaxLevel = int.MaxValue;
        /// <summary>Item tags that open the door outright.</summary>
        public List<string> ItemTags = new List<string>();
    }

    /// <summary>
    /// Attributes the game never heard of — named stats, written onto the character they
    /// are equipped on.
    /// </summary>
    public static class Attributes
    {
        /// <summary>Register a stat. Logs and returns false on a bad record or a taken id.</summary>
        public static bool Register(CustomAttribute a)
        {
            // A null record logs with a null id, which prints as an empty name.
            if (a == null || string.IsNullOrEmpty(a.Id) || string.IsNullOrEmpty(a.Text)) { Warn(a?.Id, "an id and a text are needed"); return false; }
            // An id that names one of the game's own stats is refused even when CustomStats would
            // accept it.
            if (Enum.IsDefined(typeof(Stat), a.Id) || !CustomStats.Add(a.Id, a.Text, a.Percent, a.Flag)) { Warn(a.Id, "the id is taken"); return false; }
            // Only a successful registration is marked.
            Pov.Mark("attributes");
            return true;
        }

        /// <summary>Every registered id.</summary>
        public static IReadOnlyCollection<string> Registered => CustomStats.Ids.ToList();

        /// <summary>True once Register has taken the id.</summary>
        public static bool IsRegistered(string id) => CustomStats.Find(id, out _);

        /// <summary>The character panel's own words for what one line would mean on that character.</summary>
        public static string Describe(AttributeRow row)
        {
            return TryParse(row, out var m, out _) ? Trees.Plain(StatText.DescribeMod(m)) : "";
        }

        /// <summary>Add an item rule. Logged and becomes nothing on a bad record.</summary>
        public static bool AddAffix(CustomAffix a)
        {
            // Checks run in order, and the first failing one is the reason logged; the attribute
            // must already resolve when the affix is added.
            var reason = a == null || string.IsNullOrEmpty(a.Id) ? "no id"
                : affixes.Exists(x => x.Id == a.Id) ? "the id is taken"
                : !Parse(a.Attribute, out _) ? "unknown attribute " + a.Attribute
                : a.Max < a.Min || a.Step <= 0 || a.Weight <= 0 ? "the numbers do not hold"
                : null;
            if (reason != null) { Warn(a?.Id, reason); return false; }
            affixes.Add(a);
            // Every add rebuilds the catalog view, but rules already in the catalog are skipped,
            // so earlier adds are not duplicated.
            InjectAffixes();
            return true;
        }
        public static void RemoveAffix(string id)
        {
            // The catalog entry stays, only switched off from generation, so items that already
            // carry it still resolve their definition.
            affixes.RemoveAll(x => x.Id == id);
            var def = LootCatalog.Find(Key(id));
            // A later AddAffix with the same id takes the old catalog entry over with its new
            // values and switches generation back on.
            if (def != null) def.Generation = false;
        }

        private static readonly List<CustomAffix> affixes = new List<CustomAffix>();
        // The display name's own catalog id, kept apart from the display name itself so a
        // stat and an item rule never have to share one.
        private static string Key(string id) => "ext." + id;

        // Build the catalog's view of the item rules. Rules already in the catalog are left as they are,
        // unless their entry was switched off by RemoveAffix.
        internal static void InjectAffixes()
        {
            foreach (var r in affixes)
            {
                var old = LootCatalog.Find(Key(r.Id));
                if (old != null && old.Generation) continue;
                // A rule whose attribute does not resolve yet is skipped now and picked up on a
                // later call.
                if (!Parse(r.Attribute, out var stat)) continue;   // registration order is not load order
                var flag = CustomStats.Has((int)stat) && StatText.FormatInfo(stat).Item2;
                var def = new LootCatalog.AffixDef {
                    Id = Key(r.Id),
                    Place = r.Prefix ? LootCatalog.Place.Prefix : LootCatalog.Place.Suffix,
                    Group = Key(r.Id), Families = new[] { Key(r.Id) },   // its own family, never crowds a character's lines out
                    AllowAny = r.ItemTags != null ? r.ItemTags.ToArray() : new string[0],
                    MinLevel = r.MinLevel,
                    MaxLevel = r.MaxLevel,
                    Weight = r.Weight,
                    Target = LootCatalog.Target.Character,
                    AutoText = true,                       // the game words it, scaled percent included
                    Scaled = false,                        // the value is authored AS the number
                    Generation = true,
                    Mods = { new LootCatalog.ModTemplate {
                        // Flag-type custom stats are stored scaled by 0.01, so an authored 1
                        // becomes 0.01.
                        Stat = stat, Form = Form.Native, Scale = flag ? 0.01f : 1f } },
                    Tiers = { new LootCatalog.TierDef {
                        // Each rule gets a single tier whose range and levels come straight from
                        // the record.
                        Id = "T5", Min = r.Min, Max = r.Max, Step = r.Step,
                        MinLevel = r.MinLevel, MaxLevel = r.MaxLevel, Weight = 100f } }
                };
                if (old == null) { LootCatalog.AddAffix(def); continue; }
                // A rule added again after RemoveAffix takes over its switched-off entry in place.
                old.Place = def.Place; old.AllowAny = def.AllowAny;
                old.MinLevel = def.MinLevel; old.MaxLevel = def.MaxLevel; old.Weight = def.Weight;
                old.Mods.Clear(); foreach (var x in def.Mods) old.Mods.Add(x);
                old.Tiers.Clear(); foreach (var x in def.Tiers) old.Tiers.Add(x);
                old.Generation = true;
            }
        }
        /// <summary>Which stat an attribute name points at — a registered custom id (or display name) first, then the game's own list.</summary>
        internal static bool Parse(string name, out Stat stat)
        {
            // A custom id or display name wins over a game stat of the same name.
            return CustomStats.Find(name, out stat) || Stats.Parse(name, out stat);
        }
        /// <summary>The line a row would be, as the game's own record shape — one place to read a row, so a tooltip and the panel cannot disagree.</summary>
        internal static bool TryParse(AttributeRow r, out Mod m, out string why)
        {
            m = default; why = null;
            if (r == null || !Parse(r.Attribute, out var stat)) { why = "unknown attribute " + r?.Attribute; return false; }
            // Only the exact lower-case words flat, increased and more are recognised; anything
            // else, "Flat" included, falls to native.
            var form = (Form)(r.Form == "flat" ? 1 : r.Form == "increased" ? 2 : r.Form == "more" ? 3 : 0);

            var over = new List<Subject>();
            foreach (var word in r.Chips ?? new List<string>())
            {
                // Chips are matched ignoring case; one unknown chip fails the whole row.
                if (!Enum.TryParse<Subject>(word, true, out var sub)) { why = "unknown chip " + word; return false; }
                over.Add(sub);
            }
            // An empty chip list becomes null Overs, not an empty array.
            m = new Mod(stat, r.Value, false) { Form = form, Overs = over.Count > 0 ? over.ToArray() : null };
            return true;
        }

        private static void Warn(string id, string why) => Plugin.Log?.LogWarning("[API] Attributes " + id + ": " + why);
    }
}
