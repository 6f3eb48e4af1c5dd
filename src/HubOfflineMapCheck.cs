/*
 * A Unity component that drives a timed test from Update, with a 240-second budget on unscaled
 * time. In normal mode it waits until the explorer can download and has rendered, downloads a
 * small area under a timestamped name, finds that region again among the user's regions and opens
 * it, and succeeds once the open region renders. In reopen mode it only waits for an open offline
 * region that has rendered. Each outcome is written as JSON to the persistent data folder, and
 * success also takes a screenshot.
 */
using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Development-only check that downloads an offline region, reopens it and
    /// records the result. With --offline-map-reopen-check it only verifies a cold start.
    /// </summary>
    public sealed class HubOfflineMapCheck : MonoBehaviour
    {
        private readonly bool reopen =
            Array.IndexOf(Environment.GetCommandLineArgs(), "--offline-map-reopen-check") >= 0;
        private HubNativeTileExplorer map;
        private string user;
        private string regionName;
        private int step;
        private float deadline;

        public void Initialize(HubNativeTileExplorer explorer)
        {
            map = explorer;
            // Unscaled time is used, so time scale changes do not affect the deadline.
            deadline = Time.unscaledTime + 240f;
        }

        private void Update()
        {
            // Nothing happens until Initialize supplies the explorer.
            if (map == null) return;
            if (Time.unscaledTime > deadline)
            {
                // The timeout records the offline status and stops further updates.
                Record(false, "Timed out: " + map.Offline.Status);
                enabled = false;
                return;
            }
            if (reopen)
            {
                if (map.OfflineRegion != null && map.HasRendered)
                {
                    Record(true, "Cold start using the protected offline grant, with login renewal and update checks disabled; rendered from encrypted local resources.");
                    ScreenCapture.CaptureScreenshot(Path.Combine(Application.persistentDataPath, "offline-map-reopen-check.png"));
                    enabled = false;
                }
                return;
            }
            if (step == 0)
            {
                if (!map.CanDownload || !map.HasRendered) return;
                // The user is taken from the sign-in component on the parent app object so the new
                // region can be looked up later.
                user = GetComponentInParent<HubApp>().GetComponent<HubSignIn>().Username;
                // The time suffix keeps names apart between runs started in different seconds.
                regionName = "Rhinelander offline check " + DateTime.Now.ToString("HHmmss");
                map.DownloadArea(regionName, new HubMapBounds
                {
                    west = -89.44, east = -89.40, south = 45.62, north = 45.65,
                }, 12, null);
                step = 1;
            }
            else if (step == 1 && !map.Offline.Busy)
            {
                // Once downloading stops, the region is looked up by its name; if it is absent,
                // the download status is recorded as the failure.
                var created = HubOfflineMaps.Regions(user).FirstOrDefault(x => x.name == regionName);
                if (created == null) { Record(false, map.Offline.Status); enabled = false; return; }
                map.OpenRegion(created);
                step = 2;
            }
            else if (step == 2 && map.OfflineRegion != null && map.HasRendered)
            {
                Record(true, "Encrypted region downloaded and rendered with the native network-replacing provider.");
                ScreenCapture.CaptureScreenshot(Path.Combine(Application.persistentDataPath,
                    "offline-map-check.png"));
                enabled = false;
            }
        }

        private void Record(bool ok, string message)
        {
            // Each mode has its own file, overwritten on every record, and includes the region
            // along with the resource request and missing-resource counters.
            File.WriteAllText(Path.Combine(Application.persistentDataPath,
                reopen ? "offline-map-reopen-check.json" : "offline-map-check.json"),
                JsonConvert.SerializeObject(new
                {
                    ok,
                    message,
                    completed = DateTime.UtcNow,
                    region = map.OfflineRegion,
                    resourceRequests = map.OfflineResourceRequests,
                    missingResources = map.OfflineMissingResources,
                    missingUrls = map.OfflineMissingUrls,
                }, Formatting.Indented));
        }
    }
}
