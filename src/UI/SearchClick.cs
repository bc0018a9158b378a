/*
 * Calls the assigned window's FocusSearch with true whenever this object receives a pointer click.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree.UI;

public class SearchClick : MonoBehaviour, IPointerClickHandler
{
    /// <summary>
    /// Must be set before any click, or OnPointerClick throws on null.
    /// </summary>
    public TreeWindow window;

    public void OnPointerClick(PointerEventData e)
    {
        window.FocusSearch(true);
    }
}
