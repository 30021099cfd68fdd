using System.Linq;
using AsumaEffects01;
using Example;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class EffectsTests
    {
        static bool Live(string name) => StandIn.Loop.AllObjects.Any(o => o.name == name);

        [Fact]
        public void StraightLineSpawnsItsCutWhichRemovesItself()
        {
            World.Play("press", "secondary", "wait", "0.3");
            Assert.True(AsumaVfx.Ready && P1Fx.Ready);
            Assert.True(Live("Asuma normal Straight Line sweep"));
            Host.Run("wait", "2");
            Assert.False(Live("Asuma normal Straight Line sweep"));
        }

        [Fact]
        public void TimedEffectLivesExactlyItsLife()
        {
            World.Play("wait", "0.1");
            WindCutSpark.Spawn(Vector3.up, Vector3.forward, 1f);
            StandIn.Loop.Run(0.15f);
            Assert.True(Live("Asuma wind cut spark"));
            StandIn.Loop.Run(0.05f);
            Assert.False(Live("Asuma wind cut spark"));
        }
    }
}
