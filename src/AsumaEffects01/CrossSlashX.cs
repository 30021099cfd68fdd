/*
 * Draws an X of two crossed arc strokes, a camera-facing flash and two line sparks under one
 * object scaled from the radius. Spawn builds it and may add ground dust. Tick then drives scale,
 * arc offsets and colours from age through draw, hold and clear phases.
 */
using RoR2; using UnityEngine;
namespace AsumaEffects01
{ public sealed class CrossSlashX:TimedFx
{MeshRenderer[] add,blend,glow;Transform[] offs;Vector3 baseScale;MeshRenderer flash;LineRenderer[] star;float starLen;const float Draw=.05f,Hold=.12f;
 /// <summary>
 /// life is set here, before the first Update reads it: .48 s when awakened, otherwise .42 s.
 /// </summary>
 public static void Spawn(Vector3 centre,Vector3 aim,float radius,bool awakened,bool connected=false){if(!FxKit.Ready)return;var o=new GameObject("Asuma cross slash X");o.transform.position=centre;o.transform.rotation=Quaternion.LookRotation(aim);var c=o.AddComponent<CrossSlashX>();c.life=awakened?.48f:.42f;c.baseScale=Vector3.one*radius*1.15f;c.add=new MeshRenderer[2];c.blend=new MeshRenderer[2];c.glow=new MeshRenderer[2];c.offs=new Transform[2];
 // Strokes tilt ±48°, and each arc hangs one unit below its pivot under an extra child, so Tick
 // can slide that child sideways without undoing the tilt.
 for(int i=0;i<2;i++){var s=new GameObject("stroke "+i).transform;s.SetParent(o.transform,false);s.localRotation=Quaternion.Euler(0,0,i==0?48:-48);var x=new GameObject("arc centre").transform;x.SetParent(s,false);x.localPosition=new Vector3(0,-1,0);c.offs[i]=x;c.glow[i]=FxKit.MeshPart(x,"arc glow",FxKit.ArcSoftWide,FxKit.ChainBody);c.blend[i]=FxKit.MeshPart(x,"arc body",FxKit.ArcSoftBody,FxKit.ChainBody);c.add[i]=FxKit.MeshPart(x,"arc edge",FxKit.ArcSoftEdge,FxKit.ChainGlow);}
 c.flash=FxKit.MeshPart(o.transform,"cross spark flash",FxKit.Quad,FxKit.SoftAdd);c.star=new LineRenderer[2];c.starLen=connected?1f:.75f;for(int k=0;k<2;k++){var l=FxKit.Line(o.transform,"cross spark",FxKit.CrackleMat,3);l.numCapVertices=0;l.widthCurve=new AnimationCurve(new Keyframe(0,0),new Keyframe(.5f,1),new Keyframe(1,0));c.star[k]=l;}o.transform.localScale=c.baseScale*.9f;
 if(Physics.Raycast(centre+Vector3.up*.5f,Vector3.down,out var hit,awakened?5f:4f,LayerIndex.world.mask,QueryTriggerInteraction.Ignore))FinisherDust.Spawn(hit.point,hit.normal,aim,awakened?1.5f:1f);} // the X makes contact with the ground
 /// <summary>
 /// Draw ends at .05 s and clear runs from .17 s to the end of life. alpha dims by up to 55% with
 /// clear² and drops to zero over the last 45% of clear; beat brightens the edge 12% from .05 to
 /// .17 s.
 /// </summary>
 protected override void Tick(float t){float a=age;float draw=Mathf.Clamp01(a/Draw),clear=Mathf.Clamp01((a-Draw-Hold)/Mathf.Max(.01f,life-Draw-Hold));float alpha=draw*(1-clear*clear*.55f)*(1-Mathf.Clamp01((clear-.55f)/.45f));float beat=a>Draw&&a<.17f?1.12f:1;transform.localScale=baseScale*Mathf.Lerp(.9f,1.04f,draw)*Mathf.Lerp(1,1.08f,clear);
  // stretch eases from 0 to 1 as clear grows, sliding both arc centres up to .30 sideways.
  float stretch=1-Mathf.Pow(1-clear,2.2f);for(int i=0;i<2;i++){float s=i==0?1:-1;offs[i].localPosition=new Vector3(.30f*stretch,-1,0);var p=new Vector4(1.6f,1,-a*4*s,0);FxKit.Paint(glow[i],new Color(FxKit.Blue.r,FxKit.Blue.g,FxKit.Blue.b,.45f*alpha),p);FxKit.Paint(blend[i],new Color(.10f,.4f,1,alpha),p);FxKit.Paint(add[i],new Color(Mathf.Min(1,.62f*beat),Mathf.Min(1,.9f*beat),1,alpha),p);}
 // four-way star: instant streak for first frames, then brief trailing spark decay
 float flashAge=Mathf.Clamp01(a/.03f)*(1-Mathf.Clamp01((a-Draw-.06f)/Hold));var cam=Camera.main;if(cam)flash.transform.rotation=cam.transform.rotation;flash.transform.localScale=Vector3.one*Mathf.Lerp(.28f,.46f,Mathf.Clamp01(a/.17f))*starLen;FxKit.Paint(flash,new Color(.8f,.95f,1,flashAge*.6f));for(int k=0;k<2;k++){Vector3 arm=(k==0?Vector3.right:Vector3.up)*starLen*Mathf.Lerp(.28f,.48f,Mathf.Clamp01(a/.17f))*(k==0?1.25f:1);star[k].SetPosition(0,-arm);star[k].SetPosition(1,Vector3.zero);star[k].SetPosition(2,arm);star[k].widthMultiplier=.05f*starLen;star[k].endColor=star[k].startColor=new Color(.95f,1,1,flashAge);}}}
}
