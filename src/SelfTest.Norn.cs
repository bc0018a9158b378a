/*
 * Runs a console self-test as a coroutine. It swaps in a one-class test shelf holding a norn
 * keystone notable and a saturation notable, allocates them on the current progress, and then
 * drives NornOracle through each check in turn: opening main-tree keystones as gates, boosting
 * nearby notables, keeping gates while access is off, refunding, and reloading after a save.
 * Progress.Current, the shelf, FreeAllocation, BonusPoints, the player's "pt.norn.gates" key and
 * the oracle are all changed along the way and restored in the finally block. The steps depend on
 * each other: both gates must be open before the access and refund checks, and the staff checks
 * yield to Wield before reading damage.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace PassiveTree {
    public static partial class SelfTest {
        /// <summary>Console checks for the World Gates: the norn keystone opens at most two main-tree keystones
        /// as portals, the saturation rune raises nodes near a portal, the gates stay while access is off,
        /// a gate is refunded like a node with its keystone back in place and the save key gone; then the
        /// rune-shield rows with a staff and a shield.</summary>
        private static IEnumerator NornStep(Player p) {
            // ErrStart here and ErrStop after the finally block bracket the whole step, and
            // ErrStop's result is printed as the errors line.
            ErrStart();
            // A failed Expect never stops the run; it only increments bad and prints a FAIL line,
            // so later checks still run on whatever state is left, and the summary reports how
            // many failed.
            int bad = 0; void Expect(bool ok, string what) { if (!ok) bad++; Line("  " + (ok ? "ok" : "FAIL") + ": " + what); }
            // pr0 is captured once, and every local helper, check and the finally block act on
            // this same progress object.
            var pr0 = Progress.Current;
            // The real shelf is kept so both exits can put it back: the early break below and the
            // finally block.
            var savedShelf = ClassTrees.TestShelf;
            // The shelf holds one class with three nodes: the start node, oracle-gates with
            // NornGates 2 (two gate slots), and own2 with PortalSaturation 1 plus a 0.35 increased
            // effectiveness for affected passives. These are the values the slot, radius and share
            // checks expect.
            ClassTrees.TestShelf = @"{""version"":1,""classes"":[{""id"":""asc-gatesguard"",""name"":""Oracle of the Norns"",""sub"":""Колдун · INT"",""enabled"":true,""status"":""design"",""access"":""subscription"",""nodes"":[" +
                @"{""id"":""heart"",""name"":""heart"",""type"":""Start"",""role"":""start"",""x"":0,""y"":0,""mods"":[]}," +
                @"{""id"":""oracle-gates"",""name"":""Between the Roots of Yggdrasil"",""type"":""Notable"",""role"":""notable"",""x"":100,""y"":0,""mods"":[{""stat"":""NornGates"",""value"":2,""form"":""flat""}]}," +
                @"{""id"":""own2"",""name"":""Runic Saturation"",""type"":""Notable"",""role"":""notable"",""x"":-100,""y"":0,""mods"":[{""stat"":""PortalSaturation"",""value"":1,""form"":""flat""},{""stat"":""EffectivenessPct"",""value"":0.35,""form"":""inc"",""subject"":""AffectedPassive""}]}" +
                @"],""links"":[{""a"":""heart"",""b"":""oracle-gates""},{""a"":""heart"",""b"":""own2""}]}]}";
            // def is looked up only after TestShelf is set; if it or the progress is missing, the
            // shelf is restored and the step reports FAIL without entering the try.
            var def = ClassTrees.Of("asc-gatesguard");
            if (def == null || pr0 == null) { Line("  ! no class tree asc-gatesguard on the shelf (" + ClassTrees.Source + ") or no progress"); ClassTrees.TestShelf = savedShelf; Line("  errors: " + ErrStop()); Line("norn: FAIL"); yield break; }
            // Refund removes both class nodes from Allocated and Choices by their tree node ids,
            // not their local ids, then calls AfterChange once for the whole change unless apply is false.
            void Refund(bool apply = true) {
                foreach (var id in new[] { "oracle-gates", "own2" }) { var e = def.Local(id); if (e != null) { pr0.Allocated.Remove(e.Node.Id); pr0.Choices.Remove(e.Node.Id); } }
                if (apply) pr0.AfterChange();
            }
            // Take always refunds first, so afterwards exactly the listed class nodes are
            // allocated; Take("oracle-gates") therefore drops own2 while keeping the norn
            // keystone.
            void Take(params string[] ids) {
                Refund(false);
                foreach (var id in ids) { var e = def.Local(id); if (e != null) pr0.Allocated.Add(e.Node.Id); }
                pr0.AfterChange();
            }
            // closeClass is the undo handle from OpenClassForTest and is called only in the
            // finally block; Playable is checked at once so a failure here explains later slot
            // failures.
            var closeClass = OpenClassForTest(p, "asc-gatesguard"); Expect(ClassTrees.Playable("asc-gatesguard"), "class playable for the test");
            bool saveFree = Progress.FreeAllocation; int bonusBefore = pr0.BonusPoints;
            // The oracle is reset and the save key removed so gates from an earlier run or save do
            // not count toward Count or the saved value.
            NornOracle.ResetForTest(); p.m_customData.Remove("pt.norn.gates");
            try {
                Refund(); Clear(p); Rows(System.Array.Empty<Mod>());
                Take("oracle-gates", "own2");
                var oracle = def.Local("oracle-gates"); var own2 = def.Local("own2");
                Expect(oracle != null && oracle.Node.Mods.Any(m => m.Key == Stat.NornGates), "oracle-gates carries NornGates (" + (oracle != null ? oracle.Node.Mods.Count : 0) + " rows)");
                Expect(own2 != null && own2.Node.Mods.Any(m => m.Key == Stat.PortalSaturation), "own2 carries PortalSaturation (" + (own2 != null ? own2.Node.Mods.Count : 0) + " rows)");
                // The slot count must equal the NornGates value of 2 from the shelf.
                Expect(NornOracle.Slots(p) == 2, "gates allowed: " + NornOracle.Slots(p) + " (expected 2)");
                // PortalSaturation 1 is compared against RadiusUnits[1], which the message calls
                // medium.
                Expect(Mathf.Approximately(NornOracle.SaturationRadius(p), LootAffixes.RadiusUnits[1]), "saturation radius: " + NornOracle.SaturationRadius(p).ToString("0") + " (expected medium " + LootAffixes.RadiusUnits[1].ToString("0") + ")");
                Expect(Mathf.Abs(NornOracle.SaturationShare(p) - 0.35f) < 0.001f, "saturation share: " + NornOracle.SaturationShare(p).ToString("P0") + " (expected 35%)");
                // Free allocation and six bonus points let the gates and the probe notables be
                // taken without a road and without running out of points.
                Progress.FreeAllocation = true; pr0.BonusPoints += 6; // gates open on the main tree
                // Keystones that are class nodes, broken or concealed are left out, and the rest
                // are sorted by id with ordinal comparison, so k1, k2 and k3 are the same on every
                // run whatever the dictionary order.
                var keys = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Keystone && !ClassTrees.IsClassNode(n) && !n.Broken && !JewelReveal.Concealed(n)).OrderBy(n => n.Id, StringComparer.Ordinal).ToList();
                // Three are needed: two to fill the slots and a third to be refused.
                Expect(keys.Count >= 3, "keystones of the main tree: " + keys.Count);
                // ---- the norn names the keystone and opens it as a portal: the keystone's rows gone ----
                Node k1 = keys[0], k2 = keys[1], k3 = keys[2];
                // The row count and name are saved before opening, because opening strips the
                // rows; the refund check compares against these values.
                int kMods = k1.Mods.Count; string kName = k1.Name;
                Expect(NornOracle.Offered(pr0, k1) && NornOracle.CanOpen(pr0, k1), k1.Id + " «" + kName + "» offered as a gate");
                // cost1 is read just before Open so the next checks can show the gate cost exactly
                // one point.
                int cost1 = pr0.AvailablePoints;
                Expect(NornOracle.Open(pr0, k1.Id), "gate opened at " + k1.Id);
                // Opening changes the shared Node in place: its size becomes Portal and its Mods
                // list is emptied.
                Expect(k1.Size == NodeSize.Portal && k1.Mods.Count == 0 && NornOracle.IsGate(k1.Id), k1.Id + " is a portal without rows: " + k1.Size + ", " + k1.Mods.Count + " rows, «" + k1.Title + "»");
                Expect(pr0.IsAllocated(k1.Id) && pr0.AvailablePoints == cost1 - 1, "gate allocated for one point (" + cost1 + " -> " + pr0.AvailablePoints + ")");
                Expect(Tree.Portals.Contains(k1.Id) && Tree.Around(k1).Any(x => x != k1.Id && Tree.Portals.Contains(x)), "gate in the portal list (" + Tree.Portals.Count + " portals), neighbours the others");
                // With one gate open, the saved value is just k1's id.
                Expect(p.m_customData.TryGetValue("pt.norn.gates", out var kSaved) && kSaved == k1.Id, "saved: " + kSaved);
                // KeystoneName must return the same text that L.Id gives for the original name,
                // because the opened node may not carry that name.
                Expect(NornOracle.KeystoneName(k1.Id) == L.Id(k1.Id, kName), "the keystone's name kept for the tooltip: " + NornOracle.KeystoneName(k1.Id));
                // ---- saturation: a node near a portal gains the share, one far from every portal does not ----
                float r = NornOracle.SaturationRadius(p);
                // small is the first notable within radius r of any portal and with no row
                // matching MayBoostMod. Squared distances are compared against r * r.
                var small = Tree.Nodes.Values.FirstOrDefault(n => n.Size == NodeSize.Notable && Tree.Portals.Any(g => (Tree.Nodes[g].Pos - n.Pos).sqrMagnitude < r * r) && !n.Mods.Any(MayBoostMod));
                // apart is the mirror case: a notable outside r of every portal, so it should gain
                // nothing.
                var apart = Tree.Nodes.Values.FirstOrDefault(n => n.Size == NodeSize.Notable && !Tree.Portals.Any(g => (Tree.Nodes[g].Pos - n.Pos).sqrMagnitude < r * r) && !n.Mods.Any(MayBoostMod));
                Expect(small != null && apart != null, "a small node near the gate (" + small?.Id + ") and one far from every portal (" + apart?.Id + ")");
                if (small != null && apart != null) {
                    Expect(pr0.Allocate(small.Id) && pr0.Allocate(apart.Id), "both allocated");
                    // The tooltip share must be 0.35 from own2 for the near node and exactly 0 for
                    // the far one.
                    Expect(Mathf.Abs(NornOracle.BoostOf(pr0, small) - 0.35f) < 0.001f && NornOracle.BoostOf(pr0, apart) == 0f, "tooltip share: near " + NornOracle.BoostOf(pr0, small).ToString("P0") + ", far " + NornOracle.BoostOf(pr0, apart).ToString("P0"));
                    // LastBoosted and LastShare are read only after RecomputeStats, and must
                    // report at least one node boosted at 35%.
                    pr0.RecomputeStats(); Expect(NornOracle.LastBoosted >= 1 && Mathf.Abs(NornOracle.LastShare - 0.35f) < 0.001f, "recompute: " + NornOracle.LastBoosted + " node(s) boosted by " + NornOracle.LastShare.ToString("P0"));
                    // The near node's first row is the probe. Its stat total is read with own2
                    // taken and again after own2 is refunded.
                    var v = small.Mods[0];
                    float withOwn = pr0.Stats.Get(v.Key);
                    Take("oracle-gates"); // own2 refunded, the gate stands
                    Expect(NornOracle.SaturationShare(p) == 0f && NornOracle.IsGate(k1.Id), "own2 refunded: share " + NornOracle.SaturationShare(p).ToString("P0") + ", gate stands " + NornOracle.IsGate(k1.Id));
                    float without = pr0.Stats.Get(v.Key);
                    // Rows that JewelStrongMods does not allow are never scaled, so neither they
                    // nor a zero-valued row need to rise; any other row's total must be more than
                    // 0.0001 higher with saturation.
                    bool strong = !JewelStrongMods.Allowed(small, v);
                    Expect(strong || withOwn > without + 0.0001f || v.Value == 0f, small.Id + " " + v.Key + ": " + without.ToString("0.###") + " -> " + withOwn.ToString("0.###") + " with saturation" + (strong ? " (strong line, never scaled)" : ""));
                    Take("oracle-gates", "own2"); // back on, for the second gate
                }
                // The second Open brings Count to 2, filling both slots.
                Expect(NornOracle.Open(pr0, k2.Id) && NornOracle.Count == 2, "second gate at " + k2.Id + ": " + NornOracle.Count + " of " + NornOracle.Slots(p));
                // The third keystone is refused both as an offer and as a direct Open, and it
                // stays a keystone.
                Expect(!NornOracle.Offered(pr0, k3) && !NornOracle.Open(pr0, k3.Id) && k3.Size == NodeSize.Keystone, "third keystone " + k3.Id + " refused: " + k3.Size);
                // ---- the access: with the class not playable no new slots, the open gates are kept ----
                string kept0 = p.m_customData.TryGetValue("pt.norn.gates", out var kv0) ? kv0 : "";
                // Removing the class from Subclasses.Bypass is what turns access off here;
                // wasBypassed records whether it was there, so it is put back only then.
                bool wasBypassed = Subclasses.Bypass.Remove("asc-gatesguard"); bool accessOff = !ClassTrees.Playable("asc-gatesguard");
                // Arrange runs between two recomputes so the check sees the oracle's state after
                // it has rearranged with access off.
                pr0.RecomputeStats(); NornOracle.Arrange(pr0); pr0.RecomputeStats();
                // With access off, Slots drops to 0 while Kept still reports the two open gates;
                // both must remain gates and allocated, and the saved value must be unchanged.
                Expect(accessOff && NornOracle.Slots(p) == 0 && NornOracle.Kept(p) == 2 && NornOracle.IsGate(k1.Id) && NornOracle.IsGate(k2.Id) && pr0.IsAllocated(k1.Id) && pr0.IsAllocated(k2.Id) && p.m_customData.TryGetValue("pt.norn.gates", out var kv1) && kv1 == kept0, "access off (playable " + !accessOff + "): slots now " + NornOracle.Slots(p) + ", kept " + NornOracle.Kept(p) + " (2), gates " + k1.Id + " " + NornOracle.IsGate(k1.Id) + "/" + pr0.IsAllocated(k1.Id) + ", " + k2.Id + " " + NornOracle.IsGate(k2.Id) + "/" + pr0.IsAllocated(k2.Id) + ", saved «" + (p.m_customData.TryGetValue("pt.norn.gates", out var kv2) ? kv2 : "") + "» (want «" + kept0 + "»)");
                if (wasBypassed) Subclasses.Bypass.Add("asc-gatesguard");
                // Recompute again with access restored before the refund checks.
                pr0.RecomputeStats();
                // ---- refund: the gate refunds as a node, its keystone back in place with its rows and
                // name; the second gate closes with the norn keystone ----------------------------------
                int points = pr0.AvailablePoints;
                // The gate is refunded by hand exactly as a node is: removed from Allocated and
                // Choices, then AfterChange.
                pr0.Allocated.Remove(k1.Id); pr0.Choices.Remove(k1.Id); pr0.AfterChange();
                Expect(!pr0.IsAllocated(k1.Id), "gate " + k1.Id + " refunded");
                Expect(k1.Size == NodeSize.Keystone && k1.Mods.Count == kMods && k1.Name == kName && !NornOracle.IsGate(k1.Id), k1.Id + " is the keystone again: " + k1.Size + ", " + k1.Mods.Count + " rows, «" + k1.Name + "»");
                // The refund must leave one gate and return exactly one point.
                Expect(NornOracle.Count == 1 && pr0.AvailablePoints == points + 1, "gates left: " + NornOracle.Count + ", points " + points + " -> " + pr0.AvailablePoints);
                Expect(p.m_customData.TryGetValue("pt.norn.gates", out var kv3) && kv3 == k2.Id, "saved: " + kv3);
                // points is read again so the next refund is measured on its own.
                points = pr0.AvailablePoints;
                Take("own2"); // oracle-gates refunded while k2 stands: its gate closes with it
                Expect(NornOracle.Slots(p) == 0 && NornOracle.Count == 0, "oracle-gates refunded: slots " + NornOracle.Slots(p) + ", gates " + NornOracle.Count);
                Expect(k2.Size == NodeSize.Keystone && !pr0.IsAllocated(k2.Id) && pr0.AvailablePoints == points + 1, k2.Id + " closed: " + k2.Size + ", allocated " + pr0.IsAllocated(k2.Id) + ", points " + points + " -> " + pr0.AvailablePoints);
                // With no gates left, the key must be removed entirely rather than set empty.
                Expect(!p.m_customData.ContainsKey("pt.norn.gates"), "save key gone");
                Expect(!Tree.Portals.Contains(k1.Id) && !Tree.Portals.Contains(k2.Id), "portal list without the keystones (" + Tree.Portals.Count + " portals)");
                // The norn keystone is taken back for the path checks.
                Take("oracle-gates");
                // ---- the paths (needs a path taken on the character): a keystone with no road to it opens
                // as a gate and the road goes through it, the refund stops at it, and the relog keeps it open
                Progress.FreeAllocation = false;
                // This part runs only when a path is chosen and pr0.GatesTaken is above zero;
                // otherwise a skip line is printed.
                if (TreePaths.Chosen != null && pr0.GatesTaken > 0) {
                    var road = pr0.RoadNow();
                    // k4 is the first keystone, in id order, that is not on the current road.
                    Node k4 = keys.FirstOrDefault(n => !road.Contains(n.Id));
                    Expect(k4 != null && NornOracle.CanOpen(pr0, k4) && NornOracle.Open(pr0, k4.Id), "a keystone with no road to it opens as a gate: " + k4?.Id);
                    if (k4 != null && NornOracle.IsGate(k4.Id)) {
                        // beyond is the first unallocated neighbour of the gate; allocating it
                        // shows the road continues through the gate.
                        string beyond = Tree.Around(k4).FirstOrDefault(x => !pr0.IsAllocated(x));
                        Expect(beyond != null && pr0.CanAllocate(beyond) && pr0.Allocate(beyond), "the road goes on from the gate: " + beyond);
                        // Once beyond is allocated, the gate must refuse to be refunded on its
                        // own.
                        Expect(!pr0.CanDeallocate(k4.Id), "the gate holds what hangs on it: not refunded alone");
                        pr0.RecomputeStats();
                        Expect(NornOracle.IsGate(k4.Id) && pr0.IsAllocated(beyond), "a recompute keeps the gate and the node beyond it");
                        if (beyond != null) {
                            // WriteTo comes before the reset so the gate is in the saved data that
                            // Load reads back.
                            pr0.WriteTo(); NornOracle.ResetForTest(); // relog: a fresh oracle has no gates, its keystone is there again
                            Expect(!NornOracle.IsGate(k4.Id) && k4.Size == NodeSize.Keystone, "relog: the fresh tree has " + k4.Id + " as a keystone");
                            pr0.Load(); pr0.RecomputeStats();
                            // After Load and a recompute, the gate, its allocation and beyond must
                            // all be back; the message also prints RefundedByUpdate and the
                            // refunded list to show anything dropped on load.
                            Expect(NornOracle.IsGate(k4.Id) && pr0.IsAllocated(k4.Id) && pr0.IsAllocated(beyond), "relog: gate " + k4.Id + " " + NornOracle.IsGate(k4.Id) + "/" + pr0.IsAllocated(k4.Id) + ", beyond it " + beyond + " " + pr0.IsAllocated(beyond) + " (want True/True, True); refunded by update " + pr0.RefundedByUpdate + ":" + pr0.TakeRefundedList(true));
                        }
                        // Cleanup removes beyond first, then the gate, with a single AfterChange
                        // for both.
                        if (beyond != null) pr0.Allocated.Remove(beyond);
                        pr0.Allocated.Remove(k4.Id); pr0.Choices.Remove(k4.Id); pr0.AfterChange(); Expect(!NornOracle.IsGate(k4.Id), "closed after the check");
                    }
                } else Line("  (no path taken on the test character: the road-free gate is not checked)");
                // ---- shield end to end: its runes reach the wearer ------------------------------------
                Progress.FreeAllocation = true;
                // Rows are cleared and the shield is set to 100 when it is at 1 or below, so the
                // shield-scaled checks have a nonzero value; shield, maximum shield (at least 0)
                // and body armour are read as baselines before any rows apply.
                Refund(); Rows(System.Array.Empty<Mod>()); if (EnergyShield.Current <= 1f) EnergyShield.Current = 100f; float shield = EnergyShield.Current, maxShield = Mathf.Max(0, EnergyShield.Max), armourBefore = p.GetBodyArmor();
                // The stagger threshold is read by reflection through AccessTools, using the
                // method name exactly as spelled, to get a baseline before the rows apply.
                var staggerMethod = AccessTools.Method(typeof(Character), "GetStaggerTreshold"); float staggerBefore = (float)staggerMethod.Invoke(p, null);
                var staff = Give(p, "StaffFireball"); var shieldItem = Give(p, "ShieldWood");
                // Yielding to Wield lets equipping finish before the staff's damage is read.
                yield return Wield(p, staff);
                float physBefore = staff == null ? 0f : staff.GetDamage().GetTotalDamage();
                // Five rows: the staff-with-shield flag, 3% of shield to armour, ArenaBumpsMax
                // times maximum shield to stagger, 4% of shield to spell blunt damage, and +50%
                // staff base damage.
                Rows(new[] { new Mod(Stat.StaffShield, 1, false), new Mod(Stat.ShieldToArmour, 0.03f, false), new Mod(Stat.ShieldToStagger, ArenaBumpsMax, false), new Mod(Stat.ShieldToSpellPhysical, 0.04f, false), new Mod(Stat.StaffBaseDamagePct, 0.50f, false) });
                // The shield is read again because the rows may change it.
                shield = EnergyShield.Current;
                float armourWith = p.GetBodyArmor(), staggerWith = (float)staggerMethod.Invoke(p, null);
                // For example, with 100 rune shield, armour must rise by 3 within 0.05.
                Expect(Mathf.Abs(armourWith - armourBefore - shield * 0.03f) < 0.05f, "Runic Bulwark: armour " + armourBefore.ToString("0.#") + " -> " + armourWith.ToString("0.#") + " with " + shield.ToString("0") + " rune shield (expected +" + (shield * 0.03f).ToString("0.#") + ")");
                // The expected stagger rise is maximum shield × ArenaBumpsMax ×
                // m_staggerDamageFactor, within 0.05.
                Expect(Mathf.Abs(staggerWith - staggerBefore - maxShield * ArenaBumpsMax * p.m_staggerDamageFactor) < 0.05f, "Runic Footing: stagger threshold " + staggerBefore.ToString("0.#") + " -> " + staggerWith.ToString("0.#") + " with " + maxShield.ToString("0") + " maximum shield (expected +" + (maxShield * ArenaBumpsMax * p.m_staggerDamageFactor).ToString("0.#") + ")");
                if (staff != null) {
                    float phys = staff.GetDamage().GetTotalDamage();
                    // The damage ratio must be 1.5 within 1%, for example 20 rising to 30.
                    Expect(physBefore > 0f && Mathf.Abs(phys / physBefore - 1.5f) < 0.01f, "Vein of the Staff: the equipped staff's damage " + physBefore.ToString("0.#") + " -> " + phys.ToString("0.#") + " (expected x1.5)");
                    // A 10-fire hit is passed through SpellHit with the staff's profile. The
                    // profile must be a spell, and the hit must gain blunt equal to 4% of shield,
                    // so 100 shield gives 4 blunt.
                    var conv = new HitData.DamageTypes { m_fire = 10f }; WeaponProfile spell = WeaponAffixes.For(staff, false, false, p);
                    NornOracleShield.SpellHit(ref conv, pr0.Stats, p, spell);
                    Expect(spell.Combat == CombatCategory.Spell && Mathf.Abs(conv.m_blunt - shield * 0.04f) < 0.05f, "Shield into the Blow: a spell hit gains " + conv.m_blunt.ToString("0.#") + " blunt from " + shield.ToString("0") + " rune shield (expected " + (shield * 0.04f).ToString("0.#") + "; combat " + spell.Combat + ")");
                    yield return Wield(p, shieldItem);
                    // With the flag active, the staff and the shield must stay in the right and
                    // left hands together.
                    Expect(p.m_rightItem == staff && p.m_leftItem == shieldItem, "Shield in the Casting Hand: staff " + (p.m_rightItem == staff) + ", shield " + (p.m_leftItem == shieldItem) + " held together");
                    Rows(System.Array.Empty<Mod>());                    // and without the flag the pair comes apart
                    // Half a second of real time gives the game time to react to the removed rows
                    // before the pair is checked.
                    yield return new WaitForSecondsRealtime(0.5f);
                    Expect(p.m_rightItem != staff || p.m_leftItem != shieldItem, "without the flag the pair comes apart: staff " + (p.m_rightItem == staff) + ", shield " + (p.m_leftItem == shieldItem));
                } else Expect(false, "no StaffFireball to test the staff rows");
                // Clears the test items and rows before the finally block restores the rest.
                Clear(p); Rows(System.Array.Empty<Mod>());
            } finally { Progress.FreeAllocation = saveFree; pr0.BonusPoints = bonusBefore; NornOracle.ResetForTest(); p.m_customData.Remove("pt.norn.gates"); Refund(); closeClass(); ClassTrees.TestShelf = savedShelf; }
            Line("  errors: " + ErrStop());
            // The verdict counts only Expect failures; the errors line above is reported
            // separately.
            Line(bad == 0 ? "norn: OK" : "norn: FAIL (" + bad + ")");
        }

    }
}
