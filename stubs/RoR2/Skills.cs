// Stand-in for the game's RoR2 assembly (no registry serves it): SkillLocator, GenericSkill (stock, recharge, overrides), SkillDef, SkillFamily, ViewablesCatalog.
using System.Collections.Generic;
using EntityStates;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    public partial class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;
        public PassiveSkill passiveSkill;

        public partial struct PassiveSkill
        {
            public bool enabled;
            public string skillNameToken, skillDescriptionToken;
            public Sprite icon;
        }

        public GenericSkill[] allSkills => GetComponents<GenericSkill>();

        public void ResetSkills()
        {
            foreach (GenericSkill s in allSkills) s.Reset();
        }

        // Slot i is the body's i-th GenericSkill, as in BodyCatalog.GetBodyPrefabSkillSlots.
        public void ApplyLoadoutServer(Loadout loadout, BodyIndex bodyIndex)
        {
            if (loadout == null) return;
            GenericSkill[] skills = allSkills;
            for (int i = 0; i < skills.Length; i++)
            {
                SkillFamily family = skills[i].skillFamily;
                if (!family || family.variants == null) continue;
                uint variant = loadout.bodyLoadoutManager.GetSkillVariant(bodyIndex, i);
                if (variant < family.variants.Length) skills[i].SetBaseSkill(family.variants[variant].skillDef);
            }
        }
    }

    public partial class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Replacement, Contextual, Network }

        struct SkillOverride
        {
            public object source;
            public SkillDef skillDef;
            public SkillOverridePriority priority;
        }

        public SkillFamily _skillFamily;
        public string skillName, loadoutTitleToken;
        public bool hideInCharacterSelect;
        public int stock;
        public float rechargeStopwatch;
        public int bonusStockFromBody;
        public float cooldownScale = 1f, flatCooldownReduction;

        SkillDef chosenBaseSkill, assigned;
        List<SkillOverride> overrides = new List<SkillOverride>();

        public SkillFamily skillFamily => _skillFamily;
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public SkillDef baseSkill => chosenBaseSkill ? chosenBaseSkill : defaultSkillDef;
        public SkillDef skillDef { get { Refresh(); return assigned; } }
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine { get { SkillDef d = skillDef; return d ? EntityStateMachine.FindByCustomName(gameObject, d.activationStateMachineName) : null; } }
        public int maxStock { get { SkillDef d = skillDef; return d ? d.GetMaxStock(this) : 0; } }
        public int rechargeStock { get { SkillDef d = skillDef; return d ? d.rechargeStock : 0; } }
        public float baseRechargeInterval { get { SkillDef d = skillDef; return d ? d.baseRechargeInterval : 0f; } }
        public float finalRechargeInterval
        {
            get
            {
                float b = baseRechargeInterval;
                return b <= 0f ? 0f : Mathf.Min(b, Mathf.Max(0.5f, b * cooldownScale - flatCooldownReduction));
            }
        }
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);

        // A copy made by Instantiate starts over: no overrides, its def assigned afresh with full stock.
        void Awake()
        {
            overrides = new List<SkillOverride>();
            assigned = null;
            Refresh();
        }

        void FixedUpdate()
        {
            SkillDef d = skillDef;
            if (d) d.OnFixedUpdate(this, Time.fixedDeltaTime);
        }

        // The current def is the highest-priority override (the later one on a tie), else the base skill.
        void Refresh()
        {
            SkillDef want = baseSkill;
            SkillOverridePriority best = SkillOverridePriority.Default;
            bool any = false;
            foreach (SkillOverride o in overrides)
                if (!any || o.priority >= best) { any = true; best = o.priority; want = o.skillDef; }
            if (ReferenceEquals(want, assigned)) return;
            SkillDef old = assigned;
            assigned = want;
            if (old) old.OnUnassigned(this);
            if (!want) return;
            want.OnAssigned(this);
            if (!old || want.fullRestockOnAssign) stock = maxStock;
            else if (want.dontAllowPastMaxStocks && stock > maxStock) stock = maxStock;
        }

        public void SetBaseSkill(SkillDef newBaseSkill)
        {
            chosenBaseSkill = newBaseSkill;
            Refresh();
        }

        public void SetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            foreach (SkillOverride o in overrides)
                if (o.source == source && o.skillDef == skillDef && o.priority == priority) return;
            overrides.Add(new SkillOverride { source = source, skillDef = skillDef, priority = priority });
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skillDef, SkillOverridePriority priority)
        {
            int i = overrides.FindIndex(o => o.source == source && o.skillDef == skillDef && o.priority == priority);
            if (i < 0) return;
            overrides.RemoveAt(i);
            Refresh();
        }

        public bool IsReady() { SkillDef d = skillDef; return d && d.IsReady(this); }
        public bool CanExecute() { SkillDef d = skillDef; return d && d.CanExecute(this); }

        public bool ExecuteIfReady()
        {
            SkillDef d = skillDef;
            if (!d || !d.CanExecute(this)) return false;
            d.OnExecute(this);
            return true;
        }

        // One fixed step of recharge: the stopwatch runs while stock is below max; each full interval adds rechargeStock.
        public void RunRecharge(float dt)
        {
            int max = maxStock;
            if (stock >= max) return;
            rechargeStopwatch += dt;
            float interval = finalRechargeInterval;
            if (rechargeStopwatch < interval) return;
            rechargeStopwatch -= interval;
            stock = Mathf.Min(max, stock + rechargeStock);
            if (stock >= max) rechargeStopwatch = 0f;
        }

        public void Reset()
        {
            stock = maxStock;
            rechargeStopwatch = 0f;
        }
    }

    public static partial class ViewablesCatalog
    {
        public partial class Node
        {
            public readonly string name;
            public readonly bool isFolder;
            public readonly Node parent;
            public readonly List<Node> children = new List<Node>();

            public Node(string name, bool isFolder, Node parent = null)
            {
                this.name = name;
                this.isFolder = isFolder;
                this.parent = parent;
                if (parent != null) parent.children.Add(this);
            }
        }
    }
}

namespace RoR2.Skills
{
    public partial class SkillDef : ScriptableObject
    {
        public string skillName, skillNameToken, skillDescriptionToken;
        public Sprite icon;
        public string activationStateMachineName;
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1, rechargeStock = 1, requiredStock = 1, stockToConsume = 1;
        public bool resetCooldownTimerOnUse, fullRestockOnAssign = true, dontAllowPastMaxStocks, beginSkillCooldownOnSkillEnd;
        public bool cancelSprintingOnActivation = true, canceledFromSprinting, isCombatSkill = true, mustKeyPress;

        public virtual int GetMaxStock(GenericSkill skillSlot) => baseMaxStock + skillSlot.bonusStockFromBody;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            return IsReady(skillSlot) && machine && machine.CanInterruptState(interruptPriority);
        }

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            EntityState state = EntityStateCatalog.InstantiateState(activationState);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            if (machine) machine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            CharacterBody body = skillSlot.characterBody;
            if (cancelSprintingOnActivation && body) body.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
        }

        /// <summary>
        /// OnAssigned returns nothing in this stub, so no per-slot data follows the assigned def.
        /// In the game it returns a BaseSkillInstanceData that GenericSkill keeps for the assigned
        /// def.
        /// </summary>
        public virtual void OnAssigned(GenericSkill skillSlot) { }
        public virtual void OnUnassigned(GenericSkill skillSlot) { }

        // Recharge runs every step, except while this skill's state runs when the cooldown begins at skill end.
        public virtual void OnFixedUpdate(GenericSkill skillSlot, float deltaTime)
        {
            EntityStateMachine machine = skillSlot.stateMachine;
            System.Type type = activationState.stateType;
            bool running = machine && type != null
                && ((machine.state != null && machine.state.GetType() == type) || (machine.nextState != null && machine.nextState.GetType() == type));
            CharacterBody body = skillSlot.characterBody;
            if (canceledFromSprinting && running && body && body.isSprinting) machine.SetNextStateToMain();
            if (!beginSkillCooldownOnSkillEnd || !running) skillSlot.RunRecharge(deltaTime);
        }
    }

    public partial class SkillFamily : ScriptableObject
    {
        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;

        public SkillDef defaultSkillDef => variants != null && defaultVariantIndex < variants.Length ? variants[defaultVariantIndex].skillDef : null;

        public partial struct Variant
        {
            public SkillDef skillDef;
            public ViewablesCatalog.Node viewableNode;
        }
    }
}
