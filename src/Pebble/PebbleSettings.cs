/*
 * Holds the plugin's BepInEx configuration entries as static fields and binds each one to a
 * section, key, default and description in the given ConfigFile. Bind has to be called before any
 * field is read, because every field stays null until then despite its null-forgiving initialiser.
 * The entries fall into four numbered sections. They cover the general switches and dashboard
 * port, the workshop piece's placement and build cost, the pack and harness upgrades, and which
 * shop tabs are shown.
 */
using BepInEx.Configuration;
using UnityEngine;

namespace Pebble;

/// <summary>
/// Static, so every part of the plugin reads the same bound entries through their Value property.
/// </summary>
public static class PebbleSettings
{
    /// <summary>
    /// The general switches are plain flags, apart from WebPort, which is the TCP port for the
    /// localhost dashboard.
    /// </summary>
    public static ConfigEntry<bool> Enabled = null!;
    public static ConfigEntry<bool> DebugLogging = null!;
    public static ConfigEntry<bool> EnableWebGui = null!;
    /// <summary>
    /// PebbleWebGui's constructor swaps a port of zero or below for 8789, the same default that
    /// Bind gives this entry.
    /// </summary>
    public static ConfigEntry<int> WebPort = null!;

    /// <summary>
    /// These settings control where and how large Pebble stands on the placed piece, what the piece
    /// costs, and the cleanup of stray golems around it.
    /// </summary>
    public static ConfigEntry<string> PieceName = null!;
    public static ConfigEntry<float> NpcScale = null!;
    public static ConfigEntry<float> NpcOffsetX = null!;
    public static ConfigEntry<float> NpcOffsetY = null!;
    public static ConfigEntry<float> NpcOffsetZ = null!;
    public static ConfigEntry<float> NpcYaw = null!;
    public static ConfigEntry<float> WorkshopScale = null!;
    public static ConfigEntry<float> GolemScale = null!;
    public static ConfigEntry<int> BuildStoneCost = null!;
    public static ConfigEntry<int> BuildBronzeNailsCost = null!;
    public static ConfigEntry<int> BuildSurtlingCoreCost = null!;
    public static ConfigEntry<int> BuildCopperCost = null!;
    public static ConfigEntry<bool> CleanupStrayGolems = null!;
    public static ConfigEntry<float> CleanupRadius = null!;

    /// <summary>
    /// The backpack upgrade switch and the row limit it is allowed to reach.
    /// </summary>
    public static ConfigEntry<bool> PackUpgradesEnabled = null!;
    public static ConfigEntry<int> MaxInventoryRows = null!;

    /// <summary>
    /// The belt has one carry weight bonus for each quality level, from 1 to 5, plus a stamina
    /// reduction fraction.
    /// </summary>
    public static ConfigEntry<bool> LiftBeltEnabled = null!;
    public static ConfigEntry<float> BeltWeightT1 = null!;
    public static ConfigEntry<float> BeltWeightT2 = null!;
    public static ConfigEntry<float> BeltWeightT3 = null!;
    public static ConfigEntry<float> BeltWeightT4 = null!;
    public static ConfigEntry<float> BeltWeightT5 = null!;
    public static ConfigEntry<float> BeltStaminaReduction = null!;

    /// <summary>
    /// Each flag turns one tab of Pebble's shop on or off, independently of the others.
    /// </summary>
    public static ConfigEntry<bool> RareCuriosEnabled = null!;
    public static ConfigEntry<bool> SellTabEnabled = null!;
    public static ConfigEntry<bool> PotionsEnabled = null!;
    public static ConfigEntry<bool> ProvisionsEnabled = null!;
    public static ConfigEntry<bool> BountiesEnabled = null!;

    /// <summary>
    /// Each config.Bind call returns the entry for its section and key. It takes the saved value
    /// when the file already holds one, and otherwise the default given here.
    /// </summary>
    public static void Bind(ConfigFile config)
    {
        Enabled = config.Bind("1 - General", "Enabled", true, "Enable Pebble.");
        DebugLogging = config.Bind("1 - General", "DebugLogging", false, "Enable verbose debug logs.");
        EnableWebGui = config.Bind("1 - General", "EnableWebGui", true, "Enable the localhost web management dashboard for Pebble.");
        WebPort = config.Bind("1 - General", "WebPort", 8789, "Localhost port for the Pebble web GUI (default 8789).");

        PieceName = config.Bind(
            "2 - Workshop Piece",
            "PieceName",
            "Pebble",
            "Name shown in the Hammer menu. An existing config that still says \"Pebble's Workshop\" is shown as Pebble.");
        // A default of 2 matches the default NpcScale that the dashboard's placement request falls
        // back to when the field is omitted.
        NpcScale = config.Bind(
            "2 - Workshop Piece",
            "NpcScale",
            2f,
            "Scale of Pebble. 2 is twice the model height.");
        // The three offsets are in metres relative to the placed piece: X is sideways, Y is up and
        // Z is forward. The dashboard passes them through WorkshopConfig.ClampOffset when it
        // reports them.
        NpcOffsetX = config.Bind(
            "2 - Workshop Piece",
            "NpcOffsetX",
            0f,
            "Metres to shift Pebble left or right on the placed piece. Positive is the piece's right.");
        NpcOffsetY = config.Bind(
            "2 - Workshop Piece",
            "NpcOffsetY",
            0f,
            "Metres to lift Pebble. Positive raises him out of the ground.");
        NpcOffsetZ = config.Bind(
            "2 - Workshop Piece",
            "NpcOffsetZ",
            0f,
            "Metres to shift Pebble forward or back on the placed piece. Positive is the way the piece faces.");
        // Yaw is measured in degrees from the direction the piece was placed in. The dashboard
        // passes it through WorkshopConfig.ClampYaw when it reports it.
        NpcYaw = config.Bind(
            "2 - Workshop Piece",
            "NpcYaw",
            0f,
            "Degrees Pebble turns when nobody is close. 0 faces the way the piece was placed.");
        WorkshopScale = config.Bind(
            "2 - Workshop Piece",
            "WorkshopScale",
            0.55f,
            "Unused. The stonecutter and the small golem are no longer shown.");
        GolemScale = config.Bind(
            "2 - Workshop Piece",
            "GolemScale",
            0.35f,
            "Unused. The stonecutter and the small golem are no longer shown.");
        // The four build costs are item counts per placed piece, one entry per material.
        BuildStoneCost = config.Bind(
            "2 - Workshop Piece",
            "BuildStoneCost",
            20,
            "Stone required to build Pebble's Workshop.");
        BuildBronzeNailsCost = config.Bind(
            "2 - Workshop Piece",
            "BuildBronzeNailsCost",
            10,
            "Bronze Nails required to build Pebble's Workshop.");
        BuildSurtlingCoreCost = config.Bind(
            "2 - Workshop Piece",
            "BuildSurtlingCoreCost",
            1,
            "Surtling Cores required to build Pebble's Workshop.");
        BuildCopperCost = config.Bind(
            "2 - Workshop Piece",
            "BuildCopperCost",
            4,
            "Copper required to build Pebble's Workshop.");
        // Cleanup is switched by this flag and bounded by CleanupRadius below.
        CleanupStrayGolems = config.Bind(
            "2 - Workshop Piece",
            "CleanupStrayGolems",
            true,
            "On load, delete StoneGolem objects within CleanupRadius of a Pebble workshop. " +
            "These are full sized hostile golems that versions up to 1.0.0 accidentally saved into " +
            "the world; safe to set false if you want to keep anything StoneGolem-shaped near a workshop.");
        // The radius is a distance in metres from each loaded workshop. With the default of 3.5, a
        // StoneGolem 4 m away falls outside it and is kept.
        CleanupRadius = config.Bind(
            "2 - Workshop Piece",
            "CleanupRadius",
            3.5f,
            "How close a StoneGolem must be to a loaded workshop to count as one of ours, in metres.");

        PackUpgradesEnabled = config.Bind("3 - PackGolem", "PackUpgradesEnabled", true, "Enable backpack slot expansion upgrades.");
        // Vanilla has 4 rows, so the default of 9 leaves room for up to five extra rows.
        MaxInventoryRows = config.Bind("3 - PackGolem", "MaxInventoryRows", 9, "Maximum inventory rows supported (4=vanilla, 9=max supported by Valheim engine).");

        LiftBeltEnabled = config.Bind("3 - PackGolem", "LiftBeltEnabled", true, "Enable Pebble's Lift-Harness utility belt.");
        // The bonuses rise with quality: for example, a quality 4 harness adds 450 and a quality 5
        // harness adds 600.
        BeltWeightT1 = config.Bind("3 - PackGolem", "BeltWeightT1", 100f, "Carry weight bonus for Quality 1 Lift-Harness.");
        BeltWeightT2 = config.Bind("3 - PackGolem", "BeltWeightT2", 200f, "Carry weight bonus for Quality 2 Lift-Harness.");
        BeltWeightT3 = config.Bind("3 - PackGolem", "BeltWeightT3", 300f, "Carry weight bonus for Quality 3 Lift-Harness.");
        BeltWeightT4 = config.Bind("3 - PackGolem", "BeltWeightT4", 450f, "Carry weight bonus for Quality 4 Lift-Harness.");
        BeltWeightT5 = config.Bind("3 - PackGolem", "BeltWeightT5", 600f, "Carry weight bonus for Quality 5 Lift-Harness.");
        // The value is a fraction, so the default 0.15 means a 15% reduction.
        BeltStaminaReduction = config.Bind("3 - PackGolem", "BeltStaminaReduction", 0.15f, "Sprint/jump stamina reduction fraction while carrying over 250kg.");

        RareCuriosEnabled = config.Bind("4 - Wares", "RareCuriosEnabled", true, "Enable the Rare Curios & Catalysts tab in Pebble's shop (Chains, Boss Catalysts, etc.).");
        SellTabEnabled = config.Bind("4 - Wares", "SellTabEnabled", true, "Enable the Sell & Barter tab to trade valuables and surplus goods for Gold.");
        PotionsEnabled = config.Bind("4 - Wares", "PotionsEnabled", true, "Enable the Potions & Meads tab in Pebble's shop.");
        ProvisionsEnabled = config.Bind("4 - Wares", "ProvisionsEnabled", true, "Enable the Provisions & Fishing Tackle tab in Pebble's shop.");
        BountiesEnabled = config.Bind("4 - Wares", "BountiesEnabled", true, "Enable the Quarry Bounties tab in Pebble's shop.");
    }

}
