/*
 * Loading the plugin once through World.Load registers a content pack under Plugin.Id, and these
 * checks read its body, survivor, skills, buffs and networked prefabs. The config file World.Load
 * writes beforehand is then compared with the values the plugin ends up using.
 */
using System.IO;
using System.Linq;
using BepInEx;
using DordaLio;
using RoR2;
using RoR2.ContentManagement;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        [Fact]
        public void LoadRegistersSurvivorSkillsBuffsAndPrefabs()
        {
            World.Load();
            var pack = ContentManager.allLoadedContentPacks.Single(p => p.identifier == Plugin.Id);
            var body = pack.bodyPrefabs.Single();
            // The survivor's body must be the very prefab the pack registered.
            Assert.Same(body, pack.survivorDefs.Single().bodyPrefab);
            var slots = body.GetComponent<SkillLocator>();
            Assert.Equal(new[] { "AsumaPrimary", "AsumaSecondary", "AsumaUtility", "AsumaSpecial" },
                new[] { slots.primary, slots.secondary, slots.utility, slots.special }.Select(s => s.skillDef.skillName));
            // At least one skill slot offers a variant whose skill name ends in VoiceEnglish.
            Assert.Contains(body.GetComponents<GenericSkill>(), s => s.skillFamily.variants.Any(v => v.skillDef.skillName.EndsWith("VoiceEnglish")));
            Assert.Equal(new[] { "AsumaFlyingSwallowBuff", "AsumaCuttingWound" }, pack.buffDefs.Select(b => b.name));
            Assert.Equal(new[] { "AsumaBurningAshVolume", "AsumaFlyingSwallowWave" }, pack.networkedObjectPrefabs.Select(p => p.name));
            Assert.Equal("Asuma Sarutobi", Language.GetString(pack.survivorDefs.Single().displayNameToken));
        }

        [Fact]
        public void ConfigEditsReachSkillsAndRangesClamp()
        {
            World.Load();
            // The Cooldown = 4 written by World.Load reaches the skill's recharge interval.
            Assert.Equal(4f, Plugin.Body.GetComponent<SkillLocator>().secondary.skillDef.baseRechargeInterval);
            // The config file asks for 7, but the value read back is 2, held within its range.
            Assert.Equal(2, Tuning.BladeEdgeIntensity.Value);
            string cfg = File.ReadAllText(Path.Combine(Paths.ConfigPath, "garvedex.AsumaSarutobi.cfg"));
            // Reach was never written by the test, yet the file now contains it.
            Assert.Contains("Reach = 3.2", cfg);
        }
    }
}
