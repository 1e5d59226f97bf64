// Stand-in for Photon PUN and its realtime client (Photon.Pun, Photon.Realtime,
// ExitGames.Client.Photon), which can't be had here. Plain, one process, no network: the local
// player is in a room (offline single player counts as one) and is or is not the master. What
// reaches the local player is delivered at once; what goes to others is kept in Outbox; what
// another player sends, the host's part hands in with HandIn.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using Photon.Realtime;
using UnityEngine;

namespace ExitGames.Client.Photon
{
    public class EventData
    {
        public byte Code;
        public object CustomData;
        public int Sender;
    }

    public struct SendOptions
    {
        public bool Reliability;
        public static readonly SendOptions SendReliable = new SendOptions { Reliability = true };
    }
}

namespace Photon.Realtime
{
    public class Player
    {
        public int ActorNumber { get; }
        public Player(int actorNumber) { ActorNumber = actorNumber; }
    }

    public class Room
    {
        public string Name { get; }
        public Room(string name) { Name = name; }
    }

    public enum ReceiverGroup { Others, All, MasterClient }

    public class RaiseEventOptions
    {
        public ReceiverGroup Receivers;
    }
}

namespace Photon.Pun
{
    public enum RpcTarget { All, Others, MasterClient }

    [AttributeUsage(AttributeTargets.Method)]
    public class PunRPC : Attribute { }

    public struct PhotonMessageInfo
    {
        public Player Sender;
    }

    public interface IPunPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
    }

    // Something that left this player for others: an event (Code) or an RPC (Method on ViewID).
    public class Sent
    {
        public byte Code;
        public string Method;
        public int ViewID;
        public object Data;
        public string To;
        public override string ToString() => Method != null ? $"RPC {Method} on {ViewID} to {To}" : $"event {Code} to {To}: {Data}";
    }

    public static class PhotonNetwork
    {
        public static bool OfflineMode { get; private set; }
        public static Room CurrentRoom { get; private set; }
        public static Player LocalPlayer { get; private set; } = new Player(1);
        public static Player MasterClient { get; private set; }
        public static Player[] PlayerList { get; private set; } = new Player[0];
        public static bool InRoom => CurrentRoom != null;
        public static bool IsMasterClient => InRoom && MasterClient == LocalPlayer;
        public static IPunPrefabPool PrefabPool { get; set; }
        public static readonly List<Sent> Outbox = new List<Sent>();
        public static event Action<EventData> EventReceived;
        private static int _lastViewId;

        // Host's part: play alone, in an offline room.
        public static void StartOffline()
        {
            OfflineMode = true;
            CurrentRoom = new Room("offline room");
            LocalPlayer = MasterClient = new Player(1);
            PlayerList = new[] { LocalPlayer };
        }

        // Host's part: be one of the actors of a room; the local player is master when its actor
        // number is masterActor.
        public static void JoinRoom(string name, int localActor, int masterActor, params int[] actors)
        {
            OfflineMode = false;
            CurrentRoom = new Room(name);
            PlayerList = actors.Select(a => new Player(a)).ToArray();
            LocalPlayer = PlayerList.First(p => p.ActorNumber == localActor);
            MasterClient = PlayerList.First(p => p.ActorNumber == masterActor);
        }

        // Host's part: what another player sent reaches this one.
        public static void HandIn(EventData photonEvent) => EventReceived?.Invoke(photonEvent);

        public static bool RaiseEvent(byte eventCode, object eventContent, RaiseEventOptions options, SendOptions sendOptions)
        {
            if (!InRoom) return false;
            ReceiverGroup to = options?.Receivers ?? ReceiverGroup.Others;
            if (OthersReceive(to == ReceiverGroup.MasterClient))
                Outbox.Add(new Sent { Code = eventCode, Data = eventContent, To = to.ToString() });
            if (to == ReceiverGroup.All || to == ReceiverGroup.MasterClient && IsMasterClient)
                HandIn(new EventData { Code = eventCode, CustomData = eventContent, Sender = LocalPlayer.ActorNumber });
            return true;
        }

        // Whether a message leaves this player: to the master when that is someone else, else to
        // everyone else in the room.
        internal static bool OthersReceive(bool toMasterOnly) => toMasterOnly ? !IsMasterClient : PlayerList.Length > 1;

        // Through the game's prefab pool: an inactive copy, given view IDs, then activated.
        public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation)
        {
            GameObject go = PrefabPool?.Instantiate(prefabName, position, rotation);
            if (go == null) { Console.WriteLine($"[Error  :    Photon] Failed to Instantiate prefab: {prefabName}."); return null; }
            foreach (PhotonView view in go.transform.GetComponentsInChildren<PhotonView>(true))
                view.ViewID = LocalPlayer.ActorNumber * 1000 + ++_lastViewId;
            go.SetActive(true);
            return go;
        }

        public static void Destroy(GameObject targetGo) => UnityEngine.Object.Destroy(targetGo);
    }

    public class PhotonView : MonoBehaviour
    {
        public int ViewID;

        public static PhotonView Find(int viewID) =>
            UnityEngine.Object.FindObjectsByType<PhotonView>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault(v => v.ViewID == viewID);

        // Runs the named method on this object where the target includes the local player; the
        // rest goes to the outbox.
        public void RPC(string methodName, RpcTarget target, params object[] parameters)
        {
            bool local = target == RpcTarget.All || target == RpcTarget.MasterClient && PhotonNetwork.IsMasterClient;
            if (PhotonNetwork.OthersReceive(target == RpcTarget.MasterClient))
                PhotonNetwork.Outbox.Add(new Sent { Method = methodName, ViewID = ViewID, Data = parameters, To = target.ToString() });
            if (!local) return;
            foreach (MonoBehaviour mb in gameObject.components.OfType<MonoBehaviour>().ToArray())
            {
                MethodInfo m = mb.GetType().GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m == null) continue;
                object[] args = m.GetParameters().Length == parameters.Length + 1
                    ? parameters.Concat(new object[] { new PhotonMessageInfo { Sender = PhotonNetwork.LocalPlayer } }).ToArray()
                    : parameters;
                m.Invoke(mb, args);
            }
        }
    }
}
