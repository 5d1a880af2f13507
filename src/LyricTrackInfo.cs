/*
 * An immutable record of the track the lyric overlay follows. The constructor stores its six
 * arguments unchanged, and get-only properties expose them, so a receiver can keep the object
 * without its values changing later.
 */
namespace Lyriclib
{
    /// <summary>The track that the lyric overlay follows, as other mods hear of it.</summary>
    public sealed class LyricTrackInfo
    {
        public LyricTrackInfo(string displayName, string audioPath, string lyricPath, bool hasLyrics,
            string title, string artist)
        {
            DisplayName = displayName;
            AudioPath = audioPath;
            LyricPath = lyricPath;
            HasLyrics = hasLyrics;
            Title = title;
            Artist = artist;
        }

        public string DisplayName { get; }
        public string AudioPath { get; }
        public string LyricPath { get; }
        public bool HasLyrics { get; }
        public string Title { get; }
        public string Artist { get; }
    }
}
