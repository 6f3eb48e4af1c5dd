// Stand-in for Unity's rendering and 3D types (Material, Shader, Mesh, renderers, Camera, TextMesh, LODGroup, CharacterController, ParticleSystem): they keep their values and draw nothing.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public sealed class Shader : Object { }

    /// <summary>Named shader properties, shared by Material and MaterialPropertyBlock.</summary>
    internal sealed class ShaderValues
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        internal T Get<T>(string name, T fallback) => values.TryGetValue(name, out var v) && v is T t ? t : fallback;
        internal void CopyFrom(ShaderValues other) { values.Clear(); foreach (var kv in other.values) values[kv.Key] = kv.Value; }
    }

    public class Material : Object
    {
        readonly ShaderValues props = new ShaderValues();
        public Shader shader { get; set; }

        /// <summary>A null shader is accepted and kept (Resources.Load of a missing shader gives null).</summary>
        public Material(Shader shader) { this.shader = shader; name = shader != null ? shader.name : ""; }
        public Material(Material source)
        {
            if (source == null) return;
            shader = source.shader; name = source.name;
            props.CopyFrom(source.props);
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public void SetFloat(string name, float value) => props.values[name] = value;
        public void SetColor(string name, Color value) => props.values[name] = value;
        public Color GetColor(string name) => props.Get(name, Color.white);
        public void SetTexture(string name, Texture value) => props.values[name] = value;
        public Texture GetTexture(string name) => props.Get<Texture>(name, null);
    }

    public sealed class MaterialPropertyBlock
    {
        internal readonly ShaderValues props = new ShaderValues();
        public void SetColor(string name, Color value) => props.values[name] = value;
    }

    public sealed class Mesh : Object { }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        readonly ShaderValues block = new ShaderValues();
        Material[] shared = Array.Empty<Material>();
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { shared = new[] { value }; } }
        public void GetPropertyBlock(MaterialPropertyBlock properties) => properties.props.CopyFrom(block);
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) block.values.Clear(); else block.CopyFrom(properties.props); }
    }

    public class MeshRenderer : Renderer { }

    public static class StaticBatchingUtility
    {
        /// <summary>Batching is a drawing optimisation; nothing is drawn here, so the objects stay as they are.</summary>
        public static void Combine(GameObject[] gos, GameObject staticBatchRoot) { }
    }

    public enum CameraClearFlags { Skybox, SolidColor }

    public sealed class Camera : Behaviour
    {
        float? fixedAspect;
        public float fieldOfView { get; set; } = 60;
        public float nearClipPlane { get; set; } = .3f;
        public float farClipPlane { get; set; } = 1000;
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(.19f, .3f, .47f, 0);
        public bool allowHDR { get; set; } = true;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5;
        public RenderTexture targetTexture { get; set; }
        public float aspect
        {
            get => fixedAspect ?? (targetTexture != null ? targetTexture.width / (float)Math.Max(1, targetTexture.height) : Screen.width / (float)Math.Max(1, Screen.height));
            set => fixedAspect = value;
        }

        /// <summary>Draws no geometry: only the clear step, which fills targetTexture with backgroundColor.</summary>
        public void Render()
        {
            if (targetTexture == null) return;
            // Skybox fills targetTexture with backgroundColor just as SolidColor does here,
            // whereas Unity draws the skybox for that flag.
            if (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox) targetTexture.Fill(backgroundColor);
        }
    }

    [RequireComponent(typeof(MeshRenderer))]
    public sealed class TextMesh : Component
    {
        public string text { get; set; } = "Hello World";
        public Font font { get; set; }
        public float characterSize { get; set; } = 1;
    }

    public sealed class LODGroup : Component { }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
    }

    public enum CollisionFlags { None }

    /// <summary>Keeps its shape; Move moves the transform without collisions (there is no physics here).</summary>
    public sealed class CharacterController : Collider
    {
        public float height { get; set; } = 2;
        public float radius { get; set; } = .5f;
        public Vector3 center { get; set; }
        public float stepOffset { get; set; } = .3f;
        public float slopeLimit { get; set; } = 45;
        public bool isGrounded { get; private set; }
        public CollisionFlags Move(Vector3 motion)
        {
            if (!enabled) return CollisionFlags.None;
            transform.position += motion;
            // isGrounded is always false after a move here, whereas Unity sets it true when the
            // capsule touched ground during the move.
            isGrounded = false;
            return CollisionFlags.None;
        }
    }

    public enum ParticleSystemSimulationSpace { Local }
    public enum ParticleSystemShapeType { Cone, Box }

    public sealed class ParticleSystemRenderer : Renderer { }

    /// <summary>Keeps its module settings; emits nothing.</summary>
    [RequireComponent(typeof(ParticleSystemRenderer))]
    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public MinMaxCurve(float constant) { this.constant = constant; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }
        public struct MinMaxGradient
        {
            public Color color;
            public MinMaxGradient(Color color) { this.color = color; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        internal sealed class Settings
        {
            public MinMaxCurve startLifetime = 5, startSpeed = 5, startSize = 1, rateOverTime = 10;
            public MinMaxGradient startColor = Color.white;
            public int maxParticles = 1000;
            public ParticleSystemSimulationSpace simulationSpace;
            public bool prewarm;
            public ParticleSystemShapeType shapeType = ParticleSystemShapeType.Cone;
            public Vector3 scale = Vector3.one;
        }
        readonly Settings s = new Settings();

        // Modules are views onto the system, as in Unity: writing through a copy changes the system.
        public struct MainModule
        {
            readonly Settings s;
            internal MainModule(Settings s) { this.s = s; }
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public bool prewarm { get => s.prewarm; set => s.prewarm = value; }
        }
        public struct EmissionModule
        {
            readonly Settings s;
            internal EmissionModule(Settings s) { this.s = s; }
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }
        public struct ShapeModule
        {
            readonly Settings s;
            internal ShapeModule(Settings s) { this.s = s; }
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public Vector3 scale { get => s.scale; set => s.scale = value; }
        }
        public MainModule main => new MainModule(s);
        public EmissionModule emission => new EmissionModule(s);
        public ShapeModule shape => new ShapeModule(s);
    }
}
