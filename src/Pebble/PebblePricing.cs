/*
 * Keeps the plugin's pricing and upgrade configuration in one JSON file in the BepInEx config
 * folder. The file holds workshop placement and build costs, backpack row upgrade materials,
 * harness tiers and the shop, bounty and barter catalogs. Load deserializes the file, repairs it
 * in ValidateAndBackfill and pushes selected values into PebbleSettings through SyncToSettings;
 * when the file is missing or unreadable it builds defaults and writes them out. The static Data
 * object is the shared state that every getter reads, and Load, ApplyAndSave and CreateDefaults
 * replace it wholesale. The getters fall back to hard-coded values when a section or entry is
 * absent.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using Newtonsoft.Json;

namespace Pebble
{
    /// <summary>
    /// Static holder, so there is exactly one configuration per process, and every caller sees the
    /// same Data instance until it is replaced.
    /// </summary>
    public static class PebblePricing
    {
        /// <summary>
        /// Until Initialize or Load runs, this is a freshly constructed PebblePricingData, so
        /// getters answer from their built-in fallbacks wherever its sections are null. The setter
        /// is private; outside code swaps the whole object only through ApplyAndSave.
        /// </summary>
        public static PebblePricingData Data { get; private set; } = new PebblePricingData();

        private static string PricingFilePath
        {
            get
            {
                // The path is recomputed on each access from BepInEx's config directory, so Load
                // and Save always read and write the same file name in that folder.
                return Path.Combine(Paths.ConfigPath, "pebble_pricing.json");
            }
        }

        /// <summary>
        /// Entry point for plugin startup; it only runs Load, so everything Load does on first run,
        /// including writing a default file, happens here.
        /// </summary>
        public static void Initialize()
        {
            Load();
        }

        /// <summary>
        /// There are three outcomes. A readable file whose content deserializes to a non-null
        /// object becomes Data and returns early. A missing file, or content that deserializes to
        /// null, falls through to defaults. Any exception in the try block is logged as a warning,
        /// then also falls through to defaults. In both fall-through cases the default file is
        /// written back to disk.
        /// </summary>
        public static void Load()
        {
            try
            {
                if (File.Exists(PricingFilePath))
                {
                    string json = File.ReadAllText(PricingFilePath);
                    // If deserialization throws on malformed JSON, the catch below logs the
                    // message and defaults replace whatever is on disk once Save runs.
                    PebblePricingData loaded = JsonConvert.DeserializeObject<PebblePricingData>(json);
                    // A JSON document that deserializes to null is treated like a missing file
                    // instead of leaving Data null, which every method here dereferences.
                    if (loaded != null)
                    {
                        Data = loaded;
                        // Validation runs before syncing so that PebbleSettings receive clamped
                        // placement values and a non-null Workshop. If validation resets Data to
                        // defaults because no backpack rows were present, those defaults are used
                        // from here on but are not written to the file on this path.
                        ValidateAndBackfill();
                        // Settings are synced here explicitly because this early-return path never
                        // calls Save, which is the other place SyncToSettings runs.
                        SyncToSettings();
                        PebblePlugin.Log.LogInfo("Pebble: loaded pricing & upgrade configuration from " + PricingFilePath);
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                // This also catches exceptions raised after Data was assigned, for example in
                // validation or syncing. Those cases continue to CreateDefaults, so the loaded
                // data is discarded.
                PebblePlugin.Log.LogWarning("Pebble: could not load pebble_pricing.json: " + ex.Message);
            }

            // Reached on a missing file, null content or any exception. CreateDefaults replaces
            // Data entirely, and Save then overwrites the file and syncs settings.
            CreateDefaults();
            Save(announce: true);
        }

        /// <summary>
        /// Writes the current Data to the file, then syncs PebbleSettings. Failures are logged as
        /// errors and not rethrown, so callers cannot tell from the call whether the write
        /// succeeded.
        /// </summary>
        public static void Save(bool announce = true)
        {
            try
            {
                // Indented formatting keeps the file readable for hand editing, which Load picks
                // up on the next start.
                string json = JsonConvert.SerializeObject(Data, Formatting.Indented);
                File.WriteAllText(PricingFilePath, json);
                // Syncing runs only after a successful write. If serialization or writing throws,
                // control jumps to the catch and PebbleSettings keep their previous values.
                SyncToSettings();
                if (announce)
                {
                    PebblePlugin.Log.LogInfo("Pebble: saved pricing & upgrade configuration to " + PricingFilePath);
                }
            }
            catch (Exception ex)
            {
                PebblePlugin.Log.LogError("Pebble: failed to save pebble_pricing.json: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces the live configuration with a caller-supplied object, repairs it, persists it
        /// and then refreshes placed objects. Data is replaced before the save, so even if the
        /// write fails the new values stay in effect in memory.
        /// </summary>
        public static void ApplyAndSave(PebblePricingData newData)
        {
            // A null argument leaves everything unchanged, with no log, no save and no refresh.
            if (newData == null)
            {
                return;
            }
            // The caller's object becomes Data itself and is not copied, so later changes the
            // caller makes to it also change the live configuration.
            Data = newData;
            ValidateAndBackfill();
            // Save also syncs PebbleSettings, so the refresh calls below run after the settings
            // have been updated from the new data.
            Save(announce: true);

            // The refresh calls come last, after validation has clamped the workshop placement
            // values.
            PebbleCompanion.RefreshAllPlacements();
            PebblePiece.RefreshPrefabPlacement();
        }

        /// <summary>
        /// Copies workshop values and harness carry-weight bonuses into PebbleSettings entries,
        /// which makes Data the source those settings are overwritten from on every load and save.
        /// Each setting is checked for null, so syncing before the settings are bound simply skips
        /// them.
        /// </summary>
        private static void SyncToSettings()
        {
            if (Data.Workshop != null)
            {
                // Clamping here as well as in validation means settings never receive out-of-range
                // placement values, even when this runs from Save on data that was never
                // validated.
                Data.Workshop.ClampPlacement();
                if (PebbleSettings.NpcScale != null) PebbleSettings.NpcScale.Value = Data.Workshop.NpcScale;
                if (PebbleSettings.NpcOffsetX != null) PebbleSettings.NpcOffsetX.Value = Data.Workshop.NpcOffsetX;
                if (PebbleSettings.NpcOffsetY != null) PebbleSettings.NpcOffsetY.Value = Data.Workshop.NpcOffsetY;
                if (PebbleSettings.NpcOffsetZ != null) PebbleSettings.NpcOffsetZ.Value = Data.Workshop.NpcOffsetZ;
                if (PebbleSettings.NpcYaw != null) PebbleSettings.NpcYaw.Value = Data.Workshop.NpcYaw;
                if (PebbleSettings.WorkshopScale != null) PebbleSettings.WorkshopScale.Value = Data.Workshop.WorkshopScale;
                if (PebbleSettings.GolemScale != null) PebbleSettings.GolemScale.Value = Data.Workshop.GolemScale;

                // The four build-cost settings mirror the workshop's material costs so that
                // whatever reads the settings stays in step with the JSON file.
                if (PebbleSettings.BuildStoneCost != null) PebbleSettings.BuildStoneCost.Value = Data.Workshop.StoneCost;
                if (PebbleSettings.BuildBronzeNailsCost != null) PebbleSettings.BuildBronzeNailsCost.Value = Data.Workshop.BronzeNailsCost;
                if (PebbleSettings.BuildSurtlingCoreCost != null) PebbleSettings.BuildSurtlingCoreCost.Value = Data.Workshop.SurtlingCoreCost;
                if (PebbleSettings.BuildCopperCost != null) PebbleSettings.BuildCopperCost.Value = Data.Workshop.CopperCost;
            }

            // A null tier list leaves the belt settings unchanged. An empty list iterates nothing
            // and has the same effect.
            if (Data.HarnessTiers != null)
            {
                foreach (var tier in Data.HarnessTiers)
                {
                    // Only tiers numbered 1 to 5 are mapped; other Tier values are ignored. If two
                    // entries share a tier number, the one later in the list wins, because each
                    // assignment overwrites the previous one.
                    switch (tier.Tier)
                    {
                        case 1:
                            if (PebbleSettings.BeltWeightT1 != null) PebbleSettings.BeltWeightT1.Value = tier.CarryWeightBonus;
                            break;
                        case 2:
                            if (PebbleSettings.BeltWeightT2 != null) PebbleSettings.BeltWeightT2.Value = tier.CarryWeightBonus;
                            break;
                        case 3:
                            if (PebbleSettings.BeltWeightT3 != null) PebbleSettings.BeltWeightT3.Value = tier.CarryWeightBonus;
                            break;
                        case 4:
                            if (PebbleSettings.BeltWeightT4 != null) PebbleSettings.BeltWeightT4.Value = tier.CarryWeightBonus;
                            break;
                        case 5:
                            if (PebbleSettings.BeltWeightT5 != null) PebbleSettings.BeltWeightT5.Value = tier.CarryWeightBonus;
                            // Only tier 5 supplies the stamina setting, and only a positive value
                            // is copied, so 0 or a negative value in the file leaves the existing
                            // setting unchanged.
                            if (PebbleSettings.BeltStaminaReduction != null && tier.StaminaReduction > 0)
                            {
                                PebbleSettings.BeltStaminaReduction.Value = tier.StaminaReduction;
                            }
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// Looks up the material list for unlocking a backpack row by matching TargetRow and
        /// returns the first match in list order.
        /// </summary>
        public static List<MatReq> GetBackpackRequirements(int targetRow)
        {
            if (Data.BackpackUpgrades != null)
            {
                foreach (var up in Data.BackpackUpgrades)
                {
                    if (up.TargetRow == targetRow)
                    {
                        // An entry whose Materials is null yields an empty list, meaning the row
                        // costs nothing. The non-null list returned is the one stored in Data, so
                        // callers that modify it change the live configuration.
                        return up.Materials ?? new List<MatReq>();
                    }
                }
            }
            // Used when no entry matches the row or the list is null; the row then costs 500
            // Coins. For example, with the defaults covering rows 5 to 9, a request for row 10
            // gets this fallback.
            return new List<MatReq> { new MatReq("Coins", "Coins", 500) };
        }

        /// <summary>
        /// Crafting the belt uses the tier 1 entry's materials, with the same first-match and
        /// null-to-empty rules as the other lookups.
        /// </summary>
        public static List<MatReq> GetBeltCraftRequirements()
        {
            if (Data.HarnessTiers != null)
            {
                foreach (var tier in Data.HarnessTiers)
                {
                    if (tier.Tier == 1)
                    {
                        return tier.Materials ?? new List<MatReq>();
                    }
                }
            }
            // This fallback list is identical to the tier 1 materials in CreateDefaults, so a
            // missing tier list prices crafting the same as the default file does.
            return new List<MatReq>
            {
                new MatReq("Bronze", "Bronze", 10),
                new MatReq("DeerHide", "Deer Hide", 6),
                new MatReq("Coins", "Coins", 100)
            };
        }

        /// <summary>
        /// Upgrading to a given quality uses the materials of the tier whose number equals that
        /// target quality, so going from quality 2 to 3 charges tier 3's list.
        /// </summary>
        public static List<MatReq> GetBeltUpgradeRequirements(int targetQuality)
        {
            if (Data.HarnessTiers != null)
            {
                foreach (var tier in Data.HarnessTiers)
                {
                    if (tier.Tier == targetQuality)
                    {
                        return tier.Materials ?? new List<MatReq>();
                    }
                }
            }
            // Any target quality without a matching tier costs a flat 300 Coins.
            return new List<MatReq> { new MatReq("Coins", "Coins", 300) };
        }

        /// <summary>
        /// Returns the configured carry-weight bonus for a quality from the first tier with that
        /// number, or a built-in table when none matches.
        /// </summary>
        public static float GetBeltWeightBonus(int quality)
        {
            if (Data.HarnessTiers != null)
            {
                foreach (var tier in Data.HarnessTiers)
                {
                    if (tier.Tier == quality)
                    {
                        return tier.CarryWeightBonus;
                    }
                }
            }
            // These fallback values equal the carry-weight figures passed as the second argument
            // to each HarnessTierConfig in CreateDefaults.
            switch (quality)
            {
                case 1: return 100f;
                case 2: return 200f;
                case 3: return 300f;
                case 4: return 450f;
                case 5: return 600f;
                // Cases 1 to 5 are handled above, so this branch sees only values outside that
                // range. For example, quality 7 gives 600 and quality 0 or -1 gives 100.
                default: return quality >= 5 ? 600f : 100f;
            }
        }

        /// <summary>
        /// Reads the stamina reduction from the first list entry, whatever its Tier number is,
        /// whereas SyncToSettings copies it from the tier 5 entry.
        /// </summary>
        public static float GetBeltStaminaReduction()
        {
            if (Data.HarnessTiers != null && Data.HarnessTiers.Count > 0)
            {
                // A non-empty list is required because index 0 is read directly. A value of 0 or
                // less is treated as unset and falls through.
                float val = Data.HarnessTiers[0].StaminaReduction;
                if (val > 0f) return val;
            }
            // The final fallback prefers the bound setting and uses 0.15 only when the setting has
            // not been created.
            return PebbleSettings.BeltStaminaReduction != null ? PebbleSettings.BeltStaminaReduction.Value : 0.15f;
        }

        /// <summary>
        /// Builds a complete configuration in memory with every section filled; it does not write
        /// the file, and callers such as Load call Save afterwards.
        /// </summary>
        public static void CreateDefaults()
        {
            // Starting from a new object ensures no section from the previous Data survives; each
            // section below is then assigned explicitly.
            Data = new PebblePricingData();

            // These placement values are what ClampPlacement later checks, and the four material
            // costs are the ones SyncToSettings copies into the build-cost settings.
            Data.Workshop = new WorkshopConfig
            {
                NpcScale = 2.0f,
                NpcOffsetX = 0f,
                NpcOffsetY = 0f,
                NpcOffsetZ = 0.0f,
                NpcYaw = 0f,
                WorkshopScale = 0.55f,
                GolemScale = 0.35f,
                StoneCost = 20,
                BronzeNailsCost = 10,
                SurtlingCoreCost = 1,
                CopperCost = 4
            };

            // Backpack rows 5 through 9 are the only rows configured; GetBackpackRequirements
            // answers any other row with its Coins fallback.
            Data.BackpackUpgrades = new List<BackpackRowConfig>
            {
                new BackpackRowConfig(5, new MatReq("LeatherScraps", "Leather Scraps", 10), new MatReq("TrollHide", "Troll Hide", 4), new MatReq("BronzeNails", "Bronze Nails", 10), new MatReq("Coins", "Coins", 100)),
                new BackpackRowConfig(6, new MatReq("IronNails", "Iron Nails", 10), new MatReq("Root", "Roots", 4), new MatReq("ElderBark", "Ancient Bark", 10), new MatReq("Coins", "Coins", 250)),
                new BackpackRowConfig(7, new MatReq("WolfPelt", "Wolf Pelts", 10), new MatReq("Silver", "Silver", 5), new MatReq("Crystal", "Golem Crystals", 2), new MatReq("Coins", "Coins", 500)),
                new BackpackRowConfig(8, new MatReq("LoxPelt", "Lox Pelts", 10), new MatReq("LinenThread", "Linen Thread", 15), new MatReq("BlackMetal", "Black Metal", 5), new MatReq("Coins", "Coins", 1000)),
                new BackpackRowConfig(9, new MatReq("Carapace", "Carapace", 10), new MatReq("Eitr", "Refined Eitr", 5), new MatReq("BlackMarble", "Black Marble", 10), new MatReq("Coins", "Coins", 1500))
            };

            // Each tier is constructed with its number, carry-weight bonus and a stamina reduction
            // of 0.15, followed by its materials. Tier 1's materials match
            // GetBeltCraftRequirements' fallback.
            Data.HarnessTiers = new List<HarnessTierConfig>
            {
                new HarnessTierConfig(1, 100f, 0.15f, new MatReq("Bronze", "Bronze", 10), new MatReq("DeerHide", "Deer Hide", 6), new MatReq("Coins", "Coins", 100)),
                new HarnessTierConfig(2, 200f, 0.15f, new MatReq("Iron", "Iron", 10), new MatReq("Root", "Roots", 4), new MatReq("Coins", "Coins", 200)),
                new HarnessTierConfig(3, 300f, 0.15f, new MatReq("Silver", "Silver", 15), new MatReq("WolfPelt", "Wolf Pelts", 5), new MatReq("Coins", "Coins", 350)),
                new HarnessTierConfig(4, 450f, 0.15f, new MatReq("BlackMetal", "Black Metal", 10), new MatReq("LinenThread", "Linen Thread", 10), new MatReq("Coins", "Coins", 500)),
                new HarnessTierConfig(5, 600f, 0.15f, new MatReq("BlackMarble", "Black Marble", 8), new MatReq("Eitr", "Refined Eitr", 4), new MatReq("Carapace", "Carapace", 5), new MatReq("Coins", "Coins", 800))
            };

            // Potion entries take prefab, display name, description, price and category, in the
            // order EnsurePotion uses. Every potion here is also guaranteed by the backfill calls
            // in ValidateAndBackfill except the minor and medium healing and stamina meads, Tasty
            // Mead and the poison and frost resistance meads.
            Data.Potions = new List<ShopEntry>
            {
                // Healing
                new ShopEntry("MeadHealthMinor", "Minor Healing Mead", "Restores 50 health over 10 seconds.", 15, "Healing"),
                new ShopEntry("MeadHealthMedium", "Medium Healing Mead", "Restores 75 health over 10 seconds.", 35, "Healing"),
                new ShopEntry("MeadHealthMajor", "Major Healing Mead", "Restores 100 health over 10 seconds.", 60, "Healing"),

                // Stamina
                new ShopEntry("MeadStaminaMinor", "Minor Stamina Mead", "Restores 80 stamina over 2 seconds.", 15, "Stamina"),
                new ShopEntry("MeadStaminaMedium", "Medium Stamina Mead", "Restores 160 stamina over 2 seconds.", 35, "Stamina"),
                new ShopEntry("MeadStaminaMajor", "Major Stamina Mead", "Restores 240 stamina over 2 seconds.", 60, "Stamina"),
                new ShopEntry("MeadLingeringStamina", "Lingering Stamina Mead", "Accelerates stamina recovery by +25% for 5 min.", 45, "Stamina"),
                new ShopEntry("MeadTasty", "Tasty Mead", "Accelerates stamina regen by +300% for 10 sec.", 20, "Stamina"),

                // Resistances
                new ShopEntry("MeadPoisonResist", "Poison Resistance Mead", "Grants 66% poison damage resistance for 10 min.", 25, "Resistance"),
                new ShopEntry("MeadFrostResist", "Frost Resistance Mead", "Provides immunity to freezing for 10 min.", 40, "Resistance"),
                new ShopEntry("MeadFireResist", "Barley Wine: Fire Resistance", "Grants 50% fire damage resistance for 10 min.", 50, "Resistance"),

                // Bog Witch Exclusive Elixirs & Draughts
                new ShopEntry("MeadHasty", "Tonic of Ratatosk", "Bog Witch Elixir: Increases movement speed by +15% and Run skill by +10 for 5 min.", 60, "Bog Witch"),
                new ShopEntry("MeadLightfoot", "Lightfoot Mead", "Bog Witch Elixir: Increases jump height by +20% and reduces jump stamina cost by -30% for 5 min.", 50, "Bog Witch"),
                new ShopEntry("MeadStrength", "Mead of Troll Endurance", "Bog Witch Elixir: Increases carry weight capacity by +250 kg for 5 min.", 75, "Bog Witch"),
                new ShopEntry("MeadSwimmer", "Draught of Vananidir", "Bog Witch Elixir: Reduces swimming stamina drain by -50% and increases swim speed by +20% for 5 min.", 50, "Bog Witch"),
                new ShopEntry("MeadBzerker", "Berserkir Mead", "Bog Witch Draught: Reduces attack, block, and dodge stamina costs by -80% but halves max HP for 3 min.", 90, "Bog Witch"),
                new ShopEntry("MeadBugRepellent", "Anti-Sting Concoction", "Bog Witch Draught: Emits an acrid scent that deters Deathsquitos within 20m for 10 min.", 65, "Bog Witch"),
                new ShopEntry("MeadTamer", "Brew of Animal Whispers", "Bog Witch Draught: Halves taming duration for nearby creatures within 60m for 10 min.", 80, "Bog Witch"),
                new ShopEntry("LovePotion", "Love Potion", "Bog Witch Pheromone: Increases starred monster spawn frequency in the area for 10 min.", 100, "Bog Witch")
            };

            // The curio catalog mixes biome drops, boss offerings, the Bog Witch items and the
            // sounder entries. Only the three Bog Witch curios are backfilled into older files.
            Data.RareCurios = new List<ShopEntry>
            {
                // Biome Drops
                new ShopEntry("Chain", "Chain", "Heavy iron link forged in crypts. Essential for armor and forge upgrades.", 75, "Crypts"),
                new ShopEntry("Tar", "Tar", "Viscous black pitch excavated from plains tar pits.", 25, "Plains"),
                new ShopEntry("Chitin", "Chitin", "Hard abyssal barnacle shell harvested from ocean Leviathans.", 30, "Ocean"),
                new ShopEntry("YmirRemains", "Ymir Flesh", "Primordial earth-flesh required for Frostner and Iron Sledge.", 120, "Relics"),
                new ShopEntry("SurtlingCore", "Surtling Core", "Smoldering living flame core for smelters and portals.", 40, "Flame"),
                new ShopEntry("Crystal", "Golem Crystal", "Luminous mountain stone crystal with crystalline resonance.", 50, "Mountain"),
                new ShopEntry("Needle", "Deathsquito Needle", "Deadly sharp plains needle for needle arrows and Porcupine.", 35, "Plains"),

                // Boss Offerings
                new ShopEntry("HardAntler", "Hard Antler", "Eikthyr's shed boss antler for crafting pickaxes.", 100, "Boss Offerings"),
                new ShopEntry("CryptKey", "Swamp Crypt Key", "Ancient boss key dropped by The Elder for Sunken Crypts.", 400, "Boss Offerings"),
                new ShopEntry("WitheredBone", "Withered Bone", "Ancient swamp offering required for Bonemass's altar.", 50, "Boss Offerings"),
                new ShopEntry("Wishbone", "Wishbone", "Runic dowsing relic from Bonemass to locate buried silver.", 650, "Boss Offerings"),
                new ShopEntry("CandleWick", "Candle Wick", "Specialized braided wick sold by the Bog Witch for candle illumination.", 40, "Bog Witch Curios"),
                new ShopEntry("ScytheHandle", "Scythe Handle", "Smooth ash handle sold by the Bog Witch for scythe farming tools.", 150, "Bog Witch Curios"),
                new ShopEntry("ServingTray", "Serving Tray", "Carved oak tray sold by the Bog Witch for feast preparation tables.", 150, "Bog Witch Curios"),
                new ShopEntry("OminousRadar", "Ominous Sounder", "Runic predator sonar & warning beacon. Base tier attuned to Meadows & Black Forest.", 450, "Sounder"),
                new ShopEntry("OminousUpgrade_Swamp", "Sounder Tuning: Swamp & Ocean", "Attunes Ominous Sounder to Abominations, Wraiths, and Serpents.", 350, "Sounder"),
                new ShopEntry("OminousUpgrade_Mountain", "Sounder Tuning: Mountain", "Attunes Ominous Sounder to Wolves, Drakes, and Stone Golems.", 500, "Sounder"),
                new ShopEntry("OminousUpgrade_Plains", "Sounder Tuning: Plains", "Attunes Ominous Sounder to Lox, Deathsquitos, and Berserkers.", 650, "Sounder"),
                new ShopEntry("OminousUpgrade_Mistlands", "Sounder Tuning: Mistlands", "Attunes Ominous Sounder to Gjall, Seekers, and Soldiers.", 850, "Sounder"),
                new ShopEntry("OminousUpgrade_Ashlands", "Sounder Tuning: Ashlands", "Attunes Ominous Sounder to Morgens, Valkyries, and Asksvin.", 1100, "Sounder"),
                new ShopEntry("GoblinTotem", "Fuling Totem", "Carved goblin idol required for Yagluth's summoning circle.", 350, "Boss Offerings"),
                new ShopEntry("DragonEgg", "Dragon Egg", "200kg frozen drake egg required for Moder's mountain altar.", 650, "Boss Offerings"),
                new ShopEntry("BlackCore", "Black Core", "Infused dark core required for the Galdr Table and Eitr Refinery.", 800, "Mistlands"),
                new ShopEntry("DvergrExtractor", "Dvergr Extractor", "Precision dwarven valve required to tap Yggdrasil roots.", 1000, "Mistlands")
            };

            // Provisions are sold in fixed bundles, with the bundle size spelled out in the
            // display name.
            Data.Provisions = new List<ShopEntry>
            {
                new ShopEntry("FishingRod", "Fishing Rod", "Essential tool for angling in lakes and seas.", 350, "Provisions"),
                new ShopEntry("FishingBait", "Fishing Bait (Pack of 20)", "Standard bait for catching fish along coastlines.", 10, "Provisions"),
                new ShopEntry("RoundLog", "Core Wood (Bundle of 10)", "Hardy pine timber for sturdy shelter poles.", 10, "Provisions"),
                new ShopEntry("Flint", "Flint (Bundle of 10)", "Sharp stone for early arrows, axes and knives.", 15, "Provisions"),
                new ShopEntry("Torch", "Torch (Set of 2)", "Provides light and warm comfort in the dark.", 5, "Provisions"),
                new ShopEntry("Stone", "Quarry Stone (Bundle of 25)", "Surplus stone excavated from Pebble's quarry.", 10, "Provisions")
            };

            // Bounty entries pair a trophy prefab with numeric terms and a reward material prefab
            // with its display name. No bounty is backfilled, so a file that lacks this list keeps
            // it null.
            Data.Bounties = new List<BountyEntry>
            {
                new BountyEntry("TrophyTroll", "Troll Trophy", 1, 75, "Bronze", "Bronze", 5),
                new BountyEntry("TrophyGreydwarfBrute", "Greydwarf Brute Trophy", 3, 50, "SurtlingCore", "Surtling Cores", 2),
                new BountyEntry("TrophyAbomination", "Abomination Trophy", 1, 150, "ElderBark", "Ancient Bark", 10),
                new BountyEntry("TrophySGolem", "Stone Golem Trophy", 1, 250, "Crystal", "Crystals", 5),
                new BountyEntry("TrophySerpent", "Serpent Trophy", 1, 200, "Iron", "Iron", 10)
            };

            // Barter options are grouped by the category string in the last argument; the groups
            // follow the comment headings in the list.
            Data.Barter = new List<BarterOption>
            {
                // Valuables
                new BarterOption("Amber", "Amber", 1, 5, "Valuables"),
                new BarterOption("AmberPearl", "Amber Pearl", 1, 10, "Valuables"),
                new BarterOption("Ruby", "Ruby", 1, 20, "Valuables"),
                new BarterOption("SilverNecklace", "Silver Necklace", 1, 30, "Valuables"),

                // Stone / Rocks
                new BarterOption("Stone", "Quarry Stone", 25, 5, "Minerals"),
                new BarterOption("Flint", "Flint", 10, 5, "Minerals"),
                new BarterOption("Obsidian", "Obsidian", 10, 15, "Minerals"),
                new BarterOption("BlackMarble", "Black Marble", 10, 20, "Minerals"),

                // Metals
                new BarterOption("Copper", "Copper Bar", 5, 20, "Metals"),
                new BarterOption("Tin", "Tin Bar", 5, 15, "Metals"),
                new BarterOption("Bronze", "Bronze Bar", 5, 30, "Metals"),
                new BarterOption("Iron", "Iron Bar", 5, 40, "Metals"),
                new BarterOption("Silver", "Silver Bar", 5, 50, "Metals"),
                new BarterOption("BlackMetal", "Black Metal Bar", 5, 60, "Metals"),

                // Wood
                new BarterOption("Wood", "Wood", 50, 5, "Timber"),
                new BarterOption("RoundLog", "Core Wood", 20, 10, "Timber"),
                new BarterOption("FineWood", "Fine Wood", 20, 15, "Timber"),
                new BarterOption("ElderBark", "Ancient Bark", 10, 15, "Timber"),
                new BarterOption("YggdrasilWood", "Yggdrasil Wood", 10, 30, "Timber"),

                // Hides & Pelts
                new BarterOption("LeatherScraps", "Leather Scraps", 10, 10, "Hides"),
                new BarterOption("DeerHide", "Deer Hide", 5, 10, "Hides"),
                new BarterOption("TrollHide", "Troll Hide", 1, 15, "Hides"),
                new BarterOption("WolfPelt", "Wolf Pelt", 1, 20, "Hides"),
                new BarterOption("LoxPelt", "Lox Pelt", 1, 35, "Hides"),
                new BarterOption("Feathers", "Feathers", 10, 10, "Hides"),
                new BarterOption("Chitin", "Abyssal Chitin", 5, 25, "Hides"),
                new BarterOption("Carapace", "Carapace", 5, 35, "Hides"),

                // Monster Drops
                new BarterOption("GreydwarfEye", "Greydwarf Eyes", 10, 5, "Monster Drops"),
                new BarterOption("Resin", "Resin", 20, 5, "Monster Drops"),
                new BarterOption("BoneFragments", "Bone Fragments", 10, 5, "Monster Drops"),
                new BarterOption("SurtlingCore", "Surtling Core", 1, 20, "Monster Drops"),
                new BarterOption("Crystal", "Golem Crystal", 1, 25, "Monster Drops"),
                new BarterOption("Needle", "Deathsquito Needle", 5, 25, "Monster Drops"),
                new BarterOption("FreezeGland", "Freeze Gland", 5, 25, "Monster Drops"),
                new BarterOption("Guck", "Guck", 5, 20, "Monster Drops"),
                new BarterOption("Ooze", "Ooze", 10, 15, "Monster Drops"),
                new BarterOption("Tar", "Tar", 5, 20, "Monster Drops"),
                new BarterOption("Softtissue", "Soft Tissue", 5, 50, "Monster Drops"),

                // Forest / Farm
                new BarterOption("Dandelion", "Dandelions", 10, 5, "Forage"),
                new BarterOption("Thistle", "Thistle", 5, 10, "Forage"),
                new BarterOption("Mushroom", "Red Mushrooms", 10, 10, "Forage"),
                new BarterOption("MushroomYellow", "Yellow Mushrooms", 10, 10, "Forage"),
                new BarterOption("Blueberries", "Blueberries", 10, 10, "Forage"),
                new BarterOption("Raspberry", "Raspberries", 10, 10, "Forage"),
                new BarterOption("Cloudberry", "Cloudberries", 10, 15, "Forage"),
                new BarterOption("Barley", "Barley", 20, 15, "Forage"),
                new BarterOption("Flax", "Flax", 20, 15, "Forage")
            };
        }

        /// <summary>
        /// Repairs loaded or supplied data so later code can rely on a Workshop with clamped
        /// placement and on the listed potions and curios being present. The one hard requirement
        /// is a non-empty backpack upgrade list; harness tiers and the other lists are not
        /// backfilled, and the getters cover a null HarnessTiers with their fallbacks.
        /// </summary>
        private static void ValidateAndBackfill()
        {
            // A missing workshop section gets a WorkshopConfig with that type's own defaults, not
            // the values CreateDefaults uses.
            if (Data.Workshop == null)
            {
                Data.Workshop = new WorkshopConfig();
            }
            Data.Workshop.ClampPlacement();

            // Backpack rows are the test for a usable file. Without them the whole configuration,
            // including any customized prices in other sections, is replaced by defaults.
            if (Data.BackpackUpgrades == null || Data.BackpackUpgrades.Count == 0)
            {
                // The early return skips backfilling because the defaults already contain every
                // entry the calls below would add.
                Data = new PebblePricingData();
                CreateDefaults();
                return;
            }

            // Each call adds an entry only if no potion with that prefab exists. A user's edited
            // price or text for an existing prefab is kept, and added entries go at the end of the
            // list instead of in their default position.
            EnsurePotion("MeadHasty", "Tonic of Ratatosk", "Bog Witch Elixir: Increases movement speed by +15% and Run skill by +10 for 5 min.", 60, "Bog Witch");
            EnsurePotion("MeadLightfoot", "Lightfoot Mead", "Bog Witch Elixir: Increases jump height by +20% and reduces jump stamina cost by -30% for 5 min.", 50, "Bog Witch");
            EnsurePotion("MeadStrength", "Mead of Troll Endurance", "Bog Witch Elixir: Increases carry weight capacity by +250 kg for 5 min.", 75, "Bog Witch");
            EnsurePotion("MeadSwimmer", "Draught of Vananidir", "Bog Witch Elixir: Reduces swimming stamina drain by -50% and increases swim speed by +20% for 5 min.", 50, "Bog Witch");
            EnsurePotion("MeadBzerker", "Berserkir Mead", "Bog Witch Draught: Reduces attack, block, and dodge stamina costs by -80% but halves max HP for 3 min.", 90, "Bog Witch");
            EnsurePotion("MeadBugRepellent", "Anti-Sting Concoction", "Bog Witch Draught: Emits an acrid scent that deters Deathsquitos within 20m for 10 min.", 65, "Bog Witch");
            EnsurePotion("MeadTamer", "Brew of Animal Whispers", "Bog Witch Draught: Halves taming duration for nearby creatures within 60m for 10 min.", 80, "Bog Witch");
            EnsurePotion("LovePotion", "Love Potion", "Bog Witch Pheromone: Increases starred monster spawn frequency in the area for 10 min.", 100, "Bog Witch");

            // Missing standard potions
            EnsurePotion("MeadHealthMajor", "Major Healing Mead", "Restores 100 health over 10 seconds.", 60, "Healing");
            // These standard potions are backfilled on the same terms, so removing one from the
            // file only lasts until the next load or ApplyAndSave.
            EnsurePotion("MeadStaminaMajor", "Major Stamina Mead", "Restores 240 stamina over 2 seconds.", 60, "Stamina");
            EnsurePotion("MeadLingeringStamina", "Lingering Stamina Mead", "Accelerates stamina recovery by +25% for 5 min.", 45, "Stamina");
            EnsurePotion("MeadFireResist", "Barley Wine: Fire Resistance", "Grants 50% fire damage resistance for 10 min.", 50, "Resistance");

            // Missing Bog Witch curios
            EnsureCurio("CandleWick", "Candle Wick", "Specialized braided wick sold by the Bog Witch for candle illumination.", 40, "Bog Witch Curios");
            // Curio backfill follows the same rule as potions, matching on prefab in RareCurios.
            EnsureCurio("ScytheHandle", "Scythe Handle", "Smooth ash handle sold by the Bog Witch for scythe farming tools.", 150, "Bog Witch Curios");
            EnsureCurio("ServingTray", "Serving Tray", "Carved oak tray sold by the Bog Witch for feast preparation tables.", 150, "Bog Witch Curios");
        }

        /// <summary>
        /// Adds one potion when its prefab is absent, creating the list first if it is null so the
        /// lookup never runs on a missing list.
        /// </summary>
        private static void EnsurePotion(string prefab, string name, string desc, int price, string category)
        {
            if (Data.Potions == null)
            {
                Data.Potions = new List<ShopEntry>();
            }
            // The match uses ordinary string equality, which is case-sensitive, so a prefab
            // spelled with different casing counts as missing and a second entry is added.
            if (!Data.Potions.Exists(p => p.Prefab == prefab))
            {
                // New entries are appended, and duplicates already in the file are left untouched
                // because only existence is checked.
                Data.Potions.Add(new ShopEntry(prefab, name, desc, price, category));
            }
        }

        /// <summary>
        /// Same add-if-missing logic as EnsurePotion, applied to the RareCurios list.
        /// </summary>
        private static void EnsureCurio(string prefab, string name, string desc, int price, string category)
        {
            if (Data.RareCurios == null)
            {
                Data.RareCurios = new List<ShopEntry>();
            }
            // A null list is replaced by an empty one first, so a file without curios ends up
            // holding only the backfilled entries.
            if (!Data.RareCurios.Exists(c => c.Prefab == prefab))
            {
                Data.RareCurios.Add(new ShopEntry(prefab, name, desc, price, category));
            }
        }
    }
}
