/*
 * Fires a server-owned wind slash that moves in a straight line at constant speed from its start
 * point along its aim. On the server, each fixed step sweeps the stretch covered since the last
 * step: a sphere cast stops the wave at terrain, and box overlaps along the stretch damage each
 * health component once. Clients get start, aim, rotation, birth time, speed and roll once through
 * serialization, rebuild the position every frame from the same formula, and play impact effects
 * only when the server's client RPCs arrive. BuildPrefab must run before any Spawn call, because
 * Spawn instantiates the stored prefab.
 */
using System.Collections.Generic;
using AsumaEffects01;
using R2API;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    // Travelling wind slash.  Terrain ends the wave; each enemy on its path is
    // hit once, and the first enemy hit also plays a contact effect.
    public sealed class WindWave : NetworkBehaviour
    {
        /// <summary>
        /// Set only by BuildPrefab; Spawn instantiates it with no null check.
        /// </summary>
        private static GameObject prefab;
        private CharacterBody owner;
        /// <summary>
        /// previous is the far end of the last swept stretch; each server fixed step sweeps from it
        /// to the new position.
        /// </summary>
        private Vector3 start, aim, previous;
        // Client curve time.  Clients rebuild position from these values
        // rather than from the visual distance travelled.
        private float bornAt, speed, damage, roll;
        /// <summary>
        /// initialized keeps Update and FixedUpdate idle until Spawn (server) or OnDeserialize
        /// (client) has filled the fields they read.
        /// </summary>
        private bool crit, initialized;
        private GameObject effect;
        /// <summary>
        /// Keyed by HealthComponent rather than HurtBox, so a body with several hurtboxes in the
        /// box is still damaged only once.
        /// </summary>
        private readonly HashSet<HealthComponent> victims = new HashSet<HealthComponent>();
        private const float Lifetime = 1.8f;
        private const float TerrainRadius = 0.3f;
        private static readonly Vector3 HalfExtents = AsumaVfx.WaveHalfExtents;
        /// <summary>
        /// The hit box keeps the visual width and depth but uses a fixed half-height of 1 whatever
        /// the visual height is.
        /// </summary>
        private static readonly Vector3 HitHalfExtents =
            new Vector3(HalfExtents.x, 1f, HalfExtents.z);
        // Optional diagnostic trace; null unless a listener is attached.
        public static System.Action<string> QaTrace;

        public static void BuildPrefab()
        {
            var source = new GameObject("AsumaWaveSource");
            source.AddComponent<NetworkIdentity>();
            source.AddComponent<WindWave>();
            // The clone is registered as a network prefab, so clients can spawn it by identity;
            // the temporary source object is then destroyed.
            prefab = PrefabAPI.InstantiateClone(
                source, "AsumaFlyingSwallowWave", true);
            Object.Destroy(source);
            Plugin.NetworkPrefabs.Add(prefab);
        }

        public static void Spawn(CharacterBody body, Vector3 origin, Vector3 aim,
            Vector3? releaseRight = null, int variant = 0)
        {
            // Clients return at once; only the server creates waves.
            if (!NetworkServer.active) return;
            // A near-zero aim would normalize badly, so it falls back to world forward.
            aim = aim.sqrMagnitude > 0.000001f ? aim.normalized : Vector3.forward;
            // Crossing up with a vertical aim gives zero; for example, an aim straight down yields
            // (0,0,0), so the release side or the body's right is used to orient the wave.
            Vector3 right = Vector3.Cross(Vector3.up, aim);
            if (right.sqrMagnitude < 0.01f)
                right = releaseRight ?? body.transform.right;
            Quaternion rotation = AsumaVfx.WaveRotation(aim, right);
            // Keep the scaled front edge clear of terrain.  This avoids
            // subterranean spawning.
            float extent = Mathf.Abs((rotation * Vector3.right).y) * HalfExtents.x
                + Mathf.Abs((rotation * Vector3.up).y) * HalfExtents.y
                + Mathf.Abs(aim.y) * HalfExtents.z;
            // The ray starts 2 units above the origin and runs 4 units down, so it only finds
            // floor within 2 units above or below the origin.
            if (Physics.Raycast(origin + Vector3.up * 2f, Vector3.down, out var floor,
                4f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
            {
                // Example: floor at y 0, vertical extent 0.5, origin y 0.2 gives lift 0.38,
                // raising the origin to 0.58; a lift of 1.3 or more leaves the origin where it
                // was.
                float lift = floor.point.y + extent + 0.08f - origin.y;
                if (lift > 0f && lift < 1.3f) origin += Vector3.up * lift;
            }
            // If terrain lies between the body's core and the spawn point, the wave starts at the
            // core instead, so it never begins on the far side of a wall.
            if (Physics.Linecast(body.corePosition, origin, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                origin = body.corePosition;
            }
            QaTrace?.Invoke("spawn origin=" + origin + " aim=" + aim.ToString("F3") +
                " core=" + body.corePosition);

            var obj = Instantiate(prefab, origin, rotation);
            var wave = obj.GetComponent<WindWave>();
            wave.owner = body;
            wave.previous = wave.start = origin;
            wave.aim = aim;
            // Clients place the wave from their own Awakening.Now minus this value, so their
            // position matches the server's only as far as the two clocks agree.
            wave.bornAt = Awakening.Now;
            wave.speed = Tuning.WaveSpeed.Value;
            wave.damage = body.damage * Tuning.WaveDamage.Value;
            // Crit is rolled once per wave, and every victim gets the same result.
            wave.crit = body.RollCrit();
            wave.roll = variant == 0 ? 24f : -24f;
            wave.initialized = true;
            // Spawned only after every field is set, so the initial OnSerialize payload already
            // carries them.
            NetworkServer.Spawn(obj);
        }

        private void Update()
        {
            if (!initialized) return;
            // The visual is attached on the first frame on every peer, including the server, and
            // is rebuilt if it is ever destroyed.
            if (!effect)
            {
                var visual = AsumaVfx.AttachWave(transform, Lifetime);
                visual.Roll = roll;
                effect = visual.gameObject;
            }
            // Clients run the same deterministic curve locally; the server
            // remains the only sender and owns hit detection and destruction.
            if (!NetworkServer.active)
                transform.position = start + aim * (speed *
                    Mathf.Clamp(Awakening.Now - bornAt, 0f, Lifetime));
        }

        private void FixedUpdate()
        {
            // Clients never run hits, terrain checks or destruction; they only mirror position in
            // Update.
            if (!NetworkServer.active || !initialized) return;
            // Time is sampled once per fixed step.
            if (Awakening.Now - bornAt >= Lifetime || !owner)
            {
                QaTrace?.Invoke("end=life pos="
                    + transform.position + " travelled="
                    + (transform.position - start).magnitude.ToString("F1")
                    + " victims=" + victims.Count);
                NetworkServer.Destroy(gameObject);
                return;
            }
            // Only this fixed simulation owns position.  Hit checks sample the
            // interval swept since the last fixed step, so the wavefront cannot
            // tunnel through an enemy.
            Vector3 next = start + aim * (speed *
                (Awakening.Now - bornAt));
            // On a step where Awakening.Now still equals bornAt, travel is zero, the sphere cast
            // is skipped, and only a single overlap box is checked.
            Vector3 motion = next - previous;
            float travel = motion.magnitude;
            bool terrain = false;
            if (travel > 0f && Physics.SphereCast(previous, TerrainRadius, aim,
                out var terrainHit, travel, LayerIndex.world.mask,
                QueryTriggerInteraction.Ignore))
            {
                // Stop at the first terrain contact along the swept interval.
                next = previous + aim * Mathf.Max(0f, terrainHit.distance);
                terrain = true;
            }
            // Example: a 2-unit step gives ceil(2/0.75) = 3 substeps, and the inclusive loop
            // checks centres at 0, 1/3, 2/3 and 1 of the stretch; the end sample repeats as next
            // step's start, and victims prevents a second hit.
            int substeps = Mathf.Max(1,
                Mathf.CeilToInt(Vector3.Distance(previous, next) / 0.75f));
            for (int i = 0; i <= substeps; i++)
            {
                var centre = Vector3.Lerp(previous, next, i / (float)substeps);
                foreach (var hit in Physics.OverlapBox(centre, HitHalfExtents,
                    transform.rotation, LayerIndex.entityPrecise.mask,
                    QueryTriggerInteraction.Collide))
                {
                    var hurt = hit.GetComponent<HurtBox>();
                    if (!Combat.Target(hurt, owner) || victims.Contains(hurt.healthComponent)) continue;
                    // Visual geometry alone is not evidence that the swallow
                    // reached the body.  Require a clear line from the active
                    // wave centre to the actual hurtbox point.
                    var contact = hit.ClosestPoint(centre);
                    if (!Combat.Visible(centre, contact)) continue;
                    QaTrace?.Invoke("hit " + hurt.healthComponent.name + " at "
                        + contact.ToString() + " waveCentre=" + centre.ToString());
                    // Recorded before damage is dealt, so later substeps and later steps skip this
                    // body.
                    victims.Add(hurt.healthComponent);
                    Combat.Source = "WindSlash";
                    Combat.Deal(owner, hurt, contact, damage, 1f, crit,
                        aim * 220f, false, true, 1f, DamageSource.Secondary);
                    // The first actor hit plays one contact effect locally and
                    // on clients.
                    if (victims.Count == 1)
                    {
                        // victims.Count is exactly 1 only straight after the first hit, so this
                        // runs once per wave.
                        Media.Impact(contact, "WaveContact");
                        RpcContact(contact, transform.rotation);
                    }
                }
            }
            // The server moves the transform only after sweeping, so every overlap box in this
            // step used the rotation fixed at spawn.
            transform.position = previous = next;
            if (!terrain) return;
            QaTrace?.Invoke("end=terrain pos=" + next
                + " travelled=" + (next - start).magnitude.ToString("F1")
                + " victims=" + victims.Count);
            // The terrain RPC is sent before the object is destroyed, so clients get the stop
            // point for the impact effect.
            RpcTerrain(next, transform.rotation);
            NetworkServer.Destroy(gameObject);
        }

        [ClientRpc]
        private void RpcContact(Vector3 point, Quaternion orientation)
        {
            AsumaVfx.WaveImpact(point, orientation, false);
        }

        [ClientRpc]
        private void RpcTerrain(Vector3 point, Quaternion orientation)
        {
            AsumaVfx.WaveImpact(point, orientation, true);
        }

        public override bool OnSerialize(NetworkWriter writer, bool initial)
        {
            // Every call writes all six values; OnDeserialize must read them in this same order.
            writer.Write(start); writer.Write(aim); writer.Write(transform.rotation);
            writer.Write(bornAt); writer.Write(speed); writer.Write(roll);
            return true;
        }

        public override void OnDeserialize(NetworkReader reader, bool initial)
        {
            start = reader.ReadVector3();
            aim = reader.ReadVector3();
            var rotation = reader.ReadQuaternion();
            bornAt = reader.ReadSingle();
            speed = reader.ReadSingle();
            roll = reader.ReadSingle();
            // On clients the wave snaps back to its start here, and Update then moves it forward
            // again from bornAt.
            transform.position = previous = start;
            transform.rotation = rotation;
            initialized = true;
        }

        private void OnDestroy()
        {
            // Removes the visual created in Update, so it does not outlive the wave on any peer.
            if (effect) Destroy(effect);
        }
    }
}
