// Stand-in for MMHOOK (no registry serves it): On.RoR2 hooks for the camera rig, HUD buff icons, loadout panel rows and lobby mannequins.
using Hook = global::StandIn.HookChain;

namespace On.RoR2
{
    public static partial class CameraRigController
    {
        public delegate void orig_LateUpdate(global::RoR2.CameraRigController self);
        public delegate void hook_LateUpdate(orig_LateUpdate orig, global::RoR2.CameraRigController self);
        /// <summary>
        /// Subscribing only stores the handler here, and it runs where Run_LateUpdate wraps it
        /// around orig; MMHOOK's add accessor instead detours the game method through MonoMod's
        /// HookEndpointManager. The same holds for each event in this file.
        /// </summary>
        public static event hook_LateUpdate LateUpdate;
        internal static void Run_LateUpdate(orig_LateUpdate orig, global::RoR2.CameraRigController self)
            => Hook.Nest(LateUpdate, orig, (h, next) => s => h(next, s))(self);
    }
}

namespace On.RoR2.UI
{
    public static partial class BuffDisplay
    {
        public delegate void orig_SetSource(global::RoR2.UI.BuffDisplay self, global::RoR2.CharacterBody newSource);
        public delegate void hook_SetSource(orig_SetSource orig, global::RoR2.UI.BuffDisplay self, global::RoR2.CharacterBody newSource);
        public static event hook_SetSource SetSource;
        internal static void Run_SetSource(orig_SetSource orig, global::RoR2.UI.BuffDisplay self, global::RoR2.CharacterBody newSource)
            => Hook.Nest(SetSource, orig, (h, next) => (s, b) => h(next, s, b))(self, newSource);
    }

    public static partial class BuffIcon
    {
        public delegate void orig_UpdateIcon(global::RoR2.UI.BuffIcon self);
        public delegate void hook_UpdateIcon(orig_UpdateIcon orig, global::RoR2.UI.BuffIcon self);
        public static event hook_UpdateIcon UpdateIcon;
        internal static void Run_UpdateIcon(orig_UpdateIcon orig, global::RoR2.UI.BuffIcon self)
            => Hook.Nest(UpdateIcon, orig, (h, next) => s => h(next, s))(self);
    }

    public static partial class LoadoutPanelController
    {
        public delegate void orig_Rebuild(global::RoR2.UI.LoadoutPanelController self);
        public delegate void hook_Rebuild(orig_Rebuild orig, global::RoR2.UI.LoadoutPanelController self);
        public static event hook_Rebuild Rebuild;
        internal static void Run_Rebuild(orig_Rebuild orig, global::RoR2.UI.LoadoutPanelController self)
            => Hook.Nest(Rebuild, orig, (h, next) => s => h(next, s))(self);

        public static partial class Row
        {
            public delegate global::RoR2.UI.LoadoutPanelController.Row orig_FromSkin(global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex);
            public delegate global::RoR2.UI.LoadoutPanelController.Row hook_FromSkin(orig_FromSkin orig, global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex);
            public static event hook_FromSkin FromSkin;
            internal static global::RoR2.UI.LoadoutPanelController.Row Run_FromSkin(orig_FromSkin orig, global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex)
                => Hook.Nest(FromSkin, orig, (h, next) => (o, b) => h(next, o, b))(owner, bodyIndex);

            public delegate global::RoR2.UI.LoadoutPanelController.Row orig_FromSkillSlot(global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex, int skillSlotIndex, global::RoR2.GenericSkill skillSlot);
            public delegate global::RoR2.UI.LoadoutPanelController.Row hook_FromSkillSlot(orig_FromSkillSlot orig, global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex, int skillSlotIndex, global::RoR2.GenericSkill skillSlot);
            public static event hook_FromSkillSlot FromSkillSlot;
            internal static global::RoR2.UI.LoadoutPanelController.Row Run_FromSkillSlot(orig_FromSkillSlot orig, global::RoR2.UI.LoadoutPanelController owner, global::RoR2.BodyIndex bodyIndex, int skillSlotIndex, global::RoR2.GenericSkill skillSlot)
                => Hook.Nest(FromSkillSlot, orig, (h, next) => (o, b, i, g) => h(next, o, b, i, g))(owner, bodyIndex, skillSlotIndex, skillSlot);
        }
    }
}

namespace On.RoR2.SurvivorMannequins
{
    public static partial class SurvivorMannequinSlotController
    {
        public delegate void orig_ApplyLoadoutToMannequinInstance(global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController self);
        public delegate void hook_ApplyLoadoutToMannequinInstance(orig_ApplyLoadoutToMannequinInstance orig, global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController self);
        public static event hook_ApplyLoadoutToMannequinInstance ApplyLoadoutToMannequinInstance;
        internal static void Run_ApplyLoadoutToMannequinInstance(orig_ApplyLoadoutToMannequinInstance orig, global::RoR2.SurvivorMannequins.SurvivorMannequinSlotController self)
            => Hook.Nest(ApplyLoadoutToMannequinInstance, orig, (h, next) => s => h(next, s))(self);
    }
}
