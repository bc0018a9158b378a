using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree.Gear;

/// <summary>
/// Turns left-button horizontal drags and the scroll wheel into rotation amounts passed to Rotate.
/// A drag gives 0.5 per pixel, and each scroll step gives 60, negative when scrolling up.
/// </summary>
public sealed class PortraitDrag : MonoBehaviour, IDragHandler, IScrollHandler
{
    public Action<float> Rotate;

    public void OnDrag(PointerEventData e)
    {
        if (e.button == PointerEventData.InputButton.Left) Rotate?.Invoke(e.delta.x * 0.5f);
    }

    public void OnScroll(PointerEventData e)
    {
        Rotate?.Invoke(-e.scrollDelta.y * 60f);
    }
}
