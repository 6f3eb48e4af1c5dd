// Stands in for the ZALMEVEL maps service (maps.zalmevel.example): native session, style, areas, coverage, versions, place search, tiles, sprites, fonts.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class MapsService
{
    const string Host = "maps.zalmevel.example", Origin = "https://" + Host;
    static readonly TimeSpan SessionLife = TimeSpan.FromHours(12);
    static readonly ConcurrentDictionary<string, (ServerUser user, DateTime expires)> sessions = new();

    static readonly Dictionary<string, string> StateNames = new() { ["WI"] = "Wisconsin", ["MI"] = "Michigan", ["MN"] = "Minnesota" };
    sealed record TileSet(Regex path, int minZoom, int maxZoom);
    sealed record Place(string name, string kind, string county, string state, double lat, double lon)
    {
        public string Label => name + " · " + (kind is "town" or "city" or "lake" or "forest" ? county + " County, " : "") + state;
    }

    public static void Map(WebApplication app, string dataDir)
    {
        string dir = Path.Combine(dataDir, "maps");
        string style = File.ReadAllText(Path.Combine(dir, "style.json")), areas = File.ReadAllText(Path.Combine(dir, "areas.json"));
        var coverage = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "coverage.json")))!;
        var places = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "places.json")))!.AsArray()
            .Select(p => new Place((string)p[0], (string)p[1], (string)p[2], (string)p[3], (double)p[4], (double)p[5])).ToArray();
        var spriteColours = JsonNode.Parse(File.ReadAllText(Path.Combine(dir, "sprite.json")))!.AsObject().Select(p => (p.Key, (string)p.Value)).ToArray();
        var styleDoc = JsonNode.Parse(style)!; var areaDoc = JsonNode.Parse(areas)!.AsObject();

        // Tile sets: every source of the style and each area's override, plus the route sources the client adds itself.
        var tileSets = new List<TileSet>();
        void AddSet(JsonNode tiles, int min, int max) { foreach (var t in tiles.AsArray()) tileSets.Add(new TileSet(TilePattern((string)t), min, max)); }
        foreach (var src in styleDoc["sources"]!.AsObject())
        {
            int min = (int?)src.Value["minzoom"] ?? 0, max = (int?)src.Value["maxzoom"] ?? 14;
            if (src.Value["tiles"] != null) AddSet(src.Value["tiles"], min, max);
            foreach (var area in areaDoc)
                if (area.Value["sourceOverrides"]?[src.Key] is JsonObject o && o["tiles"] != null) AddSet(o["tiles"], (int?)o["minzoom"] ?? min, (int?)o["maxzoom"] ?? max);
        }
        foreach (var set in new[] { "/tiles/riding/", "/tiles/released/", "/api/mobile/map/tiles/rides/" }) tileSets.Add(new TileSet(TilePattern(Origin + set + "{z}/{x}/{y}.pbf"), 0, 14));

        // Fonts the style names; a glyph request must name only these.
        var fonts = new HashSet<string>(styleDoc["layers"]!.AsArray().Select(l => l["layout"]?["text-font"]).OfType<JsonArray>().SelectMany(a => a.Select(f => (string)f)), StringComparer.Ordinal);

        // The published revision is derived from the content of the data it describes.
        var versions = new JsonObject();
        foreach (var (name, text) in new[] { ("style", style), ("areas", areas), ("coverage", coverage.ToJsonString()), ("places", File.ReadAllText(Path.Combine(dir, "places.json"))) })
            versions[name] = Hash(text);
        string revision = Hash(string.Join("|", versions.Select(v => (string)v.Value)));
        string versionsJson = new JsonObject { ["revision"] = revision, ["style"] = "outdoors-style-v3", ["areas"] = "zalmevel-outdoors-wisconsin-v7-20261108", ["datasets"] = versions }.ToJsonString();

        // Sprite sheet: one 16-pixel square per icon in a row, in the colour the data gives it.
        var sprites = new Dictionary<string, (byte[] body, string type)>();
        foreach (var ratio in new[] { 1, 2 })
        {
            int size = 16 * ratio; var index = new JsonObject();
            for (int i = 0; i < spriteColours.Length; i++) index[spriteColours[i].Key] = new JsonObject { ["x"] = i * size, ["y"] = 0, ["width"] = size, ["height"] = size, ["pixelRatio"] = ratio };
            string suffix = ratio == 1 ? "" : "@2x";
            sprites["outdoors" + suffix + ".json"] = (Encoding.UTF8.GetBytes(index.ToJsonString()), "application/json");
            // Each icon square holds only a filled disc in the icon's data colour, ringed in white
            // and transparent outside, rather than pictorial icon artwork; at ratio 2 the square
            // is 32 pixels, the disc radius is 15.5 and the white ring is 3 pixels wide.
            sprites["outdoors" + suffix + ".png"] = (StubPng.Encode(size * spriteColours.Length, size, (x, y) =>
            {
                int cx = x % size, cy = y; double r = size / 2.0 - .5, d = Math.Sqrt((cx - r) * (cx - r) + (cy - r) * (cy - r));
                return d > r ? 0u : d > r - 1.5 * ratio ? 0xFFFFFFFFu : StubPng.Rgb(spriteColours[x / size].Item2);
            }), "image/png");
        }

        app.MapPost("/accounts/zalmevel/native-session/", (HttpContext c) =>
        {
            var auth = (string)c.Request.Headers.Authorization ?? "";
            var user = auth.StartsWith("Bearer ", StringComparison.Ordinal) ? AuthService.TakeTicket(auth.Substring(7).Trim(), "maps") : null;
            if (user == null) return Results.Json(new { detail = "The Maps ticket is missing, used or expired." }, statusCode: 401);
            if (!Active(user)) return Results.Json(new { detail = "This account has no active Maps subscription." }, statusCode: 403);
            foreach (var old in sessions.Where(s => s.Value.expires < DateTime.UtcNow).ToArray()) sessions.TryRemove(old.Key, out _);
            string id = RandomNumberGenerator.GetHexString(32, true);
            sessions[id] = (user, DateTime.UtcNow + SessionLife);
            c.Response.Cookies.Append("sessionid", id, new CookieOptions { Path = "/", HttpOnly = true, Secure = true, SameSite = SameSiteMode.Lax, MaxAge = SessionLife });
            return Results.Json(new { username = user.Username, expires_in = (int)SessionLife.TotalSeconds });
        }).RequireHost(Host);

        app.MapGet("/osm/assets/zalmevel-outdoors-routes-20261106/outdoors-style-v3.json", () => Results.Text(style, "application/json")).RequireHost(Host);
        app.MapGet("/osm/assets/zalmevel-outdoors-wisconsin-v7-20261108/areas.json", () => Results.Text(areas, "application/json")).RequireHost(Host);
        app.MapGet("/api/mobile/map/versions", () => Results.Text(versionsJson, "application/json")).RequireHost(Host);

        app.MapGet("/api/map/coverage", (HttpContext c, string band) =>
        {
            if (!Signed(c)) return Denied();
            band = (band ?? "state").Trim().ToLowerInvariant();
            var features = coverage["features"]!.AsArray().Where(f => (string)f["properties"]!["band"] == band).Select(f => f.DeepClone()).ToArray();
            if (features.Length == 0) return Results.Json(new { error = "Unknown coverage band." }, statusCode: 400);
            return Results.Text(new JsonObject { ["type"] = "FeatureCollection", ["features"] = new JsonArray(features) }.ToJsonString(), "application/geo+json");
        }).RequireHost(Host);

        app.MapPost("/api/mobile/navigation/search", async (HttpContext c) =>
        {
            string query;
            try { query = (string)JsonNode.Parse(await new StreamReader(c.Request.Body).ReadToEndAsync())?["query"]; }
            catch (Exception e) when (e is JsonException or InvalidOperationException) { return Results.Json(new { message = "The search request could not be read." }, statusCode: 400); }
            query = Regex.Replace(query ?? "", "\\s+", " ").Trim();
            if (query.Length == 0) return Results.Json(new { places = Array.Empty<object>(), message = "Enter a town, lake, trail or latitude, longitude." }, statusCode: 400);
            if (query.Length > 120) query = query.Substring(0, 120);
            var found = new List<object>();
            // "lat, lon" is answered as that point.
            var point = Regex.Match(query, "^(-?\\d{1,2}(?:\\.\\d+)?)\\s*[, ]\\s*(-?\\d{1,3}(?:\\.\\d+)?)$");
            if (point.Success && double.TryParse(point.Groups[1].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lat) &&
                double.TryParse(point.Groups[2].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out double lon) && Math.Abs(lat) <= 85 && Math.Abs(lon) <= 180)
                found.Add(new { label = lat.ToString("F5", CultureInfo.InvariantCulture) + ", " + lon.ToString("F5", CultureInfo.InvariantCulture), kind = "coordinate", point = new[] { lon, lat } });
            // Every word of the query must begin a word of the place (name, county, state); the last may be partial.
            var words = Words(query);
            found.AddRange(places.Select(p => (p, text: Words(p.name + " " + p.county + " county " + p.state + " " + StateNames.GetValueOrDefault(p.state) + " " + p.kind)))
                .Where(x => words.Length > 0 && words.All(w => x.text.Any(t => t.StartsWith(w, StringComparison.Ordinal))))
                .OrderBy(x => x.p.name.StartsWith(query, StringComparison.OrdinalIgnoreCase) ? 0 : Words(x.p.name).Any(t => t.StartsWith(words[0], StringComparison.Ordinal)) ? 1 : 2)
                .ThenBy(x => x.p.name.Length).ThenBy(x => x.p.name, StringComparer.Ordinal).Take(10)
                .Select(x => (object)new { label = x.p.Label, kind = x.p.kind, county = x.p.county, state = x.p.state, point = new[] { x.p.lon, x.p.lat } }));
            return found.Count > 0 ? Results.Json(new { places = found }) : Results.Json(new { places = found, message = "No places match “" + query + "”." });
        }).RequireHost(Host);

        app.MapGet("/osm/assets/fonts/{fontstack}/{range}.pbf", (HttpContext c, string fontstack, string range) =>
        {
            if (!Signed(c)) return Denied();
            var stack = Uri.UnescapeDataString(fontstack).Split(',').Select(f => f.Trim()).ToArray();
            var r = Regex.Match(range, "^(\\d+)-(\\d+)$");
            if (!stack.All(fonts.Contains) || !r.Success || !int.TryParse(r.Groups[1].Value, out int start) || start % 256 != 0 || start > 65280 || r.Groups[2].Value != (start + 255).ToString())
                return Results.NotFound();
            // A glyph PBF holding the stack name and range; this service publishes no glyph bitmaps.
            return Results.Bytes(Glyphs(string.Join(", ", stack), range), "application/x-protobuf");
        }).RequireHost(Host);

        app.MapGet("/osm/assets/sprites/{file}", (HttpContext c, string file) =>
            !Signed(c) ? Denied() : sprites.TryGetValue(file, out var s) ? Results.Bytes(s.body, s.type) : Results.NotFound()).RequireHost(Host);

        // Tiles of every known set: vector tiles with no features, which are valid (empty) bodies.
        app.MapGet("/{**path}", (HttpContext c) =>
        {
            string path = c.Request.Path.Value ?? "";
            foreach (var set in tileSets)
            {
                var m = set.path.Match(path);
                if (!m.Success) continue;
                if (!Signed(c)) return Denied();
                int z = int.Parse(m.Groups[1].Value), x = int.Parse(m.Groups[2].Value), y = int.Parse(m.Groups[3].Value);
                if (z < set.minZoom || z > set.maxZoom || x >= 1 << z || y >= 1 << z) return Results.NotFound();
                c.Response.Headers.CacheControl = "private, max-age=3600";
                return Results.Bytes(Array.Empty<byte>(), "application/x-protobuf");
            }
            return Results.NotFound();
        }).RequireHost(Host);
    }

    static bool Active(ServerUser user) => user.Sites != null && user.Sites.TryGetValue("maps", out var s) && s.Linked && s.Active;

    static bool Signed(HttpContext c) =>
        c.Request.Cookies.TryGetValue("sessionid", out var id) && id != null && sessions.TryGetValue(id, out var s) && s.expires > DateTime.UtcNow && Active(s.user);

    static IResult Denied() => Results.Json(new { detail = "Authentication credentials were not provided." }, statusCode: 401);

    static Regex TilePattern(string template) =>
        new Regex("^" + Regex.Escape(new Uri(template.Replace("{z}", "Z").Replace("{x}", "X").Replace("{y}", "Y")).AbsolutePath)
            .Replace("/Z/X/Y", "/(\\d{1,2})/(\\d{1,7})/(\\d{1,7})") + "$", RegexOptions.CultureInvariant);

    static string[] Words(string text) => Regex.Split(text.ToLowerInvariant().Replace("'", ""), "[^\\p{L}\\p{N}]+").Where(w => w.Length > 0).ToArray();

    static string Hash(string text) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).Substring(0, 16).ToLowerInvariant();

    // glyphs { stacks (1) { name (1), range (2) } }
    static byte[] Glyphs(string name, string range)
    {
        var stack = new MemoryStream(); Field(stack, 1, Encoding.UTF8.GetBytes(name)); Field(stack, 2, Encoding.UTF8.GetBytes(range));
        var body = new MemoryStream(); Field(body, 1, stack.ToArray()); return body.ToArray();
        static void Field(Stream s, int number, byte[] value)
        {
            s.WriteByte((byte)(number << 3 | 2));
            for (uint n = (uint)value.Length; ; n >>= 7) { if (n < 0x80) { s.WriteByte((byte)n); break; } s.WriteByte((byte)(n & 0x7F | 0x80)); }
            s.Write(value);
        }
    }
}
