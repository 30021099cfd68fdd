/*
 * The Straight Line secondary and the wound it leaves are checked here: the WindWound buff, a
 * bleed and a BleedTamer. Targets are made sturdy so they survive hits, and timing is checked by
 * running the same run forward. Which hits get a wound, how the wound blocks heals, how it lapses
 * and when the skill cooldown starts are all covered.
 */
using System.Linq;
using DordaLio;
using Example;
using RoR2;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WoundTests
    {
        static bool Bleeds(CharacterBody e)
        {
            // With no DotController on the body, the result is false.
            var dot = DotController.FindDotController(e.gameObject);
            return dot && dot.dotStackList.Any(s => s.dotIndex == DotController.DotIndex.Bleed);
        }

        [Fact]
        public void StraightLineCutsNearEnemyWoundsItAndWaitsOutItsCooldown()
        {
            World.Play("enemy", "3", "enemy", "12");
            CharacterBody near = World.Sturdy(Host.Enemies[0]), far = World.Sturdy(Host.Enemies[1]);
            var secondary = Host.Player.skillLocator.secondary;
            var frozen = near.modelLocator.modelTransform.GetComponent<Animator>();
            Host.Run("press", "secondary");
            // The near enemy's Animator stops within a second, showing the hit reached it.
            Assert.True(StandIn.Loop.RunUntil(() => frozen.speed == 0f, 1f));
            Host.Run("wait", "1");
            // The near enemy must have lost at least StraightDamage times the player's damage: 3
            // times 12 leaves at most 964 of its 1000.
            Assert.True(near.healthComponent.health <= 1000f - Tuning.StraightDamage.Value * Host.Player.damage);
            Assert.True(near.HasBuff(WindWound.Buff) && Bleeds(near) && near.GetComponent<BleedTamer>());
            // The far enemy stands 12 m away and keeps its full 1000.
            Assert.Equal(1000f, far.healthComponent.health);
            Assert.False(far.HasBuff(WindWound.Buff) || Bleeds(far));
            // The cooldown (4 s in the test config) starts when the state ends, not at the press.
            Assert.Equal(0, secondary.stock);
            // Below 4, since part of the one-second wait ran after the state ended.
            Assert.InRange(secondary.cooldownRemaining, 3.3f, 3.9f);
            Host.Run("wait", "3");
            // Three seconds later the wound has lapsed, but the skill stock is still empty.
            Assert.False(near.HasBuff(WindWound.Buff) || Bleeds(near) || near.GetComponent<WindWound>());
            Assert.Equal(0, secondary.stock);
            Host.Run("wait", "1");
            // One more second brings the stock back.
            Assert.Equal(1, secondary.stock);
        }

        [Fact]
        public void WoundGoesOnlyOnALivingEnemyAndANeutralVictimIsWoundedUntilItChangesTeam()
        {
            World.Play("enemy", "3", "enemy", "5", "enemy", "7");
            CharacterBody player = Host.Player, lemurian = World.Sturdy(Host.Enemies[0]), neutral = World.Sturdy(Host.Enemies[2]);
            var dying = Host.Enemies[1];
            neutral.teamComponent.teamIndex = TeamIndex.Neutral;
            neutral.healthComponent.health = 500f;
            // A killing hit, a dead body, the attacker itself and an ally of the attacker get no wound.
            Combat.Deal(player, dying.mainHurtBox, dying.corePosition, 1000f, 1f, false, Vector3.zero, wound: true);
            WindWound.Apply(player, dying.mainHurtBox, 1f);
            WindWound.Apply(player, player.mainHurtBox, 1f);
            WindWound.Apply(dying, lemurian.mainHurtBox, 1f);
            foreach (var b in new[] { dying, player, lemurian })
                Assert.False(b.HasBuff(WindWound.Buff) || b.GetComponent<WindWound>() || Bleeds(b));

            WindWound.Apply(player, neutral.mainHurtBox, 1f);
            Assert.True(neutral.HasBuff(WindWound.Buff) && Bleeds(neutral));
            // Heal returns 0: no healing gets through while the wound is active.
            Assert.Equal(0f, neutral.healthComponent.Heal(50f, default(ProcChainMask)));
            // On another team the wound is no longer active: heals pass at once, and the next step ends it.
            neutral.teamComponent.teamIndex = TeamIndex.Player;
            Assert.True(neutral.healthComponent.Heal(50f, default(ProcChainMask)) > 0f);
            // One 0.05 s step is enough to remove the wound after the team change.
            StandIn.Loop.Run(0.05f);
            Assert.False(neutral.HasBuff(WindWound.Buff) || neutral.GetComponent<WindWound>());
        }

        [Fact]
        public void WoundBlocksHealsUntilItExpiresAndARepeatHitRenewsIt()
        {
            World.Play("enemy", "3");
            CharacterBody player = Host.Player, victim = World.Sturdy(Host.Enemies[0]);
            // At 500 health, a heal has room to show an effect.
            victim.healthComponent.health = 500f;
            WindWound.Apply(player, victim.mainHurtBox, 1f);
            Assert.True(victim.GetComponent<BleedTamer>());
            Assert.Equal(0f, victim.healthComponent.Heal(100f, default(ProcChainMask)));
            Host.Run("wait", "2");
            // The wound is renewed 2 s after it was first applied.
            WindWound.Apply(player, victim.mainHurtBox, 1f);
            Host.Run("wait", "2");
            float health = victim.healthComponent.health;
            Assert.Equal(0f, victim.healthComponent.Heal(100f, default(ProcChainMask)));
            Assert.Equal(health, victim.healthComponent.health);
            // It is still active 4 s after the first hit, so the repeat hit extended it.
            Assert.True(victim.HasBuff(WindWound.Buff));
            Host.Run("wait", "1.1");
            // It has lapsed 3.1 s after the renewal.
            Assert.False(victim.HasBuff(WindWound.Buff) || victim.GetComponent<WindWound>() || Bleeds(victim));
            // Heal returns the full 100 once the wound is gone.
            Assert.Equal(100f, victim.healthComponent.Heal(100f, default(ProcChainMask)));
        }
    }
}
