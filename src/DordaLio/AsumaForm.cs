/*
 * Plays Wwise sound events on this object while limiting overlap. Speech blocks further speech
 * until its window ends, up to two distinct speech roles wait in a queue, and `Update` replays
 * them once the window clears. Non-speech sounds keep at most two live per group by stopping the
 * oldest. Death or disabling stops everything.
 */
using System.Linq;
using RoR2;
using UnityEngine;
namespace DordaLio {
 public sealed class AsumaAudio:MonoBehaviour{
  readonly System.Collections.Generic.List<Handle> playing=new System.Collections.Generic.List<Handle>();
  readonly System.Collections.Generic.Queue<EventBinding> pendingSpeech=new System.Collections.Generic.Queue<EventBinding>();
  float voiceUntil,waveVoiceUntil;
  public void Play(EventBinding binding){
   bool speech=binding.role.Contains("Voice");
   if(speech&&Time.time<voiceUntil){
    // Only these three roles are deferred, at most one of each and two in total; other speech that
    // arrives during the window is dropped.
    if((binding.role=="AshVoice"||binding.role=="AwakeningVoice"||binding.role=="StraightLineVoice")&&!pendingSpeech.Any(p=>p.role==binding.role)&&pendingSpeech.Count<2)pendingSpeech.Enqueue(binding);
    return;
   }
   if(binding.role=="WaveVoice"&&Time.time<waveVoiceUntil)return;
   // Groups are derived by role: "FooSwing" becomes "swing", and any unmatched role forms its own
   // group.
   string group=speech?"voice":binding.role.Contains("Contact")?"contact":binding.role.Contains("Swing")?"swing":binding.role=="WaveRelease"?"wave":binding.role;
   playing.RemoveAll(h=>h.until<=Time.time);
   var active=playing.Where(h=>h.group==group).ToArray();
   // With two live handles, the first one added is faded out over 40 ms, so adding another keeps
   // the group at two; speech relies on the voice window instead.
   if(!speech&&active.Length>=2){AkSoundEngine.StopPlayingID(active[0].id,40);playing.Remove(active[0]);}
   if(!GetComponent<AkGameObj>())gameObject.AddComponent<AkGameObj>();
   uint id=AkSoundEngine.PostEvent(binding.eventName,gameObject);
   if(speech)Plugin.Instance.Log.LogInfo("ASUMA_SPEECH role="+binding.role+" playingId="+id+" realtime="+Time.realtimeSinceStartup);
   playing.Add(new Handle{id=id,until=Time.time+Mathf.Max(.2f,binding.duration),group=group});
   // A positive speechDuration overrides duration, floored at 0.2 s; for example 0 and 0.1 gives a
   // 0.2 s window.
   if(speech){voiceUntil=Time.time+Mathf.Max(.2f,binding.speechDuration>0?binding.speechDuration:binding.duration);if(binding.role=="WaveVoice")waveVoiceUntil=Time.time+2.5f;}
  }
  /// <summary>
  /// A dequeued binding goes back through `Play`, so it is grouped and timed like a fresh request.
  /// </summary>
  void Update(){var body=GetComponent<CharacterBody>();if(body&&body.healthComponent&&!body.healthComponent.alive)Stop();else if(pendingSpeech.Count>0&&Time.time>=voiceUntil)Play(pendingSpeech.Dequeue());}
  void Stop(){foreach(var h in playing)AkSoundEngine.StopPlayingID(h.id,100);playing.Clear();pendingSpeech.Clear();}
  void OnDisable(){Stop();}
  sealed class Handle{public uint id;public float until;public string group;}
 }
 public static class MovementStats {
  /// <summary>
  /// The setter is not public, so a delegate is built once through reflection rather than per call.
  /// </summary>
  static readonly System.Action<CharacterBody,float> SetMoveSpeed=(System.Action<CharacterBody,float>)System.Delegate.CreateDelegate(typeof(System.Action<CharacterBody,float>),typeof(CharacterBody).GetProperty("moveSpeed").GetSetMethod(true));
  /// <summary>
  /// Scaling after `orig` applies the 25% boost to the fully recalculated speed.
  /// </summary>
  public static void Install() { On.RoR2.CharacterBody.RecalculateStats+=(orig,body)=>{orig(body);if(Awakening.Active(body))SetMoveSpeed(body,body.moveSpeed*1.25f);}; }
 }
}
