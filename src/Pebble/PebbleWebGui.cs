/*
 * Serves a small HTTP dashboard on the loopback address that reads and edits Pebble's pricing
 * data, dialog data, NPC placement and bank balance. Start opens an HttpListener and a background
 * thread whose Loop takes one request at a time and passes it to Handle. Handle refuses
 * cross-origin writes and routes each path to one handler. Handlers that change game state do not
 * change it on the listener thread: they give a delegate to the plugin's RunOnMainThread and then
 * write their reply. Stop clears the running flag and closes the listener, which ends the loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json;
using UnityEngine;

namespace Pebble;

public class PebbleWebGui
{
    private readonly PebblePlugin m_plugin;
    private readonly int m_port;
    private HttpListener? m_listener;
    private Thread? m_thread;
    /// <summary>
    /// Marked volatile because Start and Stop write it on the caller's thread while Loop reads it
    /// on the background thread.
    /// </summary>
    private volatile bool m_running;

    public PebbleWebGui(PebblePlugin plugin, int port)
    {
        m_plugin = plugin;
        // A port of 0 or -1 becomes 8789, so the prefix is always a valid positive port.
        m_port = port > 0 ? port : 8789;
    }

    public bool IsRunning => m_running;

    /// <summary>
    /// If any step throws, for example when the port is already taken, the flag is reset and a
    /// warning is logged. The game then carries on without the dashboard.
    /// </summary>
    public void Start()
    {
        try
        {
            m_listener = new HttpListener();
            m_listener.Prefixes.Add($"http://127.0.0.1:{m_port}/");
            m_listener.Start();
            m_running = true;

            // As a background thread it does not keep the process alive when the game exits.
            m_thread = new Thread(Loop) { IsBackground = true };
            m_thread.Start();

            PebblePlugin.Log.LogInfo($"[Pebble] Web manager available at http://127.0.0.1:{m_port}/");
        }
        catch (Exception e)
        {
            m_running = false;
            PebblePlugin.Log.LogWarning($"[Pebble] Could not start web manager: {e.Message}");
        }
    }

    /// <summary>
    /// The flag is cleared first. When Stop makes the blocked GetContext throw, Loop sees m_running
    /// as false and leaves instead of waiting again. A second Stop call finds m_listener null and
    /// only clears the flag.
    /// </summary>
    public void Stop()
    {
        m_running = false;
        try
        {
            if (m_listener != null)
            {
                m_listener.Stop();
                m_listener.Close();
            }
        }
        catch { }
        m_listener = null;
    }

    private void Loop()
    {
        // The condition is checked again after every request, so a Stop takes effect once the
        // current request finishes.
        while (m_running && m_listener != null && m_listener.IsListening)
        {
            try
            {
                // GetContext blocks until a request arrives, and requests are handled one after
                // another, so a slow handler delays the next request. Exceptions, including the
                // one raised when the listener stops, are swallowed.
                HttpListenerContext context = m_listener.GetContext();
                Handle(context);
            }
            catch { }
        }
    }

    private void Handle(HttpListenerContext context)
    {
        try
        {
            string path = context.Request.Url.AbsolutePath;
            // Only methods other than GET and HEAD are checked for origin. GET and HEAD requests
            // are answered whatever their origin.
            if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "HEAD" && IsCrossOrigin(context.Request))
            {
                context.Response.StatusCode = 403;
                Write(context, "text/plain", "Forbidden");
                return;
            }

            // AbsolutePath leaves out the query string, so "/state?x=1" still matches "/state".
            switch (path)
            {
                case "/":
                case "/index.html":
                    Write(context, "text/html; charset=utf-8", Page.Html);
                    break;
                case "/state":
                    HandleState(context);
                    break;
                case "/apply":
                    HandleApply(context);
                    break;
                case "/bank":
                    HandleBank(context);
                    break;
                case "/dialog_state":
                    HandleDialogState(context);
                    break;
                case "/dialog_apply":
                    HandleDialogApply(context);
                    break;
                case "/placement":
                    HandlePlacement(context);
                    break;
                case "/reset":
                    HandleReset(context);
                    break;
                default:
                    context.Response.StatusCode = 404;
                    Write(context, "text/plain", "Not Found");
                    break;
            }
        }
        catch (Exception e)
        {
            try
            {
                context.Response.StatusCode = 500;
                Write(context, "text/plain", "Internal Error: " + e.Message);
            }
            catch { }
        }
    }

    /// <summary>
    /// This handler has no method check, so any method that passes the origin test gets the
    /// snapshot. GoldHeld counts the coin item by its shared name and is 0 when there is no local
    /// player or no inventory.
    /// </summary>
    private void HandleState(HttpListenerContext context)
    {
        Player? localPlayer = Player.m_localPlayer;
        var payload = new
        {
            Workshop = PebblePricing.Data.Workshop,
            Packs = PebblePricing.Data.BackpackUpgrades,
            Harness = PebblePricing.Data.HarnessTiers,
            Potions = PebblePricing.Data.Potions,
            Curios = PebblePricing.Data.RareCurios,
            Provisions = PebblePricing.Data.Provisions,
            Bounties = PebblePricing.Data.Bounties,
            Barter = PebblePricing.Data.Barter,
            Bank = new
            {
                Balance = PebbleBank.Balance,
                PlayerConnected = localPlayer != null,
                PlayerName = localPlayer != null ? localPlayer.GetPlayerName() : "",
                GoldHeld = (localPlayer != null && localPlayer.GetInventory() != null)
                    ? localPlayer.GetInventory().CountItems(PebbleBank.GetSharedName(PebbleBank.CoinItemName))
                    : 0
            }
        };

        // The property names of the anonymous object, such as Workshop and Bank, become the JSON
        // keys.
        string json = JsonConvert.SerializeObject(payload);
        Write(context, "application/json; charset=utf-8", json);
    }

    private void HandleApply(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "POST")
        {
            context.Response.StatusCode = 405;
            Write(context, "text/plain", "Method Not Allowed");
            return;
        }

        string body;
        // The body is decoded with the encoding the request declares rather than a fixed one.
        using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
        {
            body = reader.ReadToEnd();
        }

        // An empty body or the literal null deserializes to null and gets a 400. Malformed JSON
        // throws instead and reaches Handle's 500.
        var updated = JsonConvert.DeserializeObject<PebblePricingData>(body);
        if (updated != null)
        {
            m_plugin.RunOnMainThread(delegate
            {
                PebblePricing.ApplyAndSave(updated);
            });
            Write(context, "application/json", @"{""status"":""ok""}");
        }
        else
        {
            context.Response.StatusCode = 400;
            Write(context, "text/plain", "Invalid Config Payload");
        }
    }

    private void HandleDialogState(HttpListenerContext context)
    {
        // The whole dialog data object is sent as it is held in memory.
        string json = JsonConvert.SerializeObject(PebbleDialog.Data);
        Write(context, "application/json; charset=utf-8", json);
    }

    private void HandleDialogApply(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "POST")
        {
            context.Response.StatusCode = 405;
            Write(context, "text/plain", "Method Not Allowed");
            return;
        }

        string body;
        using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
        {
            body = reader.ReadToEnd();
        }

        var updated = JsonConvert.DeserializeObject<PebbleDialogData>(body);
        if (updated != null)
        {
            m_plugin.RunOnMainThread(delegate
            {
                // The new data replaces the old before Save and ReloadAudio run, so both of them
                // work from the posted content.
                PebbleDialog.Data = updated;
                PebbleDialog.Save();
                PebbleDialog.ReloadAudio();
            });
            Write(context, "application/json", @"{""status"":""ok""}");
        }
        else
        {
            context.Response.StatusCode = 400;
            Write(context, "text/plain", "Invalid Dialog Payload");
        }
    }

    private void HandleBank(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "POST")
        {
            context.Response.StatusCode = 405;
            Write(context, "text/plain", "Method Not Allowed");
            return;
        }

        string body;
        using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
        {
            body = reader.ReadToEnd();
        }

        try
        {
            // The anonymous object only fixes the shape of the payload. Fields missing from the
            // body come out as defaults, so an omitted amount is 0.
            var anonType = new { action = "", amount = 0L, balance = 0L };
            var payload = JsonConvert.DeserializeAnonymousType(body, anonType);

            if (payload != null)
            {
                m_plugin.RunOnMainThread(delegate
                {
                    // Each action has its own guard: deposit and withdraw need an amount above 0,
                    // and set needs a balance of 0 or more. For example,
                    // {"action":"withdraw","amount":0} matches no branch, changes nothing, and
                    // still gets the "ok" reply.
                    if (payload.action == "deposit" && payload.amount > 0)
                    {
                        PebbleBank.Deposit(payload.amount);
                    }
                    else if (payload.action == "withdraw" && payload.amount > 0)
                    {
                        PebbleBank.Withdraw(payload.amount);
                    }
                    else if (payload.action == "set" && payload.balance >= 0)
                    {
                        PebbleBank.ServerSetBalance(payload.balance);
                    }
                });
                // The reported balance is read on the listener thread when the reply is written.
                Write(context, "application/json", $@"{{""status"":""ok"",""balance"":{PebbleBank.Balance}}}");
                return;
            }
        }
        catch (Exception e)
        {
            context.Response.StatusCode = 400;
            Write(context, "text/plain", "Error: " + e.Message);
            return;
        }

        context.Response.StatusCode = 400;
        Write(context, "text/plain", "Invalid Bank Payload");
    }

    /// <summary>
    /// NpcScale defaults to 2 so that a body omitting it keeps the normal size instead of 0. The
    /// offsets and yaw default to 0.
    /// </summary>
    private class PlacementBody
    {
        public float NpcScale { get; set; } = 2f;
        public float NpcOffsetX { get; set; }
        public float NpcOffsetY { get; set; }
        public float NpcOffsetZ { get; set; }
        public float NpcYaw { get; set; }
    }

    private void HandlePlacement(HttpListenerContext context)
    {
        if (context.Request.HttpMethod == "GET")
        {
            // When no workshop data is loaded, a fresh WorkshopConfig supplies the values, and
            // every reported value is clamped through WorkshopConfig.
            WorkshopConfig current = PebblePricing.Data.Workshop ?? new WorkshopConfig();
            string json = JsonConvert.SerializeObject(new
            {
                NpcScale = WorkshopConfig.ClampScale(current.NpcScale),
                NpcOffsetX = WorkshopConfig.ClampOffset(current.NpcOffsetX),
                NpcOffsetY = WorkshopConfig.ClampOffset(current.NpcOffsetY),
                NpcOffsetZ = WorkshopConfig.ClampOffset(current.NpcOffsetZ),
                NpcYaw = WorkshopConfig.ClampYaw(current.NpcYaw)
            });

            Write(context, "application/json; charset=utf-8", json);
            return;
        }

        if (context.Request.HttpMethod != "POST")
        {
            context.Response.StatusCode = 405;
            Write(context, "text/plain", "Method Not Allowed");
            return;
        }

        string body;
        using (var reader = new StreamReader(context.Request.InputStream, context.Request.ContentEncoding))
        {
            body = reader.ReadToEnd();
        }

        PlacementBody? updated = JsonConvert.DeserializeObject<PlacementBody>(body);
        if (updated == null)
        {
            context.Response.StatusCode = 400;
            Write(context, "text/plain", "Invalid Placement Payload");
            return;
        }

        // The posted values go to CommitPlacement without the clamping that the GET branch
        // applies.
        m_plugin.RunOnMainThread(delegate
        {
            PebbleCompanion.CommitPlacement(
                updated.NpcScale,
                updated.NpcOffsetX,
                updated.NpcOffsetY,
                updated.NpcOffsetZ,
                updated.NpcYaw);
        });
        Write(context, "application/json", @"{""status"":""ok""}");
    }

    private void HandleReset(HttpListenerContext context)
    {
        if (context.Request.HttpMethod != "POST")
        {
            context.Response.StatusCode = 405;
            Write(context, "text/plain", "Method Not Allowed");
            return;
        }

        // Defaults are created and saved first. Then the placed companions and the piece prefab
        // have their placement refreshed, all within one delegate.
        m_plugin.RunOnMainThread(delegate
        {
            PebblePricing.CreateDefaults();
            PebblePricing.Save(announce: true);
            PebbleCompanion.RefreshAllPlacements();
            PebblePiece.RefreshPrefabPlacement();
        });
        Write(context, "application/json", @"{""status"":""ok""}");
    }

    private bool IsCrossOrigin(HttpListenerRequest request)
    {
        string? origin = request.Headers["Origin"];
        if (string.IsNullOrEmpty(origin))
        {
            string? referer = request.Headers["Referer"];
            if (string.IsNullOrEmpty(referer))
            {
                return false;
            }
            if (!Uri.TryCreate(referer, UriKind.Absolute, out Uri refererUri))
            {
                return true;
            }
            origin = refererUri.GetLeftPart(UriPartial.Authority);
        }

        return !string.Equals(origin, $"http://127.0.0.1:{m_port}", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(origin, $"http://localhost:{m_port}", StringComparison.OrdinalIgnoreCase);
    }

    private static void Write(HttpListenerContext context, string contentType, string content)
    {
        // ContentLength64 uses the UTF-8 byte count, not the character count, so non-ASCII text
        // gets the right length.
        byte[] buffer = Encoding.UTF8.GetBytes(content);
        context.Response.ContentType = contentType;
        context.Response.ContentLength64 = buffer.Length;
        context.Response.OutputStream.Write(buffer, 0, buffer.Length);
        // Closing the output stream completes the response, so each handler calls Write at most
        // once.
        context.Response.OutputStream.Close();
    }
}
