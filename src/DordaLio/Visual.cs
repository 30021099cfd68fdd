/*
 * Builds the character's skinned rig from packed model data while the game runs, then animates it
 * each frame with Unity's legacy Animation component and keeps the parent Animator disabled. Build
 * creates the bones, meshes, clips and one SkinDef per outfit. Start then finds the rig pieces,
 * blades and mouth socket from the built hierarchy. Update picks a clip from the motor state in a
 * fixed order: death, skill lock, wall-run, air, landing, then idle, walk or sprint. LateUpdate
 * applies what must override the sampled pose: the death fall, outfit visibility, facing, the wall
 * foot offset and cast aim. Other code drives skill clips through Play, ReleaseSkill and HitStop,
 * whose timers gate the locomotion logic.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using AsumaEffects01;
using BepInEx.Logging;
using R2API;
using RoR2;
using UnityEngine;

namespace DordaLio
{
    /// <summary>
    /// Sits on the rig object that Build creates under the model. Its Animation component on the
    /// same object drives both the normal and awakened bone trees through path-prefixed curves.
    /// </summary>
    public sealed class Visual : MonoBehaviour
    {
        /// <summary>
        /// Counts entries into a falling state (crest or double jump). Only Update and
        /// PlayExtraJump increase it, and nothing here resets it.
        /// </summary>
        public int FallEntries { get; private set; }
        /// <summary>
        /// Normalized time of the clip mapped from the current role, or 0 when there is no player
        /// or no such clip. For looping clips it can exceed 1.
        /// </summary>
        public float FallPhase => (Player && Player[Media.Clip(Current)]) ? Player[Media.Clip(Current)].normalizedTime : 0f;
        /// <summary>
        /// Static, so every instance shares the model data loaded by the first Build.
        /// </summary>
        static ModelData normal, awakened;
        public Animation Player;
        /// <summary>
        /// Holds a role name, not a clip name, except for the WallCrouch latch, which no role uses.
        /// </summary>
        public string Current;
        CharacterBody body;
        /// <summary>
        /// Update leaves the pose alone until lockUntil. LateUpdate reapplies the cast aim until
        /// castUntil.
        /// </summary>
        float lockUntil, castUntil;
        Vector3 castAim;
        GameObject normalRoot, awakenedRoot;
        /// <summary>
        /// The parent Animator is disabled in Start and again every LateUpdate, so it never writes
        /// over the rig's pose.
        /// </summary>
        Animator inherited;
        BladeAttachment[] blades;
        float bladeUntil;
        bool shownAwake, deathPose;
        float deathAt;
        Renderer[] knives;
        bool falling;
        /// <summary>
        /// Index i holds outfit i's renderers. Every entry begins with the same blade renderers,
        /// followed by that outfit's body meshes.
        /// </summary>
        public readonly List<CharacterModel.RendererInfo[]> skinInfos = new List<CharacterModel.RendererInfo[]>();
        static Dictionary<string, ModelData> outfitPack;
        ModelSkinController msc;
        /// <summary>
        /// Starts at -1, so the first ShowSkin call always applies its visibility.
        /// </summary>
        int shownSkin = -1;
        /// <summary>
        /// releaseBlend applies for 0.30 s after releaseAt. The start value of -9 keeps the first
        /// frames from counting as just after a release.
        /// </summary>
        float freezeUntil, releaseBlend = .12f, releaseAt = -9f;
        /// <summary>
        /// Animation states paused by HitStop, each paired with the speed to restore.
        /// </summary>
        readonly List<KeyValuePair<AnimationState, float>> frozen = new List<KeyValuePair<AnimationState, float>>();
        /// <summary>
        /// Latches the airborne sub-state so Update does not restart an air clip every frame.
        /// </summary>
        enum Air { None, Up, Crest, DoubleJump }
        Air air;
        /// <summary>
        /// The index is shared with OutfitNames, OutfitTokens and the "Skin&lt;i&gt;" child names.
        /// </summary>
        public static readonly string[] Outfits = { "Default", "Reanimated" };
        static readonly string[] OutfitNames = { "Default", "Reanimated (Edo Tensei)" };
        static readonly string[] OutfitTokens = { "ASUMA_SKIN_DEFAULT_NAME", "ASUMA_SKIN_EDO_TENSEI_NAME" };
        /// <summary>
        /// V reads three floats; Q reads four floats in x, y, z, w order.
        /// </summary>
        static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }

        /// <summary>
        /// Also searches inactive children. Returns null when the body, its model locator or the
        /// model transform is missing.
        /// </summary>
        public static Visual Find(CharacterBody b)
        {
            if (!b || !b.modelLocator || !b.modelLocator.modelTransform) return null;
            return b.modelLocator.modelTransform.GetComponentInChildren<Visual>(true);
        }

        /// <summary>
        /// The skins pack must be loaded before BuildRig runs, because BuildRig reads outfitPack to
        /// add the extra outfits.
        /// </summary>
        public static Visual Build(GameObject model)
        {
            // Each model is loaded once per process. The awakened model loads only when the
            // contract names one.
            normal = normal ?? AsumaPack.Model(Media.Contract.model);
            if (awakened == null && !string.IsNullOrEmpty(Media.Contract.awakenedModel)) awakened = Media.Read<ModelData>(Path.Combine(Media.Assets, Media.Contract.awakenedModel));
            // If the skins pack fails to read, the error is logged and an empty dictionary is
            // left, so the character still builds with only the default outfit.
            if (outfitPack == null) try
            {
                var op = Path.Combine(Media.Assets, "Skins", "AsumaSkins.bin");
                outfitPack = File.Exists(op) ? AsumaPack.Load(op, null) : new Dictionary<string, ModelData>();
            }
            catch (Exception e) { Plugin.Instance.Log.LogError("ASUMA_SKIN pack failed: " + e); outfitPack = new Dictionary<string, ModelData>(); }

            // Removes the model's existing renderers so that only the rig's meshes draw.
            foreach (var renderer in model.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(renderer);

            var rig = new GameObject("AsumaSourceModel");
            rig.transform.SetParent(model.transform, false);
            // Bone transforms are local, so this one scale applies to the whole rig.
            rig.transform.localScale = Vector3.one * Media.Contract.modelScale;
            var visual = rig.AddComponent<Visual>();
            // AlwaysAnimate keeps the bones posed off-screen, and sockets and aim read those bone
            // positions.
            visual.Player = rig.AddComponent<Animation>();
            visual.Player.cullingType = AnimationCullingType.AlwaysAnimate;
            var infos = new List<CharacterModel.RendererInfo>();
            // Only the normal rig receives the owner, so only it fills skinInfos and builds the
            // alternative outfits.
            visual.normalRoot = BuildRig(rig.transform, "Normal", normal, visual.Player, infos, visual);
            if (awakened != null)
            {
                // The awakened renderers are added to infos but not to skinInfos. The root stays
                // hidden until RefreshForm activates it.
                visual.awakenedRoot = BuildRig(rig.transform, "Awakened", awakened, visual.Player, infos, null);
                visual.awakenedRoot.SetActive(false);
            }
            var cm = model.GetComponent<CharacterModel>();
            if (cm)
            {
                // base = outfit 0; every outfit becomes a SkinDef on the controller
                cm.baseRendererInfos = visual.skinInfos.Count > 0
                    ? visual.skinInfos[0].ToArray() : infos.ToArray();
                // Used as the fallback renderer list when no outfit entries exist.
                var info = cm.baseRendererInfos;

                var defs = new List<SkinDef>();
                // Always makes at least one SkinDef. With the default outfit and one packed
                // outfit, this makes two: "AsumaDefault" and "AsumaReanimated".
                for (int i = 0; i < Mathf.Max(1, visual.skinInfos.Count); i++)
                {
                    var d = ScriptableObject.CreateInstance<SkinDef>();
                    d.name = "Asuma" + Outfits[i];
                    d.nameToken = OutfitTokens[i];
                    LanguageAPI.Add(d.nameToken, OutfitNames[i]);
                    d.icon = Media.Icon("skin_" + Outfits[i].ToLowerInvariant()) ?? Media.Icon("portrait");
                    d.rootObject = model;
                    d.baseSkins = new SkinDef[0];
                    // Drops entries whose renderer is null or destroyed.
                    d.rendererInfos = (i < visual.skinInfos.Count ? visual.skinInfos[i] : info)
                        .Where(x => x.renderer).ToArray();
                    d.gameObjectActivations = new SkinDef.GameObjectActivation[0];
                    d.meshReplacements = new SkinDef.MeshReplacement[0];
                    d.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0];
                    d.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];
                    // Looks up RoR2.SkinDefParams.FromSkinDef through reflection. If the type,
                    // method or field is absent, the SkinDef is used as built.
                    var paramsMethod = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")
                        ?.GetMethod("FromSkinDef", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static);
                    if (paramsMethod != null) typeof(SkinDef).GetField("skinDefParams")?.SetValue(d, paramsMethod.Invoke(null, new object[] { d }));
                    defs.Add(d);
                }
                // Reuses an existing controller, so its other settings are kept and only the skins
                // are replaced.
                var msc = model.GetComponent<ModelSkinController>()
                    ?? model.AddComponent<ModelSkinController>();
                msc.skins = defs.ToArray();
                Plugin.Instance.Log.LogInfo($"ASUMA_SKIN skins={defs.Count} renderers=" +
                    string.Join("/", defs.Select(d => d.rendererInfos.Length)));
            }

            // Poses the rig right away. Start replays the idle once the body is known.
            visual.Play("Selection_Idle", 1f, 0f, false, .06f);
            return visual;
        }

        /// <summary>
        /// Builds a bone tree, its meshes and its clips under a child named after the rig. The
        /// clips go into the shared player, and each curve path starts with the rig name so one
        /// Animation can drive both rigs.
        /// </summary>
        static GameObject BuildRig(Transform parent, string name, ModelData data,
            Animation player, List<CharacterModel.RendererInfo> renderers, Visual owner)
        {
            var root = new GameObject(name);
            root.transform.SetParent(parent, false);
            // All bones are created before any is parented, so a bone's parent index may point to
            // a bone that comes later in the list.
            var bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++)
            {
                var b = data.bones[i];
                // A parent index below zero puts the bone directly under the rig root.
                bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p); bones[i].localRotation = Q(b.rest.q); bones[i].localScale = V(b.rest.s);
            }
            var gear = new List<CharacterModel.RendererInfo>();
            var body = new List<CharacterModel.RendererInfo>();
            var skin0 = new GameObject("Skin0").transform;
            skin0.SetParent(root.transform, false);
            // Meshes whose names start with "PhysicalBlade" go under the root. Other meshes go
            // under Skin0, so hiding Skin0 hides the body but keeps the blades.
            foreach (var d in data.meshes)
            {
                bool phys = d.name.StartsWith("PhysicalBlade");
                var info = BuildMesh(d, phys ? root.transform : skin0, bones, root.transform);
                (phys ? gear : body).Add(info);
            }
            // Blade renderers are listed first, then body renderers.
            renderers.AddRange(gear); renderers.AddRange(body);
            if (owner != null)
            {
                owner.skinInfos.Add(gear.Concat(body).ToArray());
                // baked alternative outfits share the armature; each gets its own
                // hidden root under the rig
                for (int oi = 1; oi < Outfits.Length && outfitPack.TryGetValue(Outfits[oi], out var src) && src != null && src.meshes != null; oi++)
                {
                    // The loop stops at the first outfit missing from the pack. An exception logs
                    // the error and breaks out, so later outfits are not built. Each outfit reuses
                    // the same bones and gets its own SkinN root.
                    try
                    {
                        var sroot = new GameObject("Skin" + oi);
                        sroot.transform.SetParent(root.transform, false);
                        var oinfos = new List<CharacterModel.RendererInfo>();
                        foreach (var d in src.meshes)
                        oinfos.Add(BuildMesh(d, sroot.transform, bones, root.transform));
                        // Stays hidden until ShowSkin activates it.
                        sroot.SetActive(false);
                        owner.skinInfos.Add(gear.Concat(oinfos).ToArray());
                    }
                    catch (Exception e) { Plugin.Instance.Log.LogError($"ASUMA_SKIN outfit {Outfits[oi]} failed: {e}"); break; }
                }
            }

            // When a clip name already exists from the normal rig, the awakened rig adds its
            // curves to that same clip, so one "Walk" clip moves both bone trees.
            foreach (var d in data.clips)
            {
                // Non-looping clips use ClampForever, which holds their last frame after the end.
                var clip = player[d.name] ? player[d.name].clip : new AnimationClip { legacy = true, frameRate = 30f, wrapMode = d.loop ? WrapMode.Loop : WrapMode.ClampForever };
                for (int bi = 0; bi < bones.Length; bi++)
                {
                    string path = data.bones[bi].name;
                    // Walks up the parent chain. A bone "hand" under "arm" under the root-level
                    // "spine" gives "Normal/spine/arm/hand", relative to the rig object.
                    for (int p = data.bones[bi].parent; p >= 0; p = data.bones[p].parent) path = data.bones[p].name + "/" + path;
                    path = name + "/" + path;
                    for (int k = 0; k < 10; k++)
                    {
                        // Maps k to ten channels: 0–2 are position x, y, z; 3–6 are rotation x, y,
                        // z, w; 7–9 are scale. For example, k = 5 gives "localRotation.z".
                        string prop = k < 3 ? "localPosition." + "xyz"[k] : k < 7 ? "localRotation." + "xyzw"[k - 3] : "localScale." + "xyz"[k - 7];
                        var keys = new Keyframe[d.frames.Length];
                        // Frames are evenly spaced. For example, 31 frames over 1 s give dt =
                        // 1/30. A single-frame clip uses dt = 1/30 and gets one key.
                        float dt = d.frames.Length > 1 ? d.duration / (d.frames.Length - 1) : 1f / 30f;
                        for (int fi = 0; fi < keys.Length; fi++)
                        {
                            var pose = d.frames[fi].bones[bi];
                            keys[fi] = new Keyframe(fi * dt, k < 3 ? pose.p[k] : k < 7 ? pose.q[k - 3] : pose.s[k - 7]);
                        }
                        for (int fi = 0; fi < keys.Length; fi++)
                        {
                            // Tangents are the slopes to the neighbouring keys, and the ends are
                            // flat. For example, values 0 then 2 with dt 0.5 give a slope of 4.
                            keys[fi].inTangent = fi > 0 ? (keys[fi].value - keys[fi - 1].value) / dt : 0;
                            keys[fi].outTangent = fi + 1 < keys.Length ? (keys[fi + 1].value - keys[fi].value) / dt : 0;
                        }
                        clip.SetCurve(path, typeof(Transform), prop, new AnimationCurve(keys));
                    }
                }
                // The rotation is keyed as four separate float curves, so this step fixes sign
                // flips between neighbouring quaternion keys that would otherwise spin the long
                // way round.
                clip.EnsureQuaternionContinuity();
                // Only adds a clip that is new. A reused clip is already in the player.
                if (!player[d.name]) player.AddClip(clip, d.name);
            }
            return root;
        }

        /// <summary>
        /// Unpacks flat arrays: three floats per vertex for positions and normals, two for UVs, and
        /// four each for bone indices and weights. The vertex count comes from the position array
        /// alone.
        /// </summary>
        static CharacterModel.RendererInfo BuildMesh(MeshData d, Transform parent, Transform[] bones, Transform root)
        {
            var go = new GameObject(d.name);
            go.transform.SetParent(parent, false);
            var smr = go.AddComponent<SkinnedMeshRenderer>();
            // 32-bit indices allow meshes with more than 65,535 vertices.
            var mesh = new Mesh { name = "Asuma_" + d.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 };
            int n = d.v.Length / 3;
            var verts = new Vector3[n]; var norms = new Vector3[n]; var uvs = new Vector2[n]; var weights = new BoneWeight[n];
            for (int i = 0; i < n; i++)
            {
                verts[i] = new Vector3(d.v[i * 3], d.v[i * 3 + 1], d.v[i * 3 + 2]);
                norms[i] = new Vector3(d.n[i * 3], d.n[i * 3 + 1], d.n[i * 3 + 2]);
                uvs[i] = new Vector2(d.uv[i * 2], d.uv[i * 2 + 1]);
                // eye UVs are pulled halfway toward the band center
                if (d.name.Contains("eye_l_") || d.name.Contains("eye_r_"))
                    uvs[i] = new Vector2(0.49414f, 0.515625f) +
                             (uvs[i] - new Vector2(0.49414f, 0.515625f)) * 0.5f;
                weights[i] = new BoneWeight { boneIndex0 = d.bi[i * 4], boneIndex1 = d.bi[i * 4 + 1],
                    boneIndex2 = d.bi[i * 4 + 2], boneIndex3 = d.bi[i * 4 + 3], weight0 = d.bw[i * 4], weight1 = d.bw[i * 4 + 1], weight2 = d.bw[i * 4 + 2], weight3 = d.bw[i * 4 + 3] };
            }
            mesh.vertices = verts; mesh.normals = norms; mesh.uv = uvs; mesh.triangles = d.tri; mesh.boneWeights = weights;
            // Bind poses come from the bones' current world matrices relative to the root. This
            // needs the bones at rest, which holds because clips are added only after all meshes
            // are built.
            mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.localToWorldMatrix).ToArray();
            mesh.RecalculateBounds();
            smr.sharedMesh = mesh; smr.bones = bones; smr.rootBone = bones[0];
            smr.updateWhenOffscreen = true;
            // A fixed box 8 units wide, centred 1.1 units up.
            smr.localBounds = new Bounds(new Vector3(0, 1.1f, 0), Vector3.one * 8f);
            // Uses the game's deferred standard shader, or Unity's Standard shader when that one
            // is not found.
            var mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            mat.name = "Asuma_" + d.name;
            // Packed colours are converted with .gamma. With fewer than three components, the
            // colour is white.
            mat.color = d.color == null || d.color.Length < 3 ? Color.white : new Color(d.color[0], d.color[1], d.color[2]).gamma;
            // _Cull 0 turns off back-face culling, so both sides of thin meshes draw.
            if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", 0);
            if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", .1f);
            if (!string.IsNullOrEmpty(d.texture))
            {
                var tex = new Texture2D(2, 2);
                // The file path is relative to Media.Assets. LoadImage resizes the 2×2 placeholder
                // to the image's size.
                ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(Media.Assets, d.texture)));
                mat.mainTexture = tex;
            }
            // the crack print is an alpha-tested cutout, not a blend
            if (d.texture != null && d.texture.Contains("crack"))
            {
                mat.EnableKeyword("CUTOUT"); mat.EnableKeyword("_ALPHATEST_ON");
                if (mat.HasProperty("_Cutoff")) mat.SetFloat("_Cutoff", .45f);
                // 2450 is Unity's AlphaTest queue, which draws after opaque geometry.
                mat.renderQueue = 2450;
            }
            smr.sharedMaterial = mat;
            return new CharacterModel.RendererInfo { renderer = smr, defaultMaterial = mat, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false };
        }

        /// <summary>
        /// Reports outfit 0 until an outfit has been shown.
        /// </summary>
        public int ShownSkin => shownSkin >= 0 ? shownSkin : 0;

        /// <summary>
        /// Prefers the controller's current skin index and falls back to the body's skinIndex when
        /// there is no controller or the index is negative. It runs every LateUpdate, and ShowSkin
        /// returns early when nothing has changed.
        /// </summary>
        void FollowSkin()
        {
            if (!body) return;
            if (!msc) msc = GetComponentInParent<ModelSkinController>();
            int idx = msc ? msc.currentSkinIndex : -1;
            if (idx < 0) idx = (int)body.skinIndex;
            ShowSkin(idx);
        }

        public void ShowSkin(int idx)
        {
            // An out-of-range index, or an outfit whose Skin child was never built, falls back to
            // 0. For example, index 1 without a packed "Reanimated" outfit shows the default.
            if (idx < 0 || idx >= Outfits.Length || !transform.Find("Normal/Skin" + idx)) idx = 0;
            if (idx == shownSkin) return;
            shownSkin = idx;
            var normalSkins = transform.Find("Normal");
            if (!normalSkins) return;
            // Only the chosen SkinN is active. SetActive is called only when an object's state
            // differs.
            for (int i = 0; i < Outfits.Length; i++)
            {
                var sk = normalSkins.Find("Skin" + i);
                if (sk && sk.gameObject.activeSelf != (i == idx)) sk.gameObject.SetActive(i == idx);
            }
            Plugin.Instance.Log.LogInfo("ASUMA_SKIN show index=" + idx + " outfit=" + Outfits[idx] + " body=" + (bool)body);
        }

        /// <summary>
        /// Finds the rig pieces by child name, so the component works from the built hierarchy
        /// alone.
        /// </summary>
        void Start()
        {
            Player = GetComponent<Animation>();
            normalRoot = transform.Find("Normal")?.gameObject;
            awakenedRoot = transform.Find("Awakened")?.gameObject;
            var cm = GetComponentInParent<CharacterModel>();
            body = cm ? cm.body : null;
            inherited = GetComponentInParent<Animator>();
            if (inherited) inherited.enabled = false;
            // Clearing Current makes the next Play cross-fade even if it uses the same role.
            Current = null;
            // With no body, the rig plays the selection idle; otherwise it plays the combat idle.
            Play(body ? "Combat_Idle" : "Selection_Idle", 1f, 0f, false, 0.06f);
            // Blade renderers are found by name prefix. Blade effects attach to the two named
            // blade bones.
            knives = transform.GetComponentsInChildren<SkinnedMeshRenderer>(true)
                .Where(r => r.name.StartsWith("PhysicalBlade_")).Cast<Renderer>().ToArray();
            blades = transform.GetComponentsInChildren<Transform>(true)
                .Where(t => t.name == "Asuma_Blade_L" || t.name == "Asuma_Blade_R")
                .Select(t => AsumaVfx.AttachBlade(t, false)).ToArray();
            var mouth = Bone("mouth");
            if (mouth) Cigarette.Attach(mouth);
            // Prewarming runs only for a live body.
            if (body)
            {
                Plugin.Instance.StartCoroutine(FxKit.PrewarmLater());
                StartCoroutine(PrewarmClips());
            }
        }

        /// <summary>
        /// Waits one second, then samples each disabled clip once at full weight, one clip per
        /// frame, to spread the cost. The states are copied to a list before the first yield.
        /// </summary>
        IEnumerator PrewarmClips()
        {
            yield return new WaitForSeconds(1f);
            var clips = new List<AnimationState>();
            foreach (AnimationState s in Player) clips.Add(s);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            int n = 0;
            foreach (var s in clips)
            {
                // Each state is disabled again with zero weight, so the visible pose is unchanged
                // from the next sample on.
                if (s && !s.enabled) { s.enabled = true; s.weight = 1f; Player.Sample(); s.enabled = false; s.weight = 0f; n++; yield return null; }
            }
            Plugin.Instance.Log.LogInfo("ASUMA_CLIP_PREWARM clips=" + n + " ms=" + sw.ElapsedMilliseconds);
        }

        /// <summary>
        /// Maps the role to a clip. Playing the same role again without restart only updates the
        /// speed and hold. For example, Play("X", 1, .5f) at t = 10 sets lockUntil to 10.5, and
        /// Update returns early until then.
        /// </summary>
        public void Play(string role, float speed = 1f, float hold = 0f, bool restart = false, float blend = .06f)
        {
            // Any role that is not a fall clears the falling flag.
            if (!role.EndsWith("Air_Fall")) falling = false;
            string clip = Media.Clip(role);
            // A missing clip is reported and nothing else changes, not even lockUntil.
            if (!Player || !Player[clip]) { Media.Missing("animation:" + role + "->" + clip); return; }
            Player[clip].speed = speed;
            if (Current != role || restart) { Player[clip].time = 0; Player.CrossFade(clip, blend); Current = role; }
            if (hold > 0) lockUntil = Time.time + hold;
        }

        /// <summary>
        /// Shortens the lock to 50 ms. For the next 0.30 s, locomotion cross-fades last at least
        /// blendOut.
        /// </summary>
        public void ReleaseSkill(float blendOut = .12f)
        {
            lockUntil = Time.time + .05f; releaseBlend = blendOut; releaseAt = Time.time;
        }

        // presentation-only freeze of the body animation; gameplay timers keep ticking
        public void HitStop(float seconds)
        {
            if (!Player) return;
            if (frozen.Count == 0)
                foreach (AnimationState s in Player) if (s.enabled) { frozen.Add(new KeyValuePair<AnimationState, float>(s, s.speed)); s.speed = 0f; }
            freezeUntil = Mathf.Max(freezeUntil, Time.time + seconds);
        }

        /// <summary>
        /// Called from Update. Restores each paused state's speed and skips states that have been
        /// destroyed.
        /// </summary>
        void ThawIfDue()
        {
            if (frozen.Count == 0 || Time.time < freezeUntil) return;
            foreach (var kv in frozen) if (kv.Key) kv.Key.speed = kv.Value;
            frozen.Clear();
        }

        public void SwingBlades(float duration, bool finisher)
        {
            if (blades != null) foreach (var b in blades) if (b) b.SetSwingUntil(Time.time + duration, finisher);
        }

        public void BladeWarning(float amount)
        {
            if (blades != null) foreach (var b in blades) if (b) b.SetWarning(amount);
        }

        /// <summary>
        /// The current air latch as text.
        /// </summary>
        public string AirPhase => air.ToString();
        string AwakePrefix => Awakening.Active(body) ? "Awake_" : "";
        /// <summary>
        /// Searches only active children, by exact name, on every call.
        /// </summary>
        Transform ActiveChild(string name) => GetComponentsInChildren<Transform>(false)
            .FirstOrDefault(t => t.name == name);
        /// <summary>
        /// Unlike Play, this always cross-fades and sets the start time, even for the current role.
        /// The time is capped at the clip length, and ClampForever holds the last frame.
        /// </summary>
        void PlayAir(string role, float startTime, float blend)
        {
            string clip = Media.Clip(role);
            if (!Player || !Player[clip]) { Media.Missing("animation:" + role); return; }
            var s = Player[clip]; s.wrapMode = WrapMode.ClampForever; s.speed = 1f;
            Player.CrossFade(clip, blend); s.time = Mathf.Min(startTime, s.length); Current = role;
        }
        /// <summary>
        /// A count above 1 plays the double jump. The first jump is skipped during a skill lock.
        /// jumpAt lets Update ignore ground contact for 0.15 s.
        /// </summary>
        public void PlayNativeJump(int count)
        {
            falling = false;
            if (count > 1) { PlayExtraJump(); return; }
            if (Time.time >= lockUntil) { PlayAir(AwakePrefix + "Air_Up", 0, 0.08f); air = Air.Up; jumpAt = Time.time; }
        }
        // The second jump has its own clip; it never replays the ground jump clip.
        public void PlayExtraJump()
        {
            // A skill lock also suppresses the double-jump clip.
            if (Time.time < lockUntil) return;
            PlayAir("Air_DoubleJump", 0, 0.08f); air = Air.DoubleJump; falling = true;
            FallEntries++;
        }
        public bool Dead { get; private set; }
        /// <summary>
        /// Runs only once. When a body exists and AsumaRagdoll.Spawn returns true, no pose is
        /// played; otherwise the fall fallback runs.
        /// </summary>
        public void BeginDeath()
        {
            if (Dead) return;
            Dead = true;
            if (!body)
            {
                var cm = GetComponentInParent<CharacterModel>();
                body = cm ? cm.body : null;
            }
            if (body && AsumaRagdoll.Spawn(body, this)) return;
            PlayDeathFallback();
        }

        public void PlayDeathFallback()
        {
            // Setting deathPose hands control to LateUpdate. Setting castUntil to 0 stops the aim
            // overlay.
            deathPose = true; deathAt = Time.time; castUntil = 0f; HideKnives(false);
            // hold the first frame of the fall clip; LateUpdate plays it out
            Player.Stop();
            var fall = Player[Media.Clip("Air_Fall")];
            if (fall != null) { fall.enabled = true; fall.weight = 1f; fall.speed = 0; fall.time = 0f; Player.Sample(); }
        }
        // switch clip and carry the normalized phase, speed and remaining hold into it
        public void SwitchVariant(string role, float normalizedTime, float speed, float remaining)
        {
            // Restarting resets the clip time, then the old phase is applied. For example, phase
            // 0.4 on a 2 s clip resumes at 0.8 s.
            string clip = Media.Clip(role);
            if (!Player || !Player[clip]) return;
            Play(role, speed, remaining, true, .06f);
            Player[clip].normalizedTime = normalizedTime;
        }
        /// <summary>
        /// The role is mapped to a bone name through Media.Bone. Only active bones match, so during
        /// the awakened form the awakened rig's bone is returned, because the normal root is
        /// inactive.
        /// </summary>
        public Transform Bone(string role)
        {
            string name = Media.Bone(role);
            return string.IsNullOrEmpty(name) ? null : transform.GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy);
        }
        public Vector3 Socket(string role, Vector3 fallback)
        {
            // Returns the fallback when the role has no active bone.
            var bone = Bone(role); return bone ? bone.position : fallback;
        }
        public void SetCastAim(Vector3 direction, float seconds)
        {
            // LateUpdate samples the pose and reapplies this aim every frame until castUntil.
            castAim = direction; castUntil = Time.time + seconds;
        }
        public Vector3 SampleReleaseRight(Vector3 direction, float elapsed)
        {
            // Poses the current clip at elapsed seconds and applies the aim, then returns the rig
            // root's right axis.
            string clip = Media.Clip(Current); if (Player && Player[clip]) { Player[clip].time = elapsed; Player.Sample(); }
            castAim = direction; ApplyAim(); return transform.right;
        }
        public Vector3 SampleMouth(Vector3 direction, float elapsed)
        {
            castAim = direction;
            string clip = Media.Clip(Current);
            if (Player && Player[clip]) { Player[clip].time = elapsed; Player.Sample(); }
            ApplyAim();
            // When there is no mouth bone, uses a point 0.55 units above the body's core. body
            // must be set here.
            return Socket("mouth", body.corePosition + Vector3.up * .55f);
        }
        public void HideKnives(bool hide)
        {
            if (knives != null) foreach (var k in knives) if (k) k.enabled = !hide;
            if (blades != null) foreach (var b in blades) if (b) b.gameObject.SetActive(!hide);
        }
        public void PulseBlades(float duration, bool awake)
        {
            // LateUpdate closes the strike window once Time.time passes bladeUntil.
            bladeUntil = Time.time + duration;
            if (blades != null) foreach (var b in blades) if (b) b.SetStrikeWindow(true);
        }
        public void AwakeningProgress(float progress)
        {
            if (blades != null)
                foreach (var b in blades) if (b) b.SetAwakeningVisualProgress(progress);
        }
        /// <summary>
        /// Runs every Update. It swaps the visible rig to match the form and drives the blade
        /// effects while the form is entered, left or active.
        /// </summary>
        public void RefreshForm()
        {
            bool active = Awakening.Active(body);
            if (awakenedRoot)
            {
                awakenedRoot.SetActive(active);
                if (normalRoot) normalRoot.SetActive(!active);
            }
            // The transition branch runs only when the form state differs from the one last shown.
            if (active != shownAwake && blades != null)
            {
                // leaving the form while alive shatters the blades and starts the shrink
                if (!active && shownAwake && body && body.healthComponent && body.healthComponent.alive)
                {
                    // Only blades that are active and enabled shatter.
                    foreach (var b in blades) if (b && b.isActiveAndEnabled) SwordShatter.Spawn(b.transform, b.Length);
                    shrinkFrom = Time.time;
                    // The end clip plays only when no skill lock is running and the clip exists.
                    if (Time.time >= lockUntil && Player && Player[Media.Clip("AwakeningEnd")])
                        Play("AwakeningEnd", 1f, Media.Duration("AwakeningEnd", .45f), true, .12f);
                }
                else
                    foreach (var b in blades) if (b) b.SetAwakened(active);
                shownAwake = active;
            }
            if (shrinkFrom > 0f && blades != null)
            {
                // The shrink lasts 0.30 s with progress 1 − t². At 0.15 s, t2 = 0.5 and the
                // progress is 0.75. At the end, the blades are set un-awakened.
                float t2 = Mathf.Clamp01((Time.time - shrinkFrom) / .30f);
                foreach (var b in blades) if (b)
                { b.SetWarning(0f); if (t2 < 1f) b.SetAwakeningVisualProgress(1f - t2 * t2); else b.SetAwakened(false); }
                // The shrink also stops if the form becomes active again.
                if (t2 >= 1f || Awakening.Active(body)) shrinkFrom = 0f;
            }
            if (active && blades != null)
            {
                var awakening = body ? body.GetComponent<Awakening>() : null;
                // Without an Awakening component, 99 s are assumed, so no warning shows. With 1.5
                // s left, the warning is Lerp(.45, 1, .5) = 0.725.
                float left = awakening ? awakening.Remaining : 99f;
                // warn during the last three seconds; stream while sprinting
                foreach (var b in blades) if (b)
                    { b.SetWarning(left < 3f ? Mathf.Lerp(.45f, 1f, 1f - left / 3f) : 0f); b.SetStream(body.isSprinting); }
            }
            else if (blades != null) foreach (var b in blades) if (b) b.SetStream(false);
        }

        /// <summary>
        /// Starting grounded keeps a spawn from counting as a landing. Starting jumpAt at -9 keeps
        /// the jump guard from applying at first.
        /// </summary>
        bool groundedBefore = true; float jumpAt = -9;

        /// <summary>
        /// airMin is the lowest vertical speed while airborne. landUntil is when the landing clip
        /// gives way.
        /// </summary>
        float airMin, landUntil;
        Transform footL, footR;
        /// <summary>
        /// Positive when the feet's midpoint is on the open side of the wall contact.
        /// </summary>
        public float WallFootGap;           // view-only contact evidence, signed along the wall normal
        const float CrestVy = 3f, AirBlend = .10f;
        public const string WallCrouch = "WallCrouch";   // our mid-gait latch on the wall
        /// <summary>
        /// Static, so changing it affects every instance.
        /// </summary>
        public static float WallCrouchAt = .25f;              // Land_Soft phase latched while crouched on the wall
        /// <summary>
        /// Runs in this order: bind the body, refresh the form, thaw, replay remote jumps, track
        /// grounding, handle death, then respect the skill lock. After that, the first matching
        /// state wins: wall-run, air, landing, locomotion.
        /// </summary>
        void Update()
        {
            // Binds the body lazily, because the CharacterModel may not have one yet at Start.
            if (!body) { var cm = GetComponentInParent<CharacterModel>(); if (cm) body = cm.body; }
            if (!body || !body.characterMotor) return;
            // RefreshForm and ThawIfDue run before any early return that follows, so the form and
            // hitstop stay current even during locks and death.
            RefreshForm(); ThawIfDue(); var motor = body.characterMotor;
            // Velocity for every body comes from AsumaRemoteMotion.For.
            var remote = AsumaRemoteMotion.For(body);
            bool grounded = motor.isGrounded;
            // remote bodies replay their jumps from the snapshot's jump serial
            float vy = remote.Velocity.y;
            // Each new jump serial replays one jump, unless the body is wall-running or dead.
            if (remote.Remote && remote.JumpSerial != seenJumpSerial)
            {
                seenJumpSerial = remote.JumpSerial;
                var jumpWall = body.GetComponent<WallRun>();
                if (jumpWall == null || !jumpWall.ViewRunning) { if (body.healthComponent.alive) PlayNativeJump(remote.JumpCount); }
            }
            bool justGrounded = grounded && !groundedBefore; groundedBefore = grounded;
            // Touching ground during a skill lock clears the air latch, so no landing clip plays
            // afterwards.
            if (grounded && Time.time < lockUntil) { airMin = 0; air = Air.None; }
            if (!grounded) airMin = Mathf.Min(airMin, vy);
            // Waits for 2 s of zero health after the body was seen alive before calling
            // BeginDeath. A body never seen alive never triggers it.
            if (!body.healthComponent.alive)
            {
                if (!Dead && seenAlive && body.healthComponent.health <= 0f)
                {
                    deadFor += Time.deltaTime;
                    if (deadFor > 2f) BeginDeath();
                }
                return;
            }
            seenAlive = true; deadFor = 0f;
            // A skill lock leaves the pose to the skill that set it.
            if (Time.time < lockUntil) return;

            var wall = body.GetComponent<WallRun>();
            if (wall != null && wall.ViewRunning)
            {
                // a wall-run is not airborne: clear the air latches
                air = Air.None; airMin = 0;
                // Standing on the wall holds the landing pose and skips the wall-run clip.
                if (wall.ViewStanding)
                {
                    // standing on a planted wall = the soft landing held mid-gait, NOT a freeze.
                    var soft = Player[Media.Clip(AwakePrefix + "Land_Soft")];
                    // Latches once, so the cross-fade does not restart every frame.
                    if (soft != null && Current != WallCrouch)
                    {
                        Player.CrossFade(soft.name, .14f);
                        // Holds Land_Soft at WallCrouchAt of its length, which is 25% by default.
                        soft.speed = 0f; soft.time = soft.length * WallCrouchAt;
                        Current = WallCrouch;   // OUR latch: the per-frame locomotion logic leaves it untouched
                    }
                    return;
                }
                // Playback speed is the speed along the wall divided by 9, clamped to 0.25–3. For
                // example, 13.5 gives 1.5. Leaving the crouch uses a 0.14 s blend.
                Play("WallRun", Mathf.Clamp(Vector3.ProjectOnPlane(remote.Velocity, wall.ViewNormal).magnitude / 9f, .25f, 3f), 0f, false, Current == WallCrouch ? .14f : .06f);
                return;
            }

            string prefix = Awakening.Active(body) ? "Awake_" : "";
            if (!grounded)
            {
                // drop our latches so the native loop resumes where it left off
                if (air == Air.Up && Current != prefix + "Air_Up") air = Air.None;
                if (air == Air.Crest && Current != prefix + "Air_Crest") air = Air.None;
                if (air == Air.DoubleJump && Current != "Air_DoubleJump") air = Air.None;

                if (air == Air.None)
                {
                    // Rising faster than 4 plays Air_Up from 0.12 s in. Otherwise the crest holds
                    // its last frame. A latched Up becomes Crest once vy drops below 3.
                    if (vy > 4f) { PlayAir(prefix + "Air_Up", .12f, AirBlend); air = Air.Up; }
                    else
                    {
                        // CREST: hold the last frame of the crest clip
                        foreach (AnimationState s in Player) if (s.enabled) s.speed = 0f;
                        var crest = Player[Media.Clip(prefix + "Air_Crest")];
                        PlayAir(prefix + "Air_Crest", crest ? crest.length : 0f, .18f);
                        air = Air.Crest;
                        falling = true;
                        FallEntries++;
                    }
                }
                else if (air == Air.Up && vy < CrestVy) { PlayAir(prefix + "Air_Crest", 0f, AirBlend); air = Air.Crest; falling = true; FallEntries++; }
                // crest latched on the body: nothing plays over it -- except landing
                return;
            }

            // landing: a hard impact overrides any crest/up latch
            if (Time.time - jumpAt < .15f && air == Air.Up) return;
            // For the first 0.15 s after a jump, Air_Up stays even if the motor reports ground.
            // The speed used below is horizontal only.
            float speed = Vector3.ProjectOnPlane(remote.Velocity, Vector3.up).magnitude;
            if (justGrounded)
            {
                // An impact means falling faster than 6. For example, a fall at -8 plays Land_Soft
                // for 0.30 s, or for 0.10 s when moving faster than 1.5.
                bool impact = airMin < -6f; air = Air.None; falling = false; airMin = 0;
                if (impact) { PlayAir(prefix + "Land_Soft", 0f, .08f); landUntil = Time.time + (speed > 1.5f ? AirBlend : .30f); return; }
            }
            else if (air != Air.None) { air = Air.None; falling = false; airMin = 0; }
            if (Time.time < landUntil && Current == prefix + "Land_Soft")
            {
                // walking off an edge mid-land: blend down instead of snapping
                if (speed > 1.5f && landUntil - Time.time > AirBlend) landUntil = Time.time + AirBlend;
                return;
            }
            // Leaving a landing or air clip uses a 0.12 s blend; otherwise 0.06 s.
            float blend = Current == prefix + "Land_Soft" || Current == "Air_DoubleJump" || (Current != null && Current.Contains("Air_")) ? .12f : .06f;
            if (Time.time - releaseAt < .30f) blend = Mathf.Max(blend, releaseBlend);   // a cast handing back IS the weight transfer
            // Below 0.2 the combat idle plays at normal speed. Otherwise walk speed is scaled by 7
            // and sprint speed by 10.15, clamped to 0.35–2.5. For example, walking at 3.5 gives
            // 0.5.
            Play(prefix + (speed < .2f ? "Combat_Idle" : body.isSprinting ? "Sprint" : "Walk"), speed < .2f ? 1 : Mathf.Clamp(speed / (body.isSprinting ? 10.15f : 7f), .35f, 2.5f), 0f, false, blend);
        }
        int seenJumpSerial;
        bool seenAlive;
        float deadFor;
        /// <summary>
        /// Reset to 0 once the shrink completes or the form resumes.
        /// </summary>
        float shrinkFrom;     // start of the post-form blade shrink; 0 when idle

        /// <summary>
        /// Runs after the Animation update, so these writes override the sampled pose.
        /// </summary>
        void LateUpdate()
        {
            if (inherited) inherited.enabled = false;
            FollowSkin();
            if (deathPose && Player)
            {
                var fall = Player[Media.Clip("Air_Fall")];
                // Moves the fall clip from 0 to just under its end over 0.5 s. For example, at
                // 0.25 s it sits at half its length. Returning skips facing and aim.
                if (fall != null) { fall.enabled = true; fall.weight = 1f; fall.time = Mathf.Min(.9999f, Mathf.Clamp01((Time.time - deathAt) / .50f)) * fall.length; Player.Sample(); }
                return;
            }
            // without a body the rig is the only animator, so it samples the
            // selection idle itself
            if (!body && Player)
            {
                var idle = Player[Media.Clip("Selection_Idle")];
                // Loops by taking the time modulo the length. The 0.01 floor avoids division by
                // zero.
                if (idle != null) { idle.enabled = true; idle.weight = 1f; idle.time = Time.time % Mathf.Max(.01f, idle.length); Player.Sample(); }
            }
            if (blades != null && Time.time >= bladeUntil)
                foreach (var b in blades) if (b) b.SetStrikeWindow(false);
            var localWall = body ? body.GetComponent<WallRun>() : null;
            // follow the parent's facing, or the wall's travel direction while wall-running
            Quaternion pose = localWall != null && localWall.ViewRunning
                ? Quaternion.LookRotation(localWall.ViewTravel, localWall.ViewNormal)
                : body ? transform.parent.rotation : Quaternion.identity;
            // Frame-rate-independent smoothing. At 60 fps, 1 − e^(−0.3) ≈ 0.26 of the remaining
            // turn is covered each frame.
            if (body) transform.rotation = Quaternion.Slerp(transform.rotation, pose,
                1f - Mathf.Exp(-Time.deltaTime * 18f));
            // Resets the position each frame so the wall offset below does not accumulate.
            if (body) transform.localPosition = Vector3.zero;
            if (body && localWall != null && localWall.ViewRunning)
            {
                // Looks the feet up again when the cached ones are inactive, as happens after a
                // form swap.
                if (footL == null || !footL.gameObject.activeInHierarchy) { footL = ActiveChild("2asm00t0 l foot"); footR = ActiveChild("2asm00t0 r foot"); }
                if (footL != null && footR != null)
                {
                    // Moves the rig along the wall normal so the feet's midpoint sits 0.10 off the
                    // contact point. Each frame's correction is capped at 1.2 units.
                    float gap = Vector3.Dot(localWall.ViewContact + localWall.ViewNormal * .10f - (footL.position + footR.position) * .5f, localWall.ViewNormal);
                    transform.position += localWall.ViewNormal * Mathf.Clamp(gap, -1.2f, 1.2f);
                    // Measured after the move, so it reports the remaining gap.
                    WallFootGap = Vector3.Dot((footL.position + footR.position) * .5f - localWall.ViewContact, localWall.ViewNormal);
                }
            }
            // Samples the pose first, then aims, because the aim rotates bones on top of the
            // sampled pose.
            if (body && Time.time < castUntil) { Player.Sample(); ApplyAim(); }
        }
        /// <summary>
        /// Pitch comes from castAim.y, which is treated as a unit vector, and is clamped to ±70°.
        /// The pitch is spread over four bones whose weights sum to 1. For example, y = 0.5 gives
        /// 30°, of which the chest takes 13.5°.
        /// </summary>
        void ApplyAim()
        {
            Vector3 flat = Vector3.ProjectOnPlane(castAim, Vector3.up);
            // A zero or nearly vertical aim falls back to the body's facing, or to the rig's own
            // forward axis without a body.
            if (flat.sqrMagnitude < .001f) flat = body ? body.characterDirection.forward : transform.forward;
            // Cross(up, forward) is the character's right axis. Rotating by negative pitch about
            // it tilts the bones upward for an upward aim.
            Vector3 side = Vector3.Cross(Vector3.up, flat.normalized);
            float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(castAim.y, -1f, 1f)) * Mathf.Rad2Deg, -70f, 70f);
            string[] bones = { "aim_spine", "aim_chest", "aim_neck", "aim_head" };
            float[] weight = { .15f, .45f, .15f, .25f };
            for (int i = 0; i < bones.Length; i++)
            {
                Transform bone = Bone(bones[i]);
                if (bone) bone.rotation = Quaternion.AngleAxis(-pitch * weight[i], side) * bone.rotation;
            }
        }
    }
}
