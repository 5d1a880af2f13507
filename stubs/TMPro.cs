// Stand-in for TextMeshPro (TMPro): not TextMeshPro, only the members that Lyriclib calls. A text
// keeps what it is given and draws nothing; a font asset knows only the characters added to it.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro;

public sealed class TMP_FontAsset : Object
{
    private readonly HashSet<char> _characters = new();

    public static TMP_FontAsset CreateFontAsset(Font font) => new() { name = font.name };

    public bool TryAddCharacters(string characters)
    {
        _characters.UnionWith(characters);
        return true;
    }

    public bool HasCharacter(char character) => _characters.Contains(character);
}

public enum TextAlignmentOptions
{
    Center
}

public sealed class TextMeshProUGUI : Graphic
{
    public string text { get; set; } = string.Empty;
    public TMP_FontAsset? font { get; set; }
    public float fontSize { get; set; } = 36f;
    public TextAlignmentOptions alignment { get; set; }
}
