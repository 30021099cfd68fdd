// Stand-in for the game's RoR2 assembly (no registry serves it): CharacterMaster (spawning bodies), ModelLocator, CharacterModel.
using System;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Rendering;

namespace RoR2
{
    public partial class CharacterMaster : NetworkBehaviour
    {
        public GameObject bodyPrefab;
        public TeamIndex teamIndex = TeamIndex.Neutral;
        public bool isBoss;
        public bool destroyOnBodyDeath = true;
        public GameObject bodyInstanceObject;
        public bool lostBodyToDeath;
        public Vector3 deathFootPosition;
        public event Action<CharacterBody> onBodyStart, onBodyDeath;

        public Inventory inventory { get; set; }
        Loadout loadoutInstance;
        public Loadout loadout => loadoutInstance ?? (loadoutInstance = new Loadout());
        public PlayerCharacterMasterController playerCharacterMasterController => GetComponent<PlayerCharacterMasterController>();

        protected void Awake()
        {
            inventory = GetComponent<Inventory>();
            loadoutInstance = null;
            bodyInstanceObject = null;
        }

        public CharacterBody GetBody() => bodyInstanceObject ? bodyInstanceObject.GetComponent<CharacterBody>() : null;

        // Instantiates bodyPrefab with its feet at footPosition and links it to this master.
        public CharacterBody SpawnBody(Vector3 footPosition, Quaternion rotation)
        {
            if (bodyInstanceObject || !bodyPrefab) return null;
            var prefabMotor = bodyPrefab.GetComponent<CharacterMotor>();
            Vector3 position = footPosition + (prefabMotor ? Vector3.up * (prefabMotor.capsuleHeight * 0.5f) : Vector3.zero);
            GameObject go = UnityEngine.Object.Instantiate(bodyPrefab, position, rotation);
            var body = go.GetComponent<CharacterBody>();
            bodyInstanceObject = go;
            lostBodyToDeath = false;
            if (body)
            {
                body.masterObject = gameObject;
                if (body.teamComponent) body.teamComponent.teamIndex = teamIndex;
                if (body.skillLocator) body.skillLocator.ApplyLoadoutServer(loadout, body.bodyIndex);
                body.skinIndex = loadout.bodyLoadoutManager.GetSkinIndex(body.bodyIndex);
                body.RecalculateStats();
                if (body.healthComponent) body.healthComponent.health = body.maxHealth;
            }
            NetworkServer.Spawn(go);
            if (body) onBodyStart?.Invoke(body);
            return body;
        }

        public CharacterBody Respawn(Vector3 footPosition, Quaternion rotation, bool wasRevivedMidStage = false)
        {
            DestroyBody();
            return SpawnBody(footPosition, rotation);
        }

        public void DestroyBody()
        {
            if (bodyInstanceObject) NetworkServer.Destroy(bodyInstanceObject);
            bodyInstanceObject = null;
        }

        public void OnBodyDeath(CharacterBody body)
        {
            // No revive item is checked here; the game's handler looks for extra lives before
            // letting the master go.
            if (!body || body.gameObject != bodyInstanceObject) return;
            lostBodyToDeath = true;
            deathFootPosition = body.footPosition;
            onBodyDeath?.Invoke(body);
            if (destroyOnBodyDeath) Destroy(gameObject, 1f);
        }
    }

    public partial class ModelLocator : MonoBehaviour
    {
        public Transform modelTransform, modelBaseTransform;
    }

    public partial class ItemDisplayRuleSet : ScriptableObject { }

    // Holds the model's renderers and their default materials, which it keeps applied.
    public partial class CharacterModel : MonoBehaviour
    {
        public partial struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public ShadowCastingMode defaultShadowCastingMode;
            public bool ignoreOverlays;
        }

        public CharacterBody body;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public ItemDisplayRuleSet itemDisplayRuleSet;

        protected void Awake() { if (!body) body = GetComponentInParent<CharacterBody>(); }

        protected void LateUpdate()
        {
            // Only default materials are re-applied; ignoreOverlays and the item display rule set
            // do nothing here, while the game's model also renders overlay materials and item
            // displays.
            if (baseRendererInfos == null) return;
            foreach (var info in baseRendererInfos)
                if (info.renderer && info.defaultMaterial && info.renderer.sharedMaterial != info.defaultMaterial)
                    info.renderer.sharedMaterial = info.defaultMaterial;
        }
    }
}
