/*
 * Sets up and inspects in-game test fixtures. Placement spawns prefabs on a four-wide grid that
 * advances through a counter in the caller's context. The gem-board coroutines follow one pattern:
 * build or copy a board state, install it with TestSet, call Invalidate (and usually a
 * SchemeChanged notice), then yield to a wait before the caller reads the results. Comparison
 * helpers flatten boards, cards and rects into strings or tolerance checks, and the Check
 * overloads print each result and add failures to the context's bad counter.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// A failed check adds one to ctx.bad and has FAIL appended to its printed line. The
        /// context is passed by ref, so the caller reads the updated count afterwards.
        /// </summary>
        private static void Check(bool ok, string s, ref bwd ctx) { if (!ok) { ctx.bad++; } Line("  " + s + (ok ? "" : "  ! FAIL")); }

        /// <summary>A prefab placed on a grid in front of the player, its ZDO tagged.</summary>
        private static ZDO Place(GameObject pf, string tag, ref bwd ctx)
        {
            // Slots fill in rows of four, the column from n % 4 and the row from n / 4. For
            // example, n = 0 lands 6 units ahead and 7.5 to the left, and n = 5 lands 11 ahead and
            // 2.5 left. Each object faces back toward the player.
            GameObject o = UnityEngine.Object.Instantiate(pf,
                ctx.p.transform.position + ctx.fwd * (6f + 5f * (ctx.n / 4)) + ctx.right * (-7.5f + 5f * (ctx.n % 4)),
                Quaternion.LookRotation(-ctx.fwd));
            // Advancing the counter here gives the next call the next free slot, so fixtures never
            // overlap.
            ctx.n++;
            // Every spawned object is recorded in ctx.made for the caller.
            ctx.made.Add(o);
            // The tag is written to the network ZDO rather than the GameObject, so TagOf reads it
            // back from the ZDO.
            ZDO z = o.GetComponent<ZNetView>().GetZDO();
            z.Set(ZDOVars.s_tag, tag);
            return z;
        }

        /// <summary>
        /// Returns the fallback given here when no tag was ever set on the ZDO.
        /// </summary>
        internal static string TagOf(ZDO z) => z.GetString(ZDOVars.s_tag, "");
        internal static ZDOID PortalTarget(ZDO z) => z.GetConnectionZDOID(ZDOExtraData.ConnectionType.Portal);
        /// <summary>Connect two portals both ways: each end to the other.</summary>
        internal static void LinkPortals(ZDO a, ZDO b)
        {
            // Each end stores the other's uid, so PortalTarget on either portal returns its
            // partner.
            a.SetConnection(ZDOExtraData.ConnectionType.Portal, b.m_uid);
            b.SetConnection(ZDOExtraData.ConnectionType.Portal, a.m_uid);
        }

        /// <summary>
        /// Runs the gate check and the portal connection twice, with a pause after each step.
        /// </summary>
        internal static IEnumerator ConnectRounds()
        {
            // Two rounds of gate check followed by portal connection, with a 0.4 s wait after
            // every step, 1.6 s in total.
            GoldlightGate.CheckNow();
            yield return RcWait(0.4f);
            Game.instance.ConnectPortals();
            yield return RcWait(0.4f);
            GoldlightGate.CheckNow();
            yield return RcWait(0.4f);
            Game.instance.ConnectPortals();
            yield return RcWait(0.4f);
        }

        private static void Check(bool ok, string text, ref bwe ctx) { if (!ok) { ctx.bad++; } Line("  " + text + (ok ? "" : " ! FAIL")); }

        /// <summary>Fire the destination half of the travel RPC, as the receiver would.</summary>
        private static void FireTravel(ref bwe ctx)
        {
            // Reflection writes the private static fields travelFrom and travelAt (the null target
            // means static) before the RPC is sent. travelAt is set to the current unscaled time.
            HarmonyLib.AccessTools.Field(typeof(GoldlightGate), "travelFrom")
                .SetValue(null, ctx.tw);
            HarmonyLib.AccessTools.Field(typeof(GoldlightGate), "travelAt")
                .SetValue(null, UnityEngine.Time.unscaledTime);
            // The RPC is routed to the local peer's own id, so it is handled here. Its arguments
            // are the gate ZDO's uid and false.
            ZRoutedRpc.instance.InvokeRoutedRPC(ZRoutedRpc.instance.m_id,
                "PT_GoldGateTravel", new object[] { ctx.gz.m_uid, false });
        }

        /// <summary>Does the catalog say this item is offered this affix at all?</summary>
        internal static bool AffixOffered(string id, ItemDrop.ItemData it)
        {
            // An unknown affix id gives a null definition, and the method returns false.
            var d = Loot.LootCatalog.Find(id);
            return d != null && d.FitsTags(Loot.ItemTags.Of(it));
        }

        /// <summary>
        /// Roll <paramref name="n"/> uncorrupted rares with a pinned seed and count
        /// how many carried any of <paramref name="ids"/>.
        /// </summary>
        internal static int CountRolled(string prefab, string[] ids, int n, int seed)
        {
            int kept = 0;
            // One generator serves all n rolls, so a given seed always yields the same sequence of
            // items.
            var rng = new System.Random(seed);
            for (int i = 0; i < n; i++)
            {
                // A fresh item each pass keeps affixes from earlier rolls from carrying over.
                var it = RcFresh(prefab);
                string _unused;
                // Each item is rolled at level 100 as a Rare from the "creature" source. The out
                // reason is discarded.
                Loot.LootRoller.Generate(it, 100, ItemRarity.Rare, 0f, rng, "creature", out _unused);
                var env = Loot.GearEnvelope.Of(it);
                // Items are counted, not affixes: an item carrying two matching affixes still adds
                // one, and an item without an envelope adds none.
                if (env != null && env.Affixes.Any(a => ids.Contains(a.Def))) { kept++; }
            }
            return kept;
        }

        /// <summary>
        /// The normal tier of an item's affix: highest roll range, skipping any
        /// special or reserved tier.
        /// </summary>
        internal static Loot.LootCatalog.TierDef NormalTier(string id)
        {
            // Tiers are sorted by the absolute value of Max and the last one is taken, so with
            // maxima 5, -12 and 8 the -12 tier wins. If no tier passes the filter, Last throws.
            return Loot.LootCatalog.Find(id).Tiers
                .Where(t => !t.Special && !Loot.TierNames.Reserved(t.Id))
                .OrderBy(t => Mathf.Abs(t.Max)).Last();
        }

        /// <summary>
        /// Enchants the item with the affix at its normal tier and returns the
        /// first mod value of the added affix, or 0 if it was not applied.
        /// </summary>
        internal static float EnchantNormal(ItemDrop.ItemData it, string id)
        {
            var def = Loot.LootCatalog.Find(id);
            // The generator is seeded with the id's length, so every 8-character id always
            // enchants with seed 8.
            var env = Loot.LootRoller.Enchant(it, def, NormalTier(id), new System.Random(id.Length),
                out string why);
            // A failed enchant logs the reason and returns 0, which callers cannot tell apart from
            // a real value of 0.
            if (env == null) { Line("  " + id + " not applied: " + why); return 0; }
            // The envelope is written to the item before the affix cache is invalidated, so the
            // next read sees the new affix.
            env.Write(it);
            ItemAffixes.Invalidate(it);
            // The newest affix is taken to be the last one in the list, and only its first mod's
            // value is returned.
            return env.Affixes.Last().Mods[0].Value;
        }

        // Unlocked cells plus the gem in every cell that is not a home cell.
        internal static string BoardKey(Gems.BoardState x)
        {
            // A null board maps to the AgNone marker rather than throwing.
            if (x == null) { return AgNone; }
            // Ordinal sorting makes the string independent of set order, so Unlocked {b2, a1}
            // always gives "a1,b2".
            string ring = string.Join(",", x.Unlocked.OrderBy(i => i, StringComparer.Ordinal));
            // Each non-home cell becomes key=defId~iid, sorted by key and joined with semicolons.
            string cells = string.Join(";", x.Cells.Where(kv => !Gems.GemBoard.IsHome(kv.Key))
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value.Def.Id + "~" + kv.Value.Iid));
            return ring + " | " + cells;
        }

        /// <summary>
        /// Builds the same format as BoardKey, for example "a1,b2 | c3=gemA~7;d4=gemB~9". Two
        /// boards compare equal only when unlocked cells, gem ids and instance ids all match.
        /// </summary>
        internal static string BoardSignature(Gems.BoardState x)
        {
            if (x == null) { return AgNone; }
            string ring = string.Join(",", x.Unlocked.OrderBy(i => i, StringComparer.Ordinal));
            // Home cells are skipped.
            string cells = string.Join(";", x.Cells.Where(kv => !Gems.GemBoard.IsHome(kv.Key))
                .OrderBy(kv => kv.Key, StringComparer.Ordinal)
                .Select(kv => kv.Key + "=" + kv.Value.Def.Id + "~" + kv.Value.Iid));
            return ring + " | " + cells;
        }

        /// <summary>Set a board, refresh once and wait.</summary>
        internal static IEnumerator ShowBoard(Gems.BoardState b)
        {
            // Unlike Publish, this sends no GemRuntime.SchemeChanged notice. It waits
            // ArenaBumpsMax before returning.
            Gems.GemPlayer.TestSet(b);
            Gems.GemPlayer.Invalidate();
            yield return W(ArenaBumpsMax);
        }

        /// <summary>
        /// Returns null when the current scheme has no node for the cell.
        /// </summary>
        internal static Gems.Node NodeAt(Gems.Cell c)
            => Gems.GemPlayer.Scheme.Nodes.TryGetValue(c.Id, out var n) ? n : null;
        /// <summary>
        /// A card counts as clean when it exists and has either no warning or exactly the context's
        /// btnWarn warning.
        /// </summary>
        private static bool CardClean(Gems.GemText.GemCard g, ref bwx ctx) => g != null && (g.Warning == null || g.Warning == ctx.btnWarn);

        /// <summary>
        /// A null card gives AgNone and a null description becomes empty. Tags are stripped from
        /// metric keys and the description, so equal content compares equal whatever the markup.
        /// </summary>
        internal static string CardText(PassiveTree.Gems.GemText.GemCard g)
            => g == null ? AgNone
             : "«" + g.Title + "» «" + g.Kind + "» [" + string.Join("; ", g.Metrics.Select(kv => UI.ItemTooltip.StripTags(kv.Key) + "=" + kv.Value)) + "]"
             + " «" + UI.ItemTooltip.StripTags(g.Description ?? "") + "»"
             + " req «" + g.Requires + "» types «" + g.DamageTypes + "» warn «" + g.Warning + "» " + g.Capacity;

        /// <summary>Read a card metric by its localized caption.</summary>
        internal static string MetricOf(PassiveTree.Gems.GemText.GemCard g, string key, string en)
        {
            // The caption is built from key and en and then compared with each metric key after
            // tag stripping.
            string cap = L.Id(key, en);
            // With no match, FirstOrDefault yields a default pair whose Value is null. A null card
            // also gives null.
            return g?.Metrics.FirstOrDefault(kv => UI.ItemTooltip.StripTags(kv.Key) == cap).Value;
        }

        /// <summary>
        /// True if a visible support that the uncut support stone opens can
        /// support this gem and can be cut.
        /// </summary>
        internal static bool SupportOffered(PassiveTree.Gems.GemDef d)
            => PassiveTree.Gems.GemCatalog.All.Any(s => !s.Hidden
                && PassiveTree.Gems.GemItems.Opens("PT_GemUncutSupport", s)
                && PassiveTree.Gems.GemBoard.Supports(s, d)
                && PassiveTree.Gems.GemCut.WhyNot(s) == null);
        /// <summary>
        /// Resets the board and the starter state, then plants a test gem of the given definition
        /// in a usable cell.
        /// </summary>
        private static Gems.GemInstance PlantSkill(Gems.GemDef d, ref bxa ctx)
        {
            // A fresh board and a starter reset come first, so the starter grant below starts from
            // a known state.
            Gems.GemPlayer.TestSet(Gems.BoardState.Fresh());
            Gems.GemStarter.Reset(ctx.p);
            // Every gem item out of the inventory, then the starter.
            foreach (var i in ctx.inv.GetAllItems().Where(i => Gems.GemItems.Any(i)).ToList())
            {
                // The query is materialised with ToList before this loop, so removing items does
                // not disturb the enumeration.
                ctx.inv.RemoveItem(i);
            }
            // Returns null when the starter cannot be given.
            if (!Gems.GemStarter.TestGive(ctx.p)) { return null; }
            var st = Gems.GemPlayer.State;
            // Picks the first open non-home cell that has at least one open non-home neighbour.
            // Null means the board offers no such pair.
            Gems.Cell cell = Gems.GemBoard.Cells.FirstOrDefault(c => !Gems.GemBoard.IsHome(c.Id) && st.IsOpen(c.Id)
                && Gems.GemBoard.Neighbours(c).Any(n => !Gems.GemBoard.IsHome(n.Id) && st.IsOpen(n.Id)));
            if (cell == null) { return null; }
            // The planted instance gets a new iid, rank 1 and Rev 3.
            var fake = new Gems.GemInstance { Def = d, Iid = Gems.GemInstance.NewIid(), Rank = 1, Rev = 3 };
            // A copy is edited and installed, so the state object read above is not changed in
            // place.
            var fb = st.Copy();
            fb.Cells[cell.Id] = fake;
            Gems.GemPlayer.TestSet(fb);
            // The custom-data entry records the planted gem's iid under the starter-skill key.
            ctx.p.m_customData["pt.tut.starter.skill"] = fake.Iid;
            return fake;
        }
        /// <summary>
        /// Follows the same steps as PlantSkill, but first clears every ctx.keys entry from custom
        /// data and always plants tech-heavy-strike.
        /// </summary>
        private static Gems.GemInstance PlantStarter(ref bxd ctx)
        {
            foreach (var k in ctx.keys) { ctx.p.m_customData.Remove(k); }
            Gems.GemPlayer.TestSet(Gems.BoardState.Fresh());
            foreach (var i in ctx.inv.GetAllItems().Where(i => Gems.GemItems.Any(i)).ToList()) { ctx.inv.RemoveItem(i); }
            if (!Gems.GemStarter.TestGive(ctx.p)) { return null; }
            var st = Gems.GemPlayer.State;
            Gems.Cell cell = Gems.GemBoard.Cells.FirstOrDefault(c => !Gems.GemBoard.IsHome(c.Id) && st.IsOpen(c.Id)
                && Gems.GemBoard.Neighbours(c).Any(n => !Gems.GemBoard.IsHome(n.Id) && st.IsOpen(n.Id)));
            if (cell == null) { return null; }
            var fake = new Gems.GemInstance { Def = Gems.GemCatalog.Find("tech-heavy-strike"), Iid = Gems.GemInstance.NewIid(), Rank = 1, Rev = 3 };
            var fb = st.Copy();
            fb.Cells[cell.Id] = fake;
            Gems.GemPlayer.TestSet(fb);
            ctx.p.m_customData["pt.tut.starter.skill"] = fake.Iid;
            return fake;
        }

        /// <summary>
        /// The GetMaxEitr result is discarded. The call comes after invalidation and before the
        /// aura scheme notice.
        /// </summary>
        private static void SetAuraBoard(string[] g, ref bxk ctx)
        {
            Gems.GemPlayer.TestSet(AfBoard(g));
            Gems.GemPlayer.Invalidate();
            ctx.p.GetMaxEitr();
            Gems.GemAuras.SchemeChanged();
        }

        internal static Gems.Node NodeOfCell(Gems.Cell c)
        {
            // Null when the current scheme has no node for this cell.
            if (!Gems.GemPlayer.Scheme.Nodes.TryGetValue(c.Id, out var n)) { return null; }
            return n;
        }

        /// <summary>
        /// Every Technique-role gem needs art. Other gems need it only when their id has one of the
        /// listed prefixes, or is aura-murder, and no icon is registered under their art key.
        /// </summary>
        internal static bool NeedsTechniqueArt(Gems.GemDef x)
            => x.Role == Gems.Role.Technique
            || ((x.Id.StartsWith("spell-") || x.Id.StartsWith("tech-") || x.Id.StartsWith("meta-") || x.Id == "aura-murder")
                && !UI.IconRegistry.Has(Gems.GemArt.ItemKey(x)));

        /// <summary>
        /// Invokes the method stored in ctx.rightClick on ctx.gui with the player grid, the item
        /// and its grid position.
        /// </summary>
        private static void RightClick(ItemDrop.ItemData it, ref bxz ctx)
            => ctx.rightClick.Invoke(ctx.gui, new object[] { ctx.gui.m_playerGrid, it, it.m_gridPos });

        internal static Gems.Node NodeById(string id)
        {
            var sc = Gems.GemPlayer.Scheme;
            // Null when no scheme exists. When several nodes share the definition id, the first in
            // dictionary order is returned.
            return sc == null ? null : sc.Nodes.Values.FirstOrDefault(n => n.Def.Id == id);
        }
        internal static float SupportMore(Gems.Node n)
        {
            // Starts at 1 and multiplies in (1 + value) for each DamagePct More row, so rows of
            // 0.3 and 0.2 give 1.3 × 1.2 = 1.56. A null node gives 1.
            float m = 1f;
            if (n != null)
            {
                foreach (var s in Gems.GemTechniques.SupportRows(n))
                {
                    // DamagePct More supports only
                    if (s.Key == Stat.DamagePct && s.Form == Form.More) { m *= 1 + s.Value; }
                }
            }
            return m;
        }
        internal static float DamageMul(Gems.Node n, Subject[] over, bool open = false)
        {
            // Returns -1 when no progress or stats exist.
            var st = Progress.Current?.Stats;
            if (st == null) { return -1; }
            // With open set, the multiplier is read without entering the node's scope.
            if (open) { return st.MulOf(Stat.DamagePct, Subjects.Of(over)); }
            int t = Gems.GemScope.Enter(n);
            // Leave runs in finally, so the scope entered above is released even if MulOf throws.
            try { return st.MulOf(Stat.DamagePct, Subjects.Of(over)); }
            finally { Gems.GemScope.Leave(t); }
        }
        internal static IEnumerator Publish(Gems.BoardState b)
        {
            // Installs the board, invalidates it and notifies GemRuntime in that order, then waits
            // 0.4 s.
            Gems.GemPlayer.TestSet(b);
            Gems.GemPlayer.Invalidate();
            Gems.GemRuntime.SchemeChanged();
            yield return W(0.4f);
        }

        internal static string ScopeRows(int c) => Gems.GemScope.Say(c);

        /// <summary>Run stamina drain multiplier after the status effects modify it.</summary>
        private static float RunDrainMul(ref byk ctx)
        {
            // Starts from a base multiplier of 1, which the status effects change through the ref
            // argument.
            float mul = 1f;
            ctx.p.GetSEMan().ModifyRunStaminaDrain(1f, ref mul, ctx.p.transform.forward, true);
            return mul;
        }
        internal static Gems.Node CellNode(Gems.Cell c) => Gems.GemPlayer.Scheme.Nodes.TryGetValue(c.Id, out var n) ? n : null;
        /// <summary>
        /// A plain substring test on the affix id.
        /// </summary>
        internal static bool IsGlancing(Loot.LootCatalog.AffixDef d) { return d.Id.Contains("glancing"); }
        internal static ItemDrop.ItemData ItemOf(GameObject pf)
        {
            // Unlike FreshItem, this keeps the prefab's stack size.
            var it = pf.GetComponent<ItemDrop>().m_itemData.Clone();
            it.m_dropPrefab = pf;
            return it;
        }

        private static void Check(bool ok, string s, ref byv ctx) { if (!ok) { ctx.bad++; } Line("  " + s + (ok ? "" : "  ! FAIL")); }
        /// <summary>
        /// Formats the ids as "[a,b]", or "[]" when there are none.
        /// </summary>
        internal static string InfluenceIds(ItemDrop.ItemData it) => "[" + string.Join(",", Influences.Of(it).Select(d => d.Id)) + "]";
        /// <summary>
        /// Each of the four components must match within 1e-6.
        /// </summary>
        internal static bool SameRect(Rect a, Rect b) =>
            Mathf.Abs(a.x - b.x) < 1e-6f && Mathf.Abs(a.y - b.y) < 1e-6f
            && Mathf.Abs(a.width - b.width) < 1e-6f && Mathf.Abs(a.height - b.height) < 1e-6f;
        /// <summary>
        /// UV rect of a 128px icon cell in a 2048x1280 atlas, inset by 2.5px, with
        /// rows counted from the top.
        /// </summary>
        internal static Rect IconRect(int col, int rowFromTop)
            => new Rect((col * 128f + 2.5f) / 2048f, ((9 - rowFromTop) * 128f + 2.5f) / 1280f,
                (128f - 5f) / 2048f, (128f - 5f) / 1280f);

        /// <summary>
        /// Counts only nodes that both work and hold a smite gem.
        /// </summary>
        internal static int LiveSmiteCount() => Gems.GemPlayer.Scheme.Nodes.Values.Count(n => n.Works && Gems.SmiteGem.Is(n.Def));

        internal static string CellOfIid(string iid)
        {
            // Returns a null key when no cell holds that iid.
            return Gems.GemPlayer.State.Cells.FirstOrDefault(kv => kv.Value.Iid == iid).Key;
        }

        internal static StatSet StatsOrNull() => Progress.Current?.Stats;

        internal static IEnumerator WaitForForges(int n, float patience = 6f)
        {
            // Polls every 0.1 s until AliveCount reaches n or patience runs out, 60 polls at the
            // default. A timeout is not reported.
            for (float t = 0; t < patience && ForgeHost.AliveCount < n; t += 0.1f) { yield return W(0.1f); }
        }
        internal static StatSet SettledStats() => Progress.Current.Stats;

        /// <summary>Publish a board and wait.</summary>
        internal static IEnumerator PublishBoard(Gems.BoardState b)
        {
            Gems.GemPlayer.TestSet(b);
            Gems.GemPlayer.Invalidate();
            Gems.GemRuntime.SchemeChanged();
            yield return W(0.4f);
        }

        internal static IEnumerator MoveGem(string from, string to)
        {
            // Move returns a reason on refusal or null on success. A refusal is only logged: the
            // board is still invalidated and the wait still runs.
            string why = Gems.GemPlayer.Move(from, to);
            if (why != null) { Line("  move " + from + " -> " + to + ": " + why); }
            Gems.GemPlayer.Invalidate();
            Gems.GemRuntime.SchemeChanged();
            yield return W(0.4f);
        }

        internal static IEnumerator PutGem(string id, string cell)
        {
            var fb = Gems.GemPlayer.State.Copy();
            // Overwrites any gem already in the cell. The new instance gets a new iid, rank 1 and
            // Rev 3.
            fb.Cells[cell] = new Gems.GemInstance { Def = Gems.GemCatalog.Find(id), Iid = Gems.GemInstance.NewIid(), Rank = 1, Rev = 3 };
            Gems.GemPlayer.TestSet(fb);
            Gems.GemPlayer.Invalidate();
            Gems.GemRuntime.SchemeChanged();
            yield return W(0.4f);
        }

        internal static string FreeNeighbour(string cell)
        {
            // Returns the first neighbour, in the order Neighbours gives them, that is both empty
            // and not sealed. Returns null if none qualifies.
            foreach (var n in Gems.GemBoard.Neighbours(Gems.GemBoard.CellOf(cell)))
            {
                if (Gems.GemPlayer.State.At(n.Id) == null && !Gems.GemBoard.IsSealed(n.Id)) { return n.Id; }
            }
            return null;
        }

        internal static IEnumerator RemoveGem(string cell)
        {
            var fb = Gems.GemPlayer.State.Copy();
            // The board is republished even when the cell was already empty.
            fb.Cells.Remove(cell);
            Gems.GemPlayer.TestSet(fb);
            Gems.GemPlayer.Invalidate();
            Gems.GemRuntime.SchemeChanged();
            yield return W(0.4f);
        }

        /// <summary>
        /// Baseline link, eitr and health mods, followed by the given extras.
        /// </summary>
        internal static Mod[] TestMods(params Mod[] more) => new[] {
            new Mod(Stat.MasteryLink2, 1f), new Mod(Stat.LinkPersistence, 1f), new Mod(Stat.LinkGraceSeconds, 120f),
            new Mod(Stat.MaxEitrFlat, 400f) { Form = Form.Flat }, new Mod(Stat.MaxHealthFlat, 1500f) { Form = Form.Flat } }
            .Concat(more).ToArray();
    }
}
