/*
 * A serializable placement record for one photo or video on a memory page. Normalize repairs
 * stored values so the item, even when rotated, fits inside a 1210 × 400 area.
 */
using System;
using UnityEngine;

namespace Zalmevel.CentralHub
{
    [Serializable]
    public sealed class MemoryMedia
    {
        public string id = Guid.NewGuid().ToString("N"), photo = "", video = "", caption = "";
        public float x = 35, y = 20, width = 290, height = 270, rotation;

        public void Normalize()
        {
            if (string.IsNullOrEmpty(id)) id = Guid.NewGuid().ToString("N");
            caption = caption ?? ""; if (caption.Length > 180) caption = caption.Substring(0, 180);
            width = Clamp(width, 160, 500); height = Clamp(height, 145, 395);
            // Wraps rotation into -180..180 degrees and replaces NaN or infinity with 0.
            rotation = float.IsNaN(rotation) || float.IsInfinity(rotation) ? 0 : Mathf.Repeat(rotation + 180, 360) - 180;
            float a = Mathf.Abs(Mathf.Cos(rotation * Mathf.Deg2Rad)), b = Mathf.Abs(Mathf.Sin(rotation * Mathf.Deg2Rad));
            // minH and maxH are the rotated box heights at the minimum size and at the current
            // size. If maxH exceeds 400, both dimensions shrink toward their minimums by k. For
            // example, at 90° and width 500: k = 240/340 ≈ 0.71, so width becomes 400.
            float minH = 160 * b + 145 * a, maxH = width * b + height * a;
            if (maxH > 400) { float k = (400 - minH) / (maxH - minH); width = 160 + (width - 160) * k; height = 145 + (height - 145) * k; }
            float boxW = a * width + b * height, boxH = b * width + a * height;
            // Clamps the item's centre so that its rotated bounding box stays inside the area,
            // then converts back to a top-left position.
            x = Clamp(x + width / 2, boxW / 2, 1210 - boxW / 2) - width / 2;
            y = Clamp(y + height / 2, boxH / 2, 400 - boxH / 2) - height / 2;
        }
        /// <summary>
        /// A non-finite value falls back to the minimum rather than passing through Mathf.Clamp.
        /// </summary>
        static float Clamp(float value, float min, float max) { return float.IsNaN(value) || float.IsInfinity(value) ? min : Mathf.Clamp(value, min, max); }
    }
}
