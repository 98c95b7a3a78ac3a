/*
 * Plain data classes describe the catalogs: shop items, barter offers, trophy bounties, backpack
 * row upgrades and harness tiers, all gathered into PebblePricingData. A separate WorkshopConfig
 * holds workshop NPC placement and build costs. Each class has a parameterless constructor with
 * settable properties and also a positional constructor, so an instance can be filled either way.
 * WorkshopConfig also repairs its placement fields through static clamp helpers, which
 * ClampPlacement applies together in one pass.
 */
using System.Collections.Generic;

namespace Pebble;

public class ShopEntry
{
    public string Prefab { get; set; }
    public string Name { get; set; }
    public string Desc { get; set; }
    public int Price { get; set; }
    public string Category { get; set; }

    /// <summary>
    /// Leaves every property at its type default: null strings and zero price.
    /// </summary>
    public ShopEntry() { }
    /// <summary>
    /// Category defaults to an empty string here, unlike BarterOption, whose default is "General".
    /// </summary>
    public ShopEntry(string prefab, string name, string desc, int price, string category = "") { Prefab = prefab; Name = name; Desc = desc; Price = price; Category = category; }
}

public class BarterOption
{
    public string Prefab { get; set; }
    public string Name { get; set; }
    public int BundleSize { get; set; }
    /// <summary>
    /// Reads and writes BundleSize directly, so both names refer to one stored value: setting
    /// StackSize to 50 makes BundleSize 50 too.
    /// </summary>
    public int StackSize { get => BundleSize; set => BundleSize = value; }
    public int CoinPayout { get; set; }
    public string Category { get; set; }

    public BarterOption() { }
    public BarterOption(string prefab, string name, int bundleSize, int coinPayout, string category = "General") { Prefab = prefab; Name = name; BundleSize = bundleSize; CoinPayout = coinPayout; Category = category; }
}

public class BountyEntry
{
    public string TrophyPrefab { get; set; }
    public string TrophyName { get; set; }
    public int RequiredTrophies { get; set; }
    public int RewardCoins { get; set; }
    public string BonusRewardPrefab { get; set; }
    public string BonusRewardName { get; set; }
    public int BonusRewardAmount { get; set; }

    public BountyEntry() { }
    /// <summary>
    /// Arguments are assigned in order, so the three bonus fields follow the trophy requirement and
    /// the coin reward.
    /// </summary>
    public BountyEntry(string prefab, string name, int required, int rewardCoins, string bonusPrefab, string bonusName, int bonusAmt)
    {
        TrophyPrefab = prefab; TrophyName = name; RequiredTrophies = required; RewardCoins = rewardCoins; BonusRewardPrefab = bonusPrefab; BonusRewardName = bonusName; BonusRewardAmount = bonusAmt;
    }
}

/// <summary>
/// Holds one material line of an upgrade recipe: a prefab, its display name and the amount needed.
/// </summary>
public class MatReq
{
    public string Prefab { get; set; }
    public string Name { get; set; }
    public int Amount { get; set; }

    public MatReq() { }
    public MatReq(string prefab, string name, int amount) { Prefab = prefab; Name = name; Amount = amount; }
}

public class BackpackRowConfig
{
    public int TargetRow { get; set; }
    public List<MatReq> Materials { get; set; } = new List<MatReq>();

    public BackpackRowConfig() { }
    /// <summary>
    /// A null params array, as opposed to no arguments, is skipped, which leaves Materials as the
    /// empty list from its initializer.
    /// </summary>
    public BackpackRowConfig(int targetRow, params MatReq[] mats) { TargetRow = targetRow; if (mats != null) Materials.AddRange(mats); }
}

public class HarnessTierConfig
{
    public int Tier { get; set; }
    public float CarryWeightBonus { get; set; }
    public float StaminaReduction { get; set; }
    public List<MatReq> Materials { get; set; } = new List<MatReq>();

    public HarnessTierConfig() { }
    /// <summary>
    /// The weight bonus and stamina reduction are stored as given, with no range check; materials
    /// follow the same null rule as BackpackRowConfig.
    /// </summary>
    public HarnessTierConfig(int tier, float weightBonus, float stamReduction, params MatReq[] mats) { Tier = tier; CarryWeightBonus = weightBonus; StaminaReduction = stamReduction; if (mats != null) Materials.AddRange(mats); }
}

public class WorkshopConfig
{
    /// <summary>
    /// Only NpcScale passes through ClampScale in ClampPlacement; WorkshopScale and GolemScale keep
    /// whatever value they are given.
    /// </summary>
    public float NpcScale { get; set; } = 2.0f;
    public float WorkshopScale { get; set; } = 0.55f;
    public float GolemScale { get; set; } = 0.35f;
    public float NpcOffsetX { get; set; }
    public float NpcOffsetY { get; set; }
    public float NpcOffsetZ { get; set; }

    /// <summary>
    /// Clamp range for scale editing.
    /// </summary>
    public const float MinScale = 0.3f;
    public const float MaxScale = 3.0f;

    /// <summary>
    /// Maximum allowed offset magnitude, in metres, applied to any
    /// placement axis.
    /// </summary>
    public const float MaxOffset = 4.0f;

    public float NpcYaw { get; set; } = 0.0f;
    /// <summary>
    /// Per-material amounts for building the workshop; nothing in this class bounds them.
    /// </summary>
    public int StoneCost { get; set; } = 20;
    public int BronzeNailsCost { get; set; } = 10;
    public int SurtlingCoreCost { get; set; } = 1;
    public int CopperCost { get; set; } = 4;

    /// <summary>
    /// Clamp a scale value to at most <see cref="MaxScale"/>. NaN and values
    /// below <see cref="MinScale"/> fall back to the default scale of 2.
    /// </summary>
    public static float ClampScale(float scale)
    {
        // The NaN test comes first because NaN fails every comparison: a NaN would slip past the
        // "< MinScale" check and also past the MaxScale check below.
        if (float.IsNaN(scale) || scale < MinScale)
        {
            return 2.0f;
        }
        // Examples: 0.1 becomes 2, 5 becomes 3, 1.5 stays 1.5. Positive infinity is above MaxScale
        // and becomes 3.
        return scale > MaxScale ? MaxScale : scale;
    }

    /// <summary>
    /// Clamp an individual position offset axis to
    /// [-<see cref="MaxOffset"/>, <see cref="MaxOffset"/>]. NaN and
    /// infinity collapse to 0.
    /// </summary>
    public static float ClampOffset(float metres)
    {
        if (float.IsNaN(metres) || float.IsInfinity(metres))
        {
            return 0f;
        }
        // Example: -7 becomes -4, 2.5 stays 2.5.
        return UnityEngine.Mathf.Clamp(metres, -MaxOffset, MaxOffset);
    }

    /// <summary>
    /// Normalise a yaw in degrees to [0, 360). NaN and infinity collapse
    /// to 0.
    /// </summary>
    public static float ClampYaw(float degrees)
    {
        if (float.IsNaN(degrees) || float.IsInfinity(degrees))
        {
            return 0f;
        }
        // Wrap into [0, 360).
        degrees %= 360f;
        // C# remainder keeps the sign of the dividend, so a negative yaw needs one shift: -30 %
        // 360 is -30, which becomes 330. 725 becomes 5 with no shift.
        if (degrees < 0f)
        {
            degrees += 360f;
        }
        return degrees;
    }

    /// <summary>
    /// Run every numeric placement field through its clamp. Scale uses
    /// <see cref="ClampScale"/>, position offsets use <see cref="ClampOffset"/>,
    /// yaw uses <see cref="ClampYaw"/>.
    /// </summary>
    public void ClampPlacement()
    {
        // Call this after the fields have been set from outside, because the property setters do
        // no clamping of their own.
        NpcScale = ClampScale(NpcScale);
        NpcOffsetX = ClampOffset(NpcOffsetX);
        NpcOffsetY = ClampOffset(NpcOffsetY);
        NpcOffsetZ = ClampOffset(NpcOffsetZ);
        NpcYaw = ClampYaw(NpcYaw);
    }
}

/// <summary>
/// Every list and the Workshop object start non-null, so an instance made with new has empty
/// catalogs rather than null ones.
/// </summary>
public class PebblePricingData
{
    public List<BackpackRowConfig> BackpackUpgrades { get; set; } = new List<BackpackRowConfig>();
    public List<HarnessTierConfig> HarnessTiers { get; set; } = new List<HarnessTierConfig>();
    public List<ShopEntry> Potions { get; set; } = new List<ShopEntry>();
    public List<ShopEntry> RareCurios { get; set; } = new List<ShopEntry>();
    public List<ShopEntry> Provisions { get; set; } = new List<ShopEntry>();
    public List<BountyEntry> Bounties { get; set; } = new List<BountyEntry>();
    public List<BarterOption> Barter { get; set; } = new List<BarterOption>();
    public WorkshopConfig Workshop { get; set; } = new WorkshopConfig();
}
