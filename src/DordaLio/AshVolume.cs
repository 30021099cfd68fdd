/*
 * On each sign-in, a profile not yet listed in a text file in the config folder has its old skin
 * choice moved into the Voices slot and its skin reset to 0. After that, the profile name is
 * appended to the file. AshVolume is spawned by the server in front of the mouth, pulled back when
 * world geometry is close. Every peer runs Update for the cloud, ignition cue and explosion sound,
 * while only the server deals damage and destroys the object. Spawn state reaches clients through
 * OnSerialize and OnDeserialize.
 */
#pragma warning disable 618
using System; using System.Collections.Generic; using System.IO; using System.Linq; using System.Reflection; using BepInEx; using R2API;
using RoR2; using RoR2.UI; using UnityEngine; using UnityEngine.Networking; using EntityStates; using TMPro;

namespace DordaLio {
 /// <summary>One-time migration per profile: the old skin choice becomes the Voices choice and the skin resets to 0.</summary>
 public static class VoiceMigration04 {
  /// <summary>
  /// One profile file name per line, appended as each profile migrates.
  /// </summary>
  private static string ListFile { get { return Path.Combine(BepInEx.Paths.ConfigPath,"Tellanix.Asuma.VoiceRowMigrated.txt"); } }
  public static void Install() {
   // Failures are logged so sign-in carries on.
   LocalUserManager.onUserSignIn+=u=>{ try { Migrate(u!=null?u.userProfile:null); } catch(Exception ex){ Plugin.Instance.Log.LogError("ASUMA_VOICE_MIGRATION "+ex); } };
  }
  public static void Migrate(UserProfile profile) {
   if(profile==null||string.IsNullOrEmpty(profile.fileName)) return;
   string[] done=File.Exists(ListFile)?File.ReadAllLines(ListFile):new string[0];
   if(Array.IndexOf(done,profile.fileName)>=0) { Plugin.Instance.Log.LogInfo("ASUMA_VOICE_MIGRATION profile="+profile.fileName+" already migrated"); return; }
   // If the body or its Voices slot isn't resolved, nothing is recorded and the profile is retried
   // on the next sign-in.
   BodyIndex body=BodyCatalog.FindBodyIndex("GarvedexAsumaBody"); int slot=VoiceLoadout.SlotIndex(body); if(body==BodyIndex.None||slot<0) return;
   // Changes a copy of the profile's loadout, which SetLoadout then writes back.
   Loadout old=new Loadout(); profile.CopyLoadout(old); uint oldSkin=old.bodyLoadoutManager.GetSkinIndex(body);
   // Old binary skins: 0 JP/Japanese, 1 EN/English, no matter what a custom skin object at index 1 was named.
   uint variant=oldSkin==(uint)VoiceLoadout.Lang.English?1u:0u;
   // Example: an old skin of 1 gives Voices variant 1 (English); an old skin of 0 or 2 gives
   // variant 0 (Japanese).
   old.bodyLoadoutManager.SetSkinIndex(body,0u); old.bodyLoadoutManager.SetSkillVariant(body,slot,variant);
   // The name is appended only after SetLoadout returns, so a throw there leaves the profile
   // unmarked.
   profile.SetLoadout(old); File.AppendAllText(ListFile,profile.fileName+Environment.NewLine);
   Plugin.Instance.Log.LogInfo("ASUMA_VOICE_MIGRATION profile="+profile.fileName+" oldSkin="+oldSkin+" -> skin 0 + Voices "+(variant==0?"Japanese":"English"));
  }
 }

 /// <summary>Networked burning-ash volume: shows the cloud, ignites after a delay, damages visible targets in its radius on the server, then despawns.</summary>
 public sealed class AshVolume : NetworkBehaviour {
  /// <summary>
  /// Set by BuildPrefab, which must run before any Spawn.
  /// </summary>
  private static GameObject prefab;
  /// <summary>
  /// bornAt and ignitionAt stay 0 until spawn data arrives, and Update's checks keep an unset
  /// instance idle.
  /// </summary>
  private CharacterBody owner; private NetworkInstanceId ownerId; private Vector3 mouth,aim; public Vector3 CapturedMouth { get { return mouth; } } private float radius,damage,ignitionAt,bornAt; public float Radius { get { return radius; } } private bool crit,ignited,ignitionCue; private GameObject cloud;
  // When true, victims also need line of sight from the mouth.
  internal static bool DiagnosticLegacyMouthGate;
  /// <summary>
  /// Only the registered network clone is kept; the temporary source object is destroyed.
  /// </summary>
  public static void BuildPrefab() { var source=new GameObject("AsumaAshSource"); source.AddComponent<NetworkIdentity>(); source.AddComponent<AshVolume>(); prefab=PrefabAPI.InstantiateClone(source,"AsumaBurningAshVolume",true); UnityEngine.Object.Destroy(source); Plugin.NetworkPrefabs.Add(prefab); }
  public static void Spawn(CharacterBody body,Vector3 mouth,Vector3 aim,float ignitionDelay) {
   // Example: with r=6 the center sits 3.9 along the aim. A wall 3 m away moves it to 2.5, and a
   // wall within 0.5 m puts it at the mouth.
   if(!NetworkServer.active)return; float r=Tuning.AshRadius.Value,centerDistance=r*.65f; RaycastHit blocker;
   if(Physics.Raycast(mouth,aim,out blocker,centerDistance+.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)) centerDistance=Mathf.Max(0,blocker.distance-.5f); GameObject volume=UnityEngine.Object.Instantiate(prefab,mouth+aim*centerDistance,Quaternion.LookRotation(aim)); AshVolume v=volume.GetComponent<AshVolume>();
   // Damage and crit are fixed at spawn, so every victim takes the same hit; the fields are set
   // before Spawn so the initial serialize carries them.
   v.owner=body; v.ownerId=body.netId; v.mouth=mouth; v.aim=aim; v.radius=r; v.damage=body.damage*Tuning.AshDamage.Value; v.crit=body.RollCrit(); v.bornAt=Awakening.Now; v.ignitionAt=Awakening.Now+Mathf.Max(.01f,ignitionDelay); NetworkServer.Spawn(volume);
  }
  private void Update() {
   // Start the visible cloud at once, offset by the time already elapsed toward ignition.
   if(!cloud && bornAt>0f && Awakening.Now<ignitionAt+1.1f) cloud=AsumaEffects01.AsumaVfx.BurningAsh(mouth,aim,transform.position,LayerIndex.world.mask,radius,Mathf.Max(0,AsumaEffects01.AsumaVfx.AshIgnition-(ignitionAt-Awakening.Now))).gameObject;
   // The cue fires 0.065 s before ignition; the spark goes to the midpoint of both blade bones, or
   // to the mouth if either bone is missing.
   if(!ignitionCue&&ignitionAt>0f&&Awakening.Now>=ignitionAt-.065f) { ignitionCue=true; Media.EventAt(mouth,"AshIgnition"); var v=Visual.Find(owner); Transform l=v?v.Bone("blade_l"):null,r=v?v.Bone("blade_r"):null; AsumaEffects01.ClinkSpark.Spawn(l&&r?(l.position+r.position)*.5f:mouth); }
   // The explosion sound plays on every peer, but only the server calls Explode.
   if(!ignited&&ignitionAt>0&&Awakening.Now>=ignitionAt) { ignited=true; Media.EventAt(transform.position,"AshExplosion"); if(NetworkServer.active)Explode(); }
   // The server removes the volume 1.5 s after ignition.
   if(NetworkServer.active&&ignited&&Awakening.Now>ignitionAt+1.5f)NetworkServer.Destroy(gameObject);
  }
  /// <summary>
  /// done keeps a target with many colliders from being hit more than once.
  /// </summary>
  private void Explode() { if(!owner) return; var done=new HashSet<HealthComponent>();
   foreach(Collider c in Physics.OverlapSphere(transform.position,radius,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide)){ HurtBox hb=c.GetComponent<HurtBox>(); if(!Combat.Target(hb,owner)||done.Contains(hb.healthComponent))continue; Vector3 victim=c.ClosestPoint(transform.position); bool centerClear=Combat.Visible(transform.position,victim), mouthClear=Combat.Visible(mouth,victim); Combat.Trace?.Invoke("ASH_QUERY victim="+hb.healthComponent.GetInstanceID()+" name="+hb.healthComponent.name+" point="+victim+" center="+transform.position+" mouth="+mouth+" distance="+Vector3.Distance(transform.position,victim)+" centerLOS="+centerClear+" mouthLOS="+mouthClear);
    // Line of sight from the center is always required, and from the mouth only when
    // DiagnosticLegacyMouthGate is set; the push is 400 along the center-to-victim direction.
    if(centerClear&&(!DiagnosticLegacyMouthGate||mouthClear)){ done.Add(hb.healthComponent); Combat.Source="BurningAsh"; Combat.Deal(owner,hb,victim,damage,1f,crit,(victim-transform.position).normalized*400f,true,false,1f,DamageSource.Utility);
     if(NetworkClient.active)AsumaEffects01.AsumaVfx.VictimBurn(hb.healthComponent.transform,1.2f);
    }
   }
   Plugin.Instance.Log.LogInfo("ASUMA_ASH ignition radius="+radius+" victims="+done.Count+" pressAge="+(Awakening.Now-ignitionAt+AsumaEffects01.AsumaVfx.AshIgnition));
  }
  public override bool OnSerialize(NetworkWriter writer,bool initial){ writer.Write(ownerId); writer.Write(transform.position); writer.Write(mouth); writer.Write(aim); writer.Write(radius); writer.Write(bornAt); writer.Write(ignitionAt); return true; }
  /// <summary>
  /// Reads in the same order OnSerialize writes; owner stays null if the owner object isn't present
  /// locally.
  /// </summary>
  public override void OnDeserialize(NetworkReader reader,bool initial){ ownerId=reader.ReadNetworkId(); transform.position=reader.ReadVector3(); mouth=reader.ReadVector3(); aim=reader.ReadVector3(); radius=reader.ReadSingle(); bornAt=reader.ReadSingle(); ignitionAt=reader.ReadSingle(); var o=ClientScene.FindLocalObject(ownerId); owner=o?o.GetComponent<CharacterBody>():null; }
  /// <summary>
  /// The cloud effect is destroyed together with the volume.
  /// </summary>
  private void OnDestroy() { if(cloud)UnityEngine.Object.Destroy(cloud); }
 }
}
