/// <summary>
/// Perks a player can have.
/// </summary>
public enum PerkType
{
    PLAYER_SPEED,
    PLAYER_HEALTH,
    PLAYER_MAGNET,
    PLAYER_WIDE_VIEW
}
