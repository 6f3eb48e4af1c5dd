// Stands in for the ZALMEVEL auth service (auth.zalmevel.example): device sign-in, tokens, identity, access and site tickets.
// Grants (refresh and access tokens) are kept in a state file, setting ZALMEVEL_SERVER_STATE, so they outlive a restart.
using System;
using System.Buffers.Text;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class AuthService
{
    const string Host = "auth.zalmevel.example";
    const string VerificationUri = "https://" + Host + "/o/device/";
    const string DeviceGrant = "urn:ietf:params:oauth:grant-type:device_code";
    const string SessionCookie = "zalmevel_session";
    // RFC 8628's suggested user-code alphabet: consonants only, nothing that reads as a word or a digit.
    const string CodeLetters = "BCDFGHJKLMNPQRSTVWXZ";
    static readonly string[] TicketSites = { "maps", "beta", "ordinances" };
    static readonly JsonSerializerOptions DataJson = new JsonSerializerOptions { IncludeFields = true, PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };
    static readonly object Gate = new object();

    sealed class Device { public string DeviceCode, UserCode; public DateTimeOffset Ends; public int Interval; public DateTimeOffset? LastPoll; public ServerUser User; public bool Denied; }
    sealed class Grant { public ServerUser User; public string Access, Refresh; public DateTimeOffset AccessEnds, RefreshEnds; }
    sealed class Ticket { public ServerUser User; public string Site; public DateTimeOffset Ends; }

    static List<(ServerUser User, string Password)> accounts = new();
    static int deviceSeconds = 600, pollInterval = 5, accessSeconds = 3600, refreshSeconds = 30 * 86400, ticketSeconds = 120;
    static readonly Dictionary<string, Device> devices = new();
    static readonly Dictionary<string, Grant> accessTokens = new(), refreshTokens = new();
    static readonly Dictionary<string, Ticket> tickets = new();
    static readonly Dictionary<string, (ServerUser User, DateTimeOffset Ends)> browserSessions = new();
    static string grantsPath;

    static DateTimeOffset Now => DateTimeOffset.UtcNow;

    public static void Map(WebApplication app, string dataDir)
    {
        Load(Path.Combine(dataDir, "users.json"));
        string state = Environment.GetEnvironmentVariable("ZALMEVEL_SERVER_STATE");
        if (string.IsNullOrEmpty(state)) state = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Zalmevel", "server");
        Directory.CreateDirectory(state);
        grantsPath = Path.Combine(state, "auth-grants.json");
        LoadGrants();
        var auth = app.MapGroup("").RequireHost(Host);
        // The async handlers are cast to Delegate so their results are written (not taken for RequestDelegates).
        auth.MapPost("/o/device-authorization/", (Delegate)DeviceAuthorization);
        auth.MapPost("/o/token/", (Delegate)Token);
        auth.MapPost("/o/revoke_token/", (Delegate)Revoke);
        auth.MapGet("/api/v1/native/hub/me", Me);
        auth.MapGet("/api/v1/native/hub/access", Access);
        auth.MapPost("/api/v1/native/hub/site-session", (Delegate)SiteSession);
        auth.MapGet("/o/device/", (HttpContext c) => DeviceForm(200, null, c.Request.Query["user_code"], BrowserUser(c)));
        auth.MapPost("/o/device/", (Delegate)DeviceApproval);
        auth.MapGet("/accounts/login/", LoginPage);
        auth.MapPost("/accounts/login/", (Delegate)Login);
    }

    /// Consumes a one-use site ticket; null if unknown, used, expired or for another site.
    public static ServerUser TakeTicket(string ticket, string site)
    {
        if (string.IsNullOrEmpty(ticket)) return null;
        lock (Gate)
            return tickets.Remove(ticket, out Ticket found) && found.Site == site && Now < found.Ends ? found.User : null;
    }

    /// True when the user's site ("maps", "ordinances", "clubs") is both linked and active.
    public static bool Allows(ServerUser user, string site) =>
        user?.Sites != null && user.Sites.TryGetValue(site, out SiteAccess access) && access != null && access.Linked && access.Active;

    static void Load(string path)
    {
        JsonNode root = JsonNode.Parse(File.ReadAllText(path));
        var list = root["users"].AsArray().Select(node => (node.Deserialize<ServerUser>(DataJson), (string)node["password"])).ToList();
        lock (Gate)
        {
            accounts = list;
            deviceSeconds = (int?)root["device_code_seconds"] ?? deviceSeconds;
            pollInterval = (int?)root["poll_interval"] ?? pollInterval;
            accessSeconds = (int?)root["access_token_seconds"] ?? accessSeconds;
            refreshSeconds = (int?)root["refresh_token_seconds"] ?? refreshSeconds;
            ticketSeconds = (int?)root["ticket_seconds"] ?? ticketSeconds;
        }
    }

    static void LoadGrants()
    {
        if (!File.Exists(grantsPath)) return;
        lock (Gate)
            foreach (JsonNode node in JsonNode.Parse(File.ReadAllText(grantsPath)).AsArray())
            {
                ServerUser user = accounts.Select(a => a.User).FirstOrDefault(u => u.Username == (string)node["user"]);
                if (user == null) continue;
                // An access token saved as null was revoked alone; "" keeps it out of accessTokens and safe to Remove.
                var grant = new Grant { User = user, Access = (string)node["access"] ?? "", Refresh = (string)node["refresh"], AccessEnds = (DateTimeOffset)node["access_ends"], RefreshEnds = (DateTimeOffset)node["refresh_ends"] };
                refreshTokens[grant.Refresh] = grant;
                if (grant.Access != "") accessTokens[grant.Access] = grant;
            }
    }

    // Called under Gate whenever a grant is issued, rotated or revoked; an access token revoked alone is saved as null.
    static void SaveGrants()
    {
        var grants = refreshTokens.Values.Select(g => new
        {
            user = g.User.Username, access = accessTokens.ContainsKey(g.Access) ? g.Access : null, refresh = g.Refresh,
            access_ends = g.AccessEnds, refresh_ends = g.RefreshEnds,
        });
        File.WriteAllText(grantsPath + ".tmp", JsonSerializer.Serialize(grants));
        File.Move(grantsPath + ".tmp", grantsPath, true);
    }

    static async Task<IResult> DeviceAuthorization(HttpContext c)
    {
        var form = await Form(c);
        // Any non-empty client_id is accepted here and at the token and revoke endpoints, and no
        // grant records which client asked for it; under RFC 6749 an unknown client is refused
        // with invalid_client.
        if (string.IsNullOrEmpty(form["client_id"])) return Error(401, "invalid_client");
        var device = new Device { DeviceCode = NewToken(), Ends = Now.AddSeconds(deviceSeconds), Interval = pollInterval };
        lock (Gate)
        {
            Sweep();
            do device.UserCode = new string(Enumerable.Range(0, 8).Select(_ => CodeLetters[RandomNumberGenerator.GetInt32(CodeLetters.Length)]).ToArray());
            while (devices.Values.Any(d => d.UserCode == device.UserCode));
            devices[device.DeviceCode] = device;
        }
        return Json(200, new
        {
            device_code = device.DeviceCode, user_code = device.UserCode, verification_uri = VerificationUri,
            verification_uri_complete = VerificationUri + "?user_code=" + device.UserCode,
            expires_in = deviceSeconds, interval = device.Interval,
        });
    }

    static async Task<IResult> Token(HttpContext c)
    {
        var form = await Form(c);
        c.Response.Headers.CacheControl = "no-store";
        if (string.IsNullOrEmpty(form["client_id"])) return Error(401, "invalid_client");
        DateTimeOffset now = Now;
        lock (Gate)
        {
            Sweep();
            switch ((string)form["grant_type"])
            {
                case DeviceGrant:
                    if (!devices.TryGetValue((string)form["device_code"] ?? "", out Device device)) return Error(400, "invalid_grant");
                    if (now >= device.Ends) { devices.Remove(device.DeviceCode); return Error(400, "expired_token"); }
                    if (device.Denied) { devices.Remove(device.DeviceCode); return Error(400, "access_denied"); }
                    if (device.User == null)
                    {
                        // A poll sooner than the interval (one second of slack) slows every later poll by 5 seconds.
                        bool early = device.LastPoll.HasValue && (now - device.LastPoll.Value).TotalSeconds < device.Interval - 1;
                        device.LastPoll = now;
                        if (!early) return Error(400, "authorization_pending");
                        device.Interval += 5;
                        return Error(400, "slow_down");
                    }
                    devices.Remove(device.DeviceCode);
                    return Issue(device.User);
                case "refresh_token":
                    // Rotation: the presented refresh token and the access token issued with it end here.
                    if (!refreshTokens.TryGetValue((string)form["refresh_token"] ?? "", out Grant grant) || now >= grant.RefreshEnds)
                        return Error(400, "invalid_grant");
                    refreshTokens.Remove(grant.Refresh);
                    accessTokens.Remove(grant.Access);
                    return Issue(grant.User);
                default:
                    return Error(400, "unsupported_grant_type");
            }
        }
    }

    static IResult Issue(ServerUser user)
    {
        var grant = new Grant { User = user, Access = NewToken(), Refresh = NewToken(), AccessEnds = Now.AddSeconds(accessSeconds), RefreshEnds = Now.AddSeconds(refreshSeconds) };
        accessTokens[grant.Access] = grant;
        refreshTokens[grant.Refresh] = grant;
        SaveGrants();
        return Json(200, new { access_token = grant.Access, token_type = "Bearer", expires_in = accessSeconds, refresh_token = grant.Refresh, scope = "native_login" });
    }

    static async Task<IResult> Revoke(HttpContext c)
    {
        var form = await Form(c);
        if (string.IsNullOrEmpty(form["client_id"])) return Error(401, "invalid_client");
        string token = form["token"];
        lock (Gate)
        {
            // A refresh token takes its access token with it; an access token ends alone. Unknown tokens also answer 200 (RFC 7009).
            if (token != null && refreshTokens.Remove(token, out Grant grant)) accessTokens.Remove(grant.Access);
            else if (token != null) accessTokens.Remove(token);
            SaveGrants();
        }
        return Results.Ok();
    }

    static IResult Me(HttpContext c)
    {
        ServerUser user = Bearer(c);
        return user == null ? Unauthorized() : Json(200, new { sub = user.Sub, username = user.Username, display_name = user.DisplayName, email = user.Email });
    }

    static IResult Access(HttpContext c)
    {
        ServerUser user = Bearer(c);
        if (user == null) return Unauthorized();
        object Site(string name, string key)
        {
            SiteAccess access = user.Sites != null && user.Sites.TryGetValue(key, out SiteAccess found) && found != null ? found : new SiteAccess();
            return new { name, unavailable = false, snapshot = new { linked = access.Linked, active = access.Active } };
        }
        return Json(200, new { username = user.Username, sites = new[] { Site("Maps", "maps"), Site("Ordinances", "ordinances"), Site("Clubs", "clubs") } });
    }

    static async Task<IResult> SiteSession(HttpContext c)
    {
        ServerUser user = Bearer(c);
        if (user == null) return Unauthorized();
        string site = (await Form(c))["site"];
        if (!TicketSites.Contains(site)) return Json(400, new { detail = "Unknown site." });
        var ticket = new Ticket { User = user, Site = site, Ends = Now.AddSeconds(ticketSeconds) };
        string value = NewToken();
        lock (Gate) tickets[value] = ticket;
        return Json(200, new { ticket = value, site, expires_in = ticketSeconds });
    }

    // The page where a person approves a code: from a browser, or with curl -d user_code=...&username=...&password=...&action=approve|deny.
    static async Task<IResult> DeviceApproval(HttpContext c)
    {
        var form = await Form(c);
        string typed = form["user_code"];
        string code = new string((typed ?? "").Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
        ServerUser session = BrowserUser(c);
        ServerUser user = session ?? SignIn(form["username"], form["password"]);
        bool deny = string.Equals(form["action"], "deny", StringComparison.OrdinalIgnoreCase);
        lock (Gate)
        {
            Device device = devices.Values.FirstOrDefault(d => d.UserCode == code && d.User == null && !d.Denied && Now < d.Ends);
            if (device == null) return DeviceForm(400, "That code is not valid or has expired.", typed, session);
            if (user == null) return DeviceForm(401, "Wrong username or password.", typed, null);
            if (deny)
            {
                device.Denied = true;
                return Page(200, "Request denied", "<p>Central Hub was not allowed to sign in. You can close this page.</p>");
            }
            device.User = user;
        }
        return Page(200, "Central Hub approved", $"<p>Signed in as {E(user.DisplayName)} ({E(user.Username)}). You can return to Central Hub.</p>");
    }

    static IResult DeviceForm(int status, string message, string code, ServerUser session)
    {
        var html = new StringBuilder();
        if (message != null) html.Append($"<p role=\"alert\"><strong>{E(message)}</strong></p>");
        html.Append(session == null ? "<p>Enter the code Central Hub shows, then sign in to approve it.</p>"
            : $"<p>Signed in as {E(session.DisplayName)} ({E(session.Username)}). Enter the code Central Hub shows.</p>");
        html.Append($"<form method=\"post\" action=\"/o/device/\"><p><label>Code <input name=\"user_code\" value=\"{E(code)}\" autocomplete=\"off\" required></label></p>");
        if (session == null)
            html.Append("<p><label>Username or email <input name=\"username\" autocomplete=\"username\" required></label></p>")
                .Append("<p><label>Password <input name=\"password\" type=\"password\" autocomplete=\"current-password\" required></label></p>");
        html.Append("<p><button name=\"action\" value=\"approve\">Approve</button> <button name=\"action\" value=\"deny\">Deny</button></p></form>");
        if (session == null) html.Append("<p><a href=\"/accounts/login/?provider=google&amp;next=%2Fo%2Fdevice%2F\">Sign in with Google</a></p>");
        return Page(status, "Approve Central Hub", html.ToString());
    }

    // The Google variant: HubSignIn.GoogleUrl opens /accounts/login/?provider=google&next=/o/device/. Google cannot be had
    // here, so this sign-in takes the ZALMEVEL account's email (or username) and password, then opens the device page signed in.
    static IResult LoginPage(HttpContext c) =>
        BrowserUser(c) != null ? Results.Redirect(Next(c.Request.Query["next"])) : LoginForm(200, null, c.Request.Query["provider"], c.Request.Query["next"]);

    static IResult LoginForm(int status, string message, string provider, string next)
    {
        bool google = provider == "google";
        var html = new StringBuilder();
        if (message != null) html.Append($"<p role=\"alert\"><strong>{E(message)}</strong></p>");
        if (google) html.Append("<p>Google stand-in: use the email (or username) and password of your ZALMEVEL account.</p>");
        html.Append($"<form method=\"post\" action=\"/accounts/login/\"><input type=\"hidden\" name=\"provider\" value=\"{E(provider)}\"><input type=\"hidden\" name=\"next\" value=\"{E(Next(next))}\">")
            .Append("<p><label>Email or username <input name=\"login\" autocomplete=\"username\" required></label></p>")
            .Append("<p><label>Password <input name=\"password\" type=\"password\" autocomplete=\"current-password\" required></label></p>")
            .Append("<p><button>Continue</button></p></form>");
        return Page(status, google ? "Sign in with Google" : "Sign in", html.ToString());
    }

    static async Task<IResult> Login(HttpContext c)
    {
        var form = await Form(c);
        ServerUser user = SignIn(form["login"], form["password"]);
        if (user == null) return LoginForm(401, "Wrong email or password.", form["provider"], form["next"]);
        string id = NewToken();
        lock (Gate) browserSessions[id] = (user, Now.AddHours(1));
        c.Response.Cookies.Append(SessionCookie, id, new CookieOptions { HttpOnly = true, SameSite = SameSiteMode.Lax, Path = "/", MaxAge = TimeSpan.FromHours(1) });
        return Results.Redirect(Next(form["next"]));
    }

    static string Next(string next) =>
        next != null && next.StartsWith('/') && !next.StartsWith("//") && !next.Contains('\\') ? next : "/o/device/";

    static ServerUser BrowserUser(HttpContext c)
    {
        string id = c.Request.Cookies[SessionCookie];
        lock (Gate) return id != null && browserSessions.TryGetValue(id, out var session) && Now < session.Ends ? session.User : null;
    }

    static ServerUser SignIn(string login, string password)
    {
        if (string.IsNullOrWhiteSpace(login) || string.IsNullOrEmpty(password)) return null;
        login = login.Trim();
        lock (Gate)
            foreach (var (user, secret) in accounts)
                if ((string.Equals(user.Username, login, StringComparison.OrdinalIgnoreCase) || string.Equals(user.Email, login, StringComparison.OrdinalIgnoreCase)) &&
                    CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(secret ?? ""), Encoding.UTF8.GetBytes(password)))
                    return user;
        return null;
    }

    static ServerUser Bearer(HttpContext c)
    {
        string token = BearerToken(c.Request);
        lock (Gate) return token != null && accessTokens.TryGetValue(token, out Grant grant) && Now < grant.AccessEnds ? grant.User : null;
    }

    static void Sweep()
    {
        DateTimeOffset now = Now;
        // Device codes stay ten minutes past expiry so a late poll still reads expired_token.
        foreach (var key in devices.Where(p => now >= p.Value.Ends.AddMinutes(10)).Select(p => p.Key).ToList()) devices.Remove(key);
        foreach (var key in accessTokens.Where(p => now >= p.Value.AccessEnds).Select(p => p.Key).ToList()) accessTokens.Remove(key);
        foreach (var key in refreshTokens.Where(p => now >= p.Value.RefreshEnds).Select(p => p.Key).ToList()) refreshTokens.Remove(key);
        foreach (var key in tickets.Where(p => now >= p.Value.Ends).Select(p => p.Key).ToList()) tickets.Remove(key);
        foreach (var key in browserSessions.Where(p => now >= p.Value.Ends).Select(p => p.Key).ToList()) browserSessions.Remove(key);
    }

    // Shared by the other services of the replacement.
    internal static async Task<IFormCollection> Form(HttpContext c)
    {
        try { return c.Request.HasFormContentType ? await c.Request.ReadFormAsync() : FormCollection.Empty; }
        catch (InvalidDataException) { return FormCollection.Empty; }
    }

    internal static string BearerToken(HttpRequest request)
    {
        string header = request.Headers.Authorization;
        return header != null && header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7 ? header.Substring(7).Trim() : null;
    }

    internal static string NewToken() => Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(32));
    internal static IResult Json(int status, object body) => Results.Json(body, statusCode: status);
    static IResult Error(int status, string error) => Json(status, new { error });
    /// <summary>
    /// These 401 answers carry no WWW-Authenticate header, which RFC 6750 requires from a resource
    /// server that turns down a bearer request.
    /// </summary>
    static IResult Unauthorized() => Json(401, new { detail = "Authentication credentials were not provided or are no longer valid." });
    static string E(string text) => WebUtility.HtmlEncode(text ?? "");

    static IResult Page(int status, string title, string body) => Results.Content(
        $"<!doctype html><html><head><meta charset=\"utf-8\"><title>{E(title)} · ZALMEVEL</title></head><body><h1>{E(title)}</h1>{body}</body></html>",
        "text/html; charset=utf-8", Encoding.UTF8, status);
}
