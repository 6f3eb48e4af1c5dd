/*
 * Forwards each Changed event of the assigned HubClubs service to the refresh callback, runs it
 * once on Start, and unsubscribes on destroy.
 */
using System;
using UnityEngine;

namespace Zalmevel.CentralHub
{
    public sealed class HubClubDirectoryBinding : MonoBehaviour
    {
        public HubClubs service;
        public Action refresh;
        private void Start() { service.Changed += Changed; Changed(); }
        private void Changed() => refresh?.Invoke();
        private void OnDestroy()
        { if (service != null) service.Changed -= Changed; }
    }
}
