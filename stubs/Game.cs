// Stand-ins for the game's StartOfRound and BoomboxItem and for the CustomBoomboxMusic mod: not
// them, only the shape that Lyriclib finds by reflection. Nothing here loads or plays music.
using System.Collections.Generic;
using UnityEngine;

public sealed class StartOfRound : MonoBehaviour
{
    /// <summary>The running round; null on the title screen.</summary>
    public static StartOfRound? Instance { get; private set; }

    private void Awake() => Instance = this;

    private void OnDestroy() => Instance = null;
}

public sealed class BoomboxItem : MonoBehaviour
{
    public AudioSource? boomboxAudio;
}

namespace CustomBoomboxMusic
{
    public sealed class AudioFile
    {
        public string FilePath { get; set; } = string.Empty;
        public AudioClip? AudioClip { get; set; }
    }

    public static class AudioManager
    {
        /// <summary>The playlist: every track the boombox can play.</summary>
        public static readonly List<AudioFile> Tracks = new();
    }
}
