// Stand-in for the network layer's Photon.Pun API: an offline room, prefab instantiation by name, views and local RPC calls.
using System;
using System.Collections.Generic;
using System.Reflection;
using StandIn;
using UnityEngine;
using Object = UnityEngine.Object;

namespace Photon.Pun
{
    using Photon.Realtime;

    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender { get; }
        public PhotonMessageInfo(Player sender) { Sender = sender; }
    }

    public class DefaultPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new();

        internal GameObject Find(string prefabId)
        {
            if (ResourceCache.TryGetValue(prefabId, out GameObject prefab) && prefab != null) return prefab;
            prefab = Resources.Load<GameObject>(prefabId);
            if (prefab != null) ResourceCache[prefabId] = prefab;
            return prefab;
        }
    }

    public static class PhotonNetwork
    {
        /// <summary>
        /// Always true in this stub, while Photon's InRoom is true only while the client is in a
        /// joined room.
        /// </summary>
        public static bool InRoom => true;
        public static bool IsMasterClient => Network.LocalIsMasterClient;
        public static Player LocalPlayer => Network.Local;
        public static Player MasterClient => Network.LocalIsMasterClient ? Network.Local : Network.RemoteMaster;
        /// <summary>
        /// Holds one or two of the stub's fixed players, not the players actually in a room as in
        /// Photon.
        /// </summary>
        public static Player[] PlayerList => Network.LocalIsMasterClient ? [Network.Local] : [Network.Local, Network.RemoteMaster];
        public static Room CurrentRoom => Network.Room;
        /// <summary>
        /// Local game time in this stub, where Photon gives the room's synchronized server time.
        /// </summary>
        public static double Time => UnityEngine.Time.time;
        public static DefaultPool PrefabPool => Network.Pool;

        /// <summary>
        /// The group argument is ignored here, while Photon uses it for interest groups.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Spawn(prefabName, position, rotation, data, LocalPlayer);

        // A room object has no owner of its own: it belongs to whoever is master client.
        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null)
            => Spawn(prefabName, position, rotation, data, null);

        // The game's helper for items: src passes the bare item name, and registers item prefabs under "0_Items/".
        public static GameObject InstantiateItemRoom(string itemName, Vector3 position, Quaternion rotation, bool flag)
            => InstantiateRoomObject("0_Items/" + itemName, position, rotation);

        public static PhotonView GetPhotonView(int viewID) => PhotonView.Find(viewID);

        /// <summary>
        /// Any object is destroyed here, while Photon refuses unless the caller owns the object or
        /// is the master client.
        /// </summary>
        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            foreach (PhotonView view in targetGo.GetComponentsInChildren<PhotonView>(true))
            {
                RemoveBufferedRPCs(view.ViewID, null);
                view.Unregister();
            }
            Object.Destroy(targetGo);
        }

        public static void RemoveBufferedRPCs(int viewId, string methodName)
            => Network.Buffered.RemoveAll(r => r.ViewId == viewId && (methodName == null || r.Method == methodName));

        /// <summary>
        /// Only a local copy is made, while Photon also sends the instantiation to the other
        /// clients in the room.
        /// </summary>
        private static GameObject Spawn(string prefabName, Vector3 position, Quaternion rotation, object[] data, Player owner)
        {
            GameObject prefab = Network.Pool.Find(prefabName);
            if (prefab == null)
            {
                Debug.LogError($"PhotonNetwork: no prefab named \"{prefabName}\"");
                return null;
            }
            // Copy from an inactive source so that view ids and instantiation data are in place before Awake.
            bool wasActive = prefab.activeSelf;
            prefab.SetActive(false);
            GameObject copy;
            try { copy = Object.Instantiate(prefab, position, rotation); }
            finally { prefab.SetActive(wasActive); }
            foreach (PhotonView view in copy.GetComponentsInChildren<PhotonView>(true))
            {
                view.ViewID = Network.NextViewId();
                view.InstantiationData = data;
                view.owner = owner;
            }
            copy.SetActive(true);
            return copy;
        }

        /// <summary>
        /// Nothing leaves this process: an RPC meant only for others is just recorded in the sent
        /// list and runs nowhere, while Photon delivers it to the other clients.
        /// </summary>
        internal static void Send(PhotonView view, string methodName, object target, object[] args)
        {
            var rpc = new Network.Rpc(view.ViewID, methodName, target, args ?? [], LocalPlayer);
            Network.Sent.Add(rpc);
            if (target is RpcTarget.AllBuffered or RpcTarget.OthersBuffered) Network.Buffered.Add(rpc);
            bool reachesLocal = target switch
            {
                RpcTarget.Others or RpcTarget.OthersBuffered => false,
                RpcTarget.MasterClient => IsMasterClient,
                Player player => player == LocalPlayer,
                _ => true,
            };
            if (reachesLocal) Execute(view, methodName, rpc.Args, rpc.Sender);
        }

        internal static void Execute(PhotonView view, string methodName, object[] args, Player sender)
        {
            bool found = false;
            foreach (MonoBehaviour component in view.GetComponents<MonoBehaviour>())
            {
                var called = new HashSet<MethodInfo>();
                for (Type type = component?.GetType(); type != null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        if (method.Name != methodName || !method.IsDefined(typeof(PunRPC), true)) continue;
                        ParameterInfo[] parameters = method.GetParameters();
                        bool withInfo = parameters.Length == args.Length + 1 && parameters[^1].ParameterType == typeof(PhotonMessageInfo);
                        if (!withInfo && parameters.Length != args.Length) continue;
                        // An override and the method it overrides are one RPC.
                        if (!called.Add(method.GetBaseDefinition())) continue;
                        found = true;
                        try { method.Invoke(component, withInfo ? [.. args, new PhotonMessageInfo(sender)] : args); }
                        catch (Exception e) { Debug.LogException(e); }
                    }
                }
            }
            if (!found) Debug.LogError($"PhotonView {view.ViewID}: no [PunRPC] method \"{methodName}\" taking {args.Length} argument(s)");
        }
    }

    public class PhotonView : MonoBehaviour
    {
        private int viewId;
        internal Player owner;

        public int ViewID
        {
            get => viewId;
            set
            {
                Unregister();
                viewId = value;
                if (value != 0) Network.Views[value] = this;
            }
        }

        public object[] InstantiationData { get; set; }
        public Player Owner => owner ?? PhotonNetwork.MasterClient;
        public bool IsMine => Owner == PhotonNetwork.LocalPlayer;
        public bool AmController => IsMine;

        public static PhotonView Find(int viewID) => Network.Views.TryGetValue(viewID, out PhotonView view) && view != null ? view : null;

        public void RPC(string methodName, RpcTarget target, params object[] parameters) => PhotonNetwork.Send(this, methodName, target, parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) => PhotonNetwork.Send(this, methodName, targetPlayer, parameters);

        // RPC methods are looked up on every call, so there is no cache to refresh.
        public void RefreshRpcMonoBehaviourCache() { }

        internal void Unregister()
        {
            if (Network.Views.TryGetValue(viewId, out PhotonView registered) && ReferenceEquals(registered, this)) Network.Views.Remove(viewId);
        }

        // A view placed in the scene (or copied with Object.Instantiate) gets a fresh id, as every view in the room has one.
        private void Awake()
        {
            if (viewId == 0 || Network.Views.TryGetValue(viewId, out PhotonView other) && !ReferenceEquals(other, this) && other != null)
                ViewID = Network.NextViewId();
            else
                Network.Views[viewId] = this;
        }

        private void OnDestroy() => Unregister();
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        private PhotonView cachedView;
        public PhotonView photonView => cachedView != null ? cachedView : cachedView = GetComponent<PhotonView>();
    }
}
