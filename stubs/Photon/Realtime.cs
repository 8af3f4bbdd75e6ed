// Stand-in for Photon Realtime and ExitGames.Client.Photon: players, the room, events and callback interfaces (see README.md, "Stand-ins").
using System;
using System.Collections.Generic;
using System.Linq;
using ExitGames.Client.Photon;
using Photon.Pun;

namespace ExitGames.Client.Photon
{
    // Photon's Hashtable: a missing key reads as null.
    public class Hashtable : Dictionary<object, object>
    {
        public Hashtable() { }
        public Hashtable(int x) : base(x) { }
        public new object this[object key]
        {
            get => TryGetValue(key, out object value) ? value : null;
            set => base[key] = value;
        }
        public object Clone() => new Hashtable().Merge(this);
        internal Hashtable Merge(IDictionary<object, object> other)
        {
            foreach (var pair in other) base[pair.Key] = pair.Value;
            return this;
        }
        public override string ToString() => "{" + string.Join(", ", this.Select(p => "(" + p.Key?.GetType().Name + ")" + p.Key + "=(" + p.Value?.GetType().Name + ")" + p.Value)) + "}";
    }

    public enum DeliveryMode { Unreliable = 0, Reliable = 1, UnreliableUnsequenced = 2, ReliableUnsequenced = 3 }

    public struct SendOptions
    {
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
        public static readonly SendOptions SendUnreliable = new SendOptions { Reliability = false };
        public DeliveryMode DeliveryMode;
        public bool Encrypt;
        public byte Channel;
        public bool Reliability
        {
            get => DeliveryMode == DeliveryMode.Reliable;
            set => DeliveryMode = value ? DeliveryMode.Reliable : DeliveryMode.Unreliable;
        }
    }

    public class EventData
    {
        public byte Code;
        public int Sender { get; internal set; }
        public object CustomData { get; internal set; }
        public Dictionary<byte, object> Parameters { get; } = new Dictionary<byte, object>();
        public override string ToString() => "Event " + Code + " from " + Sender;
    }
}

namespace ExitGames.Client.Photon.StructWrapping
{
    public static class StructWrapperUtility
    {
        public static T Unwrap<T>(this object obj) => (T)obj;
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public bool IsLocal { get; }
        public string NickName { get; set; }
        public string UserId { get; internal set; }
        public bool IsInactive { get; internal set; }
        public object TagObject;
        public Hashtable CustomProperties { get; set; } = new Hashtable();
        public bool IsMasterClient => PhotonNetwork.CurrentRoom != null && PhotonNetwork.CurrentRoom.MasterClientId == ActorNumber;

        internal Player(string nickName, int actorNumber, bool isLocal, string userId)
        {
            NickName = nickName;
            ActorNumber = actorNumber;
            IsLocal = isLocal;
            UserId = userId;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedValues = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            Room.ApplyProperties(CustomProperties, propertiesToSet);
            PhotonNetwork.Dispatch<IInRoomCallbacks>(t => t.OnPlayerPropertiesUpdate(this, propertiesToSet));
            return true;
        }

        public Player Get(int id) => PhotonNetwork.CurrentRoom?.GetPlayer(id);
        public override bool Equals(object p) => p is Player other && other.ActorNumber == ActorNumber;
        public override int GetHashCode() => ActorNumber;
        public override string ToString() => "#" + ActorNumber.ToString("00") + " '" + NickName + "'";
    }

    public class Room
    {
        public string Name { get; }
        public Dictionary<int, Player> Players { get; } = new Dictionary<int, Player>();
        public int PlayerCount => Players.Count;
        public int MaxPlayers { get; set; } = 4;
        public bool IsOpen { get; set; } = true;
        public bool IsVisible { get; set; } = true;
        public bool IsOffline { get; internal set; }
        public int MasterClientId { get; internal set; }
        public Hashtable CustomProperties { get; } = new Hashtable();

        internal Room(string name) { Name = name; }

        public Player GetPlayer(int id, bool findMaster = false)
        {
            if (findMaster && id == 0) id = MasterClientId;
            return Players.TryGetValue(id, out Player p) ? p : null;
        }

        public bool SetCustomProperties(Hashtable propertiesToSet, Hashtable expectedProperties = null, WebFlags webFlags = null)
        {
            if (propertiesToSet == null || propertiesToSet.Count == 0) return false;
            ApplyProperties(CustomProperties, propertiesToSet);
            PhotonNetwork.Dispatch<IInRoomCallbacks>(t => t.OnRoomPropertiesUpdate(propertiesToSet));
            return true;
        }

        // A null value removes the key, as on the server.
        internal static void ApplyProperties(Hashtable target, Hashtable changes)
        {
            foreach (var pair in changes)
            {
                if (pair.Value == null) target.Remove(pair.Key);
                else target[pair.Key] = pair.Value;
            }
        }

        public override string ToString() => "Room: '" + Name + "' " + (IsVisible ? "visible" : "hidden") + "," + (IsOpen ? "open" : "closed") + " " + MaxPlayers + "/" + PlayerCount + " players.";
    }

    public class WebFlags
    {
        public byte HttpForward;
        public WebFlags(byte webhookFlags) { HttpForward = webhookFlags; }
    }

    public class AuthenticationValues
    {
        public string UserId { get; set; }
        public AuthenticationValues() { }
        public AuthenticationValues(string userId) { UserId = userId; }
    }

    public enum ReceiverGroup : byte { Others = 0, All = 1, MasterClient = 2 }
    public enum EventCaching : byte { DoNotCache = 0, AddToRoomCache = 4, AddToRoomCacheGlobal = 5, RemoveFromRoomCache = 6, RemoveFromRoomCacheForActorsLeft = 7 }

    public class RaiseEventOptions
    {
        public static readonly RaiseEventOptions Default = new RaiseEventOptions();
        public EventCaching CachingOption;
        public byte InterestGroup;
        public int[] TargetActors;
        public ReceiverGroup Receivers;
        public byte SequenceChannel;
    }

    public enum ClientState
    {
        PeerCreated, Authenticating, Authenticated, JoiningLobby, JoinedLobby, DisconnectingFromMasterServer,
        ConnectingToGameServer, ConnectedToGameServer, Joining, Joined, Leaving, DisconnectingFromGameServer,
        ConnectingToMasterServer, Disconnecting, Disconnected, ConnectedToMasterServer, ConnectingToNameServer,
        ConnectedToNameServer, DisconnectingFromNameServer, ConnectWithFallbackProtocol
    }

    public enum DisconnectCause
    {
        None, ExceptionOnConnect, Exception, ServerTimeout, ClientTimeout, DisconnectByServerLogic,
        DisconnectByServerReasonUnknown, InvalidAuthentication, CustomAuthenticationFailed, AuthenticationTicketExpired,
        MaxCcuReached, InvalidRegion, OperationNotAllowedInCurrentState, DisconnectByClientLogic
    }

    public interface IOnEventCallback
    {
        void OnEvent(EventData photonEvent);
    }

    public interface IConnectionCallbacks
    {
        void OnConnected();
        void OnConnectedToMaster();
        void OnDisconnected(DisconnectCause cause);
    }

    public interface IMatchmakingCallbacks
    {
        void OnCreatedRoom();
        void OnCreateRoomFailed(short returnCode, string message);
        void OnJoinedRoom();
        void OnJoinRoomFailed(short returnCode, string message);
        void OnJoinRandomFailed(short returnCode, string message);
        void OnLeftRoom();
    }

    public interface IInRoomCallbacks
    {
        void OnPlayerEnteredRoom(Player newPlayer);
        void OnPlayerLeftRoom(Player otherPlayer);
        void OnRoomPropertiesUpdate(Hashtable propertiesThatChanged);
        void OnPlayerPropertiesUpdate(Player targetPlayer, Hashtable changedProps);
        void OnMasterClientSwitched(Player newMasterClient);
    }
}
