/*
 * Builds the list of resource URLs that an offline region needs from a map style document and a
 * geographic box, for detail levels up to a chosen zoom. Create walks each source of the style and
 * adds GeoJSON data links and the tile addresses that cover the box. It then adds the sprite files
 * and the glyph ranges for every font stack that a layer uses. Each URL goes through Canonical,
 * which admits only https on one map host, with the default port and no user info. A shared
 * seen-set drops duplicates after canonicalization, and Add throws once the list grows past Limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Zalmevel.CentralHub
{
    public sealed class HubOfflinePlan
    {
        public readonly List<string> urls = new List<string>();
        public const int Limit = 30000;
        /// <summary>
        /// Rough size at 40 KiB per resource: 1,000 URLs give 40,960,000 bytes. The long literals
        /// keep the product from overflowing int.
        /// </summary>
        public long EstimatedBytes => urls.Count * 40L * 1024L;
        public static string Canonical(string url)
        {
            var u = new Uri(url);
            if (u.Scheme != "https" || u.Host != "maps.zalmevel.example" || !u.IsDefaultPort || !string.IsNullOrEmpty(u.UserInfo))
                throw new InvalidOperationException("Offline regions only accept self-hosted ZALMEVEL map resources.");
            return u.AbsoluteUri;
        }

        public static HubOfflinePlan Create(string fullStyle, HubMapBounds bounds, int maxZoom)
        {
            if (bounds == null || !bounds.Valid || maxZoom < 10 || maxZoom > 16)
                throw new ArgumentException("Choose a smaller map area and a detail level from 10 to 16.");
            var plan = new HubOfflinePlan();
            var seen = new HashSet<string>(StringComparer.Ordinal);
            void Add(string u)
            {
                u = Canonical(u); if (seen.Add(u)) plan.urls.Add(u);
                // The check runs after the add, so exactly Limit URLs are allowed and the next new
                // one throws. Duplicates never reach the list, so they don't count.
                if (plan.urls.Count > Limit) throw new InvalidOperationException("This region is too large. Select a smaller area or lower detail.");
            }
            var style = JObject.Parse(fullStyle);
            foreach (var source in ((JObject)style["sources"]).Properties().Select(x => (JObject)x.Value))
            {
                // A source that still points to a url instead of listing tiles or data must be
                // expanded before planning.
                if (source["url"] != null) throw new InvalidOperationException("The map source must be resolved before downloading.");
                // GeoJSON is fetched only when its data is a string link; inline data needs no
                // download.
                if ((string)source["type"] == "geojson") { if (source["data"]?.Type == JTokenType.String) Add((string)source["data"]); continue; }
                if (!(source["tiles"] is JArray tiles)) continue;
                var w = bounds.west; var e = bounds.east; var s = bounds.south; var n = bounds.north;
                // The box is narrowed to the source's own bounds, read in the order west, south,
                // east, north.
                if (source["bounds"] is JArray sourceBounds) { w = Math.Max(w, (double)sourceBounds[0]); s = Math.Max(s, (double)sourceBounds[1]); e = Math.Min(e, (double)sourceBounds[2]); n = Math.Min(n, (double)sourceBounds[3]); }
                if (w >= e || s >= n) continue;
                // Raster sources with 256-pixel tiles get one more zoom level. With maxZoom 14 and
                // no source maxzoom, they run to 15 instead of 14.
                int extraZoom = (string)source["type"] == "raster" && (int?)source["tileSize"] == 256 ? 1 : 0;
                for (int zoom = (int?)source["minzoom"] ?? 0, limit = Math.Min(maxZoom + extraZoom, (int?)source["maxzoom"] ?? 14); zoom <= limit; zoom++)
                {
                    int gridSize = 1 << zoom;
                    // Tile ranges are padded by one tile on each side and clamped to
                    // 0..gridSize-1. At zoom 3, a west edge at 2.4 tiles floors to 2 and starts at
                    // column 1.
                    var minX = Math.Max(0, (int)Math.Floor(HubMapCamera.X(w) * gridSize) - 1); var maxX = Math.Min(gridSize - 1, (int)Math.Floor(HubMapCamera.X(e) * gridSize) + 1);
                    var minY = Math.Max(0, (int)Math.Floor(HubMapCamera.Y(n) * gridSize) - 1); var maxY = Math.Min(gridSize - 1, (int)Math.Floor(HubMapCamera.Y(s) * gridSize) + 1);
                    // Only the first tile template is used. TMS sources flip the row, so at zoom 3
                    // row 2 becomes 8-1-2 = 5.
                    for (int x = minX; x <= maxX; x++) for (int y = minY; y <= maxY; y++) Add(((string)tiles[0]).Replace("{z}", zoom.ToString()).Replace("{x}", x.ToString()).Replace("{y}", ((string)source["scheme"] == "tms" ? gridSize - 1 - y : y).ToString()));
                }
            }
            if (style["sprite"]?.Type == JTokenType.String) { foreach (var suffix in new[] { ".json", ".png", "@2x.json", "@2x.png" }) Add((string)style["sprite"] + suffix); }
            var template = (string)style["glyphs"];
            if (template != null)
                foreach (var fonts in style["layers"].Select(x => x["layout"]?["text-font"]).OfType<JArray>().Where(x => x.All(f => f.Type == JTokenType.String)).Select(x => string.Join(",", x.Values<string>())).Distinct())
                    for (int r = 0; r < 65536; r += 256) Add(template.Replace("{fontstack}", Uri.EscapeDataString(fonts)).Replace("{range}", r + "-" + (r + 255)));
            return plan;
        }
    }
}
