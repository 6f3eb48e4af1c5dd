// Stub-only: the pointer and keyboard-free UI input the player's commands and the tests use (stands in for a person with a mouse on Unity's UI).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine.UI;

namespace UnityEngine.EventSystems
{
    /// <summary>Pointer actions at an object's screen centre, delivered to the handler interfaces as Unity's input
    /// module does (nearest handler up the parents), plus the state line the player's `tree` command prints.</summary>
    public static class PlayerInput
    {
        /// <summary>Extra state describers (e.g. a GUI pack's switch); each returns null or "" when it does not apply.</summary>
        public static readonly List<Func<GameObject, string>> Describers = new List<Func<GameObject, string>>();
        static GameObject hovered;

        static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);
        static string Quote(string s) => "\"" + (s ?? "").Replace("\\", "\\\\").Replace("\"", "\\\"").Replace("\r", "").Replace("\n", "\\n") + "\"";

        public static string Describe(GameObject go)
        {
            if (go == null) return "";
            var parts = new List<string>();
            foreach (var t in go.GetComponents<Text>()) if (t.enabled) parts.Add("text=" + Quote(t.text));
            foreach (var i in go.GetComponents<InputField>()) parts.Add("input " + Quote(i.text) + State(i));
            foreach (var b in go.GetComponents<Button>()) parts.Add("button" + State(b));
            foreach (var t in go.GetComponents<Toggle>()) parts.Add("toggle " + (t.isOn ? "on" : "off") + State(t));
            foreach (var s in go.GetComponents<Slider>()) parts.Add("slider " + F(s.value) + " " + F(s.minValue) + ".." + F(s.maxValue) + State(s));
            foreach (var d in go.GetComponents<Dropdown>())
                parts.Add("dropdown value=" + d.value + " " + Quote(d.value < d.options.Count ? d.options[d.value].text : "") +
                          " [" + string.Join(", ", d.options.Select(o => o.text)) + "]" + State(d));
            foreach (var s in go.GetComponents<ScrollRect>())
                parts.Add("scroll" + (s.vertical ? " v=" + F(s.verticalNormalizedPosition) : ""));
            foreach (var f in Describers.ToList())
            {
                string extra = null;
                try { extra = f(go); } catch (Exception e) { Debug.LogException(e); }
                if (!string.IsNullOrEmpty(extra)) parts.Add(extra);
            }
            return string.Join(" ", parts);
        }

        static string State(Selectable s) => s.IsInteractable() ? "" : " (not interactable)";

        public static bool Interactable(GameObject go)
        {
            if (go == null || !go.activeInHierarchy) return false;
            UIEvents.Groups(go, out bool interactable, out bool blocks);
            if (!interactable || !blocks) return false;
            foreach (var s in go.GetComponents<Selectable>()) if (!s.IsInteractable()) return false;
            return true;
        }

        // ---------- pointer ----------

        static Vector2 Centre(GameObject go)
        {
            if (go.transform is RectTransform rt)
            {
                var c = new Vector3[4];
                rt.GetWorldCorners(c);
                return (Vector2)(c[0] + c[2]) / 2f;
            }
            return go.transform.position;
        }

        /// <summary>Why a pointer at the object's centre would not reach it, or null.</summary>
        static string Reach(GameObject go, out Vector2 position)
        {
            position = default;
            if (go == null) return "no such object";
            if (!go.activeInHierarchy) return "'" + go.name + "' is not active";
            UIEvents.Groups(go, out _, out bool blocks);
            if (!blocks) return "'" + go.name + "' does not take the pointer (CanvasGroup blocksRaycasts is off)";
            position = Centre(go);
            var mask = Clipper(go.transform, position);
            if (mask != null) return "'" + go.name + "' is outside the visible part of '" + mask.name + "' (scroll first)";
            var hit = Raycast(position);
            if (hit != null && hit != go && !hit.transform.IsChildOf(go.transform) && !go.transform.IsChildOf(hit.transform))
                return "'" + go.name + "' is covered by '" + hit.name + "'";
            return null;
        }

        /// <summary>The topmost raycast-target graphic at a screen point, over all active root canvases with a
        /// GraphicRaycaster; later siblings and higher sorting orders are on top; masks clip.</summary>
        static GameObject Raycast(Vector2 point)
        {
            GameObject best = null;
            int bestOrder = int.MinValue;
            foreach (var canvas in Canvas.all.ToList())
            {
                if (canvas == null || !canvas.isActiveAndEnabled || !canvas.IsRoot || canvas.GetComponent<GraphicRaycaster>() == null) continue;
                foreach (var g in canvas.GetComponentsInChildren<Graphic>())
                {
                    if (!g.raycastTarget || !g.isActiveAndEnabled || g.rectTransform == null) continue;
                    if (!RectTransformUtility.RectangleContainsScreenPoint(g.rectTransform, point)) continue;
                    if (Clipped(g.transform, point)) continue;
                    UIEvents.Groups(g.gameObject, out _, out bool blocks);
                    if (!blocks) continue;
                    var owner = g.GetComponentInParent<Canvas>();
                    int order = owner != null ? owner.EffectiveOrder : canvas.sortingOrder;
                    // Graphics come in drawing order, so a later one at the same sorting order is on top.
                    if (order >= bestOrder) { bestOrder = order; best = g.gameObject; }
                }
            }
            return best;
        }

        static bool Clipped(Transform t, Vector2 point) => Clipper(t, point) != null;

        /// <summary>The nearest parent RectMask2D or Mask whose rect leaves the point out, or null.</summary>
        static Transform Clipper(Transform t, Vector2 point)
        {
            for (var p = t.parent; p != null; p = p.parent)
            {
                if (!(p is RectTransform rt)) continue;
                bool masks = false;
                foreach (var m in p.GetComponents<RectMask2D>()) masks |= m.enabled;
                foreach (var m in p.GetComponents<Mask>()) masks |= m.enabled;
                if (masks && !RectTransformUtility.RectangleContainsScreenPoint(rt, point)) return p;
            }
            return null;
        }

        /// <summary>
        /// The event data here carries only a position, plus whatever click count, delta or scroll
        /// delta the caller sets. Unity's input module also fills in the pressed and dragged
        /// objects, the raycast result and the mouse button.
        /// </summary>
        static PointerEventData Pointer(Vector2 position) =>
            new PointerEventData { position = position };

        /// <summary>Exit for objects the pointer leaves, enter for those it comes over (up to the common parent).</summary>
        static void Hover(GameObject go, PointerEventData data)
        {
            var oldChain = Chain(hovered);
            var newChain = Chain(go);
            foreach (var o in oldChain) if (!newChain.Contains(o)) UIEvents.Send<IPointerExitHandler>(o, h => h.OnPointerExit(data));
            foreach (var n in newChain) if (!oldChain.Contains(n)) UIEvents.Send<IPointerEnterHandler>(n, h => h.OnPointerEnter(data));
            hovered = go;
        }

        static List<GameObject> Chain(GameObject go)
        {
            var list = new List<GameObject>();
            if (go == null) return list;
            for (var t = go.transform; t != null; t = t.parent) list.Add(t.gameObject);
            return list;
        }

        /// <summary>Press: selection changes and pointer down; returns the object that took the press.</summary>
        static GameObject Press(GameObject go, PointerEventData data)
        {
            Hover(go, data);
            var system = EventSystem.current;
            if (system != null && UIEvents.Handler<ISelectHandler>(go) != system.currentSelectedGameObject)
                system.SetSelectedGameObject(null);
            var pressed = UIEvents.SendUp<IPointerDownHandler>(go, h => h.OnPointerDown(data));
            return pressed ?? UIEvents.Handler<IPointerClickHandler>(go);
        }

        static string NotInteractable(GameObject target)
        {
            if (target == null) return null;
            var selectables = target.GetComponents<Selectable>();
            if (selectables.Length > 0 && !selectables.Any(s => s.IsInteractable())) return "'" + target.name + "' is not interactable";
            return null;
        }

        public static string Click(GameObject go)
        {
            var why = Reach(go, out var position);
            if (why != null) return why;
            var clickTarget = UIEvents.Handler<IPointerClickHandler>(go);
            var downTarget = UIEvents.Handler<IPointerDownHandler>(go);
            if (clickTarget == null && downTarget == null) return "nothing on '" + go.name + "' or its parents takes a click";
            why = NotInteractable(clickTarget ?? downTarget);
            if (why != null) return why;
            var data = Pointer(position);
            data.clickCount = 1;
            var pressed = Press(go, data);
            UIEvents.Send<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            if (pressed != null && pressed == clickTarget) UIEvents.Send<IPointerClickHandler>(pressed, h => h.OnPointerClick(data));
            return null;
        }

        public static string Drag(GameObject go, float dx, float dy)
        {
            var why = Reach(go, out var position);
            if (why != null) return why;
            var target = UIEvents.Handler<IDragHandler>(go);
            if (target == null) return "nothing on '" + go.name + "' or its parents can be dragged";
            var data = Pointer(position);
            var pressed = Press(go, data);
            // Begin drag is sent straight after the press, with no drag threshold and no
            // initialize-potential-drag message. Unity's input module sends that message on press
            // and begins a drag only once the pointer passes the EventSystem's drag threshold.
            UIEvents.Send<IBeginDragHandler>(target, h => h.OnBeginDrag(data));
            const int steps = 5;
            var step = new Vector2(dx, dy) / steps;
            for (int i = 0; i < steps; i++)
            {
                data.delta = step;
                data.position += step;
                UIEvents.Send<IDragHandler>(target, h => h.OnDrag(data));
            }
            data.delta = Vector2.zero;
            UIEvents.Send<IPointerUpHandler>(pressed, h => h.OnPointerUp(data));
            UIEvents.Send<IEndDragHandler>(target, h => h.OnEndDrag(data));
            return null;
        }

        public static string Scroll(GameObject go, float dy)
        {
            var why = Reach(go, out var position);
            if (why != null) return why;
            var data = Pointer(position);
            data.scrollDelta = new Vector2(0, dy);
            Hover(go, data);
            return UIEvents.SendUp<IScrollHandler>(go, h => h.OnScroll(data)) != null ? null : "nothing on '" + go.name + "' or its parents scrolls";
        }

        // ---------- values ----------

        static T Find<T>(GameObject go) where T : Component
        {
            if (go == null) return null;
            var own = go.GetComponent<T>();
            return own != null ? own : go.GetComponentInChildren<T>();
        }

        static string Usable(Selectable s)
        {
            if (!s.gameObject.activeInHierarchy) return "'" + s.name + "' is not active";
            if (!Interactable(s.gameObject)) return "'" + s.name + "' is not interactable";
            return null;
        }

        public static string Type(GameObject go, string text)
        {
            var input = Find<InputField>(go);
            if (input == null) return go == null ? "no such object" : "'" + go.name + "' has no input field";
            var why = Usable(input);
            if (why != null) return why;
            var system = EventSystem.current;
            if (system != null)
            {
                if (system.currentSelectedGameObject == input.gameObject && !input.isFocused) system.SetSelectedGameObject(null);
                system.SetSelectedGameObject(input.gameObject);
            }
            if (!input.isFocused) input.BeginEdit();
            input.text = text ?? "";
            if (system != null && system.currentSelectedGameObject == input.gameObject) system.SetSelectedGameObject(null);
            input.EndEdit();
            return null;
        }

        public static string Set(GameObject go, string value)
        {
            if (go == null) return "no such object";
            var slider = Find<Slider>(go);
            var dropdown = Find<Dropdown>(go);
            if (slider != null && (dropdown == null || slider.gameObject == go))
            {
                var why = Usable(slider);
                if (why != null) return why;
                if (!float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out float v)) return "'" + value + "' is not a number";
                slider.value = v;
                return null;
            }
            if (dropdown != null)
            {
                var why = Usable(dropdown);
                if (why != null) return why;
                int index = dropdown.options.FindIndex(o => string.Equals(o.text, value, StringComparison.OrdinalIgnoreCase));
                if (index < 0 && int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int i) && i >= 0 && i < dropdown.options.Count) index = i;
                if (index < 0) return "'" + go.name + "' has no option '" + value + "'";
                dropdown.value = index;
                return null;
            }
            return "'" + go.name + "' is neither a slider nor a dropdown";
        }
    }
}
