/*
 * Keeps the skill gems that passives grant in step with the player's stats and gem board, and
 * decides which weapons a gem's technique fits. Defs gathers gem definitions by reflection, and
 * everything else reads them back through GemCatalog.Granted. Sync compares a signature of the
 * active granted set against the last one it saw. It changes a copy of the board only when a gem
 * must arrive, change rank or leave, and then hands that copy to GemPlayer.AdoptGranted. Harmony
 * prefixes refuse to drop, move or bag a granted gem, except into the GemHand inventory. A network
 * shutdown clears the signature and the cache of lone nodes, so the next session starts fresh.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree.Gems
{
    /// The gems the tree's own passives grant, as gems.
    ///
    /// A `grantedstat` passive names its gem in its own stat line. These
    /// gems are collected from every type that offers `GrantedGems`, folded
    /// into the catalogue, and read back out from there.
    public static class GemGrants
    {
        /// <summary>
        /// When true, RowsDirect holds even with the gem system on, so Working reads the stats
        /// instead of the board.
        /// </summary>
        internal static bool RowsAlone;

        /// <summary>
        /// Collects the gems from every type in this assembly that has a static, parameterless
        /// GrantedGems method, public or not.
        /// </summary>
        internal static IEnumerable<GemDef> Defs()
        {
            var all = new List<(string, GemDef)>();
            foreach (var type in typeof(GemGrants).Assembly.GetTypes())
            {
                var m = type.GetMethod("GrantedGems",
                    System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                    null, Type.EmptyTypes, null);
                // A method with that name is skipped unless its return type can be treated as a
                // sequence of GemDef.
                if (m == null || !typeof(IEnumerable<GemDef>).IsAssignableFrom(m.ReturnType)) continue;
                IEnumerable<GemDef> defs = null;
                // If one type's GrantedGems throws, a warning is logged and only that type
                // contributes nothing; the scan goes on.
                try { defs = (IEnumerable<GemDef>)m.Invoke(null, null); }
                catch (Exception e) { Plugin.Log?.LogWarning($"[Gems] granted gems of {type.Name}: {e.Message}"); }
                if (defs == null) continue;
                foreach (var def in defs)
                {
                    if (def == null) continue;
                    all.Add((type.FullName, def));
                }
            }
            // The gems are sorted by the full type name with an ordinal comparison, so the result
            // does not depend on the order reflection returns types in. OrderBy is stable, so the
            // gems of one type keep the order that type yielded them in.
            return all.OrderBy(x => x.Item1, StringComparer.Ordinal).Select(x => x.Item2);
        }

        /// <summary>
        /// Nodes built by Lone while the gem system is off, keyed by definition; a node is replaced
        /// when its rank changes and the cache is emptied on shutdown.
        /// </summary>
        private static readonly Dictionary<GemDef, Node> lone = new Dictionary<GemDef, Node>();

        public static IEnumerable<GemDef> All => GemCatalog.Granted;

        /// <summary>
        /// A linear scan where the first granted gem naming the stat wins; the result is null when
        /// none names it.
        /// </summary>
        public static GemDef Of(Stat grantedBy)
        {
            foreach (var g in GemCatalog.Granted)
                if (g.GrantedBy == grantedBy) return g;
            return null;
        }

        /// Pinned where a gem cannot leave: a granted gem is not dropped,
        /// moved or put into a bag.
        public static bool Pinned(ItemDrop.ItemData it)
        {
            var def = GemItems.DefOf(it);
            return def != null && def.IsGranted;
        }

        /// Rows read as stats directly, instead of through the gems worn for
        /// them.
        public static bool RowsDirect => RowsAlone || !GemSystem.On;

        /// Worn and working: the gem granting `grantedBy` is worn by the
        /// player's actual scheme.
        public static bool Working(Stat grantedBy)
        {
            var d = Of(grantedBy);
            // Without a gem for the stat, or when rows are read directly, the stat counts as
            // working if the stat set has it or mentions it.
            if (d == null || RowsDirect)
            {
                // The old reading, straight off the stats.
                var s = Progress.Current?.Stats;
                return s != null && (s.Has(grantedBy) || s.Mentions(grantedBy));
            }
            var scheme = GemPlayer.Scheme;
            if (scheme == null) return false;
            // On the board, a node counts only if it works and holds this gem. A spell must also
            // be used by hand, and the node must not be displaced from the skill buttons.
            foreach (var n in scheme.Nodes.Values)
                if (n.Works && n.Def == d && (!d.IsSpell || GemTechniques.ByHand(n)) && !SkillButtons.Displaced(n))
                    return true;
            return false;
        }

        /// The gem that grants it where one stands on the board.
        public static Node NodeOf(Stat grantedBy)
        {
            var d = Of(grantedBy);
            // With the gem system off, the cached lone node stands in for a board node.
            if (d != null && !GemSystem.On) return Lone(d);
            var scheme = GemPlayer.Scheme;
            if (d == null || scheme == null) return null;
            foreach (var n in scheme.Nodes.Values)
                if (n.Works && n.Def == d) return n;
            return null;
        }

        /// A granted passive with no system left to wear it: its own gem,
        /// alone. Cached, and rebuilt when its rank moves.
        private static Node Lone(GemDef d)
        {
            // Returns null unless the passive is allocated and not superseded by another granted
            // gem.
            if (!Granted(Progress.Current?.Stats, d)) return null;
            int rank = GemLevels.GrantedNow(d);
            // The cache is reused only at the same rank. For example, a cached rank-2 node is
            // rebuilt as a new instance and node once GrantedNow reports 3.
            if (lone.TryGetValue(d, out var n) && n.Gem.Rank == rank) return n;
            var g = new GemInstance { Def = d, Iid = "g:" + d.Id, Rank = rank, Rev = 3 };
            // The lone node sits on the cell of the gem's home slot.
            lone[d] = n = new Node { Cell = GemBoard.CellOf(GemBoard.HomeOf(g)), Gem = g };
            return n;
        }

        public static bool RowWorks(GemDef d)
        {
            if (d == null || !d.IsGranted) return false;
            // RowWithoutBoard, when set, decides outright. Otherwise item gems never qualify,
            // ByRows gems always do, and any other gem does only if its role is not Effect and it
            // is not a spell. The && binds tighter than ||, so a ByRows spell passes.
            return d.RowWithoutBoard ?? (!ItemGrants.IsItemGem(d) && (d.ByRows || d.Role != Role.Effect && !d.IsSpell));
        }

        /// Active: allocated, and not superseded by another granted gem.
        public static bool Granted(StatSet s, GemDef g)
        {
            // The checks short-circuit in order, so GrantedBy.Value is read only after IsGranted
            // has passed.
            return s != null && g.IsGranted && Rowed(s, g.GrantedBy.Value) && !Superseded(s, g);
        }

        private static bool Rowed(StatSet s, Stat st) => s.Has(st) || s.Mentions(st);

        /// <summary>
        /// A gem is superseded when another granted gem's Supersedes names this gem's stat and that
        /// other gem's own stat is allocated. For example, with both rows allocated and B
        /// superseding A, only B stays granted.
        /// </summary>
        private static bool Superseded(StatSet s, GemDef g)
        {
            foreach (var o in GemCatalog.Granted)
                if (!ReferenceEquals(o, g) && o.Supersedes == g.GrantedBy && o.IsGranted
                    && Rowed(s, o.GrantedBy.Value))
                    return true;
            return false;
        }

        /// <summary>
        /// Evaluated lazily; a null stat set yields nothing.
        /// </summary>
        public static IEnumerable<GemDef> Current(StatSet s)
        {
            if (s == null) yield break;
            foreach (var g in GemCatalog.Granted)
                if (Granted(s, g)) yield return g;
        }

        /// The worn set against the stats: fresh ones land at their home
        /// cell, changed ranks are taken over, and gone ones leave the board.
        public static int Synced;
        internal static void Sync(Player p, StatSet s)
        {
            if (p != null && s != null && GemSystem.On)
            {
            // The active granted gems come in catalogue order, which fixes the order of ids in the
            // signature.
            var defs = Current(s).ToList();
            // For example, gems a and b with 4 board changes at level 7 give "a,b#4#7". Any change
            // to the set, the change count or the level makes the signature differ, and the level
            // counts as 1 without progress.
            string Sig = string.Join(",", defs.Select(g => g.Id)) + "#" + GemPlayer.Changes + "#" + (Progress.Current?.Level ?? 1);
            // An unchanged signature skips all work; Forget clears it to force a full pass.
            if (Sig == lastSignature) return;
            lastSignature = Sig;
            var state = GemPlayer.State;
            // The board is copied on write: w stays null until the first change, so an unchanged
            // board is never adopted.
            BoardState w = null;
            foreach (var def in defs)
            {
                int rank = GemLevels.GrantedNow(def);
                // Copies granted through items are ignored, so only the passive's own gem counts
                // as already present.
                var here = state.Cells.FirstOrDefault(x => x.Value.Def == def && !ItemGrants.IsItemGrant(x.Value));
                if (here.Value != null)
                {
                    if (here.Value.Rank != rank)
                    {
                        // A rank change is written into the copy at the same cell the gem already
                        // occupies.
                        w = w ?? state.Copy();
                        w.Cells[here.Key].Rank = rank;
                    }
                    continue;
                }
                w = w ?? state.Copy();
                // A newly granted gem goes to its home cell, and the player gets a top-left
                // message naming it.
                w.Cells[GemBoard.HomeOf(def)] = new GemInstance { Def = def, Iid = "g:" + def.Id, Rank = rank, Rev = 3 };
                p.Message(MessageHud.MessageType.TopLeft, string.Format(L.Id("gem.granted.new", "Skill gem {0} waits under your skill board"), GemCatalog.Name(def)), 0, null);
            }
            // The loop walks a snapshot of the original cells while removing from the copy. A
            // passive-granted gem that is no longer active leaves the copy's cells, inputs and
            // on-maps together.
            foreach (var kv in state.Cells.ToArray())
            {
                if (kv.Value.Def.IsGranted && !ItemGrants.IsItemGrant(kv.Value) && !defs.Contains(kv.Value.Def))
                {
                    w = w ?? state.Copy();
                    w.Cells.Remove(kv.Key);
                    w.Input.Remove(kv.Key);
                    w.On.Remove(kv.Key);
                }
            }
            if (w == null) return;
            GemPlayer.AdoptGranted(w);
            Synced++;
            }
        }

        /// The next Sync re-reads the roster instead of keeping what it last
        /// saw.
        internal static void Forget() => lastSignature = null;

        /// Moves the gem of a granted passive from its home cell onto the
        /// first free open cell of the board.
        public static string Deploy(GemDef g)
        {
            // Returns null when the gem ends up outside its home cell, or a reason string when it
            // cannot.
            var p = Player.m_localPlayer;
            if (p == null || g == null || !g.IsGranted) return "no gem";
            // Stats are recomputed and a forced sync runs first, so the home cell reflects the
            // current allocation before anything is moved.
            Progress.Current?.RecomputeStats();
            Forget();
            Sync(p, Progress.Current?.Stats);
            var s = GemPlayer.State;
            string home = GemBoard.HomeOf(g);
            // Already worn outside its home cell.
            if (s.Cells.Any(kv => !GemBoard.IsHome(kv.Key) && kv.Value.Def == g)) return null;
            // An empty home cell means the passive does not grant the gem right now.
            if (s.At(home) == null) return "the row does not grant it";
            // The first cell in GemBoard.Cells order that is open and empty is taken, and the
            // reason returned by Move is passed back unchanged.
            foreach (var c in GemBoard.Cells)
                if (s.IsOpen(c.Id) && s.At(c.Id) == null) return GemPlayer.Move(home, c.Id);
            return "no free open cell";
        }

        /// The weapon kinds a gem's technique wears on: the kinds its mods
        /// reach, the ones it names as chips, and its own kinds. Empty means
        /// it reads the item's own tag.
        private static HashSet<WeaponKind> Kinds(GemDef t)
        {
            var k = new HashSet<WeaponKind>();
            // Maps a subject back to every kind except None whose Subjects.OfKind equals it, so
            // one subject can add several kinds.
            void Take(Subject o)
            {
                foreach (WeaponKind d in Enum.GetValues(typeof(WeaponKind)))
                    if (d != WeaponKind.None && Subjects.OfKind(d) == o) k.Add(d);
            }
            // Grants without Overs contribute nothing.
            foreach (var m in t.Grants)
                if (m.Overs != null)
                    foreach (var o in m.Overs) Take(o);
            foreach (var o in t.Chips) Take(o);
            foreach (var o in t.OnKinds) Take(o);
            return k;
        }

        /// Whether a gem's technique belongs on an item: an imported skill's
        /// own test, then the gem's own predicate, then its per-weapon list,
        /// then the kinds its grants and chips name, then the weapon's tag
        /// when it names none.
        public static bool OnItem(GemDef t, Player p, ItemDrop.ItemData it)
        {
            // An imported skill's own test decides alone. A null gem falls through here and is
            // refused on the next line.
            if (t?.ImportedSkill != null) return t.ImportedSkill.Matches(it);
            if (t == null || it?.m_shared == null) return false;
            // When RidesOwn gives a bool, the item must have its own alternate attack matching it;
            // a null result skips this check.
            if (AltAttacks.RidesOwn(t.Id) is bool alt && !AltAttacks.HasOwn(it, alt)) return false;
            if (t.TechApplies != null)
            {
                // A predicate that throws counts as not fitting.
                try { return t.TechApplies(p, it); }
                catch (Exception) { return false; }
            }
            if (GemWeapons.Listed(it, t.Id)) return true;
            var kinds = Kinds(t);
            // When the gem names kinds, the weapon's kind must be one of them.
            if (kinds.Count > 0) return kinds.Contains(WeaponAffixes.For(it).Kind);
            // With no kinds, only a gem with no Weapons string fits, and then it fits any weapon
            // whose kind is not None.
            return string.IsNullOrEmpty(t.Weapons) && WeaponAffixes.For(it).Kind != WeaponKind.None;
        }

        /// The kinds' own words: the same set Kinds answers with.
        public static string KindWords(GemDef t) => string.Join("+", Kinds(t).Select(k => k.ToString()));

        /// Two on-button gems that replace the same stat on overlapping
        /// weapons.
        public static bool Clash(GemDef a, GemDef b)
        {
            // A clash needs both gems on a button, the same Replaces other than None, and neither
            // gem bindable.
            if (a == null || b == null || ReferenceEquals(a, b) || !a.OnButton || !b.OnButton
                || a.Replaces == ActionSlot.None || a.Replaces != b.Replaces
                || SkillButtons.Bindable(a) || SkillButtons.Bindable(b)) return false;
            var ka = Kinds(a); var kb = Kinds(b);
            bool wa = ka.Count == 0 && !string.IsNullOrEmpty(a.Weapons);
            bool wb = kb.Count == 0 && !string.IsNullOrEmpty(b.Weapons);
            // If either gem has no kinds but does have a Weapons string, both must be like that
            // and the strings must be equal.
            if (wa || wb) return wa && wb && a.Weapons == b.Weapons;
            // Otherwise a gem with no kinds fits any weapon and so clashes. For example, {Sword}
            // against {Axe} does not clash, but {} against {Axe} does.
            return ka.Count == 0 || kb.Count == 0 || ka.Overlaps(kb);
        }

        /// The gem worn outside the home cells, other than at except, that
        /// clashes with t.
        public static GemDef ClashOn(BoardState b, GemDef t, string except = null)
        {
            if (t == null || !t.OnButton) return null;
            // The except cell and the home cells are skipped. A gem granted through an item on the
            // board does not count against an item gem t.
            foreach (var kv in b.Cells)
                if (kv.Key != except && !GemBoard.IsHome(kv.Key) && Clash(kv.Value.Def, t)
                    && (!ItemGrants.IsItemGrant(kv.Value) || !ItemGrants.IsItemGem(t))) return kv.Value.Def;
            return null;
        }

        [HarmonyPatch(typeof(Humanoid), nameof(Humanoid.DropItem))]
        private static class NoDrop
        {
            /// <summary>
            /// Returning false skips the original DropItem, and __result reports false.
            /// </summary>
            private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                if (!Pinned(item)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData) })]
        private static class NoMove
        {
            // The move is skipped for a granted gem and its result is left untouched.
            private static bool Prefix(ItemDrop.ItemData item) => !Pinned(item);
        }

        [HarmonyPatch(typeof(Inventory), nameof(Inventory.MoveItemToThis),
            new Type[] { typeof(Inventory), typeof(ItemDrop.ItemData), typeof(int), typeof(int), typeof(int) })]
        private static class NoMoveAt
        {
            private static bool Prefix(ItemDrop.ItemData item, ref bool __result)
            {
                if (!Pinned(item)) return true;
                __result = false;
                return false;
            }
        }

        [HarmonyPatch]
        private static class NoBag
        {
            /// <summary>
            /// Patches every instance AddItem overload that returns bool and takes the item as its
            /// first parameter.
            /// </summary>
            private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
                => typeof(Inventory).GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                    .Where(m => m.Name == "AddItem" && m.ReturnType == typeof(bool) && m.GetParameters().FirstOrDefault()?.ParameterType == typeof(ItemDrop.ItemData));

            private static bool Prefix(Inventory __instance, object[] __args, ref bool __result)
            {
                // The hand inventory is exempt because lifting a gem puts it into GemHand.Hand
                // through AddItem.
                if (ReferenceEquals(__instance, GemHand.Hand) || !Pinned(__args[0] as ItemDrop.ItemData)) return true;
                __result = false;
                return false;
            }
        }

        /// The sync's memory of what it last resolved.
        private static string lastSignature;

        /// <summary>
        /// Forgetting the signature and emptying the lone cache on shutdown make the next session
        /// sync and rebuild from scratch.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), nameof(ZNet.Shutdown))]
        private static class Exit
        {
            private static void Prefix()
            {
                Forget();
                lone.Clear();
            }
        }
    }
}
