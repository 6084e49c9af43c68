using UnityEngine;

/// <summary>
/// Plays the game's sounds.
/// </summary>
public static class SoundManager
{
    /// <summary>
    /// Plays the clip of the given sound at a position in the world.
    /// </summary>
    public static void PlaySoundAt(GameSound sound, Vector3 position)
    {
        AudioClip clip = Resources.Load<AudioClip>("Sounds/" + sound);
        if (clip != null)
            AudioSource.PlayClipAtPoint(clip, position);
    }
}
