using BepInEx;
using CustomBoomboxMusic;
using Lyriclib;
using TMPro;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

// The plugin's state is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Lyriclib.Tests;

/// <summary>
/// What the game and BepInEx do for Lyriclib, on the stand-ins: a new BepInEx folder for each
/// test, the plugin added to a GameObject, frames of a quarter second (the tracker's poll rate).
/// </summary>
internal sealed class Host : IDisposable
{
    public const string Lrc = "[ti:Title]\n[ar:Artist]\n[00:01.00]first line\n[00:02.00]second line\n[00:03.00]third line\n";

    public readonly string Root = Directory.CreateTempSubdirectory("lyriclib").FullName;

    public Host()
    {
        Clear();
        Paths.BepInExRootPath = Root;
        Directory.CreateDirectory(MusicDir);
        // LyriclibLyrics keeps the resolved shared folder while its setting's text stays the same,
        // so each test names its own.
        Config("[1. General]\nSharedLyricFolder = " + Path.Combine(Root, "lyrics") + "\n");
    }

    public string MusicDir => Path.Combine(Root, "plugins", "CustomBoomboxMusic");

    public static string Data(string name) => Path.Combine(AppContext.BaseDirectory, "data", name);

    // Destroying the plugin's GameObject runs its OnDestroy, as when the game closes.
    private static void Clear()
    {
        foreach (Object obj in Resources.FindObjectsOfTypeAll<Object>())
        {
            Object.Destroy(obj);
        }
        AudioManager.Tracks.Clear();
    }

    /// <summary>Adds saved settings, read when the plugin starts.</summary>
    public void Config(string text)
    {
        Directory.CreateDirectory(Path.Combine(Root, "config"));
        File.AppendAllText(Path.Combine(Root, "config", "Lyriclib.cfg"), text);
    }

    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>An audio file in the music folder (its content is never read) and its .lrc, if any.</summary>
    public string Track(string name, string? lrc = Lrc)
    {
        string audio = Write(Path.Combine(MusicDir, name + ".mp3"), string.Empty);
        if (lrc != null)
        {
            Write(Path.ChangeExtension(audio, ".lrc"), lrc);
        }
        return audio;
    }

    public LyriclibPlugin Start(int frames = 2)
    {
        LyriclibPlugin plugin = new GameObject("BepInEx_Manager").AddComponent<LyriclibPlugin>();
        // A round is on, as in the game.
        new GameObject("StartOfRound").AddComponent<StartOfRound>();
        Frames(frames);
        return plugin;
    }

    public static void Frames(int count)
    {
        for (int i = 0; i < count; i++)
        {
            EngineLoop.Frame(0.25f);
        }
    }

    /// <summary>A source playing (or holding) a clip of that name, on a boombox or on its own.</summary>
    public static AudioSource Source(string clipName, bool boombox = true, bool play = true, float seconds = 30f)
    {
        var owner = new GameObject(clipName);
        AudioSource source = owner.AddComponent<AudioSource>();
        source.clip = AudioClip.Create(clipName, (int)(seconds * 100), 1, 100, false);
        if (boombox)
        {
            owner.AddComponent<BoomboxItem>().boomboxAudio = source;
        }
        if (play)
        {
            source.Play();
        }
        return source;
    }

    public static TextMeshProUGUI Line(string name) =>
        Resources.FindObjectsOfTypeAll<TextMeshProUGUI>().Single(t => t.name == "Lyriclib" + name);

    public void Dispose()
    {
        Clear();
        Directory.Delete(Root, true);
    }
}
