/*
 * Runs live in-game checks for the passive-tree mod and prints each result through Line, with the
 * expected value spelled out in the text. T1092 swings an iron sword at the floor and then into a
 * stone wall, and injects frost hits into two Greydwarfs. It measures where the spore or ice
 * crystal appears relative to the hit point and to the player. T1089 replays siege outcomes on
 * MonolithGuards' private static collections through reflection, and restores them in a finally
 * block. T1090 calls the salvage prefix under a temporary Harmony transpiler. T17Texts scans
 * craft-node mods and the shipped English and Russian texts for wording.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        #region individual checks

        /// <summary>
        /// Task 10.92: things created by a hit land at the hit point, not at the player. Spores from an iron
        /// sword swung down at the floor and into a stone wall, an ice crystal from a freezing hit on a
        /// Greydwarf's near side, and an ice crystal from a cold kill hit on its right flank.
        /// </summary>
        static IEnumerator T1092(Player p)
        {
            // Clears state and created objects and calls Rows with no mods before setup, so the
            // spore counts and T17Newest lookups below start from this test alone.
            Clear(p);
            RaClearCreated();
            Rows();
            yield return T17Ground(p);
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            if (sword != null) p.EquipItem(sword);
            // The SporeOnImpact mod is applied only after the ground setup and the sword are in
            // place.
            Rows(new Mod(Stat.SporeOnImpact, 1f));
            yield return W(0.4f);

            Vector3 fwd = Fw(p); Vector3 right = Rt(p);
            p.transform.rotation = Quaternion.LookRotation(fwd);
            // The swing direction is fwd tilted down by 0.8 of up. If fwd is level and of unit
            // length, (1,0,0) becomes (1,-0.8,0)/1.28 ≈ (0.78,-0.62,0), about 39° below
            // horizontal.
            Vector3 down = (fwd - Vector3.up * 0.8f).normalized;
            p.SetLookDir(down);
            {
                // t17Met, t17Nearest and t17Point are shared static fields set during the swing.
                // They are reset so this swing cannot report a previous hit, and t17Point is read
                // only when t17Met is true.
                t17Met = false; t17Nearest = float.MaxValue;
                // Snapshot of the global spore-made counter, so the "+N" in the report counts only
                // spores from this swing.
                int made0 = CreatedTargets.Made;
                yield return Go(p, null, false, 4f, true);
                // The downward look is applied again after Go returns, so the aim stays on the
                // floor while Done waits for the swing to finish.
                p.SetLookDir(down);
                yield return Done(p, 4f);
                yield return W(0.3f);
                // The newest spore may be null. The report then says "no spore" and skips every
                // distance.
                CreatedTarget spore = T17Newest(CreatedKind.Spore);
                Vector3 feet = p.transform.position;
                // If no hit was recorded, the report calls this an air swing, and the hit-point
                // distance and height difference are omitted.
                Line("  t1092 spore from a ground swing (started " + Started() +
                    "): swing hit point " + (t17Met ? T17V(t17Point) : "none (air swing - floor under the reach)") +
                    ", spores +" + (CreatedTargets.Made - made0) + (spore != null
                        ? ", spore at " + T17V(spore.transform.position) + ", " + F(T17Flat(spore.transform.position, feet), "0.00") + " m from you" +
                            (t17Met ? ", " + F(T17Flat(spore.transform.position, t17Point), "0.00") + " m from the hit point (height diff " +
                                F(spore.transform.position.y - t17Point.y, "0.00") + ")" : "")
                        : ", no spore") +
                    " (expected 1 spore, more than 0.8 m from you, within ~0.5 m of the hit point)");
                yield return Shot("tasks1017-spore-ground", 0.1f);
                RaClearCreated();   // the wall swing next - no stale spore to be found right below the feet
                yield return W(0.3f);
            }
            // Restores a level look, so the second swing goes straight into the wall instead of
            // the floor.
            p.transform.rotation = Quaternion.LookRotation(fwd); p.SetLookDir(fwd);   // back to level
            GameObject wall = ZNetScene.instance.GetPrefab("stone_wall_1x1");
            // The wall is placed 1.4 m along fwd, facing the player. If the prefab lookup fails, w
            // is null, the swing still runs without a wall, and the later Destroy is skipped.
            GameObject w = wall != null ? Object.Instantiate(wall, p.transform.position + fwd * 1.4f, Quaternion.LookRotation(fwd)) : null;
            yield return W(0.5f);
            {
                // Same reset of the shared hit fields as for the ground swing, since the wall
                // swing reads them the same way.
                t17Met = false; t17Nearest = float.MaxValue;
                int made0 = CreatedTargets.Made;
                yield return Go(p, null, false, 4f, true);
                p.SetLookDir(fwd);
                yield return Done(p, 4f);
                yield return W(0.3f);
                CreatedTarget spore = T17Newest(CreatedKind.Spore);
                Vector3 feet = p.transform.position;
                Line("  t1092 spore from a swing into a wall (started " + Started() +
                    "): hit point " + (t17Met ? T17V(t17Point) + " (" + F(T17Flat(t17Point, feet), "0.00") + " m from you)" : "none") +
                    ", spores +" + (CreatedTargets.Made - made0) + (spore != null
                        ? ", spore " + F(T17Flat(spore.transform.position, feet), "0.00") + " m from you" +
                            (t17Met ? ", " + F(T17Flat(spore.transform.position, t17Point), "0.00") + " m from the hit point" : "")
                        : ", no spore") +
                    " (expected 1 spore at the foot of the wall, more than 0.8 m from you)");
            }
            // Removes the wall, the sword and the created objects before the crystal cases, so the
            // crystal counts start clean.
            if (w != null) ZNetScene.instance.Destroy(w);
            if (sword != null) p.UnequipItem(sword);
            RaClearCreated();
            yield return W(0.3f);

            // an ice crystal from a freezing hit on the enemy's side that faces the player
            Rows(new Mod(Stat.CrystalOnFreeze, 1f));
            yield return W(0.3f);
            // The first Greydwarf is spawned 3 m along fwd. The second one below is spawned the
            // same way, but with 20f as the last argument.
            Character g = RaMob("Greydwarf", p.transform.position + fwd * 3f, 0f);
            List<Character> gl = new List<Character> { g };
            yield return W(ArenaFlat);
            Calm(gl);
            MonsterAI ai = g != null ? g.GetComponent<MonsterAI>() : null;
            // Disabling MonsterAI keeps the enemy from acting, so the hit point computed from its
            // current position stays on its body.
            if (ai != null) ai.enabled = false;
            // Horizontal unit direction from the player's center to the enemy's center. The y
            // component is zeroed before normalizing, so a height difference does not tilt it.
            Vector3 toward = g.GetCenterPoint() - p.GetCenterPoint();
            toward.y = 0f;
            toward.Normalize();
            // Steps back from the enemy's center by its radius toward the player, giving the
            // near-side surface point at center height. With the enemy 3 m ahead and radius 0.5,
            // this lands about 2.5 m from the player.
            Vector3 hitPt = g.GetCenterPoint() - toward * g.GetRadius();
            int c0 = RaCount(CreatedKind.IceCrystal);
            // The frost amount comes from RaFreezing for this enemy. It is logged next to the
            // enemy's base max health.
            float frost = RaFreezing(g);
            // Only frost damage is dealt, at hitPt, so any crystal should appear there rather than
            // at the player.
            T17Hurt(p, g, new HitData.DamageTypes { m_frost = frost }, hitPt);
            yield return W(0.6f);
            CreatedTarget crystal = T17Newest(CreatedKind.IceCrystal);
            Vector3 playerPos = p.transform.position;
            // The report gives the crystal's distance to the hit point, the enemy and the player,
            // plus the enemy's own distance from the player, so "at the player" can be told apart
            // from "at the enemy".
            Line("  t1092 crystal on freeze: frost " + F(frost, "0") + " on base health " + F(EnemyDifficulty.BaseMaxHealth(g), "0") +
                " (" + RaHp(g) + "), crystals " + c0 + " -> " + RaCount(CreatedKind.IceCrystal) + ", hit point " + T17V(hitPt) + (crystal != null
                    ? ", crystal " + F(T17Flat(crystal.transform.position, hitPt), "0.00") + " m from the hit point, " +
                        F(T17Flat(crystal.transform.position, g.transform.position), "0.00") + " m from the enemy, " +
                        F(T17Flat(crystal.transform.position, playerPos), "0.00") + " m from you (enemy " +
                        F(T17Flat(g.transform.position, playerPos), "0.00") + " m)"
                    : ", no crystal") +
                " (expected +1 within ~0.3 m of the hit point, on the enemy's side facing you, not at you)");
            // Clears created objects and removes the first Greydwarf before the cold-kill case, so
            // its crystal count starts fresh.
            yield return Shot("tasks1017-crystal-freeze", 0.1f);
            RaClearCreated();
            Gone(gl);
            yield return W(0.4f);

            // an ice crystal from a cold kill hit on the enemy's right flank
            Rows(new Mod(Stat.CrystalOnColdKill, 1f));
            yield return W(0.3f);
            Character gk = RaMob("Greydwarf", p.transform.position + fwd * 3f, 20f);
            List<Character> gkl = new List<Character> { gk };
            yield return W(ArenaFlat);
            Calm(gkl);
            // Hit point on the enemy's right flank: center plus the player's right vector times
            // the radius. With the enemy 3 m ahead, this stays about 3 m from the player.
            Vector3 side = gk.GetCenterPoint() + right * gk.GetRadius();
            c0 = RaCount(CreatedKind.IceCrystal);
            // 99999 frost is large enough to make this a killing cold hit.
            T17Hurt(p, gk, new HitData.DamageTypes { m_frost = 99999f }, side);
            yield return W(0.8f);
            crystal = T17Newest(CreatedKind.IceCrystal);
            playerPos = p.transform.position;
            Line("  t1092 crystal on cold kill: enemy " + RaHp(gk) + ", crystals " + c0 + " -> " + RaCount(CreatedKind.IceCrystal) +
                ", hit point on its right flank " + T17V(side) + (crystal != null
                    ? ", crystal " + F(T17Flat(crystal.transform.position, side), "0.00") + " m from the hit point, " +
                        F(T17Flat(crystal.transform.position, playerPos), "0.00") + " m from you"
                    : ", no crystal") +
                " (expected +1 within ~0.3 m of the hit point, ~3 m from you)");
            RaClearCreated();
            Gone(gkl);
            // Rows with no mods at the end, so later tests do not inherit CrystalOnColdKill.
            Rows();
            yield return W(0.3f);
        }

        /// <summary>
        /// Task 10.89: the visages a finished siege earns, played out on the guards' own bookkeeping for
        /// several wave outcomes; the live lists are saved first and put back afterwards.
        /// </summary>
        static IEnumerator T1089()
        {
            Type siege = typeof(MonolithGuards);
            // Skips while a siege is live, because the scenarios below overwrite the guards'
            // collections.
            if ((bool)AccessTools.Field(siege, "live").GetValue(null))
            {
                Line("  t1089 SKIP: a siege is running");
                yield break;
            }
            // These are references to MonolithGuards' own static collections, not copies.
            // SiegeVisages mutates them, so each one is copied first.
            List<Character> pack = (List<Character>)AccessTools.Field(siege, "pack").GetValue(null);
            List<ZDOID> ids = (List<ZDOID>)AccessTools.Field(siege, "packIds").GetValue(null);
            HashSet<ZDOID> down = (HashSet<ZDOID>)AccessTools.Field(siege, "reportedDown").GetValue(null);
            HashSet<Character> dead = (HashSet<Character>)AccessTools.Field(siege, "dead").GetValue(null);
            List<int> waveFrom = (List<int>)AccessTools.Field(siege, "waveFrom").GetValue(null);
            // plannedWaves is an int, so it is handled through its FieldInfo and reset with
            // SetValue instead of being cleared.
            FieldInfo planned = AccessTools.Field(siege, "plannedWaves");
            MethodInfo earned = AccessTools.Method(siege, "VisagesEarned");
            // ToList copies taken before any scenario runs. The finally block restores them.
            List<Character> pack0 = pack.ToList();
            List<ZDOID> ids0 = ids.ToList();
            List<ZDOID> down0 = down.ToList();
            List<Character> dead0 = dead.ToList();
            List<int> waveFrom0 = waveFrom.ToList();
            int planned0 = (int)planned.GetValue(null);
            // Meadows wave count is max(1, ceil(DurationIn(Meadows) / max(1, WaveEvery))). For
            // example, 235 / 30 = 7.83, which rounds up to 8. The inner Max keeps a zero or tiny
            // WaveEvery from blowing up the division.
            int meadows = Mathf.Max(1, Mathf.CeilToInt((int)AccessTools.Method(siege, "DurationIn").Invoke(null, new object[] { Heightmap.Biome.Meadows }) /
                Mathf.Max(1f, MonolithGuards.WaveEvery)));
            List<string> lines = new List<string>();
            try
            {
                // Each scenario passes a wave count, a guards-per-wave function and a (wave,
                // index) predicate. Going by the labels, the predicate picks which guards stay
                // alive. All scenarios write into the same live collections.
                lines.Add("10 waves all cleared " +
                    SiegeVisages(10, w => 3, (w, k) => false, pack, ids, down, dead, waveFrom, planned, earned) + " (expected 3)");
                lines.Add("one wave-9 guard alive " +
                    SiegeVisages(10, w => 3, (w, k) => w == 9 && k == 1, pack, ids, down, dead, waveFrom, planned, earned) + " (expected 2)");
                lines.Add("only a wave-1 guard alive " +
                    SiegeVisages(10, w => 3, (w, k) => w == 1, pack, ids, down, dead, waveFrom, planned, earned) + " (expected 3)");
                lines.Add("a survivor in each of 8, 9, 10 " +
                    SiegeVisages(10, w => 3, (w, k) => w >= 8 && k == 0, pack, ids, down, dead, waveFrom, planned, earned) + " (expected 0)");
                // w == 10 ? 0 : 3 gives wave 10 no guards and every other wave three.
                lines.Add("wave 10 had no room, all before it down " +
                    SiegeVisages(10, w => w == 10 ? 0 : 3, (w, k) => false, pack, ids, down, dead, waveFrom, planned, earned) + " (expected 3)");
                // The Meadows scenarios hard-code 8 waves. The computed meadows value is only
                // printed, so the final line can compare it against 8.
                lines.Add("Meadows " + meadows + " waves all cleared " +
                    SiegeVisages(8, w => 3, (w, k) => false, pack, ids, down, dead, waveFrom, planned, earned) + " (expected 3)");
                lines.Add("Meadows 8 waves, wave-6 guard alive " +
                    SiegeVisages(8, w => 3, (w, k) => w == 6 && k == 2, pack, ids, down, dead, waveFrom, planned, earned) + " (expected 2)");
                lines.Add("Meadows 8 waves, wave-5 guard alive " +
                    SiegeVisages(8, w => 3, (w, k) => w == 5, pack, ids, down, dead, waveFrom, planned, earned) + " (expected 3)");
            }
            finally
            {
                // Clear-then-refill keeps the collection instances MonolithGuards refers to. The
                // HashSets are refilled item by item since they have no AddRange. This runs even
                // if a scenario throws.
                pack.Clear();
                pack.AddRange(pack0);
                ids.Clear();
                ids.AddRange(ids0);
                down.Clear();
                foreach (ZDOID id in down0) down.Add(id);
                dead.Clear();
                foreach (Character c in dead0) dead.Add(c);
                waveFrom.Clear();
                waveFrom.AddRange(waveFrom0);
                planned.SetValue(null, planned0);
            }
            // The "3" in the header is a literal here, not read from the guards class.
            Line("  t1089 visages (VisageWaves " + 3 + ", Meadows plans " + meadows + " waves - expected 8): " + string.Join("; ", lines.ToArray()));
        }

        /// <summary>
        /// Task 10.90: Alt+right-click at the runecarver table disenchants a Magic sword into dust and leaves
        /// a Common one alone with a message. The salvage prefix is called directly with Alt forced on.
        /// </summary>
        static IEnumerator T1090(Player p)
        {
            Clear(p);
            Rows();
            InventoryGui gui = InventoryGui.instance;
            GameObject prefab = ZNetScene.instance.GetPrefab("PT_RuneCarverTable");
            // Skips if either the table prefab or the inventory window is missing.
            if (prefab == null || gui == null)
            {
                Line("  t1090 SKIP: no runecarver table prefab or inventory window");
            }
            else
            {
                GameObject table = Object.Instantiate(prefab, p.transform.position + Fw(p) * ArenaFlat, Quaternion.identity);
                yield return W(1f);
                // Two iron swords are given raw and then forced to Magic and Common, so the
                // disenchant check does not depend on rolled rarity.
                ItemDrop.ItemData magic = GiveRaw(p, "SwordIron");
                if (magic != null) Rarity.Set(magic, ItemRarity.Magic);
                ItemDrop.ItemData common = GiveRaw(p, "SwordIron");
                if (common != null) Rarity.Set(common, ItemRarity.Common);
                CraftingStation station = table.GetComponentInChildren<CraftingStation>();
                // The crafting station is set before showing the window and set again after the
                // wait if it no longer matches. atTable then records whether the table is actually
                // the current station.
                if (station != null) p.SetCraftingStation(station);
                gui.Show(null, 1);
                yield return W(0.8f);
                if (station != null && p.GetCurrentCraftingStation() != station) p.SetCraftingStation(station);
                bool atTable = RuneCarverTable.Is(p.GetCurrentCraftingStation());
                // Looks up the Prefix method of the inner type Gui_RightClick in CraftSalvage,
                // which is invoked directly below.
                MethodInfo prefix = AccessTools.Method(AccessTools.Inner(typeof(CraftSalvage), "Gui_RightClick"), "Prefix");
                // A Harmony instance with its own id, so UnpatchSelf in the finally removes only
                // this transpiler and leaves the mod's other patches alone.
                Harmony alt = new Harmony("pov.selftest.tasks1017.alt");
                try
                {
                    alt.Patch(prefix, transpiler: new HarmonyMethod(typeof(SelfTest), "T17AltT"));
                    // Bag snapshots before and after each call. T17Diff compares consecutive
                    // pairs, so the Common-sword change is measured against the state after the
                    // Magic one.
                    Dictionary<string, int> bag0 = T17Bag(p);
                    // t17Msg is cleared before each call, so each captured message belongs to that
                    // call alone.
                    t17Msg = null;
                    // By Harmony convention, a prefix returning true lets the original method run.
                    // So "handled" is reported as the negation of the result.
                    bool vanilla1 = magic != null && (bool)prefix.Invoke(null, new object[] { gui.m_playerGrid, magic });
                    yield return W(0.3f);
                    Dictionary<string, int> bag1 = T17Bag(p);
                    string msg1 = t17Msg;
                    t17Msg = null;
                    bool vanilla2 = common != null && (bool)prefix.Invoke(null, new object[] { gui.m_playerGrid, common });
                    yield return W(0.3f);
                    Dictionary<string, int> bag2 = T17Bag(p);
                    string msg2 = t17Msg;
                    Line("  t1090 at the runecarver table " + atTable + "; Alt+RMB on the Magic sword: handled " + !vanilla1 +
                        ", sword left in bag " + (magic != null && p.GetInventory().ContainsItem(magic)) + ", bag change " + T17Diff(bag0, bag1) +
                        ", message '" + (msg1 ?? "none") + "' (expected handled, sword gone, dust added, 'Disenchanted: ...')");
                    Line("  t1090 Alt+RMB on the Common sword: handled " + !vanilla2 +
                        ", sword left in bag " + (common != null && p.GetInventory().ContainsItem(common)) + ", bag change " + T17Diff(bag1, bag2) +
                        ", message '" + (msg2 ?? "none") + "' (expected handled, sword kept, no change, 'Only Magic or higher items can be disenchanted')");
                }
                finally
                {
                    // The transpiler is removed even if an invoke throws, so Alt is not left
                    // forced on.
                    alt.UnpatchSelf();
                }
                gui.Hide();
                // Removes whichever swords are still in the bag, since the Magic one should
                // already be gone.
                if (magic != null && p.GetInventory().ContainsItem(magic)) p.GetInventory().RemoveItem(magic);
                if (common != null && p.GetInventory().ContainsItem(common)) p.GetInventory().RemoveItem(common);
                ZNetScene.instance.Destroy(table);
            }
        }

        /// <summary>
        /// Tasks 10.88, 10.93 and 10.95: player-visible wording. Comfort-by-the-fire mods must read "near a lit
        /// fire"; the shipped English and Russian texts must not mention bare hands, and the Russian stamina
        /// word must not stand next to endurance.
        /// </summary>
        static IEnumerator T17Texts()
        {
            List<string> hits = new List<string>();
            // Walks every searchable craft node, checking both the node's own mods and each
            // option's mods. Each mod flagged by T17FireWording is kept with its tooltip.
            foreach (Node node in CraftTree.SearchNodes.Values)
            {
                if (node.Mods != null)
                {
                    foreach (Mod m in node.Mods)
                        if (T17FireWording(m)) hits.Add(node.Id + " '" + node.Title + "': " + T17Tooltip(m));
                }
                if (node.Options != null)
                {
                    foreach (NodeOption o in node.Options)
                    {
                        // Options that are null or have no mods are skipped.
                        if (o?.Mods == null) continue;
                        foreach (Mod m in o.Mods)
                            if (T17FireWording(m)) hits.Add(node.Id + "/" + o.Name + ": " + T17Tooltip(m));
                    }
                }
            }
            // A flat ComfortFlat +1 mod with the AtFire subject. Its tooltip and its DescribeMod
            // line are printed, so both wordings are checked.
            Mod probe = new Mod(Stat.ComfortFlat, 1f, false) { Form = Form.Flat, Overs = new[] { Subject.AtFire } };
            Line("  t1095 comfort by the fire: craft nodes " + hits.Count +
                (hits.Count > 0 ? " [" + string.Join(" | ", hits.Take(4).ToArray()) + "]" : "") +
                "; probe tooltip '" + T17Tooltip(probe) + "', mod line '" + StatText.DescribeMod(probe) +
                "' (expected '+1 comfort level near a lit fire', never '... a fire')");

            MethodInfo shipped = AccessTools.Method(typeof(L), "Shipped");
            // The Shipped method found on L is passed to T17Lines. A null result becomes an empty
            // array, and empty lines and lines starting with '#' are dropped before any search.
            string[] english = (T17Lines("english", shipped) ?? new string[0]).Where(l => l.Length > 0 && l[0] != '#').ToArray();
            string[] russian = (T17Lines("russian", shipped) ?? new string[0]).Where(l => l.Length > 0 && l[0] != '#').ToArray();
            foreach (string word in new[] { "bare hand", "bare-hand", "barehand", "steadfast" })
            {
                // The search is case-insensitive and covers only the value part of each line, so a
                // key containing the word does not count.
                string[] found = english.Where(l => T17Value(l).IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
                Line("  t1088/t1093 English '" + word + "': " + found.Length +
                    (found.Length != 0 ? " [" + string.Join(" | ", found.Take(4).Select(l => T17Short(T17Value(l))).ToArray()) + "]" : "") +
                    " (expected 0 player-visible)");
            }
            // Because && binds tighter than ||, this matches the first phrase in any value, but
            // the second phrase only when the key starts with '@'.
            string[] bareHands = russian.Where(l => T17Value(l).IndexOf("голыми руками", StringComparison.OrdinalIgnoreCase) >= 0 ||
                T17Key(l).StartsWith("@") && T17Value(l).IndexOf("голых рук", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            Line("  t1088 Russian «голыми руками»/«голых рук»: " + bareHands.Length +
                (bareHands.Length != 0 ? " [" + string.Join(" | ", bareHands.Take(4).Select(l => T17Short(T17Key(l) + " = " + T17Value(l))).ToArray()) + "]" : "") +
                " (expected 0 player-visible)");
            // Uses the word stem, so every case form of the stamina word is found.
            string[] stamina = russian.Where(l => T17Value(l).IndexOf("Выносливост", StringComparison.OrdinalIgnoreCase) >= 0).ToArray();
            // Of the stamina lines, these are flagged: any whose key mentions endurance or
            // steadfast, or contains o1870 or o1871, and any whose value has "порог" or
            // "стойкост".
            string[] endurance = stamina.Where(l =>
            {
                string key = T17Key(l);
                string value = T17Value(l);
                return key.IndexOf("ndurance", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.IndexOf("teadfast", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    key.Contains("o1870") || key.Contains("o1871") ||
                    value.IndexOf("порог", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    value.IndexOf("стойкост", StringComparison.OrdinalIgnoreCase) >= 0;
            }).ToArray();
            Line("  t1093 Russian «Выносливост»: " + stamina.Length + " lines (stamina - fine), next to endurance " + endurance.Length +
                (endurance.Length != 0 ? " [" + string.Join(" | ", endurance.Take(4).Select(l => T17Short(T17Key(l) + " = " + T17Value(l))).ToArray()) + "]" : "") +
                " (expected 0 next to endurance - it is «Стойкость»)");
            // Runs with no waits. The yield break only makes it an iterator like the other checks,
            // and the body executes on the first MoveNext.
            yield break;
        }
        #endregion
    }
}
