/*
 * Runs three coroutine test steps that share the partial class's helpers: Ac records a pass or
 * fail, Line writes to the console, Shot takes a screenshot, and W waits. The first step shows the
 * inventory with the tree window open and then with it closed, logging where the inventory sits
 * each time. The second unlocks the whole gem board, ties a leap skill grant to a fireball staff
 * and moves the staff between hotbar, bag and hand, checking where its gem lands and whether it
 * works. The third rolls a rare sword, shares it as a chat link and checks the received snapshot,
 * the chat markup and the hover tooltip. The second and third steps open with ErrStart and close
 * with ErrStop, so the error report covers only that step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using PassiveTree.Gems;
using PassiveTree.Loot;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        /// <summary>
        /// The waits use WaitForSecondsRealtime, so they still pass when the game's time scale is
        /// zero, for example while a menu pauses play.
        /// </summary>
        private static IEnumerator InvTreeStep(Player p)
        {
            Clear(p);
            // Puts one item of each jewel kind into the bag so the screenshot and the count on the
            // jewel line show them all.
            foreach (Jewels.Kind k in Jewels.All)
            {
                Give(p, k.Id);
            }
            TreeWindow tree = TreeWindow.Instance;
            // Without a tree window the step logs this and ends before the inventory is ever
            // shown.
            if (tree == null)
            {
                Line("  no tree window");
                yield break;
            }
            // The IsOpen guard leaves a tree that is already open untouched.
            if (!TreeWindow.IsOpen)
            {
                tree.ToggleTree(false);
            }
            yield return new WaitForSecondsRealtime(3.0f);
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            InventoryGui inv = InventoryGui.instance;
            Canvas canvas = inv.GetComponentInParent<Canvas>();
            // Concatenating a null string adds nothing, so a missing parent or canvas shows up as
            // an empty field after its label.
            Line("  tree open " + TreeWindow.IsOpen
                + ", inventory visible " + InventoryGui.IsVisible()
                + ", parent " + ((inv.transform.parent != null) ? inv.transform.parent.name : null)
                + ", canvas " + ((canvas != null) ? canvas.rootCanvas.name : null)
                + " " + ((canvas != null) ? canvas.rootCanvas.renderMode.ToString() : null)
                + " order " + ((canvas != null) ? canvas.rootCanvas.sortingOrder.ToString() : null)
                + ", crafting " + inv.m_crafting.gameObject.activeSelf
                + ", info " + inv.m_info.gameObject.activeSelf);
            // The rarity is looked up on the bag item whose drop prefab is named
            // PT_Jewel_WhisperOfNiflheim.
            Line("  jewels in bag: " + Jewels.InBag(p).Count + ", rarity of whisper: " + Rarity.Of(Jewels.InBag(p).Find((ItemDrop.ItemData i) => i.m_dropPrefab.name == "PT_Jewel_WhisperOfNiflheim")));
            yield return Shot("inv-over-tree", ArenaBumpsMax);
            inv.Hide();
            yield return new WaitForSecondsRealtime(1.0f);
            // Logs the parent again after hiding, to compare it with the layout logged while the
            // tree was open.
            Line("  after hide: parent " + ((inv.transform.parent != null) ? inv.transform.parent.name : null) + ", crafting " + inv.m_crafting.gameObject.activeSelf);
            // The tree was opened above, so this Toggle closes it and the second screenshot shows
            // the inventory alone.
            tree.Toggle();
            yield return new WaitForSecondsRealtime(0.5f);
            InventoryGui.instance.Show(null, 1);
            yield return new WaitForSecondsRealtime(ArenaFlat);
            Line("  tree closed, inventory: parent " + ((inv.transform.parent != null) ? inv.transform.parent.name : null) + ", crafting " + inv.m_crafting.gameObject.activeSelf);
            yield return Shot("inv-normal", ArenaBumpsMax);
            inv.Hide();
        }

        /// <summary>
        /// Each check below depends on the one before it, because the staff and its gem carry state
        /// from one move to the next; row 0 of the grid is the hotbar and row 2 is in the bag.
        /// </summary>
        private static IEnumerator ItemGrants1121Step(Player p)
        {
            ErrStart();
            // acBad is reset so the summary at the end counts only this step's failures.
            acBad = 0;
            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);
            // The raw board is saved before any change, and the finally block restores it, or a
            // fresh board when it was null.
            string keptAfter = GemPlayer.Raw;
            var leap = GemCatalog.Find("granted-leap-slam");
            Inventory inv = p.GetInventory();
            try
            {
                // Every cell is unlocked so that c00 can take the gem; Invalidate and
                // SchemeChanged follow TestSet so the new board is picked up.
                BoardState fresh = BoardState.Fresh();
                foreach (Cell c in GemBoard.Cells)
                {
                    fresh.Unlocked.Add(c.Id);
                }
                GemPlayer.TestSet(fresh);
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
                ItemGrants.Register("StaffFireball", Stat.GiantLeap, false);
                ItemGrants.Forget();
                ItemDrop.ItemData staff = Give(p, "StaffFireball");
                yield return W(0.4f);
                string uid = ItemGrants.UidOf(staff);
                string iid = ItemGrants.Iid(uid, leap);
                // The gem's home cell is named after the gem and the staff's uid, so each staff
                // gets its own home; a uid of abc gives "home:" plus the leap id plus "@abc".
                string own = "home:" + leap.Id + "@" + uid;
                Ac(staff != null && staff.m_gridPos.y == 0 && CellOf() == own && GemPlayer.State.IsOpen(own), "the staff in the hotbar (row " + ((staff != null) ? new int?(staff.m_gridPos.y) : null) + "): its gem at its own home " + own + ": at " + (CellOf() ?? "nowhere"));
                int lv = ItemGrants.LevelOf(staff, leap);
                bool sameLevel = GemOf() != null && GemOf().Rank == lv && lv >= 1;
                Ac(sameLevel, "granted at the item's level: " + GemOf()?.Rank + " (item level " + (GearEnvelope.Of(staff)?.ItemLevel.ToString() ?? "craft " + CraftLevel.Of(staff)) + " -> " + lv + ")");
                // Move returns null when it accepts the move, and otherwise a refusal text that
                // the next check prints.
                string move = GemPlayer.Move(own, "c00");
                yield return W(ArenaBumpsMax);
                Scheme side = GemPlayer.Scheme;
                // A staff that sits in the hotbar but is not in hand must leave its gem asleep:
                // listed in Dormant, absent from Nodes, and the leap stat not working.
                Ac(move == null && CellOf() == "c00" && side.Dormant.ContainsKey("c00") && !side.Nodes.ContainsKey("c00") && !GemGrants.Working(Stat.GiantLeap), "on the board, the staff not in hand: asleep " + side.Dormant.ContainsKey("c00") + ", a node " + side.Nodes.ContainsKey("c00") + ", refused «" + move + "»");
                yield return Wield(p, staff, 4f);
                yield return W(0.4f);
                side = GemPlayer.Scheme;
                Ac(side.Nodes.ContainsKey("c00") && !side.Dormant.ContainsKey("c00") && GemGrants.Working(Stat.GiantLeap), "the staff in hand: the gem works (node " + side.Nodes.ContainsKey("c00") + ", leap working " + GemGrants.Working(Stat.GiantLeap) + ")");
                ((Humanoid)p).UnequipItem(staff, false);
                yield return W(0.4f);
                side = GemPlayer.Scheme;
                Ac(side.Dormant.ContainsKey("c00") && CellOf() == "c00", "put away into the hotbar: asleep again where it stands (" + CellOf() + ")");
                string remembered;
                // The staff's custom data keeps the cell under "pt.gcell:" plus the gem id, which
                // lets the gem return to c00 later.
                Ac(staff.m_customData != null && staff.m_customData.TryGetValue("pt.gcell:" + leap.Id, out remembered) && remembered == "c00", "the staff remembers the cell c00");
                int slot = staff.m_gridPos.x;
                // Only the grid position is written here, so Changed is called to announce the
                // move, just as a real move between bag and hotbar would.
                staff.m_gridPos = new Vector2i(slot, 2);
                inv.Changed(false, false);
                yield return W(0.4f);
                Ac(GemOf() == null && !GemPlayer.State.Cells.ContainsKey(own), "the staff into the bag: its gem left the board (at " + (CellOf() ?? "nowhere") + ")");
                staff.m_gridPos = new Vector2i(slot, 0);
                inv.Changed(false, false);
                yield return W(0.4f);
                Ac(CellOf() == "c00", "the same staff back in the hotbar: its gem back on c00 (at " + (CellOf() ?? "nowhere") + ")");
                staff.m_gridPos = new Vector2i(slot, 2);
                inv.Changed(false, false);
                yield return W(0.4f);
                // A copy of the board is altered so that a fire gem holds c00 while the staff is
                // in the bag; when the staff returns, its gem must fall back to its home cell.
                BoardState httpCandidate = GemPlayer.State.Copy();
                httpCandidate.Cells["c00"] = new GemInstance
                {
                    Def = GemCatalog.Find("effect-fire"),
                    Iid = GemInstance.NewIid(),
                    Rank = 1,
                    Rev = 3
                };
                GemPlayer.TestSet(httpCandidate);
                GemPlayer.Invalidate();
                yield return W(0.2f);
                staff.m_gridPos = new Vector2i(slot, 0);
                inv.Changed(false, false);
                yield return W(0.4f);
                Ac(CellOf() == own, "back with its cell taken: the gem goes home (" + (CellOf() ?? "nowhere") + ")");
                // A staff without an envelope gets a new one carrying its uid; the old level is
                // saved here and written back after the level checks.
                GearEnvelope envelope = GearEnvelope.Of(staff) ?? new GearEnvelope
                {
                    Guid = uid,
                    Origin = "craft"
                };
                int tachLevel = envelope.ItemLevel;
                // At item level 246 the check expects the granted gem at the leap's top rank, with
                // the staff's uid unchanged by the write.
                envelope.ItemLevel = 246;
                envelope.Write(staff);
                yield return W(0.4f);
                Ac(GemOf() != null && GemOf().Rank == leap.TopRank && ItemGrants.UidOf(staff) == uid, "item level 246: the gem at level " + GemOf()?.Rank + " (top " + leap.TopRank + "), the same staff id");
                string show = ItemGrants.Line(staff) ?? "";
                string full = StatText.Describe(Stat.GiantLeap, 1f) ?? "";
                string word = string.Format(L.Id("gem.grant.level", "Level {0}"), leap.TopRank);
                string shown = string.Format(L.Id("gem.grant.level", "Level {0}"), PassiveTree.Gems.GemLevels.GrantedNow(leap));
                // The item line must hold a gem link followed by the top-rank level text, the
                // tree's description must show the level granted now, and the line must begin with
                // the first ten characters of the stat's flag text.
                Ac(show.Contains("<link=\"gem:" + leap.Id + "\">" + word) && full.Contains(shown) && show.StartsWith(StatText.FlagText(Stat.GiantLeap).Substring(0, 10)), "«Grants skill» with the level: item «" + show + "», tree «" + full + "»");
                bool icon = show.Contains("<sprite name=\"gem_" + leap.Id + "\">");
                Ac(icon, "the skill's icon in the line: " + icon);
                Hud hud = Hud.instance;
                TMP_Text donor = ((hud != null) ? hud.GetComponentInChildren<TMP_Text>(true) : null);
                if (hud != null && donor != null)
                {
                    // A temporary TextMeshPro object under the HUD root, using a font borrowed
                    // from an existing HUD text, draws the line so its character info can be
                    // searched for a sprite; it is destroyed after the screenshot and skipped when
                    // there is no HUD or no text.
                    GameObject probe = new GameObject("PT_GrantLineProbe", typeof(RectTransform));
                    probe.transform.SetParent(hud.m_rootObject.transform, false);
                    TextMeshProUGUI text = probe.AddComponent<TextMeshProUGUI>();
                    text.font = donor.font;
                    text.fontSize = 34f;
                    text.richText = true;
                    text.text = show;
                    RectTransform rect = (RectTransform)probe.transform;
                    rect.anchorMin = (rect.anchorMax = new Vector2(0.5f, 0.5f));
                    rect.sizeDelta = new Vector2(1100f, 120f);
                    yield return Shot("grant-line", 0.4f);
                    Ac(text.textInfo != null && text.textInfo.characterInfo.Take(text.textInfo.characterCount).Any((TMP_CharacterInfo ci) => ci.elementType == TMP_TextElementType.Sprite), "the line draws its icon as a sprite in the text");
                    UnityEngine.Object.Destroy(probe);
                }
                // Collects the staff's tooltip property lines, which must include the level text.
                List<string> props = ItemTooltip.ImplicitProbe(staff);
                Ac(props.Any((string s) => s.Contains(word)), "the staff's tooltip carries the line among its own properties: " + string.Join(" | ", props));
                envelope.ItemLevel = tachLevel;
                envelope.Write(staff);
                // A second staff must get its own gem instance, which gives two leap gems on the
                // board, one with the second staff's iid.
                ItemDrop.ItemData staff2 = Give(p, "StaffFireball");
                yield return W(0.4f);
                string srv = ItemGrants.Iid(ItemGrants.UidOf(staff2), leap);
                Ac(staff2 != null && staff2.m_gridPos.y == 0 && GemPlayer.State.Cells.Values.Count((GemInstance i) => i.Def.Id == leap.Id) == 2 && GemPlayer.State.Cells.Values.Any((GemInstance i) => i.Iid == srv), "two staves: two gems (" + GemPlayer.State.Cells.Values.Count((GemInstance i) => i.Def.Id == leap.Id) + ")");
                // Removing both staves must take every leap gem off the board.
                inv.RemoveItem(staff2);
                inv.RemoveItem(staff);
                yield return W(0.4f);
                Ac(!GemPlayer.State.Cells.Values.Any((GemInstance i) => i.Def.Id == leap.Id), "the staves gone: no gem of theirs left");

                // Scans every cell for the gem with this staff's instance id and returns the
                // cell's key, or null when the gem is off the board.
                string CellOf()
                {
                    foreach (KeyValuePair<string, GemInstance> kv in GemPlayer.State.Cells)
                    {
                        if (kv.Value != null && kv.Value.Iid == iid)
                        {
                            return kv.Key;
                        }
                    }
                    return null;
                }

                GemInstance GemOf()
                {
                    string cell = CellOf();
                    return (cell != null) ? GemPlayer.State.Cells[cell] : null;
                }
            }
            finally
            {
                // In an iterator the finally block runs when the coroutine finishes or is
                // disposed, so the grant registration and the saved board are restored even after
                // a failed step.
                ItemGrants.Unregister("StaffFireball");
                ItemGrants.Forget();
                if (keptAfter != null)
                {
                    GemPlayer.TestSet(BoardState.Parse(keptAfter));
                }
                else
                {
                    GemPlayer.TestSet(BoardState.Fresh());
                }
                GemPlayer.Invalidate();
                GemRuntime.SchemeChanged();
            }
            Line("  itemgrants1121: " + ((acBad == 0) ? "OK" : (acBad + " FAIL(s)")) + "; errors: " + ErrStop());
        }

        private static IEnumerator ItemLinkStep(Player p)
        {
            ErrStart();
            int bad = 0;

            // Counts failures in the local bad for this step's summary while still passing each
            // result to Ac.
            void Check(bool ok, string what)
            {
                if (!ok)
                {
                    bad++;
                }
                Ac(ok, what);
            }

            Clear(p);
            yield return W(ArenaBumpsMax);
            // a well-rolled item, unidentified, to share: the snapshot keeps
            // everything the tooltip shows, with the cover on
            System.Random rng = new System.Random(19);
            ItemDrop.ItemData item = null;
            for (int t = 0; t < 30 && item == null; t++)
            {
                ItemDrop.ItemData cand = GiveRaw(p, "SwordIron");
                if (cand == null)
                {
                    break;
                }
                string desc;
                if (PassiveTree.Loot.LootRoller.Generate(cand, 140, ItemRarity.Rare, 0f, rng, "selftest", out desc))
                {
                    cand.m_customData.Remove("pt.unid");
                    item = cand;
                }
                else
                {
                    ((Humanoid)p).GetInventory().RemoveItem(cand);
                }
            }
            Check(item != null, "a rare iron sword made");
            if (item == null)
            {
                Line("  errors: " + ErrStop());
                yield break;
            }
            string id = ItemLinks.Share(item);
            yield return W(1.5f);
            ItemDrop.ItemData got = ItemLinks.Received(id);
            // Every custom data entry of the original must be present with an equal value in the
            // received copy; extra keys in the copy do not fail the check.
            bool same = got != null && got.m_dropPrefab == item.m_dropPrefab && got.m_quality == item.m_quality && item.m_customData.All((KeyValuePair<string, string> kv) => got.m_customData.TryGetValue(kv.Key, out string v) && v == kv.Value) && Rarity.Of(got) == Rarity.Of(item);
            Check(id != null && same, string.Format("link {0}: snapshot received {1}, same prefab, quality, custom data and rarity {2}", id, got != null, same));
            // Traverse reads Chat's private buffer and takes the last line that contains the link
            // id.
            string chat = (id == null) ? null : Traverse.Create(Chat.instance).Field("m_chatBuffer").GetValue<List<string>>()?.LastOrDefault((string s) => s.Contains(id));
            // Any zero-width characters are logged as 0, 1 and | so they can be seen; the check
            // after next demands that there are none.
            Check(chat != null && chat.Contains("<link=\"pt:" + id) && chat.Contains("<color=#"), "chat line: " + ((chat != null) ? chat.Replace('\u200b', '0').Replace('\u200c', '1').Replace('\u200d', '|') : AgNone));
            Check(chat != null && chat.Contains("<sprite name="), "chat line carries the item icon");
            Check(chat != null && chat.All((char c) => c != '\u200b' && c != '\u200c' && c != '\u200d'), "no hidden characters in the chat line (players without PoV read plain [Name])");
            // Clearing the hide timer and activating the chat window keep the chat on screen for
            // the screenshot.
            Traverse.Create(Chat.instance).Field("m_hideTimer").SetValue(0f);
            Chat.instance.m_chatWindow.gameObject.SetActive(true);
            yield return W(0.5f);
            yield return Shot("itemlink-chat", 0.2f);
            // ShowFor reports whether it raised a tooltip, and the check also requires that the
            // game's tooltip object is active.
            bool raised = ItemLinks.ShowFor(id);
            yield return W(ArenaFlat);
            bool up = UITooltip.m_tooltip != null && UITooltip.m_tooltip.activeSelf;
            Check(raised && up, string.Format("hovering the link shows a tooltip: {0}, tooltip up {1}", raised, up));
            yield return Shot("itemlink-tooltip", 0.2f);
            ItemLinks.Unpin();
            Clear(p);
            // The summary counts only the failures recorded by the local Check.
            Line("  itemlink: " + ((bad == 0) ? "OK" : (bad + " problem(s)")));
            Line("  errors: " + ErrStop());
        }
    }
}
