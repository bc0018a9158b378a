/*
 * Shows a dimmed, modal setup dialog when a world is entered. It has a host half whose pages
 * change world-wide settings through DifficultyAdmin, and a player half that writes the player's
 * own config entries. MaybeShow picks the halves from two hidden config lists of world IDs, builds
 * the dialog and records the world in those lists straight away. Build lays out a fixed frame,
 * then fills every page in advance: Page points the shared current and y cursor at a fresh page,
 * so Row, Note, Switch and Pick stack controls downward on it. Go shows one page at a time, and
 * stepping past the last calls Finish, which destroys the dialog; the static live field holds the
 * one open instance.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx.Configuration;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace PassiveTree.UI
{
    // The wizard comes in at most two parts, and which you see depends on how you enter a world.
    //
    // The host part sets up what everyone plays in: the difficulty, the systems, the permadeath
    // rules. It makes no sense for anyone else, because they did not choose it and cannot change
    // it. The player part sets up how the game looks and behaves for one player alone, which
    // makes no sense to choose on their behalf.
    public sealed class SetupWizard : MonoBehaviour
    {
        // Both halves are remembered per world. The host part is asked again in every world the
        // host has not set up yet. The player part is asked only while no world is remembered for
        // it, because how you like your own game stays the same wherever you play.
        static ConfigEntry<string> adminWorlds;
        static ConfigEntry<string> playerWorlds;

        /// <summary>
        /// Both entries sit in one section with Browsable false, so they persist in the config file
        /// but stay out of the configuration manager's list; MaybeShow returns false until this has
        /// run, because it checks playerWorlds for null.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            adminWorlds = config.Bind("5. Controls", "Setup done as host in worlds", "", new ConfigDescription("World IDs where the host part of the setup wizard was finished on this client.", null, new ConfigurationManagerAttributes { Browsable = false }));
            playerWorlds = config.Bind("5. Controls", "Setup done as player in worlds", "", new ConfigDescription("World IDs where the player part of the setup wizard was finished on this client.", null, new ConfigurationManagerAttributes { Browsable = false }));
        }

        /// <summary>
        /// True while a wizard instance exists; live is cleared by Finish, CloseForTest and
        /// OnDestroy.
        /// </summary>
        public static bool IsOpen { get { return live != null; } }

        /// <summary>
        /// Returns true when a wizard is on screen after the call, whether one was already open or
        /// one was just built. Returns false when no part applies or the game is not ready: no
        /// parent, no bound config, no network instance or no local player.
        /// </summary>
        public static bool MaybeShow(Transform parent)
        {
            if (IsOpen) return true;
            if (parent == null || playerWorlds == null || ZNet.instance == null || Player.m_localPlayer == null) return false;
            // The ID is formatted with the invariant culture so one world always gives the same
            // string in the saved lists; an ID of 0 shows nothing.
            string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
            if (world == "0") return false;
            // The host part needs admin rights and this world missing from the host list. The
            // player part is due only while the player list is blank, so once it holds "12" the
            // player part is skipped in every other world too.
            bool admin = DifficultyAdmin.IsAdmin && !Done(adminWorlds.Value, world);
            bool player = string.IsNullOrEmpty((playerWorlds.Value ?? "").Trim());
            if (!admin && !player) return false;

            // A full-screen overlay at 72% black that catches raycasts, so clicks do not reach the
            // interface under the dialog while it is open.
            Image dim = UiKit.Image(parent, "SetupWizard", UiKit.White, new Color(0f, 0f, 0f, 0.72f), Image.Type.Simple);
            dim.preserveAspect = false;
            dim.raycastTarget = true;
            UiKit.Stretch(dim.gameObject);
            live = dim.gameObject.AddComponent<SetupWizard>();
            live.world = world;
            live.tookAdmin = admin;
            live.tookPlayer = player;
            // Build can end at once through Finish when no page was added, which sets live to
            // null; that is why live is checked again on the next lines.
            live.Build();
            // Remember runs as soon as the dialog is built, so the world counts as done for each
            // chosen part even if the wizard is never stepped to the end.
            if (live != null) live.Remember();
            return live != null;
        }

        /// <summary>
        /// Records the world again, which Add turns into no change because a listed ID is never
        /// added twice, then destroys the overlay. live is cleared here at once because Unity
        /// destroys the object only at the end of the frame.
        /// </summary>
        static void Finish()
        {
            if (live == null) return;
            live.Remember();
            Destroy(live.gameObject);
            live = null;
        }

        // Records this world as done for each part the wizard was opened with.
        void Remember()
        {
            if (tookAdmin && adminWorlds != null) adminWorlds.Value = Add(adminWorlds.Value, world);
            if (tookPlayer && playerWorlds != null) playerWorlds.Value = Add(playerWorlds.Value, world);
        }

        /// <summary>
        /// True when key matches one entry of the comma list after trimming: Done("12, 34", "34")
        /// is true, Done("1234", "34") is false. An empty key or "0" is never done, and a null list
        /// counts as empty.
        /// </summary>
        public static bool Done(string saved, string key)
        {
            if (string.IsNullOrEmpty(key) || key == "0") return false;
            foreach (string raw in (saved ?? "").Split(','))
            {
                if (raw.Trim() == key) return true;
            }
            return false;
        }

        // A comma-separated list of world IDs, with the new one at the end.
        public static string Add(string saved, string key)
        {
            // Empty, "0" and already listed keys return the list unchanged, with null turned into
            // "": Add("12,34", "34") gives "12,34", Add("12", "56") gives "12,56", and Add("",
            // "56") gives "56".
            if (string.IsNullOrEmpty(key) || key == "0" || Done(saved, key)) return saved ?? "";
            if (!string.IsNullOrEmpty(saved)) return saved + "," + key;
            return key;
        }

        /// <summary>
        /// Clears live only when it points at this instance, so destroying an old overlay cannot
        /// forget a newer wizard opened since.
        /// </summary>
        void OnDestroy() { if (live == this) live = null; }

        /// <summary>
        /// The one open wizard, shared by the static entry points and set by MaybeShow and
        /// OpenForTest.
        /// </summary>
        static SetupWizard live;

        // The dialog's size in pixels; Update scales it to the canvas.
        const float W = 660f;
        const float H = 642f;
        /// <summary>
        /// Side is the left and right margin inside the dialog, HeadH the blurb's height, RowH the
        /// height each Row takes from the cursor, and CtlW the width kept on a row's right for its
        /// control.
        /// </summary>
        const float Side = 34f;
        const float HeadH = 56f;
        const float RowH = 52f;
        const float CtlW = 250f;
        /// <summary>
        /// Colour of the thin divider lines under the heading and under each row.
        /// </summary>
        static readonly Color Hair = new Color32(30, 38, 43, 255);

        // Which parts of the setup are shown is decided when it opens, in MaybeShow: the host part
        // for an admin in a world not set up yet, the player part the first time the mod is set up.
        string world;
        bool tookAdmin;
        bool tookPlayer;

        // Every page of the wizard is built in advance, one above another, and one is shown at a
        // time.
        readonly List<Step> steps = new List<Step>();
        int at;
        RectTransform box, body;
        TextMeshProUGUI title, blurb, counter;
        Button back, next;
        TextMeshProUGUI nextText;

        // Where the page being filled puts its next row.
        float y;
        RectTransform current;

        /// <summary>
        /// One page: Key finds it for ShowStep, Title and Blurb fill the shared heading when Go
        /// shows it, and Page is the object Go shows or hides.
        /// </summary>
        sealed class Step
        {
            public string Key;
            public string Title;
            public string Blurb;
            public Action Fill;
            public RectTransform Page;
        }

        void Build()
        {
            // The window title speaks of the world when the host part is included and of the mod
            // otherwise; the box is centred on the overlay.
            box = RefinedUI.Window(transform, "Setup", W, H, out _, tookAdmin ? L.Id("setup.title", "Setting up this world") : L.Id("setup.title.player", "Setting up the mod"));
            box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
            box.anchoredPosition = Vector2.zero;

            title = UiKit.Text(box, "StepTitle", "", 21f, RefinedUI.Gold, TextAlignmentOptions.Left);
            UiKit.Rect(title.gameObject, new Vector2(0f, 1f), new Vector2(Side, -70f), new Vector2(W - Side * 2f - 110f, 30f), new Vector2(0f, 1f));
            title.fontStyle = FontStyles.Bold;

            counter = UiKit.Text(box, "Counter", "", 14f, RefinedUI.Muted, TextAlignmentOptions.Right);
            UiKit.Rect(counter.gameObject, new Vector2(1f, 1f), new Vector2(-Side, -70f), new Vector2(110f, 30f), new Vector2(1f, 1f));

            blurb = UiKit.Text(box, "Blurb", "", 15f, RefinedUI.Muted, TextAlignmentOptions.TopLeft);
            UiKit.Rect(blurb.gameObject, new Vector2(0f, 1f), new Vector2(Side, -104f), new Vector2(W - Side * 2f, HeadH), new Vector2(0f, 1f));
            blurb.textWrappingMode = TextWrappingModes.Normal;

            Image hair = UiKit.Image(box, "Hair", UiKit.White, Hair, Image.Type.Simple);
            hair.preserveAspect = false;
            hair.raycastTarget = false;
            // This divider closes the heading 164 pixels down; the body starts 8 pixels under it
            // at 172.
            UiKit.Rect(hair.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -164f), new Vector2(W - Side * 2f, 1f), new Vector2(0.5f, 1f));

            // Body height is 642 - 246 = 396 pixels, room for seven 52-pixel rows plus a short note.
            body = UiKit.Rect(UiKit.Go("Body", box), new Vector2(0f, 1f), new Vector2(Side, -172f), new Vector2(W - Side * 2f, H - 246f), new Vector2(0f, 1f));

            // All pages are built here, before the buttons exist. With no pages the wizard closes
            // at once and Build stops before touching the buttons.
            Steps();
            if (steps.Count == 0) { Finish(); return; }

            Vector2 buttonSize = new Vector2(190f, 44f);
            // Each 190 by 44 button is centred 30 pixels above the bottom, half its width in from
            // the side margin, inside the 74 pixels left under the body; Next starts with no label
            // because Go sets it.
            back = UiKit.Button(box, L.Id("setup.back", "Back"), new Vector2(0f, 0f), new Vector2(Side + buttonSize.x * 0.5f, 30f), buttonSize, () => Go(at - 1), 17f, false);
            next = UiKit.Button(box, "", new Vector2(1f, 0f), new Vector2(-Side - buttonSize.x * 0.5f, 30f), buttonSize, () => Go(at + 1), 17f, true);
            nextText = next.GetComponentInChildren<TextMeshProUGUI>();
            Go(0);
        }

        // Shows one step and hides the others; going past the last one finishes the wizard.
        void Go(int index)
        {
            // An index past the end finishes and a negative one clamps to 0. With 3 steps, Go(2)
            // shows "Step 3 of 3" and labels the right button Done, and pressing it calls Go(3),
            // which finishes.
            if (index >= steps.Count) { Finish(); return; }
            at = Mathf.Clamp(index, 0, steps.Count - 1);
            // Only the chosen page is made active; the others are hidden, and entries without a
            // page object are skipped.
            for (int i = 0; i < steps.Count; i++) if (steps[i].Page != null) steps[i].Page.gameObject.SetActive(i == at);
            Step shown = steps[at];
            title.text = shown.Title;
            blurb.text = shown.Blurb;
            counter.text = string.Format(L.Id("setup.step-of", "Step {0} of {1}"), at + 1, steps.Count);
            back.gameObject.SetActive(at > 0);
            nextText.text = at == steps.Count - 1 ? L.Id("setup.done", "Done") : L.Id("setup.next", "Next");
        }

        /// <summary>
        /// Adds a step and runs fill at once, with current and y pointed at a new page the full
        /// size of the body. The earlier cursor is saved and restored, so a page started while
        /// another is being filled does not lose that page's place. The page stays hidden until Go
        /// shows it.
        /// </summary>
        void Page(string key, string name, string about, Action fill)
        {
            Step step = new Step { Key = key, Title = name, Blurb = about };
            RectTransform page = UiKit.Rect(UiKit.Go("Step_" + key, body), new Vector2(0f, 1f), Vector2.zero, new Vector2(body.sizeDelta.x, body.sizeDelta.y), new Vector2(0f, 1f));
            step.Page = page;
            steps.Add(step);
            RectTransform previous = current;
            float previousY = y;
            current = page;
            y = 0f;
            fill();
            current = previous;
            y = previousY;
            page.gameObject.SetActive(false);
        }

        // One labelled row with a divider under it. What it is, and what it does, go on the
        // label's line when there is any.
        RectTransform Row(string key, string label, string about, out RectTransform right)
        {
            // Rows are as wide as the container being filled and start at the cursor y; on the
            // 592-pixel body the text column is 592 - 250 - 24 = 318 pixels.
            float w = current.sizeDelta.x;
            RectTransform row = UiKit.Rect(UiKit.Go("Row_" + key, current), new Vector2(0f, 1f), new Vector2(0f, y), new Vector2(w, RowH), new Vector2(0f, 1f));
            bool hasAbout = !string.IsNullOrEmpty(about);
            float textW = w - CtlW - 24f;
            TextMeshProUGUI text = UiKit.Text(row, "Label", label, 17f, RefinedUI.Ink, TextAlignmentOptions.Left);
            // Without a description the label moves to -13 with height 26, which centres it in the
            // 52-pixel row; with one, the label takes the top line and the description the line at
            // -27.
            UiKit.Rect(text.gameObject, new Vector2(0f, 1f), new Vector2(4f, hasAbout ? -6f : -13f), new Vector2(textW, hasAbout ? 22f : 26f), new Vector2(0f, 1f));
            // Neither text line wraps; long text is cut with an ellipsis, so a row never grows
            // past its height.
            text.textWrappingMode = TextWrappingModes.NoWrap;
            text.overflowMode = TextOverflowModes.Ellipsis;
            if (hasAbout)
            {
                TextMeshProUGUI detail = UiKit.Text(row, "About", about, 13f, RefinedUI.Muted, TextAlignmentOptions.Left);
                UiKit.Rect(detail.gameObject, new Vector2(0f, 1f), new Vector2(4f, -27f), new Vector2(textW, 21f), new Vector2(0f, 1f));
                detail.textWrappingMode = TextWrappingModes.NoWrap;
                detail.overflowMode = TextOverflowModes.Ellipsis;
            }
            Image hair = UiKit.Image(row, "Hair", UiKit.White, Hair, Image.Type.Simple);
            hair.preserveAspect = false;
            hair.raycastTarget = false;
            UiKit.Rect(hair.gameObject, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(w - 8f, 1f), new Vector2(0.5f, 0f));
            // A 250 by 40 area anchored to the right edge and centred vertically; the caller gets
            // it through right and builds its control inside.
            right = UiKit.Rect(UiKit.Go("Control", row), new Vector2(1f, 0.5f), new Vector2(-4f, 0f), new Vector2(CtlW, 40f), new Vector2(1f, 0.5f));
            // Moving the cursor down one row height makes the next Row, Note or block start under
            // this one.
            y -= RowH;
            return row;
        }

        /// <summary>
        /// Places wrapping text 10 pixels under the cursor and moves the cursor by its height plus
        /// that gap; the height comes from the caller, so longer text is not measured here.
        /// </summary>
        TextMeshProUGUI Note(string text, float height = 80f)
        {
            TextMeshProUGUI note = UiKit.Text(current, "Note", text, 14f, RefinedUI.Muted, TextAlignmentOptions.TopLeft);
            UiKit.Rect(note.gameObject, new Vector2(0f, 1f), new Vector2(4f, y - 10f), new Vector2(current.sizeDelta.x - 8f, height), new Vector2(0f, 1f));
            note.textWrappingMode = TextWrappingModes.Normal;
            y -= height + 10f;
            return note;
        }

        // A switch as a box with a checkmark, and a word beside it that says which way it is set.
        // Returns the action that repaints it.
        Action Switch(string key, string label, string about, Func<bool> get, Action<bool> set)
        {
            Row(key, label, about, out RectTransform right);
            Image frame = UiKit.Image(right, "Box", UiKit.Ctl("selector-normal"), Color.white, Image.Type.Simple);
            frame.preserveAspect = true;
            frame.raycastTarget = true;
            // The 30-pixel box sits at the right end of the control area; the state word is
            // right-aligned 42 pixels in from that edge, just left of the box.
            UiKit.Rect(frame.gameObject, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(30f, 30f), new Vector2(1f, 0.5f));
            Image tick = UiKit.Image(frame.transform, "Tick", UiKit.Ctl("selector-checkmark"), Color.white, Image.Type.Simple);
            tick.preserveAspect = true;
            tick.raycastTarget = false;
            UiKit.Stretch(tick.gameObject);
            TextMeshProUGUI word = UiKit.Text(right, "State", "", 15f, RefinedUI.Muted, TextAlignmentOptions.Right);
            UiKit.Rect(word.gameObject, new Vector2(1f, 0.5f), new Vector2(-42f, 0f), new Vector2(150f, 24f), new Vector2(1f, 0.5f));
            Button push = frame.gameObject.AddComponent<Button>();
            push.targetGraphic = frame;
            // paint reads the value back through get, so box, word and colour match what the
            // setting holds now, not what was last clicked.
            Action paint = () =>
            {
                bool on = get();
                tick.enabled = on;
                word.text = on ? L.Id("ui.settings.on", "on") : L.Id("ui.settings.off", "off");
                word.color = on ? RefinedUI.Good : RefinedUI.Muted;
            };
            // A click flips the current value, stores it through set and repaints; if set does not
            // keep the value, the repaint shows what get reports.
            push.onClick.AddListener(() => { bool on = !get(); set(on); paint(); });
            paint();
            // Callers keep this action to repaint the switch when another control changes the same
            // value, as the difficulty preset does for raids.
            return paint;
        }

        // A choice as a button showing the current option, which opens the list of options.
        Button Pick(string key, string label, string about, string[] names, string[] tips, Func<int> get, Action<int> set)
        {
            Row(key, label, about, out RectTransform right);
            // The label is the option at get(), clamped into the names range, so a stored value
            // out of range shows the first or last name instead of throwing. The button's own
            // click does nothing; the listener below opens the list.
            Button btn = UiKit.Button(right, names[Mathf.Clamp(get(), 0, names.Length - 1)], new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(238f, 38f), () => { }, 16f, false);
            TextMeshProUGUI text = btn.GetComponentInChildren<TextMeshProUGUI>();
            // Two thin gold bars, 6 pixels apart and turned by -45 and 45 degrees, draw a chevron
            // at the button's right edge.
            for (int i = 0; i < 2; i++)
            {
                Image chev = UiKit.Image(btn.transform, "Chevron" + i, UiKit.White, RefinedUI.Gold, Image.Type.Simple);
                chev.preserveAspect = false;
                chev.raycastTarget = false;
                UiKit.Rect(chev.gameObject, new Vector2(1f, 0.5f), new Vector2(-14f, i == 0 ? 3f : -3f), new Vector2(9f, 1.6f), new Vector2(1f, 0.5f));
                chev.rectTransform.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -45f : 45f);
            }
            // The choice list opens inside the dialog box, anchored on this button, with the
            // current index marked. On a choice, set runs and the label is read back through get,
            // so it shows what was stored.
            btn.onClick.AddListener(() => SettingsWindow.CreateChoiceList(box, btn.GetComponent<RectTransform>(), names, get(), i => { set(i); text.text = names[Mathf.Clamp(get(), 0, names.Length - 1)]; }, tips));
            return btn;
        }

        void Steps()
        {
            // Host pages come first, so a host who also gets the player part sees the world's
            // settings before their own.
            if (tookAdmin) AdminSteps();
            if (tookPlayer) PlayerSteps();
        }

        // What a world runs by, as its host: its difficulty, its systems and, where the mod
        // offers it, permadeath.
        void AdminSteps()
        {
            string[] names = new string[5], tips = new string[5];
            // Five presets, with names and tips taken by index from DifficultyPreset.
            for (int i = 0; i < 5; i++) { names[i] = DifficultyPreset.Name(i); tips[i] = DifficultyPreset.Tip(i); }

            Page("difficulty", L.Id("setup.difficulty.title", "World difficulty"), L.Id("setup.difficulty.blurb", "Creatures in this world scale with the biome they live in. Pick the pace; you can change it at any time in the tree's settings, under Admin, and tune every number behind it separately."), () =>
            {
                Action paintRaids = null;
                // With no stored preset the list shows index 2. When the raid entry exists,
                // choosing index 4 turns raids at their biome's level on and any other index turns
                // them off; the raid switch is then repainted. paintRaids is captured by
                // reference, so it works though it is assigned only after this Pick is built.
                Pick("preset", L.Id("setup.difficulty.preset", "Difficulty"), L.Id("setup.difficulty.preset.about", "Applies to the whole world"), names, tips, () => DifficultyPreset.Chosen == null ? 2 : DifficultyPreset.Chosen.Value, i =>
                {
                    DifficultyAdmin.Select(i);
                    if (RaidLevels.Enabled != null) DifficultyAdmin.Set(RaidLevels.Enabled, i == 4);
                    if (paintRaids != null) paintRaids();
                });
                if (RaidLevels.Enabled != null)
                {
                    paintRaids = Switch("raid-levels", L.Id("setup.difficulty.raid-levels", "Raids at their biome's level"), L.Id("setup.difficulty.raid-levels.about", "A raid from a harder biome is fought at that biome's level, with its loot"), () => RaidLevels.On, v => DifficultyAdmin.Set(RaidLevels.Enabled, v));
                }
                // A 54-pixel note, shorter than the 80 default.
                Note(L.Id("setup.difficulty.note", "Normal is what the mod is balanced for. The presets move enemy damage, health and rewards together; the settings window can move any of them on its own."), 54f);

                // Valheim's own combat, separate from the mod's difficulty so the two stay
                // independent choices.
                if (VanillaCombat.Level != null)
                {
                    string[] combat = new string[5], tip = new string[5];
                    for (int i = 0; i < 5; i++)
                    {
                        // Index 3 of the game's own combat levels carries the recommended mark.
                        combat[i] = VanillaCombat.Name(i) + (i == 3 ? " " + L.Id("setup.difficulty.combat.recommended", "(recommended)") : "");
                        tip[i] = VanillaCombat.Tip(i);
                    }
                    // A stored combat level above 4 is shown as index 2.
                    Pick("vanilla-combat", L.Id("setup.difficulty.combat", "Combat"), L.Id("setup.difficulty.combat.about", "Valheim's own enemy strength. We recommend Hard"), combat, tip, () => VanillaCombat.Current > 4 ? 2 : VanillaCombat.Current, i => DifficultyAdmin.Set(VanillaCombat.Level, i));
                }

                // The loot control that belongs on this page: how the world is balanced rather
                // than what one player sees.
                if (PassiveTree.Loot.LootSystem.DropRateEntry != null)
                {
                    TextMeshProUGUI about = null;
                    // dropRatePick is kept in a field so PickDropRate can make the same choice
                    // from outside the list; it selects the preset and rewrites the note below
                    // with that preset's explanation.
                    dropRatePick = i =>
                    {
                        PassiveTree.Loot.DropRatePreset.Select(i);
                        // about is assigned only after the Pick is built, so this check covers a
                        // call made before the note exists.
                        if (about != null) about.text = PassiveTree.Loot.DropRatePreset.About();
                    };
                    Button b = Pick("drop-rate", L.Id("setup.difficulty.drop-rate", "Drop rate"), L.Id("setup.difficulty.drop-rate.about", "Equipment, currency and gems. Unique items never depend on it"), PassiveTree.Loot.DropRatePreset.NamesMarked(), PassiveTree.Loot.DropRatePreset.Tips(), () => PassiveTree.Loot.DropRatePreset.Current, dropRatePick);
                    dropRateText = b.GetComponentInChildren<TextMeshProUGUI>();
                    // The note starts with the text for the preset current when the page is built.
                    about = Note(PassiveTree.Loot.DropRatePreset.About(), 60f);
                    dropRateAbout = about;
                    Note(L.Id("setup.difficulty.drop-rate.more", "Detailed loot settings - what drops from chests, enemies and bosses, when items start dropping, and a rate for each group - are in the Path of Selnotix settings, under Loot and drops."), 44f);
                }
            });

            Page("systems", L.Id("setup.systems.title", "How this world runs"), L.Id("setup.systems.blurb", "Each of these is a whole system, and each can be off. Off means the game keeps its own behaviour there - nothing half-applied, nothing left behind on creatures already in the world."), () =>
            {
                // Each get reports off when its config entry is missing, so the box starts
                // unticked instead of throwing.
                Switch("creature-difficulty", L.Id("setup.systems.creatures", "Creature difficulty"), L.Id("setup.systems.creatures.about", "Enemies scale with their biome"), () => EnemyDifficulty.SystemEnabled != null && EnemyDifficulty.SystemEnabled.Value, v => DifficultyAdmin.Set(EnemyDifficulty.SystemEnabled, v));
                Switch("creature-rarity", L.Id("setup.systems.rarity", "Creature rarity and modifiers"), L.Id("setup.systems.rarity.about", "Magic, rare and unique creatures, and their extra loot"), () => RarityRoll.Enabled != null && RarityRoll.Enabled.Value, v => DifficultyAdmin.Set(RarityRoll.Enabled, v));
                if (TreePause.Enabled != null)
                {
                    Switch("pause-in-tree", L.Id("setup.systems.pause", "Pause while the tree is open"), L.Id("setup.systems.pause.about", "Alone - at once. With others - only when everyone has it open"), () => TreePause.Enabled.Value, v => DifficultyAdmin.Set(TreePause.Enabled, v));
                }
                Note(L.Id("setup.systems.note", "Item rarity, affixes and their crafting are not in this build yet. When they arrive they will be switches on this page too, off by default until you turn them on."), 80f);
            });

            // Permadeath, and the rules that apply while it is on. The rules are shown only while
            // the mode is on.
            if (Permadeath.Enabled != null)
            {
                Page("permadeath", L.Id("setup.permadeath.title", "Permadeath"), L.Id("setup.permadeath.blurb", "Off by default. Turn it on for a world where death costs more; then pick which of its rules apply. All of it can be changed later in the tree's settings, under Admin."), () =>
                {
                    // holder is declared before the switch so the switch's set can show or hide
                    // the rule block; it is created only after the switch, and the null check
                    // covers that gap.
                    RectTransform holder = null;
                    Switch("permadeath", L.Id("setup.permadeath.mode", "Permadeath mode"), L.Id("setup.permadeath.mode.about", "The rules below apply to every death in this world"), () => Permadeath.On, v =>
                    {
                        DifficultyAdmin.Set(Permadeath.Enabled, v);
                        if (holder != null) holder.gameObject.SetActive(v);
                    });

                    RectTransform page = current;
                    float start = y;
                    // The six rules go into their own block, six rows high, placed at the cursor;
                    // current and y are pointed at it the same way Page does, so hiding the block
                    // hides every rule at once. With the mode switch that makes 7 rows, 364 of the
                    // body's 396 pixels.
                    holder = UiKit.Rect(UiKit.Go("PermadeathRules", page), new Vector2(0f, 1f), new Vector2(0f, start), new Vector2(page.sizeDelta.x, 6f * RowH), new Vector2(0f, 1f));
                    current = holder;
                    y = 0f;
                    Rule("items", "Destroy all items on death", "No tombstone: everything carried and worn is gone", Permadeath.WipeItems);
                    Rule("combat", "Reset the combat tree on death", "Level 1, no experience, no nodes, no bonus points", Permadeath.WipeCombat);
                    Rule("craft", "Reset the craft tree on death", "The craft tree starts over", Permadeath.WipeCraft);
                    Rule("quiet", "No Blink and Mirror creatures", "Creatures never carry the Blink and Mirror (reflect) modifiers", Permadeath.NoBlinkMirror);
                    Rule("guard", "One-shot guard", "A single hit for more than 95% of maximum health that would kill leaves 1 health, once per 30 minutes", Permadeath.OneShotGuard);
                    Rule("mercy", "Right to a mistake", "A death while the right is held is an ordinary death; it comes back after 2 hours of play", Permadeath.SecondChance);
                    current = page;
                    // Back on the page, the cursor moves past the block's full height, so anything
                    // placed later would sit below it even while the block is hidden.
                    y = start - 6f * RowH;
                    // The block starts visible only when permadeath is already on.
                    holder.gameObject.SetActive(Permadeath.On);
                });
            }
        }

        /// <summary>
        /// Returns false when the drop-rate row was not built, since no handler was stored.
        /// Otherwise it runs the list's handler and relabels the button from the current preset's
        /// marked name.
        /// </summary>
        internal bool PickDropRate(int i)
        {
            if (dropRatePick == null) return false;
            dropRatePick(i);
            if (dropRateText != null) dropRateText.text = PassiveTree.Loot.DropRatePreset.NamesMarked()[PassiveTree.Loot.DropRatePreset.Current];
            return true;
        }

        /// <summary>
        /// Both read the live label texts, or give null when the drop-rate row was not built.
        /// </summary>
        internal string DropRateButtonText { get { return dropRateText != null ? dropRateText.text : null; } }
        internal string DropRateAboutText { get { return dropRateAbout != null ? dropRateAbout.text : null; } }

        Action<int> dropRatePick;
        TextMeshProUGUI dropRateText;
        TextMeshProUGUI dropRateAbout;

        void Rule(string key, string label, string about, ConfigEntry<bool> e)
        {
            // The English texts are fallbacks for localisation keys built from the rule's key,
            // such as setup.permadeath.items and setup.permadeath.items.about; a missing entry
            // reads as off.
            Switch(key, L.Id("setup.permadeath." + key, label), L.Id("setup.permadeath." + key + ".about", about), () => e != null && e.Value, v => DifficultyAdmin.Set(e, v));
        }

        // What one player sees and what it costs them, changed for nobody else. A page lists the
        // half of these settings that is about how the game looks and behaves for one person.
        void PlayerSteps()
        {
            Page("interface", L.Id("setup.interface.title", "The mod's interface"), L.Id("setup.interface.blurb", "All of this is yours alone - it changes nothing in the world and nothing for anyone else. Off means Valheim's own interface, untouched."), () =>
            {
                // Each switch on this page appears only when its config entry exists, so the page
                // can hold fewer than five rows.
                if (RarityKit.Enabled != null) Switch("frames", L.Id("setup.interface.frames", "Rarity frames"), L.Id("setup.interface.frames.about", "An item's rarity as a frame on its slot"), () => RarityKit.Enabled.Value, v => RarityKit.Enabled.Value = v);
                if (Plugin.CustomItemTooltip != null) Switch("tooltip", L.Id("setup.interface.tooltip", "Custom item tooltip"), L.Id("setup.interface.tooltip.about", "In blocks instead of one long list of lines"), () => Plugin.CustomItemTooltip.Value, v => Plugin.CustomItemTooltip.Value = v);
                // Switching the level panel also rebuilds the HUD widget at once.
                if (Plugin.HudEnabled != null) Switch("level-panel", L.Id("setup.interface.level-panel", "Level panel"), L.Id("setup.interface.level-panel.about", "Level, experience and free points on screen"), () => Plugin.HudEnabled.Value, v => { Plugin.HudEnabled.Value = v; HudWidget.Rebuild(); });
                // The equipment switch is left out while Gear.Module.Foreign is set.
                if (PassiveTree.Gear.Module.Enabled != null && PassiveTree.Gear.Module.Foreign == null) Switch("equipment", L.Id("setup.interface.equipment", "Equipment window"), L.Id("setup.interface.equipment.about", "Gear, belt, tool and key slots beside crafting"), () => PassiveTree.Gear.Module.Enabled.Value, v => PassiveTree.Gear.Module.Enabled.Value = v);
                if (Plugin.StatusStrip != null) Switch("effects-strip", L.Id("setup.interface.effects", "Effects strip"), L.Id("setup.interface.effects.about", "The mod's effects above the eitr bar"), () => Plugin.StatusStrip.Value, v => Plugin.StatusStrip.Value = v);
            });

            // What the modifiers on an enemy are shown as, the same choice the Enemy modifiers
            // section of the settings window makes.
            string[] views = { L.Id("settings.mod-display.icons", "Icon"), L.Id("settings.mod-display.icons-names", "Icon and name"), L.Id("settings.mod-display.names", "Name"), L.Id("settings.mod-display.coloured-stars", "Coloured stars"), L.Id("settings.mod-display.coloured-stars-names", "Coloured stars + name"), L.Id("settings.mod-display.vanilla-stars", "Vanilla stars"), L.Id("settings.mod-display.nothing", "Nothing") };
            // The seven tips line up by index with the seven names above.
            string[] viewTips = { L.Id("settings.mod-display.icons.tip", "The modifier's own icon, where the game draws its level stars."), L.Id("settings.mod-display.icons-names.tip", "The icons, and the modifiers built into the creature's name."), L.Id("settings.mod-display.names.tip", "No icons: the modifiers are built into the creature's own name."), L.Id("settings.mod-display.coloured-stars.tip", "One star per modifier, in the colour of the creature's rarity."), L.Id("settings.mod-display.coloured-stars-names.tip", "Coloured stars, and the modifiers built into the creature's name."), L.Id("settings.mod-display.vanilla-stars.tip", "One plain star per modifier, exactly as the game draws them."), L.Id("settings.mod-display.nothing.tip", "Nothing above the creature: only its name carries the rarity colour.") };
            Page("enemies", L.Id("setup.enemies.title", "What you see on enemies"), L.Id("setup.enemies.blurb", "A creature with modifiers is more dangerous than its stars say, so the mod has to tell you which ones it wears. How it tells you is your choice."), () =>
            {
                if (RarityHud.Mode != null)
                {
                    // The list index is not the stored mode: RarityHud.Order turns a chosen index
                    // into a mode value, and OrderOf turns the chosen mode back into an index for
                    // display.
                    Pick("mod-display", L.Id("setup.enemies.display", "How modifiers are shown"), L.Id("setup.enemies.display.about", "Icons, or names built into the creature's own name"), views, viewTips, () => RarityHud.OrderOf(RarityHud.Chosen), i => RarityHud.Mode.Value = RarityHud.Order[i]);
                }
                if (Plugin.EnemyAilmentHud != null) Switch("enemy-bar", L.Id("setup.enemies.bar", "Custom enemy HP bar"), L.Id("setup.enemies.bar.about", "Frame and active ailment effects"), () => Plugin.EnemyAilmentHud.Value, v => Plugin.EnemyAilmentHud.Value = v);
                if (Plugin.EnemyStatusHud != null) Switch("enemy-status", L.Id("setup.enemies.status", "Enemy status icons"), L.Id("setup.enemies.status.about", "Circles below enemy health"), () => Plugin.EnemyStatusHud.Value, v => Plugin.EnemyStatusHud.Value = v);
                Note(L.Id("setup.enemies.note", "Everything here, and a great deal more, lives behind the gear in the tree window. The switch at the top of that window keeps your own settings apart from the world's."), 80f);
            });
        }

        // Opens the wizard with the host part, and the player part when asked, for testing.
        internal static SetupWizard OpenForTest(Transform parent, bool player = false)
        {
            // Any open wizard is destroyed first, so a test starts from a fresh one. The world is
            // a fixed test ID and nothing is recorded on opening, though stepping past the last
            // page still ends in Finish.
            if (live != null) { Destroy(live.gameObject); live = null; }
            Image dim = UiKit.Image(parent, "SetupWizard", UiKit.White, new Color(0f, 0f, 0f, 0.72f), Image.Type.Simple);
            dim.preserveAspect = false;
            dim.raycastTarget = true;
            UiKit.Stretch(dim.gameObject);
            live = dim.gameObject.AddComponent<SetupWizard>();
            live.world = "selftest";
            live.tookAdmin = true;
            live.tookPlayer = player;
            live.Build();
            return live;
        }

        internal static void CloseForTest()
        {
            // Destroys without Finish, so nothing is recorded.
            if (live != null) { Destroy(live.gameObject); live = null; }
        }

        /// <summary>
        /// Finds a page by key and shows it through Go; returns false and keeps the current page
        /// when no page has that key.
        /// </summary>
        internal bool ShowStep(string key)
        {
            int index = steps.FindIndex(s => s.Key == key);
            if (index < 0) return false;
            Go(index);
            return true;
        }

        // Scales the dialog to the canvas, never above its own size and never below 0.4 of it.
        void Update()
        {
            if (box == null) return;
            // The nearest parent canvas is looked up every frame, so the scale follows canvas
            // resizes; without one the scale is left as it is. On a 300-pixel-wide canvas, 260 /
            // 660 ≈ 0.39, which the clamp raises to 0.4.
            Canvas canvas = box.GetComponentInParent<Canvas>();
            RectTransform parent = canvas == null ? null : canvas.transform as RectTransform;
            // Leaves a 20-pixel margin on each side. On a 1920 x 1080 canvas, the scales are 1880
            // / 660 ≈ 2.85 and 1040 / 642 ≈ 1.62, clamped to 1. On 800 x 600, the scale is min(760
            // / 660, 560 / 642) ≈ 0.87.
            if (parent != null) box.localScale = Vector3.one * Mathf.Clamp(Mathf.Min((parent.rect.width - 40f) / W, (parent.rect.height - 40f) / H), 0.4f, 1f);
        }
    }
}
