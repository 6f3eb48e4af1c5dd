/*
 * Draws and animates map destination stamps and plays the zoom into a chosen one.
 * MapDestinationHover turns pointer hover and UI selection into the marker's engaged flag; the
 * marker eases Liveliness toward that flag and, while lively, rebuilds its mesh each frame with a
 * wobbling symbol and effects picked by kind. Shapes are laid out in a 0..100 design space that P
 * scales to the rect. MapDestinationZoom, once the PicnicMapIntro on its object reports Finished,
 * blocks and fades the parent group while scaling the paper about the marker, then calls the
 * navigation callback.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    /// <summary>Procedurally drawn stamp for a Place, animated while hovered or selected.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class MapDestinationMarker : MaskableGraphic
    {
        readonly Color ink = new Color(.16f, .23f, .18f);
        readonly Color paper = new Color(.97f, .93f, .79f);
        readonly Color rust = new Color(.57f, .25f, .14f);
        public string kind;
        public bool engaged;
        public bool reducedMotion;
        public float Liveliness { get; private set; }
        public float Phase { get; private set; }

        void Update()
        {
            float before = Liveliness;
            // Liveliness moves at 5 per second, reaching 1 after 0.2 s of engagement and falling
            // back just as fast; reduced motion pins it at 0.
            Liveliness = reducedMotion ? 0 : Mathf.MoveTowards(Liveliness, engaged ? 1 : 0, Time.unscaledDeltaTime * 5f);
            // Phase only advances while lively, so the animation resumes from where it stopped.
            if (Liveliness > 0) Phase += Time.unscaledDeltaTime;
            // Rebuilding continues while lively and for the one frame in which Liveliness drops to
            // 0, so the resting pose gets redrawn.
            if (Liveliness > 0 || before != Liveliness) SetVerticesDirty();
        }
        /// <summary>
        /// The stamp is kept out of raycasts; it reacts only to its engaged flag.
        /// </summary>
        protected override void Awake() { base.Awake(); raycastTarget = false; }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            // The helpers write into this VertexHelper through the field, so they may only run
            // inside this method.
            mesh = vh;
            vh.Clear();
            // The local rust hides the rust field, so every rust below is the theme colour.
            Color teal = HubTheme.Hex("2B8E96"), amber = HubTheme.Hex("E8AD43"), rust = HubTheme.Hex("CF6545"), blue = HubTheme.Hex("537EA9"), green = HubTheme.Hex("548862");
            // Backing pin first.
            Color pin = kind == "Maps" ? teal : kind == "My Memories" ? blue : kind == "Garage" ? rust : kind == "Junior Explorers" ? amber : green;
            // Later shapes draw over earlier ones: pin tip at the bottom centre, then shadow,
            // coloured ring and paper face.
            Triangle(new Vector2(40, 28), new Vector2(50, 3), new Vector2(60, 28), pin);
            Disk(50, 55, 40, new Color(.18f, .22f, .14f, .2f)); // grounding shadow
            Disk(50, 56, 38, pin);
            Disk(50, 56, 33, paper);
            // Only shapes drawn while symbol is set get the wobble in P; the pin, shadow and face
            // stay still.
            symbol = true;
            // A kind not listed falls to default, which draws three rising bars.
            switch (kind)
            {
                case "Basecamp":
                    Fill(27, 37, 46, 29, amber);
                    Triangle(new Vector2(21, 65), new Vector2(50, 84), new Vector2(79, 65), rust);
                    Fill(44, 37, 13, 24, ink); Fill(31, 49, 8, 10, teal); Fill(62, 49, 8, 10, teal);
                    break;
                case "My Adventure":
                    Triangle(new Vector2(24, 35), new Vector2(50, 80), new Vector2(77, 35), rust);
                    Triangle(new Vector2(50, 80), new Vector2(50, 35), new Vector2(77, 35), amber);
                    Triangle(new Vector2(39, 35), new Vector2(50, 62), new Vector2(61, 35), ink);
                    Stroke(24, 35, 77, 35); Stroke(50, 80, 50, 66);
                    break;
                case "Ordinance Library":
                    Fill(27, 33, 46, 39, green); Triangle(new Vector2(21, 71), new Vector2(50, 87), new Vector2(79, 71), rust);
                    Fill(35, 43, 30, 22, paper); Fill(49, 43, 2, 22, amber); Stroke(39, 57, 45, 57); Stroke(55, 57, 61, 57);
                    break;
                case "Maps":
                    Quad(new Vector2(26, 35), new Vector2(42, 30), new Vector2(42, 73), new Vector2(26, 78), green);
                    Quad(new Vector2(42, 30), new Vector2(58, 38), new Vector2(58, 81), new Vector2(42, 73), amber);
                    Quad(new Vector2(58, 38), new Vector2(75, 31), new Vector2(75, 74), new Vector2(58, 81), teal);
                    Disk(53, 61, 8, rust); Disk(53, 61, 3, paper);
                    break;
                case "My Memories":
                    Fill(25, 36, 50, 35, blue); Fill(36, 71, 23, 7, rust); Fill(29, 59, 9, 6, amber);
                    Disk(52, 53, 16, ink); Disk(52, 53, 12, teal); Disk(52, 53, 7, blue); Disk(48, 58, 3, paper);
                    break;
                case "Garage":
                    Fill(26, 37, 48, 26, rust);
                    Quad(new Vector2(30, 63), new Vector2(36, 78), new Vector2(65, 78), new Vector2(71, 63), rust);
                    Quad(new Vector2(36, 64), new Vector2(40, 74), new Vector2(61, 74), new Vector2(66, 64), teal);
                    Fill(29, 48, 10, 6, amber); Fill(61, 48, 10, 6, amber); Fill(43, 44, 14, 4, ink);
                    Disk(34, 35, 6, ink); Disk(66, 35, 6, ink);
                    break;
                case "Club Command":
                    Fill(29, 34, 43, 32, green); Triangle(new Vector2(23, 65), new Vector2(50, 83), new Vector2(78, 65), rust);
                    Fill(44, 34, 13, 22, amber); Fill(32, 49, 8, 9, paper); Fill(60, 49, 8, 9, paper);
                    break;
                case "Junior Explorers":
                    Disk(50, 56, 23, amber); Triangle(new Vector2(50, 80), new Vector2(43, 52), new Vector2(59, 58), rust); Triangle(new Vector2(50, 32), new Vector2(43, 52), new Vector2(59, 58), teal); Disk(50, 56, 4, paper);
                    break;
                case "Print Studio":
                    Fill(31, 62, 38, 17, paper); Fill(24, 38, 52, 28, blue); Fill(34, 31, 32, 20, amber); Fill(38, 40, 24, 3, ink); Disk(66, 58, 3, green);
                    break;
                case "Operations":
                    Fill(31, 31, 39, 47, teal);
                    Fill(40, 75, 21, 7, amber);
                    // Three rows 11 units apart, each a square bullet and a line.
                    for (int i = 0; i < 3; i++) { Fill(38, 42 + i * 11, 5, 5, paper); Fill(48, 43 + i * 11, 16, 3, paper); }
                    break;
                default:
                    Fill(29, 34, 11, 22, teal); Fill(45, 34, 11, 34, amber); Fill(61, 34, 11, 46, rust);
                    break;
            }
            // Effects below are drawn without wobble, on top of the symbol.
            symbol = false;
            if (Liveliness > 0)
            {
                // wave swings between 0 and 1 with a period of about 2.1 s.
                float wave = (Mathf.Sin(Phase * 3) + 1) * .5f;
                if (kind == "Basecamp" || kind == "Club Command")
                    for (int i = 0; i < 3; i++)
                    {
                        // Three puffs a third of a cycle apart each rise 15 units over about 2.2
                        // s, fading as rise nears 1.
                        float rise = Mathf.Repeat(Phase * .45f + i * .33f, 1);
                        Disk(65 + Mathf.Sin(rise * 6) * 3, 76 + rise * 15, 2 + rise * 2, new Color(.95f, .89f, .73f, (1 - rise) * Liveliness * .8f));
                    }
                else if (kind == "My Memories")
                {
                    Disk(52, 53, 5 + wave * 3, new Color(.65f, .91f, .96f, Liveliness * .55f));
                    // Raising wave to the 12th power turns it into a brief flash near each peak.
                    Disk(34, 63, 4, new Color(1f, .93f, .6f, Liveliness * Mathf.Pow(wave, 12)));
                }
                else if (kind == "Garage")
                {
                    Disk(34, 51, 7, new Color(1, .84f, .3f, Liveliness * .25f)); Disk(66, 51, 7, new Color(1, .84f, .3f, Liveliness * .25f));
                    Stroke(34, 31, 34 + Mathf.Sin(Phase * 6) * 4, 35 + Mathf.Cos(Phase * 6) * 4);
                    Stroke(66, 31, 66 + Mathf.Sin(Phase * 6) * 4, 35 + Mathf.Cos(Phase * 6) * 4);
                }
                else if (kind == "Maps") Disk(53, 61, 9 + wave * 6, new Color(.92f, .42f, .2f, (1 - wave) * Liveliness * .3f));
                else if (kind == "My Adventure") Disk(50, 43, 5 + wave * 2, new Color(1f, .69f, .2f, Liveliness * (.25f + wave * .3f)));
            }
        }
        VertexHelper mesh;
        bool symbol;
        void Fill(float x, float y, float w, float h, Color c) { Quad(new Vector2(x, y), new Vector2(x + w, y), new Vector2(x + w, y + h), new Vector2(x, y + h), c); }
        void Quad(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color tint) { Triangle(a, b, c, tint); Triangle(a, c, d, tint); }
        Vector2 P(Vector2 p)
        {
            // Rotates about (50, 55), the face centre; at full Liveliness the swing peaks at 3
            // degrees, 15 for Junior Explorers, and Garage swings at 8 rad/s with an extra
            // vertical jitter.
            if (symbol && Liveliness > 0)
            {
                float theta = Mathf.Sin(Phase * (kind == "Garage" ? 8 : 3)) * Liveliness * (kind == "Junior Explorers" ? 15 : 3) * Mathf.Deg2Rad;
                p -= new Vector2(50, 55);
                p = new Vector2(50, 55) + new Vector2(p.x * Mathf.Cos(theta) - p.y * Mathf.Sin(theta), p.x * Mathf.Sin(theta) + p.y * Mathf.Cos(theta));
                if (kind == "Garage") p.y += Mathf.Sin(Phase * 10) * Liveliness * 1.5f;
                if (kind == "Print Studio") p.y += Mathf.Sin(Phase * 3) * Liveliness * 3;
            }
            // Maps design space to the rect: (50, 55) in a 200 by 100 rect with min (-100, -50)
            // lands at (0, 5).
            return rectTransform.rect.min + Vector2.Scale(p / 100f, rectTransform.rect.size);
        }
        void Triangle(Vector2 a, Vector2 b, Vector2 c, Color tint)
        {
            // Each triangle gets its own three vertices; none are shared.
            int s = mesh.currentVertCount;
            mesh.AddVert(P(a), tint, Vector2.zero); mesh.AddVert(P(b), tint, Vector2.zero); mesh.AddVert(P(c), tint, Vector2.zero);
            mesh.AddTriangle(s, s + 1, s + 2);
        }
        /// <summary>
        /// 48 slices of 7.5 degrees each, drawn as separate triangles around the centre.
        /// </summary>
        void Disk(float x, float y, float r, Color c) { const int n = 48; for (int i = 0; i < n; i++) { float a = i * Mathf.PI / (n / 2f), b = (i + 1) * Mathf.PI / (n / 2f); Triangle(new Vector2(x, y), new Vector2(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r), new Vector2(x + Mathf.Cos(b) * r, y + Mathf.Sin(b) * r), c); } }
        /// <summary>
        /// A band 3.2 units wide, 1.6 on each side perpendicular to the segment, always in ink.
        /// </summary>
        void Stroke(float x, float y, float xx, float yy) { Vector2 a = new Vector2(x, y), b = new Vector2(xx, yy), n = (b - a).normalized, o = new Vector2(-n.y, n.x) * 1.6f; Triangle(a - o, a + o, b + o, ink); Triangle(a - o, b + o, b - o, ink); }
        void Box(float x, float y, float w, float h) { Stroke(x, y, x + w, y); Stroke(x + w, y, x + w, y + h); Stroke(x + w, y + h, x, y + h); Stroke(x, y + h, x, y); }
    }

    /// <summary>Animation state only; upstream place hover owns navigation semantics.</summary>
    public sealed class MapDestinationHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public MapDestinationMarker marker;
        bool hovered, selected;
        /// <summary>
        /// Engaged while either hovered or selected, so moving the pointer away keeps a selected
        /// marker lively.
        /// </summary>
        void Refresh() { if (marker != null) marker.engaged = hovered || selected; }
        public void OnPointerEnter(PointerEventData e) { hovered = true; Refresh(); }
        public void OnPointerExit(PointerEventData e) { hovered = false; Refresh(); }
        public void OnSelect(BaseEventData e) { selected = true; Refresh(); }
        public void OnDeselect(BaseEventData e) { selected = false; Refresh(); }
        /// <summary>
        /// Clearing both flags on disable stops a hidden marker from staying engaged.
        /// </summary>
        void OnDisable() { hovered = selected = false; Refresh(); }
    }

    /// <summary>
    /// Brief paper closing into the selected Place's stamp before normal navigation.
    /// A click while a zoom is in flight is ignored.
    /// </summary>
    public sealed class MapDestinationZoom : MonoBehaviour
    {
        public bool InFlight { get; private set; }
        public void Open(RectTransform marker, Action navigate)
        {
            // Calls are dropped while a zoom runs and until the intro on this object has finished;
            // with reduced motion navigation happens at once.
            if (InFlight) return;
            PicnicMapIntro intro = GetComponent<PicnicMapIntro>();
            if (intro == null || !intro.Finished) return;
            if (intro.reducedMotion) { navigate(); return; }
            // Set before the coroutine starts, so any further call returns early.
            InFlight = true;
            StartCoroutine(Travel(marker, navigate));
        }

        IEnumerator Travel(RectTransform marker, Action navigate)
        {
            RectTransform paper = (RectTransform)transform;
            // The parent's group, added if missing, stops interaction and raycasts for the whole
            // zoom.
            CanvasGroup gate = paper.parent.GetComponent<CanvasGroup>();
            if (gate == null) gate = paper.parent.gameObject.AddComponent<CanvasGroup>();
            gate.interactable = false;
            gate.blocksRaycasts = false;
            // Zoom about the destination itself rather than the map pivot.
            Vector3 target = paper.InverseTransformPoint(marker.TransformPoint(marker.rect.center));
            // The starting transform is captured so each frame blends from it.
            Vector3 start = paper.localPosition; Quaternion r0 = paper.localRotation; Vector3 s0 = paper.localScale;
            float t = 0;
            while (t < .8f)
            {
                t += Time.unscaledDeltaTime;
                // The zoom takes 0.8 s with smoothstep easing; clamping makes u reach exactly 1 on
                // the last frame even if t overshoots.
                float u = Mathf.Clamp01(t / .8f), e = u * u * (3 - 2 * u);
                Quaternion rotation = Quaternion.Slerp(r0, Quaternion.identity, e);
                Vector3 scale = Vector3.Lerp(s0, Vector3.one * 3.8f, e);
                // Placing the paper at minus the rotated, scaled target puts the marker on the
                // parent's origin once e is 1; before that the position is blended from the start.
                paper.localScale = scale; paper.localRotation = rotation; paper.localPosition = Vector3.Lerp(start, -(rotation * Vector3.Scale(target, scale)), e);
                // The group fades out over the last 22% of the zoom, about 0.18 s.
                gate.alpha = 1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.78f, 1f, u));
                yield return null;
            }
            // Navigation runs first, then the group is restored; the paper keeps its zoomed scale,
            // rotation and position.
            navigate();
            if (gate != null) { gate.alpha = 1; gate.interactable = true; gate.blocksRaycasts = true; }
            InFlight = false;
        }
    }
}
