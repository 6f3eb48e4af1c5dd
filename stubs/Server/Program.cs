// Stands in for the ZALMEVEL services: one small web server on 127.0.0.1 that tells them apart by Host.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// A user of the auth service, read from data/users.json. Sites keys: "maps", "ordinances", "clubs".
public sealed class ServerUser { public string Username, DisplayName, Email, Sub; public Dictionary<string, SiteAccess> Sites; }
public sealed class SiteAccess { public bool Linked, Active; }

public static class ReplacementServer
{
    /// Builds the app on the given urls, maps every service, starts it and returns the started app.
    public static WebApplication Start(string urls)
    {
        foreach (string url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            if (!Uri.TryCreate(url, UriKind.Absolute, out Uri uri) || !(uri.Host == "127.0.0.1" || uri.Host == "localhost"))
                throw new ArgumentException("The server replacement listens on 127.0.0.1 only: " + url);
        string dataDir = Path.Combine(AppContext.BaseDirectory, "data");
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            ContentRootPath = AppContext.BaseDirectory,
            Args = new[] { "--hostBuilder:reloadConfigOnChange=false" },
        });
        builder.WebHost.UseUrls(urls);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        AuthService.Map(app, dataDir);
        MapsService.Map(app, dataDir);
        ClubsService.Map(app, dataDir);
        OrdinancesService.Map(app, dataDir);
        UpdatesService.Map(app, dataDir);
        app.Start();
        return app;
    }

    public static void Main(string[] args)
    {
        string urls = Environment.GetEnvironmentVariable("ZALMEVEL_SERVER_URLS");
        for (int i = 0; i < args.Length; i++)
        {
            if (args[i] == "--urls" && i + 1 < args.Length) urls = args[++i];
            else if (args[i].StartsWith("--urls=", StringComparison.Ordinal)) urls = args[i].Substring(7);
        }
        var app = Start(string.IsNullOrWhiteSpace(urls) ? "http://127.0.0.1:5780" : urls);
        Console.WriteLine("listening on " + string.Join(" ", app.Urls));
        app.WaitForShutdown();
    }
}
