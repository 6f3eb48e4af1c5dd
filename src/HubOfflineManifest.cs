/*
 * Data serialized to JSON and encrypted as each saved region's manifest.
 */
namespace Zalmevel.CentralHub {
    public sealed class HubOfflineManifest {
        public int schema = 1;
        public string masterStyle, revision;
        public string[] urls;
    }
}
