using System;
using UnityEngine;

namespace DordaLio
{
    // The media contract: gameplay roles mapped to animation clips and
    // contact times, sockets, sound events, icons and effect prefabs.
    [Serializable]
    public class MediaContract
    {
        public string model = "Asuma.json";
        public float modelScale = 1f;
        public string bank; // sound bank relative to the mod folder
        public string effectBundle; // effect bundle relative to the mod folder
        public string awakenedModel;
        public RoleBinding[] roles = new RoleBinding[0];
        public SocketBinding[] sockets = new SocketBinding[0];
        public EventBinding[] events = new EventBinding[0];
        public IconBinding[] icons = new IconBinding[0];
        public EffectBinding[] effects = new EffectBinding[0];
    }

    [Serializable]
    public class RoleBinding
    {
        public string role;          // EntityState role name (e.g. "Primary_01")
        public string clip;          // animation clip name
        public float duration;       // playback seconds
        public float[] contacts;     // contact times
    }

    [Serializable]
    public class SocketBinding
    {
        public string role;
        public string bone;          // socket bone name
    }

    [Serializable]
    public class EventBinding
    {
        public string role;          // gameplay role
        public string eventName;     // Wwise event name in the sound bank
        public float duration;
        // Spoken lines only: how long the clip itself runs.
        [System.Runtime.Serialization.OptionalField]
        public float speechDuration; // seconds
    }

    [Serializable]
    public class IconBinding
    {
        public string role;
        public string file; // relative to the mod folder
    }

    [Serializable]
    public class EffectBinding
    {
        public string role;
        public string prefab;        // effect prefab asset inside effectBundle
        public float referenceRadius = 1f;
    }
}
