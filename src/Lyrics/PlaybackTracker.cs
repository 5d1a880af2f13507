/*
 * Works out which catalogued track is playing, its position and its length, and reports each
 * start, change and stop to LyriclibLyrics through Commit and Release. Initialize resets the
 * shared static state and makes a first attempt at the clip-to-file map. Tick is then called
 * repeatedly with the elapsed time. While an external push is within its hold time, Tick advances
 * that state and commits it. Otherwise, at most every ScanInterval seconds of unscaled time, it
 * may rebuild the clip map and then polls the boombox and scene sources. All reflection lookups
 * are cached in static fields, and failures are logged through the rate-limited Diagnose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace Lyriclib.Lyrics;

// Determines what audio is playing and where its lyrics live. A track counts as active in
// one of two ways. First, a published state from another mod (PushExternal) wins while its
// hold time lasts. Second, the tracker watches the game's own sources: the boombox first,
// then any loaded AudioSource whose clip maps to a catalogued track that has lyrics.
//
// Clips are matched to their files through CustomBoomboxMusic's playlist, which is read by
// reflection. Reflection is resolved lazily and lookups fail quietly, leaving the track
// without lyrics.
internal static class PlaybackTracker
{
    /// <summary>
    /// Maps an AudioClip's Unity instance ID to the file path found in the playlist. Entries are
    /// only added here and are dropped only by Initialize or Shutdown. The first path recorded for
    /// a clip is kept.
    /// </summary>
    private static readonly Dictionary<int, string> ClipToPath = new();
    /// <summary>
    /// Reused between polls and cleared before each fallback scan, so it only holds sources with a
    /// clip from the latest scan.
    /// </summary>
    private static readonly List<AudioSource> SourceBuffer = new();
    /// <summary>
    /// The state exposed through Current. Commit replaces it on every call, even when the track is
    /// unchanged, so its time stays fresh.
    /// </summary>
    private static PlaybackState _current = new();
    /// <summary>
    /// The last pushed external state. Tick advances its Time while the hold lasts.
    /// </summary>
    private static PlaybackState _external = new();

    /// <summary>
    /// Limits polling to at most four scans per second of unscaled time.
    /// </summary>
    private const float ScanInterval = 0.25f;

    private static ManualLogSource? _log;
    /// <summary>
    /// False only before the first Commit or Release since Initialize or Shutdown, so the first
    /// Commit always counts as a track change.
    /// </summary>
    private static bool _hasCurrent;
    private static float _nextScan;
    private static float _nextClipMap;
    /// <summary>
    /// Below 3, a failed rebuild is retried after 2 seconds and later ones after 30. RebuildClipMap
    /// sets it to 99 once any clip is mapped.
    /// </summary>
    private static int _clipMapAttempts;

    /// <summary>
    /// Set from the first non-null playlist entry. The two property lookups below are only used for
    /// the one-time log line.
    /// </summary>
    private static Type? _audioFileType;
    private static Type? _audioManagerType;
    private static MemberInfo? _audioClipsMember;
    private static bool _memberNamesLogged;
    /// <summary>
    /// Counts logged Diagnose messages; Diagnose stops logging at 30.
    /// </summary>
    private static int _diagCount;
    private static PropertyInfo? _audioFileClip;
    private static PropertyInfo? _audioFileFilePath;

    private static Type? _boomboxType;
    private static FieldInfo? _boomboxAudioField;
    private static float _nextDiag;

    private static bool _externalActive;
    /// <summary>
    /// Unscaled time after which Tick drops the external state and goes back to detection.
    /// </summary>
    private static float _externalExpiry;

    public static PlaybackState Current => _current;

    /// <summary>
    /// Resets the tracking state. It leaves the cached reflection lookups, the diagnostic counters
    /// and the member-dump flag untouched, so these carry over when Initialize runs again.
    /// </summary>
    public static void Initialize(ManualLogSource log)
    {
        _log = log;
        ClipToPath.Clear();
        _current = new PlaybackState();
        _hasCurrent = false;
        _externalActive = false;
        _nextScan = 0f;
        _nextClipMap = 0f;
        _clipMapAttempts = 0;
        // Runs with zero attempts recorded, so if nothing is mapped the next try is scheduled 2
        // seconds later.
        RebuildClipMap();
    }

    /// <summary>
    /// Clears the state without calling OnTrackStopped.
    /// </summary>
    public static void Shutdown()
    {
        _current = new PlaybackState();
        _hasCurrent = false;
        _externalActive = false;
        ClipToPath.Clear();
    }

    /// <summary>
    /// A null or empty audioPath yields an inactive state. It is not committed, so the next Tick
    /// falls back to detection. The hold is at least 0.5 seconds: a holdSeconds of 0 still keeps
    /// the push for half a second of unscaled time.
    /// </summary>
    public static void PushExternal(string? audioPath, string? displayName,
        double timeSeconds, double durationSeconds, float holdSeconds)
    {
        _external = new PlaybackState
        {
            Active = !string.IsNullOrEmpty(audioPath),
            AudioPath = audioPath ?? string.Empty,
            DisplayName = displayName ?? string.Empty,
            Time = timeSeconds,
            Duration = durationSeconds,
            Source = "external"
        };
        _externalActive = _external.Active;
        _externalExpiry = Time.unscaledTime + Mathf.Max(0.5f, holdSeconds);
        if (_externalActive)
        {
            Commit(_external);
        }
    }

    public static void ClearExternal()
    {
        _externalActive = false;
    }

    /// <summary>
    /// External state takes priority over detection. Turning auto-detect off releases the current
    /// track, and a scan only happens once _nextScan has passed.
    /// </summary>
    public static void Tick(float deltaTime, bool autoDetect, float minTrackSeconds)
    {
        if (_externalActive && Time.unscaledTime <= _externalExpiry)
        {
            // Extrapolates the position between pushes. For example, a push at 10.0 seconds
            // followed by three ticks of 0.016 gives 10.048.
            _external.Time += deltaTime;
            Commit(_external);
            return;
        }
        // Reached on expiry or after ClearExternal. _current still holds the external state until
        // a later poll commits or releases.
        _externalActive = false;

        if (!autoDetect)
        {
            // Release only notifies when the current state is active, so repeated ticks with
            // auto-detect off report the stop once.
            Release();
            return;
        }

        if (Time.unscaledTime < _nextScan)
        {
            return;
        }
        _nextScan = Time.unscaledTime + ScanInterval;

        // Rebuilds only run on scan ticks, so a due rebuild can wait up to one ScanInterval.
        if (Time.unscaledTime >= _nextClipMap)
        {
            RebuildClipMap();
        }

        Poll(minTrackSeconds);
    }

    /// <summary>
    /// Commits the best matching source or releases the current track. A successful scan with no
    /// match releases; a failed scan keeps the previous state.
    /// </summary>
    private static void Poll(float minTrackSeconds)
    {
        // Clips shorter than this are ignored. A setting of 1 gives 3 seconds; a setting of 60
        // stays at 60.
        float minLength = Mathf.Max(3f, minTrackSeconds);

        AudioSource? bestSource = null;
        TrackEntry? bestEntry = null;
        int bestScore = -1;
        float bestClipLength = 0f;

        AudioSource? boombox = null;
        try
        {
            boombox = FindBoomboxSource();
        }
        catch (Exception ex)
        {
            Diagnose("boombox lookup failed: " + ex.Message);
        }

        // Primary: the boombox's current clip, whether or not it is audible.
        if (TryGetMusicClip(boombox, minLength, out AudioClip? boomClip))
        {
            // If the boombox clip has no lyric entry, the scene scan below runs and can pick
            // another source.
            TrackEntry? boomEntry = MatchEntry(boomClip!);
            if (boomEntry != null)
            {
                Commit(BuildState(boombox!, boomEntry, "boombox"));
                Diagnose("boombox source: " + boomClip!.name + " -> " + boomEntry.Name);
                return;
            }
        }

        // Fallback: any scene source carrying a clip we can place.
        SourceBuffer.Clear();
        try
        {
            // FindObjectsOfTypeAll also returns inactive objects, so a source is considered
            // whether or not its GameObject is enabled.
            AudioSource[] all = Resources.FindObjectsOfTypeAll<AudioSource>();
            if (all != null)
            {
                for (int i = 0; i < all.Length; i++)
                {
                    AudioSource candidate = all[i];
                    if (candidate != null && candidate.clip != null)
                    {
                        SourceBuffer.Add(candidate);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            _log?.LogDebug("[Lyriclib] AudioSource scan failed: " + ex.Message);
            // Returns without Release, so a failed scan leaves the previous track in place.
            return;
        }

        for (int i = 0; i < SourceBuffer.Count; i++)
        {
            AudioSource source = SourceBuffer[i];
            if (!TryGetMusicClip(source, minLength, out AudioClip? clip))
            {
                continue;
            }
            TrackEntry? entry = MatchEntry(clip!);
            if (entry == null)
            {
                continue;
            }
            // A matched source starts at 8, gets 4 more if playing and 1 more if unmuted with
            // volume above 0.01. A playing but muted source scores 12, which beats a paused
            // audible one at 9. A tie goes to the longer clip, and a tie in length keeps the
            // source found first.
            int score = 8;
            if (source.isPlaying) score += 4;
            if (!source.mute && source.volume > 0.01f) score += 1;

            if (score > bestScore || (score == bestScore && clip!.length > bestClipLength))
            {
                bestSource = source;
                bestEntry = entry;
                bestScore = score;
                bestClipLength = clip!.length;
            }
        }

        if (bestSource == null || bestEntry == null)
        {
            Release();
            Diagnose("no lyrical source among " + SourceBuffer.Count + " audio source(s), boombox=" +
                     (boombox == null ? "none" : boombox.clip == null ? "no clip" : boombox.clip.name));
            return;
        }

        Commit(BuildState(bestSource, bestEntry, "scene"));
        Diagnose("scan source: " + bestSource.clip!.name + " -> " + bestEntry.Name);
    }

    /// <summary>
    /// A null source or clip returns false. A clip shorter than minLength also returns false but is
    /// still passed out.
    /// </summary>
    private static bool TryGetMusicClip(AudioSource source, float minLength, out AudioClip? clip)
    {
        clip = source != null ? source.clip : null;
        return clip != null && clip.length >= minLength;
    }

    /// <summary>
    /// Tries the resolved file path, then the clip name, then the path's file name without
    /// extension. For example, "C:\Music\Song.ogg" gives "Song". A match without lyrics stops the
    /// search and returns null, so a later lookup cannot replace it.
    /// </summary>
    private static TrackEntry? MatchEntry(AudioClip clip)
    {
        if (clip == null)
        {
            return null;
        }

        string? path = ResolveClipPath(clip);

        TrackEntry? entry = null;
        if (!string.IsNullOrEmpty(path))
        {
            entry = TrackCatalog.FindByAudioPath(path);
        }
        if (entry == null && !string.IsNullOrEmpty(clip.name))
        {
            entry = TrackCatalog.FindByName(clip.name);
        }
        if (entry == null && !string.IsNullOrEmpty(path))
        {
            entry = TrackCatalog.FindByName(Path.GetFileNameWithoutExtension(path));
        }
        if (entry == null || !entry.HasLyric)
        {
            return null;
        }
        return entry;
    }

    /// <summary>
    /// Takes the name and path from the catalogue entry and the position and length from the live
    /// source. A null source gives time 0 and duration 0.
    /// </summary>
    private static PlaybackState BuildState(AudioSource source, TrackEntry entry, string origin)
    {
        return new PlaybackState
        {
            Active = true,
            Playing = source != null && source.isPlaying,
            AudioPath = entry.AudioPath,
            DisplayName = entry.Name,
            Time = source != null ? source.time : 0f,
            Duration = source != null && source.clip != null ? source.clip.length : 0f,
            Source = origin
        };
    }

    /// <summary>
    /// Searches for the type by name in any namespace once, and takes the first of the candidate
    /// field names it finds. If the type is found but none of the fields are, no later call looks
    /// them up again, and every call returns null.
    /// </summary>
    private static AudioSource? FindBoomboxSource()
    {
        if (_boomboxType == null)
        {
            _boomboxType = FindType("BoomboxItem", null);
            if (_boomboxType == null)
            {
                return null;
            }
            string[] candidates = { "musicAudioSource", "boomboxAudio", "audioSource", "musicSource" };
            for (int i = 0; i < candidates.Length && _boomboxAudioField == null; i++)
            {
                _boomboxAudioField = _boomboxType.GetField(candidates[i],
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
        }

        if (_boomboxAudioField == null)
        {
            return null;
        }

        UnityEngine.Object[] instances = Resources.FindObjectsOfTypeAll(_boomboxType);
        if (instances == null || instances.Length == 0)
        {
            return null;
        }

        AudioSource? fallback = null;
        // Returns the first playing instance. Otherwise it returns the first instance that has a
        // clip, or null.
        for (int i = 0; i < instances.Length; i++)
        {
            if (instances[i] == null)
            {
                continue;
            }
            AudioSource? source = _boomboxAudioField.GetValue(instances[i]) as AudioSource;
            if (source == null || source.clip == null)
            {
                continue;
            }
            if (source.isPlaying)
            {
                return source;
            }
            if (fallback == null)
            {
                fallback = source;
            }
        }
        return fallback;
    }

    // Rate-limited and capped so repeated misses do not spam the log.
    private static void Diagnose(string message)
    {
        // The cooldown is renewed even after the cap is reached. Messages that arrive during the
        // cooldown are dropped, so at most one is logged every 3 seconds and 30 in total.
        if (Time.unscaledTime < _nextDiag)
        {
            return;
        }
        _nextDiag = Time.unscaledTime + 3f;
        if (_diagCount >= 30)
        {
            return;
        }
        _diagCount++;
        _log?.LogDebug("[Lyriclib] detect: " + message);
    }

    private static void Commit(PlaybackState state)
    {
        // Decided before _current is replaced. The callback below receives the new state.
        bool changed = !_hasCurrent || !_current.SameTrack(state);
        _current = state;
        _hasCurrent = true;
        if (changed)
        {
            LyriclibLyrics.OnTrackChanged(_current);
        }
    }

    /// <summary>
    /// Only an active to inactive change notifies. Setting _hasCurrent keeps the next Commit
    /// comparing against this empty state.
    /// </summary>
    private static void Release()
    {
        if (!_current.Active)
        {
            return;
        }
        _current = new PlaybackState();
        _hasCurrent = true;
        LyriclibLyrics.OnTrackStopped();
    }

    private static string? ResolveClipPath(AudioClip clip)
    {
        if (clip == null)
        {
            return null;
        }

        if (ClipToPath.TryGetValue(clip.GetInstanceID(), out string? path))
        {
            return path;
        }

        string name = clip.name;
        if (string.IsNullOrEmpty(name))
        {
            return null;
        }
        if (name.StartsWith("file://", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            name.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            try
            {
                string localPath = new Uri(name).LocalPath;
                if (!string.IsNullOrEmpty(localPath))
                {
                    return localPath;
                }
            }
            catch
            {
            }
        }
        // Accepts names such as "C:\x.ogg" as absolute Windows paths, as they stand.
        if (name.Length > 3 && name[1] == ':')
        {
            return name;
        }
        return null;
    }

    /// <summary>
    /// A null target reads a static member. Members of other kinds, and any exception while
    /// reading, yield null.
    /// </summary>
    internal static object? ReadMember(MemberInfo member, object? target)
    {
        if (member == null)
        {
            return null;
        }
        try
        {
            if (member is PropertyInfo property)
            {
                return property.GetValue(target, null);
            }
            if (member is FieldInfo field)
            {
                return field.GetValue(target);
            }
        }
        catch
        {
        }
        return null;
    }

    /// <summary>
    /// Looks up the name on each call, checking a property before a field with the same name. A
    /// failed read moves on to the field, then returns null.
    /// </summary>
    private static object? EntryValue(object? entry, string name)
    {
        if (entry == null)
        {
            return null;
        }
        Type type = entry.GetType();
        PropertyInfo? property = type.GetProperty(name,
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (property != null)
        {
            try { return property.GetValue(entry, null); } catch { }
        }
        FieldInfo? field = type.GetField(name,
            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        if (field != null)
        {
            try { return field.GetValue(entry); } catch { }
        }
        return null;
    }

    // Finds the AudioManager member holding the playlist. Prefers a collection whose element
    // type carries an AudioClip, and falls back to a collection of AudioFile elements.
    internal static MemberInfo? FindClipsMember(Type? managerType, BindingFlags flags)
    {
        if (managerType == null)
        {
            return null;
        }

        var members = new List<MemberInfo>();
        members.AddRange(managerType.GetProperties(flags));
        members.AddRange(managerType.GetFields(flags));

        MemberInfo? playlist = null;
        MemberInfo? assetRefs = null;
        for (int i = 0; i < members.Count; i++)
        {
            MemberInfo candidate = members[i];
            Type memberType;
            if (candidate is PropertyInfo property)
            {
                // Indexers need arguments and can't be read as a plain value, so they are skipped.
                if (property.GetIndexParameters().Length > 0)
                {
                    continue;
                }
                memberType = property.PropertyType;
            }
            else
            {
                memberType = ((FieldInfo)candidate).FieldType;
            }
            // Excludes string because it is itself IEnumerable of char.
            if (memberType == null || memberType == typeof(string) ||
                !typeof(IEnumerable).IsAssignableFrom(memberType))
            {
                continue;
            }
            // Collections that are neither arrays nor generic types have no element type here and
            // are skipped.
            Type? element = ElementTypeOf(memberType);
            if (element == null)
            {
                continue;
            }
            if (HasAudioClipMember(element))
            {
                playlist = candidate;
                break;
            }
            // Keeps the first collection of AudioFile elements as a fallback but goes on looking
            // for one whose elements carry a clip.
            if (assetRefs == null && element.Name == "AudioFile")
            {
                assetRefs = candidate;
            }
        }

        return playlist ?? assetRefs;
    }

    /// <summary>
    /// Takes the first generic argument, so a dictionary yields its key type.
    /// </summary>
    internal static Type? ElementTypeOf(Type collectionType)
    {
        if (collectionType.IsArray)
        {
            return collectionType.GetElementType();
        }
        if (collectionType.IsGenericType)
        {
            Type[] args = collectionType.GetGenericArguments();
            return args.Length > 0 ? args[0] : null;
        }
        return null;
    }

    private static bool HasAudioClipMember(Type type)
    {
        return type.GetProperty("AudioClip",
                   BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) != null ||
               type.GetField("AudioClip",
                   BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public) != null;
    }

    // One-shot dump of the AudioManager surface, so a CustomBoomboxMusic update that renames
    // the playlist member is diagnosable from the BepInEx log alone.
    private static void DiagMemberNames(Type? managerType, BindingFlags flags)
    {
        // The flag is static and Initialize does not reset it, so the dump runs once per process.
        // It lists at most 24 properties and 24 fields.
        if (_memberNamesLogged || managerType == null)
        {
            return;
        }
        _memberNamesLogged = true;
        try
        {
            var sb = new StringBuilder();
            PropertyInfo[] props = managerType.GetProperties(flags);
            for (int i = 0; i < props.Length && i < 24; i++)
            {
                sb.Append(props[i].Name).Append(' ');
            }
            FieldInfo[] fields = managerType.GetFields(flags);
            for (int i = 0; i < fields.Length && i < 24; i++)
            {
                sb.Append(fields[i].Name).Append(' ');
            }
            _log?.LogInfo("[Lyriclib] " + managerType.Name + " members: " + sb.ToString().Trim() +
                          " | clips member: " + (_audioClipsMember != null ? _audioClipsMember.Name : "<none>"));
        }
        catch (Exception ex)
        {
            _log?.LogInfo("[Lyriclib] member dump failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Scheduled before any early return, so failed lookups also back off: 2 seconds while attempts
    /// are under 3, then 30. Once the manager type is cached, the member search is not repeated,
    /// even if it found nothing.
    /// </summary>
    private static void RebuildClipMap()
    {
        _nextClipMap = Time.unscaledTime + (_clipMapAttempts < 3 ? 2f : 30f);

        if (_audioManagerType == null)
        {
            // Prefers the expected namespace and then accepts an AudioManager in any namespace.
            _audioManagerType = FindType("AudioManager", "CustomBoomboxMusic") ?? FindType("AudioManager", null);
            if (_audioManagerType == null)
            {
                Diagnose("CustomBoomboxMusic AudioManager type not found");
                return;
            }
            // Static members are searched first; instance members only if no static collection
            // qualifies.
            _audioClipsMember = FindClipsMember(_audioManagerType,
                BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static);
            if (_audioClipsMember == null)
            {
                _audioClipsMember = FindClipsMember(_audioManagerType,
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            }
            DiagMemberNames(_audioManagerType,
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        }

        if (_audioClipsMember == null)
        {
            Diagnose("no clip collection member found on " + _audioManagerType.Name);
            return;
        }

        try
        {
            var holders = new List<object>();
            // For an instance member, reading with a null target fails inside ReadMember and
            // returns null, which leads to the instance search below.
            object? sharedHolder = ReadMember(_audioClipsMember, null);
            if (sharedHolder != null)
            {
                holders.Add(sharedHolder);
            }

            // Live managers are only searched when no static value was found.
            if (holders.Count == 0 && typeof(UnityEngine.Object).IsAssignableFrom(_audioManagerType))
            {
                UnityEngine.Object[] managers = Resources.FindObjectsOfTypeAll(_audioManagerType);
                if (managers != null)
                {
                    for (int i = 0; i < managers.Length; i++)
                    {
                        if (managers[i] == null)
                        {
                            continue;
                        }
                        object? holder = ReadMember(_audioClipsMember, managers[i]);
                        if (holder != null)
                        {
                            holders.Add(holder);
                        }
                    }
                }
            }

            if (holders.Count == 0)
            {
                Diagnose("no playlist reachable on " + _audioManagerType.Name + "." + _audioClipsMember.Name);
                return;
            }

            int added = 0;
            for (int h = 0; h < holders.Count; h++)
            {
                if (!(holders[h] is IEnumerable collection))
                {
                    continue;
                }
                foreach (object? entry in collection)
                {
                    if (entry == null)
                    {
                        continue;
                    }
                    // The type is taken from the first non-null entry and never changes
                    // afterwards.
                    if (_audioFileType == null)
                    {
                        _audioFileType = entry.GetType();
                        _audioFileClip = _audioFileType.GetProperty("AudioClip",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        _audioFileFilePath = _audioFileType.GetProperty("FilePath",
                            BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        _log?.LogInfo("[Lyriclib] playlist entry type " + _audioFileType.Name +
                                      ": AudioClip=" + (_audioFileClip != null ? "ok" : "<missing>") +
                                      ", FilePath=" + (_audioFileFilePath != null ? "ok" : "<missing>"));
                    }

                    var clip = EntryValue(entry, "AudioClip") as AudioClip;
                    var filePath = EntryValue(entry, "FilePath") as string;
                    // Entries without a loaded clip or a file path are skipped. A later rebuild
                    // can map them once both are present.
                    if (clip == null || string.IsNullOrEmpty(filePath))
                    {
                        continue;
                    }
                    int id = clip.GetInstanceID();
                    // An ID that is already mapped keeps its first path and does not count as
                    // added.
                    if (!ClipToPath.ContainsKey(id))
                    {
                        ClipToPath[id] = filePath;
                        added++;
                    }
                }
            }

            // Any new mapping switches to the 30-second cadence for good. Three empty rebuilds in
            // a row reach the same cadence by raising the count to 3.
            if (added > 0)
            {
                _clipMapAttempts = 99;
                _log?.LogInfo("[Lyriclib] mapped " + added + " CustomBoomboxMusic clip(s) to their files (total " +
                              ClipToPath.Count + ")");
            }
            else if (_clipMapAttempts < 3)
            {
                _clipMapAttempts++;
            }
        }
        catch (Exception ex)
        {
            _log?.LogDebug("[Lyriclib] clip map rebuild failed: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns the first match in the order the assemblies are listed. A null hint accepts any
    /// namespace. An assembly whose types can't be loaded is skipped entirely.
    /// </summary>
    internal static Type? FindType(string name, string? namespaceHint)
    {
        try
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int a = 0; a < assemblies.Length; a++)
            {
                Type[] types;
                try { types = assemblies[a].GetTypes(); }
                catch { continue; }
                for (int t = 0; t < types.Length; t++)
                {
                    if (types[t].Name != name)
                    {
                        continue;
                    }
                    if (namespaceHint != null && types[t].Namespace != namespaceHint)
                    {
                        continue;
                    }
                    return types[t];
                }
            }
        }
        catch (Exception ex)
        {
            _log?.LogDebug("[Lyriclib] type lookup for '" + name + "' failed: " + ex.Message);
        }
        return null;
    }
}
