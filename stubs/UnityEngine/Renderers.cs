// Stand-in for UnityEngine rendering (no registry serves it): Renderer, MeshRenderer, SkinnedMeshRenderer, MeshFilter, LineRenderer, Light, Graphics, UnityEngine.Rendering enums. Data holders: no GPU.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    /// <summary>
    /// Rendering components here only store settings and material, mesh, line and light data;
    /// nothing is drawn, and Graphics.DrawMesh only records its arguments in Drawn.
    /// </summary>
    public enum BlendMode { Zero = 0, One = 1, DstColor = 2, SrcColor = 3, OneMinusDstColor = 4, SrcAlpha = 5, OneMinusSrcColor = 6, DstAlpha = 7, OneMinusDstAlpha = 8, SrcAlphaSaturate = 9, OneMinusSrcAlpha = 10 }
    public enum CompareFunction { Disabled = 0, Never = 1, Less = 2, Equal = 3, LessEqual = 4, Greater = 5, NotEqual = 6, GreaterEqual = 7, Always = 8 }
    public enum CullMode { Off = 0, Front = 1, Back = 2 }
    public enum IndexFormat { UInt16 = 0, UInt32 = 1 }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1, BlendProbesAndSkybox = 2, Simple = 3 }
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }
    public enum LightType { Spot = 0, Directional = 1, Point = 2, Area = 3 }
    public enum LineAlignment { View = 0, TransformZ = 1 }
    public enum LineTextureMode { Stretch = 0, Tile = 1, DistributePerSegment = 2, RepeatPerSegment = 3 }

    public partial class Renderer : Component
    {
        internal Material[] mats = new Material[0];
        internal bool ownsInstance;
        internal Dictionary<string, object> block;
        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool receiveShadows { get; set; } = true;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;

        public Material sharedMaterial
        {
            get => mats.Length > 0 ? mats[0] : null;
            set { if (mats.Length == 0) mats = new Material[1]; else mats = (Material[])mats.Clone(); mats[0] = value; ownsInstance = false; }
        }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set { mats = (Material[])(value ?? new Material[0]).Clone(); ownsInstance = false; } }

        // The first read makes a copy of the shared material that only this renderer uses.
        public Material material
        {
            get
            {
                if (!ownsInstance && sharedMaterial != null)
                {
                    var copy = new Material(sharedMaterial);
                    copy.name = sharedMaterial.name + " (Instance)";
                    sharedMaterial = copy;
                    ownsInstance = true;
                }
                return sharedMaterial;
            }
            set { sharedMaterial = value; ownsInstance = true; }
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties == null ? null : new Dictionary<string, object>(properties.values);
    }

    public partial class MeshRenderer : Renderer
    {
    }

    public partial class SkinnedMeshRenderer : Renderer
    {
        Transform[] boneArray = new Transform[0];
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get => (Transform[])boneArray.Clone(); set => boneArray = (Transform[])(value ?? new Transform[0]).Clone(); }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public partial class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public partial class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public bool useWorldSpace { get; set; } = true;
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public AnimationCurve widthCurve { get; set; } = new AnimationCurve(new Keyframe(0f, 1f));
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new Gradient();

        public int positionCount
        {
            get => points.Length;
            set { var p = new Vector3[Math.Max(0, value)]; Array.Copy(points, p, Math.Min(points.Length, p.Length)); points = p; }
        }
        public void SetPosition(int index, Vector3 position)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.SetPosition index out of bounds!"); return; }
            points[index] = position;
        }
        public Vector3 GetPosition(int index)
        {
            if (index < 0 || index >= points.Length) { Debug.LogError("LineRenderer.GetPosition index out of bounds!"); return Vector3.zero; }
            return points[index];
        }
        public void SetPositions(Vector3[] positions) => Array.Copy(positions, points, Math.Min(positions.Length, points.Length));

        // Width at the start/end is the curve's first/last value times the multiplier.
        public float startWidth
        {
            get => (widthCurve.length > 0 ? widthCurve[0].value : 1f) * widthMultiplier;
            set => SetWidthKey(true, value);
        }
        public float endWidth
        {
            get => (widthCurve.length > 0 ? widthCurve[widthCurve.length - 1].value : 1f) * widthMultiplier;
            set => SetWidthKey(false, value);
        }
        void SetWidthKey(bool start, float width)
        {
            float m = widthMultiplier != 0 ? widthMultiplier : 1f;
            Keyframe[] k = widthCurve.keys;
            float s = k.Length > 0 ? k[0].value : 1f, e = k.Length > 0 ? k[k.Length - 1].value : 1f;
            if (start) s = width / m; else e = width / m;
            widthCurve = s == e && k.Length <= 1 ? new AnimationCurve(new Keyframe(0f, s)) : new AnimationCurve(new Keyframe(0f, s), new Keyframe(1f, e));
        }

        public Color startColor
        {
            get => colorGradient.Evaluate(0f);
            set => SetColorKey(true, value);
        }
        public Color endColor
        {
            get => colorGradient.Evaluate(1f);
            set => SetColorKey(false, value);
        }
        void SetColorKey(bool start, Color c)
        {
            Color s = startColor, e = endColor;
            if (start) s = c; else e = c;
            var g = new Gradient();
            g.SetKeys(new[] { new GradientColorKey(s, 0f), new GradientColorKey(e, 1f) }, new[] { new GradientAlphaKey(s.a, 0f), new GradientAlphaKey(e.a, 1f) });
            colorGradient = g;
        }
    }

    public partial class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public float intensity { get; set; } = 1f;
    }

    public partial class Graphics
    {
        // Queued draws of the current frame (there is no renderer to consume them); cleared when the frame number changes.
        public static readonly List<(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera)> Drawn = new List<(Mesh, Matrix4x4, Material, int, Camera)>();
        static int drawnFrame = -1;

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera)
        {
            if (mesh == null) throw new ArgumentNullException(nameof(mesh));
            if (material == null) throw new ArgumentNullException(nameof(material));
            if (drawnFrame != Time.frameCount) { Drawn.Clear(); drawnFrame = Time.frameCount; }
            Drawn.Add((mesh, matrix, material, layer, camera));
        }
    }
}

namespace StandIn
{
    using UnityEngine;
}
