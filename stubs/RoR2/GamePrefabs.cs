// Stand-in for the game's RoR2 assembly (no registry serves it): LegacyResourcesAPI with the base game's bodies, displays and masters, the base content pack, and the host's entry points (hosting, the run, monsters).
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.CameraModes;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Networking;
using RoR2.Skills;
using RoR2.SurvivorMannequins;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace RoR2
{
    public static partial class LegacyResourcesAPI
    {
        /// <summary>
        /// Only the bodies, displays and masters built by GamePrefabs resolve here, and any other
        /// path gives null, where the game's API loads from its whole asset set.
        /// </summary>
        public static T Load<T>(string path) where T : Object => StandIn.GamePrefabs.Get(path) as T;
    }
}

namespace StandIn
{
    // The base game's prefabs, built once under the prefab holder: survivor and monster bodies, the lobby display, masters.
    public static partial class GamePrefabs
    {
        static Dictionary<string, Object> assets;
        internal static readonly List<GameObject> bodies = new List<GameObject>(), masters = new List<GameObject>();
        internal static readonly List<SkillDef> skillDefs = new List<SkillDef>();
        internal static readonly List<SkillFamily> skillFamilies = new List<SkillFamily>();
        internal static SurvivorDef commando;

        public static Object Get(string path)
        {
            EnsureBuilt();
            return assets.TryGetValue(path, out Object asset) ? asset : null;
        }

        internal static void EnsureBuilt()
        {
            if (assets != null) return;
            assets = new Dictionary<string, Object>();
            GameObject commandoBody = Body("CommandoBody", "mdlCommando", "COMMANDO_BODY_NAME", 110f, 33f, 0f, 12f, 7f, true, true);
            Body("MercBody", "mdlMerc", "MERC_BODY_NAME", 110f, 33f, 20f, 12f, 7f, true, true);
            Body("LemurianBody", "mdlLemurian", "LEMURIAN_BODY_NAME", 80f, 24f, 0f, 11f, 6f, true, true);
            Body("BeetleBody", "mdlBeetle", "BEETLE_BODY_NAME", 80f, 24f, 0f, 12f, 6f, true, true);
            Body("VagrantBody", "mdlVagrant", "VAGRANT_BODY_NAME", 2100f, 630f, 15f, 14f, 6f, false, true).GetComponent<CharacterBody>().isChampion = true;
            Body("VultureEggBody", "mdlVultureEgg", "VULTUREEGG_BODY_NAME", 400f, 120f, 0f, 0f, 0f, false, false).GetComponent<TeamComponent>().teamIndex = TeamIndex.Neutral;
            Master("CommandoMaster", "CommandoBody", TeamIndex.Player, true);
            Master("MercMonsterMaster", "MercBody", TeamIndex.Monster, false);
            Master("LemurianMaster", "LemurianBody", TeamIndex.Monster, false);
            Master("BeetleMaster", "BeetleBody", TeamIndex.Monster, false);
            Master("VagrantMaster", "VagrantBody", TeamIndex.Monster, false);
            GameObject display = Display("CommandoDisplay", commandoBody);
            // Commando is the only survivor defined here, whereas the game's base content has
            // many, Merc among them, who exists here only as a monster body.
            commando = ScriptableObject.CreateInstance<SurvivorDef>();
            commando.name = "Commando"; commando.cachedName = "Commando";
            commando.bodyPrefab = commandoBody; commando.displayPrefab = display;
            commando.displayNameToken = "COMMANDO_BODY_NAME"; commando.primaryColor = new Color(0.93f, 0.67f, 0.27f);
            commando.desiredSortPosition = 1f;
        }

        static GameObject Prefab(string name, Transform parent = null)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent ? parent : Prefabs.Holder.transform, false);
            return go;
        }

        // The composition the game's character bodies share: movement, input, team, health, four skill slots,
        // "Body" and "Weapon" state machines, death behaviour, and a model with a skin and one precise hurtbox.
        static GameObject Body(string name, string modelName, string nameToken, float health, float levelHealth, float armor,
            float damage, float moveSpeed, bool hasMotor, bool hasSkills)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            if (hasSkills) { go.AddComponent<CharacterDirection>(); go.AddComponent<InputBankTest>(); }
            if (hasMotor) go.AddComponent<CharacterMotor>();
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = nameToken;
            body.baseMaxHealth = health; body.levelMaxHealth = levelHealth;
            body.baseArmor = armor; body.baseDamage = damage; body.levelDamage = damage * 0.2f;
            body.baseMoveSpeed = moveSpeed;
            go.AddComponent<TeamComponent>();
            var healthComponent = go.AddComponent<HealthComponent>();

            var bodyMachine = go.AddComponent<EntityStateMachine>();
            bodyMachine.customName = "Body";
            bodyMachine.mainStateType = new SerializableEntityStateType(hasMotor ? typeof(GenericCharacterMain) : typeof(Idle));
            EntityStateMachine weapon = null;
            if (hasSkills)
            {
                weapon = go.AddComponent<EntityStateMachine>();
                weapon.customName = "Weapon";
                weapon.initialStateType = weapon.mainStateType = new SerializableEntityStateType(typeof(Idle));
                var locator = go.AddComponent<SkillLocator>();
                string[] slotNames = { "Primary", "Secondary", "Utility", "Special" };
                var slots = new GenericSkill[4];
                for (int i = 0; i < 4; i++)
                {
                    var def = ScriptableObject.CreateInstance<SkillDef>();
                    def.name = def.skillName = name + slotNames[i];
                    def.skillNameToken = name.ToUpperInvariant() + "_" + slotNames[i].ToUpperInvariant() + "_NAME";
                    def.activationStateMachineName = "Weapon";
                    // Every skill here only puts the Weapon machine into Idle, with no recharge on
                    // the primary and 4 seconds on the others, whereas the game's skills enter
                    // their own attack states and have per-skill cooldowns.
                    def.activationState = new SerializableEntityStateType(typeof(Idle));
                    def.baseRechargeInterval = i == 0 ? 0f : 4f;
                    var family = ScriptableObject.CreateInstance<SkillFamily>();
                    family.name = name + slotNames[i] + "Family";
                    family.variants = new[] { new SkillFamily.Variant { skillDef = def, viewableNode = new ViewablesCatalog.Node(def.skillName, false, null) } };
                    slots[i] = go.AddComponent<GenericSkill>();
                    slots[i].skillName = slotNames[i];
                    slots[i]._skillFamily = family;
                    skillDefs.Add(def); skillFamilies.Add(family);
                }
                locator.primary = slots[0]; locator.secondary = slots[1]; locator.utility = slots[2]; locator.special = slots[3];
            }
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = bodyMachine;
            death.deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
            death.idleStateMachine = weapon ? new[] { weapon } : new EntityStateMachine[0];

            // A moving body's transform is its capsule centre (height 1.82) with the model on the feet below it;
            // a body without a motor stands on its transform, its core at the capsule centre.
            GameObject model = Prefab(modelName, go.transform);
            if (hasMotor) model.transform.localPosition = new Vector3(0f, -0.91f, 0f);
            else
            {
                GameObject core = Prefab("Core", model.transform);
                core.transform.localPosition = new Vector3(0f, 0.91f, 0f);
                body.coreTransform = core.transform;
            }
            var locatorComponent = go.AddComponent<ModelLocator>();
            locatorComponent.modelTransform = model.transform;
            locatorComponent.modelBaseTransform = model.transform;
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            model.AddComponent<Animator>();
            characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = Mesh(modelName, model.transform) } };
            Skins(model, name);
            var group = model.AddComponent<HurtBoxGroup>();
            GameObject hurtBoxObject = Prefab("HurtBox", model.transform);
            hurtBoxObject.layer = LayerIndex.entityPrecise.intVal;
            var capsule = hurtBoxObject.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.91f, 0f); capsule.radius = 0.5f; capsule.height = 1.82f;
            var hurtBox = hurtBoxObject.AddComponent<HurtBox>();
            hurtBox.healthComponent = healthComponent;
            hurtBox.hurtBoxGroup = group;
            hurtBox.isBullseye = true;
            group.hurtBoxes = new[] { hurtBox };
            group.mainHurtBox = hurtBox;

            bodies.Add(go);
            assets["Prefabs/CharacterBodies/" + name] = go;
            return go;
        }

        static Renderer Mesh(string modelName, Transform model)
        {
            GameObject mesh = Prefab(modelName + "Mesh", model);
            return mesh.AddComponent<SkinnedMeshRenderer>();
        }

        static void Skins(GameObject model, string bodyName)
        {
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + bodyName + "Default";
            skin.nameToken = "DEFAULT_SKIN";
            skin.rootObject = model;
            skin.rendererInfos = model.GetComponent<CharacterModel>()?.baseRendererInfos ?? new CharacterModel.RendererInfo[0];
            model.AddComponent<ModelSkinController>().skins = new[] { skin };
        }

        // The lobby display: the survivor's model, animated, with its skins and a Wwise event component.
        static GameObject Display(string name, GameObject body)
        {
            GameObject go = Prefab(name);
            go.AddComponent<Animator>();
            GameObject model = Prefab(body.GetComponent<ModelLocator>().modelTransform.name, go.transform);
            Mesh(model.name, model.transform);
            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skin" + name + "Default"; skin.nameToken = "DEFAULT_SKIN"; skin.rootObject = go;
            go.AddComponent<ModelSkinController>().skins = new[] { skin };
            go.AddComponent<AkEvent>();
            assets["Prefabs/CharacterDisplays/" + name] = go;
            return go;
        }

        static void Master(string name, string bodyName, TeamIndex team, bool player)
        {
            GameObject go = Prefab(name);
            go.AddComponent<NetworkIdentity>();
            var master = go.AddComponent<CharacterMaster>();
            master.bodyPrefab = (GameObject)assets["Prefabs/CharacterBodies/" + bodyName];
            master.teamIndex = team;
            master.destroyOnBodyDeath = !player;
            go.AddComponent<Inventory>();
            if (player) go.AddComponent<PlayerCharacterMasterController>();
            else go.AddComponent<BaseAI>();
            masters.Add(go);
            assets["Prefabs/CharacterMasters/" + name] = go;
        }
    }

    // The base game's content pack, loaded before the mods' packs.
    public partial class BaseContentProvider : IContentPackProvider
    {
        public string identifier => "RoR2.BaseContent";

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args) { GamePrefabs.EnsureBuilt(); args.ReportProgress(1f); yield break; }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            ContentPack pack = args.output;
            pack.identifier = identifier;
            pack.bodyPrefabs.Add(GamePrefabs.bodies.ToArray());
            pack.masterPrefabs.Add(GamePrefabs.masters.ToArray());
            pack.skillDefs.Add(GamePrefabs.skillDefs.ToArray());
            pack.skillFamilies.Add(GamePrefabs.skillFamilies.ToArray());
            pack.survivorDefs.Add(new[] { GamePrefabs.commando });
            pack.entityStateTypes.Add(new[] { typeof(GenericCharacterMain), typeof(GenericCharacterDeath), typeof(Idle) });
            args.ReportProgress(1f);
            yield break;
        }

        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args) { args.ReportProgress(1f); yield break; }
    }

    // The host's part of the game: hosting a lobby, starting a run with a chosen survivor, the player's view, monsters.
    public static partial class Game
    {
        // The console's `host`: this process becomes the server and its own client, in a lobby with one network user per local user.
        public static void Host()
        {
            NetworkServer.active = true;
            NetworkClient.active = true;
            if (!(NetworkManager.singleton is NetworkManagerSystem))
            {
                var manager = new GameObject("NetworkManagerSystem");
                Object.DontDestroyOnLoad(manager);
                NetworkManager.singleton = manager.AddComponent<NetworkManagerSystem>();
            }
            SceneManager.LoadScene("lobby");
            var lobby = new GameObject("PreGameController");
            lobby.AddComponent<NetworkIdentity>();
            lobby.AddComponent<PreGameController>();
            NetworkServer.Spawn(lobby);
            SurvivorDef firstSurvivor = null;
            foreach (SurvivorDef s in SurvivorCatalog.allSurvivorDefs) if (s && !firstSurvivor) firstSurvivor = s;
            foreach (LocalUser user in LocalUserManager.readOnlyLocalUsersList)
            {
                NetworkUser networkUser = user.currentNetworkUser;
                if (!networkUser)
                {
                    var go = new GameObject("NetworkUser");
                    Object.DontDestroyOnLoad(go);
                    go.AddComponent<NetworkIdentity>().isLocalPlayer = true;
                    networkUser = go.AddComponent<NetworkUser>();
                    networkUser.localUser = user;
                    user.currentNetworkUser = networkUser;
                    NetworkServer.Spawn(go);
                    if (firstSurvivor) networkUser.SetBodyPreference(BodyCatalog.FindBodyIndex(firstSurvivor.bodyPrefab));
                }
                networkUser.PullLoadoutFromUserProfile();
                var ui = new GameObject("CharacterSelectUI", typeof(RectTransform));
                var select = ui.AddComponent<CharacterSelectController>();
                select.networkUser = networkUser;
                var panel = new GameObject("LoadoutPanel", typeof(RectTransform));
                panel.transform.SetParent(ui.transform, false);
                select.loadoutPanel = panel.AddComponent<LoadoutPanelController>();
                var slot = new GameObject("SurvivorMannequinSlot");
                slot.AddComponent<SurvivorMannequinSlotController>().networkUser = networkUser;
            }
        }

        // The console's `disconnect`: the session ends (run, network users and their masters, the network manager go) and the title scene loads.
        public static void Disconnect()
        {
            if (Run.instance) Object.DestroyImmediate(Run.instance.gameObject);
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList.ToArray())
            {
                if (user.masterObject) Object.DestroyImmediate(user.masterObject);
                if (user.localUser != null) user.localUser.currentNetworkUser = null;
                Object.DestroyImmediate(user.gameObject);
            }
            if (NetworkManager.singleton) Object.DestroyImmediate(NetworkManager.singleton.gameObject);
            NetworkManager.singleton = null;
            NetworkServer.active = false;
            NetworkClient.active = false;
            SceneManager.LoadScene("title");
        }

        // A local user's view of the stage: the camera rig following the body, and the HUD with its buff display.
        public static void CreateViewer(LocalUser user, CharacterBody body)
        {
            var rigObject = new GameObject("CameraRig");
            var rig = rigObject.AddComponent<CameraRigController>();
            var cameraObject = new GameObject("Main Camera");
            cameraObject.tag = "MainCamera";
            cameraObject.transform.SetParent(rigObject.transform, false);
            rig.sceneCam = cameraObject.AddComponent<Camera>();
            cameraObject.AddComponent<SceneCamera>();
            rig.localUserViewer = user;
            rig.target = body ? body.gameObject : null;
            rig.cameraMode = CameraModePlayerBasic.playerBasic;
            var hudObject = new GameObject("HUD", typeof(RectTransform));
            var hud = hudObject.AddComponent<HUD>();
            hud.localUserViewer = user;
            hud.targetMaster = body ? body.master : null;
            var buffs = new GameObject("BuffDisplay", typeof(RectTransform));
            buffs.transform.SetParent(hudObject.transform, false);
            hud.buffDisplay = buffs.AddComponent<BuffDisplay>();
        }

        // Signs in a profile when nobody is signed in, hosts, picks the survivor's body and starts the run; returns the local player's body.
        public static CharacterBody StartRun(string survivorBodyName)
        {
            if (!LocalUserManager.isAnyUserSignedIn) LocalUserManager.AddMainUser(UserProfile.CreateProfile("Player"));
            RoR2.Console.instance.SubmitCmd(null, "host 1");
            LocalUser user = LocalUserManager.GetFirstLocalUser();
            user.currentNetworkUser.SetBodyPreference(BodyCatalog.FindBodyIndex(survivorBodyName));
            PreGameController.instance.StartRun();
            return user.cachedBody;
        }

        // A Lemurian on the monster team with its feet at the given point (server only).
        public static CharacterBody SpawnMonster(Vector3 footPosition, Quaternion rotation)
        {
            CharacterMaster master = new MasterSummon
            {
                masterPrefab = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster"),
                position = footPosition, rotation = rotation, teamIndexOverride = TeamIndex.Monster, ignoreTeamMemberLimit = true,
            }.Perform();
            return master ? master.GetBody() : null;
        }
    }
}
