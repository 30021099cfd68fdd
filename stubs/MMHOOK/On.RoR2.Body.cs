// Stand-in for MMHOOK (no registry serves it): On.RoR2 hooks for CharacterBody, CharacterMotor and HealthComponent.
using Hook = global::StandIn.HookChain;

namespace On.RoR2
{
    public static partial class CharacterBody
    {
        public delegate void orig_RecalculateStats(global::RoR2.CharacterBody self);
        public delegate void hook_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self);
        /// <summary>
        /// Subscribing only adds the handler to this event's delegate, which takes effect where
        /// Run_RecalculateStats is called; MMHOOK's add accessor instead detours the game method
        /// through MonoMod's HookEndpointManager. The same holds for every event below.
        /// </summary>
        public static event hook_RecalculateStats RecalculateStats;
        internal static void Run_RecalculateStats(orig_RecalculateStats orig, global::RoR2.CharacterBody self)
            => Hook.Nest(RecalculateStats, orig, (h, next) => s => h(next, s))(self);

        public delegate void orig_OnBuffFirstStackGained(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);
        public delegate void hook_OnBuffFirstStackGained(orig_OnBuffFirstStackGained orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);
        public static event hook_OnBuffFirstStackGained OnBuffFirstStackGained;
        internal static void Run_OnBuffFirstStackGained(orig_OnBuffFirstStackGained orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef)
            => Hook.Nest(OnBuffFirstStackGained, orig, (h, next) => (s, d) => h(next, s, d))(self, buffDef);

        public delegate void orig_OnBuffFinalStackLost(global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);
        public delegate void hook_OnBuffFinalStackLost(orig_OnBuffFinalStackLost orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef);
        public static event hook_OnBuffFinalStackLost OnBuffFinalStackLost;
        internal static void Run_OnBuffFinalStackLost(orig_OnBuffFinalStackLost orig, global::RoR2.CharacterBody self, global::RoR2.BuffDef buffDef)
            => Hook.Nest(OnBuffFinalStackLost, orig, (h, next) => (s, d) => h(next, s, d))(self, buffDef);
    }

    public static partial class CharacterMotor
    {
        public delegate void orig_PreMove(global::RoR2.CharacterMotor self, float deltaTime);
        public delegate void hook_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime);
        public static event hook_PreMove PreMove;
        internal static void Run_PreMove(orig_PreMove orig, global::RoR2.CharacterMotor self, float deltaTime)
            => Hook.Nest(PreMove, orig, (h, next) => (s, dt) => h(next, s, dt))(self, deltaTime);
    }

    public static partial class HealthComponent
    {
        public delegate float orig_Heal(global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public delegate float hook_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen);
        public static event hook_Heal Heal;
        internal static float Run_Heal(orig_Heal orig, global::RoR2.HealthComponent self, float amount, global::RoR2.ProcChainMask procChainMask, bool nonRegen)
            => Hook.Nest(Heal, orig, (h, next) => (s, a, m, n) => h(next, s, a, m, n))(self, amount, procChainMask, nonRegen);
    }
}
