// Stand-in for Unity's immediate-mode GUI, with no renderer: Event.current is whatever the host
// sets for the pass, and GUI.Label and GUI.DrawTexture record what they draw in GUI.drawn, so a
// run can show it.
using System.Collections.Generic;

namespace UnityEngine
{
    public enum EventType { MouseDown = 0, MouseUp = 1, MouseDrag = 3, KeyDown = 4, ScrollWheel = 6, Repaint = 7, Used = 12 }

    public enum KeyCode { None = 0, Space = 32, Escape = 27 }

    public enum TextAnchor { UpperCenter = 1 }

    public enum TextClipping { Overflow = 0 }

    public sealed class Event
    {
        public static Event current { get; set; }

        public EventType type { get; set; }

        public Vector2 mousePosition { get; set; }

        public Vector2 delta { get; set; }

        public int button { get; set; }

        public KeyCode keyCode { get; set; }

        public void Use()
        {
            type = EventType.Used;
        }
    }

    public sealed class GUIStyleState
    {
        public Color textColor { get; set; }
    }

    public sealed class GUIStyle
    {
        public TextAnchor alignment { get; set; }

        public int fontSize { get; set; }

        public bool richText { get; set; }

        public bool wordWrap { get; set; }

        public TextClipping clipping { get; set; }

        public Font font { get; set; }

        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public static class GUI
    {
        // One thing drawn: where, the text of a label (null for a texture), and the colour.
        public readonly record struct Drawn(Rect Area, string Text, Color Color);

        public static readonly List<Drawn> drawn = new List<Drawn>();

        public static Color color { get; set; } = Color.white;

        public static int depth { get; set; }

        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        public static void Label(Rect position, string text, GUIStyle style)
        {
            drawn.Add(new Drawn(position, text, color));
        }

        public static void DrawTexture(Rect position, Texture image)
        {
            drawn.Add(new Drawn(position, null, color));
        }
    }

    public static class GUIUtility
    {
        // Turns what is drawn next by the angle in degrees about the pivot.
        public static void RotateAroundPivot(float angle, Vector2 pivotPoint)
        {
            float radians = angle * (float)System.Math.PI / 180f;
            float cos = (float)System.Math.Cos(radians), sin = (float)System.Math.Sin(radians);
            Matrix4x4 turn = new Matrix4x4
            {
                m00 = cos, m01 = -sin, m03 = pivotPoint.x - cos * pivotPoint.x + sin * pivotPoint.y,
                m10 = sin, m11 = cos, m13 = pivotPoint.y - sin * pivotPoint.x - cos * pivotPoint.y,
            };
            GUI.matrix = turn * GUI.matrix;
        }
    }
}
