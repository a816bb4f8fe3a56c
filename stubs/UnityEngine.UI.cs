// Stand-in for Unity's UI: the canvas scaler, graphics and the two controls the mod uses.
namespace UnityEngine.UI;

public sealed class CanvasScaler : Component
{
    public enum ScaleMode { ScaleWithScreenSize }
    public ScaleMode uiScaleMode { get; set; }
    public Vector2 referenceResolution { get; set; }
    public float matchWidthOrHeight { get; set; }
}

public sealed class GraphicRaycaster : Component { }

public class Graphic : Component
{
    public Color color { get; set; } = new(1, 1, 1);
    public bool raycastTarget { get; set; } = true;
    public RectTransform rectTransform => (RectTransform)transform;
}

public sealed class Image : Graphic { }

public sealed class Slider : Component
{
    private float current;
    public Graphic? targetGraphic { get; set; }
    public RectTransform? handleRect { get; set; }

    // The value stays within 0 to 1. Nothing listens for changes, so setting it notifies no one.
    public float value
    {
        get => current;
        set => current = Mathf.Clamp01(value);
    }

    public void SetValueWithoutNotify(float input) => value = input;
}

public sealed class Toggle : Component
{
    public Graphic? targetGraphic { get; set; }
    public bool isOn { get; set; }

    public void SetIsOnWithoutNotify(bool value) => isOn = value;
}
