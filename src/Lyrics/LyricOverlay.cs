using System;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace Lyriclib.Lyrics;

public enum OverlayMode
{
    /// <summary>Lyrics floating directly above the hotbar, with no panel.</summary>
    HudAboveHotbar,
    /// <summary>A panel of its own, with a background of its own opacity.</summary>
    FloatingWindow
}

// The on-screen lyrics: a screen-space canvas holding a panel with three lines (title, current
// line, next line). Built on the first EnsureBuilt and hidden until SetVisible(true).
internal static class LyricOverlay
{
    /// <summary>Reference pixels between the bottom of the screen and the top of the hotbar.</summary>
    private const float HotbarTop = 130f;
    /// <summary>The title and the next line are drawn at this share of the current line's size.</summary>
    private const float SideLineScale = 0.75f;
    private const float LineSpacing = 1.35f;

    private static ManualLogSource? _log;
    private static GameObject? _root;
    private static Canvas? _canvas;
    private static Image? _panel;
    private static TextMeshProUGUI? _title;
    private static TextMeshProUGUI? _current;
    private static TextMeshProUGUI? _next;
    private static string _playedHex = "FFD24AFF";
    private static string _unplayedHex = "FFFFFFFF";

    public static void Initialize(ManualLogSource log)
    {
        _log = log;
    }

    public static void EnsureBuilt(TMP_FontAsset? font, float fontSize, int sortingOrder)
    {
        if (_root == null)
        {
            Build();
        }
        _canvas!.sortingOrder = sortingOrder;
        foreach (TextMeshProUGUI text in new[] { _title!, _current!, _next! })
        {
            // Without a font of ours TextMeshPro keeps its default one.
            if (font != null)
            {
                text.font = font;
            }
        }
        SetSizes(fontSize);
    }

    private static void Build()
    {
        _root = new GameObject("LyriclibOverlay");
        Object.DontDestroyOnLoad(_root);
        // Shown only once Tick has a line to show.
        _root.SetActive(false);
        _canvas = _root.AddComponent<Canvas>();
        _canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        CanvasScaler scaler = _root.AddComponent<CanvasScaler>();
        // Sizes and offsets in the settings are reference pixels of a 1080p screen.
        scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);

        var panel = new GameObject("LyriclibPanel");
        panel.transform.SetParent(_root.transform, false);
        _panel = panel.AddComponent<Image>();
        _title = AddLine(panel, "LyriclibTitle");
        _current = AddLine(panel, "LyriclibCurrentLine");
        _next = AddLine(panel, "LyriclibNextLine");
        _log?.LogInfo("[Lyriclib] overlay built");
    }

    private static TextMeshProUGUI AddLine(GameObject panel, string name)
    {
        var line = new GameObject(name);
        line.transform.SetParent(panel.transform, false);
        TextMeshProUGUI text = line.AddComponent<TextMeshProUGUI>();
        text.alignment = TextAlignmentOptions.Center;
        return text;
    }

    private static void SetSizes(float fontSize)
    {
        _current!.fontSize = fontSize;
        _title!.fontSize = fontSize * SideLineScale;
        _next!.fontSize = fontSize * SideLineScale;
    }

    /// <summary>Does nothing before the overlay is built.</summary>
    public static void ApplySettings(OverlayMode mode, float fontSize, float lineWidth, float offsetX, float offsetY,
        float anchorY, float backgroundAlpha)
    {
        if (_root == null)
        {
            return;
        }
        SetSizes(fontSize);
        bool window = mode == OverlayMode.FloatingWindow;
        _panel!.enabled = window;
        _panel.color = new Color(0f, 0f, 0f, window ? backgroundAlpha : 0f);

        // The window is centred on its anchor; the HUD lines stand on the hotbar.
        RectTransform panel = _panel.rectTransform;
        panel.anchorMin = panel.anchorMax = new Vector2(0.5f, window ? anchorY : 0f);
        panel.pivot = new Vector2(0.5f, window ? 0.5f : 0f);
        panel.anchoredPosition = new Vector2(offsetX, (window ? 0f : HotbarTop) + offsetY);

        float current = fontSize * LineSpacing;
        float side = current * SideLineScale;
        panel.sizeDelta = new Vector2(lineWidth, side + current + side);
        // Stacked from the top of the panel: title, current line, next line.
        PlaceLine(_title!, lineWidth, side, 0f);
        PlaceLine(_current!, lineWidth, current, side);
        PlaceLine(_next!, lineWidth, side, side + current);
    }

    private static void PlaceLine(TextMeshProUGUI text, float width, float height, float fromTop)
    {
        RectTransform rect = text.rectTransform;
        rect.anchorMin = rect.anchorMax = rect.pivot = new Vector2(0.5f, 1f);
        rect.anchoredPosition = new Vector2(0f, -fromTop);
        rect.sizeDelta = new Vector2(width, height);
    }

    public static void SetColors(Color played, Color unplayed)
    {
        _playedHex = ColorUtility.ToHtmlStringRGBA(played);
        _unplayedHex = ColorUtility.ToHtmlStringRGBA(unplayed);
    }

    /// <summary>
    /// With karaoke the first fill share of the current line's characters is drawn in the played
    /// colour. It runs every frame, so a text is set only when it changed.
    /// </summary>
    public static void UpdateView(string title, string current, string next, float fill, bool karaoke, bool showNext)
    {
        if (_root == null)
        {
            return;
        }
        current ??= string.Empty;
        int split = karaoke ? (int)(Math.Min(1f, Math.Max(0f, fill)) * current.Length) : 0;
        string painted = current.Length == 0 ? string.Empty
            : (split > 0 ? "<color=#" + _playedHex + ">" + current.Substring(0, split) + "</color>" : string.Empty)
              + (split < current.Length ? "<color=#" + _unplayedHex + ">" + current.Substring(split) + "</color>" : string.Empty);
        SetLine(_title!, title);
        SetLine(_current!, painted);
        SetLine(_next!, showNext ? next : string.Empty);
    }

    private static void SetLine(TextMeshProUGUI text, string? value)
    {
        value ??= string.Empty;
        text.gameObject.SetActive(value.Length > 0);
        if (text.text != value)
        {
            text.text = value;
        }
    }

    public static void SetVisible(bool visible)
    {
        if (_root != null)
        {
            _root.SetActive(visible);
        }
    }

    /// <summary>A later EnsureBuilt builds the overlay again.</summary>
    public static void Destroy()
    {
        if (_root != null)
        {
            Object.Destroy(_root);
        }
        _root = null;
        _canvas = null;
        _panel = null;
        _title = _current = _next = null;
    }
}
