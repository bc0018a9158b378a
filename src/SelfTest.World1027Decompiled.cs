/*
 * Runs a staged in-game check of several world features as an enumerator: MoveNext resumes at the
 * step saved in ajag, and each stage that must let game time pass stores a wait object as Current
 * and returns true. The stages cover quick-stacking runes into a rune chest, cultivator place mode
 * and mass-plant resizing, felling trees without leaving stumps, gate links surviving a pack and
 * unpack through a crate, and boss dream cinematics. Each section sends its results with messages
 * to Check and logs info through Line. A failed setup jumps to the next section instead of
 * stopping the run. Fields carry the player, objects and ledger values across calls, and the last
 * step runs Cleanup and prints the problem count held in ajai.bad.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private sealed partial class cnj : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Steps run inside a loop. A step ending in Pause yields to the caller, while a step
            /// that assigns step and breaks goes straight to another case in the same call without
            /// yielding. Every section start is reached that second way, so a section can begin
            /// within the call that finished the previous one.
            /// </summary>
            bool IEnumerator.MoveNext()
            {
                // Section entry points are numbered from 100 so they cannot clash with the resume
                // states 1 to 17 passed to Pause. No Pause stores them, so they are never resumed
                // at.
                const int Cultivator = 100;
                const int NextTree = 101;
                const int Stump = 102;
                const int Gates = 103;
                const int Bosses = 104;

                // Stores the wait object as ajah, which both Current getters return, and the step
                // to resume at in ajag, then returns true so the caller keeps stepping. For
                // example, case 0 ends with Pause(W(0.8f), 1), so the next call starts at case 1.
                bool Pause(object wait, int state)
                {
                    ajah = wait;
                    ajag = state;
                    return true;
                }

                try
                {
                    // The saved state is read once. Later jumps change only this local, so ajag
                    // keeps its running value until a Pause stores the next one.
                    int step = ajag;
                    while (true)
                    {
                        switch (step)
                        {
                            case 0:
                                // ajag becomes -1 and then -3 while a step runs. Neither has a
                                // case, so a call that arrives before Pause stores a real step
                                // ends at default and returns false.
                                ajag = -1;
                                ajai.p = p;
                                ErrStart();
                                ajai.bad = 0;
                                // Cleanup destroys whatever this list still holds when the run
                                // ends.
                                ajai.made = new List<GameObject>();
                                ajal = Fw(ajai.p);
                                ajam = ajai.p.GetInventory();
                                ajag = -3;
                                // Each section first calls Clear and then Rows with only the
                                // modifiers its feature needs. Cleanup later passes an empty array
                                // to Rows.
                                Clear(ajai.p);
                                Rows(new Mod[] { new Mod(Stat.TidyPack, 1f, false) });
                                // Closing the inventory panel first lets case 2 tell whether the
                                // quick-stack left this chest open.
                                if (InventoryGui.instance != null)
                                {
                                    InventoryGui.instance.Hide();
                                }
                                // The chest is placed two units along ajal from the player. ajal
                                // is also used as the hit direction when trees are felled.
                                ajan = Spawn("PT_RuneVault", ajai.p.transform.position + ajal * 2f, ref ajai);
                                return Pause(W(0.8f), 1);

                            case 1:
                                ajag = -3;
                                ajao = ajan != null ? ajan.GetComponent<Container>() : null;
                                // Without a Container the rune test cannot run, so it records a
                                // failure and jumps to the cultivator section in this same call.
                                if (ajao == null)
                                {
                                    Check(false, "t1887 runic chest spawned", ref ajai);
                                    step = Cultivator;
                                    break;
                                }
                                ajaj = new RuneScope();
                                ajaj.rune = "PT_RuneOfSpark";
                                // Seven runes go at grid (2,2) and two at (0,0). Case 3 expects
                                // all seven from (2,2) to reach the chest and the two in row 0 to
                                // stay.
                                ItemDrop.ItemData bagRunes = Template(ajaj.rune);
                                bagRunes.m_stack = 7;
                                bagRunes.m_gridPos = new Vector2i(2, 2);
                                ajam.m_inventory.Add(bagRunes);
                                ItemDrop.ItemData hotbarRunes = Template(ajaj.rune);
                                hotbarRunes.m_stack = 2;
                                hotbarRunes.m_gridPos = new Vector2i(0, 0);
                                ajam.m_inventory.Add(hotbarRunes);
                                // Five stones at (3,2) are kept in ajar. Case 3 expects all five
                                // to remain, since stone is outside the chest's filter.
                                ajar = Template("Stone");
                                ajar.m_stack = 5;
                                ajar.m_gridPos = new Vector2i(3, 2);
                                ajam.m_inventory.Add(ajar);
                                // Raises the inventory change after the three direct Adds to
                                // m_inventory, so the new stacks are registered before the
                                // quick-stack runs.
                                ajam.Changed(false, false);
                                return Pause(W(0.3f), 2);

                            case 2:
                                ajag = -3;
                                // The chest's ledger count before stacking is kept as a
                                // BigInteger. Case 3 requires a gain of exactly 7, e.g. 3 before
                                // and 10 after.
                                ajas = RuneChest.Count(ajao, ajaj.rune);
                                // ajat records whether the inventory panel shows this chest. Case
                                // 3 fails if it does.
                                ajat = InventoryGui.IsVisible() && InventoryGui.instance.m_currentContainer == ajao;
                                // Run is looked up by name and invoked through reflection. If no
                                // method of that name matches, this throws, and the catch disposes
                                // the enumerator before rethrowing.
                                AccessTools.Method(typeof(QuickStack), "Run").Invoke(null, new object[] { ajai.p });
                                return Pause(W(1.5f), 3);

                            case 3:
                                ajag = -3;
                                BigInteger ledger = RuneChest.Count(ajao, ajaj.rune);
                                // Sums the stack sizes of the inventory items that ajaj's two
                                // filters select. Case 3 expects 0 left at the bag position and 2
                                // left at the hotbar position.
                                int bagLeft = ajam.GetAllItems()
                                    .Where(new Func<ItemDrop.ItemData, bool>(ajaj.IsBagRune))
                                    .Sum(new Func<ItemDrop.ItemData, int>(Lambdas.Instance.StackOfBagRune));
                                int hotbarLeft = ajam.GetAllItems()
                                    .Where(new Func<ItemDrop.ItemData, bool>(ajaj.IsHotbarRune))
                                    .Sum(new Func<ItemDrop.ItemData, int>(Lambdas.Instance.StackOfHotbarRune));
                                // A single Check joins three conditions: the chest was not left
                                // open, the ledger rose by exactly 7, and no bag runes remain. The
                                // message shows each value so a failure shows which part broke.
                                Check(!ajat && ledger - ajas == 7L && bagLeft == 0,
                                    string.Format("t1887 closed chest (open {0}): ledger {1} -> {2} (expected +7), bag runes left {3} (expected 0)", ajat, ajas, ledger, bagLeft),
                                    ref ajai);
                                Check(hotbarLeft == 2, string.Format("t1887 hotbar runes stay: {0} (expected 2)", hotbarLeft), ref ajai);
                                // The runes are expected to go into the ledger and not the
                                // container's slots, so the chest inventory must stay empty.
                                Check(ajao.GetInventory().NrOfItems() == 0, string.Format("t1887 working slot stays empty: {0} item(s)", ajao.GetInventory().NrOfItems()), ref ajai);
                                Check(ajam.CountItems(ajar.m_shared.m_name, -1, true) == 5, string.Format("t1887 stone (not in the chest's filter) stays in the bag: {0}", ajam.CountItems(ajar.m_shared.m_name, -1, true)), ref ajai);
                                // The ledger must be stored under the "pt.runevault.v1" key on the
                                // chest's ZDO. A missing key reads as an empty string, which fails
                                // the Contains check.
                                Check(ajao.m_nview.GetZDO().GetString("pt.runevault.v1", "").Contains(ajaj.rune), "t1887 ledger written to the chest ZDO", ref ajai);
                                string chestName;
                                // The name is only logged, not checked. The localized name is
                                // fetched only for Russian; otherwise the language is logged, and
                                // the null-conditional turns a missing Localization into
                                // "(language )".
                                if (Localization.instance != null && Localization.instance.GetSelectedLanguage() == "Russian")
                                {
                                    chestName = L.Id("piece.runevault.name", "Runic Chest");
                                }
                                else
                                {
                                    chestName = "(language " + Localization.instance?.GetSelectedLanguage() + ")";
                                }
                                Line("  info t1887 chest name: " + chestName);
                                // Clears the rune-section fields before moving on. ajar is reused
                                // later to hold the crate item.
                                ajaj = null;
                                ajar = null;
                                ajas = default(BigInteger);
                                step = Cultivator;
                                break;

                            case Cultivator:
                                Clear(ajai.p);
                                Rows(new Mod[] { new Mod(Stat.MassPlant, 1f, false) });
                                ItemDrop.ItemData cultivator = Give(ajai.p, "Cultivator");
                                // The wait object comes from Wield, and the next step resumes at
                                // case 4.
                                return Pause(Wield(ajai.p, cultivator, 4f), 4);

                            case 4:
                                ajag = -3;
                                return Pause(W(0.4f), 5);

                            case 5:
                                ajag = -3;
                                // With the cultivator in hand, place mode must be on and the arrow
                                // key must not be live. The check below mirrors this after
                                // unequipping.
                                bool placing = ajai.p.InPlaceMode();
                                Check(placing && !Gear.Module.ArrowKeyLive(ajai.p),
                                    string.Format("t1872 cultivator in hand: place mode {0}, arrow key live {1} (expected False)", placing, Gear.Module.ArrowKeyLive(ajai.p)),
                                    ref ajai);
                                KeyboardShortcut? arrowKey = Gear.Module.ArrowKey?.Value;
                                Line("  info t1872 arrow key " + arrowKey
                                    + ", gear module on " + Gear.Module.On
                                    + ", arrow cells " + Gear.State.ArrowCount(ajai.p));
                                // Stores the current rows and columns so that the effect of
                                // Resize(true) can be compared with them.
                                int rows = Plugin.MassPlantLength.Value;
                                int columns = Plugin.MassPlantWidth.Value;
                                MassPlant.Resize(true);
                                // Resize(true) is expected to add one row, wrapping from 15 back
                                // to 1, and to leave the columns unchanged. So 3 rows become 4,
                                // and 15 rows become 1.
                                bool resized = Plugin.MassPlantLength.Value == (rows < 15 ? rows + 1 : 1)
                                    && Plugin.MassPlantWidth.Value == columns;
                                Check(resized,
                                    string.Format("t1872 rows resize: {0} -> {1}, columns kept {2} -> {3}", rows, Plugin.MassPlantLength.Value, columns, Plugin.MassPlantWidth.Value),
                                    ref ajai);
                                // Only the rows are restored, since the columns are expected to
                                // stay as they were.
                                Plugin.MassPlantLength.Value = rows;
                                // Unequipping leaves place mode. Case 6 then expects the arrow key
                                // to be live.
                                ajai.p.UnequipAllItems();
                                return Pause(W(0.4f), 6);

                            case 6:
                                ajag = -3;
                                Check(!ajai.p.InPlaceMode() && Gear.Module.ArrowKeyLive(ajai.p),
                                    string.Format("t1872 out of build mode the arrow key works: live {0}", Gear.Module.ArrowKeyLive(ajai.p)),
                                    ref ajai);
                                Clear(ajai.p);
                                Rows(new Mod[] { new Mod(Stat.CleanFelling, 1f, false) });
                                return Pause(W(0.3f), 7);

                            case 7:
                                ajag = -3;
                                // Two tree prefabs are felled in turn, with ajav as the index into
                                // ajau.
                                ajau = new string[] { "Beech1", "Pinetree_01" };
                                ajav = 0;
                                step = NextTree;
                                break;

                            case NextTree:
                                // Once both trees are handled, the index has passed the end and
                                // control jumps to the stump test.
                                if (ajav >= ajau.Length)
                                {
                                    ajau = null;
                                    step = Stump;
                                    break;
                                }
                                ajaw = ajau[ajav];
                                ajak = new FellScope();
                                GameObject treePrefab = ZNetScene.instance.GetPrefab(ajaw);
                                TreeBase tree = treePrefab != null ? treePrefab.GetComponent<TreeBase>() : null;
                                // A missing prefab is only logged through Line, not sent to Check,
                                // and the loop moves on to the next tree in the same call.
                                if (tree == null)
                                {
                                    Line("  ! tree unavailable: " + ajaw);
                                    ajav++;
                                    break;
                                }
                                // Each tree stands 8 units along ajal. Beech1 is shifted 3 units
                                // to the left and any other tree 3 units to the right, so the two
                                // spots do not overlap.
                                ajak.at = ajai.p.transform.position + ajal * 8f + ajai.p.transform.right * (ajaw == "Beech1" ? -3f : 3f);
                                // The tree is snapped to the ground when a height is found.
                                // Otherwise it keeps the player's height plus any vertical part of
                                // the offset.
                                if (ZoneSystem.instance.GetGroundHeight(ajak.at, out float treeGround))
                                {
                                    ajak.at.y = treeGround;
                                }
                                ajax = UnityEngine.Object.Instantiate(treePrefab, ajak.at, UnityEngine.Quaternion.identity);
                                return Pause(W(0.5f), 8);

                            case 8:
                                ajag = -3;
                                // Chop damage of 1e6 at tool tier 100 should fell the tree with
                                // one hit. The player is set as the attacker.
                                HitData hit = new HitData();
                                hit.m_point = ajak.at;
                                hit.m_dir = ajal;
                                hit.m_toolTier = 100;
                                hit.m_damage.m_chop = 1e6f;
                                hit.SetAttacker(ajai.p);
                                ajax.GetComponent<TreeBase>().Damage(hit);
                                return Pause(W(3f), 9);

                            case 9:
                                ajag = -3;
                                // Collects every Destructible that ajak.IsNearStump accepts,
                                // searching all loaded objects.
                                Destructible[] stumps = UnityEngine.Object.FindObjectsByType<Destructible>(FindObjectsSortMode.None)
                                    .Where(new Func<Destructible, bool>(ajak.IsNearStump))
                                    .ToArray();
                                // A destroyed Unity object compares equal to null, so a null ajax
                                // means the tree was removed. No stumps may be left.
                                Check(ajax == null && stumps.Length == 0,
                                    string.Format("t1899 felled {0}: tree gone {1}, stumps left {2} (expected 0)", ajaw, ajax == null, stumps.Length),
                                    ref ajai);
                                // Any tree that survived is destroyed, along with any stumps found
                                // and any logs within 14 units on the ground plane. This keeps the
                                // second tree's results separate from the first.
                                if (ajax != null)
                                {
                                    ZNetScene.instance.Destroy(ajax);
                                }
                                foreach (Destructible stump in stumps)
                                {
                                    ZNetScene.instance.Destroy(stump.gameObject);
                                }
                                foreach (TreeLog log in UnityEngine.Object.FindObjectsByType<TreeLog>(FindObjectsSortMode.None))
                                {
                                    if (log != null && Utils.DistanceXZ(log.transform.position, ajak.at) < 14f)
                                    {
                                        ZNetScene.instance.Destroy(log.gameObject);
                                    }
                                }
                                ajak = null;
                                ajax = null;
                                ajaw = null;
                                ajav++;
                                step = NextTree;
                                break;

                            case Stump:
                                // The stump prefab comes from Beech1's stub. If any link in the
                                // chain is missing, the result is null, and the test is logged as
                                // skipped before moving to the gates.
                                GameObject stumpPrefab = ZNetScene.instance.GetPrefab("Beech1")?.GetComponent<TreeBase>()?.m_stubPrefab;
                                if (stumpPrefab == null)
                                {
                                    Line("  ! no Beech1 stump prefab");
                                    step = Gates;
                                    break;
                                }
                                UnityEngine.Vector3 spot = ajai.p.transform.position + ajal * 6f;
                                if (ZoneSystem.instance.GetGroundHeight(spot, out float spotGround))
                                {
                                    spot.y = spotGround;
                                }
                                ((List<(UnityEngine.Vector3, float)>)AccessTools.Field(typeof(CraftWoodcutter), "felling").GetValue(null))
                                    .Add((spot, Time.time + 8f));
                                ajax = UnityEngine.Object.Instantiate(stumpPrefab, spot, UnityEngine.Quaternion.identity);
                                Destructible fresh = ajax.GetComponent<Destructible>();
                                // The first-frame flag and the size of the stumps queue are only
                                // logged. If the field does not hold an ICollection, the as cast
                                // gives null and the count prints empty.
                                bool firstFrame = AccessTools.FieldRefAccess<Destructible, bool>("m_firstFrame").Invoke(fresh);
                                ICollection queued = AccessTools.Field(typeof(CraftWoodcutter), "stumps").GetValue(null) as ICollection;
                                Line(string.Format("  info t1899 fresh stump: first frame {0}, queued {1}", firstFrame, queued?.Count));
                                return Pause(W(2f), 10);

                            case 10:
                                ajag = -3;
                                // After 2 seconds the stump must be gone, and any survivor is
                                // destroyed so it cannot affect later sections.
                                Check(ajax == null,
                                    string.Format("t1899 stump made in its first frame is split once it can take the hit: gone {0}", ajax == null),
                                    ref ajai);
                                if (ajax != null)
                                {
                                    ZNetScene.instance.Destroy(ajax);
                                }
                                ajax = null;
                                step = Gates;
                                break;

                            case Gates:
                                Clear(ajai.p);
                                Rows(new Mod[]
                                {
                                    new Mod(Stat.GoldlightGate, 1f, false),
                                    new Mod(Stat.PortalRemoveAnywhere, 1f, false)
                                });
                                // The two gates stand 10 units ahead, 5 units to the left and 5 to
                                // the right. ajaq is the one later packed into a crate.
                                ajap = Spawn("PT_GoldlightGate", ajai.p.transform.position + ajal * 10f + ajai.p.transform.right * -5f, ref ajai);
                                ajaq = Spawn("PT_GoldlightGate", ajai.p.transform.position + ajal * 10f + ajai.p.transform.right * 5f, ref ajai);
                                return Pause(W(1f), 11);

                            case 11:
                                ajag = -3;
                                // If either gate is missing, the whole gate section is skipped and
                                // control goes to the bosses in this call.
                                if (ajap == null || ajaq == null)
                                {
                                    Check(false, "t1874 gates spawned", ref ajai);
                                    step = Bosses;
                                    break;
                                }
                                ajay = ajap.GetComponent<ZNetView>().GetZDO();
                                ajaz = ajaq.GetComponent<ZNetView>().GetZDO();
                                GoldlightGate.Inscribe(ajay.m_uid, ajaz.m_uid);
                                return Pause(W(0.5f), 12);

                            case 12:
                                ajag = -3;
                                // The link must hold in both directions, with each gate's link
                                // position matching the other gate's ZDO position through Same.
                                Check(GoldlightGate.Same(GoldlightGate.LinkOf(ajay).Pos, ajaz.GetPosition())
                                    && GoldlightGate.Same(GoldlightGate.LinkOf(ajaz).Pos, ajay.GetPosition()),
                                    "t1874 home <-> mobile inscribed both ways", ref ajai);
                                // The mobile gate's old position is kept only for the info line in
                                // case 17.
                                ajba = ajaz.GetPosition();
                                // ajat is reused here to hold whether the pack succeeded.
                                ajat = ShipCrate.PackPortalForTest(ajai.p, ajaq.GetComponent<Piece>());
                                return Pause(W(0.6f), 13);

                            case 13:
                                ajag = -3;
                                // The crate item found in the inventory is kept in ajar, so case
                                // 15 can unpack it and case 17 can remove it.
                                ajar = ajam.GetAllItems().FirstOrDefault(new Func<ItemDrop.ItemData, bool>(Lambdas.Instance.IsCrate));
                                Check(ajat && ajar != null,
                                    string.Format("t1874 mobile gate packed with its link: packed {0}, crate {1}", ajat, ajar != null),
                                    ref ajai);
                                // Forces a gate check. Case 14 then expects the home gate to have
                                // lost its link while its partner sits in the crate.
                                GoldlightGate.CheckNow();
                                return Pause(W(0.6f), 14);

                            case 14:
                                ajag = -3;
                                Check(!GoldlightGate.LinkOf(ajay).Valid, "t1874 home lost its link while the mobile gate is in the crate", ref ajai);
                                // The replacement gate is spawned 14 units ahead and 9 to the
                                // right, away from the old spot, so the link must follow the new
                                // position.
                                ajax = Spawn("PT_GoldlightGate", ajai.p.transform.position + ajal * 14f + ajai.p.transform.right * 9f, ref ajai);
                                return Pause(W(0.6f), 15);

                            case 15:
                                ajag = -3;
                                ajbb = ajax.GetComponent<ZNetView>().GetZDO();
                                // Unpack is invoked through reflection only when a crate was
                                // found. The check after it runs either way.
                                if (ajar != null)
                                {
                                    AccessTools.Method(typeof(ShipCrate), "Unpack").Invoke(null, new object[] { ajax.GetComponent<Piece>(), ajar });
                                }
                                Check(GoldlightGate.Same(GoldlightGate.LinkOf(ajbb).Pos, ajay.GetPosition()), "t1874 placed gate brought its link to home back from the crate", ref ajai);
                                // The home gate is inscribed again with the new gate. Both
                                // directions must then point at the current positions.
                                GoldlightGate.Inscribe(ajay.m_uid, ajbb.m_uid);
                                GoldlightGate.Link homeLink = GoldlightGate.LinkOf(ajay);
                                GoldlightGate.Link movedLink = GoldlightGate.LinkOf(ajbb);
                                Check(homeLink.Valid && GoldlightGate.Same(homeLink.Pos, ajbb.GetPosition())
                                    && movedLink.Valid && GoldlightGate.Same(movedLink.Pos, ajay.GetPosition()),
                                    string.Format("t1874 home -> moved gate inscription sticks: home link {0} at {1} (moved gate at {2}), moved gate -> home {3}", homeLink.Valid, homeLink.Pos, ajbb.GetPosition(), movedLink.Valid),
                                    ref ajai);
                                return Pause(W(0.6f), 16);

                            case 16:
                                ajag = -3;
                                // Standing needs the gate object and a valid ZNetView. A missing
                                // view counts as not standing through the ?? false.
                                bool standing = ajax != null && (ajax.GetComponent<ZNetView>()?.IsValid() ?? false);
                                Check(standing && GoldlightGate.LinkOf(ajay).Valid
                                    && GoldlightGate.Same(GoldlightGate.LinkOf(ajay).Pos, ajbb.GetPosition()),
                                    string.Format("t1874 link still there after the server check (moved gate standing {0})", standing),
                                    ref ajai);
                                // Clearing "pt_gold_has" on the home ZDO and forcing a check tests
                                // whether the home gate is relinked to the gate that still points
                                // at it.
                                ajay.Set("pt_gold_has", false);
                                GoldlightGate.CheckNow();
                                return Pause(W(0.8f), 17);

                            case 17:
                                ajag = -3;
                                Check(ajax != null && GoldlightGate.LinkOf(ajay).Valid
                                    && GoldlightGate.Same(GoldlightGate.LinkOf(ajay).Pos, ajbb.GetPosition()),
                                    "t1874 home without a link is relinked to the gate that points at it", ref ajai);
                                Line("  info t1874 old mobile position " + ajba.ToString() + ", new " + ajbb.GetPosition().ToString());
                                // Removes the crate if it is still in the inventory, so it does
                                // not outlive the run.
                                if (ajar != null && ajam.ContainsItem(ajar))
                                {
                                    ajam.RemoveItem(ajar);
                                }
                                ajay = null;
                                ajaz = null;
                                ajar = null;
                                ajax = null;
                                ajbb = null;
                                step = Bosses;
                                break;

                            case Bosses:
                                Character mist = MistMother.Prefab()?.GetComponent<Character>();
                                Character queen = ZNetScene.instance.GetPrefab("SeekerQueen")?.GetComponent<Character>();
                                // The messages use null-conditionals, so a missing prefab prints
                                // empty values instead of throwing. A null mist or boss still
                                // fails its Check.
                                Check(mist != null && string.IsNullOrEmpty(mist.m_dreamCinematic),
                                    "t1892 Mist Mother dream cinematic «" + mist?.m_dreamCinematic
                                    + "» (expected empty); vanilla Queen «" + queen?.m_dreamCinematic
                                    + "»; defeat key " + mist?.m_defeatSetGlobalKey,
                                    ref ajai);
                                // Every boss definition in MonolithBoss.All must also have an
                                // empty dream cinematic, with one Check for each.
                                foreach (MonolithBoss.Def def in MonolithBoss.All)
                                {
                                    Character boss = MonolithBoss.Prefab(def)?.GetComponent<Character>();
                                    Check(boss != null && string.IsNullOrEmpty(boss.m_dreamCinematic),
                                        "t1892 " + def.Name + " dream cinematic «" + boss?.m_dreamCinematic + "» (expected empty)",
                                        ref ajai);
                                }
                                ajan = null;
                                ajao = null;
                                ajap = null;
                                ajaq = null;
                                // Cleanup runs only on this path. The earlier early jumps all lead
                                // here, so every completed run reaches it.
                                Cleanup();
                                // A nonzero bad count prints as "N problem(s)", and zero prints
                                // OK.
                                Line("  t1027world: " + (ajai.bad != 0 ? ajai.bad.ToString() + " problem(s)" : "OK"));
                                Line("  errors: " + ErrStop());
                                // Returning false ends the enumeration. Cleanup has already set
                                // ajag to -1, so any later call also lands in default.
                                return false;

                            // Reached for -1, for -3, or for any other state with no case, and
                            // ends the enumeration.
                            default:
                                return false;
                        }
                    }
                }
                catch
                {
                    ((IDisposable)this).Dispose();
                    // Disposes before rethrowing with throw;, which keeps the original stack
                    // trace. ajag is left at -3, so any further call returns false.
                    throw;
                }
            }

            /// <summary>
            /// Sets ajag to -1 first, so any later MoveNext ends at default. Entries in made that
            /// were already destroyed compare equal to null and are skipped. Passing an empty array
            /// to Rows and then calling Clear removes the section modifiers, and the final gate
            /// check runs with the test gates removed.
            /// </summary>
            private void Cleanup()
            {
                ajag = -1;
                foreach (GameObject made in ajai.made)
                {
                    if (made != null)
                    {
                        ZNetScene.instance.Destroy(made);
                    }
                }
                Rows(Array.Empty<Mod>());
                Clear(ajai.p);
                GoldlightGate.CheckNow();
            }

            /// <summary>
            /// Returns the wait object most recently stored by Pause. The non-generic Current below
            /// returns the same field.
            /// </summary>
            object IEnumerator<object>.Current
            {
                get { return ajah; }
            }

            /// <summary>
            /// Resetting is not supported, so a new instance is needed to run the checks again.
            /// </summary>
            void IEnumerator.Reset()
            {
                throw new NotSupportedException();
            }

            object IEnumerator.Current
            {
                get { return ajah; }
            }
        }

        private sealed partial class cnk : IEnumerator<object>, IDisposable, IEnumerator
        {
            /// <summary>
            /// Receives the state value passed to the constructor.
            /// </summary>
            private int ajbd;
            private object ajbe;
            /// <summary>
            /// Public, unlike the other fields, so the player can be assigned from outside the
            /// class.
            /// </summary>
            public Player p;
            private WorldRun ajbf;
            private WorldScope ajbg;
            private GameObject ajbh;
            private Destructible ajbi;
            private Pickable ajbj;
            private ZNetView ajbk;
            private ZNetView ajbl;
            private ZDO ajbm;
            private string ajbn;
            private float ajbo;
            private Game ajbp;
            private float ajbq;
            private Progress ajbr;
            private Character ajbs;
            private ZDOID ajbt;
            private WorldGenerator ajbu;

            /// <summary>
            /// The starting state is the only value the constructor sets. Every other field keeps
            /// its default until assigned elsewhere.
            /// </summary>
            public cnk(int state)
            {
                ajbd = state;
            }
        }
    }
}
