// Stand-in for the UltimateClean GUI pack's Switch control (UltimateClean.Switch).
using System;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateClean
{
    /// <summary>An on/off switch: a pointer click flips it, plays its Animator's "Enabled" or "Disabled" state
    /// and raises OnSwitchChange. A Button on the same object, when present, gates it by its interactable state.</summary>
    public class Switch : MonoBehaviour, IPointerClickHandler
    {
        bool toggled;

        public event Action<bool> OnSwitchChange;

        public bool IsToggled() => toggled;

        public void Toggle()
        {
            toggled = !toggled;
            var animator = GetComponent<Animator>();
            if (animator != null) animator.Play(toggled ? "Enabled" : "Disabled", 0, 0);
            OnSwitchChange?.Invoke(toggled);
        }

        public void OnPointerClick(PointerEventData eventData)
        {
            if (!isActiveAndEnabled) return;
            var button = GetComponent<Button>();
            if (button != null && !button.IsInteractable()) return;
            Toggle();
        }
    }
}
