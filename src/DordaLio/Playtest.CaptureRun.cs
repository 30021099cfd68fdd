/*
 * Drives an automated solo test of the Asuma body, enabled only by a marker file in the mod's
 * asset folder whose text names the results folder. PhaseAInit installs hooks on the player
 * controller's Update and FixedUpdate and queues RunA for after load. RunA signs in a non-saving
 * profile, hosts a one-player lobby on a chosen scene, can capture skin tooltips, starts the run,
 * then removes pods, directors and enemies and prepares the body before handing over to the
 * fixture coroutine. Helpers spawn AI-less dummies, schedule timed input, force camera pitch by
 * reflection and render fixed-angle views. All of them share static state such as bA, fwA, rtA and
 * rowsA, so RunA must have set bA before any helper runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using AsumaEffects01;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Events;
using UnityEngine.Networking;
using static UnityEngine.Object;

namespace DordaLio
{
  public static partial class Playtest
    {
        /// <summary>
        /// Opens the lobby loadout panels, finds the skin tooltips, and moves the real cursor over
        /// up to two of them so each hover tooltip appears in a screenshot. The localized skin
        /// tokens are logged first so a missing translation shows up in the results. The cursor
        /// position is saved before any move and put back at the end.
        /// </summary>
        static IEnumerator SkinLobbyP2()
        {
            string dir = Path.Combine(evA, "P2_Skin");
            Directory.CreateDirectory(dir);
            LogA("P2SKIN tokens jp='" + Language.GetString("ASUMA_SKIN_JP_NAME") + "' en='" + Language.GetString("ASUMA_SKIN_EN_NAME") + "'");
            yield return new WaitForSeconds(2f);
            // Every active button whose name contains Loadout is clicked, ignoring case; a click
            // that throws is logged and the loop goes on.
            foreach (var b in FindObjectsOfType<Button>())
                if (b && b.isActiveAndEnabled && b.name.IndexOf("Loadout", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    LogA("P2SKIN click " + b.name);
                    try { b.onClick.Invoke(); }
                    catch (Exception x) { LogA("P2SKIN click failed " + x.Message); }
                }
            // Gives the opened panels time to lay out before the tooltip providers are collected.
            yield return new WaitForSeconds(1.5f);
            var tips = FindObjectsOfType<TooltipProvider>().Where(t => t && t.isActiveAndEnabled).ToList();
            foreach (var t in tips)
                LogA("P2SKIN tip " + t.name + " title=" + t.titleToken + "|" + t.overrideTitleText + " y=" + t.transform.position.y.ToString("F0"));
            // Joins the override text and the token so a match works whether the tooltip has a
            // literal title or a token; e.g. an empty override with token ASUMA_SKIN_JP_NAME gives
            // "|ASUMA_SKIN_JP_NAME", which matches.
            Func<TooltipProvider, string> title = t => t.overrideTitleText + "|" + t.titleToken;
            var skin = tips.Where(t => title(t).Contains("ASUMA_SKIN") || title(t).Contains("Voice")).ToList();
            LogA("P2SKIN skin tooltips=" + skin.Count + " " + string.Join(",", skin.Select(t => t.titleToken + "@" + t.name)));
            int n = 0;
            POINT saved;
            GetCursorPos(out saved);
            RECT window;
            GetWindowRect(GetActiveWindow(), out window);
            foreach (var t in skin.Take(2))
            {
                try
                {
                    var rt = t.transform as RectTransform;
                    var canvas = t.GetComponentInParent<Canvas>();
                    // An overlay canvas needs a null camera for the screen conversion; the other
                    // render modes use the canvas's world camera.
                    var cam = canvas && canvas.renderMode != RenderMode.ScreenSpaceOverlay ? canvas.worldCamera : null;
                    var screen = RectTransformUtility.WorldToScreenPoint(cam, rt.TransformPoint(rt.rect.center));
                    // Map canvas coords to the game window on the display.
                    int wx = window.Left + Mathf.RoundToInt(screen.x * (window.Right - window.Left) / Screen.width);
                    // Unity screen y grows upward while window y grows downward, so y is flipped
                    // before scaling; e.g. screen.y 900 on a 1080-high screen, with a window
                    // spanning 0..1080, gives wy = 0 + round(180 * 1080 / 1080) = 180.
                    int wy = window.Top + Mathf.RoundToInt((Screen.height - screen.y) * (window.Bottom - window.Top) / Screen.height);
                    SetCursorPos(wx, wy);
                    LogA("P2SKIN hover " + title(t) + " screen=" + screen + " cursor=" + wx + "," + wy);
                }
                catch (Exception x) { LogA("P2SKIN hover failed " + x.Message); }
                // Waits for the tooltip to show, then for the end of the frame so the capture
                // contains the finished UI.
                yield return new WaitForSeconds(1.2f);
                yield return new WaitForEndOfFrame();
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                // n numbers the files 0 and 1; the texture is destroyed after encoding because
                // each capture allocates a new one.
                File.WriteAllBytes(Path.Combine(dir, "Lobby_tooltip_" + (n++) + ".jpg"), shot.EncodeToJPG(90));
                Destroy(shot);
            }
            // When no skin tooltip was found, one plain lobby capture is still written so the
            // section leaves an image to inspect.
            if (skin.Count == 0)
            {
                yield return new WaitForEndOfFrame();
                var shot = ScreenCapture.CaptureScreenshotAsTexture();
                File.WriteAllBytes(Path.Combine(dir, "Lobby_notip.jpg"), shot.EncodeToJPG(90));
                Destroy(shot);
            }
            SetCursorPos(saved.X, saved.Y);
        }

        /// <summary>
        /// Summarizes every entity state machine on the object as name:StateType joined by "|",
        /// with "-" for a machine that has no state; e.g. two machines give "Body:X|Weapon:-".
        /// </summary>
        static string States(GameObject g)
        {
            return string.Join("|", g.GetComponents<EntityStateMachine>()
                .Select(m => m.customName + ":" + (m.state != null ? m.state.GetType().Name : "-")));
        }

        /// <summary>
        /// Marker whose presence enables the run and whose contents give the results folder.
        /// </summary>
        static string MarkerA { get { return Path.Combine(Media.Assets, "RUN_ASUMA_PASS01A"); } }

        /// <summary>
        /// Each line goes to the plugin log with a fixed prefix and is added to rowsA; the whole
        /// list is rewritten to results.txt on every call, so the file holds everything logged so
        /// far even if the game stops mid-run. Write errors are swallowed so logging never
        /// interrupts a test. evA must already be set, which PhaseAInit does.
        /// </summary>
        static void LogA(string s)
        {
            Plugin.Instance.Log.LogInfo("ASUMA_P01A " + s);
            rowsA.Add(s);
            try { File.WriteAllLines(Path.Combine(evA, "results.txt"), rowsA); } catch { }
        }

        /// <summary>
        /// Returns false and installs nothing when the marker is absent, so normal play is
        /// untouched. Otherwise it reads the results folder from the marker, sets Probing from a
        /// second marker, routes WindWave's trace into the log and hooks the player controller.
        /// </summary>
        public static bool PhaseAInit()
        {
            if (!File.Exists(MarkerA)) return false;
            evA = File.ReadAllText(MarkerA).Trim();
            Directory.CreateDirectory(evA);
            Probing = File.Exists(Path.Combine(Media.Assets, "RUN_ASUMA_PROBE"));
            WindWave.QaTrace = s => LogA("WAVE " + s);
            On.RoR2.PlayerCharacterMasterController.Update +=
                (orig, pc) => { Snapshot(pc); orig(pc); Apply(pc, false); SprintHookA(pc); };
            On.RoR2.PlayerCharacterMasterController.FixedUpdate +=
                (orig, pc) => { Snapshot(pc); orig(pc); Apply(pc, true); SprintHookA(pc); };
            // RunA is started only once the game reports it has loaded.
            RoR2Application.onLoad += () => Plugin.Instance.StartCoroutine(RunA());
            return true;
        }

        // Vanilla sprint is rewritten every player-PCMC Update; force it back on.
        static void SprintHookA(PlayerCharacterMasterController pc)
        {
            // Only the test body is affected, and only while sprintA is set; ResetA clears it.
            var b = pc.master ? pc.master.GetBody() : null;
            if (b && b == bA && sprintA) b.isSprinting = true;
        }

        /// <summary>
        /// Sets the run up stage by stage, each wait giving the game time to finish the stage
        /// before; any failure is logged with FAIL and ends the coroutine.
        /// </summary>
        static IEnumerator RunA()
        {
            yield return new WaitForSeconds(12f);  // main menu settle before profile creation

            // With nobody signed in, a profile is built from the default profile through
            // non-public members, marked unsaveable and signed in so a lobby can be hosted.
            if (!LocalUserManager.isAnyUserSignedIn)
            {
                typeof(UserProfile).GetMethod("LoadDefaultProfile", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, null);
                var loaded = (UserProfile)typeof(UserProfile).GetField("defaultProfile", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
                var profile = (UserProfile)Activator.CreateInstance(typeof(UserProfile), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public, null, new object[] { loaded }, null);
                profile.canSave = false;
                profile.name = "Asuma Pass01 QA";
                LocalUserManager.AddMainUser(profile);
            }
            // Clears canSave on every local profile, including one that was signed in before the
            // harness ran.
            foreach (var u in LocalUserManager.readOnlyLocalUsersList) u.userProfile.canSave = false;
            LogA("DISPLAY at load mode=" + Screen.fullScreenMode
                + " screen=" + Screen.width + "x" + Screen.height
                + " targetFrameRate=" + Application.targetFrameRate
                + " vsync=" + QualitySettings.vSyncCount);
            // Exclusive fullscreen is switched to a borderless window for the test, and the change
            // is logged.
            if (Screen.fullScreenMode == FullScreenMode.ExclusiveFullScreen)
            {
                Screen.fullScreenMode = FullScreenMode.FullScreenWindow;
                LogA("DISPLAY exclusive -> FullScreenWindow (QA only)");
            }

            string scene = "golemplains";
            string sceneMarker = Path.Combine(Media.Assets, "RUN_ASUMA_SCENE");
            // A scene name from the marker is used only if the scene catalog knows it; otherwise
            // golemplains stays and SCENE_MISSING is logged.
            if (File.Exists(sceneMarker)) { string s = File.ReadAllText(sceneMarker).Trim(); if (SceneCatalog.FindSceneIndex(s) != SceneIndex.Invalid) scene = s; else LogA("SCENE_MISSING " + s); }
            LogA("SCENE override=" + scene);
            RoR2.Run.cvRunSceneOverride.SetString(scene);

            // Hosts a one-player game, then polls once a second for up to 60 seconds for the lobby
            // controller.
            RoR2.Console.instance.SubmitCmd(null, "host 1", false);
            for (int i = 0; i < 60 && !PreGameController.instance; i++) yield return new WaitForSeconds(1f);
            if (!PreGameController.instance) { LogA("FAIL lobby"); yield break; }
            foreach (var u in FindObjectsOfType<NetworkUser>())
                if (u.isLocalPlayer) u.SetBodyPreference(BodyCatalog.FindBodyIndex("GarvedexAsumaBody"));
            yield return new WaitForSeconds(2f);
            string wantP2 = Path.Combine(Media.Assets, "RUN_ASUMA_SECTIONS");
            // The skin capture runs only when the sections marker contains P2SKIN, and it must run
            // before StartRun because it needs the lobby UI.
            if (File.Exists(wantP2) && File.ReadAllText(wantP2).Contains("P2SKIN"))
                yield return SkinLobbyP2();
            PreGameController.instance.StartRun();
            // Waits up to 60 seconds for the run and scene to exist, then 8 more seconds for the
            // player to spawn.
            for (int i = 0; i < 60 && (!RoR2.Run.instance || !SceneInfo.instance); i++) yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(8f);

            var local = FindObjectsOfType<NetworkUser>().FirstOrDefault(x => x.isLocalPlayer);
            bA = local && local.master ? local.master.GetBody() : null;
            if (!bA) { LogA("FAIL no Asuma player"); yield break; }

            // The body leaves its seat before any pod is destroyed, with a 2-second wait in
            // between.
            var seat = FindObjectsOfType<VehicleSeat>().FirstOrDefault(s => s.currentPassengerBody == bA);
            if (seat) { seat.EjectPassenger(); yield return new WaitForSeconds(2f); }
            // Each pod is destroyed on the server through its root object, and its offset from the
            // body is logged.
            foreach (var s in FindObjectsOfType<VehicleSeat>())
            {
                var root = s.transform.root.gameObject;
                LogA("REMOVED pod " + root.name + " at " + (root.transform.position - bA.footPosition).ToString("F1"));
                NetworkServer.Destroy(root);
            }
            // Disabling the directors stops new spawns; turning off the map-zone colliders stops
            // those zones from triggering on the test bodies.
            foreach (var d in FindObjectsOfType<CombatDirector>()) d.enabled = false;
            foreach (var z in FindObjectsOfType<MapZone>()) foreach (var c in z.GetComponents<Collider>()) c.enabled = false;
            ClearA();
            yield return new WaitForSeconds(0.6f);

            // Captures what the later steps use: the home position, the visual, the scripted input
            // component and the Weapon state machine, which First requires to exist.
            homeA = bA.footPosition;
            vA = Visual.Find(bA);
            inA = bA.gameObject.AddComponent<TestInput>();
            inA.body = bA;
            weaponA = bA.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            // Crit is zeroed and health made very large with no regen so results repeat and the
            // body survives; health is refilled after RecalculateStats has raised the maximum.
            bA.baseCrit = 0f;
            bA.baseMaxHealth = 100000f;
            bA.baseRegen = 0f;
            bA.RecalculateStats();
            bA.healthComponent.health = bA.maxHealth;

            yield return PhaseAFixtureA();
        }

        /// <summary>
        /// Casts down from 25 units above p over 80 units against world geometry, ignoring
        /// triggers, so it finds ground between 25 above and 55 below p; with no hit p comes back
        /// unchanged.
        /// </summary>
        static Vector3 GroundA(Vector3 p)
        {
            RaycastHit h;
            if (Physics.Raycast(p + Vector3.up * 25f, Vector3.down, out h, 80f,
                LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) return h.point;
            return p;
        }

        static IEnumerator LaterA(float t, Action a)
        {
            yield return new WaitForSeconds(t);
            a();
        }

        /// <summary>
        /// Fire-and-forget: runs the action after t seconds on the plugin's coroutine runner, and
        /// nothing cancels it, so actions scheduled before a reset still fire.
        /// </summary>
        static void AtA(float t, Action a) { Plugin.Instance.StartCoroutine(LaterA(t, a)); }

        /// <summary>
        /// Destroys every body that is not on the Player or Neutral team, together with its master,
        /// leaving the test body alone, then removes all live projectiles. The body list is copied
        /// first because it is walked while objects are being destroyed.
        /// </summary>
        static void ClearA()
        {
            foreach (var b in CharacterBody.readOnlyInstancesList.ToArray())
                if (b && b != bA && b.teamComponent.teamIndex != TeamIndex.Player
                                 && b.teamComponent.teamIndex != TeamIndex.Neutral)
                {
                    if (b.master) NetworkServer.Destroy(b.master.gameObject);
                    if (b) NetworkServer.Destroy(b.gameObject);
                }
            foreach (var p in FindObjectsOfType<RoR2.Projectile.ProjectileController>())
                Destroy(p.gameObject);
        }

        /// <summary>
        /// Returns the test body to a known state at foot: input cleared and aimed along fwA,
        /// sprint override off, facing fwA, weapon machine sent back to main, skills reset, health
        /// full and jump count zeroed.
        /// </summary>
        static void ResetA(Vector3 foot)
        {
            inA.Clear();
            inA.aim = fwA;
            sprintA = false;
            Place(bA, foot);
            bA.characterDirection.forward = fwA;
            weaponA.SetNextStateToMain();
            bA.skillLocator.ResetSkills();
            bA.healthComponent.health = bA.maxHealth;
            bA.characterMotor.jumpCount = 0;
        }

        /// <summary>
        /// Summons a Monster-team copy of the named master prefab on the ground near at, facing
        /// back along -fwA, removes its AI, and gives it exactly hp health with no regen, armour or
        /// level scaling; pin adds TestPin. Logs and returns null if the summon fails.
        /// </summary>
        static CharacterBody SpawnA(string name, Vector3 at, float hp, bool pin)
        {
            var p = GroundA(at);
            var master = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + name),
                position = p + Vector3.up * 0.2f,
                rotation = Quaternion.LookRotation(-fwA),
                teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true,
            }.Perform();
            if (!master) { LogA("SPAWN_FAIL " + name); return null; }
            var b = master.GetBody();
            foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>())
            { ai.enabled = false; UnityEngine.Object.Destroy(ai); }
            b.baseMaxHealth = hp;
            b.baseRegen = 0f;
            // Level scaling is zeroed so the health stays at hp whatever the run level.
            b.levelMaxHealth = 0f;
            b.baseArmor = 0f;
            b.RecalculateStats();
            b.healthComponent.health = b.maxHealth;
            if (pin) b.gameObject.AddComponent<TestPin>();
            Place(b, p);
            if (b.characterDirection) b.characterDirection.forward = -fwA;
            return b;
        }

        /// <summary>
        /// Builds a grey cube on the world layer, so GroundA and other world-mask casts treat it as
        /// terrain; the game's deferred shader is preferred, with Standard as fallback.
        /// SyncTransforms makes the new collider visible to physics queries in the same frame.
        /// </summary>
        static GameObject BoxA(string name, Vector3 center, Quaternion rotation, Vector3 scale)
        {
            var o = GameObject.CreatePrimitive(PrimitiveType.Cube);
            o.name = name;
            o.layer = LayerIndex.world.intVal;
            o.transform.position = center;
            o.transform.rotation = rotation;
            o.transform.localScale = scale;
            o.GetComponent<Renderer>().material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")
                                                               ?? Shader.Find("Standard"));
            o.GetComponent<Renderer>().material.color = new Color(0.30f, 0.33f, 0.36f);
            Physics.SyncTransforms();
            return o;
        }

        /// <summary>
        /// Schedules set(true) at at seconds and set(false) hold seconds later; e.g. at 1 and hold
        /// 0.5 release at 1.5.
        /// </summary>
        static void Press(Action<bool> set, float at, float hold)
        {
            AtA(at, () => set(true));
            AtA(at + hold, () => set(false));
        }

        // The camera mode's per-rig instance data is not public; reach it by reflection.
        static void CameraPitchA(float pitch)
        {
            // Finds the mode as the first field of a CameraModeBase type, else a cameraMode
            // property, then the first dictionary field on the mode, looked up by rig; if the rig
            // key is missing but the dictionary holds one entry, that entry is used. Every
            // PitchYawPair field in that data gets the new pitch with its yaw kept, and any
            // reflection error is logged instead of thrown.
            var rig = FindObjectOfType<CameraRigController>();
            if (!rig) { LogA("CAMERA_PITCH no rig"); return; }
            try
            {
                var cmF = typeof(CameraRigController).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(f => typeof(RoR2.CameraModes.CameraModeBase).IsAssignableFrom(f.FieldType));
                object cm = cmF != null ? cmF.GetValue(rig)
                    : typeof(CameraRigController).GetProperty("cameraMode", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.GetValue(rig);
                var dict = typeof(RoR2.CameraModes.CameraModeBase).GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .FirstOrDefault(f => typeof(System.Collections.IDictionary).IsAssignableFrom(f.FieldType))?.GetValue(cm) as System.Collections.IDictionary;
                object id = dict != null && dict.Contains(rig) ? dict[rig]
                    : (dict != null && dict.Count == 1 ? dict.Values.Cast<object>().FirstOrDefault() : null);
                if (id == null) { LogA("CAMERA_PITCH no instance data"); return; }
                foreach (var f in id.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
                    if (f.FieldType == typeof(PitchYawPair))
                    {
                        var p = (PitchYawPair)f.GetValue(id);
                        LogA("CAMERA_PITCH " + f.Name + " before pitch=" + p.pitch + " yaw=" + p.yaw);
                        f.SetValue(id, new PitchYawPair(pitch, p.yaw));
                    }
            }
            catch (Exception e) { LogA("CAMERA_PITCH failed " + e.Message); }
        }

        /// <summary>
        /// Distance from the scene camera to the body core with two decimals, or "-" when the rig,
        /// its camera or the body is missing.
        /// </summary>
        static string CamDistA()
        {
            var rig = FindObjectOfType<CameraRigController>();
            if (!rig || !rig.sceneCam || !bA) return "-";
            return Vector3.Distance(rig.sceneCam.transform.position, bA.corePosition).ToString("F2", IC);
        }

        /// <summary>
        /// Renders one fixed-angle view of the test body with an off-screen camera into a 960x540
        /// JPEG at path. Camera, render texture and readback texture are made once and reused; the
        /// camera stays disabled so it draws only on the explicit Render call. Offsets use fwA and
        /// rtA, so views follow the test's axes, not the body's current facing.
        /// </summary>
        static void RenderViewA(string view, string path)
        {
            if (!camA)
            {
                var rig = FindObjectOfType<CameraRigController>();
                var go = new GameObject("Pass01A review camera");
                camA = go.AddComponent<Camera>();
                camA.transform.SetParent(rig.transform, false);
                go.AddComponent<SceneCamera>();
                camA.enabled = false;
                camA.nearClipPlane = 0.03f;
                rtTexA = new RenderTexture(960, 540, 24);
                texA = new Texture2D(960, 540, TextureFormat.RGB24, false);
            }
            var cam = camA;

            Vector3 core = bA.corePosition, look, pos;
            cam.fieldOfView = 50f;
            // Each branch sets a look point and a camera position; e.g. Side with core at the
            // origin and rtA = +x puts the camera at (6.5, 0.5, 0) looking at (0, 0.1, 0).
            if (view == "Side")
            {
                look = core + Vector3.up * 0.1f;
                pos = look + rtA * 6.5f + Vector3.up * 0.40f;
            }
            else if (view == "SideFar")
            {
                look = core;
                pos = look + rtA * 12.0f + Vector3.up * 1.5f;
            }
            else if (view == "High")
            {
                look = core + fwA * 4f;
                // High looks at a point 4 ahead of the body from 7 behind, 6 to the side and 10
                // up, framing the space in front.
                pos = core - fwA * 7f + rtA * 6f + Vector3.up * 10f;
            }
            else if (view == "Near")
            {
                look = core + Vector3.up * 0.1f;
                pos = look + rtA * 3.2f + fwA * 0.5f + Vector3.up * 0.3f;
                cam.fieldOfView = 45f;
            }
            else if (view == "NearFront")
            {
                look = core + Vector3.up * 0.1f;
                pos = look + fwA * 3.6f + Vector3.up * 0.3f;
                cam.fieldOfView = 45f;
            }
            else if (view == "Blade" || view == "BladeR")
            {
                // Without the visual or the bone, the close-up aims at the core instead.
                var bladeT = vA ? vA.Bone(view == "Blade" ? "blade_l" : "blade_r") : null;
                look = bladeT ? bladeT.position : core;
                // The left-blade close-up sits on -rtA, the right-blade one on +rtA.
                var side = view == "Blade" ? -rtA : rtA;
                pos = look + side * 1.0f + fwA * 0.35f + Vector3.up * 0.15f;
                cam.fieldOfView = 40f;
            }
            else if (view == "BladeAlong")
            {
                var hand = vA ? vA.Bone("blade_r") : null;
                var sheath = hand ? hand.GetComponentInChildren<ChainsawSheath>() : null;
                // Frames along the sheath's own forward axis so the shot follows the blade in any
                // pose; without a sheath it falls back to a side view 3 units out.
                if (sheath)
                {
                    var st = sheath.transform;
                    look = st.position + st.forward * 0.25f;
                    pos = st.position - st.forward * 0.9f + st.right * 0.3f + Vector3.up * 0.12f;
                }
                else { look = core; pos = core + rtA * 3f; }
                cam.fieldOfView = 45f;
            }
            else  // GymWitness: the fixture's fixed witness view
            {
                look = witnessLook;
                pos = witnessPos;
                cam.fieldOfView = 55f;
            }
            cam.transform.position = pos;
            cam.transform.rotation = Quaternion.LookRotation(look - pos);
            cam.targetTexture = rtTexA;
            cam.Render();
            // The active render texture is swapped only for ReadPixels and restored right after.
            var prev = RenderTexture.active;
            RenderTexture.active = rtTexA;
            texA.ReadPixels(new Rect(0, 0, 960, 540), 0, 0);
            texA.Apply();
            RenderTexture.active = prev;
            File.WriteAllBytes(path, texA.EncodeToJPG(88));
        }

        /// <summary>
        /// May return null where a pose name was not found by CachePoseA.
        /// </summary>
        static Transform PoseBone(int i) { return poseA[i]; }

        /// <summary>
        /// Looks up each entry of poseNamesA among active descendants of the visual by its full
        /// name with the fixed prefix, leaving null where none matches; vA must be set first. prevA
        /// is cleared, and poseRigA becomes the root of the first pose object, or null if that one
        /// is missing.
        /// </summary>
        static void CachePoseA()
        {
            // Resolve by name: no child-order assumption.
            var all = vA.GetComponentsInChildren<Transform>(false);
            poseA = poseNamesA.Select(n => all.FirstOrDefault(t => t.name == "2asm00t0 " + n)).ToArray();
            prevA = null;
            poseRigA = poseA[0] ? poseA[0].root.gameObject : null;
        }

        /// <summary>
        /// Formats to three decimals with IC, as CamDistA does with two.
        /// </summary>
        static string F(float x) { return x.ToString("F3", IC); }
    }
}
