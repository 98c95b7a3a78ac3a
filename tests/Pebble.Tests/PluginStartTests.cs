/*
 * Tests the plugin's start-up through PebbleHost in three cases. A normal start writes the pricing
 * and dialog files, adds the GUI component, logs its success line, answers HTTP on /state and runs
 * queued main-thread actions. A start with Enabled turned off stops after one log line. Config
 * values are read from the cfg file, written back to it, and re-read after a restart. The tests
 * preset config as "section/key=value" strings, and Dispose stops the host after every test so
 * each one begins from a fresh start.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using BepInEx.Configuration;
using Pebble;
using UnityEngine;
using Xunit;

namespace Pebble.Tests
{
    public class PluginStartTests : IDisposable
    {
        /// <summary>
        /// xUnit calls this after each test, including a failed one, so a running host never
        /// carries over into the next test.
        /// </summary>
        public void Dispose() => PebbleHost.Stop();

        [Fact]
        public async System.Threading.Tasks.Task StartWritesItsFilesServesTheDashboardAndStopsIt()
        {
            PebbleHost.Start();

            Assert.True(File.Exists(Path.Combine(PebbleHost.Root, "config", "pebble_pricing.json")));
            Assert.True(File.Exists(Path.Combine(PebbleHost.DialogDir, "pebble_dialog.json")));
            Assert.NotNull(PebbleHost.Manager.GetComponent<PebbleGUI>());
            Assert.True(PebbleHost.Logged("Pebble v1.0.11 initialized successfully."));

            using var http = new HttpClient();
            string url = "http://127.0.0.1:" + PebbleHost.Port + "/state";
            // The request goes to the loopback address on whatever port the host reports, and the
            // body must name the Workshop.
            Assert.Contains("\"Workshop\"", await http.GetStringAsync(url));

            // The main-thread queue is drained by the next frame.
            bool ran = false;
            PebbleHost.Plugin.RunOnMainThread(() => ran = true);
            PebbleHost.Step();
            Assert.True(ran);

            // The server is expected to close when the manager object is destroyed, without a call
            // to Stop. The same request must then fail with HttpRequestException or a type derived
            // from it.
            UnityEngine.Object.DestroyImmediate(PebbleHost.Manager);
            await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetStringAsync(url));
        }

        [Fact]
        public void DisabledInConfigLogsAndDoesNothingMore()
        {
            // Turning off the first section's Enabled entry must end start-up after its log line:
            // no GUI component, no success message and no pricing file.
            PebbleHost.Start("1 - General/Enabled=false");

            Assert.True(PebbleHost.Logged("Pebble is disabled in config."));
            Assert.Null(PebbleHost.Manager.GetComponent<PebbleGUI>());
            Assert.False(PebbleHost.Logged("initialized successfully"));
            Assert.False(File.Exists(Path.Combine(PebbleHost.Root, "config", "pebble_pricing.json")));
        }

        [Fact]
        public void ConfigFileValuesAreReadAndEveryEntryIsWritten()
        {
            PebbleHost.Start("2 - Workshop Piece/PieceName=Stonemason", "3 - PackGolem/MaxInventoryRows=7");
            Assert.Equal("Stonemason", PebbleSettings.PieceName.Value);
            Assert.Equal(7, PebbleSettings.MaxInventoryRows.Value);

            string cfg = File.ReadAllText(PebbleHost.CfgPath);
            // Every public static field of PebbleSettings is cast to ConfigEntryBase, so a field
            // of any other type would make this test throw rather than fail an assert.
            var entries = typeof(PebbleSettings).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Select(f => (ConfigEntryBase)f.GetValue(null)).ToList();
            // The count pins the number of settings, so adding or removing one means changing this
            // number.
            Assert.Equal(32, entries.Count);
            // Each key must begin a line and be followed by " = ", so an entry never written to
            // the file is caught.
            foreach (var entry in entries)
                Assert.Contains("\n" + entry.Definition.Key + " = ", cfg);

            // A value edited in the file takes effect at the next start.
            File.WriteAllText(PebbleHost.CfgPath, cfg.Replace("PieceName = Stonemason", "PieceName = Quarry Hall"));
            // Restart must re-read the edited file rather than write the in-memory value back over
            // it.
            PebbleHost.Restart();
            Assert.Equal("Quarry Hall", PebbleSettings.PieceName.Value);
        }
    }
}
