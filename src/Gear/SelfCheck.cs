/*
 * Runs a one-time scripted check of the equipment-cell system inside a live world. Tick polls for
 * the trigger file, waits until the player has settled, and starts Run as a coroutine on the host
 * behaviour. Run wipes the player's inventory and saved cell data and hands out a known set of
 * items. It then walks through numbered scenarios, each announced by Say, captured by Snap and
 * recorded by Line into the shared report buffer. There are three exits: a short compatibility
 * pass, a pass delegated to an external storage provider, and the full sequence. Each exit writes
 * the buffer to the report file and deletes the trigger. The started flag and the other static
 * fields mean the check launches at most once while the game process runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using PassiveTree.Loot;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gear
{
    // Ao carregar o mundo, se o arquivo
    //     BepInEx/config/veq-selftest.txt
    // existir, o jogador recebe um set de equipamento e faz uma passagem pela tela
    // de inventário, tirando uma captura de tela a cada passo.
    //
    // O resultado sai em:
    //     BepInEx/config/veq-report.txt     (o que aconteceu, linha a linha)
    //     BepInEx/config/veq-shot-N.png      (uma imagem por passo)
    //
    // Pra rodar de novo: feche o jogo, crie o arquivo de novo e entre num mundo.
    internal static class SelfCheck
    {
        /// <summary>
        /// Every result line is collected here through Line. The buffer is written to disk only at
        /// the end of whichever branch Run finishes, so a run that stops part way leaves only the
        /// log output and no report file.
        /// </summary>
        private static readonly StringBuilder report = new StringBuilder();
        /// <summary>
        /// The trigger path is rebuilt from the config folder on every access. Tick checks it, and
        /// every finishing branch deletes it.
        /// </summary>
        private static string Trigger { get { return Path.Combine(Paths.ConfigPath, "veq-selftest.txt"); } }
        /// <summary>
        /// The step name becomes part of the file name, so "1-open" gives veq-shot-1-open.png in
        /// the config folder. Repeated names in later runs reuse the same path.
        /// </summary>
        private static string Shot(string name) { return Path.Combine(Paths.ConfigPath, "veq-shot-" + name + ".png"); }

        /// <summary>
        /// Set once Run has been launched and never cleared, so every later Tick returns at once,
        /// even after the trigger file is gone.
        /// </summary>
        private static bool started;
        /// <summary>
        /// Game time at which the trigger file was first seen with a live player; -1 means not yet
        /// seen. It is never reset, so the settle delay counts from that first sighting.
        /// </summary>
        private static float inWorld = -1f;
        /// <summary>
        /// Unscaled time before which Tick does nothing. This keeps the file-existence check to
        /// about once per real second.
        /// </summary>
        private static float triggerAt;

        /// <summary>
        /// Meant to be called repeatedly with the current player. Each guard returns early, and
        /// only the last one starts the run.
        /// </summary>
        public static void Tick(MonoBehaviour host, Player p)
        {
            // Cheap exits come first: the run has already started, there is no player, or the
            // one-second throttle window is still open.
            if (started || p == null || Time.unscaledTime < triggerAt) { return; }
            // The throttle moves forward before the file check, so a missing trigger file still
            // costs only one disk lookup per second.
            triggerAt = Time.unscaledTime + 1f;
            if (!File.Exists(Trigger)) { return; }
            // Unlike the throttle, this uses scaled game time, so a paused game (time scale 0)
            // does not advance the settle delay.
            if (inWorld < 0f) { inWorld = Time.time; }
            // Example: if the file is first seen at Time.time 100, the run can start no earlier
            // than 112, and only on a tick where the player is not teleporting.
            if (Time.time - inWorld < 12f || p.IsTeleporting()) { return; }
            // The flag is set before the coroutine starts, so no later Tick can launch a second
            // run.
            started = true;
            // The coroutine belongs to the host behaviour, so disabling or destroying that host
            // stops the check wherever it is.
            host.StartCoroutine(Run(p));
        }

        /// <summary>
        /// Each result goes both into the in-memory report and into the mod log. Only the log copy
        /// carries the "[check]" prefix.
        /// </summary>
        private static void Line(string s)
        {
            report.AppendLine(s);
            Module.Log("[check] " + s);
        }

        // Um cabeçalho dentro do jogo, só pra dar pra saber olhando a tela
        // em que passo ela está.
        private static IEnumerator Say(string caption, float hold = 2.5f)
        {
            // The centre message is optional; without a message HUD the caption still reaches the
            // report.
            if (MessageHud.instance != null)
            {
                MessageHud.instance.ShowMessage(MessageHud.MessageType.Center, caption);
            }
            // Captions start with "== " while result lines start with two spaces, so step headers
            // stand out in the report.
            Line("== " + caption);
            // The hold uses real time, so it ignores time scale. Run yields this enumerator, so
            // the whole scenario pauses for the hold.
            yield return new WaitForSecondsRealtime(hold);
        }

        private static IEnumerator Snap(string name)
        {
            // The path comes from Shot, so every image lands in the config folder next to the
            // report.
            ScreenCapture.CaptureScreenshot(Shot(name));
            // Dá tempo de a imagem ser gravada antes da próxima mudança.
            yield return new WaitForSecondsRealtime(0.3f);
        }

        // Dá o item ao jogador. Se não couber (mochila cheia), diz isso no
        // relatório, porque uma peça faltando muda o que o teste mostra.
        private static ItemDrop.ItemData Give(Player p, string prefab, int n = 1)
        {
            // The item is created through the inventory with this player recorded as crafter.
            // Later steps use the returned instance as the handle they compare against cells and
            // worn slots.
            ItemDrop.ItemData item = p.GetInventory().AddItem(prefab, n, 1, 0, p.GetPlayerID(), p.GetPlayerName());
            if (item == null)
            {
                Line("  ! could not give " + prefab);
            }
            return item;
        }

        /// <summary>
        /// Builds a readable location for the report: the named equipment cell when the grid
        /// position maps to one, otherwise the raw backpack coordinates, plus the worn state.
        /// Example: a worn helmet in its cell gives "cell Helmet, equipped".
        /// </summary>
        private static string Where(Player p, ItemDrop.ItemData it)
        {
            // A null handle, such as one from a failed Give, is reported as "none".
            if (it == null) { return "none"; }
            // SlotAt returns no value for positions outside the equipment rows, which selects the
            // backpack wording.
            Slot? slot = EquipRows.SlotAt(p.GetInventory(), it.m_gridPos);
            return (slot.HasValue ? "cell " + slot.Value : "backpack " + it.m_gridPos)
                + (p.IsItemEquiped(it) ? ", equipped" : ", not equipped");
        }

        /// <summary>
        /// Polls once per frame until the item's worn state matches on, or until limit seconds
        /// pass. It never reports a timeout itself; the caller's next Where line shows whether the
        /// change happened.
        /// </summary>
        private static IEnumerator WaitEquipped(Player p, ItemDrop.ItemData it, bool on, float limit = 6f)
        {
            // The limit is measured in scaled game time, unlike the realtime settle delay that
            // follows.
            float end = Time.time + limit;
            while (Time.time < end && p.IsItemEquiped(it) != on) { yield return null; }
            // The settle delay runs even when the state already matched, giving cells and visuals
            // time to update before anything is logged.
            yield return new WaitForSecondsRealtime(0.4f);
        }

        /// <summary>
        /// The whole scenario runs in sequence. Steps share the item handles created below and the
        /// sheet opened in step 1, so each step relies on the state the earlier ones left, such as
        /// the helmet worn or tools placed in their cells.
        /// </summary>
        private static IEnumerator Run(Player p)
        {
            // God mode is switched on for the whole run, which also covers the creature spawns and
            // the grave in later steps.
            bool godWas = p.InGodMode();
            p.SetGodMode(true);
            InventoryGui gui = InventoryGui.instance;
            Inventory inv = p.GetInventory();

            // The equipment row count is the inventory height minus the backpack rows.
            // The backpack row count comes from EquipRows.Visible.
            string[] step = new[] {
                "inventory " + inv.m_width + "x" + inv.m_height,
                ", backpack rows " + EquipRows.Visible(inv),
                ", equipment rows " + (inv.m_height - EquipRows.Visible(inv))
            };
            Line(string.Concat(step));

            // Limpa cells de uma execução anterior, senão "já está na cell"
            // pode ser resultado de sobra.
            foreach (string key in p.m_customData.Keys.Where(k => k.StartsWith("selnotix.equipment.")).ToList())
            {
                // The keys were copied with ToList first, because removing entries from a
                // dictionary while enumerating it directly would throw.
                p.m_customData.Remove(key);
            }
            // State drops its cached view and then observes the player again. This happens after
            // the saved keys are removed, so the rebuilt view reflects the cleaned data.
            State.Forget();
            State.Observe(p);
            // Unequipping everything and then removing every item leaves an empty inventory with
            // nothing worn as the starting point.
            p.UnequipAllItems();
            // The item list is copied before removal because RemoveItem changes the list being
            // iterated.
            foreach (ItemDrop.ItemData item in inv.GetAllItems().ToList())
            {
                inv.RemoveItem(item);
            }

            // These handles live for the whole run. The bronze armour, cape, sword, shield and
            // belt are the items later steps equip, drag and transmog.
            ItemDrop.ItemData helmet = Give(p, "HelmetBronze");
            ItemDrop.ItemData chest = Give(p, "ArmorBronzeChest");
            ItemDrop.ItemData legs = Give(p, "ArmorBronzeLegs");
            ItemDrop.ItemData cape = Give(p, "CapeDeerHide");
            ItemDrop.ItemData sword = Give(p, "SwordBronze");
            ItemDrop.ItemData shield = Give(p, "ShieldWood");
            ItemDrop.ItemData belt = Give(p, "BeltStrength");
            // A stack of five cooked meat is the food used by the food-cell steps and passed to
            // the storage-provider check.
            ItemDrop.ItemData food = Give(p, "CookedMeat", 5);
            // Wood is plain backpack filler that belongs in no equipment cell.
            Give(p, "Wood", 10);

            // When the Installed flag is set, only a short compatibility pass runs, and Run ends
            // inside this branch without reaching any numbered step.
            if (PassiveTree.Compat.TalmeVik.Installed)
            {
                yield return Say("TalmeVik UI: our cells through its interface", 1f);
                ((Humanoid)p).EquipItem(helmet, true);
                ((Humanoid)p).EquipItem(chest, true);
                ((Humanoid)p).EquipItem(belt, true);
                // The wait lets the three equips settle before food is written into food.0.
                yield return new WaitForSecondsRealtime(2f);
                // Food goes in through the public API rather than State, so the same path other
                // mods use is exercised.
                Selnotix.Api.Equipment.Put(p, "food.0", food);
                Give(p, "MeadHealthMinor", 2);
                Give(p, "CryptKey");
                yield return new WaitForSecondsRealtime(1.5f);

                // Logs whether the module is on, who hosts the window ("-" when nobody), whether
                // the helmet handle sits in the helmet cell, and what food.0 holds.
                Line("  equipment on " + Module.On + ", hosted by " + (Selnotix.Api.Equipment.HostedBy ?? "-")
                    + ", helmet in cell " + (EquipRows.At(p, Slot.Helmet) == helmet)
                    + ", food.0 holds " + (EquipRows.At(p, Slot.Food0)?.m_shared.m_name ?? "-"));

                // Looks up the other mod's cell function by type and method name. If either is
                // absent, cellMethod is null and the per-slot comparison is skipped without a
                // report line.
                System.Reflection.MethodInfo cellMethod = AccessTools.Method(AccessTools.TypeByName("SeneaLUI.Mods.PovGear"), "Cell", new[] { typeof(Inventory), typeof(int) });
                if (cellMethod != null)
                {
                    foreach (Slot slot in new[] { Slot.Helmet, Slot.Belt, Slot.Food0, Slot.Tool0, Slot.Wallet0 })
                    {
                        // The slot is passed as its enum integer value, and the returned position
                        // is compared with EquipRows.Pos. A match adds nothing extra; a mismatch
                        // appends the DIFFERENT flag.
                        Vector2i theirs = (Vector2i)cellMethod.Invoke(null, new object[] { inv, (int)slot });
                        Line("  its cell for " + slot + ": " + theirs + ", ours " + EquipRows.Pos(inv, slot)
                            + (theirs == EquipRows.Pos(inv, slot) ? "" : "  ! DIFFERENT"));
                    }
                }

                // Reads the other mod's registered HUD elements through reflection. A missing type
                // or method, or a result that is not an array, leaves snapshot null and the list
                // empty.
                Array snapshot = Type.GetType("TalmeVik.API.HudElements, TalmeVik-API")?.GetMethod("Snapshot")?.Invoke(null, null) as Array;
                var ourPieces = new List<string>();
                if (snapshot != null)
                {
                    foreach (object entry in snapshot)
                    {
                        // Only entries whose Owner property equals this mod's id are collected. An
                        // entry without that property yields null and is skipped.
                        if (entry.GetType().GetProperty("Owner")?.GetValue(entry) as string == "prirazo.pathofselnotix")
                        {
                            // The Id property is read the same way, so an entry without it adds a
                            // null name to the list.
                            ourPieces.Add(entry.GetType().GetProperty("Id")?.GetValue(entry) as string);
                        }
                    }
                }
                // Reports both directions: our pieces the other mod has registered, and our pieces
                // whose ClaimedBy is set.
                Line("  our HUD pieces registered with it: " + string.Join(", ", ourPieces) + "; claimed by it: "
                    + string.Join(", ", Selnotix.Api.HudPieces.Pieces().Where(x => x.ClaimedBy != null).Select(x => x.Id)));

                // Looks up the linked-slot getter taking two strings (owner id, slot id). If it is
                // unavailable, that report line is omitted.
                System.Reflection.MethodInfo linked = Type.GetType("TalmeVik.API.CustomSlots, TalmeVik-API")?.GetMethod("Get", new[] { typeof(string), typeof(string) });
                if (linked != null)
                {
                    // Each lookup result is cast to an item and reported by its shared name, or
                    // "-" when the slot is empty or the result is not an item.
                    Line("  its linked slots: pov.potion.0 sees "
                        + ((linked.Invoke(null, new object[] { "prirazo.pathofselnotix", "pov.potion.0" }) as ItemDrop.ItemData)?.m_shared.m_name ?? "-")
                        + ", pov.key.0 sees "
                        + ((linked.Invoke(null, new object[] { "prirazo.pathofselnotix", "pov.key.0" }) as ItemDrop.ItemData)?.m_shared.m_name ?? "-"));
                }
                // Two captures follow: the HUD with the inventory closed, then the inventory
                // screen after it has had 2.5 seconds to open.
                yield return Snap("talmevik-hud");
                gui.Show(null);
                yield return new WaitForSecondsRealtime(2.5f);
                yield return Snap("talmevik-inventory");
                gui.Hide();
                yield return Say("Check finished", 2f);
                p.SetGodMode(godWas);
                // The finishing order is the same in every branch: show the caption, write the
                // report, then remove the trigger so the next world load does not start a new run.
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "veq-report.txt"), report.ToString());
                // A failed delete is swallowed. The trigger file then remains, and the check would
                // start again the next time the game runs.
                try { File.Delete(Trigger); } catch { }
                yield break;
            }

            // When an external storage provider holds the cells, the scenario is handed to
            // SelfCheckStorage. It reports through the same Line callback and receives the food
            // handle.
            if (Cells.External && SelfCheckStorage.Provider != null)
            {
                yield return Say("Storage provider: the cells kept by another mod", 1f);
                yield return SelfCheckStorage.Run(p, Line, food);
                yield return Say("Check finished", 2f);
                p.SetGodMode(godWas);
                File.WriteAllText(Path.Combine(Paths.ConfigPath, "veq-report.txt"), report.ToString());
                try { File.Delete(Trigger); } catch { }
                yield break;
            }
            // From here the numbered steps of the full sequence begin. The inventory opened below
            // stays open until step 11 closes it.
            yield return Say("1. Tab: equipment on the left, crafting on the right");
            gui.Show(null);          // abre a mochila
            yield return new WaitForSecondsRealtime(1.5f);

            // The sheet is captured once and reused by the portrait, settings and appearance
            // steps. Steps that reopen the inventory read Module.CurrentSheet again instead.
            Sheet opened = Module.CurrentSheet;
            // Alive separates a live sheet from a stale one. The crafting panel's state is logged
            // here for comparison with the later tab and UI-off steps.
            Line("  sheet open " + (opened != null && opened.Alive) + ", crafting shown " + gui.m_crafting.gameObject.activeInHierarchy);

            // Counts grid elements that are active. The Unity null check on e skips destroyed
            // elements.
            int shown = gui.m_playerGrid.m_elements.Count(e => e && e.gameObject.activeSelf);
            // The expected count is visible backpack rows times width; for example, 4 rows of 8
            // columns gives 32.
            Line("  backpack grid shows " + shown + " cells of " + gui.m_playerGrid.m_elements.Count + " (expected " + EquipRows.Visible(inv) * inv.m_width + ")");

            yield return Snap("1-open");
            EnvMan env = EnvMan.instance;
            // The environment's debug-time flag and value are saved so they can be restored after
            // the lighting captures.
            bool debugTimeWas = env.m_debugTimeOfDay;
            float timeWas = env.m_debugTime;
            // Forcing debug time of day lets the same screen be captured under fixed lighting at
            // two chosen times.
            env.m_debugTimeOfDay = true;
            env.m_debugTime = 0.5f;               // meio-dia
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Snap("1-noon");
            env.m_debugTime = 0.02f;              // madrugada
            yield return new WaitForSecondsRealtime(1.5f);
            yield return Snap("1-night");
            // Both values are restored, so the world's normal day cycle resumes after the
            // captures.
            env.m_debugTimeOfDay = debugTimeWas;
            env.m_debugTime = timeWas;

            yield return Say("2. Right click equips armour into its cell; weapons and shields stay in the hotbar", 1.5f);
            // Armour is mixed with the sword and shield on purpose. The report lines show whether
            // each ended up in a cell or stayed in the hotbar.
            ItemDrop.ItemData[] armour = new[] { chest, legs, cape, belt, sword, shield };
            foreach (ItemDrop.ItemData it in armour)
            {
                ((Humanoid)p).UseItem(inv, it, true);
                // Each item gets up to 15 seconds of game time to become worn before its location
                // is logged.
                yield return WaitEquipped(p, it, true, 15f);
                Line("  " + it.m_shared.m_name + ": " + Where(p, it));
            }
            yield return Snap("2-equipped");

            yield return Say("3. Helmet on the cursor: only the helmet cell stays lit", 1f);
            // Puts the helmet on the cursor the way a drag would. The hold that follows gives the
            // cell dimming time to render before the capture.
            gui.SetupDragItem(helmet, inv, 1);              // agarra o capacete
            yield return new WaitForSecondsRealtime(2.5f);
            yield return Snap("3-drag-dim");

            // Solta em cima da cell do capacete. O caminho de arrasto é esse.
            Line("  dropped on the helmet cell: assign " + State.Assign(p, Slot.Helmet, helmet));
            // Clearing the drag item after the assignment leaves the cursor empty, as a real drop
            // would.
            gui.SetupDragItem(null, null, 1);

            // Reports whether the equip went into the timed action queue instead of taking effect
            // at once.
            Line("  queued with a progress bar: " + p.IsEquipActionQueued(helmet));
            // Waits up to 8 seconds for the queued equip to finish before the helmet's location is
            // logged.
            yield return WaitEquipped(p, helmet, true, 8f);
            Line("  helmet: " + Where(p, helmet));
            yield return Snap("3-helmet-on");

            yield return Say("4. Dragging the helmet back into the backpack takes it off", 1f);
            // FreeCell supplies an empty backpack position. Writing m_gridPos directly and then
            // raising Changed mimics dragging the helmet out of its cell.
            Vector2i free = EquipRows.FreeCell(inv);
            helmet.m_gridPos = free;
            // Raising Changed is what lets the inventory's listeners react to the direct position
            // write.
            inv.Changed(false, false);
            yield return new WaitForSecondsRealtime(1.0f);
            Line("  helmet: " + Where(p, helmet) + " (expected backpack, not equipped)");
            ((Humanoid)p).UseItem(inv, helmet, true);
            // The helmet is worn again because the transmog steps later expect it on the player.
            yield return WaitEquipped(p, helmet, true, 8f);
            Line("  re-equipped: " + Where(p, helmet));

            yield return Say("5. Food goes into a belt food cell like into any cell", 1f);
            // Food is assigned straight to the first food cell through State, without a click.
            bool placedFood = State.Assign(p, Slot.Food0, food);
            ItemDrop.ItemData inFood = EquipRows.At(p, Slot.Food0);
            // Logs how many belt food cells are open, whether the assignment succeeded, and the
            // name and stack size in the cell.
            Line("  belt food cells " + State.FoodCount(p) + "; assign " + placedFood + "; food cell holds " + (inFood != null ? inFood.m_shared.m_name + " x" + inFood.m_stack : "nothing"));
            yield return Snap("5-food");

            yield return Say("5c. Sorting the backpack keeps the equipment cells (t1183)", 1f);
            // The sort method is found by type name. If it is absent, qsSort is null, the call
            // below does nothing, and the report shows "sort ran False".
            System.Reflection.MethodInfo qsSort = AccessTools.Method(AccessTools.TypeByName("PassiveTree.QuickStack"), "Sort");
            ItemDrop.ItemData foodBefore = EquipRows.At(p, Slot.Food0);
            // Extra wood and stone give the sort something to rearrange around the equipment
            // cells.
            Give(p, "Wood", 7);
            Give(p, "Stone", 9);
            // Invoked statically with the player as its only argument.
            qsSort?.Invoke(null, new object[] { p });
            yield return new WaitForSecondsRealtime(0.6f);
            ItemDrop.ItemData foodAfter = EquipRows.At(p, Slot.Food0);
            // Compares the food cell before and after the sort. The belt's location shows whether
            // worn gear stayed in its cell.
            Line("  sort ran " + (qsSort != null) + ": food cell " + (foodAfter != null ? foodAfter.m_shared.m_name + " x" + foodAfter.m_stack : "empty")
                + " (before " + (foodBefore != null ? foodBefore.m_shared.m_name : "empty") + "), belt " + Where(p, belt));

            yield return Say("5d. A full backpack says «no room» even with free equipment cells (t1184)", 1f);
            // Every empty position in the visible backpack rows receives its own sword, so only
            // equipment cells remain free when the capacity checks run.
            var filler = new List<ItemDrop.ItemData>();
            for (int r = 0; r < EquipRows.Visible(inv); r++)
            {
                for (int c = 0; c < inv.m_width; c++)
                {
                    if (inv.GetItemAt(c, r) == null)
                    {
                        ItemDrop.ItemData piece = Give(p, "SwordBronze");
                        // A sword that could not be given is skipped, so that position stays empty
                        // and filler holds only the placed pieces.
                        if (piece != null) { piece.m_gridPos = new Vector2i(c, r); filler.Add(piece); }
                    }
                }
            }
            inv.Changed(false, false);
            yield return new WaitForSecondsRealtime(0.3f);
            // The probe is the prefab's template item data. It is only passed to CanAddItem and is
            // never added.
            ItemDrop.ItemData probe = ObjectDB.instance.GetItemPrefab("SwordIron").GetComponent<ItemDrop>().m_itemData;
            // Both answers should show a full backpack, even though equipment cells are still
            // free.
            Line("  backpack full: can add a sword " + inv.CanAddItem(probe) + ", empty backpack cells " + inv.GetEmptySlots() + " (expected False, 0)");
            // The filler swords are removed right away, giving back the backpack space for later
            // steps.
            foreach (ItemDrop.ItemData it in filler) { inv.RemoveItem(it); }
            inv.Changed(false, false);

            yield return Say("5f. One arrow cell open without a quiver (t1203)", 1f);
            // Any quiver is cleared first, so the arrow cells are tested in their no-quiver state.
            if (State.Item(p, Slot.Quiver) != null) { State.Clear(p, Slot.Quiver); }
            yield return new WaitForSecondsRealtime(0.5f);
            ItemDrop.ItemData arrow = Give(p, "ArrowWood", 20);
            ItemDrop.ItemData bolt = Give(p, "BoltBone", 5);
            yield return new WaitForSecondsRealtime(0.3f);
            // The open state of both arrow cells is read before any arrows are equipped.
            bool arrowOpen = State.Enabled(p, Slot.Arrow0);
            bool arrowExtra = State.Enabled(p, Slot.Arrow1);
            // Asks only whether the first arrow cell would accept bolts; the bolts are never
            // placed there.
            bool bolts = State.Accepts(Slot.Arrow0, bolt);
            if (arrow != null) { ((Humanoid)p).UseItem(inv, arrow, true); }    // right click equips it
            yield return new WaitForSecondsRealtime(0.8f);
            ItemDrop.ItemData inCell = EquipRows.At(p, Slot.Arrow0);
            // CycleArrows is the next-arrows action. The report checks that it picked the arrows
            // in cell 1 as the current ammo.
            State.CycleArrows(p);
            yield return new WaitForSecondsRealtime(0.3f);
            // The expected tuple lists, in order: one cell open, cell 1 open, cell 2 closed, bolts
            // accepted, right click filled cell 1, and next-arrows selected them.
            Line("  no quiver: arrow cells open " + State.ArrowCount(p) + ", cell 1 open " + arrowOpen + ", cell 2 open " + arrowExtra + ", bolts accepted " + bolts
                + ", right click put arrows in cell 1 " + (inCell != null && inCell.m_shared.m_name == "$item_arrow_wood")
                + ", next-arrows picks them " + (((Humanoid)p).GetAmmoItem() != null && ((Humanoid)p).GetAmmoItem() == inCell)
                + " (expected 1, True, False, True, True, True)");
            // The bolts are removed only if they are still in the inventory.
            if (bolt != null && inv.ContainsItem(bolt)) { inv.RemoveItem(bolt); }
            arrow = null; bolt = null; inCell = null;

            yield return Say("5e. BetterArchery's leather quiver in the quiver cell (t1179)", 1f);
            // Runs only when a LeatherQuiver prefab exists. Unity's object-to-bool conversion
            // treats a missing prefab as false.
            if (ObjectDB.instance.GetItemPrefab("LeatherQuiver"))
            {
                ItemDrop.ItemData quiver = Give(p, "LeatherQuiver");
                // The bolts and arrowOpen variables are reused here to hold the quiver and
                // flint-arrow assignment results, not their earlier meanings.
                bolts = State.Assign(p, Slot.Quiver, quiver);
                // The six-second wait separates the quiver assignment from the arrow assignment.
                yield return new WaitForSecondsRealtime(6.0f);
                ItemDrop.ItemData flint = Give(p, "ArrowFlint", 20);
                arrowOpen = State.Assign(p, Slot.Arrow0, flint);
                yield return new WaitForSecondsRealtime(0.6f);
                ItemDrop.ItemData cell = EquipRows.At(p, Slot.Arrow0);
                // Logs the quiver result and location, how many arrow cells the quiver opened, and
                // what cell 1 holds.
                Line("  quiver assign " + bolts + ", quiver " + Where(p, quiver)
                    + ", arrow cells open " + State.ArrowCount(p)
                    + ", arrows into cell 1 " + arrowOpen + " (" + (cell != null ? cell.m_shared.m_name + " x" + cell.m_stack : "empty") + ")");
                yield return Snap("5e-quiver");
            }
            else
            {
                Line("  BetterArchery is not installed: nothing to check");
            }
            yield return Say("5b. Tool cells: any tool in any cell, a sword refused; Alt+number equips it from the cell", 1f);
            ItemDrop.ItemData axe = Give(p, "AxeBronze");
            ItemDrop.ItemData pick = Give(p, "PickaxeAntler");
            ItemDrop.ItemData hammer = Give(p, "Hammer");
            ItemDrop.ItemData hoe = Give(p, "Hoe");
            ItemDrop.ItemData cultivator = Give(p, "Cultivator");
            // The sword is expected to be refused by a tool cell.
            Line("  sword into the pickaxe cell: " + State.Assign(p, Slot.Tool1, sword) + " (expected False)");
            // Tools go to cells 0, 1, 3, 4 and 5; Tool2 is left empty, so five of the eight tool
            // cells are filled for the HUD check in step 12.
            Line("  axe " + State.Assign(p, Slot.Tool0, axe) + ", pickaxe " + State.Assign(p, Slot.Tool1, pick)
                + ", cultivator " + State.Assign(p, Slot.Tool3, cultivator) + ", hoe " + State.Assign(p, Slot.Tool4, hoe)
                + ", hammer " + State.Assign(p, Slot.Tool5, hammer));
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  axe " + Where(p, EquipRows.At(p, Slot.Tool0)) + ", hammer " + Where(p, EquipRows.At(p, Slot.Tool5)));

            // Calls the tool-use path for index 0 directly. The check is that the axe becomes worn
            // while staying in cell Tool0.
            State.UseTool(p, 0);
            yield return new WaitForSecondsRealtime(2.5f);
            ItemDrop.ItemData inHand = EquipRows.At(p, Slot.Tool0);
            Line("  after L-Alt + 1: axe " + Where(p, inHand) + " (expected cell Tool0, equipped)");
            yield return Snap("5b-tools");

            yield return Say("6. Mouse wheel over the portrait turns the character; the frame does not move", 1f);
            // The portrait belongs to the sheet captured in step 1.
            Portrait doll = opened.Doll;
            // Logs the portrait's last coverage figure against a fixed pixel total.
            Line("  coverage " + doll.LastCoverage + " pixels of " + 214800 + " (rest transparent)");
            // Four rounds of five Turn(18) calls: each round adds 5 × 18 = 90 to the turn, so the
            // four captures cover 360 in total.
            for (int i = 0; i < 4; i++)
            {
                for (int turn = 0; turn < 5; turn++)
                {
                    doll.Turn(18f);                       // a roda do mouse sobre o portrait
                    yield return new WaitForSecondsRealtime(0.12f);
                }
                yield return new WaitForSecondsRealtime(0.6f);
                // The logged yaw and coverage let each capture be matched to its turn. The frame
                // itself should not move.
                Line("  yaw " + doll.Yaw.ToString("0") + ", coverage " + doll.LastCoverage);
                yield return Snap("6-turn-" + i);
            }

            yield return Say("6b. No world behind the character (owner 04.12.2026): one portrait camera, no scenery camera", 1f);
            // FindObjectsOfTypeAll also returns inactive cameras, so a disabled scenery camera
            // would still be counted.
            int cams = Resources.FindObjectsOfTypeAll<Camera>().Count(c => c != null && c.name == "Portrait scenery camera");
            Line("  scenery cameras " + cams + " (expected 0); portrait: " + doll.Running());

            yield return Say("6d. The settings button opens a small window with its switches", 1f);
            // Settings are toggled open for one capture and toggled again afterwards, leaving the
            // window closed.
            opened.ToggleSettings();
            yield return new WaitForSecondsRealtime(1.2f);
            Line("  settings open " + opened.SettingsOpen);
            yield return Snap("6d-settings");
            opened.ToggleSettings();

            yield return Say("7. Appearance tab: a slot is selected by default", 1f);
            // The layout signature taken before switching tabs lets the report show whether the
            // equipment panel moved.
            string layoutBefore = opened.LayoutSignature;
            opened.ShowAppearance(true);
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  selected " + opened.Selected);
            Line("  equipment panel unchanged: " + (layoutBefore == opened.LayoutSignature) + " (" + layoutBefore + " / " + opened.LayoutSignature + ")");
            Line("  looks shown in place of crafting: " + opened.CraftingHidden);
            Line("  hotbar shown " + opened.HotbarShown + ", tool cells shown " + opened.ToolsShown + " (expected True, False)");
            yield return Snap("7-appearance");

            // FirstOrDefault gives null when the helmet has no such skin, and that null is what
            // the following Unlocked and Pick calls receive.
            ItemDrop.ItemData trollHood = State.Skins(helmet).FirstOrDefault(x => State.Prefab(x) == "HelmetTrollLeather");
            Line("  troll leather hood unlocked before dismantling: " + State.Unlocked(trollHood));

            yield return Say("8. A locked look: tried on the portrait, transmog refused", 1f);
            // The third argument carries the unlock state, so a locked look can be tried on the
            // portrait without being applied.
            opened.Pick(Slot.Helmet, trollHood, State.Unlocked(trollHood));
            yield return new WaitForSecondsRealtime(1.2f);
            // Applying a locked look is expected to fail. The next line confirms that the player's
            // helmet look stayed original.
            Line("  transmog applied: " + opened.ApplyPicked() + " (expected False, locked)");
            Line("  player helmet look " + (State.Look(p, helmet) == null ? "original" : State.Prefab(State.Look(p, helmet))) + " (expected original)");
            yield return Snap("8-try-on");

            yield return Say("9. Looks for several items at once: one rune each", 1f);
            // Each source item is given, credited as dismantled, and then removed, so only its
            // unlocked look remains.
            foreach (string prefab in new[] { "HelmetTrollLeather", "CapeTrollHide", "SwordIron" })
            {
                ItemDrop.ItemData src = Give(p, prefab);
                Dismantle.Done(p, src);
                inv.RemoveItem(src);
            }
            Line("  unlocked after dismantling: hood " + State.Unlocked(trollHood));
            ItemDrop.ItemData trollCape = State.Skins(cape).FirstOrDefault(x => State.Prefab(x) == "CapeTrollHide");
            // Two looks are picked with no runes in the inventory, so applying them is expected to
            // fail.
            opened.Pick(Slot.Helmet, trollHood, true);
            opened.Pick(Slot.Cape, trollCape, true);
            Line("  picked " + opened.PendingCount + " items; without runes: applied " + opened.ApplyPicked() + " (expected False)");

            // Two runes are given, one per picked look, which is why the expected number of runes
            // left afterwards is 0.
            Give(p, "PT_RuneOfGuise", 2);
            opened.Pick(Slot.Helmet, trollHood, true);
            opened.Pick(Slot.Cape, trollCape, true);
            yield return new WaitForSecondsRealtime(1.2f);
            yield return Snap("9-ready");
            Line("  with 2 runes: applied " + opened.ApplyPicked() + ", runes left " + State.Runes(p) + " (expected True, 0)");
            yield return new WaitForSecondsRealtime(1.2f);
            // State.Look returns the applied look item, and its prefab name is logged for both the
            // helmet and the cape.
            Line("  helmet look " + State.Prefab(State.Look(p, helmet)) + ", cape look " + State.Prefab(State.Look(p, cape)));
            Line("  transmog mark on the helmet cell: " + TransmogBadge.Transmogged(helmet));
            yield return Snap("9-applied");

            // Tirou e pôs de novo: vai pela rede usando o que está guardado no item
            ((Humanoid)p).UnequipItem(helmet, true);
            yield return new WaitForSecondsRealtime(0.6f);
            ((Humanoid)p).EquipItem(helmet, true);
            yield return new WaitForSecondsRealtime(0.8f);
            // Reads the networked helmet hash from the player's ZDO. It is only logged here, not
            // compared.
            Line("  after taking it off and on: shown hash " + p.m_nview.GetZDO().GetInt(ZDOVars.s_helmetItem, 0) + " (the look stays on the item)");

            yield return Say("9b. Weapons from the hotbar: only looks of the same type and grip", 1f);
            // Every sword look must share the sword's item type and skill type, which keeps looks
            // to the same kind and grip.
            List<ItemDrop.ItemData> swordSkins = State.Skins(sword).ToList();
            Line("  sword looks: " + swordSkins.Count + ", all one-handed swords " + swordSkins.All(x =>
                x.m_shared.m_itemType == sword.m_shared.m_itemType && x.m_shared.m_skillType == sword.m_shared.m_skillType));
            ItemDrop.ItemData ironLook = swordSkins.FirstOrDefault(x => State.Prefab(x) == "SwordIron");
            // The sword is equipped only if it is not already worn, because selection goes through
            // the hotbar.
            if (!((Humanoid)p).IsItemEquiped(sword)) { ((Humanoid)p).EquipItem(sword, true); yield return new WaitForSecondsRealtime(0.8f); }
            // The hotbar slot is chosen from the sword's grid column.
            opened.SelectHotbar(sword.m_gridPos.x);
            opened.Pick(ironLook, true);
            // One rune is given just before applying the single sword look.
            Give(p, "PT_RuneOfGuise", 1);
            // Success is judged by comparing the networked right-hand hash with the stable hash of
            // "SwordIron".
            Line("  sword transmog applied " + opened.ApplyPicked() + ", shown right hand = SwordIron "
                + (p.m_nview.GetZDO().GetInt(ZDOVars.s_rightItem, 0) == StringExtensionMethods.GetStableHashCode("SwordIron")));
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Snap("9b-sword");

            // The rune for step 10 is given before its caption appears.
            Give(p, "PT_RuneOfGuise", 1);
            yield return Say("10. «Hidden» via transmog removes the helmet from the character", 1f);
            // State.Hidden is picked as the helmet's look, which should leave the helmet worn but
            // not drawn.
            opened.Pick(Slot.Helmet, State.Hidden, true);
            Line("  applied " + opened.ApplyPicked() + ", runes left " + State.Runes(p));
            yield return new WaitForSecondsRealtime(1.5f);
            // A shown hash of 0 means no helmet is drawn, while Where should still report the
            // helmet as worn in its cell.
            Line("  shown helmet hash " + p.m_nview.GetZDO().GetInt(ZDOVars.s_helmetItem, 0) + " (expected 0), helmet still " + Where(p, helmet));
            yield return Snap("10-hidden");

            ((Humanoid)p).UnequipItem(helmet, true);
            yield return new WaitForSecondsRealtime(1.0f);
            // Taken off, the helmet should keep its transmog mark while sitting in the backpack.
            Line("  taken off, the helmet keeps its mark in the backpack: " + Where(p, helmet) + ", transmogged " + TransmogBadge.Transmogged(helmet));
            yield return Snap("10b-backpack-mark");
            ((Humanoid)p).EquipItem(helmet, true);
            yield return new WaitForSecondsRealtime(0.8f);
            // Limpa o look para o item original nas capturas seguintes.
            State.ResetLook(p, Slot.Helmet);
            // Returns to the equipment tab, so later steps see the normal layout.
            opened.ShowAppearance(false);

            yield return Say("11. Tab closes and opens three times", 1f);
            // Three hide-and-show cycles. Each reopen reads the current sheet again, and coverage
            // falls back to -1 when there is no sheet.
            for (int i = 0; i < 3; i++)
            {
                gui.Hide();
                yield return new WaitForSecondsRealtime(0.8f);
                Line("  closed: crafting shown " + gui.m_crafting.gameObject.activeInHierarchy);
                gui.Show(null);
                yield return new WaitForSecondsRealtime(1.0f);
                Sheet s = Module.CurrentSheet;
                Line("  opened: sheet " + (s != null && s.Alive) + ", crafting " + gui.m_crafting.gameObject.activeInHierarchy + ", coverage " + (s?.Doll.LastCoverage ?? -1));
            }
            yield return Snap("11-reopened");

            yield return Say("12. Inventory closed: holding Alt shows the tool cells under the hotbar", 1f);
            gui.Hide();
            yield return new WaitForSecondsRealtime(1.0f);
            // With the inventory closed and nothing forced, the tool bar is expected to be hidden.
            Line("  without Alt: tool bar shown " + ToolBar.Shown + " (expected False)");
            Line("  food and arrow cells by the health bar shown " + HudCells.Shown + "; food cells open " + State.FoodCount(p)
                + ", arrow cells open " + State.ArrowCount(p) + " (locked ones hidden)");
            yield return Snap("12-hud-food-arrows");
            // ForceShow makes the tool bar behave as if Alt were held, without any real key input.
            ToolBar.ForceShow = true;
            yield return new WaitForSecondsRealtime(0.6f);
            Line("  with Alt held: tool bar shown " + ToolBar.Shown + " (5 of 8 tool cells are filled: only those are drawn)");
            yield return Snap("12-hud-tools");
            Module.ToolBarOnHud.Value = false;          // desliga a barra no canto
            yield return new WaitForSecondsRealtime(0.6f);
            Line("  switch off: tool bar shown " + ToolBar.Shown + " (expected False)");
            // Both the corner switch and the forced display are put back before the inventory is
            // reopened.
            Module.ToolBarOnHud.Value = true;
            ToolBar.ForceShow = false;
            yield return new WaitForSecondsRealtime(0.4f);
            gui.Show(null);
            yield return new WaitForSecondsRealtime(1.0f);

            yield return Say("13. The purse: coins gather on the plate by armour and weight", 1f);
            // The purse gate is saved and replaced with one that always allows the purse. It is
            // restored after step 14, then overridden again and restored in step 15.
            Func<Player, bool> gate = Wallet.Gate;
            Wallet.Gate = _ => true;
            yield return new WaitForSecondsRealtime(0.5f);
            Give(p, "Coins", 150);
            yield return new WaitForSecondsRealtime(0.6f);
            // Coins left in the backpack count only stacks in the visible backpack rows, so coins
            // sitting in a purse cell are not included.
            Line("  purse holds " + Wallet.Total(p) + " coins (expected 150), coins left in the backpack "
                + p.GetInventory().GetAllItems().Where(i => State.Prefab(i) == "Coins" && i.m_gridPos.y < EquipRows.Visible(inv)).Sum(i => i.m_stack));
            yield return Snap("13-purse");

            // Clicar abre o divisor
            PursePlate purse = Module.CurrentSheet?.Purse;
            // With no sheet or purse this does nothing, and the report then shows the split dialog
            // as closed.
            purse?.Press();
            yield return new WaitForSecondsRealtime(1.0f);
            Line("  click: split dialog open " + (purse != null && purse.SplitOpen));
            yield return Snap("13-purse-split");
            // The split dialog is closed explicitly before the death step.
            gui.HideSplitDialog();
            yield return new WaitForSecondsRealtime(0.4f);

            yield return Say("14. The purse is kept on death: its coins never go into the grave", 1f);
            gui.Hide();
            yield return new WaitForSecondsRealtime(0.6f);
            int before = Wallet.Total(p);
            // Creates the death grave without killing the player, so the purse can be compared
            // before and after.
            p.CreateTombStone();
            yield return new WaitForSecondsRealtime(1.0f);
            // The tombstone nearest the player is taken to be the one just created.
            TombStone ts = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None)
                .OrderBy(t => (t.transform.position - p.transform.position).sqrMagnitude).FirstOrDefault();
            // A count of -1 means no tombstone was found.
            int coinsInTomb = ts ? ts.GetComponent<Container>().GetInventory().GetAllItems().Where(i => State.Prefab(i) == "Coins").Sum(i => i.m_stack) : -1;
            Line("  purse before " + before + ", after " + Wallet.Total(p) + ", coins in the grave " + coinsInTomb + " (expected " + before + ", " + before + ", 0)");
            if (ts) { ZNetScene.instance.Destroy(ts.gameObject); }   // não deixa lápide para trás no save
            gui.Show(null);
            yield return new WaitForSecondsRealtime(0.6f);
            // The original purse gate comes back once the death check is done.
            Wallet.Gate = gate;

            yield return Say("15. The UI setting turns the whole system off: cells go back to the backpack", 1f);
            ItemDrop.ItemData offChest = Give(p, "ArmorLeatherChest");
            ItemDrop.ItemData offAxe = Give(p, "AxeFlint");
            ((Humanoid)p).EquipItem(offChest, true);
            // The axe goes into the first tool cell, so both an armour cell and a tool cell are
            // occupied when the system is turned off.
            State.Assign(p, Slot.Tool0, offAxe);
            Wallet.Gate = _ => true;
            yield return new WaitForSecondsRealtime(6.0f);
            // The purse plate's top is recorded, or NaN when there is no sheet or purse, for
            // comparison after the system comes back on.
            float purseTopAcross = Module.CurrentSheet?.Purse?.Top ?? float.NaN;
            Line("  before: chest " + Where(p, offChest) + ", axe " + Where(p, offAxe));

            // Counts items whose row is at or beyond the visible backpack rows, that is, items in
            // the equipment rows before the switch-off.
            int sit = inv.GetAllItems().Count(i => i.m_gridPos.y >= EquipRows.Visible(inv));
            gui.Hide();
            yield return new WaitForSecondsRealtime(1.0f);
            Module.Enabled.Value = false;             // é a opção «UI» do Configuration Manager
            yield return new WaitForSecondsRealtime(1.5f);
            gui.Show(null);
            yield return new WaitForSecondsRealtime(1.2f);
            Line("  off, inventory opened again: crafting panel shown " + gui.m_crafting.gameObject.activeInHierarchy + " (expected True)");
            yield return Snap("15-off-crafting");

            // Once the system is off, any item whose row is at or beyond the now smaller height
            // would sit outside the grid, so the expected count is zero.
            int outside = inv.GetAllItems().Count(i => i.m_gridPos.y >= inv.m_height);
            Line("  off: inventory " + inv.m_width + "x" + inv.m_height + ", items that were in cells " + sit
                + ", items outside the grid now " + outside + ", chest at " + offChest.m_gridPos
                + (p.IsItemEquiped(offChest) ? " equipped" : " not equipped") + ", axe at " + offAxe.m_gridPos
                + " (expected 8x4, 0 outside, chest in the backpack and still equipped)");
            yield return Snap("15-off");

            Module.Enabled.Value = true;              // volta já, antes de conferir o restante
            // The seven-second wait gives the rows time to rebuild before the height and the chest
            // cell are checked.
            yield return new WaitForSecondsRealtime(7.0f);
            Line("  on again: inventory " + inv.m_width + "x" + inv.m_height + ", chest " + Where(p, offChest) + " (expected 8x8, chest back in its cell)");
            float purseTopAfter = Module.CurrentSheet?.Purse?.Top ?? float.NaN;
            // The plate top before and after should match. NaN on either side means there was no
            // purse plate to measure.
            Line("  purse plate top before " + purseTopAcross.ToString("0") + ", after " + purseTopAfter.ToString("0")
                + " (expected the same), coins in the purse " + Wallet.Total(p));
            yield return Snap("15-on");
            Wallet.Gate = gate;

            yield return Say("16. Other mods resizing the backpack: our rows never take its cells (t1209)", 1f);
            // Outro mod pode redimensionar a mochila: simula aqui.
            ItemDrop.ItemData before16 = EquipRows.At(p, Slot.Chest);
            int rowsNormal = EquipRows.Visible(inv);
            // The height is set directly to 6, then one row is added, then it is set back to the
            // starting visible row count. Each change is followed by a pause so the row handling
            // can react.
            inv.m_height = 6;
            yield return new WaitForSecondsRealtime(0.6f);
            int rowsWithTwine = EquipRows.Visible(inv);
            inv.m_height = inv.m_height + 1;     // 7: uma linha a mais, como faria outro mod
            yield return new WaitForSecondsRealtime(0.6f);
            int rowsWithLarger = EquipRows.Visible(inv);
            inv.m_height = rowsNormal;
            yield return new WaitForSecondsRealtime(0.6f);
            // Visible is expected to follow the foreign resizes: 6, then 7, then back to the
            // start.
            Line("  backpack rows: start " + rowsNormal + ", set to 6 -> " + rowsWithTwine
                + ", one added -> " + rowsWithLarger + ", back -> " + EquipRows.Visible(inv)
                + "; chest cell still " + (EquipRows.At(p, Slot.Chest) == before16) + " (expected 6, 7, " + rowsNormal + ", True)");
            before16 = null;

            yield return Say("17. The quiver/utility row and the key row open under the panel; keys go into the key row", 1f);
            Give(p, "CryptKey");       // já nasce na cell, em vez de ir para dentro da mochila
            yield return new WaitForSecondsRealtime(0.3f);
            // The key row's first cell is read straight after the give, to see whether the key was
            // placed there.
            ItemDrop.ItemData key17 = EquipRows.At(p, Slot.Key0);
            Line("  crypt key went to the key row: " + (key17 != null && State.Prefab(key17) == "CryptKey"));
            // All three extra rows are opened for a single capture and closed again afterwards.
            Module.AmmoRowOpen = true;
            Module.UtilityRowOpen = true;
            Module.KeyRowOpen = true;
            yield return new WaitForSecondsRealtime(1.0f);
            yield return Snap("17-rows-open");
            Module.AmmoRowOpen = false;
            Module.UtilityRowOpen = false;
            Module.KeyRowOpen = false;

            yield return Say("18. Side plates: S/R/Q to the right of the star, Delete right under the weight (t1220)", 1f);
            // A shared corner buffer for GetWorldCorners, where index 0 is bottom-left and index 2
            // is top-right.
            var c18 = new Vector3[4];
            // The inventory is shown only if its animator reports it as not visible.
            if (!gui.m_animator.GetBool("visible")) { gui.Show(null); }
            yield return new WaitForSecondsRealtime(1.2f);
            // The weight text's parent is measured as the weight plate, and that plate's parent as
            // the panel root holding both trash plates.
            RectTransform wt18 = (RectTransform)gui.m_weight.transform.parent;
            Transform panelRoot18 = wt18.parent;
            Transform otherTrash18 = panelRoot18.Find("Trash");
            RectTransform deleteMode18 = panelRoot18.Find("TrashMode") as RectTransform;
            wt18.GetWorldCorners(c18);
            float panelBottom18 = c18[0].y;
            // The plate height comes from the plate's own corners, taken before the children are
            // scanned.
            float panelHeight18 = c18[2].y - c18[0].y;
            // A moldura de fundo chega ao pé do painel
            foreach (RectTransform rt in wt18.GetComponentsInChildren<RectTransform>(false))
            {
                // Rects of one unit or less are skipped, so zero-size helpers do not pull the
                // bottom edge down.
                if (rt.rect.width <= 1f || rt.rect.height <= 1f) { continue; }
                rt.GetWorldCorners(c18);
                panelBottom18 = Mathf.Min(panelBottom18, c18[0].y);
            }
            Line("  Delete drawn behind the inventory panel like the weight plate: "
                + (deleteMode18 && deleteMode18.GetSiblingIndex() <= wt18.GetSiblingIndex()));
            float deleteTop18 = float.NaN;
            if (deleteMode18)
            {
                deleteMode18.GetWorldCorners(c18);
                // NaN stays in place when there is no Delete plate, and the gap then prints as
                // NaN.
                deleteTop18 = c18[2].y;
            }
            // The gap is measured in plate heights: (panel bottom minus Delete top) divided by
            // plate height. For example, bottom 100, top 90 and height 100 give 0.10.
            Line("  other mod's trash plate shown " + (otherTrash18 && otherTrash18.gameObject.activeInHierarchy)
                + " (expected False); Delete plate gap under the weight " + ((panelBottom18 - deleteTop18) / panelHeight18).ToString("0.00")
                + " plate heights (expected about 0.1)");
            // Scans every active button in the scene. The label comes from TextMeshPro first, then
            // the legacy Text, and is empty otherwise.
            IEnumerable<string> sideNames = UnityEngine.Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude, FindObjectsSortMode.None).Select(btn =>
            {
                string text = btn.GetComponentInChildren<TMPro.TMP_Text>()?.text ?? btn.GetComponentInChildren<Text>()?.text ?? "";
                return (btn, text);
            }).Where(x => x.text == "S" || x.text == "R" || x.text == "Q" || x.text.Contains("★") || x.text.Contains("☆") || x.text.Contains("*")).Select(x =>
            {
                ((RectTransform)x.btn.transform).GetWorldCorners(c18);
                // The button's centre is the midpoint of its bottom-left and top-right corners.
                return x.text + " at " + ((c18[0] + c18[2]) * 0.5f).ToString("0");
            });
            // The query is lazy and only runs here, when Join enumerates it and fills the shared
            // corner buffer once per button.
            Line("  mini buttons: " + string.Join(", ", sideNames));
            yield return Snap("18-side-plates");

            yield return Say("19. Utility items in their own cells, worn at once with the belt; bolts in the arrow cells", 1f);
            // The ammo and utility row states are saved, opened for this step, and restored at its
            // end.
            bool ammoOpenWas = Module.AmmoRowOpen;
            bool utilityOpenWas = Module.UtilityRowOpen;
            Module.AmmoRowOpen = true;
            Module.UtilityRowOpen = true;
            ItemDrop.ItemData beltUtilityItem = Give(p, "BeltStrength");
            ItemDrop.ItemData wishbone = Give(p, "Wishbone");
            ItemDrop.ItemData wisp = Give(p, "Demister");
            yield return new WaitForSecondsRealtime(0.3f);
            ((Humanoid)p).EquipItem(beltUtilityItem, true);      // belt still goes into its own place
            ((Humanoid)p).EquipItem(wishbone, true);
            ((Humanoid)p).EquipItem(wisp, true);
            yield return new WaitForSecondsRealtime(1.5f);
            // Status checks that each item's equip effect is active on the player, so "worn" is
            // tested both by slot and by effect.
            Line("  belt worn " + (((Humanoid)p).m_utilityItem == beltUtilityItem)
                + ", wishbone in its cell " + (EquipRows.At(p, Slot.UtilityWishbone) == wishbone)
                + ", wisp in its cell " + (EquipRows.At(p, Slot.UtilityWisp) == wisp)
                + "; effects: belt " + Status(p, beltUtilityItem) + ", wishbone " + Status(p, wishbone) + ", wisp " + Status(p, wisp)
                + " (expected all True)");
            yield return Snap("19-utility");

            ((Humanoid)p).EquipItem(wishbone, true);          // toggles it off
            yield return new WaitForSecondsRealtime(1.0f);
            Line("  wishbone taken off: in its cell " + (EquipRows.At(p, Slot.UtilityWishbone) == wishbone)
                + ", effect " + Status(p, wishbone) + ", wisp effect " + Status(p, wisp) + " (expected False, False, True)");

            // A fresh stack of bone bolts is checked against the first arrow cell's acceptance
            // rule.
            ItemDrop.ItemData bolts19 = Give(p, "BoltBone", 20);
            yield return new WaitForSecondsRealtime(0.3f);
            Line("  bolts accepted by an arrow cell: " + State.Accepts(Slot.Arrow0, bolts19));
            Module.AmmoRowOpen = ammoOpenWas;
            Module.UtilityRowOpen = utilityOpenWas;
            beltUtilityItem = null; wishbone = null; wisp = null; bolts19 = null;

            yield return Say("20. Another equipment mod installed: ours turns itself off, nothing is lost", 1f);
            ItemDrop.ItemData strayArmour = Give(p, "ArmorLeatherChest");
            ((Humanoid)p).EquipItem(strayArmour, true);          // one of ours worn by hand
            yield return new WaitForSecondsRealtime(1.5f);
            // The total stack count before the foreign mod appears is the baseline for "nothing
            // lost".
            int itemsBefore20 = inv.GetAllItems().Sum(i => i.m_stack);
            // Setting a foreign name makes the module act as if another equipment mod were
            // installed, without loading one.
            Module.TestForeign = "ExtraSlots (test)";
            yield return new WaitForSecondsRealtime(2.0f);
            // Expected: the module turns off, the grid shrinks to 8x4, and the chest stays worn,
            // now in the backpack.
            Line("  on " + Module.On + " (expected False), inventory " + inv.m_width + "x" + inv.m_height
                + ", chest at " + strayArmour.m_gridPos + (((Humanoid)p).IsItemEquiped(strayArmour) ? " equipped" : " not equipped")
                + ", items " + inv.GetAllItems().Sum(i => i.m_stack) + " of " + itemsBefore20 + " (expected 8x4, chest in the backpack and equipped, all kept)");
            // t1287: o outro mod tira a marca e desliga na mesma sequência que
            // a mochila cheia: o chamador vê a posição antiga já trocada e chega
            // a gravar o pedido. Com a marca apagada o pedido tem que ser negado
            bool markSaved = p.m_customData.TryGetValue("selnotix.equipment.v1.rowStart", out string markSavedValue);
            // The marker is removed to reproduce the state where the other mod has already cleared
            // it.
            p.m_customData.Remove("selnotix.equipment.v1.rowStart");
            Vector2i holdSaved = strayArmour.m_gridPos;
            // Moves the chest to column 1 (wrapped by width, so width 8 gives 1 and width 1 gives
            // 0) in row 2, a lower backpack row.
            strayArmour.m_gridPos = new Vector2i(1 % inv.m_width, 2);
            // The same HoldsOurRows query is asked with the foreign name set and then cleared. The
            // expected answers are False and then True.
            bool noMarkWithMod = EquipRows.HoldsOurRows(p, 1);
            Module.TestForeign = null;
            bool yesWithoutMod = EquipRows.HoldsOurRows(p, 1);
            Module.TestForeign = "ExtraSlots (test)";
            // The chest's real position and the foreign name are restored before the marker is
            // written back.
            strayArmour.m_gridPos = holdSaved;
            Line("  t1287: no marker, worn chest in a lower row -> taken for our rows with the other mod " + noMarkWithMod
                + ", without it " + yesWithoutMod + " (expected False, True)");
            // The marker is restored only if it existed to begin with.
            if (markSaved) { p.m_customData["selnotix.equipment.v1.rowStart"] = markSavedValue; }
            Module.TestForeign = null;
            // Clearing the foreign name brings the module back. The seven-second wait lets the
            // chest return to its cell before it is checked.
            yield return new WaitForSecondsRealtime(7.0f);
            Line("  mod gone: on " + Module.On + ", chest " + Where(p, strayArmour) + " (expected True, chest back in its cell)");
            // Lota o que restou das linhas normais: assim um item que ela jogue
            // para fora chega nas linhas do fim, onde a nossa faixa está
            var fillerT3 = new List<ItemDrop.ItemData>();
            // Every empty visible backpack position is filled with single wood, so anything pushed
            // out of place can only land in the end rows that hold the equipment band.
            for (int r19 = 0; r19 < EquipRows.Visible(inv); r19++)
            {
                for (int c19 = 0; c19 < inv.m_width; c19++)
                {
                    if (inv.GetItemAt(c19, r19) == null)
                    {
                        // This AddItem overload places the wood directly at the given cell, unlike
                        // Give.
                        ItemDrop.ItemData piece = inv.AddItem("Wood", 1, 1, 0, default, "", new Vector2i(c19, r19), false, false, true);
                        if (piece != null) { fillerT3.Add(piece); }
                    }
                }
            }
            // The stack total before the second foreign install is what the following check
            // compares against.
            int countT3 = inv.GetAllItems().Sum(i => i.m_stack);
            // Agora a outra instalação: rearruma por cima do que estava certo
            Module.TestForeign = "AzuEPI (test)";
            yield return new WaitForSecondsRealtime(2.0f);
            // The expected result is that every stack is kept and the chest is still in the
            // inventory and worn.
            Line("  t1287: full backpack, other mod on -> items " + inv.GetAllItems().Sum(i => i.m_stack) + " of " + countT3
                + ", chest " + (inv.ContainsItem(strayArmour) ? "kept" : "LOST") + (((Humanoid)p).IsItemEquiped(strayArmour) ? ", equipped" : ", not equipped")
                + " (expected all kept, kept, equipped)");
            Module.TestForeign = null;
            // The filler is removed after the foreign name is cleared, and the wait lets the rows
            // settle again.
            foreach (ItemDrop.ItemData piece in fillerT3) { inv.RemoveItem(piece); }
            yield return new WaitForSecondsRealtime(7.0f);
            strayArmour = null;

            yield return Say("21. The quick stack mod leaves our cells alone (t1238)", 1f);
            Type qsCompat = AccessTools.TypeByName("QuickStackStore.CompatibilitySupport");
            // The method is looked up only when the compatibility type exists. Either lookup
            // failing results in the not-installed line.
            System.Reflection.MethodInfo qsIsSlot = qsCompat == null ? null
                : AccessTools.Method(qsCompat, "IsEquipOrQuickSlot");
            if (qsIsSlot == null)
            {
                Line("  the quick stack mod is not installed: nothing to check");
            }
            else
            {
                Vector2i foodCell21 = EquipRows.Pos(inv, Slot.Food0);
                // Arguments are passed in the order height, width, position. The food cell is
                // expected to count as an equipment slot.
                bool foodSkipped = (bool)qsIsSlot.Invoke(null, new object[] { inv.m_height, inv.m_width, foodCell21 });
                // Cell (3,1) lies in the ordinary backpack and is expected not to count.
                bool bagSkipped = (bool)qsIsSlot.Invoke(null, new object[] { inv.m_height, inv.m_width, new Vector2i(3, 1) });
                Line("  food cell counts as an equipment slot for it " + foodSkipped + ", a backpack cell " + bagSkipped + " (expected True, False)");
            }

            yield return Say("22. Upgrading a worn item keeps it worn (t1229)", 1f);
            ItemDrop.ItemData t3Helmet = Give(p, "HelmetBronze");
            ((Humanoid)p).EquipItem(t3Helmet, true);
            yield return new WaitForSecondsRealtime(1.5f);
            // The helmet's own recipe is used as an upgrade recipe for this item.
            Recipe t3Recipe = ObjectDB.instance.GetRecipe(t3Helmet);
            // The crafting panel's private fields are set through reflection as if the upgrade had
            // been picked in the crafting list, with variant 0.
            Traverse t3Craft = Traverse.Create(gui);
            t3Craft.Field("m_craftRecipe").SetValue(t3Recipe);
            t3Craft.Field("m_craftUpgradeItem").SetValue(t3Helmet);
            t3Craft.Field("m_craftVariant").SetValue(0);
            // The no-cost flag is saved and set, so the upgrade needs no materials. It is restored
            // after the try, including when crafting throws.
            bool noCost22 = p.m_noPlacementCost;
            p.m_noPlacementCost = true;
            int qualityBefore22 = t3Helmet.m_quality;
            try
            {
                // Reflection wraps any exception from DoCrafting, which is why the handler reports
                // InnerException's message.
                AccessTools.Method(typeof(InventoryGui), "DoCrafting").Invoke(gui, new object[] { p });
            }
            catch (Exception ex)
            {
                Line("  crafting threw " + ex.InnerException?.Message);
            }
            p.m_noPlacementCost = noCost22;
            yield return new WaitForSecondsRealtime(1.5f);
            // The currently worn helmet is read instead of the old handle, so the check holds
            // whether the upgrade kept or replaced the item instance.
            ItemDrop.ItemData t3HelmetNow = p.m_helmetItem;
            Line("  helmet quality " + qualityBefore22 + " -> " + (t3HelmetNow != null ? t3HelmetNow.m_quality : -1)
                + ", worn " + (t3HelmetNow != null && State.Prefab(t3HelmetNow) == "HelmetBronze")
                + ", in its cell " + (t3HelmetNow != null && t3HelmetNow.m_gridPos == EquipRows.Pos(inv, Slot.Helmet)) + " (expected +1, True, True)");
            t3Helmet = null;

            yield return Say("23. Public API: cells, positions, change events, another mod hosting the window", 1f);
            var t4changed = new List<string>();
            // The handler collects every area name from each change event. The report later lists
            // the names without duplicates.
            System.Action<string[]> onChangedT4 = areas => t4changed.AddRange(areas);
            Selnotix.Api.Pov.Changed += onChangedT4;
            // The API's view of the helmet cell and the food.0 position are compared with the worn
            // helmet and EquipRows.Pos.
            ItemDrop.ItemData helmetViaApi = Selnotix.Api.Equipment.ItemIn(p, "helmet");
            Vector2i foodPosApi = Selnotix.Api.Equipment.GridPosition(p, "food.0");
            Line("  version 1.14.0, has equipment.host " + Selnotix.Api.Pov.Has("equipment.host")
                + ", cells " + Selnotix.Api.Equipment.Cells.Count
                + ", helmet via API = worn helmet " + (helmetViaApi == p.m_helmetItem)
                + ", food.0 at " + foodPosApi + " = cell " + (foodPosApi == EquipRows.Pos(inv, Slot.Food0))
                + ", food.0 key " + Selnotix.Api.Equipment.KeyLabel("food.0"));

            ItemDrop.ItemData apiFood = Give(p, "CookedMeat", 3);
            yield return new WaitForSecondsRealtime(0.3f);
            // Food goes into food.0 through the API, which should raise change events that the
            // handler records.
            bool apiPut = Selnotix.Api.Equipment.Put(p, "food.0", apiFood);
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  put meat into food.0 via API " + apiPut + ", change events: " + string.Join(",", t4changed.Distinct()));

            Selnotix.Api.Equipment.Host("selftest.host");                    // outro mod pede o ecrã
            yield return new WaitForSecondsRealtime(1.0f);
            // Both values are read while the window is hosted elsewhere: the sheet should be gone
            // and crafting should be shown.
            bool closed = Module.CurrentSheet == null;
            bool only = gui.m_crafting.gameObject.activeInHierarchy;
            // Passing null releases hosting, so the sheet is expected to return.
            Selnotix.Api.Equipment.Host(null);
            yield return new WaitForSecondsRealtime(1.2f);
            Line("  hosted: our window gone " + closed + ", crafting shown " + only + "; released: window back " + (Module.CurrentSheet != null) + " (expected True, True, True)");
            // The handler is detached before its list is dropped, so later events do not reach it.
            Selnotix.Api.Pov.Changed -= onChangedT4;
            t4changed = null; onChangedT4 = null;
            apiFood = null;

            yield return Say("24. Public API: progress, build, crafting, skills, creatures, difficulty, events", 1f);
            // Counter tallies level-up and stat events while the tree XP grant is made.
            var events = new Counter();
            Selnotix.Api.Events.LevelUp += events.OnLevelUp;
            Selnotix.Api.Events.StatsChanged += events.OnStatsChanged;

            int levelBefore = Selnotix.Api.Progression.Level;
            // Grants one more than the amount needed for the next level, for example 501 when 500
            // is needed, so at least one level-up is expected.
            bool granted = Selnotix.Api.Grant.TreeXp(Selnotix.Api.Progression.XpToNextLevel + 1f, Selnotix.Api.XpKind.Combat, "selftest");
            yield return new WaitForSecondsRealtime(0.5f);
            Line("  tree xp granted " + granted + ": level " + levelBefore + " -> " + Selnotix.Api.Progression.Level
                + ", LevelUp events " + events.ups + ", StatsChanged " + (events.stats > 0));

            // Both handlers are detached as soon as the grant has been checked.
            Selnotix.Api.Events.LevelUp -= events.OnLevelUp;
            Selnotix.Api.Events.StatsChanged -= events.OnStatsChanged;

            double smithXpBefore = Selnotix.Api.Crafting.TotalXp;
            // The smith grant is checked against the total craft XP before and after, and an
            // unknown profession should be refused, which prints as True.
            bool granted25 = Selnotix.Api.Grant.ProfessionXp("smith", 10);
            Line("  professions " + Selnotix.Api.Crafting.Professions.Count
                + ", smith xp granted " + granted25 + ", craft xp " + smithXpBefore.ToString("0")
                + " -> " + Selnotix.Api.Crafting.TotalXp.ToString("0")
                + ", unknown profession refused " + !Selnotix.Api.Grant.ProfessionXp("nobody", 10));

            Line("  build: path " + (Selnotix.Api.Build.Path ?? "-") + ", class " + (Selnotix.Api.Build.AscendancyClass ?? "-")
                + ", mastery categories " + Selnotix.Api.Build.Masteries.Count);

            // Skill type 7777 is cast from a number outside the named vanilla skills and stands
            // for a modded skill. A vanilla skill must not be exemptible.
            Line("  skills frozen " + Selnotix.Api.SkillFreeze.Frozen
                + ", vanilla Swords exempt refused " + !Selnotix.Api.SkillFreeze.Exempt(Skills.SkillType.Swords)
                + ", modded skill 7777 exempt " + Selnotix.Api.SkillFreeze.Exempt((Skills.SkillType)7777));

            Line("  difficulty " + Selnotix.Api.Difficulty.PresetTitle + " (" + Selnotix.Api.Difficulty.Preset + "), vanilla combat " + Selnotix.Api.Difficulty.VanillaCombat
                + ", modifiers known " + Selnotix.Api.Creatures.Modifiers.Count
                + ", meadows level " + Selnotix.Api.Creatures.BiomeLevel(Heightmap.Biome.Meadows));

            // Um ser de 2 estrelas: raridade, nível e o fator de dano
            GameObject boarPrefab = ZNetScene.instance.GetPrefab("Boar");
            // Spawned six units in front of the player, so it is on screen and close enough for
            // the creature queries.
            Character boar = UnityEngine.Object.Instantiate(boarPrefab, p.transform.position + p.transform.forward * 6f, Quaternion.identity).GetComponent<Character>();
            boar.SetLevel(3);
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  boar 2 stars: rarity " + Selnotix.Api.Creatures.RarityOf(boar) + ", stars " + Selnotix.Api.Creatures.Stars(boar)
                + ", modifiers [" + string.Join(",", Selnotix.Api.Creatures.ModifiersOf(boar)) + "], level " + Selnotix.Api.Creatures.Level(boar)
                + ", damage x" + Selnotix.Api.Creatures.DamageFactor(boar).ToString("0.00"));

            // Um ser que a API manda deixar em paz
            Selnotix.Api.Creatures.LeaveAlone("Wolf", "selftest");
            // After Wolf is added to the leave-alone list, a level 3 wolf is expected to report
            // Common with no modifiers and a damage factor of 1.
            GameObject wolfPrefab = ZNetScene.instance.GetPrefab("Wolf");
            Character wolf = UnityEngine.Object.Instantiate(wolfPrefab, p.transform.position + p.transform.forward * 9f, Quaternion.identity).GetComponent<Character>();
            wolf.SetLevel(3);
            yield return new WaitForSecondsRealtime(1.5f);
            Line("  wolf left alone: rarity " + Selnotix.Api.Creatures.RarityOf(wolf) + ", modifiers " + Selnotix.Api.Creatures.ModifiersOf(wolf).Count
                + ", damage x" + Selnotix.Api.Creatures.DamageFactor(wolf).ToString("0.00") + " (expected Common, 0, x1.00)");

            // Both creatures are destroyed through the network scene. The Unity bool check skips
            // any that are already gone.
            foreach (Character c in new[] { boar, wolf }) { if (c) { ZNetScene.instance.Destroy(c.gameObject); } }

            // Uma espada rara com encaixe, sigilo e corrupção
            ItemDrop.ItemData apiSword = Give(p, "SwordIron");
            if (apiSword != null)
            {
                // The unidentified flag and any existing gear data are removed, so Generate starts
                // from a plain item.
                if (Identify.Unidentified(apiSword)) { apiSword.m_customData.Remove("pt.unid"); }
                apiSword.m_customData.Remove("pt.gear");
                // A fixed seed of 3 with level 80 and Rare rarity rolls the same affixes on every
                // run.
                LootRoller.Generate(apiSword, 80, ItemRarity.Rare, 0f, new System.Random(3), "selftest", out string why);
                ItemSockets.Add(apiSword, 'r');
                ItemSockets.Insert(apiSword, "PT_SigilOfFire");
                ItemCorruption.Set(apiSword);
                // Affixes are read after sockets, sigil and corruption are added, so the report
                // reflects the finished item.
                IReadOnlyList<Selnotix.Api.AffixInfo> affs = Selnotix.Api.Items.Affixes(apiSword);
                Line("  apiSword: rarity " + Selnotix.Api.Items.RarityOf(apiSword) + ", level " + Selnotix.Api.Items.ItemLevel(apiSword)
                    + ", identified " + Selnotix.Api.Items.IsIdentified(apiSword) + ", corrupted " + Selnotix.Api.Items.IsCorrupted(apiSword)
                    + ", sockets " + string.Join(",", Selnotix.Api.Items.Sockets(apiSword).Select(x => x.Kind + ":" + (x.Sigil ?? "-")).ToArray()));
                foreach (Selnotix.Api.AffixInfo a in affs)
                {
                    // Each affix line shows its place, id, tier, rolled value and range, whether
                    // it is local, its text, and its stat parts with any subjects joined by "+".
                    Line("    " + a.Place + " " + a.Id + " " + a.Tier + ": " + a.Value + " in " + a.Min + "-" + a.Max + (a.Local ? " (local)" : "") + " = " + a.Text
                        + " [" + string.Join("; ", a.Stats.Select(st => st.Stat + " " + st.Form + " " + st.Value + (st.Subjects.Count > 0 ? " " + string.Join("+", st.Subjects.ToArray()) : "")).ToArray()) + "]");
                }
            }

            // Implícitos do cinto
            ItemDrop.ItemData plainsBelt = Give(p, "PT_BeltPlains", 1);
            if (plainsBelt != null)
            {
                // Each implicit is listed with its id, value, range and text.
                Line("  belt implicits: " + string.Join(", ", Selnotix.Api.Items.Implicits(plainsBelt).Select(x => x.Id + " " + x.Value + " (" + x.Min + "-" + x.Max + ") " + x.Text).ToArray()));
            }

            yield return Say("Check finished", 2f);
            // The inventory is hidden before the report is written, ending the run with the screen
            // closed.
            gui.Hide();
            p.SetGodMode(godWas);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "veq-report.txt"), report.ToString());
            try { File.Delete(Trigger); } catch { }
        }

        // O efeito de status do item está ativo no jogador
        private static bool Status(Player p, ItemDrop.ItemData it)
        {
            // The Unity null check on the equip effect means an item without one reports false.
            return it != null && it.m_shared.m_equipStatusEffect
                && p.GetSEMan().HaveStatusEffect(it.m_shared.m_equipStatusEffect.NameHash());
        }

        /// <summary>
        /// Counts events for step 24. Its methods match the event signatures, so they can be
        /// attached and later detached by the same reference.
        /// </summary>
        private sealed class Counter
        {
            public int ups;
            public int stats;
            /// <summary>
            /// The level argument is ignored; only the number of calls matters.
            /// </summary>
            public void OnLevelUp(int _) { ups++; }
            public void OnStatsChanged() { stats++; }
        }
    }
}
