namespace Lyriclib.Lyrics;

// What is playing now, as PlaybackTracker last saw it.
internal sealed class PlaybackState
{
    public bool Active;
    public bool Playing;
    public string AudioPath = string.Empty;
    public string DisplayName = string.Empty;
    public double Time;
    public double Duration;
    public string Source = string.Empty;

    /// <summary>
    /// Time and position are left out, so a moving playhead is still the same track. Paths and
    /// names ignore case, as LyriclibLyrics.Render compares them.
    /// </summary>
    public bool SameTrack(PlaybackState other)
    {
        return other != null && Active == other.Active
            && string.Equals(AudioPath, other.AudioPath, System.StringComparison.OrdinalIgnoreCase)
            && string.Equals(DisplayName, other.DisplayName, System.StringComparison.OrdinalIgnoreCase);
    }
}
