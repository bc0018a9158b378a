/*
 * Drives the craft-mode side panels of the tree window and the switch between the built-in wheel
 * and externally registered custom trees. A points plaque shows spent against maximum craft
 * points, and a pop-up card splits those points by source and is placed above the plaque inside
 * the window. The daily quest panel is built once under craftPoints, keeps a pool of task rows
 * that only grows, and is laid out again from top to bottom on every refresh. Its track toggle and
 * its per-row reroll buttons change the shared craft progress and then run that refresh again.
 * Opening a custom tree saves the wheel's pan and zoom, hides the wheel's active children and
 * builds the custom view; leaving it restores all three.
 */
using System;
using System.Linq;
using PassiveTree.Effects;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Valheim.UI;
using static PassiveTree.UI.TreeStyle;

namespace PassiveTree.UI
{
    public partial class TreeWindow
    {
        /// <summary>
        /// Destroys the plaque and its points card, then nulls every cached part, so the refresh
        /// and show methods that check these fields do nothing until the plaque is built again.
        /// craftHelpRows is cleared because its texts belonged to the destroyed card.
        /// </summary>
        private void DropCraftPlaque()
        {
            // Unity's object truth test is false both for null and for an object that is already
            // destroyed, so a second call is harmless.
            if (craftPointsInfo) UnityEngine.Object.Destroy(craftPointsInfo.gameObject);
            if (craftPlaque) UnityEngine.Object.Destroy(craftPlaque.gameObject);
            craftPointsInfo = null;
            craftPlaque = null;
            craftPlaqueBig = null;
            craftPlaqueOf = null;
            craftHelpFree = null;
            craftHelpRows.Clear();
        }

        /// <summary>
        /// Puts points spent into the big number and places the " / max" suffix right after its
        /// digits. For example, if the number measures 30 px wide, the suffix goes to x = Pq(26) +
        /// 30, level with the number's top.
        /// </summary>
        private void RefreshCraftPlaque()
        {
            var progress = Craft;
            if (!craftPlaqueBig || progress == null) return;
            craftPlaqueBig.text = progress.Spent.ToString();
            // Measures the number's preferred width, limited to 200, so the suffix follows the
            // real digit width and does not sit at a fixed offset.
            float w = craftPlaqueBig.GetPreferredValues(craftPlaqueBig.text, 200f, 0f).x;
            craftPlaqueOf.text = $" / {progress.MaxTotalPoints}";
            craftPlaqueOf.rectTransform.anchoredPosition = new Vector2(Pq(26f) + w, -Pq(26f));
        }

        /// <summary>Разбивка очков крафта по источникам: уровни, эврика, рунные камни.</summary>
        private void ShowCraftPointsInfo()
        {
            var progress = Craft;
            // The card needs at least three help rows. Row 0 holds levels, row 1 holds discoveries
            // and the last row holds runestones; any rows between the second and the last keep
            // their text but are still dressed below.
            if (!craftPointsInfo || progress == null || craftHelpRows.Count < 3) return;
            craftPointsInfo.gameObject.SetActive(true);
            // Moved to the end of its siblings so it draws on top of them.
            craftPointsInfo.SetAsLastSibling();
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            int areas = CraftProgressionCatalog.Areas.Values.Count(a => !a.Reserved);
            {
                var (head, cap, levelL2, levelL3) = craftHelpRows[0];
                int levelsCap = CraftProgress.LevelCap;
                // Level points above LevelCap are counted separately. With LevelPoints 27 and a
                // cap of 25, the cap text reads "25 / 25" and a second line reports 2 carried
                // points.
                int carried = Math.Max(0, progress.LevelPoints - levelsCap);
                head.text = L.Id("ui.craft.points.levels", "Craft levels");
                cap.text = $"{Math.Min(progress.LevelPoints, levelsCap)} / {levelsCap}";
                levelL2.text = string.Format(L.Id("ui.craft.points.levels-l2", "Craft level {0} · a point for each level gained."), progress.Level)
                               + (carried > 0 ? "\n" + string.Format(L.Id("ui.craft.points.levels-carried", "+{0} points spent before the level cap: they stay yours, and new points from other sources first cover them"), carried) : "");
                levelL3.text = L.Id("ui.craft.points.levels-peace", "Experience: peaceful work - gathering, mining, chopping, crafting, building, farming, fishing, taming, travel.");
            }
            {
                var (head, cap, eureka, eurekaL3) = craftHelpRows[1];
                head.text = L.Id("ui.craft.points.eureka", "Eureka!");
                cap.text = $"{progress.EurekaPoints} / {Eureka.TotalCap}";
                eureka.text = L.Id("ui.craft.points.eureka-l2c", "Any craft work can end in a discovery: +1 point.");
                eurekaL3.text = string.Format(L.Id("ui.craft.points.eureka-l3c", "Up to {0} discoveries in each profession."), Eureka.Cap);
            }
            {
                var (head, cap, runes, runesL3) = craftHelpRows[craftHelpRows.Count - 1];
                head.text = L.Id("ui.craft.points.runestones", "Runestones");
                cap.text = $"{progress.RunePoints} / {Runestones.CraftCap}";
                runes.text = string.Format(L.Id("ui.craft.points.runestones-l2", "+{0} point for everyone on the server for each stone read."), Runestones.CraftPerRune);
                runesL3.text = string.Format(L.Id("ui.craft.points.runestones-l3c", "Read: {0} · up to {1} points per biome."), Runestones.Found, Runestones.PointsPerBiome);
            }
            // Available can be negative; Mathf.Max shows it as 0 and never as a minus figure.
            craftHelpFree.text = string.Format(L.Id("ui.tree.free", "Free {0}"), Mathf.Max(0, progress.Available));
            foreach (var row in craftHelpRows)
            {
                // The two detail texts of every row go to Dress only after their final text is
                // set.
                Dress(row.Item3);
                Dress(row.Item4);
            }
            {
                // Щиток встает над плашкой очков и не выходит за края окна.
                var anchor = craftPlaque.TransformPoint(new Vector3(0f, Pq(112f) / 2f, 0f));
                // Turns a world point above the plaque into rootRect-local coordinates. The null
                // camera is the form screen-space overlay canvases use for this conversion.
                RectTransformUtility.ScreenPointToLocalPointInRectangle(rootRect, RectTransformUtility.WorldToScreenPoint(null, anchor), null, out Vector2 at);
                var area = rootRect.rect.size;
                // Shifts the local point by half the window size, then Hp(310) left and Pq(18) up,
                // so the Hp(620)-wide card centres over the anchor.
                var pos = at + area * 0.5f + new Vector2(-Hp(310f), Pq(18f));
                // Keeps 8 px margins on both sides. For a 1920-wide area with Hp(620) = 620, x is
                // held between 8 and 1292. The y limit keeps the card's top 8 px below the
                // window's top edge.
                pos.x = Mathf.Clamp(pos.x, 8f, area.x - Hp(620f) - 8f);
                pos.y = Mathf.Min(pos.y, area.y - craftPointsInfo.rect.height - 8f);
                craftPointsInfo.anchoredPosition = pos;
            }
        }

        /// <summary>Панель ежедневных задач профессий с переключателем трекера.</summary>
        private void BuildCraftTasks()
        {
            // Builds only once. It returns when the craftPoints parent is missing or the panel
            // already exists, so RefreshCraftTasks can call it every time. The top-left anchor and
            // pivot match the coordinates that Put uses.
            if (!craftPoints || craftTasks) return;
            craftTaskRows.Clear();
            var go = UiKit.Go("CraftTasks", craftPoints);
            craftTasks = go.GetComponent<RectTransform>();
            craftTasks.anchorMin = craftTasks.anchorMax = new Vector2(0f, 1f);
            craftTasks.pivot = new Vector2(0f, 1f);
            craftTasks.anchoredPosition = Vector2.zero;

            // The background fills the panel and is a raycast target, so clicks on the panel stop
            // there and do not reach UI behind it.
            craftTasksBg = UiKit.Image(go.transform, "Surface", RefinedUI.Utility, Color.white, Image.Type.Sliced);
            UiKit.Stretch(craftTasksBg.gameObject, 0f, 0f, 0f, 0f);
            craftTasksBg.raycastTarget = true;
            craftTasksBg.preserveAspect = false;
            craftTasksHead = UiKit.Text(go.transform, "Head", "", 15f, RefinedUI.Gold, TextAlignmentOptions.TopLeft, true);
            craftTasksHead.raycastTarget = false;

            // The track toggle is an image with a Button and no visual transition. Its tick child
            // shows the state, which RefreshCraftTasks sets from Quests.Track.
            var track = UiKit.Image(go.transform, "Track", UiKit.Ctl("selector-normal", default), Color.white, Image.Type.Simple);
            track.preserveAspect = true;
            track.raycastTarget = true;
            craftTrack = track.gameObject.AddComponent<Button>();
            craftTrack.targetGraphic = track;
            craftTrack.transition = Selectable.Transition.None;
            craftTrack.onClick.AddListener(ToggleTaskTrack);
            craftTrackTick = UiKit.Image(track.transform, "Tick", UiKit.Ctl("selector-checkmark", default), Color.white, Image.Type.Simple);
            craftTrackTick.preserveAspect = true;
            craftTrackTick.raycastTarget = false;
            UiKit.Stretch(craftTrackTick.gameObject, 0f, 0f, 0f, 0f);
            craftTrackLabel = UiKit.Text(go.transform, "TrackLabel", "", 13f, TipDimC, TextAlignmentOptions.MidlineRight, false);
            craftTrackLabel.raycastTarget = false;
            craftTrackLabel.textWrappingMode = TextWrappingModes.NoWrap;

            craftTasksRule = UiKit.Text(go.transform, "Rule", "", 12f, TipDimC, TextAlignmentOptions.TopLeft, false);
            craftTasksRule.raycastTarget = false;
            craftTasksRule.textWrappingMode = TextWrappingModes.Normal;
        }

        /// <summary>
        /// Destroying craftTasks also destroys the pooled rows under it. Clearing craftTaskRows
        /// stops CraftTaskRow from handing out destroyed rows, and BuildCraftTasks builds a new
        /// panel on the next refresh.
        /// </summary>
        private void DropCraftTasks()
        {
            if (craftTasks) UnityEngine.Object.Destroy(craftTasks.gameObject);
            craftTasks = null;
            craftTasksBg = null;
            craftTasksHead = null;
            craftTasksRule = null;
            craftTrack = null;
            craftTrackTick = null;
            craftTrackLabel = null;
            craftTaskRows.Clear();
        }

        /// <summary>
        /// Returns pooled row i, creating rows until index i exists. Starting from 0 rows, i = 1
        /// creates rows 0 and 1. Rows are never removed here; RefreshCraftTasks only hides the ones
        /// it does not use.
        /// </summary>
        private TaskRow CraftTaskRow(int i)
        {
            while (craftTaskRows.Count <= i)
            {
                // won is a fresh local on each pass and holds the row's own index. Each reroll
                // closure therefore keeps its own slot and not the final row count.
                int won = craftTaskRows.Count;
                var row = new TaskRow();
                var follow = UiKit.Image(craftTasks, "Follow", UiKit.Ctl("selector-normal", default), Color.white, Image.Type.Simple);
                follow.preserveAspect = true;
                follow.raycastTarget = true;
                row.Follow = follow.gameObject.AddComponent<Button>();
                row.Follow.targetGraphic = follow;
                row.Follow.transition = Selectable.Transition.None;
                // The follow box is display-only. The button is not interactable, and its image
                // stops catching raycasts once it has been set as the target graphic.
                row.Follow.interactable = false;
                follow.raycastTarget = false;
                row.Check = UiKit.Image(follow.transform, "Tick", UiKit.Ctl("selector-checkmark", default), Color.white, Image.Type.Simple);
                row.Check.preserveAspect = true;
                row.Check.raycastTarget = false;
                UiKit.Stretch(row.Check.gameObject, 0f, 0f, 0f, 0f);
                row.Text = UiKit.Text(craftTasks, "Task", "", 14f, TipTextC, TextAlignmentOptions.TopLeft, false);
                row.Text.raycastTarget = false;
                row.Text.textWrappingMode = TextWrappingModes.Normal;
                row.Count = UiKit.Text(craftTasks, "Count", "", 12f, TipDimC, TextAlignmentOptions.TopLeft, false);
                row.Count.raycastTarget = false;
                row.Count.textWrappingMode = TextWrappingModes.NoWrap;
                row.Reroll = UiKit.Button(craftTasks, "", Vector2.zero, Vector2.zero, new Vector2(96f, 26f),
                    () => RerollGlobalTask(won), 12f, false);
                craftTaskRows.Add(row);
            }
            return craftTaskRows[i];
        }

        /// <summary>
        /// Places a rect by its top-left corner inside a top-left-anchored parent, with y growing
        /// downward: y = 16 gives anchoredPosition.y = -16.
        /// </summary>
        private static void Put(RectTransform rt, float x, float y, float w, float h)
        {
            rt.anchorMin = rt.anchorMax = new Vector2(0f, 1f);
            rt.pivot = new Vector2(0f, 1f);
            rt.anchoredPosition = new Vector2(x, -y);
            rt.sizeDelta = new Vector2(w, h);
        }

        /// <summary>Раскладка списка задач: заголовок с трекером, строки задач, подсказка при пустом списке.</summary>
        internal void RefreshCraftTasks()
        {
            var progress = Craft;
            // The panel appears only in craft mode, with craftPoints present, balanced progress
            // and quest points not yet full. Otherwise it is hidden, not destroyed, so its rows
            // survive.
            bool show = craftMode && craftPoints && progress != null && progress.Balanced && !progress.QuestPointsFull;
            if (!show)
            {
                if (craftTasks) craftTasks.gameObject.SetActive(false);
                return;
            }
            BuildCraftTasks();
            craftTasks.gameObject.SetActive(true);
            var box = rootRect.rect;
            var layout = UnifiedInfoLayout.For(box.width, box.height, UiKit.BarScale);
            craftTasks.localScale = Vector3.one * layout.Scale;
            // When fewer than two tasks exist, IssueAll is asked to issue more before layout. The
            // heading's denominator is always 2.
            if (progress.Quests.Tasks.Count < 2)
                CraftWorkRuntime.IssueAll(progress);
            int day = EnvMan.instance != null ? EnvMan.instance.GetDay() : 0;
            // w is the content width. y is the running top offset; it starts at a 16 px padding,
            // grows by each block's height and gaps, and finally becomes the panel height.
            float w = 396f;
            float y = 16f;

            craftTasksHead.text = string.Format(L.Id("ui.craft.tasks.daily", "Daily quests ({0}/{1})"), progress.Quests.DoneOn(day), 2);
            craftTrackLabel.text = L.Id("ui.craft.tasks.track", "Track");
            float labelW = craftTrackLabel.GetPreferredValues(craftTrackLabel.text).x;
            // The heading gets the width left after the 22 px left inset, the label and 16 px for
            // the toggle side. With labelW 40: 396 - 22 - 40 - 16 = 318.
            float headW = w - 22f - labelW - 16f;
            float headH = Mathf.Max(22f, craftTasksHead.GetPreferredValues(craftTasksHead.text, headW, 0f).y);
            Put(craftTasksHead.rectTransform, 22f, y, headW, headH);
            // The 22 px toggle starts at x = w, so its right edge is w + 22. The label ends 6 px
            // before it.
            Put((RectTransform)craftTrack.transform, w, y, 22f, 22f);
            Put(craftTrackLabel.rectTransform, w - 6f - labelW, y, labelW, 22f);
            craftTrackTick.enabled = progress.Quests.Track;
            y += headH + 10f;

            // Sorting by Serial keeps rows in a stable order across refreshes. Tasks whose spec is
            // missing from the catalog are skipped and do not use a row.
            var tasks = progress.Quests.Tasks.OrderBy(kv => kv.Value.Serial).ToList();
            int shown = 0;
            foreach (var kv in tasks)
            {
                if (!CraftTaskCatalog.All.TryGetValue(kv.Value.Task, out CraftTaskSpec spec)) continue;
                var quest = kv.Value;
                var row = CraftTaskRow(shown++);
                row.Key = kv.Key;
                // A pooled row may have been hidden by an earlier refresh, so all its parts are
                // switched on again.
                foreach (Component part in new Component[] { row.Follow, row.Text, row.Count, row.Reroll })
                    part.gameObject.SetActive(true);
                row.Check.enabled = quest.Finished;
                Put((RectTransform)row.Follow.transform, 22f, y + 1f, 22f, 22f);
                // The reroll button is right-aligned at 22 + w - rerollW. Text starts at 52 (22
                // inset, 22 box, 8 gap) and stops 8 px before the button. With rerollW 120: textW
                // = 396 - 22 - 8 - 120 - 8 = 238.
                float rerollW = LayoutTaskReroll(row.Reroll, w);
                Put((RectTransform)row.Reroll.transform, 22f + w - rerollW, y, rerollW, 26f);
                float textX = 52f;
                float textW = w - 22f - 8f - rerollW - 8f;
                string prof = CraftQuestJournal.ProfessionOf(kv.Key);
                // The profession prefix is localized. Its fallback is the ProfNames entry, or the
                // raw profession key when there is none.
                row.Text.text = "<color=#a6a18a>" + L.Id("craft.prof." + prof, ProfNames.TryGetValue(prof, out string profName) ? profName : prof)
                                + ":</color> " + CraftQuestComposer.Text(spec, quest, false);
                float textH = row.Text.GetPreferredValues(row.Text.text, textW, 0f).y;
                Put(row.Text.rectTransform, textX, y, textW, textH);
                // The reroll button is hidden for finished tasks and for waiting ones, which the
                // count text labels as done but counted tomorrow.
                bool waiting = CraftQuestJournal.Waiting(quest);
                row.Reroll.gameObject.SetActive(!waiting && !quest.Finished);
                row.Count.text = quest.Finished
                    ? L.Id("ui.craft.tasks.done", "Done")
                    : waiting
                        ? L.Id("ui.craft.badge.task-waiting", "Done - counts tomorrow (daily limit)")
                        : string.Format(L.Id("ui.craft.badge.task-count", "{0:N0} / {1:N0} {2}"), quest.Done, quest.Count, CraftQuestComposer.Unit(spec, quest.Count));
                row.Count.color = quest.Finished || waiting ? RefinedUI.Good : TipDimC;
                row.Text.alpha = quest.Finished ? 0.6f : 1f;
                Put(row.Count.rectTransform, textX, y + textH + 2f, textW, 18f);
                // A row is at least 26 px high, the reroll button's height; otherwise it is the
                // text height plus 20 for the count line, then a 10 px gap. With textH 18: max(38,
                // 26) + 10 = 48.
                y += Mathf.Max(textH + 20f, 26f) + 10f;
            }
            // Pooled rows that were not used this time are hidden. They are kept for later
            // refreshes.
            for (int n = shown; n < craftTaskRows.Count; n++)
            {
                var row = craftTaskRows[n];
                foreach (Component part in new Component[] { row.Follow, row.Text, row.Count, row.Reroll })
                    part.gameObject.SetActive(false);
            }

            // The hint shows only when no task row was shown, and its height is added to y.
            craftTasksRule.gameObject.SetActive(shown == 0);
            if (shown == 0)
            {
                craftTasksRule.text = L.Id("ui.craft.badge.no-task", "No task available right now.");
                float ruleH = craftTasksRule.GetPreferredValues(craftTasksRule.text, w, 0f).y;
                Put(craftTasksRule.rectTransform, 22f, y, w, ruleH);
                y += ruleH;
            }
            y += 16f;
            // Width is TasksW and height is the accumulated y plus 16 px bottom padding.
            craftTasks.sizeDelta = new Vector2(TasksW, y);
        }

        /// <summary>Подпись кнопки смены задачи с ценой; возвращает ширину кнопки.</summary>
        private float LayoutTaskReroll(Button button, float width)
        {
            // Price and affordability are read fresh for each button. A reroll the player cannot
            // afford still shows, but disabled.
            int price = CraftWorkRuntime.RerollPrice(Craft);
            bool afford = CraftWorkRuntime.CanAffordReroll(Craft);
            button.interactable = afford;
            string cost = price <= 0
                ? "<color=#" + ColorUtility.ToHtmlStringRGB(RefinedUI.Good) + ">" + L.Id("ui.craft.reroll-free", "free") + "</color>"
                : "<color=#" + (afford ? ColorUtility.ToHtmlStringRGB(RefinedUI.Gold) : "d0503c") + ">" + price.ToString("N0") + "</color>";
            // CraftButtonLabel sizes the caption and its returned width is used for placement.
            // Paid rerolls pass CraftButtonHeight and free ones pass 16.
            float buttonW = CraftButtonLabel(button, L.Id("ui.craft.reroll", "New task") + " · " + cost, 12f, 96f, width * 0.42f, price > 0 ? CraftButtonHeight : 16f);
            // The eye icon is created on the first layout and found by name afterwards. It is
            // shown only for a paid reroll when the sprite exists, pinned 8 px inside the right
            // edge and centred vertically.
            var eye = button.transform.Find("RerollEye")?.GetComponent<Image>();
            if (!eye)
            {
                eye = UiKit.Image(button.transform, "RerollEye", EyeSprite(), Color.white, Image.Type.Simple);
                eye.raycastTarget = false;
                eye.preserveAspect = true;
            }
            eye.gameObject.SetActive(price > 0 && eye.sprite);
            var rt = eye.rectTransform;
            rt.anchorMin = rt.anchorMax = new Vector2(1f, 0.5f);
            rt.pivot = new Vector2(1f, 0.5f);
            rt.sizeDelta = new Vector2(20f, 20f);
            rt.anchoredPosition = new Vector2(-8f, 0f);
            return buttonW;
        }

        /// <summary>
        /// Clears UI selection so the button keeps no selected state. It then flips and saves
        /// tracking, plays a sound, invalidates the tracker and relays out the panel so the tick
        /// matches.
        /// </summary>
        private void ToggleTaskTrack()
        {
            EventSystem.current?.SetSelectedGameObject(null);
            var progress = Craft;
            if (progress == null) return;
            progress.Quests.Track = !progress.Quests.Track;
            progress.Save();
            Sfx.Pick();
            CraftQuestTracker.Invalidate();
            RefreshCraftTasks();
        }

        /// <summary>
        /// i is the slot index captured when the row was made. The bounds and Key checks cover rows
        /// that were hidden or never filled. The price is read before Reroll so the message shows
        /// the price that applied to this attempt.
        /// </summary>
        private void RerollGlobalTask(int i)
        {
            EventSystem.current?.SetSelectedGameObject(null);
            var progress = Craft;
            if (progress == null || i < 0 || i >= craftTaskRows.Count || craftTaskRows[i].Key == null) return;
            int price = CraftWorkRuntime.RerollPrice(progress);
            var result = CraftWorkRuntime.Reroll(progress, craftTaskRows[i].Key);
            if (result == CraftWorkRuntime.RerollResult.Poor)
            {
                // Errors from showing the message are swallowed. Both failure results return
                // without a sound or refresh.
                try
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center,
                        string.Format(L.Id("ui.craft.reroll-poor", "A new task costs {0} {1}"), price, Localization.instance.Localize(Progress.EyeName())), 0, null, false);
                }
                catch { }
                return;
            }
            if (result == CraftWorkRuntime.RerollResult.NoTask)
            {
                try
                {
                    Player.m_localPlayer?.Message(MessageHud.MessageType.Center, L.Id("ui.craft.reroll-none", "No other task fits right now"), 0, null, false);
                }
                catch { }
                return;
            }
            Sfx.Pick();
            CraftQuestTracker.Invalidate();
            RefreshCraftTasks();
        }

        /// <summary>
        /// Id of the open custom tree, or null while the wheel is shown.
        /// </summary>
        internal string CustomShown => customShown;

        /// <summary>Вкладки заказных деревьев: полоса вкладок растет, чтобы все поместились.
        /// Подписи берутся из Selnotix.Api.Trees.</summary>
        internal void RefreshCustomTabs()
        {
            // Rebuilds every custom tab. Slots 0 and 1 belong to the built-in tabs, and each
            // custom tab goes at slot × 178. The strip width is 170 × slot + 8 × (slot - 1); one
            // custom tree gives slot 3 and 526. An open custom tree that is no longer listed is
            // closed.
            if (!treeSwitchBox) return;
            foreach (var (img, _) in customTabs) if (img) UnityEngine.Object.Destroy(img.gameObject);
            customTabs.Clear();
            int slot = 2;
            foreach (var tree in Selnotix.Api.Trees.Buttons)
            {
                // Each tab's lambda captures its own copy of the id.
                var tid = tree.Id;
                customTabs.Add((Tab(treeSwitchBox, tree.Title ?? tid, slot * 178f, () => OpenCustom(tid)), tid));
                slot++;
            }
            treeSwitchBox.sizeDelta = new Vector2(170f * slot + 8f * (slot - 1), TabH);
            if (customShown != null && !customTabs.Exists(x => x.Item2 == customShown))
                LeaveCustom(customShown);
            PaintTabs();
        }

        /// <summary>Открыть дерево в нужном режиме, закрыв заказное.</summary>
        internal void OpenTree(bool craft)
        {
            // Open may fail to open the window, so IsOpen is checked again before changing tree or
            // mode.
            if (!IsOpen)
                Open();
            if (IsOpen)
            {
                LeaveCustom(null);
                SetCraftMode(craft);
            }
        }

        /// <summary>Открыть заказное дерево: окно поднимается, крафтовое скрывается.</summary>
        internal void OpenCustom(string id)
        {
            // Unknown ids are ignored, and reopening the shown tree only repaints it. Otherwise it
            // leaves the current custom tree and craft mode, saves the wheel's pan and zoom, and
            // resets the view to origin at scale 1.
            var tree = Selnotix.Api.Trees.Find(id);
            if (tree == null) return;
            if (!IsOpen) Open();
            if (!IsOpen || !content) return;
            if (customShown == id) { PaintCustom(); return; }
            LeaveCustom(null);
            SetCraftMode(false);
            CancelPending();
            HideTooltip();
            customMainPan = content.anchoredPosition;
            customMainZoom = zoom;
            customShown = id;
            zooming = false;
            var go = UiKit.Go("PT_CustomTree_" + id, content);
            customRoot = UiKit.Rect(go, new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(100f, 100f));
            BuildCustom(tree);
            // Must run after customShown and customRoot are set: HideForCustom needs customShown
            // and skips only customRoot.
            HideForCustom();
            content.anchoredPosition = Vector2.zero;
            zoom = 1f;
            content.localScale = Vector3.one;
            // The header is parented to root and not content, so it does not pan or zoom with the
            // tree.
            customHeader = UiKit.Text(root.transform, "CustomTreeHeader", "", 24f, TreeStyle.Gold, TextAlignmentOptions.Center, true);
            UiKit.Rect(customHeader.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -40f), new Vector2(900f, 36f), new Vector2(0.5f, 1f));
            customHeader.raycastTarget = false;
            PaintCustom();
            PaintTabs();
        }

        /// <summary>Закрыть заказное дерево: колесо возвращает прежние позицию и масштаб.
        /// Если id задан, закрывается только это дерево.</summary>
        internal void LeaveCustom(string id)
        {
            // A null id closes whichever tree is open; a non-null id closes it only when it
            // matches.
            if (customShown == null) return;
            if (id != null && id != customShown) return;
            customShown = null;
            HideTooltip();
            if (customRoot) UnityEngine.Object.Destroy(customRoot.gameObject);
            customRoot = null;
            if (customHeader) UnityEngine.Object.Destroy(customHeader.gameObject);
            customHeader = null;
            customViews.Clear();
            customLinks.Clear();
            foreach (var go in customHidden) if (go) go.SetActive(true);
            customHidden.Clear();
            if (content)
            {
                content.anchoredPosition = customMainPan;
                // Zoom is restored only when a positive zoom was saved; the pan is restored in
                // either case.
                if (customMainZoom > 0f)
                {
                    zoom = customMainZoom;
                    content.localScale = Vector3.one * zoom;
                }
            }
            // Wheel children were reactivated and the view moved, so culling and visibility must
            // be computed again.
            cullDirty = true;
            visibleDirty = true;
            PaintTabs();
        }

        /// <summary>Спрятать узлы крафтового колеса под заказным деревом.</summary>
        internal void HideForCustom()
        {
            // Hides only children that are active now and records them. LeaveCustom can then
            // reactivate exactly these and leave already-inactive ones off.
            if (customShown == null || !content) return;
            for (int i = 0; i < content.childCount; i++)
            {
                var go = content.GetChild(i).gameObject;
                if (customRoot && go == customRoot.gameObject) continue;
                if (go.activeSelf) { go.SetActive(false); customHidden.Add(go); }
            }
        }

        /// <summary>
        /// Keystone and Small map to their own sizes; every other kind is drawn as Notable.
        /// </summary>
        private static NodeSize SizeOf(Selnotix.Api.CustomNodeKind kind)
        {
            if (kind == Selnotix.Api.CustomNodeKind.Keystone) return NodeSize.Keystone;
            if (kind == Selnotix.Api.CustomNodeKind.Small) return NodeSize.Small;
            return NodeSize.Notable;
        }
    }
}
