using System;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Zalmevel.CentralHub {
/// <summary>
/// The saved map view of one account: centre, zoom, layer choices, pinned views and the offline
/// region last opened. Kept as JSON with public fields so JsonUtility can read and write it.
/// </summary>
[Serializable]
public sealed class HubMapJournal {
    // The default view is the Northwoods home the explorer returns to, with every layer shown.
    public double lat = 45.75, lon = -89.15, zoom = 9.5;
    public bool night, roads = true, trails = true, labels = true;
    public HubMapPin[] pins = Array.Empty<HubMapPin>();
    public string offlineRegionId;

    /// <summary>
    /// One file per account, named by the same hash HubOfflineMaps.Root uses, so the user name
    /// never appears on disk.
    /// </summary>
    public static string FileFor(string user) =>
        Path.Combine(Application.persistentDataPath, "MapJournals", HubOfflineCipher.Hash(user ?? "signed-out") + ".json");

    /// <summary>
    /// The same limits the explorer keeps: the Web-Mercator latitude limit, longitude -180..180
    /// and zoom 3..18. NaN and infinities fail every comparison and are refused.
    /// </summary>
    public static bool Valid(double lat, double lon, double zoom) =>
        lat >= -HubMapCamera.LatitudeLimit && lat <= HubMapCamera.LatitudeLimit && lon >= -180 && lon <= 180 && zoom >= 3 && zoom <= 18;

    /// <summary>
    /// A missing or unreadable file gives the default view. A bad centre resets only the view,
    /// and pins that are empty or out of range are dropped, so one bad value never loses the rest.
    /// </summary>
    public static HubMapJournal Read(string path) {
        HubMapJournal journal = null;
        try { if (!string.IsNullOrEmpty(path) && File.Exists(path)) journal = JsonUtility.FromJson<HubMapJournal>(File.ReadAllText(path)); }
        catch (Exception exception) when (exception is IOException || exception is ArgumentException || exception is UnauthorizedAccessException) { journal = null; }
        if (journal == null) return new HubMapJournal();
        if (!Valid(journal.lat, journal.lon, journal.zoom)) { var home = new HubMapJournal(); journal.lat = home.lat; journal.lon = home.lon; journal.zoom = home.zoom; }
        // The explorer keeps at most 24 pins; an unnamed pin gets the explorer's own wording.
        journal.pins = (journal.pins ?? Array.Empty<HubMapPin>()).Where(p => p != null && Valid(p.lat, p.lon, p.zoom)).Take(24).ToArray();
        foreach (var pin in journal.pins) if (string.IsNullOrWhiteSpace(pin.name)) pin.name = "Field view";
        // JsonUtility writes a null string as "", which means no offline region.
        if (string.IsNullOrEmpty(journal.offlineRegionId)) journal.offlineRegionId = null;
        return journal;
    }

    /// <summary>
    /// Written to a side file and swapped in, as HubStateStore does, so a failed write never
    /// truncates the saved view; failures are ignored and the view stays in memory.
    /// </summary>
    public void Save(string path) {
        if (string.IsNullOrEmpty(path)) return;
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path + ".tmp", JsonUtility.ToJson(this, true));
            if (File.Exists(path)) File.Replace(path + ".tmp", path, path + ".bak");
            else File.Move(path + ".tmp", path);
        } catch (Exception exception) when (exception is IOException || exception is UnauthorizedAccessException || exception is ArgumentException) {}
    }
}

/// <summary>A pinned view: its label and the camera it returns to.</summary>
[Serializable]
public sealed class HubMapPin {
    public string name;
    public double lat, lon, zoom;
}
}
