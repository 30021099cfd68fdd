/*
 * Base for timed effects: Update advances age, passes Tick age/life clamped to 0–1, and destroys
 * the object once age reaches life.
 */
using UnityEngine;
namespace AsumaEffects01
{ public abstract class TimedFx:MonoBehaviour
{protected float age;protected float life=.3f;
 protected virtual void Tick(float t){}
 void Update(){age+=Time.deltaTime;Tick(Mathf.Clamp01(age/life));if(age>=life)Destroy(gameObject);}
 protected static float Env(float t,float rise,float fall){return Mathf.Clamp01(t/Mathf.Max(.0001f,rise))*Mathf.Clamp01((1-t)/Mathf.Max(.0001f,fall));}}
}
