/*
 * Draws a forge face into the vanilla bench window's crafting area while the local player views a
 * runic anvil container, and takes it down again when the inventory hides. A postfix on
 * InventoryGui.Update calls Refresh every frame. Refresh builds the window when needed, hides the
 * vanilla pieces, runs Animate every frame and runs Draw at most every 0.12 s, or at once when
 * next is set to zero. Prefix patches on take-all, item selection and drop-outside send item moves
 * through Anvil.Do and the anvil's stock. Cell clicks and the forge, repair and upgrade buttons
 * also run inside Anvil.Do and then redraw, while the chosen array and the seen snapshots carry
 * state from one draw to the next until Restore clears them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jotunn.Managers;
using PassiveTree.RunicCraft;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The Runic Anvil's forge face, drawn into the vanilla bench window's crafting area while
    // an anvil is being viewed, and put away again when the inventory closes.
    public static class RunicAnvilWindow
    {
        static RectTransform window;  // null until the first bench is opened
        static Container shown;        // the anvil this window is currently drawing
        /// <summary>
        /// Refresh skips Draw until unscaled time reaches this; setting it to zero, as every action
        /// handler does, forces a full draw on the next frame.
        /// </summary>
        static float next;             // when the next full draw is due

        /// <summary>
        /// All of these are created by Build and rewritten by Draw. Some texts are built inactive
        /// but are still filled, and forgeTip's tooltip text is assembled from the touch and chance
        /// lines.
        /// </summary>
        static Cell targetCell;
        static TMP_Text title, potentialText, actionText, touchText, costText, chanceText, whyText;
        static TMP_Text buttonLabel, upgradeLabel, repairLabel;
        static Image potentialBar, potentialFill, potentialCost, backdrop;
        static Button forge, upgrade, repair;
        static UITooltip forgeTip, upgradeTip, repairTip;
        /// <summary>
        /// Each local handler pushes this 0.6 s ahead of now; Diff compares it with the current
        /// unscaled time to decide whether a change it notices plays the placement sound.
        /// </summary>
        static float mineUntil;        // our own action: its changes make no second sound
        /// <summary>
        /// Say fills toast, toastUntil and toastColor; while toastUntil lies ahead, Draw shows the
        /// toast in whyText in place of the usual reason or risk line.
        /// </summary>
        static string toast;
        static float toastUntil;
        static Color toastColor;

        /// <summary>
        /// False before the first Build and after Restore, because Restore deactivates the window
        /// without destroying it.
        /// </summary>
        internal static bool Visible => window != null && window.gameObject.activeInHierarchy;

        /// <summary>
        /// What a cell is follows from its fields: Target for the item being worked, Slot at zero
        /// or above for the four choice slots, and Id for stock cells. Both a pointer click and a
        /// drop go to Click, and a drop counts as a left click, so dragging onto a cell behaves
        /// like clicking it while holding the item.
        /// </summary>
        public sealed class Cell : MonoBehaviour, IPointerClickHandler, IDropHandler
        {
            internal string Id;        // stock cells: alloy or glyph id; null on the target cell
            internal bool Target;
            internal int Slot = -1;    // forge-order choice slots
            internal float Pop;        // 1 right after the value changed, fading to 0
            internal Color PopColor;
            internal Image Icon, Frame;
            internal TMP_Text Number;
            internal UITooltip Tip;
            internal InventoryElement Element;
            /// <summary>
            /// The scale MakeCell gave the cell; Animate swells the cell relative to it and sets it
            /// back exactly when Pop reaches zero.
            /// </summary>
            internal Vector3 Base;
            /// <summary>
            /// The frame colour when the cell is not popping. Draw sets it for choice slots only,
            /// so stock cells and the target cell keep it clear.
            /// </summary>
            internal Color Rest = Color.clear;

            public void OnPointerClick(PointerEventData e) => Click(this, e.button);

            public void OnDrop(PointerEventData e) => Click(this, PointerEventData.InputButton.Left);
        }

        /// <summary>
        /// The modifier id placed in each of the four choice slots, or null. Draw reloads the slots
        /// the anvil owns from Anvil.Slots on each draw, but keeps the crafter's extra slots as
        /// they are locally. TryChoose refuses an id that is already placed.
        /// </summary>
        static readonly string[] chosen = new string[4];
        /// <summary>
        /// Filled by Build in order: the four choice slots by index, then stock cells row by row.
        /// Draw and Diff index slotCells with the same index as chosen.
        /// </summary>
        static readonly List<Cell> slotCells = new List<Cell>();
        static readonly List<Cell> stockCells = new List<Cell>();

        // The potential the player is watching drain: it walks toward the real value instead
        // of jumping, so a forge reads as spending, not as a redraw.
        static float shownPotential = -1f;
        /// <summary>
        /// The state at the last Diff: the stock count as text for each stock cell, and KeyOf of
        /// the target stored under targetCell. When targetCell has no entry, the next Diff is
        /// treated as the first and nothing pops.
        /// </summary>
        static readonly Dictionary<Cell, string> seen = new Dictionary<Cell, string>();
        /// <summary>
        /// The chosen array as it was at the last Diff. Fly uses it to find the slot a spent
        /// modifier left from, even after ForgeNow has already cleared that slot.
        /// </summary>
        static readonly string[] seenChosen = new string[4];
        /// <summary>
        /// Icons in flight, tracked so that Restore can destroy any that are still moving; Animate
        /// drops entries whose objects have already destroyed themselves.
        /// </summary>
        static readonly List<RectTransform> flying = new List<RectTransform>();

        /// <summary>
        /// Moves a copied icon from one point to another over 0.45 s of unscaled time, arcing
        /// upward, shrinking and fading, and then destroys its own object.
        /// </summary>
        sealed class Flight : MonoBehaviour
        {
            Vector3 a, b;
            float t;
            Image img;

            public void Go(Vector3 from, Vector3 to)
            {
                a = from;
                b = to;
                img = GetComponent<Image>();
            }

            void Update()
            {
                // t grows by one over 0.45 s, using unscaled time so the flight keeps moving when
                // the game's time scale changes.
                t += Time.unscaledDeltaTime / 0.45f;
                // Ease-out curve: at t = 0.5, e = 1 − 0.5 × 0.5 = 0.75, so the icon covers most of
                // the distance early and settles into the target.
                float e = 1f - (1f - Mathf.Min(1f, t)) * (1f - Mathf.Min(1f, t));
                // The sine term lifts the path by up to 18 units at e = 0.5 and brings it back to
                // the straight line at both ends.
                transform.position = Vector3.Lerp(a, b, e) + Vector3.up * Mathf.Sin(e * Mathf.PI) * 18f;
                transform.localScale = Vector3.one * Mathf.Lerp(1f, 0.45f, e);
                // Alpha is 1 − e², so the icon is still at 0.44 alpha when it is three quarters of
                // the way there.
                if (img != null) img.color = new Color(1f, 1f, 1f, 1f - e * e);
                if (t >= 1f) Destroy(gameObject);
            }
        }

        /// <summary>
        /// A Harmony priority this low makes this postfix run after postfixes with a higher
        /// priority, so the window is placed after they have changed the same Update.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Update")]
        static class Tick
        {
            [HarmonyLib.HarmonyPriority(-11)]
            static void Postfix(InventoryGui __instance) => Refresh(__instance);
        }

        /// <summary>
        /// Closing the inventory uncovers the vanilla pieces and clears every piece of per-anvil
        /// state.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "Hide")]
        static class Hide
        {
            static void Postfix() => Restore();
        }

        /// <summary>
        /// Returning false skips the vanilla take-all for anvil containers only; any other
        /// container goes through unchanged.
        /// </summary>
        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "OnTakeAll")]
        static class TakeAll
        {
            // Take all on the anvil goes through the anvil's own protocol: its whole stock
            // moves into the bag.
            static bool Prefix(InventoryGui __instance)
            {
                Container c = __instance.m_currentContainer;
                if (!Anvil.Is(c)) return true;
                // Any held drag is dropped first, so the moved items cannot be left under the
                // cursor.
                __instance.SetupDragItem(null, null, 1);
                Anvil.Do(c, () =>
                {
                    // The callback may run after the request has been sent away, so the anvil is
                    // checked again before its stock is emptied.
                    if (!Anvil.Open(c)) return;
                    mineUntil = Time.unscaledTime + 0.6f;
                    Inventory mine = Player.m_localPlayer.GetInventory();
                    // Iterates a copy of the item list, so the anvil's inventory can change while
                    // items move out of it.
                    foreach (ItemDrop.ItemData it in c.GetInventory().GetAllItems().ToArray())
                        mine.MoveItemToThis(c.GetInventory(), it);
                    next = 0f;
                });
                return false;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "OnSelectedItem")]
        static class Deposit
        {
            // A stockable item moved from the bag or dropped on the anvil's grid while the
            // anvil is open goes straight into its stock.
            static bool replay;

            [HarmonyLib.HarmonyPriority(821)] // ahead of every other mod's prefix
            static bool Prefix(InventoryGui __instance, InventoryGrid grid, ItemDrop.ItemData item,
                Vector2i pos, InventoryGrid.Modifier mod)
            {
                // An anvil that is present but not being viewed swallows the click and drops any
                // drag, so its grid cannot be worked behind the window.
                Container c = __instance.m_currentContainer;
                if (Anvil.Is(c) && !Anvil.Viewing(c))
                {
                    __instance.SetupDragItem(null, null, 1);
                    return false;
                }
                // On a client that doesn't own the anvil, a click that touches it is replayed
                // inside the anvil's protocol.
                if (Anvil.Is(c) && !replay && !c.IsOwner() &&
                    (grid == __instance.m_containerGrid || mod == InventoryGrid.Modifier.Move
                     || __instance.m_dragInventory == c.GetInventory()))
                {
                    InventoryGui gui = __instance;
                    Anvil.Do(c, () =>
                    {
                        // While replay is set, the replayed OnSelectedItem re-enters this prefix
                        // and skips this branch. The finally clears the flag even if the replayed
                        // call throws.
                        replay = true;
                        try { gui.OnSelectedItem(grid, item, pos, mod); }
                        finally { replay = false; }
                    });
                    return false;
                }
                // Vanilla handles the click when the anvil is not open for this player or when
                // identification is armed.
                if (!Anvil.Open(c) || Identify.Armed) return true;
                // A move-click (Ctrl) on a bag item with nothing held deposits the whole stack
                // into the stock. Other clicks fall through.
                if (grid == __instance.m_playerGrid && __instance.m_dragItem == null
                    && mod == InventoryGrid.Modifier.Move)
                {
                    if (item?.m_dropPrefab != null && Defs.Stockable(item.m_dropPrefab.name))
                    {
                        mineUntil = Time.unscaledTime + 0.6f;
                        if (Anvil.Deposit(c, grid.GetInventory(), item, item.m_stack)) JewelSfx.Place();
                        next = 0f;
                        return false;
                    }
                }
                // Dropping a held stockable item on the anvil's grid deposits the dragged amount.
                // The drag is cleared only when the deposit succeeds, so a refused deposit leaves
                // the item in hand.
                if (grid == __instance.m_containerGrid && __instance.m_dragItem?.m_dropPrefab != null &&
                    Defs.Stockable(__instance.m_dragItem.m_dropPrefab.name))
                {
                    mineUntil = Time.unscaledTime + 0.6f;
                    if (Anvil.Deposit(c, __instance.m_dragInventory, __instance.m_dragItem, __instance.m_dragAmount))
                        __instance.SetupDragItem(null, null, 1);
                    next = 0f;
                    return false;
                }
                return true;
            }
        }

        [HarmonyLib.HarmonyPatch(typeof(InventoryGui), "OnDropOutside")]
        static class DropOutside
        {
            // An item dragged out of the anvil can only leave through the anvil, not onto
            // the ground.
            static bool Prefix(InventoryGui __instance)
            {
                // Vanilla runs unless all three hold: the container is an anvil, it is not Open,
                // and the drag came from its inventory. Only then is the drag cancelled instead of
                // dropping the item on the ground.
                Container c = __instance.m_currentContainer;
                if (!Anvil.Is(c) || Anvil.Open(c)
                    || __instance.m_dragInventory != c.GetInventory()) return true;
                __instance.SetupDragItem(null, null, 1);
                return false;
            }
        }

        /// <summary>
        /// These palette properties return a new Color on each call; the code reads them but never
        /// stores them.
        /// </summary>
        static Color Gold => new Color(1f, 0.86f, 0.55f);
        static Color Body => new Color(0.92f, 0.88f, 0.8f);
        static Color Dim => new Color(0.65f, 0.62f, 0.56f);
        static Color Bad => new Color(1f, 0.45f, 0.38f);
        static Color Good => new Color(0.6f, 0.95f, 0.65f);
        static Color Rune => new Color(0.45f, 0.85f, 1f);

        /// <summary>
        /// Per-frame entry from the Update postfix. The order matters: the window is built and
        /// attached first, then the vanilla parts are hidden, then the anvil is reloaded, then the
        /// cells animate, and only then comes the throttled full draw.
        /// </summary>
        internal static void Refresh(InventoryGui gui)
        {
            Container c = gui.m_currentContainer;
            // Leaving the anvil view, or closing the inventory, restores everything once. The
            // check keeps Restore from running again on every frame after that.
            if (!InventoryGui.IsVisible() || !Anvil.Viewing(c))
            {
                if (shown != null || (window != null && window.gameObject.activeSelf)) Restore();
                return;
            }

            RectTransform host = gui.m_crafting;
            float space = gui.m_containerGrid.m_elementSpace;
            // Rebuilt when there is no window yet, when the crafting area it hangs from is a
            // different object, or when the grid's element spacing has changed since the last
            // build, because every cell size comes from that spacing.
            if (window == null || window.parent != host || !Mathf.Approximately(builtSpace, space))
                Build(gui, host, space);

            // Switching straight to another anvil clears the previous anvil's picks and snapshots
            // before the new one is shown.
            if (shown != c)
            {
                Restore();
                shown = c;
                window.gameObject.SetActive(true);
                next = 0f;
            }

            // Reapplied every frame. Cover only records each object's original state the first
            // time, so hiding again here cannot overwrite the state that Uncover will restore.
            window.SetAsLastSibling();
            Cover(host, hidden, Covered);
            gui.m_container.gameObject.SetActive(false);
            if (gui.m_craftingStationName != null)
                gui.m_craftingStationName.text = Localization.instance.Localize(L.Id("piece.runicanvil.name", "Runic Anvil"));

            // Reload and TickLease run each frame, before any drawing, so Draw and the click
            // handlers see the anvil's latest state.
            Anvil.Reload(c);
            Anvil.TickLease();
            // A failed lease is shown once as a toast and then cleared, and a redraw is forced so
            // that the toast appears at once.
            if (Anvil.LeaseFailed != null)
            {
                Say(Anvil.LeaseFailed, Bad);
                Anvil.LeaseFailed = null;
                next = 0f;
            }
            Animate(c);
            // With 0.12 s between draws, the full draw runs about eight times a second, while the
            // bar and the pops move smoothly every frame.
            if (Time.unscaledTime < next) return;  // the animation runs every frame
            next = Time.unscaledTime + 0.12f;
            Draw(c);
        }

        /// <summary>
        /// Rebuilds every text, icon and button state from the anvil's stock and the crafting plan,
        /// then hands over to Diff for pops and flights. Handlers call it before they act, so
        /// chosen matches the anvil, and again after they act.
        /// </summary>
        static void Draw(Container c)
        {
            Anvil.Store store = c.GetComponent<Anvil.Store>();
            Craft.Crafter me = Craft.Me();
            int stage = Anvil.StageOf(c);
            // The slots come from two sources: the anvil's stage gives own, and the crafter adds
            // ExtraSlots beyond it.
            int own = Anvil.SlotsOf(c);
            int extra = me.ExtraSlots;
            int total = own + extra;

            // Example with own = 2 and extra = 1: slots 0 and 1 are copied from the anvil, slot 2
            // keeps its local pick, and slot 3 is cleared because it lies beyond total.
            string[] saved = Anvil.Slots(c);
            for (int i = 0; i < own && i < chosen.Length; i++) chosen[i] = saved[i];
            for (int i = 0; i < chosen.Length; i++)
                if (i >= total) chosen[i] = null;

            // Any id whose stock can no longer cover the number of slots it fills is taken out
            // everywhere. The ids are copied to an array first, because Unchoose changes chosen
            // during the loop.
            foreach (string id in chosen.Where(x => x != null).Distinct().ToArray())
                if (store.Count(id) < Chosen(id)) Unchoose(id);
            // The checked picks are written back to the anvil, so the stock check above also
            // applies to the anvil's saved slots.
            Push(c);

            // Stage name, then the slot count against the largest count in SlotsByStage; "+1" is
            // appended whenever the crafter has extra slots.
            title.text = "<color=#9fd8ff>" + Anvil.StageName(stage) + "</color>  <size=80%><color=#a49c8c>"
                + string.Format(L.Id("runic.ui.slots-n", "{0} of {1} slots"), own, Defs.SlotsByStage[Defs.SlotsByStage.Length - 1])
                + (extra > 0 ? " +1" : "") + "</color></size>";

            // An empty target shows the placing hint as its tooltip; a stack of more than one
            // shows its count.
            ItemDrop.ItemData item = Anvil.Target(c);
            Bind(targetCell, item, item == null ? L.Id("runic.ui.target", "Place an item here") : null);
            targetCell.Number.text = item != null && item.m_stack > 1 ? item.m_stack.ToString() : "";
            PassiveTree.Loot.ItemSockets.Sync(targetCell.Element, item);

            // One plan built from the target, the filled slots, the slot total and the crafter
            // supplies every line, cost, chance and reason below.
            Craft.Plan p = Craft.Prepare(item, chosen.Where(x => x != null).ToList(), total, me);
            bool eligible = item != null && Potential.Eligible(item);
            // Three cases: no item gives a bare label, an eligible item gives current over max,
            // and any other item says it has no potential.
            potentialText.text = item == null ? L.Id("runic.ui.potential-none", "Potential")
                : eligible
                    ? string.Format(L.Id("runic.ui.potential", "Potential {0} / {1}"), p.Current, p.Max)
                    : "<color=#a49c8c>" + L.Id("runic.ui.potential-na", "No potential: this item is not crafted with runes") + "</color>";
            // Only set on the first draw after Restore, so the bar starts at the real value
            // instead of draining from the previous anvil's.
            if (shownPotential < 0f) shownPotential = eligible ? p.Current : 0;

            // Each slot is open (below total), locked (a crafter-only slot beyond the anvil's own)
            // or closed. Example with own 2 and total 3: slots 0 and 1 are open with a clear
            // frame, slot 2 has a blue frame, and slot 3 shows the padlock.
            for (int i = 0; i < slotCells.Count; i++)
            {
                Cell cell = slotCells[i];
                bool open = i < total;
                bool locked = i >= own && i < total;
                cell.gameObject.SetActive(true);
                string id = open ? chosen[i] : null;
                ItemDrop.ItemData stack = id != null ? Anvil.Sample(id) : null;
                string empty = !open ? null : locked ? L.Id("runic.ui.slot-personal", "Runecarver's own slot: an alloy or a glyph")
                    : L.Id("runic.ui.slot", "Alloy or glyph: Ctrl+click it in the stock below");
                // A closed slot past the highest stage's count needs the mastery. Otherwise it
                // names the stage whose index equals the slot index, capped at the last stage:
                // slot 2 opens with stage 2, because stage s has s + 1 slots.
                if (!open && i >= Defs.SlotsByStage[Defs.SlotsByStage.Length - 1])
                    empty = L.Id("runic.ui.slot-mastery", "Opens with the Runecarver mastery «Runic Vise»");
                else if (!open) empty = string.Format(L.Id("runic.ui.slot-locked", "Opens with the upgrade «{0}»"),
                    Anvil.StageName(Mathf.Min(i, Anvil.Stages.Length - 1)));
                // This alloy's share of every roll on the item in the target.
                Bind(cell, stack, empty);
                // FirstOrDefault on the tuple list returns the default tuple, with a null Item1,
                // when the id has no share, so the check below skips it.
                var share = id == null ? default : p.Shares.FirstOrDefault(x => x.Item1.Id == id);
                if (share.Item1 != null)
                    cell.Tip.m_text += "\n" + string.Format(L.Id("runic.ui.alloy-share", "Its properties on this item: {0} → {1} of every roll"),
                        Pct(share.Item2), Pct(share.Item3));
                // Closed slots get a dark frame, crafter slots blue, and open anvil slots a
                // transparent one.
                cell.Rest = !open ? new Color(0.25f, 0.22f, 0.2f, 0.9f)
                          : locked ? new Color(0.55f, 0.85f, 1f, 0.9f)
                          : new Color(1f, 1f, 1f, 0f);
                // While a cell is popping, Animate owns its frame colour and fades it toward Rest
                // on its own.
                if (cell.Pop <= 0f) cell.Frame.color = cell.Rest;
                cell.Icon.color = Color.white;
                // A closed slot shows the padlock at 0.35 alpha in place of an item icon.
                if (!open)
                {
                    cell.Icon.enabled = true;
                    cell.Icon.sprite = Lock();
                    cell.Icon.color = new Color(1f, 1f, 1f, 0.35f);
                }
                cell.Number.text = "";
            }

            // Stock cells show what is left after picks. For example, with 5 in stock and 1
            // picked, the cell reads "4" followed by a small blue "+1".
            foreach (Cell cell in stockCells)
            {
                long have = store.Count(cell.Id);
                int picked = Chosen(cell.Id);
                // remaining can be zero while have is positive, when every unit is placed in a
                // slot; the icon dims to 0.22 alpha in that case.
                long remaining = have - picked;
                ItemDrop.ItemData sample = Anvil.Sample(cell.Id);
                Bind(cell, sample, null);
                cell.Icon.color = new Color(1f, 1f, 1f, remaining > 0 ? 1f : 0.22f);
                // Counts use N0 with the current culture, so thousands get the player's separator.
                cell.Number.text = have > 0
                    ? picked > 0 ? remaining.ToString("N0", CultureInfo.CurrentCulture) + "<size=70%><color=#9fd8ff>+" + picked + "</color></size>"
                                 : have.ToString("N0", CultureInfo.CurrentCulture)
                    : "0";
                cell.Number.color = have > 0 ? Color.white : new Color(1f, 1f, 1f, 0.35f);
            }

            actionText.text = item == null ? L.Id("runic.ui.hint", "Place an item, choose alloys and glyphs, then forge")
                : p.Title;
            var lines = new List<string>(p.Touches);
            foreach (var s in p.Shares) lines.Add("<color=#9fd8ff>" + Anvil.NameOf(s.Item1.Id) + "</color> "
                + Pct(s.Item2) + " → <color=#9fe8a8>" + Pct(s.Item3) + "</color>");
            touchText.text = string.Join(" · ", lines);

            // The dust counts add the anvil's stock to the amount in the player's bag, and every
            // shortage below is measured against that sum.
            long dust = store.Count("PT_AzuriteDust") + Anvil.InBag("PT_AzuriteDust");
            long divine = store.Count("PT_DivineAzuriteDust") + Anvil.InBag("PT_DivineAzuriteDust");
            string potCost = item == null || !eligible ? "—" : p.Cost.Normal.ToString();
            // White when the current potential covers the normal cost; amber when overdraft is
            // allowed and some potential is left; red otherwise.
            string potColor = eligible && p.Current >= p.Cost.Normal ? "#ffffff"
                : p.Cost.Overdraft && p.Current > 0 ? "#ffd27a" : "#ff8070";
            // A shortage is shown as its own figure, for example 30 needed with 22 held reads "30
            // (short 8)".
            string dustText = (dust >= p.Dust ? "<color=#ffffff>" : "<color=#ff8070>") + p.Dust + "</color>"
                + (dust < p.Dust ? " <color=#ff8070>(" + string.Format(L.Id("runic.ui.short", "short {0}"), p.Dust - dust) + ")</color>" : "");
            string divineText = p.Divine <= 0 ? ""
                : "   <color=#ffe08a>" + L.Id("runic.ui.divine", "Divine dust") + "</color> "
                + (divine >= p.Divine ? "<color=#ffffff>" : "<color=#ff8070>") + p.Divine + "</color>"
                + (divine < p.Divine ? " <color=#ff8070>(" + string.Format(L.Id("runic.ui.short", "short {0}"), p.Divine - divine) + ")</color>" : "");
            costText.text = "<color=#9fd8ff>" + L.Id("runic.ui.potential-cost", "Potential")
                + "</color> <color=" + potColor + ">" + potCost + "</color>   <color=#9fd8ff>"
                + L.Id("runic.ui.dust", "Azurite dust") + "</color> " + dustText + divineText;

            // Without an item both dust rows are hidden, because Cost hides a row when the need is
            // zero or less.
            Cost(item != null ? p.Dust : 0, dust, "PT_AzuriteDust", 0);
            Cost(item != null ? p.Divine : 0, divine, "PT_DivineAzuriteDust", 1);
            // For an eligible item, the potential label also gets the cost to be subtracted,
            // coloured like the cost figure.
            if (item != null && eligible)
                potentialText.text = string.Format(L.Id("runic.ui.potential", "Potential {0} / {1}"), p.Current, p.Max)
                    + "  <color=" + potColor + ">−" + p.Cost.Normal + "</color>";

            // The chance lines are built only for eligible items; the last one warns that an
            // overdraft will empty the remaining potential.
            var odds = new List<string>();
            if (eligible)
            {
                odds.Add(string.Format(L.Id("runic.ui.crit", "critical craft {0}: costs {1}"), Pct(p.Cost.Crit), p.Cost.Critical));
                if (p.Cost.Keep > 0f) odds.Add(string.Format(L.Id("runic.ui.keep", "{0} to spend nothing"), Pct(p.Cost.Keep)));
                if (p.Echo) odds.Add(L.Id("runic.ui.echo", "35% to keep each other alloy and glyph"));
                // Shown only when the action costs more than is left, overdraft is allowed and the
                // potential is not already zero.
                if (p.Cost.Overdraft && p.Current < p.Cost.Normal && p.Current > 0)
                    odds.Add("<color=#ffd27a>" + L.Id("runic.ui.overdraft", "Last Touch: the rest drops to zero") + "</color>");
            }
            chanceText.text = string.Join(" · ", odds);
            if (forgeTip != null)
            {
                forgeTip.m_topic = item == null ? "" : p.Title;
                var tipLines = new List<string>(lines);
                tipLines.AddRange(odds);
                forgeTip.m_text = item == null ? "" : string.Join("\n", tipLines);
            }

            // The plan's own reason comes first, then a missing azurite dust amount, then a
            // missing divine dust amount. An empty target clears any reason, but the forge button
            // still stays disabled.
            string why = p.Why;
            if (why == null && dust < p.Dust) why = string.Format(L.Id("runic.why.dust", "Not enough azurite dust: {0} needed"), p.Dust);
            if (why == null && divine < p.Divine) why = string.Format(L.Id("runic.why.divine", "Not enough divine dust: {0} needed"), p.Divine);
            // With no item, the reason line stays empty and the label shows the placing hint
            // instead of an error.
            if (item == null) why = null;
            bool can = item != null && why == null;
            forge.interactable = can;
            buttonLabel.text = p.Forge ? L.Id("runic.ui.forge", "Forge") : L.Id("runic.ui.apply", "Apply glyph");
            buttonLabel.color = can ? p.Risk ? new Color(1f, 0.75f, 0.45f) : Gold : new Color(0.6f, 0.57f, 0.52f);
            // A toast that is still active replaces the reason for its 2.5 s, even when a reason
            // exists.
            if (Time.unscaledTime < toastUntil)
            {
                whyText.text = toast;
                whyText.color = toastColor;
            }
            else
            {
                whyText.text = why ?? (p.Risk && can ? L.Id("runic.ui.risk", "Risky: the outcome is left to chance") : "");
                whyText.color = why != null ? Bad : new Color(1f, 0.75f, 0.45f);
            }

            // The bar is how much potential the work has left to drain.
            float frac = p.Max > 0 ? (float)p.Current / p.Max : 0f;
            // The gold part at its end is what this action spends of it.
            float toll = p.Max > 0 && eligible && item != null
                ? (float)Mathf.Min(p.Current, p.Cost.Normal) / p.Max : 0f;
            // Example: max 65, current 40 and cost 10 give frac ≈ 0.615 and toll ≈ 0.154, so gold
            // covers 0.46 to 0.615. With current 5 and cost 10, the toll shrinks to 5/65.
            potentialCost.rectTransform.anchorMin = new Vector2(Mathf.Max(0f, frac - toll), 0f);
            potentialCost.rectTransform.anchorMax = new Vector2(frac, 1f);
            potentialCost.gameObject.SetActive(toll > 0f);

            Diff(item, store);
            DrawRepair(c);
            // The upgrade button is hidden at the last stage, and so are all its price rows.
            bool more = stage < Anvil.Stages.Length - 1;
            upgrade.gameObject.SetActive(more);
            if (more)
            {
                // Readiness only colours the label gold; the button stays clickable either way,
                // and UpgradeNow reports why an upgrade is refused.
                bool ready = Anvil.CanUpgrade(c, out _);
                upgradeLabel.text = string.Format(L.Id("runic.ui.upgrade", "Upgrade: {0}"), Anvil.StageName(stage + 1));
                upgradeLabel.color = ready ? Gold : Body;
                upgrade.interactable = true;  // interactable off would hide the tooltip on it
                upgradeTip.m_topic = Anvil.StageName(stage + 1) + "  <size=80%><color=#a49c8c>"
                    + string.Format(L.Id("runic.ui.now", "now: {0}, {1}"), Anvil.StageName(stage),
                        string.Format(L.Id("runic.ui.slots-n", "{0} of {1} slots"), own, Defs.SlotsByStage[Defs.SlotsByStage.Length - 1])) + "</color></size>";
                // Each tuple is (item id, amount needed, amount held), as the Cost call below
                // reads it; a null list is treated as having no prices.
                var cost = Anvil.UpgradeCost(c) ?? new List<(string, int, long)>();
                upgradeTip.m_text = string.Format(L.Id("runic.ui.upgrade-tip", "Opens slot {0}. Needs:"), stage + 2) + "\n"
                    + string.Join("\n", cost.Select(x => (x.Item3 >= x.Item2 ? "" : "<color=#ff8070>") + Anvil.NameOf(x.Item1) + " " + x.Item3 + "/" + x.Item2 + (x.Item3 >= x.Item2 ? "" : "</color>")));
                // Every upgrade row is refreshed; rows past the number of prices get a need of
                // zero and are hidden.
                for (int i = 0; i < upgradeSlots.Length; i++)
                    Cost(i < cost.Count ? cost[i].Item2 : 0, i < cost.Count ? cost[i].Item3 : 0, i < cost.Count ? cost[i].Item1 : null, i, upgradeSlots);

                // Under the button the prices are centred on however many there are.
                if (UpgradeUnder && cost.Count > 0)
                    for (int i = 0; i < cost.Count && i < upgradeSlots.Length; i++)
                    {
                        // Centres the row on the real number of prices. With pivots on their left
                        // edges, a step of 40 and three prices, the rows start at −60, −20 and 20,
                        // so together they span −60 to 60.
                        var e = upgradeSlots[i] != null ? (RectTransform)upgradeSlots[i].transform : null;
                        if (e == null) continue;
                        float step = (e.rect.width + 4f) * e.localScale.x;
                        e.anchoredPosition = new Vector2(-step * cost.Count * 0.5f + i * step, e.anchoredPosition.y);
                    }
            }
            else for (int i = 0; i < upgradeSlots.Length; i++)
                    if (upgradeSlots[i] != null) upgradeSlots[i].SetActive(false);
        }

        // Repair of the item on the anvil, paid in azurite dust.
        static void DrawRepair(Container c)
        {
            // The button exists only while UniqueRepair finds a repairable item on this anvil.
            ItemDrop.ItemData item = Loot.UniqueRepair.AtAnvil(c);
            repair.gameObject.SetActive(item != null);
            if (item == null) return;
            int cost = Loot.UniqueRepair.Cost;
            // The label turns red when the stock UniqueRepair counts is below the cost; the repair
            // itself decides whether it can go ahead.
            int stock = Loot.UniqueRepair.Stock(Player.m_localPlayer, c);
            repairLabel.text = string.Format(L.Id("ui.unique.repair.button", "Repair ({0} dust)"), cost);
            repairLabel.color = stock >= cost ? Gold : Bad;
            repairTip.m_topic = Localization.instance.Localize(item.m_shared.m_name);
            repairTip.m_text = string.Format(L.Id("ui.unique.repair.tip",
                "Restores it to full durability for {0} azurite dust (you have {1}): taken from your bag, chests in reach and runic anvils within 20 m."), cost, stock);
        }

        /// <summary>
        /// Copies of the vanilla recipe requirement row placed beside the forge button: index 0 for
        /// azurite dust, index 1 for divine dust. They stay null if the vanilla list has no row.
        /// </summary>
        static readonly GameObject[] costSlots = new GameObject[2];
        /// <summary>
        /// Up to four upgrade prices. Build places them either under or beside the upgrade button,
        /// as UpgradeUnder records.
        /// </summary>
        static readonly GameObject[] upgradeSlots = new GameObject[4];

        static void Cost(int need, long have, string id, int at) => Cost(need, have, id, at, costSlots);

        /// <summary>
        /// Fills one requirement row with an item's icon, name and amount. An index past the row
        /// array or a missing row is ignored, a need of zero or less hides the row, and an id with
        /// no prefab leaves the row shown as it was.
        /// </summary>
        static void Cost(int need, long have, string id, int at, GameObject[] row)
        {
            GameObject slot = at < row.Length ? row[at] : null;
            if (slot == null) return;
            if (need <= 0) { slot.SetActive(false); return; }
            slot.SetActive(true);
            ItemDrop drop = ObjectDB.instance?.GetItemPrefab(id)?.GetComponent<ItemDrop>();
            if (drop == null) return;
            var icon = slot.transform.Find("res_icon")?.GetComponent<Image>();
            var name = slot.transform.Find("res_name")?.GetComponent<TMP_Text>();
            var amount = slot.transform.Find("res_amount")?.GetComponent<TMP_Text>();
            if (icon != null) { icon.gameObject.SetActive(true); icon.sprite = drop.m_itemData.GetIcon(); icon.color = Color.white; }
            if (name != null) { name.gameObject.SetActive(true); name.text = Localization.instance.Localize(drop.m_itemData.m_shared.m_name); }
            if (amount != null)
            {
                amount.gameObject.SetActive(true);
                // Upgrade rows read "held/needed"; forge rows show only what is needed.
                amount.text = row == upgradeSlots ? have + "/" + need : need.ToString();
                // A row that is short flickers red and white on a sine of game time, but only as
                // often as Draw runs, so the flicker is sampled at the draw rate.
                amount.color = have >= need ? Color.white : Mathf.Sin(Time.time * 10f) > 0f ? Color.red : Color.white;
            }
            var tip = slot.GetComponent<UITooltip>();
            if (tip != null) tip.m_text = Localization.instance.Localize(drop.m_itemData.m_shared.m_name) + " · " + have;
        }

        /// <summary>
        /// Fraction to a whole percent, for example 0.256 becomes "26%".
        /// </summary>
        static string Pct(float f) => Mathf.RoundToInt(f * 100f) + "%";

        /// <summary>
        /// With an item, the cell gets its icon, a full item tooltip and its localised name as
        /// text. Without one, the tooltip is unbound and carries only emptyTip, or nothing.
        /// </summary>
        static void Bind(Cell cell, ItemDrop.ItemData item, string emptyTip)
        {
            cell.Icon.sprite = item?.GetIcon();
            cell.Icon.enabled = cell.Icon.sprite != null;
            if (item != null)
            {
                ItemTooltip.Bind(cell.Tip, item);
                cell.Tip.m_text = Localization.instance.Localize(item.m_shared.m_name);
                return;
            }
            ItemTooltip.Unbind(cell.Tip);
            cell.Tip.m_topic = "";
            cell.Tip.m_text = emptyTip ?? "";
        }

        /// <summary>
        /// Counts the slots holding this id; TryChoose keeps it at most one, but Draw and ForgeNow
        /// compare it with the stock all the same.
        /// </summary>
        static int Chosen(string id)
        {
            int n = 0;
            foreach (string x in chosen) if (x == id) n++;
            return n;
        }

        /// <summary>
        /// Writes the whole chosen array to the anvil, together with the anvil's own slot count.
        /// </summary>
        static void Push(Container c) => Anvil.SetSlots(c, chosen, Anvil.SlotsOf(c));

        /// <summary>
        /// Clears every slot holding the id, not just the first one.
        /// </summary>
        static void Unchoose(string id)
        {
            for (int i = 0; i < chosen.Length; i++)
                if (chosen[i] == id) chosen[i] = null;
        }

        // --- the work visible at the anvil --------------------------------------------------

        static void Animate(Container c)
        {
            // The potential drains toward its real value.
            ItemDrop.ItemData target = Anvil.Target(c);
            // With no eligible target the bar drains toward zero against a default max, and Max(1,
            // max) below keeps a zero max from dividing by zero.
            int current = 0, max = 65;
            if (target != null && Potential.Eligible(target)) Potential.Of(target, out current, out max);
            float want = current;
            if (shownPotential < 0f) shownPotential = want;
            // The bar moves at least 30 units a second, or four times the remaining gap when that
            // is larger. A gap of 40 moves at 160 a second, so large drops still settle quickly.
            shownPotential = Mathf.MoveTowards(shownPotential, want,
                Mathf.Max(30f, Mathf.Abs(want - shownPotential) * 4f) * Time.unscaledDeltaTime);
            potentialFill.rectTransform.anchorMax = new Vector2(Mathf.Clamp01(shownPotential / Mathf.Max(1, max)), 1f);

            foreach (Cell cell in AllCells())
            {
                if (cell.Pop <= 0f) continue;
                // A pop lasts about 0.36 s (1 / 2.8) of unscaled time.
                cell.Pop = Mathf.Max(0f, cell.Pop - Time.unscaledDeltaTime * 2.8f);
                // The sine rises and falls once as Pop drops from 1 to 0, so the cell swells and
                // comes back: by up to 18 %, or 14 % for the target.
                float e = Mathf.Sin(cell.Pop * Mathf.PI);
                cell.transform.localScale = cell.Base * (1f + (cell.Target ? 0.14f : 0.18f) * e);
                cell.Frame.color = Color.Lerp(cell.Rest, cell.PopColor, cell.Pop);
                // Once the pop ends, scale and colour are set exactly back, so rounding leaves no
                // cell slightly enlarged.
                if (cell.Pop <= 0f) { cell.transform.localScale = cell.Base; cell.Frame.color = cell.Rest; }
            }

            // Unity's null check is true for destroyed objects, so flights that finished are
            // dropped here from newest to oldest.
            for (int i = flying.Count - 1; i >= 0; i--) if (flying[i] == null) flying.RemoveAt(i);
        }

        /// <summary>
        /// Yields the target first, then the slots, then the stock, skipping the target if Build
        /// has not run.
        /// </summary>
        static IEnumerable<Cell> AllCells()
        {
            if (targetCell != null) yield return targetCell;
            foreach (Cell x in slotCells) yield return x;
            foreach (Cell x in stockCells) yield return x;
        }

        static void PopCell(Cell cell, Color color)
        {
            cell.Pop = 1f;
            cell.PopColor = color;
        }

        /// <summary>
        /// A key for the target made of prefab name, quality and a hash over its custom data; null
        /// gives an empty string. Diff reads the part before the first '|' to tell whether the item
        /// is the same kind.
        /// </summary>
        static string KeyOf(ItemDrop.ItemData it)
        {
            if (it == null) return "";
            // The hash depends on the order in which m_customData is enumerated, so the same data
            // reached in a different order could give a different key.
            int mask = 17;
            if (it.m_customData != null) foreach (var kv in it.m_customData) mask = mask * 31 + (kv.Key + "=" + kv.Value).GetHashCode();
            return it.m_dropPrefab?.name + "|" + it.m_quality + "|" + mask;
        }

        // What changed since the last draw shows on the anvil: stock cells pop, and what a
        // craft spent flies from its slot or stock cell into the target.
        static void Diff(ItemDrop.ItemData target, Anvil.Store store)
        {
            // The first Diff after Restore or a rebuild only records the state. Stock cells pop
            // only when an earlier count exists, so nothing pops or flies on that draw.
            bool first = !seen.ContainsKey(targetCell);
            // Changes made by this player's own action within the last 0.6 s still pop, but they
            // do not play the placement sound here, because the handler already played its own.
            bool mine = Time.unscaledTime < mineUntil;
            bool hit = false;

            var gone = new List<string>();
            foreach (Cell cell in stockCells)
            {
                long have = store.Count(cell.Id);
                string now = have.ToString();
                // A stock count that rose pops green and one that fell pops blue. Falling ids are
                // collected, as the ones that may fly into the target.
                if (seen.TryGetValue(cell, out string before) && before != now && long.TryParse(before, out long was))
                {
                    PopCell(cell, have > was ? new Color(0.6f, 1f, 0.65f, 0.9f) : new Color(0.45f, 0.85f, 1f, 0.9f));
                    if (have < was) gone.Add(cell.Id);
                    hit = true;
                }
                seen[cell] = now;
            }

            string key = KeyOf(target);
            // The target changed since the last draw. Only the same prefab with a new key counts
            // as worked on; a different prefab, or an emptied target, counts as changing hands.
            if (!first && seen[targetCell] != key)
            {
                // The same kind of item with new data was worked on; anything else is an
                // item changing hands.
                bool fetched = target != null
                    && seen[targetCell].Split('|')[0] == target.m_dropPrefab?.name;
                // Gold for worked items, faint white for items changing hands. Only worked items
                // draw flights from the stock that fell.
                PopCell(targetCell, fetched ? new Color(1f, 0.86f, 0.55f, 0.95f) : new Color(1f, 1f, 1f, 0.6f));
                if (fetched)
                    foreach (string id in gone)
                    {
                        // A spent id flies from the slot it occupied at the last draw when there
                        // is one, and from its stock cell otherwise.
                        int slot = Array.IndexOf(seenChosen, id);
                        Fly(slot >= 0 ? slotCells[slot] : stockCells.FirstOrDefault(x => x.Id == id), targetCell);
                    }
                hit = true;
            }
            seen[targetCell] = key;

            // Compares each slot with the previous draw: a newly placed id pops blue, a cleared
            // slot pops faint white, and only placements count toward the sound.
            for (int i = 0; i < slotCells.Count && i < chosen.Length; i++)
            {
                if (!first && seenChosen[i] != chosen[i])
                {
                    // Placed is blue, returned is white, and nothing flies.
                    PopCell(slotCells[i], chosen[i] != null ? new Color(0.55f, 0.85f, 1f, 0.95f) : new Color(1f, 1f, 1f, 0.35f));
                    if (chosen[i] != null) hit = true;
                }
                seenChosen[i] = chosen[i];
            }

            // The sound plays only for a change seen after the first draw, not made locally in the
            // last 0.6 s, and not while Anvil.Waiting reports the shown anvil.
            if (hit && !first && !mine && !Anvil.Waiting(shown)) JewelSfx.Place();
        }

        /// <summary>
        /// Launches a Flight that carries the source cell's icon to the destination's icon
        /// position. Nothing flies when either cell is missing or the source shows no sprite.
        /// </summary>
        static void Fly(Cell from, Cell to)
        {
            if (from == null || to == null || from.Icon.sprite == null) return;
            var img = UiKit.Image(window, "PT_AnvilFly", from.Icon.sprite, Color.white);
            img.raycastTarget = false;
            img.preserveAspect = true;
            RectTransform rt = img.rectTransform;
            rt.pivot = rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 0.5f);
            // The copy is sized to the icon's rect times the cell's scale, so it starts at the
            // size the player sees.
            rt.sizeDelta = ((RectTransform)from.Icon.transform).rect.size * from.Base.x;
            rt.position = from.Icon.transform.position;
            flying.Add(rt);
            img.gameObject.AddComponent<Flight>().Go(from.Icon.transform.position, to.Icon.transform.position);
        }

        // --- cells --------------------------------------------------------------------------

        internal static void Click(Cell cell, PointerEventData.InputButton button)
        {
            // Clicks act on the anvil the window draws, not on whatever container the GUI holds,
            // and nothing happens unless it is still being viewed.
            Container c = shown;
            if (!Anvil.Viewing(c)) return;
            // The Ctrl state is read at click time, because the callback passed to Anvil.Do may
            // run later.
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            Anvil.Do(c, () => ClickNow(c, cell, button, ctrl));
        }

        static void ClickNow(Container c, Cell cell, PointerEventData.InputButton button, bool ctrl)
        {
            InventoryGui gui = InventoryGui.instance;
            if (!Anvil.Open(c) || shown != c) return;  // the anvil was taken while the RPC was away
            // Draws first so chosen and the stock match the anvil before the click is acted on.
            Draw(c);
            mineUntil = Time.unscaledTime + 0.6f;
            // On the target, a held stockable item is deposited; otherwise the click is passed to
            // the vanilla container grid as a click on the target item: Ctrl with left moves it,
            // plain left selects it, and right is a right-click.
            if (cell.Target)
            {
                string held = gui.m_dragItem?.m_dropPrefab?.name;
                if (held != null && Defs.Stockable(held))
                {
                    if (Anvil.Deposit(c, gui.m_dragInventory, gui.m_dragItem, gui.m_dragAmount))
                    {
                        gui.SetupDragItem(null, null, 1);
                        JewelSfx.Place();
                    }
                }
                else
                {
                    ItemDrop.ItemData atAnvil = Anvil.Target(c);
                    if (button == PointerEventData.InputButton.Left)
                        gui.OnSelectedItem(gui.m_containerGrid, atAnvil, new Vector2i(),
                             ctrl ? InventoryGrid.Modifier.Move : InventoryGrid.Modifier.Select);
                    else if (button == PointerEventData.InputButton.Right)
                        gui.OnRightClickItem(gui.m_containerGrid, atAnvil, new Vector2i());
                }
            }
            else if (cell.Slot >= 0)
            {
                // Dropping a modifier on a slot deposits it and then tries to place that id in
                // this slot; TryChoose runs whether or not the deposit succeeded and checks the
                // stock itself. Without a held modifier, a filled slot is emptied.
                string held = gui.m_dragItem?.m_dropPrefab?.name;
                if (held != null && Defs.IsModifier(held))
                {
                    string mod = held;  // drag the glyph or alloy onto the pedestal
                    if (Anvil.Deposit(c, gui.m_dragInventory, gui.m_dragItem, gui.m_dragAmount))
                    {
                        gui.SetupDragItem(null, null, 1);
                        JewelSfx.Place();
                    }
                    TryChoose(c, mod, cell.Slot);
                }
                else if (chosen[cell.Slot] != null)
                {
                    // Emptying a slot only takes the pick back; the item stays in the stock.
                    chosen[cell.Slot] = null;
                    Push(c);
                    JewelSfx.Lift();
                }
            }
            else if (cell.Id != null)
            {
                // On a stock cell, a held item is deposited only if it is that cell's item. With
                // nothing held, right-click withdraws as much as possible into the bag, and
                // left-click on a modifier places it.
                if (gui.m_dragItem != null)
                {
                    if (gui.m_dragItem.m_dropPrefab?.name == cell.Id &&
                        Anvil.Deposit(c, gui.m_dragInventory, gui.m_dragItem, gui.m_dragAmount))
                    {
                        gui.SetupDragItem(null, null, 1);
                        JewelSfx.Place();
                    }
                }
                else if (button == PointerEventData.InputButton.Right)
                {
                    // int.MaxValue asks for the whole stock; Withdraw returns how many moved, and
                    // the sound plays only if any did.
                    if (Anvil.Withdraw(c, cell.Id, Player.m_localPlayer.GetInventory(), int.MaxValue) > 0)
                        Sfx.Pick();
                }
                else if (Defs.IsModifier(cell.Id)) TryChoose(c, cell.Id, -1);  // into the first free slot
            }
            // Forces the next frame's draw as well as this one, so Diff also catches anything the
            // call changed.
            next = 0f;
            Draw(c);
        }

        static void TryChoose(Container c, string id, int at)
        {
            Anvil.Store store = c.GetComponent<Anvil.Store>();
            Craft.Crafter me = Craft.Me();
            int total = Anvil.SlotsOf(c) + me.ExtraSlots;
            // Rules, checked in order: an id already in a slot is refused; an id with none in
            // stock is refused; a slot that is out of range or taken is replaced by the first free
            // open slot; and if none is free, the pick is refused.
            if (Chosen(id) > 0) { Say(L.Id("runic.why.duplicate", "Each alloy and glyph can be used once per action"), Bad); return; }
            if (store.Count(id) < 1) { Say(L.Id("runic.why.empty-stock", "None of these in the anvil's stock"), Bad); return; }
            if (at < 0 || at >= total || chosen[at] != null)
            {
                at = -1;
                for (int i = 0; i < total; i++) if (chosen[i] == null) { at = i; break; }
            }
            if (at < 0) { Say(L.Id("runic.why.slots-full", "Every open slot is taken"), Bad); return; }
            chosen[at] = id;
            // The pick is tried in a fresh plan. If the plan reports Incompatible, the slot is
            // emptied again and the plan's reason is shown, so an incompatible set is never pushed
            // to the anvil.
            Craft.Plan p = Craft.Prepare(Anvil.Target(c), chosen.Where(x => x != null).ToList(), total, me);
            if (p.Incompatible)
            {
                chosen[at] = null;
                Say(p.Why, Bad);
                JewelSfx.Lift();
                return;
            }
            Push(c);
            JewelSfx.Place();
        }

        static void Say(string text, Color color)
        {
            toast = text;
            toastColor = color;
            toastUntil = Time.unscaledTime + 2.5f;
        }

        static void OnForge()
        {
            Container c = shown;
            // Forging runs inside Anvil.Do on the anvil the window shows.
            Anvil.Do(c, () => ForgeNow(c));
        }

        /// <summary>
        /// Commits the craft. It syncs first, records the plan as it stood before committing, then
        /// reports the outcome through a toast, a strike on the anvil and a sound.
        /// </summary>
        static void ForgeNow(Container c)
        {
            if (!Anvil.Open(c) || shown != c) return;
            Draw(c);
            List<string> pieces = chosen.Where(x => x != null).ToList();
            // The plan is taken before Commit, because the strike strength depends on the main
            // glyph's operation as it was before the item changed.
            Craft.Plan before = Craft.Prepare(Anvil.Target(c), pieces, Anvil.SlotsOf(c) + Craft.Me().ExtraSlots, Craft.Me());
            Craft.Outcome o = Craft.Commit(c, pieces);
            // A failed commit shows its reason, or a generic line, and redraws; no picks are
            // released.
            if (!o.Done)
            {
                Say(o.Why ?? L.Id("runic.why.failed", "The action failed; nothing was spent"), Bad);
                JewelSfx.Lift();
                next = 0f;
                Draw(c);
                return;
            }

            Anvil.Store store = c.GetComponent<Anvil.Store>();
            // Picks whose stock ran out during the craft are released; a modifier the echo kept
            // stays in its slot.
            foreach (string id in pieces) if (store.Count(id) < Chosen(id)) Unchoose(id);
            Push(c);

            // The toast joins the outcome line with what it cost and any extras; for example a
            // critical craft reads "…, critical craft: 12 potential, one property rose a tier".
            var parts = new List<string> { o.Line };
            if (o.Kept) parts.Add(L.Id("runic.done.kept", "no potential spent"));
            else if (o.Crit) parts.Add(string.Format(L.Id("runic.done.crit", "critical craft: {0} potential"), o.Spent));
            else parts.Add(string.Format(L.Id("runic.done.spent", "{0} potential"), o.Spent));
            if (o.TierUp) parts.Add(L.Id("runic.done.tierup", "one property rose a tier"));
            if (o.Saved.Count > 0) parts.Add(string.Format(L.Id("runic.done.echo", "echo kept {0}"), string.Join(", ", o.Saved.Select(Anvil.NameOf))));
            // A burned or failed outcome has the toast, strike and sound checked first, before any
            // other result.
            bool bad = o.Burned || !o.Success;
            Say(string.Join(" · ", parts), bad ? new Color(1f, 0.6f, 0.4f) : o.Crit || o.Kept ? Rune : Good);
            mineUntil = Time.unscaledTime + 0.6f;

            // A tier rise or a successful tempering or last heat strikes the hardest.
            bool ascend = o.TierUp || o.Success && before.Main != null
                && (before.Main.Op == GlyphOp.Tempering || before.Main.Op == GlyphOp.LastHeat);
            // Strike strength: 2 for a bad outcome, 6 for an ascending one, 1 for a critical or
            // kept craft, and 0 otherwise.
            Anvil.Strike(c, bad ? 2 : ascend ? 6 : o.Crit || o.Kept ? 1 : 0);
            if (bad) JewelSfx.Lift();
            else if (o.Crit || o.Kept || o.TierUp) JewelSfx.Ascend();
            else JewelSfx.Craft();

            // Refreshes any open item tooltip, since the forged item's properties have changed.
            ItemTooltip.RefreshCurrent();
            next = 0f;
            Draw(c);
        }

        internal static void OnRepair()
        {
            Container c = shown;
            Anvil.Do(c, () => RepairNow(c));
        }

        /// <summary>
        /// Repairs the item on the shown anvil after checking again that the anvil is still Open
        /// and shown, then reports the result and redraws.
        /// </summary>
        static void RepairNow(Container c)
        {
            if (!Anvil.Open(c) || shown != c) return;
            ItemDrop.ItemData item = Loot.UniqueRepair.AtAnvil(c);
            if (item == null) return;
            mineUntil = Time.unscaledTime + 0.6f;
            // On failure the toast shows the reason UniqueRepair gives; on success it shows the
            // game's repaired message with the item's name.
            if (!Loot.UniqueRepair.RepairAtAnvil(c, item, out string why))
            {
                Say(why, Bad);
                JewelSfx.Lift();
            }
            else
            {
                Say(Localization.instance.Localize("$msg_repaired", item.m_shared.m_name), Good);
                Anvil.Strike(c, 0);
                JewelSfx.Craft();
                ItemTooltip.RefreshCurrent();
            }
            next = 0f;
            Draw(c);
        }

        /// <summary>
        /// Reports whether the repair button is currently shown, which DrawRepair decides on each
        /// draw.
        /// </summary>
        internal static bool RepairVisible => repair != null && repair.gameObject.activeSelf;

        static void OnUpgrade()
        {
            Container c = shown;
            Anvil.Do(c, () => UpgradeNow(c));
        }

        /// <summary>
        /// Upgrades the shown anvil and reports the outcome. On success every choice slot pops
        /// blue, because the slot count has just changed.
        /// </summary>
        static void UpgradeNow(Container c)
        {
            if (!Anvil.Open(c) || shown != c) return;
            mineUntil = Time.unscaledTime + 0.6f;
            // A refused upgrade shows a toast only when a reason comes back; a null reason fails
            // silently.
            if (Anvil.Upgrade(c, out string why))
            {
                Say(string.Format(L.Id("runic.done.upgraded", "The anvil became: {0}"), Anvil.StageName(Anvil.StageOf(c))), Good);
                Anvil.Strike(c, 3);
                JewelSfx.Ascend();
                foreach (Cell cell in slotCells)
                    PopCell(cell, new Color(0.55f, 0.85f, 1f, 0.95f));
            }
            else if (why != null) Say(why, Bad);
            next = 0f;
            Draw(c);
        }

        // --- construction -------------------------------------------------------------------

        static float builtSpace;

        // Whether the upgrade's prices sit under its button rather than beside it.
        internal static bool UpgradeUnder;

        /// <summary>
        /// Each vanilla object Cover hid, with its active state before the first hide; Uncover
        /// restores these states and empties the map.
        /// </summary>
        static readonly Dictionary<GameObject, bool> hidden = new Dictionary<GameObject, bool>();
        /// <summary>
        /// Child names looked up under the crafting area; any name that is not found there is
        /// skipped.
        /// </summary>
        static readonly string[] Covered =
        {
            "TabsButtons", "RecipeList", "Decription", "RepairButton", "RepairSimple", "selected_frame", "Level",
        };

        // Hidden, not destroyed: Uncover puts each back as it was.
        internal static void Cover(RectTransform host, Dictionary<GameObject, bool> keep, IEnumerable<string> names)
        {
            // Hides each named child of host that exists. Names are resolved with Transform.Find
            // relative to host.
            foreach (string name in names)
            {
                Transform t = host.Find(name);
                if (t == null) continue;
                // Only the first state seen is kept, so repeated covering while already hidden
                // still restores the object as it originally was.
                if (!keep.ContainsKey(t.gameObject)) keep[t.gameObject] = t.gameObject.activeSelf;
                t.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Restores every recorded object, skipping ones Unity has destroyed, then clears the map
        /// so the next Cover records afresh.
        /// </summary>
        internal static void Uncover(Dictionary<GameObject, bool> keep)
        {
            foreach (KeyValuePair<GameObject, bool> p in keep)
                if (p.Key != null) p.Key.SetActive(p.Value);
            keep.Clear();
        }

        /// <summary>
        /// Uncovers the vanilla pieces and resets every piece of per-anvil state, so the next anvil
        /// starts with a first draw that records without popping.
        /// </summary>
        static void Restore()
        {
            InventoryGui gui = InventoryGui.instance;
            Uncover(hidden);
            // The container grid is reactivated only when an anvil had been shown.
            if (shown != null && gui != null && gui.m_containerGrid != null)
                gui.m_containerGrid.gameObject.SetActive(true);
            shown = null;
            // Clearing the picks here means the crafter's extra slots never carry over from one
            // anvil to the next.
            for (int i = 0; i < chosen.Length; i++) chosen[i] = null;
            shownPotential = -1f;
            seen.Clear();
            for (int i = 0; i < seenChosen.Length; i++) seenChosen[i] = null;
            foreach (RectTransform f in flying) if (f != null) UnityEngine.Object.Destroy(f.gameObject);
            flying.Clear();
            if (window != null) window.gameObject.SetActive(false);
        }

        static void Build(InventoryGui gui, RectTransform host, float space)
        {
            // Rebuilding first restores and destroys the old window and empties both cell lists,
            // so no cell refers to destroyed objects.
            Restore();
            if (window != null) UnityEngine.Object.Destroy(window.gameObject);
            slotCells.Clear();
            stockCells.Clear();
            builtSpace = space;
            // Layout below uses a y that grows downward from the window top, turned into negative
            // anchored positions, and a centre-anchored x.
            window = UiKit.Go("PT_RunicAnvilWindow", host).GetComponent<RectTransform>();

            // The top margin starts at 74. When there is a station name, it becomes the gap from
            // the host's top to the name's bottom edge in local units plus 4, clamped to 40–140;
            // for example a gap of 60 at scale 1 gives 64.
            float top = 74f;
            if (gui.m_craftingStationName != null)
            {
                Vector3[] name = new Vector3[4], area = new Vector3[4];
                ((RectTransform)gui.m_craftingStationName.transform).GetWorldCorners(name);
                host.GetWorldCorners(area);
                float up = host.lossyScale.y > 0 ? host.lossyScale.y : 1f;
                top = Mathf.Clamp((area[1].y - name[0].y) / up + 4f, 40f, 140f);
            }
            // Inset 14 on each side and by the computed top margin.
            UiKit.Stretch(window.gameObject, 14f, 14f, top, 14f);
            backdrop = UiKit.Image(window, "Backdrop", null, Color.clear);
            UiKit.Stretch(backdrop.gameObject, 0f, 0f, 0f, 0f);
            backdrop.raycastTarget = true;

            // The usable width after the two 14-unit side margins; most element widths are
            // fractions of it.
            float left = host.rect.width - 28f, y = 2f;

            title = UiKit.Text(window, "Stage", "", 1f, Dim, TextAlignmentOptions.Center);
            title.gameObject.SetActive(false);
            // The target cell sits centred at the top, at 1.05 of the element spacing.
            targetCell = MakeCell(gui, null, 0, y, space, 1.05f);
            targetCell.Target = true;

            // Repair sits left of the target, shown only while a repairable item is on the anvil.
            float repairW = Mathf.Min(150f, left * 0.27f);
            // Repair is placed against the window's left edge, vertically centred on the target
            // cell.
            repair = VanillaButton(gui, window, new Vector2(-left * 0.5f + 10f + repairW * 0.5f, -y - space * 0.525f),
                new Vector2(repairW, 34f), OnRepair);
            repair.gameObject.SetActive(false);
            repairLabel = repair.GetComponentInChildren<TMP_Text>();
            repairTip = repair.gameObject.GetComponent<UITooltip>() ?? repair.gameObject.AddComponent<UITooltip>();
            repairTip.m_tooltipPrefab = TooltipPrefabs.Find();

            // The potential bar, half the window wide.
            y += space * 1.05f + 6f;
            // The bar is half the usable width and 7 units tall; the fill and the gold cost part
            // stretch inside it and are sized through their anchors.
            potentialBar = UiKit.Image(window, "PotentialBar", null, new Color(0.05f, 0.06f, 0.07f, 0.85f));
            UiKit.Rect(potentialBar.gameObject, new Vector2(0.5f, 1f), new Vector2(0, -y - 4f),
                new Vector2(left * 0.5f, 7f));
            potentialFill = UiKit.Image(potentialBar.transform, "Fill", null, new Color(0.35f, 0.75f, 1f, 0.95f));
            UiKit.Stretch(potentialFill.gameObject, 0f, 0f, 0f, 0f);
            // The fill starts from the left edge; Animate moves only its right anchor.
            potentialFill.rectTransform.anchorMin = Vector2.zero;
            // The share this action spends, in gold.
            potentialCost = UiKit.Image(potentialBar.transform, "Cost", null, new Color(1f, 0.85f, 0.45f, 0.85f));
            UiKit.Stretch(potentialCost.gameObject, 0f, 0f, 0f, 0f);
            y += 10f;
            potentialText = UiKit.Text(window, "Potential", "", 13f, Rune, TextAlignmentOptions.Center);
            UiKit.Rect(potentialText.gameObject, new Vector2(0.5f, 1f), new Vector2(0, -y - 9f), new Vector2(left - 20f, 18f));
            y += 24f;

            // Four choice slots at 0.9 of the spacing, 6 apart. For spacing 70: each is 63, the
            // row is 270 wide, and the centres are at −103.5, −34.5, 34.5 and 103.5.
            float shrink = space * 0.9f;
            float gap = 6f, wide = 4f * shrink + 3f * gap;
            for (int i = 0; i < 4; i++)
            {
                Cell cell = MakeCell(gui, null, -wide * 0.5f + shrink * 0.5f + i * (shrink + gap), y, space, 0.9f);
                cell.Slot = i;
                slotCells.Add(cell);
            }
            y += shrink + 14f;

            actionText = UiKit.Text(window, "Action", "", 15f, Body, TextAlignmentOptions.Center);
            UiKit.Rect(actionText.gameObject, new Vector2(0.5f, 1f), new Vector2(0, -y - 10f), new Vector2(left - 20f, 20f));
            actionText.enableAutoSizing = true;
            actionText.fontSizeMin = 11;
            actionText.fontSizeMax = 15;
            y += 22f;

            costText = UiKit.Text(window, "Cost", "", 1f, Body, TextAlignmentOptions.Center);
            costText.gameObject.SetActive(false);
            y += 14f;
            // The forge price reuses the vanilla recipe requirement rows, beside the button.
            float forgeW = Mathf.Min(220f, left * 0.48f);
            // The forge button sits 34 units left of centre, leaving room for the price rows to
            // its right.
            forge = VanillaButton(gui, window, new Vector2(-34f, -y - 22f), new Vector2(forgeW, 44f), OnForge);
            // Uses the first vanilla requirement row as the template; with none, the forge has no
            // price rows and Cost ignores them.
            GameObject priceRow = gui.m_recipeRequirementList != null && gui.m_recipeRequirementList.Length > 0
                ? gui.m_recipeRequirementList[0] : null;
            for (int i = 0; i < costSlots.Length && priceRow != null; i++)
            {
                var slot = UnityEngine.Object.Instantiate(priceRow, window, false);
                slot.name = "PT_AnvilCost" + i;
                slot.SetActive(true);
                var rt = (RectTransform)slot.transform;
                rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0f, 0.5f);
                // Each copied row is pinned by its left edge beside the forge button, with rows
                // spaced by their own width plus 6.
                rt.anchoredPosition = new Vector2(-34f + forgeW * 0.5f + 10f + i * (rt.rect.width + 6f), -y - 22f);
                costSlots[i] = slot;
            }
            buttonLabel = forge.GetComponentInChildren<TMP_Text>();
            // An existing tooltip is reused; a new one is added only if the copy has none.
            forgeTip = forge.gameObject.GetComponent<UITooltip>() ?? forge.gameObject.AddComponent<UITooltip>();
            forgeTip.m_tooltipPrefab = TooltipPrefabs.Find();
            y += 50f;
            whyText = UiKit.Text(window, "Why", "", 12f, Bad, TextAlignmentOptions.Center);
            UiKit.Rect(whyText.gameObject, new Vector2(0.5f, 1f), new Vector2(0, -y - 8f), new Vector2(left - 20f, 16f));
            y += 22f;

            // The stock: every alloy and both dusts in two rows, then the glyphs in two more.
            var rows = Defs.Alloys.Select(a => a.Id)
                .Concat(new[] { "PT_AzuriteDust", "PT_DivineAzuriteDust" }).ToList();
            // Stock cells are 0.72 of the spacing before Row shrinks them.
            float sm = Small(space);
            // The alloys and the two dusts split into two rows of per = ceil(n / 2); for example 9
            // ids give rows of 5 and 4.
            int per = Mathf.CeilToInt(rows.Count / 2f);
            Row(gui, rows.Take(per).ToList(), y, sm, left, per);
            y += sm + 2f;
            Row(gui, rows.Skip(per).ToList(), y, sm, left, per);
            y += sm + 10f;
            var glyphs = Defs.Glyphs.Select(g => g.Id).ToList();
            // Glyphs are split into rows of eight, but their cells are sized from the same per, so
            // all four stock rows share one cell size.
            Row(gui, glyphs.Take(8).ToList(), y, sm, left, per);
            y += sm + 2f;
            Row(gui, glyphs.Skip(8).ToList(), y, sm, left, per);
            y += sm + 8f;

            // The height left inside the window, measured from the same top margin.
            float cap = host.rect.height - top - 14f;
            GameObject cost = priceRow;
            float ch = 0f, cw = 0f;
            if (cost != null)
            {
                RectTransform raw = (RectTransform)cost.transform;
                ch = raw.rect.height;
                cw = raw.rect.width;
            }
            int capn = upgradeSlots.Length;
            // Shrinks the four upgrade rows so that four side by side, each with 4 units of
            // spacing, fit within the usable width less 20. A row width too large for four rows
            // gives a scale below 1.
            float uscale = cw > 0 ? Mathf.Min(1f, (left - 20f) / (capn * (cw + 4f))) : 1f;
            // The prices go under the button only when the 36-unit button, a 6-unit gap and one
            // scaled price row still fit inside cap.
            bool under = cost != null && y + 36f + 6f + ch * uscale <= cap;
            // The button is wider when centred above the prices, and narrower when it has to share
            // the line with them.
            float upW = under ? Mathf.Min(260f, left * 0.6f) : Mathf.Min(200f, left * 0.42f);
            // With the prices beside it, the button starts at the left edge.
            float upX = under ? 0f : -left * 0.5f + 10f + upW * 0.5f;
            // The button is placed before its price rows, which are positioned relative to it.
            upgrade = VanillaButton(gui, window, new Vector2(upX, -y - 18f),
                new Vector2(upW, 32f), OnUpgrade);
            // When the prices end up beside the button, the layout choice is logged along with the
            // space that was measured.
            if (!under && cost != null)
                Plugin.Log?.LogInfo($"[Рунная наковальня] цена улучшения справа от кнопки: под ней нет места ({cap - y - 42f:0} < {ch * uscale:0})");
            for (int i = 0; i < upgradeSlots.Length; i++)
            {
                if (cost == null) break;
                GameObject slot = UnityEngine.Object.Instantiate(cost, window, false);
                slot.name = "PT_AnvilUpgradeCost" + i;
                slot.SetActive(false);
                var rt = (RectTransform)slot.transform;
                rt.anchorMax = rt.anchorMin = new Vector2(0.5f, 1f);
                rt.pivot = new Vector2(0f, 0.5f);
                if (under)
                {
                    slot.transform.localScale = Vector3.one * uscale;
                    float step = (cw + 4f) * uscale;
                    // Under the button, the rows are first centred as if all four were shown; Draw
                    // centres them again on the real number of prices.
                    rt.anchoredPosition = new Vector2(-step * capn * 0.5f + i * step, -y - 36f - 4f - ch * uscale * 0.5f);
                }
                else
                {
                    // Beside: one row, shrunk to fit the width the button leaves.
                    float fit = Mathf.Min(cw, (left - upW - 30f) / capn - 4f);
                    // Beside the button, each row shrinks only if the width the button leaves is
                    // narrower than a row.
                    if (fit < cw) slot.transform.localScale = Vector3.one * (fit / cw);
                    // Rows beside the button start 8 units right of its right edge, each one fit +
                    // 4 further along.
                    rt.anchoredPosition = new Vector2(upX + upW * 0.5f + 8f + i * (fit + 4f), -y - 18f);
                }
                upgradeSlots[i] = slot;
            }
            // Draw reads this on every draw to decide whether to centre the upgrade rows again.
            UpgradeUnder = under;
            upgradeLabel = upgrade.GetComponentInChildren<TMP_Text>();
            upgradeTip = upgrade.gameObject.GetComponent<UITooltip>() ?? upgrade.gameObject.AddComponent<UITooltip>();
            upgradeTip.m_tooltipPrefab = TooltipPrefabs.Find();
            touchText = UiKit.Text(window, "Touches", "", 1f, Dim, TextAlignmentOptions.Center);
            touchText.gameObject.SetActive(false);
            chanceText = UiKit.Text(window, "Chances", "", 1f, Dim, TextAlignmentOptions.Center);
            chanceText.gameObject.SetActive(false);

            window.gameObject.SetActive(false);
        }

        /// <summary>
        /// A stock cell's base size: 72 % of the element spacing.
        /// </summary>
        static float Small(float space) => space * 0.72f;

        // Copies the vanilla craft button, so the new one keeps its frame, sounds and
        // label style.
        internal static Button VanillaButton(InventoryGui gui, Transform parent, Vector2 pos, Vector2 size,
            UnityEngine.Events.UnityAction click)
        {
            // A copy of the craft button, so the new button keeps the vanilla look while its
            // handler is replaced.
            GameObject go = UnityEngine.Object.Instantiate(gui.m_craftButton.gameObject, parent, false);
            go.name = "PT_AnvilButton";
            go.SetActive(true);
            // DestroyImmediate removes the copied tooltips at once, so the GetComponent calls made
            // right after this in Build cannot pick one of them up.
            foreach (var t in go.GetComponents<UITooltip>()) UnityEngine.Object.DestroyImmediate(t); // the craft button's own tooltip
            var rt = (RectTransform)go.transform;
            rt.anchorMin = rt.anchorMax = new Vector2(0.5f, 1f);
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = size;
            var button = go.GetComponent<Button>();
            button.interactable = true;
            // A new event object replaces the copied one, so only the given handler runs when the
            // button is pressed.
            button.onClick = new Button.ButtonClickedEvent();
            button.onClick.AddListener(click);
            // Components are matched by type name, and any named Localize is removed so the label
            // text Draw sets stays as set.
            foreach (MonoBehaviour comp in go.GetComponentsInChildren<MonoBehaviour>(true))
                if (comp != null && comp.GetType().Name == "Localize")
                    UnityEngine.Object.DestroyImmediate(comp); // a localize_key label is retranslated every frame
            // Labels stretch to the button with small insets and auto-size between 8 and half the
            // button's height, but never below 11 at most, on a single line.
            foreach (TMP_Text t in go.GetComponentsInChildren<TMP_Text>(true))
            {
                UiKit.Stretch(t.gameObject, 8f, 8f, 2f, 2f);
                t.alignment = TextAlignmentOptions.Center;
                t.enableAutoSizing = true;
                t.fontSizeMin = 8f;
                t.fontSizeMax = Mathf.Max(11f, size.y * 0.5f);
                t.textWrappingMode = TextWrappingModes.NoWrap;
            }
            return button;
        }

        /// <summary>
        /// Lays one row of stock cells centred on x = 0. The step is the base size plus 3, or the
        /// usable width less 24 divided by per when that is smaller.
        /// </summary>
        static void Row(InventoryGui gui, List<string> ids, float y, float sm, float w, int per)
        {
            // Cells shrink so that the widest row still fits the window.
            float shrink = Mathf.Min(sm + 3f, (w - 24f) / per);
            for (int i = 0; i < ids.Count; i++)
            {
                // Example with 5 ids and a step of 50: the centres fall at −100, −50, 0, 50 and
                // 100. Each cell's scale is its size divided by the element spacing, leaving 3
                // units between cells.
                Cell cell = MakeCell(gui, ids[i], (i - (ids.Count - 1) * 0.5f) * shrink, y,
                    gui.m_containerGrid.m_elementSpace, Mathf.Min(sm, shrink - 3f) / gui.m_containerGrid.m_elementSpace);
                stockCells.Add(cell);
            }
        }

        /// <summary>
        /// Creates a cell from the container grid's element prefab. The inventory element is
        /// stripped to its icon, count and tooltip, a frame for pops is added, and the Cell
        /// behaviour handles the clicks.
        /// </summary>
        static Cell MakeCell(InventoryGui gui, string id, float x, float y, float space, float scale)
        {
            // The container grid's own element prefab.
            GameObject go = UnityEngine.Object.Instantiate(gui.m_containerGrid.m_elementPrefab, window, false);
            go.name = id ?? "Slot";
            go.SetActive(true);
            // Sizes are worked out in the prefab's own units: the rect is a full element, placed
            // so that its scaled top edge sits at y.
            float canvas = gui.m_containerGrid.m_elementSpace;
            UiKit.Rect(go, new Vector2(0.5f, 1f), new Vector2(x, -y - canvas * scale * 0.5f + canvas * 0.5f),
                new Vector2(canvas, canvas), new Vector2(0.5f, 0.5f));
            ((RectTransform)go.transform).anchoredPosition = new Vector2(x, -y - canvas * scale * 0.5f);
            // scale times space over the spacing; when the two spacings are equal, this is just
            // scale.
            go.transform.localScale = Vector3.one * scale * (space / canvas);

            InventoryElement element = go.GetComponent<InventoryElement>();
            // The vanilla button listeners are removed and the element stays clickable, so clicks
            // reach Cell's own pointer handlers.
            element.Initialize(0, 0);
            element.m_button.onClick.RemoveAllListeners();
            element.m_button.interactable = true;
            if (element.m_selected != null) element.m_selected.SetActive(false);
            Transform bind = go.transform.Find("binding");
            if (bind != null) bind.gameObject.SetActive(false);
            // The equipped, queued, no-teleport, food and quality markers are hidden, along with
            // durability and the selection and binding overlays, so that only the icon and the
            // count remain.
            foreach (Graphic g in new Graphic[] { element.m_equiped, element.m_queued, element.m_noteleport,
                element.m_food, element.m_quality })
                if (g != null) g.gameObject.SetActive(false);
            if (element.m_durability != null) element.m_durability.gameObject.SetActive(false);
            if (element.m_dropFocus != null) element.m_dropFocus.color = Color.clear;

            // The pop frame extends 2 units past the element and is moved behind it; it does not
            // block raycasts.
            Image frame = UiKit.Image(go.transform, "PT_SlotFrame", null, Color.clear);
            UiKit.Stretch(frame.gameObject, -2f, -2f, -2f, -2f);
            frame.raycastTarget = false;
            frame.transform.SetAsFirstSibling();

            // Base records the final scale, because Animate and Draw both scale cells relative to
            // it.
            Cell cell = go.AddComponent<Cell>();
            cell.Base = go.transform.localScale;
            cell.Id = id;
            cell.Element = element;
            cell.Icon = element.m_icon;
            cell.Number = element.m_amount;
            cell.Tip = element.m_tooltip;
            cell.Frame = frame;
            cell.Number.enableAutoSizing = true;
            cell.Number.fontSizeMin = 9;
            cell.Number.richText = true;
            return cell;
        }

        // A small padlock, drawn once
        static Sprite lockSprite;

        /// <summary>
        /// Builds the padlock sprite on first use and returns the cached one afterwards.
        /// </summary>
        static Sprite Lock()
        {
            if (lockSprite != null) return lockSprite;
            // A 32×32 RGBA texture, sampled at pixel centres in 0–1 coordinates.
            var tex = new Texture2D(32, 32, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear, name = "PT_AnvilLock" };
            for (int y = 0; y < 32; y++)
                for (int x = 0; x < 32; x++)
                {
                    float u = (x + 0.5f) / 32f, v = (y + 0.5f) / 32f;
                    // The body is a rectangle from 0.25 to 0.75 across and 0.15 to 0.55 up.
                    bool body = u > 0.25f && u < 0.75f && v > 0.15f && v < 0.55f;
                    float dx = u - 0.5f, dy = v - 0.6f, r = Mathf.Sqrt(dx * dx + dy * dy);
                    // The shackle is a ring of radius 0.13 to 0.2 around (0.5, 0.6), kept only
                    // from the body's top edge upward.
                    bool shackle = v >= 0.55f && r > 0.13f && r < 0.2f;
                    tex.SetPixel(x, y, (body || shackle) ? new Color(0.85f, 0.82f, 0.75f) : Color.clear);
                }
            tex.Apply();
            // The texture is kept across scene loads, so the cached sprite stays valid.
            UnityEngine.Object.DontDestroyOnLoad(tex);
            return lockSprite = Sprite.Create(tex, new Rect(0, 0, 32, 32), new Vector2(0.5f, 0.5f), 100f);
        }
    }
}
