// Stands in for the ZALMEVEL ordinances service (ordinances.zalmevel.net): library session from a site ticket, and the catalogue.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class OrdinancesService
{
    const string Host = "ordinances.zalmevel.net";
    const int SessionSeconds = 3600;
    sealed class Ordinance { public string id { get; set; } public string jurisdiction { get; set; } public string title { get; set; } public string summary { get; set; } public string effective { get; set; } }

    static readonly object Gate = new object();
    static readonly Dictionary<string, (ServerUser User, DateTimeOffset Ends)> sessions = new();

    public static void Map(WebApplication app, string dataDir)
    {
        var catalogue = JsonSerializer.Deserialize<List<Ordinance>>(File.ReadAllText(Path.Combine(dataDir, "ordinances.json")));
        var library = app.MapGroup("/api/v1/library").RequireHost(Host);

        // Trades an "ordinances" ticket from the auth service for a library token.
        library.MapPost("/session/", (HttpContext c) =>
        {
            ServerUser user = AuthService.TakeTicket(AuthService.BearerToken(c.Request), "ordinances");
            if (user == null) return AuthService.Json(401, new { detail = "The site ticket is invalid, used or expired." });
            if (!AuthService.Allows(user, "ordinances")) return AuthService.Json(403, new { detail = "Your Ordinance Library access is not active." });
            string token = AuthService.NewToken();
            lock (Gate)
            {
                foreach (var pair in new List<KeyValuePair<string, (ServerUser User, DateTimeOffset Ends)>>(sessions))
                    if (DateTimeOffset.UtcNow >= pair.Value.Ends) sessions.Remove(pair.Key);
                sessions[token] = (user, DateTimeOffset.UtcNow.AddSeconds(SessionSeconds));
            }
            return AuthService.Json(200, new { token, expires_in = SessionSeconds });
        });

        library.MapGet("/ordinances/", (HttpContext c) =>
        {
            string token = AuthService.BearerToken(c.Request);
            bool valid;
            lock (Gate) valid = token != null && sessions.TryGetValue(token, out var session) && DateTimeOffset.UtcNow < session.Ends;
            return valid ? AuthService.Json(200, new { count = catalogue.Count, ordinances = catalogue })
                         : AuthService.Json(401, new { detail = "The library session is invalid or expired." });
        });
    }
}
