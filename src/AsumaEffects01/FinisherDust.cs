/*
 * Spawns a short ground dust burst over .62 s. Nine camera-facing puffs are thrown outward along
 * the surface, favouring the aim direction, above a flat disc that widens. Tick moves, grows and
 * fades them.
 */
using RoR2; using UnityEngine;
namespace AsumaEffects01
{ public sealed class FinisherDust:TimedFx
{MeshRenderer[] puffs;Vector3[] drift;float[] size;MeshRenderer disc;float scale;Vector3 up;
 public static void Spawn(Vector3 at,Vector3 normal,Vector3 aim,float scale){if(!FxKit.Ready)return;var o=new GameObject("Asuma finisher dust");o.transform.position=at+normal*.08f;var d=o.AddComponent<FinisherDust>();d.life=.62f;d.scale=scale;d.up=normal;
  // flatten aim onto the surface plane so the wake reads along the ground
  var fwd=Vector3.ProjectOnPlane(aim,normal);if(fwd.sqrMagnitude<.001f)fwd=Vector3.ProjectOnPlane(Vector3.forward,normal);fwd.Normalize();
  d.puffs=new MeshRenderer[9];d.drift=new Vector3[9];d.size=new float[9];
  // Puffs sit 40° apart around the normal with ±12° jitter. head is .75 for puffs pointing
  // sideways or back, and up to 1.45 for one pointing straight along fwd.
  for(int i=0;i<9;i++){var dir=Quaternion.AngleAxis(i/9f*360+Random.Range(-12f,12f),normal)*fwd;var head=.75f+.7f*Mathf.Max(0,Vector3.Dot(dir,fwd)); // forward bias
   d.puffs[i]=FxKit.MeshPart(o.transform,"puff",FxKit.Quad,FxKit.DustMat);d.puffs[i].transform.localPosition=dir*.35f*scale;d.drift[i]=(dir*Random.Range(2.6f,3.6f)*head+normal*Random.Range(.4f,.9f))*scale;d.size[i]=Random.Range(1,1.45f)*scale;}
  d.disc=FxKit.MeshPart(o.transform,"scour",FxKit.Disc,FxKit.DustMat);d.disc.transform.rotation=Quaternion.FromToRotation(Vector3.up,normal);}
 /// <summary>
 /// Env reaches full opacity at t=.08 and starts falling at t=.25.
 /// </summary>
 protected override void Tick(float t){var cam=Camera.main;float e=Env(t,.08f,.75f);float f=1-t;
  // Drift is scaled by (1−t)², so at t=.5 the puffs move at a quarter of their speed.
  for(int i=0;i<puffs.Length;i++){var p=puffs[i];if(cam)p.transform.rotation=cam.transform.rotation;p.transform.position+=drift[i]*Time.deltaTime*f*f;p.transform.localScale=Vector3.one*size[i]*Mathf.Lerp(.55f,1.6f,1-(1-t)*(1-t));FxKit.Paint(p,new Color(.8f,.72f,.58f,e*.85f));}
  disc.transform.localScale=Vector3.one*scale*Mathf.Lerp(.6f,2,1-(1-t)*(1-t));FxKit.Paint(disc,new Color(.82f,.74f,.6f,e*.35f));}}
}
