namespace Lyriclib.Lyrics;

// One catalogued track: its audio file, its lyric file, its display name and its lookup key.
public sealed class TrackEntry
{
    public string AudioPath;
    public string LyricPath;
    public string Name;
    public string Key;
    /// <summary>
    /// An entry with a null or empty LyricPath is never chosen by PlaybackTracker.
    /// </summary>
    public bool HasLyric => !string.IsNullOrEmpty(LyricPath);
}
