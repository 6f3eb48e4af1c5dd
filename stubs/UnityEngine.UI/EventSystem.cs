// Stand-in for Unity's event system (UnityEngine.EventSystems): UIBehaviour, EventSystem, StandaloneInputModule, event data and handler interfaces.
using System;
using System.Collections.Generic;

namespace UnityEngine.EventSystems
{
    /// <summary>Base of the UI components: the lifecycle messages are virtual so subclasses can extend them.</summary>
    public abstract class UIBehaviour : MonoBehaviour
    {
        protected virtual void Awake() { }
        protected virtual void OnEnable() { }
        protected virtual void Start() { }
        protected virtual void OnDisable() { }
        protected virtual void OnDestroy() { }
        public virtual bool IsActive() => isActiveAndEnabled;
        protected virtual void OnRectTransformDimensionsChange() { }
    }

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerExitHandler : IEventSystemHandler { void OnPointerExit(PointerEventData eventData); }
    public interface IPointerDownHandler : IEventSystemHandler { void OnPointerDown(PointerEventData eventData); }
    public interface IPointerUpHandler : IEventSystemHandler { void OnPointerUp(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IBeginDragHandler : IEventSystemHandler { void OnBeginDrag(PointerEventData eventData); }
    public interface IDragHandler : IEventSystemHandler { void OnDrag(PointerEventData eventData); }
    public interface IEndDragHandler : IEventSystemHandler { void OnEndDrag(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }
    public interface ISelectHandler : IEventSystemHandler { void OnSelect(BaseEventData eventData); }
    public interface IDeselectHandler : IEventSystemHandler { void OnDeselect(BaseEventData eventData); }
    public interface ISubmitHandler : IEventSystemHandler { void OnSubmit(BaseEventData eventData); }
    public interface ICancelHandler : IEventSystemHandler { void OnCancel(BaseEventData eventData); }

    /// <summary>
    /// Unity's BaseEventData is constructed from an EventSystem and has used, Use and
    /// selectedObject; this one has no members.
    /// </summary>
    public class BaseEventData { }

    public class PointerEventData : BaseEventData
    {
        /// <summary>
        /// Unity's InputButton also has Right and Middle.
        /// </summary>
        public enum InputButton { Left }
        public Vector2 position { get; set; }
        public Vector2 delta { get; set; }
        public Vector2 scrollDelta { get; set; }
        public InputButton button { get; set; }
        public int clickCount { get; set; }
        /// <summary>Overlay canvases only: no camera.</summary>
        public Camera pressEventCamera => null;
    }

    /// <summary>Keeps the selected object and sends select/deselect to the handlers.</summary>
    public class EventSystem : UIBehaviour
    {
        static readonly List<EventSystem> systems = new List<EventSystem>();
        GameObject selected;
        bool selecting;

        public static EventSystem current
        {
            get
            {
                systems.RemoveAll(s => s == null);
                return systems.Count > 0 ? systems[0] : null;
            }
        }

        public GameObject currentSelectedGameObject => selected;

        public void SetSelectedGameObject(GameObject selected)
        {
            // A call made during select or deselect handling is dropped silently here; Unity also
            // refuses it but logs an error.
            if (selecting) return;
            if (ReferenceEquals(selected, this.selected)) return;
            selecting = true;
            try
            {
                var data = new BaseEventData();
                var previous = this.selected;
                if (previous != null) UIEvents.Send<IDeselectHandler>(previous, h => h.OnDeselect(data));
                this.selected = selected;
                if (selected != null) UIEvents.Send<ISelectHandler>(selected, h => h.OnSelect(data));
            }
            finally { selecting = false; }
        }

        protected override void OnEnable() { base.OnEnable(); if (!systems.Contains(this)) systems.Add(this); }
        protected override void OnDisable() { systems.Remove(this); base.OnDisable(); }
    }

    /// <summary>Keyboard part of the standalone module: Return/Enter submits and Escape cancels the selection.
    /// The pointer part is driven by the player through PlayerInput.</summary>
    public class StandaloneInputModule : UIBehaviour
    {
        void Update()
        {
            var system = GetComponent<EventSystem>();
            if (system == null || !system.isActiveAndEnabled) return;
            var target = system.currentSelectedGameObject;
            if (target == null || !target.activeInHierarchy) return;
            var data = new BaseEventData();
            // Keys are read directly here; Unity's module reads the Submit and Cancel input axes
            // and also sends move events for navigation.
            if (Input.GetKeyDown(KeyCode.Return) || Input.GetKeyDown(KeyCode.KeypadEnter)) UIEvents.Send<ISubmitHandler>(target, h => h.OnSubmit(data));
            if (Input.GetKeyDown(KeyCode.Escape)) UIEvents.Send<ICancelHandler>(target, h => h.OnCancel(data));
        }
    }

    /// <summary>Delivery of events to handler components, as Unity's ExecuteEvents does it.</summary>
    internal static class UIEvents
    {
        static bool Live(Component c) => c is Behaviour b ? b.isActiveAndEnabled : c != null && c.gameObject.activeInHierarchy;

        /// <summary>Calls every live handler of T on the object; true when there was one.</summary>
        internal static bool Send<T>(GameObject go, Action<T> call) where T : class, IEventSystemHandler
        {
            if (go == null) return false;
            bool any = false;
            foreach (var c in go.GetComponents<Component>())
            {
                if (!(c is T h) || !Live(c)) continue;
                any = true;
                try { call(h); } catch (Exception e) { Debug.LogException(e); }
            }
            return any;
        }

        internal static bool Handles<T>(GameObject go) where T : class, IEventSystemHandler
        {
            foreach (var c in go.GetComponents<Component>()) if (c is T && Live(c)) return true;
            return false;
        }

        /// <summary>The object itself or the nearest parent that has a live handler of T.</summary>
        internal static GameObject Handler<T>(GameObject go) where T : class, IEventSystemHandler
        {
            for (var t = go != null ? go.transform : null; t != null; t = t.parent)
                if (Handles<T>(t.gameObject)) return t.gameObject;
            return null;
        }

        internal static GameObject SendUp<T>(GameObject go, Action<T> call) where T : class, IEventSystemHandler
        {
            var h = Handler<T>(go);
            if (h != null) Send(h, call);
            return h;
        }

        /// <summary>Whether the CanvasGroups above the object allow interaction / raycasts.</summary>
        internal static void Groups(GameObject go, out bool interactable, out bool blocksRaycasts)
        {
            interactable = blocksRaycasts = true;
            for (var t = go.transform; t != null; t = t.parent)
            {
                bool stop = false;
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (!g.enabled) continue;
                    interactable &= g.interactable;
                    blocksRaycasts &= g.blocksRaycasts;
                    if (g.ignoreParentGroups) stop = true;
                }
                if (stop) break;
            }
        }
    }
}
