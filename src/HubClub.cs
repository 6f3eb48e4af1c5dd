/*
 * Serializable records for one club as the directory receives it. They carry profile text, contact
 * fields, optional coordinates, tag and activity lists, offered services, membership options and
 * per-viewer flags.
 */
using System;

namespace Zalmevel.CentralHub
{
    [Serializable] public sealed class HubClub
    {
        public string id, slug, name, summary, county, role, status, updated_at, about, membership_note;
        public string profile_path, tagline, why_join, website_url, public_email, public_phone, image_alt, image_revision;
        public string state, riding_area;
        public double? lat, lon;
        /// <summary>
        /// A club counts as located only when both coordinates are set and HubMapJournal.Valid
        /// accepts them. The area filter and the map pins skip any club without a location.
        /// </summary>
        public bool HasLocation => lat.HasValue && lon.HasValue && HubMapJournal.Valid(lat.Value, lon.Value, 6);
        public string[] tags = Array.Empty<string>();
        public string[] activities = Array.Empty<string>();
        public HubClubServices services = new HubClubServices();
        public HubClubMembership[] membership_options = Array.Empty<HubClubMembership>();
        public bool image_illustrative, is_mine, can_manage, confirmed;
    }

    [Serializable] public sealed class HubClubServices
    {
        public bool memberships, events, documents, trails;
    }
}
