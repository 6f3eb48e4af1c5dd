/*
 * Defines the serializable TripMemory record and stores photos for it. Import validates an image,
 * decodes it, scales it so the longest side is at most 2048, and writes a PNG with a GUID name
 * into a MemoryPhotos folder beside the preferences file. It returns that name, which Load later
 * accepts. NativeMemoryPicker asks a native library for file paths, and OwnedMemoryTexture
 * destroys its texture together with its GameObject.
 */
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Rendering;

namespace Zalmevel.CentralHub
{
    /// <summary>One visual section of a chronological trip archive.</summary>
    [Serializable]
    public sealed class TripMemory
    {
        public bool favorite;
        public bool layoutMigrated;
        public string bookId = "", video = "", title = "New trip memory", note = "", photo = "", created = "";
        public System.Collections.Generic.List<MemoryMedia> items = new System.Collections.Generic.List<MemoryMedia>();
    }

    public sealed class MemoryPhotoStore
    {
        readonly string directory;
        public MemoryPhotoStore(string preferencesPath) { directory = Path.Combine(Path.GetDirectoryName(preferencesPath), "MemoryPhotos"); }

        public string Import(string source)
        {
            var info = new FileInfo(source); string extension = info.Extension.ToLowerInvariant();
            // The existence, 32 MB size and extension checks run before any bytes are read.
            if (!info.Exists || info.Length > 32L * 1024 * 1024 || (extension != ".png" && extension != ".jpg" && extension != ".jpeg" && extension != ".heic" && extension != ".heif")) throw new IOException("Choose a PNG, JPEG, or HEIC under 32 MB.");

            var source2D = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            try
            {
                if (!source2D.LoadImage(File.ReadAllBytes(source))) throw new IOException("This image could not be decoded.");
                if (source2D.width > 12000 || source2D.height > 12000) throw new IOException("This image is too large. Choose one under 12,000 pixels per side.");
                // Only shrinks, never enlarges: a 4000 × 3000 image gives factor 0.512 and becomes
                // 2048 × 1536.
                float factor = Mathf.Min(1f, 2048f / Mathf.Max(source2D.width, source2D.height));
                int width = Mathf.Max(1, (int)(source2D.width * factor)), height = Mathf.Max(1, (int)(source2D.height * factor));
                // Scaling happens on the GPU through a temporary render texture. ReadPixels reads
                // from the active render texture, so the target is made active and the prior one
                // is restored in the finally block.
                RenderTexture target = RenderTexture.GetTemporary(width, height, 0);
                RenderTexture prior = RenderTexture.active; Texture2D readable = null;
                try
                {
                    Graphics.Blit(source2D, target); RenderTexture.active = target;
                    // RGB24 drops the alpha channel, so the saved PNG is opaque.
                    readable = new Texture2D(target.width, target.height, TextureFormat.RGB24, false);
                    readable.ReadPixels(new Rect(0, 0, target.width, target.height), 0, 0); readable.Apply();
                    Directory.CreateDirectory(directory);
                    // 32 hex digits plus ".png" makes 36 characters, which is the exact length
                    // Load requires.
                    string asset = Guid.NewGuid().ToString("N") + ".png";
                    File.WriteAllBytes(Path.Combine(directory, asset), readable.EncodeToPNG());
                    return asset;
                }
                finally { RenderTexture.active = prior; RenderTexture.ReleaseTemporary(target); if (readable != null) UnityEngine.Object.Destroy(readable); }
            }
            finally { UnityEngine.Object.Destroy(source2D); }
        }

        public Texture2D Load(string name)
        {
            // Accepts only names shaped like Import's output, so a name cannot point outside the
            // photo directory.
            if (string.IsNullOrEmpty(name) || name.Length != 36 || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(name), "N", out _) || Path.GetExtension(name) != ".png") return null;
            string path = Path.Combine(directory, name);
            if (!File.Exists(path)) return null;
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            // A read failure or an undecodable file falls through to destroying the texture and
            // returning null.
            try { if (texture.LoadImage(File.ReadAllBytes(path))) return texture; } catch (IOException) { }
            UnityEngine.Object.Destroy(texture); return null;
        }
    }

    public static class NativeMemoryPicker
    {
        [Serializable] sealed class Result { public string[] paths; }
        [DllImport("ZalmevelMemoryPicker")] static extern IntPtr ZalmevelMemoryPick();
        /// <summary>
        /// The native call returns UTF-8 JSON with a "paths" array, which JsonUtility maps onto
        /// Result.
        /// </summary>
        public static string[] Pick() { return JsonUtility.FromJson<Result>(Marshal.PtrToStringUTF8(ZalmevelMemoryPick())).paths; }
    }

    public sealed class OwnedMemoryTexture : MonoBehaviour
    {
        public Texture2D texture;
        void OnDestroy() { if (texture != null) Destroy(texture); }
    }
}
