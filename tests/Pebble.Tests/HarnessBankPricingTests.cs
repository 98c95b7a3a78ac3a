using System;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Pebble;
using UnityEngine;
using Xunit;

namespace Pebble.Tests
{
    public class HarnessBankPricingTests : IDisposable
    {
        public void Dispose() => PebbleHost.Stop();

        private static string PricingPath => Path.Combine(BepInEx.Paths.ConfigPath, "pebble_pricing.json");
        private static string BankPath => Path.Combine(BepInEx.Paths.ConfigPath, "pebble_bank.json");

        private static long BankFile() => JObject.Parse(File.ReadAllText(BankPath))["Balance"].Value<long>();
        private static int Pocket() => PebbleHost.Player.GetInventory().CountItems("$item_coins");

        /// <summary>Stone weighs 2 kg a piece, 50 to a stack.</summary>
        private static void GiveStone(int amount)
        {
            for (; amount > 0; amount -= 50)
                PebbleHost.Player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Stone"), Math.Min(50, amount));
        }

        [Fact]
        public void HarnessIsRegisteredAndItsEffectWorksOnTheWearer()
        {
            PebbleHost.Start();
            GameObject prefab = ObjectDB.instance.GetItemPrefab(PebbleLiftBelt.PrefabName);
            var shared = prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("Pebble's Lift-Harness", shared.m_name);
            Assert.Equal(5, shared.m_maxQuality);
            Assert.Equal(ItemDrop.ItemData.ItemType.Utility, shared.m_itemType);
            Assert.Equal(2f, shared.m_weight);
            Assert.Equal(1, shared.m_maxStackSize);
            Assert.IsType<SE_PebbleBelt>(shared.m_equipStatusEffect);
            // A prefab, kept out of the live world like the game's own.
            Assert.False(prefab.activeInHierarchy);

            Player player = PebbleHost.Player;
            var belt = player.GetInventory().AddItem(PebbleLiftBelt.PrefabName, 1, 3, 0, 0, "");
            Assert.True(player.EquipItem(belt));
            Assert.Equal(player.m_maxCarryWeight + 300f, player.GetMaxCarryWeight());

            // 2 kg of harness and 248 kg of stone: exactly 250 kg leaves stamina alone.
            GiveStone(124);
            Assert.Equal(250f, player.GetInventory().GetTotalWeight());
            Assert.Equal(10f, player.GetRunStaminaDrain(10f, Vector3.forward));
            Assert.Equal(10f, player.GetJumpStaminaUsage(10f));
            GiveStone(1);
            Assert.Equal(8.5f, player.GetRunStaminaDrain(10f, Vector3.forward), 4);
            Assert.Equal(8.5f, player.GetJumpStaminaUsage(10f), 4);

            var effect = player.GetStatusEffects().OfType<SE_PebbleBelt>().Single();
            string tooltip = effect.GetTooltipString();
            Assert.Contains("+300 kg", tooltip);
            Assert.Contains("-15%", tooltip);

            belt.m_quality = 7;
            Assert.Equal(player.m_maxCarryWeight + 600f, player.GetMaxCarryWeight());
            belt.m_quality = 0;
            Assert.Equal(player.m_maxCarryWeight + 100f, player.GetMaxCarryWeight());
        }

        [Fact]
        public void HarnessSwitchedOffRegistersNoItem()
        {
            PebbleHost.Start("3 - PackGolem/LiftBeltEnabled=false");
            Assert.Null(ObjectDB.instance.GetItemPrefab(PebbleLiftBelt.PrefabName));
            // The forge is not offered, so no materials are taken for an item that isn't there.
            Window.Open();
            Assert.True(Window.Shows("The Lift-Harness is turned off in the Pebble config."));
            Assert.False(Window.Shows("FORGE LIFT-HARNESS (TIER 1)"));
        }

        [Fact]
        public void DepositGoesIntoTheBankFileAndANewStartLoadsIt()
        {
            PebbleHost.Start();
            Window.Give("Coins", 150);
            Assert.True(PebbleBank.Deposit(PebbleHost.Player, 100));
            Assert.Equal(50, Pocket());
            Assert.Equal(100, PebbleBank.Balance);
            Assert.Equal(100, BankFile());

            // More than the balance is refused and nothing moves.
            Assert.False(PebbleBank.Withdraw(PebbleHost.Player, 101));
            Assert.Equal(50, Pocket());
            Assert.Equal(100, PebbleBank.Balance);
            Assert.Equal(100, BankFile());

            PebbleHost.Stop();
            typeof(PebbleBank).GetProperty(nameof(PebbleBank.Balance)).SetValue(null, 0L);
            PebbleHost.Restart();
            Assert.Equal(100, PebbleBank.Balance);

            // A damaged file is kept beside the new one, so the next save loses no balance.
            string damaged = "{ \"Balance\": 100,";
            File.WriteAllText(BankPath, damaged);
            PebbleHost.Restart();
            Assert.True(PebbleHost.Logged("failed to load bank file"));
            PebbleBank.ServerSetBalance(5);
            Assert.Equal(5, BankFile());
            Assert.Equal(damaged, File.ReadAllText(BankPath + ".bak"));
        }

        [Fact]
        public void PurchasesTakeThePocketFirstThenTheVaultUnlessTheVaultIsOff()
        {
            PebbleHost.Start();
            PebbleBank.ServerSetBalance(100);
            Window.Give("Coins", 30);
            Assert.True(PebbleBank.DeductFunds(PebbleHost.Player, 80));
            Assert.Equal(0, Pocket());
            Assert.Equal(50, PebbleBank.Balance);
            Assert.Equal(50, BankFile());

            PebbleBank.UseBankForPurchases = false;
            Window.Give("Coins", 20);
            Assert.False(PebbleBank.DeductFunds(PebbleHost.Player, 30));
            Assert.Equal(20, Pocket());
            Assert.True(PebbleBank.DeductFunds(PebbleHost.Player, 20));
            Assert.Equal(0, Pocket());
            Assert.Equal(50, PebbleBank.Balance);

            PebbleBank.ServerSetBalance(-5);
            Assert.Equal(0, PebbleBank.Balance);
            Assert.Equal(0, BankFile());
        }

        [Fact]
        public void RoutedSyncRequestIsAnsweredWithTheBalanceAndANegativeWithdrawalIsRefused()
        {
            PebbleHost.Start();
            PebbleBank.ServerSetBalance(77);
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            rpc.InvokeRoutedRPC(0L, "PebbleBank_ServerWithdraw", -40L);
            Assert.Equal(77, PebbleBank.Balance);
            Assert.Equal(77, BankFile());
            rpc.InvokeRoutedRPC(0L, "PebbleBank_RequestSync", 0L);
            var answer = rpc.m_calls.Last();
            Assert.Equal("PebbleBank_SyncBalance", answer.Method);
            Assert.Equal(rpc.m_id, answer.Target);
            Assert.Equal(77L, answer.Args[0]);
        }

        [Fact]
        public void ANewWorldSessionHandlesTheBankCallsAgain()
        {
            PebbleHost.Start();
            GameHost.StartWorld();
            PebbleHost.Step(3);
            ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PebbleBank_ServerDeposit", 40L);
            Assert.Equal(40, PebbleBank.Balance);
        }

        [Fact]
        public void AClientsVaultPaidPurchaseTakesTheVaultPartOnTheServerOnly()
        {
            PebbleHost.Start();
            PebbleBank.ServerSetBalance(50);
            Window.Give("Coins", 5);
            Window.Open();
            Window.Click("🧪 Potions");

            // As a client, the purchase only sends routed calls; the server half delivers them.
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            int sent = rpc.m_calls.Count;
            ZNet.instance.m_isServer = false;
            Window.ClickInRow("Minor Healing Mead", "Buy x1");
            var calls = rpc.m_calls.Skip(sent).ToList();
            ZNet.instance.m_isServer = true;
            foreach (var call in calls) rpc.InvokeRoutedRPC(call.Target, call.Method, call.Args);

            Assert.Equal(40, PebbleBank.Balance);
            Assert.Equal(0, Pocket());
            Assert.Equal(1, Window.Count("MeadHealthMinor"));
        }

        [Fact]
        public void DefaultPricingIsWrittenAndReadByTheCosts()
        {
            PebbleHost.Start();
            var file = JsonConvert.DeserializeObject<PebblePricingData>(File.ReadAllText(PricingPath));
            Assert.Equal(new[] { 5, 6, 7, 8, 9 }, file.BackpackUpgrades.Select(r => r.TargetRow));
            Assert.Equal(new[] { 1, 2, 3, 4, 5 }, file.HarnessTiers.Select(t => t.Tier));
            Assert.Contains(file.Potions, p => p.Prefab == "MeadHasty");

            var row4 = PebblePricing.GetBackpackRequirements(4).Single();
            Assert.Equal(("Coins", 500), (row4.Prefab, row4.Amount));
            Assert.Equal(new[] { ("Silver", 15), ("WolfPelt", 5), ("Coins", 350) },
                PebblePricing.GetBeltUpgradeRequirements(3).Select(m => (m.Prefab, m.Amount)));
        }

        [Fact]
        public void ApplyAndSaveSetsTheHarnessWeightsAndMovesLoadedCopies()
        {
            PebbleHost.Start();
            PebbleCompanion placed = PebbleHost.PlacePebble(new Vector3(3f, 0f, 3f));
            PebbleHost.Step();
            Assert.Equal(2f, placed.transform.localScale.x);

            var data = JsonConvert.DeserializeObject<PebblePricingData>(File.ReadAllText(PricingPath));
            data.HarnessTiers.Single(t => t.Tier == 3).CarryWeightBonus = 333f;
            data.Workshop.NpcScale = 1.5f;
            PebblePricing.ApplyAndSave(data);

            Assert.Equal(333f, PebbleSettings.BeltWeightT3.Value);
            Assert.Equal(1.5f, placed.transform.localScale.x);
            var saved = JsonConvert.DeserializeObject<PebblePricingData>(File.ReadAllText(PricingPath));
            Assert.Equal(333f, saved.HarnessTiers.Single(t => t.Tier == 3).CarryWeightBonus);
        }

        [Fact]
        public void PricingFilesAreValidatedAndBackFilledAtStart()
        {
            PebbleHost.Start();
            JObject defaults = JObject.Parse(File.ReadAllText(PricingPath));

            // Without BackpackUpgrades the whole file gives way to the defaults.
            JObject noRows = (JObject)defaults.DeepClone();
            noRows.Remove("BackpackUpgrades");
            noRows["HarnessTiers"][0]["CarryWeightBonus"] = 777;
            File.WriteAllText(PricingPath, noRows.ToString());
            PebbleHost.Restart();
            Assert.Equal(5, PebblePricing.Data.BackpackUpgrades.Count);
            Assert.Equal(100f, PebbleSettings.BeltWeightT1.Value);

            // A missing MeadHasty is added back; an edited entry is kept.
            JObject noHasty = (JObject)defaults.DeepClone();
            noHasty["Potions"].Single(p => (string)p["Prefab"] == "MeadHasty").Remove();
            noHasty["Potions"].Single(p => (string)p["Prefab"] == "MeadTasty")["Price"] = 99;
            File.WriteAllText(PricingPath, noHasty.ToString());
            PebbleHost.Restart();
            Assert.Equal("MeadHasty", PebblePricing.Data.Potions.Last().Prefab);
            Assert.Equal(99, PebblePricing.Data.Potions.Single(p => p.Prefab == "MeadTasty").Price);

            // A file that doesn't parse is written over with the defaults.
            File.WriteAllText(PricingPath, "{ \"BackpackUpgrades\": [ oops");
            PebbleHost.Restart();
            Assert.True(PebbleHost.Logged("could not load pebble_pricing.json"));
            Assert.True(JToken.DeepEquals(defaults, JObject.Parse(File.ReadAllText(PricingPath))));
        }
    }
}
