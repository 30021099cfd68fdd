using System.Collections.Generic;
using System.Linq;
using DordaLio;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class PrimaryTests
    {
        [Fact]
        public void HeldPrimaryChainsStagesThatCutTheNearEnemyOnly()
        {
            World.Play("enemy", "2", "enemy", "8");
            CharacterBody near = World.Sturdy(Host.Enemies[0]), far = Host.Enemies[1];
            var weapon = Host.Player.GetComponents<EntityStateMachine>().First(m => m.customName == "Weapon");
            var stages = new List<int>();
            var health = new List<float>();
            PlayerCharacterMasterController.input.primary = true;
            StandIn.Loop.RunUntil(() =>
            {
                if (weapon.state is BladeCombo c && (stages.Count == 0 || stages[stages.Count - 1] != c.Stage)) { stages.Add(c.Stage); health.Add(near.healthComponent.health); }
                return false;
            }, 2f);
            PlayerCharacterMasterController.input.primary = false;
            // The four stages chain while the button is held, then the combo starts over; each stage cut the near enemy.
            Assert.Equal(new[] { 0, 1, 2, 3, 0 }, stages.Take(5));
            for (int i = 1; i < 5; i++) Assert.True(health[i] < health[i - 1], "stage " + (i - 1) + " did not hit");
            Assert.Equal(far.healthComponent.fullHealth, far.healthComponent.health);
        }

        // One swing of the primary's cone (reach, 125 degrees) from the player's core along its aim: how many it hits.
        [Theory]
        [InlineData("enemy 3", "", 1)]
        [InlineData("enemy 4", "", 0)]                      // past the reach
        [InlineData("enemy 2 turn 180 wait 0.1", "", 0)]    // behind: outside the angle
        [InlineData("wall 0.5 enemy 3", "", 0)]             // behind a wall
        [InlineData("enemy 1.9", "lift", 0)]                // above the height slab, within reach and angle
        [InlineData("enemy 2", "ally", 0)]
        [InlineData("enemy 2", "dead", 0)]
        [InlineData("wait 0.1", "", 0)]                     // alone: never itself
        public void ConeKeepsOnlyVisibleLivingEnemiesInItsSlice(string commands, string change, int victims)
        {
            World.Play(commands.Split(' '));
            CharacterBody p = Host.Player, e = Host.Enemies.FirstOrDefault();
            if (change == "lift") e.transform.position += Vector3.up * 3f;
            if (change == "ally") e.teamComponent.teamIndex = TeamIndex.Player;
            if (change == "dead") e.healthComponent.Suicide();
            float before = p.healthComponent.health;
            Assert.Equal(victims, Combat.Cone(p, p.corePosition, p.inputBank.aimDirection, Tuning.PrimaryReach.Value, 125f, 1f, 1f, 0f, new HashSet<HealthComponent>()));
            Assert.Equal(before, p.healthComponent.health);
        }
    }
}
