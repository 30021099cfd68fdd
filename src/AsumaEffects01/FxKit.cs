/*
 * Loads PNG textures and JSON meshes from a folder under the runtime directory, generates
 * procedural textures and meshes, and wraps them in transparent materials that all use one shader,
 * keeping everything in static fields for other effect code to read. Prepare must run first and
 * builds everything only once. It fills the fields in a fixed order, because later materials
 * depend on textures built earlier: every Clouds material needs NoiseGray, and the chain materials
 * need ChakraStreak. Every material created is also appended to All. Prewarm walks All to draw
 * each material against several meshes in front of the camera, then spawns each effect once far
 * below it. MeshPart, Line and Paint are small helpers that create renderers and tint them per
 * instance.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace AsumaEffects01 {
/// <summary>
/// All fields are static and are filled by Prepare, so reading them before Ready is true gives
/// null.
/// </summary>
public static class FxKit {
    /// <summary>
    /// Every material made by Mat, in creation order; Prewarm iterates it, and nothing ever removes
    /// from it.
    /// </summary>
    public static readonly List<Material> All = new List<Material>();
    /// <summary>
    /// Asset folder set by Prepare before any Tex or Load call; both combine it with the asset
    /// name.
    /// </summary>
    private static string dir;
    public static Texture2D Mask, NoiseGray, Swoosh, Soft, TrailTex, LineTex, Smoke, ChakraNoise, Ring, SpeedLines, CutBand, CutStreak, Spark, Wind, Dust;
    public static Texture2D[] Afterimage;
    public static Mesh BladeSheath, KnifeSheath, Arc, ArcX, ArcXBold, ArcXWide, ArcSoftEdge, ArcSoftBody, ArcSoftWide, Quad, Slash00, Slash01, SlashSmoke, SlashChakra, SlashWarp, RingMesh, Disc;
    public static Material SheathBlend, SheathAdd, Halo, Core, TrailMat, WispMat, ArcAdd, ArcBlend, SparkMat, SoftAdd, SoftBlend, DustMat, SpeedMat, CutCore, CutBandMat, AfterMat, WaveBody, WaveEdge, WaveSmoke, WaveChakra, WaveWarp, RingMat, CrackleMat, ChainBody, ChainGlow, WaveHollow, WaveHollowGlow, StreakMat, SmokeStreakMat, CutGlow;
    public static Mesh Crescent;
    public static Texture2D ChakraStreak;
    /// <summary>
    /// Shared tints; several materials below reuse the RGB of Blue or Cyan with their own alpha.
    /// </summary>
    public static readonly Color Blue=new Color(0.12f,0.46f,1f), Cyan=new Color(0.45f,0.86f,1f), WhiteCyan=new Color(0.86f,0.97f,1f);

    /// <summary>
    /// Becomes true only after Prepare has filled every field; Prewarm returns early while it is
    /// false.
    /// </summary>
    public static bool Ready { get; private set; }
    /// <summary>
    /// Order matters: Gray needs a loaded texture, Clouds reads NoiseGray, Sheathe reads meshes
    /// from AsumaVfx, and ChakraStreak must exist before ChainBody. A missing file or undecodable
    /// image throws out of this method and leaves Ready false.
    /// </summary>
    public static void Prepare(string runtimeDirectory) {
        // Once Ready is set, later calls return without rebuilding anything.
        if (Ready) return;
        dir=Path.Combine(runtimeDirectory,"Storm");
        var clock=System.Diagnostics.Stopwatch.StartNew();
        Mask=Tex("2asmeff1_01_0"); Swoosh=Tex("2asmeff1_03_0");
        Smoke=Tex("1efc_smk11_0", false); ChakraNoise=Tex("1efc_chakra00_0"); Ring=Tex("1efc_shadow02_0", false);
        SpeedLines=Tex("2efb_ctm07_0"); CutBand=Tex("2efb_ctm02_0"); CutStreak=Tex("2efb_ctm17_0", false);
        Spark=Tex("1efc_spark00_0", false); Wind=Tex("1efc_wind01_0"); Dust=Tex("1efc_smk01_0", false);
        Afterimage=new[]{Tex("2efb_ctm08_0", false), Tex("2efb_ctm11_0", false), Tex("2efb_ctm12_0", false)};
        // NoiseGray becomes the cloud texture for every material later passed through Clouds.
        NoiseGray=Gray(Tex("2asmeff1_02_0"));
        Soft=SoftDot(); TrailTex=TrailTexture(); LineTex=LineTexture();
        BladeSheath=Sheathe(AsumaVfx.BladeMesh,"Asuma chakra sheath");
        KnifeSheath=Sheathe(AsumaVfx.KnifeMesh,"Asuma knife+guard sheath");
        Arc=ArcMesh(48,75f,0.22f);
        ArcX=ArcMesh(32,38f,0.1f);
        ArcXBold=ArcMesh(40,44f,0.17f);
        ArcXWide=ArcMesh(40,46f,0.34f);
        // The edge arc is narrow and pushed 0.02 outside the unit radius, while the body and wide
        // arcs sit on it.
        ArcSoftEdge=SoftArc(48,44f,0.07f,0.02f); ArcSoftBody=SoftArc(48,44f,0.2f,0f); ArcSoftWide=SoftArc(48,46f,0.38f,0f);
        Quad=AsumaVfx.Quad;
        Disc=DiscMesh(40);
        // Slash meshes pass through Lead so that their tip ends face the same way.
        Slash00=Lead(Load("2asmeff1_awaspt00_slash00")); Slash01=Lead(Load("2asmeff1_awaspt00_slash01"));
        SlashSmoke=Lead(Load("2asmeff1_awaspt00_slash02_00")); SlashChakra=Lead(Load("2asmeff1_awaspt00_slash02_01"));
        SlashWarp=Lead(Load("2asmeff1_awaspt00_slash02_02"));
        RingMesh=Load("2asmeff1_06");
        // Clouds takes two cloud tilings and then a four-component scroll; the per-material values
        // give each layer its own noise motion.
        SheathBlend=Clouds(Mat(Mask,false,3000,new Color(Blue.r,Blue.g,Blue.b,.92f),1.4f),new Vector2(1.6f,1.2f),new Vector2(3.1f,2.3f),new Vector4(.9f,-2.7f,-1.4f,3.3f));
        SheathAdd=Clouds(Mat(Mask,true,3002,new Color(Cyan.r,Cyan.g,Cyan.b,.55f),2.2f),new Vector2(2.2f,1.6f),new Vector2(1.3f,3.4f),new Vector4(-1.7f,3.1f,2.2f,-1.9f));
        // Render queues here run from 2998 to 3006, and lower queues draw first, so blended dust
        // and smoke lie beneath additive cores and sparks.
        Halo=Mat(Mask,true,3001,new Color(.3f,.68f,1,.3f),1.6f);
        Core=Mat(LineTex,true,3004,WhiteCyan,2.6f);
        TrailMat=Mat(TrailTex,true,3003,Color.white,2.2f);
        WispMat=Mat(LineTex,true,3003,Color.white,2f);
        ArcAdd=Mat(Swoosh,true,3004,new Color(.7f,.92f,1,.9f),1.8f);
        ArcBlend=Clouds(Mat(Swoosh,false,3001,new Color(Blue.r,Blue.g,Blue.b,.75f),1.2f),new Vector2(2,1),new Vector2(3,2),new Vector4(2.5f,0,-3,0));
        SparkMat=Mat(Spark,true,3005,WhiteCyan,2.4f);
        SoftAdd=Mat(Soft,true,3004,Color.white,2f); SoftBlend=Mat(Soft,false,2999,Color.white,1f); DustMat=Clouds(Mat(Soft,false,2998,new Color(.62f,.56f,.48f,.7f),1f),new Vector2(1.3f,1.3f),new Vector2(2.1f,1.7f),new Vector4(.15f,.35f,-.25f,.2f));
        SpeedMat=Mat(SpeedLines,true,3003,WhiteCyan,2f);
        CutCore=Mat(LineTex,true,3006,Color.white,3.2f);
        CutBandMat=Clouds(Mat(CutBand,false,3001,new Color(.3f,.7f,1,.85f),1.4f),new Vector2(3,1),new Vector2(5,2),new Vector4(-6,0,-9,0));
        AfterMat=Mat(Afterimage[0],true,3002,new Color(.35f,.7f,1,.7f),1.6f);
        WaveBody=Clouds(Mat(Mask,false,3000,new Color(.2f,.55f,1,.9f),1.5f),new Vector2(1.5f,1),new Vector2(2.6f,1.8f),new Vector4(1.2f,-2.2f,-1.6f,2.6f));
        WaveEdge=Mat(Mask,true,3003,new Color(.78f,.95f,1,.9f),2.8f);
        WaveSmoke=Clouds(Mat(Smoke,false,2999,new Color(.62f,.78f,.92f,.55f),1f),new Vector2(1,1),new Vector2(2,1.5f),new Vector4(0,1.2f,.4f,-1.6f));
        WaveChakra=Clouds(Mat(ChakraNoise,true,3002,new Color(.35f,.75f,1,.6f),2f),new Vector2(1.5f,1),new Vector2(2.5f,2),new Vector4(1,2,-1.5f,-2.2f));
        WaveWarp=Mat(Wind,true,3001,new Color(.7f,.88f,1f,.22f),1.2f);
        RingMat=Mat(Ring,true,3003,new Color(.75f,.92f,1,.9f),2.0f);
        CrackleMat=Mat(LineTex,true,3005,WhiteCyan,3f);
        ChakraStreak=StreakTexture();
        ChainBody=Clouds(Mat(ChakraStreak,false,3000,Color.white,1.25f),new Vector2(1.1f,1.4f),new Vector2(2.1f,2.4f),new Vector4(-2.4f,0.6f,3.6f,-0.9f));
        ChainGlow=Mat(ChakraStreak,true,3004,Color.white,2f);
        WaveHollow=Mat(NoiseGray,false,3000,Color.white,1.35f);
        // With the plain white texture, this material's look comes only from tint, boost and
        // vertex colour.
        WaveHollowGlow=Mat(Texture2D.whiteTexture,true,3003,Color.white,2f);
        StreakMat=Mat(LineTex,true,3003,Color.white,2.2f); SmokeStreakMat=Mat(LineTex,false,2999,Color.white,1f); CutGlow=Mat(LineTex,true,3002,Color.white,2f);
        // Built after the materials exist; Crescent is one of the meshes Prewarm draws.
        Crescent=WaveVisual.BuildCrescent();
        Ready=true;
        DordaLio.Plugin.Instance.Log.LogInfo("ASUMA_P1FX ready ms="+clock.ElapsedMilliseconds+" materials="+All.Count);
    }
    /// <summary>
    /// Loads name.png into a mipmapped texture; LoadImage resizes the 2x2 placeholder to the
    /// image's size. A failed decode throws with the asset name. Passing repeat as false clamps the
    /// edges instead of tiling.
    /// </summary>
    private static Texture2D Tex(string name, bool repeat=true){
        var t=new Texture2D(2,2,TextureFormat.ARGB32,true){name="Asuma Storm "+name,filterMode=FilterMode.Bilinear,anisoLevel=4};
        if(!ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(dir,name+".png")))) throw new InvalidDataException(name);
        t.wrapMode=repeat?TextureWrapMode.Repeat:TextureWrapMode.Clamp; UnityEngine.Object.DontDestroyOnLoad(t); return t;
    }
    /// <summary>
    /// Stretches the source's grayscale range to 0.25..1 and writes it to all four channels.
    /// Example: with lo 0.2 and hi 0.6, a pixel of 0.4 gives InverseLerp 0.5 and then Lerp 0.625.
    /// If every pixel is equal, InverseLerp returns 0 and the result is a flat 0.25.
    /// </summary>
    private static Texture2D Gray(Texture2D src){
        Color[] px=src.GetPixels(); float lo=1,hi=0;
        foreach(Color c in px){float g=c.grayscale;lo=Mathf.Min(lo,g);hi=Mathf.Max(hi,g);}
        for(int i=0;i<px.Length;i++){float v=Mathf.InverseLerp(lo,hi,px[i].grayscale);v=Mathf.Lerp(.25f,1,v);px[i]=new Color(v,v,v,v);}
        var t=new Texture2D(src.width,src.height,TextureFormat.ARGB32,true){name="Asuma Storm 02 noise gray",wrapMode=TextureWrapMode.Repeat};t.SetPixels(px);t.Apply();
        UnityEngine.Object.DontDestroyOnLoad(t);return t;
    }
    /// <summary>
    /// 64x64 white dot whose alpha is the square of (1 − distance/31.5). Alpha is 1 at the centre
    /// and 0 at radius 31.5 and beyond, so the corners are fully clear. Example: a pixel 15.75 from
    /// the centre gives d 0.5 and alpha 0.25.
    /// </summary>
    private static Texture2D SoftDot(){
        var t=new Texture2D(64,64,TextureFormat.ARGB32,true){name="Asuma soft dot",wrapMode=TextureWrapMode.Clamp};
        var px=new Color[4096];
        for(int y=0;y<64;y++)for(int x=0;x<64;x++){
            float d=new Vector2(x-31.5f,y-31.5f).magnitude/31.5f;float a=Mathf.Clamp01(1-d);a*=a;
            px[y*64+x]=new Color(1,1,1,a);
        }
        t.SetPixels(px);t.Apply();UnityEngine.Object.DontDestroyOnLoad(t);return t;
    }
    // Narrow white core with a cyan halo, tapering to a point along the trail.
    private static Texture2D TrailTexture(){
        var t=new Texture2D(128,32,TextureFormat.ARGB32,true){name="Asuma crisp trail",wrapMode=TextureWrapMode.Clamp};
        var px=new Color[128*32];
        for(int y=0;y<32;y++)for(int x=0;x<128;x++){
            // u runs along the trail (0 at the head, 1 at the tail) and v across it. The core is a
            // Gaussian at v 0.82 with width 0.06. The halo rises up to v 0.8 and fades above 0.82
            // at 45% strength.
            float u=x/127f,v=y/31f;
            float taper=Mathf.Pow(1-u,1.6f);
            float core=Mathf.Exp(-Mathf.Pow((v-.82f)/.06f,2)); // narrow white core
            float halo=Mathf.SmoothStep(0,1,v/.8f)*(1-Mathf.SmoothStep(.82f,1,v))*.45f; // cyan glow
            // Whiteness falls as (1−u)^3, faster than the alpha taper; at u 0.5 the taper is about
            // 0.33 but the whiteness weight is only 0.125, so the tail stays cyan.
            float a=core*Mathf.Pow(1-u,3);
            // Where a is 0, the colour is (0.55, 0.8, 1), the halo's cyan.
            var col=new Color(Mathf.Lerp(.55f,1,a), Mathf.Lerp(.8f,1,a), 1, Mathf.Clamp01((core+halo)*taper));
            px[y*128+x]=col;
        }
        t.SetPixels(px); t.Apply(); UnityEngine.Object.DontDestroyOnLoad(t); return t;
    }
    // 128x64 wrapping cyan streak noise, one phase set per row.
    private static Texture2D StreakTexture(){
        var t=new Texture2D(128,64,TextureFormat.ARGB32,true){name="Asuma chakra streaks",wrapMode=TextureWrapMode.Repeat,filterMode=FilterMode.Bilinear};
        var px=new Color[128*64];
        for(int y=0;y<64;y++){
            // Per-row phases come from Perlin noise at fixed second coordinates, so the texture is
            // the same every run and neighbouring rows drift smoothly.
            float phase=Mathf.PerlinNoise(y*.08f,3.7f)*3;
            float sparkle=Mathf.PerlinNoise(y*.17f,9.1f)*4;
            float fleck=Mathf.PerlinNoise(y*.35f,1.3f)*5;
            float row=.55f+.45f*Mathf.PerlinNoise(y*.15f,6.2f);
            for(int x=0;x<128;x++){
                // u divides by 128, not 127, so column 128 would equal column 0. With whole
                // frequencies 1, 2 and 5 the sines repeat exactly, and the Repeat wrap shows no
                // seam.
                float u=x/128f, tau=Mathf.PI*2;
                float trunk=.45f*Mathf.Pow(.5f+.5f*Mathf.Sin(tau*(u+phase)),2);
                float spark=.35f*Mathf.Pow(.5f+.5f*Mathf.Sin(tau*(2*u+sparkle)),3);
                float fl=.2f*Mathf.Pow(.5f+.5f*Mathf.Sin(tau*(5*u+fleck)),4);
                float sum=trunk+spark+fl;
                // Alpha never drops below 0.45. sum peaks at 1.0 (0.45 + 0.35 + 0.2), so with row
                // near 1 the value reaches 1.25 and is clamped to 1.
                float a=Mathf.Clamp01(.45f+.8f*sum*row);
                px[y*128+x]=new Color(Mathf.Lerp(.8f,1,sum), Mathf.Lerp(.9f,1,sum), 1, a);
            }
        }
        t.SetPixels(px); t.Apply(); UnityEngine.Object.DontDestroyOnLoad(t); return t;
    }
    /// <summary>
    /// 8x32 strip, uniform along x, whose alpha is a Gaussian across y: 1 at the middle and about
    /// 0.006 at the top and bottom rows.
    /// </summary>
    private static Texture2D LineTexture(){
        var t=new Texture2D(8,32,TextureFormat.ARGB32,true){name="Asuma soft line",wrapMode=TextureWrapMode.Clamp};
        var px=new Color[256];for(int y=0;y<32;y++){float a=Mathf.Exp(-Mathf.Pow((y/31f-.5f)/.22f,2));for(int x=0;x<8;x++)px[y*8+x]=new Color(1,1,1,a);}
        t.SetPixels(px);t.Apply();UnityEngine.Object.DontDestroyOnLoad(t);return t;
    }
    /// <summary>
    /// Builds a transparent, double-sided material that never writes depth, using the Cloud Remap
    /// shader found by name. additive sets destination blend One so light adds up; otherwise
    /// OneMinusSrcAlpha gives ordinary alpha blending. A null texture falls back to white and the
    /// name "white". Remap stays on, clouds stay off until Clouds enables them, and every result is
    /// added to All.
    /// </summary>
    public static Material Mat(Texture t, bool additive, int queue, Color tint, float boost) {
        var m=new Material(Shader.Find("Hopoo Games/FX/Cloud Remap")){name="Asuma P1 "+(t?t.name:"white"),renderQueue=queue,
            mainTexture=t?t:Texture2D.whiteTexture};
        m.SetColor("_TintColor",tint); m.SetInt("_SrcBlend",(int)UnityEngine.Rendering.BlendMode.SrcAlpha);
        m.SetInt("_DstBlend",(int)(additive?UnityEngine.Rendering.BlendMode.One:UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha)); m.SetInt("_ZWrite",0);
        m.SetInt("_ZTest",(int)UnityEngine.Rendering.CompareFunction.LessEqual); m.SetInt("_Cull",(int)UnityEngine.Rendering.CullMode.Off);
        m.SetFloat("_AlphaBoost",1f);m.SetFloat("_AlphaBias",0f);m.SetFloat("_Boost",boost);m.SetFloat("_InvFade",0f);m.EnableKeyword("DISABLEREMAP");m.DisableKeyword("USE_CLOUDS");m.DisableKeyword("CALCTEXTUREALPHA");
        // Cloud slots hold white until Clouds replaces them with NoiseGray.
        m.SetTexture("_Cloud1Tex",Texture2D.whiteTexture);m.SetTexture("_Cloud2Tex",Texture2D.whiteTexture);
        m.SetFloat("_VertexColorOn",1f);m.SetFloat("_VertexAlphaOn",1f);
        m.EnableKeyword("VERTEXCOLOR");m.EnableKeyword("VERTEXALPHA"); // particles supply the mask in vertex alpha
        UnityEngine.Object.DontDestroyOnLoad(m);All.Add(m);return m;
    }
    /// <summary>
    /// Turns on the cloud layer of a material Mat already made, using NoiseGray for both layers at
    /// the two tilings and passing scroll as _CutoffScroll. It returns the same material so calls
    /// can nest around Mat. NoiseGray must already exist.
    /// </summary>
    private static Material Clouds(Material m,Vector2 s1,Vector2 s2,Vector4 scroll){
        m.EnableKeyword("USE_CLOUDS");m.SetFloat("_CloudsOn",1);m.SetTexture("_Cloud1Tex",NoiseGray);m.SetTexture("_Cloud2Tex",NoiseGray);
        m.SetTextureScale("_Cloud1Tex",s1);m.SetTextureScale("_Cloud2Tex",s2);m.SetVector("_CutoffScroll",scroll);return m;
    }
    /// <summary>
    /// Reads name.json into StormMeshData: v holds three floats per vertex, uv two, c four, and tri
    /// is the index list. The vertex count comes from v alone.
    /// </summary>
    private static Mesh Load(string name){
        var j=JsonUtility.FromJson<StormMeshData>(File.ReadAllText(Path.Combine(dir,name+".json")));
        int count=j.v.Length/3;var verts=new Vector3[count];var uv=new Vector2[count];var col=new Color[count];
        for(int i=0;i<count;i++){verts[i]=new Vector3(j.v[i*3],j.v[i*3+1],j.v[i*3+2]);uv[i]=new Vector2(j.uv[i*2],j.uv[i*2+1]);
            // Colours are used only when c has exactly four entries per vertex; otherwise every
            // vertex is white.
            col[i]=j.c!=null&&j.c.Length==count*4?new Color(j.c[i*4],j.c[i*4+1],j.c[i*4+2],j.c[i*4+3]):Color.white;}
        var m=new Mesh{name="Asuma Storm "+name,vertices=verts,uv=uv,colors=col,triangles=j.tri};m.RecalculateNormals();m.RecalculateBounds();UnityEngine.Object.DontDestroyOnLoad(m);return m;
    }
    // Flips the mesh so the tip end lies toward negative z relative to its centre.
    private static Mesh Lead(Mesh m){
        // Averages z over vertices near the centre line (|x| under 15% of max |x|) and over those
        // near the sides (over 80%).
        var v=m.vertices; float roll=0,tip=0; int rc=0,tc=0; float max=v.Max(p=>Mathf.Abs(p.x));
        foreach(var p in v){if(Mathf.Abs(p.x)<max*.15f){roll+=p.z;rc++;}else if(Mathf.Abs(p.x)>max*.8f){tip+=p.z;tc++;}}
        // If the centre mean is lower than the side mean, negating x and z turns the mesh 180
        // degrees about y, which swaps the two. Example: a centre mean of −0.2 and a side mean of
        // 0.3 triggers the flip. If either group is empty, the mesh is kept as is.
        if(rc>0&&tc>0&&roll/rc<tip/tc){for(int i=0;i<v.Length;i++)v[i]=new Vector3(-v[i].x,v[i].y,-v[i].z);m.vertices=v;m.RecalculateBounds();}
        return m;
    }
    /// <summary>
    /// Copies src and replaces its UVs and colours. The z range is split into 14 bands, and a
    /// vertex's x position across its band's width gives t. U runs along z from 0 to 1.8. V goes
    /// from 0.06 at mid-width to 0.63 at the low-x edge or 0.57 at the high-x edge.
    /// </summary>
    private static Mesh Sheathe(Mesh src,string name){
        var m=UnityEngine.Object.Instantiate(src);m.name=name;var v=m.vertices;
        float z0=v.Min(p=>p.z),z1=v.Max(p=>p.z);var lo=new float[14];var hi=new float[14];for(int i=0;i<14;i++){lo[i]=float.MaxValue;hi[i]=float.MinValue;}
        // Maps z to bands 0..13; z1 itself computes 14 and is clamped into the last band. The
        // 0.0001 floor avoids dividing by zero on a flat mesh.
        int Bin(float z)=>Mathf.Clamp((int)((z-z0)/Mathf.Max(.0001f,z1-z0)*14),0,13);
        foreach(var p in v){int b=Bin(p.z);lo[b]=Mathf.Min(lo[b],p.x);hi[b]=Mathf.Max(hi[b],p.x);}
        var uv=new Vector2[v.Length];var col=new Color[v.Length];
        for(int i=0;i<v.Length;i++){int b=Bin(v[i].z);float s=Mathf.Max(.0001f,hi[b]-lo[b]);float t=Mathf.Clamp01((v[i].x-lo[b])/s);float edge=Mathf.Abs(t*2-1);
            float along=(v[i].z-z0)/Mathf.Max(.0001f,z1-z0);
            uv[i]=new Vector2(along*1.8f,Mathf.Lerp(.06f,t<.5f?.63f:.57f,edge));
            col[i]=Color.white;}
        m.uv=uv;m.colors=col;UnityEngine.Object.DontDestroyOnLoad(m);return m;
    }
    // Tapered ribbon arc in local XY; the width profile is given by the method parameters.
    private static Mesh ArcMesh(int seg,float span,float width){
        var verts=new List<Vector3>();var uv=new List<Vector2>();var col=new List<Color>();var tri=new List<int>();
        // Angles sweep from −span to +span degrees around +y on the unit circle in XY, so a span
        // of 75 gives a 150-degree arc.
        for(int i=0;i<=seg;i++){float t=(float)i/seg;float deg=Mathf.Lerp(-span,span,t)*Mathf.Deg2Rad;
            // Thickness swells then tapers to a point.
            float tk=Mathf.Sin(t*Mathf.PI);float hw=width*Mathf.Pow(tk,0.6f);
            // 2 verts/ring (inner/outer) so the mesh reads as a thin ribbon.
            Vector3 p=new Vector3(Mathf.Sin(deg),Mathf.Cos(deg),0);
            // The inner edge moves in by the full half-width and the outer edge out by only 35% of
            // it. For Arc's midpoint (width 0.22), that puts the edges at radius 0.78 and 1.077;
            // at both ends hw is 0, so the ribbon closes to a point.
            verts.Add(p*(1-hw));verts.Add(p*(1+hw*.35f));uv.Add(new Vector2(t,0));uv.Add(new Vector2(t,1));
            col.Add(Color.white);col.Add(Color.white);
            // Each step after the first joins the previous pair (o−2, o−1) to the current pair (o,
            // o+1) with two triangles. Materials cull nothing, so winding hides neither face.
            if(i>0){int o=i*2;tri.AddRange(new[]{o-2,o,o-1,o-1,o,o+1});}}
        var m=new Mesh{name="Asuma arc ribbon",vertices=verts.ToArray(),uv=uv.ToArray(),colors=col.ToArray(),triangles=tri.ToArray()};m.RecalculateNormals();m.RecalculateBounds();UnityEngine.Object.DontDestroyOnLoad(m);return m;
    }
    // Same construction as ArcMesh, with three rings per step: transparent inner and outer edges
    // around an opaque middle.
    private static Mesh SoftArc(int seg,float span,float width,float outward){
        var verts=new List<Vector3>();var uv=new List<Vector2>();var col=new List<Color>();var tri=new List<int>();
        for(int i=0;i<=seg;i++){float t=(float)i/seg;float deg=Mathf.Lerp(-span,span,t)*Mathf.Deg2Rad;
            float tk=Mathf.Sin(t*Mathf.PI);float hw=width*Mathf.Pow(tk,0.6f);
            // ak ramps alpha from 0 to 1 while tk is below 0.45, which is about t 0.15, so both
            // tips fade out.
            float ak=Mathf.SmoothStep(0,1,Mathf.Clamp01(tk/.45f));
            // `outward` offsets the radius outside r=1.
            Vector3 p=new Vector3(Mathf.Sin(deg),Mathf.Cos(deg),0);float r=1+outward;
            // The rings sit at r−hw, r+0.15hw and r+0.55hw, so the fade from the opaque middle is
            // longer on the inner side.
            verts.Add(p*(r-hw));verts.Add(p*(r+hw*.15f));verts.Add(p*(r+hw*.55f));
            uv.Add(new Vector2(t,0));uv.Add(new Vector2(t,.55f));uv.Add(new Vector2(t,1));
            col.Add(new Color(1,1,1,0));col.Add(new Color(1,1,1,ak));col.Add(new Color(1,1,1,0));
            // Two quads per step, inner-to-middle and middle-to-outer, with q as the previous
            // step's first vertex.
            if(i>0){int o=i*3,q=o-3;tri.AddRange(new[]{q,o,q+1,q+1,o,o+1,q+1,o+1,q+2,q+2,o+1,o+2});}}
        var m=new Mesh{name="Asuma soft arc",vertices=verts.ToArray(),uv=uv.ToArray(),colors=col.ToArray(),triangles=tri.ToArray()};m.RecalculateNormals();m.RecalculateBounds();UnityEngine.Object.DontDestroyOnLoad(m);return m;
    }
    /// <summary>
    /// Triangle fan in the XZ plane. Vertex 0 is the centre, followed by seg+1 rim points; the last
    /// rim point repeats the first angle, which closes the fan with seg triangles. The UVs map the
    /// unit circle into the 0..1 square.
    /// </summary>
    private static Mesh DiscMesh(int seg){
        var verts=new List<Vector3>(){Vector3.zero};var uv=new List<Vector2>(){new Vector2(.5f,.5f)};var tri=new List<int>();
        for(int i=0;i<=seg;i++){float a=(float)i/seg*Mathf.PI*2;verts.Add(new Vector3(Mathf.Cos(a),0,Mathf.Sin(a)));uv.Add(new Vector2(.5f+.5f*Mathf.Cos(a),.5f+.5f*Mathf.Sin(a)));if(i>0)tri.AddRange(new[]{0,i+1,i});}
        var m=new Mesh{name="Asuma disc",vertices=verts.ToArray(),uv=uv.ToArray(),colors=Enumerable.Repeat(Color.white,verts.Count).ToArray(),triangles=tri.ToArray()};m.RecalculateNormals();UnityEngine.Object.DontDestroyOnLoad(m);return m;
    }
    /// <summary>
    /// Creates a child of parent that keeps its local transform, assigns the mesh and material as
    /// shared assets, and turns shadows and probes off. It returns the renderer so callers can pass
    /// it to Paint.
    /// </summary>
    public static MeshRenderer MeshPart(Transform parent,string name,Mesh mesh,Material mat){
        var g=new GameObject(name);g.transform.SetParent(parent,false);g.AddComponent<MeshFilter>().sharedMesh=mesh;
        var r=g.AddComponent<MeshRenderer>();r.sharedMaterial=mat;r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;r.receiveShadows=false;r.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.Off;r.reflectionProbeUsage=UnityEngine.Rendering.ReflectionProbeUsage.Off;return r;
    }
    /// <summary>
    /// The caller fills in the points positions; world selects world-space or local-space
    /// positions. The texture stretches once over the whole length, and the strip faces the camera.
    /// </summary>
    public static LineRenderer Line(Transform parent,string name,Material mat,int points,bool world=false){
        var g=new GameObject(name);g.transform.SetParent(parent,false);var l=g.AddComponent<LineRenderer>();l.sharedMaterial=mat;l.positionCount=points;l.useWorldSpace=world;
        l.textureMode=LineTextureMode.Stretch;l.alignment=LineAlignment.View;l.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;l.receiveShadows=false;l.numCapVertices=2;
        return l;
    }
    /// <summary>
    /// One property block shared by every Paint call. Clear runs first each time, so a renderer
    /// gets only the values passed to its own call.
    /// </summary>
    static readonly MaterialPropertyBlock block=new MaterialPropertyBlock();
    /// <summary>
    /// st is the main texture's scale (x, y) and offset (z, w), letting one material tile
    /// differently per renderer.
    /// </summary>
    public static void Paint(Renderer r,Color c,Vector4 st){block.Clear();block.SetColor("_TintColor",c);block.SetVector("_MainTex_ST",st);r.SetPropertyBlock(block);}
    /// <summary>
    /// Without st, any earlier per-renderer tiling is dropped and the material's own tiling
    /// applies.
    /// </summary>
    public static void Paint(Renderer r,Color c){block.Clear();block.SetColor("_TintColor",c);r.SetPropertyBlock(block);}
    /// <summary>
    /// Set by PrewarmLater before its wait, so later starts exit at once.
    /// </summary>
    static bool prewarmed;
    public static void Prewarm(Camera cam){
        if(!Ready||cam==null)return;
        // Draw every material with each shared mesh once in front of the camera.
        var host=new GameObject("Asuma P1 prewarm");host.AddComponent<MeshFilter>().sharedMesh=Quad;var renderer=host.AddComponent<MeshRenderer>();
        // Placed 2 units ahead of the camera, facing the same way, at 1% scale, so its draws fall
        // inside the view.
        host.transform.position=cam.transform.position+cam.transform.forward*2;host.transform.rotation=cam.transform.rotation;host.transform.localScale=Vector3.one*.01f;
        var meshes=new[]{Quad,BladeSheath,Slash00,SlashSmoke,Arc,RingMesh,Crescent};
        // Graphics.DrawMesh queues each mesh and material pair for cam for this frame only.
        foreach(var m in All){renderer.sharedMaterial=m;foreach(var mesh in meshes)Graphics.DrawMesh(mesh,host.transform.localToWorldMatrix,m,0,cam);}
        UnityEngine.Object.Destroy(host,.2f);
        // Spawn each effect once far below the camera so first use doesn't stall.
        var clock=System.Diagnostics.Stopwatch.StartNew();
        var park=cam.transform.position+Vector3.down*900;
        var scratch=new GameObject("Asuma P1 prewarm effects");scratch.transform.position=park;
        // An exception from any effect skips the remaining spawns and is logged as a warning; the
        // method still finishes.
        try{
            CrossSlashX.Spawn(park,Vector3.forward,1,false,false);
            WindCutSpark.Spawn(park,Vector3.forward,1);
            WindGather.Prewarm(scratch.transform);
            AsumaVfx.StraightLine(park,Vector3.forward,0,9,Vector3.right);
            WaveLaunchBurst.Spawn(park,Vector3.forward);TerrainCut.Spawn(park,Vector3.up,Vector3.forward);
            ClinkSpark.Spawn(park);WakePuff.Spawn(park,Vector3.forward);
            SwordShatter.Spawn(scratch.transform,1);
            AsumaVfx.AttachWave(scratch.transform,.2f).Roll=10;
        }catch(Exception e){DordaLio.Plugin.Instance.Log.LogWarning("ASUMA_P1FX prewarm effects "+e.Message);}
        // Anything parented to scratch is destroyed with it after half a second.
        UnityEngine.Object.Destroy(scratch,.5f);
        DordaLio.Plugin.Instance.Log.LogInfo("ASUMA_P1FX prewarm materials="+All.Count+" effectsMs="+clock.ElapsedMilliseconds);
    }
    /// <summary>
    /// Coroutine that waits 1.5 seconds of scaled time, then calls Prewarm with Camera.main on two
    /// consecutive frames. If Camera.main is null or Prepare has not finished, both calls do
    /// nothing, and no retry follows.
    /// </summary>
    public static IEnumerator PrewarmLater(){
        if(prewarmed)yield break;prewarmed=true;
        yield return new WaitForSeconds(1.5f);
        for(int i=0;i<2;i++){Prewarm(Camera.main);yield return null;}
    }
}
}
