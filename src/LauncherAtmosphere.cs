/*
 * Draws an animated overlay on a UI graphic: a dark horizontal gradient, fading bands, drifting
 * glow particles and a pulsing line of lights. It also slowly pans an attached landscape image.
 * Update advances a shared clock unless reducedMotion is set, recomputes the landscape crop with
 * CoverUV and marks the mesh dirty so OnPopulateMesh rebuilds it every frame.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub {
public sealed class LauncherAtmosphere : MaskableGraphic {
    public bool reducedMotion;
    public RawImage landscape;
    private float clock;
    /// <summary>
    /// The overlay ignores raycasts so clicks reach the controls beneath it.
    /// </summary>
    protected override void Awake() { base.Awake(); raycastTarget = false; }
    private void Update() {
        // Unscaled time keeps the animation running while timeScale is zero; with reducedMotion
        // the clock holds still, freezing pan and particles.
        if (!reducedMotion) clock += Time.unscaledDeltaTime;
        if (landscape != null) {
            Vector2 s = landscape.rectTransform.rect.size;
            // A zero-sized rect is skipped to avoid dividing by zero in the aspect ratio.
            if (s.x > 0 && s.y > 0) landscape.uvRect = CoverUV(s.x / s.y,
                (float)landscape.texture.width / landscape.texture.height, clock);
        }
        if (!reducedMotion) SetVerticesDirty();
    }

    /// <summary>
    /// Example: viewport 16:9 (1.778) and image 2.0 give scaleX 0.889 and scaleY 1; x then swings
    /// between about 0.038 and 0.073 over roughly 180 seconds, while y stays centred.
    /// </summary>
    public static Rect CoverUV(float viewportAspect, float imageAspect, float time) {
        // The photograph is deliberately larger than its viewport. Its
        // continuously changing anchor creates a gentle Ken Burns pan.
        float scaleX = Mathf.Min(1f, viewportAspect / imageAspect);
        float scaleY = Mathf.Min(1f, imageAspect / viewportAspect);
        return new Rect(
            (1f - scaleX) * (.5f + .16f * Mathf.Sin(time * .035f)),
            (1f - scaleY) / 2f, scaleX, scaleY);
    }

    protected override void OnPopulateMesh(VertexHelper vh) {
        vh.Clear();
        float w = rectTransform.rect.width, h = rectTransform.rect.height;
        // One full-size quad goes from alpha 0.83 on the left to 0.18 on the right.
        Quad(vh, 0, 0, w, h, new Color(.015f,.040f,.045f,.83f), new Color(.015f,.040f,.045f,.18f));
        // Fourteen bands, each 31 units tall at 30-unit steps so neighbours overlap by one, fade
        // from alpha 0.65 at the bottom to 0.
        for (int i = 0; i < 14; i++) {
            float y = i*30, a = Mathf.Lerp(.65f, 0, i/13f);
            Quad(vh, 0, y, w, 31, new Color(.015f,.040f,.045f,a), new Color(.015f,.040f,.045f,a));
        }
        for (int i = 0; i < 45; i++) {
            // Particles wrap across the width, drifting 3 to 6 units per second depending on i %
            // 4.
            float x = Mathf.Repeat(i * 173.43f + clock * (3 + i % 4), w);
            // Heights stay between 260 and h minus 40 when the rect is taller than 300, with a
            // sine wobble of up to 18 units.
            float y = 260 + Mathf.Repeat(i * 83.17f + Mathf.Sin(clock*.23f + i) * 18, h - 300);
            // Alpha flickers between 0 and 0.7.
            float flicker = .35f + .35f * Mathf.Sin(clock * .8f + i * 1.7f);
            Glow(vh, new Vector2(x, y), 3 + i % 3, new Color(1, .79f, .36f, flicker));
        }
        for (int i = 0; i < 70; i++) {
            // Seventy points span 48% to 97% of the width along a gentle sine curve.
            float t = i / 69f; float x = w * (.48f + t * .49f);
            float y = h * .49f + Mathf.Sin(t*7)*27 + t*30;
            // Raising a clamped sine to the sixth power leaves short bright peaks that travel
            // along the line as the clock runs.
            float pulse = Mathf.Pow(Mathf.Max(0, Mathf.Sin(t*8 - clock*.65f)), 6);
            Glow(vh, new Vector2(x,y), 1.2f + pulse*2f, new Color(1,.83f,.49f,.15f + pulse*.45f));
        }
    }

    /// <summary>
    /// Adds four vertices and two triangles, offset by rect.min because mesh coordinates are
    /// relative to the pivot.
    /// </summary>
    private void Quad(VertexHelper vh, float x, float y, float w, float h, Color left, Color right) {
        int i = vh.currentVertCount; Vector2 o = rectTransform.rect.min;
        vh.AddVert(o + new Vector2(x,y), left, Vector2.zero);
        vh.AddVert(o + new Vector2(x+w,y), right, Vector2.zero);
        vh.AddVert(o + new Vector2(x+w,y+h), right, Vector2.zero);
        vh.AddVert(o + new Vector2(x,y+h), left, Vector2.zero);
        vh.AddTriangle(i,i+1,i+2); vh.AddTriangle(i,i+2,i+3);
    }
    /// <summary>
    /// Builds a triangle fan: a tinted center and 11 rim vertices at three times the radius with
    /// alpha 0, the last repeating the first angle to close 10 triangles.
    /// </summary>
    private void Glow(VertexHelper vh, Vector2 p, float radius, Color tint) {
        int center = vh.currentVertCount; p += rectTransform.rect.min;
        vh.AddVert(p,tint,Vector2.zero);
        for (int i = 0; i <= 10; i++) {
            float a = i * Mathf.PI * 2 / 10;
            vh.AddVert(p + new Vector2(Mathf.Cos(a),Mathf.Sin(a)) * radius * 3, new Color(tint.r,tint.g,tint.b,0),Vector2.zero);
            if (i > 0) vh.AddTriangle(center, center + i, center + i + 1);
        }
    }
}
}
