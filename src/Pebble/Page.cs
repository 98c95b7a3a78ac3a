/*
 * Reads the editor page from an embedded resource on first access, splices in the shared menubar
 * style and markup with the Pebble entry marked, and caches the result. If the resource is missing
 * or reading fails, the error is logged and a short fallback page is cached instead, so later
 * reads return it without retrying.
 */
using System;
using System.IO;
using System.Reflection;

namespace Pebble
{
    /// <summary>
    /// The editor HTML lives in Page.html (embedded at build time) so it can be edited as real HTML
    /// instead of a string literal.
    /// </summary>
    public static class Page
    {
        const string ResourceName = "Pebble.Page.html";

        static string s_html;

        public static string Html
        {
            get
            {
                if (s_html != null) return s_html;
                try
                {
                    var asm = Assembly.GetExecutingAssembly();
                    using (var stream = asm.GetManifestResourceStream(ResourceName))
                    {
                        if (stream == null) throw new InvalidOperationException("missing embedded resource " + ResourceName);
                        using (var reader = new StreamReader(stream))
                            s_html = reader.ReadToEnd();
                    }
                    // The style is substituted before the markup, and each call replaces every
                    // occurrence of its placeholder.
                    s_html = s_html.Replace("{{NAV_STYLE}}", MyMods.Web.WebNav.Style);
                    s_html = s_html.Replace("{{NAV}}", MyMods.Web.WebNav.Html("pebble"));
                }
                catch (Exception e)
                {
                    PebblePlugin.Log?.LogError("Pebble: the editor page could not be read: " + e.Message);
                    s_html = "<!DOCTYPE html><html><body style='background:#14171b;color:#d6d9dd;font:13px Consolas,monospace;padding:20px'>The Pebble editor page could not be loaded. See the BepInEx log.</body></html>";
                }
                return s_html;
            }
        }
    }
}
