/*
 * Destroys the assigned texture when this component is destroyed.
 */
using UnityEngine;

namespace Zalmevel.CentralHub {
internal sealed class VillageArrivalFrame : MonoBehaviour {
    public Texture2D image;
    private void OnDestroy() { if (image != null) Object.Destroy(image); }
}
}
