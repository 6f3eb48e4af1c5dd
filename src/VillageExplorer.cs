/*
 * Runs a first-person walk through a village prefab shown in a RawImage. Initialize spawns the
 * prefab and hides buildings the access object refuses. It also creates a capsule walker with an
 * eye camera, swaps in its own ambient, fog and shadow settings, and static-batches most meshes.
 * Each frame Update resizes the render target when needed, handles mouse look and WASD movement,
 * finds the building the walker stands in, and fires Open or ToggleDecor on E or C. OnDisable,
 * OnEnable and OnDestroy put back or reapply the saved global render settings, and
 * environmentSaved marks whether a saved set still awaits restoring.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace Zalmevel.CentralHub
{
    public sealed class VillageExplorer : MonoBehaviour
    {
        public Text hint;
        public Text location;
        /// <summary>
        /// Invoked with the current building's module when E is pressed inside it; it may be left
        /// null.
        /// </summary>
        public Action<string> Open;
        public Action ToggleDecor;
        public bool MovementEnabled = true;
        private GameObject world;
        private GameObject walker;
        private CharacterController body;
        private Camera view;
        private RawImage output;
        private RenderTexture target;
        /// <summary>
        /// pitch starts at 3 degrees but only reaches the camera once mouse look runs.
        /// </summary>
        private float yaw, pitch = 3f, vertical, warmup, profileSeconds;
        private int profileFrames;
        private bool profileReported;
        private Color oldAmbient, oldFog;
        private bool oldFogEnabled;
        private float oldDensity, oldShadowDistance, oldLodBias;
        private FogMode oldFogMode;
        /// <summary>
        /// True while the values in the old* fields are still waiting to be put back;
        /// RestoreEnvironment clears it and OnEnable sets it again.
        /// </summary>
        private bool environmentSaved;
        private UnityEngine.Rendering.AmbientMode oldAmbientMode;
        /// <summary>
        /// Meshes produced by static batching in Initialize, kept so OnDestroy can destroy them.
        /// </summary>
        private readonly List<Mesh> combinedMeshes = new List<Mesh>();

        public VillageBuilding CurrentRoom { get; private set; }
        public Camera View { get { return view; } }

        public Transform Visitor { get { return walker != null ? walker.transform : null; } }
        public VillageBuilding[] Buildings { get; private set; }

        public void Initialize(RawImage image, IHubAccess access, int finish, int layout, string trip)
        {
            output = image;
            world = Instantiate(Resources.Load<GameObject>("Village/BasecampVillage"));
            world.name = "ZALMEVEL • walkable village";
            foreach (var building in world.GetComponentsInChildren<VillageBuilding>(true))
            {
                // Inactive children are included, so a building disabled in the prefab is switched
                // on when access allows it.
                building.gameObject.SetActive(access.Allows(building.module));
            }
            // Without the include-inactive flag only active buildings are returned, so Buildings
            // holds just the allowed ones and later room checks and decoration skip the rest.
            Buildings = world.GetComponentsInChildren<VillageBuilding>();
            foreach (var building in Buildings)
            {
                building.Decorate(finish, layout, trip);
            }

            walker = new GameObject("Village visitor", typeof(CharacterController));
            walker.transform.SetParent(world.transform, false);
            // Spawn point; Move sends the walker back near here when it leaves the playable box.
            walker.transform.position = new Vector3(0, 0.5f, -20f);
            body = walker.GetComponent<CharacterController>();
            body.height = 1.75f; body.radius = 0.28f; body.center = new Vector3(0, 0.9f, 0); body.stepOffset = 0.45f; body.slopeLimit = 45;

            var eye = new GameObject("Village eye camera", typeof(Camera));
            eye.transform.SetParent(walker.transform, false);
            eye.transform.localPosition = new Vector3(0, 1.65f, 0);
            view = eye.GetComponent<Camera>();
            // Only objects on layer 29 appear in this view.
            view.fieldOfView = 62; view.nearClipPlane = 0.08f; view.farClipPlane = 220; view.cullingMask = 1 << 29;
            view.clearFlags = CameraClearFlags.SolidColor;
            view.backgroundColor = new Color(.68f, .79f, .81f); view.allowHDR = false;
            foreach (var door in world.GetComponentsInChildren<VillageDoor>()) door.visitor = walker.transform;
            // Global settings are saved before being overwritten so RestoreEnvironment can restore
            // them; OnEnable applies these same values, and both places must stay in step.
            oldAmbient = RenderSettings.ambientLight;
            oldAmbientMode = RenderSettings.ambientMode;
            oldFog = RenderSettings.fogColor; oldFogEnabled = RenderSettings.fog;
            oldDensity = RenderSettings.fogDensity; oldFogMode = RenderSettings.fogMode;
            environmentSaved = true;
            oldShadowDistance = QualitySettings.shadowDistance; oldLodBias = QualitySettings.lodBias;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(.42f, .48f, .5f);
            RenderSettings.fog = true;
            // Fog takes the camera's clear colour, so distant geometry fades into the background.
            RenderSettings.fogColor = view.backgroundColor;
            RenderSettings.fogDensity = 0.0095f;
            RenderSettings.fogMode = FogMode.ExponentialSquared;
            QualitySettings.shadowDistance = 75; QualitySettings.lodBias = 1.0f;
            // Snapshot of the meshes before batching, so the step after it can pick out the new
            // combined meshes; objects under an LODGroup, under a door or inside a building's desk
            // are left out of batching.
            var originalMeshes = new HashSet<Mesh>(world.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh));
            // One-time render optimization. Every scene object's visibility,
            // collider, transforms, and labels remain intact for interaction.
            StaticBatchingUtility.Combine(world.GetComponentsInChildren<MeshFilter>()
                .Where(f => f.GetComponentInParent<LODGroup>() == null && f.GetComponentInParent<VillageDoor>() == null && !Buildings.Any(b => b.desk != null && f.transform.IsChildOf(b.desk)))
                .Select(f => f.gameObject).ToArray(), world);
            // Any mesh missing from the snapshot was produced by Combine; Distinct keeps one entry
            // per combined mesh, which many filters share.
            combinedMeshes.AddRange(world.GetComponentsInChildren<MeshFilter>().Select(f => f.sharedMesh).Where(m => m != null && !originalMeshes.Contains(m)).Distinct());
            Resize();
        }

        /// <summary>
        /// Width is clamped to 960..1920 and height keeps the screen's aspect: a 2560x1440 screen
        /// gives 1920x1080, an 800x600 screen gives 960x720; Max(1, …) avoids dividing by a zero
        /// width.
        /// </summary>
        private void Resize()
        {
            int width = Mathf.Clamp(Screen.width, 960, 1920);
            int height = Mathf.RoundToInt(width * (float)Screen.height / Mathf.Max(1, Screen.width));
            // Runs every frame from Update, so it returns unless the size changed rather than
            // reallocating the texture.
            if (target != null && target.width == width && target.height == height) return;
            if (target != null) { target.Release(); Destroy(target); }
            target = new RenderTexture(width, height, 24) { name = "Village view", antiAliasing = 4 };
            target.Create(); view.targetTexture = target; view.aspect = width / (float)height;
            output.texture = target;
        }

        private void Update()
        {
            if (view == null) return;
            Resize();
            // Debug builds log one average frame time: the first 2 seconds are skipped, then
            // frames are counted until more than 5 seconds pass, so 5.01 s over 300 frames logs
            // 16.7 ms.
            if (Debug.isDebugBuild && !profileReported)
            {
                warmup += Time.unscaledDeltaTime;
                if (warmup > 2f)
                {
                    profileSeconds += Time.unscaledDeltaTime;
                    profileFrames++;
                    if (profileSeconds > 5f)
                    {
                        profileReported = true;
                        float ms = profileSeconds * 1000f / profileFrames;
                        Debug.Log("ZALMEVEL village: " + ms.ToString("F1") + " ms/frame during five-second desktop sample.");
                    }
                }
            }
            // Holding right mouse locks and hides the cursor for looking; releasing it, Escape, or
            // disabling movement unlocks it.
            if (Input.GetKeyDown(KeyCode.Escape)) ReleaseLook();
            if (MovementEnabled && Input.GetMouseButtonDown(1))
            {
                Cursor.lockState = CursorLockMode.Locked;
                Cursor.visible = false;
            }
            if (Input.GetMouseButtonUp(1) || !MovementEnabled)
                ReleaseLook();
            if (MovementEnabled && Cursor.lockState == CursorLockMode.Locked)
            {
                // Yaw turns the walker body while pitch, clamped to ±65 degrees, tilts only the
                // camera, so the walking direction follows yaw alone.
                yaw += Input.GetAxisRaw("Mouse X") * 2f;
                pitch = Mathf.Clamp(pitch - Input.GetAxisRaw("Mouse Y") * 2f, -65f, 65f);
                walker.transform.rotation = Quaternion.Euler(0, yaw, 0);
                view.transform.localRotation = Quaternion.Euler(pitch, 0, 0);
            }
            // While a UI input field has focus, movement and the E and C shortcuts are ignored.
            bool typing = EventSystem.current?.currentSelectedGameObject?.GetComponent<InputField>() != null;
            Vector2 axis = MovementEnabled && !typing ? new Vector2(Input.GetAxisRaw("Horizontal"), Input.GetAxisRaw("Vertical")) : Vector2.zero;
            // Unscaled time keeps walking working when Time.timeScale is zero.
            Move(axis, Time.unscaledDeltaTime, Input.GetKey(KeyCode.LeftShift));

            // The first building in Buildings whose Contains accepts the position wins, so their
            // order matters where rooms overlap.
            CurrentRoom = null;
            foreach (var building in Buildings)
            {
                if (building.Contains(walker.transform.position)) { CurrentRoom = building; break; }
            }
            if (location != null) location.text = CurrentRoom != null ? CurrentRoom.title : "ZALMEVEL / LAKESIDE VILLAGE";
            if (hint != null) hint.text = CurrentRoom != null ? "E  Open " + CurrentRoom.module + "     /     C  Decorate cabins" : "W A S D  Walk    /    Hold right mouse to look    /    Shift  Faster    /    C  Decorate";
            if (MovementEnabled && !typing && Input.GetKeyDown(KeyCode.E) && CurrentRoom != null)
            {
                ReleaseLook();
                if (Open != null) Open(CurrentRoom.module);
            }
            // Unlike E, C still works while movement is disabled.
            if (!typing && Input.GetKeyDown(KeyCode.C))
            {
                ReleaseLook();
                if (ToggleDecor != null) ToggleDecor();
            }
        }
        /// <summary>
        /// Moves at 2.8 units per second, or 5 when fast, plus gravity, then sends the walker back
        /// to spawn facing yaw 0 if it leaves |x| ≤ 46, −36 ≤ z ≤ 38, y ≥ −4.
        /// </summary>
        public void Move(Vector2 input, float delta, bool fast = false)
        {
            if (body == null) return;
            // Clamping to length 1 stops diagonal input (1,1) from moving √2 times faster.
            input = Vector2.ClampMagnitude(input, 1);
            // On the ground a constant −2 keeps the controller pressed down; in the air vertical
            // speed drops by 18 per second, capped at −22.
            vertical = body.isGrounded ? -2 : Mathf.Max(-22, vertical - 18 * delta);
            Vector3 move = (walker.transform.right * input.x + walker.transform.forward * input.y) * (fast ? 5.0f : 2.8f);
            move.y = vertical;
            // The step time is capped at 0.05 s, so a long frame moves at most 0.25 units sideways
            // at fast speed, while gravity above accumulates with the uncapped delta.
            body.Move(move * Mathf.Min(delta, .05f));
            Vector3 position = walker.transform.position;
            if (Mathf.Abs(position.x) > 46 || position.z < -36 || position.z > 38 || position.y < -4)
                Teleport(new Vector3(0, .6f, -20), 0);
        }

        /// <summary>
        /// The controller is turned off around the position change because an enabled
        /// CharacterController can overwrite a directly set transform; vertical is reset so a fall
        /// does not carry over. Needs Initialize to have created the controller.
        /// </summary>
        public void Teleport(Vector3 point, float angle)
        {
            body.enabled = false;
            walker.transform.position = point;
            body.enabled = true;
            yaw = angle;
            walker.transform.rotation = Quaternion.Euler(0, yaw, 0);
            vertical = 0;
        }

        public void Decorate(int finish, int layout, string trip)
        {
            foreach (var building in Buildings) building.Decorate(finish, layout, trip);
        }

        void OnApplicationFocus(bool focus) { if (!focus) ReleaseLook(); }
        private static void ReleaseLook()
        {
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }
        /// <summary>
        /// Enabled again after OnDisable, the explorer shows its village and applies its render
        /// and quality settings once more, saving the current ones first.
        /// </summary>
        void OnEnable()
        {
            // world is null when OnEnable runs before Initialize, and environmentSaved stays true
            // until OnDisable restores, so this acts only on a re-enable after OnDisable.
            if (world == null || environmentSaved) return;
            world.SetActive(true);
            oldAmbient = RenderSettings.ambientLight; oldAmbientMode = RenderSettings.ambientMode;
            oldFog = RenderSettings.fogColor; oldFogEnabled = RenderSettings.fog;
            oldDensity = RenderSettings.fogDensity; oldFogMode = RenderSettings.fogMode;
            oldShadowDistance = QualitySettings.shadowDistance; oldLodBias = QualitySettings.lodBias;
            environmentSaved = true;
            RenderSettings.ambientMode = UnityEngine.Rendering.AmbientMode.Flat;
            RenderSettings.ambientLight = new Color(.42f, .48f, .5f);
            RenderSettings.fog = true; RenderSettings.fogColor = view.backgroundColor;
            RenderSettings.fogDensity = 0.0095f; RenderSettings.fogMode = FogMode.ExponentialSquared;
            QualitySettings.shadowDistance = 75; QualitySettings.lodBias = 1.0f;
        }
        void OnDisable()
        {
            ReleaseLook();
            if (world != null) world.SetActive(false);
            RestoreEnvironment();
        }
        private void RestoreEnvironment()
        {
            // The flag stops a second restore, so OnDestroy after OnDisable does not write back
            // the same saved values again.
            if (!environmentSaved) return;
            environmentSaved = false;
            RenderSettings.ambientMode = oldAmbientMode; RenderSettings.ambientLight = oldAmbient;
            RenderSettings.fogColor = oldFog; RenderSettings.fog = oldFogEnabled;
            RenderSettings.fogDensity = oldDensity; RenderSettings.fogMode = oldFogMode;
            QualitySettings.shadowDistance = oldShadowDistance; QualitySettings.lodBias = oldLodBias;
        }
        void OnDestroy()
        {
            ReleaseLook();
            if (world != null) { Destroy(world); RestoreEnvironment(); }
            if (target != null) { target.Release(); Destroy(target); }
            // Combined meshes are created at runtime, so they are destroyed here along with the
            // render texture.
            foreach (var mesh in combinedMeshes) if (mesh != null) Destroy(mesh);
        }
    }
}
