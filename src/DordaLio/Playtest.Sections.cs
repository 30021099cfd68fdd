/*
 * Runs a scripted self-test that exercises the character's movement, attacks and abilities, and
 * records what happens. The phase A coroutine reads which sections to run, logs the screen,
 * physics, body and ground settings, and then levels the camera to get the horizontal axes fwA and
 * rtA. Each requested section then resets the body, spawns dummies and drives input flags on inA
 * on a timeline set by AtA and Press. It captures through ShootA or WindowA and logs the health
 * the dummies lost. Init hooks the player controller's Update and FixedUpdate so that the scripted
 * input is applied after the game's own handling, and Register appends later sections to
 * PhaseBSections.
 */
using EntityStates;
using R2API;
using RoR2;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DordaLio
{
    // Scripted self-test, enabled by a RUN_ASUMA_QA file in the mod assets.
    // Scripted input reaches the player's body through its TestInput.
    public static partial class Playtest
    {
        // Phase A: RUN_ASUMA_SECTIONS in the mod assets (comma list) selects
        // which sections this run captures.
        static IEnumerator PhaseAFixtureA()
        {
            // This default list is used when no selection file exists. HUD2, WALL2 and the
            // registered later sections run only when the file names them.
            string secs = "PERF,JUMP,PRIMARY,STRAIGHT,ASH,AWAKEN,WAVE,WALL";
            string sf = Path.Combine(Media.Assets, "RUN_ASUMA_SECTIONS");
            // Only the ends of the whole text are trimmed. A space after a comma becomes part of
            // the next name, so that name matches no section.
            if (File.Exists(sf)) secs = File.ReadAllText(sf).Trim();
            // Sections always run in the order the code checks them, not the order of the list,
            // and a repeated name has no extra effect.
            var setA = new HashSet<string>(secs.Split(','));

            // The frame cap and vsync are saved here so that PERF and the finally block can put
            // them back.
            int cap = Application.targetFrameRate; int vsync = QualitySettings.vSyncCount;
            LogA("START sections=" + secs + " screen=" + Screen.width + "x" + Screen.height
                + " mode=" + Screen.fullScreenMode + " targetFrameRate=" + cap + " vsync=" + vsync
                + " fixedDt=" + Time.fixedDeltaTime + " gravity=" + Physics.gravity
                + " scene=" + RoR2.SceneInfo.instance.sceneDef.cachedName
                + " dll=" + typeof(Playtest).Assembly.Location);
            // Each clip lookup is skipped when vA is null and logs "-" instead.
            LogA("BODY jumpPower=" + bA.jumpPower + " maxJumps=" + bA.maxJumpCount
                + " moveSpeed=" + bA.moveSpeed + " clipFall wrap=" + ((vA != null && vA.Player[Media.Clip("Air_Fall")] != null) ? vA.Player[Media.Clip("Air_Fall")].wrapMode + " len=" + vA.Player[Media.Clip("Air_Fall")].length : "-")
                + " AirIdle len=" + ((vA != null && vA.Player["AirIdle"] != null) ? vA.Player["AirIdle"].length.ToString(IC) + " wrap=" + vA.Player["AirIdle"].wrapMode : "-")
                + " DoubleJump len=" + ((vA != null && vA.Player["DoubleJump"] != null) ? vA.Player["DoubleJump"].length.ToString(IC) : "-"));
            // This samples the ground height at home and 6 m along the four world axes, which are
            // not the camera axes. Each value is the height relative to homeA.y, so 0.50 means the
            // ground there is half a metre higher.
            var dys = new List<string>();
            foreach (var d in new Vector3[] { Vector3.zero, Vector3.forward * 6f, Vector3.back * 6f, Vector3.left * 6f, Vector3.right * 6f })
                dys.Add((GroundA(homeA + d).y - homeA.y).ToString("F2", IC));
            LogA("GROUND dy 0/f/b/l/r(6m)=" + string.Join(",", dys));

            // The finally block restores the frame-rate settings whenever the try block is left,
            // including when a section throws.
            try
            {
                CameraPitchA(15f);
                // The camera gets 0.6 s to settle at the new pitch before its forward vector is
                // read.
                yield return new WaitForSeconds(0.6f);
                var cam = UnityEngine.Object.FindObjectOfType<CameraRigController>();
                // The camera's forward is flattened onto the ground plane. For example, (0, -0.26,
                // 0.97) becomes (0, 0, 1), and then rtA = up × fwA = (1, 0, 0), which is the
                // right-hand side in Unity's left-handed axes.
                fwA = Vector3.ProjectOnPlane(cam.sceneCam.transform.forward, Vector3.up).normalized;
                rtA = Vector3.Cross(Vector3.up, fwA);
                inA.aim = fwA;
                // Pitch comes from -asin(forward.y). A forward.y of -0.259 logs 15.0 degrees,
                // which matches the pitch requested above.
                LogA("CAMERA fov=" + cam.sceneCam.fieldOfView + " forward=" + cam.sceneCam.transform.forward.ToString("F3")
                    + " pitchDeg=" + (-Mathf.Asin(cam.sceneCam.transform.forward.y) * Mathf.Rad2Deg).ToString("F1", IC)
                    + " offset=" + (cam.sceneCam.transform.position - bA.corePosition).ToString("F2")
                    + " hud=" + (UnityEngine.Object.FindObjectOfType<RoR2.UI.HUD>() != null));

                // ----- PERF: uncapped frame rate, a crowd of dummies, Awakening,
                // then secondary spam with a burning ash press on top.
                if (setA.Contains("PERF"))
                {
                    // With capture frame rate 0, target -1 and vsync off, only the hardware limits
                    // the frame rate while this section runs.
                    Time.captureFramerate = 0; Application.targetFrameRate = -1; QualitySettings.vSyncCount = 0;
                    ClearA(); ResetA(homeA);
                    // refs keeps every spawned dummy so that HealthLostA can total the crowd's
                    // damage after the spam.
                    var refs = new List<RoR2.CharacterBody>();
                    refs.AddRange(FanA(4, 7f, 70f, true));
                    refs.AddRange(FanA(3, 12f, 40f, true));
                    yield return new WaitForSeconds(2f);
                    yield return WindowA("Idle", 2f);
                    // Awaken in combat, then spam the secondary.
                    ResetA(homeA);
                    // Special is tapped for 0.1 s, and the 1.3 s wait lets Awakening start before
                    // its state and the swapped secondary are logged.
                    inA.special = true; yield return new WaitForSeconds(0.1f); inA.special = false;
                    yield return new WaitForSeconds(1.3f);
                    LogA("PERF awakened=" + Awakening.Active(bA) + " secondary=" + bA.skillLocator.secondary.skillDef.skillName
                        + " stock=" + bA.skillLocator.secondary.stock);
                    bool spamming = true;
                    // The lambda reads the local spamming, so setting it false below stops SpamA
                    // at its next loop check. SpamA runs as its own coroutine, in parallel with
                    // the capture window.
                    Plugin.Instance.StartCoroutine(SpamA(() => spamming));
                    // AtA times are relative to now. Utility is held from 1.0 s to 2.6 s, which
                    // falls inside the 8 s window that starts next.
                    AtA(1.0f, () => { inA.utility = true; });  // burn ash
                    AtA(2.6f, () => { inA.utility = false; });
                    yield return WindowA("FlyingSwallow_Spam_Ash", 8f, () => Awakening.Active(bA));
                    spamming = false;
                    // One SpamA cycle lasts 0.38 s, so waiting 0.5 s lets the last press finish
                    // before the stocks are read.
                    yield return new WaitForSeconds(0.5f);
                    LogA("PERF after spam stock=" + bA.skillLocator.secondary.stock
                        + " utilityStock=" + bA.skillLocator.utility.stock
                        + " crowdHealthLost=" + HealthLostA(refs).ToString("F0", IC));
                    // This restores the cap and vsync. The capture frame rate stays 0 until it is
                    // set to 30 before PRIMARY.
                    EndAwakeA(); Application.targetFrameRate = cap; QualitySettings.vSyncCount = vsync;
                    ClearA(); yield return new WaitForSeconds(1f);
                }

                // ----- JUMP: exactly one jump (record the Air_Fall window), then
                // an intentional second jump (DoubleJump clip replayed), then a
                // deterministic ledge walk-off observing the long-fall wrap.
                if (setA.Contains("JUMP"))
                {
                    ClearA(); ResetA(homeA);
                    yield return new WaitForSeconds(1f);
                    // The first press is timed to start 0.1 s in and to end before the 0.58 s
                    // press below, so that the second press arrives mid-air.
                    Press(b => inA.jump = b, 0.1f, 0.1f);
                    yield return ShootA("J1_SingleJump", 1.7f, 60, 1, new[] { "Side" }, 1);
                    ResetA(homeA); yield return new WaitForSeconds(1f);
                    Press(b => inA.jump = b, 0.1f, 0.1f);
                    Press(b => inA.jump = b, 0.58f, 0.1f);  // in-air press
                    yield return ShootA("J2_DoubleJump", 2.6f, 60, 1, new[] { "Side" }, 1);
                    ResetA(homeA); yield return new WaitForSeconds(0.5f);
                    // LookRotation(fwA) lines the box's depth up with fwA. The box is 6 m deep and
                    // centred 1.5 m behind home, so its top at 30 m runs from 4.5 m behind home to
                    // 1.5 m in front of it. The body starts 3 m from the front edge.
                    var ledge = BoxA("Pass01A ledge", homeA + Vector3.up * 30f - fwA * 1.5f + Vector3.down * 0.5f, Quaternion.LookRotation(fwA), new Vector3(6f, 1f, 6f));
                    ResetA(homeA + Vector3.up * 30f - fwA * 1.5f);
                    yield return new WaitForSeconds(0.8f);
                    // After 0.8 s the body should be standing on the ledge. This logs whether it
                    // is before the walk-off.
                    LogA("LEDGE grounded=" + bA.characterMotor.isGrounded + " foot=" + (bA.footPosition - homeA).ToString("F2"));
                    // The body walks forward from 0.1 s to 0.75 s, about 0.65 s, which is enough
                    // to cross the 3 m to the edge and drop roughly 30 m during the 3.2 s capture.
                    AtA(0.1f, () => { inA.move = fwA; });
                    AtA(0.75f, () => { inA.move = Vector3.zero; });
                    yield return ShootA("J3_LedgeLongFall", 3.2f, 60, 1, new[] { "SideFar" }, 1);
                    // The ledge is removed so that later sections cannot collide with it.
                    UnityEngine.Object.Destroy(ledge);
                    LogA("LEDGE landed foot=" + (bA.footPosition - homeA).ToString("F2") + " grounded=" + bA.characterMotor.isGrounded);
                }

                // ----- PRIMARY: idle blade, a ground chain into a close fan of
                // dummies, then an air chain.
                Time.captureFramerate = 30;
                // The capture frame rate of 30 set just above stays in force for every later
                // section, whether or not PRIMARY runs. Game time then advances 1/30 s per
                // rendered frame until the finally block resets it.
                if (setA.Contains("PRIMARY"))
                {
                    ClearA(); ResetA(homeA);
                    yield return new WaitForSeconds(0.5f);
                    yield return ShootA("P0_BladeIdle", 0.5f, 30, 5, new[] { "Near", "NearFront", "Blade", "BladeR" }, 5);
                    // near keeps the fan spawned close to home so that the ground chain's damage
                    // can be totalled.
                    var near = FanA(3, 2.4f, 70f, true);
                    yield return new WaitForSeconds(2f);
                    ResetA(homeA);
                    // Primary is held from 0.1 s to 2.9 s, inside the 3.3 s capture, so the chain
                    // can continue for as long as the button stays down.
                    AtA(0.1f, () => { inA.primary = true; });
                    AtA(2.9f, () => { inA.primary = false; });
                    yield return ShootA("P1_GroundChain", 3.3f, 30, 1, new[] { "Near", "Blade" }, 1);
                    LogA("P1 healthLost=" + HealthLostA(near).ToString("F0", IC));
                    // Air chain from 16 m up.
                    ResetA(homeA + Vector3.up * 16f); yield return null;
                    // Resetting to 16 m up and waiting one frame puts the body in the air before
                    // primary is held from 0.05 s.
                    AtA(0.05f, () => { inA.primary = true; });
                    AtA(2.5f, () => { inA.primary = false; });
                    yield return ShootA("P2_AirChain", 2.6f, 30, 1, new[] { "Side" }, 3);
                }

                // ----- STRAIGHT: secondary on the ground into a 5-dummy fan,
                // then from the air.
                if (setA.Contains("STRAIGHT"))
                {
                    ClearA(); ResetA(homeA);
                    var row = FanA(5, 4.5f, 140f, true);
                    yield return new WaitForSeconds(2f);
                    ResetA(homeA);
                    Press(b => inA.secondary = b, 0.1f, 0.08f);
                    yield return ShootA("S1_Ground", 1.5f, 30, 1, new[] { "Side", "NearFront", "High" }, 1);
                    // hitCount counts only bodies that still exist and are below max health. A
                    // destroyed dummy counts in neither total.
                    LogA("S1 groupHealthLost=" + HealthLostA(row).ToString("F0", IC) + " hitCount=" + row.Count(e => e && e.healthComponent.health < e.maxHealth));
                    yield return new WaitForSeconds(0.5f);
                    // The one-frame wait lets the reset to 12 m take effect before the air press
                    // is scheduled.
                    ResetA(homeA + Vector3.up * 12f); yield return null;
                    Press(b => inA.secondary = b, 0.05f, 0.08f);
                    yield return ShootA("S2_Air", 1.4f, 30, 1, new[] { "Side", "NearFront" }, 2);
                }

                // ----- ASH: burning ash aimed slightly upward at a dummy fan.
                if (setA.Contains("ASH"))
                {
                    ClearA(); ResetA(homeA);
                    FanA(3, 9f, 50f, true);
                    yield return new WaitForSeconds(2f);
                    ResetA(homeA);
                    // Adding 0.15 up before normalizing raises the aim by about 8.5 degrees (atan
                    // 0.15).
                    inA.aim = (fwA + Vector3.up * 0.15f).normalized;
                    Press(b => inA.utility = b, 0.1f, 0.08f);
                    yield return ShootA("A6_BurningAsh", 3f, 30, 1, new[] { "High" }, 3);
                }

                // ----- AWAKEN: activation, HUD buff, sprint and awakened primary.
                if (setA.Contains("AWAKEN"))
                {
                    ClearA(); ResetA(homeA);
                    yield return new WaitForSeconds(0.5f);
                    Press(b => inA.special = b, 0.1f, 0.08f);
                    yield return ShootA("F1_Awakening", 1.8f, 30, 1, new[] { "Near", "NearFront" }, 2);
                    // Reading Remaining requires an Awakening component on the body.
                    LogA("AWAKE active=" + Awakening.Active(bA) + " remaining=" + bA.GetComponent<Awakening>().Remaining.ToString("F1", IC) + " secondary=" + bA.skillLocator.secondary.skillDef.skillName);
                    yield return ShootA("F2_AwakeIdle", 1.2f, 30, 3, new[] { "Near", "Blade", "BladeR" }, 3);
                    yield return ShootA("H1_HUD", 0.1f, 30, 1, null, 1);
                    // This lists every buff definition the body currently has and skips null
                    // catalog entries.
                    LogA("HUD buffs=" + string.Join(",", RoR2.BuffCatalog.buffDefs.Where(d => d && bA.HasBuff(d)).Select(d => d.name)) + " remaining=" + bA.GetComponent<Awakening>().Remaining.ToString("F1", IC));
                    // Starting 4 m behind home makes the roughly 1.85 s sprint run through the
                    // spot the cameras frame.
                    ResetA(homeA - fwA * 4f);
                    AtA(0.05f, () => { inA.move = fwA; sprintA = true; });
                    AtA(1.9f, () => { inA.move = Vector3.zero; sprintA = false; });
                    // sprintA is switched on and off together with the move vector, so sprint
                    // lasts only while the body walks.
                    yield return ShootA("F3_AwakeSprint", 2f, 30, 1, new[] { "Near", "Blade", "BladeR" }, 2);
                    // Awakened primary into a close 3-dummy fan.
                    ClearA(); ResetA(homeA);
                    // The fan is spawned while still awakened, because ClearA and ResetA above do
                    // not end Awakening.
                    var awp = FanA(3, 3f, 70f, true);
                    yield return new WaitForSeconds(1.5f);
                    ResetA(homeA);
                    AtA(0.1f, () => { inA.primary = true; });
                    AtA(2.6f, () => { inA.primary = false; });
                    yield return ShootA("F4_AwakePrimary", 2.9f, 30, 1, new[] { "Side", "Blade" }, 2);
                    LogA("F4 healthLost=" + HealthLostA(awp).ToString("F0", IC) + " awake=" + Awakening.Active(bA) + " remaining=" + bA.GetComponent<Awakening>().Remaining.ToString("F1", IC));
                }

                // ----- WAVE: awakened secondary in four aim directions, then
                // through a line of enemies laid along the most level ground.
                if (setA.Contains("WAVE"))
                {
                    // WAVE needs the awakened secondary. If Awakening is no longer active, for
                    // example because AWAKEN was not selected, it is triggered here with the same
                    // tap and a 1.4 s wait.
                    if (!Awakening.Active(bA))
                    {
                        ResetA(homeA); inA.special = true;
                        yield return new WaitForSeconds(0.1f); inA.special = false;
                        yield return new WaitForSeconds(1.4f);
                    }
                    ClearA();
                    var dirs = new[] { "Forward", "Up", "Down", "Side" };
                    // Up is fwA plus 0.9 up, which is about 42 degrees above level. Down is fwA
                    // minus 0.35 up, which is about 19 degrees below level. Side aims along rtA.
                    var vecs = new[] { fwA, (fwA + Vector3.up * 0.9f).normalized,
                        (fwA - Vector3.up * 0.35f).normalized, rtA };
                    for (int i = 0; i < dirs.Length; i++)
                    {
                        // Same spot and witness framing for every direction.
                        Place(bA, homeA); weaponA.SetNextStateToMain();
                        bA.characterDirection.forward = fwA; inA.aim = vecs[i];
                        // Stock is raised to at least 2 so that the press always has a charge. A
                        // higher stock is kept.
                        bA.skillLocator.secondary.stock = Mathf.Max(bA.skillLocator.secondary.stock, 2);
                        witnessLook = homeA + Vector3.up * 1.2f + vecs[i] * 6f;
                        witnessPos = homeA + rtA * 13f - fwA * 3f + Vector3.up * 4f;
                        // The side shot flies toward rtA, so instead of the usual right-hand
                        // witness spot the camera sits 12 m behind and slightly to the left.
                        if (dirs[i] == "Side") witnessPos = homeA - fwA * 12f + Vector3.up * 5f - rtA * 2f;
                        yield return new WaitForSeconds(0.3f);
                        Press(b => inA.secondary = b, 0.05f, 0.08f);
                        yield return ShootA("W" + (i + 1) + "_" + dirs[i], 0.85f, 30, 1, new[] { "Witness" }, 1);
                    }
                    // Side line: offset along the most level ground we can find.
                    Vector3 lineDir = fwA; float bestR = float.MaxValue;
                    // This tests 24 headings, from -180 to 165 degrees in 15 degree steps. Each
                    // heading samples the ground at 0, 2, … 28 m and keeps the heading whose
                    // highest and lowest samples are closest. For example, a range of 0.7 beats a
                    // range of 1.2, and on a tie the first heading found wins because the
                    // comparison is strict.
                    for (int a = -180; a < 180; a += 15)
                    {
                        Vector3 c = Quaternion.AngleAxis(a, Vector3.up) * fwA;
                        float lo = 1e9f, hi = -1e9f;
                        for (float s = 0f; s <= 28f; s += 2f)
                        { float yy = GroundA(homeA + c * s).y; lo = Mathf.Min(lo, yy); hi = Mathf.Max(hi, yy); }
                        if (hi - lo < bestR) { bestR = hi - lo; lineDir = c; }
                    }
                    var lineRight = Vector3.Cross(Vector3.up, lineDir);
                    LogA("W5 line dir=" + lineDir.ToString("F2") + " groundRange=" + bestR.ToString("F2", IC));
                    var group = new List<RoR2.CharacterBody>();
                    // The five enemies sit at 8, 12.5, 17, 21.5 and 26 m along the line,
                    // alternating type and side by ±1.4 m. All of them stay inside the 28 m
                    // stretch that was surveyed.
                    for (int i = 0; i < 5; i++)
                        group.Add(SpawnA(i % 2 == 0 ? "LemurianMaster" : "BeetleMaster", homeA + lineDir * (8f + i * 4.5f) + lineRight * (i % 2 == 0 ? 1.4f : -1.4f), 100000f, true));
                    yield return new WaitForSeconds(1.5f);
                    Place(bA, homeA); weaponA.SetNextStateToMain();
                    // The aim points at the middle enemy, index 2 at 17 m, and falls back to level
                    // along the line if that body is gone.
                    bA.characterDirection.forward = lineDir; inA.aim = group[2] ? (group[2].corePosition - bA.corePosition).normalized : lineDir;
                    bA.skillLocator.secondary.stock = Mathf.Max(bA.skillLocator.secondary.stock, 2);
                    witnessLook = homeA + lineDir * 15f + Vector3.up; witnessPos = homeA + lineDir * 13f + lineRight * 11f + Vector3.up * 5f;
                    Press(b => inA.secondary = b, 0.05f, 0.08f);
                    yield return ShootA("W5_GroupPierce", 1.1f, 30, 1, new[] { "Witness" }, 1);
                    foreach (var e in group)
                        if (e) LogA("W5 target " + e.name + " core=" + e.corePosition + " foot=" + e.footPosition + " radius=" + e.radius.ToString("F2") + " hit=" + (e.healthComponent.health < e.maxHealth));
                    LogA("W5 lineHealthLost=" + HealthLostA(group).ToString("F0", IC) + " hit=" + group.Count(e => e && e.healthComponent.health < e.maxHealth) + "/5 awake=" + Awakening.Active(bA));

                    // Same line, aimed level along the line instead of at the
                    // middle enemy.
                    ClearA(); group.Clear();
                    for (int i = 0; i < 5; i++)
                        group.Add(SpawnA(i % 2 == 0 ? "LemurianMaster" : "BeetleMaster", homeA + lineDir * (8f + i * 4.5f) + lineRight * (i % 2 == 0 ? 1.4f : -1.4f), 100000f, true));
                    yield return new WaitForSeconds(1.5f);
                    Place(bA, homeA); weaponA.SetNextStateToMain();
                    bA.characterDirection.forward = lineDir; inA.aim = lineDir;
                    bA.skillLocator.secondary.stock = Mathf.Max(bA.skillLocator.secondary.stock, 2);
                    Press(b => inA.secondary = b, 0.05f, 0.08f);
                    yield return ShootA("W5b_GroupLevel", 1.1f, 30, 1, new[] { "Witness" }, 1);
                    LogA("W5b lineHealthLost=" + HealthLostA(group).ToString("F0", IC) + " hit=" + group.Count(e => e && e.healthComponent.health < e.maxHealth) + "/5 awake=" + Awakening.Active(bA));
                }

                // ----- WALL: walk and jump into a tall wall just ahead, holding
                // jump.
                if (setA.Contains("WALL"))
                {
                    // Awakening is ended so that the wall test runs in the normal form.
                    EndAwakeA(); ClearA(); ResetA(homeA);
                    yield return new WaitForSeconds(0.5f);
                    // The wall is centred 2.6 m ahead and 10 m up with a height of 20, so it
                    // reaches 20 m above home and its near face is about 2.35 m ahead.
                    var wall = BoxA("Pass01A wall", homeA + fwA * 2.6f + Vector3.up * 10f, Quaternion.LookRotation(fwA), new Vector3(12f, 20f, 0.5f));
                    yield return new WaitForSeconds(0.2f);
                    // Jump is held from 0.1 s to 2.3 s, while walking toward the wall lasts only
                    // until 1.1 s.
                    AtA(0.1f, () => { inA.move = fwA; inA.jump = true; });
                    AtA(1.1f, () => { inA.move = Vector3.zero; });
                    AtA(2.3f, () => { inA.jump = false; });
                    yield return ShootA("WR1_WallHold", 2.8f, 30, 1, new[] { "SideFar" }, 2);
                    UnityEngine.Object.Destroy(wall);
                }

                // Later passes; only the requested sections run.
                if (setA.Contains("HUD2")) yield return HudB();
                if (setA.Contains("WALL2")) yield return WallB();

                // Registered sections run in the order they were added to PhaseBSections, and each
                // one runs only when its key was selected.
                foreach (var pf in PhaseBSections)
                    if (setA.Contains(pf.Key)) yield return pf.Value();
            }
            finally
            {
                Time.captureFramerate = 0; Application.targetFrameRate = cap; QualitySettings.vSyncCount = vsync;
            }
            LogA("DONE");
            // The DONE file holds a UTC round-trip timestamp written into evA after the last log
            // line.
            File.WriteAllText(Path.Combine(evA, "DONE"), System.DateTime.UtcNow.ToString("O"));
            yield return new WaitForSeconds(1f);
            Application.Quit();
        }

        static IEnumerator SpamA(Func<bool> on)
        {
            // One secondary press every ~0.38 s while on() holds; the number
            // of presses is logged at the end.
            int n = 0;
            // on() is checked only at the start of each cycle, so a press that has begun still
            // finishes. Over PERF's 8 s window this gives about 21 presses (8 / 0.38).
            while (on())
            {
                inA.secondary = true;
                yield return new WaitForSeconds(0.08f);
                inA.secondary = false;
                yield return new WaitForSeconds(0.3f);
                n++;
            }
            LogA("SPAM presses=" + n);
        }

        // HUD2: captures the HUD at set points of the Awakening timer and
        // shortly after it ends.
        static IEnumerator HudB()
        {
            // Awakening is ended and restarted so that the timer starts fresh.
            EndAwakeA(); ClearA(); ResetA(homeA);
            yield return new WaitForSeconds(0.5f);
            inA.special = true; yield return new WaitForSeconds(0.1f);
            inA.special = false;
            yield return new WaitForSeconds(0.9f);
            var form = bA.GetComponent<Awakening>();
            LogA("HUD2 active=" + form.IsActive + " remaining=" + form.Remaining.ToString("F2"));
            // Each threshold waits until Remaining falls to it or Awakening ends, so if the timer
            // has already passed a threshold the capture happens at once. For -0.6 the wait lasts
            // until Awakening ends, because Max(0, -0.6) is 0, and then 0.6 s more.
            foreach (float at in new float[] { 19.5f, 10f, 2.6f, 1.2f, -0.6f })
            {
                while (form.IsActive && form.Remaining > Mathf.Max(0f, at)) yield return null;
                if (at < 0f) yield return new WaitForSeconds(-at);
                // The tags are "19p5", "10p0", "2p6", "1p2" and "after", with the dot swapped for
                // a p.
                string tag = at < 0f ? "after" : at.ToString("F1", IC).Replace('.', 'p');
                yield return ShootA("H2_HUD_" + tag, 0.2f, 30, 3, null, 1);
                LogA("HUD2 " + tag + " remaining=" + form.Remaining.ToString("F2") + " active=" + form.IsActive + " buff=" + bA.HasBuff(Plugin.AwakenedBuff));
            }
        }

        // SWEND: waits for the last 3.3 s of Awakening and captures the sword
        // ending.
        static IEnumerator SwordEndB()
        {
            EndAwakeA(); ClearA(); ResetA(homeA);
            yield return new WaitForSeconds(0.5f);
            inA.special = true; yield return new WaitForSeconds(0.1f);
            inA.special = false;
            yield return new WaitForSeconds(1.2f);
            var form = bA.GetComponent<Awakening>();
            while (form.IsActive && form.Remaining > 3.3f) yield return null;
            yield return ShootA("F5_SwordEnding", 4.2f, 30, 1, new[] { "Near", "Blade" }, 2);
            LogA("F5 active=" + form.IsActive + " current=" + vA.Current);
        }

        static bool Register()
        {
            // SWEND is added first, so it runs before the sections that the following Register
            // calls append.
            PhaseBSections.Add(new KeyValuePair<string, Func<IEnumerator>>("SWEND", SwordEndB));
            RegisterFix01();
            RegisterPass02();
            return true;
        }

        // WALL2: walk and jump into a wall turned 25 degrees off the move
        // axis, then move right, then back.
        static IEnumerator WallB()
        {
            EndAwakeA(); ClearA(); ResetA(homeA);
            yield return new WaitForSeconds(0.5f);
            // LookRotation(tilted) turns the wall 25 degrees off fwA, so walking along fwA meets
            // it at an angle.
            var tilted = Quaternion.AngleAxis(25f, Vector3.up) * fwA;
            // Centred 12 m up with a height of 24, the wall spans from home level to 24 m.
            var wall = BoxA("Pass01B wall", homeA + fwA * 2.8f + Vector3.up * 12f, Quaternion.LookRotation(tilted), new Vector3(16f, 24f, 0.5f));
            yield return new WaitForSeconds(0.2f);
            // The timeline is: walk forward and hold jump from 0.1 s to 1.1 s, stand until 3.2 s,
            // move right until 4.2 s, move back until 4.6 s, then release everything, all within
            // the 6 s capture.
            AtA(0.1f, () => { inA.move = fwA; inA.jump = true; });
            AtA(1.1f, () => { inA.move = Vector3.zero; });
            AtA(3.2f, () => { inA.move = rtA; });
            AtA(4.2f, () => { inA.move = -fwA; });
            AtA(4.6f, () => { inA.move = Vector3.zero; inA.jump = false; });
            yield return ShootA("WR2_Wall", 6f, 30, 1, new[] { "SideFar" }, 3);
            var run = bA.GetComponent<WallRun>();
            // The WallRun state is read after the capture, once all inputs have been released.
            LogA("WR2 attached=" + run.Attached + " running=" + run.Running + " foot=" + (bA.footPosition - homeA).ToString("F2"));
            UnityEngine.Object.Destroy(wall);
        }

        public static void Init()
        {
            // When PhaseAInit reports true, none of the hooks below are installed.
            if (PhaseAInit()) return;
            if (!File.Exists(Path.Combine(Media.Assets, "RUN_ASUMA_QA"))) return;
            // The evidence folder is five levels above the mod assets, under Evidence, and is
            // named with the local start time.
            evidence = Path.GetFullPath(Path.Combine(Media.Assets, "..", "..", "..", "..", "..", "Evidence", "Runtime-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
            Directory.CreateDirectory(evidence);
            // Snapshot runs before the original Update and Apply runs after it. The scripted input
            // is therefore written last in each tick and replaces whatever the controller set.
            On.RoR2.PlayerCharacterMasterController.Update += (orig, pc) =>
            {
                Snapshot(pc);
                orig(pc);
                Apply(pc, false);
            };
            On.RoR2.PlayerCharacterMasterController.FixedUpdate += (orig, pc) =>
            {
                Snapshot(pc);
                orig(pc);
                Apply(pc, true);
            };
            // The test starts only after the game has finished loading, on the plugin instance's
            // coroutine runner.
            RoR2Application.onLoad += () => { Plugin.Instance.StartCoroutine(Run()); };
        }

        static void Apply(PlayerCharacterMasterController pc, bool fixedInput)
        {
            // Nothing happens when the controller has no master, the master has no body, or the
            // body has no TestInput.
            var body = pc.master ? pc.master.GetBody() : null;
            if (body) body.GetComponent<TestInput>()?.Apply(fixedInput);
        }
    }
}
