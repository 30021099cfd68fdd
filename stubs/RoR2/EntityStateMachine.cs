// Stand-in for the game's RoR2 assembly (no registry serves it): EntityStateMachine — runs one EntityState at a time, with next and interrupt states.
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public partial class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType, mainStateType;
        public EntityState state { get; private set; }
        public EntityState nextState { get; private set; }
        public bool destroying { get; private set; }

        public static EntityStateMachine FindByCustomName(GameObject gameObject, string customName)
        {
            if (!gameObject) return null;
            foreach (EntityStateMachine m in gameObject.GetComponents<EntityStateMachine>())
                if (m.customName == customName) return m;
            return null;
        }

        void Awake() { state = null; nextState = null; destroying = false; }

        void Start()
        {
            if (state != null || nextState != null) return;
            // With no initial state type, this stub falls back to the main state type and then to
            // Idle, whereas the game's machine sets a state in Start only from initialStateType.
            SerializableEntityStateType first = initialStateType.stateType != null ? initialStateType : mainStateType;
            SetState(first.stateType != null ? EntityStateCatalog.InstantiateState(first) : new Idle());
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            state?.OnExit();
            state = newState;
            state.OnEnter();
        }

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(mainStateType.stateType != null ? EntityStateCatalog.InstantiateState(mainStateType) : new Idle());

        public bool CanInterruptState(InterruptPriority interruptPriority)
        {
            EntityState current = nextState ?? state;
            return current == null || current.GetMinimumInterruptPriority() <= interruptPriority;
        }

        public bool SetInterruptState(EntityState newNextState, InterruptPriority interruptPriority)
        {
            if (!CanInterruptState(interruptPriority)) return false;
            SetNextState(newNextState);
            return true;
        }

        void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        void Update() { state?.Update(); }

        void OnDestroy()
        {
            destroying = true;
            if (state == null) return;
            EntityState last = state;
            state = null;
            last.OnExit();
        }
    }
}
