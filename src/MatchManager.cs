using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Runs the match: starts gameplay in the arena and keeps the XP of players and AI.
/// </summary>
public class MatchManager : Photon.PunBehaviour
{
    private static MatchManager instance;

    /// <summary>
    /// XP of each player, and of each AI by its view ID.
    /// </summary>
    public readonly Dictionary<PhotonPlayer, int> playerXp = new Dictionary<PhotonPlayer, int>();
    public readonly Dictionary<int, int> aiXp = new Dictionary<int, int>();

    public static MatchManager Instance()
    {
        return instance;
    }

    private void Awake()
    {
        instance = this;
    }

    /// <summary>
    /// The gameplay stage begins.
    /// </summary>
    private void Start()
    {
        Arena.Current().Initialize();
    }

    /// <summary>
    /// Gives XP to the AI of the given view, or to the player when there is none.
    /// </summary>
    [PunRPC]
    public void IncrementXP(PhotonPlayer player, int aiPhotonViewId, int multiplier)
    {
        if (aiPhotonViewId >= 0)
            aiXp[aiPhotonViewId] = aiXp.GetValueOrDefault(aiPhotonViewId) + multiplier;
        else
            playerXp[player] = playerXp.GetValueOrDefault(player) + multiplier;
    }
}
