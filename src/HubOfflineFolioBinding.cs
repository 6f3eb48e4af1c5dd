using System;
using UnityEngine;
using UnityEngine.UI;

namespace Zalmevel.CentralHub
{
    public sealed class HubOfflineFolioBinding : MonoBehaviour
    {
        public HubOfflineMaps manager;
        public Text status;
        public RectTransform progress;
        public Action Refresh;
        bool wasBusy;
        /// <summary>
        /// Draws once at start, because Changed only fires on later updates.
        /// </summary>
        private void Start() { wasBusy = manager.Busy; manager.Changed += Changed; Changed(); }
        /// <summary>
        /// The progress bar fills its rail; the region list is redrawn when a download ends, the
        /// first Changed after Busy turns false.
        /// </summary>
        private void Changed()
        {
            if (status != null) status.text = manager.Status;
            if (progress != null) progress.sizeDelta = new Vector2(((RectTransform)progress.parent).rect.width * Mathf.Clamp01(manager.Progress), progress.sizeDelta.y);
            bool ended = wasBusy && !manager.Busy;
            wasBusy = manager.Busy;
            if (ended) Refresh?.Invoke();
        }
        private void OnDestroy()
        { if (manager != null) manager.Changed -= Changed; }
    }
}
