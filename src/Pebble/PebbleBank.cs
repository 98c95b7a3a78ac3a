/*
 * Keeps one server-wide coin balance for the shop, saved as JSON in the BepInEx config folder and
 * mirrored to clients over routed RPCs. Deposit, Withdraw and DeductFunds move coins between a
 * player's inventory and that balance. On a client they send a request RPC, and the server handler
 * changes Balance, saves and broadcasts it. On a server or host they change Balance directly and
 * then Save and BroadcastSync. Every peer overwrites its copy in RPC_SyncBalance. Initialize loads
 * the file, and RegisterRPCs must run once a ZRoutedRpc instance exists before any networked path
 * works.
 */
using System;
using System.IO;
using BepInEx;
using Jotunn.Configs;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;

namespace Pebble
{
    public static class PebbleBank
    {
        /// <summary>
        /// This is the prefab name, used for prefab lookups; inventory counts and removals use the
        /// shared name that GetSharedName derives from it.
        /// </summary>
        public const string CoinItemName = "Coins";
        /// <summary>
        /// When true, GetAvailableFunds and DeductFunds count the bank balance along with inventory
        /// coins; when false, only inventory coins count.
        /// </summary>
        public static bool UseBankForPurchases = true;

        /// <summary>
        /// On a client this holds the value last pushed by the server, so it can trail the server's
        /// balance until the next sync arrives.
        /// </summary>
        public static long Balance { get; private set; }
        /// <summary>
        /// Remembers which ZRoutedRpc instance already has the handlers, so a second call on the
        /// same instance is skipped while a new instance gets them registered again.
        /// </summary>
        private static ZRoutedRpc s_registeredRpc;

        private static string BankFilePath => Path.Combine(BepInEx.Paths.ConfigPath, "pebble_bank.json");

        public static void Initialize()
        {
            Load();
        }

        /// <summary>
        /// Falls back to the prefab name itself when ObjectDB is not loaded or the prefab has no
        /// ItemDrop with shared data.
        /// </summary>
        public static string GetSharedName(string prefabName)
        {
            if (ObjectDB.instance != null)
            {
                GameObject prefab = ObjectDB.instance.GetItemPrefab(prefabName);
                if (prefab != null)
                {
                    ItemDrop drop = prefab.GetComponent<ItemDrop>();
                    if (drop != null && drop.m_itemData != null && drop.m_itemData.m_shared != null)
                    {
                        return drop.m_itemData.m_shared.m_name;
                    }
                }
            }
            return prefabName;
        }

        public static void RegisterRPCs()
        {
            if (ZRoutedRpc.instance == null || ZRoutedRpc.instance == s_registeredRpc) return;

            ZRoutedRpc.instance.Register<long>("PebbleBank_SyncBalance", RPC_SyncBalance);
            ZRoutedRpc.instance.Register<long>("PebbleBank_RequestSync", RPC_RequestSync);
            ZRoutedRpc.instance.Register<long>("PebbleBank_ServerDeposit", RPC_ServerDeposit);
            ZRoutedRpc.instance.Register<long>("PebbleBank_ServerWithdraw", RPC_ServerWithdraw);
            ZRoutedRpc.instance.Register<long>("PebbleBank_ReceiveWithdrawal", RPC_ReceiveWithdrawal);
            ZRoutedRpc.instance.Register<long>("PebbleBank_ServerDeduct", RPC_ServerDeduct);

            s_registeredRpc = ZRoutedRpc.instance;
            PebblePlugin.Log.LogInfo("PebbleBank: ZRoutedRpc endpoints registered.");

            // If we are a client, request server to sync balance immediately
            if (!ZNet.instance.IsServer())
            {
                // The argument is ignored by RPC_RequestSync; only the server answers, and it
                // replies to this sender alone with its current balance.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PebbleBank_RequestSync", 0L);
            }
        }

        public static void Load()
        {
            try
            {
                string path = BankFilePath;
                // A missing file means a fresh bank at zero.
                if (!File.Exists(path))
                {
                    Balance = 0;
                    return;
                }

                string json = File.ReadAllText(path);
                // If the text deserializes to null, Balance is left at whatever value it already
                // had.
                PebbleBankData data = JsonConvert.DeserializeObject<PebbleBankData>(json);
                if (data != null)
                {
                    // A negative stored value is read as 0.
                    Balance = Math.Max(0, data.Balance);
                    PebblePlugin.Log.LogInfo($"PebbleBank: loaded server-wide balance: {Balance:N0} Coins.");
                }
            }
            catch (Exception ex)
            {
                PebblePlugin.Log.LogWarning("PebbleBank: failed to load bank file: " + ex.Message);
                // Kept beside it, so the next Save doesn't lose the stored balance.
                try { File.Copy(BankFilePath, BankFilePath + ".bak", true); } catch { }
            }
        }

        public static void Save()
        {
            try
            {
                string path = BankFilePath;
                string folder = Path.GetDirectoryName(path);
                if (!Directory.Exists(folder))
                {
                    Directory.CreateDirectory(folder);
                }

                // The whole balance is written each time, with a UTC timestamp in round-trip ("o")
                // format. Failures are only logged, and the in-memory balance carries on.
                PebbleBankData data = new PebbleBankData
                {
                    Balance = Balance,
                    LastUpdated = DateTime.UtcNow.ToString("o")
                };

                string json = JsonConvert.SerializeObject(data, Formatting.Indented);
                File.WriteAllText(path, json);
            }
            catch (Exception ex)
            {
                PebblePlugin.Log.LogWarning("PebbleBank: failed to save bank file: " + ex.Message);
            }
        }

        // Deposit coins from player inventory
        public static bool Deposit(Player player, int amount)
        {
            // Returns false without touching anything when the player is null, the amount is not
            // positive, or the inventory holds fewer coins than the amount.
            if (player == null || amount <= 0) return false;
            Inventory inv = player.GetInventory();
            if (inv == null) return false;

            // Verify player has the item in inventory
            if (inv.CountItems(GetSharedName(CoinItemName)) < amount)
            {
                return false;
            }

            // Remove from local inventory prediction
            inv.RemoveItem(GetSharedName(CoinItemName), amount);

            // Apply deposit
            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                // On a client the coins have already left the inventory, and the balance grows
                // only when the server handles this RPC and broadcasts the new value back.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PebbleBank_ServerDeposit", (long)amount);
            }
            else
            {
                // On a server, a host or with no network, the change is applied here, then
                // persisted and pushed to every peer.
                Balance += amount;
                Save();
                BroadcastSync();
            }

            player.Message(MessageHud.MessageType.Center, $"<color=orange>✦ Deposited {amount:N0} Coins into Pebble's Bank! ✦</color>");
            return true;
        }

        // Withdraw coins into player inventory
        public static bool Withdraw(Player player, int amount)
        {
            if (player == null || amount <= 0) return false;

            // This check reads the local copy of Balance; for example, a balance of 100 and an
            // amount of 150 returns false. On a client the server checks again in
            // RPC_ServerWithdraw.
            if (Balance < amount)
            {
                return false;
            }

            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                // Returns true as soon as the request is sent; the coins arrive later through
                // RPC_ReceiveWithdrawal, and only if the server accepts.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PebbleBank_ServerWithdraw", (long)amount);
            }
            else
            {
                Balance -= amount;
                Save();
                BroadcastSync();
                // If local dedicated server/host, directly add
                GiveCoins(player, amount);
            }

            return true;
        }

        // Server-side direct manipulation
        public static void Deposit(long amount)
        {
            // These server-side variants touch no inventory.
            if (amount <= 0) return;
            Balance += amount;
            Save();
            BroadcastSync();
        }

        public static void Withdraw(long amount)
        {
            if (amount <= 0) return;
            // Clamps at zero instead of refusing: a balance of 30 minus 50 gives 0.
            Balance = Math.Max(0, Balance - amount);
            Save();
            BroadcastSync();
        }

        public static void ServerSetBalance(long newBalance)
        {
            // A negative request becomes 0.
            Balance = Math.Max(0, newBalance);
            Save();
            BroadcastSync();
        }

        public static long GetAvailableFunds(Player player)
        {
            if (player == null || player.GetInventory() == null) return 0;
            int inventoryCount = player.GetInventory().CountItems(GetSharedName(CoinItemName));
            if (!UseBankForPurchases) return inventoryCount;
            // Example: 40 coins carried and a balance of 100 give 140, or 40 when the bank is off.
            return inventoryCount + Balance;
        }

        public static bool DeductFunds(Player player, int amount)
        {
            if (player == null || player.GetInventory() == null || amount <= 0) return false;

            Inventory inv = player.GetInventory();
            int inventoryCount = inv.CountItems(GetSharedName(CoinItemName));

            if (!UseBankForPurchases)
            {
                // Deduct only from local inventory
                if (inventoryCount < amount) return false;
                inv.RemoveItem(GetSharedName(CoinItemName), amount);
                return true;
            }

            // Bank integrated check
            if (inventoryCount + Balance < amount)
            {
                return false;
            }

            // When the inventory alone covers the cost, the bank is not touched.
            if (inventoryCount >= amount)
            {
                inv.RemoveItem(GetSharedName(CoinItemName), amount);
                return true;
            }

            // Mixed: consume all inventory and then withdraw remainder from bank
            int fromInv = inventoryCount;
            // Example: an amount of 150 with 40 carried removes all 40 and takes the remaining 110
            // from the bank.
            int fromBank = amount - fromInv;

            if (fromInv > 0)
            {
                inv.RemoveItem(GetSharedName(CoinItemName), fromInv);
            }

            if (ZNet.instance != null && !ZNet.instance.IsServer() && ZRoutedRpc.instance != null)
            {
                // The server handles this through Withdraw(long), which clamps at zero.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PebbleBank_ServerDeduct", (long)fromBank);
            }
            else
            {
                // The earlier check (inventory plus Balance covers the amount) keeps this from
                // going negative when it runs on the server.
                Balance -= fromBank;
                Save();
                BroadcastSync();
            }

            return true;
        }

        private static void GiveCoins(Player player, int amount)
        {
            if (player == null || player.GetInventory() == null) return;

            // ZNetScene is tried first and Jotunn's PrefabManager second. If neither finds the
            // prefab, nothing is given and no message is shown.
            GameObject prefab = ZNetScene.instance ? ZNetScene.instance.GetPrefab(CoinItemName) : null;
            if (prefab == null)
            {
                // Backup fallback lookup via Jotunn PrefabManager
                prefab = PrefabManager.Instance.GetPrefab(CoinItemName);
            }

            if (prefab != null)
            {
                // When AddItem returns false, the full amount is dropped as a pile half a metre
                // above the player's position.
                if (!player.GetInventory().AddItem(prefab, amount))
                {
                    // Inventory full - drop pile at feet
                    ItemDrop.DropItem(prefab.GetComponent<ItemDrop>().m_itemData, amount, player.transform.position + Vector3.up * 0.5f, Quaternion.identity);
                    player.Message(MessageHud.MessageType.Center, $"Inventory full! {amount:N0} Coins dropped at your feet.");
                }
                else
                {
                    player.Message(MessageHud.MessageType.Center, $"<color=orange>✦ Withdrew {amount:N0} Coins from Pebble's Bank! ✦</color>");
                }
            }
        }

        private static void BroadcastSync()
        {
            if (ZRoutedRpc.instance != null)
            {
                // Sends the full value, not a change, so each receiver simply overwrites its copy.
                ZRoutedRpc.instance.InvokeRoutedRPC(0L, "PebbleBank_SyncBalance", Balance);
            }
        }

        private static void RPC_SyncBalance(long sender, long newBalance)
        {
            Balance = Math.Max(0, newBalance);
        }

        /// <summary>
        /// Only the server acts on this request, and the reply goes back to the requester only.
        /// </summary>
        private static void RPC_RequestSync(long sender, long unused)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                if (ZRoutedRpc.instance != null)
                {
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PebbleBank_SyncBalance", Balance);
                }
            }
        }

        private static void RPC_ServerDeposit(long sender, long amount)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // A negative amount adds nothing.
                Balance += Math.Max(0, amount);
                Save();
                BroadcastSync();
            }
        }

        private static void RPC_ServerWithdraw(long sender, long amount)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // A non-positive amount, or more than the current balance, is refused silently; no
                // reply is sent, so that client gets no coins.
                if (amount > 0 && Balance >= amount)
                {
                    Balance -= amount;
                    Save();
                    BroadcastSync();

                    // Send back the success RPC so local client adds Coins to inventory
                    ZRoutedRpc.instance.InvokeRoutedRPC(sender, "PebbleBank_ReceiveWithdrawal", amount);
                }
            }
        }

        // The vault part of a client's purchase: taken on the server, no coins sent back.
        private static void RPC_ServerDeduct(long sender, long amount)
        {
            if (ZNet.instance != null && ZNet.instance.IsServer())
            {
                // Withdraw(long) clamps at zero, saves and broadcasts.
                Withdraw(amount);
            }
        }

        private static void RPC_ReceiveWithdrawal(long sender, long amount)
        {
            if (Player.m_localPlayer != null)
            {
                // The coins go to whichever player is local on this peer, with the amount narrowed
                // to int.
                GiveCoins(Player.m_localPlayer, (int)amount);
            }
        }
    }
}
