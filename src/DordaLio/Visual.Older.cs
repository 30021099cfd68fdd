/*
 * Builds and drives a skinned character model made from serialized ModelData, for a RoR2 character
 * body. Build loads the normal and optional awakened model data into static fields on first use
 * and removes the model's existing renderers. It then builds one bone-and-mesh rig per form under
 * a shared legacy Animation component and registers two skins that use those renderers. At
 * runtime, Start links the component to its body and attachments, and Update picks locomotion
 * clips from the motor's state unless a skill hold is running. LateUpdate forces the death and
 * selection poses, smooths facing, and re-applies cast aim after resampling. The small
 * data-contract classes at the end describe voice banks and voice bindings.
 */
using RoR2;
using RoR2.CharacterAI;
using R2API;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Audio;
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using HG;

namespace DordaLio
{
    public sealed class Visual : MonoBehaviour
    {
        /// <summary>
        /// normal and awakened are static, so every Visual shares the data read by the first Build.
        /// lockUntil is the Time.time before which Update leaves the playing clip alone. castUntil
        /// is the Time.time before which LateUpdate resamples the clip and applies castAim.
        /// </summary>
        static ModelData normal, awakened; public Animation Player; public string Current; private CharacterBody body; private float lockUntil, castUntil; private Vector3 castAim;
        /// <summary>
        /// shownAwake remembers the form last pushed to the blades, so SetAwakened is called only
        /// when the form changes.
        /// </summary>
        private GameObject normalRoot, awakenedRoot; private Animator inherited; private AsumaEffects01.BladeAttachment[] blades; private float bladeUntil; private bool shownAwake;
        private bool deathPose; private float deathAt; private Renderer[] knives; private bool falling;
        /// <summary>
        /// Counts how many times Update has entered the fall clip from another state.
        /// </summary>
        public int FallEntries { get; private set; }
        /// <summary>
        /// Gives the normalized time of the clip mapped from Current, or 0 when there is no
        /// Animation or no such clip.
        /// </summary>
        public float FallPhase { get { return Player && Player[Media.Clip(Current)] ? Player[Media.Clip(Current)].normalizedTime : 0f; } }
        /// <summary>
        /// Searches inactive children too, and returns null if the body, its model locator or its
        /// model transform is missing.
        /// </summary>
        public static Visual Find(CharacterBody b) { return b && b.modelLocator && b.modelLocator.modelTransform ? b.modelLocator.modelTransform.GetComponentInChildren<Visual>(true) : null; }
        /// <summary>
        /// Expects at least three elements; Q expects four, in x, y, z, w order.
        /// </summary>
        private static Vector3 V(float[] a) { return new Vector3(a[0], a[1], a[2]); }
        private static Quaternion Q(float[] a) { return new Quaternion(a[0], a[1], a[2], a[3]); }
        public static Visual Build(GameObject model)
        {
            // Read once per process; later Builds reuse the cached data even if the file on disk
            // changes.
            if (normal == null) normal = Media.Read<ModelData>(Path.Combine(Media.Assets, Media.Contract.model));
            // Left null when the contract names no awakened model, in which case no awakened rig
            // is built and RefreshForm never swaps forms.
            if (awakened == null && !string.IsNullOrEmpty(Media.Contract.awakenedModel)) awakened = Media.Read<ModelData>(Path.Combine(Media.Assets, Media.Contract.awakenedModel));
            // Destroys every renderer under the model, inactive ones included, so only the rigs
            // built below are drawn.
            foreach (var r in model.GetComponentsInChildren<Renderer>(true)) UnityEngine.Object.DestroyImmediate(r);
            // Both rigs share this single Animation. AlwaysAnimate keeps bones moving off-screen,
            // because Bone and Socket read bone positions for gameplay effects.
            var root = new GameObject("AsumaSourceModel"); root.transform.SetParent(model.transform, false); root.transform.localScale = Vector3.one * Media.Contract.modelScale; var v = root.AddComponent<Visual>(); v.Player = root.AddComponent<Animation>(); v.Player.cullingType = AnimationCullingType.AlwaysAnimate;
            var renderers = new List<CharacterModel.RendererInfo>();
            v.normalRoot = BuildRig(root.transform, "Normal", normal, v.Player, renderers);
            // The awakened rig is built hidden; RefreshForm shows it and hides the normal rig
            // while awakening is active.
            if (awakened != null) { v.awakenedRoot = BuildRig(root.transform, "Awakened", awakened, v.Player, renderers); v.awakenedRoot.SetActive(false); }
            // baseRendererInfos lists the renderers of both rigs, and both skins below reuse that
            // same array.
            var cm = model.GetComponent<CharacterModel>(); if (cm) { cm.baseRendererInfos = renderers.ToArray(); var skins = new List<SkinDef>();
                // The two skins differ only in name, token and display text.
                for (int n = 0; n < 2; n++) { var skin = ScriptableObject.CreateInstance<SkinDef>(); skin.name = n == 0 ? "AsumaDefaultJP" : "AsumaDefaultEN";
                    skin.nameToken = n == 0 ? "ASUMA_SKIN_JP_NAME" : "ASUMA_SKIN_EN_NAME";
                    R2API.LanguageAPI.Add(skin.nameToken, n == 0 ? "Asuma — Japanese Voice" : "Asuma — English Voice");
                    skin.icon = Media.Icon("portrait"); skin.rootObject = model; skin.baseSkins = new SkinDef[0]; skin.rendererInfos = cm.baseRendererInfos; skin.gameObjectActivations = new SkinDef.GameObjectActivation[0]; skin.meshReplacements = new SkinDef.MeshReplacement[0]; skin.projectileGhostReplacements = new SkinDef.ProjectileGhostReplacement[0]; skin.minionSkinReplacements = new SkinDef.MinionSkinReplacement[0];
                    // Reflection is used so that this runs whether or not the game's assembly has
                    // RoR2.SkinDefParams with a static FromSkinDef. Each lookup uses ?., so a
                    // missing type, method or field skips this step instead of throwing.
                    var factory = typeof(SkinDef).Assembly.GetType("RoR2.SkinDefParams")?.GetMethod("FromSkinDef", System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                    if (factory != null) typeof(SkinDef).GetField("skinDefParams")?.SetValue(skin, factory.Invoke(null, new object[] { skin }));
                    skins.Add(skin); }
                (model.GetComponent<ModelSkinController>() ?? model.AddComponent<ModelSkinController>()).skins = skins.ToArray(); }
            // Starts the selection idle pose; Start plays it again, or the combat idle once a body
            // is found.
            v.Play("Selection_Idle", 1, 0, false, 0.06f); return v;
        }
        private static GameObject BuildRig(Transform parent, string name, ModelData data, Animation player, List<CharacterModel.RendererInfo> renderers)
        {
            // All bone objects are created first, so a bone's parent index may point anywhere in
            // the list. A parent index below 0 attaches the bone to the rig root.
            var root = new GameObject(name); root.transform.SetParent(parent, false); var bones = data.bones.Select(b => new GameObject(b.name).transform).ToArray();
            for (int i = 0; i < bones.Length; i++) { var b = data.bones[i]; bones[i].SetParent(b.parent < 0 ? root.transform : bones[b.parent], false);
                bones[i].localPosition = V(b.rest.p); bones[i].localRotation = Q(b.rest.q); bones[i].localScale = V(b.rest.s); }
            // 32-bit indices allow more than 65535 vertices. n is taken from the position array,
            // so the normal, uv, bi and bw arrays must hold n*3, n*2, n*4 and n*4 values.
            foreach (var md in data.meshes) { var go = new GameObject(md.name); go.transform.SetParent(root.transform, false); var r = go.AddComponent<SkinnedMeshRenderer>(); var mesh = new Mesh { name = "Asuma_" + md.name, indexFormat = UnityEngine.Rendering.IndexFormat.UInt32 }; int n = md.v.Length / 3;
                var ps = new Vector3[n]; var ns = new Vector3[n]; var uv = new Vector2[n]; var weights = new BoneWeight[n];
                for (int i = 0; i < n; i++) { ps[i] = new Vector3(md.v[i*3], md.v[i*3+1], md.v[i*3+2]); ns[i] = new Vector3(md.n[i*3], md.n[i*3+1], md.n[i*3+2]); uv[i] = new Vector2(md.uv[i*2], md.uv[i*2+1]);
                    // For eye meshes, each UV's distance from a fixed point is halved. For
                    // example, a UV 0.1 to the right of that point ends up 0.05 to its right.
                    if (md.name.Contains("eye_l_") || md.name.Contains("eye_r_")) uv[i] = new Vector2(0.49414f, 0.515625f) + (uv[i] - new Vector2(0.49414f, 0.515625f)) * 0.5f;
                    weights[i] = new BoneWeight { boneIndex0 = md.bi[i*4], boneIndex1 = md.bi[i*4+1], boneIndex2 = md.bi[i*4+2], boneIndex3 = md.bi[i*4+3], weight0 = md.bw[i*4], weight1 = md.bw[i*4+1], weight2 = md.bw[i*4+2], weight3 = md.bw[i*4+3] }; }
                // Bind poses come from the bones' rest transforms relative to the rig root, so
                // vertex positions are read in rig-root space at the rest pose.
                mesh.vertices = ps; mesh.normals = ns; mesh.uv = uv; mesh.triangles = md.tri; mesh.boneWeights = weights; mesh.bindposes = bones.Select(b => b.worldToLocalMatrix * root.transform.localToWorldMatrix).ToArray(); mesh.RecalculateBounds();
                // Bounds are fixed to an 8-unit box centred 1.1 up. Together with
                // updateWhenOffscreen, this stops the mesh being culled whatever the animation
                // does.
                r.sharedMesh = mesh; r.bones = bones; r.rootBone = bones[0]; r.updateWhenOffscreen = true; r.localBounds = new Bounds(new Vector3(0, 1.1f, 0), Vector3.one * 8);
                // Falls back to Standard if the game shader is not found. A colour with fewer than
                // three components gives white. The colour is converted with .gamma before use.
                var mat = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard")) { name = "Asuma_" + md.name, color = md.color != null && md.color.Length >= 3 ? new Color(md.color[0], md.color[1], md.color[2], 1).gamma : Color.white };
                // Culling is turned off so both faces of each triangle are drawn.
                if (mat.HasProperty("_Cull")) mat.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Off);
                if (mat.HasProperty("_SpecularStrength")) mat.SetFloat("_SpecularStrength", 0.1f);
                // The texture file is read and decoded again for every mesh and every rig that
                // names it; LoadImage replaces the 2x2 placeholder size.
                if (!string.IsNullOrEmpty(md.texture)) { var tex = new Texture2D(2, 2); ImageConversion.LoadImage(tex, File.ReadAllBytes(Path.Combine(Media.Assets, md.texture))); mat.mainTexture = tex; }
                r.sharedMaterial = mat; renderers.Add(new CharacterModel.RendererInfo { renderer = r, defaultMaterial = mat, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On, ignoreOverlays = false }); }
            foreach (var cd in data.clips) { AnimationClip clip;
                // When the other rig has already added a clip with this name, curves are added to
                // that same clip, so one clip drives both rigs. The loop flag is taken only from
                // the rig that first created the clip.
                if (!player[cd.name]) { clip = new AnimationClip { legacy = true, frameRate = 30, wrapMode = cd.loop ? WrapMode.Loop : WrapMode.ClampForever }; } else { clip = player[cd.name].clip; }
                // Builds the curve path from the bone's ancestors, prefixed with the rig name. For
                // example, bone hand under arm under hips in rig Normal gives
                // "Normal/hips/arm/hand".
                for (int i = 0; i < bones.Length; i++) { string path = data.bones[i].name; int p = data.bones[i].parent; while (p >= 0) { path = data.bones[p].name + "/" + path; p = data.bones[p].parent; } path = name + "/" + path;
                    // Channels 0–2 are position xyz, 3–6 rotation xyzw and 7–9 scale xyz. Frames
                    // are spaced evenly over the duration; for example, 1 second with 31 frames
                    // gives 1/30 s per frame. A single frame uses 1/30 s.
                    for (int c = 0; c < 10; c++) { string prop = c < 3 ? "localPosition." + "xyz"[c] : c < 7 ? "localRotation." + "xyzw"[c - 3] : "localScale." + "xyz"[c - 7]; var keys = new Keyframe[cd.frames.Length]; float time = cd.frames.Length > 1 ? cd.duration / (cd.frames.Length - 1) : 1f/30f;
                    for (int k = 0; k < keys.Length; k++) { var f = cd.frames[k].bones[i]; keys[k] = new Keyframe(k*time, c < 3 ? f.p[c] : c < 7 ? f.q[c-3] : f.s[c-7]); }
                        // Linear tangents: each key slopes toward its neighbours, and the ends are
                        // flat. For example, values 0 then 1 with a 0.5 s step give the first key
                        // an outTangent of 2.
                        for (int k = 0; k < keys.Length; k++) { keys[k].inTangent = k > 0 ? (keys[k].value-keys[k-1].value)/time : 0; keys[k].outTangent = k+1<keys.Length ? (keys[k+1].value-keys[k].value)/time : 0; }
                        clip.SetCurve(path, typeof(Transform), prop, new AnimationCurve(keys)); } }
                // Flips quaternion signs between keys so the rotation curves don't interpolate the
                // long way round; this also runs on a reused clip after the second rig's curves
                // are added.
                clip.EnsureQuaternionContinuity(); if (!player[cd.name]) player.AddClip(clip, cd.name); }
            return root;
        }
        private void Start()
        {
            // Looks the rigs up again by the names BuildRig gave them, so the fields are set even
            // when Build did not run on this instance.
            Player = GetComponent<Animation>(); normalRoot = transform.Find("Normal")?.gameObject; awakenedRoot = transform.Find("Awakened")?.gameObject; var cm = GetComponentInParent<CharacterModel>(); body = cm ? cm.body : null;
            // Stops a parent Animator from overwriting the bones; LateUpdate repeats this every
            // frame.
            inherited = GetComponentInParent<Animator>(); if (inherited) inherited.enabled = false;
            // Clearing Current makes Play cross-fade even if the same role was already playing.
            Current = null; Play(body ? "Combat_Idle" : "Selection_Idle", 1, 0, false, 0.06f);
            // Gathers knife renderers and blade attachments from both rigs, including the hidden
            // one, so HideKnives and the blade calls reach both forms.
            knives = GetComponentsInChildren<SkinnedMeshRenderer>(true).Where(r => r.name.StartsWith("PhysicalBlade_")).Cast<Renderer>().ToArray();
            blades = GetComponentsInChildren<Transform>(true).Where(t => t.name == "Asuma_Blade_L" || t.name == "Asuma_Blade_R").Select(t => AsumaEffects01.AsumaVfx.AttachBlade(t, false)).ToArray();
            // Bone returns only active bones, so the cigarette goes on whichever rig is visible at
            // Start.
            var mouth = Bone("mouth"); if (mouth) Cigarette.Attach(mouth);
        }
        public void Play(string role, float speed = 1, float hold = 0, bool restart = false, float blend = 0.06f)
        {
            // Any role other than a fall clears falling, so Update re-enters the fall clip the
            // next time the body is airborne.
            if (!role.EndsWith("Air_Fall")) falling = false;
            // An unmapped or missing clip is reported and changes nothing, including Current and
            // lockUntil.
            string clip = Media.Clip(role); if (!Player || !Player[clip]) { Media.Missing("animation:" + role + "->" + clip); return; }
            // Speed is applied on every call, but the clip restarts only when the role changes or
            // restart is set. A hold sets lockUntil from now, which can also shorten a longer lock
            // already in place.
            Player[clip].speed = speed; if ((Current != role) || restart) { Player[clip].time = 0; Player.CrossFade(clip, blend); Current = role; } if (hold > 0) lockUntil = Time.time + hold;
        }
        public void ReleaseSkill() { lockUntil = 0; }
        // Jump 1 plays the rise clip, later jumps play the extra-jump clip.
        public void PlayNativeJump(int count) { falling = false; if (count > 1) PlayExtraJump(); else if (Time.time >= lockUntil) Play((Awakening.Active(body) ? "Awake_" : "") + "Air_Rise", 1, 0, true, 0.10f); }
        /// <summary>
        /// Does nothing while a hold is active or when no DoubleJump role is mapped. The clip's
        /// duration becomes the hold, with 0 when the duration is unknown, so no lock is set.
        /// </summary>
        public void PlayExtraJump() { if (Time.time < lockUntil || Media.Role("DoubleJump") == null) return; Play("DoubleJump", 1, Media.Duration("DoubleJump", 0), true); }
        public void PlayDeathFallback()
        {
            // deathPose makes LateUpdate take over sampling from the next frame on; castUntil = 0
            // stops cast aim from being applied.
            deathPose = true; deathAt = Time.time; castUntil = 0; HideKnives(false);
            Player.Stop(); var state = Player[Media.Clip("Air_Fall")];
            // Freezes the fall clip on its first frame; LateUpdate then advances it by hand.
            if (state != null) { state.enabled = true; state.weight = 1; state.speed = 0; state.time = 0; Player.Sample(); }
        }
        public void SwitchVariant(string role, float normalizedTime, float speed, float remaining)
        { string clip = Media.Clip(role); if (!Player || !Player[clip]) return; Play(role, speed, remaining, true); Player[clip].normalizedTime = normalizedTime; }
        /// <summary>
        /// Searches all children on every call and skips inactive ones, so it returns the bone from
        /// whichever rig is visible. Returns null when the role has no bone name.
        /// </summary>
        public Transform Bone(string role) { var name = Media.Bone(role); return string.IsNullOrEmpty(name) ? null : GetComponentsInChildren<Transform>(true).FirstOrDefault(t => t.name == name && t.gameObject.activeInHierarchy); }
        public Vector3 Socket(string role, Vector3 fallback) { var b = Bone(role); return b ? b.position : fallback; }
        public void SetCastAim(Vector3 direction, float seconds) { castAim = direction; castUntil = Time.time + seconds; }
        /// <summary>
        /// Samples the current clip at elapsed seconds and applies the aim, then returns the
        /// component's right vector. castAim keeps the new direction afterwards, but castUntil is
        /// not changed.
        /// </summary>
        public Vector3 SampleReleaseRight(Vector3 direction, float elapsed)
        {
            string clip = Media.Clip(Current); if (Player && Player[clip]) { Player[clip].time = elapsed; Player.Sample(); }
            castAim = direction; ApplyAim(); return transform.right;
        }
        /// <summary>
        /// The fallback sits 0.55 above the body's core. This method reads body, so it needs a body
        /// to be present.
        /// </summary>
        public Vector3 SampleMouth(Vector3 direction, float elapsed)
        {
            castAim = direction; string clip = Media.Clip(Current);
            if (Player && Player[clip]) { Player[clip].time = elapsed; Player.Sample(); }
            ApplyAim(); return Socket("mouth", body.corePosition + Vector3.up * 0.55f);
        }
        public void HideKnives(bool hide)
        { if (knives != null) foreach (var r in knives) if (r) r.enabled = !hide;
          if (blades != null) foreach (var b in blades) if (b) b.gameObject.SetActive(!hide); }
        /// <summary>
        /// The strike window stays open until LateUpdate sees Time.time pass bladeUntil.
        /// </summary>
        public void PulseBlades(float duration, bool awake)
        { bladeUntil = Time.time + duration; if (blades != null) foreach (var b in blades) if (b) b.SetStrikeWindow(true); }
        public void AwakeningProgress(float progress)
        { if (blades != null) foreach (var b in blades) if (b) b.SetAwakeningVisualProgress(progress); }
        public void RefreshForm()
        { bool awake = Awakening.Active(body); if (awakenedRoot) { awakenedRoot.SetActive(awake); if (normalRoot) normalRoot.SetActive(!awake); }
          if (awake != shownAwake && blades != null) { foreach (var b in blades) if (b) b.SetAwakened(awake); shownAwake = awake; } }
        private void Update()
        {
            // The body is looked up lazily, since it may be unset when Start runs.
            if (!body) { var refresh = GetComponentInParent<CharacterModel>(); if (refresh) body = refresh.body; }
            if (!body || !body.characterMotor) return;
            // RefreshForm still runs while the body is dead or a hold is active; only the
            // locomotion choice is skipped.
            RefreshForm(); if (!body.healthComponent.alive || Time.time < lockUntil) return;
            // Playback speed follows velocity along the wall plane divided by 9, clamped to
            // 0.25–3. For example, 18 m/s gives 2.
            var wall = body.GetComponent<WallRun>(); if (wall && wall.Running) { Play("WallRun", Mathf.Clamp(Vector3.ProjectOnPlane(body.characterMotor.velocity, wall.Normal).magnitude / 9f, .25f, 3), 0, false); return; }
            string prefix = Awakening.Active(body) ? "Awake_" : "";
            if (!body.characterMotor.isGrounded)
            {
                // Rising plays only before the fall has started. Once falling is set, upward
                // velocity keeps the fall clip until another role is played.
                if (!falling && body.characterMotor.velocity.y > 0f) { Play(prefix + "Air_Rise", 1, 0, false); return; }
                // Enters the fall with a restart and a slower 0.22 s blend. ClampForever holds the
                // clip's last frame for as long as the fall lasts.
                string fall = prefix + "Air_Fall"; if (!falling || Current != fall) { Play(fall, 1, 0, true, .22f); falling = true; FallEntries++; var fallState = Player[Media.Clip(fall)]; if (fallState != null) fallState.wrapMode = WrapMode.ClampForever; } return;
            }
            falling = false;
            // Below 0.2 horizontal speed the body idles at speed 1. Otherwise the speed is divided
            // by 10.15 when sprinting or 7 when walking, then clamped to 0.35–2.5. For example,
            // walking at 3.5 gives 0.5.
            float speed = Vector3.ProjectOnPlane(body.characterMotor.velocity, Vector3.up).magnitude; Play(prefix + (speed < 0.2f ? "Combat_Idle" : body.isSprinting ? "Sprint" : "Walk"), speed < 0.2f ? 1 : Mathf.Clamp(speed / (body.isSprinting ? 10.15f : 7f), .35f, 2.5f), 0, false);
        }
        private void LateUpdate()
        {
            if (inherited) inherited.enabled = false;
            if (deathPose && Player)
            {
                var dead = Player[Media.Clip("Air_Fall")];
                if (dead != null)
                {
                    dead.enabled = true;
                    dead.weight = 1;
                    // The clip reaches its end 0.5 s after death, capped just short of the end.
                    // For example, 0.25 s after death samples half the clip length.
                    dead.time = Mathf.Min(.9999f, Mathf.Clamp01((Time.time - deathAt) / 0.5f)) * dead.length;
                    Player.Sample();
                }
                // Skips rotation smoothing and aim while the death pose is held.
                return;
            }
            // With no body, as on the selection screen, the idle clip is sampled by hand from
            // Time.time modulo its length. The 0.01 floor avoids dividing by a zero length.
            if (!body && Player) { var select = Player[Media.Clip("Selection_Idle")]; if (select != null) { select.enabled = true; select.weight = 1; select.time = Time.time % Mathf.Max(.01f, select.length); Player.Sample(); } }
            if (blades != null && Time.time >= bladeUntil) foreach (var b in blades) if (b) b.SetStrikeWindow(false);
            var wall = body ? body.GetComponent<WallRun>() : null;
            // While wall running, the model faces the travel direction with the wall normal as up.
            // Otherwise it follows the parent's rotation.
            var look = wall && wall.Running ? Quaternion.LookRotation(wall.TravelDirection, wall.Normal) : body ? transform.parent.rotation : Quaternion.identity;
            // Exponential smoothing: at 60 fps, 1 - exp(-18/60) turns about 26% of the remaining
            // angle each frame, independent of frame rate.
            if (body) transform.rotation = Quaternion.Slerp(transform.rotation, look, 1 - Mathf.Exp(-Time.deltaTime * 18));
            // Resampling first gives ApplyAim a clean clip pose, because ApplyAim rotates bones on
            // top of their current rotation.
            if (body && Time.time < castUntil) { Player.Sample(); ApplyAim(); }
        }
        private void ApplyAim()
        {
            // When the aim is nearly vertical, its flat part is too short to use, so the
            // character's forward (or this transform's) is used instead.
            var flat = Vector3.ProjectOnPlane(castAim, Vector3.up); if (flat.sqrMagnitude < .001f) flat = body ? body.characterDirection.forward : transform.forward;
            // asin of y gives the elevation angle only when castAim has unit length. For example,
            // y = 0.5 gives 30°, and the result is clamped to ±70°. The axis is the character's
            // right side.
            var axis = Vector3.Cross(Vector3.up, flat.normalized); float pitch = Mathf.Clamp(Mathf.Asin(Mathf.Clamp(castAim.y, -1, 1)) * Mathf.Rad2Deg, -70f, 70f);
            // The weights add up to 1, so the whole pitch is spread over the spine-to-head chain.
            var roles = new[] { "aim_spine", "aim_chest", "aim_neck", "aim_head" }; var weights = new[] { .15f, .45f, .15f, .25f };
            // The angle is negated because a positive angle about the right axis tips the forward
            // vector down in Unity; a positive pitch therefore tilts the chain up.
            for (int i = 0; i < roles.Length; i++) { var b = Bone(roles[i]); if (b) b.rotation = Quaternion.AngleAxis(-pitch * weights[i], axis) * b.rotation; }
        }
    }
    [System.Runtime.Serialization.DataContract] public sealed class VoiceBank { [System.Runtime.Serialization.DataMember] public string file; }
    /// <summary>
    /// ActorEvent copies role, eventName, duration and speechDuration; localPreviewEvent is not
    /// carried over.
    /// </summary>
    [System.Runtime.Serialization.DataContract] public sealed class VoiceBinding { [System.Runtime.Serialization.DataMember] public string role; [System.Runtime.Serialization.DataMember] public string eventName; [System.Runtime.Serialization.DataMember] public string localPreviewEvent; [System.Runtime.Serialization.DataMember] public float duration; [System.Runtime.Serialization.DataMember] public float speechDuration; public EventBinding ActorEvent() { return new EventBinding { role = role, eventName = eventName, duration = duration, speechDuration = speechDuration }; } }
    [System.Runtime.Serialization.DataContract] public sealed class VoiceVariantContract { [System.Runtime.Serialization.DataMember] public VoiceBank[] banks; [System.Runtime.Serialization.DataMember] public VoiceBinding[] JP, EN, shared, new_flurry_roles; }
}
