using System.Linq;
using DordaLio;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class AshTests
    {
        static bool Burns(CharacterBody e)
        {
            var dot = DotController.FindDotController(e.gameObject);
            return dot && dot.HasDotActive(DotController.DotIndex.Burn);
        }

        static bool Hurt(CharacterBody e) => e.healthComponent.health < e.healthComponent.fullHealth;

        [Fact]
        public void BurningAshIgnitesNearEnemiesThenDespawnsAndWaitsOutItsCooldown()
        {
            World.Play("enemy", "5", "enemy", "10", "enemy", "30");
            foreach (var e in Host.Enemies) World.Sturdy(e);
            CharacterBody[] near = Host.Enemies.Take(2).ToArray();
            CharacterBody far = Host.Enemies[2];
            var utility = Host.Player.skillLocator.utility;
            Host.Run("press", "utility", "wait", "0.5");
            Assert.Single(Object.FindObjectsOfType<AshVolume>());
            Assert.DoesNotContain(Host.Enemies, Hurt);
            Host.Run("wait", "1");
            Assert.All(near, e => Assert.True(e.healthComponent.health <= 1000f - Tuning.AshDamage.Value * Host.Player.damage && Burns(e)));
            Assert.False(Hurt(far) || Burns(far));
            Host.Run("wait", "1.5", "press", "utility", "wait", "1.5");
            // Gone 1.5 s after ignition, the burn over after its 3 s, and a press in the cooldown spawns nothing.
            Assert.Empty(Object.FindObjectsOfType<AshVolume>());
            Assert.DoesNotContain(near, Burns);
            Assert.Equal(0, utility.stock);
            Host.Run("wait", "8.5");
            Assert.Equal(1, utility.stock);
        }

        // Enemies D metres ahead of one Burning Ash, looked at some seconds after the press.
        [Theory]
        [InlineData("enemy 10", 0.6f, true, false)]         // before ignition (about 0.8 s after the press)
        [InlineData("enemy 10", 0.8f, true, true)]
        [InlineData("enemy 24", 1.2f, true, true)]          // the cloud's centre is ~10 m ahead; radius 15
        [InlineData("enemy 27", 1.2f, true, false)]
        [InlineData("wall 7 enemy 10", 1.2f, true, false)]  // hidden by world geometry
        [InlineData("enemy 5", 1.2f, false, false)]         // an ally
        public void IgnitionHitsEnemiesInItsRadiusInSightOnceItIgnites(string commands, float seconds, bool enemy, bool hit)
        {
            World.Play(commands.Split(' '));
            CharacterBody e = Host.Enemies[0];
            if (!enemy) e.teamComponent.teamIndex = TeamIndex.Player;
            Host.Run("press", "utility", "wait", seconds.ToString(System.Globalization.CultureInfo.InvariantCulture));
            Assert.Equal(hit, Hurt(e));
        }
    }
}
