/*
 * Shows a texture in a RawImage and crops it through uvRect so it fills the frame without
 * stretching. The crop is recomputed on resize and when the atlas layout calls RefreshCrop.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    /// <summary>Shows a club portrait inside the built frame.</summary>
    public sealed class HubClubProfilePicture : MonoBehaviour
    {
        public RawImage image;

        public void Set(Texture2D t)
        {
            if (t == null || image == null) return;
            image.texture = t;
            image.color = Color.white;
            RefreshCrop();
            foreach (Text text in GetComponentsInChildren<Text>())
                if (text.fontSize != 9) text.gameObject.SetActive(false);
        }

        public void RefreshCrop()
        {
            if (image == null || image.texture == null) return;
            // A frame of 400x200 (ratio 2) showing a 1000x1000 texture (ratio 1) gets a uvRect of
            // height 0.5 at y 0.25, which shows the middle half. Clamping the height to 1 avoids
            // dividing by zero.
            float frame = image.rectTransform.rect.width / Mathf.Max(1f, image.rectTransform.rect.height);
            float tex = image.texture.width / (float)image.texture.height;
            image.uvRect = tex > frame
                ? new Rect((1f - frame / tex) / 2f, 0f, frame / tex, 1f)
                : new Rect(0f, (1f - tex / frame) / 2f, 1f, tex / frame);
        }

        private void OnRectTransformDimensionsChange() => RefreshCrop();
    }
}
