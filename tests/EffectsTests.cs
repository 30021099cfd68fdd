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
            // Both effect asset sets must have loaded before any effect can be spawned.
            Assert.True(AsumaVfx.Ready && FxKit.Ready);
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
            // The spark is alive at 0.15 s and gone by 0.2 s, so its lifetime falls in that
            // window.
            StandIn.Loop.Run(0.05f);
            Assert.False(Live("Asuma wind cut spark"));
        }

        // A hit landing in the very frame the last freeze ended freezes the victim and thaws it again.
        [Fact]
        public void HitStopStruckAgainAsItEndsThawsAgain()
        {
            World.Play("enemy", "5", "wait", "0.1");
            RoR2.CharacterBody victim = Host.Enemies[0];
            Animator anim = victim.modelLocator.modelTransform.GetComponent<Animator>();
            HitStopVictim.Apply(victim, .1f);
            var again = victim.gameObject.AddComponent<StrikeAsThawed>();
            again.anim = anim;
            // Half a second covers the first 0.1 s freeze, the second one applied as it thawed,
            // and that second thaw.
            StandIn.Loop.Run(.5f);
            Assert.True(again.struck);
            Assert.Equal(1f, anim.speed);
        }

        // Strikes again from LateUpdate, after the freeze's own Update restored the animator.
        sealed class StrikeAsThawed : MonoBehaviour
        {
            public Animator anim;
            public bool struck;
            /// <summary>
            /// The struck flag limits this to a single repeat strike; without it each thawed frame
            /// would freeze the victim again.
            /// </summary>
            void LateUpdate() { if (!struck && anim.speed == 1f) { struck = true; HitStopVictim.Apply(GetComponent<RoR2.CharacterBody>(), .1f); } }
        }
    }
}
