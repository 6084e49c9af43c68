/// <summary>
/// Surfaces that footsteps can sound on.
/// </summary>
public enum SurfaceType
{
    Stone,
    Grass,
    Metal,
    Wood
}
