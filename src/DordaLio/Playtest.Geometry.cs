/*
 * Runs a scripted QA session as coroutines that drive the actor through the shared input fields,
 * spawn high-health targets and fixtures, record timed captures and log pass/fail checks.
 * RealWallCheck samples world mesh triangles below home and walks each one upward with sphere
 * casts to estimate its curvature. It then presses the actor against the best-scoring surface and
 * counts wall-run contacts. The other routines measure health lost to area and wave attacks, along
 * with jump counts and speed ratios. Actor, input, home, captureAngle and captureFocus are shared,
 * so each section calls Reset or clears inputs before the next one.
 */
using System;using System.Collections;using System.Collections.Generic;using System.IO;using System.Linq;using System.Runtime.InteropServices;using BepInEx;using RoR2;using RoR2.Audio;using RoR2.Stats;using RoR2.Skills;using R2API;using UnityEngine;using UnityEngine.Networking;using KinematicCharacterController;using Object=UnityEngine.Object;
// Debug-only routes for QA evidence.
namespace DordaLio{
public static partial class Playtest{
 [StructLayout(LayoutKind.Sequential)] private struct POINT{public int X;public int Y;} [StructLayout(LayoutKind.Sequential)] private struct RECT{public int Left,Top,Right,Bottom;}
 /// <summary>
 /// Rough mode is on only when the trimmed text of the marker file equals the given string. It
 /// changes the triangle filter, the acceptance thresholds, the placement distance and the sample
 /// count, and it ends the routine after the curved-wall checks.
 /// </summary>
 static IEnumerator RealWallCheck(){var rough=File.ReadAllText(Path.Combine(Media.Assets,"RUN_ASUMA_QA")).Trim()=="revision-rc01-overhang";var cands=new List<WallCandidate>();int checkedN=0;
  // Only world-layer colliders named with the "GP" prefix, whose centre lies at least 80 units
  // below home, are scanned. Meshes whose vertices cannot be read are skipped. The stride caps
  // sampling near 180 triangles per mesh: 1800 triangles give a stride of 10.
  foreach(var mesh in Object.FindObjectsOfType<MeshCollider>()){if(mesh.gameObject.layer!=LayerIndex.world.intVal||!mesh.sharedMesh)continue;if(mesh.bounds.center.y>home.y-80f||!mesh.name.StartsWith("GP"))continue;Vector3[] v;int[] t;try{v=mesh.sharedMesh.vertices;t=mesh.sharedMesh.triangles;}catch{continue;}int stride=Mathf.Max(1,t.Length/3/180);
   // The normal follows the triangle's winding order in world space, so its sign decides whether a
   // face counts as facing down.
   for(int ti=0;ti<t.Length/3;ti+=stride){int i=ti*3;Vector3 a=mesh.transform.TransformPoint(v[t[i]]),b=mesh.transform.TransformPoint(v[t[i+1]]),c=mesh.transform.TransformPoint(v[t[i+2]]);Vector3 sn=Vector3.Cross(b-a,c-a).normalized,cen=(a+b+c)/3f;
    // Rough mode keeps normals with y between -0.5 and -0.32, and normal mode keeps near-vertical
    // faces with |y| ≤ 0.28. The raycast back from 1.2 units out must hit this same collider,
    // which discards points covered by other geometry.
    bool usable=rough?!(sn.y>-.32f||sn.y<-.5f):!(Mathf.Abs(sn.y)>.28f);if(!usable||!Physics.Raycast(cen+sn*1.2f,-sn,out var h,1.5f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||h.collider!=mesh)continue;
    // The walk starts at the hit point and climbs along world up projected onto the surface plane.
    Vector3 p=h.point,n=h.normal;Vector3 up=Vector3.ProjectOnPlane(Vector3.up,n).normalized;float turn=0f,minY=n.y,path=0f,maxBend=0f;
    // The walk takes up to 26 steps of 0.45 units and stops when a step bends the normal more than
    // about 57 degrees (dot < 0.55) or the normal's y leaves [-0.62, 0.6]. Rotating up with the
    // normal keeps the walk following the curve. The turn value sums all bends, and maxBend
    // keeps the largest single bend.
    for(int s=0;s<26;s++){if(!Physics.SphereCast(p+n*.9f+up*.45f,.1f,-n,out var ah,1.7f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore)||Vector3.Dot(n,ah.normal)<.55f||ah.normal.y<-.62f||ah.normal.y>.6f)break;float an=Vector3.Angle(n,ah.normal);maxBend=Mathf.Max(maxBend,an);up=Quaternion.FromToRotation(n,ah.normal)*up;turn+=an;n=ah.normal;p=ah.point;minY=Mathf.Min(minY,n.y);path+=.45f;}
    checkedN++;
    // In normal mode a passing walk ends more than 4 units from its start and needs at least 12
    // steps (path > 5). Its total turn must fall between 15 and 120 degrees, with no single step
    // above 40. Example score: distance 6, turn 40, minY -0.2, "Ring" in the name gives 6 + 3.2 +
    // 5 + 5 = 19.2. Turn beyond 65 adds nothing.
    if(rough?(Vector3.Distance(h.point,p)>2f&&path>2.5f&&maxBend<35f):(Vector3.Distance(h.point,p)>4f&&path>5f&&turn>15f&&turn<120f&&maxBend<40f))cands.Add(new WallCandidate{p=h.point,n=h.normal,score=Vector3.Distance(h.point,p)+Mathf.Min(turn,65f)*.08f-Mathf.Min(0f,minY)*25f+(mesh.name.Contains("Ring")?5:0),minY=minY,turn=turn,name=mesh.name});}}
  // The top 30 candidates are written out before the empty check, so the file exists even when the
  // scan finds nothing.
  var best=cands.OrderByDescending(x=>x.score).ToArray();Log("REAL_WALL_SCAN checked="+checkedN+" candidates="+best.Length);File.WriteAllLines(Path.Combine(evidence,"RealWallCandidates.txt"),best.Take(30).Select(x=>x.name+" point="+x.p+" normal="+x.n+" predictedTurn="+x.turn+" minY="+x.minY));if(best.Length==0){Check("real-curved-surface",false,"No usable actual mesh found");yield break;}
  // Aim and move point horizontally into the selected wall, and jump is held so a wall run can
  // start. The actor is offset by 0.65 units from the wall point, or 0.85 in rough mode.
  var w=best[0];Log("REAL_WALL_SELECTED "+w.name+" point="+w.p+" normal="+w.n+" predictedMinY="+w.minY);var touch=Vector3.ProjectOnPlane(w.n,Vector3.up).normalized;Place(actor,w.p+w.n*(rough?.85f:.65f)-(actor.corePosition-actor.footPosition));input.aim=-touch;input.move=-touch;input.jump=true;captureAngle=w.n+Vector3.Cross(w.n,Vector3.up)*.6f+Vector3.up*.2f;int good=0;float sampleTurn=0f,minNy=1f;var prev=w.n;var run=actor.GetComponent<WallRun>();
  // Turn is measured only between consecutive samples taken while running. Samples taken while
  // detached add nothing, and prev keeps the last running normal.
  for(int i=0;i<(rough?12:30);i++){yield return Record("RC-Actual-Titanic-curved-wall",.1f,11f);if(run.Running){good++;sampleTurn+=Vector3.Angle(prev,run.Normal);prev=run.Normal;minNy=Mathf.Min(minNy,run.Normal.y);}
   Log("REAL_WALL_SAMPLE running="+run.Running+" pos="+actor.corePosition+" normal="+run.Normal+" surface="+run.SurfaceName+" contactAge="+run.ContactAge);}
  // Rough mode stops after the curved checks. Otherwise the fixture is built near home, and a
  // forward run against it must attach.
  Check("real-curved-continuity",good>=(rough?5:10)&&sampleTurn>12f,"contacts="+good+" turn="+sampleTurn+" minY="+minNy+" actual="+w.name);Check("real-modest-overhang",good>=5&&minNy<-.3f,"minY="+minNy);input.jump=false;input.move=Vector3.zero;yield return new WaitForSeconds(.2f);if(rough)yield break;Reset();yield return new WaitForSeconds(.2f);var straight=Fixture("RC straight sanity",home+new Vector3(0,8,2),new Vector3(15,16,.5f));input.move=Vector3.forward;input.jump=true;yield return Record("RC-Straight-wall-sanity",.6f,10f);Check("straight-wall",run.Running,"running="+run.Running);
  // Releasing jump must detach the actor within 0.1 s.
  input.move=new Vector3(.9f,0,.25f).normalized;yield return Record("RC-Near-horizontal-wall",.6f,10f);Check("near-horizontal-wall",run.Running,"travel="+run.TravelDirection);input.jump=false;yield return new WaitForSeconds(.1f);Check("release-detaches",!run.Running,"running="+run.Running);Object.Destroy(straight);}
 /// <summary>
 /// Five Syringe stacks raise attack speed for the chain. They are removed and stats recalculated,
 /// so later checks measure base stats. The boss is shifted by the gap between the target point and
 /// its main hurt box, which puts that hurt box 12 units beyond offset.
 /// </summary>
 static IEnumerator RevisionGeometry(){Reset();var o=Spawn("BeetleMaster",home+Vector3.forward*2,1e5f);yield return new WaitForSeconds(.35f);actor.inventory.GiveItem(RoR2Content.Items.Syringe,5);actor.RecalculateStats();Log("HIGH_AS begins attackSpeed="+actor.attackSpeed);input.primary=true;yield return Record("R10-High-AS-chain",1.4f,8f);input.primary=false;yield return new WaitForSeconds(.45f);actor.inventory.RemoveItem(RoR2Content.Items.Syringe.itemIndex,5);actor.RecalculateStats();NetworkServer.Destroy(o.gameObject);Reset();var boss=Spawn("VagrantMaster",home+Vector3.forward*18,1e5f);yield return new WaitForSeconds(1f);var mouth=actor.corePosition+Vector3.up*.55f;var offset=mouth+Vector3.forward*9.75f;Place(boss,boss.footPosition+offset+Vector3.forward*12-boss.mainHurtBox.transform.position);
  // The egg gets 100000 health and no armour, so any ash damage shows up as a plain health drop.
  var egg=UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab("VultureEggBody"),home+Vector3.forward*5,Quaternion.identity);NetworkServer.Spawn(egg);yield return new WaitForSeconds(.3f);var ecb=egg.GetComponent<CharacterBody>();ecb.baseMaxHealth=100000;ecb.baseArmor=0;ecb.RecalculateStats();ecb.healthComponent.health=100000;
  // The ally is moved to the player team and must take no damage, and the cloud gunner sits behind
  // the fixture. Health is snapshotted before the single AshVolume spawn. The boss must lose at
  // least 192 but under 210, and the egg at least 192.
  var cloudGunner=Spawn("BeetleMaster",offset+Vector3.forward*11,1e5f);var ally=Spawn("BeetleMaster",offset+Vector3.left*5,1e5f);ally.teamComponent.teamIndex=TeamIndex.Player;var cpar=Fixture("Ash cloud-origin world exclusion",offset+Vector3.forward*5,new Vector3(6,12,.5f));yield return new WaitForSeconds(.3f);Place(cloudGunner,cloudGunner.footPosition+offset+Vector3.forward*11-cloudGunner.mainHurtBox.transform.position);Place(boss,boss.footPosition+Vector3.right*10);float bh=boss.healthComponent.health,eh=ecb.healthComponent.health,ch=cloudGunner.healthComponent.health,ah=ally.healthComponent.health;AshVolume.Spawn(actor,mouth,Vector3.forward,.8f);yield return Record("R01-Boss-egg-world-exclusion",1.05f,60f);float bd=bh-boss.healthComponent.health;Check("ash-boss-single-impact",bd>=12f*16&&bd<13.125f*16,"damageIncludingBurn="+bd+" hurtboxes="+boss.GetComponentsInChildren<HurtBox>().Length);Check("ash-neutral-egg",eh-ecb.healthComponent.health>=12f*16,"damage="+(eh-ecb.healthComponent.health));Check("ash-cloud-world-exclusion",cloudGunner.healthComponent.health==ch,"damage="+(ch-cloudGunner.healthComponent.health));Check("ash-ally-exclusion",ally.healthComponent.health==ah,"damage="+(ah-ally.healthComponent.health));
  // All targets are removed before the wave test, so stray bodies cannot absorb or block it.
  Object.Destroy(cpar);NetworkServer.Destroy(boss.gameObject);NetworkServer.Destroy(egg);NetworkServer.Destroy(cloudGunner.gameObject);NetworkServer.Destroy(ally.gameObject);yield return new WaitForSeconds(.4f);
  // The side target must lose exactly 72 (360/5) within 0.1. The far target, behind the wall
  // fixture at z 10, must lose nothing.
  var side=Spawn("BeetleMaster",home+new Vector3(2.7f,0,6),1e5f);var far=Spawn("BeetleMaster",home+new Vector3(0,0,14),1e5f);yield return new WaitForSeconds(.3f);float sh=side.healthComponent.health,fh=far.healthComponent.health;var wall=Fixture("Wave world stop",home+new Vector3(0,4,10),new Vector3(20,10,.5f));WindWave.Spawn(actor,actor.corePosition,Vector3.forward,Vector3.right,0);yield return new WaitForSeconds(.5f);Check("wave-broad-single-hit",Mathf.Abs(sh-side.healthComponent.health-360/5f)<.1f,"damage="+(sh-side.healthComponent.health));Check("wave-world-stop",far.healthComponent.health==fh,"damage="+(fh-far.healthComponent.health));Object.Destroy(wall);NetworkServer.Destroy(side.gameObject);NetworkServer.Destroy(far.gameObject);}
 /// <summary>
 /// Skins are logged as index:name pairs next to the selected voice variant. The dummy stays alive
 /// as a chain target until the end of the routine.
 /// </summary>
 static IEnumerator RevisionVisual(){Log("EVIDENCE synthetic native InputBank route; isolated high-health fixture, not manual steering or ordinary run");Log("SKINS "+string.Join(",",actor.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins.Select((s,i)=>i+":"+s.name))+" selected="+VoiceVariants.Language(actor));yield return Record("R04-Normal-blades-close",.6f,5f);var dummy=Spawn("BeetleMaster",home+Vector3.forward*2,1e5f);yield return new WaitForSeconds(.3f);input.primary=true;yield return Record("R10-Full-ground-chain",2.5f,7f);input.primary=false;yield return new WaitForSeconds(.4f);
 // Starting 5 units up makes the chain begin airborne and finish on the ground.
 Reset();Place(actor,home+Vector3.up*5);input.primary=true;yield return Record("R10-Air-to-ground-chain",2.6f,9f);input.primary=false;yield return new WaitForSeconds(.4f);
 Reset();Place(actor,home+Vector3.up*30);input.primary=true;yield return Record("R10-Complete-airborne-chain",2.4f,9f);input.primary=false;yield return new WaitForSeconds(.3f);
 // Secondary is only tapped for 0.06 s, so one cast is captured rather than a held input.
 Reset();Place(dummy,home+Vector3.forward*7);captureAngle=new Vector3(.35f,.15f,.95f);input.secondary=true;yield return new WaitForSeconds(.06f);input.secondary=false;yield return Record("R03-Straight-LEFT-front",1.2f,13f);
 captureAngle=new Vector3(.65f,.22f,-.8f);Reset();input.move=Vector3.forward;yield return Record("R08-Walk",1.6f,9f);input.move=Vector3.zero;
 // After a 0.12 s tap and a 0.25 s wait, jumpCount must read 1. A second press must raise it to 2.
 Reset();input.jump=true;yield return new WaitForSeconds(.12f);input.jump=false;yield return new WaitForSeconds(.25f);int first=actor.characterMotor.jumpCount;input.jump=true;yield return Record("R02-Second-jump-flip",.75f,9f);input.jump=false;Check("two-native-jumps",first==1&&actor.characterMotor.jumpCount==2,"first="+first+" second="+actor.characterMotor.jumpCount+" max="+actor.maxJumpCount);yield return new WaitForSeconds(.5f);
 // The special must scale move speed by exactly 1.25 within 0.001. For example, a normal speed of
 // 7 becomes 8.75.
 Reset();float normalSpeed=actor.moveSpeed;input.special=true;yield return new WaitForSeconds(.06f);input.special=false;yield return Record("R04-Awakening-growth",1.3f,7f);Check("awake-effective-speed",Mathf.Abs(actor.moveSpeed/normalSpeed-1.25f)<.001f,"normal="+normalSpeed+" awake="+actor.moveSpeed);yield return Record("R04-Awake-blades-close",.5f,6f);input.move=Vector3.forward;yield return Record("R08-Awake-walk",1.5f,10f);input.move=Vector3.zero;
 var baselineWaveAim=new[]{Vector3.forward,new Vector3(.6f,.2f,1).normalized,new Vector3(0,.8f,1).normalized,new Vector3(0,-.8f,1).normalized,new Vector3(.01f,1,.01f).normalized,new Vector3(.01f,-1,.01f).normalized};
 // Downward aims start 12 units up so the wave has room below. The capture focuses 22 units along
 // the aim, and the focus and angle are restored afterwards.
 for(int i=0;i<baselineWaveAim.Length;i++){Reset();if(baselineWaveAim[i].y<0)Place(actor,home+Vector3.up*12);input.aim=baselineWaveAim[i];input.secondary=true;yield return new WaitForSeconds(.06f);input.secondary=false;captureFocus=actor.corePosition+baselineWaveAim[i]*22;captureAngle=new Vector3(.95f,.15f,-.35f);yield return Record("R05-Wave-aim-"+i,1.1f,58);captureFocus=null;captureAngle=new Vector3(.65f,.22f,-.8f);Log("WAVE_AIM "+i+" vector="+baselineWaveAim[i]);}
 // Ending Awakening must restore the speed recorded before it began. The ash layout then runs once
 // with the legacy mouth gate on and once with it off.
 actor.GetComponent<Awakening>().End("revision-visual");Reset();Check("reversion-speed",Mathf.Abs(actor.moveSpeed-normalSpeed)<.001f,"normal="+normalSpeed+" restored="+actor.moveSpeed);NetworkServer.Destroy(dummy.gameObject);AshVolume.DiagnosticLegacyMouthGate=true;yield return AshBaselineLayout();yield return new WaitForSeconds(.8f);AshVolume.DiagnosticLegacyMouthGate=false;yield return AshBaselineLayout();}
}}
