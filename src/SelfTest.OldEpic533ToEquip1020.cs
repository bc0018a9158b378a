/*
 * Two coroutine self-tests drive a live player in game time, and each counts failed checks in a
 * local counter, printing one line per check and a closing summary with the error report from the
 * ErrStart/ErrStop pair. The first rolls a magic item through reflected EpicLoot.API calls. It
 * keeps the hovered inventory tooltip up under temporary Harmony prefixes, measures the fitted
 * tooltip box, then opens and closes a spawned wooden chest twelve times. The second flips the two
 * death global keys across three die-and-return rounds and restores them in a finally block. It
 * then resizes the inventory after detaching the equipment rows, and tries a hammer removal on a
 * spawned training dummy. Harmony patches, the chest, the death keys and the placement-cost flag
 * are put back in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Splatform;
using UnityEngine;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        // Rolls a real EpicLoot item through its public API, checks the fitted
        // tooltip around the PoV body, then opens and closes a native chest twelve times.
        public static IEnumerator EpicLootMagicTooltip(Player p)
        {
            // ErrStart is paired with an ErrStop on each exit path, including the early exit when
            // the API type is missing.
            ErrStart();
            int bad = 0;
            ItemDrop.ItemData item = null;
            InventoryGui gui = null;
            // A failed check only raises bad and prints FAIL. It never stops the test, so later
            // steps still run and report.
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  epic533 " + (ok ? "ok" : "FAIL") + ": " + what);
            }

            Clear(p);
            Rows();
            p.SetGodMode(true);
            yield return ToArena(p);

            // The API is found by name at run time, so a missing mod fails here instead of at
            // load. The early exit hard-codes one problem because only this check has run.
            Type api = AccessTools.TypeByName("EpicLoot.API");
            // A missing bridge with the API present still counts as a failure, but the test goes
            // on.
            Check(api != null && PassiveTree.UI.EpicLootBridge.Present, "t1766 real EpicLoot API and PoV bridge are loaded");
            if (api == null)
            {
                Line("  epic533: 1 problem(s)");
                Line("  errors: " + ErrStop());
                yield break;
            }
            item = GiveRaw(p, "SwordSilver");
            // The reflected calls pass arguments by position. A changed signature surfaces as an
            // exception from Invoke, not as a compile error.
            string json = (string)AccessTools.Method(api, "RollMagicItemJson").Invoke(null, new object[] { 5, item, 0f });
            bool applied = (bool)AccessTools.Method(api, "ApplyMagicItemJson").Invoke(null, new object[] { item, json });
            Check(applied && (bool)AccessTools.Method(api, "IsMagicItem").Invoke(null, new object[] { item }),
                "t1766 actual Ancient item generated through supported EpicLoot API");
            // The inventory must be shown and given time to build its grid before the element
            // lookup below. First throws if no element sits at the item's grid position.
            InventoryGui.instance.Show(null, 1);
            yield return W(0.8f);

            gui = InventoryGui.instance;
            UITooltip tip = gui.m_playerGrid.m_elements.First(e => e.m_pos == item.m_gridPos).m_tooltip;
            GameObject tipObject = tip.gameObject;
            Harmony harmony = new Harmony("pov.selftest.epic533");
            // HoldTip goes in as a prefix on UITooltip.LateUpdate. Both patches sit under their
            // own Harmony id, so UnpatchSelf removes only these.
            harmony.Patch(AccessTools.Method(typeof(UITooltip), "LateUpdate"), new HarmonyMethod(typeof(SelfTest), "HoldTip"));
            try
            {
                // The tooltip is bound and filled before OnHoverStart, so the hover opens with
                // this item's text.
                PassiveTree.UI.ItemTooltip.Bind(tip, item);
                AccessTools.Method(typeof(InventoryGrid), "CreateItemTooltip").Invoke(gui.m_playerGrid, new object[] { item, tip });
                tip.Set(item.m_shared.m_name, item.GetTooltip(-1), null, default(Vector2));
                tip.OnHoverStart(tipObject);
                // From this point, KeepEpicTestTooltip runs as a prefix on every HideTooltip call
                // until the finally block unpatches it.
                harmony.Patch(AccessTools.Method(typeof(UITooltip), "HideTooltip"), new HarmonyMethod(typeof(SelfTest), "KeepEpicTestTooltip"));
                if (UITooltip.m_tooltip != null)
                {
                    UITooltip.m_tooltip.SetActive(true);
                    // The position scales with the screen. On 1920x1080 it lands at (1056, 864).
                    UITooltip.m_tooltip.transform.position = new Vector3(Screen.width * 0.55f, Screen.height * 0.8f, 0f);
                }
                yield return W(0.8f);

                GameObject shown = UITooltip.m_tooltip;
                // Inactive children are searched too. With no tooltip object, both body and box
                // stay null and the width check fails.
                RectTransform body = shown != null ? shown.GetComponentsInChildren<RectTransform>(true).FirstOrDefault(IsPovBody) : null;
                Type boxType = AccessTools.TypeByName("EpicLoot.TooltipBox");
                Component box = shown != null && boxType != null ? shown.GetComponentInChildren(boxType, true) : null;
                // A missing box gives width 0, which fails. The threshold accepts a width within
                // half a unit of the 400 printed as natural.
                float width = box != null ? ((RectTransform)box.transform).rect.width : 0f;
                Check(body != null && box != null && width >= 399.5f,
                    string.Format("t1766 real EpicLoot fitted window width={0:0.0}, PoV body={1:0.0}, natural={2:0.0}", width, body?.rect.width, 400f));
                Check(PassiveTree.UI.ItemTooltip.AffixProbe(item).Count > 0, "t1766 real EpicLoot enchantments remain visible in item sheet");
                yield return Shot("epicloot-ancient-tooltip", 0.5f);
            }
            finally
            {
                // Unpatching comes before HideTooltip, so that call runs without the
                // KeepEpicTestTooltip prefix and really hides the tooltip.
                harmony.UnpatchSelf();
                UITooltip.HideTooltip();
                // The gui captured earlier is reused by the chest loop below.
                gui.Hide();
            }

            GiveRaw(p, "Wood");
            // The chest spawns two units in front of the player.
            GameObject chest = UnityEngine.Object.Instantiate(ZNetScene.instance.GetPrefab("piece_chest_wood"),
                p.transform.position + p.transform.forward * 2f, Quaternion.identity);
            yield return W(0.5f);
            try
            {
                // The local player and the platform user id are recorded as the chest's creator
                // before any interaction.
                chest.GetComponent<Piece>().SetCreator(p.GetPlayerID(), ((IUser)PlatformManager.DistributionPlatform.LocalUser).PlatformUserID);
                int opened = 0;
                // Each of the 12 rounds interacts, waits 0.2 s, and counts an open if the
                // inventory is visible. It then hides and waits again, about 4.8 s in all.
                for (int i = 0; i < 12; i++)
                {
                    chest.GetComponent<Container>().Interact(p, false, false);
                    yield return W(0.2f);
                    if (InventoryGui.IsVisible()) opened++;
                    gui.Hide();
                    yield return W(0.2f);
                }
                gui.Show(null, 1);
                yield return W(0.4f);
                // This passes only if all 12 rounds opened. Reopening the plain inventory must
                // also show it visible with no container still attached.
                Check(opened == 12 && gui.m_currentContainer == null && InventoryGui.IsVisible(),
                    string.Format("t1705 native chest open/close cycles={0}/12; inventory usable with no stale container", opened));
                yield return Shot("inventory-after-chest-cycles", 0.3f);
                gui.Hide();
            }
            finally
            {
                // The chest is removed through ZNetScene even when a step above throws.
                ZNetScene.instance.Destroy(chest);
            }
            Clear(p);
            Rows();
            Line("  epic533: " + (bad != 0 ? bad + " problem(s)" : "OK"));
            Line("  errors: " + ErrStop());
        }

        // Death rules on the equipment rows (keep equipment, delete unequipped,
        // the default grave and its return), rows detached at spawn, and the
        // hammer removing a training dummy with every gate printed.
        public static IEnumerator HammerRemovesTrainingDummy(Player p)
        {
            ErrStart();
            int bad = 0;
            Inventory inv = p.GetInventory();
            ZoneSystem zs = ZoneSystem.instance;
            bool HasKey(GlobalKeys key) => zs.GetGlobalKey(key);
            void SetKey(GlobalKeys key, bool on)
            {
                if (on) zs.SetGlobalKey(key);
                else zs.RemoveGlobalKey(key);
            }
            // Cell returns the prefab name in a slot, or an empty string when the slot is empty,
            // so a comparison against a prefab id then fails instead of throwing.
            string Cell(PassiveTree.Gear.Slot slot)
            {
                ItemDrop.ItemData it = PassiveTree.Gear.EquipRows.At(p, slot);
                return it != null ? PassiveTree.Gear.State.Prefab(it) : "";
            }
            // This counts every loose ItemDrop in the scene with the given prefab. The checks use
            // it to prove nothing spilled onto the ground.
            int OnGround(string prefab) => UnityEngine.Object.FindObjectsByType<ItemDrop>(FindObjectsSortMode.None)
                .Count(d => d.m_itemData != null && PassiveTree.Gear.State.Prefab(d.m_itemData) == prefab);
            void Check(bool ok, string what)
            {
                if (!ok) bad++;
                Line("  equip1020 " + (ok ? "ok" : "FAIL") + ": " + what);
            }

            // The current key states are saved here, and the finally block restores them whatever
            // the rounds leave behind.
            bool keepOn = HasKey(GlobalKeys.DeathKeepEquip);
            bool deleteOn = HasKey(GlobalKeys.DeathDeleteUnequipped);
            // The physical ring is preferred when its prefab exists, otherwise the fire ring.
            string ringId = ObjectDB.instance.GetItemPrefab("PT_Ring_Physical") != null ? "PT_Ring_Physical" : "PT_Ring_Fire";
            try
            {
                Inventory graveInv = null;
                // Round one: keep-equipment on and delete-unequipped off. Both are set before
                // dressing and dying.
                SetKey(GlobalKeys.DeathDeleteUnequipped, false);
                SetKey(GlobalKeys.DeathKeepEquip, true);
                yield return Dress(p, ringId);
                bool ringCell = Cell(PassiveTree.Gear.Slot.Ring0) == ringId;
                // Listing the tombstones first lets NewGrave tell this death's grave apart from
                // older ones.
                List<TombStone> before = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                yield return DieAndReturn(p);
                TombStone grave = NewGrave(before);
                // With no new grave, graveInv stays null, and the ring then counts as not in the
                // grave.
                graveInv = grave ? grave.GetComponent<Container>().GetInventory() : null;
                bool onBody = inv.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == ringId);
                bool inGrave = graveInv != null && graveInv.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == ringId);
                bool head = inv.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == "HelmetBronze");
                Check(ringCell && onBody && !inGrave && head,
                    string.Format("t1439 keep equipment: ring in its cell {0}, stays on the body {1}, in the grave {2}, helmet stays {3} (expected True, True, False, True)", ringCell, onBody, inGrave, head));
                if (grave) ZNetScene.instance.Destroy(grave.gameObject);

                // Round two reverses the keys, and only the ring's presence in the grave is
                // checked.
                SetKey(GlobalKeys.DeathKeepEquip, false);
                SetKey(GlobalKeys.DeathDeleteUnequipped, true);
                yield return Dress(p, ringId);
                before = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                yield return DieAndReturn(p);
                grave = NewGrave(before);
                graveInv = grave ? grave.GetComponent<Container>().GetInventory() : null;
                inGrave = graveInv != null && graveInv.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == ringId);
                Check(inGrave, string.Format("t1439 delete unequipped: ring in the grave {0} (expected True; before it was deleted with the backpack)", inGrave));
                if (grave) ZNetScene.instance.Destroy(grave.gameObject);

                // Round three clears both keys, the default rules.
                SetKey(GlobalKeys.DeathDeleteUnequipped, false);
                yield return Dress(p, ringId);
                before = UnityEngine.Object.FindObjectsByType<TombStone>(FindObjectsSortMode.None).ToList();
                yield return DieAndReturn(p);
                grave = NewGrave(before);
                graveInv = grave ? grave.GetComponent<Container>().GetInventory() : null;
                if (graveInv == null) Check(false, "t1439 default: no grave made");
                else
                {
                    // All four prefabs must be in the grave, and after the move none may be lying
                    // loose.
                    string[] off = new[]{"HelmetBronze", "BeltStrength", ringId, "ArrowWood"};
                    bool held = off.All(pre => graveInv.GetAllItems().Any(i => PassiveTree.Gear.State.Prefab(i) == pre));
                    // fromGrave is a static field reached by name. It is set only around MoveAll
                    // and cleared in the finally block, so a throw cannot leave it on.
                    Traverse fromGrave = Traverse.Create(AccessTools.TypeByName("PassiveTree.Gear.Death")).Field("fromGrave");
                    fromGrave.SetValue(true); // a returning soul arrives already wearing it
                    try { inv.MoveAll(graveInv); } finally { fromGrave.SetValue(false); }
                    yield return W(1.5f);
                    ItemDrop.ItemData helmet = PassiveTree.Gear.EquipRows.At(p, PassiveTree.Gear.Slot.Helmet);
                    // Besides being in their cells, the helmet must also be reported as equipped
                    // by the player.
                    Check(held && Cell(PassiveTree.Gear.Slot.Ring0) == ringId && Cell(PassiveTree.Gear.Slot.Arrow0) == "ArrowWood"
                        && Cell(PassiveTree.Gear.Slot.Helmet) == "HelmetBronze" && helmet != null && p.IsItemEquiped(helmet)
                        && off.All(pre => OnGround(pre) == 0),
                        string.Format("t1439 default: grave held helmet/belt/ring/arrows {0}; back: ring cell {1}, arrow cell {2}, helmet {3} worn {4}, belt cell {5}, on the ground {6} (expected all back, 0)",
                            held, Cell(PassiveTree.Gear.Slot.Ring0), Cell(PassiveTree.Gear.Slot.Arrow0), Cell(PassiveTree.Gear.Slot.Helmet),
                            helmet != null && p.IsItemEquiped(helmet), Cell(PassiveTree.Gear.Slot.Belt), off.Sum(OnGround)));
                    if (grave) ZNetScene.instance.Destroy(grave.gameObject);
                }
            }
            finally
            {
                // These run even if a round throws, so the world's death rules return to what they
                // were.
                SetKey(GlobalKeys.DeathKeepEquip, keepOn);
                SetKey(GlobalKeys.DeathDeleteUnequipped, deleteOn);
            }

            // Rows built at spawn, not inside the load: detach them and resize as a login would.
            yield return Dress(p, ringId);
            int count = inv.GetAllItems().Count;
            // The saved row count is used only when it parses as an integer. For example, "6"
            // gives 6, while a missing or non-numeric value gives 4.
            int rows = int.TryParse(p.m_customData.TryGetValue("invrows", out string saved) ? saved : "", out int parsed) ? parsed : 4;
            // The rows are detached first, then the inventory is resized. The check expects
            // EquipRows to own the inventory again, with the same item count and nothing on the
            // ground.
            PassiveTree.Gear.EquipRows.Detach();
            p.SetInventorySize(rows);
            yield return W(1f);
            ItemDrop.ItemData worn = PassiveTree.Gear.EquipRows.At(p, PassiveTree.Gear.Slot.Helmet);
            int ground = OnGround("HelmetBronze") + OnGround("ArrowWood") + OnGround(ringId);
            Check(PassiveTree.Gear.EquipRows.Owns(inv) && inv.GetAllItems().Count == count && ground == 0
                && worn != null && p.IsItemEquiped(worn) && Cell(PassiveTree.Gear.Slot.Arrow0) == "ArrowWood",
                string.Format("t1440 rows not attached at spawn: attached now {0}, items {1} -> {2}, on the ground {3}, helmet worn in its cell {4}, arrows {5} (expected True, same, 0, True, ArrowWood)",
                    PassiveTree.Gear.EquipRows.Owns(inv), count, inv.GetAllItems().Count, ground,
                    worn != null && p.IsItemEquiped(worn), Cell(PassiveTree.Gear.Slot.Arrow0)));
            Clear(p);
            Rows();

            // The same aim the game uses, with every removal condition printed.
            GameObject dummyPrefab = ZNetScene.instance.GetPrefab("piece_TrainingDummy");
            // A missing prefab prints SKIP and is not counted as a problem.
            if (dummyPrefab == null)
                Line("  t1444: SKIP, no piece_TrainingDummy in this game");
            else
            {
                Vector3 forward = Fw(p);
                Vector3 at = p.transform.position + forward * 3f;
                // When a solid height is found, the spawn point snaps to it. Otherwise it keeps
                // the player's height.
                if (zs.GetSolidHeight(at, out float solidY, 1000)) at.y = solidY;
                // The dummy is rotated to face back toward the player.
                GameObject dummy = UnityEngine.Object.Instantiate(dummyPrefab, at, Quaternion.LookRotation(-forward));
                yield return W(0.8f);
                Piece piece = dummy.GetComponent<Piece>();
                Character dummyBody = dummy.GetComponentInChildren<Character>();
                // Removability is read before any flag or patch changes, so it reflects the
                // untouched game.
                bool removable = piece != null && piece.m_canBeRemoved && piece.CanBeRemoved();
                Traverse player = Traverse.Create(p);
                // The player's placement-cost flag is saved, then forced on, and restored in the
                // finally block.
                bool noCost = player.Field("m_noPlacementCost").GetValue<bool>();
                player.Field("m_noPlacementCost").SetValue(true);
                bool removed = false;
                try
                {
                    Transform cam = GameCamera.instance.transform;
                    Vector3 aim = dummyBody != null ? dummyBody.GetCenterPoint() : dummy.transform.position + Vector3.up;
                    // RemovePiece takes no arguments, so the camera is put at the eye and aimed at
                    // the dummy's center. This gives it the aim the comment above describes.
                    cam.position = p.m_eye.position;
                    cam.rotation = Quaternion.LookRotation(aim - cam.position);
                    // This raycast uses the player's remove mask only to print what the aim hits.
                    // It does not decide the result.
                    bool hit = Physics.Raycast(cam.position, cam.forward, out RaycastHit rayHit, 50f, player.Field("m_removeRayMask").GetValue<int>());
                    Line("  t1444 camera ray hits " + (hit
                        ? rayHit.collider.name + " (layer " + LayerMask.LayerToName(rayHit.collider.gameObject.layer) + "), piece " + (rayHit.collider.GetComponentInParent<Piece>() == piece)
                        : "nothing"));
                    Line(string.Format("  t1444 gates: canBeRemoved {0}, no-build zone {1}, private area ok {2}, CanBeRemoved {3}",
                        piece?.m_canBeRemoved, Location.IsInsideNoBuildLocation(dummy.transform.position),
                        PrivateArea.CheckAccess(dummy.transform.position, 0f, false, false), piece?.CanBeRemoved()));
                    Harmony harmony = new Harmony("pov.selftest.t1444");
                    // The gates are printed before NoBuildOff is installed as a prefix, and the
                    // patch lasts only for the RemovePiece call.
                    harmony.Patch(AccessTools.Method(typeof(Location), "IsInsideNoBuildLocation"), new HarmonyMethod(typeof(SelfTest), "NoBuildOff"));
                    try
                    {
                        removed = (bool)AccessTools.Method(typeof(Player), "RemovePiece").Invoke(p, null);
                    }
                    finally
                    {
                        harmony.UnpatchSelf();
                    }
                }
                finally
                {
                    player.Field("m_noPlacementCost").SetValue(noCost);
                }
                yield return W(1.5f);
                // A destroyed Unity object compares equal to null, so the dummy counts as gone if
                // it is destroyed, has no Character, or is dead.
                bool gone = dummy == null || dummyBody == null || dummyBody.IsDead();
                Check(removable && removed && gone,
                    string.Format("t1444 hammer remove on the training dummy: removable {0}, RemovePiece did it {1}, dummy gone {2} (expected True, True, True)", removable, removed, gone));
                // Whatever remains of the dummy is removed so later tests start without it.
                if (dummy != null) ZNetScene.instance.Destroy(dummy);
            }
            Clear(p);
            Rows();
            Line("  equip1020: " + (bad == 0 ? "OK" : bad + " problem(s)"));
            Line("  errors: " + ErrStop());
        }
    }
}
