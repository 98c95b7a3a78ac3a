// Host example: does the part of the loader and the game for Pebble, and no more. It sets the
// loader's folders, adds Jotunn, the ELVOTIA Hub and the Pebble plug-in to one manager object,
// loads the game's prefabs, starts the world as server, spawns the local player and runs frames
// until stopped.
using System;
using System.IO;
using System.Threading;
using BepInEx;
using Pebble;
using UnityEngine;

string root = Path.Combine(AppContext.BaseDirectory, "BepInEx");
Paths.ConfigPath = Path.Combine(root, "config");
Paths.PluginPath = Path.Combine(root, "plugins");
Directory.CreateDirectory(Paths.ConfigPath);
Directory.CreateDirectory(Paths.PluginPath);

var manager = new GameObject("BepInEx_Manager");
UnityEngine.Object.DontDestroyOnLoad(manager);
manager.AddComponent<Jotunn.Main>();
manager.AddComponent<ELVOTIAHub.HallPlugin>();
manager.AddComponent<PebblePlugin>();

GameHost.LoadPrefabs();
GameHost.StartWorld();
GameHost.SpawnPlayer();

bool stopping = false;
Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopping = true; };
const float frame = 1f / 30f;
while (!stopping)
{
    Engine.Step(frame);
    Thread.Sleep(33);
}

UnityEngine.Object.Destroy(manager);
Engine.Step(frame);
