/*
 * Marks the links in a tooltip label and opens a hint card while the pointer is over one, and lets
 * a plain graphic open a card the same way. Attach reuses or adds the component and makes the
 * label take raycasts, so the pointer events reach it. OnPointerMove looks up the link id under
 * the pointer, and remembers it in current so the host is only called when that id changes.
 * Underline must run after the label's text is set; it rebuilds the layout and lays pooled dotted
 * strips under each marked link, one strip per line it covers.
 */
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace PassiveTree.UI
{
  /// <summary>
  /// Makes the links in a tooltip description informative.
  ///
  /// The description is ordinary TMP rich text, and a word may be wrapped in a <c>&lt;link&gt;</c> tag.
  ///
  /// <list type="bullet">
  /// <item><description>point at a link and the host shows the hint card for its id beside the
  ///   pointer; leave it and the card is hidden;</description></item>
  /// <item><description><see cref="Underline"/> draws a dotted rule in the glyphs' own colour under
  ///   the links it marks.</description></item>
  /// </list>
  /// </summary>
  public class TermSense : MonoBehaviour, IPointerMoveHandler, IPointerExitHandler
  {
    /// <summary>The label whose <see cref="TMP_Text.ForceMeshUpdate"/> gives link regions.</summary>
    public TextMeshProUGUI Text;

    /// <summary>Shows and hides the hint card for the link under the pointer.</summary>
    public IWikiHost Window;

    /// <summary>
    /// Pool of strips, reused in order by every Underline call; strips are switched off when
    /// unused, never removed.
    /// </summary>
    readonly System.Collections.Generic.List<RawImage> lines = new System.Collections.Generic.List<RawImage>();
    /// <summary>
    /// Link id under the pointer at the last move, or null over plain text or after leaving, so
    /// show and hide fire only on a change.
    /// </summary>
    string current;

    /// <summary>Makes a tooltip's links hoverable; the one call a tooltip makes.</summary>
    public static TermSense Attach(TextMeshProUGUI t, IWikiHost w)
    {
      // Reusing an existing component keeps repeated Attach calls from stacking handlers on one
      // label; the call only rebinds Text and Window.
      TermSense found = t.GetComponent<TermSense>();
      TermSense s     = found != null ? found : t.gameObject.AddComponent<TermSense>();

      s.Text   = t;
      s.Window = w;

      // For the pointer: the label has to take raycasts for its links to be found.
      t.raycastTarget = true;

      return s;
    }

    public void OnPointerMove(PointerEventData e)
    {
      // The camera is passed as null, which TMP treats as a screen-space overlay canvas; the
      // result is -1 when no link is hit.
      int i = TMP_TextUtilities.FindIntersectingLink(Text, e.position, null);

      // The index points into textInfo from the last mesh update, so the layout must match what is
      // on screen.
      string now = i >= 0 ? Text.textInfo.linkInfo[i].GetLinkID() : null;

      // Moving across the letters of one link, or over plain text when nothing is shown, returns
      // here, so the card is not re-shown on every move.
      if (now == current) return;

      // Tracking is updated before the host check, so a host set later starts from the right
      // state.
      current = now;

      if (Window == null) return;

      if (now != null) Window.ShowWikiTip(now, e.position);
      else Window.HideWikiTip();
    }

    public void OnPointerExit(PointerEventData e)
    {
      // Over plain text nothing was shown, so leaving then makes no HideWikiTip call.
      if (current != null)
      {
        current = null;

        Window?.HideWikiTip();
      }
    }

    // What the underlines are made of: one shared texture, three lit pixels and three clear ones,
    // repeated along the rule and tinted per term.
    static Texture2D dots;

    /// <summary>
    /// Built once on first use and shared by every label; the texture is static, so it outlives any
    /// one instance.
    /// </summary>
    static Texture2D Dots
    {
      get
      {
        if (dots != null) return dots;

        // Six columns of two rows, without mipmaps; the lit half is columns 0 to 2.
        dots = new Texture2D(6, 2, TextureFormat.RGBA32, false);

        for (int x = 0; x < 6; x++)
        for (int y = 0; y < 2; y++)
          dots.SetPixel(x, y, x < 3 ? Color.white : Color.clear);

        // Uploads the pixels set above; without it the texture would not show them.
        dots.Apply();

        // Repeat tiling lets a uvRect wider than 1 repeat the dots, and point filtering keeps the
        // dot edges hard.
        dots.wrapMode   = TextureWrapMode.Repeat;
        dots.filterMode = FilterMode.Point;

        return dots;
      }
    }

    /// <summary>
    /// Forgets the link the pointer was last on, so the next move over that same link shows its tip
    /// again.
    /// </summary>
    public void ResetHover() => current = null;

    /// <summary>
    /// Draws the mark under this text's links from its current layout.
    /// <para>
    /// Links whose id does not start with <c>~</c> are marked, and with <paramref name="sourceValues"/>
    /// also those starting with <c>~src:</c>. One strip is drawn per line a link crosses, not one under
    /// the link's whole box. Strips left over from an earlier layout are switched off.
    /// </para>
    /// </summary>
    public void Underline(bool sourceValues = false)
    {
      // Rebuilds textInfo from the current text and rect, so character positions are not stale.
      Text.ForceMeshUpdate();

      TMP_TextInfo info = Text.textInfo;

      // Strips used so far in this call; everything from this index on is switched off at the end.
      var reached = 0;

      for (int i = 0; i < info.linkCount; i++)
      {
        TMP_LinkInfo l = info.linkInfo[i];

        // Ids starting with "~" are skipped, except "~src:" ids when sourceValues is set. For
        // example, "fire" is always marked, "~x" never, and "~src:3" only with sourceValues.
        if (l.GetLinkID().StartsWith("~", System.StringComparison.Ordinal) &&
            !(sourceValues && l.GetLinkID().StartsWith("~src:", System.StringComparison.Ordinal)))
          continue;

        // Only "~src:" ids reach here with a "~" prefix, so that prefix marks a source value.
        bool src = l.GetLinkID().StartsWith("~src:", System.StringComparison.Ordinal);

        int from = l.linkTextfirstCharacterIndex;
        // Inclusive last index: a link starting at 10 with length 4 ends at 13. A zero length
        // gives to below from, so nothing is drawn.
        int to   = from + l.linkTextLength - 1;

        // A word that wraps is the same word, so it is underlined once per line rather than once
        // across the whole word's box, which would cover every line it sits on.
        for (int c = from; c <= to && c < info.characterCount; )
        {
          // The outer loop has no step of its own. The inner loop always consumes character c,
          // because c is on this line, so each pass moves forward.
          int line = info.characterInfo[c].lineNumber;

          // The bounds start inverted, so the first visible glyph sets both. y takes the baseline
          // of the last visible glyph on the line.
          float x0 = float.MaxValue, x1 = float.MinValue, y = 0f;

          // What the rule is wearing: the colour of the glyphs it sits under, preferring a glyph
          // that is not in the wiki's mark ink.
          Color ink = default;
          var   seen    = false;
          var   anyExot = false;

          while (c <= to && c < info.characterCount && info.characterInfo[c].lineNumber == line)
          {
            TMP_CharacterInfo ch = info.characterInfo[c];

            // Invisible characters such as spaces are skipped for both bounds and colour, so a
            // trailing space does not stretch the strip.
            if (ch.isVisible)
            {
              x0 = Mathf.Min(x0, ch.bottomLeft.x);
              x1 = Mathf.Max(x1, ch.bottomRight.x);
              y  = ch.baseLine - 2.5f;

              var exot = ch.color.Equals(Wiki.MarkInkColor);

              // The first visible glyph sets ink; a later glyph replaces it only while ink is
              // still in mark ink and the new glyph is not. Glyphs in mark, mark, white, then red
              // give white.
              if (!seen || (anyExot && !exot)) { ink = ch.color; seen = true; anyExot = exot; }
            }

            c++;
          }

          // A line piece with no visible glyph keeps x1 at MinValue, so no strip is used. c has
          // already advanced past it.
          if (x1 <= x0) continue;

          // Strips are taken in order, so the pool grows by at most one per new strip.
          RawImage pip = Line(reached++);

          // The strip may have been switched off by an earlier call that needed fewer.
          pip.gameObject.SetActive(true);

          RectTransform rt = pip.rectTransform;

          // Pivoted on the leading edge and centred just under the baseline, in the label's own
          // coordinates, anchored to the label's pivot.
          rt.anchorMin = rt.anchorMax = Text.rectTransform.pivot;

          rt.pivot          = new Vector2(0f, 0.5f);
          rt.anchoredPosition = new Vector2(x0, y);

          // A source value gets a thinner, fainter and more finely dotted rule than a term.
          rt.sizeDelta = new Vector2(x1 - x0, src ? 0.85f : 1.6f);

          // The texture repeats once per 6 units for a term: a 60-unit strip gets uv width 10, so
          // ten 3-on, 3-off periods. For a source value the period is 3.1 units, about 19.4
          // repeats.
          pip.uvRect = new Rect(0f, 0f, (x1 - x0) / (src ? 3.1f : 6f), 1f);
          
          // The glyph's own alpha is kept and scaled, so a faded word gets a faded rule.
          pip.color = new Color(ink.r, ink.g, ink.b, (src ? 0.52f : 0.85f) * ink.a);
        }
      }

      // Strips past this layout's count are hidden, not removed, so a later layout with more links
      // can reuse them.
      for (int i = reached; i < lines.Count; i++) lines[i].gameObject.SetActive(false);
    }

    /// <summary>
    /// The strip for index <paramref name="i"/>, pooled under the label and made only when the pool
    /// is too short.
    /// </summary>
    RawImage Line(int i)
    {
      // Grows the pool up to index i; with the consecutive indices Underline passes, at most one
      // strip is added per call.
      while (lines.Count <= i)
      {
        // Strips are children of the label, so they move and scale with it.
        RawImage pip = UiKit.Go("Underline", Text.transform).AddComponent<RawImage>();

        pip.texture      = Dots;
        pip.color        = new Color(0.85f, 0.72f, 0.42f, 0.85f);
        // Strips ignore raycasts, so they never take the pointer from the label's link lookup.
        pip.raycastTarget = false;

        lines.Add(pip);
      }

      return lines[i];
    }
  }

  /// <summary>
  /// Opens the hint card for one icon's key by pointing at it, the way a term link opens, and hides
  /// it on leaving.
  /// </summary>
  public class IconSense : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
  {
    /// <summary>The key of the card to show.</summary>
    public string Key;

    /// <summary>Shows the card while the pointer is here and hides it on leaving.</summary>
    public IWikiHost Host;

    /// <summary>Opens the card for <paramref name="key"/> on hover; a null key shows nothing.</summary>
    public static IconSense Attach(Graphic g, string key, IWikiHost host)
    {
      // Reusing an existing component lets a repeated Attach just rebind key and host.
      IconSense found = g.GetComponent<IconSense>();
      IconSense s     = found != null ? found : g.gameObject.AddComponent<IconSense>();

      s.Key = key; s.Host = host;

      // The graphic must take raycasts, or it gets no enter and exit events.
      g.raycastTarget = true;

      return s;
    }

    public void OnPointerEnter(PointerEventData e)
    {
      // The card opens at the point of entry and does not follow later moves.
      if (Host != null && Key != null) Host.ShowWikiTip(Key, e.position);
    }

    /// <summary>
    /// Hides on every exit, even when Key was null and nothing was shown.
    /// </summary>
    public void OnPointerExit(PointerEventData e) => Host?.HideWikiTip();
  }
}
