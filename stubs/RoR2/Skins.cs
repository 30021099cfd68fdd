// Stand-in for the game's RoR2 assembly (no registry serves it): SkinDef and ModelSkinController, network sound event defs and their catalog.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace RoR2
{
    public partial class SkinDef : ScriptableObject
    {
        [Serializable] public struct GameObjectActivation { public GameObject gameObject; public bool shouldActivate; }
        [Serializable] public struct MeshReplacement { public Renderer renderer; public Mesh mesh; }
        /// <summary>
        /// These two structs hold no fields in this stub. The game's hold a projectile prefab with
        /// its replacement ghost prefab, and a minion body prefab with the skin to give it.
        /// </summary>
        [Serializable] public struct ProjectileGhostReplacement { }
        [Serializable] public struct MinionSkinReplacement { }

        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public GameObject rootObject;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        // The def names objects under rootObject; applying finds the same paths under the given model (a copy of the root).
        public void Apply(GameObject modelObject)
        {
            if (baseSkins != null) foreach (SkinDef b in baseSkins) if (b) b.Apply(modelObject);
            var model = modelObject.GetComponent<CharacterModel>();
            if (model && rendererInfos != null && rendererInfos.Length > 0)
            {
                var infos = new List<CharacterModel.RendererInfo>();
                foreach (CharacterModel.RendererInfo info in rendererInfos)
                {
                    var copy = info;
                    copy.renderer = Resolve(info.renderer, modelObject);
                    if (copy.renderer) infos.Add(copy);
                }
                model.baseRendererInfos = infos.ToArray();
            }
            if (gameObjectActivations != null)
                foreach (GameObjectActivation a in gameObjectActivations)
                {
                    GameObject target = Resolve(a.gameObject ? a.gameObject.transform : null, modelObject)?.gameObject;
                    if (target) target.SetActive(a.shouldActivate);
                }
            if (meshReplacements != null)
                foreach (MeshReplacement m in meshReplacements)
                {
                    Renderer r = Resolve(m.renderer, modelObject);
                    if (r is SkinnedMeshRenderer smr) smr.sharedMesh = m.mesh;
                    else if (r && r.GetComponent<MeshFilter>()) r.GetComponent<MeshFilter>().sharedMesh = m.mesh;
                }
        }

        T Resolve<T>(T part, GameObject modelObject) where T : Component
        {
            if (!part) return null;
            if (!rootObject || part.transform == modelObject.transform || part.transform.IsChildOf(modelObject.transform)) return part;
            var names = new List<string>();
            for (Transform t = part.transform; t && t != rootObject.transform; t = t.parent) names.Insert(0, t.name);
            Transform found = names.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", names));
            return found ? found.GetComponent<T>() : null;
        }
    }

    public partial class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public int currentSkinIndex { get; private set; } = -1;
        CharacterModel characterModel;

        void Awake() { characterModel = GetComponent<CharacterModel>(); }
        void Start() { if (characterModel && characterModel.body) ApplySkin((int)characterModel.body.skinIndex); }

        public void ApplySkin(int skinIndex)
        {
            if (skins == null || skinIndex < 0 || skinIndex >= skins.Length || !skins[skinIndex]) return;
            skins[skinIndex].Apply(gameObject);
            currentSkinIndex = skinIndex;
        }
    }

    public enum NetworkSoundEventIndex { Invalid = -1 }

    public partial class NetworkSoundEventDef : ScriptableObject
    {
        public NetworkSoundEventIndex index = NetworkSoundEventIndex.Invalid;
        public string eventName;
        public uint akId;
    }

    public static partial class NetworkSoundEventCatalog
    {
        static NetworkSoundEventDef[] defs = new NetworkSoundEventDef[0];

        public static void SetNetworkSoundEvents(NetworkSoundEventDef[] newDefs)
        {
            foreach (NetworkSoundEventDef d in defs) if (d) d.index = NetworkSoundEventIndex.Invalid;
            defs = (NetworkSoundEventDef[])newDefs.Clone();
            for (int i = 0; i < defs.Length; i++) defs[i].index = (NetworkSoundEventIndex)i;
        }

        public static NetworkSoundEventDef GetNetworkSoundEventDef(NetworkSoundEventIndex index) => index >= 0 && (int)index < defs.Length ? defs[(int)index] : null;
    }
}
