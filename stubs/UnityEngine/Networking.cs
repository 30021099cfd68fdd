// Stand-in for UnityEngine.Networking (UNET, no registry serves it): single-host NetworkBehaviour, NetworkIdentity, NetworkServer, ClientScene, NetworkManager.
using System;
using System.Collections.Generic;

namespace UnityEngine.Networking
{
    public struct NetworkInstanceId : IEquatable<NetworkInstanceId>
    {
        readonly uint value;
        public NetworkInstanceId(uint value) { this.value = value; }
        public uint Value => value;
        public static NetworkInstanceId Zero = new NetworkInstanceId(0);
        public bool IsEmpty() => value == 0;
        public bool Equals(NetworkInstanceId other) => value == other.value;
        public override bool Equals(object obj) => obj is NetworkInstanceId o && o.value == value;
        public override int GetHashCode() => (int)value;
        public override string ToString() => value.ToString();
    }

    public partial class NetworkIdentity : MonoBehaviour
    {
        public NetworkInstanceId netId { get; internal set; }
        /// <summary>
        /// Here hasAuthority is true for every identity while NetworkServer.active is set and false
        /// for all of them otherwise, whereas UNET tracks authority separately for each object.
        /// </summary>
        public bool hasAuthority => NetworkServer.active;
        public bool isLocalPlayer { get; set; }
        // A copy made by Instantiate carries the source's id; only the spawned original keeps it.
        void Awake()
        {
            if (!netId.IsEmpty() && (!NetworkServer.objects.TryGetValue(netId, out var owner) || !ReferenceEquals(owner, this))) netId = NetworkInstanceId.Zero;
        }
        void OnDestroy()
        {
            if (NetworkServer.objects.TryGetValue(netId, out var owner) && ReferenceEquals(owner, this)) NetworkServer.objects.Remove(netId);
        }
    }

    public partial class NetworkBehaviour : MonoBehaviour
    {
        NetworkIdentity Identity => GetComponent<NetworkIdentity>();
        public bool isLocalPlayer { get { var id = Identity; return id != null && id.isLocalPlayer; } }
        public NetworkInstanceId netId { get { var id = Identity; return id != null ? id.netId : NetworkInstanceId.Zero; } }
        public uint syncVarDirtyBits { get; private set; }
        public void SetDirtyBit(uint dirtyBit) { syncVarDirtyBits |= dirtyBit; }
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public partial class NetworkServer
    {
        public static bool active { get; set; }
        public static readonly Dictionary<NetworkInstanceId, NetworkIdentity> objects = new Dictionary<NetworkInstanceId, NetworkIdentity>();
        static uint nextId;
        /// <summary>
        /// This stub adds a NetworkIdentity when the object lacks one, and it spawns even when the
        /// server is not active; UNET logs an error and spawns nothing in either case.
        /// </summary>
        public static void Spawn(GameObject obj)
        {
            var id = obj.GetComponent<NetworkIdentity>();
            if (id == null) id = obj.AddComponent<NetworkIdentity>();
            if (!id.netId.IsEmpty() && objects.TryGetValue(id.netId, out var owner) && ReferenceEquals(owner, id)) return;
            id.netId = new NetworkInstanceId(++nextId);
            objects[id.netId] = id;
        }
        public static void Destroy(GameObject obj)
        {
            if (obj == null) return;
            var id = obj.GetComponent<NetworkIdentity>();
            if (id != null && objects.TryGetValue(id.netId, out var owner) && ReferenceEquals(owner, id)) objects.Remove(id.netId);
            Object.Destroy(obj);
        }
    }

    public partial class NetworkClient
    {
        public static bool active { get; set; }
    }

    public partial class ClientScene
    {
        public static GameObject FindLocalObject(NetworkInstanceId netId)
        {
            return NetworkServer.objects.TryGetValue(netId, out var id) && id != null ? id.gameObject : null;
        }
    }

    public partial class NetworkManager : MonoBehaviour
    {
        static NetworkManager instance;
        public static NetworkManager singleton { get => instance; set => instance = value; }
        public NetworkManager() { if (instance == null) instance = this; }
    }

    [AttributeUsage(AttributeTargets.Method)] public partial class ClientRpcAttribute : Attribute { }
}

namespace UnityEngine.Networking.NetworkSystem
{
    public partial class EmptyMessage { }
}
