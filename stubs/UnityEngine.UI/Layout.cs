// Stand-in for Unity's UI layout and canvas helpers (UnityEngine.UI): AspectRatioFitter, CanvasScaler, GraphicRaycaster and the per-frame canvas update.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Something the layout pass sizes or positions.</summary>
    internal interface ILayoutPass
    {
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
                                  .OrderBy(x => x.depth).Select(x => x.b).ToList();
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

    /// <summary>Keeps its RectTransform at the given width/height ratio.</summary>
    public class AspectRatioFitter : UIBehaviour, ILayoutPass
    {
        /// <summary>
        /// Unity's AspectMode also has None, WidthControlsHeight, HeightControlsWidth and
        /// EnvelopeParent; Apply here always fits inside the parent, whatever the mode.
        /// </summary>
        public enum AspectMode { FitInParent }
        float ratio = 1;
        public AspectMode aspectMode { get; set; }
        public float aspectRatio { get => ratio; set => ratio = Mathf.Max(0.001f, value); }

        protected override void OnEnable() { base.OnEnable(); CanvasUpdate.Track(CanvasUpdate.layouts, this, true); }
        protected override void OnDisable() { CanvasUpdate.Track(CanvasUpdate.layouts, this, false); base.OnDisable(); }

        void ILayoutPass.Apply()
        {
            var rt = transform as RectTransform;
            if (rt == null || !(rt.parent is RectTransform parent)) return;
            var p = parent.rect.size;
            bool byHeight = p.y > 0 && p.x / p.y > ratio;
            var size = byHeight ? new Vector2(p.y * ratio, p.y) : new Vector2(p.x, p.x / ratio);
            if (rt.anchorMin != Vector2.zero) rt.anchorMin = Vector2.zero;
            if (rt.anchorMax != Vector2.one) rt.anchorMax = Vector2.one;
            if (rt.anchoredPosition != Vector2.zero) rt.anchoredPosition = Vector2.zero;
            if (rt.sizeDelta != size - p) rt.sizeDelta = size - p;
        }
    }

    /// <summary>Sets the canvas scale factor from the screen size.</summary>
    public class CanvasScaler : UIBehaviour
    {
        /// <summary>
        /// Unity also has ConstantPhysicalSize scaling and a Shrink match mode, which this stub
        /// lacks.
        /// </summary>
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize }
        public enum ScreenMatchMode { MatchWidthOrHeight, Expand }
        ScaleMode scaling;
        Vector2 reference = new Vector2(800, 600);
        ScreenMatchMode matching;

        public ScaleMode uiScaleMode { get => scaling; set { scaling = value; Apply(); } }
        public Vector2 referenceResolution { get => reference; set { reference = value; Apply(); } }
        public ScreenMatchMode screenMatchMode { get => matching; set { matching = value; Apply(); } }

        protected override void OnEnable() { base.OnEnable(); Apply(); }
        void Update() => Apply();

        float Factor()
        {
            if (scaling != ScaleMode.ScaleWithScreenSize) return 1;
            float wx = Screen.width / Mathf.Max(1, reference.x), wy = Screen.height / Mathf.Max(1, reference.y);
            if (matching == ScreenMatchMode.Expand) return Mathf.Min(wx, wy);
            // Matching is done on a log scale; the hub matches the width.
            return Mathf.Pow(2, Mathf.Log(Mathf.Max(wx, 1e-6f), 2));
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
