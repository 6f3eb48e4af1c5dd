/*
 * Decides which hub features a user may open and reads per-site access from a JSON response. The
 * factories fix the unlocked feature names, and `Allows` always adds Welcome, Basecamp and
 * Settings, plus Village when `HubApp.VillagePreviewEnabled` is set. The `Read*Access` parsers
 * return null when the answer is unknown, not false.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Zalmevel.CentralHub
{
    /// What the signed-in user may reach.
    public sealed class HubAccess : IHubAccess
    {
        readonly HashSet<string> features;
        public string DisplayName { get; }
        public bool IsPreview { get; }
        public bool Allows(string feature) =>
            (feature == "Village" && HubApp.VillagePreviewEnabled) || feature == "Welcome" ||
            feature == "Basecamp" || feature == "Settings" || features.Contains(feature);

        public HubAccess(string displayName, bool preview, IEnumerable<string> unlocked)
        {
            DisplayName = displayName; IsPreview = preview;
            // A null `unlocked` gives an empty set; ordinal comparison means "maps" does not match
            // "Maps".
            features = new HashSet<string>(unlocked ?? Array.Empty<string>(), StringComparer.Ordinal);
        }

        public static IHubAccess PreviewExplorer() =>
            new HubAccess("Explorer preview", true, new[] { "My Adventure", "Maps", "My Memories", "Garage" });

        public static IHubAccess SignedIn(string username, bool mapsActive, bool ordinancesActive = false, bool clubsActive = false)
        {
            var unlocked = new List<string> { "My Adventure", "My Memories", "Garage" };
            if (mapsActive) unlocked.Add("Maps");
            if (ordinancesActive) unlocked.Add("Ordinance Library");
            if (clubsActive) unlocked.Add("Clubs");
            return new HubAccess(username, false, unlocked);
        }

        public static bool? ReadClubsAccess(string json) =>
            ReadSiteAccess(json, "Clubs");
        public static bool? ReadMapsAccess(string json) =>
            ReadSiteAccess(json, "Maps");
        public static bool? ReadOrdinanceAccess(string json) =>
            ReadSiteAccess(json, "Ordinances");

        /// <summary>
        /// Yields true only when the one entry with this name is linked and active, false when it
        /// exists but is not both, and null when the name is absent.
        /// </summary>
        static bool? ReadSiteAccess(string json, string name)
        {
            if (string.IsNullOrWhiteSpace(json)) return null;
            Site[] sites;
            // `JsonUtility` throws `ArgumentException` on malformed JSON, which becomes null here.
            try { sites = JsonUtility.FromJson<AccessResponse>(json)?.sites; }
            catch (ArgumentException) { return null; }
            if (sites == null) return null;
            bool? active = null;
            foreach (var site in sites)
            {
                // Null array entries are skipped by the null-conditional check.
                if (site?.name != name) continue;
                // A second entry with the same name, an unavailable site or a missing snapshot
                // makes the result null; for example, two "Maps" entries give null.
                if (active != null || site.unavailable || site.snapshot == null) return null;
                active = site.snapshot.linked && site.snapshot.active;
            }
            return active;
        }

        /// <summary>
        /// `Allows` still admits the always-on features for this empty set.
        /// </summary>
        public static IHubAccess SignedOut() =>
            new HubAccess("Welcome", false, Array.Empty<string>());

        [Serializable] sealed class AccessResponse { public Site[] sites; }
        [Serializable] sealed class Site { public string name; public bool unavailable; public Snapshot snapshot; }
        [Serializable] sealed class Snapshot { public bool linked; public bool active; }
    }
}
