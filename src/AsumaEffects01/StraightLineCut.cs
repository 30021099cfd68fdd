/*
 * Straight wind cut effects. StraightLineVisual lays 16 segments across the chord of the front
 * arc, skips any segment that world geometry blocks, animates a wipe, a split, streaks and wisps,
 * and destroys itself at .49 s. StraightLineFx.Gather attaches a charge effect to a hand. Release
 * finds enemies in the window, applies hit-stop, places delayed flashes, shakes the camera and
 * spawns the afterimage and dust line.
 */
using System.Collections.Generic;
using RoR2; using UnityEngine;
namespace AsumaEffects01
{
/// Hitless preview of a straight wind cut: a fast wipe across the cut line, a short hold, then a split into two
/// drifting edges, with speed streaks sliding along the cut and wisps shed while it separates.
public sealed class StraightLineVisual:MonoBehaviour
{private readonly List<Seg> segs=new List<Seg>();private LineRenderer[] streaks;private float[] sx,sLen,sSpeed,sY,sW,sDelay;private readonly List<LineRenderer> wisps=new List<LineRenderer>();private readonly List<Vector3> wispVel=new List<Vector3>();
 /// <summary>
 /// The wipe ends at .04 s, and the split starts at .14 s and completes at .44 s, shortly before
 /// Update destroys the object at .49 s.
 /// </summary>
 private float age,half,depth;private Vector3 forward,right;private const float Wipe=.04f,Hold=.10f,Split=.30f;
 /// <summary>
 /// Must run before the first Update, which indexes streaks, so that Update has streaks to read.
 /// </summary>
 public void Configure(float radius,int worldMask,Vector3 fwd,Vector3 rgt)
 {FxKit.Prepare(AsumaVfx.RuntimeDirectory);
  // With radius 10, depth = 10·cos 75° ≈ 2.59 and half = 10·sin 75° ≈ 9.66.
  forward=fwd; right=rgt;radius=Mathf.Clamp(radius,1f,15f);depth=radius*Mathf.Cos(1.3089969f);
  half=radius*Mathf.Sin(1.3089969f);
  for(int i=0;i<16;i++)
  {float x0=Mathf.Lerp(-half,half,i/16f),x1=Mathf.Lerp(-half,half,(i+1)/16f);Vector3 a=transform.position+forward*depth+right*x0,b=transform.position+forward*depth+right*x1;
   // A segment is dropped if either of its ends is out of sight from the origin, so the cut can
   // show gaps.
   if(Physics.Linecast(transform.position,a,worldMask,QueryTriggerInteraction.Ignore)||Physics.Linecast(transform.position,b,worldMask,QueryTriggerInteraction.Ignore))continue; // never draw through world
   var s=new Seg{a=a,b=b,x0=x0,x1=x1};
   s.band=Make("soft cyan band",FxKit.CutBandMat,a,b,.55f);
   s.glow=Make("cyan glow",FxKit.CutGlow,a,b,.32f);
   s.upper=Make("split upper",FxKit.CutBandMat,a,b,.16f);s.lower=Make("split lower",FxKit.CutBandMat,a,b,.16f);
   s.upperCore=Make("split upper edge",FxKit.CutCore,a,b,.03f);s.lowerCore=Make("split lower edge",FxKit.CutCore,a,b,.03f);
   s.core=Make("razor core",FxKit.CutCore,a,b,.05f);segs.Add(s);}
  // Speed streaks slide along the cut
  streaks=new LineRenderer[16];sx=new float[16];sLen=new float[16];sSpeed=new float[16];sY=new float[16];sW=new float[16];sDelay=new float[16];var taper=new AnimationCurve(new Keyframe(0,.25f),new Keyframe(.12f,1),new Keyframe(1,0));
  for(int i=0;i<16;i++){var l=FxKit.Line(transform,"speed streak",FxKit.StreakMat,2,true);l.widthCurve=taper;l.numCapVertices=0;l.alignment=LineAlignment.View;l.enabled=segs.Count>0;streaks[i]=l;
   // Starts reach up to 1.3·half, so some streaks enter from beyond the right end.
   sx[i]=Random.Range(-half,half*1.3f);sLen[i]=Random.Range(.9f,4.2f);sSpeed[i]=Random.Range(22f,60f);sY[i]=Random.Range(-.2f,.2f);sW[i]=Random.Range(.035f,.09f);sDelay[i]=Random.Range(0f,.05f);}
  for(int i=0;i<18;i++){var m=FxKit.Line(transform,"cut wisp",FxKit.WispMat,3,true);m.enabled=false;wisps.Add(m);wispVel.Add(Vector3.zero);}}
 LineRenderer Make(string name,Material m,Vector3 a,Vector3 b,float width)
 {var l=FxKit.Line(transform,name,m,2,true);l.SetPosition(0,a);l.SetPosition(1,b);l.widthMultiplier=width;l.numCapVertices=0;l.alignment=LineAlignment.View;return l;}
 void Update()
 {age+=Time.deltaTime;
  // s is the split progress: 0 until .14 s, reaching 1 at .44 s.
  float s=Mathf.Clamp01((age-Wipe-Hold)/Split);
  // fade reaches 1 at s=.27, about .22 s, hiding the core, glow, band and streaks.
  float fade=Mathf.SmoothStep(0,1,Mathf.Clamp01(s/.27f));
  // lift jumps to .12 when the split starts, then rises to .80 at s=.5 and .86 at s=1.
  float lift=s>0?.12f+(1-Mathf.Pow(1-Mathf.Clamp01(s/.5f),3))*.62f+s*.12f:0;
  // wipe + afterimage
  float wipe=Mathf.Lerp(half,-half-1,Mathf.Clamp01(age/Wipe));
  foreach(var g in segs)
  {float reveal=Mathf.Clamp01((g.x1-wipe)/.9f),afterimage=Mathf.Clamp01(1-(age-Wipe)/.12f);float bandAlpha=reveal*(1-fade);
   SetColorWidth(g.core,new Color(1,1,1,reveal*(1-fade)),Mathf.Lerp(.05f,.085f,afterimage));
   SetColorWidth(g.glow,new Color(.55f,.88f,1,reveal*(.55f+.45f*afterimage)*(1-fade)),Mathf.Lerp(.32f,.5f,afterimage));
   SetColorWidth(g.band,new Color(.35f,.72f,1,bandAlpha*.9f),.55f*(1-fade*.7f));
   // The split pair moves apart by lift along world up. Their bright edges sit .45·split nearer
   // the middle, and splitGlow decays with (1−s)^.8.
   float splitGlow=s>0?reveal*Mathf.Pow(1-s,.8f):0;float split=Mathf.Lerp(.16f,.06f,s);Vector3 detach=Vector3.up*lift;Vector3 edgeStart=Vector3.up*(lift-split*.45f);
   Place(g.upper,g.a+detach,g.b+detach,new Color(.40f,.78f,1,splitGlow*.95f),split);Place(g.lower,g.a-detach,g.b-detach,new Color(.40f,.78f,1,splitGlow*.95f),split);
   Place(g.upperCore,g.a+edgeStart,g.b+edgeStart,new Color(.95f,1,1,splitGlow),Mathf.Lerp(.035f,.012f,s));Place(g.lowerCore,g.a-edgeStart,g.b-edgeStart,new Color(.95f,1,1,splitGlow),Mathf.Lerp(.035f,.012f,s));
  }
  
  // streaks
  Vector3 head=transform.position+forward*depth;
  for(int i=0;i<streaks.Length;i++)
  {if(!streaks[i].enabled)continue;float u=Mathf.Max(0,age-sDelay[i]);float front=sx[i]-sSpeed[i]*u;
   // Once its tail passes −half, a streak wraps and restarts near +half.
   if(front<-half-sLen[i])front+=2*half+sLen[i];
   float x0=Mathf.Max(front,-half),x1=Mathf.Min(front+sLen[i],half);
   // Alpha is zero if clipping leaves nothing, and each streak fades in over its first .03 s.
   float reveal=Mathf.Clamp01((x0-wipe)/.9f);float alpha=x1>x0?reveal*(1-fade)*Mathf.Clamp01(u/.03f):0;
   float widthY=sY[i]*(1+s*2);
   streaks[i].SetPosition(0,head+right*x0+Vector3.up*widthY);streaks[i].SetPosition(1,head+right*Mathf.Max(x1,x0+.01f)+Vector3.up*widthY);
   streaks[i].widthMultiplier=sW[i];streaks[i].startColor=new Color(.95f,1,1,alpha);streaks[i].endColor=new Color(.5f,.85f,1,0);}
  // wisps while splitting
  if(s>0&&segs.Count>0)for(int i=0;i<wisps.Count;i++)
  {if(!wisps[i].enabled&&Random.value<Time.deltaTime*14)
   {var g=segs[Random.Range(0,segs.Count)];float side=Random.value<.5f?1:-1;
    Vector3 at=Vector3.Lerp(g.a,g.b,Random.value)+Vector3.up*lift*side;wisps[i].enabled=true;wisps[i].SetPosition(2,at);
    wispVel[i]=Vector3.up*side*Random.Range(.6f,1.6f)-right*Random.Range(.5f,2.5f);}}
  for(int i=0;i<wisps.Count;i++)
  {if(!wisps[i].enabled)continue;Vector3 p=wisps[i].GetPosition(2)+wispVel[i]*Time.deltaTime;Vector3 d=wispVel[i].normalized;
   wisps[i].SetPosition(0,p-d*.45f);wisps[i].SetPosition(1,p-d*.2f+Vector3.up*.03f);wisps[i].SetPosition(2,p);wisps[i].widthMultiplier=.03f;float wA=(1-s)*.8f;wisps[i].startColor=new Color(.6f,.88f,1,0);wisps[i].endColor=new Color(.85f,.97f,1,wA);}
  if(age>=.49f)Destroy(gameObject);}
 static void SetColorWidth(LineRenderer l,Color c,float w){l.startColor=l.endColor=c;l.widthMultiplier=w;}
 static void Place(LineRenderer l,Vector3 a,Vector3 b,Color c,float w){l.SetPosition(0,a);l.SetPosition(1,b);SetColorWidth(l,c,w);}
 sealed class Seg{public Vector3 a,b;public float x0,x1;public LineRenderer core,band,glow,upper,lower,upperCore,lowerCore;}
}
/// Charge-up and release effects for the straight wind cut.
public static class StraightLineFx
{public static void Gather(Transform hand,float duration){if(!FxKit.Ready||!hand)return;var o=new GameObject("Asuma wind gather");o.transform.SetParent(hand,false);o.AddComponent<WindGather>().Configure(duration);}
 public static void Release(CharacterBody body,Vector3 origin,Vector3 aim,Vector3 right,float reach,int mask)
 {if(!FxKit.Ready||!body)return;
  // A near-vertical aim has too little horizontal part, so the body's facing is used instead.
  var aimDir=Vector3.ProjectOnPlane(aim,Vector3.up).sqrMagnitude>.01f?Vector3.ProjectOnPlane(aim,Vector3.up).normalized:body.characterDirection.forward;
  var rightDir=Vector3.Cross(Vector3.up,aimDir).normalized;
  float depth=reach*Mathf.Cos(1.3089969f),half=reach*Mathf.Sin(1.3089969f);

  // collect live enemies inside the cut's front arc, then add hit-stop and a delayed cut flash on each
  var hurt=new List<HurtBox>();var seen=new HashSet<HealthComponent>();
  float cos=Mathf.Cos(1.3089969f);
  foreach(var c in Physics.OverlapSphere(body.corePosition,reach,LayerIndex.entityPrecise.mask,QueryTriggerInteraction.Collide))
  {var h=c.GetComponent<HurtBox>();if(!h||!h.healthComponent||!h.healthComponent.alive||h.teamIndex==body.teamComponent.teamIndex||seen.Contains(h.healthComponent))continue;
   // Uses the collider point nearest the core, so a large enemy partly inside the window counts;
   // targets within about .32 skip the angle test.
   Vector3 d=c.ClosestPoint(body.corePosition)-body.corePosition;if(d.sqrMagnitude>.1f&&Vector3.Dot(d.normalized,aimDir)<cos)continue;
   seen.Add(h.healthComponent);hurt.Add(h);} // victims must sit inside the front 150° window
  var vis=DordaLio.Visual.Find(body);if(vis)vis.HitStop(hurt.Count>0?.075f:.04f);
  foreach(var h in hurt){HitStopVictim.Apply(h.healthComponent.body,.075f);
   // The flash sits under the victim but at the cut's origin height, and uses the victim's radius,
   // or .8 when there is no body.
   var d=new GameObject("Asuma delayed cut flash"){transform={position=new Vector3(h.transform.position.x,origin.y,h.transform.position.z)}}.AddComponent<DelayedShing>();
   d.Configure(h.healthComponent.body?h.healthComponent.body.radius:.8f,rightDir);}

  if(body.hasEffectiveAuthority)ShakeEmitter.CreateSimpleShakeEmitter(body.corePosition,new Wave{amplitude=.55f,frequency=22,cycleOffset=0},.2f,25,true);
  Afterimage.Spawn(body,aimDir,rightDir);
  DustLine.Spawn(origin,aimDir,rightDir,depth,half,mask);}
}
}
