// Stand-in for the game's RoR2 assembly (no registry serves it): lobby, run, stage and scenes, summoning, and the scene types the harness looks for.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public enum SceneIndex { Invalid = -1 }

    public partial class SceneDef : ScriptableObject
    {
        public SceneIndex sceneDefIndex = SceneIndex.Invalid;
        public string cachedName;
    }

    public static partial class SceneCatalog
    {
        static readonly List<SceneDef> sceneDefs = new List<SceneDef>();
        public static SceneDef mostRecentSceneDef { get; internal set; }

        static SceneCatalog()
        {
            // The catalog holds only these eight names, indexed 0 to 7 in this order, unlike the
            // game's catalog, which is built from its scene assets. An unknown name gives Invalid,
            // and GetSceneDef then gives null.
            foreach (string n in new[] { "title", "lobby", "golemplains", "golemplains2", "blackbeach", "blackbeach2", "foggyswamp", "frozenwall" })
            {
                var d = ScriptableObject.CreateInstance<SceneDef>();
                d.name = n; d.cachedName = n;
                d.sceneDefIndex = (SceneIndex)sceneDefs.Count;
                sceneDefs.Add(d);
            }
        }

        public static SceneIndex FindSceneIndex(string sceneName)
        {
            foreach (SceneDef d in sceneDefs) if (d.cachedName == sceneName) return d.sceneDefIndex;
            return SceneIndex.Invalid;
        }
        public static SceneDef GetSceneDef(SceneIndex sceneIndex) => sceneIndex >= 0 && (int)sceneIndex < sceneDefs.Count ? sceneDefs[(int)sceneIndex] : null;
        public static SceneDef GetSceneDefFromSceneName(string sceneName) => GetSceneDef(FindSceneIndex(sceneName));
    }

    public partial class SceneInfo : MonoBehaviour
    {
        public static SceneInfo instance { get; private set; }
        public SceneDef sceneDef;
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class Stage : NetworkBehaviour
    {
        public static Stage instance { get; private set; }
        public SceneDef sceneDef;
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
    }

    public partial class Run : NetworkBehaviour
    {
        public static readonly ConVar.StringConVar cvRunSceneOverride = new ConVar.StringConVar("run_scene_override", "Overrides the first scene to enter in a run.", "");
        public static Run instance { get; private set; }

        public float time, fixedTime;
        public int stageClearCount;

        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }
        void Update() { time += Time.deltaTime; }
        void FixedUpdate() { fixedTime += Time.fixedDeltaTime; }

        // Loads the stage's scene (the lobby and the last stage go; Run, network users and player masters stay),
        // sets up the stage, spawns every user's body from its master and gives local users a camera and HUD.
        public void AdvanceStage(SceneDef nextScene)
        {
            if (Stage.instance) stageClearCount++;
            SceneManager.LoadScene(nextScene.cachedName);
            SceneCatalog.mostRecentSceneDef = nextScene;
            var stageObject = new GameObject("SceneInfo");
            stageObject.AddComponent<SceneInfo>().sceneDef = nextScene;
            var stage = stageObject.AddComponent<Stage>();
            stage.sceneDef = nextScene;
            int slot = 0;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList.ToArray())
            {
                CharacterMaster master = user.master ? user.master : CreatePlayerMaster(user);
                GameObject bodyPrefab = BodyCatalog.GetBodyPrefab(user.bodyIndexPreference);
                if (bodyPrefab) master.bodyPrefab = bodyPrefab;
                user.loadout.Copy(master.loadout);
                // Bodies are placed in a row along x, two units apart by slot (the third user
                // lands at x = 4), instead of at the stage's spawn points as in the game.
                CharacterBody body = master.SpawnBody(new Vector3(2f * slot++, 0f, 0f), Quaternion.identity);
                if (user.localUser != null) StandIn.Game.CreateViewer(user.localUser, body);
            }
        }

        static CharacterMaster CreatePlayerMaster(NetworkUser user)
        {
            GameObject masterObject = Instantiate(LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/CommandoMaster"));
            masterObject.name = "PlayerMaster (" + user.userName + ")";
            DontDestroyOnLoad(masterObject);
            var master = masterObject.GetComponent<CharacterMaster>();
            master.teamIndex = TeamIndex.Player;
            var controller = masterObject.GetComponent<PlayerCharacterMasterController>();
            if (controller) controller.networkUser = user;
            NetworkServer.Spawn(masterObject);
            user.masterObject = masterObject;
            return master;
        }
    }

    public partial class PreGameController : NetworkBehaviour
    {
        public static PreGameController instance { get; private set; }
        void Awake() { instance = this; }
        void OnDestroy() { if (instance == this) instance = null; }

        public void StartRun()
        {
            if (!NetworkServer.active || Run.instance) return;
            var runObject = new GameObject("Run");
            DontDestroyOnLoad(runObject);
            runObject.AddComponent<NetworkIdentity>();
            var run = runObject.AddComponent<Run>();
            NetworkServer.Spawn(runObject);
            string sceneName = Run.cvRunSceneOverride.value;
            // The first stage is golemplains unless the override names a catalog scene; the game
            // instead draws it from its starting scenes.
            SceneDef scene = SceneCatalog.GetSceneDefFromSceneName(string.IsNullOrEmpty(sceneName) ? "golemplains" : sceneName)
                             ?? SceneCatalog.GetSceneDefFromSceneName("golemplains");
            run.AdvanceStage(scene);
        }
    }

    public partial class MasterSummon
    {
        public GameObject masterPrefab;
        public Vector3 position;
        public Quaternion rotation = Quaternion.identity;
        public GameObject summonerBodyObject;
        public TeamIndex? teamIndexOverride;
        public bool ignoreTeamMemberLimit;
        public Loadout loadout;

        // Server only: the master is placed, teamed, given the loadout and spawned, then spawns its body with its feet at position.
        public CharacterMaster Perform()
        {
            // ignoreTeamMemberLimit is never read, so no team limit refuses a summon, unlike the
            // game.
            if (!NetworkServer.active || !masterPrefab) return null;
            GameObject masterObject = UnityEngine.Object.Instantiate(masterPrefab, position, rotation);
            var master = masterObject.GetComponent<CharacterMaster>();
            if (!master) { UnityEngine.Object.Destroy(masterObject); return null; }
            TeamComponent summonerTeam = summonerBodyObject ? summonerBodyObject.GetComponent<TeamComponent>() : null;
            if (teamIndexOverride.HasValue) master.teamIndex = teamIndexOverride.Value;
            else if (summonerTeam) master.teamIndex = summonerTeam.teamIndex;
            if (loadout != null) loadout.Copy(master.loadout);
            NetworkServer.Spawn(masterObject);
            master.SpawnBody(position, rotation);
            return master;
        }
    }

    public partial class VehicleSeat : NetworkBehaviour
    {
        public CharacterBody currentPassengerBody;
        public void EjectPassenger() { currentPassengerBody = null; }
    }

    public partial class MapZone : MonoBehaviour { }

    public partial class CombatDirector : MonoBehaviour { }

    public partial class ScriptedCombatEncounter : NetworkBehaviour
    {
        /// <summary>
        /// Never set in this stub, so it reads false; the game sets it once the encounter has
        /// spawned.
        /// </summary>
        public bool hasSpawnedServer { get; private set; }
    }

    public struct Wave
    {
        public float amplitude, frequency, cycleOffset;
        public float Evaluate(float t) => Mathf.Sin(2f * Mathf.PI * (frequency * t + cycleOffset)) * amplitude;
    }
}

namespace RoR2.CharacterAI
{
    public partial class BaseAI : MonoBehaviour { }
}

namespace RoR2.Projectile
{
    public partial class ProjectileController : NetworkBehaviour { }
}

namespace RoR2.Networking
{
    public partial class NetworkManagerSystem : NetworkManager
    {
        // On the host the server's clock is its own fixed clock.
        public float serverFixedTime => Time.fixedTime;
    }
}
