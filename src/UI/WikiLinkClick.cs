using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree.UI
{
    /// <summary>
    /// On the wiki body: a click on a term link opens that term in the wiki window, plainly, with
    /// no search marks (WikiWindow.Open selects it).
    /// </summary>
    public sealed class WikiLinkClick : MonoBehaviour, IPointerClickHandler
    {
        public TextMeshProUGUI Body;

        public void OnPointerClick(PointerEventData e)
        {
            if (Body == null) return;
            // An overlay canvas takes no camera, as TMP expects.
            Camera cam = Body.canvas == null || Body.canvas.renderMode == RenderMode.ScreenSpaceOverlay ? null : Body.canvas.worldCamera;
            int i = TMP_TextUtilities.FindIntersectingLink(Body, e.position, cam);
            if (i < 0) return;
            WikiWindow.Open(WikiWindow.Instance != null ? WikiWindow.Instance.transform.parent : null, Body.textInfo.linkInfo[i].GetLinkID());
        }
    }
}
