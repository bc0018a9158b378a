using System.Linq;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Issue 51, group D: faults of the screens that a run shows.</summary>
public class Mends51DTests
{
    static Transform Find(Transform t, string name) =>
        t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name);

    static void Click(Transform t)
    {
        Assert.True(ExecuteEvents.Execute(t.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler), t.name);
        Game.Frame();
    }

    /// <summary>The settings window through the tree's gear, on the page of the given tab.</summary>
    static Transform OpenSettings(string tab)
    {
        Game.Frame();
        if (!TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        Assert.True(TreeWindow.IsOpen);
        var tree = TreeWindow.Instance.transform;
        Click(Find(tree, "Settings"));
        var win = Find(tree, "SettingsWindow");
        Click(Find(win, "Tab_" + tab));
        return Find(win, "Page_" + tab);
    }

    static void CloseSettings()
    {
        SettingsWindow.Hide();
        Game.Frame(); Game.Frame();   // a capture just ended holds the hotkeys back one more frame
        if (TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
    }

    /// <summary>The button of the row whose label reads the given text.</summary>
    static Transform RowButton(Transform page, string label) =>
        page.GetComponentsInChildren<TMP_Text>(true).First(t => t.name == "Label" && t.text == label)
            .transform.parent.GetComponentInChildren<UnityEngine.UI.Button>(true).transform;

    // UI/SettingsWindow.2.cs: the Tree window page's reset left the shown build colours and the
    // colour vision as the player had chosen them (choice rows add no reset of their own).
    [Fact]
    public void TreeWindowPageResetRestoresTheColourChoices()
    {
        Game.Start();
        var colours = Plugin.BuildColors.Value;
        var vision = Plugin.ColourVisionMode.Value;
        bool panel = Plugin.ShowDamagePanel.Value, sounds = Plugin.TreeSounds.Value;
        float zoom = Plugin.ZoomSpeed.Value;
        try
        {
            var page = OpenSettings("Tree window");
            Plugin.BuildColors.Value = BuildColors.Violet;
            Plugin.ColourVisionMode.Value = ColourVision.Tritanopia;
            Click(Find(page, "Btn_Reset"));
            Assert.Equal((BuildColors)Plugin.BuildColors.DefaultValue, Plugin.BuildColors.Value);
            Assert.Equal((ColourVision)Plugin.ColourVisionMode.DefaultValue, Plugin.ColourVisionMode.Value);
        }
        finally
        {
            Plugin.BuildColors.Value = colours;
            Plugin.ColourVisionMode.Value = vision;
            Plugin.ShowDamagePanel.Value = panel;
            Plugin.TreeSounds.Value = sounds;
            Plugin.ZoomSpeed.Value = zoom;
            CloseSettings();
        }
    }

    // UI/SettingsWindow.5.cs: a second hotkey button clicked while the first listens left the first
    // row stuck on "press a key…" for good.
    [Fact]
    public void SecondHotkeyClickGivesTheFirstRowItsKeyBack()
    {
        try
        {
            var page = OpenSettings("Hotkeys");
            var first = RowButton(page, "Passive tree");
            Click(first);
            Assert.True(SettingsWindow.Capturing);
            Click(RowButton(page, "Hugin's flight"));
            Assert.Equal(SettingsWindow.KeyName(Plugin.ToggleKey.Value), first.GetComponentInChildren<TMP_Text>(true).text);
        }
        finally { CloseSettings(); }
    }
}
