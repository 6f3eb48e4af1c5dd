/*
 * Holds one club document's metadata as public fields in a sealed, serializable class with no
 * methods, so field-based serializers can fill it directly.
 */
using System;

namespace Zalmevel.CentralHub {
    /// <summary>
    /// Read-only club document record.
    /// </summary>
    [Serializable]
    public sealed class HubClubDocument {
        public string id;

        public string title;

        public string description;

        public string category;

        public string visibility;

        /// <summary>
        /// Timestamps stay raw strings, and nothing here parses or validates them.
        /// </summary>
        public string updated_at;

        public string expiration;

        public string filename;

        public string content_type;
        public string sha256;
        public string file_path;
        public int version;
        /// <summary>
        /// Size is a long, so values above the int range still fit.
        /// </summary>
        public long bytes;
    }
}
