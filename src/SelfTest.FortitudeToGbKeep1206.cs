/*
 * Runs developer checks as Unity coroutines against the live local player: each step yields waits
 * and shots between changes to the game, so a driver must advance it over frames, while the gear
 * helpers run at once between yields. Every step opens with ErrStart, resets its failure counter
 * (fbad or acBad), and closes with a summary built from that counter plus ErrStop. The location
 * helpers find a world place, teleport there and poll until its scan has loaded. The gem board
 * step writes a board, forgets and re-reads it, offers a stale board, kills the player, then
 * restores the board it started with.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Gems;
using PassiveTree.Loot;

namespace PassiveTree
{
    // Developer self tests: each step drives the mod in a live game, takes shots and logs its checks.
    public static partial class SelfTest
    {
        /// <summary>
        /// Shows the steadfast threshold at two shares of max health, taking shots at full health,
        /// below the threshold and just after a hit for each share.
        /// </summary>
        static IEnumerator FortitudeStep(Player p)
        {
            ErrStart();
            // Only the flat health bonus is applied first, so the max read below already includes
            // the +300 that the later passes also carry.
            Rows(new Mod[] { new Mod(Stat.MaxHealthFlat, 300f) { Form = Form.Flat } });
            yield return W(0.6f);
            // Captured once: both thresholds are shares of this value, not of the max read after
            // each pass's mods are applied.
            float max = p.GetMaxHealth();
            // One pass per share; the share names the shots, so 0.8 gives "fortitude-80-full",
            // "-below" and "-hit".
            foreach (float share in new float[] { ArenaBumpsMax, 0.8f })
            {
                // Rows is handed the full list each pass, so the health bonus is repeated next to
                // the new threshold; the empty list at the end takes both away.
                Rows(new Mod[] { new Mod(Stat.MaxHealthFlat, 300f) { Form = Form.Flat },
                    new Mod(Stat.SteadfastThresholdFlat, max * share) { Form = Form.Flat } });
                yield return W(0.6f);
                p.SetHealth(p.GetMaxHealth());
                yield return W(1.0f);
                yield return Shot("fortitude-" + (int)(share * 100) + "-full", 0.2f);
                // At 60% of the share the health sits under the threshold: with share 0.8 and max
                // 1000 it is set to 480, under a threshold near 800.
                p.SetHealth(p.GetMaxHealth() * share * 0.6f);    // below the threshold
                yield return W(1.0f);
                yield return Shot("fortitude-" + (int)(share * 100) + "-below", 0.2f);
                // The wait after this 5-point loss is short so the shot follows the hit closely.
                p.SetHealth(p.GetHealth() - 5f);                  // a hit
                yield return W(0.08f);
                yield return Shot("fortitude-" + (int)(share * 100) + "-hit", 0f);
                // Prints the threshold computed from the current stats beside max and health, so
                // each shot can be matched with the numbers behind it.
                Line("  threshold " + Endurance.Threshold(Progress.Current.Stats).ToString("0")
                    + " of max " + p.GetMaxHealth().ToString("0") + ", health " + p.GetHealth().ToString("0"));
            }
            // Removed at the end of the pass, not in a finally in the coroutine.
            Rows(Array.Empty<Mod>());
            // Leaves the player at full health after the mods are gone.
            p.SetHealth(p.GetMaxHealth());
            Line("  fortitude: shots taken");
            Line("  errors: " + ErrStop());
        }
        /// <summary>
        /// Counts proxies whose network data names this location by the stable hash of the name,
        /// within 40 m; proxies without a valid net view are not counted, and a result above one
        /// means several proxies share that spot.
        /// </summary>
        static int ProxiesAt(string name, Vector3 at)
        {
            var h = StringExtensionMethods.GetStableHashCode(name);
            return UnityEngine.Object.FindObjectsByType<LocationProxy>(FindObjectsSortMode.None).Count(x => x != null && x.m_nview != null && x.m_nview.IsValid()
                && x.m_nview.GetZDO().GetInt(ZDOVars.s_location, 0) == h && Utils.DistanceXZ(x.transform.position, at) < 40f);
        }
        /// <summary>
        /// A coroutine cannot return a value, so the place found, or null after every poll fails,
        /// is passed to done at the end.
        /// </summary>
        static IEnumerator GoToPlace(Player p, ZoneSystem.LocationInstance li, Action<DungeonReawaken.Place> done)
        {
            // Lands 1.5 m above the stored position so the player does not arrive inside the
            // ground.
            p.TeleportTo(li.m_position + Vector3.up * 1.5f, p.transform.rotation, true);
            DungeonReawaken.Place place = null;
            // Up to 240 polls, each after W(0.5f).
            for (int i = 0; i < 240; i++)
            {
                yield return W(0.5f);
                // Nothing is looked up while the teleport is still running.
                if (p.IsTeleporting()) { continue; }
                // the proxy of the place the player was sent to
                LocationProxy pp = ProxyAt(li.m_location.m_prefabName, li.m_position);
                place = pp != null ? DungeonReawaken.PlaceOf(pp) : null;
                if (place == null) { continue; }
                // the scan must have finished loading and found the place's pieces
                DungeonReawaken.PlaceScan sc = DungeonReawaken.ScanPlace(place);
                // Place is reset to null so that running out of polls with an unfinished scan ends
                // with null, not with a half-loaded place.
                if (sc == null || sc.Loading || sc.Natural.Count == 0) { place = null; continue; }
                // Leaves the loop only once the scan has loaded and found natural pieces.
                break;
            }
            // The extra wait is only spent on success.
            if (place != null) { yield return W(4f); }
            done(place);
        }
        // 1206 - the gem board kept through death and respawn, checked over the saved pt.gb record.
        static IEnumerator GbKeep1206Step(Player p)
        {
            // God mode keeps the player alive through the board checks; the death below switches
            // it off.
            ErrStart(); acBad = 0;
            Clear(p); Rows(Array.Empty<Mod>()); p.SetGodMode(true);

            // The board string in use at the start, put back after the respawn so the test leaves
            // the player's own board.
            string keepBoard = GemPlayer.Raw;   // put back at the end, whatever happens
            Player np = null;
            try
            {
                // A real board first: one cell opens with a skill gem in it and supports beside it.
                GemDef skill = GemCatalog.Find("ice-shards");
                // The first cell that starts closed, is not sealed and is not home; First throws
                // when there is none, which the catch below reports.
                Cell spot = GemBoard.Cells.First(c => !c.StartOpen && !c.Sealed && !GemBoard.IsHome(c.Id));
                BoardState scheme = BoardState.Fresh();
                scheme.Unlocked.Add(spot.Id);
                // This receipt is among those that must still be in the record after the respawn.
                scheme.Receipts.Add("u" + spot.Id + "@gbkeep");
                scheme.Cells[spot.Id] = new GemInstance { Def = skill, Iid = GemInstance.NewIid(), Rank = 5, Rev = 3 };
                // At most three supports that are visible, not skills, not granted and able to
                // support the skill gem.
                var spare = GemCatalog.All.Where(g => !g.Hidden && !g.IsSkill && !g.IsGranted && GemBoard.Supports(g, skill)).Take(3).ToList();
                int si = 0;
                // Supports go only into neighbours that are not sealed and not home, so with few
                // such neighbours fewer are placed than found and the gem count check below fails.
                foreach (Cell nb in GemBoard.Neighbours(spot))
                    if (si < spare.Count && !nb.Sealed && !GemBoard.IsHome(nb.Id))
                    {
                        scheme.Unlocked.Add(nb.Id);
                        scheme.Cells[nb.Id] = new GemInstance { Def = spare[si++], Iid = GemInstance.NewIid(), Rank = 2, Rev = 3 };
                    }
                // Sets the board, then invalidates and signals the change, so the state and the
                // raw record are read fresh below.
                GemPlayer.TestSet(scheme); GemPlayer.Invalidate(); GemRuntime.SchemeChanged();

                string saved = GemPlayer.Raw;
                BoardState board = BoardState.Parse(saved);
                // sb is the reference every later board is compared with through BoardText.
                string sb = BoardText(board);
                Line("  board: opened " + spot.Id + ", " + skill?.Id + " with supports [" + string.Join(", ", spare.Select(g => g.Id)) + "], revision " + board?.Revision);
                // The skill gem plus every support must be saved: three supports want at least
                // four gems, and fewer than two supports fails on its own.
                Ac(board != null && board.Cells.Count >= 1 + spare.Count && spare.Count >= 2,
                    "the board is saved: " + board?.Cells.Count + " gems, " + spare.Count + " supports (want 2+)");

                // The board before the data is read: the record is taken away and the state forgotten.
                Dictionary<string, string> d = p.m_customData; string bak0; string bakS = d.TryGetValue("pt.gb.bak", out bak0) ? bak0 : null;
                // With both keys gone and the state forgotten, the board in use must come out
                // provisional.
                d.Remove("pt.gb"); d.Remove("pt.gb.bak");
                GemPlayer.TestForget(true);
                var raw = GemPlayer.State;
                // Provisional with no gem outside the home cells counts as the empty board.
                bool wasProv = GemPlayer.Provisional && raw.Cells.Count(kv => !GemBoard.IsHome(kv.Key)) == 0;

                // adopting granted gems on the provisional board must not write a record
                BoardState seeded = raw.Copy();
                // The copy gets an extra unlocked cell so the adopt has something to write if it
                // were to write.
                seeded.Unlocked.Add("c00");
                GemPlayer.AdoptGranted(seeded);
                // Any key appearing here means the provisional board reached the player data.
                bool wroteBeforeRead = d.ContainsKey("pt.gb") || d.ContainsKey("pt.gb.bak");
                Ac(wasProv && !wroteBeforeRead,
                    "before the data is read: the board in use is empty (provisional " + GemPlayer.Provisional + "), a write of it reaches nothing (written " + wroteBeforeRead + ")");

                // The record and the backup are put back as they were before the data read is
                // simulated.
                d["pt.gb"] = saved;
                if (bakS != null) d["pt.gb.bak"] = bakS;
                GemPlayer.TestDataRead(p);
                string sa = BoardText(GemPlayer.State);
                Ac(sa == sb && !GemPlayer.Provisional, "the data read: the saved board is in use again (" + (sa == sb ? "same" : sa) + ")");

                // the staleness guard: an older board must be refused
                int refused0 = GemPlayer.StaleRefused;
                // Revision 1 is older than the saved board, so writing it must be refused.
                BoardState older = BoardState.Fresh(); older.Revision = 1;
                GemPlayer.TestStale(older);
                string afterRecord = GemPlayer.Raw;
                string afterBak = d.TryGetValue("pt.gb.bak", out var bak) ? bak : null;
                // Passes only if record and backup are unchanged, the refused count rose by
                // exactly one and the board in use still matches sb.
                Ac(afterRecord == saved && afterBak == bakS && GemPlayer.StaleRefused == refused0 + 1 && BoardText(GemPlayer.State) == sb,
                    "an older board is not written: record kept " + (afterRecord == saved) + ", backup kept " + (afterBak == bakS) + ", refused " + (GemPlayer.StaleRefused - refused0) + ", the saved board in use " + (BoardText(GemPlayer.State) == sb));
            }
            catch (Exception e)
            {
                // A throw anywhere in the board part fails once, and the death part still runs.
                Ac(false, "threw " + e);
            }

            // the death itself: god mode off, a killing hit, and OnDeath run by hand if the player still stands
            string recorded = GemPlayer.Raw;
            BoardState before = BoardState.Parse(recorded);
            int refusedBefore = GemPlayer.StaleRefused;
            Player old = p;
            // LetDie is on only from the killing hit until the new player appears or 90 s pass.
            LetDie = true;
            p.SetGodMode(false);
            HitData hit = new HitData(); hit.m_point = p.transform.position; hit.m_dir = Vector3.down;
            // Damage far beyond any health so the single hit kills.
            hit.m_damage.m_damage = 1e9f;
            p.Damage(hit);
            float dw = 0f;
            // Polls every quarter second for up to 3 s of real time, unaffected by the game's time
            // scale.
            while (dw < 3f && !p.IsDead()) { yield return new WaitForSecondsRealtime(0.25f); dw += 0.25f; }
            // If the hit did not kill, the death is run by hand; a throw there is logged, not
            // passed on.
            if (!p.IsDead()) { try { ((Character)p).OnDeath(); } catch (Exception e) { Line("  OnDeath threw " + e.Message); } }
            float t0 = 0f;
            // wait for the respawned player
            while (t0 < 90f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                Player now = Player.m_localPlayer;
                // The respawn is a new Player object, so a local player different from the old one
                // marks it.
                if (now != null && now != old) { np = now; break; }
                t0 += 0.5f;
            }
            LetDie = false;
            // Gives the save and the loads after the respawn time to finish before the record is
            // read.
            yield return new WaitForSecondsRealtime(6f);   // the save and the loads settle
            if (np != null)
            {
                np.SetGodMode(true);
                // the record after the respawn keeps the board, at least its revision and every receipt
                BoardState aboard = BoardState.Parse(GemPlayer.Raw); BoardState after = GemPlayer.State;
                // Every receipt of the board before death must be in the record after it.
                bool survived = aboard != null && before != null && before.Receipts.All(aboard.Receipts.Contains);
                // The saved and the in-use board must match the pre-death board under BoardText; the
                // revision may grow but must not fall.
                bool keptSame = aboard != null && BoardText(aboard) == BoardText(before) && BoardText(after) == BoardText(before) && aboard.Revision >= before.Revision && survived;
                Ac(keptSame, "after death and respawn: saved board " + (BoardText(aboard) == BoardText(before) ? "same" : BoardText(aboard) + " (was " + BoardText(before) + ")") + ", in use " + (BoardText(after) == BoardText(before) ? "same" : BoardText(after)) + ", revision " + before?.Revision + " -> " + aboard?.Revision + ", receipts kept " + survived);
                Line("  stale writes refused during the respawn: " + (GemPlayer.StaleRefused - refusedBefore) + " (the log has the caller of each)");
            }
            else Ac(false, "no new player after death");

            // The start board is put back only when a local player exists; a null start board
            // becomes a fresh one.
            if (Player.m_localPlayer != null)
            {
                if (keepBoard != null) GemPlayer.TestSet(BoardState.Parse(keepBoard));
                else GemPlayer.TestSet(BoardState.Fresh());
                GemPlayer.Invalidate(); GemRuntime.SchemeChanged();
            }

            Line("  gbkeep1206: " + (acBad == 0 ? "OK" : acBad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        // While the coin check loads, a postfix on ItemDrop.Awake raises the coins' stack maximum by half.
        static void Gear1116Awake(ItemDrop __instance)
        {
            // Acts only while gear1116Mult is set and only on objects whose name contains "Coins",
            // matched case-sensitively.
            if (!gear1116Mult || __instance?.m_itemData?.m_shared == null || __instance.gameObject.name.IndexOf("Coins", StringComparison.Ordinal) < 0) return;
            ItemDrop.ItemData.SharedData s = __instance.m_itemData.m_shared;
            // The cast truncates: 999 becomes 1498.
            s.m_maxStackSize = (int)(s.m_maxStackSize * 1.5f);
        }

        // Coin stacks saved and loaded back under a raised maximum: the stacks stay as saved and the prefab maximum is put back.
        static void Gear1116Coins()
        {
            // Two stacks are built from the Coins prefab: one small, one 500 above the normal
            // maximum.
            GameObject g = ObjectDB.instance.GetItemPrefab("Coins");
            ItemDrop.ItemData coins = g.GetComponent<ItemDrop>().m_itemData;
            int baseMax = coins.m_shared.m_maxStackSize;
            Inventory ci = new Inventory("gear1116coins", null, 4, 2);
            ItemDrop.ItemData c1 = coins.Clone(); c1.m_dropPrefab = g; c1.m_stack = 40; c1.m_gridPos = new Vector2i(0, 0); ci.m_inventory.Add(c1);
            ItemDrop.ItemData c2 = coins.Clone(); c2.m_dropPrefab = g; c2.m_stack = baseMax + 500; c2.m_gridPos = new Vector2i(1, 0); ci.m_inventory.Add(c2);
            // The package is rewound so the load below reads from its start.
            ZPackage pkg = new ZPackage(); ci.Save(pkg); pkg.SetPos(0);
            Harmony harmony = new Harmony("pov.selftest.gear1116");
            // The postfix is patched only for the load and removed in the finally, with the flag
            // cleared, even if the load throws.
            harmony.Patch(AccessTools.Method(typeof(ItemDrop), "Awake"), postfix: new HarmonyMethod(AccessTools.Method(typeof(SelfTest), "Gear1116Awake")));
            Inventory back = new Inventory("gear1116coins2", null, 4, 2);
            try { gear1116Mult = true; back.Load(pkg); } finally { gear1116Mult = false; harmony.UnpatchSelf(); }
            List<int> stacks = back.GetAllItems().Select(i => i.m_stack).OrderBy(n => n).ToList();
            // Stacks are sorted, so slot order does not matter; with a maximum of 100 the wanted
            // stacks are 40 and 600.
            Ac(stacks.Count == 2 && stacks[0] == 40 && stacks[1] == baseMax + 500,
                "t2320: coin stacks loaded under a x1.5 stack mod: " + string.Join(", ", stacks) + " (want 40, " + (baseMax + 500) + ")");
            // The prefab maximum must be back at its base value, and every loaded copy's maximum
            // must lie above zero and at most twice the base.
            Ac(coins.m_shared.m_maxStackSize == baseMax && back.GetAllItems().All(i => i.m_shared.m_maxStackSize > 0 && i.m_shared.m_maxStackSize <= baseMax * 2),
                "t2320: prefab maximum back to " + baseMax + " (" + coins.m_shared.m_maxStackSize + "), copies " + string.Join(", ", back.GetAllItems().Select(i => i.m_shared.m_maxStackSize)));
            Ac(back.GetTotalWeight() > 0f, "t2320: the chest weighs " + back.GetTotalWeight());
        }

        // Implicit ranges by base and item level.
        static void Gear1116Implicits(Player p)
        {   // each base against its gold counterpart of the same kind, at item levels 18 and 130: the ranges must be equal
            // Each flint or wood base is paired with its gold counterpart and the implicit
            // compared between them.
            foreach ((string fl, string au, string iid) in new[]
            {
                ("AxeFlint", "AxeGold", "base-bleed-buildup"),
                ("KnifeFlint", "KnifeGold", "base-crit-chance"),
                ("SledgeWood", "SledgeGold", "base-slam-area"),
                ("ShieldWood", "ShieldGold", "base-block-stamina")
            })
                foreach (int lvl in new[] { 18, 130 })
                {
                    // A null from Give is failed and the pair skipped for that level.
                    ItemDrop.ItemData fi = Give(p, fl), gi = Give(p, au);
                    if (fi == null || gi == null) { Ac(false, "t2323: no " + (fi == null ? fl : au)); continue; }
                    // The envelope's item level is what the ranges below are computed for.
                    new GearEnvelope { Guid = fl, Origin = "loot", ItemLevel = lvl }.Write(fi);
                    new GearEnvelope { Guid = au, Origin = "loot", ItemLevel = lvl }.Write(gi);
                    var rf = Implicits.Ranges(fi); var ru = Implicits.Ranges(gi);
                    // Both ranges must exist, be equal at both ends and start above zero.
                    Ac(rf.TryGetValue(iid, out var bf) && ru.TryGetValue(iid, out var gu) && bf.Item1 == gu.Item1 && bf.Item2 == gu.Item2 && bf.Item1 > 0,
                        "t2323: ilvl " + lvl + " " + fl + " " + iid + " " + (rf.TryGetValue(iid, out var tf) ? tf.Item1 + "-" + tf.Item2 : AgNone) + " = " + au + " " + (ru.TryGetValue(iid, out var tu) ? tu.Item1 + "-" + tu.Item2 : AgNone));
                    p.GetInventory().RemoveItem(fi); p.GetInventory().RemoveItem(gi);
                }
            // a two-handed axe bleeds more than a one-handed one at the same level
            ItemDrop.ItemData hand = Give(p, "AxeFlint"), two = Give(p, "Battleaxe");
            if (hand == null || two == null) { Ac(false, "t2323: no AxeFlint or Battleaxe"); return; }
            new GearEnvelope { Guid = "AxeFlint", Origin = "loot", ItemLevel = 60 }.Write(hand);
            new GearEnvelope { Guid = "Battleaxe", Origin = "loot", ItemLevel = 60 }.Write(two);
            // A missing implicit leaves (0, 0), which fails the check below.
            Implicits.Ranges(hand).TryGetValue("base-bleed-buildup", out var h1); Implicits.Ranges(two).TryGetValue("base-bleed-buildup", out var h2);
            // The ranges must not overlap: the two-handed lower end must exceed the one-handed
            // upper end.
            Ac(h1.Item2 > 0 && h2.Item1 > h1.Item2,
                "t2323: ilvl 60 one-handed AxeFlint bleeding " + h1.Item1 + "-" + h1.Item2 + " < two-handed Battleaxe " + h2.Item1 + "-" + h2.Item2);
            p.GetInventory().RemoveItem(hand); p.GetInventory().RemoveItem(two);
            // at the same level the fire staff's fire spell damage stands above the skeleton staff's spell damage
            ItemDrop.ItemData st = Give(p, "StaffSkeleton"), fb = Give(p, "StaffFireball");
            // Returning here skips every check after it.
            if (st == null || fb == null) { Ac(false, "staves: no StaffSkeleton or StaffFireball"); return; }
            new GearEnvelope { Guid = "StaffSkeleton", Origin = "loot", ItemLevel = 130 }.Write(st);
            new GearEnvelope { Guid = "StaffFireball", Origin = "loot", ItemLevel = 130 }.Write(fb);
            bool okS = Implicits.Ranges(st).TryGetValue("caster-spell-damage", out var rs), okF = Implicits.Ranges(fb).TryGetValue("caster-fire-spell-damage", out var rfb);
            // Both ends of the fire staff's range must be higher.
            Ac(okS && okF && rfb.Item1 > rs.Item1 && rfb.Item2 > rs.Item2,
                "staves: ilvl 130 Staff of Embers fire spell damage " + rfb.Item1 + "-" + rfb.Item2 + " > Dead Raiser spell damage " + rs.Item1 + "-" + rs.Item2);
            p.GetInventory().RemoveItem(st); p.GetInventory().RemoveItem(fb);
            // every magic weapon carries the spell damage section of its skill: blood magic the plain one, elemental magic a kind
            List<string> wrong = new List<string>(); int staves = 0;
            // Scans every item prefab, keeping elemental and blood magic weapons.
            foreach (GameObject tg in ObjectDB.instance.m_items)
            {
                ItemDrop dd = tg != null ? tg.GetComponent<ItemDrop>() : null;
                if (dd == null) continue;
                Skills.SkillType sk = dd.m_itemData.m_shared.m_skillType;
                if (sk != Skills.SkillType.ElementalMagic && sk != Skills.SkillType.BloodMagic) continue;
                // A clone with empty custom data, so no saved envelope affects the preview rows.
                ItemDrop.ItemData fresh = dd.m_itemData.Clone(); fresh.m_dropPrefab = tg; fresh.m_customData = new Dictionary<string, string>();
                Implicits.MarkPreview(fresh);
                List<string> staff = Implicits.Rows(fresh).Select(r => r.Item1.Id).ToList();
                bool anyPlain = staff.Contains("caster-spell-damage");
                // A kind is any "caster-…-spell-damage" id other than the plain one.
                bool anyKind = staff.Any(x => x.StartsWith("caster-") && x.EndsWith("-spell-damage") && x != "caster-spell-damage");
                // Weapons with no spell damage row are not counted as staves.
                if (!anyPlain && !anyKind) continue;
                staves++;
                bool onlyPlain = sk == Skills.SkillType.BloodMagic;
                // Blood magic must have the plain row and no kind; elemental magic must have a
                // kind and no plain row.
                if (onlyPlain ? (!anyPlain || anyKind) : (anyPlain || !anyKind)) wrong.Add(tg.name + " " + sk + " " + string.Join(",", staff));
            }
            // At least 15 staves must be found, so an empty scan fails.
            Ac(staves >= 15 && wrong.Count == 0, "staves by skill: " + staves + " staves, wrong: " + string.Join("; ", wrong));
            foreach ((string sce, string varie, int lowMin, int lowMax) in new[]
            {   // at item level 1 the band is the base one; at 300 both ends have grown at least fourfold
                ("SpearWood", "base-throw-damage", 11, 20), ("BattleaxeSkullSplittur", "base-vs-staggered", 24, 42)
            })
            {
                ItemDrop.ItemData sc = Give(p, sce);
                if (sc == null) { Ac(false, "no " + sce); continue; }
                new GearEnvelope { Guid = sce, Origin = "loot", ItemLevel = 1 }.Write(sc);
                // The same item is rewritten at level 300 below; a missing implicit leaves (0, 0)
                // and fails.
                Implicits.Ranges(sc).TryGetValue(varie, out var low);
                new GearEnvelope { Guid = sce, Origin = "loot", ItemLevel = 300 }.Write(sc);
                Implicits.Ranges(sc).TryGetValue(varie, out var high);
                Ac(low.Item1 == lowMin && low.Item2 == lowMax && high.Item1 >= lowMin * 4 && high.Item2 >= lowMax * 4,
                    sce + " " + varie + ": first " + low.Item1 + "-" + low.Item2 + " (want " + lowMin + "-" + lowMax + "), late " + high.Item1 + "-" + high.Item2);
                p.GetInventory().RemoveItem(sc);
            }
            ItemDrop.ItemData sp = Give(p, "PT_SceptrePious");
            if (sp == null) { Ac(false, "no PT_SceptrePious"); return; }
            new GearEnvelope { Guid = "PT_SceptrePious", Origin = "loot", ItemLevel = 1 }.Write(sp);
            Implicits.Ranges(sp).TryGetValue("caster-spell-damage", out var rp);
            // The sceptre's level 1 band must be exactly 11-20.
            Ac(rp.Item1 == 11 && rp.Item2 == 20, "sceptre spell damage at ilvl 1: " + rp.Item1 + "-" + rp.Item2 + " (want 11-20)");
            p.GetInventory().RemoveItem(sp);
        }
    }
}
