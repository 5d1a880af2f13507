using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;

namespace Lyriclib.Lyrics;

// Picks the TextMeshPro font of the overlay. Unity can only make a font from an installed
// family, so the font file shipped with the plugin is reported, never loaded.
internal static class FontProvider
{
    /// <summary>A common CJK character: an asset that has it can draw the lyrics.</summary>
    private const char CjkProbe = '中';

    private static readonly HashSet<string> ReportedFiles = new(StringComparer.OrdinalIgnoreCase);

    private static ManualLogSource? _log;
    private static bool _assetNamesLogged;
    private static string? _lastKey;
    private static TMP_FontAsset? _lastFont;

    public static void Initialize(ManualLogSource log)
    {
        _log = log;
        _lastKey = null;
        _lastFont = null;
    }

    /// <summary>Logs once for each path whether the shipped font file is there.</summary>
    public static void LoadBundledFont(string path)
    {
        if (string.IsNullOrEmpty(path) || !ReportedFiles.Add(path))
        {
            return;
        }
        _log?.LogInfo(File.Exists(path)
            ? "[Lyriclib] bundled font found at " + path + "; the game can use it only once it is installed"
            : "[Lyriclib] no bundled font at " + path);
    }

    /// <summary>
    /// The loaded asset named assetName, else a loaded LXGW asset, else the first installed family
    /// of family and the ';'-separated fallbacks, else any loaded asset that can draw CJK text,
    /// else null (TextMeshPro's default). Kept while the arguments stay the same.
    /// </summary>
    public static TMP_FontAsset? GetFont(string family, string fallbacks, string assetName, string fontFile)
    {
        string key = family + "\n" + fallbacks + "\n" + assetName + "\n" + fontFile;
        if (key == _lastKey)
        {
            return _lastFont;
        }
        _lastKey = key;

        TMP_FontAsset[] loaded = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
        if (!_assetNamesLogged)
        {
            _assetNamesLogged = true;
            _log?.LogInfo("[Lyriclib] loaded TMP font assets: " + string.Join(", ", loaded.Select(a => a.name)));
        }

        _lastFont = (string.IsNullOrEmpty(assetName) ? null : loaded.FirstOrDefault(a => a.name == assetName))
            ?? loaded.FirstOrDefault(a => a.name.IndexOf("LXGW", StringComparison.OrdinalIgnoreCase) >= 0)
            ?? FromInstalledFamily(family, fallbacks, fontFile)
            ?? loaded.FirstOrDefault(a => a.HasCharacter(CjkProbe));
        _log?.LogInfo("[Lyriclib] overlay font: " + (_lastFont != null ? _lastFont.name : "<TextMeshPro default>"));
        return _lastFont;
    }

    private static TMP_FontAsset? FromInstalledFamily(string family, string fallbacks, string fontFile)
    {
        string[] installed = Font.GetOSInstalledFontNames();
        foreach (string name in new[] { family }.Concat((fallbacks ?? string.Empty).Split(';')).Select(n => n?.Trim()))
        {
            if (!string.IsNullOrEmpty(name) && installed.Contains(name, StringComparer.OrdinalIgnoreCase))
            {
                TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(Font.CreateDynamicFontFromOSFont(name, 90));
                asset.name = name!;
                return asset;
            }
        }
        if (!string.IsNullOrEmpty(fontFile) && File.Exists(fontFile))
        {
            _log?.LogWarning("[Lyriclib] no wanted font family is installed; install " + fontFile + " to use it");
        }
        return null;
    }
}
