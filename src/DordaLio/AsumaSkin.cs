/*
 * Ties voice lines to the survivor's skin and adds a networked delayed-ignition area blast, a
 * travelling networked wave hitbox and a wall-running movement component. VoiceVariants reads a
 * JSON contract, registers extra sound banks and hooks the character-select mannequin so the local
 * player's skin plays a preview through AsumaSelectionPreview. It also maps a live body's skin to
 * English or Japanese bindings. AshVolume and WindWave are cloned once into network prefabs,
 * spawned only on the server with damage and crit rolled there, and serialized so clients rebuild
 * position and timing from shared start times. WallRun runs from the CharacterMotor PreMove hook
 * on the authoritative instance, deciding at most once per fixed step whether to attach, steer or
 * detach, and OwnsJump lets other code see whether it has claimed the jump input.
 */
using AsumaEffects01;
using BepInEx;
using R2API;
using RoR2;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    public static class VoiceVariants
    {
        /// <summary>
        /// These names are compared against SkinDef.name to choose between the Japanese and English
        /// bindings; any other skin resolves to no language.
        /// </summary>
        public const string JapaneseSkin = "AsumaDefaultJP";
        public const string EnglishSkin = "AsumaDefaultEN";
        /// <summary>
        /// Stays null until Load runs, and Resolve, Shared and the selection preview all
        /// dereference it, so Load must come first.
        /// </summary>
        public static VoiceVariantContract Contract;

        public static void Load()
        {
            Contract = Media.Read<VoiceVariantContract>(Path.Combine(Media.Assets, "VoiceVariants.json"));
            // Null arrays count as empty, and the merged result replaces shared so that Shared can
            // find roles from either list; because Contract is freshly read each time, a repeated
            // Load does not duplicate entries.
            Contract.shared = (Contract.shared ?? new VoiceBinding[0])
                .Concat(Contract.new_flurry_roles ?? new VoiceBinding[0])
                .ToArray();
            // A bank whose file name equals Media.Contract.bank, ignoring case, is not added here;
            // every other listed bank is read from the assets folder and handed to SoundAPI.
            foreach (VoiceBank bank in Contract.banks)
                if (!string.Equals(bank.file, Media.Contract.bank, StringComparison.OrdinalIgnoreCase))
                    SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Media.Assets, bank.file)));
            // The loadout field is looked up once by reflection, matching either visibility, and
            // is then captured by the hook below.
            FieldInfo loadoutField = typeof(SurvivorMannequins.SurvivorMannequinSlotController).GetField("currentLoadout", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            On.RoR2.SurvivorMannequins.SurvivorMannequinSlotController.ApplyLoadoutToMannequinInstance += (orig, slot) =>
            {
                // The original runs first, so the mannequin already shows the new loadout when the
                // preview is updated.
                orig(slot);
                AsumaSelectionPreview preview = slot.GetComponent<AsumaSelectionPreview>();
                // Only the local player's own slot showing this survivor gets a preview; any other
                // case stops a preview left on the slot.
                if (!slot.networkUser || !slot.networkUser.isLocalPlayer || slot.currentSurvivorDef != Plugin.Survivor)
                {
                    if (preview) preview.Clear();
                    return;
                }
                Loadout loadout = (Loadout)loadoutField.GetValue(slot);
                // The skin index is read from the slot's loadout for the body named
                // HenryAsumaBody.
                uint index = loadout.bodyLoadoutManager.GetSkinIndex(BodyCatalog.FindBodyIndex("HenryAsumaBody"));
                // The component is added lazily and then reused; Select ignores a repeat of the
                // same skin, so reapplying an unchanged loadout does not restart the voice.
                if (!preview) preview = slot.gameObject.AddComponent<AsumaSelectionPreview>();
                preview.Select(index);
            };
        }

        /// <summary>
        /// Returns "EN", "JP" or null; a missing model, a missing skin controller or an
        /// out-of-range index gives null, e.g. skinIndex 3 with only two skins.
        /// </summary>
        public static string Language(CharacterBody body)
        {
            if (!body || !body.modelLocator || !body.modelLocator.modelTransform) return null;
            var controller = body.modelLocator.modelTransform.GetComponent<ModelSkinController>();
            if (!controller || controller.skins == null || body.skinIndex >= controller.skins.Length) return null;
            string name = controller.skins[body.skinIndex].name;
            return name == EnglishSkin ? "EN" : name == JapaneseSkin ? "JP" : null;
        }

        /// <summary>
        /// Takes the first binding whose role matches; when nothing is found it reports the
        /// language, or "unresolved-skin" when Language gave null, e.g. "voice:unresolved-skin:X"
        /// for role X on some other skin.
        /// </summary>
        public static EventBinding Resolve(CharacterBody body, string role)
        {
            string language = Language(body);
            VoiceBinding[] bindings = language == "EN" ? Contract.EN : language == "JP" ? Contract.JP : null;
            VoiceBinding binding = bindings == null ? null : bindings.FirstOrDefault(b => b.role == role);
            if (binding == null) Media.Missing("voice:" + (language ?? "unresolved-skin") + ":" + role);
            return binding == null ? null : binding.ActorEvent();
        }

        /// <summary>
        /// Unlike Resolve, a missing shared role returns null without being reported.
        /// </summary>
        public static EventBinding Shared(string role)
        {
            VoiceBinding[] bindings = Contract.shared;
            var b = bindings == null ? null : bindings.FirstOrDefault(value => value.role == role);
            return b == null ? null : b.ActorEvent();
        }
    }

    public sealed class AsumaSelectionPreview : MonoBehaviour
    {
        /// <summary>
        /// Holds the Wwise playing id; 0 means nothing is playing, and Clear relies on that.
        /// </summary>
        private uint playing;
        private string selected;

        public void Select(uint index)
        {
            // Skin names come from the prefab body's skin controller, indexed by the loadout's
            // skin index rather than by the mannequin's model.
            SkinDef[] skins = Plugin.Body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins;
            if (index >= skins.Length) { Clear(); return; }
            string skin = skins[index].name;
            // A repeated selection of the same skin leaves the current voice playing.
            if (skin == selected) return;
            Clear();
            selected = skin;
            VoiceBinding[] bindings = skin == VoiceVariants.EnglishSkin ? VoiceVariants.Contract.EN :
                skin == VoiceVariants.JapaneseSkin ? VoiceVariants.Contract.JP : null;
            VoiceBinding binding = bindings == null ? null : bindings.FirstOrDefault(b => b.role == "SelectionVoice");
            // selected is already set at this point, so a skin with no preview event is reported
            // once and not again until the selection changes.
            if (binding == null || string.IsNullOrEmpty(binding.localPreviewEvent)) { Media.Missing("selection:" + skin); return; }
            // An AkGameObj is ensured on this object before the event is posted to it.
            if (!GetComponent<AkGameObj>()) gameObject.AddComponent<AkGameObj>();
            playing = AkSoundEngine.PostEvent(binding.localPreviewEvent, gameObject);
            Plugin.Instance.Log.LogInfo("ASUMA_SELECTION skin=" + skin + " localIndex=" + index
                + " event=" + binding.localPreviewEvent + " playingId=" + playing);
        }

        public void Clear()
        {
            // Stops the posted voice with an 80 ms transition before forgetting the id and the
            // selected skin.
            if (playing != 0) AkSoundEngine.StopPlayingID(playing, 80);
            playing = 0;
            selected = null;
        }

        /// <summary>
        /// Disabling the mannequin component also stops its preview.
        /// </summary>
        private void OnDisable() { Clear(); }
    }

    public sealed class AshVolume : NetworkBehaviour
    {
        /// <summary>
        /// When set, Explode also requires line of sight from the captured mouth position, not just
        /// from the blast center.
        /// </summary>
        internal static bool DiagnosticLegacyMouthGate;
        private static GameObject prefab;
        private CharacterBody owner;
        private NetworkInstanceId ownerId;
        private Vector3 mouth, aim;
        /// <summary>
        /// bornAt and ignitionAt stay 0 until Spawn or OnDeserialize fills them, and Update's gates
        /// test them above 0, so an uninitialised instance does nothing.
        /// </summary>
        private float radius, damage, ignitionAt, bornAt;
        private bool crit, ignited, ignitionCue;
        private GameObject cloud;
        public Vector3 CapturedMouth { get { return mouth; } }
        public float Radius { get { return radius; } }

        /// <summary>
        /// Builds the network prefab once: a template object gets the identity and this component,
        /// is cloned as a network prefab, is destroyed, and the clone is registered in
        /// Plugin.NetworkPrefabs.
        /// </summary>
        public static void BuildPrefab()
        {
            var source = new GameObject("AsumaAshSource");
            source.AddComponent<NetworkIdentity>();
            source.AddComponent<AshVolume>();
            prefab = PrefabAPI.InstantiateClone(source, "AsumaBurningAshVolume", true);
            Destroy(source);
            Plugin.NetworkPrefabs.Add(prefab);
        }

        public static void Spawn(CharacterBody body, Vector3 mouth, Vector3 aim, float ignitionDelay)
        {
            if (!NetworkServer.active) return;
            // The blast center is placed 0.65 of the radius along the aim and pulled back 0.5 from
            // any wall, e.g. radius 10 gives 6.5 with a 7.0 probe, and a wall at 4 moves the
            // center to 3.5.
            float distance = Tuning.AshRadius.Value, sparkDistance = distance * 0.65f;
            RaycastHit wall;
            if (Physics.Raycast(mouth, aim, out wall, sparkDistance + 0.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                sparkDistance = Mathf.Max(0f, wall.distance - 0.5f);
            var gameObject = Instantiate(prefab, mouth + aim * sparkDistance, Quaternion.LookRotation(aim));
            var volume = gameObject.GetComponent<AshVolume>();
            volume.owner = body;
            volume.ownerId = body.netId;
            volume.mouth = mouth;
            volume.aim = aim;
            volume.radius = distance;
            volume.damage = body.damage * Tuning.AshDamage.Value;
            // Crit is rolled once, so every victim of this blast shares the same result.
            volume.crit = body.RollCrit();
            volume.bornAt = Awakening.Now;
            // The delay is floored at 0.01 s so that ignition always comes strictly after birth.
            volume.ignitionAt = Awakening.Now + Mathf.Max(0.01f, ignitionDelay);
            NetworkServer.Spawn(gameObject);
        }

        private void Update()
        {
            // Each peer builds its own cloud while none exists and ignition is less than 1.1 s
            // past; the last argument is 0.8 minus the time left to ignition, floored at 0, e.g.
            // 0.3 when 0.5 s remain.
            if (!cloud && bornAt > 0f && Awakening.Now < ignitionAt + 1.1f)
                cloud = AsumaVfx.BurningAsh(mouth, aim, transform.position, LayerIndex.world.mask, radius,
                    Mathf.Max(0f, 0.8f - (ignitionAt - Awakening.Now))).gameObject;
            // The ignition cue sounds once, 0.065 s before ignition, at the captured mouth on
            // every peer running Update.
            if (!ignitionCue && ignitionAt > 0f && Awakening.Now >= ignitionAt - 0.065f)
            {
                ignitionCue = true;
                Media.EventAt(mouth, "AshIgnition");
            }
            // The explosion sound plays on every peer, but only the server deals damage.
            if (!ignited && ignitionAt > 0f && Awakening.Now >= ignitionAt)
            {
                ignited = true;
                Media.EventAt(transform.position, "AshExplosion");
                if (NetworkServer.active) Explode();
            }
            // The server removes the volume 1.5 s after ignition, and OnDestroy then tears down
            // the cloud.
            if (NetworkServer.active && ignited && Awakening.Now > ignitionAt + 1.5f)
                NetworkServer.Destroy(gameObject);
        }

        private void Explode()
        {
            if (!owner) return;
            // One target can present many colliders and hurtboxes, so hits are deduplicated per
            // HealthComponent.
            var seen = new HashSet<HealthComponent>();
            foreach (Collider collider in Physics.OverlapSphere(transform.position, radius, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
            {
                HurtBox hurt = collider.GetComponent<HurtBox>();
                if (!Combat.Target(hurt, owner) || seen.Contains(hurt.healthComponent)) continue;
                // The collider point nearest the center is both the line-of-sight target and the
                // reported hit position.
                Vector3 anchor = collider.ClosestPoint(transform.position);
                bool center = Combat.Visible(transform.position, anchor);
                bool mouth = Combat.Visible(this.mouth, anchor);
                Combat.Trace?.Invoke("ASH_QUERY victim=" + hurt.healthComponent.GetInstanceID()
                    + " name=" + hurt.healthComponent.name + " point=" + anchor + " center=" + transform.position
                    + " mouth=" + this.mouth + " distance=" + Vector3.Distance(transform.position, anchor)
                    + " centerLOS=" + center + " mouthLOS=" + mouth);
                if (!center) continue;
                if (DiagnosticLegacyMouthGate && !mouth) continue;
                seen.Add(hurt.healthComponent);
                // Knockback of 400 points outward from the blast center toward the hit point.
                Combat.Deal(owner, hurt, anchor, damage, 1f, crit, (anchor - transform.position).normalized * 400f, true);
                // Burn visuals are spawned here only when this server is also a client.
                if (NetworkClient.active) AsumaVfx.VictimBurn(hurt.healthComponent.transform, 1.2f);
            }
            Plugin.Instance.Log.LogInfo("ASUMA_ASH ignition radius=" + radius + " victims=" + seen.Count
                + " pressAge=" + (Awakening.Now - ignitionAt + 0.8f));
        }

        /// <summary>
        /// Writes every field on every call and always reports a change; the write order must match
        /// OnDeserialize exactly.
        /// </summary>
        public override bool OnSerialize(NetworkWriter writer, bool initial)
        {
            writer.Write(ownerId); writer.Write(transform.position); writer.Write(mouth); writer.Write(aim);
            writer.Write(radius); writer.Write(bornAt); writer.Write(ignitionAt);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initial)
        {
            ownerId = reader.ReadNetworkId(); transform.position = reader.ReadVector3(); mouth = reader.ReadVector3();
            aim = reader.ReadVector3(); radius = reader.ReadSingle(); bornAt = reader.ReadSingle();
            ignitionAt = reader.ReadSingle();
            // The owner is resolved from its network id and is null if that object is not spawned
            // on this client.
            var ownerObject = ClientScene.FindLocalObject(ownerId);
            owner = ownerObject ? ownerObject.GetComponent<CharacterBody>() : null;
        }

        /// <summary>
        /// The cloud is a separate object, so it is destroyed along with the volume.
        /// </summary>
        private void OnDestroy() { if (cloud) Destroy(cloud); }
    }

    public sealed class WindWave : NetworkBehaviour
    {
        private static readonly Vector3 HalfExtents = AsumaVfx.WaveHalfExtents;
        private static GameObject prefab;
        /// <summary>
        /// Each HealthComponent is damaged at most once over the wave's whole flight.
        /// </summary>
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        private CharacterBody owner;
        private Vector3 start, aim, previous;
        private float bornAt, speed, damage;
        private bool crit, initialized;
        private GameObject effect;
        /// <summary>
        /// Motion, hit checks and the attached effect all last 1.8 s.
        /// </summary>
        private const float Lifetime = 1.8f;

        public static void BuildPrefab()
        {
            var source = new GameObject("AsumaWaveSource");
            source.AddComponent<NetworkIdentity>();
            source.AddComponent<WindWave>();
            prefab = PrefabAPI.InstantiateClone(source, "AsumaFlyingSwallowWave", true);
            Destroy(source);
            Plugin.NetworkPrefabs.Add(prefab);
        }

        public static void Spawn(CharacterBody body, Vector3 origin, Vector3 aim, Vector3? releaseRight = null)
        {
            if (!NetworkServer.active) return;
            // A near-zero aim falls back to world forward so the rotation and the casts stay
            // defined.
            aim = aim.sqrMagnitude > 0.000001f ? aim.normalized : Vector3.forward;
            Quaternion orientation = AsumaVfx.WaveRotation(aim, releaseRight ?? body.transform.right);
            // This is half the rotated box's vertical extent, summing each axis's absolute
            // vertical component times its half size, e.g. level aim with an upright box gives
            // HalfExtents.y.
            float rotatedSupport = Mathf.Abs((orientation * Vector3.right).y) * HalfExtents.x
                                 + Mathf.Abs((orientation * Vector3.up).y) * HalfExtents.y
                                 + Mathf.Abs(aim.y) * HalfExtents.z;
            RaycastHit ground;
            // The ray starts 2 above the origin and reaches 4 down, so ground within 2 of the
            // origin either way is found.
            if (Physics.Raycast(origin + Vector3.up * 2f, Vector3.down, out ground, 4f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                float grounded = ground.point.y + rotatedSupport + 0.08f - origin.y;
                // The wave is lifted to rest just above the ground, but only for a lift between 0
                // and 1.3; e.g. ground 0, support 0.5 and origin 0.2 give a lift of 0.38.
                if (grounded > 0f && grounded < 1.3f) origin += Vector3.up * grounded;
            }
            // If world geometry lies between the body's core and the chosen origin, the wave
            // starts at the core so it never begins behind a wall.
            if (Physics.Linecast(body.corePosition, origin, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) origin = body.corePosition;
            var gameObject = Instantiate(prefab, origin, orientation);
            var wave = gameObject.GetComponent<WindWave>();
            wave.owner = body;
            wave.start = wave.previous = origin;
            wave.aim = aim;
            wave.bornAt = Awakening.Now;
            wave.speed = Tuning.WaveSpeed.Value;
            wave.damage = body.damage * Tuning.WaveDamage.Value;
            wave.crit = body.RollCrit();
            // initialized gates Update and FixedUpdate; clients set it in OnDeserialize.
            wave.initialized = true;
            NetworkServer.Spawn(gameObject);
        }

        private void Update()
        {
            if (!initialized) return;
            // Each peer attaches its own effect once the wave is initialized.
            if (!effect) effect = AsumaVfx.AttachWave(transform, Lifetime).gameObject;
            // Clients extrapolate from the start point and the elapsed time clamped to the
            // lifetime, while the server moves the wave in FixedUpdate.
            if (!NetworkServer.active) transform.position = start + aim * (speed * Mathf.Clamp(Awakening.Now - bornAt, 0f, Lifetime));
        }

        private void FixedUpdate()
        {
            if (!NetworkServer.active || !initialized) return;
            // The server removes the wave when its lifetime ends or its owner is gone.
            if (Awakening.Now - bornAt >= Lifetime || !owner) { NetworkServer.Destroy(gameObject); return; }
            // Position is computed from the start point and elapsed time, not by accumulating
            // steps, so the server agrees with the client extrapolation.
            Vector3 current = start + aim * (speed * (Awakening.Now - bornAt));
            Vector3 delta = current - previous;
            float length = delta.magnitude;
            bool blocked = false;
            RaycastHit wall;
            // The box is swept along this step's travel; a wall cuts the step short at the hit
            // distance and marks the wave for removal.
            if (length > 0f && Physics.BoxCast(previous, HalfExtents, aim, out wall, transform.rotation,
                length, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                current = previous + aim * Mathf.Max(0f, wall.distance);
                blocked = true;
            }
            // The step is sampled at most 0.75 apart, with both ends included, e.g. 2 units gives
            // 3 steps and samples at 0, 1/3, 2/3 and 1.
            int steps = Mathf.Max(1, Mathf.CeilToInt(Vector3.Distance(previous, current) / 0.75f));
            for (int step = 0; step <= steps; step++)
            {
                Vector3 sample = Vector3.Lerp(previous, current, step / (float)steps);
                foreach (Collider collider in Physics.OverlapBox(sample, HalfExtents, transform.rotation, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide))
                {
                    HurtBox hurt = collider.GetComponent<HurtBox>();
                    if (!Combat.Target(hurt, owner) || victims.Contains(hurt.healthComponent)) continue;
                    Vector3 point = collider.ClosestPoint(sample);
                    // A target counts only if the world does not block the line from the sample to
                    // its nearest point.
                    if (!Combat.Visible(sample, point)) continue;
                    victims.Add(hurt.healthComponent);
                    Combat.Deal(owner, hurt, point, damage, 1f, crit, aim * 220f, false, true);
                    // The contact sound and client impact effect fire only for the first victim of
                    // the wave.
                    if (victims.Count == 1) { Media.Impact(point, "WaveContact"); RpcContact(point, transform.rotation); }
                }
            }
            transform.position = previous = current;
            // A wall stop still damages targets up to the wall first, then plays the impact on
            // clients and removes the wave.
            if (blocked) { RpcContact(current, transform.rotation); NetworkServer.Destroy(gameObject); }
        }

        [ClientRpc]
        private void RpcContact(Vector3 point, Quaternion orientation) { AsumaVfx.WaveImpact(point, orientation); }

        public override bool OnSerialize(NetworkWriter writer, bool initial)
        {
            // Owner, damage and crit are not sent; clients only replay motion, and the field order
            // must match OnDeserialize.
            writer.Write(start); writer.Write(aim); writer.Write(transform.rotation);
            writer.Write(bornAt); writer.Write(speed); return true;
        }
        public override void OnDeserialize(NetworkReader reader, bool initial)
        {
            start = reader.ReadVector3(); aim = reader.ReadVector3(); Quaternion orientation = reader.ReadQuaternion(); bornAt = reader.ReadSingle(); speed = reader.ReadSingle();
            // A client starts at the serialized start point and begins extrapolating once
            // initialized is set.
            transform.position = previous = start; transform.rotation = orientation; initialized = true;
        }
        private void OnDestroy() { if (effect) Destroy(effect); }
    }

    public sealed class WallRun : MonoBehaviour
    {
        /// <summary>
        /// decisionAt holds the fixed time of the last decision and starts at -1 so the first step
        /// always decides; travelInput is the 0 to 1 input scale used for speed.
        /// </summary>
        private CharacterBody body; private CharacterMotor motor; private InputBankTest input; private float decisionAt = -1f, travelInput = 1f;
        /// <summary>
        /// wallNormal is the smoothed surface normal being run on, and surfaceUp is the
        /// along-surface heading carried between steps.
        /// </summary>
        private Vector3 wallNormal = Vector3.up, surfaceUp = Vector3.up;
        private float detachUntil, lastContact;
        /// <summary>
        /// waitForRelease blocks reattaching until jump is released; consumeJumpThisFrame makes
        /// OwnsJump claim the jump for this step even when not running.
        /// </summary>
        private bool waitForRelease, consumeJumpThisFrame;
        public string SurfaceName { get; private set; }
        public Vector3 TravelDirection { get; private set; } = Vector3.up;
        public float ContactAge { get { return Time.fixedTime - lastContact; } }
        public bool Running { get; private set; }
        public Vector3 Normal { get { return wallNormal; } }
        public static float MinimumTravelAngle { get { return Tuning.WallMinimumAngle.Value; } }

        /// <summary>
        /// Expresses move input in the camera's flat yaw frame, x as strafe and y as forward, e.g.
        /// moving straight where the camera looks gives (0, 1).
        /// </summary>
        private Vector2 MoveAxes()
        {
            Vector3 forward = Vector3.ProjectOnPlane(input.aimDirection, Vector3.up);
            if (forward.sqrMagnitude < 0.001f) forward = body.characterDirection.forward;
            forward.Normalize();
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            return new Vector2(Vector3.Dot(input.moveVector, right), Vector3.Dot(input.moveVector, forward));
        }

        private bool SetTravel(Vector3 normal, Vector2 axes)
        {
            Vector3 forward;
            if (Running)
            {
                // While running, the previous heading is rotated by the change in normal so the
                // direction stays continuous around curved walls.
                forward = Quaternion.FromToRotation(wallNormal, normal) * surfaceUp;
                forward = Vector3.ProjectOnPlane(forward, normal).normalized;
            }
            else
            {
                // On a new attachment the heading starts as world up projected onto the wall.
                forward = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
            }
            // A wall facing straight up or down has no usable heading, so it is rejected.
            if (forward.sqrMagnitude < 0.1f) return false;
            Vector3 right = Vector3.Cross(normal, forward).normalized;
            // On attaching, the surface's right axis is flipped to match the camera's right so
            // strafing keeps its on-screen sense.
            if (!Running && Vector3.Dot(right, Vector3.Cross(Vector3.up, input.aimDirection)) < 0f) right = -right;
            Vector3 travel = forward * axes.y + right * axes.x;
            travelInput = Mathf.Clamp01(travel.magnitude);
            if (travelInput < 0.1f) return false;
            // On near-vertical walls with an upward heading, the input angle asin(y/|axes|) in
            // degrees must reach the minimum, e.g. axes (1, 1) give 45 degrees.
            if (Mathf.Abs(normal.y) < 0.3f && Vector3.Dot(forward, Vector3.up) > 0.7f
                && Mathf.Asin(Mathf.Clamp(axes.y / Mathf.Max(0.01f, axes.magnitude), -1f, 1f)) * 57.29578f < MinimumTravelAngle)
                return false;
            // Heading state changes only when the travel is accepted.
            surfaceUp = forward;
            TravelDirection = travel.normalized;
            return true;
        }

        public static void Install()
        {
            // Installed once; after the original PreMove, only authoritative motors that carry
            // this component are driven.
            On.RoR2.CharacterMotor.PreMove += (orig, motor, deltaTime) =>
            {
                orig(motor, deltaTime);
                var run = motor.GetComponent<WallRun>();
                if (run && motor.hasEffectiveAuthority) run.Drive(deltaTime);
            };
        }

        private void Awake()
        {
            body = GetComponent<CharacterBody>(); motor = GetComponent<CharacterMotor>(); input = GetComponent<InputBankTest>();
        }

        private bool Wall(out RaycastHit hit)
        {
            hit = new RaycastHit();
            if (!Running)
            {
                Vector3 forward = Vector3.ProjectOnPlane(input.moveVector, Vector3.up).normalized;
                // Before attaching, a 0.22 radius sphere is cast 1.05 along the flat move
                // direction, and only near-vertical hits with a normal y magnitude under 0.55
                // count.
                return forward.sqrMagnitude > 0.5f && Physics.SphereCast(body.corePosition, 0.22f, forward, out hit, 1.05f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && Mathf.Abs(hit.normal.y) < 0.55f;
            }
            float bestScore = float.MaxValue;
            bool found = false;
            // While running, five probes are tried: straight into the wall, from 0.5 ahead, and
            // angled ahead, behind and up the surface, each starting 0.12 off the wall.
            for (int mode = 0; mode < 5; mode++)
            {
                Vector3 origin = body.corePosition + wallNormal * 0.12f + (mode == 1 ? TravelDirection * 0.5f : Vector3.zero);
                Vector3 away = -wallNormal;
                Vector3 shaped = mode == 2 ? TravelDirection * 0.6f :
                                 mode == 3 ? -TravelDirection * 0.45f :
                                 mode == 4 ? surfaceUp * 0.35f : Vector3.zero;
                Vector3 direction = (away + shaped).normalized;
                RaycastHit candidate;
                if (!Physics.SphereCast(origin, 0.22f, direction, out candidate, 1.35f,
                    LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) continue;
                // Hits that are too ceiling-like or floor-like, or that turn too far from the
                // current normal, are discarded.
                if (candidate.normal.y < -0.65f || candidate.normal.y > 0.7f
                    || Vector3.Dot(candidate.normal, wallNormal) < 0.45f) continue;
                // Lower is better: distance plus 0.35 times the normal's deviation, e.g. distance
                // 0.3 with a dot of 0.9 scores 0.335.
                float score = candidate.distance + (1f - Vector3.Dot(candidate.normal, wallNormal)) * 0.35f;
                if (score < bestScore) { bestScore = score; hit = candidate; found = true; }
            }
            return found;
        }

        private void Decide()
        {
            // Both OwnsJump and Drive call this method, so the guard keeps it to one decision per
            // fixed step.
            if (decisionAt == Time.fixedTime) return;
            decisionAt = Time.fixedTime;
            consumeJumpThisFrame = false;
            if (!body || !motor || !input || !body.healthComponent || !body.healthComponent.alive) { Detach(false); return; }
            // Jump must be held; releasing it clears waitForRelease and ends any run.
            if (!input.jump.down) { waitForRelease = false; if (Running) Detach(false); return; }
            if (waitForRelease || Time.fixedTime < detachUntil) return;
            Vector2 axes = MoveAxes();
            // Pulling straight back (y below -0.65 with little strafe) kicks off the wall and
            // claims the jump.
            if (Running && axes.y < -0.65f && Mathf.Abs(axes.x) < 0.35f) { Detach(true); consumeJumpThisFrame = true; return; }
            RaycastHit hit;
            // Contact may drop for 0.12 s before the run ends; a climbing run then gets an
            // up-and-away boost, and a new run waits for jump to be released.
            if (!Wall(out hit)) { if (Running && Time.fixedTime - lastContact > 0.12f) { bool climbing = Vector3.Dot(TravelDirection, Vector3.up) > 0.2f; Vector3 away = -wallNormal; Detach(false); if (climbing) motor.velocity = Vector3.up * 4f + away * Mathf.Min(body.moveSpeed, 7f); consumeJumpThisFrame = true; waitForRelease = true; } return; }
            // Attaching requires move input pressed into the wall by a dot of at least 0.35.
            if (!Running && Vector3.Dot(input.moveVector, -hit.normal) < 0.35f) return;
            // An abrupt change of normal ends the run instead of snapping onto the new surface.
            if (Running && Vector3.Dot(wallNormal, hit.normal) < 0.45f) { Detach(false); waitForRelease = true; return; }
            // Frame-rate independent smoothing toward the new normal, e.g. a 0.02 s step blends
            // about 33%.
            Vector3 basis = Running ? Vector3.Slerp(wallNormal, hit.normal, 1f - Mathf.Exp(-Time.fixedDeltaTime * 20f)).normalized : hit.normal;
            if (!SetTravel(basis, axes)) { Detach(false); waitForRelease = true; consumeJumpThisFrame = true; return; }
            wallNormal = basis;
            SurfaceName = hit.collider.name;
            lastContact = Time.fixedTime;
            Running = true; consumeJumpThisFrame = true;
        }

        /// <summary>
        /// Non-authoritative motors never claim the jump; otherwise the result reflects this step's
        /// decision.
        /// </summary>
        public bool OwnsJump()
        {
            if (!motor || !motor.hasEffectiveAuthority) return false;
            Decide();
            return Running || consumeJumpThisFrame;
        }

        private void Drive(float deltaTime)
        {
            Decide();
            if (!Running) return;
            // Speed scales with move speed relative to 7 and with input, e.g. move speed 7 and
            // half input give half WallSpeed.
            float speed = Tuning.WallSpeed.Value * Mathf.Max(0f, body.moveSpeed / 7f) * travelInput;
            motor.Motor.ForceUnground(0.1f);
            // The small push into the wall keeps the probes in contact, and ForceUnground stops
            // the motor regrounding during the run.
            motor.velocity = TravelDirection * speed - wallNormal * 1.8f;
            motor.lastVelocity = motor.velocity;
        }

        public void Detach(bool push)
        {
            if (!Running) return;
            // A 0.28 s cooldown blocks immediate reattachment.
            Running = false; detachUntil = Time.fixedTime + 0.28f;
            // A push sends the body off the wall at least 7 fast and up by up to 11, at 0.6 of
            // jump power, then waits for jump to be released.
            if (push && motor) { motor.Motor.ForceUnground(0.1f); motor.velocity = wallNormal * Mathf.Max(7f, body.moveSpeed) + Vector3.up * Mathf.Min(11f, body.jumpPower * 0.6f); motor.lastVelocity = motor.velocity; waitForRelease = true; }
        }
        /// <summary>
        /// Disabling the component ends any run without a push.
        /// </summary>
        private void OnDisable() { Detach(false); }
    }
}
