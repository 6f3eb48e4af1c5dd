// Stand-in for Unity's Canvas, CanvasGroup, CanvasRenderer and RenderMode (UnityEngine, UI module).
using System.Collections.Generic;
using UnityEngine.UI;

namespace UnityEngine
{
    /// <summary>
    /// Unity's RenderMode also has WorldSpace, which this stub lacks.
    /// </summary>
    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera }

    /// <summary>A root overlay canvas covers the screen: its RectTransform is sized to Screen / scaleFactor,
    /// scaled by scaleFactor and centred, so world units are screen pixels. Nothing is drawn; the canvas
    /// runs the layout and mesh pass once a frame.</summary>
    public sealed class Canvas : Behaviour
    {
        internal static readonly List<Canvas> all = new List<Canvas>();
        RenderMode mode = RenderMode.ScreenSpaceOverlay;
        float scale = 1;
        Camera camera;
        float distance = 100;
        int order;
        /// <summary>
        /// This is an internal field here, whereas Unity's Canvas exposes overrideSorting as a
        /// public property.
        /// </summary>
        internal bool overrideSorting;

        public RenderMode renderMode { get => mode; set { mode = value; Fit(); } }
        public int sortingOrder { get => order; set => order = value; }
        public Camera worldCamera { get => camera; set => camera = value; }
        public float planeDistance { get => distance; set => distance = value; }

        public float scaleFactor
        {
            get { var root = Root; return root == this ? scale : root.scaleFactor; }
            set { scale = Mathf.Max(value, 0.0001f); Fit(); }
        }

        public Rect pixelRect => new Rect(0, 0, Screen.width, Screen.height);

        public static void ForceUpdateCanvases() => CanvasUpdate.Run();

        internal bool IsRoot
        {
            get
            {
                for (var t = transform.parent; t != null; t = t.parent)
                    foreach (var c in t.GetComponents<Canvas>()) if (c.enabled) return false;
                return true;
            }
        }

        internal Canvas Root
        {
            get
            {
                Canvas root = this;
                for (var t = transform.parent; t != null; t = t.parent)
                    foreach (var c in t.GetComponents<Canvas>()) if (c.enabled) root = c;
                return root;
            }
        }

        /// <summary>Sorting that decides which canvas is on top: its own when root or overriding, else its parent's.</summary>
        internal int EffectiveOrder
        {
            get
            {
                if (overrideSorting || IsRoot) return order;
                var p = transform.parent != null ? transform.parent.GetComponentInParent<Canvas>() : null;
                return p != null ? p.EffectiveOrder : order;
            }
        }

        internal void Fit()
        {
            if (mode != RenderMode.ScreenSpaceOverlay || !(transform is RectTransform rt) || !IsRoot) return;
            var size = new Vector2(Screen.width, Screen.height) / scale;
            if (rt.pivot != new Vector2(.5f, .5f)) rt.pivot = new Vector2(.5f, .5f);
            if (rt.sizeDelta != size) rt.sizeDelta = size;
            var s = new Vector3(scale, scale, scale);
            if (rt.localScale != s) rt.localScale = s;
            if (rt.rotation != Quaternion.identity) rt.rotation = Quaternion.identity;
            var centre = new Vector3(Screen.width / 2f, Screen.height / 2f, 0);
            if ((rt.position - centre).sqrMagnitude > 1e-6f) rt.position = centre;
        }

        void Awake() => Fit();
        void OnEnable() { if (!all.Contains(this)) all.Add(this); Fit(); }
        void OnDisable() => all.Remove(this);
        void OnDestroy() => all.Remove(this);
        void OnTransformParentChanged() => Fit();
        void LateUpdate() { Fit(); CanvasUpdate.PerFrame(); }
    }

    /// <summary>
    /// alpha is only stored and fades nothing here, unlike Unity, where it multiplies the alpha of
    /// every graphic below the group.
    /// </summary>
    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }
    }

    /// <summary>Nothing is drawn.</summary>
    public sealed class CanvasRenderer : Component { }
}
