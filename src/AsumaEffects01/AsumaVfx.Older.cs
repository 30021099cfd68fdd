/*
 * Loads effect meshes and textures from a runtime folder and spawns the objects that draw with
 * them. Init must run once before any component-spawning method: it reads three JSON meshes,
 * builds a quad and alpha-blended materials, and adds every created asset to one list that
 * DisposeCachesAfterAllInstancesDestroyed destroys together. Each spawn method that returns a
 * component checks Ready through Require, creates a GameObject, adds the behaviour and calls its
 * Configure. BladeAttachment, WaveVisual and WaveContactVisual then animate themselves each frame,
 * mostly through Tint's shared property block.
 */
using RoR2;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using UnityEngine.Rendering;

namespace AsumaEffects01
{
    /// <summary>
    /// Direct presentation of the assigned chakra, Wind Slash, and fire files.
    /// It intentionally adds no original gameplay particles or fallback meshes.
    /// </summary>
    public static class AsumaVfx
    {
        /// <summary>
        /// JSON shape read by JsonUtility: v holds three floats per vertex, uv two per vertex and c
        /// four per vertex when present, and tri is handed to Unity as the index list unchanged.
        /// </summary>
        [System.Serializable] public sealed class MeshData { public float[] v; public float[] n; public float[] uv; public float[] c; public int[] tri; }
        internal static Mesh BladeMesh, KnifeMesh, WaveMesh, Quad;
        internal static Material BladeMaterial, AwakenedBladeMaterial, SmokeMaterial, FireMaterial, TrailMaterial, CutMaterial;
        internal static Material[] NativeBladeFrames;
        /// <summary>
        /// Every mesh, texture and material that Init makes goes into this list, and it is the only
        /// thing DisposeCachesAfterAllInstancesDestroyed walks.
        /// </summary>
        static readonly List<Object> owned = new List<Object>();
        /// <summary>
        /// All Tint calls share this block, and each call overwrites its colour and scroll before
        /// applying it to one renderer.
        /// </summary>
        static readonly MaterialPropertyBlock paint = new MaterialPropertyBlock();
        public static bool Ready { get; private set; }
        public const float AshIgnition = 0.8f, AshRadius = 15f, WaveWidth = 6.5f, WaveHeight = 1f, WaveThickness = 3.2f;
        public static readonly Vector3 WaveHalfExtents = new Vector3(WaveWidth * 0.5f, WaveHeight * 0.5f, WaveThickness * 0.5f);
        public static void Init(string runtimeDirectory)
        {
            // A repeat call returns at once. If any read throws partway through, Ready stays false
            // and the objects made so far stay in owned until disposal.
            if (Ready) return;
            BladeMesh = ReadMesh(Path.Combine(runtimeDirectory, "blade.json"));
            WaveMesh = ReadMesh(Path.Combine(runtimeDirectory, "wave-open.json"));
            KnifeMesh = ReadMesh(Path.Combine(runtimeDirectory, "knife-envelope.json"));
            Quad = new Mesh { name = "Asuma billboard quad" };
            Quad.vertices = new[] { new Vector3(-.5f, -.5f, 0), new Vector3(.5f, -.5f, 0), new Vector3(.5f, .5f, 0), new Vector3(-.5f, .5f, 0) };
            Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up };
            Quad.triangles = new[] { 0, 2, 1, 0, 3, 2 };
            Quad.RecalculateNormals();
            owned.Add(Quad);
            BladeMaterial = MaterialFor(ReadTexture(runtimeDirectory, "blade-mask.png"), new Color(.38f, .68f, 1f, .85f));
            NativeBladeFrames = new Material[16];
            // Sixteen frames, blade-native-00 to blade-native-15 because "00" pads the index, each
            // get a repeating wrap and a brighter _Boost of 1.5.
            for (int frame = 0; frame < NativeBladeFrames.Length; frame++)
            {
                NativeBladeFrames[frame] = MaterialFor(ReadTexture(runtimeDirectory, "blade-native-" + frame.ToString("00") + ".png"), Color.white);
                NativeBladeFrames[frame].mainTexture.wrapMode = TextureWrapMode.Repeat;
                NativeBladeFrames[frame].SetFloat("_Boost", 1.5f);
            }
            AwakenedBladeMaterial = NativeBladeFrames[0];
            CutMaterial = MaterialFor(ReadTexture(runtimeDirectory, "straight-cut.png"), Color.white);
            SmokeMaterial = MaterialFor(ReadTexture(runtimeDirectory, "ash-puff.png"), Color.white);
            FireMaterial = MaterialFor(ReadTexture(runtimeDirectory, "fire-atlas.png"), Color.white);
            TrailMaterial = MaterialFor(ReadTexture(runtimeDirectory, "smoke-soft.png"), new Color(.42f, .7f, 1f, .65f));
            // A repeat wrap lets the scrolling offset that Tint writes tile the texture across the
            // mesh instead of stretching its edge pixels.
            BladeMaterial.mainTexture.wrapMode = TextureWrapMode.Repeat;
            // Ready is set last, so a throw from any load above leaves the spawn methods blocked
            // by Require.
            Ready = true;
        }
        static Texture2D ReadTexture(string dir, string file)
        {
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Asuma source " + file, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
            // A file that does not decode throws with its name, and a missing file already throws
            // in File.ReadAllBytes.
            if (!texture.LoadImage(File.ReadAllBytes(Path.Combine(dir, file)))) throw new InvalidDataException(file);
            owned.Add(texture);
            return texture;
        }
        static Mesh ReadMesh(string path)
        {
            var data = JsonUtility.FromJson<MeshData>(File.ReadAllText(path));
            var mesh = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
            // The vertex count is v's length divided by three, with any remainder dropped. uv must
            // hold at least two floats per vertex, or the loop reads past its end.
            var vertices = new Vector3[data.v.Length / 3];
            var uv = new Vector2[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = new Vector3(data.v[i * 3], data.v[i * 3 + 1], data.v[i * 3 + 2]);
                uv[i] = new Vector2(data.uv[i * 2], data.uv[i * 2 + 1]);
            }
            mesh.vertices = vertices; mesh.uv = uv; mesh.triangles = data.tri;
            // Colours are used only when c has exactly four floats per vertex, so a missing or
            // mismatched array is ignored rather than misread.
            if (data.c != null && data.c.Length == vertices.Length * 4)
            {
                var colors = new Color[vertices.Length];
                for (int i = 0; i < colors.Length; i++) colors[i] = new Color(data.c[i * 4], data.c[i * 4 + 1], data.c[i * 4 + 2], data.c[i * 4 + 3]);
                mesh.colors = colors;
            }
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            owned.Add(mesh);
            return mesh;
        }
        static Material MaterialFor(Texture texture, Color tint)
        {
            var shader = Shader.Find("Hopoo Games/FX/Cloud Remap");
            // Without the game's Cloud Remap shader this throws, so Init fails before Ready is
            // set.
            if (!shader) throw new System.InvalidOperationException("Asuma VFX needs an alpha blended, depth-tested shader; supply candidate shader mapping.");
            // Queue 3000 is Unity's transparent queue. With depth writes off and culling off
            // below, overlapping effects don't hide one another and both faces of flat meshes
            // show.
            var material = new Material(shader) { name = "Asuma source material " + texture.name, mainTexture = texture, renderQueue = 3000 };
            // This is ordinary alpha blending, source × alpha + destination × (1 − alpha), which
            // is tested against depth but does not write it.
            material.SetInt("_SrcBlend", (int)BlendMode.SrcAlpha); material.SetInt("_DstBlend", (int)BlendMode.OneMinusSrcAlpha); material.SetInt("_ZWrite", 0); material.SetInt("_ZTest", (int)CompareFunction.LessEqual); material.SetInt("_Cull", (int)CullMode.Off);
            material.SetFloat("_AlphaBoost", 1f); material.SetFloat("_AlphaBias", 0f); material.SetFloat("_Boost", 1f); material.SetFloat("_InvFade", 0f);
            material.EnableKeyword("DISABLEREMAP"); material.DisableKeyword("USE_CLOUDS"); material.DisableKeyword("CALCTEXTUREALPHA");
            material.SetTexture("_Cloud1Tex", Texture2D.whiteTexture); material.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
            material.SetColor("_Color", tint); material.SetColor("_TintColor", tint);
            owned.Add(material);
            return material;
        }
        internal static MeshRenderer Visual(Transform parent, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            var renderer = go.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            return renderer;
        }
        /// <summary>
        /// Builds a 25-point line in the parent's local space by picking, for each sample, the
        /// lowest-scoring source vertex, which takes 25 passes over every vertex.
        /// </summary>
        internal static LineRenderer Edge(Transform parent, Mesh source, bool wave)
        {
            var go = new GameObject(wave ? "fine crescent cutting edge" : "fine chakra edge shimmer");
            go.transform.SetParent(parent, false);
            var line = go.AddComponent<LineRenderer>();
            line.useWorldSpace = false;
            line.sharedMaterial = TrailMaterial;
            line.positionCount = 25;
            line.numCornerVertices = 2;
            line.numCapVertices = 2;
            var vertices = source.vertices;
            for (int i = 0; i < 25; i++)
            {
                float t = i / 24f;
                // Wave targets run along x across the crescent width, so t = 0.5 gives Lerp(-3.25,
                // 3.25, 0.5) = 0. Blade targets run along z from 0 to 1.
                float axis = wave ? Mathf.Lerp(-WaveWidth * .5f, WaveWidth * .5f, t) : t;
                float best = float.MaxValue;
                Vector3 bestPoint = Vector3.zero;
                foreach (var vertex in vertices)
                {
                    // The wave score weighs x distance by 12 and subtracts z, so the most forward
                    // vertex near the target wins: at target 0, (0,0,1) scores -1 and beats
                    // (0.1,0,1.2), which scores 0. The blade score weighs z distance by 15 and
                    // adds x, so the smallest x wins.
                    float score = wave ? Mathf.Abs(vertex.x - axis) * 12f - vertex.z : Mathf.Abs(vertex.z - axis) * AshRadius + vertex.x;
                    if (score < best) { best = score; bestPoint = vertex; }
                }
                line.SetPosition(i, bestPoint);
            }
            line.shadowCastingMode = ShadowCastingMode.Off;
            line.receiveShadows = false;
            return line;
        }
        public static void WaveImpact(Vector3 point, Quaternion orientation)
        {
            // The object initializer places and turns the contact object, and WaveContactVisual
            // destroys it after 0.14 s.
            new GameObject("Asuma restrained wind contact") { transform = { position = point, rotation = orientation } }.AddComponent<WaveContactVisual>();
        }
        internal static void Tint(Renderer r, Color c, Vector4 st)
        {
            paint.SetColor("_Color", c); paint.SetColor("_TintColor", c); paint.SetVector("_MainTex_ST", st); r.SetPropertyBlock(paint);
        }
        public static Quaternion WaveRotation(Vector3 direction, Vector3 releaseRight)
        {
            // A near-zero direction falls back to world forward, so LookRotation never gets a zero
            // vector.
            var forward = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.forward;
            var right = Vector3.ProjectOnPlane(releaseRight, forward);
            // If releaseRight lies almost along forward, its projection vanishes. Right is then
            // built from world up, or from world forward when the aim is nearly vertical (|y| ≥
            // 0.9).
            if (right.sqrMagnitude < 1e-4f) right = Vector3.Cross(Mathf.Abs(forward.y) < .9f ? Vector3.up : Vector3.forward, forward);
            right.Normalize();
            // Up is forward × right, so the rotation's own right axis matches the computed right:
            // forward (0,0,1) with right (1,0,0) gives up (0,1,0).
            return Quaternion.LookRotation(forward, Vector3.Cross(forward, right).normalized);
        }
        internal static void StraightLineBasis(Vector3 aim, Vector3 releaseRight, out Vector3 forward, out Vector3 right, out Vector3 cutUp)
        {
            forward = aim.sqrMagnitude > 1e-6f ? aim.normalized : Vector3.forward;
            // Crossing world up with forward keeps right horizontal. Only a vertical aim falls
            // back to the flattened releaseRight, and then to world right.
            right = Vector3.Cross(Vector3.up, forward);
            if (right.sqrMagnitude < 1e-4f)
            {
                right = Vector3.ProjectOnPlane(releaseRight, Vector3.up);
                if (right.sqrMagnitude < 1e-4f) right = Vector3.right;
            }
            right.Normalize();
            cutUp = Vector3.Cross(forward, right).normalized;
        }
        public static Vector3 StraightLinePlaneOrigin(Vector3 core, Vector3 evaluatedLeftBlade, Vector3 aim, Vector3 releaseRight, int worldMask)
        {
            StraightLineBasis(aim, releaseRight, out _, out _, out var cutUp);
            // Shifts the core along cutUp by the left blade's offset on that axis only, so a blade
            // 0.4 above a level-aimed core gives a point 0.4 higher. If world geometry blocks the
            // line to that point, the core itself is returned.
            var projected = core + cutUp * Vector3.Dot(evaluatedLeftBlade - core, cutUp);
            return Physics.Linecast(core, projected, worldMask, QueryTriggerInteraction.Ignore) ? core : projected;
        }
        internal static Quaternion Aim(Vector3 forward) => WaveRotation(forward, Vector3.right);

        static void Require()
        {
            if (!Ready) throw new System.InvalidOperationException("AsumaVfx.Init must load source assets first.");
        }
        public static BladeAttachment AttachBlade(Transform authoredSocket, bool awakened)
        {
            Require();
            var go = new GameObject("Asuma source chakra blade");
            go.transform.SetParent(authoredSocket, false);
            var attachment = go.AddComponent<BladeAttachment>();
            attachment.Configure(awakened);
            return attachment;
        }
        public static StraightLineVisual StraightLine(Vector3 origin, Vector3 aim, int worldMask, float reach = 9f, Vector3? releaseRight = null)
        {
            Require();
            StraightLineBasis(aim, releaseRight ?? Vector3.right, out var forward, out var right, out var cutUp);
            var host = new GameObject("Asuma normal Straight Line sweep") { transform = { position = origin } };
            var visual = host.AddComponent<StraightLineVisual>();
            visual.Configure(reach, worldMask, forward, right);
            return visual;
        }
        public static WaveVisual AttachWave(Transform projectileTransform, float maxVisualLife = 2f)
        {
            Require();
            var go = new GameObject("Asuma heavy source wind crescent");
            go.transform.SetParent(projectileTransform, false);
            var visual = go.AddComponent<WaveVisual>();
            visual.Configure(maxVisualLife);
            return visual;
        }
        public static AshVisual BurningAsh(Vector3 capturedMouth, Vector3 capturedAim, Vector3 cloudCenter, int worldMask, float radius = 15f, float elapsedSeconds = 0f)
        {
            Require();
            var host = new GameObject("Asuma placed Burning Ash") { transform = { position = cloudCenter } };
            var visual = host.AddComponent<AshVisual>();
            visual.Configure(capturedMouth, capturedAim, radius, worldMask, elapsedSeconds);
            return visual;
        }
        public static VictimBurnVisual VictimBurn(Transform victimAnchor, float duration = 1.2f)
        {
            Require();
            var go = new GameObject("Asuma brief victim burn");
            go.transform.SetParent(victimAnchor, false);
            var visual = go.AddComponent<VictimBurnVisual>();
            visual.Configure(duration);
            return visual;
        }
        public static void DisposeCachesAfterAllInstancesDestroyed()
        {
            // Destroy is deferred to the end of the frame, and entries already destroyed are
            // skipped. Ready turns false, so the next Init reloads everything.
            foreach (var o in owned) if (o) Object.Destroy(o);
            owned.Clear();
            Ready = false;
        }
    }
    /// <summary>
    /// Configure builds the blade, guard, edge line and tip trail, and it must run before
    /// LateUpdate, because LateUpdate uses all four without checks.
    /// </summary>
    public sealed class BladeAttachment : MonoBehaviour
    {
        MeshRenderer blade, guard;
        TrailRenderer trail;
        LineRenderer edge;
        /// <summary>
        /// Seconds since start, which drive the frame flip and the texture scroll.
        /// </summary>
        float phase;
        float visualAwakening;
        public void Configure(bool active)
        {
            blade = AsumaVfx.Visual(transform, "native 2asmeff1_01 chakra shell", AsumaVfx.BladeMesh, AsumaVfx.BladeMaterial);
            edge = AsumaVfx.Edge(blade.transform, AsumaVfx.BladeMesh, false);
            guard = AsumaVfx.Visual(transform, "physical knife and open knuckle guard chakra", AsumaVfx.KnifeMesh, AsumaVfx.NativeBladeFrames[0]);
            var trailHost = new GameObject("blade tip trail"); trailHost.transform.SetParent(transform, false);
            trail = trailHost.AddComponent<TrailRenderer>();
            trail.sharedMaterial = AsumaVfx.TrailMaterial;
            trail.time = .1f; trail.minVertexDistance = .025f; trail.numCornerVertices = 2; trail.numCapVertices = 2; trail.emitting = false;
            SetAwakened(active);
        }
        public void SetAwakened(bool active)
        {
            SetAwakeningVisualProgress(active ? 1f : 0f);
            // Clearing stops old trail points from a previous length staying on screen after a
            // jump between states. The end colour has zero alpha, so the trail fades out along its
            // length.
            trail.endWidth = 0f; trail.startColor = new Color(.48f, .76f, 1f, .65f); trail.endColor = new Color(.3f, .55f, 1f, 0); trail.Clear(); trail.emitting = false;
        }
        public void SetAwakeningVisualProgress(float progress)
        {
            visualAwakening = Mathf.Clamp01(progress);
            // Progress 0.5 gives length Lerp(.55, 2.65, .5) = 1.6 and radius 0.95.
            float length = Mathf.Lerp(.55f, 2.65f, visualAwakening);
            float radius = Mathf.Lerp(.65f, 1.25f, visualAwakening);
            blade.sharedMaterial = AsumaVfx.NativeBladeFrames[0];
            blade.transform.localScale = new Vector3(radius, radius, length);
            blade.transform.localRotation = Quaternion.Euler(0f, Mathf.Lerp(-3f, -9f, visualAwakening), 0f);
            blade.transform.localPosition = new Vector3(-.018f, -.003f, 0f);
            // At progress 1, length 2.65 and yaw -9° put the tip at about (-0.43, 0, 2.62) in the
            // parent's local space.
            trail.transform.localPosition = blade.transform.localPosition + blade.transform.localRotation * Vector3.forward * length;
            trail.startWidth = Mathf.Lerp(.09f, .28f, visualAwakening);
        }
        public void SetStrikeWindow(bool active) { if (trail) trail.emitting = active; }
        void LateUpdate()
        {
            phase += Time.deltaTime;
            // Frames advance at sixteen per second: phase 1.3 gives (int)20.8 = 20, and 20 % 16 =
            // frame 4.
            blade.sharedMaterial = AsumaVfx.NativeBladeFrames[(int)(phase * 16f) % AsumaVfx.NativeBladeFrames.Length];
            // Tiling x by 3 and moving the offset by -1.5 per second scrolls the texture along the
            // blade. Alpha rises from 0.8 to 0.94 with awakening.
            AsumaVfx.Tint(blade, new Color(1, 1, 1, Mathf.Lerp(.8f, .94f, visualAwakening)), new Vector4(3f, 1f, -phase * 1.5f, 0f));
            guard.sharedMaterial = AsumaVfx.NativeBladeFrames[(int)(phase * 16f) % AsumaVfx.NativeBladeFrames.Length];
            AsumaVfx.Tint(guard, new Color(1f, 1f, 1f, .72f), new Vector4(2f, 1f, -phase * 1.5f, 0f));
            float glow = .58f + .10f * Mathf.Sin(phase * 23f) + .07f * Mathf.Sin(phase * 41f);
            edge.startWidth = edge.endWidth = Mathf.Lerp(.006f, .01f, visualAwakening);
            // A fresh gradient is built every frame with eight keys spaced 1/7 apart. Cubing the
            // ripple narrows its bright bands, which travel along the line at phase × 1.6.
            var g = new Gradient();
            var keys = new GradientColorKey[8]; var alpha = new GradientAlphaKey[8];
            for (int i = 0; i < 8; i++)
            {
                float t = i / 7f;
                float ripple = Mathf.Pow(.5f + .5f * Mathf.Sin((t - phase * 1.6f) * Mathf.PI * 8f), 3f);
                keys[i] = new GradientColorKey(Color.Lerp(new Color(.4f, .72f, 1f), new Color(.82f, .96f, 1f), ripple), t);
                // Alpha runs from 0.28 × glow where ripple is 0 to the full glow where ripple is
                // 1.
                alpha[i] = new GradientAlphaKey(glow * (.28f + .72f * ripple), t);
            }
            g.SetKeys(keys, alpha); edge.colorGradient = g;
            AsumaVfx.Tint(edge, Color.white, new Vector4(5f, 1f, -phase * 2.1f, 0f));
        }
        void OnDisable() { if (trail) { trail.emitting = false; trail.Clear(); } }
    }
    public sealed class WaveVisual : MonoBehaviour
    {
        MeshRenderer outer, inner;
        LineRenderer edge;
        LineRenderer[] wisps;
        float age, life;
        public void Configure(float duration)
        {
            life = Mathf.Clamp(duration, .1f, 10f);
            outer = AsumaVfx.Visual(transform, "source slash00 envelope", AsumaVfx.WaveMesh, AsumaVfx.BladeMaterial);
            inner = AsumaVfx.Visual(transform, "source slash00 bright edge", AsumaVfx.WaveMesh, AsumaVfx.BladeMaterial);
            // The inner shell is the same mesh squashed to 65% height and 99.6% width and depth,
            // so it sits inside the outer one.
            inner.transform.localScale = new Vector3(.996f, .65f, .996f);
            edge = AsumaVfx.Edge(transform, AsumaVfx.WaveMesh, true);
            edge.startWidth = edge.endWidth = .024f;
            wisps = new LineRenderer[3];
            for (int i = 0; i < wisps.Length; i++)
            {
                var host = new GameObject("directional trailing crescent wisp"); host.transform.SetParent(transform, false);
                var wisp = host.AddComponent<LineRenderer>();
                wisp.useWorldSpace = false;
                wisp.sharedMaterial = AsumaVfx.TrailMaterial;
                wisp.positionCount = 33;
                wisp.widthMultiplier = .018f;
                wisp.widthCurve = AnimationCurve.EaseInOut(0f, 1, 1, 0);
                // Each wisp is a parabola across x from -3.1 to 3.1. It is bowed back by a sine
                // that grows with the index and stacked at y -0.06, 0 and 0.06. Wisp 0 at u = 0.5
                // sits at z 1.6 - 0.25 = 1.35.
                for (int p = 0; p < 33; p++)
                {
                    float u = p / 32f;
                    float x = Mathf.Lerp(-3.1f, 3.1f, u);
                    wisp.SetPosition(p, new Vector3(x, (i - 1) * .06f, 1.6f - 3.2f * Mathf.Pow(x / 3.25f, 2f) - (.25f + i * .2f) * Mathf.Sin(u * Mathf.PI)));
                }
                wisps[i] = wisp;
            }
        }
        void Update()
        {
            age += Time.deltaTime;
            // The fade rises over the first 0.04 s and falls over the last 0.12 s. With life 2 at
            // age 1.94 it is 1 × 0.06/0.12 = 0.5.
            float fade = Mathf.Clamp01(age / .04f) * Mathf.Clamp01((life - age) / .12f);
            AsumaVfx.Tint(outer, new Color(.4f, .7921569f, 1f, .6f * fade), new Vector4(2f, 1f, -age * 3f, 0f));
            AsumaVfx.Tint(inner, new Color(.8f, .94f, 1f, .8f * fade), new Vector4(2f, 1f, -age * 4f, 0f));
            edge.startColor = edge.endColor = new Color(.72f, .9f, 1f, fade * (.72f + .08f * Mathf.Sin(age * 45f)));
            AsumaVfx.Tint(edge, Color.white, new Vector4(4f, 1f, -age * 5f, 0f));
            foreach (var wisp in wisps) { wisp.startColor = new Color(.48f, .82f, 1f, .35f * fade); wisp.endColor = Color.clear; AsumaVfx.Tint(wisp, Color.white, new Vector4(3f, 1f, -age * 4f, 0f)); }
            if (age >= life) Destroy(gameObject);
        }
    }

    public sealed class WaveContactVisual : MonoBehaviour
    {
        LineRenderer[] cuts;
        float age;
        void Start()
        {
            cuts = new LineRenderer[2];
            for (int i = 0; i < cuts.Length; i++)
            {
                var host = new GameObject("brief cutting wisp"); host.transform.SetParent(transform, false);
                var line = host.AddComponent<LineRenderer>();
                line.useWorldSpace = false;
                line.sharedMaterial = AsumaVfx.TrailMaterial;
                line.positionCount = 3; line.startWidth = .045f; line.endWidth = 0f;
                float side = i == 0 ? 1 : -1;
                line.SetPositions(new[] { new Vector3(-.45f, side * .08f, 0), new Vector3(0, side * .16f, .08f), new Vector3(.5f, side * .08f, 0) });
                cuts[i] = line;
            }
        }
        void Update()
        {
            age += Time.deltaTime;
            // Alpha starts at 0.7 and falls linearly to 0 at 0.14 s.
            if (cuts != null) foreach (var cut in cuts) { cut.startColor = new Color(.55f, .85f, 1f, Mathf.Clamp01(1 - age / .14f) * .7f); cut.endColor = Color.clear; }
            if (age >= .14f) Destroy(gameObject);
        }
    }
}
