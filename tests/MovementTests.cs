/*
 * Jumping and wall running are checked by playing command strings in a fresh run and then reading
 * the player's motor, its WallRun component and its current visual. Play resets the run, while
 * Host.Run carries on from the state the last commands left, so later steps in a test build on
 * earlier ones.
 */
using DordaLio;
using Example;
using RoR2;
using Xunit;

namespace Tests
{
    public class MovementTests
    {
        static string Play(string commands) => World.Play(commands.Split(' '));
        /// <summary>
        /// Looked up on each access, so it always reads the WallRun on the current run's player.
        /// </summary>
        static WallRun Wall => Host.Player.GetComponent<WallRun>();

        [Fact]
        public void DoubleJumpTakesTwoJumpsNotThree()
        {
            // Three presses 0.2 s apart: only two may count.
            Play("press jump wait 0.2 press jump wait 0.2 press jump wait 0.05");
            var motor = Host.Player.characterMotor;
            Assert.Equal(2, motor.jumpCount);
            // A third jump would show as an upward speed of 8 or more.
            Assert.True(motor.velocity.y < 8f, "third press jumped: vy=" + motor.velocity.y);
            Assert.Equal("Air_DoubleJump", Visual.Find(Host.Player).Current);
            // In the same run, a new press after a 2 s wait must read as a first jump again.
            Host.Run("wait 2 press jump wait 0.05".Split(' '));
            Assert.Equal(1, motor.jumpCount);
        }

        [Fact]
        public void WallRunClimbsTheWallMovedInto()
        {
            // jump held (hold S = 0) while moving into a wall 2 m ahead
            Play("wall 2 hold jump 0 move 0 1 0.5");
            // Sampled after the first half second, so the rate covers only the second 0.5 s of
            // climbing.
            float y = Host.Player.footPosition.y;
            Host.Run("move 0 1 0.5".Split(' '));
            Assert.True(Wall.Running);
            Assert.Equal(1, Wall.Attached);
            Assert.Equal("Wall", Wall.SurfaceName);
            // Expected climb rate scales WallSpeed by moveSpeed over 7: WallSpeed 5 at moveSpeed 7
            // gives 5 m/s, and the measured rate may differ by 0.2.
            float rate = (Host.Player.footPosition.y - y) / 0.5f, speed = Tuning.WallSpeed.Value * Host.Player.moveSpeed / 7f;
            Assert.InRange(rate, speed - 0.2f, speed + 0.2f);
            // The wall stands 2 m ahead, so the player is held just short of it.
            Assert.InRange(Host.Player.footPosition.z, 1.4f, 1.55f);
        }

        // Attach: jump held, moving into the wall; the attach owns the pressed jump (the count stays at the first jump).
        [Theory]
        [InlineData("wall 1 press jump wait 0.1 hold jump 0 move 0 1 0.3", true, 1)]
        [InlineData("wall 1 press jump move 0 1 0.3", false, 1)]
        [InlineData("wall 1 press jump wait 0.1 hold jump 0 move 1 0 0.3", false, 2)]
        [InlineData("wall 0.5 hold jump 0 move 0 1 0.1", true, 0)]
        public void WallRunAttachesOnlyWithJumpHeldMovingIntoTheWall(string commands, bool running, int jumps)
        {
            // In order: pressed then held attaches; pressed without holding does not; sideways
            // movement does not attach, so the second press is a jump; at 0.5 m a held jump
            // attaches from the ground with no jump counted.
            Play(commands);
            Assert.Equal(running, Wall.Running);
            Assert.Equal(jumps, Host.Player.characterMotor.jumpCount);
        }

        // Release: jump let go, pulling back (pushes off), steering below the minimum angle, death; a slight downward strafe holds.
        [Theory]
        [InlineData("press jump wait 0.05", false)]
        [InlineData("move 0 -1 0.05", false)]
        [InlineData("move 1 -0.4 0.1", false)]
        [InlineData("move 1 -0.14 0.1", true)]
        [InlineData("kill wait 0.05", false)]
        public void WallRunReleaseRules(string then, bool running)
        {
            Play("wall 2 hold jump 0 move 0 1 0.4 " + then);
            Assert.Equal(running, Wall.Running);
            // Only a full pull-back is also checked for a push-off away from the wall.
            if (then.StartsWith("move 0 -1")) Assert.True(Host.Player.characterMotor.velocity.z < -6f);
        }

        [Fact]
        public void TeleportDetachBlocksRegrabUntilJumpIsPressedAgain()
        {
            Play("wall 2 hold jump 0 move 0 1 0.4");
            // Still holding jump afterwards must not re-grab the wall.
            Wall.DetachForTeleport();
            Host.Run("move 0 1 0.4".Split(' '));
            Assert.False(Wall.Running);
            Host.Run("press jump wait 0.05 hold jump 0 move 0 1 0.4".Split(' '));
            Assert.True(Wall.Running);
            // Two attachments counted: the first one and the one after the fresh press.
            Assert.Equal(2, Wall.Attached);
        }
    }
}
