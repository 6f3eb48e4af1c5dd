/*
 * Places one pin per located club over the tile map and replaces pins that fall in the same screen
 * cell with a numbered cluster button. SetClubs rebuilds the pins through the caller's factory.
 * Every LateUpdate then reprojects them from the map's current projection. Clusters are rebuilt
 * only when the map centre, zoom or panel size changed, and at most once per 0.15 s of unscaled
 * time. Clusters refer to pins by their index in entries, so they are cleared whenever the pin
 * list changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    public sealed class HubClubMapPins : MonoBehaviour
    {
        public HubNativeTileExplorer map;
        public string SelectedId;
        public Action<HubClub[]> ClusterOpened;
        public int LocatedCount => entries.Count;
        public int ClusterCount => clusters.Count;
        private readonly List<(HubClub club, RectTransform rect)> entries = new List<(HubClub, RectTransform)>();
        /// <summary>
        /// The int arrays are indexes into entries, not copies of the clubs.
        /// </summary>
        private readonly List<(int[] indexes, RectTransform rect)> clusters = new List<(int[], RectTransform)>();
        /// <summary>
        /// Indexes of pins hidden because a cluster button stands in for them.
        /// </summary>
        private readonly HashSet<int> clustered = new HashSet<int>();
        private float clusterAt;
        /// <summary>
        /// A NaN latitude marks the clusters as stale. NaN compares unequal to every value, so the
        /// next projection always rebuilds them.
        /// </summary>
        private double previousLat = double.NaN, previousLon, previousZoom;
        private Vector2 previousSize;

        public void SetClubs(HubClub[] clubs, Action<HubClub> open, Func<Transform, HubClub, Action, RectTransform> create)
        {
            // Deactivating first hides old pins at once, because Destroy only takes effect at the
            // end of the frame.
            foreach (var old in entries) { old.rect.gameObject.SetActive(false); Destroy(old.rect.gameObject); }
            entries.Clear();
            ClearClusters();
            previousLat = double.NaN;
            foreach (HubClub c in clubs) if (c.HasLocation)
            {
                // The factory gets the parent, the club and a click callback already bound to that
                // club.
                var pin = create(transform, c, () => open(c));
                entries.Add((c, pin));
            }
            Reproject();
        }

        private void LateUpdate() => Reproject();

        private void Reproject()
        {
            if (map == null || map.journal == null) return;
            Rect b = ((RectTransform)transform).rect;
            Vector2[] points = entries.Select(e => map.ProjectLocation(e.club.lat.Value, e.club.lon.Value)).ToArray();
            // Clustering is throttled. After a rebuild at t = 1.00, further map moves until 1.15
            // only reposition pins against the clusters built at 1.00.
            if (double.IsNaN(previousLat) || Time.unscaledTime >= clusterAt)
            {
                if (previousLat != map.journal.lat || previousLon != map.journal.lon ||
                    previousZoom != map.journal.zoom || previousSize != b.size)
                {
                    previousLat = map.journal.lat; previousLon = map.journal.lon;
                    previousZoom = map.journal.zoom; previousSize = b.size;
                    clusterAt = Time.unscaledTime + .15f;
                    RebuildClusters(points);
                }
            }
            for (int i = 0; i < entries.Count; i++)
            {
                var e = entries[i];
                Vector2 p = points[i];
                e.rect.anchoredPosition = p;
                // The selected club's label stays visible, and its outline switches to the
                // highlight colour.
                e.rect.GetComponent<HubClubPinHover>()?.SetSticky(e.club.id == SelectedId);
                var outline = e.rect.GetComponent<Outline>();
                if (outline != null) outline.effectColor = HubTheme.Hex(e.club.id == SelectedId ? "B39A5E" : "3C5A44");
                // Points are offsets from the panel centre. A pin shows only after the map has
                // rendered, when it is not clustered and when it lies within half the panel plus a
                // 15 or 17 unit margin.
                e.rect.gameObject.SetActive(map.HasRendered && !clustered.Contains(i) &&
                    Math.Abs(p.x) < b.width / 2f + 15f && Math.Abs(p.y) < b.height / 2f + 17f);
            }
            foreach (var c in clusters)
            {
                Vector2 center = Vector2.zero;
                // A cluster sits at the mean of its members' projected points and gets a slightly
                // wider 20 unit margin.
                foreach (int i in c.indexes) center += points[i];
                center /= c.indexes.Length;
                c.rect.anchoredPosition = center;
                c.rect.gameObject.SetActive(map.HasRendered && Math.Abs(center.x) < b.width / 2f + 20f &&
                    Math.Abs(center.y) < b.height / 2f + 20f);
            }
        }

        /// <summary>
        /// Buckets points into square grid cells of the given size. Only points sharing a cell
        /// group together, so (10,10) and (40,30) join cell (0,0) while (50,10) lands in (1,0).
        /// Negative coordinates floor downward, so x = -1 falls in cell -1.
        /// </summary>
        public static int[][] ClusterCells(Vector2[] points, float size = 44f)
        {
            var cells = new Dictionary<(int,int), List<int>>();
            for (int i = 0; i < points.Length; i++)
            {
                var k = (Mathf.FloorToInt(points[i].x / size), Mathf.FloorToInt(points[i].y / size));
                if (!cells.TryGetValue(k, out var group)) cells[k] = group = new List<int>();
                group.Add(i);
            }
            return cells.Values.Select(g => g.ToArray()).ToArray();
        }

        private void ClearClusters()
        {
            foreach (var c in clusters) { c.rect.gameObject.SetActive(false); Destroy(c.rect.gameObject); }
            clusters.Clear(); clustered.Clear();
        }

        private void RebuildClusters(Vector2[] points)
        {
            ClearClusters();
            foreach (var group in ClusterCells(points))
            {
                // Single-member cells stay as ordinary pins.
                if (group.Length < 2) continue;
                foreach (int i in group) clustered.Add(i);
                var go = new GameObject("Club map cluster " + group.Length, typeof(RectTransform),
                    typeof(CanvasRenderer), typeof(Image), typeof(Button));
                go.transform.SetParent(transform, false);
                var r = (RectTransform)go.transform;
                r.anchorMin = r.anchorMax = r.pivot = new Vector2(.5f, .5f);
                r.sizeDelta = new Vector2(33, 33);
                var img = go.GetComponent<Image>();
                // The cluster borrows its sprite and font from the first pin. Any cluster has at
                // least two members, so entries is never empty here.
                img.sprite = entries[0].rect.GetComponent<Image>().sprite;
                img.type = Image.Type.Sliced;
                img.color = HubTheme.Hex("28583B");
                var outline = go.AddComponent<Outline>();
                outline.effectColor = HubTheme.Hex("F1EFD9");
                outline.effectDistance = new Vector2(2, -2);
                var label = new GameObject("Cluster count", typeof(RectTransform), typeof(CanvasRenderer), typeof(Text));
                label.transform.SetParent(go.transform, false);
                var lr = (RectTransform)label.transform;
                lr.anchorMin = Vector2.zero; lr.anchorMax = Vector2.one; lr.offsetMax = lr.offsetMin = Vector2.zero;
                var text = label.GetComponent<Text>();
                text.font = entries[0].rect.GetComponentInChildren<Text>(true).font;
                text.text = group.Length.ToString();
                text.color = Color.white; text.fontSize = 14;
                text.alignment = TextAnchor.MiddleCenter; text.raycastTarget = false;
                go.GetComponent<Button>().targetGraphic = img;
                go.GetComponent<Button>().onClick.AddListener(() =>
                {
                    HubClub[] clubsInCluster = group.Select(i => entries[i].club).ToArray();
                    double lat = clubsInCluster.Average(c => c.lat.Value);
                    double lon = clubsInCluster.Average(c => c.lon.Value);
                    // Clubs count as coincident when every one lies within 0.00001 degrees of the
                    // average, because zooming would never separate them.
                    bool coincident = clubsInCluster.All(c =>
                        Math.Abs(c.lat.Value - lat) < .00001 && Math.Abs(c.lon.Value - lon) < .00001);
                    // Coincident clubs, or any cluster at zoom 14 or more, open the member list
                    // instead. If no ClusterOpened handler is set, the click falls through to
                    // zooming.
                    if ((coincident || map.journal.zoom >= 14d) && ClusterOpened != null) { ClusterOpened(clubsInCluster); return; }
                    // Zooms in by 1.6 on the members' average, for example from zoom 10 to 11.6,
                    // which spreads the pins across more cells.
                    map.GoTo(lat, lon, map.journal.zoom + 1.6);
                });
                clusters.Add((group, r));
            }
        }
    }

    public sealed class HubClubPinHover : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        public GameObject label;
        private bool sticky, hovered, selected;
        public void SetSticky(bool value) { sticky = value; Show(); }
        /// <summary>
        /// The label shows while the pin is hovered, selected or sticky. SetActive is called only
        /// when that state differs from the label's current one.
        /// </summary>
        private void Show() { if (label != null && label.activeSelf != (sticky || hovered || selected)) label.SetActive(sticky || hovered || selected); }
        public void OnPointerEnter(PointerEventData e) { hovered = true; Show(); }
        public void OnPointerExit(PointerEventData e) { hovered = false; Show(); }
        public void OnSelect(BaseEventData e) { selected = true; Show(); }
        public void OnDeselect(BaseEventData e) { selected = false; Show(); }
        /// <summary>
        /// Disabling the pin never delivers exit or deselect events, so the flags are cleared here
        /// to keep the label from staying on.
        /// </summary>
        private void OnDisable() { hovered = selected = false; Show(); }
    }
}
