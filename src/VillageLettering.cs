/*
 * Gives a TextMesh's renderer its own copy of the font material with a lettering shader and keeps
 * that copy's texture on the font atlas. Refresh fills the atlas with the text's glyphs, and while
 * the component is enabled the textureRebuilt handler swaps in the new atlas after each rebuild.
 */
using UnityEngine;

namespace Zalmevel.CentralHub
{
    public sealed class VillageLettering : MonoBehaviour
    {
        private Material ink;

        void OnEnable() { Refresh(); Font.textureRebuilt += Rebuilt; }

        private void Rebuilt(Font changed)
        {
            // Only reacts when the rebuilt font is this TextMesh's font and the copy already
            // exists.
            if (GetComponent<TextMesh>()?.font == changed && ink != null) ink.mainTexture = changed.material.mainTexture;
        }

        public void Refresh()
        {
            var text = GetComponent<TextMesh>();
            if (text?.font == null) return;
            text.font.RequestCharactersInTexture(text.text, 64, FontStyle.Normal);
            // The copy is made once and reused; OnDestroy destroys it.
            if (ink == null) ink = new Material(text.font.material) { shader = Resources.Load<Shader>("Shaders/VillageLettering") };
            ink.mainTexture = text.font.material.mainTexture;
            GetComponent<Renderer>().sharedMaterial = ink;
        }

        void OnDisable() { Font.textureRebuilt -= Rebuilt; }
        void OnDestroy() { if (ink != null) Destroy(ink); }
    }
}
