/*
 * Holds one club membership offer as public fields in a sealed, serializable class with no
 * behaviour.
 */
using System;

namespace Zalmevel.CentralHub {
    /// <summary>
    /// Read-only club membership record.
    /// </summary>
    [Serializable]
    public sealed class HubClubMembership {
        public string id;

        public string name;

        /// <summary>
        /// Price is a string, so no numeric arithmetic happens here.
        /// </summary>
        public string price;

        public string period;

        public string description;

        public string type;

        public string online_enrollment;

        public string join_url;

        /// <summary>
        /// The array has no initializer, so it stays null unless set.
        /// </summary>
        public string[] benefits;
    }
}
