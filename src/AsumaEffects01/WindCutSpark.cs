/*
 * Draws a brief hit spark: a camera-facing flash and six lines that fade over .18 s. AtVictims
 * places these sparks on living enemies near an attacker that lie inside an aim cone.
 */
using System.Collections.Generic;
using RoR2; using UnityEngine;
namespace AsumaEffects01
{ public sealed class WindCutSpark:TimedFx
{LineRenderer[] lines;MeshRenderer flash;float size;
 public static void Spawn(Vector3 at,Vector3 aim,float size){if(!FxKit.Ready)return;var o=new GameObject("Asuma wind cut spark");o.transform.position=at;o.transform.rotation=Quaternion.LookRotation(aim);var s=o.AddComponent<WindCutSpark>();s.life=.18f;s.size=size;s.flash=FxKit.MeshPart(o.transform,"flash",FxKit.Quad,FxKit.SoftAdd);s.lines=new LineRenderer[6];
  for(int i=0;i<s.lines.Length;i++){var l=FxKit.Line(o.transform,"cut",FxKit.CrackleMat,2);float a=i<2?(i==0?35:-35):i*67+13;Vector3 dir=Quaternion.Euler(0,0,a)*Vector3.right;float reach=i<2?.9f:.45f;l.SetPosition(0,-dir*reach*size*(i<2?1:.25f));l.SetPosition(1,dir*reach*size);l.widthMultiplier=(i<2?.06f:.03f)*size;s.lines[i]=l;}}
 protected override void Tick(float t){float e=Env(t,.05f,.7f);var cam=Camera.main;if(cam)flash.transform.rotation=cam.transform.rotation;flash.transform.localScale=Vector3.one*size*Mathf.Lerp(.5f,1.1f,t);FxKit.Paint(flash,new Color(.75f,.93f,1,e*.8f));
  foreach(var l in lines){l.startColor=new Color(.85f,.97f,1,e);l.endColor=new Color(.4f,.8f,1,e*.4f);}}
 public static int AtVictims(CharacterBody attacker,Vector3 aim,float reach,float degrees,float size,int max=4)
 {if(!FxKit.Ready||!attacker)return 0;int n=0;float cos=Mathf.Cos(degrees*.5f*Mathf.Deg2Rad);
  // seen keeps one spark per health component even when an enemy has several hurtboxes.
  var seen=new HashSet<HealthComponent>();foreach(var c in Physics.OverlapSphere(attacker.corePosition,reach,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
  {var h=c.GetComponent<HurtBox>();if(!h||!h.healthComponent||!h.healthComponent.alive||h.teamIndex==attacker.teamComponent.teamIndex||seen.Contains(h.healthComponent))continue;
   // Targets within about .32 of the core skip the angle test.
   Vector3 d=h.transform.position-attacker.corePosition;if(d.sqrMagnitude>.1f&&Vector3.Dot(d.normalized,aim)<cos)continue;
   // Stops after max sparks and returns how many were spawned.
   seen.Add(h.healthComponent);Spawn(c.ClosestPoint(attacker.corePosition+aim*.5f),aim,size);if(++n>=max)break;}return n;}}
}
