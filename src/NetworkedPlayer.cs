using UnityEngine;

/// <summary>
/// A player in the arena, over the network.
/// </summary>
public class NetworkedPlayer : Photon.PunBehaviour
{
    public bool isDead;

    //Not alive until it has spawned.
    private double aliveFrom = double.MaxValue;

    /// <summary>
    /// Creates the local player over the network and asks the master client where it spawns.
    /// </summary>
    public static NetworkedPlayer Create()
    {
        NetworkedPlayer player = PhotonNetwork.Instantiate("Prefabs/Players/NetworkedPlayer", Vector3.zero, Quaternion.identity, 0).GetComponent<NetworkedPlayer>();
        Arena.Current().photonView.RPC("RequestSpawn", PhotonTargets.MasterClient, player.photonView.viewID);
        return player;
    }

    /// <summary>
    /// Moves the player to its spawn point, alive after the delay from when the master client sent it; the owner locks the point on all clients.
    /// </summary>
    [PunRPC]
    public void SetSpawn(int spawnPointIndex, Vector3 position, Quaternion rotation, double delay, double sentTime)
    {
        transform.position = position;
        transform.rotation = rotation;
        aliveFrom = sentTime + delay;

        if (photonView.isMine)
            Arena.Current().photonView.RPC("UseSpawn", PhotonTargets.All, spawnPointIndex);
    }

    public bool IsAlive()
    {
        return PhotonNetwork.time >= aliveFrom;
    }
}
