/*
 * Runs a contract board drawn with Unity's immediate-mode GUI: a fixed list of quests and
 * repeatable bounties plus a chain of vendor jobs, each asking for items and paying coins, an
 * optional bonus stack and, for the chain, a one-off keepsake item. Initialize loads per-player
 * progress from a JSON file in the BepInEx config folder and, once vanilla prefabs exist, clones a
 * base item for each keepsake through Jotunn. Draw is called on each GUI pass with a screen area
 * and the player; it sorts jobs into Active and Completed tabs, measures and draws the rows, and
 * acts on button clicks. Turning a job in removes the items and marks it Ready; taking the reward
 * pays out, moves non-repeatable jobs to Done and rewrites the save file. Only one vendor job is
 * posted at a time, in array order, and none is posted while a vendor reward is still waiting.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;
using Newtonsoft.Json;
using Jotunn.Managers;
using Jotunn.Configs;
using Jotunn.Entities;

namespace Pebble
{
    public static class QuestBoard
    {
        /// <summary>
        /// One job on the board. Quests, bounties and vendor jobs all use this one shape, and the
        /// flags decide how each is shown and paid.
        /// </summary>
        private sealed class Contract
        {
            public string Id, Title, Blurb;
            /// <summary>
            /// Repeatable jobs are never added to Done, so after payment they go back to Active.
            /// Series marks the vendor chain, which is posted one job at a time.
            /// </summary>
            public bool Repeatable, Series;
            /// <summary>
            /// Text for the tag at the right of a vendor row. Other rows show "Bounty" or "Quest"
            /// instead.
            /// </summary>
            public string Tier;
            public int Coins;
            /// <summary>
            /// Optional extra stack paid with the coins. It is paid only when BonusAmount is above
            /// zero and BonusPrefab is non-empty.
            /// </summary>
            public string BonusPrefab, BonusName;
            public int BonusAmount;
            /// <summary>
            /// Prefab and display name of the keepsake item that RegisterClone creates. One copy is
            /// given when the reward is taken.
            /// </summary>
            public string VendorPrefab, VendorName;
            /// <summary>
            /// Used both as the cloned keepsake's description and as the center-screen message when
            /// the reward is taken.
            /// </summary>
            public string DoneLine;
            public Need[] Needs;
        }
        /// <summary>
        /// One required item. Prefab is what inventory counts are matched on, and Name is only for
        /// display.
        /// </summary>
        private struct Need { public string Prefab, Name; public int Count; }

        /// <summary>
        /// Progress for one character. Ready holds jobs turned in whose reward is not yet taken.
        /// Done holds non-repeatable jobs whose reward was taken.
        /// </summary>
        private sealed class PlayerLog
        {
            public List<string> Ready = new List<string>();
            public List<string> Done = new List<string>();
        }

        private sealed class SaveFile
        {
            /// <summary>
            /// Keyed by the player ID as a decimal string, because that is the key LogFor builds.
            /// The whole map is serialized to the save file.
            /// </summary>
            public Dictionary<string, PlayerLog> Players = new Dictionary<string, PlayerLog>();
        }

        /// <summary>
        /// Ordinary quests come first, then bounties. Entries with Repeatable set return to Active
        /// once paid, and the others stay under Completed.
        /// </summary>
        private static readonly Contract[] s_contracts = new Contract[]
        {
            new Contract { Id = "quest.welcome", Title = "Pebble's Welcome", Coins = 25,
                Blurb = "The quarry likes a visitor who can carry a load.",
                Needs = new Need[] { new Need { Prefab = "Wood", Name = "Wood", Count = 20 }, new Need { Prefab = "Stone", Name = "Stone", Count = 10 } } },
            new Contract { Id = "quest.berries", Title = "A Bowl for the Hall", Coins = 30,
                Blurb = "Pebble is cooking and the bowl is empty.",
                BonusPrefab = "Honey", BonusName = "Honey", BonusAmount = 3,
                Needs = new Need[] { new Need { Prefab = "Raspberry", Name = "Raspberries", Count = 10 }, new Need { Prefab = "Blueberries", Name = "Blueberries", Count = 10 } } },
            new Contract { Id = "quest.boar", Title = "The Boar at the Gate", Coins = 20,
                Blurb = "Something has been rooting up the path.",
                BonusPrefab = "LeatherScraps", BonusName = "Leather Scraps", BonusAmount = 5,
                Needs = new Need[] { new Need { Prefab = "TrophyBoar", Name = "Boar Trophy", Count = 1 } } },
            new Contract { Id = "quest.hides", Title = "Hides for the Benches", Coins = 35,
                Blurb = "The hall benches are still bare wood.",
                BonusPrefab = "Resin", BonusName = "Resin", BonusAmount = 10,
                Needs = new Need[] { new Need { Prefab = "DeerHide", Name = "Deer Hide", Count = 3 } } },
            new Contract { Id = "bounty.troll", Title = "Troll on the Road", Repeatable = true,
                Blurb = "It has been sitting on the road again.",
                Coins = 75, BonusPrefab = "Bronze", BonusName = "Bronze", BonusAmount = 5,
                Needs = new Need[] { new Need { Prefab = "TrophyTroll", Name = "Troll Trophy", Count = 1 } } },
            new Contract { Id = "bounty.brute", Title = "Brutes in the Firewood", Repeatable = true,
                Blurb = "They keep walking off with the kindling.",
                Coins = 50, BonusPrefab = "SurtlingCore", BonusName = "Surtling Cores", BonusAmount = 2,
                Needs = new Need[] { new Need { Prefab = "TrophyGreydwarfBrute", Name = "Greydwarf Brute Trophy", Count = 3 } } },
            new Contract { Id = "bounty.abomination", Title = "The Walking Stump", Repeatable = true,
                Blurb = "The swamp grew legs. Bring proof.",
                Coins = 150, BonusPrefab = "ElderBark", BonusName = "Ancient Bark", BonusAmount = 10,
                Needs = new Need[] { new Need { Prefab = "TrophyAbomination", Name = "Abomination Trophy", Count = 1 } } },
            new Contract { Id = "bounty.golem", Title = "Stone That Walks", Repeatable = true,
                Blurb = "A golem has been counting the quarry as its own.",
                Coins = 250, BonusPrefab = "Crystal", BonusName = "Crystals", BonusAmount = 5,
                Needs = new Need[] { new Need { Prefab = "TrophySGolem", Name = "Stone Golem Trophy", Count = 1 } } },
            new Contract { Id = "bounty.serpent", Title = "Something in the Water", Repeatable = true,
                Blurb = "The longship crews will not sail until it is gone.",
                Coins = 200, BonusPrefab = "Iron", BonusName = "Iron", BonusAmount = 10,
                Needs = new Need[] { new Need { Prefab = "TrophySerpent", Name = "Serpent Trophy", Count = 1 } } }
        };

        /// <summary>
        /// Short builder for a Need, so the vendor table below stays readable.
        /// </summary>
        private static Need Ask(string prefab, string name, int count)
        {
            return new Need { Prefab = prefab, Name = name, Count = count };
        }

        /// <summary>
        /// Builds a vendor-chain job. Series is always set and no bonus stack is given, so these
        /// pay coins plus one keepsake named by item and itemName.
        /// </summary>
        private static Contract Ware(string id, string title, string tier, string prompt,
            string done, string item, string itemName, int coins, params Need[] needs)
        {
            return new Contract { Id = id, Title = title, Blurb = prompt, Series = true, Tier = tier,
                Coins = coins, VendorPrefab = item, VendorName = itemName, DoneLine = done, Needs = needs };
        }

        /// <summary>
        /// Array order is the chain order. PostedSeries posts the first entry that is not in Done,
        /// so moving an entry changes when it shows up.
        /// </summary>
        private static Contract[] VendorJobs()
        {
            return new Contract[]
            {
                Ware("pebble_quest_01", "Skip to My Lou", "Meadows",
                    "You see that pond over yonder? Needs flat skippers! Not them jagged clunkers you kick around in the dirt—smooth, water-kissed river shingle! Bring me twenty flat ones or keep walkin'!",
                    "Now that's what I'm talkin' about! Thin as a wafer, slick as grease. Bet I can get seven skips off the neck pond with these!",
                    "SmoothSkippingStone", "Smooth Skipping Stone", 50,
                    Ask("Flint", "Flint", 20), Ask("Stone", "Stone", 30)),
                Ware("pebble_quest_02", "The Gizzard Grind", "Meadows",
                    "Gulls and hens don't got teeth, genius! They swallow little pea-gravel to chew up seed in their guts! My coop's choking on whole barley—go sift me fine creek pebbles!",
                    "Crunchy! Dump 'em right in the feed trough. Them birds'll grind corn like a watermill now.",
                    "FineGritSack", "Fine Grit Sack", 60,
                    Ask("Stone", "Stone", 50), Ask("Feathers", "Feathers", 10)),
                Ware("pebble_quest_03", "Sparky Bits", "Meadows",
                    "My hearth striker went dull, and I ain't rubbin' two dry twigs together like a savage! I need razor-sharp black flint from the coastline to shower sparks on my tinder!",
                    "Chipped clean with sharp bevels! One whack and WHOOSH—instant bonfire! Good scroungin'.",
                    "HeavyStrikerFlint", "Heavy Striker Flint", 75,
                    Ask("Flint", "Flint", 25), Ask("Resin", "Resin", 15), Ask("Wood", "Wood", 20)),
                Ware("pebble_quest_04", "Slingshot Pellets", "Black Forest",
                    "Those damn crows keep pickin' at my dried fish racks! Normal rocks fly crooked and miss wide. Round river balls—marble-sized and dense—that's what drops a bird cold!",
                    "Perfect spheres! Load 'em in the pocket, snap the leather, and bye-bye crow!",
                    "LeadstonePelletPouch", "Leadstone Pellet Pouch", 90,
                    Ask("Stone", "Stone", 75), Ask("BoneFragments", "Bone Fragments", 10)),
                Ware("pebble_quest_05", "Copper-Specked Gravel", "Black Forest",
                    "You think miners grab every speck of dust? Hell no! They leave the sparklin' tailings right in the dirt. Go sweep up the green-tinted rock tailings from outside an old copper trench!",
                    "Look at that metallic sheen! Mortar that down with a pestle and you get prime polishing paste!",
                    "CopperDustWhetstone", "Copper Dust Whetstone", 120,
                    Ask("CopperOre", "Copper Ore", 5), Ask("Stone", "Stone", 100)),
                Ware("pebble_quest_06", "The Mossy Ballast", "Black Forest",
                    "My trade skiff lists hard to the port side every time the surf rolls in. I need heavy anchor cobbles—the dark, moss-crusted boulders pulled right out of deep forest shade!",
                    "Heave 'em into the hull bottom! That'll keep her keel down when the chop gets rough.",
                    "KeelBallastStone", "Keel Ballast Stone", 110,
                    Ask("Stone", "Stone", 120), Ask("GreydwarfEye", "Greydwarf Eye", 15)),
                Ware("pebble_quest_07", "Tin-Wash Shingle", "Black Forest",
                    "Waterlines in the Black Forest got silver-bright pebbles tucked into the sandbar shallows. Shiny tin pebbles! Go wade around and fish 'em out before the leeches wake up!",
                    "Bright silvery nodules! These melt down smooth as butter on a hot skillet.",
                    "PebbleSiftersPan", "Pebble Sifter's Pan", 130,
                    Ask("TinOre", "Tin Ore", 10), Ask("Flint", "Flint", 15)),
                Ware("pebble_quest_08", "Crypt Mud Slag", "Swamp",
                    "Down inside them moldy swamp dungeons, the mud dries hard as slate around old iron rivets. Go scrape me some petrified crypt shale! Don't let the blobs dissolve your boots!",
                    "Hard as tempered nails! You scrape this grit against a blade and it bites like a serpent.",
                    "BogIronSharpeningStone", "Bog Iron Sharpening Stone", 180,
                    Ask("IronScrap", "Iron Scrap", 5), Ask("Stone", "Stone", 60), Ask("Guck", "Guck", 5)),
                Ware("pebble_quest_09", "Leech-Stoned Cobbles", "Swamp",
                    "Certain river stones in the muck soak up rotten tannin and sour iron mud until they turn pitch black. They make the best sauna stones you ever sat next to—breathe in that hot bog mineral!",
                    "Toss 'em on the braziers! Smells like sulfur and old iron, but it'll clear your sinuses right out.",
                    "BlackSweatSaunaRock", "Black Sweat Sauna Rock", 160,
                    Ask("Stone", "Stone", 80), Ask("Bloodbag", "Bloodbag", 10), Ask("ElderBark", "Ancient Bark", 15)),
                Ware("pebble_quest_10", "Petrified Root Shards", "Swamp",
                    "Deep under ancient cypress roots, wood turns to rock over a thousand years. It ain't timber, it's stone! Go chop me chips off petrified stumps in the mire!",
                    "Heavy as lead, patterned like tree rings! You can't burn this stuff if you tried.",
                    "PetrifiedAmuletPebble", "Petrified Amulet Pebble", 200,
                    Ask("ElderBark", "Ancient Bark", 30), Ask("Root", "Root", 4), Ask("Stone", "Stone", 50)),
                Ware("pebble_quest_11", "Volcanic Glass Splinters", "Mountains",
                    "Way up on the frozen peaks, black glass sticks out of the frost like broken mirrors. Razor obsidian pebbles! Bring 'em in thick leather bags before they slice your pockets open!",
                    "Ouch! Cut myself just openin' the pouch! That's prime razor edge right there.",
                    "GlassEdgeScribingStone", "Glass Edge Scribing Stone", 240,
                    Ask("Obsidian", "Obsidian", 25), Ask("Stone", "Stone", 40)),
                Ware("pebble_quest_12", "Silver-Flecked Hailstones", "Mountains",
                    "Golems break off crushed rubble when they slug each other. Every now and then, you find high-altitude quartz with veins of raw silver trapped inside. Fetch me the shiny tailings!",
                    "Ice cold to the touch and rings like a church bell when tapped! Beautiful work.",
                    "FrostPebbleTalisman", "Frost Pebble Talisman", 260,
                    Ask("SilverOre", "Silver Ore", 8), Ask("FreezeGland", "Freeze Gland", 5), Ask("Stone", "Stone", 50)),
                Ware("pebble_quest_13", "Glacial Scree", "Mountains",
                    "Glaciers grind boulders down into blue-tinted dust and powder-smooth talc pebbles over ten winters. Go climb the ice shelf and fill a crate with glacial gravel!",
                    "Soft as flour, cold as ice! Makes climbing ropes grip like a vice.",
                    "GlacialChalkPowder", "Glacial Chalk Powder", 220,
                    Ask("Stone", "Stone", 100), Ask("WolfPelt", "Wolf Pelt", 4), Ask("FreezeGland", "Freeze Gland", 4)),
                Ware("pebble_quest_14", "Tar-Coated Basalt", "Plains",
                    "You ever see what happens to a river rock when it sits in a bubbling tar pit? It bakes into hardened, pitch-black armor aggregate! Fish thirty stones out of the tar pools!",
                    "Sticky and waterproof as a drake scale! Smear this aggregate over longboat hulls to stop water rot cold.",
                    "PitchBasaltSealant", "Pitch Basalt Sealant", 300,
                    Ask("Tar", "Tar", 20), Ask("Stone", "Stone", 60)),
                Ware("pebble_quest_15", "Sun-Baked Steppe Cobbles", "Plains",
                    "The wind off the plains strips soil down to golden granite pebbles that soak up heat all day. Lox love rolling on 'em. Bring me fifty sun-baked cobbles to warm my cot!",
                    "Still warm from noon! Slip two of these under the wolf skins at night and you sleep like an infant.",
                    "RadiantBedstone", "Radiant Bedstone", 250,
                    Ask("Stone", "Stone", 150), Ask("Cloudberry", "Cloudberries", 20)),
                Ware("pebble_quest_16", "Black Metal Shrapnel", "Plains",
                    "Them little green goblins hammer their blades so sloppily they chip green steel splinters all over their villages! Sweep up their forge floor chips and haul 'em back!",
                    "Green sparklers! Hardest damn grit in the realm. My chisels are gonna stay wicked sharp.",
                    "GreenGritPolishingPouch", "Green Grit Polishing Pouch", 350,
                    Ask("BlackMetalScrap", "Black Metal Scrap", 10), Ask("Needle", "Needle", 8)),
                Ware("pebble_quest_17", "Luminescent Mist Shale", "Mistlands",
                    "Out in the thick fog, the damp cliffs sweat glowing blue crust. It flakes off in fragile glowing chips! Go gather luminescent mineral scale without getting speared by a Seeker!",
                    "They glow in the dark like trapped starlight! Drop one every ten paces and you'll never lose your trek home.",
                    "BioluminescentTrailPebbles", "Bioluminescent Trail Pebbles", 450,
                    Ask("Carapace", "Carapace", 10), Ask("MushroomJotunPuffs", "Jotun Puffs", 10), Ask("Stone", "Stone", 50)),
                Ware("pebble_quest_18", "Petrified Jotun Marbles", "Mistlands",
                    "The giant bones out in the mist didn't just rot—they calcified into huge round mineral nodules like giant ivory marbles! Go crack off ivory-stone chips from ancient ribcages!",
                    "Heavy marble with white rib-veining. Smooth, sacred, and older than the world tree itself.",
                    "AncientBoneMarble", "Ancient Bone Marble", 500,
                    Ask("BlackMarble", "Black Marble", 20), Ask("Softtissue", "Soft Tissue", 5), Ask("Stone", "Stone", 40)),
                Ware("pebble_quest_19", "Molten Cinder Grit", "Ashlands",
                    "Down south where the dirt burns, pebbles don't cool off—they glow cherry red right on the slag bed! Shovel fifty red-hot cinders into an iron bucket and sprint back before it melts through!",
                    "Hissing hot! Drop one in a barrel of snow and you get boiling water in three seconds flat. Watch your eyebrows!",
                    "EternalHotStone", "Eternal Hot Stone", 650,
                    Ask("FlametalOre", "Flametal Ore", 6), Ask("SurtlingCore", "Surtling Core", 10), Ask("Stone", "Stone", 50)),
                Ware("pebble_quest_20", "The Master Mason's Geode", "Multi-Biome Master",
                    "I'm carvin' the ultimate runic cornerstone, and plain gravel won't cut it! I need river flint, volcanic glass, ancient black marble, and scorched cinder all in one bag! Bring the mother lode!",
                    "By the Allfather's good eye... crack it open! Look at the crystals inside! You're a proper stone-hound, kid. Earl and the union can eat their hearts out!",
                    "GeodeOfAllRealms", "Geode of All Realms", 1000,
                    Ask("Flint", "Flint", 30), Ask("Obsidian", "Obsidian", 20), Ask("BlackMarble", "Black Marble", 15), Ask("FlametalOre", "Flametal Ore", 4))
            };
        }
        /// <summary>
        /// Static initializers run in textual order, so s_contracts already exists here. VendorJobs
        /// does not read it, though.
        /// </summary>
        private static readonly Contract[] s_vendor = VendorJobs();
        private static Contract[] s_jobs;
        /// <summary>
        /// Builds the combined list once and caches it. Ordinary contracts come first, so vendor
        /// jobs start at index s_contracts.Length (9 here). PostedSeries and ShowJob compare
        /// indexes in this combined array.
        /// </summary>
        private static Contract[] Jobs()
        {
            if (s_jobs != null)
                return s_jobs;
            s_jobs = new Contract[s_contracts.Length + s_vendor.Length];
            s_contracts.CopyTo(s_jobs, 0);
            s_vendor.CopyTo(s_jobs, s_contracts.Length);
            return s_jobs;
        }

        /// <summary>
        /// Colors for the card fill, borders, tab header and text. Box tints the white texture with
        /// them, and Style bakes them into cached label styles.
        /// </summary>
        private static readonly Color ColCard = new Color(0.09f, 0.11f, 0.16f, 0.96f);
        private static readonly Color ColLine = new Color(0.22f, 0.28f, 0.38f, 0.85f);
        private static readonly Color ColHeader = new Color(0.12f, 0.16f, 0.22f, 1f);
        private static readonly Color ColGold = new Color(1.00f, 0.84f, 0.38f, 1f);
        private static readonly Color ColWhite = new Color(0.92f, 0.95f, 0.98f, 1f);
        private static readonly Color ColMuted = new Color(0.60f, 0.66f, 0.75f, 1f);
        private static readonly Color ColCyan = new Color(0.40f, 0.80f, 1.00f, 1f);
        private static readonly Color ColGreen = new Color(0.38f, 0.88f, 0.48f, 1f);

        /// <summary>
        /// Label styles cached by the key that Style builds. This stops a new GUIStyle being made
        /// for every label on every GUI pass.
        /// </summary>
        private static readonly Dictionary<string, GUIStyle> s_styles = new Dictionary<string, GUIStyle>();
        private static SaveFile s_save = new SaveFile();
        /// <summary>
        /// Set at the start of Load, even when loading fails. This stops Draw from retrying a
        /// failed read on every frame.
        /// </summary>
        private static bool s_loaded;
        /// <summary>
        /// 0 is the Active tab and 1 is the Completed tab. Each tab keeps its own scroll offset so
        /// switching tabs does not reset either one.
        /// </summary>
        private static int s_page;
        private static Vector2 s_scrollActive;
        private static Vector2 s_scrollDone;
        /// <summary>
        /// Status line shown beside the tabs. It stays until a later turn-in or payout replaces it.
        /// </summary>
        private static string s_note = "";
        /// <summary>
        /// A 1×1 white texture. Box tints it through GUI.color to draw fills and borders.
        /// EnsureTexture must create it before anything is drawn.
        /// </summary>
        private static Texture2D s_white;

        private static string SavePath
        {
            // One file in the BepInEx config folder holds every character's progress.
            get { return Path.Combine(Paths.ConfigPath, "pebble_quests.json"); }
        }

        /// <summary>
        /// Loads saved progress at once. Keepsake registration waits for Jotunn's vanilla-prefab
        /// event, because the base items it clones do not exist before that.
        /// </summary>
        public static void Initialize()
        {
            Load();
            PrefabManager.OnVanillaPrefabsAvailable += RegisterWares;
        }

        private static void RegisterWares()
        {
            // Unsubscribes first, so registration runs once even if the event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterWares;
            try
            {
                foreach (Contract job in Jobs())
                {
                    // Only vendor jobs carry a keepsake. The failure handler below logs and stops
                    // for the whole batch, so one throwing clone skips every keepsake after it.
                    if (!job.Series || string.IsNullOrEmpty(job.VendorPrefab))
                        continue;
                    RegisterClone(job.VendorPrefab, job.VendorName, job.DoneLine);
                }
            }
            catch (Exception ex) { PebblePlugin.Log?.LogWarning("Pebble: vendor keepsakes did not register: " + ex.Message); }
        }

        /// <summary>Borrow coin/gold-style icon and stats; identity is Pebble's keepsake name.</summary>
        private static void RegisterClone(string name, string title, string description)
        {
            // If a prefab with this name already exists, the method returns here, so calling it
            // twice does not clone the item twice.
            if (PrefabManager.Instance == null || PrefabManager.Instance.GetPrefab(name) != null)
                return;
            // Tries each base item in turn and falls back if one is not found. The clone keeps the
            // base item's model and stats.
            GameObject source = PrefabManager.Instance.GetPrefab("Amber");
            if (source == null)
                source = PrefabManager.Instance.GetPrefab("Ruby");
            if (source == null)
                source = PrefabManager.Instance.GetPrefab("Coins");
            if (source == null)
            {
                PebblePlugin.Log?.LogWarning("Pebble: no base item for " + name);
                return;
            }
            GameObject item = PrefabManager.Instance.CreateClonedPrefab(name, source);
            ItemDrop drop = item.GetComponent<ItemDrop>();
            if (drop != null && drop.m_itemData?.m_shared != null)
            {
                drop.m_itemData.m_shared.m_name = title;
                drop.m_itemData.m_shared.m_description = description ?? "";
                // Keepsakes do not stack, so each reward gives its own separate item.
                drop.m_itemData.m_shared.m_maxStackSize = 1;
            }
            ItemConfig config = new ItemConfig { Name = title, Description = description ?? "", Enabled = true };
            // Registers the clone with Jotunn's item manager. Pay can then add it by the same
            // prefab name, stored in Contract.VendorPrefab.
            ItemManager.Instance.AddItem(new CustomItem(item, true, config));
        }

        public static void Draw(Rect area, Player player)
        {
            // Box needs the white texture, so it is created before any drawing. Load is repeated
            // here in case Draw runs before Initialize.
            EnsureTexture();
            if (!s_loaded)
                Load();

            Rect activeTab = new Rect(area.x, area.y, 150, 28);
            Rect doneTab = new Rect(activeTab.xMax + 6, area.y, 170, 28);
            int openCount = 0;
            int finishedCount = 0;
            // LogFor is called without create, so a character with no record gets null. Count
            // treats null as having nothing ready or done.
            if (player != null)
                Count(LogFor(player, false), out openCount, out finishedCount);
            // Tab draws its box and label and reports a click. The tab text shows the same counts
            // that ShowJob's filter gives.
            if (Tab(activeTab, "Active " + openCount, s_page == 0)) s_page = 0;
            if (Tab(doneTab, "Completed " + finishedCount, s_page == 1)) s_page = 1;
            if (!string.IsNullOrEmpty(s_note))
                GUI.Label(new Rect(doneTab.xMax + 12, area.y, area.xMax - doneTab.xMax - 16, 28), s_note,
                    Style(12, false, TextAnchor.MiddleLeft, ColGold));

            // Rows fill the space below the 28 px tabs, less an 8 px gap.
            Rect list = new Rect(area.x, activeTab.yMax + 8, area.width, area.yMax - activeTab.yMax - 8);
            if (player == null)
            {
                GUI.Label(list, "No viking is standing here.", Style(13, false, TextAnchor.UpperLeft, ColMuted));
                return;
            }

            PlayerLog state = LogFor(player, false);
            Contract[] all = Jobs();
            // For example, with pebble_quest_01 in Done and nothing Ready, this returns 10
            // (pebble_quest_02's index). With any vendor job Ready, it returns -1 and no vendor
            // job is listed under Active.
            int postedSeries = PostedSeries(state);
            List<Contract> rows = new List<Contract>();
            for (int i = 0; i < all.Length; i++)
                if (ShowJob(all[i], i, postedSeries, state, s_page))
                    rows.Add(all[i]);

            if (rows.Count == 0)
            {
                string empty = s_page == 0
                    ? "Nothing is posted. Finished work is under Completed."
                    : "Turn a contract in from Active. The reward waits here until you take it.";
                GUI.Label(list, empty, Style(13, false, TextAnchor.UpperLeft, ColMuted));
                return;
            }

            // Below 560 px the layout switches to narrow rows, which stack the button under the
            // text.
            bool wide = list.width >= 560;
            float total = 0;
            float[] heights = new float[rows.Count];
            Inventory carried = player.GetInventory();
            for (int i = 0; i < rows.Count; i++)
            {
                // 18 px is left for the vertical scrollbar. Each row is followed by a 6 px gap,
                // and total counts these gaps so the scroll view is sized correctly.
                heights[i] = RowHeight(rows[i], list.width - 18, wide, carried);
                total += heights[i] + 6;
            }
            Rect viewArea = new Rect(0, 0, list.width - 18, total);
            // The offset is kept for each tab and written back after BeginScrollView, so the
            // scroll position lasts between GUI passes.
            Vector2 offset = s_page == 0 ? s_scrollActive : s_scrollDone;
            offset = GUI.BeginScrollView(list, offset, viewArea);
            if (s_page == 0) s_scrollActive = offset; else s_scrollDone = offset;

            float y = 0;
            for (int i = 0; i < rows.Count; i++)
            {
                // Rows are placed in scroll-view coordinates at the same heights RowHeight
                // measured, so drawn rows and scroll length agree.
                DrawRow(new Rect(0, y, viewArea.width, heights[i]), rows[i], player, carried, state, wide);
                y += heights[i] + 6;
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Draws one card: title and tag on the top line, then the blurb, then a status line of
        /// progress or reward state plus the reward text, and a button unless the reward is already
        /// taken. A click leads to TurnIn or Pay.
        /// </summary>
        private static void DrawRow(Rect row, Contract contract, Player player, Inventory inv,
            PlayerLog state, bool wide)
        {
            Box(row, ColCard, ColLine);
            bool ready = state != null && state.Ready.Contains(contract.Id);
            bool done = state != null && state.Done.Contains(contract.Id);
            // Vendor rows show their tier and need a wider tag (168 px) than the "Bounty" or
            // "Quest" tag (80 px).
            string kind = contract.Series ? contract.Tier : (contract.Repeatable ? "Bounty" : "Quest");
            float tagW = contract.Series ? 168f : 80f;
            // Wide rows leave 188 px on the right for the button column. RowHeight uses the same
            // widths so wrapped text fits the measured height.
            float titleWidth = wide ? row.width - 188f : row.width - 20f;
            GUI.Label(new Rect(row.x + 10, row.y + 6, row.width - tagW - 16, 18), contract.Title,
                Style(13, true, TextAnchor.MiddleLeft, ColGold));
            GUI.Label(new Rect(row.xMax - tagW - 8, row.y + 6, tagW, 18), kind,
                Style(11, true, TextAnchor.MiddleRight, ColCyan));

            // Only vendor rows wrap and measure their blurb. Other rows get a fixed single line of
            // 16 px.
            float blurbH = contract.Series
                ? Style(11, false, TextAnchor.UpperLeft, ColMuted, true).CalcHeight(new GUIContent(contract.Blurb ?? ""), titleWidth)
                : 16f;
            GUI.Label(new Rect(row.x + 10, row.y + 26, titleWidth, blurbH), contract.Blurb,
                Style(11, false, contract.Series ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, ColMuted, contract.Series));

            // A row that is ready or done shows its state in place of counts. Otherwise it shows
            // counts such as "12/20 Wood   10/10 Stone".
            string status = (ready ? "Reward waiting"
                : done ? "Reward taken"
                : Progress(contract, inv)) + "   " + RewardText(contract);
            float statusHeight = contract.Series
                ? Style(11, false, TextAnchor.UpperLeft, ColWhite, true).CalcHeight(new GUIContent(status), titleWidth)
                : 16f;
            GUI.Label(new Rect(row.x + 10, row.y + 30 + blurbH, titleWidth, statusHeight), status,
                Style(11, false, contract.Series ? TextAnchor.UpperLeft : TextAnchor.MiddleLeft, ColWhite, contract.Series));

            // Rewards already taken leave a read-only row with no button.
            if (done)
                return;
            bool turnable = ready || HasNeeds(contract, inv);
            string verb = ready ? "Receive rewards" : "Turn in";
            // Narrow rows put the button at the bottom, in the room that RowHeight adds for it.
            float y = !wide ? row.yMax - 36 : row.y + 28;
            // Wide rows put a 146 px button at the right, level with the blurb. Narrow rows use a
            // 160 px button at the left.
            Rect button = wide ? new Rect(row.xMax - 158, y, 146, 28) : new Rect(row.x + 10, y, 160, 28);
            Color turnableColor = new Color(0.18f, 0.45f, 0.25f, 0.95f);
            Color inactiveColor = new Color(0.14f, 0.16f, 0.20f, 0.7f);
            Color buttonColor = turnable ? turnableColor : inactiveColor;
            // The button takes clicks even when it is drawn as inactive. For a turn-in, the
            // HasNeeds check in TurnIn is what turns such a click away.
            if (!Button(button, verb, buttonColor, turnable ? ColWhite : ColMuted))
                return;
            if (ready)
                Pay(player, contract);
            else
                TurnIn(player, inv, contract);
        }

        /// <summary>
        /// Checks the inventory again at click time. If items are short, it only sets the note and
        /// changes nothing.
        /// </summary>
        private static void TurnIn(Player player, Inventory inv, Contract contract)
        {
            if (!HasNeeds(contract, inv))
            {
                s_note = "You are still short on " + contract.Title + ".";
                return;
            }
            for (int i = 0; i < contract.Needs.Length; i++)
            {
                Need need = contract.Needs[i];
                // Removal uses the same shared name as HasNeeds counts with, so the counted stack
                // is the one taken.
                inv.RemoveItem(PebbleBank.GetSharedName(need.Prefab), need.Count);
            }
            // The log is created if missing. Duplicate IDs are not added to Ready, and the save
            // file is written at once.
            PlayerLog log = LogFor(player, true);
            if (!log.Ready.Contains(contract.Id))
                log.Ready.Add(contract.Id);
            Save();
            s_note = "Turned in. The reward is under Completed.";
            // Switches to Completed, where the turned-in job now waits with a "Receive rewards"
            // button.
            s_page = 1;
            player.Message(MessageHud.MessageType.Center,
                contract.Title + " is done. Collect the reward.");
        }

        /// <summary>
        /// Pays only jobs in Ready, so a second click after payout does nothing.
        /// </summary>
        private static void Pay(Player player, Contract contract)
        {
            PlayerLog log = LogFor(player, true);
            if (!log.Ready.Contains(contract.Id))
                return;
            if (contract.Coins > 0)
                PebbleGUI.AddItemToInventory(player, PebbleBank.CoinItemName, contract.Coins, 1);
            if (contract.BonusAmount > 0 && !string.IsNullOrEmpty(contract.BonusPrefab))
                PebbleGUI.AddItemToInventory(player, contract.BonusPrefab, contract.BonusAmount, 1);
            if (!string.IsNullOrEmpty(contract.VendorPrefab))
                PebbleGUI.AddItemToInventory(player, contract.VendorPrefab, 1, 1);
            // Removing from Ready while keeping repeatable jobs out of Done puts a repeatable job
            // back on Active. Other jobs stay under Completed as "Reward taken".
            log.Ready.Remove(contract.Id);
            if (!contract.Repeatable && !log.Done.Contains(contract.Id))
                log.Done.Add(contract.Id);
            Save();
            // After a vendor payout, checks whether any vendor job is still not in Done. For
            // example, paying pebble_quest_20 after all the others leaves more false, so the note
            // says the stone work is finished.
            bool more = false;
            if (contract.Series)
            {
                Contract[] all = Jobs();
                for (int i = 0; i < all.Length; i++)
                    if (all[i].Series && !log.Done.Contains(all[i].Id))
                    {
                        more = true;
                        break;
                    }
            }
            // Checked in order: a repeatable job first, then more vendor work, then the last
            // vendor job, then the plain case.
            s_note = contract.Repeatable ? "Reward taken. That bounty is posted again."
                : more ? "Reward taken. Pebble's next job is under Active."
                : contract.Series ? "Reward taken. Pebble's stone work is finished."
                : "Reward taken.";
            // Vendor jobs show their DoneLine. Other jobs state what was paid, for example "Reward
            // taken: 30 coins + 3 Honey".
            string line = !string.IsNullOrEmpty(contract.DoneLine) ? contract.DoneLine
                : "Reward taken: " + RewardText(contract);
            player.Message(MessageHud.MessageType.Center, line);
        }

        /// <summary>
        /// Every need must be met at the same time. A missing inventory counts as unable to turn
        /// in.
        /// </summary>
        private static bool HasNeeds(Contract contract, Inventory inv)
        {
            if (inv == null)
                return false;
            for (int i = 0; i < contract.Needs.Length; i++)
            {
                Need need = contract.Needs[i];
                if (inv.CountItems(PebbleBank.GetSharedName(need.Prefab)) < need.Count)
                    return false;
            }
            return true;
        }

        private static string Progress(Contract contract, Inventory inv)
        {
            string text = "";
            for (int i = 0; i < contract.Needs.Length; i++)
            {
                Need need = contract.Needs[i];
                // The count is not capped. Carrying 25 of a need of 20 shows "25/20".
                int have = inv != null ? inv.CountItems(PebbleBank.GetSharedName(need.Prefab)) : 0;
                if (text.Length > 0)
                    text += "   ";
                // Each part reads "have/need Name", and parts are joined by three spaces.
                text += have + "/" + need.Count + " " + need.Name;
            }
            return text;
        }

        /// <summary>
        /// Coins are always listed, even at zero. For example, a vendor job gives "50 coins +
        /// Smooth Skipping Stone".
        /// </summary>
        private static string RewardText(Contract contract)
        {
            string text = contract.Coins + " coins";
            if (contract.BonusAmount > 0 && !string.IsNullOrEmpty(contract.BonusName))
                text += " + " + contract.BonusAmount + " " + contract.BonusName;
            if (!string.IsNullOrEmpty(contract.VendorName))
                text += " + " + contract.VendorName;
            return text;
        }

        /// <summary>Index of the posted vendor job, or -1 while a vendor reward waits or none is left.</summary>
        private static int PostedSeries(PlayerLog log)
        {
            Contract[] all = Jobs();
            for (int i = 0; i < all.Length; i++)
            {
                // A vendor reward waiting in Ready blocks the chain, so the next job is posted
                // only after that reward is taken.
                if (all[i].Series && log != null && log.Ready.Contains(all[i].Id))
                    return -1;
            }
            for (int i = 0; i < all.Length; i++)
                if (all[i].Series && (log == null || !log.Done.Contains(all[i].Id)))
                    return i;
            return -1;
        }

        /// <summary>
        /// Decides the tab for each job. Completed lists jobs that are Ready or Done. Active lists
        /// the rest, but for vendor jobs only the posted index. A paid repeatable job is in neither
        /// list and so returns to Active.
        /// </summary>
        private static bool ShowJob(Contract job, int index, int posted, PlayerLog state, int page)
        {
            bool ready = state != null && state.Ready.Contains(job.Id);
            bool done = state != null && state.Done.Contains(job.Id);
            if (job.Series)
            {
                if (page == 0)
                    return index == posted && !ready && !done;
                return ready || done;
            }
            return page == 0 ? (!ready && !done) : (ready || done);
        }

        /// <summary>
        /// Must match DrawRow's layout. Plain rows have fixed heights (74 wide, 108 narrow). Vendor
        /// rows get 30 top, blurb height, 4 gap, status height, 12 bottom, plus 36 for the button
        /// when narrow.
        /// </summary>
        private static float RowHeight(Contract job, float width, bool wide, Inventory inv)
        {
            if (!job.Series)
                return wide ? 74f : 108f;
            float textWidth = wide ? width - 188f : width - 20f;
            // The text width has a floor of 80 px, so very narrow rows still measure to a usable
            // height.
            if (textWidth < 80) textWidth = 80;
            string status = Progress(job, inv) + "   " + RewardText(job);
            float blurb = Style(11, false, TextAnchor.UpperLeft, ColMuted, true)
                .CalcHeight(new GUIContent(job.Blurb ?? ""), textWidth);
            float progress = Style(11, false, TextAnchor.UpperLeft, ColWhite, true)
                .CalcHeight(new GUIContent(status), textWidth);
            float height = 30f + blurb + 4f + progress + 12f;
            if (!wide)
                height += 36f;
            // For example, a wide vendor row with a 42 px blurb and 14 px status gives
            // 30+42+4+14+12 = 102, which the floor raises to 110.
            return Mathf.Max(height, wide ? 110f : 150f);
        }

        /// <summary>
        /// Same rules as ShowJob, used for the tab labels. For example, with no log, the nine
        /// ordinary contracts plus the one posted vendor job give "Active 10" and "Completed 0".
        /// </summary>
        private static void Count(PlayerLog log, out int active, out int done)
        {
            active = 0;
            done = 0;
            Contract[] all = Jobs();
            int postedSeries = PostedSeries(log);
            for (int i = 0; i < all.Length; i++)
            {
                bool ready = log != null && log.Ready.Contains(all[i].Id);
                bool finished = log != null && log.Done.Contains(all[i].Id);
                // Vendor jobs that are not posted and not finished are on neither tab, so they are
                // not counted.
                if (all[i].Series && !ready && !finished && i != postedSeries)
                    continue;
                if (ready || finished)
                    done++;
                else
                    active++;
            }
        }

        /// <summary>
        /// Finds the log for a character by player ID. With create false, a missing log gives null.
        /// </summary>
        private static PlayerLog LogFor(Player player, bool create)
        {
            long id = player.GetPlayerID();
            if (id == 0)
                return create ? new PlayerLog() : null;
            string key = id.ToString();
            if (!s_save.Players.TryGetValue(key, out PlayerLog log))
            {
                if (!create)
                    return null;
                log = new PlayerLog();
                s_save.Players[key] = log;
            }
            // JSON can hold null lists, so both lists are reset to empty before callers use them.
            if (log.Ready == null) log.Ready = new List<string>();
            if (log.Done == null) log.Done = new List<string>();
            return log;
        }

        /// <summary>
        /// Replaces the in-memory save only when the file parses to a map of players. A missing
        /// file leaves the empty default.
        /// </summary>
        private static void Load()
        {
            s_loaded = true;
            try
            {
                if (!File.Exists(SavePath))
                    return;
                // Newtonsoft fills the public fields of SaveFile and PlayerLog by name, so those
                // field names are the file format.
                SaveFile loaded = JsonConvert.DeserializeObject<SaveFile>(File.ReadAllText(SavePath));
                if (loaded != null && loaded.Players != null)
                    s_save = loaded;
            }
            catch (Exception ex)
            {
                PebblePlugin.Log?.LogWarning("Pebble: could not read pebble_quests.json: " + ex.Message);
                // Kept beside it, so the next Save doesn't wipe every character's progress.
                try { File.Copy(SavePath, SavePath + ".bak", true); } catch { }
            }
        }

        private static void Save()
        {
            try
            {
                // Writes the whole save every time, with every character's progress, as indented
                // JSON. If the write fails, a warning is logged and the in-memory progress is
                // kept.
                File.WriteAllText(SavePath, JsonConvert.SerializeObject(s_save, Formatting.Indented));
            }
            catch (Exception ex) { PebblePlugin.Log?.LogWarning("Pebble: could not write pebble_quests.json: " + ex.Message); }
        }

        private static void EnsureTexture()
        {
            if (s_white != null)
                return;
            // The texture's single white pixel takes any tint set through GUI.color.
            s_white = new Texture2D(1, 1);
            s_white.SetPixel(0, 0, Color.white);
            s_white.Apply();
        }

        /// <summary>
        /// Fills the rect with one color, then draws four 1 px edges in the border color. GUI.color
        /// is restored afterwards so later labels are not tinted.
        /// </summary>
        private static void Box(Rect rect, Color background, Color border)
        {
            Color old = GUI.color;
            GUI.color = background;
            GUI.DrawTexture(rect, s_white);
            GUI.color = border;
            GUI.DrawTexture(new Rect(rect.x, rect.y, rect.width, 1), s_white);
            GUI.DrawTexture(new Rect(rect.x, rect.yMax - 1, rect.width, 1), s_white);
            GUI.DrawTexture(new Rect(rect.x, rect.y, 1, rect.height), s_white);
            GUI.DrawTexture(new Rect(rect.xMax - 1, rect.y, 1, rect.height), s_white);
            GUI.color = old;
        }

        private static bool Tab(Rect rect, string text, bool on)
        {
            // The selected tab gets a dark amber fill with a gold border and gold text.
            Box(rect, on ? new Color(0.22f, 0.18f, 0.08f, 0.98f) : ColHeader, on ? ColGold : ColLine);
            GUI.Label(rect, text, Style(12, true, TextAnchor.MiddleCenter, on ? ColGold : ColWhite));
            // An invisible button over the drawn box catches the click without drawing a second
            // skin.
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        private static bool Button(Rect rect, string text, Color background, Color textColor)
        {
            // Hover is checked against the current event's mouse position. The click still comes
            // from the invisible GUI.Button.
            bool hovered = rect.Contains(Event.current != null ? Event.current.mousePosition : Vector2.zero);
            // On hover, the background is brightened by 15% in every channel and the border turns
            // gold.
            Box(rect, hovered ? background * 1.15f : background, hovered ? ColGold : ColLine);
            GUI.Label(rect, text, Style(12, true, TextAnchor.MiddleCenter, textColor));
            return GUI.Button(rect, GUIContent.none, GUIStyle.none);
        }

        private static GUIStyle Style(int size, bool bold, TextAnchor anchor, Color color,
            bool wrap = false)
        {
            string key = size + ":" + (bold ? 1 : 0) + ":" + (int)anchor + ":" + (wrap ? "w" : "c")
                + ":" + color.r.ToString("F2") + color.g.ToString("F2") + color.b.ToString("F2");
            if (s_styles.TryGetValue(key, out GUIStyle style) && style != null)
                return style;
            // Copies the current skin's label style, so fonts follow whatever skin is active the
            // first time a key is made.
            style = new GUIStyle(GUI.skin.label)
            {
                fontSize = size,
                fontStyle = bold ? FontStyle.Bold : FontStyle.Normal,
                alignment = anchor,
                clipping = TextClipping.Clip,
                wordWrap = wrap
            };
            style.normal.textColor = color;
            // The same color is set for hover and active states, so labels do not change color
            // under the mouse.
            style.hover.textColor = color;
            style.active.textColor = color;
            s_styles[key] = style;
            return style;
        }
    }
}
