using UnityEngine;

/// <summary>
/// A pickup of the arena's XP grid, giving XP or health; the master client turns it on and off.
/// </summary>
public class PickupXP : MonoBehaviour
{
    public enum State
    {
        OFF = 0,
        XP,
        HEALTH
    }

    [SerializeField] private GameObject xpModel;

    [SerializeField] private GameObject healthModel;

    [HideInInspector] public int xInd;
    [HideInInspector] public int zInd;
    [HideInInspector] public State state = State.OFF;

    /// <summary>
    /// Shows the pickup with the model of its state, or hides it when off.
    /// </summary>
    public void SetState(State newState)
    {
        state = newState;
        gameObject.SetActive(state != State.OFF);
        xpModel.SetActive(state == State.XP);
        healthModel.SetActive(state == State.HEALTH);
    }

    /// <summary>
    /// Spins with all the arena's pickups.
    /// </summary>
    private void Update()
    {
        transform.rotation = Arena.Current().pickupRotation;
    }

    /// <summary>
    /// The local player picking this up asks the master client for it.
    /// </summary>
    private void OnTriggerEnter(Collider other)
    {
        NetworkedPlayer player = other.GetComponent<NetworkedPlayer>();
        if (player != null && player.photonView.isMine)
        {
            Arena.Current().photonView.RPC("PickUpXp", PhotonTargets.MasterClient, xInd, zInd, PhotonNetwork.player, -1, 1, player.photonView.viewID, false);
        }
    }
}
