/*
 * Drives a scripted playtest as one long coroutine: it signs in a non-saving profile, hosts a
 * lobby, chooses the body and skin, then starts a run and isolates the player on a raised
 * platform. The text in the RUN_ASUMA_QA asset file picks the scenario and is re-read at each
 * branch point, so every branch sees the same trimmed mode string. Every scenario moves the player
 * through the shared static actor, input, weapon and home fields. Reset returns the actor to the
 * same starting point between steps. Results go through Log into results.txt, and Check prefixes
 * each result with PASS or FAIL. The scenario ends by stopping audio capture and quitting the
 * application.
 */
using BepInEx;
using R2API;
using RoR2;
using RoR2.Skills;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio {
public static partial class Playtest {
    private static void Snapshot(PlayerCharacterMasterController pc) {
        // Both a missing master and a missing body fall through to doing nothing, so this can be
        // called before the body exists.
        CharacterBody b = pc.master ? pc.master.GetBody() : null;
        if (b) b.GetComponent<TestInput>()?.Snapshot();
    }
    private static void Log(string line) {
        results.Add(line);
        // Rewrites the whole results file on every entry so the file on disk is complete even if
        // the process quits or the coroutine stops mid-run.
        File.WriteAllLines(Path.Combine(evidence, "results.txt"), results);
        Plugin.Instance.Log.LogInfo("ASUMA_TEST " + line);
    }
    private static void Place(CharacterBody body, Vector3 foot) {
        // Works out the transform position that puts the body's feet on the target point. Example:
        // transform y=10 with foot y=9 and a target foot y=300.6 gives p.y=301.6.
        Vector3 p = foot + body.transform.position - body.footPosition;
        if (body.characterMotor) {
            // Moves the kinematic motor directly rather than the transform, and clears velocity so
            // momentum from the last step doesn't carry into the next one.
            body.characterMotor.Motor.SetPosition(p, true);
            body.characterMotor.velocity = Vector3.zero;
        } else body.transform.position = p;
        TestPin pin = body.GetComponent<TestPin>();
        // Keeps any pin in step with the new spot so it doesn't pull the body back to its old
        // point.
        if (pin) pin.point = p;
    }
    private static System.Collections.IEnumerator Run() {
        // Turns saving off before any profile change so the test never writes to existing user
        // profiles.
        foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) user.userProfile.canSave = false;
        // Gives the game time to finish booting before profiles and the console are touched.
        yield return new WaitForSeconds(12f);
        if (!LocalUserManager.isAnyUserSignedIn) {
            // With no one signed in, builds a fresh profile from the default one through
            // reflection, because the loader, the default field and the copy constructor aren't
            // public.
            typeof(UserProfile).GetMethod("LoadDefaultProfile",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, null);
            UserProfile baseProfile = (UserProfile)typeof(UserProfile).GetField("defaultProfile",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            UserProfile profile = (UserProfile)Activator.CreateInstance(typeof(UserProfile),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic,
                null, new object[] { baseProfile }, null);
            profile.canSave = false;
            profile.name = "Asuma isolated QA";
            LocalUserManager.AddMainUser(profile);
        }
        // Repeated so that a profile added just above is also marked as non-saving.
        foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) user.userProfile.canSave = false;
        Log("BUILD 0.7.2 dll="+Plugin.Instance.Info.Location);
        // Hosts a one-player game through the console, then polls once a second for up to 60
        // seconds for the lobby controller to appear.
        RoR2.Console.instance.SubmitCmd(null, "host 1", false);
        for (int i = 0; i < 60 && !PreGameController.instance; i++) yield return new WaitForSeconds(1f);
        if (!PreGameController.instance) { Log("FAIL lobby did not start"); yield break; }
        foreach (NetworkUser user in UnityEngine.Object.FindObjectsOfType<NetworkUser>())
            if (user.isLocalPlayer) user.SetBodyPreference(BodyCatalog.FindBodyIndex("GarvedexAsumaBody"));
        // Revision modes other than revision-visual get a skin index: 0 for revision-rc01-
        // prefixes and for revision-rc02-rear, 1 for all others.
        if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() != "revision-visual" && File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision")) {
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList) {
                var loadout = new global::RoR2.Loadout();
                // Edits a copy of the profile's loadout and writes it back, then makes each local
                // network user pull it, so the lobby shows the chosen skin.
                user.userProfile.CopyLoadout(loadout);
                loadout.bodyLoadoutManager.SetSkinIndex(BodyCatalog.FindBodyIndex("GarvedexAsumaBody"), (uint)(File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision-rc01-") || File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "revision-rc02-rear" ? 0 : 1));
                user.userProfile.SetLoadout(loadout);
            }
            foreach (NetworkUser user in UnityEngine.Object.FindObjectsOfType<NetworkUser>())
                if (user.isLocalPlayer) user.PullLoadoutFromUserProfile();
        }
        yield return new WaitForSeconds(2f);
        // Two captures 0.6 s apart show whether the selection screen is animating.
        UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "Selection.png"));
        yield return new WaitForSeconds(0.6f);
        UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "Selection-motion.png"));
        // Sets the run's scene override before StartRun so rc01 runs load a fixed stage.
        if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision-rc01")) global::RoR2.Run.cvRunSceneOverride.SetString("golemplains");
        if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision-rc01-") || File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision-rc02")) {
            foreach (string label in new[] { "Skills", "Loadout" }) {
                global::UnityEngine.UI.Button page = null;
                foreach (global::UnityEngine.UI.Button button in UnityEngine.Object.FindObjectsOfType<global::UnityEngine.UI.Button>())
                    if (button.GetComponentsInChildren<Component>(true).Any(c => c && c.GetType().GetProperty("text")?.PropertyType == typeof(string) && (string)c.GetType().GetProperty("text").GetValue(c, null) == label)) { page = button; break; }
                if (page) page.onClick.Invoke();
                yield return new WaitForSeconds(0.4f);
                // The suffix is EN only for exactly revision-rc02; revision-rc02-rear and all rc01
                // modes are saved as JP.
                UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "Selection-" + label + "-" + (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "revision-rc02" ? "EN" : "JP") + ".png"));
                yield return new WaitForEndOfFrame();
                yield return new WaitForSeconds(0.2f);
            }
        }
        // The UI-only mode stops after the selection captures, before any run starts.
        if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "revision-rc01-ui") { Log("UI_ONLY_COMPLETE"); Application.Quit(); yield break; }
        PreGameController.instance.StartRun();
        // Waits up to 60 s for both the run and the scene info, then 8 s more for the player body
        // to spawn and settle.
        for (int i = 0; i < 60 && (!RoR2.Run.instance || !SceneInfo.instance); i++) yield return new WaitForSeconds(1f);
        yield return new WaitForSeconds(8f);
        NetworkUser firstNetUser = System.Linq.Enumerable.FirstOrDefault(
            UnityEngine.Object.FindObjectsOfType<NetworkUser>(), u => u.isLocalPlayer);
        actor = firstNetUser && firstNetUser.master ? firstNetUser.master.GetBody() : null;
        // Every later step uses actor, so the scenario stops here if no local player body exists.
        if (!actor) { Log("FAIL no Asuma player"); yield break; }
        VehicleSeat seat = System.Linq.Enumerable.FirstOrDefault(
            UnityEngine.Object.FindObjectsOfType<VehicleSeat>(), s => s.currentPassengerBody == actor);
        // A body that starts in a vehicle seat is ejected first, and given two seconds to land, so
        // placement and input act on a free body.
        if (seat) { seat.EjectPassenger(); yield return new WaitForSeconds(2f); }
        // デバッグ試験中はスポーンを止め、専用の足場を置く。
        foreach (CombatDirector director in UnityEngine.Object.FindObjectsOfType<CombatDirector>()) director.enabled = false;
        // Copies the instance list before destroying, so the list being enumerated isn't changed
        // during the loop.
        foreach (CharacterBody body in System.Linq.Enumerable.ToArray(CharacterBody.readOnlyInstancesList))
            if (body != actor && body.teamComponent.teamIndex != TeamIndex.Player) NetworkServer.Destroy(body.gameObject);
        // Turns off the map zone colliders so a body moved far above the level isn't handled by
        // those zones.
        foreach (MapZone zone in UnityEngine.Object.FindObjectsOfType<MapZone>()) foreach (Collider collider in zone.GetComponents<Collider>()) collider.enabled = false;
        // Builds the platform 300 units above the spawn point so level geometry and leftover
        // actors can't touch the tests.
        GameObject platform = Fixture("Asuma isolated QA platform", actor.footPosition + Vector3.up * 300, new Vector3(130f, 1f, 130f));
        Place(actor, platform.transform.position + Vector3.up * .6f);
        yield return new WaitForSeconds(.6f);
        // The home point is taken after a 0.6 s settle, so it is where the body actually rests
        // rather than the drop point.
        home = actor.footPosition;
        // No crit and no regen make each health drop exactly the damage dealt. The large health
        // pool keeps the actor alive through all tests, and health is filled after
        // RecalculateStats raises the maximum.
        actor.baseCrit = 0f;
        actor.baseMaxHealth = 100000f;
        actor.baseRegen = 0f;
        actor.RecalculateStats();
        actor.healthComponent.health = actor.maxHealth;
        input = actor.gameObject.AddComponent<TestInput>();
        input.body = actor;
        // First throws if the body has no state machine named Weapon, which ends the coroutine.
        weapon = actor.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
        Log("IDENTITY " + actor.name + " bodyIndex=" + actor.bodyIndex + " health=" + actor.maxHealth + " damage=" + actor.damage + " jumps=" + actor.maxJumpCount);
        captureStart = Time.realtimeSinceStartup;
        // Audio capture starts here, and the start time is logged so the recording can be lined up
        // with the frame timings.
        Log("AUDIO_CAPTURE " + AkSoundEngine.StartOutputCapture(Path.Combine(evidence, "GameAudio.wav")) + " startRealtime=" + captureStart);
        // Writes frames.csv with only its header, starting it fresh for this run.
        File.WriteAllText(Path.Combine(evidence, "frames.csv"), "file,elapsedSeconds\n");
        if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim().StartsWith("revision")) {
            // Routes combat tracing into the results log for revision runs; it is cleared again
            // before quitting.
            Combat.Trace = Log;
            // The deadline coroutine runs alongside the chosen scenario rather than in sequence
            // with it.
            Plugin.Instance.StartCoroutine(RevisionDeadline());
            string mode = File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim();
            if (mode == "revision-rc02-rear") yield return ReleaseCandidateTwoRear();
            else if (mode == "revision-rc02") yield return ReleaseCandidateTwo();
            else if (mode == "revision-rc01-wall" || mode == "revision-rc01-overhang") { UnityEngine.ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Normal-JP.png")); yield return RealWallCheck(); }
            else if (mode == "revision-rc01") yield return ReleaseCandidate();
            else if (mode == "revision02-alternation") yield return RevisionTwoAlternation();
            else if (mode == "revision02-balance") yield return RevisionTwoBalance();
            else if (mode == "revision02") yield return RevisionTwo();
            else if (mode == "revision-retry") yield return RevisionRetry();
            else if (mode == "revision-closure") {
                // The closure mode runs the baseline ash layout twice, first with the diagnostic
                // gate on and then off, with 0.8 s between runs.
                AshVolume.DiagnosticLegacyMouthGate = true;
                yield return AshBaselineLayout();
                yield return new WaitForSeconds(.8f);
                AshVolume.DiagnosticLegacyMouthGate = false;
                yield return AshBaselineLayout();
            }
            else yield return RevisionVisual();
            // Acceptance runs only for revision-closure and the fallback modes other than
            // revision-visual; all other named modes skip it.
            if (!mode.StartsWith("revision-rc02") && !mode.StartsWith("revision-rc01") && mode != "revision-visual" && mode != "revision-retry" && mode != "revision02" && mode != "revision02-balance" && mode != "revision02-alternation") yield return RevisionAcceptance();
            Combat.Trace = null;
            Log("REVISION_VISUAL_COMPLETE");
            AkSoundEngine.StopOutputCapture();
            Application.Quit();
            yield break;
        }
        if (File.ReadAllText(Path.Combine(Media.Assets, "RUN_ASUMA_QA")).Trim() == "closure") {
            yield return Record("01-Source-guard", .4f, 7f);
            yield return BossCheck();
            yield return WallClosure();
            Reset();
            Awakening closingForm = actor.GetComponent<Awakening>();
            closingForm.Begin();
            // Records the expected end time before polling, so the delay after expiry can be
            // measured against it.
            float deadline = closingForm.EndAt;
            while (closingForm.Remaining > .6f) yield return new WaitForSeconds(.1f);
            yield return Record("02-Expiry-boundary", .8f, 9f);
            // Example: if the form ended 0.25 s before this line, late is 0.25, and the check
            // needs the special recharge stopwatch within 0.12 s of that. This proves the recharge
            // began when the form expired.
            float late = Awakening.Now - deadline;
            Check("natural-expiry-measured", !closingForm.IsActive && actor.skillLocator.secondary.skillDef == SkillSetup.Secondary && actor.skillLocator.special.stock == 0 && Mathf.Abs(actor.skillLocator.special.rechargeStopwatch - late) < .12f, "elapsedAfterExpiry=" + late + " recharge=" + actor.skillLocator.special.rechargeStopwatch);
            Log("CLOSURE_COMPLETE");
            AkSoundEngine.StopOutputCapture();
            Application.Quit();
            yield break;
        }
        yield return Record("01-Source-idle", .4f, 7f);
        // Spawns the target two units in front of home with a large health pool so it survives
        // every hit.
        CharacterBody target = Spawn("BeetleMaster", home + Vector3.forward * 2f, 100000f);
        yield return new WaitForSeconds(.3f);
        float before = target.healthComponent.health;
        // Held input spans the whole capture, and the 0.6 s wait after release lets the last hits
        // land before damage is read.
        input.primary = true;
        yield return Record("02-Ground-combo", 1.85f, 6f);
        input.primary = false;
        yield return new WaitForSeconds(.6f);
        Log("PRIMARY damage=" + (before - target.healthComponent.health));
        Reset();
        // Starting 2 units above home makes the same held primary begin in the air.
        Place(actor, home + Vector3.up * 2f);
        input.primary = true;
        yield return Record("03-Air-to-ground-combo", 1.8f, 7f);
        input.primary = false;
        yield return new WaitForSeconds(.5f);
        Reset();
        // Moves the target to 7 units ahead before the straight-line skill is tested.
        Place(target, home + Vector3.forward * 7f);
        before = target.healthComponent.health;
        input.secondary = true;
        // An 0.08 s press is a single tap; the later held steps test the held behaviour instead.
        yield return new WaitForSeconds(.08f);
        input.secondary = false;
        yield return Record("04-Straight-Line", 1.1f, 14f);
        Log("STRAIGHT damage=" + (before - target.healthComponent.health));
        Reset();
        // Tilts the aim upward for the ash skill; Reset later restores a flat forward aim.
        input.aim = new Vector3(0, .45f, 1).normalized;
        input.utility = true;
        yield return new WaitForSeconds(.08f);
        input.utility = false;
        yield return Record("05-Upward-Burning-Ash", 2f, 52f);
        Log("ASH utilityStock=" + actor.skillLocator.utility.stock + " state=" + weapon.state.GetType().Name);
        Reset();
        input.special = true;
        yield return new WaitForSeconds(.08f);
        input.special = false;
        yield return Record("06-Awakening", 1.1f, 9f);
        Log("AWAKE active=" + Awakening.Active(actor) + " secondaryStock=" + actor.skillLocator.secondary.stock + " secondaryMax=" + actor.skillLocator.secondary.maxStock);
        // Stock is read before holding, so the log shows how many charges the held wave used.
        int stock = actor.skillLocator.secondary.stock;
        input.secondary = true;
        yield return Record("07-Held-wave-single-shot", 1.4f, 15f);
        input.secondary = false;
        Log("WAVE_HOLD before=" + stock + " after=" + actor.skillLocator.secondary.stock);
        // Five taps, each followed by its own capture, so the final stock shows how many charges
        // the clicks used.
        for (int i = 0; i < 5; i++) {
            yield return new WaitForSeconds(.1f);
            input.secondary = true;
            yield return new WaitForSeconds(.08f);
            input.secondary = false;
            yield return Record("08-Wave-click-" + i, .72f, 15f);
        }
        Log("WAVES finalStock=" + actor.skillLocator.secondary.stock);
        input.primary = true;
        yield return Record("08b-Awakened-primary", 2.3f, 7f);
        input.primary = false;
        yield return new WaitForSeconds(.6f);
        Reset();
        // Builds a 20-unit-tall wall 3 units ahead of home. Moving forward with jump held runs the
        // actor into it.
        GameObject wall = Fixture("Asuma wall ascent QA", home + new Vector3(0, 10, 3), new Vector3(12, 20, .5f));
        input.move = Vector3.forward;
        input.jump = true;
        yield return Record("09-Wall-ascent", .8f, 12f);
        Log("WALL ascent=" + (actor.footPosition.y - home.y) + " running=" + actor.GetComponent<WallRun>().Running + " jumps=" + actor.characterMotor.jumpCount);
        // Reversing the move while still holding jump for 0.1 s pushes the actor off the wall
        // before the air combo.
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
        // Ends the form directly so the log shows which skills and stocks it reverts to.
        actor.GetComponent<Awakening>().End("qa-reversion");
        yield return new WaitForSeconds(.2f);
        Log("REVERSION primary=" + actor.skillLocator.primary.skillDef.skillName + " secondary=" + actor.skillLocator.secondary.skillDef.skillName + " stock=" + actor.skillLocator.secondary.stock + " specialStock=" + actor.skillLocator.special.stock);
        yield return GeometryChecks(target);
        yield return LifecycleChecks();
        Log("VISUAL_CHECKPOINT_COMPLETE - captures and gameplay logs require review; not a remote multiplayer or auditory verdict.");
        AkSoundEngine.StopOutputCapture();
        UnityEngine.Object.Destroy(input);
        Application.Quit();
    }
    private static void Reset() {
        // Clears held inputs, restores the flat aim, returns the actor home and forces the weapon
        // machine back to its main state, so no skill state carries into the next step.
        input.Clear();
        input.aim = Vector3.forward;
        Place(actor, home);
        weapon.SetNextStateToMain();
        actor.SetAimTimer(1f);
    }
    private static void Check(string name, bool pass, string detail) { Log((pass ? "PASS " : "FAIL ") + name + " " + detail); }
    private static System.Collections.IEnumerator GeometryChecks(CharacterBody target) {
        Reset();
        // The target is made a monster so the cone treats it as an enemy for the angle and range
        // cases.
        target.teamComponent.teamIndex = TeamIndex.Monster;
        Vector3[] positions = {
            new Vector3(0, 0, 6), new Vector3(5, 0, 4), new Vector3(6, 0, -3),
            new Vector3(0, 0, 13), new Vector3(0, 5, 5)
        };
        string[] names = { "straight-front", "straight-wide-arc", "straight-outside-angle", "straight-outside-range", "straight-outside-height" };
        for (int i = 0; i < positions.Length; i++) {
            Place(target, home + positions[i]);
            yield return new WaitForSeconds(.1f);
            float damage = target.healthComponent.health;
            // Calls the cone directly with a new hit set each time, so a hit in an earlier case
            // can't exclude the target from this one.
            int hits = Combat.Cone(actor, actor.corePosition, Vector3.forward, 9f, 150f, 7f, 1f, 0f, new HashSet<HealthComponent>(), 1.55f, false, 1f, default);
            damage -= target.healthComponent.health;
            // The first two positions must take the expected fixed damage within 0.1; the other
            // three must take none.
            Check(names[i], i < 2 ? Mathf.Abs(damage - 84f) < .1f : damage == 0, "hits=" + hits + " damage=" + damage);
        }
        Place(target, home + Vector3.forward * 6);
        // Setting the same target to the player team must stop the identical cone from damaging
        // it.
        target.teamComponent.teamIndex = TeamIndex.Player;
        yield return new WaitForSeconds(.1f);
        float before = target.healthComponent.health;
        Combat.Cone(actor, actor.corePosition, Vector3.forward, 9f, 150f, 7f, 1f, 0f, new HashSet<HealthComponent>(), 1.55f, false, 1f, default);
        Check("straight-ally", target.healthComponent.health == before, "damage=" + (before - target.healthComponent.health));
        target.teamComponent.teamIndex = TeamIndex.Monster;
        // A wall at z=3 stands between the actor and the target at z=6 to test occlusion.
        GameObject blocker = Fixture("Asuma terrain occlusion QA", home + new Vector3(0, 3, 3), new Vector3(15, 8, 1));
        yield return new WaitForSeconds(.1f);
        before = target.healthComponent.health;
        Combat.Cone(actor, actor.corePosition, Vector3.forward, 9f, 150f, 7f, 1f, 0f, new HashSet<HealthComponent>(), 1.55f, false, 1f, default);
        Check("straight-terrain", target.healthComponent.health == before, "damage=" + (before - target.healthComponent.health));
        UnityEngine.Object.Destroy(blocker);
        yield return new WaitForSeconds(.1f);
        yield return BossCheck();
        Place(target, home + Vector3.forward * 6);
        // A second target at z=14 sits behind the first. The wall placed at z=10 separates only
        // the rear target from the wave.
        CharacterBody behind = Spawn("BeetleMaster", home + Vector3.forward * 14, 100000f);
        yield return new WaitForSeconds(.4f);
        blocker = Fixture("Asuma wave occlusion QA", home + new Vector3(0, 3, 10), new Vector3(18, 8, 1));
        before = target.healthComponent.health;
        float behindBefore = behind.healthComponent.health;
        WindWave.Spawn(actor, actor.corePosition + Vector3.forward * .7f, Vector3.forward, null, 0);
        yield return new WaitForSeconds(.5f);
        // With the wall up, the front target must take one wave hit and the rear target none.
        Check("wave-single-hit", Mathf.Abs(before - target.healthComponent.health - 72f) < .1f, "damage=" + (before - target.healthComponent.health));
        Check("wave-terrain", behind.healthComponent.health == behindBefore, "behindDamage=" + (behindBefore - behind.healthComponent.health));
        UnityEngine.Object.Destroy(blocker);
        yield return new WaitForSeconds(.1f);
        before = target.healthComponent.health;
        behindBefore = behind.healthComponent.health;
        WindWave.Spawn(actor, actor.corePosition + Vector3.forward * .7f, Vector3.forward, null, 0);
        yield return new WaitForSeconds(.5f);
        // With the wall gone, the same wave must deal the fixed amount to both targets, which
        // shows it pierces.
        Check("wave-pierce-two", Mathf.Abs(before - target.healthComponent.health - 72f) < .1f && Mathf.Abs(behindBefore - behind.healthComponent.health - 72f) < .1f, "front=" + (before - target.healthComponent.health) + " back=" + (behindBefore - behind.healthComponent.health));
        Vector3 mouth = actor.corePosition + Vector3.up * .55f;
        // The target is placed 10 units above the ash centre and the second body 21 above. The
        // first must take at least the threshold damage and the second none, which tests the
        // volume's vertical reach.
        Vector3 ashCenter = mouth + Vector3.forward * 9.75f;
        Place(target, ashCenter + Vector3.up * 10);
        Place(behind, ashCenter + Vector3.up * 21);
        yield return new WaitForSeconds(.1f);
        before = target.healthComponent.health;
        behindBefore = behind.healthComponent.health;
        AshVolume.Spawn(actor, mouth, Vector3.forward, .8f);
        yield return new WaitForSeconds(.86f);
        Check("ash-three-dimensional", before - target.healthComponent.health >= 191.9f, "aboveDamage=" + (before - target.healthComponent.health));
        Check("ash-outside-radius", behind.healthComponent.health == behindBefore, "outsideDamage=" + (behindBefore - behind.healthComponent.health));
        // Spaces the second ash volume well after the first before the targets are reused.
        yield return new WaitForSeconds(3.2f);
        Place(target, home + Vector3.forward * 6);
        Place(behind, home + Vector3.right * 3);
        // The second body is moved to the side and made an ally, so one ash volume behind a
        // blocker tests terrain and ally exclusion together.
        behind.teamComponent.teamIndex = TeamIndex.Player;
        blocker = Fixture("Asuma ash occlusion QA", home + new Vector3(0, 3, 3), new Vector3(18, 8, 1));
        yield return new WaitForSeconds(.1f);
        before = target.healthComponent.health;
        behindBefore = behind.healthComponent.health;
        AshVolume.Spawn(actor, mouth, Vector3.forward, .8f);
        yield return new WaitForSeconds(.86f);
        Check("ash-terrain", target.healthComponent.health == before, "damage=" + (before - target.healthComponent.health));
        Check("ash-ally", behind.healthComponent.health == behindBefore, "damage=" + (behindBefore - behind.healthComponent.health));
        UnityEngine.Object.Destroy(blocker);
        NetworkServer.Destroy(behind.gameObject);
        NetworkServer.Destroy(target.gameObject);
        // Spawns a neutral egg body with a large health pool and no armor or regen. The same cone
        // must still deal full damage to it, and its team is logged alongside the result.
        GameObject eggObject = UnityEngine.Object.Instantiate(BodyCatalog.FindBodyPrefab("VultureEggBody"), home + Vector3.forward * 2, Quaternion.identity);
        NetworkServer.Spawn(eggObject);
        yield return new WaitForSeconds(.3f);
        CharacterBody egg = eggObject.GetComponent<CharacterBody>();
        egg.baseMaxHealth = 100000f; egg.baseArmor = 0f; egg.baseRegen = 0f; egg.RecalculateStats(); egg.healthComponent.health = 100000f;
        before = egg.healthComponent.health;
        Combat.Cone(actor, actor.corePosition, Vector3.forward, 9f, 150f, 7f, 1f, 0f, new HashSet<HealthComponent>(), 1.55f, false, 1f, default);
        Check("neutral-vulture-egg", Mathf.Abs(before - egg.healthComponent.health - 84f) < .1f, "team=" + egg.teamComponent.teamIndex + " damage=" + (before - egg.healthComponent.health));
        NetworkServer.Destroy(eggObject);
    }
}
}
