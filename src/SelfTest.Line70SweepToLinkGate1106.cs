/*
 * Two in-game self-test coroutines drive a live Player and count failures, each ending with a
 * summary line. The first runs in order: synced settings; a craft-work state that is saved to a
 * dictionary, trimmed per key group and not rewritten when unchanged; armour defence bases; rune
 * shield readings taken after each set of modifier rows has had half a second to apply; resist-row
 * hiding; and jewel refunds. The second simulates the Link companion through its test hooks,
 * checking when gated class trees open. Both change shared state (rows, custom data, allocations,
 * Link flags) and restore it before their final line.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jotunn.Managers;
using Object = UnityEngine.Object;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Utils;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Vector3 = UnityEngine.Vector3;
using Vector4 = UnityEngine.Vector4;
using Color = UnityEngine.Color;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>Line 70 smoke: the monolith settings are sent to joining clients, a grown
        /// craft-work state is bounded per group and not written again while unchanged, the
        /// Deep North chests and legs keep their defence bases, armour converted to rune shield
        /// scales with a helmet's +50% and with a global +50%, resist rows are hidden under the
        /// tiles, and a jewel recorded in a travel node goes back to the bag</summary>
        private static IEnumerator Line70SweepStep(Player p)
        {
            // Expect adds to b.bad through ref whenever its condition is false, and the summary at
            // the end reads that count.
            var b = new Bad();
            // Start from a baseline with no test modifier rows, so nothing from an earlier step
            // skews the readings.
            Clear(p);
            Rows(Array.Empty<Mod>());
            // A null setting passes this check, so the monolith options may be absent without
            // failing.
            Expect(Plugin.PointsPerMonolith == null || ConfigSync.TestShares(Plugin.PointsPerMonolith),
                "t2521 «Points per rune monolith» is sent to joining clients", ref b);
            Expect(Plugin.MaxMonolithsCounted == null || ConfigSync.TestShares(Plugin.MaxMonolithsCounted),
                "t2521 «Monoliths counted at most» is sent to joining clients", ref b);
            // No null guard here: the level settings must exist and be shared.
            Expect(ConfigSync.TestShares(Plugin.PointsPerLevel) && ConfigSync.TestShares(Plugin.MaxLevel),
                "t2521 points per level and max level still sent", ref b);
            // t2503. First: a state file that grew without a bound - deposits every few seconds,
            // the same things again after a respawn, every structure touched by building.
            var grew = new CraftWorkState();
            grew.Set("legacy-probe", 0);
            // These 300 older marks go in before the 1700 newer ones. With a bound of 1500, 2000
            // deposits lose 500: all 300 "old" marks plus new 0 through 199, leaving 200 through
            // 1699.
            for (int i = 0; i < 300; i++) grew.Set("discovered:7:find-deposit:old" + i, 1);
            grew.Once("discovered:7:find-dungeon:crypt1");
            for (int i = 0; i < 1700; i++) grew.Once("discovered:7:find-deposit:" + i);
            // 1550 hunt receipts over the same 1500 bound, so the oldest 50 go.
            for (int i = 0; i < 1550; i++) grew.Once("receipt:hunt:" + i);
            // The single dungeon mark and the 40 chest receipts stay under the bound, which shows
            // the trimming works per prefix and not over the whole store.
            for (int i = 0; i < 40;   i++) grew.Once("receipt:chest:" + i);
            // 1510 building marks are over 1500, yet all of them are expected to survive.
            for (int i = 0; i < 1510; i++) grew.Once("building:" + i);
            // Session counters that Save has to leave out; after a reload building.scan is
            // expected to read 0.
            grew.Set("scene.tick", 1234);
            grew.Set("building.scan", 99999);
            var back = new Dictionary<string, string>();
            grew.Save(back);
            // Keep the exact string that Save produced; the final check compares this reference,
            // not the text.
            var wasWritten = back["pt.craft.work.v2"];

            // A fresh instance loads from the dictionary, so the checks below see only what
            // survived the round trip.
            var loaded = new CraftWorkState();
            loaded.Load(back);
            int deposits = loaded.Values.Keys.Count(k => k.StartsWith("discovered:7:find-deposit:"));
            int hunts    = loaded.Values.Keys.Count(k => k.StartsWith("receipt:hunt:"));
            Expect(deposits == 1500 && hunts == 1500,
                $"t2503 bounded groups: deposits {deposits}, hunt receipts {hunts} (expected {1500} each)", ref b);
            Expect(!loaded.Values.ContainsKey("discovered:7:find-deposit:old0")
                && !loaded.Values.ContainsKey("discovered:7:find-deposit:0")
                && loaded.Values.ContainsKey("discovered:7:find-deposit:" + 1699),
                "t2503 the oldest marks go first (legacy ones before new), the newest stay", ref b);
            Expect(loaded.Values.ContainsKey("discovered:7:find-dungeon:crypt1")
                && loaded.Values.Keys.Count(k => k.StartsWith("receipt:chest:")) == 40,
                "t2503 a small group (a dungeon among thousands of rocks, chest receipts) is not pushed out by a big one", ref b);
            Expect(loaded.Values.Keys.Count(k => k.StartsWith("building:")) == 1510,
                "t2503 building marks are not bounded (a re-credit would be a farm)", ref b);
            Expect(!wasWritten.Contains("scene.tick") && !wasWritten.Contains("building.scan")
                && loaded.Get("building.scan") == 0,
                "t2503 session timers are not written to the character", ref b);
            // Once returns false for a mark it already holds and true for a new one. Because &&
            // short-circuits, the brand-new mark is recorded only if the kept mark blocked first.
            Expect(!loaded.Once("discovered:7:find-deposit:" + 1699)
                && loaded.Once("discovered:7:find-deposit:brand-new"),
                "t2503 after reload a kept mark still blocks, a new one counts", ref b);
            // Load followed by an immediate Save stores nothing new. If Save wrote even an equal
            // copy of the text, ReferenceEquals would fail.
            var again = new CraftWorkState();         // what Save wrote reads
            again.Load(back);
            again.Save(back);
            Expect(object.ReferenceEquals(back["pt.craft.work.v2"], wasWritten), //Save must not write again - that is the reporter's character growth
                $"t2503 an unchanged state is not written again ({wasWritten.Length} chars, was 1.3 MB on the reporter's character)", ref b);

            // t2505. Deep North heavy (Sturdy Padding) on the chest; legs make no penalty at all now
            var ddHeavyChest = chestDef("ArmorDeepNorthHeavyChest");
            // The legs are looked up through the same chestDef helper as the chests.
            var ddHeavyLegs  = chestDef("ArmorDeepNorthHeavylegs");
            var ddMediumChest = chestDef("ArmorDeepNorthMediumChest");
            var ddMagicChest  = chestDef("ArmorDeepNorthMageChest");
            var ironChest     = chestDef("ArmorIronChest");
            Expect(ddHeavyChest == 0 && ddHeavyLegs == DefenceBase.Armour,
                $"t2505 Deep North heavy chest {ddHeavyChest}, legs {ddHeavyLegs} (expected Armour; no movement penalty on them)", ref b);
            Expect(ddMediumChest == DefenceBase.Evasion && ddMagicChest == DefenceBase.RuneShield && ironChest == DefenceBase.Armour,
                $"t2505 others unchanged: Deep North medium {ddMediumChest} (Evasion), mage {ddMagicChest} (RuneShield), iron {ironChest} (Armour)", ref b);
            // Give can return null. Then no helmet is equipped, the conversion adds nothing, and
            // the gain checks below fail.
            var helmet = Give(p, "HelmetBronze");
            if (helmet != null) p.EquipItem(helmet);
            yield return new WaitForSecondsRealtime(0.5f);

            // Converts 50% of item armour into item rune shield, restricted by its Overs subjects.
            var conv = new Mod(Stat.EquipmentDefenceConversionPct, 0.5f)
            {
                Overs = new[] { Subject.FromItemArmour, Subject.ToItemRuneShield, Subject.EquipUpperArmour }
            };
            // t2497. The converted rune shield scales like the rest: x1.5 from the helmet's own
            // +50%, and by the whole shield's factor from a global +50%
            var helmetFifty = new Mod(Stat.ShieldPct, 0.5f)
            {
                Form = Form.Inc, Overs = new[] { Subject.FromEquipped, Subject.ItemHelmet }
            };
            // With no Overs subjects, this bonus applies to the whole shield and not just one
            // item.
            var global = new Mod(Stat.ShieldPct, 0.5f) { Form = Form.Inc };
            // One wait instance is yielded again after each row change.
            var wait = new WaitForSecondsRealtime(0.5f);
            Rows(Array.Empty<Mod>());
            yield return wait;
            // Rows replaces the active set before each reading, so every value reflects exactly
            // one combination: none, each mod alone, and each bonus with the conversion.
            var none = rsFor();
            Rows(new[] { conv });
            yield return wait;
            var convOnly = rsFor();
            Rows(new[] { helmetFifty });
            yield return wait;
            var helmetOnly = rsFor();
            Rows(new[] { conv, helmetFifty });
            yield return wait;
            var both = rsFor();
            Rows(new[] { global });
            yield return wait;
            var globalOnly = rsFor();
            Rows(new[] { conv, global });
            yield return wait;
            var globalConv = rsFor();
            Line($"    shield: none {none:0.##}, conv {convOnly:0.##}, helmet +50% {helmetOnly:0.##}, " +
                 $"conv+helmet {both:0.##}, global +50% {globalOnly:0.##}, conv+global {globalConv:0.##}");
            // The gain is the shield added by the conversion alone. For example, none 20 and
            // convOnly 30 give a gain of 10; with the helmet's +50% the conversion should add 15.
            // The tolerance is 0.05 plus a share of the gain scaled by LumClipMax.
            var gain = convOnly - none;
            Expect(gain > 0 && Mathf.Abs(both - helmetOnly - gain * 1.5f) < 0.05f + gain * LumClipMax,
                $"t2481 bronze helmet, 50% armour to rune shield: +{gain:0.##}; with +50% helmet rune shield +{both - helmetOnly:0.##} (expected x1.5 = {gain * 1.5f:0.##})", ref b);
            // The factor the global bonus actually applied. For example, none 20 and globalOnly 30
            // give 1.5, so a gain of 10 should add 15 once; 0 shield falls back to 1.5 to avoid
            // dividing by zero.
            var global1 = none > 0 ? globalOnly / none : 1.5f;
            Expect(gain > 0 && Mathf.Abs(globalConv - globalOnly - gain * global1) < 0.05f + gain * LumClipMax,
                $"t2481 with +50% global rune shield +{globalConv - globalOnly:0.##} (expected the whole shield's x{global1:0.###} once = {gain * global1:0.##})", ref b);

            // the resist rows under the breakdown (label + damage, no "0%"): hidden while a
            // tile shows the same thing
            Rows(Array.Empty<Mod>());
            // Strip items again before checking the resist rows.
            Clear(p);
            // Only a bare poison or elemental resistance row counts as duplicating a tile. The
            // extra Block condition and the ArmorPct stat are there to prove those rows stay
            // visible. ResistTileRow returns true for a hidden row.
            var poison = new Mod(Stat.ResistancePct, 0.09f) { Form = Form.Flat, Overs = new[] { Subject.Poison } };
            var elemental = new Mod(Stat.ResistancePct, 0.09f) { Form = Form.Flat, Overs = new[] { Subject.Elemental } };
            var poisonWhileBlocking = new Mod(Stat.ResistancePct, 0.09f) { Form = Form.Flat, Overs = new[] { Subject.Poison, Subject.Block } };
            var armourRow = new Mod(Stat.ArmorPct, 0.09f) { Overs = new[] { Subject.Poison } };
            var poisonHidden = PassiveTree.UI.CharacterSheet.ResistTileRow(Stat.ResistancePct, poison);
            var elementalHidden = PassiveTree.UI.CharacterSheet.ResistTileRow(Stat.ResistancePct, elemental);
            var blockingHidden = PassiveTree.UI.CharacterSheet.ResistTileRow(Stat.ResistancePct, poisonWhileBlocking);
            var armourHidden = PassiveTree.UI.CharacterSheet.ResistTileRow(Stat.ArmorPct, armourRow);
            Expect(poisonHidden && elementalHidden && !blockingHidden && !armourHidden,
                $"t2511 rows hidden under the tiles: poison {poisonHidden}, " +
                $"elemental {elementalHidden}; kept: poison while blocking " +
                $"{!blockingHidden}, armour " +
                $"{!armourHidden}", ref b);

            // t2506. A socket is a travel node now: a jewel recorded for it goes back to the bag.
            {
                var progress = Progress.Current;
                // Prefers the lowest-id travel node that is already allocated, otherwise the
                // lowest-id travel node in the tree. First throws if the tree has no travel node.
                var travel = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Travel && progress.Allocated.Contains(n.Id))
                    .OrderBy(n => n.Id).FirstOrDefault()
                    ?? Tree.Nodes.Values.Where(n => n.Size == NodeSize.Travel).OrderBy(n => n.Id).First();
                // Remember the earlier allocation, so the cleanup releases only a node taken for
                // this probe.
                var wasTaken = progress.Allocated.Contains(travel.Id);
                progress.Allocated.Add(travel.Id);                        // take it for the probe
                // Falls back to the first known jewel kind; indexing throws if there are none.
                var kind = Jewels.Find("PT_Jewel_EmberHeart") ?? Jewels.All[0];
                p.m_customData["pt.jewel." + travel.Id] = kind.Id;
                // Count the bag first, so the check can demand exactly one more jewel after the
                // refund.
                var bagBefore = Jewels.InBag(p).Count;
                Jewels.ReturnLoose(progress);
                Expect(!p.m_customData.ContainsKey("pt.jewel." + travel.Id)
                    && Jewels.InBag(p).Count == bagBefore + 1,
                    $"t2506 a jewel recorded in {travel.Id} (taken, a travel node now - was a socket in 6.0): back in the bag {Jewels.InBag(p).Count - bagBefore}", ref b);

                // ...while a jewel recorded in a taken socket stays
                var socket = Tree.Nodes.Values.Where(n => n.Size == NodeSize.Socket).OrderBy(n => n.Id).First();
                var socketTaken = progress.Allocated.Contains(socket.Id);
                progress.Allocated.Add(socket.Id);
                p.m_customData["pt.jewel." + socket.Id] = kind.Id;
                Jewels.ReturnLoose(progress);
                Expect(p.m_customData.ContainsKey("pt.jewel." + socket.Id),
                    "t2506 a jewel in a taken socket " + socket.Id + " stays", ref b);
                // Cleanup undoes only what this probe added. AfterChange runs after the
                // allocations are restored.
                p.m_customData.Remove("pt.jewel." + socket.Id);
                if (!socketTaken) progress.Allocated.Remove(socket.Id);
                if (!wasTaken) progress.Allocated.Remove(travel.Id);
                progress.AfterChange();
            }

            Clear(p);
            Rows(Array.Empty<Mod>());
            // b.bad holds every failed Expect from this step.
            Line(b.bad == 0 ? "  line70sweep: ALL PASS" : "  line70sweep: " + b.bad + " FAIL");
        }
        /// <summary>t2512: six class trees open only through Link. Without it they are closed
        /// and the altar refuses them; the companion's bare word or a forged pass opens nothing;
        /// an empty answer keeps the pass when asked with no character and drops it for this
        /// one; a key opens exactly its class, and its taken nodes stop counting when the key
        /// goes and count again when it returns.</summary>
        private static IEnumerator LinkGate1106Step(Player p)
        {
            // GateCheck carries the player, the failure count and the class tree under test for
            // its helper checks.
            var b = new GateCheck { p = p };
            // ErrStart and ErrStop bracket the whole step, and the collected errors are printed at
            // the end.
            ErrStart();
            // With TestTrust off, the companion's answers and the pass decide access.
            Link.TestTrust = false;
            // Save the active class mark and AnyPath so both can be put back at the end.
            p.m_customData.TryGetValue("pt.sub.active", out var before);
            var anyPath = Subclasses.AnyPath;
            Subclasses.AnyPath = true;
            // Start with the companion gone, so the gated classes begin closed.
            Link.Goodbye();                  // without the companion every class stays closed
            yield return W(.2f);
            // Non-legacy classes that have a tree are split into gated and public ones, and six of
            // each are expected.
            var classes = Subclasses.All.Where(d => !d.Legacy && ClassTrees.Of(d.Key) != null
                && !Subclasses.Public(d)).ToList();
            var public_ = Subclasses.All.Where(d => !d.Legacy && ClassTrees.Of(d.Key) != null
                && Subclasses.Public(d)).ToList();
            b.Ok(classes.Count == 6 && public_.Count == 6,
                $"{classes.Count} through Link: {string.Join(AgComma, classes.Select(d => d.Key))}; {public_.Count} for all");
            b.Ok(classes.All(d => !Subclasses.Usable(d) && !ClassTrees.Playable(d.Key))
                && public_.All(d => Subclasses.Usable(d)),
                "without Link: the six are closed, the free six open");
            // First throws if either class key is missing from the gated list.
            var berserker = classes.First(d => d.Key == "asc-berserker");
            var phantom = classes.First(d => d.Key == "asc-phantom");
            // Activate returns false when the class is not usable.
            b.Ok(!Subclasses.Activate(b.p, berserker), "the altar refuses a closed class");
            // The companion says hello, names a user and allows one gate, but without a valid pass
            // this must open nothing.
            Link.Hello("selftest", "1");
            Link.Signed("tester", null);                        // a name, no ownership check
            Link.AllowOnly(new[] { Subclasses.GateOf(berserker) });
            yield return W(.1f);
            b.Ok(!Subclasses.Usable(berserker), "the companion's word alone opens nothing: no signed pass");
            var id = b.p.GetPlayerID();
            // The pass string is built from this player's id and the class gate.
            Link.Pass($"pov3|{id}|{Subclasses.GateOf(berserker)}|9999999999", Convert.ToBase64String(new byte[256]));
            yield return W(.1f);
            b.Ok(!Subclasses.Usable(berserker), "a forged pass opens nothing");
            // HoldPassForTest sets a pass as if it were held during play. A player id of 0 stands
            // for asking with no character, and PassForTest reads 0 once the pass is gone.
            Link.HoldPassForTest(b.p.GetPlayerID(), Subclasses.GateOf(berserker));   // as the pass has stood while playing
            Link.Pass("", "", 0);                               // ...no character (menu): keeps it
            b.Ok(Link.PassForTest == b.p.GetPlayerID(), "t2843: an empty answer asked with no character (dead, menu) keeps the pass");
            Link.Pass("", "", id);                              // ...for this character: nothing
            b.Ok(Link.PassForTest == 0, "an empty answer for this character takes the pass away");
            // From here on, TestTrust lets AllowOnly alone decide. A null list grants no rights.
            Link.TestTrust = true;
            Link.AllowOnly(null);
            yield return W(.1f);
            b.Ok(classes.All(d => !Subclasses.Usable(d)), "Link present, signed in, no rights: still closed");
            // the key: the pass opens exactly its class
            Link.AllowOnly(new[] { Subclasses.GateOf(berserker) });
            yield return W(.1f);
            b.Ok(Subclasses.Usable(berserker) && !Subclasses.Usable(phantom),
                "a key opens its own class, not another");
            b.Ok(Subclasses.Activate(b.p, berserker), "the altar gives the opened class");
            b.c = ClassTrees.Of(berserker.Key);
            // First throws if no node in the class tree has a worked mark.
            var keystone = b.c.Nodes.First(b.Worked);           // at least one mark is worked
            // Reading Mods[0] throws if the chosen node carries no modifier, which ends the step.
            _ = keystone.Node.Mods[0];
            // Saving the node's local id under the class save key marks it as taken.
            b.p.m_customData[ClassTrees.SaveKey(berserker.Key)] = keystone.Local;
            // Stats are recomputed after each key change, so ClassRows counts the current state.
            Progress.Current.RecomputeStats();
            yield return W(.2f);
            var open = b.ClassRows(berserker.Key);
            b.Ok(open > 0, $"a taken node counts: {open} class row(s) in the stats");
            // the key taken back: the nodes stay in the list, the tree rules every one away
            Link.AllowOnly(null);
            Progress.Current.RecomputeStats();
            yield return W(.2f);
            var closed = b.ClassRows(berserker.Key);
            b.Ok(!Subclasses.Usable(berserker) && !ClassTrees.Playable(berserker.Key) && closed == 0,
                $"the key taken away: closed, class rows {closed} (want 0), active mark kept: {Subclasses.Active?.Key}");
            // Spending on any non-start node has to report NotUsable while the key is gone.
            b.Ok(ClassTrees.Check(b.p, b.c, b.c.Nodes.First(n => !n.Start), null) == ClassTrees.Can.NotUsable,
                "its tree cannot be spent");
            // and back again
            Link.AllowOnly(new[] { Subclasses.GateOf(berserker) });
            Progress.Current.RecomputeStats();
            yield return W(.2f);
            // The same count as before the key was taken proves the saved nodes were kept.
            b.Ok(b.ClassRows(berserker.Key) == open, "the key back: the same nodes work again");
            // Restore the Link flags, the saved node, the active mark and AnyPath, then recompute
            // the stats.
            Link.TestTrust = false;
            Link.Goodbye();
            b.p.m_customData.Remove(ClassTrees.SaveKey(berserker.Key));
            if (before != null) b.p.m_customData["pt.sub.active"] = before; else b.p.m_customData.Remove("pt.sub.active");
            Subclasses.AnyPath = anyPath;
            Progress.Current.RecomputeStats();
            yield return W(.1f);
            Line("  linkgate1106: " + (b.bad == 0 ? "OK" : b.bad + " problem(s)"));
            // Prints whatever errors were collected since ErrStart.
            Line("  errors: " + ErrStop());
        }
    }
}
