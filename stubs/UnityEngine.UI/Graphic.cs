// Stand-in for Unity's UI graphics (UnityEngine.UI): Graphic, MaskableGraphic, VertexHelper, Image, RawImage, Text, Mask, RectMask2D and Outline.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>Collects the vertices a graphic builds; nothing is drawn from them.</summary>
    public class VertexHelper
    {
        readonly List<Vector3> positions = new List<Vector3>();

        public int currentVertCount => positions.Count;
        public void Clear() { positions.Clear(); }
        /// <summary>
        /// Only the position is kept; the colour and uv are dropped, unlike in Unity's
        /// VertexHelper.
        /// </summary>
        public void AddVert(Vector3 position, Color32 color, Vector4 uv0) { positions.Add(position); }
        /// <summary>
        /// The indices are ignored here; Unity's VertexHelper stores them.
        /// </summary>
        public void AddTriangle(int idx0, int idx1, int idx2) { }
    }

    /// <summary>Base of everything drawn on a canvas. Changes mark the mesh dirty; the canvas update rebuilds
    /// dirty meshes through OnPopulateMesh once a frame.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public abstract class Graphic : UIBehaviour
    {
        Color tint = Color.white;

        public virtual Color color { get => tint; set { if (tint == value) return; tint = value; SetVerticesDirty(); } }
        public virtual bool raycastTarget { get; set; } = true;
        /// <summary>
        /// This is null until set here; Unity's getter falls back to the default UI material.
        /// </summary>
        public virtual Material material { get; set; }
        public virtual Texture mainTexture => null;
        public RectTransform rectTransform => transform as RectTransform;

        public virtual void SetAllDirty() => SetVerticesDirty();
        public virtual void SetVerticesDirty() => CanvasUpdate.MarkDirty(this);

        /// <summary>The default mesh: one quad over the rect in the graphic's colour.</summary>
        protected virtual void OnPopulateMesh(VertexHelper vh)
        {
            var r = rectTransform != null ? rectTransform.rect : new Rect(0, 0, 0, 0);
            vh.Clear();
            vh.AddVert(new Vector3(r.xMin, r.yMin), color, new Vector2(0, 0));
            vh.AddVert(new Vector3(r.xMin, r.yMax), color, new Vector2(0, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMax), color, new Vector2(1, 1));
            vh.AddVert(new Vector3(r.xMax, r.yMin), color, new Vector2(1, 0));
            vh.AddTriangle(0, 1, 2);
            vh.AddTriangle(2, 3, 0);
        }

        internal void Rebuild(VertexHelper vh) { vh.Clear(); OnPopulateMesh(vh); }

        protected override void OnEnable() { base.OnEnable(); SetAllDirty(); }
        protected override void OnRectTransformDimensionsChange() { base.OnRectTransformDimensionsChange(); SetVerticesDirty(); }
    }

    public abstract class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        /// <summary>
        /// Unity's Image.Type also has Simple, Tiled and Filled and defaults to Simple, while a new
        /// Image here reports Sliced.
        /// </summary>
        public enum Type { Sliced }
        public Sprite sprite { get; set; }
        public Type type { get; set; }
    }

    public class RawImage : MaskableGraphic
    {
        Texture picture;
        public override Texture mainTexture => picture;
        public Texture texture { get => picture; set { if (picture == value) return; picture = value; SetAllDirty(); } }
        public Rect uvRect { get; set; }
    }

    /// <summary>Legacy UI text. Metrics are approximate: each character is half the font size wide and a line
    /// is 1.15 times the font size high.</summary>
    public class Text : MaskableGraphic
    {
        string content = "";
        int size = 14;
        bool rich = true;
        HorizontalWrapMode wrapping;
        static readonly Regex tags = new Regex("</?(b|i|size|color|material|quad)(=[^>]*)?>", RegexOptions.IgnoreCase);

        public Font font { get; set; }
        public virtual string text { get => content; set { value = value ?? ""; if (content == value) return; content = value; SetVerticesDirty(); } }
        public int fontSize { get => size; set { size = value; SetVerticesDirty(); } }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool supportRichText { get => rich; set { rich = value; SetVerticesDirty(); } }
        public bool resizeTextForBestFit { get; set; }
        public int resizeTextMinSize { get; set; }
        public int resizeTextMaxSize { get; set; }
        public HorizontalWrapMode horizontalOverflow { get => wrapping; set { wrapping = value; SetVerticesDirty(); } }
        public VerticalWrapMode verticalOverflow { get; set; }

        float CharWidth => Mathf.Max(1, size) * 0.5f;
        float LineHeight => Mathf.Max(1, size) * 1.15f;
        string Plain => rich ? tags.Replace(content, "") : content;

        public float preferredHeight
        {
            get
            {
                if (content.Length == 0) return 0;
                float width = rectTransform != null ? rectTransform.rect.width : 0;
                bool wrap = wrapping == HorizontalWrapMode.Wrap && width > 0;
                int perLine = Math.Max(1, (int)(width / CharWidth));
                int lines = 0;
                foreach (var paragraph in Plain.Split('\n')) lines += wrap ? WrappedLines(paragraph, perLine) : 1;
                return lines * LineHeight;
            }
        }

        /// <summary>Greedy word wrap; a word longer than a line is broken.</summary>
        static int WrappedLines(string paragraph, int perLine)
        {
            int lines = 1, used = 0;
            foreach (var word in paragraph.Split(' '))
            {
                int need = used == 0 ? word.Length : used + 1 + word.Length;
                if (need <= perLine) { used = need; continue; }
                if (used > 0) { lines++; used = 0; }
                int w = word.Length;
                while (w > perLine) { lines++; w -= perLine; }
                used = w;
            }
            return lines;
        }
    }

    public class Mask : UIBehaviour
    {
        /// <summary>
        /// This is false by default here, whereas Unity's Mask shows its graphic by default.
        /// </summary>
        public bool showMaskGraphic { get; set; }
    }

    /// <summary>Clips its children to its rect; PlayerInput's raycast honours it.</summary>
    public class RectMask2D : UIBehaviour { }

    /// <summary>
    /// Both start at zero here, whereas Unity's Outline starts with half-transparent black and a
    /// distance of (1, -1).
    /// </summary>
    public class Outline : UIBehaviour
    {
        public Color effectColor { get; set; }
        public Vector2 effectDistance { get; set; }
    }
}
