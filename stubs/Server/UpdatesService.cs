// Stands in for the ZALMEVEL update service (updates.centralhub.example): the release manifest and its packages.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

public static class UpdatesService
{
    const string Host = "updates.centralhub.example";
    // Fixed entry times keep the built package byte-for-byte the same at every start.
    static readonly DateTimeOffset Stamp = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);

    public static void Map(WebApplication app, string dataDir)
    {
        // data/release/manifest.json lists the artifacts; each artifact's zip is built from data/release/<target>/,
        // and its size and sha256 are filled in from the bytes built. The shipped signature cannot be made
        // without the maker's key, so the hub's own check refuses it.
        string folder = Path.Combine(dataDir, "release");
        JsonNode manifest = JsonNode.Parse(File.ReadAllText(Path.Combine(folder, "manifest.json")));
        var packages = new Dictionary<string, byte[]>(StringComparer.Ordinal);
        foreach (JsonNode artifact in manifest["artifacts"].AsArray())
        {
            byte[] zip = Package(Path.Combine(folder, (string)artifact["target"]));
            packages[(string)artifact["filename"]] = zip;
            artifact["bytes"] = zip.LongLength;
            artifact["sha256"] = Convert.ToHexStringLower(SHA256.HashData(zip));
        }
        string json = manifest.ToJsonString();

        app.MapGet("/releases/latest.json", () => Results.Content(json, "application/json")).RequireHost(Host);
        app.MapGet("/downloads/{filename}", (string filename) =>
            packages.TryGetValue(filename, out byte[] zip) ? Results.File(zip, "application/zip", filename) : Results.NotFound()).RequireHost(Host);
    }

    static byte[] Package(string root)
    {
        using var buffer = new MemoryStream();
        using (var archive = new ZipArchive(buffer, ZipArchiveMode.Create, true))
            foreach (string file in Directory.GetFiles(root, "*", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                var entry = archive.CreateEntry(Path.GetRelativePath(root, file).Replace('\\', '/'), CompressionLevel.Optimal);
                entry.LastWriteTime = Stamp;
                using Stream output = entry.Open();
                output.Write(File.ReadAllBytes(file));
            }
        return buffer.ToArray();
    }
}
