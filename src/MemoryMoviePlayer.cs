/*
 * Plays one movie file into a RawImage, with a play/pause button and a status line. Configure must
 * run once: it adds a VideoPlayer, subscribes Ready, Failed and Ended, and starts preparation.
 * Ready binds the texture and starts playback. Update shows elapsed and total time, or gives up
 * after 20 seconds of unprepared loading. OnDestroy unsubscribes and stops the player.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Video;

namespace Zalmevel.CentralHub
{
    public sealed class MemoryMoviePlayer : MonoBehaviour
    {
        RawImage picture;
        Text status, playLabel;
        Button play;
        float started;
        public VideoPlayer Player { get; private set; }

        public void Configure(string path, RawImage image, Text message, Button playButton)
        {
            // The button stays disabled until Ready runs, so it cannot toggle a player that is not
            // prepared.
            picture = image; status = message; play = playButton; playLabel = play.GetComponentInChildren<Text>(); play.interactable = false;
            Player = gameObject.AddComponent<VideoPlayer>();
            // Builds the URL with Uri, so the path must be absolute; the Uri constructor throws on
            // a relative path.
            Player.playOnAwake = false; Player.source = VideoSource.Url; Player.url = new Uri(path).AbsoluteUri;
            // In APIOnly mode, frames are exposed only through player.texture, which Ready assigns
            // to the RawImage.
            Player.renderMode = VideoRenderMode.APIOnly; Player.audioOutputMode = VideoAudioOutputMode.Direct; Player.isLooping = false;
            Player.prepareCompleted += Ready; Player.errorReceived += Failed; Player.loopPointReached += Ended;
            started = Time.unscaledTime; Player.Prepare();
            play.onClick.AddListener(() =>
            {
                if (Player.isPlaying) { Player.Pause(); playLabel.text = "▶ Resume"; }
                else { Player.Play(); playLabel.text = "Ⅱ Pause"; }
            });
        }

        void Ready(VideoPlayer player)
        {
            picture.texture = player.texture;
            var fitter = picture.gameObject.AddComponent<AspectRatioFitter>();
            fitter.aspectMode = AspectRatioFitter.AspectMode.FitInParent;
            // Max(1, height) avoids dividing by zero before the video reports its size.
            fitter.aspectRatio = player.width / Mathf.Max(1f, player.height);
            play.interactable = true; player.Play(); playLabel.text = "Ⅱ Pause";
        }

        void Failed(VideoPlayer player, string error) { player.Stop(); play.interactable = false; status.text = "This movie cannot play here. Try an H.264 MP4.";
        }

        void Ended(VideoPlayer player) { playLabel.text = "▶ Replay"; }
        void Update()
        {
            if (Player == null) return;
            // The timeout fires only while the status still reads exactly the loading text, so a
            // message written by Failed is not overwritten.
            if (Player.isPrepared) status.text = Clock(Player.time) + " / " + Clock(Player.length);
            else if (!play.interactable && Time.unscaledTime - started > 20f && status.text == "Loading movie…")
            {
                Player.Stop();
                status.text = "Movie preparation timed out. Close and try again.";
            }
        }

        /// <summary>
        /// Formats whole seconds as m:ss, e.g. 125.7 becomes "2:05"; non-finite lengths show
        /// "0:00".
        /// </summary>
        static string Clock(double value) { if (double.IsNaN(value) || double.IsInfinity(value)) return "0:00"; int s = Mathf.Max(0, (int)value); return (s / 60) + ":" + (s % 60).ToString("00"); }
        void OnDisable() { if (Player != null) Player.Stop(); }

        void OnDestroy()
        {
            if (Player == null) return;
            Player.prepareCompleted -= Ready; Player.errorReceived -= Failed; Player.loopPointReached -= Ended; Player.Stop();
        }
    }
}
