// Stand-in for Unity's audio (AudioSource, AudioClip): no sound is made; a source keeps its clip and volume, and
// plays a clip for the clip's length of game time, as the game's music loop reads isPlaying; what it plays one-shot
// is kept in a list (with the volume it had then), so what was played can be read back.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>A blank named clip: silence of a given length.</summary>
    public sealed class AudioClip : Object
    {
        /// <summary>Its length in seconds; a blank clip whose asset gives none stands for a minute of silence.</summary>
        internal float length = 60f;

        internal AudioClip() { }
    }

    public sealed class AudioSource : Behaviour
    {
        float _volume = 1f;
        float startedAt;
        bool playing;

        public AudioClip clip { get; set; }
        public float volume { get => _volume; set => _volume = Mathf.Clamp01(value); }

        /// <summary>True from Play until the clip's length has passed (or Stop).</summary>
        public bool isPlaying => playing && clip != null && isActiveAndEnabled && Time.time - startedAt < clip.length;

        public void Play()
        {
            playing = true;
            startedAt = Time.time;
        }

        public void Stop() => playing = false;

        /// <summary>The clips played one-shot, each with the source's volume when it played.</summary>
        public List<(AudioClip clip, float volume)> oneShots { get; } = new List<(AudioClip clip, float volume)>();

        /// <summary>Plays a clip over whatever this source plays, at the source's volume; the source's own clip plays on.</summary>
        public void PlayOneShot(AudioClip clip)
        {
            if (clip == null) { Debug.LogWarning("PlayOneShot was called with a null AudioClip."); return; }
            oneShots.Add((clip, volume));
        }
    }

    public static class Caching
    {
        /// <summary>Deletes the downloaded-content cache under persistentDataPath; false when it could not.</summary>
        public static bool ClearCache()
        {
            var dir = System.IO.Path.Combine(Application.persistentDataPath, "Cache");
            try
            {
                if (System.IO.Directory.Exists(dir)) System.IO.Directory.Delete(dir, true);
                return true;
            }
            catch (System.IO.IOException) { return false; }
            catch (System.UnauthorizedAccessException) { return false; }
        }
    }
}
