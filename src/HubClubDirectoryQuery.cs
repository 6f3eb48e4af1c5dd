/*
 * Filters, sorts and pages a club list from plain fields the directory UI sets. Apply narrows and
 * orders the full list, and Slice cuts one page from that result while clamping Page to the pages
 * that exist.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Zalmevel.CentralHub
{
    /// Pure Club Atlas filter/sort/page state. No scene, input or filesystem access.
    public sealed class HubClubDirectoryQuery
    {
        public const int PageSize = 20;
        public string Search = "";
        public string State = "";
        public string County = "";
        public readonly HashSet<string> Activities =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// 1 keeps only the viewer's own clubs, 2 keeps only clubs saved in the preferences, and
        /// any other value keeps all.
        /// </summary>
        public int Scope;
        /// <summary>
        /// 1 sorts by county, 2 by the joined activity list, and any other value by name.
        /// </summary>
        public int Sort;
        public int Page;
        public bool Descending;
        public HubMapBounds Area;

        /// Apply predicates in a fixed order; every step is complete before render.
        public HubClub[] Apply(IEnumerable<HubClub> clubs,
            HubClubDirectoryPreferences preferences)
        {
            IEnumerable<HubClub> rows = clubs.Where(c => c != null);
            if (State.Length > 0)
                rows = rows.Where(c => string.Equals(c.state, State, StringComparison.OrdinalIgnoreCase));
            if (County.Length > 0)
                rows = rows.Where(c => string.Equals(c.county, County, StringComparison.OrdinalIgnoreCase));
            // Matches the trimmed search text anywhere in name, county, summary and riding area
            // joined by spaces. A search for " trail " therefore matches "Ridge Trails".
            if (!string.IsNullOrWhiteSpace(Search))
                rows = rows.Where(c => (c.name + " " + c.county + " " + c.summary + " " + c.riding_area)
                    .IndexOf(Search.Trim(), StringComparison.OrdinalIgnoreCase) >= 0);
            if (Activities.Count > 0)
                rows = rows.Where(c => Activities.All(x =>
                    c.activities != null && c.activities.Contains(x)));
            if (Scope == 1) rows = rows.Where(c => c.is_mine);
            if (Scope == 2) rows = rows.Where(c => preferences.Contains(c.id));
            if (Area != null) rows = rows.Where(c => c.HasLocation && Area.Contains(c.lat.Value, c.lon.Value));
            Func<HubClub, string> key = Sort == 1
                ? (Func<HubClub, string>)(c => c.county ?? "")
                : Sort == 2 ? (c => string.Join(",", c.activities ?? Array.Empty<string>()))
                : c => c.name ?? "";
            // Ties fall back to name and then id in ordinal order. These secondary keys stay
            // ascending even when Descending is set, so equal keys keep a stable order.
            return (Descending
                ? rows.OrderByDescending(key, StringComparer.CurrentCultureIgnoreCase)
                : rows.OrderBy(key, StringComparer.CurrentCultureIgnoreCase))
                .ThenBy(c => c.name, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(c => c.id, StringComparer.Ordinal).ToArray();
        }

        public HubClub[] Slice(HubClub[] rows, int pageSize = PageSize)
        {
            pageSize = Math.Max(1, pageSize);
            // Page is clamped to the last existing page. With 45 rows and a page size of 20, the
            // last page is 44/20 = 2, so Page 5 becomes 2 and returns rows 40 to 44. No rows gives
            // page 0 and an empty slice.
            Page = Math.Max(0, Math.Min(Page, Math.Max(0, (rows.Length - 1) / pageSize)));
            return rows.Skip(Page * pageSize).Take(pageSize).ToArray();
        }

        /// <summary>
        /// Scope, Sort and Descending are kept, so clearing filters does not reset the view mode or
        /// order.
        /// </summary>
        public void Clear()
        {
            Search = State = County = "";
            Activities.Clear();
            Area = null;
            Page = 0;
        }
    }
}
