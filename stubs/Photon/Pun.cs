// Stand-in for Photon PUN in offline mode: one local room, RPCs and events delivered locally (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.SceneManagement;
using Hashtable = ExitGames.Client.Photon.Hashtable;

namespace Photon.Pun
{
    /// <summary>
    /// AllViaServer and AllBufferedViaServer run at once on this client, without the server round
    /// trip that PUN makes.
    /// </summary>
    public enum RpcTarget { All, Others, MasterClient, AllBuffered, OthersBuffered, AllViaServer, AllBufferedViaServer }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        readonly int timeInt;
        public readonly Player Sender;
        public readonly PhotonView photonView;
        public PhotonMessageInfo(Player player, int timestamp, PhotonView view) { Sender = player; timeInt = timestamp; photonView = view; }
        public double SentServerTime => (uint)timeInt / 1000.0;
        public int SentServerTimestamp => timeInt;
        public override string ToString() => "[PhotonMessageInfo: Sender='" + Sender + "' Senttime=" + SentServerTime + "]";
    }

    public interface IPunInstantiateMagicCallback { void OnPhotonInstantiate(PhotonMessageInfo info); }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }

    // Prefabs by name, from ResourceCache or Resources.Load (the game stand-in registers them there).
    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject res) || res == null)
            {
                res = Resources.Load<GameObject>(prefabId);
                if (res != null) ResourceCache[prefabId] = res;
            }
            if (res == null)
            {
                Debug.LogError("DefaultPool failed to load \"" + prefabId + "\". Make sure it's in a \"Resources\" folder. Or use a custom IPunPrefabPool.");
                return null;
            }
            bool wasActive = res.activeSelf;
            if (wasActive) res.SetActive(false);
            GameObject instance = UnityEngine.Object.Instantiate(res, position, rotation);
            if (wasActive) res.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => UnityEngine.Object.Destroy(gameObject);
    }

    public static class PhotonNetwork
    {
        public const string PunVersion = "2.stand-in";
        static readonly List<object> callbackTargets = new List<object>();
        static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
        static readonly List<BufferedRpc> bufferedRpcs = new List<BufferedRpc>();
        static int lastUsedViewId;
        static int nextActorNumber = 2;

        internal class BufferedRpc { public int ViewId; public string Method; public int Sender; public object[] Args; }

        static PhotonNetwork()
        {
            LocalPlayer = new Player("Host", 1, true, "standin-user-1");
            AuthValues = new AuthenticationValues(LocalPlayer.UserId);
            CurrentRoom = new Room("offline room") { IsOffline = true, MasterClientId = LocalPlayer.ActorNumber };
            CurrentRoom.Players[LocalPlayer.ActorNumber] = LocalPlayer;
        }

        // ---- connection and room state (offline: the host sits in its own room from the start) ----
        public static bool OfflineMode { get; set; } = true;
        /// <summary>
        /// Always true here, whatever the state; PUN reports the real connection state.
        /// </summary>
        public static bool IsConnected => true;
        public static bool IsConnectedAndReady => true;
        public static bool InLobby => false;
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && CurrentRoom.MasterClientId == LocalPlayer.ActorNumber;
        public static bool IsMessageQueueRunning { get; set; } = true;
        public static bool AutomaticallySyncScene { get; set; }
        public static ClientState NetworkClientState => InRoom ? ClientState.Joined : ClientState.ConnectedToMasterServer;
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; }
        public static Player MasterClient => CurrentRoom?.GetPlayer(CurrentRoom.MasterClientId);
        public static Player[] PlayerList => CurrentRoom == null ? new Player[0] : CurrentRoom.Players.Values.OrderBy(p => p.ActorNumber).ToArray();
        public static Player[] PlayerListOthers => PlayerList.Where(p => !p.IsLocal).ToArray();
        public static int CountOfPlayers => PlayerList.Length;
        public static string NickName { get => LocalPlayer.NickName; set => LocalPlayer.NickName = value; }
        public static IPunPrefabPool PrefabPool { get; set; } = new DefaultPool();

        static AuthenticationValues authValues;
        public static AuthenticationValues AuthValues
        {
            get => authValues;
            set { authValues = value; if (value?.UserId != null) LocalPlayer.UserId = value.UserId; }
        }

        // The server clock: real time since start, in seconds; it wraps like PUN's.
        public static double Time => (uint)ServerTimestamp / 1000.0;
        /// <summary>
        /// PUN reads this from the server's clock. Here it comes from Unity's realtimeSinceStartup
        /// in milliseconds, cut to 32 bits. After about 49.7 days it wraps to negative, and Time
        /// then starts again from zero.
        /// </summary>
        public static int ServerTimestamp => (int)(uint)((long)(UnityEngine.Time.realtimeSinceStartup * 1000.0) & 0xFFFFFFFF);

        // ---- callbacks ----
        public static void AddCallbackTarget(object target)
        {
            if (target == null || callbackTargets.Contains(target)) return;
            callbackTargets.Add(target);
        }
        public static void RemoveCallbackTarget(object target) => callbackTargets.Remove(target);

        internal static void Dispatch<T>(Action<T> call) where T : class
        {
            foreach (object target in callbackTargets.ToArray())
            {
                if (!(target is T typed)) continue;
                if (target is UnityEngine.Object o && o == null) { callbackTargets.Remove(target); continue; }
                call(typed);
            }
        }

        // ---- events ----
        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions raiseEventOptions, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            RaiseEventOptions options = raiseEventOptions ?? RaiseEventOptions.Default;
            bool local = options.TargetActors != null
                ? options.TargetActors.Contains(LocalPlayer.ActorNumber)
                : options.Receivers == ReceiverGroup.All || (options.Receivers == ReceiverGroup.MasterClient && IsMasterClient);
            if (!local) return true;
            var data = new EventData { Code = eventCode, Sender = LocalPlayer.ActorNumber, CustomData = eventContent };
            data.Parameters[254] = data.Sender;
            data.Parameters[245] = eventContent;
            Dispatch<IOnEventCallback>(t => t.OnEvent(data));
            return true;
        }

        // ---- views ----
        public static PhotonView GetPhotonView(int viewID) => views.TryGetValue(viewID, out PhotonView v) && v != null ? v : null;

        internal static int AllocateViewId()
        {
            do lastUsedViewId++; while (views.ContainsKey(lastUsedViewId));
            return lastUsedViewId;
        }

        internal static void RegisterView(PhotonView view)
        {
            if (views.TryGetValue(view.viewIdField, out PhotonView other) && other != null && !ReferenceEquals(other, view))
                view.viewIdField = AllocateViewId();
            views[view.viewIdField] = view;
        }

        internal static void UnregisterView(PhotonView view)
        {
            if (views.TryGetValue(view.viewIdField, out PhotonView v) && ReferenceEquals(v, view)) views.Remove(view.viewIdField);
        }

        /// <summary>
        /// The group argument is ignored here. PUN uses it for interest groups.
        /// </summary>
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            NetworkInstantiate(prefabName, position, rotation, data, LocalPlayer.ActorNumber);

        public static GameObject InstantiateRoomObject(string prefabName, Vector3 position, Quaternion rotation, byte group = 0, object[] data = null) =>
            IsMasterClient ? NetworkInstantiate(prefabName, position, rotation, data, 0) : null;

        static GameObject NetworkInstantiate(string prefabName, Vector3 position, Quaternion rotation, object[] data, int ownerActorNr)
        {
            if (!InRoom)
            {
                Debug.LogError("Failed to Instantiate prefab: " + prefabName + ". Client should be in a room.");
                return null;
            }
            GameObject go = PrefabPool.Instantiate(prefabName, position, rotation);
            if (go == null) return null;
            PhotonView[] photonViews = go.GetComponentsInChildren<PhotonView>(true);
            if (photonViews.Length == 0)
            {
                Debug.LogError("PhotonNetwork.Instantiate() can only instantiate objects with a PhotonView component. This prefab does not have one: " + prefabName);
                UnityEngine.Object.Destroy(go);
                return null;
            }
            foreach (PhotonView view in photonViews)
            {
                UnregisterView(view);
                view.viewIdField = AllocateViewId();
                view.ownerActorNr = ownerActorNr;
                view.controllerActorNr = ownerActorNr;
                view.CreatorActorNr = ownerActorNr;
                view.InstantiationData = data;
                view.isRuntimeInstantiated = true;
                view.prefabName = prefabName;
                RegisterView(view);
            }
            go.SetActive(true);
            var info = new PhotonMessageInfo(LocalPlayer, ServerTimestamp, photonViews[0]);
            foreach (var callback in go.GetComponents<IPunInstantiateMagicCallback>()) callback.OnPhotonInstantiate(info);
            return go;
        }

        public static void Destroy(PhotonView targetView)
        {
            if (targetView != null) Destroy(targetView.gameObject);
        }

        public static void Destroy(GameObject targetGo)
        {
            if (targetGo == null) return;
            PhotonView view = targetGo.GetComponent<PhotonView>();
            if (view == null)
            {
                Debug.LogError("Failed to 'network-remove' GameObject because has no PhotonView components: " + targetGo);
                return;
            }
            if (!view.IsMine && !IsMasterClient)
            {
                Debug.LogError("Failed to 'network-remove' GameObject. Client is neither owner nor MasterClient taking over for owner who left: " + view);
                return;
            }
            foreach (PhotonView child in targetGo.GetComponentsInChildren<PhotonView>(true))
            {
                bufferedRpcs.RemoveAll(r => r.ViewId == child.ViewID);
                UnregisterView(child);
            }
            if (view.isRuntimeInstantiated) PrefabPool.Destroy(targetGo);
            else UnityEngine.Object.Destroy(targetGo);
        }

        /// <summary>
        /// This only loads the scene on this client. AutomaticallySyncScene has no effect here,
        /// whereas PUN would sync the scene to the other clients.
        /// </summary>
        public static void LoadLevel(string levelName) => SceneManager.LoadScene(levelName);
        public static void LoadLevel(int levelNumber) => SceneManager.LoadScene(levelNumber);

        // ---- RPCs (run on this client at once when the target includes it) ----
        internal static void RpcToTarget(PhotonView view, string methodName, RpcTarget target, object[] parameters)
        {
            // Buffered calls are stored here only so the Remove methods can drop them. They are
            // never replayed to players who join through StandInAddPlayer, unlike PUN, which sends
            // buffered RPCs to late joiners.
            bool buffered = target == RpcTarget.AllBuffered || target == RpcTarget.OthersBuffered || target == RpcTarget.AllBufferedViaServer;
            if (buffered)
                bufferedRpcs.Add(new BufferedRpc { ViewId = view.ViewID, Method = methodName, Sender = LocalPlayer.ActorNumber, Args = parameters });
            bool local = target != RpcTarget.Others && target != RpcTarget.OthersBuffered && (target != RpcTarget.MasterClient || IsMasterClient);
            if (local) ExecuteRpc(view, methodName, parameters);
        }

        // Every player of the stand-in room lives in this process: an RPC to one of them runs on the view's object, as their game would.
        internal static void RpcToPlayer(PhotonView view, string methodName, Player targetPlayer, object[] parameters)
        {
            // Any player in the list gets the call run locally, including players that are not the
            // local one. In PUN, the call would run on that player's own client.
            if (targetPlayer != null && PlayerList.Contains(targetPlayer)) ExecuteRpc(view, methodName, parameters);
        }

        public static void RemoveBufferedRPCs(int viewId = 0, string methodName = null, int[] callerActorNumbers = null)
        {
            bufferedRpcs.RemoveAll(r => (viewId == 0 || r.ViewId == viewId)
                && (methodName == null || r.Method == methodName)
                && (callerActorNumbers == null || callerActorNumbers.Contains(r.Sender)));
        }

        public static void RemoveRPCs(PhotonView targetPhotonView) => RemoveBufferedRPCs(targetPhotonView.ViewID);

        static void ExecuteRpc(PhotonView view, string methodName, object[] parameters)
        {
            parameters = parameters ?? new object[0];
            var info = new PhotonMessageInfo(LocalPlayer, ServerTimestamp, view);
            bool found = false;
            foreach (MonoBehaviour behaviour in view.GetComponents<MonoBehaviour>())
            {
                if (behaviour == null) continue;
                foreach (MethodInfo method in RpcMethods(behaviour.GetType(), methodName))
                {
                    ParameterInfo[] ps = method.GetParameters();
                    object[] args;
                    if (Fits(ps, parameters, ps.Length)) args = parameters;
                    else if (ps.Length == parameters.Length + 1 && ps[ps.Length - 1].ParameterType == typeof(PhotonMessageInfo) && Fits(ps, parameters, parameters.Length))
                        args = parameters.Concat(new object[] { info }).ToArray();
                    else continue;
                    found = true;
                    try { method.Invoke(behaviour, args); }
                    catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
                    break;
                }
            }
            if (!found)
                Debug.LogError("PhotonView with ID " + view.ViewID + " has no (non-static) method \"" + methodName + "\" marked with the [PunRPC](C#) or @PunRPC(JS) property! Args: "
                    + string.Join(", ", parameters.Select(p => p == null ? "null" : p.GetType().Name)));
        }

        static bool Fits(ParameterInfo[] ps, object[] args, int count)
        {
            if (args.Length != count) return false;
            for (int i = 0; i < count; i++)
            {
                Type type = ps[i].ParameterType;
                if (args[i] == null ? type.IsValueType : !type.IsInstanceOfType(args[i])) return false;
            }
            return true;
        }

        static IEnumerable<MethodInfo> RpcMethods(Type type, string name)
        {
            for (Type t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                foreach (MethodInfo m in t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    if (m.Name == name && m.IsDefined(typeof(PunRPC), true)) yield return m;
        }

        // ---- host-facing: other players joining and leaving the stand-in room ----
        public static Player StandInAddPlayer(string nickName)
        {
            // Actor numbers only go up from 2, so a number is never reused after a player is
            // removed. Buffered RPCs are not sent to the new player.
            int actor = nextActorNumber++;
            var player = new Player(nickName, actor, false, "standin-user-" + actor);
            CurrentRoom.Players[actor] = player;
            foreach (IInRoomCallbacks target in InRoomTargets()) target.OnPlayerEnteredRoom(player);
            return player;
        }

        public static void StandInRemovePlayer(Player player)
        {
            if (player == null || player.IsLocal || !CurrentRoom.Players.Remove(player.ActorNumber)) return;
            foreach (IInRoomCallbacks target in InRoomTargets()) target.OnPlayerLeftRoom(player);
        }

        static List<IInRoomCallbacks> InRoomTargets()
        {
            var targets = callbackTargets.OfType<IInRoomCallbacks>().Where(t => !(t is UnityEngine.Object o && o == null)).ToList();
            foreach (var behaviour in UnityEngine.Object.FindObjectsByType<MonoBehaviourPunCallbacks>(FindObjectsSortMode.None))
                if (!targets.Contains(behaviour)) targets.Add(behaviour);
            return targets;
        }
    }

    public class PhotonView : MonoBehaviour
    {
        internal int viewIdField;
        internal int ownerActorNr;
        internal int controllerActorNr;
        internal bool isRuntimeInstantiated;
        internal string prefabName;

        public object[] InstantiationData { get; set; }
        public int CreatorActorNr { get; internal set; }

        public int ViewID
        {
            get
            {
                if (viewIdField == 0)
                {
                    viewIdField = PhotonNetwork.AllocateViewId();
                    PhotonNetwork.RegisterView(this);
                }
                return viewIdField;
            }
            set
            {
                PhotonNetwork.UnregisterView(this);
                viewIdField = value;
                if (value != 0) PhotonNetwork.RegisterView(this);
            }
        }

        void Awake()
        {
            if (ownerActorNr == 0 && !isRuntimeInstantiated) ownerActorNr = controllerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;
            if (viewIdField == 0) viewIdField = PhotonNetwork.AllocateViewId();
            PhotonNetwork.RegisterView(this);
        }

        void OnDestroy() => PhotonNetwork.UnregisterView(this);

        public int OwnerActorNr
        {
            get => ownerActorNr;
            set { ownerActorNr = value; controllerActorNr = value; }
        }
        public int ControllerActorNr
        {
            get => controllerActorNr != 0 ? controllerActorNr : (IsRoomView ? PhotonNetwork.CurrentRoom?.MasterClientId ?? 0 : ownerActorNr);
            set => controllerActorNr = value;
        }
        public bool IsRoomView => ownerActorNr == 0;
        public bool IsSceneView => !isRuntimeInstantiated;
        public Player Owner => PhotonNetwork.CurrentRoom?.GetPlayer(ownerActorNr);
        public Player Controller => PhotonNetwork.CurrentRoom?.GetPlayer(ControllerActorNr);
        public bool AmOwner => ownerActorNr == PhotonNetwork.LocalPlayer.ActorNumber || (IsRoomView && PhotonNetwork.IsMasterClient);
        public bool AmController => ControllerActorNr == PhotonNetwork.LocalPlayer.ActorNumber;
        public bool IsMine => AmController;

        public void TransferOwnership(Player newOwner) => OwnerActorNr = newOwner != null ? newOwner.ActorNumber : 0;
        public void TransferOwnership(int newOwnerId) => OwnerActorNr = newOwnerId;
        /// <summary>
        /// Ownership is granted at once. PUN sends a request to the current owner, and whether it
        /// is granted depends on the view's ownership option.
        /// </summary>
        public void RequestOwnership() => OwnerActorNr = PhotonNetwork.LocalPlayer.ActorNumber;

        public void RPC(string methodName, RpcTarget target, params object[] parameters) =>
            PhotonNetwork.RpcToTarget(this, methodName, target, parameters);
        public void RPC(string methodName, Player targetPlayer, params object[] parameters) =>
            PhotonNetwork.RpcToPlayer(this, methodName, targetPlayer, parameters);

        public static PhotonView Get(Component component) => component == null ? null : component.transform.GetComponentInParent<PhotonView>();
        public static PhotonView Get(GameObject gameObj) => gameObj == null ? null : gameObj.GetComponentInParent<PhotonView>();
        public static PhotonView Find(int viewID) => PhotonNetwork.GetPhotonView(viewID);

        public override string ToString() => string.Format("View {0}{3} on {1} {2}", viewIdField, gameObject != null ? gameObject.name : "GO==null", IsSceneView ? "(scene)" : string.Empty, IsRoomView ? "" : " (owner " + ownerActorNr + ")");
    }

    public class MonoBehaviourPun : MonoBehaviour
    {
        [NonSerialized] PhotonView pvCache;
        public PhotonView photonView
        {
            get
            {
                if (pvCache == null || !transform.IsChildOf(pvCache.transform)) pvCache = PhotonView.Get(this);
                return pvCache;
            }
        }
    }

    // Registers itself for PUN callbacks while enabled, like PUN's.
    public class MonoBehaviourPunCallbacks : MonoBehaviourPun, IConnectionCallbacks, IMatchmakingCallbacks, IInRoomCallbacks
    {
        public virtual void OnEnable() => PhotonNetwork.AddCallbackTarget(this);
        public virtual void OnDisable() => PhotonNetwork.RemoveCallbackTarget(this);

        public virtual void OnConnected() { }
        public virtual void OnConnectedToMaster() { }
        public virtual void OnDisconnected(DisconnectCause cause) { }
        public virtual void OnCreatedRoom() { }
        public virtual void OnCreateRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinedRoom() { }
        public virtual void OnJoinRoomFailed(short returnCode, string message) { }
        public virtual void OnJoinRandomFailed(short returnCode, string message) { }
        public virtual void OnLeftRoom() { }
        public virtual void OnPlayerEnteredRoom(Player newPlayer) { }
        public virtual void OnPlayerLeftRoom(Player otherPlayer) { }
        public virtual void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged) { }
        public virtual void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps) { }
        public virtual void OnMasterClientSwitched(Player newMasterClient) { }
    }
}
