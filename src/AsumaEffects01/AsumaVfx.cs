/*
 * Loads the fighter's effect assets from a runtime folder and spawns the effect objects that use
 * them. Init must run first: it reads three JSON meshes, builds a billboard quad and a set of
 * alpha-blended materials, and records every created asset in one list so
 * DisposeCachesAfterAllInstancesDestroyed can destroy them together. The spawn methods
 * (AttachBlade, StraightLine, AttachWave, BurningAsh, VictimBurn) all check Ready, create a
 * GameObject, add the matching behaviour and call its Configure. BladeAttachment then runs each
 * frame and drives the chainsaw sheath, the white core line, a hand-fed swing ribbon and a pool of
 * eight wind wisps.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RoR2;
using UnityEngine;

namespace AsumaEffects01 {
public static class AsumaVfx {
    /// <summary>
    /// Flat JSON mesh arrays: v holds three floats per vertex, uv two per vertex, c four per vertex
    /// (optional), and tri is passed to Unity as the index list unchanged.
    /// </summary>
    [Serializable] public sealed class MeshData { public float[] v, n, uv, c; public int[] tri; }
    internal static Mesh BladeMesh, KnifeMesh, WaveMesh, Quad;
    internal static Material BladeMaterial, AwakenedBladeMaterial, SmokeMaterial, FireMaterial, TrailMaterial, CutMaterial; internal static Material[] NativeBladeFrames;
    /// <summary>
    /// Every mesh, texture and material created here is added to this list, and this is the only
    /// list the dispose method walks.
    /// </summary>
    static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();
    static readonly MaterialPropertyBlock paint = new MaterialPropertyBlock();
    public const float AshIgnition = .8f, AshRadius = 15f, WaveWidth = 6.5f, WaveHeight = 1f, WaveThickness = 3.2f;
    public static readonly Vector3 WaveHalfExtents = new Vector3(WaveWidth / 2, WaveHeight / 2, WaveThickness / 2);
    public static bool Ready { get; private set; } public static string RuntimeDirectory { get; private set; }
    /// <summary>
    /// A repeat call returns at once. If a read throws partway through, Ready stays false, and the
    /// objects created so far stay in owned until disposal.
    /// </summary>
    public static void Init(string runtimeDirectory) {
        if (Ready) return;
        BladeMesh = ReadMesh(Path.Combine(runtimeDirectory, "blade.json")); WaveMesh = ReadMesh(Path.Combine(runtimeDirectory, "wave-open.json"));
        KnifeMesh = ReadMesh(Path.Combine(runtimeDirectory, "knife-envelope.json"));
        Quad = new Mesh { name = "Asuma billboard quad" };
        Quad.vertices = new[] { new Vector3(-.5f,-.5f,0), new Vector3(.5f,-.5f,0), new Vector3(.5f,.5f,0), new Vector3(-.5f,.5f,0) };
        Quad.uv = new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up }; Quad.triangles = new[] { 0,2,1,0,3,2 }; Quad.RecalculateNormals(); owned.Add(Quad);
        BladeMaterial = MaterialFor(ReadTexture(runtimeDirectory, "blade-mask.png"), new Color(.38f,.68f,1,.85f));
        NativeBladeFrames = new Material[16];
        // Sixteen numbered frame textures, from blade-native-00 to blade-native-15, each get a
        // repeating wrap and a brighter _Boost of 1.5.
        for (int i = 0; i < 16; i++) { NativeBladeFrames[i] = MaterialFor(ReadTexture(runtimeDirectory, "blade-native-" + i.ToString("00") + ".png"), Color.white); NativeBladeFrames[i].mainTexture.wrapMode = TextureWrapMode.Repeat; NativeBladeFrames[i].SetFloat("_Boost", 1.5f); }
        AwakenedBladeMaterial = NativeBladeFrames[0];
        CutMaterial = MaterialFor(ReadTexture(runtimeDirectory, "straight-cut.png"), Color.white);
        SmokeMaterial = MaterialFor(ReadTexture(runtimeDirectory, "ash-puff.png"), Color.white);
        FireMaterial = MaterialFor(ReadTexture(runtimeDirectory, "fire-atlas.png"), Color.white);
        TrailMaterial = MaterialFor(ReadTexture(runtimeDirectory, "smoke-soft.png"), new Color(.42f,.7f,1,.65f));
        BladeMaterial.mainTexture.wrapMode = TextureWrapMode.Repeat;
        RuntimeDirectory = runtimeDirectory; Ready = true;
        FxKit.Prepare(runtimeDirectory);
    }
    /// <summary>
    /// The 2×2 texture only gives LoadImage something to fill; LoadImage resizes it to the file. A
    /// file that does not decode throws with the file name.
    /// </summary>
    static Texture2D ReadTexture(string dir, string file) {
        var t = new Texture2D(2,2,TextureFormat.RGBA32,false){ name = "Asuma source " + file, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear };
        if (!ImageConversion.LoadImage(t, File.ReadAllBytes(Path.Combine(dir,file)))) throw new InvalidDataException(file);
        owned.Add(t); return t;
    }
    static Mesh ReadMesh(string path) {
        var d = JsonUtility.FromJson<MeshData>(File.ReadAllText(path));
        var m = new Mesh { name = Path.GetFileNameWithoutExtension(path) };
        // The vertex count comes from v; uv must hold at least two floats per vertex or the loop
        // indexes past its end.
        var v = new Vector3[d.v.Length/3]; var uv = new Vector2[v.Length];
        for (int i=0;i<v.Length;i++) { v[i]=new Vector3(d.v[i*3],d.v[i*3+1],d.v[i*3+2]); uv[i]=new Vector2(d.uv[i*2],d.uv[i*2+1]); }
        // Colours are applied only when c has exactly four floats per vertex, so a missing or
        // mismatched colour array is ignored rather than misread.
        m.vertices=v; m.uv=uv; m.triangles=d.tri; if (d.c != null && d.c.Length == v.Length*4) { Color[] col=new Color[v.Length]; for (int i=0;i<col.Length;i++) col[i]=new Color(d.c[i*4],d.c[i*4+1],d.c[i*4+2],d.c[i*4+3]); m.colors=col; } m.RecalculateNormals(); m.RecalculateBounds(); owned.Add(m); return m;
    }
    static Material MaterialFor(Texture texture, Color tint) {
        // If the game's shader cannot be found, this throws, so Init fails before Ready is set.
        var source = Shader.Find("Hopoo Games/FX/Cloud Remap");
        if (!source) throw new InvalidOperationException("Asuma VFX needs an alpha blended, depth-tested shader; supply candidate shader mapping.");
        // Queue 3000 is Unity's transparent queue. With depth writes off and culling off,
        // overlapping effects don't hide one another, and both faces of flat meshes show.
        var material = new Material(source) { name = "Asuma source material " + texture.name, mainTexture = texture, renderQueue = 3000 };
        material.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha); material.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
        material.SetInt("_ZWrite", 0); material.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
        material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off); material.SetFloat("_AlphaBoost", 1f); material.SetFloat("_AlphaBias", 0f);
        material.SetFloat("_Boost", 1f); material.SetFloat("_InvFade", 0f); material.EnableKeyword("DISABLEREMAP"); material.DisableKeyword("USE_CLOUDS");
        material.DisableKeyword("CALCTEXTUREALPHA");
        material.SetTexture("_Cloud1Tex", Texture2D.whiteTexture); material.SetTexture("_Cloud2Tex", Texture2D.whiteTexture);
        material.SetColor("_Color", tint); material.SetColor("_TintColor", tint); owned.Add(material); return material;
    }
    /// <summary>
    /// The child is parented with worldPositionStays false, so it sits exactly at the parent's
    /// local origin. Shadows are turned off because these are glow effects.
    /// </summary>
    internal static MeshRenderer Visual(Transform parent, string name, Mesh mesh, Material material) {
        var g = new GameObject(name); g.transform.SetParent(parent,false); g.AddComponent<MeshFilter>().sharedMesh=mesh; var r=g.AddComponent<MeshRenderer>(); r.sharedMaterial=material; r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; r.receiveShadows=false; return r;
    }
    /// <summary>
    /// Traces an edge line by sampling 25 positions along the mesh and snapping each to its
    /// best-scoring source vertex, which costs 25 passes over all vertices.
    /// </summary>
    internal static LineRenderer Edge(Transform parent, Mesh source, bool wave) {
        var g = new GameObject(wave ? "fine crescent cutting edge" : "fine chakra edge shimmer"); g.transform.SetParent(parent,false);
        var l=g.AddComponent<LineRenderer>(); l.useWorldSpace=false; l.sharedMaterial=TrailMaterial; l.positionCount=25; l.numCornerVertices=2; l.numCapVertices=2;
        var v = source.vertices;
        for (int i=0;i<25;i++) {
            float t=i/24f;
            // For a wave, the target runs along x across the crescent width: t=0.5 gives
            // Lerp(-3.25, 3.25, 0.5) = 0, the centre. Otherwise the target runs along z from 0 to
            // 1.
            float wanted = wave ? Mathf.Lerp(-WaveWidth/2, WaveWidth/2, t) : t;
            float best=float.MaxValue; Vector3 p=Vector3.zero;
            // The wave score adds a penalty for x distance and subtracts z, so vertices further
            // forward in z win. The other score adds x, so vertices with smaller x win.
            foreach (var w in v) { float d = wave ? Mathf.Abs(w.x-wanted)*12 - w.z : Mathf.Abs(w.z-wanted)*15 + w.x; if (d<best){best=d;p=w;} }
            l.SetPosition(i,p);
        }
        l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; l.receiveShadows=false; return l;
    }
    public static void WaveImpact(Vector3 point, Quaternion orientation, bool terrain = false) {
        var contact = new GameObject("Asuma restrained wind contact") { transform = { position = point, rotation = orientation } };
        contact.AddComponent<WaveContactVisual>();
        if (terrain) {
            var ray = orientation * Vector3.forward;
            // The ray starts 1.5 units behind the point and is 4 long, so it finds world surfaces
            // from 1.5 behind to 2.5 ahead. A miss falls back to an up normal and the original
            // point.
            var hit = Physics.Raycast(point - ray*1.5f, ray, out var terrainHit, 4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            var normal = hit ? terrainHit.normal : Vector3.up;
            var impactPoint = hit && terrainHit.collider ? terrainHit.point : point;
            TerrainCut.Spawn(impactPoint, normal, ray);
        }
    }
    /// <summary>
    /// One shared property block serves every call, so each call overwrites the previous colour and
    /// _MainTex_ST before applying them to the renderer.
    /// </summary>
    internal static void Tint(Renderer r, Color c, Vector4 st) { paint.SetColor("_Color",c); paint.SetColor("_TintColor",c); paint.SetVector("_MainTex_ST", st); r.SetPropertyBlock(paint); }
    public static Quaternion WaveRotation(Vector3 direction, Vector3 releaseRight) {
        // A near-zero direction falls back to world forward, so LookRotation never gets a zero
        // vector.
        var forward = direction.sqrMagnitude > 1e-6f ? direction.normalized : Vector3.forward;
        var right = Vector3.ProjectOnPlane(releaseRight, forward);
        // If releaseRight is almost parallel to forward, its projection vanishes. Right is then
        // built from world up, or from world forward when the aim is nearly vertical (|y| ≥ 0.9).
        if (right.sqrMagnitude < 1e-4f) right = Vector3.Cross(Mathf.Abs(forward.y)<.9f ? Vector3.up : Vector3.forward, forward);
        right.Normalize(); return Quaternion.LookRotation(forward, Vector3.Cross(forward,right).normalized);
    }
    internal static void StraightLineBasis(Vector3 aim, Vector3 releaseRight, out Vector3 forward, out Vector3 right, out Vector3 cutUp) {
        forward = aim.sqrMagnitude > 1e-6f ? aim.normalized : Vector3.forward;
        // Right is kept horizontal by crossing with world up. Only a vertical aim falls back to
        // the flattened releaseRight, and then to world right.
        right = Vector3.Cross(Vector3.up, forward);
        if (right.sqrMagnitude < 1e-4f) { right = Vector3.ProjectOnPlane(releaseRight, Vector3.up); if (right.sqrMagnitude < 1e-4f) right = Vector3.right; }
        right.Normalize(); cutUp = Vector3.Cross(forward, right).normalized;
    }
    public static Vector3 StraightLinePlaneOrigin(Vector3 core, Vector3 evaluatedLeftBlade,
        Vector3 aim, Vector3 releaseRight, int worldMask) {
        StraightLineBasis(aim, releaseRight, out _, out _, out var cutUp);
        // Moves the core along the cut-up axis by the left blade's offset on that axis only. If
        // world geometry blocks the line from the core to that point, the core itself is returned.
        var candidate = core + cutUp * Vector3.Dot(evaluatedLeftBlade-core, cutUp);
        return Physics.Linecast(core, candidate, worldMask, QueryTriggerInteraction.Ignore) ? core : candidate;
    }
    /// <summary>
    /// Uses world right as the release hint, so the roll comes from WaveRotation's rules.
    /// </summary>
    internal static Quaternion Aim(Vector3 forward) => WaveRotation(forward, Vector3.right);
    /// <summary>
    /// Guards every spawn method, because each one uses materials or meshes that Init creates.
    /// </summary>
    static void Require() { if (!Ready) throw new InvalidOperationException("AsumaVfx.Init must load source assets first."); }
    public static BladeAttachment AttachBlade(Transform authoredSocket, bool awakened) {
        Require();
        var blade = new GameObject("Asuma source chakra blade");
        blade.transform.SetParent(authoredSocket,false);
        var visual = blade.AddComponent<BladeAttachment>(); visual.Configure(awakened); return visual;
    }
    public static StraightLineVisual StraightLine(Vector3 origin, Vector3 aim, int worldMask, float reach = 9f, Vector3? releaseRight = null) {
        Require();
        StraightLineBasis(aim, releaseRight ?? Vector3.right, out var forward, out var right, out _);
        var o = new GameObject("Asuma normal Straight Line sweep") { transform = { position = origin } };
        var visual = o.AddComponent<StraightLineVisual>();
        visual.Configure(reach, worldMask, forward, right);
        return visual;
    }
    public static WaveVisual AttachWave(Transform projectileTransform, float maxVisualLife = 2f) {
        Require();
        var o = new GameObject("Asuma heavy source wind crescent"); o.transform.SetParent(projectileTransform,false); var visual=o.AddComponent<WaveVisual>(); visual.Configure(maxVisualLife); return visual;
    }
    public static AshVisual BurningAsh(Vector3 capturedMouth, Vector3 capturedAim,
        Vector3 cloudCenter, int worldMask, float radius = AshRadius, float elapsedSeconds = 0f) {
        Require();
        var o=new GameObject("Asuma placed Burning Ash"){transform={position=cloudCenter}};
        var visual=o.AddComponent<AshVisual>();
        visual.Configure(capturedMouth, capturedAim, radius, worldMask, elapsedSeconds);
        return visual;
    }
    public static VictimBurnVisual VictimBurn(Transform victimAnchor, float duration = 1.2f) {
        Require(); var o=new GameObject("Asuma brief victim burn"); o.transform.SetParent(victimAnchor,false); var visual=o.AddComponent<VictimBurnVisual>(); visual.Configure(duration); return visual;
    }
    /// <summary>Destroy prefab-owned meshes only after every clone that might still execute its behaviour has been destroyed.</summary>
    public static void DisposeCachesAfterAllInstancesDestroyed() {
        foreach (var o in owned) if (o) UnityEngine.Object.Destroy(o);
        owned.Clear(); Ready = false;
    }
}

public sealed class BladeAttachment : MonoBehaviour {
    /// <summary>
    /// Configure builds every field here, so LateUpdate must not run before Configure has been
    /// called.
    /// </summary>
    ChainsawSheath saw; Transform root; LineRenderer core; SwooshRibbon trail;
    CharacterBody body; Quaternion lift=Quaternion.identity;
    LineRenderer[] wisps; float[] wispAge, wispLife; Vector3[] wispPos, wispVel;
    /// <summary>
    /// spawnDebt carries fractional wisp spawns between frames, and lastEmit starts at -9 so the
    /// first emission always counts as after a long gap.
    /// </summary>
    float phase, visualAwakening, swingUntil, strikeUntil, warn, crackle, spawnDebt, lastEmit=-9f;
    bool striking, stream, lastTrailEmitting;
    Vector3 lastTip, lastRoot; bool hasTip;
    const int CorePoints = 20;
    /// <summary>
    /// Blade length runs from 0.55 asleep to 2.65 fully awakened; at progress 0.5 it is Lerp(.55,
    /// 2.65, .5) = 1.6.
    /// </summary>
    public float Length => Mathf.Lerp(.55f, 2.65f, visualAwakening);
    public void Configure(bool active) {
        FxKit.Prepare(AsumaVfx.RuntimeDirectory);
        root=new GameObject("Asuma chainsaw chakra sheath").transform; root.SetParent(transform,false);
        saw=root.gameObject.AddComponent<ChainsawSheath>(); saw.Build(FxKit.ChainBody,FxKit.ChainGlow);
        core=FxKit.Line(root,"white-cyan core",FxKit.Core,CorePoints,false); core.numCapVertices=0; core.enabled=false;
        var tg=new GameObject("blade tip trail"); tg.transform.SetParent(transform,false);
        trail=tg.AddComponent<SwooshRibbon>(); trail.Init(FxKit.TrailMat); trail.time=.13f; trail.emitting=false;
        wisps=new LineRenderer[8]; wispAge=new float[8]; wispLife=new float[8]; wispPos=new Vector3[8]; wispVel=new Vector3[8];
        // Age and life both start at 1, so every slot begins expired and free for SpawnWisp.
        for (int i=0;i<wisps.Length;i++){ wisps[i]=FxKit.Line(transform,"wind wisp",FxKit.WispMat,3,true); wisps[i].enabled=false; wispAge[i]=1; wispLife[i]=1; }
        SetAwakened(active);
    }
    public void SetAwakened(bool active) {
        SetAwakeningVisualProgress(active ? 1f : 0f);
        // Clearing the ribbon stops stale points from the old length from remaining on screen
        // after a jump between states.
        trail.Clear(); trail.emitting=false;
        warn=0;
    }
    public void SetAwakeningVisualProgress(float progress) {
        float old = visualAwakening;
        visualAwakening = Mathf.Clamp01(progress);
        // Any rise of more than 0.001 that has not yet reached full sets a 0.12 s crackle, which
        // LateUpdate adds to the wisp spawn rate.
        if (visualAwakening > old + .001f && visualAwakening < .999f) crackle = .12f;
        saw.Shape(visualAwakening);
        // The core line is resampled along the sheath centre from 6% to 97% of its length each
        // time the shape changes, not every frame.
        var pts=new Vector3[CorePoints]; for (int i=0;i<CorePoints;i++) pts[i]=saw.Centre(Mathf.Lerp(.06f,.97f,i/(float)(CorePoints-1)),-.2f); core.SetPositions(pts);
        trail.widthMultiplier=Mathf.Lerp(.17f,.42f,visualAwakening);
        trail.time=Mathf.Lerp(.13f,.2f,visualAwakening);
        core.widthMultiplier=Mathf.Lerp(.012f,.03f,visualAwakening);
    }
    /// <summary>
    /// Turning the window off extends heavy visuals 0.16 s past that moment.
    /// </summary>
    public void SetStrikeWindow(bool active){ if(striking&&!active)strikeUntil=Time.time+.16f; striking=active; }
    public void SetSwingUntil(float time, bool finisher) {
        // Max keeps an overlapping, earlier-ending swing from cutting short the one already
        // running.
        swingUntil=Mathf.Max(swingUntil,time);
        // A finisher lengthens the ribbon's life. LateUpdate later decays it back to the base life
        // at 0.5 s per second once the swing ends.
        if (finisher) trail.time = Mathf.Lerp(.24f,.32f,visualAwakening);
    }
    public void SetWarning(float amount){ warn=Mathf.Clamp01(amount); }
    public void SetStream(bool on){ stream=on; }
    /// <summary>
    /// Rotates the sheath so its tip does not drop below the feet plus 0.1, and only adjusts when
    /// the blade is more than 5% awakened.
    /// </summary>
    void KeepTipAboveGround(float dt) {
        if (!body) { var model = GetComponentInParent<CharacterModel>(); body = model ? model.body : null; }
        var target = Quaternion.identity;
        if (body && body.characterMotor && visualAwakening > .05f) {
            root.localRotation = Quaternion.identity;
            const float feetClearance = .1f;
            var ourRoot = root.position; var currentTip = root.TransformPoint(saw.TipLocal);
            var delta = currentTip-ourRoot; float targetY = body.footPosition.y+feetClearance;
            if (currentTip.y < targetY && delta.sqrMagnitude > .0001f) {
                // Rise is the height change the root-to-tip vector needs, clamped so the blade
                // keeps some horizontal reach. Example: length 2, root at y 1, target 0.1 gives
                // rise -0.9, inside [-1.96, 0.8], so the horizontal part is sqrt(4 - 0.81) ≈ 1.79.
                float length=delta.magnitude; float rise=Mathf.Clamp(targetY-ourRoot.y,-length*.98f,length*.4f);
                var horizontal=new Vector3(delta.x,0,delta.z); if(horizontal.sqrMagnitude<.0001f) horizontal=body.characterDirection?body.characterDirection.forward:Vector3.forward;
                var clear=horizontal.normalized*Mathf.Sqrt(Mathf.Max(0,length*length-rise*rise))+Vector3.up*rise;
                // The world-space correction is converted into the parent's local frame, because
                // it is applied as root.localRotation.
                target=Quaternion.Inverse(root.parent.rotation)*Quaternion.FromToRotation(delta,clear)*root.parent.rotation;
            }
        }
        // Smoothing is frame-rate independent: at 60 fps it moves 1 - e^-0.3 ≈ 26% of the way to
        // the target each frame, and it eases back to identity when no lift is needed.
        lift=Quaternion.Slerp(lift,target,1-Mathf.Exp(-dt*18));
        root.localRotation=lift;
    }
    void LateUpdate() {
        var dt=Time.deltaTime; phase+=dt; crackle=Mathf.Max(0,crackle-dt);
        KeepTipAboveGround(dt);
        bool heavy=striking || Time.time<strikeUntil;
        // When warned, noise above 0.55 flickers brightness down to Lerp(1, .35, warn), which is
        // 0.35 at full warning; otherwise it stays at 1.
        float warnFlash=warn>0 ? Mathf.Lerp(1,.35f,warn*(Mathf.PerlinNoise(phase*18,1.3f)>.55f?1:0)) : 1f;
        saw.Energy=heavy?1.45f:1f; saw.Alpha=warnFlash; saw.Strike=heavy;
        saw.Speed=Mathf.Lerp(1.6f,3.2f,visualAwakening)*(heavy?1.4f:1f);
        float coreAlpha=(heavy?1:.85f)*warnFlash*(.85f+.15f*Mathf.Sin(phase*47));
        core.startColor=new Color(.95f,1,1,coreAlpha); core.endColor=new Color(.7f,.92f,1,coreAlpha*.6f);
        trail.transform.position=root.TransformPoint(saw.TipLocal*.96f);
        var tip=trail.transform.position; var rootNow=root.position;
        // Speed is measured on the drawn tip, so it includes lift and animation, and it is zero on
        // the first frame.
        float drawnSpeed=hasTip && dt>0 ? (tip-lastTip).magnitude/dt : 0;
        var previousTip=lastTip; var previousRoot=lastRoot; bool hadPair=hasTip;
        lastTip=tip; lastRoot=rootNow; hasTip=true;
        bool visualSwing=Time.time<swingUntil || heavy;
        bool emit=visualSwing && drawnSpeed>4f;
        // A new swing that starts more than one ribbon lifetime after the last emission clears
        // leftover points, so it does not join onto an old arc.
        if (emit && !lastTrailEmitting && Time.time-lastEmit>trail.time) trail.Clear();
        if (emit) lastEmit=Time.time;
        // Automatic emission is always off; the ribbon only gets the points added by hand below.
        trail.emitting=false;
        if (emit && hadPair) {
            if (!lastTrailEmitting) trail.AddPosition(previousTip);
            var arcA=previousTip-previousRoot; var arcB=tip-rootNow;
            // Preserve the hip-to-blade ray through the swing. A root-to-tip lerp lets a
            // downward slash pass below the capsule without constructing an overlong blade.
            int steps=Mathf.Clamp(Mathf.CeilToInt(Vector3.Angle(arcA,arcB)/3f),1,24);
            // Example: a 40° sweep between frames gives ceil(13.3) = 14 steps, and the count is
            // capped at 24.
            for (int i=1;i<=steps;i++) { float u=i/(float)steps; trail.AddPosition(Vector3.Lerp(previousRoot,rootNow,u)+Vector3.Slerp(arcA,arcB,u)); }
        }
        // This is true only when points were actually added, so the next emitting frame knows
        // whether to seed the previous tip first.
        lastTrailEmitting=emit && hadPair;
        if (!visualSwing && trail.time>Mathf.Lerp(.13f,.2f,visualAwakening)+.01f) trail.time=Mathf.Max(Mathf.Lerp(.13f,.2f,visualAwakening),trail.time-dt*.5f);
        trail.startColor=new Color(.85f,.97f,1,.95f); trail.endColor=new Color(.25f,.55f,1,0);
        // Example: streaming, heavy, tip speed 10 and no crackle give (4 + 22 + 28 + 12) × 1.6
        // when fully awakened, which is 105.6 wisps per second. Dimmed warning frames cut the rate
        // to 30%.
        float rate=(4+(stream?22:0)+(heavy?28f:0f)+Mathf.Clamp(drawnSpeed*1.2f,0,22)+crackle*80)*Mathf.Lerp(1f,1.6f,visualAwakening)*(warnFlash>.9f?1:.3f);
        spawnDebt+=rate*dt;
        // Each frame spawns one wisp per whole unit of debt. Spawns that find no free slot are
        // still paid off and dropped.
        while (spawnDebt>=1f) { spawnDebt-=1f; SpawnWisp(drawnSpeed>3?tip-previousTip:Vector3.zero); }
        // Per-frame animation of the small active population.
        for (int i=0;i<wisps.Length;i++) {
            if (wispAge[i]>=wispLife[i]) { if (wisps[i].enabled) wisps[i].enabled=false; continue; }
            wispAge[i]+=dt; float u=Mathf.Clamp01(wispAge[i]/wispLife[i]);
            // Velocity decays by e^(-4·dt), so wisps drift out and slow over their short life.
            wispPos[i]+=wispVel[i]*dt; wispVel[i]*=Mathf.Exp(-dt*4f);
            var dir=wispVel[i].sqrMagnitude>1e-4f? wispVel[i].normalized : transform.forward;
            float len=Mathf.Lerp(.06f,.22f,visualAwakening)*(1-u*.5f);
            // The three-point stroke trails behind its velocity, with a small sine sideways bend
            // at its midpoint.
            wisps[i].SetPosition(0,wispPos[i]-dir*len); wisps[i].SetPosition(1,wispPos[i]-dir*len*.45f+Vector3.Cross(dir,transform.up)*len*.12f*Mathf.Sin(u*6)); wisps[i].SetPosition(2,wispPos[i]);
            // Alpha ramps in over the first 15% of life and then fades linearly; at u = 0.15 it is
            // 0.85.
            float a=Mathf.Clamp01(u/.15f)*(1-u);
            wisps[i].widthMultiplier=Mathf.Lerp(.012f,.026f,visualAwakening); wisps[i].startColor=new Color(.55f,.85f,1,0); wisps[i].endColor=new Color(.85f,.97f,1,a*.9f);
        }
    }
    void SpawnWisp(Vector3 tipDelta) {
        // Takes the first expired slot; with all eight live, the spawn is skipped.
        int slot=-1; for (int i=0;i<wisps.Length;i++) if (wispAge[i]>=wispLife[i]) { slot=i; break; }
        if (slot<0) return;
        float side=UnityEngine.Random.value<.5f?-1:1; var local=saw.Outline(UnityEngine.Random.Range(.3f,1f),side*1.15f);
        var p=root.TransformPoint(local); var d=root.TransformDirection(Vector3.right*side).normalized;
        // Wisps push outwards from the chosen side and forward, and gain a small push against the
        // tip's motion (tip velocity × 0.02).
        wispPos[slot]=p; wispVel[slot]=d*UnityEngine.Random.Range(.6f,1.4f)+root.forward*UnityEngine.Random.Range(.2f,.9f)-tipDelta*.4f/Mathf.Max(.001f,Time.deltaTime)*.05f;
        wispAge[slot]=0; wispLife[slot]=UnityEngine.Random.Range(.16f,.3f); wisps[slot].enabled=true;
    }
    void OnDisable() {
        if (trail) { trail.emitting=false; trail.Clear(); }
        // Setting age to life marks every wisp expired, so re-enabling starts with an empty pool.
        if (wisps!=null) for (int i=0;i<wisps.Length;i++) { wispAge[i]=wispLife[i]; if (wisps[i]) wisps[i].enabled=false; }
    }
}

}
