/*
 * This is the BepInEx entry point for the mod. Awake binds the config and exits early when the mod
 * is disabled. Otherwise it applies Harmony patches, starts the feature subsystems, optionally
 * registers a bounties tab and starts a web GUI. Other threads hand work back through
 * RunOnMainThread, and Update runs that work on Unity's main thread each frame. OnDestroy stops
 * the web GUI, shuts the subsystems down and removes this plugin's patches.
 */
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using System.Collections.Concurrent;
using System;
using UnityEngine;

namespace Pebble;

[BepInPlugin(PluginGUID, PluginName, PluginVersion)]
[BepInDependency(Jotunn.Main.ModGuid)]
[BepInDependency("com.cyvatra.cyvatra")]
public class PebblePlugin : BaseUnityPlugin
{
    public const string PluginGUID = "com.elvotia.pebble";
    public const string PluginName = "Pebble";
    public const string PluginVersion = "1.0.11";

    /// <summary>
    /// Concurrent so that callers off the main thread can add work while Update drains it.
    /// </summary>
    private readonly ConcurrentQueue<Action> m_mainThreadQueue = new ConcurrentQueue<Action>();

    internal static PebblePlugin Instance { get; private set; }
    internal static ManualLogSource Log;

    private Harmony m_harmony;
    private PebbleWebGui m_webGui;

    /// <summary>
    /// A null action is dropped. Anything else runs during a later Update call, in the order it was
    /// queued.
    /// </summary>
    public void RunOnMainThread(Action action)
    {
        if (action != null) m_mainThreadQueue.Enqueue(action);
    }

    private void Awake()
    {
        Instance = this;
        Log = Logger;
        // Settings must be bound before Enabled is read. When the mod is disabled, the early
        // return leaves m_harmony and m_webGui null, which OnDestroy allows for.
        PebbleSettings.Bind(Config);
        if (!PebbleSettings.Enabled.Value)
        {
            Log.LogInfo("Pebble is disabled in config.");
            return;
        }

        // A patching failure is logged and startup carries on, so the subsystems below still
        // start.
        try
        {
            m_harmony = new Harmony(PluginGUID);
            m_harmony.PatchAll();
            Log.LogInfo("Pebble: Harmony patches applied.");
        }
        catch (Exception e) { Log.LogError("Pebble: failed to apply Harmony patches: " + e); }

        PebblePricing.Initialize();
        QuestBoard.Initialize();
        PebbleDialog.Initialize();

        // The component is added only if none is present, so only one PebbleGUI exists on this
        // object.
        if (gameObject.GetComponent<PebbleGUI>() == null)
        {
            gameObject.AddComponent<PebbleGUI>();
        }

        if (PebbleSettings.BountiesEnabled.Value)
        {
            // The tab draws nothing while PebbleGUI.Instance is null.
            MyMods.HallClient.Bind("bounties", "Bounties", 40, rect => PebbleGUI.Instance?.DrawBounties(rect));
        }

        PebbleBank.Initialize();
        PebbleLiftBelt.Initialize();
        PebblePiece.Initialize();

        if (PebbleSettings.EnableWebGui.Value)
        {
            // A port of zero or below falls back to 8789.
            int port = PebbleSettings.WebPort.Value > 0 ? PebbleSettings.WebPort.Value : 8789;
            m_webGui = new PebbleWebGui(this, port);
            m_webGui.Start();
        }

        Log.LogInfo("Pebble v" + PluginVersion + " initialized successfully.");
    }

    private void Update()
    {
        MyMods.HallClient.Flush();
        while (m_mainThreadQueue.TryDequeue(out var action))
        {
            // Each action has its own try, so one exception is logged and the rest of the queue
            // still runs.
            try { action?.Invoke(); }
            catch (Exception e) { Log.LogError("Pebble: main thread action error: " + e); }
        }

        PebblePiece.EnsureLocalPlayerKnownPiece();
        PebbleBank.RegisterRPCs();
    }

    private void Start()
    {
        StartCoroutine(PebbleCompanion.RunStrayGolemCleanupRoutine());
    }

    private void OnDestroy()
    {
        // Null when the web GUI was disabled or Awake returned early.
        m_webGui?.Stop();
        PebblePiece.Shutdown();
        PebbleLiftBelt.Shutdown();
        PebbleCompanion.Shutdown();
        PebbleModel.Shutdown();
        try
        {
            // Unpatching by this Id removes only the patches this Harmony instance applied; errors
            // during teardown are ignored.
            m_harmony?.UnpatchAll(m_harmony.Id);
        }
        catch { }
    }
}
