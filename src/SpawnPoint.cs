using UnityEngine;

/// <summary>
/// A place where players spawn; locked for a while after each spawn so that no two players spawn on top of each other.
/// </summary>
public class SpawnPoint : MonoBehaviour
{
    [SerializeField] private float lockTime = 5f;

    private float lockedUntil;

    /// <summary>
    /// Locks the point for a spawn; false if it is already locked.
    /// </summary>
    public bool Reserve()
    {
        if (Time.time < lockedUntil)
            return false;

        DoSpawn();
        return true;
    }

    /// <summary>
    /// Locks the point, as a player spawns on it.
    /// </summary>
    public void DoSpawn()
    {
        lockedUntil = Time.time + lockTime;
    }

    public Quaternion Rotation()
    {
        return transform.rotation;
    }
}
