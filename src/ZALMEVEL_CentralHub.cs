/*
 * Holds build constants, the access check the village uses to show buildings, an update-state
 * enum, and WorkshopAtmosphere, a UI graphic that draws two faint light beams and 62 drifting
 * glowing motes over a scene image. WorkshopAtmosphere gives its scene RawImage a shader material
 * at Start. Then each frame it advances its clock, passes it to that material and marks its
 * vertices dirty, so OnPopulateMesh rebuilds the mesh from the new time. Shapes are laid out in a
 * 900-unit-high reference frame that P scales to the rect.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    public static class HubBuildInfo
    {
        public const string AppVersion = "0.1.17";
        public const string ReleaseVersion = "0.1.17-preview.1";
        public const string UpdateKeyModulus = "laebPDAhplYPBjxodD/3+tPKij20tKwLFyLlEmbnTVdYlStldGxPbDMmsEbkXtg9GIBp+F5nJXtwGt2plktTE1cBBVf6TsG+fHn9T5fUU/qzEE4wXHqzPQEkM3yPeCupWjEYKwrQL4H2iDQfYKDn+b5XzvSLlZ6uS+aFPp7GWWW4+wP818W5391lA6PPYvd80cZr7lCr6IEXkhMV17ZbuE3GerYmUt/mBm1figvgervd+UXv9tpCmVmLy7Td+tJ5SKI+tRD0A8NlMkf5YEfrVhOHCEPL8R0LTq+usbTLoLr1H/pcSeZOn6jDCOC1A5uJi0llwXdj+DNCs+QMxXUu2DF3eLtoOJLJgTyy5xFU2Hm/z3iB7Sv2wLdpGmLuPZWgo69BgdJOSRGKlNvRJ+fZThIcnO6K/F3HSo9pPIRbtWFR5e6VRJK2h9yWpp3jwpJEOHNOCpt/iHTKXGhhd/r6gR7JajQUR6sofb1IPsfjjW/QLn0VbuZR+S6D86fp8UnR";
        public const string UpdateKeyExponent = "AQAB";
    }

    public interface IHubAccess
    {
        string DisplayName { get; }
        bool IsPreview { get; }
        bool Allows(string feature);
    }

    public enum HubUpdateState { Idle, Checking, Current, Available, Downloading, Verifying, Ready, Installing, Failed }

    [RequireComponent(typeof(CanvasRenderer))]
    public sealed class WorkshopAtmosphere : MaskableGraphic
    {
        public RawImage scene;
        public bool reducedMotion;
        public float AtmosphereTime { get; private set; }
        private Material livingMaterial;

        protected override void Awake()
        {
            base.Awake();
            // Not a raycast target, so the overlay does not block clicks on UI beneath it.
            raycastTarget = false;
        }

        protected override void Start()
        {
            base.Start();
            var shader = Resources.Load<Shader>("Shaders/WorkshopLiving");
            if (scene != null && shader != null)
            {
                livingMaterial = new Material(shader);
                scene.material = livingMaterial;
            }
        }

        private void Update()
        {
            // With reducedMotion the clock, the shader time and the mesh all freeze.
            if (reducedMotion) return;
            AtmosphereTime += Time.unscaledDeltaTime;
            if (livingMaterial != null) livingMaterial.SetFloat("_Clock", AtmosphereTime);
            SetVerticesDirty();
        }

        protected override void OnDestroy()
        {
            // Clears the scene's material only if it is still the one created here.
            if (scene != null && scene.material == livingMaterial) scene.material = null;
            if (livingMaterial != null) Destroy(livingMaterial);
            base.OnDestroy();
        }

        protected override void OnPopulateMesh(VertexHelper vh)
        {
            vh.Clear();
            Beam(vh, new Vector2(323, 182), new Vector2(230, 565), new Vector2(486, 565));
            Beam(vh, new Vector2(864, 187), new Vector2(735, 604), new Vector2(1010, 604));
            for (int i = 0; i < 62; i++)
            {
                float t = AtmosphereTime;
                // Each mote drifts at an index-based speed and wraps so x stays in 52..1037 and y
                // in 155..745; alpha runs from .045 to .195, scaled by .65 right of x 270.
                float x = 52f + Mathf.Repeat(i * 139.71f + t * (1.8f + i % 4), 985f);
                float y = 155f + Mathf.Repeat(i * 73.37f - t * (2.4f + i % 3) + Mathf.Sin(t * .3f + i) * 9f, 590f);
                float shimmer = .5f + .5f * Mathf.Sin(t * .48f + i * 2.17f);
                float alpha = (.045f + shimmer * .15f) * (x < 270f ? 1f : .65f);
                Glow(vh, new Vector2(x, y), .6f + (i % 4) * .22f, new Color(1, .88f, .62f, alpha));
            }
        }

        private Vector2 P(Vector2 p)
        {
            // Maps a point whose y is measured down from the top of a 900-unit frame into rect
            // space, scaled by height/900; with rect.min at (0,0) and height 450, (323,182)
            // becomes (161.5,359).
            return rectTransform.rect.min + new Vector2(p.x, 900 - p.y) * rectTransform.rect.height / 900f;
        }

        private void Beam(VertexHelper vh, Vector2 top, Vector2 a, Vector2 b)
        {
            int i = vh.currentVertCount;
            vh.AddVert(P(top), new Color(1f, .83f, .54f, .025f), Vector2.zero);
            vh.AddVert(P(a), new Color(1f, .83f, .54f, 0f), Vector2.zero);
            vh.AddVert(P((a + b) * .5f), new Color(1f, .83f, .54f, .018f), Vector2.zero);
            vh.AddVert(P(b), new Color(1f, .83f, .54f, 0f), Vector2.zero);
            // Two triangles fan out from the top vertex; alpha is zero at the base corners and
            // small at the midpoint, so the beam fades toward its edges.
            vh.AddTriangle(i, i + 1, i + 2); vh.AddTriangle(i, i + 2, i + 3);
        }

        private void Glow(VertexHelper vh, Vector2 p, float radius, Color c)
        {
            int i = vh.currentVertCount;
            vh.AddVert(P(p), c, Vector2.zero);
            // Ring 12 falls on angle 2π, repeating ring 0 to close a fan of 12 triangles; rim
            // vertices sit at three times the radius with zero alpha.
            for (int ring = 0; ring <= 12; ring++)
            {
                float a = ring * Mathf.PI / 6f;
                Vector2 q = p + new Vector2(Mathf.Cos(a), Mathf.Sin(a)) * radius * 3f;
                vh.AddVert(P(q), new Color(c.r, c.g, c.b, 0f), Vector2.zero);
                if (ring > 0) vh.AddTriangle(i, i + ring, i + ring + 1);
            }
        }
    }
}
