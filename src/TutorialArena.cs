/// <summary>
/// The arena of the tutorial; its pickups are counted by the TutorialManager.
/// </summary>
public class TutorialArena : Arena
{
}
