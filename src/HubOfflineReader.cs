/*
 * Serves the decrypted resources of one saved region. The constructor decrypts and checks the
 * manifest with a private copy of the package key. Read returns a resource only if its canonical
 * URL is listed in that manifest, and it keeps request counters and the last error. Reads,
 * MissingUrls and Dispose all lock on the key array, and Dispose zeroes that array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace Zalmevel.CentralHub
{
    public sealed class HubOfflineReader : IDisposable
    {
        readonly string directory, id;
        readonly byte[] key;
        readonly HashSet<string> urls;
        public readonly HubOfflineManifest Manifest;
        readonly List<string> missingUrls = new List<string>();
        public string[] MissingUrls { get { lock (key) return missingUrls.ToArray(); } }
        public HubOfflineReader(string root, HubOfflineRegion region, byte[] packageKey)
        {
            // The id must be a 32-digit hex Guid, so it holds no path separators when it names a
            // folder.
            if (region == null || !Guid.TryParseExact(region.id, "N", out _)) throw new InvalidDataException("Invalid saved region.");
            directory = Path.Combine(root, region.id); id = region.id; key = (byte[])packageKey.Clone();
            try
            {
                var bytes = HubOfflineCipher.Decrypt(File.ReadAllBytes(Path.Combine(directory, "manifest.nhe")), key, id + "/manifest");
                try { Manifest = JsonConvert.DeserializeObject<HubOfflineManifest>(System.Text.Encoding.UTF8.GetString(bytes)); }
                finally { Array.Clear(bytes, 0, bytes.Length); }
                if (Manifest?.schema != 1 || Manifest.urls == null) throw new InvalidDataException("Invalid saved region manifest.");
                urls = new HashSet<string>(Manifest.urls, StringComparer.Ordinal);
            }
            catch { Array.Clear(key, 0, key.Length); throw; }
        }
        public int Requests { get; private set; }
        public int Missing { get; private set; }
        public string Error { get; private set; }
        public byte[] Read(string url)
        {
            lock (key)
            try
            {
                Requests++; Error = null; url = HubOfflinePlan.Canonical(url);
                // Missing counts every unknown URL, but only the first 16 are kept for
                // MissingUrls.
                if (!urls.Contains(url)) { Missing++; if (missingUrls.Count < 16) missingUrls.Add(url); return null; }
                return HubOfflineCipher.Decrypt(File.ReadAllBytes(Path.Combine(directory, HubOfflineCipher.Hash(url) + ".nhe")), key, id + "/" + url);
            }
            catch (Exception e) { Error = e is System.Security.Cryptography.CryptographicException ? e.Message : "A saved map resource is missing or unavailable. Download the region again."; return null; }
        }
        public void Dispose() { lock (key) Array.Clear(key, 0, key.Length); }
    }
}
