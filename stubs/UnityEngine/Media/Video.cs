// Stand-in for UnityEngine.Video.VideoPlayer: there is no video decoder here, so preparing reports an error through errorReceived.

namespace UnityEngine.Video
{
    public enum VideoSource { Url }
    public enum VideoRenderMode { APIOnly }
    public enum VideoAudioOutputMode { Direct }

    public sealed class VideoPlayer : Behaviour
    {
        public delegate void EventHandler(VideoPlayer source);
        public delegate void ErrorEventHandler(VideoPlayer source, string message);

        public event EventHandler prepareCompleted, loopPointReached;
        public event ErrorEventHandler errorReceived;

        bool preparing;
        public bool playOnAwake { get; set; } = true;
        public VideoSource source { get; set; }
        public string url { get; set; }
        public VideoRenderMode renderMode { get; set; }
        public VideoAudioOutputMode audioOutputMode { get; set; }
        public bool isLooping { get; set; }
        /// <summary>
        /// These are fixed values because nothing is ever decoded, so unlike in Unity the player is
        /// never prepared or playing and has no texture or size.
        /// </summary>
        public bool isPrepared => false;
        public bool isPlaying => false;
        public Texture texture => null;
        public uint width => 0;
        public uint height => 0;
        public double time { get; set; }
        public double length => 0;

        /// <summary>Preparation fails on the next frame (as Unity reports decoder errors asynchronously).</summary>
        public void Prepare() => preparing = true;
        public void Play() => preparing = true;
        public void Pause() { }
        public void Stop() => preparing = false;

        void Update()
        {
            if (!preparing) return;
            preparing = false;
            errorReceived?.Invoke(this, "VideoPlayer cannot play " + (url ?? "this clip") + ": no video decoder is available in this player.");
        }
    }
}
