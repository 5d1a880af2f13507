using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Lyriclib.Lyrics;
using UnityEngine;

namespace Lyriclib.Flac;

// Plays flac through CustomBoomboxMusic, which loads every other format itself: the .flac files
// in its music folders are decoded here and added to its playlist. The playlist is reached by
// reflection, the way PlaybackTracker reads it.
internal sealed class FlacMusicSupport
{
    /// <summary>Music folders are scanned at most once every this many seconds.</summary>
    private const float ScanInterval = 2f;
    private const string MusicFolderName = "CustomBoomboxMusic";

    private readonly ConfigEntry<bool> _enabled;
    private readonly ManualLogSource _log;
    // Registered tracks by CRC, so byte-identical files are one track, and the CRC of each file.
    private readonly Dictionary<uint, object> _registered = new();
    private readonly Dictionary<string, uint> _fileCrcs = new(StringComparer.OrdinalIgnoreCase);
    // Files that failed, with the write time they had then: tried again only once they change.
    private readonly Dictionary<string, DateTime> _failed = new(StringComparer.OrdinalIgnoreCase);
    private MemberInfo? _playlistMember;
    private float _nextScan;

    private FlacMusicSupport(ConfigEntry<bool> enabled, ManualLogSource log)
    {
        _enabled = enabled;
        _log = log;
    }

    public static FlacMusicSupport? Instance { get; private set; }

    public static bool IsEnabled => Instance != null && Instance._enabled.Value;

    public static bool IsCatalogReady => Instance?.Playlist() != null;

    public static void Initialize(ConfigEntry<bool> enabled, ManualLogSource log)
    {
        Instance = new FlacMusicSupport(enabled, log);
    }

    /// <summary>
    /// Inside &lt;plugins&gt;/CustomBoomboxMusic, or inside a folder of that name further down the
    /// plugins folder, where mod packs install theirs.
    /// </summary>
    public static bool IsUnderMusicFolder(string path)
    {
        string plugins = Path.GetFullPath(Paths.PluginPath).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string full = Path.GetFullPath(path);
        if (!full.StartsWith(plugins, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }
        string folders = Path.GetDirectoryName(full.Substring(plugins.Length)) ?? string.Empty;
        return folders.Split(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Contains(MusicFolderName, StringComparer.OrdinalIgnoreCase);
    }

    public static bool TryRegisterClip(string path, uint crc, AudioClip clip, out string error)
    {
        FlacMusicSupport? support = Instance;
        IList? playlist = support?.Playlist();
        error = support == null || !IsEnabled ? "flac support is switched off"
            : playlist == null ? "the CustomBoomboxMusic catalog is not ready"
            : !IsUnderMusicFolder(path) ? "the file is not in a CustomBoomboxMusic music folder"
            : clip == null ? "no clip given"
            : IsTrackRegistered(crc) ? "the same track is registered already"
            : null!;
        if (error != null)
        {
            return false;
        }

        string full = Path.GetFullPath(path);
        Type entryType = PlaybackTracker.ElementTypeOf(playlist!.GetType())!;
        object entry = Activator.CreateInstance(entryType);
        entryType.GetProperty("AudioClip")!.SetValue(entry, clip);
        entryType.GetProperty("FilePath")!.SetValue(entry, full);
        playlist.Add(entry);
        support!._registered[crc] = entry;
        support._fileCrcs[full] = crc;
        return true;
    }

    /// <summary>True while CustomBoomboxMusic's playlist still holds the track.</summary>
    public static bool IsTrackRegistered(uint crc)
    {
        FlacMusicSupport? support = Instance;
        return support != null && support._registered.TryGetValue(crc, out object entry)
            && support.Playlist()?.Contains(entry) == true;
    }

    // CustomBoomboxMusic's static playlist, or null while it cannot be reached.
    private IList? Playlist()
    {
        _playlistMember ??= PlaybackTracker.FindClipsMember(PlaybackTracker.FindType("AudioManager", "CustomBoomboxMusic"),
            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        return _playlistMember == null ? null : PlaybackTracker.ReadMember(_playlistMember, null) as IList;
    }

    /// <summary>Loads the flac files of the music folders that are not registered yet.</summary>
    public void Tick()
    {
        if (!IsEnabled || Time.unscaledTime < _nextScan)
        {
            return;
        }
        _nextScan = Time.unscaledTime + ScanInterval;
        if (!IsCatalogReady || !Directory.Exists(Paths.PluginPath))
        {
            return;
        }

        foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, "*.flac", SearchOption.AllDirectories)
                     .Select(Path.GetFullPath).Where(IsUnderMusicFolder).ToList())
        {
            DateTime written = File.GetLastWriteTimeUtc(file);
            if ((_fileCrcs.TryGetValue(file, out uint crc) && IsTrackRegistered(crc))
                || (_failed.TryGetValue(file, out DateTime failedAt) && failedAt == written))
            {
                continue;
            }
            if (LyriclibApi.LoadTrack(file, out string error) != null)
            {
                _failed.Remove(file);
                _log.LogInfo("[Lyriclib] flac track registered: " + file);
            }
            else
            {
                _failed[file] = written;
                _log.LogWarning("[Lyriclib] flac track not loaded: " + file + ": " + error);
            }
        }
    }
}
