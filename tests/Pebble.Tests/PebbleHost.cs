using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;
using Pebble;
using UnityEngine;

namespace Pebble.Tests
{
    /// <summary>
    /// Starts the plug-in the way examples/Host does, in a fresh BepInEx folder of its own, with
    /// the dashboard on a free port. Settings are written into the cfg file before the start.
    /// </summary>
    public static class PebbleHost
    {
        public const float Frame = 1f / 30f;

        public static string Root { get; private set; }
        public static int Port { get; private set; }
        public static GameObject Manager { get; private set; }
        public static PebblePlugin Plugin { get; private set; }
        public static Player Player { get; private set; }

        public static string CfgPath => Path.Combine(Paths.ConfigPath, PebblePlugin.PluginGUID + ".cfg");
        public static string DialogDir => Path.Combine(Paths.PluginPath, "Pebble");

        /// <summary>Settings as "section/key=value".</summary>
        public static void Start(params string[] settings) => Start(true, settings);

        public static void Start(bool world, params string[] settings)
        {
            Stop();
            Root = Path.Combine(Path.GetTempPath(), "pebble-tests", Guid.NewGuid().ToString("N"));
            Paths.ConfigPath = Path.Combine(Root, "config");
            Paths.PluginPath = Path.Combine(Root, "plugins");
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(DialogDir);
            Port = FreePort();
            WriteCfg(settings.Prepend("1 - General/WebPort=" + Port));
            Launch(world);
        }

        /// <summary>Starts again over the same folder, as the next game session would.</summary>
        public static void Restart()
        {
            Stop();
            Launch(true);
        }

        private static void Launch(bool world)
        {
            // Static state that the plug-in keeps for the life of the process.
            SetStatic(typeof(PebbleDialog), "s_pluginDir", DialogDir);
            PebbleDialog.Data = new PebbleDialogData();
            SetStatic(typeof(PebbleCompanion), "s_cleanupFinished", false);
            PebbleBank.UseBankForPurchases = true;
            ManualLogSource.ClearLines();

            Manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(Manager);
            Manager.AddComponent<Jotunn.Main>();
            Plugin = Manager.AddComponent<PebblePlugin>();
            if (world)
            {
                GameHost.LoadPrefabs();
                GameHost.StartWorld();
                Player = GameHost.SpawnPlayer();
            }
            Step();
        }

        public static void Stop()
        {
            if (Manager != null) UnityEngine.Object.DestroyImmediate(Manager);
            Manager = null;
            Plugin = null;
            Player = null;
            Engine.Reset();
            GameHost.Reset();
            PrefabManager.Reset();
        }

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++) Engine.Step(Frame);
        }

        /// <summary>
        /// Places the workshop the way the game does when the player builds it: an instance of
        /// the registered prefab at a position in the world.
        /// </summary>
        public static PebbleCompanion PlacePebble(Vector3 position)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(PebblePiece.PrefabName);
            GameObject placed = UnityEngine.Object.Instantiate(prefab, position, Quaternion.identity);
            return placed.GetComponent<PebbleCompanion>();
        }

        public static bool Logged(string text) => ManualLogSource.Lines.Any(l => l.Contains(text));

        public static void WriteCfg(System.Collections.Generic.IEnumerable<string> settings)
        {
            var text = new System.Text.StringBuilder();
            foreach (var group in settings.Select(s => s.Split('/', 2)).GroupBy(p => p[0]))
            {
                text.AppendLine("[" + group.Key + "]");
                foreach (var pair in group)
                {
                    string[] keyValue = pair[1].Split('=', 2);
                    text.AppendLine(keyValue[0] + " = " + keyValue[1]);
                }
                text.AppendLine();
            }
            File.WriteAllText(CfgPath, text.ToString());
        }

        /// <summary>
        /// Moves the model shipped next to Pebble.dll aside until disposed, so that the plug-in
        /// looks in its other folders.
        /// </summary>
        public static IDisposable HideShippedModel()
        {
            string shipped = Path.Combine(AppContext.BaseDirectory, "pebble_npc.glb");
            File.Move(shipped, shipped + ".aside", true);
            return new Restore(() => File.Move(shipped + ".aside", shipped, true));
        }

        private sealed class Restore : IDisposable
        {
            private readonly Action m_undo;
            public Restore(Action undo) { m_undo = undo; }
            public void Dispose() => m_undo();
        }

        public static void SetStatic(Type type, string field, object value) =>
            type.GetField(field, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).SetValue(null, value);

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
