// Stand-in for UnityEngine (no registry serves it): Shader, Material, MaterialPropertyBlock. Values set are kept by property name; no GPU.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public partial class Shader : Object
    {
        // The shaders this stand-in knows: the game's (Hopoo Games/...) and Unity built-ins, each with the properties it declares.
        static readonly Dictionary<string, (int queue, string[] props)> known = new Dictionary<string, (int, string[])>
        {
            ["Hopoo Games/Deferred/Standard"] = (2000, new[] { "_Color", "_MainTex", "_EmColor", "_EmTex", "_EmPower", "_NormalTex", "_NormalStrength", "_Cull", "_Cutoff", "_SpecularStrength", "_SpecularExponent", "_Smoothness" }),
            ["Hopoo Games/FX/Cloud Remap"] = (3000, new[] { "_TintColor", "_MainTex", "_RemapTex", "_InvFade", "_Boost", "_AlphaBoost", "_AlphaBias", "_Cloud1Tex", "_Cloud2Tex", "_CutoffScroll", "_CloudsOn", "_VertexColorOn", "_VertexAlphaOn", "_SrcBlend", "_DstBlend", "_ZTest", "_ZWrite", "_Cull" }),
            ["Standard"] = (2000, new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_Metallic", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" }),
            ["Unlit/Color"] = (2000, new[] { "_Color" }),
            ["Unlit/Texture"] = (2000, new[] { "_MainTex" }),
            ["Sprites/Default"] = (3000, new[] { "_MainTex", "_Color" }),
            ["UI/Default"] = (3000, new[] { "_MainTex", "_Color" }),
        };
        static readonly Dictionary<string, Shader> loaded = new Dictionary<string, Shader>();

        internal string[] properties = new string[0];
        public int renderQueue { get; internal set; } = 2000;

        public static Shader Find(string name)
        {
            // Only the names in the table above resolve. Any other name gives null, even one that
            // Unity would find among built-in or included shaders.
            if (name == null || !known.TryGetValue(name, out var def)) return null;
            if (!loaded.TryGetValue(name, out Shader s) || !s)
                loaded[name] = s = new Shader { name = name, renderQueue = def.queue, properties = def.props };
            return s;
        }
    }

    public partial class Material : Object, StandIn.IAfterClone
    {
        internal Dictionary<string, object> values = new Dictionary<string, object>();
        internal HashSet<string> keywords = new HashSet<string>();
        int queue = -1;

        public Shader shader { get; set; }
        public Material(Shader shader)
        {
            if (shader == null) throw new ArgumentNullException(nameof(shader));
            this.shader = shader;
        }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            queue = source.queue;
            values = new Dictionary<string, object>(source.values);
            keywords = new HashSet<string>(source.keywords);
        }
        public void AfterClone()
        {
            values = new Dictionary<string, object>(values);
            keywords = new HashSet<string>(keywords);
        }

        // -1 means "the shader's queue".
        public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }

        public bool HasProperty(string name) => shader && shader.properties.Contains(name);

        public void EnableKeyword(string keyword) => keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords.Remove(keyword);

        public void SetFloat(string name, float value) => values[name] = value;
        public void SetInt(string name, int value) => values[name] = (float)value;
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
        public void SetTexture(string name, Texture value) => values[name] = value;
        public void SetTextureScale(string name, Vector2 value) { Vector4 st = ST(name); values[name + "_ST"] = new Vector4(value.x, value.y, st.z, st.w); }

        /// <summary>
        /// A property that was never set gives default(Color), which is transparent black. Unity
        /// instead returns the value the shader declares as the property's default.
        /// </summary>
        public Color GetColor(string name) => values.TryGetValue(name, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : default : default;
        public Texture GetTexture(string name) => values.TryGetValue(name, out object v) ? v as Texture : null;
        Vector4 ST(string name) => values.TryGetValue(name + "_ST", out object v) && v is Vector4 st ? st : new Vector4(1, 1, 0, 0);
    }

    public partial class MaterialPropertyBlock
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public void Clear() => values.Clear();
        public void SetColor(string name, Color value) => values[name] = value;
        public void SetVector(string name, Vector4 value) => values[name] = value;
    }
}
