/*
 * When the local player sits inside an interior and has the ReturnPath stat, a Player.Update
 * postfix works out the current dungeon's id and may open a confirmation window. For Halls the id
 * comes from HallsDelver; otherwise it is the ZDO id of the nearest DungeonGenerator. The window
 * opens only if that id is not already in the per-world list kept in the player's custom data and
 * an exit can be found. The window is built once and kept across scenes. Its Go button runs Fly,
 * which takes the Surtling Cores, records the id and moves the player to the Halls exit point or
 * in front of the nearest Teleport. Further patches free the cursor, report a menu as visible, and
 * close the window on Escape, on death, on leaving the interior or on scene teardown.
 */
using System.Collections.Generic;
using System.Globalization;
using HarmonyLib;
using PassiveTree.Encounters.Halls;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree
{
    // ПУТЬ ВОЗВРАТА
    // ——— Сесть внутри подземелья — окно предлагает за ядра перенестись к выходу.
    // Раз на каждое подземелье.
    public static class CraftReturnPath
    {
        /// <summary>
        /// Null when no progress is loaded, and then Has reports every stat as absent.
        /// </summary>
        private static StatSet S
        {
            get
            {
                return Progress.Current?.Stats;
            }
        }

        private static bool Has(Stat s)
        {
            return S?.Has(s) ?? false;
        }

        // Цена в ядрах — настройка returnpath.cost.
        private static int Price
        {
            get
            {
                // The tunable is rounded to the nearest integer and clamped at zero; for example
                // 2.6 gives 3, and -1 gives 0, which makes the trip free.
                return Mathf.Max(0, Mathf.RoundToInt(Tunables.Of("returnpath.cost")));
            }
        }

        private static string Key
        {
            get
            {
                // The used-dungeon list is stored under a key that includes the world UID, so each
                // world keeps its own list; without ZNet the suffix is "0".
                return "pt.retpath." + ((ZNet.instance != null) ? ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture) : "0");
            }
        }

        /// <summary>
        /// Picks the generator nearest in XZ that is within 200 horizontally and no more than 400
        /// apart vertically, and returns its ZDO uid as a string. With generators at XZ distances
        /// 150 and 250, the 150 one wins; if the only one is 250 away the result is null and the
        /// window never opens.
        /// </summary>
        private static string DungeonId(Vector3 me)
        {
            DungeonGenerator best = null;
            float bd = float.MaxValue;
            foreach (DungeonGenerator g in Registry.Live<DungeonGenerator>(Registry.Dungeons, genBuf))
            {
                Vector3 p = g.transform.position;
                if (Mathf.Abs(p.y - me.y) > 400f)
                    continue;
                float d = Utils.DistanceXZ(p, me);
                if (d < bd && d < 200f)
                {
                    bd = d;
                    best = g;
                }
            }
            // A generator without a valid net view also yields null, so its dungeon cannot be
            // identified.
            ZDO zdo = (best != null && best.m_nview != null && best.m_nview.IsValid()) ? best.m_nview.GetZDO() : null;
            return (zdo == null) ? null : zdo.m_uid.ToString();
        }

        // Ближайший выход подземелья.
        private static Teleport Exit(Vector3 me)
        {
            Teleport best = null;
            float bd = float.MaxValue;
            // Scans every Teleport in the scene on each call and skips those more than 150 away in
            // height. Squared 3D distance is enough here because it is only compared, never used
            // as a length.
            foreach (Teleport t in Object.FindObjectsByType<Teleport>(FindObjectsSortMode.None))
            {
                if (t == null || Mathf.Abs(t.transform.position.y - me.y) > 150f)
                    continue;
                // Цель выше 3000 — это вход вглубь, а не выход.
                if (t.m_targetPoint != null && t.m_targetPoint.transform.position.y > 3000f)
                    continue;
                float d = (t.transform.position - me).sqrMagnitude;
                if (d < bd)
                {
                    bd = d;
                    best = t;
                }
            }
            return best;
        }

        /// <summary>
        /// Parses the semicolon-joined id list and skips empty segments. It returns a new, possibly
        /// empty set on every call, so callers may change it freely.
        /// </summary>
        private static HashSet<string> Used(Player p)
        {
            HashSet<string> set = new HashSet<string>();
            string s;
            if (p != null && p.m_customData != null && p.m_customData.TryGetValue(Key, out s))
                foreach (string id in s.Split(';'))
                    if (id.Length > 0)
                        set.Add(id);
            return set;
        }

        private static void MarkUsed(Player p, string id)
        {
            // The whole entry is rewritten from the set, so marking the same id twice does not
            // lengthen the stored string.
            HashSet<string> set = Used(p);
            set.Add(id);
            if (p != null && p.m_customData != null)
                p.m_customData[Key] = string.Join(";", set);
        }

        // Сидит: эмоция "sit" или крепление с анимацией стула.
        private static bool Sitting(Player p)
        {
            // Riding counts as sitting only when the attach animation name contains "chair"; other
            // attachments do not trigger the window.
            return p.m_emoteState == "sit" || (p.IsAttached() && p.m_attachAnimation != null && p.m_attachAnimation.Contains("chair"));
        }

        public static bool Open
        {
            get
            {
                // Stays false until Build has created the window.
                return window != null && window.activeSelf;
            }
        }

        // Иконка ценника — ядро того же Surtling Core.
        private static Sprite CoreIcon()
        {
            // The result can be null, and Show then hides the icon instead of drawing an empty
            // image.
            return ObjectDB.instance?.GetItemPrefab(Core)?.GetComponent<ItemDrop>()?.m_itemData?.GetIcon();
        }

        private static int Have(Player p)
        {
            // Counts cores by their shared item name and falls back to a fixed token if the prefab
            // cannot be resolved.
            return p.GetInventory().CountItems(ObjectDB.instance?.GetItemPrefab(Core)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name ?? "$item_surtlingcore");
        }

        private static void Build()
        {
            // Build is idempotent; the window object persists across scene loads via
            // DontDestroyOnLoad, so it is created only once per session.
            if (window != null)
                return;
            window = new GameObject("PT_ReturnPath");
            Object.DontDestroyOnLoad(window);
            Canvas canvas = window.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 60;
            CanvasScaler cs = window.AddComponent<CanvasScaler>();
            cs.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            cs.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales the UI by screen height only, keeping the 520 by 230 panel
            // proportionate on wide screens.
            cs.matchWidthOrHeight = 1f;
            window.AddComponent<GraphicRaycaster>();
            Image panel = UiKit.Image(window.transform, "Panel", RefinedUI.Utility, Color.white, Image.Type.Sliced);
            UiKit.Rect(panel.gameObject, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(520f, 230f));
            UiKit.Rect(UiKit.Text(panel.transform, "Title", L.Id("ui.retpath.title", "Return Path"), 26f, RefinedUI.Gold, TextAlignmentOptions.Center, true).gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -34f), new Vector2(480f, 36f));
            UiKit.Rect(UiKit.Text(panel.transform, "Text", L.Id("ui.retpath.text", "Fly to the exit of this dungeon? Once per dungeon."), 18f, Color.white, TextAlignmentOptions.Center, false).gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -84f), new Vector2(480f, 50f));
            // Кнопка с ценником и иконкой ядра.
            go = UiKit.Button(panel.transform, "Go", new Vector2(0.5f, 0f), new Vector2(-122f, 46f), new Vector2(230f, 48f), Fly, 18f, true);
            goLabel = go.GetComponentInChildren<TextMeshProUGUI>();
            GameObject ic = new GameObject("CoreIcon", typeof(RectTransform));
            ic.transform.SetParent(go.transform, false);
            RectTransform rt = (RectTransform)ic.transform;
            // The icon is anchored to the button's right edge, 22 units inward.
            rt.anchorMin = (rt.anchorMax = new Vector2(1f, 0.5f));
            rt.anchoredPosition = new Vector2(-22f, 0f);
            rt.sizeDelta = new Vector2(30f, 30f);
            goIcon = ic.AddComponent<Image>();
            goIcon.preserveAspect = true;
            // The icon does not receive raycasts, so clicks on it fall through to the button.
            goIcon.raycastTarget = false;
            UiKit.Button(panel.transform, "Close", new Vector2(0.5f, 0f), new Vector2(122f, 46f), new Vector2(230f, 48f), Hide, 18f, false);
            window.SetActive(false);
        }

        private static void Show(Player p, string id)
        {
            // Build must run first because the label, icon and button fields are null until then.
            // With a price of 5 and 3 cores held, the label reads "Not enough: 2" and the button
            // is disabled.
            CraftReturnPath.Build();
            CraftReturnPath.dungeon = id;
            int have = CraftReturnPath.Have(p);
            int price = CraftReturnPath.Price;
            bool ok = have >= price;
            // The icon is refreshed on every Show rather than once in Build, so it still appears
            // if ObjectDB was not ready when the window was built.
            CraftReturnPath.goIcon.sprite = CraftReturnPath.CoreIcon();
            CraftReturnPath.goIcon.enabled = (CraftReturnPath.goIcon.sprite != null);
            CraftReturnPath.goLabel.text = (ok ? string.Format(L.Id("ui.retpath.go", "Fly to the exit: {0}"), price) : string.Format(L.Id("ui.retpath.short", "Not enough: {0}"), price - have));
            CraftReturnPath.go.interactable = ok;
            CraftReturnPath.window.SetActive(true);
        }

        private static void Hide()
        {
            if (CraftReturnPath.window != null)
                CraftReturnPath.window.SetActive(false);
        }

        private static void Fly()
        {
            Player p = Player.m_localPlayer;
            // The dungeon id captured in Show is required; without it nothing is charged or
            // marked.
            if (p == null || CraftReturnPath.dungeon == null)
            {
                CraftReturnPath.Hide();
                return;
            }
            // The Halls branch is checked first, and in that case no Teleport is needed.
            Vector3? halls = HallsDelver.ExitPoint(p.transform.position);
            if (halls != null)
            {
                // В Чертогах свой выход — ставим игрока туда напрямую.
                if (Have(p) < CraftReturnPath.Price)
                {
                    CraftReturnPath.Hide();
                    return;
                }
                string item = ObjectDB.instance?.GetItemPrefab(Core)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
                // When the price is zero or the item name cannot be resolved, nothing is removed,
                // but the dungeon is still marked as used.
                if (CraftReturnPath.Price > 0 && item != null)
                    p.GetInventory().RemoveItem(item, CraftReturnPath.Price);
                CraftReturnPath.MarkUsed(p, CraftReturnPath.dungeon);
                // The sit emote is stopped before moving the player, so the player does not arrive
                // still seated.
                p.StopEmote();
                HallsRun.Place(p, halls.Value + Vector3.up * 0.3f);
                CraftReturnPath.Hide();
                return;
            }
            // Exit is searched again from the current position at click time rather than reused
            // from when the window was opened.
            Teleport exit = CraftReturnPath.Exit(p.transform.position);
            if (exit == null || CraftReturnPath.Have(p) < CraftReturnPath.Price)
            {
                CraftReturnPath.Hide();
                return;
            }
            string n = ObjectDB.instance?.GetItemPrefab(Core)?.GetComponent<ItemDrop>()?.m_itemData?.m_shared?.m_name;
            if (CraftReturnPath.Price > 0 && n != null)
                p.GetInventory().RemoveItem(n, CraftReturnPath.Price);
            CraftReturnPath.MarkUsed(p, CraftReturnPath.dungeon);
            p.StopEmote();
            // The player is placed 1.5 units in front of the exit along its forward axis, facing
            // the same way as the exit.
            Vector3 pos = exit.transform.position + exit.transform.forward * 1.5f;
            p.TeleportTo(pos, exit.transform.rotation, false);
            CraftReturnPath.Hide();
        }

        private static readonly List<DungeonGenerator> genBuf = new List<DungeonGenerator>();

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Player_Update
        {
            private static void Postfix(Player __instance)
            {
                Player p = __instance;
                if (p != Player.m_localPlayer)
                    return;
                bool sit = CraftReturnPath.Sitting(p);
                // Only the frame on which sitting starts can open the window, so staying seated
                // does not reopen it after Close.
                if (sit && !CraftReturnPath.wasSitting && CraftReturnPath.Has(Stat.ReturnPath) && p.InInterior() && !CraftReturnPath.Open)
                {
                    Vector3? halls = HallsDelver.ExitPoint(p.transform.position);
                    string id = ((halls != null) ? HallsDelver.DungeonId(p.transform.position) : CraftReturnPath.DungeonId(p.transform.position));
                    // The window needs a known dungeon id that has not been used, plus a usable
                    // exit: either a Halls exit point or a Teleport found by Exit.
                    if (id != null && !CraftReturnPath.Used(p).Contains(id) && (halls != null || CraftReturnPath.Exit(p.transform.position) != null))
                        CraftReturnPath.Show(p, id);
                }
                // wasSitting is updated every frame after the check, which is what makes the check
                // fire on the rising edge only.
                CraftReturnPath.wasSitting = sit;
                // The window closes by itself once the player leaves the interior or dies.
                if (CraftReturnPath.Open && (!p.InInterior() || p.IsDead()))
                    CraftReturnPath.Hide();
            }
        }

        // Пока окно открыто, игра считает меню видимым — курсор свободен, ввод не уходит в игру.
        [HarmonyPatch(typeof(Menu), "IsVisible")]
        private static class Menu_Visible
        {
            private static void Postfix(ref bool __result)
            {
                // Reporting a menu as visible blocks game input while the window is open.
                if (CraftReturnPath.Open)
                    __result = true;
            }
        }

        // Пока окно открыто, курсор не захватывается.
        [HarmonyPatch(typeof(GameCamera), "UpdateMouseCapture")]
        private static class Mouse
        {
            private static bool Prefix()
            {
                if (!CraftReturnPath.Open)
                    return true;
                // Returning false skips the original method, so the camera cannot re-lock the
                // cursor while the window is open.
                ZCursor.LockState = CursorLockMode.None;
                ZCursor.Show();
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "Update")]
        private static class Escape
        {
            private static void Postfix(Player __instance)
            {
                // Escape is handled in a separate Player.Update postfix and closes the window
                // without charging anything.
                if (CraftReturnPath.Open && __instance == Player.m_localPlayer && ZInput.GetKeyDown(KeyCode.Escape, true))
                    CraftReturnPath.Hide();
            }
        }

        [HarmonyPatch(typeof(ZNetScene), "OnDestroy")]
        private static class ExitScene
        {
            private static void Prefix()
            {
                CraftReturnPath.Hide();
                // wasSitting is reset so that a player who is seated when a scene loads still
                // counts as newly sitting.
                CraftReturnPath.wasSitting = false;
            }
        }

        private const string Core = "SurtlingCore";

        private static bool wasSitting;

        private static GameObject window;

        private static Button go;

        private static TextMeshProUGUI goLabel;

        private static Image goIcon;

        /// <summary>
        /// Set by Show and read by Fly to mark the dungeon as used.
        /// </summary>
        private static string dungeon;
    }
}
