using System.Collections.Generic;
using Jotunn.Configs;

namespace CrownsAndTiaras;

/// <summary>A crown's data: what it is called, what it is worth, and what each one costs to make.</summary>
/// <remarks>
/// The recipe is stored as plain prefab names rather than as ItemDrop references, so the names
/// are resolved against the game's items when the recipe is built.
/// </remarks>
internal sealed class CrownDef
{
    /// <summary>
    /// Id is the prefab name that the diagnostics look up in the item database and match against
    /// recipe items, so each Id must be unique across All.
    /// </summary>
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public float  Armor { get; set; } = 1f;

    public float ArmorPerLevel { get; set; } = 2f;

    /// <summary>The highest quality level a crown can reach.</summary>
    public int MaxQuality { get; set; } = 1;

    public string CraftingStation { get; set; } = CraftingStations.Workbench;
    /// <summary>
    /// Each entry holds a prefab name, an amount and a minimum level. The names stay plain strings
    /// until the recipe is built.
    /// </summary>
    public List<(string Prefab, int Amount, int MinLevel)> Recipe { get; set; } = new();

    /// <summary>
    /// The token is derived from Id in invariant lower case so the current culture cannot change
    /// it. "SkaRoseCrown" gives "item_skarosecrown" and "item_skarosecrown_description".
    /// </summary>
    public string NameToken        => "item_" + Id.ToLowerInvariant();
    public string DescriptionToken => NameToken + "_description";
}

/// <summary>
/// The full set of crowns, in five tiers by metal. Each tier sets the armour, the crafting
/// station, the metal and the coins; each crown adds its own jewels.
/// </summary>
internal static class CrownDefs
{
    /// <summary>
    /// The tiers climb in steps: armour goes 8, 14, 20, 26, 32 and coins go up by 100 each tier.
    /// Bronze takes 5 metal and every later tier takes 10.
    /// </summary>
    private static readonly Tier BronzeAge = new()
    {
        Armor = 8, Station = CraftingStations.Forge, Metal = "Bronze", MetalAmount = 5, Coins = 100
    };

    private static readonly Tier IronAge = new()
    {
        Armor = 14, Station = CraftingStations.Forge, Metal = "Iron", MetalAmount = 10, Coins = 200
    };

    private static readonly Tier SilverAge = new()
    {
        Armor = 20, Station = CraftingStations.Forge, Metal = "Silver", MetalAmount = 10, Coins = 300
    };

    private static readonly Tier BlackMetalAge = new()
    {
        Armor = 26, Station = CraftingStations.Forge, Metal = "BlackMetal", MetalAmount = 10, Coins = 400
    };

    /// <summary>
    /// This is the only tier crafted at the black forge. Every other tier uses the forge.
    /// </summary>
    private static readonly Tier FlametalAge = new()
    {
        Armor = 32, Station = CraftingStations.BlackForge, Metal = "FlametalNew", MetalAmount = 10, Coins = 500
    };

    /// <summary>
    /// Five tiers of three crowns each. The diagnostics walk this array in order, so their log
    /// lines follow it too.
    /// </summary>
    public static readonly CrownDef[] All =
    {
        Crown("SkaRoseCrown",        "Rose Crown",
              "A romantic crown covered in small roses, with jewels nestled throughout.", BronzeAge, ("Ruby", 1), ("Thistle", 5)),
        Crown("SkaThornedCrown",     "Thorned Crown",
              "A dramatic crown with vine-like points and numerous gems.",                              BronzeAge, ("Ruby", 2)),
        Crown("SkaLotusCrown",       "Lotus Crown",
              "A graceful crown of layered petal points, adorned with multiple gems.",                   BronzeAge, ("Ruby", 1), ("Dandelion", 5)),

        Crown("SkaCrystalCrown",     "Crystal Crown",
              "A radiant crown of multiple crystal points and glittering jewels.", IronAge,
              ("Crystal", 8), ("AmberPearl", 2)),
        Crown("SkaCrescentCrown",    "Crescent Crown",
              "A mystical crown with a crescent motif, several points, and dangling jewels.",            IronAge, ("Crystal", 4), ("AmberPearl", 2)),
        Crown("SkaStarfallCrown",    "Starfall Crown",
              "A celestial crown with star-like points and gleaming jewels.",                            IronAge, ("Crystal", 4), ("AmberPearl", 2)),

        Crown("SkaRadiantDiadem",    "Radiant Diadem",
              "An elegant, multi-point tiara set with an array of gemstones.", SilverAge, ("Ruby", 3)),
        Crown("SkaRoyalFiligreeTiara", "Royal Filigree Tiara",
              "A delicate yet regal tiara with intricate filigree, multiple points, and jewels.",        SilverAge, ("Ruby", 3)),
        Crown("SkaDrapedCrown",      "Draped Crown",
              "A jeweled crown with multiple points and elegant, cascading chains.",        SilverAge, ("Ruby", 3), ("Chain", 2)),

        Crown("SkaObsidianSpireCrown", "Obsidian Spire Crown",
              "A bold crown of many sharp points, set with deep, luminous gems.", BlackMetalAge,
              ("Obsidian", 12), ("Crystal", 4)),
        Crown("SkaArcaneCrown",      "Arcane Crown",
              "A majestic crown with curved points and multiple arcane jewels.",                          BlackMetalAge, ("Obsidian", 8), ("Crystal", 4)),
        Crown("SkaHighSpireCrown",   "High Spire Crown",
              "A regal crown with many towering points and radiant jewels.",                              BlackMetalAge, ("Obsidian", 8), ("Crystal", 4)),

        Crown("SkaHaloCrown",        "Halo Crown",
              "A resplendent crown with a halo of points and radiant jewels.", FlametalAge, ("GemstoneBlue", 1)),
        Crown("SkaSovereignCrown",   "Sovereign Crown",
              "A grand, multi-tiered crown with numerous points and rich gemstones.",        FlametalAge, ("GemstoneRed", 1)),
        Crown("SkaImperialCrown",    "Imperial Crown",
              "A majestic, multi-spired crown richly set with countless jewels.",        FlametalAge, ("GemstoneGreen", 1)),
    };

    /// <summary>The price of each tier: its metal and how much of it, beside an amount of coins.</summary>
    private sealed class Tier
    {
        /// <summary>
        /// The armour value is copied straight into CrownDef.Armor.
        /// </summary>
        public float    Armor;
        public string   Station = "";
        public string   Metal   = "";
        public int      MetalAmount;
        public int      Coins;
    }

    /// <summary>
    /// Builds a crown from its tier: the tier's metal and coins come first in the recipe, then
    /// each of the crown's own jewels.
    /// </summary>
    private static CrownDef Crown(string id, string name, string description, Tier tier,
        params (string Jewel, int Amount)[] jewels)
    {
        // Armour and station come only from the tier, so the three crowns in a tier differ only in
        // their jewels.
        CrownDef def = new()
        {
            Id = id, Name = name, Description = description,
            Armor = tier.Armor, CraftingStation = tier.Station
        };
        // The tier's metal is always the first ingredient and the coins the second, before any
        // jewels, and every ingredient has a MinLevel of 0. For example, the Rose Crown costs 5
        // Bronze, 100 Coins, 1 Ruby and 5 Thistle.
        def.Recipe.Add((tier.Metal, tier.MetalAmount, 0));
        def.Recipe.Add(("Coins", tier.Coins, 0));
        foreach ((string jewel, int amount) in jewels)
        {
            def.Recipe.Add((jewel, amount, 0));
        }
        return def;
    }
}
