/*
 * Draws a dashed, wavy trail through a list of stop points and reveals it progressively as a UI
 * mesh. Reveal stores a clamped progress and marks the vertices dirty, which makes Unity call
 * OnPopulateMesh. That method splits progress across the segments between consecutive stops,
 * samples each segment through Curve and emits short quads through Line. OverDestination drops any
 * piece that lands near a stop. Stop coordinates are measured downward from the top of the rect,
 * and Line flips them into rect space.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    /// <summary>A thick pencil highway whose value is the drawing animation progress.</summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class MapMenuTrail : MaskableGraphic
    {
        public Vector2[] stops = new Vector2[0];
        public float Progress { get; private set; }

        /// <summary>
        /// Clamps to 0..1 and requests a mesh rebuild, so calling this every frame regenerates the
        /// whole trail each time.
        /// </summary>
        public void Reveal(float value) { Progress = Mathf.Clamp01(value); SetVerticesDirty(); }

        protected override void Awake()
        {
            base.Awake();
            // The trail is decoration only, so clicks pass through to the menus underneath.
            raycastTarget = false;
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            if (stops.Length < 2 || Progress <= 0f) return;
            // Spreads progress over the segments, e.g. 4 stops at Progress 0.5 gives 1.5: segment
            // 0 draws fully, segment 1 draws to local 0.5, and segment 2 gets local 0 and ends the
            // loop.
            float scaled = Progress * (stops.Length - 1);
            for (int s = 0; s < stops.Length - 1; s++)
            {
                float local = Mathf.Clamp01(scaled - s);
                if (local <= 0f) break;
                const int detail = 100;
                Vector2 a = stops[s], b = stops[s + 1];
                for (int i = 0; i < detail; i++)
                {
                    // t1 is capped at local so the last visible dash stops exactly at the reveal
                    // point instead of overshooting to the next step.
                    float t0 = i / (float)detail, t1 = Mathf.Min((i + 1) / (float)detail, local);
                    if (t0 >= local) break;
                    // Skips two steps in every six, which gives dashes four steps long with
                    // two-step gaps.
                    if (i % 6 >= 4) continue; // dashed, not a solid highway
                    Vector2 p0 = Curve(a, b, t0, s), p1 = Curve(a, b, t1, s);
                    if (OverDestination((p0 + p1) / 2f)) continue;
                    // The wide pale stroke goes in first so the narrower coloured stroke added
                    // next draws on top of it as an outline.
                    Line(vh, p0, p1, 6f, new Color(0.98f, 0.94f, 0.79f, 0.95f));
                    Line(vh, p0, p1, 2.8f, HubTheme.Hex("AF5936"));
                }
                // While a segment is only partly revealed, a short diagonal mark is drawn at its
                // leading point.
                if (local < 1f)
                {
                    Vector2 p = Curve(a, b, local, s);
                    if (!OverDestination(p)) Line(vh, p - Vector2.one * 2f, p + Vector2.one * 2f, 6f, HubTheme.Hex("E9AD45"));
                }
            }
        }

        private bool OverDestination(Vector2 p)
        {
            foreach (Vector2 c in stops)
            {
                // A point is hidden if it lies within 90 units horizontally and between 2 and 43
                // units past a stop in y, or within 43 units of a spot 43 units before the stop in
                // y.
                if (Mathf.Abs(p.x - c.x) < 90f && p.y > c.y + 2f && p.y < c.y + 43f) return true;
                if (Vector2.Distance(p, c + new Vector2(0f, -43f)) < 43f) return true;
            }
            return false;
        }

        private Vector2 Curve(Vector2 a, Vector2 b, float t, int segment)
        {
            Vector2 dir = (b - a).normalized, normal = new Vector2(-dir.y, dir.x);
            // The perpendicular offset uses sin(tπ), which is zero at t = 0 and t = 1, so the
            // trail still passes through every stop. The second sine, phased by segment × 0.7,
            // makes each segment wiggle differently, with an offset of at most 32 units.
            return Vector2.Lerp(a, b, t) + normal * Mathf.Sin(t * Mathf.PI) * Mathf.Sin(t * Mathf.PI * 2f + segment * .7f) * 32f;
        }

        private void Line(VertexHelper v, Vector2 a, Vector2 b, float width, Color c)
        {
            Vector2 origin = rectTransform.rect.min;
            // Flips y from top-down stop space to the rect's bottom-up space and shifts the result
            // by rect.min so it respects the pivot.
            a = new Vector2(a.x, rectTransform.rect.height - a.y) + origin;
            b = new Vector2(b.x, rectTransform.rect.height - b.y) + origin;
            // A half-width normal turns the segment into a quad; if a and b coincide, dir is zero
            // and the quad collapses to nothing.
            Vector2 dir = (b - a).normalized, normal = new Vector2(-dir.y, dir.x) * width / 2f;
            int i = v.currentVertCount;
            v.AddVert(a - normal, c, Vector2.zero); v.AddVert(a + normal, c, Vector2.zero);
            v.AddVert(b + normal, c, Vector2.zero); v.AddVert(b - normal, c, Vector2.zero);
            v.AddTriangle(i, i + 1, i + 2); v.AddTriangle(i, i + 2, i + 3);
        }
    }
}
