/*
 * Runs in-game checks of the mirror jewels and the mirror encounter against the live game: the
 * crafting station's inventory handling, tooltip screenshots, a full three-wave mirror fight, and
 * the shared socket limit. Each step is an IEnumerator stepped as a coroutine, yielding between
 * actions so the game can update. Each wraps its changes in try/finally so that items, patches,
 * language, tree allocation and spawned objects are put back even when a step throws or stops
 * early. Steps record results through verify, Ac or Check, and the fight and jewel steps reset
 * acBad and pair ErrStart with ErrStop around their report lines. Small helpers at the end find
 * nearby totem stands, count mirror creatures, and move the player through a looking-glass.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Mirror = PassiveTree.Encounters.Mirror;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// Spawns a station two metres ahead of the player, facing back at them, and drives
        /// InventoryGui through its own selection and drag entry points. After each action it
        /// checks that both Vows stay in the bag while ordinary gear still moves in and out. The
        /// items are given before the try, so the finally removes only what was actually granted.
        /// </summary>
        private static IEnumerator VerifyVowAnvil(Player p, Action<bool, string> verify)
        {
            GameObject anvil = UnityEngine.Object.Instantiate(RunicCraft.Anvil.Prefab, p.transform.position + p.transform.forward * 2f, Quaternion.LookRotation(-p.transform.forward));
            yield return W(1.3f);
            Container container = anvil.GetComponent<Container>();
            InventoryGui gui = InventoryGui.instance;
            Inventory bag = p.GetInventory();
            // Container grid cell (0,0) is the drop cell used for every drag onto the station.
            Vector2i slot = new Vector2i(0, 0);
            ItemDrop.ItemData[] vows = new ItemDrop.ItemData[] {
                Give(p, "PT_Jewel_MirrorFacet"),
                Give(p, "PT_Jewel_MirrorPerfection")
            };
            ItemDrop.ItemData sword = Give(p, "SwordIron");
            try
            {
                // Give can return null when the bag is full, and the gui calls below dereference
                // these items, so a miss is reported first.
                verify(vows.All(vow => vow != null) && sword != null, "Anvil test items fit in the bag");
                gui.Show(container, 1);
                yield return W(0.5f);
                verify(RunicCraft.Anvil.Open(container), "Runic Anvil is open for the test");
                foreach (ItemDrop.ItemData vow in vows)
                {
                    // Move on the player grid is a quick transfer; the Vow must neither become the
                    // station's target nor leave the bag.
                    gui.OnSelectedItem(gui.m_playerGrid, vow, vow.m_gridPos, InventoryGrid.Modifier.Move);
                    verify(RunicCraft.Anvil.Target(container) == null && bag.ContainsItem(vow),
                        "Quick transfer refuses " + vow.m_dropPrefab.name);
                    // The Vow is then held as the drag item and dropped on cell (0,0); a refused
                    // drop leaves it still held, which the check expects.
                    gui.SetupDragItem(vow, bag, 1);
                    gui.OnSelectedItem(gui.m_containerGrid, null, slot, InventoryGrid.Modifier.Select);
                    verify(RunicCraft.Anvil.Target(container) == null && bag.ContainsItem(vow) && gui.m_dragItem == vow,
                        "Dragging to the anvil refuses " + vow.m_dropPrefab.name);
                    // Clears the held item so the next Vow, and the sword move after the loop,
                    // start with nothing held.
                    gui.SetupDragItem(null, null, 1);
                }
                // Control case: the sword takes the same quick-transfer path and must land in the
                // station, which shows the refusals above apply to the Vows alone.
                gui.OnSelectedItem(gui.m_playerGrid, sword, sword.m_gridPos, InventoryGrid.Modifier.Move);
                ItemDrop.ItemData target = RunicCraft.Anvil.Target(container);
                verify(target?.m_dropPrefab?.name == "SwordIron", "Ordinary gear can still be put in the anvil");
                // Picks the sword up out of the station and clicks a Vow in the bag with Select,
                // the swap gesture; the sword must stay the target and the Vow must stay in the
                // bag.
                gui.SetupDragItem(target, container.GetInventory(), 1);
                gui.OnSelectedItem(gui.m_playerGrid, vows[0], vows[0].m_gridPos, InventoryGrid.Modifier.Select);
                verify(RunicCraft.Anvil.Target(container) == target && bag.ContainsItem(vows[0]),
                    "Swapping from the anvil cannot insert a Vow");
                gui.SetupDragItem(null, null, 1);
                // With the drag cleared, a Move click on the station cell must empty it, so gear
                // can always be taken back out.
                gui.OnSelectedItem(gui.m_containerGrid, target, slot, InventoryGrid.Modifier.Move);
                verify(RunicCraft.Anvil.Target(container) == null, "Anvil gear can still be taken out");
                // Bypasses the GUI and moves the Facet straight into the container inventory,
                // giving the station a Vow that the refusals above would not let in, so that
                // retrieval can be tested.
                container.GetInventory().MoveItemToThis(bag, vows[0]);
                target = RunicCraft.Anvil.Target(container);
                verify(target?.m_dropPrefab?.name == "PT_Jewel_MirrorFacet", "Legacy Vow in the anvil fixture is present");
                gui.OnSelectedItem(gui.m_containerGrid, target, slot, InventoryGrid.Modifier.Move);
                // Retrieval is checked by prefab name anywhere in the bag, not by the vows[0]
                // reference.
                verify(RunicCraft.Anvil.Target(container) == null
                    && bag.GetAllItems().Any(i => i.m_dropPrefab?.name == "PT_Jewel_MirrorFacet"),
                    "A Vow already in the anvil can be retrieved");
                Line("mirrorVowAnvil: OK, both Vows blocked on entry; legacy Vow can be retrieved");
            }
            finally
            {
                // The finally runs when the iterator completes, throws or is disposed. It drops
                // any held item before hiding the gui, then removes the granted items and destroys
                // the station through ZNetScene so its network object goes too.
                gui.SetupDragItem(null, null, 1);
                gui.Hide();
                foreach (ItemDrop.ItemData vow in vows.Where(vow => vow != null))
                {
                    bag.RemoveItem(vow);
                }
                if (sword != null)
                {
                    bag.RemoveItem(sword);
                }
                ZNetScene.instance.Destroy(anvil);
            }
        }

        /// <summary>
        /// Switches the game to Russian and gives each Vow a fixed level and fixed gift rolls. It
        /// then opens the inventory with tooltips frozen and yields one screenshot per card under
        /// its slug. Everything is undone in the finally, including the language read at the start.
        /// </summary>
        private static IEnumerator MirrorVowCardsStep(Player p)
        {
            InventoryGui gui = InventoryGui.instance;
            // Read before anything changes so the finally can restore it.
            string language = Localization.instance.GetSelectedLanguage();
            // A dedicated Harmony id, so UnpatchSelf removes only this step's tooltip patch.
            var hover = new HarmonyLib.Harmony("pov.selftest.vow-cards");
            // Filled as items are granted, so the finally removes exactly those even if a later
            // card throws; items[i] also lines up with cards[i] because both follow array order.
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>();
            try
            {
                Localization.instance.SetLanguage("Russian");
                yield return W(0.4f);
                (string getting, int level, string slug, (string cellKey, float value)[] ups)[] cards =
                    new[] {
                        ("PT_Jewel_MirrorFacet", 181, "vow", new[] {
                            ("CritChance|Inc|", 0.64f)
                        }),
                        ("PT_Jewel_MirrorPerfection", 300, "perfected-vow", new[] {
                            ("SkillBoardCapacity|Flat|", 2f),
                            ("SkillSpeedPct|Native|", 0.096f)
                        })
                    };
                foreach ((string getting, int level, string slug, (string cellKey, float value)[] ups) card in cards)
                {
                    // A full bag aborts the whole step here; the finally still runs.
                    ItemDrop.ItemData item = Give(p, card.getting)
                        ?? throw new InvalidOperationException("Could not add " + card.getting);
                    items.Add(item);
                    PassiveTree.Loot.UniqueLevel.Set(item, card.level);
                    PassiveTree.Loot.UniqueItems.Stamp(item);
                    // Each (cellKey, value) pair becomes one rolled gift under the mirror gift id;
                    // the Facet card yields one gift and the Perfection card two.
                    List<LootAffixes.Rolled> gifts = card.ups
                        .Select(gift => new LootAffixes.Rolled {
                            Id = LootAffixes.MirrorGift.Id,
                            Ref = gift.cellKey,
                            Value = gift.value
                        }).ToList();
                    // Every fixed value must lie inside the range the live pool gives for this
                    // item. A missing range or a value outside [min, max] throws, so a screenshot
                    // never shows an impossible roll. For example, the Facet's 0.64 passes only if
                    // TryRange finds a range with min ≤ 0.64 ≤ max.
                    if (gifts.Any(gift => !PassiveTree.Loot.UniqueItems.TryRange(
                        PassiveTree.Loot.UniqueItems.FindFor(item), gift,
                        out float min, out float max)
                            || gift.Value < min || gift.Value > max))
                    {
                        throw new InvalidOperationException(
                            "Card fixture lies outside the live pool: " + card.getting);
                    }
                    // Overwrites whatever pt.loot held with exactly these gifts before the item's
                    // affixes are invalidated.
                    item.m_customData["pt.loot"] = LootAffixes.Encode(gifts);
                    ItemAffixes.Invalidate(item);
                }
                // The SgFreezeTip prefix runs before every UITooltip.LateUpdate while the patch
                // stands. The sgFreeze flag is set right after patching and is cleared before
                // unpatching in the finally.
                hover.Patch(
                    AccessTools.Method(typeof(UITooltip), "LateUpdate"),
                    prefix: new HarmonyMethod(typeof(SelfTest), nameof(SgFreezeTip)));
                sgFreeze = true;
                gui.Show(null, 1);
                yield return W(1f);
                for (int i = 0; i < cards.Length; i++)
                {
                    yield return SgShow(gui.m_playerGrid, items[i]);
                    // A missing or inactive tooltip throws rather than letting GbShot run on a
                    // card that is not shown.
                    if (UITooltip.m_tooltip == null || !UITooltip.m_tooltip.activeInHierarchy)
                    {
                        throw new InvalidOperationException("Inventory card did not open: " + cards[i].getting);
                    }
                    yield return Shot(cards[i].slug, 0.4f);
                }
            }
            finally
            {
                // The flag is turned off first and the patch removed, then the tooltip and
                // inventory are closed. Only then are the items removed and the language restored.
                sgFreeze = false;
                hover.UnpatchSelf();
                UITooltip.HideTooltip();
                gui.Hide();
                foreach (ItemDrop.ItemData item in items)
                {
                    p.GetInventory().RemoveItem(item);
                }
                Localization.instance.SetLanguage(language);
            }
        }

        /// <summary>The field report, on the road: a Looking-Glass out of
        /// the wilds must open a Mirror fight of THREE waves, and the grey bar
        /// must move through all of them.</summary>
        private static IEnumerator MirrorHunt1209Step(Player p)
        {
            // Resets the error capture and the failure count that this step reports at the end.
            ErrStart();
            acBad = 0;
            yield return ToArena(p);
            Clear(p);
            bool god0 = p.InGodMode();
            p.SetGodMode(true);
            ZoneSystem zs = ZoneSystem.instance;
            ZNetScene scene = ZNetScene.instance;
            // Flattened so that the spawn offset and the spawn yaw ignore the player's pitch; side
            // is the horizontal right-hand direction, since Cross(up, forward) in Unity gives
            // right.
            Vector3 fwd = p.transform.forward;
            fwd.y = 0f;
            fwd.Normalize();
            Vector3 side = Vector3.Cross(Vector3.up, fwd);
            Mirror.MirrorEncounter rec = null;
            try
            {
                // The encounter goes 14 m behind the player and is dropped to ground height
                // whenever the zone system can give one.
                Vector3 at = p.transform.position - fwd * 14f;
                if (zs != null && zs.GetGroundHeight(at, out float gh))
                {
                    at.y = gh;
                }
                rec = Mirror.MirrorEncounter.SpawnAt(at, Quaternion.LookRotation(fwd).eulerAngles.y);
                ZNetView recView = rec != null ? rec.GetComponent<ZNetView>() : null;
                if (recView != null && recView.IsValid())
                {
                    // Sets variant 1 on the encounter's ZDO, only when the view is valid, before
                    // the wait.
                    recView.GetZDO().Set("pt.mirror.variant", 1);
                }
                yield return W(2.2f);
                // The glass is found by distance from the spawn point, not taken from rec. The Ac
                // that follows requires an ordinary encounter: not Great, not of a totem, and not
                // boss-only.
                Mirror.MirrorGlass glass = Mirror.MirrorGlass.Nearest(at);
                Mirror.MirrorPassage pass = glass != null ? glass.GetComponent<Mirror.MirrorPassage>() : null;
                Ac(rec != null && pass != null && !rec.Great && !rec.OfTotem && !rec.BossOnly, "a plain Looking-Glass of the world stands behind");
                // Without a passage nothing further can run; the report lines are printed before
                // yield break, which still executes the finally cleanup.
                if (pass == null)
                {
                    Line("  mirrorhunt1209: " + acBad + " FAIL(s); errors: " + ErrStop());
                    Line(acBad == 0 ? "PASS mirrorhunt1209" : "FAIL mirrorhunt1209");
                    yield break;
                }
                // Puts the player 2 m beyond the spawn point along the same line, 16 m behind the
                // starting spot, and syncs transforms so the crossing sees the new position at
                // once.
                p.transform.position = at - fwd * 2f;
                Physics.SyncTransforms();
                yield return W(0.5f);
                pass.Cross(p);
                yield return Until(() => Mirror.MirrorRoom.Active != null, 8f);
                Ac(Mirror.MirrorRoom.Active != null, "stepped through to the far side");
                if (Mirror.MirrorRoom.Active == null)
                {
                    Line("  mirrorhunt1209: " + acBad + " FAIL(s); errors: " + ErrStop());
                    Line(acBad == 0 ? "PASS mirrorhunt1209" : "FAIL mirrorhunt1209");
                    yield break;
                }
                Vector3 centre = Mirror.MirrorRoom.Active.Centre;
                // Rebuilt on every call, so each check sees the current living, non-player mirror
                // creatures within the room radius plus 8 m of the centre on the ground plane.
                Func<Character[]> far = () => Character.GetAllCharacters()
                    .Where(c => c != null && !c.IsDead() && !(c is Player)
                        && Mirror.MirrorRules.OfMirror(c)
                        && Utils.DistanceXZ(c.transform.position, centre) < Mirror.MirrorRoom.Radius + 8f)
                    .ToArray();
                yield return Until(() => far().Length >= 3, 15f);
                Ac(far().Length >= 3, $"the first wave comes ({far().Length})");
                yield return Until(() => Mirror.MirrorBar.Showing, 3f);
                Ac(Mirror.MirrorBar.Showing, "the grey bar is on the screen");
                Ac(Mirror.MirrorBar.Title.Contains("1 of 3") && Mirror.MirrorBar.Part < 0.05f,
                    $"at the start of wave 1 of 3, empty («{Mirror.MirrorBar.Title}», {Mirror.MirrorBar.Part:0.000})");
                float part0 = Mirror.MirrorBar.Part;
                // Killing one creature must lift the bar by more than LumClipMax yet keep it under
                // 1/3, the first of three segments. Starting from 0.000, a reading of 0.1 passes
                // and 0.4 fails.
                Slay(far().First(), p);
                yield return Until(() => Mirror.MirrorBar.Part > part0 + LumClipMax, 4f);
                Ac(Mirror.MirrorBar.Part > part0 + LumClipMax
                    && Mirror.MirrorBar.Part < 1f / 3f,
                    $"one of the wave falls: the bar fills inside its segment ({part0:0.000} -> {Mirror.MirrorBar.Part:0.000}, «{Mirror.MirrorBar.Title}»)");

                // Only a creature driven by MonsterAI has the target and hunt fields that are set
                // and read below.
                Character c1 = far().FirstOrDefault(c => c.GetBaseAI() is MonsterAI);
                Ac(c1 != null, "a far-side creature to test with: " + (c1 != null ? c1.name : AgNone));
                if (c1 != null)
                {
                    var ai = (MonsterAI)c1.GetBaseAI();
                    // Pinned, or it rides toward the player and arrives before the
                    // test can read what it was doing.
                    c1.m_speed = c1.m_runSpeed = c1.m_walkSpeed = c1.m_swimSpeed = 0f;
                    // Sends the creature 17 m to the player's side, clamped to 4 m inside the room
                    // edge. With a radius of 30 and the point 35 m from the centre, it lands 26 m
                    // out on the same bearing.
                    Vector3 away = p.transform.position + side * 17f;
                    Vector3 d = away - centre;
                    d.y = 0f;
                    if (d.magnitude > Mirror.MirrorRoom.Radius - 4f)
                    {
                        away = centre + d.normalized * (Mirror.MirrorRoom.Radius - 4f);
                    }
                    if (zs != null && zs.GetGroundHeight(away, out float ah))
                    {
                        away.y = ah;
                    }
                    c1.transform.position = away;
                    Physics.SyncTransforms();
                    // Clears its target, stops its hunt and sets despawn-in-day, the exact state
                    // the next check expects to be overturned a second later.
                    ai.m_targetCreature = null;
                    ai.SetHuntPlayer(false);
                    ai.m_despawnInDay = true;
                    float d0 = Vector3.Distance(c1.transform.position, p.transform.position);

                    // It must turn round, see the player, and come back to him.
                    int brought0 = Mirror.MirrorHunt.Brought;
                    yield return W(1f);
                    Ac(ai.m_targetCreature == p && ai.m_huntPlayer
                        && !ai.m_despawnInDay,
                        $"turned onto the player inside (target {(ai.m_targetCreature != null ? ai.m_targetCreature.name : AgNone)}, hunts {ai.m_huntPlayer}, despawn in day {ai.m_despawnInDay})");
                    Vector3 stand = p.transform.position;
                    // Waits up to 20 s in 0.25 s steps (80 checks) and stops as soon as Brought
                    // rises. Whenever the player is pushed more than ArenaBumpsMax away, he is put
                    // back on his spot, so the final distance is measured from a fixed place.
                    for (float tt = 0f; tt < 20f && Mirror.MirrorHunt.Brought <= brought0; tt += 0.25f)
                    {
                        if (Utils.DistanceXZ(p.transform.position, stand) > ArenaBumpsMax)
                        {
                            Move(p, stand);
                            Physics.SyncTransforms();
                        }
                        yield return W(0.25f);
                    }
                    // With its speeds at zero, the creature can be near the player only by being
                    // moved there. A dAfter of -1 marks a destroyed creature, which fails the
                    // check.
                    float dAfter = c1 != null ? Vector3.Distance(c1.transform.position, p.transform.position) : -1f;
                    Ac(Mirror.MirrorHunt.Brought > brought0 && dAfter >= 0f
                        && dAfter < Tunables.Of("mirror.hunt.near") + 3f,
                        $"stuck {d0:0} m off, it steps out of the fog near the player ({dAfter:0.0} m)");
                }

                // Clears every wave until a reward is paid or 90 s pass. While the bar is not
                // Done, back records any drop of more than 0.001 below the highest part seen, last
                // keeps that highest part, and third notes that the title reached 3 of 3.
                int paid0 = Mirror.MirrorFight.Rewards;
                float last = Mirror.MirrorBar.Part;
                bool back = false;
                bool third = false;
                float until = Time.time + 90f;
                while (Time.time < until && Mirror.MirrorFight.Rewards == paid0)
                {
                    foreach (Character c in far())
                    {
                        Slay(c, p);
                    }
                    yield return W(0.5f);
                    if (!Mirror.MirrorBar.Done)
                    {
                        if (Mirror.MirrorBar.Part < last - 0.001f) back = true;
                        last = Mathf.Max(last, Mirror.MirrorBar.Part);
                        if (Mirror.MirrorBar.Title.Contains("3 of 3")) third = true;
                    }
                }
                // Exactly one reward: zero means the fight never ended, and two means it paid
                // twice.
                Ac(Mirror.MirrorFight.Rewards == paid0 + 1, "the mirror is beaten and pays once");
                Ac(third && !back, $"the bar went through wave 3 of 3 and never back (third {third}, back {back}, highest {last:0.000})");
                // Done may appear after the reward, so it gets up to 2 s and must then read full.
                yield return Until(() => Mirror.MirrorBar.Done, 2f);
                Ac(Mirror.MirrorBar.Done && Mirror.MirrorBar.Part >= 1f, "the won bar: «" + Mirror.MirrorBar.Title + "»");
            }
            finally
            {
                // Leaves the room first. Then it claims ownership of the encounter's network view
                // before destroying it, because ZNetScene removes the network record only for an
                // object this client owns.
                if (Mirror.MirrorRoom.Active != null)
                {
                    Mirror.MirrorRoom.Leave();
                }
                if (rec != null)
                {
                    ZNetView v = rec.GetComponent<ZNetView>();
                    if (v != null && v.IsValid())
                    {
                        v.ClaimOwnership();
                        scene.Destroy(rec.gameObject);
                    }
                }
                p.SetGodMode(god0);
            }
            yield return W(1f);
            Line("  mirrorhunt1209: " + acBad + " FAIL(s); errors: " + ErrStop());
            Line(acBad == 0 ? "PASS mirrorhunt1209" : "FAIL mirrorhunt1209");
        }

        /// <summary>Both Vows are registered jewels of one family with a shared
        /// limit of two: two go in, a third is refused, and a save with four keeps
        /// all four in their sockets with only two in effect.</summary>
        private static IEnumerator MirrorJewel2Step(Player p)
        {
            // Resets the error capture and the problem count that this step prints at the end.
            ErrStart();
            acBad = 0;
            Clear(p);
            Rows();
            // Allocated is copied before anything changes and written back in the finally, so the
            // tree returns to the player's own allocation.
            Progress pr = Progress.Current;
            var alloc0 = new HashSet<string>(pr.Allocated);
            // If either Vow cannot be given, the step reports and stops before the try, leaving
            // nothing to clean up.
            ItemDrop.ItemData facet = GiveRaw(p, "PT_Jewel_MirrorFacet");
            ItemDrop.ItemData perfect = GiveRaw(p, "PT_Jewel_MirrorPerfection");
            Check((facet != null && perfect != null), "both Vows are registered jewels");
            if (facet == null || perfect == null)
            {
                Line("  mirrorjewel2: " + acBad + " problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            // Removes pt.unid and writes fixed gifts: each Vow gives Limit +1, and only the
            // Perfection also gives GemLevel +1. The stat checks below count on exactly these
            // values.
            facet.m_customData.Remove("pt.unid");
            perfect.m_customData.Remove("pt.unid");
            facet.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> {
                new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "Limit|Flat|", Value = 1f }
            });
            perfect.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> {
                new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "Limit|Flat|", Value = 1f },
                new LootAffixes.Rolled { Id = LootAffixes.MirrorGift.Id, Ref = "GemLevel|Flat|", Value = 1f }
            });
            Jewels.Kind fk = Jewels.Find("PT_Jewel_MirrorFacet");
            Jewels.Kind pk = Jewels.Find("PT_Jewel_MirrorPerfection");
            // Both kinds must report a limit of two, both per gem and per family; the message also
            // prints the tooltip line built from the family-limit key.
            Check((Jewels.LimitFor(Jewels.Gem.Of(facet)) == 2 && Jewels.LimitFor(Jewels.Gem.Of(perfect)) == 2
                && fk.FamilyLimit == 2 && pk.FamilyLimit == 2),
                "limit 2 for both kinds, shared by the family (tooltip: " + string.Format(L.Id("ui.item.family-limit", "Family limit: {0}"), Jewels.LimitFor(Jewels.Gem.Of(facet))) + ")");
            // Takes the first four non-keystone, non-removed nodes by ordinal id, so the same
            // sockets are chosen on every run regardless of culture.
            var sockets = Tree.Nodes.Values.Where(n => string.IsNullOrEmpty(n.Keystone)
                && n.State != TreeState.Removed).OrderBy(n => n.Id, StringComparer.Ordinal).Take(4).ToList();
            Check((sockets.Count == 4), "four free sockets for the test: " + sockets.Count);
            if (sockets.Count < 4)
            {
                Line("  mirrorjewel2: " + acBad + " problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            try
            {
                // The Perfection goes in first and the Facet second, each after a Fits check for
                // the Facet kind; AfterChange follows every placement.
                Check((Fits(fk, 0)), "first Vow fits");
                Put(0, AsGem(perfect));
                pr.AfterChange();
                // The second Vow is the OTHER kind: the family is what the limit counts.
                Check((Fits(fk, 1)), "second Vow (the other kind) fits");
                Put(1, AsGem(facet));
                pr.AfterChange();
                // With two of the family placed, slot 2 must refuse both kinds. Slot 0 must still
                // accept, since a swap replaces a Vow rather than adding one.
                Check((!Fits(fk, 2) && !Fits(pk, 2)),
                    "a third Vow of either kind is refused (CountIn " + Jewels.CountIn(fk, sockets[2].Id, "") + ")");
                Check((Fits(fk, 0)), "swapping into a socket that already holds a Vow still fits");
                Check((L.Id("ui.jewel.limit", "") != ""), "refusal message has its key: " + string.Format(L.Id("ui.jewel.limit", "Limit {0}: no more {1} can be set into the tree"), 2, "Vow"));
                StatSet s2 = new StatSet();
                GemEffects.AddStats(s2, pr);
                // Two Vows each add Limit 1, so the stats must show Limit 2 with both counted in
                // effect.
                Check((InEffect() == 2 && s2.Get(Stat.Limit) == 2f),
                    "two socketed: both in effect (Limit " + s2.Get(Stat.Limit) + ")");
                // Slots 2 and 3 are filled with no Fits check, as an old save could have left
                // them; the same Facet object goes into both.
                Put(2, AsGem(facet));
                Put(3, AsGem(facet));
                pr.AfterChange();
                StatSet s4 = new StatSet();
                GemEffects.AddStats(s4, pr);
                List<Jewels.Gem> kept = sockets.Select(n => Jewels.At(p, n.Id)).ToList();
                Check((kept.All(g => (g != null && Jewels.IsMirrorVow(g.Kind.Id)))),
                    "a save with four Vows keeps all four in their sockets");
                // Four Vows would sum to Limit 4, but the check wants 2. GemLevel 1 shows that the
                // Perfection in slot 0 is one of the two that count.
                Check((InEffect() == 2 && s4.Get(Stat.Limit) == 2f && s4.Get(Stat.GemLevel) == 1f),
                    "four socketed from an old save: only two in effect (Limit " + s4.Get(Stat.Limit) + ", gem level " + s4.Get(Stat.GemLevel) + ")");
            }
            finally
            {
                // Takes each socket's jewel out and deletes the returned item from the inventory.
                // Then it restores the saved allocation and recalculates once.
                foreach (Node n in sockets)
                {
                    ItemDrop.ItemData item = Jewels.TakeOut(p, n.Id);
                    if (item != null)
                    {
                        p.GetInventory().RemoveItem(item);
                    }
                }
                pr.Allocated.Clear();
                foreach (string id in alloc0)
                {
                    pr.Allocated.Add(id);
                }
                pr.AfterChange();
            }
            Line("  mirrorjewel2: " + acBad + " problem(s)");
            Line("  errors: " + ErrStop());
            yield break;
        }

        /// <summary>
        /// Returns every registered totem stand within r of at on the ground plane, ignoring
        /// height. Destroyed entries are skipped, and a stand exactly r away is left out.
        /// </summary>
        private static List<Mirror.MirrorTotemStand> StandsNear(Vector3 at, float r)
        {
            var list = new List<Mirror.MirrorTotemStand>();
            foreach (Mirror.MirrorTotemStand s in Mirror.MirrorTotemStand.All)
            {
                if (s != null && Utils.DistanceXZ(s.transform.position, at) < r)
                {
                    list.Add(s);
                }
            }
            return list;
        }


        /// <summary>Counts the living creatures of the mirror, and of them the
        /// bosses and the distinct groups.</summary>
        private static int MirrorMobs(out int bosses, out int bands)
        {
            int t = 0;
            bosses = 0;
            var groups = new HashSet<string>();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null || c.IsDead() || !Mirror.MirrorRules.OfMirror(c))
                {
                    continue;
                }
                t++;
                // A creature counts as a boss by either the game's own flag or its prefab name in
                // MirrorTotem's boss check, and it is counted only once.
                if (c.IsBoss() || Mirror.MirrorTotem.IsBoss(Utils.GetPrefabName(c.gameObject)))
                {
                    bosses++;
                }
                // Ungrouped creatures share one empty key: two in group "a" plus three with no
                // group give bands = 2.
                groups.Add(c.m_group ?? "");
            }
            bands = groups.Count;
            return t;
        }

        /// <summary>
        /// Crosses back through the glass of the active room. With no active room it returns at
        /// once, and with no passage it only waits.
        /// </summary>
        private static IEnumerator OutOfMirror(Player p)
        {
            if (Mirror.MirrorRoom.Active == null)
            {
                yield break;
            }
            Mirror.MirrorGlass glass = Mirror.MirrorRoom.Active.Glass;
            Mirror.MirrorPassage pass = glass != null ? glass.GetComponent<Mirror.MirrorPassage>() : null;
            if (pass != null)
            {
                pass.Cross(p);
            }
            yield return W(2f);
        }

        /// <summary>
        /// After a 7 s wait, finds the glass nearest the player, stands him ArenaFlat out along the
        /// glass normal and crosses. A missing passage ends the coroutine without moving the
        /// player.
        /// </summary>
        private static IEnumerator IntoMirror(Player p)
        {
            yield return W(7f);
            Mirror.MirrorGlass glass = Mirror.MirrorGlass.Nearest(p.transform.position);
            Mirror.MirrorPassage pass = glass != null ? glass.GetComponent<Mirror.MirrorPassage>() : null;
            if (pass == null)
            {
                yield break;
            }
            p.transform.position = glass.transform.position + glass.Normal * ArenaFlat;
            Physics.SyncTransforms();
            yield return W(ArenaBumpsMax);
            pass.Cross(p);
            yield return W(1.5f);
        }
    }

}
