// The shortest host: what the game and BepInEx do for Lyriclib, on the stand-ins in stubs/. It
// loads the plugin, starts a round, lets the boombox play the first track of CustomBoomboxMusic's
// playlist and prints the lyrics as the frames run, until the track ends.
using System;
using System.IO;
using BepInEx;
using CustomBoomboxMusic;
using Lyriclib;
using Lyriclib.Lyrics;
using UnityEngine;

const float FrameSeconds = 1f / 30f;

Paths.BepInExRootPath = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "BepInEx"));
new GameObject("BepInEx_Manager").AddComponent<LyriclibPlugin>();
new GameObject("StartOfRound").AddComponent<StartOfRound>();
LyriclibApi.TrackChanged += track => Console.WriteLine($"♪ {track.Artist} - {track.Title}");

AudioSource? speaker = null;
string shown = string.Empty;
for (int frame = 0; speaker == null ? frame < 300 : speaker.isPlaying; frame++)
{
    EngineLoop.Frame(FrameSeconds);
    if (speaker == null && AudioManager.Tracks.Count > 0)
    {
        BoomboxItem boombox = new GameObject("Boombox").AddComponent<BoomboxItem>();
        speaker = boombox.boomboxAudio = boombox.gameObject.AddComponent<AudioSource>();
        speaker.clip = AudioManager.Tracks[0].AudioClip;
        speaker.Play();
    }
    string view = $"  {LyriclibLyrics.CurrentLine}\n    next: {LyriclibLyrics.NextLine}";
    if (view != shown && LyriclibLyrics.IsOverlayVisible)
    {
        shown = view;
        Console.WriteLine($"[{LyriclibLyrics.PlaybackTime:00.0}s]\n{view}");
    }
}
Console.WriteLine(speaker == null ? "No track reached CustomBoomboxMusic's playlist." : "Track ended.");
