// Stand-in for the game engine's UnityEngine API: the immediate-mode GUI (GUI, GUIStyle,
// GUIContent, GUISkin, Event). There is no screen here: nothing is drawn, and no clicks or typing
// are delivered yet, so buttons return false and text fields return their text unchanged.
using System;
using System.Text.RegularExpressions;

namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextClipping { Overflow, Clip }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

public static class GUI
{
    static GUISkin s_skin;
    static int s_scrollViews;

    public static Color color { get; set; } = Color.white;
    public static Color backgroundColor { get; set; } = Color.white;
    public static Color contentColor { get; set; } = Color.white;

    public static GUISkin skin
    {
        get
        {
            if (s_skin == null)
            {
                s_skin = ScriptableObject.CreateInstance<GUISkin>();
                s_skin.hideFlags = HideFlags.HideAndDontSave;
            }
            return s_skin;
        }
        set => s_skin = value;
    }

    public static void Label(Rect position, string text) { }
    public static void Label(Rect position, string text, GUIStyle style) { }
    public static void Label(Rect position, GUIContent content) { }
    public static void Label(Rect position, GUIContent content, GUIStyle style) { }
    public static void Box(Rect position, string text) { }
    public static void DrawTexture(Rect position, Texture image) { }
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true) { }

    public static bool Button(Rect position, string text) => false;
    public static bool Button(Rect position, string text, GUIStyle style) => false;
    public static bool Button(Rect position, GUIContent content, GUIStyle style) => false;

    public static string TextField(Rect position, string text) => text ?? "";
    public static string TextField(Rect position, string text, GUIStyle style) => text ?? "";

    // The scroll position comes back kept within the scrollable range.
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
    {
        s_scrollViews++;
        return new Vector2(
            Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
            Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
    }

    public static void EndScrollView()
    {
        if (s_scrollViews > 0) s_scrollViews--;
        else Debug.LogError("GUI: EndScrollView was called without a BeginScrollView.");
    }

    // Engine.Step wraps its OnGUI pass in these.
    internal static void BeginFrame()
    {
        color = backgroundColor = contentColor = Color.white;
        s_scrollViews = 0;
        Vector3 mouse = Input.mousePosition;
        Event.current = new Event { type = EventType.Repaint, mousePosition = new Vector2(mouse.x, Screen.height - mouse.y) };
    }

    internal static void EndFrame()
    {
        if (s_scrollViews != 0) Debug.LogError("GUI: " + s_scrollViews + " BeginScrollView call(s) had no EndScrollView.");
        s_scrollViews = 0;
        Event.current = null;
    }
}

public sealed class GUISkin : ScriptableObject
{
    public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
    public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
    public GUIStyle box { get; set; } = new GUIStyle { name = "box", alignment = TextAnchor.UpperCenter };
    public GUIStyle textField { get; set; } = new GUIStyle { name = "textfield" };
}

public class GUIStyleState
{
    public Color textColor { get; set; } = Color.black;
    public Texture2D background { get; set; }
}

public class GUIStyle
{
    static GUIStyle s_none;

    public GUIStyle() { }

    public GUIStyle(GUIStyle other)
    {
        if (other == null) return;
        name = other.name;
        fontSize = other.fontSize;
        fontStyle = other.fontStyle;
        alignment = other.alignment;
        clipping = other.clipping;
        wordWrap = other.wordWrap;
        richText = other.richText;
        normal = Copy(other.normal);
        hover = Copy(other.hover);
        active = Copy(other.active);
    }

    static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };

    public static GUIStyle none => s_none ??= new GUIStyle { name = "none" };

    public string name { get; set; } = "";
    // 0 means the default font size.
    public int fontSize { get; set; }
    public FontStyle fontStyle { get; set; }
    public TextAnchor alignment { get; set; }
    public TextClipping clipping { get; set; }
    public bool wordWrap { get; set; }
    public bool richText { get; set; } = true;
    public GUIStyleState normal { get; set; } = new GUIStyleState();
    public GUIStyleState hover { get; set; } = new GUIStyleState();
    public GUIStyleState active { get; set; } = new GUIStyleState();

    // There is no font here, so text is measured with an average glyph of half the font
    // size in width and lines of 1.2 times the font size.
    float FontPixels => fontSize > 0 ? fontSize : 13f;
    float LineHeight => MathF.Ceiling(FontPixels * 1.2f);
    float CharWidth => FontPixels * 0.5f;

    string Visible(GUIContent content)
    {
        string text = content?.text ?? "";
        return richText ? Regex.Replace(text, "<[^>]*>", "") : text;
    }

    // With wordWrap, each paragraph takes as many lines as its width needs.
    public float CalcHeight(GUIContent content, float width)
    {
        int lines = 0;
        foreach (string paragraph in Visible(content).Split('\n'))
        {
            lines += wordWrap && width > 0f ? Math.Max(1, (int)MathF.Ceiling(paragraph.Length * CharWidth / width)) : 1;
        }
        return lines * LineHeight;
    }

    public Vector2 CalcSize(GUIContent content)
    {
        string[] lines = Visible(content).Split('\n');
        int longest = 0;
        foreach (string line in lines) longest = Math.Max(longest, line.Length);
        return new Vector2(longest * CharWidth, lines.Length * LineHeight);
    }
}

public class GUIContent
{
    public static readonly GUIContent none = new GUIContent("");
    public GUIContent() : this("") { }
    public GUIContent(string text) { this.text = text; }
    public string text { get; set; }
}

public sealed class Event
{
    // Set only during the OnGUI pass of Engine.Step.
    public static Event current { get; internal set; }
    public EventType type { get; set; }
    public Vector2 mousePosition { get; set; }
    public void Use() => type = EventType.Used;
}
