/*
 * Turns carried equipment into gems on the player's board. Prefabs and rolled affixes are
 * registered against a granting stat, and each stat resolves to gem definitions for an item. Every
 * item gets one id, stored in its custom data or taken from its card guid, and each grant id
 * embeds that id, so a gem stays tied to its exact piece. Sync reads the hand pieces into shared
 * lists, collects sources from inventory row 0, and records each grant's cell on its item. When
 * the grants or levels change, it patches a board copy and hands it to GemPlayer. Awake and
 * Dormant read the hand lists that the last ReadHands filled, so a read must come before them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using PassiveTree.Loot;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// Item gems on equipment: a stat maps to a gem through its registered grant, and
    /// carrying the piece yields the gem at a level taken from the piece's item level.
    ///
    /// A gem is bound to its source item by a uid stored on that item; gems that share
    /// a kind keep their own ranks.
    /// </summary>
    public static class ItemGrants
    {
        /// <summary>
        /// Custom-data key for the generated id. UidOf and ItemOf both read it, so items saved
        /// under another key lose their grants on the next Sync.
        /// </summary>
        private const string UidKey = "pt.uid";
        /// <summary>A grant's place on its item: "pt.gcell:<def>" → cell, empty when at home.</summary>
        private const string CellKey = "pt.gcell:";
        /// <summary>
        /// IsItemGrant tests for this prefix, and UidOf(GemInstance) strips it off.
        /// </summary>
        public const string IidPrefix = "i:";

        /// <summary>
        /// Prefab name → granting stat, compared ordinally and case-sensitively. Registering the
        /// same prefab again overwrites the earlier stat.
        /// </summary>
        private static readonly Dictionary<string, Stat> byPrefab =
            new Dictionary<string, Stat>(StringComparer.Ordinal);
        /// <summary>Same contract, keyed by the granting affix.</summary>
        private static readonly Dictionary<string, Stat> byAffix =
            new Dictionary<string, Stat>(StringComparer.Ordinal);
        /// <summary>
        /// Null or empty affixes are ignored. A repeated affix replaces its stat, and RowsOf
        /// consults this map for each rolled affix.
        /// </summary>
        public static void RegisterAffix(string affix, Stat grantedBy)
        {
            if (!string.IsNullOrEmpty(affix)) byAffix[affix] = grantedBy;
        }
        /// <summary>
        /// A null affix reads false instead of throwing on the dictionary lookup.
        /// </summary>
        public static bool GrantingAffix(string affix) => affix != null && byAffix.ContainsKey(affix);
        /// <summary>Uniques resolve through their donor's grant.</summary>
        private static readonly HashSet<string> donors = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>Register an item prefab → granting stat.</summary>
        public static void Register(string prefab, Stat grantedBy, bool uniquesToo = false)
        {
            // With uniquesToo, the prefab also becomes a donor, so unique items built on it
            // resolve to the same stat through RowOf.
            if (string.IsNullOrEmpty(prefab)) return;
            byPrefab[prefab] = grantedBy;
            if (uniquesToo) donors.Add(prefab);
        }

        /// <summary>
        /// Drops the prefab from both the prefab map and the donor set. Affix registrations are
        /// left as they are.
        /// </summary>
        internal static void Unregister(string prefab)
        {
            if (prefab == null) return;
            byPrefab.Remove(prefab);
            donors.Remove(prefab);
        }

        /// <summary>The granting row behind an item, if it grants one.</summary>
        public static Stat? RowOf(ItemDrop.ItemData it)
        {
            // Unity's object truth test yields a null name when the item or its drop prefab is
            // missing or destroyed.
            string n = it?.m_dropPrefab ? it.m_dropPrefab.name : null;
            if (n == null) return null;
            // A direct prefab match wins, so a unique registered under its own name never takes
            // the donor path.
            if (byPrefab.TryGetValue(n, out Stat row)) return row;
            // A unique is a donor piece with fixed mods, so it grants what its
            // donor's slot grants — the donor stands in for it.
            if (donors.Count == 0 || !n.StartsWith("PT_Unique", StringComparison.Ordinal))
                return null;
            // Only a donor registered with uniquesToo counts. A donor that sits in byPrefab
            // without that flag still gives null here.
            string donor = UniqueGear.Find(n)?.Donor;
            return donor != null && donors.Contains(donor) && byPrefab.TryGetValue(donor, out row) ? row : (Stat?)null;
        }

        /// <summary>
        /// Every row an item hands its holder: its prefab's, plus each granting affix
        /// it rolled.
        /// </summary>
        public static List<Stat> RowsOf(ItemDrop.ItemData it)
        {
            var rows = new List<Stat>();
            var own = RowOf(it);
            if (own.HasValue) rows.Add(own.Value);
            // Rows are built prefab row first, then affix rows in rolled order, with duplicates
            // skipped. A piece whose affix grants the same stat as its prefab therefore yields one
            // row.
            if (byAffix.Count > 0 && it != null)
            {
                var env = GearEnvelope.Of(it);
                if (env != null)
                    foreach (var a in env.Affixes)
                        if (a.Def != null && byAffix.TryGetValue(a.Def, out Stat r) && !rows.Contains(r))
                            rows.Add(r);
            }
            return rows;
        }

        /// <summary>The definitions an item covers, in row order (prefab first, then
        /// affix grants) — a piece may carry several.</summary>
        public static List<GemDef> GemsOf(ItemDrop.ItemData it)
        {
            // Rows can map to no gem or to a gem already listed. Both cases are skipped, so every
            // def appears once.
            var defs = new List<GemDef>();
            foreach (var row in RowsOf(it))
            {
                var d = GemGrants.Of(row);
                if (d != null && !defs.Contains(d)) defs.Add(d);
            }
            // Imported weapon skills add their own grants to the same item gems.
            ImportedWeaponSkills.AddGrants(it, defs);
            return defs;
        }

        /// <summary>The definition an item covers — its first, or null.</summary>
        public static GemDef GemOf(ItemDrop.ItemData it)
        {
            // Builds the full list on each call and keeps only its head.
            var gems = GemsOf(it);
            return gems.Count > 0 ? gems[0] : null;
        }

        /// <summary>True when the item grants this gem.</summary>
        public static bool Grants(ItemDrop.ItemData it, GemDef d) => d != null && GemsOf(it).Contains(d);

        /// <summary>True for an item gem — an imported skill, or a gem whose granting
        /// row is registered for a prefab or an affix.</summary>
        public static bool IsItemGem(GemDef d)
            => d != null && (d.ImportedSkill != null
               || (d.GrantedBy.HasValue && (byPrefab.ContainsValue(d.GrantedBy.Value) || byAffix.ContainsValue(d.GrantedBy.Value))));

        /// <summary>The item's line — the whole of its grants when it grants several.</summary>
        public static string Line(ItemDrop.ItemData it)
        {
            // Each gem's line is worded from its granting stat when it has one, else from the def,
            // and each carries that gem's level. The result is null when the item grants nothing.
            var lines = new List<string>();
            foreach (var d in GemsOf(it))
                lines.Add(d.GrantedBy.HasValue
                    ? GrantText.Line(d.GrantedBy.Value, LevelOf(it, d))
                    : GrantText.Line(d, LevelOf(it, d)));
            return lines.Count > 0 ? string.Join("\n", lines.ToArray()) : null;
        }

        // ---------------- item binding ---------------------------------------

        /// <summary>
        /// An item's id — assigned on demand and stored on the item, so any number
        /// of grants share one source.
        /// </summary>
        public static string UidOf(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            // Lookup order is the stored key, then the rolled card's guid, then a fresh id. ItemOf
            // keeps the same order so both sides agree on the uid.
            if (it.m_customData != null
                && it.m_customData.TryGetValue(UidKey, out string uid)
                && !string.IsNullOrEmpty(uid)) return uid;
            // Rolled pieces keep their identity on the card itself.
            var env = GearEnvelope.Of(it);
            if (env != null && !string.IsNullOrEmpty(env.Guid)) return env.Guid;
            if (it.m_customData == null) it.m_customData = new Dictionary<string, string>();
            // A 32-hex-digit guid is written into the item itself, so the first call changes the
            // item and every later call returns the same id.
            string pn = Guid.NewGuid().ToString("N");
            it.m_customData[UidKey] = pn;
            return pn;
        }

        /// <summary>Grant ids embed their source's uid: "i:<uid>:<gem>", e.g. "i:3fa1c2:fire".</summary>
        public static string Iid(string uid, GemDef d) => IidPrefix + uid + ":" + d.Id;

        /// <summary>
        /// Any gem whose id carries the "i:" prefix counts, whether or not its piece is still
        /// carried.
        /// </summary>
        public static bool IsItemGrant(GemInstance g)
            => g != null && g.Iid != null && g.Iid.StartsWith(IidPrefix, StringComparison.Ordinal);

        /// <summary>The source item's uid out of a grant id, or null.</summary>
        public static string UidOf(GemInstance g)
        {
            // Rejects gems that are not item grants, including a null gem, before any substring is
            // taken.
            if (!IsItemGrant(g)) return null;
            string rest = g.Iid.Substring(IidPrefix.Length);
            // The cut falls at the last colon, so the uid is everything before the gem id:
            // "i:3fa1c2:fire" → "3fa1c2". With no colon in the rest, the whole rest is returned.
            int cut = rest.LastIndexOf(':');
            return cut > 0 ? rest.Substring(0, cut) : rest;
        }

        /// <summary>A grant's home cell — keyed by source, so it holds wherever its gem lands.</summary>
        public static string HomeOf(GemInstance g) => "home:" + g.Def.Id + "@" + UidOf(g);

        /// <summary>
        /// A granted gem's stage — from the item level of the piece that grants it;
        /// rankless gems always read 1.
        /// </summary>
        public static int LevelOf(ItemDrop.ItemData it, GemDef d)
        {
            // Rankless gems read 1 before the item is looked at.
            if (d == null || d.Rankless) return 1;
            // Rolled pieces use their card's item level. Other pieces fall back to their craft
            // level, and GemLevels turns that into the gem's stage.
            return GemLevels.Granted(d, GearEnvelope.Of(it)?.ItemLevel ?? Loot.CraftLevel.Of(it));
        }

        // ---------------- live items ----------------------------------------

        /// <summary>
        /// A piece that grants: its item, its gem, and its source id. A piece may
        /// carry several gems; each rides its own grant on the one shared uid.
        /// </summary>
        public struct Source
        {
            /// <summary>
            /// Iid is Iid(Uid, Def), and Level is LevelOf taken at read time. A level change
            /// therefore alters Sync's signature.
            /// </summary>
            public ItemDrop.ItemData Item;
            public GemDef Def;
            public string Uid;
            public string Iid;
            public int Level;
        }

        /// <summary>The granting pieces in the player's inventory, one entry per gem.</summary>
        public static List<Source> Sources(Player p)
        {
            // A missing player or inventory gives an empty list, which makes Sync remove every
            // item grant.
            var all = new List<Source>();
            var inv = ((Humanoid)p)?.GetInventory();
            if (inv == null) return all;
            var seen = new HashSet<string>();
            // A backpack's pieces don't hand — only inventory row 0 casts.
            foreach (var it in inv.GetAllItems())
            {
                if (it == null) continue;
                // Only the top row counts; the same piece placed in any lower row yields nothing.
                if (it.m_gridPos.y != 0) continue;
                var gems = GemsOf(it);
                if (gems.Count == 0) continue;
                string uid = UidOf(it);
                // A repeated uid is skipped, so two items carrying the same stored id give grants
                // for the first one only.
                if (uid == null || !seen.Add(uid)) continue;
                foreach (var d in gems)
                    all.Add(new Source
                    {
                        Item = it, Def = d, Uid = uid, Iid = Iid(uid, d),
                        Level = LevelOf(it, d)
                    });
            }
            return all;
        }

        /// <summary>
        /// What a piece casts as: any of its cast groups, or null when it has none.
        /// </summary>
        private static Func<GemDef, bool> Kind(ItemDrop.ItemData it)
        {
            // Folds the groups into one predicate. A null result marks a piece that casts nothing,
            // and ReadHands drops those.
            var groups = Groups(it);
            return groups == null ? (Func<GemDef, bool>)null
                : d => groups.Exists(g => g(d));
        }

        /// <summary>The cast kinds one item covers — its own gems, plus staff spells
        /// for staffs and sceptres.</summary>
        private static List<Func<GemDef, bool>> Groups(ItemDrop.ItemData it)
        {
            if (it == null) return null;
            // The lambdas below capture this one list. The order of the checks decides which rule
            // a piece falls under: imported skill, then sceptre, then sceptre spell item, then
            // staff, then plain.
            var owns = GemsOf(it);
            // An imported skill: its primary gems cast with this item, and on a staff
            // so do staff spells; its sockets only as its own gems.
            if (owns.Any(d => d.ImportedSkill != null))
                return new List<Func<GemDef, bool>>
                {
                    d => (d.ImportedSkill?.Primary ?? true) && (owns.Contains(d)
                        || (SpellGems.Staff(it) && StaffSpells.Of(d) != null)),
                    d => d.ImportedSkill?.Primary == false && owns.Contains(d) // a socket piece
                };
            // A sceptre casts smites and its own gems; sceptres and staffs also cast staff spells.
            if (Sceptres.Is(it))
                return new List<Func<GemDef, bool>>
                {
                    d => SmiteGem.Is(d) || owns.Contains(d),
                    d => StaffSpells.Of(d) != null
                };
            // Each group can claim one spare grant in Awake's second pass. Two groups let a piece
            // wake its own gem and a staff spell together.
            if (SpellGems.Sceptre(it))
                return new List<Func<GemDef, bool>>
                {
                    d => owns.Contains(d),
                    d => StaffSpells.Of(d) != null
                };
            // A staff has a single group, so it wakes one gem in total, either its own or a staff
            // spell.
            if (SpellGems.Staff(it))
                return new List<Func<GemDef, bool>>
                {
                    d => owns.Contains(d) || StaffSpells.Of(d) != null
                };
            // A piece that grants nothing and matches no caster rule gets null, so it never enters
            // the hand list.
            return owns.Count > 0
                ? new List<Func<GemDef, bool>> { d => owns.Contains(d) }
                : null;
        }

        /// <summary>
        /// Parallel to handUids: index i of both lists is the same piece. ReadHands fills them, and
        /// Awake and Dormant read them.
        /// </summary>
        private static readonly List<ItemDrop.ItemData> hands = new List<ItemDrop.ItemData>();
        private static readonly List<string> handUids = new List<string>();
        /// <summary>
        /// The player the lists were read for. Awake passes it to SkillButtons.LiveCells.
        /// </summary>
        private static Player handsOf;
        private static ItemDrop.ItemData weaponInHand;
        /// <summary>Re-read a player's hands now.</summary>
        internal static void ReadHandsNow(Player p) => ReadHands(p);
        /// <summary>
        /// Both lists are cleared first, so a null player leaves no hands, and Awake then returns
        /// an empty map.
        /// </summary>
        private static void ReadHands(Player p)
        {
            hands.Clear();
            handUids.Clear();
            handsOf = p;
            // Set even when the weapon casts nothing. In that case Awake finds it absent from
            // hands and skips the weapon step.
            weaponInHand = p ? p.GetCurrentWeapon() : null;
            if (!p) return;
            // Skips pieces that cast nothing and uids already taken, so a weapon that is also the
            // right-hand item counts once.
            void Take(ItemDrop.ItemData it)
            {
                if (Kind(it) == null) return;
                var uid = UidOf(it);
                if (uid == null || handUids.Contains(uid)) return;
                hands.Add(it);
                handUids.Add(uid);
            }
            if (SkillLens.On && p == Player.m_localPlayer)
            {
                // Lens on: the lens actor's hand pieces are read instead of the local player's.
                foreach (var it in SkillLens.Hands(p)) Take(it);
                return;
            }
            // Read order sets each piece's index, and that index is its priority in Awake's two
            // passes. Locked sceptres in the pack come last.
            Take(p.GetCurrentWeapon());
            Take(p.m_rightItem);
            Take(p.m_leftItem);
            var inv = ((Humanoid)p).GetInventory();
            if (inv != null)
                foreach (var it in inv.GetAllItems())
                    // A sceptre locked to a thrown slot casts from the pack too.
                    if (ThrownSlots.Locked(it) && Sceptres.Is(it)) Take(it);
        }

        /// <summary>
        /// The awake item gems (iid → hand item uid) on a board: the weapon's live
        /// cells, then each piece's own grants, then spare grants by cast kind.
        /// </summary>
        public static Dictionary<string, string> Awake(BoardState b)
        {
            var map = new Dictionary<string, string>();
            // With no hands read, nothing is awake, so Sync or ReadHandsNow must run before this.
            if (b == null || hands.Count == 0) return map;
            // -1 when the weapon in hand is not a casting piece. The live-cell step and the
            // Bindable rule are then skipped.
            int decided = weaponInHand != null ? hands.IndexOf(weaponInHand) : -1;
            if (decided >= 0)
                // The weapon in hand claims the item grants on its live cells.
                foreach (var c in SkillButtons.LiveCells(b, handsOf))
                {
                    var g = b.At(c);
                    // The weapon claims every item grant on its live cells, whichever piece
                    // granted it.
                    if (g != null && IsItemGrant(g)) map[g.Iid] = handUids[decided];
                }
            // Open cells holding item grants; a spell fed elsewhere is left out.
            var open = new List<KeyValuePair<string, GemInstance>>();
            // Only open cells holding item grants are candidates. A spell already fed by another
            // cell is left out.
            foreach (var c in GemBoard.Cells)
            {
                var g = b.At(c.Id);
                if (g != null && b.IsOpen(c.Id) && IsItemGrant(g))
                    if (!g.Def.IsSpell || !GemBoard.Fed(b, c, g.Def)) open.Add(
                        new KeyValuePair<string, GemInstance>(c.Id, g));
            }
            // Ordinal sort by cell id, so "first" in pass 2 is the same on every call.
            open.Sort((x, y) => StringComparer.Ordinal.Compare(x.Key, y.Key));
            // Only the weapon in hand skips bindable gems; other pieces take them like any other.
            bool Bindable(int i, GemDef d) => i == decided && SkillButtons.Bindable(d);
            // Pass 1 — each piece wakes its own grants that sit open on the board;
            // bindable gems of the weapon in hand are skipped.
            for (int i = 0; i < hands.Count; i++)
                foreach (var d in GemsOf(hands[i]))
                {
                    if (Bindable(i, d)) continue;
                    var iid = Iid(handUids[i], d);
                    // The grant must sit in an open cell and not be claimed yet. Earlier pieces
                    // win a shared id.
                    if (!map.ContainsKey(iid) && open.Exists(x => x.Value.Iid == iid))
                        map[iid] = handUids[i];
                }
            // Pass 2 — each cast group a piece hasn't yet claimed takes the first
            // unclaimed open grant of its kind; a single-group piece that already
            // holds a grant takes no more.
            for (int i = 0; i < hands.Count; i++)
            {
                var groups = Groups(hands[i]);
                if (groups == null) continue;
                foreach (var kind in groups)
                {
                    // A group that already covers a grant this piece owns takes no spare one.
                    if (open.Exists(x => map.TryGetValue(x.Value.Iid, out string owner)
                                          && owner == handUids[i] && kind(x.Value.Def)))
                        continue;
                    // With a sceptre's groups [smite-or-own, staff spell] and open cells "a1"
                    // (staff spell) and "b2" (smite), group 1 takes b2 and group 2 takes a1. A
                    // single-group staff that already owns a grant takes nothing.
                    if (groups.Count == 1 && map.ContainsValue(handUids[i])) continue;
                    foreach (var x in open)
                        if (kind(x.Value.Def) && !Bindable(i, x.Value.Def) && !map.ContainsKey(x.Value.Iid))
                        {
                            map[x.Value.Iid] = handUids[i];
                            break;
                        }
                }
            }
            return map;
        }

        /// <summary>The scheme node whose gem is bound to this item's uid and passes
        /// ok when given.</summary>
        public static Node NodeOf(Scheme sc, ItemDrop.ItemData it,
            Func<Node, bool> ok)
        {
            // An empty ItemHands (iid → item uid) means no gem is bound, so the scan is skipped.
            if (sc == null || it == null || sc.ItemHands.Count == 0) return null;
            string uid = UidOf(it);
            if (uid == null) return null;
            // Returns the first match in node order; ok, when given, can reject bound nodes.
            foreach (var n in sc.Nodes.Values)
                if (n.Gem != null && sc.ItemHands.TryGetValue(n.Gem.Iid, out string u)
                    && u == uid && (ok == null || ok(n)))
                    return n;
            return null;
        }

        /// <summary>Why a bound gem is not awake: its item casts another gem, or is not in hand.</summary>
        public static string Dormant(GemInstance g, Dictionary<string, string> awake)
        {
            // Returns null for gems that are not item grants and for gems already awake.
            if (!IsItemGrant(g) || (awake != null && awake.ContainsKey(g.Iid))) return null;
            // If any hand piece could cast this kind of gem, the reason is that it is casting a
            // different one.
            foreach (var it in hands)
            {
                var kind = Kind(it);
                if (kind != null && kind(g.Def))
                    return L.Id("gem.why.item-other-gem", "The item in your hands casts another gem");
            }
            // Otherwise the piece is looked up anywhere in the inventory. When it is found, the
            // message names it, localized when localization is loaded.
            var held = ItemOf(g);
            return held == null
                ? L.Id("gem.why.item-not-in-hand", "Its item is not in your hands")
                : string.Format(L.Id("gem.why.item-take", "Works with {0} in your hands"),
                    Localization.instance != null ? Localization.instance.Localize(held.m_shared.m_name)
                                                  : held.m_shared.m_name);
        }

        /// <summary>The live item behind a grant: same uid, wherever it sits in the inventory.</summary>
        private static ItemDrop.ItemData ItemOf(GemInstance g)
        {
            // Reads the local player's inventory whatever player the hands were read for. Row is
            // not checked here.
            string uid = UidOf(g);
            var inv = ((Humanoid)Player.m_localPlayer)?.GetInventory();
            if (uid == null || inv == null) return null;
            // Matches on the stored uid, else the card guid, the same order as UidOf. It never
            // creates an id.
            foreach (var it in inv.GetAllItems())
                if (it?.m_shared != null && (
                    // The item's stored uid first, else its card's guid.
                    (it.m_customData != null && it.m_customData.TryGetValue(UidKey, out string u) && !string.IsNullOrEmpty(u)
                        ? u : GearEnvelope.Of(it)?.Guid) == uid))
                    return it;
            return null;
        }

        // ---------------- sync ----------------------------------------------

        private static string lastSig;
        /// <summary>
        /// Hand uids plus hand-button state from the last Sync.
        /// </summary>
        private static string lastHands;
        /// <summary>Bumped each time the grants actually change.</summary>
        public static int Synced;

        /// <summary>Reconcile the board's item grants with the player's pieces.</summary>
        internal static void Sync(Player p)
        {
            // Nothing runs while the gem system is off, and the cached keys stay as they were.
            if (p == null || !GemSystem.On) return;
            ReadHands(p);
            string key = string.Join(",", handUids.ToArray()) + "|"
                // The hand buttons' state steers the read too — a change re-runs the grants.
                + SkillButtons.HandKey(p);
            if (key != lastHands)
            {
                // The first read after start or Forget only seeds the key. Later changes also
                // announce a scheme change.
                bool first = lastHands == null;
                lastHands = key;
                GemPlayer.Invalidate();
                if (!first) GemRuntime.SchemeChanged();
            }
            var sources = Sources(p);
            var state = GemPlayer.State;
            // Each grant's id and level, plus the board's change count.
            string sig = string.Join(";", System.Linq.Enumerable.Select(sources,
                s => s.Iid + "#" + s.Level));
            // The board's change count is part of the signature, so board edits re-run
            // reconciliation even with the same pieces.
            sig += "|" + GemPlayer.Changes;
            // Record each granted gem's current cell on its piece (empty when at home).
            foreach (var s in sources)
            {
                // The first cell holding this grant. A grant not on the board records nothing.
                string held = System.Linq.Enumerable
                    .FirstOrDefault(state.Cells, kv => kv.Value.Iid == s.Iid).Key;
                if (held == null) continue;
                // A home cell is stored as empty, since the home id is rebuilt from gem and uid
                // anyway.
                string v = GemBoard.IsHome(held) ? "" : held;
                if (s.Item.m_customData == null)
                    s.Item.m_customData = new Dictionary<string, string>();
                // The item is written only when the recorded cell differs.
                if (!s.Item.m_customData.TryGetValue(CellKey + s.Def.Id, out string before) || before != v)
                    s.Item.m_customData[CellKey + s.Def.Id] = v;
            }
            // Cell records are written before this check, so they stay current even when nothing
            // else changed.
            if (sig == lastSig) return;
            lastSig = sig;
            // Reconcile the gems with the pieces: grants whose piece is gone leave,
            // and a changed level is taken over.
            BoardState patched = null;
            // Ids are unique here: uids are deduped in Sources and defs in GemsOf. Without that,
            // ToDictionary would throw.
            var live = System.Linq.Enumerable.ToDictionary(sources, s => s.Iid);
            // Copy-on-write: state is read only, and the first change makes the one copy that all
            // later edits share.
            foreach (var kv in state.Cells.ToArray())
            {
                if (!IsItemGrant(kv.Value)) continue;
                if (!live.TryGetValue(kv.Value.Iid, out Source s))
                {
                    // A grant whose piece is gone leaves its cell, input and on entries together.
                    patched = patched ?? state.Copy();
                    patched.Cells.Remove(kv.Key);
                    patched.Input.Remove(kv.Key);
                    patched.On.Remove(kv.Key);
                    continue;
                }
                // The rank follows the piece's current level, so a changed item level rewrites the
                // gem.
                if (kv.Value.Rank != s.Level)
                {
                    patched = patched ?? state.Copy();
                    patched.Cells[kv.Key].Rank = s.Level;
                }
            }
            foreach (var s in sources)
            {
                // A grant already anywhere on the board keeps its place.
                if (System.Linq.Enumerable.Any(state.Cells.Values, g => g.Iid == s.Iid)) continue;
                patched = patched ?? state.Copy();
                var born = new GemInstance { Def = s.Def, Iid = s.Iid, Rank = s.Level, Rev = 3 };
                // Land in the cell recorded on the piece when it is free, else at home.
                string cell = s.Item.m_customData != null
                    && s.Item.m_customData.TryGetValue(CellKey + s.Def.Id, out string stored) ? stored : null;
                // The recorded cell is used only if it is a real grid cell, not a home, open, and
                // still empty in the copy. Two new grants can't land on one cell.
                bool inGrid = !string.IsNullOrEmpty(cell) && GemBoard.CellOf(cell) != null
                    && !GemBoard.IsHome(cell) && patched.IsOpen(cell) && patched.At(cell) == null;
                patched.Cells[inGrid ? cell : HomeOf(born)] = born;
            }
            // When nothing needed patching, nothing is adopted or announced, even though the
            // signature moved.
            if (patched == null) return;
            GemPlayer.AdoptGranted(patched);
            Synced++;
            GemRuntime.SchemeChanged();
        }

        /// <summary>
        /// Clears both cached keys, so the next Sync redoes everything and treats its hand read as
        /// the first.
        /// </summary>
        internal static void Forget()
        {
            lastSig = null;
            lastHands = null;
        }

        /// <summary>The home cells of the player's granted gems.</summary>
        public static IEnumerable<string> Homes(Player p)
        {
            // Same form as HomeOf, built from the sources instead of from board gems.
            foreach (var s in Sources(p)) yield return "home:" + s.Def.Id + "@" + s.Uid;
        }
    }
}
