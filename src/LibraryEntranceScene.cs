/*
 * Builds and drives a camera-rendered Library entrance. SetWaiting places the camera on its
 * handheld approach and records that pose, and SetEntry then swings the hinged door and carries
 * the camera along a curve from the recorded pose to the desk, so SetWaiting must run first. Both
 * end with UpdateRoom, which keeps the interior backdrop filling the view and passes progress
 * values to the room and door shaders. Meshes and materials made by the helpers are kept in lists
 * so OnDestroy can free them with the render texture and stage.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Zalmevel.CentralHub
{
    /// <summary>
    /// Camera-rendered Library entrance: a hinged door swings open and the view
    /// travels through the doorway to the desk.
    /// </summary>
    public sealed partial class LibraryEntranceScene : MonoBehaviour
    {
        /// <summary>
        /// Every quad made by Quad is placed on this layer.
        /// </summary>
        const int StageLayer = 30;
        const float Width = 16f, Height = 10f, StartZ = -14f, DeskZ = 1.8f;
        static readonly Rect DoorUV = new Rect(.462f, .421f, .085f, .234f);
        readonly List<Mesh> meshes = new List<Mesh>();
        readonly List<Material> materials = new List<Material>();
        GameObject stage;
        Camera view;
        Transform hinge, interior;
        Material roomMaterial, doorMaterial;
        RenderTexture target;
        Vector3 journeyStart;

        public float DoorAngle { get; private set; }
        public Vector3 CameraPosition => view != null ? view.transform.position : Vector3.zero;
        public bool HasCrossedThreshold => CameraPosition.z > 0.22f;
        public float EntryProgress { get; private set; }
        public bool IsAtDesk => EntryProgress >= 1f && HasCrossedThreshold;

        /// <summary>
        /// Midpoint of the Left/Right and Bottom/Top bounds at z 0; the camera paths in SetWaiting
        /// and SetEntry aim at it.
        /// </summary>
        Vector3 Eye => new Vector3((Left + Right) * .5f, (Bottom + Top) * .5f, 0);
        Material Material(Texture texture, Color tint)
        {
            // Each call loads the shader and creates a new material, which is recorded so
            // OnDestroy can destroy it.
            Material m = new Material(Resources.Load<Shader>("Shaders/LibraryStage"));
            m.mainTexture = texture;
            m.color = tint;
            materials.Add(m);
            return m;
        }

        void Facade(string name, Rect uv, Material material)
        {
            // Maps a facade UV rect onto the z = 0 plane with UV 0.5 at the origin and the texture
            // spread over 16 by 10 units: xMin 0.25 with width 0.5 gives x -4 and w 8.
            float x = (uv.xMin - .5f) * Width, y = (uv.yMin - .5f) * Height;
            float w = uv.width * Width, h = uv.height * Height;
            Quad(name, stage.transform,
                new Vector3(x, y, 0), new Vector3(x + w, y, 0),
                new Vector3(x + w, y + h, 0), new Vector3(x, y + h, 0),
                material, uv);
        }

        GameObject Quad(string name, Transform parent, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Material material, Rect uv, Rect? farUV = null)
        {
            // Corners a, b, c, d go round the quad in order and split into triangles 0-1-2 and
            // 0-2-3; UV returns its corners in the same order.
            Mesh mesh = new Mesh { name = name, vertices = new[] { a, b, c, d }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
            mesh.uv = UV(uv);
            if (farUV.HasValue) mesh.uv2 = UV(farUV.Value);
            mesh.RecalculateBounds();
            meshes.Add(mesh);
            GameObject go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer)) { layer = StageLayer };
            go.transform.SetParent(parent, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
            return go;
        }

        static Vector2[] UV(Rect r)
        {
            return new[] { new Vector2(r.xMin, r.yMin), new Vector2(r.xMax, r.yMin), new Vector2(r.xMax, r.yMax), new Vector2(r.xMin, r.yMax) };
        }

        /// <summary>
        /// Handheld approach toward the closed doorway; the pose reached here is
        /// where the entry journey starts.
        /// </summary>
        public void SetWaiting(float approach, float bob)
        {
            if (view == null) return;
            EntryProgress = 0;
            DoorAngle = 0;
            hinge.localRotation = Quaternion.identity;
            // Approach is clamped, then the camera lerps from z -14 to -10.5 while moving toward
            // 30% of Eye, with bob added to y on top; approach 0.5 gives z -12.25.
            view.transform.position = Vector3.Lerp(new Vector3(0, 0, StartZ), new Vector3(Eye.x * .3f, Eye.y * .3f, -10.5f), Mathf.Clamp01(approach)) + new Vector3(0, bob, 0);
            // SetEntry's curve starts from this pose, so the journey picks up exactly where
            // waiting left the camera.
            journeyStart = view.transform.position;
            UpdateRoom();
        }

        /// <summary>
        /// Opens the door over the first part of the progress while the camera
        /// glides through the doorway and settles at the desk.
        /// </summary>
        public void SetEntry(float progress)
        {
            if (view == null) return;
            EntryProgress = Mathf.Clamp01(progress);
            float p = EntryProgress;
            float eased = p * p * (3 - 2 * p);
            // The door finishes its 106 degree swing by 31% progress; at 15.5% SmoothStep gives
            // 0.5, so 53 degrees.
            DoorAngle = 106 * Mathf.SmoothStep(0, 1, Mathf.Clamp01(p / 0.31f));
            hinge.localRotation = Quaternion.Euler(0, -DoorAngle, 0);
            Vector3 settle = new Vector3(Eye.x, Eye.y, DeskZ);
            // A cubic Bezier from the journey start to the set-down at the desk.
            view.transform.position =
                Mathf.Pow(1 - eased, 3) * journeyStart +
                3 * Mathf.Pow(1 - eased, 2) * eased * new Vector3(Eye.x, Eye.y, -5.9f) +
                3 * (1 - eased) * eased * eased * new Vector3(Eye.x, Eye.y, 1.5f) +
                eased * eased * eased * settle;
            UpdateRoom();
        }

        void UpdateRoom()
        {
            float sceneZ = 8f;
            // Half-height of the view frustum at depth 8: a camera at z -10.5 with a 60 degree
            // field gives 18.5 × tan 30°, about 10.7.
            float half = (sceneZ - view.transform.position.z) * Mathf.Tan(view.fieldOfView * .5f * Mathf.Deg2Rad);
            // The backdrop follows the camera's x and y so it stays centred in view as the camera
            // travels.
            interior.position = new Vector3(view.transform.position.x, view.transform.position.y, sceneZ);
            interior.localScale = new Vector3(half * 1.6f, half, 1); // 16:10 aspect
            // _LookDown eases from 0.17 to 0 between 20% and 60% progress; _TravelZoom then rises
            // from 1 to 2.3 over the last 43%, and _Settle over the last 10%.
            roomMaterial.SetFloat("_LookDown", .17f * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.2f, .6f, EntryProgress))));
            roomMaterial.SetFloat("_TravelZoom",
                Mathf.Lerp(1f, 2.3f,
                Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.57f, 1, EntryProgress))));
            roomMaterial.SetFloat("_Settle", Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.9f, 1, EntryProgress)));
            // Door blend follows camera depth, not progress, rising from 0 at z -9 to 1 at z -3.
            doorMaterial.SetFloat("_Blend", Mathf.SmoothStep(0, 1, Mathf.InverseLerp(-9f, -3f, view.transform.position.z)));
            // Shade falls from 1 to 0.72 in step with the door angle, reaching 0.72 when the door
            // is fully open at 106 degrees.
            doorMaterial.SetFloat("_Shade", Mathf.Lerp(1, .72f, DoorAngle / 106f));
        }

        /// <summary>
        /// Renders the camera explicitly each LateUpdate, and only when both the camera and the
        /// target exist.
        /// </summary>
        public void RenderNow() { if (view != null && target != null) view.Render(); }
        void LateUpdate() { RenderNow(); }
        void OnEnable() { if (stage != null) stage.SetActive(true); }
        void OnDisable() { if (stage != null) stage.SetActive(false); }
        void OnDestroy()
        {
            // The target is detached before it is released so the camera no longer points at a
            // freed texture.
            if (view != null) view.targetTexture = null;
            if (target != null) { target.Release(); Destroy(target); }
            if (stage != null) Destroy(stage);
            foreach (Mesh mesh in meshes) if (mesh != null) Destroy(mesh);
            foreach (Material material in materials) if (material != null) Destroy(material);
        }
    }
}
