/*
 * Modifier rows from creature kinds and from round zones in the world are reduced into Sums,
 * packed into a string on each creature's ZDO, and read back to change its level, stars, life,
 * damage and drops. Tick runs at most once a second and calls Stamp on each creature. Stamp adds
 * the creature's kind and every zone holding it that its seen list does not yet name, and Write
 * merges that into the stored pack before Act applies the whole result. Factor, hooked into
 * CreatureLevels.Extra, scales life and damage from the same pack, while LootTag, Scope and Extras
 * carry the loot keys into drops. The affix part rolls weighted, tiered affixes, expands them into
 * rows and packs them to a string and back.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree
{
    /// <summary>The content pillar (v1.14.0).  What a Zone leaves in a creature is
    ///     a set of <see cref="Row"/>s.  This file reads them.</summary>
    internal static class ContentRules
    {
        // ---------------------------------------------------------------- modules

        public const string Stars = "stars";
        /// <summary>
        /// Module ids are the keys of Modules and, with a suffix, of Sums.V. AddModule refuses ids
        /// that hold ';', ':', '*' or '=', because these characters separate or mark keys in a
        /// packed string.
        /// </summary>
        public const string BossStars = "boss-stars";
        public const string MaxStars = "max-stars";
        public const string Modifiers = "modifiers";
        public const string StarChance = "star-chance";
        public const string Levels = "levels";
        public const string Life = "enemy-life";
        public const string Damage = "enemy-damage";
        public const string DiffLife = "difficulty-life";
        public const string DiffDamage = "difficulty-damage";
        public const string Quantity = "quantity";
        public const string Rarity = "rarity";
        public const string Extra = "extra";
        public const string Monsters = "monsters";
        public const string Bosses = "bosses";
        public const string ElementMod = "element-mod";

        /// <summary>How a row's value counts.</summary>
        internal enum Form
        {
            /// <summary>
            /// In Sums, Added and Increased rows share the bare module key and are summed. More
            /// rows multiply under a "*" key, and Set rows keep the largest value under a "=" key.
            /// </summary>
            Added = 0,
            Increased = 1,
            More = 2,
            Set = 3,
        }

        /// <summary>One modifier: a module, its value and its form, and for an
        ///     extra row the reward type or the item, for an element row the
        ///     element.</summary>
        internal sealed class Row
        {
            /// <summary>
            /// For an extra row exactly one of Reward and Item must be set, which Valid checks.
            /// Element is read only for element-mod rows.
            /// </summary>
            public string Module;
            /// <summary>
            /// For a module whose Percent is set the value is a fraction that Describe shows times
            /// 100, so 0.25 reads as 25%.
            /// </summary>
            public float Value;
            public Form Form;
            public string Reward;
            public string Item;
            public string Element;
        }

        /// <summary>
        /// Element-mod rows are summed under this key and never under their module's key, and
        /// Sums.Rows strips the "e:" again.
        /// </summary>
        internal static string ElementKey(string family) => "e:" + family;

        /// <summary>Some modules stand for something.  Their Text is the template,
        ///     with <c>{0}</c> the number and <c>{1}</c> the reward or the item.</summary>
        internal sealed class ModuleDef
        {
            public string Id;
            /// <summary>
            /// When set, Describe multiplies Value by 100 before formatting it.
            /// </summary>
            public bool Percent;
            /// <summary>One of the built in modules.  Its Text is then looked up in
            ///     loc (<c>content.module.&lt;id&gt;.&lt;form&gt;</c>) so that a
            ///     mod named <c>modifiers</c> still says what it says.</summary>
            public bool Own;
            /// <summary>
            /// The forms present here are the only forms a row of this module may use, because
            /// Valid refuses any other. Sums.Rows also uses which forms are present to choose
            /// between Increased and Added for a bare key.
            /// </summary>
            public readonly Dictionary<Form, string> Text = new Dictionary<Form, string>();
        }

        /// <summary>
        /// The built-in modules are filled in by the static constructor, and modules of content
        /// mods are added through AddModule. A row whose module is missing here fails Valid and
        /// does not count.
        /// </summary>
        internal static readonly Dictionary<string, ModuleDef> Modules = new Dictionary<string, ModuleDef>();

        /// <summary>
        /// Registers a built-in module with Own set, so that Describe looks up its text in loc. A
        /// later call with the same id overwrites the earlier one.
        /// </summary>
        static ModuleDef M(string id, bool percent, params (Form, string)[] lines)
        {
            var d = new ModuleDef { Id = id, Percent = percent, Own = true };
            foreach (var (f, t) in lines) d.Text[f] = t;
            Modules[id] = d;
            return d;
        }

        /// <summary>
        /// The static constructor runs before any other member of the class is used, so the
        /// built-in ids are already taken when AddModule first runs and a content mod cannot
        /// replace them.
        /// </summary>
        static ContentRules()
        {
            // `{0}` is the Value, as a percentage when Percent is set, `{1}` the
            // reward or the item of an `extra` row.
            M(Stars, false, (Form.Added, "+{0} Stars of enemies"));
            M(BossStars, false, (Form.Added, "+{0} Stars of bosses"));
            M(MaxStars, false, (Form.Added, "+{0} to the maximum Stars of enemies"),
                               (Form.Set, "Enemies have up to {0} Stars"));
            M(Modifiers, false, (Form.Added, "Enemies have +{0} Modifiers"));
            M(StarChance, true, (Form.Increased, "{0}% increased chance of enemy Stars"),
                                (Form.Set, "{0}% chance of each enemy Star"));
            M(Levels, false, (Form.Added, "+{0} to the Level of enemies"),
                             (Form.Set, "Enemies are Level {0}"));
            M(Life, true, (Form.Increased, "{0}% increased enemy Life"),
                          (Form.More, "{0}% more enemy Life"));
            M(Damage, true, (Form.Increased, "{0}% increased enemy Damage"),
                            (Form.More, "{0}% more enemy Damage"));
            M(DiffLife, true, (Form.Set, "Enemy Life grows as at {0}% of the difficulty ladder"));
            M(DiffDamage, true, (Form.Set, "Enemy Damage grows as at {0}% of the difficulty ladder"));
            M(Quantity, true, (Form.Increased, "{0}% increased Quantity of Items found"));
            M(Rarity, true, (Form.Increased, "{0}% increased Rarity of Items found"));
            M(Extra, true, (Form.Added, "{0}% chance for an extra {1}"));
            M(Monsters, true, (Form.Increased, "{0}% more enemies"));
            M(Bosses, false, (Form.Added, "+{0} bosses"));
            M(ElementMod, true, (Form.Added, "{0}% chance for each enemy to gain an extra {1} modifier"));
        }

        /// <summary>Registers a module of a content mod, with its text for the
        ///     Added form.  False when the id is empty, taken or holds a separator.</summary>
        internal static bool AddModule(string id, string text, bool percent)
        {
            // Parse splits parts on ';' and a key from its value at the last ':', and '*' and '='
            // mark the More and Set keys. An id holding one of these characters would be read back
            // as a different key.
            if (string.IsNullOrEmpty(id) || id.IndexOfAny(new[] { ';', ':', '*', '=' }) >= 0
                || Modules.ContainsKey(id))
            {
                return false;
            }

            var d = new ModuleDef { Id = id, Percent = percent };
            // A null text falls back to the id, so Describe still shows something.
            d.Text[Form.Added] = text ?? id;
            Modules[id] = d;
            return true;
        }

        /// <summary>
        /// Checks a single row before it is summed and puts the reason into why. Of(rows) uses it
        /// to drop invalid rows without a message.
        /// </summary>
        internal static bool Valid(Row r, out string why)
        {
            why = null;
            if (r == null || r.Module == null || !Modules.TryGetValue(r.Module, out var d))
            {
                why = "unknown module " + (r != null ? r.Module : null);
                return false;
            }
            if (!d.Text.ContainsKey(r.Form))
            {
                why = r.Module + " has no form " + r.Form;
                return false;
            }
            if (r.Module == Extra)
            {
                // Fails both when neither a reward nor an item is given and when both are given.
                if (string.IsNullOrEmpty(r.Reward) == string.IsNullOrEmpty(r.Item))
                {
                    why = "extra needs a reward type or an item, one of them";
                    return false;
                }
                // Only reward types are checked against a known list here, and item names are not
                // checked.
                if (r.Reward != null && !LootExt.KnownType(r.Reward))
                {
                    why = "unknown reward type " + r.Reward;
                    return false;
                }
                // A ';' in the name would split the packed "x:" or "i:" key into two parts.
                if ((r.Reward ?? r.Item).IndexOf(';') >= 0) { why = "a bad name"; return false; }
            }
            if (r.Module == ElementMod)
            {
                // The element must resolve through ElementHost.Of, and a null element is looked up
                // as the empty string.
                if (ElementHost.Of(r.Element ?? "") == null)
                {
                    why = "element-mod needs an element with a modifier (fire, frost, lightning, poison, spirit)";
                    return false;
                }
            }
            // NaN and infinity are refused so that no sum and no pack ever carries them.
            if (float.IsNaN(r.Value) || float.IsInfinity(r.Value)) { why = "not a number"; return false; }
            return true;
        }

        // ------------------------------------------------------------------- sums

        /// <summary>Everything one copy of a Zone does, reduced.  The packed string
        ///     is what is written on a creature so that a reload means nothing was
        ///     decided again.</summary>
        internal sealed class Sums
        {
            /// <summary>key = "module", "module*", "module=", "x:reward", "i:item",
            ///     "e:element", "c:content", so that contents live in here too.</summary>
            public readonly Dictionary<string, float> V = new Dictionary<string, float>(StringComparer.Ordinal);

            public bool Empty => V.Count == 0;
            /// <summary>
            /// The default matters: "*" keys start from 1 so a product can grow from it, "=" keys
            /// start from float.MinValue, and all other keys start from 0.
            /// </summary>
            public float Get(string key, float none = 0f) => V.TryGetValue(key, out var v) ? v : none;
            public bool Has(string key) => V.ContainsKey(key);

            /// <summary>
            /// The rule for combining values depends on the key. "enemy-life*" with 1.2 and then
            /// 1.5 gives 1.8. "levels=" with 5 and then 3 keeps 5, and a "c:" content flag also
            /// keeps the maximum. Any other key adds, so "quantity" with 0.2 and then 0.3 gives
            /// 0.5. Each rule is commutative and associative, which is why zones merged in any
            /// order give the same result.
            /// </summary>
            public void Put(string key, float v)
            {
                if (key.EndsWith("*")) V[key] = Get(key, 1f) * v;
                else if (key.EndsWith("=") || key.StartsWith("c:")) V[key] = Mathf.Max(Get(key, float.MinValue), v);
                else V[key] = Get(key, 0f) + v;
            }

            /// <summary>One row.  An extra or element row goes to a key of its own,
            ///     never to its Module's key.</summary>
            public void Add(Row r)
            {
                // A reward type goes under "x:" and a named item under "i:", so two different
                // rewards never add up together.
                if (r.Module == Extra) { Put(r.Reward != null ? "x:" + r.Reward : "i:" + r.Item, r.Value); return; }
                if (r.Module == ElementMod) { Put(ElementKey(r.Element), r.Value); return; }
                switch (r.Form)
                {
                    // More is stored as the factor 1 + Value, kept at 0 or above. A Value of 0.5
                    // becomes 1.5, and -1.5 becomes 0, so the factor is never negative.
                    case Form.More: Put(r.Module + "*", Mathf.Max(0f, 1f + r.Value)); break;
                    case Form.Set: Put(r.Module + "=", r.Value); break;
                    // Added and Increased rows both land on the bare key and are summed.
                    default: Put(r.Module, r.Value); break;
                }
            }

            /// <summary>
            /// Merges already reduced sums by the same Put rules. This is correct because a product
            /// of products and a maximum of maxima are still a product and a maximum. Null is
            /// ignored.
            /// </summary>
            public void Add(Sums o)
            {
                if (o == null) return;
                foreach (var kv in o.V) Put(kv.Key, kv.Value);
            }

            /// <summary>
            /// Yields the content ids flagged by "c:" keys, without the prefix.
            /// </summary>
            public IEnumerable<string> Contents()
            {
                foreach (var key in V.Keys) if (key.StartsWith("c:")) yield return key.Substring(2);
            }

            /// <summary>
            /// Keys are sorted ordinally so that equal sums always pack to the same string, and "R"
            /// keeps each float exact through Parse. For example {"quantity":0.2,
            /// "enemy-life*":1.5} packs to "enemy-life*:1.5;quantity:0.2". Empty sums pack to "".
            /// </summary>
            public string Pack()
            {
                if (V.Count == 0) return "";
                var keys = new List<string>(V.Keys);
                keys.Sort(StringComparer.Ordinal);
                var sb = new StringBuilder();
                foreach (var k in keys)
                {
                    if (sb.Length > 0) sb.Append(';');
                    sb.Append(k).Append(':').Append(V[k].ToString("R", CultureInfo.InvariantCulture));
                }
                return sb.ToString();
            }

            /// <summary>
            /// Turns reduced sums back into one row per key. Content flags are skipped, and each
            /// row follows the dictionary's enumeration order rather than a sorted one.
            /// </summary>
            public List<Row> Rows()
            {
                var rs = new List<Row>();
                foreach (var kv in V)
                {
                    var k = kv.Key;
                    if (k.StartsWith("c:")) continue;
                    // The "x:", "i:" and "e:" prefixes are checked before the suffixes, so a
                    // reward or element name ending in '*' or '=' is still read as a reward or
                    // element.
                    if (k.StartsWith("x:")) rs.Add(new Row { Module = Extra, Reward = k.Substring(2), Value = kv.Value });
                    else if (k.StartsWith("i:")) rs.Add(new Row { Module = Extra, Item = k.Substring(2), Value = kv.Value });
                    else if (k.StartsWith("e:")) rs.Add(new Row { Module = ElementMod, Element = k.Substring(2), Value = kv.Value });
                    else if (k.EndsWith("*")) rs.Add(new Row { Module = k.Substring(0, k.Length - 1), Form = Form.More, Value = kv.Value - 1f });
                    else if (k.EndsWith("=")) rs.Add(new Row { Module = k.Substring(0, k.Length - 1), Form = Form.Set, Value = kv.Value });
                    else rs.Add(new Row
                    {
                        Module = k,
                        Value = kv.Value,
                        Form = Modules.TryGetValue(k, out var d) && d.Text.ContainsKey(Form.Increased) && !d.Text.ContainsKey(Form.Added)
                            ? Form.Increased : Form.Added
                    });
                }
                return rs;
            }
        }

        /// <summary>
        /// Caches parsed packs by their string. The returned Sums is shared, so callers must not
        /// change it, and Write copies it into a new Sums before adding.
        /// </summary>
        private static readonly Dictionary<string, Sums> parsed = new Dictionary<string, Sums>(StringComparer.Ordinal);
        /// <summary>
        /// The shared empty Sums returned for an empty pack. Changing it would change every
        /// caller's result.
        /// </summary>
        static readonly Sums none = new Sums();

        /// <summary>
        /// Sums for each creature kind, keyed by prefab name as read through Utils.GetPrefabName in
        /// Stamp.
        /// </summary>
        internal static readonly Dictionary<string, Sums> Kinds = new Dictionary<string, Sums>();
        /// <summary>
        /// Zones by id. The id is also what a creature's seen list records.
        /// </summary>
        internal static readonly Dictionary<string, Zone> Zones = new Dictionary<string, Zone>();
        /// <summary>
        /// Scratch list that At reuses, kept here so that no new list is made on each call.
        /// </summary>
        private static readonly List<string> gone = new List<string>();

        // ------------------------------------------------------------ combination

        internal static Sums Of(IEnumerable<Row> rows, string content = null)
        {
            // Null and invalid rows are dropped without a message. A content id is added as the
            // flag "c:<content>" with value 1.
            var s = new Sums();
            if (rows != null) foreach (var r in rows) if (r != null && Valid(r, out _)) s.Add(r);
            if (!string.IsNullOrEmpty(content)) s.Put("c:" + content, 1f);
            return s;
        }

        internal static Sums Parse(string packed)
        {
            // An empty pack gives the shared empty Sums and is not cached.
            if (string.IsNullOrEmpty(packed)) return none;
            if (parsed.TryGetValue(packed, out var s)) return s;
            s = new Sums();
            foreach (var part in packed.Split(';'))
            {
                // The last ':' is taken because keys such as "x:gear" hold a colon of their own:
                // "x:gear:0.5" gives the key "x:gear" and the value 0.5. A part with no key, or
                // whose value does not parse, is skipped.
                var c = part.LastIndexOf(':');
                // Values go straight into V rather than through Put, because a pack already holds
                // one reduced value per key.
                if (c > 0 && float.TryParse(part.Substring(c + 1), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
                    s.V[part.Substring(0, c)] = v;
            }
            // The cache is cleared whole once it holds more than 512 entries, and the new pack is
            // stored after that. Sums handed out earlier stay usable by whoever holds them.
            if (parsed.Count > 512) parsed.Clear();
            parsed[packed] = s;
            return s;
        }

        // ----------------------------------------------------------------- zones

        internal sealed class Zone
        {
            public string Id;
            public string Content;
            public Vector3 Center;
            public float Radius;
            /// <summary>
            /// When Following is set, the zone's centre is this transform's position. Once the
            /// transform is destroyed, At removes the zone and Stamp skips it.
            /// </summary>
            public Transform Follow;
            public bool Following;
            public Sums Sums;
            /// <summary>A restriction of its own: only a creature it lets pass
            ///     gains what the zone has.</summary>
            public System.Func<Character, bool> Only;

            /// <summary>
            /// Follow is a Unity object, so the null check here also catches a destroyed transform.
            /// </summary>
            public Vector3 At => Following && Follow != null ? Follow.position : Center;

            /// <summary>
            /// Squared distances are compared so no square root is needed, and a point exactly on
            /// the radius counts as held.
            /// </summary>
            public bool Holds(Vector3 p) => (p - At).sqrMagnitude <= Radius * Radius;
        }

        /// <summary>
        /// Replaces any zone with the same id. Creatures whose seen list already names the id do
        /// not count the new zone, because Stamp goes by the id alone.
        /// </summary>
        internal static void Put(Zone z) => Zones[z.Id] = z;

        /// <summary>The sum of every Zone that holds the point.  Several zones add
        ///     up as if they had been made one at a time at that place.  A zone that
        ///     follows a creature that is gone is forgotten here.  Null when no zone
        ///     holds it, so that everything outside of the content layer is just
        ///     what it always was.  When <paramref name="ids"/> is given, the id of
        ///     every zone that held is added to it, so that a mod can tell which of
        ///     its own zones it was.</summary>
        internal static Sums At(Vector3 p, Character c = null, List<string> ids = null)
        {
            // Returns null rather than empty Sums when no zone exists, so callers can tell the
            // point is outside of the content layer.
            if (Zones.Count == 0) return null;
            Sums s = null;
            // Removing while enumerating is not allowed, so the zones that went
            // are remembered and taken out afterwards.
            foreach (var z in Zones.Values)
            {
                // Zones whose transform is gone are gathered here and removed after the loop.
                if (z.Following && z.Follow == null) { gone.Add(z.Id); continue; }
                if (!z.Holds(p)) continue;
                // A zone with a restriction of its own only counts for a creature
                // that it lets pass.
                if (c != null && z.Only != null)
                {
                    bool okz;
                    // A restriction that throws counts as a refusal.
                    try { okz = z.Only(c); } catch { okz = false; }
                    if (!okz) continue;
                }
                // Sums are made only when the first zone holds the point, so the result stays null
                // when no zone counts.
                if (s == null) s = new Sums();
                s.Add(z.Sums);
                ids?.Add(z.Id);
            }
            // Removes the gathered zones after the loop and clears the scratch list for the next
            // call.
            if (gone.Count > 0) { foreach (var id in gone) Zones.Remove(id); gone.Clear(); }
            return s;
        }

        /// <summary>
        /// ZDO keys. Key holds the packed sums, SeenKey the list of counted ids, each followed by
        /// '|' and with "@" standing for the kind, BossKey the boss stars already given, and
        /// LevelKey the level last set.
        /// </summary>
        public const string Key = "pt.cx";
        public const string SeenKey = "pt.cx.seen";
        public const string BossKey = "pt.cx.bs";
        public const string LevelKey = "pt.cx.lv";

        static ZDO Zdo(Character c)
        {
            // Returns null when the creature or its net view is missing or not valid, so readers
            // fall back to the empty Sums.
            var nv = c != null ? c.m_nview : null;
            return nv != null && nv.IsValid() ? nv.GetZDO() : null;
        }

        /// <summary>
        /// Returns the cached, shared Sums, which must be read but not changed.
        /// </summary>
        internal static Sums Of(Character c)
        {
            var zdo = Zdo(c);
            return zdo != null ? Parse(zdo.GetString(Key, "")) : none;
        }

        /// <summary>Only a creature that something decided on is written on: the
        ///     players have their own account, tamed creatures are someone's and
        ///     summons live for a few seconds.</summary>
        internal static bool Subject(Character c) =>
            c != null && !c.IsPlayer() && !c.IsTamed() && !c.IsDead() && !TamingHunting.IsSummoned(c);

        /// <summary>
        /// The Time.time before which Tick does nothing.
        /// </summary>
        private static float next;

        /// <summary>Adds to a creature what its kind and every zone holding it have,
        ///     each only once, and only on the owner.</summary>
        internal static void Stamp(Character c)
        {
            // Returns at once when there is nothing to add.
            if (Kinds.Count == 0 && Zones.Count == 0) return;
            if (!Subject(c)) return;
            var nview = c.m_nview;
            // Unlike Give, Stamp never claims ownership: a creature owned elsewhere is stamped by
            // its owner's own tick.
            if (nview == null || !nview.IsValid() || !nview.IsOwner()) return;
            var zdo = nview.GetZDO();

            // What was already counted is remembered, so that the tick adds a
            // kind or a zone to a creature once.
            var seen = zdo.GetString(SeenKey, "");
            // Stays null until the kind or some zone adds something, so that an unchanged creature
            // is not written.
            Sums add = null;
            // "@" is written only when the prefab has an entry in Kinds. A kind registered later
            // is therefore still found on a later tick.
            if (Kinds.Count > 0 && !Seen(seen, "@"))
                if (Kinds.TryGetValue(Utils.GetPrefabName(c.gameObject), out var fixedRows))
                {
                    add = new Sums();
                    add.Add(fixedRows);
                    seen += "@|";
                }
            if (Zones.Count > 0)
            {
                foreach (var z in Zones.Values)
                {
                    if (z.Following && z.Follow == null) continue;
                    // The seen list "@|z1|" holds "z1", matched by "|z1|", but not "z", because
                    // "|z|" is not found and the list does not start with "z|".
                    if (Seen(seen, z.Id) || !z.Holds(c.transform.position)) continue;
                    // An area zone's own restriction applies here as well.
                    if (z.Only != null)
                    {
                        bool ok; try { ok = z.Only(c); } catch { ok = false; }
                        if (!ok) continue;
                    }
                    if (add == null) add = new Sums();
                    add.Add(z.Sums);
                    // The id is recorded even though the sums are only written below, and Write
                    // stores both together.
                    seen += z.Id + "|";
                }
            }
            // When nothing is new, nothing is written, so the ZDO stays untouched.
            if (add == null) return;
            Write(c, zdo, add, seen);
        }

        /// <summary>Whether the id is already in the seen list.  Every id is
        ///     followed by "|", so that one id cannot be found inside another.</summary>
        private static bool Seen(string seen, string id) =>
            seen.Length > 0 && (seen.StartsWith(id + "|") || seen.Contains("|" + id + "|"));

        /// <summary>Adds sums to a creature that already stands, claiming its
        ///     ownership if needed.  False when it is no subject, nothing is given
        ///     or it cannot be owned.</summary>
        internal static bool Give(Character c, Sums add)
        {
            // Refuses empty sums as well, so a creature's data is never rewritten for nothing.
            if (!Subject(c) || add == null || add.Empty) return false;
            var nview = c.m_nview;
            if (nview == null || !nview.IsValid()) return false;
            // Only the owner may write the creature's data.
            if (!nview.IsOwner()) nview.ClaimOwnership();
            // Claiming may not take effect at once, so ownership is checked again.
            if (!nview.IsOwner()) return false;
            var zdo = nview.GetZDO();
            // The seen list is passed on unchanged, so sums that are given mark no zone or kind.
            // Giving the same sums twice adds them twice.
            Write(c, zdo, add, zdo.GetString(SeenKey, ""));
            return true;
        }

        static void Write(Character c, ZDO zdo, Sums add, string seen)
        {
            // Parse returns a shared, cached object, so the stored sums are merged into a new Sums
            // instead of being changed in place.
            var sums = new Sums();
            sums.Add(Parse(zdo.GetString(Key, "")));
            // Merges by the Put rules: stored "stars:1" with an added "stars:1" gives "stars:2".
            sums.Add(add);
            zdo.Set(Key, sums.Pack());
            zdo.Set(SeenKey, seen);
            // Act applies the whole merged result and not only the part just added.
            Act(c, zdo, sums);
        }

        static void Act(Character c, ZDO zdo, Sums s)
        {
            try
            {
                // lv is the added level and set the Set level. A set level is used only when it is
                // above zero.
                var lv = Mathf.RoundToInt(s.Get(Levels));
                var set = Mathf.RoundToInt(s.Get(Levels + "="));
                if (lv != 0 || set > 0)
                {
                    // The native level is remembered once, so that removing a zone
                    // gets back to what the level code would pick by itself.
                    var start = zdo.GetInt("pt.cx.lv0", 0);
                    // The native level is read from the ZDO as well, and both values are 0 until
                    // the first time levels are applied.
                    var keep = zdo.GetInt("pt.cx.lvn", 0);
                    // A start of 0 or less means the first levels were never recorded, so they are
                    // read now and stored.
                    if (start <= 0)
                    {
                        start = CreatureLevels.StrengthLevel(c);
                        // When no native level is known, the current strength level stands in for
                        // it.
                        keep = Mathf.Max(CreatureLevels.NativeOf(c), 0);
                        if (keep <= 0) keep = start;
                        zdo.Set("pt.cx.lv0", start);
                        zdo.Set("pt.cx.lvn", keep);
                    }
                    // With no set level, a start of 3 and lv +2 give 5. A set level of 7 with lv
                    // -10 gives 1, because the result never goes below 1.
                    var level = Mathf.Max(1, (set > 0 ? set : start) + lv);
                    // The level is changed only when it differs from the last one written, so
                    // rewriting the same sums does not set it again.
                    if (level != zdo.GetInt(LevelKey, 0))
                    {
                        CreatureLevels.Set(c, level, keep, c.IsBoss());
                        zdo.Set(LevelKey, level);
                    }
                }

                if (c.IsBoss())
                {
                    // Only the increase over the boss stars already given is added to the boss's
                    // current stars. With boss 3 and got 1, two stars are added, and a lower value
                    // gives none.
                    var boss = Mathf.RoundToInt(s.Get(BossStars));
                    var got = zdo.GetInt(BossKey, 0);
                    if (boss > got)
                    {
                        zdo.Set(BossKey, boss);
                        // The cap starts from BossStars.Cap and is then changed by the creature's
                        // own max-stars sums.
                        PassiveTree.BossStars.Give(c, CreatureStars.Of(c) + (boss - got),
                            StarCap(c, PassiveTree.BossStars.Cap));
                    }
                }
                else RarityRoll.Sync(c);

                // Runs on every write, for bosses and for other creatures alike.
                RarityMods.Grant(c);
                // Health and damage are brought up to date again.
                EnemyDifficulty.Ensure(c);
            }
            catch (Exception ex) { LogOnce.Say("[Content]", "a creature's affixes: " + ex.Message, true); }
        }

        /// <summary>The star cap of a creature: a set maximum replaces the world's,
        ///     and the added maximum goes on top.  Never below zero.</summary>
        internal static int StarCap(Character c, int world)
        {
            // With a world cap of 5, "max-stars=" of 3 and "max-stars" of +1, the cap is 4.
            // Without the set value it would be 6. A negative result becomes 0.
            var s = Of(c);
            if (s.Empty) return world;
            var cap = s.Has(MaxStars + "=") ? Mathf.RoundToInt(s.Get(MaxStars + "=")) : world;
            return Mathf.Max(0, cap + Mathf.RoundToInt(s.Get(MaxStars)));
        }

        /// <summary>The rounded value of a module a creature carries, 0 otherwise.
        ///     Nothing else inside has to read the Zdo a second time.</summary>
        internal static int Int(Character c, string key)
        {
            // Returns 0 for a creature without a pack, without reading any sums.
            var s = Of(c);
            return s.Empty ? 0 : Mathf.RoundToInt(s.Get(key));
        }

        /// <summary>The chance of each star.  A set "star-chance=" replaces the
        ///     world's, and the increased chance multiplies it; at most 95%.  Null
        ///     and an empty pack change nothing.</summary>
        internal static float StarStep(Sums s, float world)
        {
            // Only the bare "star-chance" key, which holds the Increased value, multiplies the
            // chance.
            if (s == null || s.Empty) return world;
            var st = s.Has("star-chance=") ? s.Get("star-chance=") : world;
            // A world chance of 0.1 with +0.5 increased gives 0.15. A set chance of 0.4 with +1.0
            // increased gives 0.8, and any result is clamped to 0 to 0.95.
            return Mathf.Clamp(st * (1f + s.Get(StarChance)), 0f, 0.95f);
        }

        /// <summary>The factor on the health or the damage of a creature that
        ///     carries content.  1 for anyone else.</summary>
        static float Factor(Character c, bool hp)
        {
            // Returns 1 without parsing when the creature has no valid ZDO or an empty pack.
            var zdo = Zdo(c);
            if (zdo == null) return 1f;
            var packed = zdo.GetString(Key, "");
            if (packed.Length == 0) return 1f;
            var s = Parse(packed);
            var main = hp ? Life : Damage;
            var diff = hp ? DiffLife : DiffDamage;
            // Increased and More multiply: "enemy-life" 0.5 and "enemy-life*" 1.2 give 1.5 × 1.2 =
            // 1.8. Increased below -100% leaves a factor of 0.
            var f = Mathf.Max(0f, 1f + s.Get(main)) * s.Get(main + "*", 1f);
            // Diff* replaces the difficulty growth, rather than adding to it as a
            // percentage: that is what "difficulty-life 100%" should be read as.
            if (s.Has(diff + "="))
                f *= EnemyDifficulty.StageRatio(c, hp, Mathf.Max(0f, s.Get(diff + "=")));
            return f;
        }

        /// <summary>
        /// Set once Factor is subscribed, so that it is subscribed only once however often Hook
        /// runs.
        /// </summary>
        static bool hooked;

        internal static void Hook()
        {
            // The flag is set before subscribing, so a repeated call returns at once.
            if (hooked) return; hooked = true;
            CreatureLevels.Extra += Factor;
        }

        /// <summary>Once a second, every creature that is not a player is
        ///     stamped with what it has not counted yet.</summary>
        internal static void Tick()
        {
            // Returns early when no kind or zone is registered, and at most one pass runs per
            // second of Time.time.
            if (Zones.Count == 0 && Kinds.Count == 0) return;
            if (Time.time < next) return;
            next = Time.time + 1f;
            var all = Character.GetAllCharacters();
            if (all == null) return;
            for (int i = 0; i < all.Count; i++)
            {
                var c = all[i];
                // Players are skipped here, and Stamp's Subject check also turns away tamed, dead
                // and summoned creatures.
                if (c == null || c.IsPlayer()) continue;
                Stamp(c);
            }
        }

        // ------------------------------------------- what is found in the creature

        /// <summary>The content a creature belongs to by itself: a hall's or a
        ///     monolith's.  Null otherwise.</summary>
        static string OwnContent(Character c)
        {
            // Hall mobs, monolith guards and minions carry a content id whatever zone they stand
            // in.
            if (HallsRun.IsMob(c)) return "pov.halls";
            if (MonolithGuards.GuardKeyOf(c) != null || MonolithBoss.IsMinion(c))
                return "pov.monoliths";
            return null;
        }

        /// <summary>
        /// Only these keys reach drops: quantity, rarity, extra rewards and items, and content
        /// flags. Stars, levels, life and damage do not.
        /// </summary>
        static bool LootKey(string k) =>
            k == Quantity || k == Rarity || k.StartsWith("x:") || k.StartsWith("i:") || k.StartsWith("c:");

        /// <summary>The loot part of a creature's sums, packed, together with the
        ///     content it belongs to and a mimic's rewards.  Empty when there is
        ///     none.</summary>
        internal static string LootTag(Character c)
        {
            try
            {
                // Stamping first means a creature that dies before its first tick still carries
                // its kind and its zones.
                Stamp(c);
                var own = Of(c);
                var owner = OwnContent(c);
                var rt = MimicChests.RewardType(c);
                // Returns "" when there are no sums, no own content and no mimic reward type.
                if (own.Empty && owner == null && rt.Length == 0) return "";
                var loot = new Sums();
                // The values are copied straight into V, because the pack already holds one value
                // per key.
                foreach (var kv in own.V) if (LootKey(kv.Key)) loot.V[kv.Key] = kv.Value;
                if (owner != null) loot.Put("c:" + owner, 1f);
                MimicChests.AddRewards(loot, rt);
                return loot.Pack();
            }
            catch { return ""; }
        }


        // ---------------------------------------------------- what the player carries

        /// <summary>For each content, the stats of the player that count for it,
        ///     by the key they add to.</summary>
        internal static readonly Dictionary<string, Dictionary<string, Stat>> Attrs =
            new Dictionary<string, Dictionary<string, Stat>>();

        /// <summary>The stats under this key count for every content.</summary>
        public const string Any = "encounters";

        /// <summary>What the player's stats add for the given contents and for
        ///     every content.  Empty when no content is given.</summary>
        internal static Sums PlayerSums(Player me, IEnumerable<string> contents)
        {
            // Returns empty sums without reading contents when there is no player or no stat is
            // registered.
            var sum = new Sums();
            if (me == null || Attrs.Count == 0) return sum;
            // The contents are read once into a list, which gets the Any key on top. Empty
            // contents give empty sums, even when Any has stats.
            var keys = new List<string>(contents);
            if (keys.Count == 0) return sum;
            keys.Add(Any);
            foreach (var c in keys)
            {
                if (!Attrs.TryGetValue(c, out var b)) continue;
                foreach (var kv in b)
                {
                    // A stat that reads as zero adds no key at all.
                    var v = ElementalBonuses.Read(me, kv.Value);
                    // Put combines values by the key's rule, so two contents adding to a "*" key
                    // multiply.
                    if (v != 0f) sum.Put(kv.Key, v);
                }
            }
            return sum;
        }

        /// <summary>The sums a drop goes by: the content's own, and what the local
        ///     player adds to its loot.  Quantity and rarity go into the context.
        ///     Null when there is no content.</summary>
        internal static Sums Scope(LootDrops.Context ctx, Sums content, Player me)
        {
            // Returns null when there is no content, so the drop goes by its normal rules.
            if (content == null || content.Empty) return null;
            var all = new Sums();
            all.Add(content);
            // The player's stats are added only when the drop is scored for the local player.
            if (me != null && me == Player.m_localPlayer)
            {
                foreach (var kv in PlayerSums(me, content.Contents()).V)
                    if (LootKey(kv.Key)) all.Put(kv.Key, kv.Value);
            }
            // The quantity is kept at 0 or above: 0.2 plus a quantity of -0.5 gives 0. Rarity is
            // added as it is.
            ctx.Quantity = Mathf.Max(0f, ctx.Quantity + all.Get(Quantity));
            ctx.Rarity += all.Get(Rarity);
            return all;
        }

        /// <summary>The extra rewards and items of the sums.  The whole part of a
        ///     value always drops, the rest is a chance; at most 16 of each.</summary>
        internal static void Extras(LootDrops.Context ctx, Sums all, System.Random rng, List<LootDrops.Reward> into)
        {
            // Collects only the extra reward and item keys of the combined sums.
            if (all == null) return;
            var keys = new List<string>();
            foreach (var k in all.V.Keys)
                if (k.StartsWith("x:") || k.StartsWith("i:")) keys.Add(k);
            // The keys are sorted so that the random rolls are drawn in a fixed order, and the
            // same seed gives the same drops.
            keys.Sort(StringComparer.Ordinal);
            foreach (var k in keys)
            {
                var chance = all.V[k];
                if (chance <= 0f) continue;
                // A chance of 2.3 drops two rewards and a third with 30% chance. The count is
                // capped at 16.
                var count = Mathf.Min(16, Mathf.FloorToInt(chance) + (rng.NextDouble() < chance - Mathf.Floor(chance) ? 1 : 0));
                for (int i = 0; i < count; i++)
                {
                    // "x:coins" makes a coin pile, other "x:" keys make a reward of that type, and
                    // "i:" keys make one of that item.
                    var reward = k == "x:coins" ? LootExt.CoinPile(ctx, rng)
                        : k[0] == 'x' ? LootExt.OfType(k.Substring(2), ctx, rng)
                        : LootExt.OfItem(k.Substring(2), 1, ctx, rng);
                    // A null reward, for example an unknown item, adds nothing.
                    if (reward != null) into.Add(reward);
                }
            }
        }

        /// <summary>The built in reward types' names in prose.</summary>
        private static readonly Dictionary<string, string> rewardNames =
            new Dictionary<string, string>
        {
            { "gear", "piece of equipment" },            { "weapons", "weapon" },
            { "armour", "piece of armour" },             { "jewellery", "piece of jewellery" },
            { "jewels", "jewel" },                       { "gems", "skill gem" },
            { "currency", "currency item" },             { "runes", "rune" },
            { "glyphs", "glyph" },                       { "alloys", "alloy" },
            { "unique", "unique item" },                 { "maps", "treasure map" },
            { "rooms", "hall room" },                    { "coins", "pile of coins" },
            { "essences", "elemental essence" },         { "sigils", "elemental sigil" }
        };

        /// <summary>A reward type's name in prose.  A built in type is looked up
        ///     in loc, a type a content mod registered says what it is called
        ///     there, and any other keeps its own word.</summary>
        internal static string RewardName(string type) =>
            rewardNames.TryGetValue(type ?? "", out var b)
                ? L.Id("content.reward." + type, b)
                : (LootExt.TypeNames.TryGetValue(type ?? "", out var kind) ? kind : type);

        /// <summary>A number without needless decimals.</summary>
        static string N(float f) =>
            f.ToString(f == Mathf.Round(f) ? "0" : "0.#", CultureInfo.InvariantCulture);

        /// <summary>
        /// Fills the module's text for this row's form. Returns "" when the module or form is
        /// unknown.
        /// </summary>
        internal static string Describe(Row r)
        {
            // A null module is looked up as the empty string, so it finds no module and gives "".
            if (r == null || !Modules.TryGetValue(r.Module ?? "", out var d) || !d.Text.TryGetValue(r.Form, out var format))
                return "";
            // Built-in modules look up "content.module.<id>.<form>" with their own text as the
            // fallback. The texts of mod modules are used as they are.
            var text = d.Own ? L.Id("content.module." + d.Id + "." + r.Form.ToString().ToLowerInvariant(), format) : format;
            var what = "";
            if (r.Module == Extra)
            {
                if (r.Reward != null) what = RewardName(r.Reward);
                else
                {
                    // An item's name is its localized shared name when the prefab and localization
                    // are found, and otherwise the raw item id.
                    var p = LootDrops.ItemPrefab(r.Item);
                    var id = p != null ? p.GetComponent<ItemDrop>() : null;
                    what = id != null && Localization.instance != null
                        ? Localization.instance.Localize(id.m_itemData.m_shared.m_name) : r.Item;
                }
            }
            if (r.Module == ElementMod)
            {
                var live = ElementHost.Of(r.Element ?? "");
                // The element's modifier is taken as a number and named through RarityMods. The
                // element id is shown when there is no name.
                var mod = live == null ? 0L : (long)live.Element.Mod;
                what = RarityMods.NameOf((RarityMods.Mod)mod) ?? r.Element;
            }
            // A Life Increased row of 0.25 gives "25% increased enemy Life", and N drops needless
            // decimals, so 12.5 stays 12.5 and 3 stays 3. A template whose braces do not format is
            // returned unfilled.
            try { return string.Format(text, N(d.Percent ? r.Value * 100f : r.Value), what); }
            catch { return text; }
        }

        // ---------------------------------------------------------------- affixes


        /// <summary>
        /// One affix: a name that things can carry, tagged so that filters can be
        /// written against a tag rather than a name, and rows whose values depend on
        /// the tier that was rolled.
        /// </summary>
        internal sealed class AffixDef
        {
            public string Id;
            public string Name;
            /// <summary>
            /// Affixes that share a family, or an id when the family is null, never roll together.
            /// </summary>
            public string Family;
            public int TierCount
            {
                // The longest Tiers array among the rows, and at least 1.
                get
                {
                    var n = 1;
                    foreach (var r in Rows) n = Mathf.Max(n, r.Tiers?.Length ?? 1);
                    return n;
                }
            }
            /// <summary>
            /// An affix with a weight of 0 or less is never rolled.
            /// </summary>
            public float Weight = 100f;
            public HashSet<string> Tags = new HashSet<string>();
            public int MinLevel;
            /// <summary>
            /// The lowest level at which each tier index may roll. A tier beyond the array's end is
            /// always open.
            /// </summary>
            public int[] TierLevels;
            public List<AffixRow> Rows = new List<AffixRow>();
        }

        internal sealed class AffixRow
        {
            public string Module, Reward, Item;
            public Form Form;
            public float[] Tiers;  // the value at each tier of this row
            /// <summary>
            /// When set, the value is the tier's value rounded, with no interpolation by the roll.
            /// </summary>
            public bool Whole;
        }

        /// <summary>Every affix, keyed on id.</summary>
        internal static readonly Dictionary<string, AffixDef> Affixes = new Dictionary<string, AffixDef>();
        /// <summary>
        /// Keeps the order in which ids were first added, so that a weighted pick with the same
        /// seed gives the same affix.
        /// </summary>
        internal static readonly List<string> Order = new List<string>();  // stable order, for rolling

        internal static void Put(AffixDef d)
        {
            // Replacing an affix keeps its place in Order.
            if (!Affixes.ContainsKey(d.Id)) Order.Add(d.Id);
            Affixes[d.Id] = d;
        }

        /// <summary>
        /// Returns whether the id was registered.
        /// </summary>
        internal static bool Drop(string id) { Order.Remove(id); return Affixes.Remove(id); }

        /// <summary>
        /// Tier is 1-based. Roll lies between 0 and 1 and interpolates inside the tier.
        /// </summary>
        internal struct Rolled { public string Id; public int Tier; public float Roll; }

        /// <summary>
        /// With TierLevels {0, 20}, tier index 0 is open at any level of 0 or more, index 1 from
        /// level 20, and index 2 always.
        /// </summary>
        private static bool TierOpen(AffixDef d, int t, int level) => d.TierLevels == null || t >= d.TierLevels.Length || level >= d.TierLevels[t];

        /// <summary>
        /// Draws up to count affixes by weight, in the set's defined order and one of a
        /// family, and for each a tier among the open ones: the tier at index i is drawn
        /// with weight (TierCount - i), so the first tier is the likeliest.  What fits is
        /// passed in, so that content knows nothing about how a mod looks at the rest
        /// of the world.
        /// </summary>
        internal static List<Rolled> Roll(int count, int level, System.Random rng, Func<AffixDef, bool> fits, IEnumerable<Rolled> have = null)
        {
            var made = new List<Rolled>();
            var families = new HashSet<string>();
            // Families of affixes already carried are excluded from the start. Ids that are not
            // registered are ignored.
            if (have != null)
                foreach (var h in have)
                    if (Affixes.TryGetValue(h.Id, out var o)) families.Add(o.Family ?? o.Id);

            for (int k = 0; k < count; k++)
            {
                var eligible = new List<AffixDef>();
                float total = 0f;
                foreach (var key in Order)
                {
                    var d = Affixes[key];
                    // An affix is eligible when its weight is positive, the level is high enough,
                    // its family is unused, the filter accepts it and at least one of its tiers is
                    // open.
                    if (d.Weight <= 0f || level < d.MinLevel) continue;
                    if (families.Contains(d.Family ?? d.Id)) continue;                          // one of a family
                    if (fits != null && !fits(d)) continue;
                    bool tierUp = false;
                    for (int t = 0; t < d.TierCount; t++) tierUp |= TierOpen(d, t, level);
                    if (!tierUp) continue;
                    eligible.Add(d); total += d.Weight;
                }
                // The loop stops early when nothing is eligible, so fewer than count affixes may
                // come back.
                if (eligible.Count == 0) break;

                // Weights of 100 and 50 give a pick in [0, 150). A pick of 120 minus 100 leaves
                // 20, and minus 50 goes below 0, so the second affix is chosen. Starting from the
                // last eligible affix covers a pick that rounding leaves just short of going below
                // 0.
                double pick = rng.NextDouble() * total;
                AffixDef chosen = eligible[eligible.Count - 1];
                foreach (var d in eligible)
                {
                    pick -= d.Weight;
                    if (pick < 0) { chosen = d; break; }
                }

                var n = chosen.TierCount;
                float tierTotal = 0f;
                // With three open tiers the weights are 3, 2 and 1 out of 6, so tier index 0 comes
                // up half the time. Closed tiers add no weight.
                for (int t = 0; t < n; t++) if (TierOpen(chosen, t, level)) tierTotal += n - t;
                int tier = 0;
                double t2 = rng.NextDouble() * tierTotal;
                for (int t = 0; t < n; t++)
                {
                    if (!TierOpen(chosen, t, level)) continue;
                    t2 -= n - t;
                    if (t2 < 0) { tier = t; break; }
                }
                // the roll is rounded to three decimals
                made.Add(new Rolled { Id = chosen.Id, Tier = tier + 1, Roll = (float)Math.Round(rng.NextDouble(), 3) });
                // The chosen family is closed for the remaining draws in this call.
                families.Add(chosen.Family ?? chosen.Id);           // one of a family
            }
            return made;
        }

        /// <summary>
        /// What one rolled affix means at this Tier: the value of the row at that
        /// tier out of the row's own list, interpolated from the tier below by the
        /// roll.  A list shorter than the affix's tier count stands for its highest
        /// tiers.
        /// </summary>
        internal static float Value(AffixRow r, int tier, float roll, int tiers)
        {
            var v = r.Tiers;
            if (v == null || v.Length == 0) return 0f;
            // A row shorter than the affix stands for its highest tiers. With 5 tiers and 3 values
            // the offset is 2, so tier 3 takes index 0 and tier 5 index 2, and tier 1 is clamped
            // to index 0.
            int idx = Mathf.Clamp(tier - 1 - (Mathf.Max(tiers, v.Length) - v.Length), 0, v.Length - 1);
            float hi = v[idx];
            // Below the first value, the lower bound is 80% of it.
            float lo = idx > 0 ? v[idx - 1] : hi * 0.8f;
            // Values {10, 20} at tier 2 with a roll of 0.5 give 15. The result is rounded to three
            // decimals, or to a whole number when Whole is set.
            float f = r.Whole ? hi : lo + (hi - lo) * Mathf.Clamp01(roll);
            return r.Whole ? Mathf.Round(f) : Mathf.Round(f * 1000f) / 1000f;
        }

        /// <summary>
        /// Expanded to concrete rows: one per affix row at its Tier.  What an Area or a
        /// creature then rolls on is exactly rows, as it always was; a rolled affix stops
        /// being an abstraction the moment it is handed over.
        /// </summary>
        internal static List<Row> Rows(IEnumerable<Rolled> rolled)
        {
            // Returns an empty list for null, and ids that are not registered add no rows.
            var made = new List<Row>();
            if (rolled == null) return made;
            foreach (var ro in rolled)
            {
                if (!Affixes.TryGetValue(ro.Id ?? "", out var d)) continue;
                foreach (var r in d.Rows)
                    made.Add(new Row { Module = r.Module, Form = r.Form, Reward = r.Reward, Item = r.Item, Value = Value(r, ro.Tier, ro.Roll, d.TierCount) });
            }
            return made;
        }

        /// <summary>
        /// Marks the current tier order. A string without it is read as the older order.
        /// </summary>
        private const string PackMark = "t2:";

        /// <summary>
        /// The string form of rolled affixes: a mark, then id|tier|roll for each.  A
        /// string without the mark counts its tiers the other way round and is turned
        /// around when it is unpacked.
        /// </summary>
        internal static string Pack(IEnumerable<Rolled> rolled)
        {
            // Rolled {a, 2, 0.5} and {b, 1, 0.25} pack to "t2:a|2|0.5,b|1|0.25". With no affixes,
            // only the mark remains.
            var s = new StringBuilder(PackMark);
            int head = s.Length;
            foreach (var r in rolled)
            {
                if (s.Length > head) s.Append(',');
                s.Append(r.Id).Append('|').Append(r.Tier).Append('|').Append(r.Roll.ToString("R", CultureInfo.InvariantCulture));
            }
            return s.ToString();
        }

        internal static List<Rolled> Unpack(string s)
        {
            var made = new List<Rolled>();
            if (string.IsNullOrEmpty(s)) return made;
            // tiered is true for a string without the mark, which means its tiers must be
            // reversed.
            var tiered = !s.StartsWith(PackMark, StringComparison.Ordinal);
            if (!tiered) s = s.Substring(PackMark.Length);
            // Empty parts are dropped, and a part that does not have three fields with a numeric
            // tier and roll is skipped.
            foreach (var part in s.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var f = part.Split('|');
                if (f.Length != 3 || !int.TryParse(f[1], out var tier)
                    || !float.TryParse(f[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var roll)) continue;
                // An old tier counts the other way round.
                if (tiered && Affixes.TryGetValue(f[0], out var o)) tier = o.TierCount + 1 - Mathf.Clamp(tier, 1, o.TierCount);
                made.Add(new Rolled { Id = f[0], Tier = tier, Roll = roll });
            }
            return made;
        }


    }
}
