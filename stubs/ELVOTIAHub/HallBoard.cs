// Stand-in for the ELVOTIA Hub plug-in: one shared window whose tabs other mods register through
// HallBoard. HallPlugin is the Hub's plug-in component; the board is Ready once it has woken, and
// it draws the open tab from its own OnGUI.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ELVOTIAHub;

public static class HallBoard
{
    sealed class Tab { public string Id, Title; public int Order; public Action<Rect> Draw; }

    static readonly List<Tab> s_tabs = new List<Tab>();
    static Tab s_open;

    public static bool Ready { get; internal set; }
    public static bool IsOpen => s_open != null;
    // While true the Hub window stays hidden and leaves the screen to the mod that asked.
    public static bool Yielding { get; private set; }
    // Set by HoldEscape: the next Escape the Hub sees is left to the mod instead of closing it.
    internal static bool EscapeHeld;

    // The registered tabs as (id, title, order), in the order the window shows them.
    public static IReadOnlyList<(string Id, string Title, int Order)> Tabs => s_tabs.ConvertAll(t => (t.Id, t.Title, t.Order));

    static Tab Find(string id) => s_tabs.Find(t => string.Equals(t.Id, id, StringComparison.OrdinalIgnoreCase));

    // A second Register of an id replaces the first. Tabs are kept by order, then by arrival.
    public static void Register(string id, string title, int order, Action<Rect> draw)
    {
        if (string.IsNullOrEmpty(id) || draw == null) return;
        Tab old = Find(id);
        if (old != null) s_tabs.Remove(old);
        var tab = new Tab { Id = id, Title = title ?? id, Order = order, Draw = draw };
        int at = s_tabs.FindIndex(t => t.Order > order);
        s_tabs.Insert(at < 0 ? s_tabs.Count : at, tab);
        if (s_open == old && old != null) s_open = tab;
    }

    public static bool Open(string id)
    {
        Tab tab = Find(id);
        if (tab == null) return false;
        s_open = tab;
        return true;
    }

    public static void Close() => s_open = null;
    public static bool IsHosting(string id) => Find(id) != null;
    public static void SetYield(bool yieldScreen) => Yielding = yieldScreen;
    public static void HoldEscape() => EscapeHeld = true;

    internal static void Reset()
    {
        s_tabs.Clear();
        s_open = null;
        Ready = Yielding = EscapeHeld = false;
    }

    // The window: a row of tab buttons and the open tab's body below it.
    internal static void Draw()
    {
        if (s_open == null || Yielding) return;
        float width = Mathf.Min(960f, Screen.width - 40f), height = Mathf.Min(640f, Screen.height - 40f);
        Rect window = new Rect((Screen.width - width) * 0.5f, (Screen.height - height) * 0.5f, width, height);
        GUI.Label(new Rect(window.x + 10f, window.y + 6f, width - 20f, 24f), "ELVOTIA Hub");
        float tabWidth = s_tabs.Count > 0 ? (width - 20f) / s_tabs.Count : 0f;
        foreach (Tab tab in s_tabs.ToArray())
        {
            Rect r = new Rect(window.x + 10f + s_tabs.IndexOf(tab) * tabWidth, window.y + 34f, tabWidth - 4f, 28f);
            if (GUI.Button(r, tab.Title)) s_open = tab;
        }
        s_open?.Draw(new Rect(window.x + 10f, window.y + 70f, width - 20f, height - 80f));
    }
}

// The Hub's plug-in component, added to the loader's manager object like any other plug-in.
public class HallPlugin : MonoBehaviour
{
    void Awake() => HallBoard.Ready = true;

    // Escape closes the window unless a mod held it this frame.
    void LateUpdate()
    {
        if (HallBoard.IsOpen && !HallBoard.Yielding && !HallBoard.EscapeHeld && Input.GetKeyDown(KeyCode.Escape)) HallBoard.Close();
        HallBoard.EscapeHeld = false;
    }

    void OnGUI() => HallBoard.Draw();

    void OnDestroy() => HallBoard.Reset();
}
