// Stand-in for Unity's immediate-mode GUI and the Input System's keyboard and gamepad. Nothing is
// painted: each OnGUI pass records what it drew (kind, text, screen rectangle) so that a person or a
// test can read the screen, and input given between frames is taken by the next pass.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum TextAnchor { MiddleLeft, MiddleCenter }
    public enum FontStyle { Normal, Bold }
    public enum TextClipping { Overflow, Clip }

    public record GUIStyleState
    {
        public Texture2D background;
        public Color textColor;
    }

    public class GUIStyle
    {
        public GUIStyle() { }

        public GUIStyle(GUIStyle other)
        {
            (fontSize, fontStyle, alignment, clipping, wordWrap, richText) = (other.fontSize, other.fontStyle, other.alignment, other.clipping, other.wordWrap, other.richText);
            (normal, hover, active, focused) = (other.normal with { }, other.hover with { }, other.active with { }, other.focused with { });
        }

        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public TextClipping clipping;
        public bool wordWrap, richText = true;
        public RectOffset border = new(), padding = new();
        public GUIStyleState normal = new(), hover = new(), active = new(), focused = new();
    }

    public class GUISkin
    {
        public readonly GUIStyle label = new(), box = new(), button = new(), textField = new();
    }

    public class GUIContent(string text, string tooltip = "")
    {
        public static GUIContent none => new("");
        public string text { get; } = text;
    }

    public static class GUI
    {
        // One thing drawn in the last pass, with its rectangle in screen pixels.
        public readonly record struct Item(string Kind, string Text, Rect Rect);

        public static readonly List<Item> Drawn = new();
        private static readonly Stack<Vector2> offsets = new();
        private static Vector2 offset;
        private static Vector2? click;
        private static string typed = "", nextControlName, focusedControl;
        private static float wheel;

        public static GUISkin skin { get; } = new();
        public static int depth { get; set; }
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;

        // A click at a screen point in the next pass: a Button there returns true, a TextField there takes focus.
        public static void Click(Vector2 screenPoint) => click = screenPoint;

        // Text typed into the focused TextField in the next pass; '\b' deletes a character.
        public static void Type(string text) => typed += text;

        // A scroll-wheel delta in layout units for the next scroll view.
        public static void Scroll(float delta) => wheel += delta;

        internal static void BeginPass()
        {
            Drawn.Clear();
            offsets.Clear();
            offset = Vector2.zero;
            matrix = Matrix4x4.identity;
        }

        internal static void EndPass()
        {
            // A click on nothing takes the focus away.
            if (click != null) focusedControl = null;
            (click, typed, wheel) = (null, "", 0);
        }

        private static Rect Record(string kind, string text, Rect rect)
        {
            var a = matrix.MultiplyPoint(new Vector3(rect.x + offset.x, rect.y + offset.y, 0));
            var b = matrix.MultiplyPoint(new Vector3(rect.x + offset.x + rect.width, rect.y + offset.y + rect.height, 0));
            var screen = new Rect(a.x, a.y, b.x - a.x, b.y - a.y);
            Drawn.Add(new Item(kind, text, screen));
            return screen;
        }

        private static bool Clicked(Rect screen)
        {
            if (click is not Vector2 point || !screen.Contains(point)) return false;
            click = null;
            return true;
        }

        public static void Label(Rect position, string text, GUIStyle style) => Record("Label", text, position);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Record("Label", content.text, position);
        public static void Box(Rect position, GUIContent content, GUIStyle style) => Record("Box", content.text, position);
        public static void DrawTexture(Rect position, Texture image) => Record("Texture", image ? image.name : "", position);
        public static bool Button(Rect position, string text, GUIStyle style) => Clicked(Record("Button", text, position));
        public static void SetNextControlName(string name) => nextControlName = name;
        public static string GetNameOfFocusedControl() => focusedControl ?? "";

        public static string TextField(Rect position, string text, int maxLength, GUIStyle style)
        {
            var controlName = nextControlName ?? "";
            nextControlName = null;
            if (Clicked(Record("TextField", text, position))) focusedControl = controlName;
            if (focusedControl != controlName || typed == "") return text;
            foreach (var c in typed) text = c == '\b' ? text[..Math.Max(0, text.Length - 1)] : text + c;
            typed = "";
            return text.Length > maxLength ? text[..maxLength] : text;
        }

        public static void BeginGroup(Rect position)
        {
            offsets.Push(offset);
            offset += position.position;
        }

        public static void EndGroup() => offset = offsets.Pop();

        public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
        {
            scrollPosition.y = Mathf.Clamp(scrollPosition.y + wheel, 0, Mathf.Max(0, viewRect.height - position.height));
            wheel = 0;
            Record("ScrollView", "", position);
            offsets.Push(offset);
            offset += position.position - scrollPosition;
            return scrollPosition;
        }

        public static void EndScrollView() => offset = offsets.Pop();
    }
}

namespace UnityEngine.InputSystem
{
    public class ButtonControl
    {
        private int pressedFrame = -1;
        public bool wasPressedThisFrame => pressedFrame == Time.frameCount;

        // Presses the control for the next frame only.
        public void Press() => pressedFrame = Time.frameCount + 1;
    }

    public class Keyboard
    {
        public static Keyboard current { get; } = new();
        public ButtonControl escapeKey { get; } = new();
    }

    public class Gamepad
    {
        public static Gamepad current { get; } = new();
        public ButtonControl buttonEast { get; } = new();
    }
}
