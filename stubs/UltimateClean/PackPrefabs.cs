// Stand-in for the UltimateClean GUI pack's prefabs and popup animator controller, built in code and registered as Resources.
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UltimateClean
{
    /// <summary>Registers the pack prefabs under the names the CleanStyles theme data uses.</summary>
    static class PackPrefabs
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            Resources.Register("UltimateClean/AnimatedButton", AnimatedButton);
            Resources.Register("UltimateClean/Toggle", Toggle);
            Resources.Register("UltimateClean/Switch", Switch);
            Resources.Register("UltimateClean/Slider", Slider);
            Resources.Register("UltimateClean/Panel", () => Visual("Panel", new Vector2(400, 300)));
            Resources.Register("UltimateClean/ButtonVisual", () => Visual("ButtonVisual", new Vector2(240, 60)));
            // The popup controller and the animators added to the button and switch prefabs are
            // bare RuntimeAnimatorController objects with only a name, holding no states,
            // parameters or clips, unlike the pack's own animated controllers.
            Resources.Register("UltimateClean/PopupController", () => new RuntimeAnimatorController { name = "PopupController" });
            if (!PlayerInput.Describers.Contains(DescribeSwitch)) PlayerInput.Describers.Add(DescribeSwitch);
        }

        static string DescribeSwitch(GameObject go)
        {
            var s = go.GetComponent<Switch>();
            return s == null ? null : "switch " + (s.IsToggled() ? "on" : "off");
        }

        static RectTransform Node(string name, Transform parent, Vector2 size)
        {
            var rt = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            if (parent != null) rt.SetParent(parent, false);
            rt.sizeDelta = size;
            return rt;
        }

        static RectTransform Stretched(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 inset)
        {
            var rt = Node(name, parent, Vector2.zero);
            rt.anchorMin = anchorMin; rt.anchorMax = anchorMax;
            rt.offsetMin = inset; rt.offsetMax = -inset;
            return rt;
        }

        static GameObject Asset(RectTransform root) { Object.MakeAsset(root.gameObject); return root.gameObject; }

        static Object Visual(string name, Vector2 size)
        {
            var root = Node(name, null, size);
            root.gameObject.AddComponent<Image>();
            return Asset(root);
        }

        static Object AnimatedButton()
        {
            var root = Node("AnimatedButton", null, new Vector2(240, 60));
            var image = root.gameObject.AddComponent<Image>();
            var button = root.gameObject.AddComponent<Button>();
            button.targetGraphic = image;
            button.transition = Selectable.Transition.Animation;
            root.gameObject.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "AnimatedButton" };
            return Asset(root);
        }

        static Object Toggle()
        {
            var root = Node("Toggle", null, new Vector2(60, 30));
            var background = root.gameObject.AddComponent<Image>();
            var toggle = root.gameObject.AddComponent<Toggle>();
            toggle.targetGraphic = background;
            var check = Stretched("Checkmark", root, Vector2.zero, Vector2.one, new Vector2(4, 4)).gameObject.AddComponent<Image>();
            toggle.graphic = check;
            return Asset(root);
        }

        static Object Switch()
        {
            var root = Node("Switch", null, new Vector2(120, 50));
            var background = root.gameObject.AddComponent<Image>();
            var button = root.gameObject.AddComponent<Button>();
            button.targetGraphic = background;
            button.transition = Selectable.Transition.Animation;
            root.gameObject.AddComponent<Animator>().runtimeAnimatorController = new RuntimeAnimatorController { name = "Switch" };
            root.gameObject.AddComponent<Switch>();
            var handle = Stretched("Handle", root, Vector2.zero, new Vector2(.5f, 1), new Vector2(4, 4));
            handle.gameObject.AddComponent<Image>();
            return Asset(root);
        }

        static Object Slider()
        {
            var root = Node("Slider", null, new Vector2(300, 32));
            var slider = root.gameObject.AddComponent<Slider>();
            Stretched("Background", root, new Vector2(0, .25f), new Vector2(1, .75f), Vector2.zero).gameObject.AddComponent<Image>();
            var fillArea = Stretched("Fill Area", root, new Vector2(0, .25f), new Vector2(1, .75f), Vector2.zero);
            var fill = Stretched("Fill", fillArea, Vector2.zero, new Vector2(0, 1), Vector2.zero);
            fill.gameObject.AddComponent<Image>();
            var slideArea = Stretched("Handle Slide Area", root, Vector2.zero, Vector2.one, new Vector2(10, 0));
            var handle = Node("Handle", slideArea, new Vector2(20, 0));
            handle.anchorMin = Vector2.zero; handle.anchorMax = new Vector2(0, 1);
            var handleImage = handle.gameObject.AddComponent<Image>();
            slider.fillRect = fill;
            slider.handleRect = handle;
            slider.targetGraphic = handleImage;
            return Asset(root);
        }
    }
}
