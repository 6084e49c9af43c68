/// <summary>
/// Sounds of the game; each one's clip is loaded from Resources by its name.
/// </summary>
public enum GameSound
{
    Gameplay_Pickup_XP_Spawn,
    Gameplay_Pickup_Health_Spawn
}
