/*
 * Loads Pebble's spoken lines from pebble_dialog.json in the plugin folder, merges in built-in
 * default lines and writes the result back. It then starts loading every audio clip the lines
 * refer to. Speak picks a random line from one category, shows its text as overhead NPC chat and
 * plays its clip from an AudioSource on the speaker. Initialize fixes the order: create the audio
 * folder, Load, EnsureDefaults, Save, then ReloadAudio. Data and Clips are static state shared
 * with callers such as the companion.
 */
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Pebble
{
    public static class PebbleDialog
    {
        // Prefer the assembly location; fall back to Paths.PluginPath.
        private static string s_pluginDir;
        /// <summary>
        /// The first result is cached in s_pluginDir, and every later call returns it unchanged. An
        /// empty assembly folder, or one that doesn't exist, falls back to a "Pebble" folder under
        /// the BepInEx plugin path.
        /// </summary>
        public static string PluginDir
        {
            get
            {
                if (!string.IsNullOrEmpty(s_pluginDir))
                {
                    return s_pluginDir;
                }
                string assemblyDir = Path.GetDirectoryName(typeof(PebbleDialog).Assembly.Location) ?? "";
                string fallbackDir = Path.Combine(Paths.PluginPath ?? "", "Pebble");
                s_pluginDir = (!string.IsNullOrEmpty(assemblyDir) && Directory.Exists(assemblyDir)) ? assemblyDir : fallbackDir;
                return s_pluginDir;
            }
        }

        private static string ConfigPath { get { return Path.Combine(PluginDir, "pebble_dialog.json"); } }

        public static string AudioDir { get { return Path.Combine(PluginDir, "audio"); } }

        /// <summary>
        /// Load replaces this object as a whole; callers read the six categories from it.
        /// </summary>
        public static PebbleDialogData Data = new PebbleDialogData();
        /// <summary>
        /// Audio clips are looked up here by the file name stored on each line.
        /// </summary>
        public static ClipLibrary Clips = new ClipLibrary();

        public static void Initialize()
        {
            if (!Directory.Exists(AudioDir))
            {
                Directory.CreateDirectory(AudioDir);
            }
            Load();
            EnsureDefaults();
            // Saving after the merge writes any newly added default lines into the user's file.
            Save(); // Persist merged data to disk
            ReloadAudio();
        }

        public static void Load()
        {
            try
            {
                if (File.Exists(ConfigPath))
                {
                    // With no file, Data is left as it was, which on first start is an empty
                    // object; text that deserializes to null also gives an empty object.
                    Data = JsonConvert.DeserializeObject<PebbleDialogData>(File.ReadAllText(ConfigPath)) ?? new PebbleDialogData();
                }
            }
            catch (Exception e)
            {
                PebblePlugin.Log.LogError("Pebble: Failed to load dialog config: " + e);
                // A parse failure resets to an empty data object. Initialize's Save then
                // overwrites the unreadable file with the defaults only, so the user's lines and
                // audio links are kept beside it first.
                Data = new PebbleDialogData();
                try { File.Copy(ConfigPath, ConfigPath + ".bak", true); } catch { }
            }
        }

        public static void Save()
        {
            try
            {
                string dir = Path.GetDirectoryName(ConfigPath);
                if (!Directory.Exists(dir))
                {
                    Directory.CreateDirectory(dir);
                }
                // Indented so the file stays readable for hand editing.
                string json = JsonConvert.SerializeObject(Data, Formatting.Indented);
                File.WriteAllText(ConfigPath, json);
            }
            catch (Exception e)
            {
                PebblePlugin.Log.LogError("Pebble: Failed to save dialog config: " + e);
            }
        }

        public static void ReloadAudio()
        {
            // Collects each distinct audio file name across all six categories; blank names are
            // dropped.
            HashSet<string> names = new HashSet<string>();
            names.UnionWith(Data.Broke.Select(x => x.AudioFile));
            names.UnionWith(Data.Browsing.Select(x => x.AudioFile));
            names.UnionWith(Data.Greeting.Select(x => x.AudioFile));
            names.UnionWith(Data.Leaving.Select(x => x.AudioFile));
            names.UnionWith(Data.Random.Select(x => x.AudioFile));
            names.UnionWith(Data.Purchase.Select(x => x.AudioFile));
            names.RemoveWhere(string.IsNullOrWhiteSpace);

            // With nothing referenced, Clips is left untouched and only a warning naming both
            // paths is logged.
            if (names.Count == 0)
            {
                PebblePlugin.Log.LogWarning("Pebble: no audio files referenced by the dialog config at '" + ConfigPath + "'. Expected 'audio' folder at '" + AudioDir + "'.");
                return;
            }

            if (PebblePlugin.Instance != null)
            {
                // Loading runs as a coroutine on the plugin's MonoBehaviour. Without
                // PebblePlugin.Instance nothing is loaded and nothing is logged. The callback logs
                // the loaded and failed counts once LoadAll invokes it.
                PebblePlugin.Instance.StartCoroutine(Clips.LoadAll(names, AudioDir, () =>
                {
                    PebblePlugin.Log.LogInfo($"Pebble: Loaded {Clips.Loaded} audio clips, {Clips.Failed} failed.");
                }));
            }
        }

        /// <summary>
        /// Matches on exact Text only, so a default line the user edited even slightly counts as
        /// missing and is added again beside the edited copy.
        /// </summary>
        private static void AddMissing(List<DialogLine> list, params string[] texts)
        {
            foreach (var t in texts)
            {
                if (!list.Any(l => l.Text == t))
                {
                    list.Add(new DialogLine { Text = t });
                }
            }
        }

        /// <summary>
        /// Only appends lines that are absent; existing user lines and their AudioFile links are
        /// kept in place and in order.
        /// </summary>
        private static void EnsureDefaults()
        {
            AddMissing(Data.Broke,
                "I trade in gold and blood, wanderer. Not pockets full of resin and wood chips.",
                "Come back when your purse clinks louder than your knees.",
                "By Brokkr's beard, even the greydwarfs carry more coin than you.",
                "I sell dwarven steel, not charity. Go punch a beech tree.",
                "What, did a neck rob you on the way over?",
                "My prices are set in stone. Your budget is clearly made of mud.",
                "I've seen greylings with better financial planning.",
                "Is that a purse, or just a very sad, empty leather bag?",
                "I accept gold. I do not accept IOUs written on birch bark."
            );

            AddMissing(Data.Browsing,
                "Window shopping? In Valheim? Watch out, or a mosquito will give you a free piercing while you browse.",
                "Look all you want, but staring never forged an axe.",
                "Careful leaning on that counter—you don't look like you can afford to replace it.",
                "The runes say patience is a virtue. My ledger says otherwise.",
                "You’re breathing on the merchandise. That’ll be two copper coins.",
                "Are you waiting for the prices to drop, or for Yggdrasil to wither? Both will take an eternity.",
                "Go on, keep looking. I'll just stand here and slowly judge your armor.",
                "Fascinating, isn't it? Try actually buying it next time."
            );

            AddMissing(Data.Greeting,
                "Ah, another dead warrior looking for shiny things to die in.",
                "Smells like swamp water and desperation. What do you need?",
                "Step into the light. If you're a draugr, at least tell me you brought your own coin.",
                "Make it quick. The forge is hot, and my temper is shorter than my stride.",
                "Welcome. Wipe your boots. No, seriously, they're tracking ash everywhere.",
                "You survived the wolves to get here? Good. More coin for me.",
                "Ah, my favorite walking target practice. Welcome back."
            );

            AddMissing(Data.Leaving,
                "Try not to lose that to a falling log on your way home.",
                "No refunds when you inevitably feed it to a sea serpent.",
                "A pleasure doing business. Tell the Valkyries where you bought your gear when they drag you back.",
                "May Odin bless your path... because you'll need it wearing that.",
                "Take care of that. It's probably worth more than your life.",
                "Remember, if you die, I call dibs on the scraps!"
            );

            // Remove retired lines
            Data.Random.RemoveAll(x => x.Text == "Just because I'm made of stone doesn't mean I can't feel the drafts in here.");
            Data.Random.RemoveAll(x => x.Text == "If another neck wanders in here, I'm throwing a rock at it.");

            // Removal runs first, so the two retired Random lines are gone from the data before
            // Save writes the file.
            AddMissing(Data.Random,
                "These wooden longhouses are an insult to proper dwarven stonemasonry.",
                "Do you ever think about how much time you spend chopping wood? It's excessive.",
                "*Grumbles softly in dwarven*",
                "If another neck wanders in here, I'm throwing an anvil at it.",
                "Yes, I see you standing there. No, I'm not going to dance for you.",
                "I miss the mountains. The air was thinner, and there were fewer Vikings.",
                "Don't mind me, just polishing my wares while you loiter."
            );

            AddMissing(Data.Purchase,
                "A fine choice. I made that one myself.",
                "Ah, you actually have some coin. Good.",
                "Excellent doing business with you.",
                "Don't break it on the first skeleton you see.",
                "Gold for iron. A fair trade.",
                "Enjoy it. And no refunds."
            );
        }

        /// <summary>
        /// Does nothing when the source is null or the list is null or empty.
        /// </summary>
        public static void Speak(GameObject source, List<DialogLine> lines)
        {
            if (source == null || lines == null || lines.Count == 0) return;

            // The integer overload of Random.Range excludes its upper bound, so the index runs
            // from 0 to Count-1.
            var line = lines[UnityEngine.Random.Range(0, lines.Count)];
            // A picked line with neither text nor audio ends the call; no other line is tried.
            if (string.IsNullOrWhiteSpace(line.Text) && string.IsNullOrWhiteSpace(line.AudioFile)) return;

            if (!string.IsNullOrWhiteSpace(line.Text))
            {
                float height = 1.2f;
                Renderer rend = source.GetComponentInChildren<Renderer>();
                if (rend != null)
                {
                    // The height is the top of the first renderer's bounds above the source's
                    // pivot plus 0.2, and at least 0.8. For example, a top at 2.5 with the pivot
                    // at 0.5 gives 2.2; without a renderer it stays 1.2.
                    height = Mathf.Max(0.8f, rend.bounds.max.y - source.transform.position.y + 0.2f);
                }

                Chat.instance.SetNpcText(
                    source,
                    Vector3.up * height,
                    20f,
                    5f,
                    "Pebble",
                    line.Text,
                    false
                );
            }

            if (!string.IsNullOrWhiteSpace(line.AudioFile))
            {
                // A file that failed to load, or was never loaded, yields no clip, and the text is
                // still shown alone.
                AudioClip clip = Clips.Get(line.AudioFile);
                if (clip != null)
                {
                    // An existing AudioSource is reused as it is; only a newly added one gets the
                    // 3D setup: fully spatial, a linear fade from 2 to 15 m, and the ambient mixer
                    // group when AudioMan provides one.
                    AudioSource src = source.GetComponent<AudioSource>();
                    if (src == null)
                    {
                        src = source.AddComponent<AudioSource>();
                        src.spatialBlend = 1f;
                        src.minDistance = 2f;
                        src.maxDistance = 15f;
                        src.rolloffMode = AudioRolloffMode.Linear;
                        if (AudioMan.instance != null && AudioMan.instance.m_ambientMixer != null)
                        {
                            src.outputAudioMixerGroup = AudioMan.instance.m_ambientMixer;
                        }
                    }
                    // The same source is reused each time, so a new line replaces the clip of any
                    // line still playing from it.
                    src.clip = clip;
                    src.Play();
                }
            }
        }
    }
}
