// Stand-in for MMHOOK (no registry serves it): On.RoR2 hooks for PlayerCharacterMasterController Update and FixedUpdate.
using Hook = global::StandIn.HookChain;

namespace On.RoR2
{
    public static partial class PlayerCharacterMasterController
    {
        public delegate void orig_Update(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self);
        /// <summary>
        /// Only stored here; MMHOOK's add accessor detours the game method through
        /// HookEndpointManager.
        /// </summary>
        public static event hook_Update Update;
        internal static void Run_Update(orig_Update orig, global::RoR2.PlayerCharacterMasterController self)
            => Hook.Nest(Update, orig, (h, next) => s => h(next, s))(self);

        public delegate void orig_FixedUpdate(global::RoR2.PlayerCharacterMasterController self);
        public delegate void hook_FixedUpdate(orig_FixedUpdate orig, global::RoR2.PlayerCharacterMasterController self);
        public static event hook_FixedUpdate FixedUpdate;
        internal static void Run_FixedUpdate(orig_FixedUpdate orig, global::RoR2.PlayerCharacterMasterController self)
            => Hook.Nest(FixedUpdate, orig, (h, next) => s => h(next, s))(self);
    }
}
