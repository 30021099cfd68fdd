// Stand-in for the game's RoR2 assembly (no registry serves it): the camera rig following a body, camera modes and their per-rig pitch/yaw.
using System.Collections.Generic;
using RoR2.CameraModes;
using UnityEngine;

namespace RoR2
{
    public struct PitchYawPair
    {
        public readonly float pitch, yaw;
        public PitchYawPair(float pitch, float yaw) { this.pitch = pitch; this.yaw = yaw; }
    }

    public struct CameraState
    {
        public Vector3 position;
        public Quaternion rotation;
        public float fov;
    }

    public partial class SceneCamera : MonoBehaviour { }

    public partial class CameraRigController : MonoBehaviour
    {
        public Camera sceneCam;
        public GameObject target;
        public CameraModeBase cameraMode;
        public LocalUser localUserViewer;
        public CameraState currentCameraState { get; private set; }

        void Update()
        {
            if (localUserViewer != null) target = localUserViewer.cachedBodyObject;
        }

        public void SetCameraState(CameraState cameraState)
        {
            currentCameraState = cameraState;
            if (!sceneCam) return;
            sceneCam.transform.SetPositionAndRotation(cameraState.position, cameraState.rotation);
            if (cameraState.fov > 0f) sceneCam.fieldOfView = cameraState.fov;
        }

        static readonly On.RoR2.CameraRigController.orig_LateUpdate origLateUpdate = self => self.LateUpdateOrig();
        void LateUpdate() => On.RoR2.CameraRigController.Run_LateUpdate(origLateUpdate, this);

        void LateUpdateOrig()
        {
            if (cameraMode == null || !target) return;
            CameraState state = currentCameraState;
            cameraMode.ApplyCamera(this, ref state);
            state.position += ShakeEmitter.ComputeTotalShakeAtPoint(state.position);
            SetCameraState(state);
        }

        void OnDestroy() { cameraMode?.OnUninstall(this); }
    }
}

namespace RoR2.CameraModes
{
    public abstract partial class CameraModeBase
    {
        readonly Dictionary<object, object> camToRawInstanceData = new Dictionary<object, object>();

        protected abstract object CreateInstanceData(CameraRigController cameraRigController);
        protected abstract void UpdateCamera(CameraRigController cameraRigController, object instanceData, ref CameraState cameraState);

        public void ApplyCamera(CameraRigController cameraRigController, ref CameraState cameraState)
        {
            if (!camToRawInstanceData.TryGetValue(cameraRigController, out object data))
                camToRawInstanceData[cameraRigController] = data = CreateInstanceData(cameraRigController);
            UpdateCamera(cameraRigController, data, ref cameraState);
        }

        public void OnUninstall(CameraRigController cameraRigController) { camToRawInstanceData.Remove(cameraRigController); }
    }

    // Third-person view: the camera orbits a pivot above the target's core at the instance's pitch and yaw.
    public partial class CameraModePlayerBasic : CameraModeBase
    {
        public static readonly CameraModePlayerBasic playerBasic = new CameraModePlayerBasic();
        public float pivotHeight = 1.5f, distance = 8f, fov = 60f;

        public partial class InstanceData
        {
            public PitchYawPair currentPitchYaw;
        }

        protected override object CreateInstanceData(CameraRigController rig)
        {
            Vector3 forward = rig.target ? rig.target.transform.forward : Vector3.forward;
            var body = rig.target ? rig.target.GetComponent<CharacterBody>() : null;
            if (body && body.characterDirection) forward = body.characterDirection.forward;
            return new InstanceData { currentPitchYaw = new PitchYawPair(0f, Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg) };
        }

        /// <summary>
        /// Pitch and yaw stay as CreateInstanceData set them unless a hook changes them, and
        /// distance and fov are fixed; the game's mode turns look input into pitch and yaw.
        /// </summary>
        protected override void UpdateCamera(CameraRigController rig, object instanceData, ref CameraState state)
        {
            var data = (InstanceData)instanceData;
            var body = rig.target.GetComponent<CharacterBody>();
            Vector3 pivot = (body ? body.corePosition : rig.target.transform.position) + Vector3.up * pivotHeight;
            state.rotation = Quaternion.Euler(data.currentPitchYaw.pitch, data.currentPitchYaw.yaw, 0f);
            state.position = pivot - state.rotation * Vector3.forward * distance;
            state.fov = fov;
        }
    }
}
