/*
 * Draws 34 faint warm specks as a UI mesh that drift slowly across the rect and pulse in
 * brightness. Update advances an unscaled clock and dirties the vertices, and OnPopulateMesh
 * rebuilds every speck from that clock alone.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Slowly drifting, softly pulsing specks of warm light for the Library arrival.
    /// </summary>
    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class LibraryArrivalMotes : MaskableGraphic
    {
        public bool reducedMotion;
        float clock;

        protected override void Awake()
        {
            base.Awake();
            // The specks are decoration, so they are kept out of raycasts and do not catch clicks.
            raycastTarget = false;
        }

        void Update()
        {
            // Reduced motion freezes the clock and stops rebuilding, so the specks hold still
            // rather than disappearing.
            if (reducedMotion) return;
            clock += Time.unscaledDeltaTime;
            SetVerticesDirty();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Rect r = rectTransform.rect;
            for (int i = 0; i < 34; i++)
            {
                // Repeat wraps into 0..1, so a speck leaving one edge re-enters on the opposite
                // side; speck 1 starts at x 0.173.
                float x = Mathf.Repeat(i * 0.173f + clock * 0.002f, 1f);
                float y = Mathf.Repeat(i * 0.273f + clock * 0.003f, 1f);
                Vector2 center = new Vector2(r.xMin + x * r.width, r.yMin + y * r.height);
                float radius = 0.65f + (i % 3) * 0.3f;
                int start = vh.currentVertCount;
                Color tint = new Color(1f, 0.84f, 0.50f, 0.06f + 0.10f * (0.5f + 0.5f * Mathf.Sin(clock + i)));
                vh.AddVert(center, tint, Vector2.zero);
                for (int star = 0; star <= 8; star++)
                {
                    float a = star * Mathf.PI / 4f;
                    // Rim vertices have zero alpha, so each eight-slice fan fades from its tinted
                    // centre to nothing; radius 0.65 reaches 2.6 units.
                    vh.AddVert(center + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * 4f, new Color(1f, .84f, .50f, 0), Vector2.zero);
                    if (star > 0) vh.AddTriangle(start, start + star, start + star + 1);
                }
            }
        }
    }
}
