using UnityEngine;

/// <summary>
/// A pickup or coin flying to the player who magnetted it; gone when it gets there.
/// </summary>
public class PickupXpMagnet : MonoBehaviour
{
    [SerializeField] private GameObject xpModel;

    [SerializeField] private GameObject healthModel;

    [SerializeField] private float speed = 15f;

    private NetworkedPlayer target;

    /// <summary>
    /// Call this before the first Update, which reads target every frame.
    /// </summary>
    public void Go(Vector3 position, Quaternion rotation, NetworkedPlayer player)
    {
        transform.position = position;
        transform.rotation = rotation;
        target = player;
    }

    public void ShowXp()
    {
        xpModel.SetActive(true);
        healthModel.SetActive(false);
    }

    public void ShowHealth()
    {
        xpModel.SetActive(false);
        healthModel.SetActive(true);
    }

    private void Update()
    {
        transform.position = Vector3.MoveTowards(transform.position, target.transform.position, speed * Time.deltaTime);
        // MoveTowards lands exactly on the target once within one step (speed × deltaTime, 15 ×
        // 0.05 = 0.75), so arrival is caught on that same frame.
        if (Vector3.Distance(transform.position, target.transform.position) < 0.01f)
            Destroy(gameObject);
    }
}
