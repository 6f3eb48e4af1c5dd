// Stand-in for the Unity engine's attributes, yield instructions, assets (Font, TextAsset) and Animator.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class DisallowMultipleComponent : Attribute { }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute { public string menuName; }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        internal readonly Type component;
        public RequireComponent(Type component) { this.component = component; }
    }
    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType type) { loadType = type; }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public abstract class CustomYieldInstruction : System.Collections.IEnumerator
    {
        public abstract bool keepWaiting { get; }
        public object Current => null;
        public bool MoveNext() => keepWaiting;
        public virtual void Reset() { }
    }
    public sealed class WaitForSecondsRealtime : CustomYieldInstruction
    {
        double end = -1;
        public float waitTime { get; set; }
        public WaitForSecondsRealtime(float time) { waitTime = time; }
        public override bool keepWaiting
        {
            get
            {
                if (end < 0) end = Time.realtimeSinceStartupAsDouble + waitTime;
                if (Time.realtimeSinceStartupAsDouble < end) return true;
                end = -1; return false;
            }
        }
    }
    public class AsyncOperation : YieldInstruction
    {
        /// <summary>
        /// Any operation reports done at once in this stub, while Unity's isDone stays false until
        /// the operation finishes.
        /// </summary>
        public virtual bool isDone => true;
    }

    public enum FontStyle { Normal, Bold }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum HorizontalWrapMode { Wrap }
    public enum VerticalWrapMode { Truncate }

    /// <summary>A font asset: text is not rasterised, so it only carries its name.</summary>
    public sealed class Font : Object
    {
        public Font(string name) { this.name = name; }
        public Material material { get; set; }
        /// <summary>
        /// The size is ignored and only the first name is kept, so an empty array throws here.
        /// </summary>
        public static Font CreateDynamicFontFromOSFont(string[] fontnames, int size) => new Font(fontnames[0]);
        public static event Action<Font> textureRebuilt;
        public void RequestCharactersInTexture(string characters, int size = 0, FontStyle style = FontStyle.Normal) { }
    }

    /// <summary>Nothing is rasterised, so a screenshot is a blank frame of the screen's size.</summary>
    public static class ScreenCapture
    {
        public static void CaptureScreenshot(string filename)
        {
            var frame = new Texture2D(Screen.width, Screen.height);
            System.IO.File.WriteAllBytes(filename, frame.EncodeToPNG());
            Object.Destroy(frame);
        }
    }

    public sealed class TextAsset : Object
    {
        readonly byte[] data;
        internal TextAsset(byte[] bytes) { data = bytes; }
        public string text => System.Text.Encoding.UTF8.GetString(data);
        public override string ToString() => text;
    }

    public class RuntimeAnimatorController : Object { }
    public enum AnimatorUpdateMode { UnscaledTime }

    /// <summary>Keeps its controller and speed; it does not animate.</summary>
    public sealed class Animator : Behaviour
    {
        public RuntimeAnimatorController runtimeAnimatorController { get; set; }
        public AnimatorUpdateMode updateMode { get; set; }
        public float speed { get; set; } = 1f;
        public void Play(string stateName, int layer, float normalizedTime) { }
        public void Update(float deltaTime) { }
    }
}

namespace UnityEngine.SceneManagement
{
    public static class SceneManager { }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    [Serializable]
    public abstract class UnityEventBase
    {
        protected readonly List<Delegate> calls = new List<Delegate>();
        protected void Run(params object[] args)
        {
            foreach (var d in calls.ToArray())
                try { d.DynamicInvoke(args); }
                catch (System.Reflection.TargetInvocationException e) { Engine.Log(e.InnerException ?? e); }
        }
    }
    [Serializable]
    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) => calls.Add(call);
        public void Invoke() => Run();
    }
    [Serializable]
    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) => calls.Add(call);
        public void Invoke(T0 arg0) => Run(arg0);
    }
}
