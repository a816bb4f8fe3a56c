// Stand-in for TextMeshPro as the game's IL2CPP build names it: a text that holds its settings.
using UnityEngine.UI;

namespace Il2CppTMPro;

public enum TextAlignmentOptions { Center }

public sealed class TMP_FontAsset { }

public static class TMP_Settings
{
    public static TMP_FontAsset? defaultFontAsset { get; set; }
}

public class TMP_Text : Graphic
{
    public TMP_FontAsset? font { get; set; }
    public string text { get; set; } = "";
    public float fontSize { get; set; }
    public TextAlignmentOptions alignment { get; set; }
}

public sealed class TextMeshProUGUI : TMP_Text { }
