/*
 * Forwards Unity pointer enter, exit, click and drop events on a UI element to assignable
 * delegates; unassigned ones are ignored.
 */
using System;
using UnityEngine;
using UnityEngine.EventSystems;

namespace PassiveTree.Gear
{
    public sealed class SlotEvents : MonoBehaviour, IPointerClickHandler, IDropHandler, IPointerEnterHandler, IPointerExitHandler
    {
        public Action<PointerEventData> Click;
        public Action Enter, Exit;

        public void OnPointerEnter(PointerEventData e) => Enter?.Invoke();
        public void OnPointerExit(PointerEventData e) => Exit?.Invoke();
        public void OnPointerClick(PointerEventData e) => Click?.Invoke(e);
        /// <summary>
        /// A drop goes through Click, so one handler serves both clicking and dropping.
        /// </summary>
        public void OnDrop(PointerEventData e) => Click?.Invoke(e);
    }
}
