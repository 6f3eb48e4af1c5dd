// Stand-in for Unity's UI layout and canvas helpers (UnityEngine.UI): LayoutElement, VerticalLayoutGroup, ContentSizeFitter, AspectRatioFitter, CanvasScaler, GraphicRaycaster and the per-frame canvas update.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Something the layout pass sizes or positions; fitters (order 0) run before groups (order 1) on the same object.</summary>
    internal interface ILayoutPass
    {
        int Order { get; }
        void Apply();
    }

    /// <summary>The once-a-frame canvas update (Unity's CanvasUpdateRegistry): canvases fitted to the screen,
    /// layout top-down, scroll views kept in bounds, then dirty graphics rebuilt.</summary>
    internal static class CanvasUpdate
    {
        internal static readonly List<Behaviour> layouts = new List<Behaviour>();
        internal static readonly List<ScrollRect> scrolls = new List<ScrollRect>();
        static readonly HashSet<Graphic> dirty = new HashSet<Graphic>();
        static readonly VertexHelper helper = new VertexHelper();
        static int lastFrame = -1;
        static bool running;

        internal static void MarkDirty(Graphic g) => dirty.Add(g);
        internal static void Track(List<Behaviour> list, Behaviour b, bool on) { if (on) { if (!list.Contains(b)) list.Add(b); } else list.Remove(b); }

        internal static void PerFrame()
        {
            if (Time.frameCount == lastFrame) return;
            lastFrame = Time.frameCount;
            Run();
        }

        internal static void Run()
        {
            if (running) return;
            running = true;
            try
            {
                foreach (var c in Canvas.all.ToList()) if (c != null && c.isActiveAndEnabled) c.Fit();
                layouts.RemoveAll(b => b == null);
                var pass = layouts.Where(b => b.isActiveAndEnabled).Select(b => (b, depth: Depth(b.transform)))
                                  .OrderBy(x => x.depth).ThenBy(x => ((ILayoutPass)x.b).Order).Select(x => x.b).ToList();
                foreach (var b in pass)
                {
                    try { ((ILayoutPass)b).Apply(); } catch (Exception e) { Debug.LogException(e); }
                }
                scrolls.RemoveAll(s => s == null);
                foreach (var s in scrolls.ToList()) if (s.isActiveAndEnabled) s.KeepInBounds();
                var rebuild = dirty.ToList();
                dirty.Clear();
                foreach (var g in rebuild)
                {
                    if (g == null || !g.isActiveAndEnabled) continue;
                    try { g.Rebuild(helper); } catch (Exception e) { Debug.LogException(e); }
                }
            }
            finally { running = false; }
        }

        static int Depth(Transform t) { int d = 0; for (; t != null; t = t.parent) d++; return d; }
    }

    /// <summary>Preferred sizes as Unity's LayoutUtility reports them, from LayoutElement, layout groups and Text.</summary>
    internal static class LayoutSizes
    {
        internal static float Preferred(RectTransform rt, int axis)
        {
            var element = rt.GetComponent<LayoutElement>();
            if (axis == 1 && element != null && element.enabled && element.preferredHeight >= 0) return element.preferredHeight;
            float size = 0;
            foreach (var g in rt.GetComponents<VerticalLayoutGroup>()) if (g.enabled) size = Mathf.Max(size, g.PreferredSize(axis));
            foreach (var t in rt.GetComponents<Text>()) if (t.enabled) size = Mathf.Max(size, axis == 0 ? t.preferredWidth : t.preferredHeight);
            return size;
        }

        internal static List<RectTransform> Children(Transform t)
        {
            var list = new List<RectTransform>();
            foreach (Transform c in t) if (c is RectTransform r && c.gameObject.activeSelf) list.Add(r);
            return list;
        }
    }

    public class LayoutElement : UIBehaviour
    {
        [SerializeField] float m_PreferredHeight = -1;
        public virtual float preferredHeight { get => m_PreferredHeight; set => m_PreferredHeight = value; }
    }

    /// <summary>Stacks the active children top to bottom inside the padding.</summary>
    public class VerticalLayoutGroup : UIBehaviour, ILayoutPass
    {
        [SerializeField] RectOffset m_Padding = new RectOffset();
        [SerializeField] float m_Spacing;
        [SerializeField] TextAnchor m_ChildAlignment = TextAnchor.UpperLeft;
        [SerializeField] bool m_ChildControlWidth = true, m_ChildControlHeight = true, m_ChildForceExpandWidth = true, m_ChildForceExpandHeight = true;

        public RectOffset padding { get => m_Padding; set => m_Padding = value ?? new RectOffset(); }
        public float spacing { get => m_Spacing; set => m_Spacing = value; }
        public TextAnchor childAlignment { get => m_ChildAlignment; set => m_ChildAlignment = value; }
        public bool childControlWidth { get => m_ChildControlWidth; set => m_ChildControlWidth = value; }
        public bool childControlHeight { get => m_ChildControlHeight; set => m_ChildControlHeight = value; }
        public bool childForceExpandWidth { get => m_ChildForceExpandWidth; set => m_ChildForceExpandWidth = value; }

        int ILayoutPass.Order => 1;
        protected override void OnEnable() { base.OnEnable(); CanvasUpdate.Track(CanvasUpdate.layouts, this, true); }
        protected override void OnDisable() { CanvasUpdate.Track(CanvasUpdate.layouts, this, false); base.OnDisable(); }

        float ChildHeight(RectTransform c) => m_ChildControlHeight ? LayoutSizes.Preferred(c, 1) : c.rect.height;
        float ChildWidth(RectTransform c) => m_ChildControlWidth ? LayoutSizes.Preferred(c, 0) : c.rect.width;

        internal float PreferredSize(int axis)
        {
            var children = LayoutSizes.Children(transform);
            if (axis == 0) return m_Padding.horizontal + (children.Count == 0 ? 0 : children.Max(ChildWidth));
            return m_Padding.vertical + children.Sum(ChildHeight) + m_Spacing * Mathf.Max(0, children.Count - 1);
        }

        void ILayoutPass.Apply()
        {
            var rt = transform as RectTransform;
            if (rt == null) return;
            var r = rt.rect;
            var children = LayoutSizes.Children(transform);
            if (children.Count == 0) return;
            float innerWidth = r.width - m_Padding.horizontal;
            var heights = children.Select(ChildHeight).ToList();
            float used = m_Padding.vertical + heights.Sum() + m_Spacing * (children.Count - 1);
            float spare = r.height - used, extra = 0, start = 0;
            int column = (int)m_ChildAlignment % 3, row = (int)m_ChildAlignment / 3;
            if (spare > 0 && m_ChildForceExpandHeight) extra = spare / children.Count;
            else if (spare > 0) start = spare * row / 2f;
            float y = m_Padding.top + start;
            for (int i = 0; i < children.Count; i++)
            {
                var c = children[i];
                float h = heights[i], slot = h + extra;
                if (m_ChildControlHeight) h = slot;
                float w = m_ChildControlWidth ? (m_ChildForceExpandWidth ? innerWidth : Mathf.Min(innerWidth, LayoutSizes.Preferred(c, 0))) : c.rect.width;
                float x = m_Padding.left + (innerWidth - w) * column / 2f;
                float top = y + (slot - h) * row / 2f;
                var corner = new Vector2(0, 1);
                if (c.anchorMin != corner) c.anchorMin = corner;
                if (c.anchorMax != corner) c.anchorMax = corner;
                var size = new Vector2(m_ChildControlWidth ? w : c.sizeDelta.x, m_ChildControlHeight ? h : c.sizeDelta.y);
                if (c.sizeDelta != size) c.sizeDelta = size;
                var p = new Vector2(x + w * c.pivot.x, -(top + h * (1 - c.pivot.y)));
                if (c.anchoredPosition != p) c.anchoredPosition = p;
                y += slot + m_Spacing;
            }
        }
    }

    /// <summary>Sizes its own RectTransform to the preferred (or minimum) size of its content.</summary>
    public class ContentSizeFitter : UIBehaviour, ILayoutPass
    {
        public enum FitMode { Unconstrained, MinSize, PreferredSize }
        [SerializeField] FitMode m_HorizontalFit, m_VerticalFit;
        public FitMode verticalFit { get => m_VerticalFit; set => m_VerticalFit = value; }

        int ILayoutPass.Order => 0;
        protected override void OnEnable() { base.OnEnable(); CanvasUpdate.Track(CanvasUpdate.layouts, this, true); }
        protected override void OnDisable() { CanvasUpdate.Track(CanvasUpdate.layouts, this, false); base.OnDisable(); }

        void ILayoutPass.Apply()
        {
            var rt = transform as RectTransform;
            if (rt == null) return;
            Fit(rt, m_HorizontalFit, 0);
            Fit(rt, m_VerticalFit, 1);
        }

        static void Fit(RectTransform rt, FitMode mode, int axis)
        {
            if (mode == FitMode.Unconstrained) return;
            float size = mode == FitMode.PreferredSize ? LayoutSizes.Preferred(rt, axis) : MinSize(rt, axis);
            float now = axis == 0 ? rt.rect.width : rt.rect.height;
            if (Mathf.Abs(now - size) > 0.001f) rt.SetSizeWithCurrentAnchors((RectTransform.Axis)axis, size);
        }

        static float MinSize(RectTransform rt, int axis)
        {
            var g = rt.GetComponent<VerticalLayoutGroup>();
            if (g == null || !g.enabled) return 0;
            return axis == 0 ? g.padding.horizontal : g.padding.vertical + g.spacing * Mathf.Max(0, LayoutSizes.Children(rt).Count - 1);
        }
    }

    /// <summary>Keeps its RectTransform at the given width/height ratio.</summary>
    public class AspectRatioFitter : UIBehaviour, ILayoutPass
    {
        public enum AspectMode { None, WidthControlsHeight, HeightControlsWidth, FitInParent, EnvelopeParent }
        [SerializeField] AspectMode m_AspectMode;
        [SerializeField] float m_AspectRatio = 1;
        public AspectMode aspectMode { get => m_AspectMode; set => m_AspectMode = value; }
        public float aspectRatio { get => m_AspectRatio; set => m_AspectRatio = Mathf.Max(0.001f, value); }

        int ILayoutPass.Order => 0;
        protected override void OnEnable() { base.OnEnable(); CanvasUpdate.Track(CanvasUpdate.layouts, this, true); }
        protected override void OnDisable() { CanvasUpdate.Track(CanvasUpdate.layouts, this, false); base.OnDisable(); }

        void ILayoutPass.Apply()
        {
            var rt = transform as RectTransform;
            if (rt == null) return;
            var r = rt.rect;
            switch (m_AspectMode)
            {
                case AspectMode.WidthControlsHeight:
                    if (Mathf.Abs(r.height - r.width / m_AspectRatio) > 0.001f) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Vertical, r.width / m_AspectRatio);
                    break;
                case AspectMode.HeightControlsWidth:
                    if (Mathf.Abs(r.width - r.height * m_AspectRatio) > 0.001f) rt.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, r.height * m_AspectRatio);
                    break;
                case AspectMode.FitInParent:
                case AspectMode.EnvelopeParent:
                    if (!(rt.parent is RectTransform parent)) break;
                    var p = parent.rect.size;
                    bool wider = p.y > 0 && p.x / p.y > m_AspectRatio;
                    bool byHeight = m_AspectMode == AspectMode.FitInParent ? wider : !wider;
                    var size = byHeight ? new Vector2(p.y * m_AspectRatio, p.y) : new Vector2(p.x, p.x / m_AspectRatio);
                    if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
                    if (rt.anchorMax != Vector2.one) rt.anchorMax = Vector2.one;
                    if (rt.anchoredPosition != Vector2.zero) rt.anchoredPosition = Vector2.zero;
                    if (rt.sizeDelta != size - p) rt.sizeDelta = size - p;
                    break;
            }
        }
    }

    /// <summary>Sets the canvas scale factor from the screen size.</summary>
    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }
        [SerializeField] ScaleMode m_UiScaleMode;
        [SerializeField] Vector2 m_ReferenceResolution = new Vector2(800, 600);
        [SerializeField] ScreenMatchMode m_ScreenMatchMode;
        [SerializeField] float m_MatchWidthOrHeight;

        public ScaleMode uiScaleMode { get => m_UiScaleMode; set { m_UiScaleMode = value; Apply(); } }
        public Vector2 referenceResolution { get => m_ReferenceResolution; set { m_ReferenceResolution = value; Apply(); } }
        public ScreenMatchMode screenMatchMode { get => m_ScreenMatchMode; set { m_ScreenMatchMode = value; Apply(); } }
        public float matchWidthOrHeight { get => m_MatchWidthOrHeight; set { m_MatchWidthOrHeight = Mathf.Clamp01(value); Apply(); } }

        protected override void OnEnable() { base.OnEnable(); Apply(); }
        void Update() => Apply();

        float Factor()
        {
            if (m_UiScaleMode != ScaleMode.ScaleWithScreenSize) return 1;
            var screen = new Vector2(Screen.width, Screen.height);
            var reference = new Vector2(Mathf.Max(1, m_ReferenceResolution.x), Mathf.Max(1, m_ReferenceResolution.y));
            float wx = screen.x / reference.x, wy = screen.y / reference.y;
            switch (m_ScreenMatchMode)
            {
                case ScreenMatchMode.Expand: return Mathf.Min(wx, wy);
                case ScreenMatchMode.Shrink: return Mathf.Max(wx, wy);
                default:
                    // Matching is done on a log scale so width and height count equally.
                    float lw = Mathf.Log(Mathf.Max(wx, 1e-6f), 2), lh = Mathf.Log(Mathf.Max(wy, 1e-6f), 2);
                    return Mathf.Pow(2, Mathf.Lerp(lw, lh, m_MatchWidthOrHeight));
            }
        }

        void Apply()
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.IsRoot) return;
            float f = Factor();
            if (Mathf.Abs(canvas.scaleFactor - f) > 1e-6f) canvas.scaleFactor = f;
        }
    }

    /// <summary>Marks a canvas as taking pointer input; PlayerInput does the raycast.</summary>
    public class GraphicRaycaster : UIBehaviour { }
}
