// Stand-in for UnityEngine.Video (VideoPlayer, VideoClip): nothing is decoded or shown. Prepare makes the player
// ready on the next frame when it has a clip; Play prepares if needed and raises `started` on the next frame, as
// Unity does once the first frame is out.
using System;

namespace UnityEngine.Video
{
    /// <summary>A blank named video.</summary>
    public sealed class VideoClip : Object
    {
        internal VideoClip() { }
    }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);

        bool preparing, playing;

        public VideoClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool waitForFirstFrame { get; set; } = true;
        public bool skipOnDrop { get; set; } = true;
        public bool isLooping { get; set; }
        public bool isPrepared { get; private set; }
        public long frame { get; set; } = -1;

        public event EventHandler started;

        public void Prepare()
        {
            if (isPrepared || preparing || clip == null) return;
            preparing = true;
            PlayerLoop.Post(() =>
            {
                preparing = false;
                if (this == null || clip == null) return;
                isPrepared = true;
            });
        }

        public void Play()
        {
            if (playing || clip == null) return;
            playing = true;
            Prepare();
            PlayerLoop.Post(() =>
            {
                if (this == null || !playing) return;
                isPrepared = true;
                if (frame < 0) frame = 0;
                started?.Invoke(this);
            });
        }

        void OnEnable()
        {
            if (playOnAwake) Play();
        }
    }
}
