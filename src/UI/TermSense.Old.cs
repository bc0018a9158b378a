using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI;

/// <summary>
/// Shows the glossary tip of the link under the cursor and draws a dotted
/// underline beneath every link in the text.
/// </summary>
public class TermSense : MonoBehaviour, IPointerMoveHandler, IPointerExitHandler
{
    public TextMeshProUGUI Text;
    public IWikiHost Window;
    private static Texture2D dots;
    private readonly List<RawImage> lines = new();
    string current;

    public static TermSense Attach(TextMeshProUGUI t, IWikiHost w)
    {
        // Reuses an existing component, so attaching twice never stacks handlers or underline
        // pools.
        var found = t.GetComponent<TermSense>();
        var c = found != null ? found : t.gameObject.AddComponent<TermSense>();
        c.Text = t;
        c.Window = w;
        // Pointer move and exit events reach this component only if the text is a raycast target.
        t.raycastTarget = true;
        return c;
    }

    public void OnPointerMove(PointerEventData e)
    {
        // A null camera is what TextMeshPro expects for a screen-space overlay canvas.
        var i = TMP_TextUtilities.FindIntersectingLink(Text, e.position, null);
        string id = i >= 0 ? Text.textInfo.linkInfo[i].GetLinkID() : null;
        // Acts only when the hovered link changes, so moving within one link does not reshow the
        // tip every frame.
        if (id == current) return;
        current = id;
        // The hovered id is still tracked without a host, so a later host does not get a stale
        // show.
        if (Window == null) return;
        if (id != null) Window.ShowWikiTip(id, e.position);
        else Window.HideWikiTip();
    }

    public void OnPointerExit(PointerEventData e)
    {
        // Leaving the text without having shown a tip sends no hide, which keeps another element's
        // tip open.
        if (current == null) return;
        current = null;
        Window?.HideWikiTip();
    }

    /// <summary>Six by two raw pixels; UvRect tiles it, point filtering keeps edges crisp.</summary>
    private static Texture2D Dots => dots ? dots : (dots = Fill(new Texture2D(6, 2, TextureFormat.RGBA32, false)
    {
        filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat
    }));

    private static Texture2D Fill(Texture2D t)
    {
        // Three opaque texels and then three clear ones, so each dash and each gap is 3 units
        // wide.
        for (int x = 0; x < 6; x++)
            for (int y = 0; y < 2; y++)
                t.SetPixel(x, y, x < 3 ? Color.white : Color.clear);
        t.Apply();
        return t;
    }

    /// <summary>A toggled window can reopen under the cursor while the object survives.</summary>
    public void ResetHover() => current = null;

    /// <summary>Draws one dotted rule per text line that each link covers.</summary>
    public void Underline()
    {
        // textInfo must match the current text and layout before any character positions are read.
        Text.ForceMeshUpdate();
        var info = Text.textInfo;
        // Pooled and reused instead of destroyed on each redraw.
        int shown = 0;
        for (int l = 0; l < info.linkCount; l++)
        {
            var k = info.linkInfo[l];
            int first = k.linkTextfirstCharacterIndex;
            // A link that wraps is drawn as one rule per line. The inner loop leaves j at the
            // first character of the next line, and i jumps there.
            for (int i = first; i <= first + k.linkTextLength - 1 && i < info.characterCount;)
            {
                var row = info.characterInfo[i].lineNumber;
                float x0 = float.MaxValue, x1 = float.MinValue, y = 0f;
                Color c = default;
                bool got = false;
                bool mark = false;
                int j = i;
                for (; j <= first + k.linkTextLength - 1 && j < info.characterCount && info.characterInfo[j].lineNumber == row; j++)
                {
                    var g = info.characterInfo[j];
                    if (!g.isVisible) continue;
                    x0 = Mathf.Min(x0, g.bottomLeft.x);
                    x1 = Mathf.Max(x1, g.bottomRight.x);
                    // Beneath the baseline so the rule never competes with the letterforms.
                    y = g.baseLine - 2.5f;
                    bool m = g.color.Equals(Wiki.MarkInkColor);
                    // The opening colour holds, unless it is the mark colour and a plain
                    // colour follows later on the line.
                    if (!got || (mark && !m)) { c = g.color; got = true; mark = m; }
                }
                i = j;
                // A run made only of invisible characters, such as spaces, leaves x1 <= x0 and is
                // skipped.
                if (x1 <= x0) continue;
                var line = Line(shown++);
                line.gameObject.SetActive(true);
                var r = line.rectTransform;
                // Character positions are local to the text's pivot, so the rule is anchored
                // there.
                r.anchorMin = r.anchorMax = Text.rectTransform.pivot;
                r.pivot = new Vector2(0f, 0.5f);
                r.anchoredPosition = new Vector2(x0, y);
                r.sizeDelta = new Vector2(x1 - x0, 1.6f);
                // One repeat per 6 units of width: a 60-unit link shows 10 dash-and-gap cycles.
                line.uvRect = new Rect(0f, 0f, (x1 - x0) / 6f, 1f);
                // Follows the link's own colour.
                line.color = new Color(c.r, c.g, c.b, 0.85f * c.a);
            }
        }
        // Pooled rules beyond this redraw's count are hidden, not destroyed.
        for (int i = shown; i < lines.Count; i++) lines[i].gameObject.SetActive(false);
    }

    private RawImage Line(int i)
    {
        while (lines.Count <= i)
        {
            var g = UiKit.Go("Underline", Text.transform);
            var img = g.AddComponent<RawImage>();
            img.texture = Dots;
            // A default tint only; Underline always overwrites it from the link colour.
            img.color = new Color(0.85f, 0.72f, 0.42f, 0.85f);
            // Keeps the rules from catching the pointer events meant for the text.
            img.raycastTarget = false;
            lines.Add(img);
        }
        return lines[i];
    }
}

/// <summary>
/// Shows the wiki tip for its key while the cursor is over the graphic.
/// </summary>
public class IconSense : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    public string Key;
    public IWikiHost Host;

    public static IconSense Attach(Graphic g, string key, IWikiHost host)
    {
        var found = g.GetComponent<IconSense>();
        var c = found != null ? found : g.gameObject.AddComponent<IconSense>();
        c.Key = key;
        c.Host = host;
        g.raycastTarget = true;
        return c;
    }

    public void OnPointerEnter(PointerEventData e)
    {
        // A null key shows nothing, but exit still hides the host's tip.
        if (Host != null && Key != null) Host.ShowWikiTip(Key, e.position);
    }

    public void OnPointerExit(PointerEventData e)
    {
        if (Host != null) Host.HideWikiTip();
    }
}
