/*
 * Tests the bounty board through the shop window and through its link to the hub. The board and
 * HallClient keep static state. The constructor therefore clears the board's save, page and scroll
 * by reflection before each test, and Dispose stops the host and resets HallClient's s_type and
 * s_miss after it. One long test walks a player through turning in, collecting rewards, reposting
 * and chaining quests, saving per player ID and recovering from a damaged save. The other tests
 * check the row layout on a narrow screen, tab registration when the hub is present, and that
 * every hub call is refused when it is absent.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ELVOTIAHub;
using MyMods;
using UnityEngine;
using Xunit;

namespace Pebble.Tests
{
    public class QuestTests : IDisposable
    {
        // The board keeps its log for the life of the process; each test starts with none.
        public QuestTests() => ForgetQuests();

        public void Dispose()
        {
            PebbleHost.Stop();
            // WithoutTheHubEveryCallIsRefusedAndThePluginStillStarts sets these two statics to
            // force the hub to count as absent. Left set, they would make later tests see no hub.
            PebbleHost.SetStatic(typeof(HallClient), "s_type", null);
            PebbleHost.SetStatic(typeof(HallClient), "s_miss", false);
        }

        private static void ForgetQuests()
        {
            // SaveFile is a private nested type, so a fresh instance is built through Activator
            // with its parameterless constructor and stored as the board's save.
            PebbleHost.SetStatic(typeof(QuestBoard), "s_save", Activator.CreateInstance(typeof(QuestBoard).GetNestedType("SaveFile", BindingFlags.NonPublic)));
            PebbleHost.SetStatic(typeof(QuestBoard), "s_page", 0);
            // The Active list's scroll goes back to zero as well, so every test begins with its
            // rows at the top.
            PebbleHost.SetStatic(typeof(QuestBoard), "s_scrollActive", Vector2.zero);
        }

        private static void ScrollToBottom()
        {
            // The scroll point is 300 to the right of the Active tab's left edge and 100 below its
            // bottom, inside the list. A 5000 downward delta brings the last rows, such as Skip to
            // My Lou and The Gizzard Grind, into view.
            Rect tab = GUI.Find("Active ").Rect;
            GUI.Scroll(new Vector2(tab.x + 300f, tab.yMax + 100f), new Vector2(0f, 5000f));
            // One Step lets the scroll take effect before the next lookup.
            PebbleHost.Step();
        }

        [Fact]
        public void BoardTurnsInPaysRepostsBountiesRunsTheVendorChainAndKeepsProgress()
        {
            PebbleHost.Start();
            Window.Give("Wood", 20);
            Window.Give("Stone", 10);
            Window.Give("Raspberry", 5);
            Window.Open();
            Window.Click("📜 Bounties");
            // Pebble's Welcome takes all 20 Wood and 10 Stone given above.
            Window.ClickInRow("Pebble's Welcome", "Turn in");
            Assert.Equal(0, Window.Count("Wood") + Window.Count("Stone"));
            Assert.True(Window.Shows("Completed 1"));
            // Rewards are a separate step after Turn in. The 25 coins go to the pocket, and the
            // row stays, marked as taken, with neither button drawn.
            Window.ClickInRow("Pebble's Welcome", "Receive rewards");
            Assert.Equal(25, Window.Count("Coins"));
            Assert.True(Window.Shows("Pebble's Welcome"));
            Assert.True(Window.Shows("Reward taken   25 coins"));
            Assert.False(Window.Shows("Receive rewards") || Window.Shows("Turn in"));

            Window.Click("Active ");
            // Only the 5 Raspberries are held, so this turn-in is refused with a message and takes
            // nothing.
            Window.ClickInRow("A Bowl for the Hall", "Turn in");
            Assert.True(Window.Shows("You are still short on A Bowl for the Hall."));
            Assert.Equal(5, Window.Count("Raspberry"));

            Window.Give("TrophyTroll", 1);
            // The trophy is added between frames, so a Step redraws the row before its button is
            // clicked.
            PebbleHost.Step();
            Window.ClickInRow("Troll on the Road", "Turn in");
            Window.ClickInRow("Troll on the Road", "Receive rewards");
            // Coins go from 25 to 100, so this bounty pays 75, and it also gives 5 Bronze.
            Assert.Equal(100, Window.Count("Coins"));
            Assert.Equal(5, Window.Count("Bronze"));
            Window.Click("Active ");
            // The troll bounty is listed under Active again after it is paid, so it has been
            // reposted.
            Assert.True(Window.Shows("Troll on the Road"));

            Window.Give("Flint", 20);
            Window.Give("Stone", 30);
            ScrollToBottom();
            Window.ClickInRow("Skip to My Lou", "Turn in");
            Window.ClickInRow("Skip to My Lou", "Receive rewards");
            // Another 50 coins (100 to 150) plus one Smooth Skipping Stone. The stone is counted
            // by its display name, because Count expects a prefab name.
            Assert.Equal(150, Window.Count("Coins"));
            Assert.Equal(1, Window.Inv.CountItems("Smooth Skipping Stone"));
            Window.Click("Active ");
            ScrollToBottom();
            Assert.True(Window.Shows("The Gizzard Grind"));
            // The Gizzard Grind takes the place of Skip to My Lou in the Active list as the next
            // step of the vendor chain.
            Assert.False(Window.Shows("Skip to My Lou"));

            string saved = File.ReadAllText(Path.Combine(BepInEx.Paths.ConfigPath, "pebble_quests.json"));
            // The save file is keyed by the player's ID.
            Assert.Contains("\"" + PebbleHost.Player.GetPlayerID() + "\"", saved);
            // Memory is cleared before Restart, so whatever shows afterwards must come from the
            // file.
            ForgetQuests();
            PebbleHost.Restart();
            Window.Open();
            Window.Click("📜 Bounties");
            // After three payouts the tab reads Completed 2, so the reposted troll bounty is not
            // among the completed ones.
            Window.Click("Completed 2");
            Assert.True(Window.Shows("Pebble's Welcome"));
            Assert.True(Window.Shows("Skip to My Lou"));

            // A damaged file is kept beside the new one, so the next save loses no progress.
            string path = Path.Combine(BepInEx.Paths.ConfigPath, "pebble_quests.json");
            // Cutting the saved JSON in half leaves a file that cannot be parsed.
            string damaged = saved.Substring(0, saved.Length / 2);
            File.WriteAllText(path, damaged);
            ForgetQuests();
            PebbleHost.Restart();
            Window.Give("Wood", 20);
            Window.Give("Stone", 10);
            Window.Open();
            Window.Click("📜 Bounties");
            // This turn-in forces a save. The new file must hold the player's ID again, and the
            // .bak file must match the damaged text exactly.
            Window.ClickInRow("Pebble's Welcome", "Turn in");
            Assert.Contains("\"" + PebbleHost.Player.GetPlayerID() + "\"", File.ReadAllText(path));
            Assert.Equal(damaged, File.ReadAllText(path + ".bak"));
        }

        [Fact]
        public void OnANarrowScreenTheButtonSitsBelowTheRowsText()
        {
            PebbleHost.Start();
            // At 600 pixels wide, the row's status text and its Turn in button can no longer sit
            // side by side.
            Screen.width = 600;
            Window.Open();
            Window.Click("📜 Bounties");
            Rect title = GUI.Find("Pebble's Welcome").Rect;
            // Labels below the title are sorted top to bottom. The first one ending in "25 coins"
            // is the Welcome row's reward text, and the first "Turn in" is its button.
            var below = GUI.LastPass.Where(d => d.Kind == "label" && d.Rect.y > title.y).OrderBy(d => d.Rect.y).ToList();
            Rect status = below.First(d => d.Text.EndsWith("25 coins")).Rect;
            Rect button = below.First(d => d.Text == "Turn in").Rect;
            Assert.True(button.y >= status.yMax, "button " + button + " over the text ending at " + status.yMax);
        }

        [Fact]
        public void BountiesWaitForTheHubThenRegisterAndItsCallsReachIt()
        {
            PebbleHost.Start();
            Assert.False(HallClient.Ready);
            // Ready turns true as soon as the hub component is added, but the tab is registered
            // only on the next Step.
            PebbleHost.Manager.AddComponent<HallPlugin>();
            Assert.True(HallClient.Ready);
            Assert.Empty(HallBoard.Tabs);
            PebbleHost.Step();
            // Exactly one tab is registered, with the key bounties, the title Bounties and the
            // number 40.
            Assert.Equal(("bounties", "Bounties", 40), HallBoard.Tabs.Single());
            Assert.True(HallClient.IsHosting("bounties"));

            // TryOpen succeeds only for a tab this plugin hosts, and market is not one.
            Assert.False(HallClient.TryOpen("market"));
            Assert.True(HallClient.TryOpen("bounties"));
            PebbleHost.Step();
            Assert.True(HallClient.IsOpen);
            // Opened through the hub, the board draws inside the hub window, so Pebble's own
            // window stays closed.
            Assert.False(PebbleGUI.IsOpen);
            Assert.True(Window.Shows("Pebble's Welcome"));

            // While yielding, the board draws nothing. Turning yield off again lets it draw.
            HallClient.SetYield(true);
            PebbleHost.Step();
            Assert.False(Window.Shows("Pebble's Welcome"));
            HallClient.SetYield(false);
            // After HoldEscape, an Escape press leaves the hub window open, and only Close shuts
            // it.
            HallClient.HoldEscape();
            Engine.PressKey(KeyCode.Escape);
            PebbleHost.Step();
            Assert.True(HallClient.IsOpen);
            HallClient.Close();
            Assert.False(HallClient.IsOpen);
        }

        [Fact]
        public void WithoutTheHubEveryCallIsRefusedAndThePluginStillStarts()
        {
            // These statics are set before Start, so the hub counts as absent for the whole test.
            PebbleHost.SetStatic(typeof(HallClient), "s_type", null);
            PebbleHost.SetStatic(typeof(HallClient), "s_miss", true);
            PebbleHost.Start();
            PebbleHost.Step();
            Assert.True(PebbleHost.Logged("initialized successfully"));
            Assert.False(HallClient.Ready || HallClient.IsOpen || HallClient.TryOpen("bounties") || HallClient.IsHosting("bounties"));
            // The calls that return nothing must simply return, and SetYield must not turn on the
            // board's Yielding flag.
            HallClient.Close();
            HallClient.SetYield(true);
            HallClient.HoldEscape();
            Assert.False(HallBoard.Yielding);
        }
    }
}
