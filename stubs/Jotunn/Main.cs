// Stand-in for the Jotunn modding library: its own plug-in class, which hooks the game's start-up so
// the managers learn when the game's prefabs are loaded, and its shared log source. Plain working
// code written from what the plug-in calls; it is not the real library.
using System;
using BepInEx;
using BepInEx.Logging;
using Jotunn.Managers;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", Version)]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";
        public const string Version = "2.0.0";

        /// <summary>The awake instance, or null.</summary>
        public static Main Instance { get; private set; }

        private void Awake()
        {
            Instance = this;
            // Removed first so a second Awake never hooks the start-up twice.
            GameHost.PrefabsLoaded -= OnGamePrefabsLoaded;
            GameHost.PrefabsLoaded += OnGamePrefabsLoaded;
        }

        private void OnDestroy()
        {
            GameHost.PrefabsLoaded -= OnGamePrefabsLoaded;
            if (ReferenceEquals(Instance, this)) Instance = null;
        }

        private static void OnGamePrefabsLoaded()
        {
            PrefabManager.Instance.HandlePrefabsLoaded();
        }
    }

    /// <summary>The library's log, written through a log source named "Jotunn".</summary>
    public static class Logger
    {
        public static ManualLogSource Source { get; } = new ManualLogSource("Jotunn");

        public static void LogError(object data) => Source.LogError(data);
        public static void LogWarning(object data) => Source.LogWarning(data);
    }
}
