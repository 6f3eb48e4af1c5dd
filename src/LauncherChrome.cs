/*
 * Unity behaviours for a scrapbook screen and a small 3D village. Scrapbook items are moved or
 * resized by pointer drags that edit a MemoryMedia record, which Apply then writes to the item's
 * RectTransform. The cover-opening and page-turn animations run as coroutines on unscaled time.
 * Each one disables input through a CanvasGroup, restores it at the end or on destroy, and then
 * calls a completion callback. The page turn captures the canvas into a texture and draws it on a
 * curled mesh leaf. The other types build line-art icons, ambient particles, building decoration
 * and a door that swings open near a visitor.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Drags the item's body to move it and, through a resize handle, changes its size. The record
    /// keeps a top-left corner with y growing downward, while the RectTransform uses y upward, so y
    /// is negated whenever values pass between the two.
    /// </summary>
    public sealed class ScrapbookItem : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public MemoryMedia item;
        /// <summary>
        /// changing is raised when a left-button drag starts and changed is raised when a drag
        /// ends, so listeners can bracket one edit.
        /// </summary>
        public Action changing, changed;
        /// <summary>
        /// Captured once in Begin; OnDrag always measures from these, so each frame sets an
        /// absolute value instead of adding to the previous frame's result.
        /// </summary>
        private Vector2 startPointer, startPosition, startSize;
        private bool resizing;

        public void OnBeginDrag(PointerEventData e)
        {
            Begin(e, false);
        }

        /// <summary>
        /// Shared by body drags (resize false) and ScrapbookResizeHandle (resize true). A non-left
        /// button returns before changing is raised or any start state is stored.
        /// </summary>
        public void Begin(PointerEventData e, bool resize)
        {
            if (e.button != PointerEventData.InputButton.Left)
            {
                return;
            }
            changing?.Invoke();
            resizing = resize;
            // The pointer is converted into the parent's local space, the same space as
            // anchoredPosition, so drag deltas are in layout units.
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, e.position, e.pressEventCamera, out startPointer);
            var r = (RectTransform)transform;
            // The record's top-left is stored with y flipped into y-up space; item.y of 40 becomes
            // startPosition.y of -40.
            startPosition = new Vector2(item.x, -item.y);
            // Taken from sizeDelta, which Apply sets to width and height, so it matches the record
            // once Apply has run.
            startSize = r.sizeDelta;
        }

        public void OnDrag(PointerEventData e)
        {
            if (e.button != PointerEventData.InputButton.Left) return;
            RectTransformUtility.ScreenPointToLocalPointInRectangle((RectTransform)transform.parent, e.position, e.pressEventCamera, out var point);
            var d = point - startPointer;
            if (resizing)
            {
                // The delta is rotated by +rotation, the inverse of the -rotation that Apply gives
                // the item, so a resize follows the item's own axes even when it is tilted.
                d = Quaternion.Euler(0, 0, item.rotation) * d;
                item.width = startSize.x + d.x;
                // Dragging down gives a negative d.y, so the height grows; a drag of 20 units down
                // adds 20.
                item.height = startSize.y - d.y;
            }
            else
            {
                item.x = startPosition.x + d.x;
                // This works out to the starting item.y minus d.y, so dragging up by 10 lowers
                // item.y by 10 and moves the item up on screen.
                item.y = -startPosition.y - d.y;
            }
            // Normalize runs before Apply, so the RectTransform shows the record as it is after
            // Normalize.
            item.Normalize();
            Apply();
        }

        public void OnEndDrag(PointerEventData e)
        {
            changed?.Invoke();
        }

        /// <summary>
        /// Turns the top-left record into a centred RectTransform. For x 100, y 50, width 200 and
        /// height 80, anchoredPosition becomes (200, -90).
        /// </summary>
        public void Apply()
        {
            var r = (RectTransform)transform;
            // A centred pivot makes the rotation spin about the middle and matches the
            // centre-based position above.
            r.pivot = new Vector2(.5f, .5f);
            r.anchoredPosition = new Vector2(item.x + item.width / 2f, -item.y - item.height / 2f);
            r.localRotation = Quaternion.Euler(0, 0, -item.rotation);
            r.sizeDelta = new Vector2(item.width, item.height);
        }
    }

    /// <summary>
    /// Forwards every drag event to owner, starting it in resize mode, so owner must be assigned
    /// before any drag.
    /// </summary>
    public sealed class ScrapbookResizeHandle : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
    {
        public ScrapbookItem owner;

        public void OnBeginDrag(PointerEventData e)
        {
            owner.Begin(e, true);
        }

        public void OnDrag(PointerEventData e)
        {
            owner.OnDrag(e);
        }

        public void OnEndDrag(PointerEventData e)
        {
            owner.OnEndDrag(e);
        }
    }

    /// <summary>
    /// Sets the RawImage's uvRect from LauncherAtmosphere.CoverUV whenever the component is enabled
    /// or its rect changes size. It does nothing without a RawImage or texture.
    /// </summary>
    public sealed class ScrapbookMediaCrop : MonoBehaviour
    {
        private void OnEnable()
        {
            Refresh();
        }
        private void OnRectTransformDimensionsChange()
        {
            Refresh();
        }
        private void Refresh()
        {
            var raw = GetComponent<RawImage>();
            if (raw == null || raw.texture == null)
            {
                return;
            }
            var size = raw.rectTransform.rect.size;
            // A zero or negative size would make the rect aspect ratio divide by zero or come out
            // negative.
            if (size.x <= 0 || size.y <= 0)
            {
                return;
            }
            // The float cast keeps the texture aspect from integer division: 1920 by 1080 gives
            // about 1.78 rather than 1.
            raw.uvRect = LauncherAtmosphere.CoverUV(size.x / size.y, (float)raw.texture.width / raw.texture.height, 0f);
        }
    }

    /// <summary>
    /// Plays the scrapbook's opening once. A second Begin is ignored while IsOpening is true, and
    /// input on this object stays disabled until the animation finishes.
    /// </summary>
    public sealed class ScrapbookOpening : MonoBehaviour
    {
        public bool IsOpening { get; private set; }
        public float Progress { get; private set; }
        /// <summary>
        /// Multiplies the open size of 655 by 637 that the stage grows to.
        /// </summary>
        public float pageScale = 1f;
        private CanvasGroup gate;

        public void Begin(RectTransform source, RectTransform stage, RectTransform front, RectTransform reverse, RectTransform pages, CanvasGroup shade, Action complete)
        {
            if (IsOpening)
            {
                return;
            }
            IsOpening = true;
            // The CanvasGroup on this object is reused, or added if none exists, and then blocks
            // interaction until the animation ends.
            gate = GetComponent<CanvasGroup>();
            if (gate == null)
            {
                gate = gameObject.AddComponent<CanvasGroup>();
            }
            gate.interactable = false;
            StartCoroutine(Animate(source, stage, front, reverse, pages, shade, complete));
        }

        private IEnumerator Animate(RectTransform source, RectTransform stage, RectTransform front, RectTransform reverse, RectTransform pages, CanvasGroup shade, Action complete)
        {
            var origin = source.anchoredPosition;
            var size = source.sizeDelta;
            // The source is hidden and the stage takes over its starting position and size; the
            // source is not shown again here.
            source.gameObject.SetActive(false);
            float elapsed = 0;
            // The animation lasts 1.45 s. The lift runs over the first 0.72 s and the cover opens
            // from 0.48 s to 1.45 s, so the two overlap for 0.24 s. At 0.6 s the lift is
            // SmoothStep of 0.83 and the opening SmoothStep of about 0.12.
            while (elapsed < 1.45f)
            {
                elapsed += Time.unscaledDeltaTime;
                Progress = Mathf.Clamp01(elapsed / 1.45f);
                float lift = Mathf.SmoothStep(0, 1, Mathf.Clamp01(elapsed / .72f));
                float open = Mathf.SmoothStep(0, 1, Mathf.Clamp01((elapsed - .48f) / .97f));
                // The sine term lifts the stage by up to 35 units halfway through the lift and by
                // nothing at either end.
                stage.anchoredPosition = Vector2.Lerp(origin, new Vector2(720, -143), lift) + Vector2.up * (Mathf.Sin(lift * Mathf.PI) * 35);
                stage.sizeDelta = Vector2.Lerp(size, new Vector2(655, 637) * pageScale, lift);
                // The stage tilts to -4 degrees at mid-lift and is level again at both ends.
                stage.localRotation = Quaternion.Euler(0, 0, Mathf.Sin(lift * Mathf.PI) * -4);

                // As the cover opens, flatness goes from 1 to -1. The front shows while it is
                // positive and the reverse, mirrored by a negative x scale, shows after. The 0.001
                // limits keep both scales from reaching zero, and throat stretches the height by
                // up to 10% when the cover stands upright.
                float angle = open * Mathf.PI;
                float flatness = Mathf.Cos(angle);
                float throat = Mathf.Sin(angle);
                front.gameObject.SetActive(open < .5f);
                reverse.gameObject.SetActive(open >= .5f);
                front.localScale = new Vector3(Mathf.Max(.001f, flatness), 1 + throat * .10f, 1);
                reverse.localScale = new Vector3(Mathf.Min(-.001f, flatness), 1 + throat * .10f, 1);
                pages.localScale = Vector3.one;
                // The shade peaks at 0.45 halfway through and is back to about 0 when Progress
                // reaches 1.
                shade.alpha = Mathf.Sin(Progress * Mathf.PI) * .45f;
                yield return null;
            }
            if (gate != null)
            {
                gate.interactable = true;
            }
            IsOpening = false;
            // IsOpening is cleared before complete runs, so the callback may start another
            // opening.
            complete();
        }

        /// <summary>
        /// If the object is destroyed mid-animation, input is re-enabled, but complete is never
        /// called.
        /// </summary>
        private void OnDestroy()
        {
            if (gate != null)
            {
                gate.interactable = true;
            }
        }
    }

    /// <summary>
    /// Turns a scrapbook page by photographing the canvas and curling the picture over the spread.
    /// While it runs, input on the parent is blocked and a temporary leaf object and snapshot
    /// texture exist; both are destroyed when the turn ends.
    /// </summary>
    public sealed class ScrapbookPageTurn : MonoBehaviour
    {
        public bool IsTurning { get; private set; }
        public float Progress { get; private set; }
        private CanvasGroup gate;
        private Texture2D snapshot;

        public void Begin(bool forward, bool reducedMotion, Action complete)
        {
            if (IsTurning)
            {
                return;
            }
            // The reduced-motion path calls complete at once and changes no state. It is checked
            // after IsTurning, so it is ignored while a turn is running.
            if (reducedMotion)
            {
                complete();
                return;
            }
            IsTurning = true;
            StartCoroutine(Turn(forward, complete));
        }

        private IEnumerator Turn(bool forward, Action complete)
        {
            // The gate is on the parent, so everything on the spread is locked, not only this
            // panel.
            gate = transform.parent.GetComponent<CanvasGroup>();
            if (gate == null)
            {
                gate = transform.parent.gameObject.AddComponent<CanvasGroup>();
            }
            gate.interactable = false;

            // The capture runs one frame after Begin instead of inside the call.
            yield return null;
            snapshot = CaptureCanvas();

            var panel = (RectTransform)transform;
            var corners = new Vector3[4];
            // corners[0] is the bottom-left and corners[2] the top-right. The null camera treats
            // world points as screen points. A panel from (100, 50) to (1100, 650) on a 1200 by
            // 700 screen gives a captureUV of about (0.083, 0.071, 0.833, 0.857).
            panel.GetWorldCorners(corners);
            var low = RectTransformUtility.WorldToScreenPoint(null, corners[0]);
            var high = RectTransformUtility.WorldToScreenPoint(null, corners[2]);
            var leafObject = new GameObject("Turning paper leaf", typeof(RectTransform), typeof(CanvasRenderer));
            // Parenting with false keeps the local values, and the anchors below stretch the leaf
            // over the whole panel.
            leafObject.transform.SetParent(panel, false);
            var leafT = (RectTransform)leafObject.transform;
            leafT.anchorMin = Vector2.zero;
            leafT.anchorMax = Vector2.one;
            leafT.offsetMin = leafT.offsetMax = Vector2.zero;
            var leaf = leafObject.AddComponent<CurledScrapbookLeaf>();
            leaf.front = snapshot;
            leaf.back = Resources.Load<Texture2D>("Artwork/scrapbook-hd");
            leaf.forward = forward;
            leaf.captureUV = new Rect(low.x / Screen.width, low.y / Screen.height,
                (high.x - low.x) / Screen.width, (high.y - low.y) / Screen.height);

            float clock = 0;
            const float duration = .72f;
            while (clock < duration)
            {
                clock += Time.unscaledDeltaTime;
                Progress = Mathf.Clamp01(clock / duration);
                // phase is eased; the leaf swaps from the captured front to the artwork back at
                // 0.5.
                leaf.phase = Mathf.SmoothStep(0, 1, Progress);
                // Marking the graphic dirty makes OnPopulateMesh rebuild the curl every frame.
                leaf.SetAllDirty();
                yield return null;
            }
            if (gate != null)
            {
                gate.interactable = true;
            }
            // The leaf and snapshot are destroyed and IsTurning is cleared before complete runs.
            Destroy(leafObject);
            Destroy(snapshot);
            IsTurning = false;
            complete();
        }

        /// <summary>
        /// Renders the canvas once through a temporary orthographic camera into a temporary
        /// RenderTexture and reads it back as an RGB24 texture, which keeps no alpha. The finally
        /// block restores the canvas mode, camera, plane distance and active RenderTexture even if
        /// rendering throws.
        /// </summary>
        private Texture2D CaptureCanvas()
        {
            var canvas = GetComponentInParent<Canvas>();
            var mode = canvas.renderMode;
            var worldCamera = canvas.worldCamera;
            float distance = canvas.planeDistance;
            var cameraObject = new GameObject("Scrapbook capture camera", typeof(Camera));
            var camera = cameraObject.GetComponent<Camera>();
            // A disabled camera renders only when Render is called explicitly below.
            camera.enabled = false;
            camera.orthographic = true;
            // Half the screen height makes one unit equal one pixel; a 1080-pixel screen gives a
            // size of 540.
            camera.orthographicSize = Screen.height / 2f;
            camera.clearFlags = CameraClearFlags.SolidColor;
            camera.backgroundColor = Color.clear;
            camera.nearClipPlane = .1f;
            camera.farClipPlane = 100;
            camera.transform.position = new Vector3(0, 0, -10);
            var target = RenderTexture.GetTemporary(Screen.width, Screen.height, 24);
            camera.targetTexture = target;
            var previous = RenderTexture.active;
            try
            {
                canvas.renderMode = RenderMode.ScreenSpaceCamera;
                canvas.worldCamera = camera;
                // Puts the canvas plane 1 unit in front of the camera, inside the 0.1 to 100 clip
                // range.
                canvas.planeDistance = 1;
                Canvas.ForceUpdateCanvases();
                camera.Render();
                // ReadPixels copies from the active RenderTexture, so the target must be made
                // active first.
                RenderTexture.active = target;
                var captured = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
                captured.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0);
                // Apply uploads the pixels so the leaf can sample them.
                captured.Apply();
                return captured;
            }
            finally
            {
                canvas.renderMode = mode;
                canvas.worldCamera = worldCamera;
                canvas.planeDistance = distance;
                // Rebuilds the canvas in its restored mode before the next frame draws it.
                Canvas.ForceUpdateCanvases();
                RenderTexture.active = previous;
                camera.targetTexture = null;
                RenderTexture.ReleaseTemporary(target);
                Destroy(cameraObject);
            }
        }

        /// <summary>
        /// Covers destruction mid-turn: re-enables input and frees the snapshot, which would
        /// otherwise stay allocated.
        /// </summary>
        private void OnDestroy()
        {
            if (gate != null)
            {
                gate.interactable = true;
            }
            if (snapshot != null)
            {
                Destroy(snapshot);
            }
        }
    }

    /// <summary>
    /// Draws the turning leaf as a bent grid hinged at the rect's pivot. Both mainTexture and the
    /// UVs switch at phase 0.5, so each face samples its own texture.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class CurledScrapbookLeaf : MaskableGraphic
    {
        public Texture front, back;
        public Rect captureUV;
        public bool forward;
        public float phase;
        public override Texture mainTexture => phase < .5f ? front : back;

        protected override void Awake()
        {
            base.Awake();
            // Keeping this graphic non-interactive lets the event pass through to the
            // real controls on the pages below.
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            // w is 48.5% of the width, so the leaf is nearly half a spread wide; h is 94% of the
            // height.
            float w = rectTransform.rect.width * .485f, h = rectTransform.rect.height * .94f;
            float dir = forward ? 1 : -1;
            float angle = phase * Mathf.PI;
            // 12 by 48 quads give 13 by 49, or 637, vertices and 1152 triangles.
            const int rows = 12, columns = 48;
            for (int y = 0; y <= rows; y++)
            {
                for (int x = 0; x <= columns; x++)
                {
                    float u = x / (float)columns, v = y / (float)rows;
                    // A peeling page needs a face that turns slowly away from a raised
                    // spine. Apply one large eased arc to a local coordinate, rather than
                    // rotating the curl itself; otherwise the page appears to pinwheel.
                    float roll = Mathf.Sin(u * Mathf.PI) * Mathf.Sin(angle) * .26f;
                    // roll is zero at the spine and the outer edge and peaks in the middle of the
                    // page at 90 degrees; there, at u 0.5, turned is 1.57 - 0.26, or 1.31.
                    float turned = angle - roll;
                    // A raised page grows slightly: with w 400 at u 1 and 90 degrees, sway is 400
                    // and scale is about 1.17.
                    float sway = Mathf.Sin(turned) * u * w;
                    float scale = 1 + sway / 2300f;
                    // cos(turned) takes x from dir*w at phase 0 through the spine to -dir*w at
                    // phase 1, sweeping the leaf across to the other side.
                    var p = new Vector2(dir * Mathf.Cos(turned) * u * w * scale,
                        (v - .5f) * h * scale);
                    Vector2 uv;
                    if (phase < .5f)
                    {
                        // Front face: sample the live captured page.
                        uv = new Vector2(captureUV.x + captureUV.width * (.5f + dir * u * .485f),
                            captureUV.y + captureUV.height * (.03f + v * .94f));
                    }
                    else
                    {
                        // Back face: sample the scrapbook artwork.
                        uv = new Vector2(.5f - dir * u * .46f, .06f + v * .88f);
                    }
                    // Paper rolled edge gains a little darkness only at its sharpest verge.
                    float shade = .82f + .18f * Mathf.Abs(Mathf.Cos(turned));
                    // Vertex colour is 1.0 when the leaf is flat and 0.82 when it is edge-on.
                    vh.AddVert(p, new Color(shade, shade, shade, 1), uv);
                    if (x < columns && y < rows)
                    {
                        // Rows are 49 vertices wide, so each quad uses i, i+1, i+50 and i+49.
                        // These indices point at next-row vertices that the loop adds later; they
                        // are only resolved when the mesh is filled.
                        int i = y * (columns + 1) + x;
                        vh.AddTriangle(i, i + 1, i + columns + 2);
                        vh.AddTriangle(i, i + columns + 2, i + columns + 1);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws an icon from line quads chosen by the kind string. Points are fractions of the rect,
    /// and any unmatched kind, including null, gets the default shape.
    /// </summary>
    public sealed class TrailIcon : MaskableGraphic
    {
        public string kind;
        /// <summary>
        /// Holds the helper for the current OnPopulateMesh so Line can add vertices to it.
        /// </summary>
        private VertexHelper mesh;
        protected override void OnPopulateMesh(VertexHelper helper)
        {
            mesh = helper;
            mesh.Clear();
            switch (kind)
            {
                case "Basecamp": Line(.12f, .18f, .5f, .85f); Line(.5f, .85f, .88f, .18f); Line(.12f, .18f, .88f, .18f); Line(.5f, .85f, .5f, .18f); break;
                case "Maps":
                    Path(.10f, .20f, .10f, .80f, .36f, .90f, .64f, .75f, .90f, .85f, .90f, .25f, .64f, .15f, .36f, .30f, .10f, .20f);
                    Line(.36f, .30f, .36f, .90f); Line(.64f, .15f, .64f, .75f); break;
                case "My Memories":
                    Box(.12f, .2f, .76f, .6f); Circle(.7f, .65f, .08f);
                    Path(.15f, .25f, .38f, .55f, .57f, .35f, .67f, .47f, .85f, .25f); break;
                case "Garage": Box(.1f, .25f, .8f, .35f); Path(.2f, .6f, .3f, .82f, .7f, .82f, .8f, .6f); Circle(.27f, .23f, .1f); Circle(.74f, .23f, .1f); break;
                case "Club Command": Circle(.5f, .72f, .13f); Circle(.18f, .6f, .09f); Circle(.82f, .6f, .09f); Path(.30f, .17f, .30f, .42f, .70f, .42f, .70f, .17f); Line(.08f, .4f, .08f, .2f); Line(.92f, .4f, .92f, .2f); break;
                case "Print Studio": Box(.12f, .28f, .76f, .42f); Box(.28f, .1f, .44f, .3f); Path(.28f, .7f, .28f, .9f, .72f, .9f, .72f, .7f); break;
                // A ring of radius 0.27 with 8 spokes 45 degrees apart, each running from 0.28 to
                // 0.4 from the centre.
                case "Settings": Circle(.5f, .5f, .27f); Circle(.5f, .5f, .1f); for (int i = 0; i < 8; i++) { float a = i * Mathf.PI / 4; Line(.5f + Mathf.Cos(a) * .28f, .5f + Mathf.Sin(a) * .28f, .5f + Mathf.Cos(a) * .4f, .5f + Mathf.Sin(a) * .4f); } break;
                case "Junior Explorers": Circle(.5f, .38f, .2f); Circle(.2f, .62f, .09f); Circle(.4f, .79f, .09f); Circle(.64f, .77f, .09f); Circle(.83f, .59f, .09f); break;
                default: Box(.2f, .12f, .6f, .72f); Box(.38f, .76f, .24f, .14f); Line(.35f, .57f, .65f, .57f); Line(.35f, .40f, .65f, .40f); Line(.35f, .24f, .56f, .24f); break;
            }
        }
        private void Box(float x, float y, float w, float h) { Path(x, y, x + w, y, x + w, y + h, x, y + h, x, y); }
        /// <summary>
        /// Joins consecutive points: 18 values, or 9 points, make 8 segments.
        /// </summary>
        private void Path(params float[] points) { for (int i = 0; i < points.Length - 2; i += 2) Line(points[i], points[i + 1], points[i + 2], points[i + 3]); }
        /// <summary>
        /// 24 segments of 15 degrees each close the circle.
        /// </summary>
        private void Circle(float x, float y, float r) { for (int i = 0; i < 24; i++) { float a = i * Mathf.PI / 12, b = (i + 1) * Mathf.PI / 12; Line(x + Mathf.Cos(a) * r, y + Mathf.Sin(a) * r, x + Mathf.Cos(b) * r, y + Mathf.Sin(b) * r); } }
        private void Line(float x1, float y1, float x2, float y2)
        {
            var r = rectTransform.rect;
            var a = new Vector2(r.x + x1 * r.width, r.y + y1 * r.height);
            var b = new Vector2(r.x + x2 * r.width, r.y + y2 * r.height);
            // Half the stroke width, perpendicular to the line: 3.5% of the rect width but at
            // least 1 unit, so a 64-wide icon gets strokes about 4.5 units thick.
            var d = new Vector2(-(b - a).y, (b - a).x).normalized * Mathf.Max(1, r.width * .035f);
            // The base index is read before the four vertices are added, so the triangles point at
            // them.
            int i = mesh.currentVertCount;
            mesh.AddVert(a - d, color, Vector2.zero); mesh.AddVert(a + d, color, Vector2.zero);
            mesh.AddVert(b + d, color, Vector2.zero); mesh.AddVert(b - d, color, Vector2.zero);
            mesh.AddTriangle(i, i + 1, i + 2); mesh.AddTriangle(i, i + 2, i + 3);
        }
    }

    /// <summary>
    /// Adds a particle system of drifting motes in Awake, using a material created at run time that
    /// OnDestroy destroys.
    /// </summary>
    public sealed class VillageAir : MonoBehaviour
    {
        private Material material;
        private void Awake()
        {
            var particles = gameObject.AddComponent<ParticleSystem>();
            var main = particles.main;
            main.startLifetime = 7;
            main.startSpeed = .025f;
            main.startSize = .008f;
            main.startColor = new Color(.95f, .86f, .6f, .32f);
            main.maxParticles = 80;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // Prewarm starts the motes as if the system had already been running, instead of with
            // an empty volume.
            main.prewarm = true;
            var emission = particles.emission;
            emission.rateOverTime = 7;
            var shape = particles.shape;
            shape.shapeType = ParticleSystemShapeType.Box;
            shape.scale = new Vector3(6.7f, 2f, 5.5f);
            material = new Material(Resources.Load<Shader>("Shaders/VillageMotes")) { name = "Soft interior sun motes" };
            // Assigning sharedMaterial uses this instance directly without a per-renderer copy.
            gameObject.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        }
        private void OnDestroy()
        {
            if (material != null)
            {
                Destroy(material);
            }
        }
    }

    public sealed class VillageBuilding : MonoBehaviour
    {
        public string module, title;
        public Transform desk;
        public TextMesh tripTitle;
        public Renderer[] timber;
        /// <summary>
        /// Tests a box in the building's local space, so its scale applies: |x| below 4.05, z
        /// between -3.35 and 3.35, and y below 4.7 with no lower limit.
        /// </summary>
        public bool Contains(Vector3 world)
        {
            var local = transform.InverseTransformPoint(world);
            return Mathf.Abs(local.x) < 4.05f && local.z > -3.35f && local.z < 3.35f && local.y < 4.7f;
        }
        public void Decorate(int finish, int layout, string trip)
        {
            // finish is clamped to 0 through 2; the third tint goes above 1 in red and green,
            // brightening the timber.
            Color[] tints = { Color.white, new Color(.54f, .61f, .65f), new Color(1.30f, 1.26f, 1.05f) };
            var block = new MaterialPropertyBlock();
            foreach (var renderer in timber)
            {
                if (renderer != null)
                {
                    // Reading the block first keeps other per-renderer values, and the shared
                    // material is left unchanged.
                    renderer.GetPropertyBlock(block);
                    block.SetColor("_Color", renderer.sharedMaterial.color * tints[Mathf.Clamp(finish, 0, 2)]);
                    renderer.SetPropertyBlock(block);
                }
            }
            if (desk != null)
            {
                // layout picks one of three desk spots after clamping to 0 through 2; only layout
                // 2 turns the desk 180 degrees.
                desk.localPosition = new[] { new Vector3(-2, 0, 1.8f), new Vector3(0, 0, .9f), new Vector3(2, 0, 1.6f) }[Mathf.Clamp(layout, 0, 2)];
                desk.localRotation = Quaternion.Euler(0, layout == 2 ? 180 : 0, 0);
            }
            if (tripTitle != null)
            {
                tripTitle.text = string.IsNullOrWhiteSpace(trip) ? "YOUR NEXT CHAPTER" : trip;
                // Text up to 35 characters keeps the base size; longer text shrinks in proportion,
                // so 70 characters use half.
                tripTitle.characterSize = .0203125f * Mathf.Min(1, 35f / tripTitle.text.Length);
                // Re-runs VillageLettering, if that component exists, after the text and size
                // change.
                tripTitle.GetComponent<VillageLettering>()?.Refresh();
            }
        }
    }

    /// <summary>
    /// Swings the door to -108 degrees while the visitor is within 3.5 units and back to 0
    /// otherwise. Nothing happens without a visitor.
    /// </summary>
    public sealed class VillageDoor : MonoBehaviour
    {
        public Transform visitor;
        public float Angle { get; private set; }
        private void Update()
        {
            if (visitor == null)
            {
                return;
            }
            float target = Vector3.Distance(visitor.position, transform.position) < 3.5f ? -108 : 0;
            // At 115 degrees a second, a full swing takes about 0.94 s, unaffected by timeScale.
            Angle = Mathf.MoveTowards(Angle, target, Time.unscaledDeltaTime * 115f);
            transform.localRotation = Quaternion.Euler(0, Angle, 0);
        }
    }
}
