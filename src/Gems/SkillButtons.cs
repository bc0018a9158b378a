/*
 * Keeps nine gem bindings, three buttons for each of three weapon sets, where a set is the column
 * of the first inventory row that the held weapon sits in. Ensure reads the bindings from the
 * local player's custom data once per player, and Save writes them back; both reset the action
 * routes and bump Revision, which caches and keys compare. Each frame the SetControls prefix
 * rewrites attack, secondary and block input so that a button whose gem fits the hands fires that
 * gem's native action. The route table records which button last owned each action, and LiveCells,
 * LookOf and Displaced read it to tell which gems are live.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using PassiveTree.RangedGroup;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// <summary>
    /// The three skill buttons live in three sets. A weapon stays in its set,
    /// and the buttons work for the set you are holding now.
    /// </summary>
    public static class SkillButtons
    {
        /// <summary>
        /// What the panel shows for a button, as chosen by LookOf. Empty has no binding. Gone has a
        /// binding whose gem is no longer usable on the board. NoFit does not fit the hands. Ready
        /// sits in a set that is not held. Live and Waiting tell whether a gem of the held set owns
        /// its action now.
        /// </summary>
        public enum Look
        {
            Empty, Live, NoFit, Gone, Waiting, Ready
        }

        /// <summary>
        /// binds is laid out set by set, so button k of set s sits at index s * Count + k; set 2,
        /// button 1 is index 7.
        /// </summary>
        public const int Count = 3;
        public const int Sets = 3;
        /// <summary>
        /// The stored value is a list of set.button=def~iid entries joined by semicolons, written
        /// by Save and parsed by Ensure.
        /// </summary>
        public const string SaveKey = "pt.sb";
        /// <summary>
        /// Key of the older one-row save; Ensure removes it from the custom data on load and counts
        /// the removal in Migrated.
        /// </summary>
        public const string OldHotbarKey = "pt.hb";

        /// <summary>
        /// One stored binding. Iid names the gem instance on the board and Def its definition id;
        /// Gem resolves Def through the catalog on every read instead of holding the definition.
        /// </summary>
        public struct Bind
        {
            public string Iid;
            public string Def;
            public GemDef Gem { get { return GemCatalog.Find(Def); } }
        }

        /// <summary>
        /// A null entry is an empty button; see Count for the index layout.
        /// </summary>
        private static readonly Bind?[] binds = new Bind?[Count * Sets];

        /// <summary>
        /// Static field initializers run before this body, so route is already allocated when it is
        /// filled with Unset here, although it is declared further down.
        /// </summary>
        static SkillButtons()
        {
            ResetRoutes();
        }

        /// <summary>
        /// Returns the column, 0 to 2, when the item sits on the first inventory row inside the set
        /// columns and the inventory still contains it; otherwise returns -1. An item at (1,0)
        /// gives set 1, while one at (1,2) or (3,0) gives -1.
        /// </summary>
        public static int SetOf(Player p, ItemDrop.ItemData item)
        {
            if (p == null || item == null) return -1;
            if (item.m_gridPos.y != 0 || item.m_gridPos.x < 0 || item.m_gridPos.x >= Sets) return -1;
            Inventory inv = p.GetInventory();
            if (inv == null || !inv.ContainsItem(item)) return -1;
            return item.m_gridPos.x;
        }

        /// <summary>The set for the weapon we are holding now.</summary>
        public static int ActiveSet(Player p)
        {
            if (p == null) return -1;
            // While the lens previews an item for this same player, the set of that item wins over
            // what is held, even when the item is in no set.
            if (SkillLens.On && SkillLens.Who == p) return SetOf(p, SkillLens.Item);
            ItemDrop.ItemData held = p.GetCurrentWeapon();
            int set = SetOf(p, held);
            if (set >= 0) return set;
            // With no set weapon in the main hand, a row item in the left slot and then the right
            // slot still picks the set, unless it is the held weapon itself.
            if (p.m_leftItem != null && p.m_leftItem != held && RowItem(p.m_leftItem))
                if ((set = SetOf(p, p.m_leftItem)) >= 0) return set;
            if (p.m_rightItem != null && p.m_rightItem != held && RowItem(p.m_rightItem))
                if ((set = SetOf(p, p.m_rightItem)) >= 0) return set;
            return -1;
        }

        /// <summary>
        /// Judges the set for the player the bindings were read for, and for the local player
        /// before any load has set owner.
        /// </summary>
        private static int Active { get { return ActiveSet(owner ?? Player.m_localPlayer); } }

        /// <summary>
        /// The item in a set's slot on the first row, when it can be
        /// the item of a set.
        /// </summary>
        public static ItemDrop.ItemData ItemOfSet(Player p, int set)
        {
            // Only the set columns of the first row are read; a slot holding armor or a ring gives
            // null because RowItem rejects it.
            ItemDrop.ItemData it = set >= 0 && set < Sets ? p?.GetInventory()?.GetItemAt(set, 0) : null;
            return RowItem(it) ? it : null;
        }

        /// <summary>
        /// Items of these types take both hands, so HandsWith drops a current shield when one is
        /// taken up, and puts the fists in the main hand when a shield is taken up beside one.
        /// </summary>
        private static bool TwoHanded(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.ItemType? t = it == null ? (ItemDrop.ItemData.ItemType?)null : it.m_shared?.m_itemType;
            return t == ItemDrop.ItemData.ItemType.TwoHandedWeapon
                || t == ItemDrop.ItemData.ItemType.Bow
                || t == ItemDrop.ItemData.ItemType.Tool;
        }

        /// <summary>
        /// Once IsWeapon has said no, RowItem asks the gems only about items of these two types.
        /// </summary>
        private static bool HandThing(ItemDrop.ItemData it)
        {
            ItemDrop.ItemData.ItemType? t = it == null ? (ItemDrop.ItemData.ItemType?)null : it.m_shared?.m_itemType;
            return t == ItemDrop.ItemData.ItemType.OneHandedWeapon || t == ItemDrop.ItemData.ItemType.Shield;
        }

        // Whether one of these can hold gems is answered by every gem once,
        // and kept until the number of gems changes.
        private static readonly System.Collections.Generic.Dictionary<ItemDrop.ItemData.SharedData, bool> rowThings
            = new System.Collections.Generic.Dictionary<ItemDrop.ItemData.SharedData, bool>();
        /// <summary>
        /// Gem count the cache was filled for; -1 forces a clear on first use. If the cache was
        /// built with 40 gems and the catalog now has 41, every entry is dropped before the next
        /// lookup.
        /// </summary>
        private static int rowThingsOf = -1;

        /// <summary>
        /// A weapon for a set, or a hand thing that some gem can be used with.
        /// Not your rings or your armor.
        /// </summary>
        public static bool RowItem(ItemDrop.ItemData it)
        {
            if (it?.m_shared == null) return false;
            if (it.IsWeapon()) return true;
            if (!HandThing(it)) return false;
            IReadOnlyList<GemDef> gems = GemCatalog.All;
            if (rowThingsOf != gems.Count)
            {
                rowThings.Clear();
                rowThingsOf = gems.Count;
            }
            bool holds;
            if (rowThings.TryGetValue(it.m_shared, out holds)) return holds;
            bool found = false;
            // An item holds gems when at least one bindable gem is granted on it with no player
            // given. The answer is cached per shared data, so every copy of one item kind shares
            // it.
            foreach (GemDef d in gems)
            {
                if (!Bindable(d) || !GemGrants.OnItem(d, null, it)) continue;
                found = true;
                break;
            }
            rowThings[it.m_shared] = found;
            return found;
        }

        /// <summary>The bare hands, when a set holds no weapon.</summary>
        private static ItemDrop.ItemData Fists(Player p)
        {
            // Null when the player has no unarmed weapon, which callers treat as having no
            // fallback main hand.
            return p != null && p.m_unarmedWeapon != null ? p.m_unarmedWeapon.m_itemData : null;
        }

        private static ItemDrop.ItemData NoWeapon(ItemDrop.ItemData it)
        {
            // The off-hand slots carry only non-weapons. A weapon, or an item without shared data,
            // becomes null, so it is never counted a second time beside Main.
            return it?.m_shared == null || it.IsWeapon() ? null : it;
        }

        /// <summary>The hands as they are held now, or as the lens shows them.</summary>
        public static Hands HandsNow(Player p)
        {
            // Without a player the hands are empty. Otherwise the main hand falls back to the
            // fists, so Main is null only when the player has no unarmed weapon.
            if (p == null) return default(Hands);
            if (SkillLens.On && SkillLens.Who == p) return SkillLens.HandsOf;
            return new Hands
            {
                Main = p.GetCurrentWeapon() ?? Fists(p),
                Off = NoWeapon(p.m_leftItem),
                Off2 = NoWeapon(p.m_rightItem),
            };
        }

        /// <summary>The hands as they would be with an item taken up.</summary>
        public static Hands HandsWith(Player p, ItemDrop.ItemData item)
        {
            Hands now = HandsNow(p);
            // With no player there are no current hands, so the item alone becomes the main hand.
            if (p == null) return new Hands { Main = item };
            // Taking up an item that is already in any hand or in either hand slot changes
            // nothing.
            if (item == null || now.Holds(item) || item == p.m_leftItem || item == p.m_rightItem) return now;
            // A weapon replaces the main hand and keeps a current shield only when it is
            // one-handed, so taking up a bow while holding a shield leaves Off null.
            if (item.IsWeapon()) return new Hands { Main = item, Off = TwoHanded(item) ? null : ShieldOf(now) };
            ItemDrop.ItemData main = now.Main;
            // A non-weapon goes to the off hand. If the main hand was empty, the fists, or a
            // two-handed item, it becomes the fists, so a bow held while a shield is taken up
            // gives the fists and the shield.
            if (main == null || main == Fists(p) || TwoHanded(main)) main = Fists(p);
            return new Hands { Main = main, Off = item };
        }

        /// <summary>The shield among the hands, if there is one.</summary>
        private static ItemDrop.ItemData ShieldOf(Hands h)
        {
            // Off is checked before Off2, so with a shield in both slots the one in Off is used.
            if (ShieldOps.IsShield(h.Off)) return h.Off;
            if (ShieldOps.IsShield(h.Off2)) return h.Off2;
            return null;
        }

        /// <summary>The item a cast is made with.</summary>
        public static ItemDrop.ItemData UsedBy(GemDef d, Player p, Hands h)
        {
            // Staff spells, and cast spells that replace no slot, are always cast from the main
            // hand. Any other gem uses the first of Main, Off and Off2 that it is granted on, and
            // the main hand when none grants it.
            if (d == null || StaffSpells.Of(d) != null || d.Replaces == ActionSlot.None && d.IsCastSpell) return h.Main;
            foreach (ItemDrop.ItemData it in new[] { h.Main, h.Off, h.Off2 })
            {
                if (it?.m_shared != null && GemGrants.OnItem(d, p, it)) return it;
            }
            return h.Main;
        }

        /// <summary>The item a cast is made with, with an item taken up.</summary>
        public static ItemDrop.ItemData UsedBy(GemDef d, Player p, ItemDrop.ItemData item)
        {
            return UsedBy(d, p, HandsWith(p, item));
        }

        /// <summary>A weapon and two things that can hold gems.</summary>
        public struct Hands
        {
            /// <summary>
            /// Main is the weapon or the fists, and Off and Off2 hold only non-weapons; Holds
            /// compares by reference against all three.
            /// </summary>
            public ItemDrop.ItemData Main, Off, Off2;
            public bool Holds(ItemDrop.ItemData it)
            {
                return it != null && (it == Main || it == Off || it == Off2);
            }
        }

        public static string PlaceName(int set, int k)
        {
            // Sets are shown one-based: set 1, button 0 reads as 2, a dot, then the attack
            // button's name.
            return (set + 1).ToString(CultureInfo.InvariantCulture) + " · " + ButtonName(k);
        }

        /// <summary>
        /// Switching sets gives the other three buttons a fresh look. Between
        /// changes they keep where they were found, so none is asked twice.
        /// </summary>
        private static void Track()
        {
            // lastActive starts at Unset, which neither a set nor -1 equals, so the first call
            // always resets the routes.
            int set = Active;
            if (set == lastActive) return;
            lastActive = set;
            ResetRoutes();
        }

        /// <summary>
        /// Bumped on every load, every save and every route change. The LiveCells cache and the
        /// HandKey string compare it to notice any of these.
        /// </summary>
        public static int Revision { get; private set; }

        public static string ButtonName(int k)
        {
            // Any index above 1, not only 2, gets the right button's name.
            switch (k)
            {
                case 0: return L.Id("gem.button.attack", "LMB");
                case 1: return L.Id("gem.button.alt", "MMB");
                default: return L.Id("gem.button.right", "RMB");
            }
        }

        private static ActionSlot OwnOf(int k)
        {
            // Maps a button to the action it fires on its own: 0 is the attack, 1 the alt attack,
            // and any other index the block.
            switch (k)
            {
                case 1: return ActionSlot.AltAttack;
                case 0: return ActionSlot.Attack;
                default: return ActionSlot.Block;
            }
        }

        public static ActionSlot Native(GemDef d, ItemDrop.ItemData weapon = null)
        {
            if (d == null) return ActionSlot.None;
            // A staff spell fires the attack when no weapon is given, or on a staff that does not
            // cast on alt; otherwise it fires the alt attack. Bindable relies on the case with no
            // weapon.
            if (StaffSpells.Of(d) != null)
            {
                return weapon == null || SpellGems.Staff(weapon) && !StaffSpells.OnAlt(weapon)
                    ? ActionSlot.Attack : ActionSlot.AltAttack;
            }
            // Otherwise the slot the gem replaces wins, a cast spell without one falls to the alt
            // attack, and every other gem has no action.
            if (d.Replaces != ActionSlot.None) return d.Replaces;
            return d.IsCastSpell ? ActionSlot.AltAttack : ActionSlot.None;
        }

        /// <summary>Whether a gem can sit in a button.</summary>
        public static bool Bindable(GemDef d)
        {
            if (d == null) return false;
            // Auras, curses, gifts, supports and gems without a role never take a button.
            if (d.IsAura || d.IsCurse || d.Role == Role.Gift || d.Role == Role.None) return false;
            if (d.Role == Role.Support) return false;
            // Judged with no weapon, so a staff spell always counts as an Attack gem here.
            ActionSlot n = Native(d);
            if (n == ActionSlot.None) return false;
            // A HotbarKey gem is bindable only when a key handler is registered for its id,
            // because Rewrite has nothing else to run for it.
            return n != ActionSlot.HotbarKey || RangedSkills.keyPress.ContainsKey(d.Id);
        }

        /// <summary>Whether a gem can be used with the hands an item gives.</summary>
        public static bool Fits(GemDef d, Player p, ItemDrop.ItemData item)
        {
            if (d == null) return false;
            // The item, when given, is taken up first; a null item judges the hands as they are
            // now.
            Hands h = HandsWith(p, item);
            ItemDrop.ItemData main = h.Main ?? Fists(p);
            // No weapon of its own and no fists to lend one: nothing fits
            if (main?.m_shared == null) return false;
            // A staff spell needs a caster in the main hand, and a cast spell needs a main hand
            // that MayCast accepts; neither looks at the off hands.
            if (StaffSpells.Of(d) != null) return SpellGems.Caster(main);
            if (d.Replaces == ActionSlot.None && d.IsCastSpell) return SpellGems.MayCast(d, main);
            // A gem for a shield is cast in the shield's hand, not the weapon's:
            // it must be there, and the thing beside it must be one it will use
            if (d.ShieldHands != null) return ShieldNeed(d, p, item) == ShieldMiss.None;
            // Any other gem fits when it is granted on the main hand, then the off hand, then the
            // second off slot, in that order.
            if (GemGrants.OnItem(d, p, main)) return true;
            // A thing in the other hand may be what a gem is used with, too
            if (h.Off?.m_shared != null && GemGrants.OnItem(d, p, h.Off)) return true;
            return h.Off2?.m_shared != null && GemGrants.OnItem(d, p, h.Off2);
        }

        public enum ShieldMiss { None, NoShield, Beside }

        /// <summary>
        /// Whether a gem for a shield works with the shield and what is beside
        /// it, in the hands now or with an item taken up.
        /// </summary>
        public static ShieldMiss ShieldNeed(GemDef d, Player p, ItemDrop.ItemData item)
        {
            // A gem without ShieldHands reports None, so callers can ask about any gem.
            if (d == null || d.ShieldHands == null) return ShieldMiss.None;
            Hands h = HandsWith(p, item);
            if (ShieldOf(h) == null) return ShieldMiss.NoShield;
            // The fists do not count as a thing beside the shield; BesideFits is asked with null
            // instead.
            ItemDrop.ItemData beside = h.Main != null && h.Main != Fists(p) ? h.Main : null;
            return ShieldOps.BesideFits(d.ShieldHands.Value, beside) ? ShieldMiss.None : ShieldMiss.Beside;
        }

        internal static void Ensure()
        {
            // Reads once per player: nothing happens while the same player stays loaded.
            Player p = Player.m_localPlayer;
            if (loaded && p == owner) return;
            // A player whose data has not been read reads as an empty one
            if (p != null && !GemPlayer.Readable(p))
            {
                // Bindings are dropped, and Revision bumped, only when something was loaded
                // before. loaded stays false, so every later call retries until the data can be
                // read.
                if (owner != null || binds.Any(b => b != null))
                {
                    owner = null;
                    Clear();
                    Revision++;
                }
                loaded = false;
                return;
            }
            // With no local player, loaded is set with owner null and the buttons empty; the next
            // call made with a player reloads, because owner differs.
            owner = p;
            loaded = true;
            Clear();
            ResetRoutes();
            Revision++;
            if (p == null || p.m_customData == null) return;
            string legacy;
            // The flag tells FirstLogin whether any saved buttons exist, under either the old key
            // or a non-empty new one. It is taken before the old key is removed below.
            AutoWeaponGem.FirstLogin(p, p.m_customData.ContainsKey(OldHotbarKey)
                || (p.m_customData.TryGetValue(SaveKey, out legacy) && !String.IsNullOrEmpty(legacy)));
            if (p.m_customData.Remove(OldHotbarKey)) Migrated++;
            string v;
            if (!p.m_customData.TryGetValue(SaveKey, out v) || String.IsNullOrEmpty(v)) return;
            foreach (string item in v.Split(';'))
            {
                int eq = item.IndexOf('=');
                int tilde = item.IndexOf('~');
                if (eq <= 0 || tilde <= eq + 1) continue;
                string key = item.Substring(0, eq);
                int dot = key.IndexOf('.');
                int set = 0;
                // A key with a dot names a set; a key without one is the old
                // one-row save, and lands in set 1
                if (dot >= 0)
                {
                    if (!Int32.TryParse(key.Substring(0, dot), NumberStyles.Integer,
                        CultureInfo.InvariantCulture, out set) || set < 0 || set >= Sets) continue;
                    key = key.Substring(dot + 1);
                }
                // Without a dot, set keeps its starting value of 0 here.
                if (!Int32.TryParse(key, NumberStyles.Integer, CultureInfo.InvariantCulture, out int k)
                    || k < 0 || k >= Count) continue;
                binds[set * Count + k] = new Bind
                {
                    Def = item.Substring(eq + 1, tilde - eq - 1),
                    Iid = item.Substring(tilde + 1),
                };
            }
        }

        private static void Clear()
        {
            for (int i = 0; i < binds.Length; i++) binds[i] = null;
        }

        private static void Save()
        {
            // Revision moves even when there is no owner to store the result, so the views still
            // refresh.
            Revision++;
            Player p = owner;
            if (p?.m_customData != null)
            {
                List<string> parts = new List<string>();
                // Entries are written in index order. With only set 0, button 2 and set 1, button
                // 0 bound, the value reads 0.2=D~I;1.0=D~I.
                for (int i = 0; i < binds.Length; i++)
                {
                    if (!binds[i].HasValue) continue;
                    // Each key names its set and its button: set.button
                    parts.Add((i / Count).ToString(CultureInfo.InvariantCulture) + "." +
                        (i % Count).ToString(CultureInfo.InvariantCulture) + "=" + binds[i].Value.Def + "~" +
                        binds[i].Value.Iid);
                }
                // When no button is bound, the key is removed instead of being stored as an empty
                // string.
                if (parts.Count == 0) p.m_customData.Remove(SaveKey);
                else p.m_customData[SaveKey] = String.Join(";", parts);
            }
            // After any change to the bindings, the routes are rebuilt from scratch and the gem
            // scheme is told to recompute.
            ResetRoutes();
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
        }

        public static Bind? At(int k)
        {
            // When no set is held, Active is -1 and AtSet gives null.
            return AtSet(Active, k);
        }

        /// <param name="set">One of the three weapon sets.</param>
        public static Bind? AtSet(int set, int k)
        {
            // Ensure runs before the range check, so even a call with bad arguments triggers the
            // load.
            Ensure();
            if (set < 0 || set >= Sets || k < 0 || k >= Count) return null;
            return binds[set * Count + k];
        }

        public static int Bound
        {
            // Counts the bound buttons across all three sets, not only the held one.
            get { Ensure(); return binds.Count(b => b != null); }
        }

        /// <summary>Every button a gem sits in, in the set that is held.</summary>
        public static List<int> ButtonsOf(string iid)
        {
            Ensure();
            List<int> ks = new List<int>();
            int set = Active;
            // With no held set the list is empty; it does not fall back to the buttons of set 0.
            if (set < 0) return ks;
            for (int k = 0; k < Count; k++)
            {
                Bind? b = binds[set * Count + k];
                // One gem can sit in several buttons of a set, and every one of them is listed.
                if (b?.Iid == iid) ks.Add(k);
            }
            return ks;
        }

        /// <summary>Every set and button a gem sits in, one pair per button.</summary>
        /// <param name="iid">The gem wanted.</param>
        public static List<KeyValuePair<int, int>> PlacesOf(string iid)
        {
            Ensure();
            List<KeyValuePair<int, int>> ps = new List<KeyValuePair<int, int>>();
            for (int i = 0; i < binds.Length; i++)
            {
                // A null iid finds nothing, even though empty buttons have no Iid either.
                if (iid != null && binds[i]?.Iid == iid)
                    ps.Add(new KeyValuePair<int, int>(i / Count, i % Count));
            }
            return ps;
        }

        /// <summary>Puts a gem in a button of the set that is held.</summary>
        /// <param name="k">The button, 0 attack, 1 alt, 2 the block.</param>
        public static void Set(int k, GemInstance g)
        {
            // With no held set, the binding goes to set 0.
            int set = Active;
            Set(set < 0 ? 0 : set, k, g);
        }

        public static void Set(int set, int k, GemInstance g)
        {
            // Arguments are checked before Ensure, so invalid input changes nothing. The button is
            // overwritten even when it already holds the same gem, and the same gem may sit in
            // other buttons too.
            if (set < 0 || set >= Sets || k < 0 || k >= Count || g?.Def == null || !Bindable(g.Def)) return;
            Ensure();
            binds[set * Count + k] = new Bind { Iid = g.Iid, Def = g.Def.Id };
            Binds++;
            Save();
        }

        public static void Clear(int k)
        {
            int set = Active;
            Clear(set < 0 ? 0 : set, k);
        }

        public static void Clear(int set, int k)
        {
            Ensure();
            // The index is used only after the range check, and Save runs only when a binding was
            // actually removed.
            int i = set * Count + k;
            if (set >= 0 && set < Sets && k >= 0 && k < Count && binds[i] != null)
            {
                binds[i] = null;
                Save();
            }
        }

        internal static void TestClear()
        {
            // Empties all nine buttons of the loaded player and saves, which removes the save key
            // from the custom data.
            Ensure();
            Clear();
            Save();
        }

        internal static void Forget()
        {
            // The next Ensure reads the bindings again, for whichever player is local then.
            loaded = false;
            owner = null;
        }

        internal static void Reload()
        {
            loaded = false;
            owner = null;
            Ensure();
        }

        internal static void TestReload()
        {
            // Forces a re-read without dropping owner first, then refreshes the scheme the same
            // way Save does.
            loaded = false;
            Ensure();
            GemPlayer.Invalidate();
            GemRuntime.SchemeChanged();
        }

        public static string CellOf(BoardState b, string iid)
        {
            // A linear scan over every board cell, giving null when the gem is not on the board.
            if (b == null || iid == null) return null;
            foreach (Cell c in GemBoard.Cells)
            {
                GemInstance g = b.At(c.Id);
                if (g != null && g.Iid == iid) return c.Id;
            }
            return null;
        }

        /// <summary>The gem on a button of the held set, and the cell it is in.</summary>
        /// <param name="b">The gem board.</param>
        /// <param name="k">The button.</param>
        public static GemInstance GemAt(BoardState b, int k, out string cell)
        {
            return GemAtSet(b, Active, k, out cell);
        }

        public static GemInstance GemAtSet(BoardState b, int set, int k, out string cell)
        {
            // cell is null whenever the method returns null, including when the gem is on the
            // board but not usable.
            cell = null;
            Bind? bind = AtSet(set, k);
            if (bind == null || b == null) return null;
            cell = CellOf(b, bind.Value.Iid);
            GemInstance g = cell != null ? Usable(b, cell) : null;
            if (g == null) cell = null;
            return g;
        }

        /// <summary>
        /// A gem on an open cell that a button can use. A spell the board
        /// feeds is left out.
        /// </summary>
        private static GemInstance Usable(BoardState b, string cell)
        {
            // A gem on a closed cell, or one that is no longer bindable, is skipped. So is a spell
            // that GemBoard.Fed reports as fed at its cell. LookOf then shows the button as Gone.
            GemInstance g = b.At(cell);
            if (g == null || !b.IsOpen(cell) || !Bindable(g.Def)) return null;
            return g.Def.IsSpell && GemBoard.Fed(b, GemBoard.CellOf(cell), g.Def) ? null : g;
        }

        private static void ResetRoutes()
        {
            // Every action goes back to Unset, so the next LiveButton call scans the buttons
            // afresh.
            for (int i = 0; i < route.Length; i++) route[i] = Unset;
        }

        /// <summary>
        /// Routes an action to a button. Returns whether the route changed.
        /// </summary>
        private static bool SetRoute(ActionSlot s, int k)
        {
            // route has eight entries, so every action routed here must have an enum value below
            // eight.
            int i = (int)s;
            // Returns false when nothing changed, which keeps Revision still on every frame that
            // the same button stays pressed.
            if (route[i] == k) return false;
            route[i] = k;
            return true;
        }

        private static int LiveButton(BoardState b, Player p, ActionSlot s, ItemDrop.ItemData weapon)
        {
            // A button can carry action s when its gem is usable, fits the hands with this weapon,
            // and natively fires s with it.
            bool Ok(int k)
            {
                string cell;
                GemInstance g = GemAt(b, k, out cell);
                return g != null && Native(g.Def, weapon) == s && Fits(g.Def, p, weapon);
            }
            // Stay on the button that worked last, so nothing is re-asked
            // unless a gem or the weapon changed
            int route = SkillButtons.route[(int)s];
            // Own means the last press of the matching button found no fitting gem, so the action
            // is left to the game and no gem owns it.
            if (route == Own) return -1;
            if (route >= 0 && Ok(route)) return route;
            // With no valid route, the lowest button that can carry s wins. If buttons 0 and 2
            // both hold attack gems, button 0 is live until a press of button 2 routes the attack
            // there.
            for (int k = 0; k < Count; k++) if (Ok(k)) return k;
            return -1;
        }

        public static HashSet<string> LiveCells(BoardState b, Player p)
        {
            // The weapon is taken from the given player, while GemAt judges the set of the loaded
            // owner.
            ItemDrop.ItemData weapon = p != null ? p.GetCurrentWeapon() : null;
            // The checks below can land back here; while they run, the last
            // answer is given
            if (busy) return liveCells;
            // Track runs before the cache check, so a change of set clears the routes before the
            // cached keys are compared.
            Track();
            int set = Active;
            // The last answer is reused only within one frame, and only while the change counter,
            // Revision, the weapon, the set, the board and the test flag are all unchanged.
            if (liveFrame == Time.frameCount && liveChanges == GemPlayer.Changes && liveRevision == Revision
                && liveWeapon == weapon && liveSet == set && liveBoard == b && liveTest == TestAllLive) return liveCells;
            busy = true;
            try
            {
                // The same three sets are refilled in place, so a caller holding the returned set
                // sees it change on the next rebuild.
                live.Clear();
                liveCells.Clear();
                unfit.Clear();
                // In test mode the buttons are ignored: every usable board gem is checked in cell
                // order, and the first fitting gem for each native action is live.
                if (b != null && p != null && TestAllLive)
                {
                    HashSet<ActionSlot> seen = new HashSet<ActionSlot>();
                    foreach (var c in GemBoard.Cells)
                    {
                        GemInstance g = Usable(b, c.Id);
                        if (g == null) continue;
                        if (!Fits(g.Def, p, weapon)) unfit.Add(g.Iid);
                        else if (seen.Add(Native(g.Def, weapon)))
                        {
                            live.Add(g.Iid);
                            liveCells.Add(c.Id);
                        }
                    }
                }
                else if (b != null && p != null)
                {
                    // Each action is looked at once, starting from the first button whose fitting
                    // gem fires it; LiveButton then decides which button owns the action, and it
                    // need not be this one.
                    HashSet<ActionSlot> seen = new HashSet<ActionSlot>();
                    for (int k = 0; k < Count; k++)
                    {
                        string cell;
                        GemInstance g = GemAt(b, k, out cell);
                        if (g == null) continue;
                        if (!Fits(g.Def, p, weapon)) { unfit.Add(g.Iid); continue; }
                        ActionSlot n = Native(g.Def, weapon);
                        if (!seen.Add(n)) continue;
                        int bk = LiveButton(b, p, n, weapon);
                        // Negative when the action is routed to Own, so even a fitting gem stays
                        // out of live.
                        if (bk < 0) continue;
                        string held;
                        GemInstance h = GemAt(b, bk, out held);
                        if (h != null)
                        {
                            live.Add(h.Iid);
                            liveCells.Add(held);
                        }
                    }
                }
                // The cache keys are recorded only after the rebuild has finished.
                liveFrame = Time.frameCount;
                liveChanges = GemPlayer.Changes;
                liveRevision = Revision;
                liveWeapon = weapon;
                liveSet = set;
                liveTest = TestAllLive;
                liveBoard = b;
            }
            finally
            {
                // busy is cleared even when a check throws, so later calls are not stuck on the
                // last answer.
                busy = false;
            }
            return liveCells;
        }

        /// <summary>Whether a gem holds a button that can still cast now.</summary>
        public static bool IsLive(string iid)
        {
            Player p = Player.m_localPlayer;
            // Reuses or rebuilds LiveCells for the local player first, so live matches this frame.
            LiveCells(GemPlayer.State, p);
            return iid != null && live.Contains(iid);
        }

        /// <summary>The cells of the live gems.</summary>
        private static readonly HashSet<string> liveCells = new HashSet<string>();

        /// <summary>
        /// Iids of the gems that failed Fits in the last rebuild; Displaced reads it to leave those
        /// gems alone.
        /// </summary>
        private static readonly HashSet<string> unfit = new HashSet<string>();

        /// <summary>
        /// The gems that hold an action. Each action belongs to one button at
        /// a time: of two buttons with the same action, only one is live.
        /// </summary>
        private static readonly HashSet<string> live = new HashSet<string>();

        public static bool Displaced(Node n)
        {
            // While LiveCells is rebuilding, live and unfit are only half filled, so nothing is
            // reported displaced.
            if (n?.Def == null || n.Gem == null || busy) return false;
            if (!Bindable(n.Def)) return false;
            // A spell that something else triggers is not held by a button
            if (n.Def.IsSpell && GemCast.Triggered(n)) return false;
            string iid = n.Gem.Iid;
            // A live gem is never displaced. A gem that fits and sits in a button of the held set,
            // yet is not live, has lost its action to another button.
            if (IsLive(iid)) return false;
            // Outside test mode, a bindable gem that sits in no button of the held set is
            // displaced.
            if (!TestAllLive && ButtonsOf(iid).Count == 0) return true;
            // A gem the weapon does not fit is left as it is
            return !unfit.Contains(iid);
        }

        /// <summary>
        /// A key for the held weapon and where it sits, the set, the revision
        /// and the routes, so any change to them gives a new key.
        /// </summary>
        /// <param name="p">The player.</param>
        internal static string HandKey(Player p)
        {
            Ensure();
            ItemDrop.ItemData item = p?.GetCurrentWeapon();
            // For a weapon whose drop prefab is named Axe, at column 1 of row 0, with set 1 and
            // Revision 7, the key starts Axe@1,0#1#7#, then lists the eight routes joined by
            // commas. With nothing held it starts with a dash. Without a drop prefab the shared
            // name is used instead.
            return (item == null ? "-" : (item.m_dropPrefab != null ? item.m_dropPrefab.name : item.m_shared?.m_name)
                + "@" + item.m_gridPos.x + "," + item.m_gridPos.y)
                + "#" + ActiveSet(p).ToString()
                + "#" + Revision.ToString()
                + "#" + String.Join(",", route)
                + (TestAllLive ? "#all" : "");
        }

        /// <summary>
        /// What to show for a button on the panel.
        /// </summary>
        /// <param name="p">The player.</param>
        /// <param name="k">The button.</param>
        public static Look LookOf(Player p, int k)
        {
            return LookOf(p, Active, k);
        }

        public static Look LookOf(Player p, int set, int k)
        {
            // The binding alone decides Empty, and a binding whose gem is not usable on the board
            // is Gone before any fit check.
            Bind? bind = AtSet(set, k);
            if (bind == null) return Look.Empty;
            string cell;
            GemInstance g = GemAtSet(GemPlayer.State, set, k, out cell);
            if (g == null) return Look.Gone;
            bool active = set == ActiveSet(p);
            // The held set is judged by the hands; another set by the item
            // in its slot, when there is one
            ItemDrop.ItemData item = active ? null : ItemOfSet(p, set);
            // A set that is not held and has no row item in its slot skips the fit check and shows
            // Ready.
            if ((active || item != null) && !Fits(g.Def, p, item)) return Look.NoFit;
            if (!active) return Look.Ready;
            // In the held set, a fitting gem is Live only while it owns its action; otherwise it
            // is Waiting.
            return IsLive(g.Iid) ? Look.Live : Look.Waiting;
        }

        /// <summary>
        /// Gems in the buttons of an item's set that the item does not fit,
        /// with the button each one sits in.
        /// </summary>
        /// <param name="p">The player.</param>
        /// <param name="item">The weapon.</param>
        public static List<KeyValuePair<int, GemDef>> Unfit(Player p, ItemDrop.ItemData item)
        {
            List<KeyValuePair<int, GemDef>> ds = new List<KeyValuePair<int, GemDef>>();
            BoardState b = GemPlayer.State;
            // An item outside the set columns, or one that is not a row item, gives an empty list.
            int set = RowItem(item) ? SetOf(p, item) : -1;
            if (set < 0) return ds;
            for (int k = 0; k < Count; k++)
            {
                string cell;
                GemInstance g = GemAtSet(b, set, k, out cell);
                if (g == null) continue;
                // Each gem is judged as if the item were taken up, not by the hands held now.
                if (Fits(g.Def, p, item)) continue;
                ds.Add(new KeyValuePair<int, GemDef>(k, g.Def));
            }
            return ds;
        }

        /// <summary>
        /// Run held down for a button whose gem blocks while sprinting.
        /// </summary>
        public static bool VirtualRun { get; private set; }
        /// <summary>
        /// True when the block of the last rewritten frame came from a skill button, so a toggled
        /// block it raised can be lowered once the buttons are let go.
        /// </summary>
        private static bool skillBlock;

        public static string WhyIdle(GemInstance g)
        {
            Scheme s = GemPlayer.Scheme;
            // Null when there is no scheme or the gem is not on the board.
            string cell = g != null ? CellOf(GemPlayer.State, g.Iid) : null;
            if (s == null || cell == null) return null;
            string why;
            // The scheme's dormant reason for the cell comes first. After that, a node that does
            // not work gives its first reason or a default text, and a working gem gives null.
            if (s.Dormant.TryGetValue(cell, out why)) return why;
            Node n;
            if (s.Nodes.TryGetValue(cell, out n) && !n.Works)
                return n.Why.Count > 0 ? n.Why[0] : L.Id("gem.why.idle", "This gem does not work now");
            return null;
        }

        /// <summary>
        /// Whether run is held: by a skill button, or by the game's run keys.
        /// </summary>
        public static bool RunHeld(Player p)
        {
            // The game's run keys count only while the player takes input, whereas VirtualRun
            // counts regardless.
            return VirtualRun || p != null && p.TakeInput()
                && (ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"));
        }

        internal static void Release()
        {
            // Used while the gem system is off, so no skill-held run or block carries over.
            VirtualRun = false;
            skillBlock = false;
        }

        /// <summary>Notes which secondary attack a button pressed, and when.</summary>
        /// <param name="s">The action.</param>
        private static void Secondary(ActionSlot s)
        {
            secondary = s;
            secondaryAt = Time.time;
        }

        /// <summary>
        /// The secondary attack a button was pressed as, or none once six
        /// tenths of a second have gone.
        /// </summary>
        public static ActionSlot PressedSecondary
        {
            // The window is 0.6 seconds from the press: a press at 10.0 reads until 10.6, then
            // None. secondaryAt starts at -10, so nothing reads as pressed after a load.
            get { return Time.time - secondaryAt <= 0.6f ? secondary : ActionSlot.None; }
        }

        private static void Rewrite(Player p,
            ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
            ref bool block, ref bool blockHold, ref bool run)
        {
            // A test can hold buttons down as if the game had read them
            bool[] t = TestDown;
            // Index k is button k, reading the attack, secondary attack and block inputs; when
            // TestDown is set, each is merged with the test's held state.
            bool[] press = new[] { attack || t != null && t[0], secondaryAttack || t != null && t[1], block || t != null && t[2] };
            bool[] hold = new[] { attackHold || t != null && t[0], secondaryAttackHold || t != null && t[1], blockHold || t != null && t[2] };
            // Cleared every frame; only a held BlockSprint button sets it again below.
            VirtualRun = false;
            if (!press.Any(x => x) && !hold.Any(x => x))
            {
                // With no button down, a toggled block raised by a skill last frame gets one more
                // press to lower it, and the skill block is forgotten.
                if (skillBlock && p.m_toggleBlock && p.m_blocking) block = true;
                skillBlock = false;
                return;
            }
            // Ensure and Track run before any GemAt call, so the bindings and routes match the
            // current player and set.
            Ensure();
            Track();
            BoardState b = GemPlayer.State;
            ItemDrop.ItemData weapon = p.GetCurrentWeapon();
            // What each of the game's inputs becomes
            bool attackOut = false, attackHoldOut = false;
            bool altOut = false, altHoldOut = false;
            bool blockOut = false, blockHoldOut = false;
            bool blockUsed = false, wantsRoute = false;
            GemInstance hotbarKey = null;
            ItemDrop.ItemData weaponKey = weapon;
            for (int k = 0; k < Count; k++)
            {
                bool pressed = press[k], held = hold[k];
                if (!pressed && !held) continue;
                string heldCell;
                GemInstance g = GemAt(b, k, out heldCell);
                // Nothing in the button, or the weapon in the hand cannot hold
                // what is: the game does whatever it would without any skill
                if (g == null || !Fits(g.Def, p, weapon))
                {
                    // Routing the action to Own makes LiveButton report no owner. The block button
                    // hands all three block actions back at once.
                    if (k == 0) { attackOut |= pressed; attackHoldOut |= held; wantsRoute |= SetRoute(ActionSlot.Attack, Own); }
                    else if (k == 1) { altOut |= pressed; altHoldOut |= held; wantsRoute |= SetRoute(ActionSlot.AltAttack, Own); }
                    else { blockOut |= pressed; blockHoldOut |= held; wantsRoute |= SetRoute(ActionSlot.Block, Own); wantsRoute |= SetRoute(ActionSlot.BlockSprint, Own); wantsRoute |= SetRoute(ActionSlot.BlockAlt, Own); }
                    continue;
                }
                // The gem fits: its action is routed to this button
                ActionSlot own = Native(g.Def, weapon);
                // Revision and the item grants are updated here when the route moves, and once
                // more after the loop through wantsRoute.
                if (SetRoute(own, k)) { wantsRoute = true; Revision++; ItemGrants.Sync(p); }
                string why = WhyIdle(g);
                // A gem that does not work swallows its button: the message shows only on the
                // press, and no game input is turned on for it.
                if (why != null)
                {
                    if (pressed) { p.Message(MessageHud.MessageType.Center, why); Idled++; }
                    continue;
                }
                Routed++;
                // The gem's native action picks the output, not the button, so an attack gem on
                // the right button presses attack, not block.
                switch (own)
                {
                    case ActionSlot.Attack:
                        attackOut |= pressed; attackHoldOut |= held;
                        break;
                    case ActionSlot.AltAttack:
                        altOut |= pressed; altHoldOut |= held;
                        if (pressed) Secondary(ActionSlot.AltAttack);
                        break;
                    case ActionSlot.BlockAlt:
                        // Blocks, and casts with the alt attack
                        blockUsed = true;
                        altOut |= pressed; altHoldOut |= held;
                        if (pressed) Secondary(ActionSlot.BlockAlt);
                        break;
                    case ActionSlot.Block:
                        // Block buttons only mark blockUsed here; the block input itself is
                        // written after the loop.
                        blockUsed |= held | pressed;
                        break;
                    case ActionSlot.BlockSprint:
                        blockUsed |= held | pressed;
                        // Forced run follows the held state only.
                        VirtualRun |= held;
                        break;
                    case ActionSlot.HotbarKey:
                        // Of several pressed buttons on HotbarKey, the last
                        // in order wins
                        if (pressed) hotbarKey = g;
                        break;
                }
            }
            // Any skill block holds block down. With toggle block, block is pressed only while not
            // already blocking, so it raises once and then stays up.
            if (blockUsed)
            {
                blockHoldOut = true;
                if (p.m_toggleBlock) blockOut = !p.m_blocking;
            }
            else if (skillBlock && p.m_toggleBlock && p.m_blocking && !blockOut)
            {
                // With toggle block, a block a skill button raised is
                // pressed once more to lower it
                blockOut = true;
            }
            // Remembered for the lowering checks on the next frame, both at the top and in the
            // branch above.
            skillBlock = blockUsed;
            if (wantsRoute) { Revision++; ItemGrants.Sync(p); }
            // The ranged skill on a pressed button runs as its gem's node
            Func<Player, ItemDrop.ItemData, bool> action;
            // Only a pressed HotbarKey button runs a handler, and only when its gem's node works.
            // The gem's scope is entered and always left, and a throwing handler is reported and
            // swallowed.
            if (hotbarKey != null && RangedSkills.keyPress.TryGetValue(hotbarKey.Def.Id, out action))
            {
                string cell = CellOf(b, hotbarKey.Iid);
                Node n = null;
                if (cell != null) PassiveTree.Gems.GemPlayer.Scheme.Nodes.TryGetValue(cell, out n);
                if (n != null && n.Works)
                {
                    int frame = GemScope.Enter(n);
                    try
                    {
                        // KeyPresses counts only the calls whose handler returned true.
                        if (action(p, weaponKey)) RangedSkills.KeyPresses++;
                    }
                    catch (Exception e)
                    {
                        Guard.Report("technique " + hotbarKey.Def.Id, e);
                    }
                    finally
                    {
                        GemScope.Leave(frame);
                    }
                }
            }
            // All rewritten inputs are assigned here at the end, so a throw anywhere above leaves
            // the game's values as they were.
            attack = attackOut; attackHold = attackHoldOut;
            secondaryAttack = altOut; secondaryAttackHold = altHoldOut;
            block = blockOut; blockHold = blockHoldOut;
            // Run is only ever forced on; when VirtualRun is false, the game's run is left as it
            // was.
            if (VirtualRun) run = true;
        }

        [HarmonyPatch(typeof(Player), nameof(Player.SetControls))]
        private static class Remap
        {
            [HarmonyPriority(Priority.High)]
            private static void Prefix(Player __instance,
                ref bool attack, ref bool attackHold, ref bool secondaryAttack, ref bool secondaryAttackHold,
                ref bool block, ref bool blockHold, ref bool run)
            {
                // Only the local player's controls are rewritten; the high priority places this
                // ahead of prefixes of lower priority on SetControls.
                if (__instance != Player.m_localPlayer) return;
                // With the gem system off, skill run and skill block are released and the input
                // passes unchanged.
                if (!GemSystem.On) { Release(); return; }
                try { Rewrite(__instance, ref attack, ref attackHold, ref secondaryAttack, ref secondaryAttackHold, ref block, ref blockHold, ref run); }
                // Let the controls through as the game set them
                catch (Exception e) { Guard.Report("skill buttons: input", e); }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.EquipItem))]
        private static class Equipped
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item, bool __result)
            {
                // Only a successful equip of a row item by the local player matters here.
                if (!__result || __instance != Player.m_localPlayer || !RowItem(item)) return;
                try { ItemGrants.Sync((Player)__instance); }
                // The next scan sees what is held
                catch (Exception e) { Guard.Report("skill buttons: equip", e); }
                // A separate try, so a failing grant sync still lets the automatic weapon gem run,
                // and the reverse.
                try
                {
                    Ensure();
                    AutoWeaponGem.OnTaken((Player)__instance, item);
                }
                catch (Exception e) { Guard.Report("skill buttons: auto weapon gem", e); }
            }
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.UnequipItem))]
        private static class Unequipped
        {
            [HarmonyPriority(Priority.High)]
            private static void Postfix(Humanoid __instance, ItemDrop.ItemData item)
            {
                // Unequip has no result to check, but the same local-player and row-item filter
                // applies.
                if (__instance != Player.m_localPlayer || !RowItem(item)) return;
                try { ItemGrants.Sync((Player)__instance); }
                // The next scan sees what is held
                catch (Exception e) { Guard.Report("skill buttons: unequip", e); }
            }
        }

        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit
        {
            private static void Prefix()
            {
                // Resets everything when the world shuts down, so the next character is read fresh
                // and no skill input, route or secondary press carries over.
                owner = null;
                loaded = false;
                Clear();
                ResetRoutes();
                VirtualRun = false;
                skillBlock = false;
                secondaryAt = -10f;
            }
        }

        /// <summary>The player the buttons were read for.</summary>
        private static Player owner;
        /// <summary>
        /// False forces Ensure to read the bindings again, even for the same owner.
        /// </summary>
        private static bool loaded;

        /// <summary>Counted once for each old hotbar save removed.</summary>
        public static int Migrated;
        /// <summary>Counted once each time a button is set by the player.</summary>
        public static int Binds;

        /// <summary>The set the routes were built for.</summary>
        private static int lastActive = Unset;

        // The button each action was last routed to
        private static readonly int[] route = new int[8];
        /// <summary>
        /// Marks an action that no button has tried since the last reset, and a set not yet seen;
        /// it differs from Own and from every button index.
        /// </summary>
        private const int Unset = -2;
        /// <summary>The action is left to the button's own input.</summary>
        private const int Own = -1;
        /// <summary>
        /// Set while LiveCells rebuilds; calls that re-enter it get the previous answer, and
        /// Displaced answers false.
        /// </summary>
        private static bool busy;
        /// <summary>
        /// Keys of the last LiveCells rebuild. liveRevision starts at -1, while Revision starts at
        /// 0 and only grows, so the first call always rebuilds.
        /// </summary>
        private static int liveFrame = -1, liveChanges = -1, liveRevision = -1;
        private static ItemDrop.ItemData liveWeapon;
        private static int liveSet = Unset;
        private static BoardState liveBoard;
        private static bool liveTest;
        /// <summary>Counted once for each button that carried a gem.</summary>
        public static int Routed;
        /// <summary>Counted once for each press on a gem that does not work now.</summary>
        public static int Idled;

        /// <summary>
        /// When set, LiveCells and Displaced judge every gem on the board instead of the buttons,
        /// and HandKey ends with #all.
        /// </summary>
        public static bool TestAllLive;
        /// <summary>
        /// When not null, it must hold at least three entries; each true entry acts as that button
        /// both pressed and held.
        /// </summary>
        public static bool[] TestDown; // attack, alt, block

        /// <summary>The last secondary attack a button pressed, and when.</summary>
        private static ActionSlot secondary = ActionSlot.None;
        /// <summary>
        /// Starts far enough in the past that PressedSecondary reads None until a real press.
        /// </summary>
        private static float secondaryAt = -10f;
    }
}
