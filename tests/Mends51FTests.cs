using System.Linq;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Mends of issue 51, group F, run through the plug-in as the game joins it.</summary>
public class Mends51FTests
{
    static Transform Find(Transform t, string name) =>
        t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name);

    static void Click(Transform t)
    {
        Assert.True(ExecuteEvents.Execute(t.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler), t.name);
        Game.Frame();
    }

    static bool Unfolded(Transform section) =>
        Quaternion.Angle(Find(section, "Mark").localRotation, Quaternion.identity) < 1f;

    // UI/WikiWindow.cs: an article opened in a folded group unfolds it, but its chevron kept the folded turn.
    [Fact]
    public void OpeningAnArticleInAFoldedGroupTurnsItsChevronOpen()
    {
        Game.Frame();
        if (!TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        var tree = TreeWindow.Instance.transform;
        var group = Wiki.Catalog[1];
        var key = group.Subs[0].Keys.First(k => Wiki.Find(k) != null);
        Transform section = null;
        try
        {
            Click(Find(tree, "PovWiki"));
            var wiki = Find(tree, "WikiWindow");
            section = Find(wiki, "Section_" + group.Key);
            // the group starts folded (every group but the first); a player's earlier unfolding is undone
            if (Unfolded(section)) Click(Find(section, "Hover"));
            Assert.False(Unfolded(section));
            WikiWindow.Open(wiki.parent, key);
            Assert.Contains("<b>" + Wiki.Find(key).Shown + "</b>", Find(Find(wiki, "Page"), "Text").GetComponent<TMPro.TMP_Text>().text);
            Assert.True(Unfolded(section), Find(section, "Mark").localRotation.eulerAngles.ToString());
        }
        finally
        {
            // folded again, as a group but the first starts
            if (section != null && Unfolded(section)) Click(Find(section, "Hover"));
            WikiWindow.Hide();
            if (TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        }
    }
}
