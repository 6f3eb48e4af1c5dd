using UnityEngine;
using UnityEngine.EventSystems;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Dragging the handle moves target with the pointer. Drag deltas are screen pixels, so they
    /// are divided by the canvas scale, as the map explorer does.
    /// </summary>
    public sealed class HubMapNoteDrag : MonoBehaviour, IBeginDragHandler, IDragHandler
    {
        public RectTransform target;

        // Taking the begin-drag here keeps the drag on the handle rather than the map beneath.
        public void OnBeginDrag(PointerEventData e) {}

        public void OnDrag(PointerEventData e)
        {
            if (target == null) return;
            var canvas = GetComponentInParent<Canvas>();
            target.anchoredPosition += e.delta / (canvas != null ? canvas.scaleFactor : 1);
        }
    }
}
