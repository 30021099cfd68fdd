/*
 * Drives one fighter through scripted scenarios as Unity coroutines. Each step sets fields on the
 * shared input, waits by yielding, then records clips or screenshots and makes a named pass/fail
 * Check with diagnostic text. All steps share the static actor body, the home point, the capture
 * camera settings and the evidence folder, and most begin with Reset so input left over from the
 * step before does not leak in. RevisionAcceptance runs the movement, geometry and voice/lifecycle
 * steps in order, and the last of these replaces actor with the respawned body. RevisionDeadline
 * quits the game after 180 real seconds.
 */
using EntityStates;
using RoR2;
using RoR2.Navigation;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    public static partial class Playtest
    {
        /// <summary>
        /// Release-candidate pass covering eye UVs, the normal and awakened attack chains, the wave
        /// aimed several ways, and HUD captures for each skin language. It then checks that the
        /// form expires on its own and that the special recharges 20 s after expiry.
        /// </summary>
        private static IEnumerator ReleaseCandidateTwo()
        {
            Reset();
            Visual visual = Visual.Find(actor);
            Awakening form = actor.GetComponent<Awakening>();
            // Logs the loaded tuning values so each capture can be matched to the configuration it
            // ran with.
            Log("RC02 loadedCooldown=" + Tuning.AwakeCooldown.Value + " SkillDef=" + SkillSetup.Special.baseRechargeInterval + " active=" + Tuning.AwakeDuration.Value + " waveDamage=" + Tuning.WaveDamage.Value + " ashDamage=" + Tuning.AshDamage.Value);
            yield return new WaitForSeconds(0.3f);

            captureAngle = new Vector3(0.1f, 0.05f, 1f);
            captureFocus = visual.Socket("mouth", actor.corePosition) + Vector3.up * 0.06f;
            // Eye meshes are picked by name fragment; the UV edits below write to sharedMesh, so
            // they affect every renderer that uses that mesh.
            SkinnedMeshRenderer[] eyes = visual.GetComponentsInChildren<SkinnedMeshRenderer>().Where(x => x.name.Contains("eye_l_") || x.name.Contains("eye_r_")).ToArray();
            foreach (SkinnedMeshRenderer eye in eyes)
            {
                Vector2[] uvs = eye.sharedMesh.uv;
                // Scales each eye UV away from the fixed point by a factor of 2; a UV 0.1 to the
                // right of that point moves to 0.2 to the right. The baseline clip is taken with
                // this scaling in place.
                for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2(0.49414f, 0.515625f) + (uvs[i] - new Vector2(0.49414f, 0.515625f)) * 2f;
                eye.sharedMesh.uv = uvs;
            }
            yield return Record("RC02-Face-source-baseline", 0.35f, 0.9f);
            foreach (SkinnedMeshRenderer eye in eyes)
            {
                Vector2[] uvs = eye.sharedMesh.uv;
                // Scaling by 0.5 about the same point undoes the earlier factor of 2, so the
                // corrected capture shows the UVs back at their starting values, up to float
                // rounding.
                for (int i = 0; i < uvs.Length; i++) uvs[i] = new Vector2(0.49414f, 0.515625f) + (uvs[i] - new Vector2(0.49414f, 0.515625f)) * 0.5f;
                eye.sharedMesh.uv = uvs;
            }
            yield return Record("RC02-Face-corrected-close", 0.5f, 0.9f);
            captureFocus = null;

            captureAngle = new Vector3(0.35f, 0.12f, 0.95f);
            yield return Record("RC02-Normal-envelope", 0.6f, 3.8f);
            // CaptureScreenshot takes the image at the end of the frame, so waiting for the end of
            // the frame captures this HUD before later steps change it.
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Normal-EN.png"));
            yield return new WaitForEndOfFrame();

            CharacterBody victim = Spawn("BeetleMaster", home + Vector3.forward * 2f, 100000f);
            yield return new WaitForSeconds(0.4f);
            // Each of the two rounds holds primary for a chain, then taps secondary. Stock is set
            // to 1 before each tap so the second round fires without waiting on the cooldown.
            for (int i = 0; i < 2; i++)
            {
                input.primary = true;
                yield return Record("RC02-Normal-chain-" + i, 2.15f, 6f);
                input.primary = false;
                yield return new WaitForSeconds(0.2f);
                actor.skillLocator.secondary.stock = 1;
                input.secondary = true;
                // A press held for 0.04 s serves as a single button tap throughout.
                yield return new WaitForSeconds(0.04f);
                input.secondary = false;
                yield return Record("RC02-Single-line-" + i, 1f, 12f);
            }
            // The spawned enemy is removed through NetworkServer.
            NetworkServer.Destroy(victim.gameObject);

            Reset(); yield return new WaitForSeconds(0.3f);
            input.special = true; yield return new WaitForSeconds(0.04f); input.special = false;
            yield return Record("RC02-Awakening-envelope", 1.1f, 5f);
            // The scheduled end time is saved right after activation; the expiry log and the
            // 20-second recharge check are both measured from it.
            float end = form.EndAt;
            Check("activation", form.IsActive, "end=" + end + " specialStock=" + actor.skillLocator.special.stock);
            captureFocus = visual.Socket("mouth", actor.corePosition) + Vector3.up * 0.06f;
            captureAngle = new Vector3(0.1f, 0.05f, 1f);
            yield return Record("RC02-Face-awake-close", 0.45f, 0.9f);
            captureFocus = null;
            captureAngle = new Vector3(0.4f, 0.1f, 0.9f);
            yield return Record("RC02-Awake-envelope", 0.5f, 5f);
            // Sprint is forced directly on the body while moving forward; the log records the
            // visual role and speed reached in the awakened form.
            input.move = Vector3.forward; actor.isSprinting = true;
            yield return Record("RC02-Awake-sprint", 1.2f, 8f);
            Log("SPRINT role=" + visual.Current + " speed=" + actor.characterMotor.velocity.magnitude);
            actor.isSprinting = false;
            Reset(); yield return new WaitForSeconds(0.25f);
            input.primary = true;
            yield return Record("RC02-Awake-chain", 1.8f, 7f);
            input.primary = false; yield return new WaitForSeconds(0.3f);
            captureAngle = new Vector3(0f, 0.18f, -1f);
            input.aim = Vector3.forward;
            input.secondary = true; yield return new WaitForSeconds(0.04f); input.secondary = false;
            // Five screenshots 0.09 s apart capture the wave from behind as it travels; each is
            // followed by an end-of-frame wait so every file comes from its own frame.
            for (int frame = 0; frame < 5; frame++) { yield return new WaitForSeconds(0.09f); ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "Rear-Gameplay-Wave-" + frame + ".png")); yield return new WaitForEndOfFrame(); }
            yield return Record("RC02-Wave-rear", 0.35f, 12f);
            // The second aim is (0, 0.75, 1) normalized, about 37 degrees above level. The camera
            // focus is placed 18 units along each aim.
            Vector3[] aims = new[] { Vector3.forward, new Vector3(0f, 0.75f, 1f).normalized };
            for (int i = 0; i < aims.Length; i++)
            {
                yield return new WaitForSeconds(0.4f);
                input.aim = aims[i]; captureFocus = actor.corePosition + aims[i] * 18f;
                captureAngle = new Vector3(0.95f, 0.15f, -0.35f);
                input.secondary = true; yield return new WaitForSeconds(0.04f); input.secondary = false;
                yield return Record("RC02-Wave-side-up-" + i, 1.05f, 30f);
            }
            captureFocus = null; input.aim = Vector3.forward;
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Awake-EN.png"));
            yield return new WaitForEndOfFrame();
            // Switches to skin 0 while the form is active; the screenshot names and the language
            // checks later treat skin 0 as the JP variant and skin 1 as EN.
            actor.skinIndex = 0; actor.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(0);
            yield return new WaitForSeconds(0.3f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Awake-JP.png"));
            yield return new WaitForEndOfFrame();
            // While the form is active, the special must have no stock and its recharge stopwatch
            // must stay near zero, so no cooldown runs during the form.
            Check("no-concurrent-special-recharge", actor.skillLocator.special.stock == 0 && actor.skillLocator.special.rechargeStopwatch < 0.05f, "remaining=" + form.Remaining + " recharge=" + actor.skillLocator.special.rechargeStopwatch);
            while (form.IsActive) yield return new WaitForSeconds(0.05f);
            float observed = Awakening.Now;
            Log("NATURAL_EXPIRY expected=" + end + " observed=" + observed + " stock=" + actor.skillLocator.special.stock + " recharge=" + actor.skillLocator.special.rechargeStopwatch);
            yield return new WaitForSeconds(0.2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Reverted-JP.png"));
            yield return new WaitForEndOfFrame();
            actor.skinIndex = 1; actor.modelLocator.modelTransform.GetComponent<ModelSkinController>().ApplySkin(1);
            yield return new WaitForSeconds(0.2f);
            ScreenCapture.CaptureScreenshot(Path.Combine(evidence, "HUD-Reverted-EN.png"));
            yield return new WaitForEndOfFrame();
            // After expiry the secondary must be back to the normal skill def; the skin language
            // is logged for context.
            Check("swap-reverted", actor.skillLocator.secondary.skillDef == SkillSetup.Secondary, "skin=" + VoiceVariants.Language(actor));
            // The 22 s cap is longer than the expected 20 s, so the wait ends even if the stock
            // never returns and the check fails instead of hanging.
            float timeout = Awakening.Now + 22f;
            while (actor.skillLocator.special.stock == 0 && Awakening.Now < timeout) yield return new WaitForSeconds(0.05f);
            float ready = Awakening.Now;
            // Passes when the stock returns about 20 s after the scheduled end. For example, end
            // 50.0 and ready 70.1 give |70.1 - 50.0 - 20| = 0.1, which is under 0.2.
            Check("twenty-seconds-after-expiry", actor.skillLocator.special.stock == 1 && Mathf.Abs(ready - end - 20f) < 0.2f, "ready=" + ready + " elapsedAfterScheduledExpiry=" + (ready - end) + " actualInterval=" + actor.skillLocator.special.finalRechargeInterval);
            Log("RC02_COMPLETE");
        }

        /// <summary>
        /// Repeats two checks: the wall run must stop below a ceiling, and one ash volume must deal
        /// a single impact's damage to a large enemy.
        /// </summary>
        private static IEnumerator RevisionRetry()
        {
            Reset(); yield return new WaitForSeconds(0.5f);
            // The wall face sits 2.5 ahead of home and reaches from the ground to 60 up. The
            // ceiling slab is centred 8 up, so its underside is at 7.75, and it covers the ground
            // in front of the wall.
            GameObject wall = Fixture("Retry wall", home + new Vector3(0f, 30f, 2.5f), new Vector3(30f, 60f, 0.5f));
            GameObject ceiling = Fixture("Retry ceiling", home + new Vector3(0f, 8f, 1f), new Vector3(20f, 0.5f, 8f));
            WallRun runner = actor.GetComponent<WallRun>();
            bool ascended = false, stopped = false; float peak = 0f;
            input.jump = true; input.move = Vector3.forward;
            float start = Time.time;
            // Samples for 1.5 s; each Record call paces the loop and keeps a clip of the climb.
            while (Time.time - start < 1.5f)
            {
                float height = actor.footPosition.y - home.y;
                peak = Mathf.Max(peak, height);
                // ascended needs a run above 1 m. stopped needs that run to end while still above
                // 1 m, so a run that only ends on landing fails. A peak under 7 means the feet
                // never reached the slab.
                if (runner.Running && height > 1f) ascended = true;
                if (ascended && !runner.Running && height > 1f) stopped = true;
                Log("CEILING_SAMPLE height=" + height + " running=" + runner.Running);
                yield return Record("R06-Ceiling-retry", 0.04f, 16f);
            }
            Check("wall-ascent-ceiling-retry", ascended && stopped && peak < 7f, "ascended=" + ascended + " stoppedAboveGround=" + stopped + " peak=" + peak);
            input.jump = false; UnityEngine.Object.Destroy(wall); UnityEngine.Object.Destroy(ceiling);

            Reset(); yield return new WaitForSeconds(0.4f);
            CharacterBody boss = Spawn("VagrantMaster", home + Vector3.up * 8f, 100000f);
            yield return new WaitForSeconds(2.5f);
            // Animators are disabled so the hurtboxes stop moving with animation and the placement
            // below stays put.
            foreach (Animator animator in boss.GetComponentsInChildren<Animator>(true)) animator.enabled = false;
            Vector3 origin = actor.corePosition + Vector3.up * 0.55f;
            Vector3 center = origin + Vector3.forward * 9.75f;
            // The position passed is the current foot position shifted by the gap between the main
            // hurtbox and center + (5, 3, 4); moving the feet by that gap carries the hurtbox onto
            // that point.
            Place(boss, boss.footPosition + center + new Vector3(5f, 3f, 4f) - boss.mainHurtBox.transform.position);
            // Pushes the moved transforms into the physics scene now, so the ash volume's overlap
            // tests see the new hurtbox positions.
            Physics.SyncTransforms();
            float hp = boss.healthComponent.health;
            Log("BOSS_FIXTURE main=" + boss.mainHurtBox.transform.position + " center=" + center + " distance=" + Vector3.Distance(center, boss.mainHurtBox.transform.position));
            // The volume starts 0.55 above the core and is aimed forward; center lies 9.75 along
            // that line.
            AshVolume.Spawn(actor, origin, Vector3.forward, 0.8f);
            yield return Record("R01-Boss-retry", 1.1f, 48f);
            float dealt = hp - boss.healthComponent.health;
            // The 192 to 210 window allows for burn ticks on top of one impact; the upper bound is
            // what separates a single impact from repeated hits.
            Check("ash-boss-single-impact-retry", dealt >= 192f && dealt < 210f, "damageIncludingBurn=" + dealt + " hurtboxes=" + boss.GetComponentsInChildren<HurtBox>().Length);
            NetworkServer.Destroy(boss.gameObject);
        }

        /// <summary>
        /// The actor must start on skin 1 and report EN. The three sub-steps then run strictly in
        /// order through nested yields.
        /// </summary>
        private static IEnumerator RevisionAcceptance()
        {
            Check("english-native-loadout", VoiceVariants.Language(actor) == "EN" && actor.skinIndex == 1, "language=" + VoiceVariants.Language(actor) + " index=" + actor.skinIndex);
            yield return RevisionMovement();
            yield return RevisionGeometry();
            yield return RevisionVoicesAndLifecycle();
        }

        private static IEnumerator RevisionMovement()
        {
            Reset(); yield return new WaitForSeconds(0.25f);
            // Feather grants an extra jump; RecalculateStats applies it to maxJumpCount
            // immediately.
            actor.inventory.GiveItem(RoR2Content.Items.Feather, 1); actor.RecalculateStats();
            // Jump is released between the three taps so each press counts as a new jump.
            for (int i = 0; i < 3; i++) { input.jump = true; yield return new WaitForSeconds(0.08f); input.jump = false; yield return new WaitForSeconds(0.15f); }
            Check("item-added-third-jump", actor.maxJumpCount == 3 && actor.characterMotor.jumpCount == 3, "count=" + actor.characterMotor.jumpCount + " max=" + actor.maxJumpCount);
            yield return Record("R02-Item-third-jump", 0.4f, 10f);
            actor.inventory.RemoveItem(RoR2Content.Items.Feather.itemIndex, 1);
            Reset(); yield return new WaitForSeconds(0.3f);

            actor.inventory.GiveItem(RoR2Content.Items.Hoof, 2); actor.RecalculateStats();
            Awakening form = actor.GetComponent<Awakening>();
            // Pass 0 walks and pass 1 sprints; each pass measures speed before, during and after
            // the form while two Hoof stacks are held.
            for (int sprint = 0; sprint < 2; sprint++)
            {
                actor.isSprinting = sprint == 1; actor.RecalculateStats();
                float normal = actor.moveSpeed;
                // A second RecalculateStats must give the same speed, so the 1.25 multiplier is
                // applied once and does not stack. For example, normal 10 gives active 12.5,
                // repeated 12.5 and restored 10.
                form.Begin(); actor.RecalculateStats(); float active = actor.moveSpeed;
                actor.RecalculateStats(); float repeated = actor.moveSpeed;
                form.End("stat-fixture"); actor.RecalculateStats();
                Check("speed-item-" + (sprint == 1 ? "sprint" : "walk"), Mathf.Abs(active / normal - 1.25f) < 0.001f && Mathf.Abs(repeated - active) < 0.001f && Mathf.Abs(actor.moveSpeed - normal) < 0.001f, "normal=" + normal + " active=" + active + " repeated=" + repeated + " restored=" + actor.moveSpeed);
            }
            actor.isSprinting = false; actor.inventory.RemoveItem(RoR2Content.Items.Hoof.itemIndex, 2); actor.RecalculateStats();
            Reset(); yield return new WaitForSeconds(0.2f);

            GameObject wall = Fixture("Revision directional wall", home + new Vector3(0f, 30f, 2.5f), new Vector3(80f, 60f, 0.5f));
            input.jump = true; input.move = Vector3.forward;
            yield return Record("R06-Wall-entry", 0.75f, 14f);
            WallRun runner = actor.GetComponent<WallRun>();
            Check("wall-entry", runner.Running, "height=" + (actor.footPosition.y - home.y) + " count=" + actor.characterMotor.jumpCount);
            // The wall runs along X, and a negative Z component pulls away from it. (1, 0, -0.14)
            // points about 8 degrees off the wall line, and the run must still hold at that angle.
            Vector3[] moves = { new Vector3(1f, 0f, 1f).normalized, Vector3.right, Vector3.left, new Vector3(-1f, 0f, 1f).normalized, new Vector3(1f, 0f, -0.14f).normalized };
            string[] names = { "right-diagonal", "right-horizontal", "left-horizontal", "left-diagonal", "minus-eight-degrees" };
            for (int i = 0; i < moves.Length; i++)
            {
                input.move = moves[i];
                yield return Record("R06-" + names[i], 0.4f, 16f);
                float tangent = Vector3.ProjectOnPlane(actor.characterMotor.velocity, runner.Normal).magnitude;
                Check("wall-" + names[i], runner.Running, "direction=" + runner.TravelDirection + " tangentSpeed=" + tangent + " height=" + (actor.footPosition.y - home.y));
            }
            // Tangent speed is the velocity with its wall-normal part removed. It is measured
            // before the form starts and 0.15 s after, and must rise by a factor of 1.25 within
            // 0.03.
            float before = Vector3.ProjectOnPlane(actor.characterMotor.velocity, runner.Normal).magnitude;
            form.Begin();
            yield return new WaitForSeconds(0.15f);
            float after = Vector3.ProjectOnPlane(actor.characterMotor.velocity, runner.Normal).magnitude;
            Check("wall-awake-once", runner.Running && Mathf.Abs(after / before - 1.25f) < 0.03f, "normal=" + before + " awake=" + after);
            // (1, 0, -0.4) points about 22 degrees off the wall line; the check expects this input
            // to end the run.
            input.move = new Vector3(1f, 0f, -0.4f).normalized;
            yield return Record("R06-Below-threshold-release", 0.3f, 16f);
            Check("wall-below-threshold", !runner.Running, "running=" + runner.Running + " threshold=" + WallRun.MinimumTravelAngle);
            form.End("wall-fixture");
            input.jump = false;

            Reset(); yield return new WaitForSeconds(0.35f);
            input.jump = true; input.move = Vector3.forward;
            yield return new WaitForSeconds(0.65f);
            // Records the jumps spent while climbing. Pressing back must then detach the actor
            // from the wall with negative Z velocity.
            int used = actor.characterMotor.jumpCount;
            input.move = Vector3.back;
            yield return new WaitForSeconds(0.08f);
            bool pushed = !runner.Running && actor.characterMotor.velocity.z < 0f;
            input.jump = false; input.move = Vector3.zero;
            yield return new WaitForSeconds(0.12f);
            input.jump = true;
            yield return Record("R02-Wall-push-extra-jump", 0.4f, 14f);
            input.jump = false;
            // Exactly one more jump after the push shows that leaving the wall did not refund the
            // jumps already spent.
            Check("wall-push-no-refund", pushed && actor.characterMotor.jumpCount == used + 1, "before=" + used + " after=" + actor.characterMotor.jumpCount + " pushed=" + pushed);

            Reset(); yield return new WaitForSeconds(0.35f);
            GameObject ceiling = Fixture("Revision actual ceiling", home + new Vector3(0f, 8f, 1f), new Vector3(20f, 0.5f, 8f));
            input.jump = true; input.move = Vector3.forward;
            yield return new WaitForSeconds(0.6f);
            // ascended is sampled once at 0.6 s. After the 1 s recording the run must have
            // stopped, with the feet still below 7.
            bool ascended = runner.Running && actor.footPosition.y - home.y > 1f;
            yield return Record("R06-Actual-ceiling-approach", 1f, 18f);
            Check("wall-ascent-ceiling", ascended && !runner.Running && actor.footPosition.y - home.y < 7f, "ascended=" + ascended + " height=" + (actor.footPosition.y - home.y) + " running=" + runner.Running);
            input.jump = false;
            UnityEngine.Object.Destroy(ceiling); UnityEngine.Object.Destroy(wall);
            Reset(); yield return new WaitForSeconds(0.3f);
        }

        private static IEnumerator RevisionVoicesAndLifecycle()
        {
            Reset(); yield return new WaitForSeconds(3f);
            // Both stocks are granted so utility and special fire regardless of cooldown.
            actor.skillLocator.utility.stock = 1; actor.skillLocator.special.stock = 1;
            input.utility = true; yield return new WaitForSeconds(0.06f); input.utility = false;
            yield return Record("R07-EN-Ash-before-queue", 2.05f, 52f);
            Log("EN_AWAKE_QUEUE_REQUEST realtime=" + Time.realtimeSinceStartup);
            // Special is pressed about 2 s after the utility; the check below requires the form to
            // become active and the language to stay EN.
            input.special = true; yield return new WaitForSeconds(0.06f); input.special = false;
            yield return Record("R07-EN-queued-awakening", 3.3f, 10f);
            Awakening form = actor.GetComponent<Awakening>();
            Check("EN-awakening-keeps-language", form.IsActive && VoiceVariants.Language(actor) == "EN", "language=" + VoiceVariants.Language(actor));

            // A fresh loadout with this body's skin set to 0 spawns a second body using the JP
            // variant next to the EN actor.
            Loadout jpLoadout = new Loadout();
            jpLoadout.bodyLoadoutManager.SetSkinIndex(actor.bodyIndex, 0);
            // Spawned on the player team with the team member limit ignored.
            CharacterMaster jpMaster = new MasterSummon { masterPrefab = Plugin.MonsterMaster, position = home + Vector3.right * 3f, rotation = Quaternion.identity, teamIndexOverride = TeamIndex.Player, loadout = jpLoadout, ignoreTeamMemberLimit = true }.Perform();
            yield return new WaitForSeconds(0.5f);
            CharacterBody jp = jpMaster.GetBody();
            // The AI components are disabled so the second body stays still for the voice capture.
            foreach (var ai in jpMaster.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
            Check("two-body-language-separation", VoiceVariants.Language(jp) == "JP" && VoiceVariants.Language(actor) == "EN", "first=" + VoiceVariants.Language(actor) + " second=" + VoiceVariants.Language(jp));
            Media.Event(jp, "StraightLineVoice");
            yield return Record("R07-JP-second-body", 1.2f, 12f);
            Media.Event(actor, "StraightLineVoice");
            yield return Record("R07-EN-first-body", 1.6f, 12f);
            NetworkServer.Destroy(jp.gameObject); NetworkServer.Destroy(jpMaster.gameObject);

            form.End("revision-replaced-skill-path"); actor.RecalculateStats();
            // With the items removed and the form ended, speed must be exactly 7 again, the base
            // value the check expects.
            Check("cleanup-restores-speed-language", Mathf.Abs(actor.moveSpeed - 7f) < 0.001f && VoiceVariants.Language(actor) == "EN", "speed=" + actor.moveSpeed + " language=" + VoiceVariants.Language(actor));
            CharacterMaster master = actor.master;
            // The form is started just before death to check that a respawn does not carry it
            // over.
            form.Begin();
            actor.healthComponent.Suicide();
            yield return new WaitForSeconds(0.25f);
            // Respawn produces a new body from the same master, so the old body reference no
            // longer represents the live character.
            CharacterBody revived = master.Respawn(home + Vector3.up * 2f, Quaternion.identity, false);
            yield return new WaitForSeconds(0.5f);
            // The null test inside the detail text keeps a failed respawn from throwing while the
            // check message is built.
            Check("respawn-EN-native-loadout", revived != null && VoiceVariants.Language(revived) == "EN" && !Awakening.Active(revived) && Mathf.Abs(revived.moveSpeed - 7f) < 0.001f, "language=" + VoiceVariants.Language(revived) + " speed=" + (revived != null ? revived.moveSpeed : 0f));
            if (revived != null)
            {
                // Reassigning actor makes every later step drive the respawned body.
                actor = revived;
                Media.Event(actor, "AwakeningVoice");
                yield return Record("R07-EN-respawn-speech", 3f, 10f);
            }
        }

        /// <summary>
        /// Waits 180 seconds of unscaled real time, so a slowed or paused game clock does not
        /// stretch it. It then logs a timeout failure, stops Wwise output capture and quits the
        /// application.
        /// </summary>
        private static IEnumerator RevisionDeadline()
        {
            yield return new WaitForSecondsRealtime(180f);
            Log("FAIL fixture-timeout");
            AkSoundEngine.StopOutputCapture();
            Application.Quit();
        }
    }
}
