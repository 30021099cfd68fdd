/*
 * Scripted test routes run as coroutines that spawn high-health targets, press the character's
 * skills through a shared simulated input, record camera captures and log each check and
 * measurement. Every route starts from Reset() and then steers the shared input, captureAngle and
 * captureFocus fields, so a value a route leaves set stays in place for whatever runs next. Shots
 * are taken as timed presses: the button is set, a short wait or Record passes, and it is cleared
 * again. Damage is measured as a before/after health difference and compared with an
 * armor-adjusted figure built from the tuning coefficients.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace DordaLio
{
    // Dev-build-only: bounded automated routes with logged shortcuts and explicit observation-only checks.
    public static partial class Playtest
    {
        /// <summary>
        /// Check, Log and Record write through this shared state; being static, its contents
        /// outlast any one route.
        /// </summary>
        private static readonly List<string> results=new List<string>();
        /// <summary>
        /// Direction from which captures are framed; routes overwrite it, and it keeps the last
        /// value set, so a route that never sets it inherits the previous one.
        /// </summary>
        private static Vector3 captureAngle=new Vector3(0.65f,0.22f,-0.80f);
        /// <summary>
        /// Measures which of seven placed targets the ash volume damages, one per direction plus
        /// one hidden from the mouth only, under the active line-of-sight policy.
        /// </summary>
        private static IEnumerator AshBaselineLayout()
        {
            Reset();
            // One utility charge gives exactly one cast for the whole layout.
            actor.skillLocator.utility.stock=1;
            // These are first estimates; when a live AshVolume is found they are replaced by its
            // real center and captured mouth.
            Vector3 mouth=actor.corePosition+Vector3.up*0.55f,
                center=mouth+Vector3.forward*9.75f;
            // Index-aligned with names and victims: entry 6, the (6,0,10.25) offset, is the
            // mouth-only-occluder target that the blocker is later set in front of.
            Vector3[] offsets={Vector3.forward*-11,
                Vector3.forward*11,Vector3.right*11,Vector3.left*11,
                Vector3.up*11,Vector3.forward*16.5f,
                new Vector3(6,0,10.25f)};
            string[] names={"near","far","right","left","high",
                "outside","mouth-only-occluder"};
            List<CharacterBody> victims=new List<CharacterBody>();
            // Each target gets 100000 health so no hit can kill it and every damage reading stays
            // a plain difference.
            foreach(Vector3 d in offsets)
                victims.Add(Spawn("BeetleMaster",
                    center+d+Vector3.up*2,100000));
            // Built before the cast at a first position; it is moved and rescaled once the real
            // mouth and center are known.
            GameObject mouthBlocker=Fixture(
                "Ash mouth-only LOS diagnostic",
                home+new Vector3(2.75f,2,5),new Vector3(1.4f,4,1));
            // Gives the spawned targets time to settle before their health is sampled.
            yield return new WaitForSeconds(2.5f);
            // A disabled Animator stops pose updates, so hurtboxes stay where they are placed and
            // later line-of-sight tests hit fixed colliders.
            foreach(CharacterBody v in victims)
                foreach(Animator animator in v.GetComponentsInChildren<Animator>(true))
                    animator.enabled=false;
            // Baseline health per target, taken before the cast; the logged damage is this minus
            // the health at the end.
            float[] health=Array.ConvertAll(victims.ToArray(),
                v=>v.healthComponent.health);
            // A 0.06-second tap, then a 0.26-second wait before searching for the volume the cast
            // created.
            input.utility=true;
            yield return new WaitForSeconds(0.06f);
            input.utility=false;
            yield return new WaitForSeconds(0.26f);
            // Picks the volume nearest the expected center; if none exists, the targets stay at
            // their first layout and the fixture check is never logged.
            AshVolume a=UnityEngine.Object.FindObjectsOfType<AshVolume>()
                .OrderBy(v=>Vector3.Distance(v.transform.position,center))
                .FirstOrDefault();
            if(a)
            {
                center=a.transform.position;
                mouth=a.CapturedMouth;
                // The hurtbox-to-feet gap is subtracted, so the hurtbox rather than the feet lands
                // on center+offsets[i].
                for(int i=0;i<victims.Count;i++)
                    Place(victims[i],victims[i].footPosition+center+
                        offsets[i]-victims[i].mainHurtBox.transform.position);
                // A quarter of the way from the mouth to the occluder target's hurtbox, the
                // 2x8x0.6 slab sits close to the mouth, where it can cut the mouth's view without
                // cutting the cloud center's.
                mouthBlocker.transform.position=Vector3.Lerp(mouth,
                    victims[6].mainHurtBox.transform.position,.25f);
                mouthBlocker.transform.localScale=
                    new Vector3(2,8,.6f);
                // Transform moves only reach the physics scene on the next simulation step, so
                // without this ClosestPoint and the visibility queries could still see the old
                // positions.
                Physics.SyncTransforms();
                Vector3 hit=victims[6].mainHurtBox.GetComponent<Collider>()
                    .ClosestPoint(center);
                // True only when the point on the target is visible from the center but not from
                // the mouth, the one layout where the two policies can give different damage.
                bool discriminates=Combat.Visible(center,hit)&&
                    !Combat.Visible(mouth,hit);
                Check("ash-fixture-discriminates",discriminates,
                    "point="+hit+" centerLOS="+
                    Combat.Visible(center,hit)+" mouthLOS="+
                    Combat.Visible(mouth,hit));
            }
            // The policy label tags every later log line and the capture name, so runs under
            // either gate can be told apart.
            string policy=AshVolume.DiagnosticLegacyMouthGate?
                "original-dual-LOS":"revised-cloud-LOS";
            Log("ASH_POLICY "+policy+" center="+center+" mouth="+mouth+
                " blocker="+mouthBlocker.transform.position);
            yield return Record("R01-"+policy+"-full-volume",
                1.5f,58);
            for(int i=0;i<victims.Count;i++)
            {
                // Damage is baseline minus current health; a target outside the policy's reach
                // should log zero.
                Log("ASH_BASELINE policy="+policy+" name="+names[i]+" victim="+
                    victims[i].healthComponent.GetInstanceID()+" core="+
                    victims[i].corePosition+" centerDelta="+
                    (victims[i].corePosition-center)+" damage="+
                    (health[i]-victims[i].healthComponent.health));
                NetworkServer.Destroy(victims[i].gameObject);
            }
            UnityEngine.Object.Destroy(mouthBlocker);
        }
        /// <summary>
        /// Walks through the character's visual and combat features in order, with captures and
        /// checks for the cigarette attachment, attack chains, fall animation counting, Awakening,
        /// and damage against a controlled boss.
        /// </summary>
        private static IEnumerator RevisionTwo()
        {
            // Found before Reset so the same Visual handle is used in every step below.
            Visual visual=Visual.Find(actor);
            Reset();
            yield return new WaitForSeconds(.4f);

            // 1. Cigarette attachment at the mouth.
            captureAngle=new Vector3(.30f,.10f,.95f);
            // Frames the mouth socket for a close capture; captureFocus is cleared right after so
            // later captures go back to the default framing.
            captureFocus=visual.Socket("mouth",actor.corePosition);
            yield return Record("R02-Cigarette-EN-close",1.2f,1.3f);
            captureFocus=null;
            Check("cigarette-mouth-attached",visual.Bone("mouth")
                    .Find("Asuma cigarette")!=null,"skin="+
                VoiceVariants.Language(actor));
            captureAngle=new Vector3(.80f,.20f,-.60f);

            // 2. Original ground animation and speed remain untouched.
            input.move=Vector3.forward;
            yield return Record("R02-Original-walk-slower",1.5f,8);

            // 3. Three-hit ground chain.
            Reset();
            yield return new WaitForSeconds(.3f);
            // This target is reused by the shot in step 5 and destroyed there.
            CharacterBody target=Spawn("BeetleMaster",
                home+Vector3.forward*2,100000);
            yield return new WaitForSeconds(2.5f);
            input.primary=true;
            yield return Record("R02-Forward-three-contact-chain",2.35f,6);
            input.primary=false;
            yield return new WaitForSeconds(.5f);

            // 4. Air sequence, including finisher.
            Reset();
            // Placed 200 units up so the whole chain plays while airborne.
            Place(actor,home+Vector3.up*200);
            input.primary=true;
            yield return Record("R02-Complete-air-chain",2.35f,7);
            input.primary=false;
            yield return new WaitForSeconds(.3f);

            // 5. Straight-line shot.
            Reset();
            Place(target,home+Vector3.forward*6);
            yield return new WaitForSeconds(.3f);
            captureAngle=new Vector3(.20f,.12f,.98f);
            input.secondary=true;
            yield return new WaitForSeconds(.04f);
            input.secondary=false;
            yield return Record("R02-Quicker-Straight-Line",1.05f,12);
            NetworkServer.Destroy(target.gameObject);

            // 6. Short hop: one Fall entry.
            Reset();
            yield return new WaitForSeconds(.4f);
            // Baseline count; the check needs the hop to add exactly one Fall entry.
            int entries=visual.FallEntries;
            input.jump=true;
            yield return new WaitForSeconds(.12f);
            input.jump=false;
            yield return Record("R02-Short-hop-fall",1.6f,8);
            Check("fall-short-hop-entry",visual.FallEntries-entries==1,
                "entries="+(visual.FallEntries-entries));

            // 7. Long-fall hold: exactly one once-only progression.
            Reset();
            yield return new WaitForSeconds(.4f);
            entries=visual.FallEntries;
            // At 120 units up the fall lasts long enough to reach the end of the Fall progression.
            Place(actor,home+Vector3.up*120);
            float phase=0;
            bool reset=false;
            // Sixteen 0.12-second samples; a phase drop of more than 0.1 marks a loop, e.g. phase
            // 0.80 followed by 0.65 gives 0.75 < 0.80, so reset is set.
            for(int i=0;i<16;i++)
            {
                yield return Record("R02-Long-fall-hold",.12f,8);
                if(visual.Current.EndsWith("Air_Fall"))
                {
                    float now=visual.FallPhase;
                    if(now+.1f<phase)reset=true;
                    phase=now;
                }
                Log("FALL_SAMPLE role="+visual.Current+" phase="+
                    visual.FallPhase+" entries="+visual.FallEntries);
            }
            // Passes only with one new entry, no phase drop, and the final Air_Fall phase at 0.99
            // or higher, meaning it reached its end.
            Check("fall-long-no-loop",visual.FallEntries-entries==1&&
                !reset&&phase>=.99f,"entries="+
                (visual.FallEntries-entries)+" phase="+phase+" reset="+
                reset);

            // 8. Action interruption and airborne resumption.
            input.primary=true;
            yield return Record("R02-Fall-interrupted-attack",.5f,8);
            input.primary=false;
            yield return Record("R02-Fall-resumes-once",.8f,8);
            // Allows a second entry because the fall may resume once after the interrupting
            // attack.
            Check("fall-action-priority",
                visual.FallEntries-entries<=2,
                "entries="+(visual.FallEntries-entries));

            // 9. The original movement speed in Awakening.
            Reset();
            yield return new WaitForSeconds(.4f);
            Awakening form=actor.GetComponent<Awakening>();;
            form.Begin();
            captureAngle=new Vector3(.30f,.10f,.95f);
            yield return Record("R02-Awake-fine-edges",.8f,5);
            input.move=Vector3.forward;
            yield return Record("R02-Original-awake-walk",1.4f,8);

            // 10. Controlled boss against the armor calculation and both waves.
            Reset();
            yield return new WaitForSeconds(.25f);
            // The summoned Vagrant is put on the Monster team with the member limit ignored, so it
            // spawns whatever the current team count.
            CharacterMaster bossMaster=new MasterSummon{
                masterPrefab=LegacyResourcesAPI.Load<GameObject>(
                    "Prefabs/CharacterMasters/VagrantMaster"),
                position=home+Vector3.forward*24+Vector3.up*8,
                rotation=Quaternion.identity,
                teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();
            CharacterBody boss=bossMaster.GetBody();
            // With its AI off, the boss moves only when placed or moved by the RevisionBossMotion
            // component.
            foreach(BaseAI ai in bossMaster.GetComponents<BaseAI>())ai.enabled=false;
            yield return new WaitForSeconds(2.5f);
            // Sets the boss hurtbox at (0,8,23) from the actor's core, using the same
            // foot-to-hurtbox correction as the ash layout.
            Place(boss,boss.footPosition+actor.corePosition+
                new Vector3(0,8,23)-boss.mainHurtBox.transform.position);
            // Added disabled with its origin recorded; it is switched on only for the six moving
            // shots.
            RevisionBossMotion mover=boss.gameObject.AddComponent<RevisionBossMotion>();
            mover.origin=boss.transform.position;mover.enabled=false;
            // Logs level, damage, items and armor so the measured losses can be checked against
            // the formula by hand.
            Log("VAGRANT_NORMALIZED actorLevel="+actor.level+
                " actorDamage="+actor.damage+" actorItems="+
                actor.inventory.GetTotalItemCount()+" bossLevel="+
                boss.level+" bossMaxHealth="+boss.maxHealth+
                " bossArmor="+boss.armor+" hurtboxes="+
                boss.GetComponentsInChildren<HurtBox>().Length+
                " waveCoefficient="+Tuning.WaveDamage.Value+
                " ashCoefficient="+Tuning.AshDamage.Value+
                " motion=controlled-sinusoidal-not-AI");
            float hp=boss.healthComponent.health;
            // Aims at the hurtbox and frames the midpoint between actor and boss.
            input.aim=(boss.mainHurtBox.transform.position-actor.corePosition).normalized;
            input.secondary=true;
            captureFocus=(boss.mainHurtBox.transform.position+actor.corePosition)*.5f;
            captureAngle=new Vector3(.95f,.16f,-.35f);
            yield return Record("R02-Wave-stationary-baseline",1.05f,36);
            input.secondary=false;
            // The stationary check only needs some health loss; the exact figure is logged.
            Check("wave-stationary-normalized",hp>boss.healthComponent.health,
                "healthLoss="+(hp-boss.healthComponent.health));
            yield return new WaitForSeconds(.2f);
            mover.enabled=true;
            // Six charges for six shots; aim is recomputed before each press because the boss is
            // moving.
            actor.skillLocator.secondary.stock=6;
            hp=boss.healthComponent.health;
            for(int i=0;i<6;i++)
            {
                input.aim=(boss.mainHurtBox.transform.position-
                    actor.corePosition).normalized;
                input.secondary=true;
                yield return new WaitForSeconds(.05f);input.secondary=false;
                yield return Record("R02-Wave-moving-boss-"+i,.88f,36);
            }
            float wave=hp-boss.healthComponent.health;
            // Expected total after armor: for example damage 12, coefficient 2 and armor 20 give
            // 12*2*6*100/120 = 120, and the check allows less than 1 of difference.
            float waveExpected=actor.damage*Tuning.WaveDamage.Value*6*100/(100+boss.armor);
            Log("VAGRANT_MOVING_SIX_WAVES loss="+wave+
                " expectedArmorAdjusted="+waveExpected);
            Check("wave-moving-six-once",Mathf.Abs(wave-waveExpected)<1,
                "damage="+wave);
            // Aim is taken from the mouth socket rather than the core.
            input.aim=(boss.mainHurtBox.transform.position-visual.Socket("mouth",actor.corePosition)).normalized;
            hp=boss.healthComponent.health;
            actor.skillLocator.utility.stock=1;
            input.utility=true;
            yield return new WaitForSeconds(.04f);input.utility=false;
            captureFocus=actor.corePosition+input.aim*13;
            yield return Record("R02-Ash-moving-boss-impact",1.2f,48);
            // Loss in the first 1.2 seconds only; the burn-tail capture that follows keeps the
            // same starting health, so the next log shows the cumulative total.
            float impactLoss=hp-boss.healthComponent.health;
            yield return Record("R02-Ash-burn-tail",2.6f,48);
            Log("VAGRANT_ASH impactWindow="+impactLoss+" fullBurnWindow="+
                (hp-boss.healthComponent.health)+" healthRemaining="+boss.healthComponent.health);
            // Impact alone must reach one armor-adjusted hit less 1: damage 12, coefficient 5,
            // armor 20 gives 12*5*100/120 = 50, so at least 49.
            Check("ash-moving-large-delivery",impactLoss>=
                actor.damage*Tuning.AshDamage.Value*100/(100+boss.armor)-1,
                "loss="+impactLoss);
            mover.enabled=false;
            NetworkServer.Destroy(boss.gameObject);NetworkServer.Destroy(bossMaster.gameObject);
            // Awakening is ended and Reset runs so later routes start in the normal form.
            captureFocus=null;form.End("revision02-complete");Reset();
            Log("REVISION02_COMPLETE coefficients unchanged; no boss-specific multiplier");
        }
        /// <summary>
        /// Checks that Awakening wave shots alternate variants 0,1,0, that a press rejected for
        /// having no charges does not advance the variant, and that restarting Awakening sets it
        /// back to 0.
        /// </summary>
        private static IEnumerator RevisionTwoAlternation()
        {
            Reset();
            Awakening form=actor.GetComponent<Awakening>();form.Begin();
            yield return new WaitForSeconds(.3f);
            for(int i=0;i<3;i++)
            {
                // Expected variants are 0,1,0; after one held commit the next variant should be
                // the other one, 1-expected.
                int expected=i%2;
                Check("wave-next-variant-"+i,form.NextWaveVariant==expected,
                    "next="+form.NextWaveVariant+" stock="+actor.skillLocator.secondary.stock);
                input.secondary=true;
                yield return Record("R02-Alternation-shot-"+i,1.05f,20);
                Check("wave-held-one-commit-"+i,form.NextWaveVariant==1-expected,
                    "next="+form.NextWaveVariant);
                input.secondary=false;
                if(i<2)
                {
                    // Three seconds must bring the stock back to 6 before the next shot, so each
                    // shot starts from a full recharge.
                    yield return new WaitForSeconds(3);
                    Check("wave-recharged-before-next-"+i,
                        actor.skillLocator.secondary.stock==6,
                        "stock="+actor.skillLocator.secondary.stock);
                }
            }
            // Zero stock with the recharge timer also zeroed, so the 0.45 seconds that follow
            // bring no charge and the press is rejected.
            actor.skillLocator.secondary.stock=0;
            actor.skillLocator.secondary.rechargeStopwatch=0;
            yield return new WaitForSeconds(.2f);
            int before=form.NextWaveVariant;
            input.secondary=true;yield return new WaitForSeconds(.25f);input.secondary=false;
            Check("rejected-input-does-not-alternate",form.NextWaveVariant==before,
                "before="+before+" after="+form.NextWaveVariant);
            form.End("alternation-check");form.Begin();
            Check("awakening-resets-alternation",form.NextWaveVariant==0,
                "next="+form.NextWaveVariant);
            form.End("done");
        }
        /// <summary>
        /// Runs the same boss measurement as step ten of RevisionTwo, except that Awakening is
        /// already active and the Visual is looked up after Reset.
        /// </summary>
        private static IEnumerator RevisionTwoBalance()
        {
            Reset();
            Visual visual=Visual.Find(actor);
            Awakening form=actor.GetComponent<Awakening>();form.Begin();
            yield return new WaitForSeconds(.4f);
            CharacterMaster bossMaster=new MasterSummon{
                masterPrefab=LegacyResourcesAPI.Load<GameObject>(
                    "Prefabs/CharacterMasters/VagrantMaster"),
                position=home+Vector3.forward*24+Vector3.up*8,
                rotation=Quaternion.identity,
                teamIndexOverride=TeamIndex.Monster,ignoreTeamMemberLimit=true}.Perform();
            CharacterBody boss=bossMaster.GetBody();
            foreach(BaseAI ai in bossMaster.GetComponents<BaseAI>())ai.enabled=false;
            yield return new WaitForSeconds(2.5f);
            Place(boss,boss.footPosition+actor.corePosition+
                new Vector3(0,8,23)-boss.mainHurtBox.transform.position);
            RevisionBossMotion mover=boss.gameObject.AddComponent<RevisionBossMotion>();
            mover.origin=boss.transform.position;mover.enabled=false;
            Log("VAGRANT_NORMALIZED actorLevel="+actor.level+
                " actorDamage="+actor.damage+" actorItems="+
                actor.inventory.GetTotalItemCount()+" bossLevel="+
                boss.level+" bossMaxHealth="+boss.maxHealth+
                " bossArmor="+boss.armor+" hurtboxes="+
                boss.GetComponentsInChildren<HurtBox>().Length+
                " waveCoefficient="+Tuning.WaveDamage.Value+
                " ashCoefficient="+Tuning.AshDamage.Value+
                " motion=controlled-sinusoidal-not-AI");
            float hp=boss.healthComponent.health;
            input.aim=(boss.mainHurtBox.transform.position-actor.corePosition).normalized;
            input.secondary=true;
            captureFocus=(boss.mainHurtBox.transform.position+actor.corePosition)*.5f;
            captureAngle=new Vector3(.95f,.16f,-.35f);
            yield return Record("R02-Wave-stationary-baseline",1.05f,36);
            input.secondary=false;
            Check("wave-stationary-normalized",hp>boss.healthComponent.health,
                "healthLoss="+(hp-boss.healthComponent.health));
            yield return new WaitForSeconds(.2f);
            mover.enabled=true;
            actor.skillLocator.secondary.stock=6;hp=boss.healthComponent.health;
            // Aim is recomputed before each of the six presses because the boss moves between
            // shots.
            for(int i=0;i<6;i++){input.aim=(boss.mainHurtBox.transform.position-actor.corePosition).normalized;input.secondary=true;yield return new WaitForSeconds(.05f);input.secondary=false;yield return Record("R02-Wave-moving-boss-"+i,.88f,36);}
            float wave=hp-boss.healthComponent.health;
            float waveExpected=actor.damage*Tuning.WaveDamage.Value*6*100/(100+boss.armor);
            Log("VAGRANT_MOVING_SIX_WAVES loss="+wave+
                " expectedArmorAdjusted="+waveExpected);
            Check("wave-moving-six-once",Mathf.Abs(wave-waveExpected)<1,"damage="+wave);
            input.aim=(boss.mainHurtBox.transform.position-visual.Socket("mouth",actor.corePosition)).normalized;
            hp=boss.healthComponent.health;actor.skillLocator.utility.stock=1;
            input.utility=true;yield return new WaitForSeconds(.04f);input.utility=false;
            captureFocus=actor.corePosition+input.aim*13;
            yield return Record("R02-Ash-moving-boss-impact",1.2f,48);
            float impactLoss=hp-boss.healthComponent.health;
            yield return Record("R02-Ash-burn-tail",2.6f,48);
            Log("VAGRANT_ASH impactWindow="+impactLoss+" fullBurnWindow="+(hp-boss.healthComponent.health)+" healthRemaining="+boss.healthComponent.health);
            // Same threshold as before: one armor-adjusted ash hit less 1.
            Check("ash-moving-large-delivery",impactLoss>=actor.damage*Tuning.AshDamage.Value*100/(100+boss.armor)-1,"loss="+impactLoss);
            mover.enabled=false;
            NetworkServer.Destroy(boss.gameObject);NetworkServer.Destroy(bossMaster.gameObject);
            captureFocus=null;form.End("revision02-complete");Reset();
            Log("REVISION02_COMPLETE coefficients unchanged; no boss-specific multiplier");
        }

        private static readonly List<string> rowsA=new List<string>();
        /// <summary>
        /// Invariant culture gives the same number format whatever the machine's locale.
        /// </summary>
        private static readonly CultureInfo IC=CultureInfo.InvariantCulture;
        /// <summary>
        /// Bone names, kept in this fixed order.
        /// </summary>
        private static readonly string[] poseNamesA={"pelvis","spine","spine1","neck","l thigh","l calf","l foot","r thigh","r calf","r foot","l upperarm","l forearm","r upperarm","r forearm"};
        private static readonly List<KeyValuePair<string,Func<IEnumerator>>> PhaseBSections=new List<KeyValuePair<string,Func<IEnumerator>>>();
        /// <summary>
        /// A static field initializer, so Register() runs once when the class is first initialized,
        /// before any of its routes run.
        /// </summary>
        private static bool registeredB=Register();
    }
}
