/*
 * Lets other plugins register contents, rule modules, creature rules, zones, attributes and
 * affixes, and read their stacked numbers back. Every public entry checks the caller's id and
 * rows, converts the public ContentRow into ContentRules.Row, and stores the result in
 * ContentRules' shared tables (Kinds, Zones, Attrs, Affixes). Most writes then call Ready to hook
 * the rules in and Pov.Mark("content"). Reads come back as a ContentRules.Sums and are turned into
 * rows or single numbers. ContentAnchor keeps a zone's packed rows in an object's ZDO so every
 * client rebuilds the same zone, and Halls reports the Halls of Oaths run that holds the local
 * player.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using PassiveTree;
using PassiveTree.Encounters.HallMaps;
using PassiveTree.Loot;
using Selnotix.Api;

/*
    Outsider entry for CONTENT.

    Another plugin uses this to give its own things numbers that stack with
    the rest of the game: its own kind of encounter, an event, a dungeon.

    Your id comes first in everything you send in: "my.mod.fog".
 */

namespace Selnotix.Api
{
    public static class Content
    {
        /// <summary>
        /// Maps each content id to its display name, seeded with three built-in entries. Register
        /// only adds entries and rejects duplicates, including these three. Sums keeps a content id
        /// only if it is a key here.
        /// </summary>
        static readonly Dictionary<string, string> contents = new Dictionary<string, string>
        {
            {"pov.halls",     "the Halls of Oaths"},
            {"pov.monoliths", "Monolith events"},
            {"encounters",    "encounters"}};

        /// <summary>
        /// Logs the warning and returns its own argument. That argument is always a concatenated,
        /// non-null string, so callers write Bad(...) == null to log and return false in one
        /// expression.
        /// </summary>
        static string Bad(string what)
        { PassiveTree.Plugin.Log?.LogWarning("[API] Content: " + what); return what; }

        /// <summary>
        /// Hook comes before Ensure. Nearly every write and every affix read calls this, so the
        /// rules are in place before the first stored value is used.
        /// </summary>
        static void Ready() { ContentRules.Hook(); ContentPool.Ensure(); }

        /// <summary>
        /// Needs at least one dot and none of these six characters. For example, "my.mod.fog"
        /// passes, while "fog" and "my.mod:fog" fail. The keys built in Read and More use ':' and
        /// '*', and excluding those characters keeps an id from looking like one of them.
        /// </summary>
        static bool OwnId(string id)
            => !string.IsNullOrEmpty(id) && id.Contains(".") && id.IndexOfAny(new [] {';', ':', '|', ',', '*', '='}) < 0;

        /// <summary>
        /// A null row maps to null, and an empty Reward or Item becomes null, so "" and null mean
        /// the same thing downstream. Form is cast by its numeric value, so both enums must keep
        /// the same order.
        /// </summary>
        static ContentRules.Row In(ContentRow r) => r == null ? null : new ContentRules.Row
        { Module = r.Module, Value = r.Value, Form = (ContentRules.Form) r.Form, Reward = string.IsNullOrEmpty(r.Reward) ? null : r.Reward, Item = string.IsNullOrEmpty(r.Item) ? null : r.Item };

        /// <summary>
        /// The reverse of In, except that a null Reward or Item stays null rather than turning back
        /// into "".
        /// </summary>
        static ContentRow Out(ContentRules.Row r) => new ContentRow
        { Module = r.Module, Value = r.Value, Form = (ContentForm) r.Form, Reward = r.Reward, Item = r.Item };

        /// <summary>
        /// A null sequence counts as valid. The check stops at the first row ContentRules.Valid
        /// rejects and logs the reason prefixed with where, and the caller then stores nothing.
        /// </summary>
        static bool Check(IEnumerable<ContentRow> rows, string where)
        {
            foreach (var row in rows ?? Enumerable.Empty<ContentRow>())
                if (!ContentRules.Valid(In(row), out var why)) { Bad(where + ": " + why); return false; }
            return true;
        }

        /// <summary>
        /// Null rows are skipped here, though Check still passes them to Valid. A content id that
        /// is not registered is dropped to null, so the sums carry no content tag instead of
        /// failing.
        /// </summary>
        internal static ContentRules.Sums Sums(IEnumerable<ContentRow> rows, string content)
        {
            var convert = new List<ContentRules.Row>();
            foreach (var row in rows ?? Enumerable.Empty<ContentRow>()) if (row != null) convert.Add(In(row));
            return ContentRules.Of(convert, content != null && contents.ContainsKey(content) ? content : null);
        }

        /// <summary>
        /// A null Sums gives an empty list, so callers never get null back.
        /// </summary>
        static List<ContentRow> Rows(ContentRules.Sums s)
            => s == null ? new List<ContentRow>() : s.Rows().Select(Out).ToList();

        // ---- rules ----------------------------------------------------------

        public static IReadOnlyCollection<string> Modules => ContentRules.Modules.Keys.ToList();

        public static bool AddModule(string id, string text, bool percent = false)
        {
            // Fails either when the id is not the caller's own or when ContentRules.AddModule
            // returns false. Only a success marks the content.
            if (!OwnId(id) || !ContentRules.AddModule(id, text, percent))
                return Bad("a module needs a free id with your mod's name first: my.mod.fog") == null;
            Pov.Mark("content"); return true;
        }

        /// <summary>
        /// A null row gives "". The list form below drops every empty description.
        /// </summary>
        public static string Describe(ContentRow row) => row == null ? "" : ContentRules.Describe(In(row));
        public static List<string> Describe(IEnumerable<ContentRow> rows)
            => (rows ?? Enumerable.Empty<ContentRow>()).Select(Describe).Where(t => t.Length > 0).ToList();

        // ---- contents -------------------------------------------------------

        public static bool Register(ContentDef def)
        {
            // The "pov." prefix is kept for this mod's own contents, so an outside id that starts
            // with it is refused even if it contains a dot.
            if (def == null || !OwnId(def.Id) || string.IsNullOrEmpty(def.Name) || def.Id.StartsWith("pov."))
                return Bad("a content needs an id with your mod's name first and a name") == null;
            if (contents.ContainsKey(def.Id)) return Bad(def.Id + ": the id is taken") == null;
            contents[def.Id] = def.Name;
            Ready(); Pov.Mark("content"); return true;
        }

        public static IReadOnlyCollection<string> Contents => contents.Keys.ToList();
        public static string NameOf(string contentId)
            => contentId != null && contents.TryGetValue(contentId, out var n) ? n : null;

        /// <summary>
        /// Replaces any rules the prefab had. The checks run in order: prefab, then the empty case,
        /// then the content id, then the rows.
        /// </summary>
        public static bool SetCreature(string prefab, string contentId, params ContentRow[] rows)
        {
            if (string.IsNullOrEmpty(prefab)) return Bad("no creature prefab") == null;
            // An empty or null row list is how a caller clears a creature's rules. It returns true
            // even when nothing was registered for that prefab.
            if (rows == null || rows.Length == 0) { ContentRules.Kinds.Remove(prefab); return true; }
            if (contentId != null && !contents.ContainsKey(contentId))
                return Bad(prefab + ": unknown content " + contentId + " (Register it first)") == null;
            if (!Check(rows, prefab)) return false;
            ContentRules.Kinds[prefab] = Sums(rows, contentId);
            Ready(); Pov.Mark("content"); return true;
        }

        public static bool HasCreature(string prefab) => prefab != null && ContentRules.Kinds.ContainsKey(prefab);

        public static bool Give(Character creature, string contentId, params ContentRow[] rows)
        {
            // Unlike SetCreature, null rows fail here instead of clearing anything. This call also
            // does not mark the content; the result is whatever ContentRules.Give returns.
            if (creature == null || rows == null || !Check(rows, "Give")) return false;
            if (contentId != null && !contents.ContainsKey(contentId))
                return Bad("Give: unknown content " + contentId) == null;
            Ready(); return ContentRules.Give(creature, Sums(rows, contentId));
        }

        public static List<ContentRow> Of(Character creature) => Rows(ContentRules.Of(creature));
        public static List<string> ContentsOf(Character creature) => ContentRules.Of(creature).Contents().ToList();

        /// <summary>
        /// A missing module reads as 0, because the sums are read with a default of 0.
        /// </summary>
        public static float Number(Character creature, string module, string reward = null)
            => Read(ContentRules.Of(creature), module, reward);
        public static float Number(Vector3 position, string module, string reward = null)
            => Read(ContentRules.At(position, null, null), module, reward);
        /// <summary>
        /// Reads the module's "*" key with a default of 1, so a creature with no rows for that
        /// module gets a factor of 1.
        /// </summary>
        public static float More(Character creature, string module) => ContentRules.Of(creature).Get(module + "*", 1f);
        static float Read(ContentRules.Sums s, string module, string reward)
        {
            if (s == null || module == null) return 0f;
            // "extra" is keyed per reward type and adds the "x:" and "i:" entries. For example,
            // with 2 under "x:R" and 3 under "i:R", the result for reward R is 5. Without a reward
            // type it is always 0.
            return module == "extra" ? (reward == null ? 0f : s.Get("x:" + reward, 0f) + s.Get("i:" + reward, 0f))
                                     : s.Get(module, 0f);
        }

        // ---- stars for what a content spawns --------------------------------

        public static int StarCap(Character creature) => ContentRules.StarCap(creature, WorldMaxStars);
        public static void RollStars(Character creature)
        {
            // Stamp runs before the roll, so the creature is marked before its stars are rolled.
            if (creature != null) { ContentRules.Stamp(creature); RarityRoll.RollStars(creature, 3); }
        }

        // ---- zones ----------------------------------------------------------

        public static bool AddZone(ContentZone zone)
        {
            // A zone is refused when its id is not the caller's own, when its content is
            // unregistered, when its radius is zero or less, or when any row fails Check. Null
            // rows pass and give empty sums.
            if (zone == null || !OwnId(zone.Id))
                return Bad("a zone needs an id with your mod's name first: my.mod.rift.17") == null;
            if (zone.ContentId != null && !contents.ContainsKey(zone.ContentId))
                return Bad(zone.Id + ": unknown content " + zone.ContentId + " (Register it first)") == null;
            if (zone.Radius <= 0 || !Check(zone.Rows, zone.Id)) return false;
            // Following is true exactly when a Follow transform is given.
            ContentRules.Put(new ContentRules.Zone
            { Id = zone.Id, Content = zone.ContentId, Center = zone.Center, Radius = zone.Radius, Follow = zone.Follow,
              Following = zone.Follow != null, Sums = Sums(zone.Rows, zone.ContentId), Only = zone.Only });
            Ready(); Pov.Mark("content"); return true;
        }

        /// <summary>
        /// Returns false both for a null id and for an id that is not present.
        /// </summary>
        public static bool RemoveZone(string id) => id != null && ContentRules.Zones.Remove(id);
        public static IReadOnlyCollection<string> Zones => ContentRules.Zones.Keys.ToList();

        /// <summary>
        /// ContentRules.At fills the list it is given with the ids of the zones that cover the
        /// position.
        /// </summary>
        public static List<string> ZonesAt(Vector3 position)
        { var ids = new List<string>(); ContentRules.At(position, null, ids); return ids; }

        public static List<ContentRow> RowsAt(Vector3 position) => Rows(ContentRules.At(position, null, null));

        /// Keeps its rows on an object, so every client reads the same live
        /// area. The object needs a ZNetView.
        public static ContentAnchor Anchor(GameObject on, float radius, string contentId = null, params ContentRow[] rows)
        {
            // The anchor keeps its data in the ZNetView's ZDO, so without one nothing could be
            // shared and null is returned.
            if (on == null || on.GetComponent<ZNetView>() == null)
            { Bad("Anchor: the object needs a ZNetView"); return null; }
            // Reuses an existing anchor instead of adding a second one, so repeated calls update a
            // single zone.
            ContentAnchor a = on.GetComponent<ContentAnchor>() ?? on.AddComponent<ContentAnchor>();
            a.Radius = radius;
            // The radius is always overwritten. The content id and rows are kept unless new ones
            // are passed, so a call without rows only changes the radius field.
            if (contentId != null) a.ContentId = contentId;
            if (rows != null && rows.Length > 0) a.Set(rows);
            Ready(); Pov.Mark("content"); return a;
        }

        internal static bool Known(string contentId) => contentId != null && contents.ContainsKey(contentId);
        /// <summary>
        /// Returns null when any row is invalid, which ContentAnchor.Set takes as failure. An
        /// unregistered content id is dropped by Sums.
        /// </summary>
        internal static string Packed(IEnumerable<ContentRow> rows, string contentId)
        { if (!Check(rows, "anchor")) return null; return Sums(rows, contentId).Pack(); }

        // ---- attributes -----------------------------------------------------

        /// One number a content can carry, shown with its own name. Register
        /// it first, then ask for its code; every following call is the same
        /// code.
        public static string Attribute(string contentId, string module, string reward = null)
        {
            // The content must be registered before an attribute can exist for it.
            if (!Known(contentId)) { Bad("Attribute: unknown content " + contentId); return null; }
            if (module == null || !ContentRules.Modules.TryGetValue(module, out var def))
            { Bad("Attribute: unknown module " + module); return null; }
            bool extra = module == "extra";
            if (extra && !LootExt.KnownType(reward)) { Bad("Attribute: extra needs a reward type (" + reward + ")"); return null; }
            // Prefers an Added text over an Increased one. A module that only has a Set text
            // cannot be added to by a character, so it is refused on the next line.
            ContentRules.Form form = def.Text.ContainsKey(ContentRules.Form.Added) ? ContentRules.Form.Added
                                   : def.Text.ContainsKey(ContentRules.Form.Increased) ? ContentRules.Form.Increased
                                   : ContentRules.Form.Set;
            if (form == ContentRules.Form.Set) { Bad("Attribute: " + module + " only sets a number, a character cannot add to it"); return null; }
            // For example, content "my.mod.rift" with module "extra" and reward R gives key "x:R"
            // and code "my.mod.rift.extra.R". Module "m" gives key "m" and code "my.mod.rift.m".
            string key = extra ? "x:" + reward : module, code = contentId + "." + module + (extra ? "." + reward : "");
            if (!ContentRules.Attrs.TryGetValue(contentId, out var named)) ContentRules.Attrs[contentId] = named = new Dictionary<string, Stat>();
            // A second request for the same key returns the same code without registering anything
            // again.
            if (named.ContainsKey(key)) return code;
            string text = def.Text[form];
            if (extra) text = text.Replace("{1}", ContentRules.RewardName(reward));
            // Drops the percent sign after "{0}", because def.Percent is passed to CustomStats
            // separately, and appends the content's display name.
            text = text.Replace("{0}%", "{0}") + " in " + contents[contentId];
            // Reuses a stat that already has this code. Otherwise it adds one and looks it up
            // again, and either step failing is reported as a collision.
            if (!CustomStats.Find(code, out var stat))
                if (!CustomStats.Add(code, text, def.Percent, false) || !CustomStats.Find(code, out stat))
                { Bad("Attribute: " + code + " collides with another attribute"); return null; }
            named[key] = stat; Ready(); Pov.Mark("content"); return code;
        }

        /// <summary>
        /// Rebuilds the codes from the stored keys with the same rule as Attribute. An "x:R" key
        /// becomes contentId + ".extra.R".
        /// </summary>
        public static List<string> Attributes(string contentId)
            => contentId != null && ContentRules.Attrs.TryGetValue(contentId, out var all)
                ? all.Keys.Select(k => contentId + "." + (k.StartsWith("x:") ? "extra." + k.Substring(2) : k)).ToList()
                : new List<string>();

        // ---- affixes --------------------------------------------------------

        /// What this player's own gear adds in the content you name, as the
        /// same rows a zone would give.
        public static List<ContentRow> PlayerRows(string contentId, Player player = null)
        {
            // Uses the local player when none is passed. It returns an empty list when there is no
            // player or the content is not registered.
            Player p = player ?? Player.m_localPlayer;
            return p == null || !Known(contentId) ? new List<ContentRow>() : Rows(ContentRules.PlayerSums(p, new[] { contentId }));
        }

        /// Registers an affix: its own entry in the roll, with its own tier
        /// roll. Returns whether it went in.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static bool AddAffix(ContentAffix affix)
        {
            // NoInlining keeps this method as its own stack frame, so GetCallingAssembly reports
            // the plugin that called it. ApiTiers.Old uses that assembly to decide how the tier
            // arrays it passes in and out are read.
            bool old = ApiTiers.Old(Assembly.GetCallingAssembly());
            if (affix == null || !OwnId(affix.Id) || affix.Id.StartsWith("pov."))
                return Bad("an affix needs an id with your mod's name first: my.mod.frozen") == null;
            if (affix.Rows == null || affix.Rows.Count == 0) return Bad(affix.Id + ": no rows") == null;
            var d = new ContentRules.AffixDef
            { Id = affix.Id, Name = string.IsNullOrEmpty(affix.Name) ? affix.Id : affix.Name, Family = affix.Family,
              Weight = affix.Weight, MinLevel = affix.MinLevel, TierLevels = ApiTiers.ArrayIn(affix.TierLevels, old) };
            foreach (string t in affix.Tags ?? new List<string>()) d.Tags.Add(t);
            foreach (var r in affix.Rows)
            {
                // Every row needs tiers. One bad row makes the whole affix fail before
                // ContentRules.Put, so nothing is stored in part.
                if (r == null || r.Tiers == null || r.Tiers.Length == 0) return Bad(affix.Id + ": a row needs its tiers") == null;
                // Checks the row with one sample value: the first tier when old is set, otherwise
                // the last.
                var row = new ContentRules.Row { Module = r.Module, Form = (ContentRules.Form) r.Form, Reward = string.IsNullOrEmpty(r.Reward) ? null : r.Reward,
                                                 Item = string.IsNullOrEmpty(r.Item) ? null : r.Item, Value = r.Tiers[old ? 0 : r.Tiers.Length - 1] };
                if (!ContentRules.Valid(row, out var why)) return Bad(affix.Id + ": " + why) == null;
                d.Rows.Add(new ContentRules.AffixRow { Module = row.Module, Form = row.Form, Reward = row.Reward, Item = row.Item,
                    Tiers = ApiTiers.ArrayIn(r.Tiers, old), Whole = r.Whole });
            }
            // Hook and pool are ready before ContentRules.Put stores the definition.
            Ready(); ContentRules.Put(d); Pov.Mark("content"); return true;
        }

        /// <summary>
        /// Ids with the "pov." prefix cannot be removed.
        /// </summary>
        public static bool RemoveAffix(string id) => id != null && !id.StartsWith("pov.") && ContentRules.Drop(id);

        public static List<ContentAffix> Affixes
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get
            {
                bool old = ApiTiers.Old(Assembly.GetCallingAssembly());
                Ready();
                // Follows ContentRules.Order and converts each tier array back into the caller's
                // form.
                return ContentRules.Order.Select(id => Info(ContentRules.Affixes[id], old)).ToList();
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ContentAffix Affix(string id)
        {
            bool old = ApiTiers.Old(Assembly.GetCallingAssembly());
            Ready(); return id != null && ContentRules.Affixes.TryGetValue(id, out var d) ? Info(d, old) : null;
        }

        static ContentAffix Info(ContentRules.AffixDef d, bool old) => new ContentAffix
        {
            Id = d.Id, Name = L.Id("content.affix." + d.Id, d.Name), Family = d.Family, Weight = d.Weight, MinLevel = d.MinLevel, TierLevels = ApiTiers.ArrayOut(d.TierLevels, old),
            Tags = d.Tags.ToList(), Rows = d.Rows.Select(r => new ContentAffixRow { Module = r.Module, Form = (ContentForm) r.Form, Reward = r.Reward, Item = r.Item, Tiers = ApiTiers.ArrayOut(r.Tiers, old), Whole = r.Whole }).ToList()
        };

        /// Rolls an item's random mods: up to "count" affixes that all carry
        /// every one of "tags". "have" is what it already carries. The seed
        /// decides it, so another machine or run rolls the same item again.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<RolledAffix> RollAffixes(int count, int level, int seed, params string[] tags)
            => Roll(count, level, seed, null, tags, ApiTiers.Old(Assembly.GetCallingAssembly()));
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<RolledAffix> RollAffixes(int count, int level, int seed, IEnumerable<RolledAffix> have, params string[] tags)
            => Roll(count, level, seed, have, tags, ApiTiers.Old(Assembly.GetCallingAssembly()));
        /// <summary>
        /// The seed fixes System.Random, so the same seed, level, tags and existing affixes roll
        /// the same list as long as the same affixes are registered. Null or empty tags let every
        /// affix in, and otherwise an affix must carry all of them.
        /// </summary>
        static List<RolledAffix> Roll(int count, int level, int seed, IEnumerable<RolledAffix> have, string[] tags, bool old)
        {
            Ready();
            return ContentRules.Roll(count, level, new System.Random(seed),
                        d => tags == null || tags.All(t => d.Tags.Contains(t)), In(have, old))
                .Select(a => Out(a, old)).ToList();
        }

        /// <summary>
        /// An unknown id counts as 0 tiers when tiers are converted in or out.
        /// </summary>
        static int Count(string id) => id != null && ContentRules.Affixes.TryGetValue(id, out var d) ? d.TierCount : 0;

        /// <summary>
        /// ToList builds the converted list at once, and a null sequence becomes empty.
        /// </summary>
        static IEnumerable<ContentRules.Rolled> In(IEnumerable<RolledAffix> rolled, bool old)
            => (rolled ?? Enumerable.Empty<RolledAffix>()).Select(a => new ContentRules.Rolled { Id = a.Id, Tier = ApiTiers.ContentIn(a.Tier, Count(a.Id), old), Roll = a.Roll }).ToList();

        static RolledAffix Out(ContentRules.Rolled a, bool old)
            => new RolledAffix { Id = a.Id, Tier = ApiTiers.ContentOut(a.Tier, Count(a.Id), old), Roll = a.Roll };

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<ContentRow> RowsOf(IEnumerable<RolledAffix> rolled)
        {
            bool old = ApiTiers.Old(Assembly.GetCallingAssembly());
            Ready(); return ContentRules.Rows(In(rolled, old)).Select(Out).ToList();
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Describe(RolledAffix affix)
        {
            bool old = ApiTiers.Old(Assembly.GetCallingAssembly());
            // An unknown affix id gives "".
            Ready(); if (affix.Id == null || !ContentRules.Affixes.TryGetValue(affix.Id, out var d)) return "";
            int tier = ApiTiers.ContentIn(affix.Tier, d.TierCount, old);
            var lines = ContentRules.Rows(new[] { new ContentRules.Rolled { Id = affix.Id, Tier = tier, Roll = affix.Roll } }).Select(ContentRules.Describe);
            // Shows "(T" + tier + ")" only when the affix has more than one tier, using the
            // converted tier, and joins the row texts with "; ".
            return L.Id("content.affix." + d.Id, d.Name) + (d.TierCount > 1 ? " (T" + tier + ")" : "") + ": " + string.Join("; ", lines.ToArray());
        }

        // ---- what an enemy carries -------------------------------------------

        /// Packs what a creature carries into one line a ZDO or a message
        /// keeps; Unpack gives the list back on every machine.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static string Pack(IEnumerable<RolledAffix> rolled)
        { bool old = ApiTiers.Old(Assembly.GetCallingAssembly()); Ready(); return ContentRules.Pack(In(rolled, old)); }
        /// <summary>
        /// Converts tiers back into the caller's form, so a plugin reads the same numbers it
        /// packed.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static List<RolledAffix> Unpack(string packed)
        { bool old = ApiTiers.Old(Assembly.GetCallingAssembly()); Ready(); return ContentRules.Unpack(packed).Select(a => Out(a, old)).ToList(); }

        // ---- the setting these read -------------------------------------------

        public static int WorldMaxStars => RarityRoll.MaxStars == null ? 2 : RarityRoll.MaxStars.Value;
        public static float WorldStarChance => RarityRoll.Chance();
        public static float WorldLifeScale => EnemyDifficulty.HealthScale == null ? 1f : EnemyDifficulty.HealthScale.Value;
        public static float WorldDamageScale => EnemyDifficulty.DamageScale == null ? 1f : EnemyDifficulty.DamageScale.Value;
    }

    /// Keeps an area's content rows on an object. Every client reads the same
    /// live area off the object's own data; the rows stay until they are
    /// cleared or the object goes.
    public sealed class ContentAnchor : MonoBehaviour
    {
        /// <summary>
        /// Used as the radius when the ZDO does not yet hold one.
        /// </summary>
        public float Radius = 30f;
        public string ContentId;

        /// <summary>
        /// The ZDO keys that hold the packed rows and the radius, and that every client reads.
        /// </summary>
        const string RowsKey = "pt.cx.zone", RadiusKey = "pt.cx.zone.r";
        /// <summary>
        /// seen holds the last rows-and-radius pair that was applied, zone holds this anchor's zone
        /// id, and next holds the time of the next poll.
        /// </summary>
        ZNetView view; string seen, zone; float next;
        void Awake() { view = GetComponent<ZNetView>(); }

        /// Passing nothing clears them.
        public bool Set(params ContentRow[] rows)
        {
            // Fetched here again in case Set runs while the view is still unset.
            if (view == null) view = GetComponent<ZNetView>();
            if (view == null || !view.IsValid()) return false;
            // The content id is packed only if it is registered. A failed row check returns false
            // and writes nothing.
            string packed = Content.Packed(rows, Content.Known(ContentId) ? ContentId : null);
            if (packed == null) return false;
            // Only the ZDO's owner writes. If claiming ownership does not take, Set fails without
            // writing anything.
            if (!view.IsOwner()) view.ClaimOwnership();
            if (!view.IsOwner()) return false;
            view.GetZDO().Set(RowsKey, packed);
            view.GetZDO().Set(RadiusKey, Radius);
            // Applies the change at once instead of waiting up to a second for the next poll.
            next = 0f; Look(); return true;
        }

        /// <summary>
        /// Polls the ZDO once a second, so rows another client wrote turn into a local zone.
        /// </summary>
        void Update() { if (Time.time >= next) { next = Time.time + 1f; Look(); } }
        void Look()
        {
            if (view == null || !view.IsValid()) return;
            var zdo = view.GetZDO();
            string packed = zdo.GetString(RowsKey, ""); float radius = zdo.GetFloat(RadiusKey, Radius);
            // Rows and radius form one key, so a change to either one rebuilds the zone. For
            // example, rows "p" and radius 30 give "p@30".
            string key = packed + "@" + radius;
            if (key == seen) return; seen = key;
            // Built once from the ZDO's uid, so every machine gives the same object the same zone
            // id.
            zone = zone ?? "anchor." + zdo.m_uid.ToString();
            // Empty rows mean the rows were cleared, so the zone is removed.
            if (packed.Length == 0) { ContentRules.Zones.Remove(zone); return; }
            ContentRules.Hook();
            // Following the transform makes the zone move with the object. The content tag comes
            // from this client's ContentId field.
            ContentRules.Put(new ContentRules.Zone
            { Id = zone, Content = ContentId, Center = transform.position, Radius = radius, Follow = transform, Following = true,
              Sums = ContentRules.Parse(packed) });
        }
        /// <summary>
        /// The zone lives only as long as the object does.
        /// </summary>
        void OnDestroy() { if (zone != null) ContentRules.Zones.Remove(zone); }
    }

    /// What a biome map is about.
    public sealed class TreasureMapInfo
    {
        public string Kind { get; internal set; }
        public string Biome { get; internal set; }
        public int Level { get; internal set; }
        public bool Read { get; internal set; }
    }

    /// Looks into the Halls of Oaths for content of its own: the run is inside
    /// its grid, or standing in its lobby, and which level it is.
    public static class Halls
    {
        static HallMapRun Here
        {
            get
            {
                var p = Player.m_localPlayer; if (p == null) return null;
                // Takes the first valid run whose area holds the local player's position, and null
                // when there is no player.
                return HallMapRun.Runs.FirstOrDefault(r => r != null && r.Valid && r.Inside(p.transform.position));
            }
        }

        public static bool Inside => Here != null;
        /// On the run's grid itself and not standing in its lobby.
        public static bool InDungeon { get { var r = Here; var p = Player.m_localPlayer; return r != null && r.InGrid(p.transform.position); } }
        /// <summary>
        /// Reads 0 when the player is not in any run.
        /// </summary>
        public static int Level => Here?.Level ?? 0;

        /// "", or the run's state in words; an unknown state reads "lobby".
        public static string Status { get { var r = Here; return r == null ? "" : StatusName(r.Status); } }

        internal static string StatusName(int s)
        {
            // Each state number maps to a word, and any value outside 1 to 6 reads "lobby".
            switch (s)
            {
                case 6: return "closed";
                case 5: return "failed";
                case 4: return "won";
                case 3: return "active";
                case 2: return "ready";
                case 1: return "launching";
                default: return "lobby";
            }
        }

        /// The current run, inside or stood in its lobby, read-only.
        internal static HallMapRun Current => Here;
    }
}
