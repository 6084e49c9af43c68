using UnityEngine;

/// <summary>
/// An area of the arena whose footsteps sound on a surface of its own.
/// </summary>
public class FootstepZone : MonoBehaviour
{
    /// <summary>
    /// The surface footsteps sound on outside any zone; set by the arena.
    /// </summary>
    public static SurfaceType defaultSurface;
}
