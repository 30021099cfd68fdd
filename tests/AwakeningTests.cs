/*
 * Tests the awakened form that the special starts on the player body. They cover the boosted state
 * and its revert after the duration, refusal of a second start, early ends from a special
 * override, from death and from removal, the server-to-client copy of the end time, and the wind
 * waves the awakened secondary fires. Each test sets up a run with World.Play and then advances it
 * with Host.Run or StandIn.Loop. Form always reads the component on the current Host.Player, so
 * after a respawn the tests fetch the component from the new body directly.
 */
using System.Linq;
using DordaLio;
using Example;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;

namespace Tests
{
    public class AwakeningTests
    {
        static Awakening Form => Host.Player.GetComponent<Awakening>();

        // Plays more commands in the same run; returns what they printed.
        static string More(params string[] commands)
        {
            // Takes the log's length before running, so the substring returns only the text these
            // commands add and not what earlier commands in the run printed.
            int from = World.Log.GetStringBuilder().Length;
            Host.Run(commands);
            return World.Log.ToString().Substring(from);
        }

        [Fact]
        public void FlyingSwallowAwakensSlashesAWindWaveAndReverts()
        {
            // The special is pressed and one second passes before any check, so the form is
            // already active when the secondary is pressed.
            World.Play("enemy", "15", "press", "special", "wait", "1");
            CharacterBody player = Host.Player, enemy = World.Sturdy(Host.Enemies[0]);
            SkillLocator skills = player.skillLocator;
            string shown = More("press", "secondary", "wait", "1", "status");
            Assert.True(player.HasBuff(Plugin.AwakenedBuff));
            // The base move speed of 7 becomes 8.75 under the form's 1.25 factor, compared to 3
            // decimal places.
            Assert.Equal(7f * 1.25f, player.moveSpeed, 3);
            Assert.Same(SkillSetup.AwakenedSecondary, skills.secondary.skillDef);
            // The awakened secondary has a maximum of 6, and the one press has spent one, leaving
            // 5.
            Assert.Equal((5, 6), (skills.secondary.stock, skills.secondary.maxStock));
            Assert.Equal(0, skills.special.stock);
            // Exact equality after about 2 s shows the special's cooldown is held at its full
            // value while the form lasts, rather than counting down.
            Assert.Equal(Tuning.AwakeCooldown.Value, skills.special.cooldownRemaining);
            Assert.False(skills.special.IsReady());
            var icon = Object.FindObjectsOfType<BuffIcon>().Single(i => i.buffDef == Plugin.AwakenedBuff);
            // The buff icon's text and the status HUD line both show the remaining seconds rounded
            // up, so 4.2 s left shows as 5.
            Assert.Contains(icon.GetComponentsInChildren<TMPro.TextMeshProUGUI>(), t => t.text == Mathf.CeilToInt(Form.Remaining).ToString());
            Assert.Contains("hud AsumaFlyingSwallowBuff  " + Mathf.CeilToInt(Form.Remaining), shown);
            Assert.True(enemy.healthComponent.health < 1000f && enemy.HasBuff(WindWound.Buff));

            // Twenty seconds outlasts the form, so the checks below see the reverted state.
            Host.Run("wait", "20");
            Assert.False(player.HasBuff(Plugin.AwakenedBuff) || Form.IsActive);
            Assert.Equal(7f, player.moveSpeed, 3);
            Assert.Same(SkillSetup.Secondary, skills.secondary.skillDef);
            Assert.Equal(1, skills.secondary.stock);
            Assert.Equal(0, skills.special.stock);
            // A value below the full cooldown shows the cooldown counts down again once the form
            // has ended.
            Assert.InRange(skills.special.cooldownRemaining, 17f, 19.9f);
        }

        [Fact]
        public void NoSecondBeginWhileActiveAndTheSpecialIsHeld()
        {
            World.Play("press", "special", "wait", "1");
            // Saved so the test can show that neither a direct Begin nor a second press pushes the
            // end time out.
            float end = Form.EndAt;
            Host.Run("wait", "2");
            Form.Begin();
            Host.Run("press", "special", "wait", "0.2");
            Assert.Equal(end, Form.EndAt);
            Assert.False(Host.Player.skillLocator.special.CanExecute());
            // A buff count of exactly 1 shows the refused start did not stack a second buff.
            Assert.Equal(1, Host.Player.GetBuffCount(Plugin.AwakenedBuff));
        }

        // Plugin.cs's worked example at the test config's 4 s interval: stock 0 of max 3, stopwatch 2,
        // 9 s under the override gives recharge 11, two stocks gained and stopwatch 11 - 2 * 4 = 3.
        // Replacing the special ends the form there.
        [Fact]
        public void ReplacingTheSpecialEndsTheFormAndCreditsTheSecondary()
        {
            World.Play("wait", "0.1");
            GenericSkill secondary = Host.Player.skillLocator.secondary, special = Host.Player.skillLocator.special;
            // Raises the secondary's maximum stock to the 3 used in the worked example above.
            secondary.bonusStockFromBody = 2;
            secondary.stock = 0;
            secondary.rechargeStopwatch = 2f;
            Form.Begin();
            Host.Run("press", "secondary", "wait", "9");
            Assert.True(Form.IsActive);
            // The test instance is the override's source; a Replacement override on the special
            // must end the form at once.
            special.SetSkillOverride(this, SkillSetup.Utility, GenericSkill.SkillOverridePriority.Replacement);
            Assert.False(Form.IsActive || Host.Player.HasBuff(Plugin.AwakenedBuff));
            Assert.Same(SkillSetup.Secondary, secondary.skillDef);
            Assert.Equal(2, secondary.stock);
            Assert.InRange(secondary.rechargeStopwatch, 2.9f, 3.1f);
        }

        // Death ends the form; the special's stock and recharge go with the master to the next body,
        // and a body removed while awakened hands on the whole cooldown.
        [Fact]
        public void DeathEndsTheFormAndTheSpecialCarriesToTheNextBody()
        {
            World.Play("press", "special", "wait", "1", "kill", "wait", "0.1");
            CharacterBody dead = Host.Player;
            Assert.False(Form.IsActive || dead.HasBuff(Plugin.AwakenedBuff));
            Assert.Same(SkillSetup.Secondary, dead.skillLocator.secondary.skillDef);
            Host.Run("wait", "5");
            // A destroyed Unity object tests false, so the dead body has been removed by the end
            // of the 5 s wait.
            Assert.False(dead);
            CharacterMaster master = PlayerCharacterMasterController.instances[0].master;
            CharacterBody next = master.Respawn(Vector3.zero, Quaternion.identity);
            StandIn.Loop.Run(0.1f);
            Assert.Equal(0, next.skillLocator.special.stock);
            // A cooldown partly run down, not a fresh one, shows the special's recharge was
            // carried across the respawn.
            Assert.InRange(next.skillLocator.special.cooldownRemaining, 14f, 16f);

            next.GetComponent<Awakening>().Begin();
            StandIn.Loop.Run(1f);
            // Destroying the object removes the body without a death while the form is still
            // active.
            Object.Destroy(next.gameObject);
            StandIn.Loop.Run(0.1f);
            CharacterBody third = master.Respawn(Vector3.zero, Quaternion.identity);
            StandIn.Loop.Run(0.1f);
            Assert.Equal(0, third.skillLocator.special.stock);
            Assert.InRange(third.skillLocator.special.cooldownRemaining, 19.8f, 20f);
        }

        // What the server writes a client's copy of the body reads: a future end time rebuilds the
        // override, a zero one restores the secondary.
        [Fact]
        public void EndAtTravelsAndAClientRebuildsTheOverride()
        {
            World.Play("press", "special", "wait", "1");
            // A second body from the same prefab, placed away from the player, plays the client's
            // copy.
            var copy = Object.Instantiate(BodyCatalog.FindBodyPrefab("GarvedexAsumaBody"), new Vector3(100f, 1f, 0f), Quaternion.identity).GetComponent<CharacterBody>();
            StandIn.Loop.Run(0.1f);
            var writer = new NetworkWriter();
            // An initial-state write must report that it wrote data.
            Assert.True(Form.OnSerialize(writer, true));
            copy.GetComponent<Awakening>().OnDeserialize(new NetworkReader(writer), true);
            Assert.Equal(Form.EndAt, copy.GetComponent<Awakening>().EndAt);
            Assert.True(copy.GetComponent<Awakening>().IsActive);
            Assert.Same(SkillSetup.AwakenedSecondary, copy.skillLocator.secondary.skillDef);
            // The copy gets a full 6 stocks because it has never fired the awakened secondary.
            Assert.Equal(6, copy.skillLocator.secondary.stock);

            Form.End("test");
            writer = new NetworkWriter();
            // A non-initial write carries the zero end time that End left, and reading it reverts
            // the copy's secondary.
            Form.OnSerialize(writer, false);
            copy.GetComponent<Awakening>().OnDeserialize(new NetworkReader(writer), false);
            Assert.False(copy.GetComponent<Awakening>().IsActive);
            Assert.Same(SkillSetup.Secondary, copy.skillLocator.secondary.skillDef);
            Assert.Equal(1, copy.skillLocator.secondary.stock);
        }

        // A press held from before the form gives one slash; its wave pierces two enemies in a line
        // and hurts each once; the next wave is the other variant; a wall stops the wave.
        [Fact]
        public void AWaveHitsEachVictimOnceAlternatesAndStopsAtAWall()
        {
            World.Play("enemy", "8", "enemy", "14", "press", "special", "wait", "0.3");
            // Crit chance is set to zero so each hit deals exactly the wave's damage and the range
            // check below is deterministic.
            Host.Player.baseCrit = 0f;
            Host.Player.RecalculateStats();
            CharacterBody near = World.Sturdy(Host.Enemies[0]), far = World.Sturdy(Host.Enemies[1]);
            // The hold begins 0.3 s after the special, before the form has started, yet must give
            // only one slash, leaving 5 of 6 stocks.
            Host.Run("hold", "secondary", "1.3");
            Assert.Equal(5, Host.Player.skillLocator.secondary.stock);
            float hit = Host.Player.damage * Tuning.WaveDamage.Value;
            foreach (var e in new[] { near, far })
            {
                // One wave's hit plus an 8-point allowance; a second hit from the same wave would
                // exceed it whenever a wave deals more than 8.
                Assert.InRange(1000f - e.healthComponent.health, hit, hit + 8f);
                Assert.True(e.HasBuff(WindWound.Buff));
            }
            // The variant flips between 0 and 1 with each wave, so after one wave the next is 1
            // and after the second it is back to 0.
            Assert.Equal(1, Form.NextWaveVariant);
            Host.Run("wait", "0.5", "press", "secondary", "wait", "1");
            Assert.Equal(0, Form.NextWaveVariant);

            // A fresh run with a wall at 5 m between the player and an enemy at 12 m.
            World.Play("wall", "5", "enemy", "12", "press", "special", "wait", "1");
            CharacterBody behind = World.Sturdy(Host.Enemies[0]);
            Host.Run("press", "secondary", "wait", "0.5");
            // Within 0.5 s the wave has already been stopped by the wall and removed.
            Assert.Empty(Object.FindObjectsOfType<WindWave>());
            Host.Run("wait", "0.5");
            Assert.Equal(1000f, behind.healthComponent.health);
            // The slash still spent a stock even though its wave reached no one.
            Assert.Equal(5, Host.Player.skillLocator.secondary.stock);
        }
    }
}
