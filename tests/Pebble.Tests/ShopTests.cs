/*
 * Drives the shop window as a player would. Window opens it by placing a Pebble and interacting
 * with it, then reads and clicks what the last GUI pass drew, types into fields, and gives and
 * counts items in the player's inventory. Each ShopTests case starts the host, often with config
 * presets, stocks the inventory, opens the window, then checks coins, items, bank balance, the
 * status line and Pebble's dialogue after each action. Dispose clears PebbleAPI's private list of
 * tabs added by other mods and stops the host, because both would otherwise outlast the test.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Pebble;
using UnityEngine;
using Xunit;

namespace Pebble.Tests
{
    /// <summary>
    /// Acts as the player at the shop window: reads what the last OnGUI pass drew and clicks it.
    /// </summary>
    internal static class Window
    {
        // A click is seen in the next pass; what it changed is drawn in the pass after that.
        public static PebbleCompanion Open()
        {
            // The Pebble is placed 3 units from the player's start, close enough for the Interact
            // call below to succeed.
            PebbleCompanion pebble = PebbleHost.PlacePebble(new Vector3(0f, 0f, 3f));
            PebbleHost.Step();
            Assert.True(pebble.Interact(PebbleHost.Player, false, false));
            // One more Step so the window's first pass is drawn before callers look for text.
            PebbleHost.Step();
            return pebble;
        }

        /// <summary>
        /// Searches only the last drawn pass, so a change made between frames needs a Step before
        /// it can be found.
        /// </summary>
        public static bool Shows(string text) => GUI.Find(text) != null;

        public static void Click(string text)
        {
            // Steps twice, as the rule above Open requires, so callers can assert on the result
            // straight away.
            Assert.True(GUI.Click(text), "nothing drawn reads " + text);
            PebbleHost.Step(2);
        }

        /// <summary>Clicks the button in the row whose name label reads name: the nearest one at or below it.</summary>
        public static void ClickInRow(string name, string button)
        {
            GUIDrawn row = GUI.Find(name);
            Assert.True(row != null, "no row " + name);
            // Matches a label that begins with the button text and whose centre is at or below the
            // name's top. The one nearest below the name is taken, which in a list of rows is that
            // row's own button.
            GUIDrawn hit = GUI.LastPass.Where(d => d.Kind == "label" && d.Text.StartsWith(button) && d.Rect.center.y >= row.Rect.y)
                .OrderBy(d => d.Rect.center.y).FirstOrDefault();
            Assert.True(hit != null, "no " + button + " in row " + name);
            GUI.Click(hit.Rect.center);
            PebbleHost.Step(2);
        }

        public static void Type(int field, string text)
        {
            // field is an index into the text fields of the last pass in draw order, so 0 is the
            // first field drawn.
            GUI.Type(GUI.LastPass.Where(d => d.Kind == "field").ElementAt(field).Rect.center, text);
            PebbleHost.Step(2);
        }

        /// <summary>
        /// The status message is taken to be the last label drawn in the pass.
        /// </summary>
        public static string Status => GUI.LastPass.Last(d => d.Kind == "label").Text;

        public static Inventory Inv => PebbleHost.Player.GetInventory();

        /// <summary>
        /// Asserts that AddItem reported success, so an item that does not fit fails the test here
        /// rather than later.
        /// </summary>
        public static void Give(string prefab, int amount) => Assert.True(Inv.AddItem(ObjectDB.instance.GetItemPrefab(prefab), amount));

        /// <summary>
        /// Turns the prefab name into its shared name first, because that is the name CountItems is
        /// given.
        /// </summary>
        public static int Count(string prefab) => Inv.CountItems(PebbleBank.GetSharedName(prefab));
    }

    public class ShopTests : IDisposable
    {
        public void Dispose()
        {
            ((List<CustomTab>)typeof(PebbleAPI).GetField("s_customTabs", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).GetValue(null)).Clear();
            PebbleHost.Stop();
        }

        /// <summary>
        /// Reads the text Chat shows over the Pebble's game object.
        /// </summary>
        private static string Said(PebbleCompanion pebble) => Chat.instance.GetNpcText(pebble.gameObject);

        /// <summary>
        /// Pebble picks from a list of lines, so a test can only check that the current text is one
        /// of them.
        /// </summary>
        private static bool SaysOneOf(PebbleCompanion pebble, List<DialogLine> lines) => lines.Any(l => l.Text == Said(pebble));

        [Fact]
        public void UseOpensTheWindowAndEscapeDistanceAndPurchaseCloseItWithTheirLines()
        {
            PebbleHost.Start();
            Window.Give("Coins", 120);
            // 30 goes into the bank so the header shows both figures: 120 in the pocket and 30 in
            // the bank.
            PebbleBank.Deposit(30L);
            PebbleCompanion pebble = Window.Open();
            Assert.True(PebbleGUI.IsOpen);
            Assert.True(SaysOneOf(pebble, PebbleDialog.Data.Greeting));
            Assert.True(Window.Shows("Pocket: 120g   |   Bank: 30g"));

            // Escape closes the window, switches to a Browsing line and stops the title from being
            // drawn.
            Engine.PressKey(KeyCode.Escape);
            PebbleHost.Step();
            Assert.False(PebbleGUI.IsOpen);
            Assert.True(SaysOneOf(pebble, PebbleDialog.Data.Browsing));
            Assert.Null(GUI.Find("PEBBLE'S WORKSHOP"));

            pebble.Interact(PebbleHost.Player, false, false);
            PebbleHost.Step();
            Window.Click("🧪 Potions");
            // With a purchase made, the next Escape gives a Leaving line instead of a Browsing
            // one.
            Window.ClickInRow("Minor Healing Mead", "Buy x1");
            Assert.Equal(1, Window.Count("MeadHealthMinor"));
            Engine.PressKey(KeyCode.Escape);
            PebbleHost.Step();
            Assert.True(SaysOneOf(pebble, PebbleDialog.Data.Leaving));

            pebble.Interact(PebbleHost.Player, false, false);
            // Moving the player to 12 units away, with the Pebble at 3, closes the open window
            // within one Step.
            PebbleHost.Player.transform.position = new Vector3(0f, 0f, 12f);
            PebbleHost.Step();
            Assert.False(PebbleGUI.IsOpen);
        }

        [Fact]
        public void BackpackUpgradeTakesItsCostUpToTheConfiguredMaximum()
        {
            // The cap is set to 5, so this one upgrade reaches it and the upgrade button gives way
            // to the capacity notice.
            PebbleHost.Start("3 - PackGolem/MaxInventoryRows=5");
            Window.Give("LeatherScraps", 10);
            Window.Give("TrollHide", 4);
            Window.Give("BronzeNails", 10);
            Window.Give("Coins", 100);
            Window.Open();
            Window.Click("UPGRADE TO 5 ROWS");
            Assert.Equal(5, Window.Inv.GetHeight());
            // The materials and coins given match this upgrade's cost exactly, so all four counts
            // drop to 0.
            Assert.Equal(0, Window.Count("LeatherScraps") + Window.Count("TrollHide") + Window.Count("BronzeNails") + Window.Count("Coins"));
            Assert.True(Window.Shows("Maximum Backpack Capacity Reached"));
            Assert.False(Window.Shows("UPGRADE TO"));

            // Turning the setting off at runtime takes effect on the next pass, and its notice
            // replaces the capacity one.
            PebbleSettings.PackUpgradesEnabled.Value = false;
            PebbleHost.Step();
            Assert.True(Window.Shows("Backpack upgrades are turned off in the Pebble config."));
            Assert.False(Window.Shows("Maximum Backpack Capacity Reached"));
        }

        [Fact]
        public void HarnessIsForgedThenUpgradedAndAShortUpgradeSaysWhatIsMissing()
        {
            PebbleHost.Start();
            Window.Give("Bronze", 10);
            Window.Give("DeerHide", 6);
            Window.Give("Coins", 100);
            PebbleCompanion pebble = Window.Open();
            Window.Click("FORGE LIFT-HARNESS (TIER 1)");
            // The belt is found by its drop prefab name and must be the only one. The same
            // ItemData is checked after the upgrade, so the upgrade raises its quality in place.
            ItemDrop.ItemData belt = Window.Inv.GetAllItems().Single(i => i.m_dropPrefab != null && i.m_dropPrefab.name == "ELVOTIA_PebbleLiftBelt");
            Assert.Equal(1, belt.m_quality);
            Assert.Equal(0, Window.Count("Bronze") + Window.Count("DeerHide") + Window.Count("Coins"));

            Window.Give("Iron", 10);
            Window.Give("Root", 4);
            Window.Give("Coins", 200);
            Window.Click("UPGRADE HARNESS TO TIER 2");
            Assert.Equal(2, belt.m_quality);
            Assert.Equal(0, Window.Count("Iron") + Window.Count("Root") + Window.Count("Coins"));

            // Silver is given in full but no Wolf Pelts, so the tier 3 upgrade is refused and
            // nothing is taken. The cost list marks each material with ✗ or ✓ and shows held over
            // needed.
            Window.Give("Silver", 15);
            Window.Click("UPGRADE HARNESS TO TIER 3");
            Assert.Equal(2, belt.m_quality);
            Assert.Equal(15, Window.Count("Silver"));
            Assert.Equal("Missing materials or funds to upgrade harness.", Window.Status);
            Assert.True(Window.Shows("✗ Wolf Pelts: 0 / 5"));
            Assert.True(Window.Shows("✓ Silver: 15 / 15"));
            // A refused upgrade also makes Pebble say a Broke line.
            Assert.True(SaysOneOf(pebble, PebbleDialog.Data.Broke));
        }

        [Fact]
        public void PotionsAndCuriosArePaidFromPocketThenVaultAndRefusedWithoutFunds()
        {
            PebbleHost.Start();
            Window.Give("Coins", 100);
            PebbleBank.Deposit(200L);
            Window.Open();
            Window.Click("🧪 Potions");
            // Minor Healing Mead costs 15 here, taking the pocket from 100 to 85.
            Window.ClickInRow("Minor Healing Mead", "Buy x1");
            Assert.Equal(1, Window.Count("MeadHealthMinor"));
            Assert.Equal(85, Window.Count("Coins"));

            // Five Medium meads cost 175: the pocket's 85 goes first, and the remaining 90 comes
            // from the bank, leaving 110 of its 200.
            Window.ClickInRow("Medium Healing Mead", "Buy x5");
            Assert.Equal(5, Window.Count("MeadHealthMedium"));
            Assert.Equal(0, Window.Count("Coins"));
            Assert.Equal(110, PebbleBank.Balance);

            // With bank payment off and an empty pocket, the purchase is refused and nothing is
            // added.
            PebbleBank.UseBankForPurchases = false;
            Window.ClickInRow("Minor Healing Mead", "Buy x1");
            Assert.StartsWith("Not enough funds!", Window.Status);
            Assert.Equal(1, Window.Count("MeadHealthMinor"));

            // The tunings sit below the fold of the Rare Curios list.
            PebbleBank.UseBankForPurchases = true;
            Window.Click("💎 Rare Curios");
            Assert.False(Window.Shows("Sounder Tuning: Swamp & Ocean"));
            // Scrolling 600 down at the Chain row brings the tuning rows into view.
            GUI.Scroll(GUI.Find("Chain").Rect.center, new Vector2(0f, 600f));
            PebbleHost.Step();
            // A tuning needs a sounder in the inventory, and the refusal leaves the bank at 110.
            Window.ClickInRow("Sounder Tuning: Swamp & Ocean", "Buy x1");
            Assert.StartsWith("You need an Ominous Sounder", Window.Status);
            Assert.Equal(110, PebbleBank.Balance);
            // Without the Ominous mod the sounder itself is refused unpaid.
            Window.ClickInRow("Ominous Sounder", "Buy x1");
            Assert.Equal("The Ominous Sounder needs the Ominous mod installed.", Window.Status);
            Assert.Equal(110, PebbleBank.Balance);
        }

        [Fact]
        public void SellTabSellsBundlesAndTreasuresAndFiltersTheCatalogue()
        {
            PebbleHost.Start();
            Window.Give("Stone", 57);
            Window.Open();
            Window.Click("💰 Sell Goods");
            // 57 Stone makes two bundles of 25. Sell All takes 50 for 2 × 5g = 10g and leaves 7.
            Window.ClickInRow("Quarry Stone (Bundle of 25)", "Sell All (+10g)");
            Assert.Equal(10, Window.Count("Coins"));
            Assert.Equal(7, Window.Count("Stone"));

            Window.Give("Stone", 25);
            PebbleHost.Step();
            // Sell 25 sells one bundle for 5g, taking Stone from 32 back to 7 and coins from 10 to
            // 15.
            Window.ClickInRow("Quarry Stone (Bundle of 25)", "Sell 25 (+5g)");
            Assert.Equal(15, Window.Count("Coins"));
            Assert.Equal(7, Window.Count("Stone"));

            Window.Give("Ruby", 2);
            Window.Give("Amber", 3);
            PebbleHost.Step();
            // The +55g on the button is the total for the 2 Ruby and 3 Amber given, and coins go
            // from 15 to 70.
            Window.Click("💰 Sell Gems (+55g)");
            Assert.Equal(70, Window.Count("Coins"));
            Assert.Equal(0, Window.Count("Ruby") + Window.Count("Amber"));

            // Text typed in the first field filters the catalogue. After it is cleared, clicking
            // the filter label switches to a view that shows Quarry Stone and hides Black Marble.
            Window.Type(0, "marble");
            Assert.True(Window.Shows("Black Marble (Bundle of 10)"));
            Assert.False(Window.Shows("Quarry Stone"));
            Window.Type(0, "");
            Window.Click("Filter: [All Pebble Buys]");
            Assert.True(Window.Shows("Quarry Stone (Bundle of 25)"));
            Assert.False(Window.Shows("Black Marble"));
        }

        [Fact]
        public void BankTabDepositsWithdrawsRefusesABadAmountAndTogglesDirectPay()
        {
            PebbleHost.Start();
            Window.Give("Coins", 300);
            Window.Open();
            Window.Click("🏦 Pebble Bank");
            // The fixed buttons move coins between pocket and bank. The 300 in the pocket becomes
            // 200 with 100 banked, then 250 with 50 banked.
            Window.Click("+100g");
            Assert.Equal(100, PebbleBank.Balance);
            Assert.Equal(200, Window.Count("Coins"));
            Window.Click("-50g");
            Assert.Equal(50, PebbleBank.Balance);
            Assert.Equal(250, Window.Count("Coins"));

            // A non-numeric amount is refused with the status message and moves nothing.
            Window.Type(0, "abc");
            Window.Click("Deposit");
            Assert.Equal("Invalid deposit amount or insufficient coins.", Window.Status);
            Assert.Equal(50, PebbleBank.Balance);
            Assert.Equal(250, Window.Count("Coins"));

            // The button names the action it will take, so after disabling it reads Enable Direct
            // Pay.
            Window.Click("Disable Direct Pay");
            Assert.False(PebbleBank.UseBankForPurchases);
            Window.Click("Enable Direct Pay");
            Assert.True(PebbleBank.UseBankForPurchases);
        }

        [Fact]
        public void ProvisionsSellFishingBaitByThePack()
        {
            PebbleHost.Start();
            Window.Give("Coins", 10);
            Window.Open();
            Window.Click("🎣 Provisions");
            // One Purchase spends the 10 coins given and adds a pack of 20 bait.
            Window.ClickInRow("Fishing Bait (Pack of 20)", "Purchase");
            Assert.Equal(20, Window.Count("FishingBait"));
            Assert.Equal(0, Window.Count("Coins"));
        }

        [Fact]
        public void SounderTabShowsOnlyWithTheRadarAndForgesAndTunesIt()
        {
            PebbleHost.Start();
            Window.Open();
            // With no radar loaded the Sounder tab is not drawn. After loading it, one Step makes
            // the tab appear.
            Assert.False(Window.Shows("📡 Sounder"));

            GameHost.LoadOminousRadar();
            Window.Give("Wood", 10);
            Window.Give("Copper", 2);
            Window.Give("Resin", 5);
            Window.Give("LeatherScraps", 2);
            Window.Give("Coins", 800);
            PebbleHost.Step();
            Window.Click("📡 Sounder");
            Window.Click("FORGE OMINOUS SOUNDER");
            ItemDrop.ItemData sounder = Window.Inv.GetItem("$item_ominous_radar");
            Assert.NotNull(sounder);
            // Forging costs 450 coins (800 to 350) plus all the materials given. The sounder is
            // looked up by the name GetItem is given.
            Assert.Equal(350, Window.Count("Coins"));
            Assert.Equal(0, Window.Count("Wood") + Window.Count("Copper") + Window.Count("Resin") + Window.Count("LeatherScraps"));

            Window.Give("Root", 2);
            PebbleHost.Step();
            // Tuning to tier 2 takes the remaining 350 coins and 2 Root, raises the sounder's
            // quality and adds an Ominous_Swamp key to its custom data.
            Window.ClickInRow("Tier 2: Swamp & Ocean Tuning", "Tune Sensor");
            Assert.Equal(0, Window.Count("Coins") + Window.Count("Root"));
            Assert.Equal(2, sounder.m_quality);
            Assert.True(sounder.m_customData.ContainsKey("Ominous_Swamp"));
        }

        [Fact]
        public void TabsShowThePricingDataAndTheConfigTurnsThemOff()
        {
            PebbleHost.Start("4 - Wares/RareCuriosEnabled=false", "4 - Wares/SellTabEnabled=false", "4 - Wares/ProvisionsEnabled=false", "4 - Wares/BountiesEnabled=false");
            // The JSON round trip gives a separate copy of the pricing data, so the edit below
            // changes nothing until ApplyAndSave.
            PebblePricingData data = Newtonsoft.Json.JsonConvert.DeserializeObject<PebblePricingData>(Newtonsoft.Json.JsonConvert.SerializeObject(PebblePricing.Data));
            data.Potions.Single(p => p.Prefab == "MeadTasty").Price = 77;
            PebblePricing.ApplyAndSave(data);
            Window.Open();
            Window.Click("🧪 Potions");
            GUIDrawn row = GUI.Find("Tasty Mead");
            // The price is a separate label, so it is matched to the row by a vertical centre
            // within 12 pixels.
            Assert.Contains(GUI.LastPass, d => d.Text == "77 Coins" && Math.Abs(d.Rect.center.y - row.Rect.center.y) < 12f);

            // Each disabled tab is still drawn, and clicking it shows a notice built from the
            // second name.
            foreach ((string tab, string off) in new[] { ("💎 Rare Curios", "Rare Curios"), ("💰 Sell Goods", "Sales"), ("🎣 Provisions", "Provisions"), ("📜 Bounties", "Bounties") })
            {
                Window.Click(tab);
                Assert.True(Window.Shows(off + " are turned off in the Pebble config."), tab);
            }

            // Potions were left on at start. Turning them off at runtime shows the notice and
            // hides their rows on the next click.
            PebbleSettings.PotionsEnabled.Value = false;
            Window.Click("🧪 Potions");
            Assert.True(Window.Shows("Potions are turned off in the Pebble config."));
            Assert.False(Window.Shows("Tasty Mead"));
        }

        [Fact]
        public void TabsFromOtherModsFollowTheBuiltInTabsAndDrawWhenChosen()
        {
            PebbleHost.Start();
            PebbleAPI.RegisterTab("Forge Log", rect => GUI.Label(rect, "forge log body"));
            PebbleAPI.RegisterTab("Almanac", () => GUI.Label(new Rect(0f, 0f, 10f, 10f), "almanac body"));
            // A tab with an empty name is registered but must never be listed or drawn.
            PebbleAPI.RegisterTab("", rect => GUI.Label(rect, "nameless"));
            Window.Open();
            // The tab labels are the ones drawn within a pixel of the PackGolem tab's y, so they
            // share its row, and they are kept in draw order.
            List<string> tabs = GUI.LastPass.Where(d => d.Kind == "label" && Math.Abs(d.Rect.y - GUI.Find("📦 PackGolem").Rect.y) < 1f).Select(d => d.Text).ToList();
            // The built-in tabs come first in a fixed order, and other mods' tabs follow in
            // registration order. Both the Rect and the parameterless draw forms are accepted.
            Assert.Equal(new[] { "📦 PackGolem", "💎 Rare Curios", "💰 Sell Goods", "🏦 Pebble Bank", "🧪 Potions", "🎣 Provisions", "📜 Bounties", "Forge Log", "Almanac" }, tabs);

            Window.Click("Forge Log");
            Assert.True(Window.Shows("forge log body"));
            Window.Click("Almanac");
            Assert.True(Window.Shows("almanac body"));
            // Choosing a tab draws only that tab's body.
            Assert.False(Window.Shows("forge log body"));
            Assert.False(Window.Shows("nameless"));
        }
    }
}
