/*
 * Late-binds by reflection to a static board type in another assembly, so a mod can add an IMGUI
 * tab to a shared window and open, close or query that window without a compile-time reference.
 * HallType resolves the type once. Every other member looks up its own member on first use and
 * caches the MethodInfo or PropertyInfo. Bind queues a tab, and Flush hands the queue to Register
 * once Ready reports true, so tabs bound early are kept until a later Flush. When the type is
 * absent, the members return false or do nothing.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace MyMods
{
    // Soft client for ELVOTIA Hub's unified window panel (HallBoard API, exported by the Hub plugin).
    // Every mod registers an IMGUI tab through this instead of opening its own inventory page.
    // Mods still load and keep their own UI if the Hub is absent.
    public static class HallClient
    {
        // Every member is late-bound, so a missing Hub or an older one without a member
        // does not take the mod down with it.
        static Type s_type; static bool s_miss;
        /// <summary>
        /// Caches both outcomes. s_miss stops a failed lookup from being repeated on every call, so
        /// a board assembly that appears later is not picked up.
        /// </summary>
        static Type HallType
        {
            get
            {
                if (s_type != null || s_miss) return s_type;
                s_type = Type.GetType("ELVOTIAHub.HallBoard, ELVOTIAHub");
                s_miss = s_type == null;
                return s_type;
            }
        }
        static MethodInfo s_register, s_open, s_close, s_hosting, s_yield, s_hold;
        static PropertyInfo s_ready, s_openProp;
        /// <summary>
        /// Looks up the Ready property on first use while the type exists. If the property is
        /// absent, s_ready stays null, so the lookup is retried on each read and false is returned.
        /// </summary>
        public static bool Ready    => s_ready   == null && HallType != null ? (s_ready   = HallType.GetProperty("Ready",  BindingFlags.Public | BindingFlags.Static))   != null && Convert.ToBoolean(s_ready.GetValue(null, null))   : s_ready   != null && Convert.ToBoolean(s_ready.GetValue(null, null));
        public static bool IsOpen   => s_openProp == null && HallType != null ? (s_openProp = HallType.GetProperty("IsOpen", BindingFlags.Public | BindingFlags.Static)) != null && Convert.ToBoolean(s_openProp.GetValue(null, null)) : s_openProp != null && Convert.ToBoolean(s_openProp.GetValue(null, null));

        struct Pending { public string Id, Title; public int Order; public Action<Rect> Draw; }
        static readonly List<Pending> s_pending = new List<Pending>();

        /// <summary>
        /// Ignores an empty id or a null draw. Ids are matched case-insensitively, so binding "Map"
        /// after "map" leaves only the newer entry; Flush is then tried at once.
        /// </summary>
        public static void Bind(string id, string title, int order, Action<Rect> draw)
        {
            if (string.IsNullOrEmpty(id) || draw == null) return;
            // Re-binding the same id replaces the stale action.
            for (int i = s_pending.Count - 1; i >= 0; i--)
                if (string.Equals(s_pending[i].Id, id, StringComparison.OrdinalIgnoreCase)) s_pending.RemoveAt(i);
            s_pending.Add(new Pending { Id = id, Title = title, Order = order, Draw = draw });
            Flush();
        }

        /// <summary>
        /// Registers every queued tab and empties the queue. While Ready is false the queue is left
        /// as it is, so a caller can retry Flush later.
        /// </summary>
        public static void Flush()
        {
            if (s_pending.Count == 0 || !Ready) return;
            for (int i = 0; i < s_pending.Count; i++)
            {
                Pending p = s_pending[i];
                TryRegister(p.Id, p.Title, p.Order, p.Draw);
            }
            s_pending.Clear();
        }

        /// <summary>
        /// Returns false when the board is not ready, has no Open method, or Open throws; otherwise
        /// returns Open's result converted to bool.
        /// </summary>
        public static bool TryOpen(string tabId)
        {
            if (!Ready) return false;
            if (s_open == null) s_open = HallType.GetMethod("Open", BindingFlags.Public | BindingFlags.Static);
            if (s_open == null) return false;
            try { return Convert.ToBoolean(s_open.Invoke(null, new object[] { tabId })); }
            catch (Exception) { return false; }
        }

        public static void Close()
        {
            if (HallType == null) return;
            if (s_close == null) s_close = HallType.GetMethod("Close", BindingFlags.Public | BindingFlags.Static);
            try { s_close?.Invoke(null, null); } catch (Exception) { }
        }

        /// <summary>
        /// Returns false for an empty id, an absent type or method, or a call that throws.
        /// </summary>
        public static bool IsHosting(string id)
        {
            if (HallType == null || string.IsNullOrEmpty(id)) return false;
            if (s_hosting == null) s_hosting = HallType.GetMethod("IsHosting", BindingFlags.Public | BindingFlags.Static);
            if (s_hosting == null) return false;
            try { return Convert.ToBoolean(s_hosting.Invoke(null, new object[] { id })); } catch (Exception) { return false; }
        }

        public static void SetYield(bool yieldScreen)
        {
            if (HallType == null) return;
            if (s_yield == null) s_yield = HallType.GetMethod("SetYield", BindingFlags.Public | BindingFlags.Static);
            try { s_yield?.Invoke(null, new object[] { yieldScreen }); } catch (Exception) { }
        }

        public static void HoldEscape()
        {
            if (HallType == null) return;
            if (s_hold == null) s_hold = HallType.GetMethod("HoldEscape", BindingFlags.Public | BindingFlags.Static);
            try { s_hold?.Invoke(null, null); } catch (Exception) { }
        }

        /// <summary>
        /// Only called from Flush after Ready is true, which needs HallType to have resolved.
        /// </summary>
        static void TryRegister(string id, string title, int order, Action<Rect> draw)
        {
            if (s_register == null) s_register = HallType.GetMethod("Register", BindingFlags.Public | BindingFlags.Static);
            // The argument array must follow Register's parameter order: id, title, order, draw.
            s_register?.Invoke(null, new object[] { id, title, order, draw });
        }
    }
}
