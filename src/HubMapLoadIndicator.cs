using UnityEngine;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Shows the compass marker on its object, turning, while the map loads, and hides it once the
    /// map has drawn a frame. The marker is hidden rather than the object, so this keeps watching.
    /// </summary>
    public sealed class HubMapLoadIndicator : MonoBehaviour
    {
        public HubNativeTileExplorer map;
        MapDestinationMarker marker;

        void Awake() { marker = GetComponent<MapDestinationMarker>(); }

        void Update()
        {
            if (marker == null) return;
            bool loading = map != null && !map.HasRendered;
            marker.enabled = loading;
            marker.engaged = loading;
        }
    }
}
