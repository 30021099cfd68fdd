/*
 * Adds named playtest sections to PhaseBSections, each a coroutine that films and logs one
 * behaviour of the character. Each section first resets to a baseline: it ends the awakened state,
 * clears enemies and returns the body to homeA. It then presses skills by raising and lowering
 * flags on the shared test input at timed offsets, and films through ShootA with named camera
 * views. Some sections spawn enemy fans, others act on neutral objects already in the scene. All
 * of them read the static body, input, weapon machine, home point and axes, so those must be set
 * before any section runs.
 */
using AsumaEffects01;
using BepInEx;
using R2API;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace DordaLio
{
  public static partial class Playtest
  {
    private static string evA;
    private static Vector3 fwA;
    private static Vector3 rtA;
    /// <summary>
    /// Set by a section just before a shot that asks for the "Witness" view; witnessLook is the
    /// point that view aims at.
    /// </summary>
    private static Vector3 witnessPos;
    private static Vector3 witnessLook;
    private static Camera camA;
    private static RenderTexture rtTexA;
    private static Texture2D texA;
    public static bool Probing;
    private static CharacterBody bA;
    /// <summary>
    /// Sections drive the character only through this object, raising and lowering its primary,
    /// secondary, utility and special flags and setting its move and aim vectors.
    /// </summary>
    private static TestInput inA;
    private static EntityStateMachine weaponA;
    private static Visual vA;
    /// <summary>
    /// Every section returns the body to this point, or to an offset from it, so each run starts
    /// from the same spot.
    /// </summary>
    private static Vector3 homeA;
    /// <summary>
    /// Raised together with a forward move vector for the sprint runs, and lowered when movement
    /// stops.
    /// </summary>
    private static bool sprintA;
    private static Transform[] poseA;
    private static Quaternion[] prevA;
    private static GameObject poseRigA;
    /// <summary>
    /// Each key is paired with a factory, so every run of a section gets a new coroutine.
    /// </summary>
    private static void RegisterFix01()
    {
      PhaseBSections.Add(new KeyValuePair<string, Func<IEnumerator>>("F2BLADE", BladeFix01));
      PhaseBSections.Add(new KeyValuePair<string, Func<IEnumerator>>("GOUGE", GougeFix01));
      PhaseBSections.Add(new KeyValuePair<string, Func<IEnumerator>>("CLINK", ClinkFix01));
      PhaseBSections.Add(new KeyValuePair<string, Func<IEnumerator>>("STRDIAG", StraightDiagFix01));
    }
    /// <summary>
    /// Spawns five enemies in a fan and waits for them to settle. It then taps secondary and, every
    /// 0.1 s for 0.4 s, logs each new scene-root object's particle renderers, materials and render
    /// modes. Last, it logs the particle renderers found under the enemies.
    /// </summary>
    private static IEnumerator StraightDiagFix01()
    {
      EndAwakeA(); ClearA(); ResetA(homeA);
      var group = FanA(5, 4.5f, 140f, true);
      yield return new WaitForSeconds(2.0f); ResetA(homeA);
      // Snapshots the IDs of root objects only, so anything created by the skill afterwards shows
      // up as a root whose ID is not in this set.
      var before = new HashSet<int>(UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => !t.parent).Select(t => t.gameObject.GetInstanceID()));
      // Game time then advances a fixed 1/30 s per rendered frame, whatever the real frame time.
      // The 0.08 s hold counts as a single tap.
      Time.captureFramerate = 30; inA.secondary = true; yield return new WaitForSeconds(0.08f); inA.secondary = false;
      for (int k = 0; k < 4; k++)
      {
        yield return new WaitForSeconds(0.10f);
        foreach (var c in UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => !t.parent && !before.Contains(t.gameObject.GetInstanceID())))
        {
          var p = c.GetComponentsInChildren<ParticleSystemRenderer>(); var r = c.GetComponentsInChildren<Renderer>();
          // The time label is (k+1)×0.1, so the third pass (k=2) prints 0.3. At most six renderers
          // are listed, and a renderer with no material prints "-".
          LogA("STRDIAG t=" + ((k + 1) * 0.1f).ToString() + " root=" + c.name + " ps=" + p.Length + " renderers=" + string.Join("|", r.Take(6).Select(q => q.name + ":" + (q.sharedMaterial != null ? q.sharedMaterial.name : "-") + (q is ParticleSystemRenderer x ? ":" + x.renderMode.ToString() : ""))));
          // Recording the ID keeps this root from being logged again on later passes.
          before.Add(c.gameObject.GetInstanceID());
        }
      }
      // The Unity bool test on g skips enemies destroyed by the skill.
      foreach (var g in group) if (g) foreach (var p in g.GetComponentsInChildren<ParticleSystemRenderer>()) LogA("STRDIAG child of " + g.name + ": " + p.transform.parent.name + "/" + p.name + " mat=" + (p.sharedMaterial ? p.sharedMaterial.name : "-") + " mode=" + p.renderMode.ToString());
      Time.captureFramerate = 30;
    }
    /// <summary>
    /// Films the blade at rest, in a primary string and while sprinting, in both normal and
    /// awakened form. The paired 30 and 60 fps idle shots both cover about ten frames: 0.34 s at 30
    /// fps gives 10.2, and 0.17 s at 60 fps gives 10.2.
    /// </summary>
    private static IEnumerator BladeFix01()
    {
      EndAwakeA(); ClearA(); ResetA(homeA); yield return new WaitForSeconds(0.6f);
      yield return ShootA("X2_BladeIdle30", 0.34f, 30, 1, new[] { "BladeR", "Blade" });
      yield return ShootA("X2_BladeIdle60", 0.17f, 60, 1, new[] { "BladeR" });
      yield return ShootA("X2_BladeNear30", 0.20f, 30, 1, new[] { "Near", "NearFront" });
      Time.captureFramerate = 30; FanA(3, 2.4f, 70f, true); yield return new WaitForSeconds(1.5f);
      ResetA(homeA);
      // Holds primary from 0.1 s to 2.0 s, so the press spans most of the 2.2 s shot that follows.
      AtA(0.1f, delegate { inA.primary = true; }); AtA(2.0f, delegate { inA.primary = false; });
      yield return ShootA("X2_PrimaryGame", 2.2f, 30, 1, new[] { "Near" }, 2);
      ClearA(); ResetA(homeA); yield return new WaitForSeconds(0.4f);
      // A 0.1 s tap of special followed by a 1.5 s wait is the step that enters the awakened form,
      // which the sword shots below depend on.
      inA.special = true; yield return new WaitForSeconds(0.1f); inA.special = false; yield return new WaitForSeconds(1.5f);
      yield return ShootA("X2_SwordIdle30", 0.34f, 30, 1, new[] { "BladeR", "Near" });
      yield return ShootA("X2_SwordIdle60", 0.17f, 60, 1, new[] { "BladeR" });
      // Starts four units behind home on the forward axis, so the sprint runs toward home.
      Time.captureFramerate = 30; ResetA(homeA - fwA * 4f);
      AtA(0.05f, delegate { inA.move = fwA; sprintA = true; });
      AtA(1.6f, delegate { inA.move = Vector3.zero; sprintA = false; });
      yield return ShootA("X2_SwordSprint", 1.7f, 30, 1, new[] { "Near", "Side" });
      LogA("X2 awake=" + Awakening.Active(bA));
    }
    /// <summary>
    /// Makes sure awakening is active. It then fires secondary twice, aimed 0.1 and 0.2 below the
    /// forward axis, and counts TerrainCut objects after each shot.
    /// </summary>
    private static IEnumerator GougeFix01()
    {
      if (!Awakening.Active(bA))
      {
        ResetA(homeA); inA.special = true; yield return new WaitForSeconds(0.1f); inA.special = false; yield return new WaitForSeconds(1.4f);
      }
      ClearA(); Time.captureFramerate = 30;
      foreach (float down in new[] { 0.1f, 0.2f })
      {
        Place(bA, homeA); weaponA.SetNextStateToMain(); bA.characterDirection.forward = fwA;
        // Subtracting up×down and normalising tilts the aim downward. The stock is raised to at
        // least 2 so secondary can fire on both passes.
        inA.aim = (fwA - Vector3.up * down).normalized; bA.skillLocator.secondary.stock = Mathf.Max(bA.skillLocator.secondary.stock, 2);
        // The camera sits 10 right, 3 ahead and 5 up from home, looking at a point 6 ahead.
        witnessLook = homeA + fwA * 6f; witnessPos = homeA + rtA * 10f + fwA * 3f + Vector3.up * 5f;
        yield return new WaitForSeconds(0.3f); Press(v => inA.secondary = v, 0.05f, 0.08f);
        // Turns the angle into a file-safe label: 0.10 becomes "0p10" and 0.20 becomes "0p20".
        yield return ShootA("W6_Gouge_" + down.ToString("F2").Replace('.', 'p'), 1.3f, 30, 1, new[] { "Witness" });
        // No clear runs between passes, so the second count also includes any cuts from the first
        // pass that still exist.
        LogA("W6 down=" + down + " cuts=" + UnityEngine.Object.FindObjectsOfType<TerrainCut>().Length);
      }
    }
    private static IEnumerator ClinkFix01()
    {
      EndAwakeA(); ClearA(); ResetA(homeA); yield return new WaitForSeconds(0.6f);
      // Lifts the aim by 0.15 before normalising, so the utility fires slightly upward.
      Time.captureFramerate = 30; inA.aim = (fwA + Vector3.up * 0.15f).normalized;
      Press(v => inA.utility = v, 0.05f, 0.08f);
      yield return ShootA("A7_AshClink", 1.25f, 30, 1, new[] { "Near", "NearFront" });
    }
    private static void RegisterPass02()
    {
      PhaseBSections.Add(new KeyValuePair<string, Func<IEnumerator>>("P2BLADE", BladeP2));
      PhaseBSections.Add(new KeyValuePair<string, Func<IEnumerator>>("P2CROSS", CrossP2));
      PhaseBSections.Add(new KeyValuePair<string, Func<IEnumerator>>("P2SCONCE", SconceP2));
      PhaseBSections.Add(new KeyValuePair<string, Func<IEnumerator>>("P2SCAV", ScavP2));
    }
    /// <summary>
    /// Repeats the blade shots over longer spans and adds a view along the blade. It films the
    /// sword in idle, near and sprint shots after tapping special, and ends with awakening turned
    /// off.
    /// </summary>
    private static IEnumerator BladeP2()
    {
      EndAwakeA(); ClearA(); ResetA(homeA); yield return new WaitForSeconds(0.6f);
      yield return ShootA("P2_BladeIdle30", 1.0f, 30, 3, new[] { "BladeR" });
      yield return ShootA("P2_BladeNear30", 0.5f, 30, 3, new[] { "Near", "Blade" });
      yield return ShootA("P2_BladeAlong30", 0.5f, 30, 3, new[] { "BladeAlong" });
      yield return ShootA("P2_IdleGame30", 0.6f, 30, 1, null);
      ResetA(homeA); inA.special = true; yield return new WaitForSeconds(0.1f); inA.special = false; yield return new WaitForSeconds(1.5f);
      yield return ShootA("P2_SwordIdle30", 1.0f, 30, 3, new[] { "BladeR" });
      yield return ShootA("P2_SwordNear30", 0.5f, 30, 3, new[] { "Near" });
      yield return ShootA("P2_SwordAlong30", 0.5f, 30, 3, new[] { "BladeAlong" });
      Time.captureFramerate = 30; ResetA(homeA - fwA * 4f);
      AtA(0.05f, delegate { inA.move = fwA; sprintA = true; });
      AtA(1.6f, delegate { inA.move = Vector3.zero; sprintA = false; });
      yield return ShootA("P2_SwordSprint", 1.7f, 30, 1, new[] { "Side" }, 2);
      EndAwakeA(); Time.captureFramerate = 30;
    }
    /// <summary>
    /// Runs the cross-slash twice, first normal and then awakened. The awakened pass uses a wider
    /// fan (radius 3.2 rather than 2.4) and a shorter primary hold (1.9 s rather than 2.25 s).
    /// </summary>
    private static IEnumerator CrossP2()
    {
      foreach (bool awake in new[] { false, true })
      {
        EndAwakeA(); ClearA(); ResetA(homeA); yield return new WaitForSeconds(0.4f);
        if (awake)
        {
          inA.special = true; yield return new WaitForSeconds(0.1f); inA.special = false;
          yield return new WaitForSeconds(1.4f); ResetA(homeA);
        }
        var group = FanA(5, awake ? 3.2f : 2.4f, 80f, true); yield return new WaitForSeconds(1.5f); ResetA(homeA);
        Time.captureFramerate = 30;
        AtA(0.05f, delegate { inA.primary = true; });
        AtA(awake ? 1.9f : 2.25f, delegate { inA.primary = false; });
        yield return ShootA(awake ? "P2_CrossAwake" : "P2_CrossNormal", awake ? 2.3f : 2.6f, 30, 1, new[] { "Near" }, 2);
        // The live-enemy count skips destroyed bodies through the Unity bool test. The count of
        // CrossSlashX objects is taken across the whole scene.
        LogA("P2CROSS awake=" + awake + " alive=" + group.Count(g => g && g.healthComponent.alive) + " x=" + UnityEngine.Object.FindObjectsOfType<CrossSlashX>().Length);
      }
      EndAwakeA(); ClearA(); Time.captureFramerate = 30;
    }
    /// <summary>
    /// Lists every live neutral body. It prefers bodies named like Sconce, sorted nearest-first,
    /// and falls back to all neutral bodies. Each of five attacks is then used on one target,
    /// logging health and states before and after.
    /// </summary>
    private static IEnumerator SconceP2()
    {
      EndAwakeA(); ResetA(homeA); yield return new WaitForSeconds(0.5f);
      LogA("P2SCONCE scene=" + RoR2.SceneInfo.instance.sceneDef.cachedName);
      var all = UnityEngine.Object.FindObjectsOfType<HealthComponent>().Where(h => h && h.alive && h.body && h.body.teamComponent && h.body.teamComponent.teamIndex == TeamIndex.Neutral).ToList();
      foreach (var h in all)
        LogA("P2SCONCE neutral body=" + h.body.name + " hp=" + h.health.ToString("F0") + "/" + h.fullHealth.ToString("F0") + " at " + (h.transform.position - homeA).ToString("F1") + " hurtboxes=" + (h.body.hurtBoxGroup ? h.body.hurtBoxGroup.hurtBoxes.Length : 0) + " states=" + States(h.gameObject));
      var sconces = all.Where(h => h.body.name.IndexOf("Sconce", StringComparison.OrdinalIgnoreCase) >= 0).OrderBy(h => (h.transform.position - homeA).sqrMagnitude).ToList();
      if (sconces.Count == 0) sconces = all.OrderBy(h => (h.transform.position - homeA).sqrMagnitude).ToList();
      if (sconces.Count == 0) { LogA("P2SCONCE FAIL no neutral objects"); yield break; }
      string[] attacks = { "Primary", "StraightLine", "BurningAsh", "SwordCombo", "WindSlash" };
      for (int k = 0; k < attacks.Length; k++)
      {
        // Chooses targets for attacks 0–4 from indices 0,1,2,1,4 wrapped by the target count. With
        // two sconces that gives targets 0,1,0,1,0.
        var target = sconces[(k == 3 ? 1 : k) % sconces.Count];
        if (!target) continue;
        // SwordCombo and WindSlash need the awakened form, so special is tapped first if it is not
        // already active.
        if (k >= 3 && !Awakening.Active(bA)) { ResetA(homeA); inA.special = true; yield return new WaitForSeconds(0.1f); inA.special = false; yield return new WaitForSeconds(1.4f); }
        var tp = target.body.corePosition; var dir = Vector3.ProjectOnPlane(homeA - tp, Vector3.up);
        // When home lies within about 0.32 units of the target horizontally, the flattened
        // direction is unusable, so the code falls back to the reverse of the forward axis.
        if (dir.sqrMagnitude < 0.1f) dir = -fwA; dir.Normalize();
        // Stands 2.4 units from the target, or 3.2 for BurningAsh, and turns to face it.
        ResetA(GroundA(tp + dir * (k == 2 ? 3.2f : 2.4f))); var face = -dir; bA.characterDirection.forward = face;
        yield return new WaitForSeconds(0.3f);
        // WindSlash is aimed flat, and the other attacks aim straight at the target's core.
        inA.aim = (tp - bA.corePosition).normalized; if (k == 4) inA.aim = Vector3.ProjectOnPlane(inA.aim, Vector3.up).normalized;
        var side = Vector3.Cross(Vector3.up, face).normalized;
        // The camera sits 5 units to the side of the target, 1.5 back toward the character and 2.2
        // up.
        witnessLook = tp + Vector3.up * 0.3f; witnessPos = tp + side * 5f - face * 1.5f + Vector3.up * 2.2f;
        float hp0 = target.health; var st0 = States(target.gameObject);
        if (k == 0) Press(v => inA.primary = v, 0.05f, 0.12f);
        else if (k == 1 || k == 4) Press(v => inA.secondary = v, 0.05f, 0.10f);
        else if (k == 2) Press(v => inA.utility = v, 0.05f, 0.10f);
        else Press(v => inA.primary = v, 0.05f, 0.12f);
        yield return ShootA("P2_Sconce_" + attacks[k], k == 2 ? 2.6f : 1.4f, 30, 3, new[] { "Witness" }, 3);
        yield return new WaitForSeconds(0.5f);
        // The target may have been destroyed, so every read after the attack is guarded by the
        // Unity bool test.
        LogA("P2SCONCE attack=" + attacks[k] + " target=" + (target ? target.body.name : "gone") + " hp " + hp0.ToString("F0") + "->" + (target ? target.health.ToString("F0") : "gone") + " alive=" + (target && target.alive) + " states " + st0 + " -> " + (target ? States(target.gameObject) : "-"));
        yield return ShootA("P2_SconceAfter_" + attacks[k], 0.1f, 30, 1, new[] { "Witness" });
      }
      EndAwakeA(); yield return new WaitForSeconds(4f);
      foreach (var b in RoR2.CharacterBody.readOnlyInstancesList)
        if (b && b != bA) LogA("P2SCONCE body after=" + b.name + " team=" + b.teamComponent.teamIndex + " alive=" + (b.healthComponent && b.healthComponent.alive) + " states=" + States(b.gameObject));
    }
    /// <summary>
    /// Tries to light each sconce by striking it from up to 16 ground spots around it, stopping at
    /// the first spot that lights it. It then polls for up to 20 s for a body named like Scav and
    /// logs the encounter objects.
    /// </summary>
    private static IEnumerator ScavP2()
    {
      EndAwakeA(); ResetA(homeA); yield return new WaitForSeconds(0.5f);
      var sconces = UnityEngine.Object.FindObjectsOfType<HealthComponent>().Where(h => h && h.alive && h.body && h.body.name.IndexOf("Sconce", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
      LogA("P2SCAV sconces=" + sconces.Count);
      foreach (var target in sconces)
      {
        var tp = target.body.corePosition; bool lit = false;
        // Generates sixteen offsets 22.5° apart that alternate between lengths 1.0 and 1.5;
        // doubled below, they become 2 or 3 units. For example, i=1 gives 22.5° at 3 units.
        foreach (var off in Enumerable.Range(0, 16).Select(i => Quaternion.AngleAxis(i * 22.5f, Vector3.up) * Vector3.forward * (i % 2 == 0 ? 1.0f : 1.5f)))
        {
          var pos = GroundA(tp + off * 2.0f);
          // Skips spots whose ground height differs by more than 1.6 from the sconce's feet.
          if (Mathf.Abs(pos.y - target.body.footPosition.y) > 1.6f) continue;
          ResetA(pos); bA.characterDirection.forward = -off.normalized; yield return new WaitForSeconds(0.25f);
          inA.aim = (tp - bA.corePosition).normalized; Press(v => inA.primary = v, 0.05f, 0.12f);
          yield return new WaitForSeconds(0.9f);
          // "Active" is also a substring of "Inactive", so both checks are needed.
          lit = States(target.gameObject).Contains("Active") && !States(target.gameObject).Contains("Inactive");
          if (lit) break;
        }
        LogA("P2SCAV sconce at " + (tp - homeA).ToString("F0") + " lit=" + lit + " states=" + States(target.gameObject));
      }
      ResetA(homeA);
      // Polls once per second; the failure line prints after the twentieth wait.
      for (int i = 0; i < 20; i++)
      {
        yield return new WaitForSeconds(1.0f);
        var scav = RoR2.CharacterBody.readOnlyInstancesList.Where(b => b && b.name.IndexOf("Scav", StringComparison.OrdinalIgnoreCase) >= 0).ToList();
        if (scav.Count > 0) { LogA("P2SCAV scavenger spawned after " + (i + 1) + " s: " + string.Join(",", scav.Select(b => b.name + "@" + (b.corePosition - homeA).ToString("F0")))); break; }
        if (i == 19) LogA("P2SCAV no scavenger within 20 s");
      }
      foreach (var b in RoR2.CharacterBody.readOnlyInstancesList)
        if (b && b != bA) LogA("P2SCAV body after=" + b.name + " team=" + b.teamComponent.teamIndex + " states=" + States(b.gameObject));
      foreach (var o in UnityEngine.Object.FindObjectsOfType<RoR2.ScriptedCombatEncounter>()) LogA("P2SCAV encounter " + o.name + " spawned=" + o.hasSpawnedServer);
    }
    /// <summary>
    /// Win32 calls for moving and reading the cursor and for reading a window's rectangle.
    /// </summary>
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool SetCursorPos(int x, int y);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetCursorPos(out POINT p);
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern System.IntPtr GetActiveWindow();
    [System.Runtime.InteropServices.DllImport("user32.dll")]
    private static extern bool GetWindowRect(System.IntPtr h, out RECT r);
    private static CharacterBody actor;
    private static TestInput input;
    private static EntityStateMachine weapon;
    private static Vector3 home;
    private static string evidence;
    private static int frame;
    private static float captureStart;
    private static bool rearCamera;
    private static Vector3? captureFocus;
  }
}
