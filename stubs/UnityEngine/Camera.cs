// Stand-in for UnityEngine (no registry serves it): Camera — perspective projection math; Render clears the target (no renderer draws).
using System;
using System.Linq;

namespace UnityEngine
{
    public partial class Camera : Behaviour
    {
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public Color backgroundColor { get; set; } = new Color(0.192157f, 0.301961f, 0.47451f, 0f);
        public RenderingPath renderingPath { get; set; } = RenderingPath.UsePlayerSettings;
        public RenderTexture targetTexture { get; set; }
        // Frame number of the last Render call (-1 before any).
        public int lastRenderedFrame { get; private set; } = -1;

        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        public float aspect => pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f;

        public static Camera main => FindObjectsOfType<Camera>().FirstOrDefault(c => c.isActiveAndEnabled && c.gameObject.CompareTag("MainCamera"));

        // Nothing is drawn: the target (if any) is cleared to the background colour.
        public void Render()
        {
            if (targetTexture) targetTexture.Fill(backgroundColor);
            lastRenderedFrame = Time.frameCount;
        }

        // Screen x, y in pixels from the bottom-left, z = distance in front of the camera along its forward axis.
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }
        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 local = Quaternion.Inverse(transform.rotation) * (position - transform.position);
            float t = (float)Math.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
            float z = local.z;
            if (Math.Abs(z) < 1e-6f) z = 1e-6f;
            return new Vector3(0.5f + local.x / (z * t * aspect) * 0.5f, 0.5f + local.y / (z * t) * 0.5f, local.z);
        }
    }
}
