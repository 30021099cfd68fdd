// Stand-in for the game's RoR2 assembly (no registry serves it): teams, hurtboxes, layer indices.
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4, Count = 5 }

    // The object's team; setting it retags every hurtbox under the object.
    public partial class TeamComponent : NetworkBehaviour
    {
        public TeamIndex _teamIndex = TeamIndex.None;
        public TeamIndex teamIndex
        {
            get => _teamIndex;
            set { _teamIndex = value; TagHurtBoxes(); }
        }

        protected void Awake() { TagHurtBoxes(); }

        void TagHurtBoxes()
        {
            foreach (var hurtBox in GetComponentsInChildren<HurtBox>(true)) hurtBox.teamIndex = _teamIndex;
        }
    }

    public partial class HurtBox : MonoBehaviour
    {
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public TeamIndex teamIndex = TeamIndex.None;
        public bool isBullseye;

        protected void Awake()
        {
            if (!healthComponent) healthComponent = GetComponentInParent<HealthComponent>();
        }
    }

    public partial class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;

        protected void Awake() { Collect(); }

        // Fills the group from its child hurtboxes when unset; the first one is main.
        public void Collect()
        {
            if (hurtBoxes == null || hurtBoxes.Length == 0) hurtBoxes = GetComponentsInChildren<HurtBox>(true);
            if (!mainHurtBox && hurtBoxes.Length > 0) mainHurtBox = hurtBoxes[0];
            foreach (var hurtBox in hurtBoxes) if (hurtBox) hurtBox.hurtBoxGroup = this;
        }
    }

    public partial struct LayerIndex
    {
        public int intVal;
        public LayerIndex(int intVal) { this.intVal = intVal; }
        public int mask => intVal >= 0 ? 1 << intVal : 0;
        /// <summary>
        /// These layer indices are fixed in this stub, while the game looks each layer up by its
        /// name at startup.
        /// </summary>
        public static LayerIndex world => new LayerIndex(11);
        public static LayerIndex debris => new LayerIndex(13);
        public static LayerIndex entityPrecise => new LayerIndex(22);
    }
}
