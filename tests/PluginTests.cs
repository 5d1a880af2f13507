/*
 * Starts the whole plugin through Host and checks it end to end: the config it writes, FLAC files
 * registered with CustomBoomboxMusic, LyriclibApi's track and visibility events, showing and
 * hiding the overlay, runtime setting changes and shutdown. Host frames are 0.25 s each.
 * LyriclibApi's events are static, so each handler a test adds is removed in a finally block.
 */
using BepInEx.Configuration;
using CustomBoomboxMusic;
using Lyriclib.Lyrics;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace Lyriclib.Tests;

public class PluginTests
{
    [Fact]
    public void Start_WritesTheConfigAndStartsTheLyricSubsystem()
    {
        using var host = new Host();
        host.Start();

        // The file is named after the plugin GUID. Every section appears although no value was
        // set, because each Bind rewrites the file with all bound entries.
        string config = File.ReadAllText(Path.Combine(host.Root, "config", "Lyriclib.cfg"));
        Assert.Contains("[General]", config);
        Assert.Contains("[1. General]", config);
        Assert.Contains("[4. Font]", config);
        Assert.True(LyriclibLyrics.IsReady);
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void FlacSupport_RegistersTheFlacFilesOfTheMusicFolder_UnlessSwitchedOff(bool enabled)
    {
        using var host = new Host();
        host.Config("[General]\nEnabled = " + (enabled ? "true" : "false") + "\n");
        string flac = Path.Combine(host.MusicDir, "Song.flac");
        File.Copy(Host.Data("stereo16.flac"), flac);

        // When support is switched off in [General], no track is registered at all.
        host.Start(3);

        if (!enabled)
        {
            Assert.Empty(AudioManager.Tracks);
            return;
        }
        AudioFile track = Assert.Single(AudioManager.Tracks);
        Assert.Equal(flac, track.FilePath);
        // stereo16.flac holds 4000 samples per channel at 8000 Hz, hence 0.5 s.
        Assert.Equal(0.5f, track.AudioClip!.length);
        Assert.Equal(2, track.AudioClip.channels);
    }

    [Fact]
    public void FlacSupport_LogsAFailedFileOnce_AndTriesItAgainOnceItChanges()
    {
        using var host = new Host();
        File.Copy(Host.Data("stereo16.flac"), Path.Combine(host.MusicDir, "good.flac"));
        string bad = Host.Write(Path.Combine(host.MusicDir, "bad.flac"), "not flac");
        // ManualLogSource writes to Console, so swapping Console.Out captures the plugin's log;
        // finally restores it even if Start throws.
        TextWriter console = Console.Out;
        var log = new StringWriter();
        Console.SetOut(log);
        try
        {
            // 5 s of frames: three scans of the music folder.
            host.Start(20);
        }
        finally
        {
            Console.SetOut(console);
        }
        // Three scans meet bad.flac, yet its failure is logged only once, with the file name and
        // the decoder's reason.
        Assert.Single(log.ToString().Split('\n'), line => line.Contains("flac track not loaded"));
        Assert.Contains("bad.flac: not a native FLAC stream", log.ToString());

        File.Copy(Host.Data("mono24.flac"), bad, true);
        // The write time is set a minute ahead so it differs from the one seen at the failed
        // attempt; 8 more frames, 2 s, reach a scan that now loads the file.
        File.SetLastWriteTimeUtc(bad, DateTime.UtcNow.AddMinutes(1));
        Host.Frames(8);
        Assert.Equal(2, AudioManager.Tracks.Count);
    }

    [Fact]
    public void PushPlayback_ShowsTheLinesAndRaisesTrackChanged_ClearPlaybackClearsAndRaisesTrackStopped()
    {
        using var host = new Host();
        string audio = host.Track("Song");
        var changed = new List<LyricTrackInfo>();
        var stopped = 0;
        var visibility = new List<bool>();
        Action<LyricTrackInfo> onChanged = changed.Add;
        Action onStopped = () => stopped++;
        Action<bool> onVisibility = visibility.Add;
        LyriclibApi.TrackChanged += onChanged;
        LyriclibApi.TrackStopped += onStopped;
        LyriclibApi.VisibilityChanged += onVisibility;
        try
        {
            host.Start();
            LyriclibLyrics.PushPlayback(audio, 2.5, 30, "Song");
            Host.Frames(1);

            Assert.Equal("second line", LyriclibLyrics.CurrentLine);
            Assert.Equal("third line", LyriclibLyrics.NextLine);
            // TrackChanged fires once for the new track and carries the lrc found beside the
            // audio.
            LyricTrackInfo info = Assert.Single(changed);
            Assert.Equal(("Song", audio, Path.ChangeExtension(audio, ".lrc"), true, "Title", "Artist"),
                (info.DisplayName, info.AudioPath, info.LyricPath, info.HasLyrics, info.Title, info.Artist));

            LyriclibLyrics.ClearPlayback();

            Assert.Equal(string.Empty, LyriclibLyrics.CurrentLine);
            Assert.False(LyriclibLyrics.IsOverlayVisible);
            // stopped >= 1 allows TrackStopped to fire more than once per clear, while visibility
            // must show exactly one show and one hide.
            Assert.True(stopped >= 1);
            Assert.Equal(new[] { true, false }, visibility);

            // A track with no lyric stays hidden, with no show and hide on every frame.
            LyriclibLyrics.PushPlayback(Path.Combine(host.MusicDir, "None.ogg"), 1, 30, "None");
            Host.Frames(3);
            Assert.False(changed[^1].HasLyrics);
            Assert.Equal(new[] { true, false }, visibility);
        }
        finally
        {
            LyriclibApi.TrackChanged -= onChanged;
            LyriclibApi.TrackStopped -= onStopped;
            LyriclibApi.VisibilityChanged -= onVisibility;
        }
    }

    [Fact]
    public void SetVisible_HidesTheOverlayOnce_AndHideWhenNotInGameHidesAStoppedTrackInTheMenu()
    {
        using var host = new Host();
        host.Track("Song");
        var visibility = new List<bool>();
        Action<bool> onVisibility = visibility.Add;
        host.Start();
        AudioSource source = Host.Source("Song");
        Host.Frames(2);
        Assert.True(LyriclibLyrics.IsOverlayVisible);

        LyriclibApi.VisibilityChanged += onVisibility;
        try
        {
            // Hiding deactivates the overlay root and raises VisibilityChanged once, though three
            // frames pass.
            LyriclibLyrics.SetVisible(false);
            Host.Frames(3);
            Assert.False(LyriclibLyrics.IsOverlayVisible);
            Assert.False(Root().activeSelf);
            Assert.Equal(new[] { false }, visibility);

            LyriclibLyrics.SetVisible(true);
            Host.Frames(1);
            Assert.True(Root().activeSelf);
        }
        finally
        {
            LyriclibLyrics.SetVisible(true);
            LyriclibApi.VisibilityChanged -= onVisibility;
        }

        // No round: the menu. A track that still plays stays shown; a stopped one is hidden.
        Object.Destroy(StartOfRound.Instance);
        Host.Frames(1);
        Assert.True(LyriclibLyrics.IsOverlayVisible);
        source.Stop();
        Host.Frames(1);
        Assert.False(LyriclibLyrics.IsOverlayVisible);

        new GameObject("Round").AddComponent<StartOfRound>();
        Host.Frames(1);
        Assert.True(LyriclibLyrics.IsOverlayVisible);
    }

    private static GameObject Root() => Resources.FindObjectsOfTypeAll<GameObject>().Single(o => o.name == "LyriclibOverlay");

    [Fact]
    public void ChangedSettings_AreAppliedOnTheNextTick()
    {
        using var host = new Host();
        string audio = host.Track("Song");
        LyriclibPlugin plugin = host.Start();
        LyriclibLyrics.PushPlayback(audio, 1.5, 30);
        Host.Frames(1);
        Image panel = Resources.FindObjectsOfTypeAll<Image>().Single();
        Assert.False(panel.enabled);

        // Bind on a key the plugin has already bound returns that same entry, so these defaults
        // are ignored. Setting Value changes the plugin's own setting and raises SettingChanged. T
        // must match the plugin's type, because Bind matches entries by type too.
        plugin.Config.Bind("2. Display", "Mode", OverlayMode.HudAboveHotbar, "").Value = OverlayMode.FloatingWindow;
        plugin.Config.Bind("2. Display", "BackgroundOpacity", 0f, "").Value = 0.5f;
        plugin.Config.Bind("2. Display", "FontSize", 30f, "").Value = 40f;
        Host.Frames(1);

        // One frame later, the floating window shows the panel with the new opacity and anchor,
        // and the font size applies to the current line only.
        Assert.True(panel.enabled);
        Assert.Equal(0.5f, panel.color.a);
        Assert.Equal(0.28f, panel.rectTransform.anchorMin.y);
        Assert.Equal(40f, Host.Line("CurrentLine").fontSize);
        Assert.Equal(30f, Host.Line("NextLine").fontSize);
    }

    [Fact]
    public void Shutdown_DestroysTheOverlayAndStopsTheSubsystem()
    {
        using var host = new Host();
        string audio = host.Track("Song");
        LyriclibPlugin plugin = host.Start();
        LyriclibLyrics.PushPlayback(audio, 1.5, 30);
        Host.Frames(1);
        Assert.True(LyriclibLyrics.IsOverlayVisible);

        Object.Destroy(plugin.gameObject);

        // These are checked right after Destroy with no frame in between, so teardown happens when
        // the plugin's GameObject is destroyed, and every text line goes with the overlay.
        Assert.False(LyriclibLyrics.IsReady);
        Assert.False(LyriclibLyrics.IsOverlayVisible);
        Assert.Equal(string.Empty, LyriclibLyrics.CurrentLine);
        Assert.Empty(Resources.FindObjectsOfTypeAll<TextMeshProUGUI>());
    }
}
