// Stand-in for Unity's UI ScrollRect (UnityEngine.UI.ScrollRect).
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Moves its content inside the viewport on drag and scroll. The content is kept covering the
    /// viewport; a content smaller than the viewport sits at its pivot side.</summary>
    public class ScrollRect : UIBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        /// <summary>
        /// Only Clamped exists in this stub, and content is kept in bounds whatever this property
        /// holds. Unity's ScrollRect also has Unrestricted and Elastic.
        /// </summary>
        public enum MovementType { Clamped }

        /// <summary>
        /// No velocity is kept, so the content stops as soon as a drag ends. Unity's ScrollRect,
        /// with inertia on by default, keeps it moving and slows it down.
        /// </summary>
        bool dragging;
        Vector2 cursor;

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; }
        public float scrollSensitivity { get; set; } = 1;

        RectTransform View => viewport != null ? viewport : transform as RectTransform;

        public float verticalNormalizedPosition
        {
            get => Bounds(out var view, out var c) ? Normalized(view, c) : 0;
            set
            {
                if (!Bounds(out var view, out var c)) return;
                float hidden = c.height - view.height;
                if (hidden > 0)
                {
                    float wantedMin = view.yMin - Mathf.Clamp01(value) * hidden;
                    Move(new Vector2(0, wantedMin - c.yMin));
                }
                KeepInBounds();
            }
        }

        static float Normalized(Rect view, Rect c)
        {
            float hidden = c.height - view.height;
            if (hidden <= 0.001f) return view.yMin > c.yMin + 0.001f ? 1 : 0;
            return (view.yMin - c.yMin) / hidden;
        }

        /// <summary>Viewport rect and content bounds in viewport space; content smaller than the viewport is
        /// widened to the viewport's size around its pivot.</summary>
        bool Bounds(out Rect view, out Rect c)
        {
            view = c = default;
            var v = View;
            if (content == null || v == null) return false;
            view = v.rect;
            var corners = new Vector3[4];
            content.GetWorldCorners(corners);
            var min = new Vector2(float.MaxValue, float.MaxValue); var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var w in corners) { var p = (Vector2)v.InverseTransformPoint(w); min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            c = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            var pivot = content.pivot;
            if (c.width < view.width) { float e = view.width - c.width; c = Rect.MinMaxRect(c.xMin - e * pivot.x, c.yMin, c.xMax + e * (1 - pivot.x), c.yMax); }
            if (c.height < view.height) { float e = view.height - c.height; c = Rect.MinMaxRect(c.xMin, c.yMin - e * pivot.y, c.xMax, c.yMax + e * (1 - pivot.y)); }
            return true;
        }

        /// <summary>Moves the content by a delta given in viewport space.</summary>
        void Move(Vector2 delta)
        {
            if (delta == Vector2.zero || content == null) return;
            var v = View;
            var space = content.parent;
            Vector2 d = delta;
            if (space != null && space != v)
                d = space.InverseTransformPoint(v.TransformPoint(delta)) - space.InverseTransformPoint(v.TransformPoint(Vector3.zero));
            content.anchoredPosition += d;
        }

        Vector2 Offset()
        {
            if (!Bounds(out var view, out var c)) return Vector2.zero;
            var o = Vector2.zero;
            if (c.xMin > view.xMin) o.x = view.xMin - c.xMin; else if (c.xMax < view.xMax) o.x = view.xMax - c.xMax;
            if (c.yMin > view.yMin) o.y = view.yMin - c.yMin; else if (c.yMax < view.yMax) o.y = view.yMax - c.yMax;
            return o;
        }

        /// <summary>Run by the canvas update after layout, and after every move.</summary>
        internal void KeepInBounds()
        {
            var o = Offset();
            if (o.sqrMagnitude > 1e-6f) Move(o);
        }

        bool Cursor(PointerEventData e, out Vector2 local) => RectTransformUtility.ScreenPointToLocalPointInRectangle(View, e.position, null, out local);

        /// <summary>
        /// Any pointer button starts a drag in this stub. Unity's ScrollRect drags only with the
        /// left button.
        /// </summary>
        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (!IsActive() || View == null) return;
            dragging = Cursor(eventData, out cursor);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || !IsActive()) return;
            Cursor(eventData, out var now);
            var d = now - cursor;
            cursor = now;
            if (!horizontal) d.x = 0;
            if (!vertical) d.y = 0;
            Move(d);
            KeepInBounds();
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            dragging = false;
            KeepInBounds();
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || content == null) return;
            // Wheel up (positive y) brings the top of the content into view.
            var delta = new Vector2(data.scrollDelta.x, -data.scrollDelta.y);
            if (vertical && !horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            if (horizontal && !vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
            content.anchoredPosition += delta * scrollSensitivity;
            KeepInBounds();
        }

        protected override void OnEnable() { base.OnEnable(); if (!CanvasUpdate.scrolls.Contains(this)) CanvasUpdate.scrolls.Add(this); }
        protected override void OnDisable() { CanvasUpdate.scrolls.Remove(this); dragging = false; base.OnDisable(); }
    }
}
