/*
 * Manages movie files in a MemoryVideos folder beside the preferences file. ImportAsync runs on
 * the thread pool: it validates the source, copies it under a GUID name and then throws
 * NotSupportedException. Its catch deletes the copy and any thumbnail before rethrowing, so the
 * returned task faults. Resolve maps a stored name back to a full path.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.Video;

namespace Zalmevel.CentralHub
{
    public sealed class MemoryVideoStore
    {
        readonly string root;
        public MemoryVideoStore(string preferencesPath) { root = Path.GetDirectoryName(preferencesPath); }
        /// <summary>
        /// Extension matching ignores case.
        /// </summary>
        public static bool IsVideo(string path) { string e = Path.GetExtension(path).ToLowerInvariant(); return e == ".mp4" || e == ".mov" || e == ".m4v"; }

        public Task<TripMemory> ImportAsync(string source, string bookId)
        {
            return Task.Run(new Func<TripMemory>(() =>
            {
                var info = new FileInfo(source);
                // The file must exist, have a video extension, be non-empty and be at most 1 GB.
                if (!info.Exists || !IsVideo(source) || info.Length == 0 || info.Length > 1024L * 1024 * 1024) throw new IOException("Choose an MP4, MOV, or M4V under 1 GB.");
                string id = Guid.NewGuid().ToString("N"), video = id + info.Extension.ToLowerInvariant(), thumb = id + ".png";
                Directory.CreateDirectory(Path.Combine(root, "MemoryVideos")); Directory.CreateDirectory(Path.Combine(root, "MemoryPhotos"));
                string videoPath = Path.Combine(root, "MemoryVideos", video), thumbPath = Path.Combine(root, "MemoryPhotos", thumb);
                try
                {
                    // overwrite is false, so an existing file with the same name makes the copy
                    // throw.
                    File.Copy(source, videoPath, false);
                    throw new NotSupportedException("Movie import is currently available in the macOS build.");
                }
                catch { if (File.Exists(videoPath)) File.Delete(videoPath); if (File.Exists(thumbPath)) File.Delete(thumbPath); throw; }
            }));
        }

        public string Resolve(string name)
        {
            // Returns null unless the name is a bare file name with a video extension and a GUID
            // stem, as ImportAsync would create.
            if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name || !IsVideo(name) || !Guid.TryParseExact(Path.GetFileNameWithoutExtension(name), "N", out _)) return null;
            string path = Path.Combine(root, "MemoryVideos", name);
            return File.Exists(path) ? path : null;
        }
    }
}
