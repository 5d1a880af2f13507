/*
 * Drives the lyric subsystem through Host, where each frame advances time by 0.25 s, so 7 frames
 * put the playhead at 1.75 s. The tests check what LyriclibLyrics reports and what the overlay's
 * text lines show. Other tests call LyricDocument, TrackCatalog, LyricOverlay and FontProvider
 * directly. The karaoke sweep colours the sung part of a line #FFD24AFF and the rest white.
 */
using Lyriclib.Lyrics;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace Lyriclib.Tests;

public class LyricsTests
{
    [Fact]
    public void Boombox_PlayingACataloguedTrack_ShowsTitleSweptCurrentLineAndNextLine()
    {
        using var host = new Host();
        host.Config("[2. Display]\nShowTrackTitle = true\n[3. Karaoke]\nSyncOffsetSeconds = -0.5\n");
        host.Track("Song");
        host.Start();
        Host.Source("Song");

        Host.Frames(7);

        // The playhead is at 1.75 s; an offset of -0.5 shows the lyrics earlier, at 2.25 s: a
        // quarter of "second line".
        Assert.Equal(2.25, LyriclibLyrics.PlaybackTime);
        Assert.Equal("second line", LyriclibLyrics.CurrentLine);
        Assert.Equal("third line", LyriclibLyrics.NextLine);
        Assert.Equal("Artist - Title", Host.Line("Title").text);
        // The sweep colours whole characters only: a quarter of the 11 characters in "second line"
        // is 2.75, so only 2, "se", are coloured.
        Assert.Equal("<color=#FFD24AFF>se</color><color=#FFFFFFFF>cond line</color>", Host.Line("CurrentLine").text);
        Assert.Equal("third line", Host.Line("NextLine").text);
    }

    [Fact]
    public void SharedLyricFolder_ServesATrackWithNoLrcBesideIt()
    {
        using var host = new Host();
        host.Config("[1. General]\nSharedLyricFolder = lyrics\n");
        string lyrics = Path.Combine(host.Root, "lyrics");
        Host.Write(Path.Combine(lyrics, "Song.lrc"), "[00:00.50]shared line\n");
        host.Track("Song", lrc: null);
        host.Start();
        Host.Source("Song");

        Host.Frames(4);

        // With no Song.lrc beside the audio, the relative SharedLyricFolder value lyrics is looked
        // up under host.Root.
        Assert.Equal("shared line", LyriclibLyrics.CurrentLine);
        Assert.Equal(Path.Combine(lyrics, "Song.lrc"), LyriclibLyrics.CurrentLyricPath);
        // An .lrc beside the audio comes first.
        string beside = Host.Write(Path.Combine(host.MusicDir, "Song.lrc"), "");
        Assert.Equal(beside, TrackCatalog.ResolveLyric(Path.Combine(host.MusicDir, "Song.mp3"), lyrics));
    }

    [Fact]
    public void WithoutABoombox_ThePlayingSceneSourceWithACataloguedClipIsFound()
    {
        using var host = new Host();
        host.Track("Song");
        host.Track("Other", "[00:00.10]other line\n");
        host.Start();
        Host.Source("Other", boombox: false, play: false);
        // Clip names are matched ignoring case.
        Host.Source("SONG", boombox: false);
        Host.Source("Unknown", boombox: false);

        // Other is catalogued but not playing, and Unknown plays but is not catalogued, so only
        // the SONG source qualifies; at 1.75 s it is on its first line.
        Host.Frames(7);

        Assert.Equal("Song", LyriclibLyrics.CurrentTrackName);
        Assert.Equal("first line", LyriclibLyrics.CurrentLine);
    }

    [Fact]
    public void ReloadCatalog_PicksUpANewTrackAndAnEditedLrc()
    {
        using var host = new Host();
        host.Start();
        string lrc = Path.ChangeExtension(host.Track("Song"), ".lrc");
        Host.Source("Song");
        Host.Frames(2);
        // Song was written after Start, so the catalog built at Start lacks it until ReloadCatalog
        // rescans.
        Assert.Equal(string.Empty, LyriclibLyrics.CurrentTrackName);

        LyriclibLyrics.ReloadCatalog();
        Host.Frames(2);
        Assert.Equal("first line", LyriclibLyrics.CurrentLine);

        // A reload also rereads edited lrc text. By then 5 frames, 1.25 s, have played, which is
        // past the new line at 1 s.
        Host.Write(lrc, "[00:01.00]edited line\n");
        LyriclibLyrics.ReloadCatalog();
        Host.Frames(1);
        Assert.Equal("edited line", LyriclibLyrics.CurrentLine);
    }

    [Fact]
    public void WordTiming_DrivesTheSweepByCharactersSung()
    {
        using var host = new Host();
        string audio = host.Track("Song", "[00:10.00]<00:10.00>ab<00:11.00>cde<00:13.00>\n");
        host.Start();

        // At 12 s "ab" is sung and "cde" is half way: (2 + 1.5) / 5 = 0.7 of the line, 3 characters.
        LyriclibLyrics.PushPlayback(audio, 11.75, 30);
        // The pushed time moves on with the frame: 11.75 + 0.25 = 12 s.
        Host.Frames(1);

        Assert.Equal("<color=#FFD24AFF>abc</color><color=#FFFFFFFF>de</color>", Host.Line("CurrentLine").text);
    }

    [Fact]
    public void Parse_GivesALineForEachTimeTag_WordsWithoutTags_AndEnds()
    {
        LyricDocument doc = LyricDocument.Parse("x.lrc",
            "[ti:T]\r\n[offset:100]\r\n[00:20.00][00:05.5]<00:05.50>la <00:06.000>la<00:07.00>\r\n[00:08]\r\n[01:00.25]end\r\n");

        Assert.Equal("T", doc.Title);
        // Two time tags on one line make two lines, sorted by time, and the [offset:100] tag
        // leaves these times as written.
        Assert.Equal(new[] { 5.5, 8, 20, 60.25 }, doc.Lines.Select(l => l.Time));
        Assert.Equal(new[] { "la la", "", "la la", "end" }, doc.Lines.Select(l => l.Text));
        // A line ends at its last word tag (7), or else at the next line (20). The copy at 20
        // keeps the word span 7 − 5.5 = 1.5 and ends at 21.5, and the untagged last line ends 5 s
        // after its start.
        Assert.Equal(new[] { 7, 20, 21.5, 65.25 }, doc.Lines.Select(l => l.DisplayEnd));
        Assert.Equal(new[] { 20, 20.5 }, doc.Lines[2].Words.Select(w => w.Time));
        Assert.False(doc.Lines[1].HasWordTiming);

        Assert.Equal(-1, doc.IndexAt(5.4));
        Assert.Equal(0, doc.IndexAt(5.5));
        Assert.Equal(3, doc.IndexAt(999));
        // LineProgress is the share of time from Time to DisplayEnd, not of characters: (5.875 −
        // 5.5) / (7 − 5.5) = 0.25. It stops at 1 past the end, and IndexAt above holds the last
        // line there.
        Assert.Equal(0.25, doc.LineProgress(0, 5.875));
        Assert.Equal(1, doc.LineProgress(3, 999));
    }

    [Fact]
    public void UpdateView_LeavesOutAnEmptyTitle_TheNextLineWhenOff_AndTheSweepWithoutKaraoke()
    {
        LyricOverlay.EnsureBuilt(null, 30f, 1);
        try
        {
            // Even at progress 0.5, the current line gets a single white run, because karaoke is
            // off.
            LyricOverlay.UpdateView("", "line", "next", 0.5f, false, false);

            Assert.False(Host.Line("Title").gameObject.activeSelf);
            Assert.False(Host.Line("NextLine").gameObject.activeSelf);
            Assert.Equal("<color=#FFFFFFFF>line</color>", Host.Line("CurrentLine").text);
        }
        finally
        {
            LyricOverlay.Destroy();
        }
    }

    [Fact]
    public void GetFont_PrefersTheNamedAsset_ThenLxgw_ThenAnInstalledFamily_ThenACjkAsset()
    {
        FontProvider.Initialize(new BepInEx.Logging.ManualLogSource("test"));
        TMP_FontAsset named = TMP_FontAsset.CreateFontAsset(new Font("Named"));
        TMP_FontAsset lxgw = TMP_FontAsset.CreateFontAsset(new Font("LXGWWenKai SDF"));
        TMP_FontAsset cjk = TMP_FontAsset.CreateFontAsset(new Font("Cjk"));
        cjk.TryAddCharacters("中文");
        try
        {
            // Candidates are removed in turn. The named asset wins when present, and an unknown
            // name falls back to the LXGW asset. Once that is destroyed, semicolon-separated
            // families that do not exist fall through to an asset holding CJK characters.
            Assert.Same(named, FontProvider.GetFont("None", "", "Named", ""));
            Assert.Same(lxgw, FontProvider.GetFont("None", "", "Missing", ""));
            Object.Destroy(lxgw);
            Assert.Same(cjk, FontProvider.GetFont("None", "No;Such", "", ""));
            string? installed = Font.GetOSInstalledFontNames().FirstOrDefault();
            if (installed != null)
            {
                Assert.Equal(installed, FontProvider.GetFont("None", "No;" + installed, "", "")!.name);
            }
            Object.Destroy(cjk);
            Assert.Null(FontProvider.GetFont("None", "", "", ""));
        }
        finally
        {
            // Every font asset is destroyed, so later tests start with none.
            foreach (TMP_FontAsset asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
            {
                Object.Destroy(asset);
            }
        }
    }
}
