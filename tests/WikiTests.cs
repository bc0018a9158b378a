using System.Linq;
using System.Text.RegularExpressions;
using PassiveTree.UI;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>The wiki (W3): its glossary, read in the window as the plug-in opens it.</summary>
public class WikiTests
{
    static Transform Find(Transform t, string name) =>
        t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name);

    static void Click(Transform t)
    {
        Assert.True(ExecuteEvents.Execute(t.gameObject, new PointerEventData(EventSystem.current), ExecuteEvents.pointerClickHandler), t.name);
        Game.Frame();
    }

    // A glossary term opened from the wiki's contents, then the first link in its text followed
    // as the page's link click follows it (WikiWindow.Open with the link's id).
    [Fact]
    public void WikiShowsAGlossaryTermAndFollowsItsLink()
    {
        Game.Frame();
        if (!TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        var tree = TreeWindow.Instance.transform;
        try
        {
            Click(Find(tree, "PovWiki"));
            var wiki = Find(tree, "WikiWindow");
            var page = Find(Find(wiki, "Page"), "Text").GetComponent<TMP_Text>();
            Click(Find(Find(wiki, "Term_build-up"), "Plate"));
            Assert.Contains("<b>Build-up</b>", page.text);
            var link = Regex.Match(page.text, "<link=\"([^\"]+)\">").Groups[1].Value;
            Assert.Equal("ailment", link);
            WikiWindow.Open(wiki.parent, link);
            Assert.Contains("<b>" + Wiki.Find("ailment").Shown + "</b>", page.text);
            Assert.DoesNotContain("<b>Build-up</b>", page.text);
        }
        finally { WikiWindow.Hide(); if (TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); } }
    }

    [Fact]
    public void FindMapsAnAttributeToItsTerm()
    {
        Game.Start();
        Assert.Equal("Strength", Wiki.Find("might")?.Title);
    }
}
