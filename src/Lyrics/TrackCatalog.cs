using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;

namespace Lyriclib.Lyrics;

// The index of the music files under the music roots, each with the .lrc that serves it, and
// the parsed lyric files. A scan is left pending until ApplyPending puts it in place, so the
// catalog only changes at the start of a frame.
internal static class TrackCatalog
{
    private static readonly string[] AudioExtensions = { ".flac", ".mp3", ".ogg", ".wav" };
    private static readonly Dictionary<string, LyricDocument> Documents = new(StringComparer.OrdinalIgnoreCase);

    private static ManualLogSource? _log;
    private static Dictionary<string, TrackEntry> _byPath = new(StringComparer.OrdinalIgnoreCase);
    private static Dictionary<string, TrackEntry> _byKey = new(StringComparer.Ordinal);
    private static List<TrackEntry>? _pending;
    private static List<string>? _lastRoots;
    private static string? _lastSharedDir;

    public static void Initialize(ManualLogSource log)
    {
        _log = log;
        _byPath.Clear();
        _byKey.Clear();
        _pending = null;
        _lastRoots = null;
        _lastSharedDir = null;
        Documents.Clear();
    }

    /// <summary>
    /// Scans again only when forced or when the roots or the shared folder differ from the last
    /// scan, since Tick calls it every frame.
    /// </summary>
    public static void Refresh(IEnumerable<string> roots, string? sharedLyricDir, bool force)
    {
        if (!force && _lastRoots != null && _lastRoots.SequenceEqual(roots, StringComparer.OrdinalIgnoreCase)
            && string.Equals(_lastSharedDir, sharedLyricDir, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }
        var rootList = roots.ToList();
        _lastRoots = rootList;
        _lastSharedDir = sharedLyricDir;

        var entries = new List<TrackEntry>();
        foreach (string root in rootList.Where(Directory.Exists))
        {
            try
            {
                foreach (string file in Directory.EnumerateFiles(root, "*.*", SearchOption.AllDirectories))
                {
                    if (!AudioExtensions.Contains(Path.GetExtension(file), StringComparer.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    string name = Path.GetFileNameWithoutExtension(file);
                    entries.Add(new TrackEntry
                    {
                        AudioPath = Path.GetFullPath(file),
                        Name = name,
                        Key = KeyOf(name),
                        LyricPath = ResolveLyric(file, sharedLyricDir)
                    });
                }
            }
            catch (Exception e)
            {
                _log?.LogWarning("[Lyriclib] music folder scan failed for " + root + ": " + e.Message);
            }
        }
        _pending = entries;
        _log?.LogInfo("[Lyriclib] catalog: " + entries.Count + " track(s), " + entries.Count(e => e.HasLyric) +
                      " with lyrics");
    }

    public static void ApplyPending()
    {
        if (_pending == null)
        {
            return;
        }
        var byPath = new Dictionary<string, TrackEntry>(StringComparer.OrdinalIgnoreCase);
        var byKey = new Dictionary<string, TrackEntry>(StringComparer.Ordinal);
        foreach (TrackEntry entry in _pending)
        {
            // The first file of a name wins; a later one with the same name is reached by path.
            byPath[entry.AudioPath] = entry;
            if (!byKey.ContainsKey(entry.Key))
            {
                byKey[entry.Key] = entry;
            }
        }
        _byPath = byPath;
        _byKey = byKey;
        _pending = null;
    }

    public static TrackEntry? FindByAudioPath(string? path)
    {
        if (string.IsNullOrEmpty(path))
        {
            return null;
        }
        try
        {
            return _byPath.TryGetValue(Path.GetFullPath(path), out TrackEntry? entry) ? entry : null;
        }
        catch (Exception)
        {
            // Not a usable path (a URL, say), so no file of the catalog.
            return null;
        }
    }

    /// <summary>A clip name or a file name without extension, ignoring case.</summary>
    public static TrackEntry? FindByName(string? name)
    {
        return !string.IsNullOrEmpty(name) && _byKey.TryGetValue(KeyOf(name!), out TrackEntry? entry) ? entry : null;
    }

    private static string KeyOf(string name) => name.Trim().ToLowerInvariant();

    /// <summary>
    /// The .lrc beside the audio, else the one named after it in the shared folder, else null.
    /// The audio itself need not exist, as a streamed source has no file.
    /// </summary>
    public static string? ResolveLyric(string? audioPath, string? sharedLyricDir)
    {
        if (string.IsNullOrEmpty(audioPath))
        {
            return null;
        }
        try
        {
            string beside = Path.ChangeExtension(audioPath, ".lrc");
            if (File.Exists(beside))
            {
                return beside;
            }
            if (string.IsNullOrEmpty(sharedLyricDir))
            {
                return null;
            }
            string shared = Path.Combine(sharedLyricDir, Path.GetFileNameWithoutExtension(audioPath) + ".lrc");
            return File.Exists(shared) ? shared : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    public static LyricDocument? GetDocument(TrackEntry? entry) => entry == null ? null : GetDocument(entry.LyricPath);

    /// <summary>Parsed once for each path, until InvalidateCache.</summary>
    public static LyricDocument? GetDocument(string? lyricPath)
    {
        if (string.IsNullOrEmpty(lyricPath) || !File.Exists(lyricPath))
        {
            return null;
        }
        if (Documents.TryGetValue(lyricPath, out LyricDocument? cached))
        {
            return cached;
        }
        try
        {
            LyricDocument document = LyricDocument.Load(lyricPath);
            Documents[lyricPath] = document;
            return document;
        }
        catch (Exception e)
        {
            _log?.LogWarning("[Lyriclib] could not read " + lyricPath + ": " + e.Message);
            return null;
        }
    }

    public static void InvalidateCache()
    {
        Documents.Clear();
    }
}
