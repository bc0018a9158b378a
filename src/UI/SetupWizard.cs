/*
 * Shows a full-screen, step-by-step setup window the first time a world is entered. The host
 * answers world-wide rules, and the player answers personal interface choices. MaybeShow decides
 * which halves to ask from comma-separated world-id lists kept in three hidden config entries, so
 * Bind must run first. Build then creates the frame, lets AdminSteps and PlayerSteps add one page
 * per step, and hands control to Go, Next and Finish. While a page is filled, the shared fields
 * current and y tell Row, Note, Switch, YesNo and Pick where the next row goes. Switches write at
 * once; Yes/No answers and the difficulty preset are held until the basics step's Leave.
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
  /// <summary>
  ///   Starting a world with the mod: a step or two of questions before the player is in it.
  ///   The host answers the world's ground rules - the difficulty and the world systems -
  ///   and each player answers the questions about their own interface.
  ///
  ///   Every answer is a row on its step's page: a switch for a plain on-and-off setting,
  ///   a Yes and No pair for a question that must be answered, and a list for a choice.
  ///   What a setting does is said under it.
  /// </summary>
  public sealed class SetupWizard : MonoBehaviour
  {
    /// <summary>
    /// One page of the wizard. Go reads its Title and Blurb into the shared header, and ShowStep
    /// finds it by Key.
    /// </summary>
    private sealed class Step
    {
      public string Key;
      public string Title;
      public string Blurb;
      /// Asked before moving on or leaving the wizard; null means always takeable.
      public Func<bool> Ready;
      /// Runs once, when the player moves on past this step.
      public Action Leave;
      public Action Fill;
      /// <summary>
      /// The step's own rect under body. Only the page of the current step is active.
      /// </summary>
      public RectTransform Page;
    }

    /// <summary>
    /// W and H are the window's size at scale 1; Update divides the screen by them to shrink the
    /// window. Side is the left and right margin used for every header element, the body and the
    /// buttons.
    /// </summary>
    private const float W = 660f, H = 580f, Side = 34f, HeadH = 56f;
    private const float RowH = 52f, CtlW = 250f;
    /// <summary>
    /// Colour of the one-pixel separator lines under the header and under each row.
    /// </summary>
    private static readonly Color Hair = new Color32(30, 38, 43, 255);

    /// World ids where the host part of the wizard was finished on this client.
    private static ConfigEntry<string> adminWorlds;

    /// World ids where the players' part was finished on this client.
    private static ConfigEntry<string> playerWorlds;

    /// World id -> whether the host answered the world basics on this client. Kept apart from
    /// the first wizard record so older worlds can be asked once for new world settings.
    private static ConfigEntry<string> basicsWorlds;

    /// <summary>
    /// The static live instance is set while a wizard exists and cleared by Finish, OnDestroy and
    /// the test hooks.
    /// </summary>
    public static bool IsOpen { get { return live != null; } }

    /// <summary>
    /// Must run before MaybeShow, which returns false while playerWorlds is still null. Browsable
    /// false keeps the three lists out of the settings manager.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
      adminWorlds = config.Bind("5. Controls", "Setup done as host in worlds", "",
        new ConfigDescription(
          "World IDs where the host part of the setup wizard was finished on this client.",
          null,
          new ConfigurationManagerAttributes { Browsable = false }));
      playerWorlds = config.Bind("5. Controls", "Setup done as player in worlds", "",
        new ConfigDescription(
          "World IDs where the player part of the setup wizard was finished on this client.",
          null,
          new ConfigurationManagerAttributes { Browsable = false }));
      basicsWorlds = config.Bind("5. Controls", "World basics answered as host in worlds", "",
        new ConfigDescription(
          "World IDs where the host answered the world's ground rules (difficulty and world systems) on this client.",
          null,
          new ConfigurationManagerAttributes { Browsable = false }));
    }

    /// <summary>
    /// Returns true if a wizard is open after the call, including one that was already open;
    /// otherwise returns false.
    /// </summary>
    public static bool MaybeShow(Transform parent)
    {
      if (IsOpen) return true;
      // Both a parent to attach to and a bound config are needed before anything is built.
      if (parent == null || playerWorlds == null) return false;
      if (ZNet.instance == null || Player.m_localPlayer == null) return false;
      string world = ZNet.instance.GetWorldUID().ToString(CultureInfo.InvariantCulture);
      // A world id of "0" counts as no world; Done and Add also refuse to store it.
      if (world == "0") return false;

      // The host part is asked only to an admin who has not finished it for this world on this
      // client.
      bool admin = DifficultyAdmin.IsAdmin && !Done(adminWorlds.Value, world);
      // Worlds made before new ground-rule settings existed still ask once when that same
      // host opens the game again. Nothing changes until the basics step is left, which
      // records this world.
      bool basicsOnly = !admin && DifficultyAdmin.IsAdmin && basicsWorlds != null &&
        !Done(basicsWorlds.Value, world);
      if (basicsOnly) admin = true;
      // The player half depends on whether any world at all is in the list, not this world.
      // Example: with playerWorlds "123", entering world 456 asks no player questions.
      bool player = string.IsNullOrEmpty((playerWorlds.Value ?? "").Trim());
      if (!admin && !player) return false;

      // A 72% black overlay stretched over the parent. Because it takes raycasts, clicks cannot
      // reach the interface behind it.
      var ui = UiKit.Image(parent, "SetupWizard", UiKit.White,
        new Color(0f, 0f, 0f, 0.72f), Image.Type.Simple);
      ui.preserveAspect = false;
      ui.raycastTarget = true;
      UiKit.Stretch(ui.gameObject, 0f, 0f, 0f, 0f);

      live = ui.gameObject.AddComponent<SetupWizard>();
      live.world = world;
      live.tookAdmin = admin;
      live.tookPlayer = player;
      live.basicsOnly = basicsOnly;
      // Build may end in Finish when no step was added. Finish destroys the object and clears
      // live, and the check after the call catches that.
      live.Build();
      if (live == null) return false;
      // The world is recorded as soon as the wizard is shown, so it is not shown for it again.
      live.Remember();
      return true;
    }

    /// Records the world and closes the wizard.
    private static void Finish()
    {
      // Static so step delegates and Go can end the wizard. Remember runs before the object is
      // destroyed, while world and the took flags are still readable.
      if (live == null) return;
      live.Remember();
      Destroy(live.gameObject);
      live = null;
    }

    /// Records the world as answered, for every part that was asked this time.
    private void Remember()
    {
      // Each list only gains the current world; nothing here removes an id.
      if (tookAdmin && adminWorlds != null) adminWorlds.Value = Add(adminWorlds.Value, world);
      if (tookPlayer && playerWorlds != null) playerWorlds.Value = Add(playerWorlds.Value, world);
    }

    /// <summary>
    /// The one open wizard, or null.
    /// </summary>
    private static SetupWizard live;

    /// <summary>
    /// Splits on commas and trims each part, so Done("12, 34", "34") is true. Null or empty saved
    /// lists contain nothing.
    /// </summary>
    public static bool Done(string saved, string key)
    {
      if (string.IsNullOrEmpty(key) || key == "0") return false;
      foreach (string part in (saved ?? "").Split(','))
      {
        if (part.Trim() == key) return true;
      }
      return false;
    }

    /// <summary>
    /// Appends without duplicates and returns the list unchanged for an empty or "0" key. Example:
    /// Add("12", "34") gives "12,34", Add("", "34") gives "34", and Add("12,34", "34") stays
    /// "12,34".
    /// </summary>
    public static string Add(string saved, string key)
    {
      if (string.IsNullOrEmpty(key) || key == "0" || Done(saved, key)) return saved ?? "";
      return string.IsNullOrEmpty(saved) ? key : saved + "," + key;
    }

    /// <summary>
    /// Clears live when the overlay is destroyed by something other than Finish, so IsOpen turns
    /// false and MaybeShow can open a new one.
    /// </summary>
    private void OnDestroy()
    {
      if (live == this) live = null;
    }

    private string world;             // the network's world id, for both halves
    private bool tookAdmin;           // the host part is asked this time
    private bool tookPlayer;          // the players' part is asked this time
    private bool basicsOnly;          // host part asks only world basics missing from an existing world
    private readonly List<Step> steps = new List<Step>();
    /// <summary>
    /// Index of the shown step, kept inside steps by Go.
    /// </summary>
    private int at;

    private RectTransform box;        // the wizard's window, scaled to the screen in Update
    /// <summary>
    /// Holds every step's page. It is 334 high, between the header hairline and the buttons.
    /// </summary>
    private RectTransform body;
    private TextMeshProUGUI title;
    private TextMeshProUGUI blurb;
    private TextMeshProUGUI counter;
    private Button back;              // on every step after the first
    private Button next;              // Next, then Done on the last step
    private TextMeshProUGUI nextText;
    private TextMeshProUGUI waiting;  // "answer every question", shown while Next is closed

    private Action paintRaids;        // the Raids switch, repainted when the preset brings it along

    /// <summary>
    /// Starts at 0 for each page and falls by each row's height, so it is zero or negative.
    /// </summary>
    private float y;                  // how far down the body the next row goes
    private RectTransform current;    // while a step is being built, where its rows go

    /// <summary>
    /// These six fields are kept only so the test hooks can drive and read the drop-rate and
    /// craft-pace pickers.
    /// </summary>
    private Action<int> dropRatePick;          // selects a drop-rate tier for every controller
    private TextMeshProUGUI dropRateText;      // the selector's own button, for the label refresh
    private TextMeshProUGUI dropRateAbout;     // the sentence under it
    private Action<int> craftPacePick;         // selects the craft progression tier
    private TextMeshProUGUI craftPaceText;     // the craft progression selector's label
    private TextMeshProUGUI craftPaceAbout;    // the craft progression sentence

    /// <summary>
    /// Scales the window every frame to fit the canvas with 20 pixels spare on each side, between
    /// 0.4 and 1. Example: on a 1000 by 600 canvas, width gives 960/660 = 1.45 and height 560/580 =
    /// 0.966. The smaller, 0.966, is used.
    /// </summary>
    void Update()
    {
      if (box == null) return;
      Canvas canvas = box.GetComponentInParent<Canvas>();
      RectTransform screen = canvas == null ? null : canvas.transform as RectTransform;
      if (screen == null) return;
      box.localScale = Vector3.one *
        Mathf.Clamp(Mathf.Min((screen.rect.width - 40f) / W, (screen.rect.height - 40f) / H), 0.4f, 1f);
    }

    /// <summary>
    /// Creates the header, then all pages through Steps, then the buttons, and opens step 0. The
    /// buttons are made after the pages, and Go needs them.
    /// </summary>
    private void Build()
    {
      // The same border, title and close button every window here has, sized for a wizard.
      Vector2 partButton;
      box = RefinedUI.Window(transform, "Setup", W, H, out _,
        tookAdmin ? L.Id("setup.title", "Setting up this world") :
          L.Id("setup.title.player", "Setting up the mod"));
      box.anchorMin = box.anchorMax = box.pivot = new Vector2(0.5f, 0.5f);
      box.anchoredPosition = Vector2.zero;

      title = UiKit.Text(box, "StepTitle", "", 21f, RefinedUI.Gold, TextAlignmentOptions.MidlineLeft, false);
      // The title is W minus both margins minus 110, that is 482 wide, leaving room for the step
      // counter on the same line.
      UiKit.Rect(title.gameObject, new Vector2(0f, 1f), new Vector2(Side, -70f),
        new Vector2(W - Side * 2f - 110f, 30f), new Vector2(0f, 1f));
      title.fontStyle = FontStyles.Bold;

      counter = UiKit.Text(box, "Counter", "", 14f, RefinedUI.Muted, TextAlignmentOptions.MidlineRight, false);
      UiKit.Rect(counter.gameObject, new Vector2(1f, 1f), new Vector2(-Side, -70f),
        new Vector2(110f, 30f), new Vector2(1f, 1f));

      blurb = UiKit.Text(box, "Blurb", "", 15f, RefinedUI.Muted, TextAlignmentOptions.TopLeft, false);
      UiKit.Rect(blurb.gameObject, new Vector2(0f, 1f), new Vector2(Side, -104f),
        new Vector2(W - Side * 2f, 56f), new Vector2(0f, 1f));
      blurb.textWrappingMode = TextWrappingModes.Normal;

      Image hair = UiKit.Image(box, "Hair", UiKit.White, Hair, Image.Type.Simple);
      hair.preserveAspect = false;
      hair.raycastTarget = false;
      UiKit.Rect(hair.gameObject, new Vector2(0.5f, 1f), new Vector2(0f, -164f),
        new Vector2(W - Side * 2f, 1f), new Vector2(0.5f, 1f));

      body = UiKit.Rect(UiKit.Go("Body", box), new Vector2(0f, 1f),
        new Vector2(Side, -172f),
        new Vector2(W - Side * 2f, 334f), new Vector2(0f, 1f));

      // Fills steps. If neither half added a page, the wizard closes at once.
      Steps();
      if (steps.Count == 0)
      {
        Finish();
        return;
      }

      partButton = new Vector2(190f, 44f);
      // Back goes to the previous step without running any Leave, so answers on the left step stay
      // unapplied.
      back = UiKit.Button(box, L.Id("setup.back", "Back"), new Vector2(0f, 0f),
        new Vector2(Side + partButton.x * 0.5f, 30f), partButton, delegate { Go(at - 1); },
        17f, false, null);
      next = UiKit.Button(box, "", new Vector2(1f, 0f),
        new Vector2(-Side - partButton.x * 0.5f, 30f), partButton,
        delegate { Next(); }, 17f, true, null);
      // Go rewrites this label as Next or Done.
      nextText = next.GetComponentInChildren<TextMeshProUGUI>();

      // Shown beside the Next button while it is shut.
      waiting = UiKit.Text(box, "Waiting", L.Id("setup.answer-all", "Answer every question to go on"),
        14f, RefinedUI.Gold, TextAlignmentOptions.MidlineRight, false);
      UiKit.Rect(waiting.gameObject, new Vector2(1f, 0f),
        new Vector2(-Side - partButton.x - 16f, 30f), new Vector2(W - Side * 2f - partButton.x * 2f - 32f, 30f),
        new Vector2(1f, 0.5f));

      // Go needs back, next and nextText to exist, so it runs last.
      Go(0);
    }

    /// A step past the last ends the wizard.
    private void Go(int index)
    {
      // Moving past the last step records the world and closes the window.
      if (index >= steps.Count) { Finish(); return; }
      // The clamp turns index -1 into 0, though Back is hidden on the first step.
      at = Mathf.Clamp(index, 0, steps.Count - 1);

      for (int i = 0; i < steps.Count; i++)
      {
        // Every page was built inactive. Only the current one is switched on here.
        if (steps[i].Page != null) steps[i].Page.gameObject.SetActive(i == at);
      }
      Step page = steps[at];
      title.text = page.Title;
      blurb.text = page.Blurb;
      counter.text = string.Format(L.Id("setup.step-of", "Step {0} of {1}"), at + 1, steps.Count);
      back.gameObject.SetActive(at > 0);
      nextText.text = at == steps.Count - 1 ? L.Id("setup.done", "Done") : L.Id("setup.next", "Next");
      // Re-reads the new step's Ready so the Next button and the waiting hint match it.
      PaintNext();
    }

    /// Next runs the step's own leave; a step that is not ready keeps the wizard
    /// where it is.
    private void Next()
    {
      // Leave runs once per forward move. Going Back and Next again runs it again, so each Leave's
      // writes repeat.
      if (!StepReady()) return;
      Step page = steps[at];
      if (page.Leave != null) page.Leave();
      Go(at + 1);
    }

    private bool StepReady()
    {
      // An index outside steps, or a step with no Ready, counts as ready.
      return at < 0 || at >= steps.Count || steps[at].Ready == null || steps[at].Ready();
    }

    private void PaintNext()
    {
      // Called from answer buttons too; next is null until Build has made the buttons.
      if (next == null) return;
      bool ready = StepReady();
      next.interactable = ready;
      if (waiting != null) waiting.gameObject.SetActive(!ready);
    }

    // A step's page is built at once, into its own rect, with the shared row helpers
    // pointed at it: the same widgets for every step.
    private void Page(string key, string name, string about, Action fill,
      Func<bool> ready = null, Action leave = null)
    {
      // Pages are filled immediately, in call order. The step order is the order of Page calls.
      var step = new Step { Key = key, Title = name, Blurb = about, Ready = ready, Leave = leave };
      RectTransform page = UiKit.Rect(UiKit.Go("Step_" + key, body), new Vector2(0f, 1f),
        Vector2.zero, new Vector2(body.sizeDelta.x, body.sizeDelta.y), new Vector2(0f, 1f));
      step.Page = page;
      steps.Add(step);

      // Saves and restores current and y, so a page can be filled without disturbing whatever the
      // row helpers were pointed at.
      RectTransform saveCurrent = current;
      float saveY = y;
      current = page;
      y = 0f;
      fill();
      current = saveCurrent;
      y = saveY;
      page.gameObject.SetActive(false);
    }

    /// <summary>
    /// Places one row at the current y, with the label and optional grey line on the left and an
    /// empty control area of width CtlW on the right. It then moves y down by the row's height.
    /// </summary>
    private RectTransform Row(string key, string label, string about,
      out RectTransform right, float height = RowH)
    {
      float width = current.sizeDelta.x;
      var row = UiKit.Rect(UiKit.Go("Row_" + key, current), new Vector2(0f, 1f),
        new Vector2(0f, y), new Vector2(width, height), new Vector2(0f, 1f));

      bool has = !string.IsNullOrEmpty(about);
      // With the body width of 592, the text column is 592 - 250 - 24 = 318 wide.
      float textWidth = width - CtlW - 24f;

      TextMeshProUGUI l = UiKit.Text(row, "Label", label, 17f, RefinedUI.Ink, TextAlignmentOptions.MidlineLeft);
      // Without a grey line the label is moved down and made taller, so it sits centred in the
      // 52-high row.
      UiKit.Rect(l.gameObject, new Vector2(0f, 1f), new Vector2(4f, has ? -6f : -13f),
        new Vector2(textWidth, has ? 22f : 26f), new Vector2(0f, 1f));
      l.textWrappingMode = TextWrappingModes.NoWrap;
      // A label that does not fit its row is clipped to it.
      l.overflowMode = TextOverflowModes.Ellipsis;

      if (has)
      {
        TextMeshProUGUI a = UiKit.Text(row, "About", about, 13f, RefinedUI.Muted, TextAlignmentOptions.MidlineLeft);
        // Only rows taller than RowH (the 64-high Yes/No rows) let the grey line wrap over several
        // lines.
        bool taller = height > RowH;
        UiKit.Rect(a.gameObject, new Vector2(0f, 1f), new Vector2(4f, -27f),
          new Vector2(textWidth, taller ? height - 31f : 21f), new Vector2(0f, 1f));
        if (taller) a.alignment = TextAlignmentOptions.TopLeft;
        a.textWrappingMode = taller ? TextWrappingModes.Normal : TextWrappingModes.NoWrap;
        a.overflowMode = TextOverflowModes.Ellipsis;
      }

      Image hair = UiKit.Image(row, "Hair", UiKit.White, Hair, Image.Type.Simple);
      hair.preserveAspect = false;
      hair.raycastTarget = false;
      UiKit.Rect(hair.gameObject, new Vector2(0.5f, 0f), Vector2.zero, new Vector2(width - 8f, 1f),
        new Vector2(0.5f, 0f));

      // The control area is anchored to the row's right edge and is 12 shorter than the row.
      right = UiKit.Rect(UiKit.Go("Control", row), new Vector2(1f, 0.5f),
        new Vector2(-4f, 0f), new Vector2(CtlW, height - 12f), new Vector2(1f, 0.5f));

      // Example: on a fresh page, the first row sits at 0 and the second at -52. After a Yes/No
      // row the next starts 64 lower.
      y -= height;
      return row;
    }

    /// A sentence spanning the step, for what a page is and what its writing means.
    private TextMeshProUGUI Note(string text, float height = 80f)
    {
      TextMeshProUGUI note = UiKit.Text(current, "Note", text, 14f, RefinedUI.Muted, TextAlignmentOptions.TopLeft);
      UiKit.Rect(note.gameObject, new Vector2(0f, 1f), new Vector2(4f, y - 10f),
        new Vector2(current.sizeDelta.x - 8f, height), new Vector2(0f, 1f));
      note.textWrappingMode = TextWrappingModes.Normal;
      y -= height + 10f;
      return note;
    }

    /// A switch: a selector box with a check mark, and its state written beside it.
    /// Returns its repaint.
    private Action Switch(string key, string label, string about, Func<bool> get, Action<bool> set)
    {
      RectTransform right;
      Row(key, label, about, out right);

      Image frame = UiKit.Image(right, "Box", UiKit.Ctl("selector-normal", null), Color.white, Image.Type.Simple);
      frame.preserveAspect = true;
      frame.raycastTarget = true;
      UiKit.Rect(frame.gameObject, new Vector2(1f, 0.5f), Vector2.zero, new Vector2(30f, 30f),
        new Vector2(1f, 0.5f));

      Image tick = UiKit.Image(frame.transform, "Tick", UiKit.Ctl("selector-checkmark", null), Color.white, Image.Type.Simple);
      tick.preserveAspect = true;
      tick.raycastTarget = false;
      UiKit.Stretch(tick.gameObject, 0f, 0f, 0f, 0f);

      TextMeshProUGUI word = UiKit.Text(right, "State", "", 15f, RefinedUI.Muted, TextAlignmentOptions.MidlineRight, false);
      UiKit.Rect(word.gameObject, new Vector2(1f, 0.5f), new Vector2(-42f, 0f), new Vector2(150f, 24f),
        new Vector2(1f, 0.5f));

      Button button = frame.gameObject.AddComponent<Button>();
      button.targetGraphic = frame;

      // The shown state always comes from get, so a set that does not take effect leaves the
      // switch showing the old value.
      Action paint = delegate
      {
        bool on = get();
        tick.enabled = on;
        word.text = on ? L.Id("ui.settings.on", "on") : L.Id("ui.settings.off", "off");
        word.color = on ? RefinedUI.Good : RefinedUI.Muted;
      };
      // Toggles from the current get value, not from what is drawn, then repaints.
      button.onClick.AddListener(delegate { set(!get()); paint(); });
      paint();
      return paint;
    }

    /// A question with a yes and a no that must be answered before the step moves on.
    /// Applied through the set function in a step's leave, so nothing is written for the
    /// world until the host moves on, and never when the wizard is closed early.
    private Func<bool> YesNo(List<Action> apply, string key, string label, string about,
      Action<bool> set)
    {
      RectTransform row;
      Row(key, label, about, out row, 64f);

      // Unanswered until a button is clicked. A Yes/No is never preset from the current setting.
      bool? answer = null;
      Vector2 choice = new Vector2(119f, 32f);

      Action draw = null;
      Button yes = null, no = null;
      // draw is assigned further down, and the delegates only call it on click, after that.
      // PaintNext lets the first answer open Next at once.
      yes = UiKit.Button(row, L.Id("setup.yes", "Yes"), new Vector2(0f, 0.5f),
        new Vector2(choice.x * 0.5f, 7f), choice, delegate { answer = true; draw(); PaintNext(); },
        16f, false, null);
      no = UiKit.Button(row, L.Id("setup.no", "No"), new Vector2(1f, 0.5f),
        new Vector2(-choice.x * 0.5f, 7f), choice, delegate { answer = false; draw(); PaintNext(); },
        16f, false, null);

      // Drawn under the Yes button.
      TextMeshProUGUI recommendedMark = UiKit.Text(row, "Recommended",
        L.Id("setup.recommended", "recommended"), 12f, RefinedUI.Gold, TextAlignmentOptions.Center);
      UiKit.Rect(recommendedMark.gameObject, new Vector2(0f, 0f),
        new Vector2(choice.x * 0.5f, -2f), new Vector2(choice.x, 14f), new Vector2(0.5f, 0f));
      recommendedMark.raycastTarget = false;

      draw = delegate
      {
        // The chosen button is tinted green for Yes or orange for No, and the other is greyed.
        // Both stay white while unanswered.
        Tone(yes, answer == true ? new Color(0.75f, 1f, 0.7f) : (answer == false ? new Color(0.6f, 0.6f, 0.6f) : Color.white));
        Tone(no, answer == false ? new Color(1f, 0.78f, 0.62f) : (answer == true ? new Color(0.6f, 0.6f, 0.6f) : Color.white));
      };
      draw();

      // Writes only if answered. Without the step's Leave, nothing is written.
      apply.Add(delegate { if (answer.HasValue) set(answer.Value); });
      Func<bool> ready = delegate { return answer.HasValue; };
      return ready;
    }

    /// <summary>
    /// Tints through the button's PaintedButtonFeedback component; a button without one is left as
    /// it is.
    /// </summary>
    private static void Tone(Button b, Color tint)
    {
      PaintedButtonFeedback feedback = b != null ? b.GetComponent<PaintedButtonFeedback>() : null;
      if (feedback != null) feedback.Tint = tint;
    }

    /// A choice from a list, opened in the settings window's choice list.
    private Button Pick(string key, string label, string about, string[] names, string[] tips,
      Func<int> get, Action<int> set)
    {
      RectTransform row;
      Row(key, label, about, out row);

      Button btn = UiKit.Button(row, names[Mathf.Clamp(get(), 0, names.Length - 1)],
        new Vector2(0.5f, 0.5f), Vector2.zero, new Vector2(238f, 38f),
        delegate { }, 16f, false, null);
      TextMeshProUGUI text = btn.GetComponentInChildren<TextMeshProUGUI>();

      // Two short gold bars rotated to -45 and +45 degrees, meeting at the right edge to form a
      // chevron.
      for (int i = 0; i < 2; i++)
      {
        Image chevron = UiKit.Image(btn.transform, "Chevron" + i, UiKit.White,
          RefinedUI.Gold, Image.Type.Simple);
        chevron.preserveAspect = false;
        chevron.raycastTarget = false;
        UiKit.Rect(chevron.gameObject, new Vector2(1f, 0.5f),
          new Vector2(-14f, i == 0 ? 3f : -3f), new Vector2(9f, 1.6f), new Vector2(1f, 0.5f));
        chevron.rectTransform.localRotation = Quaternion.Euler(0f, 0f, i == 0 ? -45f : 45f);
      }

      btn.onClick.AddListener(delegate
      {
        // Opens the list at get's current index. After set, the label is re-read through get, so
        // it shows what was actually stored.
        SettingsWindow.CreateChoiceList(box, btn.GetComponent<RectTransform>(), names,
          get(), delegate (int i) { set(i); text.text = names[Mathf.Clamp(get(), 0, names.Length - 1)]; }, tips);
      });

      return btn;
    }

    /// <summary>
    /// Host pages always come before player pages.
    /// </summary>
    private void Steps()
    {
      if (tookAdmin) AdminSteps();
      if (tookPlayer) PlayerSteps();
    }

    private void AdminSteps()
    {
      // The difficulty list has a fixed six entries, indexed 0 to 5 for DifficultyPreset.
      string[] names = new string[6];
      string[] tips = new string[6];
      for (int i = 0; i < 6; i++)
      {
        names[i] = DifficultyPreset.Name(i);
        tips[i] = DifficultyPreset.Tip(i);
      }

      // -1 until the host chooses, so the basics step cannot be left without a difficulty.
      int presetPick = -1;
      bool presetPicked = false;
      // answered collects the basics step's readiness checks, and apply its deferred writes, run
      // in the order they were added: preset first.
      List<Func<bool>> answered = new List<Func<bool>>();
      List<Action> apply = new List<Action>();

      Page("basics", L.Id("setup.basics.title", "Your world"),
        basicsOnly ?
          L.Id("setup.basics.blurb.again", "New in this version: these are the world's ground rules. Choose them again for this world - nothing changes until you press Next, and the same difficulty keeps your own numbers.") :
          L.Id("setup.basics.blurb", "Choose the difficulty and answer each question to go on. Everything here can be changed later in the tree's settings, under Admin."),
        delegate
        {
          TextMeshProUGUI presetAbout = null;
          // The label is replaced by "Choose..." just below, so the clamped first name never shows
          // before a pick.
          Button choices = Pick("preset", L.Id("setup.difficulty.preset", "Difficulty"), L.Id("setup.difficulty.preset.about", "Applies to the whole world"),
            names, tips,
            delegate { return presetPick; },
            delegate (int i)
            {
              presetPick = i;
              presetPicked = true;
              // presetAbout is assigned after Pick returns, and the null check covers that gap.
              if (presetAbout != null)
              {
                presetAbout.text = DifficultyPreset.Tip(i);
                presetAbout.color = RefinedUI.Muted;
              }
              PaintNext();
            });
          choices.GetComponentInChildren<TextMeshProUGUI>().text = L.Id("setup.basics.choose", "Choose...");

          answered.Add(delegate { return presetPicked; });
          apply.Add(delegate
          {
            // Choosing the difficulty already in force changes nothing, so its tuned numbers are
            // kept.
            if (DifficultyPreset.Chosen != null && DifficultyPreset.Chosen.Value == presetPick) return;
            DifficultyAdmin.Select(presetPick);
            // The preset also decides the Raids switch on the next page. paintRaids is set when
            // that page is built, which happens before Leave can run, so the switch shows the new
            // value.
            if (RaidLevels.Enabled != null)
              DifficultyAdmin.Set(RaidLevels.Enabled, DifficultyPreset.RaidsAtBiomeLevel(presetPick));
            if (paintRaids != null) paintRaids();
          });

          // The choice's sentence, replaced by the picked difficulty's tip.
          presetAbout = Note(L.Id("setup.basics.preset.hint", "Pick a difficulty: the list says who each one is for."), 54f);
          // Gold until a difficulty is picked; the setter turns it grey with that difficulty's
          // tip.
          presetAbout.color = RefinedUI.Gold;

          // Each world-system question appears only when its config entry exists. A missing one
          // adds no readiness check.
          if (WorldSystems.EncountersEntry != null)
          {
            answered.Add(YesNo(apply, "encounters", L.Id("setup.basics.encounters", "World encounters"),
              L.Id("setup.basics.encounters.about", "The Looking Glass, blight mist, burial ships, rune monoliths, Sigrid and more"),
              delegate (bool v) { DifficultyAdmin.Set(WorldSystems.EncountersEntry, v); }));
          }
          if (WorldSystems.SkillGemsEntry != null)
          {
            answered.Add(YesNo(apply, "skill-gems", L.Id("setup.basics.gems", "Skill gems"),
              L.Id("setup.basics.gems.about", "No: no gems at all, weapons keep their own vanilla attacks"),
              delegate (bool v) { DifficultyAdmin.Set(WorldSystems.SkillGemsEntry, v); }));
          }
          if (PassiveTree.Loot.LootSystem.DisabledEntry != null)
          {
            answered.Add(YesNo(apply, "affix-gear", L.Id("setup.basics.loot", "Equipment with affixes"),
              L.Id("setup.basics.loot.about", "Extra equipment and currency drops, item properties, rune crafting"),
              delegate (bool v) { DifficultyAdmin.Set(PassiveTree.Loot.LootSystem.DisabledEntry, !v); }));
          }
        },
        delegate { return DifficultyAdmin.CanEdit && answered.TrueForAll(delegate (Func<bool> f) { return f(); }); },
        delegate
        {
          // Writes every deferred answer, then records the basics for this world. The "selftest"
          // world from OpenForTest is never recorded.
          foreach (Action write in apply) write();
          if (basicsWorlds != null && world != "selftest")
            basicsWorlds.Value = Add(basicsWorlds.Value, world);
        });

      Page("difficulty", L.Id("setup.difficulty.more.title", "Difficulty details"),
        L.Id("setup.difficulty.more.blurb", "Laid out by the preset you chose. Creatures in this world scale with the biome they live in; every number behind the preset can be tuned separately in the tree's settings, under Admin."),
        delegate
        {
          if (RaidLevels.Enabled != null)
          {
            paintRaids = Switch("raid-levels", L.Id("setup.difficulty.raid-levels", "Raids at their biome's level"),
              L.Id("setup.difficulty.raid-levels.about", "A raid from a harder biome is fought at that biome's level, with its loot"),
              delegate { return RaidLevels.On; },
              delegate (bool v) { DifficultyAdmin.Set(RaidLevels.Enabled, v); });
          }
          if (VanillaCombat.Level != null)
          {
            string[] levelNames = new string[5];
            for (int i = 0; i < levelNames.Length; i++)
            {
              levelNames[i] = VanillaCombat.Name(i) + (i == 3 ? " " + L.Id("setup.difficulty.combat.recommended", "(recommended)") : "");
            }
            string[] levelTips = new string[levelNames.Length];
            for (int i = 0; i < levelTips.Length; i++) levelTips[i] = VanillaCombat.Tip(i);
            Pick("vanilla-combat", L.Id("setup.difficulty.combat", "Combat"), L.Id("setup.difficulty.combat.about", "Valheim's own enemy strength. We recommend Hard"), levelNames, levelTips, delegate
            {
              // A stored level above 4, outside the five names, is shown as entry 2.
              return VanillaCombat.Current > 4 ? 2 : VanillaCombat.Current;
            }, delegate (int i)
            {
              DifficultyAdmin.Set(VanillaCombat.Level, i);
            });
          }
          // The drop rate is set for the whole world, so it is asked here with the difficulty.
          if (PassiveTree.Loot.LootSystem.DropRateEntry != null)
          {
            TextMeshProUGUI about = null;
            // Kept in a field so PickDropRate can use it. The grey line below is refreshed through
            // the captured about, which is only set after the row is built.
            dropRatePick = delegate (int i)
            {
              PassiveTree.Loot.DropRatePreset.Select(i);
              if (about != null) about.text = PassiveTree.Loot.DropRatePreset.About();
            };
            Button choice = Pick("drop-rate", L.Id("setup.difficulty.drop-rate", "Drop rate"),
              L.Id("setup.difficulty.drop-rate.about", "Equipment, currency and gems. Unique items never depend on it"),
              PassiveTree.Loot.DropRatePreset.NamesMarked(),
              PassiveTree.Loot.DropRatePreset.Tips(),
              delegate { return PassiveTree.Loot.DropRatePreset.Current; },
              dropRatePick);
            dropRateText = choice.GetComponentInChildren<TextMeshProUGUI>();
            about = Note(PassiveTree.Loot.DropRatePreset.About(), 60f);
            dropRateAbout = about;
            Note(L.Id("setup.difficulty.drop-rate.more", "Detailed loot settings - what drops from chests, enemies and bosses, when items start dropping, and a rate for each group - are in the Path of Selnotix settings, under Loot and drops."), 44f);
          }
        }, null, null);

      // A world that only lacks the basics stops after those two pages.
      if (basicsOnly) return;

      if (Plugin.CraftXpMultiplier != null)
      {
        Page("craft", L.Id("setup.craft.title", "Craft progression"),
          L.Id("setup.craft.blurb", "How fast the craft tree fills. A group shares one base, so each player needs a smaller part of it."),
          delegate
          {
            TextMeshProUGUI about = null;
            // Same pattern as the drop rate: the caption under the picker follows each selection.
            craftPacePick = delegate (int i)
            {
              CraftProgressionPreset.Select(i);
              if (about != null) about.text = CraftProgressionPreset.Caption();
            };
            Button choice = Pick("craft-pace", L.Id("setup.craft.pace", "Players"),
              L.Id("setup.craft.pace.about", "How many play in this world together"),
              CraftProgressionPreset.Names(), CraftProgressionPreset.Tips(),
              delegate { return CraftProgressionPreset.Current; },
              craftPacePick);
            craftPaceText = choice.GetComponentInChildren<TextMeshProUGUI>();
            about = Note(CraftProgressionPreset.Caption(), 60f);
            craftPaceAbout = about;
          }, null, null);
      }

      Page("systems", L.Id("setup.systems.title", "How this world runs"),
        L.Id("setup.systems.blurb", "Each of these is a whole system, and each can be off. Off means the game keeps its own behaviour there - nothing half-applied, nothing left behind on creatures already in the world."),
        delegate
        {
          // These switches write through DifficultyAdmin.Set as soon as they are clicked, not on
          // Next.
          Switch("creature-difficulty", L.Id("setup.systems.creatures", "Creature difficulty"),
            L.Id("setup.systems.creatures.about", "Enemies scale with their biome"),
            delegate { return EnemyDifficulty.SystemEnabled != null && EnemyDifficulty.SystemEnabled.Value; },
            delegate (bool v) { DifficultyAdmin.Set(EnemyDifficulty.SystemEnabled, v); });
          Switch("creature-rarity", L.Id("setup.systems.rarity", "Creature rarity and modifiers"),
            L.Id("setup.systems.rarity.about", "Magic, rare and unique creatures, and their extra loot"),
            delegate { return RarityRoll.Enabled != null && RarityRoll.Enabled.Value; },
            delegate (bool v) { DifficultyAdmin.Set(RarityRoll.Enabled, v); });
          if (TreePause.Enabled != null)
          {
            Switch("pause-in-tree", L.Id("setup.systems.pause", "Pause while the tree is open"),
              L.Id("setup.systems.pause.about", "Alone - at once. With others - only when everyone has it open"),
              delegate { return TreePause.Enabled.Value; },
              delegate (bool v) { DifficultyAdmin.Set(TreePause.Enabled, v); });
          }

          Note(L.Id("setup.systems.note", "Item rarity, affixes and their crafting are not in this build yet. When they arrive they will be switches on this page too, off by default until you turn them on."), 80f);
        }, null, null);

      // The mode's switch shows or hides its own rules, so the page is one decision at a time.
      if (Permadeath.Enabled != null)
      {
        Page("permadeath", L.Id("setup.permadeath.title", "Permadeath"),
          L.Id("setup.permadeath.blurb", "Off by default. Turn it on for a world where death costs more; then pick which of its rules apply. All of it can be changed later in the tree's settings, under Admin."),
          delegate
          {
            RectTransform holder = null;
            // holder is still null when this switch first paints. Its setter only runs on a click,
            // by which time the holder exists.
            Switch("permadeath", L.Id("setup.permadeath.mode", "Permadeath mode"),
              L.Id("setup.permadeath.mode.about", "The rules below apply to every death in this world"),
              delegate { return Permadeath.On; },
              delegate (bool v)
              {
                DifficultyAdmin.Set(Permadeath.Enabled, v);
                if (holder != null) holder.gameObject.SetActive(v);
              });

            RectTransform saveCurrent = current;
            float saveY = y;
            // A 312-high box at the current y holds the six rule rows (6 × 52), so the whole block
            // can be hidden as one.
            holder = UiKit.Rect(UiKit.Go("PermadeathRules", saveCurrent), new Vector2(0f, 1f),
              new Vector2(0f, saveY), new Vector2(saveCurrent.sizeDelta.x, 312f), new Vector2(0f, 1f));
            current = holder;
            y = 0f;

            Switch("items", L.Id("setup.permadeath.items", "Destroy all items on death"),
              L.Id("setup.permadeath.items.about", "No tombstone: everything carried and worn is gone"),
              delegate { return Permadeath.WipeItems != null && Permadeath.WipeItems.Value; },
              delegate (bool v) { DifficultyAdmin.Set(Permadeath.WipeItems, v); });
            Switch("combat", L.Id("setup.permadeath.combat", "Reset the combat tree on death"),
              L.Id("setup.permadeath.combat.about", "Level 1, no experience, no nodes, no bonus points"),
              delegate { return Permadeath.WipeCombat != null && Permadeath.WipeCombat.Value; },
              delegate (bool v) { DifficultyAdmin.Set(Permadeath.WipeCombat, v); });
            Switch("craft", L.Id("setup.permadeath.craft", "Reset the craft tree on death"),
              L.Id("setup.permadeath.craft.about", "The craft tree starts over"),
              delegate { return Permadeath.WipeCraft != null && Permadeath.WipeCraft.Value; },
              delegate (bool v) { DifficultyAdmin.Set(Permadeath.WipeCraft, v); });
            Switch("quiet", L.Id("setup.permadeath.quiet", "No Blink and Mirror creatures"),
              L.Id("setup.permadeath.quiet.about", "Creatures never carry the Blink and Mirror (reflect) modifiers"),
              delegate { return Permadeath.NoBlinkMirror != null && Permadeath.NoBlinkMirror.Value; },
              delegate (bool v) { DifficultyAdmin.Set(Permadeath.NoBlinkMirror, v); });
            Switch("guard", L.Id("setup.permadeath.guard", "One-shot guard"),
              L.Id("setup.permadeath.guard.about", "A single hit for more than 95% of maximum health that would kill leaves 1 health, once per 30 minutes"),
              delegate { return Permadeath.OneShotGuard != null && Permadeath.OneShotGuard.Value; },
              delegate (bool v) { DifficultyAdmin.Set(Permadeath.OneShotGuard, v); });
            Switch("mercy", L.Id("setup.permadeath.mercy", "Right to a mistake"),
              L.Id("setup.permadeath.mercy.about", "A death while the right is held is an ordinary death; it comes back after 2 hours of play"),
              delegate { return Permadeath.SecondChance != null && Permadeath.SecondChance.Value; },
              delegate (bool v) { DifficultyAdmin.Set(Permadeath.SecondChance, v); });

            // current goes back to the page, and y moves below the holder, whether it is shown or
            // hidden.
            current = saveCurrent;
            y = saveY - 312f;
            // Shows the rules only when permadeath is already on.
            holder.gameObject.SetActive(Permadeath.On);
          }, null, null);
      }
    }

    /// <summary>
    /// Player settings are written straight to this client's config entries, not through
    /// DifficultyAdmin.
    /// </summary>
    private void PlayerSteps()
    {
      Page("interface", L.Id("setup.interface.title", "The mod's interface"),
        L.Id("setup.interface.blurb", "All of this is yours alone - it changes nothing in the world and nothing for anyone else. Off means Valheim's own interface, untouched."),
        delegate
        {
          if (RarityKit.Enabled != null)
          {
            Switch("frames", L.Id("setup.interface.frames", "Rarity frames"),
              L.Id("setup.interface.frames.about", "An item's rarity as a frame on its slot"),
              delegate { return RarityKit.Enabled.Value; },
              delegate (bool v) { RarityKit.Enabled.Value = v; });
          }
          Pick("tooltip", L.Id("settings.item-tooltip-style.name", "Item tooltips"),
            L.Id("settings.item-tooltip-style.about", "Choose the appearance of item and skill gem cards"),
            ItemTooltip.LayoutNames, null,
            delegate { return ItemTooltip.LayoutIndex; }, ItemTooltip.SelectLayout);
          if (Plugin.HudEnabled != null)
          {
            Switch("level-panel", L.Id("setup.interface.level-panel", "Level panel"),
              L.Id("setup.interface.level-panel.about", "Level, experience and free points on screen"),
              delegate { return Plugin.HudEnabled.Value; },
              delegate (bool v) { Plugin.HudEnabled.Value = v; HudWidget.Rebuild(); });
          }
          // Also requires Foreign to be null.
          if (PassiveTree.Gear.Module.Enabled != null && PassiveTree.Gear.Module.Foreign == null)
          {
            Switch("equipment", L.Id("setup.interface.equipment", "Equipment window"),
              L.Id("setup.interface.equipment.about", "Gear, belt, tool and key slots beside crafting"),
              delegate { return PassiveTree.Gear.Module.Enabled.Value; },
              delegate (bool v) { PassiveTree.Gear.Module.Enabled.Value = v; });
          }
          if (Plugin.StatusStrip != null)
          {
            Switch("effects-strip", L.Id("setup.interface.effects", "Effects strip"),
              L.Id("setup.interface.effects.about", "The mod's effects above the eitr bar"),
              delegate { return Plugin.StatusStrip.Value; },
              delegate (bool v) { Plugin.StatusStrip.Value = v; });
          }
        }, null, null);

      // A mod modifier is shown by its own icon where the game draws its level stars, by
      // name, as a coloured star, as a plain star, or not at all.
      string[] views = new[] { L.Id("settings.mod-display.icons", "Icon"), L.Id("settings.mod-display.icons-names", "Icon and name"),
        L.Id("settings.mod-display.names", "Name"), L.Id("settings.mod-display.coloured-stars", "Coloured stars"),
        L.Id("settings.mod-display.coloured-stars-names", "Coloured stars + name"), L.Id("settings.mod-display.vanilla-stars", "Vanilla stars"),
        L.Id("settings.mod-display.nothing", "Nothing") };
      // One tip per entry of views, in the same order.
      string[] viewTips = new[] { L.Id("settings.mod-display.icons.tip", "The modifier's own icon, where the game draws its level stars."), L.Id("settings.mod-display.icons-names.tip", "The icons, and the modifiers built into the creature's name."),
        L.Id("settings.mod-display.names.tip", "No icons: the modifiers are built into the creature's own name."), L.Id("settings.mod-display.coloured-stars.tip", "One star per modifier, in the colour of the creature's rarity."),
        L.Id("settings.mod-display.coloured-stars-names.tip", "Coloured stars, and the modifiers built into the creature's name."), L.Id("settings.mod-display.vanilla-stars.tip", "One plain star per modifier, exactly as the game draws them."),
        L.Id("settings.mod-display.nothing.tip", "Nothing above the creature: only its name carries the rarity colour.") };

      Page("enemies", L.Id("setup.enemies.title", "What you see on enemies"),
        L.Id("setup.enemies.blurb", "A creature with modifiers is more dangerous than its stars say, so the mod has to tell you which ones it wears. How it tells you is your choice."),
        delegate
        {
          if (RarityHud.Mode != null)
          {
            Pick("mod-display", L.Id("setup.enemies.display", "How modifiers are shown"),
              L.Id("setup.enemies.display.about", "Icons, or names built into the creature's own name"),
              views, viewTips,
              delegate { return RarityHud.OrderOf(RarityHud.Chosen); },
              delegate (int i) { RarityHud.Mode.Value = RarityHud.Order[i]; });
          }
          if (Plugin.EnemyAilmentHud != null)
          {
            Switch("enemy-bar", L.Id("setup.enemies.bar", "Custom enemy HP bar"),
              L.Id("setup.enemies.bar.about", "Frame and active ailment effects"),
              delegate { return Plugin.EnemyAilmentHud.Value; },
              delegate (bool v) { Plugin.EnemyAilmentHud.Value = v; });
          }
          if (Plugin.EnemyStatusHud != null)
          {
            Switch("enemy-status", L.Id("setup.enemies.status", "Enemy status icons"),
              L.Id("setup.enemies.status.about", "Circles below enemy health"),
              delegate { return Plugin.EnemyStatusHud.Value; },
              delegate (bool v) { Plugin.EnemyStatusHud.Value = v; });
          }

          Note(L.Id("setup.enemies.note", "Everything here, and a great deal more, lives behind the gear in the tree window. The switch at the top of that window keeps your own settings apart from the world's."), 80f);
        }, null, null);
    }

    #region test hooks

    /// Builds the wizard as the host would see it, without connecting to a server.
    internal static SetupWizard OpenForTest(Transform parent, bool player = false,
      bool basicsOnly = false)
    {
      // Any open wizard is replaced.
      if (live != null) { Destroy(live.gameObject); live = null; }

      var ui = UiKit.Image(parent, "SetupWizard", UiKit.White,
        new Color(0f, 0f, 0f, 0.72f), Image.Type.Simple);
      ui.preserveAspect = false;
      ui.raycastTarget = true;
      UiKit.Stretch(ui.gameObject, 0f, 0f, 0f, 0f);
      live = ui.gameObject.AddComponent<SetupWizard>();
      live.world = "selftest";
      live.tookAdmin = true;
      live.tookPlayer = player;
      live.basicsOnly = basicsOnly;
      live.Build();
      return live;
    }

    internal static void CloseForTest()
    {
      if (live != null) { Destroy(live.gameObject); live = null; }
    }

    internal int StepCountForTest { get { return steps.Count; } }

    /// <summary>
    /// True only when the step is ready and the real button agrees.
    /// </summary>
    internal bool NextOpenForTest { get { return StepReady() && next != null && next.interactable; } }

    /// <summary>
    /// Runs the same path as clicking Next, including the step's Leave.
    /// </summary>
    internal void GoNextForTest() { Next(); }

    /// <summary>
    /// Jumps to a step by its key without running any Leave; returns false for an unknown key.
    /// </summary>
    internal bool ShowStep(string key)
    {
      int index = steps.FindIndex(delegate (Step s) { return s.Key == key; });
      if (index < 0) return false;
      Go(index);
      return true;
    }

    /// <summary>
    /// Does what choosing from the list does, relabelling from the stored Current. Returns false
    /// when the drop-rate page was not built.
    /// </summary>
    internal bool PickDropRate(int i)
    {
      if (dropRatePick == null) return false;
      dropRatePick(i);
      if (dropRateText != null)
        dropRateText.text = PassiveTree.Loot.DropRatePreset.NamesMarked()[PassiveTree.Loot.DropRatePreset.Current];
      return true;
    }

    internal string DropRateButtonText { get { return dropRateText != null ? dropRateText.text : null; } }

    internal string DropRateAboutText { get { return dropRateAbout != null ? dropRateAbout.text : null; } }

    /// <summary>
    /// The craft-pace counterpart of PickDropRate. Returns false when the craft page was not built.
    /// </summary>
    internal bool PickCraftPace(int i)
    {
      if (craftPacePick == null) return false;
      craftPacePick(i);
      if (craftPaceText != null)
        craftPaceText.text = CraftProgressionPreset.Names()[CraftProgressionPreset.Current];
      return true;
    }

    internal string CraftPaceButtonText { get { return craftPaceText != null ? craftPaceText.text : null; } }

    internal string CraftPaceAboutText { get { return craftPaceAbout != null ? craftPaceAbout.text : null; } }

    #endregion
  }
}
