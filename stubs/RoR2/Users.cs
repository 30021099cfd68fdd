// Stand-in for the game's RoR2 assembly (no registry serves it): user profiles, local users and sign-in, network users.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using UnityEngine;
using UnityEngine.Networking;

namespace RoR2
{
    public partial class UserProfile
    {
        public static UserProfile defaultProfile;
        public static event Action<UserProfile> onLoadoutChangedGlobal;

        public string fileName;
        public string name = "";
        public bool canSave;
        public readonly Loadout loadout = new Loadout();

        public UserProfile() { }
        internal UserProfile(UserProfile source)
        {
            fileName = Guid.NewGuid().ToString();
            name = source.name;
            canSave = source.canSave;
            source.loadout.Copy(loadout);
        }

        public static UserProfile CreateProfile(string name) => new UserProfile { fileName = Guid.NewGuid().ToString(), name = name, canSave = true };

        public static void LoadDefaultProfile()
        {
            defaultProfile = new UserProfile { fileName = "default", name = "Default", canSave = false };
        }

        public void CopyLoadout(Loadout dest) { loadout.Copy(dest); }
        public void SetLoadout(Loadout newLoadout)
        {
            newLoadout.Copy(loadout);
            onLoadoutChangedGlobal?.Invoke(this);
        }
    }

    public partial class LocalUser
    {
        public UserProfile userProfile;
        public NetworkUser currentNetworkUser;
        public CharacterMaster cachedMaster => currentNetworkUser ? currentNetworkUser.master : null;
        public CharacterBody cachedBody { get { var m = cachedMaster; return m ? m.GetBody() : null; } }
        public GameObject cachedBodyObject { get { var b = cachedBody; return b ? b.gameObject : null; } }
    }

    public static partial class LocalUserManager
    {
        static readonly List<LocalUser> localUsersList = new List<LocalUser>();
        public static readonly ReadOnlyCollection<LocalUser> readOnlyLocalUsersList = new ReadOnlyCollection<LocalUser>(localUsersList);
        public static event Action<LocalUser> onUserSignIn;

        public static bool isAnyUserSignedIn => localUsersList.Count > 0;
        public static LocalUser GetFirstLocalUser() => localUsersList.Count > 0 ? localUsersList[0] : null;

        // The main user replaces whoever was signed in.
        public static void AddMainUser(UserProfile userProfile)
        {
            ClearUsers();
            AddUser(userProfile);
        }

        public static LocalUser AddUser(UserProfile userProfile)
        {
            var user = new LocalUser { userProfile = userProfile };
            localUsersList.Add(user);
            onUserSignIn?.Invoke(user);
            return user;
        }

        public static void ClearUsers() { localUsersList.Clear(); }
    }

    public partial class NetworkUser : NetworkBehaviour
    {
        static readonly List<NetworkUser> instancesList = new List<NetworkUser>();
        public static readonly ReadOnlyCollection<NetworkUser> readOnlyInstancesList = new ReadOnlyCollection<NetworkUser>(instancesList);
        public static event Action<NetworkUser> onLoadoutChangedGlobal;

        public LocalUser localUser;
        public GameObject masterObject;
        public BodyIndex bodyIndexPreference = BodyIndex.None;
        // The user's loadout as the server sees it (the game keeps it in a NetworkLoadout component).
        public Loadout loadout = new Loadout();

        public CharacterMaster master => masterObject ? masterObject.GetComponent<CharacterMaster>() : null;
        public string userName => localUser != null && localUser.userProfile != null ? localUser.userProfile.name : "";

        void Awake() { loadout = new Loadout(); }
        void OnEnable() { instancesList.Add(this); UserProfile.onLoadoutChangedGlobal += OnProfileLoadoutChanged; }
        void OnDisable() { instancesList.Remove(this); UserProfile.onLoadoutChangedGlobal -= OnProfileLoadoutChanged; }

        void OnProfileLoadoutChanged(UserProfile profile)
        {
            if (localUser != null && localUser.userProfile == profile) PullLoadoutFromUserProfile();
        }

        public void SetBodyPreference(BodyIndex newBodyIndexPreference) { bodyIndexPreference = newBodyIndexPreference; }

        public void PullLoadoutFromUserProfile()
        {
            if (localUser == null || localUser.userProfile == null) return;
            localUser.userProfile.CopyLoadout(loadout);
            onLoadoutChangedGlobal?.Invoke(this);
        }
    }
}
