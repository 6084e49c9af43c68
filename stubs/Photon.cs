// Stand-in for Photon PUN (classic API): one process, one room. RPCs meant for the local player run at once;
// those for other players are recorded. Calls marked "start" let example/ play the network's part.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

[AttributeUsage(AttributeTargets.Method)]
public sealed class PunRPC : Attribute { }

public enum PhotonTargets { All, MasterClient }

public class PhotonPlayer
{
    public readonly int ID;

    public PhotonPlayer(int id)
    {
        ID = id;
    }
}

/// <summary>An RPC sent to another player.</summary>
public record SentRpc(PhotonPlayer player, string method, object[] args);

public class PhotonView : MonoBehaviour
{
    internal static readonly Dictionary<int, PhotonView> views = new Dictionary<int, PhotonView>();
    private static int lastViewID;

    public int viewID;
    public PhotonPlayer owner;
    public bool isMine => owner == PhotonNetwork.player;

    private void Awake()
    {
        viewID = ++lastViewID;
        views[viewID] = this;
    }

    public static PhotonView Find(int viewID)
    {
        return views.TryGetValue(viewID, out PhotonView view) ? view : null;
    }

    public void RPC(string methodName, PhotonTargets target, params object[] parameters)
    {
        foreach (PhotonPlayer player in PhotonNetwork.playerList)
            if (target == PhotonTargets.All || player == PhotonNetwork.masterClient)
                RPC(methodName, player, parameters);
    }

    public void RPC(string methodName, PhotonPlayer targetPlayer, params object[] parameters)
    {
        if (targetPlayer == PhotonNetwork.player)
            Receive(methodName, parameters);
        else
            PhotonNetwork.sent.Add(new SentRpc(targetPlayer, methodName, parameters));
    }

    /// <summary>Start: an RPC arriving for this view, run on the [PunRPC] method of that name.</summary>
    public void Receive(string methodName, params object[] parameters)
    {
        foreach (MonoBehaviour b in gameObject.components.OfType<MonoBehaviour>().ToArray())
        {
            MethodInfo method = Engine.Method(b.GetType(), methodName, parameters.Length);
            if (method != null && method.IsDefined(typeof(PunRPC)))
                method.Invoke(b, BindingFlags.DoNotWrapExceptions, null, parameters, null);
        }
    }
}

namespace Photon
{
    public class PunBehaviour : MonoBehaviour
    {
        public PhotonView photonView => GetComponent<PhotonView>();

        public virtual void OnPhotonPlayerConnected(PhotonPlayer newPlayer) { }

        public virtual void OnPhotonPlayerDisconnected(PhotonPlayer otherPlayer) { }
    }
}

public static class PhotonNetwork
{
    private static readonly List<PhotonPlayer> players = new List<PhotonPlayer>();

    /// <summary>Start: the RPCs sent to other players.</summary>
    public static readonly List<SentRpc> sent = new List<SentRpc>();

    public static PhotonPlayer player { get; private set; }

    /// <summary>Settable by the start, to play a room whose master is another player.</summary>
    public static PhotonPlayer masterClient;

    public static PhotonPlayer[] playerList => players.ToArray();
    public static bool isMasterClient => masterClient == player;
    public static double time => Time.time;

    static PhotonNetwork()
    {
        NewRoom();
    }

    /// <summary>Start: a new room holding only the local player, its master.</summary>
    public static void NewRoom()
    {
        players.Clear();
        sent.Clear();
        PhotonView.views.Clear();
        player = masterClient = new PhotonPlayer(1);
        players.Add(player);
    }

    /// <summary>Start: another player joins.</summary>
    public static PhotonPlayer Join()
    {
        PhotonPlayer newPlayer = new PhotonPlayer(players.Max(p => p.ID) + 1);
        players.Add(newPlayer);
        Engine.Broadcast("OnPhotonPlayerConnected", newPlayer);
        return newPlayer;
    }

    /// <summary>Start: another player leaves; when it was master, the next player becomes master.</summary>
    public static void Leave(PhotonPlayer otherPlayer)
    {
        players.Remove(otherPlayer);
        Engine.Broadcast("OnPhotonPlayerDisconnected", otherPlayer);
        if (otherPlayer == masterClient)
        {
            masterClient = players[0];
            Engine.Broadcast("OnMasterClientSwitched", masterClient);
        }
    }

    public static void SendOutgoingCommands() { }

    /// <summary>Instantiates a prefab from Resources, owned by the local player.</summary>
    public static GameObject Instantiate(string prefabName, Vector3 position, Quaternion rotation, byte group)
    {
        GameObject go = UnityEngine.Object.Instantiate(Resources.Load<GameObject>(prefabName), position, rotation);
        go.GetComponent<PhotonView>().owner = player;
        return go;
    }
}
