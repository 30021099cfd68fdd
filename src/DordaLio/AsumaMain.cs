/*
 * Clears the jump input and skips the base jump whenever WallRun claims it. Otherwise it runs the
 * base jump and plays Visual's jump effect only when the jump count rose.
 */
using EntityStates;
using UnityEngine;

namespace DordaLio
{
    public sealed class AsumaMain : GenericCharacterMain
    {
        public override void ProcessJump()
        {
            WallRun wallRun = GetComponent<WallRun>();
            if (wallRun && wallRun.OwnsJump())
            {
                jumpInputReceived = false;
                return;
            }
            int before = characterMotor.jumpCount;
            base.ProcessJump();
            if (characterMotor.jumpCount > before) Visual.Find(characterBody)?.PlayNativeJump(characterMotor.jumpCount);
        }
    }
}
