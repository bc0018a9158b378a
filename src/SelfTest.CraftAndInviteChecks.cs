/*
 * Coroutine self-test that runs two checks in turn on a live player. First it picks an enabled
 * "one of" recipe that takes Fish1 at a crafting station. It strips those ingredients from the
 * player, spawns the station and a wooden chest holding six Fish1, and presses craft to check the
 * fish comes from the chest and not the bag. It then does three crafts with a refund row, and one
 * more press with empty rows that must not throw or change anything. Second, it builds the invite
 * panel on a throwaway canvas with the joined flag false, then true, and times when its CloseHit
 * image turns on. A finally block restores the settings and destroys everything spawned before the
 * summary lines are written.
 */
using System;
using System.Collections;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    public static partial class SelfTest
    {
        private static IEnumerator CraftAndInviteChecks(Player p)
        {
            // t carries the player, the GUI, both reflected methods and the bad count, and is
            // passed by ref to every Check and ChestCraft helper so they all share it.
            CraftRun t = new CraftRun();
            t.p = p;
            SelfTest.ErrStart();
            t.bad = 0;
            t.gui = InventoryGui.instance;
            t.press = AccessTools.Method(typeof(InventoryGui), "OnCraftPressed", null, null);
            t.craft = AccessTools.Method(typeof(InventoryGui), "DoCrafting", null, null);
            // Declared outside the try so the finally block can destroy whatever was created; null
            // means that step was never reached.
            GameObject stationObject = null;
            GameObject chestObject = null;
            GameObject canvas = null;
            // Both values are captured before anything changes them and are written back in the
            // finally block.
            bool notifyBefore = Plugin.NotifyCraft.Value;
            bool joinedBefore = DiscordInvite.JoinPressed;
            try
            {
                CraftRecipe r = new CraftRecipe();
                // The Any clause guards against null requirements and null items before reading
                // the item name.
                r.recipe = ObjectDB.instance.m_recipes.FirstOrDefault((Recipe rec) => rec != null && rec.m_enabled && rec.m_requireOnlyOneIngredient && rec.m_craftingStation != null && rec.m_resources.Any((Piece.Requirement q) => ((q != null) ? q.m_resItem : null) != null && q.m_resItem.name == "Fish1"));
                if (r.recipe == null)
                {
                    // Without a fitting recipe only this failure is recorded; the invite check
                    // below still runs because it sits outside the else.
                    SelfTest.Check(false, "t1882 a 'one of' recipe with Fish1 exists", ref t);
                }
                else
                {
                    ChestCraft chestCraft = new ChestCraft();
                    SelfTest.Clear(t.p);
                    SelfTest.Rows(new Mod[]
                    {
                        new Mod(Stat.CraftFromChests, 1f, false)
                    });
                    yield return SelfTest.W(0.3f);

                    // Collects the distinct display names of every non-null ingredient, which
                    // IsIngredient matches against.
                    chestCraft.ingredients = (from q in r.recipe.m_resources
                                              where ((q != null) ? q.m_resItem : null) != null
                                              select q).Select((Piece.Requirement q) => q.m_resItem.m_itemData.m_shared.m_name).Distinct<string>().ToArray<string>();
                    // ToList copies the matches first, so items are removed from a list that is
                    // not being enumerated; equipped items are unequipped before removal.
                    foreach (ItemDrop.ItemData item in t.p.GetInventory().GetAllItems().Where(chestCraft.IsIngredient).ToList<ItemDrop.ItemData>())
                    {
                        if (t.p.IsItemEquiped(item))
                        {
                            t.p.UnequipItem(item, false);
                        }
                        t.p.GetInventory().RemoveItem(item);
                    }
                    GameObject prefab = ZNetScene.instance.GetPrefab(Utils.GetPrefabName(r.recipe.m_craftingStation.gameObject));
                    // The station is placed two units in front of the player, snapped to ground
                    // height, and the chest 1.5 units to its right.
                    Vector3 pos = t.p.transform.position + t.p.transform.forward * 2f;
                    pos.y = ZoneSystem.instance.GetGroundHeight(pos);
                    stationObject = UnityEngine.Object.Instantiate<GameObject>(prefab, pos, Quaternion.identity);
                    chestObject = UnityEngine.Object.Instantiate<GameObject>(ZNetScene.instance.GetPrefab("piece_chest_wood"), pos + t.p.transform.right * 1.5f, Quaternion.identity);
                    yield return SelfTest.W(1f);

                    // GetComponentInChildren searches the spawned object and its children.
                    chestCraft.station = stationObject.GetComponentInChildren<CraftingStation>();
                    chestCraft.chest = chestObject.GetComponent<Container>();
                    Piece.Requirement fish = r.recipe.m_resources.First((Piece.Requirement q) => q.m_resItem.name == "Fish1");
                    chestCraft.name = fish.m_resItem.m_itemData.m_shared.m_name;
                    chestCraft.resultName = r.recipe.m_item.m_itemData.m_shared.m_name;
                    // Adds six Fish1 to the chest and saves it, so the only Fish1 the craft can
                    // use are in the chest.
                    chestCraft.chest.GetInventory().AddItem("Fish1", 6, 1, 0, t.p.GetPlayerID(), t.p.GetPlayerName(), false, false);
                    chestCraft.chest.Save();
                    // perCraft is the Fish1 amount at quality 1, the exact drop the chest must
                    // show after one craft.
                    int perCraft = fish.GetAmount(1);
                    int chestBefore = chestCraft.InChest();
                    int bagBefore = chestCraft.InBag(ref t);
                    int madeBefore = chestCraft.Made(ref t);
                    // Press returns null when the craft starts, otherwise a description of what
                    // went wrong; Finish is only called on null.
                    string thrown = chestCraft.Press(ref t, ref r);
                    SelfTest.Check(thrown == null, "t1882 'Craft' pressed with " + chestCraft.name + " only in the chest (recipe '" + r.recipe.name + "' at " + chestCraft.station?.m_name + "): " + (thrown ?? "craft started"), ref t);
                    if (thrown == null)
                    {
                        chestCraft.Finish(ref t);
                    }
                    yield return SelfTest.W(0.4f);

                    int inChest = chestCraft.InChest();
                    int inPlayer = chestCraft.InBag(ref t);
                    int made = chestCraft.Made(ref t);
                    // Passes only when the chest lost exactly perCraft, the bag is unchanged and
                    // the result count rose; e.g. chest 6 with perCraft 1 must end at 5.
                    SelfTest.Check(inChest == chestBefore - perCraft && inPlayer == bagBefore && made > madeBefore, string.Format("t1882 butchered from the chest: chest {0} -> {1} (expected -{2}), bag {3} -> {4} (expected unchanged), {5} {6} -> {7} (expected up)", new object[]
                    {
                        chestBefore,
                        inChest,
                        perCraft,
                        bagBefore,
                        inPlayer,
                        chestCraft.resultName,
                        madeBefore,
                        made
                    }), ref t);
                    // Keeps chest crafting and adds a refund chance of 1.
                    SelfTest.Rows(new Mod[]
                    {
                        new Mod(Stat.CraftFromChests, 1f, false),
                        new Mod(Stat.RefundChance, 1f, false)
                    });
                    yield return SelfTest.W(0.3f);

                    // The saved message is only counted if crafting notifications are on; the old
                    // value comes back in the finally block.
                    Plugin.NotifyCraft.Value = true;
                    // The localized text, with an English fallback, is what SavedCount looks for
                    // in the message queue.
                    chestCraft.saved = L.Id("ui.crafting.materials-saved", "Materials saved!");
                    int savedRolls = 0;
                    int spentRolls = 0;
                    for (int n = 0; n < 3; n++)
                    {
                        MessageLog messages = new MessageLog();
                        // The HUD's private queue field is read by name through Traverse, spelled
                        // as the field is named.
                        messages.queue = (Traverse.Create(MessageHud.instance).Field("m_msgQeue").GetValue() as IEnumerable);
                        int before = chestCraft.SavedCount(ref messages);
                        // Fish is counted in chest plus bag, so a craft drawing from either side
                        // shows up as spent.
                        int cs = chestCraft.InChest() + chestCraft.InBag(ref t);
                        int made2 = chestCraft.Made(ref t);
                        string thrown2 = chestCraft.Press(ref t, ref r);
                        if (thrown2 == null)
                        {
                            chestCraft.Finish(ref t);
                        }
                        // E.g. 5 before and 4 after gives spent 1; 5 and 5 gives 0.
                        int spent = cs - (chestCraft.InChest() + chestCraft.InBag(ref t));
                        bool notified = chestCraft.SavedCount(ref messages) > before;
                        bool made3 = chestCraft.Made(ref t) > made2;
                        // These tallies only feed the info line; the pass rule is the Check below.
                        if (spent == 0)
                        {
                            savedRolls++;
                        }
                        else
                        {
                            spentRolls++;
                        }
                        // Each craft must start and add a result, then either spend nothing with
                        // the message or spend exactly perCraft without it; any other amount
                        // fails.
                        SelfTest.Check(thrown2 == null && made3 && ((spent == 0 && notified) || (spent == perCraft && !notified)), string.Format("t1882 with a save chance, craft {0}: {1}, made {2}, fish spent {3}, 'Materials saved!' {4} (expected: spent 0 with the message, or {5} without)", new object[]
                        {
                            n + 1,
                            thrown2 ?? "started",
                            made3,
                            spent,
                            notified,
                            perCraft
                        }), ref t);
                        yield return SelfTest.W(0.2f);
                    }
                    SelfTest.Line(string.Format("  info t1882 save roll: saved {0}, spent {1}", savedRolls, spentRolls));
                    SelfTest.Rows(new Mod[0]);
                    yield return SelfTest.W(0.3f);

                    // Clears items IsStrayItem matches from the bag before the last press.
                    foreach (ItemDrop.ItemData item2 in t.p.GetInventory().GetAllItems().Where(chestCraft.IsStrayItem).ToList<ItemDrop.ItemData>())
                    {
                        t.p.GetInventory().RemoveItem(item2);
                    }
                    int inChest2 = chestCraft.InChest();
                    int made4 = chestCraft.Made(ref t);
                    string thrown3 = chestCraft.Press(ref t, ref r);
                    // The craft timer is reset right after the press and no Finish follows, so the
                    // counts below are read without completing a craft.
                    t.gui.m_craftTimer = -1f;
                    // A non-null return passes as long as it does not mention an exception and
                    // neither the chest nor the result count moved.
                    SelfTest.Check(!(thrown3 != null && thrown3.Contains("Exception")) && chestCraft.InChest() == inChest2 && chestCraft.Made(ref t) == made4, string.Format("t1882 without the chest node: press {0} (no exception expected), chest {1} -> {2}, result {3} -> {4}", new object[]
                    {
                        thrown3 ?? "started",
                        inChest2,
                        chestCraft.InChest(),
                        made4,
                        chestCraft.Made(ref t)
                    }), ref t);
                }
                // Clears the crafting recipe and station before the invite part.
                t.gui.m_craftRecipe = null;
                t.p.SetCraftingStation(null);
                // A separate overlay canvas holds the panel so it can be destroyed as a whole
                // afterwards.
                canvas = new GameObject("t1898-canvas", new Type[]
                {
                    typeof(RectTransform),
                    typeof(Canvas)
                });
                canvas.GetComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
                // Build is a static method looked up by name and invoked with the canvas transform
                // as its only argument.
                MethodInfo build = AccessTools.Method(typeof(DiscordInvite), "Build", null, null);
                foreach (bool joined in new bool[] { false, true })
                {
                    DiscordInvite.JoinPressed = joined;
                    // Close runs before Build so a panel left from an earlier pass is gone.
                    DiscordInvite.Close();
                    build.Invoke(null, new object[]
                    {
                        canvas.transform
                    });
                    // The true argument includes inactive objects, since the close image may start
                    // hidden.
                    Image close = canvas.GetComponentsInChildren<Image>(true).FirstOrDefault((Image img) => img.name == "CloseHit");
                    float start = Time.unscaledTime;
                    float shown = -1f;
                    // Polls once per frame for up to 4.5 unscaled seconds; shown stays -1 if the
                    // image never turns on or was not found.
                    while (close != null && Time.unscaledTime - start < 4.5f)
                    {
                        if (close.gameObject.activeSelf)
                        {
                            shown = Time.unscaledTime - start;
                            break;
                        }
                        yield return null;
                    }
                    // Expected delay is 1 s when joined and 3 s otherwise; the window is exp-0.1
                    // to exp+0.4, e.g. 0.9 to 1.4 s when joined, so a -1 always fails.
                    float exp = joined ? 1f : 3f;
                    SelfTest.Check(close != null && shown >= exp - 0.1f && shown <= exp + 0.4f, string.Format("t1898 joined flag {0}: CloseDelay {1:0.##} s, close line appeared after {2:0.00} s (expected ~{3:0} s)", new object[]
                    {
                        joined,
                        DiscordInvite.CloseDelay,
                        shown,
                        exp
                    }), ref t);
                    // Closes the panel and waits one frame before the next pass.
                    DiscordInvite.Close();
                    yield return null;
                }
            }
            finally
            {
                // Runs whether the try finishes or throws, resetting the flag, the notify setting,
                // the GUI craft state and the station.
                DiscordInvite.Close();
                DiscordInvite.JoinPressed = joinedBefore;
                Plugin.NotifyCraft.Value = notifyBefore;
                // t.gui is null if InventoryGui.instance was null when the test began.
                if (t.gui != null)
                {
                    t.gui.m_craftTimer = -1f;
                    t.gui.m_craftRecipe = null;
                }
                t.p.SetCraftingStation(null);
                if (canvas != null)
                {
                    UnityEngine.Object.Destroy(canvas);
                }
                if (chestObject != null)
                {
                    // The spawned chest and station are removed through ZNetScene.Destroy, while
                    // the plain canvas uses Object.Destroy.
                    ZNetScene.instance.Destroy(chestObject);
                }
                if (stationObject != null)
                {
                    ZNetScene.instance.Destroy(stationObject);
                }
                SelfTest.Rows(new Mod[0]);
            }
            // Reports whether the finally block put the joined flag back to its saved value.
            SelfTest.Line(string.Format("  t1898 flag restored: {0} ({1})", DiscordInvite.JoinPressed == joinedBefore, joinedBefore));
            // Prints OK only when no check added to t.bad.
            SelfTest.Line("  t1027b-b: " + ((t.bad == 0) ? "OK" : (t.bad.ToString() + " problem(s)")));
            // ErrStop closes the error capture opened by ErrStart at the start.
            SelfTest.Line("  errors: " + SelfTest.ErrStop());
        }
    }
}
