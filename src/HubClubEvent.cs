/*
 * Carries one club event as public string fields in a sealed, serializable class, and no method
 * here parses or checks them.
 */
using System;

namespace Zalmevel.CentralHub {
    /// <summary>
    /// Read-only club event record.
    /// </summary>
    [Serializable]
    public sealed class HubClubEvent {
        public string id;
        public string name;
        public string summary;
        public string description;
        /// <summary>
        /// Date, time and timezone are separate strings, so callers must combine them to get a
        /// point in time.
        /// </summary>
        public string date;
        public string time;
        public string timezone;
        public string location;
        public string type;
        public string status;
        public string visibility;
        public string updated_at;
    }
}
