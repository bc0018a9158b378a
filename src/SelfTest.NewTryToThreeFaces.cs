/*
 * Runs in-game self-test steps as coroutines of the partial SelfTest class, logging results
 * through Line into the shared StringBuilder nt and taking screenshots with Shot. NewTry runs
 * ClassClean for one class or for each item of a comma-separated list, writes the log to Out and
 * then quits the application. The other steps spawn swords, runes, jewels or creatures near the
 * player, log checks on how they look or behave, and then destroy what they made. ThreeFacesStep
 * also edits tree node mods and allocation, and restores both before it ends.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using PassiveTree.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator NewTry(Player p)
        {
            // nt is replaced on every run; the list branch reads this item's part of it by offset,
            // so it must start empty here.
            nt = new StringBuilder();
            // An empty or null Out makes the base path default to a file under the BepInEx config
            // folder.
            ntBase = string.IsNullOrEmpty(Out) ? Path.Combine(Paths.ConfigPath, "pov-newtry") : Out;
            if (Rec && Host != null) Host.StartCoroutine(Recorder(ntBase + "-rec"));
            p.SetGodMode(true);
            if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
            // Null Arg becomes an empty string; blank entries are dropped, so "a, b ," gives
            // ["a","b"] and ", " gives none.
            string[] items = (Arg ?? "").Split(',').Select(a => a.Trim()).Where(a => a.Length > 0).ToArray();
            ntMany = items.Length > 1;
            // With zero items the raw Arg is passed unchanged (", " stays ", "); with exactly one
            // item, its trimmed text is passed.
            if (!ntMany) yield return ClassClean(p, items.Length == 1 ? items[0] : Arg);
            else
            {
                // The base path is kept so each item writes to baseOut-item, and ntBase is set
                // back to it after the loop.
                string baseOut = ntBase;
                Line("== list: " + string.Join(AgComma, items));
                foreach (var item in items)
                {
                    // The character behind the dead one has to be back before the checks run:
                    // without it `p` would be the corpse, with clean inventories, a default
                    // tree and nothing allocated.
                    LetDie = false;
                    // Polls every half second while there is no living local player, with
                    // SweepRadius used as the time limit in seconds; for example, 10 means at most
                    // 20 polls.
                    for (float w = 0; (Player.m_localPlayer == null || Player.m_localPlayer.IsDead()) && w < SweepRadius; w += 0.5f)
                        yield return new WaitForSecondsRealtime(0.5f);
                    if (Player.m_localPlayer == null || Player.m_localPlayer.IsDead())
                    {
                        Line("== [" + item + "] skipped: no living character - the rest of the list is not run");
                        // Breaking here leaves every later item in the list unrun, as the log line
                        // says.
                        break;
                    }
                    // A respawn can give a new Player object, so the reference is fetched again
                    // before Rows and Clear reset the scene.
                    p = Player.m_localPlayer;
                    Rows();
                    Clear(p);
                    p.SetGhostMode(false);
                    p.SetGodMode(true);
                    runeUv = false;
                    if (GameCamera.instance != null) GameCamera.instance.m_distance = 4f;
                    ntBase = baseOut + "-" + item;
                    // Marks where this item's output begins, so the summary check below looks only
                    // at text written by this item.
                    int from = nt.Length;
                    yield return Safe("[" + item + "]", ClassClean(p, item));
                    // The multiline pattern wants a colon followed by OK, UNKNOWN, "3 problem" or
                    // "2 FAIL"; a slice without any of these is flagged.
                    if (!System.Text.RegularExpressions.Regex.IsMatch(
                        nt.ToString(from, nt.Length - from), @"(?m):\s*(OK|UNKNOWN|\d+ problem|\d+ FAIL)"))
                        Line(item + ": NO SUMMARY (threw or prints none - see above)");
                    // The log is rewritten after each item so earlier results stay on disk if a
                    // later item stalls; write errors are ignored here, unlike the final write.
                    if (!string.IsNullOrEmpty(Out))
                        try { File.WriteAllText(Out, nt.ToString()); } catch { }
                }
                ntBase = baseOut;
            }
            // Clears the scene around whoever is the local player now, which after a list may not
            // be the first p.
            if (Player.m_localPlayer != null) { p = Player.m_localPlayer; Rows(); Clear(p); }
            if (!string.IsNullOrEmpty(Out)) File.WriteAllText(Out, nt.ToString());
            Say("опись записана: " + Out);
            // The file is written and the message shown before this, since the application quits
            // here.
            Application.Quit();
        }

        // A row of creatures, one of them made legendary, photographed with their rarity.
        private static IEnumerator RarityRowStep(Player p)
        {
            CreatureRarity.Row("Greydwarf");
            // Only the first creature Boars returns is made legendary, after a 1.5 s wait.
            List<Character> legend = Boars(p, 1, 6f, 1.4f);
            yield return new WaitForSecondsRealtime(1.5f);
            if (legend.Count > 0 && legend[0] != null) CreatureRarity.Set(legend[0], ItemRarity.Legendary);
            // Takes every character except players, so the Greydwarf row and the boars are all
            // logged, calmed and removed by Gone.
            var all = Character.GetAllCharacters().Where(c => c != p && !c.IsPlayer()).ToList();
            Calm(all);
            yield return new WaitForSecondsRealtime(2.5f);
            Line("  creatures: " + string.Join(AgComma, all.Select(c => c.m_name + "=" + CreatureRarity.Of(c))));
            yield return Shot("rarity-row", 0.5f);
            Gone(all);
        }

        // Rolled loot: one sword per rarity in a row, each checked for its beam, light and runes,
        // and a whisper jewel on the ground behind them.
        private static IEnumerator LootStep(Player p)
        {
            Clear(p);
            GameObject sword = ZNetScene.instance.GetPrefab("SwordIron");
            var made = new List<ItemDrop>();
            for (int i = 0; i < 5; i++)
            {
                // With i from 0 to 4, (i - 2) * 1.6 puts the swords 3.2 and 1.6 m left, centred
                // and 1.6 and 3.2 m right, 4 m ahead and 0.3 m up.
                Vector3 at = p.transform.position + p.transform.forward * 4f + p.transform.right * (i - 2) * 1.6f + Vector3.up * 0.3f;
                ItemDrop drop = UnityEngine.Object.Instantiate(sword, at, Quaternion.identity).GetComponent<ItemDrop>();
                // The cast gives each sword the ItemRarity value 0 to 4 in order.
                Rarity.Set(drop.m_itemData, (ItemRarity)i);
                made.Add(drop);
            }
            // The jewel is given and then taken out of the inventory again, and a separate copy is
            // spawned on the ground 6.5 m ahead.
            ItemDrop.ItemData given = Give(p, "PT_Jewel_WhisperOfNiflheim");
            if (given != null) p.GetInventory().RemoveItem(given);
            ItemDrop whisper = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("PT_Jewel_WhisperOfNiflheim"),
                p.transform.position + p.transform.forward * 6.5f + Vector3.up * 0.3f, Quaternion.identity).GetComponent<ItemDrop>();
            yield return new WaitForSecondsRealtime(2f);
            foreach (ItemDrop drop in made)
            {
                // Runes count only when a ParticleSystem child exists and a direct child named
                // PT_LootRunes is present.
                Line("  " + Rarity.Of(drop.m_itemData) + ": beam " + (drop.GetComponentInChildren<LineRenderer>() != null)
                    + ", light " + (drop.GetComponentInChildren<Light>() != null)
                    + ", runes " + (drop.GetComponentInChildren<ParticleSystem>() != null && drop.transform.Find("PT_LootRunes") != null));
            }
            Line("  whisper on the ground: rarity " + Rarity.Of(whisper.m_itemData) + ", beam " + (whisper.GetComponentInChildren<LineRenderer>() != null));
            // Rebuilds the rotation from the current forward direction with world up.
            p.transform.rotation = Quaternion.LookRotation(p.transform.forward);
            yield return Shot("loot-beams", 1.5f);
            // Objects are removed through ZNetScene.Destroy; a null check skips any drop already
            // gone.
            foreach (ItemDrop drop in made)
                if (drop != null) ZNetScene.instance.Destroy(drop.gameObject);
            if (whisper != null) ZNetScene.instance.Destroy(whisper.gameObject);
        }

        // Loot marks on the large map: two rolled swords and three runes, compared with a plain pin.
        private static IEnumerator LootMapStep(Player p)
        {
            Clear(p);
            var made = new List<GameObject>();
            GameObject sword = ZNetScene.instance.GetPrefab("SwordIron");
            for (int i = 0; i < 2; i++)
            {
                // The two swords sit 6 and 10 m ahead; auto pickup is turned off so the player
                // does not collect them.
                GameObject go = UnityEngine.Object.Instantiate(sword, p.transform.position + p.transform.forward * (6f + i * 4f) + Vector3.up * 0.3f, Quaternion.identity);
                ItemDrop drop = go.GetComponent<ItemDrop>();
                drop.m_autoPickup = false;
                // The first sword gets rarity value 3 and the second value 4.
                Rarity.Set(drop.m_itemData, (ItemRarity)(i == 0 ? 3 : 4));
                made.Add(go);
            }
            string[] runes = { "PT_RuneOfCorruption", "PT_RuneOfInsight", "PT_SpentRuneFragment" };
            for (int i = 0; i < runes.Length; i++)
            {
                // The runes sit 6, 10 and 14 m to the right of the player.
                GameObject go = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab(runes[i]), p.transform.position + p.transform.right * (6f + i * 4f) + Vector3.up * 0.3f, Quaternion.identity);
                go.GetComponent<ItemDrop>().m_autoPickup = false;
                made.Add(go);
            }
            // A plain Icon0 pin 8 m ahead, with no name, gives a size and draw-order reference for
            // the loot marks.
            Minimap.PinData plain = Minimap.instance.AddPin(p.transform.position + p.transform.forward * 8f, Minimap.PinType.Icon0, "", false, false, 0L, default(Splatform.PlatformUserID));
            yield return new WaitForSecondsRealtime(2.5f);
            Minimap.instance.SetMapMode(Minimap.MapMode.Large);
            yield return new WaitForSecondsRealtime(2f);
            List<Minimap.PinData> marks = LootMarks.Pins.ToList();
            Line("  loot marks: " + marks.Count + " (" + string.Join(AgComma, marks.Select(x => x.m_icon != null ? x.m_icon.name : "?")) + ")");
            RectTransform plainUi = plain.m_uiElement;
            // Only the first mark is compared; a higher sibling index than the plain pin means it
            // is drawn on top.
            foreach (Minimap.PinData mark in marks.Take(1))
            {
                if (mark.m_uiElement != null && plainUi != null)
                    Line("  size " + mark.m_uiElement.rect.width.ToString("0.#") + " vs plain " + plainUi.rect.width.ToString("0.#")
                        + ", above plain " + (mark.m_uiElement.GetSiblingIndex() > plainUi.GetSiblingIndex()));
            }
            yield return Shot("loot-map", 0.5f);
            // The map goes back to small mode and the plain pin is removed before the spawned
            // objects are destroyed.
            Minimap.instance.SetMapMode(Minimap.MapMode.Small);
            Minimap.instance.RemovePin(plain);
            foreach (GameObject go in made)
                if (go != null) ZNetScene.instance.Destroy(go);
        }

        // Use cursor: RMB on the insight rune arms it, LMB on an unidentified item uses it.
        private static IEnumerator IdentifyStep(Player p)
        {
            Clear(p);
            // The heart comes from GiveRaw and the rune from Give; the first log line checks that
            // the heart starts unidentified.
            ItemDrop.ItemData heart = GiveRaw(p, "PT_Jewel_HeartOfElderRunes");
            ItemDrop.ItemData rune = Give(p, "PT_RuneOfInsight");
            Line("  heart born unidentified: " + Identify.Unidentified(heart) + ", runes " + CountOf(p, "PT_RuneOfInsight"));
            InventoryGui gui = InventoryGui.instance;
            gui.Show(null, 1);
            yield return new WaitForSecondsRealtime(0.8f);
            // Right-clicking the unidentified heart is logged with whether the tree window opens.
            gui.OnRightClickItem(gui.m_playerGrid, heart, heart.m_gridPos);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  RMB on unidentified heart -> tree open " + TreeWindow.IsOpen);
            gui.OnRightClickItem(gui.m_playerGrid, rune, rune.m_gridPos);
            yield return new WaitForSecondsRealtime(0.3f);
            Line("  RMB on insight rune -> armed " + Identify.Armed + ", cursor icon " + (GameObject.Find("PT_UseCursor")?.activeSelf ?? false));
            yield return Shot("identify-cursor", 0.2f);
            // A left-click select on the heart while the rune is armed should identify it, use up
            // a rune and hide the cursor icon.
            gui.OnSelectedItem(gui.m_playerGrid, heart, heart.m_gridPos, InventoryGrid.Modifier.Select);
            yield return new WaitForSecondsRealtime(0.3f);
            Line("  cursor icon after use " + (GameObject.Find("PT_UseCursor")?.activeSelf ?? false));
            // The drag item is logged to show whether the click picked the heart up instead of
            // using the rune.
            Line("  LMB on heart -> unidentified " + Identify.Unidentified(heart) + ", runes left " + CountOf(p, "PT_RuneOfInsight") + ", drag " + gui.m_dragItem?.m_dropPrefab?.name);
            gui.Hide();
        }

        // Three Faces of Delusion: the face you are socketing reveals the others around it.
        private static IEnumerator ThreeFacesStep(Player p)
        {
            Clear(p);
            Progress pr = Progress.Current;
            TreeWindow w = TreeWindow.Instance;
            // Wait until the tree has stopped changing for 8 seconds, 60 at most.
            int last = -1;
            // still goes back to zero whenever the node count changes or the window is building;
            // if the count is stable from t = 10 s, the loop ends near t = 18 s.
            for (float still = 0f, t = 0f; t < 60f && still < 8f; t += 0.5f)
            {
                yield return new WaitForSecondsRealtime(0.5f);
                int count = Tree.Nodes.Count;
                if (count != last || (w != null && w.Building)) { last = count; still = 0f; }
                else still += 0.5f;
            }
            // Every socketed gem is taken out, so only the jewels this step places are in the
            // tree.
            foreach (Node n in Tree.Nodes.Values)
                if (n.Size == NodeSize.Socket && Jewels.GemIn(p, n.Id) != null) Jewels.TakeOut(p, n.Id);

            ItemDrop.ItemData faces = Give(p, "PT_Jewel_ThreeFacesOfDelusion");
            List<LootAffixes.Rolled> rolled = LootAffixes.Of(faces);
            // Each rolled affix is shown with its Ref node and that node's size, or "?" when Ref
            // is null or not in the tree.
            Line("  three faces rolled " + rolled.Count + ": " + string.Join(" | ", rolled.Select(r =>
                r.Def?.Line(r, false) + " [" + r.Ref + " " + (Tree.Nodes.TryGetValue(r.Ref ?? "", out Node rn) ? rn.Size.ToString() : "?") + "]")));

            Node socket = null;
            List<Node> hidden = null;
            foreach (Node n in Tree.Nodes.Values)
            {
                if (n.Size != NodeSize.Socket) continue;
                // Prefers up to two neighbours with a single link that are neither sockets nor
                // gates; if none exist, it takes any two neighbours that are not sockets or gates.
                List<Node> near = n.Links.Select(l => Tree.Nodes.TryGetValue(l, out Node x) ? x : null)
                    .Where(x => x != null && x.Size != NodeSize.Socket && !Tree.IsGate(x.Id) && x.Links.Count == 1).Take(2).ToList();
                if (near.Count == 0)
                    near = n.Links.Select(l => Tree.Nodes[l])
                        .Where(x => x.Size != NodeSize.Socket && !Tree.IsGate(x.Id)).Take(2).ToList();
                if (near.Count > 0) { socket = n; hidden = near; break; }
            }
            if (socket == null)
            {
                Line("  no socket with neighbours");
                yield break;
            }

            // A copy of each hidden node's mods is kept so the original lists can be restored at
            // the end.
            List<List<Mod>> saved = hidden.Select(h => new List<Mod>(h.Mods)).ToList();
            foreach (Node h in hidden)
                h.Mods.Add(new Mod { Key = Stat.JewelReveal, Value = 1f, Over = Subject.ThreeFacesOfDelusion });
            JewelReveal.ResetIndex();
            // addedSocket records whether this step allocated the socket, so cleanup removes only
            // what it added; the same holds for addedOther.
            bool addedSocket = pr.Allocated.Add(socket.Id);
            if (!TreeWindow.IsOpen) w.ToggleTree(false);
            // Waits up to 60 half-second polls, 30 s, for the tree window to finish building.
            for (int i = 0; i < 60 && w.Building; i++)
                yield return new WaitForSecondsRealtime(0.5f);
            Line("  socket " + socket.Id + ", hidden " + string.Join(",", hidden.Select(h => h.Id)) + " concealed " + string.Join(",", hidden.Select(h => JewelReveal.Concealed(h))));

            Jewels.Gem gem = Jewels.Gem.Of(faces);
            // The gem is built from the item before the item leaves the inventory, and then placed
            // in the socket.
            p.GetInventory().RemoveItem(faces);
            Jewels.Place(p, socket.Id, gem, false);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  after socketing: " + string.Join(" | ", hidden.Select(h =>
                h.Id + " concealed " + JewelReveal.Concealed(h) + " as '" + JewelReveal.SourceTitle(h) + "' mods " + h.Mods.Count)));

            // The first hidden node no longer concealed after socketing is used to test allocating
            // a revealed node and lifting the jewel.
            Node open = hidden.FirstOrDefault(h => !JewelReveal.Concealed(h));
            if (open != null)
            {
                int spent = pr.SpentPoints;
                pr.Allocated.Add(open.Id);
                pr.AfterChange();
                Line("  allocated revealed " + open.Id + ": spent " + spent + " -> " + pr.SpentPoints + ", cost to lift " + pr.RefundCost(new[] { open.Id }));
                // ToArray copies the items so they can be removed while looping; old coins and
                // eyes are cleared and fresh ones given before the lift.
                foreach (ItemDrop.ItemData z in p.GetInventory().GetAllItems().ToArray())
                    if (z.m_shared.m_name == "$item_coins" || z.m_dropPrefab?.name == "GreydwarfEye")
                        p.GetInventory().RemoveItem(z);
                Give(p, "Coins");
                Give(p, "GreydwarfEye");
                // Clicking the socket lifts the jewel; the log then shows whether the revealed
                // node stays allocated and how many points are spent.
                w.NodeClicked(socket, false, true);
                yield return new WaitForSecondsRealtime(0.5f);
                Line("  after lift: revealed allocated " + pr.Allocated.Contains(open.Id) + ", spent " + pr.SpentPoints + ", concealed " + JewelReveal.Concealed(open) + ", lifted " + Jewels.Lifted);
                // Jewels.Drop and DropCarried clear the lifted jewel so nothing is still carried
                // when the step goes on.
                Jewels.Drop();
                w.DropCarried();
            }

            // A jewel whose affix allocates a notable, socketed elsewhere.
            Node notable = Tree.Nodes.Values.First(n => n.Size == NodeSize.Notable && n.Mods.Count > 0 && !pr.Allocated.Contains(n.Id) && !JewelReveal.IsRevealNode(n));
            Node other = Tree.Nodes.Values.First(n => n.Size == NodeSize.Socket && n.Id != socket.Id);
            bool addedOther = pr.Allocated.Add(other.Id);
            // The ember jewel is built by hand: its pt.loot data holds one AllocatesNode affix
            // that points at the chosen notable.
            var ember = new ItemDrop.ItemData { m_customData = new Dictionary<string, string>() };
            ember.m_customData["pt.loot"] = LootAffixes.Encode(new List<LootAffixes.Rolled> { new LootAffixes.Rolled { Id = LootAffixes.AllocatesNode.Id, Ref = notable.Id } });
            ember.m_dropPrefab = ZNetScene.instance.GetPrefab("PT_Jewel_EmberHeart");
            Jewels.Place(p, other.Id, Jewels.Gem.Of(ember), false);
            int spentNow = pr.SpentPoints;
            // IsAllocated and Allocated.Contains are logged side by side to tell allocation
            // granted by the jewel apart from the allocated set.
            Line("  allocates " + notable.Id + ": allocated " + pr.IsAllocated(notable.Id) + ", in Allocated " + pr.Allocated.Contains(notable.Id) + ", spent " + spentNow + ", line '" + LootAffixes.AllocatesNode.Line(LootAffixes.Of(ember)[0], false) + "'");

            // Cleanup takes out both jewels, restores the saved mods, resets the reveal index,
            // removes only the sockets this step added and calls AfterChange.
            Jewels.TakeOut(p, socket.Id);
            Jewels.TakeOut(p, other.Id);
            for (int i = 0; i < hidden.Count; i++)
            {
                hidden[i].Mods.Clear();
                hidden[i].Mods.AddRange(saved[i]);
            }
            JewelReveal.ResetIndex();
            if (addedSocket) pr.Allocated.Remove(socket.Id);
            if (addedOther) pr.Allocated.Remove(other.Id);
            pr.AfterChange();
        }
    }
}
