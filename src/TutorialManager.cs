using UnityEngine;

/// <summary>
/// Follows the player's progress through the tutorial.
/// </summary>
public class TutorialManager : MonoBehaviour
{
    private static TutorialManager current;

    /// <summary>
    /// How many pickups the local player has picked up.
    /// </summary>
    public int pickups;

    private void Awake()
    {
        current = this;
    }

    public static TutorialManager Current()
    {
        return current;
    }

    public void PlayerPickedUp()
    {
        pickups++;
    }
}
