// Stand-in for Unity's UI ScrollRect (UnityEngine.UI.ScrollRect).
using System;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Moves its content inside the viewport on drag and scroll. Clamped (and, once a drag ends, Elastic)
    /// content is kept covering the viewport; a content smaller than the viewport sits at its pivot side.</summary>
    public class ScrollRect : UIBehaviour, IInitializePotentialDragHandler, IBeginDragHandler, IDragHandler, IEndDragHandler, IScrollHandler
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        [Serializable] public class ScrollRectEvent : UnityEvent<Vector2> { }

        [SerializeField] RectTransform m_Content, m_Viewport;
        [SerializeField] bool m_Horizontal = true, m_Vertical = true;
        [SerializeField] MovementType m_MovementType = MovementType.Elastic;
        [SerializeField] float m_ScrollSensitivity = 1;
        [SerializeField] ScrollRectEvent m_OnValueChanged = new ScrollRectEvent();
        bool dragging;
        Vector2 cursor, lastReported = new Vector2(float.NaN, float.NaN);

        public RectTransform content { get => m_Content; set => m_Content = value; }
        public RectTransform viewport { get => m_Viewport; set => m_Viewport = value; }
        public bool horizontal { get => m_Horizontal; set => m_Horizontal = value; }
        public bool vertical { get => m_Vertical; set => m_Vertical = value; }
        public MovementType movementType { get => m_MovementType; set => m_MovementType = value; }
        public float scrollSensitivity { get => m_ScrollSensitivity; set => m_ScrollSensitivity = value; }
        public ScrollRectEvent onValueChanged { get => m_OnValueChanged; set => m_OnValueChanged = value; }

        RectTransform View => m_Viewport != null ? m_Viewport : transform as RectTransform;

        public float verticalNormalizedPosition
        {
            get => Bounds(out var view, out var c) ? Normalized(view, c, 1) : 0;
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

        static float Normalized(Rect view, Rect c, int axis)
        {
            float hidden = axis == 0 ? c.width - view.width : c.height - view.height;
            float vMin = axis == 0 ? view.xMin : view.yMin, cMin = axis == 0 ? c.xMin : c.yMin;
            if (hidden <= 0.001f) return vMin > cMin + 0.001f ? 1 : 0;
            return (vMin - cMin) / hidden;
        }

        /// <summary>Viewport rect and content bounds in viewport space; content smaller than the viewport is
        /// widened to the viewport's size around its pivot.</summary>
        bool Bounds(out Rect view, out Rect c)
        {
            view = c = default;
            var v = View;
            if (m_Content == null || v == null) return false;
            view = v.rect;
            var corners = new Vector3[4];
            m_Content.GetWorldCorners(corners);
            var min = new Vector2(float.MaxValue, float.MaxValue); var max = new Vector2(float.MinValue, float.MinValue);
            foreach (var w in corners) { var p = (Vector2)v.InverseTransformPoint(w); min = Vector2.Min(min, p); max = Vector2.Max(max, p); }
            c = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
            var pivot = m_Content.pivot;
            if (c.width < view.width) { float e = view.width - c.width; c = Rect.MinMaxRect(c.xMin - e * pivot.x, c.yMin, c.xMax + e * (1 - pivot.x), c.yMax); }
            if (c.height < view.height) { float e = view.height - c.height; c = Rect.MinMaxRect(c.xMin, c.yMin - e * pivot.y, c.xMax, c.yMax + e * (1 - pivot.y)); }
            return true;
        }

        /// <summary>Moves the content by a delta given in viewport space.</summary>
        void Move(Vector2 delta)
        {
            if (delta == Vector2.zero || m_Content == null) return;
            var v = View;
            var space = m_Content.parent;
            Vector2 d = delta;
            if (space != null && space != v)
                d = space.InverseTransformPoint(v.TransformPoint(delta)) - space.InverseTransformPoint(v.TransformPoint(Vector3.zero));
            m_Content.anchoredPosition += d;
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
            if (m_MovementType == MovementType.Clamped || (m_MovementType == MovementType.Elastic && !dragging))
            {
                var o = Offset();
                if (o.sqrMagnitude > 1e-6f) Move(o);
            }
            Report();
        }

        void Report()
        {
            if (!Bounds(out var view, out var c)) return;
            var n = new Vector2(Normalized(view, c, 0), Normalized(view, c, 1));
            if (n == lastReported) return;
            bool first = float.IsNaN(lastReported.x);
            lastReported = n;
            if (!first) m_OnValueChanged.Invoke(n);
        }

        bool Cursor(PointerEventData e, out Vector2 local) => RectTransformUtility.ScreenPointToLocalPointInRectangle(View, e.position, null, out local);

        public virtual void OnInitializePotentialDrag(PointerEventData eventData) { }

        public virtual void OnBeginDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left || !IsActive() || View == null) return;
            dragging = Cursor(eventData, out cursor);
        }

        public virtual void OnDrag(PointerEventData eventData)
        {
            if (!dragging || eventData.button != PointerEventData.InputButton.Left || !IsActive()) return;
            Cursor(eventData, out var now);
            var d = now - cursor;
            cursor = now;
            if (!m_Horizontal) d.x = 0;
            if (!m_Vertical) d.y = 0;
            Move(d);
            KeepInBounds();
        }

        public virtual void OnEndDrag(PointerEventData eventData)
        {
            if (eventData.button != PointerEventData.InputButton.Left) return;
            dragging = false;
            KeepInBounds();
        }

        public virtual void OnScroll(PointerEventData data)
        {
            if (!IsActive() || m_Content == null) return;
            // Wheel up (positive y) brings the top of the content into view.
            var delta = new Vector2(data.scrollDelta.x, -data.scrollDelta.y);
            if (m_Vertical && !m_Horizontal) { if (Mathf.Abs(delta.x) > Mathf.Abs(delta.y)) delta.y = delta.x; delta.x = 0; }
            if (m_Horizontal && !m_Vertical) { if (Mathf.Abs(delta.y) > Mathf.Abs(delta.x)) delta.x = delta.y; delta.y = 0; }
            m_Content.anchoredPosition += delta * m_ScrollSensitivity;
            KeepInBounds();
        }

        protected override void OnEnable() { base.OnEnable(); if (!CanvasUpdate.scrolls.Contains(this)) CanvasUpdate.scrolls.Add(this); }
        protected override void OnDisable() { CanvasUpdate.scrolls.Remove(this); dragging = false; base.OnDisable(); }
    }
}
