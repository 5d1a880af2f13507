// Stand-in for the Unity engine (UnityEngine): not Unity, only the members that Lyriclib, its
// example host and its tests call. Objects live in one list until destroyed, a frame runs when
// the host calls EngineLoop.Frame, and an AudioSource plays as a clock over its clip's length.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace UnityEngine;

public class Object
{
    private static int _nextId;
    internal static readonly List<Object> Live = new();
    private readonly int _id = ++_nextId;
    internal bool Destroyed;

    public Object()
    {
        Live.Add(this);
    }

    public string name { get; set; } = string.Empty;

    public int GetInstanceID() => _id;

    // Destroyed at once rather than at the end of the frame, as nothing here waits for it.
    public static void Destroy(Object? obj)
    {
        if (obj is null || obj.Destroyed)
        {
            return;
        }
        obj.Destroyed = true;
        Live.Remove(obj);
        obj.OnDestroyed();
    }

    // There are no scenes to unload here, so every object already outlives them.
    public static void DontDestroyOnLoad(Object target)
    {
    }

    internal virtual void OnDestroyed()
    {
    }

    // Calls a message method such as Awake, Update or OnDestroy, whatever its visibility.
    internal static void SendMessage(object target, string method)
    {
        target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
            null, Type.EmptyTypes, null)?.Invoke(target, null);
    }

    // As in Unity, a destroyed object compares equal to null.
    public static bool operator ==(Object? a, Object? b)
    {
        bool aGone = a is null || a.Destroyed;
        bool bGone = b is null || b.Destroyed;
        return aGone || bGone ? aGone && bGone : ReferenceEquals(a, b);
    }

    public static bool operator !=(Object? a, Object? b) => !(a == b);

    public override bool Equals(object? other) => ReferenceEquals(this, other);

    public override int GetHashCode() => _id;
}

public class Component : Object
{
    public GameObject gameObject { get; internal set; } = null!;

    public Transform transform => gameObject.transform;

    internal override void OnDestroyed()
    {
        gameObject.Components.Remove(this);
        SendMessage(this, "OnDestroy");
    }
}

public class Behaviour : Component
{
    /// <summary>
    /// Unlike Unity, setting enabled sends no OnEnable or OnDisable; it only decides whether
    /// EngineLoop.Frame calls Update.
    /// </summary>
    public bool enabled { get; set; } = true;
}

public class MonoBehaviour : Behaviour
{
}

public sealed class GameObject : Object
{
    internal readonly List<Component> Components = new();

    public GameObject(string name)
    {
        this.name = name;
        // Every object gets a RectTransform, which is what a UI object has in Unity.
        transform = new RectTransform { gameObject = this, name = name };
    }

    public Transform transform { get; }

    public bool activeSelf { get; private set; } = true;

    /// <summary>
    /// Unlike Unity, changing activeSelf sends no OnEnable or OnDisable and children are not
    /// affected; EngineLoop.Frame checks only this object's own flag.
    /// </summary>
    public void SetActive(bool value) => activeSelf = value;

    public T AddComponent<T>() where T : Component
    {
        T component = Activator.CreateInstance<T>();
        component.gameObject = this;
        component.name = name;
        Components.Add(component);
        // Only Awake is sent here, whereas Unity also sends OnEnable and calls Start before the
        // first Update; neither this method nor EngineLoop.Frame ever calls Start.
        SendMessage(component, "Awake");
        return component;
    }

    internal override void OnDestroyed()
    {
        foreach (Transform child in transform.Children.ToArray())
        {
            Destroy(child.gameObject);
        }
        foreach (Component component in Components.ToArray())
        {
            Destroy(component);
        }
        Destroy(transform);
    }
}

public class Transform : Component
{
    internal readonly List<Transform> Children = new();

    public void SetParent(Transform parent, bool worldPositionStays)
    {
        // Unlike Unity, this only adds the transform to the new parent's Children: the previous
        // parent keeps it in its list, no parent property changes, and worldPositionStays is
        // ignored.
        parent.Children.Add(this);
    }
}

public sealed class RectTransform : Transform
{
    public Vector2 anchorMin { get; set; }
    public Vector2 anchorMax { get; set; }
    public Vector2 pivot { get; set; }
    public Vector2 anchoredPosition { get; set; }
    public Vector2 sizeDelta { get; set; }
}

public struct Vector2
{
    public float x;
    public float y;

    public Vector2(float x, float y)
    {
        this.x = x;
        this.y = y;
    }
}

public struct Color
{
    public float r;
    public float g;
    public float b;
    public float a;

    public Color(float r, float g, float b, float a)
    {
        this.r = r;
        this.g = g;
        this.b = b;
        this.a = a;
    }

    public static Color white => new(1f, 1f, 1f, 1f);
}

public static class ColorUtility
{
    // #RGB, #RRGGBB and #RRGGBBAA.
    public static bool TryParseHtmlString(string htmlString, out Color color)
    {
        color = default;
        string hex = htmlString.StartsWith("#", StringComparison.Ordinal) ? htmlString.Substring(1) : string.Empty;
        if (hex.Length == 3)
        {
            hex = string.Concat(hex.Select(c => new string(c, 2)));
        }
        if (hex.Length == 6)
        {
            hex += "FF";
        }
        if (hex.Length != 8 || !uint.TryParse(hex, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v))
        {
            return false;
        }
        color = new Color((v >> 24) / 255f, ((v >> 16) & 0xFF) / 255f, ((v >> 8) & 0xFF) / 255f, (v & 0xFF) / 255f);
        return true;
    }

    public static string ToHtmlStringRGBA(Color color)
    {
        return string.Concat(new[] { color.r, color.g, color.b, color.a }
            .Select(c => ((int)Math.Round(Math.Min(1f, Math.Max(0f, c)) * 255f)).ToString("X2", CultureInfo.InvariantCulture)));
    }
}

public static class Mathf
{
    public static float Max(float a, float b) => a > b ? a : b;
}

public static class Time
{
    public static float deltaTime { get; internal set; }
    public static float unscaledTime { get; internal set; }
}

// A fixed 1080p screen.
public static class Screen
{
    public static int width => 1920;
    public static int height => 1080;
}

public static class Resources
{
    public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live.OfType<T>().ToArray();

    public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();
}

/// <summary>
/// Not part of Unity: the engine's frame, which the host runs. It advances Time and calls the
/// Update of every live, enabled MonoBehaviour on an active GameObject.
/// </summary>
public static class EngineLoop
{
    public static void Frame(float deltaTime)
    {
        Time.deltaTime = deltaTime;
        Time.unscaledTime += deltaTime;
        foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
        {
            if (!behaviour.Destroyed && behaviour.enabled && behaviour.gameObject.activeSelf)
            {
                Object.SendMessage(behaviour, "Update");
            }
        }
    }
}

public sealed class AudioClip : Object
{
    private float[] _data = Array.Empty<float>();

    public int samples { get; private set; }
    public int channels { get; private set; }
    public int frequency { get; private set; }
    public float length => (float)samples / frequency;

    public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
    {
        return new AudioClip
        {
            name = name,
            samples = lengthSamples,
            channels = channels,
            frequency = frequency,
            _data = new float[lengthSamples * channels]
        };
    }

    public bool SetData(float[] data, int offsetSamples) => Copy(data, 0, _data, offsetSamples * channels, data.Length);

    public bool GetData(float[] data, int offsetSamples) => Copy(_data, offsetSamples * channels, data, 0, data.Length);

    private static bool Copy(float[] from, int fromIndex, float[] to, int toIndex, int count)
    {
        if (fromIndex + count > from.Length || toIndex + count > to.Length)
        {
            return false;
        }
        Array.Copy(from, fromIndex, to, toIndex, count);
        return true;
    }
}

// Plays nothing: the playhead follows the frames' unscaled time and stops at the clip's end.
public sealed class AudioSource : Behaviour
{
    private bool _playing;
    private float _startPosition;
    private float _startedAt;

    public AudioClip? clip { get; set; }
    public bool mute { get; set; }
    public float volume { get; set; } = 1f;

    private float Position => _playing ? _startPosition + (Time.unscaledTime - _startedAt) : _startPosition;

    public bool isPlaying => _playing && clip != null && Position < clip.length;

    public float time
    {
        get => clip == null ? 0f : Math.Min(Position, clip.length);
        set
        {
            _startPosition = value;
            _startedAt = Time.unscaledTime;
        }
    }

    public void Play()
    {
        _startedAt = Time.unscaledTime;
        _playing = true;
    }

    public void Stop()
    {
        _playing = false;
        _startPosition = 0f;
    }
}

public sealed class Font : Object
{
    public Font(string name)
    {
        this.name = name;
    }

    // The font files of the system's font folders, by file name.
    public static string[] GetOSInstalledFontNames()
    {
        return new[] { Environment.GetFolderPath(Environment.SpecialFolder.Fonts), "/usr/share/fonts" }
            .Where(dir => dir.Length > 0 && Directory.Exists(dir))
            .SelectMany(dir => Directory.EnumerateFiles(dir, "*.*", SearchOption.AllDirectories))
            .Select(Path.GetFileNameWithoutExtension)
            .ToArray();
    }

    /// <summary>
    /// The size argument is ignored here, where Unity uses it as the font's size, and no font is
    /// looked up, so any name gives a Font of that name.
    /// </summary>
    public static Font CreateDynamicFontFromOSFont(string fontname, int size) => new(fontname);
}

public enum RenderMode
{
    ScreenSpaceOverlay
}

public sealed class Canvas : Behaviour
{
    public RenderMode renderMode { get; set; }
    public int sortingOrder { get; set; }
}
