using System;
using System.IO;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Lyriclib.Flac;
using Lyriclib.Lyrics;
using UnityEngine;

[assembly: InternalsVisibleTo("Lyriclib.Tests")]

namespace Lyriclib
{
    /// <summary>
    /// What other mods need in order to use the FLAC decoder and to play FLAC
    /// through CustomBoomboxMusic:
    ///
    /// using Lyriclib;
    /// using Lyriclib.Flac;
    /// using UnityEngine;
    ///
    /// FlacAudio audio = LyriclibApi.DecodeFile(path, out string error);
    /// if (audio != null)
    /// {
    ///     AudioClip clip = LyriclibApi.CreateClip(audio, Path.GetFileNameWithoutExtension(path));
    ///     if (LyriclibApi.IsFlacSupportEnabled
    ///         &amp;&amp; LyriclibApi.IsBoomboxAvailable
    ///         &amp;&amp; LyriclibApi.IsInCustomBoomboxMusicFolder(path)
    ///         &amp;&amp; LyriclibApi.TryRegisterTrack(path, clip, LyriclibApi.ComputeTrackCrc(fileBytes), out string registerError))
    ///     {
    ///         // The track is registered.
    ///     }
    /// }
    ///
    /// // All steps in one call
    /// AudioClip clip = LyriclibApi.LoadTrack(path, out string error);
    /// </summary>
    public static class LyriclibApi
    {
        /// <summary>The API version.</summary>
        public const string Version = "1.0.0";

        /// <summary>Whether flac playback is switched on.</summary>
        public static bool IsFlacSupportEnabled => FlacMusicSupport.IsEnabled;

        /// <summary>Whether the CustomBoomboxMusic catalog is ready.</summary>
        public static bool IsBoomboxAvailable => FlacMusicSupport.IsCatalogReady;

        /// <summary>Is the file inside one of the CustomBoomboxMusic music folders.</summary>
        public static bool IsInCustomBoomboxMusicFolder(string path)
        {
            // A null or empty path is turned away here, so the folder check never sees one.
            return !string.IsNullOrEmpty(path) && FlacMusicSupport.IsUnderMusicFolder(path);
        }

        /// <summary>True when the bytes carry the fLaC marker.</summary>
        public static bool IsFlac(byte[] bytes)
        {
            // Only the first four bytes are checked, so a short or truncated file can still pass
            // and fail later in the decoder.
            return bytes != null && bytes.Length >= 4
                && bytes[0] == 'f' && bytes[1] == 'L' && bytes[2] == 'a' && bytes[3] == 'C';
        }

        /// <summary>
        /// Decodes a flac file into pcm samples. Null on failure, with the reason in error.
        /// </summary>
        public static FlacAudio DecodeFile(string path, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(path))
            {
                error = "no path given";
                return null;
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception exception)
            {
                error = "could not read the file: " + exception.Message;
                return null;
            }

            // Read failures and decode failures both come back as null with a reason in error, and
            // no exception escapes this method.
            return Decode(bytes, out error);
        }

        /// <summary>
        /// Decodes flac bytes into pcm samples. Null on failure, with the reason in error.
        /// </summary>
        public static FlacAudio Decode(byte[] bytes, out string error)
        {
            error = null;
            if (bytes == null || bytes.Length == 0)
            {
                error = "no data given";
                return null;
            }

            // The marker is checked before decoding so that other formats get a clear reason
            // instead of a decoder error.
            if (!IsFlac(bytes))
            {
                error = "not a native FLAC stream (the fLaC marker is missing)";
                return null;
            }

            try
            {
                FlacAudio audio = FlacDecoder.Decode(bytes);
                // A stream that parses but yields no samples counts as a failure, so callers never
                // get an empty FlacAudio.
                if (audio == null || audio.Samples == null || audio.Samples.Length == 0)
                {
                    error = "no audio frames decoded";
                    return null;
                }

                return audio;
            }
            catch (Exception exception)
            {
                // Any exception from the decoder, not only FlacException, is turned into an error
                // string here.
                error = exception.Message;
                return null;
            }
        }

        /// <summary>CRC-32 of the file bytes, the key a registered track is kept under.</summary>
        public static uint ComputeTrackCrc(byte[] bytes) => Crc32.Calculate(bytes);

        /// <summary>
        /// Builds a Unity AudioClip from the decoded samples. Unity wants the data
        /// as floats in -1..1, so the integer samples get scaled by the bit depth.
        /// </summary>
        public static AudioClip CreateClip(FlacAudio audio, string clipName)
        {
            if (audio == null) throw new ArgumentNullException(nameof(audio));
            if (audio.Channels <= 0 || audio.SampleRate <= 0 || audio.Samples == null || audio.Samples.Length == 0)
            {
                throw new ArgumentException("the decoded audio is incomplete", nameof(audio));
            }

            // Samples are interleaved, so frames are samples divided by channels; 88200 stereo
            // samples give 44100 frames.
            var frames = audio.Samples.Length / audio.Channels;
            AudioClip clip = AudioClip.Create(
                string.IsNullOrEmpty(clipName) ? "flac" : clipName,
                frames, audio.Channels, audio.SampleRate, false);
            if (clip == null)
            {
                throw new InvalidOperationException("Unity refused to create the AudioClip");
            }

            // The float conversion makes a second full-size copy of the audio, on top of the int
            // samples.
            if (!clip.SetData(audio.ToFloatArray(), 0))
            {
                // The clip already exists at this point, so it is destroyed before throwing;
                // otherwise it would stay behind in Unity.
                UnityEngine.Object.Destroy(clip);
                throw new InvalidOperationException("uploading the PCM data to the clip failed");
            }

            return clip;
        }

        /// <summary>Registers the clip for the file under the track CRC.</summary>
        public static bool TryRegisterTrack(string path, AudioClip clip, uint crc, out string error)
        {
            return FlacMusicSupport.TryRegisterClip(path, crc, clip, out error);
        }

        /// <summary>True while a clip is registered for that track CRC.</summary>
        public static bool IsTrackRegistered(uint crc) => FlacMusicSupport.IsTrackRegistered(crc);

        /// <summary>The lyric overlay moved to another track.</summary>
        public static event Action<LyricTrackInfo> TrackChanged;

        /// <summary>The track stopped and its lyrics were dropped.</summary>
        public static event Action TrackStopped;

        /// <summary>The lyric overlay was shown (true) or hidden (false).</summary>
        public static event Action<bool> VisibilityChanged;

        internal static void RaiseTrackChanged(LyricTrackInfo info) => TrackChanged?.Invoke(info);

        internal static void RaiseTrackStopped() => TrackStopped?.Invoke();

        internal static void RaiseVisibilityChanged(bool visible) => VisibilityChanged?.Invoke(visible);

        /// <summary>Decode, build the clip and register it in one call.</summary>
        public static AudioClip LoadTrack(string path, out string error)
        {
            error = null;
            if (string.IsNullOrEmpty(path))
            {
                error = "no path given";
                return null;
            }

            byte[] bytes;
            try
            {
                bytes = File.ReadAllBytes(path);
            }
            catch (Exception exception)
            {
                error = "could not read the file: " + exception.Message;
                return null;
            }

            // The same bytes are used both to decode and to compute the CRC, so the file is read
            // only once.
            FlacAudio audio = Decode(bytes, out error);
            if (audio == null)
            {
                return null;
            }

            AudioClip clip;
            try
            {
                clip = CreateClip(audio, Path.GetFileNameWithoutExtension(path));
            }
            catch (Exception exception)
            {
                error = exception.Message;
                return null;
            }

            // The CRC of the whole file is the registration key, so byte-identical files map to
            // the same track.
            if (!TryRegisterTrack(path, clip, ComputeTrackCrc(bytes), out error))
            {
                // A clip that could not be registered is destroyed, so a failed load leaves
                // nothing behind.
                UnityEngine.Object.Destroy(clip);
                return null;
            }

            return clip;
        }
    }

    /// <summary>
    /// Plugin entry point: binds the config, hands it to the flac music support and
    /// the lyric subsystem and ticks both every frame.
    /// </summary>
    [BepInPlugin("Lyriclib", "Lyriclib", "1.0.0")]
    public sealed class LyriclibPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Set in Awake and never cleared.
        /// </summary>
        internal static LyriclibPlugin Instance;
        internal static ManualLogSource Log;

        private ConfigEntry<bool> _enabled;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            _enabled = Config.Bind("General", "Enabled", true,
                "Decode the .flac tracks in your CustomBoomboxMusic folders with "
                + "Lyriclib's own FLAC decoder and register them with CustomBoomboxMusic "
                + "(every other format is still loaded by CustomBoomboxMusic itself). Turn "
                + "this off and flac files are skipped, which is CustomBoomboxMusic's "
                + "stock behaviour. Temporary shim: it will be removed as soon as "
                + "CustomBoomboxMusic supports flac playback on its own.");

            // Initialize runs after the config is bound, so the support always receives a live
            // entry.
            FlacMusicSupport.Initialize(_enabled, Logger);
            LyriclibLyrics.Initialize(Logger, Config, Path.GetDirectoryName(typeof(LyriclibPlugin).Assembly.Location));

            Logger.LogInfo("Lyriclib 1.0.0 loaded: flac playback for "
                + "CustomBoomboxMusic, plus the shared Lyriclib API.");
        }

        private void Update()
        {
            // Until Initialize has created an instance, Update does nothing.
            FlacMusicSupport support = FlacMusicSupport.Instance;
            if (support != null)
            {
                support.Tick();
            }
            LyriclibLyrics.Tick(Time.deltaTime);
        }

        private void OnDestroy()
        {
            LyriclibLyrics.Shutdown();
        }
    }
}
