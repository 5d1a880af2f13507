/*
 * Runs the lyric display as static shared state. Initialize binds the config and sets up the
 * catalog, tracker, font and overlay helpers. Each Tick then re-applies settings if a watched
 * entry changed, refreshes the catalog and advances the playback tracker. It either hides the
 * overlay with a logged reason or renders the current track. Rendering re-resolves the lyric
 * document only when the track key (audio path plus display name) changes, then maps clip time
 * minus the sync offset to a line and a sweep fraction for the overlay. Visibility changes reach
 * LyriclibApi only on real transitions, and Shutdown resets state so a later Initialize starts
 * clean.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace Lyriclib.Lyrics
{
    /// <summary>
    /// Entry point of the Lyriclib shared data library.
    /// This class lives in <c>Lyriclib.dll</c>: it resolves the running <c>.lrc</c>
    /// of whatever song is currently audible, watches the in-game player itself,
    /// and runs the built-in lyric overlay.
    /// Other mods do not need any lyric code at all - they only talk to
    /// <see cref="LyriclibApi"/>.
    /// </summary>
    public static class LyriclibLyrics
    {
        /// <summary>
        /// Stays null until Initialize, which is why every logging call below checks it first.
        /// </summary>
        private static ManualLogSource _log;
        /// <summary>
        /// Current lyric document and catalog entry. ResolveTrack sets them, while OnTrackStopped
        /// and Shutdown clear them; HasLyrics and the path properties read them.
        /// </summary>
        private static LyricDocument _document;
        private static TrackEntry _entry;
        /// <summary>
        /// Together with _lastDisplayName this is the key Render compares against each frame.
        /// InvalidateTrackKey nulls both so the next Render resolves again.
        /// </summary>
        private static string _lastAudioPath;
        private static string _lastDisplayName;
        private static string _currentLineText = string.Empty;
        private static string _nextLineText = string.Empty;
        /// <summary>
        /// API-level show/hide switch written by SetVisible. _overlayShown instead mirrors what
        /// LyricOverlay was last told.
        /// </summary>
        private static bool _visible = true;
        /// <summary>
        /// Last diagnostic reason logged by Diag, kept so an unchanged reason is not logged every
        /// frame.
        /// </summary>
        private static string _lastDiag = string.Empty;
        /// <summary>
        /// A null title means it must be rebuilt. _cachedShowTitle records the ShowTrackTitle value
        /// the cached title was built with.
        /// </summary>
        private static string _cachedTitle;
        private static bool _cachedShowTitle;
        /// <summary>
        /// Copy of SyncOffsetSeconds taken in PullSettings, so an edited offset applies on the Tick
        /// that processes the dirty flag.
        /// </summary>
        private static double _timeOffsetSeconds;
        private static bool _overlayShown;
        /// <summary>
        /// Lyric-timeline time, which is clip time minus the sync offset, as computed in Render.
        /// </summary>
        private static double _playbackTime;
        private static string _lastShownName;

        /// <summary>
        /// All config entries are bound in BindConfig and are null before Initialize.
        /// IsOverlayEnabled checks for that null.
        /// </summary>
        private static ConfigEntry<bool> _enabled;
        private static ConfigEntry<bool> _autoDetect;
        private static ConfigEntry<float> _minTrackSeconds;
        private static ConfigEntry<string> _musicRoots;
        private static ConfigEntry<string> _sharedLyricDir;
        private static ConfigEntry<OverlayMode> _mode;
        private static ConfigEntry<float> _fontSize;
        private static ConfigEntry<float> _lineWidth;
        private static ConfigEntry<float> _offsetX;
        private static ConfigEntry<float> _offsetY;
        private static ConfigEntry<float> _anchorY;
        private static ConfigEntry<float> _backgroundAlpha;
        private static ConfigEntry<bool> _showNextLine;
        private static ConfigEntry<bool> _showTitle;
        private static ConfigEntry<int> _sortingOrder;
        private static ConfigEntry<bool> _hideInMenus;
        private static ConfigEntry<bool> _karaoke;
        private static ConfigEntry<string> _playedColor;
        private static ConfigEntry<string> _unplayedColor;
        private static ConfigEntry<double> _syncOffsetSeconds;
        private static ConfigEntry<string> _fontFamily;
        private static ConfigEntry<string> _fontFallbacks;
        private static ConfigEntry<string> _fontFile;
        private static ConfigEntry<string> _fontAssetName;

        /// <summary>
        /// True only between Initialize and Shutdown. While false, Tick does nothing but hide.
        /// </summary>
        public static bool IsReady { get; private set; }
        public static bool HasLyrics { get { return _document != null && !_document.IsEmpty; } }
        public static string CurrentTrackName { get { return _entry == null ? string.Empty : _entry.Name; } }
        /// <summary>
        /// When no catalog entry matched, this falls back to the last resolved audio path, which
        /// still lets shared-folder lyrics report a path.
        /// </summary>
        public static string CurrentAudioPath { get { return _entry == null ? (_lastAudioPath ?? string.Empty) : _entry.AudioPath; } }
        public static string CurrentLyricPath { get { return _document == null ? string.Empty : _document.Path; } }
        public static string CurrentLine { get { return _currentLineText; } }
        public static string NextLine { get { return _nextLineText; } }
        public static double PlaybackTime { get { return _playbackTime; } }
        public static bool IsOverlayEnabled { get { return _enabled != null && _enabled.Value; } }
        public static bool IsOverlayVisible { get { return _overlayShown; } }

        // region ===== Lifecycle =====

        public static void Initialize(ManualLogSource log, ConfigFile config, string pluginDir)
        {
            // The logger is stored before anything else so that BindConfig and later steps can
            // log.
            _log = log;
            // Config is bound before the helpers start because Tick reads these entries on every
            // call.
            BindConfig(config, pluginDir);
            TrackCatalog.Initialize(log);
            PlaybackTracker.Initialize(log);
            FontProvider.Initialize(log);
            LyricOverlay.Initialize(log);
            // Set last, so Tick keeps hiding until every helper has been initialized.
            IsReady = true;
        }

        private static void BindConfig(ConfigFile config, string pluginDir)
        {
            _enabled = config.Bind("1. General", "Enabled", true,
                "Master switch for the lyric overlay.");
            _autoDetect = config.Bind("1. General", "AutoDetectSources", true,
                "Watch every AudioSource in the scene and show lyrics for any file " +
                "that has a matching .lrc. Turn off if you only drive the overlay through the API.");
            _minTrackSeconds = config.Bind("1. General", "MinTrackSeconds", 8f,
                new ConfigDescription("Ignore clips shorter than this (sound effects, footsteps, one-shots).",
                    new AcceptableValueRange<float>(2f, 120f)));
            // The default root sits in the plugins folder. SplitRoots actually splits on both ';'
            // and '|'.
            _musicRoots = config.Bind("1. General", "MusicRoots",
                Path.Combine(Paths.PluginPath, "CustomBoomboxMusic"),
                "Folders scanned for music files, separated by ';'. Defaults to the " +
                "CustomBoomboxMusic library only; add the folders of any other mod " +
                "(or any absolute path) yourself to get lyrics for music played by them. " +
                "Relative paths are resolved against BepInEx.");
            // A relative value such as this default is combined with the BepInEx root by
            // ResolveBepInExPath.
            _sharedLyricDir = config.Bind("1. General", "SharedLyricFolder",
                "config\\Lyriclib\\lyrics",
                "Extra folder holding .lrc files named after the song " +
                "(no .lrc next to the audio needed). Relative paths are resolved against BepInEx.");

            _mode = config.Bind("2. Display", "Mode", OverlayMode.HudAboveHotbar,
                "HudAboveHotbar = lyrics floating directly above the hotbar (no panel).\n" +
                "FloatingWindow = a separate UI panel with its own (transparent by default) background.");
            _fontSize = config.Bind("2. Display", "FontSize", 30f,
                new ConfigDescription("Font size at 1080p.", new AcceptableValueRange<float>(10f, 90f)));
            _lineWidth = config.Bind("2. Display", "LineWidth", 1100f,
                new ConfigDescription("Maximum width of a lyric line in reference pixels.",
                    new AcceptableValueRange<float>(300f, 3000f)));
            _offsetX = config.Bind("2. Display", "OffsetX", 0f,
                new ConfigDescription("Horizontal nudge of the overlay.",
                    new AcceptableValueRange<float>(-1500f, 1500f)));
            _offsetY = config.Bind("2. Display", "OffsetY", 0f,
                new ConfigDescription("Vertical nudge of the overlay (positive = up).",
                    new AcceptableValueRange<float>(-1500f, 1500f)));
            _anchorY = config.Bind("2. Display", "WindowAnchorY", 0.28f,
                new ConfigDescription("Vertical screen position of the floating window, 0 = bottom, 1 = top.",
                    new AcceptableValueRange<float>(0f, 1f)));
            _backgroundAlpha = config.Bind("2. Display", "BackgroundOpacity", 0f,
                new ConfigDescription("Background opacity of the floating window. 0 = fully transparent (default).",
                    new AcceptableValueRange<float>(0f, 1f)));
            _showNextLine = config.Bind("2. Display", "ShowNextLine", true,
                "Preview the next line under the current one.");
            _showTitle = config.Bind("2. Display", "ShowTrackTitle", false,
                "Show the file name above the lyric line.");
            _sortingOrder = config.Bind("2. Display", "SortingOrder", 30000,
                "Canvas sorting order; keep it high so the lyrics sit above the HUD.");
            _hideInMenus = config.Bind("2. Display", "HideWhenNotInGame", true,
                "Hide the overlay while the title screen / main menu is open.");

            _karaoke = config.Bind("3. Karaoke", "EnableSweep", true,
                "Colour the already sung part of the line.");
            _playedColor = config.Bind("3. Karaoke", "PlayedColor", "#FFD24A",
                "Colour of the already sung text (hex).");
            _unplayedColor = config.Bind("3. Karaoke", "UnplayedColor", "#FFFFFF",
                "Colour of the text that is still to be sung (hex).");
            _syncOffsetSeconds = config.Bind("3. Karaoke", "SyncOffsetSeconds", 0d,
                "Shift the lyrics against the audio. Negative = earlier, positive = later.");

            _fontFamily = config.Bind("4. Font", "FontFamily", "LXGW WenKai",
                "Preferred TMP font family. LXGW WenKai (霞鹜文楷) is expected first; if it is " +
                "not installed the first CJK family of FontFallbacks is used.");
            _fontFallbacks = config.Bind("4. Font", "FontFallbacks", "LXGW WenKai Screen;Microsoft YaHei;Noto Sans CJK SC;SimHei",
                "Fallback families, separated by ';'.");
            _fontFile = config.Bind("4. Font", "FontFile",
                Path.Combine(pluginDir, "fonts", "LXGWWenKai-Regular.ttf"),
                "Convenience copy of the LXGW file shipped with the plugin. Unity can only use " +
                "installed fonts, so this path is checked and reported, not loaded directly.");
            _fontAssetName = config.Bind("4. Font", "FontAssetName", string.Empty,
                "Name of an already loaded TMP font asset to use (highest priority). " +
                "Leave empty for automatic: LXGW asset -> installed family -> any CJK asset. " +
                "The loaded asset names are written to the log.");

            // Every entry that affects display or lookup gets a change handler that raises
            // _settingsDirty. The flag starts true, so the first Tick applies all settings once.
            Watch(_enabled);
            Watch(_autoDetect);
            Watch(_minTrackSeconds);
            Watch(_mode);
            Watch(_fontSize);
            Watch(_lineWidth);
            Watch(_offsetX);
            Watch(_offsetY);
            Watch(_anchorY);
            Watch(_backgroundAlpha);
            Watch(_showNextLine);
            Watch(_showTitle);
            Watch(_sortingOrder);
            Watch(_hideInMenus);
            Watch(_karaoke);
            Watch(_musicRoots);
            Watch(_sharedLyricDir);
            Watch(_fontFamily);
            Watch(_fontFallbacks);
            Watch(_fontFile);
            Watch(_fontAssetName);
            Watch(_playedColor);
            Watch(_unplayedColor);
            Watch(_syncOffsetSeconds);
        }

        /// <summary>
        /// Re-reads every overlay setting.
        /// </summary>
        public static void PullSettings()
        {
            try
            {
                // The offset is copied even when the overlay is disabled, so re-enabling it later
                // uses the current value.
                _timeOffsetSeconds = _syncOffsetSeconds.Value;
                // When disabled, the method hides the overlay and skips font lookup and overlay
                // building entirely.
                if (!IsOverlayEnabled)
                {
                    SetOverlayVisible(false);
                    return;
                }

                // Runs before GetFont, which receives the same file path along with family,
                // fallbacks and asset name.
                FontProvider.LoadBundledFont(_fontFile.Value);
                TMPro.TMP_FontAsset font = FontProvider.GetFont(
                    _fontFamily.Value, _fontFallbacks.Value, _fontAssetName.Value, _fontFile.Value);
                LyricOverlay.EnsureBuilt(font, _fontSize.Value, _sortingOrder.Value);
                // The built-in fallbacks match the config defaults. For example, #FFD24A gives
                // 0xD2/255 ≈ 0.82 and 0x4A/255 ≈ 0.29, so an unparsable value still yields the
                // default colour.
                LyricOverlay.SetColors(
                    ParseColor(_playedColor.Value, new Color(1f, 0.82f, 0.29f, 1f)),
                    ParseColor(_unplayedColor.Value, Color.white));
                ApplyDisplaySettings();
            }
            catch (Exception e)
            {
                // Failures are logged and swallowed so Tick keeps running. Because Tick cleared
                // _settingsDirty beforehand, nothing retries until another setting changes.
                if (_log != null) { _log.LogError("[Lyriclib] settings apply failed: " + e); }
            }
        }

        /// <summary>
        /// Also called from UpdateScreenCheck, so a resolution change re-projects the overlay
        /// without a full PullSettings.
        /// </summary>
        private static void ApplyDisplaySettings()
        {
            LyricOverlay.ApplySettings(_mode.Value, _fontSize.Value, _lineWidth.Value,
                _offsetX.Value, _offsetY.Value, _anchorY.Value, _backgroundAlpha.Value);
        }

        /// <summary>
        /// Blank input returns the fallback. A missing '#' is added, so "ffd24a" parses as
        /// "#ffd24a"; anything ColorUtility rejects also returns the fallback.
        /// </summary>
        private static Color ParseColor(string hex, Color fallback)
        {
            if (string.IsNullOrWhiteSpace(hex)) { return fallback; }

            string cleaned = hex.Trim();
            if (!cleaned.StartsWith("#", StringComparison.Ordinal)) { cleaned = "#" + cleaned; }

            if (!ColorUtility.TryParseHtmlString(cleaned, out Color parsed)) { return fallback; }

            return parsed;
        }

        // region ===== Per-frame =====

        /// <summary>
        /// Per-frame update.
        /// </summary>
        /// <param name="deltaTime">Frame time.</param>
        public static void Tick(float deltaTime)
        {
            // SetOverlayVisible does nothing if the overlay is already hidden, so hiding here
            // every frame costs nothing.
            if (!IsReady || !IsOverlayEnabled) { SetOverlayVisible(false); return; }

            // The flag is cleared before PullSettings runs, so a throw inside it does not make
            // every frame retry.
            if (_settingsDirty)
            {
                _settingsDirty = false;
                PullSettings();
            }

            // Order matters: the screen check runs first, then pending catalog changes are applied
            // before the refresh. The final false here contrasts with the true that ReloadCatalog
            // passes after invalidating the cache.
            UpdateScreenCheck(deltaTime);
            TrackCatalog.ApplyPending();
            TrackCatalog.Refresh(CachedMusicRoots(), CachedSharedLyricDir(), false);
            PlaybackTracker.Tick(deltaTime, _autoDetect.Value, _minTrackSeconds.Value);

            // State read after the tracker's Tick, so it reflects this frame's detection.
            PlaybackState state = PlaybackTracker.Current;
            // Each hide path records a distinct reason. Diag logs a reason only when it differs
            // from the previous one.
            if (!state.Active) { Diag("idle:no track detected"); SetOverlayVisible(false); return; }

            // The API hide is checked before the menu test, so the reflection lookup is skipped
            // while hidden by the API.
            if (!_visible) { Diag("hidden by api"); SetOverlayVisible(false); return; }

            // The menu test only applies when the state is not playing, so a playing track stays
            // visible even on the title screen. Short-circuiting also keeps IsMenuScreen from
            // running when HideWhenNotInGame is off.
            if (_hideInMenus.Value && !state.Playing && IsMenuScreen())
            {
                Diag("hidden:menu screen detected (HideWhenNotInGame)");
                SetOverlayVisible(false);
                return;
            }

            DiagShown(state.DisplayName);
            Render(state);
        }

        /// <summary>
        /// Seconds accumulated since the last screen-size check.
        /// </summary>
        private static float _screenCheck;
        /// <summary>
        /// The -1 sentinels guarantee that the first check, after one second, applies display
        /// settings.
        /// </summary>
        private static int _lastScreenW = -1;
        private static int _lastScreenH = -1;
        private static bool _settingsDirty = true;

        // Only re-project on an actual Screen change, at most once a second.
        private static void UpdateScreenCheck(float deltaTime)
        {
            // At 60 fps (deltaTime ≈ 0.0167), about 61 frames pass before the accumulator exceeds
            // 1 and the size is compared.
            _screenCheck += deltaTime;
            if (_screenCheck <= 1f) { return; }
            _screenCheck = 0f;

            // Settings are re-applied only when the width or height really changed.
            if (Screen.width == _lastScreenW && Screen.height == _lastScreenH) { return; }

            _lastScreenW = Screen.width;
            _lastScreenH = Screen.height;
            ApplyDisplaySettings();
        }

        // apply visibility only when the state actually changes; this runs every frame
        private static void SetOverlayVisible(bool visible)
        {
            // Only a real transition reaches the overlay and the API event, so subscribers see one
            // event per change.
            if (_overlayShown == visible) { return; }

            _overlayShown = visible;
            LyricOverlay.SetVisible(visible);
            LyriclibApi.RaiseVisibilityChanged(visible);
        }

        // repeated diagnostics only log a song change, not every frame
        private static void DiagShown(string displayName)
        {
            // The method skips only when the previous diagnostic was a "shown:" entry for the same
            // name. After any other reason, showing the same song logs again.
            if (_lastDiag != null && _lastDiag.StartsWith("shown:", StringComparison.Ordinal) &&
                string.Equals(_lastShownName, displayName, StringComparison.Ordinal))
            {
                return;
            }

            _lastShownName = displayName;
            Diag("shown:" + displayName);
        }

        private static void Watch<T>(ConfigEntry<T> entry)
        {
            if (entry == null) { return; }

            // The handler only marks settings dirty. The work happens on the next Tick, not inside
            // the event.
            entry.SettingChanged += (s, e) => _settingsDirty = true;
        }

        private static void Diag(string reason)
        {
            // An identical reason returns early, which is what keeps per-frame calls from flooding
            // the log.
            if (string.Equals(_lastDiag, reason, StringComparison.Ordinal)) { return; }

            _lastDiag = reason;
            if (_log != null) { _log.LogInfo("[Lyriclib] overlay " + reason); }
        }

        // The title screen has no running round. StartOfRound.Instance
        // is the current global game-state instance, so when it is null we are in the menu.
        private static bool IsMenuScreen()
        {
            PropertyInfo prop = RoundInstanceProperty();
            // If the type or property cannot be found, the method reports "in game" so the overlay
            // is never hidden for that reason. Diag logs this message only once in a row.
            if (prop == null) { Diag("menu state unknown, assuming in game"); return false; }

            try
            {
                // The property is static, so the target is null. A null instance counts as the
                // menu, and any exception from the getter counts as in game.
                return prop.GetValue(null, null) == null;
            }
            catch { return false; }
        }

        private static bool _roundTypeSearched;
        private static Type _roundType;
        private static PropertyInfo _roundInstance;

        private static PropertyInfo RoundInstanceProperty()
        {
            // The search runs at most once, whether or not it succeeds, so assemblies are not
            // rescanned every frame.
            if (_roundTypeSearched) { return _roundInstance; }
            _roundTypeSearched = true;

            _roundType = FindType("StartOfRound");
            if (_roundType != null)
            {
                // Both public and non-public static properties named Instance are accepted.
                _roundInstance = _roundType.GetProperty("Instance",
                    BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            }

            if (_log != null)
            {
                _log.LogDebug("[Lyriclib] StartOfRound type: " +
                    (_roundType != null ? _roundType.FullName : "<not found>") +
                    " | Instance property: " + (_roundInstance != null ? "found" : "<missing>"));
            }
            return _roundInstance;
        }

        /// <summary>
        /// Returns the first type, in GetAssemblies order, whose simple name matches ordinally.
        /// Assemblies whose GetTypes throws are skipped, and the method returns null when nothing
        /// matches.
        /// </summary>
        private static Type FindType(string simpleName)
        {
            try
            {
                Assembly[] all = AppDomain.CurrentDomain.GetAssemblies();
                for (int i = 0; i < all.Length; i++)
                {
                    Type[] types;
                    try { types = all[i].GetTypes(); }
                    catch { continue; }

                    for (int k = 0; k < types.Length; k++)
                    {
                        Type t = types[k];
                        if (t != null && string.Equals(t.Name, simpleName, StringComparison.Ordinal))
                        {
                            return t;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        private static void Render(PlaybackState state)
        {
            // The comparison ignores case, so a path that differs only in letter case does not
            // trigger a new lookup.
            if (!string.Equals(state.AudioPath, _lastAudioPath, StringComparison.OrdinalIgnoreCase) ||
                !string.Equals(state.DisplayName, _lastDisplayName, StringComparison.OrdinalIgnoreCase))
            {
                ResolveTrack(state);
            }

            // A missing or empty document hides the overlay while tracking continues.
            if (_document == null || _document.IsEmpty) { SetOverlayVisible(false); return; }
            // Shown only once there are lines, so a track without lyrics doesn't flicker.
            SetOverlayVisible(true);

            // A positive offset shows the lyrics later: a clip time of 20 s with an offset of 0.5
            // looks up lyrics at 19.5 s.
            _playbackTime = state.Time - _timeOffsetSeconds;
            // A negative index is treated as "before the first line". The current text is then
            // empty, and index + 1 = 0 makes the first line the preview.
            int index = _document.IndexAt(_playbackTime);
            _currentLineText = index >= 0 ? _document.Lines[index].Text : string.Empty;
            _nextLineText = index + 1 < _document.Lines.Length ? _document.Lines[index + 1].Text : string.Empty;

            // Fill stays 0 without a current line. Otherwise word-timed lines use the
            // character-weighted WordProgress, and other lines use the document's LineProgress.
            float fill = 0f;
            if (index >= 0)
            {
                LyricLine line = _document.Lines[index];
                fill = line.HasWordTiming ? WordProgress(line, _playbackTime)
                                          : (float)_document.LineProgress(index, _playbackTime);
            }

            // The title is rebuilt after ResolveTrack or InvalidateTrackKey nulls it, or when
            // ShowTrackTitle is toggled.
            if (_cachedTitle == null || _cachedShowTitle != _showTitle.Value)
            {
                _cachedShowTitle = _showTitle.Value;
                _cachedTitle = BuildTitle(state);
            }

            LyricOverlay.UpdateView(_cachedTitle, _currentLineText, _nextLineText, fill,
                _karaoke.Value, _showNextLine.Value);
        }

        /// <summary>
        /// Lookup order is audio path, then display name when present, then the shared lyric
        /// folder, which is used when no entry matched or the entry has no lyric.
        /// </summary>
        private static void ResolveTrack(PlaybackState state)
        {
            _lastAudioPath = state.AudioPath;
            _lastDisplayName = state.DisplayName;
            // Clearing the title makes the next Render rebuild it from the newly resolved
            // document.
            _cachedTitle = null;

            _entry = TrackCatalog.FindByAudioPath(state.AudioPath);
            if (_entry == null && !string.IsNullOrEmpty(state.DisplayName))
            {
                _entry = TrackCatalog.FindByName(state.DisplayName);
            }
            // Called even with a null entry. The result may be null, which the checks below and
            // Render handle.
            _document = TrackCatalog.GetDocument(_entry);

            // the shared folder needs no audio at all, so it also covers streaming sources
            if (_entry == null || !_entry.HasLyric)
            {
                // Uses the entry's audio path when there is one, else the tracker's path, together
                // with a freshly resolved shared folder rather than the cached one.
                _document = TrackCatalog.GetDocument(TrackCatalog.ResolveLyric(
                    _entry != null ? _entry.AudioPath : state.AudioPath,
                    ResolveBepInExPath(_sharedLyricDir.Value)));
            }

            if (_document != null)
            {
                if (_log != null) { _log.LogInfo("[Lyriclib] lyrics loaded: " + _document.Path); }
            }
            else if (_log != null)
            {
                _log.LogWarning("[Lyriclib] no lyric for: path='" + (state.AudioPath ?? "<null>") +
                    "' name='" + (state.DisplayName ?? "<null>") + "' entry=" +
                    (_entry != null ? (_entry.LyricPath ?? "<no lrc>") : "<none>"));
            }
            // The event fires on every resolve, even without lyrics. The lyric path falls back to
            // the entry's LyricPath, then to empty. The title comes from the document or the
            // display name, and the artist is empty without a document.
            bool hasLyrics = _document != null && !_document.IsEmpty;
            string title = !string.IsNullOrEmpty(_document?.Title) ? _document.Title : state.DisplayName;
            LyriclibApi.RaiseTrackChanged(new LyricTrackInfo(
                state.DisplayName,
                state.AudioPath,
                _document != null ? _document.Path : (_entry != null ? _entry.LyricPath : string.Empty),
                hasLyrics,
                title,
                _document != null ? _document.Artist : string.Empty));
        }

        /// <summary>
        /// Called only from Render after the document is known to be non-empty, so the dereferences
        /// below do not see null. With the title shown and no document title, artist "A" and
        /// display name "song" produce "A - song".
        /// </summary>
        private static string BuildTitle(PlaybackState state)
        {
            // An empty result is still non-null, so it stays cached until the option is toggled or
            // the track key is invalidated.
            if (!_showTitle.Value) { return string.Empty; }

            string title = !string.IsNullOrEmpty(_document.Title) ? _document.Title : state.DisplayName;
            if (!string.IsNullOrEmpty(_document.Artist)) { title = _document.Artist + " - " + title; }
            return title ?? string.Empty;
        }

        // forces the next frame to re-resolve (reload / tag change / external push)
        private static void InvalidateTrackKey()
        {
            // The audio path and display name are nulled together so the next Render's key
            // comparison almost always differs and triggers ResolveTrack.
            _lastAudioPath = null;
            _lastDisplayName = null;
            _cachedTitle = null;
        }

        /// <summary>
        /// Progress is weighted by characters, not words. For example, with "ab" at 10 s, "cdef" at
        /// 11 s and DisplayEnd 13 s, the total is 6. At 12 s the first word is fully sung (2
        /// characters), the second is half done (4 × 0.5), and the result is 4/6 ≈ 0.67.
        /// </summary>
        private static float WordProgress(LyricLine line, double time)
        {
            List<LyricWord> words = line.Words;
            if (words == null || words.Count == 0) { return 0f; }

            // a tiny line (one word, almost no duration) would be filled instantly -
            // treat it as no sweep at all
            if (line.DisplayEnd - line.Time <= 0.05) { return 1f; }

            int total = 0;
            for (int i = 0; i < words.Count; i++) { total += words[i].Text.Length; }
            // Guards the division below when every word is empty text.
            if (total == 0) { return 0f; }

            int sungChars = 0;
            for (int index = 0; index < words.Count; index++)
            {
                LyricWord word = words[index];
                // A word ends where the next word starts; the last word ends at the line's
                // DisplayEnd.
                double wordEnd = index + 1 < words.Count ? words[index + 1].Time : line.DisplayEnd;
                if (time >= wordEnd)
                {
                    sungChars += word.Text.Length;
                    continue;
                }

                // In a gap before a word starts, the sweep stops at the characters already sung.
                if (time < word.Time) { break; }

                // The 1 ms floor avoids dividing by zero when two words share a timestamp.
                double span = Math.Max(0.001, wordEnd - word.Time);
                double inner = Math.Min(1d, Math.Max(0d, (time - word.Time) / span));
                return (float)((sungChars + word.Text.Length * inner) / total);
            }
            // Reached when the time is at or past every word's end (result 1) or when the loop
            // breaks in a gap.
            return (float)((double)sungChars / total);
        }

        /// <summary>
        /// Each cache is keyed by the raw config string, so the paths are re-split and re-resolved
        /// only when that string changes.
        /// </summary>
        private static string _rootCacheRaw;
        private static IEnumerable<string> _rootCache;
        private static string _sharedCacheRaw;
        private static string _sharedCache;

        private static IEnumerable<string> CachedMusicRoots()
        {
            string raw = _musicRoots.Value ?? string.Empty;
            if (_rootCache != null && string.Equals(raw, _rootCacheRaw, StringComparison.Ordinal))
            {
                return _rootCache;
            }
            _rootCacheRaw = raw;
            // The lazy SplitRoots sequence is copied into a list so it is evaluated once per
            // change and not on every Tick's refresh.
            _rootCache = new List<string>(SplitRoots(raw));
            return _rootCache;
        }

        private static string CachedSharedLyricDir()
        {
            string raw = _sharedLyricDir.Value ?? string.Empty;
            if (_sharedCache != null && string.Equals(raw, _sharedCacheRaw, StringComparison.Ordinal))
            {
                return _sharedCache;
            }
            _sharedCacheRaw = raw;
            _sharedCache = ResolveBepInExPath(raw);
            return _sharedCache;
        }

        /// <summary>
        /// Splits on ';' and '|' and drops parts that do not resolve. For "Music; |D:\Songs", the
        /// whitespace-only middle part becomes null and is dropped, leaving the resolved "Music"
        /// and "D:\Songs".
        /// </summary>
        private static IEnumerable<string> SplitRoots(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { yield break; }

            string[] parts = raw.Split(new char[] { ';', '|' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < parts.Length; i++)
            {
                string resolved = ResolveBepInExPath(parts[i]);
                if (!string.IsNullOrEmpty(resolved)) { yield return resolved; }
            }
        }

        private static string ResolveBepInExPath(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) { return null; }

            // Surrounding whitespace and double quotes are removed, so a quoted path copied from
            // Explorer still works.
            string value = raw.Trim().Trim('\"');
            if (value.Length == 0) { return null; }

            try
            {
                if (!Path.IsPathRooted(value))
                {
                    // Relative paths are combined with the BepInEx root, or with "." when that
                    // root is null. GetFullPath then normalises the result, and any exception,
                    // such as one caused by invalid characters, returns null.
                    value = Path.Combine(Paths.BepInExRootPath ?? ".", value);
                }
                return Path.GetFullPath(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only invalidates the key, so the next Render re-resolves the lyric for the new state.
        /// </summary>
        internal static void OnTrackChanged(PlaybackState state)
        {
            InvalidateTrackKey();
            if (_log != null) { _log.LogInfo("[Lyriclib] track playing: " + state.DisplayName); }
        }

        /// <summary>
        /// Clears the document, entry, texts and time, and hides the overlay. The stopped event is
        /// raised on every call.
        /// </summary>
        internal static void OnTrackStopped()
        {
            _document = null;
            _entry = null;
            _currentLineText = string.Empty;
            _nextLineText = string.Empty;
            _playbackTime = 0d;
            InvalidateTrackKey();
            SetOverlayVisible(false);

            if (_log != null) { _log.LogDebug("[Lyriclib] track stopped"); }
            LyriclibApi.RaiseTrackStopped();
        }

        /// <summary>
        /// Manual feed for an audio source the auto-detector cannot reach - for example a
        /// mod that plays its music through its own player object.
        /// </summary>
        /// <param name="audioPath">Path of the audio source; the .lrc is the same path with .lrc.</param>
        /// <param name="timeSeconds">Playhead within the clip.</param>
        /// <param name="durationSeconds">Clip length.</param>
        /// <param name="displayName">Optional clip name.</param>
        public static void PushPlayback(string audioPath, double timeSeconds, double durationSeconds,
            string displayName = null)
        {
            PlaybackTracker.PushExternal(audioPath, displayName, timeSeconds, durationSeconds, 1.5f);
        }

        /// <summary>Stops the external feed and hides the overlay.</summary>
        public static void ClearPlayback()
        {
            // Track state is reset at once instead of waiting for the tracker to notice the feed
            // has ended.
            PlaybackTracker.ClearExternal();
            OnTrackStopped();
        }

        /// <summary>Re-scans the catalog.</summary>
        public static void ReloadCatalog()
        {
            // A forced refresh uses the uncached split of the current roots. The key is then
            // invalidated so the playing track is matched again against the new catalog.
            TrackCatalog.InvalidateCache();
            TrackCatalog.Refresh(SplitRoots(_musicRoots.Value), ResolveBepInExPath(_sharedLyricDir.Value), true);
            InvalidateTrackKey();
        }

        /// <summary>Programmatic show/hide.</summary>
        public static void SetVisible(bool visible)
        {
            // SetVisible(true) does not show anything by itself; the next Tick decides. Hiding
            // takes effect immediately.
            _visible = visible;
            if (!visible) { SetOverlayVisible(false); }
        }

        public static void Shutdown()
        {
            // The tracker stops before the overlay is destroyed. Resetting _overlayShown to false
            // means later hide calls stay no-ops instead of touching a destroyed overlay.
            PlaybackTracker.Shutdown();
            LyricOverlay.Destroy();
            // The overlay is gone, so the first Tick after a new Initialize builds it again.
            _settingsDirty = true;
            _overlayShown = false;
            _currentLineText = string.Empty;
            _nextLineText = string.Empty;
            _playbackTime = 0d;
            _document = null;
            _entry = null;
            // Cleared last. Until a new Initialize, Tick only takes its early hide path.
            IsReady = false;
        }
    }
}
