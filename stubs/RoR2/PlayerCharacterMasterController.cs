// Stand-in for the game's RoR2 assembly (no registry serves it): PlayerCharacterMasterController — feeds the local player's input (a settable stand-in keyboard) into the body's InputBankTest.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;

namespace RoR2
{
    public partial class PlayerCharacterMasterController : MonoBehaviour
    {
        // What the player's keyboard and mouse hold right now; the host program and tests write it.
        public partial class StandInInput
        {
            public Vector3 moveVector;
            public Vector3 aimDirection = Vector3.forward;
            public bool primary, secondary, utility, special, jump, sprint;
        }

        public static readonly StandInInput input = new StandInInput();

        static readonly List<PlayerCharacterMasterController> instancesList = new List<PlayerCharacterMasterController>();
        public static readonly ReadOnlyCollection<PlayerCharacterMasterController> instances = new ReadOnlyCollection<PlayerCharacterMasterController>(instancesList);

        public NetworkUser networkUser;
        public CharacterMaster master => GetComponent<CharacterMaster>();
        public CharacterBody body => master ? master.GetBody() : null;

        void OnEnable() { instancesList.Add(this); }
        void OnDisable() { instancesList.Remove(this); }

        static readonly On.RoR2.PlayerCharacterMasterController.orig_Update origUpdate = self => self.UpdateOrig();
        static readonly On.RoR2.PlayerCharacterMasterController.orig_FixedUpdate origFixedUpdate = self => self.FixedUpdateOrig();
        void Update() => On.RoR2.PlayerCharacterMasterController.Run_Update(origUpdate, this);
        void FixedUpdate() => On.RoR2.PlayerCharacterMasterController.Run_FixedUpdate(origFixedUpdate, this);

        // Every frame: move and aim vectors, and sprint (on while sprint is held and the body moves).
        void UpdateOrig()
        {
            CharacterBody b = body;
            InputBankTest bank = b ? b.inputBank : null;
            if (!bank) return;
            bank.moveVector = input.moveVector;
            bank.aimDirection = input.aimDirection.normalized;
            b.isSprinting = input.sprint && input.moveVector.sqrMagnitude > 1e-4f;
        }

        // Every fixed step: as Update, and the buttons are pushed, so press edges advance once per fixed step.
        void FixedUpdateOrig()
        {
            UpdateOrig();
            CharacterBody b = body;
            InputBankTest bank = b ? b.inputBank : null;
            if (!bank) return;
            bank.skill1.PushState(input.primary);
            bank.skill2.PushState(input.secondary);
            bank.skill3.PushState(input.utility);
            bank.skill4.PushState(input.special);
            bank.jump.PushState(input.jump);
            bank.sprint.PushState(input.sprint);
        }
    }
}
