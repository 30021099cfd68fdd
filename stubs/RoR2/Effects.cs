// Stand-in for the game's RoR2 assembly (no registry serves it): EffectManager, EffectDef, ShakeEmitter, Util, and empty imported namespaces.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class EffectDef
    {
    }

    public static partial class EffectManager
    {
        // Plays a registered network sound at a point (a short-lived emitter object carries it).
        public static void SimpleSoundEffect(NetworkSoundEventIndex soundEventIndex, Vector3 soundPosition, bool transmit)
        {
            var def = NetworkSoundEventCatalog.GetNetworkSoundEventDef(soundEventIndex);
            if (!def || string.IsNullOrEmpty(def.eventName)) return;
            var emitter = new GameObject("SoundEffect " + def.eventName);
            emitter.transform.position = soundPosition;
            AkSoundEngine.PostEvent(def.eventName, emitter);
            Object.Destroy(emitter, 2f);
        }
    }

    // A camera shake source: a wave whose amplitude fades with time and with distance within radius.
    public partial class ShakeEmitter : MonoBehaviour
    {
        public static readonly List<ShakeEmitter> instances = new List<ShakeEmitter>();
        public Wave wave;
        public float duration, radius, stopwatch;
        public bool amplitudeTimeDecay = true;

        public static ShakeEmitter CreateSimpleShakeEmitter(Vector3 position, Wave wave, float duration, float radius, bool amplitudeTimeDecay)
        {
            var go = new GameObject("ShakeEmitter");
            go.transform.position = position;
            var emitter = go.AddComponent<ShakeEmitter>();
            emitter.wave = wave; emitter.duration = duration; emitter.radius = radius; emitter.amplitudeTimeDecay = amplitudeTimeDecay;
            return emitter;
        }

        protected void OnEnable() { instances.Add(this); }
        protected void OnDisable() { instances.Remove(this); }

        protected void Update()
        {
            stopwatch += Time.deltaTime;
            if (stopwatch >= duration) Destroy(gameObject);
        }

        public Vector3 ShakeAt(Vector3 point)
        {
            float distance = Vector3.Distance(point, transform.position);
            if (distance >= radius || duration <= 0f) return Vector3.zero;
            float fade = (1f - distance / radius) * (amplitudeTimeDecay ? Mathf.Max(0f, 1f - stopwatch / duration) : 1f);
            return Vector3.up * (wave.Evaluate(stopwatch) * fade);
        }

        public static Vector3 ComputeTotalShakeAtPoint(Vector3 point)
        {
            Vector3 total = Vector3.zero;
            foreach (var emitter in instances) if (emitter) total += emitter.ShakeAt(point);
            return total;
        }
    }

    public static partial class Util
    {
        // On the single host an object with a NetworkIdentity is ours while the server runs (or when it holds authority).
        public static bool HasEffectiveAuthority(GameObject gameObject)
            => gameObject && HasEffectiveAuthority(gameObject.GetComponent<NetworkIdentity>());
        public static bool HasEffectiveAuthority(NetworkIdentity networkIdentity)
            => networkIdentity && (networkIdentity.hasAuthority || NetworkServer.active);

        public static bool CheckRoll(float percentChance, CharacterMaster effectOriginMaster) => CheckRoll(percentChance, 0f, effectOriginMaster);
        // Positive luck keeps the best of extra rolls, negative the worst.
        public static bool CheckRoll(float percentChance, float luck = 0f, CharacterMaster effectOriginMaster = null)
        {
            if (percentChance <= 0f) return false;
            float roll = UnityEngine.Random.Range(0f, 100f);
            for (int i = 0; i < Mathf.Abs((int)luck); i++)
            {
                float again = UnityEngine.Random.Range(0f, 100f);
                roll = luck > 0f ? Mathf.Min(roll, again) : Mathf.Max(roll, again);
            }
            return roll < percentChance;
        }
    }
}

namespace RoR2.Navigation { public static partial class NavigationPlaceholder { } }
namespace RoR2.Audio { public static partial class AudioPlaceholder { } }
namespace RoR2.Stats { public static partial class StatsPlaceholder { } }
