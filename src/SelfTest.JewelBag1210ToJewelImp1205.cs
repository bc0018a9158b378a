/*
 * Two coroutine self-tests for jewels, each run over a player against the shared progress state.
 * The first test, jewelbag1210, lifts a jewel from a tree socket three ways (bag open, bag closed,
 * and the bag cursor dropped) under each equipment screen. After each way it checks that the jewel
 * is still held or socketed and that the count of active canvases and raycasters matches the count
 * taken before. The second test, jewelimp1205, forces each corruption implicit onto a plain jewel,
 * sockets it and reads back the resulting stat and ailment immunity, then checks radius scaling
 * and twin corruption. Both tests snapshot `Allocated` first and restore it in `finally`, so an
 * early `yield break` still undoes the allocation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using PassiveTree.Gear;
using PassiveTree.Loot;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // A jewel lifted from its socket with the bag open, and with the bag closed, under both equipment screens:
        // it must end up on a cursor or back in its socket, and no interface layer may stay behind.
        private static IEnumerator JewelBag1210Step(Player p)
        {
            // Starts error collection; the matching `ErrStop` at the end reports what was gathered
            // while the test ran.
            ErrStart();
            var bad = 0;
            // Each failed check is printed with a FAIL prefix and counted in `bad`, which decides
            // the OK / problem(s) summary at the end; passing checks are printed too.
            void Verify(bool ok, string what) { if (!ok) { Line("  FAIL: " + what); bad++; } else Line("  " + what); }
            var pr = Progress.Current;
            // Copies the allocated ids into a list before anything is added, so `finally` can put
            // the original allocation back exactly.
            var saved = pr.Allocated.ToList();
            Clear(p);
            yield return W(ArenaBumpsMax);
            var gui = InventoryGui.instance;
            // Picks the first jewel kind that is not unique and has a registered item prefab,
            // since `Give` needs a real item to create.
            var kind = Jewels.All.FirstOrDefault(k => k.Rarity != ItemRarity.Unique && ObjectDB.instance.GetItemPrefab(k.Id) != null);
            // A usable socket is a node with a position, no stats, no mastery effects, no
            // `StatsZh`, at most one point, a group above zero and not of type Start. Every
            // neighbour must exist and sit away from the start's exact position. The node itself
            // must lie within `Passives.Range(p)` of the start: with a range of 500, a node 300
            // units away qualifies and one 600 away does not.
            var socket = Tree.Nodes.Values.FirstOrDefault(n => PointPos.Of(n) is { } a && PointPos.Of(Tree.Nodes[Tree.StartId]) is { } b
                && Tree.StatsOf(n).Count == 0 && n.Type != "Start" && n.MasteryEffects.Count == 0 && n.MaxPoints <= 1
                && n.StatsZh.Count == 0 && n.Group > 0
                && Tree.NeighborsOf(n.Id).All(j => Tree.Nodes.TryGetValue(j, out var m) && Vector2.Distance(PointPos.Of(m) ?? default, b) > 0f)
                && Vector2.Distance(a, b) <= Passives.Range(p));

            // Creates a fresh jewel item and places its gem into the chosen socket, then refreshes
            // progress so the tree sees it.
            void Seat()
            {
                var jewel = Give(p, kind.Id);
                Jewels.Place(p, socket.Id, Jewels.Gem.Of(jewel), false);
                pr.AfterChange();
            }

            IEnumerator PutBack(string label)
            {
                // Captures the cursor item before clearing it, because after the clear the only
                // way to find the jewel is to look in the inventory.
                var held = gui.m_dragItem;
                gui.SetupDragItem(null, null, 1);
                Jewels.Drop();
                yield return W(0.2f);
                // The jewel passes if nothing is still lifted and it is either back in the socket
                // or present in the inventory as the same item that was held.
                Verify(Jewels.Lifted == null && (Jewels.GemIn(p, socket.Id) != null || p.GetInventory().ContainsItem(held)),
                    label + ": the jewel is kept once the cursor is cleared");
            }

            // Declared outside `try` so `finally` can destroy the chest even if the test stops
            // partway.
            GameObject chestObject = null;
            TreeWindow.Ensure();
            var tree = TreeWindow.Instance;
            try
            {
                Verify(kind != null && socket != null && gui != null && tree != null, "a jewel " + kind?.Id + ", a free socket " + socket?.Id);
                // Leaving here still runs the `finally` cleanup, because an iterator's `finally`
                // runs on `yield break`.
                if (kind == null || socket == null || gui == null || tree == null) yield break;
                // The wood in the player's bag and the stone in the chest, both at grid cell 0,0,
                // are rechecked by `Layers` after every step to make sure drag handling never
                // removes other items.
                var wood = Give(p, "Wood");
                wood.m_gridPos = new Vector2i(0, 0);
                chestObject = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"), p.transform.position + p.transform.forward * 2f, Quaternion.identity);
                var chest = chestObject.GetComponent<Container>();
                var stone = chest.GetInventory().AddItem("Stone", 1, 1, 0, 0L, "", false, false);
                if (stone != null) stone.m_gridPos = new Vector2i(0, 0);
                p.GetInventory().Changed(false, false);
                chest.GetInventory().Changed(false, false);
                // The socket must be allocated before `Seat` and `LiftFromSocket` are used on it.
                pr.Allocated.Add(socket.Id);
                pr.AfterChange();
                // -1 means no baseline yet; the first `Layers` call after a reset records the
                // counts that later calls must match.
                var baseCanvases = -1;
                var baseRays = -1;

                IEnumerator Layers(string label)
                {
                    yield return W(0.2f);
                    var canvases = UnityEngine.Object.FindObjectsOfType<Canvas>().Count(c => c.isActiveAndEnabled);
                    var rays = UnityEngine.Object.FindObjectsOfType<GraphicRaycaster>().Count(r => r.isActiveAndEnabled);
                    // The first call after a reset only records the baseline, so its own check
                    // compares the counts with themselves and passes on them.
                    if (baseCanvases < 0) { baseCanvases = canvases; baseRays = rays; }
                    Verify(canvases == baseCanvases && rays == baseRays && p.GetInventory().ContainsItem(wood)
                        && (stone == null || chest.GetInventory().ContainsItem(stone)),
                        string.Format("{0}: canvases {1}/{2}, raycasters {3}/{4}", label, canvases, baseCanvases, rays, baseRays));
                }

                // Records the equipment module setting so it can be restored; a missing config
                // entry counts as enabled.
                var gearWas = Gear.Module.Enabled == null || Gear.Module.Enabled.Value;
                foreach (var ours in new[] { true, false })
                {
                    // Without the config entry only the `true` pass runs, since the module cannot
                    // be switched off.
                    if (Gear.Module.Enabled == null && !ours) continue;
                    if (Gear.Module.Enabled != null)
                    {
                        Gear.Module.Enabled.Value = ours;
                        // Waits after switching screens so the interface rebuilds before the new
                        // baseline is taken.
                        yield return W(0.8f);
                    }
                    var label = ours ? "PoV equipment, " : "game's equipment, ";
                    // Re-baselines for each equipment screen, because the two screens can keep
                    // different numbers of canvases active.
                    baseCanvases = -1;
                    yield return Layers(label + "before the tree");

                    // The bag is open while the jewel comes off the tree.
                    Seat();
                    tree.Open();
                    yield return W(ArenaFlat);
                    gui.Show(null, 1);
                    yield return W(1f);
                    tree.LiftFromSocket(socket);
                    yield return W(0.6f);
                    Verify(gui.m_dragItem != null && Jewels.Is(gui.m_dragItem),
                        string.Format("bag over the tree: the jewel is on the bag's cursor {0}", gui.m_dragItem != null && Jewels.Is(gui.m_dragItem)));
                    tree.Close();
                    yield return W(0.8f);
                    Line(string.Format("  after the tree closed: bag shown {0}, cursor {1}, timeScale {2:0.##}",
                        InventoryGui.IsVisible(), gui.m_dragItem != null ? gui.m_dragItem.m_shared.m_name : "empty", Time.timeScale));
                    // `PutBack` is used only if the bag is still shown with something on its
                    // cursor; otherwise the cursor and any lifted jewel are cleared directly so
                    // the next step starts empty.
                    if (InventoryGui.IsVisible() && gui.m_dragItem != null)
                        yield return PutBack(label + "bag was over the tree");
                    else
                    {
                        gui.SetupDragItem(null, null, 1);
                        Jewels.Drop();
                    }
                    gui.Hide();
                    yield return W(0.4f);
                    yield return Layers(label + "after the bag over the tree");

                    // The bag is closed: the tree carries the jewel itself.
                    if (Jewels.GemIn(p, socket.Id) == null) Seat();
                    tree.Open();
                    yield return W(ArenaFlat);
                    tree.LiftFromSocket(socket);
                    yield return W(0.4f);
                    Verify(tree.CarryingJewel, string.Format("bag closed: the jewel is on the tree's cursor {0}", tree.CarryingJewel));
                    tree.Close();
                    yield return W(0.8f);
                    // Closing the tree while it carries the jewel is expected to open the bag with
                    // the jewel moved onto the bag's cursor.
                    Verify(InventoryGui.IsVisible() && gui.m_dragItem != null && Jewels.Is(gui.m_dragItem),
                        string.Format("tree closed with the jewel on its cursor: the bag opens with it on the cursor {0}",
                        InventoryGui.IsVisible() && gui.m_dragItem != null && Jewels.Is(gui.m_dragItem)));
                    if (InventoryGui.IsVisible() && gui.m_dragItem != null)
                        yield return PutBack(label + "jewel on the tree's cursor");
                    gui.Hide();
                    yield return W(0.4f);
                    yield return Layers(label + "after the tree's cursor");

                    // Dropping the bag's cursor puts the jewel back into its socket.
                    if (Jewels.GemIn(p, socket.Id) == null) Seat();
                    tree.Open();
                    yield return W(ArenaFlat);
                    gui.Show(null, 1);
                    yield return W(1f);
                    tree.LiftFromSocket(socket);
                    yield return W(0.6f);
                    // Only the bag's cursor is cleared here, without `Jewels.Drop`, to check that
                    // this alone returns the lifted jewel to its socket and clears the lift.
                    gui.SetupDragItem(null, null, 1);
                    yield return W(0.2f);
                    Verify(Jewels.GemIn(p, socket.Id) != null && Jewels.Lifted == null,
                        string.Format("jewel dropped back: still in its socket {0}, nothing lifted {1}", Jewels.GemIn(p, socket.Id) != null, Jewels.Lifted == null));
                    tree.Close();
                    yield return W(0.8f);
                    gui.Hide();
                    yield return W(0.4f);
                    yield return Layers(label + "after the jewel went back");
                }
                // Restores the equipment setting once both passes have run.
                if (Gear.Module.Enabled != null) Gear.Module.Enabled.Value = gearWas;
            }
            finally
            {
                // Cleanup runs in a fixed order: close the tree, clear both cursors, hide the bag,
                // then empty the socket, so no interface still refers to the jewel when it is
                // removed.
                if (TreeWindow.IsOpen) tree.Close();
                InventoryGui.instance?.SetupDragItem(null, null, 1);
                Jewels.Drop();
                InventoryGui.instance?.Hide();
                if (socket != null && Jewels.GemIn(p, socket.Id) != null)
                {
                    // A jewel left in the socket is taken out and its item removed from the
                    // inventory, so the test leaves no extra jewel behind.
                    var gem = Jewels.TakeOut(p, socket.Id);
                    if (gem != null) p.GetInventory().RemoveItem(gem);
                }
                if (chestObject != null)
                {
                    // A networked chest is destroyed through its `ZNetView`; without a valid view
                    // the object is destroyed locally.
                    var view = chestObject.GetComponent<ZNetView>();
                    if (view != null && view.IsValid()) view.Destroy();
                    else UnityEngine.Object.Destroy(chestObject);
                }
                // Replaces the allocation with the snapshot and refreshes, which also undoes the
                // socket allocation made above.
                pr.Allocated.Clear();
                foreach (var id in saved) pr.Allocated.Add(id);
                pr.AfterChange();
                Clear(p);
            }
            Line("  jewelbag1210: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }

        private static IEnumerator JewelImp1205Step(Player p)
        {
            ErrStart();
            var bad = 0;
            void Verify(bool ok, string what) { if (!ok) { Line("  FAIL: " + what); bad++; } else Line("  " + what); }
            // A fixed seed makes the forced corruptions roll the same values on every run.
            var rng = new System.Random(1205);
            var pr = Progress.Current;
            var saved = pr.Allocated.ToList();
            Clear(p);
            yield return W(ArenaBumpsMax);
            // Same socket rule as in jewelbag1210: an empty, single-point node within the player's
            // range of the start.
            var near = Tree.Nodes.Values.FirstOrDefault(n => PointPos.Of(n) is { } a && PointPos.Of(Tree.Nodes[Tree.StartId]) is { } b
                && Tree.StatsOf(n).Count == 0 && n.Type != "Start" && n.MasteryEffects.Count == 0 && n.MaxPoints <= 1
                && n.StatsZh.Count == 0 && n.Group > 0
                && Tree.NeighborsOf(n.Id).All(j => Tree.Nodes.TryGetValue(j, out var m) && Vector2.Distance(PointPos.Of(m) ?? default, b) > 0f)
                && Vector2.Distance(a, b) <= Passives.Range(p));

            Jewels.Kind plain = null;
            foreach (var k in Jewels.All)
            {
                // Each candidate is tried on a real item: it must carry base implicits and offer
                // at least one corruption option. The probe is removed whether or not it
                // qualifies.
                if (k.Rarity == ItemRarity.Unique || ObjectDB.instance.GetItemPrefab(k.Id) == null) continue;
                var probe = Give(p, k.Id);
                var can = probe != null && Implicits.Has(probe) && ItemCorruption.Options(probe).Count > 0;
                if (probe != null) p.GetInventory().RemoveItem(probe);
                if (can) { plain = k; break; }
            }
            // Prefers a unique jewel with an effect zone and a negative `FixedRadius`; failing
            // that, any jewel kind with a zone and a prefab is used.
            var broad = Jewels.All.FirstOrDefault(k => k.Zone > 0f && k.FixedRadius < 0 && k.Rarity == ItemRarity.Unique && ObjectDB.instance.GetItemPrefab(k.Id) != null)
                ?? Jewels.All.FirstOrDefault(k => k.Zone > 0f && ObjectDB.instance.GetItemPrefab(k.Id) != null);
            // Each case holds the forced option key, the text expected in the tooltip, and the
            // stat and subject that the socketed jewel must then grant.
            var cases = new[]
            {
                ("unique.stat|SlowImmunity|Native|", "You cannot be slowed", Stat.SlowImmunity, Subject.None),
                ("unique.stat|Immunity|Native|Bleeding", "Bleed immunity", Stat.Immunity, Subject.Bleeding),
                ("unique.stat|Immunity|Native|Burning", "Ignite immunity", Stat.Immunity, Subject.Burning),
                ("unique.stat|Immunity|Native|Poisoning", "Poison immunity", Stat.Immunity, Subject.Poisoning),
                ("unique.stat|Immunity|Native|Chill", "Chill immunity", Stat.Immunity, Subject.Chill),
                ("unique.stat|Immunity|Native|Shock", "Shock immunity", Stat.Immunity, Subject.Shock),
                ("unique.stat|MaxHealthPct|Native|", "12% increased maximum health", Stat.MaxHealthPct, Subject.None),
                ("unique.stat|ShieldPct|Native|", "12% increased rune shield", Stat.ShieldPct, Subject.None),
                ("unique.stat|ArmorPct|Native|", "12% increased armour", Stat.ArmorPct, Subject.None),
                ("unique.stat|EvasionRatingPct|Native|", "12% increased evasion rating", Stat.EvasionRatingPct, Subject.None),
                ("unique.stat|SteadfastThresholdFlat|Inc|", "12% increased endurance threshold", Stat.SteadfastThresholdFlat, Subject.None),
            };
            try
            {
                Verify(plain != null && broad != null && near != null, "a plain jewel " + plain?.Id + ", a radius jewel " + broad?.Id + ", a free socket " + near?.Id);
                // The radius jewel is not required here; the radius and twin checks below are
                // skipped when it is null.
                if (plain == null || near == null) yield break;
                var probeItem = Give(p, plain.Id);
                // The plain jewel must offer exactly these eleven options; it has no radius, so
                // the radius implicit is not among them.
                Verify(ItemCorruption.Options(probeItem).Count == cases.Length, plain.Id + ": options " + ItemCorruption.Options(probeItem).Count + " (no radius - no radius implicit)");
                p.GetInventory().RemoveItem(probeItem);

                foreach (var (key, desc, stat, sub) in cases)
                {
                    var item = Give(p, plain.Id);
                    // Saves the base implicit lines as formatted text so the tooltip can later be
                    // searched for any that survived.
                    var basesWas = Implicits.Of(item).Select(x => string.Format(x.Item1.Text, x.Item2)).ToList();
                    ItemCorruption.Forced = ItemCorruption.Outcome.Implicit;
                    ItemCorruption.ForcedOption = key;
                    // With `Forced` and `ForcedOption` set, corruption applies exactly this case's
                    // implicit, not a random outcome.
                    ItemCorruption.Corrupt(item, rng, true, false);
                    var tip = izs(item);
                    var named = ItemCorruption.UniqueImplicits(item);
                    // Exactly one unique implicit must exist, and the tooltip must show the
                    // expected text with the `#EB3B42` colour tag.
                    Verify(named.Count == 1 && tip.Contains(desc) && tip.Contains("#EB3B42"), desc + ": " + tip);
                    // The forced implicit must replace the base implicits completely: they must
                    // have existed before, no stored or read rows remain, and none of the old
                    // lines appear in the tooltip.
                    Verify(basesWas.Count > 0 && Implicits.StoredMods(item).Count == 0 && Implicits.Of(item).Count == 0
                        && !basesWas.Any(l => tip.Contains(l)), "  the base implicits are gone: was «" + string.Join(" | ", basesWas) + "», now " + Implicits.StoredMods(item).Count + " rows");
                    pr.Allocated.Add(near.Id);
                    Jewels.Place(p, near.Id, Jewels.Gem.Of(item), false);
                    pr.AfterChange();
                    yield return W(0.2f);
                    var slotted = new StatSet();
                    GemEffects.AddStats(slotted, pr);
                    // Ailment immunities are stored under the subject's `Slotted` form, while the
                    // other stats use no subject.
                    var got = sub != Subject.None ? slotted.Get(stat, Subjects.Of(sub).Slotted()) : slotted.Get(stat, Subjects.None);
                    // The endurance threshold case uses the `Inc` key, so its 12% is read from the
                    // increased form of the stat.
                    if (stat == Stat.SteadfastThresholdFlat) got = slotted.Alt(stat, Form.Inc);
                    Verify(got > 0f, string.Format("  socketed: {0} {1} = {2:0.###}", stat, sub, got));
                    if (stat == Stat.Immunity)
                    {
                        // Maps the subject to its ailment gauge; any subject not matched earlier
                        // in the chain, here Shock, falls through to Shock.
                        var kind = sub == Subject.Bleeding ? AilmentGauges.Kind.Bleed : sub == Subject.Burning ? AilmentGauges.Kind.Ignite
                            : sub == Subject.Poisoning ? AilmentGauges.Kind.Poison : sub == Subject.Chill ? AilmentGauges.Kind.Chill : AilmentGauges.Kind.Shock;
                        // A control ailment (Poison when testing Bleed, Bleed otherwise) must
                        // still build up, so the immunity is shown to cover only its own ailment.
                        var other = AilmentOps.Incoming(p, kind == AilmentGauges.Kind.Bleed ? AilmentGauges.Kind.Poison : AilmentGauges.Kind.Bleed, 1f, 10f);
                        Verify(AilmentOps.Immune(p, kind) && AilmentOps.Incoming(p, kind, 1f, 10f) == 0f && other > 0f,
                            string.Format("  {0}: no build-up; another ailment still builds {1:0.##}", kind, other));
                        // Bleed has no matching game status here and maps to 0, so its status
                        // check is skipped.
                        var se = kind == AilmentGauges.Kind.Ignite ? SEMan.s_statusEffectBurning : kind == AilmentGauges.Kind.Poison ? SEMan.s_statusEffectPoison
                            : kind == AilmentGauges.Kind.Chill ? SEMan.s_statusEffectFrost : kind == AilmentGauges.Kind.Shock ? SEMan.s_statusEffectLightning : 0;
                        if (se != 0)
                        {
                            // The game's own status is fought the same way.
                            p.GetSEMan().AddStatusEffect(se, true);
                            yield return W(0.1f);
                            Verify(!p.GetSEMan().HaveStatusEffect(se), string.Format("  the game's own {0} status does not take hold", kind));
                            // Removed in any case, so a status that did take hold does not carry
                            // into the next case.
                            p.GetSEMan().RemoveStatusEffect(se, true);
                        }
                    }
                    // Unsockets, deletes and deallocates each case's jewel, so the next case
                    // starts with an empty, unallocated socket.
                    var gem = Jewels.TakeOut(p, near.Id);
                    if (gem != null) p.GetInventory().RemoveItem(gem);
                    pr.Allocated.Remove(near.Id);
                    pr.AfterChange();
                }

                // A radius jewel's implicit enlarges its radius; a twin corruption gives two distinct implicits.
                if (broad != null)
                {
                    var bigItem = Give(p, broad.Id);
                    // The radius is read before corruption so the scaled value can be compared
                    // against it.
                    var radiusWas = Jewels.RadiusOf(Jewels.Gem.Of(bigItem));
                    Verify(ItemCorruption.Options(bigItem).Any(l => l.Affix == LootAffixes.JewelRadiusBonus.Id), broad.Id + ": radius implicit offered");
                    ItemCorruption.Forced = ItemCorruption.Outcome.Implicit;
                    ItemCorruption.ForcedOption = LootAffixes.JewelRadiusBonus.Id;
                    ItemCorruption.Corrupt(bigItem, rng, true, false);
                    var named = ItemCorruption.UniqueImplicits(bigItem);
                    var radiusNow = Jewels.RadiusOf(Jewels.Gem.Of(bigItem));
                    // The radius must grow by the rolled percentage: a radius of 800 with a roll
                    // of 10 must become 880, within 0.01. The roll must lie between 5 and
                    // `GbClear`.
                    Verify(named.Count == 1 && named[0].Value >= 5f && named[0].Value <= GbClear
                        && Mathf.Abs(radiusNow - radiusWas * (1f + named[0].Value / 100f)) < 0.01f && izs(bigItem).Contains("increased jewel effect radius"),
                        string.Format("{0}: radius {1:0.#} -> {2:0.#}; {3}", broad.Id, radiusWas, radiusNow, izs(bigItem)));
                    var twinItem = Give(p, plain.Id);
                    ItemCorruption.Forced = ItemCorruption.Outcome.Twin;
                    // A forced twin must report `Twin` and leave two unique implicits that differ
                    // in `Id` or in `Ref`.
                    var twinOutcome = ItemCorruption.Corrupt(twinItem, rng, true, false);
                    var twinU = ItemCorruption.UniqueImplicits(twinItem);
                    Verify(twinOutcome == ItemCorruption.Outcome.Twin && twinU.Count == 2
                        && (twinU[0].Id != twinU[1].Id || twinU[0].Ref != twinU[1].Ref), "twin on " + plain.Id + ": " + izs(twinItem));
                }
            }
            finally
            {
                // If a case stopped while its jewel was socketed, the jewel is removed here before
                // the allocation snapshot is restored.
                if (near != null && Jewels.GemIn(p, near.Id) != null)
                {
                    var gem = Jewels.TakeOut(p, near.Id);
                    if (gem != null) p.GetInventory().RemoveItem(gem);
                }
                pr.Allocated.Clear();
                foreach (var id in saved) pr.Allocated.Add(id);
                pr.AfterChange();
                Clear(p);
            }
            Line("  jewelimp1205: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
