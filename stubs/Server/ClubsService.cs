// Stands in for the ZALMEVEL clubs service (clubs.zalmevel.net): hub session, club directory, events, documents, pictures.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

/// <summary>
/// Builds a fixed set of clubs from a JSON data file at startup and serves them as a hub API
/// restricted to one host. A client first posts a ticket, which is redeemed through AuthService, to
/// open a session. The random token goes into a shared dictionary with an expiry, and the listing,
/// detail, file and image routes check it through Signed, which also looks up the user's club
/// roles. Each club's texts, services, dates and document contents come from a SHA-256 of its slug,
/// so the same data file gives the same clubs, with dates counted back or forward from today. Lists
/// are returned in pages with a next_page number that is 0 on the last page. Cover and logo PNGs
/// are drawn on first request and cached per club and kind.
/// </summary>
public static class ClubsService
{
    const string Host = "clubs.zalmevel.net";
    static readonly JsonSerializerOptions Json = new() { IncludeFields = true, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };
    static readonly ConcurrentDictionary<string, (ServerUser user, DateTime expires)> sessions = new();
    static readonly ConcurrentDictionary<string, byte[]> pictures = new();

    public sealed class Services { public bool memberships, events, documents, trails; }
    public sealed class Membership { public string id, name, price, period, description, type, online_enrollment, join_url; public string[] benefits; }
    public sealed class Event { public string id, name, summary, description, date, time, timezone, location, type, status, visibility, updated_at; }
    public sealed class Document
    {
        public string id, title, description, category, visibility, updated_at, expiration, filename, content_type, sha256, file_path;
        public int version; public long bytes;
        [JsonIgnore] public byte[] content;
    }
    public sealed class Club
    {
        public string id, slug, name, summary, county, role, status, updated_at, about, membership_note;
        public string profile_path, tagline, why_join, website_url, public_email, public_phone, image_alt, image_revision, state, riding_area;
        public double? lat, lon;
        public string[] tags, activities;
        public Services services;
        public Membership[] membership_options;
        public bool image_illustrative, is_mine, can_manage, confirmed;
        [JsonIgnore] public Event[] events; [JsonIgnore] public Document[] documents; [JsonIgnore] public uint colour;
        public Club Copy() => (Club)MemberwiseClone();
    }

    public static void Map(WebApplication app, string dataDir)
    {
        var data = JsonNode.Parse(File.ReadAllText(Path.Combine(dataDir, "clubs", "clubs.json")))!;
        int pageSize = (int)data["page_size"], eventPage = (int)data["event_page_size"], documentPage = (int)data["document_page_size"], lifetime = (int)data["session_seconds"];
        var clubs = Build(data);
        var byId = clubs.ToDictionary(c => c.id);
        // members: username -> slug -> role
        var members = data["members"]!.AsObject().ToDictionary(u => u.Key, u => u.Value!.AsArray().ToDictionary(m => (string)m[0], m => (string)m[1]));
        string synced = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        var api = app.MapGroup("/api/v1/hub").RequireHost(Host);
        api.MapPost("/session/", (HttpContext c) =>
        {
            var user = AuthService.TakeTicket(Bearer(c), "beta");
            if (user == null) return Problem(401, "The Central Hub ticket is missing, used or expired.");
            if (!Allowed(user)) return Problem(403, "This ZALMEVEL account does not include Clubs.");
            foreach (var old in sessions.Where(s => s.Value.expires < DateTime.UtcNow).ToArray()) sessions.TryRemove(old.Key, out _);
            string token = RandomNumberGenerator.GetHexString(32, true);
            sessions[token] = (user, DateTime.UtcNow.AddSeconds(lifetime));
            return Results.Json(new { token, expires_in = lifetime, username = user.Username });
        });
        api.MapPost("/session/logout/", (HttpContext c) => sessions.TryRemove(Bearer(c) ?? "", out _) ? Results.NoContent() : Problem(401, "Invalid token."));

        api.MapGet("/clubs/", (HttpContext c) => Signed(c, (user, mine) =>
            Page(c, clubs, pageSize, rows => new { clubs = rows.Select(r => View(r, mine, false)).ToArray(), synced_at = synced, count = clubs.Length })));
        api.MapGet("/clubs/{id}/", (HttpContext c, string id) => Signed(c, (user, mine) =>
            byId.TryGetValue(id, out var club) ? Results.Json(View(club, mine, true), Json) : Problem(404, "Not found.")));
        api.MapGet("/clubs/{id}/events/", (HttpContext c, string id) => Signed(c, (user, mine) =>
            !byId.TryGetValue(id, out var club) || !club.services.events ? Problem(404, "Not found.") :
            Page(c, club.events.Where(e => e.visibility == "public" || mine.ContainsKey(club.slug)).ToArray(), eventPage, rows => new { events = rows })));
        api.MapGet("/clubs/{id}/documents/", (HttpContext c, string id) => Signed(c, (user, mine) =>
            !byId.TryGetValue(id, out var club) || !club.services.documents ? Problem(404, "Not found.") :
            Page(c, club.documents.Where(d => d.visibility == "public" || mine.ContainsKey(club.slug)).ToArray(), documentPage, rows => new { documents = rows })));
        api.MapGet("/clubs/{id}/documents/{doc}/file/", (HttpContext c, string id, string doc) => Signed(c, (user, mine) =>
        {
            var d = byId.TryGetValue(id, out var club) && club.services.documents ? club.documents.FirstOrDefault(x => x.id == doc) : null;
            if (d == null || d.visibility != "public" && !mine.ContainsKey(club.slug)) return Problem(404, "Not found.");
            return Results.File(d.content, d.content_type, d.filename);
        }));
        api.MapGet("/clubs/{id}/image/{kind}/", (HttpContext c, string id, string kind) => Signed(c, (user, mine) =>
            !byId.TryGetValue(id, out var club) || kind is not ("cover" or "logo") ? Problem(404, "Not found.") :
            Results.Bytes(pictures.GetOrAdd(id + ":" + kind, _ => kind == "cover" ? Cover(club) : Logo(club)), "image/png")));

        Club View(Club club, Dictionary<string, string> mine, bool detail)
        {
            var v = club.Copy();
            if (mine.TryGetValue(club.slug, out var role)) { v.is_mine = v.confirmed = true; v.role = role; v.can_manage = role == "officer"; }
            if (!detail) { v.about = v.membership_note = null; v.membership_options = null; }
            return v;
        }

        IResult Signed(HttpContext c, Func<ServerUser, Dictionary<string, string>, IResult> answer)
        {
            if (!sessions.TryGetValue(Bearer(c) ?? "", out var s) || s.expires < DateTime.UtcNow) return Problem(401, "Invalid token.");
            if (!Allowed(s.user)) return Problem(403, "This ZALMEVEL account no longer includes Clubs.");
            return answer(s.user, members.TryGetValue(s.user.Username ?? "", out var m) ? m : new Dictionary<string, string>());
        }
    }

    static IResult Page<T>(HttpContext c, T[] rows, int size, Func<T[], object> shape)
    {
        string raw = c.Request.Query["page"];
        if (!int.TryParse(raw ?? "1", NumberStyles.None, CultureInfo.InvariantCulture, out int page) || page < 1 || page > Math.Max(1, (rows.Length + size - 1) / size))
            return Problem(404, "Invalid page.");
        var node = JsonSerializer.SerializeToNode(shape(rows.Skip((page - 1) * size).Take(size).ToArray()), Json)!.AsObject();
        node["next_page"] = page * size < rows.Length ? page + 1 : 0;
        return Results.Text(node.ToJsonString(), "application/json");
    }

    static string Bearer(HttpContext c)
    {
        string auth = c.Request.Headers.Authorization;
        return auth != null && auth.StartsWith("Bearer ", StringComparison.Ordinal) ? auth.Substring(7).Trim() : null;
    }

    static bool Allowed(ServerUser user) => user.Sites != null && user.Sites.TryGetValue("clubs", out var s) && s.Linked && s.Active;

    static IResult Problem(int status, string detail) => Results.Json(new { detail }, statusCode: status);

    // Expands the compact records of the data file into full clubs, events and documents.
    static Club[] Build(JsonNode data)
    {
        var states = data["states"]!.AsObject(); var acts = data["activities"]!.AsObject();
        string[] List(string key) => data[key]!.AsArray().Select(x => (string)x).ToArray();
        string[] taglines = List("taglines"), summaries = List("summaries"), whyJoin = List("why_join");
        var today = DateTime.UtcNow.Date; int eventId = 4100, documentId = 310;
        var result = new List<Club>();
        foreach (var r in data["clubs"]!.AsArray())
        {
            string name = (string)r[0], state = (string)r[1], county = (string)r[2], town = (string)r[3], codes = (string)r[6], area = (string)r[7];
            int year = (int)r[8];
            string slug = Regex.Replace(name.ToLowerInvariant().Replace("'", ""), "[^a-z0-9]+", "-").Trim('-');
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes("club:" + slug));
            var g = (byte[])h.Clone(); g[7] = (byte)(g[7] & 0x0F | 0x40); g[8] = (byte)(g[8] & 0x3F | 0x80);
            var st = states[state]!;
            string Fill(string t) => t.Replace("{name}", name).Replace("{town}", town).Replace("{county}", county).Replace("{area}", area).Replace("{year}", year.ToString());
            string Stamp(int daysBack) => today.AddDays(-daysBack).AddHours(8 + h[9] % 10).AddMinutes(h[10] % 60).ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
            string site = "https://" + slug + ".example.org/";
            var club = new Club
            {
                id = new Guid(g.AsSpan(0, 16)).ToString(), slug = slug, name = name, state = state, county = county, riding_area = area, status = "active",
                lat = (double?)r[4], lon = (double?)r[5],
                activities = codes.Select(a => (string)acts[a.ToString()]).ToArray(),
                summary = Fill(summaries[h[0] % summaries.Length]), tagline = Fill(taglines[h[1] % taglines.Length]), why_join = Fill(whyJoin[h[2] % whyJoin.Length]),
                about = Fill("Founded in {year}, {name} is a volunteer club based in {town}, " + county + " County. ") + Fill(summaries[(h[0] + 1) % summaries.Length]) +
                    (h[3] % 2 == 0 ? " Meetings are held the first Tuesday of the month." : " The club meets the second Thursday of each month, October through May."),
                membership_note = codes.Contains('S') ? "Memberships run July 1 to June 30 and include the trail pass discount." : "Memberships run with the calendar year.",
                profile_path = "/clubs/" + slug + "/",
                website_url = h[4] % 6 == 0 ? null : site,
                public_email = "info@" + slug + ".example.org",
                public_phone = h[5] % 5 == 0 ? null : "(" + (string)st["phone"] + ") 555-01" + (h[6] % 100).ToString("D2"),
                image_alt = "Riders on " + area + " near " + town, image_revision = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("image:" + slug)), 0, 4).ToLowerInvariant(), image_illustrative = h[7] % 3 == 0,
                updated_at = Stamp(3 + h[11] % 60),
                tags = codes.Select(a => a switch { 'S' => "Grooming", 'A' => "Route signage", 'M' => "Dual sport", _ => "Quiet trails" })
                    .Concat(new[] { "Volunteer crews", "Est. " + year }).ToArray(),
                services = new Services { memberships = h[13] % 8 != 0, events = h[14] % 7 != 0, documents = h[15] % 4 != 0, trails = codes.Contains('A') || codes.Contains('S') },
                colour = 0xFF000000u | (uint)(40 + h[16] % 120) | (uint)(70 + h[17] % 110) << 8 | (uint)(50 + h[18] % 90) << 16,
            };
            int p1 = 20 + h[19] % 5 * 5;
            var enrol = h[20] % 3 != 0;
            club.membership_options = !club.services.memberships ? Array.Empty<Membership>() : data["memberships"]!.AsArray().Select((m, i) => new Membership
            {
                id = (i + 1).ToString(), name = (string)m[0], period = (string)m[2], description = (string)m[3], type = (string)m[4],
                price = "$" + ((string)m[1] == "{p1}" ? p1 : (string)m[1] == "{p2}" ? p1 + 20 : 100 + h[21] % 4 * 50),
                online_enrollment = enrol ? "available" : "by mail", join_url = enrol ? site + "join/" + (string)m[4] + "/" : null,
                benefits = m[5]!.AsArray().Select(b => (string)b).ToArray(),
            }).Where((m, i) => i < 2 || h[22] % 2 == 0).ToArray();

            string tz = st["central"]?.AsArray().Any(x => (string)x == county) == true ? "America/Menominee" : (string)st["tz"];
            var templates = data["events"]!.AsArray().Where(e => (string)e[0] == "*" || codes.Contains(((string)e[0])[0])).ToArray();
            var events = new List<Event>(); var day = today.AddDays(2 + h[23] % 9);
            for (int i = 0, n = club.services.events ? 2 + h[24] % 10 : 0; i < n; i++, day = day.AddDays(5 + h[(25 + i) % 32] % 16))
            {
                var e = templates[(h[26] + i) % templates.Length]; string type = (string)e[1];
                events.Add(new Event
                {
                    id = (eventId++).ToString(), type = type, name = (string)e[2], summary = Fill((string)e[3]), description = Fill((string)e[4]), location = Fill((string)e[5]) + ", " + town + ", " + (string)st["abbr"],
                    date = day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture), time = type switch { "meeting" => "7:00 PM", "fundraiser" => "5:00 PM", "safety class" => "6:30 PM", "work day" => "9:00 AM", _ => h[27 + i % 4] % 2 == 0 ? "9:00 AM" : "10:30 AM" },
                    timezone = tz, status = "scheduled", visibility = type is "meeting" or "work day" ? "members" : "public", updated_at = Stamp(1 + (h[28] + i) % 20),
                });
            }
            club.events = events.ToArray();

            var docs = data["documents"]!.AsArray(); var documents = new List<Document>();
            for (int i = 0, n = club.services.documents ? 2 + h[29] % 5 : 0; i < n; i++)
            {
                var t = docs[(h[30] + i) % docs.Count]; string file = slug + "-" + (string)t[2], ext = Path.GetExtension(file);
                var d = new Document
                {
                    id = (documentId++).ToString(), category = (string)t[0], title = (string)t[1], description = Fill((string)t[3]), visibility = (string)t[4],
                    filename = file, version = 1 + (h[31] + i) % 4, updated_at = Stamp(5 + (h[i] % 90)),
                    expiration = (string)t[0] == "waiver" ? today.Year + "-12-31" : null,
                    content_type = ext switch { ".pdf" => "application/pdf", ".txt" => "text/plain", ".csv" => "text/csv", _ => "application/gpx+xml" },
                };
                d.file_path = "/api/v1/hub/clubs/" + club.id + "/documents/" + d.id + "/file/";
                // Plain bytes made from the record; the size and sha256 below are taken from them.
                d.content = Encoding.UTF8.GetBytes(d.id + " " + d.title + " version " + d.version + "\n");
                d.bytes = d.content.Length;
                d.sha256 = Convert.ToHexString(SHA256.HashData(d.content)).ToLowerInvariant();
                documents.Add(d);
            }
            club.documents = documents.ToArray();
            result.Add(club);
        }
        return result.ToArray();
    }

    // Placeholder art: a landscape in the club's colour under a pale sky, and a round badge.
    static byte[] Cover(Club c) => StubPng.Encode(480, 270, (x, y) =>
    {
        double ridge = 150 + 22 * Math.Sin(x / 47.0 + c.colour % 7) + 10 * Math.Sin(x / 13.0), pines = ridge - Math.Max(0, 18 - Math.Abs(x % 24 - 12) * 1.8);
        return y < pines ? StubPng.Mix(0xFFEBDDB8u, 0xFFD9C89Au, y / ridge) : StubPng.Mix(c.colour, 0xFF1E2A20u, Math.Min(1, (y - 140) / 200.0));
    });

    static byte[] Logo(Club c) => StubPng.Encode(128, 128, (x, y) =>
    {
        double d = Math.Sqrt((x - 63.5) * (x - 63.5) + (y - 63.5) * (y - 63.5));
        return d > 62 ? 0u : d > 55 ? 0xFFF1E8D0u : d > 51 ? c.colour : StubPng.Mix(c.colour, 0xFF000000u, .25 * (y / 128.0));
    });
}

/// Writes RGBA PNGs (zlib from System.IO.Compression, CRC-32 here); colours are 0xAABBGGRR.
static class StubPng
{
    static readonly uint[] Table = Enumerable.Range(0, 256).Select(n => { uint c = (uint)n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ c >> 1 : c >> 1; return c; }).ToArray();

    public static uint Rgb(string hex) { uint v = Convert.ToUInt32(hex.TrimStart('#'), 16); return 0xFF000000u | (v >> 16 & 0xFF) | (v & 0xFF00) | (v & 0xFF) << 16; }

    public static uint Mix(uint a, uint b, double t)
    {
        t = Math.Clamp(t, 0, 1); uint r = 0;
        for (int s = 0; s < 32; s += 8) r |= (uint)Math.Round((a >> s & 0xFF) * (1 - t) + (b >> s & 0xFF) * t) << s;
        return r;
    }

    public static byte[] Encode(int width, int height, Func<int, int, uint> pixel)
    {
        var raw = new MemoryStream();
        using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
            for (int y = 0; y < height; y++)
            {
                var row = new byte[1 + width * 4];
                for (int x = 0; x < width; x++) { uint p = pixel(x, y); for (int k = 0; k < 4; k++) row[1 + x * 4 + k] = (byte)(p >> 8 * k); }
                z.Write(row);
            }
        var png = new MemoryStream(); png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        var header = new byte[13]; Big(header, 0, (uint)width); Big(header, 4, (uint)height); header[8] = 8; header[9] = 6;
        Chunk(png, "IHDR", header); Chunk(png, "IDAT", raw.ToArray()); Chunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    static void Big(byte[] b, int at, uint v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }

    static void Chunk(Stream s, string type, byte[] data)
    {
        var block = new byte[8 + data.Length + 4]; Big(block, 0, (uint)data.Length); Encoding.ASCII.GetBytes(type).CopyTo(block, 4); data.CopyTo(block, 8);
        uint crc = 0xFFFFFFFFu; for (int i = 4; i < 8 + data.Length; i++) crc = Table[(crc ^ block[i]) & 0xFF] ^ crc >> 8;
        Big(block, 8 + data.Length, ~crc); s.Write(block);
    }
}
