/*
 * Builds one hidden template object for the NPC from a GLB file on disk, caches it, and hands the
 * same object back on later calls. GetCustomPrefab searches a fixed list of folders for two file
 * names and passes the first file found, with the sampled material, to PebbleGlb.Build. It then
 * deactivates the result, hides it and parents it under the plugin object. Shutdown calls
 * PebbleGlb.Release and destroys the cache, so the next call builds again. A missing file or a
 * failed build logs an error and returns null without caching, so each later call searches again.
 */
using System;
using System.IO;
using UnityEngine;

namespace Pebble
{
    /// <summary>
    /// Builds the workshop companion's model from its GLB file.
    /// </summary>
    public static class PebbleModel
    {
        private static GameObject s_prefab;

        public static GameObject GetCustomPrefab(Material sourceMaterial)
        {
            // Once the template is cached, sourceMaterial is ignored, so only the first call's
            // material is used.
            if (s_prefab != null) return s_prefab;

            string modelPath = FindModelPath();
            if (modelPath == null)
            {
                PebblePlugin.Log.LogError("Pebble: pebble_npc.glb was not found. The NPC cannot be built.");
                return null;
            }

            try
            {
                s_prefab = PebbleGlb.Build(modelPath, sourceMaterial);
                // The template stays inactive so it does not run or render in the scene;
                // PebblePiece activates its own copy.
                s_prefab.SetActive(false);
                // Hides the template from the hierarchy and keeps it out of scene saving;
                // PebblePiece clears these flags on its copy.
                s_prefab.hideFlags = HideFlags.HideAndDontSave;
                if (PebblePlugin.Instance != null)
                {
                    // Passing false keeps the built local transform instead of adjusting it to
                    // keep the world position.
                    s_prefab.transform.SetParent(PebblePlugin.Instance.transform, false);
                }
                return s_prefab;
            }
            catch (Exception ex)
            {
                PebblePlugin.Log.LogError("Pebble: failed to build the NPC from " + Path.GetFileName(modelPath) + ": " + ex);
                return null;
            }
        }

        public static void Shutdown()
        {
            PebbleGlb.Release();
            if (s_prefab != null)
            {
                UnityEngine.Object.Destroy(s_prefab);
                s_prefab = null;
            }
        }

        private static string FindModelPath()
        {
            // A null directory becomes an empty string, and the search loop skips empty entries.
            string assemblyDir = Path.GetDirectoryName(typeof(PebbleModel).Assembly.Location) ?? "";
            string[] dirs =
            {
                assemblyDir,
                Path.Combine(assemblyDir, "pebble_model"),
                Path.Combine(BepInEx.Paths.PluginPath ?? "", "Pebble"),
                Path.Combine(BepInEx.Paths.PluginPath ?? "", "Pebble", "pebble_model"),
                @"C:\Users\melbero\Documents\MyMods\Pebble\pebble_model",
                @"C:\Users\melbero\Documents\MyMods\Pebble",
            };

            // The legacy single-model name stays as a last-resort fallback.
            string[] files = { "pebble_npc.glb", "pebble_model.glb" };
            // The file name is the outer loop, so pebble_npc.glb in any folder beats
            // pebble_model.glb in the first folder. For example, with the legacy file next to the
            // DLL and the new name under the plugin's Pebble folder, the Pebble folder copy is
            // chosen.
            for (int f = 0; f < files.Length; f++)
            {
                for (int i = 0; i < dirs.Length; i++)
                {
                    // Folders that are empty strings or do not exist are skipped without checking
                    // for the file.
                    if (string.IsNullOrEmpty(dirs[i]) || !Directory.Exists(dirs[i])) continue;
                    string candidate = Path.Combine(dirs[i], files[f]);
                    if (File.Exists(candidate))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }
    }
}
