/*
 * Places a held weapon's own skill gem on the skill bar the first time a player takes the weapon
 * in hand, and provides the checkbox that switches this on or off. Tick compares the hand items
 * with the ones it last saw and calls OnTaken only when they change. OnTaken finds the weapon's
 * bindable gem on the gem board, moves it off a home cell if needed, binds it to slot 0 of the
 * weapon's set and marks the item. Marks are player IDs kept in the item's custom data, and
 * nothing is placed until FirstLogin has stamped the character.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Jotunn.Utils;
using PassiveTree.Loot;
using PassiveTree.UI;
using SoftReferenceableAssets;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.Gems
{
    /// <summary>
    /// Auto-equips a weapon's built-in skill gem onto the skill bar when the weapon is taken in hand,
    /// where the weapon has a set to hold it. Each weapon is marked per player once handled, so it is
    /// left alone afterwards. Also the checkbox that turns this on or off.
    /// </summary>
    public static class AutoWeaponGem
    {
        /// <summary>
        /// An item custom-data entry holding the comma-separated IDs of the players the piece was
        /// handled for; SeenKey is stored on the player instead.
        /// </summary>
        public const string MarkKey = "pt.sbauto";
        public const string SeenKey = "pt.sbauto.seen";
        /// <summary>
        /// Stored in PlayerPrefs, so the choice is shared by every character on the machine.
        /// </summary>
        const string PrefKey = "selnotix.gems.auto-weapon-gem";

        /// <summary>Sockets this has filled over the session.</summary>
        public static int Placed;

        /// <summary>Weapons this has marked over the session.</summary>
        public static int Marked;

        /// <summary>
        /// The last hand items and player that Tick saw, compared by reference to notice a change.
        /// </summary>
        static ItemDrop.ItemData seenL;
        static ItemDrop.ItemData seenR;
        static Player seenOf;

        /// <summary>The auto-equip preference, kept in PlayerPrefs. On in a fresh install.</summary>
        public static bool Enabled
        {
            // Any stored value other than 1 counts as off, and a failing read counts as on; a
            // failing write is dropped.
            get { try { return PlayerPrefs.GetInt(PrefKey, 1) == 1; } catch { return true; } }
            set { try { PlayerPrefs.SetInt(PrefKey, value ? 1 : 0); PlayerPrefs.Save(); } catch { } }
        }

        /// <summary>
        /// Invariant culture keeps the stored ID text the same in every locale, so the comparisons
        /// in Taken match.
        /// </summary>
        static string Who(Player p) => p.GetPlayerID().ToString(CultureInfo.InvariantCulture);

        /// <summary>
        /// Whether the piece is already marked for this player. A list of owners rather than a flag, as
        /// more than one character may own the piece in turn.
        /// </summary>
        public static bool Taken(ItemDrop.ItemData it, Player p)
        {
            if (it?.m_customData == null || p == null || !it.m_customData.TryGetValue(MarkKey, out string v) || string.IsNullOrEmpty(v)) {
                return false;
            }
            string me = Who(p);

            // Whole entries are compared, not substrings: with "12,34", player 34 is taken and
            // player 3 is not.
            return v.Split(',').Contains(me);
        }

        static void Mark(ItemDrop.ItemData it, Player p)
        {
            // Pieces already taken are left as they are, so an ID is never listed twice and Marked
            // counts only new marks.
            if (it == null || p == null || Taken(it, p)) return;
            if (it.m_customData == null) it.m_customData = new();
            var owners =
                it.m_customData.TryGetValue(MarkKey, out string v) && !string.IsNullOrEmpty(v)
                    ? v.Split(',').ToList()
                    : new List<string>();
            owners.Add(Who(p));
            // Only the newest 8 owners are kept: adding a ninth drops the first in the list.
            if (owners.Count > 8) {
                owners.RemoveRange(0, owners.Count - 8);
            }
            it.m_customData[MarkKey] = string.Join(",", owners);
            Marked++;
        }

        /// <summary>The piece's first bindable gem, primary skills first.</summary>
        public static GemDef GemOf(ItemDrop.ItemData it) =>
            ItemGrants.GemsOf(it).Where(SkillButtons.Bindable).OrderBy(d => d.ImportedSkill?.Primary == false ? 1 : 0)
                     .FirstOrDefault();

        /// <summary>
        /// Once per character: when bound, the weapons it already carries are marked, not equipped,
        /// so only pieces taken up from now on are placed automatically.
        /// </summary>
        internal static void FirstLogin(Player p, bool bound)
        {
            if (p?.m_customData == null || p.m_customData.ContainsKey(SeenKey)) return;
            Inventory inv = p.GetInventory();
            if (inv == null) return;
            // When bound is false nothing is marked, yet the stamp below is still written.
            if (bound) {
                foreach (ItemDrop.ItemData it in inv.GetAllItems())
                    if (it?.m_shared != null && GemOf(it) != null) Mark(it, p);
            }

            // Stamped either way, so this runs once per character.
            p.m_customData[SeenKey] = "1";
        }

        /// <summary>
        /// Puts the weapon's gem into the first slot of the weapon's set, moving it off a home cell to
        /// a free open cell first. A gem already on the bar only marks the weapon.
        /// </summary>
        internal static void OnTaken(Player p, ItemDrop.ItemData it)
        {
            // A piece already marked for this player is left alone, even if its gem was later
            // taken off the bar.
            if (!Enabled || !GemSystem.On || p == null || it == null || Taken(it, p)) return;
            int set = SkillButtons.SetOf(p, it);
            if (set < 0) return;
            GemDef def = GemOf(it);
            if (def == null) return;
            // Nothing is placed before FirstLogin stamps the character, so weapons already carried
            // are not bound in the first frames.
            if (p.m_customData == null || !p.m_customData.ContainsKey(SeenKey)) return;

            string iid = ItemGrants.Iid(ItemGrants.UidOf(it), def);
            if (SkillButtons.PlacesOf(iid).Count > 0) {
                Mark(it, p);
                return;
            }

            BoardState board = GemPlayer.State;
            // When no cell holds the gem, the default pair's null key ends the call without a
            // mark, so it is tried again the next time the hands change.
            string at = board.Cells.FirstOrDefault(kv => kv.Value?.Iid == iid).Key;
            if (at == null) return;

            if (GemBoard.IsHome(at)) {
                string free = null;
                // Takes the first open, empty cell in the board's cell order. A non-null result
                // from Move ends the call and leaves the gem at home.
                foreach (Cell cell in GemBoard.Cells) {
                    if (board.IsOpen(cell.Id) && board.At(cell.Id) == null) {
                        free = cell.Id;
                        break;
                    }
                }
                if (free == null || GemPlayer.Move(at, free) != null) return;
                at = free;
            }

            // The gem is read back from the board after any move and checked against iid, so only
            // the gem that really landed is bound.
            GemInstance gem = GemPlayer.State.At(at);
            if (gem == null || gem.Iid != iid) return;
            SkillButtons.Set(set, 0, gem);
            Placed++;
            Mark(it, p);
        }

        /// <summary>
        /// Looks at what the player holds in hand, and only when that changes, rather than walking the
        /// whole inventory every frame.
        /// </summary>
        internal static void Tick(Player p)
        {
            // Returns early while the same player holds the same two items. When the board is not
            // readable, the seen items stay as they were, so the check repeats next frame. With
            // the option off they are still updated, so turning it on acts only on the next change
            // of hands.
            if (p == null || !GemSystem.On) return;

            if (ReferenceEquals(p, seenOf) && ReferenceEquals(p.m_leftItem, seenL)
             && ReferenceEquals(p.m_rightItem, seenR)) {
                return;
            }

            if (!GemPlayer.Readable(p)) return;

            seenOf = p;
            seenL = p.m_leftItem;
            seenR = p.m_rightItem;
            if (!Enabled) return;
            SkillButtons.Ensure();
            // The right hand goes first; a left item that is the same object as the right, as with
            // a two-handed weapon, is not handled twice.
            if (seenR != null && SkillButtons.RowItem(seenR)) OnTaken(p, seenR);
            if (seenL != null && !ReferenceEquals(seenL, seenR) && SkillButtons.RowItem(seenL)) OnTaken(p, seenL);
        }

        /// <summary>The checkbox beside the panel's title that turns auto-equip on or off.</summary>
        internal sealed class Check : MonoBehaviour
        {
            RectTransform rt;
            Image box, tick;
            TMP_Text label;

            public static Check Make(Transform parent, TMP_FontAsset font)
            {
                var c = UiKit.Go("Auto weapon gem", parent)
                            .AddComponent<Check>();
                c.Build(font);

                return c;
            }

            void Build(TMP_FontAsset font)
            {
                // Anchored and pivoted top-left, so Place takes y as a distance down from the
                // panel's top.
                rt = (RectTransform) transform;
                rt.anchorMin = rt.anchorMax = rt.pivot = new(0f, 1f);
                // A transparent plate is the button's target, so the whole row, label included,
                // takes the click; the child images and text ignore raycasts for the same reason.
                var plate = gameObject.AddComponent<Image>();
                plate.color = new(0, 0, 0, 0);
                var b = gameObject.AddComponent<Button>();
                b.targetGraphic = plate;
                b.transition = Selectable.Transition.None;
                b.onClick.AddListener(Flip);

                box = UiKit.Image(rt,
                                  "Box",
                                  UiKit.White,
                                  new(0.07f, 0.06f, 0.05f, 0.92f),
                                  Image.Type.Simple);
                RectTransform b2 = box.rectTransform;
                b2.pivot = new(0f, 0.5f);
                b2.anchorMin = b2.anchorMax = new(0f, 0.5f);
                box.raycastTarget = false;

                Image frame = UiKit.Image(box.rectTransform,
                                          "Frame",
                                          SkillButtonsView.Ring(),
                                          SkillButtonsView.Gold,
                                          Image.Type.Sliced);
                UiKit.Stretch(frame.gameObject, -1, -1, -1, -1);
                frame.raycastTarget = false;
                tick = UiKit.Image(box.rectTransform,
                                   "Tick",
                                   UiKit.White,
                                   SkillButtonsView.Gold,
                                   Image.Type.Simple);
                UiKit.Stretch(tick.gameObject, 4, 4, 4, 4);
                tick.raycastTarget = false;

                label = UiKit.TextOn(UiKit.Go("Label", rt), font);
                RectTransform u = label.rectTransform;
                u.anchorMin = new(0f, 0f);
                u.anchorMax = new(1f, 1f);
                u.pivot = new(0f, 0.5f);
                label.fontSize = 13f;
                label.alignment = TextAlignmentOptions.MidlineLeft;
                label.raycastTarget = false;
                label.color = new(0.85f, 0.80f, 0.68f);
                label.textWrappingMode = TextWrappingModes.NoWrap;
                label.overflowMode = TextOverflowModes.Ellipsis;
            }

            public void Place(float x,
                              float y,
                              float w,
                              float h)
            {
                rt.anchoredPosition = new(x, -y);
                rt.sizeDelta = new(w, h);
                // The box side is 16, or the row height if that is smaller: h 24 gives 16, h 12
                // gives 12, and the label starts 8 past the box.
                float s = Mathf.Min(16f, h);
                box.rectTransform.sizeDelta = new(s, s);
                box.rectTransform.anchoredPosition = Vector2.zero;
                label.rectTransform.offsetMin = new(s + 8f, 0f);
                label.rectTransform.offsetMax = Vector2.zero;
            }

            public void Show()
            {
                // The tick shows the stored preference, so calling Show after any change keeps the
                // two in step.
                tick.enabled = AutoWeaponGem.Enabled;
                label.text = L.Id("gem.button.auto-weapon", "Automatically equip weapon's built-in skill gems");
            }

            internal void Flip()
            {
                // The setter saves at once; the checkbox is then redrawn and a sound plays.
                AutoWeaponGem.Enabled = !AutoWeaponGem.Enabled;
                Show();
                JewelSfx.Place();
            }
        }
    }
}
