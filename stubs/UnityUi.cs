// Stand-in for Unity's UI graphics and TextMesh Pro's text: the settings that the mod reads and
// writes, with nothing drawn.
namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public bool raycastTarget { get; set; } = true;
    }

    public sealed class RawImage : Graphic
    {
    }
}

namespace TMPro
{
    public enum TextWrappingModes { Normal = 1, NoWrap = 0 }

    public enum TextOverflowModes { Overflow = 0 }

    public enum TextAlignmentOptions { Top = 0x202 }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text { get; set; } = "";

        public float fontSize { get; set; } = 36f;

        public bool richText { get; set; } = true;

        public bool enableAutoSizing { get; set; }

        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;

        public TextOverflowModes overflowMode { get; set; }

        public TextAlignmentOptions alignment { get; set; }
    }
}
