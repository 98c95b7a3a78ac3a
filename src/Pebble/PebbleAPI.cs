using System;
using System.Collections.Generic;
using UnityEngine;

namespace Pebble
{
    /// <summary>
    /// A tab another mod can contribute. The title is the one that appears as a button
    /// in the tab row; the render callback draws the tab's content.
    /// </summary>
    public class CustomTab
    {
        public string Title { get; set; }
        public Action<Rect> RenderCallback { get; set; }

        public CustomTab(string title, Action<Rect> renderCallback)
        {
            Title = title;
            RenderCallback = renderCallback;
        }
    }

    /// <summary>
    /// Extension point for other mods. A mod that wants to sit inside one tabbed client
    /// instead of shipping its own window registers a tab here.
    /// </summary>
    public static class PebbleAPI
    {
        /// <summary>
        /// This is the live list itself, in registration order. Tabs are never removed.
        /// </summary>
        public static IReadOnlyList<CustomTab> CustomTabs => s_customTabs;

        public static void RegisterTab(string tabTitle, Action<Rect> renderCallback)
        {
            if (string.IsNullOrEmpty(tabTitle) || renderCallback == null) return;
            // Titles are not de-duplicated: registering the same title twice adds two tabs.
            s_customTabs.Add(new CustomTab(tabTitle, renderCallback));
            PebblePlugin.Log.LogInfo("PebbleAPI: registered custom tab '" + tabTitle + "'");
        }

        // Convenience for mods that draw their own whole panel and do not want the rect.
        public static void RegisterTab(string tabTitle, Action renderCallback)
        {
            if (renderCallback == null) return;
            // The title and null checks happen in the Rect overload. The wrapper ignores the rect
            // it is given.
            RegisterTab(tabTitle, _ => renderCallback());
        }

        static readonly List<CustomTab> s_customTabs = new List<CustomTab>();
    }

    public class PebbleBankData
    {
        public long Balance { get; set; }
        public string LastUpdated { get; set; }
    }
}
