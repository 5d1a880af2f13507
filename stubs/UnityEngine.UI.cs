// Stand-in for Unity UI (UnityEngine.UI): not Unity UI, only the members that Lyriclib's overlay
// sets. Nothing is drawn; the values stay on the objects for whoever reads them.
namespace UnityEngine.UI;

public sealed class CanvasScaler : Behaviour
{
    public enum ScaleMode
    {
        ConstantPixelSize,
        ScaleWithScreenSize
    }

    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; }
}

public class Graphic : MonoBehaviour
{
    public Color color { get; set; } = Color.white;
    public RectTransform rectTransform => (RectTransform)transform;
}

public sealed class Image : Graphic
{
}
