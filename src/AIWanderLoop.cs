using UnityEngine;

/// <summary>
/// The loop of points that AI players wander along.
/// </summary>
public class AIWanderLoop : MonoBehaviour
{
}
