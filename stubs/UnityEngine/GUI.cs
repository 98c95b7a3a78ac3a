// Stand-in for the game engine's UnityEngine API: the immediate-mode GUI (GUI, GUIStyle,
// GUIContent, GUISkin, Event). There is no screen: each OnGUI pass is recorded instead (every
// label, button, text field and texture with its on-screen rect), and a host or a test reads the
// last pass and queues a click, typing or a scroll at a screen point for the next pass.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace UnityEngine;

public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
public enum TextClipping { Overflow, Clip }
public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }
public enum EventType { MouseDown = 0, MouseUp = 1, MouseMove = 2, MouseDrag = 3, KeyDown = 4, KeyUp = 5, ScrollWheel = 6, Repaint = 7, Layout = 8, Used = 12 }

// One thing drawn in an OnGUI pass: Kind is "label", "button", "field" or "texture"; Text is the
// visible text (rich-text tags removed); Rect is where it sits on the screen.
public sealed class GUIDrawn
{
    public string Kind, Text;
    public Rect Rect;
    public Color Color;
    public override string ToString() => Kind + " '" + Text + "' " + Rect;
}

public static class GUI
{
    static GUISkin s_skin;
    // Each open scroll view: the offset from its contents to the screen and its visible screen rect.
    static readonly List<(Vector2 offset, Rect clip)> s_views = new List<(Vector2, Rect)>();
    static List<GUIDrawn> s_pass = new List<GUIDrawn>();
    static List<GUIDrawn> s_last = new List<GUIDrawn>();
    static Vector2? s_click, s_typeAt, s_scrollAt;
    static string s_typed;
    static Vector2 s_scrollBy;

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

    // What the last OnGUI pass drew, in call order.
    public static IReadOnlyList<GUIDrawn> LastPass => s_last;

    // The first label or button of the last pass whose visible text is text, else the first
    // that contains it, or null.
    public static GUIDrawn Find(string text) =>
        s_last.Find(d => d.Kind != "texture" && d.Kind != "field" && d.Text == text) ??
        s_last.Find(d => d.Kind != "texture" && d.Kind != "field" && d.Text.Contains(text));

    // In the next pass the mouse goes down at this screen point: the first button under it that
    // is not clipped away returns true.
    public static void Click(Vector2 screenPoint) => s_click = screenPoint;

    // Clicks the centre of the label found by Find; false when there is none.
    public static bool Click(string text)
    {
        GUIDrawn d = Find(text);
        if (d != null) Click(d.Rect.center);
        return d != null;
    }

    // In the next pass the text field under this point returns text instead of its own.
    public static void Type(Vector2 screenPoint, string text) { s_typeAt = screenPoint; s_typed = text; }

    // In the next pass the scroll view under this point scrolls by delta (kept within its range).
    public static void Scroll(Vector2 screenPoint, Vector2 delta) { s_scrollAt = screenPoint; s_scrollBy = delta; }

    static Vector2 Offset => s_views.Count > 0 ? s_views[^1].offset : Vector2.zero;

    // The rect on the screen, or null when it lies wholly outside the open scroll views.
    static Rect? OnScreen(Rect r)
    {
        Rect s = new Rect(r.x + Offset.x, r.y + Offset.y, r.width, r.height);
        if (s_views.Count == 0) return s;
        Rect c = s_views[^1].clip;
        return s.xMax <= c.x || s.x >= c.xMax || s.yMax <= c.y || s.y >= c.yMax ? null : s;
    }

    // True when the point is inside the rect and inside every open scroll view.
    static bool Hit(Rect? screen, Vector2? point) =>
        screen.HasValue && point.HasValue && screen.Value.Contains(point.Value) && (s_views.Count == 0 || s_views[^1].clip.Contains(point.Value));

    static Rect? Record(string kind, Rect r, string text, Color c)
    {
        Rect? s = OnScreen(r);
        if (s.HasValue) s_pass.Add(new GUIDrawn { Kind = kind, Text = text, Rect = s.Value, Color = c });
        return s;
    }

    static string Visible(string text, GUIStyle style) => style.richText ? Regex.Replace(text ?? "", "<[^>]*>", "") : text ?? "";

    public static void Label(Rect position, string text) => Label(position, new GUIContent(text), skin.label);
    public static void Label(Rect position, string text, GUIStyle style) => Label(position, new GUIContent(text), style);
    public static void Label(Rect position, GUIContent content) => Label(position, content, skin.label);
    public static void Label(Rect position, GUIContent content, GUIStyle style) =>
        Record("label", position, Visible(content?.text, style ?? GUIStyle.none), (style ?? GUIStyle.none).normal.textColor * color);
    public static void DrawTexture(Rect position, Texture image) => DrawTexture(position, image, ScaleMode.StretchToFill);
    public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode, bool alphaBlend = true)
    {
        if (image != null) Record("texture", position, image.name, color);
    }

    public static bool Button(Rect position, string text) => Button(position, new GUIContent(text), skin.button);
    public static bool Button(Rect position, string text, GUIStyle style) => Button(position, new GUIContent(text), style);
    public static bool Button(Rect position, GUIContent content, GUIStyle style)
    {
        Rect? s = Record("button", position, Visible(content?.text, style ?? GUIStyle.none), (style ?? GUIStyle.none).normal.textColor * color);
        Event e = Event.current;
        if (e == null || e.type != EventType.MouseDown || !Hit(s, s_click)) return false;
        e.Use();
        return true;
    }

    public static string TextField(Rect position, string text, GUIStyle style)
    {
        Rect? s = OnScreen(position);
        if (Hit(s, s_typeAt))
        {
            text = s_typed;
            s_typeAt = null;
        }
        Record("field", position, text ?? "", style.normal.textColor);
        return text ?? "";
    }

    // Contents are drawn at the view's position less the scroll and clipped to the view. The
    // scroll position comes back kept within the scrollable range.
    public static Vector2 BeginScrollView(Rect position, Vector2 scrollPosition, Rect viewRect)
    {
        Rect? s = OnScreen(position);
        if (Hit(s, s_scrollAt))
        {
            scrollPosition += s_scrollBy;
            s_scrollAt = null;
        }
        scrollPosition = new Vector2(
            Mathf.Clamp(scrollPosition.x, 0f, Mathf.Max(0f, viewRect.width - position.width)),
            Mathf.Clamp(scrollPosition.y, 0f, Mathf.Max(0f, viewRect.height - position.height)));
        Rect clip = s ?? new Rect(0f, 0f, 0f, 0f);
        if (s.HasValue && s_views.Count > 0)
        {
            Rect outer = s_views[^1].clip;
            float x = Mathf.Max(clip.x, outer.x), y = Mathf.Max(clip.y, outer.y);
            clip = new Rect(x, y, Mathf.Min(clip.xMax, outer.xMax) - x, Mathf.Min(clip.yMax, outer.yMax) - y);
        }
        Vector2 offset = Offset + position.position - scrollPosition;
        if (Event.current != null) Event.current.mousePosition -= offset - Offset;
        s_views.Add((offset, clip));
        return scrollPosition;
    }

    public static void EndScrollView()
    {
        if (s_views.Count == 0)
        {
            Debug.LogError("GUI: EndScrollView was called without a BeginScrollView.");
            return;
        }
        Vector2 inner = Offset;
        s_views.RemoveAt(s_views.Count - 1);
        if (Event.current != null) Event.current.mousePosition += inner - Offset;
    }

    // Engine.Step wraps its OnGUI pass in these.
    internal static void BeginFrame()
    {
        color = backgroundColor = contentColor = Color.white;
        s_views.Clear();
        s_pass = new List<GUIDrawn>();
        Vector3 mouse = Input.mousePosition;
        Event.current = s_click.HasValue
            ? new Event { type = EventType.MouseDown, mousePosition = s_click.Value }
            : new Event { type = EventType.Repaint, mousePosition = new Vector2(mouse.x, Screen.height - mouse.y) };
    }

    internal static void EndFrame()
    {
        if (s_views.Count != 0) Debug.LogError("GUI: " + s_views.Count + " BeginScrollView call(s) had no EndScrollView.");
        s_views.Clear();
        s_last = s_pass;
        s_click = s_typeAt = s_scrollAt = null;
        Event.current = null;
    }
}

public sealed class GUISkin : ScriptableObject
{
    public GUIStyle label { get; set; } = new GUIStyle { name = "label", wordWrap = true };
    public GUIStyle button { get; set; } = new GUIStyle { name = "button", alignment = TextAnchor.MiddleCenter };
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
