/*
 * Loads a JSON media contract from the Assets folder beside the plugin, registers its sound bank,
 * voice variants and effect bundle, and builds one network sound def per event role. The static
 * lookups then answer per role with a clip, duration, contact time, bone, icon, sound or effect,
 * falling back to a default or a one-time warning when the role is absent. Load must run before
 * any lookup, because it replaces Contract and fills the table that Impact reads. Event hands
 * sounds to a per-object AsumaAudio, while Impact broadcasts from the server through
 * EffectManager.
 */
using R2API;
using RoR2;
using RoR2.ExpansionManagement;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using UnityEngine;
using UnityEngine.Networking;
namespace DordaLio {
 [DataContract] public class RoleBinding { [DataMember] public string role,clip; [DataMember] public int state; [DataMember] public float duration; [DataMember] public float[] contacts; }
 [DataContract] public class EventBinding { [DataMember] public string role,eventName; [DataMember] public float duration; [DataMember] public float speechDuration; }
 /// <summary>
 /// OnDeserializing sets weight and replace to their defaults because the data contract serializer
 /// does not run field initializers. ActorEvent copies the sound fields into an EventBinding so
 /// that shared voice lines can join the contract's event table.
 /// </summary>
 [DataContract] public class VoiceBinding { [DataMember] public string role,eventName; [DataMember] public bool dialogue; [DataMember] public string[] tags; [DataMember] public float duration; [DataMember] public float speechDuration; [DataMember] public float weight = 1f; [DataMember] public bool replace = true; [DataMember] public string clip; [OnDeserializing] void Defaults(StreamingContext context) { weight = 1f; replace = true; } public EventBinding ActorEvent() { return new EventBinding { role = role, eventName = eventName, duration = duration, speechDuration = speechDuration }; } }
 [DataContract] public class SocketBinding {
 [DataMember] public string role,@object,bone;
 [DataMember] public float[] position,rotation;
 [DataMember] public float radius=1,lifetime;
 }
 [DataContract] public class IconBinding { [DataMember] public string role,@file; }
 [DataContract] public class EffectBinding { [DataMember] public string role,prefab; [DataMember] public float referenceRadius; }
 /// <summary>
 /// Any array absent from the JSON stays null after a read, which is why every lookup uses ?.
 /// </summary>
 [DataContract] public class MediaContract {
 [DataMember] public RoleBinding[] roles;
 [DataMember] public EventBinding[] events;
 [DataMember] public SocketBinding[] sockets;
 [DataMember] public string file,animation,model;
 [DataMember] public IconBinding[] icons;
 [DataMember] public EffectBinding[] effects;
 [DataMember] public string effectBundle;
 [DataMember] public string bank;
 }
 [DataContract] public class VoiceContract { [DataMember] public VoiceBinding[] shared; [DataMember] public VoiceBinding[] actorBindings; }
public static class Media {
 /// <summary>
 /// Starts as an empty contract, so lookups made without a file return their fallbacks instead of
 /// throwing.
 /// </summary>
 public static MediaContract Contract = new MediaContract();
 static readonly Dictionary<string,Sprite> iconCache = new Dictionary<string,Sprite>();
 public static string Assets => Path.Combine(Path.GetDirectoryName(Plugin.Instance.Info.Location),"Assets");
 public static IEnumerable<NetworkSoundEventDef> NetworkSounds => networkSounds.Values;
 /// <summary>
 /// Holds every key already warned about, so each warning is logged only once.
 /// </summary>
 static readonly HashSet<string> missing=new HashSet<string>();
 static readonly Dictionary<string,NetworkSoundEventDef> networkSounds=new Dictionary<string,NetworkSoundEventDef>();
 static AssetBundle effectBundle;
 /// <summary>
 /// A missing file or malformed JSON throws here.
 /// </summary>
 public static T Read<T>(string path){using(var file=File.OpenRead(path))return(T)new DataContractJsonSerializer(typeof(T)).ReadObject(file);}
 public static void Load() {
  var path=Path.Combine(Assets,"AsumaMedia.json");
  // The contract must be read first, because it names the bank and effect bundle files loaded
  // below.
  if(File.Exists(path))Contract=Read<MediaContract>(path);else Missing("AsumaMedia.json — awaiting authenticated specialist handoff");
  if(!string.IsNullOrEmpty(Contract.bank))SoundAPI.SoundBanks.Add(File.ReadAllBytes(Path.Combine(Assets,Contract.bank)));
  VoiceVariants.Load();
  if(!string.IsNullOrEmpty(Contract.effectBundle))effectBundle=AssetBundle.LoadFromFile(Path.Combine(Assets,Contract.effectBundle));
  AsumaEffects01.AsumaVfx.Init(Path.Combine(Assets,"Runtime"));
  // Contract events and shared voice bindings are grouped by role and the last of each group is
  // kept, so a shared binding replaces a contract event with the same role. VoiceVariants.Load
  // must have run before this line reads its shared list.
  foreach(var binding in (Contract.events??new EventBinding[0]).Concat((VoiceVariants.Contract.shared??new VoiceBinding[0]).Select(b=>b.ActorEvent())).GroupBy(b=>b.role).Select(g=>g.Last())) {
   var definition=ScriptableObject.CreateInstance<NetworkSoundEventDef>(); definition.name="AsumaSound"+binding.role; definition.eventName=binding.eventName; definition.akId=AkSoundEngine.GetIDFromString(binding.eventName); networkSounds[binding.role]=definition;
  }
 }
 public static void Missing(string key) { if(missing.Add(key))Plugin.Instance.Log.LogWarning("ASUMA_MEDIA_MISSING "+key); }
 /// <summary>
 /// Without a binding, Clip uses the role name itself as the clip name.
 /// </summary>
 public static RoleBinding Role(string role)=>Contract.roles?.FirstOrDefault(r=>r.role==role); public static string Clip(string role)=>Role(role)?.clip??role;
 /// <summary>
 /// A duration of zero or less falls back to the caller's value, and Contact reads only the first
 /// contacts entry.
 /// </summary>
 public static float Duration(string role,float fallback)=>Role(role) is RoleBinding r&&r.duration>0?r.duration:fallback; public static float[] Contacts(string role,float[] fallback)=>Role(role)?.contacts??fallback; public static float Contact(string role,float fallback)=>Role(role)?.contacts is float[] c&&c.Length>0?c[0]:fallback;
 public static string Bone(string socket)=>Contract.sockets?.FirstOrDefault(s=>s.role==socket)?.bone;
 /// <summary>
 /// Icons are cached per role, whether loaded from a file or drawn by NativeIcons. A non-square
 /// portrait is centred on a transparent square canvas: a 200x100 image is placed at (0, 50) on a
 /// 200x200 canvas.
 /// </summary>
 public static Sprite Icon(string role){ if(iconCache.TryGetValue(role,out var cached))return cached; var binding=Contract.icons?.FirstOrDefault(i=>i.role==role); if(binding==null)return iconCache[role]=NativeIcons.Make(role); var texture=new Texture2D(2,2); ImageConversion.LoadImage(texture,File.ReadAllBytes(Path.Combine(Assets,binding.file))); texture.wrapMode=TextureWrapMode.Clamp; if(role=="portrait"&&texture.width!=texture.height){int side=Mathf.Max(texture.width,texture.height);var square=new Texture2D(side,side,TextureFormat.RGBA32,false);square.SetPixels(new Color[side*side]);square.SetPixels((side-texture.width)/2,(side-texture.height)/2,texture.width,texture.height,texture.GetPixels());square.Apply();square.wrapMode=TextureWrapMode.Clamp;Object.Destroy(texture);texture=square;} return iconCache[role]=Sprite.Create(texture,new Rect(0,0,texture.width,texture.height),new Vector2(.5f,.5f));}
 public static void Event(CharacterBody body,string role){ if(body)Event(body.gameObject,role); }
 /// <summary>
 /// Runs only on clients. Roles containing "Voice" resolve per body through VoiceVariants, and
 /// other roles try the shared binding first, then the contract event.
 /// </summary>
 public static void Event(GameObject emitter,string role){ if(!NetworkClient.active||!emitter)return; EventBinding binding;if(!role.Contains("Voice"))binding=VoiceVariants.Shared(role)??Contract.events?.FirstOrDefault(e=>e.role==role);else binding=VoiceVariants.Resolve(emitter.GetComponent<CharacterBody>(),role);if(binding==null||string.IsNullOrEmpty(binding.eventName)){Missing("audio:"+role);return;}(emitter.GetComponent<AsumaAudio>()??emitter.AddComponent<AsumaAudio>()).Play(binding); }
 /// <summary>
 /// A temporary emitter carries the sound and is destroyed after the event's duration plus 0.2 s,
 /// so it lasts at least 0.4 s.
 /// </summary>
 public static void EventAt(Vector3 position,string role){ if(!NetworkClient.active)return; var binding=Contract.events?.FirstOrDefault(e=>e.role==role); if(binding==null){Missing("audio:"+role);return;} var emitter=new GameObject("Asuma detached "+role){ transform={position=position}}; Event(emitter,role); Object.Destroy(emitter,Mathf.Max(.2f,binding.duration)+.2f); }
 /// <summary>
 /// Runs only on the server and ignores roles missing from the table without a warning.
 /// </summary>
 public static void Impact(Vector3 position,string role){ if(NetworkServer.active&&networkSounds.TryGetValue(role,out var sound))EffectManager.SimpleSoundEffect(sound.index,position,true); }
 /// <summary>
 /// A requested radius of 3 with a reference radius of 1.5 doubles the prefab's scale, and the
 /// reference is floored at 0.01.
 /// </summary>
 public static GameObject SpawnVfx(string role, Vector3 position, Vector3 direction, float radius, float lifetime) { var binding=Contract.effects?.FirstOrDefault(e=>e.role==role); if(binding==null||!effectBundle){Missing("effect:"+role);return null;} var prefab=effectBundle.LoadAsset<GameObject>(binding.prefab); if(!prefab){Missing("effect-prefab:"+binding.prefab);return null;} var vfx=Object.Instantiate(prefab,position,Quaternion.LookRotation(direction)); vfx.transform.localScale*=radius/Mathf.Max(0.01f,binding.referenceRadius); Object.Destroy(vfx,lifetime); return vfx; }
}
}
