/*
 * Every 0.2 seconds of unscaled time, the local player's Update postfix writes its own enemy curse
 * mask to its ZDO. It then walks every character, building a 16-bit curse mask and a peck count
 * for each. A Row component is added to a character only once it has something to show. Row.Show
 * rebuilds sigil and pip renderers under a separate anchor object when those values change, and
 * LateUpdate places that anchor over the head, facing the camera, every frame. Bit positions index
 * ids, which also names each sigil's sprite resource. Over a visible non-boss enemy health bar,
 * the anchor is lifted above the bar's topmost visible graphic.
 */
using System.Collections.Generic;
using HarmonyLib;
using PassiveTree.Gems;
using PassiveTree.Ravens;
using PassiveTree.UI;
using UnityEngine;

namespace PassiveTree;

/// <summary>Every curse up on a character, as a row of small sigils over its head, with a row of
/// pips for pending peck charges beneath. Enemy nameplates are cleared so the row sits above them.</summary>
internal static class CurseMarks
{
    // Order is the bit order, so a bit's sigil is its index.
    private static readonly string[] ids =
    {
        "curse-elements", "curse-poison", "curse-spirit", "curse-enfeeble", "curse-time", "curse-armour",
        "curse-stagger", "curse-break",
        "frailty", "feebleness", "mire", "weariness", "cinders", "rime", "thunder", "venom",
    };
    /// <summary>
    /// Unknown ids give 0, so OR-ing them into a mask adds nothing; "curse-time" sits at index 4
    /// and gives 16.
    /// </summary>
    internal static int Bit(string id)
    {
        int i = System.Array.IndexOf(ids, id);
        return i >= 0 ? 1 << i : 0;
    }
    /// <summary>
    /// Sprite cache, one slot per id, filled on first use.
    /// </summary>
    private static readonly Sprite[] art = new Sprite[ids.Length];

    // The ZDO key under which a player's own curse marks are shared, so others draw them over its head.
    private static readonly int enemyKey = StringExtensionMethods.GetStableHashCode("pt.curse.head.enemy");

    /// <summary>
    /// A failed load leaves the slot null, so it is tried again on the next call.
    /// </summary>
    private static Sprite Picture(int i)
    {
        if (art[i] == null) { art[i] = UiKit.LoadSprite("PassiveTree.cursemark." + ids[i] + ".png"); }
        return art[i];
    }

    /// <summary>
    /// Shared throttle for the scan below, in unscaled time.
    /// </summary>
    private static float nextScan;
    /// <summary>
    /// Draw distance in metres, compared squared.
    /// </summary>
    private const float Far = 40f;

    [HarmonyPatch(typeof(Player), "Update")]
    private static class Watch
    {
        private static void Postfix(Player __instance)
        {
            // Headless runs and off-schedule frames skip the whole scan.
            if (__instance != Player.m_localPlayer || Env.Headless || Time.unscaledTime < nextScan) { return; }
            // Unscaled time keeps the scan running when the game's time scale is changed.
            nextScan = Time.unscaledTime + 0.2f;

            // The local player's own marks go on its synced ZDO, so other clients can draw them.
            ZNetView view = __instance.m_nview;
            // Only the owner writes the ZDO; a dead player publishes 0, clearing its marks.
            if (view != null && view.IsValid() && view.IsOwner())
            {
                ZDO zdo = view.GetZDO();
                int now = __instance.IsDead() ? 0 : RarityMods3.EnemyCurseMarks(__instance);
                // Written only when the value changed.
                if (zdo.GetInt(enemyKey, 0) != now) { zdo.Set(enemyKey, now); }
            }

            Camera cam = Utils.GetMainCamera();
            foreach (Character c in Character.GetAllCharacters())
            {
                if (c == null) { continue; }
                // Off-stage characters keep 0 and 0, so an existing row hides.
                int mask = 0;
                int pecks = 0;
                // Dead, cloaked or distant characters show nothing.
                bool onStage = cam != null && c.isActiveAndEnabled && !c.IsDead() && !RarityMods3.Cloaked.Contains(c)
                    && (cam.transform.position - c.transform.position).sqrMagnitude < Far * Far;
                if (onStage)
                {
                    mask = Curses.HeadMarks(c);
                    // Marks any player shared through its ZDO are added, the local player's own
                    // included.
                    if (c is Player && c.m_nview != null && c.m_nview.IsValid())
                    {
                        mask |= c.m_nview.GetZDO().GetInt(enemyKey, 0);
                    }

                    // Pending peck charges on this character.
                    pecks = RavenPool.Peck.Charges(c);
                }

                // A row is added only where there is something to show.
                Row row = c.GetComponent<Row>();
                // Rows are created only for something to show; existing rows still receive zeros
                // so they hide.
                if (row == null) { if (mask != 0 || pecks != 0) { row = c.gameObject.AddComponent<Row>(); } }
                if (row != null) { row.Show(mask, pecks); }
            }
        }
    }

    /// <summary>The row of sigils above one character. It lives on them for as long as they stand.</summary>
    // Runs after other behaviours, so the row follows the character's final position each frame.
    [DefaultExecutionOrder(10000)]
    public sealed class Row : MonoBehaviour
    {
        /// <summary>
        /// Distances in anchor space, which is scaled by the distance-based size in Position.
        /// </summary>
        private const float Spacing = 1.12f;
        // Peck pips: one small icon per pending peck charge.
        private const float PipSpacing = 0.5f;
        private const float PipSize = 0.45f;
        private Character owner;
        private readonly List<SpriteRenderer> slots = new();
        private readonly List<SpriteRenderer> pips = new();
        /// <summary>
        /// Shared scratch buffers for the nameplate measurement; hudGraphics is cleared after each
        /// use.
        /// </summary>
        private static readonly List<UnityEngine.UI.Graphic> hudGraphics = new();
        private static readonly Vector3[] corners = new Vector3[4];
        private Transform anchor;
        private int shown;
        private int shownPecks;

        /// <summary>Pips currently shown.</summary>
        internal int PipCount
        {
            // Counts enabled pip renderers.
            get { int n = 0; foreach (SpriteRenderer r in pips) { if (r.enabled) { n++; } } return n; }
        }

        private static Sprite peckArt;

        // The same artwork as the peck node.
        private static Sprite PeckArt() =>
            peckArt != null ? peckArt : peckArt = IconRegistry.Maybe("v2:asc-node-ravens-shadow-critical-peck");

        /// <summary>Sigils currently shown; zero while the row is hidden.</summary>
        internal int VisibleCount
        {
            get
            {
                // A hidden anchor counts as zero whatever the renderers hold.
                if (anchor == null || !anchor.gameObject.activeInHierarchy) { return 0; }
                int n = 0;
                foreach (SpriteRenderer r in slots) { if (r.enabled && r.sprite != null) { n++; } }
                return n;
            }
        }

        /// <summary>
        /// The character this row belongs to; Position and AboveNameplate read it.
        /// </summary>
        private void Awake() => owner = GetComponent<Character>();

        public void Show(int mask, int pecks = 0)
        {
            // Repeated scans with the same values do nothing.
            if (mask == shown && pecks == shownPecks) { return; }
            shown = mask;
            shownPecks = pecks;
            // Disabling runs OnDisable, which hides the anchor and resets both stored values.
            if (mask == 0 && pecks == 0) { enabled = false; return; }
            // The anchor is a separate root object, not a child of the character, and OnDestroy
            // removes it.
            if (anchor == null) { anchor = new GameObject("PT_CurseMarks").transform; }

            enabled = true;
            // n ends as the number of sigils set; renderers are reused and only ever added.
            int n = 0;
            for (int i = 0; i < ids.Length; i++)
            {
                if ((mask & (1 << i)) == 0) { continue; }
                if (n == slots.Count)
                {
                    SpriteRenderer mark = new GameObject("Curse").AddComponent<SpriteRenderer>();
                    mark.transform.SetParent(anchor, false);
                    slots.Add(mark);
                }
                SpriteRenderer r = slots[n++];
                r.sprite = Picture(i);
                r.enabled = true;
            }

            // Peck pips in their own row under the sigils; without the icon none are shown.
            Sprite peckPic = pecks > 0 ? PeckArt() : null;
            int peckSlots = peckPic != null ? pecks : 0;
            // Runs to the larger count so pips left from an earlier, larger count are disabled.
            for (int i = 0; i < Mathf.Max(peckSlots, pips.Count); i++)
            {
                if (i >= peckSlots) { pips[i].enabled = false; continue; }
                if (i == pips.Count)
                {
                    SpriteRenderer pip = new GameObject("Pecked").AddComponent<SpriteRenderer>();
                    pip.transform.SetParent(anchor, false);
                    pips.Add(pip);
                }
                SpriteRenderer r = pips[i];
                r.sprite = peckPic;
                r.enabled = true;
                // Scales each pip to PipSize wide whatever the sprite's size: a sprite 1.5 wide
                // gets scale 0.3. The 0.01 floor avoids dividing by zero.
                float ppw = Mathf.Max(0.01f, peckPic.bounds.size.x);
                r.transform.localScale = Vector3.one * (PipSize / ppw);
                // Centred on zero: three pips sit at -0.5, 0 and 0.5.
                r.transform.localPosition = new Vector3((i - (peckSlots - 1) * 0.5f) * PipSpacing, 0f, 0f);
            }

            // Sigils sit four to a line, raised above the pip row when there is one.
            float rise = peckSlots > 0 ? 0.81f : 0f;
            for (int slot = 0; slot < slots.Count; slot++)
            {
                if (slot >= n) { slots[slot].enabled = false; continue; }
                // Sigils on this line: with six set, the first line holds 4 and the second 2, so
                // slot 5 sits at x 0.56, one Spacing higher.
                int total = Mathf.Min(4, n - (slot / 4) * 4);
                slots[slot].transform.localPosition = new Vector3(
                    ((slot % 4) - (total - 1) * 0.5f) * Spacing,
                    rise + (slot / 4) * Spacing,
                    0f);
            }
            Position();
        }

        private void Position()
        {
            Camera cam = Utils.GetMainCamera();
            if (anchor == null) { return; }
            // No camera, a dead owner or a cloaked owner hides the row.
            if (cam != null && owner != null && !owner.IsDead() && !RarityMods3.Cloaked.Contains(owner))
            {
                // The row grows with distance, within limits, so it stays legible from afar.
                float dist = Vector3.Distance(cam.transform.position, owner.transform.position);
                // At 10 m the size is 0.46; at 2 m it clamps to 0.32; at 40 m it clamps to 0.88.
                float size = Mathf.Clamp(0.26f + dist * 0.02f, 0.32f, 0.88f);
                Vector3 sc = owner.m_head != null ? owner.GetHeadPoint() : owner.GetTopPoint();
                // Never below the character's top point, even when the head point sits lower.
                sc.y = Mathf.Max(sc.y, owner.GetTopPoint().y);
                Vector3 head = sc + Vector3.up * (0.24f + size * 0.5f);
                // Lifted above the enemy's nameplate where one is shown.
                anchor.SetPositionAndRotation(AboveNameplate(cam, head, size), cam.transform.rotation);
                anchor.localScale = Vector3.one * size;
                if (!anchor.gameObject.activeSelf) { anchor.gameObject.SetActive(true); }
            }
            else { anchor.gameObject.SetActive(false); }
        }

        // Moves the row above a non-boss enemy's nameplate, measured from the bar's visible graphics.
        private UnityEngine.Vector3 AboveNameplate(UnityEngine.Camera cam, UnityEngine.Vector3 center, float size)
        {
            EnemyHud hud = EnemyHud.instance;
            EnemyHud.HudData hd;
            if (owner.IsBoss() || hud == null || !hud.m_huds.TryGetValue(owner, out hd)
                || hd.m_gui == null || !hd.m_gui.activeInHierarchy) { return center; }

            UnityEngine.Canvas canvas = hd.m_name != null ? hd.m_name.canvas : null;
            if (canvas == null) { return center; }
            // Screen-space overlay canvases convert with a null camera in RectTransformUtility.
            UnityEngine.Camera rayCam = canvas.renderMode == UnityEngine.RenderMode.ScreenSpaceOverlay
                ? null : canvas.worldCamera;

            // Topmost screen pixel of the bar's visible graphics.
            float topY = float.NegativeInfinity;
            // Only active graphics are gathered.
            hd.m_gui.GetComponentsInChildren(false, hudGraphics);
            foreach (UnityEngine.UI.Graphic g in hudGraphics)
            {
                // Disabled, fully transparent and empty-text graphics do not count toward the
                // bar's top.
                if (!g.enabled || g.color.a <= 0f) { continue; }
                if (g is TMPro.TMP_Text t && string.IsNullOrEmpty(t.text)) { continue; }
                g.rectTransform.GetWorldCorners(corners);
                foreach (UnityEngine.Vector3 w in corners) { topY = UnityEngine.Mathf.Max(topY, UnityEngine.RectTransformUtility.WorldToScreenPoint(rayCam, w).y); }
            }
            hudGraphics.Clear();

            // Screen point of the row's bottom edge, half a size below its centre along camera up.
            UnityEngine.Vector3 sp = Utils.WorldToScreenPointScaled(cam, center - cam.transform.up * (size * 0.5f));
            // Behind the camera or with no visible graphics, the row stays where it was.
            if (sp.z <= 0f || float.IsNegativeInfinity(topY)) { return center; }
            float barX = UnityEngine.RectTransformUtility.WorldToScreenPoint(rayCam, hd.m_gui.transform.position).x;
            // Centred on the bar, converted from screen pixels to the camera's pixels.
            sp.x = barX * cam.pixelWidth / UnityEngine.Screen.width;
            // Bottom edge at least six canvas-scaled pixels above the bar: with scale factor 1.5,
            // that is 9 pixels.
            sp.y = UnityEngine.Mathf.Max(sp.y, topY + 6f * canvas.scaleFactor) * cam.pixelHeight / UnityEngine.Screen.height;
            // Half a size is added back so the returned point is the row's centre.
            return cam.ScreenToWorldPoint(sp) + cam.transform.up * (size * 0.5f);
        }

        private void LateUpdate()
        {
            // Runs after other behaviours, following the character while anything is shown.
            if (shown != 0 || shownPecks != 0) { Position(); }
        }

        private void OnDisable()
        {
            shown = 0;
            shownPecks = 0;
            if (anchor != null) { anchor.gameObject.SetActive(false); }
        }

        /// <summary>
        /// The anchor is not a child of the character, so it is destroyed here.
        /// </summary>
        private void OnDestroy() { if (anchor != null) { UnityEngine.Object.Destroy(anchor.gameObject); } }
    }
}
