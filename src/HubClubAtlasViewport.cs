/*
 * Stretches the fixed 1440x900 Club Atlas layout to fit the canvas by growing and shifting its
 * children from their first-seen placements. LateUpdate turns the canvas pixel size into layout
 * units and calls Fit when that size changes or Refresh was requested. Fit splits the extra width
 * between the directory column and the profile column. It then matches each child by name,
 * position or component, and widens or moves it by the share it belongs to. Every placement adds
 * to a cached baseline, so repeated fits never pile up offsets.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Keeps the redrawn 1440x900 Club Atlas alignment while proportionally adding
    /// directory, profile and map width on larger windows. Manifest positions are
    /// captured once and recomputed whenever the Canvas pixel size changes.
    /// </summary>
    public sealed class HubClubAtlasViewport : MonoBehaviour
    {
        private struct Placement { public Vector2 position; public Vector2 size; }

        /// <summary>
        /// Baseline position and size per rect, captured the first time Fit meets it. All later
        /// placements are computed from these values and never from the current transform.
        /// </summary>
        private readonly Dictionary<RectTransform, Placement> original =
            new Dictionary<RectTransform, Placement>();
        /// <summary>
        /// The last layout size passed to Fit. Comparing against it detects resizes.
        /// </summary>
        private Vector2 viewport;
        private bool dirty = true;

        private RectTransform Root => (RectTransform)transform;

        /// <summary>
        /// Captures a rect lazily, so rows or parts added after earlier fits are recorded at
        /// whatever placement they have when first visited.
        /// </summary>
        private Placement Baseline(RectTransform r)
        {
            if (!original.TryGetValue(r, out Placement p))
            {
                p = new Placement { position = r.anchoredPosition, size = r.sizeDelta };
                original[r] = p;
            }
            return p;
        }

        /// <summary>
        /// Forces a full refit on the next LateUpdate even when the canvas size has not changed,
        /// for example after directory rows were rebuilt.
        /// </summary>
        public void Refresh() => dirty = true;

        private void LateUpdate()
        {
            Canvas canvas = GetComponentInParent<Canvas>();
            if (canvas == null) return;
            Vector2 size = canvas.pixelRect.size;
            if (size.x <= 0f || size.y <= 0f) return;
            // The scale fits the whole 1440x900 design inside the canvas, so one axis gets extra
            // room. For a 1920x1080 canvas, scale is min(1.333, 1.2) = 1.2, which gives a layout
            // size of 1600x900.
            float scale = Mathf.Min(size.x / 1440f, size.y / 900f);
            Vector2 next = size / scale;
            if (dirty || viewport != next) Fit(next);
        }

        /// <summary>
        /// x moves right and y moves down, because y is subtracted from anchoredPosition. width and
        /// height are added to the baseline size.
        /// </summary>
        private static void Place(RectTransform r, Placement p, float x = 0f, float y = 0f,
            float width = 0f, float height = 0f)
        {
            r.anchoredPosition = p.position + new Vector2(x, -y);
            r.sizeDelta = p.size + new Vector2(width, height);
        }

        public void Fit(Vector2 size)
        {
            // Captured before viewport is overwritten, so the map refresh below runs only on real
            // size changes and not on Refresh calls.
            bool resized = viewport != size;
            viewport = size;
            dirty = false;
            float extraTotal = Mathf.Max(0f, size.x - 1440f);
            float extraY = Mathf.Max(0f, size.y - 900f);
            // The directory gets 894/1368 of the extra width and the profile column gets the rest.
            // With 160 extra units, folder is about 104.6 and profile about 55.4.
            float folder = extraTotal * 894f / 1368f;
            float profile = extraTotal - folder;
            Root.sizeDelta = size;

            foreach (RectTransform child in Root)
            {
                Placement p = Baseline(child);
                string name = child.name;
                // Turns the baseline y into a downward distance, so the thresholds below read as
                // offsets from the top.
                float y = -p.position.y;
                if (name == "Woodland directory backdrop" || name == "Walnut directory frame" ||
                    name == "Inner brass frame" || name == "Forest green directory shell")
                    Place(child, p, 0, 0, extraTotal, extraY);
                else if (name == "Pine green toolbar texture")
                    Place(child, p, 0, 0, extraTotal, 0);
                else if (name == "Club atlas workspace")
                    Place(child, p, 0, 0, folder, extraY);
                else if (name == "Club public profile book")
                    Place(child, p, folder / 2f, 0, 0, 0);
                else if (name == "Featured club")
                {
                    Place(child, p, 0, 0, folder, 0);
                    foreach (RectTransform g in child)
                    {
                        Placement gp = Baseline(g);
                        // Children of the featured card from x 529 onward slide right by the full
                        // folder share. The picture block widens instead.
                        if (gp.position.x >= 529f)
                            Place(g, gp, folder, 0, 0, 0);
                        else if (g.GetComponent<HubClubProfilePicture>() != null)
                        {
                            Place(g, gp, 0, 0, folder, 0);
                            foreach (RectTransform i in g)
                            {
                                Placement ip = Baseline(i);
                                // Only picture children wider than 400 units stretch, so small
                                // overlays inside the frame keep their size.
                                if (ip.size.x > 400f) Place(i, ip, 0, 0, folder, 0);
                            }
                        }
                    }
                }
                else if (name == "Search clubs")
                {
                    Place(child, p, 0, 0, folder, 0);
                    foreach (RectTransform g in child)
                        if (g.GetComponent<Text>() != null) Place(g, Baseline(g), 0, 0, folder, 0);
                }
                else if (name == "Directory filter controls")
                    Place(child, p, folder, 0, 0, 0);
                else if (name == "Club directory rows")
                {
                    Place(child, p, 0, 0, folder, extraY);
                    RectTransform content = child.GetComponent<ScrollRect>().content;
                    Place(content, Baseline(content), 0, 0, folder, extraY);
                    foreach (RectTransform row in content)
                    {
                        // Inactive rows are skipped, so their baseline is captured only once they
                        // are shown.
                        if (!row.gameObject.activeSelf) continue;
                        Placement rp = Baseline(row);
                        // Rows with a positive x form the second column: they move right by half
                        // the folder share while both columns widen by half. The two columns
                        // together absorb exactly the folder share.
                        Place(row, rp, rp.position.x > 0f ? folder / 2f : 0, 0, folder / 2f, 0);
                        foreach (RectTransform part in row)
                        {
                            Placement pp = Baseline(part);
                            // Parts at 395 or beyond ride with the row's right edge. Parts from
                            // 126, and the printer rule, stretch with the row.
                            if (pp.position.x >= 395f)
                                Place(part, pp, folder / 2f, 0, 0, 0);
                            else if (pp.position.x >= 126f || part.name == "Printer rule")
                                Place(part, pp, 0, 0, folder / 2f, 0);
                        }
                    }
                }
                else if (y < 105f)
                    Place(child, p, p.position.x >= 700f ? extraTotal : 0, y >= 875f ? extraY : 0);
                else if (p.position.x >= 936f)
                    Place(child, p, folder + (p.position.x >= 1257f ? profile : 0),
                        y >= 842f ? extraY : 0, p.position.x >= 1257f ? 0 : profile,
                        name == "Club map column" || name == "Club map surround" ? extraY : 0);
                else if (y >= 815f)
                    Place(child, p, p.position.x >= 733f ? folder : 0, extraY);
                else if (name == "Refresh clubhouse")
                    Place(child, p, folder, 0);
                else if (y >= 875f)
                    Place(child, p, 0, extraY);
                else if (child.GetComponent<Text>() != null)
                    Place(child, p, 0, 0, folder, 0);
            }
            // This pass runs after the named and banded placements, so its result wins for any
            // child both loops touch.
            foreach (RectTransform child in Root)
            {
                // Small decorative elements follow the right and bottom edges.
                Placement p = Baseline(child);
                if (p.size.x <= 12f && p.size.y <= 12f)
                    Place(child, p, p.position.x > 1400f ? extraTotal : 0,
                        -p.position.y > 870f ? extraY : 0);
            }
            // Frame sizes may have changed, so each portrait recomputes its crop.
            foreach (HubClubProfilePicture picture in GetComponentsInChildren<HubClubProfilePicture>()) picture.RefreshCrop();
            if (resized) GetComponentInChildren<HubNativeTileExplorer>()?.RefreshViewport();

            // Drop cached rectangles whose objects have been destroyed.
            var removed = new List<RectTransform>();
            // A destroyed Unity object compares equal to null. Such keys are collected first and
            // removed afterwards, because a dictionary cannot be changed while it is being
            // enumerated.
            foreach (KeyValuePair<RectTransform, Placement> entry in original)
                if (entry.Key == null) removed.Add(entry.Key);
            foreach (RectTransform rect in removed) original.Remove(rect);
        }
    }
}
