/*
 * Runs a scripted QA session, but only when a marker file exists. It hooks the player controller's
 * Update and FixedUpdate so a TestInput component on the actor can take part in each input pass,
 * signs in a profile that is never saved, hosts a lobby, starts a run and moves the actor onto a
 * raised platform. It then runs coroutines that press synthetic inputs, spawn high-health targets
 * and cube fixtures, record frame sequences from a temporary camera and log PASS/FAIL lines. The
 * trimmed text of the marker file picks the sequence. The static fields (actor, input, weapon,
 * home, captureFocus, captureAngle) are shared by every routine, so sections usually begin with
 * Reset.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DordaLio
{
    /// Activated only by the QA marker file.
    public static class Playtest
    {
        /// <summary>
        /// Every logged line is kept here in order. Log rewrites results.txt from the whole list on
        /// each call, so the file on disk is complete up to the last line even if the process quits
        /// suddenly.
        /// </summary>
        static readonly List<string> results = new List<string>();
        /// <summary>
        /// The player body under test. Run sets it after the run starts. RevisionVoicesAndLifecycle
        /// points it at the respawned body when a respawn succeeds.
        /// </summary>
        static CharacterBody actor;
        /// <summary>
        /// Routines drive the actor by setting fields on this component, such as primary,
        /// secondary, utility, special, jump, move and aim. The controller hooks installed in Init
        /// then pass them through Snapshot and Apply.
        /// </summary>
        static TestInput input;
        /// <summary>
        /// The actor's state machine whose custom name is "Weapon". Reset sends it back to its main
        /// state so a skill left running by one section does not carry into the next.
        /// </summary>
        static EntityStateMachine weapon;
        /// <summary>
        /// The actor's foot position after it settles on the platform. Fixture, spawn and placement
        /// positions are offsets from this point.
        /// </summary>
        static Vector3 home;
        /// <summary>
        /// The output folder, created in Init. Captures, results.txt, frames.csv, the audio file
        /// and the candidate list are all written under it.
        /// </summary>
        static string evidence;
        /// <summary>
        /// A counter shared by every Record call and never reset, so frame file names stay unique
        /// and ordered across labels. The fifth capture of the session is 00005.png, whatever
        /// folder it lands in.
        /// </summary>
        static int frame;
        /// <summary>
        /// Realtime at the moment audio capture started. Capture stores each frame's time relative
        /// to this value in frames.csv, so the frames can be lined up against GameAudio.wav.
        /// </summary>
        static float captureStart;
        /// <summary>
        /// Read only by the camera hook in ReleaseCandidateTwoRear. While it is false the hook
        /// leaves the native camera alone.
        /// </summary>
        static bool rearCamera;
        /// <summary>
        /// When set, Capture aims at this point. When null, it aims at a point just ahead of the
        /// actor.
        /// </summary>
        static Vector3? captureFocus;
        /// <summary>
        /// A direction that Capture multiplies by the requested distance. It is not normalized, so
        /// its length also scales how far away the camera sits. The default has length about 1.054,
        /// so a distance of 7 puts the camera about 7.4 units from the focus.
        /// </summary>
        static Vector3 captureAngle = new Vector3(0.65f, 0.22f, -0.8f);
        /// <summary>
        /// Installs nothing unless the marker file is present. With it present, Init creates the
        /// evidence folder, wraps both controller update methods and queues Run to start once the
        /// application has loaded.
        /// </summary>
        public static void Init()
        {
            // Only the file's existence gates setup. Run reads its text later to choose a
            // sequence.
            if (!File.Exists(Path.Combine(Media.Assets, "RUN_ASUMA_QA"))) return;
            // The folder sits five levels above the assets folder, under Evidence, with a
            // timestamp in its name, so each launch writes to its own directory.
            evidence = Path.GetFullPath(Path.Combine(Media.Assets, "..", "..", "..", "..", "..",
                "Evidence", "Runtime-" + DateTime.Now.ToString("yyyyMMdd-HHmmss")));
            Directory.CreateDirectory(evidence);
            // Snapshot runs before the game's own controller update and Apply runs after it, so
            // TestInput can act on both sides of the native input pass. The same happens in the
            // fixed-step pass, with Apply told which pass it is in.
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
            // The coroutine runs on the plugin's MonoBehaviour because a static class cannot host
            // one. It starts only after the game has finished loading.
            RoR2Application.onLoad += () => Plugin.Instance.StartCoroutine(Run());
        }

        /// <summary>
        /// Does nothing when the controller has no master, the master has no body, or the body has
        /// no TestInput. This leaves other players alone, as well as the time before Run adds the
        /// component.
        /// </summary>
        static void Apply(PlayerCharacterMasterController pc, bool fixedInput)
        {
            var body = pc.master ? pc.master.GetBody() : null;
            if (body) body.GetComponent<TestInput>()?.Apply(fixedInput);
        }

        static void Snapshot(PlayerCharacterMasterController pc)
        {
            var body = pc.master ? pc.master.GetBody() : null;
            if (body) body.GetComponent<TestInput>()?.Snapshot();
        }
        /// <summary>
        /// Needs evidence to be set, which Init does before anything can call this. Each line also
        /// goes to the plugin log with a fixed prefix, so it can be found in the console output.
        /// </summary>
        static void Log(string line)
        {
            results.Add(line);
            File.WriteAllLines(Path.Combine(evidence, "results.txt"), results);
            Plugin.Instance.Log.LogInfo("ASUMA_TEST " + line);
        }

        /// <summary>
        /// Turns a desired foot position into a transform position by keeping the body's current
        /// offset between transform and feet. If the transform sits 0.9 above the feet, a target
        /// foot of (0,10,0) puts the transform at (0,10.9,0). Bodies with a motor are moved through
        /// the motor and have their velocity zeroed, so no motion carries over. A TestPin, if
        /// present, is given the new point so it holds the body there.
        /// </summary>
        static void Place(CharacterBody body, Vector3 foot)
        {
            var position = foot + body.transform.position - body.footPosition;
            if (body.characterMotor)
            {
                body.characterMotor.Motor.SetPosition(position);
                body.characterMotor.velocity = Vector3.zero;
            }
            else body.transform.position = position;
            var pin = body.GetComponent<TestPin>();
            if (pin) pin.point = position;
        }

        /// <summary>
        /// Boots the session, then sends control to one mode. Revision modes run their routine and
        /// quit. The "closure" mode runs boss and wall checks plus an expiry check. Any other text
        /// runs the default capture sequence, GeometryChecks and LifecycleChecks. Every path that
        /// reaches the actor stops audio capture and calls Application.Quit.
        /// </summary>
        static IEnumerator Run()
        {
            // Suppress the first-run profile prompt and keep the disposable HOME profile out of saves.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                user.userProfile.canSave = false;
            // A fixed wait before checking whether any user is signed in.
            yield return new WaitForSeconds(12f);
            // With nobody signed in, a profile is built by reflection. The default profile is
            // loaded, copied through a non-public constructor, renamed, marked unsaveable and
            // added as the main user.
            if (!LocalUserManager.isAnyUserSignedIn)
            {
                typeof(UserProfile).GetMethod("LoadDefaultProfile",
                    BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, null);
                var profileDefault = (UserProfile)typeof(UserProfile).GetField("defaultProfile",
                    BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).GetValue(null);
                var profile = (UserProfile)Activator.CreateInstance(typeof(UserProfile),
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                    null, new object[] { profileDefault }, null);
                profile.canSave = false;
                profile.name = "Asuma isolated QA";
                LocalUserManager.AddMainUser(profile);
            }
            // Repeated after the branch above, so a profile added there is also kept from saving.
            foreach (var user in LocalUserManager.readOnlyLocalUsersList) user.userProfile.canSave = false;
            Log("BUILD 0.5.0 dll=" + Plugin.Instance.Info.Location);
            // The console command opens a hosted lobby. The loop then polls once a second for up
            // to 60 seconds for the pre-game controller and gives up with a FAIL line if it never
            // appears.
            RoR2.Console.instance.SubmitCmd(null, "host 1", false);
            for (int i = 0; i < 60 && !PreGameController.instance; i++) yield return new WaitForSeconds(1f);
            if (!PreGameController.instance) { Log("FAIL lobby did not start"); yield break; }
            // Only local network users get the body preference. Other connected users keep their
            // own choice.
            foreach (var user in UnityEngine.Object.FindObjectsOfType<NetworkUser>())
                if (user.isLocalPlayer)
                    user.SetBodyPreference(BodyCatalog.FindBodyIndex("HenryAsumaBody"));
            // Every revision mode except "revision-visual" rewrites the loadout's skin index. It
            // uses 0 for modes starting with "revision-rc01-" or equal to "revision-rc02-rear",
            // and 1 for the rest. The loadout is copied from the profile, changed, saved back and
            // then pulled onto local network users.
            var selectionMode = File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim();
            if (selectionMode != "revision-visual" && selectionMode.StartsWith("revision"))
            {
                foreach (var user in LocalUserManager.readOnlyLocalUsersList)
                {
                    var loadout = new Loadout();
                    user.userProfile.CopyLoadout(loadout);
                    loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("HenryAsumaBody"), (uint)((File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision-rc01-") || File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "revision-rc02-rear") ? 0 : 1));
                    user.userProfile.SetLoadout(loadout);
                }
                foreach (var user in UnityEngine.Object.FindObjectsOfType<NetworkUser>())
                    if (user.isLocalPlayer) user.PullLoadoutFromUserProfile();
            }
            yield return new WaitForSeconds(2f);
            // Two screenshots 0.6 s apart catch the selection screen at rest and in motion.
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "Selection.png"));
            yield return new WaitForSeconds(.6f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "Selection-motion.png"));
            // Every mode starting with "revision-rc01" forces the run's first scene through the
            // scene-override console variable.
            if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision-rc01"))
                RoR2.Run.cvRunSceneOverride.SetString("golemplains");
            // Runs for modes starting with "revision-rc01-" or "revision-rc02". Plain
            // "revision-rc01" does not start with "revision-rc01-" and skips this block.
            if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision-rc01-")
                || File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision-rc02"))
            {
                // Each label is looked up in turn, and for each one a screenshot is taken whether
                // or not a button was found.
                foreach (var label in new[] { "Skills", "Loadout" })
                {
                    foreach (var button in UnityEngine.Object.FindObjectsOfType<Button>())
                    {
                        // A button matches when any child component, inactive ones included, has a
                        // string "text" property equal to the label. Reflection lets any text
                        // component type count. The first match is clicked and the search stops.
                        if (button.GetComponentsInChildren<Component>(true).Any(c => c && c.GetType().GetProperty("text")?.PropertyType == typeof(string)
                            && (string)c.GetType().GetProperty("text").GetValue(c, null) == label))
                        {
                            button.onClick.Invoke();
                            break;
                        }
                    }
                    yield return new WaitForSeconds(.4f);
                    // The suffix is "EN" only for the exact mode "revision-rc02". Every other mode
                    // reaching here, "revision-rc02-rear" included, gets "JP".
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "Selection-" + label + "-" + (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "revision-rc02" ? "EN" : "JP") + ".png"));
                    yield return new WaitForEndOfFrame();
                    yield return new WaitForSeconds(.2f);
                }
            }
            // The UI-only mode ends once the selection screenshots are taken and never starts a
            // run.
            if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "revision-rc01-ui")
            {
                Log("UI_ONLY_COMPLETE");
                Application.Quit();
                yield break;
            }
            // After StartRun the routine polls up to 60 s for both the run and the scene info,
            // then waits 8 more seconds before looking for the player body.
            PreGameController.instance.StartRun();
            for (int i = 0; i < 60 && (!RoR2.Run.instance || !SceneInfo.instance); i++)
                yield return new WaitForSeconds(1f);
            yield return new WaitForSeconds(8f);
            // The first local network user's master body becomes the actor. Without one the
            // session logs FAIL and stops.
            var localUser = UnityEngine.Object.FindObjectsOfType<NetworkUser>().FirstOrDefault(u => u.isLocalPlayer);
            actor = localUser && localUser.master ? localUser.master.GetBody() : null;
            if (!actor) { Log("FAIL no Asuma player"); yield break; }
            // If the actor begins seated, it is ejected and given 2 s to land before the scene is
            // cleared.
            var originalSeat = UnityEngine.Object.FindObjectsOfType<VehicleSeat>().FirstOrDefault(s => s.currentPassengerBody == actor);
            if (originalSeat)
            {
                originalSeat.EjectPassenger();
                yield return new WaitForSeconds(2f);
            }
            // Keep ordinary Petrichor spawning out of the geometry fixture. Deliberate spawned controls remain.
            foreach (var director in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) director.enabled = false;
            foreach (var original in CharacterBody.readOnlyInstancesList.ToArray())
            {
                if (original != actor && original.teamComponent.teamIndex != TeamIndex.Player)
                    NetworkServer.Destroy(original.gameObject);
            }
            // Petrichor's sky-zone problem teleports are not part of the Asuma fixture under test.
            foreach (var zone in UnityEngine.Object.FindObjectsOfType<MapZone>())
                foreach (var collider in zone.GetComponents<Collider>()) collider.enabled = false;
            // The platform is a 130×1×130 cube 300 units above the actor's feet. The actor is
            // placed 0.6 above its centre and given 0.6 s to settle before home is read, so home
            // is a resting foot position.
            var platform = Fixture("Asuma isolated QA platform", actor.footPosition + Vector3.up * 300f, new Vector3(130f, 1f, 130f));
            Place(actor, platform.transform.position + Vector3.up * .6f);
            yield return new WaitForSeconds(.6f);
            home = actor.footPosition;
            // Zero crit keeps hit damage fixed, which the exact-damage checks depend on. 100000
            // health with no regen lets the actor survive the whole session with its health
            // unchanged by regeneration.
            actor.baseCrit = 0;
            actor.baseMaxHealth = 100000f;
            actor.baseRegen = 0f;
            actor.RecalculateStats();
            actor.healthComponent.health = actor.maxHealth;
            // The hooks start applying synthetic input from this point, once the component exists
            // on the body.
            input = actor.gameObject.AddComponent<TestInput>();
            input.body = actor;
            // First throws if the body has no state machine with this custom name, which would end
            // Run here.
            weapon = actor.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            Log("IDENTITY " + actor.name + " bodyIndex=" + actor.bodyIndex + " health=" + actor.maxHealth + " damage=" + actor.damage + " jumps=" + actor.maxJumpCount);
            // Audio capture and the frames.csv header start together, so the elapsed times written
            // by Capture share a zero point with the recording.
            captureStart = Time.realtimeSinceStartup;
            Log("AUDIO_CAPTURE " + AkSoundEngine.StartOutputCapture(Path.Combine(evidence, "GameAudio.wav")) + " startRealtime=" + captureStart);
            File.WriteAllText(Path.Combine(evidence, "frames.csv"), "file,elapsedSeconds\n");
            // Revision modes send combat tracing into the result log and start the 180-second
            // realtime deadline, which runs alongside whichever routine is chosen. Modes are
            // matched exactly. A revision-prefixed string that matches none of them falls to
            // RevisionVisual.
            if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision"))
            {
                Combat.Trace = Log;
                Plugin.Instance.StartCoroutine(RevisionDeadline());
                var revisionMode = File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim();
                if (revisionMode == "revision-rc02-rear") yield return ReleaseCandidateTwoRear();
                else if (revisionMode == "revision-rc02") yield return ReleaseCandidateTwo();
                else if (revisionMode == "revision-rc01-wall" || revisionMode == "revision-rc01-overhang")
                {
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Normal-JP.png"));
                    yield return RealWallCheck();
                }
                else if (revisionMode == "revision-rc01") yield return ReleaseCandidate();
                else if (revisionMode == "revision02-alternation") yield return RevisionTwoAlternation();
                else if (revisionMode == "revision02-balance") yield return RevisionTwoBalance();
                else if (revisionMode == "revision02") yield return RevisionTwo();
                else if (revisionMode == "revision-retry") yield return RevisionRetry();
                else if (revisionMode == "revision-closure")
                {
                    AshVolume.DiagnosticLegacyMouthGate = true;
                    yield return AshBaselineLayout();
                    yield return new WaitForSeconds(0.8f);
                    AshVolume.DiagnosticLegacyMouthGate = false;
                    yield return AshBaselineLayout();
                }
                else yield return RevisionVisual();
                // RevisionAcceptance follows only for "revision-closure" and for unrecognized
                // revision strings, which have just run RevisionVisual. Every named mode in the
                // list is excluded.
                if (!revisionMode.StartsWith("revision-rc02") && !revisionMode.StartsWith("revision-rc01") && revisionMode != "revision-visual" && revisionMode != "revision-retry" && revisionMode != "revision02" && revisionMode != "revision02-balance" && revisionMode != "revision02-alternation") yield return RevisionAcceptance();
                // Tracing is cleared before quitting so the Log delegate is no longer called from
                // combat code.
                Combat.Trace = null;
                Log("REVISION_VISUAL_COMPLETE");
                AkSoundEngine.StopOutputCapture();
                Application.Quit();
                yield break;
            }
            // Closure mode runs the boss check and wall checks, then starts Awakening directly and
            // follows it to its natural end.
            if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "closure")
            {
                yield return Record("01-Source-guard", .4f, 7f);
                yield return BossCheck();
                yield return WallClosure();
                Reset();
                var closingForm = actor.GetComponent<Awakening>();
                closingForm.Begin();
                var deadline = closingForm.EndAt;
                while (closingForm.Remaining > .6f) yield return new WaitForSeconds(.1f);
                yield return Record("02-Expiry-boundary", .8f, 9f);
                var closingNow = Awakening.Now;
                // Passes when the form is inactive, the base secondary is back, special stock is 0
                // and the special's recharge stopwatch matches the time since the scheduled end
                // within 0.12 s. With a deadline of 100.0 and a current time of 100.25, the
                // stopwatch must lie between 0.13 and 0.37.
                Check("natural-expiry-measured", !closingForm.IsActive
                    && actor.skillLocator.secondary.skillDef == SkillSetup.Secondary
                    && actor.skillLocator.special.stock == 0
                    && Mathf.Abs(actor.skillLocator.special.rechargeStopwatch - (closingNow - deadline)) < .12f,
                    "elapsedAfterExpiry=" + (closingNow - deadline) + " recharge=" + actor.skillLocator.special.rechargeStopwatch);
                Log("CLOSURE_COMPLETE");
                AkSoundEngine.StopOutputCapture();
                Application.Quit();
                yield break;
            }

            // The default mode logs measurements without PASS/FAIL checks until GeometryChecks and
            // LifecycleChecks.
            yield return Record("01-Source-idle", .4f, 7f);

            // This target is reused through the whole default sequence and then handed to
            // GeometryChecks, which destroys it.
            var target = Spawn("BeetleMaster", home + Vector3.forward * 2f, 100000f);
            yield return new WaitForSeconds(.3f);
            float before = target.healthComponent.health;
            input.primary = true;
            yield return Record("02-Ground-combo", 1.85f, 6f); input.primary = false;
            yield return new WaitForSeconds(.6f);
            Log("PRIMARY damage=" + (before - target.healthComponent.health));

            Reset();
            Place(actor, home + Vector3.up * 2f);
            input.primary = true; yield return Record("03-Air-to-ground-combo", 1.8f, 7f); input.primary = false;
            yield return new WaitForSeconds(.5f);

            Reset();
            Place(target, home + Vector3.forward * 7f);
            before = target.healthComponent.health;
            // A 0.08 s tap rather than a hold, so only one activation is requested.
            input.secondary = true; yield return new WaitForSeconds(.08f); input.secondary = false;
            yield return Record("04-Straight-Line", 1.1f, 14f);
            Log("STRAIGHT damage=" + (before - target.healthComponent.health));

            Reset();
            // Normalized, this aim is about (0, 0.41, 0.91), roughly 24 degrees above horizontal.
            input.aim = new Vector3(0f, .45f, 1f).normalized;
            input.utility = true; yield return new WaitForSeconds(.08f); input.utility = false;
            yield return Record("05-Upward-Burning-Ash", 2.0f, 52f);
            Log("ASH utilityStock=" + actor.skillLocator.utility.stock + " state=" + weapon.state.GetType().Name);

            Reset();
            input.special = true; yield return new WaitForSeconds(.08f); input.special = false;
            yield return Record("06-Awakening", 1.1f, 9f);
            Log("AWAKE active=" + Awakening.Active(actor) + " secondaryStock=" + actor.skillLocator.secondary.stock + " secondaryMax=" + actor.skillLocator.secondary.maxStock);

            // The held input captures what a continuous hold does while Awakened. The logged
            // before and after stock show how many charges it spent.
            var forcedStock = actor.skillLocator.secondary.stock;
            input.secondary = true; yield return Record("07-Held-wave-single-shot", 1.4f, 15f); input.secondary = false;
            Log("WAVE_HOLD before=" + forcedStock + " after=" + actor.skillLocator.secondary.stock);
            // Five separate taps, each preceded by a 0.1 s gap and followed by a 0.72 s recording,
            // so every click gets its own capture folder.
            for (int click = 0; click < 5; click++)
            {
                yield return new WaitForSeconds(.1f);
                input.secondary = true; yield return new WaitForSeconds(.08f); input.secondary = false;
                yield return Record("08-Wave-click-" + click, .72f, 15f);
            }
            Log("WAVES finalStock=" + actor.skillLocator.secondary.stock);
            input.primary = true; yield return Record("08b-Awakened-primary", 2.3f, 7f); input.primary = false;
            yield return new WaitForSeconds(.6f);

            Reset();
            // A 12×20×0.5 cube centred 3 ahead and 10 up spans heights 0 to 20 with its near face
            // at z 2.75, directly in the actor's forward path.
            var wall = Fixture("Asuma wall ascent QA", home + new Vector3(0f, 10f, 3f), new Vector3(12f, 20f, .5f));
            input.move = Vector3.forward; input.jump = true;
            yield return Record("09-Wall-ascent", .8f, 12f);
            Log("WALL ascent=" + (actor.footPosition.y - home.y) + " running=" + actor.GetComponent<WallRun>().Running + " jumps=" + actor.characterMotor.jumpCount);
            // Pulling the stick back while jump is still held for 0.1 s starts the push-off. Jump
            // is released only afterwards, and the attack follows in the air.
            input.move = Vector3.back;
            yield return new WaitForSeconds(.1f);
            input.jump = false;
            input.primary = true;
            yield return Record("10-Push-off-air-combo", .5f, 12f);
            input.primary = false;
            input.move = Vector3.zero;
            Log("PUSH_OFF position=" + (actor.footPosition - home) + " jumps=" + actor.characterMotor.jumpCount);
            UnityEngine.Object.Destroy(wall);

            Reset();
            // Ending Awakening explicitly before GeometryChecks lets the reversion log show the
            // base kit.
            actor.GetComponent<Awakening>().End("qa-reversion");
            yield return new WaitForSeconds(.2f);
            Log("REVERSION primary=" + actor.skillLocator.primary.skillDef.skillName + " secondary=" + actor.skillLocator.secondary.skillDef.skillName + " stock=" + actor.skillLocator.secondary.stock + " specialStock=" + actor.skillLocator.special.stock);
            yield return GeometryChecks(target);
            yield return LifecycleChecks();
            Log("VISUAL_CHECKPOINT_COMPLETE — captures and gameplay logs require review; not a remote multiplayer or auditory verdict.");
            AkSoundEngine.StopOutputCapture();
            UnityEngine.Object.Destroy(input);
            Application.Quit();
        }

        /// <summary>
        /// Clears every input, restores a forward aim, returns the actor to home, resets the weapon
        /// machine and refreshes the aim timer. It does not touch captureAngle, captureFocus, items
        /// or Awakening, so callers restore those themselves.
        /// </summary>
        static void Reset()
        {
            input.Clear();
            input.aim = Vector3.forward;
            Place(actor, home);
            weapon.SetNextStateToMain();
            actor.SetAimTimer(1f);
        }

        /// <summary>
        /// Writes one PASS or FAIL line through Log. It does not stop the routine, so later checks
        /// still run after a failure.
        /// </summary>
        static void Check(string name, bool pass, string detail)
        {
            Log((pass ? "PASS " : "FAIL ") + name + " " + detail);
        }

        /// <summary>
        /// Calls Combat.Cone directly with fixed arguments instead of using a skill input, so each
        /// case depends only on where the target is placed. The target must take 84 in the first
        /// two cases and nothing in the other three. The case names say what each placement tests.
        /// </summary>
        static IEnumerator GeometryChecks(CharacterBody target)
        {
            Reset();
            // The target is forced back to the monster team because later steps in this routine
            // switch it between teams.
            target.teamComponent.teamIndex = TeamIndex.Monster;
            var outsideCases = new[] {
                new Vector3(0, 0, 6), new Vector3(5f, 0, 4f), new Vector3(6f, 0, -3f),
                new Vector3(0, 0, 13f), new Vector3(0, 5f, 5f)
            };
            var names = new[] { "straight-front", "straight-wide-arc", "straight-outside-angle", "straight-outside-range", "straight-outside-height" };
            for (int i = 0; i < outsideCases.Length; i++)
            {
                Place(target, home + outsideCases[i]);
                yield return new WaitForSeconds(.1f);
                var targetBefore = target.healthComponent.health;
                var hitCount = Combat.Cone(actor, actor.corePosition, Vector3.forward, 9f, 150f, 7f, 1f, 0f,
                    new HashSet<HealthComponent>(), 1.55f,
                    falling: false, 1f);
                var dealt = targetBefore - target.healthComponent.health;
                // The first two placements expect exactly 84 within 0.1. Placements 2 to 4 must
                // deal exactly zero.
                Check(names[i], i < 2 ? Mathf.Abs(dealt - 84f) < .1f : dealt == 0f, "hits=" + hitCount + " damage=" + dealt);
            }
            // The same cone against the same spot with the target on the player team must leave
            // its health unchanged.
            Place(target, home + Vector3.forward * 6f);
            target.teamComponent.teamIndex = TeamIndex.Player;
            yield return new WaitForSeconds(.1f);
            var ally = target.healthComponent.health;
            Combat.Cone(actor, actor.corePosition, Vector3.forward, 9f, 150f, 7f, 1f, 0f,
                new HashSet<HealthComponent>(), 1.55f, falling: false,
                1f);
            Check("straight-ally", target.healthComponent.health == ally, "damage=" + (ally - target.healthComponent.health));
            target.teamComponent.teamIndex = TeamIndex.Monster;
            // A 15×8×1 cube at z 3 stands between the actor and the target at z 6, so any damage
            // here means the cone ignored world geometry.
            var wall = Fixture("Asuma terrain occlusion QA", home + new Vector3(0, 3f, 3f), new Vector3(15f, 8f, 1f));
            yield return new WaitForSeconds(.1f);
            var occluded = target.healthComponent.health;
            Combat.Cone(actor, actor.corePosition, Vector3.forward, 9f, 150f, 7f, 1f, 0f,
                new HashSet<HealthComponent>(), 1.55f, falling: false,
                1f);
            Check("straight-terrain", target.healthComponent.health == occluded, "damage=" + (occluded - target.healthComponent.health));
            UnityEngine.Object.Destroy(wall);
            yield return new WaitForSeconds(.1f);
            yield return BossCheck();

            Place(target, home + Vector3.forward * 6f);
            // The second target at z 14 sits past the wall fixture at z 10. A wave from the actor
            // must reach the front target but not this one.
            var behind = Spawn("BeetleMaster", home + Vector3.forward * 14f, 100000f);
            yield return new WaitForSeconds(.4f);

            wall = Fixture("Asuma wave occlusion QA", home + new Vector3(0, 3f, 10f), new Vector3(18f, 8f, 1f));
            var beforeWave = target.healthComponent.health;
            var behindWave = behind.healthComponent.health;
            // The wave starts 0.7 ahead of the actor's core. The front target must lose 72 and the
            // one behind the wall nothing.
            WindWave.Spawn(actor, actor.corePosition + Vector3.forward * .7f, Vector3.forward);
            yield return new WaitForSeconds(.5f);
            Check("wave-single-hit", Mathf.Abs(beforeWave - target.healthComponent.health - 72f) < .1f,
                "damage=" + (beforeWave - target.healthComponent.health));
            Check("wave-terrain", behind.healthComponent.health == behindWave,
                "behindDamage=" + (behindWave - behind.healthComponent.health));
            UnityEngine.Object.Destroy(wall);
            yield return new WaitForSeconds(.1f);
            // With the wall gone, health is sampled again and one wave must take 72 from each
            // target, so it passes through the first body and hits the second.
            beforeWave = target.healthComponent.health;
            behindWave = behind.healthComponent.health;
            WindWave.Spawn(actor, actor.corePosition + Vector3.forward * .7f, Vector3.forward);
            yield return new WaitForSeconds(.5f);
            Check("wave-pierce-two", Mathf.Abs(beforeWave - target.healthComponent.health - 72f) < .1f
                && Mathf.Abs(behindWave - behind.healthComponent.health - 72f) < .1f,
                    "front=" + (beforeWave - target.healthComponent.health)
                    + " back=" + (behindWave - behind.healthComponent.health));

            // The ash volume's expected centre is 9.75 ahead of a point 0.55 above the core. One
            // target is placed 10 units above that centre and the other 21 above.
            var mouth = actor.corePosition + Vector3.up * .55f;
            var ashCenter = mouth + Vector3.forward * 9.75f;
            Place(target, ashCenter + Vector3.up * 10f);
            Place(behind, ashCenter + Vector3.up * 21f);
            yield return new WaitForSeconds(.1f);
            var ashBefore = target.healthComponent.health;
            var ashBehindBefore = behind.healthComponent.health;
            AshVolume.Spawn(actor, mouth, Vector3.forward, .8f);
            yield return new WaitForSeconds(.86f);
            // The target 10 above must lose at least 191.9, and the one 21 above nothing.
            Check("ash-three-dimensional", ashBefore - target.healthComponent.health >= 191.9f,
                "aboveDamage=" + (ashBefore - target.healthComponent.health));
            Check("ash-outside-radius", behind.healthComponent.health == ashBehindBefore,
                "outsideDamage=" + (ashBehindBefore - behind.healthComponent.health));
            // Extra time before the next layout, so damage left over from this volume is not
            // counted in the occlusion checks.
            yield return new WaitForSeconds(3.2f);

            Place(target, home + Vector3.forward * 6f);
            Place(behind, home + Vector3.right * 3f);
            behind.teamComponent.teamIndex = TeamIndex.Player;
            // The 18×8×1 wall at z 3 sits between the mouth and the target at z 6. The second body
            // becomes an ally 3 units to the right. Both must take no damage.
            wall = Fixture("Asuma ash occlusion QA", home + new Vector3(0f, 3f, 3f), new Vector3(18f, 8f, 1f));
            yield return new WaitForSeconds(.1f);
            ashBefore = target.healthComponent.health;
            ashBehindBefore = behind.healthComponent.health;
            AshVolume.Spawn(actor, mouth, Vector3.forward, .8f);
            yield return new WaitForSeconds(.86f);
            Check("ash-terrain", target.healthComponent.health == ashBefore, "damage=" + (ashBefore - target.healthComponent.health));
            Check("ash-ally", behind.healthComponent.health == ashBehindBefore, "damage=" + (ashBehindBefore - behind.healthComponent.health));
            UnityEngine.Object.Destroy(wall);
            NetworkServer.Destroy(behind.gameObject);
            NetworkServer.Destroy(target.gameObject);

            // The egg is instantiated directly instead of through Spawn, so it gets no TestPin and
            // keeps its prefab's team. Its health, armour and regen are overwritten so a cone hit
            // shows as an exact drop of 84. The team is logged with the result.
            var eggObject = UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab("VultureEggBody"), home + Vector3.forward * 2f, Quaternion.identity);
            NetworkServer.Spawn(eggObject);
            yield return new WaitForSeconds(.3f);
            var egg = eggObject.GetComponent<CharacterBody>();
            egg.baseMaxHealth = 100000f;
            egg.baseArmor = 0f;
            egg.baseRegen = 0f;
            egg.RecalculateStats();
            egg.healthComponent.health = 100000f;
            var eggBefore = egg.healthComponent.health;
            Combat.Cone(actor, actor.corePosition, Vector3.forward, 9f, 150f, 7f, 1f, 0f,
                new HashSet<HealthComponent>(), 1.55f, falling: false,
                1f);
            Check("neutral-vulture-egg", Mathf.Abs(eggBefore - egg.healthComponent.health - 84f) < .1f,
                "team=" + egg.teamComponent.teamIndex + " damage=" + (eggBefore - egg.healthComponent.health));
            NetworkServer.Destroy(eggObject);
        }

        /// <summary>
        /// Follows one Awakening through the secondary's recharge, the special lock, natural
        /// expiry, the post-expiry cooldown and cleanup on death and respawn.
        /// </summary>
        static IEnumerator LifecycleChecks()
        {
            Reset();
            var form = actor.GetComponent<Awakening>();
            // Stock is forced to 1 so the special can fire whatever earlier sections spent.
            actor.skillLocator.special.stock = 1;
            input.special = true; yield return new WaitForSeconds(.08f); input.special = false;
            yield return Record("11-Clean-Awakening", 1.3f, 9f);
            Check("clean-awakening", form.IsActive, "active=" + form.IsActive);
            var deadline = form.EndAt;
            // Emptying the secondary and zeroing its stopwatch gives a known start. After 2.65 s
            // exactly one charge must have returned.
            actor.skillLocator.secondary.stock = 0;
            actor.skillLocator.secondary.rechargeStopwatch = 0f;
            yield return new WaitForSeconds(2.65f);
            Check("sequential-one-stock", actor.skillLocator.secondary.stock == 1, "stock=" + actor.skillLocator.secondary.stock);
            // While active, the special must show 0 stock and refuse to execute.
            Check("special-locked-active", actor.skillLocator.special.stock == 0
                && !SkillSetup.Special.CanExecute(actor.skillLocator.special),
                "stock=" + actor.skillLocator.special.stock + " recharge="
                + actor.skillLocator.special.rechargeStopwatch);
            while (form.Remaining > .6f) yield return new WaitForSeconds(.1f);
            yield return Record("12-Natural-reversion", .8f, 9f);
            Check("natural-expiry", actor.skillLocator.secondary.skillDef == SkillSetup.Secondary
                && actor.skillLocator.special.stock == 0
                && Mathf.Abs(actor.skillLocator.special.rechargeStopwatch - (Awakening.Now - deadline)) < .12f,
                "specialRecharge=" + actor.skillLocator.special.rechargeStopwatch
                + " elapsedAfterExpiry=" + (Awakening.Now - deadline));
            // One more second after expiry, the special's stopwatch must read between 0.8 and 1.5.
            yield return new WaitForSeconds(1.0f);
            Check("cooldown-after-expiry", actor.skillLocator.special.rechargeStopwatch > .8f
                && actor.skillLocator.special.rechargeStopwatch < 1.5f,
                "recharge=" + actor.skillLocator.special.rechargeStopwatch);
            // Awakening is started again just before the actor dies. Within 0.3 s the form must be
            // inactive and the base secondary restored.
            form.Begin();
            yield return new WaitForSeconds(.1f);
            var master = actor.master;
            actor.healthComponent.Suicide();
            yield return new WaitForSeconds(.3f);
            Check("death-cleanup", !form.IsActive && actor.skillLocator.secondary.skillDef == SkillSetup.Secondary, "active=" + form.IsActive);
            // The respawned body is checked for the base kit: not Awakened, base secondary,
            // special stock 0. This routine does not reassign actor.
            var revived = master.Respawn(home + Vector3.up * 2f, Quaternion.identity, false);
            yield return new WaitForSeconds(.4f);
            Check("respawn-base-kit", revived && !Awakening.Active(revived)
                && revived.skillLocator.secondary.skillDef == SkillSetup.Secondary
                && revived.skillLocator.special.stock == 0,
                "body=" + (revived ? revived.name : "null"));
        }

        /// <summary>
        /// Uses the boss's main hurt box as the aim point and checks that one cone hit costs the
        /// boss 84 in total, even though several of its hurt boxes overlap the cone's area.
        /// </summary>
        static IEnumerator BossCheck()
        {
            var boss = Spawn("VagrantMaster", home + Vector3.forward * 6f, 100000f);
            yield return new WaitForSeconds(2.0f);
            Log("BOSS originalCoreDelta=" + (boss.corePosition - actor.corePosition)
                + " mainHurtDelta=" + (boss.mainHurtBox.transform.position - actor.corePosition));
            // Preserve the actual core/hurtbox offset, but select the real geometry at the sword range.
            Place(boss, boss.footPosition + actor.corePosition + Vector3.forward * 6f
                - boss.mainHurtBox.transform.position);
            yield return new WaitForSeconds(.15f);
            var hp = boss.healthComponent.health;
            var origin = boss.mainHurtBox.transform.position - actor.corePosition;
            // Counts the boss's hurt-box colliders inside a 9-unit sphere around the actor. This
            // is logged to show how many boxes the single 84 damage covered.
            var overlapsBeforeFix = Physics.OverlapSphere(actor.corePosition, 9f,
                LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide).Count(c => c.GetComponent<HurtBox>() && c.GetComponent<HurtBox>().healthComponent == boss.healthComponent);
            var acceptedHits = Combat.Cone(actor, actor.corePosition, origin.normalized,
                9f, 150f, 7f, 1f, 0f,
                new HashSet<HealthComponent>(), 1.55f, falling: false, 1f);
            Check("boss-health-dedup", Mathf.Abs(hp - boss.healthComponent.health - 84f) < .1f,
                "hurtboxes=" + boss.GetComponentsInChildren<HurtBox>().Length + " overlapping=" + overlapsBeforeFix + " dedupHits="
                + acceptedHits + " damage=" + (hp - boss.healthComponent.health)
                + " mainDelta=" + (boss.mainHurtBox.transform.position - actor.corePosition));
            yield return Record("Boss-actual-hit-frame", .2f, 18f);
            NetworkServer.Destroy(boss.gameObject);
        }

        /// <summary>
        /// Two wall checks. Releasing jump mid-run must end the run within 0.12 s, and a ceiling
        /// must stop the ascent.
        /// </summary>
        static IEnumerator WallClosure()
        {
            Reset();
            yield return new WaitForSeconds(.1f);
            var wall = Fixture("Asuma wall release QA", home + new Vector3(0f, 10f, 3f), new Vector3(12f, 20f, .5f));
            input.move = Vector3.forward; input.jump = true;
            yield return new WaitForSeconds(.75f);
            var started = actor.GetComponent<WallRun>().Running;
            input.jump = false;
            yield return new WaitForSeconds(.12f);
            Check("wall-release-detach", started && !actor.GetComponent<WallRun>().Running,
                "started=" + started + " running=" + actor.GetComponent<WallRun>().Running);

            Reset();
            yield return new WaitForSeconds(.1f);
            // The 12×0.5×8 ceiling centred 6 up spans heights 5.75 to 6.25. Foot height must stay
            // below 5.7 and the run must have ended.
            var ceiling = Fixture("Asuma ceiling QA", home + new Vector3(0f, 6f, 2f), new Vector3(12f, .5f, 8f));
            input.move = Vector3.forward; input.jump = true;
            yield return Record("Wall-ceiling-collision", 1.4f, 14f);
            Check("wall-ceiling-stop", !actor.GetComponent<WallRun>().Running
                && actor.footPosition.y - home.y < 5.7f,
                "running=" + actor.GetComponent<WallRun>().Running
                + " height=" + (actor.footPosition.y - home.y));
            UnityEngine.Object.Destroy(ceiling);
            UnityEngine.Object.Destroy(wall);
            Reset();
            yield return new WaitForSeconds(.15f);
        }

        /// <summary>
        /// Builds a plain cube on the world layer at the given centre and scale. It uses the game's
        /// deferred standard shader when found, else Unity's Standard. Physics.SyncTransforms makes
        /// the new collider visible to queries made in the same frame. Callers destroy the returned
        /// object.
        /// </summary>
        static GameObject Fixture(string name, Vector3 position, Vector3 scale)
        {
            var g = GameObject.CreatePrimitive(PrimitiveType.Cube);
            g.name = name;
            g.layer = LayerIndex.world.intVal;
            g.transform.position = position;
            g.transform.localScale = scale;
            g.GetComponent<Renderer>().material = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
            g.GetComponent<Renderer>().material.color = new Color(.24f, .28f, .31f);
            Physics.SyncTransforms();
            return g;
        }

        /// <summary>
        /// Summons the named master on the monster team past the team limit and disables its AI. It
        /// replaces health, regen and armour, fills health, and adds a TestPin before the final
        /// Place so the pin records the requested spot.
        /// </summary>
        static CharacterBody Spawn(string masterName, Vector3 foot, float health)
        {
            var summon = new MasterSummon
            {
                masterPrefab = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + masterName),
                position = foot, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Monster,
                ignoreTeamMemberLimit = true
            };
            var master = summon.Perform();
            var body = master.GetBody();
            foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            body.baseMaxHealth = health; body.baseRegen = 0f; body.baseArmor = 0f;
            body.RecalculateStats(); body.healthComponent.health = body.maxHealth;
            body.gameObject.AddComponent<TestPin>();
            Place(body, foot);
            return body;
        }
        /// <summary>
        /// Captures into a folder named after the label until scaled game time passes the duration.
        /// Each loop waits for end of frame, captures, then waits 0.075 s, so a 1.05 s recording
        /// yields at most 14 frames.
        /// </summary>
        static IEnumerator Record(string label, float duration, float distance)
        {
            var dir = Path.Combine(evidence, label);
            Directory.CreateDirectory(dir);
            float end = Time.time + duration;
            while (Time.time < end)
            {
                yield return new WaitForEndOfFrame();
                // The shared counter is incremented before use, so the first frame of the session
                // is 00001.png.
                Capture(Path.Combine(dir, (++frame).ToString("D5") + ".png"), distance);
                yield return new WaitForSeconds(.075f);
            }
        }
        /// <summary>
        /// Renders one 960×720 frame from a temporary camera and fill light, writes it as PNG,
        /// appends its elapsed time to frames.csv and destroys every temporary object it created.
        /// </summary>
        static void Capture(string file, float distance)
        {
            // Measured from captureStart in realtime, so pauses or time scaling do not shift
            // frames against the audio.
            float elapsed = Time.realtimeSinceStartup - captureStart;
            var cameraObject = new GameObject("Asuma QA camera");
            var camera = cameraObject.AddComponent<Camera>();
            // With no focus set, the camera aims 1 unit ahead of the core, or 7 ahead when the
            // distance exceeds 25, which keeps far shots centred further forward.
            var focus = captureFocus ?? actor.corePosition + Vector3.forward * (distance > 25f ? 7f : 1f);
            camera.transform.position = focus + captureAngle * distance;
            camera.transform.LookAt(focus);
            camera.fieldOfView = 48f;
            camera.renderingPath = RenderingPath.DeferredShading;
            var fillLight = new GameObject("Asuma QA fill").AddComponent<Light>();
            fillLight.type = LightType.Directional;
            // The light points where the camera looks, so the side facing the camera is lit.
            fillLight.transform.rotation = camera.transform.rotation;
            fillLight.intensity = .8f;
            var target = new RenderTexture(960, 720, 24);
            camera.targetTexture = target;
            // The word mark is intentionally camera-facing. This is only an isolated evidence render;
            // gameplay mesh/rig orientation remains untouched.
            var labelledMeshes = UnityEngine.Object.FindObjectsOfType<AsumaEffects01.AshVisual>()
                .SelectMany(v => v.GetComponentsInChildren<MeshRenderer>())
                .Concat(UnityEngine.Object.FindObjectsOfType<AsumaEffects01.VictimBurnVisual>()
                    .SelectMany(v => v.GetComponentsInChildren<MeshRenderer>()))
                .Select(r => r.transform).Distinct().ToArray();
            var originalRotations = labelledMeshes.Select(t => t.rotation).ToArray();
            // The finally block puts the saved rotations back even if Render throws, and skips any
            // transform destroyed in the meantime.
            try
            {
                foreach (var labelled in labelledMeshes) labelled.rotation = camera.transform.rotation;
                camera.Render();
            }
            finally
            {
                for (int i = 0; i < labelledMeshes.Length; i++) if (labelledMeshes[i])
                    labelledMeshes[i].rotation = originalRotations[i];
            }
            // ReadPixels reads from the active render texture, so it is switched in for the read
            // and the previous one is restored afterwards.
            var activeTarget = RenderTexture.active;
            RenderTexture.active = target;
            var image = new Texture2D(960, 720, TextureFormat.RGB24, false);
            image.ReadPixels(new Rect(0, 0, 960, 720), 0, 0); image.Apply();
            File.WriteAllBytes(file, image.EncodeToPNG());
            RenderTexture.active = activeTarget;
            UnityEngine.Object.Destroy(image); UnityEngine.Object.Destroy(target);
            UnityEngine.Object.Destroy(cameraObject);
            UnityEngine.Object.Destroy(fillLight.gameObject);
            // Invariant culture keeps the decimal separator a dot whatever the system locale, so
            // the CSV parses the same everywhere.
            File.AppendAllText(Path.Combine(evidence, "frames.csv"), "\"" + file + "\"," + elapsed.ToString("F6", CultureInfo.InvariantCulture) + "\n");
        }

        /// <summary>
        /// One sampled mesh point from the wall scan. It keeps the start point and normal, the
        /// ranking score, the lowest normal y seen on its walk, the total bend and the collider
        /// name.
        /// </summary>
        struct WallCandidate { public Vector3 p,n; public float score,minY,turn;
            public string name; }
        /// <summary>
        /// Records jumps, an air attack, blade close-ups and HUD screenshots. It checks the icon
        /// swap, which attacks apply WindWound and what that does to healing, compares boss damage
        /// with wounds off and on, then runs RealWallCheck.
        /// </summary>
        static IEnumerator ReleaseCandidate()
        {
            Log("RC01 scene=" + SceneManager.GetActiveScene().name
                + " native-input automated; not manual feel");
            Reset();
            var visual = Visual.Find(actor);
            yield return new WaitForSeconds(.3f);
            captureAngle = new Vector3(.8f, .1f, -.6f);
            // Jump is held only for the 0.12 s first recording. The second recording follows the
            // apex and the fall.
            input.jump = true; yield return Record("RC-Single-jump", .12f, 7f); input.jump = false;
            yield return Record("RC-Single-apex-fall", 1.6f, 7f);
            Reset();
            yield return new WaitForSeconds(.25f);
            // A tap, then 0.25 s, then a second press recorded as the double jump.
            input.jump = true; yield return new WaitForSeconds(.12f); input.jump = false;
            yield return new WaitForSeconds(.25f);
            input.jump = true; yield return Record("RC-Double-flip", .12f, 7f); input.jump = false;
            yield return Record("RC-Double-to-fall", 1.9f, 7f);
            Reset();
            // Starting 35 units up gives the air attack room to finish in the air. Afterwards the
            // visual's current role name must end with "Air_Fall".
            Place(actor, home + Vector3.up * 35f);
            input.primary = true; yield return Record("RC-Air-attack", .4f, 7f); input.primary = false;
            yield return Record("RC-Air-attack-to-fall", 1.0f, 7f);
            Check("attack-return-fall", visual.Current.EndsWith("Air_Fall"), "role=" + visual.Current);
            Reset();
            yield return new WaitForSeconds(.3f);
            captureAngle = new Vector3(.4f, .1f, .9f);
            yield return Record("RC-Blades-normal-close", 1.0f, 3.5f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Normal-EN.png"));
            var form = actor.GetComponent<Awakening>();
            form.Begin();
            yield return Record("RC-Blades-awake-close", 1.0f, 5f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Awake-EN.png"));
            captureAngle = new Vector3(-.6f, .25f, -.75f);
            yield return Record("RC-Blades-awake-default", .8f, 8f);
            form.End("icon-reversion");
            yield return new WaitForSeconds(.2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Reverted-EN.png"));
            // Passes when the base secondary is back and its icon differs from the awakened one.
            Check("icon-swap-revert", actor.skillLocator.secondary.skillDef == SkillSetup.Secondary
                && SkillSetup.Secondary.icon != SkillSetup.AwakenedSecondary.icon, "skin=" + VoiceVariants.Language(actor));
            // The victim sits 2 ahead in reach of the primary. The control sits 8 to the right and
            // is only used for the heal comparison.
            var victim = Spawn("BeetleMaster", home + Vector3.forward * 2f, 10000f);
            var control = Spawn("BeetleMaster", home + Vector3.right * 8f, 10000f);
            yield return new WaitForSeconds(2f);
            input.primary = true; yield return new WaitForSeconds(.35f); input.primary = false;
            yield return new WaitForSeconds(.4f);
            Check("normal-primary-excluded", !victim.GetComponent<WindWound>(),
                "wound=" + (bool)victim.GetComponent<WindWound>());
            // A single straight-line tap must leave an active WindWound on the victim.
            Reset(); input.secondary = true; yield return new WaitForSeconds(.05f); input.secondary = false;
            yield return Record("RC-Straight-wound", .6f, 10f);
            Check("normal-secondary-wound", victim.GetComponent<WindWound>()
                && victim.GetComponent<WindWound>().Active, "bleeding=" + victim.HasBuff(RoR2.RoR2Content.Buffs.Bleeding));
            // Both bodies lose 100 and are healed 40. The wounded victim's heal must return 0
            // while the control's returns more than 39.
            victim.healthComponent.health -= 100f;
            control.healthComponent.health -= 100f;
            var blocked = victim.healthComponent.Heal(40f, default, true);
            var normalControl = control.healthComponent.Heal(40f, default, true);
            Check("heal-block-and-control", blocked == 0f && normalControl > 39f,
                "blocked=" + blocked + " control=" + normalControl);
            // After 3.3 s the victim must heal normally again.
            yield return new WaitForSeconds(3.3f);
            var restored = victim.healthComponent.Heal(40f, default, true);
            Check("heal-restored", restored > 39f, "restored=" + restored);
            Reset();
            Place(victim, home + Vector3.forward * 7f);
            actor.skillLocator.utility.stock = 1;
            input.utility = true; yield return new WaitForSeconds(.05f); input.utility = false;
            yield return new WaitForSeconds(1f);
            // This passes only if no WindWound component remains on the victim, about 4.3 s after
            // the straight-line hit applied one.
            Check("ash-excluded", !victim.GetComponent<WindWound>(),
                "wound=" + (bool)victim.GetComponent<WindWound>());
            // Wounds also apply while Awakened.
            Reset();
            Place(victim, home + Vector3.forward * 2f);
            form.Begin();
            input.primary = true; yield return Record("RC-Awake-primary-wound", .55f, 8f); input.primary = false;
            Check("awake-primary-wound", victim.GetComponent<WindWound>()
                && victim.GetComponent<WindWound>().Active,
                "bleeding=" + victim.HasBuff(RoR2.RoR2Content.Buffs.Bleeding));
            NetworkServer.Destroy(victim.gameObject);
            NetworkServer.Destroy(control.gameObject);
            Reset();
            yield return new WaitForSeconds(.3f);
            // Summoned directly rather than through Spawn, so the boss keeps its own health and
            // armour, which are logged below. After 2.5 s it is placed so its main hurt box is at
            // core+(0,8,23). The TestPin is added only after that, so the pin holds the adjusted
            // spot.
            var bossMaster = new MasterSummon
            {
                masterPrefab = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/VagrantMaster"),
                position = home + Vector3.forward * 24f + Vector3.up * 8f, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
            }.Perform();
            var boss = bossMaster.GetBody();
            foreach (var ai in bossMaster.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            yield return new WaitForSeconds(2.5f);
            Place(boss, boss.footPosition + actor.corePosition + new Vector3(0, 8f, 23f)
                - boss.mainHurtBox.transform.position);
            boss.gameObject.AddComponent<TestPin>();
            Log("RC_VAGRANT level=" + boss.level + " health=" + boss.maxHealth + " armor=" + boss.armor
                + " actorLevel=" + actor.level + " damage=" + actor.damage
                + " items=" + actor.inventory.GetTotalItemCount()
                + " wave=" + Tuning.WaveDamage.Value + " ash=" + Tuning.AshDamage.Value);
            // Two passes of three aimed waves. Pass 0 has WindWound disabled and pass 1 has it
            // enabled. Each pass restarts Awakening, refills the secondary to 6 and waits 3.2 s
            // before reading the loss.
            var losses = new float[2];
            captureAngle = new Vector3(.9f, .1f, -.4f);
            captureFocus = (actor.corePosition + boss.corePosition) * .5f;
            for (int pass = 0; pass < 2; pass++)
            {
                // The registry is also the diagnostic: separately render the same
                // measurement with and without credited body effects.
                WindWound.DiagnosticDisabled = pass == 0;
                // Ending and restarting the form gives both passes the same starting state.
                form.End("test-renew"); form.Begin();
                actor.skillLocator.secondary.stock = 6;
                var before = boss.healthComponent.health;
                for (int shot = 0; shot < 3; shot++)
                {
                    // The aim is recomputed before each shot because the boss's main hurt box can
                    // move.
                    input.aim = (boss.mainHurtBox.transform.position - actor.corePosition).normalized;
                    input.secondary = true; yield return new WaitForSeconds(.04f); input.secondary = false;
                    yield return Record("RC-Vagrant-" + (pass == 0 ? "baseline" : "wounds")
                        + "-" + shot, .86f, 36f);
                }
                yield return new WaitForSeconds(3.2f);
                losses[pass] = before - boss.healthComponent.health;
                Log("RC_VAGRANT_PASS " + pass + " threeWaveLoss=" + losses[pass]);
            }
            WindWound.DiagnosticDisabled = false;
            // Damage/armor variance may accumulate between the two independent three-wave passes.
            Check("wind-extra-damage", losses[1] > losses[0] && losses[1] < losses[0] * 1.6f,
                "baseline=" + losses[0] + " wounded=" + losses[1] + " extra=" + (losses[1] - losses[0]));
            NetworkServer.Destroy(boss.gameObject);
            NetworkServer.Destroy(bossMaster.gameObject);
            form.End("done");
            // The focus is cleared so RealWallCheck's frames are not aimed at the removed boss.
            captureFocus = null;
            Reset();
            yield return RealWallCheck();
            Reset();
            Log("RC01_COMPLETE");
        }

        /// <summary>
        /// Scans world mesh triangles below home, walks each usable point up its surface with
        /// sphere casts to estimate the curve, ranks the results, then presses the actor against
        /// the top candidate and counts wall-run contacts. Overhang mode changes the filters, the
        /// placement offset and the sample count, and it ends before the straight-wall checks.
        /// </summary>
        static IEnumerator RealWallCheck()
        {
            bool overhangMode = File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "revision-rc01-overhang";
            var candidates = new List<WallCandidate>();
            int scanned = 0;
            foreach (var shape in UnityEngine.Object.FindObjectsOfType<MeshCollider>())
            {
                // Only mesh colliders on the world layer, named with the "GP" prefix, whose bounds
                // centre lies at least 80 below home, are sampled. Meshes whose data cannot be
                // read are skipped.
                if (shape.gameObject.layer != LayerIndex.world.intVal || !shape.sharedMesh) continue;
                if (shape.bounds.center.y > home.y - 80f || !shape.name.StartsWith("GP")) continue;
                Vector3[] vertices;
                int[] triangles;
                try { vertices = shape.sharedMesh.vertices; triangles = shape.sharedMesh.triangles; }
                catch { continue; }
                // Limits sampling to about 180 triangles per mesh. 1800 triangles give a stride of
                // 10. Meshes with fewer than 360 triangles are sampled in full.
                int stride = Mathf.Max(1, triangles.Length / 3 / 180);
                for (int triangle = 0; triangle < triangles.Length / 3; triangle += stride)
                {
                    int i = triangle * 3;
                    var a = shape.transform.TransformPoint(vertices[triangles[i]]);
                    var b = shape.transform.TransformPoint(vertices[triangles[i + 1]]);
                    var c = shape.transform.TransformPoint(vertices[triangles[i + 2]]);
                    // The normal comes from the triangle's winding in world space, so its sign
                    // decides which side counts as facing out.
                    var mouthNormal = Vector3.Cross(b - a, c - a).normalized;
                    // Overhang mode keeps faces whose normal y lies in [-0.5, -0.32]. Normal mode
                    // keeps near-vertical faces with |y| ≤ 0.28.
                    if (overhangMode ? mouthNormal.y > -.32f || mouthNormal.y < -.50f : Mathf.Abs(mouthNormal.y) > .28f) continue;
                    // A ray fired back from 1.2 units out along the normal must hit this same
                    // collider within 1.5, which drops points covered by other geometry.
                    if (!Physics.Raycast((a + b + c) / 3f + mouthNormal * 1.2f, -mouthNormal,
                        out var hit, 1.5f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) || hit.collider != shape) continue;
                    var point = hit.point; var normal = hit.normal;
                    // The walk climbs along world up projected onto the surface.
                    var sideSurface = Vector3.ProjectOnPlane(Vector3.up, normal).normalized;
                    float angle = 0f, minimumHeight = normal.y, distance = 0f, localRadius = 0f;
                    // Up to 26 steps of 0.45. A step fails, and the walk ends, when the cast
                    // misses, the normal bends more than about 57 degrees (dot below 0.55) or its
                    // y leaves [-0.62, 0.6].
                    for (int step = 0; step < 26; step++)
                    {
                        if (!Physics.SphereCast(point + normal * .9f + sideSurface * .45f, .1f,
                            -normal, out var continued, 1.7f, LayerIndex.world.mask,
                            QueryTriggerInteraction.Ignore)
                            || Vector3.Dot(normal, continued.normal) < .55f || continued.normal.y < -.62f || continued.normal.y > .6f) break;
                        var step_angle = Vector3.Angle(normal, continued.normal);
                        localRadius = Mathf.Max(localRadius, step_angle);
                        // The climb direction is rotated with the normal so it keeps following a
                        // curving surface.
                        sideSurface = Quaternion.FromToRotation(normal, continued.normal) * sideSurface;
                        angle += step_angle;
                        normal = continued.normal;
                        point = continued.point;
                        minimumHeight = Mathf.Min(minimumHeight, normal.y);
                        distance += .45f;
                    }
                    scanned++;
                    // A normal-mode pass needs the end more than 4 from the start, more than 5
                    // units walked (at least 12 steps), a total bend between 15 and 120 degrees
                    // and no step over 40. For distance 6, bend 40, minY -0.2 and "Ring" in the
                    // name, the score is 6 + 3.2 + 5 + 5 = 19.2. Bend past 65 adds nothing.
                    if (overhangMode
                        ? Vector3.Distance(hit.point, point) > 2f && distance > 2.5f && localRadius < 35f
                        : Vector3.Distance(hit.point, point) > 4f && distance > 5f && angle > 15f && angle < 120f && localRadius < 40f)
                        candidates.Add(new WallCandidate { p = hit.point, n = hit.normal,
                            score = Vector3.Distance(hit.point, point) + Mathf.Min(angle, 65f) * .08f
                                - Mathf.Min(0f, minimumHeight) * 25f + (shape.name.Contains("Ring") ? 5 : 0),
                            minY = minimumHeight, turn = angle, name = shape.name });
                }
            }
            var ranked = candidates.OrderByDescending(x => x.score).ToArray();
            Log("REAL_WALL_SCAN checked=" + scanned + " candidates=" + ranked.Length);
            // The top 30 are written before the empty check, so the file exists even when no
            // candidate passed.
            File.WriteAllLines(Path.Combine(evidence, "RealWallCandidates.txt"),
                ranked.Take(30).Select(x => x.name + " point=" + x.p + " normal=" + x.n
                    + " predictedTurn=" + x.turn + " minY=" + x.minY));
            if (ranked.Length == 0) { Check("real-curved-surface", false, "No usable actual mesh found"); yield break; }
            var wall = ranked[0];
            Log("REAL_WALL_SELECTED " + wall.name + " point=" + wall.p + " normal=" + wall.n
                + " predictedMinY=" + wall.minY);
            float turnedAngle = 0f, minNormalY = 0f; int contacts = 0;
            Vector3 incomingNormal;
            bool overhang = File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "revision-rc01-overhang";
            var outward = Vector3.ProjectOnPlane(wall.n, Vector3.up).normalized;
            // The offset from core to feet is subtracted, so the core, not the feet, lands 0.65
            // out from the wall point, or 0.85 in overhang mode.
            Place(actor, wall.p + wall.n * (overhang ? .85f : .65f) - (actor.corePosition - actor.footPosition));
            // The horizontal part of the wall normal is used, so the actor aims and pushes level
            // into the surface even on an overhang.
            input.aim = -outward; input.move = -outward; input.jump = true;
            // The camera looks from outside the wall, offset along the wall by the cross product
            // and slightly raised.
            captureAngle = wall.n + Vector3.Cross(wall.n, Vector3.up) * .6f + Vector3.up * .2f;
            var runner = actor.GetComponent<WallRun>(); incomingNormal = wall.n;
            // Starts at 1 so the first running sample sets the minimum.
            minNormalY = 1f;
            // Thirty samples, or 12 in overhang mode, each a 0.1 s recording that also lets time
            // pass.
            for (int sample = 0; sample < (overhang ? 12 : 30); sample++)
            {
                yield return Record("RC-Actual-Titanic-curved-wall", .1f, 11f);
                if (runner.Running)
                {
                    contacts++;
                    // Bend is added only between samples taken while running. The first running
                    // sample is compared with the chosen wall normal, and detached samples leave
                    // the previous normal in place.
                    turnedAngle += Vector3.Angle(incomingNormal, runner.Normal);
                    incomingNormal = runner.Normal;
                    minNormalY = Mathf.Min(minNormalY, runner.Normal.y);
                }
                Log("REAL_WALL_SAMPLE running=" + runner.Running + " pos=" + actor.corePosition
                    + " normal=" + runner.Normal + " surface=" + runner.SurfaceName
                    + " contactAge=" + runner.ContactAge);
            }
            // The continuity check needs 10 contacts (5 in overhang mode) and more than 12 degrees
            // of total bend. The overhang check needs 5 contacts and a running normal y below
            // -0.30.
            Check("real-curved-continuity", contacts >= (overhang ? 5 : 10)
                && turnedAngle > 12f, "contacts=" + contacts + " turn=" + turnedAngle + " minY=" + minNormalY
                + " actual=" + wall.name);
            Check("real-modest-overhang", contacts >= 5 && minNormalY < -.30f, "minY=" + minNormalY);
            input.jump = false; input.move = Vector3.zero;
            yield return new WaitForSeconds(.2f);
            if (overhang) yield break;
            Reset();
            yield return new WaitForSeconds(.2f);
            // A flat 15×16×0.5 cube at z 2 spans heights 0 to 16 for the straight-wall control.
            var straight = Fixture("RC straight sanity", home + new Vector3(0f, 8f, 2f), new Vector3(15f, 16f, .5f));
            input.move = Vector3.forward; input.jump = true;
            yield return Record("RC-Straight-wall-sanity", .6f, 10f);
            Check("straight-wall", runner.Running, "running=" + runner.Running);
            // Normalized, this move is about 15.5 degrees off the wall plane, and the run must
            // still hold.
            input.move = new Vector3(.9f, 0f, .25f).normalized;
            yield return Record("RC-Near-horizontal-wall", .6f, 10f);
            Check("near-horizontal-wall", runner.Running, "travel=" + runner.TravelDirection);
            // Releasing jump must end the run within 0.1 s.
            input.jump = false; yield return new WaitForSeconds(.1f);
            Check("release-detaches", !runner.Running, "running=" + runner.Running);
            UnityEngine.Object.Destroy(straight);
        }
        /// <summary>
        /// Places the native camera behind the Awakened actor to screenshot two wave casts with the
        /// game's own HUD, then removes its hook.
        /// </summary>
        static IEnumerator ReleaseCandidateTwoRear()
        {
            // Override the camera state after the native rig's own LateUpdate has run.
            On.RoR2.CameraRigController.hook_LateUpdate rearHook = (orig, rig) =>
            {
                orig(rig);
                if (!rearCamera || !actor || rig.target != actor.gameObject) return;
                var state = rig.currentCameraState;
                state.position = actor.corePosition + Vector3.up * 1.3f - Vector3.forward * 6.0f;
                state.rotation = Quaternion.LookRotation(
                    actor.corePosition + Vector3.forward * 12.0f - state.position, Vector3.up);
                rig.SetCameraState(state);
            };
            On.RoR2.CameraRigController.LateUpdate += rearHook;
            Reset();
            Visual.Find(actor);
            actor.GetComponent<Awakening>().Begin();
            yield return new WaitForSeconds(.3f);
            // A 2.1-unit close capture focused on the core shows the guard pose before the rear
            // camera takes over.
            captureAngle = new Vector3(.3f, .1f, 1f); captureFocus = actor.corePosition;
            yield return Record("RC02-Awake-guard-close", .6f, 2.1f);
            captureFocus = null;
            rearCamera = true;
            yield return new WaitForSeconds(.4f);
            // The first cast aims straight ahead and the second slightly up. Each gets eight
            // screenshots 0.08 s apart.
            for (int transcript = 0; transcript < 2; transcript++)
            {
                input.aim = transcript == 0 ? Vector3.forward : new Vector3(0f, .3f, 1f).normalized;
                input.secondary = true; yield return new WaitForSeconds(.04f); input.secondary = false;
                // This loop variable hides the static frame counter, so these screenshots do not
                // advance it.
                for (int frame = 0; frame < 8; frame++)
                {
                    yield return new WaitForSeconds(.08f);
                    ScreenCapture.CaptureScreenshot(Path.Combine(evidence,
                        "Rear-NativeCamera-" + transcript + "-" + frame + ".png"));
                    yield return new WaitForEndOfFrame();
                }
                yield return new WaitForSeconds(.35f);
            }
            rearCamera = false;
            On.RoR2.CameraRigController.LateUpdate -= rearHook;
            Log("RC02_REAR_NATIVE_CAMERA captured game camera and HUD with automated behind-body framing; no manual-feel claim");
        }

        /// <summary>
        /// Logs tuning values, then records face close-ups, normal and awakened chains, rear and
        /// angled wave shots, and HUD screenshots under both skins. It checks activation, the
        /// special's recharge lock while active, natural expiry and a 20-second cooldown after the
        /// scheduled end.
        /// </summary>
        static IEnumerator ReleaseCandidateTwo()
        {
            Reset();
            var visual = Visual.Find(actor);
            var form = actor.GetComponent<Awakening>();
            Log("RC02 loadedCooldown=" + Tuning.AwakeCooldown.Value + " SkillDef="
                + SkillSetup.Special.baseRechargeInterval + " active=" + Tuning.AwakeDuration.Value
                + " waveDamage=" + Tuning.WaveDamage.Value
                + " ashDamage=" + Tuning.AshDamage.Value);
            yield return new WaitForSeconds(.3f);
            captureAngle = new Vector3(.1f, .05f, 1f); captureFocus = visual.Socket("mouth", actor.corePosition) + Vector3.up * .06f;
            // The eye meshes are found by name among the visual's skinned renderers. Their shared
            // mesh is edited, so every renderer using it sees the change.
            var eyes = visual.GetComponentsInChildren<SkinnedMeshRenderer>()
                .Where(x => x.name.Contains("eye_l_") || x.name.Contains("eye_r_")).ToArray();
            // Temporarily reproduce the Blender 4.2 import defect on the actual imported meshes.
            foreach (var eye in eyes)
            {
                var uv = eye.sharedMesh.uv;
                // Each UV is scaled by 2 about a fixed pivot for the baseline capture. The second
                // loop scales it by 0.5 about the same pivot, which returns it to its starting
                // value up to float rounding.
                for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(.49414f,.515625f) + (uv[i] - new Vector2(.49414f,.515625f)) * 2f;
                eye.sharedMesh.uv = uv;
            }
            yield return Record("RC02-Face-source-baseline", .35f, .9f);
            foreach (var eye in eyes)
            {
                var uv = eye.sharedMesh.uv;
                for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2(.49414f,.515625f) + (uv[i] - new Vector2(.49414f,.515625f)) * .5f;
                eye.sharedMesh.uv = uv;
            }
            yield return Record("RC02-Face-corrected-close", .5f, .9f);
            captureFocus = null;
            captureAngle = new Vector3(.35f, .12f, .95f);
            yield return Record("RC02-Normal-envelope", .6f, 3.8f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Normal-EN.png"));
            yield return new WaitForEndOfFrame();
            var victim = Spawn("BeetleMaster", home + Vector3.forward * 2f, 100000f);
            yield return new WaitForSeconds(.4f);
            // Two rounds of a full primary chain followed by one straight-line tap, with secondary
            // stock forced to 1 each round.
            for (int i = 0; i < 2; i++)
            {
                input.primary = true; yield return Record("RC02-Normal-chain-" + i, 2.15f, 6f);
                input.primary = false; yield return new WaitForSeconds(.2f);
                actor.skillLocator.secondary.stock = 1;
                input.secondary = true; yield return new WaitForSeconds(.04f); input.secondary = false;
                yield return Record("RC02-Single-line-" + i, 1.0f, 12f);
            }
            NetworkServer.Destroy(victim.gameObject);
            Reset();
            yield return new WaitForSeconds(.3f);
            input.special = true; yield return new WaitForSeconds(.04f); input.special = false;
            yield return Record("RC02-Awakening-envelope", 1.1f, 5f);
            // The scheduled end is read just after activation and is the reference for the expiry
            // and cooldown checks.
            var end = form.EndAt;
            Check("activation", form.IsActive, "end=" + end + " specialStock=" + actor.skillLocator.special.stock);
            captureFocus = visual.Socket("mouth", actor.corePosition) + Vector3.up * .06f;
            captureAngle = new Vector3(.1f, .05f, 1f);
            yield return Record("RC02-Face-awake-close", .45f, .9f);
            captureFocus = null; captureAngle = new Vector3(.4f, .1f, .9f);
            yield return Record("RC02-Awake-envelope", .5f, 5f);
            // Sprinting is forced on directly, and the role and speed it produces are logged.
            input.move = Vector3.forward; actor.isSprinting = true;
            yield return Record("RC02-Awake-sprint", 1.2f, 8f);
            Log("SPRINT role=" + visual.Current + " speed=" + actor.characterMotor.velocity.magnitude);
            actor.isSprinting = false;
            Reset();
            yield return new WaitForSeconds(.25f);
            input.primary = true; yield return Record("RC02-Awake-chain", 1.8f, 7f);
            input.primary = false; yield return new WaitForSeconds(.3f);
            // The camera offset points behind the actor for a rear view of a forward wave,
            // followed by five native screenshots.
            captureAngle = new Vector3(0, .18f, -1f);
            input.aim = Vector3.forward;
            input.secondary = true; yield return new WaitForSeconds(.04f); input.secondary = false;
            for (int i = 0; i < 5; i++)
            {
                yield return new WaitForSeconds(.09f);
                ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "Rear-Gameplay-Wave-" + i + ".png"));
                yield return new WaitForEndOfFrame();
            }
            yield return Record("RC02-Wave-rear", .35f, 12f);
            var aims = new[] { Vector3.forward, new Vector3(0f,.75f,1f).normalized };
            for (int i = 0; i < 2; i++)
            {
                yield return new WaitForSeconds(.4f);
                // Each side-view shot is focused 18 units along the aim, so the wave path stays in
                // frame.
                input.aim = aims[i]; captureFocus = actor.corePosition + aims[i] * 18f;
                captureAngle = new Vector3(.95f,.15f,-.35f);
                input.secondary = true; yield return new WaitForSeconds(.04f); input.secondary = false;
                yield return Record("RC02-Wave-side-up-" + i, 1.05f, 30f);
            }
            captureFocus = null; input.aim = Vector3.forward;
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Awake-EN.png"));
            yield return new WaitForEndOfFrame();
            // Skin 0 is applied before the screenshot named JP, and skin 1 before the one named
            // EN.
            actor.skinIndex = 0;
            actor.modelLocator.modelTransform.GetComponent<RoR2.ModelSkinController>().ApplySkin(0);
            yield return new WaitForSeconds(.3f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Awake-JP.png"));
            yield return new WaitForEndOfFrame();
            // While Awakened, special stock must be 0 and its stopwatch must still be below 0.05.
            Check("no-concurrent-special-recharge", actor.skillLocator.special.stock == 0
                && actor.skillLocator.special.rechargeStopwatch < .05f,
                "remaining=" + form.Remaining + " recharge=" + actor.skillLocator.special.rechargeStopwatch);
            while (form.IsActive) yield return new WaitForSeconds(.05f);
            var now = Awakening.Now;
            Log("NATURAL_EXPIRY expected=" + end + " observed=" + now + " stock=" + actor.skillLocator.special.stock
                + " recharge=" + actor.skillLocator.special.rechargeStopwatch);
            yield return new WaitForSeconds(.2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Reverted-JP.png"));
            yield return new WaitForEndOfFrame();
            actor.skinIndex = 1;
            actor.modelLocator.modelTransform.GetComponent<RoR2.ModelSkinController>().ApplySkin(1);
            yield return new WaitForSeconds(.2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Reverted-EN.png"));
            yield return new WaitForEndOfFrame();
            Check("swap-reverted", actor.skillLocator.secondary.skillDef == SkillSetup.Secondary,
                "skin=" + VoiceVariants.Language(actor));
            // Waits up to 22 s for the special to recharge. Readiness must fall 20 s after the
            // scheduled end within 0.2: an end of 50.0 needs a ready time between 69.8 and 70.2.
            var timeout = Awakening.Now + 22f;
            while (actor.skillLocator.special.stock == 0 && Awakening.Now < timeout)
                yield return new WaitForSeconds(.05f);
            var readyAt = Awakening.Now;
            Check("twenty-seconds-after-expiry", actor.skillLocator.special.stock == 1
                && Mathf.Abs(readyAt - end - 20f) < .2f,
                "ready=" + readyAt + " elapsedAfterScheduledExpiry="
                + (readyAt - end) + " actualInterval=" + actor.skillLocator.special.finalRechargeInterval);
            Log("RC02_COMPLETE");
        }

        /// <summary>
        /// Checks a wall run under a low ceiling, then checks that one ash impact on a still boss
        /// costs between 192 and 210.
        /// </summary>
        static IEnumerator RevisionRetry()
        {
            Reset();
            yield return new WaitForSeconds(.5f);
            // Retry ceiling layout: one continuous wall fixture and one near ceiling.
            var wall = Fixture("Retry wall", home + new Vector3(0f, 30f, 2.5f), new Vector3(30f, 60f, .5f));
            var closeCeiling = Fixture("Retry ceiling", home + new Vector3(0f, 8f, 1.0f), new Vector3(20f, .5f, 8f));
            var movement = actor.GetComponent<WallRun>();
            bool ascended = false, stopped = false; float peak = 0f;
            input.jump = true; input.move = Vector3.forward;
            float begin = Time.time;
            // Each pass logs a height sample and records one short frame. Ascended is set once the
            // actor runs more than 1 above home. Stopped is set if it later stops running while
            // still above 1.
            while (Time.time - begin < 1.5f)
            {
                float height = actor.footPosition.y - home.y;
                peak = Mathf.Max(peak, height);
                if (movement.Running && height > 1f) ascended = true;
                if (ascended && !movement.Running && height > 1f) stopped = true;
                Log("CEILING_SAMPLE height=" + height + " running=" + movement.Running);
                yield return Record("R06-Ceiling-retry", .04f, 16f);
            }
            // Passes only when the run started, ended in the air, and never lifted the feet 7 or
            // more above home.
            Check("wall-ascent-ceiling-retry", ascended && stopped && peak < 7f,
                "ascended=" + ascended + " stoppedAboveGround=" + stopped + " peak=" + peak);
            input.jump = false;
            UnityEngine.Object.Destroy(wall);
            UnityEngine.Object.Destroy(closeCeiling);
            Reset();
            yield return new WaitForSeconds(.4f);
            var boss = Spawn("VagrantMaster", home + Vector3.up * 8f, 100000f);
            yield return new WaitForSeconds(2.5f);
            // Stop the boss's Animators after spawn so the fixture stays where it is placed.
            foreach (var animator in boss.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            var mouth = actor.corePosition + Vector3.up * .55f;
            var center = mouth + Vector3.forward * 9.75f;
            // The main hurt box is moved to the expected ash centre plus (5,3,4). SyncTransforms
            // makes the move visible to physics queries at once.
            Place(boss, boss.footPosition + center + new Vector3(5f, 3f, 4f) - boss.mainHurtBox.transform.position);
            Physics.SyncTransforms();
            var beforeBoss = boss.healthComponent.health;
            Log("BOSS_FIXTURE main=" + boss.mainHurtBox.transform.position
                + " center=" + center + " distance=" + Vector3.Distance(center, boss.mainHurtBox.transform.position));
            AshVolume.Spawn(actor, mouth, Vector3.forward, .8f);
            yield return Record("R01-Boss-retry", 1.1f, 48f);
            var bossLoss = beforeBoss - boss.healthComponent.health;
            Check("ash-boss-single-impact-retry", bossLoss >= 192f && bossLoss < 210f,
                "damageIncludingBurn=" + bossLoss + " hurtboxes=" + boss.GetComponentsInChildren<HurtBox>().Length);
            NetworkServer.Destroy(boss.gameObject);
        }

        /// <summary>
        /// Requires the EN voice and skin index 1 before running the movement, geometry and
        /// lifecycle routines in order.
        /// </summary>
        static IEnumerator RevisionAcceptance()
        {
            Check("english-native-loadout", VoiceVariants.Language(actor) == "EN" && actor.skinIndex == 1,
                "language=" + VoiceVariants.Language(actor) + " index=" + actor.skinIndex);
            yield return RevisionMovement();
            yield return RevisionGeometry();
            yield return RevisionVoicesAndLifecycle();
        }

        /// <summary>
        /// Checks that an added jump item takes effect, that Awakening multiplies walk and sprint
        /// speed by 1.25 once, steering directions while wall running, wall-run speed while
        /// Awakened, push-off jump counts and a ceiling stop.
        /// </summary>
        static IEnumerator RevisionMovement()
        {
            Reset();
            yield return new WaitForSeconds(.25f);

            // A new ordinary stack must be recognized by the dynamic CharacterMotor limit.
            actor.inventory.GiveItem(RoR2.RoR2Content.Items.Feather, 1);
            actor.RecalculateStats();
            for (int attempt = 0; attempt < 3; attempt++)
            {
                input.jump = true;
                yield return new WaitForSeconds(.08f);
                input.jump = false;
                yield return new WaitForSeconds(.15f);
            }
            Check("item-added-third-jump", actor.maxJumpCount == 3 && actor.characterMotor.jumpCount == 3,
                "count=" + actor.characterMotor.jumpCount + " max=" + actor.maxJumpCount);
            yield return Record("R02-Item-third-jump", .4f, 10f);
            actor.inventory.RemoveItem(RoR2.RoR2Content.Items.Feather.itemIndex, 1);
            Reset();
            yield return new WaitForSeconds(.3f);

            // Walking and sprinting each gain exactly one 1.25 multiplier while Awakened.
            actor.inventory.GiveItem(RoR2.RoR2Content.Items.Hoof, 2);
            actor.RecalculateStats();
            var form = actor.GetComponent<Awakening>();
            // Sprint is off in the first pass and on in the second. Awakened speed must be 1.25
            // times normal, for example 9.1 becoming 11.375. A second RecalculateStats must not
            // change it, and after End the normal value must return.
            for (int sprint = 0; sprint < 2; sprint++)
            {
                actor.isSprinting = sprint == 1;
                actor.RecalculateStats();
                var normalSpeed = actor.moveSpeed;
                form.Begin();
                actor.RecalculateStats();
                var awakeSpeed = actor.moveSpeed;
                actor.RecalculateStats();
                var repeatedRecalculation = actor.moveSpeed;
                form.End("stat-fixture");
                actor.RecalculateStats();
                Check("speed-item-" + (sprint == 1 ? "sprint" : "walk"),
                    Mathf.Abs(awakeSpeed / normalSpeed - 1.25f) < .001f
                    && Mathf.Abs(repeatedRecalculation - awakeSpeed) < .001f
                    && Mathf.Abs(actor.moveSpeed - normalSpeed) < .001f,
                    "normal=" + normalSpeed + " active=" + awakeSpeed + " repeated=" + repeatedRecalculation
                    + " restored=" + actor.moveSpeed);
            }
            actor.isSprinting = false;
            actor.inventory.RemoveItem(RoR2.RoR2Content.Items.Hoof.itemIndex, 2);
            actor.RecalculateStats();

            Reset();
            yield return new WaitForSeconds(.2f);
            // An 80×60×0.5 wall at z 2.5 leaves room to steer sideways while running.
            var wall = Fixture("Revision directional wall", home + new Vector3(0, 30f, 2.5f), new Vector3(80f, 60f, .5f));
            input.jump = true; input.move = Vector3.forward;
            yield return Record("R06-Wall-entry", .75f, 14f);
            var runner = actor.GetComponent<WallRun>();
            Check("wall-entry", runner.Running, "height=" + (actor.footPosition.y - home.y)
                + " count=" + actor.characterMotor.jumpCount);
            // The last direction points about 8 degrees away from the wall, and the run must still
            // hold there.
            var moves = new[] {
                new Vector3(1f, 0, 1f).normalized,
                Vector3.right,
                Vector3.left,
                new Vector3(-1f, 0, 1f).normalized,
                new Vector3(1f, 0, -.14f).normalized
            };
            var names = new[] {
                "right-diagonal", "right-horizontal", "left-horizontal", "left-diagonal",
                "minus-eight-degrees"
            };
            for (int i = 0; i < moves.Length; i++)
            {
                input.move = moves[i];
                yield return Record("R06-" + names[i], .4f, 16f);
                // Speed along the wall is the velocity with its component along the wall normal
                // removed.
                var sideSpeed = Vector3.ProjectOnPlane(actor.characterMotor.velocity, runner.Normal).magnitude;
                Check("wall-" + names[i], runner.Running,
                    "direction=" + runner.TravelDirection + " tangentSpeed=" + sideSpeed
                    + " height=" + (actor.footPosition.y - home.y));
            }
            // Tangent speed is sampled before and 0.15 s after Awakening starts. The ratio must be
            // 1.25 within 0.03.
            var normalTangent = Vector3.ProjectOnPlane(actor.characterMotor.velocity, runner.Normal).magnitude;
            form.Begin();
            yield return new WaitForSeconds(.15f);
            var awakeTangent = Vector3.ProjectOnPlane(actor.characterMotor.velocity, runner.Normal).magnitude;
            Check("wall-awake-once", runner.Running && Mathf.Abs(awakeTangent / normalTangent - 1.25f) < .03f,
                "normal=" + normalTangent + " awake=" + awakeTangent);
            // About 22 degrees away from the wall. The run must end, and the logged threshold
            // shows where that limit sits.
            input.move = new Vector3(1f, 0f, -.4f).normalized;
            yield return Record("R06-Below-threshold-release", .3f, 16f);
            Check("wall-below-threshold", !runner.Running,
                "running=" + runner.Running + " threshold=" + WallRun.MinimumTravelAngle);
            form.End("wall-fixture");
            input.jump = false;

            Reset();
            yield return new WaitForSeconds(.35f);
            input.jump = true; input.move = Vector3.forward;
            yield return new WaitForSeconds(.65f);
            // The jump count is taken while climbing. Pulling back for 0.08 s must end the run and
            // give negative z velocity. A later jump press must then raise the count by exactly
            // one, so the push-off gave no jump back.
            var usedJumps = actor.characterMotor.jumpCount;
            input.move = Vector3.back;
            yield return new WaitForSeconds(.08f);
            var pushed = !runner.Running && actor.characterMotor.velocity.z < 0f;
            input.jump = false;
            input.move = Vector3.zero;
            yield return new WaitForSeconds(.12f);
            input.jump = true;
            yield return Record("R02-Wall-push-extra-jump", .4f, 14f);
            input.jump = false;
            Check("wall-push-no-refund", pushed && actor.characterMotor.jumpCount == usedJumps + 1,
                "before=" + usedJumps + " after=" + actor.characterMotor.jumpCount + " pushed=" + pushed);

            // A ceiling above the wall must stop the ascent below its height.
            Reset();
            yield return new WaitForSeconds(.35f);
            // A ceiling centred 8 up over the wall. The actor must have been running above 1 at
            // 0.6 s, and after the recording it must have stopped running with its feet below 7.
            var ceiling = Fixture("Revision actual ceiling", home + new Vector3(0, 8f, 1f), new Vector3(20f, .5f, 8f));
            input.jump = true; input.move = Vector3.forward;
            yield return new WaitForSeconds(.6f);
            var ascended = runner.Running && actor.footPosition.y - home.y > 1f;
            yield return Record("R06-Actual-ceiling-approach", 1.0f, 18f);
            Check("wall-ascent-ceiling", ascended && !runner.Running
                && actor.footPosition.y - home.y < 7f,
                "ascended=" + ascended + " height=" + (actor.footPosition.y - home.y)
                + " running=" + runner.Running);
            input.jump = false;
            UnityEngine.Object.Destroy(ceiling);
            UnityEngine.Object.Destroy(wall);
            Reset();
            yield return new WaitForSeconds(.3f);
        }

        /// <summary>
        /// Runs a high attack-speed chain, then one ash volume against a boss, a neutral egg, a
        /// beetle behind a blocker and an ally. Last comes a wave aimed at a side target and a
        /// target behind a wall.
        /// </summary>
        static IEnumerator RevisionGeometry()
        {
            Reset();
            var target = Spawn("BeetleMaster", home + Vector3.forward * 2f, 100000f);
            yield return new WaitForSeconds(.35f);

            // High native attack speed must preserve completeness, not shorten the hit window.
            actor.inventory.GiveItem(RoR2.RoR2Content.Items.Syringe, 5);
            actor.RecalculateStats();
            Log("HIGH_AS begins attackSpeed=" + actor.attackSpeed);
            input.primary = true;
            yield return Record("R10-High-AS-chain", 1.4f, 8f);
            input.primary = false;
            yield return new WaitForSeconds(.45f);
            actor.inventory.RemoveItem(RoR2.RoR2Content.Items.Syringe.itemIndex, 5);
            actor.RecalculateStats();

            NetworkServer.Destroy(target.gameObject);
            Reset();
            var boss = Spawn("VagrantMaster", home + Vector3.forward * 18f, 100000f);
            yield return new WaitForSeconds(1f);
            var mouth = actor.corePosition + Vector3.up * .55f;
            var center = mouth + Vector3.forward * 9.75f;
            // The main hurt box is put 12 beyond the expected ash centre first, then the whole
            // boss is shifted 10 to the right just before the cast.
            Place(boss, boss.footPosition + center + Vector3.forward * 12f - boss.mainHurtBox.transform.position);
            var eggObject = UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab("VultureEggBody"),
                home + Vector3.forward * 5f, Quaternion.identity);
            NetworkServer.Spawn(eggObject);
            yield return new WaitForSeconds(.3f);
            var egg = eggObject.GetComponent<CharacterBody>();
            egg.baseMaxHealth = 100000f;
            egg.baseArmor = 0f;
            egg.RecalculateStats();
            egg.healthComponent.health = 100000f;
            // This beetle's main hurt box sits 11 past the centre, behind a 6×12×0.5 blocker at
            // centre+5. The ally sits 5 to the left on the player team. Neither may take damage.
            var world = Spawn("BeetleMaster", center + Vector3.forward * 11f, 100000f);
            var ally = Spawn("BeetleMaster", center + Vector3.left * 5f, 100000f);
            ally.teamComponent.teamIndex = TeamIndex.Player;
            var blocker = Fixture("Ash cloud-origin world exclusion", center + Vector3.forward * 5f,
                new Vector3(6f, 12f, .5f));
            yield return new WaitForSeconds(.3f);
            Place(world, world.footPosition + center + Vector3.forward * 11f - world.mainHurtBox.transform.position);
            Place(boss, boss.footPosition + Vector3.right * 10f);
            var beforeBoss = boss.healthComponent.health;
            var beforeEgg = egg.healthComponent.health;
            var beforeWorld = world.healthComponent.health;
            var beforeAlly = ally.healthComponent.health;
            AshVolume.Spawn(actor, mouth, Vector3.forward, .8f);
            yield return Record("R01-Boss-egg-world-exclusion", 1.05f, 60f);
            var bossLoss = beforeBoss - boss.healthComponent.health;
            // The boss must lose at least 192 but under 210. The egg must lose at least 192.
            Check("ash-boss-single-impact", bossLoss >= 192f && bossLoss < 210f,
                "damageIncludingBurn=" + bossLoss + " hurtboxes=" + boss.GetComponentsInChildren<HurtBox>().Length);
            Check("ash-neutral-egg", beforeEgg - egg.healthComponent.health >= 192f,
                "damage=" + (beforeEgg - egg.healthComponent.health));
            Check("ash-cloud-world-exclusion", world.healthComponent.health == beforeWorld,
                "damage=" + (beforeWorld - world.healthComponent.health));
            Check("ash-ally-exclusion", ally.healthComponent.health == beforeAlly,
                "damage=" + (beforeAlly - ally.healthComponent.health));
            UnityEngine.Object.Destroy(blocker);
            NetworkServer.Destroy(boss.gameObject);
            NetworkServer.Destroy(eggObject);
            NetworkServer.Destroy(world.gameObject);
            NetworkServer.Destroy(ally.gameObject);
            yield return new WaitForSeconds(.4f);

            // The side target at (2.7,0,6) must lose exactly 72 within 0.1. The far target at z
            // 14, behind a wall at z 10, must lose nothing.
            var waveTarget = Spawn("BeetleMaster", home + new Vector3(2.7f, 0, 6f), 100000f);
            var waveWorld = Spawn("BeetleMaster", home + new Vector3(0, 0, 14f), 100000f);
            yield return new WaitForSeconds(.3f);
            var waveBefore = waveTarget.healthComponent.health;
            var worldBefore = waveWorld.healthComponent.health;
            blocker = Fixture("Wave world stop", home + new Vector3(0, 4f, 10f), new Vector3(20f, 10f, .5f));
            WindWave.Spawn(actor, actor.corePosition, Vector3.forward, Vector3.right);
            yield return new WaitForSeconds(.5f);
            Check("wave-broad-single-hit", Mathf.Abs(waveBefore - waveTarget.healthComponent.health - 72f) < .1f,
                "damage=" + (waveBefore - waveTarget.healthComponent.health));
            Check("wave-world-stop", waveWorld.healthComponent.health == worldBefore,
                "damage=" + (worldBefore - waveWorld.healthComponent.health));
            UnityEngine.Object.Destroy(blocker);
            NetworkServer.Destroy(waveTarget.gameObject);
            NetworkServer.Destroy(waveWorld.gameObject);
        }

        /// <summary>
        /// Checks that a queued Awakening keeps the EN voice, that a second summoned body with skin
        /// 0 reports JP, that cleanup restores speed 7, and that the voice survives death and
        /// respawn.
        /// </summary>
        static IEnumerator RevisionVoicesAndLifecycle()
        {
            Reset();
            yield return new WaitForSeconds(3f);
            // Both stocks are forced to 1 so ash and Awakening can fire whatever came before.
            actor.skillLocator.utility.stock = 1;
            actor.skillLocator.special.stock = 1;
            input.utility = true; yield return new WaitForSeconds(.06f); input.utility = false;
            yield return Record("R07-EN-Ash-before-queue", 2.05f, 52f);
            // Queue Awakening on the playable body.
            Log("EN_AWAKE_QUEUE_REQUEST realtime=" + Time.realtimeSinceStartup);
            // Special is tapped soon after the ash cast. After 3.3 s the form must be active and
            // the voice still EN.
            input.special = true; yield return new WaitForSeconds(.06f); input.special = false;
            yield return Record("R07-EN-queued-awakening", 3.3f, 10f);
            var form = actor.GetComponent<Awakening>();
            Check("EN-awakening-keeps-language", form.IsActive && VoiceVariants.Language(actor) == "EN",
                "language=" + VoiceVariants.Language(actor));

            // Prove a second body with the JP skin keeps its own voice language.
            var jpLoadout = new Loadout();
            jpLoadout.bodyLoadoutManager.SetSkinIndex(actor.bodyIndex, 0u);
            var jpMaster = new MasterSummon
            {
                masterPrefab = DordaLio.Plugin.MonsterMaster, position = home + Vector3.right * 3f,
                rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Player,
                loadout = jpLoadout,
                ignoreTeamMemberLimit = true
            }.Perform();
            yield return new WaitForSeconds(.5f);
            var jp = jpMaster.GetBody();
            foreach (var ai in jpMaster.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            Check("two-body-language-separation", VoiceVariants.Language(jp) == "JP"
                && VoiceVariants.Language(actor) == "EN",
                "first=" + VoiceVariants.Language(actor) + " second=" + VoiceVariants.Language(jp));
            Media.Event(jp, "StraightLineVoice");
            yield return Record("R07-JP-second-body", 1.2f, 12f);
            Media.Event(actor, "StraightLineVoice");
            yield return Record("R07-EN-first-body", 1.6f, 12f);
            NetworkServer.Destroy(jp.gameObject);
            NetworkServer.Destroy(jpMaster.gameObject);

            form.End("revision-replaced-skill-path");
            actor.RecalculateStats();
            // After End and a recalculation, move speed must be 7 within 0.001.
            Check("cleanup-restores-speed-language", Mathf.Abs(actor.moveSpeed - 7f) < .001f
                && VoiceVariants.Language(actor) == "EN",
                "speed=" + actor.moveSpeed + " language=" + VoiceVariants.Language(actor));
            var master = actor.master;
            // Awakening starts just before the actor dies, so the respawn check covers death while
            // Awakened.
            form.Begin();
            actor.healthComponent.Suicide();
            yield return new WaitForSeconds(.25f);
            var revived = master.Respawn(home + Vector3.up * 2f, Quaternion.identity, false);
            yield return new WaitForSeconds(.5f);
            Check("respawn-EN-native-loadout", revived && VoiceVariants.Language(revived) == "EN"
                && !Awakening.Active(revived) && Mathf.Abs(revived.moveSpeed - 7f) < .001f,
                "language=" + VoiceVariants.Language(revived) + " speed=" + (revived ? revived.moveSpeed : 0));
            // Only when a body came back does actor point to it, and the speech event plays on
            // that new body.
            if (revived)
            {
                actor = revived;
                Media.Event(actor, "AwakeningVoice");
                yield return Record("R07-EN-respawn-speech", 3f, 10f);
            }
        }

        /// <summary>
        /// A realtime limit that time scaling does not stretch. If the routine has not quit after
        /// 180 s, it logs FAIL, stops audio and quits.
        /// </summary>
        static IEnumerator RevisionDeadline()
        {
            yield return new WaitForSecondsRealtime(180f);
            Log("FAIL fixture-timeout");
            AkSoundEngine.StopOutputCapture();
            Application.Quit();
        }

        /// <summary>
        /// Records chains, a straight line, walks, a double jump, Awakening growth and six wave
        /// aims. It checks the jump count and the 1.25 speed ratio, then runs the ash layout with
        /// the legacy mouth gate on and off.
        /// </summary>
        static IEnumerator RevisionVisual()
        {
            Log("EVIDENCE synthetic native InputBank route; isolated high-health fixture, not manual steering or ordinary run");
            Log("SKINS " + string.Join(",", actor.modelLocator.modelTransform.GetComponent<ModelSkinController>().skins
                .Select((skin, index) => index + ":" + skin.name)) + " selected=" + VoiceVariants.Language(actor));
            yield return Record("R04-Normal-blades-close", .6f, 5f);
            var victim = Spawn("BeetleMaster", home + Vector3.forward * 2f, 100000f);
            yield return new WaitForSeconds(.3f);
            input.primary = true; yield return Record("R10-Full-ground-chain", 2.5f, 7f);
            input.primary = false; yield return new WaitForSeconds(.4f);
            Reset();
            // Five units up makes the chain begin in the air and end on the ground. Thirty units
            // keeps the next chain airborne throughout.
            Place(actor, home + Vector3.up * 5f);
            input.primary = true; yield return Record("R10-Air-to-ground-chain", 2.6f, 9f);
            input.primary = false; yield return new WaitForSeconds(.4f);
            Reset();
            Place(actor, home + Vector3.up * 30f);
            input.primary = true; yield return Record("R10-Complete-airborne-chain", 2.4f, 9f);
            input.primary = false; yield return new WaitForSeconds(.3f);
            Reset();
            Place(victim, home + Vector3.forward * 7f);
            captureAngle = new Vector3(.35f, .15f, .95f);
            input.secondary = true; yield return new WaitForSeconds(.06f); input.secondary = false;
            yield return Record("R03-Straight-LEFT-front", 1.2f, 13f);
            captureAngle = new Vector3(.65f, .22f, -.8f);
            Reset();
            input.move = Vector3.forward;
            yield return Record("R08-Walk", 1.6f, 9f);
            input.move = Vector3.zero;
            Reset();
            // After a 0.12 s tap and 0.25 s wait, jumpCount must read 1. The recorded second press
            // must raise it to 2.
            input.jump = true; yield return new WaitForSeconds(.12f); input.jump = false;
            yield return new WaitForSeconds(.25f);
            var firstJumps = actor.characterMotor.jumpCount;
            input.jump = true; yield return Record("R02-Second-jump-flip", .75f, 9f); input.jump = false;
            Check("two-native-jumps", firstJumps == 1 && actor.characterMotor.jumpCount == 2,
                "first=" + firstJumps + " second=" + actor.characterMotor.jumpCount + " max=" + actor.maxJumpCount);
            yield return new WaitForSeconds(.5f);
            Reset();
            // Normal speed is read before the special tap and is the reference for both the 1.25
            // ratio and the final reversion check.
            var normalSpeed = actor.moveSpeed;
            input.special = true; yield return new WaitForSeconds(.06f); input.special = false;
            yield return Record("R04-Awakening-growth", 1.3f, 7f);
            Check("awake-effective-speed", Mathf.Abs(actor.moveSpeed / normalSpeed - 1.25f) < .001f,
                "normal=" + normalSpeed + " awake=" + actor.moveSpeed);
            yield return Record("R04-Awake-blades-close", .5f, 6f);
            input.move = Vector3.forward;
            yield return Record("R08-Awake-walk", 1.5f, 10f);
            input.move = Vector3.zero;
            var aims = new[] {
                Vector3.forward, new Vector3(.6f, .2f, 1f).normalized, new Vector3(0f, .8f, 1f).normalized,
                new Vector3(0f, -.8f, 1f).normalized, new Vector3(.01f, 1f, .01f).normalized,
                new Vector3(.01f, -1f, .01f).normalized
            };
            for (int aim = 0; aim < aims.Length; aim++)
            {
                Reset();
                // Downward aims start 12 units up so the wave has room below. Each capture is
                // focused 22 units along the aim, and focus and angle are restored afterwards.
                if (aims[aim].y < 0f) Place(actor, home + Vector3.up * 12f);
                input.aim = aims[aim];
                input.secondary = true; yield return new WaitForSeconds(.06f); input.secondary = false;
                captureFocus = actor.corePosition + aims[aim] * 22f;
                captureAngle = new Vector3(.95f, .15f, -.35f);
                yield return Record("R05-Wave-aim-" + aim, 1.1f, 58f);
                captureFocus = null;
                captureAngle = new Vector3(.65f, .22f, -.8f);
                Log("WAVE_AIM " + aim + " vector=" + aims[aim]);
            }
            actor.GetComponent<Awakening>().End("revision-visual");
            Reset();
            Check("reversion-speed", Mathf.Abs(actor.moveSpeed - normalSpeed) < .001f,
                "normal=" + normalSpeed + " restored=" + actor.moveSpeed);
            NetworkServer.Destroy(victim.gameObject);
            // The ash layout runs twice, first with the legacy mouth gate on, then off, with 0.8 s
            // between runs.
            AshVolume.DiagnosticLegacyMouthGate = true;
            yield return AshBaselineLayout();
            yield return new WaitForSeconds(.8f);
            AshVolume.DiagnosticLegacyMouthGate = false;
            yield return AshBaselineLayout();
        }

        /// <summary>
        /// Records cigarette, walk, chain and fall captures. It checks how often and how far the
        /// fall animation plays, then measures held and repeated waves and one ash cast against a
        /// boss moved by RevisionBossMotion.
        /// </summary>
        static IEnumerator RevisionTwo()
        {
            var visual = Visual.Find(actor);
            Reset();
            yield return new WaitForSeconds(.4f);
            captureAngle = new Vector3(.3f, .1f, .95f);
            captureFocus = visual.Socket("mouth", actor.corePosition);
            yield return Record("R02-Cigarette-EN-close", 1.2f, 1.3f);
            captureFocus = null;
            // Passes when the mouth bone has a child named "Asuma cigarette".
            Check("cigarette-mouth-attached", visual.Bone("mouth").Find("Asuma cigarette") != null,
                "skin=" + VoiceVariants.Language(actor));
            captureAngle = new Vector3(.8f, .2f, -.6f);
            input.move = Vector3.forward;
            yield return Record("R02-Original-walk-slower", 1.5f, 8f);

            Reset();
            yield return new WaitForSeconds(.3f);
            var target = Spawn("BeetleMaster", home + Vector3.forward * 2f, 100000f);
            yield return new WaitForSeconds(2.5f);
            input.primary = true; yield return Record("R02-Forward-three-contact-chain", 2.35f, 6f);
            input.primary = false;
            yield return new WaitForSeconds(.5f);

            Reset();
            Place(actor, home + Vector3.up * 200f);
            input.primary = true; yield return Record("R02-Complete-air-chain", 2.35f, 7f);
            input.primary = false;
            yield return new WaitForSeconds(.3f);
            Reset();
            Place(target, home + Vector3.forward * 6f);
            yield return new WaitForSeconds(.3f);

            captureAngle = new Vector3(.2f, .12f, .98f);
            input.secondary = true; yield return new WaitForSeconds(.04f); input.secondary = false;
            yield return Record("R02-Quicker-Straight-Line", 1.05f, 12f);

            NetworkServer.Destroy(target.gameObject);
            Reset();
            yield return new WaitForSeconds(.4f);
            // A short hop must enter the fall role exactly once.
            var entries = visual.FallEntries;
            input.jump = true; yield return new WaitForSeconds(.12f); input.jump = false;
            yield return Record("R02-Short-hop-fall", 1.6f, 8f);
            Check("fall-short-hop-entry", visual.FallEntries - entries == 1, "entries=" + (visual.FallEntries - entries));
            Reset();
            yield return new WaitForSeconds(.4f);

            entries = visual.FallEntries;
            Place(actor, home + Vector3.up * 120f);
            float phase = 0f; bool reset = false;
            // Sixteen 0.12 s samples from 120 units up. A phase drop of more than 0.1 between fall
            // samples counts as a restart. The check needs one entry, no restart and a final phase
            // of at least 0.99.
            for (int sample = 0; sample < 16; sample++)
            {
                yield return Record("R02-Long-fall-hold", .12f, 8f);
                if (visual.Current.EndsWith("Air_Fall"))
                {
                    var currentPhase = visual.FallPhase;
                    if (currentPhase + .1f < phase) reset = true;
                    phase = currentPhase;
                }
                Log("FALL_SAMPLE role=" + visual.Current + " phase=" + visual.FallPhase
                    + " entries=" + visual.FallEntries);
            }
            Check("fall-long-no-loop", visual.FallEntries - entries == 1 && !reset && phase >= .99f,
                "entries=" + (visual.FallEntries - entries) + " phase=" + phase + " reset=" + reset);
            // An attack mid-fall may interrupt it once, so up to two entries in total are allowed.
            input.primary = true; yield return Record("R02-Fall-interrupted-attack", .5f, 8f);
            input.primary = false; yield return Record("R02-Fall-resumes-once", .8f, 8f);
            Check("fall-action-priority", visual.FallEntries - entries <= 2, "entries=" + (visual.FallEntries - entries));
            Reset(); yield return new WaitForSeconds(.4f);

            var form = actor.GetComponent<Awakening>();
            form.Begin();
            captureAngle = new Vector3(.3f, .1f, .95f);
            yield return Record("R02-Awake-fine-edges", .8f, 5f);
            input.move = Vector3.forward;
            yield return Record("R02-Original-awake-walk", 1.4f, 8f);
            Reset();
            yield return new WaitForSeconds(.25f);

            var bossMaster = new MasterSummon
            {
                masterPrefab = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/VagrantMaster"),
                position = home + Vector3.forward * 24f + Vector3.up * 8f, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
            }.Perform();
            var boss = bossMaster.GetBody();
            foreach (var ai in bossMaster.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            yield return new WaitForSeconds(2.5f);
            Place(boss, boss.footPosition + actor.corePosition + new Vector3(0, 8f, 23f)
                - boss.mainHurtBox.transform.position);
            // The motion component is attached disabled with its origin at the placed position, so
            // the first wave test hits a still target.
            var mover = boss.gameObject.AddComponent<RevisionBossMotion>();
            mover.origin = boss.transform.position; mover.enabled = false;
            Log("VAGRANT_NORMALIZED actorLevel=" + actor.level + " actorDamage=" + actor.damage
                + " actorItems=" + actor.inventory.GetTotalItemCount()
                + " bossLevel=" + boss.level + " bossMaxHealth=" + boss.maxHealth
                + " bossArmor=" + boss.armor + " hurtboxes=" + boss.GetComponentsInChildren<HurtBox>().Length
                + " waveCoefficient=" + Tuning.WaveDamage.Value
                + " ashCoefficient=" + Tuning.AshDamage.Value
                + " motion=controlled-sinusoidal-not-AI");
            var hp = boss.healthComponent.health;
            input.aim = (boss.mainHurtBox.transform.position - actor.corePosition).normalized;
            input.secondary = true;
            captureFocus = (boss.mainHurtBox.transform.position + actor.corePosition) * .5f;
            captureAngle = new Vector3(.95f, .16f, -.35f);
            yield return Record("R02-Wave-stationary-baseline", 1.05f, 36f);
            input.secondary = false;
            // The held wave on the still boss only has to cost some health.
            Check("wave-stationary-normalized", hp > boss.healthComponent.health, "healthLoss=" + (hp - boss.healthComponent.health));
            yield return new WaitForSeconds(.2f);
            mover.enabled = true;
            actor.skillLocator.secondary.stock = 6;
            hp = boss.healthComponent.health;
            for (int shot = 0; shot < 6; shot++)
            {
                input.aim = (boss.mainHurtBox.transform.position - actor.corePosition).normalized;
                input.secondary = true; yield return new WaitForSeconds(.05f); input.secondary = false;
                yield return Record("R02-Wave-moving-boss-" + shot, .88f, 36f);
            }
            var moving = hp - boss.healthComponent.health;
            Log("VAGRANT_MOVING_SIX_WAVES loss=" + moving + " expectedArmorAdjusted="
                + (actor.damage * Tuning.WaveDamage.Value * 6f * 100f / (100f + boss.armor)));
            // Six waves on the moving boss must cost damage × coefficient × 6 × 100/(100+armour)
            // within 1. With damage 12, coefficient 2 and armour 20, that is 240.
            Check("wave-moving-six-once", Mathf.Abs(moving - actor.damage * Tuning.WaveDamage.Value * 6f
                * 100f / (100f + boss.armor)) < 1f, "damage=" + moving);

            // The ash cast is aimed from the visual's mouth socket, not the core. Its impact
            // window must deliver at least one armour-adjusted ash hit minus 1.
            input.aim = (boss.mainHurtBox.transform.position - visual.Socket("mouth", actor.corePosition)).normalized;
            hp = boss.healthComponent.health;
            actor.skillLocator.utility.stock = 1;
            input.utility = true; yield return new WaitForSeconds(.04f); input.utility = false;
            captureFocus = actor.corePosition + input.aim * 13f;
            yield return Record("R02-Ash-moving-boss-impact", 1.2f, 48f);
            var impactLoss = hp - boss.healthComponent.health;
            yield return Record("R02-Ash-burn-tail", 2.6f, 48f);
            Log("VAGRANT_ASH impactWindow=" + impactLoss + " fullBurnWindow="
                + (hp - boss.healthComponent.health) + " healthRemaining=" + boss.healthComponent.health);
            Check("ash-moving-large-delivery", impactLoss >= actor.damage * Tuning.AshDamage.Value * 100f
                / (100f + boss.armor) - 1f, "loss=" + impactLoss);
            // Stop the independent motion component before destroying its target.
            mover.enabled = false;
            NetworkServer.Destroy(boss.gameObject);
            NetworkServer.Destroy(bossMaster.gameObject);
            captureFocus = null;
            form.End("revision02-complete");
            Reset();
            Log("REVISION02_COMPLETE coefficients unchanged; no boss-specific multiplier");
        }

        /// <summary>
        /// Tracks the wave variant counter while Awakened. Each shot's variant alternates with the
        /// shot index, a held input may flip it only once, a rejected input leaves it unchanged,
        /// and restarting Awakening resets it to 0.
        /// </summary>
        static IEnumerator RevisionTwoAlternation()
        {
            Reset();
            var form = actor.GetComponent<Awakening>();
            form.Begin();
            yield return new WaitForSeconds(.3f);
            for (int shot = 0; shot < 3; shot++)
            {
                // WindWave compares with value 1: forward on even shot index, lateral on odd.
                int expected = shot % 2;
                Check("wave-next-variant-" + shot, form.NextWaveVariant == expected,
                    "next=" + form.NextWaveVariant + " stock=" + actor.skillLocator.secondary.stock);
                input.secondary = true;
                yield return Record("R02-Alternation-shot-" + shot, 1.05f, 20f);
                // A native hold queues/charges repeatedly. Exactly one committed spawn may toggle it.
                Check("wave-held-one-commit-" + shot, form.NextWaveVariant == 1 - expected,
                    "next=" + form.NextWaveVariant);
                input.secondary = false;
                if (shot < 2)
                {
                    // A 3-second wait before the next shot. Stock must be back at 6 by then.
                    yield return new WaitForSeconds(3.0f);
                    Check("wave-recharged-before-next-" + shot, actor.skillLocator.secondary.stock == 6,
                        "stock=" + actor.skillLocator.secondary.stock);
                }
            }

            // Rejections occur before ConsumeCharge and therefore cannot toggle the variant.
            actor.skillLocator.secondary.stock = 0;
            actor.skillLocator.secondary.rechargeStopwatch = 0f;
            yield return new WaitForSeconds(.2f);
            int beforeRejected = form.NextWaveVariant;
            input.secondary = true; yield return new WaitForSeconds(.25f); input.secondary = false;
            Check("rejected-input-does-not-alternate", form.NextWaveVariant == beforeRejected,
                "before=" + beforeRejected + " after=" + form.NextWaveVariant);
            form.End("alternation-check");
            form.Begin();
            Check("awakening-resets-alternation", form.NextWaveVariant == 0, "next=" + form.NextWaveVariant);
            form.End("done");
        }

        /// <summary>
        /// Repeats RevisionTwo's boss measurements with Awakening active from the start: a held
        /// wave on the still boss, six waves while it moves, then one ash cast with the same
        /// armour-adjusted expectations.
        /// </summary>
        static IEnumerator RevisionTwoBalance()
        {
            Reset();
            var visual = Visual.Find(actor);
            var form = actor.GetComponent<Awakening>();
            form.Begin();
            yield return new WaitForSeconds(.4f);
            var bossMaster = new MasterSummon
            {
                masterPrefab = RoR2.LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/VagrantMaster"),
                position = home + Vector3.forward * 24f + Vector3.up * 8f, rotation = Quaternion.identity,
                teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true
            }.Perform();
            var boss = bossMaster.GetBody();
            foreach (var ai in bossMaster.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            yield return new WaitForSeconds(2.5f);
            Place(boss, boss.footPosition + actor.corePosition + new Vector3(0, 8f, 23f)
                - boss.mainHurtBox.transform.position);
            var mover = boss.gameObject.AddComponent<RevisionBossMotion>();
            mover.origin = boss.transform.position; mover.enabled = false;
            Log("VAGRANT_NORMALIZED actorLevel=" + actor.level + " actorDamage=" + actor.damage
                + " actorItems=" + actor.inventory.GetTotalItemCount()
                + " bossLevel=" + boss.level + " bossMaxHealth=" + boss.maxHealth
                + " bossArmor=" + boss.armor + " hurtboxes=" + boss.GetComponentsInChildren<HurtBox>().Length
                + " waveCoefficient=" + Tuning.WaveDamage.Value
                + " ashCoefficient=" + Tuning.AshDamage.Value
                + " motion=controlled-sinusoidal-not-AI");
            var hp = boss.healthComponent.health;
            input.aim = (boss.mainHurtBox.transform.position - actor.corePosition).normalized;
            input.secondary = true;
            captureFocus = (boss.mainHurtBox.transform.position + actor.corePosition) * .5f;
            captureAngle = new Vector3(.95f, .16f, -.35f);
            yield return Record("R02-Wave-stationary-baseline", 1.05f, 36f);
            input.secondary = false;
            Check("wave-stationary-normalized", hp > boss.healthComponent.health, "healthLoss=" + (hp - boss.healthComponent.health));
            yield return new WaitForSeconds(.2f);
            mover.enabled = true;
            actor.skillLocator.secondary.stock = 6;
            hp = boss.healthComponent.health;
            for (int shot = 0; shot < 6; shot++)
            {
                input.aim = (boss.mainHurtBox.transform.position - actor.corePosition).normalized;
                input.secondary = true; yield return new WaitForSeconds(.05f); input.secondary = false;
                yield return Record("R02-Wave-moving-boss-" + shot, .88f, 36f);
            }
            var moving = hp - boss.healthComponent.health;
            Log("VAGRANT_MOVING_SIX_WAVES loss=" + moving + " expectedArmorAdjusted="
                + (actor.damage * Tuning.WaveDamage.Value * 6f * 100f / (100f + boss.armor)));
            Check("wave-moving-six-once", Mathf.Abs(moving - actor.damage * Tuning.WaveDamage.Value * 6f
                * 100f / (100f + boss.armor)) < 1f, "damage=" + moving);

            input.aim = (boss.mainHurtBox.transform.position - visual.Socket("mouth", actor.corePosition)).normalized;
            hp = boss.healthComponent.health;
            actor.skillLocator.utility.stock = 1;
            input.utility = true; yield return new WaitForSeconds(.04f); input.utility = false;
            captureFocus = actor.corePosition + input.aim * 13f;
            yield return Record("R02-Ash-moving-boss-impact", 1.2f, 48f);
            var impactLoss = hp - boss.healthComponent.health;
            yield return Record("R02-Ash-burn-tail", 2.6f, 48f);
            Log("VAGRANT_ASH impactWindow=" + impactLoss + " fullBurnWindow="
                + (hp - boss.healthComponent.health) + " healthRemaining=" + boss.healthComponent.health);
            Check("ash-moving-large-delivery", impactLoss >= actor.damage * Tuning.AshDamage.Value * 100f
                / (100f + boss.armor) - 1f, "loss=" + impactLoss);
            mover.enabled = false;
            NetworkServer.Destroy(boss.gameObject);
            NetworkServer.Destroy(bossMaster.gameObject);
            captureFocus = null;
            form.End("revision02-complete");
            Reset();
            Log("REVISION02_COMPLETE coefficients unchanged; no boss-specific multiplier");
        }

        /// <summary>
        /// Lays out seven stationary beetles around the expected ash centre and fires the utility.
        /// It moves them onto the volume's actual centre, checks that the blocker hides one target
        /// from the mouth only, then records and logs each beetle's damage under the current
        /// mouth-gate setting.
        /// </summary>
        static IEnumerator AshBaselineLayout()
        {
            Reset();
            actor.skillLocator.utility.stock = 1;
            var mouth = actor.corePosition + Vector3.up * .55f;
            var center = mouth + Vector3.forward * 9.75f;
            var stationaryOffsets = new[] { Vector3.forward * -11f, Vector3.forward * 11f,
                Vector3.right * 11f, Vector3.left * 11f, Vector3.up * 11f };
            // The first five offsets are 11 units along each horizontal direction and straight up.
            // The sixth is 16.5 forward. The seventh sits beside the cloud for the mouth-only
            // line-of-sight test. The names list below matches this order by index.
            var offsets = new[] { stationaryOffsets[0], stationaryOffsets[1], stationaryOffsets[2],
                stationaryOffsets[3], stationaryOffsets[4], Vector3.forward * 16.5f,
                // Off to the side of the cloud so a blocker can hide it from the mouth only.
                new Vector3(6f, 0f, 10.25f) };
            var names = new[] { "near", "far", "right", "left", "high", "outside", "mouth-only-occluder" };
            var victims = new List<CharacterBody>();
            // Bodies are spawned 2 above their offsets and shifted onto the exact offsets after
            // the cast.
            foreach (var offset in offsets) victims.Add(Spawn("BeetleMaster", center + offset + Vector3.up * 2f, 100000f));
            var mouthBlocker = Fixture("Ash mouth-only LOS diagnostic", home + new Vector3(2.75f, 2f, 5f), new Vector3(1.4f, 4f, 1f));
            yield return new WaitForSeconds(2.5f);
            // Keep the sentinels stationary.
            foreach (var victim in victims)
                foreach (var animator in victim.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            var health = victims.Select(v => v.healthComponent.health).ToArray();

            input.utility = true; yield return new WaitForSeconds(.06f); input.utility = false;
            yield return new WaitForSeconds(.26f);
            // The volume nearest the predicted centre is taken 0.26 s after the tap. When none
            // exists, the predicted centre and mouth are kept and the discrimination check is
            // skipped.
            var marker = UnityEngine.Object.FindObjectsOfType<AshVolume>()
                .OrderBy(v => Vector3.Distance(v.transform.position, center)).FirstOrDefault();
            if (marker)
            {
                center = marker.transform.position;
                mouth = marker.CapturedMouth;
                for (int i = 0; i < victims.Count; i++)
                    Place(victims[i], victims[i].footPosition + center + offsets[i]
                        - victims[i].mainHurtBox.transform.position);
                // The blocker is moved a quarter of the way from the mouth to the seventh beetle
                // and enlarged, so it can block the mouth's view of that beetle while leaving the
                // centre's view clear.
                mouthBlocker.transform.position = Vector3.Lerp(mouth, victims[6].mainHurtBox.transform.position, .25f);
                mouthBlocker.transform.localScale = new Vector3(2f, 8f, .6f);
                Physics.SyncTransforms();
                var occluderPoint = victims[6].mainHurtBox.GetComponent<Collider>().ClosestPoint(center);
                // Passes when the beetle's closest collider point is visible from the centre but
                // not from the mouth.
                Check("ash-fixture-discriminates", Combat.Visible(center, occluderPoint)
                    && !Combat.Visible(mouth, occluderPoint),
                    "point=" + occluderPoint + " centerLOS=" + Combat.Visible(center, occluderPoint)
                    + " mouthLOS=" + Combat.Visible(mouth, occluderPoint));
            }
            // The label follows the current gate flag and names both the capture folder and the
            // log lines, so the two runs can be told apart.
            string policy = AshVolume.DiagnosticLegacyMouthGate ? "original-dual-LOS" : "revised-cloud-LOS";
            Log("ASH_POLICY " + policy + " center=" + center + " mouth=" + mouth
                + " blocker=" + mouthBlocker.transform.position);
            yield return Record("R01-" + policy + "-full-volume", 1.5f, 58f);
            for (int i = 0; i < victims.Count; i++)
            {
                Log("ASH_BASELINE policy=" + policy + " name=" + names[i] + " victim=" + victims[i].healthComponent.GetInstanceID()
                    + " core=" + victims[i].corePosition + " centerDelta=" + (victims[i].corePosition - center)
                    + " damage=" + (health[i] - victims[i].healthComponent.health));
                NetworkServer.Destroy(victims[i].gameObject);
            }
            UnityEngine.Object.Destroy(mouthBlocker);
        }
    }
}
