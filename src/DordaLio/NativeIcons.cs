/*
 * Draws 128×128 skill icon sprites in code. Each pixel is mapped to [-1,1], and a per-role
 * distance to line segments and circle rings forms the mark. That mark blends a vertical gradient
 * background toward a role tint with a soft edge.
 */
using UnityEngine;
namespace DordaLio {
 internal static class NativeIcons {
  /// <summary>
  /// Distance from p to segment ab: the projection parameter is clamped to [0,1]; for example,
  /// p=(0,1), a=(0,0), b=(0,.5) clamps t to 1, giving .5.
  /// </summary>
  static float Line(Vector2 p,Vector2 a,Vector2 b){var ab=b-a;float t=Mathf.Clamp01(Vector2.Dot(p-a,ab)/ab.sqrMagnitude);return Vector2.Distance(p,a+t*ab);} 
  /// <summary>
  /// Pixel centers map x=0 to about -0.992 and x=127 to 0.992. A mark of 9 leaves a pixel as pure
  /// background.
  /// </summary>
  public static Sprite Make(string role){var texture=new Texture2D(128,128,TextureFormat.RGBA32,false);texture.name="Asuma authored "+role;texture.wrapMode=TextureWrapMode.Clamp;var pixels=new Color[128*128];for(int y=0;y<128;y++)for(int x=0;x<128;x++){Vector2 p=new Vector2((x+.5f)/128*2-1,(y+.5f)/128*2-1);Color metal=role=="utility"?new Color(1f,.62f,.25f):new Color(.72f,.93f,1f);float mark=9;
  // Two parallel diagonal strokes, each with a ring of radius .13 at its lower end; special raises
  // the top ends to .77.
  if(role=="primary"||role=="special"){float peak=role=="special"?.77f:.5f;mark=Mathf.Min(Line(p,new Vector2(-.55f,-.58f),new Vector2(.10f,peak)),Line(p,new Vector2(.05f,-.58f),new Vector2(.65f,peak)));mark=Mathf.Min(mark,Mathf.Abs(Vector2.Distance(p,new Vector2(-.54f,-.53f))-.13f));mark=Mathf.Min(mark,Mathf.Abs(Vector2.Distance(p,new Vector2(.04f,-.53f))-.13f));}
  else if(role=="secondary"||role=="windwave"){float angle=Mathf.Atan2(p.x,p.y+.25f)*Mathf.Rad2Deg;if(Mathf.Abs(angle)<75){var local=p+new Vector2(0,.25f);float dist=local.magnitude;mark=Mathf.Min(Mathf.Abs(dist-.72f),Mathf.Abs(dist-.47f));}}
  else if(role=="utility"){mark=Mathf.Min(Mathf.Abs(Vector2.Distance(p,new Vector2(-.35f,.08f))-.28f),Mathf.Abs(Vector2.Distance(p,new Vector2(.02f,.31f))-.32f));mark=Mathf.Min(mark,Mathf.Abs(Vector2.Distance(p,new Vector2(.38f,.06f))-.27f));mark=Mathf.Min(mark,Line(p,new Vector2(-.18f,-.58f),new Vector2(.08f,-.12f)));mark=Mathf.Min(mark,Line(p,new Vector2(.08f,-.12f),new Vector2(.22f,-.58f)));}
  else{mark=Line(p,new Vector2(.5f,-.75f),new Vector2(.5f,.75f));mark=Mathf.Min(mark,Line(p,new Vector2(-.3f,-.6f),new Vector2(-.3f,.55f)));mark=Mathf.Min(mark,Line(p,new Vector2(-.3f,.55f),new Vector2(-.58f,.2f)));mark=Mathf.Min(mark,Line(p,new Vector2(-.3f,.55f),new Vector2(-.02f,.2f)));}
  // A Chebyshev distance above .92 draws a border about 5 pixels wide.
  float edge=Mathf.Max(Mathf.Abs(p.x),Mathf.Abs(p.y));var background=Color.Lerp(new Color(.035f,.07f,.095f),new Color(.11f,.19f,.23f),(p.y+1)*.5f);if(edge>.92f)background=new Color(.24f,.42f,.46f);
  // A mark at or below .025 is fully tinted, at or above .065 it is background, and .045 gives a
  // half blend.
  pixels[y*128+x]=Color.Lerp(background,metal,1-Mathf.SmoothStep(.025f,.065f,mark));}texture.SetPixels(pixels);texture.Apply();return Sprite.Create(texture,new Rect(0,0,128,128),Vector2.one*.5f);} }
}
