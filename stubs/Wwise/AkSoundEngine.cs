// Stand-in for the Wwise Unity integration (no registry serves it): AkSoundEngine records posted events, output capture writes a silent WAV; AkGameObj, AkEvent.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public enum AKRESULT { AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2, AK_PartialSuccess = 3, AK_NotCompatible = 4, AK_InvalidParameter = 31 }

public partial class AkGameObj : MonoBehaviour { }

public partial class AkEvent : MonoBehaviour { }

public static partial class AkSoundEngine
{
    public struct PostedEvent
    {
        public float time;
        public string eventName;
        public string objectName;
        public uint playingId;
        public override string ToString() => time.ToString("F3") + " " + eventName + " on " + (objectName ?? "(no object)") + " id=" + playingId;
    }
    public struct StoppedEvent { public float time; public uint playingId; public int transitionDurationMs; }

    public static readonly List<PostedEvent> Posted = new List<PostedEvent>();
    public static readonly List<StoppedEvent> Stopped = new List<StoppedEvent>();
    static readonly Dictionary<uint, string> names = new Dictionary<uint, string>();
    static uint lastPlayingId;
    static string capturePath;
    static float captureStart;

    // FNV-1 32-bit over the lowercased UTF-8 name, as Wwise derives ids from names.
    public static uint GetIDFromString(string in_pszString)
    {
        uint hash = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(in_pszString.ToLowerInvariant())) { hash *= 16777619; hash ^= b; }
        names[hash] = in_pszString;
        return hash;
    }

    /// <summary>
    /// Unlike Wwise, nothing is played or routed to the game object in this stub; the call only
    /// records the event, with the object's name, or null when no object is given.
    /// </summary>
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
    {
        if (string.IsNullOrEmpty(in_pszEventName)) return 0;
        GetIDFromString(in_pszEventName);
        return Post(in_pszEventName, in_gameObjectID);
    }

    static uint Post(string eventName, GameObject go)
    {
        uint id = ++lastPlayingId;
        Posted.Add(new PostedEvent
        {
            time = Time.time,
            eventName = eventName,
            objectName = go != null ? go.name : null,
            playingId = id
        });
        return id;
    }

    /// <summary>
    /// Unlike Wwise, which stops the playing instance and fades it over the transition in
    /// milliseconds, this stub only records the stop request.
    /// </summary>
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration)
    {
        Stopped.Add(new StoppedEvent { time = Time.time, playingId = in_playingID, transitionDurationMs = in_uTransitionDuration });
    }

    public static AKRESULT StartOutputCapture(string in_CaptureFileName)
    {
        if (string.IsNullOrEmpty(in_CaptureFileName)) return AKRESULT.AK_InvalidParameter;
        capturePath = in_CaptureFileName;
        captureStart = Time.realtimeSinceStartup;
        return AKRESULT.AK_Success;
    }

    // Writes the captured span as silence: 48 kHz, stereo, 16-bit PCM.
    public static AKRESULT StopOutputCapture()
    {
        if (capturePath == null) return AKRESULT.AK_Fail;
        const int rate = 48000, channels = 2, bytesPerSample = 2;
        // The capture length comes from the realtime clock between start and stop; Wwise writes
        // the mixed output instead.
        int frames = (int)Math.Max(0, (Time.realtimeSinceStartup - captureStart) * rate);
        int dataSize = frames * channels * bytesPerSample;
        using (var w = new BinaryWriter(File.Create(capturePath)))
        {
            w.Write(Encoding.ASCII.GetBytes("RIFF")); w.Write(36 + dataSize); w.Write(Encoding.ASCII.GetBytes("WAVE"));
            w.Write(Encoding.ASCII.GetBytes("fmt ")); w.Write(16); w.Write((short)1); w.Write((short)channels);
            w.Write(rate); w.Write(rate * channels * bytesPerSample); w.Write((short)(channels * bytesPerSample)); w.Write((short)(8 * bytesPerSample));
            w.Write(Encoding.ASCII.GetBytes("data")); w.Write(dataSize); w.Write(new byte[dataSize]);
        }
        capturePath = null;
        return AKRESULT.AK_Success;
    }
}
