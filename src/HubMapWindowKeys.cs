using System;
using UnityEngine;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Keyboard for a full-window map: Escape leaves full window and F11, the hub's full-window
    /// key, switches it. It sits on the full-window layer, so it only listens while that layer is
    /// active; Exit itself decides what Escape undoes.
    /// </summary>
    public sealed class HubMapWindowKeys : MonoBehaviour
    {
        public Action Exit, Toggle;

        void Update()
        {
            if (Input.GetKeyDown(KeyCode.Escape)) Exit?.Invoke();
            else if (Input.GetKeyDown(KeyCode.F11)) Toggle?.Invoke();
        }
    }
}
