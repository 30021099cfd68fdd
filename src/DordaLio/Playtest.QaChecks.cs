/*
 * Scripts the character through timed input presses and direct skill-state edits, then records
 * pass or fail results through Check and Log and saves rendered frames as evidence. Most routines
 * call Reset, set fields on input, wait with WaitForSeconds and then sample components such as
 * Awakening, WallRun and WindWound. Record calls Capture repeatedly, numbering files through the
 * shared frame counter, while the callers steer the off-screen camera by setting captureAngle and
 * captureFocus. Spawn and Fixture build targets and geometry, and the callers destroy them
 * afterwards. ReleaseCandidate runs one long sequence and then hands off to RealWallCheck.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio;

public static partial class Playtest
{
    /// <summary>
    /// Enters the awakened form with a 0.08s special press, then checks secondary recharge, the
    /// special lock while active, expiry timing, cooldown, and cleanup on death and respawn. The
    /// steps must stay in this order because later checks compare against the deadline read right
    /// after activation.
    /// </summary>
    static System.Collections.IEnumerator LifecycleChecks()
    {
        Reset();
        var form = actor.GetComponent<Awakening>();
        // Forcing one stock lets the press fire no matter what stock the special had before.
        actor.skillLocator.special.stock = 1;
        input.special = true;
        yield return new WaitForSeconds(.08f);
        input.special = false;
        yield return Record("11-Clean-Awakening", 1.3f, 9);
        Check("clean-awakening", form.IsActive, "active=" + form.IsActive);
        // Read while the form is active, so the check below can require the special recharge
        // stopwatch to equal Awakening.Now minus this value within 0.12s, meaning recharge counts
        // from EndAt.
        float deadline = form.EndAt;
        // Emptying the secondary and zeroing its stopwatch gives a known start, so exactly one
        // stock is expected after the 2.65s wait.
        actor.skillLocator.secondary.stock = 0;
        actor.skillLocator.secondary.rechargeStopwatch = 0;
        yield return new WaitForSeconds(2.65f);
        Check("sequential-one-stock", actor.skillLocator.secondary.stock == 1, "stock=" + actor.skillLocator.secondary.stock);
        Check("special-locked-active", actor.skillLocator.special.stock == 0 && !SkillSetup.Special.CanExecute(actor.skillLocator.special), "stock=" + actor.skillLocator.special.stock + " recharge=" + actor.skillLocator.special.rechargeStopwatch);
        while (form.Remaining > .6f) yield return new WaitForSeconds(.1f);
        yield return Record("12-Natural-reversion", .8f, 9);
        Check("natural-expiry", actor.skillLocator.secondary.skillDef == SkillSetup.Secondary && actor.skillLocator.special.stock == 0 && Mathf.Abs(actor.skillLocator.special.rechargeStopwatch - (Awakening.Now - deadline)) < .12f, "specialRecharge=" + actor.skillLocator.special.rechargeStopwatch + " elapsedAfterExpiry=" + (Awakening.Now - deadline));
        yield return new WaitForSeconds(1);
        // The window 0.8 to 1.5 allows for the time already elapsed after expiry before the
        // one-second wait; for example, 0.2s past expiry plus 1s gives about 1.2.
        Check("cooldown-after-expiry", actor.skillLocator.special.rechargeStopwatch > .8f && actor.skillLocator.special.rechargeStopwatch < 1.5f, "recharge=" + actor.skillLocator.special.rechargeStopwatch);
        form.Begin();
        yield return new WaitForSeconds(.1f);
        // The master is kept so it can respawn the character after the body dies.
        var master = actor.master;
        actor.healthComponent.Suicide();
        yield return new WaitForSeconds(.3f);
        Check("death-cleanup", !form.IsActive && actor.skillLocator.secondary.skillDef == SkillSetup.Secondary, "active=" + form.IsActive);
        // The revived body must come back with the base secondary and no special stock.
        var revived = master.Respawn(home + 2 * Vector3.up, Quaternion.identity);
        yield return new WaitForSeconds(.4f);
        Check("respawn-base-kit", revived && !Awakening.Active(revived) && revived.skillLocator.secondary.skillDef == SkillSetup.Secondary && revived.skillLocator.special.stock == 0, "body=" + (revived ? revived.name : "null"));
    }

    /// <summary>
    /// Fires a single Combat.Cone at a boss with 100000 health and requires the health lost to
    /// match a fixed amount within 0.1. The boss has several hurtboxes; the sphere overlap count
    /// and the reported hit count are only logged, so an extra hit on the same health component
    /// would show up as extra damage.
    /// </summary>
    static System.Collections.IEnumerator BossCheck()
    {
        var boss = Spawn("VagrantMaster", home + 6 * Vector3.forward, 100000);
        yield return new WaitForSeconds(2);
        Log($"BOSS originalCoreDelta={boss.corePosition - actor.corePosition} mainHurtDelta={boss.mainHurtBox.transform.position - actor.corePosition}");
        // The boss is moved by the gap between the wanted hurtbox point and the current one. If
        // the main hurtbox sits 3 units above the foot, the foot lands 3 units below the spot 6
        // units ahead of the actor's core.
        Place(boss, boss.footPosition + actor.corePosition + 6 * Vector3.forward - boss.mainHurtBox.transform.position);
        yield return new WaitForSeconds(.15f);
        float before = boss.healthComponent.health;
        Vector3 aim = (boss.mainHurtBox.transform.position - actor.corePosition).normalized;
        // Counts colliders in a 9-unit sphere on the entityPrecise layer, triggers included, that
        // belong to this boss's health component; the count is used for logging only.
        int overlapping = Physics.OverlapSphere(actor.corePosition, 9, LayerIndex.entityPrecise.mask, QueryTriggerInteraction.Collide)
            .Count(c => c.GetComponent<HurtBox>() && c.GetComponent<HurtBox>().healthComponent == boss.healthComponent);
        int reported = Combat.Cone(actor, actor.corePosition, aim, 9, 150, 7, 1, 0, new(), 1.55f, false);
        Check("boss-health-dedup", Mathf.Abs((before - boss.healthComponent.health) - 84) < .1f,
            "hurtboxes=" + boss.GetComponentsInChildren<HurtBox>().Length + " overlapping=" + overlapping + " dedupHits=" + reported + " damage=" + (before - boss.healthComponent.health) + " mainDelta=" + (boss.mainHurtBox.transform.position - actor.corePosition));
        yield return Record("Boss-actual-hit-frame", .2f, 18);
        NetworkServer.Destroy(boss.gameObject);
    }

    /// <summary>
    /// Two scenarios. A 0.5-thick wall 3 units ahead is jumped at for 0.75s, and releasing jump
    /// must end the run within 0.12s. A slab centred 6 units up and 0.5 thick has its underside at
    /// 5.75, so the feet must stay below 5.7 above home. The wall is still standing during the
    /// ceiling run and is destroyed only afterwards.
    /// </summary>
    static System.Collections.IEnumerator WallClosure()
    {
        Reset();
        yield return new WaitForSeconds(.1f);
        var wall = Fixture("Asuma wall release QA", home + new Vector3(0, 10, 3), new Vector3(12, 20, .5f));
        input.move = Vector3.forward;
        input.jump = true;
        yield return new WaitForSeconds(.75f);
        // Sampled while jump is still held; the check needs the run to have started and then
        // stopped after the release.
        bool started = actor.GetComponent<WallRun>().Running;
        input.jump = false;
        yield return new WaitForSeconds(.12f);
        Check("wall-release-detach", started && !actor.GetComponent<WallRun>().Running, "started=" + started + " running=" + actor.GetComponent<WallRun>().Running);
        Reset();
        yield return new WaitForSeconds(.1f);
        var ceiling = Fixture("Asuma ceiling QA", home + new Vector3(0, 6, 2), new Vector3(12, .5f, 8));
        input.move = Vector3.forward;
        input.jump = true;
        yield return Record("Wall-ceiling-collision", 1.4f, 14);
        Check("wall-ceiling-stop", !actor.GetComponent<WallRun>().Running && actor.footPosition.y - home.y < 5.7f, "running=" + actor.GetComponent<WallRun>().Running + " height=" + (actor.footPosition.y - home.y));
        UnityEngine.Object.Destroy(ceiling);
        UnityEngine.Object.Destroy(wall);
        Reset();
        yield return new WaitForSeconds(.15f);
    }

    /// <summary>
    /// Builds a cube on the world layer at the given position and scale. Physics.SyncTransforms
    /// pushes the new transform to physics at once, so queries made before the next simulation step
    /// already see the collider.
    /// </summary>
    static GameObject Fixture(string name, Vector3 position, Vector3 scale)
    {
        var gameObject = GameObject.CreatePrimitive(PrimitiveType.Cube);
        gameObject.name = name;
        gameObject.layer = LayerIndex.world.intVal;
        gameObject.transform.position = position;
        gameObject.transform.localScale = scale;
        // Falls back to the built-in Standard shader when the first shader is not found.
        gameObject.GetComponent<Renderer>().material = new Material(Shader.Find("Hopoo Games/Deferred/Standard") ?? Shader.Find("Standard"));
        gameObject.GetComponent<Renderer>().material.color = new Color(.24f, .28f, .31f);
        Physics.SyncTransforms();
        return gameObject;
    }

    /// <summary>
    /// Summons a master on the monster team, ignoring the team limit, and disables every BaseAI so
    /// the body stays put. It then sets base health and zeroes regen and armor, so damage checks
    /// start from a known total.
    /// </summary>
    static CharacterBody Spawn(string masterName, Vector3 foot, float health)
    {
        var master = new MasterSummon
        {
            masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/" + masterName),
            position = foot,
            rotation = Quaternion.identity,
            teamIndexOverride = TeamIndex.Monster,
            ignoreTeamMemberLimit = true
        }.Perform();
        var body = master.GetBody();
        foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
        body.baseMaxHealth = health;
        body.baseRegen = 0;
        body.baseArmor = 0;
        // Must run before the health fill, because maxHealth only reflects the new baseMaxHealth
        // after the recalculation.
        body.RecalculateStats();
        body.healthComponent.health = body.maxHealth;
        body.gameObject.AddComponent<TestPin>();
        Place(body, foot);
        return body;
    }

    /// <summary>
    /// Saves PNGs into a folder named by label under evidence. The frame counter is shared and is
    /// never reset here, so names keep rising across recordings, for example 00042.png with D5
    /// padding.
    /// </summary>
    static System.Collections.IEnumerator Record(string label, float duration, float distance)
    {
        string directory = System.IO.Path.Combine(evidence, label);
        System.IO.Directory.CreateDirectory(directory);
        float start = Time.time;
        // The test comes before the first capture, so even a short duration such as 0.12s yields
        // at least one frame. With the 0.075s wait, frames arrive at most about 13 per second of
        // scaled time.
        while (Time.time - start < duration)
        {
            yield return new WaitForEndOfFrame();
            Capture(System.IO.Path.Combine(directory, (++frame).ToString("D5") + ".png"), distance);
            yield return new WaitForSeconds(.075f);
        }
    }

    /// <summary>
    /// Renders one image from a temporary camera and writes it to file. The camera sits at focus
    /// plus captureAngle times distance and looks at the focus. captureAngle is not normalised, so
    /// its length scales the distance; for example, (.8,.1,-.6) has a length of about 1.005.
    /// </summary>
    static void Capture(string file, float distance)
    {
        float elapsed = Time.realtimeSinceStartup - captureStart;
        var cameraObject = new GameObject("Asuma QA camera");
        var camera = cameraObject.AddComponent<Camera>();
        // Uses captureFocus when it is set. Otherwise it aims 1 unit ahead of the core, or 7 units
        // ahead when the distance is over 25.
        var focus = captureFocus ?? actor.corePosition + Vector3.forward * (distance > 25 ? 7 : 1);
        camera.transform.position = focus + captureAngle * distance;
        camera.transform.LookAt(focus);
        camera.fieldOfView = 48;
        camera.renderingPath = RenderingPath.DeferredShading;
        var fill = new GameObject("Asuma QA fill").AddComponent<Light>();
        fill.type = LightType.Directional;
        fill.transform.rotation = camera.transform.rotation;
        fill.intensity = .8f;
        var target = new RenderTexture(960, 720, 24);
        camera.targetTexture = target;
        // Collects the transforms of the ash and burn mesh renderers without duplicates, so each
        // one is turned only once.
        var visuals = UnityEngine.Object.FindObjectsOfType<AsumaEffects01.AshVisual>()
            .SelectMany(v => v.GetComponentsInChildren<MeshRenderer>())
            .Concat(UnityEngine.Object.FindObjectsOfType<AsumaEffects01.VictimBurnVisual>()
                .SelectMany(v => v.GetComponentsInChildren<MeshRenderer>()))
            .Select(r => r.transform).Distinct().ToArray();
        var originalRotations = visuals.Select(t => t.rotation).ToArray();
        try
        {
            // These meshes are turned to face along the camera's rotation just for this render.
            // The finally block restores each rotation even if Render throws, and skips any
            // transform destroyed in the meantime.
            foreach (var t in visuals) t.rotation = camera.transform.rotation;
            camera.Render();
        }
        finally
        {
            for (int i = 0; i < visuals.Length; i++) if (visuals[i]) visuals[i].rotation = originalRotations[i];
        }
        // The active render texture is swapped so ReadPixels reads the camera target, and the
        // earlier one is restored after the write.
        var previous = RenderTexture.active;
        RenderTexture.active = target;
        var image = new Texture2D(960, 720, TextureFormat.RGB24, false);
        image.ReadPixels(new Rect(0, 0, 960, 720), 0, 0);
        image.Apply();
        System.IO.File.WriteAllBytes(file, image.EncodeToPNG());
        RenderTexture.active = previous;
        UnityEngine.Object.Destroy(image);
        UnityEngine.Object.Destroy(target);
        UnityEngine.Object.Destroy(cameraObject);
        UnityEngine.Object.Destroy(fill.gameObject);
        // Appends the quoted path and the unscaled time since captureStart, with six decimals in
        // invariant culture so the separator is always a dot.
        System.IO.File.AppendAllText(System.IO.Path.Combine(evidence, "frames.csv"),
            "\"" + file + "\"," + elapsed.ToString("F6", System.Globalization.CultureInfo.InvariantCulture) + "\n");
    }

    /// <summary>
    /// Runs the full scripted sequence covering jumps, the air attack, blade and HUD captures,
    /// wound rules, heal blocking, the boss damage comparison and the wall check, logging markers
    /// at the start and end.
    /// </summary>
    static System.Collections.IEnumerator ReleaseCandidate()
    {
        Log("RC01 scene=" + UnityEngine.SceneManagement.SceneManager.GetActiveScene().name + " native-input automated; not manual feel");
        Reset();
        var visual = Visual.Find(actor);
        yield return new WaitForSeconds(.3f);
        captureAngle = new Vector3(.8f, .1f, -.6f);
        input.jump = true;
        yield return Record("RC-Single-jump", .12f, 7);
        input.jump = false;
        yield return Record("RC-Single-apex-fall", 1.6f, 7);
        Reset();
        yield return new WaitForSeconds(.25f);
        input.jump = true;
        yield return new WaitForSeconds(.12f);
        input.jump = false;
        yield return new WaitForSeconds(.25f);
        // A second press 0.25s after releasing the first jump, captured as the double jump.
        input.jump = true;
        yield return Record("RC-Double-flip", .12f, 7);
        input.jump = false;
        yield return Record("RC-Double-to-fall", 1.9f, 7);
        Reset();
        // Starting 35 units up keeps the attack and its recovery in the air, so the visual role is
        // expected to end in Air_Fall.
        Place(actor, home + 35 * Vector3.up);
        input.primary = true;
        yield return Record("RC-Air-attack", .4f, 7);
        input.primary = false;
        yield return Record("RC-Air-attack-to-fall", 1, 7);
        Check("attack-return-fall", visual.Current.EndsWith("Air_Fall"), "role=" + visual.Current);
        Reset();
        yield return new WaitForSeconds(.3f);
        captureAngle = new Vector3(.4f, .1f, .9f);
        yield return Record("RC-Blades-normal-close", 1, 3.5f);
        // CaptureScreenshot saves the normal game view with the HUD, unlike Capture's off-screen
        // camera.
        ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(evidence, "HUD-Normal-EN.png"));
        var form = actor.GetComponent<Awakening>();
        form.Begin();
        yield return Record("RC-Blades-awake-close", 1, 5);
        ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(evidence, "HUD-Awake-EN.png"));
        captureAngle = new Vector3(-.6f, .25f, -.75f);
        yield return Record("RC-Blades-awake-default", .8f, 8);
        form.End("icon-reversion");
        yield return new WaitForSeconds(.2f);
        ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(evidence, "HUD-Reverted-EN.png"));
        // Passes only when the base secondary is back and its icon differs from the awakened one,
        // so the swap can be seen on the HUD.
        Check("icon-swap-revert", actor.skillLocator.secondary.skillDef == SkillSetup.Secondary && SkillSetup.Secondary.icon != SkillSetup.AwakenedSecondary.icon, "skin=" + VoiceVariants.Language(actor));
        var victim = Spawn("BeetleMaster", home + 2 * Vector3.forward, 10000);
        // The control stands 8 units to the side and is never attacked; it gives the heal a
        // baseline.
        var control = Spawn("BeetleMaster", home + 8 * Vector3.right, 10000);
        yield return new WaitForSeconds(2);
        input.primary = true;
        yield return new WaitForSeconds(.35f);
        input.primary = false;
        yield return new WaitForSeconds(.4f);
        Check("normal-primary-excluded", !victim.GetComponent<WindWound>(), "wound=" + (bool)victim.GetComponent<WindWound>());
        Reset();
        input.secondary = true;
        yield return new WaitForSeconds(.05f);
        input.secondary = false;
        yield return Record("RC-Straight-wound", .6f, 10);
        Check("normal-secondary-wound", victim.GetComponent<WindWound>() && victim.GetComponent<WindWound>().Active, "bleeding=" + victim.HasBuff(RoR2Content.Buffs.Bleeding));
        // Both targets lose 100 health so a 40-point heal has room. The wounded victim must get 0
        // back, while the control must get more than 39.
        victim.healthComponent.health -= 100;
        control.healthComponent.health -= 100;
        float blocked = victim.healthComponent.Heal(40, default(ProcChainMask), true);
        float healed = control.healthComponent.Heal(40, default(ProcChainMask), true);
        Check("heal-block-and-control", blocked == 0 && healed > 39, "blocked=" + blocked + " control=" + healed);
        // After 3.3s the wound is expected to have lapsed, so the same heal must succeed again.
        yield return new WaitForSeconds(3.3f);
        float restored = victim.healthComponent.Heal(40, default(ProcChainMask), true);
        Check("heal-restored", restored > 39, "restored=" + restored);
        Reset();
        // The victim is moved 7 units ahead for the utility, and the utility must not apply a
        // WindWound.
        Place(victim, home + 7 * Vector3.forward);
        actor.skillLocator.utility.stock = 1;
        input.utility = true;
        yield return new WaitForSeconds(.05f);
        input.utility = false;
        yield return new WaitForSeconds(1);
        Check("ash-excluded", !victim.GetComponent<WindWound>(), "wound=" + (bool)victim.GetComponent<WindWound>());
        Reset();
        Place(victim, home + 2 * Vector3.forward);
        form.Begin();
        input.primary = true;
        yield return Record("RC-Awake-primary-wound", .55f, 8);
        input.primary = false;
        Check("awake-primary-wound", victim.GetComponent<WindWound>() && victim.GetComponent<WindWound>().Active, "bleeding=" + victim.HasBuff(RoR2Content.Buffs.Bleeding));
        NetworkServer.Destroy(victim.gameObject);
        NetworkServer.Destroy(control.gameObject);
        Reset();
        yield return new WaitForSeconds(.3f);
        // Summoned directly rather than through Spawn, so the boss keeps its own level, health and
        // armor, which are logged below.
        var master = new MasterSummon
        {
            masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/VagrantMaster"),
            position = home + 24 * Vector3.forward + 8 * Vector3.up,
            rotation = Quaternion.identity,
            teamIndexOverride = TeamIndex.Monster,
            ignoreTeamMemberLimit = true
        }.Perform();
        var boss = master.GetBody();
        foreach (var ai in master.GetComponents<RoR2.CharacterAI.BaseAI>()) ai.enabled = false;
        yield return new WaitForSeconds(2.5f);
        // The same offset as BossCheck, placing the main hurtbox 8 units up and 23 units ahead of
        // the actor's core.
        Place(boss, boss.footPosition + actor.corePosition + new Vector3(0, 8, 23) - boss.mainHurtBox.transform.position);
        boss.gameObject.AddComponent<TestPin>();
        Log("RC_VAGRANT level=" + boss.level + " health=" + boss.maxHealth + " armor=" + boss.armor + " actorLevel=" + actor.level + " damage=" + actor.damage
            + " items=" + actor.inventory.GetTotalItemCount() + " wave=" + Tuning.WaveDamage.Value + " ash=" + Tuning.AshDamage.Value);
        var losses = new float[2];
        captureAngle = new Vector3(.9f, .1f, -.4f);
        captureFocus = (actor.corePosition + boss.corePosition) * .5f;
        // Pass 0 disables wounds as a baseline and pass 1 enables them. Each pass renews the form,
        // gives six secondary stocks, fires three aimed shots and waits 3.2s before measuring the
        // loss. A baseline of 1000 needs a wounded loss between 1000 and 1600.
        for (int pass = 0; pass < 2; pass++)
        {
            WindWound.DiagnosticDisabled = pass == 0;
            form.End("test-renew");
            form.Begin();
            actor.skillLocator.secondary.stock = 6;
            float before = boss.healthComponent.health;
            for (int shot = 0; shot < 3; shot++)
            {
                // Aim is recomputed before every shot in case the boss has moved.
                input.aim = (boss.mainHurtBox.transform.position - actor.corePosition).normalized;
                input.secondary = true;
                yield return new WaitForSeconds(.04f);
                input.secondary = false;
                yield return Record("RC-Vagrant-" + (pass == 0 ? "baseline" : "wounds") + "-" + shot, .86f, 36);
            }
            yield return new WaitForSeconds(3.2f);
            losses[pass] = before - boss.healthComponent.health;
            Log("RC_VAGRANT_PASS " + pass + " threeWaveLoss=" + losses[pass]);
        }
        // Turns wounds back on so later checks run with normal behaviour.
        WindWound.DiagnosticDisabled = false;
        Check("wind-extra-damage", losses[1] > losses[0] && losses[1] < losses[0] * 1.6f, "baseline=" + losses[0] + " wounded=" + losses[1] + " extra=" + (losses[1] - losses[0]));
        NetworkServer.Destroy(boss.gameObject);
        NetworkServer.Destroy(master.gameObject);
        form.End("done");
        captureFocus = null;
        Reset();
        yield return RealWallCheck();
        Reset();
        Log("RC01_COMPLETE");
    }

    /// <summary>
    /// Hooks the camera rig's LateUpdate until it is done. Then it records a close guard view and takes two
    /// secondary shots, one flat and one pitched up along (0,.3,1), capturing eight screenshots
    /// 0.08s apart after each shot.
    /// </summary>
    static System.Collections.IEnumerator ReleaseCandidateTwoRear()
    {
        On.RoR2.CameraRigController.hook_LateUpdate rearHook = (orig, rig) =>
        {
            // orig runs first so this override replaces whatever the rig set this frame. It
            // applies only while rearCamera is set and the rig follows the actor, placing the view
            // 6 units behind and 1.3 units above the core, looking at a point 12 units ahead.
            orig(rig);
            if (rearCamera && actor && rig.target == actor.gameObject)
            {
                var state = rig.currentCameraState;
                state.position = actor.corePosition + 1.3f * Vector3.up - 6 * Vector3.forward;
                state.rotation = Quaternion.LookRotation(actor.corePosition + 12 * Vector3.forward - state.position, Vector3.up);
                rig.SetCameraState(state);
            }
        };
        On.RoR2.CameraRigController.LateUpdate += rearHook;
        Reset();
        Visual.Find(actor);
        actor.GetComponent<Awakening>().Begin();
        yield return new WaitForSeconds(.3f);
        captureAngle = new Vector3(.3f, .1f, 1);
        captureFocus = actor.corePosition;
        yield return Record("RC02-Awake-guard-close", .6f, 2.1f);
        captureFocus = null;
        rearCamera = true;
        yield return new WaitForSeconds(.4f);
        for (int shot = 0; shot < 2; shot++)
        {
            input.aim = shot == 0 ? Vector3.forward : new Vector3(0, .3f, 1).normalized;
            input.secondary = true;
            yield return new WaitForSeconds(.04f);
            input.secondary = false;
            for (int i = 0; i < 8; i++)
            {
                yield return new WaitForSeconds(.08f);
                ScreenCapture.CaptureScreenshot(System.IO.Path.Combine(evidence, "Rear-NativeCamera-" + shot + "-" + i + ".png"));
                yield return new WaitForEndOfFrame();
            }
            yield return new WaitForSeconds(.35f);
        }
        rearCamera = false;
        On.RoR2.CameraRigController.LateUpdate -= rearHook;
        Log("RC02_REAR_NATIVE_CAMERA captured game camera and HUD with automated behind-body framing; no manual-feel claim");
    }
}
