using System.Linq;
using PassiveTree.UI;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace PassiveTree.Tests;

/// <summary>Mends of issue 51, group E (the tree window), shown through the window's own handlers.</summary>
public class Mends51ETests
{
    static Transform Find(Transform t, string name) =>
        t.GetComponentsInChildren<Transform>(true).FirstOrDefault(c => c.name == name);

    static void Send<T>(Transform t, ExecuteEvents.EventFunction<T> handler) where T : IEventSystemHandler
    {
        Assert.True(ExecuteEvents.Execute(t.gameObject, new PointerEventData(EventSystem.current), handler), t.name);
        Game.Frame();
    }

    static Transform OpenTree()
    {
        Game.Frame();
        if (!TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        Assert.True(TreeWindow.IsOpen);
        for (int i = 0; i < 3000 && TreeWindow.Instance.Building; i++) Game.Frame();
        return TreeWindow.Instance.transform;
    }

    static void CloseTree()
    {
        if (TreeWindow.IsOpen) { Game.Frame(KeyCode.P); Game.Frame(); }
        Assert.False(TreeWindow.IsOpen);
    }

    // UI/TreeWindow.24.cs: refilling the class window for another class left the old Ring behind, one more each refill.
    [Fact]
    public void ClassWindowRefilledForAnotherClassKeepsOneRing()
    {
        var tree = OpenTree();
        try
        {
            Send(Find(tree, "Path_koldun").Find("Medal"), ExecuteEvents.pointerClickHandler);
            var classes = Find(tree, "PathClasses").GetComponentsInChildren<Transform>(true)
                .Where(c => c.name.StartsWith("Class_")).ToList();
            Assert.True(classes.Count >= 2, "classes of the path: " + classes.Count);
            Send(classes[0].Find("Circle"), ExecuteEvents.pointerClickHandler);
            Send(classes[1].Find("Circle"), ExecuteEvents.pointerClickHandler);
            var body = Find(tree, "PT_PathClassPanel").Find("Content");
            Assert.Equal(1, body.Cast<Transform>().Count(c => c.name == "Ring"));
            Assert.Equal(1, body.Cast<Transform>().Count(c => c.name == "Circle"));
        }
        finally
        {
            var panel = Find(tree, "PT_PathClassPanel");
            if (panel != null) Send(Find(panel, "Btn_x"), ExecuteEvents.pointerClickHandler);
            TreePaths.Reset();
            CloseTree();
        }
    }

    // UI/TreeWindow.9.cs: the attribute card's icon, hidden when the card is built, was never shown again on hover.
    [Fact]
    public void AttributeCardShowsItsIconOnHover()
    {
        var tree = OpenTree();
        var cell = Find(tree, "Attribute0");
        try
        {
            Send(cell, ExecuteEvents.pointerEnterHandler);
            var card = Find(tree, "AttrTip");
            Assert.True(card.gameObject.activeSelf);
            Assert.True(card.Find("Icon").gameObject.activeSelf);
        }
        finally
        {
            Send(cell, ExecuteEvents.pointerExitHandler);
            CloseTree();
        }
    }
}
