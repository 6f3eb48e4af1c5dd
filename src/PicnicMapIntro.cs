/*
 * Plays a two-second intro: a map sheet drops and unfolds, two side panels swing open, then the
 * menus fade in. Sample(t) depends only on t, so any moment can be shown directly. Update advances
 * time in unscaled seconds, then grows the trail over about 2.8 seconds. The other classes draw
 * the sheet's shadow and paper shading as flat meshes, and cover-crop a table photo.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    /// <summary>Deterministic sheet/reveal animation. Sample(0) is closed; Sample(2) is open.</summary>
    public sealed class PicnicMapIntro : MonoBehaviour
    {
        public RectTransform paper, left, right;
        public CanvasGroup[] menus;
        public GameObject[] faces, covers;
        public bool startOpen;
        public MapMenuTrail trail;
        public PaperContactShadow shadow;
        public bool reducedMotion;
        float elapsed;
        Vector2 restingPosition;
        public bool Finished { get { return elapsed >= 2f; } }

        /// <summary>
        /// The resting position must be captured before the first Sample call, because every sample
        /// offsets the paper from it.
        /// </summary>
        void Start() { restingPosition = paper.anchoredPosition; if (reducedMotion || startOpen) { Skip(); } else Sample(0); }

        public void Skip() { elapsed = 2f; Sample(2f); if (trail != null) trail.Reveal(1f); }
        /// <summary>
        /// Sample(0) also resets the trail to zero.
        /// </summary>
        public void Replay() { elapsed = 0f; if (reducedMotion) Skip(); else Sample(0); }
        void Update()
        {
            // Handles reduced motion being switched on mid-animation by jumping to the end.
            if (reducedMotion && !Finished) Skip();
            // After the sheet opens, the trail grows by dt/2.8 each frame, so a full reveal takes
            // about 2.8 seconds.
            if (!Finished) { elapsed = Mathf.Min(2f, elapsed + Time.unscaledDeltaTime); Sample(elapsed); }
            else if (trail != null && trail.Progress < 1f) trail.Reveal(reducedMotion ? 1f : trail.Progress + Time.unscaledDeltaTime / 2.8f);
        }

        public void Sample(float time)
        {
            // The trail stays hidden until the sheet is fully open.
            if (time < 2f && trail != null) trail.Reveal(0f);
            float unfold = Mathf.Clamp01(time / .55f);
            // The sheet drops from 480 units above, easing out with 1-u²: at t = 0.275, u = 0.5,
            // so the offset is 360. A 12-unit bounce then plays between 0.45 and 0.8 seconds.
            paper.anchoredPosition = restingPosition + new Vector2(0, (1 - unfold * unfold) * 480f + Mathf.Sin(Mathf.Clamp01((time - .45f) / .35f) * Mathf.PI) * 12f);
            paper.localRotation = Quaternion.Euler(9f + Mathf.Sin(unfold * Mathf.PI) * 12f, 0, Mathf.Lerp(-13f, -2.2f, unfold));
            // The left panel opens between 0.55 and 1.45 seconds and the right between 0.95 and
            // 1.9 seconds, each eased with SmoothStep.
            float l = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.55f, 1.45f, time)), r = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.95f, 1.9f, time));
            left.localRotation = Quaternion.Euler(0, Mathf.Lerp(-179, 0, l), 0);
            right.localRotation = Quaternion.Euler(0, Mathf.Lerp(179, 0, r), 0);
            // The middle panel always shows its face. Each side panel shows its face once it is
            // more than halfway open and its cover before that. Both arrays need at least three
            // entries.
            for (int i = 0; i < 3; i++) { bool face = i == 1 || (i == 0 ? l : r) > .5f; faces[i].SetActive(face); covers[i].SetActive(!face); }
            // The menus accept input only once the intro reaches two seconds.
            foreach (CanvasGroup m in menus) { m.alpha = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.55f, 2f, time)); m.interactable = m.blocksRaycasts = time >= 2f; }
            shadow.color = new Color(.12f, .075f, .025f, Mathf.Lerp(.04f, .3f, unfold));
            // The shadow follows the panels: closed, it is 360 wide at x 368; fully open, it is
            // 1080 wide at x 8.
            shadow.rectTransform.anchoredPosition = new Vector2(360f - 360f * l + 8f, -12f);
            shadow.rectTransform.sizeDelta = new Vector2(360f + 360f * l + 360f * r, 650f); shadow.SetAllDirty();
        }
    }

    /// <summary>Layered flat contact shadow for the sheet.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class PaperContactShadow : MaskableGraphic
    {
        protected override void Awake() { base.Awake(); raycastTarget = false; }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear(); Rect r = rectTransform.rect; const int bands = 12;
            // Twelve rects, each 1.5 units larger than the last and drawn at alpha/12, stack so
            // the centre is darkest and the edges fade out.
            for (int i = 0; i < bands; i++) { float o = i * 1.5f; int s = vh.currentVertCount; Color c = color; c.a /= bands;
                vh.AddVert(new Vector2(r.xMin - o, r.yMin - o), c, Vector2.zero); vh.AddVert(new Vector2(r.xMax + o, r.yMin - o), c, Vector2.zero); vh.AddVert(new Vector2(r.xMax + o, r.yMax + o), c, Vector2.zero); vh.AddVert(new Vector2(r.xMin - o, r.yMax + o), c, Vector2.zero);
                vh.AddTriangle(s, s + 1, s + 2); vh.AddTriangle(s, s + 2, s + 3); }
        }
    }

    /// <summary>Fills a real photographic table shot without distorting it.</summary>
    public sealed class PicnicTableCrop : MonoBehaviour
    {
        void Update()
        {
            RawImage image = GetComponent<RawImage>();
            Vector2 size = image.rectTransform.rect.size;
            // Refits the UV rect every frame from the rect and texture aspect ratios, and skips a
            // missing texture or zero height.
            if (image.texture != null && size.y > 0f) image.uvRect = LauncherAtmosphere.CoverUV(size.x / size.y, (float)image.texture.width / image.texture.height, 0f);
        }
    }

    /// <summary>Paper depth, edge shading and a map fold as deterministic flat meshes.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class MapPaperSurface : MaskableGraphic
    {
        public int panel;
        protected override void Awake() { base.Awake(); raycastTarget = false; }
        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear(); float w = rectTransform.rect.width, h = rectTransform.rect.height;
            // Fourteen one-unit strips on each side edge, with alpha falling from 0.055 toward the
            // centre, shade the paper's edges.
            for (int i = 0; i < 14; i++) { float a = (1f - i / 14f) * .055f;
                Quad(vh, i, 0, 1, h, new Color(.24f, .17f, .08f, a)); Quad(vh, w - i - 1, 0, 1, h, new Color(.24f, .17f, .08f, a)); }
            // A light line near the top edge, then a dark and a light line at 48% of the height,
            // form the fold.
            Quad(vh, 1, h - 2, w - 2, 1, new Color(1, .99f, .88f, .8f));
            Quad(vh, 0, h * .48f, w, 1, new Color(.38f, .31f, .18f, .13f));
            Quad(vh, 0, h * .48f + 1, w, 1, new Color(1, 1, .92f, .5f));
        }
        void Quad(VertexHelper v, float x, float y, float w, float h, Color c)
        {
            Vector2 o = rectTransform.rect.min; int i = v.currentVertCount;
            v.AddVert(o + new Vector2(x, y), c, Vector2.zero); v.AddVert(o + new Vector2(x + w, y), c, Vector2.zero);
            v.AddVert(o + new Vector2(x + w, y + h), c, Vector2.zero); v.AddVert(o + new Vector2(x, y + h), c, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
        }
        void Line(VertexHelper v, Vector2 a, Vector2 b, float width, Color c)
        {
            // Unlike MapMenuTrail.Line, the points are already in bottom-up rect space and are
            // only shifted by rect.min.
            Vector2 origin = rectTransform.rect.min, dir = (b - a).normalized, normal = new Vector2(-dir.y, dir.x) * width / 2f; int i = v.currentVertCount;
            v.AddVert(origin + a - normal, c, Vector2.zero); v.AddVert(origin + a + normal, c, Vector2.zero); v.AddVert(origin + b + normal, c, Vector2.zero); v.AddVert(origin + b - normal, c, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
        }
    }
}
