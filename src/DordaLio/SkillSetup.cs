/*
 * Builds the four skill definitions and the awakened Secondary, registers their display strings,
 * turns on the passive, and puts a one-variant SkillFamily into each of the prefab's four skill
 * slots. Make gives every definition the same defaults, registers its name and description tokens,
 * and adds it to Plugin.Skills. Build then changes a few fields on particular definitions.
 * Descriptions and cooldowns read the Tuning config values once, when Build runs, so the config
 * must be loaded first, and later changes to it do not reach these definitions.
 */
using System;
using UnityEngine;
using UnityEngine.Networking;
using RoR2;
using RoR2.Skills;
using EntityStates;
using R2API;
using BepInEx.Configuration;
using System.Reflection;

namespace DordaLio
{
    public static class SkillSetup
    {
        /// <summary>
        /// AwakenedSecondary is never placed in a slot family; Awakening installs it as a temporary
        /// override of the Secondary slot.
        /// </summary>
        public static SkillDef Primary, Secondary, Utility, Special, AwakenedSecondary;
        public static void Build(GameObject prefab)
        {
            // With stockToConsume at 0, activating Primary never spends its single stock, so its
            // zero cooldown cannot block repeated use.
            Primary=Make("Primary","Chakra Blade","Chain two weighty punches, a fast boxing flurry, and a chakra-blade cross slash. Hold to continue through short stages; release to finish the current stage. Airborne source motions share the same damage progression.",typeof(BladeCombo),0f,1,false); Primary.stockToConsume=0;
            // Description numbers are formatted at build time: a StraightDamage of 1.5 renders as
            // "150% damage" and a StraightReach of 7.25 as "7.3m".
            Secondary=Make("Secondary","Chakra Blade: Straight Line",$"Extend the left blade and release one horizontal cut for <style=cIsDamage>{Tuning.StraightDamage.Value*100f:0}% damage</style> within {Tuning.StraightReach.Value:0.#}m and 150 degrees. A source cinematic performance adapted for crowd combat; walls block hits. Applies Cutting Wounds.",typeof(StraightLine),Tuning.StraightCooldown.Value,1,true);
            Utility=Make("Utility","Fire Style: Burning Ash",$"Exhale an aimed three-dimensional ash cloud, then ignite it <style=cIsUtility>0.8 seconds</style> after pressing Utility for <style=cIsDamage>{Tuning.AshDamage.Value*100f:0}% damage</style> and a short burn. {Tuning.AshRadius.Value:0}m radius. One press completes the sequence. Allies are safe.",typeof(BurningAsh),Tuning.AshCooldown.Value,1,true);
            // The extra true makes Make create an AwakeningSkillDef, which refuses to run while
            // the awakening is active.
            Special=Make("Special","Wind Release: Flying Swallow",$"Awaken long chakra swords for <style=cIsUtility>{Tuning.AwakeDuration.Value:0}s</style>, increasing effective movement speed by <style=cIsUtility>25%</style>. Secondary becomes six deliberate, piercing wind slashes, regenerating one charge every {Tuning.WaveRecharge.Value:0.#}s. A {Tuning.AwakeCooldown.Value:0}s cooldown begins on reversion. Awakened Primary applies Cutting Wounds. Burning Ash is unchanged.",typeof(FlyingSwallow),Tuning.AwakeCooldown.Value,1,true,true);
            // Six stocks with WaveRecharge as the interval; Make's rechargeStock of 1 restores one
            // charge per interval.
            AwakenedSecondary=Make("WindWave","Flying Swallow: Wind Slash",$"Click to release one broad, fast wind crescent for <style=cIsDamage>{Tuning.WaveDamage.Value*100f:0}% damage</style>. Six charges, one regenerated every {Tuning.WaveRecharge.Value:0.#}s. A held button does not repeatedly fire. Each wave pierces enemies and stops at terrain. Applies Cutting Wounds.",typeof(WaveSlash),Tuning.WaveRecharge.Value,6,true);
            // Recharge keeps running while slashes play, a reassigned override starts with all six
            // charges, and each use leaves the partial recharge progress where it was.
            AwakenedSecondary.beginSkillCooldownOnSkillEnd=false; AwakenedSecondary.fullRestockOnAssign=true; AwakenedSecondary.resetCooldownTimerOnUse=false;
            // The prefab must already carry a SkillLocator whose passive and four skill slots are
            // populated, because they are used here without checks.
            var local=prefab.GetComponent<SkillLocator>();
            local.passiveSkill.enabled=true; local.passiveSkill.skillNameToken="ASUMA_WALL"; local.passiveSkill.skillDescriptionToken="ASUMA_WALL_DESC"; local.passiveSkill.icon=Media.Icon("passive");
            LanguageAPI.Add("ASUMA_WALL","Wind Release: Cutting Wounds");
            LanguageAPI.Add("ASUMA_WALL_DESC","Both Secondaries and awakened Primary inflict stacking Bleed: 20% base damage/0.25s for 3s (240%, proc 0). Hits refresh shorter Bleed timers and block victim healing for 3s. Multi-hit stages split wound damage. Normal Primary/Ash excluded.\nDouble jump. Hold Jump into walls; steer along curves, release to detach.");
            // Parallel arrays: index i pairs a slot with its definition, so the two orders must
            // match.
            var slots=new[]{local.primary,local.secondary,local.utility,local.special}; var skill=new[]{Primary,Secondary,Utility,Special};
            for(int i=0;i<slots.Length;i++)
            {
                var family=ScriptableObject.CreateInstance<SkillFamily>(); family.name="AsumaFamily"+i;
                family.variants=new[]{new SkillFamily.Variant{skillDef=skill[i],viewableNode=new ViewablesCatalog.Node(skill[i].skillName,false)}};
                // The family is written into the GenericSkill instance field named _skillFamily
                // through reflection, with both public and non-public binding flags so either
                // visibility matches.
                typeof(GenericSkill).GetField("_skillFamily",BindingFlags.Instance|BindingFlags.NonPublic|BindingFlags.Public).SetValue(slots[i],family);
                Plugin.Families.Add(family);
            }
        }
        /// <summary>
        /// Key drives every derived name: "WindWave" gives skillName and object name
        /// "AsumaWindWave", tokens "ASUMA_WINDWAVE" and "ASUMA_WINDWAVE_DESC", and icon "windwave".
        /// Press sets mustKeyPress, and special selects the AwakeningSkillDef subclass.
        /// </summary>
        private static SkillDef Make(string key,string title,string description,Type state,float cooldown,int stocks,bool press,bool special=false)
        {
            var s=special ? ScriptableObject.CreateInstance<AwakeningSkillDef>() : ScriptableObject.CreateInstance<SkillDef>();
            s.skillName="Asuma"+key; s.name=s.skillName; s.skillNameToken="ASUMA_"+key.ToUpperInvariant(); s.skillDescriptionToken=s.skillNameToken+"_DESC";
            s.icon=Media.Icon(key.ToLowerInvariant());
            // Every skill runs on the "Weapon" state machine, so they share it and compete through
            // InterruptPriority.Skill.
            s.activationState=new SerializableEntityStateType(state); s.activationStateMachineName="Weapon";
            s.baseRechargeInterval=cooldown;
            // Each activation needs and spends one stock, and each recharge interval adds one
            // back.
            s.baseMaxStock=stocks; s.rechargeStock=1; s.requiredStock=1; s.stockToConsume=1;
            s.fullRestockOnAssign=false; s.resetCooldownTimerOnUse=false;
            // The cooldown starts only after the activation state ends, not at the moment of
            // activation.
            s.beginSkillCooldownOnSkillEnd=true; s.isCombatSkill=true; s.mustKeyPress=press; s.interruptPriority=InterruptPriority.Skill;
            // Sprinting neither cancels these skills nor is stopped by them.
            s.canceledFromSprinting=false; s.cancelSprintingOnActivation=false;
            LanguageAPI.Add(s.skillNameToken,title); LanguageAPI.Add(s.skillDescriptionToken,description);
            Plugin.Skills.Add(s); return s;
        }
    }
}
